using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Keeps a repeating log line off the wire: a line under one gate key goes out when it differs
    /// from the last one sent under that key, or when the same line was last sent long enough ago.
    /// The local log always gets the line; only the telemetry copy is gated.
    /// </summary>
    public static class WireRepeatLogGate
    {
        public const int DefaultRepeatMs = 600000;
        private const int MaxKeys = 256;

        private sealed class Entry
        {
            public string RepeatKey;
            public int SentAt;
        }

        private static readonly object Sync = new object();
        private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public static bool ShouldSendToWire(string gateKey, string repeatKey, int nowTick)
        {
            return ShouldSendToWire(gateKey, repeatKey, nowTick, DefaultRepeatMs);
        }

        public static bool ShouldSendToWire(string gateKey, string repeatKey, int nowTick, int repeatMs)
        {
            if (gateKey == null) return true;
            lock (Sync)
            {
                Entry entry;
                if (Entries.TryGetValue(gateKey, out entry))
                {
                    // Unchecked subtraction stays right across the tick counter wrap.
                    bool same = string.Equals(entry.RepeatKey, repeatKey, StringComparison.Ordinal);
                    if (same && unchecked(nowTick - entry.SentAt) < repeatMs) return false;
                }
                else
                {
                    // The key set is bounded; an unbounded set of gate keys starts over.
                    if (Entries.Count >= MaxKeys) Entries.Clear();
                    entry = new Entry();
                    Entries[gateKey] = entry;
                }
                entry.RepeatKey = repeatKey;
                entry.SentAt = nowTick;
                return true;
            }
        }

        internal static void Reset()
        {
            lock (Sync) Entries.Clear();
        }
    }
}
