/*
 * Draws one clickable pricing term from a TermCardModel, either as a stacked card or, when RowMode
 * is set, as a single row. Layout is kept apart from painting. Compute is a static function of the
 * model, the size, a scale function, a text measurer and a line-height function, and returns a
 * Parts set of rectangles. PaintCard and PaintRow run it with the live Graphics and then draw into
 * those rectangles; a rectangle of zero width means that part is not drawn. Apply swaps the model,
 * and a left click raises Picked unless the model is locked. Hover and selection only change the
 * fill and the border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal sealed class TermCard : Control
    {
        internal const int Pad = 16;                                         // padding 16
        internal const int LabelRow = 22;
        internal const int FigureGap = 12;
        internal const int FigureRow = 36;                                   // 26·135%
        internal const int SubGap = 4;
        internal const int SubRow = 16;                                      // 12·135%
        internal const int PillHeight = 20;
        public const int DesignHeight = Pad + LabelRow + FigureGap   // 122 px, round-free;
                                        + FigureRow + SubGap + SubRow + Pad;

        internal const int RowPadV = 8;                                      // variant C padding 8 16
        internal const int RowInner = 40;
        public const int RowDesignHeight = RowInner + RowPadV * 2;           // 56
        public const int RowMin = 640;

        private bool _rowMode;
        private bool _hover;

        /// <summary>
        /// The share of a font's line height at which its baseline is placed. It aligns the strike
        /// and suffix with the figure. Example: a 40 px figure box puts the baseline 32 px below
        /// its top.
        /// </summary>
        internal const double BaselineShare = 0.811;

        /// <summary>
        /// Raised only through Pick, so it never fires while the model is Locked.
        /// </summary>
        public event EventHandler Picked;

        /// <summary>
        /// Starts as an empty model, so painting before Apply never sees null.
        /// </summary>
        private TermCardModel _model = new TermCardModel();

        public TermCard()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Size = new Size(216, DesignHeight);
        }

        public TermCardModel Model { get { return _model; } }

        /// <summary>Variant C: the three terms in one row (a summary table is open).</summary>
        public bool RowMode
        {
            get { return _rowMode; }
            // Always repaints. The control's height is not changed here, so the host must resize
            // it for the chosen variant.
            set { _rowMode = value; Invalidate(); }
        }

        public void Apply(TermCardModel model)
        {
            // A null model is replaced with an empty one. A locked model gets the default cursor,
            // since clicks do nothing. The accessible name joins the title, a space, then the
            // figure and suffix with no separator.
            _model = model ?? new TermCardModel();
            Cursor = _model.Locked ? Cursors.Default : Cursors.Hand;
            AccessibleName = _model.Title + " " + _model.Figure + _model.Suffix;
            Invalidate();
        }

        /// <summary>
        /// Goes through the same lock check as a real click.
        /// </summary>
        internal void PerformPickForTest() { Pick(); }

        private void Pick()
        {
            if (_model.Locked) return;                                       // LOCKED: no click mutation
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot leave a null delegate.
            var h = Picked;
            if (h != null) h(this, EventArgs.Empty);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // Only the left button picks.
            if (e.Button == MouseButtons.Left) Pick();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        /// <summary>
        /// Scales design pixels for this control. It is also passed into Compute as the s function.
        /// </summary>
        private int S(int value) { return Dpi.Scale(this, value); }

        internal Color FillColor()
        {
            // Selected wins over hover. The hover tint (Surface mixed towards Inset at 0.6)
            // applies only when the model is not locked.
            if (_model.Selected) return Brand.AccentFaint;
            return _hover && !_model.Locked ? Brand.Mix(Brand.Surface, Brand.Inset, 0.6) : Brand.Surface;
        }

        // ----- paint -----

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            int r = S(14);
            Color fill = FillColor();
            var rect = new RectangleF(0, 0, Width, Height);
            Brand.FillRounded(g, rect, r, fill);
            if (_model.Selected)
            {
                // Accent border 2 px: the visible selection cue, beyond checkbox and tint.
                Brand.StrokeRounded(g, rect, r, Brand.Accent,
                    Math.Max(2f, S(2)));
            }

            // Both variants receive the same fill, so text is drawn over a background that matches
            // the card.
            if (_rowMode) PaintRow(g, fill);
            else PaintCard(g, fill);
        }

        /// <summary>Rounded "−N%" text; empty below 1%.</summary>
        internal static string SavingText(int percent)
        {
            // Zero or negative gives an empty string, which both layouts treat as "no pill".
            // Example: 15 gives "−15%" with a minus sign and invariant digits.
            return percent <= 0
                ? string.Empty
                : "−" + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "%";
        }

        private static Func<string, Font, int> MeasureOn(Graphics g)
        {
            // Binds measuring to the current Graphics as single-line, unpadded widths. Empty text
            // measures 0, so a missing strike or suffix reserves no space.
            return (text, font) => string.IsNullOrEmpty(text)
                ? 0
                : TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        /// <summary>
        /// Pure layout of one term's content: two variants share exact tokens. Card: round
        /// mark + label + saving pill on the first row, then strike, figure and suffix on a
        /// shared baseline, then the sub-label. Row: mark, title, pill and sub-label on the left,
        /// the smaller figure line right-aligned.
        /// </summary>
        internal static Parts Compute(TermCardModel model, bool rowMode, int width, int height,
            Func<int, int> s, Func<string, Font, int> measure, Func<Font, int> line)
        {
            TermCardModel m = model ?? new TermCardModel();
            // Only the row variant uses height and line. The card variant derives all of its
            // heights from s.
            return rowMode ? ComputeRow(m, width, height, s, measure, line)
                           : ComputeCard(m, width, s, measure);
        }

        private static Size PillSizeFor(string text, Func<int, int> s, Func<string, Font, int> measure)
        {
            int h = s(PillHeight);
            // The pill width is the text plus 8 dp on each side, but never narrower than its
            // height. Example: at 1× scale, text 10 px wide gives 26×20, while text 2 px wide
            // gives 20×20.
            return new Size(Math.Max(measure(text, Brand.FontPill) + s(8) * 2, h), h);
        }

        private static Parts ComputeCard(TermCardModel m, int width, Func<int, int> s,
            Func<string, Font, int> measure)
        {
            var p = new Parts { FigureFont = Brand.FontFigure };
            int pad = s(Pad);
            int right = width - pad;
            int top = pad;
            int labelH = s(LabelRow);
            int mark = s(18);

            // Centres the 18 dp mark in the 22 dp label row, which puts it 2 dp below the top.
            p.Mark = new Rectangle(pad, top + (labelH - mark) / 2, mark, mark);
            int titleLeft = pad + mark + s(8);
            int titleRight = right;
            string saving = SavingText(m.SavingPercent);
            if (saving.Length > 0)
            {
                Size pill = PillSizeFor(saving, s, measure);
                // The pill is right-aligned and vertically centred in the label row.
                var r = new Rectangle(right - pill.Width, top + (labelH - pill.Height) / 2,
                    pill.Width, pill.Height);
                // Drop the pill (never overlap the title) when the card is too narrow.
                if (r.Left >= titleLeft + measure(m.Title, Brand.FontTitleMedium) + s(8))
                {
                    // Placed only when the full measured title plus an 8 dp gap fits left of the
                    // pill. Otherwise Pill stays empty and the title keeps the whole width.
                    p.Pill = r;
                    titleRight = r.Left - s(8);
                }
            }
            p.Title = new Rectangle(titleLeft, top, Math.Max(0, titleRight - titleLeft), labelH);

            // The figure row starts after the label row and FigureGap.
            int figTop = top + labelH + s(FigureGap);
            int figH = s(FigureRow);
            // The card places the figure line left-aligned across the full inner width, with the
            // suffix in FontBodyLarge.
            PlaceFigure(p, m, pad, figTop, width - pad * 2, figH, Brand.FontBodyLarge, false,
                s, measure);
            // Without Sub text the Sub rectangle stays empty, and PaintCard skips it.
            if (!string.IsNullOrEmpty(m.Sub))
            {
                p.Sub = new Rectangle(pad, figTop + figH + s(SubGap), width - pad * 2, s(SubRow));
            }
            return p;
        }

        /// <summary>
        /// One figure line: strike (if any) + figure + suffix on a shared baseline;
        /// when it does not fit, the figure drops to the small figure font and
        /// finally the strike is dropped.
        /// </summary>
        private static void PlaceFigure(Parts p, TermCardModel m, int left, int top, int width,
            int height, Font suffix, bool alignRight, Func<int, int> s, Func<string, Font, int> measure)
        {
            // Card (alignRight false): left-aligned. Row: right-aligned.
            if (string.IsNullOrEmpty(m.Figure)) return;
            int gap = s(8);
            int sufW = measure(m.Suffix, suffix);
            int strikeW = measure(m.Strike, FontStrike);
            int figW = measure(m.Figure, p.FigureFont);
            // Total width of the line. The strike and its gap count only when the strike is wanted
            // and has text.
            Func<bool, int> total =
                strike => figW + sufW + (strike && strikeW > 0 ? strikeW + gap : 0);
            // First fallback: if the whole line is too wide, switch once to the small figure font
            // and re-measure the figure. The total lambda reads figW, so it sees the new value.
            // The row variant already starts with the small font, so this step never fires there.
            if (total(true) > width && !ReferenceEquals(p.FigureFont, Brand.FontFigureSmall))
            {
                p.FigureFont = Brand.FontFigureSmall;
                figW = measure(m.Figure, p.FigureFont);
            }
            // Second fallback: the strike is kept only if the whole line now fits. The figure and
            // suffix are placed even when they still overflow. Example: width 200 with figure 150,
            // suffix 30, strike 40 and gap 8 gives 228, which is too wide. If the small font
            // measures the figure at 110, the total becomes 188 and the strike stays.
            bool withStrike = strikeW > 0 && total(true) <= width;
            // Right alignment starts the line at left + width − total, which is left + 12 in the
            // example above.
            int x = alignRight ? left + width - total(withStrike) : left;
            if (withStrike)
            {
                p.Strike = new Rectangle(x, top, strikeW, height);
                x += strikeW + gap;
            }
            p.Figure = new Rectangle(x, top, figW, height);
            x += figW;
            if (sufW > 0) p.Suffix = new Rectangle(x, top, sufW, height);
        }

        private static Parts ComputeRow(TermCardModel m, int width, int height, Func<int, int> s,
            Func<string, Font, int> measure, Func<Font, int> line)
        {
            // The row variant starts with the small figure font, so PlaceFigure never switches
            // fonts here.
            var p = new Parts { FigureFont = Brand.FontFigureSmall };
            int pad = s(16);
            int mark = s(18);
            p.Mark = new Rectangle(pad, (height - mark) / 2, mark, mark);

            int right = width - pad;
            int figLeft = pad + mark + s(12);
            // The figure line is right-aligned between the text start and the right padding, over
            // the full height, with the suffix in FontBody.
            PlaceFigure(p, m, figLeft, 0, width - pad - figLeft, height, Brand.FontBody, true,
                s, measure);

            // Two-line text block (title 600/14 ink + sub-label 12 muted) vertically centered.
            int figRight = p.Strike.Width > 0 ? p.Strike.Left
                         : p.Figure.Width > 0 ? p.Figure.Left : right;
            // Text may run up to 12 dp before the leftmost figure part: the strike if it was kept,
            // otherwise the figure, otherwise the right padding.
            int textRight = figRight - s(12);
            int titleH = line(Brand.FontTitleMedium);
            bool hasSub = !string.IsNullOrEmpty(m.Sub);
            int subH = hasSub ? line(Brand.FontBodySmall) : 0;
            // Example: height 56 with title 19 and sub 16 gives a block of 37 and a top of 9.
            int block = titleH + (hasSub ? s(2) + subH : 0);
            int blockTop = (height - block) / 2;

            int titleW = measure(m.Title, Brand.FontTitleMedium);
            // The title box is its measured width, capped at the space left before the figure, so
            // the pill can sit right after it.
            p.Title = new Rectangle(figLeft, blockTop,
                Math.Max(0, Math.Min(titleW, textRight - figLeft)), titleH);

            string saving = SavingText(m.SavingPercent);
            if (saving.Length > 0)
            {
                // Saving pill after the title, vertically centered on the title.
                Size pill = PillSizeFor(saving, s, measure);
                int pillLeft = figLeft + titleW + s(8);
                // The pill is placed after the full measured title and only when it ends before
                // textRight.
                if (pillLeft + pill.Width <= textRight)
                {
                    p.Pill = new Rectangle(pillLeft, blockTop + (titleH - pill.Height) / 2,
                        pill.Width, pill.Height);
                }
            }
            if (hasSub)
            {
                p.Sub = new Rectangle(figLeft, blockTop + titleH + s(2),
                    Math.Max(0, textRight - figLeft), subH);
            }
            return p;
        }

        private void PaintCard(Graphics g, Color fill)
        {
            // Layout is recomputed on every paint with the current Graphics, using each font's
            // Height as its line height.
            Parts p = Compute(_model, false, Width, Height, S, MeasureOn(g), f => f.Height);
            ChoiceMark.Draw(g, p.Mark, _model.Selected);
            string saving = SavingText(_model.SavingPercent);
            if (p.Pill.Width > 0)
            {
                Brand.DrawPill(g, p.Pill, saving, Brand.FontPill, Brand.SuccessSoft, Brand.Success,
                    false);
            }
            TextRenderer.DrawText(g, _model.Title, Brand.FontTitleMedium, p.Title, Brand.Text,
                fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The suffix font must match the one used in ComputeCard, or the widths measured for
            // the layout will not match the drawn text.
            PaintFigure(g, fill, p, Brand.FontBodyLarge);
            if (p.Sub.Width > 0)
            {
                TextRenderer.DrawText(g, _model.Sub, Brand.FontBodySmall, p.Sub, Brand.TextMuted,
                    fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Strike/figure/suffix line: the figure centered in its box, strike and suffix
        /// placed on the figure's baseline.
        /// </summary>
        private void PaintFigure(Graphics g, Color fill, Parts p, Font suffix)
        {
            if (p.Figure.Width <= 0) return;
            Font fig = p.FigureFont;
            // The figure is drawn in a box one font-height tall, centred in its rectangle. The
            // baseline then sits at BaselineShare of that box.
            int figBox = fig.Height;
            int figTop = p.Figure.Top + (p.Figure.Height - figBox) / 2;
            int baseline = figTop + (int)Math.Round(figBox * BaselineShare);
            if (p.Strike.Width > 0)
            {
                int boxH = FontStrike.Height;
                TextRenderer.DrawText(g, _model.Strike, FontStrike,
                    new Rectangle(p.Strike.Left, baseline - (int)Math.Round(boxH * BaselineShare),
                        p.Strike.Width + 2, boxH),
                    Brand.TextMuted, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.NoPadding);
            }
            // The box is given two pixels beyond the measured width as slack.
            TextRenderer.DrawText(g, _model.Figure, fig,
                new Rectangle(p.Figure.Left, figTop, p.Figure.Width + 2, figBox), Brand.Text, fill,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (p.Suffix.Width > 0)
            {
                int boxH = suffix.Height;
                TextRenderer.DrawText(g, _model.Suffix, suffix,
                    new Rectangle(p.Suffix.Left, baseline - (int)Math.Round(boxH * BaselineShare),
                        p.Suffix.Width + 2, boxH),
                    Brand.TextMuted, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.NoPadding);
            }
        }

        private void PaintRow(Graphics g, Color fill)
        {
            Parts p = Compute(_model, true, Width, Height, S, MeasureOn(g), f => f.Height);
            ChoiceMark.Draw(g, p.Mark, _model.Selected);
            // FontBody matches the suffix font used by ComputeRow.
            PaintFigure(g, fill, p, Brand.FontBody);
            TextRenderer.DrawText(g, _model.Title, Brand.FontTitleMedium, p.Title, Brand.Text,
                fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (p.Pill.Width > 0)
            {
                Brand.DrawPill(g, p.Pill, SavingText(_model.SavingPercent), Brand.FontPill,
                    Brand.SuccessSoft, Brand.Success, false);
            }
            if (p.Sub.Width > 0)
            {
                // No vertical centring here, because the Sub rectangle is already exactly one line
                // tall.
                TextRenderer.DrawText(g, _model.Sub, Brand.FontBodySmall, p.Sub, Brand.TextMuted,
                    fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.NoPadding);
            }
        }

        // ----- pure layout model (no controls, no Graphics) -----

        internal sealed class Parts
        {
            /// <summary>
            /// Each rectangle defaults to empty; a zero width means the part is absent.
            /// </summary>
            public Rectangle Mark, Title, Pill, Strike, Figure, Suffix, Sub;
            /// <summary>
            /// The figure font the layout chose. Painting must use this font so the drawn text
            /// matches the measured width.
            /// </summary>
            public Font FigureFont;
        }

        /// <summary>
        /// One strikeout copy of FontBody, shared by every card and used both to measure and to
        /// paint the strike.
        /// </summary>
        private static readonly Font FontStrike =
            new Font(Brand.FontBody, Brand.FontBody.Style | FontStyle.Strikeout);
    }
}
