using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Sylevik.App.Bypass;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // The part of MainForm that declares its state: fields, constants, the tray state of a
    // connect attempt, and the few members that the connect flow of
    // MainForm.Connect.Worker.cs calls.
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        // ---- texts ----
        private const string AuthRequiredCode = "auth_required";
        private const string BadSubUrlCode = "bad_sub_url";
        private const string AccountSnapshotNoTokenLine = "account_snapshot skip reason=no_token";
        private const string ConnectDeniedEndedByMeLine = "connect_denied: /me says the subscription has ended";
        private const string AllNodesFailedText = "Не удалось подключиться ни к одному серверу. Попробуйте ещё раз или напишите в поддержку.";
        private const string AllNodesFailedDnsText = "Не удалось найти адреса серверов. Проверьте интернет или DNS и попробуйте ещё раз.";
        private const string AllNodesFailedFreshKeyText = "Ключ только что выдан, и серверы его ещё не приняли. Подождите минуту и повторите.";
        private const string AllNodesFailedNetworkText = "Похоже, интернет сейчас недоступен. Проверьте подключение и повторите.";
        private const string AllNodesFailedTlsInterceptText = "Защищённое соединение подменяется — так делают антивирусы и фильтры. Отключите проверку HTTPS и повторите.";
        private const string ConnectBudgetText = "Подключение заняло слишком много времени. Нажмите «Повторить» — продолжим с других серверов.";
        private const string EmailGateReasonBanner = "banner";
        private const string EmailGateReasonConnect = "connect";
        private const string EmailGateReasonLaunch = "launch";
        private const string EmailGateReasonLoginDoor = "login_door";
        private const string EmailGateReasonPaidBg = "paid_bg";
        private const string EmailGateReasonPaidNow = "paid_now";
        private const string EmailGateReasonRefresh = "refresh";
        private const string InstallAlreadyRunningText = "Установка уже идёт — дождитесь её окончания.";
        private const string LocationAutoPrefix = "Авто · ";
        private const string LocationButtonTip = "Выбрать страну подключения";
        private const string LocationConnectAuto = "Подключить авто";
        private const string LocationDroppedTitleFormat = "{0} больше недоступна.";
        private const string LocationDroppedHint = "Подключаемся к ближайшей стране автоматически.";
        private const string LocationDroppedHintSecond = "Выбрать другую страну можно в списке локаций.";
        private const string LocationFallbackTitleFormat = "{0} сейчас не отвечает.";
        private const string LocationFallbackHint = "Временно подключили другую страну.";
        private const string LocationFallbackHintSecond = "Вернём выбранную, как только она заработает.";
        private const string LocationNotAnsweringFormat = "{0} не отвечает";
        // Appended straight onto the installer arguments, like BuildSetupLogArg, so it starts
        // with a space.
        private const string ManualInstallerArg = " /MANUAL";
        private const string ModeCaveatDetails = "Часть трафика может идти мимо VPN. Подробности — в журнале.";
        private const string OfferNoticeTitle = "Для вас есть скидка";
        private const string OfferNoticeText = "Откройте Sylevik, чтобы посмотреть предложение.";
        private const string PersistHintNoInternet = "Ждём, когда появится интернет";
        private const string PersistHintNoNetwork = "Ждём подключения к сети";
        private const string PersistHintRetry = "Пробуем снова";
        private const string PersistStatusText = "Восстанавливаем подключение";
        private const string RestoreStatusText = "Восстановление…";
        private const string SignedOutConnectText = "Чтобы подключиться, войдите в аккаунт.";
        private const string SignedOutSignInText = "Войдите в аккаунт, чтобы продолжить.";
        private const string StageAccountText = "Проверяем аккаунт…";
        private const string StageActivatingText = "Подписка активируется…";
        private const string StageCoreText = "Запускаем соединение…";
        private const string StageFailoverText = "Пробуем другой сервер…";
        private const string StageFirstTimeText = "Готовим сетевой адаптер — в первый раз это дольше";
        private const string StageProfilesText = "Получаем список серверов…";
        private const string StageTunnelText = "Поднимаем туннель…";
        private const string StageVerifyText = "Проверяем соединение…";
        private const string SubscriptionEndedByServer = "server";
        private const string SubscriptionNotReadyText = "Подписка ещё не готова. Попробуйте через минуту.";
        private const string SupportNoticeTitle = "Ответ поддержки";
        private const string SupportNoticeText = "Поддержка ответила — откройте чат.";
        private const string TrialEndedNoticeTitle = "Пробный период закончился";
        private const string TrialEndedNoticeBody = "Выберите тариф — доступ вернётся сразу.";
        private const string TrialLastDayNoticeTitle = "Последний день пробного доступа";
        private const string TrialLastDayNoticeBody = "Завтра пробный доступ закончится. Выберите тариф, чтобы не прерываться.";
        private const string UnsupportedTransportText = "Сервер выдал ключи, которые эта версия не поддерживает. Обновите Sylevik.";
        private const string TunStopReasonBrowserOnly = "browser-only";
        private const string TunStopReasonCancelStarting = "cancel-starting";
        private const string TunStopReasonCrash = "crash";
        private const string TunStopReasonCreateFail = "create-fail";
        private const string TunStopReasonDetachUnclean = "detach-unclean";
        private const string TunStopReasonIdle = "idle";
        private const string TunStopReasonRecreate = "recreate";
        private const string TunStopReasonRepair = "repair";
        private const string TunStopReasonResume = "resume";
        private const string TunStopReasonShutdown = "shutdown";
        private const string TunStopReasonSuspect = "suspect";
        private const string TunStopReasonUpdate = "update";
        private const string TunStopReasonVerifyFailed = "verify-failed";

        // ---- times and sizes ----
        private const int SetupApiTailCap = 4096;
        private const int CoreCircleMaxChars = 4096;
        private const int CoreRunTailScanChars = 16384;
        private const int ChatActionWatchdogMs = 60000;
        private const int EndpointProbeTickMs = 300000;
        private const int EvidenceIntervalMs = 5 * 60 * 1000;
        private const int FastCheckSleepSliceMs = 200;
        private const int InstallerReportRetryMs = 30000;
        private const int NetworkDebounceMs = 2000;
        private const int PromoQueueCap = 100;
        private const int PromoShownAfterMs = 2000;
        private const int ProxyGuardIntervalMs = 10000;
        private const int QuestMenuTitleMaxChars = 24;
        private const int QuestRefreshIntervalMs = 3 * 60 * 60 * 1000;
        private const int RouteToolTimeoutMs = 10000;
        private const int SleepSliceMs = 200;
        private const int StartupRestoreNoticeMs = 1000;
        private const int SubRevWaitForFetchMs = 8000;
        private const int TeardownTransitionMs = 10000;
        private const int BaseAir = 45;
        private const int BaseDialSize = 200;
        private const int BaseSurfaceHeight = 594;
        private const int BaseTextRegion = 280;
        private const int DeepShrinkMax = 40;
        private const int DefaultClientWidth = 960;
        private const int ErrorLinkHeight = 24;
        private const int HeaderSwitchWidth = 300;
        private const int HeroDialTop = 40;
        private const int LocationDialMin = 150;
        private const int MainShrinkCeiling = 165;
        private const int MinClientWidth = 760;
        private const int PlanStripHeight = PlanStrip.RowHeight;
        private const int RetryButtonWidth = 160;
        private const int StageMaxWidth = 640;
        private const int StageMinWidth = 500;
        private const int TallestHeroText = 120;
        private const int SmShuttingDown = 0x2000;
        private const int WmMouseWheel = 0x020A;
        private const int WmPowerBroadcast = 0x0218;

        // Set by the --ui-preview gallery before a preview form is built.
        internal static Size? PreviewArea;
        private static int? PreviewShrink;
        // The opener of checked server-doc links; null uses DefaultLinkOpener.
        internal static Func<string, string> LinkOpener;

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FlashInfo info);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetProcessShutdownParameters(uint level, uint flags);

        // ---- state ----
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
        private System.Windows.Forms.Timer _browserExtDoneTimer;
        private bool _browserExtFirstDone;
        private bool _browserExtFixedShown;
        private bool _browserExtHurry;
        private int _browserExtHurryTick;
        private int _browserExtProbeMs;
        private int _browserExtProbeTick;
        private bool _browserExtProbed;
        private int _browserExtShownTick;
        private System.Windows.Forms.Timer _browserExtTimer;
        private bool _browserExtWatching;
        private bool _browserFixBusy;
        private bool _browserWatchBusy;
        private BypassListApi _bypassListApi;
        private BypassListStore _bypassListStore;
        private string _bypassReapplyVersion;
        private Action<string> _bypassRolledBack;
        private string _bypassStateSignature;
        private System.Windows.Forms.Timer _bypassTimer;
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
        private System.Windows.Forms.Timer _contentTimer;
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
        private System.Windows.Forms.Timer _endpointTimer;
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
        private System.Windows.Forms.Timer _healthTimer;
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
        private System.Windows.Forms.Timer _locFallbackTimer;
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
        private System.Windows.Forms.Timer _locPingSettleTimer;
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
        private System.Net.NetworkInformation.NetworkAddressChangedEventHandler _networkChangedHandler;
        private System.Windows.Forms.Timer _networkDebounceTimer;
        private int _networkDownTicks;
        private int _networkGraceTicks;
        private bool _networkRestoreFailed;
        private long _newAccountUnknownAt;
        private int _noInternetAttempt;
        private int? _noInternetFullRetryTick;
        private string _noInternetGateWord;
        private int? _noInternetNudgeTick;
        private bool _noInternetProbeBusy;
        private System.Windows.Forms.Timer _noInternetRetryTimer;
        private int _noInternetTickDueTick;
        private bool _noInternetWaiting;
        private int _nodeAddressBusy;
        private System.Threading.Timer _nodeAddressConfirmTimer;
        private int _nodeAddressGen;
        private System.Threading.Timer _nodeAddressMoveTimer;
        private System.Windows.Forms.Timer _nodeAddressTimer;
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
        private System.Windows.Forms.Timer _promoRotate;
        private bool _promoServiceShown;
        private System.Windows.Forms.Timer _promoShown;
        private string _promoShownKey;
        private PromoStore _promoStore;
        private System.Windows.Forms.Timer _promoTick;
        private string _promoTrigger;
        private bool _proxyGuardBusy;
        private bool _proxyGuardSawCalm;
        private int _proxyGuardStuck;
        private System.Windows.Forms.Timer _proxyGuardTimer;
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
        private System.Windows.Forms.Timer _questTimer;
        private int _realityInvalidSteps;
        private int _reconnectAttempt;
        private int? _reconnectAttemptTick;
        private bool _reconnectNudgePending;
        private int? _reconnectNudgeTick;
        private bool _reconnectPersist;
        private int _reconnectTickDueTick;
        private int _reconnectTicks;
        private System.Windows.Forms.Timer _reconnectTimer;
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
        private System.Windows.Forms.Timer _refreshTimer;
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
        private System.Windows.Forms.Timer _tunIdleTimer;
        private bool _tunResumedSinceDetach;
        private bool _tunReusedThisAttempt;
        private TunSessionState _tunState;
        private bool _tunStopping;
        private bool _tunSuspect;
        private string _tunSuspectReason;
        private int _tunTunnelHealthFails;
        private bool _tunnelUp;
        private System.Windows.Forms.Timer _uiTimer;
        private int _updateCheckBusy;
        private string _updateDownloadingVersion;
        private bool _updateFirstCheckDone;
        private string _updateNoticeVersion;
        private string _updateShownReportedFor;
        private int _updateStartupRetries;
        private System.Windows.Forms.Timer _updateTimer;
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

        // The tray's view of a connect attempt. MainForm.Connect.Worker.cs publishes each step
        // through it; Connected and Failed are the two end states that SetStatus takes.
        private sealed class TrayState
        {
            internal static readonly TrayState Connected = new TrayState(null);
            internal static readonly TrayState Failed = new TrayState(null);

            private readonly MainForm _form;

            internal TrayState(MainForm form)
            {
                _form = form;
            }

            // The node, mode and dial address of the step under way; null between steps.
            internal VlessLink Node { get; private set; }
            internal ConnectionMode Mode { get; private set; }
            internal string DialAddress { get; private set; }

            internal void SetConnecting() { Show("подключение…"); }
            internal void SetChecking() { Show("проверка сервера…"); }
            internal void SetWaitingForCore() { Show("запуск соединения…"); }
            internal void SetTunnelCounterChecking() { Show("проверка соединения…"); }
            internal void SetProxying() { Show("настройка прокси…"); }
            internal void SetFailed() { Show("нет подключения"); }

            internal void ResetForNextNode()
            {
                Node = null;
                DialAddress = null;
            }

            internal void SetConnectedAt(VlessLink node, ConnectionMode mode, string dialAddress)
            {
                Node = node;
                Mode = mode;
                DialAddress = dialAddress;
            }

            // The verified node becomes the session's node.
            internal void SetConnected(VlessLink node)
            {
                _form._activeProfile = node;
                _form._nodeName = NodeDisplayName(node);
                _form._sessionStartUtc = DateTime.UtcNow;
                _form._sessionDialAddress = Mode == ConnectionMode.FullTunnel ? DialAddress : null;
            }

            private void Show(string text)
            {
                _form.OnUi(delegate
                {
                    if (_form._trayIcon == null) return;
                    string line = "Sylevik — " + text;
                    _form._trayIcon.Text = line.Length <= 63 ? line : line.Substring(0, 60) + "…";
                });
            }
        }

        private TrayState _trayStateValue;

        private TrayState _trayState
        {
            get { return _trayStateValue ?? (_trayStateValue = new TrayState(this)); }
        }

        // The hero's main button; its caption follows the connection.
        private Control ToggleButton
        {
            get { return _dial; }
        }

        // The "via" line of a connected session: the country and the mode.
        private static class ConnectBanner
        {
            internal static string ViaLine(string location, string suffix, ConnectionMode mode)
            {
                string via = string.IsNullOrEmpty(location) ? string.Empty : "Через " + location;
                string modeText = mode == ConnectionMode.FullTunnel ? "весь трафик" : "браузеры";
                return (via.Length > 0 ? via + " · " : string.Empty) + modeText + (suffix ?? string.Empty);
            }
        }

        private int ProcessAliveSeconds()
        {
            return (int)Math.Max(0, (DateTime.UtcNow - _startedAt).TotalSeconds);
        }

        // The country the session is served from: the served location, else the choice.
        private string ConnectedLocation()
        {
            ServedLocation served = _loc.Served;
            string code = served != null && !string.IsNullOrEmpty(served.Code) ? served.Code : _loc.Choice;
            return string.IsNullOrEmpty(code) ? null : LocationName(code);
        }

        // The end state of a verified connect: the session goes Connected, and a browser-only
        // fallback reason keeps its notice.
        private void SetStatus(string title, string text, TrayState tray)
        {
            SetStatus(title, text, tray, null, null, null, null);
        }

        private void SetStatus(string title, string text, TrayState tray, DateTime? subExpires, string endedBy,
            string caveat, string connectVia)
        {
            _activeMode = _mode;
            _modeCaveat = caveat;
            if (tray == TrayState.Failed)
            {
                // The reason line reads the diagnosis the worker left, as the mode notice does.
                _modeFallbackReason = _modeFallbackDiagnosis != null ? _modeFallbackDiagnosis.Short : title;
            }
            else
            {
                _modeFallbackReason = null;
                _modeFallbackDiagnosis = null;
                // A session without a fallback reason lifts the remembered verdict, and a full
                // tunnel that came up lifts the session block and the remembered notice.
                TunnelGate.Forget();
                if (_mode == ConnectionMode.FullTunnel) TunnelGate.ClearSessionBlock("tunnel_up");
                if (_fallbackNoticeReason != null) { _fallbackNoticeReason = null; WriteFallbackNoticeShownFor(null); }
            }
            _loopDetector.OnVerifiedConnect(DateTime.UtcNow);
            _persistSeries.OnConnected(DateTime.UtcNow);
            SetState(ConnectionState.Connected, "Подключено");
            UpdateCounters();
            UpdateModeLine();
            if (_trayIcon != null && !string.IsNullOrEmpty(connectVia))
            {
                string line = "Sylevik — " + connectVia;
                _trayIcon.Text = line.Length <= 63 ? line : line.Substring(0, 60) + "…";
            }
            AppLog.Write("connect_success node=" + (_activeProfile == null ? "-" : _activeProfile.Host)
                + " mode=" + _activeMode + (endedBy == null ? string.Empty : " sub_ended_by=" + endedBy)
                + (subExpires.HasValue ? " sub_expires=" + subExpires.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : string.Empty)
                + (text == null ? string.Empty : " text=" + text));
            _startupAutoconnectPending = false;
            RecheckTelegramPresence();
            OnTelegramVpnConnected();
            _telemetry.Flush();
        }

        private void SendAppLaunch(string reason)
        {
            QueueAttributionAppEvent(reason == "connected" ? "connection_success" : "app_active");
        }

        // Browser-only sessions start the browser and extension checks afresh, and the proxy
        // guard watches the system proxy they rest on from the start.
        private void StartProxyRechecks()
        {
            _browserWatch.Reset();
            _browserBypass = false;
            _browserExt = null;
            _browserExtFirstDone = false;
            ResetBrowserExtSchedule();
            ArmProxyGuard("browser");
        }

        // A connect attempt runs no watchdog timer of its own: staleness ends it. Nothing is left
        // to stop once it has connected.
        private void StopConnectWatchdog()
        {
            _watchKillTick = 0;
        }

        private void ApplySystemProxy()
        {
            _systemProxy.HttpPort = _sessionPorts.Http;
            _systemProxy.Enable(LoadBypassRules());
        }

        private NodeAddressResult ResolveNodeAddress(string host, int epoch)
        {
            return NodeAddressLookup.ResolveCapped(host, 5000);
        }

        // The cause of a failed step, for the circle's fair tally. The core log is read only for
        // a tunnel HTTP failure.
        private string FairCauseOf(VerifyResult failed, ConnectionMode mode)
        {
            _coreRealityInvalid = false;
            _coreDial = CoreDialKind.None;
            if (failed.Verdict == VerifyVerdict.ExitDead)
            {
                bool realityInvalid = false;
                _coreDial = CoreDialDiagnosis.Classify(CoreFailureClassifier.FreshSegment(ReadCoreRunTail()), out realityInvalid);
                _coreRealityInvalid = realityInvalid;
            }
            return VerifyPolicy.TunnelCause(mode, failed.Stage, failed.Error, failed.Verdict, _coreDial);
        }

        // A failed step burns its entry: the failure is noted, tallied and reported.
        private void BurnAttempt(VerifyResult failed, string cause, bool sharedReached)
        {
            int epoch = _connectEpoch;
            VlessLink active = _trayState.Node ?? _circle.Active;
            ConnectionMode mode = _trayState.Node != null ? _trayState.Mode : _selectedMode;
            NoteEntryFailure(active, EntryKeyOf(active, null, FastCheckFor(epoch)), "verify");
            _tally.Add(VerifyPolicy.VerdictName(failed.Verdict));
            if (failed.Verdict == VerifyVerdict.ExitDead && _coreRealityInvalid) _realityInvalidSteps++;
            if (!string.Equals(failed.Error, "dns", StringComparison.Ordinal)) _circleDnsOnly = false;
            if (cause != null) _causes.Add(cause);
            ReportVerifyFailure(active, mode, failed, epoch, _circle.EntryNumber, _failover.HasUntried(_profiles),
                _failover, cause, _keySeenS, false, null, -1,
                failed.Verdict == VerifyVerdict.ExitDead ? CoreDialDiagnosis.Name(_coreDial) : null);
            if (sharedReached)
                AppLog.Write("failover: " + _sharedFailure.Streak.ToString(CultureInfo.InvariantCulture)
                    + " одинаковых отказа подряд (" + _sharedFailure.Signature
                    + ") — остаток круга идёт поспешной серией P2");
        }

        // A "no internet" verdict is measured again, directly, before it stands.
        private VerifyResult RecheckNoInternetVerdict(int epoch, VlessLink active, ConnectionMode mode,
            VerifyResult noInternet, string[] probeHosts)
        {
            bool bound = mode == ConnectionMode.FullTunnel && _attemptDirectRules.InterfaceIndex > 0;
            var recheck = VerifyPolicy.NoInternetRecheckTargets(
                VerifyPolicy.DirectProbeTargets(probeHosts, ApiBypassGuard.Session.AnyRolledBack),
                bound, bound ? _attemptDirectRules.InterfaceIndex : 0);
            if (recheck.Count == 0) return noInternet;
            int recheckTicks;
            ProbeOutcome recheckP = ConnectVerifier.RecheckInternet(recheck, ConnectVerifier.LiveTcp, out recheckTicks);
            AppLog.Write(VerifyPolicy.NoInternetRecheckLine(VerifyPolicy.RecheckProvesInternet(recheckP), recheckTicks));
            return VerifyPolicy.AfterNoInternetRecheck(noInternet, recheckP);
        }

        // Before the circle moves on: the hint, the network transition mark and the log line.
        private void ExplainBudgetStop(int epoch, CircleDecision decision, Func<VlessLink, int> entryPauseMs)
        {
            SetStatusHint(decision.SwitchesEntry ? StageFailoverText : StageCoreText);
            NetworkTransition.Mark(30000);
            AppLog.Write("failover_next node=" + decision.Next.Host
                + " attempt=" + _circle.EntryNumberOf(decision.Next).ToString(CultureInfo.InvariantCulture)
                + " pause_ms=" + entryPauseMs(decision.Next).ToString(CultureInfo.InvariantCulture)
                + " elapsed_ms=" + decision.ElapsedMs.ToString(CultureInfo.InvariantCulture));
        }

        private void ExplainExhaustedCircle(ICollection<string> burnedNodes)
        {
            AppLog.Write("failover: circle exhausted tried=" + _failover.TriedCount.ToString(CultureInfo.InvariantCulture)
                + " refreshed=" + (_failover.RefreshUsed ? "1" : "0")
                + " old_key_nodes=" + (burnedNodes == null ? 0 : burnedNodes.Count).ToString(CultureInfo.InvariantCulture));
        }

        // The exhausted circle refetches the subscription once; a changed list restarts it,
        // with the old key's nodes kept out.
        private CircleRefresh TryRefreshProfiles(int epoch, bool refreshUsed, BypassRuleLoader.Loaded bypass,
            string connectSource, ref ICollection<string> burnedNodes)
        {
            string subUrl = !string.IsNullOrEmpty(AppSettings.SubscriptionUrl) ? AppSettings.SubscriptionUrl
                : (_account != null ? _account.SubUrl : null);
            if (refreshUsed || string.IsNullOrEmpty(subUrl)) return CircleRefresh.Unchanged;
            AppLog.Write("failover_refresh: circle exhausted, refetching subscription src=" + connectSource);
            SubscriptionResult fresh = null;
            try { fresh = _subscription.Fetch(subUrl); }
            catch (Exception ex) { AppLog.Write("failover_refresh_fail " + ex.GetType().Name + ": " + ex.Message); }
            if (fresh != null && fresh.Activating)
            {
                AppLog.Write("failover_refresh_fail activating " + SubscriptionActivation.OutcomeWord(fresh.HttpStatus));
                fresh = null;
            }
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
            List<string> oldKeyNodes = _failover.TriedKeys;
            if (_failover.RegisterRefresh(fresh == null ? null : fresh.Profiles))
            {
                burnedNodes = oldKeyNodes;
                _profiles = new List<VlessLink>(XrayTransport.SelectBuildable(fresh.Profiles).Links);
                _profilesLocation = LinksLocationOf(fresh);
                EnsureFastCheck(epoch, _profiles, null);
                return CircleRefresh.Changed;
            }
            return CircleRefresh.Unchanged;
        }

        // The telemetry context of one node step of a connect attempt.
        private ConnectContext AttemptContext(int epoch, int attempt, ConnectionMode mode)
        {
            return WithLocation(new ConnectContext
            {
                LaunchSeq = _launchSeq,
                ConnectSeq = epoch,
                Attempt = attempt,
                Mode = mode == ConnectionMode.BrowserOnly ? "browser" : "full",
                ApiBypassOff = ApiBypassGuard.Session.AnyRolledBack
            });
        }

        // Every node failed: the failure card, with the local-cause flag for its wording.
        private void HandleAllNodesFailed(string failText, bool localCause)
        {
            FailOnUi(failText, false, null, false, null, false, SubscriptionDeniedCard.None, false, localCause);
        }

        // The chosen country failed as a whole: the session moves to auto and connects again.
        private void StartLocationFallback(string source, string reason)
        {
            string from = _loc.ChoiceWire;
            if (!_loc.BeginSubstitution(reason))
            {
                AppLog.Write("location_fallback skip=refused from=" + from);
                FailOnUi(AllNodesFailedText, false, null, false);
                return;
            }
            ApplyLocationRequest();
            CancelLocationFallbackRetry();
            _locButtonSignature = null;
            AppLog.Write("location_fallback start from=" + from + " to=auto reason=" + reason
                + " src=" + (source ?? "manual"));
            int begun = _connectEpoch;
            BeginConnect(source, _connectByHand, true);
            if (_connectEpoch == begun && _state == ConnectionState.Connecting)
                SetState(ConnectionState.Disconnected, "Отключено");
        }
    }
}
