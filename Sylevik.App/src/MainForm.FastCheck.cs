/*
 * Runs the connection-side bookkeeping that surrounds a session attempt. It latches a session end
 * when a child process exit qualifies, and picks the IP-range snapshot for each attempt and for
 * the core start. It seeds a per-epoch fast reachability check that chooses the start node and
 * entry backoff pauses. It also watches the connected node's DNS address and reconnects when the
 * address has moved. Fast-check state is keyed by connect epoch and guarded by _fastCheckSync. The
 * address watch is keyed by _nodeAddressGen, and the _nodeAddressBusy flag lets one lookup or
 * check chain run at a time, from claim to release.
 */
#region Using Directives
using Sylevik.App.Bypass;
using Sylevik.App.Ui;
using Sylevik.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

#endregion


namespace Sylevik.App
{
	public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
	{
		/// <summary>
		/// The policy judges the exit as a crash with this code, also weighing whether the system
		/// is shutting down. Only a confirmed exit sets the latch, and an exit seen while already
		/// latched is ignored.
		/// </summary>
		private void LatchSessionEndFromChild(string who, int? exitCode)
		{
			if (_sessionEnding) {
				return;
			}
			if (!SessionEndPolicy.ChildExitLatchesSessionEnd(ProcessExitKind.Crash, exitCode, SystemShuttingDown())) {
				// Unconfirmed exits only log, so the latch stays open for a later exit to set.
				AppLog.Write(who + "_exit session_end_unconfirmed code=" + FormatExitCode(exitCode));
				return;
			}
			_sessionEndingTick = Environment.TickCount;
			_sessionEnding = true;
			AppLog.Write("session_ending source=" + who + "_exit code=" + FormatExitCode(exitCode));
			try {
				// A failure while queueing cleanup is logged and swallowed, and the latch stays
				// set.
				QueueSessionEndCleanup(false);
			} catch (Exception cleanupEx) {
				AppLog.Write("session_end_cleanup_fail " + cleanupEx.GetType().Name);
			}
		}

		/// <summary>Complement to LatchSessionEndFromChild. Clears the session-end latch and
		/// the queued cleanup flag.</summary>
		private void ClearSessionEndLatch(string by)
		{
			// Nothing is logged when no latch is set.
			if (!_sessionEnding) {
				return;
			}
			_sessionEnding = false;
			// The queued-cleanup flag is an int changed through Interlocked, so it is reset the
			// same way.
			Interlocked.Exchange(ref _sessionEndCleanupQueued, 0);
			AppLog.Write("session_ending cleared by=" + by);
		}

		private static IpRangesStore CreateIpRangesStore(bool demo)
		{
			// In demo mode both the remote API and the cache are null, so the store has no source
			// of ranges.
			return new IpRangesStore(
				demo ? null : new IpRangesApi("https://sylevik.ru", AppSettings.AppTag, 20000),
				demo ? null : new IpRangesCache(null));
		}

		private void OnPulseIpRangesRev(string rev)
		{
			// The field is read once into a local, so the null check and the call see the same
			// store.
			var store = _ipRangesStore;
			if (store != null) {
				store.OnServerRevision(rev);
			}
		}

		private void IpRangesForAttempt(BypassRules rules)
		{
			// The store fills off with a reason when it returns no snapshot; with no store at all
			// the reason is no_list. IpRangesForCoreStart reads both fields later, so this must
			// run first for the attempt.
			string off = null;
			var store = _ipRangesStore;
			var snap = store == null
				? null
				: store.ForSession(rules != null && rules.ServerEnabled, out off);
			if (store == null) {
				off = "no_list";
			}
			_attemptIpRanges = snap;
			_attemptIpRangesOff = off;
		}

		private IpRangesSnapshot IpRangesForCoreStart(ConnectionMode mode, BypassRules rules,
			string interfaceAddress, int physicalInterfaceIndex, out string line)
		{
			// The out line stays null in demo mode, so nothing is logged there.
			line = null;
			if (_demo) {
				return null;
			}
			var snap = _attemptIpRanges;
			var off = _attemptIpRangesOff;
			if (snap == null) {
				// Only after a core rejection is the store's current version added to the log, to
				// show which version was dropped.
				var cur = off == "core_rejected" && _ipRangesStore != null
					? _ipRangesStore.Current
					: null;
				// With no snapshot and no reason the line is "ipranges off reason=no_list".
				line = IpRangesOffLine(off ?? "no_list", cur == null ? null : cur.Version);
				return null;
			}
			// The attempt counts as bound when the policy yields a positive direct interface
			// index.
			var bound = TorrentBypassPolicy.DirectInterfaceIndex(
					mode, interfaceAddress, physicalInterfaceIndex) > 0;
			if (mode == ConnectionMode.FullTunnel && !bound) {
				line = IpRangesOffLine("unbound", null);
				return null;
			}
			// The applied line is set before the builder decides whether the ranges belong in this
			// mode's config; when they don't, null is returned while the line stays.
			line = IpRangesAppliedLine(snap, mode);
			return XrayConfigBuilder.RangesBelongHere(mode, bound, rules, snap) ? snap : null;
		}

		private static void WriteIpRangesLine(string line)
		{
			if (line != null) {
				AppLog.Write(line);
			}
		}

		private void NoteIpRangesCoreRejected(IpRangesSnapshot ranges)
		{
			// Both a snapshot and a store are needed; otherwise nothing is marked.
			var store = _ipRangesStore;
			if (ranges == null || store == null) {
				return;
			}
			store.MarkRejected(ranges.Version);
			_attemptIpRanges = null;
			// With the snapshot cleared, the next IpRangesForCoreStart returns null and logs
			// reason core_rejected with the store's current version.
			_attemptIpRangesOff = "core_rejected";
		}

		private bool IpRangesRestartAfterCoreRejected(CoreFailKind crashKind, bool duringConnect)
		{
			var ranges = _coreIpRanges;
			// Only a ConfigRejected failure during connect, with ranges handed to the core,
			// qualifies.
			if (crashKind != CoreFailKind.ConfigRejected || !duringConnect || ranges == null) {
				return false;
			}
			// Clearing _coreIpRanges first makes a second rejection in the same attempt return
			// false, so ranges are dropped at most once.
			_coreIpRanges = null;
			NoteIpRangesCoreRejected(ranges);
			return true;
		}

		internal static string IpRangesAppliedLine(IpRangesSnapshot ranges,
			ConnectionMode mode)
		{
			// Example: version 7, three v4 entries, a non-full mode gives "ipranges applied:
			// version=7 v4=3 to=core_start mode=browser"; every mode other than FullTunnel reports
			// browser.
			return "ipranges applied: version=" + ranges.Version +
				" v4=" + ranges.V4.Count.ToString(CultureInfo.InvariantCulture) +
				" to=core_start mode=" +
				(mode == ConnectionMode.FullTunnel ? "full" : "browser");
		}

		internal static string IpRangesOffLine(string reason, string version)
		{
			// A null or empty version is left out, as in "ipranges off reason=unbound".
			return "ipranges off reason=" + reason +
				(string.IsNullOrEmpty(version) ? string.Empty : " version=" + version);
		}

		private void NoteFastCheckSeed(int epoch)
		{
			var connect = ServerLocations.HeaderValue(SubscriptionCacheStore.ConnectLocation);
			var location = _profilesLocation;
			// Cached profiles are reused only when they came from the connect location, compared
			// ignoring case; otherwise StartFastCheck falls back to the subscription cache.
			bool sameLocation = string.Equals(location, connect, StringComparison.OrdinalIgnoreCase);
			var seed = new FastCheckSeed {
				Epoch = epoch,
				Profiles = sameLocation ? _profiles : null,
				Previous = _activeProfile,
				InPersist = _reconnecting && _reconnectPersist,
			};
			// One seed is held at a time, and a newer epoch's seed replaces the old one.
			lock (_fastCheckSync) {
				_fastCheckSeed = seed;
			}
		}

		private void NoteSubstituteAvoidKeys(int epoch, ICollection<string> burned)
		{
			lock (_fastCheckSync) {
				// A null or empty collection clears any pending keys.
				_substituteAvoidPending = burned == null || burned.Count == 0
					? null
					: new SubstituteAvoid { Epoch = epoch, Keys = burned };
			}
		}

		private void BindSubstituteAvoidKeys(int epoch, bool continuesAttempt)
		{
			lock (_fastCheckSync) {
				// Pending keys are consumed whether or not they are kept. When the attempt
				// continues they are rebound to the epoch given here, so keys noted at epoch 4 and
				// bound at epoch 5 are returned by Take(5) and not by Take(4).
				var pending = _substituteAvoidPending;
				_substituteAvoidPending = null;
				_substituteAvoid = !continuesAttempt || pending == null
					? null
					: new SubstituteAvoid { Epoch = epoch, Keys = pending.Keys };
			}
		}

		private ICollection<string> TakeSubstituteAvoidKeys(int epoch)
		{
			lock (_fastCheckSync) {
				var bound = _substituteAvoid;
				// A mismatched epoch leaves the bound keys in place; a match hands them out once
				// and clears them.
				if (bound == null || bound.Epoch != epoch) {
					return null;
				}
				_substituteAvoid = null;
				return bound.Keys;
			}
		}

		private FastCheckSeed SeedFor(int epoch)
		{
			lock (_fastCheckSync) {
				return _fastCheckSeed != null && _fastCheckSeed.Epoch == epoch
					? _fastCheckSeed
					: null;
			}
		}

		private bool FastCheckInPersist(int epoch)
		{
			var seed = SeedFor(epoch);
			return seed != null && seed.InPersist;
		}

		private static FastCheckRound CreateLiveFastCheckRound(int epoch)
		{
			// The live round sends each of its log lines to AppLog.
			return FastCheckRound.Live(epoch, line =>
				AppLog.Write(line, null));
		}

		private static void PostFastCheckWork(System.Action work)
		{
			// Exceptions are caught inside the pooled callback, because one escaping a thread-pool
			// thread would end the process; only the type name is logged.
			ThreadPool.QueueUserWorkItem(_ => {
				try {
					work();
				} catch (Exception ex) {
					AppLog.Write("fast_check_fail " + ex.GetType().Name);
				}
			});
		}

		private FastCheckRound FastCheckFor(int epoch)
		{
			return _fastChecks.For(epoch);
		}

		private void ResetFastCheck(bool keepConnectingAttempt)
		{
			// The current connect epoch is kept only when asked and still connecting; otherwise
			// epoch 0 is used, which the predicate reports as stale at once.
			int epoch = keepConnectingAttempt && _state == ConnectionState.Connecting
				? _connectEpoch
				: 0;
			_fastChecks.Reset(epoch, () => epoch == 0 || IsStale(epoch));
		}

		private void StartFastCheck(int epoch)
		{
			if (_demo) {
				return;
			}
			var seed = SeedFor(epoch);
			// The profile list is built lazily in the delegate: seeded profiles when there are
			// any, else buildable links from the subscription cache.
			_fastChecks.StartEarly(
				epoch,
				() => {
					var seeded = seed == null ? null : seed.Profiles;
					return seeded != null && seeded.Count > 0
						? seeded
						: CachedLinksForFastCheck();
				},
				seed == null ? null : seed.Previous,
				() => IsStale(epoch));
		}

		private static IList<VlessLink> CachedLinksForFastCheck()
		{
			try {
				// Returns null when there is no cache, the cache's location differs from the
				// connect location, or any step throws; otherwise only buildable links.
				var snapshot = SubscriptionCacheStore.Load();
				if (snapshot == null || !SubscriptionCacheStore.MatchesLocation(
						snapshot, SubscriptionCacheStore.ConnectLocation)) {
					return null;
				}
				var links = SubscriptionCacheStore.ParseLinks(snapshot);
				return XrayTransport.SelectBuildable(links).Links;
			} catch (Exception) {
				return null;
			}
		}

		private void EnsureFastCheck(int epoch, IList<VlessLink> profiles, VlessLink first)
		{
			if (_demo) {
				return;
			}
			try {
				// Failures are logged so that starting the check cannot break the connect path.
				_fastChecks.Ensure(epoch, profiles, first, () => IsStale(epoch));
			} catch (Exception ex) {
				AppLog.Write("fast_check_fail " + ex.GetType().Name);
			}
		}

		private Func<VlessLink, ReachMark> FastCheckMarkOf(int epoch)
		{
			return link => {
				// The round is looked up on every call rather than captured, so marks follow
				// whatever round the epoch has at that moment; with no round the mark is None.
				var round = FastCheckFor(epoch);
				return round != null ? round.MarkOf(link) : ReachMark.None;
			};
		}

		private Func<VlessLink, int> EntryPauseOf(int epoch)
		{
			// The pause is keyed by both the round's address for the link and the host name;
			// without a round the entry key is null.
			return link => _entryBackoff.PauseMs(EntryKeyOf(link, null, FastCheckFor(epoch)),
				NameKeyOf(link));
		}

		private static string EntryKeyOf(VlessLink link, TunnelPlan plan, FastCheckRound round)
		{
			if (link == null) {
				return null;
			}
			// Precedence: the plan's dial address, then the round's address for the link, else
			// null; the port always comes from the link.
			if (plan != null && !string.IsNullOrEmpty(plan.DialAddress)) {
				return EntryBackoff.EntryKey(plan.DialAddress, link.Port);
			}
			if (round != null) {
				return EntryBackoff.EntryKey(round.AddressOf(link), link.Port);
			}
			return null;
		}

		private static string NameKeyOf(VlessLink link)
		{
			return link == null
				? null
				: EntryBackoff.NameKey(link.Host, link.Port);
		}

		private VlessLink DecideStartByFastCheck(int epoch, List<VlessLink> profiles,
			IList<VlessLink> body, VlessLink startNode, ICollection<string> avoidKeys,
			out int waitedMs)
		{
			var startKey = FailoverPolicy.NodeKey(startNode);
			// Waits in slices of FastCheckSleepSliceMs for the round to pick a start node among
			// the profiles, skipping avoided keys and nodes under entry pause, and stops early
			// once the epoch goes stale.
			var start = FastCheckRound.DecideStartWaiting(
				profiles, startNode, avoidKeys,
				() => FastCheckFor(epoch),
				FastCheckMarkOf(epoch),
				EntryPauseOf(epoch),
				() => IsStale(epoch),
				null,
				FastCheckSleepSliceMs);
			waitedMs = start.WaitedMs;
			// A cancelled wait still reports waitedMs to the caller.
			if (start.Cancelled) {
				return null;
			}
			var round = start.Round;
			// When the round names no node, the requested start node is used.
			var node = start.Node ?? startNode;
			var reordered = !string.Equals(
				FailoverPolicy.NodeKey(node), startKey, StringComparison.OrdinalIgnoreCase);
			bool hasMap = round != null && round.HasSource;
			// Without a round that has a source, counts come from the profile list alone.
			var counts = hasMap
				? round.CountsOf(profiles)
				: FastCheckRound.CountsWithoutRound(profiles);
			var reason = _fastChecks.NoneWhy(epoch);
			// Demo mode skips only the log line; the decision is still returned.
			if (!_demo) {
				AppLog.Write(FastCheck.Line(
					counts,
					waitedMs,
					FastCheckVerdict.PositionOf(body, node),
					hasMap ? round.MarkOf(node) : ReachMark.None,
					reordered,
					hasMap && round.Reused,
					FastCheckInPersist(epoch),
					reason));
			}
			return node;
		}

		private int WaitEntryPause(int epoch, VlessLink active, bool byHand, bool inCircle)
		{
			if (active == null) {
				return 0;
			}
			string entry = EntryKeyOf(active, null, FastCheckFor(epoch));
			string name = NameKeyOf(active);
			int pauseMs = _entryBackoff.WaitMs(entry, name, byHand, inCircle);
			// No pause, or no active profile, returns 0 at once; the line is logged only when a
			// real pause follows.
			if (pauseMs <= 0) {
				return 0;
			}
			AppLog.Write(EntryBackoff.PauseLine(active.Host, active.Port,
				_entryBackoff.Streak(entry, name), pauseMs, byHand, inCircle));
			int slept = Environment.TickCount;
			while (true) {
				if (IsStale(epoch)) {
					// -1 tells the caller the epoch went stale mid-pause; the staleness check runs
					// at least once per slice.
					return -1;
				}
				// Tick differences stay correct across Environment.TickCount wraparound, because
				// int subtraction wraps. With a 1200 ms pause and a 500 ms slice, the loop sleeps
				// 500, 500, then 200.
				int left = pauseMs - (Environment.TickCount - slept);
				if (left <= 0) {
					break;
				}
				Thread.Sleep(Math.Min(FastCheckSleepSliceMs, left));
			}
			int elapsed = Environment.TickCount - slept;
			// A negative elapsed value is reported as 0.
			return elapsed < 0 ? 0 : elapsed;
		}

		private void NoteEntryFailure(VlessLink link, string entry, string why)
		{
			if (link == null) {
				return;
			}
			string name = NameKeyOf(link);
			// The failure raises the streak, and the log shows the backoff step for the new
			// streak.
			int streak = _entryBackoff.NoteFailure(entry, name);
			AppLog.Write(EntryBackoff.BackoffLine(
				link.Host, link.Port, streak, EntryBackoff.StepMs(streak), why));
		}

		private void NoteEntrySuccess(VlessLink link, string entry)
		{
			if (link == null) {
				return;
			}
			_entryBackoff.NoteSuccess(entry, NameKeyOf(link));
		}

		private void NoteHealthEntryFailure()
		{
			var active = _activeProfile;
			if (active == null) {
				return;
			}
			var addr = _sessionDialAddress;
			// The address falls back to the first captured node IP when there is no dial address;
			// with neither, the entry key is built from null.
			if (string.IsNullOrEmpty(addr)) {
				var node = _sessionNodeIps;
				addr = node != null && node.Count > 0 ? node[0] : null;
			}
			NoteEntryFailure(active, EntryBackoff.EntryKey(addr, active.Port), "health");
		}

		private static FastCheckVerdict FastCheckVerdictFor(
			FastCheckRound round,
			IList<VlessLink> profiles,
			IList<VlessLink> body,
			VlessLink active,
			int waitedMs)
		{
			// Without a round the counts are empty and the mark is None.
			var counts = round == null
				? new FastCheckCounts()
				: round.CountsOf(profiles);
			return new FastCheckVerdict(
				counts.Fc,
				waitedMs,
				round == null ? ReachMark.None : round.MarkOf(active),
				FastCheckVerdict.PositionOf(body, active));
		}

		private void StartNodeAddressWatch(ConnectionMode mode, TunnelPlan plan, VlessLink link)
		{
			// Stopping first bumps the generation, so callbacks from the previous session drop
			// their results.
			StopNodeAddressWatch();
			if (_demo || link == null) {
				return;
			}
			bool full = mode == ConnectionMode.FullTunnel && plan != null;
			// The guard receives the dial address only in full tunnel with a plan; when it returns
			// true, a noop line is logged.
			if (_nodeAddressGuard.NoteConnected(link.Host, full ? plan.DialAddress : null,
					Environment.TickCount)) {
				AppLog.Write("node_addr_moved_noop node=" + link.Host);
			}
			if (full) {
				// Full tunnel dials the resolved node IP, so the plan already holds it.
				_sessionNodeIps = new List<string>(plan.ServerIps);
			} else {
				// XRay Browser dials the hostname; resolve once at connect for a later check,
				// off the UI thread so the toggle never blocks on DNS.
				CaptureBrowserSessionNodeIps(_nodeAddressGen, link.Host);
			}
			// The WinForms timer is created once and reused, and its ticks run on the UI thread.
			if (_nodeAddressTimer == null) {
				_nodeAddressTimer = new System.Windows.Forms.Timer();
				_nodeAddressTimer.Interval = NodeAddressDrift.RecheckIntervalMs;
				_nodeAddressTimer.Tick += (a, b) => RecheckNodeAddress("timer");
			}
			_nodeAddressTimer.Start();
		}

		private void CaptureBrowserSessionNodeIps(int gen, string host)
		{
			// If another lookup or check holds the busy flag, this capture is skipped.
			if (Interlocked.CompareExchange(ref _nodeAddressBusy, 1, 0) != 0) {
				return;
			}
			ThreadPool.QueueUserWorkItem(_ => {
				IList<string> ips = null;
				try {
					ips = NodeAddressLookup.Resolve(host).Ips;
				} catch (Exception) {
					// No session address; a later recheck skips on missing data.
				}
				OnUi(() => {
					// A generation change means StopNodeAddressWatch has already reset the busy
					// flag, so the callback just returns.
					if (gen != _nodeAddressGen) {
						return;
					}
					Interlocked.Exchange(ref _nodeAddressBusy, 0);
					// IPs are stored only while still connected and only when the lookup found
					// some.
					if (_state == ConnectionState.Connected && ips != null && ips.Count > 0) {
						_sessionNodeIps = new List<string>(ips);
					}
				});
			});
		}

		private void StopNodeAddressWatch()
		{
			// Bumping the generation invalidates every in-flight worker and timer callback from
			// the stopped watch.
			_nodeAddressGen++;
			if (_nodeAddressTimer != null) {
				_nodeAddressTimer.Stop();
			}
			// The timer fields are swapped to null before disposal, so a racing callback that
			// compares the field against itself sees it is no longer current.
			var move = Interlocked.Exchange(ref _nodeAddressMoveTimer, null);
			if (move != null) {
				move.Dispose();
			}
			var confirm = Interlocked.Exchange(ref _nodeAddressConfirmTimer, null);
			if (confirm != null) {
				confirm.Dispose();
			}
			Interlocked.Exchange(ref _nodeAddressBusy, 0);
			_sessionNodeIps = null;
		}

		/// <summary>The addresses this session dials, for the drift comparison. Full tunnel dials
		/// the resolved node IP, browser dials the hostname.</summary>
		private ICollection<string> LiveNodeAddresses()
		{
			if (_activeMode == ConnectionMode.FullTunnel) {
				// Full tunnel compares only the single dial address.
				return string.IsNullOrEmpty(_sessionDialAddress)
					? null
					: new List<string> { _sessionDialAddress };
			}
			var list = _sessionNodeIps;
			// A copy is returned, so later replacement of _sessionNodeIps does not touch the
			// caller's set.
			return list == null || list.Count == 0 ? null : new List<string>(list);
		}

		private void RecheckNodeAddress(string reason)
		{
			// Checks run only while connected and while no move is already pending.
			if (_demo || IsDisposed || Disposing || _state != ConnectionState.Connected) {
				return;
			}
			VlessLink link = _activeProfile;
			if (link == null || _nodeAddressMoveTimer != null) {
				return;
			}
			var netType = link.NetworkType ?? string.Empty;
			// quic and kcp links are never checked.
			if (netType == "quic" || netType == "kcp") {
				return;
			}
			IPAddress literal;
			// A host that is an IP literal has nothing to resolve.
			if (IPAddress.TryParse((link.Host ?? string.Empty).Trim(), out literal)) {
				return;
			}
			var live = LiveNodeAddresses();
			if (live == null) {
				// No live address to compare against; in browser mode capture it now.
				if (_activeMode != ConnectionMode.FullTunnel) {
					CaptureBrowserSessionNodeIps(_nodeAddressGen, link.Host);
				}
				return;
			}
			// The busy flag claimed here is released by the worker chain: the worker, the confirm
			// timer or the move watch.
			if (Interlocked.CompareExchange(ref _nodeAddressBusy, 1, 0) != 0) {
				return;
			}
			// Session state is captured on the UI thread so the pooled worker reads a fixed set of
			// values.
			var session = new NodeAddressSession {
				Gen = _nodeAddressGen,
				Epoch = _connectEpoch,
				Link = link,
				Live = live,
				FullTunnel = _activeMode == ConnectionMode.FullTunnel,
				// Capture the uplink index on the UI thread.
				UplinkIndex = _activeMode == ConnectionMode.FullTunnel
					? _sessionUplinkIndex
					: 0,
				Reason = reason,
			};
			ThreadPool.QueueUserWorkItem(_ => NodeAddressCheckWorker(session));
		}

		private void RecheckNodeAddressAfterRefresh(SessionRefreshAction action)
		{
			// Only a refresh that keeps the session triggers a recheck.
			if (action == SessionRefreshAction.KeepSession) {
				RecheckNodeAddress(EmailGateReasonRefresh);
			}
		}

		private void RecheckNodeAddressAfterNetworkChange()
		{
			if (_state == ConnectionState.Connected && !_reconnecting) {
				RecheckNodeAddress("network");
			}
		}

		private bool NodeAddressSessionAlive(NodeAddressSession session)
		{
			// All four must match, with the profile compared by reference, for the session to
			// count as alive.
			return session.Gen == _nodeAddressGen
				&& session.Epoch == _connectEpoch
				&& _state == ConnectionState.Connected
				&& ReferenceEquals(_activeProfile, session.Link);
		}

		/// <summary>A moved verdict the move guard holds back is reported as suppressed.</summary>
		private DriftResult HeldByMoveGuard(NodeAddressSession session, DriftResult result)
		{
			return NodeAddressDrift.IsMoved(result) &&
					_nodeAddressGuard.Holds(session.Link.Host, session.Live,
						Environment.TickCount)
				? DriftResult.Suppressed
				: result;
		}

		private void NodeAddressCheckWorker(NodeAddressSession session)
		{
			bool chained = false;
			try {
				var resolved = ResolveNodeAddressSet(session.Link.Host);
				IList<string> second = null;
				// A Suspect verdict gets a second resolution and is judged again with both
				// answers; it can still come out Suspect.
				var result = NodeAddressDrift.Judge(session.Live, resolved, null);
				if (result == DriftResult.Suspect) {
					second = SecondOpinionOf(session.Link.Host);
					result = NodeAddressDrift.Judge(session.Live, resolved, second);
				}
				result = HeldByMoveGuard(session, result);
				// A stale generation returns before logging; the finally block still releases the
				// busy flag.
				if (session.Gen != Volatile.Read(ref _nodeAddressGen)) {
					return;
				}
				WriteGatedHourly("node_addr_check",
					NodeAddressDrift.CheckLine(session.Link.Host, result, session.Reason));
				if (result == DriftResult.Suspect) {
					// chained means ownership of the busy flag passed to a timer, so the finally
					// block must not release it.
					chained = true;
					ScheduleNodeAddressConfirm(session);
				} else if (NodeAddressDrift.IsMoved(result)) {
					// CheckNewNodeAddress returns true only when it started a move watch.
					chained = CheckNewNodeAddress(session, resolved, second);
				}
			} catch (Exception ex) {
				AppLog.Write("node_addr_check_fail " + ex.GetType().Name);
			} finally {
				if (!chained) {
					Interlocked.Exchange(ref _nodeAddressBusy, 0);
				}
			}
		}

		private void ScheduleNodeAddressConfirm(NodeAddressSession session)
		{
			System.Threading.Timer confirm = null;
			// The timer is created stopped and published in the field before it is started, so its
			// callback always finds itself there.
			confirm = new System.Threading.Timer(_ => {
				bool keepBusy = false;
				try {
					// Claim the disposal once, here: a Timer cannot be disposed from inside
					// its own callback by another path.
					var current = Interlocked.CompareExchange(
						ref _nodeAddressConfirmTimer, null, confirm);
					if (current != null) {
						current.Dispose();
					}
					if (session.Gen != Volatile.Read(ref _nodeAddressGen)) {
						return;
					}
					var resolved = ResolveNodeAddressSet(session.Link.Host);
					// The confirmation judges one fresh resolution, with no second opinion.
					var result = HeldByMoveGuard(
						session, NodeAddressDrift.Confirm(session.Live, resolved));
					if (session.Gen != Volatile.Read(ref _nodeAddressGen)) {
						return;
					}
					WriteGatedHourly("node_addr_check",
						NodeAddressDrift.CheckLine(session.Link.Host, result, session.Reason));
					if (NodeAddressDrift.IsMoved(result)) {
						keepBusy = CheckNewNodeAddress(session, resolved, null);
					}
				} catch (Exception ex) {
					AppLog.Write("node_addr_check_fail " + ex.GetType().Name);
				} finally {
					if (!keepBusy) {
						Interlocked.Exchange(ref _nodeAddressBusy, 0);
					}
				}
			}, null, Timeout.Infinite, Timeout.Infinite);
			var replaced = Interlocked.Exchange(ref _nodeAddressConfirmTimer, confirm);
			if (replaced != null) {
				replaced.Dispose();
			}
			// The confirm runs once, ConfirmDelayMs after scheduling.
			confirm.Change(NodeAddressDrift.ConfirmDelayMs, Timeout.Infinite);
		}

		private bool CheckNewNodeAddress(
			NodeAddressSession session,
			IList<string> first,
			IList<string> second)
		{
			var changed = NodeAddressDrift.NewAddress(session.Live, first, second);
			IPAddress target;
			// A missing or unparsable new address ends the chain.
			if (changed == null || !IPAddress.TryParse(changed, out target)) {
				return false;
			}
			var link = session.Link;
			IList<IPAddress> cards;
			try {
				// If the network cards can't be read, the probe runs with an empty list.
				cards = PingCards.Read();
			} catch (Exception) {
				cards = new List<IPAddress>();
			}
			// SNI falls back to the host when the link sets none.
			var sni = string.IsNullOrEmpty(link.Sni) ? link.Host : link.Sni;
			var reach = FastCheckRound.WithProbeSlot(target, () =>
				NodeReachProbe.ProbeAddress(target, link.Port, sni, cards));
			if (session.Gen != Volatile.Read(ref _nodeAddressGen)) {
				return false;
			}
			// A carrier the runner skipped is still treated as reachable.
			var step = FastCheckRound.IsSkipped(link) && reach.Tcp == ReachStep.Skipped
				? ReachMark.Ok
				: reach.Mark;
			if (NodeAddressDrift.AfterNewCheck(step) == DriftMove.Hold) {
				AppLog.Write(NodeAddressDrift.NewUnreachableLine(
					link.Host, reach.Tcp, reach.Tls));
				return false;
			}
			session.Target = target.ToString();
			return StartNodeAddressMoveWatch(session);
		}

		private bool StartNodeAddressMoveWatch(NodeAddressSession session)
		{
			if (session.Gen != Volatile.Read(ref _nodeAddressGen)) {
				return false;
			}
			// Returning true passes ownership of the busy flag to this watch until it moves or is
			// replaced.
			var sampler = new QuietSampler();
			int confirmTick = Environment.TickCount;
			int sampling = 0;
			System.Threading.Timer watch = null;
			watch = new System.Threading.Timer(_ => {
				// The sampling flag drops overlapping callbacks, since threading timer callbacks
				// can run concurrently.
				if (Interlocked.CompareExchange(ref sampling, 1, 0) != 0) {
					return;
				}
				try {
					// Only the timer currently held in the field acts; a replaced one does
					// nothing.
					if (!ReferenceEquals(Volatile.Read(ref _nodeAddressMoveTimer), watch)) {
						return;
					}
					if (session.Gen != Volatile.Read(ref _nodeAddressGen)) {
						if (ReferenceEquals(Interlocked.CompareExchange(
								ref _nodeAddressMoveTimer, null, watch), watch)) {
							watch.Dispose();
						}
						return;
					}
					// The move is first decided on elapsed time alone; only while that says Wait
					// are uplink bytes sampled to look for a quiet window.
					var decision = NodeAddressDrift.DecideMove(false,
						Environment.TickCount - confirmTick);
					if (decision == DriftMove.Wait) {
						long total = UplinkBytesCapped(session.UplinkIndex);
						int now = Environment.TickCount;
						if (total >= 0) {
							sampler.Feed(total, now);
						} else {
							// A negative byte total resets the sampler, so a quiet window must
							// build up again.
							sampler.Reset();
						}
						decision = NodeAddressDrift.DecideMove(
							sampler.QuietWindowReached, now - confirmTick);
					}
					if (decision == DriftMove.Wait) {
						return;
					}
					int waited = Environment.TickCount - confirmTick;
					bool quiet = decision == DriftMove.MoveQuiet;
					// The compare-exchange lets exactly one path claim and dispose this timer.
					if (!ReferenceEquals(Interlocked.CompareExchange(
							ref _nodeAddressMoveTimer, null, watch), watch)) {
						return;
					}
					watch.Dispose();
					Interlocked.Exchange(ref _nodeAddressBusy, 0);
					// The busy flag is released before the move is posted to the UI thread.
					OnUi(() => MoveToNewNodeAddress(session, waited, quiet));
				} catch (Exception ex) {
					AppLog.Write("node_addr_move_fail " + ex.GetType().Name);
				} finally {
					Interlocked.Exchange(ref sampling, 0);
				}
			}, null, Timeout.Infinite, Timeout.Infinite);
			var replaced = Interlocked.Exchange(ref _nodeAddressMoveTimer, watch);
			if (replaced != null) {
				replaced.Dispose();
			}
			watch.Change(0, NodeAddressDrift.QuietSampleMs);
			return true;
		}

		private void MoveToNewNodeAddress(NodeAddressSession session, int waitedMs, bool quiet)
		{
			// The session is checked again on the UI thread, because the connection may have
			// changed while the move was queued.
			if (!NodeAddressSessionAlive(session)) {
				return;
			}
			AppLog.Write(NodeAddressDrift.MovedLine(session.Link.Host, waitedMs, quiet));
			if (session.FullTunnel) {
				string oldest = null;
				// The first live address is the one the guard records as the old address.
				foreach (var address in session.Live) {
					oldest = address;
					break;
				}
				_nodeAddressGuard.NoteMove(session.Link.Host, oldest, Environment.TickCount);
			}
			// The hint is set only for this BeginConnect call and cleared in finally, so no later
			// connect sees it.
			_nodeAddressPendingHint = session.FullTunnel && session.Target != null
				? new NodeAddressHint { Host = session.Link.Host, Address = session.Target }
				: null;
			try {
				BeginConnect("auto");
			} finally {
				_nodeAddressPendingHint = null;
			}
		}
	}
}
