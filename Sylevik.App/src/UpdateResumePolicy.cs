/*
 * Decides whether to reconnect after a restart caused by an update. A resume mark is honoured only
 * if it is at most 30 minutes old; ShouldMark picks the state to record, and MarkWire gives its
 * text form. Two log readers rebuild the previous run when the caller checks the log. One looks
 * for a logon auto-connect and the other for a manual press that an install of the current version
 * cut off before any outcome. Both parse lines into a UTC stamp and body, find the last two
 * app_start lines, and check the windows declared here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sylevik.Core;

namespace Sylevik.App
{
    // Возобновление подключения после установки обновления: по метке и по журналу
    // прошлого запуска.
    internal static class UpdateResumePolicy
    {
        /// <summary>
        /// Threshold used by SessionMarksConnecting: if the previous run was at this version or
        /// later, the manual-press log scan is skipped.
        /// </summary>
        public const string FirstVersionMarkingConnecting = "1.4.128";
        private const string ConnectAttemptPrefix = "connect_attempt ";

        public static readonly TimeSpan Window = TimeSpan.FromMinutes(30);
        /// <summary>
        /// Also used in milliseconds by StartupAutoconnectStillPending, where it is 600000.
        /// </summary>
        public static readonly TimeSpan UpdateAfterLogonWindow = TimeSpan.FromSeconds(600);
        public static readonly TimeSpan OurStartAfterUpdateWindow = TimeSpan.FromMinutes(30);
        public static readonly TimeSpan ManualPressBeforeUpdateWindow = TimeSpan.FromSeconds(180);
        public static readonly TimeSpan OurStartAfterInterruptedPressWindow = TimeSpan.FromMinutes(5);

        /// <summary>
        /// MinValue means no mark. Both bounds are inclusive, and a future-dated mark (negative
        /// age) is rejected. Example: a mark exactly 30 minutes old resumes; one 30 minutes and 1
        /// second old does not.
        /// </summary>
        public static bool ShouldResume(DateTime markUtc, DateTime nowUtc)
        {
            if (markUtc == DateTime.MinValue)
            {
                return false;
            }
            TimeSpan age = nowUtc - markUtc;
            return age >= TimeSpan.Zero && age <= Window;
        }

        /// <summary>
        /// Overload with repairByHand false.
        /// </summary>
        public static ResumeMarkState ShouldMark(bool connected, bool connecting, bool reconnectSeriesActive, bool startupAutoconnectPending)
        {
            return ShouldMark(connected, connecting, reconnectSeriesActive, startupAutoconnectPending, false);
        }

        /// <summary>
        /// The first true flag wins in this order: connected, connecting, reconnect series, pending
        /// startup auto-connect, hand repair. Example: connecting and reconnectSeriesActive both
        /// true gives Connecting.
        /// </summary>
        public static ResumeMarkState ShouldMark(bool connected, bool connecting, bool reconnectSeriesActive, bool startupAutoconnectPending, bool repairByHand)
        {
            if (connected)
            {
                return ResumeMarkState.Connected;
            }
            if (connecting)
            {
                return ResumeMarkState.Connecting;
            }
            if (reconnectSeriesActive)
            {
                return ResumeMarkState.Reconnect;
            }
            if (startupAutoconnectPending)
            {
                return ResumeMarkState.StartupAutoconnect;
            }
            if (repairByHand)
            {
                return ResumeMarkState.Repair;
            }
            return ResumeMarkState.None;
        }

        /// <summary>
        /// None and any undefined value give "none".
        /// </summary>
        public static string MarkWire(ResumeMarkState state)
        {
            switch (state)
            {
                case ResumeMarkState.Connected: return "connected";
                case ResumeMarkState.Connecting: return "connecting";
                case ResumeMarkState.Reconnect: return "reconnect";
                case ResumeMarkState.StartupAutoconnect: return "startup_autoconnect";
                case ResumeMarkState.Repair: return "repair";
                default: return "none";
            }
        }

        /// <summary>
        /// True only if the startup auto-connect started and between 0 and 600000 ms have elapsed;
        /// a negative elapsed value is rejected.
        /// </summary>
        public static bool StartupAutoconnectStillPending(bool started, int elapsedMs)
        {
            return started && elapsedMs >= 0
                && elapsedMs <= (int)UpdateAfterLogonWindow.TotalMilliseconds;
        }

        /// <summary>
        /// Refuses when this flow did not set the mark, when InstallerOutcome treats the exit code
        /// as a lost chance, or when there is no exit code and the installer is still running. Exit
        /// code 1 with a live setup mutex also refuses. A null probe counts as false. In every
        /// other case the caller should resume.
        /// </summary>
        public static bool ShouldResumeAfterInstallFailure(bool markSetByThisFlow, int? exitCode, Func<bool> setupMutexAlive, Func<bool> installerRunning)
        {
            if (!markSetByThisFlow)
            {
                return false;
            }
            if (InstallerOutcome.IsLostChance(exitCode))
            {
                return false;
            }
            // Установщик ещё держит свой мьютекс — он сам поднимет программу.
            if (exitCode.HasValue && exitCode.Value == 1 && setupMutexAlive != null && setupMutexAlive())
            {
                return false;
            }
            if (!exitCode.HasValue && installerRunning != null && installerRunning())
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only for launches by the installer or the update guard, with no resume already pending,
        /// auto-connect on, no URI command, and disconnected.
        /// </summary>
        public static bool ShouldCheckInterruptedLogon(bool resumeAfterUpdate, LaunchByKind launchBy, bool autoConnectEnabled, bool hasUriCommand, bool disconnected)
        {
            return !resumeAfterUpdate && disconnected && !hasUriCommand && autoConnectEnabled
                && (launchBy == LaunchByKind.Installer || launchBy == LaunchByKind.UpdateGuard);
        }

        /// <summary>
        /// Overload that discards the elapsed seconds.
        /// </summary>
        public static bool InterruptedLogonFromLog(IList<string> lines, string currentVersion, DateTime nowUtc)
        {
            int prevStartSeconds;
            return InterruptedLogonFromLog(lines, currentVersion, nowUtc, out prevStartSeconds);
        }

        // Прошлый запуск открыла Windows при входе, автоподключение началось, но до
        // итога его прервала установка этой же версии, после которой запустились мы.
        public static bool InterruptedLogonFromLog(IList<string> lines, string currentVersion, DateTime nowUtc, out int prevStartSeconds)
        {
            prevStartSeconds = 0;
            if (lines == null || string.IsNullOrEmpty(currentVersion))
            {
                return false;
            }
            // Lines without a parseable stamp are dropped, so every index below refers to parsed
            // entries only.
            List<DateTime> stamps = new List<DateTime>(lines.Count);
            List<string> bodies = new List<string>(lines.Count);
            foreach (string line in lines)
            {
                DateTime stamp;
                string body;
                if (TrySplitLogLine(line, out stamp, out body))
                {
                    stamps.Add(stamp);
                    bodies.Add(body);
                }
            }

            // After this scan, lastStart is the final app_start (this run) and prevStart is the
            // one before it; both must exist.
            int lastStart = -1;
            int prevStart = -1;
            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i].StartsWith("app_start ", StringComparison.Ordinal))
                {
                    prevStart = lastStart;
                    lastStart = i;
                }
            }
            if (prevStart < 0 || lastStart < 0)
            {
                return false;
            }

            DateTime ourStart = stamps[lastStart];
            // A start stamped more than 5 minutes after nowUtc is not trusted.
            if (ourStart > nowUtc + TimeSpan.FromMinutes(5))
            {
                return false;
            }
            if (bodies[prevStart].IndexOf("запуск: Windows при входе", StringComparison.Ordinal) < 0)
            {
                return false;
            }
            DateTime prevStartAt = stamps[prevStart];

            // Only the first exact auto-connect line after the previous start counts.
            int autoconnectAt = -1;
            for (int i = prevStart + 1; i < lastStart; i++)
            {
                if (string.Equals(bodies[i], "autoconnect on start: программу открыла Windows при входе в систему", StringComparison.Ordinal))
                {
                    autoconnectAt = i;
                    break;
                }
            }
            if (autoconnectAt < 0)
            {
                return false;
            }
            // A disconnect, success or skip between that auto-connect and our start shows the
            // attempt reached an outcome.
            for (int i = autoconnectAt + 1; i < lastStart; i++)
            {
                string body = bodies[i];
                if (string.Equals(body, "disconnect", StringComparison.Ordinal)
                    || body.StartsWith("connect_success ", StringComparison.Ordinal)
                    || body.StartsWith("autoconnect skipped", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            // The setup line must name exactly currentVersion; the first one after the previous
            // start is used.
            string setupLine = "update setup launched: " + currentVersion;
            int setupAt = -1;
            for (int i = prevStart + 1; i < lastStart; i++)
            {
                if (string.Equals(bodies[i], setupLine, StringComparison.Ordinal))
                {
                    setupAt = i;
                    break;
                }
            }
            if (setupAt < 0)
            {
                return false;
            }

            // Setup must fall within 600 seconds after the previous start, and our start within 30
            // minutes after setup. Example: previous start at 0 s, setup at 540 s and our start at
            // 720 s passes; setup at 601 s fails.
            DateTime setupTime = stamps[setupAt];
            if (setupTime < prevStartAt || setupTime - prevStartAt > UpdateAfterLogonWindow)
            {
                return false;
            }
            if (ourStart < setupTime || ourStart - setupTime > OurStartAfterUpdateWindow)
            {
                return false;
            }
            TimeSpan since = nowUtc - prevStartAt;
            // Seconds since the previous start, clamped to int range, and 0 when not positive.
            prevStartSeconds = since > TimeSpan.Zero ? (int)Math.Min(int.MaxValue, since.TotalSeconds) : 0;
            return true;
        }

        /// <summary>
        /// Same gate as ShouldCheckInterruptedLogon, except that autoConnectEnabled is not
        /// consulted.
        /// </summary>
        public static bool ShouldCheckInterruptedManualConnect(bool resumeAfterUpdate, LaunchByKind launchBy, bool hasUriCommand, bool disconnected)
        {
            return !resumeAfterUpdate && disconnected && !hasUriCommand
                && (launchBy == LaunchByKind.Installer || launchBy == LaunchByKind.UpdateGuard);
        }

        // Ручное нажатие «подключиться» в прошлом запуске, оборванное установкой этой версии
        // раньше, чем попытка дошла до итога.
        public static bool InterruptedManualConnectFromLog(IList<string> lines, string currentVersion, DateTime nowUtc, out int pressSeconds)
        {
            pressSeconds = 0;
            if (lines == null || string.IsNullOrEmpty(currentVersion))
            {
                return false;
            }
            List<DateTime> stamps = new List<DateTime>(lines.Count);
            List<string> bodies = new List<string>(lines.Count);
            foreach (string line in lines)
            {
                DateTime stamp;
                string body;
                if (TrySplitLogLine(line, out stamp, out body))
                {
                    stamps.Add(stamp);
                    bodies.Add(body);
                }
            }

            int lastStart = -1;
            int prevStart = -1;
            for (int i = 0; i < bodies.Count; i++)
            {
                if (bodies[i].StartsWith("app_start ", StringComparison.Ordinal))
                {
                    prevStart = lastStart;
                    lastStart = i;
                }
            }
            // Only the last start is required here; with no earlier app_start, prevStart stays -1
            // and the search floor below becomes index 0.
            if (lastStart < 0)
            {
                return false;
            }

            DateTime ourStart = stamps[lastStart];
            if (ourStart > nowUtc + TimeSpan.FromMinutes(5))
            {
                return false;
            }
            // Такие версии сами ставят метку подключения — журнал здесь не нужен.
            if (prevStart >= 0 && SessionMarksConnecting(bodies[prevStart]))
            {
                return false;
            }

            int floor = prevStart + 1;
            string setupLine = "update setup launched: " + currentVersion;
            int setupAt = -1;
            // Searches backwards so the setup line nearest our start is used.
            for (int i = lastStart - 1; i >= floor; i--)
            {
                if (string.Equals(bodies[i], setupLine, StringComparison.Ordinal))
                {
                    setupAt = i;
                    break;
                }
            }
            if (setupAt < 0)
            {
                return false;
            }

            int attemptAt = -1;
            // The nearest connect attempt before setup must carry source=manual. AttemptSource
            // gives null when there is no source, which fails the check.
            for (int i = setupAt - 1; i >= floor; i--)
            {
                if (bodies[i].StartsWith(ConnectAttemptPrefix, StringComparison.Ordinal))
                {
                    attemptAt = i;
                    break;
                }
            }
            if (attemptAt < 0 || !string.Equals(AttemptSource(bodies[attemptAt]), "manual", StringComparison.Ordinal))
            {
                return false;
            }

            // A "tun_stop reason=update" line, if present, ends the attempt; otherwise the setup
            // line does.
            int stopAt = setupAt;
            for (int i = attemptAt + 1; i < setupAt; i++)
            {
                if (bodies[i].StartsWith("tun_stop reason=update", StringComparison.Ordinal))
                {
                    stopAt = i;
                    break;
                }
            }

            DateTime pressedAt = stamps[attemptAt];
            DateTime stoppedAt = stamps[stopAt];
            // The stop must come no later than 180 seconds after the press. Example: press at 0 s
            // and setup at 150 s with no tun_stop passes; setup at 181 s fails.
            if (stoppedAt < pressedAt || stoppedAt - pressedAt > ManualPressBeforeUpdateWindow)
            {
                return false;
            }
            // Any outcome line between the press and the stop shows the attempt finished on its
            // own.
            for (int i = attemptAt + 1; i < stopAt; i++)
            {
                if (EndsAttempt(bodies[i]))
                {
                    return false;
                }
            }

            DateTime setupTime = stamps[setupAt];
            // Our start must follow setup within 5 minutes; the 30-minute window applies only to
            // the logon case.
            if (ourStart < setupTime || ourStart - setupTime > OurStartAfterInterruptedPressWindow)
            {
                return false;
            }
            TimeSpan since = nowUtc - pressedAt;
            pressSeconds = since > TimeSpan.Zero ? (int)Math.Min(int.MaxValue, since.TotalSeconds) : 0;
            return true;
        }

        /// <summary>
        /// Returns the text after the first " source=" up to the next space or the end. Example:
        /// "connect_attempt id=7 source=manual node=x" gives "manual"; a body without the marker
        /// gives null.
        /// </summary>
        private static string AttemptSource(string body)
        {
            const string marker = " source=";
            int at = body.IndexOf(marker, StringComparison.Ordinal);
            if (at < 0)
            {
                return null;
            }
            int start = at + marker.Length;
            int end = body.IndexOf(' ', start);
            return end >= 0 ? body.Substring(start, end - start) : body.Substring(start);
        }

        // Строка журнала, которой попытка подключения закончилась — успехом или отказом.
        internal static bool EndsAttempt(string body)
        {
            if (string.IsNullOrEmpty(body))
            {
                return false;
            }
            // A connect failure ends the attempt only when marked " stale=no", and a sub_access
            // line only when access was denied; other forms of these lines do not.
            if (body.StartsWith("connect_fail_code ", StringComparison.Ordinal))
            {
                return body.IndexOf(" stale=no", StringComparison.Ordinal) >= 0;
            }
            if (body.StartsWith("sub_access ", StringComparison.Ordinal))
            {
                return body.IndexOf(" access=denied", StringComparison.Ordinal) >= 0;
            }
            // The rest match exact "disconnect" or one of these case-sensitive prefixes.
            return string.Equals(body, "disconnect", StringComparison.Ordinal)
                || body.StartsWith("connect_verified ok", StringComparison.Ordinal)
                || body.StartsWith("connect_success ", StringComparison.Ordinal)
                || body.StartsWith("connect_verified fail verdict=no_internet", StringComparison.Ordinal)
                || body.StartsWith("core_ready_fail ", StringComparison.Ordinal)
                || body.StartsWith("all_nodes_failed", StringComparison.Ordinal)
                || body.StartsWith("network_wait status=timeout", StringComparison.Ordinal)
                || body.StartsWith("connect_wait_restore status=timeout", StringComparison.Ordinal)
                || body.StartsWith("api_error ", StringComparison.Ordinal)
                || body.StartsWith("sub_fetch_fail ", StringComparison.Ordinal)
                || body.StartsWith("connect_denied ", StringComparison.Ordinal)
                || body.StartsWith("connect_blocked_expired", StringComparison.Ordinal)
                || body.StartsWith("trial_disabled:", StringComparison.Ordinal)
                || body.StartsWith("trial_notice block ", StringComparison.Ordinal)
                || body.StartsWith("paywall_auto shown=1", StringComparison.Ordinal);
        }

        private static bool SessionMarksConnecting(string appStartBody)
        {
            // A missing version counts as not marking. So does one that makes CompareSemver throw
            // FormatException, and the log scan then goes ahead.
            string version = AppStartVersion(appStartBody);
            if (version == null)
            {
                return false;
            }
            try
            {
                return UpdateChecker.CompareSemver(version, FirstVersionMarkingConnecting) >= 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        internal static string AppStartVersion(string appStartBody)
        {
            // Returns the first word after "app_start" that begins with a digit, but stops with
            // null at a word starting with "(". So "app_start v 1.4.130 (x)" gives "1.4.130",
            // while "app_start (x) 1.4.130" gives null.
            if (appStartBody == null || !appStartBody.StartsWith("app_start ", StringComparison.Ordinal))
            {
                return null;
            }
            string[] words = appStartBody.Split(' ');
            for (int i = 1; i < words.Length; i++)
            {
                string word = words[i];
                if (word.StartsWith("(", StringComparison.Ordinal))
                {
                    return null;
                }
                if (word.Length > 0 && char.IsDigit(word[0]))
                {
                    return word;
                }
            }
            return null;
        }

        private static bool TrySplitLogLine(string line, out DateTime tsUtc, out string body)
        {
            tsUtc = DateTime.MinValue;
            body = null;
            if (string.IsNullOrEmpty(line))
            {
                return false;
            }
            // The stamp and body are split at the first double space. A line with no double space,
            // or one starting with it, is rejected, and the body may contain more double spaces.
            int gap = line.IndexOf("  ", StringComparison.Ordinal);
            if (gap <= 0)
            {
                return false;
            }
            DateTimeOffset stamp;
            // The stamp needs seconds and an explicit offset such as +03:00; it is converted to
            // UTC so stamps from different offsets compare correctly.
            if (!DateTimeOffset.TryParseExact(line.Substring(0, gap), "yyyy-MM-dd HH:mm:sszzz",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out stamp))
            {
                return false;
            }
            tsUtc = stamp.UtcDateTime;
            body = line.Substring(gap + 2);
            return true;
        }
    }
}
