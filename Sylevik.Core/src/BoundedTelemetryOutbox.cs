/*
 * Keeps unsent telemetry for one owner scope at a time, as an in-memory list in the same order as
 * the lines of events.jsonl, with consent epoch and pause time in state.json beside it. Configure
 * must succeed first: it picks the scope folder, loads it, and removes events recorded under other
 * terms, and until then Append refuses. Append adds one line to the end of the file, while
 * Acknowledge, Discard and Configure drop entries and then rewrite the whole file from the list.
 * Every public member takes one lock, and every removal goes through RemoveAt so that _bytes stays
 * in step with the list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The on-disk store of telemetry not yet sent, one folder per owner scope (anonymous and each
    /// account apart, so no event changes owner). Bounded by count, bytes and age: when full, the
    /// oldest ordinary events go first and critical ones last. A new consent epoch, a withdrawn or
    /// renewed debug grant, or telemetry turned off drops what was stored under the old terms.
    /// </summary>
    public sealed class BoundedTelemetryOutbox : ITelemetryOutbox
    {
        public const int MaxEvents = 2000;
        public const long MaxBytes = 1048576;
        /// <summary>
        /// Age is checked only in ReadFolder, when a folder is read in; events held in memory do
        /// not expire while the same scope stays configured.
        /// </summary>
        public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);
        private const string EventsFile = "events.jsonl";
        private const string StateFile = "state.json";

        private readonly string _root;
        private readonly object _sync = new object();
        /// <summary>
        /// Held oldest first, in file order and then in append order, so the first match of a scan
        /// from index 0 is the oldest event of its kind.
        /// </summary>
        private readonly List<Stored> _events = new List<Stored>();
        private readonly TelemetryDropCounters _drops = new TelemetryDropCounters();
        private string _dir;
        private bool _enabled;
        private bool _debugAllowed;
        private string _debugEpoch;
        private DateTime _pauseUntilUtc;
        /// <summary>
        /// The sum of each stored line's UTF-8 byte count plus one for its newline; a 99-byte line
        /// counts as 100.
        /// </summary>
        private long _bytes;
        private bool _disposed;

        /// <summary>
        /// Keeps the exact serialized line, so sizes and rewrites use the text that was written and
        /// do not serialize the event again.
        /// </summary>
        private sealed class Stored
        {
            public TelemetryStoredEvent Event;
            public string Line;
        }

        public BoundedTelemetryOutbox(string root)
        {
            if (string.IsNullOrEmpty(root)) throw new ArgumentException("root");
            _root = root;
        }

        /// <summary>
        /// Used only for the age cutoff in ReadFolder; it is internal so the clock can be replaced.
        /// </summary>
        internal Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>
        /// Returns false when disposed, when the scope is empty, or on any I/O error, and in the
        /// last case leaves no folder, so Append refuses. The folder is read again only when the
        /// scope's folder changes; the same scope keeps its in-memory list.
        /// </summary>
        public bool Configure(string ownerScope, bool enabled, bool debugAllowed, bool invalidate,
            string debugEpoch = null, string consentEpoch = null)
        {
            lock (_sync)
            {
                if (_disposed || string.IsNullOrEmpty(ownerScope)) return false;
                try
                {
                    string dir = Path.Combine(_root, ScopeFolder(ownerScope));
                    Directory.CreateDirectory(dir);
                    if (!string.Equals(dir, _dir, StringComparison.Ordinal))
                    {
                        _dir = dir;
                        ReadFolder();
                    }
                    _enabled = enabled;
                    _debugAllowed = debugAllowed;
                    _debugEpoch = debugEpoch ?? string.Empty;
                    Dictionary<string, object> state = ReadState();
                    string storedConsent = Json.GetString(state, "consentEpoch") ?? string.Empty;
                    // A null consentEpoch leaves consent as it is; a stored "" with a given "3"
                    // counts as changed, which drops every event and saves "3".
                    bool consentChanged = consentEpoch != null && !string.Equals(storedConsent, consentEpoch, StringComparison.Ordinal);
                    bool changed = false;
                    // Events recorded under other terms are withdrawn, not sent.
                    for (int i = _events.Count - 1; i >= 0; i--)
                    {
                        TelemetryStoredEvent ev = _events[i].Event;
                        // Debug-grant events survive only while debug is allowed and their epoch
                        // equals the current one; other events go only on invalidate, on disabled
                        // telemetry or on a consent change.
                        bool drop = invalidate || !enabled || consentChanged
                            || (ev.UnderDebugGrant
                                && (!debugAllowed || !string.Equals(ev.DebugEpoch, _debugEpoch, StringComparison.Ordinal)));
                        if (drop)
                        {
                            RemoveAt(i);
                            changed = true;
                        }
                    }
                    if (changed) WriteEvents();
                    // The pause time in memory is written back with the new epoch so it is not
                    // lost.
                    if (consentEpoch != null && consentChanged) WriteState(consentEpoch, _pauseUntilUtc);
                    return true;
                }
                catch (Exception)
                {
                    // Nothing from a half-read folder is kept after a failure.
                    _dir = null;
                    _events.Clear();
                    _bytes = 0;
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns a new list, so callers cannot change the stored order or contents of the
        /// outbox's own list.
        /// </summary>
        public IList<TelemetryStoredEvent> Load()
        {
            lock (_sync)
            {
                List<TelemetryStoredEvent> list = new List<TelemetryStoredEvent>(_events.Count);
                foreach (Stored s in _events) list.Add(s.Event);
                return list;
            }
        }

        public bool Append(TelemetryStoredEvent record)
        {
            if (record == null) return false;
            lock (_sync)
            {
                if (_dir == null || !_enabled || _disposed) return false;
                if (record.UnderDebugGrant && !_debugAllowed) return false;
                string line;
                try { line = record.ToJson(); }
                catch (Exception)
                {
                    _drops.Add(TelemetryDropReason.Invalid, 1);
                    return false;
                }
                // The extra byte is the "\n" that ends each line in the file.
                long size = Encoding.UTF8.GetByteCount(line) + 1;
                // One event may take at most a quarter of MaxBytes (262144 bytes), so it can
                // always fit once enough other events are evicted.
                if (size > MaxBytes / 4)
                {
                    _drops.Add(TelemetryDropReason.Capacity, 1);
                    return false;
                }
                // Room is made from the oldest ordinary event first; a new ordinary event never
                // pushes out a critical one, it is dropped itself instead.
                while (_events.Count >= MaxEvents || _bytes + size > MaxBytes)
                {
                    // Example: when 2000 events are stored and none is ordinary, the oldest
                    // unknown-class event is removed; critical events are removed only to admit a
                    // critical one. Each eviction counts as a Capacity drop.
                    int victim = OldestOf(TelemetryDropClass.Ordinary);
                    if (victim < 0) victim = OldestOf(TelemetryDropClass.Unknown);
                    if (victim < 0 && record.DropClass == TelemetryDropClass.Critical) victim = OldestOf(TelemetryDropClass.Critical);
                    if (victim < 0)
                    {
                        _drops.Add(TelemetryDropReason.Capacity, 1);
                        return false;
                    }
                    RemoveAt(victim);
                    _drops.Add(TelemetryDropReason.Capacity, 1);
                }
                _events.Add(new Stored { Event = record, Line = line });
                _bytes += size;
                try
                {
                    File.AppendAllText(Path.Combine(_dir, EventsFile), line + "\n", new UTF8Encoding(false));
                    return true;
                }
                catch (Exception)
                {
                    // Takes back only the new entry, so the list does not hold an event that
                    // failed to reach the file.
                    _events.RemoveAt(_events.Count - 1);
                    _bytes -= size;
                    _drops.Add(TelemetryDropReason.Storage, 1);
                    return false;
                }
            }
        }

        /// <summary>
        /// Sent events leave without being counted as drops; Discard counts each removed event
        /// under its reason.
        /// </summary>
        public bool Acknowledge(IList<string> ids)
        {
            return Remove(ids, null);
        }

        public bool Discard(IList<string> ids, TelemetryDropReason reason)
        {
            return Remove(ids, reason);
        }

        /// <summary>
        /// The pause is kept in memory even without a folder, but it is saved only when one is
        /// configured; the stored consent epoch is written back unchanged.
        /// </summary>
        public bool SavePause(DateTime untilUtc)
        {
            lock (_sync)
            {
                _pauseUntilUtc = untilUtc.ToUniversalTime();
                if (_dir == null) return false;
                try
                {
                    WriteState(Json.GetString(ReadState(), "consentEpoch"), _pauseUntilUtc);
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        public DateTime PauseUntilUtc { get { lock (_sync) return _pauseUntilUtc; } }
        public long OccupiedBytes { get { lock (_sync) return _bytes; } }
        public long Dropped { get { lock (_sync) return _drops.Total; } }
        public TelemetryDropCounters DropCounts { get { lock (_sync) return _drops.Copy(); } }

        /// <summary>
        /// Later Configure and Append calls return false; the files on disk stay as they are.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _events.Clear();
                _bytes = 0;
            }
        }

        // Scope names may hold account ids; the folder gets a hash instead.
        internal static string ScopeFolder(string scope)
        {
            // The folder name is "o" followed by the first 16 characters of the scope's hash.
            return "o" + DeviceId.Hash(scope).Substring(0, 16);
        }

        private bool Remove(IList<string> ids, TelemetryDropReason? reason)
        {
            // An empty or null id list counts as success and leaves the file untouched.
            if (ids == null || ids.Count == 0) return true;
            lock (_sync)
            {
                HashSet<string> set = new HashSet<string>(ids, StringComparer.Ordinal);
                int removed = 0;
                for (int i = _events.Count - 1; i >= 0; i--)
                {
                    if (!set.Contains(_events[i].Event.Id)) continue;
                    RemoveAt(i);
                    removed++;
                }
                if (reason.HasValue) _drops.Add(reason.Value, removed);
                // When nothing matched, or no folder is configured, there is no rewrite.
                if (removed == 0 || _dir == null) return true;
                try
                {
                    WriteEvents();
                    return true;
                }
                catch (Exception) { return false; }
            }
        }

        private int OldestOf(TelemetryDropClass dropClass)
        {
            for (int i = 0; i < _events.Count; i++)
                if (_events[i].Event.DropClass == dropClass) return i;
            return -1;
        }

        private void RemoveAt(int index)
        {
            // Computes the size exactly as Append and ReadFolder do, so _bytes returns to the sum
            // of the remaining lines.
            _bytes -= Encoding.UTF8.GetByteCount(_events[index].Line) + 1;
            _events.RemoveAt(index);
        }

        /// <summary>
        /// Corrupt, expired and over-bound lines are skipped and counted by reason, and the file is
        /// then rewritten without them. When the limits are reached, the earlier lines of the file
        /// are kept and the later ones are dropped.
        /// </summary>
        private void ReadFolder()
        {
            _events.Clear();
            _bytes = 0;
            string path = Path.Combine(_dir, EventsFile);
            bool rewrite = false;
            if (File.Exists(path))
            {
                DateTime oldest = Now() - MaxAge;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    if (line.Length == 0) continue;
                    TelemetryStoredEvent ev;
                    try { ev = TelemetryStoredEvent.Parse(line); }
                    catch (Exception)
                    {
                        _drops.Add(TelemetryDropReason.Corrupt, 1);
                        rewrite = true;
                        continue;
                    }
                    if (ev.TimestampUtc < oldest)
                    {
                        _drops.Add(TelemetryDropReason.Expired, 1);
                        rewrite = true;
                        continue;
                    }
                    long size = Encoding.UTF8.GetByteCount(line) + 1;
                    if (_events.Count >= MaxEvents || _bytes + size > MaxBytes)
                    {
                        _drops.Add(TelemetryDropReason.Capacity, 1);
                        rewrite = true;
                        continue;
                    }
                    _events.Add(new Stored { Event = ev, Line = line });
                    _bytes += size;
                }
            }
            DateTime pause;
            // Reads back the "yyyy-MM-ddTHH:mm:ssZ" text that WriteState writes, as a UTC time; a
            // missing or unparsable value means no pause.
            _pauseUntilUtc = DateTime.TryParse(Json.GetString(ReadState(), "pauseUntil"), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out pause) ? pause : DateTime.MinValue;
            if (rewrite) WriteEvents();
        }

        private void WriteEvents()
        {
            // The capacity is a hint: _bytes already includes each newline, and 16 more is added,
            // capped at int.MaxValue.
            StringBuilder sb = new StringBuilder((int)Math.Min(_bytes + 16, int.MaxValue));
            foreach (Stored s in _events) sb.Append(s.Line).Append('\n');
            AtomicFile.WriteAllText(Path.Combine(_dir, EventsFile), sb.ToString(), new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns null when the state file is missing or cannot be read or parsed.
        /// </summary>
        private Dictionary<string, object> ReadState()
        {
            try
            {
                string path = Path.Combine(_dir, StateFile);
                return File.Exists(path) ? Json.ParseObject(File.ReadAllText(path, Encoding.UTF8)) : null;
            }
            catch (Exception) { return null; }
        }

        private void WriteState(string consentEpoch, DateTime pauseUntilUtc)
        {
            // No pause (DateTime.MinValue) is written as null, and fractions of a second are not
            // kept.
            Dictionary<string, object> state = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                { "consentEpoch", consentEpoch ?? string.Empty },
                { "pauseUntil", pauseUntilUtc == DateTime.MinValue ? null
                    : pauseUntilUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) },
            };
            AtomicFile.WriteAllText(Path.Combine(_dir, StateFile), Json.Serialize(state), new UTF8Encoding(false));
        }
    }
}
