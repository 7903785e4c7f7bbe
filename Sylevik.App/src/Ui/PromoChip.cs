using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// The promo pill: a rounded chip with a leading device glyph and a short
    /// label, tinted with a thin wash of the accent that deepens on hover and press.
    /// </summary>
    internal sealed class PromoChip : Control
    {
        public const int DesignHeight = 22;

        // design/style.css .promo: padding 4px 12px 4px 8px, gap 8px. The leading
        // device glyph is a stroked rounded screen with a nub at its foot.
        private const int PadLeft = 8, PadRight = 12, Gap = 8;
        private const int GlyphWidth = 8, GlyphHeight = 14;

        // .promo background mixes the accent over the page bg at 10%/16%/24% for
        // rest/hover/pressed: a THIN accent tint, not a gray plate.
        private const double TintRest = 0.10, TintHover = 0.16, TintPressed = 0.24;
        // The label and glyph use the on-primary-container tone, a soft tone of the
        // container teal, NOT the saturated accent.
        public static Color Ink { get { return Brand.OnPrimaryContainer; } }

        private bool _hover, _pressed;

        public PromoChip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            // A clickable pill that never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontSmallBold;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            // This Size replaces any width that FitToText set when Font was assigned above. The
            // chip is refitted on the next Text or Font change.
            Size = new Size(DesignHeight * 4, DesignHeight);
        }

        // Resting background: a very thin accent wash over the page bg (10%).
        public static Color RestBackground { get { return Brand.Mix(Brand.Bg, Brand.Accent, TintRest); } }

        internal static int Scale(int value, int height)
        {
            // Rounds to the nearest pixel, not down: Scale(8, 20) = (160 + 11) / 22 = 7 and
            // Scale(14, 20) = 291 / 22 = 13. At DesignHeight every value comes back unchanged.
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        /// <summary>Pixel width for a given height, so the section header sizes
        /// the chip without waiting for it to be laid out.</summary>
        public int PreferredWidthFor(int height)
        {
            // Uses the same NoPrefix and NoPadding flags as the DrawText call in OnPaint, so the
            // measured width matches what is drawn and an '&' is counted as a literal character.
            int text = TextRenderer.MeasureText(Text ?? string.Empty, Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // At the design height this is 8 + 8 + 8 + text + 12, i.e. 36 px plus the label width.
            return Scale(PadLeft, height) + Scale(GlyphWidth, height)
                + Scale(Gap, height) + text + Scale(PadRight, height);
        }

        /// <summary>Snaps the chip to the width its text needs, so a longer Russian
        /// label such as «Подключить устройство» can never be cut off.</summary>
        public void FitToText()
        {
            int wanted = PreferredWidthFor(Height);
            // Width is only assigned when it differs, so an unchanged label causes no resize or
            // relayout.
            if (Width != wanted) Width = wanted;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // The measured width depends on both Text and Font, so both change handlers refit the
            // chip before repainting.
            FitToText();
            Invalidate();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            FitToText();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // Pressed takes precedence over hover. A disabled chip always shows the resting tint,
            // whatever the mouse state.
            double wash = !Enabled ? TintRest
                : _pressed ? TintPressed
                : _hover ? TintHover
                : TintRest;
            Color ink = Enabled ? Ink : Brand.TextFaint;

            // A thin wash of the accent over the page background, not an opaque
            // overlay and not a gray plate.
            Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), Height / 2f,
                Brand.Mix(Brand.Bg, Brand.Accent, wash));

            int h = Height;
            int padLeft = Scale(PadLeft, h), glyphW = Scale(GlyphWidth, h);
            int glyphH = Scale(GlyphHeight, h);

            // The leading device glyph sits inside the pill and the label starts
            // after it (.promo svg inside a padded pill), in the pill's own ink.
            DrawPhone(g, new RectangleF(padLeft,
                (h - glyphH) / 2f, glyphW, glyphH), ink);

            int textLeft = padLeft + glyphW + Scale(Gap, h);
            // Math.Max keeps the text rectangle from getting a negative width when the chip is
            // narrower than its padding. EndEllipsis then trims the label instead of letting it
            // overflow.
            TextRenderer.DrawText(g, Text ?? string.Empty, Font,
                Rectangle.FromLTRB(textLeft, 0, Math.Max(textLeft, Width - Scale(PadRight, h)), h),
                ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPadding);
        }

        // The device glyph: a stroked rounded screen with a short bar near its top
        // and a filled nub at its foot.
        private static void DrawPhone(Graphics g, RectangleF r, Color color)
        {
            float cx = r.X + r.Width / 2f;
            using (Pen pen = new Pen(color, 1.5f))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;

                // The outline is inset by half the 1.5 px pen width, so the stroke stays inside r
                // rather than being clipped at its edges.
                using (GraphicsPath body = Brand.RoundedRect(
                    new RectangleF(r.X + 0.75f, r.Y + 0.75f, r.Width - 1.5f, r.Height - 1.5f),
                    r.Width * 0.25f))
                {
                    g.DrawPath(pen, body);
                }

                // The bar sits 20% down from the top and spans 36% of the glyph width, centred on
                // cx.
                float nubY = r.Y + r.Height * 0.2f;
                g.DrawLine(pen, cx - r.Width * 0.18f, nubY, cx + r.Width * 0.18f, nubY);
            }

            // The nub is a filled dot low on the screen.
            using (SolidBrush fill = new SolidBrush(color))
            {
                // The diameter has a 1.5 px floor so the dot stays visible at small heights. At
                // width 8 it is 1.76 px.
                float d = Math.Max(1.5f, r.Width * 0.22f);
                g.FillEllipse(fill, cx - d / 2f, r.Bottom - r.Height * 0.2f - d / 2f, d, d);
            }
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Both flags are cleared here so that re-enabling the chip does not bring back a hover
            // or press left over from before it was disabled.
            _hover = false;
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            // Leaving the chip also drops the pressed state, so dragging off while the button is
            // held does not leave it drawn as pressed.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed state, but releasing any button clears it.
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressed = false;
            Invalidate();
        }
    }
}
