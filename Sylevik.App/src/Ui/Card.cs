/*
 * Paints a rounded surface inset from every edge by the shadow spread, with an optional shadow and
 * border. ShadowSpread and InnerPad both go through ApplyPadding, so Padding stays their sum, and
 * SurfaceBounds uses the same spread, so layout and painting agree. Geometry setters invalidate;
 * SurfaceColor and ShowShadow do not, so changes to them show on the next repaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // Rounded container with an optional drop shadow. Children stay inside the
    // raised SurfaceBounds because the control pads clear of the shadow margin.
    internal class Card : Panel
    {
        public const int DefaultShadowSpread = 6;

        public const int TilePad = 24;

        public Card()
        {
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Brand.Bg;
            SurfaceColor = Brand.Surface;
            // Set through the field, not the property, so a new card starts with no border.
            _borderColor = Brand.Border;
            ShowShadow = false;
            ApplyPadding();
        }

        // The card fill.
        public Color SurfaceColor { get; set; }

        private Color _borderColor;
        public Color BorderColor
        {
            get { return _borderColor; }
            // Assigning any colour also turns the border on.
            set { _borderColor = value; _bordered = true; Invalidate(); }
        }

        private bool _bordered;
        public bool Bordered
        {
            get { return _bordered; }
            set { _bordered = value; Invalidate(); }
        }

        // Off by default: cards read flat instead of floating.
        public bool ShowShadow { get; set; }

        private int _cornerRadius = 14;
        public int CornerRadius
        {
            get { return _cornerRadius; }
            set { _cornerRadius = value; Invalidate(); }
        }

        private int _shadowSpread = DefaultShadowSpread;
        public int ShadowSpread
        {
            get { return _shadowSpread; }
            // Negative values clamp to 0, which makes the surface fill the whole control.
            set { _shadowSpread = Math.Max(0, value); ApplyPadding(); Invalidate(); }
        }

        private int _innerPad = 16;
        public int InnerPad
        {
            get { return _innerPad; }
            set { _innerPad = Math.Max(0, value); ApplyPadding(); Invalidate(); }
        }

        public Rectangle SurfaceBounds
        {
            // Example: a 200x100 card with spread 6 gives (6,6)-(194,94), a 188x88 surface.
            get { return Rectangle.FromLTRB(_shadowSpread, _shadowSpread, Width - _shadowSpread, Height - _shadowSpread); }
        }

        /// <summary>
        /// Example: spread 6 plus inner pad 16 gives 22 on every side.
        /// </summary>
        private void ApplyPadding() { Padding = new Padding(_shadowSpread + _innerPad); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            Rectangle s = SurfaceBounds;
            // Also catches negative sizes when the control is smaller than twice the spread.
            if (s.Width <= 1 || s.Height <= 1) return;
            RectangleF srect = new RectangleF(s.X + 0.5f, s.Y + 0.5f, s.Width - 1f, s.Height - 1f);
            if (ShowShadow)
            {
                Brand.DropShadow(g, srect, CornerRadius, _shadowSpread, 90);
            }
            Brand.FillRounded(g, srect, CornerRadius, SurfaceColor);
            if (_bordered)
            {
                // Stroked on the unshifted rectangle, one pixel wider than the fill.
                Brand.StrokeRounded(g, new RectangleF(s.X, s.Y, s.Width, s.Height), CornerRadius, BorderColor, 1f);
            }
            // Called last, so Paint handlers draw over the card.
            base.OnPaint(e);
        }
    }
}
