/*
 * Shows a borderless window that guides a person through adding a local SOCKS5 proxy to Telegram,
 * built from the "tg" document of a ContentStore. RefreshAll sorts that document with Split into a
 * TgPage (lead, intro, button label, steps, callouts, notes) and LayoutContent stacks the matching
 * controls top to bottom in one scrolling column. Clicking the add button raises AddRequested, and
 * the owner then reports progress through the Show methods. Those methods record per-attempt state
 * in fields and call SetStatus. SetStatus lets ApplyStatus choose between the spinning busy line
 * and the outcome tile, then re-lays out the window, whose height follows the content up to a cap.
 * RefreshAll runs on load, on ContentUpdated and in the preview and test factories.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>
    /// The Show methods and ContentUpdated change WinForms controls, so they belong on the UI
    /// thread. Once the controls exist, each of them re-lays out the window.
    /// </summary>
    public sealed class TelegramProxyForm : Form
    {
        /// <summary>
        /// Design width at 96 DPI, passed through S before use. LayoutContent also derives the
        /// column position from it.
        /// </summary>
        private const int WindowWidth = 600;
        /// <summary>
        /// Height cap in design units; content taller than this scrolls inside _scroll instead of
        /// growing the window.
        /// </summary>
        private const int MaxWindowHeight = 672;
        /// <summary>
        /// Size handed to the heading's Telegram mark.
        /// </summary>
        internal const int MarkSize = 56;
        /// <summary>
        /// Wrap width limit for the intro paragraph.
        /// </summary>
        internal const int IntroMax = 468;

        internal const string SectionTitle = "Прокси для TG";
        internal const string ShortMenuTitle = "Прокси TG";
        internal const string FallbackButton = "Добавить прокси в Telegram";

        /// <summary>
        /// OpeningText and ConnectingText double as busy markers. IsWaitingText compares the status
        /// against exactly these two strings, so any status equal to one of them disables the
        /// button and shows the spinner instead of the outcome tile.
        /// </summary>
        internal const string OpeningText = "Открываем Telegram…";
        internal const string ConnectingText = "Подключаем VPN…";
        internal const string SignInNeededText =
            "Прокси добавлен, но для VPN нужно войти в аккаунт — откройте «Профиль» и войдите.";
        internal const string SignInReason = "Для VPN нужно войти в аккаунт — откройте «Профиль» и войдите.";
        internal const string VpnFailedText = "Без VPN Telegram пойдёт напрямую. ";
        internal const string VpnReasonUnknown = "Причина — на главном экране.";
        internal const string OpenedText = "Готово — Telegram открыт, подтвердите прокси";
        internal const string OpenedNoVpnText = "Telegram открыт — подтвердите прокси. VPN пока не подключён";
        internal const string OpenFailedText = "Не удалось открыть Telegram";
        internal const string NoTelegramText = "Telegram Desktop не найден — установите его с telegram.org и нажмите снова";
        internal const string ListenerDownText = "Не удалось запустить прокси на этом компьютере — напишите в поддержку";
        internal const string SettingsOnText = "Автозапуск и автоподключение Sylevik включены.";
        internal const string AutostartFailedText =
            "Автозапуск включить не удалось — включите его в Настройках, иначе после перезагрузки Telegram останется без связи.";
        /// <summary>
        /// {0} is filled with the port by ManualLine.
        /// </summary>
        internal const string ManualLineFormat =
            "Если Telegram не спросил про прокси: Настройки → Продвинутые настройки → Тип соединения → " +
            "Добавить прокси → SOCKS5, сервер 127.0.0.1, порт {0}.";
        internal const string NoDocText = "Инструкция появится в этом разделе";

        /// <summary>
        /// A callout with this id is kept only when a foreign proxy is detected. RefreshAll always
        /// splits with false, so this form never shows it.
        /// </summary>
        internal const string FixCalloutId = "fix";

        // Sample document for the preview screens.
        internal const string PreviewDocumentJson =
            "{\"rev\":10,\"ttlS\":900,\"feed\":[],\"docs\":{\"tg\":{\"id\":\"d:3\",\"ver\":1,\"kind\":\"system\",\"muteable\":false,\"title\":\"Прокси для TG\",\"blocks\":[" +
            "{\"id\":\"lead\",\"kind\":\"lead\",\"text\":\"Когда Sylevik подключена, Telegram работает через неё сам.\"}," +
            "{\"id\":\"why\",\"kind\":\"text\",\"tone\":\"normal\",\"text\":\"Если Telegram всё равно не загружает чаты, добавьте прокси — это займёт несколько секунд.\"}," +
            "{\"id\":\"steps\",\"kind\":\"steps\",\"items\":[\"Нажмите «Добавить прокси в Telegram».\"," +
            "\"Откроется Telegram и спросит про прокси — нажмите «Подключить».\",\"Готово.\"]}," +
            "{\"id\":\"add\",\"kind\":\"button\",\"style\":\"primary\",\"label\":\"Добавить прокси в Telegram\",\"action\":\"tg_add_proxy\"}," +
            "{\"id\":\"fix\",\"kind\":\"callout\",\"tone\":\"warn\",\"text\":\"В Telegram включён другой прокси, из-за него чаты могут не открываться.\"}," +
            "{\"id\":\"note\",\"kind\":\"text\",\"tone\":\"muted\",\"text\":\"Прокси работает, пока запущена Sylevik.\"}]}}}";

        /// <summary>
        /// May be null; CurrentDoc then yields no document.
        /// </summary>
        private readonly ContentStore _store;
        /// <summary>
        /// In preview mode a click fakes an "opened" result instead of raising AddRequested.
        /// </summary>
        private readonly bool _preview;

        /// <summary>
        /// Holds the last non-null document. ContentUpdated never replaces it with null, so the
        /// page stays as it was if the store loses the document.
        /// </summary>
        private ContentDoc _doc;
        private ScrollHost _scroll;
        private TitleBar _bar;
        private G2Heading _heading;
        private G2Text _intro;
        private FlatButton _button;
        private TgBusyLine _busyLine;
        private G2StatusTile _outcome;
        private ContentView _callouts;
        private G2Tile _stepsTile;
        private G2Steps _steps;
        /// <summary>
        /// Controls made by BuildNotes, each either a G2Text or a ContentView. They are disposed
        /// and rebuilt on every refresh. LayoutContent casts on that two-type rule.
        /// </summary>
        private readonly List<Control> _notes = new List<Control>();

        /// <summary>
        /// Replaced by the output of Split on every RefreshAll.
        /// </summary>
        private TgPage _page = new TgPage();
        private TgOutcomeTone _statusTone;
        /// <summary>
        /// Title of the outcome tile, or the busy text while waiting; empty means there is nothing
        /// to report.
        /// </summary>
        private string _statusText = string.Empty;
        /// <summary>
        /// Raw result code from ShowResult. Only "opened" is compared against; any other value
        /// counts as not opened.
        /// </summary>
        private string _result;
        private string _manualText = string.Empty;
        /// <summary>
        /// Extra body line explaining a missing VPN. When it equals the status text, ComposeBody
        /// leaves it out.
        /// </summary>
        private string _vpnLine;
        /// <summary>
        /// Both flags belong to one attempt and are cleared by ShowOpening.
        /// </summary>
        private bool _signInNeeded;
        private bool _autostartFailed;

        /// <summary>
        /// Raised by OnAddClick, except in preview mode or while a status is still waiting.
        /// </summary>
        public event EventHandler AddRequested;

        public TelegramProxyForm(ContentStore store) : this(store, false) { }

        /// <summary>
        /// Order matters: the store and mode must be set before CurrentDoc and Build. Build creates
        /// empty controls only; text and layout arrive with RefreshAll.
        /// </summary>
        private TelegramProxyForm(ContentStore store, bool preview)
        {
            _store = store;
            _preview = preview;
            _doc = CurrentDoc();
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>What the button says, or null while there is no document.</summary>
        internal string AddButtonLabel { get { return _button == null || !_page.HasDoc ? null : _button.Text; } }

        /// <summary>The info line, empty once there is nothing to report.</summary>
        internal string StatusText { get { return _statusText; } }

        /// <summary>The setup hint, empty until the result asks for it.</summary>
        internal string ManualText { get { return _manualText; } }

        /// <summary>The body text of the outcome tile.</summary>
        internal string OutcomeBody { get { return ComposeBody(); } }

        /// <summary>True while the button is being worked on right now.</summary>
        internal bool AddButtonBusy { get { return IsWaitingText(_statusText); } }

        /// <summary>
        /// The button is disabled by ApplyStatus while a waiting status is shown.
        /// </summary>
        internal bool AddButtonEnabled { get { return _button != null && _button.Enabled; } }

        /// <summary>The placeholder shown without a document, or null when there is one.</summary>
        internal string EmptyText { get { return _page.HasDoc ? null : NoDocText; } }

        /// <summary>What the outcome tile is drawn in, None while waiting or with nothing to report.</summary>
        internal TgOutcomeTone OutcomeTone { get { return IsWaitingText(_statusText) || _statusText.Length == 0 ? TgOutcomeTone.None : _statusTone; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal G2Heading Heading { get { return _heading; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal FlatButton AddButton { get { return _button; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal G2Steps Steps { get { return _steps; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal Control StepsTile { get { return _stepsTile; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal G2StatusTile Outcome { get { return _outcome; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal Control BusyLine { get { return _busyLine; } }

        /// <summary>An internal drawing control, exposed for verification only.</summary>
        internal G2Text Intro { get { return _intro; } }

        /// <summary>What the document was sorted into, exposed for verification only.</summary>
        internal TgPage Page { get { return _page; } }

        /// <summary>Builds the form from the given document body without showing it.</summary>
        internal static TelegramProxyForm CreateForTest(string body)
        {
            // OnLoad never runs for a form that is not shown, so the factory calls RefreshAll
            // itself.
            ContentStore store = new ContentStore(null, false);
            store.Apply(body, null);
            TelegramProxyForm form = new TelegramProxyForm(store, true);
            form.RefreshAll();
            return form;
        }

        /// <summary>Builds a preview of the tab in one of its states: "opening", "connecting",
        /// "signin", "opened", "open-failed", "no-telegram", "listener-down", "vpn-failed",
        /// "autostart-failed", "nodoc", "nobutton". Anything else, and an empty value, gets the finished tab itself.</summary>
        internal static TelegramProxyForm CreateForPreview(string demo)
        {
            // Normalised so "Opening " and "opening" pick the same case. Most states accept both
            // hyphen and underscore spellings.
            string name = (demo ?? string.Empty).Trim().ToLowerInvariant();
            ContentStore store = new ContentStore(null, false);
            // "nodoc" skips Apply, so no document reaches the store.
            if (name != "nodoc")
            {
                // For "nobutton" the action is renamed, so AddButtonBlock finds no match. Split
                // then falls back to FallbackButton and to the phrase-based split.
                store.Apply(name == "nobutton" ? PreviewDocumentJson.Replace("tg_add_proxy", "tg_remove_proxy") : PreviewDocumentJson, null);
            }

            TelegramProxyForm form = new TelegramProxyForm(store, true);
            form.AddRequested += delegate { };
            switch (name)
            {
                case "opening": form.ShowOpening(); break;
                case "connecting": form.ShowConnecting(); break;
                case "signin": form.ShowSignInNeeded(21080); break;
                case "opened": form.ShowResult("opened", 21080); break;
                case "vpn-failed":
                // ShowResult runs first so _result is "opened". ShowVpnFailure then titles the
                // tile OpenedNoVpnText and leaves the reason to the body.
                case "vpn_failed": form.ShowResult("opened", 21080); form.ShowVpnFailure("Сервер не ответил"); break;
                case "autostart-failed":
                case "autostart_failed": form.ShowResult("opened", 21080); form.ShowAutostartFailed(); break;
                case "open-failed":
                case "open_failed": form.ShowResult("open_failed", 21080); break;
                case "no-telegram":
                case "no_telegram": form.ShowResult("no_telegram", 21080); break;
                case "listener-down":
                // Port 0 makes ManualLine return an empty string, so no manual hint is shown.
                case "listener_down": form.ShowResult("listener_down", 0); break;
            }
            // The Show calls above lay out against the still-empty initial page. This refresh
            // splits the document and lays everything out again with content.
            form.RefreshAll();
            return form;
        }

        private ContentDoc CurrentDoc()
        {
            return _store == null ? null : _store.Doc("tg");
        }

        /// <summary>What to call the section. The document's own title wins, the section title otherwise.</summary>
        public static string TitleOf(ContentDoc doc)
        {
            // Example: "  Прокси  " becomes "Прокси", while null, "" or all-whitespace titles fall
            // back to SectionTitle.
            string title = doc == null ? null : doc.Title;
            return string.IsNullOrEmpty(title) || title.Trim().Length == 0 ? SectionTitle : title.Trim();
        }

        /// <summary>Every block of the document except the buttons, with the fix callout only
        /// while another proxy was detected.</summary>
        public static List<ContentBlock> VisibleBlocks(ContentDoc doc, bool foreignProxyDetected)
        {
            // Returns a new list each call, empty for a null document or null blocks.
            List<ContentBlock> blocks = new List<ContentBlock>();
            if (doc == null || doc.Blocks == null)
            {
                return blocks;
            }

            foreach (ContentBlock block in doc.Blocks)
            {
                if (block == null || block.Kind == ContentBlockKind.Button)
                {
                    continue;
                }

                // Same rule as in Split: the fix callout is dropped unless a foreign proxy was
                // detected.
                if (block.Kind == ContentBlockKind.Callout && string.Equals(block.Id, FixCalloutId, StringComparison.Ordinal)
                    && !foreignProxyDetected)
                {
                    continue;
                }

                blocks.Add(block);
            }
            return blocks;
        }

        /// <summary>The button lives in the document, found by what it does.</summary>
        public static ContentBlock AddButtonBlock(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null)
            {
                return null;
            }

            foreach (ContentBlock block in doc.Blocks)
            {
                // Only the first button whose action is exactly "tg_add_proxy" (ordinal,
                // case-sensitive) counts. Other buttons are not the add button.
                if (block != null && block.Kind == ContentBlockKind.Button
                    && string.Equals(block.Action, "tg_add_proxy", StringComparison.Ordinal))
                {
                    return block;
                }
            }
            return null;
        }

        /// <summary>
        /// Sorts the document for drawing: the first lead, the first steps block, the first phrase
        /// before the button as the intro, the other blocks before the button beside the steps, and
        /// what follows the button as callouts or notes. The fix callout counts only while another
        /// proxy was detected.
        /// </summary>
        internal static TgPage Split(ContentDoc doc, bool foreignProxyDetected)
        {
            // Returned unchanged for a null document. With a document, HasDoc is set even when
            // Blocks is null.
            TgPage page = new TgPage();
            if (doc == null)
            {
                return page;
            }

            page.HasDoc = true;

            ContentBlock button = AddButtonBlock(doc);
            // An absent button, or one with an empty label, gets FallbackButton.
            page.ButtonLabel = button == null || string.IsNullOrEmpty(button.Label) ? FallbackButton : button.Label;

            // content keeps every non-null block in document order, except the first lead and a
            // hidden fix callout. The button stays in the list so its index can be found below.
            List<ContentBlock> content = new List<ContentBlock>();
            if (doc.Blocks != null)
            {
                foreach (ContentBlock block in doc.Blocks)
                {
                    if (block == null)
                    {
                        continue;
                    }
                    if (block.Kind == ContentBlockKind.Callout && string.Equals(block.Id, FixCalloutId, StringComparison.Ordinal)
                        && !foreignProxyDetected)
                    {
                        continue;
                    }
                    if (page.Lead == null && block.Kind == ContentBlockKind.Lead)
                    {
                        page.Lead = block;
                        continue;
                    }
                    content.Add(block);
                }
            }

            // Without the button, everything up to the first phrase counts as coming before it.
            int buttonAt = button == null ? -1 : content.IndexOf(button);
            // Example with a button: [Text, Steps, Button, Callout, Text] gives buttonAt 2,
            // phraseEnd 2, tailStart 3. Without one: [Steps, Text a, Text b] gives FindIndex 1, so
            // phraseEnd and tailStart are 2. With no phrase at all, FindIndex is -1, both become
            // 0, and everything lands in the tail.
            int phraseEnd;
            int tailStart;
            if (buttonAt >= 0)
            {
                phraseEnd = buttonAt;
                tailStart = buttonAt + 1;
            }
            else
            {
                phraseEnd = content.FindIndex(IsPhrase) + 1;
                tailStart = phraseEnd;
            }

            // The first steps block anywhere, even after the button, becomes page.Steps. Later
            // steps blocks fall through to Beside or Notes.
            foreach (ContentBlock block in content)
            {
                if (page.Steps == null && block.Kind == ContentBlockKind.Steps)
                {
                    page.Steps = block;
                }
            }

            // The first phrase in range becomes the intro. Other blocks, minus page.Steps and any
            // button, go beside the steps in order.
            for (int i = 0; i < phraseEnd; i++)
            {
                ContentBlock block = content[i];
                if (page.Intro == null && IsPhrase(block))
                {
                    page.Intro = block;
                }
                else if (!ReferenceEquals(block, page.Steps) && block.Kind != ContentBlockKind.Button)
                {
                    page.Beside.Add(block);
                }
            }

            // The tail skips page.Steps and any buttons, sending callouts one way and everything
            // else to notes.
            for (int i = tailStart; i < content.Count; i++)
            {
                ContentBlock block = content[i];
                if (ReferenceEquals(block, page.Steps) || block.Kind == ContentBlockKind.Button)
                {
                    continue;
                }
                if (block.Kind == ContentBlockKind.Callout)
                {
                    page.Callouts.Add(block);
                }
                else
                {
                    // Text, markers, steps met twice and whatever else reads as prose.
                    page.Notes.Add(block);
                }
            }
            return page;
        }

        /// <summary>
        /// Text and Title blocks both count as a phrase. Null is not a phrase.
        /// </summary>
        private static bool IsPhrase(ContentBlock block)
        {
            return block != null && (block.Kind == ContentBlockKind.Text || block.Kind == ContentBlockKind.Title);
        }

        /// <summary>
        /// Any code not listed, including null, reads as OpenFailedText.
        /// </summary>
        public static string ResultText(string result)
        {
            switch (result)
            {
                case "opened": return OpenedText;
                case "no_telegram": return NoTelegramText;
                case "listener_down": return ListenerDownText;
                default: return OpenFailedText;
            }
        }

        /// <summary>
        /// A port of zero or below gives an empty string, which keeps the manual hint out of the
        /// tile body. Example: 21080 ends the line with "порт 21080.".
        /// </summary>
        public static string ManualLine(int port)
        {
            return port > 0 ? string.Format(CultureInfo.InvariantCulture, ManualLineFormat, port) : string.Empty;
        }

        private void Build()
        {
            string section = TitleOf(_doc);
            Text = "Sylevik — " + section;
            // DPI scaling from a 96 DPI baseline. Layout sizes pass through S on top of that.
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding leaves room for the border OnPaint draws on the form edge.
            Padding = new Padding(1);
            // Lets Escape reach OnKeyDown even when a child control has focus.
            KeyPreview = true;
            // Placeholder size; LayoutContent recomputes the height on each pass. S returns raw
            // values here because the handle does not exist yet.
            ClientSize = new Size(S(WindowWidth), S(360));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg, CenterContent = true };
            G2.WatchStaleCenter(_scroll);
            Controls.Add(_scroll);

            _bar = new TitleBar { Text = section, ShowMinimize = false, TitleMode = SectionTitleMode.None };
            _bar.CloseRequested += delegate { Close(); };
            Controls.Add(_bar);

            _heading = new G2Heading(this)
            {
                Name = "tgHeading",
                MarkKind = G2MarkKind.Telegram,
                MarkSize = MarkSize,
                Title = section
            };
            _scroll.Content.Controls.Add(_heading);

            _intro = new G2Text(this)
            {
                Name = "tgIntro",
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                MaxWidth = IntroMax
            };
            _scroll.Content.Controls.Add(_intro);

            _button = new FlatButton
            {
                Name = "tgAdd",
                Kind = FlatButtonKind.Primary,
                Font = Brand.FontButton,
                Text = FallbackButton,
                BackColor = Brand.Bg
            };
            // Clicks go through OnAddClick so the busy and preview checks apply.
            _button.Click += delegate { OnAddClick(); };
            _scroll.Content.Controls.Add(_button);

            _busyLine = new TgBusyLine(this) { Name = "tgBusy", Visible = false };
            _scroll.Content.Controls.Add(_busyLine);

            _outcome = new G2StatusTile(this) { Name = "tgOutcome", Visible = false };
            _scroll.Content.Controls.Add(_outcome);

            _callouts = new ContentView { Name = "tgCallouts", BackColor = Brand.Bg };
            _scroll.Content.Controls.Add(_callouts);

            _stepsTile = new G2Tile { Name = "tgSteps" };
            _scroll.Content.Controls.Add(_stepsTile);

            // _steps is a child of the tile, so LayoutContent positions it relative to the tile,
            // not the column.
            _steps = new G2Steps(this) { Mode = G2StepsLayout.List };
            _stepsTile.Controls.Add(_steps);
        }

        private void RefreshAll()
        {
            // Guards calls made before Build has created the controls.
            if (_button == null)
            {
                return;
            }

            // Always splits with false, so the fix callout stays hidden.
            _page = Split(_doc, false);

            string section = TitleOf(_doc);
            _heading.Title = section;
            // Without a document the placeholder sits in the heading's lead slot. With a document
            // that has no lead block, the lead is cleared.
            _heading.Lead = _page.HasDoc ? (_page.Lead == null ? null : _page.Lead.Text) : NoDocText;
            // The bar is only invalidated when the title actually changes.
            if (!string.Equals(_bar.Text, section, StringComparison.Ordinal))
            {
                _bar.Text = section;
                _bar.Invalidate();
            }

            _intro.Text = _page.Intro == null ? string.Empty : _page.Intro.Text;
            // The fallback covers a page that Split returned without a label, as for a null
            // document.
            _button.Text = _page.ButtonLabel ?? FallbackButton;
            _callouts.SetBlocks(_page.Callouts);
            _steps.SetItems(_page.Steps == null ? null : _page.Steps.Items);
            // BuildNotes must run before LayoutContent, which positions the note controls.
            // ApplyStatus must also come first, because LayoutContent measures the busy text it
            // sets.
            BuildNotes();
            ApplyStatus();
            LayoutContent();
        }

        private void BuildNotes()
        {
            // Old note controls are removed and disposed before new ones are made, so repeated
            // refreshes do not pile up controls.
            foreach (Control control in _notes)
            {
                _scroll.Content.Controls.Remove(control);
                control.Dispose();
            }
            _notes.Clear();

            // The blocks from before the button first, then those after it.
            List<ContentBlock> sequence = new List<ContentBlock>();
            sequence.AddRange(_page.Beside);
            sequence.AddRange(_page.Notes);

            // Consecutive non-Text blocks share one ContentView, and a Text block ends the run.
            // Example: [Callout, Steps, Text, Callout] gives a group of two, a G2Text, then a
            // group of one.
            List<ContentBlock> pending = null;
            foreach (ContentBlock block in sequence)
            {
                if (block.Kind == ContentBlockKind.Text)
                {
                    pending = null;
                    G2Text note = new G2Text(this) { Name = "tgNote", Text = block.Text };
                    _scroll.Content.Controls.Add(note);
                    _notes.Add(note);
                    continue;
                }

                if (pending == null)
                {
                    pending = new List<ContentBlock>();
                    ContentView group = new ContentView { Name = "tgNotes", BackColor = Brand.Bg };
                    group.Tag = pending;
                    _scroll.Content.Controls.Add(group);
                    _notes.Add(group);
                }
                // The whole growing list is pushed again each time. This relies on the last entry
                // of _notes being the group made for the current run, which holds because a Text
                // block resets pending.
                pending.Add(block);
                ((ContentView)_notes[_notes.Count - 1]).SetBlocks(pending);
            }
        }

        private void OnAddClick()
        {
            // Only one attempt at a time, a second click while telegram:// is about to be opened
            // would leave the outcome to whichever of the two attempts answered last.
            if (IsWaitingText(_statusText))
            {
                return;
            }
            // Preview forms fake a success with a sample port and never raise the event.
            if (_preview)
            {
                ShowResult("opened", 21080);
                return;
            }
            // Copying the handler to a local before the null check keeps an unsubscribe between
            // check and call from causing a null call.
            EventHandler handler = AddRequested;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        /// <summary>Called on the owner thread before the attempt starts.</summary>
        public void ShowOpening()
        {
            // Clears every per-attempt flag before the new attempt. _manualText is not cleared
            // here; it stays until ShowSignInNeeded or ShowResult replaces it.
            _result = null;
            _vpnLine = null;
            _signInNeeded = false;
            _autostartFailed = false;
            SetStatus(OpeningText, TgOutcomeTone.None);
        }

        /// <summary>Called on the owner thread while the VPN is being connected.</summary>
        public void ShowConnecting()
        {
            SetStatus(ConnectingText, TgOutcomeTone.None);
        }

        public void ShowSignInNeeded(int port)
        {
            // The flag makes a later ShowResult("opened") downgrade to OpenedNoVpnText with
            // SignInReason in the body.
            _signInNeeded = true;
            _manualText = ManualLine(port);
            SetStatus(SignInNeededText, TgOutcomeTone.Warn);
        }

        public void ShowVpnFailure(string reason)
        {
            // Example: "Сервер не ответил" becomes VpnFailedText followed by "Сервер не ответил.".
            // An empty or null reason uses VpnReasonUnknown instead.
            _vpnLine = VpnFailedText + Sentence(string.IsNullOrEmpty(reason) ? VpnReasonUnknown : reason);
            // If Telegram already opened, the title says so and the VPN line goes to the body.
            // Otherwise the VPN line itself is the title, and ComposeBody skips it as a duplicate.
            SetStatus(IsOpened() ? OpenedNoVpnText : _vpnLine, TgOutcomeTone.Warn);
        }

        public void ShowResult(string result, int port)
        {
            _result = result;
            _manualText = ManualLine(port);
            // An opened result after a sign-in request or VPN failure is a warning, not a success.
            if (IsOpened() && (_signInNeeded || _vpnLine != null))
            {
                if (_vpnLine == null)
                {
                    // After a sign-in request with no VPN line yet, the sign-in reason becomes the
                    // body's explanation.
                    _vpnLine = VpnFailedText + SignInReason;
                }
                SetStatus(OpenedNoVpnText, TgOutcomeTone.Warn);
                return;
            }
            // Plain results: "opened" is Success and every other code is Warn.
            SetStatus(ResultText(result), IsOpened() ? TgOutcomeTone.Success : TgOutcomeTone.Warn);
        }

        /// <summary>
        /// Adds a body line without changing the title. The line shows only while a settled status
        /// makes the outcome tile visible.
        /// </summary>
        public void ShowAutostartFailed()
        {
            _autostartFailed = true;
            if (_button != null)
            {
                ApplyStatus();
                LayoutContent();
            }
        }

        private bool IsOpened()
        {
            return string.Equals(_result, "opened", StringComparison.Ordinal);
        }

        internal static string Sentence(string text)
        {
            // Trims and ends the text with a period unless it already ends in '.', '!' or '?'.
            // Example: "  ok! " gives "ok!", "x" gives "x.", and whitespace gives "".
            string value = (text ?? string.Empty).Trim();
            if (value.Length == 0)
            {
                return value;
            }
            return value.EndsWith(".", StringComparison.Ordinal) || value.EndsWith("!", StringComparison.Ordinal) || value.EndsWith("?", StringComparison.Ordinal)
                ? value
                : value + ".";
        }

        /// <summary>
        /// Lines come in a fixed order: autostart failure, VPN line, settings confirmation, manual
        /// hint. Example: a clean "opened" with port 21080 gives SettingsOnText, a newline, then
        /// the manual line. An empty list joins to "".
        /// </summary>
        private string ComposeBody()
        {
            List<string> lines = new List<string>();
            if (_autostartFailed)
            {
                lines.Add(AutostartFailedText);
            }
            // Skips the VPN line when it is already the tile title, as after a VPN failure with no
            // opened result.
            if (_vpnLine != null && !string.Equals(_vpnLine, _statusText, StringComparison.Ordinal))
            {
                lines.Add(_vpnLine);
            }
            // The settings confirmation appears only for an opened result whose autostart did not
            // fail.
            if (IsOpened() && !_autostartFailed)
            {
                lines.Add(SettingsOnText);
            }
            if (_manualText.Length > 0)
            {
                lines.Add(_manualText);
            }
            return string.Join("\n", lines.ToArray());
        }

        internal static bool IsWaitingText(string text)
        {
            return string.Equals(text, OpeningText, StringComparison.Ordinal) || string.Equals(text, ConnectingText, StringComparison.Ordinal);
        }

        private void SetStatus(string text, TgOutcomeTone tone)
        {
            _statusText = text ?? string.Empty;
            _statusTone = tone;
            if (_button == null)
            {
                return;
            }
            ApplyStatus();
            LayoutContent();
        }

        private void ApplyStatus()
        {
            // Busy means the status equals one of the two waiting texts. Disabling the button then
            // backs up the same check in OnAddClick.
            bool busy = IsWaitingText(_statusText);

            _button.Enabled = !busy;

            _busyLine.Text = busy ? _statusText : string.Empty;
            // Running starts the timer only if the line is visible. LayoutContent sets Visible
            // afterwards, and OnVisibleChanged starts the timer then.
            _busyLine.Running = busy;

            bool settled = !busy && _statusText.Length > 0;
            // LayoutContent sets this again, also requiring a document.
            _outcome.Visible = settled;
            if (settled)
            {
                bool listenerDown = string.Equals(_statusText, ListenerDownText, StringComparison.Ordinal);
                // Success is checked first. The listener text gets a danger circle. Any other
                // settled status, including Warn, gets a neutral triangle.
                if (_statusTone == TgOutcomeTone.Success)
                {
                    _outcome.Glyph = LineIcons.Glyph.CircleCheck;
                    _outcome.Tone = GlyphTone.Success;
                }
                else if (listenerDown)
                {
                    // Nothing the person did, so a warning would read like a reprimand.
                    _outcome.Glyph = LineIcons.Glyph.CircleAlert;
                    _outcome.Tone = GlyphTone.Danger;
                }
                else
                {
                    _outcome.Glyph = LineIcons.Glyph.TriangleAlert;
                    _outcome.Tone = GlyphTone.Neutral;
                }
                _outcome.Title = _statusText;
                _outcome.Body = ComposeBody();
            }
        }

        private int S(int value)
        {
            // Returns the design value unchanged until the handle exists, then passes it through
            // Dpi.Scale.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// The column keeps its width whatever the window turns out to be, the height follows the content.
        /// </summary>
        private void LayoutContent()
        {
            // Each block adds a gap and then its height to top. Gaps are 24 before the intro,
            // button and callouts, 16 before the busy line, outcome and each note, and 16 or 32
            // before the steps.
            int width = S(568);
            int left = S(G2.ColumnLeft(WindowWidth, 568));
            int top = S(8);

            int markHeight = _heading.Arrange(width);
            _heading.SetBounds(left, top, width, markHeight);
            top += markHeight;

            bool hasDoc = _page.HasDoc;
            bool hasIntro = hasDoc && !string.IsNullOrEmpty(_intro.Text);
            _intro.Visible = hasIntro;
            if (hasIntro)
            {
                top += S(24);
                int introHeight = _intro.Arrange(width);
                _intro.SetBounds(left, top, width, introHeight);
                top += introHeight;
            }

            // One primary action here, so it keeps its own 44-high face instead of the 40-high strip.
            _button.Visible = hasDoc;
            if (hasDoc)
            {
                top += S(24);
                // The button is at most 312 units wide and centred in the column. Example at 96
                // DPI: a width of 568 and a button of 312 put it at left + 128.
                int buttonWidth = Math.Min(width, S(312));
                _button.SetBounds(left + (width - buttonWidth) / 2, top, buttonWidth, S(44));
                // Continues from the button's real bottom edge rather than adding the height
                // again.
                top = _button.Bottom;
            }

            // Both states require a document, so a status set without one stays hidden.
            bool busy = hasDoc && IsWaitingText(_statusText);
            bool settled = hasDoc && !busy && _statusText.Length > 0;

            _busyLine.Visible = busy;
            _outcome.Visible = settled;
            bool beneathButton = false;
            if (busy)
            {
                top += S(16);
                int busyHeight = _busyLine.Arrange(width);
                _busyLine.SetBounds(left, top, width, busyHeight);
                top += busyHeight;
                beneathButton = true;
            }
            if (settled)
            {
                top += S(16);
                int outcomeHeight = _outcome.Arrange(width);
                _outcome.SetBounds(left, top, width, outcomeHeight);
                top += outcomeHeight;
                beneathButton = true;
            }

            // The callouts come before the steps.
            bool hasCallouts = hasDoc && !_callouts.IsEmpty;
            _callouts.Visible = hasCallouts;
            if (hasCallouts)
            {
                top += S(24);
                _callouts.Width = width;
                int height = _callouts.Measure(width);
                // The control gets at least one pixel of height, but top advances by the measured
                // height.
                _callouts.SetBounds(left, top, width, Math.Max(1, height));
                top += height;
            }

            // The numbered steps sit in a card with its own padding.
            bool hasSteps = hasDoc && _steps.Items.Count > 0;
            _stepsTile.Visible = hasSteps;
            if (hasSteps)
            {
                // Steps directly under a busy line or outcome tile, with no callouts between, get
                // the smaller 16 gap; otherwise the gap is 32.
                top += beneathButton && !hasCallouts ? S(16) : S(32);
                int pad = S(24);
                int textWidth = width - pad * 2;
                int stepsHeight = _steps.Arrange(textWidth);
                // The tile pads its steps by 24 on every side, so the tile is 48 taller than the
                // steps.
                _steps.SetBounds(pad, pad, textWidth, stepsHeight);
                _stepsTile.SetBounds(left, top, width, pad + stepsHeight + pad);
                top = _stepsTile.Bottom;
            }

            foreach (Control note in _notes)
            {
                note.Visible = hasDoc;
                if (!hasDoc)
                {
                    continue;
                }
                top += S(16);
                int height;
                G2Text text = note as G2Text;
                if (text != null)
                {
                    height = text.Arrange(width);
                }
                else
                {
                    // The cast holds because BuildNotes creates only G2Text and ContentView
                    // controls.
                    ContentView view = (ContentView)note;
                    view.Width = width;
                    height = Math.Max(1, view.Measure(width));
                }
                note.SetBounds(left, top, width, height);
                top += height;
            }

            // A 12-unit bottom margin closes the column, and the scroll host is told the full
            // height.
            int contentHeight = top + S(12);
            G2.SetContentHeight(_scroll, contentHeight);

            // Window height is 44 scaled units plus content plus the two-pixel padding, capped at
            // MaxWindowHeight. Example at 96 DPI: content 500 gives 546, and content 700 is capped
            // at 672.
            int wanted = S(44) + contentHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), wanted));
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The first real fill happens here, once the handle exists and S scales values.
            RefreshAll();
        }

        /// <summary>Re-reads the document; call it on the owner thread.</summary>
        public void ContentUpdated()
        {
            // Calls before the handle exists or after disposal are ignored; in the first case
            // OnLoad refreshes later anyway.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            ContentDoc doc = CurrentDoc();
            // A missing document keeps the current one on screen instead of blanking the page.
            if (doc != null)
            {
                _doc = doc;
            }
            RefreshAll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Wheel input goes to the scroll host when the cursor is over it and it scrolls;
            // otherwise the base handling runs.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppressing the key press stops the Escape from going on to other handlers after
                // the form closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The outline is drawn only when the form is top-level, not when it is hosted as a
            // child.
            if (!TopLevel)
            {
                return;
            }
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        // Painted instead of a disabled button's hard-coded grey.
        private sealed class TgBusyLine : Control
        {
            /// <summary>
            /// Design sizes of the spinner arc and of the gap between it and the text.
            /// </summary>
            private const int Arc = 16;
            private const int ArcGap = 8;
            private readonly Control _owner;
            private readonly System.Windows.Forms.Timer _timer;
            private int _angle;
            private Rectangle _arc;
            private Rectangle _text;
            /// <summary>
            /// Remembers the requested state apart from the timer, so hiding the line pauses the
            /// spin and showing it resumes.
            /// </summary>
            private bool _wantRunning;

            public TgBusyLine(Control owner)
            {
                _owner = owner;
                SetStyle(ControlStyles.UserPaint
                        | ControlStyles.ResizeRedraw
                        | ControlStyles.AllPaintingInWmPaint
                        | ControlStyles.OptimizedDoubleBuffer,
                    true);
                SetStyle(ControlStyles.Selectable, false);
                BackColor = Brand.Bg;
                // Turns 30 degrees every 60 ms, one full turn every 12 ticks, about 720 ms.
                _timer = new System.Windows.Forms.Timer { Interval = 60 };
                _timer.Tick += delegate
                {
                    _angle = (_angle + 30) % 360;
                    // Only the arc's rectangle is repainted on each tick.
                    Invalidate(_arc);
                };
            }

            public bool Running
            {
                get { return _wantRunning; }
                set
                {
                    _wantRunning = value;
                    _timer.Enabled = value && Visible;
                }
            }

            public int Arrange(int width)
            {
                int arc = G2.S(_owner, Arc);
                int gap = G2.S(_owner, ArcGap);
                // Text width is capped so arc, gap and text fit the row, and the row is centred.
                // Example at 96 DPI: width 568 and 200-wide text give x = (568 - 224) / 2 = 172,
                // with the text starting at 196.
                int maxText = Math.Min(width - arc - gap, G2.TextWidth(_owner, Text, Brand.FontBody));
                int textHeight = G2.TextHeight(_owner, Text, Brand.FontBody, Math.Max(1, maxText));
                // The row is as tall as the taller of arc and text, and both are centred
                // vertically. Example: 20-high text puts the 16-high arc at y 2.
                int height = Math.Max(arc, textHeight);
                int x = (width - (arc + gap + maxText)) / 2;
                _arc = new Rectangle(x, (height - arc) / 2, arc, arc);
                _text = new Rectangle(x + arc + gap, (height - textHeight) / 2, Math.Max(1, maxText), textHeight);
                Height = height;
                Invalidate();
                return height;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Brand.PrepareGraphics(g);
                g.Clear(BackColor);
                // The stroke is at least 1.5 pixels wide at any scale.
                using (Pen pen = new Pen(Brand.Accent, Math.Max(1.5F, G2.S(_owner, 2))))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    // Insetting by one pixel keeps the round caps inside the rectangle. The
                    // 270-degree sweep leaves a quarter gap that rotates with _angle.
                    g.DrawArc(pen, new RectangleF(_arc.X + 1, _arc.Y + 1, _arc.Width - 2, _arc.Height - 2),
                        _angle, 270);
                }
                TextRenderer.DrawText(e.Graphics, Text ?? string.Empty, Brand.FontBody, _text, Brand.TextMuted,
                    BackColor, G2.WrapFlags(Text, Brand.FontBody, _text.Width, false));
            }

            protected override void OnVisibleChanged(EventArgs e)
            {
                base.OnVisibleChanged(e);
                // Restarts or stops the timer whenever visibility changes, using the remembered
                // Running request.
                _timer.Enabled = Visible && _wantRunning;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // The timer is disposed with the control so it stops ticking against a
                    // disposed control.
                    _timer.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
