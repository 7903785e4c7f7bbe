/*
 * Draws a list of short labels, each preceded by an accent check glyph, and wraps them greedily
 * into lines. Each line is centred horizontally. Lines computes the wrapping and is shared by
 * OnPaint and HeightFor, so the height a host reserves matches what is painted.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class KassaChecks : Control
    {
        internal const int GlyphSize = 14;
        internal const int GlyphGap = 8;
        internal const int ItemGap = 24;
        internal const int RunGap = 8;
        public const int LineHeight = 20;

        private string[] _items = new string[0];

        public KassaChecks()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(400, LineHeight);
        }

        /// <summary>
        /// The getter returns a copy, so changing that array does not change what is drawn; assign
        /// the property again. Null becomes an empty list. The items are also joined into the
        /// accessible name.
        /// </summary>
        public string[] Items
        {
            get { return (string[])_items.Clone(); }
            set
            {
                _items = value ?? new string[0];
                AccessibleName = string.Join(", ", _items);
                Invalidate();
            }
        }

        /// <summary>
        /// Pixel width of one item: the scaled glyph plus gap, plus the label measured at the
        /// current font.
        /// </summary>
        private static int ItemWidth(Control owner, string text)
        {
            int label = TextRenderer.MeasureText(text ?? string.Empty, Brand.FontBody,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            return Dpi.Scale(owner, GlyphSize + GlyphGap) + label;
        }

        /// <summary>
        /// Greedy wrap. The first item on a line is always placed, even if wider than the width.
        /// Example: width 300, items 120 wide, gap 24: 120, then 264, then 408 &gt; 300 starts a
        /// new line.
        /// </summary>
        private static List<List<string>> Lines(Control owner, string[] items, int width)
        {
            List<List<string>> lines = new List<List<string>>();
            List<string> current = new List<string>();
            int used = 0;
            foreach (string text in items)
            {
                int w = ItemWidth(owner, text);
                int next = current.Count == 0 ? w : used + Dpi.Scale(owner, ItemGap) + w;
                if (current.Count > 0 && next > width)
                {
                    lines.Add(current); current = new List<string>(); next = w;
                }
                current.Add(text);
                used = next;
            }
            if (current.Count > 0) lines.Add(current);
            return lines;
        }

        internal static int HeightFor(Control owner, string[] items, int width)
        {
            if (items == null || items.Length == 0) return 0;
            // Before the handle exists, the width is taken as design units and converted to pixels
            // with the owner's factor.
            float unscale = owner != null && !owner.IsHandleCreated ? Dpi.Factor(owner) : 1f;
            int pxWidth = (int)Math.Round(width * unscale);
            int lines = Lines(owner, items, pxWidth).Count;
            Func<int, int> px = v => owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, v) : v;
            // Example: 2 lines unscaled give 20*2 + 8 = 48. No items give 0.
            return px(LineHeight) * lines + px(RunGap) * (lines - 1);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int line = Dpi.Scale(this, LineHeight);
            int side = Dpi.Scale(this, GlyphSize);
            int y = 0;
            foreach (List<string> run in Lines(this, _items, Width))
            {
                int total = 0;
                foreach (string text in run) total += ItemWidth(this, text);
                total += Dpi.Scale(this, ItemGap) * (run.Count - 1);
                // Clamped at 0, so a line wider than the control starts at the left edge.
                int x = Math.Max(0, (Width - total) / 2);
                foreach (string text in run)
                {
                    LineIcons.Draw(g, LineIcons.Glyph.Check,
                        new RectangleF(x, y + (line - side) / 2f, side, side), Brand.Accent);
                    int gap = x + side + Dpi.Scale(this, GlyphGap);
                    int labelWidth = ItemWidth(this, text) - side - Dpi.Scale(this, GlyphGap);
                    // Two extra pixels keep rounding from clipping the last glyph of the label.
                    TextRenderer.DrawText(g, text, Brand.FontBody,
                        new Rectangle(gap, y, labelWidth + 2, line), Brand.Text, BackColor,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    x += ItemWidth(this, text) + Dpi.Scale(this, ItemGap);
                }
                y += line + Dpi.Scale(this, RunGap);
            }
        }
    }
}
