/*
 * Drives the main window's start-up and its response to operating-system signals, plus a demo mode
 * that fills the window with canned account and connection states. ApplyDemoState resets the
 * window's fields, builds a fake account through DemoTrial or DemoPaid, picks a connection state
 * by keyword and then refreshes the plan strip, counters and mode line; CycleDemoState steps
 * through states by calling it again. Outside demo mode, OnShown lays out the window, subscribes
 * to power, network and session events, handles any pending link command and decides whether to
 * connect automatically. Network address changes are debounced into OnNetworkSettled, which reads
 * an uplink signature on the thread pool and reacts on the UI thread only when IsRealChange
 * reports a different uplink; EnsureUplinkBaseline seeds that comparison. Link commands and window
 * restores bring the window forward and then ask any update question parked while it was out of
 * sight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Sylevik.Core;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>
    /// Демо-состояния для превью, старт окна и реакция на системные сигналы: сон, смена сети, выход из сеанса.
    /// </summary>
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>Подставляет в окно заранее заготовленное состояние аккаунта и подключения — только для демо-режима.</summary>
        private void ApplyDemoState(string demoState)
        {
            // Null or empty input falls back to the anonymous preview; other input is trimmed and
            // lower-cased, so " Active " selects the same case as "active".
            string state = string.IsNullOrEmpty(demoState) ? "anon" : demoState.Trim().ToLowerInvariant();
            // The disconnected keyword is an alias: it becomes anon and so reaches the default
            // case, which CycleDemoState relies on to return to the idle preview.
            if (state == "disconnected")
            {
                state = "anon";
            }
            // Every preview starts from a three-day trial account; cases that do not assign
            // _account, such as the connection and most error keywords, keep this trial.
            _account = DemoTrial(3);
            // Collected in the switch and written to the shared flag under the account lock only
            // after it, so the flag changes once per call.
            bool signedOut = false;
            // Profiles, mode, fallback, caveat and browser-extension fields are cleared so nothing
            // from the previous preview carries into this one.
            _profiles = DemoProfiles();
            _profilesLocation = "auto";
            _activeProfile = null;
            _nodeName = null;
            _selectedMode = ConnectionMode.FullTunnel;
            _modeFallbackReason = null;
            _modeFallbackDiagnosis = null;
            _modeCaveat = null;
            _browserExt = null;
            _browserExtFixedShown = false;
            _trialWasTrialSnapshot = false;
            // Error-card state is reset before the switch because several error cases set their
            // own headline, fix and flags afterwards.
            ResetErrorCardButtons();
            _errorFix = null;
            _errorHeadline = null;
            // The anonymous keywords show no email and an empty bell; every other keyword shows a
            // signed-in email and a bell count of two.
            bool anonymous = state == "anon" || state == "none" || state == "signedout" || state == "paywall";
            _accountEmail = anonymous ? null : "ivan@example.com";
            // The bell button can be null, so its count is set only when it exists.
            if (_bellButton != null)
            {
                _bellButton.Count = anonymous ? 0 : 2;
            }
            switch (state)
            {
                case "none":
                    // none and signedout both drop the account; only signedout also marks the
                    // session as signed out.
                    _account = null;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "signedout":
                    _account = null;
                    signedOut = true;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "lastday":
                    // Zero days left: DemoTrial then sets expiry six hours ahead instead of a
                    // whole day, so the trial is still running on its last day.
                    _account = DemoTrial(0);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "active":
                    // 143 days, auto-renew on and 37,000,000,000 bytes used against the 100 GB
                    // limit that DemoPaid sets.
                    _account = DemoPaid(143, true, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "active-autorenew":
                    // Two days left with renewal on here and off in the next case, so the two
                    // previews differ only in AutoRenew.
                    _account = DemoPaid(2, true, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "active-ending":
                    _account = DemoPaid(2, false, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "notice-autorenew":
                case "notice-expiring":
                    // Both notice keywords share this branch; renewal is on only for
                    // notice-autorenew.
                    _account = DemoPaid(1, state == "notice-autorenew", 37000000000L);
                    // Overrides DemoPaid's one-day expiry with three hours from now, written in
                    // the round-trip "o" format.
                    _account.ExpireAt = DateTime.UtcNow.AddHours(3).ToString("o", CultureInfo.InvariantCulture);
                    // The strip notice is dated two minutes ago, and its access limit is parsed
                    // back from the same ExpireAt string so notice and account agree.
                    _stripNotice = new ServiceNotice
                    {
                        Id = "n_preview",
                        Kind = ServiceNoticeKind.SubscriptionExpiring,
                        Category = "service",
                        CreatedAtUtc = DateTime.UtcNow.AddMinutes(-2),
                        AccessUntilUtc = ServiceNotices.ParseUtc(_account.ExpireAt),
                        Autorenew = state == "notice-autorenew",
                    };
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "traffic-out":
                    // 100,000,000,000 bytes is 100 decimal gigabytes, the whole traffic limit
                    // DemoPaid sets.
                    _account = DemoPaid(143, true, 100000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "family":
                    // The family plan raises limits after DemoPaid: ten devices with three used,
                    // and 2000 GB of traffic with 212,000,000,000 bytes used.
                    _account = DemoPaid(143, true, 212000000000L);
                    _account.PlanCode = "family";
                    _account.PlanTitle = "Семейная";
                    _account.DeviceLimit = 10;
                    _account.DevicesUsed = 3;
                    _account.TrafficLimitGb = 2000;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "devices-over":
                    // Five devices used against DemoPaid's limit of two gives the over-limit
                    // preview; the traffic limit is raised to 500 GB.
                    _account = DemoPaid(81, true, 4400000000L);
                    _account.DevicesUsed = 5;
                    _account.TrafficLimitGb = 500;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "trial-traffic-out":
                    // A two-day trial whose used bytes are raised to the trial's 100 GB limit.
                    _account = DemoTrial(2);
                    _account.TrafficUsedBytes = 100000000000L;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "suspended":
                    _account = DemoPaid(24, false, 37000000000L);
                    // Status disabled on an otherwise paid, non-renewing account.
                    _account.Status = "disabled";
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "paywall":
                    // A bare account with only status and device limit; paywall is also in the
                    // anonymous list, so no email is shown.
                    _account = new AccountState { Status = "expired", DeviceLimit = 2 };
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "trial-ended":
                    // Expired a day ago with no plan; the trial snapshot flag marks it as an ended
                    // trial rather than an ended paid plan.
                    _account = new AccountState
                    {
                        Status = "expired",
                        DaysLeft = 0,
                        DeviceLimit = 3,
                        DevicesUsed = 1,
                        ExpireAt = DateTime.UtcNow.AddDays(-1).ToString("o", CultureInfo.InvariantCulture),
                    };
                    _trialWasTrialSnapshot = true;
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "expired":
                    // Expired two days ago on the personal plan, shown as a plain disconnected
                    // window rather than an error.
                    _account = new AccountState
                    {
                        Status = "expired",
                        DaysLeft = 0,
                        DeviceLimit = 2,
                        DevicesUsed = 1,
                        PlanTitle = "Личная",
                        PlanCode = "personal",
                        ExpireAt = DateTime.UtcNow.AddDays(-2).ToString("o", CultureInfo.InvariantCulture),
                    };
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "denied-expired":
                case "denied-trial-ended":
                    // Same expired account for both keywords, but only denied-expired carries a
                    // plan; the trial flag then picks the choose-plan button, the headline and the
                    // status text.
                    _account = new AccountState
                    {
                        Status = "expired",
                        DaysLeft = 0,
                        DeviceLimit = 2,
                        DevicesUsed = 1,
                        PlanTitle = state == "denied-expired" ? "Личная" : null,
                        PlanCode = state == "denied-expired" ? "personal" : null,
                        ExpireAt = DateTime.UtcNow.AddDays(-2).ToString("o", CultureInfo.InvariantCulture),
                    };
                    _trialWasTrialSnapshot = state == "denied-trial-ended";
                    _errorNeedsSubscription = true;
                    _errorChoosePlan = _trialWasTrialSnapshot;
                    _errorHeadline = _trialWasTrialSnapshot ? TrialEndedNoticeTitle : "Подписка закончилась";
                    SetState(ConnectionState.Error, _trialWasTrialSnapshot ? "Выберите тариф — доступ вернётся сразу" : "Продление вернёт доступ сразу");
                    break;
                case "connecting":
                    SetState(ConnectionState.Connecting, "Подключение…");
                    break;
                case "disconnecting":
                    SetState(ConnectionState.Disconnecting, "Отключение…");
                    break;
                case "connected":
                    // Backdating the session start by 767 seconds makes the session timer read 12
                    // minutes 47 seconds; every connected preview uses the same offset.
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "browser":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    // Only the selected mode changes here; _activeMode is derived from it after
                    // the switch.
                    _selectedMode = ConnectionMode.BrowserOnly;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "full":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    _selectedMode = ConnectionMode.FullTunnel;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "leak":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    _selectedMode = ConnectionMode.FullTunnel;
                    // A caveat shown on an otherwise normal full-tunnel session.
                    _modeCaveat = "часть сайтов может открываться мимо VPN";
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "fallback":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    // The fallback reason is what forces _activeMode to BrowserOnly after the
                    // switch, even though _selectedMode stays FullTunnel.
                    _modeFallbackDiagnosis = TunnelCapability.Describe(TunnelBlockReason.DriverInstallFailed);
                    _modeFallbackReason = _modeFallbackDiagnosis.Short;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    // The extension previews differ only in the verdict: an extension holding the
                    // proxy under different browser keys, or a policy holding it.
                    _browserExt = DemoBrowserExtension();
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-policy":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    _browserExt = DemoBrowserPolicy();
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-unknown":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    _browserExt = DemoBrowserExtension("kolibri");
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-yandex":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    _browserExt = DemoBrowserExtension("yandex");
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "ext-fixed":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    // ext-fixed shows the resolved-extension state without attaching any verdict.
                    _browserExtFixedShown = true;
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "proxy":
                    // The proxy diagnosis is built on a tunnel diagnosis with no block reason; its
                    // short text is capitalised and given a full stop for the status line.
                    TunnelDiagnosis proxyFix = ProxyCapability.Describe(ProxyBlockReason.Denied, TunnelCapability.Describe(TunnelBlockReason.None));
                    _errorFix = proxyFix;
                    _errorHeadline = proxyFix.Headline;
                    SetState(ConnectionState.Error, Capitalize(proxyFix.Short) + ".");
                    break;
                case "av360":
                    TunnelDiagnosis antivirusFix = CoreFailureDiagnosis.DescribeAntivirus360();
                    _errorFix = antivirusFix;
                    _errorHeadline = antivirusFix.Headline;
                    // This short text is used as is, without Capitalize, unlike the proxy and core
                    // cases.
                    SetState(ConnectionState.Error, antivirusFix.Short + ".");
                    break;
                case "core-blocked-mse":
                case "core-blocked":
                    // core-blocked-mse passes true and core-blocked passes false; everything else
                    // is shared.
                    TunnelDiagnosis coreFix = CoreFailureDiagnosis.DescribeCoreBlocked(state == "core-blocked-mse");
                    _errorFix = coreFix;
                    _errorHeadline = coreFix.Headline;
                    SetState(ConnectionState.Error, Capitalize(coreFix.Short) + ".");
                    break;
                case "manual-key":
                    // Each of these error keywords sets its own flag next to the headline; the
                    // generic error and timeout preview sets none.
                    _errorManualKeyDead = true;
                    _errorHeadline = "Ключ из настроек больше не действует";
                    SetState(ConnectionState.Error, "Ключ доступа, вписанный в настройках, сервер больше не принимает. Очистите его — и Sylevik подключится как обычно.");
                    break;
                case "devices":
                    _errorDeviceLimit = true;
                    _errorHeadline = "Не удалось подключиться";
                    // FirstSentence trims the message to its first sentence before it reaches the
                    // status line.
                    SetState(ConnectionState.Error, FirstSentence("Достигнут лимит устройств — освободите слот, и доступ вернётся"));
                    break;
                case "error":
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, "Соединение не установилось за отведённое время. Попробуйте ещё раз.");
                    break;
                case "tls-intercept":
                    _errorLocalCause = true;
                    _errorHeadline = "Не удалось подключиться";
                    SetState(ConnectionState.Error, AllNodesFailedTlsInterceptText);
                    break;
                // The label is a named string constant rather than a literal; it previews a
                // pending update while disconnected.
                case TunStopReasonUpdate:
                    // The badge is refreshed right after the version is set so it reflects the
                    // pending update.
                    _updateNoticeVersion = "1.5.0";
                    UpdateNoticeBadge();
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "update-downloading":
                    _sessionStartUtc = DateTime.UtcNow - TimeSpan.FromSeconds(767);
                    _updateNoticeVersion = "1.5.0";
                    // Downloading is previewed on a connected session with both the notice and the
                    // download version set.
                    _updateDownloadingVersion = "1.5.0";
                    UpdateNoticeBadge();
                    SetState(ConnectionState.Connected, "Подключено");
                    break;
                case "broadcast":
                // The broadcast keywords only set a paid account here; the broadcast content comes
                // from ApplyBroadcastPreview after the switch.
                case "broadcast-offer":
                    _account = DemoPaid(143, true, 37000000000L);
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                case "broadcast-update":
                    _account = DemoPaid(143, true, 37000000000L);
                    _updateNoticeVersion = "1.5.0";
                    UpdateNoticeBadge();
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
                default:
                    // Unknown keywords, anon and the disconnected alias land here with the default
                    // trial account.
                    SetState(ConnectionState.Disconnected, "Отключено");
                    break;
            }
            // Runs for every keyword with the normalised state, not only the broadcast ones.
            ApplyBroadcastPreview(state);
            // The signed-out flag is the only field in this method written under
            // _accountSessionLock.
            lock (_accountSessionLock)
            {
                _accountSignedOut = signedOut;
            }
            // Example: the fallback keyword leaves _selectedMode at FullTunnel but sets a reason,
            // so the active mode becomes BrowserOnly; every other keyword copies the selected
            // mode.
            _activeMode = _modeFallbackReason != null ? ConnectionMode.BrowserOnly : _selectedMode;
            // Strip, counters and mode line are refreshed last, once all fields and the state are
            // final.
            UpdatePlanStrip();
            UpdateCounters();
            UpdateModeLine();
        }

        /// <summary>
        /// Overload that delegates with a fixed browser key.
        /// </summary>
        private static BrowserExtensionVerdict DemoBrowserExtension()
        {
            return DemoBrowserExtension("chrome");
        }

        /// <summary>
        /// Verdict where a policy, not an extension, holds the proxy; no culprit is attached.
        /// </summary>
        private static BrowserExtensionVerdict DemoBrowserPolicy()
        {
            return new BrowserExtensionVerdict
            {
                Holder = BrowserProxyHolder.Policy,
                ProfilesSeen = 2,
                Browsers = 1,
                ElapsedMs = 180,
            };
        }

        /// <summary>
        /// Builds a verdict whose culprit is one enabled extension that declares and holds the
        /// proxy in the Default profile; only the browser key varies between callers.
        /// </summary>
        private static BrowserExtensionVerdict DemoBrowserExtension(string browser)
        {
            BrowserExtensionFinding finding = new BrowserExtensionFinding();
            finding.Browser = browser;
            finding.Id = "omghfjlpggmjjaagoclmmobgdodcjboh";
            finding.Name = "Browsec VPN";
            finding.Enabled = true;
            finding.DeclaresProxy = true;
            finding.HoldsProxy = true;
            finding.Popup = "popup.html";
            finding.Profile = "Default";
            return new BrowserExtensionVerdict
            {
                Holder = BrowserProxyHolder.Extension,
                Culprit = finding,
                ProfilesSeen = 2,
                Browsers = 1,
                ElapsedMs = 180,
            };
        }

        /// <summary>
        /// Trial with three devices allowed and one used, 37,000,000,000 bytes used of 100 GB, and
        /// traffic resetting 12 days from now.
        /// </summary>
        private static AccountState DemoTrial(int daysLeft)
        {
            AccountState account = new AccountState
            {
                Status = "trial",
                IsTrial = true,
                DaysLeft = daysLeft,
                DeviceLimit = 3,
                DevicesUsed = 1,
                TrafficLimitGb = 100,
                TrafficUsedBytes = 37000000000L,
            };
            // Expiry is daysLeft times 24 hours ahead, or six hours when daysLeft is zero or less:
            // DemoTrial(3) expires in 72 hours, DemoTrial(0) in 6.
            account.ExpireAt = DateTime.UtcNow.AddHours(daysLeft > 0 ? daysLeft * 24 : 6).ToString("o", CultureInfo.InvariantCulture);
            account.TrafficResetAt = DateTime.UtcNow.AddDays(12).ToString("o", CultureInfo.InvariantCulture);
            return account;
        }

        /// <summary>
        /// Paid personal account with two devices and a 100 GB limit; callers choose days left,
        /// renewal and bytes used, and may override fields afterwards.
        /// </summary>
        private static AccountState DemoPaid(int daysLeft, bool autoRenew, long usedBytes)
        {
            AccountState account = new AccountState
            {
                Status = "active",
                IsTrial = false,
                PlanCode = "personal",
                PlanTitle = "Личная",
                DaysLeft = daysLeft,
                DeviceLimit = 2,
                DevicesUsed = 1,
                AutoRenew = autoRenew,
                TrafficLimitGb = 100,
                TrafficUsedBytes = usedBytes,
            };
            // Unlike DemoTrial there is no minimum, so zero days gives an expiry of right now.
            account.ExpireAt = DateTime.UtcNow.AddDays(daysLeft).ToString("o", CultureInfo.InvariantCulture);
            account.TrafficResetAt = DateTime.UtcNow.AddDays(12).ToString("o", CultureInfo.InvariantCulture);
            return account;
        }

        /// <summary>
        /// Parses a fixed list of share links into profiles; a link that fails to parse is skipped,
        /// so the list can come back empty.
        /// </summary>
        private static List<VlessLink> DemoProfiles()
        {
            string[] links = new string[]
            {
                "vless://11111111-1111-1111-1111-111111111111@n1.vpn-node.example:443?security=reality&sni=www.microsoft.com&pbk=demo&fp=chrome#Основной%20сервер",
            };
            List<VlessLink> profiles = new List<VlessLink>();
            foreach (string link in links)
            {
                VlessLink parsed;
                if (VlessLink.TryParse(link, out parsed))
                {
                    profiles.Add(parsed);
                }
            }
            return profiles;
        }

        /// <summary>
        /// Advances the preview by the current state: disconnected to connecting to connected to
        /// error; any other state, including Error and Disconnecting, returns to the idle preview.
        /// </summary>
        private void CycleDemoState()
        {
            switch (_state)
            {
                case ConnectionState.Disconnected:
                    ApplyDemoState("connecting");
                    return;
                case ConnectionState.Connecting:
                    ApplyDemoState("connected");
                    return;
                case ConnectionState.Connected:
                    ApplyDemoState("error");
                    return;
                default:
                    // Mapped to anon inside ApplyDemoState.
                    ApplyDemoState("disconnected");
                    return;
            }
        }

        /// <summary>
        /// Finishes layout once the window is visible, then either embeds demo sections or starts
        /// the live app: content, signals, link command, account refresh, autostart work and the
        /// autoconnect decision.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Demo windows with a preview area keep their placement; all others are fitted to the
            // work area with a margin of 8.
            if (!_demo || !PreviewArea.HasValue)
            {
                WindowFit.FitToWorkArea(this, 8);
            }
            // Plan strip and side navigation are laid out again now that the window is shown;
            // either may be absent.
            if (_planStrip != null)
            {
                _planStrip.Relayout();
            }
            UpdateSideNav();
            if (_sideNav != null)
            {
                _sideNav.Relayout();
            }
            CenterStage();
            OnLocationsShown();
            if (_demo)
            {
                if (!string.IsNullOrEmpty(_demoSection))
                {
                    // The demo section setting is a comma-separated list; blank entries are
                    // skipped, so "a, ,b" embeds a and b.
                    foreach (string part in _demoSection.Split(new char[] { ',' }))
                    {
                        string section = part.Trim();
                        if (section.Length > 0)
                        {
                            EmbedDemoSection(section);
                        }
                    }
                }
                ShowPreviewDialogIfAny();
                // Demo mode stops here: no system signals, account calls, autostart work or
                // autoconnect.
                return;
            }
            FetchContentIfCacheEmpty();
            RestoreTelegramProxyAtStart();
            // System events are subscribed only on this live path, after the window is shown.
            SubscribeSystemSignals();
            ShowClockWarningOnce();
            _windowShown = true;
            ShowNetworkRestoreFailureOnce();
            StartAttribution();
            // The pending link command is taken and cleared before it is handled, so it is not
            // handled again; the local copy also feeds the autoconnect decision below.
            UriCommand command = PendingCommand;
            PendingCommand = UriCommand.None;
            if (command != UriCommand.None)
            {
                HandleUriCommand(command);
            }
            RefreshAccountAsync();
            RaiseEmailGate(EmailGateReasonLaunch, false, null);
            QueueQuestFetch("startup");
            MaybeShowOfferPromoAsync();
            ResolveDeviceIdAsync(null);
            // Autostart defaults and the scheduled task refresh run on the thread pool so the
            // window is not held up; their results only go to the log.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (AppSettings.ApplyAutostartDefault())
                {
                    AppLog.Write("autostart_default_applied");
                }
                string taskDetail;
                // DescribeRefresh turns the refresh result and its detail into a log note, or null
                // when there is nothing to log.
                string note = AutostartTask.DescribeRefresh(AppSettings.RefreshAutostartTask(out taskDetail), taskDetail);
                if (note != null)
                {
                    AppLog.Write(note);
                }
            });
            // Inputs are read once; the branches below are tried in order and only the first match
            // connects.
            bool resumeAfterUpdate = ConsumeUpdateResumeMark();
            bool autoConnect = SafeAutoConnectEnabled();
            bool fromUri = command != UriCommand.None;
            bool idle = _state == ConnectionState.Disconnected;
            int secondsAgo;
            // An update that removed a live connection wins over every other rule, provided no
            // link command arrived and nothing is connected yet.
            if (resumeAfterUpdate && !fromUri && idle)
            {
                AppLog.Write("autoconnect on start: возвращаем подключение, снятое обновлением");
                BeginConnect("auto");
            }
            else if (StartupConnectPolicy.ShouldConnectOnStart(LaunchedByWindows, autoConnect, fromUri, idle))
            {
                // Second rule: Windows launched the app at sign-in and the policy allows
                // connecting; the startup mark is set before BeginConnect.
                AppLog.Write("autoconnect on start: программу открыла Windows при входе в систему");
                MarkStartupAutoconnectPending();
                BeginConnect("autostart");
            }
            else if (UpdateResumePolicy.ShouldCheckInterruptedManualConnect(resumeAfterUpdate, LaunchBy, fromUri, idle) && InterruptedManualConnectResume(out secondsAgo))
            {
                // Third rule: an update interrupted a connect the user started by hand; secondsAgo
                // reports how long ago that press was.
                AppLog.Write("autoconnect on start: обновление прервало ручное подключение (prev_press_s=" + secondsAgo.ToString(CultureInfo.InvariantCulture) + ")");
                BeginConnect("auto");
            }
            else if (UpdateResumePolicy.ShouldCheckInterruptedLogon(resumeAfterUpdate, LaunchBy, autoConnect, fromUri, idle))
            {
                // Fourth rule only checks whether a sign-in autoconnect was cut short; when it was
                // not, the skip is logged with its own reason.
                int startSecondsAgo;
                if (InterruptedLogonResume(out startSecondsAgo))
                {
                    AppLog.Write("autoconnect on start: обновление прервало автоподключение при входе (prev_start_s=" + startSecondsAgo.ToString(CultureInfo.InvariantCulture) + ")");
                    MarkStartupAutoconnectPending();
                    BeginConnect("autostart");
                }
                else
                {
                    AppLog.Write("autoconnect skipped: запуск установщиком, вход не прерывался");
                }
            }
            else
            {
                // The logged reason checks causes in order: link command, existing connection,
                // setting off, otherwise a manual launch. Example: a link launch with autoconnect
                // off logs the link reason.
                string reason;
                if (fromUri)
                {
                    reason = "пришли по ссылке из браузера";
                }
                else if (!idle)
                {
                    reason = "соединение уже поднято";
                }
                else if (!autoConnect)
                {
                    reason = "настройка выключена";
                }
                else
                {
                    reason = "запуск вручную";
                }
                AppLog.Write("autoconnect skipped: " + reason);
            }
            // Extension check and installer report start whichever autoconnect branch ran, or
            // none.
            StartBrowserExtensionCheck();
            BeginInstallerOutcomeReport();
        }

        /// <summary>
        /// Inspects three messages outside demo mode and passes every message on to the base
        /// handler afterwards.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WmEndSession = 0x0016;
            const long PbtApmResumeSuspend = 7;
            const long PbtApmResumeAutomatic = 18;
            // The zero check keeps an unregistered message id from matching; only codes 1 and 2
            // become commands, other codes are ignored.
            if (!_demo && UriScheme.IpcMessage != 0 && m.Msg == UriScheme.IpcMessage)
            {
                int commandCode = m.WParam.ToInt32();
                if (commandCode == 1 || commandCode == 2)
                {
                    HandleUriCommand((UriCommand)commandCode);
                }
            }
            // Both resume power events go to OnPowerResumeSignal, which also receives the
            // SystemEvents resume, so its gate sees both sources.
            if (!_demo && m.Msg == WmPowerBroadcast)
            {
                long powerEvent = m.WParam.ToInt64();
                if (powerEvent == PbtApmResumeAutomatic || powerEvent == PbtApmResumeSuspend)
                {
                    OnPowerResumeSignal();
                }
            }
            // WM_ENDSESSION with wParam zero means the session is not ending after all; the flag
            // is cleared only if a session end was under way.
            if (!_demo && m.Msg == WmEndSession && m.WParam == IntPtr.Zero && _sessionEnding)
            {
                _sessionEnding = false;
                // The cleanup-queued marker is zeroed with an atomic exchange together with the
                // flag.
                Interlocked.Exchange(ref _sessionEndCleanupQueued, 0);
                AppLog.Write("session_ending cancelled");
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Any real command restores the window; only PayReturn goes on to notify the payment
        /// dialog and refresh the account.
        /// </summary>
        private void HandleUriCommand(UriCommand command)
        {
            if (_demo || command == UriCommand.None)
            {
                return;
            }
            AppLog.Write("uri_command " + command.ToString());
            RestoreWindow();
            if (command != UriCommand.PayReturn)
            {
                return;
            }
            // The field is copied to a local so the disposed check and the call use the same form.
            PaymentForm payment = _paymentForm;
            if (payment != null && !payment.IsDisposed)
            {
                payment.OnPaymentReturn();
            }
            // The account refresh runs whether or not a payment dialog is open, and the
            // payment-returned event is raised last.
            RefreshAccountAfterPaymentAsync();
            UriScheme.RaisePaymentReturned();
        }

        /// <summary>
        /// Shows the window if hidden and un-minimises it, then brings the topmost visible dialog
        /// forward instead of the main window so a dialog is not left behind it.
        /// </summary>
        private void RestoreWindow()
        {
            if (!Visible)
            {
                base.Show();
            }
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }
            UriScheme.BringToFront(TopmostDialog() ?? this);
            // A restore is the moment a parked update question can be asked.
            AskParkedUpdate();
        }

        /// <summary>Откладывает вопрос об обновлении до момента, когда окно снова на виду.</summary>
        private void ParkUpdateQuestion(UpdateManifest manifest, string source)
        {
            // A later call replaces an earlier parked manifest and source; only the latest is
            // kept.
            _parkedUpdate = manifest;
            _parkedUpdateSource = source;
        }

        private void AskParkedUpdate()
        {
            // The queued flag stops a second restore from posting another callback before the
            // first runs; BeginInvoke needs a created handle.
            if (_parkedUpdate == null || _demo || _parkedUpdateQueued || IsDisposed || !IsHandleCreated)
            {
                return;
            }
            _parkedUpdateQueued = true;
            BeginInvoke(new MethodInvoker(() =>
            {
                _parkedUpdateQueued = false;
                UpdateManifest manifest = _parkedUpdate;
                // Conditions are checked again when the callback runs; if the window is hidden,
                // minimised or under a modal dialog, the manifest stays parked for the next
                // restore.
                if (manifest == null || IsDisposed || !Visible || WindowState == FormWindowState.Minimized || ModalDialogOpen())
                {
                    return;
                }
                // A parked manifest without a source is reported with the source "manifest".
                string source = _parkedUpdateSource ?? "manifest";
                _parkedUpdate = null;
                _parkedUpdateSource = null;
                // The manifest is already cleared, so one that is not newer than the fixed version
                // string is dropped rather than asked about later.
                if (UpdateNoticePolicy.IsNewerSafe("1.4.132", manifest.Version))
                {
                    OfferUpdate(manifest, source, false);
                }
            }));
        }

        /// <summary>
        /// Scans owned forms from the end and returns the first visible, undisposed one; if none,
        /// the ownerless shell when it is visible; otherwise null, and RestoreWindow then brings
        /// the main window forward.
        /// </summary>
        private Form TopmostDialog()
        {
            Form[] owned = OwnedForms;
            for (int i = owned.Length - 1; i >= 0; i--)
            {
                Form dialog = owned[i];
                if (dialog != null && !dialog.IsDisposed && dialog.Visible)
                {
                    return dialog;
                }
            }
            DialogShell shell = _ownerlessShell;
            if (shell == null || shell.IsDisposed || !shell.Visible)
            {
                return null;
            }
            return shell;
        }

        /// <summary>
        /// True when any visible owned form is modal; a visible ownerless shell counts as modal
        /// whatever its Modal property says.
        /// </summary>
        private bool ModalDialogOpen()
        {
            foreach (Form dialog in OwnedForms)
            {
                if (dialog != null && !dialog.IsDisposed && dialog.Visible && dialog.Modal)
                {
                    return true;
                }
            }
            DialogShell shell = _ownerlessShell;
            return shell != null && !shell.IsDisposed && shell.Visible;
        }

        /// <summary>
        /// A stored power handler marks the subscription as done, so repeat calls and demo mode do
        /// nothing; each delegate is kept in a field because static events hold their subscribers
        /// and only the same instances can be removed in UnsubscribeSystemSignals.
        /// </summary>
        private void SubscribeSystemSignals()
        {
            if (_demo || _powerModeHandler != null)
            {
                return;
            }
            _powerModeHandler = new PowerModeChangedEventHandler(OnPowerModeChanged);
            SystemEvents.PowerModeChanged += _powerModeHandler;
            _networkChangedHandler = new NetworkAddressChangedEventHandler(OnNetworkAddressChanged);
            NetworkChange.NetworkAddressChanged += _networkChangedHandler;
            _sessionEndingHandler = new SessionEndingEventHandler(OnSessionEnding);
            SystemEvents.SessionEnding += _sessionEndingHandler;
            _sessionEndedHandler = new SessionEndedEventHandler(OnSessionEnded);
            SystemEvents.SessionEnded += _sessionEndedHandler;
        }

        /// <summary>Запоминает подпись текущего аплинка, чтобы следующее сетевое событие было с чем сравнить.</summary>
        private void EnsureUplinkBaseline()
        {
            // These two resets happen on every call, including demo mode and calls that return
            // early below.
            _uplinkIdleOver = true;
            _idleUplinkSignature = null;
            if (_demo || _uplinkBaselineRequested || _uplinkSignature != null)
            {
                return;
            }
            // No baseline is read while a probe runs or a debounce is pending, since
            // OnNetworkSettled can store the signature from that probe.
            if (_uplinkProbeBusy || (_networkDebounceTimer != null && _networkDebounceTimer.Enabled))
            {
                return;
            }
            // This method does not clear the requested flag, so a failed or null read is not
            // retried through it.
            _uplinkBaselineRequested = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string signature = null;
                try
                {
                    // Route read failures are swallowed; a null signature leaves the baseline
                    // unset.
                    signature = UplinkChangePolicy.Signature(_routes.ReadDefaultRoute());
                }
                catch (Exception)
                {
                }
                if (signature == null)
                {
                    return;
                }
                OnUi(new MethodInvoker(() =>
                {
                    // Set only if still empty, so a signature stored by OnNetworkSettled in the
                    // meantime is not overwritten.
                    if (_uplinkSignature == null)
                    {
                        _uplinkSignature = signature;
                    }
                }));
            });
        }

        /// <summary>
        /// Removes each stored handler and clears its field, so a second call does nothing; this
        /// includes the RolledBack handler on ApiBypassMonitor.
        /// </summary>
        private void UnsubscribeSystemSignals()
        {
            if (_powerModeHandler != null)
            {
                SystemEvents.PowerModeChanged -= _powerModeHandler;
                _powerModeHandler = null;
            }
            if (_networkChangedHandler != null)
            {
                NetworkChange.NetworkAddressChanged -= _networkChangedHandler;
                _networkChangedHandler = null;
            }
            if (_sessionEndingHandler != null)
            {
                SystemEvents.SessionEnding -= _sessionEndingHandler;
                _sessionEndingHandler = null;
            }
            if (_sessionEndedHandler != null)
            {
                SystemEvents.SessionEnded -= _sessionEndedHandler;
                _sessionEndedHandler = null;
            }
            if (_bypassRolledBack != null)
            {
                ApiBypassMonitor.RolledBack -= _bypassRolledBack;
                _bypassRolledBack = null;
            }
        }

        /// <summary>
        /// The tick and flag are set before logging, so both hold even if logging or queuing
        /// throws; exceptions are swallowed and not passed back to the SystemEvents callback.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            _sessionEndingTick = Environment.TickCount;
            _sessionEnding = true;
            try
            {
                AppLog.Write("session_ending " + e.Reason.ToString());
                // false here and true in OnSessionEnded tells the queued cleanup which of the two
                // session notices triggered it.
                QueueSessionEndCleanup(false);
            }
            catch (Exception)
            {
            }
        }

        private void OnSessionEnded(object sender, SessionEndedEventArgs e)
        {
            _sessionEndingTick = Environment.TickCount;
            _sessionEnding = true;
            try
            {
                QueueSessionEndCleanup(true);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only Resume is handled; it is moved to the UI thread before reaching the shared resume
        /// path.
        /// </summary>
        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode != PowerModes.Resume)
            {
                return;
            }
            OnUi(new MethodInvoker(() => OnPowerResumeSignal()));
        }

        private void OnPowerResumeSignal()
        {
            // The gate, given the current time, decides whether this signal is accepted; a resume
            // can arrive both as a power broadcast message and as a SystemEvents event, so
            // repeated signals depend on it.
            if (!_resumeGate.TryAccept(DateTime.UtcNow))
            {
                return;
            }
            AppLog.Write("power_resume");
            HandleResumeTrigger(ResumeTrigger.PowerResume);
        }

        /// <summary>
        /// The event arrives off the UI thread; each one restarts the debounce timer, so a burst of
        /// changes ends in one tick after the last change. Without a timer the event is ignored.
        /// </summary>
        private void OnNetworkAddressChanged(object sender, EventArgs e)
        {
            OnUi(new MethodInvoker(() =>
            {
                if (_networkDebounceTimer == null)
                {
                    return;
                }
                _networkDebounceTimer.Stop();
                _networkDebounceTimer.Start();
            }));
        }

        /// <summary>Сеть успокоилась после серии событий: реагируем, только если аплинк действительно сменился.</summary>
        private void OnNetworkSettled()
        {
            // A probe already in flight delays this one: the timer is re-armed and the check runs
            // on a later tick.
            _networkDebounceTimer.Stop();
            if (_uplinkProbeBusy)
            {
                _networkDebounceTimer.Start();
                return;
            }
            // Idle mode is decided before the read and captured, so the background read and the
            // comparison use the same mode.
            bool idle = UplinkIdle();
            _uplinkProbeBusy = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string signature = null;
                try
                {
                    // Idle mode reads IdleUplink; otherwise the default route is turned into a
                    // signature. Failures leave the signature null.
                    signature = idle ? IdleUplink.Read() : UplinkChangePolicy.Signature(_routes.ReadDefaultRoute());
                }
                catch (Exception)
                {
                }
                OnUi(new MethodInvoker(() =>
                {
                    _uplinkProbeBusy = false;
                    if (_networkDebounceTimer == null)
                    {
                        return;
                    }
                    // If the app left idle mode during the read, the idle reading is discarded and
                    // the timer is re-armed to probe again in the current mode.
                    if (idle && !UplinkIdle())
                    {
                        _networkDebounceTimer.Start();
                        return;
                    }
                    // Idle and non-idle uplinks keep separate baselines; a null reading never
                    // replaces a stored one but is still passed to IsRealChange.
                    string previous;
                    if (idle)
                    {
                        previous = _idleUplinkSignature;
                        if (signature != null)
                        {
                            _idleUplinkSignature = signature;
                        }
                    }
                    else
                    {
                        previous = _uplinkSignature;
                        if (signature != null)
                        {
                            _uplinkSignature = signature;
                        }
                    }
                    if (!UplinkChangePolicy.IsRealChange(previous, signature))
                    {
                        // Unchanged uplinks are logged through WriteGatedHourly under its own key
                        // rather than AppLog.Write.
                        WriteGatedHourly("network_event_ignored", "network_event_ignored uplink=same");
                        return;
                    }
                    // On a real change the reactions run in this order: fast check reset, waking
                    // any network wait, update nudge, location refresh, resume handling, then a
                    // node address recheck.
                    AppLog.Write("network_uplink_changed");
                    ResetFastCheck(true);
                    WakeNetworkWait();
                    NudgeUpdateCheckOnUplink();
                    OnLocationNetworkChanged();
                    HandleResumeTrigger(ResumeTrigger.NetworkChanged);
                    RecheckNodeAddressAfterNetworkChange();
                }));
            });
        }

        /// <summary>
        /// Idle mode depends on five inputs: disconnected state, the idle-over flag, whether a
        /// baseline signature exists, no-internet waiting and reconnecting; IdleUplink.Applies
        /// combines them.
        /// </summary>
        private bool UplinkIdle()
        {
            return IdleUplink.Applies(_state == ConnectionState.Disconnected, _uplinkIdleOver, _uplinkSignature != null, _noInternetWaiting, _reconnecting);
        }

        /// <summary>
        /// Any connected mode other than FullTunnel is reported as browser-only; every state other
        /// than Connected is NotConnected.
        /// </summary>
        private SessionKind CurrentSessionKind()
        {
            if (_state != ConnectionState.Connected)
            {
                return SessionKind.NotConnected;
            }
            if (_activeMode != ConnectionMode.FullTunnel)
            {
                return SessionKind.BrowserOnly;
            }
            return SessionKind.FullTunnel;
        }
    }
}
