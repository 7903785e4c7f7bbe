using System;
using System.Collections.Generic;
using System.Net;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class BrowserTests
    {
        private const int HttpPort = 10809;
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>
        {
            { 10, "chrome" }, { 11, "msedge" }, { 20, "telegram" },
        };

        private static TcpTable.Connection Conn(int pid, string remote, int port)
        {
            return new TcpTable.Connection(IPAddress.Parse(remote), port, pid);
        }

        [Fact]
        public void BrowserTrafficOnlyDirectForSeveralTicksIsABypass()
        {
            var watch = new BrowserProxyWatch();
            var direct = new List<TcpTable.Connection> { Conn(10, "93.184.216.34", 443), Conn(20, "149.154.167.50", 443) };
            var proxied = new List<TcpTable.Connection> { Conn(11, "127.0.0.1", HttpPort), Conn(10, "93.184.216.34", 443) };

            BrowserProxySample sample = BrowserProxyWatch.Summarize(direct, Names, HttpPort);
            var first = watch.Observe(sample);
            watch.Observe(sample);
            var third = watch.Observe(sample);
            var healed = watch.Observe(BrowserProxyWatch.Summarize(proxied, Names, HttpPort));

            Assert.Equal(1, sample.Direct);
            Assert.Equal(0, sample.ViaProxy);
            Assert.Equal(BrowserProxyVerdict.Unknown, first);
            Assert.Equal(BrowserProxyVerdict.Bypassing, third);
            Assert.Equal(BrowserProxyVerdict.Fine, healed);
            Assert.True(watch.EverSawProxy);
            Assert.Equal(0, watch.Streak);
        }

        [Fact]
        public void NoBrowserTrafficOrNoSampleTellsNothing()
        {
            var watch = new BrowserProxyWatch();
            var other = new List<TcpTable.Connection> { Conn(20, "149.154.167.50", 443), Conn(10, "127.0.0.1", 9999) };

            Assert.Equal(BrowserProxyVerdict.Unknown, watch.Observe(null));
            Assert.Equal(BrowserProxyVerdict.Unknown, watch.Observe(BrowserProxyWatch.Summarize(other, Names, HttpPort)));
            Assert.Equal(0, watch.Streak);
        }

        private const string ProxyExtensionPrefs = "{\"extensions\":{\"settings\":{"
            + "\"omghfjlpggmjjaagoclmmobgdodcjboh\":{\"state\":1,\"manifest\":{\"name\":\"Browsec VPN\","
            + "\"permissions\":[\"proxy\",\"storage\"],\"browser_action\":{\"default_popup\":\"popup.html\"}},"
            + "\"preferences\":{\"proxy\":{\"mode\":\"fixed_servers\"}}},"
            + "\"aaaa\":{\"state\":0,\"manifest\":{\"name\":\"Off VPN\",\"permissions\":[\"proxy\"]}},"
            + "\"bbbb\":{\"state\":1,\"manifest\":{\"name\":\"Notes\",\"permissions\":[\"storage\"]}}}}}";

        private static BrowserExtensionScan.Result Scan(string preferences)
        {
            var scan = new BrowserExtensionScan.Result { Browsers = 1, ProfilesSeen = 1 };
            scan.Findings.AddRange(BrowserExtensionScan.ParseChromium("chrome", "Default", preferences, null));
            return scan;
        }

        [Fact]
        public void ExtensionHoldingTheProxyIsTheCulpritAndItsRemovalClearsTheNotice()
        {
            BrowserExtensionVerdict shown = BrowserExtensionPolicy.Decide(Scan(ProxyExtensionPrefs), new BrowserPolicyReport());
            BrowserExtensionVerdict fixedNow = BrowserExtensionPolicy.Decide(
                Scan("{\"extensions\":{\"settings\":{}}}"), new BrowserPolicyReport());

            BrowserRecheckDecision decision = BrowserRecheckPolicy.Judge(shown, fixedNow);
            TunnelDiagnosis fix = BrowserExtensionPolicy.Describe(shown, false);

            Assert.Equal(BrowserProxyHolder.Extension, shown.Holder);
            Assert.Equal("omghfjlpggmjjaagoclmmobgdodcjboh", shown.Culprit.Id);
            Assert.Equal("popup.html", shown.Culprit.Popup);
            Assert.Equal(1, shown.Candidates);
            Assert.True(decision.Cleared);
            Assert.False(decision.Keep);
            Assert.True(BrowserExtensionPolicy.IsMine(fix));
            Assert.Equal("chrome://extensions/?id=omghfjlpggmjjaagoclmmobgdodcjboh", fix.Link);
            Assert.Equal("chrome", BrowserExtensionsPage.SlugFromAddress(fix.Link));
            Assert.True(BrowserExtensionPolicy.Describe(fixedNow, true).Available);
        }

        [Fact]
        public void UnreadableRecheckKeepsTheShownHolderAndPolicyIsNamedWithoutExtension()
        {
            BrowserExtensionVerdict shown = BrowserExtensionPolicy.Decide(Scan(ProxyExtensionPrefs), null);
            var failed = new BrowserExtensionScan.Result { Browsers = 1, ProfilesSeen = 1, ProfilesFailed = 1 };
            BrowserExtensionVerdict unreadable = BrowserExtensionPolicy.Decide(failed, null);
            BrowserExtensionVerdict policy = BrowserExtensionPolicy.Decide(
                Scan("{}"), new BrowserPolicyReport { EdgeManaged = true });

            BrowserRecheckDecision decision = BrowserRecheckPolicy.Judge(shown, unreadable);

            Assert.Equal(BrowserProxyHolder.Unknown, unreadable.Holder);
            Assert.True(decision.Keep);
            Assert.False(decision.Cleared);
            Assert.Equal(BrowserProxyHolder.Policy, policy.Holder);
            Assert.True(BrowserExtensionPolicy.IsPolicy(BrowserExtensionPolicy.Describe(policy, false)));
        }

        [Fact]
        public void FirefoxProxyHolderComesFromThePrecedenceList()
        {
            string addons = "{\"addons\":[{\"id\":\"browsec@browsec.com\",\"active\":true,\"userDisabled\":false,"
                + "\"defaultLocale\":{\"name\":\"Browsec\"},\"userPermissions\":{\"permissions\":[\"proxy\"]}},"
                + "{\"id\":\"other@x\",\"active\":true,\"userPermissions\":{\"permissions\":[\"proxy\"]}}]}";
            string settings = "{\"prefs\":{\"proxy.settings\":{\"precedenceList\":["
                + "{\"id\":\"browsec@browsec.com\",\"enabled\":true}]}}}";

            List<BrowserExtensionFinding> found = BrowserExtensionScan.ParseFirefox("abc.default", addons, settings);

            Assert.Equal(2, found.Count);
            Assert.True(found[0].HoldsProxy);
            Assert.False(found[1].HoldsProxy);
            Assert.Equal("Browsec", found[0].Name);
        }

        [Fact]
        public void RechecksHurryAfterTheUserIsSentToTheBrowserAndStayRareOtherwise()
        {
            Assert.False(BrowserRecheckPolicy.ShouldProbe(BrowserRecheckSource.Auto, 30000, 200, false));
            Assert.True(BrowserRecheckPolicy.ShouldProbe(BrowserRecheckSource.Auto, 61000, 200, false));
            Assert.True(BrowserRecheckPolicy.ShouldProbe(BrowserRecheckSource.Focus, 6000, 200, false));
            // A slow scan holds the next one off for ten times its own length.
            Assert.False(BrowserRecheckPolicy.ShouldProbe(BrowserRecheckSource.AfterOpen, 6000, 2000, true));
            Assert.True(BrowserRecheckPolicy.HurryStillOn(1000));
            Assert.False(BrowserRecheckPolicy.HurryStillOn(BrowserRecheckPolicy.HurryWindowMs));
        }

        [Fact]
        public void PaymentPageUrlPassesOnlyAsPlainHttpsWithAHostName()
        {
            Assert.True(PaymentPageOpen.IsSafeUrl("https://pay.example/pay/preview?id=p1"));
            Assert.False(PaymentPageOpen.IsSafeUrl("http://pay.example/pay"));
            Assert.False(PaymentPageOpen.IsSafeUrl("https://user:pw@pay.example/"));
            Assert.False(PaymentPageOpen.IsSafeUrl("https://203.0.113.5/pay"));
            Assert.False(PaymentPageOpen.IsSafeUrl("https://pay.example/a b"));
            Assert.False(PaymentPageOpen.IsSafeUrl("file:///C:/Windows/notepad.exe"));
            Assert.False(PaymentPageOpen.IsSafeUrl("https://pay.example/\"x"));
            Assert.False(PaymentPageOpen.IsSafeUrl(null));
        }

        [Fact]
        public void PaymentPlanReplacesAnUnusableDefaultBrowser()
        {
            const string url = "https://pay.example/pay/preview?id=p1";
            Func<string, string> onlyFirefox = slug => slug == "firefox" ? @"C:\Firefox\firefox.exe" : null;

            PaymentOpenPlan chrome = PaymentPageOpen.PlanFor(url, "chrome", slug => slug == "chrome" ? @"C:\Chrome\chrome.exe" : null);
            PaymentOpenPlan ie = PaymentPageOpen.PlanFor(url, "ie", onlyFirefox);
            PaymentOpenPlan stale = PaymentPageOpen.PlanFor(url, "chrome", slug => null);
            PaymentOpenPlan unsafeUrl = PaymentPageOpen.PlanFor("javascript:alert(1)", "chrome", onlyFirefox);

            Assert.Equal(PaymentOpenPlanKind.Attempts, chrome.Kind);
            Assert.Equal(@"C:\Chrome\chrome.exe", chrome.Attempts[0].FileName);
            Assert.True(chrome.Attempts[0].RunAsUser);
            Assert.Null(chrome.ChosenBrowser);
            Assert.Equal("firefox", ie.ChosenBrowser);
            Assert.Equal(PaymentOpenPlanKind.NoUsableBrowser, stale.Kind);
            Assert.Empty(stale.Attempts);
            Assert.Equal(PaymentOpenPlanKind.NoUrl, unsafeUrl.Kind);
        }

        [Fact]
        public void ContentLinkMayBePlainHttpButNothingElse()
        {
            Assert.Equal(2, PaymentPageOpen.AttemptsForContentLink("http://content.example/doc").Count);
            Assert.True(PaymentPageOpen.AttemptsForContentLink("https://content.example/doc")[1].UseShellExecute);
            Assert.Empty(PaymentPageOpen.AttemptsForContentLink("ftp://content.example/doc"));
        }

        [Fact]
        public void DefaultBrowserIsReadFromTheUsersHttpsChoice()
        {
            const string choice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";
            string firefox, vivaldi, none;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(choice))
                    key.SetValue("ProgId", "FirefoxURL-308046B0AF4A39CB");
                firefox = DefaultBrowser.Kind();
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(choice))
                    key.SetValue("ProgId", "VivaldiHTM");
                vivaldi = DefaultBrowser.Kind();
            }
            finally
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(choice))
                    key.DeleteValue("ProgId", false);
            }
            none = DefaultBrowser.Kind();

            Assert.Equal("firefox", firefox);
            Assert.Equal("other", vivaldi);
            Assert.Equal("none", none);
        }
    }
}
