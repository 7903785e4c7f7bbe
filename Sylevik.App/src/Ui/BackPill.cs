/*
 * Custom-painted chrome pieces for section screens: a back pill, a radio-style choice mark and an
 * owner-drawn dark tooltip. Each is sized in design units and scaled at paint time from its actual
 * pixel size or the DPI factor. SectionChrome keeps a weak reference to one published pill so
 * layout code can place content just left of it. When no live pill is published, it estimates the
 * pill's position from BackPill.DesignSize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Pill-shaped back button drawn inside a transparent rim of Rim units. Hover and pressed state
    /// come only from mouse events, ForceVisualState or being reset when Enabled changes.
    /// </summary>
    internal sealed class BackPill : Control
    {
        internal const string Label = "Назад";
        internal const int PillHeight = 32;
        internal const int Rim = 4;
        internal const int MaxPillWidth = 104;
        internal const int PadLeft = 8;
        internal const int PadRight = 16;
        internal const int ChevronSize = 16;
        internal const int ChevronGap = 4;

        private bool _hover;
        private bool _pressed;

        /// <summary>
        /// Not selectable, so Tab focus skips it and it acts on mouse input only.
        /// </summary>
        public BackPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Text = Label;
            Size = DesignSize();
        }

        /// <summary>
        /// Measures the label at system DPI and converts it to design units, then adds the paddings
        /// and the chevron. Example: a 40-unit label gives 8+16+4+40+16 = 84. A 70-unit label would
        /// give 114, capped to 104, and OnPaint then ellipsizes the text.
        /// </summary>
        internal static int DesignPillWidth()
        {
            int text = Dpi.ToDesign(TextRenderer.MeasureText(Label, Brand.FontBody,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width,
                Dpi.Factor(Dpi.SystemDpi));
            return Math.Min(MaxPillWidth, PadLeft + ChevronSize + ChevronGap + text + PadRight);
        }

        /// <summary>
        /// Adds the rim on both sides, so the height is always 32+8 = 40 design units.
        /// </summary>
        internal static Size DesignSize()
        {
            return new Size(DesignPillWidth() + Rim * 2, PillHeight + Rim * 2);
        }

        /// <summary>
        /// Sets hover and pressed directly without mouse input; the next mouse event overwrites
        /// them.
        /// </summary>
        internal void ForceVisualState(bool hover, bool pressed)
        {
            _hover = hover;
            _pressed = pressed;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The scale comes from the current height rather than DPI, so the whole pill stretches
            // with the control. At a height of 60, unit is 1.5 and the rim is 6 pixels.
            float unit = Height / (float)(PillHeight + Rim * 2);
            float rim = Rim * unit;
            RectangleF pill = new RectangleF(rim, rim, Width - rim * 2, Height - rim * 2);
            // Disabled wins over pressed, and pressed wins over hover.
            Color fill = !Enabled ? Brand.Surface
                : _pressed ? Brand.NavSelected : _hover ? Brand.Inset : Brand.Surface;
            Color ink = Enabled ? Brand.Text : Brand.TextFaint;
            Brand.FillRounded(g, pill, pill.Height / 2f, fill);

            float icon = ChevronSize * unit;
            float x = pill.X + PadLeft * unit;
            LineIcons.Draw(g, LineIcons.Glyph.ChevronLeft,
                new RectangleF(x, pill.Y + (pill.Height - icon) / 2f, icon, icon), ink);

            x += icon + ChevronGap * unit;
            // The fill is passed as the text background so text rendering blends against the pill
            // colour. The width is floored at 0 for a pill too narrow to hold any text.
            TextRenderer.DrawText(g, Text, Brand.FontBody,
                Rectangle.Round(new RectangleF(x, pill.Y, Math.Max(0, pill.Right - x), pill.Height)),
                ink, fill,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Clears stale hover and pressed states so a re-enabled pill does not come back
            // highlighted.
            _hover = false;
            _pressed = false;
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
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
            // Also clears pressed, so dragging off with the button held leaves no pressed look
            // behind.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _pressed = true;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Clears pressed for any button, not only the left one.
            _pressed = false;
            Invalidate();
        }
    }

    /// <summary>
    /// Horizontal layout constants for section screens and the position of the published back pill.
    /// </summary>
    internal static class SectionChrome
    {
        internal const int Gap = 8;
        internal const int SideMarginWide = 32;
        internal const int SideMarginNarrow = 16;
        internal const int WideWindow = 900;

        /// <summary>
        /// Weak, so publishing a pill does not keep a removed pill alive; Publish(null) forgets it.
        /// </summary>
        private static WeakReference _pill;

        internal static void Publish(Control pill)
        {
            _pill = pill == null ? null : new WeakReference(pill);
        }

        /// <summary>
        /// Returns the x in the form's client coordinates where content should stop, Gap before the
        /// pill. A live, visible published pill is measured through screen coordinates; otherwise
        /// the design size is used. Example: with a design width of 92, the margin is 16+92+8 =
        /// 116, so an 800-wide unscaled form gives 684.
        /// </summary>
        internal static int PillLeft(Control form)
        {
            if (form == null) return 0;
            Control pill = _pill == null ? null : _pill.Target as Control;
            int gap = form.IsHandleCreated ? Dpi.Scale(form, Gap) : Gap;
            if (pill != null && !pill.IsDisposed && pill.Visible && pill.IsHandleCreated
                && form.IsHandleCreated)
            {
                Rectangle screen = pill.Parent == null ? pill.Bounds : pill.Parent.RectangleToScreen(pill.Bounds);
                Rectangle relative = form.RectangleToClient(screen);
                // The measured position is used only when it lies inside the client area, allowing
                // for the gap; otherwise the estimate below applies.
                if (relative.Left > 0 && relative.Left <= form.ClientSize.Width + gap)
                    return relative.Left - gap;
            }
            Size size = BackPill.DesignSize();
            int margin = SideMarginNarrow + size.Width + Gap;
            return form.ClientSize.Width - (form.IsHandleCreated
                ? Dpi.Scale(form, margin) : margin);
        }

        /// <summary>
        /// Windows at least 900 design units wide get 32-unit side margins. Example: 899 gives 16.
        /// </summary>
        internal static int SideMarginFor(int windowDesignWidth)
        {
            return windowDesignWidth >= WideWindow ? SideMarginWide : SideMarginNarrow;
        }
    }

    /// <summary>
    /// Radio-style ring, filled with a centre dot when checked.
    /// </summary>
    internal sealed class ChoiceMark : Control
    {
        internal const int Side = 18;
        private bool _checked;

        public ChoiceMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Size = new Size(Side, Side);
        }

        public bool Checked
        {
            get { return _checked; }
            set { _checked = value; Invalidate(); }
        }

        /// <summary>
        /// Scales from an 18-unit design to the smaller side of the box. The ring is inset by half
        /// its pen width so the stroke stays inside the box. When selected, the pen is thicker (2
        /// units instead of 1.5) and an 8-unit accent dot is centred.
        /// </summary>
        internal static void Draw(Graphics g, RectangleF box, bool selected)
        {
            float side = Math.Min(box.Width, box.Height);
            float unit = side / Side;
            Brand.PrepareGraphics(g);
            float ring = (selected ? 2f : 1.5f) * unit;
            RectangleF circle = new RectangleF(
                box.X + (box.Width - side) / 2f + ring / 2f,
                box.Y + (box.Height - side) / 2f + ring / 2f,
                side - ring, side - ring);
            using (Pen pen = new Pen(selected ? Brand.Accent : Brand.TextMuted, ring))
                g.DrawEllipse(pen, circle);
            if (!selected) return;

            float dot = 8 * unit;
            using (SolidBrush fill = new SolidBrush(Brand.Accent))
                g.FillEllipse(fill, box.X + (box.Width - dot) / 2f, box.Y + (box.Height - dot) / 2f,
                    dot, dot);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            // Drawing into a box half a pixel smaller keeps the ring's right and bottom edge from
            // being clipped.
            Draw(e.Graphics, new RectangleF(0, 0, Width - 0.5f, Height - 0.5f), _checked);
        }
    }

    /// <summary>
    /// Owner-drawn tooltip: Popup fixes the size via SizeFor and Draw paints via Paint. Both use
    /// the same font, flags and padding so the text fits the measured box.
    /// </summary>
    internal sealed class DarkToolTip : ToolTip
    {
        internal const int PadH = 8;
        internal const int PadV = 6;
        internal const TextFormatFlags TextFlags = TextFormatFlags.NoPrefix;

        public DarkToolTip()
        {
            OwnerDraw = true;
            BackColor = Brand.TooltipBg;
            ForeColor = Color.White;
            InitialDelay = 400;
            AutoPopDelay = 8000;
            ReshowDelay = 200;
            Popup += OnPopup;
            Draw += OnDraw;
        }

        /// <summary>
        /// Text size plus padding on both sides at system DPI. Example: at factor 1.0 this adds 16
        /// to the width and 12 to the height.
        /// </summary>
        internal static Size SizeFor(string text)
        {
            Size measured = TextRenderer.MeasureText(text ?? string.Empty, Brand.FontBodySmall,
                new Size(int.MaxValue, int.MaxValue), TextFlags);
            float unit = Dpi.Factor(Dpi.SystemDpi);
            return new Size(measured.Width + (int)Math.Round(PadH * 2 * unit),
                            measured.Height + (int)Math.Round(PadV * 2 * unit));
        }

        private void OnPopup(object sender, PopupEventArgs e)
        {
            e.ToolTipSize = SizeFor(GetToolTip(e.AssociatedControl));
        }

        private static void OnDraw(object sender, DrawToolTipEventArgs e)
        {
            Paint(e.Graphics, e.Bounds, e.ToolTipText);
        }

        internal static void Paint(Graphics g, Rectangle bounds, string text)
        {
            using (SolidBrush fill = new SolidBrush(Brand.TooltipBg))
                g.FillRectangle(fill, bounds);
            float unit = Dpi.Factor(Dpi.SystemDpi);
            // Shrinks the bounds by the same padding that SizeFor added, so the text lands in the
            // measured area.
            Rectangle inside = Rectangle.Inflate(bounds,
                -(int)Math.Round(PadH * unit), -(int)Math.Round(PadV * unit));
            TextRenderer.DrawText(g, text ?? string.Empty, Brand.FontBodySmall, inside,
                Color.White, Brand.TooltipBg, TextFlags);
        }
    }
}
