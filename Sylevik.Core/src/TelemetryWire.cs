/*
 * Holds the telemetry wire vocabulary: why an event was dropped, the event type names that go out
 * as written, and the tier that sets how urgently an event is sent. The enums take implicit
 * values, and the strings are literal wire names.
 */
namespace Sylevik.Core
{
    // Why an event was dropped.
    public enum TelemetryDropReason
    {
        /// <summary>
        /// Members get 0 to 4 from declaration order, so inserting or reordering one changes the
        /// numbers of those after it.
        /// </summary>
        Invalid,
        Capacity,
        Expired,
        Corrupt,
        Storage
    }

    // Event type names as they are sent.
    public static class TelemetryEventTypes
    {
        /// <summary>
        /// Each value is the exact text sent, so changing a string renames the event for whatever
        /// receives it, while renaming a constant only changes the code.
        /// </summary>
        public const string AppStart = "app_start";
        public const string AppUpdateInstalled = "app_update_installed";
        public const string ConnectAttempt = "connect_attempt";
        public const string ConnectSuccess = "connect_success";
        public const string ConnectFail = "connect_fail";
        public const string Disconnect = "disconnect";
        public const string CoreCrash = "core_crash";
        public const string CoreStartFail = "core_start_fail";
        public const string SubFetchFail = "sub_fetch_fail";
        public const string SubEmpty = "sub_empty";
        public const string TrialRequestFail = "trial_request_fail";
        public const string AuthFail = "auth_fail";
        public const string UpdateCheckFail = "update_check_fail";
        public const string UpdateDownloadFail = "update_download_fail";
        public const string UncaughtException = "uncaught_exception";
        public const string AppStop = "app_stop";
        public const string AppLog = "app_log";
        public const string TorrentPortsUncovered = "torrent_ports_uncovered";
        /// <summary>
        /// Here the constant name and the wire string differ: the name reads BrowserExtensions, but
        /// browser_ext is what is sent.
        /// </summary>
        public const string BrowserExtensions = "browser_ext";
        public const string ConnectVerified = "connect_verified";
        public const string NodeProbeFail = "node_probe_fail";
        public const string AllNodesFailed = "all_nodes_failed";
        public const string ReconnectLoop = "reconnect_loop";
        public const string SelfHeal = "self_heal";
        public const string UpdatePromptShown = "update_prompt_shown";
        public const string UpdatePromptLater = "update_prompt_later";
        public const string UpdatePromptAccepted = "update_prompt_accepted";
        public const string PayStep = "pay_step";
        public const string PayFail = "pay_fail";
        public const string PayResult = "pay_result";
        public const string UiClick = "ui_click";
        public const string UiScreen = "ui_screen";
        public const string EndpointSwitch = "endpoint_switch";
        public const string EndpointBack = "endpoint_back";
        /// <summary>
        /// Each uninstall offer outcome (shown, skipped, taken, declined) has its own event name
        /// rather than one event with a field.
        /// </summary>
        public const string UninstallStarted = "uninstall_started";
        public const string UninstallOfferShown = "uninstall_offer_shown";
        public const string UninstallOfferSkipped = "uninstall_offer_skipped";
        public const string UninstallOfferTaken = "uninstall_offer_taken";
        public const string UninstallOfferDeclined = "uninstall_offer_declined";
        public const string UninstallCompleted = "uninstall_completed";
        public const string ChatAction = "chat_action";
        public const string TgProxyAdd = "tg_proxy_add";
        public const string SubNotice = "sub_notice";
        public const string BroadcastNotice = "broadcast_notice";
        public const string ProbeUnavailable = "probe_unavailable";
        public const string BypassState = "bypass_state";
    }

    // How urgently an event goes out.
    public enum WireTier
    {
        /// <summary>
        /// Values follow declaration order, from Evidence at 0 to Routine at 3, so inserting a tier
        /// shifts the numbers of those after it.
        /// </summary>
        Evidence,
        Failure,
        ConnectDiagnostic,
        Routine
    }
}
