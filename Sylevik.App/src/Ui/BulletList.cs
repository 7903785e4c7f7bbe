using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// Paint-only control that draws a list of text items as bullets. Each item is laid out
    /// in its own wrapped row, so the control's height equals its layout height exactly.
    /// </summary>
    internal sealed class BulletList : Control
    {
        internal const int Dot = 6, Indent = 16, ItemGap = 8;
        private readonly Control _owner;
        private readonly List<string> _items = new List<string>();
        private readonly List<Rectangle> _rects = new List<Rectangle>();
        private Font _font = Brand.FontBody;
        private Color _ink = Brand.Text;
        /// <summary>
        /// true (the default): a one-item list is drawn horizontally centered.
        /// false: a one-item list is drawn left-aligned like every other body line
        /// (no bullet dot is drawn for a lone item either way, see <see cref="HasMarkers"/>).
        /// </summary>
        private bool _singleCentered = true;

        private int S(int v)
        {
            // Before the owner's handle exists the sizes stay unscaled, so a layout done that
            // early uses raw pixel values.
            return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, v) : v;
        }

        /// <param name="owner">The container used for DPI scaling and text measuring.</param>
        public BulletList(Control owner)
        {
            _owner = owner;
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
        }

        /// <summary>Body text font; null falls back to Brand.FontBody.</summary>
        public Font TextFont { get { return _font; } set { _font = value ?? Brand.FontBody; Invalidate(); } }

        public Color Ink { get { return _ink; } set { _ink = value; Invalidate(); } }

        /// <summary>Every item's full text, in order.</summary>
        internal IList<string> Items { get { return _items.AsReadOnly(); } }

        /// <summary>
        /// See <see cref="_singleCentered"/>'s doc - defaults to true; setting it false keeps a
        /// single item left-aligned.
        /// </summary>
        public bool SingleCentered { get { return _singleCentered; } set { _singleCentered = value; Invalidate(); } }

        /// <summary>Bullet markers only appear for 2+ items.</summary>
        internal bool HasMarkers { get { return _items.Count > 1; } }

        public void SetItems(IEnumerable<string> items)
        {
            _items.Clear();
            if (items != null)
            {
                foreach (string it in items)
                {
                    // Null and empty entries are dropped, so HasMarkers counts only drawable
                    // items; whitespace-only text is kept.
                    if (!string.IsNullOrEmpty(it)) _items.Add(it);
                }
            }
            Invalidate();
        }

        /// <summary>
        /// Splits "Sentence one. Sentence two. Sentence three." into individual sentences - a split
        /// point is a sentence-ending punctuation mark followed by a space and then an uppercase
        /// letter (or an opening guillemet), so decimals/abbreviations mid-sentence ("4.0", "e.g. ")
        /// are not misread as sentence boundaries; an unterminated final sentence is kept as a
        /// trailing item. Returns an empty list for a null/empty input.
        /// </summary>
        internal static List<string> SplitSentences(string text)
        {
            List<string> parts = new List<string>();
            if (string.IsNullOrEmpty(text))
            {
                return parts;
            }

            int start = 0;
            // Stops two characters short so text[i + 2] is always in range; "Use 4.0 now. Then
            // stop" yields "Use 4.0 now." and "Then stop".
            for (int i = 0; i + 2 < text.Length; i++)
            {
                char punct = text[i];
                if ((punct == '.' || punct == '!' || punct == '?') && text[i + 1] == ' '
                    && (char.IsUpper(text[i + 2]) || text[i + 2] == '\u00AB'))
                {
                    // The slice keeps the punctuation mark with its sentence.
                    parts.Add(text.Substring(start, (i + 1) - start).Trim());
                    // Skips the space, so the next sentence starts at its capital letter.
                    start = i + 2;
                }
            }

            string tail = text.Substring(start).Trim();
            if (tail.Length > 0)
            {
                parts.Add(tail);
            }

            return parts;
        }

        /// <summary>Lays out every item, sizes the control and returns the total height consumed.</summary>
        public int Arrange(int width)
        {
            int total = ComputeRects(width);
            // The control is kept at least 1x1, but the caller still gets the real total, which is
            // 0 for an empty list.
            Size = new Size(Math.Max(1, width), Math.Max(1, total));
            Invalidate();
            return total;
        }

        private int ComputeRects(int width)
        {
            _rects.Clear();
            // A lone item gets no indent because no dot is drawn for it.
            int indent = HasMarkers ? S(Indent) : 0;
            // Text width never drops below S(40), so a row can be wider than the control when the
            // width is very narrow.
            int textWidth = Math.Max(S(40), width - indent);
            int y = 0;
            for (int i = 0; i < _items.Count; i++)
            {
                // The gap goes only between items: three rows of height 20 with a gap of 8 total
                // 76.
                if (i > 0) y += S(ItemGap);
                int h = ContentView.MeasureTextFor(_owner ?? (Control)this, WrapText.KeepDash(_items[i]), _font, textWidth);
                _rects.Add(new Rectangle(indent, y, textWidth, h));
                y += h;
            }

            return y;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Recomputed from the current Width on every paint, so the rows still match after a
            // resize even when Arrange was not called for the new width.
            ComputeRects(Width);
            int dot = S(Dot);
            int lineH = _font.Height;
            if (!HasMarkers)
            {
                // Stops at the shorter list in case the item and row counts differ.
                for (int i = 0; i < _items.Count && i < _rects.Count; i++)
                {
                    string wrapped = WrapText.KeepDash(_items[i]);
                    TextRenderer.DrawText(
                        g,
                        wrapped,
                        _font,
                        _rects[i],
                        _ink,
                        BackColor,
                        ContentView.FlagsFor(wrapped, _font, _rects[i].Width)
                        | (_singleCentered ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default));
                }
            }
            else
            {
                using (SolidBrush dotBrush = new SolidBrush(Brand.Accent))
                {
                    for (int i = 0; i < _items.Count && i < _rects.Count; i++)
                    {
                        Rectangle r = _rects[i];
                        string wrapped = WrapText.KeepDash(_items[i]);
                        // Centers the dot on the first text line at x 0, inside the indent; with a
                        // line height of 20 and a dot of 6 it sits 7 pixels down.
                        g.FillEllipse(dotBrush, 0f, r.Y + (lineH - dot) / 2f, dot, dot);
                        TextRenderer.DrawText(
                            g,
                            wrapped,
                            _font,
                            r,
                            _ink,
                            BackColor,
                            ContentView.FlagsFor(wrapped, _font, r.Width)
                            | TextFormatFlags.Default);
                    }
                }
            }
        }
    }
}
