/*
 * Reads the core's log tail line by line and names why its own outbound dial broke: refused,
 * reset, timeout or a TLS/REALITY failure. Each line is lowercased and given one kind by a fixed
 * order of checks; the tail as a whole gets the kind with the highest rank. All needles are
 * lowercase literals matched ordinally, so only lowercased text can match them.
 */
using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>Чистый разбор outbound-строк ядра на причину обрыва своего дозвона.</summary>
    public static class CoreDialDiagnosis
    {
        /// <summary>Якорь: строка должна быть outbound-фейлом (dial/transport), иначе
        /// совпадение слова из чужого места ядра дало бы ложную классификацию.</summary>
        private static readonly string[] OutboundNeedles =
        {
            "proxy/vless/outbound",
            "transport/internet/",
        };

        /// <summary>Признак, что строка — про дозвон.</summary>
        private static readonly string[] DialNeedles =
        {
            "failed to dial",
            "cannot dial",
            "error while dialing",
            "dial tcp",
            "dial udp",
        };

        /// <summary>TLS/REALITY-сбои: важнее любых других нот (см. <see cref="Rank"/>).</summary>
        private static readonly string[] TlsNeedles =
        {
            "reality: processed invalid connection",
            "tls: handshake",
            "handshake failure",
            "remote error: tls",
            "x509:",
        };

        /// <summary>
        /// A refused connection: the host answered and turned the dial down. The wording is covered
        /// in English, in Russian system text and as the Winsock code name.
        /// </summary>
        private static readonly string[] RefusedNeedles =
        {
            "actively refused",
            "connection refused",
            "отверг запрос на подключение",
            "отклонил запрос на подключение",
            "wsaeconnrefused",
        };

        /// <summary>
        /// The connection was dropped after it was opened; these phrases rank above a timeout.
        /// </summary>
        private static readonly string[] ResetNeedles =
        {
            "connection reset",
            "forcibly closed",
            "принудительно разорва",
            "wsaeconnreset",
        };

        /// <summary>
        /// No answer or no route. This list is checked last, so a line that also carries a refused
        /// or reset phrase is never counted as a timeout.
        /// </summary>
        private static readonly string[] TimeoutNeedles =
        {
            "deadline exceeded",
            "i/o timeout",
            "timed out",
            "timeout",
            "unreachable",
            "no route to host",
            "за требуемое время не получен",
            "истекло время ожидания",
        };

        /// <summary>Хвост лога → причина своего дозвона: «отверг» и «не ответил» — разные беды.
        /// Самая важная нота — TLS-сбой.</summary>
        public static CoreDialKind Classify(string freshTail)
        {
            // The REALITY flag is not needed here and is thrown away; the kind is the same as in
            // the overload.
            bool tlsMarker;
            return Classify(freshTail, out tlsMarker);
        }

        /// <summary>Перегрузка с отдельным признаком <c>realityInvalid</c>: в хвосте есть TLS-строка
        /// с <see cref="RealityInvalidNeedle"/>. Результат совпадает с <see cref="Classify(string)"/>.</summary>
        public static CoreDialKind Classify(string freshTail, out bool realityInvalid)
        {
            // Cleared first, so an empty or null tail gives None with the flag false.
            realityInvalid = false;
            if (string.IsNullOrEmpty(freshTail)) return CoreDialKind.None;
            CoreDialKind best = CoreDialKind.None;
            // CRLF and LF logs split into the same lines.
            foreach (string raw in freshTail.Replace("\r\n", "\n").Split('\n'))
            {
                string line = raw.ToLowerInvariant();
                CoreDialKind kind = ClassifyLine(line);
                // Tls has the highest rank, so whenever this flag is set the method also returns
                // Tls.
                if (kind == CoreDialKind.Tls && line.IndexOf(RealityInvalidNeedle, StringComparison.Ordinal) >= 0) realityInvalid = true;
                // Strict comparison keeps the strongest kind. Example: a "dial tcp … i/o timeout"
                // line (20), then a "connection refused" line (65), gives Refused.
                if (Rank(kind) > Rank(best)) best = kind;
            }
            return best;
        }

        /// <summary>Фраза ядра о непринятом REALITY-соединении.</summary>
        public const string RealityInvalidNeedle = "reality: processed invalid connection";

        /// <summary>
        /// Short lowercase token for each kind; None and any unlisted value give "none".
        /// </summary>
        public static string Name(CoreDialKind kind)
        {
            switch (kind)
            {
                case CoreDialKind.Timeout: return "timeout";
                case CoreDialKind.Refused: return "refused";
                case CoreDialKind.Reset: return "reset";
                case CoreDialKind.Tls: return "tls";
                default: return "none";
            }
        }

        private static CoreDialKind ClassifyLine(string lowerLine)
        {
            // A line with no outbound or transport anchor is never classified, even if it says
            // "timeout".
            if (!ContainsAny(lowerLine, OutboundNeedles)) return CoreDialKind.None;
            // TLS первее всего: refused обязан уступать сбою REALITY в той же строке.
            if (ContainsAny(lowerLine, TlsNeedles)) return CoreDialKind.Tls;
            if (ContainsAny(lowerLine, RefusedNeedles)) return CoreDialKind.Refused;
            if (ContainsAny(lowerLine, ResetNeedles)) return CoreDialKind.Reset;
            if (ContainsAny(lowerLine, TimeoutNeedles)) return CoreDialKind.Timeout;
            // A dial line that names no known cause still counts as a timeout, e.g. a bare "failed
            // to dial" inside transport/internet/.
            if (!ContainsAny(lowerLine, DialNeedles)) return CoreDialKind.None;
            return CoreDialKind.Timeout;
        }

        /// <summary>
        /// Only the order of these numbers matters: Tls &gt; Refused &gt; Reset &gt; Timeout &gt;
        /// None.
        /// </summary>
        private static int Rank(CoreDialKind kind)
        {
            switch (kind)
            {
                case CoreDialKind.Tls: return 70;
                case CoreDialKind.Refused: return 65;
                case CoreDialKind.Reset: return 60;
                case CoreDialKind.Timeout: return 20;
                default: return 0;
            }
        }

        private static bool ContainsAny(string lowerLine, IList<string> needles)
        {
            foreach (string needle in needles)
            {
                if (lowerLine.IndexOf(needle, StringComparison.Ordinal) >= 0) return true;
            }
            return false;
        }
    }
}
