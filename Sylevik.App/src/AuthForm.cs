/*
 * Drives a borderless account dialog through six modes: sign-in, registration, email-code
 * confirmation, password recovery, password reset and a final screen. Each mode change rebuilds
 * the scrollable sheet while the title bar stays in place. Each submit validates input on the UI
 * thread, then Run executes the network call on a thread-pool worker and posts the outcome back
 * through OnUi, which either advances the mode or writes an error into a slot reserved under the
 * fields. Registration may first obtain a client token through the NewAccountSession callback or a
 * trial request. It keeps the password for resending the code, and after verification it claims a
 * pending invite code for the same session. Login, verification and reset store the returned
 * account state, email and client token; owners read Result, ClientToken and SessionFromPassword
 * after the dialog closes and handle SupportRequested themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // Вход, регистрация, подтверждение почты и восстановление пароля. Окно шириной
    // 600 px; режимы перестраивают только содержимое листа.

    public sealed partial class AuthForm : Form
    {
        /// <summary>
        /// Design width of the window in unscaled units. BuildMode derives the sheet and column
        /// widths from it, and ApplyHeight sets the client width to its scaled value.
        /// </summary>
        private const int WindowWidth = 600;
        /// <summary>
        /// Horizontal margin on each side of the sheet, and also the top and bottom gap of the
        /// content, in design units.
        /// </summary>
        private const int Pad = 16;

        /// Отступ содержимого внутри карточки.
        private const int CardInset = 0;

        // Ширина колонки полей и размер логотипа.
        internal const int Column = 360;
        /// <summary>
        /// Used both as the logo square and as the height of the primary button. ApplyHeight also
        /// adds it to the window height above the content.
        /// </summary>
        internal const int LogoSize = 44;
        /// <summary>
        /// Height reserved for the error line even when it is empty, so the button below does not
        /// move when a message appears. FitMessageSlot enlarges it for longer text.
        /// </summary>
        private const int MessageSlotHeight = 24;

        /// <summary>
        /// Account endpoints for login, register, verify, recover and reset. It is null in preview,
        /// and then Run skips all work.
        /// </summary>
        private readonly AuthApi _auth;
        /// <summary>
        /// Used only during registration, to request a trial client token when no token is known
        /// yet.
        /// </summary>
        private readonly TrialApi _api;
        /// <summary>
        /// Preview windows show sample data, make no network calls and never save the email or
        /// token.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// Current screen. Every assignment is followed by BuildMode so that the controls match it.
        /// </summary>
        private Mode _mode = Mode.Login;
        /// <summary>
        /// Set while a background call runs. Submit, SwitchTo, Resend, OpenInvite and the support
        /// link ignore input while it is set.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Normalized email carried across rebuilds, because BuildMode disposes the text box that
        /// held it.
        /// </summary>
        private string _email = string.Empty;
        /// <summary>
        /// Registration password, kept while in Code mode so Resend can repeat the registration. It
        /// is cleared on leaving that mode, on the final screen and on disposal.
        /// </summary>
        private string _pendingPassword = string.Empty;
        private string _doneTitle = string.Empty;
        private string _doneText = string.Empty;
        /// <summary>
        /// Client token used for registration. It starts as the constructor value and is replaced
        /// by a new-account session, a trial token or a token returned by a successful call.
        /// </summary>
        private string _clientToken;
        /// <summary>
        /// Persists client tokens. SaveToken logs and swallows its failures, so a storage error
        /// does not fail the sign-in.
        /// </summary>
        private readonly DpapiStore _tokenStore = new DpapiStore(null);

        /// <summary>
        /// Hosts the sheet; _content is its inner panel, and every mode's controls are placed
        /// there.
        /// </summary>
        private ScrollHost _scroll;
        /// <summary>
        /// Every link created for the current sheet, so SetBusy can disable them together. It is
        /// cleared on each rebuild.
        /// </summary>
        private readonly List<Control> _links = new List<Control>();
        private Panel _content;
        private TitleBar _bar;
        /// <summary>
        /// These references point into the current sheet. BuildMode nulls them before disposing the
        /// old controls, and later code checks them for null and IsDisposed before use.
        /// </summary>
        private TextBox _emailBox;
        private TextBox _passwordBox;
        private LabeledField _emailField;
        private LabeledField _passwordField;
        private CodeInput _codeBox;
        private Label _messageLabel;
        private Label _purposeLabel;
        private Control _supportLink;
        private FlatButton _submitButton;
        /// <summary>
        /// Control focused by FocusFirstField. The first field added sets it, unless a caller
        /// overrides it afterwards.
        /// </summary>
        private Control _focusTarget;
        /// <summary>
        /// Whether the registration caption promises a trial. WithdrawTrialPromise turns it off
        /// when the server requires sign-in.
        /// </summary>
        private bool _trialOffer = true;

        /// Выдаёт сессию для нового аккаунта при регистрации без клиентского токена.
        /// Второй аргумент — отказ сервера на /v1/trial, либо null при первом вызове.
        internal Func<string, ApiException, string> NewAccountSession;

        /// Вызывается с фонового потока регистрации, когда сервер выдал пробный период.
        internal Action<AccountState> TrialAnswered;

        /// Зачем нужна почта — подпись под заголовком входа.
        internal const string SignInPurpose = "Почта нужна, чтобы вернуть подписку после переустановки Windows или на другом компьютере";

        /// <summary>
        /// When set, this text replaces the default sign-in caption; null or empty restores the
        /// default.
        /// </summary>
        private string _signInNotice;            // сообщение вместо подписи при входе
        /// <summary>
        /// Set when ShowSignInNotice is called before the handle exists. OnLoad then applies the
        /// notice before fitting the window to the screen.
        /// </summary>
        private bool _signInNoticePending;

        internal const string VerifiedSub = "Теперь вы сможете войти по почте с любого устройства";

        internal const string ResetDoneSub = "Вы вошли на этом устройстве; остальные сессии завершены";

        internal const string CodeResent = "Отправили код ещё раз";

        /// Строка над главным текстом финального экрана — начисленные дни.
        private string _doneBonus;

        /// <summary>
        /// Texts for the optional invite code. InviteInvalid is shown when the parsed input is
        /// neither empty nor valid.
        /// </summary>
        internal const string InviteToggleText = "Есть код приглашения";
        internal const string InviteLabel = "Код приглашения (необязательно)";
        internal const string InviteHint = "Если Sylevik вам посоветовал друг — вставьте код из его приглашения (например, K7MPQ2) или всю ссылку. Нет кода — оставьте поле пустым";
        internal const string InviteInvalid = "Код — это латинские буквы и цифры, например K7MPQ2. Проверьте его или очистите поле";
        internal const string InviteResultTitle = "Код приглашения";

        /// <summary>
        /// Once opened, the invite field stays shown for the rest of the dialog's life, including
        /// after mode switches.
        /// </summary>
        private bool _inviteOpen;                // поле кода приглашения раскрыто
        private LabeledField _inviteField;
        private FlatButton _inviteToggle;
        /// <summary>
        /// Set after a successful registration call. ClaimPendingInvite uses the code only if the
        /// client token at that point still equals the token stored next to it.
        /// </summary>
        private string _pendingInvite;           // код приглашения и сессия, для которой его применить после подтверждения
        private string _pendingInviteToken;
        /// <summary>
        /// Invite text kept across rebuilds. A non-empty value also makes BuildFields show the
        /// field instead of the toggle link.
        /// </summary>
        private string _inviteText = string.Empty;

        /// Токен, с которым окно открыто.
        private readonly string _openedToken;
        /// <summary>
        /// Preview-only flag, consumed once in OnShown.
        /// </summary>
        private bool _previewLeavePaid;   // предпросмотр "leave-paid": показать подтверждение ухода с платного аккаунта

        /// <summary>
        /// Height of a row of text links, in design units.
        /// </summary>
        private const int LinkHeight = 28;

        /// <summary>
        /// Set by ShowSupportDoor. It only takes effect in Login mode, through SupportDoorPinned.
        /// </summary>
        private bool _supportDoor;   // вход невозможен — вместо него предлагается поддержка

        /// Аккаунт на момент открытия окна — для подтверждения ухода с платного аккаунта
        /// и подсчёта начисленных дней.
        internal AuthCurrentAccount CurrentAccount { get; set; }

        /// Null, пока входа не было.
        public AccountState Result { get; private set; }

        /// Сессия получена входом по паролю или сменой пароля.
        public bool SessionFromPassword { get; private set; }

        /// <summary>
        /// Raised synchronously on the UI thread when the user asks for support. It is not raised
        /// while a call is running.
        /// </summary>
        public event System.EventHandler SupportRequested;

        /// <summary>
        /// Setting this does not rebuild the sheet, so the change shows on the next BuildMode, for
        /// example on switching to registration.
        /// </summary>
        public bool TrialOffer
        {
            get { return _trialOffer; }
            set { _trialOffer = value; }
        }

        internal static string RegisterPurpose(bool trialOffer)
        {
            // Without a trial offer, the caption only speaks about restoring the subscription.
            if (!trialOffer)
            {
                return "Подтвердите почту — по ней вернёте подписку после переустановки Windows или на другом компьютере";
            }
            return "Подтвердите почту — продлим пробный доступ. По ней же вернёте подписку после переустановки Windows";
        }

        /// <summary>
        /// Optional. When null, invite input is hidden outside preview and no claim is attempted.
        /// </summary>
        internal ReferralApi Referral { get; set; }

        /// <summary>
        /// Invite input is offered when a referral client is set, and always in preview so that its
        /// layout can be inspected.
        /// </summary>
        private bool InviteAvailable { get { return _preview || Referral != null; } }

        private string LoginPurpose()
        {
            return !string.IsNullOrEmpty(_signInNotice) ? _signInNotice : SignInPurpose;
        }

        /// Клиентский токен: из результата входа, иначе тот, что известен окну.
        public string ClientToken => Result != null && !string.IsNullOrEmpty(Result.ClientToken) ? Result.ClientToken : _clientToken;

        /// <summary>
        /// Public constructor for real use: it starts on Login with no message, not busy, and with
        /// the trial offer on.
        /// </summary>
        public AuthForm(AuthApi auth, TrialApi api, string clientToken)
            : this(auth, api, clientToken, preview: false, mode: Mode.Login, message: null, busy: false, trialOffer: true, doneBonus: null, inviteText: null)
        {
        }

        private AuthForm(AuthApi auth, TrialApi api, string clientToken,
            bool preview, Mode mode, string message, bool busy, bool trialOffer, string doneBonus,
            string inviteText)
        {
            // All fields are assigned before Build, because Build and BuildMode read the mode,
            // invite state and bonus text.
            _doneBonus = doneBonus;
            // A non-null invite text, even an empty one, opens the invite field from the start.
            if (inviteText != null) { _inviteOpen = true; _inviteText = inviteText; }
            _auth = auth;
            _api = api;
            _clientToken = clientToken;
            // _openedToken never changes afterwards. SubmitVerify compares it with _clientToken to
            // tell whether CurrentAccount still describes the account being verified.
            _openedToken = clientToken;
            _preview = preview;
            _mode = mode;
            _trialOffer = trialOffer;
            Build();
            // The message and busy state can only be applied after Build, because they write into
            // the label and button that Build creates.
            if (!string.IsNullOrEmpty(message)) ShowError(message);
            if (busy) SetBusy(true);
            Dpi.ApplyDesignScale(this);
        }

        /// Только для окна предпросмотра.
        public static AuthForm CreateForPreview(string state)
        {
            // The state key ignores case and surrounding spaces. A '-error' suffix shows the
            // mode's sample error and '-busy' shows the busy button. Only one suffix is stripped,
            // and '-error' wins: 'Code-Error' becomes key 'code' with error true and busy false.
            var key = (state ?? string.Empty).Trim().ToLowerInvariant();
            var error = key.EndsWith("-error", StringComparison.Ordinal);
            var busy = key.EndsWith("-busy", StringComparison.Ordinal);
            if (error) key = key.Substring(0, key.Length - "-error".Length);
            else if (busy) key = key.Substring(0, key.Length - "-busy".Length);

            var mode = Mode.Login;
            // Default sample error for Login. It is shown only when the key ended in '-error'.
            var message = "Неверная почта или пароль";
            bool trialOffer = true;
            // register-paid and register-invite are registration variants: the first hides the
            // trial promise, the second opens the invite field prefilled with a sample code.
            if (key == "register-paid") { key = "register"; trialOffer = false; } // оффер пробного скрыт

            string inviteText = null;
            if (key == "register-invite") { key = "register"; inviteText = "K7MPQ2"; }

            if (key == "register")
            {
                mode = Mode.Register;
                message = "Эта почта уже привязана к другому аккаунту";
            }
            else if (key == "code")
            {
                mode = Mode.Code;
                message = "Код не найден, истёк или уже использован";
            }
            else if (key == "recover")
            {
                mode = Mode.Recover;
                message = "Слишком много попыток. Попробуйте через 2 мин.";
            }
            else if (key == "reset")
            {
                mode = Mode.Reset;
                message = "Пароль должен быть не короче 8 символов";
            }
            else if (key == "done" || key == "done-days")
            {
                // done-days also shows a bonus line. Any unknown key falls back to Login.
                mode = Mode.Done;
            }

            // VerifyBonusText(3) gives the same bonus line that a real verification crediting
            // three days would show.
            var doneBonus = key == "done-days" ? VerifyBonusText(3) : null;
            var auth = new AuthForm(null, null, null,
                preview: true, mode: mode, message: error ? message : null, busy: busy, trialOffer: trialOffer, doneBonus: doneBonus, inviteText: inviteText);

            // Notices and extra states are applied after construction through the same methods
            // real callers use. Keys starting with revoked give a sign-in notice; other keys give
            // null.
            var notice = RevokedPreviewNotice(key);
            if (notice != null) auth.ShowSignInNotice(notice);
            if (key == "paid-no-email")
            {
                auth.ShowSignInNotice("Вы оплатили подписку на этом компьютере, но не указали почту, поэтому войти нечем. Напишите нам — восстановим доступ.");
                // paid-no-email replaces the login fields with the single support button.
                auth.ShowSupportDoor();
            }
            if (key == "leave-paid")   // подтверждение ухода с платного аккаунта
            {
                // leave-paid sets up a paid account expiring in 20 days, so that OnShown can open
                // the leave-paid confirmation once.
                auth.CurrentAccount = new AuthCurrentAccount { Email = "ivan@example.com", ExpireAt = DateTime.UtcNow.AddDays(20).ToString("o", CultureInfo.InvariantCulture), Paid = true };
                auth._previewLeavePaid = true;
            }
            return auth;
        }

        /// Тексты о завершённой сессии для предпросмотра.
        private static string RevokedPreviewNotice(string name)
        {
            // Each case builds a session-end context and lets RevokedSessionPolicy produce the
            // text; plain 'revoked' passes a null context.
            switch (name)
            {
                case "revoked":       return RevokedSessionPolicy.SignInTextFor(null);
                case "revoked-limit": return RevokedSessionPolicy.SignInTextFor(new SessionEndContext { Reason = "session_limit", HasBy = true, ByDeviceName = "Pixel 7", ByPlatform = "android", DeviceLimit = 2 });
                case "revoked-phone": return RevokedSessionPolicy.SignInTextFor(new SessionEndContext { Reason = "session_limit", HasBy = true, ByPlatform = "android", DeviceLimit = 1 });
                case "revoked-cap":   return RevokedSessionPolicy.SignInTextFor(new SessionEndContext { Reason = "session_cap", HasBy = true, ByDeviceName = "DESKTOP-7K2QF", ByPlatform = "windows" });
                case "revoked-noby":  return RevokedSessionPolicy.SignInTextFor(new SessionEndContext { Reason = "session_limit" });
                case "revoked-reset": return RevokedSessionPolicy.SignInTextFor(new SessionEndContext { Reason = "password_reset" });
                default: return null;
            }
        }

        // Построение.

        private void Build()
        {
            // Sets up the borderless window chrome once. BuildMode, at the end, produces the
            // mode-specific content.
            Text = "Sylevik — аккаунт";
            // DPI auto-scaling uses a 96 DPI design basis.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = _preview ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding leaves room for the border that OnPaint draws around the
            // window.
            Padding = new Padding(1);
            // KeyPreview lets OnKeyDown see Escape and Enter before the focused field does.
            KeyPreview = true;

            // Preview shows a sample address in the email field. Real use starts empty until
            // PrefillEmail or user input.
            _email = _preview ? "ivan@example.com" : string.Empty;
            // Default final-screen texts. ShowDone replaces them before switching to Done.
            _doneTitle = "Почта подтверждена";
            _doneText = VerifiedSub;

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg, CenterContent = true };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            _bar = new TitleBar { Text = "Аккаунт", ShowMinimize = false, TitleMode = SectionTitleMode.None };
            // The title bar's close button behaves like Escape.
            _bar.CloseRequested += (a, b) => CancelAndClose();
            Controls.Add(_bar);

            BuildMode();
        }

        /// Перестраивает только содержимое листа. Заголовок окна (_bar) остаётся, чтобы
        /// окно не дёргалось между режимами. Место под ошибку резервируется
        /// всегда — иначе кнопка прыгала бы, как только появилась надпись.
        private void BuildMode()
        {
            // Layout is suspended while the whole sheet is rebuilt, and resumed once its height is
            // set.
            _content.SuspendLayout();
            var old = new List<Control>();
            // Children are copied out before clearing, so disposal does not run over the live
            // collection while it changes.
            foreach (Control child in _content.Controls) old.Add(child);
            _content.Controls.Clear();
            // Old controls are disposed after removal. Their references are nulled next so that no
            // later call touches a disposed box.
            foreach (var child in old) child.Dispose();
            _emailBox = null;
            _passwordBox = null;
            _emailField = null;
            _passwordField = null;
            _codeBox = null;
            _messageLabel = null;
            _purposeLabel = null;
            _inviteField = null;
            _inviteToggle = null;
            _supportLink = null;
            _submitButton = null;
            _focusTarget = null;
            _links.Clear();

            // At scale 1: outerWidth = 600 - 2 = 598, innerWidth = 598 - 32 = 566, column =
            // min(566, 360) = 360 and columnX = (598 - 360) / 2 = 119, so the column is centred.
            int outerWidth = S(WindowWidth) - Padding.Horizontal;
            int innerWidth = outerWidth - S(Pad) * 2 - S(CardInset) * 2;
            int column = Math.Min(innerWidth, S(Column));
            int columnX = Math.Max(0, (outerWidth - column) / 2);

            // cy is the running vertical position in the sheet; each block adds its height and gap
            // to it.
            int cy = S(Pad);
            var title = ModeTitle();

            // Финал: галочка в кружке.
            if (_mode == Mode.Done)
            {
                // The final screen shows a 56-unit success mark instead of the 44-unit logo.
                var mark = S(56);
                _content.Controls.Add(new GlyphCircle {
                    Glyph = LineIcons.Glyph.Check,
                    Tone = GlyphTone.Success,
                    Bounds = new Rectangle((outerWidth - mark) / 2, cy, mark, mark),
                    BackColor = Brand.Bg,
                });
                cy += mark + S(16);
            }
            else
            {
                _content.Controls.Add(new AuthLogo {
                    Bounds = new Rectangle((outerWidth - S(LogoSize)) / 2, cy, S(LogoSize), S(LogoSize)),
                });
                cy += S(LogoSize) + S(16);
            }

            // The title height is measured with wrapping at the column width, so a long title
            // takes several lines without overlapping the next block.
            var titleH = MeasureHeight(title, Brand.FontHeadlineSmall, column);
            _content.Controls.Add(Caption(title, new Rectangle(columnX, cy, column, titleH),
                Brand.FontHeadlineSmall, Brand.Text, Brand.Bg, ContentAlignment.TopCenter));
            cy += titleH + S(8);

            if (_mode == Mode.Done && !string.IsNullOrEmpty(_doneBonus))
            {
                // The bonus line appears only on the final screen, and only when days were
                // credited.
                var bonusH = MeasureHeight(_doneBonus, Brand.FontTitleMedium, column);
                _content.Controls.Add(Caption(_doneBonus, new Rectangle(columnX, cy, column, bonusH),
                    Brand.FontTitleMedium, Brand.Accent, Brand.Bg, ContentAlignment.TopCenter));
                cy += bonusH + S(8);
            }

            // Caption below the title: the final text on Done, the trial-dependent text on
            // Register, the notice or default on Login, and a mode hint otherwise. An empty hint
            // adds no label.
            var hint = _mode == Mode.Done ? _doneText
                : _mode == Mode.Register ? RegisterPurpose(_trialOffer)
                : _mode == Mode.Login ? LoginPurpose()
                : ModeHint();
            if (hint.Length > 0)
            {
                var hintH = MeasureHeight(hint, Brand.FontBody, column);
                var hintLabel = Caption(hint, new Rectangle(columnX, cy, column, hintH),
                    Brand.FontBody, Brand.TextMuted, Brand.Bg, ContentAlignment.TopCenter);
                _content.Controls.Add(hintLabel);
                // The Login and Register captions are kept so ApplyLoginPurpose and
                // WithdrawTrialPromise can rewrite them in place.
                if (_mode == Mode.Login || _mode == Mode.Register) _purposeLabel = hintLabel;
                // A rebuild after load already uses the current notice text, so a pending in-place
                // update is no longer needed.
                if (_mode == Mode.Login && IsHandleCreated) _signInNoticePending = false;
                cy += hintH;
            }

            // Gap above the card, equal to the message slot height.
            cy += S(MessageSlotHeight);

            // The card holds the fields, message slot, button and links. Its height is set after
            // all of them are placed.
            var card = new BufferedPanel
            {
                Location = new Point(columnX, cy),
                Width = column,
                BackColor = Brand.Bg,
            };
            _content.Controls.Add(card);

            // From here on, positions are relative to the card, whose width is the column.
            innerWidth = column;
            int y = S(CardInset);

            // The final screen and the pinned support door have no fields and no message slot,
            // only the button.
            if (!(_mode == Mode.Done || SupportDoorPinned))
            {
                BuildFields(card, innerWidth, ref y);
                // Pulls the message slot 8 units up into the 12-unit gap left after the last
                // field.
                y -= S(8);
                // Code mode centres the message under the centred code boxes; other modes align it
                // left with the fields.
                _messageLabel = Caption(string.Empty, new Rectangle(S(CardInset), y, innerWidth, S(MessageSlotHeight)),
                    Brand.FontBodySmall, Brand.Danger, Brand.Bg,
                    _mode == Mode.Code ? ContentAlignment.TopCenter : ContentAlignment.TopLeft);
                card.Controls.Add(_messageLabel);
                y += S(MessageSlotHeight);
            }

            // The button has the logo's height and the full column width. SetBusy swaps its
            // caption while a call runs.
            _submitButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Font = Brand.FontButton,
                Text = SubmitTitle(),
                Bounds = new Rectangle(S(CardInset), y, innerWidth, S(LogoSize)),
                BackColor = Brand.Bg,
            };
            _submitButton.Click += (a, b) => Submit();
            card.Controls.Add(_submitButton);
            y += S(LogoSize);
            // With the support door, the button is the only control, so it takes focus.
            if (SupportDoorPinned) _focusTarget = _submitButton;

            // BuildLinks places its row 12 units below the button. When it adds nothing, no space
            // is reserved.
            int linksHeight = SupportDoorPinned ? 0 : BuildLinks(card, innerWidth, y + S(12));
            y += linksHeight > 0 ? S(12) + S(LinkHeight) : 0;

            // Card height is its content bottom plus the inset, which is 0 here.
            card.Height = y + S(CardInset);

            // Total sheet height: the card's top, its height and the bottom margin.
            int contentHeight = cy + card.Height + S(Pad);
            ApplyHeight(contentHeight);
            _scroll.ScrollToTop(); // строго после высоты
            _content.ResumeLayout();
            // Focus is applied after layout resumes, so the target is already in place.
            FocusFirstField();
        }

        // Поля по режимам.

        private void BuildFields(Control card, int innerWidth, ref int cy)
        {
            switch (_mode)
            {
                case Mode.Login:
                    _emailField = AddTextField(card, ref cy, innerWidth, "Почта", _email, false);
                    _passwordField = AddTextField(card, ref cy, innerWidth, "Пароль", string.Empty, true);
                    break;

                case Mode.Register:
                    _emailField = AddTextField(card, ref cy, innerWidth, "Почта", _email, false);
                    _passwordField = AddTextField(card, ref cy, innerWidth, "Пароль", string.Empty, true);
                        // Moves back 8 units so the rule caption sits close under the password
                        // field, then advances past the caption plus an 8-unit gap.
                        cy -= S(8);
                        // Подсказка с правилом пароля под полем.
                        var rule = PasswordRule();
                        var ruleH = MeasureHeight(rule, Brand.FontBodySmall, innerWidth - S(16));
                        card.Controls.Add(Caption(rule,
                            new Rectangle(S(CardInset) + S(16), cy + S(4), innerWidth - S(16), ruleH),
                            Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.TopLeft));
                        cy += S(4) + ruleH + S(8);
                    // When invite input is available, an invite that was opened or already filled
                    // shows as a field; otherwise a link offers to open it.
                    if (InviteAvailable)
                    {
                        if (_inviteOpen || _inviteText.Length > 0) AddInviteField(card, ref cy, innerWidth);
                        else AddInviteToggle(card, ref cy);
                    }
                    break;

                case Mode.Code:
                    _codeBox = AddCodeField(card, ref cy, innerWidth);
                    break;

                case Mode.Recover:
                    _emailField = AddTextField(card, ref cy, innerWidth, "Почта", _email, false);
                    break;

                case Mode.Reset:
                    _codeBox = AddCodeField(card, ref cy, innerWidth);
                    _passwordField = AddTextField(card, ref cy, innerWidth, "Новый пароль", string.Empty, true);
                    break;
            }
            // Modes without an email or password field leave the matching box null.
            _emailBox = _emailField?.Box;
            _passwordBox = _passwordField?.Box;
        }

        /// Правило пароля для подсказки под полем.
        internal static string PasswordRule()
        {
            return "Минимум " + 8.ToString(CultureInfo.InvariantCulture) + " символов";
        }

        private void AddInviteToggle(Control card, ref int cy)
        {
            // The toggle is created as a link, so SetBusy disables it along with the other links.
            var toggle = NewLink(InviteToggleText, (a, b) => OpenInvite());
            toggle.LabelLeft = true;
            // Placed 4 units higher to sit under the previous caption; the next position is the
            // toggle's bottom plus 8.
            toggle.Location = new Point(S(CardInset), cy - S(4));
            card.Controls.Add(toggle);
            _links.Add(toggle);
            _inviteToggle = toggle;
            cy = toggle.Bottom + S(8);
        }

        private void AddInviteField(Control card, ref int cy, int innerWidth)
        {
            // Created as a plain text field; the glyph is then changed to a ticket.
            var field = AddTextField(card, ref cy, innerWidth, InviteLabel, _inviteText, false);
            field.Glyph = LineIcons.Glyph.Ticket;
            field.Box.MaxLength = 200;   // вставленная ссылка целиком
            _inviteField = field;
            // Подсказка под полем.
            cy -= S(8);
            // The hint is inset 16 units on the left, and its width shrinks by the same amount.
            var hintW = innerWidth - S(16);
            var hintH = MeasureHeight(InviteHint, Brand.FontBodySmall, hintW);
            card.Controls.Add(Caption(InviteHint,
                new Rectangle(S(CardInset) + S(16), cy + S(4), hintW, hintH),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.TopLeft));
            cy += S(4) + hintH + S(8);
        }

        private void OpenInvite()
        {
            // Acts only once per dialog, only in Register mode, and only when idle.
            if (_busy || _mode != Mode.Register || _inviteOpen) return;
            _inviteOpen = true;
            // The email is saved and the password is read before the rebuild, because BuildMode
            // disposes the boxes that hold them. The password goes straight into the new box and
            // is never stored in a field.
            RememberEmail();
            var password = _passwordBox != null && !_passwordBox.IsDisposed ? _passwordBox.Text : string.Empty;
            BuildMode();
            if (_passwordBox != null && !_passwordBox.IsDisposed) _passwordBox.Text = password;
            if (_inviteField != null && !_inviteField.IsDisposed)
            {
                // Focus goes to the newly opened invite field rather than the first field.
                _focusTarget = _inviteField.Box;
                FocusFirstField();
            }
        }

        private void RememberInvite()
        {
            // Null text from the box is stored as empty, so _inviteText.Length can be read without
            // a check.
            if (_inviteField != null && !_inviteField.IsDisposed) _inviteText = _inviteField.Box.Text ?? string.Empty;
        }

        internal LabeledField InviteField { get { return _inviteField; } }
        internal FlatButton InviteToggle { get { return _inviteToggle; } }

        /// Применяет код приглашения после подтверждения почты, в фоне; результат — тостом.
        private void ClaimPendingInvite()
        {
            // The pending pair is read and cleared first, so each successful verification triggers
            // at most one claim attempt.
            var code = _pendingInvite;
            var token = _pendingInviteToken;
            _pendingInvite = null;
            _pendingInviteToken = null;
            var api = Referral;
            if (string.IsNullOrEmpty(code) || api == null) return;
            var current = ClientToken;
            // The claim is sent only if the session now in use is the one registration used.
            // Otherwise it is logged and dropped.
            if (string.IsNullOrEmpty(current) || !string.Equals(current, token, StringComparison.Ordinal))
            {
                AppLog.Write("referral_claim skipped: session changed src=register");
                return;
            }
            // The toast owner is the top-level form when this form is embedded in another;
            // otherwise it is the form itself.
            var owner = TopLevelControl as Form ?? (Form)this;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                ReferralClaimResult result;
                // Any exception from the claim becomes an Unavailable result, so the user still
                // gets a toast.
                try { result = api.Claim(current, code); }
                catch (Exception e) { AppLog.Write("referral_claim unavailable (" + e.GetType().Name + ") src=register"); result = ReferralClaimResult.Unavailable(); }
                AppLog.Write("referral_claim " + result.LogWord + " src=register");
                // The owner can close while the claim runs. This check and the catches below cover
                // disposal before or during BeginInvoke.
                if (owner.IsDisposed || !owner.IsHandleCreated) return;
                try
                {
                    owner.BeginInvoke((MethodInvoker)(() => Toast.Show(owner, InviteResultText(result), null, null)));
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            });
        }

        internal static string InviteResultText(ReferralClaimResult result)
        {
            return InviteResultTitle + ": " + FriendsTexts.ClaimText(result);
        }

        private LabeledField AddTextField(Control card, ref int cy, int innerWidth, string caption, string value, bool password)
        {
            var field = new LabeledField
            {
                Label = caption,
                Glyph = password ? LineIcons.Glyph.Key : LineIcons.Glyph.Mail,
                BackColor = Brand.Bg,
            };
            field.Password = password;
            field.Text = value ?? string.Empty;
            // Each text field is 60 units tall, with a 12-unit gap below it.
            field.Bounds = new Rectangle(S(CardInset), cy, innerWidth, S(60));
            card.Controls.Add(field);
            cy += field.Height + S(12);
            // The first field added becomes the focus target.
            if (_focusTarget == null) _focusTarget = field.Box;
            return field;
        }

        private CodeInput AddCodeField(Control card, ref int cy, int innerWidth)
        {
            var code = new CodeInput { BackColor = Brand.Bg };
            if (IsHandleCreated) code.ApplyDpi(Dpi.Factor(this));
            // Centred horizontally in the card; Math.Max keeps it at the left edge if it is wider
            // than the column.
            code.Location = new Point(S(CardInset) + Math.Max(0, (innerWidth - code.Width) / 2), cy);
            // In Reset, completing the code moves focus to the new password field. In Code mode,
            // completing it submits at once.
            if (_mode == Mode.Reset)
            {
                code.Completed += (a, b) => { if (_passwordBox != null) _passwordBox.Focus(); };
            }
            else
            {
                code.Completed += (a, b) => Submit();
            }
            card.Controls.Add(code);
            cy += code.Height + S(16);
            if (_focusTarget == null) _focusTarget = code;
            return code;
        }

        /// Добавляет ряд ссылок под кнопкой и возвращает их число (0 — ряда нет).
        private int BuildLinks(Control card, int innerWidth, int top)
        {
            // Each mode gets one or two links. Done gets none, so the method returns 0 and no row
            // space is reserved.
            string left = null, right = null;
            EventHandler toLeft = null, toRight = null;
            switch (_mode)
            {
                case Mode.Login:
                    left = "Нет аккаунта? Создать"; toLeft = (a, b) => SwitchTo(Mode.Register);
                    right = "Забыли пароль?"; toRight = (a, b) => SwitchTo(Mode.Recover);
                    break;
                case Mode.Register:
                    left = "Уже есть аккаунт? Войти"; toLeft = (a, b) => SwitchTo(Mode.Login);
                    break;
                case Mode.Code:
                    left = "Отправить код ещё раз"; toLeft = (a, b) => Resend();
                    right = "Изменить почту"; toRight = (a, b) => SwitchTo(Mode.Register);
                    break;
                case Mode.Recover:
                    left = "Вернуться ко входу"; toLeft = (a, b) => SwitchTo(Mode.Login);
                    break;
                case Mode.Reset:
                    left = "Отправить код ещё раз"; toLeft = (a, b) => Resend();
                    right = "Вернуться ко входу"; toRight = (a, b) => SwitchTo(Mode.Login);
                    break;
            }
            if (left == null) return 0;

            var height = S(LinkHeight);
            var first = NewLink(left, toLeft);
            Control divider = null;
            FlatButton second = null;
            // total is the width of the whole row, used to centre it. For example, links of 120
            // and 100 units with the 16-unit dot give 236, so on a 360-unit column x = 62.
            int total = first.Width;
            if (right != null)
            {
                second = NewLink(right, toRight);
                divider = Caption("·", new Rectangle(0, 0, S(16), height),
                    Brand.FontBody, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleCenter);
                total += divider.Width + second.Width;
            }

            int x = S(CardInset) + Math.Max(0, (innerWidth - total) / 2);
            first.Bounds = new Rectangle(x, top, first.Width, height);
            card.Controls.Add(first);
            _links.Add(first);

            if (second != null)
            {
                divider.Location = new Point(first.Right, top);
                card.Controls.Add(divider);
                second.Bounds = new Rectangle(divider.Right, top, second.Width, height);
                card.Controls.Add(second);
                _links.Add(second);
            }
            // BuildMode only checks whether this value is zero.
            return right != null ? 2 : 1;
        }

        private FlatButton NewLink(string text, EventHandler action)
        {
            var link = new FlatButton { Kind = FlatButtonKind.Link, Text = text, BackColor = Brand.Bg };
            // The width is measured in pixels as a single line without padding, converted to
            // layout units and widened by 8.
            var w = TextRenderer.MeasureText(text, link.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            link.Size = new Size(Dpi.ToLayout(this, w) + S(8), S(LinkHeight));
            if (action != null) link.Click += action;
            return link;
        }

        private string ModeTitle()
        {
            switch (_mode)
            {
                case Mode.Register: return "Регистрация";
                case Mode.Code: return "Код из письма";
                case Mode.Recover: return "Восстановление пароля";
                case Mode.Reset: return "Новый пароль";
                case Mode.Done: return _doneTitle;
                default: return "Вход";
            }
        }

        private string ModeHint()
        {
            switch (_mode)
            {
                // Falls back to a generic phrase when no email is known. The non-breaking spaces
                // keep the closing words together on one line.
                case Mode.Code: return "Мы отправили код на " + (_email.Length > 0 ? _email : "вашу почту") +
                    ". Письмо может идти несколько минут — подождите и проверьте папку\u00A0«Спам»";
                case Mode.Recover: return "Укажите почту аккаунта — пришлём код для смены\u00A0пароля";
                case Mode.Reset: return "Если почта привязана к аккаунту, код уже отправлен на неё. Он действует 30\u00A0минут";
                default: return string.Empty;
            }
        }

        private string SubmitTitle()
        {
            switch (_mode)
            {
                case Mode.Register: return "Создать аккаунт";
                case Mode.Code: return "Подтвердить";
                case Mode.Recover: return "Отправить письмо";
                case Mode.Reset: return "Сменить пароль";
                case Mode.Done: return "Готово";
                // Login's button becomes a support request while the support door is pinned.
                default: return SupportDoorPinned ? "Написать в поддержку" : "Войти";
            }
        }

        private string BusyTitle()
        {
            switch (_mode)
            {
                case Mode.Register: return "Создаём аккаунт…";
                case Mode.Code: return "Проверяем код…";
                case Mode.Recover: return "Отправляем код…";
                case Mode.Reset: return "Сохраняем пароль…";
                default: return "Входим…";
            }
        }

        private void SwitchTo(Mode mode)
        {
            // Ignored while a call runs, so the sheet is never rebuilt under a pending result.
            if (_busy) return;
            RememberEmail();
            RememberInvite();
            // Ожидающий пароль нужен только в режиме кода.
            if (mode != Mode.Code) _pendingPassword = string.Empty;
            _mode = mode;
            BuildMode();
        }

        private void RememberEmail()
        {
            // Stores the normalized form, so the address appears cleaned up after the switch.
            if (_emailBox != null && !_emailBox.IsDisposed) _email = AuthApi.NormalizeEmail(_emailBox.Text);
        }

        private void ShowError(string message) { ShowMessage(message, Brand.Danger); }
        private void ShowNotice(string message) { ShowMessage(message, Brand.TextMuted); }

        public void ShowSignInNotice(string message)
        {
            _signInNotice = string.IsNullOrEmpty(message) ? null : message;
            if (!IsHandleCreated) { _signInNoticePending = true; return; }   // применится при загрузке
            // Updates the caption in place, then lets the scroll host remeasure with the bottom
            // margin.
            ApplyLoginPurpose();
            _scroll.MeasureContentHeight(S(Pad));
        }

        // Обновляет подпись входа на месте, сдвигая всё, что ниже.
        private void ApplyLoginPurpose()
        {
            // The pending flag is cleared even when nothing changes, so OnLoad applies the notice
            // at most once.
            _signInNoticePending = false;
            var label = _purposeLabel;
            if (_mode != Mode.Login || label == null || label.IsDisposed) return;
            var text = LoginPurpose();
            if (string.Equals(label.Text, text, StringComparison.Ordinal)) return;
            label.Text = text;
            // grow can be negative: a shorter notice shrinks the label and pulls the controls
            // below it up.
            var grow = MeasureHeight(text, label.Font, label.Width) - label.Height;
            if (grow == 0) return;
            var floor = label.Bottom;
            label.Height += grow;
            var bottom = 0;
            foreach (Control control in _content.Controls)
            {
                // Controls starting at or below the old bottom move by grow; bottom tracks the
                // lowest edge after the move.
                if (!ReferenceEquals(control, label) && control.Top >= floor) control.Top += grow;
                bottom = Math.Max(bottom, control.Bottom);
            }
            // The window height is changed only when this form is top-level.
            if (TopLevel) ApplyHeight(bottom + S(Pad));
        }

        internal string PurposeText { get { return _purposeLabel != null && !_purposeLabel.IsDisposed ? _purposeLabel.Text : null; } }
        internal Control PurposeLabel { get { return _purposeLabel; } }

        internal string MessageText { get { return _messageLabel != null && !_messageLabel.IsDisposed ? _messageLabel.Text : null; } }

        // Подставляет почту; при входе фокус переходит на пароль.
        internal void PrefillEmail(string email)
        {
            // Empty input and preview are ignored. The value is kept even when the current mode
            // has no email box, so a later switch shows it.
            var value = AuthApi.NormalizeEmail(email);
            if (_preview || value.Length == 0) return;
            _email = value;
            if (_emailBox == null || _emailBox.IsDisposed) return;
            _emailBox.Text = value;
            // In Login with both boxes present, focus moves to the password field with the cursor
            // at the end.
            if (_mode == Mode.Login && _passwordBox != null && !_passwordBox.IsDisposed)
            {
                _focusTarget = _passwordBox;
                FocusFirstField();
            }
        }

        private void ShowMessage(string message, Color color)
        {
            // Messages are dropped when the current sheet has no message slot, as on Done or with
            // the pinned support door.
            if (_messageLabel == null || _messageLabel.IsDisposed) return;
            _messageLabel.ForeColor = color;
            _messageLabel.Text = message ?? string.Empty;
            FitMessageSlot();
        }

        /// Длинный текст ошибки переносится в слоте; всё ниже сдвигается, окно вырастает.
        private void FitMessageSlot()
        {
            var label = _messageLabel;
            var card = label == null ? null : label.Parent;
            if (card == null || string.IsNullOrEmpty(label.Text)) return;
            // At scale 1, text needing 36 units gives wanted = 44. With a 24-unit slot, grow is
            // 20, so the slot, everything below it and the card all grow by 20.
            var wanted = MeasureHeight(label.Text, label.Font, label.Width) + S(8);
            var grow = wanted - label.Height;
            // The slot only grows. A shorter or cleared message keeps the larger height until the
            // next rebuild.
            if (grow <= 0) return;

            var floor = label.Bottom;
            label.Height = wanted;
            foreach (Control control in card.Controls)
            {
                if (!ReferenceEquals(control, label) && control.Top >= floor) control.Top += grow;
            }
            card.Height += grow;
            // The window height follows the card's new bottom plus the margin.
            ApplyHeight(card.Bottom + S(Pad));
        }

        private void ClearMessage()
        {
            ShowMessage(string.Empty, Brand.Danger);
            // Clearing also hides the support link, except when the support door is pinned.
            if (_supportLink != null && !_supportLink.IsDisposed && !SupportDoorPinned) _supportLink.Visible = false;
        }

        // Вход невозможен: в режиме входа вместо полей — только кнопка поддержки.
        private bool SupportDoorPinned { get { return _supportDoor && _mode == Mode.Login; } }

        public void ShowSupportDoor()
        {
            // Outside Login the flag waits until the user returns to Login. There, BuildMode shows
            // only the support button.
            _supportDoor = true;
            if (_mode == Mode.Login)
            {
                RememberEmail();
                BuildMode();
            }
        }

        internal bool SupportDoorVisible
        {
            get
            {
                // True only when Login shows nothing but the support button: no boxes, and the
                // button carries the support caption.
                return SupportDoorPinned && _emailBox == null && _passwordBox == null
                    && _submitButton != null && !_submitButton.IsDisposed
                    && string.Equals(_submitButton.Text, "Написать в поддержку", StringComparison.Ordinal);
            }
        }

        /// Ссылка «Написать в поддержку» под сообщением.
        private void ShowSupportLink()
        {
            var label = _messageLabel;
            var card = label == null || label.IsDisposed ? null : label.Parent;
            if (card == null) return;
            if (_supportLink == null || _supportLink.IsDisposed)
            {
                // Ссылка встаёт под сообщением; карточка вырастает на ряд,
                // всё, что было ниже, сдвигается на ту же величину.
                var grow = S(LinkHeight) + S(4);
                var floor = label.Bottom;
                foreach (Control control in card.Controls)
                {
                    if (!ReferenceEquals(control, label) && control.Top >= floor) control.Top += grow;
                }
                card.Height += grow;

                var link = NewLink("Написать в поддержку",
                    (a, b) => RaiseSupportRequested());
                // The link sits at the left edge of the message slot, in the space just freed
                // below it.
                link.Location = new Point(label.Left, floor);
                card.Controls.Add(link);
                _links.Add(link);
                _supportLink = link;
                ApplyHeight(card.Bottom + S(Pad));
            }
            // An existing link is reused and only made visible again.
            _supportLink.Visible = true;
        }

        /// Окно само поддержку не открывает — это делает владелец по событию.
        private void RaiseSupportRequested()
        {
            if (_busy) return;
            // Copied to a local before the null check, then invoked with empty event args.
            var handler = SupportRequested;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// Убирает обещание пробного периода из подписи регистрации, обновляя её на месте.
        private void WithdrawTrialPromise()
        {
            _trialOffer = false;
            var label = _purposeLabel;
            // _trialOffer is cleared even outside Register, so any later rebuild uses the caption
            // without the trial.
            if (_mode != Mode.Register || label == null || label.IsDisposed) return;
            var text = RegisterPurpose(false);
            if (string.Equals(label.Text, text, StringComparison.Ordinal)) return;
            label.Text = text;
            var grow = MeasureHeight(text, label.Font, label.Width) - label.Height;
            // This caption only grows; a shorter text keeps the current height.
            if (grow <= 0) return;
            var floor = label.Bottom;
            label.Height += grow;
            var bottom = 0;
            foreach (Control control in _content.Controls)
            {
                if (!ReferenceEquals(control, label) && control.Top >= floor) control.Top += grow;
                bottom = Math.Max(bottom, control.Bottom);
            }
            ApplyHeight(bottom + S(Pad));
        }

        private void SetBusy(bool busy)
        {
            // Busy disables the button, boxes, code input and links and shows a busy caption;
            // false restores the mode's caption.
            _busy = busy;
            if (_submitButton != null && !_submitButton.IsDisposed)
            {
                _submitButton.Enabled = !busy;
                _submitButton.Text = busy ? BusyTitle() : SubmitTitle();
            }
            if (_emailBox != null && !_emailBox.IsDisposed) _emailBox.Enabled = !busy;
            if (_passwordBox != null && !_passwordBox.IsDisposed) _passwordBox.Enabled = !busy;
            if (_passwordField != null && !_passwordField.IsDisposed) _passwordField.Enabled = !busy;
            if (_codeBox != null && !_codeBox.IsDisposed) _codeBox.Enabled = !busy;
            foreach (Control link in _links)
            {
                if (!link.IsDisposed) link.Enabled = !busy;
            }
            // The AppStarting cursor signals background work while the form stays responsive.
            Cursor = busy ? Cursors.AppStarting : Cursors.Default;
        }

        private void ShowDone(string title, string text)
        {
            ShowDone(title, text, null);
        }

        /// bonus — строка о начисленных днях над текстом финала.
        private void ShowDone(string title, string text, string bonus)
        {
            // Title, text and bonus are stored first, because BuildMode reads them when it builds
            // the Done sheet.
            _doneTitle = title;
            _doneText = text;
            _doneBonus = bonus;
            _pendingPassword = string.Empty;  // пароль после финала не нужен
            _mode = Mode.Done;
            BuildMode();
        }

        private void Submit()
        {
            // Both the button and the Enter key arrive here. A second press during a call does
            // nothing.
            if (_busy) return;
            switch (_mode)
            {
                case Mode.Login:
                    if (SupportDoorPinned) RaiseSupportRequested();
                    else SubmitLogin();
                    break;
                case Mode.Register: SubmitRegister(); break;
                case Mode.Code: SubmitVerify(); break;
                case Mode.Recover: SubmitRecover(); break;
                case Mode.Reset: SubmitReset(); break;
                // The final screen's button closes the dialog with OK.
                case Mode.Done: DialogResult = DialogResult.OK; Close(); break;
            }
        }

        private void SubmitLogin()
        {
            // The email is validated before the password, so only the first problem found is
            // shown.
            var problem = AuthApi.CheckEmail(_emailBox.Text);
            if (problem != AuthApi.EmailProblem.None)
            {
                ShowError(AuthApi.EmailProblemText(problem));
                return;
            }
            var email = AuthApi.NormalizeEmail(_emailBox.Text);
            var password = _passwordBox.Text;
            if (password.Length == 0)
            {
                ShowError("Введите пароль");
                return;
            }
            _email = email;
            // Before signing in, the user may be asked to confirm leaving a paid account.
            // Declining stops here, and nothing is sent.
            if (!LeavePaidAccountDialog.Confirm(TopLevelControl ?? this, CurrentAccount, email, "login")) return;
            Run(() =>
            {
                // Runs on a pool thread inside Run, sending the machine name and OS description
                // with the login.
                var result = _auth.Login(email, password, Environment.MachineName, AppSettings.OsDescription, "1.4.132");
                OnUi(() =>
                {
                    // UI updates run in this order: the flag, the stored state, the final screen,
                    // then the notice about sessions the login ended.
                    SessionFromPassword = true;
                    AcceptState(result);
                    ShowDone("Вход выполнен", "Доступ к подписке перенесён на этот компьютер");
                    SessionLimitForm.ShowFor(FindForm(), result?.EndedSessions);
                });
            });
        }

        // Регистрация: при необходимости сначала получает клиентский токен
        // (сессия нового аккаунта или пробный период), затем отправляет почту и пароль.
        private void SubmitRegister()
        {
            var problem = AuthApi.CheckEmail(_emailBox.Text);
            if (problem != AuthApi.EmailProblem.None)
            {
                ShowError(AuthApi.EmailProblemText(problem));
                return;
            }
            var email = AuthApi.NormalizeEmail(_emailBox.Text);
            var password = _passwordBox.Text;
            if (!AuthApi.IsValidPassword(password))
            {
                ShowError("Пароль должен быть не короче " + 8.ToString() + " символов");
                return;
            }
            // The invite field is optional. Empty input passes, unparseable input blocks
            // submission, and a pasted link is replaced by the code extracted from it.
            string inviteCode = null;
            if (_inviteField != null && !_inviteField.IsDisposed)
            {
                var invite = InviteCodeInput.Parse(_inviteField.Box.Text);
                if (!invite.IsEmpty && !invite.IsValid) { ShowError(InviteInvalid); return; }
                if (invite.IsValid)
                {
                    inviteCode = invite.Code;
                    if (!string.Equals(_inviteField.Box.Text, inviteCode, StringComparison.Ordinal))
                    {
                        _inviteField.Box.Text = inviteCode;   // ссылка заменяется извлечённым кодом
                    }
                }
            }
            _email = email;
            Run(() =>
            {
                // Registration runs on the worker. On success, the sheet moves to Code on the UI
                // thread.
                RegisterWorker(email, password);
                OnUi(() =>
                {
                    // Saves the invite text and records the code together with the token
                    // registration used, so the claim after verification targets the same session.
                    RememberInvite();
                    _pendingInvite = inviteCode;
                    _pendingInviteToken = _clientToken;
                    // The password is kept so Resend can repeat registration from the Code screen.
                    _pendingPassword = password;
                    _mode = Mode.Code;
                    BuildMode();
                });
            });
        }

        private void RegisterWorker(string email, string password)
        {
            // newAccount marks a token created for this registration. NewAccountPolicy uses it to
            // decide how a refusal from Register is reported.
            var newAccount = false;
            // First source: the caller's new-account session, requested with no refusal.
            if (string.IsNullOrEmpty(_clientToken) && NewAccountSession != null)
            {
                var session = NewAccountSession(email, null);
                if (!string.IsNullOrEmpty(session))
                {
                    _clientToken = session;
                    newAccount = true;
                }
            }
            // Second source: a trial token. If the trial is refused with a reason that requires
            // sign-in, the trial caption is withdrawn on the UI thread and the callback is asked
            // again, with the refusal.
            if (string.IsNullOrEmpty(_clientToken) && _api != null)
            {
                AccountState trial = null;
                try
                {
                    trial = _api.RequestTrial(Environment.MachineName, AppSettings.OsDescription, "1.4.132");
                }
                catch (ApiException e)
                {
                    if (NewAccountSession != null && NewAccountPolicy.IsServerAuthRequired(e))
                    {
                        OnUi(WithdrawTrialPromise);
                        var session = NewAccountSession(email, e);
                        if (!string.IsNullOrEmpty(session))
                        {
                            _clientToken = session;
                            newAccount = true;
                        }
                    }
                    else throw;
                }
                // A trial token is adopted and saved. The trial state is reported through
                // TrialAnswered from this worker thread.
                if (trial != null && !string.IsNullOrEmpty(trial.ClientToken))
                {
                    _clientToken = trial.ClientToken;
                    SaveToken(trial.ClientToken);
                }
                if (trial != null && TrialAnswered != null) TrialAnswered(trial);
            }
            // With no token from any source, a 401 invalid_token error is raised and then shown
            // through Run's error path.
            if (string.IsNullOrEmpty(_clientToken))
            {
                throw new ApiException(401, "invalid_token", "no client token", 0, -1);
            }
            try
            {
                _auth.Register(_clientToken, email, password);
            }
            catch (ApiException e)
            {
                // NewAccountPolicy decides whether the refusal is reported as a different error;
                // null rethrows the original.
                var outcome = NewAccountPolicy.ForRegisterRefusal(e, newAccount);
                if (outcome == null) throw;
                AppLog.Write("new account: orphan — email belongs to another account");
                throw outcome;
            }
        }

        private void SubmitVerify()
        {
            var code = _codeBox.Value;
            // The code must pass IsValidCode and also have at least six characters.
            if (!AuthApi.IsValidCode(code) || code.Length < 6)
            {
                ShowError("Введите шесть цифр из письма");
                return;
            }
            // CurrentAccount counts as the earlier state only while the token is still the one the
            // dialog opened with; otherwise no bonus is computed.
            var before = !string.IsNullOrEmpty(_openedToken) && string.Equals(_openedToken, _clientToken, StringComparison.Ordinal)
                ? CurrentAccount : null;
            Run(() =>
            {
                var result = _auth.VerifyEmail(code);
                OnUi(() =>
                {
                    AcceptState(result);
                    // A null result counts as zero days left, which gives no bonus.
                    var bonus = VerifyBonusDays(before, result != null ? result.DaysLeft : 0, DateTime.UtcNow);
                    ShowDone("Почта подтверждена", VerifiedSub, bonus > 0 ? VerifyBonusText(bonus) : null);
                    // The invite claim starts after the final screen is built and runs in the
                    // background.
                    ClaimPendingInvite();
                });
            });
        }

        internal static string VerifyBonusText(int days)
        {
            return "+" + days.ToString(CultureInfo.InvariantCulture) + " дн. начислено";
        }

        /// Сколько дней добавило подтверждение почты по сравнению с аккаунтом до него.
        internal static int VerifyBonusDays(AuthCurrentAccount before, int daysLeftAfter, DateTime nowUtc)
        {
            // No earlier account, no days left afterwards, or no expiry date all give 0.
            if (before == null || daysLeftAfter <= 0 || string.IsNullOrEmpty(before.ExpireAt)) return 0;
            DateTime expire;
            // Parsing only serves as a check here: an expiry that cannot be read gives 0.
            if (!DateTime.TryParse(before.ExpireAt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out expire)) return 0;
            // The bonus is days left after minus days left before. If DaysLeftFrom yields 5 for
            // the old expiry and the server reports 8, the bonus is 3; a drop gives 0.
            int delta = daysLeftAfter - AccountCache.DaysLeftFrom(before.ExpireAt, nowUtc);
            return delta > 0 ? delta : 0;
        }

        private void SubmitRecover()
        {
            var problem = AuthApi.CheckEmail(_emailBox.Text);
            if (problem != AuthApi.EmailProblem.None)
            {
                ShowError(AuthApi.EmailProblemText(problem));
                return;
            }
            var email = AuthApi.NormalizeEmail(_emailBox.Text);
            // The email is kept because Resend on the Reset screen needs it.
            _email = email;
            Run(() =>
            {
                _auth.Recover(email);
                OnUi(() =>
                {
                    // After the request succeeds, the sheet moves to Reset for the code and new
                    // password.
                    _mode = Mode.Reset;
                    BuildMode();
                });
            });
        }

        private void SubmitReset()
        {
            var code = _codeBox.Value;
            var password = _passwordBox.Text;
            if (!AuthApi.IsValidCode(code) || code.Length < 6)
            {
                ShowError("Введите шесть цифр из письма");
                return;
            }
            if (!AuthApi.IsValidPassword(password))
            {
                ShowError("Пароль должен быть не короче " + 8.ToString() + " символов");
                return;
            }
            // A password reset can also move this device to another account, so the leave-paid
            // confirmation runs here too, with the stored email.
            if (!LeavePaidAccountDialog.Confirm(TopLevelControl ?? this, CurrentAccount, _email, "reset")) return;
            Run(() =>
            {
                var result = _auth.ResetPassword(code, password);
                OnUi(() =>
                {
                    // As with login, the session counts as obtained by password.
                    SessionFromPassword = true;
                    AcceptState(result);
                    ShowDone("Пароль изменён", ResetDoneSub);
                });
            });
        }

        /// «Отправить код ещё раз» в обоих режимах с кодом.
        private void Resend()
        {
            if (_busy) return;
            // Resend uses the stored email, because the code screens have no email field.
            var email = _email;
            if (_mode == Mode.Code)
            {
                var password = _pendingPassword;
                if (email.Length == 0 || password.Length == 0)
                {
                    ShowError("Не удалось повторить отправку — начните регистрацию заново");
                    return;
                }
                Run(() =>
                {
                    // In Code mode, resending repeats the registration call with the stored email
                    // and password. On success it only shows a notice.
                    RegisterWorker(email, password);
                    OnUi(() => ShowNotice(CodeResent));
                });
                return;
            }
            if (email.Length == 0)
            {
                ShowError("Не удалось повторить отправку — начните восстановление заново");
                return;
            }
            // In Reset mode, resending repeats the recovery request for the stored email.
            Run(() =>
            {
                _auth.Recover(email);
                OnUi(() => ShowNotice("Если почта привязана к аккаунту, код отправлен ещё раз."));
            });
        }

        private void Run(ThreadStart work)
        {
            // The previous message is cleared first, also in preview, where no work runs.
            ClearMessage();
            // In preview, or without an auth client, the work is skipped entirely and the sheet
            // stays as it is.
            if (_preview || _auth == null) return;
            SetBusy(true);
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    // work posts its own UI updates before SetBusy(false) is posted, so those
                    // updates are queued first.
                    work();
                    OnUi(() => SetBusy(false));
                }
                catch (Exception e)
                {
                    // The message text is derived on the worker. Only the status and code, or the
                    // exception type name, go to the log.
                    var message = AuthApi.ErrorMessage(e);
                    var what = e is ApiException ae ? ae.StatusCode.ToString(CultureInfo.InvariantCulture) + "/" + ae.Code : e.GetType().Name;
                    AppLog.Write("auth_error " + what);
                    var error = e;
                    OnUi(() =>
                    {
                        // Busy is cleared first, because SwitchTo ignores calls while busy.
                        SetBusy(false);
                        // Registration refusals that suggest signing in switch to Login, where the
                        // remembered email is shown and focus goes to the password.
                        if (_mode == Mode.Register && NewAccountPolicy.OffersSignIn(error))
                        {
                            SwitchTo(Mode.Login);
                            if (_passwordBox != null && !_passwordBox.IsDisposed) _passwordBox.Focus();
                        }
                        // Shown after any rebuild, so the message lands in the current sheet's
                        // slot.
                        ShowError(message);
                        // A refused code is wiped, so the next one can be typed into the boxes.
                        if (error is ApiException refused && (refused.Code == "bad_code" || refused.Code == "code_expired")
                            && _codeBox != null && !_codeBox.IsDisposed) _codeBox.Clear();
                        // Some errors also add a support link below the message.
                        if (NewAccountPolicy.WantsSupport(error)) ShowSupportLink();
                    });
                }
            });
        }

        private void AcceptState(AccountState state)
        {
            // A null state changes nothing, not even Result.
            if (state == null) return;
            Result = state;
            // The email is saved on every accepted state; the token is saved only when it differs
            // from the current one.
            SaveEmail(_email);
            if (string.IsNullOrEmpty(state.ClientToken) || state.ClientToken == _clientToken) return;
            _clientToken = state.ClientToken;
            SaveToken(state.ClientToken);
        }

        private void SaveEmail(string email)
        {
            if (_preview || string.IsNullOrEmpty(email)) return;
            try
            {
                // Storage errors are logged and ignored.
                AppSettings.AccountEmail = email;
            }
            catch (Exception e)
            {
                AppLog.Write("auth: email save failed: " + e.Message);
            }
        }

        private void SaveToken(string token)
        {
            if (_preview) return;
            try
            {
                _tokenStore.Save(token);
                AppLog.Write("auth: client token updated");
            }
            catch (Exception e)
            {
                AppLog.Write("auth: token save failed: " + e.Message);
            }
        }

        private void OnUi(MethodInvoker action)
        {
            // Results arriving after the form closed are dropped. The catches cover a close
            // between this check and BeginInvoke.
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // Высота и фокус.

        private int S(int value) { return IsHandleCreated ? Dpi.Scale(this, value) : value; }

        private void ApplyHeight(int contentBottom)
        {
            _scroll.SetContentHeight(contentBottom);
            // Client height = logo size + content height + vertical padding. For example, content
            // of 500 at scale 1 gives a 600 × 546 client area.
            var want = new Size(S(WindowWidth), S(LogoSize) + contentBottom + Padding.Vertical);
            // If a visible window needs 40 more units, it moves up by 20, so it grows evenly both
            // ways.
            if (ClientSize == want) return;
            // Видимое окно растёт в обе стороны, чтобы оставаться по центру.
            if (IsHandleCreated && Visible) Top -= (want.Height - ClientSize.Height) / 2;
            ClientSize = want;
        }

        private void FocusFirstField()
        {
            // Before the handle exists, ActiveControl is set instead, so focus lands there when
            // the form shows.
            if (_focusTarget == null || _focusTarget.IsDisposed) return;
            if (IsHandleCreated) _focusTarget.Focus();
            else ActiveControl = _focusTarget;

            // Курсор — в конец текста.
            var box = _focusTarget as TextBox;
            if (box != null)
            {
                box.SelectionStart = box.TextLength;
                box.SelectionLength = 0;
            }
        }

        // Высота текста, перенесённого по ширине колонки, в единицах раскладки.
        private int MeasureHeight(string text, Font font, int width)
        {
            var factor = Dpi.Factor(this);
            // Before the handle exists, widths are still in design units and are scaled to pixels
            // for measuring. The pixel height plus 2 is converted back to layout units.
            var layoutWidth = IsHandleCreated ? width : Dpi.Scale(width, factor);
            var size = TextRenderer.MeasureText(text, font,
                new Size(layoutWidth, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            return Dpi.ToLayout(this, size.Height + 2);
        }

        private static Label Caption(string text, Rectangle bounds, Font font, Color fore, Color back, ContentAlignment align)
        {
            // UseMnemonic is off, so ampersands in messages show as literal text.
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false,
            };
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (_signInNoticePending) ApplyLoginPurpose();   // до подгонки окна
            // Measures the sheet after any notice change, then keeps the window within the work
            // area with an 8-unit margin.
            _scroll.MeasureContentHeight(S(Pad));
            WindowFit.FitToWorkArea(this, 8);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focus is set again once the window is visible.
            FocusFirstField();
            // Предпросмотр подтверждения ухода с платного аккаунта.
            if (_previewLeavePaid)
            {
                _previewLeavePaid = false;
                // Posted so the confirmation opens only after the window is on screen.
                BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) LeavePaidAccountDialog.Confirm(TopLevelControl ?? this, CurrentAccount, "anna@example.com", "preview"); }));
            }
        }

        // Колесо мыши прокручивает лист, если курсор над ним.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel scrolls the sheet only when the cursor is over it and the host consumes
            // the delta; otherwise default handling runs.
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppressed so the focused control does not also process the key.
                e.SuppressKeyPress = true;
                CancelAndClose();
            }
            else if (e.KeyCode == Keys.Return)
            {
                e.SuppressKeyPress = true;
                // Enter submits from any field; during a call, Submit ignores it.
                Submit();
            }
        }

        private void CancelAndClose()
        {
            // After a successful call, the result is OK even when the dialog is closed with Escape
            // or the close button.
            DialogResult = Result != null ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel border only when top-level, inside the padding reserved in Build.
            if (!TopLevel) return;
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35)))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Drops the kept password when the form is disposed.
            _pendingPassword = string.Empty;
            base.Dispose(disposing);
        }

        internal void StartOnRegister()
        {
            // Switches only from Login; in any other mode the call does nothing.
            if (_mode != Mode.Login) return;
            SwitchTo(Mode.Register);
        }

        private enum Mode
        {
            Login,
            Register,
            Code,
            Recover,
            Reset,
            Done
        }
    }
}
