using System;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The newest output bytes of one core run, kept in memory so a crash report reads this run's
    /// own lines and not the shared log file. Both output pumps add to it; older bytes fall off
    /// the front once the capacity is reached.
    /// </summary>
    public sealed class BoundedRunLogBuffer
    {
        public const int DefaultCapacityBytes = 256 * 1024;

        readonly object _sync = new object();
        readonly byte[] _ring;
        int _start;
        int _count;

        public BoundedRunLogBuffer() : this(DefaultCapacityBytes)
        {
        }

        public BoundedRunLogBuffer(int capacityBytes)
        {
            _ring = new byte[Math.Max(16, capacityBytes)];
        }

        public void Add(byte[] bytes, int count)
        {
            if (bytes == null || count <= 0) return;
            count = Math.Min(count, bytes.Length);
            lock (_sync)
            {
                // Only the newest capacity bytes of an oversized chunk can survive anyway.
                int offset = count > _ring.Length ? count - _ring.Length : 0;
                for (int i = offset; i < count; i++)
                {
                    int end = (_start + _count) % _ring.Length;
                    _ring[end] = bytes[i];
                    if (_count < _ring.Length) _count++;
                    else _start = (_start + 1) % _ring.Length;
                }
            }
        }

        /// <summary>The newest text of the run, at most maxChars characters.</summary>
        public string Snapshot(int maxChars)
        {
            if (maxChars <= 0) return string.Empty;
            byte[] copy;
            bool wrapped;
            lock (_sync)
            {
                copy = new byte[_count];
                for (int i = 0; i < _count; i++) copy[i] = _ring[(_start + i) % _ring.Length];
                wrapped = _start != 0 || _count == _ring.Length;
            }
            // Once bytes fell off the front, the buffer may start inside a UTF-8 sequence; the
            // continuation bytes there are skipped so the text does not begin with a broken char.
            int skip = 0;
            if (wrapped)
                while (skip < copy.Length && skip < 3 && (copy[skip] & 0xC0) == 0x80) skip++;
            string text = new UTF8Encoding(false, false).GetString(copy, skip, copy.Length - skip);
            return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
        }
    }
}
