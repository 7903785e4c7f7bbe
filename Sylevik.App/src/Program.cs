/*
 * Runs a retention offer during uninstall and turns the outcome into a process exit code. Run
 * starts a watchdog, calls Show, then records a completion event and flushes telemetry before
 * returning. Show loads the cached device id and the stored token and asks the billing service for
 * an offer; it opens the RetentionForm dialog only when an offer is available, and otherwise
 * returns Continue. Show fills the static _telemetry and _campaignId fields, which Track and Run
 * read later, so Track does nothing until StartTelemetry succeeds.
 */
using System;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App
{
    // Retention offer shown by the legacy product line's uninstaller. Runs in its own
    // process: any fault or hang and it closes and lets the uninstall proceed.
    internal static class RetentionRunner
    {
        internal const string Argument = "--retention-offer";
        // Exit 0 = continue the uninstall; 1 = the user kept the product.
        internal const int ExitContinue = 0;
        internal const int ExitKeep = 1;
        /// <summary>
        /// 1,800,000 ms is 30 minutes; once it passes, the watchdog exits the process with
        /// Continue.
        /// </summary>
        internal const int HardLimitMs = 1800000;
        /// <summary>
        /// Serves both as the flush budget passed to FlushBlocking and as the cap on waiting for
        /// that flush.
        /// </summary>
        private const int FlushWaitMs = 4000;

        /// <summary>
        /// Null when telemetry is disabled or failed to start; Track and SendFunnel check for null
        /// and then skip.
        /// </summary>
        private static TelemetryClient _telemetry;
        /// <summary>
        /// Stays null unless an offer reached the shown stage; Run reports offer_shown as "1" or
        /// "0" from this field.
        /// </summary>
        private static string _campaignId;

        internal static int Run()
        {
            // Started before any network call or dialog, so neither can hold the uninstall past
            // the limit.
            StartWatchdog();
            int result = ExitContinue;
            try
            {
                result = Show();
            }
            catch (Exception ex)
            {
                AppLog.Write("retention_fail " + ex.GetType().Name);
                result = ExitContinue;
            }
            try
            {
                // The completion event is sent only when the uninstall proceeds; the Keep path
                // skips it but still flushes.
                if (result == ExitContinue)
                    Track("uninstall_completed", null, "offer_shown", _campaignId == null ? "0" : "1");
                SendFunnel();
            }
            catch (Exception) { }
            return result;
        }

        private static int Show()
        {
            // A missing device id becomes an empty string, so the API and telemetry constructors
            // get a non-null value.
            string deviceId = DeviceIdCache.Load() ?? string.Empty;
            StartTelemetry(deviceId);
            Track("uninstall_started", null, null, null);

            string token = null;
            // If loading the token fails, token stays null and the offer request goes ahead
            // without it.
            try { token = new DpapiStore(null).Load(); } catch (Exception) { }
            BillingApi billing = new BillingApi(
                "https://service.example", deviceId, AppSettings.AppTag, 3000);
            RetentionOffer offer = billing.GetRetentionOffer(token, "legacy", "1.4.132");
            if (offer == null || !offer.Available)
            {
                // A null offer is logged and tracked as server_error; otherwise the server's own
                // Reason is used.
                string reason = offer == null ? "server_error" : offer.Reason;
                AppLog.Write("retention_skip reason=" + reason);
                Track("uninstall_offer_skipped", null, "reason", reason);
                return ExitContinue;       // server said no, or unreachable: a silent gate
            }

            _campaignId = offer.Offer.CampaignId;
            AppLog.Write("retention_show campaign=" + _campaignId
                + " periods=" + offer.Offer.Periods.Count);
            Track("uninstall_offer_shown", _campaignId, null, null);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string accountEmail = null;
            try { accountEmail = AppSettings.AccountEmail; } catch (Exception) { }
            // Only accountEmail varies here; if reading it throws, null is passed instead.
            bool emailStepRequired = PaymentForm.EmailStepRequired(
                false, true, accountEmail, false);
            AuthApi retentionAuth = new AuthApi(
                "https://service.example", deviceId, AppSettings.AppTag, 9000);
            using (RetentionForm dialog = new RetentionForm(
                offer, billing, token,
                delegate(string type, string campaign) { TrackCampaign(type, campaign); },
                retentionAuth, emailStepRequired))
            {
                dialog.ShowDialog();
                // Accepted true maps to 1 (keep the product); any other outcome maps to 0.
                return dialog.Accepted ? ExitKeep : ExitContinue;
            }
        }

        // A self-abort that ends in Continue: the uninstaller never hangs behind this exe.
        private static void StartWatchdog()
        {
            new System.Threading.Thread(delegate()
            {
                // The thread is a background thread, so it does not keep the process alive after
                // Run returns; Environment.Exit ends the whole process even while the modal dialog
                // is open.
                System.Threading.Thread.Sleep(HardLimitMs);
                try { AppLog.Write("retention_watchdog"); } catch (Exception) { }
                Environment.Exit(ExitContinue);
            }) { IsBackground = true }.Start();
        }

        private static void StartTelemetry(string deviceId)
        {
            try
            {
                bool enabled;
                // If the setting cannot be read, telemetry defaults to enabled.
                try { enabled = AppSettings.TelemetryEnabled; }
                catch (Exception) { enabled = true; }
                if (!enabled)
                    return;
                _telemetry = new TelemetryClient("https://service.example", deviceId,
                    AppSettings.AppTag) { Enabled = true };
                string diagnosticsRoot = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sylevik", "diagnostics", "legacy");
                string token = null;
                try { token = new DpapiStore(null).Load(); } catch (Exception) { }
                string owner = new TelemetryOwnerCache(
                    System.IO.Path.Combine(diagnosticsRoot, "owner.json")).Load(token);
                // Example: a token loads but the owner cache returns null, so the token is dropped
                // and events go under "anonymous".
                if (string.IsNullOrEmpty(token) || owner == null)
                {
                    // A corrupt or unreadable token must not create a detached diagnostic
                    // lane for another account. Anonymous identity remains separated.
                    token = null;
                    owner = "anonymous";
                }
                _telemetry.SetClientToken(token, owner);
                // Wait(2000) caps startup at two seconds; its result is ignored, so the offer flow
                // continues even if storage is not ready yet.
                _telemetry.InitializeStorageAsync(
                    new BoundedTelemetryOutbox(
                        System.IO.Path.Combine(diagnosticsRoot, "telemetry")),
                    owner, false).Wait(2000);
            }
            catch (Exception ex)
            {
                AppLog.Write("retention_telemetry_fail " + ex.GetType().Name);
                // Any failure during setup disables telemetry for the rest of the process.
                _telemetry = null;
            }
        }

        private static void TrackCampaign(string type, string campaignId)
        {
            Track(type, campaignId, null, null);
        }

        private static void Track(string type, string campaignId, string key, string value)
        {
            if (_telemetry == null)
                return;
            try
            {
                // Every event carries build and version; for example,
                // Track("uninstall_offer_skipped", null, "reason", "server_error") sends build,
                // version and reason.
                var data = new System.Collections.Generic.Dictionary<string, string>(StringComparer.Ordinal);
                data["build"] = "legacy";
                data["version"] = "1.4.132";
                if (!string.IsNullOrEmpty(campaignId))
                    data["campaign_id"] = campaignId;
                if (!string.IsNullOrEmpty(key))
                    data[key] = value ?? string.Empty;
                _telemetry.Track(type, "info", null, data, null);
            }
            catch (Exception) { }
        }

        // Bounded: the uninstall is never held behind the network.
        private static void SendFunnel()
        {
            if (_telemetry == null)
                return;
            try
            {
                // The flush runs on a pool thread, and the outer Wait caps the caller at 4000 ms
                // even if FlushBlocking takes longer than its own budget.
                System.Threading.Tasks.Task.Run(delegate { _telemetry.FlushBlocking(FlushWaitMs); })
                    .Wait(FlushWaitMs);
            }
            catch (Exception) { }
        }
    }
}
