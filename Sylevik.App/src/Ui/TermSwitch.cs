/*
 * A segmented control for picking a subscription term from options supplied through SetOptions.
 * Segment rectangles are recomputed from the current size and option count whenever needed, and
 * the same rectangles serve painting, hover and clicking. A left click on an enabled, unselected
 * segment while unlocked raises MonthsPicked with that option's month count. Pick only raises the
 * event and leaves each option's Selected flag unchanged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{

/// <summary>
/// Один вариант срока: число месяцев, надпись, скидка в процентах и состояние сегмента
/// </summary>
internal sealed class TermOption
{
    /// <summary>
    /// Month count sent with MonthsPicked.
    /// </summary>
    public int Months;
    public string Label;
    /// <summary>
    /// Zero or less shows no saving pill.
    /// </summary>
    public int SavingPercent;
    /// <summary>
    /// A selected segment gets the gradient fill and cannot be clicked.
    /// </summary>
    public bool Selected;
    /// <summary>
    /// A disabled segment is drawn faint and ignores clicks.
    /// </summary>
    public bool Enabled;
}

/// <summary>
/// Переключатель срока подписки. Сегменты делит <see cref="SegmentsFor"/> — свои прямоугольники он не держит,
/// так что рисовка и хит-тест считают одно и то же
/// </summary>
internal sealed class TermSwitch : Control
{
    /// <summary>Высота по макету; от неё масштабируются поля, радиусы и пилюля скидки</summary>
    public const int DesignHeight = 44;

    /// <summary>
    /// Ширина одного сегмента по макету, а не всего переключателя
    /// </summary>
    public const int SegmentWidth = 168;

    /// <summary>
    /// Design-pixel sizes at DesignHeight, scaled to the real height by Scale; GroupRoom is the
    /// margin that label and pill together must leave inside a segment.
    /// </summary>
    internal const int Inset = 4, TrackRadius = 12, SegmentRadius = 10, PillHeight = 18, PillPad = 6, PillGap = 6,
        GroupRoom = 16;

    private readonly List<TermOption> _options = new List<TermOption>();
    private bool _locked;
    /// <summary>
    /// Index of the hovered segment or -1; OnMouseMove sets it only to a clickable index.
    /// </summary>
    private int _hover = -1;

    public event EventHandler<int> MonthsPicked;

    public TermSwitch()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg;
        // Three segments by default: 3 × 168 + 2 × 4 = 512 wide.
        Size = new Size(DesignWidthFor(3), DesignHeight);
    }

    /// <summary>По одному сегменту на вариант плюс поля</summary>
    public static int DesignWidthFor(int count) => Math.Max(0, count) * SegmentWidth + Inset * 2;

    /// <summary>
    /// A read-only view of the list; the option objects in it are the same instances the caller
    /// passed.
    /// </summary>
    internal IList<TermOption> Options => _options.AsReadOnly();

    /// <summary>
    /// Замороженные сегменты не кликаются; подсветка при смене замка сбрасывается
    /// </summary>
    public bool Locked
    {
        get => _locked;
        set
        {
            // Setting the same value does nothing; a real change clears hover so a frozen segment
            // does not stay highlighted.
            if (_locked == value) return;
            _locked = value;
            _hover = -1;
            Invalidate();
        }
    }

    public void SetOptions(IList<TermOption> options)
    {
        // Items are copied into the control's own list, so later changes to the passed list do not
        // affect it; null gives an empty switch. The accessible name becomes the first selected
        // label, or empty if none.
        _options.Clear();
        if (options != null) _options.AddRange(options);
        _hover = -1;
        AccessibleName = SelectedLabel();
        Invalidate();
    }

    private string SelectedLabel()
    {
        foreach (var option in _options) if (option.Selected) return option.Label;
        return string.Empty;
    }

    internal static int Scale(int value, int height)
    {
        // Rounds to nearest: value × height / 44 with half of 44 added first. Example: Inset 4 at
        // height 33 gives (132 + 22) / 44 = 3. A non-positive height leaves the value unscaled.
        if (height <= 0 || height == DesignHeight) return value;
        return (value * height + DesignHeight / 2) / DesignHeight;
    }

    /// <summary>
    /// Сегменты делят внутреннюю ширину поровну, без поштучного отрезания каждому по SegmentWidth
    /// </summary>
    internal static Rectangle[] SegmentsFor(int width, int height, int count)
    {
        // Zero or negative counts yield an empty array.
        var rects = new Rectangle[Math.Max(0, count)];
        if (count <= 0) return rects;
        var inset = Scale(Inset, height);
        var inner = Math.Max(0, width - inset * 2);
        var innerHeight = Math.Max(0, height - inset * 2);
        for (var i = 0; i < count; i++)
        {
            // Boundaries come from integer division of the inner width, so the remainder spreads
            // over the segments and they tile with no gaps. Example: inner 100 and 3 options give
            // 0–33, 33–66 and 66–100, widths 33, 33 and 34.
            var left = inner * i / count;
            var right = inner * (i + 1) / count;
            rects[i] = new Rectangle(inset + left, inset, right - left, innerHeight);
        }
        return rects;
    }

    internal static string SavingText(int percent)
        => "−" + percent.ToString(CultureInfo.InvariantCulture) + "%";

    private int HitTest(Point point)
    {
        // Points on the inset border around the segments return -1.
        var rects = SegmentsFor(Width, Height, _options.Count);
        for (var i = 0; i < rects.Length; i++)
        {
            if (rects[i].Contains(point)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Out-of-range indices, including -1 from a miss, are rejected here, so callers need no
    /// separate check.
    /// </summary>
    private bool Clickable(int index)
        => !_locked && index >= 0 && index < _options.Count && _options[index].Enabled && !_options[index].Selected;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var index = HitTest(e.Location);
        if (!Clickable(index)) index = -1;

        var cursor = index >= 0 ? Cursors.Hand : Cursors.Default;
        // The cursor is assigned only when it changes.
        if (Cursor != cursor) Cursor = cursor;

        if (index != _hover)
        {
            _hover = index;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        Cursor = Cursors.Default;
        if (_hover >= 0)
        {
            _hover = -1;
            Invalidate();
        }
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left) return;
        // A miss or an unclickable segment is ignored inside Pick.
        Pick(HitTest(e.Location));
    }

    internal void PerformPickForTest(int index) => Pick(index);

    private void Pick(int index)
    {
        if (!Clickable(index)) return;
        // Only the month count leaves the control.
        MonthsPicked?.Invoke(this, _options[index].Months);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        // Too small for a track; only the cleared background remains.
        if (Width <= 2 || Height <= 2) return;

        // The half-pixel offset and one pixel less in each dimension keep the stroked border
        // inside the control.
        var track = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        var trackRadius = Scale(TrackRadius, Height);
        Brand.FillRounded(g, track, trackRadius, Brand.Surface);
        Brand.StrokeRounded(g, track, trackRadius, Brand.Border);

        var rects = SegmentsFor(Width, Height, _options.Count);
        var radius = Scale(SegmentRadius, Height);
        for (var i = 0; i < rects.Length; i++)
        {
            var option = _options[i];
            var rect = rects[i];
            var body = new RectangleF(rect.X, rect.Y, rect.Width, rect.Height);
            // The hover fill never lands on the selected segment, since the hover index only holds
            // clickable segments.
            if (option.Selected) Brand.FillRoundedGradient(g, body, radius, Brand.HeroGradientFrom, Brand.HeroGradientTo);
            else if (i == _hover) Brand.FillRounded(g, body, radius, Brand.Neutral);
            PaintLabel(g, option, rect);
        }
    }

    /// <summary>
    /// Надпись и скидка — одна композиция по центру сегмента; если пилюля скидки не помещается рядом с надписью,
    /// она не рисуется
    /// </summary>
    private void PaintLabel(Graphics g, TermOption option, Rectangle rect)
    {
        var font = option.Selected ? Brand.FontBodySemibold : Brand.FontBody;
        // White on the gradient, faint for disabled segments.
        var color = option.Selected ? Color.White : option.Enabled ? Brand.Text : Brand.TextFaint;
        var label = option.Label ?? string.Empty;
        var labelWidth = TextRenderer.MeasureText(g, label, font, new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;

        var groupWidth = Size.Empty;
        var saving = option.SavingPercent > 0 ? SavingText(option.SavingPercent) : null;
        var gap = Scale(PillGap, Height);
        if (saving != null)
        {
            groupWidth = Brand.PillSize(saving, Brand.FontSmallBold, Scale(PillHeight, Height),
                Scale(PillPad, Height), false);
            // The pill is dropped when label, gap and pill exceed the segment width minus
            // GroupRoom. Example at height 44: a 168 segment leaves 152; label 90 + 6 + pill 50 =
            // 146 fits, but a 100 label gives 156 and the label is centred alone.
            if (labelWidth + gap + groupWidth.Width > rect.Width - Scale(GroupRoom, Height)) groupWidth = Size.Empty;
        }

        var contentWidth = labelWidth + (groupWidth.Width > 0 ? gap + groupWidth.Width : 0);
        // Label and pill are centred together; an overwide label starts at the segment's left
        // edge.
        var left = rect.X + Math.Max(0, (rect.Width - contentWidth) / 2);
        // The label box is clipped at the segment's right edge and ellipsized there.
        TextRenderer.DrawText(g, label, font, new Rectangle(left, rect.Y, Math.Min(labelWidth + 2, rect.Right - left),
            rect.Height), color, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
            | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (groupWidth.Width > 0)
        {
            // The pill follows the label and gap, centred vertically in the segment.
            var pillRect = new Rectangle(left + labelWidth + gap, rect.Y + (rect.Height - groupWidth.Height) / 2,
                groupWidth.Width, groupWidth.Height);
            Brand.DrawPill(g, pillRect, saving, Brand.FontSmallBold, Brand.SuccessSoft, Brand.Success);
        }
    }
}
}
