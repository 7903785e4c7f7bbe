using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// How a page the user must see is opened: the payment page, a content link, a help page.
    /// The default browser is preferred; where it is Internet Explorer, missing or gone, an
    /// installed browser takes its place. Every plan ends with the shell, which opens whatever
    /// Windows has registered.
    /// </summary>
    public static class PaymentPageOpen
    {
        /// <summary>
        /// Browsers tried in place of an unusable default, in this order.
        /// </summary>
        private static readonly string[] Alternatives = { "edge", "chrome", "firefox", "yandex", "opera", "brave" };

        /// <summary>
        /// An absolute https address with a host name, no user part and nothing that would
        /// break a command line. Only such an address is handed to a browser.
        /// </summary>
        public static bool IsSafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url) || url.Length > 4096) return false;
            foreach (char c in url)
                if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"') return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            return uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo.Length == 0
                && uri.HostNameType == UriHostNameType.Dns && uri.Host.IndexOf('.') > 0;
        }

        /// <summary>
        /// The plan for a payment page. executablePath finds a browser's program by its slug.
        /// </summary>
        public static PaymentOpenPlan PlanFor(string url, string defaultKind, Func<string, string> executablePath)
        {
            string kind = string.IsNullOrEmpty(defaultKind) ? "none" : defaultKind;
            if (!IsSafeUrl(url)) return new PaymentOpenPlan(PaymentOpenPlanKind.NoUrl, new List<BrowserLaunch>(), kind, null);
            string exe = executablePath == null || kind == "ie" || kind == "none" || kind == "other" ? null : executablePath(kind);
            if (exe != null)
                return new PaymentOpenPlan(PaymentOpenPlanKind.Attempts, Launches(exe, url), kind, null);
            // A browser not known here is still the user's choice; the shell opens it.
            if (kind == "other")
                return new PaymentOpenPlan(PaymentOpenPlanKind.Attempts, AttemptsFor(url), kind, null);
            if (executablePath != null)
            {
                foreach (string alternative in Alternatives)
                {
                    if (alternative == kind) continue;
                    string path = executablePath(alternative);
                    if (path != null)
                        return new PaymentOpenPlan(PaymentOpenPlanKind.Attempts, Launches(path, url), kind, alternative);
                }
            }
            return new PaymentOpenPlan(PaymentOpenPlanKind.NoUsableBrowser, new List<BrowserLaunch>(), kind, null);
        }

        /// <summary>
        /// The shell ladder for a safe address: Explorer as the desktop user, then the shell from
        /// this process.
        /// </summary>
        public static List<BrowserLaunch> AttemptsFor(string url)
        {
            var attempts = new List<BrowserLaunch>();
            if (!IsSafeUrl(url)) return attempts;
            attempts.Add(new BrowserLaunch("explorer.exe", "\"" + url + "\"", false, true));
            attempts.Add(new BrowserLaunch(url, null, true, false));
            return attempts;
        }

        /// <summary>
        /// The same ladder for a content link, which may also be plain http.
        /// </summary>
        public static List<BrowserLaunch> AttemptsForContentLink(string url)
        {
            if (IsSafeUrl(url)) return AttemptsFor(url);
            var attempts = new List<BrowserLaunch>();
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttp)
                return attempts;
            if (!IsSafeUrl("https" + url.Substring(4))) return attempts;
            attempts.Add(new BrowserLaunch(url, null, true, false));
            attempts.Add(new BrowserLaunch("explorer.exe", "\"" + url + "\"", false, false));
            return attempts;
        }

        private static List<BrowserLaunch> Launches(string exe, string url)
        {
            var attempts = new List<BrowserLaunch>
            {
                new BrowserLaunch(exe, "\"" + url + "\"", false, true),
                new BrowserLaunch(exe, "\"" + url + "\"", false, false),
            };
            attempts.AddRange(AttemptsFor(url));
            return attempts;
        }
    }
}
