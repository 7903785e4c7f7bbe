/*
 * Shows a plan card whose child controls (title, term line, status pill, renew button,
 * alternative-term link and note) are filled from a MyPlanCardModel by Apply and placed by
 * Arrange. OnPaint draws only the rounded panel and the gem mark. Apply sets text and visibility
 * only. Arrange reads that visibility and the owner's DPI to place each child and returns the
 * height the card needs, so it should run after Apply and whenever the width changes. The button
 * and the link both raise the same RenewClicked event.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    /// <summary>Сведения для карточки тарифа: название, статус, срок, надпись кнопки продления и пояснение.</summary>
    internal sealed class MyPlanCardModel
    {
        /// <summary>
        /// Plain fields with empty-string defaults; Apply reads the Until and Note lengths, so
        /// these two are expected to stay non-null.
        /// </summary>
        public string Title = string.Empty;
        /// <summary>
        /// A null Status hides the pill; otherwise its Glyph, Text and Tone are copied into the
        /// pill.
        /// </summary>
        public MyPlanStatus Status;
        public string Until = string.Empty;
        public string RenewLabel = string.Empty;
        /// <summary>
        /// When true, the «Другой срок» link is shown.
        /// </summary>
        public bool OtherTerm;
        public string Note = string.Empty;
    }

    /// <summary>
    /// Карточка тарифа: значок, название тарифа, пилюля статуса, строка срока, кнопка продления,
    /// ссылка «Другой срок» и пояснение. При узкой карточке пилюля уходит на новую строку под
    /// названием, а ссылка -- под кнопку.
    /// </summary>
    internal sealed class MyPlanCard : Control
    {
        /// <summary>
        /// Layout sizes in unscaled pixels; Arrange and OnPaint pass them through DPI scaling
        /// before use. Mark is the square icon tile, and MarkGlyph is the gem drawn centred inside
        /// it.
        /// </summary>
        internal const int Pad = 24;
        internal const int PadV = 16;
        internal const int Mark = 40;
        internal const int MarkGlyph = 20;
        internal const int MarkGap = 16;
        internal const int TitleGap = 4;
        internal const int ButtonGap = 12;
        internal const int LinkGap = 16;
        internal const int NoteGap = 8;
        internal const int PillGap = 12;

        /// <summary>
        /// Children use the Surface colour so they blend with the rounded panel OnPaint fills,
        /// while the control's own BackColor shows only at the rounded corners.
        /// </summary>
        private readonly PlainText _title = new PlainText();
        private readonly PlainText _until = new PlainText();
        private readonly StatusPill _pill = new StatusPill();
        private readonly FlatButton _renew = new FlatButton();
        private readonly GlyphLink _other = new GlyphLink();
        private readonly Label _note = NewLabel(Brand.FontBodySmall, Brand.TextMuted);
        private MyPlanCardModel _model = new MyPlanCardModel();
        /// <summary>
        /// Set by each Arrange call: true when the pill was placed on its own row under the title.
        /// </summary>
        private bool _pillBelow;

        public MyPlanCard()
        {
            // Fully owner-drawn and double-buffered; the card is not selectable, so focus goes to
            // the button and link inside it.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new Size(568, 180);

            _title.Font = Brand.FontHeadlineSmall;
            _title.ForeColor = Brand.Text;
            _title.BackColor = Brand.Surface;
            _until.Font = Brand.FontBody;
            _until.ForeColor = Brand.TextMuted;
            _until.BackColor = Brand.Surface;
            _pill.Large = true;
            _pill.ShowDot = false;
            _pill.BackColor = Brand.Surface;
            _renew.Kind = FlatButtonKind.Primary;
            _renew.Font = Brand.FontButton;
            _renew.BackColor = Brand.Surface;
            _renew.Size = new Size(312, 44);
            // The button and the link both forward to RaiseRenew, so a subscriber cannot tell
            // which one was clicked.
            _renew.Click += (a, b) => RaiseRenew();
            _other.Text = "Другой срок";
            _other.AlignLeft = true;
            _other.BackColor = Brand.Surface;
            _other.Click += (a, b) => RaiseRenew();

            Controls.Add(_title);
            Controls.Add(_until);
            Controls.Add(_pill);
            Controls.Add(_renew);
            Controls.Add(_other);
            Controls.Add(_note);
        }

        /// <summary>
        /// Builds the note label with a fixed size that Arrange sets; mnemonics are off, so '&amp;'
        /// in the text is shown literally.
        /// </summary>
        private static Label NewLabel(Font font, Color color)
        {
            return new Label
            {
                AutoSize = false,
                Font = font,
                ForeColor = color,
                BackColor = Brand.Surface,
                UseMnemonic = false,
                TextAlign = ContentAlignment.TopLeft
            };
        }

        internal FlatButton RenewButton { get { return _renew; } }

        internal GlyphLink OtherLink { get { return _other; } }

        internal StatusPill Pill { get { return _pill; } }

        internal MyPlanCardModel Model { get { return _model; } }

        internal bool PillBelow { get { return _pillBelow; } }

        public event EventHandler RenewClicked;

        private void RaiseRenew()
        {
            // The delegate is copied before the null check, so a handler removed in between does
            // not lead to a call on null.
            EventHandler handler = RenewClicked;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public void Apply(MyPlanCardModel model)
        {
            // A null model is replaced by an empty one, which hides the term line, pill, link and
            // note.
            _model = model ?? new MyPlanCardModel();
            _title.Text = _model.Title;
            _until.Text = _model.Until;
            _until.Visible = _model.Until.Length > 0;
            // Pill content is updated only when a status is present; with none, the pill keeps its
            // old content but is hidden.
            if (_model.Status != null)
            {
                _pill.Glyph = _model.Status.Glyph;
                _pill.Set(_model.Status.Text, _model.Status.Tone);
            }
            _pill.Visible = _model.Status != null;
            _renew.Text = _model.RenewLabel;
            _other.Visible = _model.OtherTerm;
            _note.Text = _model.Note;
            _note.Visible = _model.Note.Length > 0;
            // Child positions are not recomputed here; after a visibility change the caller must
            // call Arrange again for rows to close up or open.
            Invalidate();
        }

        /// <summary>Размещает контролы карточки и отдает высоту; пилюля сдвигается на новую строку, когда в строку с названием тарифа не входит.</summary>
        public int Arrange(Control owner, int width)
        {
            // Scaling applies only once the owner has a window handle; before that, and with a
            // null owner, values pass through unchanged.
            Func<int, int> s = v => owner != null && owner.IsHandleCreated ? Dpi.Scale(owner, v) : v;
            // Returns the single-line width of the text without padding, converted by
            // Dpi.ToLayout.
            Func<string, Font, int> measure = (text, font) =>
                Dpi.ToLayout(owner, TextRenderer.MeasureText(text ?? string.Empty, font,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width);

            // Example with unscaled values and width 568: left 24, edge 16, textLeft 24 + 40 + 16
            // = 80, textWidth 544.
            int left = s(Pad);
            int edge = s(PadV);
            int textLeft = left + s(Mark + MarkGap);
            int textWidth = width - left;
            // Пилюля встает в строку с названием, только если рядом с однострочным названием
            // для нее хватает места; иначе она опускается под название.
            int pillWidth = _pill.Visible ? _pill.Width : 0;
            int pillHeight = s(28);
            // Holds the title's single-line text width as returned by measure.
            int nameHeight = measure(_title.Text, _title.Font);
            // Example: title text 250 wide and pill 100 wide give 80 + 250 + 12 + 100 + 4 = 446 ≤
            // 544, so the pill stays on the title row.
            bool belowForName = _pill.Visible && textLeft + nameHeight + s(PillGap) + pillWidth + s(4) > textWidth;
            _pillBelow = belowForName;
            // With the pill inline, the title loses the pill width and gap: 544 - 100 - 12 = 432,
            // giving a title box 432 - 80 = 352 wide.
            int titleWidth = _pillBelow || !_pill.Visible ? textWidth : textWidth - pillWidth - s(PillGap);
            int y = edge;

            // Title height comes from wrapped measurement at the box width, so a long name can
            // take several lines.
            int titleHeight = PlainText.MeasureFor(owner, _title.Text, _title.Font, titleWidth - textLeft);
            _title.SetBounds(textLeft, y, titleWidth - textLeft, titleHeight);
            if (_pill.Visible && !_pillBelow)
            {
                // The inline pill is right-aligned to textWidth; Max(0, …) keeps it from rising
                // above the title's top.
                _pill.Location = new Point(textWidth - pillWidth,
                    y + Math.Max(0, (Math.Min(titleHeight, s(28)) - pillHeight) / 2));
            }
            y += titleHeight;

            // The term line is one font height tall and as wide as the title box.
            if (_until.Visible)
            {
                y += s(TitleGap);
                int untilHeight = Dpi.ToLayout(owner, _until.Font.Height);
                _until.SetBounds(textLeft, y, titleWidth - textLeft, untilHeight);
                y += untilHeight;
            }

            // A pill moved below goes under the term line at textLeft, after an 8-unit gap.
            if (_pill.Visible && _pillBelow)
            {
                y += s(8);
                _pill.Location = new Point(textLeft, y);
                y += pillHeight;
            }

            // Keeps the button row below the 40-unit icon tile even when the text block is shorter
            // than the tile.
            y = Math.Max(y, edge + s(Mark));
            y += s(ButtonGap);

            // The button is 312 wide unless the card minus both side pads is narrower (568 - 48 =
            // 520, so 312 here).
            int renewWidth = Math.Min(s(312), width - left * 2);
            int otherWidth = _other.Visible ? Dpi.ToLayout(owner, _other.ContentWidth()) + s(4) : 0;
            // The link shares the button row only if button, gap and link fit within textWidth: 24
            // + 312 + 16 + 94 = 446 ≤ 544 for a 94-wide link.
            bool linkOnRow = _other.Visible && left + renewWidth + s(16) + otherWidth <= textWidth;
            _renew.SetBounds(left, y, renewWidth, s(44));

            if (_other.Visible)
            {
                if (linkOnRow)
                {
                    // The 36-tall link is centred on the 44-tall button, (44 - 36) / 2 = 4 below
                    // its top.
                    _other.SetBounds(left + renewWidth + s(16),
                        y + (s(44) - s(36)) / 2, otherWidth, s(36));
                    y += s(44);
                }
                else
                {
                    // Otherwise the link gets its own row: 44 for the button plus a 4 gap, then 36
                    // for the link.
                    y += s(48);
                    _other.SetBounds(left, y, otherWidth, s(36));
                    y += s(36);
                }
            }
            else
            {
                y += s(44);
            }

            if (_note.Visible)
            {
                y += s(NoteGap);
                // The note wraps across the full inner width and starts at left, not textLeft.
                int noteHeight = ContentView.MeasureTextFor(owner, _note.Text, _note.Font, width - left * 2);
                _note.SetBounds(left, y, width - left * 2, noteHeight);
                y += noteHeight;
            }

            // Adds the bottom padding; Arrange does not change the card's own Height, so the
            // caller applies this value.
            return y + edge;
        }

        /// <summary>
        /// Exposes the last Arrange result for the title and term line.
        /// </summary>
        internal Rectangle TitleBounds
        {
            get { return _title.Bounds; }
        }

        internal Rectangle UntilBounds
        {
            get { return _until.Bounds; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Rounded Surface panel over the Bg clear, so only the corners show Bg.
            Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), Dpi.Scale(this, 14), Brand.Surface);

            int left = Dpi.Scale(this, Pad);
            int markSize = Dpi.Scale(this, Mark);
            // The tile uses the same left and top padding as Arrange, and textLeft begins MarkGap
            // to its right.
            RectangleF mark = new RectangleF(left, Dpi.Scale(this, PadV), markSize, markSize);
            Brand.FillRounded(g, mark, Dpi.Scale(this, 10), Brand.PrimaryContainer);
            int glyph = Dpi.Scale(this, MarkGlyph);
            LineIcons.Draw(g, LineIcons.Glyph.Gem, new RectangleF(mark.X + (markSize - glyph) / 2f, mark.Y + (markSize - glyph) / 2f, glyph, glyph), Brand.Accent);
        }
    }
}
