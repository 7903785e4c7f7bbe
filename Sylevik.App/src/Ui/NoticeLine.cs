/*
 * Draws one clickable home notice row: a rounded background, a tinted badge with the notice glyph,
 * an ellipsised title and, unless the notice is inert, a trailing chevron. Every design
 * measurement is scaled by K from the 36-pixel design height to the actual control height.
 * TitleRoom is shared by OnPaint and TitleTruncated, so the truncation test matches what is drawn.
 * PreferredWidth lets the caller size the row to its title. Hover and press state come from the
 * mouse handlers, and each change repaints the row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Notice in the home notice column: capsule chip on the left, the title to its
    /// right, the muted chevron trailing the title while the notice is not inert.
    /// Inert notices draw no highlight, hand, or chevron.
    /// </summary>
    internal sealed class NoticeLine : Control
    {
        // Designed dimensions: this line height and the supported column range.
        public const int DesignHeight = 36;
        /// <summary>
        /// Width limits for the column. Only MaxDesignWidth is used here, as the initial width.
        /// </summary>
        public const int MaxDesignWidth = 504;
        public const int MinDesignWidth = 200;
        private const int Radius = 10;
        private const int PadLeft = 6;
        private const int PadRight = 10;
        private const int Badge = 24;
        private const int BadgeRadius = 8;
        private const int BadgeGlyph = 14;
        private const int GapBadgeTitle = 10;
        private const int GapTitleMore = 4;
        private const int More = 14;

        /// <summary>
        /// Null until SetNotice is called; with no notice, painting only clears the background.
        /// </summary>
        private HomeNotice _notice;
        private bool _hover;
        private bool _pressed;

        public NoticeLine()
        {
            // Custom painting with double buffering. Selectable is switched off, so the row never
            // takes keyboard focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBodySemibold;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Size = new Size(MaxDesignWidth, DesignHeight);
            // Starts hidden; showing the row is left to the code that owns it.
            Visible = false;
        }

        public HomeNotice Notice { get { return _notice; } }

        public void SetNotice(HomeNotice notice)
        {
            _notice = notice;
            Text = notice == null ? string.Empty : notice.Title;
            AccessibleName = Text;
            // The cursor is reset on every call, so reusing the row for a non-inert notice gets
            // the hand cursor back.
            Cursor = (notice != null && notice.Inert) ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }

        private bool Inert { get { return _notice != null && _notice.Inert; } }

        // Title string is wider than the space left for it.
        public bool TitleTruncated()
        {
            if (_notice == null || Width <= 0 || Height <= 0) return false;
            Size measure = TextRenderer.MeasureText(
                _notice.Title ?? string.Empty, Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The width is measured without padding or wrapping, the same way OnPaint measures it,
            // so the two agree.
            return measure.Width > TitleRoom(Width);
        }

        private int TitleRoom(int width)
        {
            // Mirrors OnPaint layout: chip left + chip + badge gap, chevron + desired
            // gap (omitted for inert), right margin.
            int chip = K(PadLeft) + K(Badge) + K(GapBadgeTitle);
            // At height 36 and width 504 this gives chip = 6 + 24 + 10 = 40 and right = 504 - 10 -
            // 18 = 476, so the room is 436. An inert notice gets 454, because no chevron space is
            // kept.
            int right = width - K(PadRight) - (Inert ? 0 : (K(More) + K(GapTitleMore)));
            return Math.Max(0, right - chip);
        }

        private int K(int value)
        {
            // Rounds to the nearest pixel by adding half the design height before dividing. At
            // height 45, K(24) = 1098 / 36 = 30 and K(10) = 468 / 36 = 13. At height 36 every
            // value is returned unchanged.
            return ((value * Height) + (DesignHeight / 2)) / DesignHeight;
        }

        // Single line: chip + gap + title + gap + chevron for standard notices, inert
        // notices omit the trailing gap and chevron, capped at the column maximum.
        public int PreferredWidth(int max, int height)
        {
            if (_notice == null || height <= 0) return 0;
            // Scales against the height argument rather than the current Height, so a width can be
            // computed before the row is resized. Like TitleRoom, it rounds each term separately.
            Func<int, int> K = v => ((v * height) + (DesignHeight / 2)) / DesignHeight;
            Size measure = TextRenderer.MeasureText(
                _notice.Title ?? string.Empty, Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int basic = K(PadLeft) + K(Badge) + K(GapBadgeTitle) + K(PadRight)
                + (Inert ? 0 : (K(GapTitleMore) + K(More)));
            // At height 36, the fixed parts of a non-inert row total 6 + 24 + 10 + 10 + 4 + 14 =
            // 68. A 300-pixel title then asks for 368, subject to the max cap.
            return Math.Min(max, basic + measure.Width);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (_notice == null) return;

            // An inert row keeps the plain surface fill. Otherwise a press takes priority over a
            // hover.
            Color fill = Inert ? Brand.Surface : (_pressed ? Brand.NavSelected : (_hover ? Brand.Inset : Brand.Surface));
            Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), K(Radius), fill);

            Color fg; Color badge;
            // The badge colour is written before the foreground colour, following the order of the
            // out parameters.
            GlyphCircle.Colors(_notice.Tone, out badge, out fg);

            int x = K(PadLeft);
            int badgeSize = K(Badge);
            RectangleF badgeRect = new RectangleF(x, (Height - badgeSize) / 2f, badgeSize, badgeSize);
            Brand.FillRounded(g, badgeRect, K(BadgeRadius), badge);
            int glyphSize = K(BadgeGlyph);
            LineIcons.Draw(g, _notice.Glyph, new RectangleF(badgeRect.X + (badgeSize - glyphSize) / 2f, badgeRect.Y + (badgeSize - glyphSize) / 2f, glyphSize, glyphSize), fg);
            x += badgeSize + K(GapBadgeTitle);

            int moreSize = K(More);

            Size measuredTitle = TextRenderer.MeasureText(g, _notice.Title ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int titleArea = TitleRoom(Width);
            // The title is clipped to TitleRoom and ends with an ellipsis when it is too long.
            TextRenderer.DrawText(g, _notice.Title ?? string.Empty, Font, new Rectangle(x, 0, titleArea, Height), Brand.Text, fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            if (Inert) return; // inert: no chevron, no hover effect, no hand cursor
            // The chevron follows the end of the title rather than the right edge. For a truncated
            // title, that end is the edge of the title room.
            int moreX = x + Math.Min(titleArea, measuredTitle.Width) + K(GapTitleMore);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, new RectangleF(moreX, (Height - moreSize) / 2f, moreSize, moreSize), Brand.TextMuted);
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        /// <summary>
        /// Leaving the row also clears the pressed state, so a drag off the row does not stay
        /// pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }
        /// <summary>
        /// Only the left button shows the pressed state.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); _pressed = false; Invalidate(); }
        /// <summary>
        /// Raises Click directly, without any mouse input.
        /// </summary>
        internal void PerformClickForTest() { OnClick(EventArgs.Empty); }
    }
}
