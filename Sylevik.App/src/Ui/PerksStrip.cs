/*
 * Paints a non-interactive card of the perk labels from ShowcaseTexts, each next to its glyph
 * badge. The layout is either one row of equal columns or a two-column grid, and the host chooses
 * it by setting Grid, with UsesGrid giving the width rule. Every inner size goes through Scale,
 * which compares the current Height with the design height of the active variant. The host should
 * therefore size the strip from DesignHeightFor(Grid) before painting. Labels and glyphs are read
 * by the same index, so PerkGlyphs needs at least as many entries as Perks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// The four perks, each a badge with its glyph and a label, in a rounded bordered card.
    /// Four equal columns (label below its badge) from a 480 dp width; below it a
    /// two-column grid (badge left of its label). DesignHeightFor names the height
    /// of each variant (94 columns, 96 grid).
    /// </summary>
    internal sealed class PerksStrip : Control
    {
        internal const int PadTop = 16;                                      // card_pad 16
        internal const int PadSide = 16;
        internal const int PadBottom = 12;                                   // 94 − 16 − 28 − 8 − 30
        internal const int Badge = 28;
        internal const int Glyph = 16;
        internal const int BadgeRadius = 8;
        internal const int Gap = 12;
        internal const int LabelGap = 8;
        internal const int LabelHeight = 30;                                 // 12/18 → two rows
        internal const int RowMinWidth = 480;                                // dp: perks_grid_width
        public const int DesignHeight = PadTop + Badge + LabelGap + LabelHeight + PadBottom; // 94
        public const int GridHeight = PadTop + Badge + Gap + Badge + PadBottom;                // 96

        private bool _grid;

        public PerksStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(554, DesignHeight);
            AccessibleName = string.Join(". ", ShowcaseTexts.Perks);
        }

        /// <summary>Layout height by variant (the rule names both branch values).</summary>
        public static int DesignHeightFor(bool grid) { return grid ? GridHeight : DesignHeight; }

        /// <summary>
        /// Example: with s doubling values, a width of 900 is below 960, so the grid is used.
        /// </summary>
        internal static bool UsesGrid(int width, Func<int, int> s) { return width < s(RowMinWidth); }

        /// <summary>Two-row grid layout (under 480 dp).</summary>
        public bool Grid
        {
            get { return _grid; }
            // Invalidates only on a real change. Switching the variant also switches the design
            // height that Scale divides by.
            set { if (_grid != value) { _grid = value; Invalidate(); } }
        }

        /// <summary>DPI proportion between the hosted design height and the current band.</summary>
        private int Scale(int value)
        {
            int design = DesignHeightFor(_grid);
            // Rounds half up in proportion to the current height. Example: in the column variant
            // (design 94) at Height 141, Scale(16) = (2256 + 47) / 94 = 24. A height of zero, or
            // one equal to the design height, returns the value unchanged.
            return Height <= 0 || Height == design ? value : (value * Height + design / 2) / design;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (Width <= 2 || Height <= 2) return;
            // The half-pixel inset keeps the 1 px border on whole pixels and inside the right and
            // bottom edges.
            var rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Brand.FillRounded(g, rect, Scale(14), Brand.Surface);
            Brand.StrokeRounded(g, rect, Scale(14), Brand.Border, 1);

            string[] labels = ShowcaseTexts.Perks;
            LineIcons.Glyph[] glyphs = ShowcaseTexts.PerkGlyphs;
            int inner = Math.Max(0, Width - Scale(PadSide) * 2);
            int gap = Scale(Gap);
            int badge = Scale(Badge);
            if (!_grid)
            {
                // Splits the inner width equally after the gaps. Example: at Width 554 and design
                // height, inner is 522, and four labels give (522 − 36) / 4 = 121 per column.
                int w = Math.Max(0, (inner - gap * (labels.Length - 1)) / labels.Length);
                for (int i = 0; i < labels.Length; i++)
                {
                    int x = Scale(PadSide) + i * (w + gap);
                    int top = Scale(PadTop);
                    PaintBadge(g, glyphs[i], new Rectangle(x, top, badge, badge));
                    int textTop = top + badge + Scale(LabelGap);
                    // The label box runs from below the badge down to the bottom padding, and is
                    // clamped at 0 when the strip is short.
                    int textH = Math.Max(0, Height - Scale(PadBottom) - textTop);
                    PaintLabel(g, labels[i], new Rectangle(x, textTop, w, textH), false);
                }
                return;
            }
            // Example: at Width 554, each of the two cells is (522 − 12) / 2 = 255 wide.
            int cell = Math.Max(0, (inner - gap) / 2);
            for (int i = 0; i < labels.Length; i++)
            {
                // i % 2 picks the column and i / 2 picks the row, so four perks fill the two badge
                // rows counted in GridHeight.
                int x = Scale(PadSide) + (i % 2) * (cell + gap);
                int top = Scale(PadTop) + (i / 2) * (badge + gap);
                PaintBadge(g, glyphs[i], new Rectangle(x, top, badge, badge));
                int textX = x + badge + gap;
                // The label box reaches Scale(4) above and below the badge so that the vertically
                // centred text lines up with it. Its width runs to the end of the cell.
                PaintLabel(g, labels[i],
                    new Rectangle(textX, top - Scale(4), Math.Max(0, x + cell - textX), badge + Scale(8)), true);
            }
        }

        private void PaintBadge(Graphics g, LineIcons.Glyph glyph, Rectangle r)
        {
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height),
                Scale(BadgeRadius), Brand.Neutral);
            // The glyph is centred inside the badge square.
            int gs = Scale(Glyph);
            LineIcons.Draw(g, glyph, new RectangleF(r.X + (r.Width - gs) / 2f,
                r.Y + (r.Height - gs) / 2f, gs, gs), Brand.Text);
        }

        private static void PaintLabel(Graphics g, string text, Rectangle r, bool centered)
        {
            // Nothing is drawn into an empty box, which happens at very narrow widths.
            if (r.Width <= 0 || r.Height <= 0) return;
            // WordBreak lets a label take two rows, and EndEllipsis cuts off anything longer. The
            // grid also centres the label vertically.
            TextRenderer.DrawText(g, text, Brand.FontSmall, r, Brand.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis |
                (centered ? TextFormatFlags.VerticalCenter : TextFormatFlags.Default));
        }
    }
}
