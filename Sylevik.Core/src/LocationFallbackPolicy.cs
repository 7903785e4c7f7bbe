using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Решение «подключиться к другой стране, если серверы выбранной недоступны».
    /// Чистая функция: никакого состояния, никакого UI и ни одного обращения к
    /// сети. Здесь — только решение на стороне клиента и строки для пользователя.
    /// </summary>
    public static class LocationFallbackPolicy
    {
        /// <summary>
        /// Причина замены: серверы выбранной страны не ответили.
        /// </summary>
        public const string ReasonAllNodesFailed = "all_nodes_failed";
        /// <summary>
        /// Причина замены, когда попытка остановилась с причиной «budget».
        /// </summary>
        public const string ReasonBudget = "budget";

        /// <summary>
        /// Each Skip value names the first check in Decide that stopped the substitution, and
        /// Decide returns it through the skip parameter.
        /// </summary>
        public const string SkipAuto = "auto";
        public const string SkipAlready = "already";
        public const string SkipOtherList = "other_list";
        public const string SkipServedAuto = "served_auto";
        public const string SkipFromCache = "from_cache";
        public const string SkipNoInternet = "no_internet";
        public const string SkipDenied = "denied";
        public const string SkipFreshKey = "fresh_key";
        public const string SkipTlsIntercept = "tls_intercept";

        /// <summary>
        /// Возвращает причину замены (all_nodes_failed или budget) либо null.
        /// В <paramref name="skip"/> — что остановило замену: auto, already,
        /// no_internet, denied, from_cache, other_list, served_auto,
        /// tls_intercept или fresh_key.
        /// </summary>
        public static string Decide(LocationFallbackInput input, out string skip)
        {
            skip = null;
            // Choice and attempt both go through HeaderValue, so the later ordinal comparison sees
            // them in the same form. A null input passes null here and is then treated as Auto.
            string choice = ServerLocations.HeaderValue(input == null ? null : input.ChoiceWire);
            // Авто выбирает страну на сервере, ему замена не нужна ни при каком
            // отказе — поэтому он обязан стоять первым.
            if (input == null || choice == SkipAuto)
            {
                skip = SkipAuto;
                return null;
            }
            // Замену уже сделали — второй раз не надо.
            if (input.Substituted)
            {
                skip = SkipAlready;
                return null;
            }
            // The first matching check wins, so the order decides which single skip reason is
            // reported when several conditions hold at once.
            if (input.NoInternet)
            {
                skip = SkipNoInternet;
                return null;
            }
            if (input.Denied)
            {
                skip = SkipDenied;
                return null;
            }
            if (input.FromCache)
            {
                skip = SkipFromCache;
                return null;
            }
            // Попытка шла не за выбранной страной — её отказ о выборе ничего не говорит.
            if (!string.Equals(ServerLocations.HeaderValue(input.AttemptWire), choice, StringComparison.Ordinal))
            {
                skip = SkipOtherList;
                return null;
            }
            if (input.ServedAuto)
            {
                skip = SkipServedAuto;
                return null;
            }
            if (input.TlsIntercept)
            {
                skip = SkipTlsIntercept;
                return null;
            }
            if (input.FreshKey)
            {
                skip = SkipFreshKey;
                return null;
            }
            // Only a StopReason of exactly "budget" gives budget. Any other value, including null,
            // gives all_nodes_failed.
            return string.Equals(input.StopReason, ReasonBudget, StringComparison.Ordinal)
                ? ReasonBudget
                : ReasonAllNodesFailed;
        }

        /// <summary>
        /// Памятка над кнопкой: почему подключение пошло не туда, куда выбрано.
        /// </summary>
        public static string NoticeText(string choiceName, string servedName)
        {
            // A null or empty servedName falls back to the generic wording instead of empty
            // quotes.
            string other = string.IsNullOrEmpty(servedName) ? "к другой стране" : "к «" + servedName + "»";
            return "Серверы «" + choiceName + "» сейчас не отвечают, поэтому подключили " + other + ". "
                 + "Ваш выбор сохранён — при следующем подключении снова попробуем «" + choiceName + "».";
        }

        /// <summary>
        /// Надпись на действии под памяткой.
        /// </summary>
        public static string ActionText(string choiceName)
        {
            return "Попробовать «" + choiceName + "»";
        }

        /// <summary>
        /// Памятка в три строки. <paramref name="measure"/> — длина строки в той
        /// же единице, что <paramref name="width"/>.
        /// </summary>
        public static string[] NoticeLines(string choiceName, string servedName, Func<string, int> measure, int width)
        {
            // This text must match the start of NoticeText character for character. Substring cuts
            // first.Length characters, so changing the wording in only one place cuts the second
            // line at the wrong spot.
            string first = "Серверы «" + choiceName + "» сейчас не отвечают,";
            List<string> tokens = WrapTokens(NoticeText(choiceName, servedName).Substring(first.Length).TrimStart(' '));
            string second = string.Empty;
            int next = 0;
            // The second line is filled greedily. Its first token is always taken, even if wider
            // than width. With a null measure every token lands here and the third line is empty.
            for (; next < tokens.Count; next++)
            {
                string candidate = second.Length == 0 ? tokens[next] : second + " " + tokens[next];
                if (second.Length > 0 && measure != null && measure(candidate) > width)
                {
                    break;
                }
                second = candidate;
            }
            // The third line gets all remaining tokens without measuring them, so it can exceed
            // width.
            string third = string.Join(" ", tokens.GetRange(next, tokens.Count - next).ToArray());
            return new string[] { first, second, third };
        }

        /// <summary>
        /// Разбивает текст на слова для переноса: текст в «кавычках» — один
        /// токен, одиночное тире пришивается к предыдущему слову, чтобы не уйти
        /// в начало строки.
        /// </summary>
        static List<string> WrapTokens(string text)
        {
            List<string> tokens = new List<string>();
            string open = null;
            // RemoveEmptyEntries keeps repeated spaces from producing empty tokens.
            string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (open != null)
                {
                    open += " " + parts[i];
                    // A quote closes at the first part containing », so "«A" and "B»." become the
                    // single token "«A B».".
                    if (parts[i].IndexOf('»') >= 0)
                    {
                        tokens.Add(open);
                        open = null;
                    }
                }
                else if (parts[i].IndexOf('«') >= 0 && parts[i].IndexOf('»') < 0)
                {
                    open = parts[i];
                }
                else if (parts[i] == "—" && tokens.Count > 0)
                {
                    tokens[tokens.Count - 1] += " " + parts[i];
                }
                else
                {
                    tokens.Add(parts[i]);
                }
            }
            // An unclosed quote is still emitted, so no words are lost.
            if (open != null)
            {
                tokens.Add(open);
            }
            return tokens;
        }
    }
}
