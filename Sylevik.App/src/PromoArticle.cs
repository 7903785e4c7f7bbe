/*
 * Lays out a list of article blocks into positioned text pieces and draws them on one
 * owner-painted control. Build walks the blocks, sends text runs through Flow and Tokens to
 * word-wrap them, and fills the shared piece, hit, marker, divider, callout, chevron and
 * external-glyph lists. OnPaint draws from those lists and rebuilds them first whenever the
 * laid-out width differs from the current width. The hit list is indexed by pieces, external
 * glyphs and the hover field, so all of them must come from the same Build pass. Mouse handlers
 * map a point to a hit index and raise the hover and click events from it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// The article body, set as ONE paint surface: every block is laid out into text pieces at the
    /// width it will draw at, and one body font is used for all lines. Each live link run is its own
    /// hit rectangle, so a click or a hover lands on the link and nowhere else.
    internal sealed class PromoArticle : Control
    {
        /// <summary>
        /// Receives the clicked link together with the N value of the span or row it came from.
        /// </summary>
        internal delegate void LinkHandler(PromoLink link, int? n);
        internal event LinkHandler LinkClicked;
        /// The link currently under the cursor, or null.
        internal event Action<PromoLink> HoverLinkChanged;

        /// <summary>
        /// Never null after construction; a null argument becomes an empty list.
        /// </summary>
        private readonly IList<PromoBlock> _blocks;
        /// <summary>
        /// Decides per link whether it becomes clickable; a link that fails it is laid out as plain
        /// text in the normal ink.
        /// </summary>
        private readonly Func<PromoLink, bool> _isLive;
        /// <summary>
        /// Indexed by Piece.Hit, by the values in _externals and by _hover, so its order must not
        /// change between layout and input.
        /// </summary>
        private readonly List<Hit> _hits = new List<Hit>();
        private readonly Font _bold;
        /// <summary>
        /// Width of the last layout; -1 until Build has run, so the first mismatch forces a
        /// rebuild.
        /// </summary>
        private int _laidWidth = -1;
        /// <summary>
        /// Index into _hits of the link under the cursor, or -1 for none.
        /// </summary>
        private int _hover = -1;
        // the first width this control was given; K scales the layout against it.
        private int _designWidth = 1;
        /// <summary>
        /// The scale of the last Build, reused by Flow to size the external glyph.
        /// </summary>
        private float _scale = 1f;
        // the box-with-arrow glyph drawn after a link that leaves the application
        private const int ExternalGlyph = 12;
        internal const int MaxDesignHeight = 320;
        /// <summary>
        /// Spacing in design units; layout multiplies each by the current scale before use.
        /// </summary>
        private const int BlockGap = 12, ItemGap = 6, Indent = 20, CalloutPad = 12;

        internal PromoArticle(IList<PromoBlock> blocks, Func<PromoLink, bool> isLive, int designWidth, float factor)
        {
            // With all painting in OnPaint and double buffering, the clear-then-draw sequence does
            // not flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // UserPaint hands the whole job to OnPaint, where the surface is cleared first.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            // Null blocks give an empty article of height zero.
            _blocks = blocks ?? new List<PromoBlock>();
            // With no predicate every link counts as live.
            _isLive = isLive ?? (link => true);
            _bold = new Font(Brand.FontBody.FontFamily, Brand.FontBody.SizeInPoints, FontStyle.Bold);
            // the bold weight of the body font, for bold spans and callouts
            float scale = factor <= 0 ? 1f : factor;
            // Measures against a screen Graphics because the control has no handle yet at
            // construction time.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
            {
                // Lays out at designWidth times the scale in pixels; the resulting height is
                // converted back through Dpi.ToDesign with the same scale, and 2 is added to the
                // height.
                int height = Build(g, (int)Math.Round(designWidth * scale), scale);
                Size = new Size(designWidth, Dpi.ToDesign(height, scale) + 2);
            }
        }
        /// <summary>
        /// Current width relative to the first width the control was given; for example a width of
        /// 400 against a design width of 320 gives 1.25.
        /// </summary>
        private float K { get { return Width > 0 ? (float)Width / Math.Max(1, _designWidth) : 1f; } }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Only the first positive width is recorded, so later resizes change K instead of
            // moving the baseline.
            if (_designWidth <= 1 && Width > 0) _designWidth = Width;
        }

        // ---------------------------------------------------------------- layout

        // Lay every block out into _pieces/_hits/_callouts at `width`; returns the total height.
        private int Build(Graphics g, int width, float k)
        {
            // Every list is cleared so hit indexes restart at 0 and nothing from an earlier width
            // stays behind.
            _pieces.Clear(); _hits.Clear(); _callouts.Clear(); _dividers.Clear(); _markers.Clear(); _chevrons.Clear();
            _externals.Clear();
            _scale = k;
            int y = 0;
            // Scales a design measurement and rounds it; at k = 1.5, s(12) gives 18.
            Func<int, int> s = v => (int)Math.Round(v * k);
            for (int i = 0; i < _blocks.Count; i++)
            {
                PromoBlock b = _blocks[i];
                // The gap goes only between blocks, never above the first.
                if (i > 0) y += s(BlockGap);
                switch (b.Kind)
                {
                    case PromoBlockKind.Heading:
                        // A heading passes the semibold font as both weights, so bold spans look
                        // no different inside it.
                        y = Flow(g, SpansOf(b), Brand.FontBodySemibold, Brand.FontBodySemibold, Brand.Text, 0, y, width);
                        break;
                    case PromoBlockKind.Lead:
                        y = Flow(g, SpansOf(b), Brand.FontBodyLarge, Brand.FontBodyLarge, Brand.Text, 0, y, width);
                        break;
                    case PromoBlockKind.Callout:
                    {
                        int top = y;
                        // Text is inset by the padding on the left, right and top; at k = 1 and
                        // width 400 it wraps within 376 pixels starting at x = 12.
                        y = Flow(g, SpansOf(b), Brand.FontBody, _bold, Brand.Text, s(CalloutPad), y + s(CalloutPad), width - s(CalloutPad) * 2);
                        y += s(CalloutPad);
                        // The fill rectangle runs from the block's top down past the bottom
                        // padding, and BackAt later matches text against it.
                        _callouts.Add(new Rectangle(0, top, width, y - top));
                        break;
                    }
                    case PromoBlockKind.List:
                    case PromoBlockKind.Steps:
                    {
                        if (!string.IsNullOrEmpty(b.Title))
                        {
                            y = Flow(g, new List<PromoSpan> { new PromoSpan { Text = b.Title } },
                                Brand.FontBodySemibold, Brand.FontBodySemibold, Brand.Text, 0, y, width);
                            y += s(ItemGap);
                        }
                        for (int item = 0; item < b.Items.Count; item++)
                        {
                            if (item > 0) y += s(ItemGap);
                            // Steps are numbered from 1 ("1.", "2.", ...), while plain lists use a
                            // bullet.
                            string mark = b.Kind == PromoBlockKind.Steps ? (item + 1).ToString(CultureInfo.InvariantCulture) + "." : "•";
                            // the marker sits on the item's first line, in the indent before its text
                            _markers.Add(new KeyValuePair<Rectangle, string>(new Rectangle(0, y, s(Indent), Brand.FontBody.Height), mark));
                            y = Flow(g, b.Items[item], Brand.FontBody, _bold, Brand.Text, s(Indent), y, width - s(Indent));
                        }
                        break;
                    }
                    case PromoBlockKind.Divider:
                        // A one-pixel rule across the full width, not scaled.
                        _dividers.Add(new Rectangle(0, y, width, 1));
                        y += 1;
                        break;
                    case PromoBlockKind.LinkRow:
                    {
                        // a row of its own: the label and, to its right, a chevron on a link inside
                        // the application or the box-with-arrow on one that leaves it.
                        bool live = b.Link != null && _isLive(b.Link);
                        // A row always draws its label, but only a live link gets accent ink, a
                        // hit and a trailing glyph.
                        string label = LinkRowLabel(b);
                        Size ms = TextRenderer.MeasureText(g, label, Brand.FontBodySemibold, new Size(int.MaxValue, int.MaxValue),
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                        Piece piece = new Piece { Text = label, Font = Brand.FontBodySemibold,
                            Ink = live ? Brand.Accent : Brand.Text,
                            Rect = new Rectangle(0, y, Math.Min(ms.Width, width - s(Indent)), ms.Height) };
                        if (live)
                        {
                            // The index is taken before the Add, so it equals the new hit's
                            // position.
                            piece.Hit = _hits.Count;
                            // The row hit is wider than the label by one indent; at k = 1 the
                            // glyph spans Right+4 to Right+16 (chevron to Right+18), both inside
                            // the Right+20 edge.
                            _hits.Add(new Hit { Rect = new Rectangle(0, y, piece.Rect.Width + s(Indent), ms.Height),
                                Link = b.Link, N = b.N, Row = true });
                            if (b.Link.External)
                                _externals.Add(new KeyValuePair<Rectangle, int>(
                                    new Rectangle(piece.Rect.Right + s(4), y + (ms.Height - s(ExternalGlyph)) / 2, s(ExternalGlyph), s(ExternalGlyph)), piece.Hit));
                            else
                                _chevrons.Add(new Rectangle(piece.Rect.Right + s(4), y + (ms.Height - s(ChevronSize)) / 2, s(ChevronSize), s(ChevronSize)));
                        }
                        _pieces.Add(piece);
                        y += ms.Height;
                        break;
                    }
                    // Any other kind is set as a plain paragraph in the body font.
                    default:
                        y = Flow(g, SpansOf(b), Brand.FontBody, _bold, Brand.Text, 0, y, width);
                        break;
                }
            }
            // Recorded so OnPaint can tell whether the layout matches the current width.
            _laidWidth = width;
            return y;
        }
        /// <summary>
        /// Counts refer to the most recent layout and change after a rebuild.
        /// </summary>
        internal int ExternalGlyphCount { get { return _externals.Count; } }
        // the label of a row link: its text, else its title, else the link's host
        internal static string LinkRowLabel(PromoBlock block)
        {
            if (block == null) return string.Empty;
            if (!string.IsNullOrEmpty(block.Text)) return block.Text;
            if (!string.IsNullOrEmpty(block.Title)) return block.Title;
            // With a null link, or a link with no host, the label is empty.
            return (block.Link != null ? block.Link.Host : null) ?? string.Empty;
        }
        private static IList<PromoSpan> SpansOf(PromoBlock block)
        {
            // A block with no spans becomes one plain span from Text, else Title, else empty.
            if (block.Spans != null && block.Spans.Count > 0) return block.Spans;
            return new List<PromoSpan> { new PromoSpan { Text = block.Text ?? block.Title ?? string.Empty } };
        }

        // Word-wrap one run of spans from `left` within `width`, laying pieces into the shared list.
        private int Flow(Graphics g, IList<PromoSpan> spans, Font regular, Font bold, Color ink, int left, int top, int width)
        {
            // x is relative to left; every line advances by the regular font's height, even when a
            // line holds bold pieces.
            int x = 0, lineHeight = regular.Height, y = top;
            foreach (PromoSpan span in spans)
            {
                Font font = span.Bold ? bold : regular;
                // A live link reserves its hit before its tokens, so every piece of the span
                // shares one index, even across line breaks.
                int hit = span.Link != null && _isLive(span.Link) ? _hits.Count : -1;
                if (hit >= 0) _hits.Add(new Hit { Link = span.Link, N = span.N, Rect = Rectangle.Empty });
                foreach (string token in Tokens(span.Text))
                {
                    // An explicit newline starts a new line without producing a piece.
                    if (token == "\n") { x = 0; y += lineHeight; continue; }
                    int w = TextRenderer.MeasureText(g, token, font, new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width;
                    bool space = char.IsWhiteSpace(token[0]);
                    // A token that would overflow moves to a new line, unless the line is empty; a
                    // single word wider than the width is placed anyway and overflows.
                    if (x + w > width && x > 0)
                    {
                        x = 0;
                        y += lineHeight;
                        // A space that triggers a wrap is dropped, so no line starts with a blank.
                        if (space) continue;
                    }
                    Rectangle r = new Rectangle(left + x, y, w, font.Height);
                    _pieces.Add(new Piece { Text = token, Font = font,
                        Ink = hit >= 0 ? Brand.Accent : ink, Rect = r, Hit = hit });
                    // Spaces are left out of the link's bounding area so it hugs the words.
                    if (hit >= 0 && !space)
                        _hits[hit].Rect = _hits[hit].Rect.IsEmpty ? r : Rectangle.Union(_hits[hit].Rect, r);
                    x += w;
                }
                if (hit >= 0 && span.Link.External)
                {
                    // the run's own glyph, on the line the run ends on, to the right of its label
                    int side = (int)Math.Round(ExternalGlyph * _scale);
                    int gap = (int)Math.Round(2 * _scale);
                    // If the glyph does not fit after the run's last word it wraps to the next
                    // line on its own.
                    if (x + gap + side > width && x > 0) { x = 0; y += lineHeight; }
                    Rectangle gr = new Rectangle(left + x + gap, y + (lineHeight - side) / 2, side, side);
                    _externals.Add(new KeyValuePair<Rectangle, int>(gr, hit));
                    x += gap + side;
                }
            }
            // Returns the bottom of the last line, which becomes the next block's top.
            return y + lineHeight;
        }

        // Keep whitespace on its own token so wrapping can break between words without losing it.
        private static IEnumerable<string> Tokens(string text)
        {
            // Splits only on spaces and newlines and returns each separator as its own token; "Hi
            // there\nok" yields "Hi", " ", "there", "\n", "ok". Tabs stay inside words, and no
            // token is ever empty.
            if (string.IsNullOrEmpty(text)) yield break;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\n') { if (i > start) yield return text.Substring(start, i - start); yield return "\n"; start = i + 1; }
                else if (c == ' ') { if (i > start) yield return text.Substring(start, i - start); yield return " "; start = i + 1; }
            }
            if (start < text.Length) yield return text.Substring(start);
        }

        // ---------------------------------------------------------------- paint

        private sealed class Hit { public Rectangle Rect; public PromoLink Link; public int? N; public bool Row; }
        /// <summary>
        /// Hit of -1 marks a piece that belongs to no link.
        /// </summary>
        private sealed class Piece { public string Text; public Font Font; public Color Ink; public Rectangle Rect; public int Hit = -1; }

        /// <summary>
        /// Tries link pieces first, then whole-row hits, then external glyphs, whose rectangles lie
        /// outside the text pieces. Returns -1 when nothing matches.
        /// </summary>
        private int HitAt(Point p)
        {
            foreach (Piece piece in _pieces)
                if (piece.Hit >= 0 && piece.Rect.Contains(p)) return piece.Hit;
            // a whole row is the control: the blank past the glyph still answers the touch
            for (int i = 0; i < _hits.Count; i++)
                if (_hits[i].Row && _hits[i].Rect.Contains(p)) return i;
            // Each entry's value is the hit index of the link the glyph follows.
            foreach (KeyValuePair<Rectangle, int> ex in _externals)
                if (ex.Key.Contains(p)) return ex.Value;
            return -1;
        }

        // the chevron at the end of a row link inside the application
        private const int ChevronSize = 14;
        private readonly List<Rectangle> _chevrons = new List<Rectangle>();
        private readonly List<KeyValuePair<Rectangle, int>> _externals = new List<KeyValuePair<Rectangle, int>>();
        private readonly List<Rectangle> _callouts = new List<Rectangle>();
        private readonly List<Rectangle> _dividers = new List<Rectangle>();
        private readonly List<KeyValuePair<Rectangle, string>> _markers = new List<KeyValuePair<Rectangle, string>>();
        private readonly List<Piece> _pieces = new List<Piece>();


        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing before the rebuild means the stale layout is never drawn.
            g.Clear(BackColor);
            if (_laidWidth != Width) Build(g, Width, K);            // rare: width changed with no Resize
            Brand.PrepareGraphics(g);                                // a glyph's corners, not a stair
            // Callout fills and dividers go down before any text so the text sits on top of them.
            foreach (Rectangle c in _callouts)
                Brand.FillRounded(g, c, (int)Math.Round(10 * K), Brand.AccentSoft);
            foreach (Rectangle r in _dividers)
                using (SolidBrush b = new SolidBrush(Brand.NavLine)) g.FillRectangle(b, r);
            foreach (KeyValuePair<Rectangle, string> mk in _markers)
                TextRenderer.DrawText(g, mk.Value, Brand.FontBody, mk.Key.Location, Brand.TextMuted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            foreach (Piece piece in _pieces)
            {
                // Text is drawn with the background it sits on, so pieces inside a callout blend
                // with the fill.
                Color back = BackAt(piece.Rect);
                Font font = piece.Font;
                // Whitespace pieces are skipped, so the gaps between the words of a hovered link
                // get no underline.
                if (piece.Hit >= 0 && piece.Hit == _hover && !char.IsWhiteSpace(piece.Text[0]))
                {
                    // the hovered link is underlined
                    using (Font under = new Font(font, font.Style | FontStyle.Underline))
                        TextRenderer.DrawText(g, piece.Text, under, piece.Rect.Location, piece.Ink, back,
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                }
                else
                    TextRenderer.DrawText(g, piece.Text, font, piece.Rect.Location, piece.Ink, back,
                        TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
            }
            // Glyphs are drawn last, over everything else.
            foreach (Rectangle r in _chevrons)
                LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, r, Brand.Accent);
            foreach (KeyValuePair<Rectangle, int> ex in _externals)
                LineIcons.Draw(g, LineIcons.Glyph.ExternalLink, ex.Key, Brand.Accent);
        }
        // the color a run is drawn over: a callout's fill, else the surface.
        private Color BackAt(Rectangle rect)
        {
            // A piece takes the callout color if it overlaps any callout rectangle.
            foreach (Rectangle c in _callouts)
                if (c.IntersectsWith(rect)) return Brand.AccentSoft;
            return BackColor;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitAt(e.Location);
            // Repaints and raises the event only when the hovered index changes, not on every
            // move.
            if (hit != _hover)
            {
                _hover = hit;
                Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
                RaiseHover();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // Leaving the control clears the hover exactly once.
            if (_hover != -1) { _hover = -1; Invalidate(); RaiseHover(); }
        }

        private void RaiseHover()
        {
            // The index is range-checked against the current hits; no hover reports null.
            if (HoverLinkChanged != null)
                HoverLinkChanged(_hover >= 0 && _hover < _hits.Count ? _hits[_hover].Link : null);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            int hit = HitAt(e.Location);
            // Only a left click on a live link raises the event, with that hit's link and N.
            if (hit >= 0 && e.Button == MouseButtons.Left && LinkClicked != null) LinkClicked(_hits[hit].Link, _hits[hit].N);
        }

        internal int LinkCount { get { return _hits.Count; } }

        protected override void Dispose(bool disposing)
        {
            // Only the bold font is created by this control; the Brand fonts are left alone.
            if (disposing) _bold.Dispose();
            base.Dispose(disposing);
        }
    }
}
