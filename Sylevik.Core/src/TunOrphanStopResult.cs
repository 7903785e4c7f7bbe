namespace Sylevik.Core
{
    /// <summary>
    /// The orphan sweep of the tunnel helper: the owned-process sweep's result plus how many
    /// helpers were found and what the adapter cleanup after them did.
    /// </summary>
    public sealed class TunOrphanStopResult : OwnedProcessStopResult
    {
        /// <summary>
        /// Helper processes of ours the sweep found.
        /// </summary>
        public int OwnedCount { get { return FoundCount; } }

        /// <summary>
        /// Null when the adapter cleanup could not run.
        /// </summary>
        public LegacyTunCleanupResult AdapterCleanup { get; internal set; }

        public new string Summary()
        {
            return base.Summary()
                + (AdapterCleanup == null ? " adapter=?" : " adapter={" + AdapterCleanup.Summary() + "}");
        }
    }
}
