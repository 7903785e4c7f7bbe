using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The log of Core code. The program hands in its own log writer at start, so Core lines land
    /// in the same file as the program's; before that, and in tests, lines go nowhere.
    /// </summary>
    public static class CoreLog
    {
        private static volatile Action<string> _sink;
        private static volatile Action<string> _fallback;

        // The second sink takes a line when the first one throws, so a failing writer does not
        // lose the line or break the Core caller.
        public static void SetSink(Action<string> sink, Action<string> fallback)
        {
            _sink = sink;
            _fallback = fallback;
        }

        public static void Write(string message)
        {
            Action<string> sink = _sink;
            if (sink == null) return;
            try
            {
                sink(message);
            }
            catch (Exception)
            {
                Action<string> fallback = _fallback;
                if (fallback == null || ReferenceEquals(fallback, sink)) return;
                try { fallback(message); } catch (Exception) { }
            }
        }
    }
}
