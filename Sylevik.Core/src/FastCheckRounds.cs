/*
 * Keeps at most one FastCheckRound alive, keyed by an integer epoch, and builds it on whatever
 * context the post delegate runs work on. Callers hand in links with Ensure or StartEarly. When no
 * round with a source exists for the epoch, a rebuild is queued: it runs EnsureRound to create the
 * round with bounded retries, then feeds the round the links kept by Remember. Reset drops the
 * current round and bumps a generation counter, which makes any retry loop still in flight start
 * over. Shared fields are touched only under _sync, while creating, pausing and cancelling rounds
 * happen outside it.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    public sealed class FastCheckRounds
    {
        private readonly Func<int, FastCheckRound> _create;
        private readonly Action<Action> _post;
        private readonly Action<int> _pause;
        private readonly Func<int> _clock;
        private readonly object _sync = new object();
        /// <summary>
        /// The single live round; its Seq is the epoch it serves, and Install cancels any round it
        /// replaces.
        /// </summary>
        private FastCheckRound _round;
        private int _listEpoch;
        private List<VlessLink> _list;
        /// <summary>
        /// Epoch passed to the last Reset that had a connecting result; NoneWhy reports "reset" for
        /// it.
        /// </summary>
        private int _resetEpoch;
        /// <summary>
        /// Epoch that holds the rebuild claim, 0 when none; only one epoch can hold it at a time.
        /// </summary>
        private int _rebuildEpoch;
        /// <summary>
        /// Bumped by every Reset; EnsureRound compares it to notice a reset that happened during
        /// its retries.
        /// </summary>
        private int _resetGen;
        private bool _rebuildAgain;
        /// <summary>
        /// Epoch whose EnsureRound is between sourceless attempts, 0 otherwise; NoneWhy reports it
        /// as "late".
        /// </summary>
        private int _emptyReadEpoch;

        public FastCheckRounds(Func<int, FastCheckRound> create, Action<Action> post)
            : this(create, post, null, null)
        {
        }

        public FastCheckRounds(Func<int, FastCheckRound> create, Action<Action> post, Action<int> pause, Func<int> clock)
        {
            if (create == null)
            {
                throw new ArgumentNullException("create");
            }

            if (post == null)
            {
                throw new ArgumentNullException("post");
            }

            _create = create;
            _post = post;
            // Without injected delegates, waits block the calling thread and time comes from
            // Environment.TickCount in milliseconds.
            _pause = pause ?? delegate(int ms) { System.Threading.Thread.Sleep(ms); };
            _clock = clock ?? delegate() { return System.Environment.TickCount; };
        }

        // Current round for epoch; created by EnsureRound
        public FastCheckRound For(int epoch)
        {
            lock (_sync)
            {
                return _round != null && _round.Seq == epoch ? _round : null;
            }
        }

        // Same epoch reuse only, or retarget a still-running round from an older epoch
        public FastCheckRound Adopt(int epoch)
        {
            lock (_sync)
            {
                FastCheckRound current = _round;
                if (current != null && current.Seq == epoch)
                {
                    return current;
                }

                // A round from an older epoch is retargeted only when FastCheckRound.Reusable
                // allows it; a round from a newer epoch is never handed out, so the caller gets
                // null.
                if (current != null && current.Seq < epoch && FastCheckRound.Reusable(current, epoch))
                {
                    current.Seq = epoch;
                    current.Reused = true;
                    return current;
                }

                return null;
            }
        }

        // Creates the round and gives DNS a short grace
        public FastCheckRound EnsureRound(int epoch)
        {
            return EnsureRound(epoch, null);
        }

        public FastCheckRound EnsureRound(int epoch, Func<bool> stale)
        {
            FastCheckRound reused = Adopt(epoch);
            // A reused round without a source is not returned; a new one is created, and Install
            // then cancels the old one.
            if (reused != null && reused.HasSource)
            {
                return reused;
            }

            int gen;
            lock (_sync)
            {
                gen = _resetGen;
            }

            int attempts = 0;
            int started = _clock();
            FastCheckRound fresh;
            while (true)
            {
                fresh = _create(epoch);
                attempts++;
                // The wait doubles with each attempt: 500, then 1000, then 2000 ms.
                int wait = 500 << (attempts - 1);
                bool resetWon = false;
                lock (_sync)
                {
                    // A Reset happened since the last attempt, so the attempt count and timer
                    // restart and the new generation again gets up to three tries.
                    if (gen != _resetGen)
                    {
                        gen = _resetGen;
                        attempts = 0;
                        resetWon = true;
                        ClearEmptyRead(epoch);
                    }
                    else if (fresh.HasSource || attempts >= 3 || Since(started) + wait > 3000)
                    {
                        // Installs once a source appears, on the third attempt, or when the next
                        // wait would pass 3000 ms from the start. Traced without a source: attempt
                        // 1 at 0 ms waits 500, attempt 2 at about 500 ms waits 1000, and attempt 3
                        // installs even without a source.
                        ClearEmptyRead(epoch);
                        return Install(epoch, fresh);
                    }
                    else
                    {
                        // Marks the epoch as still waiting for a source, so NoneWhy can report it.
                        _emptyReadEpoch = epoch;
                    }
                }

                // Every attempt that is not installed is cancelled before the next create,
                // including one later returned on a stale exit.
                fresh.Cancel();
                if (stale != null && stale())
                {
                    lock (_sync)
                    {
                        ClearEmptyRead(epoch);
                    }
                    // EnsureRound never returns null; on this exit the result is the cancelled
                    // attempt.
                    return fresh;
                }

                if (resetWon)
                {
                    // After a reset the new generation retries at once, with no pause.
                    started = _clock();
                }
                else
                {
                    _pause(wait);
                    if (stale != null && stale())
                    {
                        break;
                    }
                }
            }

            lock (_sync)
            {
                ClearEmptyRead(epoch);
            }

            // Reached only when stale turned true after a pause; fresh was already cancelled.
            return fresh;
        }

        /// <summary>
        /// Called under _sync.
        /// </summary>
        private FastCheckRound Install(int epoch, FastCheckRound fresh)
        {
            // Another caller installed a round with a source for this epoch first; that round wins
            // and this attempt is dropped.
            if (_round != null && _round.Seq == epoch && _round.HasSource && !ReferenceEquals(_round, fresh))
            {
                fresh.Cancel();
                return _round;
            }

            // A newer epoch is already live, so the attempt is cancelled and returned; the caller
            // gets a dead round, and the newer one is never replaced.
            if (_round != null && _round.Seq > epoch)
            {
                fresh.Cancel();
                return fresh;
            }

            if (_round != null)
            {
                _round.Cancel();
            }

            _round = fresh;
            return fresh;
        }

        private void ClearEmptyRead(int epoch)
        {
            if (_emptyReadEpoch == epoch)
            {
                _emptyReadEpoch = 0;
            }
        }

        private int Since(int started)
        {
            int elapsed = _clock() - started;
            // A negative difference is clamped to 0, so the 3000 ms budget check never sees
            // negative time.
            return elapsed < 0 ? 0 : elapsed;
        }

        // Starts (or grows) the round for the given links
        public void Ensure(int epoch, IList<VlessLink> links, VlessLink first, Func<bool> stale)
        {
            // Links from Ensure always replace the remembered list, even one stored for a newer
            // epoch, so a queued rebuild can read them through ListOf.
            Remember(epoch, links, true);
            FastCheckRound round = Adopt(epoch);
            if (round != null && round.HasSource)
            {
                round.Ensure(links, first);
                return;
            }

            // With no usable round yet, the links wait in the remembered list, and the rebuild
            // applies them after it creates the round.
            QueueRebuild(epoch, first, stale, false);
        }

        // Pre-read start: builds the round before the links are shown
        public void StartEarly(int epoch, Func<IList<VlessLink>> known, VlessLink previous, Func<bool> stale)
        {
            // Stale is checked before and after the possibly slow EnsureRound, so an outdated
            // request neither creates a round nor feeds one.
            _post(delegate()
            {
                if (stale != null && stale())
                {
                    return;
                }

                FastCheckRound round = EnsureRound(epoch, stale);
                if (stale != null && stale())
                {
                    return;
                }

                IList<VlessLink> links = known == null ? null : known();
                if (links != null && links.Count > 0)
                {
                    // Early links are stored only if nothing fresher is remembered, so a list from
                    // a later Ensure call is kept.
                    Remember(epoch, links, false);
                    round.Ensure(links, previous);
                }
            });
        }

        // Advances the epoch and rebuilds if a result is currently connecting
        public void Reset(int connectingEpoch, Func<bool> stale)
        {
            FastCheckRound old;
            lock (_sync)
            {
                old = _round;
                _round = null;
                // Any EnsureRound loop still retrying sees the new generation and restarts its
                // attempts.
                _resetGen++;
                _emptyReadEpoch = 0;
                if (connectingEpoch > 0)
                {
                    _resetEpoch = connectingEpoch;
                }
            }

            if (old != null)
            {
                // Cancelled outside the lock after _round is already null, so For and Adopt can no
                // longer return it.
                old.Cancel();
            }

            if (connectingEpoch > 0)
            {
                // Passing afterReset makes a rebuild already claimed for this epoch run once more
                // instead of being dropped.
                QueueRebuild(connectingEpoch, null, stale, true);
            }
        }

        /// <summary>
        /// Null when the epoch has a round with a source or nothing is known about it; "no_source"
        /// when its round has no source; "late" while EnsureRound is between sourceless attempts;
        /// "reset" when it was the connecting epoch of the last Reset.
        /// </summary>
        public string NoneWhy(int epoch)
        {
            lock (_sync)
            {
                if (_round != null && _round.Seq == epoch)
                {
                    return _round.HasSource ? null : "no_source";
                }

                if (epoch > 0 && _emptyReadEpoch == epoch)
                {
                    return "late";
                }

                return epoch > 0 && _resetEpoch == epoch ? "reset" : null;
            }
        }

        public IList<VlessLink> ListOf(int epoch)
        {
            lock (_sync)
            {
                // Returns a copy, so callers cannot change the remembered list; any other epoch
                // gets null.
                return _listEpoch == epoch && _list != null ? new List<VlessLink>(_list) : null;
            }
        }

        private void Remember(int epoch, IList<VlessLink> links, bool fresh)
        {
            if (links == null)
            {
                return;
            }

            lock (_sync)
            {
                // Non-fresh lists only fill gaps: they are stored for a newer epoch, or for the
                // same epoch when it has no list yet.
                if (fresh || _listEpoch < epoch || (_listEpoch == epoch && _list == null))
                {
                    _listEpoch = epoch;
                    _list = new List<VlessLink>(links);
                }
            }
        }

        // Debouncing: if a rebuild is already queued for this epoch, the
        // newcomer is dropped; a rebuild requested by Reset marks the queued
        // one dirty so it runs once more.
        private void QueueRebuild(int epoch, VlessLink first, Func<bool> stale, bool afterReset)
        {
            lock (_sync)
            {
                if (_rebuildEpoch == epoch)
                {
                    if (afterReset)
                    {
                        _rebuildAgain = true;
                    }

                    return;
                }

                // A claim for a new epoch replaces any claim held by another epoch; that other
                // rebuild's finally then finds a mismatch and leaves this claim alone.
                _rebuildEpoch = epoch;
                _rebuildAgain = false;
            }

            PostRebuild(epoch, first, stale);
        }

        private void PostRebuild(int epoch, VlessLink first, Func<bool> stale)
        {
            try
            {
                _post(delegate()
                {
                    try
                    {
                        if (stale != null && stale())
                        {
                            return;
                        }

                        // The round is built even when no links are known yet;
                        // an existing round for this epoch is adopted at once.
                        FastCheckRound round = EnsureRound(epoch, stale);
                        if (stale != null && stale())
                        {
                            return;
                        }

                        IList<VlessLink> links = ListOf(epoch);
                        if (links != null && links.Count > 0)
                        {
                            round.Ensure(links, first);
                        }
                    }
                    finally
                    {
                        bool again = false;
                        lock (_sync)
                        {
                            // Only the rebuild still holding the claim decides: if a repeat was
                            // requested the claim is kept, otherwise it is released to 0 so later
                            // requests can queue.
                            if (_rebuildEpoch == epoch)
                            {
                                again = _rebuildAgain;
                                _rebuildAgain = false;
                                if (!again)
                                {
                                    _rebuildEpoch = 0;
                                }
                            }
                        }

                        if (again)
                        {
                            // The repeat passes no first link and reads the remembered list again.
                            PostRebuild(epoch, null, stale);
                        }
                    }
                });
            }
            catch (Exception)
            {
                // Clear the claim so retries are not blocked forever.
                lock (_sync)
                {
                    if (_rebuildEpoch == epoch)
                    {
                        _rebuildEpoch = 0;
                        _rebuildAgain = false;
                    }
                }

                throw;
            }
        }
    }
}
