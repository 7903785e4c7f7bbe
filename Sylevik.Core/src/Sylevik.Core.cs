/*
 * Measures TCP connect latency to the first few nodes of each selectable server location and
 * groups the results by location code, optionally sending probes from specific local source
 * addresses by binding sockets to them. LocationPinger.Measure resolves each node and spreads the
 * probes over worker threads. It tries the source addresses through one CardPaths shared by all
 * workers and falls back to an unbound connect when no source can route. When a failure could come
 * from a wrong address, it asks an optional second resolver. DohResolver resolves a name with a
 * JSON DNS-over-HTTPS query over TLS under one overall deadline, using hand-written HTTP and
 * chunked-body parsing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Sylevik.Core
{
	public sealed class LocationPinger
	{
		/// <summary>
		/// Only the first three nodes of each location are probed; Measure skips the rest.
		/// </summary>
		public const int NodesPerCountry = 3;

		/// <summary>
		/// A successful connect faster than this many milliseconds is treated as answered locally
		/// rather than by the node, and OnPath reports it as Intercepted.
		/// </summary>
		public const int FloorMs = 2;

		/// <summary>
		/// Upper bound on how many card source addresses are handed to the second-opinion resolver.
		/// </summary>
		public const int OpinionSources = 2;

		private readonly TcpConnectTimer _connect;

		private readonly NodeAddressResolver _resolve;

		private readonly BypassSources _sources;

		private readonly BypassNameResolver _bypassResolve;

		/// <summary>
		/// Stack size for each probe worker thread started by Pool, one mebibyte.
		/// </summary>
		private const int WorkerStackBytes = 1048576;

		/// <summary>
		/// Records which path produced a node's result, used only to count card versus direct
		/// probes; None means the address never resolved.
		/// </summary>
		private enum NodePath
		{
			None,
			Card,
			Direct
		}

		/// <summary>
		/// Connect tries per path in OnPath; a value below 1 still makes one try.
		/// </summary>
		public int Attempts
		{
			get;
			set;
		}

		/// <summary>
		/// Per-connect timeout handed to the connect timer on every try.
		/// </summary>
		public int TimeoutMs
		{
			get;
			set;
		}

		/// <summary>
		/// Maximum worker threads for Pool, clamped to at least 1 and at most the number of
		/// targets.
		/// </summary>
		public int Parallel
		{
			get;
			set;
		}

		/// <summary>
		/// Each optional argument replaces one network step. A null falls back to the static
		/// methods here or to PingCards.Read. The exception is the second-opinion resolver, which
		/// stays null and so disables re-resolution.
		/// </summary>
		public LocationPinger(TcpConnectTimer connect = null, NodeAddressResolver resolve = null, BypassSources sources = null, BypassNameResolver bypassResolve = null)
		{
			_connect = (connect ?? new TcpConnectTimer(TcpConnectMs));
			_resolve = (resolve ?? new NodeAddressResolver(ResolveNode));
			_sources = (sources ?? new BypassSources(PingCards.Read));
			_bypassResolve = bypassResolve;
			Attempts = 2;
			TimeoutMs = 2000;
			Parallel = 8;
		}

		/// <summary>
		/// Returns null when there is nothing to probe: no selectable nodes, or bypass mode
		/// requested with no source addresses. tags and targets stay index-aligned, so after the
		/// parallel phase results[i] can be regrouped under tags[i].
		/// </summary>
		public PingRound Measure(IList<ServerLocation> locations, bool bypassTunnel, DateTime nowUtc, string mustAnswerHost)
		{
			List<string> tags = new List<string>();
			List<LocationNode> targets = new List<LocationNode>();
			foreach (ServerLocation location in ((IEnumerable<ServerLocation>)(locations ?? new List<ServerLocation>())))
			{
				if (!location.Selectable)
				{
					continue;
				}
				int index = 0;
				foreach (LocationNode node in location.Nodes)
				{
					if (index++ >= NodesPerCountry)
					{
						break;
					}
					tags.Add(location.Code);
					targets.Add(node);
				}
			}
			if (targets.Count == 0)
			{
				return null;
			}
			// A failing or null source list counts as empty, which means direct probes only, or no
			// round at all in bypass mode.
			IList<IPAddress> sources = SafeSources();
			if (bypassTunnel && sources.Count == 0)
			{
				return null;
			}
			CardPaths cards = ((sources.Count == 0) ? null : new CardPaths(sources));
			NodePing[] results = new NodePing[targets.Count];
			int viaCard = 0;
			int viaDirect = 0;
			int reResolved = 0;
			// Each worker writes only its own results slot, so no lock is needed; the shared
			// counters use Interlocked because several workers update them.
			Pool(targets.Count, delegate (int index)
			{
				LocationNode node = targets[index];
				IPAddress address = null;
				try
				{
					// A resolver exception becomes a null address, which MeasureNode reports as a
					// Dns error instead of failing the whole round.
					address = _resolve(node.Host);
				}
				catch (Exception)
				{
					address = null;
				}
				NodePath path;
				NodePing ping = MeasureNode(node, address, cards, bypassTunnel, out path);
				// When the second resolver returns a different IPv4 address, the node is measured
				// again and that result replaces the first one, including its path.
				IPAddress opinion = SecondOpinion(node.Host, address, ping, cards);
				if (opinion != null)
				{
					ping = MeasureNode(node, opinion, cards, bypassTunnel, out path);
					Interlocked.Increment(ref reResolved);
				}
				results[index] = ping;
				if (path == NodePath.Card)
				{
					Interlocked.Increment(ref viaCard);
				}
				else if (path == NodePath.Direct)
				{
					Interlocked.Increment(ref viaDirect);
				}
			});
			// Rebuilds per-location lists in the order locations first appeared, keeping node
			// order inside each; for example tags DE, DE, FR give DE then FR.
			List<string> order = new List<string>();
			Dictionary<string, List<NodePing>> byCountry = new Dictionary<string, List<NodePing>>(StringComparer.Ordinal);
			for (int i = 0; i < targets.Count; i++)
			{
				if (!byCountry.TryGetValue(tags[i], out var bucket))
				{
					bucket = new List<NodePing>();
					byCountry[tags[i]] = bucket;
					order.Add(tags[i]);
				}
				bucket.Add(results[i]);
			}
			List<CountryPing> countries = new List<CountryPing>();
			foreach (string tag in order)
			{
				countries.Add(new CountryPing(tag, byCountry[tag]));
			}
			// In bypass mode the round is rejected if no node answered at all, or if the
			// must-answer host was probed and failed; a must-answer host absent from the targets
			// does not reject it.
			if (bypassTunnel)
			{
				if (!results.Any((NodePing r) => r != null && r.Ms.HasValue))
				{
					return null;
				}
				string must = ServerLocations.NormalizeNodeHost(mustAnswerHost);
				if (must != null && results.Any((NodePing r) => r != null && r.Host == must && !r.Ms.HasValue))
				{
					return null;
				}
			}
			// Card and direct counts are reported only outside bypass mode, while the re-resolve
			// count is always reported.
			return new PingRound(nowUtc, bypassTunnel, countries, bypassTunnel ? null : new int?(viaCard), bypassTunnel ? null : new int?(viaDirect), reResolved);
		}

		/// <summary>
		/// Tries the card sources first and keeps their result unless every card reported no route,
		/// in which case an unbound direct probe is made. In bypass mode the card failure is
		/// returned instead, so no direct probe is ever made there.
		/// </summary>
		private NodePing MeasureNode(LocationNode node, IPAddress address, CardPaths cards, bool bypassTunnel, out NodePath path)
		{
			if (address == null)
			{
				path = NodePath.None;
				return new NodePing(node.Host, null, PingError.Dns);
			}
			if (cards != null)
			{
				bool noRoute;
				NodePing via = ViaCards(node, address, cards, out noRoute);
				if (!noRoute || bypassTunnel)
				{
					path = NodePath.Card;
					return via;
				}
			}
			PingError? failure;
			int? ms = OnPath(address, node.Port, null, out failure);
			path = NodePath.Direct;
			return new NodePing(node.Host, ms, failure);
		}

		/// <summary>
		/// Asks the optional second resolver only for a node that failed with Timeout, Unreach or
		/// Dns; a failure without an error code counts as Other and is not re-asked. Resolver
		/// exceptions, non-IPv4 answers and an answer equal to the measured address all yield null,
		/// meaning keep the first result.
		/// </summary>
		private IPAddress SecondOpinion(string host, IPAddress measured, NodePing ping, CardPaths cards)
		{
			if (_bypassResolve == null || ping.Ms.HasValue)
			{
				return null;
			}
			if (ping.Error.GetValueOrDefault(PingError.Other) != PingError.Timeout && ping.Error.GetValueOrDefault(PingError.Other) != PingError.Unreach && ping.Error.GetValueOrDefault(PingError.Other) != PingError.Dns)
			{
				return null;
			}
			IPAddress asked;
			try
			{
				asked = _bypassResolve(host, OpinionSourcesOf(cards));
			}
			catch (Exception)
			{
				return null;
			}
			if (asked == null || asked.AddressFamily != AddressFamily.InterNetwork)
			{
				return null;
			}
			if (measured != null && asked.Equals(measured))
			{
				return null;
			}
			return asked;
		}

		/// <summary>
		/// Picks up to OpinionSources card addresses in Next order, so the proven card comes first.
		/// No cards gives an empty list.
		/// </summary>
		private static IList<IPAddress> OpinionSourcesOf(CardPaths cards)
		{
			List<IPAddress> owners = new List<IPAddress>();
			if (cards == null)
			{
				return owners;
			}
			HashSet<int> tried = new HashSet<int>();
			for (int index = cards.Next(tried); index >= 0 && owners.Count < OpinionSources; index = cards.Next(tried))
			{
				tried.Add(index);
				owners.Add(cards.Sources[index]);
			}
			return owners;
		}

		private IList<IPAddress> SafeSources()
		{
			try
			{
				return _sources() ?? new List<IPAddress>();
			}
			catch (Exception)
			{
				return new List<IPAddress>();
			}
		}

		/// <summary>
		/// Runs task for indices 0 to count-1 on background threads that pull indices from a shared
		/// Interlocked counter, so each index runs exactly once whatever the thread count; count 5
		/// with Parallel 8 starts 5 threads. A task exception does not stop other indices. Only the
		/// first exception is kept, and it is rethrown inside an AggregateException after every
		/// thread has joined.
		/// </summary>
		private void Pool(int count, Action<int> task)
		{
			if (count <= 0)
			{
				return;
			}
			int parallel = Math.Min(count, Math.Max(1, Parallel));
			int next = -1;
			Exception failure = null;
			List<Thread> threads = new List<Thread>(parallel);
			for (int worker = 0; worker < parallel; worker++)
			{
				Thread thread = new Thread((ThreadStart)delegate
				{
					int index;
					while ((index = Interlocked.Increment(ref next)) < count)
					{
						try
						{
							task(index);
						}
						catch (Exception ex)
						{
							Interlocked.CompareExchange(ref failure, ex, null);
						}
					}
				}, WorkerStackBytes)
				{
					IsBackground = true,
					Name = "loc-ping"
				};
				threads.Add(thread);
				thread.Start();
			}
			foreach (Thread thread2 in threads)
			{
				thread2.Join();
			}
			if (failure != null)
			{
				throw new AggregateException(new Exception[1] { failure });
			}
		}

		/// <summary>
		/// Probes the address through each card in Next order and returns on the first success,
		/// marking that card proven for all later nodes. Refused or Reset, or any non-Intercepted
		/// failure on the proven card, is taken as the node's own answer and stops the search.
		/// Otherwise the heaviest failure is kept, and noRoute ends true only when every card gave
		/// Unreach or Other. With no card proven, Unreach then Timeout returns Timeout with noRoute
		/// false; an empty source list returns Unreach with noRoute true.
		/// </summary>
		private NodePing ViaCards(LocationNode node, IPAddress address, CardPaths cards, out bool noRoute)
		{
			PingError? bestFailure = null;
			bool admitted = false;
			HashSet<int> tried = new HashSet<int>();
			for (int index = cards.Next(tried); index >= 0; index = cards.Next(tried))
			{
				tried.Add(index);
				PingError? firstFailure;
				int? ms = OnPath(address, node.Port, cards.Sources[index], out firstFailure);
				if (ms.HasValue)
				{
					cards.Prove(index);
					noRoute = false;
					return new NodePing(node.Host, ms, null);
				}
				PingError failure = firstFailure.GetValueOrDefault(PingError.Other);
				if (((failure == PingError.Refused || failure == PingError.Reset) || cards.Proven == index) && failure != PingError.Intercepted)
				{
					noRoute = false;
					return new NodePing(node.Host, null, failure);
				}
				if (failure != PingError.Unreach && failure != PingError.Other)
				{
					admitted = true;
				}
				if (Weight(failure) > Weight(bestFailure))
				{
					bestFailure = failure;
				}
			}
			noRoute = !admitted;
			return new NodePing(node.Host, null, bestFailure ?? PingError.Unreach);
		}

		/// <summary>
		/// Ranks failures for ViaCards: Timeout 3, Intercepted 2, any other error 1 and no error 0.
		/// A later failure replaces the kept one only when strictly heavier.
		/// </summary>
		private static int Weight(PingError? e)
		{
			if (!e.HasValue)
			{
				return 0;
			}
			switch (e.Value)
			{
			case PingError.Timeout:
				return 3;
			case PingError.Intercepted:
				return 2;
			default:
				return 1;
			}
		}

		/// <summary>
		/// Makes up to Attempts connects and returns the fastest success, e.g. 15 ms then 12 ms
		/// gives 12. Any success below FloorMs aborts with Intercepted, even after an earlier good
		/// try. A timeout ends the retries, and with a bound source Unreach and Other end them too.
		/// When no try succeeded, the error is the last failure seen.
		/// </summary>
		private int? OnPath(IPAddress address, int port, IPAddress source, out PingError? error)
		{
			int? best = null;
			PingError? lastFailure = null;
			for (int attempt = 0; attempt < Math.Max(1, Attempts); attempt++)
			{
				PingError? failure;
				int? ms = Try(address, port, source, out failure);
				if (ms.HasValue)
				{
					if (ms.Value < FloorMs)
					{
						error = PingError.Intercepted;
						return null;
					}
					if (!best.HasValue || ms.Value < best.Value)
					{
						best = ms;
					}
					continue;
				}
				lastFailure = failure;
				if (failure == PingError.Timeout || (source != null && (failure == PingError.Unreach || failure == PingError.Other)))
				{
					break;
				}
			}
			if (best.HasValue)
			{
				error = null;
				return best;
			}
			error = lastFailure ?? PingError.Other;
			return null;
		}

		/// <summary>
		/// Wraps the connect timer. A negative reading is clamped to 0, which OnPath then rejects
		/// as Intercepted because it is under FloorMs. Any exception is turned into an error code
		/// by PingErrors.Classify.
		/// </summary>
		private int? Try(IPAddress address, int port, IPAddress source, out PingError? error)
		{
			try
			{
				int connect = _connect(address, port, source, TimeoutMs);
				error = null;
				return (connect < 0) ? 0 : connect;
			}
			catch (Exception ex)
			{
				error = PingErrors.Classify(ex);
				return null;
			}
		}

		/// <summary>
		/// Binding to the source with port 0 lets the system pick an ephemeral port while the
		/// connect leaves from that local address. Only the connect is timed. A connect not
		/// finished within timeoutMs throws TimeoutException, and a failed one throws from
		/// EndConnect. Elapsed time is rounded half away from zero, so 2.5 ms gives 3.
		/// </summary>
		public static int TcpConnectMs(IPAddress target, int port, IPAddress source, int timeoutMs)
		{
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.NoDelay = true;
				if (source != null)
				{
					socket.Bind(new IPEndPoint(source, 0));
				}
				Stopwatch watch = Stopwatch.StartNew();
				IAsyncResult attempt = socket.BeginConnect(new IPEndPoint(target, port), null, null);
				if (!attempt.AsyncWaitHandle.WaitOne(timeoutMs))
				{
					throw new TimeoutException("connect timeout");
				}
				socket.EndConnect(attempt);
				return (int)Math.Round(watch.Elapsed.TotalMilliseconds, MidpointRounding.AwayFromZero);
			}
		}

		/// <summary>
		/// An IPv4 literal is returned as is, and an IPv6 literal gives null because the probe
		/// socket is IPv4 only. System DNS gets 3000 ms; the first IPv4 answer wins, and a timeout
		/// or an answer with no IPv4 address gives null.
		/// </summary>
		public static IPAddress ResolveNode(string host)
		{
			if (string.IsNullOrEmpty(host))
			{
				return null;
			}
			if (IPAddress.TryParse(host, out var literal))
			{
				return (literal.AddressFamily == AddressFamily.InterNetwork) ? literal : null;
			}
			IAsyncResult dns = Dns.BeginGetHostAddresses(host, null, null);
			if (!dns.AsyncWaitHandle.WaitOne(3000))
			{
				return null;
			}
			IPAddress[] answers = Dns.EndGetHostAddresses(dns);
			foreach (IPAddress answer in answers)
			{
				if (answer.AddressFamily == AddressFamily.InterNetwork)
				{
					return answer;
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Shared by all probe workers of one Measure call: the first card to carry a successful
	/// connect becomes proven, and from then on every Next call offers it before any other untried
	/// card.
	/// </summary>
	internal sealed class CardPaths
	{
		/// <summary>
		/// -1 means no card is proven yet; Prove writes only over -1, so the first success wins and
		/// is never replaced.
		/// </summary>
		private int _proven = -1;

		public IList<IPAddress> Sources
		{
			get;
			private set;
		}

		public int Proven => Volatile.Read(ref _proven);

		public CardPaths(IList<IPAddress> sources)
		{
			Sources = sources ?? new List<IPAddress>();
		}

		public void Prove(int index)
		{
			Interlocked.CompareExchange(ref _proven, index, -1);
		}

		/// <summary>
		/// Returns the proven index if it is not in tried, else the lowest untried index, else -1.
		/// Callers must add each returned index to tried, or this keeps returning it. With 3
		/// sources and card 2 proven, the sequence is 2, 0, 1, then -1.
		/// </summary>
		public int Next(HashSet<int> tried)
		{
			int proven = Proven;
			if (proven >= 0 && !tried.Contains(proven))
			{
				return proven;
			}
			for (int i = 0; i < Sources.Count; i++)
			{
				if (!tried.Contains(i))
				{
					return i;
				}
			}
			return -1;
		}
	}

	/// <summary>
	/// Endpoint of a JSON DNS-over-HTTPS service: Address is dialled directly, TlsHost serves as
	/// both the TLS server name and the Host header, and Path is the query path.
	/// </summary>
	public sealed class DohProvider
	{
		public int Port { get; private set; }

		public string Name { get; private set; }

		public IPAddress Address { get; private set; }

		public string TlsHost { get; private set; }

		public string Path { get; private set; }

		public DohProvider(string name, IPAddress address, string tlsHost, string path, int port = 443)
		{
			Name = name;
			Address = address;
			TlsHost = tlsHost;
			Path = path;
			Port = port;
		}
	}

	public static class DohResolver
	{
		public const int RequestTimeoutMs = 2000;

		/// <summary>
		/// Cap on fetch calls in one Ask, counted across all sources and providers.
		/// </summary>
		public const int MaxRequests = 4;

		/// <summary>
		/// At most this many distinct IPv4 source addresses are used per Ask.
		/// </summary>
		public const int MaxSources = 2;

		/// <summary>
		/// Longest host name accepted after trimming and removing trailing dots.
		/// </summary>
		public const int MaxNameLength = 253;

		/// <summary>
		/// Cap on the raw response buffer and on any declared or decoded body length.
		/// </summary>
		public const int MaxResponseBytes = 65536;

		public static readonly IList<DohProvider> Providers;

		private static readonly byte[] Crlf;

		private static readonly byte[] HeaderEnd;

		/// <summary>
		/// Live entry point: runs Ask with real TLS fetches and turns any exception into null, so
		/// callers see only an address or null.
		/// </summary>
		public static IPAddress Resolve(string host, IList<IPAddress> sources)
		{
			try
			{
				return Ask(host, sources, FetchLive);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static string FetchLive(DohProvider provider, IPAddress source, string name)
		{
			return Fetch(provider, source, name, RequestTimeoutMs);
		}

		/// <summary>
		/// An IPv4 literal returns at once without a request. Otherwise sources are deduplicated
		/// and capped at MaxSources; when none qualify, one null source stands for an unbound
		/// socket. Each source is tried against every provider in list order, and the first
		/// parseable A record wins. With 2 sources and 2 providers that is exactly MaxRequests, 4
		/// requests.
		/// </summary>
		public static IPAddress Ask(string host, IList<IPAddress> sources, DohFetch fetch)
		{
			IPAddress literal = ParseIpv4(host?.Trim());
			if (literal != null)
			{
				return literal;
			}
			string name = NormalizeName(host);
			if (name == null || fetch == null)
			{
				return null;
			}
			List<IPAddress> owners = new List<IPAddress>();
			if (sources != null)
			{
				foreach (IPAddress source in sources)
				{
					if (owners.Count >= MaxSources)
					{
						break;
					}
					if (source != null && source.AddressFamily == AddressFamily.InterNetwork && !owners.Contains(source))
					{
						owners.Add(source);
					}
				}
			}
			if (owners.Count == 0)
			{
				owners.Add(null);
			}
			int requests = 0;
			foreach (IPAddress source in owners)
			{
				foreach (DohProvider provider in Providers)
				{
					if (requests++ >= MaxRequests)
					{
						return null;
					}
					string body;
					// A fetch exception counts the same as an empty answer and moves on to the
					// next provider.
					try
					{
						body = fetch(provider, source, name);
					}
					catch (Exception)
					{
						body = null;
					}
					IPAddress answer = ParseAnswer(body);
					if (answer != null)
					{
						return answer;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Trims, drops trailing dots and lower-cases, so " Example.COM. " becomes "example.com".
		/// Any character other than a-z, 0-9, dot or hyphen gives null, as does an empty result or
		/// one over 253 characters.
		/// </summary>
		public static string NormalizeName(string host)
		{
			if (host == null)
			{
				return null;
			}
			string name = host.Trim().TrimEnd('.').ToLowerInvariant();
			if (name.Length == 0 || name.Length > MaxNameLength)
			{
				return null;
			}
			foreach (char c in name)
			{
				if (c < 'a' || c > 'z')
				{
					if (c < '0' || c > '9')
					{
						if (c != '.' && c != '-')
						{
							return null;
						}
					}
				}
			}
			return name;
		}

		/// <summary>
		/// Strict dotted-quad parser: exactly four parts of 1 to 3 decimal digits, with no leading
		/// zero and no part above 255. A part such as "010" or "256" is rejected, as is text with
		/// three parts.
		/// </summary>
		public static IPAddress ParseIpv4(string text)
		{
			if (string.IsNullOrEmpty(text))
			{
				return null;
			}
			string[] parts = text.Split('.');
			if (parts.Length != 4)
			{
				return null;
			}
			byte[] octets = new byte[4];
			for (int i = 0; i < 4; i++)
			{
				string part = parts[i];
				if (part.Length < 1 || part.Length > 3 || (part.Length > 1 && part[0] == '0'))
				{
					return null;
				}
				int value = 0;
				foreach (char c in part)
				{
					if (c < '0' || c > '9')
					{
						return null;
					}
					value = value * 10 + (c - 48);
				}
				if (value > 255)
				{
					return null;
				}
				octets[i] = (byte)value;
			}
			return new IPAddress(octets);
		}

		/// <summary>
		/// Builds a one-shot HTTP/1.1 GET asking for A records as JSON; Connection: close lets the
		/// body end at stream close when no length is sent. The name is inserted unescaped, and Ask
		/// passes only names NormalizeName accepted.
		/// </summary>
		public static string RequestText(DohProvider provider, string name)
		{
			return "GET " + provider.Path + "?name=" + name + "&type=A HTTP/1.1\r\nHost: " + provider.TlsHost + "\r\nAccept: application/dns-json\r\nConnection: close\r\n\r\n";
		}

		/// <summary>
		/// Requires Status 0 and returns the data of the first Answer record whose type is 1 and
		/// whose data is a strict IPv4 literal. Malformed JSON or any other shape yields null.
		/// </summary>
		public static IPAddress ParseAnswer(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return null;
			}
			try
			{
				Dictionary<string, object> root = Json.Parse(json) as Dictionary<string, object>;
				if (!NumberIs(root, "Status", 0))
				{
					return null;
				}
				List<object> answers = (root.TryGetValue("Answer", out var raw) ? (raw as List<object>) : null);
				if (answers == null)
				{
					return null;
				}
				foreach (object entry in answers)
				{
					Dictionary<string, object> record = entry as Dictionary<string, object>;
					if (NumberIs(record, "type", 1))
					{
						IPAddress address = ParseIpv4(Json.GetString(record, "data"));
						if (address != null)
						{
							return address;
						}
					}
				}
				return null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// True only when the key holds a boxed double equal to expected; an integer or string
		/// holding the same number does not match.
		/// </summary>
		private static bool NumberIs(Dictionary<string, object> obj, string key, int expected)
		{
			return obj != null && obj.TryGetValue(key, out var value) && value is double && (double)value == (double)expected;
		}

		/// <summary>
		/// Decides whether the bytes so far form a complete response. false means read more. true
		/// means stop, with body holding the decoded text or left null when the response is
		/// unusable: no buffer, non-200 status, bad or oversized Content-Length, or malformed
		/// chunks. ended marks the peer's close and turns an incomplete response into a final null
		/// instead of a wait.
		/// </summary>
		public static bool TryHttpBody(byte[] raw, int length, bool ended, out string body)
		{
			body = null;
			if (raw == null)
			{
				return true;
			}
			if (length > raw.Length)
			{
				length = raw.Length;
			}
			int split = IndexOf(raw, 0, length, HeaderEnd);
			if (split < 0)
			{
				return ended;
			}
			string[] head = Encoding.ASCII.GetString(raw, 0, split).Split(new string[1] { "\r\n" }, StringSplitOptions.None);
			string[] status = head[0].Split(' ');
			// Only a status line starting with HTTP/1. and code 200 is accepted.
			if (status.Length < 2 || !status[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || status[1] != "200")
			{
				return true;
			}
			bool chunked = false;
			int? declared = null;
			for (int i = 1; i < head.Length; i++)
			{
				int colon = head[i].IndexOf(':');
				if (colon <= 0)
				{
					continue;
				}
				string name = head[i].Substring(0, colon).Trim();
				string value = head[i].Substring(colon + 1).Trim();
				if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
				{
					if (value.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						chunked = true;
					}
				}
				else if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
				{
					if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var size) || size > MaxResponseBytes)
					{
						return true;
					}
					declared = size;
				}
			}
			int start = split + HeaderEnd.Length;
			byte[] payload;
			// Chunked encoding takes precedence over Content-Length when both headers appear.
			if (chunked)
			{
				if (!TryUnchunk(raw, start, length, out payload))
				{
					return ended;
				}
				if (payload == null)
				{
					return true;
				}
			}
			else if (declared.HasValue)
			{
				if (length - start < declared.Value)
				{
					return ended;
				}
				payload = new byte[declared.Value];
				Buffer.BlockCopy(raw, start, payload, 0, payload.Length);
			}
			else
			{
				// Without either header the body runs until the connection closes, so nothing is
				// returned before ended.
				if (!ended)
				{
					return false;
				}
				payload = new byte[length - start];
				Buffer.BlockCopy(raw, start, payload, 0, payload.Length);
			}
			body = Encoding.UTF8.GetString(payload);
			return true;
		}

		/// <summary>
		/// Uses the same convention: false means incomplete so far; true with a null body means
		/// malformed or over MaxResponseBytes; true with a body means the zero-size chunk was
		/// reached. Size lines are hex of at most 8 characters, and anything after a semicolon is
		/// dropped. Trailers after the last chunk are not read.
		/// </summary>
		public static bool TryUnchunk(byte[] data, int start, int end, out byte[] body)
		{
			body = null;
			if (data == null || start < 0 || end > data.Length || start > end)
			{
				return true;
			}
			MemoryStream output = new MemoryStream();
			int cursor = start;
			while (true)
			{
				int eol = IndexOf(data, cursor, end, Crlf);
				if (eol < 0)
				{
					return false;
				}
				string sizeLine = Encoding.ASCII.GetString(data, cursor, eol - cursor);
				int extension = sizeLine.IndexOf(';');
				if (extension >= 0)
				{
					sizeLine = sizeLine.Substring(0, extension);
				}
				sizeLine = sizeLine.Trim();
				if (sizeLine.Length == 0 || sizeLine.Length > 8 || !int.TryParse(sizeLine, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var size) || size < 0 || size > MaxResponseBytes)
				{
					return true;
				}
				cursor = eol + Crlf.Length;
				if (size == 0)
				{
					body = output.ToArray();
					return true;
				}
				if (end - cursor < size + Crlf.Length)
				{
					return false;
				}
				// The chunk data must be followed immediately by a line terminator, or the framing
				// is rejected.
				if (data[cursor + size] != 13 || data[cursor + size + 1] != 10)
				{
					return true;
				}
				output.Write(data, cursor, size);
				if (output.Length > MaxResponseBytes)
				{
					return true;
				}
				cursor += size + Crlf.Length;
			}
		}

		/// <summary>
		/// Linear search for pattern within data from index from up to end; returns the first start
		/// index or -1.
		/// </summary>
		private static int IndexOf(byte[] data, int from, int end, byte[] pattern)
		{
			for (int i = from; i + pattern.Length <= end; i++)
			{
				bool same = true;
				for (int j = 0; j < pattern.Length; j++)
				{
					if (data[i + j] != pattern[j])
					{
						same = false;
						break;
					}
				}
				if (same)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// One deadline, started on the first line, covers connect, TLS handshake, write and every
		/// read, and each wait gets only the time Left. With 2000 ms and a handshake done at 1500
		/// ms, the reads share the last 500 ms. TLS 1.2 is the only protocol offered.
		/// </summary>
		public static string Fetch(DohProvider provider, IPAddress source, string name, int timeoutMs)
		{
			Stopwatch watch = Stopwatch.StartNew();
			using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.NoDelay = true;
				if (source != null)
				{
					socket.Bind(new IPEndPoint(source, 0));
				}
				IAsyncResult connect = socket.BeginConnect(new IPEndPoint(provider.Address, provider.Port), null, null);
				if (!connect.AsyncWaitHandle.WaitOne(Left(watch, timeoutMs)))
				{
					throw new TimeoutException("doh connect timeout");
				}
				socket.EndConnect(connect);
				// The NetworkStream does not own the socket; the outer using closes it after the
				// streams are disposed.
				using (NetworkStream wire = new NetworkStream(socket, false))
				{
					using (SslStream tls = new SslStream(wire, false))
					{
						IAsyncResult handshake = tls.BeginAuthenticateAsClient(provider.TlsHost, null, SslProtocols.Tls12, false, null, null);
						if (!handshake.AsyncWaitHandle.WaitOne(Left(watch, timeoutMs)))
						{
							throw new TimeoutException("doh tls timeout");
						}
						tls.EndAuthenticateAsClient(handshake);
						byte[] request = Encoding.ASCII.GetBytes(RequestText(provider, name));
						// WriteTimeout on the underlying stream bounds the blocking TLS write by
						// the time remaining.
						wire.WriteTimeout = Left(watch, timeoutMs);
						tls.Write(request, 0, request.Length);
						tls.Flush();
						byte[] chunk = new byte[4096];
						MemoryStream received = new MemoryStream();
						while (true)
						{
							// If a read does not complete in the remaining time, the loop ends and
							// a read timeout is thrown.
							IAsyncResult read = tls.BeginRead(chunk, 0, chunk.Length, null, null);
							if (!read.AsyncWaitHandle.WaitOne(Left(watch, timeoutMs)))
							{
								break;
							}
							int n = tls.EndRead(read);
							if (n > 0)
							{
								received.Write(chunk, 0, n);
								if (received.Length > MaxResponseBytes)
								{
									return null;
								}
							}
							// GetBuffer exposes the backing array, which can be longer than the
							// data, so the real length is passed with it; a zero-byte read marks
							// the peer's close.
							if (TryHttpBody(received.GetBuffer(), (int)received.Length, n <= 0, out var body))
							{
								return body;
							}
							if (n <= 0)
							{
								return null;
							}
						}
						throw new TimeoutException("doh read timeout");
					}
				}
			}
		}

		/// <summary>
		/// Remaining milliseconds before the shared deadline. Throws once the deadline has passed,
		/// so a zero or negative wait never reaches WaitOne.
		/// </summary>
		private static int Left(Stopwatch watch, int timeoutMs)
		{
			long left = (long)timeoutMs - watch.ElapsedMilliseconds;
			if (left <= 0)
			{
				throw new TimeoutException("doh deadline");
			}
			return (int)left;
		}

		/// <summary>
		/// Providers are fixed here and tried by Ask in this order; the list is read-only.
		/// </summary>
		static DohResolver()
		{
			List<DohProvider> providers = new List<DohProvider>();
			providers.Add(new DohProvider("cloudflare", new IPAddress(new byte[4] { 1, 1, 1, 1 }), "cloudflare-dns.com", "/dns-query"));
			providers.Add(new DohProvider("google", new IPAddress(new byte[4] { 8, 8, 8, 8 }), "dns.google", "/resolve"));
			Providers = providers.AsReadOnly();
			Crlf = new byte[2] { 13, 10 };
			HeaderEnd = new byte[4] { 13, 10, 13, 10 };
		}
	}

	/// <summary>
	/// Resolution failure carrying the host, the system resolver's error text and whether a second
	/// resolver was also asked; a null host or error is stored as an empty string.
	/// </summary>
	public sealed class NodeAddressException : NetworkRoutesException
	{
		public string Host { get; private set; }

		public string SystemError { get; private set; }

		public bool SecondOpinionAsked { get; private set; }

		public NodeAddressException(string host, string systemError, bool secondOpinionAsked)
			: base(Compose(host, systemError, secondOpinionAsked))
		{
			Host = (host ?? string.Empty);
			SystemError = (systemError ?? string.Empty);
			SecondOpinionAsked = secondOpinionAsked;
		}

		/// <summary>
		/// Composes the message from the host, then the system error or a fixed fallback when it is
		/// empty, adding an extra clause only when a second opinion was asked.
		/// </summary>
		private static string Compose(string host, string systemError, bool secondOpinionAsked)
		{
			return "Не удалось определить адрес сервера " + (host ?? string.Empty) + ": " + ((!string.IsNullOrEmpty(systemError)) ? systemError : "системный DNS не ответил") + (secondOpinionAsked ? "; второе мнение (DNS-over-HTTPS) адреса тоже не дало" : string.Empty);
		}
	}

	/// <summary>
	/// Resolution outcome with only private setters. Ips are copied into a read-only list, so later
	/// changes to the caller's list do not show. Source defaults to "system" when null, and a
	/// negative elapsed time is stored as 0.
	/// </summary>
	public sealed class NodeAddressResult
	{
		public IList<string> Ips { get; private set; }

		public string Source { get; private set; }

		public string SystemNote { get; private set; }

		public int ElapsedMs { get; private set; }

		public NodeAddressResult(IList<string> ips, string source, string systemNote, int elapsedMs)
		{
			Ips = new List<string>(ips ?? new List<string>()).AsReadOnly();
			Source = (source ?? "system");
			SystemNote = systemNote;
			ElapsedMs = ((elapsedMs >= 0) ? elapsedMs : 0);
		}
	}

}
