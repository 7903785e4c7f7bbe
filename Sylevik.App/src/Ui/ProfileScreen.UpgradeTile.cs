using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui;

/// <summary>The content of the tariff upgrade row: a higher plan's title, its price and price tail, what it carries and
/// a note on how it fits the membership.</summary>
internal sealed class UpgradeTileModel
{
    /// <summary>
    /// Every field is read through .Length, so none may be null; empty omits that part.
    /// </summary>
    public string Title = string.Empty, Price = string.Empty, PriceTail = string.Empty, Facts = string.Empty, Fits = string.Empty;
}

/// <summary>The featured tariff upgrade row (<see cref="UpgradeTileModel"/>): a rounded tile with a users glyph, the plan
/// name and its rate (beside the name, or below it when the span is too narrow), what it buys beneath, and the fits note
/// under a check. Hover lifts the fill.</summary>
internal sealed class UpgradeTile : Control
{
    internal const int PadH = 24, PadV = 12;
    /// <summary>The side users glyph's 18&#8239;px square and the text indent after it.</summary>
    internal const int Glyph = 18, TextLeft = 72;
    internal const int Chevron = 16;
    // The facts wrap at word breaks; KeepComparisons makes the separators the only breaks.
    private const TextFormatFlags FactsWrap = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

    private bool _hover;
    private UpgradeTileModel _model = new();
    public UpgradeTile()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Never a tab stop.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg; // the backdrop around the rounded tile
        // Always a hand, unlike PlanFactRow: this tile always raises Click.
        Cursor = Cursors.Hand; // the whole row is clickable
        Size = new Size(568, TextLeft);
    }

    /// <summary>The bound content model.</summary>
    public UpgradeTileModel Model => _model;

    public void Apply(UpgradeTileModel model)
    {
        _model = model ?? new UpgradeTileModel();
        // The visual title is the accessible name, so a screen reader stays aligned with what paints.
        AccessibleName = _model.Title;
        Invalidate();
    }

    /// <summary>Raises the same <c>Click</c> a real press would.</summary>
    internal void PerformClickForTest() => OnClick(EventArgs.Empty);

    /// <summary>Keeps each bullet of a " · "-separated list on one line by joining its words with no-break spaces, so the
    /// text wraps only at the separators.</summary>
    internal static string KeepComparisons(string facts)
    {
        if (string.IsNullOrEmpty(facts) || facts.IndexOf(" · ", StringComparison.Ordinal) < 0) return facts ?? string.Empty;
        // StringSplitOptions.None keeps empty bullets, so the Join restores every separator
        // exactly.
        string[] bullets = facts.Split(new[] { " · " }, StringSplitOptions.None);
        for (int i = 0; i < bullets.Length; i++) bullets[i] = bullets[i].Replace(' ', '\u00A0');
        return string.Join(" · ", bullets);
    }

    /// <summary>Total height for the width — padding, the name line, the rate line when it drops below the name, the facts
    /// and the fits row.</summary>
    public int Measure(Control owner, int width)
    {
        Func<int, int> Px = v => owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, v) : v;
        // 48 = 24 right pad + 16 chevron + 8 gap, the same span the paint takes from Width −
        // S(48).
        int textW = Math.Max(1, width - Px(TextLeft + 48)); // mirrors the paint's text span
        int h = Px(PadV) + Dpi.ToLayout(owner, Brand.FontBodyLarge.Height);
        if (PriceBelow(owner, textW)) h += Dpi.ToLayout(owner, Brand.FontBodySemibold.Height); // the overflow path's rate line
        if (_model.Facts.Length > 0)
            h += Px(2) + ContentView.MeasureTextFor(owner, KeepComparisons(_model.Facts), Brand.FontBodySmall, textW);
        if (_model.Fits.Length > 0) h += Px(4) + Dpi.ToLayout(owner, Brand.FontBodySmall.Height);
        return h + Px(PadV);
    }

    /// <summary>True when the name and the rate line cannot share the text span (<see cref="Measure"/> and <see cref="OnPaint"/>
    /// agree through this), so a narrow measure drops the rate under the name instead of walking it over the chevron.</summary>
    private bool PriceBelow(Control owner, int textW)
    {
        if (_model.Price.Length == 0) return false;
        Size noClip = new(int.MaxValue, int.MaxValue);
        // A 568 px tile leaves 448 px of text span at 100 %. A combined width of 440 plus the 16
        // px reserve exceeds it, so the rate drops below.
        int combined = TextRenderer.MeasureText(_model.Title, Brand.FontBodyLarge, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
            + TextRenderer.MeasureText(_model.Price, Brand.FontBodySemibold, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
            + TextRenderer.MeasureText(_model.PriceTail, Brand.FontBodySmall, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        int side = owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, Chevron) : Chevron;
        return Dpi.ToLayout(owner, combined) + side > textW;
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

    private int S(int v) => Dpi.Scale(this, v);

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        // The rest fill is the surface; hover mixes in the inset tone.
        Color fill = _hover ? Brand.Mix(Brand.Surface, Brand.Inset, .7) : Brand.Surface;
        Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), S(14), fill);
        int glyph = S(Glyph); // the 18 px users icon
        // Centred in a 32 px column that starts at the pad, and centred vertically.
        LineIcons.Draw(g, LineIcons.Glyph.Users, new RectangleF(S(PadH) + (S(32) - glyph) / 2f, (Height - glyph) / 2f, glyph, glyph), Brand.TextMuted);
        int chev = S(Chevron);
        LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, new RectangleF(Width - S(PadH) - chev, (Height - chev) / 2f, chev, chev), Brand.TextMuted);
        int textLeft = S(TextLeft), textRight = Width - S(48), textW = Math.Max(1, textRight - textLeft);
        Size noClip = new(int.MaxValue, int.MaxValue);
        int titleH = Brand.FontBodyLarge.Height;
        bool priceBelow = PriceBelow(this, textW); // same width rule as Measure — a narrow measure wraps the rate under the name
        string factsText = KeepComparisons(_model.Facts);
        // Same text and flags as the DrawText call below, so the measured height fits the drawn
        // facts.
        int factsH = _model.Facts.Length > 0 ? TextRenderer.MeasureText(g, factsText, Brand.FontBodySmall, new Size(textW, int.MaxValue), FactsWrap).Height : 0;
        // Mirrors the stack Measure adds up, so the centring offset is zero when the height came
        // from Measure.
        int linesH = titleH + (priceBelow ? Brand.FontBodySemibold.Height : 0)
            + (factsH > 0 ? S(2) + factsH : 0)
            + (_model.Fits.Length > 0 ? S(4) + Brand.FontBodySmall.Height : 0);
        int y = (Height - linesH) / 2;
        // The plan name at full strength, the what-it-buys line beneath in the smaller type.
        TextRenderer.DrawText(g, _model.Title, Brand.FontBodyLarge, new Rectangle(textLeft, y, textW, titleH), Brand.Text, fill,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        // The rate in semibold, its tail in the small muted type.
        if (_model.Price.Length > 0)
        {
            int priceW = TextRenderer.MeasureText(g, _model.Price, Brand.FontBodySemibold, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            int tailW = TextRenderer.MeasureText(g, _model.PriceTail, Brand.FontBodySmall, noClip, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Overflow path: the rate line sits under the name; otherwise it is right-aligned and centred on the title line.
            int priceY = priceBelow ? y + titleH : y + (titleH - Brand.FontBodySemibold.Height) / 2;
            // Inline, the rate is right-aligned over the title's rectangle. PriceBelow keeps at
            // least the chevron's width free, so it never covers the name.
            int priceX = priceBelow ? textLeft : textRight - priceW - tailW;
            TextRenderer.DrawText(g, _model.Price, Brand.FontBodySemibold, new Rectangle(priceX, priceY, priceW + 2, Brand.FontBodySemibold.Height),
                Brand.Text, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // The tail shares the rate's baseline.
            int tailY = priceY + (int)Math.Round(Brand.FontBodySemibold.Height * .811) - (int)Math.Round(Brand.FontBodySmall.Height * .811);
            TextRenderer.DrawText(g, _model.PriceTail, Brand.FontBodySmall, new Rectangle(priceX + priceW, tailY, tailW + 2, Brand.FontBodySmall.Height),
                Brand.TextMuted, fill, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            // Advances only on the overflow path; the title line itself is added next.
            if (priceBelow) y += Brand.FontBodySemibold.Height;
        }
        y += titleH;
        if (factsH > 0)
        {
            y += S(2);
            TextRenderer.DrawText(g, factsText, Brand.FontBodySmall, new Rectangle(textLeft, y, textW, factsH),
                Brand.TextMuted, fill, FactsWrap);
            y += factsH;
        }
        if (_model.Fits.Length > 0)
        {
            y += S(4);
            int ckS = S(14), rowH = Brand.FontBodySmall.Height;
            LineIcons.Draw(g, LineIcons.Glyph.Check, new RectangleF(textLeft, y + (rowH - ckS) / 2f, ckS, ckS), Brand.Success);
            TextRenderer.DrawText(g, _model.Fits, Brand.FontBodySmall, new Rectangle(textLeft + ckS + S(4), y, textW - ckS, rowH),
                Brand.Success, fill, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }
}
