/*
 * Draws a clickable rounded plate for the current location: an optional green connection dot, then
 * a flag, a bolt or a spinner, then the name clipped with an ellipsis, and a down chevron held to
 * the right edge. Callers push all state through SetView, which does nothing when the state is
 * unchanged and otherwise repaints. While switching it also runs a lazily created timer, and only
 * while the control is visible. Every size is given for a 32-pixel height and rounded to the real
 * height. PreferredWidthFor and LabelToChevronGap repeat the OnPaint layout arithmetic, so a
 * change to one must be mirrored in the others.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui {

    // Свёрнутая плашка выбранной локации вверху главного экрана: поверхность
    // Brand.Surface с круглыми концами, точка подключения, флаг (молния для
    // «Авто», спиннер при переключении), имя и шеврон. Размеры заданы для
    // высоты 32 и масштабируются по фактической высоте.
    internal sealed class LocationPlate : Control {
        /// <summary>
        /// Reference height that every size constant below is expressed in; it is also the initial
        /// height of the control.
        /// </summary>
        public const int DesignHeight = 32;
        private const int Pad = 12;
        private const int DotSize = 6;      // точка подключения диаметром 6
        private const int DotGap = 8;
        private const int FlagSize = 18;
        private const int BoltSize = 14;
        private const int FlagGap = 8;
        private const int ChevronGap = 4;
        private const int ChevronSize = 14;

        private string _flag;               // код страны; пусто, когда локация — Авто (рисуется молния)
        private bool _connected;            // зелёная точка перед флагом
        private bool _switching;            // заменяет флаг на спиннер
        private bool _hover;
        private bool _pressed;
        private Timer _spin;
        private int _spinAngle;
        /// <summary>
        /// The last measured label width, keyed by the label text and the Font instance; LabelWidth
        /// refreshes it when either differs.
        /// </summary>
        private string _measuredLabel;
        private Font _measuredFont;
        private int _measuredWidth;

        private string _label = "Авто";

        public LocationPlate() {
            // The control paints every pixel itself with double buffering; it cannot be selected,
            // so it never takes focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodySemibold;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Size = new Size(160, DesignHeight);
        }

        public string Label { get { return _label; } }
        public string FlagCode { get { return _flag; } }
        public bool ConnectedDot { get { return _connected; } }

        // Перерисовка только при изменении состояния.
        public void SetView(string label, string flagCode, bool connected, bool switching) {
            // A null label becomes empty, so comparison, measuring and drawing never see null; a
            // null flagCode is kept and draws the bolt, like an empty one.
            label = label ?? string.Empty;
            if (string.Equals(_label, label, StringComparison.Ordinal)
                    && string.Equals(_flag, flagCode, StringComparison.Ordinal)
                    && _connected == connected && _switching == switching) {
                return;
            }
            _label = label;
            _flag = flagCode;
            // The dot is hidden while switching. PreferredWidthFor and LabelToChevronGap read this
            // stored value, so the width shrinks by the dot slot during a switch.
            _connected = connected && !switching;
            _switching = switching;
            AccessibleName = label;
            // Starts or stops the timer before the repaint is queued, so the first frame already
            // matches the new switching state.
            SyncSpinner();
            Invalidate();
        }

        // Размеры в дизайн-единицах масштабируются по фактической высоте плашки.
        private int K(int value) {
            // Rounds to the nearest pixel. At Height 36, K(6) = (216 + 16) / 32 = 7, because 6.75
            // rounds up.
            return (value * Height + DesignHeight / 2) / DesignHeight;
        }

        // Шеврон заходит на четверть своего размера в правый отступ.
        private static int ChevronInset(int chevron) { return chevron / 4; }

        // Ширина имени тем же шрифтом и флагами, что и при отрисовке.
        private int MeasureLabel(Graphics g) {
            // The only caller passes null. The width then comes from a 1×1 bitmap's Graphics,
            // which works outside a paint pass, with the same flags as the drawing call.
            if (g != null)
                return TextRenderer.MeasureText(g, _label, Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            using (var bmp = new Bitmap(1, 1))
            using (var gfx = Graphics.FromImage(bmp))
                return TextRenderer.MeasureText(gfx, _label, Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private int LabelWidth() {
            // The font is compared by reference, so assigning an equal but new Font object still
            // forces a new measurement.
            if (!string.Equals(_measuredLabel, _label, StringComparison.Ordinal) || !ReferenceEquals(_measuredFont, Font)) {
                _measuredWidth = MeasureLabel(null);
                _measuredLabel = _label;
                _measuredFont = Font;
            }
            return _measuredWidth;
        }

        // Ширина плашки, нужная для полного имени при заданной высоте.
        public int PreferredWidthFor(int height) {
            // Uses the requested height instead of Height, so a container can size the plate
            // before resizing it.
            Func<int, int> K = v => (v * height + DesignHeight / 2) / DesignHeight;
            int label = LabelWidth();
            int chevron = K(ChevronSize);
            // Height 32, not connected: 12 + 18 + 8 + label + max(0, 4 − 3) + 14 + 12 = label +
            // 65, and the return adds 1. The chevron terms make the text area in OnPaint exactly
            // as wide as the label.
            int full = K(Pad) + K(FlagSize) + K(FlagGap) + label + Math.Max(0, K(ChevronGap) - ChevronInset(chevron)) + chevron + K(Pad);
            // The dot slot counts only when the dot is drawn, as in OnPaint.
            if (_connected) {
                full += K(DotSize) + K(DotGap);
            }

            return full + 1;
        }

        // Зазор между концом имени и шевроном при текущей ширине.
        internal int LabelToChevronGap() {
            int leadX = K(Pad) + (_connected ? K(DotSize) + K(DotGap) : 0) + K(FlagSize) + K(FlagGap);
            int chevronSize = K(ChevronSize);
            int chevronX = Width - K(Pad) - chevronSize;
            // The clamp keeps the text end inside the text area, so a truncated name gives exactly
            // K(ChevronGap). Example, Width 160, Height 32, no dot, label 50: leadX 38, chevronX
            // 134, textRight min(88, 133) = 88, result 137 − 88 = 49.
            int textRight = Math.Min(
                leadX + LabelWidth(),
                chevronX + ChevronInset(chevronSize) - K(ChevronGap));
            return chevronX + ChevronInset(chevronSize) - textRight;
        }


        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int h = Height;
            // A disabled plate ignores hover and press; a press takes priority over hover.
            Color surface = !Enabled ? Brand.Surface
                : _pressed ? Brand.NavSelected
                : _hover ? Brand.Inset
                : Brand.Surface;
            // A radius of half the height turns the ends into semicircles.
            Brand.FillRounded(g, new RectangleF(0, 0, Width, h), h / 2f, surface);

            int x = K(Pad);
            if (_connected) {
                // Точка подключения цвета Success перед флагом.
                int dotSize = K(DotSize);
                using (var brush = new SolidBrush(Brand.Success)) {
                    g.FillEllipse(brush, x, (h - dotSize) / 2f, dotSize, dotSize);
                }
                x += dotSize + K(DotGap);
            }
            int flagSize = K(FlagSize);
            var flagRect = new RectangleF(x, (h - flagSize) / 2f, flagSize, flagSize);
            // The spinner takes priority over a flag, and a flag over the bolt; all three share
            // the same square slot.
            if (_switching) {
                LocationButton.DrawSpinner(g, flagRect, Brand.Accent, _spinAngle);
            } else if (!string.IsNullOrEmpty(_flag)) {
                LocationFlags.Draw(g, flagRect, _flag, Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), Brand.TextMuted);
            } else {
                int glyph = K(BoltSize);    // молния цвета Accent, как у кнопки локации
                LineIcons.Draw(g, LineIcons.Glyph.Zap,
                    new RectangleF(x + (flagSize - glyph) / 2f, (h - glyph) / 2f, glyph, glyph), Brand.Accent);
            }
            // The slot width is added in all three cases, so the name does not shift when the
            // flag, bolt or spinner swap.
            x += flagSize + K(FlagGap);

            // Шеврон прижат к правому краю; имя занимает место между флагом и
            // шевроном и обрезается многоточием.
            int chevronSize = K(ChevronSize);
            int chevronX = Width - K(Pad) - chevronSize;
            int right = chevronX + ChevronInset(chevronSize);
            // The text area is never narrower than zero, even when the plate is too narrow for the
            // chevron.
            int textMax = Math.Max(x, right - K(ChevronGap));
            // The surface is passed as the text background, so the text blends with the current
            // hover or press fill.
            TextRenderer.DrawText(g, _label, Font, Rectangle.FromLTRB(x, 0, textMax, h), Brand.Text, surface,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronDown,
                new RectangleF(chevronX, (h - chevronSize) / 2f, chevronSize, chevronSize), Brand.TextMuted);
        }

        private void SyncSpinner() {
            // The timer runs only while switching and visible; hiding the plate stops it until
            // SyncSpinner runs again.
            if (_switching && Visible) {
                if (_spin == null) {
                    // Created once and reused. Each 60 ms tick turns the angle by 24 degrees, one
                    // full turn in 15 ticks (900 ms).
                    _spin = new Timer { Interval = 60 };
                    _spin.Tick += (s, ev) => { _spinAngle = (_spinAngle + 24) % 360; Invalidate(); };
                }
                if (!_spin.Enabled) _spin.Start();
            } else if (_spin != null && _spin.Enabled) {
                _spin.Stop();
            }
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            SyncSpinner();
        }

        /// <summary>
        /// The timer is stopped and released with the control.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && _spin != null) {
                _spin.Stop();
                _spin.Dispose();
                _spin = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            _hover = false;
            // Leaving also clears the pressed look, so a drag off the plate does not keep it dark.
            _pressed = false;
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // Only the left button shows the pressed fill, but the release of any button clears
            // it.
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }

        internal void PerformClickForTest() { OnClick(EventArgs.Empty); }
    }
}
