using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui {
    /// <summary>
    /// Одна плитка устройства в общем гриде первого шага гайда — скруглённая
    /// кнопка с иконкой платформы, её названием и подписью. Высота фиксирована
    /// (76 px); ширина тянется строкой грида.
    /// </summary>
    internal sealed class DeviceTile : Control {
        /// <summary>76 px — расчётная высота плитки.</summary>
        public const int DesignHeight = 76;

        /// <summary>Иконка платформы 44 px.</summary>
        public const int IconSize = 44;

        /// <summary>
        /// The stacked layout has its own paddings, so these five gaps apply only to the
        /// side-by-side tile.
        /// </summary>
        private const int Pad = 16;       // горизонтальный зазор от края до иконки
        private const int IconGap = 16;   // между иконкой и названием
        private const int TitleGap = 4;   // между названием и строкой-подсказкой
        private const int TrailGap = 8;   // до стрелки-шеврона справа
        private const int Chevron = 16;   // сторона стрелки-шеврона справа

        private bool _hover;
        private bool _pressed;

        /// <summary>Расчётная высота стопленной плитки.</summary>
        public const int StackedDesignHeight = 140;

        private const int StackedPad = 14;       // отступ от края стопленной плитки
        private const int StackedIconGap = 10;   // между иконкой и названием в стопке

        public DeviceTile() {
            // Everything is sized from the current height, so ResizeRedraw is needed. Double
            // buffering together with painting only in WM_PAINT keeps the custom drawing from
            // flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Сама плитка не получает фокус.
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontTitleMedium;
            BackColor = Brand.Bg;   // скругления на parent-холсте, как у кнопок
            Cursor = Cursors.Hand;
            // 320 is only a starting width; the grid row sets the real one.
            Size = new Size(320, DesignHeight);
        }

        /// <summary>Платформа плитки — её иконка выбирается по ней.</summary>
        public DevicePlatform Platform { get; set; }

        /// <summary>Стопленная плитка: иконка сверху по центру, название и подпись
        /// под ней по центру.</summary>
        public bool Stacked { get; set; }

        /// <summary>Подпись под названием; пустая — рисуется только название.</summary>
        public string Subtitle { get; set; }

        /// <summary>
        /// Ширина стопленной плитки, при которой название и подпись (в две строки)
        /// помещаются между боковыми отступами.
        /// </summary>
        internal static int NeededStackedWidth(string title, string subtitle) {
            Size none = new Size(int.MaxValue, int.MaxValue);
            int titleW = string.IsNullOrEmpty(title) ? 0 : TextRenderer.MeasureText(
                title, Brand.FontTitleMedium, none, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int subW = string.IsNullOrEmpty(subtitle) ? 0 : TextRenderer.MeasureText(
                subtitle, Brand.FontBodySmall, none, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The subtitle wraps onto two lines, so half its single-line width is taken, rounded
            // up, plus 24 of slack for a line break away from the middle. For example, subW 301
            // gives 151 + 24 = 175, which wins over a title of 160.
            int tw = Dpi.ToLayout(null, Math.Max(titleW, (subW + 1) / 2 + 24));
            // The side padding is added on both sides after the text width is converted.
            return StackedPad + tw + StackedPad;
        }

        /// <summary>Рисует стопленную плитку: иконка сверху по центру, под ней название
        /// и подпись, обе по центру; размеры пересчитываются от
        /// <see cref="StackedDesignHeight"/>.</summary>
        private void PaintStacked(Graphics g, Color fill) {
            int height = Height, w = Width;
            // This rounds to the nearest pixel against the 140 px design height. At height 70,
            // IconSize 44 becomes (3080 + 70) / 140 = 22.
            Func<int, int> scale = v => (v * height + StackedDesignHeight / 2) / StackedDesignHeight;
            int pad = scale(StackedPad), iconSize = scale(IconSize);
            int top = pad;
            PlatformIcon.Draw(g, new RectangleF((w - iconSize) / 2f, top, iconSize, iconSize), Platform);
            top += iconSize + scale(StackedIconGap);
            // This keeps the text width at 1 or more when the tile is narrower than both paddings.
            int textW = Math.Max(1, w - pad * 2);
            // The title row follows the font height and does not scale with the tile.
            int titleH = Font.Height;
            TextRenderer.DrawText(g, Text ?? string.Empty, Font,
                new Rectangle(pad, top, textW, titleH), Brand.Text, fill,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            top += titleH + scale(TitleGap);
            if (!string.IsNullOrEmpty(Subtitle)) {
                // The subtitle gets at most two lines and never runs past the bottom padding.
                // Max(0) keeps the height from going negative on a short tile.
                int subHeight = Math.Min(Brand.FontBodySmall.Height * 2, Math.Max(0, height - pad - top));
                TextRenderer.DrawText(g, Subtitle, Brand.FontBodySmall,
                    new Rectangle(pad, top, textW, subHeight), Brand.TextMuted, fill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Пересчёт расчётного размера (при высоте <see cref="DesignHeight"/>) под
        /// фактическую высоту плитки, с округлением.
        /// </summary>
        internal static int Scale(int value, int height) {
            // Adding half the divisor rounds to the nearest value. At height 95, Pad 16 becomes
            // (1520 + 38) / 76 = 20.
            return (value * height + DesignHeight / 2) / DesignHeight;
        }

        internal static int NeededWidth(string title, string subtitle) {
            Size none = new Size(int.MaxValue, int.MaxValue);
            int titleW = string.IsNullOrEmpty(title) ? 0 : TextRenderer.MeasureText(
                title, Brand.FontTitleMedium, none, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int subW = string.IsNullOrEmpty(subtitle) ? 0 : TextRenderer.MeasureText(
                subtitle, Brand.FontBodySmall, none, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int textW = Dpi.ToLayout(null, Math.Max(titleW, subW));
            // DesignHeight stands in for the left part: Pad 16 + icon 44 + IconGap 16 = 76. With
            // 200 px of text the result is 76 + 200 + 8 + 16 + 16 = 316.
            return DesignHeight + textW + TrailGap + Chevron + Pad;
        }

        /// <summary>
        /// Обычная плитка: иконка слева, название и подпись за ней по левому краю,
        /// стрелка-шеврон справа. Стопленная рисуется <see cref="PaintStacked"/>.
        /// Не влезшее обрезается в «...».
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // The clear paints the corners outside the rounded fill in the parent's background
            // colour.
            g.Clear(BackColor);
            int height = Height, w = Width;
            // Pressed takes priority over hover.
            Color fill = _pressed ? Brand.NavSelected : _hover ? Brand.Inset : Brand.Surface;
            if (Stacked) {
                Brand.FillRounded(g, new RectangleF(0, 0, w, height),
                    (StackedPad * height + StackedDesignHeight / 2) / StackedDesignHeight, fill);
                PaintStacked(g, fill);
                return;
            }
            // The corner radius is 14 px at the 76 px design height and scales with the tile.
            Brand.FillRounded(g, new RectangleF(0, 0, w, height), Scale(StackedPad, height), fill);
            int padX = Scale(Pad, height), iconSize = Scale(IconSize, height);

            PlatformIcon.Draw(g, new RectangleF(padX, (height - iconSize) / 2f, iconSize, iconSize), Platform);

            int left = padX + iconSize + Scale(IconGap, height);
            int right = w - Scale(Pad, height);
            int chev = Scale(Chevron, height);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
                new RectangleF(right - chev, (height - chev) / 2f, chev, chev), Brand.TextMuted);
            // After the chevron is drawn, the text's right edge moves left past it and the
            // trailing gap.
            right -= chev + Scale(TrailGap, height);
            int textW = Math.Max(1, right - left);
            int titleH = Font.Height;
            bool hasSubtitle = !string.IsNullOrEmpty(Subtitle);
            int subHeight = 0;
            if (hasSubtitle) {
                // The subtitle is measured at the real text width with wrapping, capped at two
                // lines. This lets the block be centred on its actual height.
                subHeight = Math.Min(Brand.FontBodySmall.Height * 2, TextRenderer.MeasureText(
                    g, Subtitle, Brand.FontBodySmall, new Size(textW, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height);
            }
            // Without a subtitle there is no gap, so a lone title sits exactly in the middle.
            int gap = hasSubtitle ? Scale(TitleGap, height) : 0;
            int blockTop = (height - titleH - gap - subHeight) / 2;
            TextRenderer.DrawText(g, Text ?? string.Empty, Font,
                new Rectangle(left, blockTop, textW, titleH), Brand.Text, fill,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (hasSubtitle) {
                TextRenderer.DrawText(g, Subtitle, Brand.FontBodySmall,
                    new Rectangle(left, blockTop + titleH + gap, textW, subHeight), Brand.TextMuted, fill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak
                    | TextFormatFlags.NoPadding);
            }
        }

        protected override void OnMouseEnter(EventArgs e) {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            _hover = false;
            // Leaving also clears the pressed state, so dragging out does not leave the tile
            // looking pressed.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            // Any button release clears the pressed state, although only the left button sets it.
            _pressed = false;
            Invalidate();
        }

        /// <summary>
        /// This sets hover without the mouse; the next MouseLeave resets it.
        /// </summary>
        internal void ForceHover(bool hover) {
            _hover = hover;
            Invalidate();
        }

        internal void PerformClickForTest() {
            OnClick(EventArgs.Empty);
        }
    }
}
