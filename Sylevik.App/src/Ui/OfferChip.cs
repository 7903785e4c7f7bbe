/*
 * Draws its Text as a rounded pill in the soft and strong accent colours on a non-focusable,
 * double-buffered control, and keeps the accessible name in step with the text. LayoutWidth gives
 * the host the width to use: the measured text width converted with Dpi.ToLayout, plus a scaled
 * DesignHeight as padding for both sides together.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class OfferChip : Control
    {
        public const int DesignHeight = 24;
        internal const int PadX = 12;

        public OfferChip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(200, DesignHeight);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            Invalidate();
        }

        /// <summary>Auto-grown width for a text at the current DPI (12 px inset each side).</summary>
        internal static int LayoutWidth(Control owner, string text, Func<int, int> s)
        {
            // Null or empty text yields width 0, so the host can collapse the chip.
            if (string.IsNullOrEmpty(text)) return 0;
            int textW = TextRenderer.MeasureText(text, Brand.FontSmallSemibold, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Example: with s as identity and a text measuring 100 px, the result is
            // Dpi.ToLayout(owner, 100) + 24, which leaves 12 on each side.
            return Dpi.ToLayout(owner, textW) + s(DesignHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The background is still cleared. Only the pill is skipped when the control is 2 px
            // or less in either direction or has no text.
            if (Width <= 2 || Height <= 2 || string.IsNullOrEmpty(Text)) return;
            Brand.DrawPill(g, new Rectangle(0, 0, Width, Height), Text,
                Brand.FontSmallSemibold, Brand.AccentSoft, Brand.Accent, false);
        }
    }
}
