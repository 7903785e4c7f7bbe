using System;
using System.Globalization;
using System.Net;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// Fetches the subscription and waits out "activating" answers. While the activation window
    /// is open the fetch is repeated until the links come or the window closes; without an open
    /// window only a short grace of <see cref="GraceAttempts"/> fetches is given, and none when
    /// a kept copy can be used instead (<see cref="HasFallback"/>).
    /// </summary>
    public sealed class SubscriptionActivationLoop
    {
        /// <summary>Pause between fetches (the server's Retry-After while issuing).</summary>
        public const int RetryDelayMs = 3000;

        /// <summary>Fetches without an open window.</summary>
        public const int GraceAttempts = 3;

        private readonly SubscriptionActivationWindow _window;

        public SubscriptionActivationLoop(SubscriptionActivationWindow window)
        {
            _window = window ?? new SubscriptionActivationWindow();
            Sleep = Thread.Sleep;
        }

        public Action<int> Sleep { get; set; }
        public Func<bool> Cancelled { get; set; }
        public Func<bool> HasFallback { get; set; }
        public Action<string> Log { get; set; }
        /// <summary>Called once when the first "activating" answer comes.</summary>
        public Action Activating { get; set; }

        /// <summary>The first answer with links or a final state; null when cancelled.
        /// Throws <see cref="SubscriptionActivatingException"/> when waiting ends first.</summary>
        public SubscriptionResult Run(Func<SubscriptionResult> fetch)
        {
            bool announced = false;
            for (int attempt = 1; ; attempt++)
            {
                if (IsCancelled()) return null;
                int status;
                SubscriptionResult result;
                try
                {
                    result = fetch();
                    if (result == null || !result.Activating) return result;
                    status = result.HttpStatus;
                }
                catch (WebException ex) when (SubscriptionActivation.IsActivatingStatus(ApiRetry.HttpStatusOf(ex)))
                {
                    status = ApiRetry.HttpStatusOf(ex);
                    if (ex.Response != null) ex.Response.Close();
                }
                if (!announced)
                {
                    announced = true;
                    Activating?.Invoke();
                }
                Write("sub_activation wait attempt=" + attempt.ToString(CultureInfo.InvariantCulture)
                    + " " + SubscriptionActivation.OutcomeWord(status));
                string stop = StopReason(attempt);
                if (stop != null)
                {
                    Write("sub_activation stop=" + stop);
                    throw new SubscriptionActivatingException(status, attempt, stop);
                }
                Sleep?.Invoke(RetryDelayMs);
            }
        }

        /// <summary>
        /// Reads the subscription again after an answer from a too old copy. The new answer wins;
        /// when it cannot be had, <paramref name="first"/> stays. Null when cancelled.
        /// </summary>
        public SubscriptionResult Refetch(Func<SubscriptionResult> fetch, SubscriptionResult first)
        {
            try
            {
                SubscriptionResult again = Run(fetch);
                if (again == null && IsCancelled()) return null;
                return again ?? first;
            }
            catch (Exception ex) when (ex is WebException || ex is ApiException || ex is SubscriptionActivatingException || ex is System.IO.IOException)
            {
                Write("sub_refetch_fail " + ex.GetType().Name + " — keeping the first answer");
                return first;
            }
        }

        private string StopReason(int attempt)
        {
            if (_window.IsOpen(Environment.TickCount)) return null;
            if (HasFallback != null && HasFallback()) return "fallback";
            if (attempt >= GraceAttempts) return _window.Reason == null ? "no_window" : "window_closed";
            return null;
        }

        private bool IsCancelled()
        {
            return Cancelled != null && Cancelled();
        }

        private void Write(string line)
        {
            Log?.Invoke(line);
        }
    }
}
