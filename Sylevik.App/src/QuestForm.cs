/*
 * Shows one campaign snapshot as a vertical column in a borderless window: a heading, fact pills,
 * a four-step progress scale, a state line, the friends referral list, a status tile, a conditions
 * tile with link and copy buttons, a report form, a report summary, one action button and two text
 * lines. Every change of snapshot, load error or referral state goes through RebuildAll. It
 * disposes the previous dynamic controls, builds body parts and fields for the current state, sets
 * the action button, and then calls LayoutContent to place the visible blocks and size the window.
 * Start and submit run the QuestApi call on a pool thread and return through OnUi to
 * ApplyFromServer or SetBusy. Sign-in, support, reload and referral work leave the window only as
 * events. Typed input survives rebuilds in a draft keyed by field key, and campaign colours are
 * applied only when QuestContrast reports them readable; otherwise brand colours stay and a
 * low-contrast line is logged.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;
using Timer = System.Windows.Forms.Timer;

namespace Sylevik.App;

/// <summary>
/// Окно акции: блоки условий и награды, форма заявки, состояние участия,
/// серверные тексты и ссылки на внешние публикации. Без сессии окно
/// предлагает войти. Для акции «Дни за друзей» вместо условий показывается
/// список со ссылкой или кодом приглашения.
/// Снимок окну отдаёт приложение; начало участия и отправку отчёта окно
/// отправляет через <see cref="QuestApi"/>. Предпросмотр
/// (<see cref="CreateForPreview"/>) в сеть не ходит.
/// </summary>
public sealed class QuestForm : Form
{
    // ---- Размещение экрана. --------------------------------------------------

    /// <summary>Ширина окна: на неё рассчитаны и колонка, и поле ввода.</summary>
    private const int WindowWidth = 600;
    /// <summary>Высота окна до прокрутки, unscaled.</summary>
    private const int MaxWindowHeight = 672;
    /// <summary>Высота многострочного поля, unscaled: около шести строк.</summary>
    private const int MultilineHeight = 92;
    /// <summary>Добавка к высоте кнопки действия, если у кампании крупная кнопка.</summary>
    private const int LargeCtaExtra = 8;
    /// <summary>Горизонтальный отступ поля ввода в плитке.</summary>
    private const int FieldPadX = 14;
    /// <summary>Вертикальный отступ поля ввода в плитке.</summary>
    private const int FieldPadY = 12;

    // ---- Тексты окна. --------------------------------------------------------

    internal const string SectionTitle = "Акция";
    /// <summary>
    /// LoadingText is used in two places: as the heading lead while the snapshot is still null, and
    /// in the result line right after the Retry action raises ReloadRequested.
    /// </summary>
    internal const string LoadingText = "Загружаем акцию…";
    internal const string NoQuestText = "Сейчас акций нет. Загляните сюда позже.";
    /// <summary>
    /// SignInText serves as the heading lead when there is neither a session nor a campaign. It
    /// also appears as the note under the action button when a campaign is available but the token
    /// delegate yields nothing.
    /// </summary>
    internal const string SignInText = "Войдите в аккаунт, чтобы участвовать: заявка принадлежит аккаунту, а не компьютеру.";
    internal const string LoadFailedText = "Не удалось загрузить акцию.";
    internal const string RetryButton = "Повторить";
    internal const string SignInButton = "Войти";
    /// <summary>
    /// Default text only: a campaign CTA style that carries its own text replaces it in ApplyCta,
    /// and in Fallback mode SetActionButton does the same.
    /// </summary>
    internal const string StartButton = "Начать";
    /// <summary>Кнопка заявки.</summary>
    internal const string SubmitButton = "Я завершил — отправить отчёт";
    internal const string SupportButton = "Написать в поддержку";

    /// <summary>Заголовок блока результата, внутренний wire-state <c>submitted</c>.</summary>
    internal const string SubmittedTitle = "Заявка в очереди на проверку";
    /// <summary>Заголовок блока результата, внутренний wire-state <c>approved</c>.</summary>
    internal const string ApprovedTitle = "Принято";
    /// <summary>Заголовок блока результата, внутренний wire-state <c>rejected</c>.</summary>
    internal const string RejectedTitle = "Отклонено";
    /// <summary>Причина закрытия приёма: приостановлена вручную, внутренний wire-state <c>paused</c>.</summary>
    internal const string PausedNote = "Акция сейчас приостановлена.";
    /// <summary>Причина закрытия приёма: акция завершена, внутренний wire-state <c>ended</c>.</summary>
    internal const string EndedNote = "Акция завершена.";
    /// <summary>Причина закрытия приёма: лимит участников закончился, внутренний wire-state <c>quest_full</c>.</summary>
    internal const string SlotsGoneNote = "Мест больше нет.";
    /// <summary>Совсем непонятное состояние участия: текст без кнопок ввода.</summary>
    internal const string UnknownStateText = "Не удалось разобрать состояние заявки. Обновите программу или напишите в поддержку.";
    /// <summary>У приёма пустая форма отчёта: отчёт принять нечем.</summary>
    internal const string FormEmptyText = "Отчёт пока принять нечем — форма не настроена. Напишите в поддержку.";
    /// <summary>Заголовок блока отчёта об уже отправленной заявке.</summary>
    internal const string ReportTitle = "Что вы отправили";

    /// <summary>Текст в строке результата, пока идёт отправка.</summary>
    internal const string SendingText = "Отправляем…";
    /// <summary>После отказа начать заново самому нельзя.</summary>
    internal const string RestartImpossibleText = "Начать заново самостоятельно нельзя — напишите в поддержку.";
    /// <summary>Кнопка копирования ссылки из текста условий.</summary>
    internal const string CopyLinkButton = "Копировать ссылку";
    /// <summary>Та же кнопка сразу после копирования.</summary>
    internal const string CopyLinkDone = "Скопировано";
    /// <summary>Результат успешного копирования: браузер из окна не запускают.</summary>
    internal const string CopyLinkOkResult = "Ссылка скопирована.";
    /// <summary>Буфер обмена был занят другой программой: тогда копии нет, и мы не обманываем.</summary>
    internal const string CopyLinkFailed = "Не удалось скопировать — выделите ссылку в тексте и нажмите Ctrl+C";

    /// <summary>Сколько копий-кнопок показываем максимум.</summary>
    private const int MaxCopyLinks = 3;

    /// <summary>Идентификатор акции «Дни за друзей».</summary>
    internal const string FriendsQuestId = "q_friends";
    /// <summary>
    /// Shown in the state line, not inside the list, while the friends list is in Loading mode;
    /// LayoutContent gives the list itself no space then.
    /// </summary>
    internal const string FriendsLoadingText = "Загружаем…";

    // ---- Снимок и его вывод. -------------------------------------------------

    private readonly QuestApi _api;
    /// <summary>
    /// The delegate is called afresh on every check, so the session can change while the window is
    /// open. HasSession and SafeToken both treat a null delegate or one that throws as no session.
    /// </summary>
    private readonly Func<string> _token;
    /// <summary>
    /// Set only through CreateForPreview. It turns start, submit and link opening into no-ops,
    /// leaves the click counter in settings untouched, and makes CopyToClipboard report success
    /// without writing to the clipboard.
    /// </summary>
    private readonly bool _preview;
    /// <summary>
    /// A null snapshot means nothing has been delivered yet, or the preview asked for an error or
    /// sign-in state. A snapshot whose Campaign is null means the account has no campaign.
    /// </summary>
    private QuestSnapshot _snapshot;
    /// <summary>
    /// When non-null, RebuildAll takes the retry branch and FriendsModeFor returns null. Apply and
    /// ApplyFromServer clear it.
    /// </summary>
    private string _loadError;
    /// <summary>
    /// True while a start or submit request is in flight. OnActionClick ignores clicks then and
    /// SetActionButton disables the button. It is cleared by SetBusy(false) on failure or by
    /// ApplyFromServer on success.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Every column block is a child of the scroll host's Content, so scrolling moves them
    /// together; only the title bar sits directly on the form.
    /// </summary>
    private ScrollHost _scroll;
    private TitleBar _bar;

    // Блоки колонки. Показанные помечаются в Tag (см. Place).
    private G2Heading _heading;
    private G2Pills _pills;
    private G2Progress _progress;
    /// <summary>
    /// The progress and status flags are reset at the start of each RebuildAll and set only when
    /// BuildCampaign decides to show the scale or the status tile. LayoutContent reads these flags
    /// rather than inspecting the controls.
    /// </summary>
    private bool _progressShown;
    private G2Text _stateLine;
    private G2StatusTile _statusTile;
    private bool _statusShown;
    private G2Tile _card;
    private G2Tile _formTile;
    private G2Tile _reportTile;
    private FlatButton _actionButton;
    private G2Text _note;
    private G2Text _resultLine;
    private QuestAction _action;
    /// <summary>Кампания задала крупную кнопку — высота больше.</summary>
    private bool _ctaLarge;

    // Список «Дни за друзей»: создаётся при первой надобности и живёт в колонке прокрутки.
    private FriendsView _friends;
    // Как показывать список: null — акция не «Дни за друзей».
    private FriendsMode? _friendsMode;
    // Реферальное состояние и отказ обновления. Отказ не затирает прежнее.
    private ReferralState _referral;
    /// <summary>
    /// Kept alongside _referral so a failed refresh can still render the previous state.
    /// FriendsModelNow reports RefreshFailed only when no new load is running.
    /// </summary>
    private bool _referralLoading;
    private bool _referralFailed;
    // Ссылка и вступление из текста акции в резервном режиме: в параграфах их второй раз не ставим.
    private string _fallbackUrl;
    private string _fallbackLead;
    // Подтверждение копирования: таймер через 2 секунды возвращает подпись.
    private bool _linkCopied;
    private bool _codeCopied;
    /// <summary>
    /// Holds the text the list shows after a failed clipboard write; the next successful copy of
    /// either kind clears it.
    /// </summary>
    private string _copyError;
    private Timer _linkCopiedTimer;
    private Timer _codeCopiedTimer;
    // Поле привязки кода приглашения.
    private bool _bindBusy;
    /// <summary>
    /// Error text under the invite-code field. It is cleared by a new valid attempt, by the first
    /// edit of the field while no claim is in flight, and by a successful claim.
    /// </summary>
    private string _bindError;
    private bool _bindDone;
    /// <summary>
    /// Holds the refusal text after the server refused the claim for good. BindStateFor uses it to
    /// choose between the closed message and the open form.
    /// </summary>
    private string _bindClosed;
    /// <summary>
    /// Set by CreateForPreview from a trailing "-end"; OnLoad then scrolls the column to the bottom
    /// once.
    /// </summary>
    private bool _previewScrollEnd;

    /// <summary>Собранные тела, в порядке сборки.</summary>
    private readonly List<BodyPart> _bodyParts = new();
    /// <summary>Вьюхи тела в плитке <c>_card</c>.</summary>
    private readonly List<Control> _bodyViews = new();
    /// <summary>Кнопки ссылок в плитке <c>_card</c>.</summary>
    private readonly List<FlatButton> _linkButtons = new();
    /// <summary>
    /// Parallel to _linkButtons: entry i is the host caption under button i, and LayoutLinkRow
    /// indexes both lists together.
    /// </summary>
    private readonly List<G2Text> _linkHosts = new();
    /// <summary>Кнопки копирования ссылок условий: та же плитка.</summary>
    private readonly List<FlatButton> _copyButtons = new();
    /// <summary>
    /// Parallel to _copyButtons in the same way; each entry shows the copied address without its
    /// scheme.
    /// </summary>
    private readonly List<G2Text> _copyHosts = new();
    /// <summary>Строки блока «Что вы отправили».</summary>
    private readonly List<G2Text> _reportParts = new();

    // ---- Поля ввода. ---------------------------------------------------------

    private readonly List<Font> _ownedFonts = new();
    /// <summary>
    /// Fonts created by FontFor belong to the current build through _ownedFonts. ClearDynamic moves
    /// them here, and ReleaseRetiredFonts disposes them once the next body has been built.
    /// </summary>
    private readonly List<Font> _retiredFonts = new();

    // Подписи, рамки, поля и строки ошибок — параллельные списки одной длины.
    private readonly List<Label> _fieldLabels = new();
    /// <summary>Рамка вокруг поля: фокус и ошибка окрашивают её.</summary>
    private readonly List<Card> _fieldFrames = new();
    /// <summary>
    /// Same length and order as _fields, _fieldLabels, _fieldFrames and _fieldErrors; CollectValues
    /// and ShowFieldErrors pair them by index.
    /// </summary>
    private readonly List<TextBox> _fieldBoxes = new();
    /// <summary>Строка подсказки или ошибки под полем.</summary>
    private readonly List<Label> _fieldErrors = new();
    /// <summary>Описания полей снимка.</summary>
    private readonly List<QuestField> _fields = new();
    /// <summary>
    /// Значения этой сессии окна, по ключу: при перерисовке не теряются.
    /// </summary>
    private readonly Dictionary<string, string> _draft = new(StringComparer.Ordinal);

    /// <summary>
    /// Reload, support, sign-in and referral work happen outside the window, which only raises
    /// these events. SnapshotChanged fires after a server response has been applied, and
    /// MetricClick carries every click counted by NoteClick.
    /// </summary>
    public event EventHandler ReloadRequested;
    public event Action<QuestSnapshot> SnapshotChanged;
    public event EventHandler SupportRequested;
    public event EventHandler SignInRequested;
    public event Action<string, Dictionary<string, string>> MetricClick;
    public event EventHandler ReferralRefreshRequested;
    public event Action<string> ReferralClaimRequested;
    public event EventHandler ReferralShared;

    /// <summary>
    /// Открывает окно над уже полученным снимком. Повтор загрузки —
    /// через <see cref="ReloadRequested"/>.
    /// </summary>
    public QuestForm(QuestApi api, Func<string> token, QuestSnapshot snapshot)
        : this(api, token, snapshot, preview:false)
    {
    }

    /// <summary>
    /// The public constructor always passes preview false; only CreateForPreview reaches this
    /// overload with true. Build creates the fixed column blocks and Dpi.ApplyDesignScale scales
    /// them from the 96 DPI design. Content is filled in by the first RebuildAll, called from
    /// CreateForPreview or from OnLoad.
    /// </summary>
    private QuestForm(QuestApi api, Func<string> token, QuestSnapshot snapshot, bool preview)
    {
        _api = api;
        _token = token;
        _snapshot = snapshot;
        _preview = preview;
        Build();
        Dpi.ApplyDesignScale(this);
    }

    /// <summary>Снимок, по которому окно построено сейчас.</summary>
    public QuestSnapshot Snapshot => _snapshot;

    /// <summary>Текст активной кнопки окна; без действия — null.</summary>
    internal string ActionLabel
        => _action == QuestAction.None ? null : _actionButton.Text;

    /// <summary>Заголовок колонки.</summary>
    internal G2Heading Heading => _heading;

    /// <summary>Факты плашками.</summary>
    internal G2Pills Pills => _pills;

    internal G2Progress Progress => _progress;
    internal bool ProgressShown => _progressShown;

    /// <summary>Плитка статуса участия.</summary>
    internal G2StatusTile StatusTile => _statusTile;

    internal bool StatusShown => _statusShown;

    /// <summary>
    /// Блоки колонки, видимые сейчас, сверху вниз: заголовок и те блоки,
    /// что показал <c>LayoutContent</c>.
    /// </summary>
    internal IList<Control> ColumnParts
    {
        // Lists only the blocks that LayoutContent marked through Place with Tag true; a block
        // never placed keeps a null Tag and is skipped. _friends is null until the list is first
        // needed.
        get
        {
            var blocks = new List<Control> { _heading };
            foreach (var block in new Control[]
                     {
                         _pills, _progress, _friends, _stateLine, _statusTile, _card,
                         _formTile, _reportTile, _actionButton, _note, _resultLine,
                     })
            {
                if (block is not null && block.Tag is true)
                    blocks.Add(block);
            }

            return blocks;
        }
    }

    /// <summary>
    /// Окно под набросок состояния.
    ///
    /// Состояние берут из <see cref="PreviewBody"/> — то же тело, что отдал бы
    /// сервер, и его разбирает <see cref="QuestApi.Parse"/>.
    /// <paramref name="demo"/> выбирает участие и ошибку сети; <c>-end</c> — прокрутить
    /// к концу; <c>anon</c> и <c>signin</c> — нет сессии; <c>friends</c> — акция
    /// «Дни за друзей», <c>friends-*</c> — её состояния списка. Сеть не тронута.
    /// </summary>
    internal static QuestForm CreateForPreview(string demo)
    {
        // The demo name is trimmed and lower-cased, and a null name becomes empty, which
        // PreviewBody maps to the available state. A trailing "-end" (four characters) is removed
        // before matching, so "approved-end" shows the approved state scrolled to the bottom.
        var state = (demo ?? string.Empty).Trim().ToLowerInvariant();
        var ended = state.EndsWith("-end", StringComparison.Ordinal);
        if (ended)
            state = state.Substring(0, state.Length - 4);
        // "anon" keeps the parsed available snapshot but supplies a token delegate that returns
        // null, so BuildCampaign shows the sign-in note and the SignIn action. "signin" also drops
        // the snapshot, so RebuildAll takes its own sign-in branch with the plain section title.
        var anon = string.Equals(state, "anon", StringComparison.Ordinal) ||
                   string.Equals(state, "signin", StringComparison.Ordinal);

        // "error" and "signin" start with a null snapshot. Every other name goes through
        // QuestApi.Parse on the body from PreviewBody, the same path a server response takes. The
        // api is null, which BeginStart and BeginSubmit also check.
        var form = new QuestForm(
            api: null,
            token: anon ? new Func<string>(() => null) : () => "preview",
            snapshot: string.Equals(state, "error", StringComparison.Ordinal) ||
                      string.Equals(state, "signin", StringComparison.Ordinal)
                ? null
                : QuestApi.Parse(PreviewBody(state)),
            preview: true);

        // A token is present here, so with a load error set RebuildAll shows the error text as the
        // lead together with the Retry action.
        if (string.Equals(state, "error", StringComparison.Ordinal))
            form._loadError = LoadFailedText;

        // Friends states are applied before RebuildAll because FriendsModeFor reads _referral and
        // the loading flag during the rebuild.
        if (state.StartsWith("friends", StringComparison.Ordinal))
            form.ApplyFriendsPreview(state);
        form._previewScrollEnd = ended;

        // Builds the content once so the form is complete before it is shown; OnLoad rebuilds
        // again once the handle exists.
        form.RebuildAll();
        return form;
    }

    /// <summary>
    /// Состояния списка «Дни за друзей» для наброска: реферальное состояние и
    /// флаги, которые иначе выставляют сетевые обработчики.
    /// </summary>
    private void ApplyFriendsPreview(string state)
    {
        // One sample referral state is built and then trimmed for each case. A plain "friends"
        // name, or any unlisted friends name, falls through the switch and shows the full native
        // list with the bind form open.
        var referral = new ReferralState
        {
            Code = PreviewCode,
            Url = "https://sylevik.example/r/K7MPQ2",
            Invited = 3,
            Qualified = 2,
            DaysEarned = 14,
            InviterDays = 7,
            CanBind = true,
        };

        switch (state)
        {
            // A null referral with failed true yields Fallback mode, where the link comes from the
            // campaign text; a null referral with loading true yields Loading mode.
            case "friends-fallback":
                ApplyReferralState(null, loading: false, failed: true);
                return;
            case "friends-loading":
                ApplyReferralState(null, loading: true, failed: false);
                return;
            // Each case below changes only what its state needs and then reaches the shared
            // ApplyReferralState after the switch. CanBind false hides the bind form unless a
            // closed text is also set.
            case "friends-bound":
                referral.CanBind = false;
                break;
            case "friends-zero":
                referral.Invited = 0;
                referral.Qualified = 0;
                referral.DaysEarned = 0;
                break;
            case "friends-code-only":
                referral.Url = null;
                break;
            // A refresh failure with a referral present keeps Native mode, so the list shows the
            // stored figures together with the failure notice.
            case "friends-refresh-failed":
                referral.CanBind = false;
                ApplyReferralState(referral, loading: false, failed: true);
                return;
            case "friends-copied":
                referral.CanBind = false;
                _linkCopied = true;
                break;
            // These cases set the bind fields that OnFriendsBind and ApplyClaimResult normally
            // set. In the error case CanBind stays true, so BindStateFor returns Form and the
            // error shows under the open field. The closed case returns Closed because CanBind is
            // false.
            case "friends-bind-error":
                _bindError = "Такого кода нет — проверьте его";
                break;
            case "friends-bind-done":
                _bindDone = true;
                referral.CanBind = false;
                break;
            case "friends-bind-closed":
                _bindClosed = "Код приглашения можно ввести только новому аккаунту";
                referral.CanBind = false;
                break;
        }

        ApplyReferralState(referral, loading: false, failed: false);
    }

    /// <summary>Код приглашения для наброска.</summary>
    internal const string PreviewCode = "K7MPQ2";

    /// <summary>
    /// Тело ответа сервера для <see cref="CreateForPreview"/>; его разбирает тот же
    /// <see cref="QuestApi.Parse"/>.
    /// </summary>
    private static string PreviewBody(string state)
    {
        // The bodies are JSON in the server's shape. The doubled backslash in "\\n" leaves a JSON
        // escape in the text, so after Parse the intro holds real line breaks that AddParagraphs
        // splits on blank lines.
        if (string.Equals(state, "none", StringComparison.Ordinal))
            return """{"quest":null}""";

        if (state.StartsWith("friends", StringComparison.Ordinal))
        {
            const string friendsIntro =
                "Приглашайте друзей в Sylevik: за каждого друга, который установит " +
                "программу и подключится, вы получите дни подписки.\\n\\n" +
                "Ваша ссылка: https://sylevik.example/r/K7MPQ2";
            // The friends body has no form, links or style. Its start button style reaches the
            // action button only in Fallback mode, and then only as text on an outline button.
            return
                "{\"quest\":{\"id\":\"q_friends\",\"rev\":2,\"status\":\"active\"," +
                "\"tab\":true,\"tabTitle\":\"Дни за друзей\",\"title\":\"Дни за друзей\"," +
                "\"reward\":\"Дни за друзей\"," +
                "\"cta\":{\"start\":{\"text\":\"Показать мою ссылку\",\"bg\":\"#E11D48\",\"fg\":\"#FFFFFF\"}}," +
                "\"intro\":\"" + friendsIntro + "\"}," +
                "\"participation\":{\"state\":\"available\",\"attempt\":1}}";
        }

        // Only the participation fragment differs between states; any name other than the four
        // listed falls back to the available state.
        var participation = state switch
        {
            "started" =>
                "\"participation\":{\"state\":\"started\",\"attempt\":1,\"startedAt\":\"2026-09-10T08:00:00Z\"}",
            "submitted" =>
                "\"participation\":{\"state\":\"submitted\",\"attempt\":1,\"submittedAt\":\"2026-09-10T09:30:00Z\"," +
                "\"report\":{\"url\":\"https://dzen.ru/a/примерная-статья\",\"comment\":\"Статья вышла вчера, лайки от друзей.\"}}",
            "approved" =>
                "\"participation\":{\"state\":\"approved\",\"attempt\":1,\"reviewedAt\":\"2026-09-11T10:00:00Z\"," +
                "\"message\":\"Спасибо, статья отличная.\"," +
                "\"reward\":{\"days\":365,\"until\":\"2027-09-11T10:00:00Z\"}}",
            "rejected" =>
                "\"participation\":{\"state\":\"rejected\",\"attempt\":1,\"reviewedAt\":\"2026-09-11T10:00:00Z\"," +
                "\"message\":\"По ссылке страница недоступна — пришлите открытую публикацию через поддержку.\"}",
            _ =>
                "\"participation\":{\"state\":\"available\",\"attempt\":1}",
        };

        // The end time is placed three days after the current moment. DeadlinePills therefore
        // usually shows two full days left, because TotalDays is a little under three when it is
        // read and the cast truncates it. In the interpolated lines that follow, the doubled
        // braces produce single JSON braces.
        return
            "{\"quest\":{\"id\":\"q_year_free\",\"rev\":3,\"status\":\"active\",\"tab\":true," +
            "\"tabTitle\":\"VPN на год за 0 ₽\",\"endsAt\":\"" +
            DateTime.UtcNow.AddDays(3).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) + "\"," +
            "\"tabBadge\":\"new\",\"slotsLeft\":37," +
            // Оформление частей: крупный заголовок, акцент условий, плашка награды.
            $"\"style\":{{\"title\":{{\"color\":\"#1D4ED8\",\"size\":\"xl\",\"weight\":\"bold\"}}," +
            $"\"intro\":{{\"accent\":\"#B91C1C\"}}," +
            $"\"task\":{{\"accent\":\"#B91C1C\"}}," +
            $"\"reward\":{{\"color\":\"#7A4A00\",\"bg\":\"#FFF3D6\",\"weight\":\"bold\"}}}}," +
            // Кнопка начала крупная, алая и пульсирует; у отправки свой цвет.
            "\"cta\":{\"start\":{\"text\":\"Участвовать бесплатно\",\"bg\":\"#E11D48\",\"fg\":\"#FFFFFF\",\"size\":\"lg\"," +
            "\"anim\":\"pulse\",\"animRepeat\":8},\"submit\":{\"text\":\"Отправить статью на проверку\"," +
            "\"bg\":\"#0F766E\",\"fg\":\"#FFFFFF\"}}," +
            "\"title\":\"VPN на год за 0 ₽\"," +
            "\"reward\":\"Год подписки «Личная»\"," +
            "\"intro\":\"Напишите статью о Sylevik на любой площадке — Дзен, GitHub, форум, блог.\\n\\nСоберите под ней не меньше трёх лайков (можно от друзей) и пришлите ссылку. Мы проверим руками и начислим год подписки.\"," +
            "\"task\":\"1. Опубликуйте статью о Sylevik.\\n2. Наберите не меньше трёх лайков.\\n3. Пришлите ссылку в поле ниже.\"," +
            "\"introRich\":\"Напишите статью о Sylevik на любой площадке — Дзен, GitHub, форум, блог.\\n\\nСоберите под ней не меньше **трёх лайков** (можно от друзей) и пришлите ссылку. Мы проверим руками и начислим ==год подписки бесплатно==.\"," +
            "\"taskRich\":\"1. Опубликуйте статью о Sylevik.\\n2. Наберите не меньше **трёх лайков**.\\n3. Пришлите ссылку в поле ниже — ==это обязательное условие==.\"," +
            "\"reviewNote\":\"Проверяем до трёх рабочих дней.\"," +
            "\"links\":[" +
            "{\"label\":\"Пример статьи\",\"url\":\"https://sylevik.example/quest/example\"}," +
            "{\"label\":\"Хабр\",\"url\":\"https://habr.com/ru/articles/\"}," +
            "{\"label\":\"vc.ru\",\"url\":\"https://vc.ru/\"}]," +
            "\"form\":{\"fields\":[" +
            "{\"key\":\"url\",\"kind\":\"url\",\"label\":\"Ссылка на публикацию\",\"required\":true,\"placeholder\":\"https://dzen.ru/…\",\"maxLen\":500}," +
            "{\"key\":\"comment\",\"kind\":\"multiline\",\"label\":\"Комментарий (необязательно)\",\"required\":false,\"maxLen\":1000}]}}," +
            participation + "}";
    }

    private void Build()
    {
        // Creates the fixed blocks once. After that RebuildAll only changes their content and
        // LayoutContent their bounds and visibility, while per-state controls go into _card,
        // _formTile and _reportTile.
        Text = "Sylevik — Акция";
        // Каркас строят под опорный DPI 96, к монитору его масштабирует Dpi.ApplyDesignScale.
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);

        // The window has no system border: the TitleBar supplies closing, Padding(1) leaves room
        // for the outline drawn in OnPaint, and the window opens centred on its owner.
        DoubleBuffered = true;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Brand.Bg;
        Font = Brand.FontBody;
        Padding = new Padding(1);
        // Escape закрывает окно из любого поля ввода.
        KeyPreview = true;

        // Стартовый размер; после раскладки колонки его пересчитывает LayoutContent.
        ClientSize = new Size(S(WindowWidth), S(420));

        // Every column block is added to the scroll host's Content, so scrolling moves them
        // together.
        _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg, CenterContent = true };
        G2.WatchStaleCenter(_scroll);
        Controls.Add(_scroll);

        // Its text is replaced on each rebuild through HeaderFor; the bar's close request closes
        // the form, as Escape does.
        _bar = new TitleBar { Text = SectionTitle, ShowMinimize = false, TitleMode = SectionTitleMode.None };
        _bar.CloseRequested += (_, _) => Close();
        Controls.Add(_bar);

        var column = _scroll.Content.Controls;

        _heading = new G2Heading(this) { Name = "questHeading", Glyph = LineIcons.Glyph.Gift, Tone = GlyphTone.Brand };
        column.Add(_heading);

        _pills = new G2Pills(this) { Name = "questPills" };
        column.Add(_pills);

        _progress = new G2Progress(this) { Name = "questProgress" };
        // The scale's labels come from ProgressSteps. ProgressStep values index into them, and a
        // value equal to the length means all steps are done.
        _progress.SetLabels(ProgressSteps);
        column.Add(_progress);

        _stateLine = new G2Text(this) { Name = "questState", Font = Brand.FontBody };
        column.Add(_stateLine);

        _statusTile = new G2StatusTile(this) { Name = "questStatus" };
        column.Add(_statusTile);

        _card = new G2Tile { Name = "questCard" };
        column.Add(_card);

        _formTile = new G2Tile { Name = "questForm" };
        column.Add(_formTile);

        _reportTile = new G2Tile { Name = "questReport" };
        column.Add(_reportTile);

        // These bounds are a placeholder. LayoutContent sets the real size, 312 wide and 44 or 52
        // high before scaling, and the button stays hidden until an action is chosen.
        _actionButton = new FlatButton
        {
            Name = "questAction",
            Kind = FlatButtonKind.Primary,
            Text = RetryButton,
            Font = Brand.FontButton,
            Bounds = new Rectangle(0, 0, 312, 44),
            BackColor = Brand.Bg,
            Visible = false,
        };
        // All actions share one button and one handler; OnActionClick branches on _action as it
        // stood at the last rebuild.
        _actionButton.Click += (_, _) => OnActionClick();
        column.Add(_actionButton);

        _note = new G2Text(this) { Name = "questNote" };
        column.Add(_note);

        _resultLine = new G2Text(this) { Name = "questResult" };
        column.Add(_resultLine);
    }

    /// <summary>
    /// Список «Дни за друзей», один на окно: создаётся при первом показе и
    /// добавляется в колонку прокрутки; дальше только обновляется.
    /// </summary>
    private FriendsView EnsureFriends()
    {
        // Later calls return the same view, so its event handlers are wired exactly once per
        // window.
        if (_friends is not null)
            return _friends;

        // Width 568 matches the column width LayoutContent uses; Arrange sets the height later.
        _friends = new FriendsView(this) { Width = S(568) };
        _friends.CopyLinkClicked += (_, _) => OnFriendsCopyLink();
        _friends.CopyCodeClicked += (_, _) => OnFriendsCopyCode();
        // A refresh from the list is counted as a click before the event is raised; Retry raises
        // the same event without a metric.
        _friends.RefreshClicked += (_, _) =>
        {
            NoteClick("referral_refresh");
            Raise(ReferralRefreshRequested);
        };
        _friends.RetryClicked += (_, _) => Raise(ReferralRefreshRequested);
        _friends.BindRequested += OnFriendsBind;
        _friends.BindInputChanged += (_, _) =>
        {
            // Ошибка прошлой попытки гаснет с первой правкой поля.
            if (_bindError is not null && !_bindBusy)
            {
                // Only the list and the layout are redrawn, so the body, the form fields and the
                // draft are left as they are.
                _bindError = null;
                RefreshFriends();
            }
        };
        // The list joins the scroll column rather than _card, so LayoutContent positions it as its
        // own block between the state line and the status tile.
        _scroll.Content.Controls.Add(_friends);

        return _friends;
    }

    /// <summary>
    /// Показывает уже полученный снимок. <c>null</c> в кампании — у аккаунта нет акции.
    /// </summary>
    public void Apply(QuestSnapshot snapshot)
    {
        // A closed window ignores late snapshots. Clearing _loadError first lets the new snapshot
        // replace an earlier error screen.
        if (IsDisposed)
            return;
        _snapshot = snapshot;
        _loadError = null;
        RebuildAll();
    }

    /// <summary>Показывает текст ошибки загрузки и предлагает повторить.</summary>
    public void ShowLoadFailure(string text)
    {
        if (IsDisposed)
            return;
        // An empty or null text falls back to the standard failure message. The snapshot is kept,
        // and RebuildAll shows the error with Retry, unless there is neither a session nor a
        // campaign, in which case the sign-in branch comes first.
        _loadError = string.IsNullOrEmpty(text) ? LoadFailedText : text;
        RebuildAll();
    }

    /// <summary>
    /// Исход обновления реферального состояния.
    /// </summary>
    public void ApplyReferral(ReferralState referral, bool loading, bool failed)
    {
        if (IsDisposed)
            return;
        // The state is stored even when the current campaign is not the friends one, so it is
        // ready if a later snapshot switches to it.
        ApplyReferralState(referral, loading, failed);

        // Перестраиваем окно только для акции «Дни за друзей»: у прочих списка нет.
        if (IsFriends(_snapshot?.Campaign))
            RebuildAll();
    }

    private void ApplyReferralState(ReferralState referral, bool loading, bool failed)
    {
        _referral = referral;
        _referralLoading = loading;
        _referralFailed = failed;
    }

    /// <summary>
    /// Исход привязки кода приглашения. Учёт пишется всегда, а окно после
    /// <c>IsDisposed</c> не трогается.
    /// </summary>
    public void ApplyClaimResult(ReferralClaimResult result)
    {
        // A null result is treated as unavailable. The metric is sent before the disposal check,
        // so the outcome is counted even if the window closed while the claim was pending.
        result ??= ReferralClaimResult.Unavailable();
        NoteClick("referral_bind", 0, result.MetricWord);
        if (IsDisposed)
            return;

        // A final refusal keeps its text twice, as the error and as the closed text. BindStateFor
        // then shows the closed message if the next referral state also says the code can no
        // longer be bound.
        _bindBusy = false;
        _bindDone = result.IsOk;
        _bindError = result.IsOk ? null : FriendsTexts.ClaimText(result);
        _bindClosed = FriendsTexts.IsFinalRefusal(result) ? _bindError : null;
        RefreshFriends();
    }

    /// <summary>
    /// Matches by exact ordinal id only, so another campaign with a similar title is shown the
    /// normal way.
    /// </summary>
    private static bool IsFriends(QuestCampaign campaign)
        => campaign is not null &&
           string.Equals(campaign.Id, FriendsQuestId, StringComparison.Ordinal);

    /// <summary>
    /// Вид списка; <c>null</c> — акция не «Дни за друзей», нет сессии или
    /// загрузка не удалась.
    /// </summary>
    internal static FriendsMode? FriendsModeFor(QuestCampaign campaign, bool session,
                                                string loadError, ReferralState referral,
                                                bool loading)
    {
        // If the referral is present, the mode is Native whatever the loading flag. A null
        // referral while loading gives Loading, and a null referral otherwise gives Fallback. Any
        // other campaign, no session, or a load error gives null, and the ordinary campaign view
        // is built instead.
        if (!IsFriends(campaign) || !session || loadError is not null)
            return null;
        if (referral is not null)
            return FriendsMode.Native;
        return loading ? FriendsMode.Loading : FriendsMode.Fallback;
    }

    /// <summary>
    /// Заголовок окна — подпись вкладки кампании; пусто или длиннее 40 —
    /// <see cref="SectionTitle"/>.
    /// </summary>
    internal static string HeaderFor(QuestCampaign campaign)
    {
        // The title is trimmed before the length check. A title of only spaces falls back to
        // SectionTitle, as does a 41-character title, while a 40-character title is kept.
        var tab = campaign?.TabTitle;
        if (string.IsNullOrEmpty(tab))
            return SectionTitle;
        tab = tab.Trim();
        return tab.Length == 0 || tab.Length > 40 ? SectionTitle : tab;
    }

    /// <summary>
    /// Индекс активного шага шкалы; <c>-1</c> — шкалу не показывать.
    /// </summary>
    internal static int ProgressStep(QuestState state) => state switch
    {
        QuestState.Available => 0,
        QuestState.Started => 1,
        QuestState.Submitted or QuestState.Rejected => 2,
        QuestState.Approved => ProgressSteps.Length,
        _ => -1,
    };

    private bool HasSession()
    {
        // A null delegate, an empty token and a delegate that throws all count as no session. This
        // is checked on every rebuild rather than cached.
        if (_token is null)
            return false;
        try
        {
            return !string.IsNullOrEmpty(_token());
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void RebuildAll()
    {
        // Returns early until Build has created the blocks. Otherwise every rebuild starts clean:
        // dynamic controls are disposed, the action and shown flags are reset, and the note and
        // state line are emptied. Only the draft, the result line and the friends flags survive.
        if (_card is null)
            return;

        ClearDynamic();
        var parts = new List<BodyPart>();
        _action = QuestAction.None;
        _statusShown = false;
        _progressShown = false;
        _note.Text = string.Empty;
        _stateLine.Text = string.Empty;

        var campaign = _snapshot?.Campaign;
        var participation = _snapshot?.Participation;
        // The friends mode is decided first because it takes precedence over every other branch
        // below.
        _friendsMode = FriendsModeFor(campaign, HasSession(), _loadError,
                                      _referral, _referralLoading);
        // Reset here and set again only in Fallback mode, because AddParagraphs and AddCopyLinks
        // read them while BuildCampaign runs.
        _fallbackUrl = null;
        _fallbackLead = null;

        // Заголовок окна — та же подпись, что у вкладки.
        var section = HeaderFor(campaign);
        // The bar is repainted only when its text actually changes.
        if (_bar is not null && !string.Equals(_bar.Text, section, StringComparison.Ordinal))
        {
            _bar.Text = section;
            _bar.Invalidate();
        }

        _heading.Title = section;
        _heading.Lead = null;
        _heading.TitleColor = Brand.Text;
        var pills = new List<G2Pill>();

        // In Native and Loading modes no campaign blocks are built and no action is set. Only
        // Fallback runs BuildCampaign, which keeps the list's heading and lead.
        if (_friendsMode is not null)
        {
            _heading.Lead = "Отправьте друзьям свою ссылку — за каждого, кто начнёт пользоваться Sylevik, вам начислятся дни подписки.";
            // A reward pill appears only in Native mode, and only when FriendsTexts.Reward gives a
            // text for InviterDays.
            var days = _referral is null ? null : FriendsTexts.Reward(_referral.InviterDays);
            if (_friendsMode == FriendsMode.Native && days is not null)
                pills.Add(new G2Pill
                {
                    Text = days,
                    Glyph = LineIcons.Glyph.Gift,
                    Tone = PillTone.Success,
                });

            if (_friendsMode == FriendsMode.Loading)
                _stateLine.Text = FriendsLoadingText;
            else if (_friendsMode == FriendsMode.Fallback)
            {
                // Резерв: ссылка и вступление идут в список, из параграфов их убирают.
                _fallbackUrl = FallbackUrlOf(campaign);
                _fallbackLead = FriendsTexts.RewardLine(campaign.Reward, campaign.Title,
                                                        campaign.IntroForDisplay, section, null);
                BuildCampaign(parts, pills, campaign, participation);
            }
        }
        else if (!HasSession() && campaign is null)
        {
            // With neither a session nor a campaign there is nothing account-specific to show, so
            // this branch is checked before any load error.
            _heading.Title = SectionTitle;
            _heading.Lead = SignInText;
            _action = QuestAction.SignIn;
        }
        else if (_loadError is not null)
        {
            _heading.Lead = _loadError;
            _action = QuestAction.Retry;
        }
        else if (_snapshot is null)
        {
            // The snapshot has not arrived and there is no error: only the loading lead is shown,
            // with no action.
            _heading.Lead = LoadingText;
        }
        else if (campaign is null)
        {
            _heading.Title = SectionTitle;
            _heading.Lead = NoQuestText;
        }
        else
        {
            // A delivered campaign ends up here with or without a session; BuildCampaign itself
            // handles a missing session for the available state.
            BuildCampaign(parts, pills, campaign, participation);
        }

        // The order matters. Pills and body are built first, then the retired fonts can go, then
        // the button and the list are set up, and LayoutContent runs last so it sizes everything
        // from the final content.
        _pills.SetPills(pills);
        BuildBody(parts);
        ReleaseRetiredFonts();
        SetActionButton();
        ApplyFriendsModel();
        LayoutContent();
    }

    /// <summary>
    /// Первая ссылка из текста кампании для резервного режима; null — ссылок нет.
    /// </summary>
    internal static string FallbackUrlOf(QuestCampaign campaign)
    {
        // The intro is searched before the task, and the first valid address wins. TextUrls has
        // already stripped markup and trailing punctuation.
        if (campaign is null)
            return null;
        foreach (var text in new[] { campaign.IntroForDisplay, campaign.TaskForDisplay })
        {
            var urls = TextUrls(text);
            if (urls.Count > 0)
                return urls[0];
        }

        return null;
    }

    private FriendsModel FriendsModelNow()
    {
        // The model is rebuilt from the form's fields on each call, so the list never holds its
        // own copy of the referral or copy state. A null mode is presented as Loading.
        var campaign = _snapshot?.Campaign;
        var section = HeaderFor(campaign);
        var model = new FriendsModel
        {
            Mode = _friendsMode ?? FriendsMode.Loading,
            Subtitle = campaign is null ? null : FriendsTexts.Subtitle(campaign.Title, section),
            LinkCopied = _linkCopied,
            CodeCopied = _codeCopied,
            CopyError = _copyError,
        };

        var referral = _referral;
        if (model.Mode == FriendsMode.Native && referral is not null)
        {
            // With a referral both the link and the code are known, so the lead can mention the
            // code.
            model.Lead = campaign is null ? null : FriendsTexts.RewardLine(campaign.Reward, campaign.Title, campaign.IntroForDisplay, section, referral.Code);
            // В поле — ссылка, а без ссылки — код.
            var linked = !string.IsNullOrEmpty(referral.Url);
            // If a link is present, the field shows the link and the code is offered separately.
            // If the link is empty, the field shows the code and Code stays null, so the separate
            // code copy does nothing.
            model.FieldText = linked ? referral.Url : referral.Code;
            model.FieldIsLink = linked;
            model.Code = linked ? referral.Code : null;
            model.Invited = referral.Invited;
            model.Qualified = referral.Qualified;
            model.DaysEarned = referral.DaysEarned;
            model.InviterDays = referral.InviterDays;
            model.Loading = _referralLoading;
            // While a new refresh is loading, an earlier failure is not shown.
            model.RefreshFailed = _referralFailed && !_referralLoading;

            model.Bind = BindStateFor(referral.CanBind, _bindDone, _bindClosed);
            model.BindError = _bindError;
            model.BindClosed = _bindClosed;
            model.BindBusy = _bindBusy;
        }
        else
        {
            // Loading and Fallback have no referral figures. Fallback fills the field with the
            // address found in the campaign text, and Loading leaves it empty.
            model.Lead = campaign is null ? null : FriendsTexts.RewardLine(campaign.Reward, campaign.Title, campaign.IntroForDisplay, section, null);
            model.FieldText = model.Mode == FriendsMode.Fallback ? _fallbackUrl : null;
        }

        return model;
    }

    /// <summary>
    /// Что показывает поле привязки кода приглашения.
    /// </summary>
    internal static FriendsBind BindStateFor(bool canBind, bool done, string closed)
    {
        // Done wins over everything else. A closed text with canBind false gives Closed. canBind
        // true, or a closed text while canBind is still true, gives Form; neither gives Hidden.
        if (done)
            return FriendsBind.Done;
        if (closed is not null && !canBind)
            return FriendsBind.Closed;
        return canBind || closed is not null ? FriendsBind.Form : FriendsBind.Hidden;
    }

    private void ApplyFriendsModel()
    {
        // The list is hidden rather than disposed when the mode goes away, so the same view is
        // reused if the mode returns.
        if (_friendsMode is not null)
        {
            EnsureFriends().Apply(FriendsModelNow());
            _friends.Visible = true;
        }
        else if (_friends is not null)
        {
            _friends.Visible = false;
        }
    }

    /// <summary>
    /// Обновляет только список и раскладку, не перестраивая остальное окно.
    /// </summary>
    private void RefreshFriends()
    {
        // Used after copy, bind and timer events so the body, fields and draft stay untouched. It
        // does nothing after disposal or for other campaigns.
        if (IsDisposed || _friendsMode is null)
            return;
        ApplyFriendsModel();
        LayoutContent();
    }

    /// <summary>
    /// Блоки кампании: заголовок, факты, шкала, условия, ссылки, форма или статус
    /// участия. Причина закрытого приёма ставится перед условиями.
    /// </summary>
    private void BuildCampaign(List<BodyPart> blocks, List<G2Pill> pills,
                               QuestCampaign campaign, QuestParticipation participation)
    {
        // A missing style becomes an empty one so later lookups need no null checks. In Fallback
        // mode even a present style is replaced, which keeps campaign colours off the list's
        // screen.
        var cs = campaign.Style ?? new QuestStyle();

        // В резервном режиме заголовок и факты остаются от списка, оформление кампании не применяется.
        var fallback = _friendsMode == FriendsMode.Fallback;
        if (fallback)
        {
            cs = new QuestStyle();
        }
        else
        {
            // An empty campaign title falls back to the header from HeaderFor.
            _heading.Title = string.IsNullOrEmpty(campaign.Title) ? HeaderFor(campaign) : campaign.Title;
            _heading.TitleColor = TitleColorFor(cs.Title);
            if (campaign.Reward is not null)
                pills.Add(RewardPill(campaign.Reward, cs.Reward));
            pills.AddRange(DeadlinePills(campaign));
        }

        // A missing participation counts as Unknown, which hides the scale and ends in the default
        // status tile.
        var state = participation?.State ?? QuestState.Unknown;
        var progress = ProgressStep(state);
        // With four steps, Approved gives 4, so AllDone is set and Current is clamped to 3.
        // Rejected gives 2, with Failed marking the review step.
        if (!fallback && progress >= 0)
        {
            _progressShown = true;
            _progress.AllDone = progress >= ProgressSteps.Length;
            _progress.Current = Math.Min(progress, ProgressSteps.Length - 1);
            _progress.Failed = state == QuestState.Rejected;
        }

        // Приём закрыт: до отправки заявки показываем причину.
        if (!campaign.AcceptsNow)
        {
            // The reason is shown only before a report exists; once a report is submitted,
            // approved or rejected, the status tile speaks instead.
            if (state == QuestState.Available || state == QuestState.Started)
                blocks.Add(Part(Callout(ClosedReason(campaign), "warn")));
        }

        switch (state)
        {
            case QuestState.Available:
                // The rich flag is true when the campaign carries a marked-up variant, so Styled
                // parses emphasis. Copy buttons are taken from the same text the paragraphs show.
                AddParagraphs(blocks, campaign.IntroForDisplay, cs.Intro, "intro", campaign.IntroRich is not null);
                AddCopyLinks(campaign.IntroForDisplay);
                if (participation?.Message is not null)
                    blocks.Add(Part(Callout(participation.Message, "info")));
                AddLinks(campaign);

                // Without a session an available campaign gets only the sign-in note and action.
                // With a session, Start appears only while the campaign accepts entries, so a
                // closed campaign shows its reason without a button.
                if (!HasSession())
                {
                    _note.Text = SignInText;
                    _action = QuestAction.SignIn;
                }
                else if (campaign.AcceptsNow)
                {
                    _action = QuestAction.Start;
                }

                break;

            case QuestState.Started:
                // Once participation has started, the task replaces the intro, and its addresses
                // get copy buttons.
                AddParagraphs(blocks, campaign.TaskForDisplay, cs.Task, "task", campaign.TaskRich is not null);
                AddCopyLinks(campaign.TaskForDisplay);
                AddLinks(campaign);

                // Пустая форма: отчёт принять нечем, кнопку отправки не ставим.
                if (campaign.FormIsEmpty)
                {
                    blocks.Add(Part(Callout(
                        ServerText(campaign, "formEmpty", FormEmptyText), "warn")));
                    AppLog.Write("quest form=empty");
                    break;
                }

                // Поля доступны и кнопка есть, только пока акция активна и не кончилась по сроку.
                var accepting = campaign.Status == QuestStatus.Active && !campaign.EndedByClock;
                // Fields are still built when not accepting, but disabled, so the draft stays
                // visible even though the submit button is gone.
                BuildFields(campaign.Fields, accepting);
                if (accepting)
                {
                    _action = QuestAction.Submit;
                    // The review note appears under the submit button; a null note leaves the note
                    // line empty and hidden.
                    _note.Text = campaign.ReviewNote ?? string.Empty;
                }

                break;

            case QuestState.Submitted:
                // The queued title can come from the server texts, and the review note becomes the
                // tile body.
                ShowStatus(LineIcons.Glyph.Hourglass, GlyphTone.Brand, SubmittedLine(campaign), campaign.ReviewNote);
                AddReport(campaign, participation);
                break;

            case QuestState.Approved:
                ShowStatus(LineIcons.Glyph.CircleCheck, GlyphTone.Success,
                    ApprovedLine(campaign, participation),
                    participation?.Message);
                AddReport(campaign, participation);
                break;

            case QuestState.Rejected:
                // The rejection title can come from the server. The restart notice is always
                // added, on its own line after any message, and the only action offered is
                // support.
                ShowStatus(LineIcons.Glyph.CircleAlert, GlyphTone.Danger,
                    ServerText(campaign, "rejected", RejectedTitle),
                    string.IsNullOrEmpty(participation?.Message)
                        ? RestartImpossibleText
                        : participation.Message + Environment.NewLine + RestartImpossibleText);
                AddReport(campaign, participation);
                _action = QuestAction.Support;
                break;

            default:
                // Any other state, including a missing participation, gets a neutral tile and no
                // action, so nothing can be started or sent from a state the app cannot read.
                ShowStatus(LineIcons.Glyph.CircleAlert, GlyphTone.Neutral, UnknownStateText, null);
                break;
        }
    }

    /// <summary>
    /// Плитка статуса участия.
    /// </summary>
    private void ShowStatus(LineIcons.Glyph glyph, GlyphTone tone, string title, string body)
    {
        // Only fills the tile and sets the flag; LayoutContent shows and sizes it.
        _statusShown = true;
        _statusTile.Glyph = glyph;
        _statusTile.Tone = tone;
        _statusTile.Title = title;
        _statusTile.Body = body;
    }

    /// <summary>Награда плашкой: фон частного стиля при читаемом контрасте, иначе — цвета бренда.</summary>
    private G2Pill RewardPill(string text, QuestPartStyle style)
    {
        // Style colours are 0xRRGGBB ints, with -1 meaning unset. Without a background the brand
        // accent pill is kept. With one, the text colour defaults to the brand accent, and both
        // are applied only if that pair passes QuestContrast.Readable.
        var pill = new G2Pill
        {
            Text = text,
            Glyph = LineIcons.Glyph.Gift,
            Tone = PillTone.Accent,
        };
        if (style is null || style.IsEmpty || style.Bg == -1)
            return pill;

        var fill = FromRgb(style.Bg);
        var ink = style.Color == -1 ? Rgb(Brand.Accent) : style.Color;
        if (QuestContrast.Readable(ink, style.Bg))
        {
            pill.Fill = fill;
            pill.Ink = FromRgb(ink);
        }
        else
            NoteLowContrast("reward");

        return pill;
    }

    /// <summary>
    /// Цвет текста заголовка: свой цвет стиля, если он читается на фоне окна.
    /// </summary>
    private Color TitleColorFor(QuestPartStyle style)
    {
        // The title sits directly on the window background, so contrast is checked against
        // Brand.Bg; paragraph colours are checked against the surface colour instead.
        if (style is null || style.Color == -1)
            return Brand.Text;

        if (QuestContrast.Readable(style.Color, Rgb(Brand.Bg)))
            return FromRgb(style.Color);

        NoteLowContrast("title");
        return Brand.Text;
    }

    internal static List<G2Pill> DeadlinePills(QuestCampaign campaign)
    {
        // For an end 2.9 days away, TotalDays truncates to 2 and the pill reads "До конца акции 2
        // дня"; under one day it shows the last-day text. A negative SlotsLeft adds no slots pill.
        var pills = new List<G2Pill>();
        if (campaign is null)
            return pills;

        if (campaign.EndsAtUtc is not null)
        {
            if (campaign.EndedByClock)
            {
                pills.Add(new G2Pill
                {
                    Text = EndedNote.TrimEnd('.'),
                    Glyph = LineIcons.Glyph.Clock,
                    Tone = PillTone.Warn,
                });
            }
            else
            {
                // Computed from the current UTC clock on each rebuild, so the pill changes only
                // when the window is rebuilt.
                var to = campaign.EndsAtUtc.Value - DateTime.UtcNow;
                var days = (int)to.TotalDays;
                pills.Add(new G2Pill
                {
                    Text = days >= 1 ? "До конца акции " + Plural(days) : "Последний день акции",
                    Glyph = LineIcons.Glyph.Clock,
                    Tone = PillTone.Neutral,
                });
            }
        }

        if (campaign.SlotsLeft >= 0)
        {
            // Whether the slots are gone is decided by the campaign. Otherwise the remaining count
            // is printed with invariant digits.
            pills.Add(campaign.SlotsGone
                ? new G2Pill { Text = SlotsGoneNote.TrimEnd('.'), Glyph = LineIcons.Glyph.Users, Tone = PillTone.Warn }
                : new G2Pill { Text = "Осталось мест: " + campaign.SlotsLeft.ToString(CultureInfo.InvariantCulture),
                               Glyph = LineIcons.Glyph.Users, Tone = PillTone.Neutral });
        }

        return pills;
    }

    /// <summary>
    /// Абзацы текста, отданного сервером. Пустые абзацы в тело не попадают.
    /// </summary>
    private void AddParagraphs(List<BodyPart> blocks, string text, QuestPartStyle style, string part, bool rich)
    {
        // Line endings are unified to LF first, so CRLF and lone-CR texts split the same way on a
        // blank line. For example, "a\r\n\r\nb" becomes "a\n\nb" and splits into "a" and "b".
        // Three newlines in a row leave a leading newline on the next paragraph, which Trim
        // removes.
        if (string.IsNullOrEmpty(text))
            return;

        var paragraphs = text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split(new[] { "\n\n" }, StringSplitOptions.None);
        // In Fallback mode, paragraphs that repeat the list's link or lead are dropped.
        var fallback = _friendsMode == FriendsMode.Fallback;
        foreach (var raw in paragraphs)
        {
            var paragraph = raw.Trim();
            if (paragraph.Length == 0)
                continue;

            // В резервном режиме ссылка и вступление уже показаны списком.
            if (fallback && SkipInFallback(paragraph))
                continue;

            // Нумерованный перечень — карточки по шагам.
            var items = NumberedItems(paragraph);
            // A paragraph of two or more numbered lines becomes one Steps part, each step styled
            // like a paragraph; anything else becomes a single text block.
            if (items is not null)
            {
                var numbered = new List<ContentBlock>();
                foreach (var item in items)
                    numbered.Add(Styled(item, style, part, rich));

                blocks.Add(new BodyPart { Steps = numbered });
            }
            else
                blocks.Add(Part(Styled(paragraph, style, part, rich)));
        }
    }

    /// <summary>
    /// Блок абзаца с оформлением части и, если текст размечен, с выделениями.
    /// </summary>
    private ContentBlock Styled(string paragraph, QuestPartStyle style, string part, bool rich)
    {
        // The base block gets the part's font, colour and alignment first; rich parsing then only
        // swaps the text and adds spans.
        var block = Decorate(Paragraph(paragraph, null), style, part, Brand.FontBody, Brand.Surface);
        if (rich)
        {
            var spans = QuestRich.Parse(paragraph);
            // Spans are kept when there is more than one, or when the single span is bold or
            // accented. A single plain span just replaces the text with that span's text. Without
            // the rich flag the paragraph stays as written.
            if (spans.Count > 1 || (spans.Count == 1 && (spans[0].Bold || spans[0].Accent)))
            {
                block.Spans = spans;
                // Текст без разметки — тот же источник для высоты, что и для отрисовки.
                block.Text = QuestRich.Strip(paragraph);
                block.AccentOverride = AccentColorFor(style, part);
            }
            else if (spans.Count == 1)
            {
                block.Text = spans[0].Text;
            }
        }
        return block;
    }

    /// <summary>
    /// Перечень из абзаца: каждая непустая строка начинается с «n. » или «n) »
    /// (не больше двух цифр), таких строк не меньше двух, и после номера есть текст.
    /// null — не перечень.
    /// </summary>
    internal static List<string> NumberedItems(string paragraph)
    {
        // "1. Publish\n2) Send" gives ["Publish", "Send"]. "1. Publish" alone gives null (one
        // item), "100. x" gives null (three digits), and "1." gives null (nothing after the mark).
        // No space is required after the mark, the numbers are not checked for order, and a single
        // unnumbered non-empty line makes the whole result null.
        if (string.IsNullOrEmpty(paragraph))
            return null;

        var lines = paragraph.Replace("\r\n", "\n").Split('\n');
        var items = new List<string>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;

            var digits = 0;
            while (digits < line.Length && char.IsDigit(line[digits]))
                digits++;
            // The digits >= line.Length test guards line[digits] when a line is all digits, such
            // as "12".
            if (digits == 0 || digits > 2 || digits >= line.Length
                || (line[digits] != '.' && line[digits] != ')'))
                return null;

            var rest = line.Substring(digits + 1).Trim();
            if (rest.Length == 0)
                return null;

            items.Add(rest);
        }

        return items.Count >= 2 ? items : null;
    }

    /// <summary>Абзац с резервной ссылкой или совпадающий со вступлением не повторяем.</summary>
    private bool SkipInFallback(string paragraph)
    {
        // Both checks compare text with markup stripped. A paragraph containing the fallback
        // address anywhere is dropped, and so is one equal to the lead after FriendsTexts.Norm on
        // both sides.
        if (_fallbackUrl is not null && QuestRich.Strip(paragraph).IndexOf(_fallbackUrl, StringComparison.Ordinal) >= 0)
            return true;
        return _fallbackLead is not null &&
               string.Equals(FriendsTexts.Norm(QuestRich.Strip(paragraph)),
                             FriendsTexts.Norm(_fallbackLead), StringComparison.Ordinal);
    }

    /// <summary>Акцент выделений: свой цвет части, только если он читается на поле абзаца, иначе — бренд.</summary>
    private Color AccentColorFor(QuestPartStyle style, string part)
    {
        // Accents are drawn on paragraphs inside the surface tile, so readability is checked
        // against Brand.Surface. The logged part name gets an ".accent" suffix, for example
        // "task.accent".
        if (style is null || style.Accent == -1)
            return Brand.Accent;

        if (QuestContrast.Readable(style.Accent, Rgb(Brand.Surface)))
            return FromRgb(style.Accent);

        NoteLowContrast(part + ".accent");
        return Brand.Accent;
    }

    /// <summary>Оформление блока по стилю части: шрифт, цвет текста при читаемом контрасте, выравнивание.</summary>
    private ContentBlock Decorate(ContentBlock block, QuestPartStyle style, string part,
                                  Font baseFont, Color surface)
    {
        // An empty style returns the block unchanged. Otherwise font, readable colour and centring
        // are applied independently, so an unreadable colour still leaves the font change in
        // place. CenterOverride is always written, and it is false unless the style asks for
        // centre.
        if (style is null || style.IsEmpty)
            return block;

        var font = FontFor(style, baseFont);
        if (font is not null)
            block.FontOverride = font;

        if (style.Color != -1)
        {
            if (QuestContrast.Readable(style.Color, Rgb(surface)))
                block.ColorOverride = FromRgb(style.Color);
            else
                NoteLowContrast(part);
        }

        block.CenterOverride = style.Align == QuestAlign.Center;
        return block;
    }

    /// <summary>Шрифт по размеру, весу и масштабу стиля; <c>null</c> — ничего не меняется.</summary>
    private Font FontFor(QuestPartStyle style, Font baseFont)
    {
        // The size picks a brand font as the family and the base point size. The weight then
        // decides bold, and a positive Scale multiplies the points; for example, a 10 pt base with
        // Scale 1.5 gives 15 pt.
        var family = baseFont;
        switch (style.Size)
        {
            case QuestTextSize.Sm: family = Brand.FontSmall; break;
            case QuestTextSize.Md: family = Brand.FontBody; break;
            case QuestTextSize.Lg: family = Brand.FontHeading; break;
            case QuestTextSize.Xl: family = Brand.FontTitle; break;
        }

        // Without a weight, the boldness of the chosen brand font is kept.
        var bold = family.Bold;
        switch (style.Weight)
        {
            // There are only two FontStyle values here, so Medium is drawn as Bold.
            case QuestWeight.Normal: bold = false; break;
            case QuestWeight.Medium:
            case QuestWeight.Bold: bold = true; break;
        }

        var pt = family.SizeInPoints;
        if (style.Scale > 0)
            pt = (float)(pt * style.Scale);

        // With no size, no scale and unchanged boldness the base font already fits, so no font is
        // created.
        if (style.Size == QuestTextSize.None && style.Scale <= 0 && bold == baseFont.Bold)
            return null;

        // Each new font is recorded in _ownedFonts so ClearDynamic can hand it over for disposal
        // at the next rebuild.
        var font = new Font(family.FontFamily, pt, bold ? FontStyle.Bold : FontStyle.Regular);
        _ownedFonts.Add(font);
        return font;
    }

    private void NoteLowContrast(string part)
    {
        // Only logs; the caller has already fallen back to the brand colour.
        AppLog.Write($"quest style=low_contrast part={part}");
    }

    /// <summary>Цвет в виде 0xRRGGBB.</summary>
    private static int Rgb(Color color)
        => (color.R << 16) | (color.G << 8) | color.B;

    /// <summary>
    /// Inverse of Rgb with alpha at 255: 0x123456 gives R 0x12, G 0x34, B 0x56. Callers check for
    /// -1 before calling it.
    /// </summary>
    private static Color FromRgb(int rgb)
        => Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);

    internal static string DeadlineLine(QuestCampaign campaign)
    {
        // Text form of the facts DeadlinePills shows as pills. It keeps the full stop of
        // EndedNote, writes the slot texts in lower case, and joins the parts with " · ". It
        // returns null when the campaign has neither an end time nor a slot count.
        var pills = new List<string>();
        if (campaign.EndsAtUtc is not null)
        {
            // До окончания — сколько осталось; после — «Акция завершена.».
            if (campaign.EndedByClock)
            {
                pills.Add(EndedNote);
            }
            else
            {
                var to = campaign.EndsAtUtc.Value - DateTime.UtcNow;
                var days = (int)to.TotalDays;
                pills.Add(days >= 1
                    ? "До конца акции " + Plural(days)
                    : "Последний день акции");
            }
        }

        if (campaign.SlotsLeft >= 0)
            pills.Add(campaign.SlotsGone
                ? "мест больше нет"
                : "осталось мест: " + campaign.SlotsLeft.ToString(CultureInfo.InvariantCulture));

        return pills.Count == 0 ? null : string.Join(" · ", pills);
    }

    /// <summary>Причина закрытого приёма: завершена, мест нет или пауза (текст паузы может прислать сервер).</summary>
    internal static string ClosedReason(QuestCampaign campaign)
    {
        // The order is: ended by status or by clock, then slots gone, then paused. Only the pause
        // text can be replaced, by the server's "paused" text.
        if (campaign.Status == QuestStatus.Ended || campaign.EndedByClock)
            return EndedNote;

        if (campaign.SlotsGone)
            return SlotsGoneNote;

        return ServerText(campaign, "paused", PausedNote);
    }

    /// <summary>
    /// Отправленный отчёт: подписи берутся из формы кампании по ключу поля.
    /// </summary>
    private void AddReport(QuestCampaign campaign, QuestParticipation participation)
    {
        // Nothing is added for a missing or empty report, so LayoutContent keeps the report tile
        // hidden. Each entry adds a label line and a value line after the single title line, and
        // LayoutReport's odd and even gaps rely on that pattern.
        var report = participation?.Report;
        if (report is null || report.Count == 0)
            return;

        AddReportText(ReportTitle, Brand.FontBodySemibold, Brand.Text);
        foreach (var pair in report)
        {
            var label = pair.Key;
            // Labels come from the campaign's current form, matched by key. A key with no matching
            // field, or a field without a label, shows the key itself.
            if (campaign?.Fields is not null)
            {
                foreach (var field in campaign.Fields)
                    if (field is not null && string.Equals(field.Key, pair.Key, StringComparison.Ordinal))
                    {
                        label = field.Label ?? field.Key;
                        break;
                    }
            }

            AddReportText(label, Brand.FontBodySmall, Brand.TextMuted);
            AddReportText(pair.Value, Brand.FontBody, Brand.Text);
        }
    }

    /// <summary>
    /// Одна строка отчёта.</summary>
    private void AddReportText(string text, Font font, Color color)
    {
        // A null value is shown as an empty line so the label-and-value pairing stays intact.
        var view = new G2Text(this)
        {
            Text = text ?? string.Empty,
            Font = font,
            ForeColor = color,
            Centered = false,
            MaxWidth = 568,
            BackColor = Brand.Surface,
        };
        _reportTile.Controls.Add(view);
        _reportParts.Add(view);
    }

    /// <summary>Текст сервера с запасным вариантом приложения, если сервер его не отдал.</summary>
    internal static string ServerText(QuestCampaign campaign, string key, string fallback)
    {
        // An empty server text counts as missing, and the app's own text is used instead.
        var text = campaign?.TextFor(key);
        return string.IsNullOrEmpty(text) ? fallback : text;
    }

    /// <summary>
    /// Title for the submitted status; the server text key for it is "queued".
    /// </summary>
    internal static string SubmittedLine(QuestCampaign campaign) => ServerText(campaign, "queued", SubmittedTitle);

    private static string ApprovedLine(QuestCampaign campaign, QuestParticipation participation)
    {
        // With 365 reward days and an end time, the line becomes the approved title, then " ·
        // начислено 365 дней", then " · подписка до " with the local date from
        // PaymentForm.FormatDate. Zero days or no end time drops that part.
        var line = ServerText(campaign, "approved", ApprovedTitle);
        if (participation is null)
            return line;

        if (participation.RewardDays > 0)
            line += " · начислено " + Plural(participation.RewardDays);

        if (participation.RewardUntilUtc is { } until)
            line += " · подписка до " + PaymentForm.FormatDate(until.ToLocalTime());

        return line;
    }

    /// <summary>«30 дней», «5 дней», «21 день» — русские окончания по числу.</summary>
    internal static string Plural(int days)
    {
        // For example, 21 has 21 as its last two digits and 1 as its last digit, so it takes
        // "день". 12 falls in 11..14 and takes "дней", 3 takes "дня", and 111 and 25 take "дней".
        // The 11..14 check must come first, or 11 and 12 would take the endings of 1 and 2.
        var word = days.ToString(CultureInfo.InvariantCulture);
        var last2 = days % 100;
        if (last2 is >= 11 and <= 14)
            return word + " дней";

        return (days % 10) switch
        {
            1 => word + " день",
            2 or 3 or 4 => word + " дня",
            _ => word + " дней",
        };
    }

    /// <summary>Время события в местном времени: дата и час.</summary>
    internal static string LocalStamp(DateTime? utc)
    {
        // Null in gives null out. Otherwise the value is converted to local time and formatted as
        // the payment date followed by hours and minutes in 24-hour form.
        if (utc is null)
            return null;

        var local = utc.Value.ToLocalTime();
        return PaymentForm.FormatDate(local) + ", " + local.ToString("HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Кнопка копирования под каждую ссылку в тексте кампании, не больше трёх.</summary>
    private void AddCopyLinks(string text)
    {
        // TextUrls yields at most three addresses. The 1-based number counts copy buttons in this
        // build and goes to the metric. The button itself is captured so its label can change
        // after copying.
        foreach (var url in TextUrls(text))
        {
            // В резервном режиме эту ссылку уже показывает список.
            if (_friendsMode == FriendsMode.Fallback && string.Equals(url, _fallbackUrl, StringComparison.Ordinal))
                continue;

            var captured = url;
            var number = _copyButtons.Count + 1;
            var button = BodyButton(CopyLinkButton);
            button.Click += (_, _) => OnCopyLink(captured, number, button);
            _card.Controls.Add(button);
            _copyButtons.Add(button);

            // The caption shows the address without its scheme; the full address is what gets
            // copied.
            var host = BodyCaption(StripScheme(url));
            _card.Controls.Add(host);
            _copyHosts.Add(host);
        }
    }

    /// <summary>Кнопка ссылки и копирования — один вид.</summary>
    private static FlatButton BodyButton(string text) => new()
    {
        Kind = FlatButtonKind.Outline,
        Text = text,
        Font = Brand.FontBodySemibold,
        Height = 36,
        BackColor = Brand.Surface,
    };

    /// <summary>
    /// Caption under link and copy buttons; its width is arranged later by LayoutBodyButton or
    /// LayoutLinkRow.
    /// </summary>
    private G2Text BodyCaption(string text) => new(this)
    {
        Text = text ?? string.Empty,
        Font = Brand.FontBodySmall,
        ForeColor = Brand.TextSubtle,
        BackColor = Brand.Surface,
        MaxWidth = 568,
    };

    /// <summary>Кладёт ссылку в буфер обмена и подтверждает — внешний браузер из окна не запускают.</summary>
    private void OnCopyLink(string url, int number, FlatButton button)
    {
        // The click is counted before copying, so a failed copy is still counted. On success the
        // button keeps its "copied" label until the next rebuild disposes it. On failure the
        // exception type is logged and the result line shows the failure text.
        NoteClick("quest_copy_link", number);
        try
        {
            Clipboard.SetText(url);
            if (button is not null && !button.IsDisposed)
                button.Text = CopyLinkDone;
            ShowResult(CopyLinkOkResult, Brand.Success);
        }
        catch (Exception ex)
        {
            AppLog.Write("quest_copy_link_fail " + ex.GetType().Name);
            ShowResult(CopyLinkFailed, Brand.Danger);
        }
    }

    /// <summary>
    /// Адрес http(s) в тексте: до пробела, кавычки или скобки.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        @"https?://[^\s<>""'«»()\[\]{}]+",
        RegexOptions.CultureInvariant);

    /// <summary>Адреса из текста в порядке появления, без повторов, без хвостовых знаков препинания, не больше трёх.</summary>
    internal static List<string> TextUrls(string text)
    {
        // Markup is stripped first so emphasis marks around an address do not end up inside it. An
        // address ending a sentence with "." or "?!" loses those characters, a repeated address is
        // skipped, and the loop stops once MaxCopyLinks distinct addresses are found.
        var urls = new List<string>();
        if (string.IsNullOrEmpty(text))
            return urls;
        text = QuestRich.Strip(text);

        foreach (Match match in UrlPattern.Matches(text))
        {
            var value = match.Value;
            // Trailing characters are removed one at a time, so a run of several punctuation marks
            // all goes.
            while (value.Length > 0 && ".,;:!?".IndexOf(value[value.Length - 1]) >= 0)
                value = value.Substring(0, value.Length - 1);

            if (!LooksLikeHttpUrl(value) || urls.Contains(value))
                continue;

            urls.Add(value);
            if (urls.Count >= MaxCopyLinks)
                break;
        }

        return urls;
    }

    /// <summary>
    /// Абсолютный адрес http(s) без пробелов и с хостом, в котором есть точка.
    /// </summary>
    internal static bool LooksLikeHttpUrl(string value)
    {
        // Rejects any whitespace, anything Uri.TryCreate cannot parse as absolute, schemes other
        // than http and https, and hosts without a dot, so a single-label host fails.
        if (string.IsNullOrEmpty(value))
            return false;
        foreach (var ch in value)
            if (char.IsWhiteSpace(ch))
                return false;

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        var scheme = uri.Scheme;
        return (string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
                || string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.Ordinal))
               && !string.IsNullOrEmpty(uri.Host)
               && uri.Host.IndexOf('.') >= 0;
    }

    /// <summary>Адрес для строки под кнопкой: без схемы.</summary>
    internal static string StripScheme(string url)
    {
        if (string.IsNullOrEmpty(url))
            return string.Empty;

        if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return url.Substring(8);

        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return url.Substring(7);

        return url;
    }

    /// <summary>Ссылки на внешние публикации: кнопка и хост под ней.</summary>
    private void AddLinks(QuestCampaign campaign)
    {
        // A null list adds nothing. Each link gets a button with the server's label and a caption
        // with its host from ContentUrl.HostOf; an empty host caption is hidden by the layout.
        if (campaign.Links is null)
            return;

        foreach (var link in campaign.Links)
        {
            var captured = link;
            var button = BodyButton(link.Label);

            var number = _linkButtons.Count + 1;
            button.Click += (_, _) => OpenLink(captured, number);
            _card.Controls.Add(button);
            _linkButtons.Add(button);

            var host = ContentUrl.HostOf(link.Url);
            var view = BodyCaption(host ?? string.Empty);
            _card.Controls.Add(view);
            _linkHosts.Add(view);
        }
    }

    private void OpenLink(QuestLink link, int number)
    {
        // The click is counted before the preview check, so preview clicks still reach
        // MetricClick. Outside preview, a non-empty text returned by ContentLinkOpen.OpenOrCopy is
        // shown in the warning colour.
        if (link is null)
            return;
        NoteClick("quest_link", number);

        if (_preview)
        {
            ShowResult("Предпросмотр интерфейса: браузер не открываем.", Brand.TextMuted);
            return;
        }

        var note = ContentLinkOpen.OpenOrCopy(link.Url);
        if (note.Length > 0)
            ShowResult(note, Brand.Warn);
    }

    /// <summary>
    /// Копирует в буфер обмена ссылку или код из поля списка.
    /// </summary>
    private void OnFriendsCopyLink()
    {
        // Copies whatever the field shows: the referral link, the code when there is no link, or
        // in Fallback mode the address found in the campaign text. An empty field does nothing.
        var model = _friends.Model;
        var text = model.FieldText;
        if (string.IsNullOrEmpty(text))
            return;

        // Fallback copies are counted as ordinary campaign link copies and do not raise
        // ReferralShared, since no referral state is involved.
        var fallback = _friendsMode == FriendsMode.Fallback;
        if (fallback)
        {
            NoteClick("quest_copy_link", 1);
        }
        else
        {
            NoteClick(model.FieldIsLink ? "referral_copy_link" : "referral_copy_code");
            Raise(ReferralShared);
        }

        var copied = CopyToClipboard(text, fallback
            ? "quest_link"
            : model.FieldIsLink ? "referral_link" : "referral_code");
        // The error text is set only on failure and cleared on success. The confirmation flag is
        // not touched on failure, so an earlier confirmation can keep showing until its timer runs
        // out.
        _copyError = copied ? null : fallback ? CopyLinkFailed : "Не удалось скопировать — выделите текст и нажмите Ctrl+C";

        // Подпись «скопировано» через 2 секунды возвращается таймером.
        if (copied)
        {
            _linkCopied = true;
            RestartCopiedTimer(ref _linkCopiedTimer, () => _linkCopied = false);
        }

        RefreshFriends();
    }

    /// <summary>
    /// Копирует в буфер обмена код приглашения.
    /// </summary>
    private void OnFriendsCopyCode()
    {
        // The code is offered separately only when the field shows the link, because
        // FriendsModelNow leaves Code null otherwise.
        var code = _friends.Model.Code;
        if (string.IsNullOrEmpty(code))
            return;

        NoteClick("referral_copy_code");
        Raise(ReferralShared);
        var copied = CopyToClipboard(code, "referral_code");
        _copyError = copied ? null : "Не удалось скопировать — выделите текст и нажмите Ctrl+C";

        if (copied)
        {
            _codeCopied = true;
            RestartCopiedTimer(ref _codeCopiedTimer, () => _codeCopied = false);
        }

        RefreshFriends();
    }

    /// <summary>Кладёт текст в буфер обмена. В предпросмотре ничего не кладёт и считает успехом.</summary>
    private bool CopyToClipboard(string text, string what)
    {
        // The "what" tag only labels the log line written on failure.
        if (_preview)
            return true;

        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            // Буфер держала другая программа.
            AppLog.Write("copy " + what + " failed: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Перезапуск 2-секундного таймера сброса подтверждения.</summary>
    private void RestartCopiedTimer(ref Timer timer, Action reset)
    {
        // The timer is created once for each field passed by ref and then reused. Its Tick reads
        // the reset action from Tag, so each call installs the latest action. Stop then Start
        // restarts the full 2 seconds, so two clicks 1.5 s apart keep the confirmation up for 3.5
        // s in total.
        if (timer is null)
        {
            timer = new Timer { Interval = 2000 };
            var own = timer;
            own.Tick += (_, _) =>
            {
                // Stopping first makes each run fire once. After disposal, the reset and the
                // redraw are skipped.
                own.Stop();
                if (IsDisposed)
                    return;
                (own.Tag as Action)?.Invoke();
                RefreshFriends();
            };
        }

        timer.Tag = reset;
        timer.Stop();
        timer.Start();
    }

    /// <summary>
    /// Привязка кода приглашения из поля ввода.
    /// </summary>
    private void OnFriendsBind(string raw)
    {
        // A second submit while a claim is in flight is ignored.
        if (_bindBusy)
            return;

        // The user's own code is upper-cased invariantly and compared ordinally with the parsed
        // code. Invalid input or the user's own code is refused locally with a metric and an
        // error, and nothing is sent.
        var input = InviteCodeInput.Parse(raw);
        // Свой код на сервер не шлют.
        var own = _referral?.Code is null ? null : _referral.Code.ToUpperInvariant();
        if (!input.IsValid || (own is not null && string.Equals(input.Code, own, StringComparison.Ordinal)))
        {
            var invalid = !input.IsValid;
            NoteClick("referral_bind", 0, invalid ? "invalid" : "self_invite");
            _bindError = invalid ? "Код записан с ошибкой — проверьте его" : "Это ваш собственный код";
            RefreshFriends();
            return;
        }

        // The field is rewritten with the parsed code, so the user sees exactly the form that is
        // sent.
        _friends.BindInput = input.Code;
        _bindError = null;
        // The handler is read into a local first, so the null test and the call use the same
        // delegate.
        var claim = ReferralClaimRequested;
        if (claim is null)
        {
            // Обработчика нет: иначе поле осталось бы занятым навсегда.
            ApplyClaimResult(ReferralClaimResult.Unavailable());
            return;
        }
        // Busy is set and the list redrawn before the handler runs. A handler that answers
        // synchronously through ApplyClaimResult therefore clears the busy state after it was set,
        // not before.
        _bindBusy = true;
        RefreshFriends();
        claim(input.Code);
    }

    /// <summary>Поля формы отчёта: подпись, рамка с полем ввода и строка подсказки под ним.</summary>
    private void BuildFields(List<QuestField> fields, bool enabled)
    {
        // Each field adds one entry to every parallel list, in field order, so index i names the
        // same field in every list.
        foreach (var field in fields)
        {
            _fields.Add(field);

            // Positions here are provisional; LayoutForm sets the final bounds on every layout.
            var label = Caption(field.Label, new Rectangle(S(24), 0, S(520), 20),
                Brand.FontBody, Brand.Text, ContentAlignment.MiddleLeft);
            _formTile.Controls.Add(label);
            _fieldLabels.Add(label);

            // Фокус и ошибка окрашивают рамку вокруг поля.
            var frame = new Card
            {
                Padding = new Padding(S(FieldPadX), S(FieldPadY), S(FieldPadX), S(FieldPadY)),
                Location = new Point(S(24), 0),
                Width = S(520),
                ShowShadow = false,
                ShadowSpread = 0,
                InnerPad = 0,
                CornerRadius = FieldPadY,
                BorderColor = Brand.Inset,
                SurfaceColor = Brand.Inset,
                BackColor = Brand.Surface,
            };
            _formTile.Controls.Add(frame);
            _fieldFrames.Add(frame);

            // Черновик этой сессии: перерисовка не теряет ввод.
            var multiline = field.Kind == QuestFieldKind.Multiline;
            // A value typed earlier in this window session under the same key is restored, so a
            // rebuild after an error or a reload keeps the input.
            if (!_draft.TryGetValue(field.Key, out var initial))
                initial = string.Empty;

            // Only single-line fields with a placeholder get cue text inside the box. Multiline
            // fields show their placeholder as the hint under the box instead (see HintFor).
            var box = multiline || string.IsNullOrEmpty(field.Placeholder)
                ? new TextBox()
                : new CueTextBox { Cue = field.Placeholder };
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Brand.Inset;
            box.ForeColor = Brand.Text;
            box.Font = Brand.FontBody;
            box.Multiline = multiline;
            box.AcceptsReturn = multiline;
            box.ScrollBars = ScrollBars.None;
            box.MaxLength = field.MaxLen;
            box.Text = initial;
            box.Enabled = enabled;
            // The box sits inside the frame's padding. A multiline box has a fixed height of about
            // six lines, a single-line box takes its preferred height, and the frame grows to the
            // box height plus padding on both sides.
            box.Bounds = new Rectangle(S(FieldPadX), S(FieldPadY),
                frame.Width - S(FieldPadX) * 2, multiline ? S(MultilineHeight) : box.PreferredHeight);
            frame.Controls.Add(box);
            frame.Height = box.Height + S(FieldPadY) * 2;
            _fieldBoxes.Add(box);

            var target = frame;
            // The frame's index is captured so Leave can restore the red border while the line
            // under this field still shows an error.
            var index = _fieldFrames.Count - 1;
            box.Enter += (_, _) =>
            {
                target.BorderColor = Brand.Accent;
                target.Invalidate();
            };
            box.Leave += (_, _) =>
            {
                target.BorderColor = FrameBorder(index);
                target.Invalidate();
            };

            var captured = field;
            var input = box;
            // Every keystroke updates the draft. ApplyFromServer clears the draft only when the
            // participation leaves the started state.
            box.TextChanged += (_, _) => _draft[captured.Key] = input.Text;

            // Строка под полем: подсказка, пока сервер не отказал.
            var hint = Caption(HintFor(field), new Rectangle(S(24), 0, S(520), 16),
                Brand.FontBodySmall, Brand.TextSubtle, ContentAlignment.MiddleLeft);
            _formTile.Controls.Add(hint);
            _fieldErrors.Add(hint);
        }
    }

    /// <summary>Подсказка под многострочным полем: у однострочного она стоит внутри поля.</summary>
    private static string HintFor(QuestField field)
        => field is not null && field.Placeholder is not null &&
            field.Kind == QuestFieldKind.Multiline
            ? field.Placeholder
            : string.Empty;

    /// <summary>Цвет рамки поля без фокуса: красный при ошибке, иначе обычный.</summary>
    private Color FrameBorder(int index)
        => index >= 0 && index < _fieldErrors.Count &&
            _fieldErrors[index].ForeColor == Brand.Danger
                ? Brand.Danger
                : Brand.Inset;

    /// <summary>
    /// Ошибки под полями по ключу поля; у полей без ошибки — снова подсказка.
    /// </summary>
    private void ShowFieldErrors(Dictionary<string, string> errors)
    {
        // A null dictionary turns all errors back into hints. Fields are matched by key, so server
        // errors for keys not in the form are ignored, and QuestReport.ErrorText turns each code
        // into text. Layout runs afterwards because an error line may differ in height from the
        // hint it replaces.
        for (var j = 0; j < _fields.Count && j < _fieldErrors.Count; j++)
        {
            var field = _fields[j];
            if (errors is not null &&
                field?.Key is not null &&
                errors.TryGetValue(field.Key, out var code))
            {
                _fieldErrors[j].Text = QuestReport.ErrorText(code);
                _fieldErrors[j].ForeColor = Brand.Danger;
                _fieldFrames[j].BorderColor = Brand.Danger;
            }
            else
            {
                _fieldErrors[j].Text = HintFor(field);
                _fieldErrors[j].ForeColor = Brand.TextSubtle;
                _fieldFrames[j].BorderColor = Brand.Inset;
            }

            _fieldFrames[j].Invalidate();
        }

        LayoutContent();
    }

    /// <summary>
    /// Вьюхи тела: подряд идущие абзацы — в одной <see cref="ContentView"/>,
    /// перечень — отдельной <see cref="QuestStepsView"/>.
    /// </summary>
    private void BuildBody(List<BodyPart> parts)
    {
        // Parts [text, text, steps, text] produce a ContentView with two blocks, then a
        // QuestStepsView, then a new ContentView with one block. Resetting view to null after the
        // steps is what starts that new group.
        _bodyParts.Clear();
        _bodyParts.AddRange(parts);

        ContentView view = null;
        List<ContentBlock> blocks = null;
        foreach (var part in parts)
        {
            if (part.Steps is not null)
            {
                view = null;
                var steps = new QuestStepsView(this);
                steps.SetItems(part.Steps);
                _card.Controls.Add(steps);
                _bodyViews.Add(steps);
            }
            else
            {
                if (view is null)
                {
                    view = new ContentView { BackColor = Brand.Surface };
                    blocks = new List<ContentBlock>();
                    _card.Controls.Add(view);
                    _bodyViews.Add(view);
                }

                blocks.Add(part.Block);
                // The same growing list is passed again after each addition, so the view always
                // holds the whole run of paragraphs.
                view.SetBlocks(blocks);
            }
        }
    }

    /// <summary>Убирает собранные блоки; шрифты прежней сборки освобождаются после новой.</summary>
    private void ClearDynamic()
    {
        // Each dynamic control is removed from its tile and disposed. Text boxes are not disposed
        // separately because they are children of the frames disposed here. The lists are cleared
        // only after all the disposal loops, and fonts move to the retired list instead of being
        // disposed now.
        foreach (var view in _bodyViews)
        {
            _card.Controls.Remove(view);
            view.Dispose();
        }

        foreach (var button in _linkButtons)
        {
            _card.Controls.Remove(button);
            button.Dispose();
        }

        foreach (var host in _linkHosts)
        {
            _card.Controls.Remove(host);
            host.Dispose();
        }

        foreach (var button in _copyButtons)
        {
            _card.Controls.Remove(button);
            button.Dispose();
        }

        foreach (var host in _copyHosts)
        {
            _card.Controls.Remove(host);
            host.Dispose();
        }

        foreach (var label in _fieldLabels)
        {
            _formTile.Controls.Remove(label);
            label.Dispose();
        }

        foreach (var frame in _fieldFrames)
        {
            _formTile.Controls.Remove(frame);
            frame.Dispose();
        }

        foreach (var error in _fieldErrors)
        {
            _formTile.Controls.Remove(error);
            error.Dispose();
        }

        foreach (var part in _reportParts)
        {
            _reportTile.Controls.Remove(part);
            part.Dispose();
        }

        _bodyViews.Clear();
        _bodyParts.Clear();
        _linkButtons.Clear();
        _linkHosts.Clear();
        _copyButtons.Clear();
        _copyHosts.Clear();
        _fieldLabels.Clear();
        _fieldFrames.Clear();
        _fieldBoxes.Clear();
        _fieldErrors.Clear();
        _fields.Clear();
        _reportParts.Clear();
        _retiredFonts.AddRange(_ownedFonts);
        _ownedFonts.Clear();
    }

    private void ReleaseRetiredFonts()
    {
        // Runs after BuildBody, so the previous build's fonts are disposed only once the new body
        // exists with its own fonts.
        foreach (var font in _retiredFonts)
            font.Dispose();
        _retiredFonts.Clear();
    }

    /// <summary>Текст, вид и оформление кнопки действия.</summary>
    private void SetActionButton()
    {
        // With no action the text is left as it was, and the button is hidden further down.
        // Support is drawn quiet and Retry secondary; every other action is primary until the
        // campaign's CTA style overrides it.
        switch (_action)
        {
            case QuestAction.Retry:
                _actionButton.Text = RetryButton;
                break;
            case QuestAction.Start:
                _actionButton.Text = StartButton;
                break;
            case QuestAction.Submit:
                _actionButton.Text = SubmitButton;
                break;
            case QuestAction.Support:
                _actionButton.Text = SupportButton;
                break;
            case QuestAction.SignIn:
                _actionButton.Text = SignInButton;
                break;
        }

        _actionButton.Kind = _action == QuestAction.Support
            ? FlatButtonKind.Quiet
            : _action == QuestAction.Retry ? FlatButtonKind.Secondary : FlatButtonKind.Primary;

        // В резервном режиме кнопка кампании только подписывается её текстом, без оформления.
        if (_friendsMode == FriendsMode.Fallback &&
            (_action == QuestAction.Start || _action == QuestAction.Submit))
        {
            // In Fallback mode all overrides are cleared, only the campaign's button text is
            // taken, and the kind is forced to outline.
            ApplyCta(null);
            var cta = CtaFor(_action);
            if (cta?.Text is not null)
                _actionButton.Text = cta.Text;
            _actionButton.Kind = FlatButtonKind.Outline;
        }
        else
        {
            ApplyCta(CtaFor(_action));
        }

        // While busy, the button stays visible but is disabled and shows its busy state.
        _actionButton.Visible = _action != QuestAction.None;
        _actionButton.Enabled = !_busy;
        _actionButton.Busy = _busy;
    }

    private QuestCtaStyle CtaFor(QuestAction action)
    {
        // Start and Submit each have their own style; every other action gets none and keeps the
        // plain look.
        var cta = _snapshot?.Campaign?.Cta;
        if (cta is null)
            return null;
        if (action == QuestAction.Start)
            return cta.Start;
        return action == QuestAction.Submit ? cta.Submit : null;
    }

    /// <summary>Оформление кнопки из кампании: размер, текст, вид, цвета при читаемом контрасте и анимация.</summary>
    private void ApplyCta(QuestCtaStyle cta)
    {
        // All overrides are reset first, so a style from a previous state or campaign never stays
        // on the shared button.
        _actionButton.AccentFill = Color.Empty;
        _actionButton.AccentText = Color.Empty;
        _actionButton.SetMotion(QuestAnim.None, 0, 0);
        _actionButton.Font = Brand.FontButton;
        _ctaLarge = false;
        if (cta is null)
            return;

        // A large CTA switches to the medium title font, and LayoutContent then gives the button
        // 52 instead of 44 units of height.
        _ctaLarge = cta.Size == QuestCtaSize.Lg;
        if (_ctaLarge)
            _actionButton.Font = Brand.FontTitleMedium;

        if (cta.Text is not null)
            _actionButton.Text = cta.Text;

        switch (cta.Kind)
        {
            case QuestCtaKind.Tonal:
                _actionButton.Kind = FlatButtonKind.Tonal;
                break;
            case QuestCtaKind.Outlined:
                _actionButton.Kind = FlatButtonKind.Outline;
                break;
            default:
                _actionButton.Kind = FlatButtonKind.Primary;
                break;
        }

        // The fill is applied only when some text colour is readable on it, and the chosen text
        // colour itself is set only for the filled kind. If no colour is readable, both are
        // dropped and the low contrast is logged.
        if (cta.Bg != -1)
        {
            var fill = FromRgb(cta.Bg);
            var text = PickCtaText(cta, cta.Bg);
            if (text is not null)
            {
                _actionButton.AccentFill = fill;
                if (cta.Kind == QuestCtaKind.Filled)
                    _actionButton.AccentText = text.Value;
            }
            else
                NoteLowContrast("cta.bg");
        }

        // Animation runs only when one is set and the repeat count is non-zero; a zero count
        // leaves the button still.
        if (cta.Anim != QuestAnim.None && cta.Repeat != 0)
            _actionButton.SetMotion(cta.Anim, cta.PeriodMs, cta.Repeat);
    }

    /// <summary>Цвет текста кнопки на заданном фоне: свой, белый или тёмный; null — ни один не читается.</summary>
    private Color? PickCtaText(QuestCtaStyle cta, int fillRgb)
    {
        // The order of preference is the campaign's own text colour if readable on the fill, then
        // white, then the dark 0x14171F. It returns null when none is readable.
        if (cta.Fg != -1)
        {
            if (QuestContrast.Readable(cta.Fg, fillRgb))
                return FromRgb(cta.Fg);
            NoteLowContrast("cta.fg");
        }

        if (QuestContrast.Readable(0xFFFFFF, fillRgb))
            return Color.White;

        if (!QuestContrast.Readable(0x14171F, fillRgb))
            return null;

        return FromRgb(0x14171F);
    }

    private void OnActionClick()
    {
        // Clicks during a request are ignored. Start and Submit each count their own slug and the
        // shared CTA slug before doing anything else.
        if (_busy)
            return;

        switch (_action)
        {
            case QuestAction.Retry:
                Raise(ReloadRequested);
                ShowResult(LoadingText, Brand.TextMuted);
                break;
            case QuestAction.Start:
                NoteClick("quest_start");
                NoteClick("quest_cta");
                BeginStart();
                break;
            case QuestAction.Submit:
                NoteClick("quest_submit");
                NoteClick("quest_cta");
                BeginSubmit();
                break;
            case QuestAction.Support:
                NoteClick("quest_support");
                Raise(SupportRequested);
                // The form closes right after the event, handing the user over to support.
                Close();
                break;
            case QuestAction.SignIn:
                Raise(SignInRequested);
                break;
        }
    }

    /// <summary>Начало участия: запрос в фоне, ответ — новым снимком.</summary>
    private void BeginStart()
    {
        // With no campaign, no api, or in preview mode this does nothing. A missing token instead
        // triggers a rebuild, which then shows the sign-in note and action.
        var campaign = _snapshot?.Campaign;
        if (campaign is null || _api is null || _preview)
            return;

        // The id and the token are read on the UI thread and captured, so the worker never touches
        // form fields.
        var questId = campaign.Id;
        var token = SafeToken();
        if (string.IsNullOrEmpty(token))
        {
            RebuildAll();
            return;
        }

        // The busy note is empty, so the result line disappears while the start request runs.
        SetBusy(true, string.Empty);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var snapshot = _api.Start(token, questId);
                AppLog.Write("quest_start ok");
                // Success goes through OnUi to ApplyFromServer; if the window closed in the
                // meantime, OnUi drops it.
                OnUi(() => ApplyFromServer(snapshot));
            }
            catch (Exception ex)
            {
                // The failure text and the reload decision are worked out on the worker. A 404 or
                // 409 also asks the app to reload the snapshot.
                var text = FailureFor(ex, "quest_start");
                var reload = NeedsReload(ex);
                OnUi(() =>
                {
                    SetBusy(false, text);
                    if (reload)
                        Raise(ReloadRequested);
                });
            }
        });
    }

    /// <summary>Отправка отчёта: сначала местная проверка полей, затем запрос в фоне.</summary>
    private void BeginSubmit()
    {
        var campaign = _snapshot?.Campaign;
        var participation = _snapshot?.Participation;
        // Needs both a campaign and a participation, because the attempt number comes from the
        // participation.
        if (campaign is null || participation is null || _api is null || _preview)
            return;

        // Local validation runs before any network call. If it finds errors, the fields are
        // marked, a summary is shown, and nothing is sent.
        var values = CollectValues();
        var errors = QuestReport.Check(campaign.Fields, values);
        if (errors.Count > 0)
        {
            AppLog.Write("quest_submit local_invalid fields=" + errors.Count.ToString(CultureInfo.InvariantCulture));
            ShowFieldErrors(errors);
            ShowResult("Проверьте выделенные поля.", Brand.Danger);
            return;
        }

        // Clearing earlier marks before sending keeps stale errors off fields that now pass.
        ShowFieldErrors(null);
        var questId = campaign.Id;
        var attempt = participation.Attempt;
        var token = SafeToken();
        if (string.IsNullOrEmpty(token))
        {
            RebuildAll();
            return;
        }

        SetBusy(true, SendingText);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var snapshot = _api.Submit(token, questId, attempt, values);
                AppLog.Write("quest_submit ok");
                OnUi(() => ApplyFromServer(snapshot));
            }
            catch (Exception ex)
            {
                var text = FailureFor(ex, "quest_submit");
                // Field errors from the server, if any, come from the QuestApiException and are
                // shown under the matching fields after busy is cleared.
                var fields = (ex as QuestApiException)?.Fields;
                var reload = NeedsReload(ex);
                OnUi(() =>
                {
                    SetBusy(false, text);
                    if (fields is not null)
                        ShowFieldErrors(fields);
                    if (reload)
                        Raise(ReloadRequested);
                });
            }
        });
    }

    private Dictionary<string, string> CollectValues()
    {
        // Values are trimmed and fields without a key are left out; if two fields share a key, the
        // later one wins.
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var j = 0; j < _fields.Count && j < _fieldBoxes.Count; j++)
        {
            var field = _fields[j];
            if (field is not null && !string.IsNullOrEmpty(field.Key))
                values[field.Key] = (_fieldBoxes[j].Text ?? string.Empty).Trim();
        }

        return values;
    }

    /// <summary>Новый снимок от сервера; черновик полей сбрасывается, когда участие ушло дальше.</summary>
    private void ApplyFromServer(QuestSnapshot snapshot)
    {
        // Busy is cleared before the rebuild so SetActionButton enables the button again. The
        // draft survives a response that leaves the participation started, and also a null
        // snapshot or participation.
        _busy = false;
        _snapshot = snapshot;
        _loadError = null;
        if (snapshot?.Participation is not null && snapshot.Participation.State != QuestState.Started)
            _draft.Clear();
        _resultLine.Text = string.Empty;
        RebuildAll();
        // SnapshotChanged fires after the rebuild, so handlers already see the new Snapshot value.
        SnapshotChanged?.Invoke(snapshot);
    }

    private static string FailureFor(Exception ex, string logPrefix)
    {
        // Quest API errors use QuestApi.FailureText. Other API errors give a session message for
        // HTTP 401 and a generic retry text otherwise, and any other exception gives the generic
        // text. Each path logs the code or the exception type under the given prefix.
        if (ex is QuestApiException questError)
        {
            AppLog.Write(logPrefix + " " + questError.Code);
            return QuestApi.FailureText(questError);
        }

        if (ex is ApiException apiError)
        {
            AppLog.Write(logPrefix + " " + apiError.Code);
            return apiError.StatusCode == 401
                ? "Сессия недействительна. Переподключитесь в главном окне."
                : "Не получилось, попробуйте позже";
        }

        AppLog.Write(logPrefix + " " + ex.GetType().Name);
        return "Не получилось, попробуйте позже";
    }

    /// <summary>Акция не найдена или её состояние сменилось — снимок нужно перезагрузить.</summary>
    private static bool NeedsReload(Exception ex)
        => ex is QuestApiException api && (api.Status == 404 || api.Status == 409);

    /// <summary>
    /// Uses the same guards as HasSession, but returns the token itself for the request.
    /// </summary>
    private string SafeToken()
    {
        if (_token is null)
            return null;
        try
        {
            return _token();
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void SetBusy(bool busy, string note)
    {
        // The note is shown muted while busy and in the danger colour otherwise; an empty note
        // hides the result line.
        _busy = busy;
        SetActionButton();
        ShowResult(note, busy ? Brand.TextMuted : Brand.Danger);
    }

    private void NoteClick(string slug)
        => NoteClick(slug, 0);

    private void NoteClick(string slug, int linkNumber)
        => NoteClick(slug, linkNumber, null);

    /// <summary>Учёт нажатия: счётчик в настройках (кроме предпросмотра) и событие метрики.</summary>
    private void NoteClick(string slug, int linkNumber, string result)
    {
        // The per-slug counter lives in AppSettings. It is bumped through a ref copy and written
        // back. Preview clicks leave it alone and send no "n" value. The counter moves even when
        // nobody subscribes to MetricClick.
        var count = 0;
        if (!_preview)
        {
            var clicks = AppSettings.QuestClicks;
            count = QuestClickCounter.Bump(ref clicks, slug);
            AppSettings.QuestClicks = clicks;
        }

        var handler = MetricClick;
        if (handler is null)
            return;

        // Copying the second task link in the started state sends slug "quest_copy_link" with
        // questId, rev, the state from QuestApi.StateWire, i = 2, and n set to the stored count
        // when it is above zero.
        var campaign = _snapshot?.Campaign;
        var participation = _snapshot?.Participation;
        var data = new Dictionary<string, string>(StringComparer.Ordinal);
        if (campaign is not null)
        {
            data["questId"] = campaign.Id ?? string.Empty;
            data["rev"] = campaign.Rev.ToString(CultureInfo.InvariantCulture);
        }

        if (participation is not null)
            data["state"] = QuestApi.StateWire(participation.State);
        if (linkNumber > 0)
            data["i"] = linkNumber.ToString(CultureInfo.InvariantCulture);
        if (result is not null)
            data["result"] = result;
        if (count > 0)
            data["n"] = count.ToString(CultureInfo.InvariantCulture);

        handler(slug, data);
    }

    private void ShowResult(string text, Color color)
    {
        // A null text empties and hides the line. Every call lays the column out again, because
        // the line's height may change.
        _resultLine.ForeColor = color;
        _resultLine.Text = text ?? string.Empty;
        LayoutContent();
    }

    /// <summary>
    /// Before the handle exists the value is returned unscaled; once it exists, every layout pass
    /// scales each value through Dpi.Scale.
    /// </summary>
    private int S(int value)
        => IsHandleCreated ? Dpi.Scale(this, value) : value;

    /// <summary>
    /// Раскладка тела плитки условий: блоки текста, кнопки копирования и ряд ссылок.
    /// </summary>
    private int LayoutBody(int column)
    {
        // At 96 DPI with a 568 column, the indent is 24 and the inner width 520. Views are stacked
        // 12 apart; copy buttons follow 16 after the text and 8 apart; the link row follows 16
        // below anything before it. The returned height includes the bottom indent and becomes the
        // card height.
        var indent = S(24);
        var inner = Math.Max(1, column - indent * 2);
        var y = indent;
        for (var i = 0; i < _bodyViews.Count; i++)
        {
            if (i > 0)
                y += S(FieldPadY);

            var view = _bodyViews[i];
            int height;
            // Steps views size themselves through Arrange; content views are measured at the inner
            // width and never made shorter than one pixel.
            if (view is QuestStepsView steps)
                height = steps.Arrange(inner);
            else
            {
                var content = (ContentView)view;
                content.Width = inner;
                height = Math.Max(1, content.Measure(inner));
            }

            view.SetBounds(indent, y, inner, height);
            y += height;
        }

        for (var i = 0; i < _copyButtons.Count; i++)
        {
            y += i == 0 ? (_bodyViews.Count > 0 ? S(16) : 0) : S(8);
            y = LayoutBodyButton(_copyButtons[i], _copyHosts[i], indent, inner, y);
        }

        if (_linkButtons.Count > 0)
        {
            y += _bodyViews.Count > 0 || _copyButtons.Count > 0 ? S(16) : 0;
            y = LayoutLinkRow(indent, inner, y);
        }

        return y + indent;
    }

    /// <summary>
    /// Кнопки ссылок в строку с переносом; под каждой — хост, не шире кнопки.
    /// </summary>
    private int LayoutLinkRow(int pad, int inner, int y)
    {
        const int Gap = 8;
        const int Caption = 4;

        // Buttons flow left to right and wrap. A button's width is its label plus 16 on each side,
        // widened to fit its host caption plus 4 on each side, then capped at the inner width.
        // With inner 520 and three 200-wide buttons, the first two sit at x 24 and 232. The third,
        // at 440, would end at 640, past 544, so it wraps to x 24 on a new row 8 below the tallest
        // block.
        var x = pad;
        var top = y;
        var blockHeight = 0;
        var height = S(36);

        for (var i = 0; i < _linkButtons.Count; i++)
        {
            var button = _linkButtons[i];
            var host = _linkHosts[i];

            var showHost = host.Text.Length > 0;
            var width = G2.TextWidth(this,button.Text, button.Font) + S(16) * 2;
            if (showHost)
                width = Math.Max(width, G2.TextWidth(this,host.Text, Brand.FontBodySmall) + S(4) * 2);
            width = Math.Min(inner, width);

            // Не помещается — на новую строку.
            if (x > pad && x + width > pad + inner)
            {
                // The x > pad test keeps the first button of a row on that row even if it would
                // overflow.
                x = pad;
                top += blockHeight + S(8);
                blockHeight = 0;
            }

            button.SetBounds(x, top, width, height);

            var blockBottom = height;
            host.Visible = showHost;
            if (showHost)
            {
                var hostHeight = host.Arrange(width);
                host.SetBounds(x, top + height + S(Caption), width, hostHeight);
                blockBottom += S(Caption) + hostHeight;
            }

            // The row height is that of the tallest button-plus-caption block, so a caption under
            // one button pushes the whole next row down.
            blockHeight = Math.Max(blockHeight, blockBottom);
            x += width + S(Gap);
        }

        return top + blockHeight;
    }

    /// <summary>Кнопка во всю ширину и подпись под ней.</summary>
    private int LayoutBodyButton(FlatButton button, G2Text host, int pad, int inner, int y)
    {
        // Copy buttons take the full inner width; the caption goes 4 below the button and is
        // hidden when empty.
        button.SetBounds(pad, y, inner, S(36));
        y += S(36);

        var showHost = host.Text.Length > 0;
        host.Visible = showHost;
        if (showHost)
        {
            y += S(4);
            var hostHeight = host.Arrange(inner);
            host.SetBounds(pad, y, inner, hostHeight);
            y += hostHeight;
        }

        return y;
    }

    /// <summary>
    /// Раскладка плитки формы: подпись, рамка с полем и строка подсказки или ошибки.
    /// </summary>
    private int LayoutForm(int column)
    {
        // Fields are spaced 16 apart. Each field is its label at measured height, a gap of 8, the
        // frame at the height set in BuildFields, and then the hint or error 4 below if it is
        // non-empty. The box width follows the inner width minus the frame padding.
        var indent = S(24);
        var inner = Math.Max(1, column - indent * 2);
        var y = indent;
        for (var i = 0; i < _fieldBoxes.Count; i++)
        {
            if (i > 0)
                y += S(FieldPadY + 4);

            var labelHeight = LineHeight(_fieldLabels[i], Brand.FontBody, inner);
            _fieldLabels[i].SetBounds(indent, y, inner, labelHeight);
            y += labelHeight + S(8);
            var frame = _fieldFrames[i];
            frame.SetBounds(indent, y, inner, frame.Height);
            _fieldBoxes[i].Width = Math.Max(1, inner - S(FieldPadX) * 2);
            y += frame.Height;

            var error = _fieldErrors[i];
            var showError = error.Text.Length > 0;
            error.Visible = showError;
            if (showError)
            {
                var errorHeight = LineHeight(error, Brand.FontBodySmall, inner);
                error.SetBounds(indent, y + S(4), inner, errorHeight);
                y += S(4) + errorHeight;
            }
        }

        return y + indent;
    }

    /// <summary>Высота подписи по тексту, не меньше одной строки.</summary>
    private int LineHeight(Label label, Font font, int width)
        => Math.Max(S(16), ContentView.MeasureTextFor(this,label.Text, font, width));

    /// <summary>Показывает или прячет блок колонки и помечает его в Tag для <see cref="ColumnParts"/>.</summary>
    private static void Place(Control control, bool shown)
    {
        // Tag mirrors the decided visibility so ColumnParts can report it even while a parent is
        // hidden, when WinForms returns false from Visible.
        control.Visible = shown;
        control.Tag = shown;
    }

    /// <summary>Раскладка колонки сверху вниз и высота окна по ней.</summary>
    private void LayoutContent()
    {
        // Spacing at 96 DPI: the heading sits at 8, the pills 16 below it and the scale 24 below
        // them. The first block after that gets 24 when the scale is shown and 32 otherwise, and
        // each later block gets 16. The button gets 32 if it comes first, otherwise 24; the note
        // and the result line get 12 each.
        if (_card is null)
            return;

        var column = S(568);
        var left = S(G2.ColumnLeft(WindowWidth,568));
        var y = S(8);

        var heading = _heading.Arrange(column);
        _heading.SetBounds(left, y, column, heading);
        y += heading;

        var showPills = !_pills.IsEmpty;
        Place(_pills, showPills);
        if (showPills)
        {
            y += S(16);
            var pills = _pills.Arrange(column);
            _pills.SetBounds(left, y, column, pills);
            y += pills;
        }

        Place(_progress, _progressShown);
        if (_progressShown)
        {
            y += S(24);
            var progress = _progress.Arrange(column);
            _progress.SetBounds(left, y, column, progress);
            y += progress;
        }

        var firstBlock = true;

        int Space()
        {
            // Space consumes the first-block flag, so only one block ever gets the larger gap.
            var value = firstBlock ? S(_progressShown ? 24 : 32) : S(16);
            firstBlock = false;
            return value;
        }

        var showState = _stateLine.Text.Length > 0;
        Place(_stateLine, showState);
        if (showState)
        {
            y += Space();
            var state = _stateLine.Arrange(column);
            _stateLine.SetBounds(left, y, column, state);
            y += state;
        }

        if (_friends is not null)
        {
            // Пока список загружается, места он не занимает.
            var friends = _friendsMode is not null && _friendsMode != FriendsMode.Loading;
            // In Loading mode the list is marked shown but gets no bounds and no space; the state
            // line carries the loading text instead.
            Place(_friends, _friendsMode is not null);
            if (friends)
            {
                y += Space();
                // Bounds are set with the old height first so Arrange works at the column width;
                // the height it returns is then applied.
                _friends.SetBounds(left, y, column, _friends.Height);
                var friendsHeight = _friends.Arrange(column);
                _friends.Height = friendsHeight;
                y += friendsHeight;
            }
        }

        Place(_statusTile, _statusShown);
        if (_statusShown)
        {
            y += Space();
            var state = _statusTile.Arrange(column);
            _statusTile.SetBounds(left, y, column, state);
            y += state;
        }

        // The conditions tile is shown when it holds any text view, copy button or link button.
        var showForm = _bodyViews.Count > 0 || _copyButtons.Count > 0 || _linkButtons.Count > 0;
        Place(_card, showForm);
        if (showForm)
        {
            y += Space();
            var form = LayoutBody(column);
            _card.SetBounds(left, y, column, form);
            y += form;
        }

        var showFields = _fieldBoxes.Count > 0;
        Place(_formTile, showFields);
        if (showFields)
        {
            y += Space();
            var form = LayoutForm(column);
            _formTile.SetBounds(left, y, column, form);
            y += form;
        }

        var showReport = _reportParts.Count > 0;
        Place(_reportTile, showReport);
        if (showReport)
        {
            y += Space();
            var report = LayoutReport(column);
            _reportTile.SetBounds(left, y, column, report);
            y += report;
        }

        var showAction = _action != QuestAction.None;
        Place(_actionButton, showAction);
        if (showAction)
        {
            y += firstBlock ? S(32) : S(24);
            firstBlock = false;
            var width = Math.Min(column, S(312));
            var height = S(_ctaLarge ? 52 : 44);
            // The button is at most 312 wide and is centred in the column.
            _actionButton.SetBounds(left + (column - width) / 2, y, width, height);
            y += height;
        }

        var showNote = _note.Text.Length > 0;
        Place(_note, showNote);
        if (showNote)
        {
            y += S(12);
            var note = _note.Arrange(column);
            _note.SetBounds(left, y, column, note);
            y += note;
        }

        var showResult = _resultLine.Text.Length > 0;
        Place(_resultLine, showResult);
        if (showResult)
        {
            y += S(12);
            var resultLine = _resultLine.Arrange(column);
            _resultLine.SetBounds(left, y, column, resultLine);
            y += resultLine;
        }

        // The content height includes a 12 bottom margin; the scroll host uses it to decide how
        // far it can scroll.
        var content = y + S(12);
        G2.SetContentHeight(_scroll, content);

        // The window height is 44 above the content plus the padding on both sides, capped at
        // MaxWindowHeight. At 96 DPI, content of 500 gives 546, while content of 800 gives 846,
        // which is capped to 672, and the rest scrolls.
        var windowHeight = S(44) + content + Padding.Vertical;
        ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), windowHeight));
    }

    /// <summary>
    /// Отчёт о заявке: заголовок, затем пары «подпись — значение». Внутри пары
    /// отступ меньше, чем между парами.
    /// </summary>
    private int LayoutReport(int column)
    {
        // The parts run title, label, value, label, value. Gaps before indexes 1 and 3 (labels)
        // are 12 and before 2 and 4 (values) are 4, so each pair sits together while the pairs
        // stand apart.
        const int GapInFrame = 4;
        const int GapBefore = 12;

        var pad = S(24);
        var inner = Math.Max(1, column - pad * 2);
        var y = pad;
        for (var i = 0; i < _reportParts.Count; i++)
        {
            if (i > 0)
                y += i % 2 == 1 ? S(GapBefore) : S(GapInFrame);

            var view = _reportParts[i];
            var height = view.Arrange(inner);
            view.SetBounds(pad, y, inner, height);
            y += height;
        }

        return y + pad;
    }

    protected override void OnLoad(EventArgs e)
    {
        // Rebuilding here, once the handle exists, lets S() scale every value for the monitor, and
        // the layout is redone with those values.
        base.OnLoad(e);
        RebuildAll();

        if (_preview && _previewScrollEnd)
        {
            // Набросок конца прокрутки: прокручиваем один раз после показа окна.
            var roll = new Timer { Interval = 400 };
            // A 400 ms timer fires once, after the window has been shown; the large negative wheel
            // delta scrolls past any content height, landing at the end.
            roll.Tick += (_, _) =>
            {
                roll.Stop();
                roll.Dispose();
                if (!IsDisposed)
                    _scroll.ScrollByWheel(-120_000);
            };
            roll.Start();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Таймеры подтверждения копирования принадлежат окну.
        if (disposing)
        {
            // Timers created by RestartCopiedTimer are disposed along with the form; their Tick
            // also checks IsDisposed in case one fires during closing.
            _linkCopiedTimer?.Dispose();
            _linkCopiedTimer = null;
            _codeCopiedTimer?.Dispose();
            _codeCopiedTimer = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>Колесо мыши над окном прокручивает колонку.</summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // The wheel goes to the scroll host only when the cursor is over it and it actually
        // scrolled; otherwise the base handling runs.
        if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta))
            return;

        base.OnMouseWheel(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // KeyPreview, set in Build, routes Escape here even from a text box; SuppressKeyPress
        // stops the box from handling it as well.
        if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            Close();
        }
    }

    /// <summary>Тонкий контур окна без рамки.</summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // The outline is drawn only for a top-level window, inside the one-pixel padding left by
        // Build.
        if (!TopLevel)
            return;

        using var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35));
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    /// <summary>Переносит исход фоновой работы в поток окна; закрытое окно исход пропускает.</summary>
    private void OnUi(MethodInvoker action)
    {
        // Results from the pool thread are posted with BeginInvoke. A window that is closed,
        // closing or without a handle drops them, and the exceptions a close racing with the post
        // can raise are swallowed.
        if (IsDisposed || Disposing || !IsHandleCreated)
            return;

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

    private void Raise(EventHandler handler)
        => handler?.Invoke(this, EventArgs.Empty);

    private static BodyPart Part(ContentBlock block)
        => new() { Block = block };

    /// <summary>
    /// Paragraph and callout blocks use fixed ids. Paragraphs built here pass a null tone, and
    /// callouts pass "warn" or "info".
    /// </summary>
    private static ContentBlock Paragraph(string text, string tone)
        => new() { Kind = ContentBlockKind.Text, Id = "quest.text", Text = text, Tone = tone };

    private static ContentBlock Callout(string text, string tone)
        => new() { Kind = ContentBlockKind.Callout, Id = "quest.callout", Text = text, Tone = tone };

    /// <summary>
    /// Plain label for field captions and hints. With UseMnemonic off, an ampersand in server text
    /// shows as itself instead of turning into an access-key underline.
    /// </summary>
    private static Label Caption(string text, Rectangle bounds, Font font, Color fore, ContentAlignment align) => new()
    {
        Text = text ?? string.Empty,
        AutoSize = false,
        Bounds = bounds,
        Font = font,
        ForeColor = fore,
        BackColor = Brand.Surface,
        TextAlign = align,
        UseMnemonic = false,
    };

    /// <summary>Шаги шкалы участия.</summary>
    internal static readonly string[] ProgressSteps =
    {
        "Условия", "Заявка", "Проверка", "Награда",
    };

    /// <summary>Элемент тела: <see cref="Block"/> — одиночный блок, <see cref="Steps"/> — перечень.</summary>
    private sealed class BodyPart
    {
        /// <summary>
        /// The code here sets exactly one of the two fields: Part fills Block, AddParagraphs fills
        /// Steps, and BuildBody branches on whether Steps is null.
        /// </summary>
        public ContentBlock Block;
        public List<ContentBlock> Steps;
    }

    /// <summary>Что делает кнопка действия.</summary>
    private enum QuestAction
    {
        /// <summary>
        /// None hides the action button; each other value maps to one button text in
        /// SetActionButton and one branch in OnActionClick.
        /// </summary>
        None,
        Retry,
        Start,
        Submit,
        Support,
        SignIn,
    }
}
