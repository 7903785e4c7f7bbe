using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using Sylevik.App.Content;

namespace Sylevik.App.Ui
{
    /// <summary>
    /// One card of the center, drawn by hand like <see cref="AccountCard" />. The bubble at the icon's
    /// size draws the icon; the title is wrapped by hand and drawn in the point size it was measured at;
    /// the time and the dismiss mark sit at the title's first line; the body is the same hand-drawn
    /// <see cref="ContentView" /> a thread body is; each button is a hand-drawn <see cref="FlatButton" />
    /// at its own measured size. The hover and press state of the dismiss mark is the tile's own.
    /// The card has no border.
    /// </summary>
    internal sealed class NoticeTile : Control
    {
        /// <summary>The design-space padding around the card's content.</summary>
        internal const int Pad = 16;

        /// <summary>The design-space size of the icon bubble.</summary>
        internal const int Badge = 36;

        /// <summary>The design-space size of the icon inside the bubble.</summary>
        internal const int BadgeIcon = 18;

        /// <summary>The design-space radius of the soft corners.</summary>
        internal const int InsetRadius = 12;

        /// <summary>The design-space gap between the bubble and the title, and between that and the text.</summary>
        internal const int TextGap = 12;

        /// <summary>The design-space height of the header — the bubble is taller and is centred on the title.</summary>
        internal const int HeaderMin = 36;

        /// <summary>The design-space gap between the card's title and the text under it.</summary>
        internal const int TitleBodyGap = 4;

        /// <summary>The design-space edge of the dismiss button.</summary>
        internal const int DismissSize = 28;

        /// <summary>The design-space mark inside it.</summary>
        internal const int DismissIcon = 16;

        /// <summary>The design-space gap between the dismiss mark and the time.</summary>
        internal const int DismissGap = 4;

        /// <summary>The design-space side of the unread dot.</summary>
        internal const int Dot = 8;

        /// <summary>The design-space gap between the dot and the time.</summary>
        internal const int DotGap = 8;

        /// <summary>The design-space gap between the buttons, and between the body and the button row.</summary>
        internal const int ButtonGap = 8;

        /// <summary>The design-space height of a button row.</summary>
        internal const int ButtonHeight = 24;

        /// <summary>The design-space inset of a button's label inside its measured width.</summary>
        internal const int ButtonPad = 4;

        /// <summary>The design-space floor of a button's width.</summary>
        internal const int ButtonMinWidth = 40;

        /// <summary>The arrow the link cue gets everywhere it is wired: a single space then the arrow.</summary>
        internal const string ActionArrow = " →";

        /// <summary>The most buttons a card shows — the rest are not drawn.</summary>
        internal const int MaxButtons = 2;

        private readonly Control _owner;
        private readonly NoticeCard _card;
        private readonly string _age;
        private readonly List<FlatButton> _buttons = new List<FlatButton>();
        private readonly List<ContentBlock> _buttonBlocks = new List<ContentBlock>();
        private readonly ContentView _body;
        private readonly ToolTip _tip;
        private Rectangle _badge, _title, _ageRect, _dot, _dismiss;
        private string _titleText = string.Empty;
        private Hit _hover = Hit.None;
        private Hit _pressed = Hit.None;

        /// <summary>A card's button was chosen — the host's one route to a thread.</summary>
        public event Action<ContentBlock> ActionClicked;

        /// <summary>The dismiss mark was chosen.</summary>
        public event EventHandler DismissClicked;

        /// <summary>
        /// A tile for a card (a plain placeholder card when none is given), with its time formatted
        /// against <paramref name="nowLocal" /> and up to <see cref="MaxButtons" /> of its buttons.
        /// </summary>
        public NoticeTile(Control owner, NoticeCard card, DateTime nowLocal)
        {
            _owner = owner;
            // A null card is replaced at once, so the rest of the tile never sees null.
            _card = card ?? new NoticeCard { Title = "Сообщение" };
            _age = NoticeCards.AgeText(_card.CreatedAtUtc, nowLocal);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "noticeTile";
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            AccessibleName = _card.Title;
            Size = new Size(552, 100);

            _body = new ContentView { Name = "noticeBody", BackColor = Brand.Surface };
            _body.SetBlocks(_card.Doc == null ? null : _card.Doc.Blocks);
            Controls.Add(_body);

            if (_card.Doc != null && _card.Doc.Blocks != null)
            {
                foreach (ContentBlock block in _card.Doc.Blocks)
                {
                    if (block == null || block.Kind != ContentBlockKind.Button)
                        continue;
                    // Only Button blocks count toward MaxButtons. Later buttons are neither drawn
                    // nor reachable through PressButton.
                    if (_buttons.Count >= MaxButtons)
                        break;
                    ContentBlock captured = block;
                    FlatButton b = new FlatButton
                    {
                        Name = "noticeAction",
                        Kind = FlatButtonKind.Link,
                        Font = Brand.FontBodySemibold,
                        Text = (block.Label ?? string.Empty) + ActionArrow,
                        BackColor = Brand.Surface,
                    };
                    b.Click += (_, __) => RaiseAction(captured);
                    Controls.Add(b);
                    _buttons.Add(b);
                    // _buttonBlocks runs parallel to _buttons, so an index means the same button
                    // in both.
                    _buttonBlocks.Add(block);
                }
            }
            _tip = new DarkToolTip { ShowAlways = true };
        }

