/*
 * Paints one row of a location list from public properties the owner sets; setting a property does
 * not repaint, so the owner must call Invalidate. When LinkStyle and OnBg are both set,
 * PaintFlatLink draws a centred link and nothing else. Otherwise a card is painted: a leading
 * bubble-plus, bolt badge or flag at the left, then from the right edge a check, a chevron and a
 * ping/bars column, each claiming its width. The remaining width holds the title, an optional pill
 * and a subtitle. Sizes scale from a 60-pixel height, and the title font steps down to small bold
 * when the bold body font does not fit. A Dimmed tile is veiled, ignores presses and swallows
 * clicks.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui {
    // Плитка локации в списке выбора. Выбранная — светлая с обводкой Accent и
    // галочкой. Авто — круг со значком-молнией, страна — флаг, режим ссылки —
    // плюс в облачке и шеврон. Справа — пинг и 3 столбика (base=6/step=4,
    // ширина=4/зазор=2, lit=2 warning, 3 success, иначе danger).
    internal sealed class LocationTile : Control {
        /// <summary>
        /// Reference height for all size constants; Scale maps them to the real height.
        /// </summary>
        public const int DesignHeight = 60;
        private const int PadSide = 14;
        private const int FlagSize = 32;
        private const int BadgeSize = 36;
        private const int LeadGap = 12;
        private const int TrailGap = 8;
        private const int CheckSize = 20;
        private const int BarWidth = 4;
        private const int BarGap = 2;
        private const int BarBase = 6;
        private const int BarStep = 4;
        private const int PillHeight = 20;
        private const int PillPad = 8;
        private const int PillGap = 8;
        private const int Radius = 12;

        private bool _hover;
        private bool _pressed;

        public LocationTile() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodyBold;
            BackColor = Color.White;
            Cursor = Cursors.Hand;
            Size = new Size(260, DesignHeight);
            // Default subtitle colour; the owner can override it.
            SubtitleColor = Brand.TextMuted;
        }

        public string FlagCode { get; set; }
        public bool IsAuto { get; set; }
        /// <summary>
        /// Short text shown in a success-coloured capsule after the title; null or empty hides the
        /// capsule and frees its width for the title.
        /// </summary>
        public string Pill { get; set; }
        public string Subtitle { get; set; }
        public Color SubtitleColor { get; set; }
        public bool SubtitleBold { get; set; }
        public string PingText { get; set; }
        public Color PingColor { get; set; }
        /// <summary>
        /// Number of lit bars. A negative value hides the bars; 0 lights none. Any value other than
        /// 2 or 3 uses the Danger colour, and values above 3 light all three bars.
        /// </summary>
        public int Bars { get; set; }
        public bool Selected { get; set; }
        public bool Dimmed { get; set; }
        public bool LinkStyle { get; set; }
        /// <summary>
        /// Makes the unselected card tint start from Surface instead of Bg. Together with LinkStyle
        /// it selects the flat link drawing.
        /// </summary>
        public bool OnBg { get; set; }

        /// <summary>
        /// Set on each card paint; it stays null until a card layout has been painted, and
        /// PaintFlatLink does not update it.
        /// </summary>
        internal Font TitleFontUsed { get; private set; }

        // Геометрия масштабируется линейно от дизайнерской высоты 60.
        internal static int Scale(int value, int height) {
            // Rounds to the nearest pixel. At height 48, Scale(14, 48) = (672 + 30) / 60 = 11,
            // because 11.2 rounds down.
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        internal static Color BarsColor(int lit) {
            // Two lit bars give Warn, three give Success, and any other count gives Danger.
            return lit == 2 ? Brand.Warn : lit == 3 ? Brand.Success : Brand.Danger;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int h = Height;
            int w = Width;
            // The flat link returns here, so it never gets the card fill, the check or the Dimmed
            // veil.
            if (LinkStyle && OnBg) { PaintFlatLink(g, w, h); return; }

            int radius = Scale(Radius, h);
            Color surface;
            if (Selected) {
                surface = Brand.Mix(Color.White, Brand.Accent, 0.08);
            } else {
                // A dimmed tile gets no hover or press tint.
                double alpha = Dimmed ? 0
                    : (_pressed ? 0.10 : (_hover ? 0.05 : 0));
                surface = Brand.Mix(OnBg ? Brand.Surface : Brand.Bg, Brand.Accent, alpha);
            }
            // The fill is inset by half a pixel, while the outlines below use the full bounds.
            var rect = new RectangleF(0.5f, 0.5f, w - 1f, h - 1f);
            // Link style replaces the surface chosen above, even for a selected tile.
            if (LinkStyle)
                surface = Brand.Mix(Color.White, Brand.Accent,
                    _pressed ? 0.08 : (_hover ? 0.04 : 0));
            Brand.FillRounded(g, rect, radius, surface);
            if (Selected) {
                // The selection outline is at least 2 pixels and grows with height: h = 90 gives
                // 3.
                Brand.StrokeRounded(g, new RectangleF(0, 0, w, h), radius, Brand.Accent,
                    Math.Max(2f, h / 30f));
            } else if (LinkStyle) {
                Brand.StrokeRounded(g, new RectangleF(0, 0, w, h), radius, Brand.BorderStrong, 1f);
            }

            int x = Scale(PadSide, h);
            if (LinkStyle) {
                // Плюс в облачке, как у кнопки «Добавить аккаунт».
                int plus = Scale(22, h);
                DrawBubblePlus(g, new RectangleF(x, (h - plus) / 2f, plus, plus),
                    Brand.Accent);
                x += plus;
            } else if (IsAuto) {
                int badgeSize = Scale(BadgeSize, h);
                var badge = new RectangleF(x, (h - badgeSize) / 2f, badgeSize, badgeSize);
                // The bolt badge is the surface mixed with 14 % accent, so it tracks selection and
                // hover.
                using (var bg = new SolidBrush(Brand.Mix(surface, Brand.Accent, 0.14))) g.FillEllipse(bg, badge);
                // The bolt fills 52 % of the badge and is centred in it.
                float boltSize = badgeSize * 0.52f;
                LocationButton.DrawBolt(g, new RectangleF(
                    badge.X + (badgeSize - boltSize) / 2f,
                    badge.Y + (badgeSize - boltSize) / 2f, boltSize, boltSize), Brand.Accent);
                x += badgeSize;
            } else {
                int flagSize = Scale(FlagSize, h);
                int flagTop = (h - flagSize) / 2;
                LocationFlags.Draw(g, new RectangleF(x, flagTop, flagSize, flagSize), FlagCode,
                    Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), Brand.TextMuted);
                x += flagSize;
            }
            x += Scale(LeadGap, h);

            // From here `right` moves leftwards as each trailing element claims its width plus
            // TrailGap.
            int right = w - Scale(PadSide, h);
            if (Selected) {
                int c = Scale(CheckSize, h);
                DrawCheck(g, new RectangleF(right - c, (h - c) / 2f, c, c));
                // The check is placed first, so it sits nearest the right edge.
                right -= c + Scale(TrailGap, h);
            }

            if (LinkStyle) {
                // Шеврон перехода: рисуем свой «›».
                int cs = Scale(PadSide, h);
                DrawChevronRight(g, new RectangleF(right - cs, (h - cs) / 2f, cs, cs), Brand.TextMuted);
                right -= cs + Scale(TrailGap, h);
            }
            int pingWidth = string.IsNullOrEmpty(PingText) ? 0 : Measure(PingText, Brand.FontSmallBold);
            // 16 design units = 3 bars × 4 + 2 gaps × 2.
            int barsWidth = Bars >= 0 ? Scale(16, h) : 0;    // 3 столбика по 4 и 2 зазора по 2
            // The ping text and the bars share one column as wide as the wider of the two, and
            // both are right-aligned to `right`.
            int metricsWidth = Math.Max(pingWidth, barsWidth);
            if (metricsWidth > 0) {
                int pingHeight = pingWidth > 0 ? Brand.FontSmallBold.Height : 0;
                // The tallest bar, 6 + 2 × 4 = 14 design units, sets the height of the bars
                // stripe.
                int barsStripe = Bars >= 0 ? Scale(BarBase + 2 * BarStep, h) : 0;
                int metricsGap = pingWidth > 0 && Bars >= 0 ? Scale(4, h) : 0;
                // Centres the stack of ping text, a 4-unit gap and the bars; the gap is used only
                // when both are shown.
                int metricsTop = (h - pingHeight - metricsGap - barsStripe) / 2;
                if (pingWidth > 0) {
                    TextRenderer.DrawText(g, PingText, Brand.FontSmallBold,
                        new Rectangle(right - pingWidth, metricsTop, pingWidth, pingHeight),
                        PingColor, TextFormatFlags.NoPrefix | TextFormatFlags.Right
                            | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                            | TextFormatFlags.NoPadding);
                }
                if (Bars >= 0) DrawBars(g, right - barsWidth, metricsTop + pingHeight + metricsGap, h, Bars);
                right -= metricsWidth + Scale(TrailGap, h);
            }

            var titleMax = Math.Max(0, right - x);
            // The pill width and gap are taken off before the font is chosen, so a pill can push
            // the title down to small bold.
            Font title = FitTitle(Text, titleMax - (string.IsNullOrEmpty(Pill) ? 0 :
                PillWidth(h) + Scale(PillGap, h)));
            TitleFontUsed = title;
            int titleHeight = title.Height;
            bool hasSubtitle = !string.IsNullOrEmpty(Subtitle);
            Font sub = SubtitleBold ? Brand.FontSmallBold : Brand.FontSmall;
            int subHeight = hasSubtitle ? sub.Height : 0;
            // Centres the title, or the title plus a 2-unit gap and the subtitle, vertically.
            int titleTop = (h - titleHeight
                - (hasSubtitle ? Scale(2, h) + subHeight : 0)) / 2;
            // The title box is as wide as the text but no wider than the room left, so the pill
            // follows the text directly and a long title ends in an ellipsis.
            int measured = Math.Min(Math.Max(0, titleMax - (string.IsNullOrEmpty(Pill) ? 0 :
                PillWidth(h) + Scale(PillGap, h))), Measure(Text, title));
            TextRenderer.DrawText(g, Text ?? string.Empty, title,
                new Rectangle(x, titleTop, Math.Max(0, measured), titleHeight),
                Selected || LinkStyle ? Brand.Accent : Brand.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (!string.IsNullOrEmpty(Pill)) {
                // Плашка с круглыми концами (радиус = половина высоты).
                int f = Scale(PillHeight, h);
                // The pill starts right after the drawn title and is centred on the title line;
                // radius f/2 gives round ends.
                var pill = new Rectangle(x + measured + Scale(PillGap, h),
                    titleTop + (titleHeight - f) / 2, PillWidth(h), f);
                Brand.FillRounded(g, pill, f / 2f, Brand.SuccessSoft);
                TextRenderer.DrawText(g, Pill, Brand.FontSmallBold, pill, Brand.Success,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            if (hasSubtitle) {
                // The subtitle uses the full title width, because no pill sits on its line.
                TextRenderer.DrawText(g, Subtitle, sub,
                    new Rectangle(x, titleTop + titleHeight + Scale(2, h), titleMax, subHeight),
                    SubtitleColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            if (Dimmed) {
                // Half-transparent BackColor over everything, including the check and metrics.
                using (var veil = new SolidBrush(Color.FromArgb(128, BackColor)))
                    g.FillRectangle(veil, 0, 0, w, h);
            }
        }

        // Плоская ссылка на фоне родителя: плюс в облачке и текст цветом Accent,
        // подчёркивание под текстом при наведении, подпись по центру ниже.
        private void PaintFlatLink(Graphics g, int w, int h) {
            Font titleFont = Brand.FontBodySemibold;
            Font subFont = Brand.FontBodySmall;
            Size unbounded = new Size(int.MaxValue, int.MaxValue);
            // The plus glyph is 16 design units here, smaller than the 22 used in the card layout.
            int plus = Scale(16, h);
            int gap = Scale(TrailGap, h);
            int titleWidth = TextRenderer.MeasureText(Text ?? string.Empty, titleFont,
                unbounded, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int titleHeight = titleFont.Height;
            bool hasSub = !string.IsNullOrEmpty(Subtitle);
            int subHeight = hasSub ? subFont.Height : 0;
            int gapY = hasSub ? Scale(6, h) : 0;
            // The title and optional subtitle, with a 6-unit gap, are centred vertically as one
            // block.
            int blockTop = (h - titleHeight - gapY - subHeight) / 2;
            // The plus, gap and title are centred horizontally as a group; when wider than the
            // control the group is clamped and the title gets an ellipsis.
            int width = Math.Min(w, plus + gap + titleWidth);
            int left = (w - width) / 2;
            // While pressed, the accent is mixed 25 % towards the text colour; the plus, title and
            // underline all use this colour.
            Color line = _pressed ? Brand.Mix(Brand.Accent, Brand.Text, 0.25) : Brand.Accent;
            DrawBubblePlus(g, new RectangleF(left, blockTop + (titleHeight - plus) / 2f, plus, plus), line);
            var titleRect = new Rectangle(left + plus + gap, blockTop,
                Math.Max(0, width - plus - gap), titleHeight);
            TextRenderer.DrawText(g, Text ?? string.Empty, titleFont, titleRect, line, BackColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (_hover || _pressed) {
                using (var pen = new Pen(line, Math.Max(1, h / 60f))) {
                    // The underline sits inside the title rectangle, max(2, titleHeight / 8)
                    // pixels above its bottom, and is no longer than the text or the rectangle.
                    int y = titleRect.Bottom - Math.Max(2, titleHeight / 8);
                    g.DrawLine(pen, titleRect.Left, y, titleRect.Left + Math.Min(titleWidth, titleRect.Width), y);
                }
            }
            if (hasSub) {
                // The subtitle spans the full tile width and is centred on its own, not with the
                // plus.
                TextRenderer.DrawText(g, Subtitle, subFont,
                    new Rectangle(0, blockTop + titleHeight + gapY, w, subHeight), Brand.TextMuted, BackColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                        | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private int PillWidth(int h) {
            if (string.IsNullOrEmpty(Pill)) return 0;
            // Text width plus PillPad on both sides; zero when there is no pill.
            return Measure(Pill, Brand.FontSmallBold) + Scale(PillPad, h) * 2;
        }

        private static Font FitTitle(string text, int width) {
            // Only two fonts are tried. If bold body does not fit, small bold is used even if it
            // also overflows, and the caller's ellipsis then clips it.
            return Measure(text, Brand.FontBodyBold) <= width ? Brand.FontBodyBold : Brand.FontSmallBold;
        }

        private static int Measure(string text, Font font) {
            // Null text measures as empty, with the same flags used for drawing.
            return TextRenderer.MeasureText(text ?? string.Empty, font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private static void DrawBars(Graphics g, int left, int top, int h, int lit) {
            Color litColor = BarsColor(lit);
            Color offColor = Brand.Mix(Color.White, Brand.TextMuted, 0.25);
            int width = Scale(BarWidth, h);
            int stripeHeight = Scale(BarBase + 2 * BarStep, h);
            // Bar i is 6 + 4 × i units tall (6, 10, 14 at design height), and bars with index
            // below `lit` get the lit colour.
            for (int i = 0; i < 3; i++) {
                int barH = Scale(BarBase + BarStep * i, h);     // высота = base + step*i
                int x = left + i * (width + Scale(BarGap, h));
                // Each bar's top is set so that all bars end at the bottom of the stripe.
                var r = new RectangleF(x, top + stripeHeight - barH, width, barH);
                // A corner radius of half the bar width rounds both ends.
                Brand.FillRounded(g, r, width / 2f, i < lit ? litColor : offColor);
            }
        }

        // Шеврон «›» скруглённой линией.
        private static void DrawChevronRight(Graphics g, RectangleF r, Color color) {
            // The stroke scales with the box, but is never thinner than 1.5 pixels.
            using (var pen = new Pen(color, Math.Max(1.5f, r.Width / 7f))) {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, new[] {
                    new PointF(r.X + r.Width * 0.36f, r.Y + r.Height * 0.2f),
                    new PointF(r.X + r.Width * 0.66f, r.Y + r.Height * 0.5f),
                    new PointF(r.X + r.Width * 0.36f, r.Y + r.Height * 0.8f),
                });
            }
        }

        // Облачко с хвостом слева-внизу и плюсом внутри.
        private static void DrawBubblePlus(Graphics g, RectangleF r, Color color) {
            using (var pen = new Pen(color, Math.Max(1.5f, r.Width / 12f))) {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The bubble body fills the upper 62 % of the box, leaving room below for the
                // tail, which reaches 92 %.
                var body = new RectangleF(r.X + r.Width * 0.08f, r.Y + r.Height * 0.10f,
                    r.Width * 0.84f, r.Height * 0.62f);
                using (var path = Brand.RoundedRect(body, r.Width * 0.14f)) g.DrawPath(pen, path);
                g.DrawLines(pen, new[] {                      // хвост под левый-нижний угол
                    new PointF(body.X + body.Width * 0.22f, body.Bottom),
                    new PointF(body.X + body.Width * 0.14f, r.Y + r.Height * 0.92f),
                    new PointF(body.X + body.Width * 0.44f, body.Bottom),
                });
                float cx = body.X + body.Width / 2f, cy = body.Y + body.Height / 2f;   // плюс внутри
                // Each plus arm is 24 % of the body height, measured from the body centre.
                float arm = body.Height * 0.24f;
                g.DrawLine(pen, cx - arm, cy, cx + arm, cy);
                g.DrawLine(pen, cx, cy - arm, cx, cy + arm);
            }
        }

        // Галочка выбранного: круг (по умолчанию Accent) + белая polyline
        // (0.28/0.52), (0.44/0.67), (0.72/0.36).
        internal static void DrawCheck(Graphics g, RectangleF r) { DrawCheck(g, r, Brand.Accent); }

        /// <summary>
        /// Fills the circle, then draws the white tick scaled to the same box, with a stroke at
        /// least 1.5 pixels wide.
        /// </summary>
        internal static void DrawCheck(Graphics g, RectangleF r, Color fill) {
            using (var brush = new SolidBrush(fill)) g.FillEllipse(brush, r);
            using (var pen = new Pen(Color.White, Math.Max(1.5f, r.Width / 9f))) {
                pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                g.DrawLines(pen, new[] {
                    new PointF(r.X + r.Width * 0.28f, r.Y + r.Height * 0.52f),
                    new PointF(r.X + r.Width * 0.44f, r.Y + r.Height * 0.67f),
                    new PointF(r.X + r.Width * 0.72f, r.Y + r.Height * 0.36f)
                });
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // A dimmed tile shows no pressed fill.
            if (e.Button == MouseButtons.Left && !Dimmed) { _pressed = true; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
        protected override void OnClick(EventArgs e) {
            // Returning before the base call means Click is not raised for a dimmed tile;
            // PerformClickForTest goes through this check too.
            if (Dimmed) return;              // приглушённая плитка неактивна
            base.OnClick(e);
        }

        internal void PerformClickForTest() { OnClick(EventArgs.Empty); }
    }
}
