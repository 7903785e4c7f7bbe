/*
 * Gates a connection attempt on the network being usable. WaitForNetworkReady repeatedly resolves
 * the active backend host within a budget from NetworkReadyPolicy, sleeping between probes in
 * SleepUntilNetworkChange, which WakeNetworkWait can cut short. It gives up when the epoch goes
 * stale or the budget runs out. WaitForStartupNetworkReady separately blocks until restoring the
 * previous session's network settings has finished.
 */
using System;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Event the current sleeping wait blocks on, or null when none is sleeping; read and
        /// written only under _networkWakeSync.
        /// </summary>
        private System.Threading.ManualResetEventSlim? _networkWake;

        // No-op when no one is waiting.
        private void WakeNetworkWait()
        {
            lock (_networkWakeSync)
            {
                _networkWake?.Set();
            }
        }
        /// <summary>
        /// Blames DNS for the host only when the uplink is not known to be absent and at least 20 s
        /// have passed; for example hasLink null with 25000 ms is recorded, while hasLink false is
        /// never recorded.
        /// </summary>
        private static void NoteGateResolveFailure(string host, bool? hasLink, int waitedMs)
        {
            if (hasLink == false || waitedMs < 20_000) return;
            Sylevik.Core.BackendEndpoints.Instance.NoteFailure(host, "dns");
        }

        private bool WaitForNetworkReady(int epoch, string source, long msSinceBoot)
        {
            var hasLink0 = SafeHasAnyUplink();
            // A null uplink result counts as having a link.
            if (!NetworkReadyPolicy.AppliesTo(source, msSinceBoot, hasLink0 != false)) return true;
            int budgetMs = NetworkReadyPolicy.BudgetMs(source, msSinceBoot);

            int start = Environment.TickCount;
            int attempts = 0;
            bool logged = false;

            while (true)
            {
                if (IsStale(epoch))
                {
                    if (logged) AppLog.Write(NetworkReadyPolicy.DoneLine("cancel", Environment.TickCount - start, attempts));
                    return false;
                }

                int elapsed = Environment.TickCount - start;
                // When no time is left for a probe, the probe is skipped and the delay check below
                // ends the loop.
                int wait = NetworkReadyPolicy.ResolveTimeoutFor(NetworkReadyPolicy.RemainingMs(elapsed, budgetMs));
                if (wait > 0)
                {
                    attempts++;
                    string probeHost = BackendEndpoints.Instance.ActiveHost;
                    var probe = NetProbes.ResolveName(probeHost, wait);
                    if (probe.Ok)
                    {
                        if (logged) AppLog.Write(NetworkReadyPolicy.DoneLine("ok", Environment.TickCount - start, attempts));
                        return true;
                    }
                    // Passes total time since start, not this probe's timeout, so only long
                    // outages reach the 20 s threshold.
                    NoteGateResolveFailure(probeHost, hasLink0, Environment.TickCount - start);
                }

                // Logging and the status hint start only after the first failed probe, so a quick
                // success stays silent and writes no done line.
                if (!logged)
                {
                    logged = true;
                    AppLog.Write(NetworkReadyPolicy.StartLine(source, budgetMs, msSinceBoot, hasLink0));
                    SetStatusHint("Ждём сеть…");
                }

                elapsed = Environment.TickCount - start;
                int delay = NetworkReadyPolicy.NextDelayMs(attempts, NetworkReadyPolicy.RemainingMs(elapsed, budgetMs));
                if (delay <= 0)
                {
                    AppLog.Write(NetworkReadyPolicy.DoneLine("timeout", elapsed, attempts));
                    OnUi(() => StartNoInternetWait());
                    FailUnlessStale(epoch, VerifyFailureText(VerifyVerdict.NoInternet));
                    return false;
                }

                SleepUntilNetworkChange(delay);
            }
        }

        private void SleepUntilNetworkChange(int delayMs)
        {
            // A fresh event per sleep, published under the lock so WakeNetworkWait can set it to
            // end the wait early.
            var wake = new System.Threading.ManualResetEventSlim(false);
                lock (_networkWakeSync)
                {
                    _networkWake = wake;
                }
                try
                {
                    wake.Wait(delayMs);
                }
                finally
                {
                    lock (_networkWakeSync)
                    {
                        // Clears the field only if it still holds this event, and disposes under
                        // the lock so a concurrent Set never touches a disposed event.
                        if (ReferenceEquals(_networkWake, wake)) _networkWake = null;
                        wake.Dispose();
                    }
                }
        }

        private bool WaitForStartupNetworkReady(int epoch)
        {
            if (_startupNetworkReady.IsSet) return true;

            SetStatusHint("Возвращаем сетевые настройки");
            int start = Environment.TickCount;
            // Waits up to 25 s for the startup restore to finish.
            bool ready = _startupNetworkReady.Wait(25000);
            int waited = Environment.TickCount - start;
            string status = ready ? "ok" : "timeout";
            string line = "connect_wait_restore status=" + status + " waited_ms=" + waited.ToString(System.Globalization.CultureInfo.InvariantCulture);
            AppLog.Write(line, line);
            if (ready) return true;

            FailUnlessStale(epoch, "Sylevik ещё возвращает сетевые настройки прошлого сеанса. Подождите немного и нажмите «Подключить» ещё раз.");
            return false;
        }
    }
}
