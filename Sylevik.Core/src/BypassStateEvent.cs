/*
 * Builds a fixed set of ten string values that summarize the bypass rule state, then renders them
 * as a compact signature or as a log line. Data is the single source for both: it substitutes
 * BypassRules.Default and BypassStateContext.None for nulls. Signature and LogLine each read the
 * same ten keys in the same order. The file also holds read-only result holders for parsing
 * IP-exclusion snapshots; they copy their inputs and precompute totals when constructed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// Дополнительные сведения для события состояния обхода.
    public sealed class BypassStateContext
    {
        /// <summary>
        /// Shared default used by every overload without a context: apps not applied and nothing
        /// cut.
        /// </summary>
        public static readonly BypassStateContext None = new BypassStateContext(false, 0);

        public BypassStateContext(bool appsApplied, int overrideCut)
        {
            AppsApplied = appsApplied;
            // A negative cut is stored as 0, so the reported override_cut is never negative.
            OverrideCut = overrideCut < 0 ? 0 : overrideCut;
        }

        public bool AppsApplied { get; private set; }
        public int OverrideCut { get; private set; }
    }

    /// Сводка состояния правил обхода для телеметрии и лога.
    public static class BypassStateEvent
    {
        public const string KeyListVersion = "list_version";
        public const string KeyEntries = "entries";
        public const string KeyUserSites = "user_sites";
        public const string KeyServerOn = "server_on";
        public const string KeyOwnOn = "own_on";
        public const string KeyKeep = "keep";
        public const string KeyServerApps = "server_apps";
        public const string KeyAppsRejected = "apps_rejected";
        public const string KeyServerDup = "server_dup";
        public const string KeyOverrideCut = "override_cut";

        public static Dictionary<string, string> Data(BypassRules rules, string listVersion)
        {
            return Data(rules, listVersion, BypassStateContext.None);
        }

        public static Dictionary<string, string> Data(BypassRules rules, string listVersion, BypassStateContext context)
        {
            // Null arguments fall back to shared defaults, so Data always returns all ten keys.
            BypassRules effective = rules ?? BypassRules.Default;
            BypassStateContext state = context ?? BypassStateContext.None;
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Server apps are reported only when the context says they were applied; otherwise 0,
            // even if the rules list active server apps.
            int serverApps = state.AppsApplied ? effective.ActiveServerApps.Count : 0;
            // Rejected apps are reported only while server rules are enabled, so switching the
            // server list off also zeroes this value.
            int appsRejected = effective.ServerEnabled ? effective.ServerAppsRejected : 0;
            // Numbers are formatted with the invariant culture and flags as "1" or "0", so the
            // text does not depend on the machine's locale.
            return new Dictionary<string, string>
            {
                { KeyListVersion, BypassList.TelemetryVersion(listVersion) },
                { KeyEntries, effective.AppliedServerCount.ToString(inv) },
                { KeyUserSites, effective.Sites.Count.ToString(inv) },
                { KeyServerOn, effective.ServerEnabled ? "1" : "0" },
                { KeyOwnOn, effective.Enabled ? "1" : "0" },
                { KeyKeep, effective.ActiveKeepSites.Count.ToString(inv) },
                { KeyServerApps, serverApps.ToString(inv) },
                { KeyAppsRejected, appsRejected.ToString(inv) },
                { KeyServerDup, effective.ServerDupCount.ToString(inv) },
                { KeyOverrideCut, state.OverrideCut.ToString(inv) },
            };
        }

        public static string Signature(BypassRules rules, string listVersion)
        {
            return Signature(rules, listVersion, BypassStateContext.None);
        }

        public static string Signature(BypassRules rules, string listVersion, BypassStateContext context)
        {
            Dictionary<string, string> data = Data(rules, listVersion, context);
            // Only values are joined, not keys, so comparing two signatures shows whether any of
            // the ten values changed. The version is filtered to letters, digits, '_' and '-', and
            // the rest are numbers, so no value can contain the '|' separator. A key added to Data
            // must also be added here to affect the signature.
            return string.Join("|", new[]
            {
                data[KeyListVersion], data[KeyEntries], data[KeyUserSites], data[KeyServerOn], data[KeyOwnOn],
                data[KeyKeep], data[KeyServerApps], data[KeyAppsRejected], data[KeyServerDup], data[KeyOverrideCut],
            });
        }

        public static string LogLine(BypassRules rules, string listVersion, string trigger)
        {
            return LogLine(rules, listVersion, trigger, BypassStateContext.None);
        }

        public static string LogLine(BypassRules rules, string listVersion, string trigger, BypassStateContext context)
        {
            Dictionary<string, string> data = Data(rules, listVersion, context);
            StringBuilder line = new StringBuilder("bypass_state trigger=");
            // The trigger is appended as given, without filtering.
            line.Append(trigger);
            // Same order as Signature, so the log line and the signature list values in step.
            string[] keys =
            {
                KeyListVersion, KeyEntries, KeyUserSites, KeyServerOn, KeyOwnOn,
                KeyKeep, KeyServerApps, KeyAppsRejected, KeyServerDup, KeyOverrideCut,
            };
            foreach (string key in keys)
            {
                line.Append(' ').Append(key).Append('=').Append(data[key]);
            }
            return line.ToString();
        }
    }

    /// Снапшот IP-исключений: IPv4-диапазоны и число записей IPv6.
    public sealed class IpRangesSnapshot
    {
        internal IpRangesSnapshot(string version, string country, string updatedAt, int ttlSeconds,
            IList<string> v4, int v6Count, long v4Addresses)
        {
            Version = version;
            Country = country;
            UpdatedAt = updatedAt;
            TtlSeconds = ttlSeconds;
            // V4 is copied into a new list before wrapping, so later changes to the caller's list
            // do not show in the snapshot.
            V4 = new System.Collections.ObjectModel.ReadOnlyCollection<string>(new List<string>(v4));
            V6Count = v6Count;
            V4Addresses = v4Addresses;
        }

        public string Version { get; private set; }
        public string Country { get; private set; }
        public string UpdatedAt { get; private set; }
        public int TtlSeconds { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyCollection<string> V4 { get; private set; }
        public int V6Count { get; private set; }

        /// Сумма размеров IPv4-диапазонов.
        public long V4Addresses { get; private set; }
        /// <summary>
        /// True when the snapshot has neither IPv4 ranges nor IPv6 entries.
        /// </summary>
        public bool RuleOff { get { return V4.Count == 0 && V6Count == 0; } }
    }

    /// Результат разбора снапшота IP-исключений. Dropped — число отброшенных
    /// записей по причинам.
    public sealed class IpRangesParseResult
    {
        internal IpRangesParseResult(IpRangesVerdict verdict, string reason, string version,
            IDictionary<string, int> dropped, long v4Addresses, IpRangesSnapshot ranges)
        {
            Verdict = verdict;
            Reason = reason;
            Version = version;
            // Dropped is copied into a new read-only dictionary, and a null input becomes an empty
            // one.
            Dropped = new System.Collections.ObjectModel.ReadOnlyDictionary<string, int>(
                new Dictionary<string, int>(dropped ?? new Dictionary<string, int>()));
            // DroppedTotal is summed once here; the dictionary cannot change afterwards, so the
            // total stays in step with it.
            int total = 0;
            foreach (KeyValuePair<string, int> entry in Dropped)
            {
                total += entry.Value;
            }
            DroppedTotal = total;
            V4Addresses = v4Addresses;
            Ranges = ranges;
        }

        public IpRangesVerdict Verdict { get; private set; }
        public string Reason { get; private set; }
        public string Version { get; private set; }
        public System.Collections.ObjectModel.ReadOnlyDictionary<string, int> Dropped { get; private set; }
        public int DroppedTotal { get; private set; }
        public long V4Addresses { get; private set; }
        public IpRangesSnapshot Ranges { get; private set; }

        /// Ответ пришёл, но это не JSON снапшота IP-исключений.
        public bool NotJson { get; internal set; }
    }
}
