/*
 * Turns resolved addresses for a node's host into drift verdicts, move decisions and log lines,
 * without touching the network itself. Judge compares a live address set with two other answers,
 * and Confirm rechecks against one retry. DecideMove picks between waiting and moving, using
 * QuietSampler's traffic window and a deadline. PreferMovedAddress rewrites a tunnel address
 * resolution so the moved address is dialed first. NodeAddressMoveGuard remembers a recent move
 * and the address left behind, so a later connection back to that address can be held; the two
 * answer classes only carry values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    // Presentation-free semantics for moved node endpoints. The UI supplies
    // resolved address sets; these methods decide what a moved answer means.
    public static class NodeAddressDrift
    {
        /// <summary>
        /// Times are in milliseconds: 300000 is five minutes, 1500000 is 25 minutes and 2700000 is
        /// 45 minutes.
        /// </summary>
        public const int RecheckIntervalMs = 300000;
        public const int ConfirmDelayMs = 70000;
        public const int QuietBytesPerSec = 2048;
        public const int QuietWindowMs = 60000;
        public const int MoveDeadlineMs = 1500000;
        public const int QuietSampleMs = 5000;
        public const int MoveGuardMs = 2700000;
        public const int BurnGuardRaceCapMs = 2500;
        public const string StageVerify = "verify";
        public const string ReasonTimer = "timer";
        public const string ReasonRefresh = "refresh";
        public const string ReasonNetwork = "network";

        /// <summary>
        /// Any value other than the four named ones, Silent included, goes out as "silent".
        /// </summary>
        public static string Wire(DriftResult result)
        {
            switch (result)
            {
                case DriftResult.Same:
                    return "same";
                case DriftResult.Moved:
                    return "moved";
                case DriftResult.Suspect:
                    return "suspect";
                case DriftResult.Disagree:
                    return "disagree";
                default:
                    return "silent";
            }
        }

        public static DriftResult Judge(ICollection<string> live, ICollection<string> first, ICollection<string> second)
        {
            // A set with no non-empty address gives no evidence, so nothing is judged.
            if (IsEmpty(live) || IsEmpty(first))
            {
                return DriftResult.Silent;
            }

            if (Intersects(live, first))
            {
                return DriftResult.Same;
            }

            if (IsEmpty(second))
            {
                return DriftResult.Suspect;
            }

            // Overlap with second only is Disagree, and overlap with neither is Moved: live {A}
            // with first {B} gives Disagree when second is {A} and Moved when second is {C}.
            return Intersects(live, second) ? DriftResult.Disagree : DriftResult.Moved;
        }

        /// <summary>
        /// A two-answer recheck that can only yield Silent, Same or Moved, never Suspect or
        /// Disagree.
        /// </summary>
        public static DriftResult Confirm(ICollection<string> live, ICollection<string> retry)
        {
            if (IsEmpty(live) || IsEmpty(retry))
            {
                return DriftResult.Silent;
            }

            return Intersects(live, retry) ? DriftResult.Same : DriftResult.Moved;
        }

        public static bool IsMoved(DriftResult result)
        {
            return result == DriftResult.Moved;
        }

        /// <summary>
        /// Returns the first non-empty address, taken from first and then second, that live does
        /// not contain when compared trimmed and case-insensitively. The string comes back
        /// untrimmed, and null when every address is already live.
        /// </summary>
        public static string NewAddress(ICollection<string> live, IList<string> first, IList<string> second)
        {
            IList<string>[] sources = new IList<string>[] { first, second };
            foreach (IList<string> source in sources)
            {
                if (source == null)
                {
                    continue;
                }

                foreach (string address in source)
                {
                    if (!string.IsNullOrEmpty(address) && !Contains(live, address))
                    {
                        return address;
                    }
                }
            }

            return null;
        }

        public static DriftMove AfterNewCheck(ReachMark mark)
        {
            // Only an Ok reach mark lets the move wait; every other mark holds it.
            return mark == ReachMark.Ok ? DriftMove.Wait : DriftMove.Hold;
        }

        public static DriftMove DecideMove(bool quietWindowReached, int msSinceConfirm)
        {
            if (quietWindowReached)
            {
                return DriftMove.MoveQuiet;
            }

            // Without a quiet window, the move waits until msSinceConfirm reaches MoveDeadlineMs:
            // 1499999 ms waits, and 1500000 moves.
            return msSinceConfirm < MoveDeadlineMs ? DriftMove.Wait : DriftMove.MoveDeadline;
        }

        public static string CheckLine(string host, DriftResult result, string reason)
        {
            // A null host or reason prints as an empty value, which keeps the key=value layout.
            return "node_addr_check node=" + (host ?? string.Empty)
                + " result=" + Wire(result)
                + " reason=" + (reason ?? string.Empty);
        }

        public static string MovedLine(string host, int waitedMs, bool quiet)
        {
            // Truncated to whole seconds, with negatives as 0: 61999 ms prints waited_s=61.
            int seconds = waitedMs < 0 ? 0 : waitedMs / 1000;
            return "node_addr_moved node=" + (host ?? string.Empty)
                + " reason=dns waited_s=" + seconds.ToString(CultureInfo.InvariantCulture)
                + " quiet=" + (quiet ? "1" : "0");
        }

        public static string NewUnreachableLine(string host, ReachStep tcp, ReachStep tls)
        {
            return "node_addr_new_unreachable node=" + (host ?? string.Empty)
                + " tcp=" + ReachSteps.Wire(tcp)
                + " tls=" + ReachSteps.Wire(tls);
        }

        public static string StaleLine(string host, string stage)
        {
            return "node_addr_stale node=" + (host ?? string.Empty)
                + " stage=" + (stage ?? string.Empty)
                + " action=retry_same";
        }

        public static string MovedSourceLine(string host)
        {
            return "node_dns source=moved node=" + (host ?? string.Empty);
        }

        public static TunnelAddressResolution PreferMovedAddress(TunnelAddressResolution resolved, string address, out bool changed)
        {
            changed = false;
            string moved = address == null ? null : address.Trim();
            // The address is trimmed first; anything NetworkRoutes.IsIpv4Literal rejects leaves
            // resolved untouched with changed false.
            if (resolved == null || !NetworkRoutes.IsIpv4Literal(moved))
            {
                return resolved;
            }

            // When the address is already dialed first, no new object is built and changed stays
            // false.
            if (resolved.ServerIps.Count > 0 && SameAddress(resolved.ServerIps[0], moved))
            {
                return resolved;
            }

            // The moved address goes first, and the other servers keep their order with copies of
            // it removed: servers [B, A] with moved A become [A, B].
            List<string> servers = new List<string> { moved };
            foreach (string server in resolved.ServerIps)
            {
                if (!SameAddress(server, moved))
                {
                    servers.Add(server);
                }
            }

            List<KeyValuePair<string, List<string>>> bypasses = new List<KeyValuePair<string, List<string>>>();
            // The moved address is removed from every bypass list, and a host whose list becomes
            // empty is dropped entirely.
            foreach (KeyValuePair<string, List<string>> entry in resolved.ApiBypassByHost)
            {
                List<string> filtered = new List<string>();
                foreach (string address2 in entry.Value)
                {
                    if (!SameAddress(address2, moved))
                    {
                        filtered.Add(address2);
                    }
                }

                if (filtered.Count > 0)
                {
                    bypasses.Add(new KeyValuePair<string, List<string>>(entry.Key, filtered));
                }
            }

            changed = true;
            // Warnings, server source and note carry over unchanged.
            return new TunnelAddressResolution(
                servers,
                bypasses,
                resolved.Warnings,
                resolved.ServerSource,
                resolved.ServerSystemNote);
        }

        private static bool SameAddress(string a, string b)
        {
            // Nulls count as empty strings, so two nulls are equal here, unlike Same in
            // NodeAddressMoveGuard.
            return string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A set counts as empty when it is null or holds only null or empty strings.
        /// </summary>
        private static bool IsEmpty(ICollection<string> set)
        {
            if (set == null)
            {
                return true;
            }

            foreach (string value in set)
            {
                if (!string.IsNullOrEmpty(value))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool Contains(ICollection<string> set, string address)
        {
            if (set == null || string.IsNullOrEmpty(address))
            {
                return false;
            }

            foreach (string value in set)
            {
                if (string.Equals((value ?? string.Empty).Trim(), address.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Needs a non-null a; Judge and Confirm call this only after IsEmpty has ruled null out.
        /// </summary>
        private static bool Intersects(ICollection<string> a, ICollection<string> b)
        {
            foreach (string value in a)
            {
                if (!string.IsNullOrEmpty(value) && Contains(b, value))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Tracks, across successive Feed calls, whether a cumulative byte counter grows at or below
    /// QuietBytesPerSec, and for how long.
    /// </summary>
    public sealed class QuietSampler
    {
        private bool _has;
        private long _lastBytes;
        private int _lastTick;
        private bool _quiet;
        private int _quietSinceTick;

        public void Feed(long totalBytes, int nowTick)
        {
            // The first sample, or a counter that went backwards, only sets a new baseline.
            if (!_has || totalBytes < _lastBytes)
            {
                _has = true;
                _lastBytes = totalBytes;
                _lastTick = nowTick;
                return;
            }

            int elapsed = nowTick - _lastTick;
            // A sample taken with no time since the last one is ignored, so a rate is never taken
            // over zero or negative time.
            if (elapsed <= 0)
            {
                return;
            }

            long delta = totalBytes - _lastBytes;
            // Compares bytes per second without dividing: over 5000 ms the limit is 2048 × 5000 /
            // 1000 = 10240 bytes, so a delta of 10000 is quiet and 11000 is not.
            bool quiet = delta * 1000L <= (long)NodeAddressDrift.QuietBytesPerSec * elapsed;
            if (quiet && !_quiet)
            {
                // The quiet span starts at the previous sample, where the first quiet interval
                // began, not at nowTick.
                _quietSinceTick = _lastTick;
            }

            _quiet = quiet;
            _lastBytes = totalBytes;
            _lastTick = nowTick;
        }

        public int QuietMs
        {
            get
            {
                if (!_quiet)
                {
                    return 0;
                }

                // Measured up to the latest sample: quiet since tick 1000 with a last tick of
                // 61000 gives 60000 ms, which reaches the window.
                int elapsed = _lastTick - _quietSinceTick;
                return elapsed < 0 ? 0 : elapsed;
            }
        }

        public bool QuietWindowReached
        {
            get { return QuietMs >= NodeAddressDrift.QuietWindowMs; }
        }

        /// <summary>
        /// The next Feed sets a fresh baseline, and _quietSinceTick is set again when quiet next
        /// begins.
        /// </summary>
        public void Reset()
        {
            _has = false;
            _quiet = false;
        }
    }

    /// <summary>
    /// Remembers one recent move, the host and the address it moved away from; NoteMove arms it,
    /// and it stays valid for MoveGuardMs.
    /// </summary>
    public sealed class NodeAddressMoveGuard
    {
        private string _host;
        private string _from;
        private int _tick;
        private bool _armed;
        private bool _holding;
        private readonly object _sync = new object();

        public void NoteMove(string host, string from, int now)
        {
            lock (_sync)
            {
                // A missing host or old address disarms the guard rather than storing a partial
                // record.
                if (string.IsNullOrEmpty(host) || string.IsNullOrEmpty(from))
                {
                    Clear();
                    return;
                }

                _host = host.Trim();
                _from = from.Trim();
                _tick = now;
                _armed = true;
                _holding = false;
            }
        }

        public bool NoteConnected(string host, string dial, int now)
        {
            lock (_sync)
            {
                if (!_armed)
                {
                    return false;
                }

                // A connection to the same host over the old address within the window switches
                // the guard to holding; any other connection, or one after the window, disarms it.
                if (Same(host, _host) && Same(dial, _from) && Fresh(now))
                {
                    _holding = true;
                    return true;
                }

                Clear();
                return false;
            }
        }

        public string MovedFrom(string host, int now)
        {
            lock (_sync)
            {
                // The old address is offered only while the guard is armed and not yet holding.
                return _armed && !_holding && Same(host, _host) && Fresh(now) ? _from : null;
            }
        }

        public bool Holds(string host, ICollection<string> live, int now)
        {
            lock (_sync)
            {
                if (!_holding || !Same(host, _host) || live == null)
                {
                    return false;
                }

                if (!Fresh(now))
                {
                    Clear();
                    return false;
                }

                // The guard holds only while the live answer still lists the old address.
                foreach (string address in live)
                {
                    if (Same(address, _from))
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        private bool Fresh(int now)
        {
            return EntryBackoff.Since(_tick, now) < NodeAddressDrift.MoveGuardMs;
        }

        private void Clear()
        {
            _host = null;
            _from = null;
            _armed = false;
            _holding = false;
        }

        private static bool Same(string a, string b)
        {
            // Null or empty strings never match, not even each other.
            return !string.IsNullOrEmpty(a)
                && !string.IsNullOrEmpty(b)
                && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }

    // The system DNS answer next to the DoH answer, with how long the
    // lookup waited.
    public sealed class StaleAddressAnswer
    {
        /// <summary>
        /// Null lists become empty ones and a negative wait becomes 0, so readers need no null
        /// checks.
        /// </summary>
        public StaleAddressAnswer(IList<string> system, IList<string> doh, int waitedMs)
        {
            System = system ?? new List<string>();
            Doh = doh ?? new List<string>();
            WaitedMs = waitedMs < 0 ? 0 : waitedMs;
        }

        public IList<string> System { get; private set; }

        public IList<string> Doh { get; private set; }

        public int WaitedMs { get; private set; }
    }

    // The addresses to move to, the source that produced them, and whether
    // this is a move back.
    public sealed class StaleAddressMove
    {
        /// <summary>
        /// Values are stored as given, nulls included.
        /// </summary>
        public StaleAddressMove(IList<string> addresses, string source, bool moveBack)
        {
            Addresses = addresses;
            Source = source;
            MoveBack = moveBack;
        }

        public IList<string> Addresses { get; private set; }

        public string Source { get; private set; }

        public bool MoveBack { get; private set; }
    }
}
