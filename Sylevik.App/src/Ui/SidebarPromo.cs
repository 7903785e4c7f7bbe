/*
 * Owner-drawn sidebar control that shows either a carousel of promo tiles with a close button and
 * page dots, or a single service tile with a capsule button. All layout is written in design
 * units, and S scales them by K, the ratio of the actual Height to DesignHeight, so the owner
 * sizes the control and the drawing follows. SetSlides and SetService replace each other's
 * content, and Current, SlideCount and the heights all switch on whether a service tile is set.
 * OnPaint, HitTest and the mouse handlers share the same rectangles. HitTest returns -1 for
 * nothing, 0 for the tile, 1 for close and 2 plus an index for a dot, and Press turns these codes
 * into events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class SidebarPromo : Control
    {
        /// <summary>
        /// Tile heights in unscaled design units; the dots strip adds DotsHeight under the tile.
        /// </summary>
        public const int CompactHeight = 64;
        public const int FullHeight = 94;
        public const int ServiceHeight = 96;
        public const int DotsHeight = 20;
        public const int FullFromWindowHeight = 720;
        const int Pad = 12;
        const int CloseSize = 20;
        /// <summary>
        /// Width kept free on the title's right so the title does not run under the close button.
        /// </summary>
        const int CloseReserve = 28;
        const int CircleFull = 36;
        internal const int CircleCompact = 26;
        const int ImageSize = 44;
        const int Dot = 6;
        const int DotActive = 16;
        const int DotGap = 6;
        /// <summary>
        /// Width of a dot's click box, also used as the capsule height.
        /// </summary>
        const int DotHit = 24;

        readonly List<PromoTileView> _slides = new List<PromoTileView>();
        /// <summary>
        /// Index of the shown slide, kept within range by SetSlides.
        /// </summary>
        int _current;
        /// <summary>
        /// When set, the control is in service mode: no slides, no close button and no dots.
        /// </summary>
        PromoTileView _service;
        string _serviceCapsule;
        bool _compact = true;
        /// <summary>
        /// Last HitTest code under the pointer, used for the hover effects.
        /// </summary>
        int _hover = -1;
        /// <summary>
        /// A click counts only when the left button went down and came up on this control.
        /// </summary>
        bool _pressed;

        public SidebarPromo()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Font = Brand.FontBodySemibold;
            // Starts hidden; nothing in this class shows it.
            Visible = false;
        }

        public event EventHandler TileClicked;
        public event EventHandler CloseClicked;
        public event EventHandler DotClicked;

        /// <summary>
        /// Set by Press before DotClicked is raised, so handlers read the chosen index here.
        /// </summary>
        public int DotIndex { get; private set; }

        public bool Compact { get { return _compact; } set { _compact = value; Invalidate(); } }

        public PromoTileView Service { get { return _service; } }

        public void SetSlides(IList<PromoTileView> slides, int current)
        {
            _service = null;
            _serviceCapsule = null;
            _slides.Clear();
            if (slides != null) _slides.AddRange(slides);
            // Clamps the index, for example 5 with three slides gives 2, and -1 gives 0.
            _current = _slides.Count == 0 ? 0 : Math.Max(0, Math.Min(current, _slides.Count - 1));
            AccessibleName = Current == null ? string.Empty : Current.Title;
            Invalidate();
        }

        public void SetService(string title, string capsule)
        {
            _slides.Clear();
            // An empty title leaves no service tile and no slides, so Current is null and only the
            // background paints.
            _service = string.IsNullOrEmpty(title) ? null : new PromoTileView { Title = title, Gift = true };
            _serviceCapsule = capsule;
            AccessibleName = title ?? string.Empty;
            Invalidate();
        }

        public PromoTileView Current
        {
            // The service tile takes priority over the slides.
            get { return _service != null ? _service : (_slides.Count == 0 ? null : _slides[_current]); }
        }

        public int SlideCount { get { return _service != null ? 0 : _slides.Count; } }

        public string ServiceCapsule { get { return _serviceCapsule; } }

        public int TileDesignHeight
        {
            get
            {
                if (_service != null) return ServiceHeight;
                return _compact ? CompactHeight : FullHeight;
            }
        }

        /// <summary>
        /// The dots strip is added only with more than one slide, for example full mode with three
        /// slides gives 94 + 20 = 114.
        /// </summary>
        public int DesignHeight { get { return TileDesignHeight + (SlideCount > 1 ? DotsHeight : 0); } }

        float K
        {
            get
            {
                // For example, Height 171 over DesignHeight 114 gives K = 1.5, so S(12) = 18;
                // before the control has a height K falls back to 1.
                if (Height > 0)
                    return (float)Height / Math.Max(1, DesignHeight);
                return 1f;
            }
        }

        int S(int value) { return (int)Math.Round(value * K); }

        /// <summary>
        /// The tile spans the full width, and the dots strip lies below it.
        /// </summary>
        Rectangle TileRect { get { return new Rectangle(0, 0, Width, S(TileDesignHeight)); } }

        Rectangle CloseRect
        {
            get
            {
                int size = S(CloseSize);
                // Close button sits 6 units in from the top-right corner.
                return new Rectangle(Width - S(6) - size, S(6), size, size);
            }
        }

        RectangleF ArtRect
        {
            get
            {
                Rectangle tile = TileRect;
                int pad = S(Pad);
                PromoTileView tilev = Current;
                bool image = tilev != null && tilev.Image != null && !_compact;
                // An image is used only in full mode; otherwise a glyph circle sized for the mode
                // is drawn.
                int size = image ? S(ImageSize) : S(_compact ? CircleCompact : CircleFull);
                // Art is anchored to the tile's bottom-right corner, inside the padding.
                return new RectangleF(tile.Right - pad - size, tile.Bottom - pad - size, size, size);
            }
        }

        int TitleWidth(Rectangle tile)
        {
            int pad = S(Pad);
            if (_service != null) return tile.Width - pad * 2;
            int art = _compact ? S(CircleCompact) + S(8) : S(CloseReserve) - S(4);
            // Subtracts the larger of the art reserve and the close reserve; at K = 1 and width
            // 220, compact gives 220 - 24 - 34 = 162 and full gives 220 - 24 - 24 = 172.
            return tile.Width - pad * 2 - Math.Max(art, S(CloseReserve) - S(4));
        }

        internal bool CloseClearOfArt()
        {
            Rectangle c = CloseRect;
            return !ArtRect.IntersectsWith(new RectangleF(c.X, c.Y, c.Width, c.Height));
        }

        internal bool TitleClearOfArt()
        {
            Rectangle tile = TileRect;
            // Always true in full mode, where the art sits lower than the title.
            return S(Pad) + TitleWidth(tile) <= ArtRect.Left || !_compact;
        }

        Rectangle DotRect(int index)
        {
            int n = SlideCount;
            // Row width is one wide active dot plus the other dots with their gaps, for example 16
            // + 2 × (6 + 6) = 40 at K = 1 with three dots, centred in the width.
            int total = S(DotActive) + (n - 1) * (S(Dot) + S(DotGap));
            int x = (Width - total) / 2;
            // Advances past each earlier dot, using the wide width for the current one.
            for (int k = 0; k < index; k++) x += (k == _current ? S(DotActive) : S(Dot)) + S(DotGap);
            int w = index == _current ? S(DotActive) : S(Dot);
            // Dots are centred vertically in the strip below the tile.
            int cy = S(TileDesignHeight) + S(DotsHeight) / 2;
            return new Rectangle(x, cy - S(Dot) / 2, w, S(Dot));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            PromoTileView tile = Current;
            if (tile == null) return;
            Rectangle rect = TileRect;
            Color back = tile.Gift ? Brand.PromoTint : Brand.Surface;
            Brand.FillRounded(g, rect, S(14), back);
            // In slide mode, hovering the tile draws a thin line along its bottom edge.
            if (_hover == 0 && _service == null)
            {
                using (Pen line = new Pen(Brand.NavLine, 1f))
                    g.DrawLine(line, rect.X + S(14), rect.Bottom - 0.5f, rect.Right - S(14), rect.Bottom - 0.5f);
            }

            int pad = S(Pad);
            RectangleF art = ArtRect;
            int leftPad = pad;
            int titleWidth = TitleWidth(rect);

            // Height of one line of the title font; the title box holds two lines and ellipsizes
            // the rest.
            Size one = TextRenderer.MeasureText(g, "Ag", Brand.FontBodySemibold, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding);
            Rectangle titleRect = new Rectangle(leftPad, pad, Math.Max(1, titleWidth), one.Height * 2);
                TextRenderer.DrawText(g, tile.Title ?? string.Empty, Brand.FontBodySemibold, titleRect, Brand.Text, back,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                        TextFormatFlags.NoPadding);

            // Service mode draws only the title and capsule, with no art, close button or dots.
            if (_service != null)
            {
                Point capAt = new Point(leftPad, rect.Bottom - pad - S(DotHit));
                DrawCapsule(g, back, capAt);
                return;
            }
            int titleLines = TextRenderer.MeasureText(g, tile.Title ?? string.Empty, Brand.FontBodySemibold,
                new Size(Math.Max(1, titleWidth), int.MaxValue),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak |
                    TextFormatFlags.NoPadding).Height;
            // The measured title height is capped at two lines so the subtitle starts right under
            // what was actually drawn.
            int titleBottom = pad + Math.Min(titleLines, one.Height * 2);

            if (!_compact && !string.IsNullOrEmpty(tile.Text))
            {
                int textTop = titleBottom + S(2);
                // Subtitle is one line, DotActive units tall.
                Rectangle textRect = new Rectangle(leftPad, textTop, Math.Max(1, titleWidth), S(DotActive));
                TextRenderer.DrawText(g, tile.Text, Brand.FontBodySmall, textRect, Brand.TextMuted, back,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.NoPadding);
            }

            // The badge sits at the bottom-left, in full mode only.
            if (!_compact && !string.IsNullOrEmpty(tile.Badge))
                DrawBadge(g, tile.Badge, new Point(leftPad, rect.Bottom - pad - S(22)));

            if (tile.Image != null && !_compact)
            {
                g.DrawImage(tile.Image, Rectangle.Round(art));
            }
            else GlyphCircle.Draw(g, art, GlyphOf(tile.Icon), GlyphTone.Container);

            Rectangle cb = CloseRect;
            // The close button gets a filled circle and darker glyph when hovered.
            if (_hover == 1)
            {
                using (SolidBrush hot = new SolidBrush(Brand.Inset)) g.FillEllipse(hot, cb);
            }
            int gl = S(Pad);
            LineIcons.Draw(g, LineIcons.Glyph.X, new RectangleF(cb.X + (cb.Width - gl) / 2f,
                cb.Y + (cb.Height - gl) / 2f, gl, gl), _hover == 1 ? Brand.Text : Brand.TextFaint);

            if (SlideCount > 1)
            {
                for (int i = 0; i < SlideCount; i++)
                {
                    Rectangle d = DotRect(i);
                    Brand.FillRounded(g, new RectangleF(d.X, d.Y, d.Width, d.Height),
                        d.Height / 2f, i == _current ? Brand.Accent : Brand.BorderStrong);
                }
            }
        }

        void DrawBadge(Graphics g, string badge, Point at)
        {
            // Badges that start with a minus sign or hyphen, or end with "%", use the success
            // colours; all others use the primary container colours.
            bool down = badge.StartsWith("−", StringComparison.Ordinal) || badge.StartsWith("-", StringComparison.Ordinal) ||
                badge.EndsWith("%", StringComparison.Ordinal);
            Size sz = Brand.PillSize(badge, Brand.FontPill, S(22), S(8), false);
            Rectangle r = new Rectangle(at, sz);
            Brand.DrawPill(g, r, badge, Brand.FontPill,
                down ? Brand.SuccessSoft : Brand.PrimaryContainer,
                down ? Brand.Success : Brand.OnPrimaryContainer, false);
        }

        void DrawCapsule(Graphics g, Color back, Point at)
        {
            if (string.IsNullOrEmpty(_serviceCapsule)) return;
            int textW = TextRenderer.MeasureText(g, _serviceCapsule, Brand.FontPill, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int chevron = S(12);
            // Capsule width is padding on both sides, plus the text, plus 2 units, plus the
            // chevron.
            int w = S(Pad) * 2 + textW + S(2) + chevron;
            Rectangle r = new Rectangle(at.X, at.Y, w, S(DotHit));
            // The capsule darkens slightly while the tile is hovered.
            Color fill = _hover == 0 ? Brand.Mix(Brand.PrimaryContainer, Brand.OnPrimaryContainer, 0.08) : Brand.PrimaryContainer;
            Brand.FillRounded(g, r, r.Height / 2f, fill);
            TextRenderer.DrawText(g, _serviceCapsule, Brand.FontPill, new Rectangle(r.X + S(Pad), r.Y, textW + S(2), r.Height),
                Brand.OnPrimaryContainer, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
                new RectangleF(r.X + S(Pad) + textW + S(2), r.Y + (r.Height - chevron) / 2f, chevron, chevron),
                Brand.OnPrimaryContainer);
        }

        internal static LineIcons.Glyph GlyphOf(string icon)
        {
            // "web" and "router" share the globe glyph; null or any unknown name gives the gem
            // glyph.
            switch (icon)
            {
                case "devices": return LineIcons.Glyph.MonitorSmartphone;
                case "web":
                case "router": return LineIcons.Glyph.Globe;
                case "gift": return LineIcons.Glyph.Gift;
                case "percent": return LineIcons.Glyph.BadgePercent;
                case "bolt": return LineIcons.Glyph.Zap;
                case "shield": return LineIcons.Glyph.ShieldCheck;
                case "chat": return LineIcons.Glyph.MessageCircle;
                case "tv": return LineIcons.Glyph.Tv;
                case "phone": return LineIcons.Glyph.Smartphone;
                default: return LineIcons.Glyph.Gem;
            }
        }

        int HitTest(Point p)
        {
            if (Current == null) return -1;
            // Close is tested before the tile because its rectangle lies inside the tile; service
            // mode has no close button.
            if (_service == null && CloseRect.Contains(p)) return 1;
            if (TileRect.Contains(p)) return 0;
            for (int i = 0; i < SlideCount; i++)
            {
                Rectangle d = DotRect(i);
                // Each dot's click box is DotHit units wide, centred on the dot, and fills the
                // strip's height, so it is wider than the visible dot.
                Rectangle hit = new Rectangle(d.X + d.Width / 2 - S(DotHit) / 2, S(TileDesignHeight), S(DotHit), S(DotsHeight));
                if (hit.Contains(p)) return 2 + i;
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hover = HitTest(e.Location);
            // Repaints and changes the cursor only when the hovered part changes.
            if (hover != _hover)
            {
                _hover = hover;
                Cursor = hover >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            // Leaving the control cancels any pending press.
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            _pressed = e.Button == MouseButtons.Left;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_pressed || e.Button != MouseButtons.Left) return;
            _pressed = false;
            // The target is taken where the button is released, so a press that started on the
            // tile and ends on close raises CloseClicked.
            Press(HitTest(e.Location));
        }

        internal void Press(int hit)
        {
            // Tile and close events are raised only when a handler is attached, but DotIndex is
            // updated for any dot code.
            if (hit == 0 && TileClicked != null) TileClicked(this, EventArgs.Empty);
            else if (hit == 1 && CloseClicked != null) CloseClicked(this, EventArgs.Empty);
            else if (hit >= 2) { DotIndex = hit - 2; if (DotClicked != null) DotClicked(this, EventArgs.Empty); }
        }

        internal Point CloseMenuPoint()
        {
            Rectangle c = CloseRect;
            // Screen point just below the close button's left edge.
            return PointToScreen(new Point(c.Left, c.Bottom + S(4)));
        }
    }
}
