/*
 * Creates a new account under a sign-in barrier, drives the session-limit prompt for ended
 * sessions, manages the stack of embedded section forms and its back pill, shows preview-only
 * dialogs, and runs the sidebar promo feed. Section forms form a stack: one live form sits in
 * _sectionForm, and earlier ones are kept hidden in _hiddenSections. Going back to a section
 * either reveals the top hidden form or reopens the section from scratch. Ended sessions are
 * parked in _pendingEndedSessions and shown only once the window is on screen with no dialog open.
 * The promo cache is read on a pool thread and applied on the UI thread, after which timers keep
 * the feed fresh.
 */
namespace Sylevik.App
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Drawing;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows.Forms;
    using Sylevik.App.Ui;
    using Sylevik.Core;
    using Timer = System.Windows.Forms.Timer;

    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Sends a trial request with the new-account flag and commits the issued token. It
        /// proceeds only while a sign-in barrier is up, no token is cached and the account epoch
        /// captured on entry still matches. It returns the new token; every refusal or failure
        /// surfaces as an ApiException. The whole body runs inside _tokenLock, and the commit
        /// itself runs inside _accountSessionLock.
        /// </summary>
        private string CreateNewAccount(NewAccountStep step)
        {
            // The wire name of the step is used only in log lines.
            string name = NewAccountPolicy.StepWire(step);
            // The epoch is captured before taking _tokenLock and compared again before the request
            // and at commit. An account change at any point in between therefore aborts with
            // new_account_not_committed instead of storing the new token.
            int epoch = CurrentAccountEpoch();
            lock (_tokenLock)
            {
                SignInBarrier barrier = CurrentSignInBarrier();
                // Both conditions refuse with the same code: no barrier at all, or a token already
                // held in the cache.
                if (barrier == SignInBarrier.None || !string.IsNullOrEmpty(CachedToken()))
                {
                    AppLog.Write("new account: refused (" + name + ") — no sign-in barrier");
                    throw new ApiException(0, "new_account_no_barrier", "new account without a sign-in barrier", 0, -1, null, null);
                }
                // This check runs before any network call, so an epoch that has already moved
                // costs no request.
                if (!IsAccountEpochCurrent(epoch))
                {
                    AppLog.Write("new account: failed (" + name + ") — not committed");
                    throw NewAccountNotCommitted();
                }
                // The timestamp recorded when an earlier request ended without a clear answer
                // feeds this policy. While the policy still holds, the request is refused rather
                // than sent again.
                TimeSpan? unknown = SinceUnknownOutcome();
                if (NewAccountPolicy.HoldsAfterUnknownOutcome(unknown))
                {
                    AppLog.Write(NewAccountPolicy.HeldLine(step, unknown.Value));
                    throw new ApiException(0, "new_account_outcome_unknown", "new account held after a call without answer", 0, -1, null, null);
                }
                AppLog.Write("new account: requested (" + name + ") — /trial newAccount:true, barrier " + NewAccountPolicy.Wire(barrier));
                // This snapshot is taken before the request, using Volatile.Read because the
                // counter may be written elsewhere, and it is handed to ShowTrialBadge after the
                // commit.
                int errorCardRevisionBefore = Volatile.Read(ref _errorCardRevision);
                AccountState state;
                try
                {
                    // The network call runs while _tokenLock is held, so any other code waiting on
                    // that lock blocks until the call returns or throws.
                    state = _api.RequestTrial(Environment.MachineName, AppSettings.OsDescription, "1.4.132", true);
                }
                catch (Exception ex)
                {
                    AppLog.Write(NewAccountPolicy.OutcomeLine(step, ex));
                    // A failure that the policy calls ambiguous stamps _newAccountUnknownAt. That
                    // stamp is what SinceUnknownOutcome later reports, and it arms the hold
                    // checked above.
                    if (NewAccountPolicy.LeftOutcomeUnknown(ex))
                    {
                        lock (_accountSessionLock)
                        {
                            _newAccountUnknownAt = Stopwatch.GetTimestamp();
                        }
                        AppLog.Write(NewAccountPolicy.AmbiguousLine(step, ex));
                    }
                    // The policy may swap the exception for one suited to the form. A different
                    // instance is thrown as is; otherwise the bare throw rethrows the original
                    // with its stack trace intact.
                    ApiException shown = NewAccountPolicy.ForForm(ex);
                    if (shown != null && !ReferenceEquals(shown, ex))
                    {
                        throw shown;
                    }
                    throw;
                }
                // A null state and an empty ClientToken are both treated as bad_response.
                string issuedToken = state == null ? null : state.ClientToken;
                if (string.IsNullOrEmpty(issuedToken))
                {
                    AppLog.Write("new account: failed (" + name + ") — no client token");
                    throw new ApiException(0, "bad_response", "new account without clientToken", 0, -1, null, null);
                }
                NewAccountPolicy.ForgetMachineTrialWord(state);
                // The epoch and the sign-out flag are checked again under the session lock because
                // the request may have run for a while. If either changed, nothing is stored and
                // the issued token is dropped.
                lock (_accountSessionLock)
                {
                    if (_accountSignOutInProgress || epoch != _accountEpoch)
                    {
                        AppLog.Write("new account: failed (" + name + ") — not committed");
                        throw NewAccountNotCommitted();
                    }
                    _account = state;
                    SaveAccountSnapshot(state);
                    // A failed token save is only logged. The in-memory session is still set up
                    // with _clientToken, the telemetry binding and the pulse.
                    try { _tokenStore.Save(issuedToken); }
                    catch (Exception ex) { AppLog.Write("new account: token save failed " + ex.GetType().Name); }
                    _clientToken = issuedToken;
                    MarkServerSessionActive(issuedToken);
                    MarkSessionNewAccountLocked();
                    BindTelemetryAccount(issuedToken, state);
                    // The pulse may not exist; when it does, it is given the new token before it
                    // is started.
                    if (_pulse != null)
                    {
                        _pulse.SetClientToken(issuedToken);
                        _pulse.Start();
                    }
                }
                // The stored account email is cleared here and the in-memory copy is cleared on
                // the UI thread, where the sign-in link is also redrawn. A failure to clear
                // settings is only logged.
                try { AppSettings.AccountEmail = null; }
                catch (Exception ex) { AppLog.Write("new account: email cleanup failed " + ex.GetType().Name); }
                OnUi(delegate
                {
                    _accountEmail = null;
                    UpdateSignInLink();
                });
                QueueAttributionBind(issuedToken);
                QueueOfferClaim(issuedToken);
                ShowTrialBadge(state, errorCardRevisionBefore);
                AppLog.Write("new account: ok (" + name + ") — client " + (string.IsNullOrEmpty(state.AccountId) ? "?" : state.AccountId));
                // Any sessions the server reports as ended are parked for the session-limit prompt
                // before the token is returned.
                NoteEndedSessions(state.EndedSessions);
                return issuedToken;
            }
        }
        
        /// <summary>
        /// Shared by both epoch checks so that either abort produces the same error code.
        /// </summary>
        private static ApiException NewAccountNotCommitted()
        {
            return new ApiException(0, "new_account_not_committed", "account session changed", 0, -1, null, null);
        }
        
        /// <summary>
        /// Decides which choices the session-limit prompt offers. Devices depends only on having an
        /// identity and a session. Family needs all of the following: not demo, a device-limit
        /// reason, plans not already on screen, an account whose plan is not "family", and a
        /// "family" plan in the cached plan list. A missing cache or a failed read leaves it false.
        /// </summary>
        internal void SessionLimitOptions(EndedSessions ended, AccountState signedIn, out bool offerDevices, out bool offerFamily)
        {
            bool hasIdentity = signedIn != null || !string.IsNullOrEmpty(_accountEmail);
            // An explicitly passed signed-in state decides the session from its own token, and
            // never in demo. Without one, HasSession() decides.
            bool hasSession = signedIn != null ? (!_demo && !string.IsNullOrEmpty(signedIn.ClientToken)) : HasSession();
            offerDevices = AccountDevicesGate.SectionAvailable(hasIdentity, hasSession);
            offerFamily = false;
            if (_demo || !EndedSessionsPolicy.IsDeviceLimit(ended))
            {
                return;
            }
            if (PlansOnScreen())
            {
                return;
            }
            // A state passed by the caller takes precedence over the stored _account.
            AccountState state = signedIn ?? _account;
            if (state != null && string.Equals(state.PlanCode, "family", StringComparison.Ordinal))
            {
                return;
            }
            try
            {
                List<BillingPlan> cached = PlansCache.LoadPlans();
                if (cached == null)
                {
                    return;
                }
                foreach (BillingPlan plan in cached)
                {
                    if (plan != null && string.Equals(plan.PlanCode, "family", StringComparison.Ordinal))
                    {
                        offerFamily = true;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("ended_sessions family_check_fail " + ex.GetType().Name);
            }
        }
        
        /// <summary>
        /// Devices opens the devices account screen. Family opens plans, requesting the family
        /// preference only when the plan policy does not show "my plan" for the current account.
        /// Any other choice does nothing. A disposed form ignores the call.
        /// </summary>
        internal void OnSessionLimitChoice(SessionLimitChoice choice)
        {
            if (IsDisposed)
            {
                return;
            }
            switch (choice)
            {
                case SessionLimitChoice.Devices:
                    OpenAccountScreen(AccountScreen.Devices, false, false);
                    return;
                case SessionLimitChoice.Family:
                    if (PlansOnScreen())
                    {
                        AppLog.Write("ended_sessions family_already_on_plans");
                        return;
                    }
                    if (PlanScreenPolicy.ShowsMyPlan(_account))
                    {
                        OpenPlans(PlansMode.Default);
                    }
                    else
                    {
                        OpenPlans(PlansMode.Default, true);
                    }
                    return;
            }
        }

        /// <summary>
        /// Ok and an unusable window are ignored. Otherwise the work is posted with BeginInvoke, so
        /// it runs after the current message. It closes the auth form with OK, if that form still
        /// exists, before acting on the choice.
        /// </summary>
        internal void OnSessionLimitChoiceAfterSignIn(Form auth, SessionLimitChoice choice)
        {
            if (IsDisposed || !IsHandleCreated || choice == SessionLimitChoice.Ok)
            {
                return;
            }
            BeginInvoke((MethodInvoker)delegate
            {
                if (IsDisposed)
                {
                    return;
                }
                if (auth != null && !auth.IsDisposed)
                {
                    auth.DialogResult = DialogResult.OK;
                    auth.Close();
                }
                OnSessionLimitChoice(choice);
            });
        }
        
        /// <summary>
        /// Plans counts as on screen only when an embedded section exists and the navigation's
        /// current id is exactly "plans".
        /// </summary>
        private bool PlansOnScreen()
        {
            return _sectionForm != null && string.Equals(_nav.Current, "plans", StringComparison.Ordinal);
        }
        
        /// <summary>
        /// Interlocked.Exchange lets a later report replace a pending one from any thread. The
        /// attempt to show it is then marshalled to the UI thread.
        /// </summary>
        private void NoteEndedSessions(EndedSessions ended)
        {
            if (ended == null || _demo)
            {
                return;
            }
            Interlocked.Exchange(ref _pendingEndedSessions, ended);
            OnUi(MaybeShowEndedSessions);
        }
        
        /// <summary>
        /// Shows the parked value at most once. While the window is hidden, minimized or covered by
        /// a dialog, it returns early and logs the deferral reason once per parked value.
        /// </summary>
        private void MaybeShowEndedSessions()
        {
            EndedSessions ended = Volatile.Read(ref _pendingEndedSessions);
            if (ended == null || IsDisposed)
            {
                return;
            }
            string deferral = null;
            if (!Visible || WindowState == FormWindowState.Minimized)
            {
                deferral = "hidden";
            }
            else if (_broadcastDialogOpen || TopmostDialog() != null)
            {
                deferral = "dialog";
            }
            if (deferral != null)
            {
                if (!ReferenceEquals(_endedSessionsDeferLogged, ended))
                {
                    _endedSessionsDeferLogged = ended;
                    AppLog.Write("ended_sessions deferred reason=" + deferral);
                }
                return;
            }
            // The slot is cleared only if it still holds the value read above. If a newer value
            // replaced it, this call stops, and the newer value's own queued call handles it.
            if (!ReferenceEquals(Interlocked.CompareExchange(ref _pendingEndedSessions, null, ended), ended))
            {
                return;
            }
            SessionLimitForm.ShowFor(this, ended);
        }
        
        /// <summary>
        /// Moves the live section onto the hidden stack. The form is hidden rather than closed, so
        /// its state survives. Trimming from index 0 closes the oldest entries first, so at most
        /// three stay hidden; a fourth push drops the count from 4 to 3. _sectionDesired and
        /// _sectionId are left as they were.
        /// </summary>
        private void PushLiveSection()
        {
            LiveSection entry = new LiveSection
            {
                Form = _sectionForm,
                Desired = _sectionDesired,
                After = _sectionAfterClose,
                Id = _sectionId
            };
            _sectionForm = null;
            _sectionAfterClose = null;
            entry.Form.Hide();
            _hiddenSections.Add(entry);
            while (_hiddenSections.Count >= 4)
            {
                LiveSection oldest = _hiddenSections[0];
                _hiddenSections.RemoveAt(0);
                CloseHidden(oldest);
            }
        }

        /// <summary>
        /// _sectionCloseIsBack is false only for the duration of Close, so code that reads it
        /// during the close sees a non-back close. The finally restores true even if Close throws.
        /// Hidden forms are closed after the live one.
        /// </summary>
        private void CloseLiveStack()
        {
            if (_sectionForm != null)
            {
                _sectionCloseIsBack = false;
                try { _sectionForm.Close(); }
                finally { _sectionCloseIsBack = true; }
            }
            CloseHiddenSections();
        }

        /// <summary>
        /// Pops from the top, so the most recently hidden form closes first.
        /// </summary>
        private void CloseHiddenSections()
        {
            while (_hiddenSections.Count > 0)
            {
                LiveSection entry = _hiddenSections[_hiddenSections.Count - 1];
                _hiddenSections.RemoveAt(_hiddenSections.Count - 1);
                CloseHidden(entry);
            }
        }

        /// <summary>
        /// Detaches the handlers a live section uses, so closing a hidden form does not trigger the
        /// live-section close logic. A one-shot FormClosed handler then removes the form from
        /// _sectionPanel and runs its After callback. Dispose runs only if Close left the form
        /// undisposed. A null or already disposed form is skipped.
        /// </summary>
        private void CloseHidden(LiveSection entry)
        {
            Form form = entry.Form;
            if (form == null || form.IsDisposed)
            {
                return;
            }
            form.FormClosed -= OnSectionFormClosed;
            form.ClientSizeChanged -= OnSectionSizeChanged;
            form.Load -= OnSectionLoad;
            FormClosedEventHandler once = null;
            once = delegate
            {
                form.FormClosed -= once;
                _sectionPanel.Controls.Remove(form);
                if (entry.After != null)
                {
                    entry.After();
                }
            };
            form.FormClosed += once;
            form.Close();
            if (!form.IsDisposed)
            {
                form.Dispose();
            }
        }
        
        /// <summary>
        /// Only the top hidden entry can be revealed, and only when its id matches exactly and its
        /// form is alive. Any mismatch discards the whole hidden stack and returns false, so the
        /// caller reopens the section fresh. On success the saved fields are restored and the
        /// chrome (broadcast bar, size, side nav highlight, back pill) is refreshed.
        /// </summary>
        private bool RevealHiddenSection(string id)
        {
            if (_hiddenSections.Count == 0)
            {
                return false;
            }
            LiveSection top = _hiddenSections[_hiddenSections.Count - 1];
            if (!string.Equals(top.Id, id, StringComparison.Ordinal) || top.Form.IsDisposed)
            {
                CloseHiddenSections();
                return false;
            }
            _hiddenSections.RemoveAt(_hiddenSections.Count - 1);
            _sectionForm = top.Form;
            _sectionDesired = top.Desired;
            _sectionAfterClose = top.After;
            _sectionId = top.Id;
            _content.Visible = false;
            _sectionPanel.Visible = true;
            top.Form.BringToFront();
            top.Form.Show();
            RefreshSettingsUpdateRow(top.Form as SettingsForm);
            UpdateBroadcastBar();
            ResizeToSection();
            SyncSideNavHighlight();
            ShowBackPill();
            return true;
        }
        
        /// <summary>
        /// Hidden entries plus one for the live form, if there is one.
        /// </summary>
        internal int LiveSectionCount { get { return _hiddenSections.Count + (_sectionForm != null ? 1 : 0); } }
        
        /// <summary>
        /// Ids run from the bottom of the hidden stack to its top, with the live section's id last.
        /// </summary>
        internal string[] LiveSectionIds
        {
            get
            {
                List<string> ids = new List<string>();
                foreach (LiveSection entry in _hiddenSections)
                {
                    ids.Add(entry.Id);
                }
                if (_sectionForm != null)
                {
                    ids.Add(_sectionId);
                }
                return ids.ToArray();
            }
        }
        
        internal Form CurrentSectionForm { get { return _sectionForm; } }
        
        internal string[] NavHistory { get { return _nav.Sections; } }
        
        /// <summary>
        /// The pill is created once; its click, size and location handlers are attached only at
        /// creation. Each call re-lays it out and disables it while _screenBusy is set.
        /// </summary>
        private void ShowBackPill()
        {
            if (_backPill == null)
            {
                _backPill = new BackPill();
                _backPill.Visible = false;
                _backPill.TabStop = false;
                Size design = BackPill.DesignSize();
                _backPill.Size = new Size(S(design.Width), S(design.Height));
                _backPill.Click += (s, e) => PerformSectionBack();
                Controls.Add(_backPill);
                _sectionPanel.SizeChanged += (s, e) => LayoutBackPill();
                _sectionPanel.LocationChanged += (s, e) => LayoutBackPill();
            }
            LayoutBackPill();
            _backPill.Enabled = !_screenBusy;
            _backPill.Visible = true;
            _backPill.BringToFront();
            SectionChrome.Publish(_backPill);
        }

        private void SetBackPillEnabled(bool enabled)
        {
            if (_backPill != null)
            {
                _backPill.Enabled = enabled;
            }
        }
        
        private void HideBackPill()
        {
            if (_backPill != null)
            {
                _backPill.Visible = false;
            }
            SectionChrome.Publish(null);
        }
        
        private void LayoutBackPill()
        {
            if (_backPill == null || _sectionPanel == null)
            {
                return;
            }
            _backPill.Location = BackPillLocation(_sectionPanel.Bounds, ClientSize.Width, Dpi.Factor(this), _backPill.Size);
        }

        /// <summary>
        /// Places the pill near the work area's top-right corner, shifted outward by a scaled
        /// 4-pixel overshoot. The margin is looked up for the client width in DIPs and then scaled
        /// back to pixels. For example, with factor 1.5, a work area whose right edge is 1000 and
        /// top is 50, a 60-pixel-wide pill and a lookup result of 16, sideMargin is 24 and
        /// overshoot is 6. That gives left = 1000 - 24 - 60 + 6 = 922 and top = 50 + 9 - 6 = 53. A
        /// factor of zero or less passes the pixel width to the lookup unchanged.
        /// </summary>
        internal static Point BackPillLocation(Rectangle workArea, int clientWidth, float factor, Size pillSize)
        {
            int sideMarginDip = SectionChrome.SideMarginFor(factor <= 0f ? clientWidth : (int)Math.Round(clientWidth / factor));
            int sideMargin = (int)Math.Round(sideMarginDip * factor);
            int overshootPx = (int)Math.Round(4f * factor);
            int left = workArea.Right - sideMargin - pillSize.Width + overshootPx;
            int top = workArea.Top + (int)Math.Round(6f * factor) - overshootPx;
            return new Point(left, top);
        }

        internal BackPill BackPillControl
        {
            get { return _backPill; }
        }
        
        /// <summary>
        /// Ignored while busy or when no section is live. The form's title bar back is preferred,
        /// so that form's own back handling runs; a plain Close is used only when no title bar is
        /// found.
        /// </summary>
        internal void PerformSectionBack()
        {
            Form form = _sectionForm;
            if (form == null || _screenBusy)
            {
                return;
            }
            TitleBar title = FindTitleBar(form);
            if (title != null)
            {
                title.PerformBack();
            }
            else
            {
                form.Close();
            }
        }

        /// <summary>
        /// Works only for side nav items that have a tab root and only while a section is open. The
        /// navigation history is cut back to the root first, and then the forms are closed down to
        /// whatever the navigation now reports as current.
        /// </summary>
        private bool NavReturnToTabRoot(SideNavItem item)
        {
            string root = TabRootOfItem(item);
            if (root == null || _sectionForm == null)
            {
                return false;
            }
            if (!_nav.ReturnToTabRoot(root))
            {
                return false;
            }
            CloseDownTo(_nav.Current);
            return true;
        }

        /// <summary>
        /// Closes the live form as a non-back close, then pops hidden forms until the top one has
        /// the target id. If the stack empties or the reveal fails, the section is reopened from
        /// scratch.
        /// </summary>
        private void CloseDownTo(string target)
        {
            if (_sectionForm != null)
            {
                _sectionCloseIsBack = false;
                try { _sectionForm.Close(); }
                finally { _sectionCloseIsBack = true; }
            }
            while (_hiddenSections.Count > 0 && !string.Equals(_hiddenSections[_hiddenSections.Count - 1].Id, target, StringComparison.Ordinal))
            {
                LiveSection entry = _hiddenSections[_hiddenSections.Count - 1];
                _hiddenSections.RemoveAt(_hiddenSections.Count - 1);
                CloseHidden(entry);
            }
            if (!RevealHiddenSection(target))
            {
                ReopenSection(target);
            }
        }
        
        /// <summary>
        /// Only three side nav items have a tab root; null tells the caller that the item has none.
        /// </summary>
        internal static string TabRootOfItem(SideNavItem item)
        {
            switch (item)
            {
                case SideNavItem.AddDevice: return "add_device";
                case SideNavItem.Settings: return "settings";
                case SideNavItem.Account: return "profile";
                default: return null;
            }
        }
        
        /// <summary>
        /// A null request is ignored. Billing attaches directly with the given token when there is
        /// one; otherwise it goes through the billing account screen.
        /// </summary>
        private void OpenSectionRequest(SectionRequest request, string token)
        {
            if (request == null)
            {
                return;
            }
            switch (request.Kind)
            {
                case SectionRequestKind.Legal:
                    OpenLegal(request.LegalKind);
                    break;
                case SectionRequestKind.Billing:
                    if (string.IsNullOrEmpty(token))
                    {
                        OpenAccountScreen(AccountScreen.Billing, false, false);
                    }
                    else
                    {
                        AttachBilling(token);
                    }
                    break;
                case SectionRequestKind.Devices:
                    OpenAccountScreen(AccountScreen.Devices, false, false);
                    break;
                case SectionRequestKind.Payments:
                    OpenAccountScreen(AccountScreen.Payments, false, false);
                    break;
                case SectionRequestKind.Profile:
                    OpenAccountScreen(AccountScreen.Profile, false, false);
                    break;
                case SectionRequestKind.Plans:
                    OpenAccountScreen(AccountScreen.Plans, false, false);
                    break;
                case SectionRequestKind.Support:
                    OpenAccountScreen(AccountScreen.Support, false, false);
                    break;
                case SectionRequestKind.Auth:
                    OpenAuth();
                    break;
                case SectionRequestKind.Telegram:
                    OpenTelegram();
                    break;
            }
        }

        private void OpenBilling()
        {
            OpenAccountScreen(AccountScreen.Billing, false, false);
        }

        /// <summary>
        /// Demo mode, or a refused NavEnter("billing"), opens nothing. The form is told the last
        /// known auto-renew value, and the account is refreshed when it closes.
        /// </summary>
        private void AttachBilling(string token)
        {
            if (_demo || !NavEnter("billing"))
            {
                return;
            }
            BillingForm form = new BillingForm(_api, _billing, token);
            AccountState account = _account;
            if (account != null)
            {
                form.KnownAutoRenew = account.AutoRenew;
            }
            AttachSection(form, delegate { RefreshAccountAsync(); });
        }
        
        private void OpenLegal(LegalKind kind)
        {
            if (!NavEnter("legal"))
            {
                return;
            }
            _legalKind = kind;
            AttachLegal(kind);
        }

        /// <summary>
        /// _legalKind is set here as well as in OpenLegal, so a direct call also records the kind.
        /// In demo mode a preview form is built, selected by "privacy" or an empty string.
        /// </summary>
        private void AttachLegal(LegalKind kind)
        {
            _legalKind = kind;
            LegalForm form = _demo
                ? LegalForm.CreateForPreview(kind == LegalKind.Privacy ? "privacy" : string.Empty)
                : new LegalForm(_contentStore, kind);
            AttachSection(form, null);
        }

        /// <summary>
        /// The family preference is a one-shot flag. It is set here and consumed, then reset, by
        /// ApplyPlansPreferFamily.
        /// </summary>
        private void OpenPlans(PlansMode mode, bool family)
        {
            _plansPreferFamily = family;
            OpenPlans(mode);
        }

        private void ApplyPlansPreferFamily(PaymentForm form)
        {
            if (_plansPreferFamily)
            {
                form.PreferFamily();
            }
            _plansPreferFamily = false;
        }
        
        /// <summary>
        /// A null, empty or unparsable state yields Default.
        /// </summary>
        private static PlansMode PlansModeFromState(string state)
        {
            PlansMode mode;
            return string.IsNullOrEmpty(state) || !Enum.TryParse(state, out mode) ? PlansMode.Default : mode;
        }

        /// <summary>
        /// When plans is reopened, only EmailGate is kept. Any other non-default recorded mode is
        /// logged and falls back to Default.
        /// </summary>
        private static PlansMode PlansModeOnReturn(PlansMode recorded)
        {
            if (recorded == PlansMode.EmailGate)
            {
                return PlansMode.EmailGate;
            }
            if (recorded != PlansMode.Default)
            {
                AppLog.Write("nav_reopen_plans_reset was=" + recorded.ToString());
            }
            return PlansMode.Default;
        }
        
        /// <summary>
        /// Returns true only when the current navigation id is embeddable but no section form ended
        /// up live. In that case it resets the navigation, closes every hidden form and collapses
        /// to the main view.
        /// </summary>
        private bool ReopenFailed()
        {
            string id = _nav.Current;
            if (id == null || !SectionNav.CanEmbed(id) || _sectionForm != null)
            {
                return false;
            }
            AppLog.Write("nav_reopen_failed id=" + id);
            _reopenId = null;
            _nav.Reset();
            CloseHiddenSections();
            CollapseToMain();
            return true;
        }
        
        /// <summary>
        /// The available width is the work area width minus 8 and the horizontal padding. In demo
        /// with a preview area, that width is rescaled from the window's DPI factor to the preview
        /// factor; for example, 800 at factor 1.0 becomes 1200 at preview factor 1.5. The side
        /// nav's design width is scaled by the same factor, or counts as 0 when there is no side
        /// nav.
        /// </summary>
        internal SectionColumn SectionColumnNow()
        {
            Rectangle area = EffectiveWorkArea();
            int navWidth = area.Width - 8 - Padding.Horizontal;
            float factor = (_demo && PreviewArea.HasValue) ? Dpi.Factor(PreviewDpi) : Dpi.Factor(this);
            if (_demo && PreviewArea.HasValue)
            {
                navWidth = (int)Math.Round(navWidth / Dpi.Factor(this) * factor);
            }
            int navDip = _sideNav == null ? 0 : (int)Math.Round(_sideNav.DesignWidth * factor);
            return SectionFit.ColumnFor(navWidth, navDip, factor);
        }
        
        /// <summary>
        /// Returns null without an account. Paid is true only when the status is exactly "active".
        /// </summary>
        private AuthCurrentAccount CurrentAccountForAuth()
        {
            AccountState account = _account;
            if (account == null)
            {
                return null;
            }
            return new AuthCurrentAccount
            {
                Email = _accountEmail,
                ExpireAt = account.ExpireAt,
                Paid = string.Equals(account.Status, "active", StringComparison.Ordinal)
            };
        }
        
        /// <summary>
        /// Collects the non-empty NameRu values; without a location service or catalog the list is
        /// empty.
        /// </summary>
        private IList<string> CatalogCountryNames()
        {
            List<string> names = new List<string>();
            LocationsCatalog catalog = _loc == null ? null : _loc.Catalog;
            if (catalog == null)
            {
                return names;
            }
            foreach (ServerLocation location in catalog.Locations)
            {
                if (location != null && !string.IsNullOrEmpty(location.NameRu))
                {
                    names.Add(location.NameRu);
                }
            }
            return names;
        }
        
        /// <summary>
        /// Normalizes the demo state by trimming and lowercasing it. Dialog states rewrite
        /// demoState to the base state and return the dialog name; for example, " Update-Dialog "
        /// sets "active" and returns "update-dialog". Three aliases rewrite demoState and return
        /// null. Anything else leaves demoState untouched and returns null.
        /// </summary>
        internal static string TakePreviewDialog(ref string demoState)
        {
            string raw = (demoState ?? string.Empty).Trim().ToLowerInvariant();
            switch (raw)
            {
                case "traffic-out-dialog": demoState = "traffic-out"; return raw;
                case "update-dialog":
                case "tg-proxy-path":
                case "update-mandatory":
                case "price-changed-dialog":
                    demoState = "active"; return raw;
                case "ended-paid": demoState = "expired"; return null;
                case "ended-trial": demoState = "trial-ended"; return null;
                case "denied": demoState = "denied-expired"; return null;
                default: return null;
            }
        }
        
        /// <summary>
        /// The pending name is cleared before the dialog is posted, so the preview dialog is shown
        /// at most once.
        /// </summary>
        private void ShowPreviewDialogIfAny()
        {
            string name = _previewDialog;
            _previewDialog = null;
            if (name == null)
            {
                return;
            }
            BeginInvoke((MethodInvoker)delegate { ShowPreviewDialog(name); });
        }
        
        /// <summary>
        /// A form disposed before the posted call runs shows nothing. Each preview dialog is
        /// disposed by its using block once it closes.
        /// </summary>
        private void ShowPreviewDialog(string name)
        {
            if (IsDisposed)
            {
                return;
            }
            switch (name)
            {
                case "traffic-out-dialog":
                    using (TrafficOutDialog notice = TrafficOutDialog.CreateForPreview(string.Empty))
                    {
                        ShowDialogShell(notice);
                    }
                    break;
                case "update-dialog":
                    using (UpdateDialog update = UpdateDialog.CreateForPreview(string.Empty))
                    {
                        ShowDialogShell(update);
                    }
                    break;
                case "update-mandatory":
                    using (UpdateDialog update = UpdateDialog.CreateForPreview("mandatory"))
                    {
                        ShowDialogShell(update);
                    }
                    break;
                case "price-changed-dialog":
                    using (PriceChangedForm priceChanged = PriceChangedForm.CreateForPreview(string.Empty))
                    {
                        ShowDialogShell(priceChanged);
                    }
                    break;
                case "tg-proxy-path":
                    ShowTelegramProxyPathPreview();
                    break;
            }
        }
        
        private void ShowTelegramProxyPathPreview()
        {
            using (TelegramProxyPathDialog dialog = new TelegramProxyPathDialog())
            {
                ShowDialogShell(dialog);
            }
        }

        /// <summary>
        /// A visible, non-minimized window owns the dialog. Otherwise the dialog is shown ownerless
        /// in the taskbar with the window's icon and recorded in _ownerlessShell, so it can be
        /// raised when the window returns. The finally restores any previously recorded shell,
        /// which keeps nested ownerless dialogs consistent.
        /// </summary>
        internal DialogResult ShowDialogShell(DialogShell dialog)
        {
            if (dialog == null || dialog.IsDisposed)
            {
                return DialogResult.None;
            }
            if (Visible && WindowState != FormWindowState.Minimized)
            {
                return dialog.ShowDialog(this);
            }
            dialog.ShowInTaskbar = true;
            dialog.Icon = Icon;
            DialogShell parked = _ownerlessShell;
            _ownerlessShell = dialog;
            try
            {
                return dialog.ShowDialog();
            }
            finally
            {
                _ownerlessShell = parked;
            }
        }

        /// <summary>
        /// Brings the ownerless dialog forward only when both it and the window are actually
        /// visible.
        /// </summary>
        private void RaiseOwnerlessShell()
        {
            DialogShell shell = _ownerlessShell;
            if (shell == null || shell.IsDisposed || !shell.Visible || !Visible || WindowState == FormWindowState.Minimized)
            {
                return;
            }
            UriScheme.BringToFront(shell);
        }
        
        /// <summary>
        /// Acts only on the transition from off screen to on screen, tracked in _windowOffScreen.
        /// It raises any ownerless dialog and asks about a parked update.
        /// </summary>
        private void OnWindowBackOnScreen()
        {
            bool offScreen = !Visible || WindowState == FormWindowState.Minimized;
            bool returned = _windowOffScreen && !offScreen;
            _windowOffScreen = offScreen;
            if (!returned)
            {
                return;
            }
            RaiseOwnerlessShell();
            AskParkedUpdate();
        }

        void ITrayHost.HideToTrayFromDialog()
        {
            HideToTray();
        }
        
        /// <summary>
        /// Wires the promo tile events and creates the rotation and shown timers in every mode;
        /// demo stops before any network setup. The poll timer fires first after 5 seconds and then
        /// switches itself to 60 seconds. The cache is read on a pool thread, where a failure is
        /// only logged, and applied on the UI thread.
        /// </summary>
        private void BuildPromo()
        {
            SidebarPromo promo = _sideNav.Promo;
            promo.TileClicked += (s, e) => OnPromoTileClick();
            promo.CloseClicked += (s, e) => OnPromoCloseClick();
            promo.DotClicked += delegate { _promoIndex = promo.DotIndex; _promoManualStop = true; UpdatePromoSlot(); };
            _sideNav.SizeChanged += (s, e) => UpdatePromoSlot();
            _promoRotate = new Timer();
            _promoRotate.Tick += (s, e) => OnPromoRotate();
            _promoShown = new Timer { Interval = PromoShownAfterMs };
            _promoShown.Tick += (s, e) => OnPromoShownElapsed();
            if (_demo)
            {
                return;
            }
            _promoStore = new PromoStore(null);
            _promoApi = new PromoApi("https://service.example", _deviceId, AppSettings.AppTag, "1.4.132", 10000);
            _promoTick = new Timer { Interval = 5000 };
            _promoTick.Tick += delegate { _promoTick.Interval = 60000; OnPromoTick(); };
            _promoTick.Start();
            if (_pulse != null)
            {
                _pulse.OnOfferId += OnPulseOfferId;
            }
            VisibleChanged += (s, e) => OnPromoWindowShownChanged();
            Resize += (s, e) => OnPromoWindowShownChanged();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { _promoStore.Load(); }
                catch (Exception ex) { AppLog.Write("promo: кэш не прочитан " + ex.GetType().Name); }
                OnUi(delegate { ApplyPromoCache(); });
            });
        }

        /// <summary>
        /// An absent, empty or unparsable cached body leaves the current feed unchanged. A parsed
        /// feed is stored together with its bucket, and its images are prefetched.
        /// </summary>
        private void ApplyPromoCache()
        {
            PromoStore store = _promoStore;
            if (store == null || store.Body == null || store.Body.Length == 0)
            {
                return;
            }
            PromoFeed feed = PromoApi.Parse(store.Body);
            if (feed == null)
            {
                return;
            }
            _promoFeed = feed;
            _promoFeedBucket = store.Bucket;
            UpdatePromoSlot();
            PrefetchPromoImages(feed);
        }

        /// <summary>
        /// Builds the cache key from language, version, session kind, account id and status. With
        /// no session and no account it is "ru|1.4.132|anon|-|none".
        /// </summary>
        private string PromoBucket()
        {
            AccountState account = _account;
            return string.Join("|", new[]
            {
                "ru",
                "1.4.132",
                HasSession() ? "acct" : "anon",
                account == null || string.IsNullOrEmpty(account.AccountId) ? "-" : account.AccountId,
                account == null || string.IsNullOrEmpty(account.Status) ? "none" : account.Status
            });
        }
        
        private string PromoCaps()
        {
            return PromoApi.Caps(_questTab, _tgTab);
        }
        
        /// <summary>
        /// Extends the bucket with expiry, plan code and capabilities, so a change in any of them
        /// produces a different key.
        /// </summary>
        private string PromoTriggerKey()
        {
            AccountState account = _account;
            return string.Join("|", new[]
            {
                PromoBucket(),
                account == null ? string.Empty : account.ExpireAt ?? string.Empty,
                account == null ? string.Empty : account.PlanCode ?? string.Empty,
                PromoCaps()
            });
        }
        
        private bool PromoWindowShown()
        {
            return Visible && WindowState != FormWindowState.Minimized;
        }

        /// <summary>
        /// Becoming visible clears the manual rotation stop and refreshes the feed if it is stale.
        /// The timers are re-armed on every change, visible or not.
        /// </summary>
        private void OnPromoWindowShownChanged()
        {
            if (PromoWindowShown())
            {
                _promoManualStop = false;
                RefreshPromoIfStale(false);
            }
            ArmPromoTimers();
        }

        /// <summary>
        /// Runs on the UI thread, with null treated as an empty id. The first report only records a
        /// baseline. After that, an unchanged id does nothing, and a changed one forces a promo
        /// refresh and re-reads the live offer.
        /// </summary>
        private void OnPulseOfferId(string offerId)
        {
            OnUi(delegate
            {
                string before = offerId ?? string.Empty;
                if (!_promoOfferIdKnown)
                {
                    _promoOfferIdKnown = true;
                    _promoOfferId = before;
                    return;
                }
                if (string.Equals(_promoOfferId, before, StringComparison.Ordinal))
                {
                    return;
                }
                _promoOfferId = before;
                RefreshPromo("сменилась акция", true);
                RefreshLiveOfferForPromo();
            });
        }

        /// <summary>
        /// Skipped in demo or without billing. On a pool thread it also gives up when the
        /// signed-out barrier is up or no token is cached. The time is taken before the offer
        /// request and stored with the response. Failures are only logged.
        /// </summary>
        private void RefreshLiveOfferForPromo()
        {
            if (_demo || _billing == null)
            {
                return;
            }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    if (IsSignedOutBarrierUp())
                    {
                        return;
                    }
                    string token = CachedToken();
                    if (string.IsNullOrEmpty(token))
                    {
                        return;
                    }
                    DateTime now = DateTime.UtcNow;
                    RememberLiveOffer(_billing.GetOfferResponse(token), now);
                    OnUi(delegate { UpdatePromoSlot(); });
                }
                catch (Exception ex)
                {
                    AppLog.Write("promo: /offer по смене акции не прочитан " + ex.GetType().Name);
                }
            });
        }
    }
}
