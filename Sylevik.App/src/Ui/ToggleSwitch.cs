/*
 * Draws an on/off switch: a rounded track whose colour follows the checked, hover and enabled
 * states, with a white knob at the left or right end. A left click or the Space key flips Checked,
 * whose setter repaints and raises CheckedChanged only on a real change. Hover, enabled and focus
 * changes just update state and invalidate, so all drawing happens in OnPaint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class ToggleSwitch : Control
    {
        public const int DefaultWidth = 46;
        private const int DefaultHeight = 26;

        private bool _checked;
        private bool _hover;

        public event EventHandler CheckedChanged;

        /// <summary>
        /// Owner-drawn, double-buffered and redrawn on resize. It is also selectable, so it can
        /// take focus and be toggled from the keyboard.
        /// </summary>
        public ToggleSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            Size = new Size(DefaultWidth, DefaultHeight);
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                // Setting the same value does nothing, so CheckedChanged fires only on actual
                // changes, and a handler that re-sets the current value does not trigger it again.
                if (_checked == value)
                {
                    return;
                }
                _checked = value;
                Invalidate();
                EventHandler handler = CheckedChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Disabled takes priority over checked and hover and returns a faded off colour. Hover
        /// lightens the accent when on and darkens the off colour when off.
        /// </summary>
        internal static Color TrackColor(bool on, bool hover, bool enabled)
        {
            if (!enabled)
            {
                return Brand.Mix(Brand.Surface, Brand.ToggleOff, 0.6);
            }
            if (on)
            {
                return hover ? Brand.Lighten(Brand.Accent, 0.08) : Brand.Accent;
            }
            return hover ? Brand.Darken(Brand.ToggleOff, 0.05) : Brand.ToggleOff;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // The track is inset half a pixel and is one pixel smaller, keeping its outline inside
            // the client area. A radius of half the height gives fully round ends.
            RectangleF track = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            float radius = track.Height / 2f;
            Brand.FillRounded(g, track, radius, TrackColor(_checked, _hover, Enabled));

            // The knob is a circle 4 pixels in from the top and from the active end. At the
            // default 46 x 26 it is 18 across, sitting at x = 4 when off and at 46 - 4 - 18 = 24
            // when on.
            float knobSize = Height - 8f;
            float knobX = _checked ? Width - 4f - knobSize : 4f;
            RectangleF knob = new RectangleF(knobX, 4f, knobSize, knobSize);
            using (SolidBrush fill = new SolidBrush(Enabled ? Color.White : Brand.Mix(Color.White, Brand.Neutral, 0.5)))
            {
                g.FillEllipse(fill, knob);
            }

            // The focus ring sits 2 pixels inside the track. It is translucent white on the accent
            // track when on and translucent accent on the off track.
            if (Focused)
            {
                RectangleF inner = RectangleF.Inflate(track, -2f, -2f);
                Brand.StrokeRounded(g, inner, inner.Height / 2f, _checked ? Brand.Alpha(Color.White, 150) : Brand.Alpha(Brand.Accent, 130), 1.4f);
            }
        }

        /// <summary>
        /// Disabling clears hover, drops the hand cursor and takes the switch out of the tab order;
        /// enabling restores the cursor and tab stop.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            _hover = false;
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            TabStop = Enabled;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            // Hover is recorded only when the switch is enabled.
            _hover = Enabled;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only an enabled left button toggles. Focusing first makes the focus ring show along
            // with the new state.
            if (e.Button != MouseButtons.Left || !Enabled)
            {
                return;
            }
            Focus();
            Checked = !Checked;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Space toggles the switch, and SuppressKeyPress stops the matching KeyPress event.
            if (e.KeyCode == Keys.Space)
            {
                e.SuppressKeyPress = true;
                Checked = !Checked;
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // Focus changes only repaint, to show or hide the ring drawn in OnPaint.
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            Invalidate();
        }
    }
}
