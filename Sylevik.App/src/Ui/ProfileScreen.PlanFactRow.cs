using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui;

/// <summary>A plan fact under the dossier: glyph, one-line title, an optional muted title note, an optional bar, a
/// supporting line (prefix · bold · suffix) and an optional action. One shape carries every plan fact, so the
/// tariff block is a stack of these rows rather than bespoke layouts.</summary>
internal sealed class PlanFactRow : Control
{
    /// <summary>
    /// Design units, scaled per device through S or Px before use. PadH also serves as the action
    /// capsule's height.
    /// </summary>
    internal const int PadH = 24, PadV = 8, NoteGap = 8;
    /// <summary>The glyph tile's box, the glyph inside it and the gap before the text.</summary>
    internal const int Inset = 32, Glyph = 16, TextGap = 16;
    /// <summary>The bar's maximum width and its gap under the title.</summary>
    internal const int BarMeasure = 252, BarGap = 8;
    /// <summary>
    /// Gap between title and supporting line, used only when there is no bar; with a bar the bar's
    /// own 8 px under-gap takes its place.
    /// </summary>
    internal const int SubGap = 2;

    /// <summary>
    /// Created on first use and shared by every row.
    /// </summary>
    private static Font? _subBold;

    private bool _hover, _divider;
    /// <summary>
    /// Never null: Apply swaps a null model for an empty one, so paint and measure read it without
    /// checks.
    /// </summary>
    private PlanFactRowModel _model = new();
    // The supporting line measures and draws through TextRenderer with the same word-breaking flags.
    private const TextFormatFlags SubWrap = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
    public PlanFactRow()
    {
        // The whole row paints in OnPaint, double-buffered. ResizeRedraw is needed because the
        // text wraps and centres by size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Never a tab stop.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Surface; // the dossier card's well
        // Placeholder size until the owner calls Measure and sets the bounds.
        Size = new Size(568, 64);
    }

    /// <summary>The bound content model.</summary>
    public PlanFactRowModel Model => _model;
    /// <summary>
    /// Set by IncludesTile.Arrange; the setter repaints so the rule appears or disappears at once.
    /// </summary>
    public bool ShowDivider { get => _divider; set { _divider = value; Invalidate(); } }

    /// <summary>Binds the fact and publishes its accessible name (the visual title) for screen readers.</summary>
    public void Apply(PlanFactRowModel model)
    {
        _model = model ?? new PlanFactRowModel();
        // Hand only while there is an action to drive — a fact with none stays inert.
        Cursor = Clickable ? Cursors.Hand : Cursors.Default;
        AccessibleName = _model.Title;
        Invalidate();
    }

    /// <summary>True when the fact carries an action — its whole surface drives it, and the pointer signals that cue.</summary>
    public bool Clickable => _model.Action.Length > 0;

    /// <summary>The action's tone — always the brand colour.</summary>
    internal CapsuleTone ActionTone => CapsuleTone.Brand;

    /// <summary>Semibold for the sub line's bold part.</summary>
    private static Font SubBold => _subBold ??= Brand.FontBodySemibold;

