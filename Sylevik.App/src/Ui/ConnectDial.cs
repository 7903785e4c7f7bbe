using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // The Home dial: a small, circular readout of the connection state. The
    // round core is the whole button - only a click that starts inside the
    // disc raises Click; there is no separate button.
    //
    // The ring, core and glyph are drawn once into a cached bitmap at the
    // control's size. While connecting or disconnecting only the runner arc
    // moves, on a timer tick that invalidates just the ring's bounds.
    internal sealed class ConnectDial : Control
    {
        // The visual is authored at 216 px; stroke widths and offsets scale from it.
        internal const float DesignSide = 216f;
        /// <summary>
        /// These values are in 216 px design units and are multiplied by _scale when drawn.
        /// </summary>
        private const float ShapeUnits = 6.5f;
        private const float TrackUnits = 5f;
        private const float EdgeUnits = 7f;
        private const float CoreGapUnits = 13f;
        internal const int ErrorDashes = 12;
        private const float ErrorDashFill = 0.55f;

        private readonly Timer _animation;
        private UiConnectionState _state;
        private bool _alarm;
        private float _angle;                 // start angle of the ring segment

        private bool _hover;
        private bool _pressed;                // visual feedback only
        private bool _pressStartedInside;     // the disc is a button only on a full click

        private Bitmap _backdrop;             // cached ring canvas at the current size
        private Pen _runnerPen;               // rebuilt whenever the cache is dropped
        private SolidBrush _veilBrush;        // disabled veil, rebuilt when the back color changes
        private RectangleF _ringRect;         // ring stroke rect in control space
        private float _ring;                  // stroke width in px, scaled with the control
        private Rectangle _ringBounds;        // invalidation rect for one tick
        private float _scale = 1f;                // scale factor from the 216 design to this size

        public ConnectDial()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Clicks on the dial never take keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            Size = new Size(168, 168);
            BackColor = Brand.Bg;
            Cursor = Cursors.Default;
            // At 50 ms per tick and 14 degrees per step, the runner turns 280 degrees per second,
            // about 1.3 s per lap.
            _animation = new Timer { Interval = 50 };
            _animation.Tick += OnAnimationTick;
        }

        public UiConnectionState State
        {
            get { return _state; }
            set
            {
                // A repeated value returns early, so the runner position is not reset.
                if (_state == value) return;
                _state = value;
                // GDI+ angles run clockwise from 3 o'clock, so -90 starts the runner at 12
                // o'clock.
                _angle = -90f;
                // The halo, track colour, core and runner pen all depend on the state, and they
                // live in the cache.
                DropCache();
                SyncAnimation();
                Invalidate();
            }
        }

        // Warning cue: turns the core red while disconnected.
        public bool Alarm
        {
            get { return _alarm; }
            set
            {
                if (_alarm == value) return;
                _alarm = value;
                // The alarm colour is baked into the cached core.
                DropCache();
                Invalidate();
            }
        }

        // 0 derives the width from the control size.
        public float RingWidth { get; set; }

        private bool IsAnimated
        {
            get { return _state == UiConnectionState.Connecting || _state == UiConnectionState.Disconnecting; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Controls under 40 px on the short side only get the back colour.
            if (Math.Min(Width, Height) < 40)
            {
                // Mid form-creation sizing. Drawing here caches a tiny bitmap that
                // makes a false first frame; wait for the real size.
                g.Clear(BackColor);
                return;
            }

            EnsureBackdrop();
            if (_backdrop == null)
            {
                // The bitmap could not be created: leave the background plain.
                g.Clear(BackColor);
                return;
            }

            // The bitmap always matches the control size, so it is copied 1:1.
            g.DrawImageUnscaled(_backdrop, 0, 0);

            // The runner is drawn straight onto the screen graphics, so it
            // prepares that graphics itself.
            if (IsAnimated)
            {
                // The screen graphics is prepared only when something is drawn on it directly.
                Brand.PrepareGraphics(g);
                DrawRunner(g);
            }

            // Disabled veil over the whole control.
            if (!Enabled)
            {
                // ToArgb compares only the colour values. The brush is rebuilt when BackColor
                // changes.
                if (_veilBrush == null
                    || _veilBrush.Color.ToArgb() != Color.FromArgb(112, BackColor).ToArgb())
                {
                    if (_veilBrush != null) _veilBrush.Dispose();
                    _veilBrush = new SolidBrush(Color.FromArgb(112, BackColor));
                }
                g.FillRectangle(_veilBrush, ClientRectangle);
            }
        }

        private void EnsureBackdrop()
        {
            // The cache is reused while its size still matches the control. Every other visual
            // change goes through DropCache.
            if (_backdrop != null && _backdrop.Width == Width && _backdrop.Height == Height) return;
            if (_backdrop != null) _backdrop.Dispose();

            _backdrop = UiFrame.TryCreate(Width, Height, PixelFormat.Format32bppArgb, "connect_dial");

            if (_backdrop == null)
            {
                return;
            }

            // Every dimension below derives from the real size. The 216 design is
            // only a unit for stroke widths and offsets.
            int side = Math.Min(Width, Height);
            // For example, a 168 px dial gives k = 0.778, a ring stroke of 5.06, a ring radius of
            // 84 - 5.44 = 78.56 and a core radius of 78.56 - 10.11 = 68.44.
            float k = side / DesignSide;
            _scale = k;
            // RingWidth is read only here, so a new value shows after the next cache drop.
            _ring = RingWidth > 0 ? RingWidth : Math.Max(2.5f, ShapeUnits * k);
            float ringRadius = (side / 2f) - (EdgeUnits * k);
            float cx = Width / 2f;
            float cy = Height / 2f;
            _ringRect = new RectangleF(cx - ringRadius, cy - ringRadius, ringRadius * 2f, ringRadius * 2f);
            // The invalidation rect is inflated by twice the stroke so the round caps and
            // antialiasing repaint fully.
            _ringBounds = Rectangle.Ceiling(RectangleF.Inflate(_ringRect, _ring * 2f, _ring * 2f));

            // The core sits a gap inside the ring.
            float coreRadius = ringRadius - (CoreGapUnits * k);
            // The core radius never drops below 12 px.
            if (coreRadius < 12f) coreRadius = 12f;

            // Pressed shrinks the core slightly, hover grows it.
            if (Enabled)
            {
                // Hover and press sizes are baked into the cache, which is why the mouse handlers
                // drop it.
                if (_pressed) coreRadius *= 0.978f;
                else if (_hover) coreRadius *= 1.015f;
            }

            using (Graphics bg = Graphics.FromImage(_backdrop))
            {
                Brand.PrepareGraphics(bg);
                bg.Clear(BackColor);
                // Order matters: each later layer paints over the ones before it.
                DrawHalo(bg, cx, cy, ringRadius);
                DrawTrack(bg, _ringRect, _ring);
                DrawStateShape(bg, _ringRect, _ring, cx, cy, ringRadius);
                DrawCore(bg, cx, cy, coreRadius);
                DrawPowerGlyph(bg, cx, cy, coreRadius);
            }
        }

        // Dimensions live in the cache, so anything that moves them must drop it.
        private void DropCache()
        {
            if (_backdrop != null)
            {
                _backdrop.Dispose();
                _backdrop = null;
            }
            if (_runnerPen != null) { _runnerPen.Dispose(); _runnerPen = null; }
        }

        // Soft green glow behind the dial, only while connected.
        private void DrawHalo(Graphics g, float cx, float cy, float ringRadius)
        {
            if (_state != UiConnectionState.Connected) return;
            Color glow = Brand.SuccessFrom;
            float haloRadius = ringRadius + 10f;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(cx - haloRadius, cy - haloRadius,
                    haloRadius * 2f, haloRadius * 2f);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterColor = Brand.Alpha(glow, 44);
                    brush.SurroundColors = new[] { Brand.Alpha(glow, 0) };
                    brush.CenterPoint = new PointF(cx, cy);
                    // The centre colour holds over the inner 62 % before fading to transparent at
                    // the edge.
                    brush.FocusScales = new PointF(0.62f, 0.62f);
                    g.FillPath(brush, path);
                }
            }
        }

        private void DrawTrack(Graphics g, RectangleF ringRect, float ring)
        {
            Color trackColor;
            if (IsAnimated)
                trackColor = _state == UiConnectionState.Connecting ? Brand.AccentSoft : Brand.Track;
            else
                trackColor = Brand.Track;
            // The track has its own width, never below 2 px, independent of RingWidth.
            using (Pen track = new Pen(trackColor, Math.Max(2f, TrackUnits * _scale)))
            {
                g.DrawEllipse(track, ringRect);
            }
        }

        // The resting ring for Connected and Error. The other states show only
        // the track, which the animated runner rides.
        private void DrawStateShape(Graphics g, RectangleF ringRect, float ring,
            float cx, float cy, float ringRadius)
        {
            switch (_state)
            {
                case UiConnectionState.Connected:
                    using (Pen ok = new Pen(Brand.Success, ring))
                    {
                        g.DrawEllipse(ok, ringRect);
                    }
                    break;

                case UiConnectionState.Error:
                    // Twelve dashes at 30 degrees.
                    float dashStride = 30f;
                    // Each dash covers 16.5 degrees and leaves a 13.5 degree gap. The dashes are
                    // centred on -90 + i * 30, and twelve of them fill 360 degrees.
                    float dashArc = dashStride * ErrorDashFill;
                    using (Pen err = new Pen(Brand.Danger, ring))
                    {
                        err.StartCap = LineCap.Round;
                        err.EndCap = LineCap.Round;
                        for (int i = 0; i < ErrorDashes; i++)
                        {
                            g.DrawArc(err, ringRect, -90f + (i * dashStride) - dashArc / 2f, dashArc);
                        }
                    }
                    break;
            }
        }

        // Connecting runs a quarter arc in the gradient start colour; Disconnecting
        // runs a shorter muted arc in the opposite direction.
        private void DrawRunner(Graphics g)
        {
            bool steel = _state == UiConnectionState.Connecting;
            // The pen colour is fixed when it is created. A state change drops the pen, so it
            // matches again.
            if (_runnerPen == null)
            {
                _runnerPen = new Pen(steel ? Brand.GradientFrom : Brand.TextMuted, _ring)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round
                };
            }
            // Negating the angle makes Disconnecting travel anticlockwise.
            g.DrawArc(_runnerPen, _ringRect,
                steel ? _angle : -_angle, steel ? 90f : 40f);
        }

        private void DrawCore(Graphics g, float cx, float cy, float radius)
        {
            RectangleF circle = new RectangleF(cx - radius, cy - radius, radius * 2f, radius * 2f);
            // The gradient rect extends 1 px past the circle so the ellipse edge stays clear of
            // the brush's tiling seam.
            RectangleF grad = new RectangleF(circle.X - 1f, circle.Y - 1f, circle.Width + 2f, circle.Height + 2f);

            Color from, to;
            switch (_state)
            {
                case UiConnectionState.Connected:
                    from = Brand.SuccessFrom;
                    to = Brand.SuccessGradTo;
                    break;
                case UiConnectionState.Error:
                    from = Brand.DangerGradFrom;
                    to = Brand.Danger;
                    break;
                default:
                    if (Alarm && _state == UiConnectionState.Disconnected)
                    {
                        from = Brand.DangerGradFrom;
                        to = Brand.Danger;
                    }
                    else
                    {
                        from = Brand.GradientFrom;
                        to = Brand.GradientTo;
                    }
                    break;
            }

            if (Enabled)
            {
                if (_pressed)
                {
                    from = Brand.Darken(from, 0.06);
                    to = Brand.Darken(to, 0.06);
                }
                else if (_hover)
                {
                    from = Brand.Lighten(from, 0.06);
                }
            }

            using (SolidBrush shadow = new SolidBrush(Color.FromArgb(15, 0, 0, 0)))
            {
                // The shadow sits 3 design units below the core.
                g.FillEllipse(shadow, circle.X, circle.Y + (3f * _scale), circle.Width, circle.Height);
            }
            using (LinearGradientBrush fill = new LinearGradientBrush(grad, from, to, 45f))
            {
                g.FillEllipse(fill, circle);
            }
            using (Pen ring = new Pen(Color.FromArgb(46, 255, 255, 255), 1f))
            {
                // A half-pixel inset keeps the 1 px highlight inside the fill.
                g.DrawEllipse(ring, RectangleF.Inflate(circle, -0.5f, -0.5f));
            }
        }

        // True while the core shows the brand gradient; the glyph then uses the
        // on-gradient colour, white everywhere else.
        private bool IsBrandCore
        {
            // This must mirror the colour choice in DrawCore, or the glyph colour stops matching
            // the core.
            get { return _state != UiConnectionState.Connected
                    && _state != UiConnectionState.Error
                    && !(Alarm && _state == UiConnectionState.Disconnected); }
        }

        // The power symbol: a 300 degree arc open at the top plus a vertical bar.
        private void DrawPowerGlyph(Graphics g, float cx, float cy, float coreRadius)
        {
            // The arc gap spans 240 to 300 degrees, centred at the top. The bar runs from 31 to 10
            // units above centre and crosses that gap.
            float iconRadius = 23f * _scale;
            float stroke = Math.Max(2f, 3.4f * _scale);
            Color glyph = IsBrandCore ? Brand.OnGradient : Color.White;
            // Slightly dimmed while disconnecting.
            using (Pen pen = new Pen(_state == UiConnectionState.Disconnecting ? Color.FromArgb(220, glyph) : glyph, stroke))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                g.DrawArc(pen, new RectangleF(cx - iconRadius, cy - iconRadius,
                    iconRadius * 2f, iconRadius * 2f), -60f, 300f);
                g.DrawLine(pen, cx, cy - (31f * _scale), cx, cy - (10f * _scale));
            }
        }

        private void OnAnimationTick(object sender, EventArgs e)
        {
            // The angle keeps advancing while minimized; only the repaint is skipped.
            _angle += 14f;
            if (_angle >= 360f) _angle -= 360f;
            Form host = FindForm();
            if (host != null && host.WindowState == FormWindowState.Minimized) return;
            // Only the ring rect, never the whole control.
            if (_ringBounds.Width > 0) Invalidate(_ringBounds);
            else Invalidate();
        }

        private void SyncAnimation()
        {
            bool wantsRunner = IsAnimated;
            // A timer is started only with a handle and while visible. OnHandleCreated and
            // OnVisibleChanged retry the start.
            if (wantsRunner && !_animation.Enabled && Visible && IsHandleCreated) _animation.Start();
            else if (!wantsRunner && _animation.Enabled) _animation.Stop();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SyncAnimation();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible && _animation.Enabled)
            {
                _animation.Stop();
            }
            else
            {
                SyncAnimation();
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // New dimensions need a rebuilt cache. ResizeRedraw triggers the repaint.
            DropCache();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // The back colour is painted into the bitmap, so the cache has to go.
            DropCache();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool inside = IsInsideDisc(e.Location);
            // The dial redraws only when the pointer crosses the disc edge.
            if (inside == _hover) return;
            _hover = inside;
            Cursor = inside ? Cursors.Hand : Cursors.Default;
            DropCache();
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (!_hover && !_pressed) return;
            _hover = false;
            _pressed = false;
            Cursor = Cursors.Default;
            DropCache();
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // This flag, not _pressed, decides whether OnClick goes through.
            _pressStartedInside = IsInsideDisc(e.Location);
            if (_pressStartedInside)
            {
                _pressed = true;
                DropCache();
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // A press that began outside the disc needs no redraw on release.
            if (!_pressed) return;
            _pressed = false;
            DropCache();
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            // Only a press that began inside the disc may click. Dragging in from
            // outside must do nothing.
            if (!_pressStartedInside) return;
            // The flag is consumed here, so every click needs a new press inside the disc.
            _pressStartedInside = false;
            base.OnClick(e);
        }

        private bool IsInsideDisc(Point p)
        {
            int side = Math.Min(Width, Height);
            float dx = p.X - (Width / 2f);
            float dy = p.Y - (Height / 2f);
            // The hit radius is half the shorter side, so the ring and halo area count too, not
            // only the core.
            float radius = side / 2f;
            // Dial shape is a circle centered inside the control; smaller windows
            // shrink the disc. Corners of the bounding box are never hits.
            return (dx * dx) + (dy * dy) <= radius * radius;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Enabled gates the hover and press scaling and colours that are baked into the cache.
            DropCache();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before disposal so no further tick touches disposed
                // resources.
                _animation.Stop();
                _animation.Dispose();
                DropCache();
                // The veil brush is freed here because DropCache does not free it.
                if (_veilBrush != null) { _veilBrush.Dispose(); _veilBrush = null; }
            }
            base.Dispose(disposing);
        }
    }
}
