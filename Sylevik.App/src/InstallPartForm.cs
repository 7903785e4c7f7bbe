using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App {
    // Подробная инструкция для одного из трёх элементов «Добавьте устройства»:
    // плитка платформы + заголовок + короткая строка. Для «Телевизора» под ними — блок
    // «ждёт обновления» (приложения пока нет), для «Второго компьютера» и «Mac» — нумерованные
    // шаги в карточке. Под шагами — кнопка «Подробнее», если в content.json есть гайд device2,
    // и ссылка на поддержку.
    // Если почта не привязана, на «Втором компьютере» и на «Mac» над шагами показывается
    // тонированная плашка со значком конверта и одним действием «Открыть Профиль».
    // На «Телевизоре» плашки нет: там ни клиента, ни входа.
    public sealed class InstallPartForm : Form {
        /// <summary>
        /// The three variants this dialog can show. Tv gets only the "waiting for update" block,
        /// with no steps, no "More" button and no support link.
        /// </summary>
        public enum Part { Tv, SecondPc, Mac }

        const int WindowWidth = 600;
        const int MaxWindowHeight = 672;
        internal const string TvTitle = "Телевизор";
        internal const string TvWip = "Установка на ТВ пока в разработке";
        internal const string TvWaitTitle = "Приложение ждёт обновления";
        internal const string TvWaitSub =
            "Установка на ТВ приедет сюда с обновлением — приложение предложит его само, искать ничего не нужно.";
        internal const string PcTitle = "Второй компьютер";
        internal const string PcLead = "Подписка одна на все устройства — на втором компьютере достаточно войти.";
        internal const string PcStepSite = "Откройте на нём sylevik.ru и скачайте Sylevik";
        internal const string PcStepSignIn = "Установите её и нажмите «Войти» внизу меню";
        internal const string PcStepDone = "Войдите по своей почте — подписка подтянется сама";
        // Плашка «привяжите почту»: показывается, только когда почты нет, со значком конверта
        // и одним действием «Открыть Профиль». На «Телевизоре» плашки нет.
        internal const string PcNeedEmail = "Войти на втором компьютере можно по почте — сначала привяжите её в Профиле";
        internal const string PcNeedEmailAction = "Открыть Профиль";
        internal const string PcMore = "Подробнее";
        internal const string HelpLink = "Не получилось — напишите в поддержку";
        internal const string MacTitle = "Mac";
        internal const string MacLead = "Подписка одна на все устройства — на Mac достаточно войти.";
        internal const string MacStepSite = "Откройте на Mac sylevik.ru и скачайте Sylevik для Mac";
        internal const string MacStepInstall = "Откройте скачанный файл и установите — macOS подскажет шаги. " +
                                              "Если попросит пароль администратора, введите его: это нужно один раз";
        internal const string MacStepSignIn = "Войдите той же почтой и паролем — и подключайтесь";

        readonly Part _part;
        readonly ContentStore _store;
        readonly bool _needsEmail;

        ScrollHost _scroll;
        G2Heading _heading;
        G2StatusTile _emailTile;
        FlatButton _emailButton;
        G2StatusTile _waitTile;
        G2Tile _card;
        G2Steps _steps;
        FlatButton _moreButton;
        FlatButton _help;

        public event EventHandler ProfileRequested;
        public event EventHandler SecondDeviceRequested;
        public event EventHandler SupportRequested;

        public InstallPartForm(Part part, ContentStore store, bool needsEmail) {
            _part = part;
            _store = store;
            // Плашка почты — только на «Втором компьютере» и на «Mac»; на «Телевизоре» её нет.
            _needsEmail = needsEmail && (part == Part.SecondPc || part == Part.Mac);
            Build();
            Dpi.ApplyDesignScale(this);
        }

        // Предпросмотр: часть выбирается по префиксу demo («tv», «mac», иначе «Второй компьютер»),
        // суффикс «email» включает плашку почты; события подключены к пустым обработчикам.
        internal static InstallPartForm CreateForPreview(string demo) {
            // A null demo gives an empty string, so the dialog falls back to the second PC without
            // the e-mail plate. "tvemail" gives the TV variant, and the suffix is then dropped by
            // the constructor's part check.
            string d = (demo ?? string.Empty).Trim().ToLowerInvariant();
            ContentStore store = new ContentStore(null, false);
            store.Apply(ServerDocForm.WithPreviewDocs(null), null);
            Part part = d.StartsWith("tv", StringComparison.Ordinal) ? Part.Tv
                       : d.StartsWith("mac", StringComparison.Ordinal) ? Part.Mac : Part.SecondPc;
            InstallPartForm form = new InstallPartForm(part, store, d.EndsWith("email", StringComparison.Ordinal));
            form.ProfileRequested += (sender, args) => { };
            form.SecondDeviceRequested += (sender, args) => { };
            form.SupportRequested += (sender, args) => { };
            return form;
        }

        internal Part ShownPart { get { return _part; } }

        // «Подробнее» есть только на «Втором компьютере» и на «Mac» и только когда гайд device2
        // есть в content.json — без гайда кнопка просто не показывается.
        internal bool MoreShown {
            get { return (_part == Part.SecondPc || _part == Part.Mac) && HasSecondDeviceDoc(); }
        }

        internal bool NeedEmailShown { get { return _needsEmail; } }

        internal G2Heading Heading { get { return _heading; } }
        internal G2Steps Steps { get { return _steps; } }
        internal FlatButton MoreButton { get { return _moreButton; } }

        // Шаги: первым — скачивание с сайта, затем установка и вход; тексты — константы.
        internal static List<string> PcSteps() {
            return new List<string> { PcStepSite, PcStepSignIn, PcStepDone };
        }
        internal static List<string> MacSteps() {
            return new List<string> { MacStepSite, MacStepInstall, MacStepSignIn };
        }

        bool HasSecondDeviceDoc() {
            return ServerDocForm.HasContent(_store == null ? null : _store.Doc("device2"));
        }

        /// <summary>
        /// Each press helper checks the same condition that decides whether its control exists or
        /// is visible. A press on a hidden or absent control does nothing: More without the guide,
        /// Profile without the plate, Help on the TV.
        /// </summary>
        internal void PressMore() { if (MoreShown) Raise(SecondDeviceRequested); }
        internal void PressProfile() { if (_needsEmail) Raise(ProfileRequested); }
        internal void PressHelp() { if (_help != null) Raise(SupportRequested); }

        void Build() {
            Text = "Sylevik — Добавить устройство";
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
            // The one-pixel padding keeps docked children off the frame that OnPaint draws along
            // the outer edge.
            Padding = new Padding(1);
            KeyPreview = true;
            // This starting height is temporary. LayoutContent at the end of Build replaces it
            // with the measured one.
            ClientSize = new Size(S(WindowWidth), S(360));

            _scroll = new ScrollHost {
                Dock = DockStyle.Fill,
                BackColor = Brand.Bg,
                // Центрирование содержимого по высоте. Когда контент выше окна,
                // CenterContent молчит и работает обычная прокрутка.
                CenterContent = true,
            };
            G2.WatchStaleCenter(_scroll);
            Controls.Add(_scroll);

            TitleBar titleBar = new TitleBar { Text = "Добавить устройство", ShowMinimize = false, TitleMode = SectionTitleMode.None };
            titleBar.CloseRequested += (sender, args) => Close();
            Controls.Add(titleBar);

            _heading = new G2Heading(this) { MarkKind = G2MarkKind.Platform };
            _scroll.Content.Controls.Add(_heading);

            if (_part == Part.Tv) {
                _heading.Platform = DevicePlatform.Tv;
                _heading.Title = TvTitle;
                _heading.Lead = TvWip;
                _waitTile = new G2StatusTile(this) {
                    Name = "tvWait",
                    Glyph = LineIcons.Glyph.History,
                    Tone = GlyphTone.Neutral,
                    Title = TvWaitTitle,
                    Body = TvWaitSub,
                };
                _scroll.Content.Controls.Add(_waitTile);
            } else {
                bool mac = _part == Part.Mac;
                _heading.Platform = mac ? DevicePlatform.Apple : DevicePlatform.Windows;
                _heading.Title = mac ? MacTitle : PcTitle;
                _heading.Lead = mac ? MacLead : PcLead;

                // Плашка «привяжите почту»: статус с конвертом и одним действием «Открыть Профиль»
                // на «Втором компьютере» и на «Mac»; на «Телевизоре» её нет.
                if (_needsEmail) {
                    _emailButton = new FlatButton {
                        Name = "needEmailAction",
                        Kind = FlatButtonKind.Tonal,
                        Font = Brand.FontBodySemibold,
                        Text = PcNeedEmailAction,
                        Height = 32,
                    };
                    _emailButton.Click += (sender, args) => Raise(ProfileRequested);
                    _emailTile = new G2StatusTile(this) {
                        Name = "needEmailCard",
                        Glyph = LineIcons.Glyph.Mail,
                        Tone = GlyphTone.Brand,
                        Title = PcNeedEmail,
                        Footer = _emailButton,
                    };
                    _scroll.Content.Controls.Add(_emailTile);
                }

                // Карточка под нумерованные шаги.
                _card = new G2Tile { Name = "secondPcCard" };
                _scroll.Content.Controls.Add(_card);

                _steps = new G2Steps(this) {
                    Name = mac ? "macSteps" : "secondPcSteps",
                    Mode = G2StepsLayout.RowCentered, // линии между номерами
                };
                _steps.SetItems(mac ? MacSteps() : PcSteps());
                _card.Controls.Add(_steps);

                _moreButton = new FlatButton {
                    Name = "secondPcMore",
                    Kind = FlatButtonKind.Outline,
                    Font = Brand.FontButton,
                    Text = PcMore,
                    BackColor = Brand.Bg,
                    Visible = false,      // до раскладки скрыта; прячется без гайда
                };
                _moreButton.Click += (sender, args) => PressMore();
                _scroll.Content.Controls.Add(_moreButton);

                // Ссылка под шагами показывается всегда, не зависит от онлайн-гайда;
                // обработку нажатия подключает владелец формы — здесь просто Raise.
                _help = new FlatButton {
                    Name = "installHelp",
                    Kind = FlatButtonKind.Link,
                    Text = HelpLink,
                    BackColor = Brand.Bg,
                };
                _help.Click += (sender, args) => Raise(SupportRequested);
                _scroll.Content.Controls.Add(_help);
            }
            LayoutContent();
        }

        /// <summary>
        /// Until the handle exists, values are returned unscaled. The layout run from the
        /// constructor therefore uses design pixels and is repeated in OnLoad.
        /// </summary>
        int S(int value) { return IsHandleCreated ? Dpi.Scale(this, value) : value; }

        void LayoutContent() {
            int column = S(568);
            int left = S(G2.ColumnLeft(WindowWidth, 568));
            int y = S(8);

            int headingHeight = _heading.Arrange(column);
            _heading.SetBounds(left, y, column, headingHeight);
            // The 32-pixel gap is added only after the heading. The wait block adds no gap below
            // itself.
            y += headingHeight + S(32);

            // «Телевизор»: под заголовком — один блок «ждёт обновления».
            if (_waitTile != null) {
                int waitHeight = _waitTile.Arrange(column);
                _waitTile.SetBounds(left, y, column, waitHeight);
                y += waitHeight;
            }

            // Плашка «привяжите почту» над шагами, на ширину колонки; ширина кнопки — по её тексту
            // (G2.TextWidth). Без плашки ничего не сдвигается.
            if (_emailTile != null) {
                // The button is as wide as its text plus 16 pixels on each side. At 96 DPI, text
                // 110 wide gives 142.
                _emailButton.Width = G2.TextWidth(this, PcNeedEmailAction, _emailButton.Font) + S(16) * 2;
                // The initializer set a raw 32, so the height is set again here with scaling.
                _emailButton.Height = S(32);
                int emailHeight = _emailTile.Arrange(column);
                _emailTile.SetBounds(left, y, column, emailHeight);
                y += emailHeight + S(16);
            }

            if (_card != null) {
                int pad = S(24);
                // The steps are a child of the card, so (pad, pad) is measured inside the card.
                // The card's height is the steps plus 24 above and below: steps 120 high give a
                // card of 168 at 96 DPI.
                int stepsHeight = _steps.Arrange(column - pad * 2);
                _steps.SetBounds(pad, pad, column - pad * 2, stepsHeight);
                _card.SetBounds(left, y, column, pad + stepsHeight + pad);
                // No gap is added after the card. Each element below adds its own spacing before
                // itself.
                y = _card.Bottom;
            }

            if (_moreButton != null) {
                // Visibility is worked out again on every layout. A device2 guide that arrives
                // later shows the button after ContentUpdated, and one that is removed hides it.
                bool moreShown = MoreShown;
                _moreButton.Visible = moreShown;
                if (moreShown) {
                    y += S(24);
                    int buttonWidth = Math.Min(column, S(312));
                    // The button is at most 312 wide and centred in the column. With a 568 column
                    // it starts 128 from the left edge.
                    _moreButton.SetBounds(left + (column - buttonWidth) / 2, y, buttonWidth, S(44));
                    y = _moreButton.Bottom;
                }
            }

            if (_help != null) {
                y += S(16);
                // The link is capped at the column width, so long text cannot push it past the
                // column.
                int helpWidth = Math.Min(column, G2.TextWidth(this, HelpLink, _help.Font) + S(16) * 2);
                _help.SetBounds(left + (column - helpWidth) / 2, y, helpWidth, S(36));
                y = _help.Bottom;
            }
            y += S(12);

            G2.SetContentHeight(_scroll, y);
            // The height is 44 plus the content plus the top and bottom padding of 1 each. At 96
            // DPI, content ending at y = 500 gives 546.
            int idealHeight = S(44) + y + Padding.Vertical;
            // The height never goes above MaxWindowHeight. Taller content scrolls inside _scroll
            // instead of growing the window.
            ClientSize = new Size(S(WindowWidth), Math.Min(S(MaxWindowHeight), idealHeight));
        }

        // После создания дескриптора S() масштабирует по DPI — раскладка пересчитывается.
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            LayoutContent();
        }

        public void ContentUpdated() {
            // Calls that come before the handle exists are ignored, because OnLoad lays the dialog
            // out anyway. Calls after disposal are ignored too.
            if (IsDisposed || !IsHandleCreated) {
                return;
            }
            LayoutContent();
        }

        protected override void OnMouseWheel(MouseEventArgs e) {
            // The wheel is handled here only when the cursor is over the scroll area and it
            // actually moved. Otherwise, for example at the end of the range, the event goes on to
            // the base handler.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) {
                return;
            }
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            if (e.KeyCode == Keys.Escape) {
                // This stops the Escape keystroke from also reaching the focused control as a key
                // press.
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            // The frame is drawn only when the form is top-level. When it is embedded as a child
            // control, it draws no border of its own.
            if (!TopLevel) {
                return;
            }
            using (Pen border = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1)) {
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
        }

        /// <summary>
        /// An event with no subscribers is null, so raising it with nothing attached does nothing.
        /// </summary>
        void Raise(EventHandler handler) {
            if (handler != null) {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
