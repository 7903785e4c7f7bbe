/*
 * Holds the fixed Russian strings of the invite-a-friend block, plus static helpers that turn
 * server and campaign data into display text. Reward formats the per-friend bonus. ClaimText maps
 * a referral claim result to a message, and IsFinalRefusal tells whether retrying the claim can
 * help. Subtitle and RewardLine choose campaign lines that do not repeat the header. RewardLine
 * compares text through Norm, so case and punctuation do not matter. The class keeps no state, so
 * call order does not matter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Sylevik.Core;

namespace Sylevik.App.Ui {
    /// <summary>
    /// Тексты блока «пригласи друга». Без HTML и Markdown.
    /// </summary>
    internal static class FriendsTexts {
        internal const string FriendsQuestId = "q_friends";

        internal const string Lead =
            "Отправьте друзьям свою ссылку — за каждого, кто начнёт пользоваться " +
            "Sylevik, вам начислятся дни подписки.";

        /// <summary>
        /// The {0} placeholder receives the pluralised day count built in Reward.
        /// </summary>
        internal const string RewardFormat = "+{0} за каждого друга";

        internal const string LinkTitle = "Ваша ссылка";
        internal const string Copy = "Копировать";
        internal const string Copied = "Скопировано";

        internal const string CodeTitle = "Код приглашения";
        internal const string CopyCode = "Скопировать код";
        /// <summary>Буфер обмена недоступен — подсказка скопировать вручную.</summary>
        internal const string CopyFailed =
            "Не удалось скопировать — выделите текст и нажмите Ctrl+C";

        internal const string StatsTitle = "Ваши приглашения";
        internal const string StatInvited = "Пришли по ссылке";
        internal const string StatQualified = "Засчитано";
        internal const string StatDays = "Начислено дней";

        internal const string Empty =
            "Пока по вашей ссылке никто не пришёл — отправьте её первому другу";
        internal const string Refresh = "Обновить";
        internal const string RefreshFailed =
            "Не удалось обновить — попробуйте позже";
        internal const string FallbackStatus =
            "Счётчики сейчас не загрузились. Ссылка работает — дни начислятся сами";
        internal const string Retry = "Повторить";

        internal const string HowTitle = "Как это работает";
        internal const string Step1 =
            "Отправьте ссылку или код другу — в чат, соцсеть, куда угодно";
        internal const string Step2 =
            "Друг устанавливает Sylevik по вашей ссылке";
        internal const string Step3 =
            "Дни начисляются автоматически — присылать ничего не нужно";

        internal const string BindTitle = "Есть код от друга?";
        internal const string BindHint =
            "Вставьте код из приглашения друга или всю ссылку";
        internal const string BindField = "Код приглашения";
        internal const string BindAction = "Привязать";
        internal const string BindOk = "Готово — приглашение засчитано";

        internal const string ErrBadCode =
            "Код записан с ошибкой — проверьте его";
        internal const string ErrNotFound =
            "Такого кода нет — проверьте его";
        internal const string ErrSelf =
            "Это ваш собственный код";
        internal const string ErrAlreadyBound =
            "Приглашение уже засчитано";
        internal const string ErrWindow =
            "Код приглашения можно ввести только новому аккаунту";
        internal const string ErrRate =
            "Попробуйте через минуту";
        internal const string ErrGeneric =
            "Не получилось — попробуйте позже";
        internal const string ErrNetwork =
            "Не удалось проверить код — проверьте связь и попробуйте ещё раз";

        /// <summary>Кнопка копирования ссылки целиком и её состояния.</summary>
        internal const string CopyLink = "Копировать ссылку";
        internal const string CopyLinkDone = "Скопировано";
        internal const string CopyLinkFailed =
            "Не удалось скопировать — выделите ссылку в тексте и нажмите Ctrl+C";

        /// <summary>Сколько держится «Скопировано», мс.</summary>
        internal const int CopiedForMs = 2000;

        /// <summary>«+30 дней за каждого друга»; <c>null</c> — награда не задана.</summary>
        internal static string Reward(int? inviterDays) {
            // Null, zero and negative day counts all return null, so the caller can drop the
            // reward line entirely.
            if (inviterDays == null || inviterDays <= 0) { return null; }
            // InvariantCulture keeps the formatting independent of the user's regional settings;
            // only the pluralised text is inserted.
            return string.Format(
                CultureInfo.InvariantCulture, RewardFormat,
                QuestForm.Plural(inviterDays.Value));
        }

        /// <summary>Текст под полем кода по ответу сервера на привязку приглашения.</summary>
        /// <returns>Строка для показа; без ответа — сообщение о сбое связи.</returns>
        internal static string ClaimText(ReferralClaimResult result) {
            // A null result and the Unavailable kind both mean no server answer arrived. They are
            // checked before IsOk, so a missing result never reaches the switch.
            if (result == null || result.Kind == ReferralClaimKind.Unavailable) {
                return ErrNetwork;
            }
            if (result.IsOk) { return BindOk; }
            // Server codes are matched exactly and case-sensitively; bad_code and validation share
            // one message.
            switch (result.Code) {
                case "bad_code":
                case "validation": return ErrBadCode;
                case "code_not_found": return ErrNotFound;
                case "self_invite": return ErrSelf;
                case "already_bound": return ErrAlreadyBound;
                case "bind_window_closed": return ErrWindow;
                case "rate_limited": return ErrRate;
                default:
                    // An unknown code falls back to the HTTP status: code "x" with status 429
                    // still reads as a rate limit, while any other status gives the generic
                    // message.
                    return result.Status == 429 ? ErrRate : ErrGeneric;
            }
        }

        /// <summary>Ответ окончательный — повторять привязку незачем.</summary>
        internal static bool IsFinalRefusal(ReferralClaimResult result) {
            // Only a Rejected result with already_bound or bind_window_closed counts as final.
            // Rate limits, network failures and other codes leave retry possible.
            return result != null && result.Kind == ReferralClaimKind.Rejected
                && (result.Code == "already_bound" || result.Code == "bind_window_closed");
        }

        /// <summary>Подпись к шапке — название кампании, если оно не повторяет
        /// заголовок; иначе <c>null</c>.</summary>
        internal static string Subtitle(string campaignTitle, string header) {
            // Null and whitespace-only campaign titles both become empty and yield null.
            string title = (campaignTitle ?? string.Empty).Trim();
            if (title.Length == 0) { return null; }
            // The header comparison is a trimmed, case-insensitive ordinal match without Norm.
            // "Friends " against "friends" returns null, but a difference in punctuation keeps the
            // title.
            if (string.Equals(title, (header ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            return title;
        }

        /// <summary>Строка о награде: собственная строка кампании, если она не
        /// повторяет заголовок, иначе первая подходящая строка описания — не
        /// заголовок списка, не пункт нумерованного списка, без ссылок, без кода
        /// и без повторов. Подходящей нет — <c>null</c>.</summary>
        internal static string RewardLine(
            string reward, string title, string intro, string header, string code) {
            // Seeding the set with the normalized header and title makes any later line that only
            // restates them count as seen.
            var seen = new HashSet<string>(StringComparer.Ordinal) {
                Norm(header), Norm(title),
            };
            string ownLine = (reward ?? string.Empty).Trim();
            // The campaign's own reward line wins whenever its normalized form differs from both
            // header and title.
            if (ownLine.Length > 0 && !seen.Contains(Norm(ownLine))) { return ownLine; }
            // The code is lowercased once here, so the per-line Contains check below ignores case.
            string lowerCode = string.IsNullOrEmpty(code) ? null : code.ToLowerInvariant();
            // Markup is stripped first, then CRLF and lone CR are turned into LF, so the split
            // below handles every line-ending style.
            string flat = QuestRich.Strip(intro ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            foreach (string raw in flat.Split('\n')) {
                string line = raw.Trim();
                // Blank lines, list headings ending in a colon, numbered items and lines holding
                // an http or https link are all skipped.
                if (line.Length == 0 || line.EndsWith(":", StringComparison.Ordinal)
                    || NumberedItem(line) || line.IndexOf("http://", StringComparison.OrdinalIgnoreCase) >= 0
                    || line.IndexOf("https://", StringComparison.OrdinalIgnoreCase) >= 0) { continue; }
                // A line that repeats the invite code is skipped, since the code already has its
                // own field.
                if (lowerCode != null && line.ToLowerInvariant().Contains(lowerCode)) { continue; }
                // A line skipped here matches the header or the title after normalization; the set
                // never grows, so only those two are compared.
                if (seen.Contains(Norm(line))) { continue; }
                // The first line that survives every filter is returned, so the order of lines in
                // the description decides the choice.
                return line;
            }
            return null;
        }

        /// <summary>«3. …» — пункт нумерованного списка.</summary>
        private static bool NumberedItem(string line) {
            int i = 0;
            // Counts the leading digits; i stops at the first non-digit.
            while (i < line.Length && char.IsDigit(line[i])) { i++; }
            // At least one digit must be followed by '.' or ')'. "3. Шаг" and "12) x" match.
            // "2024" does not match, because no character follows the digits, and "3 шага" does
            // not match either.
            return i > 0 && i < line.Length && (line[i] == '.' || line[i] == ')');
        }

        /// <summary>Строчные буквы и цифры подряд по-английски и по-русски (ё
        /// включительно) — чтобы повтор ловился и тогда, когда разметка
        /// по-разному ложится на знаки препинания.</summary>
        internal static string Norm(string value) {
            var sb = new StringBuilder();
            // Lowercasing comes first, so the range checks below only need lowercase letters.
            string lower = (value ?? string.Empty).ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++) {
                char c = lower[i];
                // Only ASCII digits, Latin a–z, Cyrillic а–я and ё are kept. For example,
                // "Пригласи друга!" becomes "пригласидруга".
                if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z')
                    || (c >= 'а' && c <= 'я') || c == 'ё') { sb.Append(c); }
            }
            return sb.ToString();
        }
    }
}
