using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The fields every connectivity telemetry event carries about the attempt it belongs to.
    /// </summary>
    public sealed class ConnectContext
    {
        /// <summary>The program launch this attempt belongs to.</summary>
        public int LaunchSeq { get; set; }
        /// <summary>The connect epoch: one per connect, shared by its failover steps.</summary>
        public int ConnectSeq { get; set; }
        /// <summary>1-based node attempt within the connect.</summary>
        public int Attempt { get; set; }
        /// <summary>"full" or "browser".</summary>
        public string Mode { get; set; }
        /// <summary>True when the session rolled back an API bypass route.</summary>
        public bool ApiBypassOff { get; set; }
        /// <summary>The chosen and served location fields, or null when none is known.</summary>
        public Dictionary<string, string> Location { get; set; }
    }
}
