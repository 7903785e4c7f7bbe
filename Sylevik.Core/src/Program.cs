/*
 * Checks a connection in stages and records the results in a VerifyResult. First a TCP probe goes
 * to the node (P1). If that fails, parallel direct TCP probes to the plan's P3 targets run right
 * away. If it succeeds, a series of tunnel HTTP probes (P2) runs, and the direct probes start in
 * the background only alongside the last attempt. VerifyPolicy.Decide turns the probe outcomes
 * into a verdict. HealthTick is a separate static check that retries the tunnel only after the
 * node answers, and RecheckInternet reuses ProbeDirect with a shorter timeout.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Net.Sockets;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// The probe functions, the cancellation check and the pause are all injected delegates;
    /// ForPlan wires in the live network probes.
    /// </summary>
    public sealed class ConnectVerifier
    {
        public const string PrimaryTunnelProbeHost = "check.example";

        public const string PrimaryTunnelProbeUrl = "https://check.example/app/v1/generate_204";

        public const string FallbackTunnelProbeHost = "cp.cloudflare.com";

        public const string FallbackTunnelProbeUrl = "http://cp.cloudflare.com/generate_204";

        public const int P2FallbackHedgeDelayMs = 1000;

        /// <summary>
        /// Besides the first HealthTick tunnel probe, this also limits how long Run waits for the
        /// background direct probe after the tunnel series fails.
        /// </summary>
        public const int HealthTickTunnelTimeoutMs = 12000;

        public const int HealthTickTunnelRetryTimeoutMs = 15000;

        public const int NoInternetRetryIntervalMs = 30000;

        private readonly VerifyPlan _plan;
        private readonly Func<ProbeTarget, int, ProbeOutcome> _tcpProbe;
        private readonly Func<int, ProbeOutcome> _tunnelProbe;
        private readonly Func<bool> _isCancelled;
        private readonly Action<int> _pause;
        /// <summary>
        /// A null isCancelled means the run is never cancelled, and a null pause falls back to
        /// Thread.Sleep.
        /// </summary>
        public ConnectVerifier(VerifyPlan plan, Func<ProbeTarget, int, ProbeOutcome> tcpProbe, Func<int, ProbeOutcome> tunnelProbe, Func<bool> isCancelled, Action<int> pause = null)
        {
            if (plan == null) { throw new ArgumentNullException("plan"); }
            if (tcpProbe == null) { throw new ArgumentNullException("tcpProbe"); }
            if (tunnelProbe == null) { throw new ArgumentNullException("tunnelProbe"); }
            _plan = plan;
            _tcpProbe = tcpProbe;
            _tunnelProbe = tunnelProbe;
            _isCancelled = isCancelled ?? (() => false);
            _pause = pause ?? Thread.Sleep;
        }
        /// <summary>
        /// Run reads this once at its start to choose VerifyPolicy.P2SeriesHurriedMs over
        /// P2SeriesTimeoutsMs, so it must be set before Run is called.
        /// </summary>
        public bool Hurried { get; set; }

        public static ConnectVerifier ForPlan(VerifyPlan plan, Func<bool> isCancelled)
        {
            if (plan == null) { throw new ArgumentNullException("plan"); }
            return new ConnectVerifier(
                plan,
                LiveTcp,
                delegate(int timeoutMs)
                {
                    return plan.P2ViaLocalProxy
                        ? NetProbes.Http204ViaProxy("127.0.0.1:" + plan.LocalHttpPort, timeoutMs, plan.OwnedProbeAllowed)
                        : NetProbes.Http204ViaTunnel(timeoutMs, plan.OwnedProbeAllowed);
                },
                isCancelled);
        }

        public static ProbeOutcome LiveTcp(ProbeTarget target, int timeoutMs)
        {
            // A null target yields an "other" failure with 0 ms instead of an exception.
            if (target == null) { return ProbeOutcome.Failure("other", 0); }
            return NetProbes.Tcp(target.Host, target.Port, timeoutMs, target.BindInterfaceIndex);
        }

        /// <summary>
        /// Skips the node and tunnel probes entirely, fixing the error at "dns" and ProbeTcpMs at
        /// 0, so only the direct probe feeds the verdict.
        /// </summary>
        public VerifyResult RunWithoutNodeAddress()
        {
            int started = Environment.TickCount;
            if (_isCancelled()) { return CancelledResult(started); }
            ProbeOutcome direct = RunDirectProbe();
            if (_isCancelled()) { return CancelledResult(started); }
            // A null direct outcome, which happens when the plan has no P3 targets, is passed as a
            // null bool and reported as "skip".
            VerifyVerdict verdict = VerifyPolicy.Decide(false, "dns", false, direct == null ? (bool?)null : direct.Ok, direct == null ? null : direct.Error);
            return new VerifyResult { Verdict = verdict, P1Ok = false, P2Ok = false, DirectOk = DirectMark(direct), DirectError = DirectErrorOf(direct), Stage = "tcp", Error = "dns", ProbeTcpMs = 0, ElapsedMs = Environment.TickCount - started };
        }

        public VerifyResult Run()
        {
            int started = Environment.TickCount;
            if (_isCancelled()) { return CancelledResult(started); }
            // The probe gets a 10 s timeout, and a null return is turned into an "other" failure
            // so p1 is never null below.
            ProbeOutcome p1 = _tcpProbe(new ProbeTarget(_plan.P1Host, _plan.P1Port), 10000) ?? ProbeOutcome.Failure("other", 0);
            if (_isCancelled()) { return CancelledResult(started); }
            if (!p1.Ok)
            {
                // On a node failure the direct probe runs synchronously, so Decide gets both the
                // P1 error and the direct evidence.
                ProbeOutcome directFail = RunDirectProbe();
                VerifyVerdict verdict = VerifyPolicy.Decide(false, p1.Error, false, directFail == null ? (bool?)null : directFail.Ok, directFail == null ? null : directFail.Error);
                return new VerifyResult { Verdict = verdict, P1Ok = false, P2Ok = false, DirectOk = DirectMark(directFail), DirectError = DirectErrorOf(directFail), Stage = "tcp", Error = p1.Error, ProbeTcpMs = p1.ElapsedMs, ElapsedMs = Environment.TickCount - started };
            }
            int[] series = Hurried ? VerifyPolicy.P2SeriesHurriedMs : VerifyPolicy.P2SeriesTimeoutsMs;
            ProbeOutcome firstTunnel = null;
            ProbeOutcome lastTunnel = null;
            // A one-element array lets the pool worker hand back its outcome; it is read only
            // after directDone has been waited on.
            ProbeOutcome[] directBox = new ProbeOutcome[1];
            bool directStarted = false;
            ManualResetEvent directDone = new ManualResetEvent(false);
            for (int attempt = 0; attempt < series.Length; attempt++)
            {
                if (attempt > 0)
                {
                    _pause(500);
                    if (_isCancelled()) { return CancelledResult(started); }
                }
                // The direct probe overlaps only the final tunnel attempt; with a three-entry
                // series it starts at attempt index 2, and never if there are no P3 targets.
                if (attempt == series.Length - 1 && _plan.P3Targets.Count > 0)
                {
                    directStarted = true;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { directBox[0] = RunDirectProbe(); }
                        finally { directDone.Set(); }
                    });
                }
                ProbeOutcome p2 = _tunnelProbe(series[attempt]) ?? ProbeOutcome.Failure("other", 0);
                if (firstTunnel == null) { firstTunnel = p2; }
                lastTunnel = p2;
                // On success the method returns at once, and any background direct probe is left
                // to finish with its result ignored.
                if (p2.Ok) { return VerifiedResult(started, p1, p2); }
                // A 5xx answer from the probe still counts as a verified tunnel, but it is flagged
                // ProbeUnavailable and keeps the status code.
                if (string.Equals(p2.Error, "probe_5xx", StringComparison.Ordinal))
                {
                    VerifyResult unavailable = VerifiedResult(started, p1, p2);
                    unavailable.ProbeUnavailable = true;
                    unavailable.HttpStatus = p2.StatusCode;
                    return unavailable;
                }
                if (_isCancelled()) { return CancelledResult(started); }
            }
            ProbeOutcome directProof = null;
            if (directStarted)
            {
                // The wait is bounded at 12000 ms; if the worker has not finished by then,
                // directBox[0] is still null and the result shows "skip".
                directDone.WaitOne(HealthTickTunnelTimeoutMs);
                directProof = directBox[0];
            }
            if (_isCancelled()) { return CancelledResult(started); }
            VerifyVerdict finalVerdict = VerifyPolicy.Decide(true, false, directProof == null ? (bool?)null : directProof.Ok);
            // The error comes from the last attempt, falling back to the first; server and head
            // details are kept only when the 5xx origin is Remote.
            return new VerifyResult { Verdict = finalVerdict, P1Ok = true, P2Ok = false, DirectOk = DirectMark(directProof), DirectError = DirectErrorOf(directProof), Stage = "tunnel", Error = lastTunnel.Error ?? firstTunnel.Error, ProbeTcpMs = p1.ElapsedMs, ProbeTunnelMs = lastTunnel.ElapsedMs, P2Primary = lastTunnel.PrimaryError, P2Fallback = lastTunnel.FallbackError, HttpStatus = lastTunnel.StatusCode, RespServer = lastTunnel.Http5xxOrigin == Http5xxOrigin.Remote ? lastTunnel.RespServer : null, RespHead = lastTunnel.Http5xxOrigin == Http5xxOrigin.Remote ? lastTunnel.RespHead : null, ElapsedMs = Environment.TickCount - started };
        }

        public static HealthTickVerdict HealthTick(Func<ProbeOutcome> nodeProbe, Func<int, ProbeOutcome> tunnelProbe, Action<int> pause = null)
        {
            // A missing delegate is reported as a node failure rather than throwing.
            if (nodeProbe == null || tunnelProbe == null) { return HealthTickVerdict.NodeFail; }
            // The tunnel is probed first, so a healthy tick costs one probe. If it fails and the
            // node answers, one retry follows after 2 s with a 15 s timeout, and a second failure
            // gives TunnelFail.
            if (TickPassed(tunnelProbe(HealthTickTunnelTimeoutMs))) { return HealthTickVerdict.Ok; }
            ProbeOutcome node = nodeProbe();
            if (node == null || !node.Ok) { return HealthTickVerdict.NodeFail; }
            (pause ?? Thread.Sleep)(2000);
            if (!TickPassed(tunnelProbe(HealthTickTunnelRetryTimeoutMs))) { return HealthTickVerdict.TunnelFail; }
            return HealthTickVerdict.Ok;
        }

        private static bool TickPassed(ProbeOutcome p2)
        {
            // A probe_5xx error passes a tick just as Run treats it as verified.
            return p2 != null && (p2.Ok || string.Equals(p2.Error, "probe_5xx", StringComparison.Ordinal));
        }

        public static bool HealthTickOk(Func<ProbeOutcome> nodeProbe, Func<int, ProbeOutcome> tunnelProbe)
        {
            return HealthTick(nodeProbe, tunnelProbe) == HealthTickVerdict.Ok;
        }

        private ProbeOutcome RunDirectProbe()
        {
            return ProbeDirect(_plan.P3Targets, _tcpProbe, 10000);
        }

        public static ProbeOutcome ProbeDirectLive(IList<ProbeTarget> targets)
        {
            return ProbeDirect(targets, LiveTcp, 10000);
        }

        public static ProbeOutcome ProbeDirect(IList<ProbeTarget> targets, Func<ProbeTarget, int, ProbeOutcome> tcpProbe, int timeoutMs)
        {
            // A null result means there is no direct evidence, which callers render as "skip".
            if (targets == null || targets.Count == 0 || tcpProbe == null) { return null; }
            int started = Environment.TickCount;
            ProbeOutcome[] outcomes = new ProbeOutcome[targets.Count];
            int left = targets.Count;
            ManualResetEvent done = new ManualResetEvent(false);
            for (int i = 0; i < targets.Count; i++)
            {
                // Copying the index and target per iteration gives each queued closure its own
                // slot.
                int index = i;
                ProbeTarget target = targets[i];
                ThreadPool.QueueUserWorkItem(delegate
                {
                    ProbeOutcome o;
                    try { o = tcpProbe(target, timeoutMs) ?? ProbeOutcome.Failure("other", 0); }
                    catch (Exception) { o = ProbeOutcome.Failure("other", 0); }
                    bool signal = false;
                    // The lock covers both the array and the countdown, and done is signalled on
                    // the first success or when the last probe completes.
                    lock (outcomes)
                    {
                        outcomes[index] = o;
                        left--;
                        signal = o.Ok || left == 0;
                    }
                    if (signal)
                    {
                        // A Set on an already disposed event is swallowed so a late worker cannot
                        // throw on the pool thread.
                        try { done.Set(); }
                        catch (ObjectDisposedException) { }
                    }
                });
            }
            // The wait is the probe timeout plus 500 ms, e.g. 10500 ms for 10000; probes still
            // running stay null in the array.
            done.WaitOne(timeoutMs + 500);
            ProbeOutcome[] snapshot;
            // The snapshot is cloned under the lock so late workers cannot change the array while
            // it is evaluated.
            lock (outcomes) { snapshot = (ProbeOutcome[])outcomes.Clone(); }
            return DirectEvidence(targets, snapshot, Environment.TickCount - started);
        }

        public static ProbeOutcome DirectEvidence(IList<ProbeTarget> targets, IList<ProbeOutcome> outcomes, int elapsedMs)
        {
            if (targets == null || targets.Count == 0) { return null; }
            string firstError = null;
            string proofError = null;
            for (int i = 0; i < targets.Count; i++)
            {
                // A missing or null outcome, such as one from a probe still running, is treated as
                // "connect_timeout".
                ProbeOutcome o = outcomes != null && i < outcomes.Count ? outcomes[i] : null;
                if (o != null && o.Ok) { return ProbeOutcome.Success(elapsedMs); }
                string error = o != null ? (o.Error ?? "other") : "connect_timeout";
                ProbeTarget target = targets[i];
                // A "dns" failure on a hostname target is skipped as evidence, while on an IPv4
                // literal it counts like any other error.
                if (string.Equals(error, "dns", StringComparison.Ordinal) && target != null && !NetworkRoutes.IsIpv4Literal(target.Host)) { continue; }
                if (firstError == null) { firstError = error; }
                // An error that ProvesConnectivity wins over the first error, e.g. outcomes
                // "connect_timeout" then a proving error report the proving one.
                if (proofError == null && VerifyPolicy.ProvesConnectivity(error)) { proofError = error; }
            }
            // If every target was skipped for DNS, there is no evidence and the result is null.
            if (firstError == null) { return null; }
            return ProbeOutcome.Failure(proofError ?? firstError, elapsedMs);
        }

        public static ProbeOutcome RecheckInternet(IList<ProbeTarget> targets, Func<ProbeTarget, int, ProbeOutcome> tcpProbe, out int elapsedMs)
        {
            elapsedMs = 0;
            if (targets == null || targets.Count == 0 || tcpProbe == null) { return null; }
            int start = Environment.TickCount;
            ProbeOutcome evidence = ProbeDirect(targets, tcpProbe, 3500);
            int spent = Environment.TickCount - start;
            // TickCount can wrap, so a negative difference is clamped to 0.
            elapsedMs = spent < 0 ? 0 : spent;
            return evidence;
        }

        private static string DirectErrorOf(ProbeOutcome direct)
        {
            // Only failures carry an error, and a null error becomes "other".
            return direct != null && !direct.Ok ? (direct.Error ?? "other") : null;
        }

        private static string DirectMark(ProbeOutcome direct)
        {
            // "1" and "0" mean the direct probe succeeded or failed, and "skip" means it did not
            // run or gave no evidence.
            if (direct == null) { return "skip"; }
            return direct.Ok ? "1" : "0";
        }

        private static VerifyResult CancelledResult(int started)
        {
            return new VerifyResult { Cancelled = true, ElapsedMs = Environment.TickCount - started };
        }

        private static VerifyResult VerifiedResult(int started, ProbeOutcome p1, ProbeOutcome p2)
        {
            // A verified result always records DirectOk as "skip", even when a direct probe was
            // started.
            return new VerifyResult { Verdict = VerifyVerdict.Verified, P1Ok = true, P2Ok = true, P2Non204 = p2.Non204, P2FallbackUsed = p2.FallbackUsed, P2RateLimited = p2.RateLimited, P2Primary = p2.PrimaryError, P2Fallback = p2.FallbackError, DirectOk = "skip", ProbeTcpMs = p1.ElapsedMs, ProbeTunnelMs = p2.ElapsedMs, ElapsedMs = Environment.TickCount - started };
        }
    }
}
