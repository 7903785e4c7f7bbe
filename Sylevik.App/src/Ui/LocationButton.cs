using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui {

    // Кнопка выбора локации на главном экране: флаг (молния для «Авто»,
    // спиннер при переключении), подпись и пинг выбранной страны. Состояние
    // целиком приходит из LocationButtonView. Статические помощники рисуют
    // молнию и спиннер и для плашки и плиток.
    internal sealed class LocationButton : Control {
        public const int DesignHeight = 36;
        private const int Pad = 14;
        private const int FlagSize = 20;
        private const int FlagGap = 8;

        private LocationButtonView _view = new LocationButtonView { Label = "Авто" };
        private bool _hover;
        private Timer _spin;
        private int _spinAngle;

        public LocationButton() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodySemibold;
            Cursor = Cursors.Hand;
            Size = new Size(240, DesignHeight);
        }

        // A null view shows Auto.
        public LocationButtonView View {
            get { return _view; }
            set {
                _view = value ?? new LocationButtonView { Label = "Авто" };
                AccessibleName = DisplayText;
                SyncSpinner();
                Invalidate();
            }
        }

        // The text the button shows: the label, then the ping unless a switch runs.
        public string DisplayText {
            get {
                string label = _view.Label ?? string.Empty;
                return _view.Ms.HasValue && !_view.Switching ? label + " · " + PingText(_view.Ms.Value) : label;
            }
        }

        public static string PingText(int ms) {
            return Math.Max(0, ms).ToString(System.Globalization.CultureInfo.InvariantCulture) + " мс";
        }

        // Up to 80 ms is good, up to 200 ms fair, slower is poor.
        public static Color PingColor(int ms) {
            if (ms <= 80) return Brand.Success;
            return ms <= 200 ? Brand.Warn : Brand.Danger;
        }

        // A lightning bolt filling the square centred in the rectangle.
        public static void DrawBolt(Graphics g, RectangleF rect, Color color) {
            float s = Math.Min(rect.Width, rect.Height);
            float x = rect.X + (rect.Width - s) / 2f, y = rect.Y + (rect.Height - s) / 2f;
            var points = new[] {
                new PointF(x + s * 0.58f, y),
                new PointF(x + s * 0.12f, y + s * 0.58f),
                new PointF(x + s * 0.46f, y + s * 0.58f),
                new PointF(x + s * 0.38f, y + s),
                new PointF(x + s * 0.88f, y + s * 0.40f),
                new PointF(x + s * 0.54f, y + s * 0.40f),
            };
            using (var brush = new SolidBrush(color)) g.FillPolygon(brush, points);
        }

        // A three-quarter ring turned by angle degrees.
        public static void DrawSpinner(Graphics g, RectangleF rect, Color color, int angle) {
            float s = Math.Min(rect.Width, rect.Height);
            float width = Math.Max(1.5f, s / 8f);
            var ring = new RectangleF(rect.X + (rect.Width - s) / 2f + width / 2f, rect.Y + (rect.Height - s) / 2f + width / 2f,
                s - width, s - width);
            if (ring.Width <= 0 || ring.Height <= 0) return;
            using (var pen = new Pen(color, width) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawArc(pen, ring, angle, 270);
        }

        private int K(int value) { return (value * Height + DesignHeight / 2) / DesignHeight; }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int h = Height;
            Color surface = _hover ? Brand.Inset : Brand.Surface;
            Brand.FillRounded(g, new RectangleF(0, 0, Width, h), h / 2f, surface);

            int x = K(Pad);
            int flagSize = K(FlagSize);
            var flagRect = new RectangleF(x, (h - flagSize) / 2f, flagSize, flagSize);
            if (_view.Switching) DrawSpinner(g, flagRect, Brand.Accent, _spinAngle);
            else if (!string.IsNullOrEmpty(_view.FlagCode))
                LocationFlags.Draw(g, flagRect, _view.FlagCode, Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), Brand.TextMuted);
            else DrawBolt(g, flagRect, Brand.Accent);
            x += flagSize + K(FlagGap);

            string label = _view.Label ?? string.Empty;
            string ping = _view.Ms.HasValue && !_view.Switching ? PingText(_view.Ms.Value) : null;
            int pingWidth = ping == null ? 0 : TextRenderer.MeasureText(g, ping, Font, new Size(int.MaxValue, h),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int right = Width - K(Pad);
            if (ping != null) {
                TextRenderer.DrawText(g, ping, Font, Rectangle.FromLTRB(right - pingWidth, 0, right, h),
                    PingColor(_view.Ms.Value), surface,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                right -= pingWidth + K(FlagGap);
            }
            TextRenderer.DrawText(g, label, Font, Rectangle.FromLTRB(x, 0, Math.Max(x, right), h), Brand.Text, surface,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private void SyncSpinner() {
            // The timer runs only while switching and visible.
            if (_view.Switching && Visible) {
                if (_spin == null) {
                    _spin = new Timer { Interval = 60 };
                    _spin.Tick += (s, ev) => { _spinAngle = (_spinAngle + 24) % 360; Invalidate(); };
                }
                if (!_spin.Enabled) _spin.Start();
            } else if (_spin != null && _spin.Enabled) {
                _spin.Stop();
            }
        }

        protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); SyncSpinner(); }

        protected override void Dispose(bool disposing) {
            if (disposing && _spin != null) { _spin.Stop(); _spin.Dispose(); _spin = null; }
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    }
}
