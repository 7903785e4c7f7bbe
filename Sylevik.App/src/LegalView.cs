/*
 * A legal document viewer: LegalView shows either the offer or the privacy policy, chosen by a
 * two-option segmented switch, above an optional centered "effective from" pill, the document
 * text, and a note shown when the text is not from the server. LegalDialog hosts the view in a
 * modal shell with its own scrolling. When the switch changes, the view only updates its kind and
 * raises KindChanged. The dialog then reloads the view, retitles itself, runs Relayout and scrolls
 * back to the top. Reload must run before Arrange, because Arrange reads the effective label and
 * the server flag that Reload sets.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App {
    /// <summary>Правовые документы: сегментированный переключатель «Оферта» / «Политика конфиденциальности».</summary>
    internal sealed class LegalView : Control {
        private readonly Control _owner;
        private readonly ContentStore _store;
        private readonly SegmentedChoice _switch;
        private readonly ContentView _text;
        private readonly WrapText _copyNote;
        private LegalKind _kind;
        private ContentDoc _doc;
        private bool _fromServer;
        private string _effective = string.Empty;
        /// <summary>
        /// Set by Arrange, but OnPaint uses it only as a flag (width above zero) and rebuilds the
        /// pill rectangle itself at paint time.
        /// </summary>
        private Rectangle _pill;

        public event EventHandler KindChanged;

        public LegalView(Control owner, ContentStore store, LegalKind kind) : base() {
            _owner = owner;
            _store = store;
            _kind = kind;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            _switch = new SegmentedChoice { BackColor = Brand.Bg, FitToText = true };
            _switch.SetOptions("Оферта", "Политика конфиденциальности");
            // Индекс = значение LegalKind: 0 — оферта, 1 — политика. Порядок опций выше — фиксированный.
            _switch.SelectedIndex = _kind == LegalKind.Offer ? 0 : 1;
            // Does not call Reload; the KindChanged subscriber must do that, otherwise Doc and the
            // text still show the previous document.
            _switch.SelectedChanged += (a, b) => {
                _kind = _switch.SelectedIndex == 0 ? LegalKind.Offer : LegalKind.Privacy;
                var h = KindChanged;
                if (h != null) h(this, EventArgs.Empty);
            };
            Controls.Add(_switch);
            _text = new ContentView { BackColor = Brand.Bg };
            Controls.Add(_text);
            _copyNote = new WrapText(owner) {
                Text = "Показана копия, сохранённая в программе: связи с сервером нет. Действующая редакция появится, когда связь восстановится.",
                TextFont = Brand.FontBodySmall, Ink = Brand.TextMuted, BackColor = Brand.Bg
            };
            Controls.Add(_copyNote);
            // Loaded in the constructor so Doc is already valid right after construction;
            // LegalDialog reads it for its title immediately.
            Reload();
        }

        public LegalKind Kind { get { return _kind; } }
        public ContentDoc Doc { get { return _doc; } }
        internal bool FromServer { get { return _fromServer; } }
        internal string EffectiveLabel { get { return _effective; } }
        internal string[] SwitchOptions { get { return _switch.Options; } }

        /// <summary>
        /// Дата «действует с» для предпросмотра; используется, когда в самом документе её нет.
        /// </summary>
        internal DateTime? PreviewEffectiveFrom { get; set; }

        /// <summary>Текст и строка «действует с» — по последнему известному состоянию документа.</summary>
        public void Reload() {
            // The out flag records whether the document came from the server; Arrange shows the
            // copy note only when it is false.
            _doc = LegalForm.DocFor(_store, _kind, out _fromServer);
            _text.SetBlocks(_doc.Blocks);
            // The document's own date wins; PreviewEffectiveFrom is only a fallback. Arrange draws
            // no pill when the resulting label is empty.
            var effective = _doc.EffectiveFromUtc ?? PreviewEffectiveFrom;
            _effective = LegalForm.EffectiveText(effective);
            Invalidate();
        }

        /// <summary>
        /// Before the owner has a handle, design values pass through unchanged, so S(40) returns
        /// 40.
        /// </summary>
        private int S(int value) { return _owner != null && _owner.IsHandleCreated ? Dpi.Scale(_owner, value) : value; }
        private int MeasureText(int width) {
            var f = Dpi.Factor(_owner);
            // Measures directly when the factor is 1 within 0.0001, when simulating, or once the
            // owner has a handle. Otherwise it measures at the width scaled by the factor and
            // converts the height back to design units.
            if ((f <= 1.0001f && f >= 0.9999f) || Dpi.Simulating || (_owner != null && _owner.IsHandleCreated))
                return _text.Measure(width);
            return Dpi.ToDesign(_text.Measure(Dpi.Scale(width, f)), f);
        }

        /// <summary>
        /// Stacks the switch, a 16 gap, the optional pill plus another 16 gap, the text, and the
        /// optional note, then returns the total height. With unscaled values the text starts at
        /// y=100 when a pill is shown and at 56 without one.
        /// </summary>
        public int Arrange(int width) {
            // The switch is centered at its preferred fitted width, but is never wider than the
            // available width.
            int innerWidth = Math.Min(width, Dpi.ToLayout(_owner, _switch.PreferredFitWidth));
            int switchHeight = S(40);
            _switch.Bounds = new Rectangle((width - innerWidth) / 2, 0, innerWidth, switchHeight);
            int y = switchHeight + S(16);
            _pill = Rectangle.Empty;
            if (_effective.Length > 0) {
                int w = Dpi.ToLayout(_owner, TextRenderer.MeasureText(_effective, Brand.FontPill,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width) + S(12) * 2;
                int h = S(28);
                _pill = new Rectangle((width - w) / 2, y, w, h);
                y += h + S(16);
            }
            int textHeight = MeasureText(width);
            // The bounds height is kept at least 1 for empty text, while y advances by the
            // measured height.
            _text.Bounds = new Rectangle(0, y, width, Math.Max(1, textHeight));
            y += textHeight;
            if (!_fromServer) {
                y += S(16);
                _copyNote.Location = new Point(0, y);
                y += _copyNote.Arrange(width);
                _copyNote.Visible = true;
            } else {
                _copyNote.Visible = false;
            }
            Size = new Size(Math.Max(1, width), Math.Max(1, y));
            Invalidate();
            return y;
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Draws only when Arrange reserved a pill and a label exists.
            if (_pill.Width <= 0 || _effective.Length == 0) return;
            int w = TextRenderer.MeasureText(g, _effective, Brand.FontPill, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + Dpi.Scale(this, 12) * 2;
            int h = Dpi.Scale(this, 28);
            // Placed 16 below the switch's current bottom using this control's own scaling,
            // matching the position Arrange reserved.
            var r = new Rectangle((Width - w) / 2, _switch.Bottom + Dpi.Scale(this, 16), w, h);
            Color border, fill;
            StatusPill.Colors(PillTone.Neutral, out border, out fill);
            Brand.DrawPill(g, r, _effective, Brand.FontPill, border, fill, false);
        }
    }

    /// <summary>Большой модальный документ без вкладок: сегментированный переключатель и прокрутка в самом документе.</summary>
    internal sealed class LegalDialog : DialogShell {
        internal const int DocViewportHeight = 420; // Большой носитель правового текста внутри модального документа.

        private readonly LegalView _view;

        internal LegalDialog(ContentStore store, LegalKind kind) : base() {
            ShellWidth = 576;
            // The dialog is passed as owner, so the view's scaling and measuring follow the
            // dialog's DPI.
            _view = new LegalView(this, store, kind) { Location = Point.Empty, BackColor = Brand.Bg };
            ShellTitle = WrapText.NoWidow(LegalForm.HeadingOf(_view.Doc, kind));
            Text = "Sylevik — " + LegalForm.TitleOf(kind);
            ShellBody.Content.Controls.Add(_view);
            // This preliminary arrangement uses BodyWidth; the real one happens in Relayout once
            // the handle exists.
            _view.Arrange(BodyWidth);
            SetBodyHeight(DocViewportHeight);
            _view.KindChanged += (a, b) => {
                // Reload has to come first so the title, the label and Arrange all see the newly
                // selected document.
                _view.Reload();
                ShellTitle = WrapText.NoWidow(LegalForm.HeadingOf(_view.Doc, _view.Kind));
                Text = "Sylevik — " + LegalForm.TitleOf(_view.Kind);
                Relayout();
                ShellBody.ScrollToTop();
            };
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        internal LegalView View { get { return _view; } }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            Relayout();
            // Стартовый фокус не должен показывать пункт переключателя подсвеченным: переключатель
            // выбирает документ, а не стартовый фокус.
            if (ActiveControl is SegmentedChoice) { ActiveControl = null; Focus(); }
        }

        private void Relayout() {
            // Before the handle exists there is no real viewport width to lay out against.
            if (!IsHandleCreated) return;
            // Сначала разложить оболочку, затем документ — по реальной ширине области прокрутки.
            bool ownerMoved = CardRect.Width > 0 && CardRect.Size != ClientSize;
            ShellLayout();
            int width = ShellBody.ViewportWidth;
            // The view's returned height becomes the scroll content height.
            ShellBody.SetContentHeight(_view.Arrange(width));
            if (ownerMoved) PlaceOver(Bounds);
        }

        internal static void Open(IWin32Window owner, ContentStore store, LegalKind kind) {
            // The dialog is disposed when the modal loop returns.
            using (var dialog = new LegalDialog(store, kind)) dialog.ShowDialog(owner);
        }

        internal static LegalDialog CreateForPreview(string state) {
            // The match is case-insensitive; any other state, including null, opens the offer. The
            // store is null here.
            return new LegalDialog(null, string.Equals(state, "privacy", StringComparison.OrdinalIgnoreCase)
                    ? LegalKind.Privacy : LegalKind.Offer);
        }
    }
}
