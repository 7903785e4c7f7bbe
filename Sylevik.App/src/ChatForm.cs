/*
 * A borderless WinForms support-chat window that lists messages and sends the user's text with
 * optional file attachments through SupportChatApi. It polls for new messages on a timer and shows
 * an offline, sign-in or "support closed" state when that applies. Sends, polls, contact refreshes
 * and file downloads run on thread-pool workers, and every result comes back to the UI thread
 * through OnUi. ApplyClosedLayout decides which of the feed, closed card, sign-in panel and
 * composer are visible, and UpdateNotice picks the one notice shown above the feed by a fixed
 * priority. CreateForPreview builds the same window from canned data, with no network, settings
 * writes or process launches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// As an IMessageFilter the form sees mouse-wheel messages before any child control does.
    /// PreFilterMessage passes them to the feed. The filter is registered in OnLoad and removed in
    /// both OnFormClosed and Dispose.
    /// </summary>
    public sealed class ChatForm : Form, IMessageFilter
    {
        /// <summary>
        /// FitToScreen fits this preferred design size to the work area. Build then replaces the
        /// fitted width with the scaled FormWidth, so only the fitted height survives.
        /// </summary>
        private const int PreferredWidth = 700;
        private const int PreferredHeight = 640;

        /// <summary>
        /// Floor for MinimumSize. It is set before ClientSize, so the fitted size cannot go below
        /// it.
        /// </summary>
        private const int MinimumWidthPx = 440;
        private const int MinimumHeightPx = 420;

        /// <summary>
        /// Timer period for Poll. StartPolling also calls Poll once right away.
        /// </summary>
        private const int PollIntervalMs = 4000;

        /// <summary>
        /// FitToScreen multiplies this by ten and passes the resulting 60 to WindowFit.Fit as the
        /// margin kept clear of the work area.
        /// </summary>
        private const int SurfaceInset = 6; // отступ содержимого от рамки окна
        /// <summary>
        /// Width of the edge band, in client pixels, that WndProc turns into resize hit codes. For
        /// example, with a client 600 wide, a point at X = 595 or more counts as the right edge.
        /// </summary>
        private const int ResizeBorder = 6;

        // WndProc ниже вешает размер на эти зоны
        private const int WmNcHitTest = 0x0084;
        /// <summary>
        /// WM_MOUSEWHEEL is the only message PreFilterMessage acts on. Every other message passes
        /// through untouched.
        /// </summary>
        private const int WmMouseWheel = 0x020A;

        /// <summary>
        /// These are the standard Win32 hit-test results. WndProc rewrites a result only when the
        /// base handler returned HtClient, so the title bar and other non-client areas keep their
        /// own codes.
        /// </summary>
        private const int HtClient = 1;
        private const int HtLeft = 10;
        private const int HtRight = 11;
        private const int HtTop = 12;
        private const int HtTopLeft = 13;
        private const int HtTopRight = 14;
        private const int HtBottom = 15;
        private const int HtBottomLeft = 16;
        private const int HtBottomRight = 17;

        /// <summary>
        /// Kept sorted by Id ascending because Add re-sorts after every insert. Messages created
        /// locally take ids counting down from long.MaxValue, so they sort after server messages
        /// with ordinary positive ids.
        /// </summary>
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        /// <summary>
        /// Holds the id of every message in _messages. When Add is given an id already here it
        /// returns false, so overlapping poll results never create duplicate rows. ApplySignedIn
        /// clears it together with _messages.
        /// </summary>
        private readonly HashSet<long> _knownIds = new HashSet<long>();
        /// <summary>
        /// Remembers action results by action id. Outside preview it is loaded from and saved to
        /// AppSettings. If parsing the stored value throws, the constructor starts with an empty
        /// instance.
        /// </summary>
        private ChatActionMemory _actionMemory = new ChatActionMemory();
        /// <summary>
        /// File paths queued in the composer. AttachmentPolicy.CanAddMore limits how many can be
        /// added. Send copies the list and clears it before the upload starts.
        /// </summary>
        private readonly List<string> _pendingFiles = new List<string>();
        /// <summary>
        /// Image flag recorded when AddPendingFiles accepts a path. Failed reads it to count photos
        /// and falls back to the file extension for paths not listed here. Lookups ignore case,
        /// while _pendingFiles.Contains compares paths exactly.
        /// </summary>
        private readonly Dictionary<string, bool> _isImageByPath = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Bitmaps used only by preview states, keyed by attachment id. Dispose disposes them.
        /// ProvideImage checks this map before the loader.
        /// </summary>
        private readonly Dictionary<string, Image> _demoImages = new Dictionary<string, Image>(StringComparer.Ordinal);
        /// <summary>
        /// Source for NextLocalId, which post-decrements it. The first local id is long.MaxValue,
        /// the next is long.MaxValue - 1, and so on.
        /// </summary>
        private long _localIdSeed = long.MaxValue;
        /// <summary>
        /// Null in preview. Every method that reaches the network returns early when _demo is set,
        /// so a null here is never dereferenced on those paths.
        /// </summary>
        private readonly SupportChatApi _chat;
        private readonly bool _demo;
        /// <summary>
        /// May start empty. SendWorker fills it via _acquireToken, and ApplySignedIn can replace
        /// it. PollWorker drops any fetch result produced under a token that no longer matches this
        /// field.
        /// </summary>
        private string _clientToken;
        private ChatFeed _feed;
        private CueTextBox _input;
        private SendButton _sendButton;
        private ClipButton _attachButton;
        private AttachmentStrip _chips;
        private BufferedPanel _composer;
        private Card _inputCard;
        private BufferedPanel _closedPanel;
        private Card _closedCard;
        private Label _closedTitle;
        private Label _closedText;
        private Label _closedUntil;
        private LinkText _closedShowFeed;
        private bool _closedFeedRequested;
        private NoticeStrip _notice;
        private SupportContacts _contacts;
        private LinkText _closedTelegram;
        private LinkText _closedEmail;
        private BufferedPanel _contactsStrip;
        private Label _stripLead;
        private ContactPill _stripTelegram;
        private ContactPill _stripEmail;
        private TitleBar _bar;
        private SupportHeader _header; // большой заголовок раздела: «Поддержка» и статус
        /// <summary>
        /// Static, so the ten-minute throttle applies across every ChatForm in the process, not per
        /// window. It is read and written with Interlocked.
        /// </summary>
        private static long _contactsFetchedTicks; // последняя попытка обновить контакты — интервал между ними 10 мин
        private const int ContactsRefreshMinutes = 10;
        /// <summary>
        /// Canned contacts payload that only CreateForPreview parses. It has the same JSON shape
        /// that SupportContacts.Parse reads from the settings cache.
        /// </summary>
        private const string DemoContactsBody =
            "{\"telegram\":{\"username\":\"your_support_tg\",\"url\":\"https://t.me/your_support_tg\",\"title\":\"Поддержка в Telegram\"},"
            + "\"email\":{\"address\":\"support@helpdesk.example\",\"url\":\"mailto:support@helpdesk.example\",\"title\":\"Написать на почту\"},"
            + "\"hours\":\"ежедневно, 10:00-22:00 МСК\",\"responseTime\":\"обычно отвечаем в течение часа\"}";
        /// <summary>
        /// A WinForms timer, so Tick runs on the UI thread. It is null whenever polling is stopped,
        /// which lets StartPolling use it as the "already running" check.
        /// </summary>
        private System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// Set on the UI thread in Poll and cleared on a worker in PollWorker's finally, which is
        /// why it is volatile. It stops a second fetch from starting while a slow one is still
        /// running past the 4-second tick.
        /// </summary>
        private volatile bool _polling;
        /// <summary>
        /// True from StartSend until OnSent, OnSendFailed or OnFileRejected runs. While it is set,
        /// sending, attaching, retrying and starting actions are all refused.
        /// </summary>
        private bool _sending;
        /// <summary>
        /// Highest message id the server has confirmed as read. TryAckRead compares against it on
        /// the worker thread, and ApplySignedIn resets it to 0 when the token changes.
        /// </summary>
        private long _ackedReadId;
        /// <summary>
        /// Set once MarkRead returns false. After that, read acknowledgements stop until
        /// ApplySignedIn switches to a different token.
        /// </summary>
        private bool _readAckUnsupported;
        /// <summary>
        /// False until the first successful fetch. RefreshFeed uses it to show the loading state,
        /// and OnFetched uses it to force one refresh after the first load.
        /// </summary>
        private bool _loadedOnce;
        private bool _offline;
        /// <summary>
        /// The single unsent message shown in the feed with a retry control. A new send clears it,
        /// and a failed send replaces it.
        /// </summary>
        private FailedMessage _failed;
        /// <summary>
        /// When this is null, OnActionClicked just marks the action done locally. When it is set,
        /// the handler must eventually call Complete. Until then the action stays Busy and StateOf
        /// reports every other action as Disabled.
        /// </summary>
        public Action<ChatActionRequest> ActionHandler;
        internal const string DefaultEta = "Обычно отвечаем в течение дня";
        /// <summary>
        /// Matches the 2000 check in Send and the input box's MaxLength.
        /// </summary>
        internal const string TooLongText = "Сообщение длиннее 2000 знаков — сократите его или отправьте частями";
        /// <summary>
        /// Id of the action waiting on ActionHandler, or null. OnActionCompleted clears it only if
        /// it still names the completed action.
        /// </summary>
        private string _actionBusyId;
        /// <summary>
        /// Design units. UpdateChips scales this with S when it resets the composer height.
        /// </summary>
        private const int ComposerBaseHeight = 68;
        private const int ComposerTopGap = 12;
        private const int ComposerBottomGap = 0;
        private const int ComposerRadius = 14;
        private const int ComposerInnerPad = 10;
        private const int InputTopPad = 9; // отступ текста от верхнего края поля ввода
        private const int SendSize = 36;
        /// <summary>
        /// FitInputHeight stops growing at this many lines. Further text scrolls inside the box
        /// instead of raising the composer.
        /// </summary>
        private const int MaxInputLines = 5;
        /// <summary>
        /// UpdateChips adds it back when it recomputes the composer height, so toggling the chip
        /// row does not lose the extra lines.
        /// </summary>
        private int _inputGrow; // добавка к базовой высоте композера, пока поле ввода переносит длинный текст на новые строки
        private const int ChipsHeight = 34; // строка плашек вложений над полем ввода
        /// <summary>
        /// Shown when an upload answers 404 or 405 while the message has files; see
        /// IsAttachmentsUnavailable.
        /// </summary>
        private const string AttachmentsUnavailableText = "Обновление сервера ещё едет — попробуйте позже";
        /// <summary>
        /// Allows only one download at a time. It also makes ClearFileNotice a no-op, so starting a
        /// send does not wipe the progress or result of a running download.
        /// </summary>
        private bool _downloading;
        /// <summary>
        /// The file notice ranks below _customNotice and above the offline notice in
        /// UpdateNoticeStrip.
        /// </summary>
        private string _fileNotice;
        private NoticeTone _fileNoticeTone;
        /// <summary>
        /// When set, the notice strip shows the "Open folder" action, and OpenSavedFolder selects
        /// this file in Explorer.
        /// </summary>
        private string _savedPath;

        // папка «Загрузки» (FOLDERID_Downloads)
        [DllImport("shell32.dll", EntryPoint = "SHGetKnownFolderPath")]
        private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        // уведомление над лентой: сбой отправки, нет связи
        private string _customNotice;
        /// <summary>
        /// May be null. SendWorker calls it on a thread-pool thread when there is no token. A null
        /// or empty return ends the send as a failure with no reason text.
        /// </summary>
        private readonly Func<string> _acquireToken;
        /// <summary>
        /// Exists only with a live SupportChatApi outside preview. Its Loaded event repaints the
        /// feed through OnUi.
        /// </summary>
        private AttachmentLoader _loader;
        /// <summary>
        /// Design units for the height of each contact pill in the sign-in strip.
        /// </summary>
        private const int ContactsRowHeight = 36;

        /// <summary>
        /// This filter only narrows what the open dialog shows. Every chosen file is still checked
        /// by AttachmentPolicy in CheckFile and again in CheckOpenFile.
        /// </summary>
        internal const string PickFilter =
            "Фото и файлы|*.png;*.jpg;*.jpeg;*.webp;*.pdf;*.docx;*.xlsx;*.txt;*.log;*.mp4|"
            + "Фото (PNG, JPEG, WebP)|*.png;*.jpg;*.jpeg;*.webp|"
            + "Документы (PDF, DOCX, XLSX, TXT)|*.pdf;*.docx;*.xlsx;*.txt;*.log|"
            + "Видео (MP4)|*.mp4|"
            + "Все файлы|*.*";
        private const string UnreadableFileText = "Не удалось прочитать файл — выберите его заново";
        /// <summary>
        /// True once SendWorker obtained a token through _acquireToken. ApplySignedIn clears it,
        /// and SessionAcquiredHere exposes it to callers.
        /// </summary>
        private bool _sessionAcquiredHere;
        /// <summary>
        /// The gate last accepted by ApplySupportGate, or null until a fetch or failed send
        /// supplies one. SupportBlocked reads its Blocked flag.
        /// </summary>
        private SupportGate _gate;
        private bool _signInRequired; // чат открыт без входа в аккаунт: токена нет, подгрузку и опрос не запускаем
        internal const string SignInTitle = "Нужен вход";
        internal const string SignedOutText = "Вы вышли из аккаунта — войдите, чтобы написать в поддержку.";
        internal const string NoLoginLead = "Или напишите нам без входа";
        internal const string NoLoginContactsText = "Без входа можно написать нам:";
        private bool _supportDoor; // пришли с кнопки «Написать в поддержку» — другой заголовок, другой текст
        /// <summary>
        /// Design units. LayoutSignInPanel caps the scaled width at the text column width.
        /// </summary>
        internal const int SignInButtonWidth = 252;
        /// <summary>
        /// Maximum width of the sign-in text column, and the initial width of the contacts strip.
        /// LayoutSignInPanel overwrites that strip width.
        /// </summary>
        private const int SignInTextWidth = 400;

        private BufferedPanel _signInPanel;
        private GlyphCircle _signInGlyph;
        private Label _signInTitle;
        private WrapText _signInText;
        private FlatButton _signInButton;

        /// <summary>
        /// RefreshFeed does not set this. UpdateNoticeStrip assigns it as the feed's EmptyNote
        /// whenever HasToken is false.
        /// </summary>
        internal const string NoSessionNote =
            "Не получается подключиться? Напишите прямо отсюда";

        internal const string OpenFolderLabel = "Открыть папку";

        /// <summary>
        /// Public constructor for real use. It always builds the live, non-preview window.
        /// </summary>
        public ChatForm(SupportChatApi chat, string clientToken, Func<string> acquireToken)
            : this(chat, clientToken, acquireToken, false)
        {
        }

        /// <summary>
        /// Chosen once in the constructor from SectionFit and never changed afterwards.
        /// </summary>
        internal bool UseWide { get; private set; }

        /// <summary>
        /// Design-unit width that Build scales with S. For example, UseWide gives 704 and otherwise
        /// 600.
        /// </summary>
        internal int FormWidth
        {
            get { return UseWide ? 704 : 600; }
        }

        /// <summary>
        /// Order matters here. The action memory and cached contacts load before Build because
        /// Build reads _contacts for the header status line. RefreshFeed then paints the initial
        /// state, and DPI scaling is applied last, to the finished control tree.
        /// </summary>
        private ChatForm(SupportChatApi chat, string clientToken, Func<string> acquireToken, bool demo)
        {
            UseWide = SectionFit.TakeColumn() == SectionColumn.Wide;
            _chat = chat;
            _clientToken = clientToken;
            _acquireToken = acquireToken;
            _demo = demo;
            if (_chat != null)
            {
                // The cursor is reset before this window's first poll. PollWorker and
                // ApplySignedIn reset it again whenever the token changes.
                _chat.ResetCursor();
            }

            if (!_demo)
            {
                // If the stored action memory cannot be parsed, the window opens with an empty
                // memory instead of failing.
                try
                {
                    _actionMemory = ChatActionMemory.Parse(AppSettings.ChatActionsDone);
                }
                catch (Exception)
                {
                    _actionMemory = new ChatActionMemory();
                }

                // Cached contacts appear immediately. StartContactsRefresh may replace them after
                // OnLoad.
                _contacts = LoadCachedContacts();
            }

            if (_chat != null && !_demo)
            {
                // The lambda reads _clientToken each time it runs, so a token acquired or replaced
                // later is used for image downloads.
                _loader = new AttachmentLoader(_chat, () => _clientToken);
                // Loaded may fire off the UI thread, so the repaint goes through OnUi.
                _loader.Loaded += id => OnUi(delegate { _feed.Invalidate(); });
            }

            Build();
            RefreshFeed(true);
            Dpi.ApplyDesignScale(this);
        }

        // ---------- предпросмотр ----------

        internal static ChatForm CreateForPreview(string state)
        {
            // Preview window. The non-empty token makes HasToken true, and demo mode turns off
            // polling, sending, settings writes and process launches. A trailing "nocontacts"
            // suffix is removed, including any dash before it, so "closed-nocontacts" becomes
            // "closed" and contacts stay null.
            var form = new ChatForm(null, "ct_preview", null, true);

            state = state ?? string.Empty;
            if (state.EndsWith("nocontacts", StringComparison.OrdinalIgnoreCase))
            {
                state = state.Substring(0, state.Length - "nocontacts".Length).TrimEnd('-');
            }
            else
            {
                // Without the suffix, canned contacts are applied before the demo state, so the
                // header and contact links show data.
                form.ApplyContacts(SupportContacts.Parse(DemoContactsBody));
            }

            // The demo state is applied last, after the contacts decision.
            form.ApplyDemoState(state);
            return form;
        }

        /// <summary>
        /// Docking follows Controls order, and controls added later claim their edge first. The
        /// composer (Bottom) and notice (Top) are added after the fill panels, so they take their
        /// strips and the feed, closed and sign-in panels share what remains.
        /// </summary>
        private void Build()
        {
            Text = "Sylevik — поддержка";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Padding = new Padding(1); // без системной рамки контрол сам держит 1 px от края

            KeyPreview = true; // Esc закрывает окно чата из любого элемента ленты

            MinimumSize = new Size(MinimumWidthPx, MinimumHeightPx);
            // Only the fitted height is kept. The next line replaces the width with FormWidth.
            // Before the handle exists, S returns the design value unchanged, and the
            // constructor's later Dpi.ApplyDesignScale call scales everything.
            ClientSize = FitToScreen();
            ClientSize = new Size(S(FormWidth), ClientSize.Height);

            var surface = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg, Padding = new Padding(16) };
            Controls.Add(surface);

            var bar = new TitleBar { Text = "Поддержка" };
            bar.MinimizeRequested += (s, e) => WindowState = FormWindowState.Minimized;
            bar.CloseRequested += (s, e) => Close();
            // The status line comes from the cached contacts, or DefaultEta when there are none.
            // ApplyContacts rewrites it after a refresh.
            _header = new SupportHeader { Status = SupportContacts.StatusLine(_contacts, DefaultEta) };
            bar.LeftContent = _header;
            // The header width depends on the bar's current size, so it is recomputed on every bar
            // resize.
            bar.Resize += (s, e) => LayoutHeader();
            _bar = bar;
            Controls.Add(bar);

            // The feed reports clicks back through these events. It gets images through
            // ProvideImage and action states through StateOf, which is passed in RefreshFeed.
            _feed = new ChatFeed { Dock = DockStyle.Fill };
            _feed.RetryRequested += (s, e) => RetryFailed();
            _feed.ImageProvider = ProvideImage;
            _feed.AttachmentClicked += OpenAttachment;
            _feed.FileClicked += OnFileClicked;
            _feed.ActionClicked += OnActionClicked;
            _feed.TopicPicked += OnTopicPicked;
            surface.Controls.Add(_feed);
            // The closed card, sign-in panel and feed all fill the same space. ApplyClosedLayout
            // keeps exactly one of the three visible.
            surface.Controls.Add(BuildClosedPanel());
            surface.Controls.Add(BuildSignInPanel()); // встаёт на место ленты до композера: без входа чат просит войти

            surface.Controls.Add(BuildComposer());

            _notice = new NoticeStrip { Dock = DockStyle.Top, Visible = false };
            // The notice strip's action button exists only for a saved-file notice; see
            // SetFileNotice.
            _notice.ActionClicked += (s, e) => OpenSavedFolder();
            surface.Controls.Add(_notice);

            // Sets the initial notice and button state before any fetch has run.
            UpdateNotice();
            UpdateSendButton();
        }

        /// <summary>
        /// Builds the card shown while support is blocked and the user has not asked to see the
        /// conversation. The labels are white so they blend into the card's surface.
        /// </summary>
        private Control BuildClosedPanel()
        {
            _closedPanel = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg, Visible = false };

            _closedCard = new Card { ShadowSpread = 0, CornerRadius = 18, InnerPad = 24 };
            _closedPanel.Controls.Add(_closedCard);

            _closedTitle = new Label
            {
                AutoSize = false,
                Font = Brand.FontCardTitle,
                ForeColor = Brand.Text,
                BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false
            };
            _closedCard.Controls.Add(_closedTitle);

            _closedText = new Label
            {
                AutoSize = false,
                Font = Brand.FontBody,
                ForeColor = Brand.TextMuted,
                BackColor = Color.White,
                TextAlign = ContentAlignment.TopCenter,
                UseMnemonic = false
            };
            _closedCard.Controls.Add(_closedText);

            _closedUntil = new Label
            {
                AutoSize = false,
                Font = Brand.FontBodySmall,
                ForeColor = Brand.TextSubtle,
                BackColor = Color.White,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false,
                Visible = false
            };
            _closedCard.Controls.Add(_closedUntil);

            _closedTelegram = NewContactLink(ContentAlignment.MiddleCenter, Color.White, () => _contacts == null ? null : _contacts.Telegram);
            _closedCard.Controls.Add(_closedTelegram);
            _closedEmail = NewContactLink(ContentAlignment.MiddleCenter, Color.White, () => _contacts == null ? null : _contacts.Email);
            _closedCard.Controls.Add(_closedEmail);

            _closedShowFeed = new LinkText { Text = "Показать переписку", TextAlign = ContentAlignment.MiddleCenter, Visible = false };
            // Showing the conversation sets the flag, and ApplyClosedLayout then swaps the card
            // for the feed. ApplySupportGate clears the flag when the gate opens or becomes
            // blocked afresh.
            _closedShowFeed.Click += (s, e) => { _closedFeedRequested = true; ApplyClosedLayout(); };
            _closedCard.Controls.Add(_closedShowFeed);

            // The card is re-centred on every resize.
            _closedPanel.Resize += (s, e) => LayoutClosedPanel();
            return _closedPanel;
        }

        /// <summary>
        /// Worked example at scale 1 with a panel 600 wide: gap 16, cardWidth = min(420, max(220,
        /// 600 - 32)) = 420, textWidth = 420 - 32 = 388, x = (600 - 420) / 2 = 90.
        /// </summary>
        private void LayoutClosedPanel()
        {
            // Returns early until the panel has a width, because measuring with a zero or negative
            // width would produce nonsense bounds.
            if (_closedPanel == null || _closedCard == null || _closedPanel.Width <= 0)
            {
                return;
            }

            int gap = Dpi.Scale(this, 16);
            int inner = Dpi.Scale(this, 16);
            int cardWidth = Math.Min(Dpi.Scale(this, 420), Math.Max(Dpi.Scale(this, 220), _closedPanel.Width - gap * 2));
            int textWidth = cardWidth - inner * 2;
            // The title row gets at least 26 scaled units even when its text measures shorter.
            int titleHeight = Math.Max(Dpi.Scale(this, 26), MeasureLabelHeight(_closedTitle, textWidth));
            int textHeight = MeasureLabelHeight(_closedText, textWidth);
            // The reopening-time row takes space only when ApplyClosedLayout gave it text.
            int untilHeight = _closedUntil.Text.Length > 0 ? Dpi.Scale(this, 20) : 0;
            int feedLinkHeight = ClosedFeedLinkWanted() ? Dpi.Scale(this, 22) : 0;
            int contactHeight = Dpi.Scale(this, 22);
            bool telegram = false;
            bool email = false;
            int contactRows = (telegram ? 1 : 0) + (email ? 1 : 0);
            int step = Dpi.Scale(this, 8);

            // Optional rows add their height plus one step gap only when present. Without the
            // until row and feed link, the card is just inner + title + step + text + inner.
            int cardHeight = inner + titleHeight + step + textHeight
                + (untilHeight > 0 ? step / 2 + untilHeight : 0)
                + (contactRows > 0 ? step + contactRows * contactHeight : 0)
                + (feedLinkHeight > 0 ? step + feedLinkHeight : 0)
                + inner;

            int x = Math.Max(0, (_closedPanel.Width - cardWidth) / 2);
            // Centred vertically, but never closer to the top than gap. On a very short panel the
            // card can extend past the bottom.
            int y = Math.Max(gap, (_closedPanel.Height - cardHeight) / 2);
            _closedCard.SetBounds(x, y, cardWidth, cardHeight);

            int top = inner;
            _closedTitle.SetBounds(inner, top, textWidth, titleHeight);
            top += titleHeight + step;
            _closedText.SetBounds(inner, top, textWidth, textHeight);
            top += textHeight;
            if (untilHeight > 0)
            {
                top += step / 2;
                _closedUntil.SetBounds(inner, top, textWidth, untilHeight);
                top += untilHeight;
            }
            if (contactRows > 0)
            {
                top += step;
                if (telegram)
                {
                    _closedTelegram.SetBounds(inner, top, textWidth, contactHeight);
                    top += contactHeight;
                }
                if (email)
                {
                    _closedEmail.SetBounds(inner, top, textWidth, contactHeight);
                    top += contactHeight;
                }
            }
            if (feedLinkHeight > 0)
            {
                top += step;
                _closedShowFeed.SetBounds(inner, top, textWidth, feedLinkHeight);
            }
        }

        /// <summary>
        /// Measures wrapped text at a fixed width with no padding. It returns 0 for null or empty
        /// text, so that row collapses in LayoutClosedPanel.
        /// </summary>
        private static int MeasureLabelHeight(Label label, int width)
        {
            if (label == null || string.IsNullOrEmpty(label.Text))
            {
                return 0;
            }

            using (var graphics = label.CreateGraphics())
            {
                Size size = TextRenderer.MeasureText(
                    graphics,
                    label.Text,
                    label.Font,
                    new Size(width, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                return size.Height;
            }
        }

        /// <summary>
        /// For example, channel "Telegram" with a link labelled L gives "Telegram: L". A null link
        /// gives an empty string, which LayoutContactsStrip treats as an absent pill.
        /// </summary>
        internal static string ContactCaption(string channel, SupportContactLink link)
        {
            return link == null ? string.Empty : channel + ": " + link.Label;
        }

        /// <summary>
        /// The pick delegate runs at click time, so a link always opens whatever contacts are
        /// current, even after a refresh.
        /// </summary>
        private LinkText NewContactLink(ContentAlignment align, Color back, Func<SupportContactLink> pick)
        {
            var row = new LinkText
            {
                TextAlign = align,
                BackColor = back,
                AutoEllipsis = true,
                Visible = false
            };
            row.Click += (s, e) => OpenContact(pick());
            return row;
        }

        /// <summary>
        /// Design size 400 by 72. LayoutSignInPanel sets the real width and LayoutContactsStrip
        /// sets the height.
        /// </summary>
        private Control BuildContactsStrip()
        {
            _contactsStrip = new BufferedPanel { Size = new Size(SignInTextWidth, 72), BackColor = Brand.Bg, Visible = false };
            _stripLead = new Label
            {
                Text = NoLoginLead,
                AutoSize = false,
                Font = Brand.FontBodySmall,
                ForeColor = Brand.TextMuted,
                BackColor = Brand.Bg,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false
            };
            _contactsStrip.Controls.Add(_stripLead);

            _stripTelegram = new ContactPill { Glyph = LineIcons.Glyph.Send, Visible = false };
            _stripTelegram.Click += (s, e) => OpenContact(_contacts == null ? null : _contacts.Telegram);
            _contactsStrip.Controls.Add(_stripTelegram);
            _stripEmail = new ContactPill { Glyph = LineIcons.Glyph.Mail, Visible = false };
            _stripEmail.Click += (s, e) => OpenContact(_contacts == null ? null : _contacts.Email);
            _contactsStrip.Controls.Add(_stripEmail);
            return _contactsStrip;
        }

        // пилюли встают в один ряд по центру; если ряд не помещается, каждая идёт своей строкой
        private void LayoutContactsStrip()
        {
            // Returns early until the strip has a width.
            if (_contactsStrip == null || _contactsStrip.Width <= 0)
            {
                return;
            }

            // Worked example at scale 1 with width 400, a Telegram pill of 150 and an email pill
            // of 180: rowWidth = 150 + 8 + 180 = 338, which fits, so both share one row starting
            // at left = (400 - 338) / 2 = 31. The second pill starts at 31 + 150 + 8 = 189.
            int gap = S(8);
            int pillHeight = S(ContactsRowHeight);
            int width = _contactsStrip.ClientSize.Width;
            var pills = new List<ContactPill>();
            int rowWidth = 0;
            foreach (ContactPill pill in new[] { _stripTelegram, _stripEmail })
            {
                if (!string.IsNullOrEmpty(pill.Text))
                {
                    // Only pills with text count, and a gap is added only between two counted
                    // pills.
                    rowWidth += (pills.Count > 0 ? gap : 0) + ContactLinkWidth(pill);
                    pills.Add(pill);
                }
            }

            // The lead line is measured as a single unwrapped line. Its height decides where the
            // pills start.
            int leadHeight = TextRenderer.MeasureText(_stripLead.Text, _stripLead.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            _stripLead.SetBounds(0, 0, width, leadHeight);

            // If the single row is wider than the strip, each pill gets its own centred line
            // instead.
            bool stacked = rowWidth > width;
            int top = leadHeight + S(12);
            int left = (width - rowWidth) / 2;
            foreach (ContactPill pill in pills)
            {
                // A pill is never wider than the strip itself.
                int pillWidth = Math.Min(ContactLinkWidth(pill), width);
                if (stacked)
                {
                    pill.SetBounds((width - pillWidth) / 2, top, pillWidth, pillHeight);
                    top += pillHeight + gap;
                }
                else
                {
                    pill.SetBounds(left, top, pillWidth, pillHeight);
                    left += pillWidth + gap;
                }
            }

            // In stacked mode top has one trailing gap too many, so it is subtracted. With no
            // pills, the strip is just the lead line.
            int height = pills.Count == 0 ? leadHeight : stacked ? top - gap : top + pillHeight;
            if (_contactsStrip.Height != height)
            {
                _contactsStrip.Height = height;
            }
        }

        /// <summary>
        /// Passing S lets the pill measure itself at the current DPI.
        /// </summary>
        private int ContactLinkWidth(ContactPill pill)
        {
            return pill.PreferredWidthFor(S);
        }

        /// <summary>
        /// True only when contacts exist and report at least one link.
        /// </summary>
        private bool ContactsWanted()
        {
            return _contacts != null && _contacts.HasLinks;
        }

        /// <summary>
        /// The big header is shown only in the bar's section mode. It stretches to the left edge of
        /// the section pill, with a minimum of 160 scaled units.
        /// </summary>
        private void LayoutHeader()
        {
            if (_header == null || _bar == null)
            {
                return;
            }

            _header.Visible = _bar.SectionMode;
            int bubbleLeft = SectionChrome.PillLeft(this);
            _header.Width = Math.Max(S(160), bubbleLeft - _header.Left);
        }

        // в поле печатается без отправки: чипы — темы обращений, их удобнее сперва подправить
        private void OnTopicPicked(string topic)
        {
            // Topic chips put their text into the box without sending. They are ignored while the
            // box is read-only, which happens when the gate is closed.
            if (string.IsNullOrEmpty(topic) || _input == null || _input.ReadOnly)
            {
                return;
            }

            // The topic is appended after existing text with a single space. For example, "Hi  "
            // plus topic T becomes "Hi T". The caret is then moved to the end.
            string current = _input.Text.TrimEnd();
            _input.Text = current.Length == 0 ? topic : current + " " + topic;
            _input.Focus();
            _input.SelectionStart = _input.TextLength;
        }

        /// <summary>
        /// Any failure while reading or parsing the cache gives null, which means no contacts.
        /// </summary>
        private static SupportContacts LoadCachedContacts()
        {
            try
            {
                return SupportContacts.Parse(AppSettings.SupportContactsCache);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Refreshes contacts at most once per ten minutes across all windows. A window opened five
        /// minutes after the last attempt skips the fetch, and one opened ten or more minutes after
        /// fetches again. Preview never fetches.
        /// </summary>
        private void StartContactsRefresh()
        {
            if (_demo)
            {
                return;
            }

            // The attempt time is stored before the request goes out, so a failed fetch also waits
            // the full interval before another try.
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _contactsFetchedTicks);
            if (last != 0 && now - last < TimeSpan.FromMinutes(ContactsRefreshMinutes).Ticks)
            {
                return;
            }

            Interlocked.Exchange(ref _contactsFetchedTicks, now); // троттлинг — мимо интервала не ходим
            // The fetch, the cache write and parsing all run on a thread-pool thread. Only
            // ApplyContacts goes back through OnUi.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string error;
                string json = new SupportContactsApi("https://helpdesk.example", AppSettings.AppTag, 10000).Fetch(out error);
                // When Parse yields null, the error is logged and neither the cache nor the UI
                // changes, so earlier contacts stay in place.
                SupportContacts fresh = SupportContacts.Parse(json);
                if (fresh == null)
                {
                    AppLog.Write("support_contacts_fail " + (error ?? "empty"));
                    return;
                }

                // A failed cache write is only logged. The fresh contacts are still shown for this
                // session.
                try
                {
                    AppSettings.SupportContactsCache = json;
                }
                catch (Exception ex)
                {
                    AppLog.Write("support_contacts_save_fail " + ex.GetType().Name);
                }

                // The worker captures fresh, so the UI applies exactly the contacts it parsed.
                OnUi(delegate { ApplyContacts(fresh); });
            });
        }

        /// <summary>
        /// Swaps the contacts, updates the header status line, and then rebuilds every view that
        /// shows contact links.
        /// </summary>
        private void ApplyContacts(SupportContacts contacts)
        {
            _contacts = contacts;
            if (_header != null)
            {
                _header.Status = SupportContacts.StatusLine(_contacts, DefaultEta);
            }

            // ApplyClosedLayout refreshes the closed card and the sign-in panel, and UpdateNotice
            // refreshes the contacts strip.
            ApplyClosedLayout();
            UpdateNotice();
        }

        /// <summary>
        /// Opens a contact URL through the shell, but only after
        /// SupportContacts.IsOpenableSupportUrl accepts it. Preview never launches anything, and a
        /// launch failure is only logged.
        /// </summary>
        private void OpenContact(SupportContactLink link)
        {
            if (link == null || !SupportContacts.IsOpenableSupportUrl(link.Url))
            {
                return;
            }

            if (_demo)
            {
                return;
            }

            try
            {
                Process.Start(link.Url);
            }
            catch (Exception ex)
            {
                AppLog.Write("support_contact_open_fail " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Each link's caption comes from ContactCaption. A link is visible only when the matching
        /// contact exists.
        /// </summary>
        private void ApplyContactLinks(LinkText telegram, LinkText email)
        {
            SupportContactLink tg = _contacts == null ? null : _contacts.Telegram;
            SupportContactLink mail = _contacts == null ? null : _contacts.Email;

            telegram.Text = ContactCaption("Telegram", tg);
            telegram.Visible = tg != null;
            email.Text = ContactCaption("Почта", mail);
            email.Visible = mail != null;
        }

        /// <summary>
        /// Fills both pills and then decides whether the strip appears. It is shown only on the
        /// sign-in panel, only while the gate is open, and only when there are links. Layout runs
        /// only when the strip is shown.
        /// </summary>
        private void UpdateContactsStrip()
        {
            if (_contactsStrip == null)
            {
                return;
            }

            SupportContactLink tg = _contacts == null ? null : _contacts.Telegram;
            SupportContactLink mail = _contacts == null ? null : _contacts.Email;
            _stripTelegram.Text = ContactCaption("Telegram", tg);
            _stripTelegram.Visible = tg != null;
            _stripEmail.Text = ContactCaption("Почта", mail);
            _stripEmail.Visible = mail != null;

            // Uses the same conditions as the sign-in panel in ApplyClosedLayout, plus having
            // links.
            bool show = _signInRequired && !SupportBlocked && ContactsWanted();
            _contactsStrip.Visible = show;
            if (show)
            {
                LayoutContactsStrip();
            }
        }

        /// <summary>
        /// Inside the card, later-added docked controls claim their edge first. The result left to
        /// right is: attach button, 8 px spacer, input, 8 px spacer, send button. The chip row
        /// docks along the top of the composer, above the card.
        /// </summary>
        private Control BuildComposer()
        {
            _composer = new BufferedPanel
            {
                Dock = DockStyle.Bottom,
                Height = ComposerBaseHeight,
                BackColor = Brand.Bg,
                Padding = new Padding(0, ComposerTopGap, ComposerInnerPad, ComposerBottomGap)
            };

            _inputCard = new Card
            {
                Dock = DockStyle.Fill,
                ShadowSpread = 0,
                CornerRadius = ComposerRadius,
                InnerPad = ComposerInnerPad
            };
            _composer.Controls.Add(_inputCard);
            var inputBox = new BufferedPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Brand.Surface,
                Padding = new Padding(0, InputTopPad, 0, 0)
            };
            // MaxLength 2000 matches the length check in Send. Multiline with AcceptsReturn lets
            // Shift+Enter insert a newline, because OnInputKeyDown consumes plain Enter.
            _input = new CueTextBox
            {
                Cue = "Сообщение…",
                CueColor = Brand.TextFaint,
                CueAtTextStart = true,
                Dock = DockStyle.Fill,
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.None,
                BorderStyle = BorderStyle.None,
                BackColor = Brand.Surface,
                ForeColor = Brand.Text,
                Font = Brand.FontBody,
                MaxLength = 2000
            };
            // Each text change re-evaluates the send button and lets the composer grow or shrink
            // with the wrapped text.
            _input.KeyDown += OnInputKeyDown;
            _input.TextChanged += (s, e) => { UpdateSendButton(); FitInputHeight(); };
            _input.Enter += (s, e) => SetInputFocused(true);
            _input.Leave += (s, e) => SetInputFocused(false);
            inputBox.Controls.Add(_input);
            _inputCard.Controls.Add(inputBox);

            // Spacers fill the gap between the input and the buttons with the surface colour.
            _inputCard.Controls.Add(new Panel { Dock = DockStyle.Right, Width = 8, BackColor = Brand.Surface });
            _sendButton = new SendButton { Dock = DockStyle.Right, Width = SendSize };
            _sendButton.Click += (s, e) => Send(_input.Text);
            _inputCard.Controls.Add(_sendButton);
            _inputCard.Controls.Add(new Panel { Dock = DockStyle.Left, Width = 8, BackColor = Brand.Surface });
            _attachButton = new ClipButton { Dock = DockStyle.Left, Width = SendSize, BackColor = Brand.Surface };
            _attachButton.Click += (s, e) => PickAttachments();
            _inputCard.Controls.Add(_attachButton);

            // The chip row stays hidden until UpdateChips sees at least one pending file.
            _chips = new AttachmentStrip { Dock = DockStyle.Top, Height = ChipsHeight, Visible = false };
            _chips.RemoveRequested += RemovePendingFile;
            _composer.Controls.Add(_chips);

            // A width change alters wrapping, so the line count is measured again.
            inputBox.Resize += (s, e) => FitInputHeight();
            return _composer;
        }

        /// <summary>
        /// Opens no dialog while a send is in flight or when the attachment limit is already
        /// reached.
        /// </summary>
        private void PickAttachments()
        {
            // The same rule decides _attachButton.Enabled in UpdateSendButton. Checking it again
            // here covers clicks that arrive before that update.
            if (_sending || !AttachmentPolicy.CanAddMore(_pendingFiles.Count))
            {
                return;
            }

            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Приложить фото или файл";
                dialog.Filter = PickFilter;
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                AddPendingFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Each chosen path is checked in order. Hitting the limit stops the loop and drops the
        /// rest. An exact duplicate is skipped silently. A file that cannot be read or is refused
        /// by policy is skipped with a message. Only the last failure message becomes the notice.
        /// </summary>
        private void AddPendingFiles(string[] paths)
        {
            string failure = null;
            for (int i = 0; paths != null && i < paths.Length; i++)
            {
                if (!AttachmentPolicy.CanAddMore(_pendingFiles.Count))
                {
                    failure = "К одному сообщению можно приложить не больше трёх файлов";
                    ChatAttachLog.NoteAttach(null, 0, "limit");
                    break;
                }
                // List.Contains compares paths exactly, so the same file typed with different case
                // counts as a new entry.
                if (_pendingFiles.Contains(paths[i]))
                {
                    continue;
                }

                long length;
                AttachmentCheck check = CheckFile(paths[i], out length);
                ChatAttachLog.NoteAttach(check, length);
                // A null check means opening or reading the file threw.
                if (check == null)
                {
                    failure = "Не удалось прочитать файл — выберите другой";
                    continue;
                }
                if (!check.Ok)
                {
                    failure = check.Error;
                    continue;
                }

                // The image flag is stored for Failed, so photos can be counted later without
                // reopening the file.
                _pendingFiles.Add(paths[i]);
                _isImageByPath[paths[i]] = check.IsImage;
            }

            // When every file is accepted, failure stays null, which clears any earlier notice.
            _customNotice = failure;
            ClearFileNotice();
            UpdateNotice();
            UpdateChips();
            UpdateSendButton();
        }

        /// <summary>
        /// The index comes from the chip strip. An out-of-range index is ignored. Removing a file
        /// also clears the custom notice.
        /// </summary>
        private void RemovePendingFile(int index)
        {
            if (index < 0 || index >= _pendingFiles.Count)
            {
                return;
            }
            _pendingFiles.RemoveAt(index);
            _customNotice = null;
            UpdateNotice();
            UpdateChips();
            UpdateSendButton();
        }

        /// <summary>
        /// Opens the file with shared access and classifies it from its length and content. Any
        /// exception gives null. The out length keeps whatever size was read before the failure, or
        /// 0.
        /// </summary>
        private static AttachmentCheck CheckFile(string path, out long length)
        {
            length = 0;
            try
            {
                using (var stream = OpenShared(path))
                {
                    length = stream.Length;
                    // The stream stays open while Classify reads through the reader, and is closed
                    // when the using block ends.
                    return AttachmentPolicy.Classify(length, AttachmentPolicy.ReaderOver(stream));
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static FileStream OpenShared(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete); // без исключительного захвата: файл читается, даже когда он открыт в другой программе
        }

        /// <summary>
        /// Re-renders the chips on every call, but changes the composer height only when the row's
        /// visibility flips. At scale 1 with _inputGrow 17 and chips showing, the height becomes 68
        /// + 34 + 17 = 119.
        /// </summary>
        private void UpdateChips()
        {
            _chips.SetFiles(_pendingFiles);
            bool show = _pendingFiles.Count > 0;
            if (_chips.Visible != show)
            {
                _chips.Visible = show;
                _composer.Height = S(ComposerBaseHeight) + (show ? S(ChipsHeight) : 0);
                if (_inputGrow > 0)
                {
                    _composer.Height += _inputGrow;
                }
            }
        }

        /// <summary>
        /// Grows the composer one text line at a time, up to MaxInputLines. It does nothing until
        /// the handle exists, because measuring before then uses unscaled fonts.
        /// </summary>
        private void FitInputHeight()
        {
            if (_input == null || _composer == null || !IsHandleCreated)
            {
                return;
            }

            // The text is measured 4 scaled pixels narrower than the box's client area, and never
            // narrower than 1.
            int width = Math.Max(1, _input.ClientSize.Width - S(4));
            int lineHeight = TextRenderer.MeasureText("Ag", _input.Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding).Height;

            string probe = _input.Text;
            // A trailing newline makes an empty last line that measures as zero height. Adding
            // "Ag" makes it count. Empty text counts as one line the same way.
            if (probe.Length == 0 || probe.EndsWith("\n", StringComparison.Ordinal))
            {
                probe += "Ag";
            }
            int textHeight = TextRenderer.MeasureText(probe, _input.Font,
                new Size(width, int.MaxValue),
                TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;

            // The line count is rounded to the nearest line and clamped to 1..MaxInputLines. With
            // lineHeight 17 and textHeight 51: (51 + 8) / 17 = 3 lines, so the growth is 2 × 17 =
            // 34.
            int lines = Math.Max(1, Math.Min(MaxInputLines, (textHeight + lineHeight / 2) / Math.Max(1, lineHeight)));
            int newGrow = (lines - 1) * lineHeight;
            // Unchanged growth means no relayout, which avoids resize feedback on every keystroke.
            if (newGrow == _inputGrow)
            {
                return;
            }

            // Only the difference is applied, so any chip-row height already included in the
            // composer height is kept.
            _composer.Height += newGrow - _inputGrow;
            _inputGrow = newGrow;
        }

        private void SetInputFocused(bool focused)
        {
            if (focused)
            {
                _inputCard.BorderColor = Brand.Accent;
            }
            else
            {
                _inputCard.Bordered = false;
            }

            _inputCard.Invalidate();
        }

        /// <summary>
        /// Plain Enter sends the message. Shift+Enter falls through, and the multiline box inserts
        /// a line break.
        /// </summary>
        private void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            if (e.Shift)
            {
                return; // перенос строки
            }
            // Suppressing the key press stops the box from adding a newline after the text has
            // been taken.
            e.SuppressKeyPress = true;
            e.Handled = true;
            Send(_input.Text);
        }

        // ---------- отправка ----------

        private void Send(string raw)
        {
            // Trimmed text may be empty if files are queued. A call made while a send is already
            // running is ignored.
            string text = (raw ?? string.Empty).Trim();
            if ((text.Length == 0 && _pendingFiles.Count == 0) || _sending)
            {
                return;
            }
            // Text over the limit stays in the box with a notice, so nothing is lost.
            if (text.Length > 2000)
            {
                _customNotice = TooLongText;
                UpdateNotice();
                return;
            }

            // The pending list is copied before it is cleared, because the worker uses the copy.
            // The input is cleared right away. OnFileRejected can restore the text, and other
            // failures keep it in _failed for retry.
            var files = new List<string>(_pendingFiles);
            _input.Clear();
            _pendingFiles.Clear();
            UpdateChips();
            StartSend(text, files, null, true);
        }

        /// <summary>
        /// Clears the previous failure and notices, marks the send as in flight, and refreshes the
        /// feed. Preview stops there without adding a message. Otherwise the token is captured on
        /// the UI thread and the rest runs on a worker.
        /// </summary>
        private void StartSend(string text, List<string> files, ChatActionReport report, bool fromComposer)
        {
            _failed = null;
            _customNotice = null;
            ClearFileNotice();
            _sending = true;
            UpdateNotice();
            UpdateSendButton();
            // Scrolls to the bottom so the sending state is visible.
            RefreshFeed(true);

            if (_demo)
            {
                _sending = false;
                UpdateSendButton();
                return;
            }

            // Captured here so the worker does not read the field while the UI thread may be
            // changing it.
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                SendWorker(token, text, files, report, fromComposer);
            });
        }

        /// <summary>
        /// Uploads each file in order, then sends the message with the collected attachment ids.
        /// isImage and rejected track the file in progress, so the catch blocks can blame the right
        /// file. Every outcome returns to the UI through OnUi.
        /// </summary>
        private void SendWorker(string token, string text, List<string> files, ChatActionReport report, bool fromComposer)
        {
            bool isImage = true;
            string rejected = null;
            try
            {
                // With no token, one is acquired on this worker thread. The UI thread then stores
                // it, marks the session as acquired here, and starts polling.
                if (string.IsNullOrEmpty(token))
                {
                    if (_acquireToken == null)
                    {
                        OnUi(delegate { OnSendFailed(text, files, report, false, null); });
                        return;
                    }

                    token = _acquireToken();
                    if (string.IsNullOrEmpty(token))
                    {
                        OnUi(delegate { OnSendFailed(text, files, report, false, null); });
                        return;
                    }

                    OnUi(delegate
                    {
                        _clientToken = token;
                        _sessionAcquiredHere = true;
                        UpdateNotice();
                        StartPolling();
                    });
                }

                var ids = new List<string>();
                var uploaded = new List<ChatAttachment>();
                var uploadedFiles = new List<ChatFile>();
                // Uploads happen one at a time. Any failure aborts the whole send, including files
                // already uploaded.
                for (int i = 0; i < files.Count; i++)
                {
                    isImage = true;
                    // Set before opening the file, so a refusal thrown while opening is still tied
                    // to this path.
                    rejected = files[i];
                    AttachmentCheck check;
                    long length;
                    ChatAttachment attachment;
                    using (FileStream stream = OpenFileForSend(files[i]))
                    {
                        // Checked again on the stream that will be uploaded, so the content sent
                        // is the content that passed the check.
                        check = CheckOpenFile(stream, out length);
                        isImage = check.IsImage;
                        if (check.IsImage)
                        {
                            // Images are read into memory and uploaded as bytes. The loader is
                            // then seeded with them, so the user's own photo shows without
                            // downloading it back.
                            byte[] data = ReadAll(stream, length, check.Kind);
                            attachment = ChatAttachLog.Upload(check.Kind, length, BackendEndpoints.Instance.ActiveIndex,
                                () => _chat.UploadAttachment(token, data));
                            uploaded.Add(attachment);
                            ids.Add(attachment.Id);
                            if (_loader != null)
                            {
                                _loader.Seed(attachment.Id, data);
                            }
                        }
                        else
                        {
                            // Other files are streamed from the open stream with their original
                            // file name. Only the kind and size are logged.
                            attachment = ChatAttachLog.Upload(check.Kind, length, BackendEndpoints.Instance.ActiveIndex,
                                () => _chat.UploadFile(token, Path.GetFileName(files[i]), stream, length));
                            ids.Add(attachment.Id);
                            uploadedFiles.Add(SentFile(attachment, files[i], length));
                            AppLog.Write("chat_file_sent kind=" + check.Kind
                                + " bytes=" + length.ToString(CultureInfo.InvariantCulture));
                        }
                    }
                }

                // Cleared before the message send, so an error from SendMessage is not blamed on
                // the last file.
                rejected = null;
                // Plain text goes straight to SendMessage. Sends with attachments are wrapped by
                // ChatAttachLog.Send together with the endpoint index.
                SentMessage sent = ids.Count == 0
                    ? _chat.SendMessage(token, text, ids, report)
                    : ChatAttachLog.Send(ids.Count, BackendEndpoints.Instance.ActiveIndex,
                        () => _chat.SendMessage(token, text, ids, report));
                OnUi(delegate { OnSent(sent, text, uploaded, uploadedFiles); });
            }
            catch (LocalFileRefusal refusal)
            {
                // Local refusals come from opening, checking or reading a file. The log receives
                // the kind, size and result code carried on the exception.
                ChatAttachLog.NoteAttach(refusal.Kind, refusal.Bytes, refusal.Result);
                string error = refusal.Message;
                string failedPath = rejected;
                OnUi(delegate
                {
                    // A refusal tied to a path drops just that file and hands back the rest.
                    // Without a path it becomes a general failure with the refusal text.
                    if (failedPath != null)
                    {
                        OnFileRejected(text, files, report, failedPath, error, fromComposer);
                    }
                    else
                    {
                        OnSendFailed(text, files, report, false, error);
                    }
                });
            }
            catch (Exception ex)
            {
                // A 404 or 405 on a send with files is reported as attachments not being available
                // yet, and is checked before any other mapping.
                if (files.Count > 0 && IsAttachmentsUnavailable(ex))
                {
                    OnUi(delegate { OnSendFailed(text, files, report, false, AttachmentsUnavailableText); });
                    return;
                }

                // Network-like failures set the offline notice instead of showing a reason; see
                // IsNetworkFailure.
                bool network = IsNetworkFailure(ex);
                string reason = null;
                ApiException failure = ex as ApiException;
                // For support_disabled, the gate is read from the API on this worker and applied
                // on the UI thread before the failure, so SupportClosedText sees the new gate.
                if (!network && failure != null && string.Equals(failure.Code, "support_disabled", StringComparison.Ordinal))
                {
                    SupportGate gate = _chat.LastGate;
                    OnUi(delegate
                    {
                        ApplySupportGate(gate);
                        OnSendFailed(text, files, report, false, SupportClosedText());
                    });
                    return;
                }

                // A 413 gets an image-specific message when the failing file was an image.
                // Otherwise it uses the server's text, with the policy's size message as the
                // fallback.
                if (!network && failure != null && failure.StatusCode == 413)
                {
                    reason = isImage
                        ? "Фото больше 8 МБ — уменьшите его или выберите другое"
                        : AttachmentPolicy.ServerRefusalText(failure.Message, AttachmentPolicy.ErrorFileTooLarge(20971520L));
                }
                if (!network && failure != null && string.Equals(failure.Code, "bad_file", StringComparison.Ordinal))
                {
                    reason = AttachmentPolicy.ServerRefusalText(failure.Message,
                        "Можно прислать фото (PNG, JPEG, WebP), PDF, DOCX, XLSX, TXT или MP4");
                }
                string failedPath = rejected;
                // A 413 or bad_file while a file was uploading rejects only that file, like a
                // local refusal.
                if (!network && failure != null && failedPath != null
                    && (failure.StatusCode == 413 || string.Equals(failure.Code, "bad_file", StringComparison.Ordinal)))
                {
                    string rejectedReason = reason;
                    OnUi(delegate { OnFileRejected(text, files, report, failedPath, rejectedReason, fromComposer); });
                    return;
                }
                // These codes only set the reason text. The whole message is kept as failed.
                if (!network && failure != null && string.Equals(failure.Code, "too_many_attachments", StringComparison.Ordinal))
                {
                    reason = "К одному сообщению можно приложить не больше трёх файлов";
                }

                // auth_required maps to SignedOutText. OnSendFailed recognises that exact string
                // and switches to the sign-in panel.
                if (!network && failure != null && string.Equals(failure.Code, "auth_required", StringComparison.Ordinal))
                {
                    reason = SignedOutText;
                }
                // Everything else, including network errors, ends here with a null or mapped
                // reason.
                OnUi(delegate { OnSendFailed(text, files, report, network, reason); });
            }
        }

        // сервер этой функции ещё не знает: 404 или 405 на загрузке вложений
        private static bool IsAttachmentsUnavailable(Exception ex)
        {
            // 404 and 405 are treated as the upload route not existing on the server.
            ApiException failure = ex as ApiException;
            return failure != null && (failure.StatusCode == 404 || failure.StatusCode == 405);
        }

        /// <summary>
        /// Any open error becomes a refusal with no kind, zero bytes and result "read_failed".
        /// </summary>
        private static FileStream OpenFileForSend(string path)
        {
            try
            {
                return OpenShared(path);
            }
            catch (Exception)
            {
                throw new LocalFileRefusal(UnreadableFileText, null, 0, "read_failed");
            }
        }

        /// <summary>
        /// A read failure gives "read_failed". A policy refusal carries the check's kind and error
        /// text, and its log result comes from ChatAttachLog.AttachResult.
        /// </summary>
        private static AttachmentCheck CheckOpenFile(FileStream stream, out long length)
        {
            length = 0;
            AttachmentCheck check;
            try
            {
                length = stream.Length;
                check = AttachmentPolicy.Classify(length, AttachmentPolicy.ReaderOver(stream));
            }
            catch (Exception)
            {
                throw new LocalFileRefusal(UnreadableFileText, null, length, "read_failed");
            }

            if (!check.Ok)
            {
                throw new LocalFileRefusal(check.Error, check.Kind, length, ChatAttachLog.AttachResult(check));
            }
            return check;
        }

        /// <summary>
        /// Reads the whole file from offset 0. A short read throws inside the try, so a file that
        /// shrank since the check becomes the same "read_failed" refusal.
        /// </summary>
        private static byte[] ReadAll(FileStream stream, long length, string kind)
        {
            try
            {
                byte[] data = AttachmentPolicy.ReaderOver(stream)(0, (int)length);
                if (data.Length != length)
                {
                    throw new IOException("файл укоротился");
                }
                return data;
            }
            catch (Exception)
            {
                throw new LocalFileRefusal(UnreadableFileText, kind, length, "read_failed");
            }
        }

        /// <summary>
        /// Builds the local feed entry for a sent file. The server's name and byte count win when
        /// present. Otherwise it uses the sanitised local name and the measured length.
        /// </summary>
        private static ChatFile SentFile(ChatAttachment uploaded, string path, long length)
        {
            // A null MIME becomes an empty string, so SafeFileName and later type lookups get a
            // string.
            string mime = uploaded.Mime ?? string.Empty;
            return new ChatFile
            {
                Id = uploaded.Id,
                Name = !string.IsNullOrEmpty(uploaded.Name) ? uploaded.Name : AttachmentPolicy.SafeFileName(Path.GetFileName(path), mime),
                Mime = mime,
                Bytes = uploaded.Bytes > 0 ? uploaded.Bytes : length,
                Available = true
            };
        }

        /// <summary>
        /// Adds the sent message locally so it appears before the next poll. It uses the server id
        /// when positive, otherwise a local id. If the server later returns the same positive id,
        /// Add ignores the duplicate.
        /// </summary>
        private void OnSent(SentMessage sent, string text, List<ChatAttachment> attachments, List<ChatFile> files)
        {
            _sending = false;
            _offline = false;
            _customNotice = null;
            // Empty attachment lists are stored as null, so the feed draws no attachment block.
            Add(new ChatMessage
            {
                Id = sent != null && sent.Id > 0 ? sent.Id : NextLocalId(),
                Author = "user",
                Text = text,
                TsUtc = sent != null && sent.TsUtc > DateTime.MinValue ? sent.TsUtc : DateTime.UtcNow,
                Attachments = attachments != null && attachments.Count > 0 ? attachments : null,
                Files = files != null && files.Count > 0 ? files : null
            });
            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(true);
            _input.Focus();
        }

        /// <summary>
        /// Ends a send that failed as a whole. The message becomes _failed and stays retryable. A
        /// network failure shows the offline notice instead of a reason. The SignedOutText reason
        /// also flips the window to the sign-in panel.
        /// </summary>
        private void OnSendFailed(string text, List<string> files, ChatActionReport report, bool network, string reason)
        {
            _sending = false;
            // Failed re-counts photos for the feed's placeholder text.
            _failed = Failed(text, files, report);
            if (network)
            {
                _offline = true;
            }
            else if (!string.IsNullOrEmpty(reason))
            {
                _customNotice = reason;
            }

            if (string.Equals(reason, SignedOutText, StringComparison.Ordinal))
            {
                _signInRequired = true;
                ApplyClosedLayout();
            }

            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(true);
        }

        /// <summary>
        /// Retries the kept message outside the composer. A file rejected during the retry
        /// therefore keeps the message in _failed instead of moving it back into the input box.
        /// </summary>
        private void RetryFailed()
        {
            if (_sending)
            {
                return;
            }
            FailedMessage failed = _failed;
            if (failed == null)
            {
                return;
            }

            _failed = null;
            // Null parts become empty values, so StartSend and SendWorker always get a string and
            // a list.
            StartSend(failed.Text ?? string.Empty, failed.Files ?? new List<string>(), failed.Report, false);
        }

        /// <summary>
        /// Called when one file was refused and the rest of the message should survive. From the
        /// composer, the text and remaining files go back into the input. From retry or an action,
        /// they are kept as the failed message.
        /// </summary>
        private void OnFileRejected(string text, List<string> files, ChatActionReport report, string rejectedPath, string reason, bool fromComposer)
        {
            _sending = false;
            var remaining = new List<string>(files ?? new List<string>());
            // List.Remove drops only the first exact match of the refused path.
            remaining.Remove(rejectedPath);
            text = text ?? string.Empty;
            if (!string.IsNullOrEmpty(reason))
            {
                _customNotice = reason;
            }

            if (fromComposer)
            {
                if (text.Length > 0)
                {
                    string current = _input.Text;
                    // The original text is placed above anything typed since, separated by a blank
                    // line. For example, original "hello" with "hi" now in the box gives "hello",
                    // a blank line, then "hi".
                    _input.Text = string.IsNullOrWhiteSpace(current) ? text : text + Environment.NewLine + Environment.NewLine + current;
                    _input.SelectionStart = _input.TextLength;
                }
                foreach (string path in remaining)
                {
                    // Files are re-queued only if they are not already pending and the limit still
                    // allows them.
                    if (!_pendingFiles.Contains(path) && AttachmentPolicy.CanAddMore(_pendingFiles.Count))
                    {
                        _pendingFiles.Add(path);
                    }
                }
                UpdateChips();
                _input.Focus();
            }
            else
            {
                // If nothing would be left to retry, no failed message is kept.
                _failed = text.Length == 0 && remaining.Count == 0 && report == null
                    ? null
                    : Failed(text, remaining, report);
            }

            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(true);
        }

        /// <summary>
        /// Counts the photos among the paths. Known paths use the flag from _isImageByPath, and
        /// others are judged by extension. For example, unknown "a.PNG" and "b.pdf" give 1 photo
        /// and 1 other file, which RefreshFeed shows as counts.
        /// </summary>
        private FailedMessage Failed(string text, List<string> files, ChatActionReport report)
        {
            int photos = 0;
            for (int i = 0; files != null && i < files.Count; i++)
            {
                // This dictionary ignores case, so a path picked with different case still
                // matches.
                if (!_isImageByPath.TryGetValue(files[i], out bool isImage))
                {
                    string extension = (Path.GetExtension(files[i]) ?? string.Empty).ToLowerInvariant();
                    isImage = extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".webp";
                }
                if (isImage)
                {
                    photos++;
                }
            }
            return new FailedMessage { Text = text, Files = files, Report = report, PhotoCount = photos };
        }

        /// <summary>
        /// Decides how the feed draws an action button. Busy wins first. Then a known result: the
        /// server's Done value when set, otherwise local memory. Then Disabled while any action is
        /// busy, a send is running, or support is blocked. Otherwise Ready.
        /// </summary>
        private ChatActionState StateOf(ChatAction action)
        {
            if (action == null)
            {
                return ChatActionState.Disabled;
            }

            // Only the action waiting on the handler is Busy. Others fall through to Disabled.
            if (string.Equals(_actionBusyId, action.Id, StringComparison.Ordinal))
            {
                return ChatActionState.Busy;
            }

            // A server result other than None takes priority over what this client remembered.
            ChatActionResult known = action.Done;
            if (known == ChatActionResult.None)
            {
                known = _actionMemory.Lookup(action.Id);
            }

            switch (known)
            {
                case ChatActionResult.Done:
                    return ChatActionState.Done;
                case ChatActionResult.Unavailable:
                    return ChatActionState.Unavailable;
                case ChatActionResult.Failed:
                    return ChatActionState.Failed;
            }

            // Outside this window the action is disabled, but its state is not lost.
            if (_actionBusyId != null || _sending || SupportBlocked)
            {
                return ChatActionState.Disabled;
            }
            return ChatActionState.Ready;
        }

        /// <summary>
        /// Acts only on actions that StateOf reports as Ready.
        /// </summary>
        private void OnActionClicked(ChatAction action)
        {
            if (action == null || StateOf(action) != ChatActionState.Ready)
            {
                return;
            }

            // With no handler the click counts as done. The result is kept only in memory, not
            // saved to settings, and a local note confirms it.
            if (ActionHandler == null)
            {
                _actionMemory.Remember(action.Id, ChatActionResult.Done);
                AddLocalNote(ChatActions.DoneText(action.Kind));
                RefreshFeed(true);
                return;
            }

            // Marking the action busy before the handler runs makes every other action report
            // Disabled.
            _actionBusyId = action.Id;
            RefreshFeed(false);
            // Captured so the completion callback reports on this exact action even if the loop
            // variable changes.
            ChatAction captured = action;
            // The handler may call Complete from any thread. OnUi brings it back to the UI thread.
            ActionHandler(new ChatActionRequest
            {
                Id = action.Id,
                Kind = action.Kind,
                Complete = outcome => OnUi(delegate { OnActionCompleted(captured, outcome); })
            });
        }

        /// <summary>
        /// A missing outcome counts as a failure with code "reconnect_failed". The result is
        /// remembered and saved, any note is added locally, and a report message goes to support
        /// through the normal send path. That message is sent even when the outcome text is empty,
        /// because the report itself carries the content.
        /// </summary>
        private void OnActionCompleted(ChatAction action, ChatActionOutcome outcome)
        {
            if (outcome == null)
            {
                outcome = ChatActionOutcome.Failed(action.Kind, "reconnect_failed", null);
            }

            if (string.Equals(_actionBusyId, action.Id, StringComparison.Ordinal))
            {
                _actionBusyId = null;
            }

            // Saved before the report is sent, so the button keeps its final state even if the
            // report send fails.
            RememberActionResult(action.Id, outcome.Result);
            if (!string.IsNullOrEmpty(outcome.Note))
            {
                AddLocalNote(outcome.Note);
            }
            RefreshFeed(true);

            var report = new ChatActionReport
            {
                Id = action.Id,
                Kind = action.Kind,
                Result = outcome.Result,
                Detail = outcome.Detail ?? string.Empty
            };
            // Not from the composer: a failure here becomes a retryable failed message.
            StartSend(outcome.Text ?? string.Empty, new List<string>(), report, false);
        }

        /// <summary>
        /// Stores the result in memory and, outside preview, writes the serialised memory to
        /// settings. A write failure is only logged.
        /// </summary>
        private void RememberActionResult(string id, ChatActionResult result)
        {
            _actionMemory.Remember(id, result);
            // Preview changes memory only for the current window.
            if (_demo)
            {
                return; // предпросмотр не пишет в настройки
            }

            try
            {
                AppSettings.ChatActionsDone = _actionMemory.Serialize();
            }
            catch (Exception ex)
            {
                AppLog.Write("chat_action_memory_save_fail " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Notes get local ids, so they sort after every server message already present.
        /// </summary>
        private void AddLocalNote(string text)
        {
            Add(new ChatMessage
            {
                Id = NextLocalId(),
                Author = "note",
                Text = text ?? string.Empty,
                TsUtc = DateTime.UtcNow,
                LocalNote = true
            });
        }

        // ---------- опрос ----------

        private void StartPolling()
        {
            // Starts at most one timer, and only outside preview with a token. SendWorker and
            // ApplySignedIn call this again once a token appears.
            if (_demo || _pollTimer != null || !HasToken)
            {
                return;
            }

            _pollTimer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
            _pollTimer.Tick += (s, e) => Poll();
            _pollTimer.Start();
            Poll(); // первый запрос — сразу, не через четыре секунды
        }

        /// <summary>
        /// Safe to call repeatedly. OnFormClosed and Dispose both call it.
        /// </summary>
        private void StopPolling()
        {
            if (_pollTimer == null)
            {
                return;
            }

            _pollTimer.Stop();
            _pollTimer.Dispose();
            _pollTimer = null;
        }

        /// <summary>
        /// Skips the tick if a fetch is still running or the form is gone. The "reading" flag is
        /// computed here on the UI thread: visible, not minimised, and either this form or its
        /// parent form is the active form. Only reading fetches send read acknowledgements.
        /// </summary>
        private void Poll()
        {
            if (_demo || _polling || !HasToken || IsDisposed)
            {
                return;
            }

            _polling = true;
            string token = _clientToken;
            Form main = ParentForm;
            bool reading = Visible && (main != null
                ? main.WindowState != FormWindowState.Minimized && ReferenceEquals(Form.ActiveForm, main)
                : WindowState != FormWindowState.Minimized && ReferenceEquals(Form.ActiveForm, this));
            ThreadPool.QueueUserWorkItem(delegate
            {
                PollWorker(token, reading);
            });
        }

        /// <summary>
        /// Fetches on a worker. The results are applied on the UI thread only if the token did not
        /// change in the meantime. A stale result is dropped and the cursor is reset, so the next
        /// fetch for the new token starts fresh.
        /// </summary>
        private void PollWorker(string token, bool reading)
        {
            try
            {
                List<ChatMessage> fresh = _chat.FetchNew(token);
                // The gate is read right after the fetch, so it belongs to the same response.
                SupportGate gate = _chat.LastGate;
                OnUi(delegate
                {
                    if (!string.Equals(token, _clientToken, StringComparison.Ordinal))
                    {
                        if (_chat != null)
                        {
                            _chat.ResetCursor();
                        }
                        return;
                    }

                    ApplySupportGate(gate);
                    OnFetched(fresh);
                });

                // Acknowledgement runs on this worker after queueing the UI update, and only if
                // the token still matches.
                if (reading && string.Equals(token, _clientToken, StringComparison.Ordinal))
                {
                    TryAckRead(token);
                }
            }
            catch (Exception)
            {
                // Any fetch exception sets the offline notice. The finally block still clears
                // _polling, so the next tick tries again.
                OnUi(delegate { OnFetchFailed(); });
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>
        /// Sends a read mark only when the last fetched id moved past the acknowledged one. A false
        /// reply disables further marks. An exception is ignored, so the same id is tried again on
        /// a later reading poll.
        /// </summary>
        private void TryAckRead(string token)
        {
            if (_readAckUnsupported)
            {
                return;
            }

            long id = _chat.LastFetchedId;
            if (id <= _ackedReadId)
            {
                return;
            }

            try
            {
                if (_chat.MarkRead(token, id))
                {
                    _ackedReadId = id;
                    AppLog.Write("chat: прочитано до #" + id + " — отмечено на сервере");
                }
                else
                {
                    _readAckUnsupported = true;
                    AppLog.Write("chat: ручки /chat/read на сервере ещё нет — отметку прочтения не шлю");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Counts the new messages. The feed refreshes when something was added, or when the first
        /// load or recovery from offline has to clear the loading or offline display. It jumps to
        /// the bottom only when something was added; otherwise RefreshFeed keeps the reader's
        /// position.
        /// </summary>
        private void OnFetched(List<ChatMessage> fresh)
        {
            int added = 0;
            if (fresh != null)
            {
                for (int i = 0; i < fresh.Count; i++)
                {
                    if (Add(fresh[i]))
                    {
                        added++;
                    }
                }
            }

            bool offlineRecovered = _offline || !_loadedOnce;
            _offline = false;
            _loadedOnce = true;
            UpdateNotice();
            if (added > 0 || offlineRecovered)
            {
                RefreshFeed(added > 0);
            }
        }

        /// <summary>
        /// Only the first failure in a run changes anything. Later failures return early until
        /// OnFetched clears _offline.
        /// </summary>
        private void OnFetchFailed()
        {
            if (_offline)
            {
                return;
            }
            _offline = true;
            UpdateNotice();
            RefreshFeed(false);
        }

        // ---------- записи ----------

        private bool Add(ChatMessage message)
        {
            // Rejects null and known ids, then re-sorts. The return value tells OnFetched whether
            // the message was new.
            if (message == null || !_knownIds.Add(message.Id))
            {
                return false;
            }

            _messages.Add(message);
            _messages.Sort(CompareById);
            return true;
        }

        /// <summary>
        /// Orders by id only. Timestamps play no part in feed order.
        /// </summary>
        private static int CompareById(ChatMessage a, ChatMessage b)
        {
            return a.Id.CompareTo(b.Id);
        }

        /// <summary>
        /// Counts down, so each local id is lower than the one before.
        /// </summary>
        private long NextLocalId()
        {
            return _localIdSeed--;
        }

        // ---------- публичное ----------

        public string ClientToken
        {
            // The token currently in use. It may be one acquired during a send.
            get { return _clientToken; }
        }

        /// <summary>
        /// Lets callers see that this window obtained the session itself.
        /// </summary>
        internal bool SessionAcquiredHere
        {
            get { return _sessionAcquiredHere; }
        }

        // ---------- состояние UI ----------

        private bool HasToken
        {
            // An empty string counts as no token.
            get { return !string.IsNullOrEmpty(_clientToken); }
        }

        /// <summary>
        /// Send needs an open gate, no send in flight, and text or files. Attach needs the same
        /// plus room for another file. A blocked gate also makes the input read-only and changes
        /// its hint text.
        /// </summary>
        private void UpdateSendButton()
        {
            bool blocked = SupportBlocked;
            _sendButton.Enabled = !blocked && !_sending && (_input.Text.Trim().Length > 0 || _pendingFiles.Count > 0);
            _attachButton.Enabled = !blocked && !_sending && AttachmentPolicy.CanAddMore(_pendingFiles.Count);
            _input.ReadOnly = blocked;
            _input.Cue = blocked ? "Приём сообщений закрыт" : "Сообщение…";
        }

        /// <summary>
        /// False when no gate has arrived yet.
        /// </summary>
        private bool SupportBlocked
        {
            get { return _gate != null && _gate.Blocked; }
        }

        /// <summary>
        /// Applies a new gate if SupportGate.Differs reports a change. The "show conversation"
        /// choice is reset unless the gate stays blocked. For example, blocked to blocked with a
        /// new message keeps it, while open to blocked or blocked to open resets it.
        /// </summary>
        public void ApplySupportGate(SupportGate gate)
        {
            if (gate == null || IsDisposed)
            {
                return;
            }

            if (!SupportGate.Differs(_gate, gate))
            {
                return;
            }

            bool wasBlocked = SupportBlocked;
            _gate = gate;
            if (!gate.Blocked || !wasBlocked)
            {
                _closedFeedRequested = false; // «Показать переписку» действует только в текущем закрытии
            }

            ApplyClosedLayout();
            UpdateSendButton();
            UpdateNotice();
            if (gate.Blocked)
            {
                AppLog.Write("support_gate closed rev=" + gate.Rev);
            }
        }

        /// <summary>
        /// Rebuilds the closed card texts with default fallbacks, then chooses which panel fills
        /// the space. If blocked, the closed card shows unless the user chose the feed and the gate
        /// allows reading. If not blocked, sign-in replaces the feed when required. The composer
        /// shows only when open and signed in.
        /// </summary>
        private void ApplyClosedLayout()
        {
            if (_closedPanel == null)
            {
                return;
            }

            bool blocked = SupportBlocked;
            // Reading during a closure also needs AllowRead, so a flag left set cannot reveal the
            // feed when the gate forbids it.
            bool showFeed = !blocked || (_closedFeedRequested && _gate.AllowRead);
            _closedTitle.Text = _gate == null || string.IsNullOrEmpty(_gate.Title) ? "Поддержка временно недоступна" : _gate.Title;
            _closedText.Text = _gate == null || string.IsNullOrEmpty(_gate.Message)
                ? "Приём сообщений закрыт. Загляните позже — мы обязательно ответим."
                : _gate.Message;

            bool hasUntil = _gate != null && _gate.UntilUtc.HasValue;
            _closedUntil.Visible = hasUntil;
            // The reopening time is shown in the user's local time as hours and minutes.
            _closedUntil.Text = hasUntil ? "Откроется " + _gate.UntilUtc.Value.ToLocalTime().ToString("HH:mm") : string.Empty;

            ApplyContactLinks(_closedTelegram, _closedEmail);
            _closedTelegram.Visible = false;
            _closedEmail.Visible = false;
            _closedShowFeed.Visible = ClosedFeedLinkWanted();

            // A blocked gate takes priority over the sign-in prompt.
            bool signIn = _signInRequired && !blocked;
            _closedPanel.Visible = blocked && !showFeed;
            _signInPanel.Visible = signIn;
            _feed.Visible = showFeed && !signIn;
            _composer.Visible = !blocked && !signIn;
            if (_closedPanel.Visible)
            {
                LayoutClosedPanel();
            }
            if (signIn)
            {
                UpdateContactsStrip();
                LayoutSignInPanel();
            }
        }

        // ---------- вход из окна чата ----------

        internal bool SignInRequired
        {
            get { return _signInRequired; }
        }

        /// <summary>
        /// Ignores repeats and disposed forms. Otherwise it reapplies the layout, notice and
        /// buttons.
        /// </summary>
        internal void SetSignInRequired(bool required)
        {
            if (_signInRequired == required || IsDisposed)
            {
                return;
            }

            _signInRequired = required;
            ApplyClosedLayout();
            UpdateNotice();
            UpdateSendButton();
        }

        /// <summary>
        /// Applies a sign-in result. It returns early if the token is unchanged and there is no
        /// sign-in prompt or sign-out notice to clear. A different token wipes the history, the
        /// duplicate set, the read-ack state and the cursor, so the feed reloads for that account.
        /// </summary>
        internal void ApplySignedIn(string token)
        {
            if (IsDisposed)
            {
                return;
            }

            // A null or empty token counts as keeping the current one.
            bool tokenKept = string.IsNullOrEmpty(token) || string.Equals(token, _clientToken, StringComparison.Ordinal);
            if (tokenKept && !_signInRequired && !string.Equals(_customNotice, SignedOutText, StringComparison.Ordinal))
            {
                return;
            }

            _sessionAcquiredHere = false;
            if (!tokenKept)
            {
                _clientToken = token;
                _messages.Clear();
                _knownIds.Clear();
                _loadedOnce = false;
                _ackedReadId = 0;
                _readAckUnsupported = false;
                if (_chat != null)
                {
                    _chat.ResetCursor();
                }
            }
            if (string.Equals(_customNotice, SignedOutText, StringComparison.Ordinal))
            {
                _customNotice = null;
            }

            // The support-door mode ends with sign-in, so the panel texts go back to the standard
            // prompt.
            _signInRequired = false;
            _supportDoor = false;
            ApplySupportDoor();
            ApplyClosedLayout();
            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(true);
            // Polling starts here if it was not already running.
            StartPolling();
        }

        internal bool SupportDoor
        {
            get { return _supportDoor; }
        }

        /// <summary>
        /// Switches the sign-in panel between the normal login prompt and the contact-support
        /// variant.
        /// </summary>
        internal void SetSupportDoor(bool door)
        {
            if (_supportDoor == door || IsDisposed)
            {
                return;
            }
            _supportDoor = door;
            ApplySupportDoor();
            LayoutSignInPanel();
        }

        /// <summary>
        /// The support-door variant swaps the glyph, title and text, hides the login button, and
        /// uses a different lead line above the contact pills.
        /// </summary>
        private void ApplySupportDoor()
        {
            if (_signInPanel == null)
            {
                return;
            }

            _signInGlyph.Glyph = _supportDoor ? LineIcons.Glyph.ChatSmile : LineIcons.Glyph.LogIn;
            _signInTitle.Text = _supportDoor ? "Написать в поддержку" : SignInTitle;
            _signInText.Text = WrapText.NoWidow(_supportDoor
                ? "Вы оплатили подписку на этом компьютере, но не указали почту, поэтому войти нечем. Напишите нам — восстановим доступ."
                : SignedOutText);
            _signInButton.Visible = !_supportDoor;
            if (_stripLead != null)
            {
                _stripLead.Text = _supportDoor ? NoLoginContactsText : NoLoginLead;
            }
        }

        /// <summary>
        /// A centred stack: glyph, title, wrapped text, login button, then the contacts strip.
        /// LayoutSignInPanel positions it on each resize.
        /// </summary>
        private Control BuildSignInPanel()
        {
            _signInPanel = new BufferedPanel { Dock = DockStyle.Fill, BackColor = Brand.Bg, Visible = false };

            _signInGlyph = new GlyphCircle { Glyph = LineIcons.Glyph.LogIn, Tone = GlyphTone.Brand, BackColor = Brand.Bg, Size = new Size(56, 56) };
            _signInPanel.Controls.Add(_signInGlyph);

            _signInTitle = new Label
            {
                Text = SignInTitle,
                AutoSize = false,
                Font = Brand.FontHeadlineSmall,
                ForeColor = Brand.Text,
                BackColor = Brand.Bg,
                TextAlign = ContentAlignment.MiddleCenter,
                UseMnemonic = false
            };
            _signInPanel.Controls.Add(_signInTitle);

            _signInText = new WrapText(this)
            {
                Text = WrapText.NoWidow(SignedOutText),
                TextFont = Brand.FontBody,
                Ink = Brand.TextMuted,
                Centered = true,
                BackColor = Brand.Bg
            };
            _signInPanel.Controls.Add(_signInText);

            _signInButton = new FlatButton
            {
                Text = "Войти",
                Kind = FlatButtonKind.Primary,
                BackColor = Brand.Bg,
                Size = new Size(SignInButtonWidth, 44)
            };
            _signInButton.Click += (s, e) => RequestSignIn();
            _signInPanel.Controls.Add(_signInButton);
            _signInPanel.Controls.Add(BuildContactsStrip());

            _signInPanel.Resize += (s, e) => LayoutSignInPanel();
            return _signInPanel;
        }

        /// <summary>
        /// Worked example at scale 1 with width 600: textWidth = max(160, min(400, 600 - 32)) =
        /// 400, buttonWidth = min(252, 400) = 252. The stack is centred vertically, with its top at
        /// least 16. In support-door mode the button and its gap take no height.
        /// </summary>
        private void LayoutSignInPanel()
        {
            if (_signInPanel == null || _signInPanel.Width <= 0)
            {
                return;
            }

            int inner = _signInPanel.ClientSize.Width;
            int textWidth = Math.Max(S(160), Math.Min(S(SignInTextWidth), inner - S(16) * 2));
            int titleHeight = TextRenderer.MeasureText(_signInTitle.Text, Brand.FontHeadlineSmall,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            int textHeight = _signInText.Measure(textWidth);
            int buttonWidth = Math.Min(S(SignInButtonWidth), textWidth);
            int buttonHeight = _supportDoor ? 0 : S(44);
            int gap = _supportDoor ? 0 : S(24);

            // The strip is laid out here so its real height goes into the centring total, even
            // while UpdateContactsStrip keeps it hidden.
            bool showStrip = _contactsStrip != null && ContactsWanted();
            int stripHeight = 0;
            if (showStrip)
            {
                _contactsStrip.Width = Math.Max(S(160), inner - S(16) * 2);
                LayoutContactsStrip();
                stripHeight = _contactsStrip.Height;
            }

            int iconSize = S(56);
            int total = iconSize + S(16) + titleHeight + S(8) + textHeight + gap + buttonHeight
                + (showStrip ? S(32) + stripHeight : 0);
            int top = Math.Max(S(16), (_signInPanel.ClientSize.Height - total) / 2);
            int cx = inner / 2;

            _signInGlyph.SetBounds(cx - iconSize / 2, top, iconSize, iconSize);
            top += iconSize + S(16);
            _signInTitle.SetBounds(cx - textWidth / 2, top, textWidth, titleHeight);
            top += titleHeight + S(8);
            _signInText.SetBounds(cx - textWidth / 2, top, textWidth, Math.Max(1, textHeight));
            top += textHeight + gap;
            if (!_supportDoor)
            {
                _signInButton.SetBounds(cx - buttonWidth / 2, top, buttonWidth, buttonHeight);
            }
            top += buttonHeight;
            if (showStrip)
            {
                top += S(32);
                _contactsStrip.Location = new Point((inner - _contactsStrip.Width) / 2, top);
            }
        }

        /// <summary>
        /// Sign-in is delegated to the MainForm that hosts or owns this window. Without one the
        /// click does nothing.
        /// </summary>
        private void RequestSignIn()
        {
            var main = TopLevelControl as MainForm ?? Owner as MainForm;
            if (main != null)
            {
                main.SignInFromChat(this);
            }
        }
        /// <summary>
        /// The "show conversation" link appears only while blocked, before the user chose it, when
        /// the gate allows reading and there is something to read.
        /// </summary>
        private bool ClosedFeedLinkWanted()
        {
            return SupportBlocked && !_closedFeedRequested && _gate.AllowRead && _messages.Count > 0;
        }

        /// <summary>
        /// Builds the notice text. It uses the title plus the gate message, or the title plus the
        /// reopening time if there is no message, or just the title. A null gate gives the default
        /// title.
        /// </summary>
        private string SupportClosedText()
        {
            string title = _gate == null || string.IsNullOrEmpty(_gate.Title) ? "Поддержка временно недоступна" : _gate.Title;
            if (_gate != null && !string.IsNullOrEmpty(_gate.Message))
            {
                return title + " — " + _gate.Message;
            }
            if (_gate != null && _gate.UntilUtc.HasValue)
            {
                return title + " — до " + _gate.UntilUtc.Value.ToLocalTime().ToString("HH:mm");
            }
            return title;
        }

        /// <summary>
        /// Updates the notice above the feed and the contacts strip, which depend on the same
        /// state.
        /// </summary>
        private void UpdateNotice()
        {
            UpdateNoticeStrip();
            UpdateContactsStrip();
        }

        /// <summary>
        /// Priority order: the sign-in prompt hides the notice. A blocked gate shows the closure
        /// only while the feed is being read. Otherwise it shows the custom notice, then the file
        /// notice, then offline. If none apply, the strip is hidden.
        /// </summary>
        private void UpdateNoticeStrip()
        {
            // The feed's empty-state hint depends only on whether a token exists.
            _feed.EmptyNote = HasToken ? null : NoSessionNote;

            if (_signInRequired && !SupportBlocked)
            {
                _notice.Visible = false;
                return;
            }
            if (SupportBlocked)
            {
                if (_closedFeedRequested)
                {
                    _notice.Show(SupportClosedText(), NoticeTone.Danger);
                    return;
                }

                _notice.Visible = false;
                return;
            }
            if (!string.IsNullOrEmpty(_customNotice))
            {
                _notice.Show(_customNotice, NoticeTone.Danger);
                return;
            }
            if (!string.IsNullOrEmpty(_fileNotice))
            {
                _notice.Show(_fileNotice, _fileNoticeTone, string.IsNullOrEmpty(_savedPath) ? null : OpenFolderLabel);
                return;
            }
            if (_offline)
            {
                _notice.Show("Нет связи с сервером — сообщения догрузятся, когда сеть вернётся", NoticeTone.Danger);
                return;
            }
            _notice.Visible = false;
        }

        // ---------- картинки ----------

        private Image ProvideImage(string id)
        {
            // Preview bitmaps come first, then the loader's cache. A null result means the image
            // is not available yet.
            if (_demoImages.TryGetValue(id, out Image demo))
            {
                return demo;
            }
            return _loader == null ? null : _loader.TryGet(id);
        }

        /// <summary>
        /// Opens an image only if it is already loaded. The preview is modal over the top-level
        /// form.
        /// </summary>
        private void OpenAttachment(string id)
        {
            Image full = ProvideImage(id);
            if (full == null)
            {
                return;
            }

            Form owner = TopLevelControl as Form ?? this;
            using (var preview = new ImagePreviewForm(full, PhotoCaption(id)))
            {
                preview.ShowDialog(owner);
            }
        }

        /// <summary>
        /// Searches the messages for the first attachment with this id and adds its formatted size
        /// to the caption. With no match or no size, the caption is just the word for photo.
        /// </summary>
        private string PhotoCaption(string id)
        {
            foreach (ChatMessage message in _messages)
            {
                if (message.Attachments == null)
                {
                    continue;
                }
                foreach (ChatAttachment item in message.Attachments)
                {
                    if (item == null || !string.Equals(item.Id, id, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string size = AttachmentStrip.FormatSize(item.Bytes);
                    return size.Length > 0 ? "Фото · " + size : "Фото";
                }
            }
            return "Фото";
        }

        // ---------- файлы ----------

        private void OnFileClicked(ChatFile file)
        {
            // Ignores unavailable files, invalid ids and clicks during a running download. The
            // save dialog runs before the token check, so a missing session is reported only after
            // a target was chosen.
            if (file == null || !file.Available || !AttachmentPolicy.IsValidId(file.Id))
            {
                return;
            }
            if (_downloading)
            {
                return;
            }

            string suggested = AttachmentPolicy.SafeFileName(file.Name, file.Mime);
            // Preview fakes a successful save, so the notice and its "Open folder" action can be
            // seen.
            if (_demo)
            {
                // в предпросмотре показываем только полоску и кнопку «Открыть папку»
                SetFileNotice("Сохранено: «" + suggested + "»", NoticeTone.Accent, @"C:\demo\" + suggested);
                return;
            }

            string extension = AttachmentPolicy.ExtensionOf(suggested);
            string target;
            using (var dialog = new SaveFileDialog
            {
                Title = "Сохранить как…",
                FileName = suggested,
                InitialDirectory = DownloadsFolder(),
                Filter = SaveFilter(suggested),
                OverwritePrompt = true,
                AddExtension = !string.IsNullOrEmpty(extension),
                DefaultExt = extension ?? string.Empty,
                RestoreDirectory = true
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(dialog.FileName))
                {
                    return;
                }
                target = dialog.FileName;
            }

            string token = _clientToken;
            if (string.IsNullOrEmpty(token))
            {
                SetFileNotice("Не удалось скачать файл — войдите в аккаунт и попробуйте ещё раз", NoticeTone.Danger, null);
                return;
            }

            _downloading = true;
            SetFileNotice("Скачиваем «" + suggested + "»…", NoticeTone.Accent, null);

            // For logging only: "other" when the MIME type maps to no known extensions, otherwise
            // the lowercased type label.
            string typeLabel = AttachmentPolicy.TypeLabel(file.Mime, suggested);
            string kind = AttachmentPolicy.ExtensionsForMime(file.Mime).Length == 0
                ? "other" : typeLabel.ToLowerInvariant();
            ThreadPool.QueueUserWorkItem(delegate
            {
                DownloadWorker(token, file.Id, target, kind);
            });
        }

        /// <summary>
        /// Downloads into a dot-prefixed temporary file next to the target, and replaces the target
        /// only after the download finished. For example, target C:\x\a.pdf becomes
        /// C:\x\.a.pdf.1a2b3c4d.part. CreateNew makes opening fail instead of overwriting if that
        /// name already exists.
        /// </summary>
        private void DownloadWorker(string token, string id, string target, string kind)
        {
            string partial = null;
            try
            {
                string directory = Path.GetDirectoryName(target);
                partial = Path.Combine(string.IsNullOrEmpty(directory) ? "." : directory,
                    "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".part");

                long bytes;
                using (var stream = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    bytes = _chat.DownloadFile(token, id, stream);
                }
                // File.Move refuses an existing destination, so an overwrite confirmed in the save
                // dialog deletes the old file first.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(partial, target);
                // Clearing partial tells the finally block there is nothing left to clean up.
                partial = null;

                AppLog.Write("chat_file_saved kind=" + kind + " bytes=" + bytes.ToString(CultureInfo.InvariantCulture));
                string saved = target;
                OnUi(delegate
                {
                    _downloading = false;
                    SetFileNotice("Сохранено: «" + Path.GetFileName(saved) + "»", NoticeTone.Accent, saved);
                });
            }
            catch (Exception ex)
            {
                string message = DownloadFailureText(ex);
                ApiException failure = ex as ApiException;
                AppLog.Write("chat_file_save_fail " + (failure != null
                    ? failure.StatusCode.ToString(CultureInfo.InvariantCulture) + "/" + failure.Code
                    : ex.GetType().Name));
                OnUi(delegate
                {
                    _downloading = false;
                    SetFileNotice(message, NoticeTone.Danger, null);
                });
            }
            finally
            {
                // On any failure the temporary file is removed. A failed removal is ignored.
                if (partial != null)
                {
                    try
                    {
                        File.Delete(partial);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Maps a download failure to user text. API 404 means the file is gone, status 0 or 5xx
        /// means connectivity, and other API codes are generic. DirectoryNotFoundException and
        /// PathTooLongException derive from IOException, so the folder check has to come before the
        /// generic IOException branch.
        /// </summary>
        internal static string DownloadFailureText(Exception ex)
        {
            ApiException failure = ex as ApiException;
            if (failure != null)
            {
                if (failure.StatusCode == 404)
                {
                    return "Файл больше недоступен — попросите поддержку прислать его ещё раз";
                }
                if (failure.StatusCode == 0 || failure.StatusCode >= 500)
                {
                    return "Не удалось скачать файл — проверьте интернет и попробуйте ещё раз";
                }
                return "Не удалось скачать файл — попробуйте ещё раз";
            }
            if (ex is UnauthorizedAccessException || ex is SecurityException
                || ex is DirectoryNotFoundException || ex is PathTooLongException)
            {
                return "Не удалось сохранить файл в эту папку — выберите другую";
            }
            if (ex is IOException)
            {
                return "Не удалось сохранить файл — попробуйте ещё раз или выберите другую папку";
            }
            return "Не удалось скачать файл — попробуйте ещё раз";
        }

        /// <summary>
        /// Builds a save filter from the name's type label. If TypeLabel gives "PDF" for "a.pdf",
        /// the result is "PDF|*.pdf" followed by the all-files entry. A missing label, or the
        /// generic file label, gives only the all-files entry.
        /// </summary>
        internal static string SaveFilter(string name)
        {
            string type = (AttachmentPolicy.TypeLabel(null, name) ?? string.Empty).ToLowerInvariant();
            if (string.IsNullOrEmpty(type) || type == "файл")
            {
                return "Все файлы|*.*";
            }
            return type.ToUpperInvariant() + "|*." + type + "|Все файлы|*.*";
        }

        /// <summary>
        /// Tries the shell's Downloads known folder first, then a Downloads folder in the user
        /// profile, and finally the Personal folder. Each step must name a folder that exists.
        /// </summary>
        internal static string DownloadsFolder()
        {
            try
            {
                Guid downloadsId = new Guid("374DE290-123F-4565-9164-39C4925E467B");
                // A non-zero HRESULT or a null pointer skips straight to the profile fallback.
                if (SHGetKnownFolderPath(ref downloadsId, 0, IntPtr.Zero, out IntPtr pathPtr) == 0 && pathPtr != IntPtr.Zero)
                {
                    try
                    {
                        string value = Marshal.PtrToStringUni(pathPtr);
                        if (!string.IsNullOrEmpty(value) && Directory.Exists(value))
                        {
                            return value;
                        }
                    }
                    finally
                    {
                        // The shell allocates the path string, so the caller frees it with
                        // CoTaskMem even when the folder is rejected.
                        Marshal.FreeCoTaskMem(pathPtr);
                    }
                }
            }
            catch (Exception)
            {
                // ниже запасной путь
            }

            try
            {
                string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (Directory.Exists(profile))
                {
                    return profile;
                }
            }
            catch (Exception)
            {
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Opens Explorer with the saved file selected. It first launches as the desktop user, then
        /// falls back to a direct start. If both fail, a notice shows the folder path instead.
        /// Preview does nothing.
        /// </summary>
        private void OpenSavedFolder()
        {
            string file = _savedPath;
            if (string.IsNullOrEmpty(file) || _demo)
            {
                return;
            }

            string explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
            string arguments = "/select,\"" + file + "\"";
            string localFailure;
            if (UserProcessLaunch.StartAsDesktopUser(explorer, arguments, out localFailure))
            {
                AppLog.Write("chat_file_folder_opened as=user");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(explorer, arguments) { UseShellExecute = false });
                AppLog.Write("chat_file_folder_opened as=handoff " + (localFailure ?? string.Empty));
            }
            catch (Exception ex)
            {
                AppLog.Write("chat_file_folder_fail " + ex.GetType().Name + " " + localFailure);
                SetFileNotice("Не удалось открыть папку — файл лежит здесь: " + Path.GetDirectoryName(file), NoticeTone.Danger, null);
            }
        }

        /// <summary>
        /// Setting a file notice clears any custom notice except the sign-out message, which must
        /// stay until sign-in.
        /// </summary>
        private void SetFileNotice(string text, NoticeTone tone, string savedPath)
        {
            _fileNotice = text;
            _fileNoticeTone = tone;
            _savedPath = savedPath;
            if (!string.Equals(_customNotice, SignedOutText, StringComparison.Ordinal))
            {
                _customNotice = null;
            }
            UpdateNotice();
        }

        /// <summary>
        /// Does nothing during a download, so sends or attachment changes do not erase the progress
        /// or the result that is coming.
        /// </summary>
        private void ClearFileNotice()
        {
            if (_downloading)
            {
                return;
            }
            _fileNotice = null;
            _savedPath = null;
        }

        // ---------- лента ----------

        private void RefreshFeed(bool toBottom)
        {
            // stick is read before SetItems, so a reader already at the bottom stays there even
            // when toBottom is false. Loading shows only before the first fetch, while online,
            // with a token, outside preview.
            bool stick = _feed.IsNearBottom;
            bool loading = !_loadedOnce && !_offline && HasToken && !_demo;
            _feed.SetItems(_messages, _failed == null ? null : _failed.Text ?? string.Empty, _failed == null ? 0 : _failed.PhotoCount,
                _failed == null || _failed.Files == null ? 0 : _failed.Files.Count - _failed.PhotoCount,
                loading, StateOf);
            if (toBottom || stick)
            {
                _feed.ScrollToBottom();
            }
        }

        /// <summary>
        /// Queues the delegate on the UI thread without waiting. Calls made after disposal or
        /// before the handle exists are dropped. Exceptions from a race with closing are swallowed.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke(action);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Any exception that is not an ApiException, plus API status 0 or 5xx, counts as a network
        /// failure. For example, 503 is network and 400 is not.
        /// </summary>
        private static bool IsNetworkFailure(Exception ex)
        {
            ApiException failure = ex as ApiException;
            if (failure == null)
            {
                return true;
            }

            return failure.StatusCode == 0 || failure.StatusCode >= 500;
        }

        // ---------- жизненный цикл ----------

        protected override void OnLoad(EventArgs e)
        {
            // After the base load, the window is fitted to the work area and centred over its
            // owner within the owner's screen. The MainForm's sign-in state is applied before
            // polling starts, so a signed-out window does not flash the feed.
            base.OnLoad(e);
            WindowFit.FitToWorkArea(this);
            if (Owner != null)
            {
                Rectangle area = Screen.FromControl(Owner).WorkingArea;
                Location = WindowFit.ClampLocation(new Point(
                    Owner.Left + (Owner.Width - Width) / 2,
                    Owner.Top + (Owner.Height - Height) / 2), Size, area);
            }
            var main = TopLevelControl as MainForm ?? Owner as MainForm;
            if (!_demo && main != null && main.ChatSignInRequired())
            {
                SetSupportDoor(main.ChatSupportDoor());
                SetSignInRequired(true);
            }

            LayoutHeader();
            // The wheel filter is registered only once the form is loaded.
            System.Windows.Forms.Application.AddMessageFilter(this);

            StartPolling();
            StartContactsRefresh();
            // The caret goes to the end of any text already restored into the input.
            _input.Focus();
            _input.SelectionStart = _input.TextLength;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Scrolls to the bottom again once the form is first shown.
            _feed.ScrollToBottom();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the timer so no tick queues a fetch after closing.
            StopPolling();
            System.Windows.Forms.Application.RemoveMessageFilter(this);
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Removing the filter again covers a form disposed without being closed. The loader and
        /// any preview bitmaps are disposed here because the form owns them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                StopPolling();
                System.Windows.Forms.Application.RemoveMessageFilter(this); // на случай, если форму убрали без закрытия
                if (_loader != null)
                {
                    _loader.Dispose();
                    _loader = null;
                }
                foreach (Image image in _demoImages.Values)
                {
                    image.Dispose();
                }
                _demoImages.Clear();
            }

            base.Dispose(disposing);
        }
        /// <summary>
        /// With KeyPreview on, Esc pressed in any child control reaches this handler and closes the
        /// window.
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
        /// Routes wheel scrolling to the feed whenever this window has focus and the pointer is
        /// over the feed, whichever child is focused. Returning true swallows the message when the
        /// feed scrolled.
        /// </summary>
        bool IMessageFilter.PreFilterMessage(ref Message m)
        {
            if (m.Msg != WmMouseWheel || _feed == null || _feed.IsDisposed || !_feed.IsHandleCreated || !Visible)
            {
                return false;
            }

            Form own = TopLevelControl as Form ?? this;
            if (!own.ContainsFocus)
            {
                return false;
            }

            Point point = _feed.PointToClient(Control.MousePosition);
            if (!_feed.ClientRectangle.Contains(point))
            {
                return false;
            }

            // The wheel delta is the signed high word of WParam. For example, 0x00780000 gives
            // +120, one notch up, and 0xFF880000 gives -120.
            short delta = (short)((long)m.WParam >> 16);
            return _feed.ScrollByWheel(delta);
        }

        /// <summary>
        /// Makes the borderless window resizable. Only for a top-level form, and only where the
        /// base reported client area, a point within ResizeBorder of an edge is reported as that
        /// edge. Corners are checked first.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            if (!TopLevel || m.Msg != WmNcHitTest || (int)m.Result != HtClient)
            {
                return;
            }

            long lParam = m.LParam.ToInt64();
            // LParam packs signed 16-bit screen coordinates. The casts keep negative values from
            // monitors left of or above the primary one.
            Point screen = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
            Point client = PointToClient(screen);

            bool left = client.X <= ResizeBorder;
            bool right = client.X >= ClientSize.Width - ResizeBorder;
            bool top = client.Y <= ResizeBorder;
            bool bottom = client.Y >= ClientSize.Height - ResizeBorder;

            // Example with a 600×640 client: (3, 300) gives HtLeft, and (598, 637) gives
            // HtBottomRight.
            if (top && left)
            {
                m.Result = (IntPtr)HtTopLeft;
            }
            else if (top && right)
            {
                m.Result = (IntPtr)HtTopRight;
            }
            else if (bottom && left)
            {
                m.Result = (IntPtr)HtBottomLeft;
            }
            else if (bottom && right)
            {
                m.Result = (IntPtr)HtBottomRight;
            }
            else if (left)
            {
                m.Result = (IntPtr)HtLeft;
            }
            else if (right)
            {
                m.Result = (IntPtr)HtRight;
            }
            else if (top)
            {
                m.Result = (IntPtr)HtTop;
            }
            else if (bottom)
            {
                m.Result = (IntPtr)HtBottom;
            }
        }

        /// <summary>
        /// Draws the 1 px frame inside the form's 1 px padding, only when the form is top-level.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (!TopLevel)
            {
                return;
            }

            using (var border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
            {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// Scales design units by the current DPI, but only once the handle exists. Before that it
        /// returns the value unchanged.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Fits the preferred size into the work area, converted to design units with the system
        /// scale factor.
        /// </summary>
        private static Size FitToScreen()
        {
            float factor = WindowFit.SystemFactor();
            Size working = WindowFit.DesignerWorkArea(WindowFit.WorkArea(null), factor);
            return WindowFit.Fit(new Size(PreferredWidth, PreferredHeight), working, SurfaceInset * 10);
        }

        private static int TextWidth(string text, Font font)
        {
            return TextRenderer.MeasureText(
                text,
                font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
        }

        // ---------- предпросмотр: демо-состояния без сети ----------

        private void ApplyDemoState(string state)
        {
            // Preview states build on the base conversation, which empty or unknown states render,
            // by calling this method with an empty string first. "closed" adds a blocked gate.
            // "signedout" drops the token and fakes a sign-out failure. "loading", "empty" and
            // "nosession" skip the base messages. "offline" adds a failed message.
            if (string.Equals(state, "closed", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDemoState(string.Empty);
                var gate = new SupportGate
                {
                    Enabled = false,
                    Title = "Поддержка сейчас не отвечает",
                    Message = "Профилактика до 12:00 МСК. Напишите позже — все сообщения прочитаем.",
                    UntilUtc = DateTime.UtcNow.AddHours(3),
                    Rev = 3
                };
                ApplySupportGate(gate);
                return;
            }

            if (string.Equals(state, "signedout", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDemoState(string.Empty);
                _clientToken = null;
                // Going through OnSendFailed with SignedOutText switches to the sign-in panel
                // exactly as a real sign-out does.
                OnSendFailed("Не могу войти, пароль не помню", new List<string>(), null, false, SignedOutText);
                return;
            }
            if (string.Equals(state, "signedout-paid", StringComparison.OrdinalIgnoreCase))
            {
                // The support-door variant is the signed-out state with the door mode turned on.
                ApplyDemoState("signedout");
                SetSupportDoor(true);
                return;
            }

            if (string.Equals(state, "loading", StringComparison.OrdinalIgnoreCase))
            {
                _loadedOnce = false;
                // _messages is empty here because CreateForPreview applies the state to a new
                // form, so this shows the loading view with nothing behind it.
                _feed.SetItems(_messages, null, 0, true, StateOf);
                return;
            }

            if (string.Equals(state, "actions", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDemoState(string.Empty);
                DateTime first = DateTime.UtcNow.AddMinutes(-3);
                Add(new ChatMessage
                {
                    Id = 9,
                    Author = "support",
                    Text = "Переключите программу на весь трафик — кнопкой ниже. Если не выйдет, отправьте логи, посмотрим вместе.",
                    TsUtc = DateTime.SpecifyKind(first, DateTimeKind.Utc),
                    Actions = new List<ChatAction>
                    {
                        new ChatAction { Id = "ca_demo_full", Kind = ChatActionKind.ModeFull, Label = "Весь трафик" },
                        new ChatAction { Id = "ca_demo_browser", Kind = ChatActionKind.ModeBrowser, Label = "Только браузер" },
                        new ChatAction { Id = "ca_demo_logs", Kind = ChatActionKind.SendLogs, Label = "Отправить логи", Done = ChatActionResult.Done }
                    }
                });
                Add(new ChatMessage
                {
                    Id = 10,
                    Author = "support",
                    Text = "И ещё раз, пожалуйста.",
                    TsUtc = DateTime.SpecifyKind(first.AddMinutes(1), DateTimeKind.Utc),
                    Actions = new List<ChatAction>
                    {
                        new ChatAction { Id = "ca_demo_full2", Kind = ChatActionKind.ModeFull, Label = "Весь трафик", Done = ChatActionResult.Unavailable }
                    }
                });
                AddLocalNote(TunnelSessionBlock.HonestText("0x0000048c,0"));
                Add(new ChatMessage
                {
                    Id = 11,
                    Author = "user",
                    Text = ChatActions.UnavailableText(ChatActionKind.ModeFull, TunnelSessionBlock.ShortText("0x0000048c,0")),
                    TsUtc = DateTime.SpecifyKind(first.AddMinutes(2), DateTimeKind.Utc)
                });
                _input.Text = string.Empty;
                UpdateNotice();
                UpdateSendButton();
                RefreshFeed(true);
                return;
            }

            // StartsWith covers "files" and variants such as "files-saved", which adds the saved
            // notice.
            if (state.StartsWith("files", StringComparison.OrdinalIgnoreCase))
            {
                ApplyDemoState(string.Empty);
                DateTime start = DateTime.UtcNow.AddMinutes(-6);
                Add(new ChatMessage
                {
                    Id = 12,
                    Author = "user",
                    Text = "Прикладываю чек и выгрузку журнала.",
                    TsUtc = DateTime.SpecifyKind(start, DateTimeKind.Utc),
                    Files = new List<ChatFile>
                    {
                        new ChatFile
                        {
                            // One file marked Available = false shows the unavailable state.
                            // OnFileClicked ignores clicks on it.
                            Id = "att_demo_docx",
                            Name = "Чек 14.10.docx",
                            Mime = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
                            Bytes = 186712
                        },
                        new ChatFile { Id = "att_demo_log", Name = "sylevik.log", Mime = "text/plain; charset=utf-8", Bytes = 4299162 }
                    }
                });
                Add(new ChatMessage
                {
                    Id = 13,
                    Author = "support",
                    Text = "Инструкция во вложении — там по шагам, как включить «Весь трафик».",
                    TsUtc = DateTime.SpecifyKind(start.AddMinutes(2), DateTimeKind.Utc),
                    Files = new List<ChatFile>
                    {
                        new ChatFile
                        {
                            Id = "att_demo_pdf",
                            Name = "Инструкция для Windows 7 — подключение по шагам и частые вопросы.pdf",
                            Mime = "application/pdf",
                            Bytes = 240113
                        },
                        new ChatFile { Id = "att_demo_old", Name = "Тарифы.xlsx", Mime = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", Bytes = 9120, Available = false }
                    }
                });
                Add(new ChatMessage
                {
                    Id = 14,
                    Author = "support",
                    Text = string.Empty,
                    TsUtc = DateTime.SpecifyKind(start.AddMinutes(3), DateTimeKind.Utc),
                    Files = new List<ChatFile> { new ChatFile { Id = "att_demo_mp4", Name = "Запись экрана.mp4", Mime = "video/mp4", Bytes = 15938355 } }
                });
                if (state.EndsWith("saved", StringComparison.OrdinalIgnoreCase))
                {
                    SetFileNotice("Сохранено: «Инструкция для Windows 7 — подключение по шагам и частые вопросы.pdf»",
                        NoticeTone.Accent, @"C:\demo\Инструкция.pdf");
                }
                _input.Text = string.Empty;
                RefreshFeed(true);
                return;
            }

            if (string.Equals(state, "empty", StringComparison.OrdinalIgnoreCase))
            {
                _loadedOnce = true;
                RefreshFeed(true);
                return;
            }

            if (string.Equals(state, "nosession", StringComparison.OrdinalIgnoreCase))
            {
                _clientToken = null;
                _loadedOnce = true;
                UpdateNotice();
                RefreshFeed(true);
                return;
            }

            // The base conversation uses ids 1 to 8, between yesterday and 24 minutes ago. Message
            // 7 names an image with no preview bitmap, so ProvideImage returns null for it.
            _loadedOnce = true;
            DateTime yesterday = DateTime.UtcNow.Date.AddDays(-1);
            DateTime opened = yesterday.AddHours(16);
            DemoMessage(1, "user", "Здравствуйте! На Windows 7 не подключается — пишет «Ошибка подключения».", opened);
            DemoMessage(2, "support", "Здравствуйте! Давайте посмотрим. Откройте, пожалуйста, журнал (кнопка «Журнал» в главном окне) и пришлите последние строки — там видно, на каком шаге обрывается соединение.", opened.AddMinutes(6));
            DemoMessage(3, "support", "Заодно проверьте, что антивирус не блокирует sylevik-core7.exe.", opened.AddMinutes(7));
            DateTime lastNight = DateTime.UtcNow.AddMinutes(-24);
            DemoMessage(4, "user", "Отправил файл на почту.", lastNight);
            DemoMessage(5, "user", "Антивирус действительно ругался, добавил в исключения.", lastNight.AddMinutes(1));
            _demoImages["att_demo_ready"] = CreateDemoPhoto();
            Add(new ChatMessage
            {
                Id = 6,
                Author = "user",
                Text = "Вот как выглядит ошибка:",
                TsUtc = DateTime.SpecifyKind(lastNight.AddMinutes(3), DateTimeKind.Utc),
                Attachments = new List<ChatAttachment>
                {
                    new ChatAttachment { Id = "att_demo_ready", Bytes = 204800, Mime = "image/png", Width = 640, Height = 360 }
                }
            });
            Add(new ChatMessage
            {
                Id = 7,
                Author = "support",
                Text = string.Empty,
                TsUtc = DateTime.SpecifyKind(lastNight.AddMinutes(8), DateTimeKind.Utc),
                Attachments = new List<ChatAttachment>
                {
                    new ChatAttachment { Id = "att_demo_loading", Bytes = 102400, Mime = "image/jpeg" }
                }
            });
            DemoMessage(8, "support", "Отлично, вижу подключение с вашего устройства — всё поднялось. Если снова оборвётся, напишите сюда, тред сохраняется.", lastNight.AddMinutes(9));

            // The offline variant keeps two demo paths as the failed message. They are not in
            // _isImageByPath, so Failed counts the .png by extension, giving 1 photo and 1 other
            // file.
            if (string.Equals(state, "offline", StringComparison.OrdinalIgnoreCase))
            {
                _offline = true;
                _failed = Failed("Спасибо! Ещё вопрос: можно перенести подписку на второй ноутбук?",
                    new List<string> { @"C:\demo\скриншот.png", @"C:\demo\Чек 14.10.pdf" }, null);
            }
            else
            {
                _input.Text = "Спасибо, всё работает";
            }
            UpdateNotice();
            UpdateSendButton();
            RefreshFeed(true);
        }

        /// <summary>
        /// Marks the timestamp as UTC so the feed's local-time display converts it correctly.
        /// </summary>
        private void DemoMessage(long id, string author, string text, DateTime tsUtc)
        {
            Add(new ChatMessage
            {
                Id = id,
                Author = author,
                Text = text,
                TsUtc = DateTime.SpecifyKind(tsUtc, DateTimeKind.Utc)
            });
        }

        /// <summary>
        /// Draws a 640×360 sample screenshot. The caller owns the bitmap, and ApplyDemoState stores
        /// it in _demoImages, which Dispose cleans up.
        /// </summary>
        internal static Image CreateDemoPhoto()
        {
            var bitmap = new Bitmap(640, 360);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.FromArgb(235, 237, 244));
                var page = new Rectangle(70, 40, 500, 280);
                using (var brush = new SolidBrush(Color.White))
                {
                    g.FillRectangle(brush, page);
                }
                using (var pen = new Pen(Color.FromArgb(212, 217, 230)))
                {
                    g.DrawRectangle(pen, page);
                }
                using (var header = new SolidBrush(Color.FromArgb(241, 243, 249)))
                {
                    g.FillRectangle(header, page.X, page.Y, page.Width, 36);
                }
                using (var bad = new SolidBrush(Color.FromArgb(229, 62, 81)))
                {
                    g.FillEllipse(bad, page.X + 226, page.Y + 70, 48, 48);
                }
                using (var mark = new Pen(Color.White, 5))
                {
                    mark.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    mark.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(mark, page.X + 240, page.Y + 84, page.X + 260, page.Y + 104);
                    g.DrawLine(mark, page.X + 260, page.Y + 84, page.X + 240, page.Y + 104);
                }
                using (var line = new SolidBrush(Color.FromArgb(222, 226, 238)))
                {
                    g.FillRectangle(line, page.X + 150, page.Y + 140, 200, 12);
                    g.FillRectangle(line, page.X + 120, page.Y + 162, 260, 12);
                    g.FillRectangle(line, page.X + 190, page.Y + 205, 120, 30);
                }
            }
            return bitmap;
        }

        /// <summary>
        /// PhotoCount is computed once in Failed. RefreshFeed derives the other-file count as
        /// Files.Count minus PhotoCount.
        /// </summary>
        private sealed class FailedMessage
        {
            public string Text;
            public List<string> Files;
            public ChatActionReport Report;
            public int PhotoCount;
        }

        /// <summary>
        /// The message is the user-facing notice text. Kind, Bytes and Result are passed unchanged
        /// to ChatAttachLog.NoteAttach in SendWorker.
        /// </summary>
        private sealed class LocalFileRefusal : Exception
        {
            public LocalFileRefusal(string message, string kind, long bytes, string result) : base(message)
            {
                Kind = kind;
                Bytes = bytes;
                Result = result;
            }

            public string Kind { get; private set; }
            public long Bytes { get; private set; }
            public string Result { get; private set; }
        }
    }
}
