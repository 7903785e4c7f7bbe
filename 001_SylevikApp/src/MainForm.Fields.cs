using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Timer = System.Windows.Forms.Timer;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.App.Bypass;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // The part of MainForm that declares its state: the fields the other parts share, the
    // constants and texts they name, and the few connect-flow helpers they call.
    partial class MainForm
    {
        // ---------------------------------------------------------------
        // Fields
        // ---------------------------------------------------------------

        private bool _acceptanceMarked;
        private AccountState _account;
        private bool _accountClosedHero;
        private string _accountEmail;
        private int _accountEpoch;
        private bool _accountSignOutInProgress;
        private bool _accountSignedOut;
        private VlessLink _activeProfile;
        private AddDeviceForm _addDeviceForm;
        private bool _allNodesFailedStop;
        private TrialApi _api;
        private IList<string> _appLogTailAtStart;
        private bool _appLogTailAtStartRead;
        private string _attemptGateWord;
        private IpRangesSnapshot _attemptIpRanges;
        private string _attemptIpRangesOff;
        private AttributionCoordinator _attribution;
        private string _attributionBindQueuedToken;
        private int _attributionStarted;
        private AuthApi _auth;
        private bool _authStartOnRegister;
        private BackPill _backPill;
        private BellButton _bellButton;
        private ToolTip _bellTip;
        private BillingApi _billing;
        private bool _billingScreenOpen;
        private BroadcastBar _broadcastBar;
        private BroadcastDesk _broadcastDesk;
        private bool _broadcastDialogOpen;
        private bool _broadcastPromptQueued;
        private bool _broadcastsLoaded;
        private bool _browserBypass;
        private BrowserExtensionVerdict _browserExt;
        private bool _browserExtBusy;
        private Timer _browserExtDoneTimer;
        private bool _browserExtFirstDone;
        private bool _browserExtFixedShown;
        private bool _browserExtHurry;
        private int _browserExtHurryTick;
        private int _browserExtProbeMs;
        private int _browserExtProbeTick;
        private bool _browserExtProbed;
        private int _browserExtShownTick;
        private Timer _browserExtTimer;
        private bool _browserExtWatching;
        private bool _browserFixBusy;
        private bool _browserWatchBusy;
        private BypassListApi _bypassListApi;
        private BypassListStore _bypassListStore;
        private string _bypassReapplyVersion;
        private Action<string> _bypassRolledBack;
        private string _bypassStateSignature;
        private Timer _bypassTimer;
        private VerdictTally _causes;
        private SupportChatApi _chat;
        private MainForm.ChatActionPending _chatActionPending;
        private ChatForm _chatForm;
        private int _checkPageRunning;
        private FailoverCircle _circle;
        private bool _circleDnsOnly;
        private string _clientToken;
        private bool _connectByHand;
        private string _connectGateCarried;
        private bool _connected;
        private BufferedPanel _content;
        private ContentStore _contentStore;
        private Timer _contentTimer;
        private CoreDialKind _coreDial;
        private IpRangesSnapshot _coreIpRanges;
        private CoreLogPipeline _coreLog;
        private bool _coreRealityInvalid;
        private Label _countersLabel;
        private CoreFailKind _crashKind;
        private bool _crashedDuringConnect;
        private bool _demo;
        private string _demoSection;
        private string _departedEmailHash;
        private string _desiredTelemetryScope;
        private bool _desiredTelemetrySuspended;
        private string _desiredTelemetryToken;
        private string _deviceId;
        private ConnectDial _dial;
        private int _earlySessionEndNoticeRequested;
        private EmailGateMark _emailGate;
        private bool _emailGateAutoShown;
        private bool _emailGateConnectAfter;
        private string _emailGatePendingReason;
        private bool _emailGateRebuildAfter;
        private bool _emailGateToastShown;
        private EndedSessions _endedSessionsDeferLogged;
        private bool _endpointProbing;
        private Timer _endpointTimer;
        private FlatButton _errorCancelLink;
        private int _errorCardRevision;
        private string _errorCardText;
        private bool _errorChoosePlan;
        private FlatButton _errorClearKeyLink;
        private bool _errorDeviceLimit;
        private TunnelDiagnosis _errorFix;
        private Label _errorHeadLabel;
        private string _errorHeadline;
        private Label _errorLabel;
        private bool _errorLocalCause;
        private bool _errorManualKeyDead;
        private string _errorManualKeyDeadKey;
        private bool _errorNeedsSubscription;
        private bool _errorSupport;
        private FlatButton _errorSupportLink;
        private Card _errorTile;
        private static int _evidenceSkipped;
        private static bool _evidenceWrittenOnce;
        private bool _exitRequested;
        private long _expiresAtUtcTicks;
        private HeroNotice _extNotice;
        private bool _extNoticeShown;
        private FailoverPolicy _failover;
        private string _fallbackNoticeReason;
        private MainForm.FastCheckSeed _fastCheckSeed;
        private FastCheckVerdict _fastCheckVerdict;
        private bool _fullTunnelRequested;
        private long? _funnelTrialBlockedKey;
        private FlatButton _gateButton;
        private Label _gateLine;
        private FlatButton _gateSignIn;
        private UpdateGuardRemoval _guardRemoval;
        private bool _hasDesiredTelemetryBinding;
        private int _healthFailures;
        private int _healthProbeStartedTick;
        private int _healthTicks;
        private Timer _healthTimer;
        private Card _heroCard;
        private int _homeClientHeight;
        private int _homeClientWidth;
        private DarkToolTip _homeTip;
        private int? _hwidConnectIntentEpoch;
        private string _idleUplinkSignature;
        private InstallPartForm _installPartForm;
        private int _installerReportRetryUsed;
        private IpRangesStore _ipRangesStore;
        private int _keySeenS;
        private string _lastConnectFailureText;
        private string _lastConnectVerdict;
        private static int _lastEvidenceTick;
        private int _lastNetworkRecoveryTick;
        private int _lastPaymentTick;
        private long _lastPrecheckTicks;
        private int? _lastVerifyWarningTick;
        private int _launchSeq;
        private LegalKind _legalKind;
        private BroadcastNotice _lineBroadcast;
        private static MainForm _liveInstance;
        private OfferInfo _liveOffer;
        private FlatButton _locAutoButton;
        private LocationButton _locButton;
        private string _locButtonSignature;
        private string _locCatalogAfterHwid;
        private bool _locCatalogFetching;
        private Label _locErrorLine;
        private Timer _locFallbackTimer;
        private int _locNetworkGen;
        private HeroNotice _locNotice;
        private HomeNotice _locNoticeCandidate;
        private string _locNoticeFullText;
        private bool _locNoticeKeepsModeLine;
        private bool _locNoticeRetryShown;
        private bool _locNoticeShown;
        private bool _locPingBusy;
        private bool _locPingPendingForce;
        private string _locPingPendingSource;
        private string _locPingSettleSource;
        private Timer _locPingSettleTimer;
        private DateTime? _locPingTriedUtc;
        private PingRound _locPings;
        private int _locPingsNetworkGen;
        private LocationPlate _locPlate;
        private string _locPlateTip;
        private bool _locProbeBusy;
        private DateTime _locReportAtUtc;
        private DateTime? _locReportMuteUntilUtc;
        private FlatButton _locRetryButton;
        private string _locSeedHost;
        private string _locSeedWire;
        private ToolTip _locTip;
        private LocationForm _locationForm;
        private LogsForm _logsForm;
        private bool _loopCircleFromNextNode;
        private bool _loopCircleNext;
        private ConnectionMode _mode;
        private string _modeCaveat;
        private TunnelDiagnosis _modeFallbackDiagnosis;
        private string _modeFallbackReason;
        private Label _modeLabel;
        private Action _modeLineAction;
        private ToolTip _modeLineTip;
        private SegmentedChoice _modeSwitch;
        private NetworkAddressChangedEventHandler _networkChangedHandler;
        private Timer _networkDebounceTimer;
        private int _networkDownTicks;
        private int _networkGraceTicks;
        private bool _networkRestoreFailed;
        private long _newAccountUnknownAt;
        private int _noInternetAttempt;
        private int? _noInternetFullRetryTick;
        private string _noInternetGateWord;
        private int? _noInternetNudgeTick;
        private bool _noInternetProbeBusy;
        private Timer _noInternetRetryTimer;
        private int _noInternetTickDueTick;
        private bool _noInternetWaiting;
        private int _nodeAddressBusy;
        private System.Threading.Timer _nodeAddressConfirmTimer;
        private int _nodeAddressGen;
        private System.Threading.Timer _nodeAddressMoveTimer;
        private Timer _nodeAddressTimer;
        private string _nodeName;
        private NoticeLine _noticeLine;
        private string _noticeLineTip;
        private NoticesForm _noticesForm;
        private string _offerClaimQueuedToken;
        private bool _offerFormOpen;
        private string _offerNoticeCampaign;
        private bool _offerNoticeCampaignLoaded;
        private DateTime? _offerNoticeShownAt;
        private bool _offerNoticeShownAtLoaded;
        private int _offerPromoChecked;
        private AccountState _outstandingAccountAtStart;
        private bool _outstandingPaymentTopup;
        private DateTime? _outstandingPaymentUtc;
        private DialogShell _ownerlessShell;
        private UpdateManifest _parkedUpdate;
        private bool _parkedUpdateQueued;
        private string _parkedUpdateSource;
        private PaymentForm _paymentForm;
        private int _paymentRefreshBusy;
        private string _paymentReturnCode;
        private bool _paywallBlocked;
        private EndedSessions _pendingEndedSessions;
        private PendingPayment _pendingPayment;
        private string _pendingPaymentToken;
        private UpdateManifest _pendingUpdate;
        private bool _persistProbeBusy;
        private int _persistProbeSeq;
        private PhoneForm _phoneForm;
        private PhoneForm.PhonePart _phonePart;
        private PlanStripModel _planModel;
        private PlanStrip _planStrip;
        private MainForm.PlansMode _plansOpenMode;
        private bool _plansPreferFamily;
        private bool _portBusyRepickUsed;
        private bool _portBusySelfRetryUsed;
        private Microsoft.Win32.PowerModeChangedEventHandler _powerModeHandler;
        private string _previewDialog;
        private string _profilesLocation;
        private bool _promoAgain;
        private PromoApi _promoApi;
        private bool _promoEventsOff;
        private PromoFeed _promoFeed;
        private string _promoFeedBucket;
        private int _promoFetching;
        private int _promoIndex;
        private string _promoLastFailure;
        private bool _promoManualStop;
        private BrandMenu _promoMenu;
        private string _promoOfferId;
        private bool _promoOfferIdKnown;
        private List<PromoSlide> _promoPreview;
        private string _promoPreviewAction;
        private bool _promoPreviewHover;
        private DateTime? _promoRetryAtUtc;
        private Timer _promoRotate;
        private bool _promoServiceShown;
        private Timer _promoShown;
        private string _promoShownKey;
        private PromoStore _promoStore;
        private Timer _promoTick;
        private string _promoTrigger;
        private bool _proxyGuardBusy;
        private bool _proxyGuardSawCalm;
        private int _proxyGuardStuck;
        private Timer _proxyGuardTimer;
        private bool _proxyGuardWarned;
        private bool _proxyStuckWarned;
        private string _publicOfferEtag;
        private HeartbeatClient _pulse;
        private string _pulseUpdateFlagChecked;
        private QuestApi _quest;
        private bool _questDotPreview;
        private bool _questFetchBusy;
        private QuestForm _questForm;
        private bool _questHaveFetchTick;
        private int _questLastFetchTick;
        private QuestSnapshot _questSnapshot;
        private bool _questTab;
        private string _questTabTitle;
        private Timer _questTimer;
        private int _realityInvalidSteps;
        private int _reconnectAttempt;
        private int? _reconnectAttemptTick;
        private bool _reconnectNudgePending;
        private int? _reconnectNudgeTick;
        private bool _reconnectPersist;
        private int _reconnectTickDueTick;
        private int _reconnectTicks;
        private Timer _reconnectTimer;
        private bool _reconnectWaiting;
        private bool _reconnecting;
        private ReferralApi _referral;
        private QuestForm _referralAskedForm;
        private string _referralClaimToken;
        private ReferralState _referralData;
        private bool _referralFetching;
        private bool _referralHaveOkTick;
        private bool _referralLoadFailed;
        private int _referralOkTick;
        private string _referralStartToken;
        private string _referralToken;
        private bool _refreshBusy;
        private Timer _refreshTimer;
        private string _reopenId;
        private int? _resourceAttempt;
        private bool _resourceRetired;
        private Rectangle _restoreBounds;
        private AccountState _restoredAccountSnapshot;
        private bool _resumeCircle;
        private bool _resumeCircleFromNextNode;
        private ICollection<string> _resumeTriedKeys;
        private FlatButton _retryButton;
        private SessionEndContext _revokeContext;
        private bool _screenBusy;
        private Action _sectionAfterClose;
        private Point _sectionAnchor;
        private Size _sectionDesired;
        private Form _sectionForm;
        private string _sectionId;
        private bool _sectionLayoutBusy;
        private BufferedPanel _sectionPanel;
        private SelfHealTrack _selfHeal;
        private ServerDocForm _serverDocForm;
        private string _serverEmailHint;
        private SignInBarrier _serverSignIn;
        private ServiceNotice _serviceNoticePending;
        private int? _serviceNoticePendingTick;
        private bool _serviceNoticesLoaded;
        private List<ServiceNoticeMemory.Record> _serviceNoticesSeen;
        private ServiceStrip _serviceStrip;
        private string _sessionDialAddress;
        private int _sessionEndCleanupQueued;
        private Microsoft.Win32.SessionEndedEventHandler _sessionEndedHandler;
        private bool _sessionEnding;
        private Microsoft.Win32.SessionEndingEventHandler _sessionEndingHandler;
        private int _sessionEndingTick;
        private bool _sessionNewAccount;
        private List<string> _sessionNodeIps;
        private DateTime _sessionStartUtc;
        private string _sessionUplinkAddress;
        private int _sessionUplinkIndex;
        private SharedFailureDetector _sharedFailure;
        private bool _shutdownComplete;
        private bool _shutdownStarted;
        private Task _shutdownTask;
        private SideNav _sideNav;
        private bool _sideNavYielded;
        private bool _startupAutoconnectPending;
        private int _startupAutoconnectTick;
        private bool _startupOfferSettled;
        private bool _startupOfferShown;
        private MainForm.ConnectionState _state;
        private string _statusHint;
        private Label _statusLabel;
        private ServiceNotice _stripNotice;
        private bool _stripShown;
        private int _subAccessReported;
        private int _subEmptyReported;
        private SubscriptionClient _subscription;
        private MainForm.SubstituteAvoid _substituteAvoid;
        private MainForm.SubstituteAvoid _substituteAvoidPending;
        private bool _supportChatOpen;
        private int? _supportFlashBaseline;
        private int _supportFlashId;
        private bool _supportFlashRequested;
        private SupportGate _supportGate;
        private int? _supportNoticeBaseline;
        private int? _supportNoticeId;
        private int? _supportSeenBaseline;
        private int _supportUnread;
        private bool _suspendModeSwitch;
        private VerdictTally _tally;
        private bool _teardownActive;
        private TelemetryClient _telemetry;
        private int _telemetryBinding;
        private BoundedTelemetryOutbox _telemetryOutbox;
        private TelemetryOwnerCache _telemetryOwnerCache;
        private bool _telemetryPolicyLoaded;
        private TermPill _termPill;
        private int? _termPillDays;
        private TelegramProxyForm _tgForm;
        private TelegramSocksForwarder _tgForwarder;
        private TelegramPresence _tgPresence;
        private bool _tgTab;
        private string _tgTabTitle;
        private Label _timerLabel;
        private TitleBar _titleBar;
        private bool _tokenRevokedInRun;
        private bool _torrentWatchBusy;
        private TrayNoticeKind _trayBalloonKind;
        private int? _trayBalloonTick;
        private ToolStripMenuItem _trayConnectItem;
        private ToolStripMenuItem _trayDisconnectItem;
        private NotifyIcon _trayIcon;
        private int? _trayServiceBalloonTick;
        private TrayNoticeKind _trialBalloonPending;
        private bool _trialBlockSeen;
        private bool _trialClockSkipLogged;
        private int _trialEndedAttempts;
        private int _trialLastDayAttempts;
        private bool _trialNoticeBusy;
        private int? _trialNoticeCheckTick;
        private long? _trialNoticeKey;
        private bool _trialNoticeLoaded;
        private int _trialNoticeMarks;
        private bool? _trialOfferStored;
        private bool _trialOfferStoredRead;
        private bool _trialWasTrialSnapshot;
        private int _tunAttachSeq;
        private int _tunDetachedTick;
        private Timer _tunIdleTimer;
        private bool _tunResumedSinceDetach;
        private bool _tunReusedThisAttempt;
        private TunSessionState _tunState;
        private bool _tunStopping;
        private bool _tunSuspect;
        private string _tunSuspectReason;
        private int _tunTunnelHealthFails;
        private bool _tunnelUp;
        private Timer _uiTimer;
        private int _updateCheckBusy;
        private string _updateDownloadingVersion;
        private bool _updateFirstCheckDone;
        private string _updateNoticeVersion;
        private string _updateShownReportedFor;
        private int _updateStartupRetries;
        private Timer _updateTimer;
        private bool _updateUplinkNudgeArmed;
        private int? _updateUplinkNudgeTick;
        private bool _uplinkBaselineRequested;
        private bool _uplinkIdleOver;
        private bool _uplinkProbeBusy;
        private static Task<long> _uplinkRead;
        private static int _uplinkReadIndex;
        private string _uplinkSignature;
        private bool _uplinkWatchBusy;
        private bool _userWantsConnected;
        private int _watchKillTick;
        private bool _wheelFilterAdded;
        private bool _windowShown;
        private bool _windowsShutdownClosing;


        // ---------------------------------------------------------------
        // Layout (design pixels at 96 dpi)
        // ---------------------------------------------------------------

        private const int DefaultClientWidth = 960;
        private const int MinClientWidth = 800;
        private const int StageMinWidth = 500;
        private const int StageMaxWidth = 640;
        private const int HeaderSwitchWidth = 300;
        private const int HeroDialTop = 50;
        private const int BaseDialSize = 200;
        private const int LocationDialMin = 140;
        // The single-row plan strip (PlanStrip.RowHeight).
        private const int PlanStripHeight = 52;
        private const int BaseAir = 40;
        // Chosen so that GridFor(0) leaves exactly BaseAir above a single-row strip.
        private const int BaseSurfaceHeight = 600;
        private const int DeepShrinkMax = 120;
        private const int MainShrinkCeiling = BaseAir + 80 + DeepShrinkMax;
        private const int ErrorLinkHeight = 24;
        private const int BaseTextRegion = 360;
        private const int TallestHeroText = 96;
        private const int RetryButtonWidth = 200;

        // Preview sizing, set by the preview entry point before the form is created.
        internal static Size? PreviewArea;
        internal static int? PreviewShrink;

        // ---------------------------------------------------------------
        // Timings and caps
        // ---------------------------------------------------------------

        private const int StartupRestoreNoticeMs = 1000;
        private const int FastCheckSleepSliceMs = 250;
        private const int NetworkDebounceMs = 1500;
        private const int PromoShownAfterMs = 2000;
        private const int SubRevWaitForFetchMs = 5000;
        private const int ProxyGuardIntervalMs = 8000;
        private const int InstallerReportRetryMs = 30000;
        private const int ChatActionWatchdogMs = 90000;
        // Five minutes: the spare tunnel idle limit (TunIdlePolicy.IdleStopMs) and the evidence
        // pace.
        private const int EvidenceIntervalMs = 5 * 60 * 1000;
        private const int EndpointProbeTickMs = 5 * 60 * 1000;
        private const int QuestRefreshIntervalMs = 3 * 60 * 60 * 1000;
        private const int PromoQueueCap = 100;
        private const int QuestMenuTitleMaxChars = 30;
        private const int AppLogTailCap = 64 * 1024;
        private const int CoreCircleMaxChars = 16384;
        private const int CoreRunTailScanChars = 8192;

        // ---------------------------------------------------------------
        // Window messages and system metrics
        // ---------------------------------------------------------------

        private const int WmMouseWheel = 0x020A;
        private const int WmPowerBroadcast = 0x0218;
        private const int SmShuttingDown = 0x2000;

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessShutdownParameters(uint level, uint flags);

        // ---------------------------------------------------------------
        // Words: error codes, reasons, stop reasons
        // ---------------------------------------------------------------

        private const string AuthRequiredCode = "auth_required";
        private const string BadSubUrlCode = "bad_sub_url";
        private const string ManualInstallerArg = " /MANUAL";

        internal const string EmailGateReasonLaunch = "launch";
        internal const string EmailGateReasonConnect = "connect";
        internal const string EmailGateReasonRefresh = "refresh";
        internal const string EmailGateReasonPaidNow = "paid_now";
        internal const string EmailGateReasonPaidBg = "paid_bg";
        internal const string EmailGateReasonLoginDoor = "login_door";
        internal const string EmailGateReasonBanner = "banner";

        private const string TunStopReasonBrowserOnly = "browser_only";
        private const string TunStopReasonCancelStarting = "cancel_starting";
        private const string TunStopReasonCrash = "crash";
        private const string TunStopReasonCreateFail = "create_fail";
        private const string TunStopReasonDetachUnclean = "detach_unclean";
        private const string TunStopReasonIdle = "idle";
        private const string TunStopReasonRecreate = "recreate";
        private const string TunStopReasonRepair = "repair";
        private const string TunStopReasonResume = "resume";
        private const string TunStopReasonShutdown = "shutdown";
        private const string TunStopReasonSuspect = "suspect";
        // Also the name of the download folder and the log word of an update.
        private const string TunStopReasonUpdate = "update";
        private const string TunStopReasonVerifyFailed = "verify_failed";

        private const string SubscriptionEndedByServer = "server";
        private const string AccountSnapshotNoTokenLine = "account_snapshot skip reason=no_token";
        private const string ConnectDeniedEndedByMeLine = "connect_denied: subscription ended (me)";

        // ---------------------------------------------------------------
        // Texts
        // ---------------------------------------------------------------

        private const string StageAccountText = "Проверяем доступ…";
        private const string StageProfilesText = "Получаем список серверов…";
        private const string StageActivatingText = "Подписка активируется…";
        private const string StageCoreText = "Запускаем подключение…";
        private const string StageFailoverText = "Пробуем другой сервер…";
        private const string StageTunnelText = "Настраиваем туннель…";
        private const string StageFirstTimeText = "Первая настройка туннеля — Windows может спросить разрешение…";
        private const string StageVerifyText = "Проверяем соединение…";

        private const string PersistStatusText = "Восстанавливаем подключение";
        private const string RestoreStatusText = "Переподключаемся…";
        private const string PersistHintRetry = "Попробуем ещё раз через несколько минут";
        private const string PersistHintNoNetwork = "Нет сети — подключимся, когда она появится";
        private const string PersistHintNoInternet = "Нет интернета — подключимся, когда он появится";

        private const string AllNodesFailedText =
            "Серверы не ответили. Попробуйте ещё раз или выберите другую локацию.";
        private const string AllNodesFailedFreshKeyText =
            "Ключ доступа только что выпущен и ещё не дошёл до серверов. Подождите минуту и нажмите «Повторить».";
        private const string AllNodesFailedDnsText =
            "Не удаётся найти адреса серверов — похоже, не работает DNS. Проверьте сеть и попробуйте ещё раз.";
        private const string AllNodesFailedNetworkText =
            "Сеть этого компьютера не пропускает подключение к серверам. Проверьте интернет, антивирус и другие VPN.";
        private const string AllNodesFailedTlsInterceptText =
            "Защищённое соединение перехватывает программа на компьютере или в сети (антивирус, фильтр). Отключите проверку HTTPS и попробуйте ещё раз.";
        private const string ConnectBudgetText =
            "Подключение заняло слишком много времени. Нажмите «Повторить» — продолжим с непроверенных серверов.";
        private const string SubscriptionNotReadyText =
            "Подписка ещё не готова. Попробуйте через минуту.";
        private const string UnsupportedTransportText =
            "Ключ использует подключение, которое эта версия не поддерживает. Обновите Sylevik или напишите в поддержку.";
        private const string SignedOutConnectText = "Чтобы подключиться, войдите в аккаунт.";
        private const string SignedOutSignInText = "Войдите в аккаунт, чтобы продолжить.";
        private const string InstallAlreadyRunningText = "Установка уже идёт — дождитесь её окончания.";
        private const string ModeCaveatDetails =
            "Часть трафика может идти мимо VPN. Переподключитесь; если не поможет — напишите в поддержку.";

        private const string SupportNoticeTitle = "Ответ поддержки";
        private const string SupportNoticeText = "Поддержка ответила — откройте чат.";
        private const string OfferNoticeTitle = "Акция";
        private const string OfferNoticeText = "Для вас есть предложение — откройте Sylevik.";
        private const string TrialLastDayNoticeTitle = "Последний день пробного доступа";
        private const string TrialLastDayNoticeBody = "Завтра пробный доступ закончится — выберите тариф, чтобы остаться с VPN.";
        private const string TrialEndedNoticeTitle = "Пробный доступ закончился";
        private const string TrialEndedNoticeBody = "Выберите тариф, чтобы снова подключиться.";

        private const string LocationButtonTip = "Выбрать локацию";
        // The label prefix LocationSession gives an automatic choice.
        private const string LocationAutoPrefix = "Авто · ";
        private const string LocationConnectAuto = "Подключиться через «Авто»";
        private const string LocationNotAnsweringFormat = "{0} не отвечает";
        private const string LocationDroppedTitleFormat = "{0} больше недоступна.";
        private const string LocationDroppedHint = "Подключились через «Авто».";
        private const string LocationDroppedHintSecond = "Выберите другую локацию, если нужна конкретная страна.";
        private const string LocationFallbackTitleFormat = "{0} сейчас не отвечает.";
        private const string LocationFallbackHint = "Временно подключились через «Авто».";
        private const string LocationFallbackHintSecond = "Вернёмся к выбранной стране, когда она заработает.";

        // A test or preview may replace the link opener.
        internal static Func<string, string> LinkOpener;

        // The connect circle's subscription URL and the mode of its current step, for the
        // circle callbacks below.
        private string _circleSubUrl;
        private ConnectionMode _circleMode;

        // The connect button of the hero card: the dial.
        private Control ToggleButton
        {
            get { return _dial; }
        }

        // Tray state the connect worker reports when a session is up.
        private enum TrayState
        {
            Connected,
            Failed
        }

        private TrayProgress _trayProgress;

        private TrayProgress _trayState
        {
            get { return _trayProgress ?? (_trayProgress = new TrayProgress(this)); }
        }

        /// <summary>The tray icon's text while a connect attempt runs.</summary>
        private sealed class TrayProgress
        {
            private readonly MainForm _owner;

            internal TrayProgress(MainForm owner)
            {
                _owner = owner;
            }

            internal void SetConnecting() { Show("подключение…"); }
            internal void SetChecking() { Show("запуск…"); }
            internal void SetWaitingForCore() { Show("ждём ядро…"); }
            internal void SetTunnelCounterChecking() { Show("проверка…"); }
            internal void SetProxying() { Show("включаем прокси…"); }
            internal void ResetForNextNode() { Show("подключение…"); }
            internal void SetFailed() { Show("ошибка"); }

            internal void SetConnectedAt(VlessLink node, ConnectionMode mode, string dialAddress)
            {
                Show((node == null ? "сервер" : node.Host) + (mode == ConnectionMode.FullTunnel ? ", весь трафик" : ", браузер"));
            }

            internal void SetConnected(VlessLink node)
            {
                Show("подключено" + (node == null ? string.Empty : " · " + node.Host));
            }

            private void Show(string text)
            {
                NotifyIcon icon = _owner._trayIcon;
                if (icon == null) return;
                // NotifyIcon text is limited to 63 characters.
                string line = "Sylevik — " + text;
                _owner.OnUi(delegate { if (!_owner.IsDisposed) icon.Text = line.Length <= 63 ? line : line.Substring(0, 60) + "…"; });
            }
        }

        /// <summary>The via-line of a connected session: the mode and where it goes.</summary>
        private static class ConnectBanner
        {
            internal static string ViaLine(string location, string suffix, ConnectionMode mode)
            {
                string line = AppSettings.ModeTitle(mode);
                if (!string.IsNullOrEmpty(location)) line += " · " + location;
                return line + (suffix ?? string.Empty);
            }
        }

        // The state of a background update install (see MainForm.AutoReconnect.FailBack.cs).
        private sealed partial class bg
        {
            internal MainForm aon;
            internal UpdateManifest manifest;
            internal MethodInvoker aoo;
        }

        // ---------------------------------------------------------------
        // Connect flow
        // ---------------------------------------------------------------

        /// <summary>
        /// The connect worker's success report. A Failed tray state is a session that came up
        /// browser-only for the reason in title and text.
        /// </summary>
        private void SetStatus(string title, string text, TrayState tray, DateTime? expires = null,
            string endedBy = null, string caveat = null, string connectVia = null)
        {
            _sessionStartUtc = DateTime.UtcNow;
            _nodeName = NodeDisplayName(_activeProfile);
            _activeMode = _mode;
            _modeFallbackReason = tray == TrayState.Failed ? text : null;
            _modeCaveat = caveat;
            _browserWatch.Reset();
            _browserBypass = false;
            _browserExt = null;
            _browserExtFirstDone = false;
            ResetBrowserExtSchedule();
            _loopDetector.OnVerifiedConnect(DateTime.UtcNow);
            _persistSeries.OnConnected(DateTime.UtcNow);
            SetState(ConnectionState.Connected, "Подключено");
            UpdateCounters();
            UpdateModeLine();
            AppLog.Write("connect_success node=" + (_activeProfile == null ? "?" : _activeProfile.Host)
                + " mode=" + _mode + " status=" + title
                + (endedBy == null ? string.Empty : " sub_ended_by=" + endedBy)
                + (connectVia == null ? string.Empty : " via=" + connectVia));
            _startupAutoconnectPending = false;
            RecheckTelegramPresence();
            OnTelegramVpnConnected();
            QueueAttributionAppEvent("connection_success");
            if (tray == TrayState.Connected)
            {
                TunnelGate.Forget();
                if (_mode == ConnectionMode.FullTunnel) TunnelGate.ClearSessionBlock("tunnel_up");
            }
        }

        private void SendAppLaunch(string reason)
        {
            if (_telemetry == null) return;
            _telemetry.Track("connect_success", "info", reason, new Dictionary<string, string>
            {
                { "node", _activeProfile == null ? string.Empty : _activeProfile.Host },
                { "arch", AppSettings.Arch },
                { "mode", _mode == ConnectionMode.BrowserOnly ? "browser" : "full" },
                { "modeLeak", _modeCaveat == null ? "false" : "true" }
            }, null);
            _telemetry.Flush();
        }

        /// <summary>The display name of the location the session is served from.</summary>
        private string ConnectedLocation()
        {
            ServedLocation served = _loc.Served;
            string code = served == null ? null : served.Code;
            return string.IsNullOrEmpty(code) ? null : LocationName(code);
        }

        private void ApplySystemProxy()
        {
            _systemProxy.HttpPort = _sessionPorts.Http;
            _systemProxy.Enable(LoadBypassRules());
        }

        // Browser-only sessions get the proxy guard from the start.
        private void StartProxyRechecks()
        {
            ArmProxyGuard("browser");
        }

        // The connect watchdog is the kill tick: clearing it ends the watch.
        private void StopConnectWatchdog()
        {
            _watchKillTick = 0;
        }

        private void HandleAllNodesFailed(string failText, bool localCause)
        {
            FailOnUi(failText, false, null, false, null, false, SubscriptionDeniedCard.None, false, localCause);
        }

        private void StartLocationFallback(string source, string reason)
        {
            SubstituteLocationOrFail(_connectEpoch, _loc.ChoiceWire, reason, source, AllNodesFailedText, null);
        }

        private NodeAddressResult ResolveNodeAddress(string host, int epoch)
        {
            return NodeAddressLookup.ResolveCapped(host, 5000);
        }

        private VerifyResult RecheckNoInternetVerdict(int epoch, VlessLink active, ConnectionMode mode,
            VerifyResult noInternet, string[] probeHosts)
        {
            // A "no internet" verdict is re-measured before it stands.
            // In full tunnel the direct targets are bound to the physical interface again.
            int physical = _attemptDirectRules.InterfaceIndex;
            var recheck = VerifyPolicy.NoInternetRecheckTargets(
                VerifyPolicy.DirectProbeTargets(probeHosts, ApiBypassGuard.Session.AnyRolledBack),
                mode == ConnectionMode.FullTunnel && physical > 0, physical);
            if (recheck.Count == 0) return noInternet;
            int recheckTicks;
            var recheckP = ConnectVerifier.RecheckInternet(recheck, ConnectVerifier.LiveTcp, out recheckTicks);
            AppLog.Write(VerifyPolicy.NoInternetRecheckLine(VerifyPolicy.RecheckProvesInternet(recheckP), recheckTicks));
            return VerifyPolicy.AfterNoInternetRecheck(noInternet, recheckP);
        }

        /// <summary>
        /// Both core-log outputs are reset on every call, so an earlier failure never carries
        /// over. The core log is read only for an exit that passed no traffic.
        /// </summary>
        private string FairCauseOf(VerifyResult failed, ConnectionMode mode)
        {
            _circleMode = mode;
            _coreRealityInvalid = false;
            _coreDial = CoreDialKind.None;
            if (failed.Verdict == VerifyVerdict.ExitDead)
            {
                bool realityInvalid;
                _coreDial = CoreDialDiagnosis.Classify(CoreFailureClassifier.FreshSegment(ReadCoreRunTail()), out realityInvalid);
                _coreRealityInvalid = realityInvalid;
            }
            return VerifyPolicy.TunnelCause(mode, failed.Stage, failed.Error, failed.Verdict, _coreDial);
        }

        // The circle burned the active node: record and report the failure.
        private void BurnAttempt(VerifyResult failed, string cause, bool scale)
        {
            VlessLink active = _circle == null ? null : _circle.Active;
            int epoch = _connectEpoch;
            NoteEntryFailure(active, EntryKeyOf(active, null, FastCheckFor(epoch)), "verify");
            _tally.Add(VerifyPolicy.VerdictName(failed.Verdict));
            if (failed.Verdict == VerifyVerdict.ExitDead && _coreRealityInvalid) _realityInvalidSteps++;
            // _circleDnsOnly stays true only while every failure in the circle was "dns".
            if (!string.Equals(failed.Error, "dns", StringComparison.Ordinal)) _circleDnsOnly = false;
            if (cause != null) _causes.Add(cause);
            ReportVerifyFailure(active, _circleMode, failed, epoch, _circle == null ? 0 : _circle.EntryNumber,
                _failover.HasUntried(_profiles), _failover, cause, _keySeenS, false, null, -1,
                failed.Verdict == VerifyVerdict.ExitDead ? CoreDialDiagnosis.Name(_coreDial) : null);
            if (scale) AppLog.Write("failover: " + _sharedFailure.Streak.ToString(CultureInfo.InvariantCulture)
                + " одинаковых отказа подряд (" + _sharedFailure.Signature + ") — остаток круга идёт поспешной серией P2");
        }

        private void ExplainExhaustedCircle(ICollection<string> refreshBurnedNodes)
        {
            AppLog.Write("failover: круг пройден tried=" + _failover.TriedCount.ToString(CultureInfo.InvariantCulture)
                + " refreshed=" + (_failover.RefreshUsed ? "1" : "0")
                + (refreshBurnedNodes == null ? string.Empty
                    : " refresh_burned=" + refreshBurnedNodes.Count.ToString(CultureInfo.InvariantCulture)));
        }

        private void ExplainBudgetStop(int epoch, CircleDecision decided, Func<VlessLink, int> entryPauseMs)
        {
            // Switching the entry shows the failover text. Otherwise the core text is shown.
            SetStatusHint(decided.SwitchesEntry ? StageFailoverText : StageCoreText);
            NetworkTransition.Mark(30000);
            int pause = entryPauseMs == null || decided.Next == null ? 0 : entryPauseMs(decided.Next);
            AppLog.Write("failover_next node=" + (decided.Next == null ? "?" : decided.Next.Host)
                + " attempt=" + (_circle == null ? 0 : _circle.EntryNumberOf(decided.Next)).ToString(CultureInfo.InvariantCulture)
                + " elapsed_ms=" + decided.ElapsedMs.ToString(CultureInfo.InvariantCulture)
                + (pause > 0 ? " pause_ms=" + pause.ToString(CultureInfo.InvariantCulture) : string.Empty));
        }

        /// <summary>
        /// The circle ran out of nodes: refetch the subscription once and restart the circle on
        /// a changed list.
        /// </summary>
        private CircleRefresh TryRefreshProfiles(int epoch, bool refreshUsed, BypassRules bypass, string connectSource,
            ref ICollection<string> refreshBurnedNodes)
        {
            string subUrl = _circleSubUrl;
            // With no subscription URL there is nothing to refetch.
            if (string.IsNullOrEmpty(subUrl) || refreshUsed) return CircleRefresh.Unchanged;
            AppLog.Write("failover_refresh: circle exhausted, refetching subscription src=" + (connectSource ?? "manual"));
            SubscriptionResult fresh = null;
            try { fresh = _subscription.Fetch(subUrl); }
            catch (Exception ex) { AppLog.Write("failover_refresh_fail " + ex.GetType().Name + ": " + ex.Message); }
            // An activating reply is never a catalogue to refresh from.
            if (fresh != null && fresh.Activating) fresh = null;
            if (IsStale(epoch)) return CircleRefresh.Ended;
            if (fresh != null && ReportUnsupportedSubscription(epoch, fresh)) return CircleRefresh.Ended;
            if (fresh != null && fresh.Profiles.Count == 0)
            {
                FailForStub(epoch, fresh);
                return CircleRefresh.Ended;
            }
            if (fresh != null)
            {
                NoteSubscriptionLocation(fresh);
                SubscriptionCacheStore.Save(subUrl, fresh.Profiles, _account, fresh);
                KeySeenStore.Note(subUrl, DateTime.UtcNow);
                _keySeenS = KeySeenStore.SecondsSince(subUrl, DateTime.UtcNow);
            }
            // The nodes already burned before the refresh are remembered for the log.
            refreshBurnedNodes = _failover.TriedKeys;
            if (_failover.RegisterRefresh(fresh == null ? null : fresh.Profiles))
            {
                _profiles = new List<VlessLink>(XrayTransport.SelectBuildable(fresh.Profiles).Links);
                _profilesLocation = LinksLocationOf(fresh);
                EnsureFastCheck(epoch, _profiles, null);
                return CircleRefresh.Changed;
            }
            return CircleRefresh.Unchanged;
        }

        // Seconds since this window was created.
        private int ProcessAliveSeconds()
        {
            return (int)Math.Max(0, (DateTime.UtcNow - _startedAt).TotalSeconds);
        }

        /// <summary>The location catalogue fetched for the picker.</summary>
        private void ApplyLocationCatalog(LocationsCatalog catalog, string source)
        {
            ApplyLocationsCatalog(catalog, null, source);
        }
    }
}
