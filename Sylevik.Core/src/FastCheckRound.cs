/*
 * Runs one round of TCP/TLS reachability checks for VLESS links from the machine's IPv4 source
 * addresses, and answers per-link questions about the outcome. Ensure turns each checkable link
 * into a unit keyed by trimmed host and port, queues it, and starts background threads up to
 * FastCheck.MaxParallel, one of which may be dedicated to the link wanted first. Each unit
 * resolves its host, falling back to the bypass resolver, then probes through WithProbeSlot, and
 * units that land on the same address and port share one probe. Round state is guarded by _sync,
 * and every finished or cancelled unit sets its Settled event so MarkOf, Settled and
 * DecideStartWaiting can observe or wait on it.
 */
using System.Globalization;
using System.Net;
using System.Threading;

namespace Sylevik.Core
{
	public sealed class FastCheckRound
	{
		private const int WorkerStackBytes = 1048576;

		/// <summary>
		/// A null resolver falls back to ResolveSystemSet; a single-address resolver is wrapped so
		/// the rest of the round only deals with address sets.
		/// </summary>
		public FastCheckRound(int seq, System.Collections.Generic.IList<IPAddress> sources, FastCheckResolver resolve, BypassNameResolver bypass, TcpTlsAttempt attempt, System.Func<int> clock, System.Action<string> log)
			: this(seq, sources, resolve == null ? new FastCheckSetResolver(ResolveSystemSet) : SingleAsSet(resolve), bypass, attempt, clock, log, true)
		{
		}

		public static FastCheckRound WithSetResolver(int seq, System.Collections.Generic.IList<IPAddress> sources, FastCheckSetResolver resolve, BypassNameResolver bypass, TcpTlsAttempt attempt, System.Func<int> clock, System.Action<string> log)
		{
			return new FastCheckRound(seq, sources, resolve ?? new FastCheckSetResolver(ResolveSystemSet), bypass, attempt, clock, log, true);
		}

		private static FastCheckSetResolver SingleAsSet(FastCheckResolver single)
		{
			// The resolver's step word is passed through unchanged; a null address becomes an
			// empty list rather than null.
			return (string host, out ReachStep word) =>
			{
				IPAddress address = single(host, out word);
				if (address != null)
				{
					return new System.Collections.Generic.List<IPAddress> { address };
				}
				return new System.Collections.Generic.List<IPAddress>();
			};
		}

		private readonly object _sync = new object();
		/// <summary>
		/// Units are keyed by UnitKey with a case-insensitive comparer, so "Node.Example:443" and
		/// "node.example:443" share one unit and one probe.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<string, Unit> _units = new System.Collections.Generic.Dictionary<string, Unit>(System.StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Maps "address:port" to the probe shared by every unit that resolves to that endpoint;
		/// entries stay for the life of the round, so a later unit on the same endpoint reuses the
		/// stored result.
		/// </summary>
		private readonly System.Collections.Generic.Dictionary<string, Pair> _pairs = new System.Collections.Generic.Dictionary<string, Pair>(System.StringComparer.Ordinal);
		private readonly System.Collections.Generic.LinkedList<Unit> _queue = new System.Collections.Generic.LinkedList<Unit>();
		private readonly CardPaths _cards;
		private readonly FastCheckSetResolver _resolve;
		private readonly BypassNameResolver _bypass;
		private readonly TcpTlsAttempt _attempt;
		private readonly System.Func<int> _clock;
		private readonly System.Action<string> _log;
		private readonly int _startedTick;
		/// <summary>
		/// _workers counts WorkerLoop threads, _dedicated is 0 or 1; both are reserved under _sync
		/// before threads start so concurrent Ensure calls cannot exceed MaxParallel.
		/// </summary>
		private int _workers;
		private int _dedicated;
		private int _inFlight;
		/// <summary>
		/// Peak number of probes running at once inside WithProbeSlot for this round.
		/// </summary>
		private int _maxInFlight;
		/// <summary>
		/// Volatile so the unlocked checks in Run and MarkOf see a cancel promptly.
		/// </summary>
		private volatile bool _cancelled;