        /// <summary>The card this tile draws.</summary>
        internal NoticeCard Card { get { return _card; } }

        /// <summary>The relative time the tile shows.</summary>
        internal string AgeLabel { get { return _age; } }

        /// <summary>The card's buttons, in the order they are drawn and laid out.</summary>
        internal IList<FlatButton> Buttons { get { return _buttons.AsReadOnly(); } }

        /// <summary>The body the tile draws — hidden when the card has none to draw.</summary>
        internal ContentView Body { get { return _body; } }

        /// <summary>Where the bubble is, in tile space.</summary>
        internal Rectangle BadgeBounds { get { return _badge; } }

        /// <summary>Where the title is, in tile space (up to two lines).</summary>
        internal Rectangle TitleBounds { get { return _title; } }

        /// <summary>Where the time is, in tile space.</summary>
        internal Rectangle AgeBounds { get { return _ageRect; } }

        /// <summary>Where the unread dot is, in tile space (empty when nothing is unread).</summary>
        internal Rectangle DotBounds { get { return _dot; } }

        /// <summary>Where the dismiss mark is, in tile space (empty when the card cannot be dismissed).</summary>
        internal Rectangle DismissBounds { get { return _dismiss; } }

        private int S(int value)
        {
            // Before the owner has a handle, values stay in design space. Any layout done that
            // early is therefore unscaled and must be redone once the handle exists.
            return _owner == null || !_owner.IsHandleCreated ? value : Dpi.Scale(_owner, value);
        }

        /// <summary>The height of a text at a width — the figure the layout and the painter both trust.</summary>
        private int TextHeight(string text, Font font, int width)
        {
            return string.IsNullOrEmpty(text) || width <= 0 ? 0
                : ContentView.MeasureTextFor(_owner, text, font, width);
        }

