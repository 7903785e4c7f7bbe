/*
 * Edits the direct-route (split-tunnel) rules in a borderless dialog. The dialog has three parts:
 * the server-supplied list with its own switch, the user's own sites with a switch and a
 * searchable paged list, and preset tiles that add or remove groups of sites. Each edit goes
 * through Apply, which replaces the immutable BypassRules value and saves it through BypassStore
 * (skipped in preview mode). Apply then calls RefreshAll, which pushes the rules into the controls
 * and asks LayoutContent to recompute every bound from top to bottom, and finally it raises
 * RulesChanged. _suspendToggle stops toggle writes made during a refresh from looping back into
 * Apply. _appliedRules holds the rules the connection was built with, and a reconnect hint appears
 * while connected and the two differ.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.App.Bypass;
using Sylevik.Core;
using Sylevik.App.Ui;
using LineIcons = Sylevik.App.Ui.LineIcons;

namespace Sylevik.App
{
    /// <summary>
    /// «В обход VPN»: список Sylevik, полученный с сервера, свои сайты пользователя и готовые наборы —
    /// всё это открывается напрямую, мимо VPN.
    /// </summary>
    public sealed class BypassForm : Form
    {
        /// <summary>
        /// Design width at 96 DPI; LayoutContent passes it through S, so the real window width
        /// follows the monitor scale.
        /// </summary>
        private const Int32 WindowWidth = 600;
        private const Int32 Pad = 16;
        private const Int32 TilePad = 16;
        /// <summary>
        /// Upper limit for the scrolling category view inside the server card; taller content
        /// scrolls within _categoryScroll instead of stretching the card.
        /// </summary>
        internal const Int32 CategoriesMaxHeight = 188;
        /// <summary>
        /// LayoutList shows the range label and pager only when more than this many sites match;
        /// exactly 10 matches still fit without a pager.
        /// </summary>
        internal const Int32 PageSize = 10;
        private const Int32 PresetHeight = 44;
        private const Int32 PresetGap = 8;
        private const Int32 PagerHeight = 44;
        private const Int32 EmptyHeight = 168;

        /// <summary>
        /// True only for instances made by CreateForPreview; it turns saving into a no-op success
        /// and suppresses all toasts.
        /// </summary>
        private readonly Boolean _preview;
        /// <summary>
        /// Null when no server list has been received; every reader checks for null before touching
        /// it.
        /// </summary>
        private readonly BypassList _serverList;
        /// <summary>
        /// Current rules. They are only ever replaced by assigning a new value, in Apply and in
        /// CreateForPreview.
        /// </summary>
        private BypassRules _rules;
        /// <summary>Последнее из <see cref="_rules"/>, с которым профиль собирался: если расходится — пора переподключить.</summary>
        private BypassRules _appliedRules;
        private ScrollHost _scroll;
        private Panel _content;

        private Card _serverCard;
        private Label _serverTitle;
        private Label _serverNote;
        private Label _serverHow;
        private ScrollHost _categoryScroll;
        private CategoryListView _serverDomains;
        private Label _keepLabel;
        private ToggleSwitch _serverToggle;
        private Panel _serverLineTop;
        private Panel _serverLineBottom;

        internal const String ServerHowText =
            "Банки, госуслуги, платежи и игры из этого списка открываются напрямую, мимо VPN. "
            + "Список задаёт Sylevik и обновляет его сама.";
        internal const String KeepTitle = "Эти сайты всё равно открываются через VPN";

        private Label _ownRubric;
        private Card _enableCard;
        private Label _enableTitle;
        private Label _enableNote;
        private ToggleSwitch _toggle;

        private Label _reconnectLabel;

        private Label _presetsLabel;
        /// <summary>
        /// One tile per entry of BypassRules.Presets, in the same order; LayoutContent places them
        /// two per row by index.
        /// </summary>
        private readonly List<PresetTile> _presets = new List<PresetTile>();

        internal const String EnableNoteText =
            "Сайты из списка идут напрямую, мимо VPN, — удобно для банков и госуслуг. "
            + "Всё остальное — через VPN.";
        internal const String EnableOffText =
            "Свои правила сохранены, но не работают — эти сайты сейчас идут через VPN";
        private const String ServerNoteOffText = "Выключен: эти сайты идут через VPN";
        private const String ServerNoteNoneText = "Список ещё не получен — появится после выхода в сеть";
        private const String FullTunnelNoteText =
            "Сейчас не действует: подключение поднято без прямого выхода мимо VPN.\n"
            + "Переподключитесь — проверим снова.";

        private Label _listRubric;
        private IconButton _clearButton;
        private IconButton _addButton;
        private LabeledField _search;

        private Card _listCard;
        private PagedSiteList _list;
        private EmptyState _empty;
        private Label _rangeLabel;
        private PagerStrip _pager;
        private Label _statusLabel;

        internal const String AddLabel = "Сайт";
        internal const String ClearLabel = "Очистить всё";
        internal const String EmptyTitle = "Список пуст";
        internal const String EmptyBody =
            "Банк или госуслуги не открываются при включённом VPN? "
            + "Добавьте сайт — он пойдёт напрямую, а VPN останется включённым для всего остального";
        internal const String NothingFound = "Ничего не найдено";
        internal const String KeepLinePrefix = "Через VPN всё равно: ";
        internal const String RemovedText = "Удалено";
        internal const String UndoText = "Отменить";
        internal const String ClearedText = "Список очищен";

        /// <summary>
        /// Indexed by Month - 1 in UpdatedLine, so January maps to element 0.
        /// </summary>
        private static readonly String[] MonthsGenitive = new[]
        {
            "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря"
        };

        /// <summary>
        /// Zero-based page of the filtered list; RefreshList clamps it whenever the filter or the
        /// rules change.
        /// </summary>
        private Int32 _page;
        /// <summary>
        /// Raised while refresh code assigns Checked on either switch, so the CheckedChanged
        /// handlers return early instead of saving again.
        /// </summary>
        private Boolean _suspendToggle;
        /// <summary>
        /// Computed by RefreshAll and read by LayoutContent to decide whether the reconnect line
        /// takes space.
        /// </summary>
        private Boolean _showReconnect;

        /// <summary>
        /// Invoked with the new rules after each successful save, and not invoked when saving
        /// fails.
        /// </summary>
        public Action<BypassRules> RulesChanged;

        /// <summary>
        /// Loads the rules from BypassStore, starts disconnected and has no server list, so the
        /// server card shows the "not received yet" note.
        /// </summary>
        public BypassForm()
            : this(false, null, false, null)
        {
        }

        /// <summary>
        /// Takes the store's Current snapshot once; _serverList is readonly, so a later update of
        /// the store does not reach an open form.
        /// </summary>
        public BypassForm(BypassListStore server)
            : this(false, null, false, server == null ? null : server.Current)
        {
        }

        private BypassForm(Boolean preview, BypassRules rules, Boolean connected, BypassList serverList)
        {
            // All fields are set before Build, because Build ends in RefreshAll, which reads
            // _rules, _serverList and VpnConnected.
            _preview = preview;
            _serverList = serverList;
            _rules = rules ?? BypassStore.Load();
            // Starting with applied equal to current keeps the reconnect hint hidden until the
            // user changes something.
            _appliedRules = _rules;
            VpnConnected = connected;
            Build();
            // Runs after Build so that every child control exists when the design scale is
            // applied.
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Подключение поднято и живёт: влияет на строку про переподключение.</summary>
        public Boolean VpnConnected { get; set; }

        /// <summary>
        /// Switches both notes to the full-tunnel text and mutes the server domains. The setter
        /// does not refresh, so RefreshAll must run before the change shows.
        /// </summary>
        public Boolean FullTunnelUnbound { get; set; }

        public BypassRules Rules { get { return _rules; } }

        /// <summary>
        /// Sample server body used only by the preview. It must start with '{', because
        /// PreviewBodyUpdated splices an updatedAt field in right after that character.
        /// </summary>
        internal const String PreviewServerBodyJson =
            "{\"listVersion\":\"342f7b3aa771\",\"ttlSeconds\":21600,\"categories\":[\"bank\",\"gov\",\"payment\",\"service\",\"game\",\"shop\",\"telecom\",\"media\",\"other\"],\"entries\":["
            + "{\"domain\":\"sberbank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"tbank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"alfabank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"vtb.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"gazprombank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"raiffeisen.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"psbank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"sovcombank.ru\",\"match\":\"suffix\",\"category\":\"bank\"},"
            + "{\"domain\":\"gosuslugi.ru\",\"match\":\"suffix\",\"category\":\"gov\"},"
            + "{\"domain\":\"nalog.gov.ru\",\"match\":\"suffix\",\"category\":\"gov\"},"
            + "{\"domain\":\"mos.ru\",\"match\":\"suffix\",\"category\":\"gov\"},"
            + "{\"domain\":\"sfr.gov.ru\",\"match\":\"suffix\",\"category\":\"gov\"},"
            + "{\"domain\":\"rosreestr.gov.ru\",\"match\":\"exact\",\"category\":\"gov\"},"
            + "{\"domain\":\"nspk.ru\",\"match\":\"suffix\",\"category\":\"payment\"},"
            + "{\"domain\":\"yoomoney.ru\",\"match\":\"suffix\",\"category\":\"payment\"},"
            + "{\"domain\":\"mironline.ru\",\"match\":\"suffix\",\"category\":\"payment\"},"
            + "{\"domain\":\"sylevik.ru\",\"match\":\"suffix\",\"category\":\"service\"},"
            + "{\"domain\":\"servicehub.example\",\"match\":\"suffix\",\"category\":\"service\"},"
            + "{\"domain\":\"mts.ru\",\"match\":\"suffix\",\"category\":\"telecom\"},"
            + "{\"domain\":\"beeline.ru\",\"match\":\"suffix\",\"category\":\"telecom\"},"
            + "{\"domain\":\"wildberries.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"ozon.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"avito.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"dns-shop.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"mvideo.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"citilink.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"eldorado.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"lamoda.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"megamarket.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"market.yandex.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"petrovich.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"leroymerlin.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"vseinstrumenti.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"sportmaster.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"detmir.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"letu.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"goldapple.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"rivegauche.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"ulybkaradugi.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"magnit.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"pyaterochka.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"perekrestok.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"lenta.com\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"auchan.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"metro-cc.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"vkusvill.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"samokat.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"sbermarket.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"delivery-club.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"dodopizza.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"kfc.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"burgerking.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"aliexpress.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"joom.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"kazanexpress.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"onlinetrade.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"technopark.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"holodilnik.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"regard.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"svyaznoy.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"cdek.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"boxberry.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"pochta.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"sdek.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"pickpoint.ru\",\"match\":\"suffix\",\"category\":\"shop\"},"
            + "{\"domain\":\"steampowered.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"steamcontent.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"steamstatic.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"epicgames.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"gog.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"battle.net\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"blizzard.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"riotgames.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"ea.com\",\"match\":\"suffix\",\"category\":\"game\"},"
            + "{\"domain\":\"rutube.ru\",\"match\":\"suffix\",\"category\":\"media\"},"
            + "{\"domain\":\"kinopoisk.ru\",\"match\":\"suffix\",\"category\":\"media\"},"
            + "{\"domain\":\"2gis.ru\",\"match\":\"suffix\",\"category\":\"other\"}"
            + "],\"apps\":["
            + "{\"name\":\"steam.exe\",\"category\":\"game\",\"enabled\":true},"
            + "{\"name\":\"epicgameslauncher.exe\",\"category\":\"game\",\"enabled\":true}],"
            + "\"keep\":["
            + "{\"domain\":\"store.steampowered.com\",\"match\":\"suffix\"},"
            + "{\"domain\":\"steamcommunity.com\",\"match\":\"suffix\"}"
            + "]}";

        /// <summary>
        /// Builds a body whose updatedAt comes first: it writes the opening brace, the field and a
        /// comma, then appends the sample without its first character. The invariant culture keeps
        /// the digits and separators independent of the user's locale.
        /// </summary>
        internal static String PreviewBodyUpdated(DateTime updatedUtc)
        {
            return "{\"updatedAt\":\""
                + updatedUtc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture)
                + "\"," + PreviewServerBodyJson.Substring(1);
        }

        /// <summary>
        /// Picks a demo state from a case-insensitive key. "empty" gives default rules and no
        /// connection, "warn" leaves the own-sites switch off, "server-off" disables the server
        /// list and "server-none" drops it. "full" sets the full-tunnel state and "page2" opens the
        /// second page of a long list; any other value gives enabled rules with a preset plus two
        /// sites.
        /// </summary>
        internal static BypassForm CreateForPreview(String demo)
        {
            // Reads Presets[1], so the preset table must have at least two entries.
            List<String> vpnAwareSites = new List<String>(BypassRules.Presets[1].Sites)
                { "sberbank.ru", "tinkoff.ru" };
            Boolean badSolo = String.Equals(demo, "empty", StringComparison.OrdinalIgnoreCase);
            Boolean presetAdded = String.Equals(demo, "warn", StringComparison.OrdinalIgnoreCase);
            Boolean serverOff = String.Equals(demo, "server-off", StringComparison.OrdinalIgnoreCase);
            Boolean noServer = String.Equals(demo, "server-none", StringComparison.OrdinalIgnoreCase);
            BypassRules rules = badSolo
                ? BypassRules.Default
                : new BypassRules(!presetAdded, vpnAwareSites);
            if (serverOff) rules = rules.WithServerEnabled(false);
            BypassList serverList = noServer
                ? null
                : BypassList.Parse(PreviewBodyUpdated(DateTime.UtcNow.AddDays(-2)));
            // Passing !badSolo as connected means only the "empty" demo starts disconnected.
            BypassForm form = new BypassForm(true, rules, !badSolo, serverList);
            form.FullTunnelUnbound = String.Equals(demo, "full",
                StringComparison.OrdinalIgnoreCase);
            // When connected, pretending the applied rules were empty makes RefreshAll show the
            // reconnect hint whenever the demo rules differ from BypassRules.Empty.
            if (form.VpnConnected) form._appliedRules = BypassRules.Empty;
            if (String.Equals(demo, "page2", StringComparison.OrdinalIgnoreCase))
            {
                List<String> longer = new List<String>(vpnAwareSites);
                // Pads the list with generated names up to 35 entries, which with ten per page is
                // enough to need the pager and a second page.
                for (Int32 i = longer.Count; i < 35; i++)
                    longer.Add("site" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".ru");
                form._rules = new BypassRules(true, longer);
                form._page = 1;
            }
            // A second refresh is needed because the rules, page and full-tunnel flag were changed
            // after the constructor's own refresh.
            form.RefreshAll();
            return form;
        }

        /// <summary>
        /// The validator passed in always returns the same error text, so any submit shows the
        /// error state; the "error" state submits a sample to show it.
        /// </summary>
        internal static AddSitesDialog CreateAddPreview(String state)
        {
            AddSitesDialog form = new AddSitesDialog(
                raw => "Не похоже на домен. Пример: gosuslugi.ru");
            if (String.Equals(state, "error", StringComparison.OrdinalIgnoreCase))
            {
                form.PreviewSubmit("gosuslugi");
            }
            return form;
        }

        /// <summary>
        /// Sets up the window, then creates the content controls in display order. The Location
        /// values given here are placeholders, because LayoutContent assigns every bound
        /// afterwards.
        /// </summary>
        private void Build()
        {
            Text = "Sylevik — в обход VPN";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            // Центр родителя, не экрана.
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            // The one-pixel padding leaves a ring around the client area where OnPaint draws the
            // window border.
            Padding = new Padding(1);
            // Lets Escape reach OnKeyDown even while a child control such as the search box has
            // focus.
            KeyPreview = true;

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            _content = _scroll.Content;

            TitleBar title = new TitleBar
            {
                Text = "В обход VPN",
                ShowMinimize = false,
                TitleMode = SectionTitleMode.RowHeader,
                SectionGlyph = LineIcons.Glyph.Route
            };
            title.CloseRequested += (sender, args) => Close();
            Controls.Add(title);

            // At design scale this gives 600 - 2 - 32 = 566 for the card width and 534 for the
            // inner width; LayoutContent later recomputes both with DPI applied.
            Int32 cardWidth = WindowWidth - Padding.Horizontal - 32;
            Int32 inner = cardWidth - 32;

            BuildServerCard(cardWidth, inner);
            BuildEnableCard(cardWidth, inner);
            BuildReconnectLine(cardWidth);
            BuildPresets(cardWidth);
            BuildListHeader(cardWidth);
            BuildList(cardWidth);
            BuildStatus(cardWidth);

            // Fills all texts and states and performs the first layout.
            RefreshAll();
        }

        /// <summary>
        /// Section header on the window background, added straight to the scroll content;
        /// PlaceRubric later sets its vertical position and height.
        /// </summary>
        private Label Rubric(String text, Int32 width)
        {
            Label label = Caption(text, new Rectangle(32, 0, width - 32, 20),
                Brand.FontBodySemibold, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleLeft);
            _content.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Builds the server card with 10x10 placeholder sizes; LayoutServerCard measures the texts
        /// and sets the real bounds.
        /// </summary>
        private void BuildServerCard(Int32 cardWidth, Int32 inner)
        {
            _serverCard = new Card
            {
                Name = "serverCard",
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = 120,
                ShadowSpread = 0,
                Bordered = true
            };
            _content.Controls.Add(_serverCard);

            _serverToggle = new ToggleSwitch { Name = "serverToggle", BackColor = Brand.Surface };
            _serverToggle.CheckedChanged += (sender, args) => OnServerToggleChanged();
            _serverCard.Controls.Add(_serverToggle);

            _serverTitle = Caption("Список Sylevik", new Rectangle(Pad, 0, 10, 10),
                Brand.FontBodyLarge, Brand.Text, Brand.Surface, ContentAlignment.TopLeft);
            // Название включает и выключает список.
            _serverTitle.Cursor = Cursors.Hand;
            // Clicking the title flips the switch, which raises CheckedChanged and goes through
            // OnServerToggleChanged like a direct click; nothing happens while the switch is
            // disabled.
            _serverTitle.Click += (sender, args) =>
            {
                if (_serverToggle.Enabled) _serverToggle.Checked = !_serverToggle.Checked;
            };
            _serverCard.Controls.Add(_serverTitle);
            _serverNote = Caption(String.Empty,
                new Rectangle(Pad, 0, 10, 10), Brand.FontBodySmall, Brand.TextMuted, Brand.Surface, ContentAlignment.TopLeft);
            _serverNote.Name = "serverNote";
            _serverCard.Controls.Add(_serverNote);

            _serverHow = Caption(ServerHowText, new Rectangle(Pad, 0, 10, 10),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Surface, ContentAlignment.TopLeft);
            _serverCard.Controls.Add(_serverHow);

            _categoryScroll = new ScrollHost { Name = "serverCategories", BackColor = Brand.Surface };
            _serverCard.Controls.Add(_categoryScroll);
            // The category view sits inside its own ScrollHost so a long list scrolls within the
            // card, up to CategoriesMaxHeight.
            _serverDomains = new CategoryListView(this)
            {
                Name = "serverDomains",
                BackColor = Brand.Surface
            };
            _categoryScroll.Content.Controls.Add(_serverDomains);

            _keepLabel = Caption(String.Empty, new Rectangle(Pad, 0, 10, 10),
                Brand.FontBodySmall, Brand.Text, Brand.Surface, ContentAlignment.TopLeft);
            _serverCard.Controls.Add(_keepLabel);

            // Separators above the category view and between it and the keep line;
            // LayoutServerCard decides whether each one is visible.
            _serverLineTop = new Panel { BackColor = Brand.Border, Height = 1 };
            _serverLineBottom = new Panel { BackColor = Brand.Border, Height = 1 };
            _serverCard.Controls.Add(_serverLineTop);
            _serverCard.Controls.Add(_serverLineBottom);
        }

        /// <summary>
        /// Same header shape as the server card (switch, clickable title and note), laid out by the
        /// shared LayoutToggleCard.
        /// </summary>
        private void BuildEnableCard(Int32 cardWidth, Int32 inner)
        {
            _ownRubric = Rubric("Свои сайты", cardWidth);

            _enableCard = new Card
            {
                Name = "ownCard",
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = 80,
                ShadowSpread = 0
            };
            _content.Controls.Add(_enableCard);

            _toggle = new ToggleSwitch { BackColor = Brand.Surface };
            _toggle.CheckedChanged += (sender, args) => OnToggleChanged();
            _enableCard.Controls.Add(_toggle);

            _enableTitle = Caption("Включить свои правила", new Rectangle(Pad, 0, 10, 10),
                Brand.FontBodyLarge, Brand.Text, Brand.Surface, ContentAlignment.TopLeft);
            // Название включает и выключает правила — то же движение, что у списка выше.
            _enableTitle.Cursor = Cursors.Hand;
            _enableTitle.Click += (sender, args) =>
            {
                if (_toggle.Enabled) _toggle.Checked = !_toggle.Checked;
            };
            _enableCard.Controls.Add(_enableTitle);
            _enableNote = Caption(EnableNoteText, new Rectangle(Pad, 0, 10, 10),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Surface, ContentAlignment.TopLeft);
            _enableCard.Controls.Add(_enableNote);
        }

        private void BuildReconnectLine(Int32 cardWidth)
        {
            // Hidden at start; LayoutContent shows it only when RefreshAll has set _showReconnect.
            _reconnectLabel = Caption(
                "Изменения применятся после переподключения.",
                new Rectangle(32, 0, cardWidth - 32, 20),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleLeft);
            _reconnectLabel.Visible = false;
            _content.Controls.Add(_reconnectLabel);
        }

        private void BuildPresets(Int32 cardWidth)
        {
            _presetsLabel = Rubric("Готовые наборы", cardWidth);

            // Each tile's Click toggles its own preset, and RefreshAll sets the tile's fill state
            // from the current rules.
            foreach (BypassPreset preset in BypassRules.Presets)
            {
                BypassPreset captured = preset;
                PresetTile tile = new PresetTile(this, preset) { BackColor = Brand.Bg };
                tile.Click += (sender, args) => TogglePreset(captured);
                _presets.Add(tile);
                _content.Controls.Add(tile);
            }
        }

        private void BuildListHeader(Int32 cardWidth)
        {
            _listRubric = Rubric("Список", cardWidth);

            _addButton = new IconButton(this, LineIcons.Glyph.Globe, true)
            {
                Text = AddLabel,
                BackColor = Brand.Bg
            };
            // The width comes from the button's preferred width so the label fits; the height of
            // 36 matches headerHeight in LayoutContent.
            _addButton.Size = new Size(_addButton.PreferredWidth(), 36);
            _addButton.Click += (sender, args) => OpenAddDialog();
            _content.Controls.Add(_addButton);

            _clearButton = new IconButton(this, LineIcons.Glyph.Trash2, false)
            {
                Text = ClearLabel,
                BackColor = Brand.Bg
            };
            _clearButton.Size = new Size(_clearButton.PreferredWidth(), 36);
            _clearButton.Click += (sender, args) => AskClear();
            _content.Controls.Add(_clearButton);

            _search = new LabeledField
            {
                Glyph = LineIcons.Glyph.Search,
                Cue = "Поиск по списку",
                BackColor = Brand.Bg,
                Size = new Size(cardWidth, 40),
                Location = new Point(Pad, 0)
            };
            // Any change to the search text returns to the first page and re-filters. A full
            // layout follows because the list height and the visibility of the pager can change.
            _search.Box.TextChanged += (sender, args) =>
            {
                _page = 0;
                RefreshList();
                LayoutContent();
            };
            _content.Controls.Add(_search);
        }

        /// <summary>
        /// The list card holds either the paged rows or the empty state, plus the range label and
        /// the pager below the rows.
        /// </summary>
        private void BuildList(Int32 cardWidth)
        {
            _listCard = new Card
            {
                Location = new Point(Pad, 0),
                Width = cardWidth,
                Height = 48,
                ShadowSpread = 0
            };
            _content.Controls.Add(_listCard);

            _list = new PagedSiteList(this)
            {
                Name = "pagedList",
                BackColor = Brand.Surface,
                Location = Point.Empty
            };
            // Removal goes through OnRemoveSite, which also offers undo.
            _list.RemoveRequested += OnRemoveSite;
            _listCard.Controls.Add(_list);

            _empty = new EmptyState
            {
                Glyph = LineIcons.Glyph.Globe,
                Title = EmptyTitle,
                Body = EmptyBody,
                BackColor = Brand.Surface
            };
            _listCard.Controls.Add(_empty);

            _rangeLabel = Caption(String.Empty, new Rectangle(Pad, 0, 200, 20),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Surface, ContentAlignment.MiddleLeft);
            _rangeLabel.Name = "pageRange";
            _listCard.Controls.Add(_rangeLabel);

            _pager = new PagerStrip(this)
            {
                Name = "pager",
                BackColor = Brand.Surface
            };
            // The requested page is stored as is; RefreshList clamps it against the filtered count
            // before slicing.
            _pager.PageRequested += page =>
            {
                _page = page;
                RefreshList();
                LayoutContent();
            };
            _listCard.Controls.Add(_pager);
        }

        /// <summary>
        /// The status line sits below the list card and only takes space while it has text.
        /// </summary>
        private void BuildStatus(Int32 cardWidth)
        {
            _statusLabel = Caption(String.Empty, new Rectangle(32, 0, cardWidth - 32, 20),
                Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleLeft);
            _content.Controls.Add(_statusLabel);
        }

        /// <summary>
        /// Scales design pixels by the current DPI once the window handle exists. Before that it
        /// returns the value unchanged, so layout done in the constructor uses design units and
        /// OnLoad lays out again.
        /// </summary>
        private Int32 S(Int32 value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Places every content control in one top-to-bottom pass while accumulating y. It then
        /// sets the scroll content height and makes the client height 44 plus the content height
        /// plus padding.
        /// </summary>
        private void LayoutContent()
        {
            Int32 width = S(WindowWidth);
            Int32 cardWidth = width - Padding.Horizontal - S(Pad) * 2;
            Int32 inner = cardWidth - S(TilePad) * 2;
            Int32 x = S(Pad);
            Int32 y = S(8);

            Int32 serverHeight = LayoutServerCard(cardWidth, inner);
            _serverCard.Bounds = new Rectangle(x, y, cardWidth, serverHeight);
            // Leaves a 24-pixel gap (scaled) between the server card and the next section.
            y += _serverCard.Height + S(24);

            y = PlaceRubric(_ownRubric, y, inner);

            _enableCard.Bounds = new Rectangle(x, y, cardWidth,
                LayoutToggleCard(_enableTitle, _enableNote, _toggle, cardWidth, inner));
            y += _enableCard.Height;

            // The reconnect line is measured at the inner width and indented by TilePad to line up
            // with the card text.
            if (_showReconnect)
            {
                y += S(8);
                _reconnectLabel.Visible = true;
                _reconnectLabel.Bounds = new Rectangle(
                    x + S(TilePad), y, inner, Measure(
                        _reconnectLabel.Text, _reconnectLabel.Font, inner));
                y += _reconnectLabel.Height;
            }
            else _reconnectLabel.Visible = false;

            y += S(24);

            y = PlaceRubric(_presetsLabel, y, inner);

            // Наборы — плитками в две колонки.
            Int32 tileWidth = (cardWidth - S(PresetGap)) / 2;
            for (Int32 i = 0; i < _presets.Count; i++)
            {
                Int32 column = i % 2;
                if (i > 0 && column == 0) y += S(PresetHeight) + S(PresetGap);
                _presets[i].Bounds = new Rectangle(
                    x + column * (tileWidth + S(PresetGap)), y, tileWidth, S(PresetHeight));
            }
            // Adds the height of the last row plus the section gap; this happens even when the
            // preset list is empty.
            y += S(PresetHeight) + S(24);

            // The list header row is 36 tall. The rubric is centred vertically in it, the Add
            // button is pinned to the right and Clear sits 8 to its left.
            Int32 headerHeight = S(36);
            Int32 titleHeight = Measure(_listRubric.Text, _listRubric.Font, inner);
            _listRubric.Bounds = new Rectangle(
                x + S(TilePad), y + (headerHeight - titleHeight) / 2,
                inner / 2, titleHeight);

            _addButton.Location = new Point(x + cardWidth - _addButton.Width, y);
            // Clear is hidden when there are no sites; its location is still computed but does not
            // matter while hidden.
            _clearButton.Visible = !_rules.IsEmpty;
            _clearButton.Location = new Point(
                _addButton.Left - S(8) - _clearButton.Width, y);
            y += headerHeight + S(8);

            // The search box is hidden and takes no space while the list has no sites.
            _search.Visible = !_rules.IsEmpty;
            if (!_rules.IsEmpty)
            {
                _search.Bounds = new Rectangle(x, y, cardWidth, S(40));
                y += _search.Height + S(8);
            }

            _listCard.Bounds = new Rectangle(x, y, cardWidth, LayoutList(cardWidth, inner));
            y += _listCard.Height;

            // Apply fills this on a save failure and clears it on success.
            if (_statusLabel.Text.Length > 0)
            {
                y += S(8);
                _statusLabel.Visible = true;
                _statusLabel.Bounds = new Rectangle(
                    x + S(TilePad), y, inner, Measure(
                        _statusLabel.Text, _statusLabel.Font, inner));
                y += _statusLabel.Height;
            }
            else _statusLabel.Visible = false;

            y += S(16);
            // The scroll host needs the full content height to size its scrolling range; the
            // window adds 44 on top for the title bar.
            _scroll.SetContentHeight(y);
            ClientSize = new Size(width, S(44) + y + Padding.Vertical);
        }

        /// <summary>
        /// Empty or null text measures as 0, so empty labels collapse and take no vertical space.
        /// </summary>
        private Int32 Measure(String text, Font font, Int32 width)
        {
            if (String.IsNullOrEmpty(text)) return 0;
            return ContentView.MeasureTextFor(this, text, font, width);
        }

        /// <summary>
        /// Positions a rubric at y with the card text indent and returns the y below it plus an
        /// 8-pixel gap.
        /// </summary>
        private Int32 PlaceRubric(Label rubric, Int32 y, Int32 inner)
        {
            Int32 height = Measure(rubric.Text, rubric.Font, inner);
            rubric.Bounds = new Rectangle(S(Pad) + S(TilePad), y, inner, height);
            return y + height + S(8);
        }

        /// <summary>
        /// Stacks the title and note in a left column whose width is inner minus the toggle width
        /// minus one pad. The toggle is centred against that text block, or pinned to the top if
        /// the toggle is taller. For example, title 22 and note 36 give 60; a 24-tall toggle sits
        /// 18 below the pad, and the card is 16 + 60 + 16 = 92.
        /// </summary>
        private Int32 LayoutToggleCard(Label title, Label note, ToggleSwitch toggle, Int32 cardWidth, Int32 inner)
        {
            Int32 pad = S(Pad);
            Int32 titleWidth = inner - toggle.Width - S(Pad);

            Int32 titleHeight = Measure(title.Text, title.Font, titleWidth);
            title.Bounds = new Rectangle(pad, pad, titleWidth, titleHeight);
            Int32 noteHeight = Measure(note.Text, note.Font, titleWidth);
            note.Bounds = new Rectangle(pad, pad + titleHeight + S(2), titleWidth, noteHeight);
            Int32 left = titleHeight + S(2) + noteHeight;

            toggle.Location = new Point(
                cardWidth - pad - toggle.Width, pad + Math.Max(0, (left - toggle.Height) / 2));
            return pad + Math.Max(left, toggle.Height) + pad;
        }

        /// <summary>
        /// Lays out the same header as LayoutToggleCard, then the explanation text, then the
        /// optional category view and keep line. Returns the total card height.
        /// </summary>
        private Int32 LayoutServerCard(Int32 cardWidth, Int32 inner)
        {
            Int32 pad = S(Pad);
            Int32 titleWidth = inner - _serverToggle.Width - S(Pad);

            Int32 titleHeight = Measure(_serverTitle.Text, _serverTitle.Font, titleWidth);
            _serverTitle.Bounds = new Rectangle(pad, pad, titleWidth, titleHeight);
            Int32 noteHeight = Measure(_serverNote.Text, _serverNote.Font, titleWidth);
            _serverNote.Bounds = new Rectangle(pad, pad + titleHeight + S(2), titleWidth, noteHeight);
            Int32 left = titleHeight + S(2) + noteHeight;

            _serverToggle.Location = new Point(
                cardWidth - pad - _serverToggle.Width, pad + Math.Max(0, (left - _serverToggle.Height) / 2));

            // 12 pixels (scaled) separate the header from the explanation text.
            Int32 y = pad + Math.Max(left, _serverToggle.Height) + S(12);
            Int32 howHeight = Measure(_serverHow.Text, _serverHow.Font, inner);
            _serverHow.Bounds = new Rectangle(pad, y, inner, howHeight);
            y += howHeight + pad;

            // The count comes from the categories set in RefreshServerCard; with no list it is 0
            // and the whole category block is hidden.
            Boolean hasSites = _serverDomains.Count > 0;
            _serverLineTop.Visible = hasSites;
            _categoryScroll.Visible = hasSites;
            _serverLineBottom.Visible = hasSites && _keepLabel.Text.Length > 0;
            _keepLabel.Visible = _keepLabel.Text.Length > 0;

            if (hasSites)
            {
                _serverLineTop.Bounds = new Rectangle(1, y, cardWidth - 2, 1);
                y += 1;
                Int32 listTop = S(8);
                // The list is 13 pixels narrower than its scroll host (cardWidth - pad - 14
                // against cardWidth - pad - 1).
                Int32 listWidth = cardWidth - pad - S(14);
                Int32 contentHeight = _serverDomains.Arrange(listWidth);
                // The view is the content height plus 8 above and below, capped at
                // CategoriesMaxHeight. For example, content 300 at 96 DPI gives a view of 188, and
                // the remaining 128 scroll inside the view.
                Int32 viewHeight = Math.Min(S(CategoriesMaxHeight), contentHeight + listTop * 2);
                _categoryScroll.Bounds = new Rectangle(
                    pad, y, cardWidth - pad - 1, viewHeight);
                _serverDomains.Location = new Point(0, listTop);
                _categoryScroll.SetContentHeight(contentHeight + listTop * 2);
                y += viewHeight;

                if (_keepLabel.Text.Length > 0)
                {
                    _serverLineBottom.Bounds = new Rectangle(1, y, cardWidth - 2, 1);
                    y += 1 + S(12);
                }
            }

            // The keep line goes under the category view, or directly under the explanation when
            // there are no categories.
            if (_keepLabel.Text.Length > 0)
            {
                Int32 keepHeight = Measure(_keepLabel.Text, _keepLabel.Font, inner);
                _keepLabel.Bounds = new Rectangle(pad, y, inner, keepHeight);
                y += keepHeight + S(12);
            }
            else if (!hasSites)
                y -= pad - S(4);

            return y;
        }

        /// <summary>
        /// Returns the list card height. It shows the empty state when there are no sites or no
        /// matches; otherwise it shows the rows, plus the pager when the matches exceed PageSize.
        /// </summary>
        private Int32 LayoutList(Int32 cardWidth, Int32 inner)
        {
            Int32 filtered = FilteredSites().Count;
            if (_rules.IsEmpty || filtered == 0)
            {
                _list.Visible = false;
                _rangeLabel.Visible = false;
                _pager.Visible = false;
                _empty.Visible = true;
                // Tells an empty list apart from a search with no matches; the no-match case shows
                // only the title, with an empty body.
                _empty.Title = _rules.IsEmpty ? EmptyTitle : NothingFound;
                _empty.Body = _rules.IsEmpty ? EmptyBody : String.Empty;
                Int32 bodyHeight = _empty.Arrange(inner);
                _empty.Location = new Point(S(Pad), S(24));
                return S(24) + bodyHeight + S(24);
            }

            _empty.Visible = false;
            _list.Visible = true;
            _list.Location = Point.Empty;
            Int32 listHeight = _list.Arrange(cardWidth);

            Boolean paged = filtered > PageSize;
            _rangeLabel.Visible = paged;
            _pager.Visible = paged;
            if (paged)
            {
                Int32 pagerHeight = S(PagerHeight);
                // The page count and range text come from BypassPaging and use the filtered count,
                // not the full list.
                _pager.SetPages(BypassPaging.PageCount(filtered), _page);
                Int32 pagerWidth = _pager.PreferredWidth();
                _pager.Bounds = new Rectangle(
                    cardWidth - S(8) - pagerWidth, listHeight, pagerWidth, pagerHeight);

                _rangeLabel.Text = BypassPaging.RangeText(_page, filtered);
                Int32 height = Measure(_rangeLabel.Text, _rangeLabel.Font, inner);
                // The range label runs from the left pad up to the pager, and is never narrower
                // than 40 scaled pixels.
                _rangeLabel.Bounds = new Rectangle(
                    S(Pad), listHeight + (pagerHeight - height) / 2,
                    Math.Max(S(40), _pager.Left - S(Pad)), height);

                // The pager row is added below the rows, so the card height includes it.
                listHeight += pagerHeight;
            }

            return listHeight;
        }

        private List<String> FilteredSites()
        {
            // Guards the case where the search box has not been created yet; the query is trimmed,
            // and the matching itself is done in BypassPaging.Filter.
            String query = _search == null ? String.Empty :
                (_search.Text ?? String.Empty).Trim();
            return BypassPaging.Filter(_rules.Sites, query);
        }

        /// <summary>
        /// Clamps the page before slicing, so a page left over from a deletion or a narrower filter
        /// falls back into range.
        /// </summary>
        private void RefreshList()
        {
            List<String> filtered = FilteredSites();
            _page = BypassPaging.Clamp(_page, filtered.Count);
            _list.SetItems(BypassPaging.Slice(filtered, _page));
        }

        /// <summary>
        /// Single refresh path after every change: server card, own-sites switch and note, preset
        /// states, list rows, reconnect flag, then layout.
        /// </summary>
        private void RefreshAll()
        {
            RefreshServerCard();

            // The "saved but inactive" note shows only when the own switch is off, the list is not
            // empty and the full-tunnel note does not take precedence.
            Boolean ownOff = !_rules.Enabled && !_rules.IsEmpty && !FullTunnelUnbound;
            // Without this flag, setting Checked would raise CheckedChanged and call Apply from
            // inside a refresh.
            _suspendToggle = true;
            _toggle.Checked = _rules.Enabled;
            _toggle.Enabled = true;
            _suspendToggle = false;

            _enableNote.Text = ownOff
                ? EnableOffText
                : (FullTunnelUnbound ? FullTunnelNoteText : EnableNoteText);

            foreach (PresetTile tile in _presets)
                tile.State = PresetState(tile.Preset);
            RefreshList();

            // Connected and different from the rules the connection was built with means the edits
            // are not active yet.
            _showReconnect = VpnConnected && !_rules.Equals(_appliedRules);
            LayoutContent();
        }

        /// <summary>
        /// Added when every preset site is present, Partial when at least one is, None otherwise.
        /// </summary>
        private PresetFill PresetState(BypassPreset preset)
        {
            if (_rules.ContainsAll(preset.Sites)) return PresetFill.Added;
            foreach (String site in preset.Sites)
            {
                if (_rules.Contains(site)) return PresetFill.Partial;
            }
            return PresetFill.None;
        }

        /// <summary>
        /// Syncs the server switch without re-entering Apply, then builds the note. The full-tunnel
        /// text wins; otherwise the note says the list is missing, or gives the site count, the
        /// update age and an off marker on separate lines.
        /// </summary>
        private void RefreshServerCard()
        {
            _suspendToggle = true;
            _serverToggle.Checked = _rules.ServerEnabled;
            _serverToggle.Enabled = true;
            _suspendToggle = false;

            Boolean hasFresh = _serverList != null;
            String noteText;
            if (FullTunnelUnbound) noteText = FullTunnelNoteText;
            else if (!hasFresh) noteText = ServerNoteNoneText;
            else
            {
                noteText = BypassList.SiteCountLine(_serverList.Sites.Count);
                // Compares against local now, so the day count follows the user's calendar.
                String updated = UpdatedLine(_serverList.UpdatedAtUtc, DateTime.Now);
                if (updated.Length > 0) noteText += "\n" + updated;
                if (!_rules.ServerEnabled) noteText += "\n" + ServerNoteOffText;
            }
            _serverNote.Text = noteText;

            String domainsText = hasFresh ? ServerDomainsText(_serverList) : String.Empty;
            _serverDomains.Text = domainsText;
            // Passing null when there is no list empties the view, which makes its Count 0 and
            // hides the category block in LayoutServerCard.
            _serverDomains.SetCategories(hasFresh ? _serverList.SitesByCategory() : null);
            // The domains look muted when the server switch is off or while the full-tunnel state
            // is set.
            _serverDomains.Muted = !_rules.ServerEnabled || FullTunnelUnbound;

            _keepLabel.Text = hasFresh && _serverList.Keep.Count > 0
                ? KeepTitle + ": " + String.Join(", ", ToArray(_serverList.Keep))
                : String.Empty;
        }

        /// <summary>
        /// Counts calendar days in local time, not elapsed hours: a list updated late yesterday and
        /// viewed just after midnight reads "yesterday". A date in the future also counts as today.
        /// Ages from 2 to 30 show a count with the plural form, and older ones show the day, the
        /// genitive month and the year. A value of Unspecified kind is treated as UTC by
        /// ToLocalTime.
        /// </summary>
        internal static String UpdatedLine(DateTime? updatedUtc, DateTime nowLocal)
        {
            if (!updatedUtc.HasValue) return String.Empty;
            DateTime local = updatedUtc.Value.Kind == DateTimeKind.Local
                ? updatedUtc.Value : updatedUtc.Value.ToLocalTime();
            Int32 days = (nowLocal.Date - local.Date).Days;
            if (days <= 0) return "Список обновлён сегодня";
            if (days == 1) return "Список обновлён вчера";
            if (days <= 30) return "Список обновлён " + days.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " " + Plural(days, "день", "дня", "дней") + " назад";
            return "Список обновлён " + local.Day.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " " + MonthsGenitive[local.Month - 1] + " "
                + local.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>Русские множественные: 1 день · 2 дня · 5 дней · 21 день.</summary>
        internal static String Plural(Int32 count, String one, String few, String many)
        {
            // Teens take the "many" form before the last digit is checked. For example, 21 gives
            // mod100 21 and mod10 1, so "one"; 12 falls in 11–14, so "many"; 3 gives "few"; 25
            // gives "many".
            Int32 mod100 = Math.Abs(count) % 100;
            if (mod100 >= 11 && mod100 <= 14) return many;
            Int32 mod10 = mod100 % 10;
            if (mod10 == 1) return one;
            if (mod10 >= 2 && mod10 <= 4) return few;
            return many;
        }

        /// <summary>
        /// One line per category in the order SitesByCategory returns, then a keep line with its
        /// prefix if any domains are kept; the lines are joined with newlines.
        /// </summary>
        internal static String ServerDomainsText(BypassList list)
        {
            if (list == null) return String.Empty;
            List<String> lines = new List<String>();
            foreach (KeyValuePair<String, IList<String>> category in list.SitesByCategory())
                lines.Add(BypassList.CategoryLine(category.Key, category.Value));
            if (list.Keep.Count > 0)
                lines.Add(KeepLinePrefix + String.Join(", ", ToArray(list.Keep)));
            return String.Join("\n", lines.ToArray());
        }

        /// <summary>
        /// Copies the list into a fresh array; String.Join is called here with an array.
        /// </summary>
        private static String[] ToArray(IList<String> items)
        {
            String[] array = new String[items.Count];
            items.CopyTo(array, 0);
            return array;
        }

        /// <summary>
        /// Ignores changes made by a refresh; a user flip saves only the enabled flag, and
        /// userAdded is false so Apply never switches rules on by itself.
        /// </summary>
        private void OnToggleChanged()
        {
            if (_suspendToggle) return;
            Apply(_rules.WithEnabled(_toggle.Checked),
                _toggle.Checked ? "Свои сайты включены" : "Свои сайты выключены", false);
        }

        private void OnServerToggleChanged()
        {
            if (_suspendToggle) return;
            Apply(_rules.WithServerEnabled(_serverToggle.Checked),
                _serverToggle.Checked ? "Список Sylevik включён" : "Список Sylevik выключен", false);
        }

        /// <summary>
        /// Keeps the rules from before the removal so undo can put the site back in its old
        /// position.
        /// </summary>
        private void OnRemoveSite(Object sender, SiteEventArgs e)
        {
            BypassRules before = _rules;
            String site = e.Site;

            // Apply skips its plain toast for RemovedText, so the only toast shown is the one with
            // the undo button below.
            Apply(_rules.WithRemoved(site), RemovedText, false);
            ShowToast(RemovedText, UndoText, () =>
            {
                // Undo does nothing if the site is already back in the list or the form has been
                // disposed.
                if (_rules.Contains(site) || IsDisposed) return;
                // An empty message makes ShowToast return early, so undo shows no second toast.
                Apply(_rules.WithSites(MergeBack(before, _rules, site)), String.Empty, false);
            });
        }

        /// <summary>Возвращает домен на прежнее место среди сайтов, добавленных с тех пор.</summary>
        private static List<String> MergeBack(BypassRules before, BypassRules now, String site)
        {
            List<String> sites = new List<String>(now.Sites);
            Int32 index = 0;
            for (Int32 i = 0; i < before.Sites.Count; i++)
            {
                if (String.Equals(before.Sites[i], site, StringComparison.Ordinal))
                {
                    index = Math.Min(i, sites.Count);
                    break;
                }
            }
            sites.Insert(index, site);
            return sites;
        }

        /// <summary>
        /// Nothing is shown in preview mode or for empty text; toasts attach to the top-level form.
        /// </summary>
        private void ShowToast(String text, String action, Action onAction)
        {
            if (_preview || String.IsNullOrEmpty(text)) return;
            Form parent = TopLevelControl as Form;
            if (parent != null) Sylevik.App.Ui.Toast.Show(parent, text, action, onAction);
        }

        /// <summary>
        /// Asks for confirmation with the current site count and reads the answer before the dialog
        /// is disposed. It resets to the first page, then saves an empty site list.
        /// </summary>
        private void AskClear()
        {
            if (_rules.IsEmpty) return;
            Boolean confirmed;
            using (ClearListDialog dialog = new ClearListDialog(_rules.Sites.Count))
            {
                dialog.ShowDialog(TopLevelControl as Form ?? FindForm());
                confirmed = dialog.Confirmed;
            }
            if (!confirmed) return;
            _page = 0;
            Apply(_rules.WithSites(new String[0]), ClearedText, false);
        }

        /// <summary>
        /// A fully added preset is removed, which drops every site of the preset, including ones
        /// the user had also added by hand. Otherwise only the missing sites are added, and the
        /// page jumps to the first new one.
        /// </summary>
        private void TogglePreset(BypassPreset preset)
        {
            if (_rules.ContainsAll(preset.Sites))
            {
                List<String> remaining = new List<String>();
                foreach (String site in _rules.Sites)
                {
                    if (!ContainsSite(preset.Sites, site)) remaining.Add(site);
                }
                Apply(_rules.WithSites(remaining), "Набор «" + preset.Title + "» убран", false);
                return;
            }

            BypassRules before = _rules;
            BypassRules next = _rules.WithAdded(preset.Sites);
            // The preset was not fully present, yet nothing was added, which this code treats as
            // the size limit. The unchanged rules are applied again only to show the limit
            // message.
            if (next.Sites.Count - before.Sites.Count == 0)
            {
                Apply(before, LimitText, false);
                return;
            }
            OpenPageOf(before, next);
            Apply(next, "Набор «" + preset.Title + "» добавлен", true);
        }

        /// <summary>
        /// The number 500 appears only in this message text; this property does not check the list
        /// against it.
        /// </summary>
        private static String LimitText
        {
            get
            {
                return "Лимит — " + 500.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " сайтов. Удалите лишние, чтобы добавить новые";
            }
        }

        /// <summary>Открывает страницу с первым добавленным сайтом и сбрасывает поиск.</summary>
        private void OpenPageOf(BypassRules before, BypassRules next)
        {
            if (_search != null && _search.Text.Length > 0) _search.Text = String.Empty;
            for (Int32 i = 0; i < next.Sites.Count; i++)
            {
                if (!before.Contains(next.Sites[i]))
                {
                    _page = BypassPaging.PageOf(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Case-sensitive ordinal match, the same comparison MergeBack uses.
        /// </summary>
        private static Boolean ContainsSite(IList<String> sites, String value)
        {
            for (Int32 i = 0; i < sites.Count; i++)
            {
                if (String.Equals(sites[i], value, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// The dialog calls AddSites with the raw input; a null result means success and a string
        /// is the error to show.
        /// </summary>
        private void OpenAddDialog()
        {
            using (AddSitesDialog dialog = new AddSitesDialog(AddSites))
                dialog.ShowDialog(FindForm());
        }

        /// <summary>
        /// Splits the input on commas, semicolons and whitespace, normalizes each part, and counts
        /// parts that are invalid or already present. It adds the rest and returns null on success
        /// or an error message otherwise.
        /// </summary>
        private String AddSites(String raw)
        {
            String[] parts = (raw ?? String.Empty).Split(
                new Char[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Input made only of separators yields zero parts and this prompt.
            if (parts.Length == 0) return "Введите домен";

            BypassRules before = _rules;
            Int32 invalid = 0;
            Int32 skippedDuplicate = 0;
            List<String> candidates = new List<String>();
            HashSet<String> seen = new HashSet<String>(StringComparer.Ordinal);
            foreach (String part in parts)
            {
                String normalized = BypassRules.NormalizeSite(part);
                if (normalized == null) { invalid++; continue; }
                // A duplicate is either already in the saved list or repeated within this input;
                // the HashSet catches the second case.
                if (before.Contains(normalized) || !seen.Add(normalized))
                {
                    skippedDuplicate++;
                    continue;
                }
                candidates.Add(normalized);
            }

            BypassRules next = before.WithAdded(candidates);
            Int32 added = next.Sites.Count - before.Sites.Count;
            // Candidates that WithAdded did not keep are counted as refused by the limit; for
            // example, 5 candidates with 3 added gives 2.
            Int32 skippedFull = candidates.Count - added;

            if (added == 0)
            {
                // The limit message comes first, then the invalid-input messages (single or
                // plural), and otherwise everything was a duplicate.
                if (skippedFull > 0 || before.IsFull) return LimitText;
                if (invalid > 0 && parts.Length == 1) return "Не похоже на домен. Пример: gosuslugi.ru";
                if (invalid > 0) return "Ни один из " + invalid.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + " адресов не похож на домен";
                return "Эти сайты уже в списке";
            }

            // Appends the counts that apply, for example "Добавлено: 3 · уже в списке: 1".
            String result = AddedText(added);
            if (invalid > 0) result += " · не распознано: " + invalid.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (skippedDuplicate > 0) result += " · уже в списке: " + skippedDuplicate.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (skippedFull > 0) result += " · не влезло из-за лимита: " + skippedFull.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Jumps to the page of the first new site before Apply refreshes the list.
            OpenPageOf(before, next);
            Apply(next, result, true);
            return null;
        }

        private static String AddedText(Int32 added)
        {
            return "Добавлено: " + added.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private void Apply(BypassRules next, String message, Boolean userAdded)
        {
            // When the user adds the first sites to an empty list whose own switch is off, the
            // switch is turned on with them, and the toast says so.
            Boolean wakeServer = userAdded && _rules.IsEmpty && !_rules.Enabled && !next.IsEmpty;
            if (wakeServer) next = next.WithEnabled(true);

            _rules = next;
            // Preview counts as saved. On failure the new rules stay in memory, the status line
            // turns red and no toast or RulesChanged follows.
            Boolean saved = _preview || BypassStore.Save(_rules);
            if (!saved)
            {
                _statusLabel.Text = "Не удалось сохранить список — правила будут потеряны";
                _statusLabel.ForeColor = Brand.Danger;
                RefreshAll();
                return;
            }

            _statusLabel.Text = String.Empty;
            RefreshAll();
            // The removal toast is skipped here because OnRemoveSite shows its own toast with
            // undo.
            if (!String.Equals(message, RemovedText, StringComparison.Ordinal))
                ShowToast(wakeServer ? message + " · свои правила включены" : message, null, null);
            // The delegate is copied to a local so it cannot change between the null check and the
            // call.
            Action<BypassRules> changed = RulesChanged;
            if (changed != null) changed(_rules);
        }

        /// <summary>
        /// AutoSize is off so layout alone sets the size; UseMnemonic is off so '&amp;' in text
        /// shows literally.
        /// </summary>
        private static Label Caption(String text, Rectangle bounds, Font font, Color fore, Color back, ContentAlignment align)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Bounds = bounds,
                Font = font,
                ForeColor = fore,
                BackColor = back,
                TextAlign = align,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// The wheel goes to the category view first when the cursor is over it, then to the main
        /// scroll, and only falls through to the base handler when neither takes it.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Курсор над категориями листает их раньше основной прокрутки.
            if (_categoryScroll != null && _categoryScroll.Visible
                && _categoryScroll.ContainsCursor() && _categoryScroll.ScrollByWheel(e.Delta))
                return;
            if (_scroll != null && _scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Lays out again now that the handle exists, so S applies the real DPI, and then fits
            // the window into the work area with an 8-pixel margin.
            RefreshAll();
            Sylevik.App.Ui.WindowFit.FitToWorkArea(this, 8);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape)
            {
                // Suppressing the key press keeps Escape from also reaching the focused child
                // before the window closes.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The border is drawn only when the form is a top-level window, inside the one-pixel
            // padding ring, in a colour 35% of the way toward the faint text colour.
            if (!TopLevel) return;
            // Окно без рамки — рисуем тонкую границу.
            using (Pen border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
        }
    }
}
