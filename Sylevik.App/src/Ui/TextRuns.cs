using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // One line of text made of runs in different fonts and colours ("30" large and " дней"
    // small), set left to right on a shared baseline and centred in the rectangle's height. Runs
    // past the right edge are cut with an ellipsis.
    internal static class TextRuns
    {
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;

        public static void Draw(Graphics g, Rectangle r, string[] texts, Font[] fonts, Color[] colors)
        {
            if (texts == null || fonts == null || colors == null || r.Width <= 0) return;
            int n = Math.Min(texts.Length, Math.Min(fonts.Length, colors.Length));
            float maxAscent = 0, maxDescent = 0;
            for (int i = 0; i < n; i++)
            {
                maxAscent = Math.Max(maxAscent, Ascent(g, fonts[i]));
                maxDescent = Math.Max(maxDescent, fonts[i].GetHeight(g) - Ascent(g, fonts[i]));
            }
            float top = r.Y + (r.Height - (maxAscent + maxDescent)) / 2f;
            float baseline = top + maxAscent;
            int x = r.X;
            for (int i = 0; i < n; i++)
            {
                string text = texts[i];
                if (string.IsNullOrEmpty(text)) continue;
                int room = r.Right - x;
                if (room <= 0) break;
                int w = TextRenderer.MeasureText(g, text, fonts[i], new Size(int.MaxValue, int.MaxValue), Flags).Width;
                int y = (int)Math.Round(baseline - Ascent(g, fonts[i]));
                int h = (int)Math.Ceiling(fonts[i].GetHeight(g));
                TextRenderer.DrawText(g, text, fonts[i], new Rectangle(x, y, Math.Min(w, room), h), colors[i],
                    Flags | (w > room ? TextFormatFlags.EndEllipsis : TextFormatFlags.Default));
                x += w;
            }
        }

        // The font's ascent in the Graphics' pixels.
        private static float Ascent(Graphics g, Font font)
        {
            FontFamily family = font.FontFamily;
            float em = family.GetEmHeight(font.Style);
            if (em <= 0) return font.GetHeight(g) * 0.8f;
            float px = font.SizeInPoints * g.DpiY / 72f;
            return px * family.GetCellAscent(font.Style) / em;
        }
    }
}
