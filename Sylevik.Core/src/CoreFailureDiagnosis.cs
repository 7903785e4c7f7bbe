using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The cards for a core that could not run: it crashed, was refused a port, was blocked or
    /// removed by an antivirus, or cannot be reached on the loopback address. Every card this
    /// class makes has a code starting with "core_", which is how IsMine knows it.
    /// </summary>
    public static class CoreFailureDiagnosis
    {
        const string Prefix = "core_";
        const string CodeCrashed = "core_crashed";
        const string CodePortBusy = "core_port_busy";
        const string CodeConfigRejected = "core_config_rejected";
        const string CodeNotElevated = "core_not_elevated";
        const string CodeBlocked = "core_blocked";
        const string CodeBlockedMse = "core_blocked_mse";
        const string CodeAv360 = "core_av360";
        const string CodeAv360Blocked = "core_av360_blocked";
        const string CodeMissing = "core_missing";
        const string CodeLoopbackBlocked = "core_loopback_blocked";

        const string AddExclusion = "Добавьте папку Sylevik в исключения антивируса и нажмите «Повторить».";

        public static bool IsMine(TunnelDiagnosis diagnosis)
        {
            return diagnosis != null && diagnosis.Code.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>The core was kept from starting at all (by a policy or an antivirus).</summary>
        public static bool IsStartBlocked(TunnelDiagnosis diagnosis)
        {
            return diagnosis != null && (diagnosis.Code == CodeBlocked || diagnosis.Code == CodeBlockedMse
                || diagnosis.Code == CodeAv360Blocked);
        }

        public static bool IsAv360StartBlocked(TunnelDiagnosis diagnosis)
        {
            return diagnosis != null && diagnosis.Code == CodeAv360Blocked;
        }

        /// <summary>
        /// Cards that need the user: retrying cannot bring back a removed or blocked core, a
        /// blocked loopback or missing rights. A crash, a busy port or a refused config may pass.
        /// </summary>
        public static bool StopsAutoReconnect(TunnelDiagnosis diagnosis)
        {
            if (!IsMine(diagnosis)) return false;
            return IsStartBlocked(diagnosis) || diagnosis.Code == CodeAv360 || diagnosis.Code == CodeMissing
                || diagnosis.Code == CodeLoopbackBlocked || diagnosis.Code == CodeNotElevated;
        }

        /// <summary>What the fix window's recheck shows for a core card: nothing is in the way any more.</summary>
        public static TunnelDiagnosis Cleared()
        {
            return new TunnelDiagnosis(TunnelBlockReason.None, TunnelDiagnosis.AvailableCode, "Sylevik снова может подключаться",
                "препятствий для подключения нет", "Служебная программа Sylevik запускается.",
                string.Empty, TunnelFixKind.Retry, "Готово");
        }

        /// <summary>The connection-lost card after the core exited on its own.</summary>
        public static TunnelDiagnosis Describe(CoreFailKind kind, int port, string holderName, bool restoring)
        {
            string retry = restoring ? "Sylevik восстанавливает подключение сам." : "Нажмите «Повторить».";
            switch (kind)
            {
                case CoreFailKind.PortBusy:
                    string holder = string.IsNullOrEmpty(holderName) || holderName == PortHolder.UnknownName
                        ? "другая программа" : "программа " + holderName;
                    return Make(TunnelBlockReason.Unknown, CodePortBusy, "Порт занят другой программой",
                        "локальный порт " + port.ToString(CultureInfo.InvariantCulture) + " занят",
                        "Sylevik принимает трафик на порту " + port.ToString(CultureInfo.InvariantCulture)
                            + " этого компьютера, а его уже заняла " + holder + ".",
                        "Закройте эту программу или перезагрузите компьютер. " + retry, TunnelFixKind.Retry, "Повторить", true);
                case CoreFailKind.ConfigRejected:
                    return Make(TunnelBlockReason.Unknown, CodeConfigRejected, "Настройки подключения не приняты",
                        "служебная программа не приняла настройки",
                        "Служебная программа Sylevik отказалась от настроек этого сервера.",
                        "Выберите другую локацию или напишите в поддержку. " + retry, TunnelFixKind.Retry, "Повторить", false);
                case CoreFailKind.NotElevated:
                    return Make(TunnelBlockReason.NoAdminRights, CodeNotElevated, "Нужны права администратора",
                        "не хватило прав администратора",
                        "Служебной программе Sylevik не хватило прав, чтобы начать работу.",
                        "Нажмите «Перезапустить» и разрешите запуск от имени администратора.", TunnelFixKind.Elevate, "Перезапустить", true);
                case CoreFailKind.CoreBlocked:
                    return DescribeCoreBlocked(false);
                default:
                    return Make(TunnelBlockReason.Unknown, CodeCrashed, "Подключение прервалось",
                        "служебная программа Sylevik неожиданно закрылась",
                        "Служебная программа Sylevik, которая передаёт трафик, неожиданно закрылась.",
                        retry, TunnelFixKind.Retry, "Повторить", false);
            }
        }

        public static TunnelDiagnosis DescribeAntivirus360()
        {
            return Make(TunnelBlockReason.Unknown, CodeAv360, "Антивирус 360 мешает подключению",
                "антивирус 360 Total Security останавливает Sylevik",
                "Антивирус 360 Total Security принимает служебную программу Sylevik за угрозу и закрывает её.",
                AddExclusion, TunnelFixKind.Retry, "Повторить", true);
        }

        public static TunnelDiagnosis DescribeAntivirus360Blocked()
        {
            return Make(TunnelBlockReason.Unknown, CodeAv360Blocked, "Антивирус 360 не даёт запустить Sylevik",
                "антивирус 360 Total Security блокирует запуск",
                "Антивирус 360 Total Security не даёт запустить служебную программу Sylevik.",
                AddExclusion, TunnelFixKind.Retry, "Повторить", true);
        }

        public static TunnelDiagnosis DescribeCoreBlocked(bool mse)
        {
            string who = mse ? "Защитник Microsoft" : "антивирус или политика безопасности";
            return Make(TunnelBlockReason.Unknown, mse ? CodeBlockedMse : CodeBlocked, "Запуск Sylevik заблокирован",
                who + " блокирует запуск",
                (mse ? "Защитник Microsoft" : "Антивирус или политика безопасности компьютера")
                    + " не даёт запустить служебную программу Sylevik.",
                AddExclusion, TunnelFixKind.Retry, "Повторить", true);
        }

        /// <summary>The core's file is gone, most often taken into an antivirus quarantine.</summary>
        public static TunnelDiagnosis DescribeFilesMissing(bool quarantine, bool mse)
        {
            string why = quarantine
                ? "Антивирус 360 Total Security, похоже, поместил служебную программу Sylevik в карантин."
                : (mse ? "Защитник Microsoft, похоже, удалил служебную программу Sylevik."
                       : "Служебная программа Sylevik пропала из папки программы.");
            return Make(TunnelBlockReason.MissingFiles, CodeMissing, "Не хватает файлов Sylevik",
                "нет служебной программы Sylevik", why,
                (quarantine || mse ? "Верните файл из карантина, добавьте папку Sylevik в исключения " : "")
                    + "и переустановите Sylevik.", TunnelFixKind.Download, "Скачать", true);
        }

        /// <summary>The core started, but nothing could connect to it on 127.0.0.1.</summary>
        public static TunnelDiagnosis DescribeLoopbackBlocked()
        {
            return Make(TunnelBlockReason.Unknown, CodeLoopbackBlocked, "Подключение внутри компьютера заблокировано",
                "брандмауэр или антивирус блокирует локальные подключения",
                "Служебная программа Sylevik запустилась, но подключиться к ней на этом компьютере не удалось.",
                "Разрешите Sylevik в брандмауэре или антивирусе и нажмите «Повторить».", TunnelFixKind.Retry, "Повторить", true);
        }

        /// <summary>
        /// With 360 Total Security present, an exit the tail does not explain (not a busy port, not
        /// a refused config) is taken for the antivirus closing the core.
        /// </summary>
        public static bool Av360HintApplies(CoreFailKind kind, int? exitCode, bool duringConnect, bool av360Present)
        {
            return av360Present && kind != CoreFailKind.PortBusy && kind != CoreFailKind.ConfigRejected;
        }

        /// <summary>The same for the TUN helper: an exit with no known cause while 360 is present.</summary>
        public static bool Av360HintAppliesToTun(TunnelBlockReason cause, string tail, int? exitCode, bool rebuildHeld, bool av360Present)
        {
            return av360Present && (cause == TunnelBlockReason.None || cause == TunnelBlockReason.Unknown);
        }

        public static string Av360HintLine(string reason)
        {
            return "av360_hint reason=" + (reason ?? string.Empty);
        }

        public static string Av360HintLine(string reason, int? exitCode)
        {
            return Av360HintLine(reason) + " code=" + (exitCode.HasValue
                ? exitCode.Value.ToString("X8", CultureInfo.InvariantCulture) : "unknown");
        }

        static TunnelDiagnosis Make(TunnelBlockReason reason, string code, string headline, string shortText,
            string why, string action, TunnelFixKind fix, string fixLabel, bool machineCause)
        {
            return new TunnelDiagnosis(reason, code, headline, shortText, why, action, fix, fixLabel,
                null, machineCause);
        }
    }
}
