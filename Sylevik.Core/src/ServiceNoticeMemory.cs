/*
 * Remembers which subscription notices were already handled, as a list of records kept in the
 * settings as a JSON string. Parse turns that string into records and Format writes them back. Add
 * returns a new list with the newest record last, and trims the front to MaxRecords. Contains asks
 * whether an id was handled. StillRelevant decides whether a remembered record should get its card
 * again after a restart; ToNotice turns the record back into a notice for that card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The subscription notices already handled, so each comes once (stored as JSON in the
    /// settings). A record keeps enough of its notice to rebuild its card after a restart while it
    /// still matters.
    /// </summary>
    public static class ServiceNoticeMemory
    {
        /// <summary>
        /// Limit enforced in Add by dropping records from the front of the list, where the oldest
        /// additions sit.
        /// </summary>
        public const int MaxRecords = 30;
        // A notice without an end date stays relevant this long after it was handled.
        public static readonly TimeSpan Linger = TimeSpan.FromDays(3);

        /// <summary>
        /// A snapshot of a notice's fields plus the moment it was handled. It keeps no title, so a
        /// notice rebuilt from it has none.
        /// </summary>
        public sealed class Record
        {
            public string Id;
            public ServiceNoticeKind Kind;
            public string Category;
            public bool Trial;
            public bool Autorenew;
            public DateTime? AccessUntilUtc;
            public DateTime? CreatedAtUtc;
            public DateTime SeenAtUtc;

            /// <summary>
            /// Copies the stored fields back. Title stays unset because Record never holds one.
            /// </summary>
            public ServiceNotice ToNotice()
            {
                return new ServiceNotice
                {
                    Id = Id,
                    Kind = Kind,
                    Category = Category,
                    Trial = Trial,
                    Autorenew = Autorenew,
                    AccessUntilUtc = AccessUntilUtc,
                    CreatedAtUtc = CreatedAtUtc,
                };
            }
        }

        /// <summary>
        /// Stamps SeenAtUtc with the current UTC time. The notice must not be null, because its
        /// fields are read directly.
        /// </summary>
        public static Record FromNotice(ServiceNotice notice)
        {
            return new Record
            {
                Id = notice.Id,
                Kind = notice.Kind,
                Category = notice.Category,
                Trial = notice.Trial,
                Autorenew = notice.Autorenew,
                AccessUntilUtc = notice.AccessUntilUtc,
                CreatedAtUtc = notice.CreatedAtUtc,
                SeenAtUtc = DateTime.UtcNow,
            };
        }

        /// <summary>
        /// Matches ids exactly, with ordinal and case-sensitive comparison. A null list or an empty
        /// id gives false.
        /// </summary>
        public static bool Contains(List<Record> records, string id)
        {
            if (records == null || string.IsNullOrEmpty(id)) return false;
            foreach (Record r in records)
                if (string.Equals(r.Id, id, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>A new list with the record last (replacing one of the same id); the oldest go past the bound.</summary>
        public static List<Record> Add(List<Record> records, Record record)
        {
            // Builds a new list and leaves the caller's list untouched. A record with the same id
            // is skipped here, so a re-added notice moves to the end as the newest.
            List<Record> list = new List<Record>();
            if (records != null)
                foreach (Record r in records)
                    if (!string.Equals(r.Id, record.Id, StringComparison.Ordinal)) list.Add(r);
            list.Add(record);
            // With 30 records and a new id the list reaches 31, so one record is removed from
            // index 0.
            if (list.Count > MaxRecords) list.RemoveRange(0, list.Count - MaxRecords);
            return list;
        }

        /// <summary>Its card still matters: the access end has not passed, or a notice without one is recent.</summary>
        public static bool StillRelevant(Record record, DateTime nowUtc)
        {
            if (record == null) return false;
            // An end date wins over the seen time: a record seen 10 days ago whose access ends
            // tomorrow is still relevant.
            if (record.AccessUntilUtc.HasValue) return record.AccessUntilUtc.Value > nowUtc;
            // Without an end date: seen 2 days ago is relevant, and seen exactly 3 days ago is
            // not, because the comparison is strict.
            return nowUtc - record.SeenAtUtc < Linger;
        }

        /// <summary>
        /// Any input other than a JSON array gives an empty list, and so does empty input. An entry
        /// is skipped without error when it lacks an id, has an unknown kind or has an unreadable
        /// seen time.
        /// </summary>
        public static List<Record> Parse(string stored)
        {
            List<Record> list = new List<Record>();
            if (string.IsNullOrEmpty(stored)) return list;
            object raw = Json.Parse(stored);
            List<object> items = raw as List<object>;
            if (items == null) return list;
            foreach (object item in items)
            {
                Dictionary<string, object> obj = item as Dictionary<string, object>;
                string id = Json.GetString(obj, "id");
                // Goes through ServiceNotices.ParseKind, so both "access_ending" and "expiring"
                // read as an expiring notice.
                ServiceNoticeKind? kind = ServiceNotices.ParseKind(Json.GetString(obj, "kind"));
                DateTime? seen = ServiceNotices.ParseUtc(Json.GetString(obj, "seen"));
                if (string.IsNullOrEmpty(id) || !kind.HasValue || !seen.HasValue) continue;
                list.Add(new Record
                {
                    Id = id,
                    Kind = kind.Value,
                    Category = Json.GetString(obj, "category"),
                    Trial = Json.GetBool(obj, "trial", false),
                    Autorenew = Json.GetBool(obj, "autorenew", false),
                    AccessUntilUtc = ServiceNotices.ParseUtc(Json.GetString(obj, "accessUntil")),
                    CreatedAtUtc = ServiceNotices.ParseUtc(Json.GetString(obj, "createdAt")),
                    SeenAtUtc = seen.Value,
                });
            }
            return list;
        }

        /// <summary>
        /// Writes each kind with KindSlug and each time with Stamp, so Parse can read the output
        /// back. A missing date is written as null.
        /// </summary>
        public static string Format(List<Record> records)
        {
            List<object> items = new List<object>();
            if (records != null)
            {
                foreach (Record r in records)
                {
                    items.Add(new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        { "id", r.Id },
                        { "kind", ServiceNotices.KindSlug(r.Kind) },
                        { "category", r.Category },
                        { "trial", r.Trial },
                        { "autorenew", r.Autorenew },
                        { "accessUntil", Stamp(r.AccessUntilUtc) },
                        { "createdAt", Stamp(r.CreatedAtUtc) },
                        { "seen", Stamp(r.SeenAtUtc) },
                    });
                }
            }
            return Json.Serialize(items);
        }

        private static string Stamp(DateTime? utc)
        {
            // Formats the clock fields as they are and appends a literal Z without converting, so
            // correct output relies on the value already being UTC.
            return utc.HasValue ? utc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : null;
        }
    }
}
