/*
 * Classifies a failed update check for logging. Cause reduces the WebExceptionStatus found by
 * ApiRetry to a short word. Wire builds a line that reports the HTTP error, or the network cause
 * with the uplink state, or else the exception type.
 */
using System;
using System.Globalization;
using System.Net;

namespace Sylevik.Core
{
    public static class UpdateCheckFailure
    {
        public const string CauseDns = "dns";
        public const string CauseTimeout = "timeout";
        public const string CauseTls = "tls";
        public const string CauseConnect = "connect";
        public const string CauseClosed = "closed";
        public const string CauseNetwork = "network";

        public static string Cause(Exception error)
        {
            // An error with no web status, and any status not listed below, falls back to
            // "network".
            WebExceptionStatus? status = ApiRetry.WebStatusOf(error);
            if (status == null) return CauseNetwork;
            switch (status.Value)
            {
                case WebExceptionStatus.NameResolutionFailure:
                case WebExceptionStatus.ProxyNameResolutionFailure:
                    return CauseDns;
                case WebExceptionStatus.Timeout:
                    return CauseTimeout;
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return CauseTls;
                case WebExceptionStatus.ConnectFailure:
                    return CauseConnect;
                case WebExceptionStatus.ReceiveFailure:
                case WebExceptionStatus.SendFailure:
                case WebExceptionStatus.ConnectionClosed:
                case WebExceptionStatus.KeepAliveFailure:
                    return CauseClosed;
                default:
                    return CauseNetwork;
            }
        }

        public static bool RequestLeftMachine(Exception error)
        {
            // Only a name-resolution failure is taken to mean nothing was sent; every other error
            // counts as having left the machine.
            return !ApiRetry.IsNameResolutionFailure(error);
        }

        public static string Wire(Exception error, bool uplinkUp)
        {
            if (error == null) return "unknown";
            var api = error as ApiException;
            // This is checked before IsNetwork, so a response carrying an HTTP status is reported
            // as such. For example, an ApiException with an empty Code and status 503 gives
            // "http_error http=503".
            if (api != null && api.StatusCode != 0)
            {
                return (string.IsNullOrEmpty(api.Code) ? "http_error" : api.Code)
                       + " http=" + api.StatusCode.ToString(CultureInfo.InvariantCulture);
            }
            if (IsNetwork(error))
            {
                // For example, a timeout with the uplink down gives "network_error: timeout
                // uplink=no".
                return "network_error: " + Cause(error) + " uplink=" + (uplinkUp ? "yes" : "no");
            }
            return error.GetType().Name;
        }

        public static bool IsNetwork(Exception error)
        {
            return ApiRetry.IsTransient(error);
        }
    }
}
