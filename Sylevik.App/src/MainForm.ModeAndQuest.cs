/*
 * Keeps the main window's home "mode" line, its mode switch and the quest/referral tab in step
 * with connection state and server data. UpdateModeLineCore rebuilds the home notice list from
 * scratch out of fields such as _state, _activeMode, _modeFallbackReason and _browserExt, and
 * stores each notice's click handler by kind. Slow work (browser scans, tunnel checks, /quest
 * fetches, referral fetch, claim and auto-start) runs on the thread pool and comes back through
 * OnUi, where the shared fields are changed. Busy flags and per-token markers allow at most one
 * request of each kind at a time, and account-epoch or session checks stop answers that arrive
 * after an account change from being applied to the current view. Wizard and tab openers share one
 * pattern: NavEnter, build the section form, keep it in a field, and on detach clear that field
 * only if it still holds the same form.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        // ==================== Поток вкладки «Режим» ====================

        internal Boolean? ServiceStripActive => _serviceStrip != null && _serviceStrip.Visible
            ? (Boolean?)_serviceStrip.Active : null;

        /// <summary>
        /// Callers use this after any change to state, mode or browser findings. The notices are
        /// rebuilt first, and the broadcast bar is refreshed after them.
        /// </summary>
        private void UpdateModeLine()
        {
            UpdateModeLineCore();
            UpdateBroadcastBar();
        }

        private void UpdateModeLineCore()
        {
            // The switch is synced before the _modeLabel null check, so it stays correct even when
            // the label has not been created yet.
            UpdateModeSwitch();
            if (_modeLabel == null)
            {
                return;
            }
            // Everything is reset on each call and the notices are built again, so a condition
            // that no longer holds simply drops out of the list.
            _extNoticeShown = false;
            _extNotice.Visible = false;
            HideLocationNotice();
            // The session timer is visible only while connected.
            _timerLabel.Visible = _state == ConnectionState.Connected;
            _modeNotices.Clear();
            _modeLabel.Text = String.Empty;
            _modeLabel.Visible = false;
            _modeLabel.Cursor = Cursors.Default;
            String note, noteDetails;
            // The same policy call drives UpdateModeSwitch, so the notices below and the switch
            // always judge the same mode.
            ConnectionMode shown = MainModeSwitchPolicy.ModeToShow(
                _state == ConnectionState.Connected, _activeMode, _selectedMode);
            // Old click targets are cleared so a click cannot run the handler of a notice that is
            // no longer listed.
            _modeLineAction = null;
            _modeNoticeActions.Clear();
            // The bypass notice needs all three: a detected browser bypass, a live connection, and
            // BrowserOnly as the shown mode.
            if (_browserBypass && _state == ConnectionState.Connected && shown == ConnectionMode.BrowserOnly)
            {
                // Браузер под перехватом, а его трафик идёт мимо VPN.
                note = "Похоже, браузер идёт мимо VPN";
                noteDetails = BrowserProxyPolicy.NoticeTip;
                AddModeNotice(HomeNoticeKind.BrowserBypass, LineIcons.Glyph.Globe, GlyphTone.Warn,
                    note, noteDetails, ShowBrowserBypassFix);
            }
            // The leak caveat applies only to a connected FullTunnel session. It gets no click
            // action, so AddModeNotice marks it as not opening its own window.
            if (_modeCaveat != null && shown == ConnectionMode.FullTunnel && _state == ConnectionState.Connected)
            {
                AddModeNotice(HomeNoticeKind.Leak, LineIcons.Glyph.TriangleAlert, GlyphTone.Warn,
                    Capitalize(_modeCaveat), ModeCaveatDetails, null);
                // Count - 1 is the notice AddModeNotice just appended. The dialog title is set on
                // it after the fact because AddModeNotice takes no title for the dialog.
                _modeNotices[_modeNotices.Count - 1].DialogTitle = "Часть трафика может идти мимо VPN";
            }
            if (_modeFallbackReason != null)
            {
                // ПОДКЛЮЧЕНИЕ СОСТОЯЛОСЬ В РЕЖИМЕ, КОТОРЫЙ ТЫ НЕ ВЫБИРАЛ. Это не
                // комментарий, а событие: человек наблюдал что-то, чего не просил,
                // и не умеет догадаться почему.
                TunnelDiagnosis diag = _modeFallbackDiagnosis;
                // The short title gets the reboot hint only when a diagnosis exists and its fix
                // kind is Reboot. Otherwise it ends at "не удалось".
                note = "Включить «" + AppSettings.ModeTitle(ConnectionMode.FullTunnel)
                       + "» не удалось"
                       + ((diag != null && diag.Fix == TunnelFixKind.Reboot) ? " — перезагрузите компьютер" : String.Empty);
                // The body names the reason and says which traffic still goes through the VPN
                // after the fallback to the browser-only mode.
                noteDetails = "Включить «" + AppSettings.ModeTitle(ConnectionMode.FullTunnel)
                              + "» на этом компьютере не удалось: " + _modeFallbackReason + "."
                              + Environment.NewLine + "Через VPN идут браузеры; остальные программы — напрямую.";
                TunnelDiagnosis fallbackDiag = _modeFallbackDiagnosis;
                Action fallbackAction = null;
                // Without a diagnosis the fallback notice has no click hint and no action, so it
                // appears as plain information.
                if (fallbackDiag != null)
                {
                    noteDetails = noteDetails + Environment.NewLine + TunnelCapability.ModeLineClickHint(fallbackDiag.Fix);
                    fallbackAction = () => ShowTunnelFix(fallbackDiag, false);
                }
                AddModeNotice(HomeNoticeKind.ModeFallback, LineIcons.Glyph.Info, GlyphTone.Brand,
                    note, noteDetails, fallbackAction);
            }
            // The extension warning wins over the "fixed" success notice, so at most one of the
            // two is added in each rebuild, and only while connected.
            if (_browserExt != null && _browserExt.Any && _state == ConnectionState.Connected)
            {
                _extNoticeShown = true;
                // BrowserExtensionPolicy.NoticeWarns picks between a warning tone and the neutral
                // brand tone for the same text.
                AddModeNotice(HomeNoticeKind.BrowserExt, LineIcons.Glyph.Puzzle,
                    BrowserExtensionPolicy.NoticeWarns(_browserExt) ? GlyphTone.Warn : GlyphTone.Brand,
                    "Сайты в браузере идут мимо Sylevik",
                    null,
                    OnExtNoticeClick);
            }
            else if (_browserExtFixedShown && _state == ConnectionState.Connected)
            {
                // Зелёный — успех, не нейтральный баннер.
                _extNoticeShown = true;
                AddModeNotice(HomeNoticeKind.BrowserExtFixed, LineIcons.Glyph.CircleCheck,
                    GlyphTone.Success,
                    "Готово — браузер снова работает через Sylevik.",
                    null, null);
                // Inert marks the success notice as one with no action behind it.
                _modeNotices[_modeNotices.Count - 1].Inert = true;
            }
            if (_modeLineTip != null)
            {
                // Clearing the tooltip keeps an old hint from staying on the label after the line
                // was rebuilt.
                _modeLineTip.SetToolTip(_modeLabel, string.Empty);
            }
            // Location notice, hero layout and the extension watcher are refreshed last, after the
            // new notice list is complete.
            ApplyLocationNotice(true);
            LayoutHeroText();
            SyncBrowserExtWatch();
        }

        /// <summary>Собрать уведомление главной из частей и запомнить его действие по виду.</summary>
        private void AddModeNotice(HomeNoticeKind kind, LineIcons.Glyph glyph, GlyphTone tone, string title, string body, Action open)
        {
            // OpensOwnWindow is true exactly when a click action is given, so the notice view can
            // tell actionable entries from plain ones.
            _modeNotices.Add(new HomeNotice
            {
                Kind = kind,
                Glyph = glyph,
                Tone = tone,
                Title = title,
                Body = body,
                OpensOwnWindow = open != null
            });
            if (open != null)
            {
                // Actions are keyed by kind. UpdateModeLineCore adds each kind at most once per
                // rebuild, so no entry is overwritten within one pass.
                _modeNoticeActions[kind] = open;
            }
        }

        /// <summary>Клик по строке режима: её действие, а в демо — окно предпросмотра.</summary>
        private void OnModeLineClick()
        {
            // With no stored action the click does nothing, even in demo mode.
            Action act = _modeLineAction;
            if (act == null)
            {
                return;
            }
            // Demo mode shows a preview window instead of running the action. It uses the fallback
            // diagnosis when there is one, otherwise a preview built from "timeout".
            if (_demo)
            {
                TunnelDiagnosis preview = _modeFallbackDiagnosis;
                using (TunnelFixForm f = preview != null
                    ? TunnelFixForm.CreateForPreview(preview)
                    : TunnelFixForm.CreateForPreview("timeout"))
                {
                    f.ShowDialog(this);
                }
                return;
            }
            act();
        }

        /// <summary>Браузерный хвост: проверить и предложить исправление.</summary>
        private void ShowBrowserBypassFix()
        {
            // Clicks that arrive while a check is still running are dropped. The flag is cleared
            // on the UI thread just before the fix window opens.
            if (_browserFixBusy)
            {
                return;
            }
            _browserFixBusy = true;
            // The watcher's flag is read here on the UI thread and passed to the worker as a plain
            // bool.
            bool usesProxy = _browserWatch.EverSawProxy;
            ThreadPool.QueueUserWorkItem(delegate(Object state)
            {
                TunnelDiagnosis diag = BuildBrowserBypassDiagnosis(usesProxy);
                OnUi(delegate
                {
                    _browserFixBusy = false;
                    ShowTunnelFix(diag, false);
                });
            });
        }

        /// <summary>
        /// Returns when there is no extension verdict to describe. In demo mode the description is
        /// only previewed.
        /// </summary>
        private void OnExtNoticeClick()
        {
            if (_browserExt == null)
            {
                return;
            }
            if (_demo)
            {
                using (TunnelFixForm f = TunnelFixForm.CreateForPreview(
                    BrowserExtensionPolicy.Describe(_browserExt, false)))
                {
                    f.ShowDialog(this);
                }
                return;
            }
            ShowBrowserExtensionFix();
        }

        /// <summary>
        /// Does nothing without a verdict. When the policy says the fix will not launch a browser,
        /// this falls back to the ordinary notice click.
        /// </summary>
        private void OnExtNoticeAction()
        {
            if (_browserExt == null)
            {
                return;
            }
            if (!BrowserExtensionPolicy.LaunchesBrowser(_browserExt))
            {
                OnExtNoticeClick();
                return;
            }
            // The demo preview sets PerformFixOnShown, so the form runs its fix step as soon as it
            // is shown.
            if (_demo)
            {
                using (TunnelFixForm f = TunnelFixForm.CreateForPreview(
                    BrowserExtensionPolicy.Describe(_browserExt, false)))
                {
                    f.PerformFixOnShown = true;
                    f.ShowDialog(this);
                }
                return;
            }
            // Unlike ShowBrowserExtensionFix, this path logs the click and passes true as the last
            // argument of ShowTunnelFix.
            NoteUiClick("home_browser_ext_off", "home");
            AppLog.Write("browser_ext_off src=home");
            StartBrowserExtHurry();
            ShowTunnelFix(BrowserExtensionPolicy.Describe(_browserExt, false), true);
        }

        /// <summary>Открывает окно решения, которое предлагает главная.</summary>
        private void ShowBrowserExtensionFix()
        {
            if (_browserExt == null)
            {
                return;
            }
            // Starts the extension hurry before the window opens, then opens it with false as the
            // last argument.
            StartBrowserExtHurry();
            ShowTunnelFix(BrowserExtensionPolicy.Describe(_browserExt, false), false);
        }

        /// <summary>Перечитать расширения браузера для окна решения.</summary>
        private TunnelDiagnosis BuildBrowserExtensionDiagnosis()
        {
            // Rescans extensions and browser proxy policy. The result both feeds the returned
            // diagnosis and updates the home line on the UI thread.
            BrowserExtensionVerdict fresh = null;
            try
            {
                fresh = BrowserExtensionPolicy.Decide(
                    BrowserExtensionScan.Read(),
                    BrowserProxyPolicy.Read());
            }
            catch (Exception e)
            {
                AppLog.Write("browser_ext_fail " + e.GetType().Name);
                // An unreadable scan becomes an Unknown/ReadFailed verdict, so the window still
                // opens with a diagnosis.
                fresh = new BrowserExtensionVerdict
                {
                    Holder = BrowserProxyHolder.Unknown,
                    Why = BrowserCheckWhy.ReadFailed
                };
            }
            BrowserExtensionVerdict captured = _browserExt;
            // BrowserRecheckPolicy compares the verdict already on screen with the new one. Keep
            // means the old verdict stays, and Cleared is passed on as the success flag.
            BrowserRecheckDecision outcome = BrowserRecheckPolicy.Judge(captured, fresh);
            // A fresh verdict is tagged as coming from a recheck and logged before anything uses
            // it.
            if (fresh != null)
            {
                fresh.Source = BrowserCheckSource.Recheck;
                LogBrowserExtVerdict(fresh);
                // The values are copied into locals so the UI delegate works on this pass's result
                // even if the fields change before it runs.
                BrowserExtensionVerdict answer = fresh;
                bool keep = outcome.Keep;
                OnUi(delegate
                {
                    // _browserExt is replaced only when the old verdict is not kept. Reporting and
                    // the home line refresh happen in both cases.
                    if (!keep)
                    {
                        _browserExt = answer;
                    }
                    ReportBrowserExtensions(answer);
                    UpdateModeLine();
                });
            }
            var success = outcome.Cleared;
            // The window describes the kept verdict or the fresh one, so what it shows matches
            // what the home line will hold.
            return BrowserExtensionPolicy.Describe(outcome.Keep ? captured : fresh, success);
        }

        /// <summary>
        /// Диагноз окна браузерного хвоста: состояние туннеля, политика прокси
        /// браузера и то, видел ли сторож прокси.
        /// </summary>
        private static TunnelDiagnosis BuildBrowserBypassDiagnosis(bool usesProxyNow)
        {
            // Static and free of form fields, which fits its use from a pool thread in
            // ShowBrowserBypassFix. Each failed read is logged and becomes null, so Describe still
            // runs with whatever could be read.
            TunnelDiagnosis gate;
            try { gate = TunnelGate.Refresh(false); }
            catch (Exception e)
            {
                AppLog.Write("browser_fix_env_fail " + e.GetType().Name + ": " + e.Message);
                gate = null;
            }
            BrowserPolicyReport policy;
            try { policy = BrowserProxyPolicy.Read(); }
            catch (Exception e)
            {
                AppLog.Write("browser_policy_read_fail " + e.GetType().Name + ": " + e.Message);
                policy = null;
            }
            return BrowserProxyPolicy.Describe(policy, gate, usesProxyNow);
        }

        /// <summary>
        /// Свитч стоит, как требует состояние. На подключении показывает режим, в
        /// каком живёт сессия. Вне его показывает выбор на СЛЕДУЮЩЕЕ подключение.
        /// </summary>
        private void UpdateModeSwitch()
        {
            // Returns while the switch control does not exist.
            if (_modeSwitch == null)
            {
                return;
            }
            // Index 1 means BrowserOnly and 0 means FullTunnel. This must match the mapping in
            // OnModeSwitchChanged.
            int want = MainModeSwitchPolicy.ModeToShow(
                _state == ConnectionState.Connected, _activeMode, _selectedMode) == ConnectionMode.BrowserOnly ? 1 : 0;
            // Returning when the index already matches avoids firing the change handler for
            // nothing.
            if (_modeSwitch.SelectedIndex == want)
            {
                return;
            }
            // The suspend flag makes OnModeSwitchChanged ignore this change made in code. The
            // finally block clears it even if setting the index throws.
            _suspendModeSwitch = true;
            try { _modeSwitch.SelectedIndex = want; }
            finally { _suspendModeSwitch = false; }
        }

        /// <summary>
        /// Пользователь перекинул свитч в окне. Та же настройка, что у вкладки, а не вторая.
        /// </summary>
        private void OnModeSwitchChanged()
        {
            // Ignores changes made by UpdateModeSwitch, changes in demo mode and calls made before
            // the switch exists.
            if (_suspendModeSwitch || _demo || _modeSwitch == null)
            {
                return;
            }
            // This is the inverse of the mapping in UpdateModeSwitch: index 1 is BrowserOnly, and
            // any other index is FullTunnel.
            ConnectionMode pressed = _modeSwitch.SelectedIndex == 1
                ? ConnectionMode.BrowserOnly
                : ConnectionMode.FullTunnel;
            // The first flag is true while connecting or disconnecting, the second while
            // connected. The policy uses these with the session's active mode to choose Ignore, a
            // plain save, or SaveAndReconnect.
            MainModeSwitchAction act = MainModeSwitchPolicy.Decide(
                _state == ConnectionState.Connecting || _state == ConnectionState.Disconnecting,
                _state == ConnectionState.Connected,
                _activeMode,
                pressed);
            // On Ignore the switch is set back to the position the state requires, so the control
            // does not show a choice that was not taken.
            if (act == MainModeSwitchAction.Ignore)
            {
                UpdateModeSwitch();
                return;
            }
            // The choice is kept in memory and written to settings before the line is refreshed,
            // so the next connection and the home line both use it.
            _selectedMode = pressed;
            _fullTunnelRequested = pressed == ConnectionMode.FullTunnel;
            WriteTrafficMode(pressed);
            UpdateModeLine();
            // Choosing BrowserOnly stops an idle tunnel whether or not a reconnect follows.
            if (pressed == ConnectionMode.BrowserOnly) StopIdleTunnelForBrowserOnly();
            // Only SaveAndReconnect restarts the connection. Any other accepted action only saves
            // the choice for the next connection.
            if (act == MainModeSwitchAction.SaveAndReconnect)
            {
                AppLog.Write("mode_changed_from_main, reconnecting");
                BeginConnect();
            }
        }

        /// <summary>
        /// A failed settings write is swallowed, and _selectedMode in memory still holds the new
        /// choice.
        /// </summary>
        private static void WriteTrafficMode(ConnectionMode mode)
        {
            try
            {
                AppSettings.TrafficMode = mode;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Подстрочная пометка выбранного режима.</summary>
        private static string ModeNoteText(ConnectionMode mode)
        {
            // BrowserOnly gets the "other programs go direct" note. Every other mode gets the "all
            // programs" note.
            return mode == ConnectionMode.BrowserOnly
                ? "Остальные программы идут напрямую"
                : "Через VPN идут все программы";
        }

        /// <summary>
        /// When settings cannot be read, FullTunnel is the default mode.
        /// </summary>
        private static ConnectionMode ReadTrafficMode()
        {
            try
            {
                return AppSettings.TrafficMode;
            }
            catch (Exception)
            {
                return ConnectionMode.FullTunnel;
            }
        }

        /// <summary>
        /// Returns null when the stored value cannot be read, the same as when none is stored.
        /// </summary>
        private static String ReadFallbackNoticeShownFor()
        {
            try
            {
                return AppSettings.FallbackNoticeShownFor;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike WriteTrafficMode, a failed save is logged here.
        /// </summary>
        private static void WriteFallbackNoticeShownFor(String reason)
        {
            try
            {
                AppSettings.FallbackNoticeShownFor = reason;
            }
            catch (Exception e)
            {
                AppLog.Write("fallback_notice_save_fail " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Подпись пункта меню: название кампании, а при пустом или слишком
        /// длинном — «Акция».
        /// </summary>
        internal static string QuestMenuTitle(string tabTitle)
        {
            // The length check runs on the trimmed text. For example "  Весна  " gives "Весна",
            // while "   " or anything longer than QuestMenuTitleMaxChars gives "Акция".
            if (String.IsNullOrEmpty(tabTitle))
            {
                return "Акция";
            }
            String t = tabTitle.Trim();
            if (t.Length == 0 || t.Length > QuestMenuTitleMaxChars)
            {
                return "Акция";
            }
            return t;
        }

        // ==================== Device wizard panels ====================

        private void OpenPhone()
        {
            // The phone entry point leads to the device chooser, not straight to a phone page.
            OpenAddDevice();
        }

        private void OpenAddDevice()
        {
            // Nothing opens in demo mode or when navigation refuses the section.
            if (_demo || !NavEnter("add_device"))
            {
                return;
            }
            AttachAddDevice();
        }

        private void AttachAddDevice()
        {
            // The section column is prepared before the form is built and attached.
            SectionFit.PrepareColumn(SectionFit.ColumnFor(this));
            AddDeviceForm form = new AddDeviceForm();
            form.DeviceChosen += OnDeviceChosen;
            _addDeviceForm = form;
            // The detach callback clears the field only if it still points at this form, so a
            // newer form attached in between is not lost.
            AttachSection(form, () =>
            {
                if (ReferenceEquals(_addDeviceForm, form))
                {
                    _addDeviceForm = null;
                }
            });
            NoteUiScreen("add_device");
        }

        private void OnDeviceChosen(AddDeviceForm.DeviceChoice choice)
        {
            // Each choice logs its own click slug and then opens either a phone page or an install
            // page. Any value not listed is ignored.
            switch (choice)
            {
                case AddDeviceForm.DeviceChoice.Iphone:
                    NoteUiClick("wizard_platform_iphone", "add_device");
                    OpenPhonePart(PhoneForm.PhonePart.Iphone);
                    return;
                case AddDeviceForm.DeviceChoice.Android:
                    NoteUiClick("wizard_platform_android", "add_device");
                    OpenPhonePart(PhoneForm.PhonePart.Android);
                    return;
                case AddDeviceForm.DeviceChoice.Mac:
                    NoteUiClick("wizard_platform_mac", "add_device");
                    OpenInstallPart(InstallPartForm.Part.Mac);
                    return;
                case AddDeviceForm.DeviceChoice.Tv:
                    NoteUiClick("add_device_tv", "add_device");
                    OpenInstallPart(InstallPartForm.Part.Tv);
                    return;
                case AddDeviceForm.DeviceChoice.SecondPc:
                    NoteUiClick("add_device_pc", "add_device");
                    OpenInstallPart(InstallPartForm.Part.SecondPc);
                    return;
                default:
                    return;
            }
        }

        private void OpenPhonePart(PhoneForm.PhonePart part)
        {
            // The part is stored before the navigation check, so it is set even when navigation is
            // refused. AttachPhone reads it from the field.
            _phonePart = part;
            if (_demo || !NavEnter("phone"))
            {
                return;
            }
            AttachPhone();
        }

        private void AttachPhone()
        {
            SectionFit.PrepareColumn(SectionFit.ColumnFor(this));
            // The form receives the chosen platform and the account email. Its profile link logs a
            // click before opening the profile screen.
            PhoneForm form = new PhoneForm(_phonePart, _accountEmail);
            form.SupportRequested += (s, e) => OpenAccountScreen(AccountScreen.Support, false, false);
            form.ProfileRequested += (s, e) =>
            {
                NoteUiClick("wizard_iphone_email", "phone");
                OpenAccountScreen(AccountScreen.Profile, false, false);
            };
            _phoneForm = form;
            AttachSection(form, () =>
            {
                if (ReferenceEquals(_phoneForm, form))
                {
                    _phoneForm = null;
                }
            });
            NoteUiScreen("phone");
        }

        private void OpenInstallPart(InstallPartForm.Part part)
        {
            if (_demo || !NavEnter(InstallPartSection(part)))
            {
                return;
            }
            AttachInstallPart(part);
        }

        /// <summary>
        /// Maps a part to its navigation key: Tv gives "tv", Mac gives "mac", and SecondPc or any
        /// other part gives "pc".
        /// </summary>
        internal static string InstallPartSection(InstallPartForm.Part part)
        {
            switch (part)
            {
                case InstallPartForm.Part.Tv:
                    return "tv";
                case InstallPartForm.Part.Mac:
                    return "mac";
                default:
                    return "pc";
            }
        }

        /// <summary>
        /// Gives the same mapping as InstallPartSection, here used as the screen name for logging.
        /// </summary>
        internal static string InstallPartScreen(InstallPartForm.Part part)
        {
            switch (part)
            {
                case InstallPartForm.Part.Tv:
                    return "tv";
                case InstallPartForm.Part.Mac:
                    return "mac";
                default:
                    return "pc";
            }
        }

        private void AttachInstallPart(InstallPartForm.Part part)
        {
            // noEmail is true only for a signed-in account with an empty email. With no account it
            // stays false.
            bool noEmail = _account != null && String.IsNullOrEmpty(_accountEmail);
            InstallPartForm form = new InstallPartForm(part, _contentStore, noEmail);
            form.ProfileRequested += (s, e) => OpenAccountScreen(AccountScreen.Profile, false, false);
            form.SupportRequested += (s, e) => OpenAccountScreen(AccountScreen.Support, false, false);
            // The screen name is captured so the second-device click is logged against the right
            // screen.
            String screen = InstallPartScreen(part);
            form.SecondDeviceRequested += (s, e) =>
            {
                NoteUiClick("second_pc", screen);
                OpenServerDoc("device2");
            };
            _installPartForm = form;
            AttachSection(form, () =>
            {
                if (ReferenceEquals(_installPartForm, form))
                {
                    _installPartForm = null;
                }
            });
            NoteUiScreen(screen);
            // Only the second PC and Mac pages trigger a content refresh, unforced, with the
            // cached token.
            if (part == InstallPartForm.Part.SecondPc || part == InstallPartForm.Part.Mac)
            {
                _contentStore.RefreshAsync(CachedToken(), false);
            }
        }

        // ==================== Вкладка акции ====================

        private void OpenQuest()
        {
            // The quest tab opens only when it is enabled, outside demo mode, and only if
            // navigation allows it.
            if (_demo || !_questTab || !NavEnter("quest"))
            {
                return;
            }
            AttachQuest();
        }

        private void AttachQuest()
        {
            // CachedToken is passed as a delegate, not a value, so the form can read the current
            // token later.
            QuestForm form = new QuestForm(_quest, CachedToken, _questSnapshot);
            // Reload and sign-in fetches are forced, so they bypass the 30-second limit in
            // QueueQuestFetch.
            form.ReloadRequested += (s, e) => QueueQuestFetch("open", true);
            form.SupportRequested += (s, e) => OpenAccountScreen(AccountScreen.Support, false, false);
            form.SignInRequested += (s, e) => OpenAuth(() =>
            {
                QueueQuestFetch("sign_in", true);
                OpenQuest();
            });
            form.MetricClick += (slug, extra) => NoteUiClick(slug, "quest", extra);
            form.SnapshotChanged += snapshot => ApplyQuestSnapshot(snapshot);
            // The source word is "повтор" while no referral data has loaded yet, and "кнопка" once
            // it has.
            form.ReferralRefreshRequested += (s, e) => RequestReferral(_referralData == null ? "повтор" : "кнопка", true);
            form.ReferralClaimRequested += ClaimReferral;
            form.ReferralShared += (s, e) => OnReferralShared();
            // The field is set before PushReferral and MaybeFetchReferral because both return
            // early when _questForm is null.
            _questForm = form;
            PushReferral();
            MaybeFetchReferral(_questSnapshot == null ? null : _questSnapshot.Campaign);
            AttachSection(form, () =>
            {
                if (ReferenceEquals(_questForm, form))
                {
                    _questForm = null;
                }
            });
            NoteUiScreen("quest", QuestEventFields());
            MarkQuestSeen();
            // The opening fetch is not forced, so it is skipped if a fetch started less than 30
            // seconds ago.
            QueueQuestFetch("open");
        }

        private void OnPulseQuestRev(Int32 questRev)
        {
            AppLog.Write("quest: questRev " + questRev.ToString(CultureInfo.InvariantCulture)
                         + " — перечитываю /quest");
            // A revision pulse queues an ordinary, unforced fetch on the UI thread, so it is
            // throttled like any other.
            OnUi(delegate { QueueQuestFetch("rev"); });
        }

        /// <summary>Обычный медленный вход: не чаще раза в 30 с на процесс.</summary>
        private void QueueQuestFetch(String reason)
        {
            QueueQuestFetch(reason, false);
        }

        /// <summary>force — явный повтор (кнопка, вход): интервал не соблюдается.</summary>
        private void QueueQuestFetch(String reason, Boolean force)
        {
            // Only one fetch can be in flight. A call made meanwhile is dropped, not queued.
            if (_demo || _questFetchBusy)
            {
                return;
            }
            if (!force && _questHaveFetchTick)
            {
                // The unchecked subtraction survives TickCount wrapping. For example, with last
                // 100000 and now 115000, ago is 15000 and the fetch is skipped. A negative ago
                // lets the fetch go ahead.
                Int32 ago = unchecked(Environment.TickCount - _questLastFetchTick);
                if (ago >= 0 && ago < 30000)
                {
                    return;
                }
            }
            // The token is read once, so the fetch and its error handling refer to the same
            // session.
            String token = CachedToken();
            Boolean anonymous = String.IsNullOrEmpty(token);
            _questFetchBusy = true;
            // The time is recorded when the fetch starts, so a failed fetch also holds back the
            // next unforced one for 30 seconds.
            _questLastFetchTick = Environment.TickCount;
            _questHaveFetchTick = true;
            Int32 accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    QuestSnapshot snap = _quest.Fetch(token);
                    // A snapshot fetched for an account that is no longer current is dropped
                    // silently. The finally block still clears the busy flag.
                    if (!IsAccountEpochCurrent(accountEpoch))
                    {
                        return;
                    }
                    AppLog.Write(QuestApi.LogLine(snap));
                    OnUi(delegate { ApplyQuestSnapshot(snap); });
                }
                catch (ApiException e)
                {
                    // A 401 for an anonymous fetch is expected, so it is neither logged nor shown.
                    if (anonymous && e.StatusCode == 401)
                    {
                        return;
                    }
                    AppLog.Write("quest_fetch_fail " + e.Code + " why=" + reason);
                    // A 401 with a token means the session ended, and that token is forgotten for
                    // this account epoch.
                    if (e.StatusCode == 401)
                    {
                        ForgetClientToken(token, accountEpoch, e.SessionEnd);
                    }
                    OnUi(delegate { ShowQuestLoadFailure("Не получилось, попробуйте позже"); });
                }
                catch (QuestApiException qe)
                {
                    // Код из поля code как есть.
                    AppLog.Write("quest_fetch_fail " + qe.Code + " why=" + reason);
                    String text = QuestApi.FailureText(qe);
                    OnUi(delegate { ShowQuestLoadFailure(text); });
                }
                catch (Exception e)
                {
                    // Текст исключения из сети сюда не попадает: он несёт адрес API.
                    AppLog.Write("quest_fetch_fail " + e.GetType().Name + " why=" + reason);
                    OnUi(delegate { ShowQuestLoadFailure("Не получилось, попробуйте позже"); });
                }
                finally
                {
                    // The busy flag is cleared through OnUi on every path, so it is only ever
                    // changed on the UI thread.
                    OnUi(delegate { _questFetchBusy = false; });
                }
            });
        }

        /// <summary>
        /// Применяет снимок /quest: пункт меню, точка и открытая вкладка.
        /// </summary>
        private void ApplyQuestSnapshot(QuestSnapshot snapshot)
        {
            // A null snapshot changes nothing, and the previous one stays in place.
            if (snapshot == null)
            {
                return;
            }
            _questSnapshot = snapshot;
            QuestCampaign campaign = snapshot.Campaign;

            Boolean wantTab = snapshot.TabVisible;
            var tabTitle = campaign == null ? null : campaign.TabTitle;
            // Visibility and title are compared in ordinal terms, and a null title equals a null
            // title. Only a change is saved and redraws the side navigation. A save failure is
            // logged, but the in-memory values are updated anyway.
            if (wantTab != _questTab || !String.Equals(tabTitle, _questTabTitle, StringComparison.Ordinal))
            {
                _questTab = wantTab;
                _questTabTitle = tabTitle;
                try { AppSettings.QuestTab = wantTab; AppSettings.QuestTabTitle = tabTitle; }
                catch (Exception e) { AppLog.Write("quest_tab_save_fail " + e.GetType().Name); }
                UpdateSideNav();
            }

            // While the tab is open and still wanted, the snapshot counts as seen. Otherwise only
            // the unread dot is recomputed.
            if (_questForm != null && !_questForm.IsDisposed && wantTab)
            {
                MarkQuestSeen();
            }
            else
            {
                UpdateQuestDot();
            }

            // An open tab is closed when the campaign tab is no longer wanted. Otherwise it is
            // updated only when it holds a different snapshot instance.
            if (_questForm != null && !_questForm.IsDisposed)
            {
                if (!wantTab)
                {
                    _questForm.Close();
                }
                else if (!ReferenceEquals(_questForm.Snapshot, snapshot))
                {
                    _questForm.Apply(snapshot);
                }
                MaybeFetchReferral(campaign);
            }
        }

        /// <summary>«q_friends» зашита клиентом. Вкладка другой кампании не тратит
        /// ни одного запроса.</summary>
        private static Boolean IsFriendsCampaign(QuestCampaign campaign)
        {
            // Only a campaign whose Id is exactly "q_friends" counts, so tabs of other campaigns
            // never start referral requests.
            return campaign != null
                && String.Equals(campaign.Id, "q_friends", StringComparison.Ordinal);
        }

        private void MaybeFetchReferral(QuestCampaign campaign)
        {
            // Nothing is requested in demo mode, without a live quest form, or for another
            // campaign.
            if (_demo || _questForm == null || _questForm.IsDisposed || !IsFriendsCampaign(campaign))
            {
                return;
            }
            // One automatic request per opened form: _referralAskedForm remembers the form that
            // already asked, and a newly opened tab asks again.
            if (ReferenceEquals(_referralAskedForm, _questForm))
            {
                return;
            }
            _referralAskedForm = _questForm;
            RequestReferral("вкладка", false);
        }

        /// <summary>
        /// Спрашивает состояние приглашений текущего аккаунта; одновременно
        /// идёт не больше одного запроса.
        /// </summary>
        /// <param name="force">true — явный запрос;
        /// false — вкладка: после удачного ответа не чаще раза в 30 с.</param>
        private void RequestReferral(String source, Boolean force)
        {
            if (_demo)
            {
                return;
            }
            String token = CachedToken();
            // Data of another account is dropped first, so the pushes below never show it.
            ForgetReferralIfOtherAccount(token);
            // Without a session, or while a request is running, the form is only refreshed with
            // the current state.
            if (String.IsNullOrEmpty(token) || _referralFetching)
            {
                PushReferral();
                return;
            }
            // An unforced request within 30 seconds of the last success reuses the cached data, by
            // the same tick arithmetic as QueueQuestFetch.
            if (!force && _referralData != null && _referralHaveOkTick)
            {
                Int32 ago = unchecked(Environment.TickCount - _referralOkTick);
                if (ago >= 0 && ago < 30000)
                {
                    PushReferral();
                    return;
                }
            }
            // The fetching flag is set before the push so the form can show loading at once.
            _referralFetching = true;
            PushReferral();
            Int32 accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ReferralState state = null;
                String why = null;
                Boolean unauthorized = false;
                try
                {
                    // The worker only collects the result or the failure reason. Every field
                    // change happens in the OnUi delegate below.
                    state = _referral.Fetch(token);
                }
                catch (ApiException e)
                {
                    why = e.Code;
                    unauthorized = e.StatusCode == 401;
                }
                catch (Exception e)
                {
                    why = e.GetType().Name;
                }
                OnUi(delegate
                {
                    _referralFetching = false;
                    // An answer for a session that is no longer current is discarded, but the form
                    // is still refreshed because the fetching flag changed.
                    if (!IsAccountSessionCurrent(accountEpoch, token))
                    {
                        PushReferral();
                        return;
                    }
                    if (state != null)
                    {
                        // A success records the owning token and the time, which the 30-second
                        // reuse and PushReferral rely on.
                        _referralData = state;
                        _referralToken = token;
                        _referralLoadFailed = false;
                        _referralOkTick = Environment.TickCount;
                        _referralHaveOkTick = true;
                        AppLog.Write("referral ok invited=" + CountWord(state.Invited)
                                     + " earned=" + CountWord(state.DaysEarned)
                                     + " canBind=" + (state.CanBind ? "1" : "0"));
                    }
                    else
                    {
                        // Only a 401 wipes the cached data. Other failures keep the last good data
                        // and only set the failed flag.
                        if (unauthorized)
                        {
                            // Сервер сказал НЕТ: то, что было под этим токеном, ему
                            // больше не принадлежит, и выводить его нельзя.
                            _referralData = null;
                            _referralToken = null;
                            _referralHaveOkTick = false;
                        }
                        _referralLoadFailed = true;
                        AppLog.Write("referral fail " + (unauthorized ? "401" : why) + " src=" + source);
                    }
                    PushReferral();
                });
            });
        }

        private static String CountWord(Int32? value)
        {
            // A missing count is logged as "-", and numbers use the invariant culture.
            return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "-";
        }

        /// <summary>
        /// Данные приглашений принадлежат одному аккаунту: при смене токена они
        /// забываются.
        /// </summary>
        private void ForgetReferralIfOtherAccount(String token)
        {
            // Any token change drops the cached referral data together with its failure flag and
            // success time.
            if (_referralToken != null && !String.Equals(_referralToken, token, StringComparison.Ordinal))
            {
                _referralData = null;
                _referralToken = null;
                _referralLoadFailed = false;
                _referralHaveOkTick = false;
            }
            // The auto-start marker is also cleared, so OnReferralShared can start the campaign
            // once for a new account.
            if (_referralStartToken != null && !String.Equals(_referralStartToken, token, StringComparison.Ordinal))
            {
                _referralStartToken = null;
            }
        }

        private void PushReferral()
        {
            if (_questForm == null || _questForm.IsDisposed)
            {
                return;
            }
            String token = CachedToken();
            // Data is shown only when the current token equals the token it was fetched with.
            // Otherwise the form gets null along with the flags.
            ReferralState shown = !String.IsNullOrEmpty(token)
                && String.Equals(token, _referralToken, StringComparison.Ordinal)
                    ? _referralData
                    : null;
            _questForm.ApplyReferral(shown, _referralFetching, _referralLoadFailed);
        }

        /// <summary>
        /// Привязка кода приглашения. Без сессии сразу отвечает «недоступно»;
        /// на один аккаунт идёт не больше одного запроса.
        /// </summary>
        private void ClaimReferral(String code)
        {
            // The form is captured now, so DeliverClaimResult can fall back to the form that
            // asked.
            QuestForm form = _questForm;
            String token = CachedToken();
            // Without a session, Unavailable is delivered at once, with sessionCurrent true, so
            // the open tab receives it.
            if (String.IsNullOrEmpty(token))
            {
                AppLog.Write("referral_claim unavailable (нет сессии) src=tab");
                DeliverClaimResult(form, ReferralClaimResult.Unavailable(), true);
                return;
            }
            // A second claim for the same token while one is running is dropped, and no result is
            // delivered for it.
            if (String.Equals(_referralClaimToken, token, StringComparison.Ordinal))
            {
                AppLog.Write("referral_claim skipped: запрос уже идёт src=tab");
                return;
            }
            _referralClaimToken = token;
            Int32 accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                ReferralClaimResult result;
                try
                {
                    result = _referral.Claim(token, code);
                }
                catch (Exception)
                {
                    // Any exception from the claim call becomes Unavailable, so the form always
                    // gets an answer.
                    result = ReferralClaimResult.Unavailable();
                }
                OnUi(delegate
                {
                    // The marker is cleared only if it still belongs to this token, so a claim
                    // started by another account is not unlocked.
                    if (String.Equals(_referralClaimToken, token, StringComparison.Ordinal))
                    {
                        _referralClaimToken = null;
                    }
                    AppLog.Write("referral_claim " + result.LogWord + " src=tab");
                    Boolean sessionCurrent = IsAccountSessionCurrent(accountEpoch, token);
                    DeliverClaimResult(form, result, sessionCurrent);
                    // Referral state is reread, forced, only for the same session and only after
                    // success or a final refusal.
                    if (sessionCurrent)
                    {
                        // Исход привязки меняет состояние приглашений — перечитать его.
                        if (result.IsOk || FriendsTexts.IsFinalRefusal(result))
                        {
                            RequestReferral("привязка", true);
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Результат получает открытая вкладка, если сессия та же, иначе форма,
        /// которая спрашивала.
        /// </summary>
        private void DeliverClaimResult(QuestForm asked, ReferralClaimResult result, Boolean sessionCurrent)
        {
            // For the same session the currently open tab gets the result, even if it was
            // reopened. Otherwise the asking form does. When both are null, nothing happens.
            QuestForm live = sessionCurrent && _questForm != null && !_questForm.IsDisposed
                ? _questForm
                : asked;
            if (live != null)
            {
                live.ApplyClaimResult(result);
            }
        }

        /// <summary>
        /// Ссылкой поделились: кампания друзей стартует сама, один раз на аккаунт
        /// и только если её ещё можно начать.
        /// </summary>
        private void OnReferralShared()
        {
            String token = CachedToken();
            ForgetReferralIfOtherAccount(token);
            QuestSnapshot snapshot = _questSnapshot;
            QuestCampaign campaign = snapshot == null ? null : snapshot.Campaign;
            // Auto-start needs a live session, the friends campaign, and no earlier start for this
            // token.
            if (_demo
                || String.IsNullOrEmpty(token)
                || !IsFriendsCampaign(campaign)
                || String.Equals(_referralStartToken, token, StringComparison.Ordinal))
            {
                return;
            }
            QuestParticipation party = snapshot.Participation;
            // The participation must be Available. Any other state, or missing participation,
            // means the campaign cannot be started.
            if (party == null || party.State != QuestState.Available)
            {
                return;
            }
            // The marker is set before the request and is not cleared on failure, so each token
            // gets one attempt until the token changes.
            _referralStartToken = token;
            String questId = campaign.Id;
            Int32 accountEpoch = CurrentAccountEpoch();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // The start call returns a fresh snapshot. It is applied only if the session
                    // is still the same, and failures are only logged.
                    QuestSnapshot fresh = _quest.Start(token, questId);
                    AppLog.Write("quest_start_auto ok");
                    OnUi(delegate
                    {
                        if (IsAccountSessionCurrent(accountEpoch, token))
                        {
                            ApplyQuestSnapshot(fresh);
                        }
                    });
                }
                catch (QuestApiException qe)
                {
                    AppLog.Write("quest_start_auto " + qe.Status.ToString(CultureInfo.InvariantCulture) + " " + qe.Code);
                }
                catch (ApiException e)
                {
                    AppLog.Write("quest_start_auto " + e.StatusCode.ToString(CultureInfo.InvariantCulture) + " " + e.Code);
                }
                catch (Exception e)
                {
                    AppLog.Write("quest_start_auto failed: " + e.GetType().Name);
                }
            });
        }

        private void ShowQuestLoadFailure(string text)
        {
            // A failure text is shown only in an open quest tab. With no tab it is dropped.
            if (_questForm != null && !_questForm.IsDisposed)
            {
                _questForm.ShowLoadFailure(text);
            }
        }

        private void OpenNotices()
        {
            // The notices section opens only outside demo mode and when navigation allows it.
            if (_demo || !NavEnter("notices"))
            {
                return;
            }
            AttachNotices();
        }
    }
}
