/*
 * Draws word-wrapped text straight onto the control with TextRenderer, optionally centred, and
 * mirrors the text into AccessibleName. Two static helpers measure text: MeasureFor gives the
 * wrapped height at a given width, and BalancedWidth narrows a width as far as it can without
 * adding lines.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Строка текста, которая рисуется сама через <see cref="TextRenderer"/> вместо <see cref="Label"/>,
    /// с переносом по словам и, по желанию, выравниванием по центру.
    /// </summary>
    internal sealed class PlainText : Control
    {
        /// <summary>
        /// WordBreak wraps at the control's width; NoPrefix shows '&amp;' literally.
        /// </summary>
        private const TextFormatFlags Flags = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
            TextFormatFlags.NoPadding;

        private bool _centered;

        public PlainText()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
        }

        public bool Centered
        {
            get { return _centered; }
            set
            {
                _centered = value;
                Invalidate();
            }
        }

        internal static int MeasureFor(Control owner, string text, Font font, int width)
        {
            return ContentView.MeasureTextFor(owner, text, font, width);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Keeps the accessible name equal to the visible text.
            AccessibleName = Text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clears with BackColor first because the control paints every pixel itself.
            e.Graphics.Clear(BackColor);
            TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Font, ClientRectangle,
                ForeColor, BackColor, _centered ? Flags | TextFormatFlags.HorizontalCenter : Flags);
        }

        /// <summary>
        /// Наименьшая ширина, на которой текст занимает не больше высоты, чем на указанной.
        /// </summary>
        internal static int BalancedWidth(Control owner, string text, Font font, int width)
        {
            // Empty text or a width of 2 or less returns the width unchanged.
            if (string.IsNullOrEmpty(text) || width <= 2)
            {
                return width;
            }

            int lines = ContentView.MeasureTextFor(owner, text, font, width);
            // The height of one line, used to detect text that already fits on a single line.
            int single = ContentView.MeasureTextFor(owner, "Ag", font, width);
            if (lines <= single)
            {
                return width; // Текст укладывается в одну строку и выравнивать нечего
            }

            // Binary search between width/2 and width: high always keeps the height at or below
            // the original, so the result is never under width/2 + 1. Example: width 300 with two
            // lines; if 225 still gives two lines, high becomes 225, and so on.
            int low = width / 2;
            int high = width;
            while (high - low > 1)
            {
                int middle = (low + high) / 2;
                if (ContentView.MeasureTextFor(owner, text, font, middle) <= lines)
                {
                    high = middle;
                }
                else
                {
                    low = middle;
                }
            }

            return high;
        }
    }
}
