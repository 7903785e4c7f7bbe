/*
 * Resolves and applies node address hints per connect epoch, verifies stale node addresses, reads
 * the uplink byte counter under a one-second cap, computes the home layout geometry, and schedules
 * backend endpoint probes and update-check retries. It also declares the form's shared state and
 * the constructor that wires clients, stores and process events. A hint is parked in
 * _nodeAddressPendingHint, bound to an epoch by BindNodeAddressHint, and then consumed at most
 * once by ApplyNodeAddressHint for that same epoch and host. Layout is a chain: HomeClientWidth
 * feeds StageWidthFor, whose width drives AirFor and GridFor, and WithTile adjusts a finished
 * Grid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using Sylevik.App.Ui;
using Sylevik.App.Content;
using Sylevik.App.Bypass;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Moves the parked hint into the locked slot, stamped with the given epoch. A null parked
        /// hint clears any hint bound earlier, so an old epoch's hint cannot leak into a new
        /// attempt.
        /// </summary>
        private void BindNodeAddressHint(int epoch)
        {
            // The pending slot is emptied first, so one parked hint is bound to one epoch at most.
            var parked = _nodeAddressPendingHint;
            _nodeAddressPendingHint = null;
            lock (_nodeAddressHintSync)
            {
                _nodeAddressHint = parked == null
                    ? null
                    : new NodeAddressHint
                    {
                        Host = parked.Host,
                        Address = parked.Address,
                        Epoch = epoch,
                    };
            }
        }

        /// <summary>
        /// Returns resolved unchanged unless the bound hint has the same epoch and a host equal
        /// ignoring case. For example, a hint for epoch 7 and host "Node.A" matches epoch 7 with
        /// "node.a" but not epoch 8. A hint that does not match stays bound.
        /// </summary>
        private TunnelAddressResolution ApplyNodeAddressHint(
            int epoch,
            string host,
            TunnelAddressResolution resolved,
            AttemptAddresses addresses)
        {
            NodeAddressHint hint;
            lock (_nodeAddressHintSync)
            {
                hint = _nodeAddressHint;
                if (hint == null || hint.Epoch != epoch
                    || !string.Equals(hint.Host, host, StringComparison.OrdinalIgnoreCase))
                    return resolved;
                // Cleared inside the lock, so only one caller can consume a matching hint.
                _nodeAddressHint = null;
            }
            bool moved;
            // ApplyMoveHint gets the resolved set, the hinted address, the move guard and the
            // current tick. It reports through moved whether it changed the result, and only then
            // is a drift line logged.
            var hinted = addresses.ApplyMoveHint(
                resolved, host, hint.Address, _nodeAddressGuard, Environment.TickCount, out moved);
            if (moved)
                AppLog.Write(NodeAddressDrift.MovedSourceLine(host));
            return hinted;
        }

        /// <summary>
        /// Returns true, meaning the attempt should be retried, only when the guard's Check returns
        /// non-null. With no active link or no guard it returns false and waitedMs stays 0.
        /// </summary>
        private bool StaleAddressGuardRetries(
            int epoch,
            VlessLink active,
            string dialed,
            NodeAddressBurnGuard guard,
            AttemptAddresses addresses,
            out int waitedMs)
        {
            waitedMs = 0;
            if (active == null || guard == null)
                return false;
            // The callback detaches the tunnel, stops the core and restores the system proxy, in
            // that order. It then tells the guard whether this epoch is still current after the
            // teardown. The two resolvers give the guard a normal lookup and a second opinion, and
            // NetworkDebounceMs sets its wait.
            if (guard.Check(
                    active,
                    dialed,
                    addresses,
                    () => { DetachTunnel(); StopCore(); RestoreSystemProxy("stale-address-check"); return !IsStale(epoch); },
                    ResolveNodeAddressSet,
                    SecondOpinionOf,
                    NetworkDebounceMs,
                    out waitedMs) == null)
                return false;
            AppLog.Write(NodeAddressDrift.StaleLine(active.Host, "verify"));
            return true;
        }

        /// <summary>
        /// Default cap of 3000 ms.
        /// </summary>
        private static IList<string> ResolveNodeAddressSet(string host)
        {
            return ResolveNodeAddressSet(host, 3000);
        }

        /// <summary>
        /// The same cap is passed for both time arguments of the lookup. Only addresses that parse
        /// and that NodeReachProbe accepts are kept. Any exception ends the loop and returns what
        /// was kept so far, which is empty if Resolve itself threw.
        /// </summary>
        private static IList<string> ResolveNodeAddressSet(string host, int capMs)
        {
            var ips = new List<string>();
            try
            {
                var lookup = NodeAddressLookup.Resolve(
                    host, NetworkRoutes.ResolveServerAddresses, null, capMs, capMs);
                foreach (var text in lookup.Ips)
                {
                    IPAddress parsed;
                    if (IPAddress.TryParse(text, out parsed) && NodeReachProbe.IsUsableAddress(parsed))
                        ips.Add(text);
                }
            }
            catch (Exception) { }
            return ips;
        }

        /// <summary>
        /// Returns zero or one address. If PingCards.Read throws, DohResolver gets an empty source
        /// list instead.
        /// </summary>
        private static IList<string> SecondOpinionOf(string host)
        {
            IList<IPAddress> sources;
            try { sources = PingCards.Read(); }
            catch (Exception) { sources = new List<IPAddress>(); }
            var ip = DohResolver.Resolve(host, sources);
            if (ip != null)
                return new List<string> { ip.ToString() };
            return new List<string>();
        }

        private static long UplinkBytesCapped(int uplinkIndex)
        {
            Task<long> task;
            lock (UplinkReadGate)
            {
                // Незавершённый ЧУЖОЙ прогрев в потолок не уйдёт: чтение встанет за ним —
                // и любой замер ровно 1 с, ложь на активном коннекте. Такой же запрос
                // встаёт за своим (прогрев дома), другой индекс — сразу -1: чужой прогрев
                // сам пронесёт свежую пару для решения.
                if (_uplinkRead == null || _uplinkRead.IsCompleted)
                {
                    // The index is copied once, so the task body and _uplinkReadIndex use the same
                    // value.
                    var index = uplinkIndex;
                    _uplinkReadIndex = index;
                    // LongRunning gives the read its own thread, so a slow interface enumeration
                    // does not hold a pool thread.
                    _uplinkRead = Task.Factory.StartNew(
                        () => UplinkBytes(index),
                        TaskCreationOptions.LongRunning);
                }
                else if (_uplinkReadIndex != uplinkIndex)
                    return -1;
                task = _uplinkRead;
            }
            // The wait is capped at 1000 ms, and -1 means no reading in time. A
            // timed-out read keeps running on its own thread, and the next caller with the same
            // index waits on that same task instead of starting another.
            try { return task.Wait(1000) ? task.Result : -1; }
            catch (Exception) { return -1; }
        }

        /// <summary>
        /// Sums BytesReceived plus BytesSent over interfaces that are up. A positive index selects
        /// only the interface whose IPv4 index matches. Zero or a negative index selects the
        /// interfaces PingCards classes as card adapters. For example, two matching adapters at
        /// 100+50 and 10+5 give 165.
        /// </summary>
        private static long UplinkBytes(int uplinkIndex)
        {
            long total = 0;
            bool anyReady = false;
            NetworkInterface[] all;
            // If enumeration fails, the result is -1 rather than a partial count.
            try { all = NetworkInterface.GetAllNetworkInterfaces(); }
            catch (Exception) { return -1; }
            foreach (var nic in all)
            {
                try
                {
                    if (nic.OperationalStatus != OperationalStatus.Up) continue;
                    var props = nic.GetIPProperties();
                    if (uplinkIndex > 0)
                    {
                        var v4 = props.GetIPv4Properties();
                        if (v4 == null || v4.Index != uplinkIndex) continue;
                    }
                    else
                    {
                        var cardAddrs = new List<IPAddress>();
                        foreach (var ua in props.UnicastAddresses) cardAddrs.Add(ua.Address);
                        // The adapter record is built from the interface's name, description, type
                        // and unicast addresses.
                        if (!PingCards.IsCardAdapter(new PingCardAdapter(nic.Name,
                                nic.Description, (int)nic.NetworkInterfaceType, true, 0, cardAddrs)))
                            continue;
                    }
                    var stats = nic.GetIPv4Statistics();
                    total += stats.BytesReceived + stats.BytesSent;
                    anyReady = true;
                }
                catch (Exception) { }
            }
            // -1 when no interface was counted, so "no reading" is kept apart from a real 0.
            return anyReady ? total : -1L;
        }

        /// <summary>
        /// A factor of 0 or less counts as 1. The work width minus 8 is divided by the factor,
        /// floored, and clamped to MinClientWidth..DefaultClientWidth. For example, 1000 at 1.25
        /// gives floor(992 / 1.25) = 793 before the clamp.
        /// </summary>
        internal static int HomeClientWidth(int workWidth, float factor)
        {
            float scale = factor <= 0f ? 1f : factor;
            int fit = (int)Math.Floor((workWidth - 8) / scale);
            return Math.Max(MinClientWidth, Math.Min(DefaultClientWidth, fit));
        }

        internal static int StageWidthFor(int clientWidth)
        {
            // Room is the client width minus 2 and the side navigation width for that client
            // width. A 32 margin is then taken off before clamping to the stage limits.
            int room = clientWidth - 2 - SideNavPolicy.WidthFor(clientWidth);
            return Math.Max(StageMinWidth, Math.Min(StageMaxWidth, room - 32));
        }

        internal static int BottomPadFor(bool tileGrid)
        {
            // A tile grid uses 8 px of bottom padding; the strip layout uses 12.
            return tileGrid ? 8 : 12;
        }

        private int HeroCardWidth
        {
            get { return _grid.StageWidth; }
        }

        private int HeroTextWidth
        {
            // The text inset is 24 less than the hero card width, which follows the stage width.
            get { return _grid.StageWidth - 24; }
        }

        internal static int AirFor(int stageWidth)
        {
            bool tileGrid = PlanStrip.UsesGrid(TileRoomFor(stageWidth));
            int tileHeight = PlanStrip.HeightFor(tileGrid);
            // Air is BaseAir, minus any tile height above PlanStripHeight, plus 4 more when the
            // tile grid's smaller pad applies. It never goes below 0. For example, a tile 20
            // taller than the strip gives BaseAir - 20 + 4.
            return Math.Max(0, BaseAir - (tileHeight - PlanStripHeight) + (12 - BottomPadFor(tileGrid)));
        }

        internal static int MainShrinkCeilingFor(int stageWidth)
        {
            // The 80 matches the most the dial can shrink in GridFor, so the ceiling lets the dial
            // reach its minimum and then allows DeepShrinkMax more.
            return AirFor(stageWidth) + 80 + DeepShrinkMax;
        }

        internal static int TileRoomFor(int stageWidth)
        {
            // Tile room equals the stage width. AirFor and GridFor both go through this, so they
            // agree on whether the grid is used.
            return stageWidth;
        }

        internal static Grid GridFor(int shrink)
        {
            return GridFor(shrink, DefaultStageWidth);
        }

        /// <summary>
        /// Grid is a value type, built field by field from a zero value. Shrink is clamped to
        /// 0..MainShrinkCeilingFor. The surface loses the full shrink, while the dial only shrinks
        /// past the air and by at most 80. For example, a shrink of air + 30 takes 30 off the dial.
        /// Everything below the dial is stacked from the dial's top.
        /// </summary>
        internal static Grid GridFor(int shrink, int stageWidth)
        {
            var grid = default(Grid);
            int air = AirFor(stageWidth);
            shrink = Math.Max(0, Math.Min(shrink, MainShrinkCeilingFor(stageWidth)));
            grid.Shrink = shrink;
            grid.StageWidth = stageWidth;
            grid.TrafficBarWidth = TileRoomFor(stageWidth);
            grid.TileGrid = PlanStrip.UsesGrid(grid.TrafficBarWidth);
            grid.TileHeight = PlanStrip.HeightFor(grid.TileGrid);
            // Shrinking up to the air costs the dial nothing. Beyond air + 80 the dial stops
            // shrinking and only the surface keeps getting shorter.
            grid.DialSize = BaseDialSize - Math.Max(0, Math.Min(shrink - air, 80));
            grid.SurfaceHeight = BaseSurfaceHeight - shrink;
            grid.StatusTop = HeroDialTop + grid.DialSize - 3 + 12;
            grid.TextTop = grid.StatusTop + 36 + 4;
            grid.TextBottom = grid.SurfaceHeight - BottomPadFor(grid.TileGrid);
            grid.PlanStripTop = grid.TextBottom - grid.TileHeight;
            // The 188 block and the 8 px gap lie between the text and the plan strip. Unlike
            // AirFor, this value is not clamped at 0.
            grid.Air = grid.PlanStripTop - 8 - grid.TextTop - 188;
            // The window height adds 44 above the surface and 2 below it.
            grid.WindowHeight = 44 + grid.SurfaceHeight + 2;
            return grid;
        }

        /// <summary>
        /// Works on a copy of the grid. Only the tile height, the strip top and the air are
        /// recomputed. The &amp; means a false factsTile forces the non-grid tile height even on a
        /// tile-grid layout. Text positions and window height stay as they were.
        /// </summary>
        internal static Grid WithTile(Grid grid, bool factsTile)
        {
            grid.TileHeight = PlanStrip.HeightFor(grid.TileGrid & factsTile);
            grid.PlanStripTop = grid.TextBottom - grid.TileHeight;
            grid.Air = grid.PlanStripTop - 8 - grid.TextTop - 188;
            return grid;
        }

        /// <summary>
        /// The log, persist and telemetry callbacks are set before Restore, so anything Restore
        /// reports or saves goes through them. If reading the saved host fails, Restore gets null.
        /// </summary>
        private void AttachBackendEndpoints()
        {
            var endpoints = BackendEndpoints.Instance;
            endpoints.Log = AppLog.Write;
            endpoints.Persist = host => { AppSettings.BackendHost = host; };
            endpoints.Telemetry = (type, data) =>
            {
                // Telemetry is sent as a warning, and only when a telemetry client exists.
                if (_telemetry != null)
                    _telemetry.Track(type, "warning", null, data, null);
            };
            string savedHost = null;
            try { savedHost = AppSettings.BackendHost; }
            catch (Exception) { }
            endpoints.Restore(savedHost);
        }

        /// <summary>
        /// _endpointProbing stops a second probe while one is running. The probe runs on a pool
        /// thread, and the finally clears the flag through OnUi even if the probe throws.
        /// </summary>
        private void EndpointTick()
        {
            if (_endpointProbing || !BackendEndpoints.Instance.ShouldProbePrimary())
                return;
            _endpointProbing = true;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { ApiHttp.ProbePrimaryEndpoint(); }
                finally { OnUi(new MethodInvoker(() => { _endpointProbing = false; })); }
            });
        }

        private void NoteStartupUpdateCheckFailed()
        {
            // The one-argument form assumes the request did leave the machine.
            NoteStartupUpdateCheckFailed(true);
        }

        /// <summary>
        /// The flag is recorded even when no timer exists or no retry is due, because
        /// NudgeUpdateCheckOnUplink reads it for the startup budget. Each retry raises the count
        /// and sets a 5-minute interval.
        /// </summary>
        private void NoteStartupUpdateCheckFailed(bool requestLeftMachine)
        {
            _updateLastRequestLeftMachine = requestLeftMachine;
            if (_updateTimer == null)
                return;
            if (!UpdateCheckSchedule.ShouldRetrySoon(_updateFirstCheckDone, _updateStartupRetries, requestLeftMachine))
                return;
            _updateStartupRetries++;
            // While an uplink nudge is armed, its shorter interval is left in place rather than
            // pushed back to the 5-minute retry step.
            if (!_updateUplinkNudgeArmed)
                _updateTimer.Interval = 300000;
            if (UpdateCheckSchedule.ShouldLogRetry(_updateStartupRetries))
                AppLog.Write("update_check: стартовая проверка не дошла, повтор "
                    + _updateStartupRetries + "/6 через 5 минут");
        }

        private void NudgeUpdateCheckOnUplink()
        {
            // No nudge in demo mode or without a timer.
            if (_demo || _updateTimer == null)
                return;
            // A CompareExchange of 0 with 0 is an atomic read. While a check is running, no nudge
            // is armed.
            if (Interlocked.CompareExchange(ref _updateCheckBusy, 0, 0) != 0)
                return;
            // -1 marks "never nudged". The tick subtraction gives the right elapsed time across
            // the int wrap, for gaps up to about 24.8 days.
            int sinceNudge = _updateUplinkNudgeTick.HasValue
                ? Environment.TickCount - _updateUplinkNudgeTick.Value
                : -1;
            if (!UpdateCheckSchedule.ShouldNudgeOnUplink(
                    _updateFirstCheckDone,
                    _updateUplinkNudgeArmed,
                    UpdateCheckSchedule.StartupBudgetSpent(_updateStartupRetries, _updateLastRequestLeftMachine),
                    sinceNudge))
                return;
            _updateUplinkNudgeArmed = true;
            _updateUplinkNudgeTick = Environment.TickCount;
            // A 4-second interval makes the timer run the check soon instead of waiting for the
            // scheduled step.
            _updateTimer.Interval = 4000;
            AppLog.Write("update_check: сеть сменилась — проверяем, не дожидаясь шага");
        }

        private bool SessionEndingNow()
        {
            if (!_sessionEnding)
                return false;
            // Once ending is flagged, the policy decides from the milliseconds elapsed since it
            // was flagged.
            return SessionEndPolicy.IsEndingNow(true, Environment.TickCount - _sessionEndingTick);
        }

        internal UriCommand PendingCommand { get; set; }

        internal bool LaunchedByWindows { get; set; }

        internal LaunchByKind LaunchBy { get; set; }

        internal bool StartedByUpdateGuard { get; set; }

        /// <summary>
        /// Set when the instance is created, before the constructor body runs; a caller may
        /// overwrite it.
        /// </summary>
        internal long ProcessStartTimestamp { get; set; } = Stopwatch.GetTimestamp();

        private readonly ConnectionOperationCoordinator _connectionOperations =
            new ConnectionOperationCoordinator();
        private readonly DeviceIdResolution _deviceIdResolution = new DeviceIdResolution();
        private readonly SessionHealthProbeGate _healthProbes = new SessionHealthProbeGate();
        private readonly object _telemetryOwnerIo = new object();
        private readonly object _diagnosticPolicyLock = new object();
        private readonly ReconnectPersistSeries _persistSeries = new ReconnectPersistSeries();
        private readonly EntryBackoff _entryBackoff = new EntryBackoff();
        private readonly object _fastCheckSync = new object();
        /// <summary>
        /// Assigned first in the constructor, because it needs instance methods as callbacks.
        /// </summary>
        private readonly FastCheckRounds _fastChecks;
        private readonly object _nodeAddressHintSync = new object();
        private readonly NodeAddressMoveGuard _nodeAddressGuard =
            new NodeAddressMoveGuard();
        /// <summary>
        /// Written before an epoch is bound and moved out by BindNodeAddressHint.
        /// </summary>
        private NodeAddressHint _nodeAddressPendingHint;
        /// <summary>
        /// Read and written only under _nodeAddressHintSync; it is consumed once by
        /// ApplyNodeAddressHint.
        /// </summary>
        private NodeAddressHint _nodeAddressHint;
        /// <summary>
        /// The epoch and owner are not stored here; each read goes to the coordinator.
        /// </summary>
        int _connectEpoch
        {
            get { return _connectionOperations.Epoch; }
        }

        int _ownerEpoch
        {
            get { return _connectionOperations.Owner; }
        }

        /// <summary>
        /// The starting layout uses no shrink and the default stage width.
        /// </summary>
        Grid _grid = GridFor(0);
        private readonly DateTime _startedAt = DateTime.UtcNow;
        private DateTime _stateSince = DateTime.UtcNow;
        private readonly DpapiStore _tokenStore = new DpapiStore(null);
        private readonly SystemProxy _systemProxy = new SystemProxy(null);
        private readonly XrayProcess _core = new XrayProcess();
        private readonly TunProcess _tun = new TunProcess();
        private readonly NetworkRoutes _routes = new NetworkRoutes(null);
        private readonly object _attributionBindLock = new object();
        private readonly object _tokenLock = new object();
        private readonly object _accountSessionLock = new object();
        private ServiceStrip.StripMode _stripMode = ServiceStrip.StripMode.Full;
        private bool _updateLastRequestLeftMachine = true;
        private readonly ResumeSignalGate _resumeGate =
            new ResumeSignalGate(TimeSpan.FromSeconds(5));

        private TunDirectRules _attemptDirectRules = TunDirectRules.None;
        /// <summary>
        /// int.MinValue marks that no uplink reconnect has happened yet.
        /// </summary>
        private int _uplinkReconnectTick = int.MinValue;

        private bool _sessionOwnedProbeAllowed = true;

        private readonly ReconnectLoopDetector _loopDetector = new ReconnectLoopDetector();
        private readonly SelfHealBudget _selfHealBudget = new SelfHealBudget();
        private readonly AllNodesFailedGate _allNodesFailedGate = new AllNodesFailedGate();
        private List<VlessLink> _profiles = new List<VlessLink>();
        private ConnectionMode _selectedMode = ConnectionMode.BrowserOnly;
        private ConnectionMode _activeMode = ConnectionMode.BrowserOnly;
        private readonly BrowserProxyWatch _browserWatch = new BrowserProxyWatch();
        private readonly TorrentPortWatch _torrentWatch = new TorrentPortWatch();
        private readonly AutoTrialGate _autoTrialGate = new AutoTrialGate();
        /// <summary>
        /// Created set, so waiters pass until startup recovery resets it.
        /// </summary>
        private readonly ManualResetEventSlim _startupNetworkReady =
            new ManualResetEventSlim(true);
        private readonly object _networkWakeSync = new object();
        private volatile LocalPorts _sessionPorts = LocalPorts.Default;

        /// <summary>
        /// Volatile array fields are replaced whole, so readers see either the old array or the new
        /// one.
        /// </summary>
        private volatile int[] _busyLocalPorts = new int[0];
        private readonly SectionNav _nav = new SectionNav();
        private bool _sectionCloseIsBack = true;
        private readonly InstallerLaunchLatch _launchLatch = new InstallerLaunchLatch();
        private DateTime _lastStatusRefreshUtc = DateTime.MinValue;
        private readonly List<HomeNotice> _modeNotices = new List<HomeNotice>();
        private readonly Dictionary<HomeNoticeKind, Action> _modeNoticeActions =
            new Dictionary<HomeNoticeKind, Action>();
        private readonly object _offerClaimLock = new object();
        private readonly object _offerGate = new object();
        private OfferPolicy _offerPolicy = OfferPolicy.Defaults();
        private readonly HashSet<string> _updateCheckFailReported =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly UpdateInstallGuard _installGuard = new UpdateInstallGuard();

        private volatile string _connectPhaseForDiag = "idle";

        private int _proxyGuardCalmTicks = 20;
        private DateTime _lastActivationCheckUtc = DateTime.MinValue;

        string LastConnectFailureText()
        {
            // Null becomes an empty string, so callers can concatenate it without checks.
            return _lastConnectFailureText ?? string.Empty;
        }

        private readonly PaymentSettleState _paymentSettle =
            new PaymentSettleState(new SubscriptionActivationWindow());
        private readonly ActivationPause _activationPause = new ActivationPause();

        private readonly SubscriptionRevisionRetry _subRevRetry =
            new SubscriptionRevisionRetry();
        private readonly HashSet<string> _funnelPriceShown = new HashSet<string>(StringComparer.Ordinal);

        private readonly CorePanicRestartPolicy _panicRestarts = new CorePanicRestartPolicy();
        private readonly HashSet<string> _serviceNoticeSkipLogged =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _broadcastCardIds =
            new HashSet<string>(StringComparer.Ordinal);
        private string _broadcastCardsSignature = string.Empty;
        private readonly HashSet<string> _broadcastDeclineLogged =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _broadcastAfterOfferLogged =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _broadcastOfferHoldLogged =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _broadcastPaywallHoldLogged =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly TelegramProxyRestore _tgRestore =
            new TelegramProxyRestore(new TelegramProxyMemory(), AppLog.Write);

        private readonly Dictionary<string, string> _docRowTitles =
            new Dictionary<string, string>(StringComparer.Ordinal);

        private readonly LocationSession _loc = new LocationSession();
        private readonly LocationCatalogSchedule _locCatalogSchedule = new LocationCatalogSchedule();
        private SignInBarrier _signedOutReason = SignInBarrier.None;
        private readonly List<LiveSection> _hiddenSections = new List<LiveSection>();
        private bool _windowOffScreen = true;

        private readonly Dictionary<string, DateTime> _promoShownAt =
            new Dictionary<string, DateTime>(StringComparer.Ordinal);
        private readonly List<PromoEvent> _promoQueue = new List<PromoEvent>();
        private readonly Dictionary<string, Image> _promoImages =
            new Dictionary<string, Image>(StringComparer.Ordinal);

        private List<PromoSlide> _promoVisible = new List<PromoSlide>();
        private readonly HashSet<string> _promoImagesLoading =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// The public constructor always builds the live form, never the demo.
        /// </summary>
        public MainForm(Sylevik.Core.TelemetryClient telemetry, string deviceId)
            : this(telemetry, deviceId, false)
        {
        }

        /// <summary>
        /// Order matters here. _fastChecks comes first. The heartbeat client exists before the core
        /// log setup and log streaming that read it. The UI is built before the core and tunnel
        /// events are hooked. In demo mode no heartbeat client, attribution coordinator or bypass
        /// list API is created, and the content store gets no API.
        /// </summary>
        private MainForm(Sylevik.Core.TelemetryClient telemetry, string deviceId, bool demo)
        {
            _fastChecks = new FastCheckRounds(CreateLiveFastCheckRound, PostFastCheckWork);
            _telemetry = telemetry;
            _deviceId = deviceId ?? string.Empty;
            _demo = demo;
            if (!demo)
                WirePayFunnel(telemetry);
            if (!demo)
            {
                bool markerFailed = false;
                try { _accountSignedOut = AppSettings.AccountSignedOut; }
                catch (Exception ex)
                {
                    // If the marker cannot be read, the account counts as signed out (fail
                    // closed), and LoadSignInNotes is told the read failed.
                    _accountSignedOut = true;
                    markerFailed = true;
                    AppLog.Write("signed-out marker read failed " + ex.GetType().Name
                        + " — barrier up (fail closed)");
                }
                LoadSignInNotes(markerFailed);
            }
            if (!demo)
            {
                // Heartbeats are enabled when there is no telemetry client or when telemetry is
                // enabled. The callbacks route each heartbeat signal to its handler on this form.
                _pulse = new HeartbeatClient("https://backend.example", AppSettings.AppTag, BuildPulseSnapshot)
                {
                    DeviceId = _deviceId,
                    Enabled = telemetry == null || telemetry.Enabled,
                    OnUpdateFlag = OnPulseUpdateFlag,
                    OnNotices = OnPulseNotices,
                    OnServiceNotices = OnPulseServiceNotices,
                    OnBroadcastNotices = OnPulseBroadcasts,
                    BroadcastUrlAllowed = ContentUrl.IsAllowed,
                    OnSupportGate = OnPulseSupportGate,
                    OnSubscriptionRevision = OnPulseSubRev,
                    OnQuestRevChanged = OnPulseQuestRev,
                    OnBypassRev = OnPulseBypassRev,
                    OnTrialOffer = OnPulseTrialOffer,
                    OnDebugLogChanged = ApplyTelemetryDebugPolicy,
                    OnCoreLogLevers = OnPulseCoreLogLevers,
                    WaitWanted = ShouldHoldHeartbeatWait,
                };
                RestoreCoreLogLevers();
                _coreLog = new CoreLogPipeline(
                    WireCoreLogLine,
                    CoreLogDebugAllowed,
                    CoreLogBacklogged,
                    () => Environment.TickCount);
                try { _launchSeq = AppSettings.LaunchCount; }
                catch (Exception) { }
                if (telemetry != null)
                {
                    // Copied into a local, so the debug-log check reads the client created here.
                    var pulse = _pulse;
                    AppLogStream.Configure(
                        line => telemetry.Track("app_log", "info", line, null, null),
                        () => pulse.DebugLogAllowed,
                        () => telemetry.Flush());
                }
            }
            // A failure to start telemetry storage does not stop construction.
            try { StartTelemetryStorage(); }
            catch { }
            _api = new TrialApi("https://backend.example", deviceId, AppSettings.AppTag, null, 20000);
            _billing = new BillingApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _auth = new AuthApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _chat = new SupportChatApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _quest = new QuestApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _referral = new ReferralApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            if (!demo)
            {
                try
                {
                    _questTab = AppSettings.QuestTab;
                    _questTabTitle = AppSettings.QuestTabTitle;
                }
                catch (Exception) { }
                RestoreAccountSnapshot();
                AttachBackendEndpoints();
            }
            _subscription = new SubscriptionClient(deviceId, AppSettings.AppTag, 20000);
            _attribution = demo
                ? null
                : new AttributionCoordinator(
                    "https://backend.example",
                    AppSettings.AppTag,
                    new AttributionFirstOpenContext("legacy", AppSettings.Arch, "1.4.132", AppSettings.OsDescription),
                    AppLog.Write);
            // In demo mode the coordinator passed here is null.
            SeedAttributionHwid(_attribution, _deviceId);
            LoadEmailGate();
            _contentStore = new ContentStore(
                demo ? null : new ContentApi("https://backend.example", deviceId, AppSettings.AppTag, 20000),
                !demo);
            _contentStore.Changed += OnContentChanged;
            _bypassListApi = demo
                ? null
                : new BypassListApi("https://backend.example", deviceId, AppSettings.AppTag, 20000);
            _bypassListStore = new BypassListStore(_bypassListApi, !demo);
            _bypassListStore.Changed += OnBypassListChanged;
            // Route handling asks whether the session is ending or Windows is shutting down.
            _routes.SessionEndingProbe = () => SessionEndingNow() || _windowsShutdownClosing;
            _ipRangesStore = CreateIpRangesStore(demo);
            // Hooked only when a heartbeat client exists, which is never in demo mode.
            if (_pulse != null)
                _pulse.OnIpRangesRev = OnPulseIpRangesRev;
            if (!_demo)
            {
                // Network recovery starts before the UI is built, and API bypass checks read
                // uplink availability.
                _liveInstance = this;
                BeginStartupNetworkRecovery();
                ApiBypassGuard.Session.LinkAvailable = UplinkAvailability.IsRealUplinkUp;
            }
            BuildUi();
            if (!_demo)
            {
                // Core and tunnel exit and output events are attached only after BuildUi, so their
                // handlers find the UI in place.
                _core.ExitedDetailed += OnCoreExited;
                _tun.ExitedDetailed += OnTunExited;
                _core.OutputLine += OnCoreOutputLine;
                _tun.OutputLine += OnTunOutputLine;
                LoadUpdateNotice();
            }
        }
    }
}
