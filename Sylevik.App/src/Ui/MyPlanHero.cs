/*
 * Draws the whole plan header itself, with no child controls. Apply stores a MyPlanHeroModel, and
 * Relayout turns the model, the size and the measured button labels into a HeroLayout of
 * rectangles that OnPaint and HitTest then read. Every size is given for a 240-pixel design height
 * and rescaled to the current Height by Scale, so the block grows and shrinks in proportion. Mouse
 * handlers track which of the two buttons is hovered or pressed and raise RenewClicked or
 * TopupClicked on a completed left click. Compute is static and depends only on its arguments, so
 * a layout can be checked without a window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Верхний блок раздела «Мой тариф» на градиентном фоне: название тарифа, срок действия,
    /// объем трафика с полоской использования и кнопки «Продлить» и «Добавить гигабайты».
    /// Разметка масштабируется по высоте блока относительно расчетной высоты.
    /// </summary>
    internal sealed class MyPlanHero : Control
    {
        /// <summary>
        /// Sizes in design units for a 240-high block; each one goes through Scale before use.
        /// </summary>
        internal const int Pad = 24;
        internal const int CaptionHeight = 20;
        internal const int NameHeight = 28;
        internal const int FigureHeight = 36;
        internal const int LineHeight = 20;
        internal const int BarHeight = 4;
        internal const int ButtonHeight = 40;
        internal const int ButtonPad = 24;
        internal const int ButtonMinWidth = 140;
        internal const int FactsHeight = 60;
        public const int DesignHeight = 240;
        internal const int CornerRadius = 14;

        /// <summary>
        /// Rebuilt by Relayout on every Apply and size change; rectangles left at their default
        /// zero size mean that part is not shown.
        /// </summary>
        private HeroLayout _layout;
        private MyPlanHeroModel _model = new MyPlanHeroModel();
        /// <summary>
        /// Button indices as returned by HitTest: 0 renew, 1 topup, -1 none.
        /// </summary>
        private int _hover = -1;
        private int _pressed = -1;

        public MyPlanHero()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            // Setting Size here runs OnSizeChanged, so a layout for the empty model exists before
            // the first Apply.
            Size = new Size(554, DesignHeight);
        }

        /// <summary>Нажата кнопка продления тарифа.</summary>
        public event EventHandler RenewClicked;

        /// <summary>Нажата кнопка докупки гигабайт.</summary>
        public event EventHandler TopupClicked;

        public MyPlanHeroModel Model { get { return _model; } }

        /// <summary>
        /// Read straight from the last layout; empty when the button was not laid out.
        /// </summary>
        internal Rectangle RenewBounds
        {
            get { return _layout.Renew; }
        }

        internal Rectangle TopupBounds
        {
            get { return _layout.Topup; }
        }

        public void Apply(MyPlanHeroModel model)
        {
            // Null becomes an empty model; the layout depends on the model's flags, so it is
            // recomputed before the repaint.
            _model = model ?? new MyPlanHeroModel();
            Relayout();
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Relayout();
        }

        private void Relayout()
        {
            // Label widths are measured at the font's own size and passed in, so Compute needs no
            // graphics. The term area is reserved when there is either a day count or an until
            // date.
            _layout = Compute(Width, Height,
                Measure("Продлить", Brand.FontBodyBold),
                Measure("Добавить гигабайты", Brand.FontBodyBold),
                _model.Renew, _model.Topup,
                _model.HasDays || !string.IsNullOrEmpty(_model.UntilDate),
                _model.HasTraffic);
        }

        /// <summary>Пересчитывает размер из расчетной высоты блока в указанную, с округлением.</summary>
        internal static int Scale(int value, int height)
        {
            // A zero or negative height, or the design height itself, leaves values unchanged.
            if (height <= 0 || height == DesignHeight)
            {
                return value;
            }
            // Adding half of 240 rounds to the nearest value: 14 at height 200 gives (2800 + 120)
            // / 240 = 12, where the exact result is 11.67.
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        internal static HeroLayout Compute(int width, int height, int renewTextWidth, int topupTextWidth,
            bool renew, bool topup, bool term, bool traffic)
        {
            Func<int, int> s = v => Scale(v, height);

            // Parts not filled in below stay as empty rectangles.
            HeroLayout layout = default(HeroLayout);
            int pad = s(Pad);
            // Inner width does not go negative when the control is narrower than two paddings.
            int inner = Math.Max(0, width - pad * 2);
            int y = pad;

            // Rows are stacked from the top: caption, a 4 gap, plan name, a 16 gap, then the facts
            // row.
            layout.Caption = new Rectangle(pad, y, inner, s(CaptionHeight));
            y += s(CaptionHeight) + s(4);
            layout.Name = new Rectangle(pad, y, inner, s(NameHeight));
            y += s(NameHeight) + s(16);

            // Срок и трафик делят строку пополам, если показаны оба
            int factsTop = y;
            // Example at 554 × 240: pad 24, inner 506, column (506 - 24) / 2 = 241, and the
            // traffic column starts at x 289 and is 241 wide.
            int gap = s(24);
            if (term && traffic)
            {
                int column = Math.Max(0, (inner - gap) / 2);
                layout.Term = new Rectangle(pad, factsTop, column, s(FactsHeight));
                layout.Traffic = new Rectangle(pad + column + gap, factsTop, inner - column - gap, s(FactsHeight));
            }
            else if (term)
            {
                layout.Term = new Rectangle(pad, factsTop, inner, s(FactsHeight));
            }
            else if (traffic)
            {
                layout.Traffic = new Rectangle(pad, factsTop, inner, s(FactsHeight));
            }

            if (traffic)
            {
                // The bar sits 12 below the figure in the traffic column and is at least 1 pixel
                // tall, so it survives a strong downscale.
                layout.Bar = new Rectangle(layout.Traffic.X, factsTop + s(FigureHeight) + s(12),
                    layout.Traffic.Width, Math.Max(1, s(BarHeight)));
            }

            // Кнопки прижаты к нижнему отступу, вторая встает за первой, пока есть место
            int buttonTop = height - pad - s(ButtonHeight);
            // At design height buttonTop is 240 - 24 - 40 = 176, however tall the text rows are; x
            // moves right from the left pad.
            int x = pad;
            if (renew)
            {
                // Renew is at least 140 wide, or else its label plus 24 on each side, but never
                // wider than the inner width.
                int renewWidth = Math.Min(inner, Math.Max(s(ButtonMinWidth), renewTextWidth + s(ButtonPad) * 2));
                layout.Renew = new Rectangle(x, buttonTop, renewWidth, s(ButtonHeight));
                x += renewWidth + s(8);
            }
            if (topup)
            {
                // Topup takes its label width plus padding, cut to what remains up to the right
                // pad; it can end up narrower than its label, which is then ellipsized when
                // painted.
                int topupWidth = Math.Min(Math.Max(0, pad + inner - x), topupTextWidth + s(ButtonPad) * 2);
                // With no space left there is no Topup rectangle, which HitTest and PaintButtons
                // treat as hidden.
                if (topupWidth > 0)
                {
                    layout.Topup = new Rectangle(x, buttonTop, topupWidth, s(ButtonHeight));
                }
            }

            return layout;
        }

        /// <summary>
        /// Empty labels measure as 0, so the button width falls back to the minimum and padding.
        /// </summary>
        private static int Measure(string text, Font font)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>0 -- кнопка продления, 1 -- кнопка докупки, -1 -- мимо кнопок.</summary>
        private int HitTest(Point point)
        {
            // Renew is tested first, and each button also needs its model flag, so a rectangle for
            // a hidden button is ignored.
            if (_model.Renew && _layout.Renew.Contains(point))
            {
                return 0;
            }
            if (_model.Topup && _layout.Topup.Width > 0 && _layout.Topup.Contains(point))
            {
                return 1;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);

            // Cursor and repaint change only when the state differs, so plain mouse movement does
            // not repaint.
            int hit = HitTest(e.Location);
            Cursor cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            if (Cursor != cursor)
            {
                Cursor = cursor;
            }
            if (hit != _hover)
            {
                _hover = hit;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);

            // Leaving clears both hover and press, so a press carried out of the control is
            // dropped.
            Cursor = Cursors.Default;
            if (_hover >= 0 || _pressed >= 0)
            {
                _hover = -1;
                _pressed = -1;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);

            if (e.Button == MouseButtons.Left)
            {
                // Records the button under the pointer, or -1; OnMouseUp compares against this.
                _pressed = HitTest(e.Location);
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);

            // Press state is cleared and a repaint queued before any handler runs.
            int pressed = _pressed;
            _pressed = -1;
            Invalidate();

            // A click fires only for a left release over the same button that was pressed.
            if (e.Button != MouseButtons.Left || pressed < 0 || HitTest(e.Location) != pressed)
            {
                return;
            }

            EventHandler handler = pressed == 0 ? RenewClicked : TopupClicked;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // Too small to draw, so only the clear is done.
            if (Width <= 2 || Height <= 2)
            {
                return;
            }

            int radius = Scale(CornerRadius, Height);
            // Inset by half a pixel and shrunk by one so the anti-aliased edge stays within the
            // control.
            RectangleF frame = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Brand.FillRoundedGradient(g, frame, radius, Brand.HeroGradientFrom, Brand.HeroGradientTo, 25f);

            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;

            TextRenderer.DrawText(g, "Мой тариф", Brand.FontBody, _layout.Caption, Brand.OnHeroMuted, flags);
            // Caption and name are single-line, vertically centred and ellipsized to their
            // rectangles.
            TextRenderer.DrawText(g, _model.PlanName ?? string.Empty, Brand.FontFigureSmall, _layout.Name,
                Color.White, flags);

            PaintTerm(g, flags);
            PaintTraffic(g, flags);
            PaintButtons(g);
        }

        private void PaintTerm(Graphics g, TextFormatFlags flags)
        {
            // An empty Term rectangle means Compute was told there is no term.
            Rectangle area = _layout.Term;
            if (area.Width <= 0)
            {
                return;
            }

            Rectangle figure = new Rectangle(area.X, area.Y, area.Width, Scale(FigureHeight, Height));
            Rectangle line = new Rectangle(area.X, area.Y + Scale(FigureHeight, Height) + Scale(4, Height),
                area.Width, Scale(LineHeight, Height));

            // Day-count mode draws a large number followed by the unit, with UntilLine below in
            // the 20-high line.
            if (_model.HasDays)
            {
                TextRuns.Draw(g, figure,
                    new[] { _model.DaysNumber, " " + _model.DaysUnit },
                    new[] { Brand.FontFigure, Brand.FontBody },
                    new[] { Color.White, Brand.OnHeroMuted });
                TextRenderer.DrawText(g, _model.UntilLine, Brand.FontBody, line, Brand.OnHeroMuted, flags);
                return;
            }

            // Date mode draws the fixed caption above and the date in the figure font in a
            // NameHeight row.
            if (!string.IsNullOrEmpty(_model.UntilDate))
            {
                Rectangle caption = new Rectangle(area.X, area.Y, area.Width, Scale(LineHeight, Height));
                Rectangle date = new Rectangle(area.X, area.Y + Scale(LineHeight, Height) + Scale(4, Height),
                    area.Width, Scale(NameHeight, Height));
                TextRenderer.DrawText(g, "Действует до", Brand.FontBody, caption, Brand.OnHeroMuted, flags);
                TextRenderer.DrawText(g, _model.UntilDate, Brand.FontFigureSmall, date, Color.White, flags);
            }
        }

        private void PaintTraffic(Graphics g, TextFormatFlags flags)
        {
            Rectangle area = _layout.Traffic;
            // Skipped when no traffic column was laid out or the model has no traffic.
            if (area.Width <= 0 || !_model.HasTraffic)
            {
                return;
            }

            Rectangle figure = new Rectangle(area.X, area.Y, area.Width, Scale(FigureHeight, Height));
            TextRuns.Draw(g, figure,
                new[] { _model.TrafficPrefix, _model.TrafficNumber, _model.TrafficSuffix },
                new[] { Brand.FontBody, Brand.FontFigure, Brand.FontBody },
                new[] { Brand.OnHeroMuted, Color.White, Brand.OnHeroMuted });

            // The bar appears only when the model gives a fraction; the track is a translucent
            // white capsule.
            if (_model.TrafficFraction.HasValue && _layout.Bar.Width > 0)
            {
                RectangleF track = new RectangleF(_layout.Bar.X, _layout.Bar.Y, _layout.Bar.Width, _layout.Bar.Height);
                float round = track.Height / 2f;
                Brand.FillRounded(g, track, round, Color.FromArgb(80, Color.White));

                // Заполнение уже высоты полоски не рисуется
                float filled = (float)(track.Width * Math.Max(0d, Math.Min(1d, _model.TrafficFraction.Value)));
                // The fraction is clamped to 0..1. Example: a track 241 wide and 4 high with 0.01
                // gives 2.41, under 4, so only the track shows; 0.5 gives 120.5.
                if (filled >= track.Height)
                {
                    Brand.FillRounded(g, new RectangleF(track.X, track.Y, filled, track.Height), round, Color.White);
                }
            }
        }

        private void PaintButtons(Graphics g)
        {
            int radius = Scale(10, Height);
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter |
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding;

            if (_model.Renew && _layout.Renew.Width > 0)
            {
                // Renew is solid white, blended halfway toward AccentSoft on hover and fully
                // AccentSoft while pressed.
                Color fill = _pressed == 0 ? Brand.AccentSoft :
                    _hover == 0 ? Brand.Mix(Color.White, Brand.AccentSoft, 0.5) : Color.White;
                RectangleF button = new RectangleF(_layout.Renew.X + 0.5f, _layout.Renew.Y + 0.5f,
                    _layout.Renew.Width - 1f, _layout.Renew.Height - 1f);
                Brand.FillRounded(g, button, radius, fill);
                TextRenderer.DrawText(g, "Продлить", Brand.FontBodyBold, _layout.Renew, Brand.Accent, flags);
            }

            if (_model.Topup && _layout.Topup.Width > 0)
            {
                RectangleF button = new RectangleF(_layout.Topup.X + 0.5f, _layout.Topup.Y + 0.5f,
                    _layout.Topup.Width - 1f, _layout.Topup.Height - 1f);
                // Topup is an outline; a faint white fill appears on hover (alpha 32) and gets
                // stronger while pressed (alpha 56).
                if (_hover == 1 || _pressed == 1)
                {
                    Brand.FillRounded(g, button, radius, Color.FromArgb(_pressed == 1 ? 56 : 32, Color.White));
                }
                Brand.StrokeRounded(g, button, radius, Color.FromArgb(150, Color.White), 1f);
                TextRenderer.DrawText(g, "Добавить гигабайты", Brand.FontBodyBold, _layout.Topup, Color.White, flags);
            }
        }

        /// <summary>
        /// Rectangles in client coordinates produced by Compute; a zero width marks a part that is
        /// absent.
        /// </summary>
        internal struct HeroLayout
        {
            public Rectangle Caption;
            public Rectangle Name;
            public Rectangle Term;
            public Rectangle Traffic;
            public Rectangle Bar;
            public Rectangle Renew;
            public Rectangle Topup;
        }
    }
}
