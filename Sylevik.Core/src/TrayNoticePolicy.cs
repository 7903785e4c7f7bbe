namespace Sylevik.Core
{
    /// <summary>
    /// Rules of the tray balloons and the support button: when a support reply earns a balloon
    /// (by message id when the server gives one, else by a rise of the unread counter over the last
    /// counted value), when the button blinks and the taskbar flashes, when an offer balloon shows,
    /// and where a balloon click leads.
    /// </summary>
    public static class TrayNoticePolicy
    {
        // A service balloon counts as on screen this long after it was handed to Windows.
        public const int ServiceBalloonMs = 20000;

        public static bool ShouldShowSupport(int? unread, int baseline)
        {
            return unread.HasValue && unread.Value > baseline;
        }

        public static bool ShouldShowSupportById(int? lastMessageId, int? unread, int notifiedId)
        {
            return lastMessageId.HasValue && unread.HasValue && unread.Value > 0 && lastMessageId.Value > notifiedId;
        }

        /// <summary>The id notified up to: moves forward to the last message, never back.</summary>
        public static int SupportNotifiedIdAfter(int? lastMessageId, int notifiedId)
        {
            return lastMessageId.HasValue && lastMessageId.Value > notifiedId ? lastMessageId.Value : notifiedId;
        }

        public static int SupportBaselineAfterShow(int? unread)
        {
            return unread.HasValue && unread.Value > 0 ? unread.Value : 0;
        }

        /// <summary>Without a balloon the baseline only follows the counter down (messages were read).</summary>
        public static int SupportBaselineWithoutShow(int? unread, int? baseline)
        {
            int b = baseline ?? 0;
            if (!unread.HasValue) return b;
            int u = unread.Value < 0 ? 0 : unread.Value;
            return u < b ? u : b;
        }

        public static bool ShouldBlinkSupport(int? unread, int seenBaseline)
        {
            return unread.HasValue && unread.Value > seenBaseline;
        }

        public static bool ShouldFlashSupportTaskbar(int? unread, int? flashBaseline)
        {
            return unread.HasValue && unread.Value > (flashBaseline ?? 0);
        }

        public static int? SupportFlashBaselineAfterFlash(int? unread)
        {
            return unread;
        }

        /// <summary>The chat was opened: everything unread so far counts as seen.</summary>
        public static int SupportSeenAfterOpen(int? unread)
        {
            return unread.HasValue && unread.Value > 0 ? unread.Value : 0;
        }

        /// <summary>An offer balloon needs a pending offer with a campaign not already shown (when one is given).</summary>
        public static bool ShouldShowOffer(bool offerPending, string campaignId, string shownCampaignId)
        {
            if (!offerPending || string.IsNullOrEmpty(campaignId)) return false;
            return !string.Equals(campaignId, shownCampaignId, System.StringComparison.Ordinal);
        }

        public static bool IsTrialNotice(TrayNoticeKind kind)
        {
            return kind == TrayNoticeKind.TrialLastDay || kind == TrayNoticeKind.TrialEnded;
        }

        public static bool IsServiceNotice(TrayNoticeKind kind)
        {
            return kind == TrayNoticeKind.SubscriptionExpiring || kind == TrayNoticeKind.SubscriptionEnded;
        }

        public static bool ServiceBalloonOnScreen(int msSinceServiceBalloon)
        {
            return msSinceServiceBalloon >= 0 && msSinceServiceBalloon < ServiceBalloonMs;
        }

        /// <summary>While a service balloon is on screen a click belongs to it, whatever came later.</summary>
        public static TrayNoticeTarget ClickTarget(TrayNoticeKind kind, bool serviceBalloonOnScreen)
        {
            if (serviceBalloonOnScreen) return TrayNoticeTarget.Plans;
            switch (kind)
            {
                case TrayNoticeKind.Support: return TrayNoticeTarget.Support;
                case TrayNoticeKind.Offer: return TrayNoticeTarget.Offer;
                case TrayNoticeKind.TrialLastDay:
                case TrayNoticeKind.TrialEnded: return TrayNoticeTarget.TrialPaywall;
                case TrayNoticeKind.SubscriptionExpiring:
                case TrayNoticeKind.SubscriptionEnded: return TrayNoticeTarget.Plans;
                case TrayNoticeKind.EmailGate: return TrayNoticeTarget.EmailGate;
                default: return TrayNoticeTarget.MainWindow;
            }
        }
    }
}
