/*
 * Tracks consecutive connection failures per entry address and per host name, and turns them into
 * a wait before the next try. NoteFailure increments a record under each key, PauseMs reports what
 * is left of the step for the worse key, WaitMs caps that by mode, and NoteSuccess drops both
 * records. A record whose last failure is ForgetAfterMs old or more counts as gone: it restarts
 * the streak, reads ignore it, and Prune removes it once the table grows. Time comes from an
 * injectable millisecond clock, and all record access is under one lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Паузы перед повторными попытками к точке входа после неудач. Учёт ведётся и по адресу, и по имени;
    /// пауза растёт с числом неудач подряд, а неудачи старше <see cref="ForgetAfterMs"/> забываются.
    /// </summary>
    public sealed class EntryBackoff
    {
        public const int ForgetAfterMs = 10 * 60 * 1000;

        public const int AutoWaitCapMs = 60 * 1000;

        public const int InCircleWaitCapMs = 2000;

        /// <summary>
        /// A zero cap means a manual attempt outside a circle never waits, whatever the pause is.
        /// </summary>
        public const int ManualWaitCapMs = 0;

        public const string WhyVerify = "verify";
        public const string WhyPreClosed = "pre_closed";
        public const string WhyCoreExit = "core_exit";
        public const string WhyHealth = "health";
        public const string WhyDns = "dns";

        /// <summary>Длина паузы по числу неудач подряд.</summary>
        public static readonly ReadOnlyCollection<int> StepsMs = new ReadOnlyCollection<int>(
            new[] { 1000, 2000, 4000, 8000, 16000, 32000, 60000 });

        /// <summary>
        /// Streak counts failures in a row under one key. LastTick is the clock value at the latest
        /// of them.
        /// </summary>
        private sealed class Record
        {
            public int Streak;
            public int LastTick;
        }

        private readonly Func<int> _clock;

        public EntryBackoff() : this(null)
        {
        }

        /// <param name="clock">Источник времени в миллисекундах; <c>null</c> — <see cref="Environment.TickCount"/>.</param>
        public EntryBackoff(Func<int> clock)
        {
            // Without an injected clock, Environment.TickCount is used, so every Since and
            // ForgetAfterMs comparison is in its milliseconds.
            _clock = clock ?? delegate { return Environment.TickCount; };
        }

        private readonly object _sync = new object();
        /// <summary>
        /// Address and name keys share this table. Keys prefixes them with "e|" and "n|" so an
        /// address can never collide with a name.
        /// </summary>
        private readonly Dictionary<string, Record> _records =
            new Dictionary<string, Record>(StringComparer.OrdinalIgnoreCase);

        public static string EntryKey(string address, int port)
        {
            // Builds "address:port" from the trimmed address. An empty or null address gives null,
            // which Keys then skips.
            return string.IsNullOrEmpty(address) ? null : address.Trim() + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        public static string NameKey(string host, int port)
        {
            return string.IsNullOrEmpty(host) ? null : host.Trim() + ":" + port.ToString(CultureInfo.InvariantCulture);
        }

        public static int StepMs(int streak)
        {
            // Streak 1 gives 1000, streak 3 gives 4000 and streak 7 gives 60000. Streak 12 is
            // clamped to the last step, 60000, and zero or negative gives 0.
            return streak <= 0 ? 0 : StepsMs[Math.Min(streak, StepsMs.Count) - 1];
        }

        /// <summary>Сколько действительно ждать: пауза, урезанная потолком для ручного, автоматического
        /// или кругового перебора.</summary>
        public static int WaitMsFor(int pauseMs, bool byHand, bool inCircle)
        {
            // In-circle mode is checked first and overrides byHand. A 16000 pause becomes 16000
            // automatically, 2000 in a circle and 0 by hand.
            int cap = inCircle
                ? InCircleWaitCapMs
                : byHand ? ManualWaitCapMs : AutoWaitCapMs;
            return pauseMs <= 0 ? 0 : Math.Min(pauseMs, cap);
        }

        /// <summary>Отмечает неудачу по адресу и имени; возвращает наибольшее число неудач подряд.</summary>
        public int NoteFailure(string entry, string name)
        {
            lock (_sync)
            {
                int now = _clock();
                // Pruning happens only here, before any record is touched, and while the lock is
                // held.
                Prune(now);
                int streak = 0;
                foreach (string key in Keys(entry, name))
                {
                    Record record;
                    if (!_records.TryGetValue(key, out record))
                    {
                        record = new Record();
                        _records[key] = record;
                    }
                    else if (Since(record.LastTick, now) >= ForgetAfterMs)
                    {
                        // A forgotten record restarts at zero, so this failure makes its streak 1
                        // again.
                        record.Streak = 0;
                    }

                    record.Streak++;
                    record.LastTick = now;
                    // Both keys get the same tick, and the larger streak is returned. With an
                    // address streak of 3 and a new name, the name becomes 1 and the call returns
                    // 3.
                    streak = Math.Max(streak, record.Streak);
                }

                return streak;
            }
        }

        /// <summary>Успех снимает учёт неудач по адресу и имени.</summary>
        public void NoteSuccess(string entry, string name)
        {
            lock (_sync)
            {
                foreach (string key in Keys(entry, name))
                {
                    _records.Remove(key);
                }
            }
        }

        /// <summary>Сколько ещё осталось от паузы; наибольшее по адресу и имени.</summary>
        public int PauseMs(string entry, string name)
        {
            lock (_sync)
            {
                int now = _clock();
                int remaining = 0;
                foreach (string key in Keys(entry, name))
                {
                    Record record;
                    if (!_records.TryGetValue(key, out record))
                    {
                        continue;
                    }

                    // A clock that went backwards makes Since return int.MaxValue, so the record
                    // is treated as forgotten.
                    int since = Since(record.LastTick, now);
                    if (since >= ForgetAfterMs)
                    {
                        continue;
                    }

                    // Streak 3 (4000 ms) with 1500 ms passed leaves 2500. An expired step gives a
                    // negative value, which never beats the starting 0.
                    int left = StepMs(record.Streak) - since;
                    if (left > remaining)
                    {
                        remaining = left;
                    }
                }

                return remaining;
            }
        }

        /// <summary>Сколько неудач подряд не забыто; <c>0</c> — ни одной.</summary>
        public int Streak(string entry, string name)
        {
            lock (_sync)
            {
                int now = _clock();
                int streak = 0;
                foreach (string key in Keys(entry, name))
                {
                    Record record;
                    // Forgotten records are ignored here but not removed; only Prune removes them.
                    if (_records.TryGetValue(key, out record) && Since(record.LastTick, now) < ForgetAfterMs)
                    {
                        streak = Math.Max(streak, record.Streak);
                    }
                }

                return streak;
            }
        }

        public int WaitMs(string entry, string name, bool byHand, bool inCircle)
        {
            return WaitMsFor(PauseMs(entry, name), byHand, inCircle);
        }

        public static string BackoffLine(string host, int port, int streak, int pauseMs, string why)
        {
            // Produces a single line of space-separated key=value pairs. Null host or reason
            // become empty values.
            return "entry_backoff node=" + (host ?? string.Empty)
                 + " port=" + port.ToString(CultureInfo.InvariantCulture)
                 + " streak=" + streak.ToString(CultureInfo.InvariantCulture)
                 + " pause_ms=" + pauseMs.ToString(CultureInfo.InvariantCulture)
                 + " why=" + (why ?? string.Empty);
        }

        public static string PauseLine(string host, int port, int streak, int waitMs, bool byHand, bool inCircle)
        {
            return "entry_pause node=" + (host ?? string.Empty)
                 + " port=" + port.ToString(CultureInfo.InvariantCulture)
                 + " streak=" + streak.ToString(CultureInfo.InvariantCulture)
                 + " wait_ms=" + waitMs.ToString(CultureInfo.InvariantCulture)
                 + " by_hand=" + (byHand ? "1" : "0")
                 + " in_circle=" + (inCircle ? "1" : "0");
        }

        /// <summary>
        /// Both parts are trimmed and empty ones skipped. With neither present, every method does
        /// nothing or returns 0.
        /// </summary>
        private static IEnumerable<string> Keys(string entry, string name)
        {
            string trimmedEntry = entry == null ? null : entry.Trim();
            if (!string.IsNullOrEmpty(trimmedEntry))
            {
                yield return "e|" + trimmedEntry;
            }

            string trimmedName = name == null ? null : name.Trim();
            if (!string.IsNullOrEmpty(trimmedName))
            {
                yield return "n|" + trimmedName;
            }
        }

        /// <summary>Сколько прошло с <paramref name="tick"/>; если часы ушли назад — <see cref="int.MaxValue"/>.</summary>
        internal static int Since(int tick, int now)
        {
            // Going backwards in time is reported as the largest possible gap, which is always at
            // or past ForgetAfterMs.
            int since = now - tick;
            return since < 0 ? int.MaxValue : since;
        }

        /// <summary>Когда записей набралось много, убирает забытые.</summary>
        private void Prune(int now)
        {
            // Below 64 records nothing is removed, so a small table grows without scans.
            if (_records.Count < 64)
            {
                return;
            }

            // Stale keys are gathered first because a dictionary cannot be changed while it is
            // being enumerated.
            var stale = new List<string>();
            foreach (var pair in _records)
            {
                if (Since(pair.Value.LastTick, now) >= ForgetAfterMs)
                {
                    stale.Add(pair.Key);
                }
            }

            foreach (string key in stale)
            {
                _records.Remove(key);
            }
        }
    }
}
