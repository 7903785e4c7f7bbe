using System;

namespace Sylevik.Core
{
    /// <summary>
    /// Timing and wording rules of the location picker: when to ping and report, how a ping
    /// reads as signal bars, and how long to wait before retrying a country that fell back.
    /// </summary>
    public static class LocationPolicy
    {
        /// <summary>Pings are measured at most this often unless forced.</summary>
        public static readonly TimeSpan PingInterval = TimeSpan.FromMinutes(5);

        /// <summary>A forced round still waits this long after the last one.</summary>
        public static readonly TimeSpan ForcedPingGap = TimeSpan.FromSeconds(10);

        /// <summary>Ping reports go out at most this often unless forced.</summary>
        public static readonly TimeSpan ReportInterval = TimeSpan.FromHours(1);

        /// <summary>Mute after a refusal that names no Retry-After.</summary>
        public static readonly TimeSpan DefaultReportMute = TimeSpan.FromHours(1);

        /// <summary>Mute when the server has no report endpoint.</summary>
        public static readonly TimeSpan MissingEndpointMute = TimeSpan.FromHours(24);

        // Delays before retrying the chosen country after consecutive fallbacks; the last repeats.
        private static readonly TimeSpan[] FallbackRetries =
        {
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30),
        };

        /// <summary>The delay for the retry with this index (0 for the first).</summary>
        public static TimeSpan FallbackRetryDelay(int retries)
        {
            int index = retries < 0 ? 0 : Math.Min(retries, FallbackRetries.Length - 1);
            return FallbackRetries[index];
        }

        public static bool PingDue(DateTime? lastTriedUtc, DateTime nowUtc, bool force)
        {
            if (!lastTriedUtc.HasValue)
            {
                return true;
            }
            TimeSpan since = nowUtc - lastTriedUtc.Value;
            // A clock that went back counts as due, so a round is never blocked for hours.
            if (since < TimeSpan.Zero)
            {
                return true;
            }
            return since >= (force ? ForcedPingGap : PingInterval);
        }

        /// <summary>
        /// A report needs results and no running mute; then it goes when forced or when the
        /// interval since the last report has passed.
        /// </summary>
        public static bool ReportDue(DateTime nowUtc, DateTime? lastReportUtc, DateTime? muteUntilUtc, bool force, int count)
        {
            if (count <= 0)
            {
                return false;
            }
            if (muteUntilUtc.HasValue && nowUtc < muteUntilUtc.Value)
            {
                return false;
            }
            if (force || !lastReportUtc.HasValue)
            {
                return true;
            }
            TimeSpan since = nowUtc - lastReportUtc.Value;
            return since < TimeSpan.Zero || since >= ReportInterval;
        }

        /// <summary>
        /// How long to stop reporting after a failed report; null when the failure is transient
        /// (no answer, server error) and the normal interval is enough.
        /// </summary>
        public static TimeSpan? ReportMute(LocationPingReportResult result)
        {
            if (result == null || result.Ok)
            {
                return null;
            }
            if (result.RetryAfterS.HasValue && result.RetryAfterS.Value > 0)
            {
                return TimeSpan.FromSeconds(result.RetryAfterS.Value);
            }
            if (result.Status == 429)
            {
                return DefaultReportMute;
            }
            if (result.Status == 404 || result.Status == 405 || result.Status == 410)
            {
                return MissingEndpointMute;
            }
            return null;
        }

        public static string LoadText(LocationLoad load)
        {
            switch (load)
            {
                case LocationLoad.Low: return "Свободно";
                case LocationLoad.Mid: return "Средняя загрузка";
                case LocationLoad.High: return "Высокая загрузка";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Signal bars 1..4 from the ping, one bar less under high load (never below 1). Null when
        /// there is no ping.
        /// </summary>
        public static int? SignalBars(int? ms, LocationLoad load)
        {
            if (!ms.HasValue)
            {
                return null;
            }
            int bars;
            if (ms.Value <= 80)
            {
                bars = 4;
            }
            else if (ms.Value <= 150)
            {
                bars = 3;
            }
            else if (ms.Value <= 250)
            {
                bars = 2;
            }
            else
            {
                bars = 1;
            }
            if (load == LocationLoad.High && bars > 1)
            {
                bars--;
            }
            return bars;
        }

        /// <summary>Tooltip of the bars; 0 bars means the nodes did not answer.</summary>
        public static string SignalTooltip(int bars, LocationLoad load)
        {
            string signal;
            switch (bars)
            {
                case 0: signal = "Серверы не ответили на проверку"; break;
                case 1: signal = "Слабый сигнал"; break;
                case 2: signal = "Средний сигнал"; break;
                case 3: signal = "Хороший сигнал"; break;
                default: signal = "Отличный сигнал"; break;
            }
            string loadText = LoadText(load);
            return loadText.Length == 0 || bars == 0 ? signal : signal + " · " + loadText.ToLowerInvariant();
        }
    }
}
