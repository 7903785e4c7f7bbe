/*
 * Builds and runs the window a promo slide opens, plus the footer and title badge drawn inside it.
 * The dialog picks a title and subline, adds the article when the modal has blocks, and keeps only
 * the buttons whose target link passes the liveness check. The first primary button, or else the
 * first kept one, becomes the shell's main button; the rest become footer links. Clicks on article
 * links, the primary button and footer links all end in Go, which either records a screen and
 * closes the window or opens a URL. The footer scales its design-pixel layout to its current width
 * on every paint and hit test.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// The window a promo slide opens: the slide's icon and «Sylevik — &lt;title&gt;», its subline,
    /// the article, the actions and the footer.
    /// </summary>
    internal sealed class PromoDialog : Sylevik.App.Ui.DialogShell
    {
        /// <summary>
        /// The footer both draws this string and measures it to size the clickable strip, so the
        /// two always match.
        /// </summary>
        internal const string NeverShow = "Больше не показывать";
        internal const string OpensFormat = "Откроется {0}";
        /// <summary>
        /// Not read anywhere in this file; the badge position below is written out directly.
        /// </summary>
        private const int BadgeGap = 12;

        private readonly Action<PromoLink, int?> _onLink;
        private readonly Action<PromoButton> _onButton;
        private readonly PromoFooter _footer;

        /// <summary>
        /// Set only by the footer's «Больше не показывать» link, just before the window closes.
        /// </summary>
        internal bool NeverAgain { get; private set; }
        /// <summary>
        /// Stays null unless the badge was actually added, so it reflects what is shown rather than
        /// what the slide carries.
        /// </summary>
        internal string BadgeText { get; private set; }

        /// <summary>For the preview over every footer state.</summary>
        internal PromoFooter Footer { get { return _footer; } }

        /// <summary>What the app does once the window has closed («Выбрать тариф» asks for the payment page).</summary>
        internal PromoScreen? ScreenAfterClose { get; private set; }

        /// <summary>
        /// isLive may be null, in which case every link counts as live; onLink and onButton may be
        /// null and are then skipped in Follow and Press.
        /// </summary>
        internal PromoDialog(PromoSlide slide, PromoModal modal, Func<PromoLink, bool> isLive,
            DateTime nowUtc, Action<PromoLink, int?> onLink, Action<PromoButton> onButton)
        {
            _onLink = onLink;
            _onButton = onButton;
            // Without this default the action filter below would throw on a null delegate.
            if (isLive == null) isLive = _ => true;

            // The title column (48 px header), the body, the footer.
            ShellWidth = 468;
            ShellTitleAlign = Sylevik.App.Ui.DialogTitleAlign.Left;
            // A gift slide gets the accent tone; any other keeps the soft tile.
            ShellGlyph = Sylevik.App.Ui.SidebarPromo.GlyphOf(slide.Icon);
            // Any style other than Gift falls back to the soft tile, e.g. the preview's Surface
            // slide gets Container.
            ShellTone = slide.Style == PromoTileStyle.Gift ? Sylevik.App.Ui.GlyphTone.Brand : Sylevik.App.Ui.GlyphTone.Container;
            // A non-empty modal title wins over the slide title; an empty one falls back to the
            // slide.
            string title = modal != null && !string.IsNullOrEmpty(modal.Title) ? modal.Title : slide.Title;
            ShellTitle = title ?? string.Empty;
            this.Text = "Sylevik — " + ShellTitle;
            // Subline returns null when there is neither text nor an ends line, which becomes an
            // empty subtitle here.
            ShellText = Subline(slide, nowUtc) ?? string.Empty;

            // Created before the article, because the article's hover handler writes into it.
            _footer = new PromoFooter(BodyWidth);

            // The article.
            if (modal != null && modal.Blocks.Count > 0)
            {
                // The article reports both clicks, with the span's number, and hover changes;
                // hover only updates the footer's «Откроется …» line.
                var article = new PromoArticle(modal.Blocks, isLive, BodyWidth, Sylevik.App.Ui.Dpi.Factor(this));
                article.LinkClicked += (link, n) => Follow(link, n);
                article.HoverLinkChanged += link => _footer.ShowOpens(link);
                ShellBody.Content.Controls.Add(article);
                // The visible body is capped at 320 px while the content height keeps the
                // article's full height, so a longer article is not cut to the cap.
                SetBodyHeight(Math.Min(article.Height, 320));
                SetBodyContentHeight(article.Height);
            }

            // The actions: the one marked primary, else the first, is the button; the rest are
            // footer links.
            var actions = new List<PromoButton>();
            // A button is kept only if it has an action with a target and that target is live, so
            // dead links never turn into buttons.
            if (modal != null) foreach (var button in modal.ActionButtons)
                    if (button.Action != null && button.Action.Go != null && isLive(button.Action.Go))
                        actions.Add(button);
            PromoButton primary = null;
            // The first button flagged primary wins; later flagged ones become footer links.
            foreach (var button in actions) if (button.Primary) { primary = button; break; }
            if (primary == null && actions.Count > 0) primary = actions[0];
            if (primary != null)
            {
                // Each lambda captures its own local copy so it presses the button it was made
                // for.
                var captured = primary;
                SetPrimary(primary.Label, (a, b) => Press(captured), false);
            }
            // ReferenceEquals keeps a second button with equal contents from being dropped as if
            // it were the primary.
            foreach (var button in actions) if (!ReferenceEquals(button, primary))
            {
                var captured = button;
                _footer.AddLink(button.Label, button.Action.Go, (a, b) => Press(captured));
            }
            // NeverAgain is set before Close so callers reading it after the window closes see it.
            _footer.NeverClicked += (a, b) => { NeverAgain = true; Close(); };
            // Must run after all AddLink calls: it sizes the footer by whether any links exist.
            _footer.FinishLayout();
            SetFooter(_footer);
            ShellLayout();

            // The badge needs a glyph in the header; without one, or without badge text, BadgeText
            // stays null.
            if (ShellGlyph != null && !string.IsNullOrEmpty(slide.Badge))
            {
                BadgeText = slide.Badge;
                var badge = new PromoBadge(slide.Badge, Sylevik.App.Ui.Dpi.Factor(this)) { BackColor = Sylevik.App.Ui.Brand.Bg };
                // Placed 60 px in and centred in the 48 px header, e.g. a 22 px badge gets y = 13.
                badge.Location = new Point(60, (48 - badge.Height) / 2);
                ShellContent.Controls.Add(badge);
            }
            // Runs last, after the footer and badge have been added.
            Sylevik.App.Ui.Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// The slide's text and, when it has one, its ends line — joined with «·».
        /// </summary>
        internal static string Subline(PromoSlide slide, DateTime nowUtc)
        {
            // Returns null for a null slide as for one with nothing to show; the constructor maps
            // both to an empty subtitle.
            if (slide == null) return null;
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(slide.Text)) parts.Add(slide.Text);
            var ends = EndsLine(slide.EndsAtUtc, nowUtc);
            if (ends != null) parts.Add(ends);
            // Parts are joined with a spaced middle dot, e.g. "text · ends", or the single part
            // alone when only one exists.
            return parts.Count > 0 ? string.Join(" " + '·' + " ", parts.ToArray()) : null;
        }

        /// <summary>«последний день» below a day, «N дней» below a week, nothing otherwise — and
        /// nothing for a <c>now</c> past its end.</summary>
        internal static string EndsLine(DateTime? endsUtc, DateTime nowUtc)
        {
            // No end time means no line.
            if (endsUtc == null) return null;
            var left = endsUtc.Value - nowUtc;
            // A slide already past its end gets no line; one ending exactly now still counts as
            // its last day.
            if (left < TimeSpan.Zero) return null;
            if (left.TotalHours < 24) return "последний день";
            // Whole days are truncated, e.g. 6.9 days left passes 6 and 1.5 days passes 1; seven
            // days or more gives no line.
            return left.TotalDays < 7 ? PlanStripTexts.DaysText((int)left.TotalDays) : null;
        }

        /// <summary>
        /// The caller's callback runs first, then the target is followed, which may close the
        /// window.
        /// </summary>
        private void Press(PromoButton button)
        {
            if (_onButton != null) _onButton(button);
            Go(button.Action.Go);
        }

        /// <summary>
        /// Same order as Press; n is the article span's number and is passed through unchanged.
        /// </summary>
        private void Follow(PromoLink link, int? n)
        {
            if (_onLink != null) _onLink(link, n);
            Go(link);
        }

        /// <summary>
        /// A screen wins over a URL when a link has both; a link with neither does nothing.
        /// </summary>
        private void Go(PromoLink link)
        {
            if (link == null) return;
            // The target screen is stored so the app can open it once the window is closed.
            if (link.Screen != null) { ScreenAfterClose = link.Screen; Close(); return; }
            if (link.Url != null)
            {
                // Only the host is logged, or "?" when it has none.
                AppLog.Write("promo: открываю ссылку " + (link.Host ?? "?"));
                var failure = ContentLinkOpen.OpenOrCopy(link.Url);
                // OpenOrCopy returns a message when it could not open the link; an empty result
                // means success and shows no toast.
                if (!string.IsNullOrEmpty(failure)) Toast.Show(this, failure, null, null);
            }
        }

        /// <summary>The dialog over the preview slide.</summary>
        internal static PromoDialog CreateForPreview(string state)
        {
            var slide = PreviewSlide();
            // Passing null for isLive lets every preview link count as live; no callbacks are
            // wired.
            return new PromoDialog(slide, slide.Action.Modal, null, DateTime.UtcNow, null, null);
        }

        /// <summary>A custom slide — «Год доступа одним платежом» — with a site link and a support link.</summary>
        internal static PromoSlide PreviewSlide()
        {
            // Covers each block kind the article builds here: paragraphs with bold spans, a
            // heading, a list and numbered links to both a URL and a screen.
            var modal = new PromoModal { Title = "Год доступа одним платежом" };
            modal.Blocks.Add(new PromoBlock { Kind = PromoBlockKind.Paragraph, Spans = new List<PromoSpan>
                { new PromoSpan { Text = "Годовой тариф оплачивается " }, new PromoSpan { Text = "один раз", Bold = true }, new PromoSpan { Text = " — сразу на весь год." } } });
            modal.Blocks.Add(new PromoBlock { Kind = PromoBlockKind.Heading, Text = "Что входит" });
            var list = new PromoBlock { Kind = PromoBlockKind.List };
            list.Items.Add(new List<PromoSpan> { new PromoSpan { Text = "Все возможности вашего тарифа — на " }, new PromoSpan { Text = "весь год", Bold = true } });
            list.Items.Add(new List<PromoSpan> { new PromoSpan { Text = "Поддержка в чате прямо в программе" } });
            modal.Blocks.Add(list);
            modal.Blocks.Add(new PromoBlock { Kind = PromoBlockKind.Paragraph, Spans = new List<PromoSpan>
                { new PromoSpan { Text = "Условия — на " }, new PromoSpan { Text = "сайте", Link = new PromoLink { Url = "https://shop.example" }, N = 1 }, new PromoSpan { Text = ". Остались вопросы — " }, new PromoSpan { Text = "напишите нам", Link = new PromoLink { Screen = PromoScreen.Support }, N = 2 }, new PromoSpan { Text = "." } } });
            // The primary button targets a screen, so pressing it closes the window with
            // ScreenAfterClose set; the second button becomes a footer link to a URL.
            modal.Buttons.Add(new PromoButton { Label = "Выбрать тариф", Index = 0, Primary = true, Action = new PromoAction { Go = new PromoLink { Screen = PromoScreen.Plans } } });
            modal.Buttons.Add(new PromoButton { Label = "Подробнее на сайте", Index = 1, Action = new PromoAction { Go = new PromoLink { Url = "https://shop.example" } } });

            // Surface style keeps the soft tile and the «Новое» badge shows beside the title.
            return new PromoSlide { Id = "year-plan", Ver = 1, Kind = PromoKind.Card, Style = PromoTileStyle.Surface,
                Icon = "gem", Title = "Год доступа одним платежом", Text = "Тариф на год", Badge = "Новое",
                Action = new PromoAction { Modal = modal } };
        }
    }

    /// <summary>
    /// The dialog's footer: the secondary action links, «Больше не показывать» and the
    /// «Откроется …» line for the hovered link.
    /// </summary>
    internal sealed class PromoFooter : System.Windows.Forms.Control
    {
        /// <summary>
        /// Layout constants are design pixels at _designWidth; S() scales them to the current
        /// width.
        /// </summary>
        private const int LinkRow = 32;
        private const int RowGap = 8;
        private const int SmallRow = 20;
        private const int LinkGap = 24;
        private const int Glyph = 12;
        private const int GlyphGap = 4;

        /// <summary>
        /// Clamped to at least 1 in the constructor so the scale K never divides by zero.
        /// </summary>
        private readonly int _designWidth;
        /// <summary>
        /// Hover and click value for «Больше не показывать», kept apart from link indices 0…n−1 and
        /// from −1 for nothing.
        /// </summary>
        internal const int NeverIndex = 1000;

        /// <summary>
        /// The «Откроется …» text currently drawn; null when no hovered link has a host.
        /// </summary>
        private string _opens;
        /// <summary>
        /// The link hovered in the article, used only while no footer link is hovered.
        /// </summary>
        private PromoLink _hoverArticle;

        internal event EventHandler NeverClicked;

        private readonly List<LinkItem> _links = new List<LinkItem>();
        /// <summary>
        /// −1 means nothing hovered, 0…n−1 a link, NeverIndex the «Больше не показывать» text.
        /// </summary>
        private int _hover = -1;

        internal PromoFooter(int designWidth)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Sylevik.App.Ui.Brand.Bg;
            _designWidth = Math.Max(1, designWidth);
            // Until FinishLayout runs the footer is just the small strip.
            Size = new Size(_designWidth, SmallRow);
        }

        internal void AddLink(string label, PromoLink link, EventHandler click)
            => _links.Add(new LinkItem { Label = label ?? string.Empty, Link = link, Click = click });

        /// <summary>
        /// With links the height is 32 + 8 + 20 = 60 design pixels; without them only the 20 px
        /// strip.
        /// </summary>
        internal void FinishLayout() => Size = new Size(_designWidth, (_links.Count > 0 ? LinkRow + RowGap : 0) + SmallRow);

        internal IList<string> LinkLabels
        {
            get { var labels = new List<string>(); foreach (var link in _links) labels.Add(link.Label); return labels; }
        }

        internal string OpensText { get { return _opens; } }

        internal void ShowOpens(PromoLink link) { _hoverArticle = link; SyncOpens(); }

        /// <summary>
        /// A hovered footer link overrides the article's hovered link; a link without a host clears
        /// the line.
        /// </summary>
        private void SyncOpens()
        {
            var link = _hoverArticle;
            if (_hover >= 0 && _hover < _links.Count) link = _links[_hover].Link;
            var host = link == null ? null : link.Host;
            var text = host == null ? null : string.Format(System.Globalization.CultureInfo.InvariantCulture,
                PromoDialog.OpensFormat, host);
            // Repaints only when the text actually changed, so repeated hover events over the same
            // link cost nothing.
            if (!string.Equals(text, _opens, StringComparison.Ordinal)) { _opens = text; Invalidate(); }
        }

        /// <summary>
        /// Scale from design to current pixels, e.g. width 936 over a 468 design gives K = 2 and
        /// S(32) = 64.
        /// </summary>
        private float K { get { return Width > 0 ? (float)Width / _designWidth : 1; } }
        private int S(int value) { return (int)Math.Round(value * K); }

        /// <summary>
        /// The bottom strip holding «Больше не показывать» and the «Откроется …» line.
        /// </summary>
        private Rectangle SmallRect { get { return new Rectangle(0, Height - S(SmallRow), Width, S(SmallRow)); } }

        /// <summary>Measures one line of text; without a graphics, on a scratch bitmap.</summary>
        private static int Measure(Graphics g, string text, Font font)
        {
            if (g != null)
                return TextRenderer.MeasureText(g, text ?? string.Empty, font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // The scratch bitmap lets hit testing measure text outside a paint, when no Graphics
            // exists.
            using (var bitmap = new Bitmap(1, 1)) using (var gg = Graphics.FromImage(bitmap))
                return TextRenderer.MeasureText(gg, text ?? string.Empty, font,
                    new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        private Rectangle NeverRectFor(Graphics g)
        {
            int width = Measure(g, PromoDialog.NeverShow, Sylevik.App.Ui.Brand.FontBodySmall);
            var strap = SmallRect;
            // Left-aligned at x = 0 with S(2) of slack, so the click area tracks the measured
            // text.
            return new Rectangle(0, strap.Y, width + S(2), strap.Height);
        }

        /// <summary>
        /// Recomputed on every paint and hit test, so rectangles always follow the current width
        /// and fonts.
        /// </summary>
        private void LayoutLinks(Graphics g)
        {
            if (_links.Count == 0) return;
            var widths = new int[_links.Count];
            int total = 0;
            for (int i = 0; i < _links.Count; i++)
            {
                int width = Measure(g, _links[i].Label, Sylevik.App.Ui.Brand.FontBodySemibold);
                // External links reserve S(4) + S(12) for the trailing glyph.
                widths[i] = width + (_links[i].Link != null && _links[i].Link.External ? S(4) + S(Glyph) : 0);
                total += widths[i];
            }
            total += S(LinkGap) * (_links.Count - 1);
            // Centres the row; when the links are wider than the footer they start at 0 instead of
            // going negative. E.g. widths 100 and 80 on 468 px: total 204, x = 132, rects at 132
            // and 256.
            int x = Math.Max(0, (Width - total) / 2);
            for (int i = 0; i < _links.Count; i++)
            {
                _links[i].Rect = new Rectangle(x, 0, widths[i], S(LinkRow));
                x += widths[i] + S(LinkGap);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Sylevik.App.Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            LayoutLinks(g);
            for (int i = 0; i < _links.Count; i++)
            {
                var item = _links[i];
                var font = Sylevik.App.Ui.Brand.FontBodySemibold;
                bool external = item.Link != null && item.Link.External;
                // Text gets the link's rectangle minus the glyph's room, so text and glyph never
                // overlap.
                int textWidth = item.Rect.Width - (external ? S(4) + S(Glyph) : 0);
                if (i == _hover)
                {
                    // The underlined font is made per paint and disposed right after drawing.
                    using (var under = new Font(font, font.Style | FontStyle.Underline))
                        TextRenderer.DrawText(g, item.Label, under, new Rectangle(item.Rect.X, item.Rect.Y, textWidth, item.Rect.Height),
                            Sylevik.App.Ui.Brand.Accent, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                else
                    TextRenderer.DrawText(g, item.Label, font, new Rectangle(item.Rect.X, item.Rect.Y, textWidth, item.Rect.Height),
                        Sylevik.App.Ui.Brand.Accent, BackColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                if (external)
                {
                    int size = S(Glyph);
                    Sylevik.App.Ui.LineIcons.Draw(g, Sylevik.App.Ui.LineIcons.Glyph.ExternalLink,
                        new RectangleF(item.Rect.X + textWidth + S(GlyphGap), item.Rect.Y + (item.Rect.Height - size) / 2f, size, size), Sylevik.App.Ui.Brand.Accent);
                }
            }

            var strap = SmallRect;
            var never = NeverRectFor(g);
            // The hovered «Больше не показывать» is underlined and drawn in the normal text colour
            // instead of the muted one.
            var small = _hover == NeverIndex ? new Font(Sylevik.App.Ui.Brand.FontBodySmall, FontStyle.Underline) : Sylevik.App.Ui.Brand.FontBodySmall;
            try { TextRenderer.DrawText(g, PromoDialog.NeverShow, small, never, _hover == NeverIndex ? Sylevik.App.Ui.Brand.Text : Sylevik.App.Ui.Brand.TextMuted, BackColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding); }
            finally { if (!ReferenceEquals(small, Sylevik.App.Ui.Brand.FontBodySmall)) small.Dispose(); }

            if (!string.IsNullOrEmpty(_opens))
            {
                // The line fills from 16 px past the «never» text to the right edge, right-aligned
                // and cut with an ellipsis.
                int left = never.Right + S(16);
                TextRenderer.DrawText(g, _opens, Sylevik.App.Ui.Brand.FontBodySmall, Rectangle.FromLTRB(left, strap.Y, strap.Right, strap.Bottom),
                    Sylevik.App.Ui.Brand.TextMuted, BackColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        private int HitTest(Point p)
        {
            // Lays out again with a scratch measure so hits match what the last paint drew at the
            // current width.
            LayoutLinks(null);
            for (int i = 0; i < _links.Count; i++) if (_links[i].Rect.Contains(p)) return i;
            // Links are tested before the strip; a point in neither returns −1.
            return NeverRectFor(null).Contains(p) ? NeverIndex : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            // Work happens only when the hovered item changes; the «Откроется …» line follows the
            // new hover.
            if (hit != _hover) { _hover = hit; Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default; Invalidate(); SyncOpens(); }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover != -1) { _hover = -1; Invalidate(); SyncOpens(); } }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            // A click anywhere else yields −1, which Press ignores.
            Press(HitTest(e.Location));
        }

        internal void Press(int hit)
        {
            // NeverClicked is raised before anything else and no link handler runs for it.
            if (hit == NeverIndex) { if (NeverClicked != null) NeverClicked(this, EventArgs.Empty); return; }
            if (hit >= 0 && hit < _links.Count && _links[hit].Click != null) _links[hit].Click(this, EventArgs.Empty);
        }

        /// <summary>For the preview: shows the given item as hovered.</summary>
        internal void HoverForPreview(int index) { _hover = index; Invalidate(); SyncOpens(); }

        /// <summary>
        /// Rect is filled by LayoutLinks and is empty until the first paint or hit test.
        /// </summary>
        private sealed class LinkItem { public string Label; public PromoLink Link; public EventHandler Click; public Rectangle Rect; }
    }

    /// <summary>
    /// The pill beside the dialog's title. It sizes itself to its words; a discount («−55%»)
    /// is drawn green.
    /// </summary>
    internal sealed class PromoBadge : System.Windows.Forms.Control
    {
        /// <summary>
        /// Both constants are design pixels; the height is fixed and only the width follows the
        /// text.
        /// </summary>
        private const int DesignHeight = 22;
        private const int Pad = 8;

        internal PromoBadge(string text, float factor)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Text = text ?? string.Empty;
            AccessibleName = Text;
            // A zero or negative factor falls back to 1.
            float f = factor <= 0 ? 1f : factor;
            int labelWidth = TextRenderer.MeasureText(Text, Sylevik.App.Ui.Brand.FontPill,
                new System.Drawing.Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            // Measured pixels are turned back into design units before padding, and the badge is
            // never narrower than it is tall, e.g. a 30 px label gives 30 + 16 = 46 wide.
            Size = new Size(Math.Max(DesignHeight, Sylevik.App.Ui.Dpi.ToDesign(labelWidth, f) + 2 * Pad), DesignHeight);
        }

        /// <summary>
        /// Either minus sign at the start or a percent sign at the end turns the pill green, e.g.
        /// «−55%»; «Новое» keeps the container colours.
        /// </summary>
        internal bool Green { get { return Text.StartsWith("−", StringComparison.Ordinal) || Text.StartsWith("-", StringComparison.Ordinal) || Text.EndsWith("%", StringComparison.Ordinal); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Sylevik.App.Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            bool green = Green;
            // The rectangle is one pixel short on each side so the pill's outline stays inside the
            // control.
            Sylevik.App.Ui.Brand.DrawPill(g, new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1), Text, Sylevik.App.Ui.Brand.FontPill,
                green ? Sylevik.App.Ui.Brand.SuccessSoft : Sylevik.App.Ui.Brand.PrimaryContainer,
                green ? Sylevik.App.Ui.Brand.Success : Sylevik.App.Ui.Brand.OnPrimaryContainer, false);
        }
    }
}
