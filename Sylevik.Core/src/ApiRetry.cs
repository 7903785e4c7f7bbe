using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// The automatic repeat of API calls. A GET is repeated after any failure that says nothing
    /// about the request itself (no answer, 408, 502/503/504); a call that changes state (POST,
    /// DELETE, …) only when it is certain the request never left (<see cref="IsPreSend"/>), so a
    /// payment or an account is never created twice by a repeat.
    /// </summary>
    public static class ApiRetry
    {
        /// <summary>The repeats of one call: the pauses before the second and later attempts.</summary>
        public sealed class RetrySchedule
        {
            internal RetrySchedule(bool idempotent, int[] delaysMs)
            {
                Idempotent = idempotent;
                DelaysMs = delaysMs;
            }

            /// <summary>The call may be repeated after an answerless failure (a GET).</summary>
            public bool Idempotent { get; }

            /// <summary>Pause before attempt 2, 3, …; its length is the number of repeats.</summary>
            public int[] DelaysMs { get; }
        }

        private static readonly int[] Delays = { 700, 2000 };

        /// <summary>The schedule for a method and path (query included).</summary>
        public static RetrySchedule Schedule(string method, string pathAndQuery)
        {
            bool idempotent = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase)
                || string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);
            return new RetrySchedule(idempotent, Delays);
        }

        /// <summary>Runs <paramref name="call"/> with the schedule's own repeat rule and <see cref="Thread.Sleep(int)"/>.</summary>
        public static T Run<T>(RetrySchedule schedule, Func<T> call)
        {
            Func<Exception, bool> retryWhen = schedule != null && schedule.Idempotent
                ? (Func<Exception, bool>)IsRetryable
                : IsPreSend;
            return Run(schedule, call, Thread.Sleep, retryWhen);
        }

        /// <summary>Runs <paramref name="call"/>; after a failure that <paramref name="retryWhen"/> accepts,
        /// waits with <paramref name="sleep"/> and tries again while the schedule has repeats left.
        /// The last failure is rethrown as it came.</summary>
        public static T Run<T>(RetrySchedule schedule, Func<T> call, Action<int> sleep, Func<Exception, bool> retryWhen)
        {
            int[] delays = schedule == null ? new int[0] : schedule.DelaysMs;
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return call();
                }
                catch (Exception ex) when (attempt < delays.Length && retryWhen != null && retryWhen(ex))
                {
                    if (sleep != null) sleep(delays[attempt]);
                }
            }
        }

        /// <summary>A failure worth repeating for a GET: no answer at all, 408, or a gateway 502/503/504.</summary>
        public static bool IsRetryable(Exception error)
        {
            var api = error as ApiException;
            if (api != null && api.StatusCode != 0)
                return api.StatusCode == 408 || api.StatusCode == 502 || api.StatusCode == 503 || api.StatusCode == 504;
            return IsTransient(error);
        }

        /// <summary>
        /// The request certainly never reached the server: the name did not resolve, the
        /// connection was refused, or TLS failed before any byte of the request was sent.
        /// </summary>
        public static bool IsPreSend(Exception error)
        {
            var status = WebStatusOf(error);
            if (status == null) return false;
            switch (status.Value)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                case WebExceptionStatus.ConnectFailure:
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>The host name could not be resolved.</summary>
        public static bool IsNameResolutionFailure(Exception error)
        {
            var status = WebStatusOf(error);
            return status == WebExceptionStatus.NameResolutionFailure
                || status == WebExceptionStatus.ProxyNameResolutionFailure;
        }

        /// <summary>
        /// A failure of the network rather than an answer of the server: no HTTP response came
        /// (a <see cref="WebException"/> without response, a socket or I/O error, a timeout).
        /// </summary>
        public static bool IsTransient(Exception error)
        {
            for (var e = error; e != null; e = e.InnerException)
            {
                var api = e as ApiException;
                if (api != null && api.StatusCode != 0) return false;
                var web = e as WebException;
                if (web != null) return web.Response == null && web.Status != WebExceptionStatus.ProtocolError;
                if (e is SocketException || e is IOException || e is TimeoutException) return true;
            }
            return false;
        }

        /// <summary>The status of the first <see cref="WebException"/> in the chain; <c>null</c> when there is none.</summary>
        public static WebExceptionStatus? WebStatusOf(Exception error)
        {
            for (var e = error; e != null; e = e.InnerException)
            {
                var web = e as WebException;
                if (web != null) return web.Status;
            }
            return null;
        }

        /// <summary>The HTTP status that a <see cref="WebException"/> carries; 0 when no answer came.</summary>
        public static int HttpStatusOf(WebException error)
        {
            var response = error == null ? null : error.Response as HttpWebResponse;
            return response == null ? 0 : (int)response.StatusCode;
        }
    }
}
