using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Checks a subscription address (the "access key" a user may paste into the settings, or the
    /// one the account gives): an absolute http(s) address with a host.
    /// </summary>
    public static class SubscriptionKey
    {
        /// <summary>The problem of the value; <paramref name="canonical"/> is the trimmed address when there is none.</summary>
        public static SubUrlProblem Inspect(string value, out string canonical)
        {
            canonical = null;
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return SubUrlProblem.Empty;
            Uri uri;
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || text.IndexOf("://", StringComparison.Ordinal) < 0)
                return SubUrlProblem.NotAUrl;
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return SubUrlProblem.BadScheme;
            if (string.IsNullOrEmpty(uri.Host)) return SubUrlProblem.NoHost;
            canonical = text;
            return SubUrlProblem.None;
        }

        /// <summary>The log word of a problem.</summary>
        public static string Wire(SubUrlProblem problem)
        {
            switch (problem)
            {
                case SubUrlProblem.None: return "none";
                case SubUrlProblem.Empty: return "empty";
                case SubUrlProblem.NotAUrl: return "not_a_url";
                case SubUrlProblem.BadScheme: return "bad_scheme";
                case SubUrlProblem.NoHost: return "no_host";
                default: return problem.ToString().ToLowerInvariant();
            }
        }

        /// <summary>The log line of a rejected address; <paramref name="manual"/> tells the settings key from the account's.</summary>
        public static string LogLine(bool manual, SubUrlProblem problem)
        {
            return "sub_url rejected source=" + (manual ? "manual" : "account") + " problem=" + Wire(problem);
        }
    }
}
