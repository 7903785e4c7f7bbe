using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App {

    /// <summary>
    /// «Уведомления» — окно со списком новых и прочитанных карточек.
    /// </summary>
    public sealed class NoticesForm : Form {
        private const int WindowWidth = 600;
        private const int Pad = 16;
        private const int TileGap = 12;
        private const int GroupGap = 8;
        private const int MaxWindowHeight = 672;
        private const int MinWindowHeight = 220;

        public NoticesForm(ContentStore store) : this(store, false, null) {
        }

        private NoticesForm(ContentStore store, bool preview, ICollection<string> previewMarks) : base() {
            // The column is chosen once at construction, and FormWidth depends on it.
            UseWide = SectionFit.TakeColumn() == SectionColumn.Wide;
            _store = store;
            _preview = preview;
            _previewMarks = previewMarks;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Предпросмотр с образцами уведомлений; ни учётная запись, ни сеть не нужны.</summary>
        internal static NoticesForm CreateForPreview(string demo) {
            // A null demo is treated as an empty mode, which takes the default path.
            string mode = (demo ?? string.Empty).Trim().ToLowerInvariant();
            DateTime now = DateTime.UtcNow;
            var store = new ContentStore(null, false);
            // The "empty" mode loads no feed, so the window shows its empty state.
            if (mode != "empty") store.Apply(PreviewFeedJson(now, mode == "long"), null);
            var marks = new HashSet<string>(StringComparer.Ordinal);
            // && binds tighter than ||, so "read" and "broadcast" mark every card read and "new"
            // marks none. Every other mode marks only d:11, which then lands in the read group.
            foreach (ContentDoc doc in store.Feed)
                if (mode == "read" || mode == "broadcast" || mode != "new" && doc.Id == "d:11")
                    marks.Add(ContentMarks.ReadKey(doc.MarkKey));
            if (mode == "broadcast") {
                ContentDoc serviceDoc = BroadcastView.Card(BroadcastView.PreviewService(), true);
                serviceDoc.CreatedAtUtc = now;
                ContentDoc offerDoc = BroadcastView.Card(BroadcastView.PreviewOffer(), true);
                offerDoc.CreatedAtUtc = now;
                store.PutLocal(serviceDoc); store.PutLocal(offerDoc);
            }
            var form = new NoticesForm(store, true, marks);
            form.PlansRequested += (a, b) => { }; // гасит обработчик «открой тарифы» в предпросмотре
            return form;
        }

        /// <summary>
        /// Invariant culture and a literal Z keep the timestamp independent of the current culture.
        /// </summary>
        private static string Iso(DateTime utc) { return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture); }

        private static string PreviewFeedJson(DateTime now, bool longCards) {
            var cards = new List<string>();
            if (longCards) {
                cards.Add("{\"id\":\"d:21\",\"ver\":1,\"title\":\"Подписка закончилась ночью — продлите её, чтобы снова открыть все серверы\",\"tone\":\"critical\",\"createdAt\":\"" + Iso(now) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Доступ к серверам Sylevik приостановлен. Сайты и приложения снова пойдут напрямую — так, как будто VPN не включён. Продлите подписку в разделе «Тарифы»: доступ вернётся сразу после оплаты, настраивать заново ничего не нужно. Если оплата уже прошла, а доступа нет — напишите в поддержку.\"},{\"kind\":\"button\",\"label\":\"Продлить\",\"style\":\"primary\",\"action\":\"open_plans\"},{\"kind\":\"button\",\"label\":\"Написать в поддержку\",\"style\":\"secondary\",\"action\":\"open_support\"}]}");
                cards.Add("{\"id\":\"d:20\",\"ver\":1,\"title\":\"Плановые работы на серверах в Европе\",\"tone\":\"high\",\"createdAt\":\"" + Iso(now.AddDays(-1)) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Ночью с 2:00 до 3:00 по Москве возможны короткие обрывы. Программа переподключится сама.\"}]}");
            } else {
                cards.Add("{\"id\":\"d:14\",\"ver\":1,\"title\":\"Подключение стало быстрее\",\"tone\":\"normal\",\"createdAt\":\"" + Iso(now) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Обновили серверы в Европе: сайты и видео открываются быстрее.\"}]}");
                cards.Add("{\"id\":\"d:13\",\"ver\":1,\"title\":\"Плановые работы завершены\",\"tone\":\"high\",\"createdAt\":\"" + Iso(now.AddDays(-1)) + "\",\"blocks\":[{\"kind\":\"text\",\"text\":\"Ночные работы на серверах закончились, всё работает как обычно.\"}]}");
            }
            cards.Add("{\"id\":\"d:11\",\"ver\":2,\"title\":\"Годовая подписка со скидкой\",\"tone\":\"low\",\"createdAt\":\"" + Iso(now.AddDays(-3)) + "\",\"dismissible\":true,\"blocks\":[{\"kind\":\"text\",\"text\":\"До конца недели годовая подписка дешевле. Цену видно в Тарифах — скидка применяется сама.\"},{\"kind\":\"button\",\"label\":\"Посмотреть тарифы\",\"style\":\"primary\",\"action\":\"open_plans\"}]}");
            return "{\"rev\":41,\"ttlS\":21600,\"docs\":{},\"feed\":[" + string.Join(",", cards.ToArray()) + "]}";
        }

        private void Build() {
            Text = "Sylevik — Уведомления";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96F, 96F);
            DoubleBuffered = true; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            BackColor = Brand.Bg; Font = Brand.FontBody; Padding = new Padding(1); KeyPreview = true;
            // These sizes are in design units, and the constructor scales them with
            // Dpi.ApplyDesignScale after Build.
            ClientSize = new Size(S(FormWidth), S(MinWindowHeight));
            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);
            var title = new TitleBar {
                Text = "Уведомления", ShowMinimize = false, TitleMode = SectionTitleMode.Centered
            };
            title.CloseRequested += (a, b) => Close();
            Controls.Add(title);

            _groupNew = Caption("Новые", Brand.FontBodySemibold, Brand.TextMuted, ContentAlignment.MiddleLeft);
            _groupRead = Caption("Прочитанные", Brand.FontBodySemibold, Brand.TextMuted, ContentAlignment.MiddleLeft);
            _end = Caption("Это все уведомления — новые появятся здесь", Brand.FontBodySmall, Brand.TextMuted,
                ContentAlignment.MiddleCenter);
            _empty = new EmptyState {
                Glyph = LineIcons.Glyph.BellOff, Title = "Пока ничего нового",
                Body = NoticeEmptyTile.HintText, BackColor = Brand.Bg, Visible = false
            };
            _scroll.Content.Controls.Add(_groupNew);
            _scroll.Content.Controls.Add(_groupRead);
            _scroll.Content.Controls.Add(_end);
            _scroll.Content.Controls.Add(_empty);
        }

        internal bool UseWide { get; private set; }
        private int FormWidth { get { return UseWide ? 704 : WindowWidth; } }
        /// <summary>
        /// This is the form width less the 1-pixel border on each side, Pad on each side and 14
        /// more. For example, 600 − 2 − 32 − 14 = 552, or 656 in the wide column.
        /// </summary>
        private int ContentWidth() { return FormWidth - 2 * 1 - 2 * Pad - 14; }

        private void Rebuild() {
            // Old tiles are removed from the scroll content and disposed before new ones are
            // built.
            foreach (NoticeTile tile in _tiles) { _scroll.Content.Controls.Remove(tile); tile.Dispose(); }
            _tiles.Clear();
            // Preview reads only its in-memory marks (an empty set when none were given), so it
            // never loads or writes stored marks.
            ICollection<string> marks = _preview ? (_previewMarks ?? new HashSet<string>(StringComparer.Ordinal))
                    : ContentMarks.Load();
            List<ContentDoc> visible = _store == null ? new List<ContentDoc>()
                : (_preview ? _store.VisibleFeed(marks, true) : _store.VisibleFeed(marks));
            _groups = NoticeCards.Order(NoticeCards.FromFeed(visible, marks));
            // One local time is passed to every tile, so all of them share the same reference
            // moment.
            DateTime now = DateTime.Now;
            foreach (NoticeCard card in _groups.All()) {
                var tile = new NoticeTile(this, card, now) { Location = new Point(S(Pad), 0) };
                ContentDoc doc = card.Doc;
                // doc is declared inside the loop, so each handler captures its own card's
                // document.
                tile.ActionClicked += (block) => OnActionClick(block, doc);
                tile.DismissClicked += (a, b) => Dismiss(doc);
                _scroll.Content.Controls.Add(tile); _tiles.Add(tile);
            }
            LayoutContent();
        }

        private int S(int value) { return IsHandleCreated ? Dpi.Scale(this, value) : value; }
        private int LineHeight(Font font) { return Dpi.ToLayout(this, font.Height); }

        private void LayoutContent() {
            int x = S(Pad), width = S(ContentWidth()), y = S(Pad);
            bool empty = _tiles.Count == 0;
            _showsEmpty = empty;
            _showsGroupNew = !empty && _groups.Fresh.Count > 0;
            // The "read" caption also needs the "new" caption. When every card is read, no group
            // captions appear and only the end line closes the list.
            _showsGroupRead = _showsGroupNew && _groups.Read.Count > 0;
            _showsEnd = !empty;
            _empty.Visible = _showsEmpty;
            _groupNew.Visible = _showsGroupNew;
            _groupRead.Visible = _showsGroupRead;
            _end.Visible = _showsEnd;

            // Пустая карточка получает собственную высоту и центрируется как единственный видимый блок.
            _scroll.CenterContent = empty;
            if (empty) {
                int h = _empty.Arrange(width);
                _empty.Location = new Point(x, y);
                y += h;
            } else {
                // The shared index puts tiles 0 to Fresh.Count−1 under "new" and the rest under
                // "read". This requires _groups.All() to yield the fresh cards first.
                int i = 0;
                if (_showsGroupNew) y = PlaceCaption(_groupNew, x, y, width) + S(GroupGap);
                for (; i < _groups.Fresh.Count; i++) y = PlaceTile(_tiles[i], x, y, width);
                if (_showsGroupRead) {
                    y += S(TileGap);
                    y = PlaceCaption(_groupRead, x, y, width) + S(GroupGap);
                }
                for (; i < _tiles.Count; i++) y = PlaceTile(_tiles[i], x, y, width);
                y += S(GroupGap); y = PlaceCaption(_end, x, y, width);
            }
            y += S(Pad);
            _scroll.SetContentHeight(y);
            // Height is 44 for the title bar plus content plus border padding. It is clamped
            // between the minimum and maximum, and taller content scrolls inside _scroll.
            int wanted = S(44) + y + Padding.Vertical;
            ClientSize = new Size(S(FormWidth), Math.Max(S(MinWindowHeight), Math.Min(S(MaxWindowHeight), wanted)));
        }

        private int PlaceCaption(Label caption, int x, int y, int width) {
            int height = LineHeight(caption.Font) + S(2);
            caption.SetBounds(x, y, width, height);
            return y + height;
        }

        private int PlaceTile(NoticeTile tile, int x, int y, int width) {
            int height = tile.Arrange(width);
            tile.SetBounds(x, y, width, height);
            return y + height + S(TileGap);
        }

        private void OnActionClick(ContentBlock block, ContentDoc doc) {
            if (doc != null && doc.Broadcast != null) {
                // Broadcast cards skip URL and action handling, and the click is logged even in
                // preview.
                AppLog.Write("content_click slot=bell block=broadcast id=" + doc.Broadcast.Id);
                if (_preview) return; // закреплённый предпросмотр не открывает внешние программы и ссылки
                BroadcastNotice broadcast = doc.Broadcast;
                Action<BroadcastNotice> serviceAction = BroadcastRequested; if (serviceAction != null) serviceAction(broadcast);
                // The window stays open only when the broadcast button's action is Open. Any other
                // action, or no button, closes it after the handler runs.
                if (broadcast.Button == null || broadcast.Button.Action != BroadcastAction.Open) Close();
                return;
            }
            // Ссылка открывается в браузере и не уводит из программы.
            if (!string.IsNullOrEmpty(block.Url)) {
                // A disallowed URL is logged and ignored; nothing opens and the window stays.
                if (!ContentUrl.IsAllowed(block.Url)) { AppLog.Write("content_link_blocked slot=bell block=" + block.Id); return; }
                AppLog.Write("content_click slot=bell block=" + block.Id);
                if (_preview) return;
                // A non-empty returned note is shown as a toast.
                string note = ContentLinkOpen.OpenOrCopy(block.Url);
                if (note.Length > 0) Toast.Show(TopLevelControl as Form ?? this, note);
                return;
            }
            AppLog.Write("content_click slot=bell block=" + block.Id);
            // Unknown actions are only logged, and the window stays open.
            switch (block.Action) {
                case "open_plans": Raise(PlansRequested); Close(); break;
                case "open_support": Raise(SupportRequested); Close(); break;
                case "open_phone": Raise(PhoneRequested); Close(); break;
                case "open_profile": Raise(ProfileRequested); Close(); break;
            }
        }

        private void Dismiss(ContentDoc doc) {
            if (_preview) return;
            // Карточка помечается скрытой и больше не показывается.
            ContentMarks.Mark(ContentMarks.HiddenKey(doc.MarkKey), _store == null ? null : _store.LiveMarkKeys());
            // Listeners hear of the change before the list is rebuilt without the dismissed card.
            Raise(MarksChanged);
            Rebuild();
        }

        // При закрытии все показанные карточки считаются прочитанными; метки хранятся локально.
        private void MarkVisibleRead() {
            if (_preview) return;
            List<string> keys = ContentMarks.LoadOrdered(); List<string> live = _store == null ? new List<string>() : _store.LiveMarkKeys();
            bool changed = false;
            // Every shown tile yields a read key, including tiles already read. Contains keeps
            // duplicates out of the list.
            foreach (NoticeTile tile in _tiles) {
                string key = ContentMarks.ReadKey(tile.Card.Doc.MarkKey);
                if (!keys.Contains(key)) { keys.Add(key); changed = true; }
            }
            // Marks are saved only when a new read key was added. Stored keys keep their order and
            // are pruned against the store's live keys.
            if (!changed) return;
            ContentMarks.Save(ContentMarks.Prune(keys, live));
            Raise(MarksChanged);
        }

        internal void RebuildForTest() { Rebuild(); }
        internal IList<NoticeTile> Tiles { get { return _tiles.AsReadOnly(); } }
        internal NoticeGroups Groups { get { return _groups; } }
        internal Label GroupNewCaption { get { return _groupNew; } }
        internal Label GroupReadCaption { get { return _groupRead; } }
        internal Label EndCaption { get { return _end; } }
        internal EmptyState EmptyView { get { return _empty; } }
        internal bool ShowsEmpty { get { return _showsEmpty; } }
        internal bool ShowsGroupNew { get { return _showsGroupNew; } }
        internal bool ShowsGroupRead { get { return _showsGroupRead; } }
        internal bool ShowsEnd { get { return _showsEnd; } }

        protected override void OnLoad(EventArgs e) { base.OnLoad(e); Rebuild(); }
        /// <summary>
        /// Escape and the title bar button both go through Close, so both reach this marking step.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e) { base.OnFormClosing(e); MarkVisibleRead(); }

        public void ContentUpdated() {
            // Updates that arrive before the handle exists or after disposal are ignored, and
            // OnLoad builds the list anyway.
            if (IsDisposed || !IsHandleCreated) return;
            Rebuild();
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            // The wheel is consumed only when the cursor is over the list and it actually
            // scrolled. Otherwise default handling runs.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }
        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (!TopLevel) return;    // встроенное окно не имеет рамки
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, .35), 1)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
        private void Raise(EventHandler handler) { if (handler != null) handler(this, EventArgs.Empty); }

        public static string FormatDate(DateTime utc) {
            // MinValue means no date and yields an empty string.
            if (utc == DateTime.MinValue) return string.Empty;
            var local = utc.ToLocalTime();
            // Months holds genitive month names indexed by Month − 1, so months 1..12 map to
            // 0..11.
            return local.Day.ToString(CultureInfo.InvariantCulture) + " " + Months[local.Month - 1];
        }

        /// <summary>
        /// Mnemonics are off so an ampersand shows as text. Captions start hidden until
        /// LayoutContent decides.
        /// </summary>
        private static Label Caption(string text, Font font, Color fore, ContentAlignment align) {
            return new Label {
                Text = text, AutoSize = false, Font = font, ForeColor = fore, BackColor = Brand.Bg,
                TextAlign = align, UseMnemonic = false, Visible = false
            };
        }

        private static readonly string[] Months = { "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря" };
        private readonly ContentStore _store;
        private readonly bool _preview;
        private readonly ICollection<string> _previewMarks;
        private ScrollHost _scroll;
        private Label _groupNew;
        private Label _groupRead;
        private Label _end;
        private EmptyState _empty;
        private readonly List<NoticeTile> _tiles = new List<NoticeTile>();
        private NoticeGroups _groups = new NoticeGroups();
        private bool _showsEmpty;
        private bool _showsGroupNew;
        private bool _showsGroupRead;
        private bool _showsEnd;

        public event EventHandler MarksChanged;
        public event EventHandler PlansRequested;
        public event EventHandler SupportRequested;
        public event EventHandler PhoneRequested;
        public event EventHandler ProfileRequested;
        public event Action<BroadcastNotice> BroadcastRequested;
    }
}
