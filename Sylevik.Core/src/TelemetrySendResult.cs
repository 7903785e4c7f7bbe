namespace Sylevik.Core
{
    /// <summary>The answer to one uploaded batch.</summary>
    public sealed class TelemetrySendResult
    {
        // 0 when no HTTP answer came (DNS, connect, timeout).
        public int StatusCode;
        public int? RetryAfterSeconds;
        public string Error;

        public bool Delivered { get { return StatusCode >= 200 && StatusCode < 300; } }
        public bool RateLimited { get { return StatusCode == 429; } }

        /// <summary>The server refused the batch itself; sending it again cannot help.</summary>
        public bool Rejected
        {
            get { return StatusCode >= 400 && StatusCode < 500 && StatusCode != 401 && StatusCode != 408 && StatusCode != 429; }
        }
    }
}
