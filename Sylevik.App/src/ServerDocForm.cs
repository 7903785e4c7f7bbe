/*
 * Shows one server-supplied content document (the "site" slot or any other slot) in a borderless
 * dialog: a heading with title and lead, the body blocks, up to four buttons, an optional browser
 * note and a result line. The constructor reads the document from the ContentStore and builds the
 * controls once. RefreshAll then fills them from _doc, and LayoutContent positions them and
 * resizes the window, so RefreshAll must follow Build. Button clicks raise ActionRequested with
 * the block, except in preview mode, where no event is raised. ContentUpdated reloads the document
 * and runs RefreshAll again; the static helpers split a document into title, lead, body and
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using AppUiDpi = Sylevik.App.Ui.Dpi;
using AppUiLineIcons = Sylevik.App.Ui.LineIcons;

namespace Sylevik.App
{
    public sealed class ServerDocForm : Form
    {
        private const int WindowWidth = 600;
        private const int MaxWindowHeight = 672;
        /// <summary>
        /// ButtonBlocks keeps only the first MaxButtons button blocks and drops the rest.
        /// </summary>
        internal const int MaxButtons = 4;
        /// <summary>
        /// Column width in design pixels for the site slot; every other slot uses 568.
        /// </summary>
        internal const int SiteColumn = 396;
        internal const int SiteMark = 56;
        internal const string Device2Title = "Второе устройство";
        internal const string SiteTitle = "Наш сайт";
        internal const string OpensInBrowserText = "Откроется в браузере";
        internal const string PreviewNoBrowserText = "Предпросмотр интерфейса: браузер не открываем.";
        internal const string BlockedLinkText = "Ссылка не открыта: адрес не из нашего списка.";
        /// <summary>
        /// The preview constants are JSON member fragments, not complete objects, and are only
        /// valid once placed inside a "docs" object.
        /// </summary>
        internal const string PreviewDevice2DocJson = "\"device2\":{\"id\":\"d:4\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Второе устройство\",\"blocks\":[{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Одна подписка Sylevik работает на нескольких устройствах сразу — на втором компьютере, телефоне или телевизоре.\"},{\"id\":\"pc\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Второй компьютер: установите Sylevik с сайта, откройте «Уже покупали? Войти» и войдите тем же e-mail — подписка подтянется сама.\"},{\"id\":\"phone\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Телефон или телевизор: на вкладке «Установить на телефон» есть QR-код и пошаговая инструкция.\"},{\"id\":\"limit\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Сколько устройств входит в тариф и какие сейчас подключены — в разделе «Профиль». Лишнее устройство можно отвязать там же.\"},{\"id\":\"to_phone\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Установить на телефон или ТВ\",\"action\":\"open_phone\"},{\"id\":\"to_profile\",\"kind\":\"button\",\"style\":\"secondary\",\"label\":\"Мои устройства\",\"action\":\"open_profile\"}]}";
        internal const string PreviewSiteDocJson = "\"site\":{\"id\":\"d:5\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Наш сайт\",\"blocks\":[{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"На сайте — тарифы, ответы на частые вопросы и новости Sylevik.\"},{\"id\":\"go\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Открыть sylevik.example\",\"action\":\"open_url\",\"url\":\"https://sylevik.example/?from=app\"}]}";
        /// <summary>
        /// Holds both preview docs as two members of one object, device2 first, then site.
        /// </summary>
        internal const string PreviewDocsJson = "\"device2\":{\"id\":\"d:4\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Второе устройство\",\"blocks\":[{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Одна подписка Sylevik работает на нескольких устройствах сразу — на втором компьютере, телефоне или телевизоре.\"},{\"id\":\"pc\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Второй компьютер: установите Sylevik с сайта, откройте «Уже покупали? Войти» и войдите тем же e-mail — подписка подтянется сама.\"},{\"id\":\"phone\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Телефон или телевизор: на вкладке «Установить на телефон» есть QR-код и пошаговая инструкция.\"},{\"id\":\"limit\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Сколько устройств входит в тариф и какие сейчас подключены — в разделе «Профиль». Лишнее устройство можно отвязать там же.\"},{\"id\":\"to_phone\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Установить на телефон или ТВ\",\"action\":\"open_phone\"},{\"id\":\"to_profile\",\"kind\":\"button\",\"style\":\"secondary\",\"label\":\"Мои устройства\",\"action\":\"open_profile\"}]},\"site\":{\"id\":\"d:5\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Наш сайт\",\"blocks\":[{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"На сайте — тарифы, ответы на частые вопросы и новости Sylevik.\"},{\"id\":\"go\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Открыть sylevik.example\",\"action\":\"open_url\",\"url\":\"https://sylevik.example/?from=app\"}]}";

        private readonly ContentStore _store;
        private readonly string _slot;
        private readonly bool _preview;
        /// <summary>
        /// _buttons and _buttonBlocks are filled and cleared together in BuildButtons, so index i
        /// in one matches index i in the other.
        /// </summary>
        private readonly List<FlatButton> _buttons = new List<FlatButton>();
        private readonly List<ContentBlock> _buttonBlocks = new List<ContentBlock>();

        private ContentDoc _doc;
        private ScrollHost _scroll;
        private G2Heading _heading;
        private G2Tile _tile;
        private ContentView _view;
        private G2Text _note;
        private G2Text _resultLine;

        public event EventHandler<ServerDocActionEventArgs> ActionRequested;

        /// <summary>
        /// Public entry point, which always builds a live form that raises ActionRequested on
        /// clicks.
        /// </summary>
        public ServerDocForm(ContentStore store, string slot)
            : this(store, slot, false)
        {
        }

        /// <summary>
        /// A null slot becomes the empty string, which gives the non-site layout and the "second
        /// device" fallback title. Build runs with the document already loaded, because the window
        /// title and the heading mark depend on it.
        /// </summary>
        private ServerDocForm(ContentStore store, string slot, bool preview)
        {
            _store = store;
            _slot = slot ?? string.Empty;
            _preview = preview;
            _doc = CurrentDoc();
            Build();
            AppUiDpi.ApplyDesignScale(this);
        }

        public string Slot { get { return _slot; } }

        /// <summary>
        /// Only the exact, case-sensitive slot "site" selects the site layout; every other value,
        /// including the empty string, gets the tile layout.
        /// </summary>
        private bool IsSite { get { return string.Equals(_slot, "site", StringComparison.Ordinal); } }

        internal List<string> ButtonLabels
        {
            get
            {
                List<string> labels = new List<string>();
                foreach (FlatButton button in _buttons)
                {
                    labels.Add(button.Text);
                }
                return labels;
            }
        }

        internal List<FlatButtonKind> ButtonKinds
        {
            get
            {
                List<FlatButtonKind> kinds = new List<FlatButtonKind>();
                foreach (FlatButton button in _buttons)
                {
                    kinds.Add(button.Kind);
                }
                return kinds;
            }
        }

        /// <summary>
        /// Gives the note text only when the note would be shown, using the same rule as
        /// LayoutContent.
        /// </summary>
        internal string NoteText { get { return OpensInBrowser(_slot, _buttonBlocks) ? OpensInBrowserText : string.Empty; } }

        internal string StatusText { get { return _resultLine == null ? string.Empty : (_resultLine.Text ?? string.Empty); } }

        internal G2Heading Heading { get { return _heading; } }

        internal IList<FlatButton> Buttons { get { return _buttons.AsReadOnly(); } }

        /// <summary>
        /// Lets tests click a button by position; an out-of-range index does nothing.
        /// </summary>
        internal void PressButton(int index)
        {
            if (index >= 0 && index < _buttonBlocks.Count)
            {
                OnButtonClick(_buttonBlocks[index]);
            }
        }

        /// <summary>
        /// Builds a preview-mode form from a raw envelope body. In this mode clicks never reach
        /// ActionRequested, and an open_url click only writes a line into the result area.
        /// </summary>
        internal static ServerDocForm CreateForTest(string slot, string body)
        {
            ContentStore store = new ContentStore(null, false);
            store.Apply(body, null);
            ServerDocForm form = new ServerDocForm(store, slot, true);
            form.RefreshAll();
            return form;
        }

        /// <summary>
        /// The empty handler keeps the invocation list non-null. The demo value "copied", compared
        /// after trimming and lowercasing, pre-fills the result line with a warning, and RefreshAll
        /// then lays it out.
        /// </summary>
        internal static ServerDocForm CreateForPreview(string slot, string demo)
        {
            ContentStore store = new ContentStore(null, false);
            store.Apply(PreviewEnvelopeJson(slot), null);
            ServerDocForm form = new ServerDocForm(store, slot, true);
            form.ActionRequested += delegate { };
            if ((demo ?? string.Empty).Trim().ToLowerInvariant() == "copied")
            {
                form.ShowResult("Браузер не открылся. Ссылка скопирована — вставьте её в адресную строку браузера.", Brand.Warn);
            }
            form.RefreshAll();
            return form;
        }

        /// <summary>
        /// Wraps one preview doc in an envelope with rev 11, ttlS 900 and an empty feed. The "site"
        /// slot gets the site doc; any other slot gets the device2 doc.
        /// </summary>
        internal static string PreviewEnvelopeJson(string slot)
        {
            string doc = string.Equals(slot, "site", StringComparison.Ordinal) ? PreviewSiteDocJson : PreviewDevice2DocJson;
            return "{\"rev\":11,\"ttlS\":900,\"feed\":[],\"docs\":{" + doc + "}}";
        }

        /// <summary>
        /// Inserts both preview docs right after the first "docs":{ marker, ahead of the docs
        /// already there. If the input is null or has no marker, a new envelope holding only the
        /// two preview docs is returned.
        /// </summary>
        internal static string WithPreviewDocs(string envelopeJson)
        {
            int marker = envelopeJson == null ? -1 : envelopeJson.IndexOf("\"docs\":{", StringComparison.Ordinal);
            if (marker < 0)
            {
                return "{\"rev\":11,\"ttlS\":900,\"feed\":[],\"docs\":{" + PreviewDevice2DocJson + "," + PreviewSiteDocJson + "}}";
            }
            return envelopeJson.Substring(0, marker + "\"docs\":{".Length) + PreviewDocsJson + "," +
                envelopeJson.Substring(marker + "\"docs\":{".Length);
        }

        private ContentDoc CurrentDoc()
        {
            // Returns null when the form has no store; the callers then fall back to default
            // titles and empty content.
            return _store == null ? null : _store.Doc(_slot);
        }

        public static bool HasContent(ContentDoc doc)
        {
            // A document with a null or empty block list counts as having no content.
            return doc != null && doc.Blocks != null && doc.Blocks.Count > 0;
        }

        public static string FallbackTitle(string slot)
        {
            return string.Equals(slot, "site", StringComparison.Ordinal) ? SiteTitle : Device2Title;
        }

        /// <summary>
        /// A missing or whitespace-only title falls back to the slot's default title; any other
        /// title is trimmed.
        /// </summary>
        public static string TitleOf(string slot, ContentDoc doc)
        {
            string title = doc == null ? null : doc.Title;
            return string.IsNullOrEmpty(title) || title.Trim().Length == 0 ? FallbackTitle(slot) : title.Trim();
        }

        /// <summary>
        /// The first Lead block with text wins, wherever it appears in the list. Otherwise the
        /// first Text block is used. For example, [Text "a", Lead "b"] gives "b", and [Button, Text
        /// " a "] gives "a". Blocks with no text and all other kinds are skipped.
        /// </summary>
        public static string HintOf(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null)
            {
                return string.Empty;
            }
            string firstText = null;
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block == null || string.IsNullOrEmpty(block.Text))
                {
                    continue;
                }
                if (block.Kind == ContentBlockKind.Lead)
                {
                    return block.Text.Trim();
                }
                if (firstText == null && block.Kind == ContentBlockKind.Text)
                {
                    firstText = block.Text.Trim();
                }
            }
            return firstText ?? string.Empty;
        }

        /// <summary>
        /// Returns the first Lead block even when its text is empty, unlike HintOf.
        /// </summary>
        public static ContentBlock LeadOf(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null)
            {
                return null;
            }
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block != null && block.Kind == ContentBlockKind.Lead)
                {
                    return block;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps every non-null block except buttons, in document order, with lead blocks included.
        /// </summary>
        public static List<ContentBlock> VisibleBlocks(ContentDoc doc)
        {
            List<ContentBlock> result = new List<ContentBlock>();
            if (doc == null || doc.Blocks == null)
            {
                return result;
            }
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block != null && block.Kind != ContentBlockKind.Button)
                {
                    result.Add(block);
                }
            }
            return result;
        }

        /// <summary>
        /// Removes only the first lead, which the heading shows, and keeps any later Lead blocks in
        /// the body. For example, [Lead, Text, Lead] gives [Text, Lead].
        /// </summary>
        public static List<ContentBlock> BodyBlocks(ContentDoc doc)
        {
            ContentBlock lead = LeadOf(doc);
            List<ContentBlock> result = VisibleBlocks(doc);
            if (lead != null)
            {
                result.Remove(lead);
            }
            return result;
        }

        public static List<ContentBlock> ButtonBlocks(ContentDoc doc)
        {
            List<ContentBlock> result = new List<ContentBlock>();
            if (doc == null || doc.Blocks == null)
            {
                return result;
            }
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block != null && block.Kind == ContentBlockKind.Button && result.Count < MaxButtons)
                {
                    result.Add(block);
                }
            }
            return result;
        }

        /// <summary>
        /// Matches only when the document has exactly one block, and that block is an open_url
        /// button with a non-empty Url. A document with a lead and a button returns null.
        /// </summary>
        public static ContentBlock SingleOpenUrlButton(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null || doc.Blocks.Count != 1)
            {
                return null;
            }
            ContentBlock block = doc.Blocks[0];
            return block != null && block.Kind == ContentBlockKind.Button
                && string.Equals(block.Action, "open_url", StringComparison.Ordinal)
                && !string.IsNullOrEmpty(block.Url) ? block : null;
        }

        /// <summary>
        /// Checks only the first button's Url and only for the site slot, so another slot never
        /// shows the browser note.
        /// </summary>
        internal static bool OpensInBrowser(string slot, List<ContentBlock> buttons)
        {
            return string.Equals(slot, "site", StringComparison.Ordinal) && buttons != null && buttons.Count > 0
                && !string.IsNullOrEmpty(buttons[0].Url);
        }

        /// <summary>
        /// Sets up the window and the control tree once, without placing anything. Positions and
        /// the final client size are set later by LayoutContent; the 360 height is only a starting
        /// value.
        /// </summary>
        private void Build()
        {
            string title = TitleOf(_slot, _doc);
            Text = "Sylevik — " + title;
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
            Padding = new Padding(1);
            KeyPreview = true;
            // S returns unscaled values until the handle exists, so these are design sizes.
            ClientSize = new Size(S(WindowWidth), S(360));

            _scroll = new ScrollHost
            {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg,
                CenterContent = true
            };
            G2.WatchStaleCenter(_scroll);
            Controls.Add(_scroll);

            TitleBar bar = new TitleBar { Text = title, ShowMinimize = false, TitleMode = SectionTitleMode.None };
            bar.CloseRequested += delegate { Close(); };
            Controls.Add(bar);

            _heading = new G2Heading(this);
            // The site slot uses a large logo mark and puts the content view straight on the
            // scroll host's background. Other slots use a circle glyph and wrap the view in a
            // surface-coloured tile.
            if (IsSite)
            {
                _heading.MarkKind = G2MarkKind.Logo;
                _heading.MarkSize = SiteMark;
                _heading.MarkGap = 24;
            }
            else
            {
                _heading.MarkKind = G2MarkKind.Circle;
                _heading.Glyph = AppUiLineIcons.Glyph.MonitorSmartphone;
            }
            _scroll.Content.Controls.Add(_heading);

            _view = new ContentView { BackColor = IsSite ? Brand.Bg : Brand.Surface };
            if (IsSite)
            {
                _scroll.Content.Controls.Add(_view);
            }
            else
            {
                _tile = new G2Tile { Name = "docCard" };
                _scroll.Content.Controls.Add(_tile);
                _tile.Controls.Add(_view);
            }

            // Both text lines start hidden; LayoutContent decides if they are shown.
            _note = new G2Text(this) { Name = "docNote", Text = OpensInBrowserText, Visible = false };
            _scroll.Content.Controls.Add(_note);

            _resultLine = new G2Text(this) { Name = "docResult", Text = string.Empty, Visible = false };
            _scroll.Content.Controls.Add(_resultLine);
        }

        private int ColumnWidth
        {
            get { return IsSite ? SiteColumn : 568; }
        }

        /// <summary>
        /// Skips work until Build has created the view. The heading, body and buttons are all
        /// refreshed before LayoutContent, because layout measures each of them.
        /// </summary>
        private void RefreshAll()
        {
            if (_view == null)
            {
                return;
            }
            _heading.Title = TitleOf(_slot, _doc);
            ContentBlock lead = LeadOf(_doc);
            _heading.Lead = lead == null ? null : lead.Text;
            _view.SetBlocks(BodyBlocks(_doc));
            BuildButtons(ButtonBlocks(_doc));
            LayoutContent();
        }

        /// <summary>
        /// Removes and disposes the old buttons before creating new ones, so a repeated refresh
        /// never piles up controls.
        /// </summary>
        private void BuildButtons(List<ContentBlock> blocks)
        {
            foreach (FlatButton button in _buttons)
            {
                _scroll.Content.Controls.Remove(button);
                button.Dispose();
            }
            _buttons.Clear();
            _buttonBlocks.Clear();

            for (int index = 0; index < blocks.Count; index++)
            {
                ContentBlock block = blocks[index];
                // The handler captures this per-iteration block rather than the shared loop index,
                // so each button reports its own block.
                ContentBlock captured = block;

                // The first button is primary, 44 high and uses the button font; every later one
                // is secondary and 36 high.
                FlatButton b = new FlatButton
                {
                    Name = "docButton" + index,
                    Kind = index == 0 ? FlatButtonKind.Primary : FlatButtonKind.Secondary,
                    Text = block.Label,
                    BackColor = Brand.Bg,
                    Width = S(312),
                    Height = S(index == 0 ? 44 : 36)
                };
                if (index == 0)
                {
                    b.Font = Brand.FontButton;
                }
                b.Click += delegate { OnButtonClick(captured); };
                _scroll.Content.Controls.Add(b);
                _buttons.Add(b);
                _buttonBlocks.Add(block);
            }
        }

        /// <summary>
        /// Null blocks are ignored. In preview mode nothing is raised: an open_url action writes
        /// the preview notice into the result line, and any other action does nothing. Otherwise
        /// the handler is copied to a local before the null check.
        /// </summary>
        private void OnButtonClick(ContentBlock block)
        {
            if (block == null)
            {
                return;
            }
            if (_preview)
            {
                if (string.Equals(block.Action, "open_url", StringComparison.Ordinal))
                {
                    ShowResult(PreviewNoBrowserText, Brand.TextMuted);
                }
                return;
            }
            EventHandler<ServerDocActionEventArgs> handler = ActionRequested;
            if (handler != null)
            {
                handler(this, new ServerDocActionEventArgs(block));
            }
        }

        /// <summary>
        /// A null text clears the line. Layout is rerun because the line's visibility and height
        /// change the content height and the window size.
        /// </summary>
        public void ShowResult(string text, Color color)
        {
            if (_resultLine == null)
            {
                return;
            }
            _resultLine.ForeColor = color;
            _resultLine.Text = text ?? string.Empty;
            LayoutContent();
        }

        /// <summary>
        /// Returns the value unchanged until the window handle exists, and the DPI-scaled value
        /// after that.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? AppUiDpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Stacks the controls from top to bottom, advancing y. Order: heading, body (in the tile
        /// or on its own), buttons, browser note, result line, then a bottom pad of 12. The sum
        /// sets the scroll height and the window height.
        /// </summary>
        private void LayoutContent()
        {
            int contentWidth = S(ColumnWidth);
            int left = S(G2.ColumnLeft(WindowWidth, ColumnWidth));
            int topPad = S(8);
            int y = topPad;

            int headingHeight = _heading.Arrange(contentWidth);
            _heading.SetBounds(left, y, contentWidth, headingHeight);
            y += headingHeight;

            bool hasBody = !_view.IsEmpty;
            // The tile exists only for non-site slots. Its view sits inside it with a 24 inset on
            // each side, so at 96 DPI a 568 column leaves a 520-wide view, and the tile is the
            // view height plus 48.
            if (_tile != null)
            {
                _tile.Visible = hasBody;
                if (hasBody)
                {
                    y += S(32);
                    int divider = S(24);
                    int innerWidth = contentWidth - divider * 2;
                    _view.Width = innerWidth;
                    int viewHeight = _view.Measure(innerWidth);
                    // Keeps the view at least 1 pixel high even when it measures 0, while the tile
                    // height still uses the raw measurement.
                    _view.SetBounds(divider, divider, innerWidth, Math.Max(1, viewHeight));
                    _tile.SetBounds(left, y, contentWidth, divider + viewHeight + divider);
                    y = _tile.Bottom;
                }
            }
            else
            {
                _view.Visible = hasBody;
                if (hasBody)
                {
                    y += S(16);
                    _view.Width = contentWidth;
                    int viewHeight = _view.Measure(contentWidth);
                    _view.SetBounds(left, y, contentWidth, Math.Max(1, viewHeight));
                    y = _view.Bottom;
                }
            }

            // Buttons are capped at 312 wide and centred in the column. At 96 DPI the offset is
            // (568-312)/2 = 128 for the tile layout and (396-312)/2 = 42 for the site layout.
            // Buttons get 24 above the first and 8 between the rest.
            int buttonWidth = Math.Min(contentWidth, S(312));
            for (int index = 0; index < _buttons.Count; index++)
            {
                y += index == 0 ? S(24) : S(8);
                int height = S(index == 0 ? 44 : 36);
                _buttons[index].SetBounds(left + (contentWidth - buttonWidth) / 2, y, buttonWidth, height);
                y += height;
            }

            bool noteVisible = OpensInBrowser(_slot, _buttonBlocks);
            _note.Visible = noteVisible;
            if (noteVisible)
            {
                y += S(12);
                int noteHeight = _note.Arrange(contentWidth);
                _note.SetBounds(left, y, contentWidth, noteHeight);
                y += noteHeight;
            }

            // The result line is shown whenever it has text, whatever the slot.
            bool statusVisible = !string.IsNullOrEmpty(_resultLine.Text);
            _resultLine.Visible = statusVisible;
            if (statusVisible)
            {
                y += S(12);
                int statusHeight = _resultLine.Arrange(contentWidth);
                _resultLine.SetBounds(left, y, contentWidth, statusHeight);
                y += statusHeight;
            }

            int contentHeight = y + S(12);
            G2.SetContentHeight(_scroll, contentHeight);

            // Adds a fixed 44 and the 1-pixel padding on each side to the content height, then
            // caps the result at MaxWindowHeight. Beyond that cap the scroll host scrolls. For
            // example, content of 700 gives 746, which is cut to 672.
            int desired = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), desired));
        }

        /// <summary>
        /// The first fill happens on load, once the handle exists, so S now returns scaled values.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshAll();
        }

        /// <summary>
        /// Ignored before the handle exists or after disposal. If the store no longer has a
        /// document for the slot, the previous one stays on screen.
        /// </summary>
        public void ContentUpdated()
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            ContentDoc latest = CurrentDoc();
            if (latest != null)
            {
                _doc = latest;
            }
            RefreshAll();
        }

        /// <summary>
        /// The wheel scrolls the host only when the cursor is over it and the host takes the
        /// scroll; otherwise normal handling runs.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// KeyPreview is set in Build, so Escape closes the dialog even when a child control has
        /// focus.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        /// <summary>
        /// The 1-pixel border is drawn only when the form is top-level. It uses the border colour
        /// mixed 0.35 toward the faint text colour, drawn inside the 1-pixel padding.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }
    }
}
