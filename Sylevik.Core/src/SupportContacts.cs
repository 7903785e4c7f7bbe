using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Support's contacts outside the chat, from <c>GET /app/v1/support/contacts</c>:
    /// <c>{"telegram":{"username","url","title"},"email":{"address","url","title"},"hours","responseTime"}</c>.
    /// </summary>
    public sealed class SupportContacts
    {
        public SupportContactLink Telegram { get; private set; }
        public SupportContactLink Email { get; private set; }
        public string Hours { get; private set; }
        public string ResponseTime { get; private set; }

        public bool HasLinks { get { return Telegram != null || Email != null; } }

        /// <summary>Null for an empty or unreadable body, so a bad answer never replaces good contacts.</summary>
        public static SupportContacts Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Dictionary<string, object> root;
            try { root = Json.ParseObject(json); }
            catch (FormatException) { return null; }

            Dictionary<string, object> tg = Json.GetObject(root, "telegram");
            Dictionary<string, object> mail = Json.GetObject(root, "email");
            string user = Json.GetString(tg, "username");
            if (user != null) user = user.Trim().TrimStart('@');
            return new SupportContacts
            {
                Telegram = Link(string.IsNullOrEmpty(user) ? null : "@" + user, tg),
                Email = Link(Text(Json.GetString(mail, "address")), mail),
                Hours = Text(Json.GetString(root, "hours")),
                ResponseTime = Text(Json.GetString(root, "responseTime"))
            };
        }

        private static SupportContactLink Link(string label, Dictionary<string, object> obj)
        {
            string url = Json.GetString(obj, "url");
            if (!IsOpenableSupportUrl(url)) return null;
            // Without a handle or address the service's own title names the link.
            string shown = label ?? Text(Json.GetString(obj, "title"));
            return shown == null ? null : new SupportContactLink(shown, url.Trim());
        }

        /// <summary>Only https:// pages and mailto: addresses are handed to the shell.</summary>
        public static bool IsOpenableSupportUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            url = url.Trim();
            foreach (char c in url)
            {
                if (c <= ' ' || c == 0x7F) return false;
            }
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return false;
            if (uri.Scheme == Uri.UriSchemeMailto) return url.IndexOf('@') > "mailto:".Length;
            return uri.Scheme == Uri.UriSchemeHttps && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);
        }

        /// <summary>The status line under the support title: the service's answer time and hours,
        /// or <paramref name="fallback"/> when it gave none.</summary>
        public static string StatusLine(SupportContacts contacts, string fallback)
        {
            string time = contacts == null ? null : contacts.ResponseTime;
            string hours = contacts == null ? null : contacts.Hours;
            if (time == null) return hours == null ? fallback : fallback + " · " + hours;
            time = char.ToUpperInvariant(time[0]) + time.Substring(1);
            return hours == null ? time : time + " · " + hours;
        }

        private static string Text(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
