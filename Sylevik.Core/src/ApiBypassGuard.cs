using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// The API bypass of the full tunnel: the hosts of the service (API, subscription, probes)
    /// are routed around the tunnel. When a verify fails while the machine's own link is up, the
    /// bypass is the suspect: it is rolled back for every host it covered and stays off for the
    /// rest of the program's run.
    /// </summary>
    public static class ApiBypassGuard
    {
        private static readonly Guard Current = new Guard();

        public static Guard Session
        {
            get { return Current; }
        }

        public sealed class Guard
        {
            private readonly object _sync = new object();
            private readonly List<string> _hosts = new List<string>();
            private readonly HashSet<string> _rolledBack = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            private bool _armed;

            /// <summary>A tunnel plan with API bypass addresses is in force.</summary>
            public bool Armed
            {
                get { lock (_sync) { return _armed; } }
                set { lock (_sync) { _armed = value; } }
            }

            /// <summary>Tells whether the machine's own link is up; null counts as up.</summary>
            public Func<bool> LinkAvailable { get; set; }

            public bool AnyRolledBack
            {
                get { lock (_sync) { return _rolledBack.Count > 0; } }
            }

            /// <summary>
            /// The hosts that may still be bypassed: the given ones without those rolled back. The
            /// hosts are remembered as the ones the next rollback covers.
            /// </summary>
            public string[] Filter(string[] hosts)
            {
                List<string> kept = new List<string>();
                lock (_sync)
                {
                    foreach (string host in hosts ?? new string[0])
                    {
                        if (string.IsNullOrEmpty(host) || _rolledBack.Contains(host))
                        {
                            continue;
                        }
                        kept.Add(host);
                        if (!_hosts.Contains(host))
                        {
                            _hosts.Add(host);
                        }
                    }
                }
                return kept.ToArray();
            }

            /// <summary>
            /// Rolls the bypass back when it is armed and the link is up (so the tunnel, not the
            /// network, is cut off). Returns whether it rolled back; each host is announced once.
            /// </summary>
            public bool RollBackIfIsolated()
            {
                List<string> dropped = new List<string>();
                lock (_sync)
                {
                    if (!_armed || !LinkUp())
                    {
                        return false;
                    }
                    foreach (string host in _hosts)
                    {
                        if (_rolledBack.Add(host))
                        {
                            dropped.Add(host);
                        }
                    }
                    _hosts.Clear();
                    _armed = false;
                }
                // Handlers run outside the lock; they remove routes on their own thread.
                foreach (string host in dropped)
                {
                    ApiBypassMonitor.Announce(host);
                }
                return dropped.Count > 0;
            }

            private bool LinkUp()
            {
                Func<bool> check = LinkAvailable;
                if (check == null)
                {
                    return true;
                }
                try
                {
                    return check();
                }
                catch (Exception)
                {
                    // A link that can't be read is not taken as up: no rollback on a guess.
                    return false;
                }
            }
        }
    }
}
