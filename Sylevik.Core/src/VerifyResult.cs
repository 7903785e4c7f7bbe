/*
 * Carries the outcome of one verification run as public fields, with no behaviour of its own.
 */
using System.Security.Cryptography.X509Certificates;

namespace Sylevik.Core
{
    public sealed class VerifyResult
    {
        public bool Cancelled;
        public bool P1Ok;
        public bool P2Ok;
        public bool P2Non204;
        public bool P2FallbackUsed;
        public bool P2RateLimited;
        public string P2Primary;
        public string P2Fallback;
        public string DirectError;
        public string Stage;
        public string Error;
        public int ElapsedMs;
        public bool ProbeUnavailable;
        public int HttpStatus;
        public string RespServer;
        public string RespHead;
        /// <summary>
        /// Starts as NodeUnreachable, so the result reads that way unless another verdict is set.
        /// </summary>
        public VerifyVerdict Verdict = VerifyVerdict.NodeUnreachable;
        /// <summary>
        /// Defaults to the text "skip" rather than null.
        /// </summary>
        public string DirectOk = "skip";
        /// <summary>-1 — шаг не выполнялся.</summary>
        public int ProbeTcpMs = -1;
        /// <summary>-1 — шаг не выполнялся.</summary>
        public int ProbeTunnelMs = -1;
    }
}
