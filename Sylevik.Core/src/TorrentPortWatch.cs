using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Torrent ports that appear during a full-tunnel session but were not in the direct rule
    /// the core started with: their peers cannot reach the client through the VPN. Reported
    /// once per session.
    /// </summary>
    public sealed partial class TorrentPortWatch
    {
        private readonly HashSet<int> _covered = new HashSet<int>();
        private readonly HashSet<int> _known = new HashSet<int>();

        /// <summary>
        /// The session's report has been taken.
        /// </summary>
        public bool Announced { get; private set; }

        /// <summary>
        /// Uncovered ports seen so far this session.
        /// </summary>
        public int KnownCount { get { return _known.Count; } }

        /// <summary>
        /// Starts a session whose core routes these ports direct already.
        /// </summary>
        public void StartSession(IList<int> coveredPorts)
        {
            _covered.Clear();
            _known.Clear();
            Announced = false;
            if (coveredPorts != null)
                foreach (int port in coveredPorts) _covered.Add(port);
        }

        /// <summary>
        /// How many of the ports are uncovered and new this session; null (unreadable) counts
        /// none.
        /// </summary>
        public int Observe(IList<int> ports)
        {
            if (ports == null) return 0;
            int fresh = 0;
            foreach (int port in ports)
                if (!_covered.Contains(port) && _known.Add(port)) fresh++;
            return fresh;
        }

        /// <summary>
        /// True once per session: the first caller reports, later ones do not.
        /// </summary>
        public bool TakeReport()
        {
            if (Announced) return false;
            Announced = true;
            return true;
        }
    }
}
