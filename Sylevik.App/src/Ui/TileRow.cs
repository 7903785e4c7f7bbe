/*
 * Paints one settings-style row. From left to right it shows an optional rounded glyph tile, a
 * title with an optional subtitle, and either a trailing value or a hosted right-edge control,
 * with a chevron when the row is clickable. Setters store the value and repaint; those that move
 * the hosted control go through Relayout. OnPaint works inward from the right edge, and each
 * trailing element shrinks the space left for the text column. Place decides which corners
 * HoverPath rounds, so stacked rows form one rounded group.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // "Drawing a row" as a first-class control. A row carries an optional 32px glyph circle, a
    // title/subtitle, and a trailing value or, when clickable, a chevron. A right-edge control
    // (toggle, combobox) replaces the value.
    internal sealed class TileRow : Control
    {
        // Tile-row metrics: 24px horizontal pad, 16px vertical pad, a 32px glyph circle, a 16px glyph
        // and a 16px chevron.
        internal const int PadH = 24;
        internal const int PadV = 16;
        internal const int InsetSize = 32;
        internal const int GlyphSize = 16;
        internal const int ChevronSize = 16;
        // Row height: 64px; 72px when the subtitle runs across two lines.
        internal const int DesignHeight = 64;
        internal const int DesignHeightTwoLines = 72;

        /// <summary>
        /// Null means no glyph tile, so the text column starts right at the left padding.
        /// </summary>
        private LineIcons.Glyph? _glyph;
        private GlyphTone _glyphTone = GlyphTone.Neutral;
        private string _title = string.Empty;
        private string _subtitle;
        private Color _subtitleColor = Brand.TextMuted;
        private string _value;
        private Color _valueColor = Brand.TextMuted;
        private bool _clickable;
        private bool _showDivider;
        private bool _hover;
        private Control _right;
        private TileRowPlace _place;

        public TileRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Size = new Size(400, DesignHeight);
        }

        public LineIcons.Glyph? Glyph { get { return _glyph; } set { _glyph = value; Relayout(); } }
        public GlyphTone GlyphTone { get { return _glyphTone; } set { _glyphTone = value; Invalidate(); } }
        public string Title { get { return _title; } set { _title = value ?? string.Empty; Invalidate(); } }
        public string Subtitle { get { return _subtitle; } set { _subtitle = value; Invalidate(); } }
        public Color SubtitleColor { get { return _subtitleColor; } set { _subtitleColor = value; Invalidate(); } }
        public string Value { get { return _value; } set { _value = value; Invalidate(); } }
        public Color ValueColor { get { return _valueColor; } set { _valueColor = value; Invalidate(); } }
        public bool Clickable { get { return _clickable; } set { _clickable = value; Cursor = value ? Cursors.Hand : Cursors.Default; Relayout(); } }
        public bool ShowDivider { get { return _showDivider; } set { _showDivider = value; Invalidate(); } }

        /// <summary>A control pinned to the right edge in place of the value (toggle, combobox).</summary>
        public Control RightControl
        {
            get { return _right; }
            set
            {
                // Only one right control is hosted at a time. The previous one is removed from
                // Controls before the new one is added, and the new one takes the row's background
                // colour.
                if (_right != null) Controls.Remove(_right);
                _right = value;
                if (_right != null) { _right.BackColor = BackColor; Controls.Add(_right); }
                Relayout();
            }
        }

        public TileRowPlace Place { get { return _place; } set { _place = value; Invalidate(); } }

        /// <summary>Forces the hover treatment without a mouse.</summary>
        internal void ForceHover(bool hover) { _hover = hover; Invalidate(); }

        /// <summary>
        /// Scaling applies only once the handle exists. Before that, design pixels are returned
        /// unchanged, so layout done earlier uses unscaled sizes.
        /// </summary>
        private int S(int value) { return IsHandleCreated ? Dpi.Scale(this, value) : value; }

        /// <summary>
        /// This must match the x that OnPaint reaches after the glyph. At 100% scale it is 24 + 32
        /// + 16 = 72 with a glyph and 24 without.
        /// </summary>
        internal int TextLeft { get { return S(PadH) + (_glyph != null ? S(InsetSize) + S(GlyphSize) : 0); } }

        private void Relayout()
        {
            if (_right != null)
            {
                // This reserves the same chevron width plus 8px gap that OnPaint uses. For
                // example, Width 400 and clickable gives 400 − 24 − 24 = 352, so a 40px-wide
                // control sits at Left 312, centred vertically.
                int right = Width - S(PadH) - (_clickable ? S(ChevronSize) + S(8) : 0);
                _right.Location = new Point(right - _right.Width, (Height - _right.Height) / 2);
            }
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Relayout(); }
        /// <summary>
        /// Keeps the hosted control's background matched to the row whenever the row's colour
        /// changes.
        /// </summary>
        protected override void OnBackColorChanged(EventArgs e) { base.OnBackColorChanged(e); if (_right != null) _right.BackColor = BackColor; }

        /// <summary>
        /// Hover turns on only for clickable rows; leaving clears it whenever it is set, including
        /// a forced hover.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (_clickable) { _hover = true; Invalidate(); } }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover) { _hover = false; Invalidate(); } }

        /// <summary>Hover wash for a tile-row glyph circle: the inset fill darkened four percent.</summary>
        internal static Color HoverInset(Color insetFill)
        {
            return Brand.Darken(insetFill, 0.04);
        }

        /// <summary>
        /// The grouped-row's rounded-rect path: only the first/single row rounds its top,
        /// only the last/single row rounds its bottom, so stacked rows read as one unit.
        /// </summary>
        internal static GraphicsPath HoverPath(RectangleF r, float radius, TileRowPlace place)
        {
            bool roundTop = place == TileRowPlace.First || place == TileRowPlace.Single;
            bool roundBottom = place == TileRowPlace.Last || place == TileRowPlace.Single;
            // AddArc takes the arc's bounding size, so rr is the corner diameter, capped by the
            // shorter side. For example, radius 14 on a 400×64 rect gives rr = 28, while a
            // 20px-high rect caps it at 20.
            float rr = Math.Max(0f, Math.Min(radius * 2f, Math.Min(r.Width, r.Height)));
            GraphicsPath path = new GraphicsPath();
            if (roundTop && rr > 0f)
            {
                // Consecutive arcs and lines in one figure are joined by straight segments, so
                // only the corners need adding.
                path.AddArc(r.X, r.Y, rr, rr, 180f, 90f);
                path.AddArc(r.Right - rr, r.Y, rr, rr, 270f, 90f);
            }
            else path.AddLine(r.X, r.Y, r.Right, r.Y);
            if (roundBottom && rr > 0f)
            {
                path.AddArc(r.Right - rr, r.Bottom - rr, rr, rr, 0f, 90f);
                path.AddArc(r.X, r.Bottom - rr, rr, rr, 90f, 90f);
            }
            else path.AddLine(r.Right, r.Bottom, r.X, r.Bottom);
            // Closing the figure draws the left edge back to the starting point.
            path.CloseFigure();
            return path;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Hover needs Clickable as well, so ForceHover(true) shows nothing on a non-clickable
            // row.
            bool hover = _hover && _clickable;
            Color fill = hover ? Brand.Inset : BackColor;

            bool synthetic = _place != TileRowPlace.Middle;
            // Rows that are not Middle first clear to the parent's colour and then fill their own
            // colour inside the rounded path, so the cut-off corners show the parent. Middle rows
            // fill edge to edge.
            g.Clear(synthetic && Parent != null ? Parent.BackColor : BackColor);
            using (GraphicsPath path = HoverPath(new RectangleF(0, 0, Width, Height), S(14), _place))
            {
                if (synthetic)
                {
                    using (SolidBrush canvas = new SolidBrush(BackColor)) g.FillPath(canvas, path);
                }
                if (hover) using (SolidBrush wash = new SolidBrush(fill)) g.FillPath(wash, path);
            }

            // Divider — 1px, left-inset past the glyph circle.
            if (_showDivider)
            {
                PixelOffsetMode previous = g.PixelOffsetMode;
                // With no pixel offset, a 1px rectangle at integer coordinates covers exactly one
                // pixel row. The previous mode is restored afterwards for the rest of the paint.
                g.PixelOffsetMode = PixelOffsetMode.None;
                using (SolidBrush line = new SolidBrush(Brand.Divider))
                    g.FillRectangle(line, TextLeft, 0, Math.Max(0, Width - S(PadH) - TextLeft), 1);
                g.PixelOffsetMode = previous;
            }

            int x = S(PadH);

            // Glyph circle.
            if (_glyph != null)
            {
                int inset = S(InsetSize);
                RectangleF circle = new RectangleF(x, (Height - inset) / 2f, inset, inset);
                Color fill8, mark;
                // The tone supplies both the tile fill and the glyph colour. On hover only the
                // fill is darkened, so the tile stays visible on the hover wash.
                GlyphCircle.Colors(_glyphTone, out fill8, out mark);
                if (hover) fill8 = HoverInset(fill8);
                Brand.FillRounded(g, circle, S(8), fill8);
                int glyphPx = S(GlyphSize);
                // The glyph is centred in the tile; at 100% scale the offset is (32 − 16) / 2 =
                // 8px on each axis.
                LineIcons.Draw(g, _glyph.Value, new RectangleF(circle.X + (inset - glyphPx) / 2f,
                    circle.Y + (inset - glyphPx) / 2f, glyphPx, glyphPx), mark);
                // This advances by the tile plus a GlyphSize-wide gap, the same sum TextLeft uses.
                x += inset + S(GlyphSize);
            }

            int rightEdge = Width - S(PadH);

            // Chevron.
            if (_clickable)
            {
                int cs = S(ChevronSize);
                LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, new RectangleF(rightEdge - cs, (Height - cs) / 2f, cs, cs), Brand.TextMuted);
                // The chevron is right-aligned at the padding, and the edge then moves past it
                // plus an 8px gap, the amount Relayout reserves.
                rightEdge -= cs + S(8);
            }

            // Right control (toggle, combobox) replaces the value.
            if (_right != null && _right.Visible) rightEdge = _right.Left - S(12);
            // Trailing value otherwise.
            else if (!string.IsNullOrEmpty(_value))
            {
                // The value gets its natural single-line width; the title and subtitle are the
                // ones that truncate.
                int vw = TextRenderer.MeasureText(g, _value, Brand.FontBody, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                Rectangle valueRect = new Rectangle(rightEdge - vw, 0, vw, Height);
                // The text background is the current fill, so the value blends with the hover
                // wash.
                TextRenderer.DrawText(g, _value, Brand.FontBody, valueRect, _valueColor, fill,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                rightEdge -= vw + S(12);
            }

            // Leading two-line text column, centred.
            int titleHeight = Brand.FontBodyLarge.Height;
            bool hasSubtitle = !string.IsNullOrEmpty(_subtitle);
            int subtitleHeight = hasSubtitle ? Brand.FontBodySmall.Height : 0;
            int gap = hasSubtitle ? S(2) : 0;
            // Centres the title, gap and subtitle as one block. For example, with heights of 21
            // and 17 in a 64px row: (64 − 21 − 2 − 17) / 2 = 12.
            int top = (Height - titleHeight - gap - subtitleHeight) / 2;

            // The width is clamped at zero when the trailing elements crowd the row; longer titles
            // end in an ellipsis.
            Rectangle titleRect = new Rectangle(x, top, Math.Max(0, rightEdge - x), titleHeight);
            TextRenderer.DrawText(g, _title, Brand.FontBodyLarge, titleRect, Brand.Text, fill,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            if (hasSubtitle)
            {
                // The subtitle sits directly under the title plus the 2px gap and is drawn on a
                // single line.
                Rectangle subRect = new Rectangle(x, top + titleHeight + gap, Math.Max(0, rightEdge - x), subtitleHeight);
                TextRenderer.DrawText(g, _subtitle, Brand.FontBodySmall, subRect, _subtitleColor, fill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
        }
    }
}
