/*
 * Four owner-drawn WinForms controls for showing sites grouped by category: an icon-and-label
 * button, a category list, a list of sites with remove buttons, and a page strip. Each control
 * paints itself entirely in OnPaint from its own fields. Sizes come from PreferredWidth or
 * Arrange, which scale design pixels by the owner's DPI only once the owner has a handle. Mouse
 * handlers keep hover state and invalidate only when it changes. Clicks raise RemoveRequested or
 * PageRequested and never change the data, so the host must push new state back through SetItems
 * or SetPages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// A Material small button: 16px leading line icon + label, hand cursor.
    /// Plain buttons hover on a shared "Inset" fill; tonal ones on "AccentSoft"
    /// mixed toward the accent.
    /// </summary>
    internal sealed class IconButton : Control
    {
        /// <summary>
        /// Used only by PreferredWidth for DPI scaling, while OnPaint scales through this control
        /// itself; may be null, in which case unscaled values are used.
        /// </summary>
        private readonly Control _owner;
        private readonly Ui.LineIcons.Glyph _glyph;
        private readonly bool _tonal;
        private bool _hover;

        public IconButton(Control owner, Ui.LineIcons.Glyph glyph, bool tonal)
        {
            _owner = owner;
            _glyph = glyph;
            _tonal = tonal;
            // All drawing happens in OnPaint into a double buffer, and any resize repaints,
            // because the centred layout depends on Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With Selectable off, the button cannot receive focus.
            SetStyle(ControlStyles.Selectable, false);
            Cursor = Cursors.Hand;
            Font = Brand.FontBodySemibold;
        }

        /// <summary>Width that fits the icon, the gap and the label.</summary>
        public int PreferredWidth()
        {
            // Worked example at 100% scale with a label measuring 60px: plain gives 60 + 16 + 8 +
            // 2*8 = 100, and tonal gives 60 + 16 + 8 + 2*16 = 116, leaving a wider side margin for
            // the filled tile.
            int pad = Unit(16);
            int gap = Unit(8);
            int margin = Unit(_tonal ? 16 : 8);
            return Dpi.ToLayout(_owner, TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue),
               TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width) + pad + gap + margin * 2;
        }

        /// <summary>
        /// Returns raw design pixels until the owner's handle exists, so widths asked for before
        /// the form is shown are unscaled.
        /// </summary>
        private int Unit(int value)
        {
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value;
        }

        /// <summary>
        /// The centred icon-and-label block depends on the measured text width, so a text change
        /// must repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Hover changes only the fill colour, so it just flips the flag and repaints; the paired
        /// leave handler clears it.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            // Clearing first leaves BackColor in the corners that fall outside the rounded fill.
            g.Clear(BackColor);

            // The chosen fill is also passed as DrawText's background, so the label blends with
            // the tile; a plain button that is not hovered keeps BackColor.
            Color fill = BackColor;
            if (_tonal)
            {
                // Tonal buttons are always filled, using Brand.Mix with weight 0.10 toward Accent
                // while hovered.
                fill = _hover ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.10) : Brand.AccentSoft;
                Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), Dpi.Scale(this, 10), fill);
            }
            else if (_hover)
            {
                fill = Brand.Inset;
                Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), Dpi.Scale(this, 10), fill);
            }

            // A disabled button draws both the icon and the label in the faint colour.
            Color ink = Enabled ? Brand.Accent : Brand.TextFaint;
            int icon = Dpi.Scale(this, 16);
            int gap = Dpi.Scale(this, 8);
            int textWidth = TextRenderer.MeasureText(g, Text ?? string.Empty, Font, new Size(int.MaxValue, Height),
               TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Centres the whole icon + gap + text block horizontally. Example: Width 120, icon 16,
            // gap 8, text 60 gives left = (120-16-8-60)/2 = 18. Text wider than the button makes
            // left negative.
            int left = (Width - icon - gap - textWidth) / 2;
            Ui.LineIcons.Draw(g, _glyph, new RectangleF(left, (Height - icon) / 2f, icon, icon), ink);
            // The label box runs from just after the icon to the right edge, on one line with no
            // ellipsis.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(left + icon + gap, 0, Width - left - icon - gap, Height), ink, fill,
               TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// The category list: a line icon on an "Inset" 32px rounded tile, the category
    /// name in semibold with its site count on the first line, and the bare-domain
    /// sample secondary under it, separated by a Divider line.
    /// </summary>
    internal sealed class CategoryListView : Control
    {
        /// <summary>
        /// Used as the size of the icon tile and the minimum row height in design pixels; unrelated
        /// to the Brand.Inset colour.
        /// </summary>
        internal const int Inset = 32;
        internal const int RowPadV = 8;
        private readonly Control _owner;
        /// <summary>
        /// Each pair is a category key and its sample domains; the list is replaced whole by
        /// SetCategories.
        /// </summary>
        private readonly List<KeyValuePair<string, IList<string>>> _rows = new List<KeyValuePair<string, IList<string>>>();
        /// <summary>
        /// When set, the title and sample lines paint in dimmer colours.
        /// </summary>
        private bool _muted;

        public CategoryListView(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
        }

        public int Count { get { return _rows.Count; } }

        public bool Muted
        {
            get { return _muted; }
            set { _muted = value; Invalidate(); }
        }

        /// <summary>
        /// A null argument clears the list. Only a repaint is requested, so the caller must call
        /// Arrange to resize for the new row count.
        /// </summary>
        public void SetCategories(IList<KeyValuePair<string, IList<string>>> rows)
        {
            _rows.Clear();
            if (rows != null) _rows.AddRange(rows);
            Invalidate();
        }

        private int S(int value)
        {
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value;
        }

        /// <summary>
        /// Matches on the category after BypassList.NormalizeCategory; any unrecognised category
        /// falls back to the globe glyph.
        /// </summary>
        internal static Ui.LineIcons.Glyph GlyphFor(string category)
        {
            switch (BypassList.NormalizeCategory(category))
            {
                case "bank": return Ui.LineIcons.Glyph.Landmark;
                case "gov": return Ui.LineIcons.Glyph.ShieldCheck;
                case "payment": return Ui.LineIcons.Glyph.CreditCard;
                case "telecom": return Ui.LineIcons.Glyph.Smartphone;
                case "shop": return Ui.LineIcons.Glyph.Gift;
                case "game": return Ui.LineIcons.Glyph.Download;
                case "media": return Ui.LineIcons.Glyph.Tv;
                case "service": return Ui.LineIcons.Glyph.Zap;
                default: return Ui.LineIcons.Glyph.Globe;
            }
        }

        /// <summary>Sizes the list to the vertical space every category row needs.</summary>
        public int Arrange(int width)
        {
            // Measures without collecting rectangles, only for the total height. Math.Max(1, ...)
            // keeps an empty list at a 1px size rather than zero.
            int total = Measure(width, null);
            Size = new Size(Math.Max(1, width), Math.Max(1, total));
            Invalidate();
            return total;
        }

        private int Measure(int width, List<Rectangle> rects)
        {
            // Text starts 12px right of the 32px tile, and content width is kept to at least 40px
            // so very narrow widths still give measurable text.
            int tile = S(Inset);
            int textLeft = tile + S(12);
            int contentWidth = Math.Max(S(40), width - textLeft - S(8));
            // The title line height comes from measuring "Ag" in the semibold font, so it does not
            // vary with the actual title.
            int lineHeight = ContentView.MeasureTextFor(_owner ?? this, "Ag", Brand.FontBodySemibold, contentWidth);
            int total = 0;
            for (int i = 0; i < _rows.Count; i++)
            {
                // Rows after the first start 8px lower, on top of the 8px added after each row.
                // Example with title height 20 and sample height 16: row 0 spans 0 to 38, total
                // becomes 46, row 1 starts at 54, and the total ends at 100.
                total += i == 0 ? 0 : S(8);
                // The sample line is the domains joined with ", "; a null list becomes an empty
                // string.
                string sub = string.Join(", ", ToArray(_rows[i].Value));
                int subHeight = ContentView.MeasureTextFor(_owner ?? this, sub, Brand.FontBodySmall, contentWidth);
                // The rectangle covers only the text column, so OnPaint uses it for text placement
                // and draws the tile at x 0 from its Top.
                if (rects != null) rects.Add(new Rectangle(textLeft, total, contentWidth, lineHeight + S(2) + subHeight));
                // The row is at least as tall as the tile even when the text is shorter, plus 8px
                // of trailing space.
                total += Math.Max(S(Inset), lineHeight + S(2) + subHeight) + S(8);
            }
            return total;
        }

        /// <summary>
        /// Copies the list into an array for string.Join, giving an empty array for null.
        /// </summary>
        private static string[] ToArray(IList<string> items)
        {
            string[] array = new string[items == null ? 0 : items.Count];
            if (items != null) items.CopyTo(array, 0);
            return array;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            List<Rectangle> bounds = new List<Rectangle>();
            // Layout is recomputed at paint time for the current Width, so it matches Arrange's
            // result whenever the width passed there equals the control's width.
            Measure(Width, bounds);
            int lineHeight = ContentView.MeasureTextFor(_owner ?? this, "Ag", Brand.FontBodySemibold, Width);
            int tile = S(Inset);
            int tileRadius = S(8);
            using (Pen rule = new Pen(Brand.Divider, 1f))
            {
                for (int i = 0; i < _rows.Count && i < bounds.Count; i++)
                {
                    Rectangle r = bounds[i];
                    if (i > 0)
                    {
                        // Places the divider 8px above the row's top, inside the 16px gap between
                        // rows; it starts at the text column, so it never crosses the icon tiles.
                        float ruleY = r.Top - S(8) - 0.5f;
                        g.DrawLine(rule, r.Left, ruleY, Width, ruleY);
                    }
                    // The icon tile on a Material tonal Inset background.
                    RectangleF iconRect = new RectangleF(0, r.Top, tile, tile);
                    Brand.FillRounded(g, iconRect, tileRadius, Brand.Inset);
                    int glyph = S(16);
                    Ui.LineIcons.Draw(g, GlyphFor(_rows[i].Key), new RectangleF(iconRect.X + (tile - glyph) / 2f, iconRect.Y + (tile - glyph) / 2f, glyph, glyph), Brand.TextMuted);

                    // The category name and its site count on one line, the bare-domain
                    // sample under it.
                    string countLabel = BypassList.SiteCountLine(_rows[i].Value == null ? 0 : _rows[i].Value.Count);
                    // The count is measured first so it can be right-aligned at the row's right
                    // edge, and the title is given the remaining width minus 8px, with an
                    // ellipsis.
                    int countWidth = TextRenderer.MeasureText(g, countLabel, Brand.FontBodySmall, new Size(int.MaxValue, int.MaxValue),
                       TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                    TextRenderer.DrawText(g, countLabel, Brand.FontBodySmall,
                       new Rectangle(r.Right - countWidth, r.Top, countWidth, lineHeight), Brand.TextMuted, BackColor,
                       TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                       | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    TextRenderer.DrawText(g, BypassList.CategoryTitle(_rows[i].Key), Brand.FontBodySemibold,
                       new Rectangle(r.Left, r.Top, Math.Max(0, r.Width - countWidth - S(8)), lineHeight), _muted ? Brand.TextMuted : Brand.Text, BackColor,
                       TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    string subLine = string.Join(", ", ToArray(_rows[i].Value));
                    // The sample text sits 2px under the title and takes whatever height Measure
                    // reserved for it in this row's rectangle.
                    Rectangle subBounds = new Rectangle(r.Left, r.Top + lineHeight + S(2), r.Width, r.Height - lineHeight - S(2));
                    TextRenderer.DrawText(g, subLine, Brand.FontBodySmall,
                       subBounds, _muted ? Brand.TextFaint : Brand.TextMuted, BackColor,
                       ContentView.FlagsFor(subLine, Brand.FontBodySmall, subBounds.Width) | TextFormatFlags.Default);
                }
            }
        }
    }

    /// <summary>
    /// A page of bypassed sites, each item a line icon on an AccentSoft tile + name +
    /// a trailing X remove control, arranged as a full-width list. The X sits on a
    /// DangerSoft tile while hovered; the whole row shows an Inset hover and a
    /// divider separates successive rows.
    /// </summary>
    internal sealed class PagedSiteList : Control
    {
        /// <summary>
        /// The design height of one row; Arrange sizes the control to count × scaled RowHeight.
        /// </summary>
        public const int RowHeight = 48;
        private const int Inset = 32;
        private const int RemoveSize = 28;
        private readonly Control _owner;
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// -1 means no row is hovered; _hoverRemove is true only while the pointer is inside that
        /// row's X tile.
        /// </summary>
        private int _hoverRow = -1;
        private bool _hoverRemove;

        /// <summary>Raised when the user presses the X on an item.</summary>
        public event EventHandler<SiteEventArgs> RemoveRequested;

        public PagedSiteList(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBody;
        }

        /// <summary>
        /// Exposes the current items as a read-only wrapper over the internal list.
        /// </summary>
        internal IList<string> Items { get { return _items.AsReadOnly(); } }

        /// <summary>
        /// Hover state is reset because the old row index may point at a different site, or past
        /// the end, after replacement. Call Arrange afterwards to resize.
        /// </summary>
        public void SetItems(IList<string> items)
        {
            _items.Clear();
            if (items != null) _items.AddRange(items);
            _hoverRow = -1;
            _hoverRemove = false;
            Invalidate();
        }

        private int S(int value)
        {
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value;
        }

        public int Arrange(int width)
        {
            // Math.Max(1, ...) keeps an empty list at 1px high.
            Size = new Size(Math.Max(1, width), Math.Max(1, _items.Count * S(RowHeight)));
            Invalidate();
            return Height;
        }

        private int Row
        {
            // Row height comes from the actual Height divided by the item count, so painting and
            // hit-testing follow whatever size the control was given. Example: 3 items in 144px
            // gives 48. Both Max calls keep the divisor and the result at least 1.
            get { return Math.Max(1, Height / Math.Max(1, _items.Count)); }
        }

        private Rectangle RemoveBounds(int rowTop)
        {
            // A 28px square that sits 16px in from the right edge, centred vertically in the row.
            // Example at 100% with Width 400: X = 356, Y = rowTop + 10.
            int size = Dpi.Scale(this, RemoveSize);
            return new Rectangle(
               Width - Dpi.Scale(this, 16) - size,
               rowTop + (Row - size) / 2, size, size);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            int row = Row;
            int iconSize = Dpi.Scale(this, 16);
            int iconBox = Dpi.Scale(this, Inset);
            for (int i = 0; i < _items.Count; i++)
            {
                int top = i * row;
                if (i == _hoverRow)
                {
                    // The hover fill spans the whole row, and the label below uses the same colour
                    // as its background.
                    using (SolidBrush bg = new SolidBrush(Brand.Inset)) g.FillRectangle(bg, 0, top, Width, row);
                }
                RectangleF iconRect = new RectangleF(Dpi.Scale(this, 16), top + (row - iconBox) / 2f, iconBox, iconBox);
                Brand.FillRounded(g, iconRect, Dpi.Scale(this, 8), Brand.AccentSoft);
                Ui.LineIcons.Draw(g, Ui.LineIcons.Glyph.Globe, new RectangleF(iconRect.X + (iconBox - iconSize) / 2f, iconRect.Y + (iconBox - iconSize) / 2f, iconSize, iconSize), Brand.Accent);

                Rectangle remove = RemoveBounds(top);
                int labelLeft = (int)iconRect.Right + Dpi.Scale(this, 12);
                // The label runs from 12px after the icon tile to 16px before the X tile, cut with
                // an ellipsis on one line.
                TextRenderer.DrawText(g, _items[i], Font,
                   Rectangle.FromLTRB(labelLeft, top, remove.Left - Dpi.Scale(this, 16), top + row),
                   Brand.Text, i == _hoverRow ? Brand.Inset : BackColor,
                   TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // Every row except the last gets a divider along its bottom, starting at the label
                // column.
                if (i < _items.Count - 1)
                {
                    using (Pen rule = new Pen(Brand.Divider, 1f)) g.DrawLine(rule, labelLeft, top + row - 0.5f, Width, top + row - 0.5f);
                }

                // The red tile and Danger ink appear only when the pointer is on this row's X.
                bool removing = i == _hoverRow && _hoverRemove;
                if (removing) Brand.FillRounded(g, remove, Dpi.Scale(this, 8), Brand.DangerSoft);
                int cross = Dpi.Scale(this, 16);
                Ui.LineIcons.Draw(g, Ui.LineIcons.Glyph.X,
                   new RectangleF(remove.X + (remove.Width - cross) / 2f, remove.Y + (remove.Height - cross) / 2f, cross, cross),
                   removing ? Brand.Danger : Brand.TextMuted);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The row is found by integer division. Example: Y 100 with Row 48 gives row 2. A
            // position below the last item falls back to -1.
            int row = e.Y / Row;
            if (row < 0 || row >= _items.Count) row = -1;
            bool removeHover = row >= 0 && RemoveBounds(row * Row).Contains(e.Location);
            // Repaints only when the hovered row or the X hover changes, not on every mouse move.
            if (row != _hoverRow || removeHover != _hoverRemove)
            {
                _hoverRow = row;
                _hoverRemove = removeHover;
                Cursor = removeHover ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverRow != -1) { _hoverRow = -1; _hoverRemove = false; Cursor = Cursors.Default; Invalidate(); }
        }

        /// <summary>
        /// Only a left-button release inside a row's X tile counts; clicks elsewhere in a row do
        /// nothing.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            int row = e.Y / Row;
            if (row < 0 || row >= _items.Count || !RemoveBounds(row * Row).Contains(e.Location)) return;
            PressRemove(row);
        }

        /// <summary>
        /// Checks the row index and then raises RemoveRequested with that row's site. The list does
        /// not remove the item itself; the host must call SetItems.
        /// </summary>
        internal void PressRemove(int row)
        {
            if (row < 0 || row >= _items.Count) return;
            EventHandler<SiteEventArgs> handler = RemoveRequested;
            if (handler != null) handler(this, new SiteEventArgs(_items[row]));
        }
    }

    /// <summary>
    /// Material's bounded pager strip: a square 32px cell per page number, the Current
    /// one on a filled PrimaryContainer tile, and chevron cells for the previous and
    /// next pages that are disabled at their end.
    /// </summary>
    internal sealed class PagerStrip : Control
    {
        private const int Cell = 32;
        private const int Gap = 4;
        private readonly Control _owner;
        /// <summary>
        /// SetPages keeps _pages at least 1 and _current within 0 to _pages-1.
        /// </summary>
        private int _pages = 1;
        private int _current;
        /// <summary>
        /// int.MinValue means no cell is hovered, because -1, -2 and -3 are already used as cell
        /// keys.
        /// </summary>
        private int _hover = int.MinValue;

        /// <summary>Raised when the user picks a page that changes the Current one.</summary>
        public event Action<int> PageRequested;

        public PagerStrip(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontBody;
        }

        public void SetPages(int pages, int current)
        {
            // Example: SetPages(0, 5) gives one page with current 0, and SetPages(10, -3) gives
            // current 0.
            _pages = Math.Max(1, pages);
            _current = Math.Max(0, Math.Min(current, _pages - 1));
            Invalidate();
        }

        private int Unit(int value)
        {
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value;
        }

        /// <summary>The width this strip needs.</summary>
        public int PreferredWidth()
        {
            // Adds 2 for the previous and next chevrons. Example: 7 buttons at 100% gives 9 × 32 +
            // 8 × 4 = 320.
            int cells = BypassPaging.Buttons(_pages, _current).Count + 2;
            return cells * Unit(Cell) + (cells - 1) * Unit(Gap);
        }

        /// <summary>
        /// Builds the keyed cells from left to right starting at x 0: -2 for previous, then
        /// BypassPaging.Buttons, then -3 for next, each vertically centred. The list is rebuilt for
        /// every paint and every hit test, so it always reflects the current page.
        /// </summary>
        private List<KeyValuePair<int, Rectangle>> Cells()
        {
            List<KeyValuePair<int, Rectangle>> cells = new List<KeyValuePair<int, Rectangle>>();
            int size = Dpi.Scale(this, Cell);
            int gap = Dpi.Scale(this, Gap);
            int top = (Height - size) / 2;
            int left = 0;
            List<int> items = new List<int>();
            items.Add(-2);
            items.AddRange(BypassPaging.Buttons(_pages, _current));
            items.Add(-3);
            foreach (int item in items)
            {
                cells.Add(new KeyValuePair<int, Rectangle>(item, new Rectangle(left, top, size, size)));
                left += size + gap;
            }
            return cells;
        }

        /// <summary>-2/-3 become Current-1 / Current+1, -1 (the ellipsis) no target.</summary>
        private int Target(int item)
        {
            // The previous chevron on the first page, and the next chevron on the last, yield -1
            // (no target). The ellipsis key -1 also stays -1, and page keys map to themselves.
            if (item == -2) return _current > 0 ? _current - 1 : -1;
            if (item == -3) return _current < _pages - 1 ? _current + 1 : -1;
            return item;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            foreach (KeyValuePair<int, Rectangle> cell in Cells())
            {
                Rectangle r = cell.Value;
                int item = cell.Key;
                // True when the cell leads somewhere; it decides hover fill and whether a chevron
                // is drawn normally or faint.
                bool selected = Target(item) >= 0;
                bool current = item == _current;
                Color fill = BackColor;
                if (current) fill = Brand.PrimaryContainer;
                else if (_hover == item && selected && item != -1) fill = Brand.Inset;
                // Skips drawing a tile when no highlight applies.
                if (fill != BackColor)
                {
                    Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), Dpi.Scale(this, 8), fill);
                }
                if (item == -2 || item == -3)
                {
                    int icon = Dpi.Scale(this, 16);
                    Ui.LineIcons.Draw(g, item == -2 ? Ui.LineIcons.Glyph.ChevronLeft : Ui.LineIcons.Glyph.ChevronRight,
                       new RectangleF(r.X + (r.Width - icon) / 2f, r.Y + (r.Height - icon) / 2f, icon, icon),
                       selected ? Brand.Text : Brand.TextFaint);
                }
                else
                {
                    // Page keys are zero-based, so labels add 1; the ellipsis key shows "…".
                    string label = item == -1 ? "…" : (item + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                    TextRenderer.DrawText(g, label, current ? Brand.FontBodySemibold : Font, r,
                       current ? Brand.OnPrimaryContainer : Brand.Text, fill,
                       TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                       | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }

        /// <summary>
        /// Returns the key of the cell under the point, or int.MinValue for gaps and areas outside
        /// every cell.
        /// </summary>
        private int HitItem(Point p)
        {
            foreach (KeyValuePair<int, Rectangle> cell in Cells()) if (cell.Value.Contains(p)) return cell.Key;
            return int.MinValue;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int item = HitItem(e.Location);
            if (item != _hover)
            {
                _hover = item;
                // Shows the hand cursor over cells that have a target; ellipsis cells and chevrons
                // at their end keep the default cursor.
                Cursor = item != int.MinValue && item != -1 && Target(item) >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = int.MinValue;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            int item = HitItem(e.Location);
            // Ellipsis and gap hits are ignored. A chevron at its end maps to -1, which Press then
            // rejects.
            if (item == int.MinValue || item == -1) return;
            Press(Target(item));
        }

        /// <summary>
        /// Ignores out-of-range pages and the current page. Raises PageRequested without changing
        /// _current, so the strip changes only when the host calls SetPages.
        /// </summary>
        internal void Press(int page)
        {
            if (page < 0 || page >= _pages || page == _current) return;
            Action<int> handler = PageRequested;
            if (handler != null) handler(page);
        }
    }
}
