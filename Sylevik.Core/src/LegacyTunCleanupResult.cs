/*
 * Holds the counters, flags and status strings gathered during one cleanup pass over network
 * adapters, and Summary turns them into a single line of space-separated key=value pairs. Fields
 * are public and mutable, so callers fill them in as work proceeds and read the summary at the
 * end.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Security.Cryptography;

namespace Sylevik.Core {
public sealed class LegacyTunCleanupResult {
    public bool InventoryAvailable;
    /// <summary>
    /// Until a caller sets it, Summary reports "marker=missing".
    /// </summary>
    public string MarkerState = "missing";
    public int TotalAdapters;
    public int WintunAdapters;
    public int StrictOwnedShape;
    public int LegacyAddressCandidates;
    public int LegacyNetworkCandidates;
    public int LegacyNetworkSteps;
    public int LegacyNetworkFailures;
    public int MarkerMatches;
    public bool RemoveAttempted;
    public bool Removed;
    public bool MarkerDeleted;
    /// <summary>
    /// Until a caller sets it, Summary reports "outcome=nothing_owned".
    /// </summary>
    public string Outcome = "nothing_owned";
    public uint NativeError;
    /// <summary>
    /// Numbers use the invariant culture, so the text does not change with the machine's locale.
    /// </summary>
    public string Summary() {
        return "marker=" + MarkerState +
            " inventory=" + (InventoryAvailable ? "ok" : "failed") +
            " total=" + TotalAdapters.ToString(CultureInfo.InvariantCulture) +
            " wintun=" + WintunAdapters.ToString(CultureInfo.InvariantCulture) +
            " owned_shape=" + StrictOwnedShape.ToString(CultureInfo.InvariantCulture) +
            " legacy_addr=" + LegacyAddressCandidates.ToString(CultureInfo.InvariantCulture) +
            " network_candidates=" + LegacyNetworkCandidates.ToString(CultureInfo.InvariantCulture) +
            " network_steps=" + LegacyNetworkSteps.ToString(CultureInfo.InvariantCulture) +
            " network_failures=" + LegacyNetworkFailures.ToString(CultureInfo.InvariantCulture) +
            " marker_match=" + MarkerMatches.ToString(CultureInfo.InvariantCulture) +
            " remove=" + (RemoveAttempted ? "attempted" : "no") +
            " outcome=" + Outcome +
            (NativeError == 0 ? string.Empty : " winerr=0x" + NativeError.ToString("X8", CultureInfo.InvariantCulture));
    }
}
}
