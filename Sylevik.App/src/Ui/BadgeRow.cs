/*
 * Lays out and paints a header row. Arrange measures the title and the optional subtitle at a
 * given width, stores rectangles for the badge and the text, and sets Height, and OnPaint draws
 * only from those stored rectangles. Sizes are scaled and text is measured through the owner
 * control. Arrange must run before painting shows anything, and again after the width or the text
 * changes; until then every rectangle is empty and OnPaint only clears the background.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// A header row: a 40dp rounded badge holding a 22dp icon, beside a title
    /// and an optional muted subtitle.
    /// </summary>
    internal sealed class BadgeRow : Control
    {
        /// <summary>
        /// Sizes are in unscaled units; S converts them through the owner when arranging and
        /// painting.
        /// </summary>
        internal const int Badge = 40;
        internal const int Icon = 22;
        internal const int GapToText = 12;
        internal const int InsetRadius = 12;

        /// <summary>
        /// Control whose DPI and text measurement drive this row's scaling; it can be a parent
        /// rather than the row itself.
        /// </summary>
        private readonly Control _owner;
        private Rectangle _badge;
        private Rectangle _title;
        private Rectangle _subtitle;

        public BadgeRow(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.White;
            BadgeFill = Brand.Neutral;
            BadgeInk = Brand.Text;
            TitleFont = Brand.FontBody;
            TitleColor = Brand.Text;
            Size = new Size(400, Badge);
        }

        public LineIcons.Glyph Glyph { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public Color BadgeFill { get; set; }
        public Color BadgeInk { get; set; }
        public Font TitleFont { get; set; }
        public Color TitleColor { get; set; }

        /// <summary>
        /// While the owner is null or has no handle yet, the value comes back unscaled, so an
        /// Arrange run before the handle exists lays out at base size and has to be repeated later.
        /// </summary>
        private int S(int value)
        {
            if (_owner == null || !_owner.IsHandleCreated) return value;
            return Dpi.Scale(_owner, value);
        }

        private int Measure(string text, Font font, int width)
        {
            // Empty text or a non-positive width measures as zero height, and a zero-height
            // subtitle then gets no rectangle at all.
            return string.IsNullOrEmpty(text) || width <= 0
                ? 0 : ContentView.MeasureTextFor(_owner, text, font, width);
        }

        /// <summary>Measure and place the badge and the text at a row width; returns the height the row wants.</summary>
        public int Arrange(int width)
        {
            int badge = S(Badge);
            int tx = badge + S(GapToText);
            int tw = System.Math.Max(0, width - tx);
            int th = Measure(Title, TitleFont, tw);
            int sh = Measure(Subtitle, Brand.FontSmall, tw);
            // The text block is the title, plus a 2-unit gap and the subtitle only when the
            // subtitle measures non-zero.
            int block = th + (sh > 0 ? S(2) + sh : 0);
            int height = System.Math.Max(badge, block);
            // A block shorter than the badge is centered against it; e.g. unscaled at width 400
            // the badge is 40, the text starts at 52 and is 348 wide, and a 20-tall title alone
            // gives block 20, row height 40 and ty 10.
            int ty = block < badge ? (badge - block) / 2 : 0;

            _badge = new Rectangle(0, 0, badge, badge);
            _title = new Rectangle(tx, ty, tw, th);
            _subtitle = sh > 0 ? new Rectangle(tx, ty + th + S(2), tw, sh) : Rectangle.Empty;
            Height = height;
            Invalidate();
            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            if (_badge.Width > 0)
            {
                Brand.FillRounded(g, new RectangleF(_badge.X, _badge.Y, _badge.Width, _badge.Height),
                    S(InsetRadius), BadgeFill);
                // The icon keeps the 22:40 ratio to the badge, so a badge scaled to 80 draws a 44
                // icon centered inside it.
                float icon = _badge.Width * Icon / (float)Badge;
                LineIcons.Draw(g, Glyph, new RectangleF(_badge.X + (_badge.Width - icon) / 2f,
                    _badge.Y + (_badge.Height - icon) / 2f, icon, icon), BadgeInk);
            }
            // Title and subtitle are drawn only where Arrange gave them width, so painting before
            // Arrange skips the text.
            if (!string.IsNullOrEmpty(Title) && _title.Width > 0)
            {
                TextRenderer.DrawText(g, Title, TitleFont, _title, TitleColor,
                    ContentView.FlagsFor(Title, TitleFont, _title.Width) | TextFormatFlags.Default);
            }
            if (!string.IsNullOrEmpty(Subtitle) && _subtitle.Width > 0)
            {
                TextRenderer.DrawText(g, Subtitle, Brand.FontSmall, _subtitle, Brand.TextMuted,
                    ContentView.FlagsFor(Subtitle, Brand.FontSmall, _subtitle.Width) | TextFormatFlags.Default);
            }
        }
    }
}
