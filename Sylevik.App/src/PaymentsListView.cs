/*
 * Draws a payment history as one owner-drawn control, with each entry on a two-line row separated
 * by dividers. SetItems only stores the entries; Arrange(width) then computes each row's
 * rectangle, picks the wide or narrow layout and resizes the control, and OnPaint draws from those
 * rectangles. Callers must call Arrange after SetItems, because nothing else rebuilds the rows or
 * repaints. Sizes are logical pixels passed through S, which scales them by the owner's DPI once
 * the owner has a window handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    //Owner-drawn payment history rows, single surface + hairline dividers like the
    //transactions table, one control instead of 100 stacked row panels with 200 labels.
    //Two-line row, amount + status pill right aligned and date + note under the charge.
    internal sealed class PaymentsListView : Control
    {
        //Width breakpoints in client (logical) pixels: date column at >= WideFrom.
        internal const int WideFrom = 540;
        /// <summary>
        /// Logical widths that only take effect after scaling through S; the date column is
        /// reserved only in wide mode.
        /// </summary>
        internal const int DateColumn = 126;
        internal const int AmountColumn = 68;

        /// <summary>
        /// Used for DPI scaling and text measuring; when it is null, S returns values unscaled.
        /// </summary>
        private readonly Control _owner;
        private readonly List<PaymentHistoryEntry> _items = new List<PaymentHistoryEntry>();
        /// <summary>
        /// Matches _items by index and is rebuilt only in Arrange; OnPaint stops at whichever list
        /// is shorter.
        /// </summary>
        private readonly List<Rectangle> _rows = new List<Rectangle>();
        /// <summary>
        /// Set by Arrange; it reserves the date column and picks which details text to show, since
        /// Details gets !_wide.
        /// </summary>
        private bool _wide;

        public PaymentsListView(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(672, 100);
        }

        internal IList<Rectangle> RowBounds { get { return _rows.AsReadOnly(); } }
        internal bool Wide { get { return _wide; } }

        public void SetItems(IList<PaymentHistoryEntry> items)
        {
            _items.Clear();
            // This does not invalidate or re-measure the control, so the new entries appear only
            // after the next Arrange.
            _items.AddRange(items);
            //Row heights depend on the width (pill width + two lines), Arrange recomputes them.
        }

        /// <summary>
        /// Before the owner has a handle, or when there is no owner, values pass through unchanged,
        /// so S(24) stays 24.
        /// </summary>
        private int S(int value)
        {
            return (_owner != null && _owner.IsHandleCreated) ? Dpi.Scale(_owner, value) : value;
        }

        private int Measure(string text, Font font, int width)
        {
            // A result of 0, for empty text or a non-positive width, tells Arrange and OnPaint to
            // leave out the details line and its 4px gap.
            return (string.IsNullOrEmpty(text) || width <= 0)
                ? 0
                : ContentView.MeasureTextFor(_owner, text, font, width);
        }

        //Same pill sizing rule as the transactions list: design-dpi caption width plus
        //horizontal padding, floored at the pill height.
        internal int PillWidth(string text)
        {
            int captionWidth = TextRenderer.MeasureText(text ?? string.Empty, Brand.FontPill,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Adds 8 on each side of the converted caption width and floors the result at 22, the
            // pill height. For example, at 100% scaling a 30px caption gives 46, while a 4px
            // caption gives 20, which is raised to 22.
            return Math.Max(S(22), Dpi.ToLayout(_owner, captionWidth) + S(8) * 2);
        }

        public int Arrange(int width)
        {
            _rows.Clear();
            // For example, at unscaled sizes a width of 540 or more is wide.
            _wide = width >= S(WideFrom);
            int y = 0;
            foreach (PaymentHistoryEntry entry in _items)
            {
                Rectangle columns = Columns(width, entry);
                int titleHeight = Dpi.ToLayout(_owner, Brand.FontBodyLarge.Height);
                string details = PaymentHistoryTexts.Details(entry, !_wide);
                int detailHeight = Measure(details, Brand.FontBodySmall, columns.Width);
                // For example, a 20px title with 15px of details gives 20+4+15 = 39, then
                // max(39,22)+32 = 71. Without details the title is 20, so the row is raised to 22
                // and then grows to 54.
                int text = titleHeight + (detailHeight > 0 ? S(4) + detailHeight : 0);
                int rowHeight = Math.Max(text, S(22)) + S(16) * 2;
                _rows.Add(new Rectangle(0, y, width, rowHeight));
                y += rowHeight;
            }
            // The height is floored at 1 so that an empty list still has a positive size; the
            // caller gets the new height.
            Size = new Size(width, Math.Max(1, y));
            Invalidate();
            return Height;
        }

        //Text area between the date column and the amount/pill area.
        private Rectangle Columns(int width, PaymentHistoryEntry entry)
        {
            PillTone tone;
            string status = PaymentHistoryTexts.Status(entry, out tone);
            // Left edge: a 24px margin plus, in wide mode, the 126px date column and a 16px gap.
            int left = S(24) + (_wide ? S(DateColumn) + S(16) : 0);
            // This is the right edge of the text, after removing the right margin, amount column,
            // gap, pill and a 12px gap. For example, at width 600 in wide mode with a 46px pill:
            // 600-24-68-16-46-12 = 434, so the width is 434-166 = 268. The width is floored at 80,
            // and the zero Y and height go unused.
            int textWidth = width - S(24) - S(AmountColumn) - S(16) - PillWidth(status) - S(12);
            return new Rectangle(left, 0, Math.Max(S(80), textWidth - left), 0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // With no rows, only the background is cleared.
            if (_rows.Count == 0)
            {
                return;
            }
            Color surface = Brand.Surface;
            // One rounded surface sits behind all rows, inset by half a pixel so its edge falls on
            // whole pixels.
            Brand.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f), S(14), surface);
            int side = S(24);
            for (int i = 0; i < _rows.Count && i < _items.Count; i++)
            {
                Rectangle row = _rows[i];
                PaymentHistoryEntry entry = _items[i];
                // A divider goes above every row except the first.
                if (i > 0)
                {
                    using (var divider = new Pen(Brand.Divider, 1f))
                    {
                        g.DrawLine(divider, side, row.Y + 0.5f, row.Right - side, row.Y + 0.5f);
                    }
                }
                PillTone tone;
                string status = PaymentHistoryTexts.Status(entry, out tone);
                // Canceled entries show their amount and title in the muted colour.
                bool voided = string.Equals(entry.Status, "canceled", StringComparison.Ordinal);

                //Amount + status pill, right aligned, vertically centred on the row.
                var amountRect = new Rectangle(row.Right - side - S(AmountColumn), row.Y, S(AmountColumn), row.Height);
                TextRenderer.DrawText(e.Graphics, PaymentHistoryTexts.AmountText(entry), Brand.FontButton,
                    amountRect, voided ? Brand.TextMuted : Brand.Text, surface,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                int pillHeight = S(22);
                int pillWidth = PillWidth(status);
                // The pill sits 16px to the left of the amount column and is centred vertically in
                // the row.
                var pillRect = new Rectangle(amountRect.Left - S(16) - pillWidth,
                    row.Y + (row.Height - pillHeight) / 2, pillWidth, pillHeight);
                Color back, fore;
                StatusPill.Colors(tone, out back, out fore);
                Brand.DrawPill(g, pillRect, status, Brand.FontPill, back, fore, false);

                // Uses the row width, which equals the width given to Arrange, so the text wraps
                // as it was measured.
                Rectangle columns = Columns(row.Width, entry);
                if (_wide)
                {
                    TextRenderer.DrawText(e.Graphics, PaymentHistoryTexts.DateText(entry), Brand.FontBody,
                        new Rectangle(side, row.Y, S(DateColumn), row.Height), Brand.TextMuted, surface,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                        | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                //Charge label on top, date + plan note under it; one block, vertically centred.
                int titleHeight = Brand.FontBodyLarge.Height;
                string details = PaymentHistoryTexts.Details(entry, !_wide);
                int detailHeight = Measure(details, Brand.FontBodySmall, columns.Width);
                int blockHeight = titleHeight + (detailHeight > 0 ? S(4) + detailHeight : 0);
                // The title and details are centred as one block within the row's height.
                int top = row.Y + (row.Height - blockHeight) / 2;
                TextRenderer.DrawText(e.Graphics, PaymentHistoryTexts.What(entry), Brand.FontBodyLarge,
                    new Rectangle(columns.X, top, columns.Width, titleHeight),
                    voided ? Brand.TextMuted : Brand.Text, surface,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPadding);
                if (detailHeight > 0)
                {
                    TextRenderer.DrawText(e.Graphics, details, Brand.FontBodySmall,
                        new Rectangle(columns.X, top + titleHeight + S(4), columns.Width, detailHeight),
                        Brand.TextMuted, surface,
                        ContentView.FlagsFor(details, Brand.FontBodySmall, columns.Width) | TextFormatFlags.Default);
                }
            }
        }
    }
}
