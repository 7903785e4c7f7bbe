using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    // The telemetry event of a verdict.
    public static partial class BrowserExtensionPolicy
    {
        public static TelemetryStoredEvent Event(BrowserExtensionVerdict verdict)
        {
            var data = new Dictionary<string, string>
            {
                { "holder", HolderWord(verdict == null ? BrowserProxyHolder.Unknown : verdict.Holder) },
            };
            if (verdict != null)
            {
                data["why"] = verdict.Why.ToString().ToLowerInvariant();
                data["candidates"] = verdict.Candidates.ToString(CultureInfo.InvariantCulture);
                data["profiles"] = verdict.ProfilesSeen.ToString(CultureInfo.InvariantCulture);
                data["failed"] = verdict.ProfilesFailed.ToString(CultureInfo.InvariantCulture);
                if (verdict.Culprit != null)
                {
                    data["browser"] = verdict.Culprit.Browser;
                    data["extId"] = verdict.Culprit.Id;
                }
            }
            return new TelemetryStoredEvent(TelemetryEventTypes.BrowserExtensions,
                NoticeWarns(verdict) ? "warning" : "info", "browser proxy holder", data);
        }
    }
}
