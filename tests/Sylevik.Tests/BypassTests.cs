using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class BypassTests
    {
        private const string ServerBody =
            "{\"listVersion\":\"2026-01-01a\",\"ttlSeconds\":60," +
            "\"entries\":[{\"domain\":\"Sberbank.RU\",\"match\":\"suffix\",\"category\":\"bank\"}," +
            "{\"domain\":\"steampowered.com\",\"category\":\"game\"}," +
            "{\"domain\":\"*.рф\"},{\"domain\":\"*.XN--P1AI\"},{\"domain\":\"*.cdn.example.com\"},{\"domain\":\"ru\"},{\"domain\":\"*.ru\",\"match\":\"exact\"}," +
            "{\"domain\":\"*.su\"},{\"domain\":\"gosuslugi.ru\"}]," +
            "\"apps\":[{\"name\":\"Steam.exe\",\"enabled\":true},{\"name\":\"C:\\\\x\\\\bad.exe\"},{\"name\":\"off.exe\",\"enabled\":false}]," +
            "\"keep\":[{\"domain\":\"store.steampowered.com\",\"match\":\"suffix\"},{\"domain\":\"*.ru\"}]}";

        [Fact]
        public void RulesAreAddedRemovedAndReadBack()
        {
            BypassRules rules = BypassRules.Default
                .WithAdded(new[] { "https://www.Gosuslugi.ru/path?x=1", "nalog.gov.ru:443", "not a domain", "nalog.gov.ru" })
                .WithEnabled(false)
                .WithServerEnabled(false);

            Assert.Equal(new[] { "gosuslugi.ru", "nalog.gov.ru" }, rules.Sites);
            Assert.True(rules.Contains("GOSUSLUGI.RU"));
            Assert.Empty(rules.ActiveSites);

            BypassRules back = BypassRules.Deserialize(rules.Serialize(), false);
            Assert.Equal(rules, back);
            Assert.False(back.Enabled);

            BypassRules removed = back.WithRemoved("gosuslugi.ru");
            Assert.Equal(new[] { "nalog.gov.ru" }, removed.Sites);
            Assert.NotEqual(back, removed);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData("garbage", false)]
        public void UnreadableStoredRulesGiveTheDefaults(string stored, bool? server)
        {
            BypassRules rules = BypassRules.Deserialize(stored, server);
            Assert.True(rules.IsEmpty);
            Assert.True(rules.Enabled);
            Assert.Equal(server ?? true, rules.ServerEnabled);
        }

        [Fact]
        public void OwnListStopsAtTheLimit()
        {
            var sites = new List<string>();
            for (int i = 0; i < BypassRules.MaxSites + 5; i++) sites.Add("site" + i + ".ru");

            BypassRules full = BypassRules.Empty.WithAdded(sites);

            Assert.Equal(BypassRules.MaxSites, full.Sites.Count);
            Assert.True(full.IsFull);
            Assert.False(full.WithAdded(new[] { "more.ru" }).Contains("more.ru"));
        }

        [Fact]
        public void ServerListBodyIsMergedIntoTheRules()
        {
            BypassList list = BypassList.Parse(ServerBody);
            Assert.Equal(new[] { "sberbank.ru", "steampowered.com", "*.xn--p1ai", "*.su", "gosuslugi.ru" }, list.Sites);
            Assert.Equal(900, list.TtlSeconds);
            Assert.Equal(new[] { "steam.exe" }, list.Apps);
            Assert.Equal(1, list.AppsRejected);
            Assert.Equal(new[] { "store.steampowered.com" }, list.Keep);
            Assert.Equal("bypass_rejected n=5 entries:*.рф=zone_not_ascii entries:*.cdn.example.com=zone_multi_level entries:ru=zone_without_star entries:*.ru=zone_exact keep:*.ru=zone_in_keep",
                list.RejectedLogLine());

            BypassRules rules = new BypassRules(true, new List<string> { "gosuslugi.ru", "vk.com" })
                .WithServerList(list.Sites, list.Keep, list.Apps, list.AppsRejected);

            Assert.Equal(new[] { "gosuslugi.ru", "vk.com", "sberbank.ru", "steampowered.com", "*.xn--p1ai", "*.su" }, rules.ActiveSites);
            Assert.Equal(1, rules.ServerDupCount);
            Assert.Equal(new[] { "gosuslugi.ru", "vk.com", "sberbank.ru", "*.xn--p1ai", "*.su" }, rules.ActiveSitesExceptKept);
            Assert.Equal(new[] { "steam.exe" }, rules.ActiveServerApps);
            Assert.Equal("*.рф", BypassRules.DisplaySite("*.xn--p1ai"));

            BypassRules off = rules.WithServerEnabled(false);
            Assert.Equal(new[] { "gosuslugi.ru", "vk.com" }, off.ActiveSites);
            Assert.Empty(off.ActiveKeepSites);
            Assert.Empty(off.ActiveServerApps);

            var data = BypassStateEvent.Data(rules, list.ListVersion);
            Assert.Equal("4", data[BypassStateEvent.KeyEntries]);
            Assert.Equal("2", data[BypassStateEvent.KeyUserSites]);

            // The store asks for a rebuild when the composed rules change, a change in apps alone too.
            var store = new Sylevik.App.Bypass.BypassListStore((Sylevik.App.Bypass.BypassListApi)null, false);
            Assert.True(store.Apply(ServerBody, "e1"));
            Assert.False(store.Apply(ServerBody, "e1"));
            Assert.True(store.Apply(ServerBody.Replace("Steam.exe", "Game.exe"), "e2"));
        }

        [Fact]
        public void CoreConfigRoutesBypassedSitesDirect()
        {
            VlessLink link;
            Assert.True(VlessLink.TryParse("vless://11111111-2222-3333-4444-555555555555@127.0.0.1:7001?type=tcp&security=none#de", out link));
            BypassList list = BypassList.Parse(ServerBody);
            BypassRules rules = new BypassRules(true, new List<string> { "vk.com" })
                .WithServerList(list.Sites, list.Keep, list.Apps, list.AppsRejected);

            List<Dictionary<string, object>> browser = RoutingRules(XrayConfigBuilder.Build(link, rules, ConnectionMode.BrowserOnly));

            // Own sites go direct first, the kept site stays on the proxy before the server sites go direct.
            Assert.Equal(new[] { "direct", "proxy", "direct" }, DomainRuleTargets(browser));
            var domains = DomainRules(browser);
            Assert.Equal(new[] { "domain:vk.com" }, domains[0]);
            Assert.Equal(new[] { "domain:store.steampowered.com" }, domains[1]);
            Assert.Contains("domain:sberbank.ru", domains[2]);
            Assert.Contains("domain:su", domains[2]);

            // Full tunnel without a physical interface to bind sends nothing direct.
            List<Dictionary<string, object>> unbound = RoutingRules(XrayConfigBuilder.Build(link, rules, ConnectionMode.FullTunnel));
            Assert.Empty(DomainRuleTargets(unbound));

            // Bound to the physical interface, full tunnel sends them direct through it.
            string bound = XrayConfigBuilder.Build(link, rules, ConnectionMode.FullTunnel, null, "192.168.1.10", null, null, 12);
            Assert.Equal(new[] { "direct", "proxy", "direct" }, DomainRuleTargets(RoutingRules(bound)));
            Assert.Contains("\"interface\": \"12\"", bound);

            // With the own list and the server list off nothing is bypassed.
            List<Dictionary<string, object>> off = RoutingRules(XrayConfigBuilder.Build(link,
                rules.WithEnabled(false).WithServerEnabled(false), ConnectionMode.BrowserOnly));
            Assert.Empty(DomainRuleTargets(off));
        }

        private static List<Dictionary<string, object>> RoutingRules(string config)
        {
            var root = Json.ParseObject(config);
            var routing = Json.GetObject(root, "routing");
            var rules = new List<Dictionary<string, object>>();
            foreach (object rule in (List<object>)routing["rules"]) rules.Add((Dictionary<string, object>)rule);
            return rules;
        }

        private static List<string> DomainRuleTargets(List<Dictionary<string, object>> rules)
        {
            var targets = new List<string>();
            foreach (var rule in DomainRulesOf(rules)) targets.Add(Json.GetString(rule, "outboundTag"));
            return targets;
        }

        private static List<List<string>> DomainRules(List<Dictionary<string, object>> rules)
        {
            var lists = new List<List<string>>();
            foreach (var rule in DomainRulesOf(rules)) lists.Add(((List<object>)rule["domain"]).ConvertAll(d => (string)d));
            return lists;
        }

        // Domain rules other than the probe-host rule, which always points at the proxy.
        private static IEnumerable<Dictionary<string, object>> DomainRulesOf(List<Dictionary<string, object>> rules)
        {
            foreach (var rule in rules)
            {
                object domain;
                if (!rule.TryGetValue("domain", out domain)) continue;
                var items = (List<object>)domain;
                if (items.Count > 0 && ((string)items[0]).StartsWith("full:")) continue;
                yield return rule;
            }
        }

        [Theory]
        [InlineData("sberbank.ru", "online.sberbank.ru", true)]
        [InlineData("sberbank.ru", "sberbank.ru.", true)]
        [InlineData("sberbank.ru", "notsberbank.ru", false)]
        [InlineData("*.su", "mail.su", true)]
        public void RuleCoversTheDomainAndItsSubdomains(string site, string host, bool covers)
        {
            Assert.Equal(covers, BypassRules.RuleCovers(site, host));
        }
    }
}
