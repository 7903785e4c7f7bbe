namespace Sylevik.Core
{
    /// <summary>
    /// Closed vocabulary for failed checks in the payload.
    /// </summary>
    public static class ProbeErrors
    {
        /// <summary>
        /// No connection in time.
        /// </summary>
        public const string ConnectTimeout = "connect_timeout";

        /// <summary>
        /// Connection refused.
        /// </summary>
        public const string Refused = "refused";

        /// <summary>
        /// Connection reset.
        /// </summary>
        public const string Reset = "reset";

        /// <summary>
        /// Name lookup failed.
        /// </summary>
        public const string Dns = "dns";

        /// <summary>
        /// TLS failed.
        /// </summary>
        public const string Tls = "tls";

        /// <summary>
        /// Upstream answered with a server error.
        /// </summary>
        public const string Http5xx = "http_5xx";

        /// <summary>
        /// Remote did not give the probe code 204.
        /// </summary>
        public const string No204 = "no_204";

        /// <summary>
        /// Failure outside the named set.
        /// </summary>
        public const string Other = "other";

        /// <summary>
        /// Probe server answered with a server error.
        /// </summary>
        public const string Probe5xx = "probe_5xx";
    }
}
