using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The result of one sweep for owned processes left behind by an earlier run of the program.
    /// Not sealed: the TUN helper's sweep reports the same fields plus its adapter cleanup.
    /// </summary>
    public class OwnedProcessStopResult
    {
        /// <summary>Processes that matched the image name and, when one was given, the expected path.</summary>
        public int FoundCount { get; set; }
        /// <summary>Owned processes that are gone after the sweep.</summary>
        public int StoppedCount { get; set; }
        /// <summary>The process list could not be read, so nothing is known about owned processes.</summary>
        public bool InventoryFailed { get; set; }
        /// <summary>Set by the caller's fallback that kills by image name after a failed inventory.</summary>
        public bool NameFallbackKilled { get; set; }

        /// <summary>Something was stopped, by the sweep or by the name fallback.</summary>
        public bool Changed
        {
            get { return StoppedCount > 0 || NameFallbackKilled; }
        }

        public string Summary()
        {
            return "found=" + FoundCount.ToString(CultureInfo.InvariantCulture)
                + " stopped=" + StoppedCount.ToString(CultureInfo.InvariantCulture)
                + " inventory=" + (InventoryFailed ? "failed" : "ok");
        }
    }
}
