/*
 * Implements a vertical scrollbar whose Value stays within 0..ReachableMaximum, so scrolling stops
 * with the last page filling the view. Thumb length and position are derived on each paint from
 * Height, LargeChange and Value, and the mouse handlers map pointer positions back through the
 * same formulas. Pressing the thumb starts a captured drag that lasts until mouse up, and pressing
 * the track pages by LargeChange. Every change, from code or the mouse, goes through the Value
 * setter, which clamps, repaints and raises ValueChanged.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// A thin, rounded scrollbar painted in the brand's muted greys (see
    /// <c>Brand</c>) instead of the default Windows chrome. It paints its own
    /// track and thumb in <c>OnPaint</c>.
    /// </summary>
    internal sealed class ThinScrollBar : Control
    {
        public const int DefaultWidth = 10;
        /// <summary>
        /// The thumb is 6px wide and OnPaint centres it in the control's width.
        /// </summary>
        private const int ThumbThickness = 6;
        /// <summary>
        /// Lower bound on thumb length in pixels, so the thumb stays grabbable when the content is
        /// long.
        /// </summary>
        private const int MinThumb = 28;

        private int _value;
        private int _maximum = 100;
        private int _largeChange = 10;
        private int _smallChange = 1;
        private bool _hover;
        private bool _dragging;
        private int _dragOffset;

        public ThinScrollBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            TabStop = false;
            Width = DefaultWidth;
            BackColor = Brand.Bg;
        }

        public event EventHandler ValueChanged;

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                // Negative values become 0, and reassigning Value re-clamps the current value to
                // the new limit, which can raise ValueChanged.
                _maximum = Math.Max(0, value);
                Value = _value;
                Invalidate();
            }
        }

        public int LargeChange
        {
            get { return _largeChange; }
            set
            {
                // Kept at least 1, which also keeps the ThumbHeight extent positive. A larger page
                // lowers ReachableMaximum, so Value is re-clamped the same way.
                _largeChange = Math.Max(1, value);
                Value = _value;
                Invalidate();
            }
        }

        public int SmallChange
        {
            get { return _smallChange; }
            set { _smallChange = Math.Max(1, value); }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                int clamped = Clamp(value);
                // An unchanged clamped value returns early, so repeated assignments neither
                // repaint nor raise ValueChanged.
                if (clamped == _value)
                {
                    return;
                }
                _value = clamped;
                Invalidate();
                EventHandler handler = ValueChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        private int ReachableMaximum
        {
            // Example: Maximum 100 and LargeChange 10 give 91. Maximum 5 and LargeChange 10 give
            // 0, and then the bar paints only its background and ignores presses.
            get { return Math.Max(0, _maximum - _largeChange + 1); }
        }

        private int Clamp(int value)
        {
            if (value < 0)
            {
                return 0;
            }

            int limit = ReachableMaximum;
            return value > limit ? limit : value;
        }

        private int TrackHeight
        {
            get { return Math.Max(1, Height); }
        }

        private int ThumbHeight
        {
            get
            {
                // Thumb length is the visible fraction of the track. Example: Height 200,
                // ReachableMaximum 91 and LargeChange 10 give extent 101 and raw round(200 * 10 /
                // 101) = 20, which is raised to MinThumb 28.
                int extent = ReachableMaximum + _largeChange;
                if (extent <= 0)
                {
                    return TrackHeight;
                }

                int raw = (int)Math.Round(TrackHeight * ((double)_largeChange / extent));
                return Math.Max(MinThumb, Math.Min(TrackHeight, raw));
            }
        }

        private int ThumbTop
        {
            get
            {
                int limit = ReachableMaximum;
                if (limit <= 0)
                {
                    return 0;
                }

                // Maps Value linearly over the track length left after the thumb. Example: Height
                // 200, thumb 28, Value 45 and limit 91 give round(172 * 45 / 91) = 85.
                return (int)Math.Round((TrackHeight - ThumbHeight) * ((double)_value / limit));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            if (ReachableMaximum <= 0)
            {
                return;
            }

            float x = (Width - ThumbThickness) / 2f;
            const float radius = 3f;

            RectangleF track = new RectangleF(x, 0.5f, ThumbThickness, TrackHeight - 1f);
            Brand.FillRounded(g, track, radius, Brand.Neutral);

            RectangleF thumb = new RectangleF(x, ThumbTop + 0.5f, ThumbThickness, Math.Max(2f, ThumbHeight - 1f));
            Color color = _dragging
                ? Brand.TextSubtle
                : (_hover
                    ? Brand.Mix(Brand.BorderStrong, Brand.TextSubtle, 0.7)
                    : Brand.Mix(Brand.BorderStrong, Brand.TextFaint, 0.55));
            Brand.FillRounded(g, thumb, radius, color);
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
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || ReachableMaximum <= 0)
            {
                return;
            }

            int top = ThumbTop;
            if (e.Y >= top && e.Y < top + ThumbHeight)
            {
                _dragging = true;
                // The offset keeps the grab point fixed under the pointer for the whole drag.
                _dragOffset = e.Y - top;
                // Capture keeps mouse moves arriving while the pointer is outside the control.
                Capture = true;
                Invalidate();
            }
            else
            {
                // Outside the thumb the value pages by LargeChange toward the click, and the Value
                // setter clamps it at either end.
                Value = e.Y < top ? _value - _largeChange : _value + _largeChange;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging)
            {
                return;
            }

            // When the thumb fills the whole track there is no distance to map a position onto.
            int track = TrackHeight - ThumbHeight;
            if (track <= 0)
            {
                return;
            }

            int top = e.Y - _dragOffset;
            // This is the inverse of ThumbTop. With the numbers above, a thumb top of 85 gives
            // round(91 * 85 / 172) = 45. Tops above or below the track are clamped by Value.
            Value = (int)Math.Round(ReachableMaximum * ((double)top / track));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_dragging)
            {
                return;
            }

            _dragging = false;
            Capture = false;
            Invalidate();
        }
    }
}
