/*
 * Hosts secondary pages ("sections") inside the main window instead of in separate windows. Each
 * opener (OpenAuth, OpenPayment, ShowAccountScreen and the others) first registers its page id
 * with _nav through NavEnter. It then builds a form and hands it to AttachSection, which embeds
 * the form in _sectionPanel, sizes the window to fit it and stores a callback to run when it
 * closes. OnSectionFormClosed runs that callback and, on a Back close, steps _nav back and either
 * reveals a hidden section, rebuilds the page through ReopenSection, or returns to the home layout
 * through CollapseToMain. The form also acts as an application-wide filter that sends mouse-wheel
 * messages to the scroll area under the cursor, and it runs a background check, once per launch,
 * for a startup offer promo.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Sylevik.App.Ui;
using Sylevik.App.Content;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The _wheelFilterAdded flag stops a re-created handle from registering the filter a
            // second time, which would make PreFilterMessage run twice for each message.
            if (!_wheelFilterAdded)
            {
                Application.AddMessageFilter(this);
                _wheelFilterAdded = true;
            }
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            // The filter is removed along with the handle and the flag is cleared, so the next
            // OnHandleCreated adds it again.
            RemoveWheelFilter();
            base.OnHandleDestroyed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // Application keeps its own reference to a registered filter, so disposal removes it
            // as well; RemoveWheelFilter is guarded by the flag, so calling it from both this
            // method and OnHandleDestroyed is harmless.
            if (disposing) RemoveWheelFilter();
            base.Dispose(disposing);
        }

        private void RemoveWheelFilter()
        {
            if (!_wheelFilterAdded) return;
            // The flag is cleared before removal, so a repeated call returns early instead of
            // removing the filter twice.
            _wheelFilterAdded = false;
            Application.RemoveMessageFilter(this);
        }

        // Колесо мыши прокручивает область под курсором, а не ту, что в фокусе.
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            // Returning false lets Windows deliver the message to its normal target, the focused
            // control; returning true swallows it.
            if (m.Msg != WmMouseWheel) return false;
            if (IsDisposed || !IsHandleCreated || !Visible) return false;
            // The wheel is only redirected while focus is inside this form, so wheel messages
            // meant for other windows of the app pass through untouched.
            if (!ContainsFocus) return false;
            var pos = PointToClient(Cursor.Position);
            if (!ClientRectangle.Contains(pos)) return false;
            var host = ScrollHost.HostAt(this, pos);
            if (host == null) return false;
            // The high word of WParam holds the signed wheel delta. The cast to long avoids
            // overflow on 64-bit, and the cast to short restores the sign: for example, 0xFF880000
            // gives 0xFF88, which is -120.
            short delta = (short)((long)m.WParam >> 16);
            // Вложенная область упёрлась в край — прокрутку получает внешняя.
            for (ScrollHost use = host; use != null; use = ScrollHost.NextHostAbove(use))
            {
                // ScrollByWheel returns true when it consumed the delta. If no host up the chain
                // can scroll, the method falls through to false and the message goes to the
                // focused control.
                if (use.ScrollByWheel(delta)) return true;
            }
            return false;
        }

        // Сессия входа в аккаунт: откуда начинать — с входа или с регистрации.
        private void OpenAuth(Action onSignedIn, string signInNotice)
        {
            // The one-shot flag set by OpenAuthRegister is read and cleared before any early
            // return, so it never carries over to a later open.
            bool startOnRegister = _authStartOnRegister;
            _authStartOnRegister = false;
            if (EmailGateInsteadOfSignIn()) return;
            if (_demo || !NavEnter("auth")) return;
            // The token from before the page opens is compared with the form's token after close
            // to detect that a new session was obtained.
            string before = CachedToken();
            // Метка ошибок на момент открытия
            int errorRevision = Volatile.Read(ref _errorCardRevision);
            var form = new AuthForm(_auth, _api, before);
            form.TrialOffer = TrialOfferAvailable();
            form.CurrentAccount = CurrentAccountForAuth();
            form.Referral = _referral;
            form.NewAccountSession = SessionForRegister;
            form.TrialAnswered = OnRegisterTrialAnswer;
            // Нет доступа к e-mail — после закрытия открываем чат поддержки
            bool openSupport = false;
            // The flag is captured by the close callback below, which opens the support chat only
            // when sign-in did not succeed.
            form.SupportRequested += (a, b) => { openSupport = true; form.Close(); };
            if (startOnRegister) form.StartOnRegister();
            // Сессию отозвали — говорим об этом на входе
            if (string.IsNullOrEmpty(signInNotice) && SignedOutByRevoke())
                signInNotice = RevokedSignInText();
            if (!string.IsNullOrEmpty(signInNotice)) form.ShowSignInNotice(signInNotice);
            // The support door appears only when the notice matches this exact text under an
            // ordinal comparison; any caller that wants the door must pass the identical string.
            if (string.Equals(signInNotice,
                    "Вы оплатили подписку на этом компьютере, но не указали почту, поэтому войти нечем. Напишите нам — восстановим доступ.",
                    StringComparison.Ordinal))
                form.ShowSupportDoor();
            PrefillSignInEmail(form);
            AttachSection(form, () =>
            {
                string after = form.ClientToken;
                bool alreadyCurrent = !string.IsNullOrEmpty(after) &&
                    string.Equals(_clientToken, after, StringComparison.Ordinal);
                // A new token is adopted only when it is non-empty, differs from the token before
                // opening and is not already current, so the session hand-off and telemetry
                // rebinding do not run twice for the same token.
                if (!string.IsNullOrEmpty(after) && after != before && !alreadyCurrent)
                {
                    _clientToken = after;
                    HandSessionToPulse(after);
                    // Вошли в новый аккаунт:старому хозяину телеметрии более не быть
                    SuspendTelemetryOwner();
                    QueueAttributionBind(after);
                    // Broadcasts are sealed only when the signed-in account is a different one
                    // from the stored account.
                    if (!SameBroadcastAccount(_account, form.Result)) SealBroadcasts("вход");
                }
                // A non-null Result means the user signed in. The account is stored even when the
                // token did not change.
                bool signedIn = form.Result != null;
                if (signedIn)
                {
                    _account = form.Result;
                    MarkServerSessionActive(after);
                    if (form.SessionFromPassword) ClearSessionNewAccount();
                    BindTelemetryAccount(after, _account);
                    ShowTrialBadge(form.Result, errorRevision);
                }
                _accountEmail = ReadAccountEmail();
                UpdateSignInLink();
                var chat = _chatForm;
                // The chat receives _clientToken, which is still the old token when the sign-in
                // produced the same one.
                if (signedIn && chat != null && !chat.IsDisposed) chat.ApplySignedIn(_clientToken);
                // The continuation runs only after a successful sign-in; the support screen opens
                // only when there was no sign-in and the user asked for support.
                if (signedIn && onSignedIn != null) onSignedIn();
                else if (openSupport) OpenAccountScreen(AccountScreen.Support, false, false);
            });
        }

        // Кнопка «Подключить» у гостя: сначала вход, потом подключение.
        private void OpenAuthThenConnect(string source, bool byHand)
        {
            // Once sign-in succeeds, the connect attempt resumes with the original source and
            // by-hand flag.
            OpenAuth(() => BeginConnect(source, byHand), SignInNotice(true));
        }

        // Сразу на вкладку «Регистрация»
        private void OpenAuthRegister()
        {
            // OpenAuth consumes this flag right away, so only this one open starts on the register
            // tab.
            _authStartOnRegister = true;
            OpenAuth();
        }

        private void HideToTray()
        {
            // In demo mode there is no tray behaviour, so the window closes instead of hiding.
            if (_demo)
            {
                Close();
                return;
            }

            NoteEmailGateHidden();
            Hide();
        }

        private bool NavEnter(string id)
        {
            // The reopen id set by ReopenSection is consumed here. When it matches the requested
            // id and _nav is already on that id, the page is rebuilt without pushing a duplicate
            // navigation entry.
            string reopen = _reopenId;
            _reopenId = null;
            if (reopen != null && string.Equals(reopen, id, StringComparison.Ordinal) &&
                string.Equals(_nav.Current, id, StringComparison.Ordinal)) return true;
            // Обычная страница поверх маршрутов: снимаем маршруты; если под ними
            // та же страница — возвращаемся к ней
            if (SectionNav.CanEmbed(id) && !SectionNav.IsRoute(id) && SectionNav.IsRoute(_nav.Current))
            {
                int dropped = _nav.DropRoutesOnTop();
                if (dropped > 0 && string.Equals(_nav.Current, id, StringComparison.Ordinal))
                {
                    CloseDownTo(id);
                    return false;
                }
            }
            // When _nav refuses the entry, every caller aborts without building a form.
            if (!_nav.Enter(id)) return false;
            // A non-route page replaces the hidden stack of live sections instead of stacking
            // above it.
            if (!SectionNav.IsRoute(id)) CloseLiveStack();
            return true;
        }

        private static TitleBar FindTitleBar(Form form)
        {
            // Only direct children of the form are searched, and the first TitleBar found is
            // returned.
            foreach (Control control in form.Controls)
            {
                var bar = control as TitleBar;
                if (bar != null) return bar;
            }
            return null;
        }

        private void AttachSection(Form form, Action after)
        {
            // Clearing the reopen id here stops a later NavEnter from taking the reopen shortcut
            // for a page that was already attached.
            _reopenId = null;
            // Открыт уже подраздел: поверх маршрута он уходит в стек, иначе
            // открытые подразделы закрываются
            if (_sectionForm != null)
            {
                // On top of a route the current section is kept alive in the stack so Back can
                // reveal it; otherwise it and any stacked sections are closed.
                if (SectionNav.IsRoute(_nav.Current)) PushLiveSection();
                else CloseLiveStack();
            }
            // Кнопки окна у подраздела не свои: их ведёт главная рамка
            TitleBar bar = FindTitleBar(form);
            if (bar != null)
            {
                bar.SectionMode = true;
                bar.ShowBack = false;
                bar.ShowClose = false;
                bar.ShowMinimize = false;
                bar.ShowLogo = false;
                bar.ShowDivider = false;
                bar.BackColor = Brand.Bg;
            }
            // Без хэндла ClientSize ещё в единицах до масштабирования — переводим под DPI окна
            Size desired = form.ClientSize;
            if (!form.IsHandleCreated)
                desired = new Size(Dpi.Scale(this, desired.Width), Dpi.Scale(this, desired.Height));
            // Размеры домашнего режима запоминаем для возврата
            if (!_sectionPanel.Visible)
            {
                _restoreBounds = Bounds;
                _homeClientHeight = ClientSize.Height;
                _homeClientWidth = ClientSize.Width;
            }
            // A Form must stop being top-level before it can be added as a child control of the
            // panel.
            form.TopLevel = false;
            form.FormBorderStyle = FormBorderStyle.None;
            form.Dock = DockStyle.Fill;
            _sectionForm = form;
            _sectionDesired = desired;
            _sectionAfterClose = after;
            _sectionId = _nav.Current;
            form.FormClosed += OnSectionFormClosed;
            _sectionPanel.Controls.Add(form);
            form.BringToFront();
            _content.Visible = false;
            _sectionPanel.Visible = true;
            UpdateBroadcastBar();
            ResizeToSection();
            ShowBackPill();
            SyncSideNavHighlight();
            // Without a handle, size changes during creation would look like the section's own
            // wishes, so the size handler is hooked only on Load.
            if (form.IsHandleCreated)
            {
                form.ClientSizeChanged += OnSectionSizeChanged;
            }
            else
            {
                form.Load += OnSectionLoad;
            }
            // Show runs last, after the layout, title bar and handlers are all in place.
            form.Show();
        }

        private void OnSectionLoad(object sender, EventArgs e)
        {
            var content = sender as Form;
            if (content == null) return;
            // The handler unhooks itself so it runs once per form.
            content.Load -= OnSectionLoad;
            // The form may already have been replaced or closed before it loaded; only the current
            // section gets the size handler.
            if (!ReferenceEquals(content, _sectionForm)) return;
            content.ClientSizeChanged += OnSectionSizeChanged;
        }

        // Окно подстраивается под раздел по ширине и высоте в пределах рабочей области
        private void ResizeToSection()
        {
            Rectangle work = EffectiveWorkArea();
            int navWidth = SideNavWidthNow();
            // The 8-pixel margin subtracted here matches the margin given to WindowFit.Fit below,
            // so the side-nav decision uses the same space the window can really take.
            bool showNav = SideNavPolicy.ShowsBesideSection(work.Width - 8 - Padding.Horizontal,
                _sectionDesired.Width, navWidth);
            SetSideNavShown(showNav);
            // Worked example: a desired size of 500x400, horizontal padding 20, a visible side nav
            // of 180, a title bar of 32 and vertical padding 10 give 700x442, before SectionFit
            // and the width floor adjust it.
            var want = new Size(
                _sectionDesired.Width + Padding.Horizontal + (showNav ? navWidth : 0),
                _titleBar.Height + _sectionDesired.Height + Padding.Vertical);
            want.Height = SectionFit.WindowHeight(want.Height, _homeClientHeight);
            // Подраздел не уже домашнего режима
            if (_homeClientWidth > 0 && want.Width < _homeClientWidth) want.Width = _homeClientWidth;
            // While this flag is set, OnSectionSizeChanged ignores the size changes caused here,
            // which prevents a resize feedback loop; finally clears it even if layout throws.
            _sectionLayoutBusy = true;
            try
            {
                ClientSize = WindowFit.Fit(want, work, 8);
                Location = WindowFit.ClampLocation(Location, Size, work);
                // The location is remembered so CollapseToMain can tell whether the user moved the
                // window while the section was open.
                _sectionAnchor = Location;
                CenterSectionPanel();
                FitSectionForm();
            }
            finally { _sectionLayoutBusy = false; }
        }

        // Раздел по центру панели: не на всю ширину, а по своему размеру
        private void CenterSectionPanel()
        {
            if (_sectionPanel == null || _sectionDesired.Width <= 0) return;
            // Example: a 700-wide panel and a 500-wide section give extra 200 and padding 100/100;
            // extra 201 gives 100/101. With extra of 1 or less, or negative, both sides get 0.
            int extra = _sectionPanel.Width - _sectionDesired.Width;
            int inset = extra > 1 ? extra / 2 : 0;
            // Padding is only reassigned when it changes, because each assignment triggers a
            // relayout of the panel.
            if (_sectionPanel.Padding.Left != inset ||
                _sectionPanel.Padding.Right != Math.Max(0, extra - inset))
                _sectionPanel.Padding = new Padding(inset, 0, Math.Max(0, extra - inset), 0);
        }

        private void FitSectionForm()
        {
            SectionFit.Apply(_sectionPanel, _sectionForm);
        }

        private void OnSectionSizeChanged(object sender, EventArgs e)
        {
            // The sender check ignores events from a form that is no longer the current section.
            if (_sectionLayoutBusy || _sectionForm == null || sender != _sectionForm) return;
            // Размер, навязанный докингом панели, за желание раздела не считаем
            if (WindowFit.IsDockEcho(_sectionForm.ClientSize, _sectionPanel.DisplayRectangle.Size)) return;
            // A size the section set for itself becomes the new desired size, and the window is
            // refitted to it.
            _sectionDesired = _sectionForm.ClientSize;
            ResizeToSection();
        }

        private void OnSectionFormClosed(object sender, FormClosedEventArgs e)
        {
            var closed = sender as Form;
            if (closed == null) return;
            // All three handlers are unhooked, so a closed form cannot trigger layout or load
            // logic again.
            closed.FormClosed -= OnSectionFormClosed;
            closed.ClientSizeChanged -= OnSectionSizeChanged;
            closed.Load -= OnSectionLoad;
            // A non-current form, such as a hidden stacked section, is only disposed: its callback
            // and the navigation steps are skipped.
            if (!ReferenceEquals(closed, _sectionForm))
            {
                // Закрылся не текущий подраздел: просто освобождаем
                closed.Dispose();
                return;
            }
            // The field is cleared before the callback runs, so the callback can attach a new
            // section, and the check further down can see whether it did.
            _sectionForm = null;
            Action after = _sectionAfterClose;
            _sectionAfterClose = null;
            _sectionPanel.Controls.Remove(closed);
            // Only a Back close moves _nav. Any other close just runs the callback and stays on
            // the current navigation entry.
            if (_sectionCloseIsBack)
            {
                string previous = _nav.Back();
                if (previous == null)
                {
                    // Лестница кончилась: закрываем скрытые подразделы,
                    // потом домашний режим
                    CloseHiddenSections();
                    // When nothing is left to go back to, hidden sections are closed before the
                    // window collapses, so none remain attached to the panel.
                    CollapseToMain();
                }
                // Если обработчик закрытия сам открыл раздел, предыдущий не переоткрываем
                if (after != null) after();
                closed.Dispose();
                // The previous page is first revealed from the hidden stack. It is rebuilt through
                // ReopenSection only when it was not stacked and the callback did not open a
                // section itself.
                if (previous != null && _sectionForm == null && !RevealHiddenSection(previous))
                    ReopenSection(previous);
            }
            else
            {
                if (after != null) after();
                closed.Dispose();
            }
        }

        // Возврат в домашний режим: окно возвращается к прежним размерам; если его
        // двигали, остаётся на новом месте
        private void CollapseToMain()
        {
            _sectionPanel.Visible = false;
            HideBackPill();
            SetSideNavShown(true);
            _content.Visible = true;
            Rectangle restore = _restoreBounds;
            if (restore.Width > 0)
            {
                // If the window was moved while the section was open, it stays where the user put
                // it and only takes back the old size.
                if (Location != _sectionAnchor) restore.Location = Location;
                Rectangle work = EffectiveWorkArea();
                // The restored bounds are refitted to the current work area, which may have
                // changed while the section was open.
                restore.Size = WindowFit.Fit(restore.Size, work, 8);
                restore.Location = WindowFit.ClampLocation(restore.Location, restore.Size, work);
                _sectionLayoutBusy = true;
                // The busy flag keeps the bounds change from being read as a section size change.
                try { Bounds = restore; } finally { _sectionLayoutBusy = false; }
            }
            CenterStage();
            UpdateModeLine();
            SyncSideNavHighlight();
            UpdateBroadcastBar();
            MaybePromptBroadcast();
        }

        // Переоткрывает раздел, на который вернулись кнопкой «Назад».
        private void ReopenSection(string id)
        {
            // Setting the reopen id lets NavEnter in the opener recognise that the page is being
            // reopened, so no duplicate entry is pushed.
            _reopenId = id;
            switch (id)
            {
                case "plans":
                    // The plans mode is rebuilt from the navigation state that OpenPayment stored
                    // as the mode's name.
                    _plansOpenMode = PlansModeOnReturn(PlansModeFromState(_nav.CurrentState));
                    OpenAccountScreen(AccountScreen.Plans);
                    break;
                case "profile":
                    OpenAccountScreen(AccountScreen.Profile);
                    break;
                case "devices":
                    OpenAccountScreen(AccountScreen.Devices);
                    break;
                case "payments":
                    OpenAccountScreen(AccountScreen.Payments);
                    break;
                case "billing":
                    OpenAccountScreen(AccountScreen.Billing);
                    break;
                case "quest":
                    AttachQuest();
                    break;
                case "auth":
                    OpenAuth();
                    break;
                case "legal":
                    AttachLegal(_legalKind);
                    break;
                case "notices":
                    AttachNotices();
                    break;
                case "add_device":
                    AttachAddDevice();
                    break;
                case "phone":
                    AttachPhone();
                    break;
                case "tv":
                    AttachInstallPart(InstallPartForm.Part.Tv);
                    break;
                case "pc":
                    AttachInstallPart(InstallPartForm.Part.SecondPc);
                    break;
                case "mac":
                    AttachInstallPart(InstallPartForm.Part.Mac);
                    break;
                case "support":
                    AttachChat();
                    break;
                case "logs":
                    AttachLogs();
                    break;
                case "settings":
                    AttachSettings();
                    break;
                case "bypass":
                    AttachBypass();
                    break;
                case "tg":
                    AttachTelegram();
                    break;
                case "device2":
                // Both ids open the same server document page and are told apart by the id passed
                // to it.
                case "site":
                    AttachServerDoc(id);
                    break;
                case "location":
                    AttachLocationPicker();
                    break;
                default:
                    // An unknown id cannot be rebuilt, so navigation is reset and the window
                    // returns home.
                    AppLog.Write("nav_reopen_failed id=" + (id ?? "-"));
                    _reopenId = null;
                    _nav.Reset();
                    CollapseToMain();
                    return;
            }
            // Страница так и не открылась — сбрасываем навигацию домой
            if (_sectionForm == null && !_screenBusy && string.Equals(_reopenId, id, StringComparison.Ordinal))
            {
                AppLog.Write("nav_reopen_failed id=" + id);
                _reopenId = null;
                _nav.Reset();
                CollapseToMain();
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Esc в открытом подразделе работает как «Назад»
            if (e.KeyCode == Keys.Escape && _sectionForm != null)
            {
                // Suppressing the key press keeps Esc from also reaching the embedded section's
                // controls.
                e.SuppressKeyPress = true;
                PerformSectionBack();
            }
        }
        private void OpenAccountScreen(AccountScreen screen, bool openAutoRenew = false,
            bool fromMenu = false)
        {
            // While a token fetch is running, further requests are dropped instead of queued.
            if (_demo || _screenBusy) return;
            // «Поддержка» — это чат
            if (screen == AccountScreen.Support) { OpenChat(); return; }
            if (!HasDeviceId)
            {
                // The device id is resolved first, and then the same call is retried with the same
                // arguments.
                ResolveDeviceIdAsync(() => OpenAccountScreen(screen, openAutoRenew, fromMenu));
                return;
            }
            // Тарифы открываются и без токена
            if (screen == AccountScreen.Plans)
            {
                OpenPayment(CachedToken());
                return;
            }
            string cached = CachedToken();
            if (!string.IsNullOrEmpty(cached))
            {
                ShowAccountScreen(screen, cached, openAutoRenew);
                return;
            }
            // Токена в кэше нет (офлайн или слетел): подтягиваем тихой ручкой; выбор экрана
            // запоминаем — по возвращению покажем его, а не дефолтный «Профиль»
            _screenBusy = true;
            SetNavigationEnabled(false);
            Cursor = Cursors.AppStarting;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                string acquired = null;
                string error = null;
                bool authRequired = false;
                try
                {
                    // Getting the token runs on a pool thread so the UI stays responsive; its
                    // failures are turned into flags that are read on the UI thread.
                    acquired = EnsureClientToken();
                }
                catch (ApiException ex)
                {
                    AppLog.Write("account_token_fail " + ex.Code + ": " + ex.Message);
                    // Сервер требует вход — открываем вход вместо ошибки
                    authRequired = string.Equals(ex.Code, AuthRequiredCode, StringComparison.Ordinal);
                    error = DescribeApiError(ex);
                }
                catch (Exception ex)
                {
                    AppLog.Write("account_token_fail " + ex.GetType().Name + ": " + ex.Message);
                    error = NetworkErrorText();
                }
                OnUi(delegate
                {
                    // The busy state is restored before branching, so every outcome, including the
                    // sign-in redirect, re-enables navigation.
                    _screenBusy = false;
                    SetNavigationEnabled(true);
                    Cursor = Cursors.Default;
                    if (authRequired)
                    {
                        // After sign-in the same screen is requested again; fromMenu is not passed
                        // along and falls back to false.
                        OpenAuth(() => OpenAccountScreen(screen, openAutoRenew), SignInNotice(false));
                        return;
                    }
                    if (error != null)
                    {
                        // When ReopenFailed returns true, the error notice is not shown.
                        if (ReopenFailed()) return;
                        ShowNotice(LineIcons.Glyph.CloudOff, GlyphTone.Warn,
                            "Не удалось открыть раздел", error);
                        return;
                    }
                    ShowAccountScreen(screen, acquired, openAutoRenew);
                });
            });
        }

        private void ShowAccountScreen(AccountScreen screen, string token, bool openAutoRenew)
        {
            switch (screen)
            {
                case AccountScreen.Plans:
                    OpenPayment(token);
                    break;
                case AccountScreen.Support:
                    OpenChat();
                    break;
                case AccountScreen.Devices:
                    AttachDevices(token);
                    break;
                case AccountScreen.Payments:
                    AttachPaymentsHistory(token);
                    break;
                case AccountScreen.Billing:
                    AttachBilling(token);
                    break;
                // Profile and any screen without its own case land here.
                default:
                    if (!NavEnter("profile")) return;
                    // Выход выполняем после закрытия страницы
                    bool signOut = false;
                    var profile = new ProfileForm(_api, _billing, token);
                    profile.TrialOffer = TrialOfferAvailable();
                    profile.RenewRequested += (a, b) => OpenPlans(PlansModeForRenew(_account));
                    profile.BindEmailRequested += (a, b) => OpenAuth();
                    profile.RegisterRequested += (a, b) => OpenAuthRegister();
                    profile.AddDeviceRequested += (a, b) => OpenAddDevice();
                    profile.DevicesRequested += (a, b) => AttachDevices(token);
                    profile.PaymentsRequested += (a, b) => AttachPaymentsHistory(token);
                    profile.BillingRequested += (a, b) => AttachBilling(token);
                    profile.SignOutRequested += (a, b) =>
                    {
                        // Only a dialog result of 1 signs out and closes the page; any other
                        // answer leaves the profile open.
                        if (AskNotice(new NoticeDialog(
                                LineIcons.Glyph.CircleUser, GlyphTone.Warn,
                                "Выйти из аккаунта?",
                                "Выход только на этом компьютере. Текущее VPN-соединение будет отключено.",
                                "Остаться", false, false,
                                "Выйти")) == 1)
                        {
                            signOut = true;
                            profile.Close();
                        }
                    };
                    AttachSection(profile, () =>
                    {
                        if (signOut) { SignOutAccount(); return; }
                        // Подпись с почтой обновляется сразу,
                        // сверка с сервером идет следом
                        _accountEmail = ReadAccountEmail();
                        UpdateSignInLink();
                        RefreshAccountAsync();
                    });
                    // Сразу открыть автопродление поверх профиля
                    if (openAutoRenew) AttachBilling(token);
                    break;
            }
        }

        // Тарифы и оплата — подраздел. Код тарифа, выбранный до перехода ко входу,
        // возвращается в него после входа.
        private void OpenPayment(string token)
        {
            // The requested mode is consumed once, so a later plain open of the plans page starts
            // in the default mode.
            PlansMode mode = _plansOpenMode;
            _plansOpenMode = PlansMode.Default;
            if (!NavEnter("plans")) return;
            // The mode is stored in the navigation state so ReopenSection can restore the same
            // view on Back.
            _nav.SetCurrentState(mode.ToString());
            SafeMarkPlansViewed();
            QueueAttributionAppEvent("plans_viewed");   // триггер «посмотрел тарифы, не купил»
            // Upgrade maps to "topup", Renew to "renew", and every other mode to "plans".
            NoteFunnelPriceShown(mode == PlansMode.Upgrade ? "topup"
                : (mode == PlansMode.Renew ? "renew" : "plans")); // откуда смотрели прайс
            var pageColumn = SectionFit.ColumnFor(this);
            SectionFit.PrepareColumn(pageColumn);
            // The form receives EnsureClientToken as a delegate, so it can obtain a token itself
            // when it was opened without one.
            var form = new PaymentForm(_api, _billing, _auth, token, EnsureClientToken);
            form.SessionForEmail = SessionForPaymentEmail;
            form.EmailDeferred = NoteEmailDeferred;
            form.SupportRequested += (a, b) => OpenAccountScreen(AccountScreen.Support, false, false);
            form.CountryNames = CatalogCountryNames();
            form.TelegramVisible = _tgTab;
            form.SectionRequested += (sender, request) => OpenSectionRequest(request, token);
            form.Track = QueueAttributionAppEvent;   // этапы воронки
            form.TrackOffer = TrackOfferEvent;       // события акции
            form.Content = _contentStore;
            // Тариф, выбранный до входа
            if (!string.IsNullOrEmpty(_paymentReturnCode))
            {
                form.SelectedCode = _paymentReturnCode;
                _paymentReturnCode = null;
            }
            bool openAuth = false;
            form.PasswordHelpRequested += (a, b) => { openAuth = true; };
            bool openLogin = false;
            string returnCode = null;
            // The plan chosen at the moment of the login request is kept so it can be selected
            // again after sign-in.
            form.LoginRequested += (a, b) => { openLogin = true; returnCode = form.SelectedCode; };
            form.WasTrial = TrialNoticeWasTrial();
            form.Paywall = _paywallBlocked;
            form.TrialOffer = TrialOfferAvailable();
            form.SignInRequired = IsSignedOutBarrierUp();
            form.PendingPayment = PendingPaymentFor(token);
            form.InitialAccount = _account;
            ApplyPlansPreferFamily(form);
            form.EmailGateDone += (a, b) => OnEmailGateDone();
            if (mode == PlansMode.Renew) form.OpenRenew();
            else if (mode == PlansMode.Upgrade) form.OpenUpgrade();
            else if (mode == PlansMode.EmailGate) ApplyEmailGateMode(form);
            form.ConnectRequested += (a, b) =>
            {
                // Сначала домой, затем подключение
                GoHome();
                // Connecting starts only from the disconnected or error state; an active or
                // pending connection is left alone.
                if (_state == ConnectionState.Disconnected || _state == ConnectionState.Error)
                    ConnectByHand();
            };
            form.VpnOff = () => _state == ConnectionState.Disconnected || _state == ConnectionState.Error;
            form.PhoneRequested += (a, b) => OpenPhone();
            form.DevicesRequested += (a, b) => OpenAccountScreen(AccountScreen.Devices);
            form.PaymentSucceeded += (a, b) => OnScreenPaymentSucceeded();
            // These fields mark the plans page as open for the rest of the form; the callback
            // clears them only if this form is still the registered one.
            _paymentForm = form;
            _billingScreenOpen = true;
            KickHeartbeatWait();        // тарифы открыл? проверить состояние сразу
            PushShowcaseOffer();
            AttachSection(form, () =>
            {
                if (_paymentForm == form) { _paymentForm = null; _billingScreenOpen = false; }
                NoteOutstandingPayment(form);
                // The pending payment is stored under the form's own token when it got one,
                // otherwise under the token it was opened with.
                KeepPendingPayment(form.PendingPayment, string.IsNullOrEmpty(form.ClientToken) ? token : form.ClientToken);
                // Сессия сменилась на странице (вход или смена почты): берём новый токен
                string after = form.ClientToken;
                // A session that changed on the page, by sign-in or an email change, replaces the
                // current token and goes through the same hand-off as OpenAuth.
                if (!string.IsNullOrEmpty(after) && after != token)
                {
                    _clientToken = after;
                    HandSessionToPulse(after);
                    SuspendTelemetryOwner();
                    QueueAttributionBind(after);
                MarkServerSessionActive(after);
                RefreshAccountAsync();
                }
                if (form.SessionFromPassword) ClearSessionNewAccount();
                // После оплаты сверяем аккаунт
                if (form.Paid) RefreshAccountAfterPaymentAsync();
                _accountEmail = ReadAccountEmail();
                UpdateSignInLink();
                RaiseEmailGate(EmailGateReasonRefresh, false, null);
                // A login request wins over a password-help request. After a successful sign-in,
                // the saved plan code is set and the plans page reopens with it selected.
                if (openLogin) OpenAuth(() => { _paymentReturnCode = returnCode; OpenAccountScreen(AccountScreen.Plans); });
                else if (openAuth) OpenAuth();
            });
        }

        // Промо акции на старте проверяем один раз за запуск, в фоне.
        private void MaybeShowOfferPromoAsync()
        {
            if (_demo) return;
            // CompareExchange flips the flag from 0 to 1 atomically, so only the first caller, on
            // any thread, queues the worker.
            if (Interlocked.CompareExchange(ref _offerPromoChecked, 1, 0) != 0) return;
            ThreadPool.QueueUserWorkItem(_ => OfferPromoWorker());
        }

        private void WaitForNonZeroSubRev(int timeoutMs, Func<bool> cancelled)
        {
            WaitForNonZeroSubRev(timeoutMs, cancelled, "subrev0");
        }

        // Ждём, пока панель выпустит подписку (номер ревизии не ноль); пока ждём — опрашиваем ключи.
        private void WaitForNonZeroSubRev(int timeoutMs, Func<bool> cancelled, string keyPollReason)
        {
            // The pulse client is copied to a local, so every lambda below uses the same instance
            // even if the field changes during the wait.
            HeartbeatClient pulse = _pulse;
            if (_demo || pulse == null) return;
            var wait = new SubscriptionRevisionWait
            {
                SubRev = () => pulse.SubRev,
                Cancelled = cancelled,
                Waiting = () =>
                {
                    AppLog.Write("subscription: subRev=0 — подписка ещё не выпущена панелью, жду номер");
                    pulse.StartKeyPoll(keyPollReason);
                    if (SubActivation.IsOpen(Environment.TickCount)) SetStatusHint(StageActivatingText);
                }
            };
            // A timeout is only logged; the caller goes on as if the revision had arrived.
            if (wait.Run(timeoutMs) == SubscriptionRevisionWaitOutcome.TimedOut)
                AppLog.Write("subscription: номер не дождались за " + timeoutMs + " мс — пробую как есть");
        }

        private bool WaitForDeviceId(int timeoutMs)
        {
            if (_demo) return true;
            // The wait polls in SleepSliceMs steps and blocks the calling thread, so it belongs on
            // a background thread. Subtracting TickCount values stays correct when the counter
            // wraps around.
            int started = Environment.TickCount;
            while (!HasDeviceId)
            {
                if (Environment.TickCount - started >= timeoutMs) return false;
                Thread.Sleep(SleepSliceMs);
            }
            return true;
        }

        // Промо акции на старте: только когда устройство известно, акция есть и политика
        // разрешает показ. В любом исходе отпускаем отложенную рассылку.
        private void OfferPromoWorker()
        {
            try
            {
                // Waits up to 30000 ms for the device id; without it the promo is skipped.
                if (!WaitForDeviceId(30000))
                {
                    AppLog.Write("offer: промо не показываю — HWID не готов");
                    return;
                }
                string token = CachedToken();
                bool signedIn = !string.IsNullOrEmpty(token);
                OfferPolicy policy;
                OfferInfo offer;
                if (signedIn)
                {
                    if (IsSignedOutBarrierUp())
                    {
                        AppLog.Write("offer: промо не показываю — выход из аккаунта");
                        return;
                    }
                    // The request time is taken before the call and handed to RememberLiveOffer
                    // along with the response.
                    DateTime requestedAt = DateTime.UtcNow;
                    OfferResponse response = _billing.GetOfferResponse(token);
                    RememberLiveOffer(response, requestedAt);
                    // Without a policy from the server, the default policy applies.
                    policy = response.Policy ?? OfferPolicy.Defaults();
                    offer = response.Offer;
                }
                else
                {
                    // A guest has no token, so the public endpoint is queried with the device id,
                    // an install id and the current ETag.
                    PublicOfferResponse response = _billing.GetPublicOfferResponse(
                        _deviceId, SafeOfferInstallId(), CurrentPublicOfferETag());
                    RememberPublicOffer(response);
                    if (response.Status == PublicOfferStatus.Failed)
                    {
                        AppLog.Write("offer: промо не показываю — публичная ручка не ответила (" + response.Error + ")");
                        return;
                    }
                    // In the guest path, policy and offer come from the stored state after
                    // RememberPublicOffer has taken in the response.
                    policy = CurrentOfferPolicy();
                    offer = CurrentLiveOffer();
                }
                if (offer == null)
                {
                    AppLog.Write("offer: промо не показываю — сервер акции не дал (политика "
                        + (policy.FromServer ? "сервера" : "по умолчанию") + (signedIn ? "" : ", гость") + ")");
                    return;
                }
                bool plansViewed = SafePlansViewed();
                bool expired = false;
                // The account check against the server is made only when the policy requires an
                // ended subscription and the user is signed in; a failed check skips the promo.
                if (policy.RequireExpiredSubscription && signedIn)
                {
                    MeRefresh me = _api.TryGetMe(token);
                    if (me.Kind != MeRefreshKind.Ok || me.Account == null)
                    {
                        AppLog.Write("offer: промо не показываю — /me не ответил (" + me.Kind + ")");
                        return;
                    }
                    expired = ExpiredSubscriptionPolicy.IsEnded(me.Account.Status);
                }
                bool subscriptionEnded = OfferPromoPolicy.SubscriptionEndedFor(signedIn, expired);
                string marks = SafeOfferMarks();
                bool outstanding = HasOutstandingPayment;
                if (!OfferPromoPolicy.ShouldShow(subscriptionEnded, plansViewed, offer, outstanding, marks,
                        DateTime.UtcNow, policy))
                {
                    AppLog.Write("offer: промо не показываю — "
                        + PromoSkipReason(offer, policy, subscriptionEnded, plansViewed, outstanding, marks)
                        + " (кампания " + offer.CampaignId + ", режим " + policy.ScreenMode
                        + ", показов " + OfferPromoPolicy.ShowCount(marks, offer.CampaignId)
                        + ", политика " + (policy.FromServer ? "сервера" : "по умолчанию") + ")");
                    return;
                }
                // A pending broadcast can hold the startup offer, in which case the promo is not
                // shown now.
                if (StartupOfferHeldByBroadcast(offer.CampaignId)) return;
                AppLog.Write("offer: показываю промо (кампания " + offer.CampaignId + ", режим " + policy.ScreenMode + ")");
                _startupOfferShown = true;
                OnUi(delegate { ShowOfferPromo(offer); });
            }
            catch (Exception ex)
            {
                AppLog.Write("offer_check_fail " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Every exit, whether shown, skipped, returned early or failed, marks the startup
                // offer as settled and lets MaybePromptBroadcast run on the UI thread, so a
                // deferred broadcast is never left waiting.
                _startupOfferSettled = true;
                OnUi(delegate { MaybePromptBroadcast(); });
            }
        }
    }
}
