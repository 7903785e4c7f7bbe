/*
 * Shows a borderless dialog that guides setting up an Android phone or an iPhone. It holds a
 * heading, then a card with a QR code, the site address and numbered steps, then a no-signal note
 * and a support link. The text comes from ContentDoc objects built in code and read back by
 * TitleText, LeadText and StepsOf: the level-2 title becomes the heading, the first text block the
 * lead, the steps block the list, and a level-1 title the address. For an iPhone with no account
 * email the steps change and a Profile button appears; setting AccountEmail rebuilds the steps and
 * lays the form out again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>
    /// Окно «Добавить устройство → iPhone / Android»: QR на страницу проекта
    /// плюс пошаговая инструкция.
    /// </summary>
    public sealed class PhoneForm : Form
    {
        /// <summary>
        /// Fixed for the form's life; the constructor's choice decides which card Build makes.
        /// </summary>
        public enum PhonePart { Android, Iphone }

        internal PhonePart Part { get { return _part; } }

        public string AccountEmail
        {
            get { return _accountEmail; }
            set
            {
                // Uses an ordinal comparison in which null equals null, so setting an unchanged
                // value skips the rebuild. Any change, even from null to empty, runs RefreshAll.
                if (string.Equals(_accountEmail, value, StringComparison.Ordinal)) return;
                _accountEmail = value;
                RefreshAll();
            }
        }

        /// <summary>true — окно с широкой колонкой.</summary>
        internal bool UseWide { get; private set; }
        /// <summary>
        /// Set once in the constructor before Build, which branches on it.
        /// </summary>
        private readonly PhonePart _part;
        /// <summary>
        /// Assigned before Build, because BuildIphoneCard reads NeedsEmail and through it this
        /// field.
        /// </summary>
        private string _accountEmail;


        /// <summary>
        /// Ширина окна: обычная 600, широкая 704.
        /// </summary>
        private const int WindowWidth = 600;
        private const int WideWindowWidth = 704;
        private int FormWidth { get { return UseWide ? WideWindowWidth : WindowWidth; } }

        /// <summary>Потолок высоты окна.</summary>
        private const int MaxWindowHeight = 672;

        internal const int CardPad = 24;      // отступ содержимого от края карточки
        internal const int QrToSteps = 24;    // зазор QR – список в карточке

        /// <summary>
        /// Design-unit column width: 672 when wide, 568 otherwise.
        /// </summary>
        internal int ColumnWidth { get { return UseWide ? MaxWindowHeight : 568; } }
        /// <summary>
        /// Minimum inner card width, in design units, for the QR and the steps to sit side by side.
        /// LayoutCard scales it with S before comparing.
        /// </summary>
        internal const int QrRowMin = 500;

        /// <summary>Записка под карточкой.</summary>
        internal const string NoSignalNote =
            "Если мобильный интернет глушат совсем и сеть не работает, "
            + "VPN не поможет: ему нужна хоть какая-то работающая связь.";

        /// <summary>Ссылка на поддержку внизу окна.</summary>
        internal const string HelpLink = "Не получилось — напишите в поддержку";

        /// <summary>
        /// Raised by the help link and by PressHelp.
        /// </summary>
        public event EventHandler SupportRequested;
        /// <summary>Открыть личный кабинет.</summary>
        public event EventHandler ProfileRequested;

        private ScrollHost _scroll;
        private G2Heading _heading;
        private G2Tile _card;
        private QrView _qr;
        private G2Text _address;
        private G2Steps _steps;
        private FlatButton _emailButton;

        public PhoneForm(PhonePart part, string accountEmail)
        {
            UseWide = SectionFit.TakeColumn() == SectionColumn.Wide;
            _part = part;
            _accountEmail = accountEmail;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Для iPhone без адреса аккаунта просят сперва открыть профиль.</summary>
        internal bool NeedsEmail
        {
            // Android never needs an email; for iPhone, null or empty counts as missing.
            get { return _part == PhonePart.Iphone && string.IsNullOrEmpty(_accountEmail); }
        }

        internal string QrData { get { return _qr == null ? null : _qr.Data; } }
        internal IList<string> ShownSteps { get { return _steps.Items; } }
        internal G2Heading Heading { get { return _heading; } }
        internal G2Steps Steps { get { return _steps; } }
        internal Control Card { get { return _card; } }
        internal QrView Qr { get { return _qr; } }

        internal void PressProfile()
        {
            // Does nothing on Android or once an email is known, which matches the button being
            // hidden in those cases.
            if (NeedsEmail) Raise(ProfileRequested);
        }

        internal void PressHelp()
        {
            Raise(SupportRequested);
        }

        /// <summary>Для предпросмотра.</summary>
        internal static PhoneForm CreateForPreview(string demo)
        {
            // A null demo counts as empty, and lowercasing makes the matching case-insensitive.
            // Example: " iPhone-email " becomes "iphone-email", which selects the iPhone with no
            // account email, so the Profile button shows.
            string d = (demo ?? string.Empty).Trim().ToLowerInvariant();
            PhonePart part = d.IndexOf("iphone", StringComparison.Ordinal) >= 0 ? PhonePart.Iphone : PhonePart.Android;
            // Демо на «email» показывается без адреса аккаунта.
            string email = d.EndsWith("email", StringComparison.Ordinal) ? null : "you@sylevik.example";
            PhoneForm form = new PhoneForm(part, email);
            form.SupportRequested += delegate { };
            form.ProfileRequested += delegate { };
            form.RefreshAll();
            return form;
        }

        private void Build()
        {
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
            Padding = new Padding(1);
            KeyPreview = true;
            // Provisional height, replaced once LayoutContent measures the content.
            ClientSize = new Size(S(FormWidth), S(420));

            _scroll = new ScrollHost { Dock = DockStyle.Fill, BackColor = Brand.Bg, CenterContent = true };
            G2.WatchStaleCenter(_scroll);
            Controls.Add(_scroll);

            TitleBar title = new TitleBar { Text = "Добавить устройство", ShowMinimize = false,
                TitleMode = SectionTitleMode.None };
            title.CloseRequested += delegate { Close(); };
            Controls.Add(title);

            // The card builders fill in platform, title and lead through ApplyHeading.
            _heading = new G2Heading(this) { MarkKind = G2MarkKind.Platform };
            _scroll.Content.Controls.Add(_heading);

            // Any value other than Android gets the iPhone card.
            if (_part == PhonePart.Android) BuildAndroidCard(); else BuildIphoneCard();

            _note = new G2Text(this) { Name = "phoneNote", Text = NoSignalNote };
            _scroll.Content.Controls.Add(_note);

            _help = new FlatButton { Name = "phoneHelp", Kind = FlatButtonKind.Link,
                Text = HelpLink, BackColor = Brand.Bg };
            // Same effect as PressHelp.
            _help.Click += delegate { Raise(SupportRequested); };
            _scroll.Content.Controls.Add(_help);

            // Runs only after the heading, card, note and help link all exist, because
            // LayoutContent sizes each of them. For iPhone it also fills the steps list.
            RefreshAll();
        }

        private G2Text _note;
        private FlatButton _help;

        private void BuildAndroidCard()
        {
            _card = new G2Tile { Name = "androidCard" };
            _scroll.Content.Controls.Add(_card);
            ContentDoc doc = AndroidDoc();
            ApplyHeading(doc, DevicePlatform.Android);
            _qr = new QrView { Name = "androidQr", BackColor = Brand.Surface,
                Data = "https://sylevik.example/" };
            _card.Controls.Add(_qr);
            // The address is the level-1 title of the same document: "sylevik.example".
            _address = NewAddress(TitleText(doc, 1));
            _card.Controls.Add(_address);
            _steps = NewSteps();
            // Android steps are set once here. RefreshAll rebuilds steps only for iPhone, since
            // these don't depend on the email.
            _steps.SetItems(StepsOf(doc));
            _card.Controls.Add(_steps);
        }

        private void BuildIphoneCard()
        {
            _card = new G2Tile { Name = "iphoneCard" };
            _scroll.Content.Controls.Add(_card);
            // The heading uses the email state at construction; later email changes rebuild only
            // the steps.
            ApplyHeading(IphoneDoc(NeedsEmail), DevicePlatform.Apple);
            _qr = new QrView { Name = "iphoneQr", BackColor = Brand.Surface,
                Data = "https://sylevik.example/lk" };
            _card.Controls.Add(_qr);
            _address = NewAddress(TitleText(IphoneSiteDoc(), 1));
            _card.Controls.Add(_address);
            _steps = NewSteps();
            // Left empty here and filled by RefreshAll at the end of Build.
            _card.Controls.Add(_steps);
            // Starts hidden; LayoutCard shows it exactly when NeedsEmail is true.
            _emailButton = new FlatButton { Name = "iphoneNeedEmailAction",
                Kind = FlatButtonKind.Tonal, Font = Brand.FontBodySemibold,
                Text = "Открыть Профиль →", BackColor = Brand.Surface, Visible = false };
            _emailButton.Click += delegate { PressProfile(); };
            _card.Controls.Add(_emailButton);
        }

        private void ApplyHeading(ContentDoc doc, DevicePlatform platform)
        {
            _heading.Platform = platform;
            // Falls back to the document's Title when it has no level-2 title block.
            _heading.Title = TitleText(doc, 2) ?? doc.Title;
            _heading.Lead = LeadText(doc);
        }

        private G2Text NewAddress(string text)
        {
            // A null text becomes empty. MaxWidth matches the 212-unit QR size the address is laid
            // out under.
            return new G2Text(this) { Name = "phoneAddress", Text = text ?? string.Empty,
                Font = Brand.FontCardTitle, ForeColor = Brand.Text, BackColor = Brand.Surface,
                MaxWidth = 212 };
        }

        private G2Steps NewSteps()
        {
            return new G2Steps(this) { Name = "phoneSteps", BackColor = Brand.Surface,
                Mode = G2StepsLayout.List };
        }

        private int S(int value)
        {
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Block order matters: the readers take the first match of each kind, so the level-2
        /// title, the text lead, the steps and the level-1 site title are each found once.
        /// </summary>
        public static ContentDoc AndroidDoc()
        {
            return new ContentDoc
            {
                Id = "l:android:0",
                Ver = 0,
                Title = "Sylevik для Android",
                Blocks = new List<ContentBlock>
                {
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Title,
                        Id = "local.android.title",
                        Level = 2,
                        Text = "Sylevik для Android"
                    },
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Text,
                        Id = "local.android.lead",
                        Text = "Приложение скачивается с нашего сайта, магазин не нужен."
                    },
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Steps,
                        Id = "local.android.steps",
                        Items = ContentTexts.AndroidSteps()
                    },
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Title,
                        Id = "local.android.site",
                        Level = 1,
                        Text = "sylevik.example"
                    }
                }
            };
        }

        /// <summary>
        /// Only the steps depend on needsEmail. There is no level-1 title here, so the iPhone
        /// address comes from IphoneSiteDoc.
        /// </summary>
        public static ContentDoc IphoneDoc(bool needsEmail)
        {
            return new ContentDoc
            {
                Id = "l:iphone:0",
                Ver = 0,
                Title = "Sylevik для iPhone",
                Blocks = new List<ContentBlock>
                {
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Title,
                        Id = "local.iphone.title",
                        Level = 2,
                        Text = "Sylevik для iPhone"
                    },
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Text,
                        Id = "local.iphone.lead",
                        Text = "iPhone подключается через личный кабинет на нашем сайте: "
                            + "он поможет поставить приложение и добавит подписку одной кнопкой."
                    },
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Steps,
                        Id = "local.iphone.steps",
                        Items = ContentTexts.IphoneSteps(needsEmail)
                    }
                }
            };
        }

        /// <summary>Адрес сайта под QR.</summary>
        public static ContentDoc IphoneSiteDoc()
        {
            return new ContentDoc
            {
                Id = "l:iphone-site:0",
                Ver = 0,
                Title = "sylevik.example/lk",
                Blocks = new List<ContentBlock>
                {
                    new ContentBlock
                    {
                        Kind = ContentBlockKind.Title,
                        Id = "local.iphone.site",
                        Level = 1,
                        Text = "sylevik.example/lk"
                    }
                }
            };
        }

        internal static string TitleText(ContentDoc doc, int level)
        {
            // A null doc or block list, or no Title block at that level, yields null. Otherwise it
            // returns the first match in order: for AndroidDoc, level 2 gives the heading text and
            // level 1 the site address.
            if (doc == null || doc.Blocks == null) return null;
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block == null || block.Kind != ContentBlockKind.Title) continue;
                if (block.Level == level) return block.Text;
            }
            return null;
        }

        internal static string LeadText(ContentDoc doc)
        {
            if (doc == null || doc.Blocks == null) return null;
            foreach (ContentBlock block in doc.Blocks)
            {
                if (block == null) continue;
                // Takes the first Text or Lead block; in AndroidDoc that is the block right after
                // the title.
                if (block.Kind == ContentBlockKind.Text || block.Kind == ContentBlockKind.Lead)
                    return block.Text;
            }
            return null;
        }

        /// <summary>Строки инструкции из документа; без них — пустой список.</summary>
        internal static List<string> StepsOf(ContentDoc doc)
        {
            if (doc != null && doc.Blocks != null)
            {
                foreach (ContentBlock block in doc.Blocks)
                {
                    // Skips Steps blocks whose Items are null and returns the first list found,
                    // which is the block's own list object.
                    if (block == null || block.Kind != ContentBlockKind.Steps || block.Items == null)
                        continue;
                    return block.Items;
                }
            }
            return new List<string>();
        }

        private void RefreshAll()
        {
            // Also called from the AccountEmail setter. Before Build has created the steps there
            // is nothing to refresh.
            if (_steps == null) return;
            if (_part == PhonePart.Iphone)
            {
                // Re-reads the iPhone steps so they match whether an email is now known.
                _steps.SetItems(StepsOf(IphoneDoc(NeedsEmail)));
            }
            LayoutContent();
        }

        private void LayoutContent()
        {
            // Builds a vertical stack, with all sizes passed through S: 8 above the heading, 32
            // below it, the card, a 24 gap, the note, then the help link with 12 below it.
            int content = S(ColumnWidth);
            int contentLeft = S(G2.ColumnLeft(FormWidth, ColumnWidth));
            int y = S(8);

            int headingHeight = _heading.Arrange(content);
            _heading.SetBounds(contentLeft, y, content, headingHeight);
            y += headingHeight + S(32);

            int cardHeight = LayoutCard(content);
            _card.SetBounds(contentLeft, y, content, cardHeight);
            y += cardHeight + S(24);

            int noteHeight = _note.Arrange(content);
            _note.SetBounds(contentLeft, y, content, noteHeight);
            y += noteHeight;

            // The help link is its text width plus 16 on each side, capped at the column, and
            // centred horizontally.
            int helpWidth = Math.Min(content, G2.TextWidth(this, HelpLink, _help.Font) + S(16) * 2);
            _help.SetBounds(contentLeft + (content - helpWidth) / 2, y, helpWidth, S(36));
            y = _help.Bottom + S(12);

            // The scroll host gets the full content height while the window stops at 672 design
            // units, so taller content scrolls.
            G2.SetContentHeight(_scroll, y);
            // Adds a fixed 44-unit allowance plus the 1-pixel padding above and below.
            int wanted = S(44) + y + Padding.Vertical;
            ClientSize = new Size(S(FormWidth), Math.Min(S(MaxWindowHeight), wanted));
        }

        /// <summary>Раскладывает содержимое карточки с QR и возвращает её высоту.</summary>
        private int LayoutCard(int column)
        {
            int pad = S(CardPad);
            // Clamped to at least 1, so a very narrow column still gives the children a positive
            // width.
            int inner = Math.Max(1, column - pad * 2);

            bool hasQr = _qr != null && _qr.HasCode;
            // The QR is at most 212 units and never wider than the inner width. When the QR view
            // has no code, it takes no space and the address is hidden.
            int qrSize = hasQr ? Math.Min(S(212), inner) : 0;
            int addressHeight = hasQr ? _address.Arrange(qrSize) : 0;
            _address.Visible = hasQr;
            // A 4-unit gap separates the QR from the address.
            int qrBlock = hasQr ? qrSize + S(4) + addressHeight : 0;

            bool needEmail = NeedsEmail;
            if (_emailButton != null) _emailButton.Visible = needEmail;
            int emailWidth = needEmail
                ? G2.TextWidth(this, "Открыть Профиль →", _emailButton.Font) + S(16) * 2 : 0;
            // A 16-unit gap above a 32-unit button, or nothing when no email is needed.
            int emailButtonHeight = needEmail ? S(16) + S(32) : 0;

            int innerHeight;
            // QR и шаги бок о бок — лишь когда ширины хватает.
            if (hasQr && inner >= S(QrRowMin))
            {
                // Trace at scale 1 with column 568: pad 24 and inner 520, which is at least 500,
                // so this branch runs. qrSize is 212, qrRight is 24 + 212 + 24 = 260, and
                // stepsWidth is 568 - 24 - 260 = 284.
                int qrRight = pad + qrSize + S(QrToSteps);
                int stepsWidth = Math.Max(1, column - pad - qrRight);
                int stepsHeight = _steps.Arrange(stepsWidth);
                int rightHeight = stepsHeight + emailButtonHeight;
                // The taller side sets the height and the shorter side is centred against it.
                // Example: a QR block of 236 and steps plus button of 228 give innerHeight 236,
                // the QR at 24 and the right side at 28.
                innerHeight = Math.Max(qrBlock, rightHeight);
                int qrY = pad + (innerHeight - qrBlock) / 2;
                _qr.SetBounds(pad, qrY, qrSize, qrSize);
                _address.SetBounds(pad, qrY + qrSize + S(4), qrSize, addressHeight);
                int rightY = pad + (innerHeight - rightHeight) / 2;
                _steps.SetBounds(qrRight, rightY, stepsWidth, stepsHeight);
                // The button sits 16 below the steps, as wide as its text plus padding but no
                // wider than the steps column.
                if (needEmail)
                    _emailButton.SetBounds(qrRight, rightY + stepsHeight + S(16),
                        Math.Min(stepsWidth, emailWidth), S(32));
            }
            else
            {
                // Stacked case: QR and address centred at the top, then the steps at full inner
                // width, then the button aligned left.
                int qrY = pad;
                if (hasQr)
                {
                    _qr.SetBounds(pad + (inner - qrSize) / 2, qrY, qrSize, qrSize);
                    _address.SetBounds(pad + (inner - qrSize) / 2, qrY + qrSize + S(4), qrSize, addressHeight);
                    qrY += qrBlock + S(QrToSteps);
                }
                int listHeight = _steps.Arrange(inner);
                _steps.SetBounds(pad, qrY, inner, listHeight);
                qrY += listHeight;
                if (needEmail)
                {
                    _emailButton.SetBounds(pad, qrY + S(16), Math.Min(inner, emailWidth), S(32));
                    qrY += emailButtonHeight;
                }
                // qrY started at pad, so subtracting pad leaves just the content height.
                innerHeight = qrY - pad;
            }
            // Padding is added at both top and bottom.
            return pad + innerHeight + pad;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Repeats the refresh once the handle exists, so S returns DPI-scaled sizes.
            RefreshAll();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // The base form skips the wheel event only when the cursor is over the scroll host and
            // the host used the delta.
            if (_scroll.ContainsCursor() && _scroll.ScrollByWheel(e.Delta)) return;
            base.OnMouseWheel(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // KeyPreview lets Escape reach the form even when a child control has focus.
            if (e.KeyCode == Keys.Escape)
            {
                e.SuppressKeyPress = true;
                Close();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel frame on the 1-pixel padding ring. Skipped when the form is hosted
            // as a child control.
            if (!TopLevel) return;
            using (Pen pen = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }

        private void Raise(EventHandler handler)
        {
            // The event's delegate value is passed in, so the null check and the call use the same
            // snapshot.
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
