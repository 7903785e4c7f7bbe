using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The orphan sweep of the tunnel helper: the owned-process sweep's result plus how many
    /// helpers were found and what the adapter cleanup after them did.
    /// </summary>
    public sealed class TunOrphanStopResult : OwnedProcessStopResult
    {
        /// <summary>
        /// Helper processes running before the sweep.
        /// </summary>
        public int OwnedCount { get; internal set; }

        /// <summary>
        /// Null when the adapter cleanup could not run.
        /// </summary>
        public LegacyTunCleanupResult AdapterCleanup { get; internal set; }

        public new string Summary()
        {
            return base.Summary()
                + " owned=" + OwnedCount.ToString(CultureInfo.InvariantCulture)
                + (AdapterCleanup == null ? " adapter=?" : " adapter={" + AdapterCleanup.Summary() + "}");
        }
    }
}
