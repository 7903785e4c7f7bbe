using System;
using System.Net;
using System.Threading;

namespace Sylevik.Core
{
    /// <summary>
    /// The process-wide TLS settings of <see cref="ServicePointManager"/>, set once before the
    /// first HTTPS call, and the memory of the last TLS failure that explains a "no network" text.
    /// Certificates are checked by the system as usual.
    /// </summary>
    public static class SecureTransport
    {
        /// <summary>How long a TLS failure keeps explaining later network errors.</summary>
        public const int TlsDiagnosisWindowMs = 10 * 60 * 1000;

        public const string TlsFailureText =
            "Не удалось установить защищённое соединение с сервером. Проверьте дату и время на компьютере; если они верны, антивирус или программа-фильтр может подменять сертификаты.";

        private static int _ensured;
        private static long _lastTlsFailureTicks;

        /// <summary>Turns on TLS 1.2 (Windows 7 and .NET 4.8 on older systems default to TLS 1.0) and
        /// stops the 100-continue round trip. Safe to call any number of times.</summary>
        public static void Ensure()
        {
            if (Interlocked.Exchange(ref _ensured, 1) != 0) return;
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch (NotSupportedException)
            {
                // A system without TLS 1.2 keeps its defaults; the calls then fail as TLS failures.
            }
            ServicePointManager.Expect100Continue = false;
            if (ServicePointManager.DefaultConnectionLimit < 8) ServicePointManager.DefaultConnectionLimit = 8;
        }

        /// <summary>Remembers a TLS failure (<see cref="WebExceptionStatus.TrustFailure"/> or
        /// <see cref="WebExceptionStatus.SecureChannelFailure"/>); other statuses are ignored.</summary>
        public static void NoteFailure(WebExceptionStatus status)
        {
            if (status == WebExceptionStatus.TrustFailure || status == WebExceptionStatus.SecureChannelFailure)
                Interlocked.Exchange(ref _lastTlsFailureTicks, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// The text for a network failure: the TLS explanation when a TLS failure happened
        /// recently, otherwise <paramref name="fallback"/> itself (the same instance).
        /// </summary>
        public static string DescribeNetworkFailure(string fallback)
        {
            long ticks = Interlocked.Read(ref _lastTlsFailureTicks);
            if (ticks == 0) return fallback;
            double ageMs = (DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalMilliseconds;
            return ageMs >= 0 && ageMs <= TlsDiagnosisWindowMs ? TlsFailureText : fallback;
        }
    }
}