        /// <summary>The drawn width of a text seen whole, in layout pixels (never clipped to its box).</summary>
        private int TextWidth(string text, Font font)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // Measured whole on one line and converted to layout pixels, so it compares with the
            // other layout figures.
            return Dpi.ToLayout(_owner, TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue), flags).Width);
        }

        /// <summary>The height of a number of single lines — what the first line and the header measure with.</summary>
        private int LinesHeight(Font font, int lines)
        {
            string sample = "Ag";
            for (int i = 1; i < lines; i++)
                sample += "\nAg";
            // "Ag" covers both ascender and descender height. The 1000 width keeps every sample
            // line from wrapping, so the result is exactly the given number of lines.
            return ContentView.MeasureTextFor(_owner, sample, font, S(1000));
        }

        /// <summary>The body's height at a width — none of it when there is no body to draw.</summary>
        private int MeasureBody(int width)
        {
            if (_body.IsEmpty || width <= 0)
                return 0;
            float f = Dpi.Factor(_owner);
            // At factor 1, while simulating, or once the owner has a handle, the width is already
            // in the pixels the body measures in. Otherwise the body is measured at the scaled
            // width and the result is brought back to design space by the same factor.
            if ((f <= 1.0001f && f >= 0.9999f) || Dpi.Simulating || (_owner != null && _owner.IsHandleCreated))
                return _body.Measure(width);
            return Dpi.ToDesign(_body.Measure(Dpi.Scale(width, f)), f);
        }

        /// <summary>
        /// The title as it is shown: the whole of it when it fits the cap, and otherwise cut at the
        /// last word break that still fits (or at the longest fitting length when that break lies in
        /// the first half), with the ellipsis after it.
        /// </summary>
        private string FitTitle(string title, int width, int cap)
        {
            // A title that already fits is shown whole. A null title becomes empty.
            if (string.IsNullOrEmpty(title) || TextHeight(title, TitleFont, width) <= cap)
                return title ?? string.Empty;
            int lo = 0;
            int hi = title.Length;
            while (lo < hi)
            {
                // The upper middle keeps the search moving when lo takes the probe. The loop ends
                // on the longest prefix whose ellipsized form still fits the two-line cap, or 0
                // when even the lone ellipsis does not fit.
                int shown = (lo + hi + 1) / 2;
                if (TextHeight(Ellipsized(title, shown), TitleFont, width) <= cap)
                    lo = shown;
                else
                    hi = shown - 1;
            }
            // Cut at the last space before the fitting length only when that space lies past half
            // of it. For example, lo = 50 with the last space at 44 cuts at 44, but a last space
            // at 20 cuts mid-word at 50. When lo is 0 no space can qualify, so the title becomes
            // the ellipsis alone.
            int space = title.LastIndexOf(' ', Math.Max(0, lo - 1));
            int cut = space > lo / 2 ? space : lo;
            return Ellipsized(title, cut);
        }

        /// <summary>
        /// The shown length of a title, followed by the one ellipsis character. A trailing separator the
        /// cut left is thrown away first.
        /// </summary>
        private static string Ellipsized(string text, int length)
        {
            // Separators and spaces left at the cut are dropped before the ellipsis, so "Renewal
            // due — " shows as "Renewal due…".
            string head = text.Substring(0, Math.Min(length, text.Length))
                .TrimEnd(' ', ',', ';', ':', '\u2014', '\u2013', '-');
            return head + "\u2026";
        }

        /// <summary>The title as it is wrapped and drawn — whatever <see cref="Arrange" /> last measured.</summary>
        internal string TitleText { get { return _titleText; } }

        /// <summary>The flags that draw a measured title, in the box the layout gave it.</summary>
        internal static TextFormatFlags TitleFlagsFor(string text, int width)
        {
            return ContentView.FlagsFor(text, TitleFont, width) | TextFormatFlags.Default;
        }

        /// <summary>The font the time is drawn in — the pill size while the notice is new.</summary>
        internal static Font AgeFontOf(NoticeCard card)
        {
            return card != null && card.IsNew ? Brand.FontPill : Brand.FontBodySmall;
        }

        /// <summary>A link's own size — its label and the arrow, wide enough that the row never clips a word.</summary>
        private int ButtonWidth(FlatButton button)
        {
            // The label plus ButtonPad on each side, never below ButtonMinWidth.
            return Math.Max(S(ButtonMinWidth), DrawnTextWidth(button.Text, button.Font) + S(ButtonPad) * 2);
        }

        /// <summary>The width of a text measured on the screen's device context.</summary>
        private int DrawnTextWidth(string text, Font font)
        {
            if (string.IsNullOrEmpty(text))
                return 0;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            // Measured on the screen's device context, disposed after each call. The result is in
            // layout pixels like TextWidth.
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                return Dpi.ToLayout(_owner, TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue), flags).Width);
        }

        /// <summary>
        /// Lays the tile out for a width and measures its height. The bubble and the whole header are
        /// measured at that width; the title is wrapped first and the time laid out beside it; the body
        /// is one measured <see cref="ContentView" />; each button keeps its own measured width and
        /// wraps to the next row when the line is full.
        /// </summary>
        public int Arrange(int width)
        {
            int pad = S(Pad);
            int badge = S(Badge);
            _badge = new Rectangle(pad, pad, badge, badge);
            int textLeft = pad + badge + S(TextGap);
            // The column never falls below ButtonMinWidth, so a very narrow tile still measures
            // text at a positive width.
            int textWidth = Math.Max(S(ButtonMinWidth), width - textLeft - pad);
            Font ageFont = AgeFontOf(_card);
            int ageWidth = TextWidth(_age, ageFont);
            // The dot and its gap take room only for a new card that has a time to show.
            int dotGap = _card.IsNew && ageWidth > 0 ? S(Dot) + S(DotGap) : 0;
            int stampWidth = ageWidth > 0 ? dotGap + ageWidth : 0;
            int dismissWidth = _card.Dismissible ? S(DismissSize) : 0;
            // DismissGap is added only when both the time and the dismiss mark are present.
            int aside = stampWidth + dismissWidth + (stampWidth > 0 && dismissWidth > 0 ? S(DismissGap) : 0);
            // The title gives up the aside's width, plus one TextGap when there is an aside, and
            // keeps the same floor as the column.
            int titleWidth = Math.Max(S(ButtonMinWidth), textWidth - aside - (aside > 0 ? S(TextGap) : 0));

            // The title takes whatever two lines it needs, up to what this line's width allows.
            int titleCap = LinesHeight(TitleFont, 2);
            _titleText = FitTitle(_card.Title, titleWidth, titleCap);
            // The drawn title is at least one line and never more than the two-line cap, even when
            // the measure disagrees.
            int titleHeight = Math.Min(titleCap, Math.Max(LinesHeight(TitleFont, 1), TextHeight(_titleText, TitleFont, titleWidth)));
            // The header slot is at least HeaderMin tall. With a 20-pixel line, a one-line title
            // needs 20 + 4 = 24, so the slot is 36 and the title is centred at pad + 8. A 40-pixel
            // two-line title needs 44, so the slot grows to 44 and the title starts at pad.
            int slot = Math.Max(S(HeaderMin), titleHeight + S(TitleBodyGap));
            int y = pad;
            int titleTop = titleHeight + S(TitleBodyGap) > S(HeaderMin) ? pad : pad + (slot - titleHeight) / 2;
            _title = new Rectangle(textLeft, titleTop, titleWidth, titleHeight);
            // The vertical centre of the title's first line. The dismiss mark and the time are
            // both centred on it, so they stay on the first line however many lines the title
            // takes.
            int lead = titleTop + LinesHeight(TitleFont, 1) / 2;

            // The time and the dismiss mark sit on the line of the title's first line, flushed to the
            // right edge of the text column, the dot just left of the time.
            int time = textLeft + textWidth;
            _dismiss = Rectangle.Empty;
            if (dismissWidth > 0)
            {
                _dismiss = new Rectangle(time - dismissWidth, lead - dismissWidth / 2, dismissWidth, dismissWidth);
                time = _dismiss.X - S(DismissGap);
            }
            _ageRect = Rectangle.Empty;
            _dot = Rectangle.Empty;
            if (stampWidth > 0)
            {
                int h = LinesHeight(ageFont, 1);
                _ageRect = new Rectangle(time - stampWidth, lead - h / 2, stampWidth, h);
                if (dotGap > 0)
                {
                    int edge = S(Dot);
                    _dot = new Rectangle(_ageRect.X, _ageRect.Y + (h - edge) / 2, edge, edge);
                }
            }
            y += slot;

            int bodyHeight = MeasureBody(textWidth);
            _body.Visible = bodyHeight > 0;
            // The body's bounds stay at least one pixel tall even when it is hidden. Only the
            // measured height advances y, so an empty body takes no space.
            _body.SetBounds(textLeft, y, textWidth, Math.Max(1, bodyHeight));
            y += bodyHeight;

            if (_buttons.Count > 0)
            {
                y += S(ButtonGap);
                // Buttons start ButtonPad left of the text column, so their labels, inset by
                // ButtonPad, line up with the title and body text.
                int indent = textLeft - S(ButtonPad);
                int x = indent;
                int rowHeight = S(ButtonHeight);
                foreach (FlatButton b in _buttons)
                {
                    // A single button is never wider than the column plus its own pad.
                    int w = Math.Min(textWidth + S(ButtonPad), ButtonWidth(b));
                    // Wrap only when the button is not first on its row, so an over-wide button
                    // still gets a row of its own. The right limit is the column edge plus
                    // ButtonPad, mirroring the indent. For example, with textLeft 64 and a 400
                    // column, buttons of 150 go at 60 and 218, and a third would end at 526 > 468,
                    // so it wraps.
                    if (x > indent && x + w > textLeft + textWidth + S(ButtonPad))
                    {
                        x = indent;
                        y += rowHeight + S(ButtonGap);
                    }
                    b.SetBounds(x, y, w, rowHeight);
                    x += w + S(ButtonGap);
                }
                y += rowHeight;
            }
            y += pad;
            Height = Math.Max(1, y);
            Invalidate();
            return Height;
        }

        private Hit HitTest(Point p)
        {
            // Empty rectangles are skipped by width, so an absent dismiss mark or time is never
            // hit.
            if (_dismiss.Width > 0 && _dismiss.Contains(p))
                return Hit.Dismiss;
            if (_ageRect.Width > 0 && _ageRect.Contains(p))
                return Hit.Age;
            return Hit.None;
        }

        /// <summary>The tip a hit area shows — the mark's name, or the stamp's own date and time.</summary>
        private string TipFor(Hit hit)
        {
            switch (hit)
            {
                case Hit.Dismiss:
                    return "Скрыть";
                case Hit.Age:
                    string when = NoticesForm.FormatDate(_card.CreatedAtUtc);
                    // An empty formatted date shows no tip.
                    return when.Length > 0 ? when : null;
                default:
                    return null;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Hit hit = HitTest(e.Location);
            Cursor want = hit == Hit.Dismiss ? Cursors.Hand : Cursors.Default;
            if (Cursor != want)
                Cursor = want;
            if (hit != _hover)
            {
                _hover = hit;
                // The tip is set only when the hit area changes, so moving within one area does
                // not reset it. A null tip clears it.
                _tip.SetToolTip(this, TipFor(hit));
                // Only the dismiss mark has a hover look, so only its area is repainted.
                if (_dismiss.Width > 0)
                    Invalidate(_dismiss);
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
            if (_hover != Hit.None || _pressed != Hit.None)
            {
                _hover = _pressed = Hit.None;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left)
            {
                _pressed = HitTest(e.Location);
                if (_dismiss.Width > 0)
                    Invalidate(_dismiss);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Hit armed = _pressed;
            _pressed = Hit.None;
            if (_dismiss.Width > 0)
                Invalidate(_dismiss);
            // The dismiss action fires only for a left press and release that both land on the
            // mark, so dragging off the mark cancels it. A press on the time never fires anything.
            if (e.Button == MouseButtons.Left && armed == Hit.Dismiss && HitTest(e.Location) == armed)
                Press(armed);
        }

        /// <summary>Ask the host for the only action the dismiss has — and only when it is drawn.</summary>
        internal void Press(Hit hit)
        {
            // A call for a card drawn without a dismiss mark does nothing.
            if (hit == Hit.Dismiss && _dismiss.Width > 0 && DismissClicked != null)
                DismissClicked(this, EventArgs.Empty);
        }

        /// <summary>Ask the host for a button's thread — one route a read and a click both take.</summary>
        internal void PressButton(int index)
        {
            // An index outside the shown buttons is ignored.
            if (index >= 0 && index < _buttonBlocks.Count)
                RaiseAction(_buttonBlocks[index]);
        }

        private void RaiseAction(ContentBlock block)
        {
            if (ActionClicked != null)
                ActionClicked(block);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The soft corners show the Bg colour cleared just before the Surface fill.
            PaintTile(g, ClientRectangle, S(14));

            Color fill, ink;
            ToneOf(_card, out fill, out ink);
            // A radius of half the side makes a round disc. The icon takes half the side.
            PaintBadge(g, _badge, _card.Glyph, fill, ink, _badge.Width / 2f, 0.5f);

            if (_title.Width > 0)
                TextRenderer.DrawText(g, _titleText, TitleFont, _title, Brand.Text, TitleFlagsFor(_titleText, _title.Width));

            if (_ageRect.Width > 0)
            {
                Font ageFont = AgeFontOf(_card);
                Color ageInk = _card.IsNew ? Brand.Accent : Brand.TextMuted;
                Rectangle text = _ageRect;
                if (_dot.Width > 0)
                {
                    using (SolidBrush b = new SolidBrush(Brand.Accent))
                        g.FillEllipse(b, _dot);
                    // The text is moved right by the dot plus DotGap, the same amount Arrange
                    // added to the stamp's width.
                    int lead = _dot.Width + S(DotGap);
                    text = new Rectangle(_ageRect.X + lead, _ageRect.Y, Math.Max(0, _ageRect.Width - lead), _ageRect.Height);
                }
                TextRenderer.DrawText(g, _age, ageFont, text, ageInk,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            if (_dismiss.Width > 0)
            {
                if (_hover == Hit.Dismiss || _pressed == Hit.Dismiss)
                {
                    // The pressed circle mixes 8% of the text colour into the neutral fill.
                    Color circle = _pressed == Hit.Dismiss ? Brand.Mix(Brand.Neutral, Brand.Text, 0.08) : Brand.Neutral;
                    using (SolidBrush b = new SolidBrush(circle))
                        g.FillEllipse(b, _dismiss);
                }
                int mark = S(DismissIcon);
                LineIcons.Draw(g, LineIcons.Glyph.X,
                    new RectangleF(_dismiss.X + (_dismiss.Width - mark) / 2f,
                        _dismiss.Y + (_dismiss.Height - mark) / 2f, mark, mark),
                    _hover == Hit.Dismiss || _pressed == Hit.Dismiss ? Brand.Text : Brand.TextMuted);
            }
        }

        /// <summary>
        /// The tile's fill — the surface colour with soft corners, no border, nothing else. Exposed so a
        /// test can run the paint over a bitmap and look at the outermost pixel.
        /// </summary>
        internal static void PaintTile(Graphics g, Rectangle r, float radius)
        {
            RectangleF box = new RectangleF(r.X, r.Y, r.Width, r.Height);
            Brand.FillRounded(g, box, radius, Brand.Surface);
        }

        /// <summary>
        /// A card's bubble colours: the kind's own pair, with the neutral grey replaced by the
        /// <c>accentSoft</c>/<c>accent</c> pair, so a notice's bubble is never a plain grey one.
        /// </summary>
        internal static void ToneOf(NoticeCard card, out Color fill, out Color ink)
        {
            fill = card == null ? Brand.Neutral : card.BadgeFill;
            ink = card == null ? Brand.Text : card.BadgeInk;
            // Compared by ARGB value, because Color equality also compares the colour's name and
            // kind, and a neutral made another way would not match.
            if (fill.ToArgb() == Brand.Neutral.ToArgb())
            {
                fill = Brand.AccentSoft;
                ink = Brand.Accent;
            }
        }

        /// <summary>
        /// Fills a bubble and its icon — the one composition each tile draws at its own sizes. A fully
        /// round disc passes a radius of half the side; a soft roundrect passes its own radius. The icon
        /// takes <paramref name="iconShare" /> of the side, centred. Exposed so a test paints a real
        /// bitmap through it and looks at the corner.
        /// </summary>
        internal static void PaintBadge(Graphics g, Rectangle r, LineIcons.Glyph glyph, Color fill, Color ink, float radius, float iconShare)
        {
            if (r.Width <= 0)
                return;
            Brand.FillRounded(g, new RectangleF(r.X, r.Y, r.Width, r.Height), radius, fill);
            float mark = r.Width * iconShare;
            LineIcons.Draw(g, glyph, new RectangleF(r.X + (r.Width - mark) / 2f, r.Y + (r.Height - mark) / 2f, mark, mark), ink);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _tip.Dispose();
            base.Dispose(disposing);
        }

        private static readonly Font TitleFont = Brand.FontBodySemibold;

        /// <summary>What a mouse-down landed on.</summary>
        internal enum Hit
        {
            None,
            Dismiss,
            Age,
        }
    }

    /// <summary>
    /// The block shown when there are no cards — a soft medallion, a plain line and a hint, drawn by
    /// hand the same as the cards are.
    /// </summary>
    internal sealed class NoticeEmptyTile : Control
    {
        /// <summary>The design-space padding above and below the block's content.</summary>
        internal const int PadY = 48;

        /// <summary>The design-space inset of the title from the rail's edges.</summary>
        internal const int PadX = 24;

        /// <summary>The design-space medallion edge.</summary>
        internal const int Badge = 56;

        /// <summary>The design-space mark inside it.</summary>
        internal const int BadgeIcon = 28;

        /// <summary>The hint's design-space measure — a short lead-in, never the card's width.</summary>
        internal const int HintMeasure = 280;

        /// <summary>The hint, with its one-letter words tied to the words after them (<see cref="NoHangingWords" />).</summary>
        internal static readonly string HintText = NoHangingWords("Здесь появятся важные сообщения о подписке и наши новости");

        /// <summary>
        /// The text with every space that follows a one-letter word made a no-break one, so a wrap never
        /// strands a one-letter word such as a preposition at the end of a line.
        /// </summary>
        internal static string NoHangingWords(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            char[] chars = text.ToCharArray();
            // The loop stops before the last character, so a trailing space is never turned into a
            // no-break one.
            for (int i = 1; i + 1 < chars.Length; i++)
            {
                bool wordStart = i == 1 || chars[i - 2] == ' ' || chars[i - 2] == '\u00A0';
                if (chars[i] == ' ' && char.IsLetter(chars[i - 1]) && wordStart)
                    chars[i] = '\u00A0';
            }
            return new string(chars);
        }

        /// <summary>Owns the DPI the block is measured in (possibly <c>null</c> before the rail exists).</summary>
        private readonly Control _owner;

        private Rectangle _badge, _title, _hint;
        private TextFormatFlags _hintFlags;

        public NoticeEmptyTile(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Name = "noticesEmpty";
            BackColor = Brand.Bg;
            AccessibleName = "Пока ничего нового";
            Size = new Size(552, 200);
        }

        /// <summary>Where the medallion is, in tile space.</summary>
        internal Rectangle BadgeBounds { get { return _badge; } }

        /// <summary>Where the title is, in tile space.</summary>
        internal Rectangle TitleBounds { get { return _title; } }

        /// <summary>Where the hint is, in tile space.</summary>
        internal Rectangle HintBounds { get { return _hint; } }

        private int S(int value)
        {
            return _owner == null || !_owner.IsHandleCreated ? value : Dpi.Scale(_owner, value);
        }

        /// <summary>The block for a width — padded above the medallion, which is centred on the rail.</summary>
        public int Arrange(int width)
        {
            int y = S(PadY);
            int badge = S(Badge);
            _badge = new Rectangle((width - badge) / 2, y, badge, badge);

            y += badge + S(16);
            int column = Math.Max(S(40), width - S(PadX) * 2);
            // The title is at least one font line tall, measured in layout pixels.
            int titleHeight = Math.Max(Dpi.ToLayout(_owner, TitleFont.Height), ContentView.MeasureTextFor(_owner, "Пока ничего нового", TitleFont, column));
            _title = new Rectangle(S(PadX), y, column, titleHeight);
            y += titleHeight + S(8);

            int hintWidth = Math.Min(column, S(HintMeasure));
            int hintHeight = ContentView.MeasureTextFor(_owner, HintText, HintFont, hintWidth);
            _hint = new Rectangle((width - hintWidth) / 2, y, hintWidth, hintHeight);
            // FlagsFor is given the width in the pixels the text is drawn in: as is once the owner
            // has a handle, otherwise scaled by the owner's factor.
            _hintFlags = ContentView.FlagsFor(HintText, HintFont, _owner != null && _owner.IsHandleCreated ? hintWidth : Dpi.Scale(hintWidth, Dpi.Factor(_owner)));
            y += hintHeight + S(PadY);
            Height = Math.Max(1, y);
            Invalidate();
            return Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            NoticeTile.PaintTile(g, ClientRectangle, S(14));
            NoticeTile.PaintBadge(g, _badge, LineIcons.Glyph.BellOff, Brand.Neutral, Brand.Text, S(12), 0.5f);
            TextRenderer.DrawText(g, "Пока ничего нового", TitleFont, _title, Brand.Text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, HintText, HintFont, _hint, Brand.TextMuted, _hintFlags | TextFormatFlags.HorizontalCenter);
        }

        private static readonly Font TitleFont = Brand.FontBodySemibold;
        private static readonly Font HintFont = Brand.FontBody;
    }

    /// <summary>
    /// A block of wrapped text drawn by hand in its own point size. Its font is the one it was
    /// measured at, so the measured and the drawn text agree.
    /// </summary>
    internal sealed class WrapText : Control
    {
        internal static string NoWidow(string text)
        {
            string glued = NoticeEmptyTile.NoHangingWords(text);
            int space = glued.LastIndexOf(' ');
            return space <= 0 || space >= glued.Length - 1 ? glued : glued.Substring(0, space) + '\u00A0' + glued.Substring(space + 1);
        }

        /// <summary>
        /// The text with its dash tied to the words before it, so a wrap never leaves a line opening
        /// with the dash. The shown copy only — the control's measure and draw both read it, so the
        /// two never diverge.
        /// </summary>
        internal static string KeepDash(string text)
        {
            // Every " —" becomes a no-break space before the dash. Null becomes empty.
            return string.IsNullOrEmpty(text) ? text ?? string.Empty : text.Replace(" \u2014", "\u00A0\u2014");
        }

        private readonly Control _owner;
        private bool _centered;
        private Font _font = Brand.FontBody;
        private Color _ink = Brand.Text;

        public WrapText(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(100, 1);
        }

        public Font TextFont
        {
            get { return _font; }
            set
            {
                _font = value ?? Brand.FontBody;
                Invalidate();
            }
        }

        public Color Ink
        {
            get { return _ink; }
            set
            {
                _ink = value;
                Invalidate();
            }
        }

        public bool Centered
        {
            get { return _centered; }
            set
            {
                _centered = value;
                Invalidate();
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        /// <summary>
        /// Measure and paint both read this one shown copy, so the measured height matches what is
        /// drawn.
        /// </summary>
        private string Shown { get { return KeepDash(Text); } }

        /// <summary>The wrapped height at a width — what the tile arranges and what the layout tests pin.</summary>
        public int Measure(int width)
        {
            // With no owner, the control itself supplies the DPI.
            return string.IsNullOrEmpty(Text) || width <= 0 ? 0
                : ContentView.MeasureTextFor(_owner ?? this, Shown, _font, width);
        }

        public int Arrange(int width)
        {
            int height = Measure(width);
            Size = new Size(Math.Max(1, width), Math.Max(1, height));
            Invalidate();
            return height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            if (string.IsNullOrEmpty(Text))
                return;
            string shown = Shown;
            TextFormatFlags flags = ContentView.FlagsFor(shown, _font, Width) | (_centered ? TextFormatFlags.HorizontalCenter : 0);
            TextRenderer.DrawText(g, shown, _font, ClientRectangle, _ink, BackColor, flags);
        }
    }

    /// <summary>
    /// The quiet row under the cards: a left-to-right flow of <see cref="FlatButtonKind.Quiet" />
    /// buttons that wraps to the next line when a line is full and is centred on each line, with an
    /// eight design-space pixel gap between buttons.
    /// </summary>
    internal sealed class QuietRow : Control
    {
        /// <summary>The design-space inset of a button's label inside its measured width.</summary>
        internal const int ButtonPad = 16;

        /// <summary>The design-space gap between buttons.</summary>
        internal const int Gap = 8;

        private readonly List<FlatButton> _buttons = new List<FlatButton>();
        private readonly Control _owner;

        public QuietRow(Control owner)
        {
            _owner = owner;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
        }

        /// <summary>Adds one button — the host adds them all, visible or not, and lets Arrange show the ones it chooses.</summary>
        public FlatButton Add(string text, EventHandler onClick)
        {
            // New buttons take the row's background, and OnBackColorChanged keeps them in step
            // afterwards.
            FlatButton b = new FlatButton { Kind = FlatButtonKind.Quiet, Text = text ?? string.Empty, BackColor = BackColor };
            if (onClick != null)
                b.Click += onClick;
            _buttons.Add(b);
            Controls.Add(b);
            return b;
        }

        /// <summary>Every button the row was given, shown or not.</summary>
        internal IList<FlatButton> Buttons { get { return _buttons.AsReadOnly(); } }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            foreach (FlatButton b in _buttons)
                b.BackColor = BackColor;
        }

        private int S(int value)
        {
            return _owner == null || !_owner.IsHandleCreated ? value : Dpi.Scale(_owner, value);
        }

        /// <summary>Lays the shown buttons out for a width and returns the height they take.</summary>
        public int Arrange(int width, IList<FlatButton> shown)
        {
            List<List<KeyValuePair<FlatButton, int>>> rows = new List<List<KeyValuePair<FlatButton, int>>>();
            List<KeyValuePair<FlatButton, int>> row = new List<KeyValuePair<FlatButton, int>>();
            int used = 0;
            const TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            foreach (FlatButton b in _buttons)
            {
                // Buttons left out of shown are hidden and take no room. A null list hides them
                // all.
                bool show = shown != null && shown.Contains(b);
                b.Visible = show;
                if (!show)
                    continue;
                int drawn = TextRenderer.MeasureText(b.Text ?? string.Empty, b.Font, new Size(int.MaxValue, int.MaxValue), flags).Width;
                // A button is never wider than the row, so a long label still fits a line of its
                // own.
                int w = Math.Min(width, Dpi.ToLayout(_owner, drawn) + S(ButtonPad) * 2);
                // A new line starts only when the line already holds a button and this one would
                // overflow. For example, at width 300, buttons of 120 give a first line of 120 + 8
                // + 120 = 248, and a third would reach 376, so it wraps.
                if (row.Count > 0 && used + S(Gap) + w > width)
                {
                    rows.Add(row);
                    row = new List<KeyValuePair<FlatButton, int>>();
                    used = 0;
                }
                used += (row.Count > 0 ? S(Gap) : 0) + w;
                row.Add(new KeyValuePair<FlatButton, int>(b, w));
            }
            if (row.Count > 0)
                rows.Add(row);

            int height = S(36);
            int y = 0;
            foreach (List<KeyValuePair<FlatButton, int>> line in rows)
            {
                int lineWidth = 0;
                foreach (KeyValuePair<FlatButton, int> kv in line)
                    lineWidth += kv.Value;
                lineWidth += S(Gap) * (line.Count - 1);
                // Each line is centred: a 248-wide line in 300 starts at 26. A line wider than the
                // row starts at 0.
                int x = Math.Max(0, (width - lineWidth) / 2);
                foreach (KeyValuePair<FlatButton, int> kv in line)
                {
                    kv.Key.Bounds = new Rectangle(x, y, kv.Value, height);
                    x += kv.Value + S(Gap);
                }
                // Lines are 36 tall with 4 between them, so two lines total 36 + 4 + 36 = 76.
                y += height + S(4);
            }
            // The gap after the last line is removed. With no shown buttons the height is 0,
            // though the control stays one pixel tall.
            int total = rows.Count == 0 ? 0 : y - S(4);
            Size = new Size(Math.Max(1, width), Math.Max(1, total));
            return total;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
        }
    }
}
