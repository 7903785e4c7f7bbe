namespace Sylevik.Core
{
    /// <summary>
    /// Why a tunnel start failed, from the helper's log and the machine's facts.
    /// </summary>
    public static class TunnelFailure
    {
        /// <summary>
        /// The reason behind the log tail's failure codes. A refused driver signature on Windows 7
        /// means the SHA-2 update is missing; a denied access without administrator rights means
        /// the rights are missing.
        /// </summary>
        public static TunnelBlockReason Classify(string logTail, EnvironmentReport env)
        {
            string codes = TunnelFailureCode.Extract(logTail);
            if (TunnelFailureCode.Has(codes, TunnelFailureCode.Cancelled)) return TunnelBlockReason.DriverPromptDeclined;
            if (TunnelFailureCode.Has(codes, TunnelFailureCode.DriverSignature))
                return env != null && env.IsWindows7 == true ? TunnelBlockReason.NoSha2Update : TunnelBlockReason.DriverInstallFailed;
            if (TunnelFailureCode.Has(codes, TunnelFailureCode.AccessDenied))
                return env != null && !env.Elevated ? TunnelBlockReason.NoAdminRights : TunnelBlockReason.DriverInstallFailed;
            if (TunnelFailureCode.Has(codes, TunnelFailureCode.FileNotFound)) return TunnelBlockReason.MissingFiles;
            if (TunnelFailureCode.Has(codes, TunnelFailureCode.AdapterExists)) return TunnelBlockReason.AdapterBusy;
            if (TunnelFailureCode.Has(codes, TunnelFailureCode.Timeout)) return TunnelBlockReason.AdapterTimeout;
            return TunnelBlockReason.Unknown;
        }

        /// <summary>
        /// A live helper whose adapter never came: a driver that is known not to be installed
        /// failed to install; otherwise the setup was only slow.
        /// </summary>
        public static TunnelBlockReason ClassifyTimeout(EnvironmentReport env)
        {
            if (env != null && env.Complete && env.DriverInstalled == false) return TunnelBlockReason.DriverInstallFailed;
            return TunnelBlockReason.AdapterTimeout;
        }

        public static bool CodesShowPromptDeclined(string codes)
        {
            return TunnelFailureCode.Has(codes, TunnelFailureCode.Cancelled);
        }

        public static string PromptDeclinedLine(string source)
        {
            return "tun_prompt_declined source=" + (string.IsNullOrEmpty(source) ? "unknown" : source);
        }
    }
}
