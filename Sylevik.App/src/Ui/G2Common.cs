/*
 * Builds the parts of the centered screens: a flat tile, a heading, wrapped text, numbered steps,
 * a status tile and a row of pills, plus the static G2 helpers they share. Each control follows
 * the same pattern. The host calls Arrange with a width, and the control measures text through its
 * owner, stores rectangles, sets its own Height and returns it. OnPaint then draws only from those
 * stored rectangles. Scaling goes through G2.S, which leaves values unscaled until the owner's
 * handle exists, and the ScrollHost helpers send content back to the top once it outgrows its
 * host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>The content tile: surface fill, 14dp corners, no drop shadow.</summary>
    internal sealed class G2Tile : Card
    {
        public G2Tile()
        {
            ShadowSpread = 0; // No drop shadow behind the tile.
            InnerPad = 0;
            CornerRadius = 14;

            BackColor = Brand.Bg;

            SurfaceColor = Brand.Surface;
        }
    }

    /// <summary>A centered heading: an optional mark above a title and a lead.</summary>
    internal sealed class G2Heading : Control
    {
        /// <summary>
        /// Control used for DPI scaling and text measurement; it can be a form rather than this
        /// heading.
        /// </summary>
        private readonly Control _owner;
        private Rectangle _mark;
        private Rectangle _title;
        private Rectangle _lead;
        private Font _titleFont = Brand.FontHeadlineSmall;

        public G2Heading(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "g2Heading";
            BackColor = Brand.Bg;
            MarkKind = G2MarkKind.Circle;
            Glyph = LineIcons.Glyph.MonitorSmartphone;
            Tone = GlyphTone.Brand;
            MarkSize = 52;
            MarkGap = 16;
            TitleColor = Brand.Text;
            Size = new Size(568, 120);
        }

        public G2MarkKind MarkKind { get; set; }
        public int MarkGap { get; set; }
        public LineIcons.Glyph Glyph { get; set; }
        public GlyphTone Tone { get; set; }
        public DevicePlatform Platform { get; set; }
        public int MarkSize { get; set; }
        public string Title { get; set; }
        public string Lead { get; set; }
        public Color TitleColor { get; set; }

        /// <summary>
        /// A null assignment restores the default headline font, so layout and painting always have
        /// a font.
        /// </summary>
        public Font TitleFont { get { return _titleFont; } set { _titleFont = value ?? Brand.FontHeadlineSmall; } }

        /// <summary>
        /// Rectangles from the last Arrange, readable by code inside the assembly.
        /// </summary>
        internal Rectangle MarkBounds { get { return _mark; } }
        internal Rectangle TitleBounds { get { return _title; } }
        internal Rectangle LeadBounds { get { return _lead; } }

        /// <summary>Lay the heading out; returns the height it needs.</summary>
        public int Arrange(int width)
        {
            int y = 0;
            // With no mark, the title starts at the top and the mark rectangle is emptied so
            // OnPaint skips it.
            if (MarkKind != G2MarkKind.None)
            {
                int ms = G2.S(_owner, MarkSize);
                // The mark is centered horizontally; e.g. at width 568 a 52 mark has its left edge
                // at 258, and the title then starts at 52 + 16 = 68 unscaled.
                _mark = new Rectangle((width - ms) / 2, 0, ms, ms);
                y += ms + G2.S(_owner, MarkGap);
            }
            else _mark = Rectangle.Empty;

            // The title spans the full width; it is centered by the wrap flags in OnPaint, not by
            // the rectangle.
            int th = G2.TextHeight(_owner, Title, _titleFont, width);
            _title = new Rectangle(0, y, width, th);
            y += th;

            if (!string.IsNullOrEmpty(Lead))
            {
                y += G2.S(_owner, 8);
                // The lead is capped at LeadMax, then narrowed to a balanced width so its wrapped
                // lines come out similar in length, and that narrower rectangle is centered.
                int lw = G2.BalancedWidth(_owner, Lead, Brand.FontBody, Math.Min(width, G2.S(_owner, G2.LeadMax)));
                int lh = G2.TextHeight(_owner, Lead, Brand.FontBody, lw);
                _lead = new Rectangle((width - lw) / 2, y, lw, lh);
                y += lh;
            }
            else _lead = Rectangle.Empty;

            // Height is at least 1 even when the mark, title and lead are all absent.
            Height = Math.Max(1, y);
            Invalidate();
            return Math.Max(1, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            if (_mark.Width > 0)
            {
                RectangleF m = new RectangleF(_mark.X, _mark.Y, _mark.Width, _mark.Height);
                // Mark kinds not listed here, None included, draw nothing.
                switch (MarkKind)
                {
                    case G2MarkKind.Circle:
                        GlyphCircle.Draw(g, m, Glyph, Tone);
                        break;
                    case G2MarkKind.Platform:
                        PlatformIcon.Draw(g, m, Platform);
                        break;
                    case G2MarkKind.Logo:
                        Brand.DrawLogoMark(g, m);
                        break;
                    case G2MarkKind.Telegram:
                        TelegramMark.Draw(g, m);
                        break;
                }
            }

            if (!string.IsNullOrEmpty(Title) && _title.Width > 0)
            {
                TextRenderer.DrawText(g, Title, _titleFont, _title, TitleColor,
                    G2.WrapFlags(Title, _titleFont, _title.Width, true));
            }
            if (!string.IsNullOrEmpty(Lead) && _lead.Width > 0)
            {
                TextRenderer.DrawText(g, Lead, Brand.FontBody, _lead, Brand.TextMuted,
                    G2.WrapFlags(Lead, Brand.FontBody, _lead.Width, true));
            }
        }
    }

    /// <summary>Wrapped body copy in the muted tone, centered by default.</summary>
    internal sealed class G2Text : Control
    {
        private readonly Control _owner;
        private Rectangle _text;
        /// <summary>
        /// Width of the last layout; -1 means Compute has never run, and OnPaint then does not
        /// recompute on its own.
        /// </summary>
        private int _arrangedWidth = -1;

        public G2Text(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            ForeColor = Brand.TextMuted;
            Font = Brand.FontBodySmall;
            MaxWidth = 504;
            Centered = true;
            Size = new Size(568, 20);
        }

        public int MaxWidth { get; set; }
        public bool Centered { get; set; }
        internal Rectangle TextBounds { get { return _text; } }

        /// <summary>Lay the text out; returns the height it needs.</summary>
        public int Arrange(int width)
        {
            int h = Compute(width);
            Height = Math.Max(1, h);
            Invalidate();
            return Math.Max(1, h);
        }

        private int Compute(int width)
        {
            // Text wraps within the smaller of the width and the scaled MaxWidth; centered text
            // then shrinks to a balanced width, e.g. width 568 with a balanced width of 400 puts
            // the left edge at 84.
            int cap = Math.Min(width, G2.S(_owner, MaxWidth));
            int w = Centered ? G2.BalancedWidth(_owner, Text, Font, cap) : cap;
            int h = G2.TextHeight(_owner, Text, Font, w);
            _text = new Rectangle(Centered ? (width - w) / 2 : 0, 0, w, h);
            _arrangedWidth = width;
            return h;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Only repaints; the height is not recomputed, so longer text needs another Arrange
            // before the control grows.
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // After a resize without Arrange, the rectangle is recomputed for the current width,
            // but Height stays as last arranged.
            if (Width != _arrangedWidth && _arrangedWidth > 0) Compute(Width);
            if (string.IsNullOrEmpty(Text) || _text.Width <= 0) return;
            TextRenderer.DrawText(g, Text, Font, _text, ForeColor,
                G2.WrapFlags(Text, Font, _text.Width, Centered));
        }
    }

    /// <summary>Numbered step badges plus text, as a list or side by side in a row.</summary>
    internal sealed class G2Steps : Control
    {
        internal const int ListTextGap = 12;
        internal const int ListItemGap = 16;
        internal const int RowGap = 24;
        internal const int RowTextGap = 8;

        private readonly Control _owner;
        private readonly List<string> _items = new List<string>();
        private readonly List<Rectangle> _numbers = new List<Rectangle>();
        private readonly List<Rectangle> _texts = new List<Rectangle>();
        /// <summary>
        /// Whether the text is drawn centered; set by the layout branch Arrange takes and read by
        /// OnPaint.
        /// </summary>
        private bool _centeredText;

        public G2Steps(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "g2Steps";
            BackColor = Brand.Surface;
            Font = Brand.FontBody;
            Mode = G2StepsLayout.List;
            Size = new Size(568, 80);
        }

        public G2StepsLayout Mode { get; set; }

        /// <summary>True when the last <see cref="Arrange"/> laid the items side by side.</summary>
        internal bool LaidInRow { get; private set; }

        internal IList<string> Items { get { return _items.AsReadOnly(); } }
        internal IList<Rectangle> NumberBounds { get { return _numbers.AsReadOnly(); } }
        internal IList<Rectangle> TextBounds { get { return _texts.AsReadOnly(); } }

        public void SetItems(IEnumerable<string> items)
        {
            _items.Clear();
            // Null input clears the list, and null or empty strings are dropped, so step numbers
            // count only the kept items.
            if (items != null) foreach (string item in items) if (!string.IsNullOrEmpty(item)) _items.Add(item);
            Invalidate();
        }

        /// <summary>Lay the badges out; returns the height they need.</summary>
        public int Arrange(int width)
        {
            _numbers.Clear();
            _texts.Clear();
            int count = _items.Count;
            int badge = G2.S(_owner, 22);
            // A Row request below StepsRowMin falls back to the list, so the stacked centered
            // branch is reached only when Mode is neither List nor Row and the width is narrow.
            bool narrow = width < G2.S(_owner, G2.StepsRowMin);
            int y = 0;

            if (count == 0) LaidInRow = false;
            else if (Mode == G2StepsLayout.List || (Mode == G2StepsLayout.Row && narrow))
            {
                LaidInRow = false;
                _centeredText = false;
                int tx = badge + G2.S(_owner, ListTextGap);
                int tw = Math.Max(1, width - tx);
                int line = G2.LineHeight(_owner, Font);
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) y += G2.S(_owner, ListItemGap);
                    int th = G2.TextHeight(_owner, _items[i], Font, tw);
                    // The offset centers the first text line against the badge and never goes
                    // negative; e.g. a 22 badge with a 19-tall line gives an offset of 1 through
                    // integer division.
                    int to = Math.Max(0, (badge - line) / 2);
                    _numbers.Add(new Rectangle(0, y, badge, badge));
                    _texts.Add(new Rectangle(tx, y + to, tw, th));
                    // Each item advances by the taller of the badge and the offset text, with
                    // ListItemGap added before the next item.
                    y += Math.Max(badge, to + th);
                }
            }
            else if (narrow)
            {
                LaidInRow = false;
                _centeredText = true;
                for (int i = 0; i < count; i++)
                {
                    if (i > 0) y += G2.S(_owner, RowGap);
                    _numbers.Add(new Rectangle((width - badge) / 2, y, badge, badge));
                    y += badge + G2.S(_owner, RowTextGap);
                    int w = G2.BalancedWidth(_owner, _items[i], Font, width);
                    int th = G2.TextHeight(_owner, _items[i], Font, w);
                    _texts.Add(new Rectangle((width - w) / 2, y, w, th));
                    y += th;
                }
            }
            else
            {
                LaidInRow = true;
                _centeredText = true;
                int gap = G2.S(_owner, RowGap);
                // Columns share the width equally after the gaps; e.g. width 568 with three items
                // and gap 24 gives columns of (568 - 48) / 3 = 173, starting at 0, 197 and 394.
                int cw = Math.Max(1, (width - gap * (count - 1)) / count);
                int tallest = 0;
                for (int i = 0; i < count; i++)
                {
                    int cx = i * (cw + gap);
                    _numbers.Add(new Rectangle(cx + (cw - badge) / 2, 0, badge, badge));
                    int w = G2.BalancedWidth(_owner, _items[i], Font, cw);
                    int th = G2.TextHeight(_owner, _items[i], Font, w);
                    int to = badge + G2.S(_owner, RowTextGap);
                    _texts.Add(new Rectangle(cx + (cw - w) / 2, to, w, th));
                    tallest = Math.Max(tallest, to + th);
                }
                // All columns start at the top, so the row is as tall as its tallest column.
                y = tallest;
            }

            Height = Math.Max(1, y);
            Invalidate();
            return Math.Max(1, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // The loop stops at the shorter of the items and the arranged badges, so items set
            // after the last Arrange are not drawn until it runs again.
            for (int i = 0; i < _items.Count && i < _numbers.Count; i++)
            {
                Rectangle n = _numbers[i];
                // Step numbers start at 1 for the first kept item.
                StepNumber.Draw(g, new RectangleF(n.X, n.Y, n.Width, n.Height), i + 1, BackColor);
                Rectangle t = _texts[i];
                TextRenderer.DrawText(g, _items[i], Font, t, Brand.Text,
                    G2.WrapFlags(_items[i], Font, t.Width, _centeredText));
            }
        }
    }

    /// <summary>A tile with a glyph circle, a title, body text and an optional footer control.</summary>
    internal class G2StatusTile : Control
    {
        internal const int Circle = 40;
        internal const int CircleGap = 16;

        private readonly Control _owner;
        /// <summary>
        /// Hosted child control; the Footer setter keeps it in Controls.
        /// </summary>
        private Control _footer;
        private Rectangle _tile;
        private Rectangle _circle;
        private Rectangle _title;
        private Rectangle _text;

        public G2StatusTile(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "g2StatusTile";
            BackColor = Brand.Bg;
            Glyph = LineIcons.Glyph.Info;
            Tone = GlyphTone.Brand;
            Size = new Size(568, 88);
        }

        /// <summary>A tile that scales by its own handle (EmptyState), having no owner form.</summary>
        protected G2StatusTile() : this(null)
        {
            // The owner is this tile, so scaling and measuring use the tile's own handle once it
            // exists.
            _owner = this;
        }

        public LineIcons.Glyph Glyph { get; set; }
        public GlyphTone Tone { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }

        /// <summary>A control (a button) laid out under the text, left-aligned with it.</summary>
        public Control Footer
        {
            get { return _footer; }
            set
            {
                // The previous footer is removed before the new one is stored; assigning null only
                // removes it.
                if (_footer != null) Controls.Remove(_footer);
                _footer = value;
                if (_footer != null)
                {
                    // The footer background matches the tile surface it sits on.
                    _footer.BackColor = Brand.Surface;
                    Controls.Add(_footer);
                }
            }
        }

        internal Rectangle TitleBounds { get { return _title; } }

        /// <summary>Lay the tile out; returns the height it needs.</summary>
        public int Arrange(int width)
        {
            // A 24-unit inset applies on every side; the text starts after the circle and its gap
            // and keeps the same inset on the right.
            int inset = G2.S(_owner, 24);
            int circle = G2.S(_owner, Circle);
            int tx = inset + circle + G2.S(_owner, CircleGap);
            int tw = Math.Max(1, width - tx - inset);
            int th = G2.TextHeight(_owner, Title, Brand.FontTitleMedium, tw);
            int bh = G2.TextHeight(_owner, Body, Brand.FontBody, tw);
            // The body adds a 4-unit gap only when it measures non-zero.
            int text = th + (bh > 0 ? G2.S(_owner, 4) + bh : 0);

            int footer = 0;
            // The footer's current Height is used as it stands, so size the footer before calling
            // Arrange.
            if (_footer != null) footer = G2.S(_owner, 12) + _footer.Height;

            int interior = Math.Max(circle, text + footer);
            // Short content is centered against the circle; e.g. unscaled, a 40 circle with a
            // 20-tall title and no body or footer gives dy = 24 + 10 = 34 and height 24 + 40 + 24
            // = 88.
            int dy = inset + ((text + footer < circle) ? (circle - text - footer) / 2 : 0);
            _circle = new Rectangle(inset, inset, circle, circle);
            _title = new Rectangle(tx, dy, tw, th);
            _text = bh > 0 ? new Rectangle(tx, dy + th + G2.S(_owner, 4), tw, bh) : Rectangle.Empty;
            // The footer is placed 12 units below the text block, left-aligned with the title.
            if (footer > 0) _footer.Location = new Point(tx, dy + text + G2.S(_owner, 12));

            int height = inset + interior + inset;
            _tile = new Rectangle(0, 0, width, height);
            Height = height;
            Invalidate();
            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The rounded surface is painted over the cleared background across the whole arranged
            // tile.
            G2.PaintTile(g, _tile, _owner);

            if (_circle.Width > 0)
                GlyphCircle.Draw(g, new RectangleF(_circle.X, _circle.Y, _circle.Width, _circle.Height), Glyph, Tone);

            if (!string.IsNullOrEmpty(Title) && _title.Width > 0)
            {
                TextRenderer.DrawText(g, Title, Brand.FontTitleMedium, _title, Brand.Text,
                    G2.WrapFlags(Title, Brand.FontTitleMedium, _title.Width, false));
            }
            if (!string.IsNullOrEmpty(Body) && _text.Width > 0)
            {
                TextRenderer.DrawText(g, Body, Brand.FontBody, _text, Brand.TextMuted,
                    G2.WrapFlags(Body, Brand.FontBody, _text.Width, false));
            }
        }
    }

    /// <summary>One pill's wording, tone and optional leading icon.</summary>
    internal sealed class G2Pill
    {
        public string Text;
        public LineIcons.Glyph? Glyph;
        public PillTone Tone;
        /// <summary>
        /// Color.Empty keeps the tone's colour; any other value overrides it when G2Pills paints.
        /// </summary>
        public Color Fill = Color.Empty;
        public Color Ink = Color.Empty;
    }

    /// <summary>
    /// A centered row of status pills, each with an optional leading icon.
    /// Pills wrap onto further lines and every line is centered.
    /// </summary>
    internal sealed class G2Pills : Control
    {
        internal const int Gap = 8;
        internal const int Pad = 12;
        internal const int Icon = 14;
        internal const int IconGap = 4;

        private readonly Control _owner;
        private readonly List<G2Pill> _pills = new List<G2Pill>();
        private readonly List<Rectangle> _bounds = new List<Rectangle>();

        public G2Pills(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "g2Pills";
            BackColor = Brand.Bg;
            Size = new Size(568, 28);
        }

        internal IList<G2Pill> Pills { get { return _pills.AsReadOnly(); } }
        internal IList<Rectangle> PillBounds { get { return _bounds.AsReadOnly(); } }
        public bool IsEmpty { get { return _pills.Count == 0; } }

        public void SetPills(IEnumerable<G2Pill> pills)
        {
            _pills.Clear();
            // Null pills and pills with no text are dropped.
            if (pills != null) foreach (G2Pill p in pills) if (p != null && !string.IsNullOrEmpty(p.Text)) _pills.Add(p);
            Invalidate();
        }

        private int PillWidth(G2Pill pill, int max)
        {
            // The width is padding on both sides plus the single-line text width, plus the icon
            // and its gap when a glyph is set, capped at the row width so one long pill is
            // ellipsized instead of overflowing.
            int w = G2.S(_owner, Pad) * 2 + G2.TextWidth(_owner, pill.Text, Brand.FontPill);
            if (pill.Glyph.HasValue) w += G2.S(_owner, Icon) + G2.S(_owner, IconGap);
            return Math.Min(max, w);
        }

        /// <summary>Wrap the pills into lines, center each line; returns the height they need.</summary>
        public int Arrange(int width)
        {
            _bounds.Clear();
            int h = G2.S(_owner, 28);
            int gap = G2.S(_owner, Gap);
            int y = 0;
            // Each outer pass builds one line; the inner loop always takes at least one pill, so i
            // advances and the loop ends.
            for (int i = 0; i < _pills.Count; )
            {
                var widths = new List<int>();
                int line = 0;
                while (i < _pills.Count)
                {
                    int w = PillWidth(_pills[i], width);
                    int used = line + (widths.Count > 0 ? gap : 0) + w;
                    // A pill that would overflow starts the next line, unless it is the first pill
                    // of its line.
                    if (widths.Count > 0 && used > width) break;
                    widths.Add(w);
                    line = used;
                    i++;
                }
                // Lines are 28 tall and separated by the same gap as the pills.
                if (y > 0) y += gap;
                // Each line is centered; e.g. width 300 with pills 100 and 120 and gap 8 gives a
                // 228 line, a left edge of 36 and the second pill at 144.
                int x = (width - line) / 2;
                foreach (int w in widths)
                {
                    _bounds.Add(new Rectangle(x, y, w, h));
                    x += w + gap;
                }
                y += h;
            }
            Height = Math.Max(1, y);
            Invalidate();
            return Math.Max(1, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            for (int i = 0; i < _pills.Count && i < _bounds.Count; i++)
            {
                G2Pill pill = _pills[i];
                Rectangle b = _bounds[i];
                Color fill, ink;
                StatusPill.Colors(pill.Tone, out fill, out ink);
                // An explicit fill or ink overrides the tone's colours.
                if (pill.Fill != Color.Empty) fill = pill.Fill;
                if (pill.Ink != Color.Empty) ink = pill.Ink;

                // A radius of half the height gives fully rounded ends.
                Brand.FillRounded(g, new RectangleF(b.X, b.Y, b.Width, b.Height), b.Height / 2f, fill);

                int x = b.X + G2.S(_owner, Pad);
                if (pill.Glyph.HasValue)
                {
                    int icon = G2.S(_owner, Icon);
                    LineIcons.Draw(g, pill.Glyph.Value,
                        new RectangleF(x, b.Y + (b.Height - icon) / 2f, icon, icon), ink);
                    x += icon + G2.S(_owner, IconGap);
                }
                // The text box runs to the right padding plus 2 extra units on a single line and
                // is ellipsized if it still does not fit.
                TextRenderer.DrawText(g, pill.Text, Brand.FontPill,
                    new Rectangle(x, b.Y, Math.Max(1, b.Right - G2.S(_owner, Pad) - x + G2.S(_owner, 2)),
                        b.Height), ink, fill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }

    /// <summary>Shared layout measures and helpers for the centered screens.</summary>
    internal static class G2
    {
        /// <summary>
        /// G2Heading uses the same numbers as literals (52, 16, 8), not these constants, so change
        /// both places together.
        /// </summary>
        internal const int Mark = 52;
        internal const int MarkGap = 16;
        internal const int LeadGap = 8;
        internal const int PillsGap = 16;
        internal const int HeadGap = 32;
        internal const int TileGap = 16;
        internal const int TilePad = 24;
        internal const int LeadMax = 504;
        internal const int TwoUpMin = 504;
        internal const int StepsRowMin = 468;
        internal const int PageTop = 8;
        internal const int PageBottom = 12;

        /// <summary>Left edge that centers a column in a form.</summary>
        internal static int ColumnLeft(int formWidth, int column)
        {
            // 2 is subtracted from the form width and the result never goes below 0; e.g. a form
            // of 600 and a column of 504 give (600 - 2 - 504) / 2 = 47.
            return Math.Max(0, (formWidth - 2 - column) / 2);
        }

        /// <summary>
        /// Values stay unscaled until the owner exists and has a handle.
        /// </summary>
        internal static int S(Control owner, int value)
        {
            if (owner == null || !owner.IsHandleCreated) return value;
            return Dpi.Scale(owner, value);
        }

        internal static int TextHeight(Control owner, string text, Font font, int width)
        {
            return string.IsNullOrEmpty(text) || width <= 0
                ? 0 : ContentView.MeasureTextFor(owner, text, font, width);
        }

        internal static int TextWidth(Control owner, string text, Font font)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            // The text is measured on one unlimited line, then passed through Dpi.ToLayout for the
            // owner.
            Size size = TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            return Dpi.ToLayout(owner, size.Width);
        }

        internal static int LineHeight(Control owner, Font font)
        {
            return Dpi.ToLayout(owner, font.Height);
        }

        /// <summary>The narrowest width up to <paramref name="maxWidth"/> that wraps the text into no more lines.</summary>
        internal static int BalancedWidth(Control owner, string text, Font font, int maxWidth)
        {
            // Empty text or no room returns the cap itself, floored at 0.
            if (string.IsNullOrEmpty(text) || maxWidth <= 0) return Math.Max(0, maxWidth);
            int natural = TextWidth(owner, text, font);
            // Text that fits on one line and has no explicit line break keeps its natural width.
            if (natural <= maxWidth && text.IndexOf('\n') < 0) return natural;

            int height = TextHeight(owner, text, font, maxWidth);
            int line = Math.Max(1, LineHeight(owner, font));
            // The measured height is rounded to whole lines, at least 2, and the lower search
            // bound starts just under an even split of the cap across those lines.
            int lines = Math.Max(2, (height + line / 2) / line);
            int tooNarrow = Math.Max(1, maxWidth / lines - 1);
            int fits = maxWidth;
            // The binary search narrows to the smallest width whose height does not exceed the
            // height at the cap, stopping when the bounds are adjacent; e.g. a cap of 504 over two
            // lines searches between 251 and 504.
            while (fits - tooNarrow > 1)
            {
                int mid = (tooNarrow + fits) / 2;
                if (TextHeight(owner, text, font, mid) > height) tooNarrow = mid;
                else fits = mid;
            }
            return fits;
        }

        internal static void PaintTile(Graphics g, Rectangle r, Control owner)
        {
            // Nothing is painted for a tile 1 unit or less in either direction, which includes a
            // tile not yet arranged.
            if (r.Width <= 1 || r.Height <= 1) return;
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), S(owner, 14), Brand.Surface);
        }

        /// <summary>
        /// Setting the height can leave content offset for centering yet taller than the host, so
        /// the check runs straight after.
        /// </summary>
        internal static void SetContentHeight(ScrollHost scroll, int height)
        {
            scroll.SetContentHeight(height);
            DropStaleCenter(scroll);
        }

        internal static void WatchStaleCenter(ScrollHost scroll)
        {
            // The check reruns on every resize of the host; the handler captures the host and is
            // not detached here.
            scroll.SizeChanged += (sender, e) => DropStaleCenter(scroll);
        }

        /// <summary>Content taller than the host scrolls from the top instead of staying centered.</summary>
        private static void DropStaleCenter(ScrollHost scroll)
        {
            // A positive top means the content was offset for centering; once the content is
            // taller than the host, it scrolls to the top.
            if (scroll.Content.Top > 0 && scroll.Content.Height > scroll.Height) scroll.ScrollToTop();
        }

        internal static TextFormatFlags WrapFlags(string text, Font font, int width, bool center)
        {
            // Horizontal centering is added to the wrap flags ContentView picks for the text and
            // width.
            return ContentView.FlagsFor(text, font, width)
                   | (center ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default);
        }
    }
}
