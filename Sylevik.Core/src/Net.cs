/*
 * Runs bounded network reachability checks and reports each one as an immutable ProbeOutcome: a
 * short status code plus elapsed milliseconds. TCP checks wait on the async connect handle and
 * return connect_timeout when it does not signal in time. HTTP checks build one HttpWebRequest per
 * target and run Fetch on pool threads through RunWithHardTimeout or RunHedged, which abort the
 * request once their deadline passes. Fetch turns the response or WebException into an outcome and
 * leaves the final call on owned-target, rate-limited and 5xx replies to VerifyPolicy. Hedged runs
 * attach per-leg codes through WithTargets, and ProbeTarget and VerifyPlan are immutable inputs
 * describing what to probe for one node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Network probes for node verification.
    /// Status codes:
    ///   connect_timeout / refused / reset / dns / other for a TCP connect with a
    ///     hard timeout.
    ///   ok / tls / connect_timeout / http_5xx / no_204 / other for an HTTP GET of a
    ///     generate_204 endpoint, expecting a 2xx status and an empty body.
    ///
    /// Every probe returns within its timeout: TCP connects use
    /// BeginConnect(...).AsyncWaitHandle.WaitOne(timeoutMs), and HTTP requests run
    /// under RunWithHardTimeout or RunHedged, which abort them on overrun.
    /// </summary>
    public static class NetProbes
    {
        /// <summary>
        /// Passed to SetSocketOption by the bound Tcp overload, its only use here; the interface
        /// index it carries is converted to network byte order first.
        /// </summary>
        private const SocketOptionName IpUnicastIf = (SocketOptionName)31;

        // ------------------------------------------------------------------
        // P1 — TCP connect to <server>:<port>.
        // ------------------------------------------------------------------
        public static ProbeOutcome Tcp(string host, int port, int timeoutMs, int bindInterfaceIndex)
        {
            // A zero or negative index means no interface binding, so the unbound overload handles
            // the call, including hostname resolution.
            if (bindInterfaceIndex <= 0)
            {
                return Tcp(host, port, timeoutMs);
            }
            IPAddress parsed;
            // Binding is done only on an IPv4 socket, so the host must be a literal IPv4 address;
            // a hostname or an IPv6 literal fails at once as other with 0 ms, and no DNS lookup is
            // tried.
            if (!IPAddress.TryParse(host ?? string.Empty, out parsed)
                || parsed.AddressFamily != AddressFamily.InterNetwork)
            {
                return ProbeOutcome.Failure("other", 0);
            }
            int t0 = Environment.TickCount;
            try
            {
                using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // The option is set before BeginConnect so that the connect attempt itself
                    // uses the chosen interface.
                    socket.SetSocketOption(
                        SocketOptionLevel.IP,
                        IpUnicastIf,
                        IPAddress.HostToNetworkOrder(bindInterfaceIndex));
                    var ar = socket.BeginConnect(new IPEndPoint(parsed, port), null, null);
                    // On timeout the pending connect is not waited for further; leaving the using
                    // block disposes the socket. The reported elapsed time is timeoutMs itself,
                    // not the measured time.
                    if (!ar.AsyncWaitHandle.WaitOne(timeoutMs))
                    {
                        return ProbeOutcome.Failure("connect_timeout", timeoutMs);
                    }
                    // EndConnect rethrows any connect error as SocketException, and the catch
                    // below maps it to refused, reset, dns, connect_timeout or other.
                    socket.EndConnect(ar);
                    return ProbeOutcome.Success(Environment.TickCount - t0);
                }
            }
            catch (SocketException se)
            {
                return ProbeOutcome.Failure(ClassifySocketError(se.SocketErrorCode), Environment.TickCount - t0);
            }
            catch (Exception)
            {
                return ProbeOutcome.Failure("other", Environment.TickCount - t0);
            }
        }

        /// <summary>
        /// Unbound TCP connect. A literal address of either family connects directly, while a
        /// hostname is first resolved and filtered to usable IPv4 addresses; resolution and connect
        /// share one timeoutMs budget.
        /// </summary>
        public static ProbeOutcome Tcp(string host, int port, int timeoutMs)
        {
            int t0 = Environment.TickCount;
            try
            {
                using (var client = new TcpClient())
                {
                    IAsyncResult ar;
                    IPAddress literal;
                    // Coalescing to empty keeps TryParse away from null; a null host is not a
                    // literal and goes to the resolution branch.
                    if (IPAddress.TryParse(host ?? string.Empty, out literal))
                    {
                        ar = client.BeginConnect(literal, port, null, null);
                    }
                    else
                    {
                        // Hostname: resolve (bounded by timeoutMs) then connect to the usable IPv4 addresses.
                        var resAr = Dns.BeginGetHostAddresses(host, null, null);
                        // Resolution time counts against the same budget; if resolution overruns,
                        // connect_timeout is returned with timeoutMs as elapsed, and no connect is
                        // attempted.
                        if (!resAr.AsyncWaitHandle.WaitOne(timeoutMs))
                        {
                            return ProbeOutcome.Failure("connect_timeout", timeoutMs);
                        }
                        var list = new List<IPAddress>();
                        foreach (var a in Dns.EndGetHostAddresses(resAr))
                        {
                            // IPv6 results and addresses rejected by
                            // NodeReachProbe.IsUsableAddress are dropped; if none remain, the
                            // probe fails as dns with the time spent so far.
                            if (a.AddressFamily == AddressFamily.InterNetwork && NodeReachProbe.IsUsableAddress(a))
                            {
                                list.Add(a);
                            }
                        }
                        if (list.Count == 0)
                        {
                            int elapsedDns = Environment.TickCount - t0;
                            return ProbeOutcome.Failure("dns", elapsedDns);
                        }
                        // The array overload lets TcpClient try each remaining address in turn
                        // under a single async operation, so one wait covers them all.
                        ar = client.BeginConnect(list.ToArray(), port, null, null);
                    }
                    // Only what is left of the budget is waited for. With timeoutMs 3000 and
                    // resolution taking 1200 ms, the connect gets 1800 ms; a spent budget gives a
                    // zero wait, which just checks the handle once.
                    int remaining = timeoutMs - (Environment.TickCount - t0);
                    if (!ar.AsyncWaitHandle.WaitOne(remaining > 0 ? remaining : 0))
                    {
                        // As with a resolution timeout, the full timeoutMs is reported as elapsed
                        // rather than the measured time.
                        return ProbeOutcome.Failure("connect_timeout", timeoutMs);
                    }
                    client.EndConnect(ar);
                    return ProbeOutcome.Success(Environment.TickCount - t0);
                }
            }
            catch (SocketException se)
            {
                return ProbeOutcome.Failure(ClassifySocketError(se.SocketErrorCode), Environment.TickCount - t0);
            }
            catch (Exception)
            {
                return ProbeOutcome.Failure("other", Environment.TickCount - t0);
            }
        }

        /// <summary>
        /// Checks only that the name resolves to at least one address; no connect is made. A null
        /// or empty host, or a non-positive timeout, fails at once as other with 0 ms.
        /// </summary>
        public static ProbeOutcome ResolveName(string host, int timeoutMs)
        {
            if (string.IsNullOrEmpty(host) || timeoutMs <= 0)
            {
                return ProbeOutcome.Failure("other", 0);
            }
            int started = Environment.TickCount;
            // No abort action is passed, so on overrun the blocking Dns.GetHostAddresses call
            // keeps running on its pool thread while the caller has already received
            // connect_timeout.
            return RunWithHardTimeout(
                () =>
                {
                    try
                    {
                        IPAddress[] addresses = Dns.GetHostAddresses(host);
                        int elapsed = Environment.TickCount - started;
                        return addresses != null && addresses.Length > 0
                            ? ProbeOutcome.Success(elapsed)
                            : ProbeOutcome.Failure("dns", elapsed);
                    }
                    catch (SocketException)
                    {
                        // A resolver SocketException counts as dns, while an ArgumentException
                        // from the resolver (a name it rejects outright) counts as other.
                        return ProbeOutcome.Failure(
                            "dns",
                            Environment.TickCount - started);
                    }
                    catch (ArgumentException)
                    {
                        return ProbeOutcome.Failure(
                            "other",
                            Environment.TickCount - started);
                    }
                },
                null,
                timeoutMs);
        }

        // ------------------------------------------------------------------
        // P3 — HTTP GET of a generate_204 endpoint (expect 204 empty), with
        // http://cp.cloudflare.com/generate_204 as the fallback target.
        // ------------------------------------------------------------------
        public static ProbeOutcome Http204ViaTunnel(int timeoutMs)
        {
            // Defaults to allowing the owned primary target, so the hedged primary-plus-fallback
            // path is taken.
            return Http204ViaTunnel(timeoutMs, true);
        }

        public static ProbeOutcome Http204ViaTunnel(int timeoutMs, bool ownedProbeAllowed)
        {
            // A null proxy sets HttpWebRequest.Proxy to null, so the request is sent with no proxy
            // at all rather than through the system default proxy.
            return Http204Hedged(timeoutMs, null, ownedProbeAllowed);
        }

        public static ProbeOutcome Http204ViaProxy(string proxyHostPort, int timeoutMs)
        {
            return Http204ViaProxy(proxyHostPort, timeoutMs, true);
        }

        public static ProbeOutcome Http204ViaProxy(
            string proxyHostPort,
            int timeoutMs,
            bool ownedProbeAllowed)
        {
            // Because these requests carry a non-null Proxy, Fetch tells Reply5xx that a 5xx reply
            // came through the local proxy, which can change how VerifyPolicy classifies it.
            return Http204Hedged(timeoutMs, new WebProxy(proxyHostPort), ownedProbeAllowed);
        }

        /// <summary>
        /// HTTP GET url expecting 204. Fetch() runs on a pool thread guarded by
        /// RunWithHardTimeout, so the call returns within timeoutMs+500 and the
        /// HttpWebRequest is Abort()ed on overrun.
        /// </summary>
        public static ProbeOutcome Http204(string url, int timeoutMs, IWebProxy proxy)
        {
            // The start tick is taken before the request is built, so ElapsedMs includes request
            // setup time.
            int t0 = Environment.TickCount;
            HttpWebRequest req = CreateProbeRequest(url, timeoutMs, proxy);
            // CreateProbeRequest returns null instead of throwing; that becomes an other failure
            // here without starting a pool thread.
            if (req == null)
            {
                return ProbeOutcome.Failure("other", Environment.TickCount - t0);
            }
            HttpWebRequest capturedRequest = req;
            return RunWithHardTimeout(
                // Public standalone probe: no owner has declared its authenticity.
                () => Fetch(capturedRequest, t0, false),
                () => AbortQuietly(capturedRequest),
                timeoutMs);
        }

        /// <summary>
        /// Both requests are built up front and share one start tick, so each leg's ElapsedMs is
        /// measured from the start of the whole hedged call, not from that leg's own launch.
        /// </summary>
        private static ProbeOutcome Http204Hedged(
            int timeoutMs,
            IWebProxy proxy,
            bool ownedProbeAllowed)
        {
            int started = Environment.TickCount;
            HttpWebRequest fallback = CreateProbeRequest(
                "http://cp.cloudflare.com/generate_204",
                timeoutMs,
                proxy);
            // With the owned target disallowed, the primary request is never created or contacted.
            // Only the fallback runs, and FallbackOnlyOutcome reports the primary leg as skip.
            if (!ownedProbeAllowed)
            {
                if (fallback == null)
                {
                    return FallbackOnlyOutcome(
                        ProbeOutcome.Failure("other", 0));
                }
                HttpWebRequest request = fallback;
                return FallbackOnlyOutcome(RunWithHardTimeout(
                    () => Fetch(request, started, false),
                    () => AbortQuietly(request),
                    timeoutMs));
            }
            HttpWebRequest primary = CreateProbeRequest(
                "https://probe.service.example/app/v1/generate_204",
                timeoutMs,
                proxy);
            // The primary (owned target, classified with its X-Via-Tunnel header) starts at once.
            // The fallback starts after 1000 ms, or as soon as the primary finishes without
            // success. A null request becomes an other failure inside its own leg, so the hedge
            // still moves on to the other leg.
            return RunHedged(
                () => primary == null
                    ? ProbeOutcome.Failure(
                        "other",
                        Environment.TickCount - started)
                    : Fetch(primary, started, true),
                () => AbortQuietly(primary),
                () => fallback == null
                    ? ProbeOutcome.Failure(
                        "other",
                        Environment.TickCount - started)
                    : Fetch(fallback, started, false),
                () => AbortQuietly(fallback),
                timeoutMs,
                1000);
        }

        /// <summary>
        /// Any failure while building the request, including one from SecureTransport.Ensure,
        /// yields null rather than an exception; callers turn that null into an other failure.
        /// </summary>
        private static HttpWebRequest CreateProbeRequest(
            string url,
            int timeoutMs,
            IWebProxy proxy)
        {
            try
            {
                SecureTransport.Ensure();
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Proxy = proxy;
                req.Method = "GET";
                req.Timeout = timeoutMs;      // bounds each stage incl. response headers.
                req.ReadWriteTimeout = timeoutMs; // per-read: bounds slow-loris body drips.
                // Redirects are not followed, so the status judged is the target's own reply, not
                // that of wherever it points.
                req.AllowAutoRedirect = false;
                // With keep-alive off, each probe uses a fresh connection instead of reusing one
                // pooled from an earlier probe, so connect failures show up on every run.
                req.KeepAlive = false;
                return req;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Called from abort callbacks while the request may still be in flight on a pool thread;
        /// exceptions from Abort are swallowed so they cannot interrupt the caller's timeout path.
        /// </summary>
        private static void AbortQuietly(HttpWebRequest request)
        {
            if (request == null)
            {
                return;
            }
            try
            {
                request.Abort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs a blocking probe on a pool thread and waits at most timeoutMs
        /// (+500 ms grace). On overrun it calls abort() (e.g. HttpWebRequest.Abort)
        /// and returns connect_timeout so the caller never stalls.
        /// </summary>
        public static ProbeOutcome RunWithHardTimeout(
            Func<ProbeOutcome> probe,
            Action abort,
            int timeoutMs)
        {
            // A null probe fails as other at once; a null abort is allowed and only means nothing
            // is aborted on overrun.
            if (probe == null) return ProbeOutcome.Failure("other", 0);
            int started = Environment.TickCount;
            // A one-slot array lets the pool-thread delegate hand its result back. It is read only
            // after done is signalled; after an overrun it is never read, and a late result is
            // simply discarded.
            var box = new ProbeOutcome[1];
            var done = new ManualResetEvent(false);
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    box[0] = probe();
                }
                catch (Exception)
                {
                    box[0] = ProbeOutcome.Failure(
                        "other",
                        Environment.TickCount - started);
                }
                finally
                {
                    try { done.Set(); } catch (ObjectDisposedException) { }
                }
            });
            // The 500 ms grace past timeoutMs lets the probe's own timeouts, such as
            // HttpWebRequest.Timeout, fire and be classified first. Only a probe still running
            // after timeoutMs + 500 is aborted and reported as connect_timeout.
            if (!done.WaitOne(timeoutMs + 500))
            {
                if (abort != null) abort();
                return ProbeOutcome.Failure("connect_timeout", timeoutMs);
            }
            // box[0] is null here only when the probe returned null, and that is reported as
            // other.
            return box[0] ?? ProbeOutcome.Failure(
                "other",
                Environment.TickCount - started);
        }

        /// <summary>
        /// Status code of one hedged probe leg: idle when it was not started,
        /// pending while it has no result, otherwise ok or its error code.
        /// </summary>
        public static string TargetCode(bool started, ProbeOutcome outcome)
        {
            // Examples: TargetCode(true, null) is pending, a failed outcome with error dns gives
            // dns, and a failed outcome whose Error is null gives other.
            if (!started)
            {
                return "idle";
            }
            return outcome == null
                ? "pending"
                : (outcome.Ok ? "ok" : (outcome.Error ?? "other"));
        }

        /// <summary>
        /// Wraps the outcome of a fallback-only run: the primary target is
        /// reported as skipped, and a success is marked as reached via the fallback.
        /// </summary>
        public static ProbeOutcome FallbackOnlyOutcome(ProbeOutcome fallbackOutcome)
        {
            // A null input is treated as an other failure with 0 ms.
            ProbeOutcome fallback = fallbackOutcome ??
                ProbeOutcome.Failure("other", 0);
            string fallbackCode = TargetCode(true, fallback);
            // A success is rebuilt through SuccessViaFallback so FallbackUsed is set; only
            // ElapsedMs is taken from it, so its Non204, RateLimited and status fields are not
            // carried over. A failure keeps all of its fields and only gains the target codes.
            return fallback.Ok
                ? ProbeOutcome.SuccessViaFallback(fallback.ElapsedMs)
                    .WithTargets("skip", fallbackCode)
                : fallback.WithTargets("skip", fallbackCode);
        }

        /// <summary>
        /// Runs <paramref name="primary"/> immediately, starts the fallback once the
        /// primary has finished or after <paramref name="hedgeDelayMs"/>, without
        /// cancelling the primary, and returns the first successful result. When both
        /// fail, VerifyPolicy picks the most informative failure. When the deadline
        /// (timeoutMs + 500) expires, <paramref name="abortPrimary"/> and
        /// <paramref name="abortFallback"/> are invoked for the started legs.
        /// </summary>
        public static ProbeOutcome RunHedged(
            Func<ProbeOutcome> primary,
            Action abortPrimary,
            Func<ProbeOutcome> fallback,
            Action abortFallback,
            int timeoutMs,
            int hedgeDelayMs)
        {
            // A missing leg or a non-positive timeout fails immediately with both legs reported
            // idle, since neither was started.
            if (primary == null || fallback == null || timeoutMs <= 0)
            {
                return ProbeOutcome.Failure("other", 0).WithTargets("idle", "idle");
            }
            if (hedgeDelayMs < 0)
            {
                hedgeDelayMs = 0;
            }
            int started = Environment.TickCount;
            // All the shared state below is written by pool threads under gate and read by this
            // loop under gate; changed wakes the loop whenever a leg finishes.
            var gate = new object();
            var done = new bool[2];
            var outcomes = new ProbeOutcome[2];
            // completionOrder gets 1 for the first leg to finish and 2 for the second, so if both
            // have succeeded by the time the loop looks, the earlier one wins.
            var completionOrder = new int[2];
            int completionSequence = 0;
            bool fallbackStarted = false;
            var changed = new AutoResetEvent(false);
            Action<int, Func<ProbeOutcome>> launch = (index, probe) =>
            {
                ThreadPool.QueueUserWorkItem(delegate
                {
                    ProbeOutcome result;
                    try
                    {
                        // A null result from a leg becomes an other failure, so a finished leg
                        // always has a non-null outcome.
                        result = probe() ?? ProbeOutcome.Failure("other", 0);
                    }
                    catch (Exception)
                    {
                        result = ProbeOutcome.Failure("other", Environment.TickCount - started);
                    }
                    lock (gate)
                    {
                        outcomes[index] = result;
                        done[index] = true;
                        completionSequence++;
                        completionOrder[index] = completionSequence;
                    }
                    // The event is set outside the lock. AutoResetEvent keeps one pending signal,
                    // so a completion that arrives before the loop waits is not lost.
                    changed.Set();
                });
            };
            // Only the primary starts now; the loop below decides when to launch the fallback.
            launch(0, primary);
            // Example: timeoutMs 5000 gives a 5500 ms deadline, the same grace that
            // RunWithHardTimeout uses.
            int deadline = timeoutMs + 500;
            while (true)
            {
                ProbeOutcome winner = null;
                bool winnerIsFallback = false;
                bool startFallback = false;
                bool bothFailed = false;
                ProbeOutcome failure = null;
                string primaryCode;
                string fallbackCode;
                int elapsed = Environment.TickCount - started;
                if (elapsed < 0)
                {
                    elapsed = 0;
                }
                lock (gate)
                {
                    bool primaryOk = done[0] && outcomes[0] != null && outcomes[0].Ok;
                    bool fallbackOk = done[1] && outcomes[1] != null && outcomes[1].Ok;
                    // The primary wins if it succeeded and the fallback either has not succeeded
                    // or finished later.
                    if (primaryOk && (!fallbackOk || completionOrder[0] < completionOrder[1]))
                    {
                        winner = outcomes[0];
                    }
                    else if (fallbackOk)
                    {
                        winner = outcomes[1];
                        winnerIsFallback = true;
                    }
                    else
                    {
                        // The fallback is started once: when the primary has finished (necessarily
                        // without success at this point) or when hedgeDelayMs has passed,
                        // whichever comes first. With hedgeDelayMs 1000, a primary failing at 300
                        // ms starts the fallback at about 300 ms, and a primary still running
                        // starts it at about 1000 ms.
                        if (!fallbackStarted && (done[0] || elapsed >= hedgeDelayMs))
                        {
                            fallbackStarted = true;
                            startFallback = true;
                        }
                        // Both legs are done and neither succeeded; VerifyPolicy chooses which
                        // failure to report.
                        if (done[0] && done[1])
                        {
                            bothFailed = true;
                            failure = VerifyPolicy.SelectInformativeProbeFailure(outcomes[0], outcomes[1]);
                        }
                    }
                    // The codes are taken in the same locked snapshot as the decision, so the
                    // reported leg states match the outcome chosen.
                    primaryCode = TargetCode(true, done[0] ? outcomes[0] : null);
                    fallbackCode = TargetCode(fallbackStarted, done[1] ? outcomes[1] : null);
                }
                if (startFallback)
                {
                    // The launch happens outside the lock so that queueing the work item does not
                    // run while gate is held.
                    launch(1, fallback);
                }
                if (winner != null)
                {
                    if (winnerIsFallback)
                    {
                        // A fallback win aborts the primary request, which may still be running
                        // because it was never cancelled when the fallback started.
                        SafeAbort(abortPrimary);
                        return ProbeOutcome.SuccessViaFallback(winner.ElapsedMs)
                            .WithTargets(primaryCode, fallbackCode);
                    }
                    // The fallback is aborted only if it was launched; an unlaunched leg's request
                    // was never sent.
                    if (fallbackStarted)
                    {
                        SafeAbort(abortFallback);
                    }
                    return winner.WithTargets(primaryCode, fallbackCode);
                }
                if (bothFailed)
                {
                    // The chosen failure reports the total hedged time as ElapsedMs, not that
                    // leg's own time.
                    int total = Environment.TickCount - started;
                    if (total < 0)
                    {
                        total = 0;
                    }
                    return (failure ?? ProbeOutcome.Failure("other", 0))
                        .WithElapsed(total)
                        .WithTargets(primaryCode, fallbackCode);
                }
                if (elapsed >= deadline)
                {
                    ProbeOutcome primaryOutcome;
                    ProbeOutcome fallbackOutcome;
                    // The legs are read again under the lock because one may have finished since
                    // the snapshot above; a success that has just arrived is still returned below
                    // instead of a timeout.
                    lock (gate)
                    {
                        primaryOutcome = done[0] ? outcomes[0] : null;
                        fallbackOutcome = done[1] ? outcomes[1] : null;
                        primaryCode = TargetCode(true, primaryOutcome);
                        fallbackCode = TargetCode(fallbackStarted, fallbackOutcome);
                    }
                    SafeAbort(abortPrimary);
                    if (fallbackStarted)
                    {
                        SafeAbort(abortFallback);
                    }
                    if (primaryOutcome != null && primaryOutcome.Ok)
                    {
                        return primaryOutcome.WithTargets(primaryCode, fallbackCode);
                    }
                    if (fallbackOutcome != null && fallbackOutcome.Ok)
                    {
                        return ProbeOutcome.SuccessViaFallback(fallbackOutcome.ElapsedMs)
                            .WithTargets(primaryCode, fallbackCode);
                    }
                    // Otherwise the failure is chosen among the primary's, the fallback's and a
                    // connect_timeout for the whole run; unfinished legs are passed to
                    // VerifyPolicy as null.
                    return VerifyPolicy.SelectInformativeProbeFailure(
                            VerifyPolicy.SelectInformativeProbeFailure(primaryOutcome, fallbackOutcome),
                            ProbeOutcome.Failure("connect_timeout", timeoutMs))
                        .WithElapsed(elapsed)
                        .WithTargets(primaryCode, fallbackCode);
                }
                // Sleep until the deadline, or until the hedge delay if the fallback is still
                // waiting to start; any leg completion wakes the loop earlier. Example: at elapsed
                // 200 with hedgeDelayMs 1000 and deadline 5500, the wait is 800 ms.
                int wait = deadline - elapsed;
                if (!fallbackStarted && elapsed < hedgeDelayMs)
                {
                    wait = Math.Min(wait, hedgeDelayMs - elapsed);
                }
                changed.WaitOne(Math.Max(1, wait));
            }
        }

        /// <summary>
        /// Same swallow-all wrapper as AbortQuietly, for the abort callbacks that are handed to
        /// RunHedged.
        /// </summary>
        private static void SafeAbort(Action abort)
        {
            if (abort == null)
            {
                return;
            }
            try
            {
                abort();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns one request into an outcome. A completed response is judged by its status and
        /// whether the body is empty, and an owned target is also judged by its X-Via-Tunnel
        /// header. HTTP error statuses arrive as WebException and go through RateLimitedReply, then
        /// Reply5xx, then the generic ClassifyWebException mapping. started is the caller's start
        /// tick, so elapsed includes setup and any hedge wait.
        /// </summary>
        private static ProbeOutcome Fetch(HttpWebRequest request, int started, bool ownedTarget)
        {
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    int status = (int)response.StatusCode;
                    // Example: a 204 with an empty body, or a 200 with Content-Length 0, gives
                    // emptySuccess true; a 200 with a body gives false. What that means for the
                    // result is decided by VerifyPolicy.
                    bool emptySuccess = status >= 200 && status < 300 && HasEmptyBody(response);
                    return ownedTarget
                        ? VerifyPolicy.ClassifyOwnedTunnelHttpProbe(
                            status,
                            emptySuccess,
                            response.Headers["X-Via-Tunnel"],
                            Environment.TickCount - started)
                        : VerifyPolicy.ClassifyTunnelHttpProbe(
                            status,
                            emptySuccess,
                            Environment.TickCount - started);
                }
            }
            catch (WebException we)
            {
                // The error response is disposed after the helpers below have read it; a null
                // Response is fine in a using.
                using (we.Response)
                {
                    ProbeOutcome rateLimited = RateLimitedReply(we, ownedTarget, Environment.TickCount - started);
                    if (rateLimited != null)
                    {
                        return rateLimited;
                    }
                    // request.Proxy != null is how a proxied request is recognised here; requests
                    // built with a null proxy count as direct.
                    return Reply5xx(we, request.Proxy != null, ownedTarget, Environment.TickCount - started)
                        ?? ProbeOutcome.Failure(ClassifyWebException(we), Environment.TickCount - started);
                }
            }
            catch (Exception)
            {
                return ProbeOutcome.Failure("other", Environment.TickCount - started);
            }
        }

        /// <summary>
        /// Only protocol errors that carry an HTTP response are examined. VerifyPolicy decides from
        /// the status, Server and X-Via-Tunnel whether this is a rate-limit reply, and null means
        /// Fetch keeps classifying.
        /// </summary>
        private static ProbeOutcome RateLimitedReply(WebException ex, bool ownedTarget, int elapsedMs)
        {
            if (ex == null || ex.Status != WebExceptionStatus.ProtocolError)
            {
                return null;
            }
            var response = ex.Response as HttpWebResponse;
            if (response == null)
            {
                return null;
            }
            try
            {
                return VerifyPolicy.ClassifyOwnedRateLimitReply(
                    (int)response.StatusCode,
                    response.Headers["Server"],
                    response.Headers["X-Via-Tunnel"],
                    ownedTarget,
                    elapsedMs);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Handles only protocol errors with status 500 or above; lower statuses return null and
        /// fall through to ClassifyWebException.
        /// </summary>
        private static ProbeOutcome Reply5xx(WebException ex, bool viaLocalProxy, bool ownedTarget, int elapsedMs)
        {
            if (ex == null || ex.Status != WebExceptionStatus.ProtocolError)
            {
                return null;
            }
            var response = ex.Response as HttpWebResponse;
            if (response == null || (int)response.StatusCode < 500)
            {
                return null;
            }
            // Header or body read failures are ignored, leaving server or head null, so the 5xx is
            // still classified with whatever was read.
            string server = null;
            string head = null;
            try
            {
                server = response.Headers["Server"];
                using (Stream body = response.GetResponseStream())
                {
                    if (body != null)
                    {
                        // At most the first 64 bytes from a single Read are kept. read can be
                        // fewer, and SanitizeReplyBytes is given the count actually read.
                        var buffer = new byte[64];
                        int read = body.Read(buffer, 0, buffer.Length);
                        head = VerifyPolicy.SanitizeReplyBytes(buffer, read);
                    }
                }
            }
            catch (Exception)
            {
            }
            return VerifyPolicy.Classify5xxReply(
                (int)response.StatusCode,
                server,
                head,
                viaLocalProxy,
                ownedTarget,
                elapsedMs);
        }

        /// <summary>
        /// Uses Content-Length when the reply has one. HttpWebResponse reports -1 when it is
        /// absent, and then one byte is read to check. A null response or any read error counts as
        /// not empty.
        /// </summary>
        public static bool HasEmptyBody(HttpWebResponse response)
        {
            if (response == null)
            {
                return false;
            }
            try
            {
                if (response.ContentLength == 0L)
                {
                    return true;
                }
                if (response.ContentLength > 0L)
                {
                    return false;
                }
                using (Stream body = response.GetResponseStream())
                {
                    if (body == null)
                    {
                        return true;
                    }
                    var probe = new byte[1];
                    // Reading the byte consumes it from the stream, and the using block disposes
                    // the stream afterwards.
                    return body.Read(probe, 0, 1) <= 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Maps connect-time socket errors to the probe status codes; anything not listed here,
        /// such as NetworkUnreachable, becomes other.
        /// </summary>
        public static string ClassifySocketError(SocketError error)
        {
            switch (error)
            {
                case SocketError.TimedOut:
                    return "connect_timeout";
                case SocketError.ConnectionRefused:
                    return "refused";
                case SocketError.ConnectionAborted:
                case SocketError.ConnectionReset:
                    return "reset";
                case SocketError.HostNotFound:
                case SocketError.TryAgain:
                case SocketError.NoData:
                    return "dns";
                default:
                    return "other";
            }
        }

        /// <summary>
        /// Maps HttpWebRequest failures onto the same code set as the TCP probes, plus tls,
        /// http_5xx and no_204.
        /// </summary>
        public static string ClassifyWebException(WebException ex)
        {
            if (ex == null)
            {
                return "other";
            }
            switch (ex.Status)
            {
                case WebExceptionStatus.Timeout:
                    return "connect_timeout";
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return "dns";
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return "tls";
                case WebExceptionStatus.ConnectionClosed:
                    return "reset";
                case WebExceptionStatus.ConnectFailure:
                {
                    // A connect failure defers to the inner SocketException when there is one;
                    // without one it is reported as refused.
                    var inner = ex.InnerException as SocketException;
                    if (inner == null)
                    {
                        return "refused";
                    }
                    return ClassifySocketError(inner.SocketErrorCode);
                }
                case WebExceptionStatus.ProtocolError:
                {
                    // A protocol error is an HTTP reply with an error status: 500 and up is
                    // http_5xx, and any lower one, such as 404, is no_204.
                    var response = ex.Response as HttpWebResponse;
                    if (response != null && (int)response.StatusCode >= 500)
                    {
                        return "http_5xx";
                    }
                    return "no_204";
                }
                default:
                    return "other";
            }
        }
    }

    /// <summary>
    /// Outcome of one NetProbes method call. <see cref="FallbackUsed"/> records
    /// that the primary generate_204 endpoint could not produce the result and
    /// the fallback target was used. Hedged probes record each leg's status code
    /// in <see cref="PrimaryError"/>/<see cref="FallbackError"/>.
    /// </summary>
    public sealed class ProbeOutcome
    {
        /// <summary>
        /// The public constructors set only the basic fields; the private chain fills status,
        /// server, head, origin and rate-limit with 0, null, null, Remote and false.
        /// </summary>
        public ProbeOutcome(bool ok, string error, int elapsedMs)
            : this(ok, error, elapsedMs, false, false)
        {
        }

        public ProbeOutcome(bool ok, string error, int elapsedMs, bool non204)
            : this(ok, error, elapsedMs, non204, false)
        {
        }

        private ProbeOutcome(
            bool ok,
            string error,
            int elapsedMs,
            bool non204,
            bool fallbackUsed)
            : this(ok, error, elapsedMs, non204, fallbackUsed, null, null)
        {
        }

        private ProbeOutcome(
            bool ok,
            string error,
            int elapsedMs,
            bool non204,
            bool fallbackUsed,
            string primaryError,
            string fallbackError)
            : this(
                ok,
                error,
                elapsedMs,
                non204,
                fallbackUsed,
                primaryError,
                fallbackError,
                0,
                null,
                null,
                Http5xxOrigin.Remote,
                false)
        {
        }

        private ProbeOutcome(
            bool ok,
            string error,
            int elapsedMs,
            bool non204,
            bool fallbackUsed,
            string primaryError,
            string fallbackError,
            int statusCode,
            string respServer,
            string respHead,
            Http5xxOrigin origin,
            bool rateLimited)
        {
            RateLimited = rateLimited;
            Ok = ok;
            Error = error;
            // Negative elapsed values are clamped to zero, so every outcome reports 0 ms or more.
            ElapsedMs = elapsedMs < 0 ? 0 : elapsedMs;
            Non204 = non204;
            FallbackUsed = fallbackUsed;
            PrimaryError = primaryError;
            FallbackError = fallbackError;
            StatusCode = statusCode;
            RespServer = respServer;
            RespHead = respHead;
            Http5xxOrigin = origin;
        }

        public bool Ok { get; private set; }
        /// <summary>The remote answered 429: a success for liveness, but
        /// generate_204 was not strictly observed.</summary>
        public bool RateLimited { get; private set; }
        /// <summary>
        /// StatusCode, RespServer, RespHead and Http5xxOrigin get non-default values only through
        /// Failure5xx and SuccessRateLimited; the With methods copy them unchanged.
        /// </summary>
        public int StatusCode { get; private set; }
        public string RespServer { get; private set; }
        public string RespHead { get; private set; }
        public Http5xxOrigin Http5xxOrigin { get; private set; }
        public string Error { get; private set; }
        public int ElapsedMs { get; private set; }
        public bool Non204 { get; private set; }
        public bool FallbackUsed { get; private set; }
        public string PrimaryError { get; private set; }
        public string FallbackError { get; private set; }

        /// <summary>
        /// Outcomes are immutable: WithTargets and WithElapsed return copies with one part replaced
        /// and every other field carried over.
        /// </summary>
        public ProbeOutcome WithTargets(string primaryError, string fallbackError)
        {
            return new ProbeOutcome(
                Ok,
                Error,
                ElapsedMs,
                Non204,
                FallbackUsed,
                primaryError,
                fallbackError,
                StatusCode,
                RespServer,
                RespHead,
                Http5xxOrigin,
                RateLimited);
        }

        public ProbeOutcome WithElapsed(int elapsedMs)
        {
            // The new elapsed value goes through the same constructor, so a negative value is
            // clamped to zero here too.
            return new ProbeOutcome(
                Ok,
                Error,
                elapsedMs,
                Non204,
                FallbackUsed,
                PrimaryError,
                FallbackError,
                StatusCode,
                RespServer,
                RespHead,
                Http5xxOrigin,
                RateLimited);
        }

        public static ProbeOutcome Failure5xx(
            string error,
            int elapsedMs,
            int statusCode,
            string respServer,
            string respHead,
            Http5xxOrigin origin)
        {
            // A null error becomes other, as in Failure.
            return new ProbeOutcome(
                false,
                error ?? "other",
                elapsedMs,
                false,
                false,
                null,
                null,
                statusCode,
                respServer,
                respHead,
                origin,
                false);
        }

        public static ProbeOutcome Success(int elapsedMs)
        {
            return new ProbeOutcome(true, null, elapsedMs);
        }

        public static ProbeOutcome SuccessRateLimited(int elapsedMs)
        {
            // Counts as a success with StatusCode 429 and RateLimited set; Error stays null
            // because Ok is true.
            return new ProbeOutcome(
                true,
                null,
                elapsedMs,
                false,
                false,
                null,
                null,
                429,
                null,
                null,
                Http5xxOrigin.Remote,
                true);
        }

        public static ProbeOutcome Success(int elapsedMs, bool non204)
        {
            return new ProbeOutcome(true, null, elapsedMs, non204);
        }

        public static ProbeOutcome SuccessViaFallback(int elapsedMs)
        {
            // Sets FallbackUsed; RunHedged and FallbackOnlyOutcome use this factory when the
            // fallback leg provides the success.
            return new ProbeOutcome(true, null, elapsedMs, false, true);
        }

        public static ProbeOutcome Failure(string error, int elapsedMs)
        {
            // Every failure gets a non-null error code, which TargetCode and the hedged-run
            // reporting rely on.
            return new ProbeOutcome(false, error ?? "other", elapsedMs);
        }
    }

    /// <summary>
    /// A single TCP probe target: host, port and the network-interface index to bind
    /// via IP_UNICAST_IF. BindInterfaceIndex = 0 means default routing.
    /// </summary>
    public sealed class ProbeTarget
    {
        public ProbeTarget(string host, int port) : this(host, port, 0) { }

        public ProbeTarget(string host, int port, int bindInterfaceIndex)
        {
            // A null host becomes empty and a negative index becomes 0, so Tcp's
            // bindInterfaceIndex <= 0 check sends such a target down the unbound path.
            Host = host ?? string.Empty;
            Port = port;
            BindInterfaceIndex = bindInterfaceIndex < 0 ? 0 : bindInterfaceIndex;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public int BindInterfaceIndex { get; private set; }
    }

    /// <summary>
    /// Verification plan for one node: the node's advertised endpoint for P1, whether
    /// P2 goes through the local proxy and its port, the ordered targets for P3, and
    /// whether the owned generate_204 probe may be used.
    /// </summary>
    public sealed class VerifyPlan
    {
        /// <summary>
        /// Defaults ownedProbeAllowed to true.
        /// </summary>
        public VerifyPlan(
            string nodeName,
            string p1Host,
            int p1Port,
            bool p2ViaLocalProxy,
            int localHttpPort,
            System.Collections.Generic.IList<ProbeTarget> p3Targets)
            : this(nodeName, p1Host, p1Port, p2ViaLocalProxy, localHttpPort, p3Targets, true)
        {
        }

        public VerifyPlan(
            string nodeName,
            string p1Host,
            int p1Port,
            bool p2ViaLocalProxy,
            int localHttpPort,
            System.Collections.Generic.IList<ProbeTarget> p3Targets,
            bool ownedProbeAllowed)
        {
            NodeName = nodeName ?? string.Empty;
            P1Host = p1Host ?? string.Empty;
            P1Port = p1Port;
            P2ViaLocalProxy = p2ViaLocalProxy;
            LocalHttpPort = localHttpPort;
            // The targets are copied into a new list before being wrapped, so later changes to the
            // caller's list do not show through; a null list gives an empty collection.
            P3Targets = new System.Collections.ObjectModel.ReadOnlyCollection<ProbeTarget>(
                new System.Collections.Generic.List<ProbeTarget>(p3Targets ?? new System.Collections.Generic.List<ProbeTarget>()));
            OwnedProbeAllowed = ownedProbeAllowed;
        }

        public string NodeName { get; private set; }
        public string P1Host { get; private set; }
        public int P1Port { get; private set; }
        public bool P2ViaLocalProxy { get; private set; }
        public int LocalHttpPort { get; private set; }
        /// <summary>Ordered (host, port, bind interface) targets for P3.</summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<ProbeTarget> P3Targets { get; private set; }
        public bool OwnedProbeAllowed { get; private set; }
    }
}
