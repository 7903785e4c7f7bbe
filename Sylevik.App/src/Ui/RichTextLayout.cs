/*
 * Lays out styled text segments into wrapped lines and paints the result with TextRenderer. Build
 * turns either Run objects or QuestSpans into a Layout of per-line Pieces with x offsets, line
 * tops and heights, measuring every word with Measure. Paint draws each Piece at the stored
 * offsets with the same flags, so the painted widths match the layout. Tokenize supplies the units
 * of wrapping: words, runs of spaces or tabs, and single "\n" markers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Верстка отрезков текста (обычных, жирных, выделенных и цветных) по словам с переносом
    /// по ширине и их отрисовка через TextRenderer.
    /// </summary>
    public static class RichTextLayout
    {
        /// <summary>
        /// Слово отрезка и его место внутри строки; ширина замеряется тем же шрифтом,
        /// которым оно нарисуется.
        /// </summary>
        public sealed class Piece
        {
            public string Text;
            public Font Font;
            public bool Accent;
            /// <summary>Собственный цвет отрезка; пусто — color/accent.</summary>
            public Color Ink;
            /// <summary>
            /// X is the offset from the line's left edge. Within one line, each piece's X equals
            /// the previous piece's X + Width.
            /// </summary>
            public int X;
            public int Width;
        }

        /// <summary>
        /// Входной отрезок для верстки: текст, жирность и цвет.
        /// </summary>
        public sealed class Run
        {
            /// <summary>
            /// A Run's values are set only by this constructor.
            /// </summary>
            public Run(string text, bool bold, Color ink)
            {
                Text = text;
                Bold = bold;
                Ink = ink;
            }

            public string Text { get; private set; }
            public bool Bold { get; private set; }
            public Color Ink { get; private set; }
        }

        public sealed class Layout
        {
            /// <summary>
            /// Lines, LineTops and LineHeights are parallel and share one index per line. Height is
            /// the sum of all line heights.
            /// </summary>
            public readonly List<List<Piece>> Lines = new List<List<Piece>>();
            public readonly List<int> LineTops = new List<int>();
            public readonly List<int> LineHeights = new List<int>();
            public int Height;
        }

        /// <summary>
        /// Верстка в память: отрезки в строки Pieces, метрики строк замеряются тем же Measure,
        /// что при рисовании. Пустые данные и ширина ≤ 0 дают пустую разметку.
        /// </summary>
        internal static Layout Build(IList<Run> runs, Font regular, Font bold, int width,
            Graphics measureWith)
        {
            List<QuestSpan> spans = new List<QuestSpan>();
            List<Color> inks = new List<Color>();
            // A null runs list gives empty lists and so an empty layout. Accent is always false
            // here, so a Run's colour comes only from its Ink.
            if (runs != null) foreach (Run r in runs) { spans.Add(new QuestSpan(r.Text, r.Bold, false)); inks.Add(r.Ink); }
            return Build(spans, inks, regular, bold, width, measureWith);
        }

        internal static Layout Build(IList<QuestSpan> spans, Font regular, Font bold, int width,
            Graphics measureWith)
        {
            // With null inks, every Piece gets Color.Empty, so Paint picks the colour from the
            // Accent flag.
            return Build(spans, null, regular, bold, width, measureWith);
        }

        private static Layout Build(IList<QuestSpan> spans, IList<Color> inks, Font regular, Font bold, int width,
            Graphics measureWith)
        {
            Layout layout = new Layout();
            if (spans == null || spans.Count == 0 || width <= 0) return layout;
            List<Piece> line = new List<Piece>();
            int x = 0;
            int lineHeight = 0;
            int top = 0;
            // The closure shares line, x, lineHeight and top with the loop below. Each call
            // records the current line at the running top and then starts a fresh line at x 0.
            Action flushLine = delegate
            {
                // A line with no pieces, such as the middle of "a\n\nb", takes regular.Height, so
                // blank lines still take up vertical space.
                if (line.Count == 0) lineHeight = regular.Height;
                layout.Lines.Add(line);
                layout.LineTops.Add(top);
                layout.LineHeights.Add(lineHeight);
                top += lineHeight;
                line = new List<Piece>();
                x = 0;
                lineHeight = 0;
            };
            for (int i = 0; i < spans.Count; i++)
            {
                QuestSpan span = spans[i];
                Font font = span.Bold ? bold : regular;
                // If inks is shorter than spans, the extra spans get Color.Empty.
                Color ink = inks != null && i < inks.Count ? inks[i] : Color.Empty;
                foreach (string word in Tokenize(span.Text))
                {
                    if (word == "\n") { flushLine(); continue; }
                    int measured = Measure(measureWith, word, font);
                    // Пробел, попавший на перенос, в начало новой строки не ставится.
                    bool leadingSpace = word.Length > 0 && char.IsWhiteSpace(word[0]);
                    // Wrapping happens only when x > 0, so a word wider than the whole width is
                    // still placed alone on its line. Example at width 100: "Hello"(40), " "(5),
                    // "world"(45) and " "(5) bring x to 95. Then "again"(40) gives 135 > 100, so
                    // the line is flushed and "again" starts the next one at x 0.
                    if (x + measured > width && x > 0)
                    {
                        flushLine();
                        if (leadingSpace) continue;
                        measured = Measure(measureWith, word, font);
                    }
                    line.Add(new Piece { Text = word, Font = font, Accent = span.Accent, Ink = ink, X = x, Width = measured });
                    x += measured;
                    // The line height is the tallest font used on that line.
                    if (font.Height > lineHeight) lineHeight = font.Height;
                }
            }
            // A trailing "\n" adds no extra empty line, but spans with no words still produce one
            // line of regular height.
            if (line.Count > 0 || layout.Lines.Count == 0) flushLine();
            layout.Height = top;
            return layout;
        }

        internal static void Paint(Graphics g, Layout layout, int left, int top, Color color, Color accentColor)
        {
            for (int i = 0; i < layout.Lines.Count; i++)
            {
                List<Piece> run = layout.Lines[i];
                // All pieces in a line share the line's top y, so mixed fonts are top-aligned
                // rather than baseline-aligned.
                int y = top + layout.LineTops[i];
                for (int n = 0; n < run.Count; n++)
                {
                    Piece piece = run[n];
                    // Теми же флагами и шрифтом, что при замере: ширина совпадает с версткой.
                    TextRenderer.DrawText(g, piece.Text, piece.Font, new Point(left + piece.X, y),
                        piece.Ink != Color.Empty ? piece.Ink : piece.Accent ? accentColor : color,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
            }
        }

        private static int Measure(Graphics g, string text, Font font)
        {
            // NoPrefix keeps "&" literal, and the unbounded proposed size keeps TextRenderer from
            // wrapping inside one word.
            return TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>
        /// Example: "ab  cd\nef" yields "ab", "  ", "cd", "\n", "ef". Spaces stay as their own
        /// tokens, so they can be dropped at a wrap.
        /// </summary>
        private static IEnumerable<string> Tokenize(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n')
                {
                    if (i > start) yield return text.Substring(start, i - start);
                    yield return "\n";
                    start = i + 1;
                    continue;
                }
                if (c != ' ' && c != '\t') continue;
                if (i > start) yield return text.Substring(start, i - start);
                start = i;
                while (i + 1 < text.Length && (text[i + 1] == ' ' || text[i + 1] == '\t')) i++;
                yield return text.Substring(start, i - start + 1);
                start = i + 1;
            }
            if (start < text.Length) yield return text.Substring(start);
        }
    }
}
