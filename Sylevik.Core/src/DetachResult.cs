using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The outcome of taking the tunnel's routes down while the helper may stay as an idle
    /// spare. Only a clean, verified detach lets the helper live on.
    /// </summary>
    public sealed class DetachResult
    {
        public DetachResult(RestoreResult restore, int tunInterfaceIndex, bool verified, bool leftover,
            bool leftoverRetried, IList<string> warnings)
        {
            Restore = restore ?? new RestoreResult(null);
            TunInterfaceIndex = tunInterfaceIndex;
            Verified = verified;
            Leftover = leftover;
            LeftoverRetried = leftoverRetried;
            Warnings = new List<string>(warnings ?? new List<string>());
        }

        public RestoreResult Restore { get; private set; }

        /// <summary>
        /// The tunnel interface the snapshot named; 0 when it named none.
        /// </summary>
        public int TunInterfaceIndex { get; private set; }

        /// <summary>
        /// The route table could be read back after the restore.
        /// </summary>
        public bool Verified { get; private set; }

        /// <summary>
        /// A route through the tunnel interface was still present after the restore (and the
        /// retry, when one ran).
        /// </summary>
        public bool Leftover { get; private set; }

        public bool LeftoverRetried { get; private set; }

        public List<string> Warnings { get; private set; }

        public bool Clean { get { return Restore.Success && Verified && !Leftover; } }

        public string Summary()
        {
            return "clean=" + (Clean ? "1" : "0")
                + " restore=" + (Restore.Success ? "ok" : "partial")
                + " verified=" + (Verified ? "1" : "0")
                + " leftover=" + (Leftover ? "1" : "0")
                + (LeftoverRetried ? " retried=1" : string.Empty)
                + " if=" + TunInterfaceIndex.ToString(CultureInfo.InvariantCulture)
                + " warnings=" + Warnings.Count.ToString(CultureInfo.InvariantCulture);
        }
    }
}
