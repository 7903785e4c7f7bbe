namespace Sylevik.Core
{
    /// <summary>
    /// How sending a ping report ended. Code is "ok" or the error code of the answer
    /// (network_error, rate_limited, http_404, …).
    /// </summary>
    public sealed class LocationPingReportResult
    {
        public LocationPingReportResult(bool ok, int status, string code, int? retryAfterS)
        {
            Ok = ok;
            Status = status;
            Code = code ?? (ok ? "ok" : "http_" + status);
            RetryAfterS = retryAfterS;
        }

        public bool Ok { get; private set; }

        /// <summary>HTTP status; 0 when no answer arrived.</summary>
        public int Status { get; private set; }

        public string Code { get; private set; }

        public int? RetryAfterS { get; private set; }
    }
}
