/*
 * Wires up parts of the main window: it attaches the notices, settings and bypass sections to the
 * shared section host, builds the tray menu and the periodic timers, and sends dial, retry and
 * plan-strip clicks to connect, sign-in or account screens. Bypass rules are the locally stored
 * rules merged with the server list held in _bypassListStore, and rule or list changes call
 * BeginConnect only while connected. At startup, WaitForFirstBypassList and then
 * WaitForFirstIpRanges share one time budget, so the tunnel build can see the server lists. The
 * trial-offer flag is cached in fields and is taken first from the heartbeat, then from the stored
 * setting. Demo mode skips the tray, timer start-up and most navigation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using Sylevik.App.Bypass;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        private void AttachNotices()
        {
            // The section column is prepared before the notices form is created and attached.
            SectionFit.PrepareColumn(SectionFit.ColumnFor(this));
            NoticesForm form = new NoticesForm(_contentStore);
            // Any change to read marks redraws the bell, so its badge matches the notices form.
            form.MarksChanged += delegate { UpdateBell(); };
            form.PlansRequested += delegate { OpenAccountScreen(AccountScreen.Plans, false, false); };
            form.SupportRequested += delegate { OpenAccountScreen(AccountScreen.Support, false, false); };
            form.ProfileRequested += delegate { OpenAccountScreen(AccountScreen.Profile, false, false); };
            form.PhoneRequested += delegate { OpenPhone(); };
            form.BroadcastRequested += delegate(BroadcastNotice notice) { RunBroadcastAction(notice, "notices"); };
            _noticesForm = form;
            // The close callback clears _noticesForm only if it still points to this instance, so
            // closing an older notices form cannot clear a newer one that was attached later.
            AttachSection(form, delegate { if (_noticesForm == form) _noticesForm = null; UpdateBell(); });
            // A content refresh starts as soon as the section opens, without waiting for the next
            // tick of the content timer.
            _contentStore.RefreshAsync(CachedToken(), false);
        }
        private void BuildTray()
        {

            // No tray in demo.
            if (_demo) return;

            // The connect and disconnect items are kept in fields so connection-state code can
            // switch them, and the disconnect item starts disabled.
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.Items.Add(new ToolStripMenuItem("Открыть Sylevik", null, delegate { RestoreWindow(); }));
            _trayConnectItem = new ToolStripMenuItem("Подключить", null, delegate { ConnectByHand(); });
            _trayDisconnectItem = new ToolStripMenuItem("Отключить", null, delegate { Disconnect(true); }) { Enabled = false };
            menu.Items.Add(_trayConnectItem);
            menu.Items.Add(_trayDisconnectItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Починить сеть", null, delegate { RepairNetwork(); }));
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("Выйти", null, delegate { ExitApp("tray"); }));

            _trayIcon = new NotifyIcon
            {
                Text = "Sylevik",
                Icon = LoadAppIcon(),
                ContextMenuStrip = menu,
                Visible = true
            };
            // A double-click on the tray icon restores the window, the same as the first menu
            // item.
            _trayIcon.DoubleClick += delegate { RestoreWindow(); };
            _trayIcon.BalloonTipClicked += delegate { OnTrayBalloonClicked(); };
            _trayIcon.BalloonTipShown += delegate { OnTrayBalloonShown(); };
        }

        private void BuildTimers()
        {
            // The one-second UI timer drives both the counters and the core log polling from a
            // single tick.
            _uiTimer = new Timer { Interval = 1000 };
            _uiTimer.Tick += delegate { UpdateCounters(); };
            _uiTimer.Tick += delegate { CoreLogTick(); };
            _refreshTimer = new Timer { Interval = SessionRefreshPolicy.RegularIntervalMs };
            _refreshTimer.Tick += delegate { BeginSessionRefresh(); };
            // The first update check runs 5 s after start; the tick then sets its own interval to
            // 3 * 60 * 60 * 1000 = 10,800,000 ms, so each later check comes 3 hours apart.
            _updateTimer = new Timer { Interval = 5000 };
            _updateTimer.Tick += delegate
            {
                _updateTimer.Interval = 3 * 60 * 60 * 1000;
                _updateUplinkNudgeArmed = false;
                // _updateFirstCheckDone chooses the source label, so the first check is reported
                // differently from scheduled ones.
                QueueUpdateCheck(UpdateCheckSchedule.SourceFor(_updateFirstCheckDone), false);
            };
            _contentTimer = new Timer { Interval = 12000 };
            // The first content refresh comes 12 s after start; later ones come every
            // 5 minutes.
            _contentTimer.Tick += delegate { _contentTimer.Interval = 300000; _contentStore.RefreshAsync(CachedToken(), false); };
            // Every 60 s the bypass list is refreshed and the IP-ranges store is ticked from the
            // same timer.
            _bypassTimer = new Timer { Interval = 60000 };
            _bypassTimer.Tick += delegate { _bypassListStore.RefreshAsync(false); };
            _bypassTimer.Tick += delegate { _ipRangesStore.Tick(); };
            _questTimer = new Timer { Interval = QuestRefreshIntervalMs };
            _questTimer.Tick += delegate { QueueQuestFetch("timer"); };
            _endpointTimer = new Timer { Interval = EndpointProbeTickMs };
            _endpointTimer.Tick += delegate { EndpointTick(); };
            // The health, proxy-guard, reconnect, debounce, no-internet, idle-tunnel and
            // browser-extension timers are only created here; this method never starts them.
            _healthTimer = new Timer { Interval = 30000 };
            _healthTimer.Tick += delegate { HealthTick(); };
            _proxyGuardTimer = new Timer { Interval = ProxyGuardIntervalMs };
            _proxyGuardTimer.Tick += delegate { ProxyGuardTick(); };
            _reconnectTimer = new Timer { Interval = 2000 };
            _reconnectTimer.Tick += delegate { OnReconnectTimer(); };
            _networkDebounceTimer = new Timer { Interval = NetworkDebounceMs };
            _networkDebounceTimer.Tick += delegate { OnNetworkSettled(); };
            _noInternetRetryTimer = new Timer { Interval = ConnectVerifier.NoInternetRetryIntervalMs };
            _noInternetRetryTimer.Tick += delegate { OnNoInternetRetryTimer(); };
            _tunIdleTimer = new Timer { Interval = TunIdlePolicy.IdleStopMs };
            _tunIdleTimer.Tick += delegate { OnTunIdleTimer(); };
            _browserExtTimer = new Timer { Interval = 20000 };
            _browserExtTimer.Tick += delegate { BrowserExtRecheckTick(); };
            _browserExtDoneTimer = new Timer { Interval = 6000 };
            _browserExtDoneTimer.Tick += delegate { OnBrowserExtDoneTimer(); };

            // In demo mode every timer exists but none is started, and the rollback handler is not
            // subscribed.
            if (_demo) return;
            // The handler is routed through OnUi before DropApiBypass runs. The field keeps the
            // exact delegate instance, which is what removing it from the event later requires.
            _bypassRolledBack = delegate(string host) { OnUi(new MethodInvoker(delegate { DropApiBypass(host); })); };
            ApiBypassMonitor.RolledBack += _bypassRolledBack;

            _uiTimer.Start();
            _refreshTimer.Start();
            _updateTimer.Start();
            _contentTimer.Start();
            _bypassTimer.Start();
            // One refresh starts right away, so the first list does not wait for the first 60 s
            // tick of _bypassTimer.
            _bypassListStore.RefreshAsync(false);
            _ipRangesStore.Start();
            _questTimer.Start();
            _endpointTimer.Start();
        }

        private Font FitHeadline(string text)
        {
            // Empty or null text gets the first font without any measuring.
            if (string.IsNullOrEmpty(text)) return HeadlineFonts[0];

            // An unbounded layout size lets MeasureText report the full single-line width, with no
            // wrapping or clipping.
            Size unconstrained = new Size(int.MaxValue, int.MaxValue);
            int width = Dpi.Scale(this, HeroTextWidth);
            // The first font in array order that fits is returned. For example, with a scaled
            // width of 300 px, text measuring 320 px in font 0 and 290 px in font 1 returns font
            // 1.
            for (int f = 0; f < HeadlineFonts.Length; f++)
            {
                if (TextRenderer.MeasureText(text, HeadlineFonts[f], unconstrained,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= width)
                    return HeadlineFonts[f];
            }
            // When no font fits, the last one is used and the text may overflow.
            return HeadlineFonts[HeadlineFonts.Length - 1];
        }

        /// <summary>Label factory: plain text, no accelerators.</summary>
        private static Label MakeLabel(string text, Rectangle bounds, Font font, Color color, ContentAlignment align, Color back)
        {
            // AutoSize is off so the given bounds are kept, and UseMnemonic is off so an '&' in
            // the text is drawn as itself.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = color,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false
            };
        }

        private static Icon LoadAppIcon()
        {
            // Any failure while extracting the executable's icon is swallowed, and the generic
            // application icon is used instead.
            try
            {
                Icon ico = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (ico != null) return ico;
            }
            catch (Exception) { }
            return SystemIcons.Application;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The rectangle is drawn at Width - 1 and Height - 1 so that its right and bottom
            // edges fall inside the form; the colour is Border blended 35% toward TextFaint.
            base.OnPaint(e);
            // Thin border.
            using (Pen border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35f), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
        private void OnDialClick()
        {
            if (_demo)
            {
                CycleDemoState();
                return;
            }
            AccountState account = _account;
            // The traffic-out check runs first; when it returns true it has already dealt with the
            // click.
            if (ShowTrafficOutInsteadOfConnect(account)) return;
            // "Confirmed" is a reference check: the account must exist and must not be the
            // snapshot restored at startup, so a cached account alone never counts as confirmed.
            bool confirmed = account != null && account != _restoredAccountSnapshot;
            bool signedOut = IsSignedOutBarrierUp();
            bool hasSubUrl = !string.IsNullOrEmpty(SafeManualSubUrl());
            string accountStatus = account == null ? null : account.Status;
            DialClickAction dialAction = DialClickPolicy.Decide(
                ToUiState(_state), accountStatus, signedOut, hasSubUrl, confirmed);
            // SnapshotUnconfirmed only adds a log line; the action was already chosen by Decide.
            if (DialClickPolicy.SnapshotUnconfirmed(
                ToUiState(_state), accountStatus, signedOut, hasSubUrl, confirmed))
                AppLog.Write("dial_click decision=connect reason=snapshot_unconfirmed");
            switch (dialAction)
            {
                case DialClickAction.OpenRenew:
                    AppLog.Write("dial_expired: ведём в «Тарифы» на продление");
                    OpenPlans(PlansModeForRenew(account));
                    return;
                case DialClickAction.OpenAuth:
                    AppLog.Write("connect_signed_out: вместо тихого /trial показываем вход");
                    OpenAuthThenConnect("manual", true);
                    return;
                case DialClickAction.None:
                    return;
                // Every action not listed, including a plain connect, falls through to
                // ToggleConnection.
                default:
                    ToggleConnection();
                    return;
            }
        }

        private bool ShowTrafficOutInsteadOfConnect(AccountState account)
        {
            // While connected, connecting or disconnecting this check never intercepts, so the
            // dial can always stop a session.
            if (_state == ConnectionState.Connected || _state == ConnectionState.Connecting
                || _state == ConnectionState.Disconnecting)
                return false;
            PlanStripModel plan = _planModel;
            PlanStripKind? kind = plan == null ? (PlanStripKind?)null : plan.Kind;
            // With no account, or with an unparsable reset time, resetUtc stays null and the
            // policy decides without it.
            DateTime? resetUtc = account == null ? null : BillingApi.ParseIsoUtc(account.TrafficResetAt);
            if (!HomeCenterPolicy.TrafficOutBlocksConnect(
                    kind,
                    resetUtc,
                    DateTime.UtcNow))
                return false;
            // A blocking decision based on the startup snapshot is not trusted: the click is
            // logged as unconfirmed and the connect goes ahead.
            if (account != null && account == _restoredAccountSnapshot)
            {
                AppLog.Write("dial_click decision=connect reason=snapshot_unconfirmed");
                return false;
            }
            // Only the X2 plan kind counts as a trial; a missing kind is compared as the enum's
            // default value.
            bool trial = kind.GetValueOrDefault() == PlanStripKind.X2;
            AppLog.Write("dial_traffic_out: окно лимита вместо подключения (" + (trial ? "trial" : "paid") + ")");
            bool accepted;
            using (TrafficOutDialog dialog = new TrafficOutDialog(trial, resetUtc))
            {
                ShowDialogShell(dialog);
                accepted = dialog.Accepted;
            }
            // When accepted, a trial leads to Renew and a paid plan to Topup, which OnPlanAction
            // turns into PlansMode.Renew or PlansMode.Upgrade.
            if (accepted)
                OnPlanAction(trial ? PlanCtaAction.Renew : PlanCtaAction.Topup);
            // The result is true even when the dialog is declined, so no connection attempt
            // follows the limit window.
            return true;
        }
        private void OnRetryClick()
        {
            if (_demo)
            {
                CycleDemoState();
                return;
            }
            // The error flags are checked in a fixed order: dead manual key, device limit,
            // support, subscription, then tunnel fix; only when none applies does a plain
            // reconnect happen.
            if (_errorManualKeyDead)
            {
                // A reconnect follows only when the manual key was actually cleared.
                if (ClearManualKeyByHand()) ConnectByHand();
                return;
            }
            if (_errorDeviceLimit)
            {
                OpenAccountScreen(AccountScreen.Devices, false, false);
                return;
            }
            if (_errorSupport)
            {
                OpenAccountScreen(AccountScreen.Support, false, false);
                return;
            }
            if (_errorNeedsSubscription)
            {
                OpenPlans(
                    _errorChoosePlan
                        ? PlansModeForRenew(_account)
                        : PlansMode.Default);
                return;
            }
            // A fix of kind Retry is not shown as a fix; it falls through to ConnectByHand.
            if (_errorFix != null && _errorFix.Fix != TunnelFixKind.Retry)
            {
                ShowTunnelFix(_errorFix, false);
                return;
            }
            ConnectByHand();
        }
        private void OpenSettings()
        {
            if (_demo) return;
            // NavEnter can refuse, and then no settings form is built.
            if (!NavEnter("settings")) return;
            AttachSettings();
        }
        private void AttachSettings()
        {
            SettingsForm form = new SettingsForm(_telemetry, _pulse, _contentStore, ServerDocRowsInSettings);
            form.VpnConnected = _state == ConnectionState.Connected;
            form.ManualKeyCheck = CheckManualKey;
            form.ExplainTunnelRequested += delegate
            {
                // The diagnosis and the saved traffic mode are captured when the button is
                // clicked, before the deferred work runs.
                TunnelDiagnosis dx = TunnelGate.Current;
                if (dx == null) return;
                ConnectionMode savedBefore = ReadTrafficMode();
                // BeginInvoke lets the click handler return before the fix dialog opens. Both
                // forms are checked for disposal because either may close in between.
                BeginInvoke(new MethodInvoker(delegate
                {
                    if (IsDisposed || form.IsDisposed) return;
                    ShowTunnelFix(dx, false);
                    if (!form.IsDisposed)
                        form.SyncModeAfterExplain(savedBefore);
                }));
            };
            form.BypassRequested += delegate { OpenBypass(); };
            form.LogsRequested += delegate { OpenLogs(); };
            form.ServerDocRequested += delegate(object sender, ServerDocRowEventArgs args) { OpenServerDocFrom(args.Slot, "settings"); };
            form.SectionRequested += delegate(object sender, SectionRequest request) { OpenSectionRequest(request, null); };
            form.SendLogRequested += delegate { SendLogToSupport(); };
            form.UpdateCheckRequested += delegate { OnSettingsUpdateRowClicked(); };
            form.ExitRequested += delegate { ExitApp("menu"); };
            RefreshSettingsUpdateRow(form);
            // The mode at open time is captured so that the close callback can detect a switch
            // into full tunnel.
            ConnectionMode modeBefore = _selectedMode;
            AttachSection(form, delegate
            {
                bool reconnectNow = form.ReconnectRequested;
                // The mode is read from storage, not from the form, when the section closes.
                _selectedMode = ReadTrafficMode();
                // _fullTunnelRequested is set only when switching into FullTunnel from another
                // mode, not when it was already selected.
                if (_selectedMode == ConnectionMode.FullTunnel && modeBefore != ConnectionMode.FullTunnel)
                    _fullTunnelRequested = true;
                UpdateModeLine();
                // Choosing BrowserOnly stops the tunnel that was kept idle.
                if (_selectedMode == ConnectionMode.BrowserOnly)
                    StopIdleTunnelForBrowserOnly();
                RefreshBroadcastViews();
                UpdateBell();
                // A reconnect happens only if the form asked for it and a session is connected at
                // close time; otherwise the new mode applies on the next connect.
                if (reconnectNow && _state == ConnectionState.Connected)
                {
                    AppLog.Write("mode_changed, reconnecting");
                    BeginConnect();
                }
            });
        }
        private void OnSettingsUpdateRowClicked()
        {
            UpdateMenuAction action = UpdateMenuPolicy.Resolve(
                _updateNoticeVersion, UpdateCheckInFlight(), UpdateDownloading());
            // While a check or download is running the click does nothing; Update opens the badge
            // flow, and any other action starts a new check.
            if (action == UpdateMenuAction.Checking || action == UpdateMenuAction.Downloading) return;
            if (action == UpdateMenuAction.Update)
            {
                OnUpdateBadgeClicked();
                return;
            }
            RequestUpdateCheck();
        }
        private void RefreshSettingsUpdateRow(SettingsForm form)
        {
            // Null and disposed forms are accepted, so callers can pass the result of an 'as' cast
            // directly.
            if (form == null || form.IsDisposed) return;
            bool busy = UpdateCheckInFlight();
            bool working = UpdateDownloading();
            form.SetUpdateRow(
                UpdateMenuPolicy.Title(_updateNoticeVersion, busy, working),
                UpdateMenuPolicy.Hint(_updateNoticeVersion, busy, working),
                UpdateMenuPolicy.Enabled(_updateNoticeVersion, busy, working));
        }
        private void RefreshSettingsUpdateRow()
        {
            // The visible section and every hidden live section are refreshed; any that is not a
            // SettingsForm becomes null and is skipped.
            RefreshSettingsUpdateRow(_sectionForm as SettingsForm);
            foreach (var live in _hiddenSections)
                RefreshSettingsUpdateRow(live.Form as SettingsForm);
        }
        private void OpenBypass()
        {
            if (_demo) return;
            if (!NavEnter("bypass")) return;
            AttachBypass();
        }
        private void AttachBypass()
        {
            // The stored rules at open time are kept for the Equals comparison when the section
            // closes.
            BypassRules before = BypassStore.Load();
            bool connected = _state == ConnectionState.Connected;
            // "Unbound" means connected in full tunnel with no session uplink index, i.e. a value
            // of 0 or less.
            bool unbound = connected && _activeMode == ConnectionMode.FullTunnel && _sessionUplinkIndex <= 0;
            BypassForm form = new BypassForm(_bypassListStore);
            form.VpnConnected = connected;
            form.FullTunnelUnbound = unbound;
            // Report the state right away; reconnect only on close.
            bool lastServerOn = before.ServerEnabled;
            bool lastOwnOn = before.Enabled;
            form.RulesChanged = delegate(BypassRules r)
            {
                if (r.ServerEnabled == lastServerOn && r.Enabled == lastOwnOn) return;
                lastServerOn = r.ServerEnabled;
                lastOwnOn = r.Enabled;
                BypassRules effective = _bypassListStore.Compose(r);
                bool online = _state == ConnectionState.Connected;
                // The context uses the active mode while online and the selected mode otherwise,
                // matching what a connect would use.
                ReportBypassState(effective, "toggle", BypassStateContextFor(effective, online ? _activeMode : _selectedMode, online));
            };
            AttachSection(form, delegate
            {
                // A reconnect happens on close only if the stored rules differ from the snapshot
                // and a session is connected.
                if (!BypassStore.Load().Equals(before) && _state == ConnectionState.Connected)
                {
                    AppLog.Write("bypass_changed, reconnecting");
                    BeginConnect();
                }
            });
            // Opening the section also starts a refresh of the server list.
            _bypassListStore.RefreshAsync(false);
        }
        /// <summary>Full client-side bypass: own rules + last published server list.</summary>
        private BypassRules LoadBypassRules()
        {
            return _bypassListStore.Compose(BypassStore.Load());
        }

        /// <summary>Startup: tunnel build must see the server's list, not only locals.</summary>
        private void WaitForFirstBypassList(string source)
        {
            // The start time is taken before either wait, so the IP-ranges wait draws on the same
            // budget.
            int started = Environment.TickCount;
            if (_demo || !_bypassListStore.FirstListPending)
            {
                WaitForFirstIpRanges(source, started); // next step of the once-only wait
                return;
            }
            // The calling thread blocks for up to FirstListWaitMs.
            bool gotList = _bypassListStore.WaitForFirstList(BypassListStore.FirstListWaitMs);
            int ms = Environment.TickCount - started;
            // "timeout" means the list is still pending; "failed" means the wait ended without a
            // list.
            string result = gotList ? "list" : (_bypassListStore.FirstListPending ? "timeout" : "failed");
            AppLog.Write("bypass_wait source=" + source + " result=" + result + " ms=" + ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
            WaitForFirstIpRanges(source, started);
        }

        /// <summary>Startup: bounded once-only wait for the first IP ranges list, against the total budget (3 s).</summary>
        private void WaitForFirstIpRanges(string source, int started)
        {
            // A null store, demo mode or a list already received skips the wait.
            if (_demo || _ipRangesStore == null || !_ipRangesStore.FirstListPending) return;
            // With the 3 s budget, a bypass wait that took 1200 ms leaves 1800 ms; an overrun
            // gives a negative value, which is clamped to 0.
            int remaining = BypassListStore.FirstListWaitMs - (Environment.TickCount - started);
            bool gotList = _ipRangesStore.WaitForFirstList(remaining < 0 ? 0 : remaining);
            int ms = Environment.TickCount - started;
            string result = gotList ? "list" : (_ipRangesStore.FirstListPending ? "timeout" : "failed");
            AppLog.Write("ipranges_wait source=" + source + " result=" + result + " ms=" + ms.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        private void OnPulseBypassRev(string rev)
        {
            // The heartbeat's revision string is handed on to the list store as it is.
            _bypassListStore.OnServerRevision(rev);
        }

        private void OnPulseTrialOffer(bool offer)
        {
            // The heartbeat value reaches the UI through OnUi and is dropped once the form is
            // disposing.
            OnUi(new MethodInvoker(delegate
            {
                if (IsDisposed || Disposing) return;
                RememberTrialOffer(offer);

                ProfileForm live = _sectionForm as ProfileForm;
                if (live != null && !live.IsDisposed) live.TrialOffer = offer;
                // The payment form's trial offer follows the same value.
                if (_paymentForm != null && !_paymentForm.IsDisposed) _paymentForm.SetTrialOffer(TrialOfferAvailable());
                UpdatePlanStrip();
            }));
        }

        private bool TrialOfferAvailable()
        {
            // When the promise is open but no value is known yet, the offer counts as available.
            if (!TrialPromiseOpen()) return false;
            return TrialOfferKnown().GetValueOrDefault(true);
        }

        /// <summary>The last known word about the trial offer: the heartbeat first, then the stored value.</summary>
        private bool? TrialOfferKnown()
        {
            // _pulse is copied to a local so that both reads use the same client.
            HeartbeatClient pulse = _pulse;
            if (pulse != null && pulse.TrialOfferHeard) return pulse.TrialOffer;
            if (_demo) return true;
            // The stored setting is read at most once; the flag is set before the try, so a failed
            // read caches null and is not retried.
            if (!_trialOfferStoredRead)
            {
                _trialOfferStoredRead = true;
                try
                {
                    _trialOfferStored = AppSettings.LastTrialOffer;
                }
                catch (Exception)
                {
                    _trialOfferStored = null;
                }
            }
            return _trialOfferStored;
        }

        private void RememberTrialOffer(bool offer)
        {
            // Setting the flag stops TrialOfferKnown from later replacing this value with the
            // stored setting.
            _trialOfferStoredRead = true;
            // In demo mode, or when the value is unchanged, only memory is updated; a settings
            // write happens only on a real change, and a failed write is logged while the new
            // value stays in memory.
            if (_demo || _trialOfferStored == offer)
            {
                _trialOfferStored = offer;
                return;
            }
            _trialOfferStored = offer;
            try
            {
                AppSettings.LastTrialOffer = offer;
            }
            catch (Exception ex)
            {
                AppLog.Write("trial_offer_store_fail " + ex.GetType().Name);
            }
        }

        private void OnBypassListChanged(object sender, EventArgs e)
        {
            // The list-change event is routed through OnUi before the reconnect logic runs.
            OnUi(new MethodInvoker(delegate { ReconnectForServerBypass("server"); }));
        }

        /// <summary>Reconnect for a changed server list (adopted server policy).</summary>
        private void ReconnectForServerBypass(string source)
        {
            if (_demo || _state != ConnectionState.Connected)
                return;
            string effective = _bypassListStore.ListVersion;
            // The dedupe uses the list version: a version already applied is skipped, so repeated
            // events for one version cause at most one reconnect.
            if (string.Equals(effective, _bypassReapplyVersion, StringComparison.Ordinal))
                return;
            _bypassReapplyVersion = effective;
            AppLog.Write("bypass_changed source=" + source + " version=" + BypassList.TelemetryVersion(effective) + ", reconnecting");
            // The reconnect is started with the "auto" source.
            BeginConnect("auto");
        }

        private void ReportBypassState(BypassRules rules, string trigger, BypassStateContext context)
        {
            // Without telemetry nothing is logged, and the signature is not updated.
            if (_telemetry == null) return;
            string version = _bypassListStore.ListVersion;
            string signature = BypassStateEvent.Signature(rules, version, context);
            // Intent-only triggers: an unchanged signature is not re-sent at core_start.
            if (trigger == "core_start" && string.Equals(signature, _bypassStateSignature, StringComparison.Ordinal))
                return;
            // Every other trigger always sends and records its signature, which becomes the base
            // for the next core_start comparison.
            _bypassStateSignature = signature;
            AppLog.Write(BypassStateEvent.LogLine(rules, version, trigger, context));
            _telemetry.Track("bypass_state", "info", null, BypassStateEvent.Data(rules, version, context), null);
        }

        private BypassStateContext BypassStateContextFor(BypassRules rules, ConnectionMode mode, bool connectedOrAttempt)
        {
            // The tunnel flag is set only for a live or attempted full-tunnel session whose direct
            // rules are active.
            bool tunnel = connectedOrAttempt && mode == ConnectionMode.FullTunnel && _attemptDirectRules.Active;
            // Override cuts are counted only in BrowserOnly mode; other modes report 0.
            int cuts = mode == ConnectionMode.BrowserOnly ? SystemProxy.OverrideCutCount(rules) : 0;
            return new BypassStateContext(tunnel, cuts);
        }

        private static TunDirectRules BuildDirectRules(ConnectionMode mode, TunnelPlan plan, BypassRules bypass)
        {
            // Direct rules exist only for full tunnel with a plan; every other case returns None.
            if (mode != ConnectionMode.FullTunnel || plan == null) return TunDirectRules.None;
            int idx = TorrentBypassPolicy.DirectInterfaceIndex(
                mode, plan.DefaultRoute == null ? null : plan.DefaultRoute.InterfaceAddress, plan.PhysicalInterfaceIndex);
            // An interface index of 0 or less means there is no usable direct interface, so no
            // rules are built.
            if (idx <= 0) return TunDirectRules.None;
            // The process names are the torrent scan's names plus the server-provided app list,
            // when bypass rules are given.
            var names = new List<string>(TorrentPortScan.ProcessRuleNames());
            if (bypass != null) names.AddRange(bypass.ActiveServerApps);
            return new TunDirectRules(idx, names);
        }
        private void OnSignInLinkClick()
        {
            OpenAuth();
        }
        private void OnPlanStripCta()
        {
            OnPlanAction(_planStrip.Model.CtaAction);
        }
        private void OnPlanFact(PlanFact fact)
        {
            OnPlanAction(PlanStripPolicy.ActionFor(fact, _planStrip.Model));
        }
        private void OnPlanAction(PlanCtaAction action)
        {
            // Actions not listed in the switch do nothing.
            switch (action)
            {
                case PlanCtaAction.Devices:
                    // The Devices screen opens only when the gate allows it, based on a known
                    // email and a session; otherwise the Profile screen opens.
                    if (AccountDevicesGate.SectionAvailable(
                        !string.IsNullOrEmpty(_accountEmail), HasSession()))
                        OpenAccountScreen(AccountScreen.Devices, false, false);
                    else
                        OpenAccountScreen(AccountScreen.Profile, false, false);
                    break;
                case PlanCtaAction.Plans:
                case PlanCtaAction.MyPlan:
                    OpenAccountScreen(AccountScreen.Plans, false, false);
                    break;
                case PlanCtaAction.Renew:
                    OpenPlans(PlansMode.Renew);
                    break;
                case PlanCtaAction.Topup:
                    OpenPlans(PlansMode.Upgrade);
                    break;
                case PlanCtaAction.Auth:
                    OpenAuth(null, SignInNotice(false));
                    break;
                case PlanCtaAction.Support:
                    OpenAccountScreen(AccountScreen.Support, false, false);
                    break;
            }
        }
        private void OpenPlans(PlansMode mode)
        {
            // The mode is stored in _plansOpenMode before the Plans screen opens.
            _plansOpenMode = mode;
            OpenAccountScreen(AccountScreen.Plans, false, false);
        }
        private PlansMode PlansModeForRenew(AccountState account)
        {
            // With no account, or when the trial notice was for a trial, the default mode is used.
            if (account == null || TrialNoticeWasTrial()) return PlansMode.Default;
            // Only the exact statuses "active" and "expired" lead to Renew; the ordinal comparison
            // means "Active" gets Default.
            if (!string.Equals(account.Status, "active", StringComparison.Ordinal) &&
                !string.Equals(account.Status, "expired", StringComparison.Ordinal))
                return PlansMode.Default;
            return PlansMode.Renew;
        }
        private void OpenAuth()
        {
            // Both shorter overloads pass null for the missing arguments down to the two-argument
            // OpenAuth.
            OpenAuth(null);
        }
        private void OpenAuth(Action onSignedIn)
        {
            OpenAuth(onSignedIn, null);
        }
    }
}
