using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // Platform-drawn trust line — centred lines, body-small on the screen bg, the first one
    // carrying a lock glyph. A label grid cell is clipped to its first line and cannot hold more.
    internal sealed class BillingTrustLine : Control
    {
        private int _lineHeight;

        public BillingTrustLine()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(568, 3 * 20);
        }

        // Lays the lines out at the body width; returns the height the parent stacks by.
        public int Arrange(int width)
        {
            // The line height is the font height in layout units plus a 2 px gap. The gap is
            // DPI-scaled only once the handle exists; before that it is a raw 2.
            _lineHeight = Dpi.ToLayout(this, Brand.FontBodySmall.Height) + (IsHandleCreated ? Dpi.Scale(this, 2) : 2);
            // The height is the line height times the number of trust lines, and OnPaint divides
            // it back by the same count to find each row.
            Size = new Size(width, _lineHeight * BillingTexts.TrustLines.Length);
            Invalidate();
            return Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Math.Max stops an empty TrustLines array from dividing by zero; with no lines the
            // loop draws nothing.
            int lineHeight = Height / Math.Max(1, BillingTexts.TrustLines.Length);
            float scale = Dpi.Factor(this);
            for (int i = 0; i < BillingTexts.TrustLines.Length; i++)
            {
                string line = BillingTexts.TrustLines[i];
                Rectangle rect = new Rectangle(0, i * lineHeight, Width, lineHeight);
                if (i == 0)
                {
                    // The lock glyph and its text move as one block, so the two read as a unit.
                    int iconSize = (int)Math.Round(12f * scale);
                    int gap = (int)Math.Round(8f * scale);
                    int textWidth = TextRenderer.MeasureText(g, line, Brand.FontBodySmall,
                        new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    // Centres glyph, gap and text as one block. For example, at width 568 with
                    // icon 12, gap 8 and text 300, left is (568 - 320) / 2 = 124.
                    int left = (Width - iconSize - gap - textWidth) / 2;
                    LineIcons.Draw(g, LineIcons.Glyph.Lock,
                        new RectangleF(left, rect.Y + (lineHeight - iconSize) / 2f, iconSize, iconSize),
                        Brand.TextMuted);
                    TextRenderer.DrawText(g, line, Brand.FontBodySmall,
                        new Rectangle(left + iconSize + gap, rect.Y, textWidth, lineHeight),
                        Brand.TextMuted, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                else
                {
                    TextRenderer.DrawText(g, line, Brand.FontBodySmall, rect,
                        Brand.TextMuted, BackColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
