using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class PaymentForm : Form
    {
        private const int WindowWidth = 600;
        private const int WideWindowWidth = 704;
        private const int Pad = 16;
        private const int CardInset = 22;
        private const int SurfaceInset = 6;
        private const int PageWidth = 598;
        private const int ContextHeight = 18;
        private const int FlashHeight = 18;
        private const int PageHeight = 458;
        private const int MessageListHeight = 216;
        private const int WaitCardHeight = 300;
        private const int DoneCardHeight = 230;
        internal const string EmailTitle = "Куда прислать чек?";
        internal const string EmailPasswordTitle = "С возвращением";
        internal const string EmailPasswordSub = "На этой почте уже есть аккаунт — введите пароль";
        internal const string EmailSignInText = "Войти и продолжить";
        internal const string EmailSubText =
            "По этой почте вы войдёте на другом компьютере. Пароль придумывать не нужно.";
        // 566: the paywall is a soft sell, not the bare step page — it gets a card like every other
        // page (steps stay at 480 because they live inside one and never wrap a sentence, and the
        // kit wants card = content 522 + 44). Starter's plan sentence runs 513 px at the locked
        // 10.5 pt / 1.25x, so a 480 card wrapped it into three lines.
        private const int StepCardWidth = 480;
        private const int CardWidth = 566;
        private const int CardInnerWidth = 522;
        private const int PollIntervalMs = 3000;
        /// <summary>
        /// 600 000 / 3 000 gives at most 200 poll intervals, a ten-minute window, before the wait
        /// gives up.
        /// </summary>
        private const int PollTimeoutMs = 600000;

        private readonly TrialApi _api;
        private readonly BillingApi _billing;
        private readonly AuthApi _auth;
        private string _clientToken;
        private readonly Func<string> _acquireToken;
        internal Func<string, string> SessionForEmail;
        internal Action EmailDeferred;
        private readonly bool _demo;

        private readonly List<BillingPlan> _plans = new List<BillingPlan>();
        private readonly List<string> _families = new List<string>();
        private readonly List<TermCard> _termCards = new List<TermCard>();

        private string _selectedCode;
        // Set once the person has clicked a card or a plan link. The package popover writes
        // SelectedCode from now on, so "did the person pick this deliberately" can no longer be
        // read off whether a code is set.
        private bool _pickedByHand;
        private string _selectedFamily;
        private bool _showcaseShown;
        private bool _chipShown;
        // Whether we ever issued the receipt link for the current attempt. Separate from the label
        // being visible, because the person may dismiss the receipt without opening the link — the
        // next poll resending an identical message would read as a duplicate charge.
        private bool _receiptShown;
        // Same issue for the plain paid message: issued on the first poll that ends it, not on
        // every poll after — the ring fade was retriggering on every identical tick.
        private bool _statusShown;
        private bool _abandonedPay;
        // Whether the list below was drawn from the server (live), as opposed to not yet loaded
        // or made up (placeholder, shown when the call fails so the page is never empty).
        private bool _plansFromServer;
        // When the active plan list was loaded or last re-confirmed from the live source. The
        // payment-return handler refreshes plans that are older than cached_plan_ttl_ms, so a
        // person does not sit through a proration against stale catalogue prices again.
        private long _plansCachedAtMs;
        private bool _plansLoading;
        // Set when the last load ran out of answers and none of them named a term, so the Buy
        // button can say why it stays disabled instead of hovering over an empty list.
        private string _plansError;
        // The LIVE promotional offer, if any: its terms, and whether showing it must have been
        // said out loud via funnel_step=offer_shown before checkout begins. Absent for every
        // offline/demo/failure path — the catalogue steps in untouched (starter.rs MarketingOffer).
        private OfferInfo _showcaseOffer;
        private Stage _stage;
        private bool _payInProgress;
        private string _confirmationUrl;
        private string _openUrl;
        private bool _openUrlIsGo;
        private string _paymentId;
        private bool _openedInBrowser;
        private bool _openedByShellOnly;
        private bool _openFailed;
        // Whether anything on this machine will open a web page. A machine without one cannot be
        // reached by "open the link" advice.
        private bool _noUsableBrowser;
        private string _copyNote;
        private DateTime _copyNoteUtc;
        private bool _checking;
        // Whether the most recent answer reached us at all, and whether anything worse than "not
        // confirmed yet" came back (paid, expired, rejected, gone, unauthorized).
        private bool _checkAnswered;
        private bool _pollBusy;
        private DateTime _pollDeadlineUtc;
        private System.Windows.Forms.Timer _pollTimer;
        private DateTime? _paidUntilLocal;
        private int _pollAnswers;
        private bool _serverUnseen;
        private bool _openTraceSent;

        private ScrollHost _scroll;
        private BufferedPanel _pickPage;
        private BufferedPanel _emailPage;
        private BufferedPanel _waitPage;
        private BufferedPanel _donePage;
        private BufferedPanel _emailCard;

        private KassaHeading _heading;
        private ContentView _paywallView;
        private ScrollHost _paywallHost;
        private ScrollHost _listPanel;
        private SegmentedChoice _familySwitch;
        private Label _familyName;
        private KassaChecks _checks;
        private int _termCount;
        private FlatButton _payButton;
        private HintLink _abandonedHint;
        private OfferChip _offerChip;
        private Label _flashLabel;
        private string _flashText;
        private PendingPayment _flashResume;
        private System.Windows.Forms.Timer _payHoldTimer;
        private DateTime _payHoldUntilUtc = DateTime.MinValue;
        private HintLink _signInLink;
        private bool _signInShown;
        private PayFooter _payFooter;
        private Label _receiptLabel;
        // What the person reads in place of a box and a button: the offer to add a receipt address
        // is a link first ("secondary = link"), and the box appears only when they ask for
        // it — not by default, and not in place of the link.
        internal const string ReceiptEmailLinkText = "Указать почту для чека";
        internal const string ReceiptEmailHintText = "Можно и после оплаты";
        private BufferedPanel _receiptBox;
        private FlatButton _receiptLink;
        private LabeledField _receiptField;
        private Label _receiptHint;
        // Whether the address belongs to this person's own file — the only case where we may say
        // "на ваш email уже идёт чек", because the server is known to act on exactly this file.
        // Decided at build from whether SignInRequired was set when the receipt block was laid out.
        private bool _receiptLinkShown;
        // Whether the box itself is open — false until the person asks for it via the link above.
        // Hidden by default: the address link and the box used to be on screen at the same time,
        // which put two receipt-email controls on a screen that should carry one decision.
        private bool _receiptOpen;
        /// <summary>
        /// The source attached by the one-argument `TrackFunnel` overload.
        /// </summary>
        private string _funnelSource = "plans";
        internal bool TrialOffer = true;
        private bool _demoReceiptLink;
        private string _demoReceiptEmail;
        private TrustLine _trust;
        private string _payingAmount;
        private PaymentSpinner _spinner;
        private Label _waitTitle;
        // 12 pt PlainText, not a Label: the sentence wraps to two lines here and the label canvas
        // wraps at the commas (the 3c20177 line count). Contexts are text — the four-part split holds.
        private PlainText _waitSub;
        private FlatButton _waitOpenButton;
        private GlyphLink _waitCopyButton;
        // Built once: what to read, the link itself to select by hand. Shown only on the path
        // where neither open route happened.
        private PlainText _waitLinkCaption;
        private TextBox _waitLinkBox;
        private string _linkShownReason;
        private bool _copyRetryDone;
        // Whether the throttled second Copy attempt reported success. Only consulted to word its
        // result: on success the clipboard really holds the link, and a caption that said the
        // opposite could send someone into Ctrl+V onto an empty clipboard.
        private bool _linkCopiedLate;
        private StatusPill _waitOrder;
        private FlatButton _waitCancel;
        private Label _doneTitle;
        private PaymentSuccessMark _doneMark;
        private Label _doneSub;
        private Label _doneOrder;
        private FlatButton _doneButton;
        private GlyphLink _donePhone;
        private TextBox _emailBox;
        private LabeledField _emailField;
        // Password rides with the email; hidden until the check decides it is needed.
        private LabeledField _passwordField;
        private TextBox _passwordBox;
        private Label _emailSub;
        private Label _emailMessage;
        // The page's two available links: the spelling fix while the people are still on the
        // email box, and the way out while the rest of the account is unreachable.
        private FlatButton _emailSuggestLink;
        private FlatButton _emailSupportLink;
        private bool _emailSupportShown;
        private int _waitBottom;
        private int _doneBottom;
        private FlatButton _emailSubmit;
        private FlatButton _emailBack;
        private FlatButton _passwordHelpLink;
        private FlatButton _emailLoginLink;
        // The email row's own message text, kept so a layout change can re-fit what is showing.
        // The email and password hints outgrew their fields at Starter's wide content measure.
        private string _emailSummaryText;
        private bool _emailSummaryShown;
        private PayEmailDialog _emailDialog;
        private bool _emailDialogPending;
        private bool _emailNeedsPassword;
        // Flag, not Status: resolving a mail address can take a few seconds, so other controls
        // must stay usable (vocabulary of signup_screen()).
        private bool _emailBusy;
        // ONLY ever the server's `email_suggestion` — never derived locally, and nulled whenever
        // the page moves on, so the box holding it is the one thing not yet checked.
        private string _emailSuggestion;
        // Whether the server's verdict for the current address has landed. Every check is
        // IO-bound and can take the better part of a second, so the page needs to know
        // whether it is still thinking before it acts on a reply.
        private bool _emailSettled;
        // Set when the last email-first attempt came back under the current server, where the
        // step does not exist. Distinct from "the box is empty": it is what tells a test that
        // failure/setup_email was stale rather than skipped.
        private bool _accessMailFailed;
        private LegalForm _legalForm;
        internal Action<string> Track;
        internal Action<string, string> TrackOffer;
        private bool _syncingFamily;

        internal const string BrowserNoteText =
            "Страница оплаты откроется в браузере — вернитесь сюда после оплаты.";
        internal bool SignInRequired;
        internal const int EmailBodyWidth = 336;
        private const int EmailLinkHeight = 28;
        private const int TitleHeight = 28;
        private const int WaitColumn = 420;
        private const int WaitRing = 52;
        private const int DoneMark = 56;
        internal const string WaitOpenAgainText = "Открыть страницу оплаты ещё раз";
        internal const string WaitOpenText = "Открыть страницу оплаты";
        internal const string WaitCopyText = "Скопировать ссылку на оплату";
        internal const string WaitLinkCaptionText =
            "Не получилось открыть браузер и скопировать ссылку. Выделите адрес ниже, скопируйте его и откройте в браузере:";
        internal const int CopyRetryDelayMs = 1500;
        internal const string DoneTitleText = "Оплата прошла";
        internal const string DoneConnectText = "Подключиться";
        internal const string DoneOkText = "Готово";
        internal const string DonePhoneText = "Установить на телефон";
        internal const string PlansLoadingText = "Загружаем тарифы…";
        internal const string PlansOfflineText = "Не удалось загрузить актуальные цены";
        internal const string PlansNeedText = "Оплата станет доступна, когда загрузятся актуальные цены";
        internal const string PlansRetryText = "Повторить";
        private EmptyState _message;
        /// <summary>
        /// Written off the UI thread, so reads must not be cached.
        /// </summary>
        private volatile bool _meLoading;
        private bool _emailDialogReopen;
        private int _emailMessageGrown;
        private bool _emailForTopup;
        internal const string EmailContinueText = "Продолжить";
        internal const string EmailRequiredText = "Укажите почту — на неё придут чек и доступ к аккаунту";
        private bool _payEmailDeferred;
        private bool _emailAfterPay;
        private bool _gateTaken;
        private Label _gateTitle;
        private PlainText _gateLead;
        private int _gateBottom;
        private string _gateAfterPoll;
        private bool _gateHiddenNoted;
        internal const string ClaimNotAppliedText =
            "Скидка пока не применилась — проверьте цену и нажмите ещё раз.";
        internal const string WaitOpenedTitle = "Завершите оплату в браузере";
        internal const string WaitOpenedSub = "Экран обновится сам, когда оплата пройдёт";
        private int _pickBlockHeight;
        private int _pickTailHeight;
        private int _pickBottom;
        internal const int PaywallTextWidth = 480;
        internal const double PaywallMaxShare = 0.3;
        private string _paywallKey;
        internal const int MyPlanGap = 8;
        internal const int MyPlanUpgradeGap = 8;
        internal const int MyPlanPad = 16;
        private int _topupGbInFlight;
        private BufferedPanel _myPlanPage;
        private BufferedPanel _upgradePage;
        private MyPlanCard _myPlanCard;
        private IncludesTile _includes;
        private PlanFactRow _rowDevices;
        private PlanFactRow _rowTraffic;
        private PlanFactRow _rowServers;
        private PlanFactRow _rowTg;
        private UpgradeTile _upgradeTile;
        private int _renewMonths;
        private bool _upgradeShown;
        private int _myPlanBottom;
        private KassaHeading _topupHeading;
        private FlatButton _topupBuyButton;
        private Label _topupMessage;
        private Label _topupNote;
        private Label _topupReceipt;
        private TrustLine _topupTrust;
        private PayFooter _topupFooter;
        private Label _upgradeFlash;
        private int _upgradeBottom;
        private AccountState _account;
        private BillingInfo _billingInfo;
        private string _selectedTopup;
        private bool _topupsLoading;
        private string _topupsError;
        private bool _myPlanShownOnce;
        private bool _enteredAtStep;
        private string _showcaseHeading;
        private bool _topupInFlight;
        private string _lastPaymentId;
        private int _lastPaymentTopupGb;
        private DateTime? _paymentStartedUtc;
        private bool _lastCheckBusy;
        internal bool WasTrial;
        internal bool Paywall;
        private bool _hiddenByHost;
        private const int MyPlanColumn = 568;
        private bool _billingLoading;
        private PendingOpen _pendingOpen;
        internal const string TopupTitle = "Добавить гигабайты";
        private Func<int, int> _placeUpgrade;
        private int _upgradeBlockHeight;
        private int _planChangeEpoch;
        private Label _planChangeLabel;
        private string _planChangeText;
        private bool _planChangeLayoutStale;
        private string _planChangeShownText;
        private string _planChangeEager;
        private bool _repeatAskedThisPay;
        private Label _waitNote;
        private string _waitNoteText;
        private bool _waitNoteShown;
        private string _payingCode;
        private string _lastPaymentCode;
        private AccountState _accountAtPaymentStart;

        private readonly List<TermCard> _topupCards = new List<TermCard>();
        private readonly List<TopupPackage> _topups = new List<TopupPackage>();
        /// <summary>
        /// Ordinal comparers: plan codes match exactly and case-sensitively, with no culture rules.
        /// </summary>
        private readonly Dictionary<string, PlanChangePreview> _planChanges =
            new Dictionary<string, PlanChangePreview>(StringComparer.Ordinal);
        private readonly HashSet<string> _planChangeAsked = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _planChangeLogged = new HashSet<string>(StringComparer.Ordinal);

        private int FormWidth
        {
            get { return UseWide ? WideWindowWidth : WindowWidth; }
        }

        private int PageW
        {
            // Two less than the form, one for each side of the 1 px `Padding` set in `Build`: 600
            // → 598 (the same as `PageWidth`), 704 → 702.
            get { return FormWidth - 2; }
        }

        private int ColumnW
        {
            get { return UseWide ? 672 : MyPlanColumn; }
        }

        private int ColumnLeft
        {
            // Centres the column in the page: narrow (598 − 568) / 2 = 15, wide (702 − 672) / 2 =
            // 15, so the left margin is 15 at either width.
            get { return (PageW - ColumnW) / 2; }
        }

        public bool SessionFromPassword { get; private set; }

        internal PendingPayment PendingPayment { get; set; }

        private bool ReceiptLinkWanted()
        {
            // Demo runs decide from the preview flag alone. Live runs need an auth client and an
            // account not waiting on sign-in. In both, an address already on file hides the link.
            if (_demo)
            {
                return _demoReceiptLink && string.IsNullOrEmpty(ReceiptEmail());
            }
            return _auth != null && !SignInRequired && string.IsNullOrEmpty(ReceiptEmail());
        }

        private int ReceiptBlockHeight()
        {
            if (!_receiptOpen)
            {
                return S(EmailLinkHeight);
            }
            // Must match `LayoutReceiptBox`. Closed: one link row. Open: 60 field + 4 gap + the
            // hint's font height (at 96 dpi with a 15 px hint font, 79 before `S()` scaling).
            return S(60) + S(4) + Dpi.ToLayout(this, _receiptHint.Font.Height);
        }

        private void LayoutReceiptBox(Rectangle bounds)
        {
            _receiptLink.Visible = !_receiptOpen;
            _receiptField.Visible = _receiptOpen;
            _receiptHint.Visible = _receiptOpen;
            if (!_receiptOpen)
            {
                int linkWidth = Math.Min(bounds.Width, LinkWidth(_receiptLink));
                // The link is centred and clamped to the bounds, so a long caption cannot push
                // past the block's edges.
                _receiptLink.SetBounds((bounds.Width - linkWidth) / 2, 0, linkWidth, S(EmailLinkHeight));
                return;
            }
            _receiptField.SetBounds(0, 0, bounds.Width, S(60));
            int hintTop = _receiptField.Height + S(4);
            // `Math.Max(1, …)` keeps the hint's height positive when the block is shorter than the
            // field plus the gap.
            _receiptHint.SetBounds(0, hintTop, bounds.Width, Math.Max(1, bounds.Height - hintTop));
        }

        private void OpenReceiptField()
        {
            // Idempotent, so a second click does not relayout or refocus.
            if (_receiptOpen)
            {
                return;
            }
            // This is set before `LayoutPick` so the relayout reserves the taller open-block
            // height. Resizing the window is only valid once the handle exists and Pick is
            // showing.
            _receiptOpen = true;
            LayoutPick(_showcaseShown);
            if (IsHandleCreated && _stage == Stage.Pick)
            {
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
            // Focus can throw while the form is not yet shown. The field is already open, which is
            // all that matters.
            try
            {
                _receiptField.Box.Focus();
            }
            catch (Exception)
            {
            }
        }

        private string TypedReceiptEmail()
        {
            // Only text from an open receipt box on the Pick stage counts. Whitespace-only input
            // yields null, and the returned text is untrimmed; `StartTypedReceiptCheck` trims and
            // normalizes it.
            if (!_receiptLinkShown || !_receiptOpen || _stage != Stage.Pick || _receiptField == null)
            {
                return null;
            }
            string typed = _receiptField.Box.Text;
            if (!string.IsNullOrEmpty(typed) && typed.Trim().Length != 0)
            {
                return typed;
            }
            return null;
        }

        private void StartTypedReceiptCheck(string typed)
        {
            // A check already in flight wins. A second click does not start a parallel check
            // against the same box.
            if (_emailBusy)
            {
                return;
            }
            AuthApi.EmailProblem problem = AuthApi.CheckEmail(typed);
            if (problem != AuthApi.EmailProblem.None)
            {
                // An empty address gets the "email is required" wording rather than the generic
                // problem text.
                SetFlash(problem == AuthApi.EmailProblem.Empty
                    ? EmailRequiredText
                    : AuthApi.EmailProblemText(problem));
                return;
            }
            AppLog.Write("funnel step=receipt_email result=typed");
            // Fills the email-page box with the trimmed address, while the check itself runs on
            // the normalized form. `_emailForTopup` is cleared because this path starts from the
            // plan page.
            _emailForTopup = false;
            _emailBox.Text = typed.Trim();
            BeginEmailCheck(AuthApi.NormalizeEmail(typed));
        }

        public ContentStore Content { get; set; }

        public PaymentForm(TrialApi api, BillingApi billing, AuthApi auth, string clientToken,
            Func<string> acquireToken)
            : this(api, billing, auth, clientToken, acquireToken, false, null)
        {
        }

        // Set when the page is opened instead of one 480 px step; read by the section host
        // before AuthForm.Build so signup does not reserve a full-width column.
        internal bool UseWide { get; private set; }

        private PaymentForm(TrialApi api, BillingApi billing, AuthApi auth, string clientToken,
            Func<string> acquireToken, bool demo, string demoStage)
        {
            // Hosted section or a wide screen means two columns of real space — sizing the
            // form again here would clip it to the one-column height.
            UseWide = SectionFit.TakeColumn() == SectionColumn.Wide;
            _api = api;
            _billing = billing;
            _auth = auth;
            _clientToken = clientToken;
            _acquireToken = acquireToken;
            // A null `BillingApi` forces demo mode even through the public constructor, so no live
            // call is made without a billing client.
            _demo = demo || billing == null;
            // `Build` runs before the demo plans load so the list controls exist to receive them.
            // Design scaling comes last, as the comment below explains.
            Build();
            if (_demo)
            {
                LoadDemoPlans(demoStage);
            }
            // Once, after every size the page was built with already exists — builders read layout
            // dimensions through S() while they construct, and re-scaling a control a builder is
            // still populating doubles it.
            Dpi.ApplyDesignScale(this);
        }

        // The one public door for previewing the payment page's states outside a live checkout —
        // a manual -DemoStage run and the build's runtime proof reach the same page by the same
        // route.
        internal static PaymentForm CreateForPreview(string state)
        {
            // No APIs are passed, so the form is in demo mode and its `Load` handler never fetches
            // plans or the account line.
            var form = new PaymentForm(null, null, null, "ct_preview", null, true, state);
            // Fallback countries, used only if nothing set `CountryNames` during construction, so
            // the preview never renders an empty server list.
            if (form.CountryNames == null)
            {
                form.CountryNames = new List<string> { "Нидерланды", "Германия", "Финляндия", "Швеция" };
            }
            form.TelegramVisible = true;
            // Empty handlers mean raising these events in a preview never hits a null delegate.
            form.ConnectRequested += delegate { };
            form.PhoneRequested += delegate { };
            return form;
        }

        public string ClientToken
        {
            get { return _clientToken; }
        }

        public event EventHandler PasswordHelpRequested;

        // The page's only way out while the rest of the account is locked behind its email, and
        // the only step of the checkout where a person can end up there. `EventArgs.Empty` does
        // not mean no payment: the account step owns giving the paid-for client token back, and
        // the account page then refreshes its own view (main.rs opens the signup retry page).
        public event EventHandler LoginRequested;

        public event EventHandler SupportRequested;

        // WIDE CLICK REGRESSION GUARD — While the paywall is open everything else is shut, so
        // this is the only way out of it besides the close X and Esc. The host raises Connect,
        // Phone or Settings the moment the person asks, rather than after the page (and its
        // TopMost registration) has happened to return.
        internal event EventHandler<SectionRequest> SectionRequested;

        public IList<string> CountryNames { get; set; }
        public bool TelegramVisible { get; set; }

        public void PreferFamily()
        {
            // Only steers the initial view. A code already chosen, by hand or otherwise, is never
            // overridden.
            if (_selectedCode == null)
            {
                _selectedFamily = "family";
            }
        }

        internal bool RequestSection(SectionRequest request)
        {
            // Copied to a local before the null check, so an unsubscribe between the check and the
            // call cannot null it out.
            EventHandler<SectionRequest> handler = SectionRequested;
            if (handler == null || request == null)
            {
                return false;
            }
            handler(this, request);
            return true;
        }

        public string SelectedCode
        {
            get { return _selectedCode; }
            set
            {
                // An empty string is stored as null, so "nothing selected" has one representation
                // for the null checks in `PreferFamily` and `SetShowcaseOffer`.
                _selectedCode = string.IsNullOrEmpty(value) ? null : value;
                // Any non-empty code marks the choice as deliberate, and clearing it un-marks it.
                // `SetShowcaseOffer` writes `_selectedCode` directly for this reason, so an
                // offer-driven preselection never counts as picked by hand.
                _pickedByHand = _selectedCode != null;
            }
        }

        public OfferInfo ShowcaseOffer
        {
            get { return _showcaseOffer; }
            set { SetShowcaseOffer(value, false); }
        }

        // keepSelection is false at every normal entry (which starts from one card) and true only
        // from ApplyServerTerms, where settling the offer on a term has already chosen the card —
        // reseeding there would write `_selectedFamily` over that pick.
        private void SetShowcaseOffer(OfferInfo offer, bool keepSelection)
        {
            _showcaseOffer = offer;
            // The control is built at the end of Build(); the provider callback can land on the
            // launch thread before that, and there is nothing to redraw yet.
            if (_payButton == null)
            {
                return;
            }
            // The card the person lands on is the offer's own term whenever this page did not
            // open on one, so the strike-through never appears on a sitting somewhere else.
            if (!keepSelection && !_pickedByHand && !string.IsNullOrEmpty(_selectedFamily))
            {
                // Fallback chain: the family's preselected code, else its first code, else the
                // current selection. A family that yields neither leaves the selection untouched
                // rather than clearing it.
                _selectedCode = PreselectCode(_selectedFamily) ?? FirstCodeOf(_selectedFamily)
                                ?? _selectedCode;
            }
            RebuildList();
            UpdateSummary();
        }

        // Before the handle exists the offer is stored directly; afterwards it is applied on the
        // UI thread.
        public void ApplyShowcaseOffer(OfferInfo offer)
        {
            // Before the handle exists there is no message loop to marshal onto, so the setter
            // runs on the calling thread. A form that is already being disposed is left alone.
            if (!IsHandleCreated)
            {
                if (!IsDisposed && !Disposing)
                {
                    ShowcaseOffer = offer;
                }
                return;
            }
            OnUi(delegate
            {
                ShowcaseOffer = offer;
            });
        }

        // Shown AND not expired. Kept as a shorthand because most callers decide
        // surface only; the two numbers are `OfferPricePolicy.TryDiscount` (offer_price_server,
        // offer_discount_server).
        private bool ShowcaseOfferLive()
        {
            // `UtcNow` is read on every call, so an offer can stop being live between two calls in
            // the same flow. Callers should not cache the result.
            return OfferPricePolicy.IsLive(_showcaseOffer, DateTime.UtcNow);
        }

        // reads plan.PriceRub / plan.Code / PeriodOf(plan): off / offer_pick_guard /
        // offer_price_server / offer_discount_server.
        private bool TryOfferPrice(BillingPlan plan, out int offerRub)
        {
            // `offerRub` starts at the list price, so `EffectiveRub` returns the undiscounted
            // price whenever no discount applies, and 0 for a null plan.
            offerRub = plan == null ? 0 : plan.PriceRub;
            return plan != null && OfferPricePolicy.TryDiscount(
                _showcaseOffer, ShowcaseOfferLive(), plan.Code, PeriodOf(plan), plan.PriceRub, out offerRub);
        }

        private int EffectiveRub(BillingPlan plan)
        {
            int rub;
            TryOfferPrice(plan, out rub);
            return rub;
        }

        public bool Paid { get; private set; }

        private void TrackFunnel(string eventName)
        {
            TrackFunnel(eventName, _funnelSource);
        }

        private void TrackFunnel(string eventName, string source)
        {
            // The `checkout_started` log line is written before the `Track` null check, so it
            // appears even when no tracker is attached.
            if (string.Equals(eventName, "checkout_started", StringComparison.Ordinal))
            {
                AppLog.Write("funnel step=checkout_started source=" + source);
            }
            Action<string> track = Track;
            if (track == null)
            {
                return;
            }
            // A failing tracker is swallowed so analytics can never interrupt a checkout step.
            try
            {
                track(eventName);
            }
            catch (Exception)
            {
            }
        }

        // Och-4: the offer funnel event name is owned by exactly one place (`OfferFunnel`);
        // every step below goes through it by name instead of re-reading the literal.
        private void TrackOfferFunnel(string eventName, string campaignId)
        {
            Action<string, string> track = TrackOffer;
            // Without a campaign id there is nothing to attribute the event to, so it is dropped
            // rather than sent half-filled.
            if (track == null || string.IsNullOrEmpty(campaignId))
            {
                return;
            }
            try
            {
                track(eventName, campaignId);
            }
            catch (Exception)
            {
            }
        }

        // Called from the custom-scheme launch thread — hop to the UI, rearm the foreground rule,
        // and look once: a return page gets a single unconditional answer fetch, a page
        // still waiting on the browser goes back to its own schedule. Paid state is set only by a
        // server `paid` (webhook → poll → sylevik:// return → payment_later here).
        public void OnPaymentReturn()
        {
            OnUi(delegate
            {
                try
                {
                    // A minimized window must be restored first, or `Activate` would focus an
                    // invisible form. Failures are ignored so the return is still processed below.
                    if (WindowState == FormWindowState.Minimized)
                    {
                        WindowState = FormWindowState.Normal;
                    }
                    Activate();
                }
                catch (Exception)
                {
                }
                // Which of the three a return is — owned one tier down, where the route is a place.
                PaymentReturnAction action = ReturnActionFor(
                    _stage == Stage.Waiting, _paymentId, _lastPaymentId);
                // `CheckLast` and `RefreshOnly` both return early and never start `PollWorker`, so
                // only a return to a page in the Waiting stage triggers an answer fetch here.
                if (action == PaymentReturnAction.CheckLast)
                {
                    CheckLastPaymentOnce();
                    return;
                }
                if (action == PaymentReturnAction.RefreshOnly)
                {
                    // No answer poll for something we never started — but the person still came
                    // back to this form, and what it shows about them may have moved while they
                    // were away, with nothing else to tell us.
                    LoadAccountLine();
                    return;
                }
                // Only the Waiting case gets here. The browser-open flags are cleared so the
                // waiting texts switch to "checking" wording instead of the open-in-browser
                // advice, and the `true` argument makes this a single return-driven poll.
                _checking = true;
                _checkAnswered = false;
                _openedInBrowser = false;
                _openedByShellOnly = false;
                _noUsableBrowser = false;
                UpdateWaitingTexts();
                // Copied on the UI thread before queuing, so the worker polls the payment that was
                // current when the person returned, even if `_paymentId` changes while the request
                // is in flight.
                string id = _paymentId;
                ThreadPool.QueueUserWorkItem(delegate
                {
                    PollWorker(id, true);
                });
            });
        }

        private void Build()
        {
            this.Text = "Sylevik — тарифы и оплата";
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            // Layout numbers are written for 96 dpi. WinForms scales from this baseline, and
            // `Dpi.ApplyDesignScale` runs once after `Build`.
            AutoScaleDimensions = new SizeF(96.0F, 96.0F);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1);
            // The form receives key events before the focused control, so form-level keys still
            // work while a text box has focus.
            KeyPreview = true;
            // 502 is the fixed content height plus the 2 px of vertical border padding, giving 504
            // before DPI scaling.
            ClientSize = new Size(FormWidth, 502 + Padding.Vertical);

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            Panel page = _scroll.Content;

            TitleBar titleBar = new TitleBar { Text = "Тарифы и оплата", ShowMinimize = false,
                TitleMode = SectionTitleMode.None };
            titleBar.CloseRequested += delegate { CloseScreen(); };   // WIDE CLICK REGRESSION GUARD
            Controls.Add(titleBar);

            // Every page exists before any builder runs, since builders and `ApplyStage` may
            // reference pages other than their own.
            _pickPage = NewPage(page);
            _emailPage = NewPage(page);
            _waitPage = NewPage(page);
            _donePage = NewPage(page);
            _myPlanPage = NewPage(page);
            _upgradePage = NewPage(page);

            BuildPickPage();
            BuildEmailPage();
            BuildWaitPage();
            BuildDonePage();
            BuildMyPlanPage();
            BuildUpgradePage();

            // Runs after all six builders, so showing the initial stage never touches a page that
            // is not built yet.
            ApplyStage();

            // Demo forms never hit the network. Live data is fetched on `Load`, after the handle
            // exists, so callbacks have a UI thread to return to.
            if (!_demo)
            {
                Load += delegate
                {
                    ApplyPendingOpen(false);
                    LoadPlans();
                    LoadAccountLine();
                };
            }
        }

        private BufferedPanel NewPage(Control host)
        {
            BufferedPanel page = new BufferedPanel();
            // Every page starts hidden at full page width, and `ApplyStage` decides which one
            // shows.
            page.Bounds = new Rectangle(0, 0, PageW, PageHeight);
            page.BackColor = Brand.Bg;
            page.Visible = false;
            host.Controls.Add(page);
            return page;
        }
    }
}
