using System;
using System.Globalization;
using System.Security;
using Microsoft.Win32;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether the browser-only proxy can be set here, whether it took, and the diagnosis when it
    /// did not.
    /// </summary>
    public static class ProxyCapability
    {
        public const string CodePrefix = "proxy_";
        private const string UserPolicyKey = @"Software\Policies\Microsoft\Internet Explorer\Control Panel";
        private const string MachinePolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\CurrentVersion\Internet Settings";

        /// <summary>
        /// PolicyLocked where a group policy fixes the proxy (per machine, or locking the user's
        /// setting); Denied where the user's settings key cannot be opened for writing.
        /// </summary>
        public static ProxyBlockReason Inspect()
        {
            try
            {
                using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(MachinePolicyKey))
                {
                    object perUser = machine == null ? null : machine.GetValue("ProxySettingsPerUser");
                    if (perUser is int && (int)perUser == 0) return ProxyBlockReason.PolicyLocked;
                }
                using (RegistryKey user = Registry.CurrentUser.OpenSubKey(UserPolicyKey))
                {
                    object locked = user == null ? null : user.GetValue("Proxy");
                    if (locked is int && (int)locked != 0) return ProxyBlockReason.PolicyLocked;
                }
                using (RegistryKey settings = Registry.CurrentUser.CreateSubKey(SystemProxy.SettingsKey))
                {
                    if (settings == null) return ProxyBlockReason.Denied;
                }
                return ProxyBlockReason.None;
            }
            catch (UnauthorizedAccessException) { return ProxyBlockReason.Denied; }
            catch (SecurityException) { return ProxyBlockReason.Denied; }
        }

        /// <summary>
        /// The hint taken before the proxy is set; it explains a refusal or a setting that does
        /// not take.
        /// </summary>
        public static ProxyBlockReason InspectBeforeApply()
        {
            return Inspect();
        }

        /// <summary>
        /// What the read-back after setting the proxy shows: Applied when our port is on,
        /// Ignored when the registry says on but WinINet's own settings say off, Reverted when it
        /// is off again, Unknown otherwise (no read-back or someone else's server).
        /// </summary>
        public static ProxyApplyResult ClassifyApplied(SystemProxyState state, int httpPort)
        {
            if (state == null) return ProxyApplyResult.Unknown;
            if (state.Enable != 0 && state.Ours && state.Port == httpPort
                && (!state.ConnectionsKnown || state.ConnectionsProxyOn)) return ProxyApplyResult.Applied;
            if (state.RegistryEnable != 0 && state.ConnectionsKnown && !state.ConnectionsProxyOn) return ProxyApplyResult.Ignored;
            if (state.Enable == 0) return ProxyApplyResult.Reverted;
            return ProxyApplyResult.Unknown;
        }

        public static string DescribeVerdict(SystemProxyState state, int httpPort)
        {
            return "want_port=" + httpPort.ToString(CultureInfo.InvariantCulture) + " "
                + (state == null ? "proxy=?" : state.Describe());
        }

        /// <summary>
        /// A setting that was undone or ignored is refused; an unreadable one only when a block
        /// was already expected.
        /// </summary>
        public static bool ShouldRefuse(ProxyApplyResult applied, ProxyBlockReason hint)
        {
            if (applied == ProxyApplyResult.Reverted || applied == ProxyApplyResult.Ignored) return true;
            return applied == ProxyApplyResult.Unknown && hint != ProxyBlockReason.None;
        }

        public static ProxyBlockReason ExplainNotApplied(ProxyBlockReason hint)
        {
            return hint != ProxyBlockReason.None ? hint : ProxyBlockReason.NotApplied;
        }

        /// <summary>
        /// The diagnosis when the proxy cannot be set. Where the tunnel works, switching to it is
        /// the fix; otherwise the fix depends on the reason. Without a reason the tunnel's own
        /// diagnosis stands.
        /// </summary>
        public static TunnelDiagnosis Describe(ProxyBlockReason reason, TunnelDiagnosis tunnel)
        {
            if (reason == ProxyBlockReason.None && tunnel != null) return tunnel;
            TunnelBlockReason tunnelReason = tunnel == null ? TunnelBlockReason.Unknown : tunnel.Reason;
            bool tunnelWorks = tunnel != null && tunnel.Available;
            string code = CodePrefix + Word(reason);
            string why;
            string action;
            TunnelFixKind fix;
            string fixLabel;
            switch (reason)
            {
                case ProxyBlockReason.PolicyLocked:
                    why = "Настройки прокси на этом компьютере закреплены политикой администратора, и Windows не даёт их менять.";
                    action = "Попросите администратора разрешить менять настройки прокси.";
                    fix = TunnelFixKind.Recheck;
                    fixLabel = "Проверить ещё раз";
                    break;
                case ProxyBlockReason.Denied:
                    why = "Windows не дала записать настройки прокси для браузеров.";
                    action = "Перезапустите Sylevik и повторите.";
                    fix = TunnelFixKind.Retry;
                    fixLabel = "Повторить";
                    break;
                case ProxyBlockReason.SnapshotFailed:
                    why = "Не удалось сохранить прежние настройки прокси, а без них их нельзя будет вернуть.";
                    action = "Освободите место на диске и повторите.";
                    fix = TunnelFixKind.Retry;
                    fixLabel = "Повторить";
                    break;
                default:
                    why = "Настройки прокси записаны, но Windows их не применила — обычно их тут же меняет другая программа.";
                    action = "Закройте программы, которые управляют прокси, и повторите.";
                    fix = TunnelFixKind.Retry;
                    fixLabel = "Повторить";
                    break;
            }
            if (tunnelWorks)
            {
                action = "Включите режим «Весь трафик» — ему прокси не нужен.";
                fix = TunnelFixKind.SwitchMode;
                fixLabel = "Весь трафик";
            }
            return new TunnelDiagnosis(tunnelReason, code, "Прокси для браузеров не включился",
                "не удалось включить прокси для браузеров", why, action, fix, fixLabel, null, true);
        }

        public static bool IsMine(TunnelDiagnosis diagnosis)
        {
            return diagnosis != null && diagnosis.Code.StartsWith(CodePrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// The reason a diagnosis of ours was made for; None for any other diagnosis.
        /// </summary>
        public static ProxyBlockReason MineReason(TunnelDiagnosis diagnosis)
        {
            if (!IsMine(diagnosis)) return ProxyBlockReason.None;
            foreach (ProxyBlockReason reason in Enum.GetValues(typeof(ProxyBlockReason)))
                if (diagnosis.Code == CodePrefix + Word(reason)) return reason;
            return ProxyBlockReason.None;
        }

        private static string Word(ProxyBlockReason reason)
        {
            return reason.ToString().ToLowerInvariant();
        }
    }
}
