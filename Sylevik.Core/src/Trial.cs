using System;
using Microsoft.Win32.SafeHandles;

namespace Sylevik.Core
{
    // Which trial notice to show.
    public enum TrialNoticeKind
    {
        LastDay,
        Ended
    }

    // Which trial notices have already been shown.
    [Flags]
    public enum TrialNoticeMarks
    {
        /// <summary>
        /// Each mark is its own bit so marks combine; LastDay | Ended is 3.
        /// </summary>
        None = 0,
        LastDay = 1,
        Ended = 2,
        Paywall = 4
    }
}
