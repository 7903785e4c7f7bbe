using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The rules of verifying a fresh connection, free of any network access: which targets each
    /// check uses, how a probe reply reads, which verdict the three checks add up to (P1 TCP to
    /// the node, P2 generate_204 through the tunnel or local proxy, P3 direct reach of our own
    /// hosts), and how a failure is named for logs and tallies.
    /// </summary>
    public static class VerifyPolicy
    {
        /// <summary>Timeouts of the P2 attempts of a full check; the direct probe joins the last one.</summary>
        public static readonly int[] P2SeriesTimeoutsMs = { 8000, 12000 };

        /// <summary>One short attempt for a node the fast check already marked weak.</summary>
        public static readonly int[] P2SeriesHurriedMs = { 5000 };

        /// <summary>A key first seen less than this long ago may not have reached every node yet.</summary>
        public const int FreshKeySeconds = 600;

        const int DirectProbePort = 443;
        const int ReplySnippetMaxChars = 64;

        public static string VerdictName(VerifyVerdict verdict)
        {
            switch (verdict)
            {
                case VerifyVerdict.Verified: return "verified";
                case VerifyVerdict.ExitDead: return "exit_dead";
                case VerifyVerdict.NoInternet: return "no_internet";
                default: return "node_unreachable";
            }
        }

        /// <summary>
        /// Errors that can only come back when a network path exists: something refused, reset,
        /// spoke TLS or answered HTTP. A timeout or a failed lookup proves nothing.
        /// </summary>
        public static bool ProvesConnectivity(string error)
        {
            switch (error)
            {
                case ProbeErrors.Refused:
                case ProbeErrors.Reset:
                case ProbeErrors.Tls:
                case ProbeErrors.Http5xx:
                case ProbeErrors.No204:
                case ProbeErrors.Probe5xx:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The verdict when P1 did not pass (or nothing got past it). The direct probe tells a dead
        /// node from a dead network; without its evidence the node is blamed, so the circle moves on.
        /// </summary>
        public static VerifyVerdict Decide(bool p1Ok, string p1Error, bool p2Ok, bool? directOk, string directError)
        {
            if (p1Ok) return Decide(true, p2Ok, directOk);
            if (directOk == true || ProvesConnectivity(directError)) return VerifyVerdict.NodeUnreachable;
            // An answer from the node's own address (refused, reset) proves the network works.
            if (ProvesConnectivity(p1Error)) return VerifyVerdict.NodeUnreachable;
            return directOk == false ? VerifyVerdict.NoInternet : VerifyVerdict.NodeUnreachable;
        }

        /// <summary>
        /// The verdict once the node answered on TCP: the tunnel either carried the probe, or the
        /// node's exit is dead, unless the direct probe failed too, which points at the network.
        /// </summary>
        public static VerifyVerdict Decide(bool p1Ok, bool p2Ok, bool? directOk)
        {
            if (!p1Ok) return Decide(false, null, false, directOk, null);
            if (p2Ok) return VerifyVerdict.Verified;
            return directOk == false ? VerifyVerdict.NoInternet : VerifyVerdict.ExitDead;
        }

        /// <summary>Of two failed outcomes, the one that says more about the failure; null only when both are.</summary>
        public static ProbeOutcome SelectInformativeProbeFailure(ProbeOutcome first, ProbeOutcome second)
        {
            if (first == null) return second;
            if (second == null) return first;
            // On a tie the first (the primary leg) wins.
            return Rank(second.Error) > Rank(first.Error) ? second : first;
        }

        static int Rank(string error)
        {
            switch (error)
            {
                case ProbeErrors.Probe5xx: return 8;
                case ProbeErrors.Http5xx: return 7;
                case ProbeErrors.Tls: return 6;
                case ProbeErrors.No204: return 5;
                case ProbeErrors.Reset: return 4;
                case ProbeErrors.Refused: return 3;
                case ProbeErrors.Dns: return 2;
                case ProbeErrors.ConnectTimeout: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// A public generate_204 reply: any 2xx with an empty body passes; a 2xx with content still
        /// shows the path works but is marked non-204; anything else is no_204.
        /// </summary>
        public static ProbeOutcome ClassifyTunnelHttpProbe(int status, bool emptySuccess, int elapsedMs)
        {
            if (emptySuccess) return ProbeOutcome.Success(elapsedMs);
            if (status >= 200 && status < 300) return ProbeOutcome.Success(elapsedMs, true);
            return ProbeOutcome.Failure(ProbeErrors.No204, elapsedMs);
        }

        /// <summary>
        /// A reply of our own probe host counts only when it carries X-Via-Tunnel, the host's proof
        /// that the answer is its own; an empty 2xx without it came from something in between.
        /// </summary>
        public static ProbeOutcome ClassifyOwnedTunnelHttpProbe(int status, bool emptySuccess, string viaTunnel, int elapsedMs)
        {
            if (emptySuccess && !IsOwnedMark(viaTunnel)) return ProbeOutcome.Failure(ProbeErrors.No204, elapsedMs);
            return ClassifyTunnelHttpProbe(status, emptySuccess, elapsedMs);
        }

        /// <summary>
        /// A 429 from our own probe host proves the tunnel carried the request; null for any other
        /// reply, which then goes through the 5xx and generic mapping.
        /// </summary>
        public static ProbeOutcome ClassifyOwnedRateLimitReply(int status, string server, string viaTunnel, bool ownedTarget, int elapsedMs)
        {
            if (status != 429 || !ownedTarget || !IsOwnedMark(viaTunnel)) return null;
            return ProbeOutcome.SuccessRateLimited(elapsedMs);
        }

        /// <summary>
        /// A 5xx reply names where it came from. The local proxy's own error page (no Server header)
        /// means the core could not reach out; our probe host answering 5xx means the tunnel works
        /// and only the probe is unavailable; anything else is a remote server error.
        /// </summary>
        public static ProbeOutcome Classify5xxReply(int status, string server, string head, bool viaLocalProxy, bool ownedTarget, int elapsedMs)
        {
            bool hasServer = !string.IsNullOrEmpty(server);
            if (viaLocalProxy && !hasServer)
                return ProbeOutcome.Failure5xx(ProbeErrors.Http5xx, elapsedMs, status, server, head, Http5xxOrigin.LocalProxy);
            if (ownedTarget && hasServer)
                return ProbeOutcome.Failure5xx(ProbeErrors.Probe5xx, elapsedMs, status, server, head, Http5xxOrigin.ProbeHost);
            return ProbeOutcome.Failure5xx(ProbeErrors.Http5xx, elapsedMs, status, server, head, Http5xxOrigin.Remote);
        }

        /// <summary>The first bytes of a reply body as log-safe text: printable ASCII, the rest as '.'.</summary>
        public static string SanitizeReplyBytes(byte[] bytes, int count)
        {
            if (bytes == null || count <= 0) return null;
            int n = Math.Min(Math.Min(count, bytes.Length), ReplySnippetMaxChars);
            var sb = new StringBuilder(n);
            for (int i = 0; i < n; i++)
            {
                byte b = bytes[i];
                sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
            }
            return sb.ToString().Trim();
        }

        static bool IsOwnedMark(string viaTunnel)
        {
            return string.Equals((viaTunnel ?? string.Empty).Trim(), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Our own hosts an attempt talks to (the API and the subscription), distinct and without
        /// the node's host: they are reached directly and serve as the direct-reach probe.
        /// </summary>
        public static string[] BuildProbeHosts(string apiBaseUrl, string subUrl, string nodeHost)
        {
            var hosts = new List<string>();
            foreach (string url in new[] { apiBaseUrl, subUrl })
            {
                string host = HostOf(url);
                if (host == null) continue;
                if (!string.IsNullOrEmpty(nodeHost) && string.Equals(host, nodeHost.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                if (!hosts.Exists(h => string.Equals(h, host, StringComparison.OrdinalIgnoreCase))) hosts.Add(host);
            }
            return hosts.ToArray();
        }

        static string HostOf(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return null;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
            return string.IsNullOrEmpty(uri.Host) ? null : uri.Host;
        }

        /// <summary>
        /// Direct-reach targets: our hosts on 443. With the API bypass rolled back our hosts no
        /// longer prove a direct path, so the neutral fallback probe host is asked as well.
        /// </summary>
        public static IList<ProbeTarget> DirectProbeTargets(IList<string> probeHosts, bool apiBypassOff)
        {
            var targets = new List<ProbeTarget>();
            if (probeHosts != null)
            {
                foreach (string host in probeHosts)
                    if (!string.IsNullOrEmpty(host)) targets.Add(new ProbeTarget(host, DirectProbePort));
            }
            if (apiBypassOff) targets.Add(new ProbeTarget(ConnectVerifier.FallbackTunnelProbeHost, DirectProbePort));
            return targets;
        }

        /// <summary>Targets that are not our own hosts.</summary>
        public static int CountNeutral(IList<ProbeTarget> targets)
        {
            int n = 0;
            if (targets == null) return 0;
            foreach (ProbeTarget t in targets)
                if (t != null && string.Equals(t.Host, ConnectVerifier.FallbackTunnelProbeHost, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        /// <summary>
        /// Full tunnel: P1 dials the pinned address, P2 runs through the adapter, and P3 asks the
        /// API bypass addresses bound to the physical interface, so it never enters the tunnel.
        /// </summary>
        public static VerifyPlan ForFullTunnel(string host, int port, string dialAddress, IList<string> apiBypassIps,
            bool ownedProbeAllowed, bool apiBypassOff, int physicalInterfaceIndex)
        {
            var p3 = new List<ProbeTarget>();
            if (apiBypassIps != null)
            {
                foreach (string ip in apiBypassIps)
                    if (NetworkRoutes.IsIpv4Literal(ip)) p3.Add(new ProbeTarget(ip.Trim(), DirectProbePort, physicalInterfaceIndex));
            }
            string p1 = string.IsNullOrEmpty(dialAddress) ? host : dialAddress;
            // A rolled-back bypass leaves the owned probe host inside the tunnel: it still proves
            // the tunnel, so ownedProbeAllowed stands as the caller decided it.
            return new VerifyPlan(host, p1, port, false, 0, p3, ownedProbeAllowed);
        }

        /// <summary>Browser-only: P2 goes through the core's local HTTP listener; P3 asks our hosts directly.</summary>
        public static VerifyPlan ForBrowserOnly(string host, int port, IList<string> probeHosts, int localHttpPort, bool apiBypassOff)
        {
            return new VerifyPlan(host, host, port, true, localHttpPort, DirectProbeTargets(probeHosts, apiBypassOff));
        }

        /// <summary>The node's address could not be found: only the direct probe has anything to say.</summary>
        public static VerifyPlan ForUnresolvedNode(string host, int port, IList<string> probeHosts, bool apiBypassOff)
        {
            return new VerifyPlan(host, host, port, false, 0, DirectProbeTargets(probeHosts, apiBypassOff));
        }

        /// <summary>
        /// Our probe host can test the tunnel only when none of its addresses is a node address: the
        /// node's addresses are routed around the tunnel.
        /// </summary>
        public static bool OwnedProbeCanTraverseTunnel(IList<string> ownedProbeIps, IList<string> serverIps)
        {
            if (ownedProbeIps == null || serverIps == null) return true;
            foreach (string ip in ownedProbeIps)
            {
                foreach (string server in serverIps)
                    if (!string.IsNullOrEmpty(ip) && string.Equals(ip.Trim(), (server ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                        return false;
            }
            return true;
        }

        /// <summary>
        /// Why a step gets the short P2 series: a failure shared by several nodes, or a fast-check
        /// mark that already found the node weak. The circle's start node always gets a full check.
        /// </summary>
        public static string HurriedWhy(ReachMark mark, bool sharedSuspected, bool startStep)
        {
            if (startStep) return null;
            if (sharedSuspected) return "shared";
            if (mark == ReachMark.Silent || mark == ReachMark.Closed || mark == ReachMark.Dns)
                return "mark_" + ReachMarks.Wire(mark);
            return null;
        }

        /// <summary>The hurried series actually ran: the node answered on TCP and only the short P2 failed.</summary>
        public static bool RanHurriedSeries(string hurriedWhy, VerifyResult verify)
        {
            return hurriedWhy != null && verify != null && verify.P1Ok && !verify.P2Ok;
        }

        /// <summary>
        /// The cause a failed step is tallied under: the stage and error, for the tunnel stage
        /// the way the core's dial failed when its log tells.
        /// </summary>
        public static string TunnelCause(ConnectionMode mode, string stage, string error, VerifyVerdict verdict, CoreDialKind coreDial)
        {
            if (verdict == VerifyVerdict.NoInternet) return "no_internet";
            string err = string.IsNullOrEmpty(error) ? ProbeErrors.Other : error;
            if (!string.Equals(stage, "tunnel", StringComparison.Ordinal)) return "tcp_" + err;
            string side = mode == ConnectionMode.FullTunnel ? "tun_" : "proxy_";
            return coreDial == CoreDialKind.None ? side + err : side + "dial_" + coreDial.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// Every node failed only inside the tunnel while the key is still new: the nodes likely do
        /// not know the key yet, rather than being down.
        /// </summary>
        public static bool LooksLikeFreshKey(VerdictTally causes, int keySeenS)
        {
            if (causes == null || causes.Total == 0 || keySeenS < 0 || keySeenS >= FreshKeySeconds) return false;
            foreach (string kind in causes.Kinds)
            {
                if (!kind.StartsWith("tun_", StringComparison.Ordinal) && !kind.StartsWith("proxy_", StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        /// <summary>" p2_rate_limited=1" for a verify that passed on a 429 of our probe host.</summary>
        public static string RateLimitedSuffix(VerifyResult verify)
        {
            return verify != null && verify.P2RateLimited ? " p2_rate_limited=1" : string.Empty;
        }

        /// <summary>
        /// Targets for re-measuring a "no internet" verdict: the step's direct targets, in full
        /// tunnel bound again to the physical interface (only address literals can be bound).
        /// </summary>
        public static List<ProbeTarget> NoInternetRecheckTargets(IList<ProbeTarget> stepTargets, bool bound, int physicalInterfaceIndex)
        {
            var targets = new List<ProbeTarget>();
            if (stepTargets == null) return targets;
            foreach (ProbeTarget t in stepTargets)
            {
                if (t == null) continue;
                if (!bound) { targets.Add(t); continue; }
                if (physicalInterfaceIndex > 0 && NetworkRoutes.IsIpv4Literal(t.Host))
                    targets.Add(new ProbeTarget(t.Host, t.Port, physicalInterfaceIndex));
            }
            return targets;
        }

        /// <summary>null when the recheck gave no evidence either way.</summary>
        public static bool? RecheckProvesInternet(ProbeOutcome recheck)
        {
            if (recheck == null) return null;
            return recheck.Ok || ProvesConnectivity(recheck.Error);
        }

        public static string NoInternetRecheckLine(bool? provesInternet, int elapsedMs)
        {
            return "no_internet_recheck result=" + (!provesInternet.HasValue ? "skip" : (provesInternet.Value ? "internet" : "none"))
                + " elapsed_ms=" + elapsedMs.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A recheck that found the network turns "no internet" into a node verdict, so the circle
        /// moves on instead of waiting for a network that is there.
        /// </summary>
        public static VerifyResult AfterNoInternetRecheck(VerifyResult noInternet, ProbeOutcome recheck)
        {
            if (noInternet == null || RecheckProvesInternet(recheck) != true) return noInternet;
            return new VerifyResult
            {
                Cancelled = noInternet.Cancelled,
                P1Ok = noInternet.P1Ok,
                P2Ok = noInternet.P2Ok,
                P2Non204 = noInternet.P2Non204,
                P2FallbackUsed = noInternet.P2FallbackUsed,
                P2RateLimited = noInternet.P2RateLimited,
                P2Primary = noInternet.P2Primary,
                P2Fallback = noInternet.P2Fallback,
                DirectError = recheck.Ok ? null : recheck.Error,
                Stage = noInternet.Stage,
                Error = noInternet.Error,
                ElapsedMs = noInternet.ElapsedMs,
                ProbeUnavailable = noInternet.ProbeUnavailable,
                HttpStatus = noInternet.HttpStatus,
                RespServer = noInternet.RespServer,
                RespHead = noInternet.RespHead,
                Verdict = noInternet.P1Ok ? VerifyVerdict.ExitDead : VerifyVerdict.NodeUnreachable,
                DirectOk = recheck.Ok ? "1" : "0",
                ProbeTcpMs = noInternet.ProbeTcpMs,
                ProbeTunnelMs = noInternet.ProbeTunnelMs
            };
        }
    }
}
