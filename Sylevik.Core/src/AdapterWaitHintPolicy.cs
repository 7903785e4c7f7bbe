namespace Sylevik.Core
{
    /// <summary>
    /// The status hint while the first adapter is being set up: Windows may show its own dialog
    /// and take up to a minute, which the hint explains once the wait runs long.
    /// </summary>
    public static class AdapterWaitHintPolicy
    {
        /// <summary>
        /// After this long a first-time wait switches to the long-wait hint.
        /// </summary>
        public const int LongWaitAfterMs = 8000;

        /// <summary>
        /// Only a first-time wait ever changes its hint.
        /// </summary>
        public static bool NeedsSwitch(bool firstTime)
        {
            return firstTime;
        }

        public static AdapterWaitHint HintAt(int elapsedMs, bool firstTime)
        {
            if (!firstTime) return AdapterWaitHint.Default;
            return elapsedMs >= LongWaitAfterMs ? AdapterWaitHint.LongWait : AdapterWaitHint.FirstTime;
        }
    }
}
