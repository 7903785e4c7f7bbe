/*
 * Runs the email step of the payment form. Before payment it collects and checks an address, or
 * signs in to an existing account. After payment it shows a gate that ties the paid subscription
 * to an address. SubmitEmail validates the address on the spot, then BeginEmailCheck or BeginLogin
 * runs the server call on a thread-pool worker and passes the result back through OnUi to
 * ApplyEmailCheck or ApplyLogin. Those either show a follow-up state (password takeover, domain
 * suggestion, taken address, support link) or move on through ProceedToPay. LayoutEmailCard stacks
 * the card from shared flags such as _emailNeedsPassword, _emailAfterPay, _gateTaken and
 * _emailMessageGrown, and it reruns after they change; _emailBusy holds off submits and navigation
 * while a request is in flight.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class PaymentForm
    {
        #region Email layout

        /// <summary>
        /// Stacks the card's controls top to bottom in layout units, adding to y as it goes, then
        /// sizes the card to the final y and passes that height on to the open dialog or the gate
        /// page. Takeover mode (_emailNeedsPassword) swaps the subtitle for the password field and
        /// the centred login link for the back and help pair.
        /// </summary>
        private void LayoutEmailCard()
        {
            int width = S(EmailBodyWidth);
            int y = 0;

            _emailField.SetBounds(0, y, width, S(60));
            // y advances by the height the field actually took after SetBounds, not by the
            // requested 60 units.
            y += _emailField.Height;

            bool takeover = _emailNeedsPassword;
            _emailSub.Visible = !takeover;
            if (!takeover)
            {
                y += S(8);
                // The subtitle is measured wrapped to the card width, so a longer subtitle pushes
                // everything below it down.
                int subHeight = ContentView.MeasureTextFor(this, _emailSub.Text, _emailSub.Font, width);
                _emailSub.SetBounds(0, y, width, subHeight);
                y += subHeight;
            }

            _passwordField.Visible = takeover;
            if (takeover)
            {
                y += S(12);
                _passwordField.SetBounds(0, y, width, S(60));
                y += _passwordField.Height;
            }

            // The message slot is shown while reserved height exists, even with empty text.
            // SetEmailMessage only ever raises _emailMessageGrown and EnterEmailStep alone zeroes
            // it, so clearing a message keeps its space and the controls below do not jump.
            bool messageUp = _emailMessageGrown > 0;
            bool suggestUp = !string.IsNullOrEmpty(_emailSuggestion);
            _emailMessage.Visible = messageUp;
            _emailSuggestLink.Visible = suggestUp;
            _emailSupportLink.Visible = _emailSupportShown;
            // One shared 8-unit gap sits above the whole group of message, support link and
            // suggestion when any of them is present.
            if (messageUp || suggestUp || _emailSupportShown)
            {
                y += S(8);
            }
            if (messageUp)
            {
                _emailMessage.SetBounds(0, y, width, _emailMessageGrown);
                y += _emailMessageGrown;
            }

            // Links start 8 units left of the card edge, which offsets the 8-unit padding per side
            // that LinkWidth adds.
            int linkLeft = -S(8);
            if (_emailSupportShown)
            {
                _emailSupportLink.SetBounds(linkLeft, y,
                    LinkWidth(_emailSupportLink), S(EmailLinkHeight));
                y += S(EmailLinkHeight);
            }
            if (suggestUp)
            {
                // A 4-unit gap is added only when the message or the support link already sits
                // above the suggestion.
                y += messageUp || _emailSupportShown ? S(4) : 0;
                _emailSuggestLink.SetBounds(linkLeft, y,
                    LinkWidth(_emailSuggestLink), S(EmailLinkHeight));
                y += S(EmailLinkHeight);
            }
            y += S(24);
            _emailSubmit.SetBounds(0, y, width, S(44));
            y += _emailSubmit.Height;

            // The login link appears only before payment and outside takeover. Back appears in
            // takeover, or on the after-pay gate once the address was reported taken. Help appears
            // only in takeover.
            _emailLoginLink.Visible = !takeover && !_emailAfterPay;
            _emailBack.Visible = takeover || (_emailAfterPay && _gateTaken);
            _passwordHelpLink.Visible = takeover;
            // После оплаты ссылок входа на этом шаге нет: ни «Войти», ни «Забыли пароль?».
            // «Назад» остаётся, только если сервер сказал, что почта занята.
            if (_emailAfterPay && !takeover)
            {
                if (_gateTaken)
                {
                    y += S(8);
                    _emailBack.SetBounds(linkLeft, y, LinkWidth(_emailBack), S(EmailLinkHeight));
                    y += S(EmailLinkHeight);
                }
            }
            else if (!takeover)
            {
                y += S(4);
                int loginWidth = LinkWidth(_emailLoginLink);
                // The login link is centred: with a card width of 360 and a link width of 120, x
                // is (360 − 120) / 2 = 120.
                _emailLoginLink.SetBounds((width - loginWidth) / 2, y, loginWidth, S(EmailLinkHeight));
                y += S(EmailLinkHeight);
            }
            else
            {
                y += S(8);
                _emailBack.SetBounds(linkLeft, y, LinkWidth(_emailBack), S(EmailLinkHeight));
                int helpWidth = LinkWidth(_passwordHelpLink);
                // The help link is right-aligned, mirroring back's −8 offset: with width 360 and
                // helpWidth 100, x = 360 − 100 + 8 = 268.
                _passwordHelpLink.SetBounds(width - helpWidth - linkLeft, y, helpWidth, S(EmailLinkHeight));
                y += S(EmailLinkHeight);
            }

            // The card's height is the final y, and the dialog and the gate page are sized around
            // it.
            _emailCard.Size = new Size(width, y);

            PayEmailDialog dialog = _emailDialog;
            if (dialog != null && !dialog.IsDisposed)
            {
                // An open dialog is re-laid out with the current title, line and card height,
                // because takeover mode changes all three.
                dialog.Relayout(EmailDialogTitle(), EmailDialogLine(), y);
            }

            // On the after-pay gate, the whole page height is reapplied once a window handle
            // exists. Before that, only the gate page's own contents are positioned at its current
            // height.
            if (EmailGateShown && _emailPage != null)
            {
                if (IsHandleCreated)
                {
                    ApplyPageHeight(PageHeightFor(_stage));
                }
                else
                {
                    LayoutGatePage(_emailPage.Height);
                }
            }
        }

        private int LinkWidth(FlatButton link)
        {
            // Measures the text on one line, without prefix handling or padding and with no wrap
            // limit; a null Text counts as empty.
            int text = TextRenderer.MeasureText(link.Text ?? string.Empty, link.Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The measured width is converted to layout units and 8 units of padding are added on
            // each side.
            return Dpi.ToLayout(this, text) + S(8) * 2;
        }

        private string EmailDialogTitle()
        {
            return _emailNeedsPassword ? EmailPasswordTitle : EmailTitle;
        }

        /// <summary>
        /// The dialog's second line is the takeover text, or else the plan summary when
        /// EnterEmailStep found one, or else empty.
        /// </summary>
        private string EmailDialogLine()
        {
            if (_emailNeedsPassword)
            {
                return EmailPasswordSub;
            }
            if (!_emailSummaryShown)
            {
                return string.Empty;
            }
            return _emailSummaryText;
        }

        /// <summary>
        /// After payment no dialog is used and the gate page is only re-laid out. Before payment
        /// the dialog is posted with BeginInvoke, so it opens from the message queue after the
        /// current handling returns. _emailDialogPending keeps a second post from being queued
        /// before the first runs.
        /// </summary>
        private void ShowEmailDialogLater()
        {
            if (_emailAfterPay)
            {
                if (_emailPage != null)
                {
                    LayoutGatePage(_emailPage.Height);
                }
                return;
            }
            if (!EmailDialogEnabled || _emailDialog != null || _emailDialogPending
                || !IsHandleCreated || IsDisposed)
            {
                return;
            }
            _emailDialogPending = true;
            BeginInvoke((MethodInvoker)ShowEmailDialog);
        }

        private void ShowEmailDialog()
        {
            // Runs from the posted call. The stage is checked again because the user may have left
            // the email step between the post and this call.
            _emailDialogPending = false;
            if (_stage != Stage.Email || _emailDialog != null || IsDisposed)
            {
                return;
            }

            PayEmailDialog dialog = new PayEmailDialog(EmailDialogTitle(), EmailDialogLine(),
                _emailCard.Height);
            _emailDialog = dialog;
            // The card is moved from the email page into the dialog body only when the dialog
            // loads, that is, once it is really being shown.
            dialog.Load += delegate
            {
                _emailPage.Controls.Remove(_emailCard);
                dialog.ShellBody.Content.Controls.Add(_emailCard);
                _emailCard.Location = Point.Empty;
                _emailCard.Visible = true;
            };
            Form owner = TopLevelControl as Form;

            // ShowDialog blocks until the dialog closes. The finally block returns the card to the
            // email page however it closed, or disposes it when the form or page is already gone
            // and there is no parent to return to.
            try
            {
                dialog.ShowDialog(owner ?? (IWin32Window)this);
            }
            finally
            {
                if (!dialog.IsDisposed)
                {
                    dialog.ShellBody.Content.Controls.Remove(_emailCard);
                }
                if (!IsDisposed && !_emailPage.IsDisposed)
                {
                    _emailPage.Controls.Add(_emailCard);
                }
                else
                {
                    _emailCard.Dispose();
                }
                _emailDialog = null;
                dialog.Dispose();

                // If the dialog closes while still on the email step, a running request sets the
                // reopen flag, which ApplyEmailBusy acts on once the request finishes. With no
                // request running, the step is left.
                if (!IsDisposed && _stage == Stage.Email)
                {
                    if (_emailBusy)
                    {
                        _emailDialogReopen = true;
                    }
                    else
                    {
                        LeaveEmailStep();
                    }
                }
            }
        }

        /// <summary>Закрыть окно почты, уходя с её шага.</summary>
        private void CloseEmailDialog()
        {
            // Only asks the dialog to close; ShowEmailDialog's finally block does the cleanup once
            // ShowDialog returns.
            PayEmailDialog dialog = _emailDialog;
            if (dialog == null || dialog.IsDisposed)
            {
                return;
            }
            dialog.Close();
        }

        #endregion

        #region Email states

        /// <summary>
        /// Sets the text and colour; null clears the text. The reserved height grows only when the
        /// new text needs more than is already reserved, and the check on _emailSubmit skips layout
        /// before the card's controls exist.
        /// </summary>
        private void SetEmailMessage(string text, Color color)
        {
            if (_emailMessage == null)
            {
                return;
            }
            _emailMessage.Text = text ?? string.Empty;
            _emailMessage.ForeColor = color;

            int linesHeight = EmailMessageHeight(_emailMessage.Text);
            if (_emailSubmit != null && linesHeight > _emailMessageGrown)
            {
                _emailMessageGrown = linesHeight;
                LayoutEmailCard();
            }
        }

        /// <summary>
        /// Returns 0 for empty text or a label with no width. Before the handle exists, the label
        /// width is scaled by the form's DPI factor before measuring. The wrapped height plus 2 is
        /// converted back to layout units.
        /// </summary>
        private int EmailMessageHeight(string text)
        {
            if (string.IsNullOrEmpty(text) || _emailMessage.Width <= 0)
            {
                return 0;
            }
            float factor = Dpi.Factor(this);
            int width = IsHandleCreated ? _emailMessage.Width : Dpi.Scale(_emailMessage.Width, factor);
            Size measured = TextRenderer.MeasureText(text, _emailMessage.Font,
                new Size(width, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            return Dpi.ToLayout(this, measured.Height + 2);
        }

        /// <summary>
        /// Resets the state of each visit: no takeover, an empty password, no suggestion, the taken
        /// flag cleared, and the subtitle and support text restored. For a top-up the plan is null,
        /// so the summary is null and hidden.
        /// </summary>
        private void EnterEmailStep()
        {
            _emailNeedsPassword = false;
            _passwordBox.Text = string.Empty;
            _emailSuggestion = null;
            _emailSub.Text = _emailAfterPay ? "Пароль придумывать не нужно — пришлём его письмом." : EmailSubText;
            _emailSupportLink.Text = "Написать в поддержку";
            _gateTaken = false;
            BillingPlan plan = _emailForTopup ? null : SelectedPlan();
            string summary = EmailSummaryText(plan, plan == null ? 0 : EffectiveRub(plan));
            _emailSummaryText = summary;
            _emailSummaryShown = summary != null;

            // The typed address is kept when present; otherwise the address stored in settings, if
            // any, is filled in.
            if (string.IsNullOrEmpty(_emailBox.Text))
            {
                string known = KnownEmail();
                if (!string.IsNullOrEmpty(known))
                {
                    _emailBox.Text = known;
                }
            }

            // Zeroing the reserved height before SetEmailMessage and layout is what collapses the
            // message slot left from a previous visit.
            _emailMessageGrown = 0;
            _emailSupportShown = false;
            _emailDialogReopen = false;
            SetEmailMessage(null, Brand.Danger);
            ApplyEmailBusy();
            LayoutEmailCard();
            ShowEmailDialogLater();
            // Воронка только до оплаты; после — свои пометки шлюза.
            if (!_emailAfterPay)
            {
                NoteEmailStep("shown", null);
            }
        }

        /// <summary>
        /// Demo mode logs nothing. After payment the line uses the gate format, and before payment
        /// it uses the funnel format.
        /// </summary>
        private void NoteEmailStep(string result, string reason)
        {
            if (_demo)
            {
                return;
            }
            AppLog.Write(_emailAfterPay
                ? EmailAfterPay.GateResultLine(result, reason)
                : PayFunnelLines.EmailStep(result, reason));
        }

        /// <summary>
        /// Goes back to the top-up screen or the plan picker, whichever launched the step. It is
        /// refused while a request runs or on the after-pay gate.
        /// </summary>
        private void LeaveEmailStep()
        {
            // Шлюз после платежа снимается только «Готово».
            if (_emailBusy || _emailAfterPay)
            {
                return;
            }
            NoteEmailStep("back", null);
            SetEmailMessage(null, Brand.Danger);
            Stage returnTo = _emailForTopup ? Stage.Upgrade : Stage.Pick;
            _emailForTopup = false;
            GoTo(returnTo);
        }

        /// <summary>
        /// Locks the controls while busy. The email field also stays locked in takeover, so the
        /// address paired with the password cannot change.
        /// </summary>
        private void ApplyEmailBusy()
        {
            _emailSubmit.Enabled = !_emailBusy;
            _emailSubmit.Busy = _emailBusy;
            _emailSubmit.Text = EmailSubmitText();
            _emailBack.Enabled = !_emailBusy;
            _emailLoginLink.Enabled = !_emailBusy;
            _passwordHelpLink.Enabled = !_emailBusy;
            _emailField.Enabled = !_emailBusy && !_emailNeedsPassword;
            _passwordField.Enabled = !_emailBusy;
            // Reopens a dialog that was closed mid-request, unless the owning window is hidden or
            // minimized, in which case the step is left instead.
            if (!_emailBusy && _emailDialogReopen && _stage == Stage.Email)
            {
                _emailDialogReopen = false;
                Form owner = TopLevelControl as Form;
                if (owner != null && (!owner.Visible || owner.WindowState == FormWindowState.Minimized))
                {
                    LeaveEmailStep();
                    return;
                }
                ShowEmailDialogLater();
            }
        }

        /// <summary>
        /// Label priority: busy text, then the after-pay done text, then sign-in in takeover, then
        /// a price-based continue label for the selected top-up or plan.
        /// </summary>
        private string EmailSubmitText()
        {
            if (_emailBusy)
            {
                return "Проверяем…";
            }
            if (_emailAfterPay)
            {
                // Шлюз после оплаты не берёт глагол с тарифа: платёж уже ушёл.
                return DoneOkText;
            }
            if (_emailNeedsPassword)
            {
                return EmailSignInText;
            }

            if (_emailForTopup)
            {
                TopupPackage topup = SelectedTopup();
                return EmailContinueLabel(topup == null ? 0 : topup.PriceRub);
            }

            BillingPlan plan = SelectedPlan();
            return EmailContinueLabel(plan == null ? 0 : EffectiveRub(plan));
        }

        /// <summary>
        /// A price of zero or less, as when nothing is selected, gives the generic continue text;
        /// otherwise the formatted price is appended.
        /// </summary>
        internal static string EmailContinueLabel(int priceRub)
        {
            if (priceRub <= 0)
            {
                return EmailContinueText;
            }
            return "Перейти к оплате " + FormatRub(priceRub);
        }

        /// <summary>
        /// Returns null when there is no plan or no positive price, which EnterEmailStep reads as
        /// no summary. A title is joined to the months label with a middle dot.
        /// </summary>
        internal static string EmailSummaryText(BillingPlan plan, int priceRub)
        {
            if (plan == null || priceRub <= 0)
            {
                return null;
            }
            string period = MonthsLabel(plan.Months);
            if (!string.IsNullOrEmpty(plan.Title))
            {
                return plan.Title + " · " + period;
            }
            return period;
        }

        /// <summary>
        /// Puts the suggested address in the box and submits it at once. The suggestion is cleared
        /// first, so a second click does nothing.
        /// </summary>
        private void ApplySuggestion()
        {
            if (string.IsNullOrEmpty(_emailSuggestion))
            {
                return;
            }
            _emailBox.Text = _emailSuggestion;
            _emailSuggestion = null;
            _emailSuggestLink.Visible = false;
            SetEmailMessage(null, Brand.Danger);
            LayoutEmailCard();
            SubmitEmail();
        }
        private void ShowSuggestion(string domainOrEmail, string typedEmail)
        {
            // The server may send either a whole address or just a domain; ComposeSuggestion turns
            // both into a full address or null.
            _emailSuggestion = ComposeSuggestion(domainOrEmail, typedEmail);
            _emailSuggestLink.Text = SuggestionText(_emailSuggestion);
        }

        internal static string SuggestionText(string suggestedEmail)
        {
            if (string.IsNullOrEmpty(suggestedEmail))
            {
                return string.Empty;
            }
            // Only the part from the @ onward is shown, so a suggestion of the form local@domain
            // reads as @domain; without an @, the whole string is shown.
            int at = suggestedEmail.IndexOf('@');
            string domain = at >= 0 ? suggestedEmail.Substring(at) : suggestedEmail;
            return "Вы имели в виду " + domain + "?";
        }

        public static string ComposeSuggestion(string suggestion, string typedEmail)
        {
            if (string.IsNullOrEmpty(suggestion))
            {
                return null;
            }
            // A suggestion that already contains @ is returned unchanged.
            if (suggestion.IndexOf('@') >= 0)
            {
                return suggestion;
            }
            if (string.IsNullOrEmpty(typedEmail))
            {
                return null;
            }
            // A bare domain is joined to the typed local part including its @: typed name@typo and
            // suggestion domain give name@domain. A missing @, or one at position 0, gives null.
            int at = typedEmail.IndexOf('@');
            if (at <= 0)
            {
                return null;
            }
            return typedEmail.Substring(0, at + 1) + suggestion;
        }

        private void ShowPasswordStep()
        {
            _emailNeedsPassword = true;
            SetEmailMessage(null, Brand.Danger);
            ApplyEmailBusy();
            LayoutEmailCard();
            // Focus can throw when the box cannot take focus yet, and the switch to takeover
            // should stand anyway.
            try
            {
                _passwordBox.Focus();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Ignored while busy. The dialog closes before the handler runs, so whatever the handler
        /// opens is not behind a modal window; with no subscriber nothing happens.
        /// </summary>
        private void RequestSupport()
        {
            if (_emailBusy)
            {
                return;
            }
            EventHandler handler = SupportRequested;
            if (handler != null)
            {
                CloseEmailDialog();
                handler(this, EventArgs.Empty);
            }
        }

        private void RequestPasswordHelp()
        {
            if (_emailBusy)
            {
                return;
            }
            EventHandler handler = PasswordHelpRequested;
            // With no subscriber, a muted hint is shown instead. With one, the dialog closes, the
            // handler runs and the whole screen closes.
            if (handler == null)
            {
                SetEmailMessage("Пароль восстанавливается на экране входа в главном окне.",
                    Brand.TextMuted);
                return;
            }
            CloseEmailDialog();
            handler(this, EventArgs.Empty);
            CloseScreen();
        }

        private void RequestLogin()
        {
            if (_emailBusy)
            {
                return;
            }
            EventHandler handler = LoginRequested;
            if (handler == null)
            {
                SetEmailMessage("Войти можно на экране входа в главном окне.", Brand.TextMuted);
                return;
            }
            CloseEmailDialog();
            handler(this, EventArgs.Empty);
            CloseScreen();
        }

        /// <summary>
        /// The showcase variant has no busy check, and it reports through the flash line because
        /// the email card is not on screen.
        /// </summary>
        private void RequestLoginFromShowcase()
        {
            EventHandler handler = LoginRequested;
            if (handler == null)
            {
                SetFlash("Войти можно на экране входа в главном окне.");
                return;
            }
            handler(this, EventArgs.Empty);
            CloseScreen();
        }

        #endregion

        #region Email work

        private void SubmitEmail()
        {
            // Only one request at a time, and only on the email step.
            if (_emailBusy || _stage != Stage.Email)
            {
                return;
            }

            AuthApi.EmailProblem problem = AuthApi.CheckEmail(_emailBox.Text);
            if (problem != AuthApi.EmailProblem.None)
            {
                // Any local problem is logged as an invalid attempt before its message is shown.
                NoteEmailStep("invalid", PayFunnelLines.InvalidReason(problem));
            }
            if (problem == AuthApi.EmailProblem.Empty)
            {
                // An empty address has its own text, with a different wording on the after-pay
                // gate.
                SetEmailMessage(_emailAfterPay ? "Укажите почту, чтобы продолжить" : EmailRequiredText, Brand.Danger);
                return;
            }
            if (problem != AuthApi.EmailProblem.None)
            {
                SetEmailMessage(AuthApi.EmailProblemText(problem), Brand.Danger);
                return;
            }
            string email = AuthApi.NormalizeEmail(_emailBox.Text);

            // Preview mode, or a missing auth client, stops here, before any network call.
            if (_demo || _auth == null)
            {
                SetEmailMessage("Предпросмотр интерфейса: запросы отключены.", Brand.TextMuted);
                return;
            }

            _emailSuggestLink.Visible = false;
            _emailSuggestion = null;
            if (_emailNeedsPassword)
            {
                string password = _passwordBox.Text;
                if (string.IsNullOrEmpty(password))
                {
                    SetEmailMessage("Введите пароль от аккаунта.", Brand.Danger);
                    return;
                }
                // Signing in to another account needs the user to confirm leaving the current paid
                // account; cancelling leaves everything as it was.
                if (!LeavePaidAccountDialog.Confirm(TopLevelControl ?? this,
                    PayLoginCurrentAccount(), email, "pay_login"))
                {
                    return;
                }
                BeginLogin(email, password);
                return;
            }

            BeginEmailCheck(email);
        }

        /// <summary>
        /// Sets busy and hides the support link before the worker starts, so a stale link is not
        /// shown during the new check.
        /// </summary>
        private void BeginEmailCheck(string email)
        {
            _emailBusy = true;
            ApplyEmailBusy();
            if (_emailSupportShown)
            {
                _emailSupportShown = false;
                LayoutEmailCard();
            }
            SetEmailMessage("Проверяем почту…", Brand.TextMuted);

            ThreadPool.QueueUserWorkItem(delegate
            {
                EmailCheck check = null;
                EmailClaim claim = null;
                Exception failure = null;
                try
                {
                    // Runs off the UI thread: it gets a token, checks the address, and claims a
                    // deliverable address that has no account. Any exception is captured, not
                    // thrown on the worker.
                    string token = EnsureTokenForEmail(email);
                    check = _auth.CheckEmail(token, email);
                    // Свободная почта — аккаунт на неё создаём сразу, до оплаты.
                    if (check.Deliverable && !check.Exists)
                    {
                        claim = _auth.ClaimEmail(token, email);
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                EmailCheck capturedCheck = check;
                EmailClaim capturedClaim = claim;
                Exception capturedError = failure;
                // The outcomes are copied into locals and handed to OnUi, so all field and control
                // updates happen on the UI thread.
                OnUi(delegate { ApplyEmailCheck(email, capturedCheck, capturedClaim, capturedError); });
            });
        }

        private void ApplyEmailCheck(string email, EmailCheck check, EmailClaim claim, Exception error)
        {
            // Busy is cleared first, so the controls unlock whatever the outcome.
            _emailBusy = false;
            ApplyEmailBusy();
            // When the check ran from the plan picker before payment, any outcome that needs the
            // user's attention switches to the email step first, so the message has somewhere to
            // show.
            if (_stage == Stage.Pick && !_emailAfterPay && (error != null || check == null
                || !check.Deliverable || (check.Exists && !check.Mine)))
            {
                GoTo(Stage.Email);
            }

            if (error != null)
            {
                AppLog.Write("email_check_fail " + ErrorCode(error));
                ApiException ex = error as ApiException;
                // On the gate, a taken or departed address shows the taken state, not a password
                // prompt. A non-API error, status 0 or a status of 500 and above gets retry
                // wording; other errors fall through to the general handling.
                if (_emailAfterPay)
                {
                    if (ex != null && (ex.Code == "email_taken" || ex.Code == "departed_email"))
                    {
                        ShowGateTaken();
                        return;
                    }
                    if (ex == null || ex.StatusCode == 0 || ex.StatusCode >= 500)
                    {
                        SetEmailMessage("Нет связи с сервером. Проверьте интернет и нажмите «Готово» ещё раз.", Brand.Danger);
                        return;
                    }
                }
                // Before payment, a taken or departed address leads to the password takeover.
                if (ex != null && ex.Code == "email_taken")
                {
                    ShowPasswordStep();
                    return;
                }
                if (ex != null && ex.Code == "departed_email")
                {
                    ShowPasswordStep();
                    return;
                }
                if (ex != null && ex.Code == "bad_email_domain")
                {
                    // A rejected domain shows the server's suggestion and message, then re-lays
                    // out so the suggestion link appears.
                    ShowSuggestion(ex.Suggestion, email);
                    SetEmailMessage(AuthApi.ErrorMessage(error), Brand.Danger);
                    LayoutEmailCard();
                    return;
                }
                SetEmailMessage(AuthApi.ErrorMessage(error), Brand.Danger);
                // For any other error the message is shown, and the support link is added when
                // NewAccountPolicy asks for it.
                if (NewAccountPolicy.WantsSupport(error))
                {
                    _emailSupportShown = true;
                    LayoutEmailCard();
                }
                return;
            }

            if (check == null)
            {
                SetEmailMessage("Некорректный ответ сервера. Попробуйте ещё раз.", Brand.Danger);
                return;
            }
            // An undeliverable address gets the same suggestion treatment as a rejected domain.
            if (!check.Deliverable)
            {
                ShowSuggestion(check.Suggestion, email);
                SetEmailMessage("Письмо на этот адрес не дойдёт — проверьте домен почты.", Brand.Danger);
                LayoutEmailCard();
                return;
            }
            // An address that belongs to another account shows the taken state on the gate, and
            // the password takeover before payment.
            if (check.Exists && !check.Mine)
            {
                if (_emailAfterPay)
                {
                    ShowGateTaken();
                    return;
                }
                ShowPasswordStep();
                return;
            }

            // Reached only for an address that is deliverable and either free or the user's own.
            // The access-mail failure flag is set only when a claim was made and its mail was not
            // sent.
            SaveEmail(email);
            _accessMailFailed = claim != null && !claim.MailSent;
            AppLog.Write(claim != null ? "email_claimed" : "email_mine");
            NoteEmailStep(claim != null ? "new" : "own", null);
            ProceedToPay();
        }

        private void BeginLogin(string email, string password)
        {
            _emailBusy = true;
            ApplyEmailBusy();
            SetEmailMessage("Входим…", Brand.TextMuted);

            ThreadPool.QueueUserWorkItem(delegate
            {
                AccountState state = null;
                Exception failure = null;
                try
                {
                    // The login call sends the machine name and OS description along with the
                    // credentials.
                    state = _auth.Login(email, password, Environment.MachineName, AppSettings.OsDescription, "1.4.132");
                }
                catch (Exception ex)
                {
                    failure = ex;
                }

                AccountState capturedState = state;
                Exception capturedError = failure;
                OnUi(delegate { ApplyLogin(email, capturedState, capturedError); });
            });
        }

        private void ApplyLogin(string email, AccountState state, Exception error)
        {
            // Busy is cleared first, so the controls unlock on every path.
            _emailBusy = false;
            ApplyEmailBusy();

            if (error != null)
            {
                AppLog.Write("pay_login_fail " + ErrorCode(error));
                SetEmailMessage(AuthApi.ErrorMessage(error), Brand.Danger);
                return;
            }
            // A reply without a client token is treated as malformed, even when no error was
            // thrown.
            if (state == null || string.IsNullOrEmpty(state.ClientToken))
            {
                SetEmailMessage("Некорректный ответ сервера. Попробуйте ещё раз.", Brand.Danger);
                return;
            }

            // The token goes both into the field used for later requests and into the persistent
            // store, and the address is saved as settled.
            _clientToken = state.ClientToken;
            SessionFromPassword = true;
            SaveToken(state.ClientToken);
            SaveEmail(email);
            _accessMailFailed = false;
            AppLog.Write("pay_login_ok");
            NoteEmailStep("foreign", null);

            // The account state is applied only when the reply carries a status. The account line
            // is then refreshed, and ended sessions are passed to the session-limit form before
            // continuing.
            if (!string.IsNullOrEmpty(state.Status))
            {
                ApplyAccountOnUi(state);
            }
            LoadAccountLine();
            SessionLimitForm.ShowFor(FindForm(), state.EndedSessions);

            ProceedAfterLogin();
        }

        /// <summary>
        /// Takes one of three routes. The gate clears its flags, goes to Success and raises
        /// EmailGateDone, whose handler exceptions are only logged. A top-up returns to Upgrade and
        /// starts it. A plan returns to the picker with the deferred flag cleared and starts
        /// payment.
        /// </summary>
        private void ProceedToPay()
        {
            SetEmailMessage(null, Brand.Danger);
            if (_emailAfterPay)
            {
                _emailAfterPay = false;
                _gateTaken = false;
                GoTo(Stage.Success);
                EventHandler handler = EmailGateDone;
                if (handler != null)
                {
                    try { handler(this, EventArgs.Empty); }
                    catch (Exception ex) { AppLog.Write("email_gate_done_fail " + ex.GetType().Name); }
                }
                return;
            }
            if (_emailForTopup)
            {
                _emailForTopup = false;
                GoTo(Stage.Upgrade);
                StartTopup();
                return;
            }
            GoTo(Stage.Pick);
            _payEmailDeferred = false;
            BeginPay();
        }

        /// <summary>
        /// Demo mode and empty addresses are ignored. _emailSettled is set before storing, so a
        /// failed write still stops this window from asking again.
        /// </summary>
        private void SaveEmail(string email)
        {
            if (_demo || string.IsNullOrEmpty(email))
            {
                return;
            }
            _emailSettled = true;
            try
            {
                AppSettings.AccountEmail = email;
            }
            catch (Exception ex)
            {
                AppLog.Write("email_save_fail " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Stores the token through DpapiStore; a failure is only logged and does not stop the
        /// login flow.
        /// </summary>
        private static void SaveToken(string token)
        {
            try
            {
                new DpapiStore(null).Save(token);
            }
            catch (Exception ex)
            {
                AppLog.Write("token_save_fail " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Auto-renew applies only to plans that offer it and are not top-up packages.
        /// </summary>
        public static bool AutoRenewFor(BillingPlan plan)
        {
            if (plan == null || !plan.AutoRenewAvailable)
            {
                return false;
            }
            return !IsTopupCode(plan.Code);
        }

        /// <summary>
        /// A top-up code is recognised by a case-sensitive ordinal prefix.
        /// </summary>
        public static bool IsTopupCode(string code)
        {
            return !string.IsNullOrEmpty(code)
                && code.StartsWith("traffic_", StringComparison.Ordinal);
        }

        private void StartPayment()
        {
            // Needs no payment already running, the picker stage, and a selected plan that came
            // from the server.
            if (_payInProgress || _stage != Stage.Pick)
            {
                return;
            }
            BillingPlan plan = SelectedPlan();
            if (plan == null || !_plansFromServer)
            {
                return;
            }

            if (!_demo)
            {
                AppLog.Write(PayFunnelLines.PayClicked(_funnelSource));
            }

            SetFlash(null);
            // Clearing the abandoned-payment state re-lays out the picker before moving on.
            if (_abandonedPay)
            {
                _abandonedPay = false;
                LayoutPick(_showcaseShown);
            }

            // Превью: платежа и ссылки не будет.
            if (_demo)
            {
                _confirmationUrl = null;
                _openUrl = null;
                _paymentId = null;
                _payingAmount = FormatRub(EffectiveRub(plan));
                _openedInBrowser = true;
                _openedByShellOnly = false;
                _checking = false;
                _waitNoteText = null;
                GoTo(Stage.Waiting);
                return;
            }

            // Payment needs either a client token or a way to acquire one.
            if (string.IsNullOrEmpty(_clientToken) && _acquireToken == null)
            {
                SetFlash("Аккаунт ещё не создан. Закройте окно и нажмите «Подключить».");
                return;
            }

            bool repeat = false;
            // Both the repeat-payment and downgrade confirmations must pass. The repeat answer is
            // kept for the rest of this payment.
            if (!ConfirmRepeatPay(FindForm(), IsTopupCode(plan.Code), _account, out repeat))
            {
                return;
            }
            if (!ConfirmDowngrade(plan))
            {
                return;
            }
            _repeatAskedThisPay = repeat;

            // The email decision: Ask opens the email step, CheckTyped checks an address typed for
            // the receipt, and any other result starts payment, with Defer noted in the log.
            EmailBeforePay next = EmailBeforePayNow(false);
            if (next == EmailBeforePay.Ask)
            {
                _emailForTopup = false;
                GoTo(Stage.Email);
                return;
            }
            if (next == EmailBeforePay.CheckTyped)
            {
                StartTypedReceiptCheck(TypedReceiptEmail());
                return;
            }
            // With Defer the email is asked for after payment, through the gate.
            _payEmailDeferred = next == EmailBeforePay.Defer;
            if (_payEmailDeferred)
            {
                AppLog.Write(EmailAfterPay.DeferredLine(_funnelSource));
            }
            BeginPay();
        }

        private EmailBeforePay EmailBeforePayNow(bool serverAskedEmail)
        {
            // Demo mode or a missing auth client always skips the email step; otherwise the choice
            // is delegated to EmailAfterPay.BeforePay.
            if (_demo || _auth == null)
            {
                return EmailBeforePay.Skip;
            }
            return EmailAfterPay.BeforePay(!NeedsEmailStep(), !string.IsNullOrEmpty(_clientToken),
                SignInRequired, serverAskedEmail, TypedReceiptEmail() != null);
        }

        #endregion

        #region Pay gate

        public event EventHandler EmailGateDone;

        internal bool EmailGateShown
        {
            // The gate is the email stage entered in after-pay mode.
            get { return _stage == Stage.Email && _emailAfterPay; }
        }

        /// <summary>Решить: показать экран сразу или только после опроса оплаты.</summary>
        internal void EnterEmailGate(string reason)
        {
            // Does nothing when the gate is already shown. While a payment is being waited on, the
            // gate waits for a poll first.
            if (EmailGateShown)
            {
                return;
            }
            if (_stage == Stage.Waiting && !string.IsNullOrEmpty(_paymentId))
            {
                DeferEmailGateUntilPoll(reason);
                return;
            }
            ShowEmailGate(reason);
        }

        private void DeferEmailGateUntilPoll(string reason)
        {
            // Only the first request starts a poll. Later ones just replace the reason, so
            // EnterGateAfterPoll uses the latest.
            bool firstRequest = _gateAfterPoll == null;
            _gateAfterPoll = reason;
            if (!firstRequest)
            {
                return;
            }
            if (_demo)
            {
                OnUi(EnterGateAfterPoll);
                return;
            }
            AppLog.Write("email_gate_wait_poll reason=" + reason);
            // The payment id is copied before the worker starts, so the poll uses the id current
            // at request time.
            string paymentId = _paymentId;
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Apply the catch-up snapshot before opening the gate.
                PollWorker(paymentId, true);
                OnUi(EnterGateAfterPoll);
            });
        }

        private void EnterGateAfterPoll()
        {
            // The pending reason is consumed. Nothing opens if it was cleared, the form already
            // reached Success, or the gate is already up.
            string reason = _gateAfterPoll;
            _gateAfterPoll = null;
            if (reason == null || _stage == Stage.Success || EmailGateShown)
            {
                return;
            }
            ShowEmailGate(reason);
        }

        /// <summary>Пометка воронки: окно закрыли на экране почты.</summary>
        internal void NoteGateWindowHidden()
        {
            // Logged at most once per showing of the gate; ShowEmailGate resets the flag.
            if (!EmailGateShown || _gateHiddenNoted)
            {
                return;
            }
            _gateHiddenNoted = true;
            if (!_demo)
            {
                AppLog.Write(EmailAfterPay.GateResultLine("hidden", null));
            }
        }

        private void ShowEmailGate(string reason)
        {
            // Closes any pre-payment dialog and sets after-pay mode, clearing the top-up and
            // takeover flags, before GoTo, so the email stage is entered in gate mode.
            _gateAfterPoll = null;
            _gateHiddenNoted = false;
            CloseEmailDialog();
            _emailAfterPay = true;
            _gateTaken = false;
            _emailForTopup = false;
            _emailNeedsPassword = false;
            if (!_demo)
            {
                AppLog.Write(EmailAfterPay.GateShownLine(reason));
            }
            GoTo(Stage.Email);
        }

        private void ShowGateTaken()
        {
            // _gateTaken keeps the back link visible on the gate, and the support link is shown
            // beside the message.
            _gateTaken = true;
            NoteEmailStep("taken", null);
            _emailSupportLink.Text = "Написать в поддержку";
            _emailSupportShown = true;
            SetEmailMessage("На эту почту уже есть аккаунт. Подписка, которую вы оплатили, — на этом компьютере. Укажите другую почту или напишите нам — разберёмся.", Brand.Danger);
            LayoutEmailCard();
        }

        /// <summary>
        /// Centres the title, lead and card vertically as one block in the given page height,
        /// within a fixed column centred horizontally. The lead gets a balanced wrap width and is
        /// centred within the column. _gateBottom records where the block ends.
        /// </summary>
        private void LayoutGatePage(int pageHeight)
        {
            if (_gateTitle == null || _emailCard == null)
            {
                return;
            }
            int width = S(WaitColumn);
            int left = (_emailPage.Width - width) / 2;

            _gateTitle.Text = DoneTitleText;
            _gateLead.Text = "Остался один шаг — укажите почту. К ней привяжем подписку: по ней вы войдёте на другом компьютере или телефоне и вернёте доступ, если переустановите систему.";
            int titleH = MeasureCentered(_gateTitle.Text, _gateTitle.Font, width);
            int leadWidth = PlainText.BalancedWidth(this, _gateLead.Text, _gateLead.Font, width);
            int leadH = MeasureCentered(_gateLead.Text, _gateLead.Font, leadWidth);

            // The block height is title, 8 units, lead, 24 units, then the card height; the same
            // gaps are applied below.
            int totalH = titleH + S(8) + leadH + S(24) + _emailCard.Height;
            int y = ShowcaseLayout.CenteredTop(pageHeight, totalH, S(16));
            _gateTitle.SetBounds(left, y, width, titleH);
            y += titleH + S(8);
            _gateLead.SetBounds(left + (width - leadWidth) / 2, y, leadWidth, leadH);
            y += leadH + S(24);
            _emailCard.Location = new Point((_emailPage.Width - _emailCard.Width) / 2, y);
            y += _emailCard.Height;
            _gateBottom = y;
        }

        #endregion

        #region Стыки

        private bool NeedsEmailStep()
        {
            return EmailStepRequired(_demo, _auth != null, KnownEmail(), _emailSettled);
        }

        /// <summary>Нужен ли шаг почты перед оплатой.</summary>
        /// <param name="demo">предпросмотр — запросы выключены.</param>
        /// <param name="hasAuth">есть клиент для запросов к серверу.</param>
        /// <param name="knownEmail">почта, уже известная окну.</param>
        /// <param name="settledHere">почту в этом окне уже приняли.</param>
        internal static bool EmailStepRequired(bool demo, bool hasAuth, string knownEmail,
            bool settledHere)
        {
            // No email step in preview mode, without an auth client, or once an address was
            // accepted in this window; otherwise it is needed only when no stored address exists
            // or it is all whitespace.
            if (demo || !hasAuth || settledHere)
            {
                return false;
            }
            return knownEmail == null || knownEmail.Trim().Length == 0;
        }

        /// <summary>Почта, известная окну — с которой клиент уже вошёл.</summary>
        private static string KnownEmail()
        {
            // Reading settings may throw, and that is treated as no known address; a blank value
            // also yields null.
            try
            {
                string email = AppSettings.AccountEmail;
                string trimmed = email == null ? null : email.Trim();
                return string.IsNullOrEmpty(trimmed) ? null : trimmed;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Describes the signed-in account for the leave-paid-account confirmation. It is null when
        /// no account state is loaded, and Paid is true only for the exact status "active".
        /// </summary>
        internal AuthCurrentAccount PayLoginCurrentAccount()
        {
            AccountState state = _account;
            if (state == null)
            {
                return null;
            }
            return new AuthCurrentAccount
            {
                Email = KnownEmail(),
                ExpireAt = state.ExpireAt,
                Paid = string.Equals(state.Status, "active", StringComparison.Ordinal)
            };
        }

        #endregion
    }
}
