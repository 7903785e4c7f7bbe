/*
 * Converts subscription notice kinds to and from their wire words, and parses a server notice
 * element. ParseUtc reads times as UTC. ServiceNoticeMemory uses the same helpers to store and
 * reload records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>Wire words and parsing of subscription notices.</summary>
    public static class ServiceNotices
    {
        /// <summary>
        /// SubscriptionExpiring and any other value fall to the default and are written as
        /// "access_ending".
        /// </summary>
        public static string KindSlug(ServiceNoticeKind kind)
        {
            switch (kind)
            {
                case ServiceNoticeKind.Trial: return "trial";
                case ServiceNoticeKind.SubscriptionEnded: return "renew";
                default: return "access_ending";
            }
        }

        /// <summary>
        /// Two words read as SubscriptionExpiring, while KindSlug only writes "access_ending". An
        /// unknown or null word gives null.
        /// </summary>
        public static ServiceNoticeKind? ParseKind(string word)
        {
            switch (word)
            {
                case "trial": return ServiceNoticeKind.Trial;
                case "renew": return ServiceNoticeKind.SubscriptionEnded;
                case "access_ending":
                case "expiring": return ServiceNoticeKind.SubscriptionExpiring;
                default: return null;
            }
        }

        /// <summary>An ISO time read as UTC; null when absent or unreadable.</summary>
        public static DateTime? ParseUtc(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime value;
            // A time with no zone is taken as UTC. A time with an offset is shifted to UTC, so a
            // +03:00 value moves back three hours.
            return DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value) ? value : (DateTime?)null;
        }

        /// <summary>One "serviceNotices" element; null for one without id or with an unknown kind.</summary>
        public static ServiceNotice Parse(object element)
        {
            Dictionary<string, object> obj = element as Dictionary<string, object>;
            string id = Json.GetString(obj, "id");
            ServiceNoticeKind? kind = ParseKind(Json.GetString(obj, "kind"));
            // Drops the element when it has no id or its kind word is unknown, so every returned
            // notice has both.
            if (string.IsNullOrEmpty(id) || !kind.HasValue) return null;
            return new ServiceNotice
            {
                Id = id,
                Kind = kind.Value,
                Category = Json.GetString(obj, "category"),
                Title = Json.GetString(obj, "title"),
                // A trial kind is a trial even when the flag is left out.
                Trial = Json.GetBool(obj, "trial", kind.Value == ServiceNoticeKind.Trial),
                Autorenew = Json.GetBool(obj, "autorenew", false),
                AccessUntilUtc = ParseUtc(Json.GetString(obj, "accessUntil")),
                CreatedAtUtc = ParseUtc(Json.GetString(obj, "createdAt")),
            };
        }
    }
}
