using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Sylevik.Core
{
    // Wire labels for each step of the per-node reach probe.
    public static class ReachSteps
    {
        /// <summary>
        /// Err and any value not listed map to "err". Skipped is written as "-".
        /// </summary>
        public static string Wire(ReachStep step)
        {
            switch (step)
            {
                case ReachStep.Ok:
                    return "ok";
                case ReachStep.Timeout:
                    return "timeout";
                case ReachStep.Refused:
                    return "refused";
                case ReachStep.Unreach:
                    return "unreach";
                case ReachStep.Reset:
                    return "reset";
                case ReachStep.Eof:
                    return "eof";
                case ReachStep.Alert:
                    return "alert";
                case ReachStep.Skipped:
                    return "-";
                case ReachStep.Stub:
                    return "stub";
                case ReachStep.Cached:
                    return "cached";
                default:
                    return "err";
            }
        }
    }

    // One TCP+TLS probe against a single resolved address off one source
    // interface, with per-step latency. Tls is Skipped after a failed Tcp.
    public sealed class TcpTlsOutcome
    {
        public TcpTlsOutcome(ReachStep tcp, int tcpMs, ReachStep tls, int tlsMs)
        {
            Tcp = tcp;
            // Negative latencies are stored as 0.
            TcpMs = tcpMs < 0 ? 0 : tcpMs;
            Tls = tls;
            TlsMs = tlsMs < 0 ? 0 : tlsMs;
        }

        public ReachStep Tcp { get; private set; }

        public int TcpMs { get; private set; }

        public ReachStep Tls { get; private set; }

        public int TlsMs { get; private set; }
    }

    // One node's result with per-step latency. Mark derives the legacy
    // color for the coins and card border.
    public sealed class NodeReachResult
    {
        public NodeReachResult(ReachStep dns, int dnsMs, ReachStep tcp, int tcpMs, ReachStep tls, int tlsMs, int card, int cards)
        {
            Dns = dns;
            DnsMs = dnsMs < 0 ? 0 : dnsMs;
            Tcp = tcp;
            TcpMs = tcpMs < 0 ? 0 : tcpMs;
            Tls = tls;
            TlsMs = tlsMs < 0 ? 0 : tlsMs;
            Card = card < 0 ? 0 : card;
            Cards = cards < 0 ? 0 : cards;
        }

        public ReachStep Dns { get; private set; }

        public int DnsMs { get; private set; }

        public ReachStep Tcp { get; private set; }

        public int TcpMs { get; private set; }

        public ReachStep Tls { get; private set; }

        public int TlsMs { get; private set; }

        // 1-based index of the source that answered; 0 when none did
        public int Card { get; private set; }

        public int Cards { get; private set; }

        // Ok and Cached both carry a usable endpoint — their TCP/TLS evidence
        // is worth reading.
        public bool Resolved
        {
            get { return Dns == ReachStep.Ok || Dns == ReachStep.Cached; }
        }

        /// <summary>
        /// Copies the result with a new DNS step. Negative values clamp again in the constructor.
        /// </summary>
        public NodeReachResult WithDns(ReachStep dns, int dnsMs)
        {
            return new NodeReachResult(dns, dnsMs, Tcp, TcpMs, Tls, TlsMs, Card, Cards);
        }

        // The legacy "where's it blocked" color, kept so the coins/border
        // model does not change.
        public ReachMark Mark
        {
            get
            {
                // Unresolved always maps to Dns. With TCP Ok, only TLS Ok or Alert give Ok; every
                // other TLS step gives Silent. A TCP Unreach or Skipped gives None, and any other
                // TCP failure gives Closed.
                if (!Resolved)
                {
                    return ReachMark.Dns;
                }

                if (Tcp == ReachStep.Ok)
                {
                    return Tls != ReachStep.Ok && Tls != ReachStep.Alert ? ReachMark.Silent : ReachMark.Ok;
                }

                return Tcp == ReachStep.Unreach || Tcp == ReachStep.Skipped ? ReachMark.None : ReachMark.Closed;
            }
        }

        // A real check's two wire steps: tcp_<status>/tls_<status>.
        public string Short
        {
            get { return "tcp_" + ReachSteps.Wire(Tcp) + "/tls_" + ReachSteps.Wire(Tls); }
        }
    }

    // The per-source TCP+TLS attempt. A TLS result ends the walk; a TCP
    // failure walks the card cycle.
    public static class NodeReachProbe
    {
        // One connect to the resolved endpoint (and one TLS handshake after
        // it), walking the card cycle until one answers or proves refused.
        // Every socket op has a short timeout.
        internal static NodeReachResult ViaCards(IPAddress target, int port, string sni, CardPaths cards, TcpTlsAttempt attempt)
        {
            // With no cards, no attempt or no target, the result is DNS Ok, TCP Unreach, TLS
            // Skipped and card 0.
            int cardCount = cards == null ? 0 : cards.Sources.Count;
            if (cards == null || cardCount == 0 || attempt == null || target == null)
            {
                return new NodeReachResult(ReachStep.Ok, 0, ReachStep.Unreach, 0, ReachStep.Skipped, 0, 0, cardCount);
            }

            // timeout evidence seen earlier in the cycle; used only if nothing
            // conclusive (refused/reset/proven) comes up
            TcpTlsOutcome firstTimeout = null;
            int timeoutCard = -1;
            HashSet<int> tried = new HashSet<int>();
            int card = cards.Next(tried);
            while (card >= 0)
            {
                // A card is marked tried before its attempt, so Next never returns it again, even
                // when the attempt throws or returns null. The walk ends when Next returns a
                // negative index.
                tried.Add(card);
                TcpTlsOutcome outcome;
                try
                {
                    outcome = attempt(target, port, sni, cards.Sources[card]);
                }
                catch (Exception ex)
                {
                    // An attempt that throws counts as a TCP failure, with TLS Skipped.
                    outcome = new TcpTlsOutcome(ClassifyTcp(ex), 0, ReachStep.Skipped, 0);
                }

                if (outcome != null)
                {
                    if (outcome.Tcp == ReachStep.Ok)
                    {
                        // A connect under 2 ms is not trusted: the source is
                        // not marked proven and the cycle walks on.
                        if (outcome.TcpMs >= 2)
                        {
                            cards.Prove(card);
                            return Result(outcome, card + 1, cardCount);
                        }
                    }
                    else
                    {
                        // Refused and reset are final answers. So is any failure on the card
                        // marked by Prove.
                        if (outcome.Tcp == ReachStep.Refused || outcome.Tcp == ReachStep.Reset || cards.Proven == card)
                        {
                            return Result(outcome, card + 1, cardCount);
                        }

                        // Only the first timeout is kept. Unreach and Err outcomes are not kept,
                        // so a walk of only those ends with card 0.
                        if (outcome.Tcp == ReachStep.Timeout && firstTimeout == null)
                        {
                            firstTimeout = outcome;
                            timeoutCard = card;
                        }
                    }
                }

                card = cards.Next(tried);
            }

            if (firstTimeout != null)
            {
                // The card index in a result is 1-based.
                return Result(firstTimeout, timeoutCard + 1, cardCount);
            }

            return new NodeReachResult(ReachStep.Ok, 0, ReachStep.Unreach, 0, ReachStep.Skipped, 0, 0, cardCount);
        }

        // One IP off a caller-chosen list of sources.
        public static NodeReachResult ProbeAddress(IPAddress target, int port, string sni, IList<IPAddress> sources)
        {
            return ViaCards(target, port, sni, new CardPaths(sources), Attempt);
        }

        private static NodeReachResult Result(TcpTlsOutcome outcome, int card, int cards)
        {
            // TLS is reported as Skipped with 0 ms whenever TCP did not succeed.
            return new NodeReachResult(
                ReachStep.Ok,
                0,
                outcome.Tcp,
                outcome.TcpMs,
                outcome.Tcp == ReachStep.Ok ? outcome.Tls : ReachStep.Skipped,
                outcome.Tcp == ReachStep.Ok ? outcome.TlsMs : 0,
                card,
                cards);
        }

        public static ReachStep ClassifyTcp(Exception error)
        {
            if (error is TimeoutException)
            {
                return ReachStep.Timeout;
            }

            var socket = error as SocketException;
            if (socket == null)
            {
                return ReachStep.Err;
            }

            // NetworkDown counts as Unreach, and ConnectionAborted counts as Reset.
            switch (socket.SocketErrorCode)
            {
                case SocketError.TimedOut:
                    return ReachStep.Timeout;
                case SocketError.ConnectionRefused:
                    return ReachStep.Refused;
                case SocketError.NetworkDown:
                case SocketError.NetworkUnreachable:
                case SocketError.HostUnreachable:
                    return ReachStep.Unreach;
                case SocketError.ConnectionAborted:
                case SocketError.ConnectionReset:
                    return ReachStep.Reset;
                default:
                    return ReachStep.Err;
            }
        }

        // Maps a TLS handshake failure to its step: alert, reset, eof,
        // timeout or a plain error.
        public static ReachStep ClassifyTls(Exception error)
        {
            if (error == null)
            {
                return ReachStep.Err;
            }

            if (error is TimeoutException)
            {
                return ReachStep.Timeout;
            }

            // cert rejection / handshake failure: the alert is the cause
            // (the native error is wrapped in the authentication exception)
            if (error is AuthenticationException)
            {
                for (Exception inner = error.InnerException; inner != null; inner = inner.InnerException)
                {
                    // In .NET Framework, SocketException derives from Win32Exception, so it is
                    // excluded here. Only the native handshake error maps to Alert.
                    if (inner is Win32Exception && !(inner is SocketException))
                    {
                        return ReachStep.Alert;
                    }

                    // The first socket or IO exception in the chain decides the step.
                    if (inner is SocketException || inner is IOException)
                    {
                        return ClassifyTls(inner);
                    }
                }

                return ReachStep.Err;
            }

            var socket = error as SocketException;
            if (socket != null)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.TimedOut:
                        return ReachStep.Timeout;
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                        return ReachStep.Reset;
                    case SocketError.Shutdown:
                    case SocketError.Disconnecting:
                        return ReachStep.Eof;
                    default:
                        return ReachStep.Err;
                }
            }

            if (error is IOException)
            {
                Exception inner = error.InnerException;
                // a bare EOF (socket shut by the peer mid-read) has no inner
                // socket error; everything else unwraps
                return inner == null ? ReachStep.Eof : ClassifyTls(inner);
            }

            return ReachStep.Err;
        }

        // One TCP + TLS attempt off a single source interface (null = no
        // source bind). A connect that completes in under 2 ms is not taken
        // as a real answer: TLS is skipped for it.
        public static TcpTlsOutcome Attempt(IPAddress target, int port, string sni, IPAddress source)
        {
            try
            {
                // The socket is IPv4 only, matching IsUsableAddress.
                using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    probe.NoDelay = true;
                    Stopwatch watch = Stopwatch.StartNew();
                    int tcpMs;
                    try
                    {
                        if (source != null)
                        {
                            // Port 0 lets the OS pick the local port. Binding to the source
                            // address sends the connect out through that interface.
                            probe.Bind(new IPEndPoint(source, 0));
                        }

                        IAsyncResult pending = probe.BeginConnect(new IPEndPoint(target, port), null, null);
                        // The connect is bounded to 2000 ms. On timeout EndConnect is skipped, and
                        // disposing the socket ends the pending connect.
                        if (!pending.AsyncWaitHandle.WaitOne(2000))
                        {
                            return new TcpTlsOutcome(ReachStep.Timeout, Ms(watch), ReachStep.Skipped, 0);
                        }

                        probe.EndConnect(pending);
                        tcpMs = Ms(watch);
                    }
                    catch (Exception ex)
                    {
                        return new TcpTlsOutcome(ClassifyTcp(ex), Ms(watch), ReachStep.Skipped, 0);
                    }

                    if (tcpMs < 2)
                    {
                        return new TcpTlsOutcome(ReachStep.Ok, tcpMs, ReachStep.Skipped, 0);
                    }

                    // The stopwatch restarts so TlsMs covers only the handshake.
                    watch.Restart();
                    ReachStep tls;
                    try
                    {
                        // The stream does not own the socket; the outer using disposes it.
                        using (var network = new NetworkStream(probe, false))
                        {
                            using (var ssl = new SslStream(network, false, AcceptAnyCertificate))
                            {
                                string host = string.IsNullOrEmpty(sni) ? target.ToString() : sni;
                                // TLS 1.2 only, with no revocation check. Without an SNI the IP
                                // literal is sent as the host name.
                                IAsyncResult pending = ssl.BeginAuthenticateAsClient(host, null, SslProtocols.Tls12, false, null, null);
                                if (!pending.AsyncWaitHandle.WaitOne(2000))
                                {
                                    tls = ReachStep.Timeout;
                                }
                                else
                                {
                                    ssl.EndAuthenticateAsClient(pending);
                                    tls = ReachStep.Ok;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        tls = ClassifyTls(ex);
                    }

                    // TlsMs is recorded for a timed-out or failed handshake as well.
                    return new TcpTlsOutcome(ReachStep.Ok, tcpMs, tls, Ms(watch));
                }
            }
            catch (Exception ex)
            {
                // no sockets left / interface gone during a poll: inconclusive
                return new TcpTlsOutcome(ClassifyTcp(ex), 0, ReachStep.Skipped, 0);
            }
        }

        private static bool AcceptAnyCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors)
        {
            // Reachability only; the connection is closed right after the handshake.
            return true;
        }

        private static int Ms(Stopwatch watch)
        {
            // Rounds half away from zero. A 1.5 ms connect becomes 2 and so passes the 2 ms floor,
            // while 1.4 ms becomes 1 and does not.
            return (int)Math.Round(watch.Elapsed.TotalMilliseconds, MidpointRounding.AwayFromZero);
        }

        // Unspecified, loopback, multicast/reserved and link-local addresses
        // answer from local stacks, not from the node.
        public static bool IsUsableAddress(IPAddress address)
        {
            if (address == null || address.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] b = address.GetAddressBytes();
            // This rejects 0.x, 127.x and 224.x through 255.x.
            if (b.Length != 4 || b[0] == 0 || b[0] == 127 || b[0] >= 224)
            {
                return false;
            }

            return !(b[0] == 169 && b[1] == 254);
        }

        internal static string Num(int value)
        {
            // Formats the number the same way whatever the current culture.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
