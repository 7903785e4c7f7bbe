using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The pace of extension rechecks while a holder is shown, and how a recheck reads next to
    /// the verdict shown. Right after the user was sent to the browser the checks hurry, so the
    /// fix is confirmed quickly; otherwise they stay rare, because a scan reads every profile.
    /// </summary>
    public static class BrowserRecheckPolicy
    {
        public const int BaselineIntervalMs = 60000;
        public const int HurryIntervalMs = 5000;
        /// <summary>
        /// How long a browser-side event keeps the checks hurried.
        /// </summary>
        public const int HurryWindowMs = 120000;
        /// <summary>
        /// A recheck waits at least this many times the last scan's duration, so a slow disk is
        /// not kept busy.
        /// </summary>
        public const int ScanCostFactor = 10;

        public static int TimerIntervalMs(bool hurry)
        {
            return hurry ? HurryIntervalMs : BaselineIntervalMs;
        }

        public static bool HurryStillOn(int msSinceHurry)
        {
            return msSinceHurry >= 0 && msSinceHurry < HurryWindowMs;
        }

        public static BrowserRecheckSource TickSource(bool hurry)
        {
            return hurry ? BrowserRecheckSource.AfterOpen : BrowserRecheckSource.Auto;
        }

        /// <summary>
        /// Whether a recheck may run now, given the time since the last scan started and how
        /// long that scan took. A window coming back into focus counts as a reason to look
        /// sooner.
        /// </summary>
        public static bool ShouldProbe(BrowserRecheckSource source, int msSinceLastProbe, int lastProbeMs, bool hurry)
        {
            if (msSinceLastProbe < 0) return true;
            int floor = hurry || source != BrowserRecheckSource.Auto ? HurryIntervalMs : BaselineIntervalMs;
            int cost = lastProbeMs > 0 ? lastProbeMs * ScanCostFactor : 0;
            return msSinceLastProbe >= (cost > floor ? cost : floor);
        }

        /// <summary>
        /// A failed scan proves nothing, so the shown verdict stays. A holder gone from a
        /// readable scan clears the shown one. Any other fresh verdict replaces it.
        /// </summary>
        public static BrowserRecheckDecision Judge(BrowserExtensionVerdict shown, BrowserExtensionVerdict fresh)
        {
            if (fresh == null) return new BrowserRecheckDecision(true, false, "no_scan");
            if (shown == null || !shown.Any) return new BrowserRecheckDecision(false, false, "first");
            if (fresh.Holder == BrowserProxyHolder.Unknown || fresh.Why != BrowserCheckWhy.Ok)
                return new BrowserRecheckDecision(true, false, "unreadable");
            if (!fresh.Any) return new BrowserRecheckDecision(false, true, "cleared");
            return new BrowserRecheckDecision(false, false, fresh.Holder == shown.Holder ? "still" : "changed");
        }

        public static string RepeatKey(BrowserRecheckSource source, bool cleared, int unread, string why)
        {
            return source + "|" + (cleared ? "1" : "0") + "|" + unread.ToString(CultureInfo.InvariantCulture) + "|" + why;
        }

        public static string WireLine(BrowserRecheckSource source, bool cleared, int probeMs, int unread, string why)
        {
            return "browser_ext_recheck src=" + source.ToString().ToLowerInvariant()
                + " cleared=" + (cleared ? "1" : "0")
                + " ms=" + probeMs.ToString(CultureInfo.InvariantCulture)
                + " unread=" + unread.ToString(CultureInfo.InvariantCulture)
                + " why=" + (string.IsNullOrEmpty(why) ? "-" : why);
        }

        public static string ClearedLine(int msSinceShown)
        {
            return "browser_ext_cleared after_ms=" + (msSinceShown < 0 ? 0 : msSinceShown).ToString(CultureInfo.InvariantCulture);
        }
    }
}
