/*
 * Maps what is known about the machine to one TunnelBlockReason, and then to a TunnelDiagnosis
 * with user-facing Russian texts, a fix kind, a button label and an optional link. Evaluate always
 * finishes through Describe, which builds every diagnosis except the available one through Make. A
 * caller passes a remembered reason back into Evaluate. IsWorthRemembering, CanRemember and
 * TtlDaysFor decide which reasons may be kept, and for how many days. Update links are catalog
 * search queries built from an update number and the OS architecture. UpdateLinkForPress swaps in
 * the servicing-stack update on repeated presses.
 */
using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Whether this computer can run the full tunnel, and the words for each reason it cannot.
    /// Evaluate reads a collected environment; Describe turns a reason into the diagnosis every
    /// window shows.
    /// </summary>
    public static class TunnelCapability
    {
        /// <summary>
        /// The link of the MissingFiles, OutdatedClient and WrongBuildForThisWindows diagnoses.
        /// </summary>
        public const string DownloadLink = "https://sylevik.example/";
        /// <summary>
        /// The update numbers appear both in the texts and in the catalog search query. Within this
        /// class, ServicingStackKb reaches the user only as a link, through UpdateLinkForPress.
        /// </summary>
        public const string Sha2UpdateKb = "KB4474419";
        public const string ServicingStackKb = "KB4490628";
        public const string DllSearchUpdateKb = "KB2533623";
        /// <summary>
        /// UpdateLink appends the update number, an encoded space (%20) and then x64 or x86 to this
        /// prefix to form the search query.
        /// </summary>
        private const string CatalogSearch = "https://www.catalog.update.microsoft.com/Search.aspx?q=";

        /// <summary>
        /// A remembered reason comes first; otherwise the environment is checked for what always
        /// blocks the tunnel: missing files, missing Windows updates and missing administrator
        /// rights. Without an environment nothing is known to block it.
        /// </summary>
        public static TunnelDiagnosis Evaluate(EnvironmentReport env, TunnelBlockReason remembered)
        {
            // Read before the remembered check, so a remembered reason is still described with the
            // current machine's architecture and Windows version. A null env leaves both null, and
            // Describe then falls back to generic wording and x86 links.
            string arch = env == null ? null : env.OsArch;
            string header = env == null ? null : env.OsHeader;
            // A remembered reason wins over everything the environment now shows, even elevation
            // and a complete collection. For example, a stored NoSha2Update is returned even if
            // env now reports the update present.
            if (remembered != TunnelBlockReason.None) return Describe(remembered, arch, header);
            // With neither a remembered reason nor an environment, the result is the available
            // diagnosis, not a block.
            if (env == null) return Describe(TunnelBlockReason.None);
            // Files and updates are read only by a complete collection; the quick one knows the
            // elevation alone.
            if (env.Complete)
            {
                // The checks run in a fixed order and the first hit wins: files, then SHA-2
                // support, then the DLL search update, then elevation. A machine that lacks files
                // and also lacks admin rights gets MissingFiles. A null Tun or Wintun entry does
                // not block; only an entry reporting Exists false does.
                if ((env.Tun != null && !env.Tun.Exists) || (env.Wintun != null && !env.Wintun.Exists))
                    return Describe(TunnelBlockReason.MissingFiles, arch, header);
                // Only the Missing value of Sha2Support blocks; any other value lets this check
                // pass.
                if (env.Sha2 == Sha2Support.Missing) return Describe(TunnelBlockReason.NoSha2Update, arch, header);
                // Only a reported false blocks; any other value of DllSearchFlags passes.
                if (env.DllSearchFlags == false) return Describe(TunnelBlockReason.NoDllSearchUpdate, arch, header);
            }
            // Runs for quick and complete collections alike, so a quick collection can yield only
            // NoAdminRights or None.
            if (!env.Elevated) return Describe(TunnelBlockReason.NoAdminRights, arch, header);
            return Describe(TunnelBlockReason.None, arch, header);
        }

        /// <summary>
        /// With no environment, the texts say "this version of Windows" in Russian and any update
        /// link is for x86.
        /// </summary>
        public static TunnelDiagnosis Describe(TunnelBlockReason reason)
        {
            return Describe(reason, null, null);
        }

        /// <summary>
        /// The diagnosis for a reason. The OS architecture picks the update file where one is
        /// linked; the OS header is named where the reason depends on the Windows version.
        /// </summary>
        public static TunnelDiagnosis Describe(TunnelBlockReason reason, string osArch, string osHeader)
        {
            // A header such as "7 SP1" gives "Windows 7 SP1"; a null or empty header gives the
            // generic Russian phrase for this version of Windows. Every reason that mentions the
            // version uses the same words.
            string windows = string.IsNullOrEmpty(osHeader) ? "этой версии Windows" : "Windows " + osHeader;
            switch (reason)
            {
                case TunnelBlockReason.None:
                    // Built with the eight-argument constructor rather than Make. So the code is
                    // TunnelDiagnosis.AvailableCode rather than a tunnel_ code, no link or
                    // machine-cause flag is passed, and the action text is empty.
                    return new TunnelDiagnosis(reason, TunnelDiagnosis.AvailableCode, "Весь трафик через VPN доступен",
                        "режим «Весь трафик» доступен", "На этом компьютере ничто не мешает режиму «Весь трафик».",
                        string.Empty, TunnelFixKind.Retry, "Готово");
                case TunnelBlockReason.NoAdminRights:
                    // Make's last argument marks a cause on the machine. It is true here and for
                    // most reasons, and false only for OutdatedClient, OtherVpnActive and the
                    // unknown default.
                    return Make(reason, "admin", "Нужны права администратора",
                        "нет прав администратора",
                        "Чтобы направить весь трафик в VPN, Sylevik создаёт сетевой адаптер, а для этого нужны права администратора.",
                        "Нажмите «Перезапустить» и разрешите запуск от имени администратора.",
                        TunnelFixKind.Elevate, "Перезапустить", null, true);
                case TunnelBlockReason.MissingFiles:
                    return Make(reason, "files", "Не хватает файлов Sylevik",
                        "рядом с приложением не хватает файлов",
                        "Части программы, которые создают сетевой адаптер, удалены или заблокированы антивирусом.",
                        "Скачайте Sylevik и установите поверх — входить заново не нужно.",
                        TunnelFixKind.Download, "Скачать Sylevik", DownloadLink, true);
                case TunnelBlockReason.OutdatedClient:
                    return Make(reason, "outdated", "Нужна новая версия Sylevik",
                        "эта версия Sylevik устарела",
                        "Режим «Весь трафик» работает только в новой версии программы.",
                        "Скачайте Sylevik и установите поверх — входить заново не нужно.",
                        TunnelFixKind.Download, "Скачать Sylevik", DownloadLink, false);
                // The link matches the architecture passed in. UpdateLinkForPress can replace it
                // with the servicing-stack link on the second and later presses.
                case TunnelBlockReason.NoSha2Update:
                    return Make(reason, "sha2", "Нужно обновление Windows",
                        "в Windows нет обновления " + Sha2UpdateKb,
                        "Драйвер сетевого адаптера подписан SHA-2, а " + windows + " без обновления " + Sha2UpdateKb + " не может проверить такую подпись.",
                        "Скачайте и установите обновление " + Sha2UpdateKb + ". Перезагрузите компьютер. Нажмите «Проверить ещё раз».",
                        TunnelFixKind.WindowsUpdate, "Скачать обновление", UpdateLink(Sha2UpdateKb, osArch), true);
                // Same fix kind and button as the SHA-2 case, but UpdateLinkForPress never swaps
                // this link.
                case TunnelBlockReason.NoDllSearchUpdate:
                    return Make(reason, "dll", "Нужно обновление Windows",
                        "в Windows нет обновления " + DllSearchUpdateKb,
                        "Без обновления " + DllSearchUpdateKb + " " + windows + " не даёт безопасно загрузить драйвер сетевого адаптера.",
                        "Скачайте и установите обновление " + DllSearchUpdateKb + ". Перезагрузите компьютер. Нажмите «Проверить ещё раз».",
                        TunnelFixKind.WindowsUpdate, "Скачать обновление", UpdateLink(DllSearchUpdateKb, osArch), true);
                case TunnelBlockReason.DriverInstallFailed:
                    return Make(reason, "driver", "Windows не установила драйвер",
                        "не установлен драйвер сетевого адаптера",
                        "Windows отказалась установить драйвер сетевого адаптера. Так бывает после неоконченного обновления Windows.",
                        "Перезагрузите компьютер. Нажмите «Проверить ещё раз».",
                        TunnelFixKind.Reboot, "Проверить ещё раз", null, true);
                case TunnelBlockReason.AdapterBusy:
                    return Make(reason, "adapter_busy", "Сетевой адаптер занят",
                        "сетевой адаптер занят другой программой",
                        "Адаптер, который нужен Sylevik, ещё держит предыдущий запуск или другая программа.",
                        "Перезагрузите компьютер. Нажмите «Проверить ещё раз».",
                        TunnelFixKind.Reboot, "Проверить ещё раз", null, true);
                case TunnelBlockReason.RoutesFailed:
                    return Make(reason, "routes", "Windows не приняла маршруты",
                        "не удалось настроить маршруты",
                        "Windows не дала направить трафик в сетевой адаптер Sylevik.",
                        "Нажмите «Повторить». Если не поможет — перезагрузите компьютер.",
                        TunnelFixKind.Retry, "Повторить", null, true);
                case TunnelBlockReason.OtherVpnActive:
                    return Make(reason, "other_vpn", "Работает другой VPN",
                        "включён другой VPN",
                        "Другая VPN-программа уже направляет весь трафик через себя, и два таких туннеля мешают друг другу.",
                        "Выключите другой VPN. Нажмите «Повторить».",
                        TunnelFixKind.Retry, "Повторить", null, false);
                // The fix kind is MainBuild rather than Download, though both share the download
                // link and the same click hint in ModeLineClickHint.
                case TunnelBlockReason.WrongBuildForThisWindows:
                    return Make(reason, "wrong_build", "Эта сборка не для вашей Windows",
                        "сборка Sylevik не подходит для " + windows,
                        "Для " + windows + " нужна другая сборка Sylevik.",
                        "Скачайте Sylevik для своей Windows и установите поверх.",
                        TunnelFixKind.MainBuild, "Скачать Sylevik", DownloadLink, true);
                case TunnelBlockReason.AdapterTimeout:
                    return Make(reason, "adapter_timeout", "Сетевой адаптер не появился",
                        "сетевой адаптер не появился вовремя",
                        "Windows создавала сетевой адаптер дольше минуты. При первом запуске так бывает.",
                        "Нажмите «Повторить».",
                        TunnelFixKind.Retry, "Повторить", null, true);
                // No link: the fix is switching to the browser-only mode, and ModeLineClickHint
                // gives SwitchMode the default hint.
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return Make(reason, "unavailable", "Режим недоступен в этой Windows",
                        "режим «Весь трафик» недоступен в " + windows,
                        "В " + windows + " сетевой адаптер Sylevik не работает.",
                        "Пользуйтесь режимом «Только браузер».",
                        TunnelFixKind.SwitchMode, "Только браузер", null, true);
                case TunnelBlockReason.DriverPromptDeclined:
                    return Make(reason, "prompt_declined", "Windows не получила разрешения",
                        "установка драйвера не разрешена",
                        "Windows спрашивала разрешение установить драйвер сетевого адаптера, и ответ был «Нет».",
                        "Нажмите «Повторить» и в окне Windows ответьте «Да».",
                        TunnelFixKind.Retry, "Повторить", null, true);
                case TunnelBlockReason.PreviousRestoreFailed:
                    return Make(reason, "restore_failed", "Сеть не восстановлена",
                        "прошлые сетевые настройки не восстановлены",
                        "После прошлого сеанса Windows не вернула все сетевые настройки, и новый туннель мог бы оставить компьютер без сети.",
                        "Нажмите «Восстановить сеть». Если не поможет — перезагрузите компьютер.",
                        TunnelFixKind.Repair, "Восстановить сеть", null, true);
                // Covers TunnelBlockReason.Unknown and any value not listed above. It always
                // reports Unknown as the reason, so the caller cannot read back which value came
                // in.
                default:
                    return Make(TunnelBlockReason.Unknown, "unknown", "Не удалось включить весь трафик",
                        "не удалось включить этот режим",
                        "Сетевой адаптер Sylevik не заработал по неизвестной причине.",
                        "Нажмите «Повторить». Если не поможет — напишите в поддержку.",
                        TunnelFixKind.Retry, "Повторить", null, false);
            }
        }

        /// <summary>
        /// Reasons that are facts of the machine and hold until it changes. Others come from one
        /// attempt and must not lock the mode.
        /// </summary>
        public static bool IsWorthRemembering(TunnelBlockReason reason)
        {
            // True for exactly the five reasons that TtlDaysFor gives 7 or 30 days. NoAdminRights
            // and MissingFiles are not remembered even though Evaluate finds them, so they are
            // checked afresh each time.
            switch (reason)
            {
                case TunnelBlockReason.DriverInstallFailed:
                case TunnelBlockReason.NoSha2Update:
                case TunnelBlockReason.NoDllSearchUpdate:
                case TunnelBlockReason.WrongBuildForThisWindows:
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only a complete snapshot can stamp a remembered reason.
        /// </summary>
        public static bool CanRemember(TunnelBlockReason reason, EnvironmentReport env)
        {
            // A reason seen with a quick collection is never stamped, nor one seen with no
            // environment, even when IsWorthRemembering accepts it.
            return env != null && env.Complete && IsWorthRemembering(reason);
        }

        /// <summary>
        /// How long a remembered reason holds. A failed driver install may pass after a Windows
        /// update, so it is checked again after a week; version facts hold for a month.
        /// </summary>
        public static int TtlDaysFor(TunnelBlockReason reason)
        {
            // The 1-day default applies to every reason IsWorthRemembering rejects; the five
            // reasons it accepts are all listed here.
            switch (reason)
            {
                case TunnelBlockReason.DriverInstallFailed: return 7;
                case TunnelBlockReason.NoSha2Update:
                case TunnelBlockReason.NoDllSearchUpdate:
                case TunnelBlockReason.WrongBuildForThisWindows:
                case TunnelBlockReason.TunnelUnavailableOnThisWindows:
                    return 30;
                default: return 1;
            }
        }

        /// <summary>
        /// The hint under the mode line for a fix kind.
        /// </summary>
        public static string ModeLineClickHint(TunnelFixKind fix)
        {
            // Retry, SwitchMode and Repair, like any kind not listed, get the generic "learn the
            // details" hint. Download and MainBuild share one hint, as do WindowsUpdate and
            // WindowsUpdatePanel.
            switch (fix)
            {
                case TunnelFixKind.Elevate: return "Нажмите, чтобы перезапустить с правами администратора.";
                case TunnelFixKind.Download:
                case TunnelFixKind.MainBuild: return "Нажмите, чтобы скачать Sylevik.";
                case TunnelFixKind.WindowsUpdate:
                case TunnelFixKind.WindowsUpdatePanel: return "Нажмите, чтобы узнать, какое обновление Windows нужно.";
                case TunnelFixKind.Reboot: return "Нажмите, чтобы узнать, что делать.";
                case TunnelFixKind.OpenExtensions: return "Нажмите, чтобы открыть расширения браузера.";
                default: return "Нажмите, чтобы узнать подробности.";
            }
        }

        /// <summary>
        /// The first press opens the update itself; later presses open its servicing stack
        /// prerequisite, which must be installed first where the update refuses.
        /// </summary>
        public static string UpdateLinkForPress(TunnelDiagnosis diagnosis, int press, string osArch)
        {
            // A null diagnosis yields an empty string, never null.
            if (diagnosis == null) return string.Empty;
            // Presses of 1 or less count as the first. For NoSha2Update, press 1 returns the
            // diagnosis' own SHA-2 link, and press 2 or 3 returns the servicing-stack link. For
            // NoDllSearchUpdate or any other reason, every press returns diagnosis.Link, which is
            // null where Describe gave no link.
            if (press <= 1 || diagnosis.Reason != TunnelBlockReason.NoSha2Update) return diagnosis.Link;
            // Built from the osArch passed to this method, not from the architecture the diagnosis
            // was described with.
            return UpdateLink(ServicingStackKb, osArch);
        }

        private static string UpdateLink(string kb, string osArch)
        {
            // Any architecture text containing "64" gives x64, e.g. "AMD64" or "ARM64"; null,
            // empty or anything else gives x86. So UpdateLink(Sha2UpdateKb, "AMD64") ends with the
            // update number followed by %20x64.
            string arch = osArch != null && osArch.IndexOf("64", StringComparison.Ordinal) >= 0 ? "x64" : "x86";
            return CatalogSearch + kb + "%20" + arch;
        }

        private static TunnelDiagnosis Make(TunnelBlockReason reason, string code, string headline, string shortText,
            string why, string action, TunnelFixKind fix, string fixLabel, string link, bool machineCause)
        {
            // Every diagnosis built here gets the prefix: code "sha2" becomes "tunnel_sha2".
            return new TunnelDiagnosis(reason, "tunnel_" + code, headline, shortText, why, action, fix, fixLabel,
                link, machineCause);
        }
    }
}
