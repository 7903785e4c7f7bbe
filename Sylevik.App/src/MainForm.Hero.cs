/*
 * Builds and lays out the main form's central hero area. It is a borderless card that holds a
 * header row (days pill, mode switch, bell), the connect dial, status and timer text, and the
 * blocks for errors, the subscription gate, the plan strip and the service strip. BuildHeroCard
 * creates every control once, many of them hidden at placeholder positions, and wires their events
 * to handlers in the form. LayoutHeroText then places them vertically in design units converted
 * through S, choosing one of three stacks from shared state: the closed-account gate, the error
 * tile when _state is Error, or the normal plate-plus-services stack. Layout does nothing until
 * BuildHeroCard has created the labels, and it reads _grid metrics and the flags
 * _accountClosedHero, _stripShown and _stripMode, so it has to run again whenever they change.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Cryptography;
using Sylevik.Core;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Creates each hero control once and adds it to _heroCard or to the error tile. Many start
        /// invisible at _grid.TextTop or at (0,0), and LayoutHeroText and LayoutErrorTile later
        /// give them their real positions.
        /// </summary>
        private void BuildHeroCard()
        {
            // The card is centred in the client width left after the side navigation and a 2-pixel
            // allowance, clamped at 0. For example, a client width of 1000, a nav width of 200 and
            // a card width of 600 give a left of (1000-2-200-600)/2 = 99. Its colours all equal
            // Brand.Bg and it has no shadow, so it reads as part of the background.
            _heroCard = new Card
            {
                Bounds = new Rectangle(Math.Max(0, (ClientSize.Width - 2
                    - SideNavPolicy.WidthFor(ClientSize.Width) - HeroCardWidth) / 2), 0,
                    HeroCardWidth, _grid.SurfaceHeight),
                BackColor = Brand.Bg,
                SurfaceColor = Brand.Bg,
                BorderColor = Brand.Bg,
                ShadowSpread = 0,
                ShowShadow = false
            };
            // The card must be in _content before the Resize hook is attached, because CenterStage
            // measures against _content.ClientSize.
            _content.Controls.Add(_heroCard);
            // Keeps the card centred whenever the content panel resizes; CenterStage returns early
            // while either control is still null.
            _content.Resize += (a, b) => CenterStage();

            // The bell's initial spot is the top-right 36-unit square; LayoutHeaderRow recomputes
            // it in scaled pixels.
            _bellButton = new BellButton
            {
                Location = new Point(HeroCardWidth - 36, 0),
                BackColor = Brand.Bg
            };
            _bellButton.Click += (a, b) => OpenNotices();
            _heroCard.Controls.Add(_bellButton);
            // The standard tooltip is used only for the bell. _homeTip is a separate DarkToolTip
            // that UpdateTermPill uses for the days pill.
            _bellTip = new ToolTip { InitialDelay = 500, AutoPopDelay = 8000, ReshowDelay = 200 };
            _bellTip.SetToolTip(_bellButton, "Уведомления");
            _homeTip = new DarkToolTip();

            // Счётчик дней — слева в строке шапки
            _termPill = new TermPill
            {
                Location = new Point(0, 2),
                BackColor = Brand.Bg
            };
            // Pill clicks are routed through OnTermPillClick, which ignores them in demo mode.
            _termPill.Click += (a, b) => OnTermPillClick();
            _heroCard.Controls.Add(_termPill);

            // The initial bounds centre a HeaderSwitchWidth-wide switch 2 units from the top.
            // LayoutHeaderRow later narrows it in small windows and keeps it between the pill and
            // the bell.
            _modeSwitch = new SegmentedChoice
            {
                Bounds = new Rectangle((HeroCardWidth - HeaderSwitchWidth) / 2, 2,
                    HeaderSwitchWidth, 32),
                Font = Brand.FontBody,
                Quiet = true,            // без кольца фокуса
                BackColor = Brand.Bg
            };
            // The two options are listed in the order FullTunnel, then BrowserOnly.
            // HeaderSwitchFits checks the segment widths against these same two titles in this
            // same order.
            _modeSwitch.SetOptions(AppSettings.ModeTitle(ConnectionMode.FullTunnel),
                AppSettings.ModeTitle(ConnectionMode.BrowserOnly));
            _modeSwitch.SelectedChanged += (a, b) => OnModeSwitchChanged();
            _heroCard.Controls.Add(_modeSwitch);

            // The dial is a square of _grid.DialSize centred horizontally at HeroDialTop; later
            // layout passes leave its position alone.
            _dial = new ConnectDial
            {
                Bounds = new Rectangle((HeroCardWidth - _grid.DialSize) / 2, HeroDialTop,
                    _grid.DialSize, _grid.DialSize),
                BackColor = Brand.Bg
            };
            _dial.Click += (a, b) => OnDialClick();
            _heroCard.Controls.Add(_dial);

            // статус подключения
            _statusLabel = MakeLabel("Отключено", new Rectangle(12, _grid.StatusTop, HeroTextWidth, 36),
                Brand.FontHeadlineSmall, Brand.Text, ContentAlignment.MiddleCenter, Brand.Bg);
            // The status label starts 36 units high with FontHeadlineSmall. LayoutGate may enlarge
            // it, and HideGate restores that height and font.
            _heroCard.Controls.Add(_statusLabel);

            // The timer, counters and mode labels all share the same row. LayoutHeroText moves all
            // three to the same top together.
            _timerLabel = MakeLabel("0:00:00", new Rectangle(12, _grid.TextTop, HeroTextWidth, 22),
                Brand.FontBody, Brand.TextMuted, ContentAlignment.MiddleCenter, Brand.Bg);
            _heroCard.Controls.Add(_timerLabel);

            // Pt 51: формулировки путей — muted-подпись под кнопкой
            _modeLabel = MakeLabel(string.Empty, new Rectangle(12, _grid.TextTop, HeroTextWidth, 22),
                Brand.FontBody, Brand.TextMuted, ContentAlignment.MiddleCenter, Brand.Bg);
            _modeLabel.Click += (a, b) => OnModeLineClick();
            // Hidden at creation; this file never shows it, and its click goes to OnModeLineClick.
            _modeLabel.Visible = false;
            _heroCard.Controls.Add(_modeLabel);
            // Created here but not bound to any control in this file; its delay settings differ
            // from the bell tooltip only in the longer 10-second pop time.
            _modeLineTip = new ToolTip { InitialDelay = 500, AutoPopDelay = 10000, ReshowDelay = 200 };

            // The notice is centred using NoticeWidth, which caps the stage width at 560.
            _extNotice = new HeroNotice
            {
                Bounds = new Rectangle((HeroCardWidth - NoticeWidth) / 2, _grid.TextTop,
                    NoticeWidth, 80),
                BackColor = Brand.Bg,
                Glyph = LineIcons.Glyph.Puzzle,
                Visible = false
            };
            // The notice raises two events: a click on its body and a click on its action, each
            // routed to its own handler.
            _extNotice.Click += (a, b) => OnExtNoticeClick();
            _extNotice.ActionClicked += (a, b) => OnExtNoticeAction();
            _heroCard.Controls.Add(_extNotice);

            // Pt 51: осмысленная ошибка — плашка поверх подвала плана
            _errorTile = new Card
            {
                Bounds = new Rectangle(0, _grid.TextTop, HeroCardWidth, 44),
                BackColor = Brand.Bg,
                SurfaceColor = Brand.Surface,
                ShadowSpread = 0,
                ShowShadow = false,
                CornerRadius = 14,
                Visible = false
            };
            _heroCard.Controls.Add(_errorTile);
            // The headline and reason labels start at (0,0) and are placed by LayoutErrorTile. The
            // headline stays hidden whenever ErrorTileHeadline returns null.
            _errorHeadLabel = MakeLabel(string.Empty, new Rectangle(0, 0, HeroCardWidth, 22),
                Brand.FontBodySemibold, Brand.Text, ContentAlignment.MiddleCenter, Brand.Surface);
            _errorHeadLabel.Visible = false;
            _errorTile.Controls.Add(_errorHeadLabel);
            _errorLabel = MakeLabel(string.Empty, new Rectangle(0, 0, HeroCardWidth, 44),
                Brand.FontBody, Brand.Text, ContentAlignment.MiddleCenter, Brand.Surface);
            _errorLabel.Visible = false;
            _errorTile.Controls.Add(_errorLabel);
            // Cancel always appears in the error layout, to the right of the primary button; its
            // width is measured from its text at layout time.
            _errorCancelLink = new FlatButton
            {
                Kind = FlatButtonKind.Link,
                Text = "Отмена",
                Bounds = new Rectangle(0, 0, 80, 32),
                BackColor = Brand.Surface
            };
            _errorCancelLink.Click += (a, b) => OnErrorCancelClick();
            _errorTile.Controls.Add(_errorCancelLink);
            _errorSupportLink = new FlatButton
            {
                Kind = FlatButtonKind.Link,
                Text = "Написать в поддержку",
                Bounds = new Rectangle(0, 0, 180, ErrorLinkHeight),
                BackColor = Brand.Surface
            };
            _errorSupportLink.Click += (a, b) => OnErrorSupportClick();
            _errorTile.Controls.Add(_errorSupportLink);
            // The clear-key link is shown only when the manual key is flagged dead and the
            // location-auto action is not being offered.
            _errorClearKeyLink = new FlatButton
            {
                Kind = FlatButtonKind.Link,
                Text = "Очистить ключ",
                Bounds = new Rectangle(0, 0, 140, ErrorLinkHeight),
                BackColor = Brand.Surface,
                Visible = false
            };
            _errorClearKeyLink.Click += (a, b) => OnErrorClearKeyClick();
            _errorTile.Controls.Add(_errorClearKeyLink);

            // The counters label starts with empty text; LayoutHeroText only moves it vertically.
            _countersLabel = MakeLabel(string.Empty, new Rectangle(12, _grid.TextTop,
                HeroTextWidth, 22), Brand.FontBody, Brand.TextMuted, ContentAlignment.MiddleCenter,
                Brand.Bg);
            _heroCard.Controls.Add(_countersLabel);

            // Строка «куда вернёмся» — под заголовком ворот
            _gateLine = MakeLabel("Подключение вернётся сразу после оплаты",
                new Rectangle(12, _grid.TextTop, HeroTextWidth, 22), Brand.FontBodyLarge,
                Brand.TextMuted, ContentAlignment.MiddleCenter, Brand.Bg);
            _gateLine.Visible = false;
            _heroCard.Controls.Add(_gateLine);
            // The button is BaseTextRegion wide here; LayoutGate clamps that width to the stage
            // width.
            _gateButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Font = Brand.FontButton,
                Text = "Выбрать тариф",
                Bounds = new Rectangle((HeroCardWidth - BaseTextRegion) / 2, _grid.TextTop,
                    BaseTextRegion, 44),
                BackColor = Brand.Bg,
                Visible = false
            };
            _gateButton.Click += (a, b) => OnGateButtonClick();
            _heroCard.Controls.Add(_gateButton);
            // Вход для покупавшего без почтовой сессии
            _gateSignIn = new FlatButton
            {
                Kind = FlatButtonKind.Link,
                Text = "Уже покупали? Войти",
                Bounds = new Rectangle((HeroCardWidth - 200) / 2, _grid.TextTop, 200, 28),
                BackColor = Brand.Bg,
                Visible = false
            };
            _gateSignIn.Click += (a, b) => OnSignInLinkClick();
            _heroCard.Controls.Add(_gateSignIn);

            // полоса сервисов под плашкой плана (или вместо неё)
            _serviceStrip = new ServiceStrip
            {
                Bounds = new Rectangle((HeroCardWidth - 260) / 2, _grid.TextTop,
                    260, ServiceStrip.FullHeight)
            };
            _heroCard.Controls.Add(_serviceStrip);

            // Плашка плана. Клик по действию — CTA, по факту — действие этого факта.
            _planStrip = new PlanStrip
            {
                GridLayout = _grid.TileGrid,
                Bounds = new Rectangle((HeroCardWidth - _grid.TrafficBarWidth) / 2, _grid.PlanStripTop,
                    _grid.TrafficBarWidth, _grid.TileHeight),
                Visible = false
            };
            // A fact of Action goes to the plan's call-to-action handler; every other fact is
            // passed on to OnPlanFact.
            _planStrip.FactClicked += (sender, e) =>
            {
                if (e.Fact == PlanFact.Action) { OnPlanStripCta(); return; }
                OnPlanFact(e.Fact);
            };
            _heroCard.Controls.Add(_planStrip);

            // The retry button is parented to the error tile, so its coordinates are relative to
            // the tile; LayoutErrorTile swaps it with _locAutoButton.
            _retryButton = new FlatButton
            {
                Text = "Повторить",
                Kind = FlatButtonKind.Primary,
                Bounds = new Rectangle(0, 0, RetryButtonWidth, 32),
                BackColor = Brand.Surface,
                Visible = false
            };
            _retryButton.Click += (a, b) => OnRetryClick();
            // парентится на _errorTile — ошибка появляется поверх подвала плана
            _errorTile.Controls.Add(_retryButton);

            // Location controls are built after the error tile exists, since LayoutErrorTile
            // reaches _locAutoButton and the key line that are created there.
            BuildLocationControls();

            // Tab order runs switch, bell, dial; other controls keep the index they got when they
            // were added.
            _modeSwitch.TabIndex = 0;
            _bellButton.TabIndex = 1;
            _dial.TabIndex = 2;

            // Runs last, once every hero control has been created and parented.
            Dpi.ApplyDesignScale(this); // TextRenderer-метки (RTM > 96 DPI)
        }

        // ---------- Дизайн-единицы ----------
        private int S(int value)
        {
            // Returns the value unchanged until the window handle exists, so any layout done
            // before creation works in raw design units.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private int NoticeWidth
        {
            // Caps the notice at 560 so it stays readable on wide stages; for example, a stage of
            // 700 gives 560 and a stage of 480 gives 480.
            get { return Math.Min(_grid.StageWidth, 560); }
        }

        private void CenterStage()
        {
            // The Resize hook can fire before the card or the content panel exists.
            if (_heroCard == null || _content == null)
                return;
            // For example, content 800 and card 600 give a left of 100; content 500 and card 600
            // give max(0,-50) = 0, pinning the card to the left edge.
            int left = Math.Max(0, (_content.ClientSize.Width - _heroCard.Width) / 2);
            // Left is assigned only when it changes, which avoids needless moves on repeated
            // Resize events.
            if (_heroCard.Left != left)
                _heroCard.Left = left;
        }

        /// <summary>
        /// Positions the text area under the dial in design units and picks exactly one of three
        /// branches: gate, error or normal. Each branch hides or shows the plan plate and the
        /// service strip itself, so every path leaves them in a consistent state.
        /// </summary>
        private void LayoutHeroText()
        {
            if (_statusLabel == null || _countersLabel == null || _gateLine == null)
                return;
            // LayoutLocationRow returns the height it adds, pushing the text block down by that
            // amount.
            int top = _grid.TextTop + LayoutLocationRow();
            LayoutHeaderRow();
            // потолок полосы сервисов — над плашкой плана, если она показана
            int cap = _stripShown ? _grid.PlanStripTop - 8 : _grid.TextBottom;

            // Ворота подписки: раскладка в дизайн-единицах (Р39).
            if (_accountClosedHero)
            {
                // In the gate state the error tile, plate and services are all suppressed. The
                // gate title starts 40 units above top, which is the 36-unit status height plus 4.
                HideErrorTile();
                LayoutGate(top - 36 - 4);
                SetPlateShown(false, 0);
                ShowServiceStrip(false, 0);
                return;
            }
            HideGate();
            // Only Top changes here, so the heights and widths set at creation stay as they are.
            _timerLabel.Top = S(top);
            _countersLabel.Top = S(top);
            _modeLabel.Top = S(top);
            if (_state == ConnectionState.Error)
            {
                // The error tile starts 12 units below the text row (top - 4 + 16).
                LayoutErrorTile(top - 4 + 16);
                SetPlateShown(false, 0);
                ShowServiceStrip(false, 0);
                return;
            }
            HideErrorTile();
            // Worked trace with top 300: y is 322, a wanted plate sits at 330, y becomes 366, and
            // the strip top is 398. The room offered to StripModeForRoom is then cap - 398.
            int y = top + 22;                                // подпись пути под кнопкой
            bool plate = PlateWanted();
            SetPlateShown(plate, y + 8);
            if (plate) y += 44;
            // сервисы — после плашки (либо после подписи пути)
            int stripTop = y + 32;                           // 32 — верхний внутренний отступ
            Nullable<ServiceStrip.StripMode> mode = StripModeForRoom(cap - stripTop);
            Nullable<PlanStripKind> kind = _planModel == null ? (Nullable<PlanStripKind>)null
                : _planModel.Kind;
            // The strip needs both a fitting mode and HomeCenterPolicy's consent for the current
            // plan kind, which is null when there is no plan model.
            bool stripShown = _serviceStrip != null && mode.HasValue
                && HomeCenterPolicy.ShowsServiceStrip(kind, false, false);
            // _stripMode keeps its previous value when there is no room, so a later
            // ShowServiceStrip call reuses the last mode that fitted.
            if (mode.HasValue) _stripMode = mode.Value;
            ShowServiceStrip(stripShown, stripTop);
        }

        /// <summary>Режим сервис-плиток по доступной высоте — полный формат
        /// или никакого, если места меньше минимума.</summary>
        internal static Nullable<ServiceStrip.StripMode> StripModeForRoom(int room)
        {
            // Returns only Full or null; the smaller modes are never chosen here, unlike
            // StripModeFor.
            if (room < ServiceStrip.HeightFor(ServiceStrip.StripMode.Full))
                return null;
            return ServiceStrip.StripMode.Full;
        }

        // ---------- Шапка — счётчик дней, переключатель, уведомления ----------
        private void LayoutHeaderRow()
        {
            // Places the pill, the switch and the bell in scaled pixels, with each one's centre 18
            // design units from the top.
            if (_modeSwitch == null || _bellButton == null || _termPill == null || _heroCard == null)
                return;
            // переключатель по центру, счётчик дней слева, колокольчик справа
            int cw = _grid.StageWidth;
            // A stage narrower than 560 switches to a compact pill and to a switch sized to its
            // text.
            bool narrow = cw < 560;
            int sideMargin = S(18);
            int bell = S(36);          // колокольчик в каждом состоянии героя
            // The bell's top is sideMargin minus half its size, so at 96 DPI it is 18 - 18 = 0,
            // flush with the card's top.
            _bellButton.SetBounds(S(cw) - bell, sideMargin - bell / 2, bell, bell);
            if (_modeSwitch.FitToText != narrow)
                _modeSwitch.FitToText = narrow;
            // In narrow mode the preferred fit width is converted into layout units; otherwise the
            // fixed HeaderSwitchWidth is scaled.
            int switchWidth = narrow ? Dpi.ToLayout(this, _modeSwitch.PreferredFitWidth)
                : S(HeaderSwitchWidth);
            int switchHeight = S(32);
            // узкое окно — компактная пилюля
            _termPill.Compact = narrow;
            int termPillWidth = 0;
            // The pill's text and width are computed only when a day count exists; otherwise the
            // width stays 0 and the left slot falls back to the bell's width.
            if (_termPillDays.HasValue)
            {
                string pillText = HomeCenterPolicy.PillText(_termPillDays.Value, narrow);
                // Text is assigned only when it differs under an ordinal comparison, which avoids
                // repaint churn.
                if (!string.Equals(_termPill.Text, pillText, StringComparison.Ordinal))
                    _termPill.Text = pillText;
                termPillWidth = Dpi.ToLayout(this, _termPill.PreferredWidthFor(
                    Dpi.Scale(this, 32)));
            }
            // переключатель встаёт в центр между пилюлей и колокольчиком;
            // слот колокольчика — всегда, иначе узкий переключатель уходит под кнопку
            int headerGap = S(8);
            // Reserving a bell-sized slot on the left even without the pill keeps the switch
            // centred between two equal margins.
            int leftSlot = termPillWidth > 0 ? termPillWidth + headerGap : bell + headerGap;
            int rightSlot = S(cw) - bell - headerGap;
            // Example at 96 DPI with cw 600 and a 300-wide switch: left is 150, leftSlot is 44 and
            // rightSlot is 556, so no clamping happens. If the pill took 200 units, leftSlot would
            // be 208 and the switch would move right to 208.
            int switchLeft = (S(cw) - switchWidth) / 2;
            if (switchLeft < leftSlot)
                switchLeft = leftSlot;
            // If pushing the switch right makes it overrun the bell's slot, it is narrowed
            // instead; the width never goes below 0.
            if (switchLeft + switchWidth > rightSlot)
                switchWidth = Math.Max(0, rightSlot - switchLeft);
            _modeSwitch.SetBounds(switchLeft, sideMargin - switchHeight / 2,
                switchWidth, switchHeight);
            bool showSwitch = !_accountClosedHero;
            if (_modeSwitch.Visible != showSwitch)
                _modeSwitch.Visible = showSwitch;
            int pillHeight = S(32);
            // The width is at least 1 so SetBounds never gets a zero width while the pill is
            // hidden.
            _termPill.SetBounds(0, sideMargin - pillHeight / 2,
                Math.Max(1, termPillWidth), pillHeight);
            // The pill shows only with a day count and outside the closed-account gate; the switch
            // likewise hides in the gate.
            _termPill.Visible = _termPillDays.HasValue && !_accountClosedHero;
        }

        /// <summary>Обе половины переключателя вмещают свои подписи.</summary>
        internal bool HeaderSwitchFits()
        {
            // Measures each mode title in the semibold body font and fails if the text plus 8
            // scaled units of padding on each side exceeds its segment width by more than 0.5. It
            // returns false when there are no segments.
            if (_modeSwitch == null)
                return false;
            RectangleF[] segs = _modeSwitch.SegmentRects();
            string[] labels = {
                AppSettings.ModeTitle(ConnectionMode.FullTunnel),
                AppSettings.ModeTitle(ConnectionMode.BrowserOnly)
            };
            // A 1×1 bitmap supplies a Graphics object for measuring without needing a window
            // handle.
            using (Bitmap bmp = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bmp))
            {
                for (int i = 0; i < segs.Length && i < labels.Length; i++)
                {
                    int w = TextRenderer.MeasureText(g, labels[i], Brand.FontBodySemibold,
                        new Size(int.MaxValue, int.MaxValue),
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                            | TextFormatFlags.NoPadding).Width;
                    if (w + Dpi.Scale(this, 8) * 2 > segs[i].Width + 0.5f) // боковые прокладки
                        return false;
                }
            }
            return segs.Length > 0;
        }

        /// <summary>Стыковка шапки: пилюля счётчика, переключатель, колокольчик.</summary>
        internal Rectangle[] HeaderRowRects()
        {
            // The order is fixed: pill, switch, bell. The pill's slot is Rectangle.Empty when
            // there is no day count, even though the control exists.
            return new[]
            {
                _termPill != null && _termPillDays.HasValue ? _termPill.Bounds : Rectangle.Empty,
                _modeSwitch == null ? Rectangle.Empty : _modeSwitch.Bounds,
                _bellButton == null ? Rectangle.Empty : _bellButton.Bounds
            };
        }

        /// <summary>Пилюля счётчика подписки: дни по плану и аккаунту, подсказка —
        /// с датой окончания (HomeCenterPolicy).</summary>
        private void UpdateTermPill()
        {
            // Recomputes the day count from the plan kind and account, and sets the pill tooltip
            // to the expiry text (or clears it when there are no days). It then re-lays out the
            // header, because the pill's width and the switch's clamp depend on the count.
            if (_termPill == null)
                return;
            Nullable<PlanStripKind> kind = _planModel == null ? (Nullable<PlanStripKind>)null
                : _planModel.Kind;
            _termPillDays = HomeCenterPolicy.PillDays(kind, _account);
            if (_homeTip != null)
                _homeTip.SetToolTip(_termPill, !_termPillDays.HasValue ? null
                    : HomeCenterPolicy.PillTip(_account != null
                        ? Sylevik.Core.BillingApi.ParseIsoUtc(_account.ExpireAt)
                        : (DateTime?)null));
            LayoutHeaderRow();
        }

        internal string TermPillText
        {
            // Null whenever the pill is hidden, which matches the visibility rule in
            // LayoutHeaderRow.
            get { return !_termPillDays.HasValue || _accountClosedHero || _termPill == null
                ? null : _termPill.Text; }
        }

        /// <summary>Клик по пилюле — действие плана по его виду (HomeCenterPolicy).</summary>
        private void OnTermPillClick()
        {
            if (_demo)
                return;
            Nullable<PlanStripKind> kind = _planModel == null ? (Nullable<PlanStripKind>)null
                : _planModel.Kind;
            OnPlanAction(HomeCenterPolicy.PillAction(kind));
        }

        /// <summary>
        /// Lays out the error tile's children in tile-relative coordinates, stacking them down an
        /// innerY cursor in design units. The cursor starts at 24, gains 26 for a headline, the
        /// measured text height plus 12 for the reason, 36 for the buttons, ErrorLinkHeight when
        /// links show, and 12 at the bottom; the total becomes the tile height.
        /// </summary>
        private void LayoutErrorTile(int designTop)
        {
            if (_errorTile == null)
                return;
            int cw = _grid.StageWidth;
            // узкий режим: полоса с отступом 16
            int side = cw >= 560 ? 24 : 16;
            int innerWidth = cw - side * 2;
            int innerY = 24;
            // innerY starts at 24 as top padding, and the key line, when shown, adds
            // its own height before the headline.
            innerY += LayoutLocationErrorLine(innerY, side, innerWidth);   // строка ключа, если битый
            string headline = ErrorTileHeadline();
            _errorHeadLabel.Visible = headline != null;
            if (headline != null)
            {
                _errorHeadLabel.Text = headline;
                _errorHeadLabel.SetBounds(S(side), S(innerY), S(innerWidth), S(22));
                innerY += 26;
            }
            if (_errorLabel.Text.Length > 0)
            {
                // Высота измеряется в дизайн-единицах на текущем DPI (до трёх строк);
                // ширина — сбалансированная, чтобы строки не рвались неровно.
                int hgt = MeasureDesignHeight(_errorLabel.Text, Brand.FontBody, innerWidth, 3);
                // Text is capped at three lines. Its width is the balanced width plus 2, but never
                // more than the inner width, and the label is centred within the inner area.
                int textWidth = Math.Min(S(innerWidth),
                    G2.BalancedWidth(this, _errorLabel.Text, Brand.FontBody, S(innerWidth)) + S(2));
                _errorLabel.SetBounds(S(side) + (S(innerWidth) - textWidth) / 2, S(innerY),
                    textWidth /* динамическая: зависит от текста */, S(hgt));
                innerY += hgt + 12;
            }
            // Кнопка действия (Primary) и «Отмена» — парой по центру.
            bool locAuto = LocationAutoWanted();
            FlatButton primaryButton = locAuto ? _locAutoButton : _retryButton;
            _retryButton.Visible = !locAuto;
            _locAutoButton.Visible = locAuto;
            primaryButton.Kind = FlatButtonKind.Primary;
            // Ширина кнопок — по измеренному тексту плюс поля, не меньше RetryButtonWidth.
            int primaryWidth = Math.Max(S(RetryButtonWidth),
                MeasureButtonPx(primaryButton) + S(16) * 2);
            int cancelWidth = MeasureButtonPx(_errorCancelLink) + S(12) * 2;
            int gap = S(8);
            // The primary button and Cancel are centred as one group, but never start left of the
            // side margin.
            int actionLeft = Math.Max(S(side), (S(cw) - (primaryWidth + gap + cancelWidth)) / 2);
            primaryButton.SetBounds(actionLeft, S(innerY), primaryWidth, S(32));
            _errorCancelLink.SetBounds(actionLeft + primaryWidth + gap, S(innerY),
                cancelWidth, S(32));
            _errorCancelLink.Visible = true;
            innerY += 36;

            // Поддержка/очистка — строкой ссылок под кнопкой; обе видимы — пара по центру.
            bool showSupport = locAuto || (!_errorSupport || _errorDeviceLimit);
            _errorSupportLink.Visible = showSupport;
            bool showClear = !locAuto && _errorManualKeyDead;
            _errorClearKeyLink.Visible = showClear;
            if (showSupport || showClear)
            {
                int supportWidth = showSupport ? MeasureButtonPx(_errorSupportLink)
                    + S(12) * 2 : 0;
                int clearWidth = showClear ? MeasureButtonPx(_errorClearKeyLink)
                    + S(12) * 2 : 0;
                int pairGap = showSupport && showClear ? S(8) : 0;
                // When both links show, clear-key goes first on the left and support follows after
                // an 8-unit gap, with the pair centred and clamped to the side margin.
                int pairLeft = Math.Max(S(side),
                    (S(cw) - clearWidth - pairGap - supportWidth) / 2);
                if (showClear)
                    _errorClearKeyLink.SetBounds(pairLeft, S(innerY), clearWidth, S(ErrorLinkHeight));
                if (showSupport)
                    _errorSupportLink.SetBounds(pairLeft + clearWidth + pairGap, S(innerY),
                        supportWidth, S(ErrorLinkHeight));
                innerY += ErrorLinkHeight;
            }

            innerY += 12;
            // плашка плана видна, только если плитка ошибки до неё не достаёт
            int planRoom = _grid.PlanStripTop - 8 - designTop;
            if (_planStrip != null)
                _planStrip.Visible = _stripShown && PlanStrip.ShowsTile(_planModel)
                    && innerY <= planRoom;
            // The tile spans the full stage width and its height is the final cursor value.
            _errorTile.SetBounds(0, S(designTop), S(cw), S(innerY));
            _errorTile.Visible = true;
        }

        private void HideErrorTile()
        {
            // Also hides the location-auto button and the key line, which live inside the tile, so
            // none of them linger outside the error state.
            if (_errorTile != null)
                _errorTile.Visible = false;
            if (_locAutoButton != null)
                _locAutoButton.Visible = false;
            if (_locErrorLine != null)
                _locErrorLine.Visible = false;
        }

        /// <summary>Заголовок плитки ошибки: общий «Не удалось подключиться» не показывается.</summary>
        private string ErrorTileHeadline()
        {
            // Null or empty headlines and the generic "Не удалось подключиться" text all give
            // null, which hides the headline row.
            string headline = _errorHeadline;
            if (string.IsNullOrEmpty(headline)
                || string.Equals(headline, "Не удалось подключиться", StringComparison.Ordinal))
                return null;
            return headline;
        }

        /// <summary>Видимый текст плитки ошибки (заголовок + причина).</summary>
        internal string ErrorTileText
        {
            get
            {
                // Reports text only while the tile is actually in play: the error state, outside
                // the gate, with the label built.
                if (_state != ConnectionState.Error || _accountClosedHero || _errorLabel == null)
                    return null;
                string headline = ErrorTileHeadline();
                return headline == null ? _errorLabel.Text : headline + " " + _errorLabel.Text;
            }
        }

        /// <summary>Ширина текста кнопки/ссылки в дизайн-единицах.</summary>
        private int MeasureButtonPx(FlatButton button)
        {
            // design-юниты: кнопки лежат в дизайн-коорд (Р39)
            int width = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.NoPadding).Width;
            // Measured without padding in pixel units and converted back through Dpi.ToLayout, to
            // match the design-coordinate layout around it.
            return Dpi.ToLayout(this, width);
        }

        /// <summary>Высота параграфа в дизайн-единицах на текущем DPI.</summary>
        private int MeasureDesignHeight(string text, Font font, int designWidth, int maxLines)
        {
            // Wraps the text at the design width scaled to pixels; for example, a factor of 1.5
            // and a width of 300 give 450.
            float factor = Dpi.Factor(this);
            int clientWidth = Math.Max(1, (int)Math.Round(designWidth * factor));
            Size measured = TextRenderer.MeasureText(text ?? string.Empty, font,
                new Size(clientWidth, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            // "Ag" gives the height of one line. The wrapped height is capped at maxLines of
            // these, converted back to design units, and then given 2 extra units.
            int lineHeight = TextRenderer.MeasureText("Ag", font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            return Dpi.ToDesign(Math.Min(measured.Height, lineHeight * maxLines), factor) + 2;
        }

        private void LayoutGate(int titleTop)
        {
            int cw = _grid.StageWidth;
            // Заголовок по содержимому (Р37): до двух строк, не ниже 36
            int titleHeight = Math.Max(36, MeasureDesignHeight(_statusLabel.Text,
                Brand.FontHeadlineMedium, HeroTextWidth, 2));
            _statusLabel.SetBounds(S(12), S(titleTop), S(HeroTextWidth), S(titleHeight));
            int gateY = titleTop + titleHeight + 8;
            _gateLine.SetBounds(S(12), S(gateY), S(HeroTextWidth), S(22));
            _gateLine.Visible = true;
            gateY += 46;
            // The button is BaseTextRegion wide but shrinks to the stage width on narrow stages,
            // staying centred.
            int gateWidth = Math.Min(BaseTextRegion, cw);
            _gateButton.SetBounds(S((cw - gateWidth) / 2), S(gateY), S(gateWidth), S(44));
            _gateButton.Visible = true;
            // Вход для покупавшего без почтовой сессии: под CTA
            gateY += 56;
            bool offerSignIn = GateOffersSignIn();
            if (offerSignIn)
            {
                // The sign-in link is sized to its text plus 12 units on each side and centred.
                int signInWidth = MeasureButtonPx(_gateSignIn) + S(12) * 2;
                _gateSignIn.SetBounds((S(cw) - signInWidth) / 2, S(gateY), signInWidth, S(28));
            }
            _gateSignIn.Visible = offerSignIn;
        }

        private void HideGate()
        {
            // A null _gateLine means the gate controls were never built, so nothing needs hiding.
            if (_gateLine == null)
                return;
            _gateLine.Visible = false;
            _gateButton.Visible = false;
            _gateSignIn.Visible = false;
            // Заголовок гейта менял размер на время барьера — восстановить
            if (_statusLabel.Height != S(36))
                _statusLabel.Height = S(36);
            if (!ReferenceEquals(_statusLabel.Font, Brand.FontHeadlineSmall))
                _statusLabel.Font = FitHeadline(_statusLabel.Text);
        }

        /// <summary>Предлагать ли на воротах ссылку входа: нет почтовой сессии и
        /// барьер выхода не поднят.</summary>
        private bool GateOffersSignIn()
        {
            // The link shows only without an account email and while the signed-out barrier is
            // down.
            return string.IsNullOrEmpty(_accountEmail) && !IsSignedOutBarrierUp();
        }

        internal string GateButtonText
        {
            get { return !_accountClosedHero || _gateButton == null ? null : _gateButton.Text; }
        }

        internal string GateSignInText
        {
            get { return !_accountClosedHero || _gateSignIn == null || !GateOffersSignIn()
                ? null : _gateSignIn.Text; }
        }

        /// <summary>Кнопка ворот: в ошибке денежного гейта — повторная проверка,
        /// иначе — CTA плашки плана.</summary>
        private void OnGateButtonClick()
        {
            // Demo mode ignores the button. In an error state where the money gate has failed, the
            // click retries; otherwise it acts as the plan's call to action.
            if (_demo)
                return;
            if (_state == ConnectionState.Error && MoneyGateInError())
            {
                OnRetryClick();
                return;
            }
            OnPlanStripCta();
        }

        /// <summary>«Отмена» в ошибке — принудительное отключение.</summary>
        private void OnErrorCancelClick()
        {
            // In demo mode Cancel resets the demo to its "anon" state instead of disconnecting.
            if (_demo)
            {
                ApplyDemoState("anon");
                return;
            }
            AppLog.Write("ui error_cancel");
            Disconnect(true);
        }

        /// <summary>«Очистить ключ» в плитке: ручная очистка ключа,
        /// затем принудительное отключение.</summary>
        private void OnErrorClearKeyClick()
        {
            // The guard repeats the visibility rule, so a stray click does nothing unless the key
            // is flagged dead. If the clearing step reports failure, the connection is left alone.
            if (_demo || !_errorManualKeyDead)
                return;
            if (!ClearManualKeyByHand())
                return;
            // Logs the same entry as Cancel, then forces a disconnect.
            AppLog.Write("ui error_cancel");
            Disconnect(true);
        }

        /// <summary>Поддержка из плитки ошибки — экран аккаунта с разделом поддержки.</summary>
        private void OnErrorSupportClick()
        {
            if (_demo)
                return;
            OpenAccountScreen(AccountScreen.Support, false, false);
        }

        /// <summary>Высота плитки ошибки: строка ключа + причина, кнопка и ссылки.</summary>
        private int ErrorBlockHeight()
        {
            // Adds 84 design units when a reason text is present and 32 without one, on top of the
            // key line's height.
            bool reason = _errorLabel != null && _errorLabel.Text.Length > 0;
            return LocationErrorLineHeight() + (reason ? 84 : 32);
        }

        /// <summary>Верх полосы сервисов: у низа области, но не ниже текста с зазором 12
        /// и не выше afterBlock.</summary>
        private int HeroStripTop(int textTop, int region, int afterBlock)
        {
            // Example with textTop 100, region 300, a strip 80 high and TallestHeroText 40: the
            // bottom-aligned top is 320 and the floor is 152. The lower of the two is 152, and the
            // result is raised to afterBlock if afterBlock is larger.
            int stripy = textTop + region - ServiceStrip.HeightFor(_stripMode);
            int floor = textTop + TallestHeroText + 12;
            return Math.Max(afterBlock, Math.Min(floor, stripy));
        }

        internal static bool StripFits(int region, int textHeight)
        {
            // Asks whether the smallest strip form, icons only, fits in the region after the text
            // and a 12-unit gap.
            return region - textHeight - 12 >= ServiceStrip.HeightFor(ServiceStrip.StripMode.IconsOnly);
        }

        internal static ServiceStrip.StripMode StripModeFor(int region, int textHeight)
        {
            // The strip is Full when its full height fits, NoCaption when at least that height
            // fits, and otherwise IconsOnly, whose height this method does not check.
            int room = region - textHeight - 12;
            if (room >= ServiceStrip.HeightFor(ServiceStrip.StripMode.Full))
                return ServiceStrip.StripMode.Full;
            if (room < ServiceStrip.HeightFor(ServiceStrip.StripMode.NoCaption))
                return ServiceStrip.StripMode.IconsOnly;
            return ServiceStrip.StripMode.NoCaption;
        }

        private void ShowServiceStrip(bool visible, int designTop)
        {
            if (_serviceStrip == null)
                return;
            // Mode, height, top and the active flag are refreshed only when the strip is shown;
            // hiding it leaves its last geometry in place.
            if (visible)
            {
                _serviceStrip.Mode = _stripMode;
                _serviceStrip.Height = S(ServiceStrip.HeightFor(_stripMode));
                _serviceStrip.Top = S(designTop);
                // Services count as working according to policy, based on connection state, the
                // mode that should be shown, and whether any mode warning is present.
                bool connected = _state == ConnectionState.Connected;
                _serviceStrip.Active = HomeCenterPolicy.ServicesWork(connected,
                    MainModeSwitchPolicy.ModeToShow(connected, _activeMode, _selectedMode),
                    ModeWarningShown());
            }
            _serviceStrip.Visible = visible;
        }

        /// <summary>Есть ли среди уведомлений режима предупреждение, влияющее на сервисы.</summary>
        private bool ModeWarningShown()
        {
            // Returns true for the first notice of kind BrowserBypass, Leak, ModeFallback or
            // BrowserExt. An empty list gives false.
            foreach (HomeNotice notice in _modeNotices)
                if (notice.Kind == HomeNoticeKind.BrowserBypass || notice.Kind == HomeNoticeKind.Leak
                    || notice.Kind == HomeNoticeKind.ModeFallback
                    || notice.Kind == HomeNoticeKind.BrowserExt)
                    return true;
            return false;
        }
    }
}
