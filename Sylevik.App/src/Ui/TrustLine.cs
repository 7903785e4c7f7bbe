using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// A quiet content-column line: a line lock + subtle text (FontSmall by default).
    /// The same control serves every reassurance line in the flow; Centered, it is the
    /// payment-button legend (opaque centered text, lock 12 px, 8 px gap, one line when
    /// it fits the width, otherwise split after its first " — ").
    /// </summary>
    internal sealed class TrustLine : Control
    {
        internal const int GlyphSize = 14;
        internal const int TextInset = 22;
        internal const int GlyphTop = 1;
        /// <summary>
        /// The control used for DPI in S and Arrange. While it has no handle, S returns unscaled
        /// design values.
        /// </summary>
        private readonly Control _owner;
        private Font _textFont;
        internal const int CenteredGlyph = 12;
        internal const int CenteredGap = 8;

        public TrustLine(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            // The default text contains " — ", so Centered mode can split it.
            Text = "Оплата проходит на странице платёжного провайдера — приложение не видит и не хранит данные карты.";
            Size = new Size(554, 32);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            AccessibleName = Text;
            Invalidate();
        }

        private int S(int value) { return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value; }

        /// <summary>Payment-button legend mode: opaque centered text, lock left and centered.</summary>
        public bool Centered { get; set; }

        /// <summary>Text font; defaults to Brand.FontSmall.</summary>
        public Font TextFont { get { return _textFont ?? Brand.FontSmall; } set { _textFont = value; Invalidate(); } }

        /// <summary>Splits the resolved string after its first em-dash (the contractual break);
        /// everything else stays single-line.</summary>
        internal static string[] SplitAtDash(string text)
        {
            // Splits only at the first occurrence; the dash stays on the first line. "A — B" gives
            // "A —" and "B". Null gives a single empty line.
            int i = (text ?? string.Empty).IndexOf(" — ", StringComparison.Ordinal);
            return i < 0 ? new string[] { text ?? string.Empty }
                         : new[] { text.Substring(0, i + 2), text.Substring(i + 3) };
        }

        /// <summary>Single line when one line plus lock/gap insets fits the given width; two lines (split after the dash) when not.</summary>
        private bool FitsOneLineCentered(int width)
        {
            int textW = TextRenderer.MeasureText(Text ?? string.Empty, TextFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // 20 = CenteredGlyph + CenteredGap, scaled on this control itself.
            return Dpi.Scale(this, 20) + textW <= width;   // 12 lock + 8 gap inset
        }

        /// <summary>Height for the given width: the wrapped text height (at least 15), or one or two rows when centered.</summary>
        public int Arrange(int width)
        {
            if (Centered)
            {
                float f = Dpi.Factor(_owner ?? (Control)this);
                // Without an owner handle, the width is multiplied by the factor before comparing.
                int layoutWidth = _owner != null && _owner.IsHandleCreated ? width : Dpi.Scale(width, f);
                int one = TextRenderer.MeasureText(Text ?? string.Empty, TextFont, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;   // layout px
                // Same one-line test as FitsOneLineCentered, so the reserved height and the
                // painted line count agree.
                bool single = Dpi.Scale(20, f) + one <= layoutWidth;   // 12 lock + 8 gap, layout px
                int rowH = Dpi.ToLayout(_owner, TextFont.Height);
                // Two rows with a 2 px gap, the same pitch PaintCentered uses.
                return single ? rowH : rowH * 2 + S(2);
            }
            // The text area starts after the 22 px lock inset.
            int textWidth = Math.Max(0, width - S(TextInset));
            // Never below 15, even with empty text, so the lock still has a row.
            return Math.Max(string.IsNullOrEmpty(Text) || textWidth <= 0 ? 0
                : ContentView.MeasureTextFor(_owner, Text, TextFont, textWidth), S(15));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (Centered) { PaintCentered(g); return; }
            // Line lock at the left edge, text starting at TextInset.
            int glyph = Dpi.Scale(this, GlyphSize);
            LineIcons.Draw(g, LineIcons.Glyph.Lock,
                new RectangleF(0, Dpi.Scale(this, GlyphTop), glyph, glyph), Brand.TextSubtle);
            int inset = Dpi.Scale(this, TextInset);
            var textRect = new Rectangle(inset, 0, Math.Max(0, Width - inset), Height);
            if (textRect.Width <= 0 || string.IsNullOrEmpty(Text)) return;
            TextRenderer.DrawText(g, Text, TextFont, textRect, Brand.TextSubtle,
                ContentView.FlagsFor(Text, TextFont, textRect.Width) | TextFormatFlags.Default);
        }

        /// <summary>Opaque legend: lock + gap before the first line, each line centered.</summary>
        private void PaintCentered(Graphics g)
        {
            if (string.IsNullOrEmpty(Text)) return;
            // Text without " — " stays on one line even when it is wider than the control.
            string[] lines = FitsOneLineCentered(Width) ? new[] { Text } : SplitAtDash(Text);
            int glyph = Dpi.Scale(this, CenteredGlyph);
            int gap = Dpi.Scale(this, CenteredGap);
            int lineH = TextFont.Height;
            var size = new Size(int.MaxValue, int.MaxValue);
            for (int i = 0; i < lines.Length; i++)
            {
                int top = i * (lineH + Dpi.Scale(this, 2));
                int w = TextRenderer.MeasureText(g, lines[i], TextFont, size, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                // Only the first line reserves room for the lock and gap; later lines center on
                // their own width.
                int content = w + (i == 0 ? glyph + gap : 0);
                // Clamped at 0, so over-wide content starts at the left edge.
                int left = Math.Max(0, (Width - content) / 2);
                if (i == 0)
                {
                    LineIcons.Draw(g, LineIcons.Glyph.Lock,
                        new RectangleF(left, top + (lineH - glyph) / 2f, glyph, glyph), Brand.TextMuted);
                    left += glyph + gap;
                }
                // Painted opaque on BackColor with 2 px slack beyond the measured width.
                TextRenderer.DrawText(g, lines[i], TextFont, new Rectangle(left, top, w + 2, lineH),
                    Brand.TextMuted, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }
}
