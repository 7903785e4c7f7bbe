/*
 * Turns a bypass-list API response into an immutable, normalized object without any network
 * access. Parse needs a JSON object with an entries array. It trims and truncates listVersion and
 * reads ttlSeconds, then walks entries, apps and keep in that order. Domains from entries and keep
 * go through BypassRules.NormalizeServerEntry and are deduplicated by exact string. Refusals from
 * both lists go into one shared Rejections accumulator, which keeps a sample and counts
 * everything. The private constructor clamps the TTL and swaps empty lists for shared empty
 * collections. Static helpers format the result for the window, logs and telemetry: category
 * titles, Russian plural counts, category lines and sanitized version strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// Разбор ответа API списка обхода: чистый разбор и нормализация, без сети.
    public sealed class BypassList
    {
        public const int MaxResponseBytes = 262144; // 256 КБ на весь ответ
        /// <summary>
        /// Default passed to Json.GetInt for ttlSeconds; whatever Parse reads is still forced into
        /// [TtlMinS, TtlMaxS] by the constructor.
        /// </summary>
        public const int TtlDefaultS = 21600;       // 6 ч
        public const int TtlMinS = 900;             // 15 мин
        public const int TtlMaxS = 86400;           // 24 ч
        /// <summary>
        /// Parse cuts the trimmed listVersion to this many characters, and Rejections.Add reuses
        /// the same limit to cut a rejected domain's text.
        /// </summary>
        public const int MaxVersionLength = 64;
        /// <summary>
        /// TelemetryVersion stops once this many accepted characters have been appended, so longer
        /// versions are silently cut.
        /// </summary>
        public const int TelemetryVersionLength = 32;
        /// <summary>
        /// Returned by TelemetryVersion when the input is empty or no character survives the
        /// filter.
        /// </summary>
        public const string NoVersion = "none";
        /// <summary>
        /// Parse stores MatchExact only when the row's match equals "exact" ignoring case; any
        /// other value, including a missing one, becomes MatchSuffix.
        /// </summary>
        public const string MatchSuffix = "suffix";
        public const string MatchExact = "exact";

        // Категории записей обхода; неизвестное значение приводится к other.
        public const string CategoryBank = "bank";
        public const string CategoryGov = "gov";
        public const string CategoryPayment = "payment";
        public const string CategoryService = "service";
        public const string CategoryTelecom = "telecom";
        public const string CategoryShop = "shop";
        public const string CategoryGame = "game";
        public const string CategoryMedia = "media";
        public const string CategoryOther = "other";
        /// <summary>
        /// This order drives both the NormalizeCategory lookup and the group order of
        /// SitesByCategory; service comes after media here, so groups follow this list rather than
        /// the order of the constants above.
        /// </summary>
        public static readonly ReadOnlyCollection<string> KnownCategories =
            new ReadOnlyCollection<string>(new[]
            {
                CategoryBank, CategoryGov, CategoryPayment, CategoryTelecom,
                CategoryShop, CategoryGame, CategoryMedia, CategoryService, CategoryOther,
            });

        /// <summary>
        /// Shared empty collections, so an empty result allocates nothing; NoSites backs Sites,
        /// Keep and Apps alike.
        /// </summary>
        private static readonly ReadOnlyCollection<BypassEntry> NoEntries = new ReadOnlyCollection<BypassEntry>(new List<BypassEntry>());
        private static readonly ReadOnlyCollection<string> NoSites = new ReadOnlyCollection<string>(new List<string>());
        // Хранятся первые MaxRejectedKept отвергнутых записей; остальные только считаются.
        public const int MaxRejectedKept = 20;
        /// <summary>
        /// Shared by every instance with no rejections; see the constructor's empty check.
        /// </summary>
        private static readonly ReadOnlyCollection<BypassRejectedEntry> NoRejected = new ReadOnlyCollection<BypassRejectedEntry>(new List<BypassRejectedEntry>());
        private readonly ReadOnlyCollection<BypassEntry> _entries;
        private readonly ReadOnlyCollection<string> _sites;
        private readonly ReadOnlyCollection<string> _keep;
        private readonly ReadOnlyCollection<string> _apps;
        private readonly ReadOnlyCollection<BypassRejectedEntry> _rejected;
        /// <summary>
        /// Wraps entries, sites, keep and rejected directly in read-only views. Apps is first
        /// copied into a new List, because it arrives as an IList from BypassApps.Clean. A null
        /// version becomes empty and negative counts become 0.
        /// </summary>
        private BypassList(string listVersion, int ttlSeconds, List<BypassEntry> entries,
            List<string> sites, List<string> keep, IList<string> apps, int appsRejected,
            List<BypassRejectedEntry> rejected, int rejectedCount)
        {
            ListVersion = listVersion ?? string.Empty;
            // Every instance therefore has a TTL in [900, 86400]: a server value of 60 becomes
            // 900, and 100000 becomes 86400.
            TtlSeconds = ClampTtl(ttlSeconds);
            _entries = entries == null || entries.Count == 0 ? NoEntries : new ReadOnlyCollection<BypassEntry>(entries);
            _sites = sites == null || sites.Count == 0 ? NoSites : new ReadOnlyCollection<string>(sites);
            _keep = keep == null || keep.Count == 0 ? NoSites : new ReadOnlyCollection<string>(keep);
            _apps = apps == null || apps.Count == 0 ? NoSites : new ReadOnlyCollection<string>(new List<string>(apps));
            AppsRejected = appsRejected < 0 ? 0 : appsRejected;
            _rejected = rejected == null || rejected.Count == 0 ? NoRejected : new ReadOnlyCollection<BypassRejectedEntry>(rejected);
            RejectedCount = rejectedCount < 0 ? 0 : rejectedCount;
        }

        /// Отвергнутые записи, первые MaxRejectedKept (порядок ответа сервера).
        public IList<BypassRejectedEntry> Rejected { get { return _rejected; } }

        /// Всего отвергнутых записей по всем спискам (в списке — только первые).
        public int RejectedCount { get; private set; }

        /// Число доменов обхода, которые являются зонами.
        public int ZoneCount
        {
            // Recomputed on every read by scanning all of Sites with BypassRules.IsZone, so the
            // cost grows with the list; nothing is cached.
            get
            {
                int count = 0;
                foreach (string site in _sites)
                {
                    if (BypassRules.IsZone(site))
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// Строка лога об отвергнутых записях; null, если отвергнутых нет.
        ///
        /// bypass_rejected n=5 entries:*.cdn.example.com=bad_domain
        ///
        /// Пробелы домена заменяются на '_'.
        public string RejectedLogLine()
        {
            // Rejected holds at most MaxRejectedKept items while RejectedCount counts all of them.
            // For 25 rejections the line prints n=25, 20 list:domain=reason tokens and a trailing
            // " …" marking the cut.
            if (RejectedCount == 0)
            {
                return null;
            }
            StringBuilder line = new StringBuilder("bypass_rejected n=");
            line.Append(RejectedCount.ToString(CultureInfo.InvariantCulture));
            foreach (BypassRejectedEntry entry in _rejected)
            {
                // Rejections.Add has already replaced spaces in the domain with '_', so each item
                // stays a single space-separated token.
                line.Append(' ').Append(entry.List).Append(':').Append(entry.Domain).Append('=').Append(entry.Reason);
            }
            if (RejectedCount > _rejected.Count)
            {
                line.Append(" …");
            }
            return line.ToString();
        }

        public string ListVersion { get; private set; }
        public int TtlSeconds { get; private set; }
        public IList<BypassEntry> Entries { get { return _entries; } }
        public IList<string> Sites { get { return _sites; } }
        public IList<string> Keep { get { return _keep; } }
        public IList<string> Apps { get { return _apps; } }
        public int AppsRejected { get; private set; }
        /// <summary>
        /// Looks only at Sites, so a list with keep or apps but no accepted entries still counts as
        /// empty.
        /// </summary>
        public bool IsEmpty { get { return _sites.Count == 0; } }

        /// Разбор. null — не JSON обхода или нет массива entries.
        public static BypassList Parse(string json)
        {
            // Null is returned only for empty input, an exception from Json.Parse, a non-object
            // root, or a missing or non-array entries value; any other malformed piece is skipped
            // or defaulted rather than failing the whole parse.
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            Dictionary<string, object> obj;
            try
            {
                obj = Json.Parse(json) as Dictionary<string, object>;
            }
            catch (Exception)
            {
                return null;
            }
            if (obj == null)
            {
                return null;
            }
            object entriesValue;
            // The as-cast makes an entries value of any other JSON type behave like a missing one.
            List<object> entries = obj.TryGetValue("entries", out entriesValue) ? entriesValue as List<object> : null;
            if (entries == null)
            {
                return null;
            }
            string version = Json.GetScalarString(obj, "listVersion");
            // A missing listVersion becomes an empty string, which TelemetryVersion later reports
            // as "none".
            version = version == null ? string.Empty : version.Trim();
            if (version.Length > MaxVersionLength)
            {
                version = version.Substring(0, MaxVersionLength);
            }
            int ttl = Json.GetInt(obj, "ttlSeconds", TtlDefaultS);

            List<BypassEntry> parsedEntries = new List<BypassEntry>();
            List<string> sites = new List<string>();
            // Ordinal set of normalized domains: a repeat is skipped silently and not counted as
            // rejected, so the first row's match and category win.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            Rejections rejected = new Rejections();
            foreach (object item in entries)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                // Non-object rows are skipped without being counted as rejections.
                if (row == null)
                {
                    continue;
                }
                string raw = Json.GetString(row, "domain");
                string match = Json.GetString(row, "match");
                string reason;
                // Passing false here and true in ParseKeep is the only difference between how
                // entries and keep rows are normalized.
                string domain = BypassRules.NormalizeServerEntry(raw, match, false, out reason);
                if (domain == null)
                {
                    // The raw value may be null or blank; Rejections.Add prints it as "-".
                    rejected.Add("entries", raw, reason);
                    continue;
                }
                if (!seen.Add(domain))
                {
                    continue;
                }
                parsedEntries.Add(new BypassEntry
                {
                    Domain = domain,
                    Match = string.Equals(match, MatchExact, StringComparison.OrdinalIgnoreCase) ? MatchExact : MatchSuffix,
                    Category = NormalizeCategory(Json.GetString(row, "category")),
                });
                sites.Add(domain);
                // Stops at 500 accepted unique domains. Rows after that are never examined, so
                // their rejections are not counted either.
                if (sites.Count >= 500)
                {
                    break;
                }
            }
            int appsRejected;
            // Apps are parsed independently of entries; their refusals go to AppsRejected, not to
            // the shared Rejections.
            IList<string> apps = ParseApps(obj, out appsRejected);
            List<string> keep = ParseKeep(obj, rejected);
            // The object initializer sets UpdatedAtUtc through its private setter after
            // construction.
            return new BypassList(version, ttl, parsedEntries, sites, keep, apps, appsRejected, rejected.Items, rejected.Count)
            {
                UpdatedAtUtc = BillingApi.ParseIsoUtc(Json.GetString(obj, "updatedAt")),
            };
        }

        /// Время последнего изменения списка (updatedAt), UTC. null — нет в ответе.
        public DateTime? UpdatedAtUtc { get; private set; }

        /// Серверный список приложений (apps): выключенные (enabled=false) и
        /// безымянные пропускаются, итог чистит BypassApps.Clean.
        private static IList<string> ParseApps(Dictionary<string, object> obj, out int rejected)
        {
            // A missing or non-array apps value gives an empty list and zero rejected.
            rejected = 0;
            object value;
            List<object> apps = obj.TryGetValue("apps", out value) ? value as List<object> : null;
            if (apps == null)
            {
                return new List<string>();
            }
            List<string> raw = new List<string>(apps.Count);
            foreach (object item in apps)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                // A row without an enabled field counts as enabled, because the default passed is
                // true; non-object, disabled and unnamed rows are dropped without adding to
                // rejected.
                if (row == null || !Json.GetBool(row, "enabled", true))
                {
                    continue;
                }
                string name = Json.GetString(row, "name");
                if (!string.IsNullOrEmpty(name))
                {
                    raw.Add(name);
                }
            }
            // rejected is set only by BypassApps.Clean; rows skipped above never reach that count.
            return BypassApps.Clean(raw, out rejected);
        }

        /// Серверные исключения (keep): домен нормализуется так же, как записи
        /// обхода; каждый отказ учитывается в отвергнутых. Не больше 200 записей.
        private static List<string> ParseKeep(Dictionary<string, object> obj, Rejections rejected)
        {
            // Shares the Rejections instance with the entries loop, so RejectedCount covers both
            // lists, with "keep" as the list tag.
            List<string> keep = new List<string>();
            object value;
            List<object> items = obj.TryGetValue("keep", out value) ? value as List<object> : null;
            if (items == null)
            {
                return keep;
            }
            // Deduplicated on its own, separately from entries, so the same domain can appear in
            // both Sites and Keep.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object item in items)
            {
                Dictionary<string, object> row = item as Dictionary<string, object>;
                if (row == null)
                {
                    continue;
                }
                string rawDomain = Json.GetString(row, "domain");
                string reason;
                string site = BypassRules.NormalizeServerEntry(rawDomain, Json.GetString(row, "match"), true, out reason);
                if (site == null)
                {
                    rejected.Add("keep", rawDomain, reason);
                    continue;
                }
                if (!seen.Add(site))
                {
                    continue;
                }
                keep.Add(site);
                // Accepting 200 unique domains ends the loop; later rows are neither checked nor
                // counted.
                if (keep.Count >= 200)
                {
                    break;
                }
            }
            return keep;
        }

        /// <summary>
        /// Clamps to [TtlMinS, TtlMaxS]: 0 and negatives become 900, 86401 becomes 86400, and 21600
        /// passes unchanged.
        /// </summary>
        public static int ClampTtl(int ttlSeconds)
        {
            if (ttlSeconds < TtlMinS)
            {
                return TtlMinS;
            }
            return ttlSeconds > TtlMaxS ? TtlMaxS : ttlSeconds;
        }

        /// Неизвестная или пустая категория → other.
        public static string NormalizeCategory(string category)
        {
            // Trims and lowercases with invariant rules, so " Bank " yields "bank". The known
            // constant is returned, and an empty string falls through to other.
            if (category == null)
            {
                return CategoryOther;
            }
            string c = category.Trim().ToLowerInvariant();
            foreach (string known in KnownCategories)
            {
                if (string.Equals(known, c, StringComparison.Ordinal))
                {
                    return known;
                }
            }
            return CategoryOther;
        }

        /// Подпись категории для показа ("Госуслуги", не "gov").
        public static string CategoryTitle(string category)
        {
            // Normalizes first, so raw server strings are accepted and every unknown value shares
            // the default title.
            switch (NormalizeCategory(category))
            {
                case CategoryBank: return "Банки";
                case CategoryGov: return "Госуслуги";
                case CategoryPayment: return "Платежи";
                case CategoryTelecom: return "Связь";
                case CategoryShop: return "Магазины и доставка";
                case CategoryGame: return "Игры и загрузки";
                case CategoryMedia: return "Видео и сервисы";
                case CategoryService: return "Сервис Sylevik";
                default: return "Прочее";
            }
        }

        public const int MaxCategoryExamples = 3;

        /// Записи обхода по категориям — в порядке KnownCategories; пустые
        /// категории пропускаются.
        public IList<KeyValuePair<string, IList<string>>> SitesByCategory()
        {
            // Every entry's Category was normalized in Parse to a KnownCategories value, so each
            // entry lands in exactly one group. Domains within a group keep the order of Entries.
            List<KeyValuePair<string, IList<string>>> groups = new List<KeyValuePair<string, IList<string>>>();
            foreach (string category in KnownCategories)
            {
                List<string> group = new List<string>();
                foreach (BypassEntry entry in _entries)
                {
                    if (string.Equals(entry.Category, category, StringComparison.Ordinal))
                    {
                        group.Add(entry.Domain);
                    }
                }
                if (group.Count > 0)
                {
                    groups.Add(new KeyValuePair<string, IList<string>>(category, group));
                }
            }
            return groups;
        }

        /// Номер списка для телеметрии: только латинские буквы, цифры, '_' и '-',
        /// не длиннее TelemetryVersionLength. Пустой результат → "none".
        public static string TelemetryVersion(string listVersion)
        {
            // Keeps only ASCII letters, digits, '_' and '-': "v 2.1/β" becomes "v21", and "../"
            // becomes "none".
            if (string.IsNullOrEmpty(listVersion))
            {
                return NoVersion;
            }
            StringBuilder version = new StringBuilder(Math.Min(listVersion.Length, TelemetryVersionLength));
            foreach (char c in listVersion)
            {
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '_' || c == '-')
                {
                    version.Append(c);
                    if (version.Length >= TelemetryVersionLength)
                    {
                        break;
                    }
                }
            }
            return version.Length == 0 ? NoVersion : version.ToString();
        }

        /// <summary>
        /// At most the first 8 characters of TelemetryVersion, so an empty version still shows as
        /// "none".
        /// </summary>
        public static string ShortVersion(string listVersion)
        {
            string version = TelemetryVersion(listVersion);
            return version.Length > 8 ? version.Substring(0, 8) : version;
        }

        /// "1 домен", "2 домена", "5 доменов".
        public static string CountLine(int count)
        {
            return Plural(count, "домен", "домена", "доменов");
        }

        /// "1 сайт", "2 сайта", "5 сайтов" — для категорий каталога.
        public static string SiteCountLine(int count)
        {
            return Plural(count, "сайт", "сайта", "сайтов");
        }

        private static string Plural(int count, string one, string few, string many)
        {
            // Negative counts are shown as 0 with the many form. Traces: 21 takes one; 11, 12 and
            // 112 take many, because mod100 falls in 11–14; 22 and 104 take few.
            int n = count < 0 ? 0 : count;
            int mod10 = n % 10;
            int mod100 = n % 100;
            string form;
            if (mod10 == 1 && mod100 != 11)
            {
                form = one;
            }
            else if (mod10 >= 2 && mod10 <= 4 && (mod100 < 12 || mod100 > 14))
            {
                form = few;
            }
            else
            {
                form = many;
            }
            return n.ToString(CultureInfo.InvariantCulture) + " " + form;
        }

        /// Строка о категории для окна: "Госуслуги: 5 сайтов — a.example,
        /// b.example, c.example и ещё 2". Показываются MaxCategoryExamples
        /// примеров, остальное считается.
        public static string CategoryLine(string category, IList<string> sites)
        {
            int count = sites == null ? 0 : sites.Count;
            string line = CategoryTitle(category) + ": " + SiteCountLine(count);
            if (count == 0)
            {
                return line;
            }
            // Shows at most MaxCategoryExamples names; e.g. with 5 sites three names are listed
            // and the line ends with "и ещё 2".
            int shown = count <= MaxCategoryExamples ? count : MaxCategoryExamples;
            // The capacity is only a starting size for the builder; it grows past it if the names
            // are longer.
            StringBuilder names = new StringBuilder(line.Length + shown * MaxRejectedKept + 12);
            names.Append(line).Append(" — ");
            for (int i = 0; i < shown; i++)
            {
                if (i > 0)
                {
                    names.Append(", ");
                }
                names.Append(BypassRules.DisplaySite(sites[i]));
            }
            if (count > shown)
            {
                names.Append(" и ещё ").Append((count - shown).ToString(CultureInfo.InvariantCulture));
            }
            return names.ToString();
        }

        /// <summary>
        /// Accumulator for a single Parse call, shared by the entries and keep loops.
        /// </summary>
        private sealed class Rejections
        {
            public readonly List<BypassRejectedEntry> Items = new List<BypassRejectedEntry>();
            public int Count;

            public void Add(string list, string raw, string reason)
            {
                // Counted before the cap check, so rejections past MaxRejectedKept still raise
                // Count while Items stays at the cap.
                Count++;
                if (Items.Count >= MaxRejectedKept)
                {
                    return;
                }
                // A null or blank raw value becomes "-". The text is then cut to MaxVersionLength
                // and spaces become '_', keeping each log token whole. A null reason is recorded
                // as "bad_domain".
                string domain = raw == null ? "-" : raw.Trim();
                if (domain.Length == 0)
                {
                    domain = "-";
                }
                if (domain.Length > MaxVersionLength)
                {
                    domain = domain.Substring(0, MaxVersionLength);
                }
                Items.Add(new BypassRejectedEntry(list, domain.Replace(' ', '_'), reason ?? "bad_domain"));
            }
        }
    }
}
