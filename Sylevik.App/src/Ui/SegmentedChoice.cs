using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // A row of two or more segments with exactly one selected at a time.
    internal sealed class SegmentedChoice : Control
    {
        internal const int TrackPad = 4;
        internal const int SegmentHeight = 32;
        /// <summary>Segmented-control height on the cashier display.</summary>
        internal const int CashierSegmentHeight = 36;
        /// <summary>Fixed per-segment width on the cashier display.</summary>
        internal const int CashierSegmentWidth = 152;

        /// <summary>
        /// Starts as an empty pair so `_options` always has at least two entries. `SegmentRects`
        /// and `OnPaint` index `_options[_selected]` without a length check.
        /// </summary>
        private string[] _options = { string.Empty, string.Empty };
        private int _selected;
        private bool _quiet;
        private bool _fitToText;
        /// <summary>Horizontal text padding used when <see cref="FitToText"/> sizes each segment.</summary>
        internal const int FitTextPad = 12;
        private int _hover = -1;

        public event EventHandler SelectedChanged;
        public event EventHandler Reselected;

        public SegmentedChoice()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            Font = Brand.FontBody;
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
            Size = new Size(200, 40);
        }

        /// <summary>Two-option convenience.</summary>
        public void SetOptions(string first, string second)
        {
            SetOptions(new[] { first, second });
        }

        /// <summary>
        /// Replaces the segment set. Fewer than two options is normalized to an empty pair so the
        /// control can never be empty.
        /// </summary>
        public void SetOptions(params string[] options)
        {
            // A null array or a single option becomes two empty captions. A null entry becomes an
            // empty string.
            if (options == null || options.Length < 2) options = new[] { string.Empty, string.Empty };
            // The options are copied into a fresh array, so later writes to the caller's array
            // don't alter the segments.
            _options = new string[options.Length];
            for (int a = 0; a < options.Length; a++) _options[a] = options[a] ?? string.Empty;
            // Keeps the selection in range when the set shrinks. This reset doesn't raise
            // `SelectedChanged`.
            if (_selected >= _options.Length) _selected = 0;
            Invalidate();
        }

        /// <summary>
        /// Hands out a copy, so captions can only change through `SetOptions` and its
        /// normalisation.
        /// </summary>
        internal string[] Options { get { return (string[])_options.Clone(); } }

        /// <summary>
        /// Quiet style: a plain track and an outlined selected segment without the drop shadow.
        /// </summary>
        public bool Quiet
        {
            get { return _quiet; }
            set { _quiet = value; Invalidate(); }
        }

        /// <summary>
        /// Segments size to their own caption width instead of sharing the width evenly.
        /// </summary>
        public bool FitToText
        {
            get { return _fitToText; }
            set { _fitToText = value; Invalidate(); }
        }

        public int SelectedIndex
        {
            get { return _selected; }
            set
            {
                int high = _options.Length - 1;
                // Out-of-range values are clamped rather than rejected. With three options, 7
                // selects 2 and -1 selects 0. `SelectedChanged` fires only when the clamped index
                // differs from the current one.
                int next = value < 0 ? 0 : (value > high ? high : value);
                if (_selected == next) return;
                _selected = next;
                Invalidate();
                if (SelectedChanged != null) SelectedChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>Natural width of the whole control when every segment is sized to its own caption.</summary>
        public int PreferredFitWidth
        {
            get
            {
                int total = 0;
                // Measured in the semibold face, as in `SegmentRects`, so this matches the
                // fit-to-text layout. Each segment gets `FitTextPad` on both sides, and the track
                // inset is added once per side.
                foreach (string option in _options) total += MeasureOption(option, true) + Dpi.Scale(this, FitTextPad) * 2;
                return total + Dpi.Scale(this, TrackPad) * 2;
            }
        }

        private int MeasureOption(string text, bool selected)
        {
            return TextRenderer.MeasureText(text ?? string.Empty, selected ? Brand.FontBodySemibold : Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding).Width;
        }

        internal RectangleF[] SegmentRects()
        {
            int inset = Dpi.Scale(this, TrackPad);
            // Clamped at zero so a very small control yields empty rects rather than negative
            // ones.
            RectangleF track = new RectangleF(inset, inset, Math.Max(0, Width - inset * 2),
                Math.Max(0, Height - inset * 2));
            RectangleF[] rects = new RectangleF[_options.Length];
            if (!_fitToText)
            {
                // Even split. A 200px control at 96 DPI has a 192px track, so three options get
                // 64px each.
                float each = track.Width / _options.Length;
                for (int a = 0; a < _options.Length; a++) rects[a] = new RectangleF(track.X + a * each, track.Y, each, track.Height);
                return rects;
            }
            float[] widths = new float[_options.Length];
            float natural = 0f;
            for (int a = 0; a < _options.Length; a++)
            {
                // Width is sized for the bolder active caption so selecting a segment never reflows its
                // neighbours; the caption itself is drawn in its own weight.
                widths[a] = MeasureOption(_options[a], true) + Dpi.Scale(this, FitTextPad) * 2;
                natural += widths[a];
            }
            // Captions wider than the track shrink proportionally, and the ratio never exceeds 1.
            // A natural width of 300 in a 240 track gives 0.8.
            float ratio = natural > 0 && natural > track.Width ? track.Width / natural : 1f;
            // The slack left after the captions sit at the padded width is handed back to the segments as
            // an equal share each, so the captions read centred in their own cells rather than
            // hugging them.
            float dilation = natural > 0 && natural < track.Width ? (track.Width - natural) / _options.Length : 0f;
            float x = track.X;
            for (int a = 0; a < _options.Length; a++)
            {
                // Shrinking and slack never apply together. With a 240 track, a natural width of
                // 180 and three segments, each cell gains 20px.
                float cell = widths[a] * ratio + dilation;
                rects[a] = new RectangleF(x, track.Y, cell, track.Height);
                x += cell;
            }
            return rects;
        }

        private int IndexAt(int x)
        {
            RectangleF[] rects = SegmentRects();
            // Only X is tested. Points in the left pad map to the first segment, and points past
            // the last right edge map to the last.
            for (int a = 0; a < rects.Length; a++) if (x < rects[a].Right) return a;
            return rects.Length - 1;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // The half-pixel offset and one-pixel-smaller size keep the rounded outline and focus
            // ring inside the client area.
            RectangleF rect = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            RectangleF[] segments = SegmentRects();
            int radius = Dpi.Scale(this, 10);
            int inner = Dpi.Scale(this, 8);
            Brand.FillRounded(g, rect, radius, _quiet ? Brand.Track : Brand.SegTrack);

            // This index is always valid because `SelectedIndex` and `SetOptions` keep `_selected`
            // within the options.
            RectangleF selected = segments[_selected];
            if (!_quiet)
            {
                // A 1px bottom offset that reads as a subtle drop shadow under the selected segment.
                RectangleF shadow = new RectangleF(selected.X, selected.Y + 1f, selected.Width, selected.Height);
                // Painted before the surface fill, so only the 1px lip below the selected segment
                // stays visible.
                Brand.FillRounded(g, shadow, inner, Brand.NavLine);
            }
            Brand.FillRounded(g, selected, inner, Brand.Surface);
            if (_quiet) Brand.StrokeRounded(g, selected, inner, Brand.BorderStrong, 1f);

            for (int a = 0; a < _options.Length; a++)
            {
                Rectangle cell = Rectangle.Round(segments[a]);
                bool active = a == _selected;
                Color ink = active ? Brand.Text : (a == _hover ? Brand.Text : Brand.TextMuted);
                // The selected segment changes type weight.
                Color behind = active ? Brand.Surface : (_quiet ? Brand.Track : Brand.SegTrack);
                // The back colour passed matches the fill already under each caption: surface
                // under the selected segment, track elsewhere.
                TextRenderer.DrawText(g, _options[a], active ? Brand.FontBodySemibold : Font, cell, ink, behind,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                    | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // The ring is drawn only when keyboard cues are on. `OnChangeUICues` repaints when
            // focus cues change.
            if (Focused && ShowFocusCues)
            {
                RectangleF ring = RectangleF.Inflate(rect, -1.5f, -1.5f);
                Brand.StrokeRounded(g, ring, radius - 1, Brand.Alpha(Brand.Accent, 130), 1.4f);
            }
        }

        protected override void OnChangeUICues(UICuesEventArgs e)
        {
            base.OnChangeUICues(e);
            if (e.ChangeFocus) Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            // Takes focus on click so arrow keys and Space act on this control afterwards.
            Focus();
            int index = IndexAt(e.X);
            // Clicking the current segment raises `Reselected` and never `SelectedChanged`.
            if (index == _selected) { if (Reselected != null) Reselected(this, EventArgs.Empty); return; }
            SelectedIndex = index;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hovered = IndexAt(e.X);
            // Repaints only when the hovered segment actually changes, not on every move.
            if (_hover == hovered) return;
            _hover = hovered;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            Invalidate();
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, Space, Left and Right aren't treated as input keys, so the arrows
            // would move focus rather than reach `OnKeyDown`.
            return keyData == Keys.Space || keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Left and Right stop at the ends rather than wrapping, unlike Space.
            if (e.KeyCode == Keys.Left) { e.SuppressKeyPress = true; SelectedIndex = Math.Max(0, _selected - 1); return; }
            if (e.KeyCode == Keys.Right) { e.SuppressKeyPress = true; SelectedIndex = Math.Min(_options.Length - 1, _selected + 1); return; }
            // Space steps through the options in order, wrapping — a three-way switch has no single
            // "other" segment to jump to.
            if (e.KeyCode == Keys.Space) { e.SuppressKeyPress = true; SelectedIndex = (_selected + 1) % _options.Length; }
        }

        /// <summary>
        /// Repaints so the focus ring appears or disappears.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }
}
