/*
 * Builds the warning-level telemetry event for torrent ports outside the direct rule. The fresh
 * and known counts are carried as invariant-culture strings, so 1234 reads "1234" whatever the
 * user's locale.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    // The telemetry event of uncovered torrent ports.
    public sealed partial class TorrentPortWatch
    {
        public static TelemetryStoredEvent UncoveredEvent(int fresh, int known)
        {
            return new TelemetryStoredEvent(TelemetryEventTypes.TorrentPortsUncovered, "warning",
                "torrent ports outside the direct rule", new Dictionary<string, string>
                {
                    { "fresh", fresh.ToString(CultureInfo.InvariantCulture) },
                    { "known", known.ToString(CultureInfo.InvariantCulture) },
                });
        }
    }
}
