/*
 * Tracks at most one update install in flight, keyed by version, under a lock so threads see a
 * single state. TryBegin claims the slot, MarkWorking marks the installer as started, Touch keeps
 * the claim fresh, and End releases it. A claim older than StaleAfter can be taken over.
 */
using System;

namespace Sylevik.Core
{
    public sealed class UpdateInstallGuard
    {
        /// <summary>
        /// 600000 ms plus two minutes gives 12 minutes, so a claim outlives a full installer wait
        /// before it counts as stale.
        /// </summary>
        public static readonly TimeSpan StaleAfter = TimeSpan.FromMilliseconds(
            InstallerOutcome.WaitMs) + TimeSpan.FromMinutes(2);

        private readonly object _sync = new object();
        private string _version;
        private DateTime _startedUtc;
        private bool _working;

        public string InFlightVersion
        {
            get { lock (_sync) return _version; }
        }

        public bool InFlight
        {
            get { return InFlightVersion != null; }
        }

        public DateTime StartedUtc
        {
            get { lock (_sync) return _startedUtc; }
        }

        public bool TryBegin(string version)
        {
            return TryBegin(version, DateTime.UtcNow);
        }

        /// <summary>
        /// A held claim is replaced only when it is stale or, before MarkWorking, when the new
        /// version is newer by UpdateNoticePolicy.IsNewerSafe. For example, after a begin at T, a
        /// same-version call at T+11 min returns false and at T+12 min returns true. A null version
        /// is stored as empty, so InFlight still reports true.
        /// </summary>
        public bool TryBegin(string version, DateTime nowUtc)
        {
            lock (_sync)
            {
                if (_version != null)
                {
                    bool stale = nowUtc - _startedUtc >= StaleAfter;
                    bool promotion = !_working
                                     && UpdateNoticePolicy.IsNewerSafe(_version, version);
                    if (!stale && !promotion) return false;
                }
                _version = version ?? string.Empty;
                _startedUtc = nowUtc;
                _working = false;
                return true;
            }
        }

        public void MarkWorking()
        {
            MarkWorking(DateTime.UtcNow);
        }

        /// <summary>
        /// Also restarts the stale clock, so the 12 minutes count from the installer start; the
        /// call does nothing when nothing is in flight.
        /// </summary>
        public void MarkWorking(DateTime nowUtc)
        {
            lock (_sync)
            {
                if (_version == null) return;
                _working = true;
                _startedUtc = nowUtc;
            }
        }

        public bool Working
        {
            get { lock (_sync) return _version != null && _working; }
        }

        public void Touch()
        {
            Touch(DateTime.UtcNow);
        }

        public void Touch(DateTime nowUtc)
        {
            lock (_sync)
            {
                if (_version != null) _startedUtc = nowUtc;
            }
        }

        public void End()
        {
            lock (_sync)
            {
                _version = null;
                _working = false;
            }
        }

        /// <summary>
        /// Releases only a matching claim, with null matching an empty stored version, so a
        /// finishing older attempt cannot clear a newer one that replaced it.
        /// </summary>
        public void End(string version)
        {
            lock (_sync)
            {
                if (_version == null) return;
                if (!string.Equals(_version, version ?? string.Empty, StringComparison.Ordinal))
                {
                    return;
                }
                _version = null;
                _working = false;
            }
        }
    }
}