    /// <summary>Total height for the width — padding, the title line, the bar or the supporting line.</summary>
    public int Measure(Control owner, int width)
    {
        // Before the owner has a handle, values pass through unscaled.
        Func<int, int> Px = v => owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, v) : v;
        // 96 = 24 left pad + 48 text indent + 24 right pad, the same span the paint leaves. At 100
        // % a 568 px row with no action gives 472 px of text.
        int textW = Math.Max(1, width - Px(96) - ActionWidth(owner));
        int h = Px(PadV) + Dpi.ToLayout(owner, Brand.FontBodyLarge.Height);
        // 19 = 8 above + 3 track + 8 below. Without a bar the 2 here must stay equal to SubGap so
        // measure and paint agree.
        if (_model.Bar != null) h += Px(19);
        else if (_model.HasSub) h += Px(2);
        if (_model.HasSub) h += ContentView.MeasureTextFor(owner, _model.Sub, Brand.FontBody, textW);
        // Floor of Inset + PadV (40 at 100 %) leaves 4 px above and below the 32 px glyph tile.
        // For example, a 20 px title gives 8 + 20 + 8 = 36, which is raised to 40.
        return Math.Max(h + Px(PadV), Px(Inset + PadV));
    }

    /// <summary>The action's layout width — the plan capsule's width plus its gap, or the action label's text width plus the
    /// chevron's room. Zero for a fact with no action.</summary>
    private int ActionWidth(Control? owner)
    {
        if (!Clickable) return 0;
        Func<int, int> Px = v => owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, v) : v;
        // The 12 px gap matches the paint's gap left of the capsule.
        if (_model.Capsule)
            return FlatButton.CapsuleWidth(owner, _model.Action) + Px(12);
        int textW = TextRenderer.MeasureText(_model.Action, Brand.FontBody, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        // Inset (32) stands for the paint's 16 px chevron + 4 px gap + 12 px gap before the text.
        return Dpi.ToLayout(owner, textW) + Px(Inset);
    }

    /// <summary>
    /// Only rows with an action track hover, so inert rows never tint.
    /// </summary>
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); if (Clickable) { _hover = true; Invalidate(); } }
    /// <summary>
    /// Clears on _hover rather than Clickable, so a row rebound while hovered still drops its tint.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover) { _hover = false; Invalidate(); } }

    /// <summary>Only a fact with an action raises <c>Click</c>.</summary>
    protected override void OnClick(EventArgs e) { if (Clickable) base.OnClick(e); }

    /// <summary>Raises the same <c>Click</c> a real press would. A fact with no action fires nothing.</summary>
    internal void PerformClickForTest() => OnClick(EventArgs.Empty);

    private int S(int v) => Dpi.Scale(this, v);

    /// <summary>
    /// Only Danger and Warn get their own colour; every other tone, Ok included, is muted.
    /// </summary>
    private static Color ToneColor(PillTone tone) => tone == PillTone.Danger ? Brand.Danger : tone == PillTone.Warn ? Brand.Warn : Brand.TextMuted;

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        // Passed as the background to every DrawText call, so text cells match the hover tint.
        Color fill = _hover ? Brand.Inset : BackColor;
        g.Clear(fill);
        // 48 = the 32 px glyph tile + the 16 px TextGap.
        int left = S(PadH), textLeft = left + S(48);
        // The rule runs along the top edge from the text column to the right pad, leaving the
        // glyph column open.
        if (_divider) using (Pen pen = new(Brand.Divider, 1)) g.DrawLine(pen, textLeft, .5f, Width - S(PadH), .5f);

        // The side glyph sits in a 32 px rounded inset tile of its own, vertically centred, with a hover tint.
        {
            int box = S(Inset);
            RectangleF tileRect = new(left, (Height - box) / 2f, box, box);
            Brand.FillRounded(g, tileRect, S(8), _hover ? TileRow.HoverInset(Brand.Inset) : Brand.Inset);
            int gl = S(Glyph);
            LineIcons.Draw(g, _model.Glyph, new RectangleF(tileRect.X + (box - gl) / 2f, tileRect.Y + (box - gl) / 2f, gl, gl), Brand.TextMuted);
        }

        int right = Width - S(PadH);
        if (Clickable)
        {
            if (_model.Capsule)
            {
                // The plan capsule: 24 px tall with 12 px pads around the label, coloured by the shared capsule rule.
                int capsuleW = S(12) * 2 + TextRenderer.MeasureText(g, _model.Action, Brand.FontPill, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                int capsuleH = S(PadH);
                // Right-aligned to the pad and centred vertically, independent of the text stack.
                Rectangle capsule = new(right - capsuleW, (Height - capsuleH) / 2, capsuleW, capsuleH);
                FlatButton.CapsuleColors(ActionTone, _hover, false, out Color cFill, out Color cText);
                Brand.DrawPill(g, capsule, _model.Action, Brand.FontPill, cFill, cText, false);
                right = capsule.Left - S(12);
            }
            else
            {
                int chev = S(16);
                LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, new RectangleF(right - chev, (Height - chev) / 2f, chev, chev), Brand.TextMuted);
                right -= chev + S(4);
                int w = TextRenderer.MeasureText(g, _model.Action, Brand.FontBody, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                TextRenderer.DrawText(g, _model.Action, Brand.FontBody, new Rectangle(right - w, 0, w + 2, Height), Brand.TextMuted, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                right -= w + S(12);
            }
        }

        // At least 1 so wrapping measurements never get a zero or negative width.
        int textW = Math.Max(1, right - textLeft);
        // Title with its optional muted note on the same line, then the optional bar, then the supporting line; the stack
        // centres in the row height.
        int titleH = Brand.FontBodyLarge.Height;
        int barBlock = _model.Bar != null ? S(19) : 0; // 8 px above and below the 3 px track
        int subH = _model.HasSub ? TextHeight(g, _model.Sub, textW) : 0;
        // With a bar, the supporting line follows the bar's lower gap directly; SubGap applies
        // only without one.
        int total = titleH + barBlock + (_model.HasSub ? (_model.Bar != null ? 0 : S(SubGap)) + subH : 0);
        // The stack centres in the row; if it is taller than the row, y goes negative and both
        // ends clip.
        int y = (Height - total) / 2;
        // The title ellipsizes; the note sits beside it on one line, drawn only while it starts inside the text span.
        TextRenderer.DrawText(g, _model.Title, Brand.FontBodyLarge, new Rectangle(textLeft, y, textW, titleH), Brand.Text, fill,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (_model.TitleNote.Length > 0)
        {
            int titleW = TextRenderer.MeasureText(g, _model.Title, Brand.FontBodyLarge, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The note starts after the title's full unclipped width. An ellipsized title pushes
            // it past the span, and the check below then drops it.
            int noteX = textLeft + titleW + S(NoteGap);
            int noteH = Brand.FontBodySmall.Height;
            // Baseline-aligned with the title, so the smaller line box does not drop below the title's baseline.
            int noteY = y + (int)Math.Round(titleH * .811) - (int)Math.Round(noteH * .811);
            if (noteX < textLeft + textW)
                TextRenderer.DrawText(g, _model.TitleNote, Brand.FontBodySmall, new Rectangle(noteX, noteY, textLeft + textW - noteX, noteH), Brand.TextMuted, fill,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
        y += titleH;
        if (_model.Bar != null)
        {
            y += S(8);
            int barW = Math.Min(textW, S(BarMeasure)), thickness = Math.Max(2, S(3));
            // The thin bar: a danger track when used up, a warn or accent fill for the rest.
            bool over = _model.Bar.Value <= 0;
            Brand.FillRounded(g, new RectangleF(textLeft, y, barW, thickness), thickness / 2f, over ? Brand.DangerTrack : Brand.Track);
            // Clamped to 0..1, so 1.4 draws a full bar and −0.2 an empty danger track.
            float frac = (float)Math.Max(0d, Math.Min(1d, _model.Bar.Value));
            if (frac > 0)
            {
                // Only Warn changes the fill; any other tone, Danger included, uses the accent.
                Color fillColour = _model.Tone == PillTone.Warn ? Brand.Warn : Brand.Accent;
                // At least one thickness wide, so a tiny fraction still shows a round dot. For
                // example, 0.005 of 252 px is widened from 1.26 px to 3 px.
                Brand.FillRounded(g, new RectangleF(textLeft, y, Math.Max(thickness, barW * frac), thickness), thickness / 2f, fillColour);
            }
            y += thickness + S(8);
        }
        else if (_model.HasSub) y += S(SubGap);
        if (_model.HasSub)
            PaintSub(g, new Rectangle(textLeft, y, textW, subH), fill);
    }

    /// <summary>Wrapped body height for the width.</summary>
    private int TextHeight(Graphics g, string text, int width) =>
        TextRenderer.MeasureText(g, text, Brand.FontBody, new Size(width, int.MaxValue), SubWrap).Height;

    /// <summary>Draws the sub line: without a bold part, or when it does not fit on one line, it wraps in the body font;
    /// otherwise prefix, bold part and suffix flow on one line, the suffix ellipsized at the edge.</summary>
    private void PaintSub(Graphics g, Rectangle r, Color fill)
    {
        // Tone colours the prefix and the wrapped fallback; the suffix is always muted, and the
        // bold part takes full text colour only for Ok.
        Color colour = ToneColor(_model.Tone);
        // The three-part line is used only when the whole sub line fits on one line.
        bool oneLine = TextRenderer.MeasureText(g, _model.Sub, Brand.FontBody, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width <= r.Width;
        if (_model.SubBold.Length == 0 || !oneLine)
        {
            // Same flags as SubWrap, so the drawn height matches TextHeight.
            TextRenderer.DrawText(g, _model.Sub, Brand.FontBody, r, colour, fill, TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
            return;
        }
        int x = r.X, lineH = Brand.FontBody.Height;
        Size noClip = new(int.MaxValue, int.MaxValue);
        int preW = TextRenderer.MeasureText(g, _model.SubPrefix, Brand.FontBody, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        TextRenderer.DrawText(g, _model.SubPrefix, Brand.FontBody, new Rectangle(x, r.Y, preW + 2, lineH), colour, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        x += preW;
        int boldW = TextRenderer.MeasureText(g, _model.SubBold, SubBold, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        Color boldColour = _model.Tone == PillTone.Neutral ? Brand.Text : colour;
        TextRenderer.DrawText(g, _model.SubBold, SubBold, new Rectangle(x, r.Y, boldW + 2, lineH), boldColour, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        x += boldW;
        // The suffix gets whatever width remains, clamped to 0 when the prefix and bold part
        // already reach the edge.
        TextRenderer.DrawText(g, _model.SubSuffix, Brand.FontBody, new Rectangle(x, r.Y, Math.Max(0, r.Right - x), lineH), Brand.TextMuted, fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
