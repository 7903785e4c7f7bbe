using System;
using System.Collections.Generic;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// A quest paragraph with its light markup read into runs: <c>**bold**</c> and <c>==accent==</c>.
    /// A marker without a partner later in the text, or not touching text, stays as it is written.
    /// </summary>
    public sealed class QuestRich : List<QuestSpan>
    {
        private const string BoldMark = "**";
        private const string AccentMark = "==";

        public static QuestRich Parse(string text)
        {
            QuestRich spans = new QuestRich();
            if (string.IsNullOrEmpty(text)) return spans;
            StringBuilder run = new StringBuilder();
            bool bold = false;
            bool accent = false;
            int i = 0;
            while (i < text.Length)
            {
                if (Toggles(text, i, BoldMark, bold))
                {
                    Flush(spans, run, bold, accent);
                    bold = !bold;
                    i += BoldMark.Length;
                    continue;
                }
                if (Toggles(text, i, AccentMark, accent))
                {
                    Flush(spans, run, bold, accent);
                    accent = !accent;
                    i += AccentMark.Length;
                    continue;
                }
                run.Append(text[i]);
                i++;
            }
            Flush(spans, run, bold, accent);
            return spans;
        }

        /// <summary>The text as it reads, markup removed.</summary>
        public static string Strip(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (QuestSpan span in Parse(text)) sb.Append(span.Text);
            return sb.ToString();
        }

        /// <summary>A marker closes an open run when it follows text; it opens one only when text
        /// follows it and a closing partner (after text) comes later, as emphasis reads in Markdown.</summary>
        private static bool Toggles(string text, int at, string mark, bool open)
        {
            if (string.CompareOrdinal(text, at, mark, 0, mark.Length) != 0) return false;
            if (open) return at > 0 && !char.IsWhiteSpace(text[at - 1]);
            int after = at + mark.Length;
            if (after >= text.Length || char.IsWhiteSpace(text[after])) return false;
            for (int close = text.IndexOf(mark, after + 1, StringComparison.Ordinal); close > 0;
                 close = text.IndexOf(mark, close + 1, StringComparison.Ordinal))
            {
                if (!char.IsWhiteSpace(text[close - 1])) return true;
            }
            return false;
        }

        private static void Flush(QuestRich spans, StringBuilder run, bool bold, bool accent)
        {
            if (run.Length == 0) return;
            spans.Add(new QuestSpan(run.ToString(), bold, accent));
            run.Clear();
        }
    }
}
