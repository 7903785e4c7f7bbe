using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.Core;

namespace Sylevik.App.Ui;

/// <summary>The dossier's bottom half: what the plan includes — a rubric over the fact rows, in a rounded well
/// (14&#8239;px radius).</summary>
internal sealed class IncludesTile : Control
{
    /// <summary>The rubric band's top gap and height.</summary>
    internal const int RubricTop = 12, RubricHeight = 20;
    /// <summary>The minimum pad under the last row.</summary>
    internal const int BottomPad = 4;

    /// <summary>
    /// Index i pairs with shown[i] in Arrange, so order here must match the visibility array.
    /// </summary>
    internal List<PlanFactRow> Rows = new();

    public IncludesTile()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        // Containers are never tab stops.
        SetStyle(ControlStyles.Selectable, false);
        BackColor = Brand.Bg; // the backdrop around the rounded well
        Size = new Size(568, 200);
    }

    /// <summary>Stacks the visible rows under the rubric — the first carries no rule, the rest rule on top — and
    /// returns the tile's content height (rubric band + rows + pad). A hidden fact neither paints nor holds a slot.</summary>
    public int Arrange(Control owner, int width, bool[] shown)
    {
        Func<int, int> Px = v => owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, v) : v;
        // Rows start below the rubric band: 12 + 20 = 32 at 100 %.
        int y = Px(RubricTop + RubricHeight);
        bool first = true;
        for (int i = 0; i < Rows.Count; i++)
        {
            PlanFactRow row = Rows[i];
            // A null or short array hides every row without an entry.
            bool vis = shown != null && i < shown.Length && shown[i];
            row.Visible = vis;
            if (!vis) continue;
            // The rule follows visible order, so a hidden first fact does not leave a leading
            // rule.
            row.ShowDivider = !first;
            first = false;
            int h = row.Measure(owner, width);
            row.SetBounds(0, y, width, h);
            y += h;
        }
        // The pad is at least half the 14 px corner radius, so 7 beats BottomPad's 4 at 100 % and
        // the last row clears the rounded corner.
        return y + Math.Max(Px(BottomPad), Px(14) / 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        Brand.PrepareGraphics(g);
        g.Clear(BackColor);
        Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), Dpi.Scale(this, 14), Brand.Surface);
        // Indented 24 to line up with the rows' PadH.
        TextRenderer.DrawText(g, "Что входит в тариф", Brand.FontBodySemibold, new Rectangle(Dpi.Scale(this, 24), Dpi.Scale(this, RubricTop), Width, Dpi.Scale(this, RubricHeight)),
            Brand.TextMuted, Brand.Surface, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
