/*
 * Shows a picker of VPN countries plus an Auto choice, and lets the user file a request for a
 * missing country, all on one Card whose controls are created once and shown or hidden per screen.
 * ShowScreen switches between Picker, Request and Done, and every change ends in LayoutContent,
 * which stacks the visible controls top to bottom by hand and sizes the card, the scroll area and,
 * when standalone, the window. UpdateModel swaps in new catalog, ping and choice data, and
 * BuildTiles reconciles the country tiles with it, reusing tiles by code. A send runs
 * RequestSender on the thread pool and hands the outcome back to the UI thread through BeginInvoke
 * into OnSent, which either moves to Done or shows an error line. The form works either as its own
 * window with a title bar, or embedded in a shell whose width is fixed and which reads
 * ContentHeight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Окно «Где подключаться»: список VPN-стран, их готовность и заявка на новую страну.
    /// </summary>
    public sealed class LocationForm : Form
    {
        /// <summary>
        /// Sizes here are design pixels at 96 DPI; layout code passes them through S, which scales
        /// them only once the window handle exists.
        /// </summary>
        private const int WindowWidth = 640;
        private const int Pad = 16;
        private const int CardInset = 22;
        /// <summary>
        /// Caps the window's client height; taller content stays inside the ScrollHost and is
        /// scrolled rather than growing the window.
        /// </summary>
        private const int MaxWindowHeight = 672;
        private const int ColumnGap = 12;
        private const int TileGap = 12;
        private const int AutoTileHeight = 64;
        private const int PillHeight = 30;
        private const int PillPad = 14;
        private const int MarkSize = 24;
        private const int DetailsHeight = 64;
        private const int FieldPadH = 12;
        private const int FieldPadV = 8;

        internal const string Title = "Где подключаться";
        internal const string Lead = "Выберите страну — сервер внутри неё подберём сами.";
        internal const string AutoTitle = "Авто";
        internal const string AutoText = "Самый быстрый и свободный сервер";
        /// <summary>
        /// AutoNowFormat, ExistsFormat and DoneFormat each take one {0} argument, filled with a
        /// country name through string.Format with the invariant culture.
        /// </summary>
        internal const string AutoNowFormat = "Сейчас — {0}";
        internal const string Recommended = "Рекомендуем";
        internal const string DownText = "Временно недоступна";
        internal const string NoReplyText = "Не отвечает у вас";
        internal const string FastestText = "Быстрее всего у вас";
        internal const string RequestOpen = "Нужна другая страна?";
        internal const string RequestOpenText = "Напишите, какую добавить, — сообщим, когда появится";
        internal const string RequestTitle = "Какая страна нужна?";
        internal const string RequestLead =
            "Мы добавляем страны по просьбам. Как только ваша появится — сообщим в программе.";
        internal const string CountryCaption = "Страна";
        internal const string CountryHint = "Например, Япония";
        internal const string ReasonCaption = "Зачем она нужна";
        internal const string DetailsOptional = "Подробнее (по желанию)";
        internal const string DetailsRequired = "Расскажите, зачем нужна страна";
        internal const string SendText = "Отправить";
        internal const string BackText = "Назад";
        internal const string ExistsFormat = "«{0}» уже есть в списке — выберите страну выше";
        internal const string DoneTitle = "Спасибо, записали";
        internal const string DoneFormat = "Страна «{0}» скоро появится — мы сообщим в программе, как только её добавим.";
        internal const string DoneButton = "Готово";
        internal const string RateLimitedText = "Сегодня заявок уже много — попробуйте завтра.";
        internal const string RejectedText = "Сервер не принял заявку — проверьте страну и причину.";
        internal const string UnavailableText = "Не удалось отправить — проверьте интернет и попробуйте ещё раз.";

        /// <summary>
        /// The order of this array is the order of the reason pills, and RefreshRequestState maps
        /// pill i back to Reasons[i], so the pills and this array must stay in step.
        /// </summary>
        private static readonly LocationReasonKind[] Reasons = new[]
        {
            LocationReasonKind.Games,
            LocationReasonKind.Service,
            LocationReasonKind.Speed,
            LocationReasonKind.Work,
            LocationReasonKind.Other,
        };

        /// <summary>
        /// Sample catalog for layout previews: five locations with one node each, one of them busy
        /// with high load, plus one entry with status down and no nodes; requests are enabled.
        /// </summary>
        internal const string PreviewCatalogJson =
            "{\"locations\":[" +
            "{\"code\":\"de\",\"name\":{\"ru\":\"Германия\",\"en\":\"Germany\"},\"city\":{\"ru\":\"Франкфурт\"},\"status\":\"ok\",\"load\":\"low\"," +
            "\"nodes\":[{\"host\":\"n1.nodes.example\",\"port\":2053}]}," +
            "{\"code\":\"nl\",\"name\":{\"ru\":\"Нидерланды\"},\"city\":{\"ru\":\"Амстердам\"},\"status\":\"ok\",\"load\":\"mid\"," +
            "\"nodes\":[{\"host\":\"n2.nodes.example\",\"port\":2053}]}," +
            "{\"code\":\"fi\",\"name\":{\"ru\":\"Финляндия\"},\"city\":{\"ru\":\"Хельсинки\"},\"status\":\"ok\",\"load\":\"low\"," +
            "\"nodes\":[{\"host\":\"n3.nodes.example\",\"port\":2053}]}," +
            "{\"code\":\"kz\",\"name\":{\"ru\":\"Казахстан\"},\"city\":{\"ru\":\"Алматы\"},\"status\":\"busy\",\"load\":\"high\"," +
            "\"nodes\":[{\"host\":\"pr1.nodes.example\",\"port\":443}]}," +
            "{\"code\":\"ba\",\"name\":{\"ru\":\"Босния и Герцеговина\"},\"city\":{\"ru\":\"Сараево\"},\"status\":\"ok\",\"load\":\"low\"," +
            "\"nodes\":[{\"host\":\"ba1.nodes.example\",\"port\":2053}]}," +
            "{\"code\":\"us\",\"name\":{\"ru\":\"США\"},\"city\":{\"ru\":\"Нью-Йорк\"},\"status\":\"down\"}" +
            "],\"request\":{\"enabled\":true}}";

        /// <summary>
        /// When true, choosing a tile only closes the window and LocationChosen is never raised.
        /// </summary>
        private readonly bool _preview;
        /// <summary>
        /// True when a positive shellWidth was passed; it switches off the title bar, the lead
        /// texts and the outer padding, and changes many sizes in layout.
        /// </summary>
        private readonly bool _inShell;
        private readonly int _shellWidth;
        /// <summary>
        /// Never null after construction: the constructor replaces a null model with an empty one
        /// and UpdateModel ignores null.
        /// </summary>
        private LocationPickerModel _model;
        /// <summary>
        /// Defaults to Picker as the first enum member; Build sets it properly through
        /// ShowScreen(Screen.Picker).
        /// </summary>
        private Screen _screen;

        private ScrollHost _scroll;
        private Card _card;
        private TitleBar _bar;
        private ToolTip _tips;

        /// <summary>
        /// Country tiles in catalog order; each tile's Tag holds its location code, and the list
        /// index decides the tile's row and column in LayoutPicker.
        /// </summary>
        private readonly List<LocationTile> _tiles = new List<LocationTile>();

        private Label _lead;
        private LocationTile _autoTile;
        private LocationTile _requestTile;

        private Label _requestLead;
        private Label _countryCaption;
        private LocationMark _countryMark;
        private Card _countryFrame;
        private TextBox _countryBox;
        private Card _detailsFrame;
        private Label _existsLine;
        private Label _reasonCaption;
        private Label _detailsCaption;
        private TextBox _detailsBox;
        private Label _detailsHint;
        private Label _errorLine;
        private readonly List<FlatButton> _reasonPills = new List<FlatButton>();
        private FlatButton _backButton;
        private FlatButton _sendButton;

        private LocationMark _doneMark;
        private Label _doneTitle;
        private Label _doneText;
        private FlatButton _doneButton;

        /// <summary>
        /// Country name shown on the Done screen; it must be set before ShowScreen(Screen.Done),
        /// which formats DoneFormat with it.
        /// </summary>
        private string _doneName = string.Empty;

        /// <summary>
        /// Code found by LocationCountryNames.CodeOf for the typed country text; Existing treats
        /// null as no match in the catalog.
        /// </summary>
        private string _code;
        /// <summary>
        /// Null until a reason pill is chosen; choosing Other makes the details text required.
        /// </summary>
        private LocationReasonKind? _kind;
        /// <summary>
        /// True from the moment Send queues the request until OnSent runs; while set, CanSend
        /// fails, Back is disabled and Escape does not return to the picker.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Message for the error line; any edit to the country, reason or details clears it.
        /// </summary>
        private string _error;
        /// <summary>
        /// Set while the country text is changed from code, so TextChanged does not run
        /// OnCountryChanged in the middle of the change.
        /// </summary>
        private bool _suspendCountry;

        /// <summary>
        /// Called on a thread-pool thread by Send and on the caller's thread by SendNow; a null
        /// sender counts as Unavailable in both.
        /// </summary>
        internal Func<LocationRequest, LocationRequestOutcome> RequestSender;

        /// <summary>Выбрана страна (или вернулись в «Авто»), окно закрывается — подключение идёт дальше.</summary>
        public event EventHandler<LocationChosenEventArgs> LocationChosen;

        /// <summary>
        /// Maps each reason to its pill caption; Other and any value not listed fall to the default
        /// caption.
        /// </summary>
        internal static string ReasonText(LocationReasonKind kind)
        {
            switch (kind)
            {
                case LocationReasonKind.Games:
                    return "Игры";
                case LocationReasonKind.Service:
                    return "Сайт или сервис работает только оттуда";
                case LocationReasonKind.Speed:
                    return "Скорость и пинг";
                case LocationReasonKind.Work:
                    return "Работа или учёба";
                default:
                    return "Другое";
            }
        }

        /// <summary>
        /// Standalone, non-preview form; the chained constructors end with shellWidth 0.
        /// </summary>
        internal LocationForm(LocationPickerModel model) : this(model, false) { }

        private LocationForm(LocationPickerModel model, bool preview) : this(model, preview, 0) { }

        /// <param name="shellWidth">
        /// Если больше нуля — выбор встраивается в оболочку окна подключения: заголовок не
        /// отдельный, карточка ширины области, а размер
        /// задаёт <see cref="ContentHeight"/>, а не ClientSize формы.
        /// </param>
        internal LocationForm(LocationPickerModel model, bool preview, int shellWidth)
        {
            _preview = preview;
            _inShell = shellWidth > 0;
            _shellWidth = shellWidth;
            // A null model becomes an empty LocationPickerModel so later code can read _model
            // without null checks.
            _model = model ?? new LocationPickerModel();
            // Build runs first so every control exists before any scaling is applied.
            Build();
            if (_inShell)
            {
                // Embedded: automatic scaling is switched off so the card keeps the shellWidth it
                // was given; standalone, the form is scaled from its 96-DPI design by
                // Dpi.ApplyDesignScale.
                AutoScaleMode = AutoScaleMode.None;
            }
            else
            {
                Dpi.ApplyDesignScale(this);
            }
        }

        /// <summary>Высота содержимого во встроенном режиме — её берёт оболочка.</summary>
        internal int ContentHeight => _card == null ? 0 : _card.Height;

        /// <summary>Окно экрана для проверки макета: состояние подключения и таблица задаются явно.</summary>
        internal static LocationForm CreateForPreview(string state, LocationPickerModel model)
        {
            // Preview forms always get a sender returning Ok, so pressing Send in a preview
            // reaches the Done screen without any network call.
            var form = new LocationForm(model ?? PreviewModel(null), preview: true)
            {
                RequestSender = _ => LocationRequestOutcome.Ok
            };
            form.ApplyPreviewState(state);
            return form;
        }

        internal static LocationPickerModel PreviewModel(string choice)
        {
            // Auto is current on "de", so with no choice the Auto tile reads "Сейчас — Германия";
            // a non-null choice gets normalized and selects that tile instead.
            var catalog = ServerLocations.ParseCatalog(PreviewCatalogJson);
            return new LocationPickerModel
            {
                Catalog = catalog,
                Choice = ServerLocations.NormalizeCode(choice),
                Pings = PreviewPings(),
                AutoNowCode = "de",
                CanRequest = true
            };
        }

        internal static PingRound PreviewPings()
        {
            // Four countries get a measured time and kz gets a timeout, so its tile shows the
            // no-reply text and zero bars; a timestamp of now and false are passed as the first
            // two round arguments.
            return new PingRound(DateTime.UtcNow, false, new List<CountryPing>
            {
                new CountryPing("de", new List<NodePing> { new NodePing("n1.nodes.example", 38) }),
                new CountryPing("nl", new List<NodePing> { new NodePing("n2.nodes.example", 46) }),
                new CountryPing("fi", new List<NodePing> { new NodePing("n3.nodes.example", 61) }),
                new CountryPing("kz", new List<NodePing> { new NodePing("pr1.nodes.example", null, PingError.Timeout) }),
                new CountryPing("ba", new List<NodePing> { new NodePing("ba1.nodes.example", 212) })
            });
        }

        /// <summary>
        /// Only "request", "request-filled", "request-error" and "done" (trimmed, any case) change
        /// the form; any other value leaves it on the picker.
        /// </summary>
        internal void ApplyPreviewState(string state)
        {
            var selected = (state ?? string.Empty).Trim().ToLowerInvariant();
            if (selected == "request" || selected == "request-filled" || selected == "request-error")
            {
                ShowScreen(Screen.Request);
                if (selected != "request")
                {
                    // The text is set with the change handler muted, then OnCountryChanged runs
                    // once explicitly with the final text.
                    _suspendCountry = true;
                    _countryBox.Text = "Япония";
                    _suspendCountry = false;
                    OnCountryChanged();
                    SelectReason(LocationReasonKind.Other);
                    _detailsBox.Text = "Нужны японские магазины игр";
                }
                if (selected == "request-error")
                {
                    // Set after SelectReason and the details edit, both of which clear _error, so
                    // the rate-limit message survives into RefreshRequestState.
                    _error = RateLimitedText;
                }
                RefreshRequestState();
            }
            else if (selected == "done")
            {
                // The name is set first because ShowScreen builds the Done text from _doneName.
                _doneName = "Япония";
                ShowScreen(Screen.Done);
            }
        }

        internal Screen CurrentScreen => _screen;

        /// <summary>Подписи плиток в порядке отображения.</summary>
        internal List<string> TileTitles
        {
            // Builds a fresh list each call from the tile texts, so callers get a copy of the
            // order at that moment.
            get
            {
                var list = new List<string>();
                foreach (var tile in _tiles)
                {
                    list.Add(tile.Text);
                }
                return list;
            }
        }

        internal LocationTile AutoTile => _autoTile;

        /// <summary>
        /// Linear search by Tag with ordinal string equality; returns null when no tile carries the
        /// code.
        /// </summary>
        internal LocationTile TileFor(string code)
        {
            foreach (var tile in _tiles)
            {
                if (tile.Tag as string == code)
                {
                    return tile;
                }
            }
            return null;
        }

        /// <summary>
        /// True only on the picker screen when the model allows requests.
        /// </summary>
        internal bool RequestLinkShown => _requestTile != null && _model.CanRequest && _screen == Screen.Picker;

        internal bool SendEnabled => _sendButton != null && _sendButton.Enabled;

        /// <summary>
        /// Empty unless the typed country currently resolves to a selectable catalog entry.
        /// </summary>
        internal string ExistsText => _existsLine != null && Existing() != null ? _existsLine.Text : string.Empty;

        internal string DetailsCaptionText => _detailsCaption == null ? string.Empty : _detailsCaption.Text;

        internal string ErrorText => _error ?? string.Empty;

        internal string DoneText => _doneText == null ? string.Empty : _doneText.Text;

        /// <summary>
        /// Goes through the same Choose path as a mouse click, including the check that the code is
        /// selectable.
        /// </summary>
        internal void PressTile(string code) => Choose(code);

        internal void PressRequestLink()
        {
            if (_model.CanRequest)
            {
                ShowScreen(Screen.Request);
            }
        }

        /// <summary>
        /// Assigning Text fires TextChanged, so this runs OnCountryChanged like real typing.
        /// </summary>
        internal void TypeCountry(string text)
        {
            _countryBox.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Same effect as clicking a reason pill: stores the kind, clears the error and refreshes
        /// the screen.
        /// </summary>
        internal void SelectReason(LocationReasonKind kind)
        {
            _kind = kind;
            _error = null;
            RefreshRequestState();
        }

        internal void TypeDetails(string text)
        {
            _detailsBox.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Synchronous path: it skips the busy flag and thread pool, calls the sender on the
        /// current thread, and lets any exception from the sender reach the caller.
        /// </summary>
        internal void SendNow()
        {
            var request = CurrentRequest();
            if (!CanSend(request))
            {
                return;
            }
            var sender = RequestSender;
            OnSent(sender == null ? LocationRequestOutcome.Unavailable : sender(request), request);
        }

        /// <summary>
        /// A null model or a disposed form is ignored.
        /// </summary>
        internal void UpdateModel(LocationPickerModel model)
        {
            if (model == null || IsDisposed)
            {
                return;
            }
            _model = model;
            if (_screen == Screen.Picker)
            {
                // On the picker the request link and tiles follow the new model at once; on the
                // Done screen only layout is redone.
                _requestTile.Visible = _model.CanRequest;
                BuildTiles();
            }
            else if (_screen == Screen.Request)
            {
                // The Request screen depends on the catalog through Existing, so the exists line
                // and Send button are re-evaluated.
                RefreshRequestState();
            }
            LayoutContent();
        }

        /// <summary>
        /// Creates the whole control tree once; the three screens share the card and are switched
        /// later only by visibility.
        /// </summary>
        private void Build()
        {
            Text = "Sylevik — " + Title;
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
            // A 1-pixel padding keeps docked children off the edge where OnPaint draws the window
            // border; the shell variant removes it.
            Padding = new Padding(1);
            KeyPreview = true;
            // S returns raw values here because no handle exists yet; LayoutContent sets the real
            // height later.
            ClientSize = new Size(S(WindowWidth), S(480));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg };
            Controls.Add(_scroll);

            if (!_inShell)
            {
                _bar = new TitleBar { Text = Title, ShowMinimize = false };
                _bar.CloseRequested += (sender, args) => Close();
                Controls.Add(_bar);
            }
            else
            {
                Padding = Padding.Empty;
            }

            _tips = new ToolTip { InitialDelay = 400, AutoPopDelay = 8000, ReshowDelay = 200 };

            // In the shell the card is a flat, shadowless surface in the page background colour at
            // the given width; standalone it is inset by Pad and 608 design pixels wide.
            _card = _inShell
                ? new Card
                {
                    Name = "locationCard",
                    Location = Point.Empty,
                    Width = _shellWidth,
                    ShowShadow = false,
                    ShadowSpread = 0,
                    CornerRadius = 0,
                    SurfaceColor = Brand.Bg,
                    BackColor = Brand.Bg
                }
                : new Card { Name = "locationCard", Location = new Point(Pad, Pad), Width = CardWidth() };
            _scroll.Content.Controls.Add(_card);

            _lead = Caption(Lead, Brand.FontBody, Brand.TextMuted);
            _card.Controls.Add(_lead);

            _autoTile = new LocationTile
            {
                IsAuto = true,
                Text = AutoTitle,
                Pill = Recommended,
                Bars = -1
            };
            _autoTile.Height = AutoTileHeight;
            // A null code means Auto; Choose accepts null without looking at the catalog.
            _autoTile.Click += (sender, args) => Choose(null);
            _card.Controls.Add(_autoTile);

            _requestTile = new LocationTile
            {
                LinkStyle = true,
                Text = RequestOpen,
                Subtitle = RequestOpenText,
                Bars = -1
            };
            _requestTile.Click += (sender, args) => PressRequestLink();
            _card.Controls.Add(_requestTile);

            // These add their controls to _card, so they run after the card exists; BuildTiles
            // comes last because it uses _autoTile and _tips.
            BuildRequestControls();
            BuildDoneControls();
            BuildTiles();

            if (_inShell)
            {
                // На тёплом Bg подписи, кнопки и плитки должны быть того же тона, что и весь экран.
                foreach (Control child in _card.Controls)
                {
                    // The loop covers only controls present now; tiles created later by BuildTiles
                    // get the same colours at creation.
                    if (child is Label || child is FlatButton || child is LocationMark || child is LocationTile)
                    {
                        child.BackColor = Brand.Bg;
                    }
                    if (child is LocationTile tile)
                    {
                        tile.OnBg = true;
                    }
                }
                _sendButton.Font = Brand.FontButton;
                _backButton.Kind = FlatButtonKind.Quiet;
                // In the shell the flag mark sits inside the input frame, which is why
                // LayoutRequest places it in frame coordinates there.
                _card.Controls.Remove(_countryMark);
                _countryFrame.Controls.Add(_countryMark);
                _countryMark.BackColor = _countryBox.BackColor;
            }

            ShowScreen(Screen.Picker);
        }

        /// <summary>
        /// Creates the request screen's controls and wires their events; all are added to the card
        /// hidden until ShowScreen shows the Request screen.
        /// </summary>
        private void BuildRequestControls()
        {
            _requestLead = Caption(RequestLead, Brand.FontBody, Brand.TextMuted);

            _countryCaption = Caption(CountryCaption, Brand.FontBodyBold, Brand.Text);
            _countryMark = new LocationMark { Size = new Size(MarkSize, MarkSize) };
            _countryBox = new TextBox
            {
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                MaxLength = 64,
                BorderStyle = BorderStyle.None,
                AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                AutoCompleteSource = AutoCompleteSource.CustomSource
            };
            // The box is parented to its frame here, so its bounds in LayoutRequest are relative
            // to the frame.
            _countryFrame = InputFrame(_countryBox);
            _countryBox.AutoCompleteCustomSource.AddRange(LocationCountryNames.Suggestions);
            _countryBox.TextChanged += (sender, args) => OnCountryChanged();
            _countryBox.GotFocus += (sender, args) => CueTextBox.CaretToEnd(_countryBox);
            // The cue banner is sent as a window message, which needs the box's handle, so it is
            // set when the handle is created.
            _countryBox.HandleCreated += (sender, args) => SetCueBanner(_countryBox, CountryHint);

            _existsLine = Caption(string.Empty, Brand.FontSmall, Brand.Accent);

            _reasonCaption = Caption(ReasonCaption, Brand.FontBodyBold, Brand.Text);
            foreach (var kind in Reasons)
            {
                // Each pill's click handler stores the kind of its own iteration.
                var captured = kind;
                var pill = new FlatButton
                {
                    Text = ReasonText(kind),
                    Kind = FlatButtonKind.Secondary,
                    Font = ReasonFont(false),
                    BackColor = Color.White,
                    Height = ReasonPillHeight,
                    CornerRadius = ReasonPillHeight / 2
                };
                pill.Click += (sender, args) =>
                {
                    _kind = captured;
                    _error = null;
                    RefreshRequestState();
                };
                _reasonPills.Add(pill);
            }

            _detailsCaption = Caption(DetailsOptional, Brand.FontSmall, Brand.TextMuted);
            _detailsBox = new TextBox
            {
                Font = Brand.FontBody,
                ForeColor = Brand.Text,
                BackColor = Brand.Surface,
                Multiline = true,
                ScrollBars = ScrollBars.None,
                MaxLength = 500,
                BorderStyle = BorderStyle.None,
                AcceptsReturn = true
            };
            _detailsFrame = InputFrame(_detailsBox);
            _detailsBox.TextChanged += (sender, args) =>
            {
                _error = null;
                RefreshRequestState();
            };
            // Label laid over the top of the details box as a placeholder; SyncDetailsHint shows
            // it only in the shell, where the details caption itself is hidden.
            _detailsHint = new Label
            {
                AutoSize = false,
                Font = Brand.FontBody,
                ForeColor = Brand.TextMuted,
                BackColor = _detailsBox.BackColor,
                UseMnemonic = false,
                Cursor = Cursors.IBeam,
                Visible = false
            };
            // Clicking the placeholder focuses the box, and the focus handler then hides the
            // placeholder.
            _detailsHint.Click += (sender, args) => _detailsBox.Focus();
            _detailsFrame.Controls.Add(_detailsHint);
            _detailsHint.BringToFront();
            _detailsBox.GotFocus += (sender, args) => SyncDetailsHint();
            _detailsBox.LostFocus += (sender, args) => SyncDetailsHint();

            _errorLine = Caption(string.Empty, Brand.FontSmall, Brand.Danger);

            _backButton = new FlatButton
            {
                Text = BackText,
                Kind = FlatButtonKind.Secondary,
                BackColor = Color.White,
                Height = 38
            };
            // Back is ignored while a send is in flight, so the screen cannot change under a
            // pending OnSent.
            _backButton.Click += (sender, args) =>
            {
                if (!_busy)
                {
                    ShowScreen(Screen.Picker);
                }
            };
            _sendButton = new FlatButton
            {
                Text = SendText,
                Kind = FlatButtonKind.Primary,
                BackColor = Color.White,
                Height = 38
            };
            _sendButton.Click += (sender, args) => Send();

            _card.Controls.Add(_requestLead);
            _card.Controls.Add(_countryCaption);
            _card.Controls.Add(_countryMark);
            _card.Controls.Add(_countryFrame);
            _card.Controls.Add(_existsLine);
            _card.Controls.Add(_reasonCaption);
            foreach (var pill in _reasonPills)
            {
                _card.Controls.Add(pill);
            }
            _card.Controls.Add(_detailsCaption);
            _card.Controls.Add(_detailsFrame);
            _card.Controls.Add(_errorLine);
            _card.Controls.Add(_backButton);
            _card.Controls.Add(_sendButton);
        }

        /// <summary>Рамка поля в цвет границ макета, в фокус — акцентом экрана.</summary>
        private static Card InputFrame(TextBox box)
        {
            var frame = new Card
            {
                ShowShadow = false,
                ShadowSpread = 0,
                CornerRadius = 10,
                BorderColor = Brand.BorderStrong
            };
            frame.Controls.Add(box);
            box.Enter += (sender, args) => { frame.BorderColor = Brand.Accent; frame.Invalidate(); };
            box.Leave += (sender, args) => { frame.BorderColor = Brand.BorderStrong; frame.Invalidate(); };
            return frame;
        }

        private void BuildDoneControls()
        {
            _doneMark = new LocationMark { Done = true, Size = new Size(40, 40) };
            _doneTitle = Caption(DoneTitle, Brand.FontTitle, Brand.Text);
            _doneText = Caption(string.Empty, Brand.FontBody, Brand.Text);
            _doneButton = new FlatButton
            {
                Text = DoneButton,
                Kind = FlatButtonKind.Primary,
                BackColor = Color.White,
                Height = 38
            };
            // Done closes the window without raising LocationChosen.
            _doneButton.Click += (sender, args) => Close();

            _card.Controls.Add(_doneMark);
            _card.Controls.Add(_doneTitle);
            _card.Controls.Add(_doneText);
            _card.Controls.Add(_doneButton);
        }

        /// <summary>
        /// Reconciles _tiles with the catalog: tiles are reused by code, new codes get new tiles,
        /// and tiles whose code is duplicated, missing or gone are removed and disposed; the final
        /// order follows the catalog.
        /// </summary>
        private void BuildTiles()
        {
            var catalog = _model.Catalog ?? LocationsCatalog.Empty;

            var existing = new Dictionary<string, LocationTile>(StringComparer.Ordinal);
            foreach (var tile in _tiles)
            {
                var held = tile.Tag as string;
                // Only the first tile per code is kept for reuse; a second tile with the same
                // code, or one without a string Tag, is dropped.
                if (held != null && !existing.ContainsKey(held))
                {
                    existing[held] = tile;
                }
                else
                {
                    DropTile(tile);
                }
            }
            _tiles.Clear();

            var round = _model.Pings;
            var choice = _model.Choice;
            // The current Auto country is shown only while Auto is the choice; with a fixed choice
            // the subtitle falls back to AutoText.
            var autoNow = choice == null ? catalog.ByCode(_model.AutoNowCode) : null;
            _autoTile.Selected = choice == null;
            _autoTile.Subtitle = autoNow != null
                ? string.Format(CultureInfo.InvariantCulture, AutoNowFormat, autoNow.NameRu)
                : AutoText;
            _autoTile.Invalidate();

            // Only selectable countries with a measured time count toward the fastest label.
            var measured = new List<string>();
            foreach (var location in catalog.Locations)
            {
                if (location.Selectable && round != null && round.MsOf(location.Code).HasValue)
                {
                    measured.Add(location.Code);
                }
            }
            // At least two measured countries are needed; with a single one no tile is labelled
            // fastest.
            var fastest = measured.Count >= 2 ? round.FastestOf(measured) : null;

            foreach (var location in catalog.Locations)
            {
                LocationTile tile;
                if (existing.TryGetValue(location.Code, out tile))
                {
                    existing.Remove(location.Code);
                    // A reused tile keeps its handlers and position in the card; only a changed
                    // name is written back.
                    if (tile.Text != location.NameRu)
                    {
                        tile.Text = location.NameRu;
                    }
                }
                else
                {
                    tile = new LocationTile { Text = location.NameRu, FlagCode = location.Code, Tag = location.Code };
                    if (_inShell)
                    {
                        tile.BackColor = Brand.Bg;
                        tile.OnBg = true;
                    }
                    // 60 matches the tile height LayoutPicker uses, so the tile has its final size
                    // before first layout.
                    tile.Height = 60;
                    tile.Click += (sender, args) => Choose(((Control)sender).Tag as string);
                    _card.Controls.Add(tile);
                }
                // With no ping round every tile gets a null ping, so none shows a time or the
                // no-reply text.
                ApplyTile(tile, location, round == null ? null : round[location.Code],
                    location.Code == fastest, location.Code == choice);
                _tiles.Add(tile);
            }

            foreach (var orphan in existing.Values)
            {
                DropTile(orphan);
            }

            // Without a handle the layout is left to OnLoad, which runs LayoutContent again.
            if (IsHandleCreated)
            {
                LayoutContent();
            }
        }

        /// <summary>
        /// The tooltip entry is cleared before disposal so the ToolTip keeps no reference to the
        /// disposed tile.
        /// </summary>
        private void DropTile(LocationTile tile)
        {
            _card.Controls.Remove(tile);
            _tips.SetToolTip(tile, null);
            tile.Dispose();
        }

        protected override void Dispose(bool disposing)
        {
            // _tips is set to null after disposal, so a second Dispose call skips this block.
            if (disposing && _tips != null)
            {
                _tips.RemoveAll();
                _tips.Dispose();
                _tips = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a tile's state from one location and its ping; the subtitle follows a fixed
        /// priority: unavailable, then no reply, then fastest, then city or load text.
        /// </summary>
        internal void ApplyTile(LocationTile tile, ServerLocation location, CountryPing ping, bool fastest, bool selected)
        {
            var down = !location.Selectable;
            // A busy location with no load value is shown as high load for subtitles, bars and
            // tooltips.
            var load = location.Load == LocationLoad.None && location.Status == LocationStatus.Busy
                ? LocationLoad.High
                : location.Load;
            int? ms = ping == null ? (int?)null : ping.Ms;
            // No reply is reported only for selectable locations whose ping is unreachable; an
            // unavailable location never shows it.
            var unmeasurable = !down && ping != null && ping.Unreachable;

            tile.Selected = selected;
            tile.Dimmed = down;
            tile.Cursor = down ? Cursors.Default : Cursors.Hand;

            if (down)
            {
                tile.Subtitle = DownText;
                tile.SubtitleColor = Brand.TextMuted;
                tile.SubtitleBold = false;
            }
            else if (unmeasurable)
            {
                tile.Subtitle = NoReplyText;
                tile.SubtitleColor = Brand.Warn;
                tile.SubtitleBold = true;
            }
            else if (fastest)
            {
                tile.Subtitle = FastestText;
                tile.SubtitleColor = Brand.Success;
                tile.SubtitleBold = true;
            }
            else
            {
                // The city name wins; only when it is null does the load text appear.
                tile.Subtitle = location.CityRu ?? LocationPolicy.LoadText(load);
                tile.SubtitleColor = Brand.TextMuted;
                tile.SubtitleBold = false;
            }

            // The ping time is hidden for unavailable tiles or when no time was measured; its
            // colour comes from the time when there is one.
            tile.PingText = down || !ms.HasValue ? null : LocationButton.PingText(ms.Value);
            tile.PingColor = ms.HasValue ? LocationButton.PingColor(ms.Value) : Brand.TextMuted;

            // Bars are -1 for unavailable tiles, 0 for no reply, otherwise what SignalBars
            // returns, with -1 when it returns null; a tooltip is set only for 0 or more bars.
            var bars = down ? -1 : unmeasurable ? 0 : (LocationPolicy.SignalBars(ms, load) ?? -1);
            tile.Bars = bars;
            _tips.SetToolTip(tile, bars >= 0 ? LocationPolicy.SignalTooltip(bars, load) : null);

            tile.Invalidate();
        }

        /// <summary>
        /// Fixed-size label sized later by layout; UseMnemonic off keeps an ampersand in text
        /// literal instead of underlining the next letter.
        /// </summary>
        private static Label Caption(string text, Font font, Color color)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Font = font,
                ForeColor = color,
                BackColor = Color.White,
                TextAlign = ContentAlignment.TopLeft,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// 640 − 2×16 = 608 design pixels; InnerWidth takes off the card inset on both sides: 608 −
        /// 2×22 = 564.
        /// </summary>
        private static int CardWidth()
        {
            return WindowWidth - Pad * 2;
        }

        private static int InnerWidth()
        {
            return CardWidth() - CardInset * 2;
        }

        /// <summary>
        /// Before the handle exists the value is returned unscaled; afterwards Dpi.Scale converts
        /// it for the form's current DPI.
        /// </summary>
        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Sets every control's visibility for the chosen screen, refreshes that screen's data,
        /// lays out and then raises ScreenChanged.
        /// </summary>
        private void ShowScreen(Screen screen)
        {
            _screen = screen;
            var picker = screen == Screen.Picker;
            var request = screen == Screen.Request;
            var done = screen == Screen.Done;

            if (_bar != null)
            {
                _bar.Text = request ? RequestTitle : Title;
            }
            // In the shell the lead texts and the details caption stay hidden; the details caption
            // text is shown through the placeholder instead.
            _lead.Visible = picker && !_inShell;
            _autoTile.Visible = picker;
            foreach (var tile in _tiles)
            {
                tile.Visible = picker;
            }
            _requestTile.Visible = picker && _model.CanRequest;

            _requestLead.Visible = request && !_inShell;
            _countryCaption.Visible = request;
            _countryMark.Visible = request;
            _countryFrame.Visible = request;
            _reasonCaption.Visible = request;
            foreach (var pill in _reasonPills)
            {
                pill.Visible = request;
            }
            _detailsCaption.Visible = request && !_inShell;
            _detailsFrame.Visible = request;
            _backButton.Visible = request;
            _sendButton.Visible = request;
            // Both lines start hidden on every switch; RefreshRequestState turns them back on for
            // the Request screen when they have text to show.
            _existsLine.Visible = false;
            _errorLine.Visible = false;
            SyncDetailsHint();

            _doneMark.Visible = done;
            _doneTitle.Visible = done;
            _doneText.Visible = done;
            _doneButton.Visible = done;
            if (done)
            {
                _doneText.Text = string.Format(CultureInfo.InvariantCulture, DoneFormat, _doneName);
            }

            if (picker)
            {
                // Tiles are rebuilt on each return to the picker so selection, pings and the
                // request link follow the current model.
                BuildTiles();
            }

            if (request)
            {
                RefreshRequestState();
                // CanFocus is false before the form is shown, so opening straight onto the Request
                // screen skips the focus.
                if (_countryBox.CanFocus)
                {
                    _countryBox.Focus();
                }
            }

            // ScreenChanged fires after layout, so a listener reading ContentHeight gets the new
            // screen's height.
            _scroll.ScrollToTop();
            LayoutContent();

            var handler = ScreenChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        internal event EventHandler ScreenChanged;

        /// <summary>
        /// A non-null code must exist in the catalog and be selectable, otherwise the click does
        /// nothing; Auto (null) is always accepted. The window closes after the event, or without
        /// it in preview.
        /// </summary>
        private void Choose(string code)
        {
            if (code != null)
            {
                var chosen = _model.Catalog == null ? null : _model.Catalog.ByCode(code);
                if (chosen == null || !chosen.Selectable)
                {
                    return;
                }
            }
            var handler = LocationChosen;
            if (handler != null && !_preview)
            {
                handler(this, new LocationChosenEventArgs(code));
            }
            Close();
        }

        private void OnCountryChanged()
        {
            if (_suspendCountry)
            {
                return;
            }
            // Any change of the typed text re-resolves the code and clears the error before
            // refreshing.
            _code = LocationCountryNames.CodeOf(_countryBox.Text);
            _error = null;
            RefreshRequestState();
        }

        private LocationRequest CurrentRequest()
        {
            // Takes a new snapshot of the current fields each call; the request's Problem check in
            // CanSend works on this snapshot.
            return new LocationRequest { Country = _countryBox.Text, Code = _code, Kind = _kind, Reason = _detailsBox.Text };
        }

        /// <summary>
        /// Returns the catalog entry for the typed country only when it is selectable; an
        /// unavailable country can still be requested.
        /// </summary>
        private ServerLocation Existing()
        {
            if (_code == null || _model.Catalog == null)
            {
                return null;
            }
            var location = _model.Catalog.ByCode(_code);
            return location != null && location.Selectable ? location : null;
        }

        private bool CanSend(LocationRequest request)
        {
            // Sending needs a request without a problem, a country not already offered and no send
            // in flight.
            return request.Problem == LocationRequestProblem.None && Existing() == null && !_busy;
        }

        /// <summary>
        /// Brings the request screen in line with the fields; it returns early if the request
        /// controls have not been built yet.
        /// </summary>
        private void RefreshRequestState()
        {
            if (_countryMark == null)
            {
                return;
            }
            _countryMark.FlagCode = _code;
            _countryMark.Invalidate();

            var existing = Existing();
            _existsLine.Text = existing == null
                ? string.Empty
                : string.Format(CultureInfo.InvariantCulture, ExistsFormat, existing.NameRu);

            foreach (var pill in _reasonPills)
            {
                // Each pill's kind is looked up by its index in _reasonPills, relying on the pills
                // being built in Reasons order.
                var kind = Reasons[_reasonPills.IndexOf(pill)];
                var selected = _kind == kind;
                pill.Kind = selected ? FlatButtonKind.Quiet : FlatButtonKind.Secondary;
                pill.Font = ReasonFont(selected);
                pill.Invalidate();
            }

            // Choosing Other makes the details required: the caption switches to the required text
            // and from muted to normal colour.
            var required = _kind == LocationReasonKind.Other;
            _detailsCaption.Text = required ? DetailsRequired : DetailsOptional;
            _detailsCaption.ForeColor = required ? Brand.Text : Brand.TextMuted;
            SyncDetailsHint();

            _errorLine.Text = _error ?? string.Empty;
            _sendButton.Enabled = CanSend(CurrentRequest());
            _sendButton.Busy = _busy;
            _backButton.Enabled = !_busy;

            // The exists and error lines only become visible on the Request screen; on other
            // screens they stay hidden and no layout is triggered here.
            if (_screen == Screen.Request)
            {
                _existsLine.Visible = existing != null;
                _errorLine.Visible = !string.IsNullOrEmpty(_error);
                LayoutContent();
            }
        }

        private void Send()
        {
            var request = CurrentRequest();
            if (!CanSend(request))
            {
                return;
            }
            // The busy flag is set and shown before the work is queued, so a second click finds
            // CanSend false.
            _busy = true;
            _error = null;
            RefreshRequestState();

            // The sender and the request are taken before queueing, so the worker uses exactly
            // what was checked.
            var sender = RequestSender;
            // Any exception from the sender becomes Unavailable, so the UI always gets an outcome.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                LocationRequestOutcome outcome;
                try
                {
                    outcome = sender == null ? LocationRequestOutcome.Unavailable : sender(request);
                }
                catch (Exception)
                {
                    outcome = LocationRequestOutcome.Unavailable;
                }
                try
                {
                    // The result is posted back only while the form is alive; an
                    // InvalidOperationException from BeginInvoke, such as when the handle goes
                    // away between the check and the call, is swallowed and the outcome dropped.
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke((MethodInvoker)(() => OnSent(outcome, request)));
                    }
                }
                catch (InvalidOperationException)
                {
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread; a form disposed while the request was in flight ignores the
        /// outcome.
        /// </summary>
        private void OnSent(LocationRequestOutcome outcome, LocationRequest request)
        {
            if (IsDisposed)
            {
                return;
            }
            _busy = false;
            switch (outcome)
            {
                case LocationRequestOutcome.Ok:
                    // Only Ok leaves the request screen. It returns before RefreshRequestState
                    // because ShowScreen already lays out the Done screen.
                    _doneName = request.CountryTrimmed;
                    ShowScreen(Screen.Done);
                    return;
                case LocationRequestOutcome.RateLimited:
                    _error = RateLimitedText;
                    break;
                case LocationRequestOutcome.Rejected:
                    _error = RejectedText;
                    break;
                // Unavailable and any other outcome all show the same connection message.
                default:
                    _error = UnavailableText;
                    break;
            }
            RefreshRequestState();
        }

        /// <summary>Подпись-подсказка поля: видна до первого ввода.</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private const int EmSetCueBanner = 0x1501;

        private static void SetCueBanner(TextBox box, string text)
        {
            try
            {
                // wParam 1 asks the edit control to keep showing the cue text while it has focus;
                // any failure is ignored and the box simply shows no hint.
                SendMessage(box.Handle, EmSetCueBanner, new IntPtr(1), text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Positions the current screen's controls and returns the content height; y starts equal
        /// to the left margin, so the top margin matches the side margin (22 design pixels
        /// standalone, 0 in the shell).
        /// </summary>
        private void LayoutContent()
        {
            if (_card == null)
            {
                return;
            }
            var inner = S(_inShell ? _shellWidth : InnerWidth());
            var left = _inShell ? 0 : S(CardInset);
            var y = left;
            switch (_screen)
            {
                case Screen.Picker:
                    y = LayoutPicker(left, y, inner);
                    break;
                case Screen.Request:
                    y = LayoutRequest(left, y, inner);
                    break;
                default:
                    y = LayoutDone(left, y, inner);
                    break;
            }

            if (_inShell)
            {
                // In the shell only the card is sized, with a 4-pixel tail; the host window's size
                // is left to the shell, which reads ContentHeight.
                _card.Height = y + S(4);
                _card.Width = inner;
                _scroll.SetContentHeight(_card.Height);
                return;
            }

            _card.Height = y + S(CardInset);
            var pageHeight = S(Pad) + _card.Height + S(Pad);
            _scroll.SetContentHeight(pageHeight);
            // The window height adds 44 for the title bar area and the 1-pixel padding on both
            // edges, capped at 672; example at 96 DPI: card 430 gives page 16 + 430 + 16 = 462 and
            // height 44 + 462 + 2 = 508.
            var wanted = S(44) + pageHeight + Padding.Vertical;
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), wanted));
        }

        /// <summary>
        /// Lead, Auto tile, two columns of country tiles and the request link. Example at 96 DPI
        /// with an 18-pixel lead and six tiles: y runs 22 → 52 → 128 → 332, then 16 + 60 for the
        /// link gives 408, and the card becomes 430 high.
        /// </summary>
        private int LayoutPicker(int left, int y, int inner)
        {
            if (!_inShell)
            {
                var leadHeight = Math.Max(S(18), ContentView.MeasureTextFor(this, Lead, Brand.FontBody, inner));
                _lead.SetBounds(left, y, inner, leadHeight);
                y += leadHeight + S(TileGap);
            }

            _autoTile.SetBounds(left, y, inner, S(AutoTileHeight));
            y += S(AutoTileHeight) + S(TileGap);

            // Example: inner 564 gives left column (564 − 12) / 2 = 276 and right column 564 − 276
            // − 12 = 276; with an odd inner of 565 the right column takes the extra pixel, 277.
            var column = (inner - S(ColumnGap)) / 2;
            var tileHeight = S(60);
            for (int i = 0; i < _tiles.Count; i++)
            {
                var row = i / 2;
                var col = i % 2;
                _tiles[i].SetBounds(
                    left + col * (column + S(ColumnGap)),
                    y + row * (tileHeight + S(TileGap)),
                    col == 1 ? inner - column - S(ColumnGap) : column,
                    tileHeight);
            }

            if (_tiles.Count > 0)
            {
                // Rounds up, so 5 tiles take 3 rows: 3 × 60 + 2 × 12 = 204 pixels.
                var rows = (_tiles.Count + 1) / 2;
                y += rows * tileHeight + (rows - 1) * S(TileGap);
            }
            else
            {
                // With no country tiles the gap after the Auto tile is taken back, so only Pad
                // separates it from the request link.
                y -= S(TileGap);
            }

            // The link's position is set only when requests are allowed; otherwise it is hidden
            // and takes no space.
            if (_model.CanRequest)
            {
                y += S(Pad);
                _requestTile.SetBounds(left, y, inner, tileHeight);
                y += tileHeight;
            }
            return y;
        }

        /// <summary>
        /// The shell uses larger pills with normal-size fonts; standalone uses 30-pixel pills with
        /// small fonts.
        /// </summary>
        private int ReasonPillHeight => _inShell ? 32 : PillHeight;

        private int ReasonPad => _inShell ? 12 : PillPad;

        private Font ReasonFont(bool selected) => _inShell
            ? (selected ? Brand.FontBodySemibold : Brand.FontBody)
            : (selected ? Brand.FontSmallBold : Brand.FontSmall);

        private int DetailsBoxHeight => _inShell ? 40 : DetailsHeight;

        /// <summary>
        /// The placeholder copies the details caption's text and colour, and shows only in the
        /// shell on the Request screen while the box is empty and unfocused.
        /// </summary>
        private void SyncDetailsHint()
        {
            if (_detailsHint == null)
            {
                return;
            }
            _detailsHint.Text = _detailsCaption.Text;
            _detailsHint.ForeColor = _detailsCaption.ForeColor == Brand.Text ? Brand.Text : Brand.TextMuted;
            _detailsHint.Visible = _inShell && _screen == Screen.Request
                && _detailsBox.TextLength == 0 && !_detailsBox.Focused;
        }

        /// <summary>
        /// Lays out the request form: country row, optional exists line, wrapping reason pills,
        /// details box, optional error line and the buttons.
        /// </summary>
        private int LayoutRequest(int left, int y, int inner)
        {
            if (!_inShell)
            {
                var leadHeight = Math.Max(S(18), ContentView.MeasureTextFor(this, RequestLead, Brand.FontBody, inner));
                _requestLead.SetBounds(left, y, inner, leadHeight);
                y += leadHeight + S(Pad);
            }

            _countryCaption.SetBounds(left, y, inner, S(20));
            y += S(20) + S(8);
            var mark = S(MarkSize);
            var boxHeight = _countryBox.PreferredHeight;
            if (_inShell)
            {
                // The row is tall enough for the box plus 8 pixels above and below, or the mark
                // plus 8, whichever is larger; the mark sits 8 pixels in from the frame's left
                // edge and the box starts 8 pixels right of it.
                var rowHeight = Math.Max(boxHeight + S(8) * 2, mark + S(8));
                _countryFrame.SetBounds(left, y, inner, rowHeight);
                _countryMark.SetBounds(S(12) - S(4), (rowHeight - mark) / 2, mark, mark);
                var contentLeft = _countryMark.Right + S(8);
                _countryBox.SetBounds(contentLeft, (rowHeight - boxHeight) / 2, Math.Max(0, inner - contentLeft - S(12)), boxHeight);
                y += rowHeight;
            }
            else
            {
                // Standalone the mark sits outside the frame on the left; the frame and the mark
                // are centred vertically in a row as tall as the taller of the two.
                var fieldLeft = left + mark + S(8);
                var fieldWidth = inner - (fieldLeft - left);
                var fieldHeight = boxHeight + S(FieldPadV) * 2;
                var rowHeight = Math.Max(mark, fieldHeight);
                _countryMark.SetBounds(left, y + (rowHeight - mark) / 2, mark, mark);
                _countryFrame.SetBounds(fieldLeft, y + (rowHeight - fieldHeight) / 2, fieldWidth, fieldHeight);
                // Frame-relative coordinates: the box is inset by 12 horizontally and 8 vertically
                // inside its frame.
                _countryBox.SetBounds(S(FieldPadH), S(FieldPadV), fieldWidth - S(FieldPadH) * 2, boxHeight);
                y += rowHeight;
            }
            if (Existing() != null)
            {
                var existsHeight = Math.Max(S(16), ContentView.MeasureTextFor(this, _existsLine.Text, Brand.FontSmall, inner));
                _existsLine.SetBounds(left, y + S(4), inner, existsHeight);
                y += S(4) + existsHeight;
            }

            y += S(_inShell ? Pad - 4 : Pad);
            _reasonCaption.SetBounds(left, y, inner, S(20));
            y += S(20) + S(8);
            var pillX = left;
            var pillHeight = S(ReasonPillHeight);
            foreach (var pill in _reasonPills)
            {
                // Width is always measured with the selected font, so selecting a pill does not
                // change its width or the wrapping.
                var width = TextRenderer.MeasureText(pill.Text, ReasonFont(true),
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width
                    + S(ReasonPad) * 2;
                width = Math.Min(width, inner);
                // A pill wraps only when it is not first in its row, so an over-wide first pill
                // stays on its row, clamped to the inner width.
                if (pillX > left && pillX + width > left + inner)
                {
                    pillX = left;
                    y += pillHeight + S(8);
                }
                pill.SetBounds(pillX, y, width, pillHeight);
                pillX += width + S(8);
            }
            y += pillHeight + S(12);
            if (!_inShell)
            {
                _detailsCaption.SetBounds(left, y, inner, S(18));
                y += S(18) + S(4);
            }
            // Standalone the frame is 64 + 2 × 8 = 80 design pixels high; in the shell 40 + 16 =
            // 56.
            var detailsFrameHeight = S(DetailsBoxHeight) + S(FieldPadV) * 2;
            _detailsFrame.SetBounds(left, y, inner, detailsFrameHeight);
            _detailsBox.SetBounds(S(FieldPadH), S(FieldPadV), inner - S(FieldPadH) * 2, S(DetailsBoxHeight));
            if (_detailsHint != null)
            {
                _detailsHint.SetBounds(_detailsBox.Left, _detailsBox.Top,
                    _detailsBox.Width, Math.Min(_detailsBox.Height, Brand.FontBody.Height + S(2)));
            }
            y += detailsFrameHeight;

            var hasError = !string.IsNullOrEmpty(_error);
            if (hasError)
            {
                var errorTop = S(_inShell ? 4 : 8);
                var errorHeight = Math.Max(S(16), ContentView.MeasureTextFor(this, _errorLine.Text, Brand.FontSmall, inner));
                _errorLine.SetBounds(left, y + errorTop, inner, errorHeight);
                y += errorTop + errorHeight;
            }

            // In the shell a visible error line replaces the usual Pad gap before the buttons with
            // 8 pixels.
            y += S(_inShell && hasError ? 8 : Pad);
            if (_inShell)
            {
                // Shell buttons: a full-width 44-pixel Send, then a 36-pixel Back centred under
                // it.
                var buttonHeight = S(44);
                _sendButton.SetBounds(left, y, inner, buttonHeight);
                y += buttonHeight + S(8);
                var backHeight = S(36);
                var backWidth = ButtonWidth(_backButton.Text);
                _backButton.SetBounds(left + (inner - backWidth) / 2, y, backWidth, backHeight);
                return y + backHeight;
            }
            // Standalone: Send is right-aligned and Back sits 8 pixels to its left, both 38 high.
            var height = S(38);
            var sendWidth = ButtonWidth(_sendButton.Text);
            var backW = ButtonWidth(_backButton.Text);
            _sendButton.SetBounds(left + inner - sendWidth, y, sendWidth, height);
            _backButton.SetBounds(left + inner - sendWidth - S(8) - backW, y, backW, height);
            return y + height;
        }

        /// <summary>
        /// Check mark, title, the thank-you text and a right-aligned Done button; text heights are
        /// measured at the inner width so long country names wrap.
        /// </summary>
        private int LayoutDone(int left, int y, int inner)
        {
            var mark = S(40);
            _doneMark.SetBounds(left, y, mark, mark);
            y += mark + S(Pad);
            var titleHeight = Math.Max(S(26), ContentView.MeasureTextFor(this, DoneTitle, Brand.FontTitle, inner));
            _doneTitle.SetBounds(left, y, inner, titleHeight);
            y += titleHeight + S(8);
            var textHeight = Math.Max(S(20), ContentView.MeasureTextFor(this, _doneText.Text, Brand.FontBody, inner));
            _doneText.SetBounds(left, y, inner, textHeight);
            y += textHeight + S(MarkSize);

            var buttonWidth = ButtonWidth(_doneButton.Text);
            _doneButton.SetBounds(left + inner - buttonWidth, y, buttonWidth, S(38));
            return y + S(38);
        }

        /// <summary>
        /// Measures the label in the bold body font, converts it with Dpi.ToLayout and adds 24 on
        /// each side; the result is never below 120 scaled pixels.
        /// </summary>
        private int ButtonWidth(string text)
        {
            var labelWidth = TextRenderer.MeasureText(text ?? string.Empty, Brand.FontBodyBold,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            return Math.Max(S(120), Dpi.ToLayout(this, labelWidth) + S(MarkSize) * 2);
        }

        /// <summary>
        /// Layout runs again now that the handle exists, so S scales every size, and the window is
        /// then fitted to the screen's work area.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LayoutContent();
            WindowFit.FitToWorkArea(this);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The wheel goes to the scroll host only while the cursor is over it and it accepts
            // the scroll; otherwise normal handling applies.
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
                e.SuppressKeyPress = true;
                // Escape on the Request screen returns to the picker unless a send is in flight;
                // in every other case, including a send in flight, it closes the window.
                if (_screen == Screen.Request && !_busy)
                {
                    ShowScreen(Screen.Picker);
                    return;
                }
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // An embedded (non-top-level) form draws no border of its own.
            if (!TopLevel)
            {
                return;
            }
            using (var pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1.0F))
            {
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// Picker is the first member and so the default value of _screen.
        /// </summary>
        internal enum Screen { Picker, Request, Done }
    }
}
