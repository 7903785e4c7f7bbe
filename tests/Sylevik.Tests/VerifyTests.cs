/*
 * Checks how connection checks are judged and what follows from a verdict. ConnectVerifier runs
 * injected probe functions through a VerifyPlan and returns a VerifyResult. FailoverCircle turns
 * that result into a move to the next profile or a stop. The VerifyPolicy helpers hold the
 * separate rules: who answered a probe reply, when a failure means no internet rather than a dead
 * node, and what a recheck changes. NodeAddressBurnGuard takes a failed dial on an address the
 * node has left and turns it into one retry on the new address.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class VerifyTests
    {
        /// <summary>
        /// Parses a plain VLESS link to the given host on port 443 with no security over tcp, and
        /// fails the test if parsing fails.
        /// </summary>
        static VlessLink Node(string host)
        {
            VlessLink link;
            Assert.True(VlessLink.TryParse("vless://11111111-2222-3333-4444-555555555555@" + host + ":443?security=none&type=tcp#" + host, out link));
            return link;
        }

        /// <summary>
        /// A browser-only plan against node.example:443 with one service target, plus the other
        /// arguments as given.
        /// </summary>
        static VerifyPlan Plan()
        {
            return VerifyPolicy.ForBrowserOnly("node.example", 443, new[] { "service.example" }, 10809, false);
        }

        [Fact]
        public void AFailedProbeTurnsTheCircleToTheNextNode()
        {
            var profiles = new List<VlessLink> { Node("a.example"), Node("b.example") };
            var circle = new FailoverCircle(profiles[0]);
            var dead = new VerifyResult { Verdict = VerifyVerdict.NodeUnreachable, Stage = "tcp", Error = "connect_timeout" };
            // The first node failed at the tcp stage, so the circle moves on. Profiles is read
            // through the io callback when needed, not stored by the circle.
            CircleTurn turn = circle.Turn(dead, null, new CircleTurnIo { ElapsedMs = () => 1000, Profiles = () => profiles });
            Assert.Equal(CircleTurnKind.Next, turn.Kind);
            Assert.Same(profiles[1], circle.Active);
            Assert.Equal(1, circle.Policy.TriedCount);
            turn = circle.Turn(dead, null, new CircleTurnIo { ElapsedMs = () => 2000, Profiles = () => profiles });
            // Both profiles have now been tried, so the second failure stops with reason circle.
            Assert.Equal(CircleTurnKind.Stop, turn.Kind);
            Assert.Equal("circle", turn.Decision.StopReason);
        }

        [Fact]
        public void TheVerifierTellsADeadExitFromADeadNetwork()
        {
            // Only the node answers. The other function below times out too, so the failure looks
            // like the network and not the exit.
            Func<ProbeTarget, int, ProbeOutcome> tcp = (target, ms) => target.Host == "node.example"
                ? ProbeOutcome.Success(5) : ProbeOutcome.Failure("connect_timeout", ms);
            var verifier = new ConnectVerifier(Plan(), tcp, ms => ProbeOutcome.Failure("connect_timeout", ms), null, ms => { });
            VerifyResult result = verifier.Run();
            Assert.Equal(VerifyVerdict.NoInternet, result.Verdict);
            // DirectOk is reported as the text 0.
            Assert.Equal("0", result.DirectOk);

            // Every tcp probe succeeds but the second probe is reset, so the blame lands on the
            // exit at the tunnel stage.
            verifier = new ConnectVerifier(Plan(), (target, ms) => ProbeOutcome.Success(5),
                ms => ProbeOutcome.Failure("reset", 10), null, ms => { });
            result = verifier.Run();
            Assert.Equal(VerifyVerdict.ExitDead, result.Verdict);
            Assert.Equal("tunnel", result.Stage);

            verifier = new ConnectVerifier(Plan(), (target, ms) => ProbeOutcome.Success(5), ms => ProbeOutcome.Success(7), null, ms => { });
            Assert.Equal(VerifyVerdict.Verified, verifier.Run().Verdict);
        }

        [Theory]
        [InlineData(false, "connect_timeout", null, null, VerifyVerdict.NodeUnreachable)]
        [InlineData(false, "connect_timeout", false, "connect_timeout", VerifyVerdict.NoInternet)]
        [InlineData(false, "connect_timeout", false, "refused", VerifyVerdict.NodeUnreachable)]
        [InlineData(false, "refused", false, "connect_timeout", VerifyVerdict.NodeUnreachable)]
        public void ANodeThatDidNotAnswerIsBlamedUnlessTheNetworkIsDown(bool p1Ok, string p1Error, bool? directOk, string directError, VerifyVerdict expected)
        {
            Assert.Equal(expected, VerifyPolicy.Decide(p1Ok, p1Error, false, directOk, directError));
        }

        [Fact]
        public void ProbeRepliesAreReadByWhoAnswered()
        {
            // A 204 counts as ours only when our header value comes with it.
            Assert.True(VerifyPolicy.ClassifyOwnedTunnelHttpProbe(204, true, "1", 10).Ok);
            // An empty 204 without our header came from something in between.
            Assert.Equal("no_204", VerifyPolicy.ClassifyOwnedTunnelHttpProbe(204, true, null, 10).Error);
            // A 200 still counts through the tunnel and is flagged as not 204, while a redirect is
            // an error.
            Assert.True(VerifyPolicy.ClassifyTunnelHttpProbe(200, false, 10).Non204);
            Assert.Equal("no_204", VerifyPolicy.ClassifyTunnelHttpProbe(302, false, 10).Error);
            Assert.True(VerifyPolicy.ClassifyOwnedRateLimitReply(429, "nginx", "1", true, 10).RateLimited);
            // A 429 without the trailing flag is not read as our rate limit, so null is returned.
            Assert.Null(VerifyPolicy.ClassifyOwnedRateLimitReply(429, "nginx", "1", false, 10));
            // A 503 with no server or body is put down to the local proxy.
            Assert.Equal(Http5xxOrigin.LocalProxy, VerifyPolicy.Classify5xxReply(503, null, null, true, true, 10).Http5xxOrigin);
            ProbeOutcome probe5xx = VerifyPolicy.Classify5xxReply(502, "nginx", "Bad", true, true, 10);
            Assert.Equal("probe_5xx", probe5xx.Error);
            // The 5xx failure wins over a plain timeout because it says more about who answered.
            Assert.Same(probe5xx, VerifyPolicy.SelectInformativeProbeFailure(ProbeOutcome.Failure("connect_timeout", 5), probe5xx));
            // The control byte 0x01 turns into a dot and the printable bytes are kept.
            Assert.Equal("ab.c", VerifyPolicy.SanitizeReplyBytes(new byte[] { 0x61, 0x62, 0x01, 0x63 }, 4));
        }

        [Fact]
        public void ARecheckThatFindsTheNetworkBlamesTheNodeInstead()
        {
            var noInternet = new VerifyResult { Verdict = VerifyVerdict.NoInternet, P1Ok = false, Stage = "tcp", Error = "connect_timeout" };
            // A recheck that still times out leaves the same result instance in place.
            Assert.Same(noInternet, VerifyPolicy.AfterNoInternetRecheck(noInternet, ProbeOutcome.Failure("connect_timeout", 5)));
            // A refused connection shows the network is up, so the verdict moves from NoInternet
            // to NodeUnreachable, with the error class as evidence.
            VerifyResult moved = VerifyPolicy.AfterNoInternetRecheck(noInternet, ProbeOutcome.Failure("refused", 5));
            Assert.Equal(VerifyVerdict.NodeUnreachable, moved.Verdict);
            Assert.Equal("err_class", FailoverCircle.InternetEvidence(moved));
            Assert.Null(VerifyPolicy.RecheckProvesInternet(null));
        }

        [Fact]
        public void PlansAndCausesFollowTheMode()
        {
            // P1 dials the resolved address instead of the node name, and the probe targets are
            // cut to one that is bound to interface 12.
            VerifyPlan full = VerifyPolicy.ForFullTunnel("node.example", 443, "198.51.100.7", new[] { "198.51.100.9", "api.example" }, true, false, 12);
            Assert.Equal("198.51.100.7", full.P1Host);
            Assert.False(full.P2ViaLocalProxy);
            Assert.Single(full.P3Targets);
            Assert.Equal(12, full.P3Targets[0].BindInterfaceIndex);
            IList<ProbeTarget> direct = VerifyPolicy.DirectProbeTargets(VerifyPolicy.BuildProbeHosts("https://api.example", "https://sub.example/s/x", "sub.example"), true);
            // The API host comes first, then the fallback tunnel host. Of these targets, one
            // counts as neutral.
            Assert.Equal(new[] { "api.example", ConnectVerifier.FallbackTunnelProbeHost }, new[] { direct[0].Host, direct[1].Host });
            Assert.Equal(1, VerifyPolicy.CountNeutral(direct));
            Assert.Equal("tun_dial_tls", VerifyPolicy.TunnelCause(ConnectionMode.FullTunnel, "tunnel", "connect_timeout", VerifyVerdict.ExitDead, CoreDialKind.Tls));
            var causes = new VerdictTally();
            causes.Add("proxy_reset");
            // A lone proxy_reset looks like a fresh key, while a tcp timeout in the tally rules it
            // out.
            Assert.True(VerifyPolicy.LooksLikeFreshKey(causes, 60));
            causes.Add("tcp_connect_timeout");
            Assert.False(VerifyPolicy.LooksLikeFreshKey(causes, 60));
        }

        [Fact]
        public void ANodeDialledOnAnAddressItLeftIsRetriedOnceOnItsNewAddress()
        {
            var guard = new NodeAddressBurnGuard();
            var addresses = new AttemptAddresses(null, null, 0);
            VlessLink node = Node("moved.example");
            // Both resolver functions return the same new address, so the dialled address is
            // stale.
            Func<string, IList<string>> now = host => new List<string> { "198.51.100.20" };
            int waited;
            StaleAddressMove move = guard.Check(node, "198.51.100.10", addresses, () => true, now, now, 0, out waited);
            Assert.NotNull(move);
            Assert.Equal(new[] { "198.51.100.20" }, move.Addresses);
            // The move also rewrites the attempt's addresses, so the next dial uses the new one.
            Assert.Equal("198.51.100.20", addresses.NodeFor(null, node).Ips[0]);
            // One check per host and attempt.
            Assert.Null(guard.Check(node, "198.51.100.20", addresses, () => true, now, now, 0, out waited));
            // The system resolver still naming the dialled address keeps the burn.
            Assert.Null(new NodeAddressBurnGuard().Check(node, "198.51.100.20", addresses, () => true, now, now, 0, out waited));
        }
    }
}
