/*
 * Paints a numbered marker: a filled accent circle with a centred number. It can be used as its
 * own non-focusable control, or other painting code can call the static Draw method directly with
 * any box and number. Setting Number repaints the control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // A 22px accent circle carrying a step number — a numbered sequence marker. Text-based, never asset-based.
    internal sealed class StepNumber : Control
    {
        // The marker is 22px.
        internal const int Diameter = 22;

        private int _number = 1;

        public StepNumber()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Size = new Size(Diameter, Diameter);
        }

        public int Number
        {
            get { return _number; }
            set { _number = value; Invalidate(); }
        }

        internal static void Draw(Graphics g, RectangleF box, int number, Color background)
        {
            float diameter = Math.Min(box.Width, box.Height);
            // The circle takes the shorter side of the box and is centred along the longer one;
            // for example, a 30×22 box gives a 22px circle at X + 4.
            RectangleF circle = new RectangleF(box.X + (box.Width - diameter) / 2f, box.Y + (box.Height - diameter) / 2f, diameter, diameter);
            Brand.PrepareGraphics(g);
            using (SolidBrush fill = new SolidBrush(Brand.AccentSoft)) g.FillEllipse(fill, circle);
            // The number is formatted with the invariant culture, so the text does not depend on
            // the current culture. The circle's own fill is passed as the text background, so
            // glyph edges blend into the circle.
            TextRenderer.DrawText(g, number.ToString(System.Globalization.CultureInfo.InvariantCulture), Brand.FontPill,
                Rectangle.Round(circle), Brand.Accent, Brand.AccentSoft,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // The whole client area is passed as the box, so a non-square control still gets a
            // round marker sized to its shorter side.
            Draw(e.Graphics, new RectangleF(0, 0, Width, Height), _number, BackColor);
        }
    }
}
