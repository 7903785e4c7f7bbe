using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// One ended session named in a sign-in answer.
    /// </summary>
    public sealed class EndedSessionDevice
    {
        public string DeviceName;
        public string Platform;
        public string Os;
        public DateTime? LastSeenUtc;
    }

    /// <summary>
    /// The ended-sessions block of a sign-in answer, with the reason it carries.
    /// </summary>
    public sealed class EndedSessions
    {
        /// <summary>The account's device limit as the server named it.</summary>
        public int? DeviceLimit;
        /// <summary>
        /// The reason the block carries — the one display selector; `DeviceLimit`
        /// never selects the text.
        /// </summary>
        public string Reason;
        /// <summary>
        /// Never null after construction. Parse returns null rather than an empty list.
        /// </summary>
        public List<EndedSessionDevice> Devices = new List<EndedSessionDevice>();
    }

    /// <summary>
    /// The platform words, the plural rules and the device name discipline the
    /// session-break texts share.
    /// </summary>
    public static class SessionDeviceWords
    {
        public const int MaxNameLength = 64;

        /// <summary>
        /// A device name without double quotes and invisible format marks, with
        /// whitespace and control runs collapsed to one space and the length capped.
        /// Null when nothing displayable remains.
        /// </summary>
        public static string Clean(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            var tidy = new StringBuilder(value.Length);
            bool gap = false;
            foreach (var c in value)
            {
                // Quotes and format marks are removed outright, not replaced by a space: a"b
                // becomes ab.
                if (c == '"' || IsInvisibleFormat(c))
                {
                    continue;
                }
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                {
                    // A gap counts only after visible text, so leading and trailing whitespace
                    // vanish: "  Pixel\t\n7 " becomes "Pixel 7".
                    gap = tidy.Length > 0;
                    continue;
                }
                if (gap)
                {
                    tidy.Append(' ');
                    gap = false;
                }
                tidy.Append(c);
            }
            var result = tidy.ToString();
            if (result.Length > MaxNameLength)
            {
                // The cap applies after collapsing. TrimEnd removes a space left at the cut, so
                // the result can be shorter than 64.
                result = result.Substring(0, MaxNameLength).TrimEnd();
            }
            return result.Length == 0 ? null : result;
        }

        /// <summary>Zero-width, directional format marks and the byte order mark.</summary>
        internal static bool IsInvisibleFormat(char c)
        {
            // These are the zero-width marks, LRM/RLM, the embeddings and overrides (202A–202E),
            // the isolates (2066–2069) and the BOM.
            return c == '\u200B' || c == '\u200C' || c == '\u200D' || c == '\u200E'
                || c == '\u200F' || (c >= '\u202A' && c <= '\u202E')
                || (c >= '\u2066' && c <= '\u2069') || c == '\uFEFF';
        }

        /// <summary>The canonical key: any present string trimmed and lowercased; absent and blank values are null.</summary>
        public static string PlatformKey(string platform)
        {
            if (string.IsNullOrEmpty(platform))
            {
                return null;
            }
            var key = platform.Trim().ToLowerInvariant();
            return key.Length == 0 ? null : key;
        }

        /// <summary>The platform word of a known key; null for any other key.</summary>
        public static string PlatformWord(string platform)
        {
            switch (PlatformKey(platform))
            {
                case "android":
                    return "Android";
                case "windows":
                    return "Windows";
                default:
                    return null;
            }
        }

        /// <summary>The bracket word of a platform: the key when it is a slug of up to 16 characters, `?` otherwise — never free text.</summary>
        public static string PlatformWire(string platform)
        {
            // The key is lowercased before the slug test, so "Android" logs as "android" and "mac
            // os" logs as "?".
            return Slug(PlatformKey(platform), 16) ?? "?";
        }

        /// <summary>At most max characters of 0-9/a-z/_, otherwise null.</summary>
        internal static string Slug(string value, int max)
        {
            if (string.IsNullOrEmpty(value) || value.Length > max)
            {
                return null;
            }
            foreach (var c in value)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_'))
                {
                    return null;
                }
            }
            return value;
        }

        /// <summary>
        /// The Russian plural: 1 / 2–4 / 5–0 with the 11–14 override.
        /// </summary>
        public static string Plural(long n, string one, string few, string many)
        {
            // Worked: 1, 21 give one; 2, 22 give few; 11, 12, 112 give many; 0, 5, 25 give many.
            long abs = Math.Abs(n);
            long tail = abs % 100;
            if (tail >= 11 && tail <= 14)
            {
                return many;
            }
            long last = abs % 10;
            if (last == 1)
            {
                return one;
            }
            if (last >= 2 && last <= 4)
            {
                return few;
            }
            return many;
        }

        /// <summary>«N устройств» — the number pluralised.</summary>
        public static string DevicesCount(int n)
        {
            return n.ToString(CultureInfo.InvariantCulture) + " " + Plural(n, "устройство", "устройства", "устройств");
        }

        /// <summary>Parse as UTC; values before the year 2000 and unparseable ones are null.</summary>
        public static DateTime? ParseUtc(string value)
        {
            DateTime moment;
            // A string without an offset is taken as UTC, and one with an offset is converted to
            // UTC.
            if (string.IsNullOrEmpty(value) || !DateTime.TryParse(value, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out moment)
                || moment.Year < 2000)
            {
                return null;
            }
            return DateTime.SpecifyKind(moment, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Everything the device-break text says or logs: parsing, the texts and the
    /// log line.
    /// </summary>
    public static class EndedSessionsPolicy
    {
        public const string Title = "Лимит устройств";
        public const string ButtonText = "Понятно";
        /// <summary>The wire name the sign-in answer carries the block under.</summary>
        public const string FieldName = "endedSessions";
        /// <summary>The display bound of named devices; the rest become one «ещё» phrase.</summary>
        public const int MaxNamedDevices = 5;

        /// <summary>
        /// Reads `endedSessions`: an absent block, a missing or empty device list, no
        /// readable device or any failure give null. Entries that are not objects are
        /// skipped.
        /// </summary>
        public static EndedSessions Parse(Dictionary<string, object> response)
        {
            try
            {
                var block = Json.GetObject(response, FieldName);
                if (block == null)
                {
                    return null;
                }
                // Only a JSON array read as List<object> is accepted. Any other shape of "devices"
                // gives null.
                var devices = block.ContainsKey("devices") ? block["devices"] as List<object> : null;
                if (devices == null)
                {
                    return null;
                }
                var result = new EndedSessions
                {
                    Reason = SessionDeviceWords.PlatformKey(Json.GetString(block, "reason")),
                    DeviceLimit = PositiveOrNull(Json.GetNullableInt(block, "deviceLimit")),
                };
                foreach (var entry in devices)
                {
                    var device = entry as Dictionary<string, object>;
                    if (device == null)
                    {
                        continue;
                    }
                    result.Devices.Add(new EndedSessionDevice
                    {
                        DeviceName = SessionDeviceWords.Clean(Json.GetString(device, "deviceName")),
                        Platform = SessionDeviceWords.PlatformKey(Json.GetString(device, "platform")),
                        Os = SessionDeviceWords.Clean(Json.GetString(device, "os")),
                        LastSeenUtc = SessionDeviceWords.ParseUtc(Json.GetString(device, "lastSeenAt")),
                    });
                }
                // A list with no object entries counts as absent.
                return result.Devices.Count == 0 ? null : result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether the session end behind this block was the device limit — answered by
        /// the block's own reason and never by DeviceLimit.
        /// </summary>
        public static bool IsDeviceLimit(EndedSessions ended)
        {
            // Only session_limit counts here. session_cap, which RevokedSessionPolicy treats as a
            // limit reason, does not.
            return ended != null && string.Equals(ended.Reason, "session_limit", StringComparison.Ordinal);
        }

        /// <summary>The text in the local time zone.</summary>
        public static string Text(EndedSessions ended, DateTime nowUtc)
        {
            return Text(ended, nowUtc, TimeZoneInfo.Local);
        }

        public static string Text(EndedSessions ended, DateTime nowUtc, TimeZoneInfo zone)
        {
            if (ended == null || ended.Devices == null || ended.Devices.Count == 0)
            {
                // An empty string, not null, when there is nothing to say.
                return string.Empty;
            }
            bool limit = IsDeviceLimit(ended);
            bool single = ended.Devices.Count == 1;
            if (limit)
            {
                // `deviceLimit` only decorates the limit text.
                string ceiling = ended.DeviceLimit.HasValue
                    ? "На вашем тарифе — " + SessionDeviceWords.DevicesCount(ended.DeviceLimit.Value) + "."
                    : "На вашем тарифе ограничено число устройств.";
                // A single device gets its last-seen phrase, while a list never does.
                return single
                    ? ceiling + " Чтобы вы вошли здесь, мы завершили сессию на " + DevicePhrase(ended.Devices[0], true, nowUtc, zone) + "."
                    : ceiling + " Чтобы вы вошли здесь, мы завершили сессии на " + DeviceList(ended.Devices) + ".";
            }
            return single
                ? "На аккаунте слишком много активных входов. Чтобы вы вошли здесь, мы завершили самую старую сессию на " + DevicePhrase(ended.Devices[0], true, nowUtc, zone) + "."
                : "На аккаунте слишком много активных входов. Чтобы вы вошли здесь, мы завершили самые старые сессии на " + DeviceList(ended.Devices) + ".";
        }

        /// <summary>
        /// The quoted device name with its platform word and seen phrase; without a name
        /// the platform noun of a known key, else "другом устройстве". Without a
        /// last-seen time there is no seen phrase at all.
        /// </summary>
        public static string DevicePhrase(EndedSessionDevice device, bool withSeen, DateTime nowUtc, TimeZoneInfo zone)
        {
            if (device == null)
            {
                return "другом устройстве";
            }
            var seen = withSeen ? SeenPhrase(device.LastSeenUtc, nowUtc, zone) : null;
            if (!string.IsNullOrEmpty(device.DeviceName))
            {
                var platformWord = SessionDeviceWords.PlatformWord(device.Platform);
                var parts = new List<string>(2);
                if (platformWord != null)
                {
                    parts.Add(platformWord);
                }
                if (seen != null)
                {
                    parts.Add(seen);
                }
                var named = "«" + device.DeviceName + "»";
                return parts.Count == 0 ? named : named + " (" + string.Join(", ", parts.ToArray()) + ")";
            }
            string noun;
            switch (SessionDeviceWords.PlatformKey(device.Platform))
            {
                case "android":
                    noun = "телефоне Android";
                    break;
                case "windows":
                    noun = "компьютере Windows";
                    break;
                default:
                    noun = "другом устройстве";
                    break;
            }
            return seen == null ? noun : noun + " (" + seen + ")";
        }

        /// <summary>
        /// More than <see cref="MaxNamedDevices"/> named devices end in ONE «ещё»
        /// phrase for the rest.
        /// </summary>
        public static string DeviceList(IList<EndedSessionDevice> devices)
        {
            var phrases = new List<string>();
            int total = devices == null ? 0 : devices.Count;
            int shown = Math.Min(total, MaxNamedDevices);
            for (int index = 0; index < shown; index++)
            {
                // With withSeen false, the time and zone passed are never read.
                phrases.Add(DevicePhrase(devices[index], false, DateTime.MinValue, TimeZoneInfo.Utc));
            }
            int extra = total - shown;
            if (extra > 0)
            {
                // Worked: 8 devices show 5 named and "ещё 3 устройствах". Exactly one extra reads
                // "ещё одном устройстве".
                phrases.Add(extra == 1 ? "ещё одном устройстве" : "ещё " + extra.ToString(CultureInfo.InvariantCulture) + " " + SessionDeviceWords.Plural(extra, "устройстве", "устройствах", "устройствах"));
            }
            if (phrases.Count == 0)
            {
                return "другом устройстве";
            }
            if (phrases.Count == 1)
            {
                return phrases[0];
            }
            // Joined as "a, b и c".
            return string.Join(", ", phrases.GetRange(0, phrases.Count - 1).ToArray()) + " и " + phrases[phrases.Count - 1];
        }

        /// <summary>
        /// «был в сети …»: just now within the hour, then today, yesterday or N days ago
        /// by calendar day in the given zone.
        /// </summary>
        public static string SeenPhrase(DateTime? lastSeenUtc, DateTime nowUtc, TimeZoneInfo zone)
        {
            if (!lastSeenUtc.HasValue)
            {
                return null;
            }
            var seen = DateTime.SpecifyKind(lastSeenUtc.Value, DateTimeKind.Utc);
            var now = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
            // Under an hour reads as just now, and so does a last-seen later than now.
            if (now - seen < TimeSpan.FromHours(1))
            {
                return "был в сети только что";
            }
            zone = zone ?? TimeZoneInfo.Utc;
            // Calendar days in the zone, not 24-hour spans. Seen at 23:30 and now at 00:40 the
            // next day is 70 minutes apart and reads "вчера".
            int days = (TimeZoneInfo.ConvertTimeFromUtc(now, zone).Date
                - TimeZoneInfo.ConvertTimeFromUtc(seen, zone).Date).Days;
            if (days <= 0)
            {
                return "был в сети сегодня";
            }
            if (days == 1)
            {
                return "был в сети вчера";
            }
            return "был в сети " + days.ToString(CultureInfo.InvariantCulture) + " " + SessionDeviceWords.Plural(days, "день", "дня", "дней") + " назад";
        }

        /// <summary>The log line: the reason, the count and the limit — never a name.</summary>
        public static string LogLine(EndedSessions ended)
        {
            int n = ended == null || ended.Devices == null ? 0 : ended.Devices.Count;
            // Never echo the wire value itself — only its validated slug.
            var rawReason = ended == null ? null : ended.Reason;
            // A valid slug of up to 32 characters is logged as is, any other value as "other", and
            // an absent one as "?".
            string reason = SessionDeviceWords.Slug(rawReason, 32) ?? (rawReason == null ? "?" : "other");
            return "ended_sessions shown reason=" + reason + " n=" + n.ToString(CultureInfo.InvariantCulture)
                + " limit=" + (ended != null && ended.DeviceLimit.HasValue ? ended.DeviceLimit.Value.ToString(CultureInfo.InvariantCulture) : "?");
        }

        static int? PositiveOrNull(int? value)
        {
            return value.HasValue && value.Value > 0 ? value : null;
        }
    }
}
