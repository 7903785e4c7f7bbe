namespace Sylevik.Core
{
    /// <summary>
    /// String codes for how a probe target came out.
    /// </summary>
    public static class ProbeTargetCodes
    {
        /// <summary>
        /// A target reachable through the selected path.
        /// </summary>
        public const string Ok = "ok";

        public const string Idle = "idle";

        /// <summary>
        /// Probe still running.
        /// </summary>
        public const string Pending = "pending";

        /// <summary>
        /// Client planned not to measure this target.
        /// </summary>
        public const string Skip = "skip";
    }
}
