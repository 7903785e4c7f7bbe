namespace Sylevik.App
{
    // The reachability check after connect, made testable. Main-thread only; Begin() is the
    // test seam.
    internal sealed class SessionHealthProbe
    {
        public readonly int SessionEpoch;
        public readonly long ProbeId;
        public readonly string Host;
        public readonly int Port;
        public readonly bool FullTunnel;
        public readonly int ProxyPort;
        public readonly bool OwnedProbeAllowed;

        public SessionHealthProbe(
            int sessionEpoch,
            long probeId,
            string host,
            int port,
            bool fullTunnel,
            int proxyPort,
            bool ownedProbeAllowed)
        {
            SessionEpoch = sessionEpoch;
            ProbeId = probeId;
            Host = host;
            Port = port;
            FullTunnel = fullTunnel;
            ProxyPort = proxyPort;
            OwnedProbeAllowed = ownedProbeAllowed;
        }
    }

    /// <summary>
    /// No locking here, which relies on main-thread-only use.
    /// </summary>
    internal sealed class SessionHealthProbeGate
    {
        private SessionHealthProbe _active;
        private long _next;

        public bool Busy { get { return _active != null; } }

        // null while a probe is already running. Ids increase forever, so a reply from one
        // attempt cannot authorise a later one.
        public SessionHealthProbe Begin(
            int epoch,
            string host,
            int port,
            bool fullTunnel,
            int proxyPort,
            bool ownedProbeAllowed)
        {
            // Only one probe runs at a time, and the caller gets null while it does.
            if (_active != null)
            {
                return null;
            }
            // Ids start at 1 and are never reused.
            return _active = new SessionHealthProbe(
                epoch,
                ++_next,
                host,
                port,
                fullTunnel,
                proxyPort,
                ownedProbeAllowed);
        }

        // Releases only the active probe. Returns whether its result may still be rendered —
        // false when a newer session has since begun (the superseded result is dropped).
        public bool Complete(SessionHealthProbe probe, int currentEpoch, bool connected)
        {
            // A stale or foreign probe neither releases the active one nor renders.
            if (!ReferenceEquals(_active, probe))
            {
                return false;
            }
            _active = null;
            // The active probe is released even when its result is dropped. It renders only if
            // still connected and its epoch is still current.
            return connected && probe.SessionEpoch == currentEpoch;
        }
    }
}
