using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // The legal document as its own window: "Оферта" or "Политика
    // конфиденциальности". The body comes from ContentStore when the server
    // has the page, else from the built-in text. A borderless sheet with its
    // own title bar; Esc closes it, and the store's updates re-render it.
    public sealed class LegalForm : Form
    {
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int MaxWindowHeight = 672;

        private readonly ContentStore _store;
        private ScrollHost _scroll;
        private TitleBar _bar;
        private WrapText _title;
        private LegalView _view;

        public LegalForm(ContentStore store, LegalKind kind)
        {
            _store = store;
            Build(kind);
            // After Build, so the design scale applies to the built layout.
            Dpi.ApplyDesignScale(this);
        }

        // ?screen=legal for design comparison: the shipped text, with a store
        // that has no API behind it.
        internal static LegalForm CreateForPreview(string demo)
        {
            // Anything but "privacy", null included, opens the offer.
            bool privacy = string.Equals(demo, "privacy", StringComparison.OrdinalIgnoreCase);
            var form = new LegalForm(new ContentStore(null, false),
                                     privacy ? LegalKind.Privacy : LegalKind.Offer);

            // A fixed effective date, so the preview shows a sample edition line.
            form._view.PreviewEffectiveFrom = new DateTime(2026, 8, 16, 0, 0, 0, DateTimeKind.Utc);
            return form;
        }

        internal LegalKind Kind { get { return _view.Kind; } }
        internal LegalView View { get { return _view; } }

        private void Build(LegalKind kind)
        {
            // All sizes here are written for 96 DPI, and WinForms scales them to the monitor's
            // DPI.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding keeps docked children off the frame drawn in OnPaint.
            Padding = new Padding(1);
            // Lets OnKeyDown see Esc while a child control has focus.
            KeyPreview = true;

            // 420 is on the design clock; LayoutContent sets the real height.
            ClientSize = new Size(S(WindowWidth), S(420));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            // A sheet has no minimize button and no section title.
            _bar = new TitleBar { ShowMinimize = false, TitleMode = SectionTitleMode.None };
            _bar.CloseRequested += delegate { Close(); };
            // Added after the fill-docked host. WinForms docks from the last-added control, so a
            // docked bar claims its edge before the host fills the rest.
            Controls.Add(_bar);

            // The heading is a WrapText (NoWidow applied): "Политика
            // конфиденциальности" is exactly the two-word case it names.
            _title = new WrapText(this)
            {
                TextFont = Brand.FontHeadlineSmall,
                Centered = true,
            };
            _scroll.Content.Controls.Add(_title);

            _view = new LegalView(this, _store, kind) { BackColor = Brand.Bg };
            // The view can switch between offer and privacy in place. The window then re-renders
            // and returns to the top of the new document.
            _view.KindChanged += delegate
            {
                RefreshAll();
                _scroll.ScrollToTop();
            };
            _scroll.Content.Controls.Add(_view);
        }

        // The content column's width on the design clock.
        private static int ColumnWidth() { return 552; }

        // ---- content ------------------------------------------------------

        // The server's document when it has the page, else the built-in
        // text; "fromServer" tells the caller which one it got.
        internal static ContentDoc DocFor(ContentStore store, LegalKind kind,
                                                 out bool fromServer)
        {
            // Any kind other than Offer reads the privacy key.
            string key = kind == LegalKind.Offer ? "legal_offer" : "legal_privacy";
            ContentDoc doc = store == null ? null : store.Doc(key);
            // A server document with no blocks counts as absent, so an empty page never replaces
            // the built-in text.
            if (doc != null && doc.Blocks != null && doc.Blocks.Count > 0)
            {
                fromServer = true;
                return doc;
            }
            fromServer = false;

            return kind == LegalKind.Offer ? LegalTexts.OfferDoc()
                                           : LegalTexts.PrivacyDoc();
        }

        internal static string TitleOf(LegalKind kind)
        {
            return kind == LegalKind.Offer ? "Оферта" : "Политика конфиденциальности";
        }

        // The document's own title when there is one, else TitleOf, so a
        // corrected title on the server reaches the heading.
        internal static string HeadingOf(ContentDoc doc, LegalKind kind)
        {
            // An empty title falls back as well.
            return doc == null || string.IsNullOrEmpty(doc.Title) ? TitleOf(kind) : doc.Title;
        }

        // "Действует с 16 августа 2026" in local time, empty for null.
        internal static string EffectiveText(DateTime? effectiveFromUtc)
        {
            if (effectiveFromUtc == null) return string.Empty;
            // Utc and Unspecified values both go through ToLocalTime, which treats Unspecified as
            // UTC.
            DateTime local = effectiveFromUtc.Value.Kind == DateTimeKind.Local
                ? effectiveFromUtc.Value : effectiveFromUtc.Value.ToLocalTime();
            // The preview's 16 August 2026 00:00 UTC reads "16 августа" east of Greenwich, but "15
            // августа" west of it.
            return "Действует с "
                 + local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture)
                 + " " + MonthsGenitive[local.Month - 1]
                 + " " + local.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private void RefreshAll()
        {
            // Guards a call made before Build has created the view.
            if (_view == null) return;
            _view.Reload();
            Text = "Sylevik — " + TitleOf(_view.Kind);
            _bar.Text = TitleOf(_view.Kind);
            _title.Text = WrapText.NoWidow(HeadingOf(_view.Doc, _view.Kind));
            LayoutContent();
        }

        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutContent()
        {
            int w = S(ColumnWidth());
            int px = S(Pad);
            int y = S(8);

            int td = _title.Arrange(w);

            // The heading takes at least two lines' height, bottom-aligned in it.
            int lineH = Math.Max(td, ContentView.MeasureTextFor(this, "Ag\nAg",
                                         _title.TextFont, w));
            _title.Location = new Point(px, y + (lineH - td));
            y += lineH + S(12);

            int vh = _view.Arrange(w);
            _view.Location = new Point(px, y);
            y += vh + S(16);

            _scroll.SetContentHeight(y);

            // The window fits its content (title bar, then the padded content);
            // the body scrolls only when the window's ceiling is reached.
            int want = S(44) + y + Padding.Vertical;
            // At factor 1, content ending at y = 500 asks for 44 + 500 + 2 = 546. Beyond 672 the
            // window stops growing and the body scrolls.
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), want));
        }

        // ---- lifecycle ----------------------------------------------------

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshAll();

            // Subscribed after the first RefreshAll.
            if (_store != null) _store.Changed += OnStoreChanged;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribed so the store keeps no reference to a closed form.
            if (_store != null) _store.Changed -= OnStoreChanged;
            base.OnFormClosed(e);
        }

        private void OnStoreChanged(object sender, EventArgs e)
        {
            if (IsDisposed || !IsHandleCreated) return;
            // BeginInvoke posts the re-render to the UI thread, whichever thread raised Changed.
            try { BeginInvoke(new MethodInvoker(ContentUpdated)); }
            catch (Exception) { /* swallowed */ }
        }

        // The server's offer or privacy text landing while this form is open
        // re-renders it: the views re-read the store's own document, and the
        // title follows it.
        public void ContentUpdated()
        {
            // Checked again because the form can close between the post and the run.
            if (IsDisposed || !IsHandleCreated) return;
            RefreshAll();
        }

        // The wheel scrolls the body when the cursor is over it.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel is consumed only when the body actually scrolled. Otherwise the form's
            // default handling runs.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppressed so the Esc character does not also reach the focused child.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel) return; // a child-window preview draws no frame
            // The one-pixel frame sits in the padding set in Build.
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        private static readonly string[] MonthsGenitive = new string[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря",
        };
    }
}
