/*
 * Thin rounded progress bar whose fill colour warns when under 10% remains. The empty state
 * switches the track to a danger colour and draws no fill.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class TrafficBar : Control
    {
        private double _fraction;
        private bool _empty;

        public TrafficBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Height = 4;
        }

        public double Fraction
        {
            get { return _fraction; }
            set
            {
                // NaN becomes 0 and values are clamped to [0,1]; changes under 0.0001 skip the
                // repaint.
                double clamped = double.IsNaN(value) ? 0 : Math.Max(0, Math.Min(1, value));
                if (Math.Abs(clamped - _fraction) < 0.0001) return;
                _fraction = clamped;
                Invalidate();
            }
        }

        public bool Empty
        {
            get { return _empty; }
            set
            {
                if (_empty == value) return;
                _empty = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            PaintBar(g, new Rectangle(0, 0, Width, Height), _fraction, _empty);
        }

        /// <summary>
        /// Static so the same bar can be drawn into other surfaces. It clamps the fraction on its
        /// own, independent of the property.
        /// </summary>
        internal static void PaintBar(Graphics g, Rectangle bounds, double fraction, bool empty)
        {
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            double clamped = double.IsNaN(fraction) ? 0 : Math.Max(0, Math.Min(1, fraction));
            float radius = bounds.Height / 2f;
            RectangleF track = new RectangleF(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            Brand.FillRounded(g, track, radius, empty ? Brand.DangerTrack : Brand.Track);

            float fillWidth = (float)(bounds.Width * clamped);
            // Fill is skipped until it is at least as wide as the bar is tall, so its rounded ends
            // fit. Example: width 200, height 4, fraction 0.01 gives 2 < 4, so nothing is drawn.
            if (!empty && fillWidth >= bounds.Height)
            {
                Color color = clamped < 0.1 ? Brand.Warn : Brand.Accent;
                Brand.FillRounded(g, new RectangleF(bounds.X, bounds.Y, fillWidth, bounds.Height),
                    radius, color);
            }
        }
    }
}
