/*
 * Three owner-drawn controls for a payment page share the same setup: user painting into a double
 * buffer, no selection, the brand background, and text measured and drawn with TextRenderer.
 * KassaHeading takes all its content through Set. Its Measure predicts the height that OnPaint
 * will use at a given width by walking the same three title layouts, the muted lines and the recap
 * pill. GlyphLink and HintLink each compute one hit rectangle from measured text widths. That
 * rectangle drives painting position, the hand cursor, the hover colour and click filtering, so
 * only the visible text reacts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
/// <summary>
/// Оглавление денежной страницы: заголовок, за длинным тире — причина (тревожным цветом, если это предупреждение),
/// под ним приглушённые строки пояснения и, если есть, сводка в пилюле со значком.
/// Если заголовок с причиной не помещается в строку, причина переносится на свою строку и срезается многоточием
/// </summary>
internal sealed class KassaHeading : Control
{
    /// <summary>Больше воздуха под заголовком, чем между соседними строками.</summary>
    internal const int FirstLineGap = 8, LineGap = 4, RecapGap = 12, RecapHeight = 24, RecapGlyph = 14;

    private string _title = string.Empty;
    private string[] _lines = Array.Empty<string>();
    /// <summary>
    /// _tail and _recap hold null rather than an empty string when absent, which Set guarantees, so
    /// painting can test the recap with a plain null check.
    /// </summary>
    private string _tail, _recap;
    private bool _tailWarn;

    public KassaHeading()
    {
        // Full owner painting into a double buffer, repainted on every resize because all centred
        // text depends on Width.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // The control is not selectable, so clicking it does not move focus to it.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg;
        Size = new Size(400, 28);
    }

    public string Title => _title;
    public string Tail => _tail;
    public bool TailWarn => _tailWarn;
    /// <summary>
    /// Returns a copy, so callers cannot alter the array that OnPaint walks through this getter.
    /// </summary>
    public string[] Lines => (string[])_lines.Clone();
    public string Recap => _recap;
    /// <summary>
    /// The title alone when there is no tail, otherwise title and tail joined by a spaced long
    /// dash; it is the accessible name and also the string tested for fitting on one line.
    /// </summary>
    public string FullTitle => string.IsNullOrEmpty(_tail) ? _title : _title + " — " + _tail;

    /// <summary>
    /// Replaces all content at once: an empty tail or recap becomes null and counts as absent, a
    /// null title or lines become empty, and the control repaints; the lines array is stored as
    /// passed, not copied.
    /// </summary>
    public void Set(string title, string tail, bool tailWarn, string[] lines, string recap)
    {
        _title = title ?? string.Empty;
        _tail = string.IsNullOrEmpty(tail) ? null : tail;
        _tailWarn = tailWarn;
        _lines = lines ?? Array.Empty<string>();
        _recap = string.IsNullOrEmpty(recap) ? null : recap;
        AccessibleName = FullTitle;
        Invalidate();
    }

    /// <summary>
    /// Width of text laid out on one line with no padding; null measures as empty.
    /// </summary>
    private static int TextWidth(string text, Font font) => TextRenderer.MeasureText(
        text ?? string.Empty, font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;

    /// <summary>
    /// True when title, dash and tail fit on one line in the given pixel width; this test picks the
    /// title layout in both Measure and OnPaint.
    /// </summary>
    private bool TitleFits(int physical) => TextWidth(FullTitle, Brand.FontHeadlineSmall) <= physical;

    /// <summary>
    /// Height of text wrapped at the given width; the width is raised to at least 1 so a zero or
    /// negative width still measures.
    /// </summary>
    private static int LineHeight(Control owner, string text, Font font, int physical) => TextRenderer.MeasureText(
        text ?? string.Empty, font, new Size(Math.Max(1, physical), int.MaxValue),
        TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height;

    /// <summary>
    /// Sums the same blocks in the same order as OnPaint: title layout, each muted line with its
    /// gap, then the recap gap and pill. Example at factor 1 with a fitting title, two lines and a
    /// recap: title height + 8 + line one + 4 + line two + 12 + 24.
    /// </summary>
    public int Measure(Control owner, int width)
    {
        var factor = Dpi.Factor(owner ?? this);
        // A width from an owner whose handle exists is taken as already physical; otherwise it is
        // scaled by the DPI factor, and the total is converted back through Dpi.ToLayout at the
        // end.
        var physical = owner != null && owner.IsHandleCreated ? width : Dpi.Scale(width, factor);
        var total = 0;
        var titleHeight = Brand.FontHeadlineSmall.Height;

        // With no tail FullTitle equals the title. In the wrapped case the title wraps alone and
        // the tail adds exactly one headline line, matching the single ellipsized tail line in
        // OnPaint.
        if (string.IsNullOrEmpty(_tail) || TitleFits(physical)) total += LineHeight(owner, FullTitle, Brand.FontHeadlineSmall, physical);
        else total += LineHeight(owner, _title, Brand.FontHeadlineSmall, physical) + titleHeight;

        for (var i = 0; i < _lines.Length; i++)
        {
            // The first muted line sits further from the title (8) than the lines sit from each
            // other (4), both scaled by the factor.
            total += Dpi.Scale(i == 0 ? FirstLineGap : LineGap, factor)
                  + LineHeight(owner, _lines[i], Brand.FontBody, physical);
        }

        // Matches PaintRecap, which draws the pill RecapGap below the last line and RecapHeight
        // tall.
        if (_recap != null) total += Dpi.Scale(RecapGap + RecapHeight, factor);
        return Dpi.ToLayout(owner, total);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        var y = 0;
        // Flags for the wrapping blocks: centred, ampersands shown literally, words broken at
        // Width.
        var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl
            | TextFormatFlags.WordBreak;
        var titleFont = Brand.FontHeadlineSmall;
        var titleH = titleFont.Height;

        // Three title layouts follow, chosen by the same conditions as in Measure: no tail, title
        // and tail on one line, or the tail moved to its own line.
        if (string.IsNullOrEmpty(_tail))
        {
            var h = LineHeight(this, _title, titleFont, Width);
            TextRenderer.DrawText(g, _title, titleFont, new Rectangle(0, y, Width, h), Brand.Text, BackColor, flags);
            y += h;
        }
        else if (TitleFits(Width))
        {
            // The one-line case draws two runs so the tail can take its own colour. The first
            // run's width is the full string minus the tail, which is the title, dash and space.
            // Example: full 300, tail 90, Width 400 gives titlePart 210 and left 50, so the tail
            // starts at x 260.
            var titleW = TextWidth(FullTitle, titleFont);
            var tailW = TextWidth(_tail, titleFont);
            var titlePart = Math.Max(0, titleW - tailW);
            var left = Math.Max(0, (Width - titleW) / 2);
            // Each run's box gets 2 pixels of slack beyond its measured width.
            TextRenderer.DrawText(g, _title + " —", titleFont, new Rectangle(left, y, titlePart + 2, titleH),
                Brand.Text, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, _tail, titleFont, new Rectangle(left + titlePart, y, tailW + 2, titleH),
                _tailWarn ? Brand.Danger : Brand.Text, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPadding);
            y += titleH;
        }
        else
        {
            // The title wraps across the full width, and the tail goes on one centred line below
            // it, cut with an ellipsis when wider than the control.
            var h = LineHeight(this, _title, titleFont, Width);
            TextRenderer.DrawText(g, _title, titleFont, new Rectangle(0, y, Width, h), Brand.Text, BackColor, flags);
            y += h;
            TextRenderer.DrawText(g, _tail, titleFont, new Rectangle(0, y, Width, titleH), _tailWarn ? Brand.Danger : Brand.Text,
                BackColor, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix
                | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            y += titleH;
        }

        for (var i = 0; i < _lines.Length; i++)
        {
            y += Dpi.Scale(this, i == 0 ? FirstLineGap : LineGap);
            // Muted lines wrap at Width and advance y by their measured height, so a long line
            // pushes everything below it down.
            var h = LineHeight(this, _lines[i], Brand.FontBody, Width);
            TextRenderer.DrawText(g, _lines[i], Brand.FontBody, new Rectangle(0, y, Width, h), Brand.TextMuted,
                BackColor, flags);
            y += h;
        }

        if (_recap != null)
        {
            // PaintRecap receives only the pill's top and centres the pill horizontally itself.
            y += Dpi.Scale(this, RecapGap);
            PaintRecap(g, y);
        }
    }

    /// <summary>
    /// Сводка в пилюле по центру: значок и текст, например «с 150 до 350 ₽»
    /// </summary>
    private void PaintRecap(Graphics g, int top)
    {
        var height = Dpi.Scale(this, RecapHeight);
        var glyph = Dpi.Scale(this, RecapGlyph);
        var gap = Dpi.Scale(this, RecapGap);
        var inner = Dpi.Scale(this, 8);
        var textWidth = TextWidth(_recap, Brand.FontBodySmall);
        // Pill width is side padding, glyph, inner gap, text and side padding again, with RecapGap
        // reused as the side padding. Example at factor 1: 12 + 14 + 8 + text 80 + 12 = 126, so on
        // a 400-wide control the pill starts at x 137.
        var full = gap + glyph + inner + textWidth + gap;
        var pillLeft = Math.Max(0, (Width - full) / 2);

        // A corner radius of half the height makes the ends fully round; the glyph below is
        // centred vertically inside the pill.
        Brand.FillRounded(g, new RectangleF(pillLeft, top, full, height), height / 2f, Brand.Inset);
        LineIcons.Draw(g, LineIcons.Glyph.ArrowDownUp, new RectangleF(pillLeft + gap, top + (height - glyph) / 2f,
            glyph, glyph), Brand.TextMuted);
        // The text background is the pill colour rather than the control's, matching the inset
        // fill it sits on.
        TextRenderer.DrawText(g, _recap, Brand.FontBodySmall, new Rectangle(pillLeft + gap + glyph + inner, top,
            textWidth + 2, height), Brand.Text, Brand.Inset, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Подпись со значком — ссылка по месту, без короба. Значок и текст стоят по центру или по левому краю,
/// кликается только сама подпись со значком
/// </summary>
internal sealed class GlyphLink : Control
{
    /// <summary>
    /// Design-pixel sizes, scaled through Dpi.Scale wherever they are used.
    /// </summary>
    internal const int GlyphSize = 16, GlyphGap = 8;
    /// <summary>
    /// Null means text only; the hit area and the text then start at the same x.
    /// </summary>
    private LineIcons.Glyph? _glyph;
    private bool _hover;
    private bool _alignLeft;

    public GlyphLink()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg;
        Font = Brand.FontBodySemibold;
        Size = new Size(240, 36);
    }

    public LineIcons.Glyph? Glyph
    {
        get => _glyph;
        set { _glyph = value; Invalidate(); }
    }

    /// <summary>
    /// По левому краю вместо центра
    /// </summary>
    public bool AlignLeft
    {
        get => _alignLeft;
        set { _alignLeft = value; Invalidate(); }
    }

    /// <summary>
    /// Width of the whole clickable group: one-line text width plus, when a glyph is set, the
    /// scaled glyph and gap. Example at factor 1: text 100 with a glyph gives 124.
    /// </summary>
    internal int ContentWidth() => TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue),
        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
        + (_glyph.HasValue ? Dpi.Scale(this, GlyphSize + GlyphGap) : 0);

    private Rectangle Hit()
    {
        var width = ContentWidth();
        // Covers the full height and starts at 0 when left-aligned, otherwise centred: Width 240
        // and content 124 start at 58. Content wider than the control is clamped to start at 0.
        return new Rectangle(_alignLeft ? 0 : Math.Max(0, (Width - width) / 2), 0, width, Height);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        AccessibleName = Text;
        Invalidate();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Hover changes only when the pointer crosses the hit rectangle's edge, so moves inside it
        // do not repaint.
        var over = Hit().Contains(e.Location);
        Cursor = over ? Cursors.Hand : Cursors.Default;
        if (over != _hover) { _hover = over; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover) { _hover = false; Invalidate(); }
    }

    /// <summary>Только по тексту и значку, не по всей ширине</summary>
    protected override void OnClick(EventArgs e)
    {
        // Mouse clicks outside the group are dropped; clicks raised with plain EventArgs pass
        // through unfiltered.
        if (e is MouseEventArgs m && !Hit().Contains(m.Location)) return;
        base.OnClick(e);
    }

    /// <summary>
    /// Raises Click directly, without the hit filter.
    /// </summary>
    internal void PerformClickForTest() => base.OnClick(EventArgs.Empty);

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        // Disabled takes precedence over hover; hover darkens the accent by 0.15.
        var color = !Enabled ? Brand.TextFaint : _hover ? Brand.Darken(Brand.Accent, 0.15) : Brand.Accent;
        var hit = Hit();
        var x = hit.X;
        if (_glyph.HasValue)
        {
            var size = Dpi.Scale(this, GlyphSize);
            LineIcons.Draw(g, _glyph.Value, new RectangleF(x, (Height - size) / 2f, size, size), color);
            x += size + Dpi.Scale(this, GlyphGap);
        }
        // Text fills from x to the right edge and is ellipsized when it does not fit there.
        TextRenderer.DrawText(g, Text ?? string.Empty, Font, new Rectangle(x, 0, Width - x, Height), color, BackColor,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>
/// Фраза из двух кусков ради ссылки — приглушённое начало и ссылка за ним, по центру.
/// Кликается только ссылка, левой кнопкой мыши
/// </summary>
internal sealed class HintLink : Control
{
    /// <summary>
    /// Neither part is ever null: Set replaces null with empty strings.
    /// </summary>
    private string _lead = string.Empty, _link = string.Empty;
    private Color _linkColor = Brand.Accent;
    private Font _linkFont = Brand.FontBodySemibold;
    private bool _hover;

    /// <summary>
    /// Raised for a left click inside the link rectangle, never for clicks on the lead text.
    /// </summary>
    public event EventHandler LinkClicked;

    public HintLink()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg;
        Size = new Size(300, 20);
    }

    public void Set(string lead, string link)
    {
        _lead = lead ?? string.Empty;
        _link = link ?? string.Empty;
        // The accessible name is the whole phrase, with a separating space only when a lead
        // exists.
        AccessibleName = (_lead.Length > 0 ? _lead + " " : string.Empty) + _link;
        Invalidate();
    }

    public string Lead => _lead;
    public string Link => _link;

    /// <summary>
    /// Цвет и начертание ссылки — отдельной настройкой, потому что ссылка бывает не только акцентной и полужирной.
    /// </summary>
    public Color LinkColor
    {
        get => _linkColor;
        set { _linkColor = value; Invalidate(); }
    }

    public Font LinkFont
    {
        get => _linkFont;
        // Null falls back to the default semibold font, so measuring always has a font.
        set { _linkFont = value ?? Brand.FontBodySemibold; Invalidate(); }
    }

    /// <summary>
    /// Lead and link are centred as one phrase and the link part is returned at full height.
    /// Example: Width 300, lead 120, link 60 give a start of 60 and the link at x 180.
    /// </summary>
    internal Rectangle LinkBounds()
    {
        var leadWidth = LeadWidth();
        var linkWidth = TextRenderer.MeasureText(_link, _linkFont, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        return new Rectangle(Math.Max(0, (Width - leadWidth - linkWidth) / 2) + leadWidth, 0, linkWidth, Height);
    }

    internal int LeadWidth()
    {
        if (_lead.Length == 0) return 0;
        var size = new Size(int.MaxValue, int.MaxValue);
        // With an empty link the letter x is measured after the space instead, so the phrase still
        // has a word following the space.
        var sample = _link.Length > 0 ? _link : "x";
        // ширина начала вместе с пробелом — разность замеров целой фразы и одного слова за ней
        return Math.Max(0, TextRenderer.MeasureText(_lead + " " + sample, Brand.FontBody, size,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
            - TextRenderer.MeasureText(sample, Brand.FontBody, size,
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);
    }

    /// <summary>
    /// Raises LinkClicked directly; the mouse path reaches it too after its button and bounds
    /// checks.
    /// </summary>
    internal void PerformLinkClickForTest() => LinkClicked?.Invoke(this, EventArgs.Empty);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var over = LinkBounds().Contains(e.Location);
        Cursor = over ? Cursors.Hand : Cursors.Default;
        if (over != _hover) { _hover = over; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (_hover) { _hover = false; Invalidate(); }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only the left button counts, and only inside LinkBounds.
        if (e.Button != MouseButtons.Left) return;
        if (LinkBounds().Contains(e.Location)) PerformLinkClickForTest();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var link = LinkBounds();
        if (_lead.Length > 0)
        {
            var leadWidth = LeadWidth();
            // The lead's box ends exactly where the link begins, so the muted text sits right
            // before the link, with 2 pixels of slack.
            TextRenderer.DrawText(g, _lead, Brand.FontBody, new Rectangle(link.Left - leadWidth, 0, leadWidth + 2, Height),
                Brand.TextMuted, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
        // Hover darkens whatever link colour is currently set.
        var color = _hover ? Brand.Darken(_linkColor, 0.12) : _linkColor;
        TextRenderer.DrawText(g, _link, _linkFont, new Rectangle(link.Left, 0, link.Width + 2, Height),
            color, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding);
    }
}
}
