/*
 * Two custom-painted WinForms controls. The first is a checkbox-like option that flips its state
 * on click and draws a rounded square, tick and label, scaled from a 24-unit design height. The
 * second is a DialogShell dialog whose body lays out a lead line, a wrapping chain of crumbs taken
 * from Path, and a closing line. PathBody computes every crumb rectangle and its own height once,
 * in design units, in its constructor. The dialog sizes its body from that height before running
 * shell layout and DPI scaling. At paint time each rectangle is rescaled by Height /
 * _designHeight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // "Do not show again" option on the restart prompt. 16 px design
    // square, radius 4, tick is two line segments inside the square — no
    // glyph fonts, mirroring mockup `.cb-box`/`.cb-tick`.
    internal sealed class NeverAgainBox : Control
    {
        /// <summary>
        /// All painting scales by u = Height / DesignHeight. At 36 px high, u = 1.5, so the box is
        /// 24 and the box-to-text gap is 12.
        /// </summary>
        private const int DesignHeight = 24;
        private const int Box = 16;
        private const int Gap = 8;

        private bool _checked;
        /// <summary>
        /// Only the border colour of the unchecked box depends on this.
        /// </summary>
        private bool _hover;

        internal NeverAgainBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The option is not a Tab stop, so it never steals Tab from the
            // primary action of the prompt.
            SetStyle(ControlStyles.Selectable, false);
            Cursor = Cursors.Hand;
            BackColor = Brand.Bg;
            // "Больше не показывать" in --t-body-sm --text-muted.
            Text = "Больше не показывать";
            AccessibleRole = AccessibleRole.CheckButton;
            AccessibleName = Text;
            // The text is measured in device pixels and converted back to design units, so the
            // Size below is a design size. The 24 units of DesignHeight equal Box + Gap, and the
            // extra Gap adds a right margin.
            int textWidth = TextRenderer.MeasureText(
                Text, Brand.FontBodySmall, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            Size = new Size(
                DesignHeight + Dpi.ToDesign(textWidth, Dpi.Factor(this)) + Gap,
                DesignHeight);
        }

        internal bool Checked
        {
            get { return _checked; }
            // The setter repaints on every assignment, even when the value does not change.
            set { _checked = value; Invalidate(); }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // The toggle runs after base.OnClick has raised Click, so Click handlers still see the
            // previous value.
            Checked = !_checked;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Height is the only scale source; the width is not used for scaling.
            float u = (float)Height / DesignHeight;
            float box = Box * u;
            // The rectangle is inset by half a pixel and shrunk by one, so the stroked outline
            // stays inside the control. At u = 1 the box is 15 × 15, vertically centred.
            var boxRect = new RectangleF(0.5f, (Height - box) / 2f + 0.5f, box - 1f, box - 1f);
            float radius = 4f * u;
            if (_checked)
            {
                Brand.FillRounded(g, boxRect, radius, Brand.Accent);
                Color mark = Color.White;
                float cx = boxRect.X + boxRect.Width / 2f;
                float cy = boxRect.Y + boxRect.Height / 2f;
                // The tick points are offsets from the centre in half-widths. With width 15, s =
                // 7.5, so the points fall near (cx−4.1, cy+0.2), (cx−1.1, cy+3.2) and (cx+4.4,
                // cy−3.0). The pen width is max(1.6, 15/8) = 1.875.
                float s = boxRect.Width / 2f;
                using (var pen = new Pen(mark, Math.Max(1.6f, boxRect.Width / 8f)))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    pen.LineJoin = LineJoin.Round;
                    g.DrawLines(pen, new[]
                    {
                        new PointF(cx - s * 0.55f, cy + s * 0.02f),
                        new PointF(cx - s * 0.15f, cy + s * 0.42f),
                        new PointF(cx + s * 0.58f, cy - s * 0.40f)
                    });
                }
            }
            else
            {
                Brand.FillRounded(g, boxRect, radius, Brand.Surface);
                // The border is at least 1 px wide and grows with u.
                Brand.StrokeRounded(g, boxRect, radius,
                    _hover ? Brand.TextMuted : Brand.TextFaint, Math.Max(1f, u));
            }
            // The label starts after the box and gap. For example, (16 + 8) × 1.5 = 36 px.
            int textLeft = (int)Math.Round((Box + Gap) * u);
            TextRenderer.DrawText(g, Text, Brand.FontBodySmall,
                new Rectangle(textLeft, 0, Math.Max(0, Width - textLeft), Height),
                Brand.TextMuted, BackColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // The Telegram-proxy first-launch path dialog.
    // "Понятно" is the single close action. The whole deliverable is the path
    // + its crumbs.
    internal sealed class TelegramProxyPathDialog : DialogShell
    {
        internal const string Title = "Telegram не грузит? Выключите в нём прокси";
        // The title as a balanced two-line pair.
        internal const string BalancedTitle = "Telegram не грузит?\nВыключите в нём прокси";
        internal const string Lead = "Откройте в Telegram:";
        internal const string Path =
            "Настройки → Продвинутые настройки → Тип соединения → Не использовать прокси";
        internal const string After =
            "Потом закройте Telegram полностью через значок в трее и откройте заново — мы заметим это сами в течение минуты.";
        internal const string CloseLabel = "Понятно";

        private readonly PathBody _body;

        internal TelegramProxyPathDialog()
            : base()
        {
            Text = "Sylevik — " + Title;
            ShellGlyph = LineIcons.Glyph.Send;
            ShellTone = GlyphTone.Brand;
            ShellTitle = BalancedTitle;
            // Informational dialog: no × / footer-exit — closed through
            // "Понятно" (scoped exit).
            Closable = false;

            // The body gets BodyWidth as its design width, builds itself at design size, and
            // reports an exact height. SetBodyHeight and ShellLayout run in design units before
            // Dpi.ApplyDesignScale, which comes last.
            _body = new PathBody(BodyWidth, Dpi.Factor(this)) { Location = Point.Empty };
            ShellBody.Content.Controls.Add(_body);
            // Exact body height from the layout itself — no scroll clipping.
            SetBodyHeight(_body.Height);
            // The primary button is the dialog's only close path, because Closable is false.
            SetPrimary(CloseLabel, (o, a) => Close(), false);
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        // Crumb rectangles in body coordinates (the painting body), for
        // geometry assertions.
        internal IList<Rectangle> PathCrumbs { get { return _body.Crumbs; } }

        // The in-flow glyph room of a crumb that starts a wrapped line.
        internal static int PathChevronRoom { get { return PathBody.ChevronRoom; } }

        // Exactly the deliverable chain, in mockup order.
        internal static string[] Steps()
        {
            // The split is on the arrow character. Trimming removes the spaces around each arrow,
            // and empty segments (for example, from a leading or trailing arrow) are skipped, so
            // every step is non-blank.
            string[] parts = Path.Split(new[] { '\u2192' });
            var steps = new List<string>();
            foreach (string p in parts)
            {
                if (p.Trim().Length > 0) steps.Add(p.Trim());
            }
            return steps.ToArray();
        }

        // Lead line + the wrapped chevron chain (mockup .killer-link) + the
        // after line. Explicit body height (DialogShell design rule).
        private sealed class PathBody : Control
        {
            private const int CrumbPadH = 8;
            private const int CrumbHeight = 26;
            private const int Chevron = 14;
            /// <summary>
            /// Set from the constructor argument and kept as the wrap limit for the chain.
            /// </summary>
            private readonly int _designWidth;
            private readonly int _leadHeight;
            private readonly int _afterHeight;
            private readonly int _designHeight;
            private readonly List<Rectangle> _crumbs = new List<Rectangle>();
            /// <summary>
            /// There is one crumb rectangle per step, so _steps[i] and _crumbs[i] share an index in
            /// OnPaint.
            /// </summary>
            private readonly string[] _steps = Steps();
            private const int GapH = 4;
            private const int GapV = 8;

            internal IList<Rectangle> Crumbs { get { return _crumbs.AsReadOnly(); } }
            internal static int ChevronRoom { get { return Chevron + GapH; } }

            internal PathBody(int designWidth, float factor)
            {
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                         ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                // A body is never a tab stop (design rule: one Tab stop per modal).
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Brand.Bg;
                _designWidth = designWidth;
                // Guard ≤ 0: fall back to a factor of 1.
                float k = factor <= 0f ? 1f : factor;

                // The text is measured for wrapping at the design width times k, and the height is
                // converted back to design units.
                _leadHeight = Measure(Lead, designWidth, k);
                _afterHeight = Measure(After, designWidth, k);
                // Wrapped chevron chain, DESIGN coordinates (exact painted boxes).
                int x = 0, y = _leadHeight + 12;
                for (int i = 0; i < _steps.Length; i++)
                {
                    // Measure the trimmed step exactly as it is painted.
                    int w = Dpi.ToDesign(TextRenderer.MeasureText(
                        _steps[i], Brand.FontBodySemibold, new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width, k) + CrumbPadH * 2;
                    // A crumb after the first on the same line reserves Chevron + GapV (22) for
                    // its chevron. A crumb that starts a wrapped line reserves Chevron + GapH
                    // (18), which is ChevronRoom. With designWidth 300 and widths 100, 120, 110:
                    // the first crumb sits at 0 (x becomes 100). The second fits at 122 (x becomes
                    // 242). For the third, 242 + 22 + 110 = 374 > 300, so it wraps: y grows by 34
                    // and it sits at 18.
                    int room = i > 0 ? Chevron + GapV : 0;
                    // The x > 0 check keeps a crumb that is too wide for an empty line on that
                    // line instead of wrapping forever. Its width is then clipped to the remaining
                    // room, and the EndEllipsis flag in OnPaint shortens its label.
                    if (x > 0 && x + room + w > designWidth)
                    {
                        x = 0;
                        y += CrumbHeight + GapV;
                        room = Chevron + GapH;
                    }
                    _crumbs.Add(new Rectangle(x + room, y, Math.Min(w, designWidth - (x + room)), CrumbHeight));
                    x += room + w;
                }
                // The chain ends 16 units above the after text, and the total design height
                // follows from that.
                y += CrumbHeight + 16;
                _designHeight = y + _afterHeight;
                // Initial design size so the dialog measures exactly (DialogShell
                // design rule); painted in design coordinates at any DPI.
                Size = new Size(designWidth, _designHeight);
            }

            private static int Measure(string text, int designWidth, float k)
            {
                // Two design units are added below each wrapped block.
                return Dpi.ToDesign(TextRenderer.MeasureText(
                    text, Brand.FontBodyLarge,
                    new Size((int)Math.Round(designWidth * k), int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height, k) + 2;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);
                // Design units are mapped to pixels by actual height over design height. Math.Max
                // avoids division by zero.
                float k = (float)Height / Math.Max(1, _designHeight);
                Func<int, int> s = v => (int)Math.Round(v * k);

                TextRenderer.DrawText(g, Lead, Brand.FontBodyLarge,
                    new Rectangle(0, 0, Width, s(_leadHeight)), Brand.Text, BackColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

                for (int i = 0; i < _crumbs.Count; i++)
                {
                    Rectangle cr = _crumbs[i];
                    var box = new Rectangle(s(cr.X), s(cr.Y), s(cr.Width), s(cr.Height));
                    bool last = i == _crumbs.Count - 1;
                    // The final crumb, the step to choose, is drawn in accent colours; earlier
                    // crumbs use the inset fill.
                    Color fill = last ? Brand.AccentSoft : Brand.Inset;
                    // The chevron sits in the gap left of the crumb (mockup
                    // .killer-link ::before), never overlapping the label.
                    if (i > 0)
                    {
                        int ch = s(Chevron);
                        // The chevron ends s(4) left of its crumb and is vertically centred. On
                        // the same line it fills 14 of the 22 reserved units and leaves 4 on its
                        // left. On a wrapped line it starts at x = 0.
                        RectangleF arrow = new RectangleF(box.X - s(4) - ch, box.Y + (box.Height - ch) / 2f, ch, ch);
                        LineIcons.Draw(g, LineIcons.Glyph.ChevronRight, arrow, Brand.TextMuted);
                    }
                    Brand.FillRounded(g, box, s(8), fill);
                    TextRenderer.DrawText(g, _steps[i], Brand.FontBodySemibold,
                        box, last ? Brand.Accent : Brand.Text, fill,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }

                // The after text is anchored to the bottom edge rather than placed after the
                // chain, so rounding differences land in the gap above it.
                int afterTop = Height - s(_afterHeight);
                TextRenderer.DrawText(g, After, Brand.FontBodyLarge,
                    new Rectangle(0, afterTop, Width, s(_afterHeight)), Brand.Text, BackColor,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }
        }
    }
}
