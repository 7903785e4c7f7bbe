/*
 * Reads browser proxy policies from the registry and turns them, together with the tunnel state,
 * into a diagnosis for browsers that bypass the proxy. Read checks each browser's policy key,
 * first in the machine hive and then in the user hive, and fills a BrowserPolicyReport. Describe
 * takes that report, the tunnel diagnosis and whether the browser uses the proxy now, and picks
 * one of three outcomes. Every diagnosis it builds has a code that starts with CodePrefix, and
 * IsMine relies on that prefix to tell these diagnoses apart from others.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// Browsers whose proxy an administrator's policy fixes, and the diagnosis when browsers go
    /// past the browser-only proxy.
    /// </summary>
    public static class BrowserProxyPolicy
    {
        /// <summary>
        /// Every code that Describe returns begins with this string, and IsMine matches on it, so
        /// changing it renames all three codes at once.
        /// </summary>
        public const string CodePrefix = "browser_policy_";

        public static string NoticeTip
        {
            get
            {
                return "Браузер не пользуется системным прокси, поэтому его сайты открываются мимо VPN. "
                    + "Нажмите, чтобы узнать, как это исправить.";
            }
        }

        /// <summary>
        /// Reads the browsers' policy keys for the machine and the user; a policy that names a
        /// proxy mode, server or settings fixes the browser's proxy.
        /// </summary>
        public static BrowserPolicyReport Read()
        {
            // The three checks are independent, so several browsers can be reported as managed at
            // the same time.
            return new BrowserPolicyReport
            {
                ChromeManaged = HasProxyPolicy(@"SOFTWARE\Policies\Google\Chrome"),
                EdgeManaged = HasProxyPolicy(@"SOFTWARE\Policies\Microsoft\Edge"),
                FirefoxManaged = HasFirefoxProxyPolicy(),
            };
        }

        /// <summary>
        /// Why the browsers go past the proxy. A policy-managed browser is named; without one,
        /// a browser that never used our proxy has its own proxy setting. Where the full tunnel
        /// works it is the fix, since it needs no browser setting.
        /// </summary>
        public static TunnelDiagnosis Describe(BrowserPolicyReport policy, TunnelDiagnosis tunnel, bool usesProxyNow)
        {
            // A null tunnel counts as not working and its reason as Unknown, so Describe still
            // works without tunnel data. In every outcome the tunnel's reason is passed on
            // unchanged.
            bool tunnelWorks = tunnel != null && tunnel.Available;
            TunnelBlockReason reason = tunnel == null ? TunnelBlockReason.Unknown : tunnel.Reason;
            string switchAction = "Включите режим «Весь трафик» — он ведёт через VPN все программы, и браузер тоже.";
            // The policy case is tested before usesProxyNow, so a managed browser is reported even
            // when it currently uses the proxy.
            if (policy != null && policy.Any)
            {
                string names = ManagedNames(policy);
                return new TunnelDiagnosis(reason, CodePrefix + "managed", "Сайты в браузере идут мимо Sylevik",
                    "прокси в " + names + " задан политикой",
                    "Администратор этого компьютера задал " + names + " собственный прокси, и браузер не слушает системный.",
                    tunnelWorks ? switchAction : "Попросите администратора снять политику прокси для браузера.",
                    tunnelWorks ? TunnelFixKind.SwitchMode : TunnelFixKind.Recheck,
                    tunnelWorks ? "Весь трафик" : "Проверить ещё раз", null, true);
            }
            if (usesProxyNow)
            {
                return new TunnelDiagnosis(reason, CodePrefix + "ok", "Браузер идёт через Sylevik",
                    "браузер пользуется прокси Sylevik",
                    "Браузер уже открывает сайты через Sylevik.", string.Empty, TunnelFixKind.Recheck, "Готово",
                    null, false, null, "Браузер открывает сайты через Sylevik.");
            }
            return new TunnelDiagnosis(reason, CodePrefix + "own_proxy", "Сайты в браузере идут мимо Sylevik",
                "браузер не пользуется системным прокси",
                "В настройках браузера задан собственный прокси или режим «без прокси», поэтому он не видит Sylevik.",
                tunnelWorks ? switchAction
                    : "Откройте настройки прокси браузера и выберите «Использовать системные настройки».",
                tunnelWorks ? TunnelFixKind.SwitchMode : TunnelFixKind.Recheck,
                tunnelWorks ? "Весь трафик" : "Проверить ещё раз", null, false);
        }

        public static bool IsMine(TunnelDiagnosis diagnosis)
        {
            return diagnosis != null && diagnosis.Code.StartsWith(CodePrefix, StringComparison.Ordinal);
        }

        private static string ManagedNames(BrowserPolicyReport policy)
        {
            // Names are added in a fixed order and joined with a comma and a space. Describe calls
            // this only when policy.Any is true.
            var names = new List<string>();
            if (policy.ChromeManaged) names.Add("Google Chrome");
            if (policy.EdgeManaged) names.Add("Microsoft Edge");
            if (policy.FirefoxManaged) names.Add("Firefox");
            return string.Join(", ", names);
        }

        private static bool HasProxyPolicy(string path)
        {
            // The machine hive is read before the user hive, and the first hit returns true. A
            // missing key, or a hive that refuses access, is skipped, so an unreadable policy
            // counts as no policy.
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(path))
                    {
                        if (key == null) continue;
                        // Any one of these values is enough, whatever its type or content.
                        // GetValue returns null only when the value is absent.
                        foreach (string name in new[] { "ProxyMode", "ProxyServer", "ProxySettings", "ProxyPacUrl" })
                            if (key.GetValue(name) != null) return true;
                    }
                }
                catch (System.Security.SecurityException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }

        private static bool HasFirefoxProxyPolicy()
        {
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    // Here the proxy policy is its own subkey, and any value in it counts. A
                    // subkey that holds only nested keys and no values does not count.
                    using (RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Policies\Mozilla\Firefox\Proxy"))
                        if (key != null && key.ValueCount > 0) return true;
                }
                catch (System.Security.SecurityException) { }
                catch (UnauthorizedAccessException) { }
            }
            return false;
        }
    }
}
