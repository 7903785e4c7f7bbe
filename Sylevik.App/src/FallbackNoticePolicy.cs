namespace Sylevik.App
{
    // Which fallback results are worth showing the user, kept apart from the form so the rule
    // is testable without one.
    internal static class FallbackNoticePolicy
    {
        // Only manual attempts are forced, and only when the session is blocked or a full
        // tunnel was requested.
        public static bool ShouldForce(bool sessionBlocked, bool manualAttempt, bool fullTunnelRequested)
        {
            if (!manualAttempt)
            {
                return false;
            }
            // Either condition is enough on a manual attempt; with neither, nothing is forced.
            return sessionBlocked || fullTunnelRequested;
        }
    }
}
