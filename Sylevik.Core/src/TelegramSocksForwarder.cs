/*
 * Runs a loopback SOCKS5 server and relays each client's CONNECT either through a local core SOCKS
 * port or straight to the target. The accept loop hands each connection to HandleClientAsync,
 * which reads the no-auth handshake and request, asks the upstream callback for the core port
 * once, connects through the core when that port is positive or directly otherwise, and then pumps
 * bytes both ways. The listener, port, open-socket set and the per-client route map are shared
 * under _sync; Stop empties them and closes every tracked socket, and CloseStaleSessions closes
 * clients whose recorded upstream port no longer matches the callback. Dispose makes every later
 * Start fail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Sylevik.Core
{
    /// <summary>Accepts loopback SOCKS5 client sessions and tunnels them through the core upstream or directly to the target.</summary>
    public sealed class TelegramSocksForwarder : IDisposable
    {
        /// <summary>
        /// Candidate ports run from 21080 to 21089.
        /// </summary>
        public const int BasePort = 21080;
        public const int PortCount = 10;
        /// <summary>
        /// Cap on concurrent sessions; the next connection above it is closed without any reply.
        /// </summary>
        public const int MaxSessions = 256;
        public const int ConnectTimeoutMs = 15000;
        public const int HandshakeTimeoutMs = 15000;
        private const int BufferSize = 16384;

        /// <summary>
        /// Reply codes use the SOCKS5 reply field values.
        /// </summary>
        public const byte ReplySucceeded = 0x00;
        public const byte ReplyGeneralFailure = 0x01;
        public const byte ReplyNetworkUnreachable = 0x03;
        public const byte ReplyHostUnreachable = 0x04;
        public const byte ReplyConnectionRefused = 0x05;
        public const byte ReplyCommandNotSupported = 0x07;
        public const byte ReplyAddressTypeNotSupported = 0x08;

        private const byte SocksVersion = 0x05;
        private const byte CommandConnect = 0x01;
        private const byte AtypIpv4 = 0x01;
        private const byte AtypDomain = 0x03;
        private const byte AtypIpv6 = 0x04;
        /// <summary>
        /// Server answer to a greeting that offers no usable method; only no-authentication (0x00)
        /// is supported.
        /// </summary>
        private const byte NoAcceptableMethods = 0xFF;

        /// <summary>
        /// Called per session and by CloseStaleSessions; a positive result means chain through the
        /// core on loopback, 0 means connect directly.
        /// </summary>
        private readonly Func<int> _upstreamSocksPort;
        private readonly object _sync = new object();
        /// <summary>
        /// Every client and upstream socket of live sessions, so Stop can close them all.
        /// </summary>
        private readonly HashSet<Socket> _sockets = new HashSet<Socket>();
        /// <summary>
        /// Client socket to the upstream port that was in effect when its session was routed;
        /// CloseStaleSessions compares these against the current port.
        /// </summary>
        private readonly Dictionary<Socket, int> _routes = new Dictionary<Socket, int>();
        private TcpListener _listener;
        private int _port;
        /// <summary>
        /// Live session count, changed only through Interlocked.
        /// </summary>
        private int _sessions;
        private bool _disposed;
        /// <summary>
        /// Set once by NoteFirstRequest and never reset, so FirstRequest fires at most once per
        /// forwarder even across Stop and Start.
        /// </summary>
        private int _requestSeen;

        /// <summary>Receives forwarder diagnostic lines. Exceptions from it are ignored.</summary>
        public Action<string> Log;

        /// <summary>Fires once, after the first request has been read. Exceptions from it are ignored.</summary>
        public Action<int> FirstRequest;

        public TelegramSocksForwarder(Func<int> upstreamSocksPort)
        {
            if (upstreamSocksPort == null) throw new ArgumentNullException("upstreamSocksPort");
            _upstreamSocksPort = upstreamSocksPort;
        }

        public int Port
        {
            // 0 while not listening, because Stop resets it.
            get { lock (_sync) { return _port; } }
        }

        public bool IsListening
        {
            get { lock (_sync) { return _listener != null; } }
        }

        public int ActiveSessions
        {
            get { return Thread.VolatileRead(ref _sessions); }
        }

        public static IList<int> CandidatePorts()
        {
            List<int> ports = new List<int>(PortCount);
            // Lists the candidates in ascending order, the order Start tries them.
            for (int i = 0; i < PortCount; i++) ports.Add(BasePort + i);
            return ports;
        }

        public bool Start()
        {
            return Start(null);
        }

        /// <summary>
        /// Already listening counts as success even on a different port; otherwise the first
        /// candidate that binds wins, and when all ten are taken it logs and returns false.
        /// </summary>
        public bool Start(string source)
        {
            lock (_sync)
            {
                if (_disposed) return false;
                if (_listener != null) return true;
                foreach (int port in CandidatePorts())
                {
                    TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                    try { listener.Start(); }
                    catch (SocketException) { continue; }
                    AdoptLocked(listener, port, source);
                    return true;
                }
                Write("tg_proxy_listen_fail ports=" + PortCount.ToString(CultureInfo.InvariantCulture) + SourceSuffix(source));
                return false;
            }
        }

        /// <summary>Binds exactly one remembered port for the own @proxy, never scans or touches foreign listeners.</summary>
        public TelegramListenResult StartOn(int port, string source)
        {
            // Out-of-range ports fail before taking the lock.
            if (port <= 0 || port > ushort.MaxValue) return TelegramListenResult.Failed;
            lock (_sync)
            {
                if (_disposed) return TelegramListenResult.Disposed;
                // An existing listener is reported as Listening even if it is on another port.
                if (_listener != null) return TelegramListenResult.Listening;
                TcpListener listener = new TcpListener(IPAddress.Loopback, port);
                try { listener.Start(); }
                catch (SocketException error)
                {
                    Write("tg_proxy_listen_fail port=" + port.ToString(CultureInfo.InvariantCulture) + SourceSuffix(source) +
                          " error=" + error.SocketErrorCode.ToString());
                    // AddressAlreadyInUse maps to Busy, which TelegramProxyRestore uses to arm a
                    // retry; any other bind error is Failed.
                    return error.SocketErrorCode == SocketError.AddressAlreadyInUse
                        ? TelegramListenResult.Busy
                        : TelegramListenResult.Failed;
                }
                AdoptLocked(listener, port, source);
                return TelegramListenResult.Listening;
            }
        }

        /// <summary>
        /// Must run under _sync; the accept loop is started unawaited and observed so a fault is
        /// never left unobserved.
        /// </summary>
        private void AdoptLocked(TcpListener listener, int port, string source)
        {
            // The log notes "inherit=kept" when DenyInheritance returns false for the listening
            // socket.
            bool inheritable = !ChildHandles.DenyInheritance(listener.Server);
            _listener = listener;
            _port = port;
            Observe(AcceptLoopAsync(listener));
            Write("tg_proxy_listen port=" + port.ToString(CultureInfo.InvariantCulture) + SourceSuffix(source) +
                  (inheritable ? " inherit=kept" : string.Empty));
        }

        private static string SourceSuffix(string source)
        {
            return string.IsNullOrEmpty(source) ? string.Empty : " source=" + source;
        }

        /// <summary>Closes sessions created before upstream identity changed.</summary>
        public int CloseStaleSessions()
        {
            // A callback failure or invalid value counts as direct (0), so sessions routed through
            // the core are then closed too.
            int expected = SafeUpstreamPort();
            List<Socket> stale = new List<Socket>();
            lock (_sync)
            {
                // Only client sockets are in _routes; closing one makes its pump fail, which in
                // turn closes the paired upstream.
                foreach (KeyValuePair<Socket, int> route in _routes)
                    if (route.Value != expected) stale.Add(route.Key);
                foreach (Socket socket in stale) _routes.Remove(socket);
            }
            // Sockets are closed outside the lock. Example: sessions routed to core port 10808
            // while the callback now returns 0 are closed and logged with upstream=direct.
            foreach (Socket socket in stale) CloseSocket(socket);
            if (stale.Count > 0)
                Write("tg_proxy_reroute closed=" + stale.Count.ToString(CultureInfo.InvariantCulture) +
                      " upstream=" + (expected > 0 ? "core" : "direct"));
            return stale.Count;
        }

        public void Stop()
        {
            TcpListener listener;
            Socket[] active;
            int sessions;
            lock (_sync)
            {
                listener = _listener;
                _listener = null;
                _port = 0;
                active = new Socket[_sockets.Count];
                _sockets.CopyTo(active);
                _sockets.Clear();
                _routes.Clear();
                sessions = _sessions;
            }
            if (listener != null)
            {
                try { listener.Stop(); }
                catch (SocketException) { }
                Write("tg_proxy_stop sessions=" + sessions.ToString(CultureInfo.InvariantCulture));
            }
            // Closing the tracked sockets ends running pumps; their finally blocks then unregister
            // against the already-empty sets.
            foreach (Socket socket in active) CloseSocket(socket);
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // Set before Stop so a concurrent Start or StartOn cannot bind a new listener
                // afterwards.
                _disposed = true;
            }
            Stop();
        }

        private async Task AcceptLoopAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener ends the loop through ObjectDisposedException or
                // InvalidOperationException.
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (InvalidOperationException) { break; }
                catch (SocketException)
                {
                    lock (_sync)
                    {
                        // A socket error only ends the loop if this listener has been replaced or
                        // stopped; for the current listener the accept is retried.
                        if (!ReferenceEquals(_listener, listener)) break;
                    }
                    continue;
                }
                NonInheritable(client);
                Observe(HandleClientAsync(client));
            }
        }

        private async Task HandleClientAsync(TcpClient client)
        {
            // Increment then check, so with 256 sessions live the 257th is rejected and the count
            // is restored at once.
            if (Interlocked.Increment(ref _sessions) > MaxSessions)
            {
                Interlocked.Decrement(ref _sessions);
                CloseClient(client);
                return;
            }
            TcpClient upstream = null;
            // Registration fails after Stop; the session then ends at once and the finally block
            // still closes the client and decrements.
            bool registered = Register(client.Client);
            try
            {
                if (!registered) return;
                client.NoDelay = true;
                NetworkStream stream = client.GetStream();
                SocksRequest request = await ReadRequestAsync(client, stream).ConfigureAwait(false);
                if (request == null) return;
                // Only a fully parsed request counts, so a failed handshake never fires
                // FirstRequest.
                NoteFirstRequest();
                // The upstream port is read once per session, so the route recorded below matches
                // the path actually taken.
                int upstreamPort = SafeUpstreamPort();
                // The route is recorded before connecting, so CloseStaleSessions can cut even a
                // session that is still connecting.
                if (!Route(client.Client, upstreamPort)) return;
                upstream = upstreamPort > 0
                    ? await ConnectThroughCoreAsync(upstreamPort, request, client, stream).ConfigureAwait(false)
                    : await ConnectDirectAsync(request, client, stream).ConfigureAwait(false);
                if (upstream == null) return;
                // An upstream that cannot be registered because Stop ran is still closed by the
                // finally block.
                if (!Register(upstream.Client)) return;
                await PumpAsync(client, upstream).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A single bad session must not tear down the host or leak a holder.
            }
            finally
            {
                if (registered) Unregister(client.Client);
                if (upstream != null)
                {
                    Unregister(upstream.Client);
                    CloseClient(upstream);
                }
                CloseClient(client);
                // Runs on every path after a successful admission, so the count always returns to
                // its previous value.
                Interlocked.Decrement(ref _sessions);
            }
        }

        private void NoteFirstRequest()
        {
            // Exchange makes the hook fire only for the first request ever seen; exceptions from
            // the hook are swallowed.
            if (Interlocked.Exchange(ref _requestSeen, 1) != 0) return;
            Action<int> hook = FirstRequest;
            if (hook == null) return;
            try { hook(Port); }
            catch (Exception) { }
        }

        private int SafeUpstreamPort()
        {
            try
            {
                int port = _upstreamSocksPort();
                // Values outside 1 to 65535 and thrown exceptions become 0, meaning direct
                // connection.
                return port > 0 && port <= ushort.MaxValue ? port : 0;
            }
            catch (Exception) { return 0; }
        }

        private sealed class SocksRequest
        {
            public byte Atyp;
            public byte[] Address;
            public int Port;
            /// <summary>
            /// The request bytes from VER through DST.PORT, forwarded unchanged to the core.
            /// </summary>
            public byte[] Raw;

            public string Host
            {
                get
                {
                    // Domain bytes are decoded as ASCII; other types build an address from the 4
                    // or 16 raw bytes.
                    return Atyp == AtypDomain
                        ? Encoding.ASCII.GetString(Address)
                        : new IPAddress(Address).ToString();
                }
            }
        }

        /// <summary>
        /// Reads the greeting (VER, NMETHODS, METHODS) and the request (VER, CMD, RSV, ATYP,
        /// DST.ADDR, DST.PORT). Returns null after any refusal reply or on a wrong version; read
        /// timeouts and early closes throw.
        /// </summary>
        private async Task<SocksRequest> ReadRequestAsync(TcpClient client, NetworkStream stream)
        {
            byte[] head = new byte[2];
            await ReadExactAsync(client, stream, head, 2).ConfigureAwait(false);
            if (head[0] != SocksVersion) return null;
            // NMETHODS may be 0; the empty list then fails the no-auth check below.
            byte[] methods = new byte[head[1]];
            if (methods.Length > 0) await ReadExactAsync(client, stream, methods, methods.Length).ConfigureAwait(false);
            bool offered = false;
            foreach (byte method in methods) if (method == 0) offered = true;
            if (!offered)
            {
                await WriteAsync(stream, new byte[] { SocksVersion, NoAcceptableMethods }).ConfigureAwait(false);
                return null;
            }
            await WriteAsync(stream, new byte[] { SocksVersion, 0x00 }).ConfigureAwait(false);

            byte[] fixedPart = new byte[4];
            await ReadExactAsync(client, stream, fixedPart, 4).ConfigureAwait(false);
            // The reserved byte in fixedPart[2] is not checked.
            if (fixedPart[0] != SocksVersion) return null;
            byte atyp = fixedPart[3];
            int addressLength;
            switch (atyp)
            {
                case AtypIpv4: addressLength = 4; break;
                case AtypIpv6: addressLength = 16; break;
                case AtypDomain:
                    byte[] length = new byte[1];
                    await ReadExactAsync(client, stream, length, 1).ConfigureAwait(false);
                    // A zero-length domain is refused with AddressTypeNotSupported.
                    if (length[0] == 0)
                    {
                        await WriteReplyAsync(stream, ReplyAddressTypeNotSupported).ConfigureAwait(false);
                        return null;
                    }
                    addressLength = length[0];
                    break;
                default:
                    await WriteReplyAsync(stream, ReplyAddressTypeNotSupported).ConfigureAwait(false);
                    return null;
            }
            byte[] address = new byte[addressLength];
            await ReadExactAsync(client, stream, address, addressLength).ConfigureAwait(false);
            byte[] portBytes = new byte[2];
            await ReadExactAsync(client, stream, portBytes, 2).ConfigureAwait(false);
            // The whole request is read before the command is checked, so the reply is written
            // after a complete request.
            if (fixedPart[1] != CommandConnect)
            {
                await WriteReplyAsync(stream, ReplyCommandNotSupported).ConfigureAwait(false);
                return null;
            }
            // Example: domain "a.b" on port 443 gives 05 01 00 03 03 61 2E 62 01 BB, ten bytes,
            // and Port = (0x01 << 8) | 0xBB = 443.
            List<byte> raw = new List<byte>(5 + addressLength + 2);
            raw.AddRange(fixedPart);
            if (fixedPart[3] == AtypDomain) raw.Add((byte)address.Length);
            raw.AddRange(address);
            raw.AddRange(portBytes);
            return new SocksRequest
            {
                Atyp = atyp,
                Address = address,
                Port = (portBytes[0] << 8) | portBytes[1],
                Raw = raw.ToArray(),
            };
        }

        /// <summary>
        /// Connects to the core on IPv4 loopback, offers only no-authentication, forwards the
        /// client's raw request and copies the core's reply back to the client. Returns the
        /// connected upstream only when the core reports success; on every failure the client gets
        /// a reply and null is returned.
        /// </summary>
        private async Task<TcpClient> ConnectThroughCoreAsync(
            int upstreamPort,
            SocksRequest request,
            TcpClient client,
            NetworkStream stream)
        {
            TcpClient upstream = NonInheritable(new TcpClient(AddressFamily.InterNetwork));
            try
            {
                if (!await WaitAsync(upstream.ConnectAsync(IPAddress.Loopback, upstreamPort), ConnectTimeoutMs).ConfigureAwait(false))
                {
                    CloseClient(upstream);
                    await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false);
                    return null;
                }
                upstream.NoDelay = true;
                NetworkStream link = upstream.GetStream();
                // Greeting with one method, 0x00; the core must answer 05 00.
                await WriteAsync(link, new byte[] { SocksVersion, 0x01, 0x00 }).ConfigureAwait(false);
                byte[] greeting = new byte[2];
                await ReadExactAsync(upstream, link, greeting, 2).ConfigureAwait(false);
                if (greeting[0] != SocksVersion || greeting[1] != 0x00)
                {
                    CloseClient(upstream);
                    await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false);
                    return null;
                }
                await WriteAsync(link, request.Raw).ConfigureAwait(false);
                byte[] reply = await ReadReplyAsync(upstream, link).ConfigureAwait(false);
                // The core's reply is passed through verbatim, so the client sees the core's own
                // code and bound address.
                await WriteAsync(stream, reply).ConfigureAwait(false);
                if (reply[1] != ReplySucceeded)
                {
                    CloseClient(upstream);
                    return null;
                }
                return upstream;
            }
            catch (Exception)
            {
                CloseClient(upstream);
                // The reply write may fail on a broken client stream; that error is swallowed
                // because the session is ending anyway.
                try { await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false); }
                catch (Exception) { }
                return null;
            }
        }

        /// <summary>
        /// Reads VER, REP, RSV, ATYP and then the bound address and port; e.g. an IPv4 reply totals
        /// 4 + 4 + 2 = 10 bytes. An unknown ATYP throws, which the caller turns into
        /// GeneralFailure.
        /// </summary>
        private async Task<byte[]> ReadReplyAsync(TcpClient owner, NetworkStream stream)
        {
            byte[] head = new byte[4];
            await ReadExactAsync(owner, stream, head, 4).ConfigureAwait(false);
            byte[] domainLength = null;
            int addressLength;
            switch (head[3])
            {
                case AtypIpv4: addressLength = 4; break;
                case AtypIpv6: addressLength = 16; break;
                case AtypDomain:
                    domainLength = new byte[1];
                    await ReadExactAsync(owner, stream, domainLength, 1).ConfigureAwait(false);
                    addressLength = domainLength[0];
                    break;
                default:
                    throw new InvalidOperationException("socks reply atyp");
            }
            byte[] rest = new byte[addressLength + 2];
            await ReadExactAsync(owner, stream, rest, rest.Length).ConfigureAwait(false);
            List<byte> reply = new List<byte>(head.Length + 1 + rest.Length);
            reply.AddRange(head);
            // The domain length byte is re-inserted so the returned bytes match the wire form.
            if (domainLength != null) reply.AddRange(domainLength);
            reply.AddRange(rest);
            return reply.ToArray();
        }

        private async Task<TcpClient> ConnectDirectAsync(SocksRequest request, TcpClient client, NetworkStream stream)
        {
            TcpClient upstream = null;
            try
            {
                Task connect;
                if (request.Atyp == AtypDomain)
                {
                    // Let .NET resolve hostnames; an A/AAAA literal is kept exact.
                    upstream = NonInheritable(new TcpClient(AddressFamily.InterNetwork));
                    connect = upstream.ConnectAsync(request.Host, request.Port);
                }
                else
                {
                    // IPv4 and IPv6 literals connect with the socket family of the literal itself.
                    IPAddress target = new IPAddress(request.Address);
                    upstream = NonInheritable(new TcpClient(target.AddressFamily));
                    connect = upstream.ConnectAsync(target, request.Port);
                }
                if (!await WaitAsync(connect, ConnectTimeoutMs).ConfigureAwait(false))
                {
                    CloseClient(upstream);
                    // A connect that outlasts ConnectTimeoutMs is reported as HostUnreachable.
                    await WriteReplyAsync(stream, ReplyHostUnreachable).ConfigureAwait(false);
                    return null;
                }
                upstream.NoDelay = true;
                await WriteReplyAsync(stream, ReplySucceeded).ConfigureAwait(false);
                return upstream;
            }
            catch (SocketException error)
            {
                CloseClient(upstream);
                // A write failure in these handlers is not caught here and propagates to
                // HandleClientAsync, which closes the session.
                await WriteReplyAsync(stream, ReplyFor(error.SocketErrorCode)).ConfigureAwait(false);
                return null;
            }
            catch (Exception)
            {
                CloseClient(upstream);
                await WriteReplyAsync(stream, ReplyGeneralFailure).ConfigureAwait(false);
                return null;
            }
        }

        /// <summary>
        /// Example: HostNotFound maps to 0x04 and ConnectionRefused to 0x05; any unlisted error
        /// maps to 0x01.
        /// </summary>
        public static byte ReplyFor(SocketError error)
        {
            switch (error)
            {
                case SocketError.ConnectionRefused: return ReplyConnectionRefused;
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable: return ReplyNetworkUnreachable;
                case SocketError.TimedOut:
                case SocketError.HostUnreachable:
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData: return ReplyHostUnreachable;
                default: return ReplyGeneralFailure;
            }
        }

        private static async Task PumpAsync(TcpClient a, TcpClient b)
        {
            // Both directions run at once; the pump ends only when both copies have finished.
            Task left = CopyAsync(a, b);
            Task right = CopyAsync(b, a);
            await Task.WhenAll(left, right).ConfigureAwait(false);
        }

        private static async Task CopyAsync(TcpClient from, TcpClient to)
        {
            byte[] buffer = new byte[BufferSize];
            try
            {
                NetworkStream source = from.GetStream();
                NetworkStream target = to.GetStream();
                while (true)
                {
                    int read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    // On end of stream the loop stops and only the sending side of the target is
                    // shut down, so the opposite direction keeps flowing.
                    if (read <= 0) break;
                    await target.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                }
                try { to.Client.Shutdown(SocketShutdown.Send); }
                catch (Exception) { }
            }
            catch (Exception)
            {
                // A read or write error closes both clients, which also ends the copy running the
                // other way.
                CloseClient(from);
                CloseClient(to);
            }
        }

        private static Task WriteReplyAsync(NetworkStream stream, byte code)
        {
            return WriteAsync(stream, new byte[]
            {
                SocksVersion, code, 0x00, AtypIpv4, 0, 0, 0, 0, 0, 0,
            });
        }

        private static Task WriteAsync(NetworkStream stream, byte[] bytes)
        {
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Loops until exactly count bytes arrive; each read gets its own HandshakeTimeoutMs, so
        /// the budget restarts after every partial read.
        /// </summary>
        private static async Task ReadExactAsync(TcpClient owner, NetworkStream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                Task<int> read = stream.ReadAsync(buffer, offset, count - offset);
                if (!await WaitAsync(read, HandshakeTimeoutMs).ConfigureAwait(false))
                {
                    // Closing the owner on timeout ends the read still pending on the stream
                    // before the exception is thrown.
                    CloseClient(owner);
                    throw new TimeoutException("socks handshake");
                }
                int received = await read.ConfigureAwait(false);
                // Zero bytes means the peer closed mid-handshake; the private exception ends the
                // session through the general catch.
                if (received <= 0) throw new PeerClosedException();
                offset += received;
            }
        }

        private static async Task<bool> WaitAsync(Task task, int timeoutMs)
        {
            // The delay is not cancelled; on timeout the losing task is observed so its later
            // fault is not left unobserved.
            if (!ReferenceEquals(await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false), task))
            {
                Observe(task);
                return false;
            }
            // Awaiting the finished task rethrows its exception, so a failed connect or read
            // reaches the caller's catch.
            await task.ConfigureAwait(false);
            return true;
        }

        private static TcpClient NonInheritable(TcpClient client)
        {
            // The result of DenyInheritance is ignored here; only the listener logs it.
            if (client != null) ChildHandles.DenyInheritance(client.Client);
            return client;
        }

        private bool Register(Socket socket)
        {
            lock (_sync)
            {
                // Refused once Stop has cleared the listener, so sockets created during shutdown
                // are not tracked after the sets were emptied.
                if (_listener == null) return false;
                _sockets.Add(socket);
                return true;
            }
        }

        private bool Route(Socket client, int upstreamPort)
        {
            lock (_sync)
            {
                // Same guard as Register, so no route is added after Stop cleared the map.
                if (_listener == null) return false;
                _routes[client] = upstreamPort;
                return true;
            }
        }

        private void Unregister(Socket socket)
        {
            lock (_sync)
            {
                _sockets.Remove(socket);
                // Removes from both collections; Remove on an absent key is harmless, which
                // matters when Stop or CloseStaleSessions already removed it.
                _routes.Remove(socket);
            }
        }

        private static void CloseClient(TcpClient client)
        {
            if (client == null) return;
            try { client.Close(); }
            catch (Exception) { }
        }

        private static void CloseSocket(Socket socket)
        {
            try { socket.Close(); }
            catch (Exception) { }
        }

        // Never let an abandoned task turn into an unobserved task exception.
        private static void Observe(Task task)
        {
            // Reading Exception marks a faulted task as observed; the continuation runs only on
            // fault.
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void Write(string line)
        {
            // Copies the delegate once so a concurrent reset cannot null it between check and
            // call.
            Action<string> log = Log;
            if (log == null) return;
            try { log(line); }
            catch (Exception) { }
        }

        private sealed class PeerClosedException : Exception { }
    }
}
