using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The user said No to Windows' driver prompt in this session. Automatic attempts then stop
    /// asking again; only a start by the user's own hand may show the prompt once more.
    /// </summary>
    public sealed class TunnelPromptDeclinedHold
    {
        private readonly object _sync = new object();
        private int _count;

        public int Count { get { lock (_sync) return _count; } }

        public void Note()
        {
            lock (_sync) _count++;
        }

        /// <summary>
        /// True when a hold was cleared.
        /// </summary>
        public bool Clear()
        {
            lock (_sync)
            {
                bool held = _count > 0;
                _count = 0;
                return held;
            }
        }

        public bool ShouldSkipAttempt(bool manual)
        {
            return !manual && Count > 0;
        }

        public static string SkipLine(string source, int count)
        {
            return "tun_prompt_declined_hold skip source=" + (string.IsNullOrEmpty(source) ? "unknown" : source)
                + " count=" + count.ToString(CultureInfo.InvariantCulture);
        }

        public static string ClearedLine(string why)
        {
            return "tun_prompt_declined_hold cleared why=" + (string.IsNullOrEmpty(why) ? "unknown" : why);
        }
    }
}