		private FastCheckRound(int seq, System.Collections.Generic.IList<IPAddress> sources, FastCheckSetResolver resolve, BypassNameResolver bypass, TcpTlsAttempt attempt, System.Func<int> clock, System.Action<string> log, bool setResolver)
		{
			Seq = seq;
			var usable = new System.Collections.Generic.List<IPAddress>();
			if (sources != null)
			{
				foreach (var address in sources)
				{
					// Only non-null IPv4 sources are kept; if none survive, HasSource is false and
					// Ensure and the query methods treat the round as inert.
					if (address != null && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
					{
						usable.Add(address);
					}
				}
			}
			_cards = new CardPaths(usable);
			_resolve = resolve;
			_bypass = bypass;
			_attempt = attempt ?? new TcpTlsAttempt(NodeReachProbe.Attempt);
			_clock = clock ?? (() => System.Environment.TickCount);
			_log = log;
			_startedTick = _clock();
		}

		public static FastCheckRound Live(int seq, System.Action<string> log)
		{
			System.Collections.Generic.IList<IPAddress> cards;
			try
			{
				// A failure reading the cards leaves an empty source list, which gives a round
				// that never probes.
				cards = PingCards.Read();
			}
			catch (System.Exception)
			{
				cards = new System.Collections.Generic.List<IPAddress>();
			}
			return new FastCheckRound(seq, cards, null, new BypassNameResolver(DohResolver.Resolve), null, null, log);
		}

		public int Seq { get; set; }
		public bool Reused { get; set; }
		public bool HasSource => _cards.Sources.Count > 0;
		public int AgeMs => Since(_startedTick);

		public int MaxInFlight
		{
			get { lock (_sync) return _maxInFlight; }
		}

		public bool Cancelled => _cancelled;

		public static bool Reusable(FastCheckRound round, int seq)
		{
			// A round is reusable when it is live, has sources, and is either for the same
			// sequence or still within FastCheck.ReuseMs of its start.
			return round != null && !round.Cancelled && round.HasSource && (round.Seq == seq || round.AgeMs <= FastCheck.ReuseMs);
		}

		/// <summary>
		/// Only queued units are settled here, with mark None; running units notice _cancelled in
		/// Run and finish with a null result.
		/// </summary>
		public void Cancel()
		{
			var reject = new System.Collections.Generic.List<Unit>();
			lock (_sync)
			{
				if (_cancelled)
				{
					return;
				}
				_cancelled = true;
				foreach (var unit in _queue)
				{
					unit.Mark = ReachMark.None;
					unit.State = UnitState.Done;
					reject.Add(unit);
				}
				_queue.Clear();
			}
			// Events are set after the lock is released so waiters woken by them can take _sync
			// immediately.
			foreach (var unit in reject)
			{
				unit.Settled.Set();
			}
		}

		/// <summary>
		/// Shared by every round in the process, so the total number of running probes stays at or
		/// below FastCheck.MaxParallel across rounds.
		/// </summary>
		private static readonly SemaphoreSlim ProcessProbes = new SemaphoreSlim(FastCheck.MaxParallel, FastCheck.MaxParallel);
		private static readonly object AddressGatesSync = new object();
		private static readonly System.Collections.Generic.Dictionary<string, AddressGate> AddressGates = new System.Collections.Generic.Dictionary<string, AddressGate>(System.StringComparer.Ordinal);

		private sealed class AddressGate
		{
			public string Key;
			public int Users;
			/// <summary>
			/// At most two probes may target the same address at once.
			/// </summary>
			public readonly SemaphoreSlim Slots = new SemaphoreSlim(2, 2);
		}

		public static NodeReachResult WithProbeSlot(IPAddress address, System.Func<NodeReachResult> probe)
		{
			if (address == null)
			{
				throw new System.ArgumentNullException("address");
			}
			if (probe == null)
			{
				throw new System.ArgumentNullException("probe");
			}
			// The per-address gate is entered before the process slot, so a probe queued behind a
			// busy address does not hold one of the scarce process slots while it waits.
			var gate = EnterAddressGate(address.ToString());
			try
			{
				ProcessProbes.Wait();
				try
				{
					return probe();
				}
				finally
				{
					ProcessProbes.Release();
				}
			}
			finally
			{
				LeaveAddressGate(gate);
			}
		}

		/// <summary>
		/// Users counts both holders and waiters, and is raised under the lock before waiting so
		/// the gate cannot be removed while someone is blocked on it.
		/// </summary>
		private static AddressGate EnterAddressGate(string key)
		{
			AddressGate gate;
			lock (AddressGatesSync)
			{
				if (!AddressGates.TryGetValue(key, out gate))
				{
					gate = new AddressGate { Key = key };
					AddressGates[key] = gate;
				}
				gate.Users++;
			}
			gate.Slots.Wait();
			return gate;
		}

		private static void LeaveAddressGate(AddressGate gate)
		{
			gate.Slots.Release();
			lock (AddressGatesSync)
			{
				gate.Users--;
				// When the last user leaves, the gate is dropped so the dictionary only holds
				// addresses currently being probed.
				if (gate.Users <= 0)
				{
					AddressGates.Remove(gate.Key);
				}
			}
		}

		private enum UnitState { Queued, Running, Done }

		private sealed class Unit
		{
			public string Host;
			public int Port;
			public string Sni;
			public string SniWire;
			public string Variant;
			public UnitState State;
			public int StartTick;
			public bool Started;
			public int DoneTick;
			public IPAddress Address;
			public System.Collections.Generic.IList<IPAddress> Addresses;
			public bool BySecondOpinion;
			public NodeReachResult Result;
			public ReachMark Mark;
			public readonly ManualResetEvent Settled = new ManualResetEvent(false);
		}

		private sealed class Pair
		{
			public NodeReachResult Result;
			public readonly ManualResetEvent Done = new ManualResetEvent(false);
		}

		/// <summary>
		/// Null links, quic or kcp transports, and any security other than tls or reality are not
		/// probed.
		/// </summary>
		public static bool IsSkipped(VlessLink link)
		{
			if (link == null)
			{
				return true;
			}
			var network = link.NetworkType ?? string.Empty;
			if (network == "quic" || network == "kcp")
			{
				return true;
			}
			var security = link.Security ?? string.Empty;
			return security != "tls" && security != "reality";
		}

		/// <summary>
		/// Repeatedly asks FailoverPolicy.DecideStart whether a start node can be chosen, waiting
		/// on the start node's probe in slices between asks; roundOf is re-read each pass so a
		/// replaced round is picked up.
		/// </summary>
		public static FastCheckStart DecideStartWaiting(System.Collections.Generic.IList<VlessLink> profiles, VlessLink startNode, System.Collections.Generic.ICollection<string> avoidKeys, System.Func<FastCheckRound> roundOf, System.Func<VlessLink, ReachMark> markOf, System.Func<VlessLink, int> pauseMsOf, System.Func<bool> cancelled, System.Func<int> clock, int sliceMs)
		{
			var now = clock ?? (() => System.Environment.TickCount);
			var startedTick = now();
			var startKey = FailoverPolicy.NodeKey(startNode);
			var waitedMs = 0;
			for (;;)
			{
				var current = roundOf == null ? null : roundOf();
				int budget = EntryBackoff.Since(startedTick, now());
				int nodeSpan = current == null ? 0 : current.SinceStartOf(startNode);
				// Once either the time spent here or the start node's probe time reaches
				// FastCheck.DecideCapMs, the policy is told the checks are exhausted.
				bool exhausted = current == null || !current.HasSource || budget >= FastCheck.DecideCapMs || nodeSpan >= FastCheck.DecideCapMs;
				StartDecision decision = FailoverPolicy.DecideStart(profiles, startKey, avoidKeys, markOf, pauseMsOf, null, exhausted);
				if (!decision.Wait)
				{
					return new FastCheckStart(decision.Node ?? startNode, waitedMs, current, false);
				}
				if (cancelled != null && cancelled())
				{
					return new FastCheckStart(null, waitedMs, current, true);
				}
				int backoffCeiling = FastCheck.DecideCapMs - budget;
				int nodeCeiling = FastCheck.DecideCapMs - nodeSpan;
				// The slice is the smallest of sliceMs and both remaining budgets, and at least 1
				// ms; with DecideCapMs 3000, budget 2800, nodeSpan 500 and sliceMs 250, the
				// ceilings are 200 and 2500, so the slice is 200.
				int slice = System.Math.Max(1, System.Math.Min(sliceMs, System.Math.Min(backoffCeiling, nodeCeiling)));
				int sliceFrom = now();
				current.Settled(startNode, slice);
				int elapsed = now() - sliceFrom;
				// Only positive elapsed time is added to the reported wait.
				if (elapsed > 0)
				{
					waitedMs += elapsed;
				}
			}
		}

		/// <summary>
		/// Adds units for unseen links and starts threads for them; calling it again with the same
		/// links only starts threads for capacity freed since.
		/// </summary>
		public void Ensure(System.Collections.Generic.IEnumerable<VlessLink> links, VlessLink first)
		{
			if (!HasSource)
			{
				return;
			}
			Unit dedicated = null;
			var spawn = 0;
			lock (_sync)
			{
				if (_cancelled)
				{
					return;
				}
				if (first != null && !IsSkipped(first))
				{
					var key = UnitKey(first);
					Unit promoted = null;
					// A new or still-queued first link is promoted; one already running or done is
					// left alone.
					if (!_units.TryGetValue(key, out Unit unit))
					{
						unit = NewUnit(first);
						_units[key] = unit;
						promoted = unit;
					}
					else if (unit.State == UnitState.Queued)
					{
						_queue.Remove(unit);
						promoted = unit;
					}
					if (promoted != null)
					{
						// Only one dedicated thread exists at a time, and it also counts against
						// MaxParallel; otherwise the promoted unit jumps to the head of the queue.
						if (_dedicated == 0 && _workers + _dedicated < FastCheck.MaxParallel)
						{
							_dedicated = 1;
							dedicated = promoted;
							dedicated.State = UnitState.Running;
						}
						else
						{
							_queue.AddFirst(promoted);
						}
					}
				}
				if (links != null)
				{
					foreach (var link in links)
					{
						if (IsSkipped(link))
						{
							continue;
						}
						var key = UnitKey(link);
						if (_units.ContainsKey(key))
						{
							continue;
						}
						var unit = NewUnit(link);
						_units[key] = unit;
						_queue.AddLast(unit);
					}
				}
				// For example, with MaxParallel 4, one worker and one dedicated thread, cap is 2;
				// with five queued units two workers are spawned.
				var cap = System.Math.Max(0, FastCheck.MaxParallel - _workers - _dedicated);
				spawn = System.Math.Min(_queue.Count, cap);
				_workers += spawn;
			}
			// Threads are started outside the lock so their first lock of _sync does not contend
			// with this caller.
			if (dedicated != null)
			{
				var unit = dedicated;
				StartThread(() => RunDedicated(unit));
			}
			for (var i = 0; i < spawn; i++)
			{
				StartThread(WorkerLoop);
			}
		}

		private void WorkerLoop()
		{
			for (;;)
			{
				Unit unit;
				lock (_sync)
				{
					// The worker count is lowered under the same lock that sees the queue empty,
					// so Ensure never counts a thread that is about to exit.
					if (_cancelled || _queue.Count == 0)
					{
						_workers--;
						return;
					}
					unit = _queue.First.Value;
					_queue.RemoveFirst();
					unit.State = UnitState.Running;
				}
				RunSafe(unit);
			}
		}

		/// <summary>
		/// After its unit, the dedicated thread frees its slot and, if work remains and a worker
		/// slot is free, carries on as an ordinary worker on the same thread.
		/// </summary>
		private void RunDedicated(Unit unit)
		{
			RunSafe(unit);
			var again = false;
			lock (_sync)
			{
				_dedicated = 0;
				again = !_cancelled && _queue.Count > 0 && _workers < FastCheck.MaxParallel;
				if (again)
				{
					_workers++;
				}
			}
			if (again)
			{
				WorkerLoop();
			}
		}

		/// <summary>
		/// Every unit ends Done with its event set, even when Run throws; a null result means the
		/// round was cancelled, giving mark None and no log line.
		/// </summary>
		private void RunSafe(Unit unit)
		{
			NodeReachResult result;
			try
			{
				result = Run(unit);
			}
			catch (System.Exception)
			{
				// An exception becomes an Err DNS step with TCP and TLS skipped.
				result = new NodeReachResult(ReachStep.Err, 0, ReachStep.Skipped, 0, ReachStep.Skipped, 0, 0, _cards.Sources.Count);
			}
			lock (_sync)
			{
				unit.Result = result;
				unit.Mark = result == null ? ReachMark.None : result.Mark;
				unit.State = UnitState.Done;
				unit.DoneTick = _clock();
			}
			unit.Settled.Set();
			if (result == null)
			{
				return;
			}
			if (_log != null)
			{
				try
				{
					_log(ReachLine(unit, result));
				}
				catch (System.Exception)
				{
				}
			}
		}

		/// <summary>
		/// Resolves the host, then probes the first usable address, or reuses the probe of another
		/// unit already on the same address and port.
		/// </summary>
		private NodeReachResult Run(Unit unit)
		{
			var dnsFrom = _clock();
			lock (_sync)
			{
				if (_cancelled)
				{
					return null;
				}
				unit.StartTick = dnsFrom;
				unit.Started = true;
			}
			IPAddress address = null;
			var addresses = new System.Collections.Generic.List<IPAddress>();
			var bySecondOpinion = false;
			ReachStep dns;
			try
			{
				var resolved = _resolve(unit.Host, out dns);
				if (resolved != null)
				{
					foreach (var candidate in resolved)
					{
						if (candidate == null || candidate.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
						{
							continue;
						}
						// Addresses NodeReachProbe rejects are dropped, unless the host itself is
						// an IP literal.
						if (!NodeReachProbe.IsUsableAddress(candidate) && !IsLiteral(unit.Host))
						{
							continue;
						}
						if (!addresses.Contains(candidate))
						{
							addresses.Add(candidate);
						}
					}
					// Answers that all got filtered out are reported as Stub rather than the
					// resolver's own word.
					if (addresses.Count == 0 && resolved.Count > 0)
					{
						dns = ReachStep.Stub;
					}
				}
			}
			catch (System.Exception)
			{
				dns = ReachStep.Err;
			}
			if (addresses.Count > 0)
			{
				address = addresses[0];
			}
			if (address == null && _bypass != null && !_cancelled)
			{
				IPAddress fallback = null;
				try
				{
					// The fallback resolver gets up to two source addresses from OpinionSources;
					// its answer is taken only if usable, and then counts as an Ok DNS step.
					fallback = _bypass(unit.Host, OpinionSources());
				}
				catch (System.Exception)
				{
					fallback = null;
				}
				if (fallback != null && NodeReachProbe.IsUsableAddress(fallback))
				{
					address = fallback;
					addresses = new System.Collections.Generic.List<IPAddress> { fallback };
					bySecondOpinion = true;
					dns = ReachStep.Ok;
				}
			}
			var dnsMs = Since(dnsFrom);
			if (_cancelled)
			{
				return null;
			}
			if (address == null)
			{
				// An Ok DNS word with no address is reported as Err, since there is nothing to
				// probe; TCP and TLS are skipped.
				return new NodeReachResult(dns == ReachStep.Ok ? ReachStep.Err : dns, dnsMs, ReachStep.Skipped, 0, ReachStep.Skipped, 0, 0, _cards.Sources.Count);
			}
			lock (_sync)
			{
				unit.Address = address;
				unit.Addresses = addresses;
				unit.BySecondOpinion = bySecondOpinion;
			}
			var pairKey = address + ":" + unit.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
			var owner = false;
			Pair pair;
			lock (_sync)
			{
				if (!_pairs.TryGetValue(pairKey, out pair))
				{
					pair = new Pair();
					_pairs[pairKey] = pair;
					owner = true;
				}
			}
			// Non-owners block until the owning unit finishes, then add their own DNS step and
			// time to the shared result.
			if (!owner)
			{
				pair.Done.WaitOne();
				return pair.Result == null ? null : pair.Result.WithDns(dns, dnsMs);
			}
			NodeReachResult grid;
			try
			{
				grid = WithProbeSlot(address, () =>
				{
					// A cancel seen after acquiring the slots ends the probe with a null result,
					// which non-owners also receive.
					if (_cancelled)
					{
						return null;
					}
					lock (_sync)
					{
						_inFlight++;
						if (_inFlight > _maxInFlight)
						{
							_maxInFlight = _inFlight;
						}
					}
					try
					{
						return NodeReachProbe.ViaCards(address, unit.Port, unit.Sni, _cards, _attempt);
					}
					finally
					{
						lock (_sync)
						{
							_inFlight--;
						}
					}
				});
			}
			catch (System.Exception)
			{
				// A failed probe call is recorded as resolved DNS with a TCP error.
				grid = new NodeReachResult(ReachStep.Ok, 0, ReachStep.Err, 0, ReachStep.Skipped, 0, 0, _cards.Sources.Count);
			}
			// The result is stored before the event is set, so waiting units read it once
			// released.
			pair.Result = grid;
			pair.Done.Set();
			return grid == null ? null : grid.WithDns(dns, dnsMs);
		}

		/// <summary>
		/// Returns None with no round data or after cancel, Skip for links never probed, Pend until
		/// the unit is done, then the probe's mark.
		/// </summary>
		public ReachMark MarkOf(VlessLink link)
		{
			if (link == null || !HasSource || _cancelled)
			{
				return ReachMark.None;
			}
			if (IsSkipped(link))
			{
				return ReachMark.Skip;
			}
			lock (_sync)
			{
				if (!_units.TryGetValue(UnitKey(link), out Unit unit))
				{
					return ReachMark.None;
				}
				return unit.State == UnitState.Done ? unit.Mark : ReachMark.Pend;
			}
		}

		public ReachMark MarkOfDial(VlessLink link, string dialAddress)
		{
			var mark = MarkOf(link);
			if (string.IsNullOrEmpty(dialAddress))
			{
				return mark;
			}
			var judged = AddressOf(link);
			if (judged == null)
			{
				return mark;
			}
			// A mark applies only to the address it was measured on; a different dial address gets
			// None, while an unknown judged address keeps the mark.
			if (!string.Equals(judged.Trim(), dialAddress.Trim(), System.StringComparison.OrdinalIgnoreCase))
			{
				return ReachMark.None;
			}
			return mark;
		}

		/// <summary>
		/// Returns true at once when there is nothing to wait for; otherwise waits up to timeoutMs,
		/// with a negative timeout treated as 0, and returns false on timeout.
		/// </summary>
		public bool Settled(VlessLink link, int timeoutMs)
		{
			Unit unit;
			lock (_sync)
			{
				if (link == null || !HasSource || _cancelled || IsSkipped(link) || !_units.TryGetValue(UnitKey(link), out unit))
				{
					return true;
				}
				if (unit.State == UnitState.Done)
				{
					return true;
				}
			}
			return unit.Settled.WaitOne(timeoutMs < 0 ? 0 : timeoutMs);
		}

		/// <summary>
		/// Milliseconds since the link's probe started, or 0 if unknown or not yet started.
		/// </summary>
		public int SinceStartOf(VlessLink link)
		{
			if (link == null)
			{
				return 0;
			}
			lock (_sync)
			{
				if (!_units.TryGetValue(UnitKey(link), out Unit unit) || !unit.Started)
				{
					return 0;
				}
				return Since(unit.StartTick);
			}
		}

		/// <summary>
		/// -1 means no finished result to age.
		/// </summary>
		public int MarkAgeMs(VlessLink link)
		{
			if (link == null || !HasSource || _cancelled)
			{
				return -1;
			}
			lock (_sync)
			{
				if (!_units.TryGetValue(UnitKey(link), out Unit unit) || unit.State != UnitState.Done)
				{
					return -1;
				}
				return Since(unit.DoneTick);
			}
		}

		public string AddressOf(VlessLink link)
		{
			if (link == null)
			{
				return null;
			}
			lock (_sync)
			{
				return _units.TryGetValue(UnitKey(link), out Unit unit) && unit.Address != null ? unit.Address.ToString() : null;
			}
		}

		/// <summary>
		/// The primary address comes first, followed by the other resolved addresses without
		/// duplicates.
		/// </summary>
		public System.Collections.Generic.IList<string> AddressesOf(VlessLink link)
		{
			var list = new System.Collections.Generic.List<string>();
			if (link == null)
			{
				return list;
			}
			lock (_sync)
			{
				if (!_units.TryGetValue(UnitKey(link), out Unit unit) || unit.Address == null)
				{
					return list;
				}
				list.Add(unit.Address.ToString());
				if (unit.Addresses != null)
				{
					foreach (var address in unit.Addresses)
					{
						var text = address.ToString();
						if (!list.Contains(text))
						{
							list.Add(text);
						}
					}
				}
				return list;
			}
		}

		public bool FromSecondOpinion(VlessLink link)
		{
			if (link == null)
			{
				return false;
			}
			lock (_sync)
			{
				return _units.TryGetValue(UnitKey(link), out Unit unit) && unit.Address != null && unit.BySecondOpinion;
			}
		}

		public FastCheckCounts CountsOf(System.Collections.Generic.IEnumerable<VlessLink> links)
		{
			var counts = new FastCheckCounts();
			if (links == null)
			{
				return counts;
			}
			var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
			foreach (var link in links)
			{
				if (link == null)
				{
					continue;
				}
				var mark = MarkOf(link);
				var judged = HasSource && !IsSkipped(link) ? AddressOf(link) : null;
				var key = judged != null ? "p|" + judged + ":" + link.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) : ReachMarks.Wire(mark) + "|" + UnitKey(link);
				if (!seen.Add(key))
				{
					continue;
				}
				counts.Add(mark);
			}
			return counts;
		}

		public static int EntryCount(FastCheckRound round, System.Collections.Generic.IEnumerable<VlessLink> links)
		{
			return CountsFor(round, links).N;
		}

		public static FastCheckCounts CountsFor(FastCheckRound round, System.Collections.Generic.IEnumerable<VlessLink> links)
		{
			if (round == null || !round.HasSource)
			{
				return CountsWithoutRound(links);
			}
			return round.CountsOf(links);
		}

		/// <summary>
		/// Every distinct host:port is counted as None, matching CountsOf for a round without
		/// sources.
		/// </summary>
		public static FastCheckCounts CountsWithoutRound(System.Collections.Generic.IEnumerable<VlessLink> links)
		{
			var counts = new FastCheckCounts();
			if (links == null)
			{
				return counts;
			}
			var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
			foreach (var link in links)
			{
				if (link == null)
				{
					continue;
				}
				if (!seen.Add(UnitKey(link)))
				{
					continue;
				}
				counts.Add(ReachMark.None);
			}
			return counts;
		}

		public string SummaryOf(System.Collections.Generic.IEnumerable<VlessLink> links)
		{
			var text = new System.Text.StringBuilder();
			var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
			if (links == null)
			{
				return string.Empty;
			}
			foreach (var link in links)
			{
				if (link == null || IsSkipped(link))
				{
					continue;
				}
				NodeReachResult result;
				lock (_sync)
				{
					// Only finished units with an address and a result whose DNS step resolved are
					// listed.
					if (!_units.TryGetValue(UnitKey(link), out Unit unit) || unit.State != UnitState.Done || unit.Result == null || unit.Address == null)
					{
						continue;
					}
					result = unit.Result;
				}
				if (!result.Resolved)
				{
					continue;
				}
				var entry = ShortHost(link.Host) + "-" + link.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
				// Entries are deduplicated by short host and port, so two hosts whose names share
				// a first label and port are listed once.
				if (!seen.Add(entry))
				{
					continue;
				}
				var wire = entry + "=" + result.Short;
				var sep = text.Length > 0 ? 1 : 0;
				// Listing stops at the first entry that would exceed FastCheck.SummaryMaxChars;
				// later entries are not tried.
				if (text.Length + sep + wire.Length > FastCheck.SummaryMaxChars)
				{
					break;
				}
				if (text.Length > 0)
				{
					text.Append(',');
				}
				text.Append(wire);
			}
			return text.ToString();
		}

		public static System.Collections.Generic.IList<IPAddress> ResolveSystemSet(string host, out ReachStep word)
		{
			word = ReachStep.Err;
			var list = new System.Collections.Generic.List<IPAddress>();
			if (string.IsNullOrEmpty(host))
			{
				return list;
			}
			IPAddress literal;
			// An IPv4 literal is returned as Ok without a lookup; an IPv6 literal yields an empty
			// list with Err.
			if (IPAddress.TryParse(host.Trim(), out literal))
			{
				if (literal.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				{
					word = ReachStep.Ok;
					list.Add(literal);
				}
				return list;
			}
			try
			{
				var task = Dns.BeginGetHostAddresses(host.Trim(), null, null);
				// The lookup is bounded by FastCheck.DnsCapMs and reported as Timeout when it runs
				// over.
				if (!task.AsyncWaitHandle.WaitOne(FastCheck.DnsCapMs))
				{
					word = ReachStep.Timeout;
					return list;
				}
				var fourSeen = false;
				foreach (var candidate in Dns.EndGetHostAddresses(task))
				{
					if (candidate.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
					{
						continue;
					}
					fourSeen = true;
					if (NodeReachProbe.IsUsableAddress(candidate))
					{
						if (!list.Contains(candidate))
						{
							list.Add(candidate);
						}
					}
				}
				// No usable address but some IPv4 answers gives Stub; no IPv4 answers at all gives
				// Nxdomain.
				word = list.Count > 0 ? ReachStep.Ok : (fourSeen ? ReachStep.Stub : ReachStep.Nxdomain);
				return list;
			}
			catch (System.Exception failure)
			{
				word = NodeReachProbe.ClassifyTcp(failure) == ReachStep.Timeout ? ReachStep.Timeout : ReachStep.Nxdomain;
				return list;
			}
		}

		/// <summary>
		/// Collects up to two distinct source addresses, asking _cards.Next with the indexes
		/// already taken until it returns a negative index.
		/// </summary>
		private System.Collections.Generic.IList<IPAddress> OpinionSources()
		{
			var indexes = new System.Collections.Generic.HashSet<int>();
			var list = new System.Collections.Generic.List<IPAddress>();
			var index = _cards.Next(indexes);
			while (index >= 0 && list.Count < 2)
			{
				indexes.Add(index);
				list.Add(_cards.Sources[index]);
				index = _cards.Next(indexes);
			}
			return list;
		}

		private static void StartThread(ThreadStart body)
		{
			// Background threads do not keep the process alive once the rest of it exits.
			var thread = new Thread(body, WorkerStackBytes);
			thread.IsBackground = true;
			thread.Name = "fast-check";
			thread.Start();
		}

		private Unit NewUnit(VlessLink link)
		{
			// The probe falls back to the host as SNI, while the log shows "-" when the link set
			// no SNI.
			var sni = string.IsNullOrEmpty(link.Sni) ? null : link.Sni;
			return new Unit
			{
				Host = (link.Host ?? string.Empty).Trim(),
				Port = link.Port,
				Sni = sni ?? (link.Host ?? string.Empty).Trim(),
				SniWire = sni ?? "-",
				Variant = ClientCaps.VariantLabel(link),
				State = UnitState.Queued
			};
		}

		private static string UnitKey(VlessLink link)
		{
			return (link.Host ?? string.Empty).Trim() + ":" + link.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
		}

		private static bool IsLiteral(string host)
		{
			IPAddress address;
			return IPAddress.TryParse((host ?? string.Empty).Trim(), out address);
		}

		/// <summary>
		/// IP literals become "ip", and names are cut to their first label, so "node.example.org"
		/// gives "node"; a name without a dot, or one starting with a dot, is kept whole.
		/// </summary>
		private static string ShortHost(string host)
		{
			var value = (host ?? string.Empty).Trim();
			if (IsLiteral(value))
			{
				return "ip";
			}
			int dot = value.IndexOf('.');
			if (dot <= 0)
			{
				return value;
			}
			return value.Substring(0, dot);
		}

		private int Since(int tick)
		{
			return EntryBackoff.Since(tick, _clock());
		}

		private static string ReachLine(Unit unit, NodeReachResult result)
		{
			return "fc_reach node=" + unit.Host + " port=" + unit.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + " variant=" + (string.IsNullOrEmpty(unit.Variant) ? "-" : unit.Variant) + " sni=" + unit.SniWire + " dns=" + ReachSteps.Wire(result.Dns) + " dns_ms=" + result.DnsMs.ToString(CultureInfo.InvariantCulture) + " tcp=" + ReachSteps.Wire(result.Tcp) + " tcp_ms=" + result.TcpMs.ToString(CultureInfo.InvariantCulture) + " tls=" + ReachSteps.Wire(result.Tls) + " tls_ms=" + result.TlsMs.ToString(CultureInfo.InvariantCulture) + " card=" + result.Card.ToString(CultureInfo.InvariantCulture) + "/" + result.Cards.ToString(CultureInfo.InvariantCulture) + " mark=" + ReachMarks.Wire(result.Mark);
		}
	}
}
