namespace Sylevik.Core
{
    /// <summary>
    /// What the reuse decision looks at: the session state, the helper process, and whether the
    /// adapter it left is proven ours and up.
    /// </summary>
    public sealed class TunReuseInput
    {
        public TunSessionState State { get; set; }

        public bool ProcessAlive { get; set; }

        public bool Suspect { get; set; }

        public bool ResumedSinceDetach { get; set; }

        /// <summary>
        /// Time since the tunnel was detached.
        /// </summary>
        public long IdleMs { get; set; }

        /// <summary>
        /// A spare idle longer than this is not reused; 0 or less sets no limit.
        /// </summary>
        public long IdleTimeoutMs { get; set; }

        public int ProcessSocksPort { get; set; }

        public int WantedSocksPort { get; set; }

        public string ProcessDirectSignature { get; set; }

        public string WantedDirectSignature { get; set; }

        /// <summary>
        /// The IPv4 index of the one adapter proven ours; 0 when none is.
        /// </summary>
        public int ProvenInterfaceIndex { get; set; }

        public bool AdapterUp { get; set; }
    }
}
