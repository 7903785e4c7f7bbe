using System;

namespace Sylevik.Core
{
    /// <summary>
    /// The allowlist for addresses that server content (documents, notices, broadcasts) may open:
    /// https on the service's own sites and its Telegram channel, nothing else.
    /// </summary>
    public static class ContentUrl
    {
        private static readonly string[] Hosts =
        {
            "sylevik.example", "sylevik.ru", "service.example", "helpdesk.example", "t.me",
        };

        public static bool IsAllowed(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            foreach (char c in url)
                if (c <= ' ' || c == 0x7F) return false;
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) || !uri.IsDefaultPort) return false;
            string host = uri.Host.ToLowerInvariant();
            foreach (string allowed in Hosts)
            {
                // A subdomain matches at a label boundary only.
                if (host == allowed || host.EndsWith("." + allowed, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>The host of an absolute address, without a leading "www."; null when it cannot be read.</summary>
        public static string HostOf(string url)
        {
            Uri uri;
            if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || string.IsNullOrEmpty(uri.Host)) return null;
            string host = uri.Host.ToLowerInvariant();
            return host.StartsWith("www.", StringComparison.Ordinal) ? host.Substring(4) : host;
        }
    }
}
