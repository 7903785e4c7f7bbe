using System;

namespace Sylevik.App
{
    // What a failed attempt reports to analytics, as one decision.
    //
    // The two axes are independent: a refusal of the token says nothing about the API
    // (it was answered, so it was reachable), and a transport failure is by definition the
    // API being unreachable.
    internal static class ConnectFailureTelemetry
    {
        public const string ApiUnreachablePrefix = "api unreachable: ";

        /// <summary>
        /// Codes are matched exactly. Null or any unrecognised code counts as an API that answered,
        /// with the event depending only on trialRequested.
        /// </summary>
        public static ConnectFailureVerdict Classify(string code, bool trialRequested)
        {
            var verdict = new ConnectFailureVerdict();
            // A refused token is reported as auth_fail even when a trial was requested.
            if (string.Equals(code, "invalid_token", StringComparison.Ordinal))
            {
                verdict.EventType = "auth_fail";
                return verdict;
            }
            if (string.Equals(code, "network_error", StringComparison.Ordinal))
            {
                verdict.EventType = "connect_fail";
                verdict.ApiUnreachable = true;
                return verdict;
            }
            verdict.EventType = trialRequested ? "trial_request_fail" : "connect_fail";
            return verdict;
        }
    }
}
