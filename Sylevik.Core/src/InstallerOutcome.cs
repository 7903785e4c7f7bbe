/*
 * Turns the results of launching and waiting on an update installer into decisions and text:
 * whether to retry or fall back to CreateProcess, single-line log records, and Russian messages
 * for the user. Launch failures are read through Win32CodeOf, which recognizes only
 * Win32Exception. Exit results are a nullable exit code, where null means the wait timed out.
 * IsLostChance feeds ExitCause, ExitLine and ExitText, so the shutdown code is reported the same
 * way in logs and messages. The class keeps no state.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Sylevik.Core
{
    public static class InstallerOutcome
    {
        public const int WaitMs = 600000;
        public const int LaunchRetryDelayMs = 5000;

        public const int Win32AccessDenied = 5;
        public const int Win32SharingViolation = 32;

        public const int Win32Cancelled = 1223;

        /// <summary>
        /// unchecked is needed because the hex literal is larger than int.MaxValue; the cast keeps
        /// the same 32-bit pattern as a negative int, so it can be compared with an exit code.
        /// </summary>
        public const int WindowStationShuttingDown = unchecked((int)0xC000026B);

        /// <summary>
        /// Falls back at most once, since once fallbackDone is set this returns false. Only a
        /// Win32Exception qualifies, and cancellation (1223) and access denied (5) are excluded, so
        /// a null error or any other exception type also gets false.
        /// </summary>
        public static bool ShouldFallbackToCreateProcess(Exception error, bool fallbackDone)
        {
            if (fallbackDone) return false;
            int? code = Win32CodeOf(error);
            return code != null && code.Value != Win32Cancelled && code.Value != Win32AccessDenied;
        }

        public static string CreateProcessFallbackLine(Exception error)
        {
            int? code = Win32CodeOf(error);
            return "installer_launch_fallback way=createprocess code="
                   + (code != null ? code.Value.ToString(CultureInfo.InvariantCulture) : "none");
        }

        public static bool IsLostChance(int? exitCode)
        {
            return exitCode != null && exitCode.Value == WindowStationShuttingDown;
        }

        public static string ExitCause(int? exitCode)
        {
            return IsLostChance(exitCode) ? "shutdown" : string.Empty;
        }

        /// <summary>
        /// For example, exit code 0 after 1500 ms gives "installer_exit code=0 elapsed_ms=1500",
        /// and a null code with -20 ms gives "installer_exit code=timeout elapsed_ms=0". The cause
        /// suffix appears only for the shutdown code.
        /// </summary>
        public static string ExitLine(int? exitCode, int elapsedMs)
        {
            string cause = ExitCause(exitCode);
            return "installer_exit code="
                   + (exitCode != null ? exitCode.Value.ToString(CultureInfo.InvariantCulture) : "timeout")
                   + " elapsed_ms=" + Math.Max(0, elapsedMs).ToString(CultureInfo.InvariantCulture)
                   + (cause.Length > 0 ? " cause=" + cause : string.Empty);
        }

        public static bool IsFailure(int? exitCode)
        {
            return exitCode == null || exitCode.Value != 0;
        }

        public static string ExitText(int? exitCode)
        {
            return ExitText(exitCode, false);
        }

        /// <summary>
        /// The order of checks matters. The shutdown code wins over everything. In silent mode,
        /// exit 5 is reported as a file held by another program before the switch can call it
        /// cancelled; outside silent mode, 5 falls through to the cancellation text. Null is
        /// handled before the switch because exitCode.Value would throw.
        /// </summary>
        public static string ExitText(int? exitCode, bool silent)
        {
            if (IsLostChance(exitCode))
            {
                return "Обновление не установилось: Windows завершала работу. Попробуйте снова после включения компьютера.";
            }
            if (silent && exitCode != null && exitCode.Value == Win32AccessDenied)
            {
                return "Установка не завершилась — вероятно, файл занят антивирусом или другой программой. Попробуйте ещё раз.";
            }
            if (exitCode == null)
            {
                return "Установщик не завершил работу за отведённое время. Перезапустите Sylevik и попробуйте снова.";
            }
            switch (exitCode.Value)
            {
                case 2:
                case 5:
                    return "Установка обновления отменена.";
                case 1:
                case 3:
                case 4:
                    return "Установщик не смог начать или завершить установку — возможно, помешал антивирус или не хватает места на диске. Попробуйте ещё раз или переустановите Sylevik с сайта.";
                case 6:
                    return "Установщик был закрыт до завершения установки. Попробуйте ещё раз.";
                case 7:
                case 8:
                    return "Для завершения обновления нужна перезагрузка Windows.";
                default:
                    return "Установщик завершился с ошибкой (код " + exitCode.Value.ToString(CultureInfo.InvariantCulture) + "). Попробуйте ещё раз или переустановите Sylevik с сайта.";
            }
        }

        /// <summary>
        /// Retries only exit 4 or 5, and only while attemptsDone is 0 or 1, so there are at most
        /// two retries; a timeout is never retried.
        /// </summary>
        public static bool ShouldRetryExit(int? exitCode, int attemptsDone)
        {
            if (exitCode == null || attemptsDone >= 2) return false;
            return exitCode.Value == 4 || exitCode.Value == Win32AccessDenied;
        }

        public static string LaunchCode(Exception error)
        {
            if (error == null) return "launch: none";
            string detail = NetworkFailureDetail.Describe(error);
            return "launch: " + error.GetType().Name
                + (detail.Length > 0 ? " " + detail : string.Empty);
        }

        public static int? Win32CodeOf(Exception error)
        {
            var threw = error as Win32Exception;
            return threw == null ? (int?)null : threw.NativeErrorCode;
        }

        /// <summary>
        /// Allows a retry only for access denied (5) or sharing violation (32), with the same
        /// two-attempt cap as ShouldRetryExit. A null code compares unequal to both, so non-Win32
        /// errors are never retried.
        /// </summary>
        public static bool ShouldRetryLaunch(Exception error, int attemptsDone)
        {
            if (attemptsDone >= 2) return false;
            int? code = Win32CodeOf(error);
            return code == Win32AccessDenied || code == Win32SharingViolation;
        }

        public static string LaunchText(Exception error)
        {
            int? code = Win32CodeOf(error);
            if (code == Win32AccessDenied)
            {
                return "Обновление скачано, но запуск установщика заблокирован — антивирусом или политикой безопасности. Соединение отключено; включите его снова или переустановите Sylevik с сайта.";
            }
            if (code == Win32SharingViolation)
            {
                return "Обновление скачано, но файл установщика ещё проверяется антивирусом. Попробуйте через минуту.";
            }
            return "Обновление скачано, но установщик не запустился — возможно, файл заблокировал антивирус. Соединение отключено; включите его снова или переустановите Sylevik с сайта.";
        }
    }
}
