/*
 * Builds the texts shown on device cards. The older helpers read an AppDeviceInfo or a
 * VpnDeviceInfo directly. The DeviceEntry helpers read the entry's App and Seat parts and fall
 * back from one to the other. Clean turns every optional string into trimmed text or null, so the
 * ?? chains skip blank values. Details calls Name and Version, so changing Name's fallback order
 * also changes when the OS name is repeated on the second line.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;

namespace Sylevik.App
{
    // User-facing device-card texts and the helpers that build them.
    // Names can never be empty.
    internal static class DeviceTexts
    {
        internal const string Online = "В сети";
        internal const string Offline = "Не в сети";
        internal const string LastSeenPrefix = "Был в сети ";
        internal const string FallbackName = "Устройство";
        internal const string ThisComputer = "Этот компьютер";
        internal const string NoSeat = "Без места";
        internal const string Unlink = "Отвязать";
        internal const string UnlinkAll = "Отвязать все";
        internal const string AllDevices = "Все устройства";
        internal const string Empty = "Пока нет данных об устройствах";
        internal const string Retry = "Повторить";
        internal const string Truncated = "Показаны не все устройства";

        public static string TitleLine(AppDeviceInfo device)
        {
            return device == null || string.IsNullOrEmpty(device.OsName)
                ? FallbackName : device.OsName;
        }

        public static string OnlineText(AppDeviceInfo device)
        {
            // Online status wins over any last-seen time. A null device, or one with neither
            // value, gets the offline text.
            if (device != null && device.AppOnline) return Online;
            if (device != null && device.LastSeenAtUtc.HasValue)
                return LastSeenPrefix + PaymentForm.FormatDate(device.LastSeenAtUtc.Value.ToLocalTime());
            return Offline;
        }

        public static string SubLine(AppDeviceInfo device)
        {
            return device == null || string.IsNullOrEmpty(device.AppBuild) ? string.Empty
                : "Sylevik " + device.AppBuild;
        }

        public static string SlotTitle(VpnDeviceInfo slot)
        {
            return slot == null || string.IsNullOrEmpty(slot.Title)
                ? FallbackName : slot.Title;
        }

        /// <summary>
        /// Turns null, empty and whitespace-only input into null and otherwise returns the trimmed
        /// value, so "  Pixel " becomes "Pixel".
        /// </summary>
        private static string Clean(string value)
        {
            if (value == null) return null;
            value = value.Trim();
            return value.Length == 0 ? null : value;
        }

        /// <summary>Display name of a card.</summary>
        public static string Name(DeviceEntry entry)
        {
            if (entry == null) return FallbackName;
            // Tries the client's device name, then the seat title, then the OS name. The numbered
            // name, such as "Устройство 3", is used only when the entry has no App part at all;
            // otherwise the generic fallback is used.
            return Clean(entry.App ?.DeviceName)
                ?? Clean(entry.Seat ?.Title)
                ?? Clean(entry.App ?.OsName)
                ?? (entry.App == null && entry.SeatNumber.HasValue
                    ? "Устройство " + entry.SeatNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : FallbackName);
        }

        /// <summary>Client version, when the client reports one; null means nothing.</summary>
        public static string Version(DeviceEntry entry)
        {
            string build = Clean(entry ?.App ?.AppBuild);
            if (build == null) return null;
            // Keeps only the text after the last slash, so "win/2.4.1" gives "2.4.1". With no
            // slash, LastIndexOf returns -1 and the whole string is kept. A trailing slash leaves
            // an empty tail, so the full build is returned instead.
            string tail = Clean(build.Substring(build.LastIndexOf('/') + 1));
            return tail ?? build;
        }

        /// <summary>Second line of a card: OS, client version, or both joined.</summary>
        public static string Details(DeviceEntry entry)
        {
            string os = Clean(entry ?.App ?.OsName);
            string version = Version(entry);
            var parts = new List<string>();
            // The OS is left out when Name already fell back to it, so the card does not show the
            // same text twice.
            if (os != null && !string.Equals(os, Name(entry), StringComparison.Ordinal)) parts.Add(os);
            if (version != null) parts.Add("Sylevik " + version);
            // Returns null rather than an empty string when there is nothing to show. When both
            // parts exist, they are joined with a middle dot.
            return parts.Count == 0 ? null : string.Join(" · ", parts.ToArray());
        }

        /// <summary>Local date as "17 июля", or "17 июля 2025" outside the current year.</summary>
        public static string ShortDate(DateTime utc, DateTime nowUtc)
        {
            DateTime local = utc.ToLocalTime();
            // Month runs from 1 to 12, so subtracting one indexes the twelve month forms.
            string month = MonthsGenitive[local.Month - 1];
            string text = local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + month;
            // Both dates are compared in local time, so a date near New Year is judged by the
            // user's clock rather than by UTC.
            return local.Year == nowUtc.ToLocalTime().Year
                ? text : text + " " + local.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Offline text for a card: "Был в сети 17 июля", or "Не в сети" if unknown.</summary>
        public static string LastSeenText(DeviceEntry entry, DateTime nowUtc)
        {
            DateTime? seen = entry == null ? null : entry.LastSeenUtc;
            return seen == null
                ? Offline
                : LastSeenPrefix + ShortDate(seen.Value, nowUtc);
        }

        /// <summary>
        /// Platform of a card. Prefer what the client reports itself; otherwise
        /// guess from the OS name or the slot title.
        /// </summary>
        public static Sylevik.App.Ui.DevicePlatform PlatformOf(DeviceEntry entry)
        {
            string declared = Clean(entry ?.App ?.Platform) ?? Clean(entry ?.Seat ?.Platform) ?? string.Empty;
            // Matching is case-insensitive. An unrecognized or absent declared value falls through
            // to the guess below instead of returning Other.
            switch (declared.ToLowerInvariant())
            {
                case "windows": return Sylevik.App.Ui.DevicePlatform.Windows;
                case "android": return Sylevik.App.Ui.DevicePlatform.Android;
                case "ios": return Sylevik.App.Ui.DevicePlatform.Apple;
                case "tv": return Sylevik.App.Ui.DevicePlatform.Tv;
                case "other": return Sylevik.App.Ui.DevicePlatform.Other;
            }
            string os = Clean(entry ?.App ?.OsName) ?? Clean(entry ?.Seat ?.Title) ?? string.Empty;
            string probe = os.ToLowerInvariant();
            // Order matters: "Android TV" is caught here as Android before the TV check runs.
            if (probe.Contains("android")) return Sylevik.App.Ui.DevicePlatform.Android;
            if (probe.Contains("ios") || probe.Contains("iphone")) return Sylevik.App.Ui.DevicePlatform.Apple;
            // Padding with spaces makes "tv" match only as a separate word, not inside a longer
            // word.
            if ((" " + probe + " ").Contains(" tv ")) return Sylevik.App.Ui.DevicePlatform.Tv;
            if (probe.Contains("windows")) return Sylevik.App.Ui.DevicePlatform.Windows;
            return Sylevik.App.Ui.DevicePlatform.Other;
        }

        /// <summary>
        /// Indexed by month minus one in ShortDate, so the order must stay January to December.
        /// </summary>
        private static readonly string[] MonthsGenitive = new string[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };
    }
}
