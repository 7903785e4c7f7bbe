using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The user's bypass rules: the own list of sites that go around the VPN with its on/off flag,
    /// the on/off flag of the server list, and the server list itself (sites, kept sites and
    /// apps; see BypassList) once it is merged in with WithServerList. Immutable: every change
    /// returns a new instance, and Equals compares every part.
    /// </summary>
    public sealed class BypassRules
    {
        /// <summary>Most own sites a list may hold.</summary>
        public const int MaxSites = 500;

        private const int MaxDomainLength = 253;
        private const int MaxLabelLength = 63;
        private const string ZonePrefix = "*.";

        private static readonly ReadOnlyCollection<string> None = new ReadOnlyCollection<string>(new List<string>());

        /// <summary>A new installation: own rules on with no sites, the server list on.</summary>
        public static readonly BypassRules Default = new BypassRules(true, null);

        /// <summary>Nothing at all: no sites and both lists off.</summary>
        public static readonly BypassRules Empty = new BypassRules(false, null, false, None, None, None, 0);

        private static readonly List<BypassPreset> PresetList = new List<BypassPreset>
        {
            new BypassPreset("Госуслуги и налоги", "gosuslugi.ru", "nalog.gov.ru", "mos.ru", "pfr.gov.ru", "gov.ru"),
            new BypassPreset("Банки", "sberbank.ru", "online.sberbank.ru", "tbank.ru", "vtb.ru", "alfabank.ru", "gazprombank.ru"),
            new BypassPreset("Маркетплейсы", "ozon.ru", "wildberries.ru", "avito.ru", "market.yandex.ru", "megamarket.ru"),
            new BypassPreset("Видео и музыка", "kinopoisk.ru", "ivi.ru", "okko.tv", "rutube.ru", "music.yandex.ru"),
        };

        private readonly bool _enabled;
        private readonly ReadOnlyCollection<string> _sites;
        private readonly bool _serverEnabled;
        private readonly ReadOnlyCollection<string> _serverSites;
        private readonly ReadOnlyCollection<string> _serverKeep;
        private readonly ReadOnlyCollection<string> _serverApps;
        private readonly int _serverAppsRejected;

        /// <summary>Own rules with the server list on and no server list merged in yet.</summary>
        public BypassRules(bool enabled, List<string> sites)
            : this(enabled, CleanSites(sites), true, None, None, None, 0)
        {
        }

        private BypassRules(bool enabled, IList<string> sites, bool serverEnabled, IList<string> serverSites,
            IList<string> serverKeep, IList<string> serverApps, int serverAppsRejected)
        {
            _enabled = enabled;
            _sites = Wrap(sites);
            _serverEnabled = serverEnabled;
            _serverSites = Wrap(serverSites);
            _serverKeep = Wrap(serverKeep);
            _serverApps = Wrap(serverApps);
            _serverAppsRejected = serverAppsRejected < 0 ? 0 : serverAppsRejected;
        }

        public static List<BypassPreset> Presets
        {
            get { return new List<BypassPreset>(PresetList); }
        }

        /// <summary>The own sites, in the order they were added.</summary>
        public IList<string> Sites
        {
            get { return _sites; }
        }

        /// <summary>The own list is on.</summary>
        public bool Enabled
        {
            get { return _enabled; }
        }

        /// <summary>The server list is on.</summary>
        public bool ServerEnabled
        {
            get { return _serverEnabled; }
        }

        public bool IsEmpty
        {
            get { return _sites.Count == 0; }
        }

        public bool IsFull
        {
            get { return _sites.Count >= MaxSites; }
        }

        /// <summary>Own sites in force: all of them while the own list is on.</summary>
        public IList<string> ActiveOwnSites
        {
            get { return _enabled ? _sites : None; }
        }

        /// <summary>Server sites in force: the server list's sites that the own list does not already hold.</summary>
        public IList<string> ActiveServerSites
        {
            get
            {
                if (!_serverEnabled)
                {
                    return None;
                }
                HashSet<string> own = new HashSet<string>(ActiveOwnSites, StringComparer.Ordinal);
                List<string> sites = new List<string>();
                foreach (string site in _serverSites)
                {
                    if (!own.Contains(site))
                    {
                        sites.Add(site);
                    }
                }
                return sites.AsReadOnly();
            }
        }

        /// <summary>Every site in force: own first, then the server's.</summary>
        public IList<string> ActiveSites
        {
            get
            {
                List<string> sites = new List<string>(ActiveOwnSites);
                sites.AddRange(ActiveServerSites);
                return sites.AsReadOnly();
            }
        }

        /// <summary>Sites the server keeps on the VPN even when a bypassed site covers them.</summary>
        public IList<string> ActiveKeepSites
        {
            get { return _serverEnabled ? _serverKeep : None; }
        }

        /// <summary>
        /// Sites in force for host routes, without the server sites that overlap a kept site (the
        /// kept site's domain or a parent of it): a route can't keep a subdomain on the VPN the
        /// way the core's ordered rules do. Own sites always stay, as they go direct before the
        /// kept sites in the core's rules too.
        /// </summary>
        public IList<string> ActiveSitesExceptKept
        {
            get
            {
                List<string> sites = new List<string>(ActiveOwnSites);
                IList<string> keep = ActiveKeepSites;
                foreach (string site in ActiveServerSites)
                {
                    bool kept = false;
                    foreach (string k in keep)
                    {
                        if (RuleCovers(k, CoreDomain(site)) || RuleCovers(site, CoreDomain(k)))
                        {
                            kept = true;
                            break;
                        }
                    }
                    if (!kept)
                    {
                        sites.Add(site);
                    }
                }
                return sites.AsReadOnly();
            }
        }

        /// <summary>Server apps in force.</summary>
        public IList<string> ActiveServerApps
        {
            get { return _serverEnabled ? _serverApps : None; }
        }

        public int ServerAppsRejected
        {
            get { return _serverAppsRejected; }
        }

        /// <summary>Server sites that are in force.</summary>
        public int AppliedServerCount
        {
            get { return ActiveServerSites.Count; }
        }

        /// <summary>Server sites left out because the own list in force already holds them.</summary>
        public int ServerDupCount
        {
            get { return _serverEnabled ? _serverSites.Count - ActiveServerSites.Count : 0; }
        }

        public bool Contains(string site)
        {
            string normalized = NormalizeSite(site);
            return normalized != null && _sites.Contains(normalized);
        }

        public bool ContainsAll(IEnumerable<string> sites)
        {
            foreach (string site in sites ?? None)
            {
                if (!Contains(site))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Adds the new valid sites at the end, as many as fit under MaxSites.</summary>
        public BypassRules WithAdded(IEnumerable<string> sites)
        {
            List<string> next = new List<string>(_sites);
            next.AddRange(sites ?? None);
            return WithOwn(_enabled, CleanSites(next));
        }

        public BypassRules WithRemoved(string site)
        {
            string normalized = NormalizeSite(site);
            List<string> next = new List<string>(_sites);
            next.Remove(normalized);
            return WithOwn(_enabled, next);
        }

        /// <summary>Replaces the own sites.</summary>
        public BypassRules WithSites(IEnumerable<string> sites)
        {
            return WithOwn(_enabled, CleanSites(sites));
        }

        public BypassRules WithEnabled(bool enabled)
        {
            return WithOwn(enabled, _sites);
        }

        public BypassRules WithServerEnabled(bool enabled)
        {
            return new BypassRules(_enabled, _sites, enabled, _serverSites, _serverKeep, _serverApps, _serverAppsRejected);
        }

        /// <summary>
        /// Merges in the server list (already normalised by BypassList.Parse); null parts are
        /// empty.
        /// </summary>
        public BypassRules WithServerList(IEnumerable<string> sites, IEnumerable<string> keep, IEnumerable<string> apps, int appsRejected)
        {
            return new BypassRules(_enabled, _sites, _serverEnabled, Copy(sites), Copy(keep), Copy(apps), appsRejected);
        }

        private BypassRules WithOwn(bool enabled, IList<string> sites)
        {
            return new BypassRules(enabled, sites, _serverEnabled, _serverSites, _serverKeep, _serverApps, _serverAppsRejected);
        }

        /// <summary>
        /// The stored form of the own rules: {"enabled":true,"sites":["a.ru"]}. The server flag is
        /// stored apart (see Deserialize) and the server list is not stored.
        /// </summary>
        public string Serialize()
        {
            StringBuilder json = new StringBuilder("{\"enabled\":");
            json.Append(_enabled ? "true" : "false").Append(",\"sites\":[");
            for (int i = 0; i < _sites.Count; i++)
            {
                if (i > 0)
                {
                    json.Append(',');
                }
                json.Append(Json.Quote(_sites[i]));
            }
            return json.Append("]}").ToString();
        }

        /// <summary>
        /// Reads the stored form. Nothing stored, or a value that is not the stored form, gives
        /// the defaults; a missing server flag leaves the server list on.
        /// </summary>
        public static BypassRules Deserialize(string stored, bool? serverEnabled)
        {
            BypassRules rules = Default;
            if (!string.IsNullOrEmpty(stored))
            {
                try
                {
                    Dictionary<string, object> obj = Json.ParseObject(stored);
                    object value;
                    List<object> items = obj.TryGetValue("sites", out value) ? value as List<object> : null;
                    List<string> sites = new List<string>();
                    if (items != null)
                    {
                        foreach (object item in items)
                        {
                            string site = item as string;
                            if (site != null)
                            {
                                sites.Add(site);
                            }
                        }
                    }
                    rules = new BypassRules(Json.GetBool(obj, "enabled", true), sites);
                }
                catch (Exception)
                {
                    rules = Default;
                }
            }
            return rules.WithServerEnabled(serverEnabled ?? true);
        }

        /// <summary>
        /// A site as the user typed it, reduced to its host: scheme, path, port and a leading
        /// "www." are cut, IDN names become punycode. Null when it is no domain (one label, an IP
        /// address, a wildcard, bad characters).
        /// </summary>
        public static string NormalizeSite(string raw)
        {
            if (raw == null)
            {
                return null;
            }
            string host = raw.Trim();
            int scheme = host.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0)
            {
                host = host.Substring(scheme + 3);
            }
            int end = host.IndexOfAny(new[] { '/', '?', '#' });
            if (end >= 0)
            {
                host = host.Substring(0, end);
            }
            int at = host.LastIndexOf('@');
            if (at >= 0)
            {
                host = host.Substring(at + 1);
            }
            int port = host.LastIndexOf(':');
            if (port >= 0)
            {
                host = host.Substring(0, port);
            }
            host = host.TrimEnd('.').ToLowerInvariant();
            if (host.StartsWith("www.", StringComparison.Ordinal))
            {
                host = host.Substring(4);
            }
            host = ToAscii(host);
            return host != null && IsDomain(host) ? host : null;
        }

        /// <summary>
        /// A server entry: a domain, or a zone "*.tld" that covers a whole top-level domain. Null
        /// with a BypassEntryRejects code in reason when refused; kept entries may not be zones.
        /// </summary>
        public static string NormalizeServerEntry(string raw, string match, bool keep, out string reason)
        {
            reason = null;
            string entry = (raw ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
            if (entry.Length == 0)
            {
                reason = BypassEntryRejects.Empty;
                return null;
            }
            if (entry.StartsWith(ZonePrefix, StringComparison.Ordinal))
            {
                reason = ZoneProblem(entry.Substring(ZonePrefix.Length), match, keep);
                return reason == null ? entry : null;
            }
            if (entry.IndexOf('.') < 0 && entry.IndexOf('*') < 0)
            {
                reason = BypassEntryRejects.ZoneWithoutStar;
                return null;
            }
            string domain = ToAscii(entry);
            if (domain == null || !IsDomain(domain))
            {
                reason = BypassEntryRejects.BadDomain;
                return null;
            }
            return domain;
        }

        private static string ZoneProblem(string label, string match, bool keep)
        {
            if (keep)
            {
                return BypassEntryRejects.ZoneInKeep;
            }
            if (string.Equals(match, BypassList.MatchExact, StringComparison.OrdinalIgnoreCase))
            {
                return BypassEntryRejects.ZoneExact;
            }
            if (label.IndexOf('.') >= 0)
            {
                return BypassEntryRejects.ZoneMultiLevel;
            }
            foreach (char c in label)
            {
                if (c > 127)
                {
                    return BypassEntryRejects.ZoneNotAscii;
                }
            }
            if (!IsLabel(label))
            {
                return BypassEntryRejects.ZoneBadLabel;
            }
            foreach (char c in label)
            {
                if (c >= 'a' && c <= 'z')
                {
                    return null;
                }
            }
            return BypassEntryRejects.ZoneNoLetter;
        }

        /// <summary>A zone entry such as "*.ru".</summary>
        public static bool IsZone(string site)
        {
            return site != null && site.StartsWith(ZonePrefix, StringComparison.Ordinal);
        }

        /// <summary>The core's domain rule value: a zone loses its "*.", as the core's domain rule covers subdomains.</summary>
        public static string CoreDomain(string site)
        {
            return IsZone(site) ? site.Substring(ZonePrefix.Length) : site;
        }

        /// <summary>A site as shown to the user: punycode labels in their own letters.</summary>
        public static string DisplaySite(string site)
        {
            if (string.IsNullOrEmpty(site))
            {
                return site ?? string.Empty;
            }
            string domain = CoreDomain(site);
            string shown;
            try
            {
                shown = new IdnMapping().GetUnicode(domain);
            }
            catch (ArgumentException)
            {
                shown = domain;
            }
            return IsZone(site) ? ZonePrefix + shown : shown;
        }

        /// <summary>Whether the rule for site matches host: the domain itself or any subdomain.</summary>
        public static bool RuleCovers(string site, string host)
        {
            if (string.IsNullOrEmpty(site) || string.IsNullOrEmpty(host))
            {
                return false;
            }
            string domain = CoreDomain(site);
            string h = host.Trim().TrimEnd('.').ToLowerInvariant();
            return h == domain || h.EndsWith("." + domain, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            BypassRules other = obj as BypassRules;
            return other != null
                && other._enabled == _enabled
                && other._serverEnabled == _serverEnabled
                && other._serverAppsRejected == _serverAppsRejected
                && Same(other._sites, _sites)
                && Same(other._serverSites, _serverSites)
                && Same(other._serverKeep, _serverKeep)
                && Same(other._serverApps, _serverApps);
        }

        public override int GetHashCode()
        {
            int hash = (_enabled ? 1 : 0) + (_serverEnabled ? 2 : 0);
            foreach (string site in _sites)
            {
                hash = hash * 31 + StringComparer.Ordinal.GetHashCode(site);
            }
            return hash * 31 + _serverSites.Count;
        }

        private static bool Same(IList<string> a, IList<string> b)
        {
            return a.SequenceEqual(b, StringComparer.Ordinal);
        }

        /// <summary>Normalised, each once, at most MaxSites; invalid sites are dropped.</summary>
        private static List<string> CleanSites(IEnumerable<string> sites)
        {
            List<string> clean = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string site in sites ?? None)
            {
                string normalized = NormalizeSite(site);
                if (normalized == null || !seen.Add(normalized))
                {
                    continue;
                }
                if (clean.Count >= MaxSites)
                {
                    break;
                }
                clean.Add(normalized);
            }
            return clean;
        }

        private static List<string> Copy(IEnumerable<string> items)
        {
            return items == null ? new List<string>() : new List<string>(items);
        }

        private static ReadOnlyCollection<string> Wrap(IList<string> items)
        {
            if (items == null || items.Count == 0)
            {
                return None;
            }
            ReadOnlyCollection<string> ready = items as ReadOnlyCollection<string>;
            return ready ?? new ReadOnlyCollection<string>(new List<string>(items));
        }

        private static string ToAscii(string host)
        {
            foreach (char c in host)
            {
                if (c > 127)
                {
                    try
                    {
                        return new IdnMapping().GetAscii(host);
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                }
            }
            return host;
        }

        /// <summary>Two or more valid labels, and a last label that is not all digits (no IP address).</summary>
        private static bool IsDomain(string host)
        {
            if (host.Length == 0 || host.Length > MaxDomainLength)
            {
                return false;
            }
            string[] labels = host.Split('.');
            if (labels.Length < 2)
            {
                return false;
            }
            foreach (string label in labels)
            {
                if (!IsLabel(label))
                {
                    return false;
                }
            }
            string tld = labels[labels.Length - 1];
            foreach (char c in tld)
            {
                if (c < '0' || c > '9')
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsLabel(string label)
        {
            if (label.Length == 0 || label.Length > MaxLabelLength || label[0] == '-' || label[label.Length - 1] == '-')
            {
                return false;
            }
            foreach (char c in label)
            {
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
