namespace Sylevik.Core
{
    /// <summary>
    /// The facts of a failed connect attempt that LocationFallbackPolicy.Decide weighs.
    /// </summary>
    public sealed class LocationFallbackInput
    {
        /// <summary>The chosen location as sent on the wire ("auto" or a code).</summary>
        public string ChoiceWire { get; set; }

        /// <summary>The location the failed attempt's links were fetched for.</summary>
        public string AttemptWire { get; set; }

        /// <summary>A substitution already runs.</summary>
        public bool Substituted { get; set; }

        /// <summary>The server itself answered via Auto.</summary>
        public bool ServedAuto { get; set; }

        /// <summary>The links came from the local cache, not from the server.</summary>
        public bool FromCache { get; set; }

        /// <summary>Why the attempt stopped ("budget" or another reason).</summary>
        public string StopReason { get; set; }

        public bool NoInternet { get; set; }

        /// <summary>The server refused the key (subscription ended, device limit…).</summary>
        public bool Denied { get; set; }

        /// <summary>The key was just issued, so the nodes may not know it yet.</summary>
        public bool FreshKey { get; set; }

        /// <summary>Something on the way intercepts TLS; another country would fail as well.</summary>
        public bool TlsIntercept { get; set; }
    }
}
