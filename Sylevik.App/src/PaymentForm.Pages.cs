/*
 * Builds the controls of the payment window's pages (plan picking, purchase email, waiting and
 * confirmation) and lays out the waiting page. Each Build method creates its controls at
 * placeholder positions, often hidden and with zero or fixed heights, and wires their clicks to
 * handlers on this form; real positions come from layout code such as LayoutEmailCard and
 * LayoutWaitPage. Much of the behaviour depends on form state shared with those handlers:
 * _payInProgress, _syncingFamily, _emailBusy, _emailNeedsPassword, _gateTaken and
 * _linkShownReason. The page containers and _termCards must exist before the Build methods run,
 * because controls are added to them directly. LayoutWaitPage returns without doing anything until
 * BuildWaitPage has created _waitTitle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using static Sylevik.App.Ui.LineIcons;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class PaymentForm : Form
    {
        /// <summary>
        /// Creates every control of the plan-picking page in one column, all starting at the same
        /// top. Most start hidden, so the layout code alone decides which ones show and where they
        /// go; moving a control here changes nothing once layout has run.
        /// </summary>
        void BuildPickPage()
        {
            int margin = ColumnLeft;
            int content = ColumnW;
            // Shared placeholder top for every control below; the layout code replaces it.
            int top = 24;
            _heading =
                new KassaHeading
                {
                    Bounds = new Rectangle(margin, top, content, TitleHeight),
                };
            _pickPage.Controls.Add(_heading);

            // Starts hidden with zero height, so it takes no space until layout sizes it. It is 14
            // px wider than the column for the same scrollbar reason given on _listPanel below.
            _paywallHost =
                new ScrollHost { Bounds = new Rectangle(margin, top, content + 14, 0), BackColor = Brand.Bg, Visible = false };
            _pickPage.Controls.Add(_paywallHost);
            // The view goes into the host's Content panel, not onto the page, so it scrolls with
            // the host.
            _paywallView =
                new ContentView { Bounds = new Rectangle(0, 0, content, 0), BackColor = Brand.Bg };
            _paywallHost.Content.Controls.Add(_paywallView);

            _offerChip =
                new OfferChip { Location = new Point(margin, top), Visible = false };
            _pickPage.Controls.Add(_offerChip);

            _familySwitch =
                new SegmentedChoice
                {
                    BackColor = Brand.Bg,
                    Font = Brand.FontBodyLarge,
                    Bounds = new Rectangle(margin + (content - 312) / 2, top, 312, 44),
                    Visible = false,
                };
            // The handler reads the selected index when the user clicks, not when the page is
            // built. It ignores changes made while _syncingFamily is set and any index outside
            // _families, such as -1 when nothing is selected.
            _familySwitch.SelectedChanged += delegate
            {
                int index = _familySwitch.SelectedIndex;
                if (_syncingFamily || index < 0 || index >= _families.Count)
                {
                    return;
                }
                // While a payment runs, the user cannot switch families. The switch is put back on
                // the family being paid, and SelectFamily is not called.
                if (_payInProgress)
                {
                    SyncFamilySwitchSelection();
                    return;
                }
                SelectFamily(_families[index]);
            };
            _pickPage.Controls.Add(_familySwitch);
            _familyName =
                Caption(
                    string.Empty,
                    new Rectangle(margin, top, content, 20),
                    Brand.FontTitleMedium,
                    Brand.Text,
                    Brand.Bg,
                    ContentAlignment.MiddleCenter);
            _familyName.Visible = false;
            _pickPage.Controls.Add(_familyName);

            _checks = new KassaChecks { Bounds = new Rectangle(margin, top, content, 20), Visible = false };
            _pickPage.Controls.Add(_checks);

            // Creates three term cards ahead of time. EnsureTermCards only adds cards, so a later
            // call with a larger count tops up the list and a smaller count changes nothing.
            EnsureTermCards(3);
            _listPanel =
                new ScrollHost
                {
                    // 14 px for the scrollbar: when it appears the cards keep
                    // their width instead of growing into its place.
                    Bounds = new Rectangle(margin, top, content + 14, MessageListHeight),
                    BackColor = Brand.Bg,
                };
            _pickPage.Controls.Add(_listPanel);

            _payButton =
                new FlatButton
                {
                    Kind = FlatButtonKind.Primary,
                    Font = Brand.FontButton,
                    Text = string.Empty,
                    Bounds = new Rectangle(margin + (content - 312) / 2, top, 312, 44),
                    BackColor = Brand.Bg,
                    Visible = false,
                };
            // _selectedFamily is read at click time, so the button always pays for the family
            // chosen last, not the one chosen when the page was built.
            _payButton.Click += delegate { PayCard(_selectedFamily); };
            _pickPage.Controls.Add(_payButton);

            // Check whether the payment went through: leads with that question,
            // support is one click away.
            _abandonedHint =
                new HintLink
                {
                    Bounds = new Rectangle(margin, top, content, 20),
                    Visible = false,
                };
            // Set takes a lead text and a link text; only the link part raises LinkClicked.
            _abandonedHint.Set("Не получилось оплатить?", "Напишите в поддержку");
            _abandonedHint.LinkClicked += delegate { RequestSupport(); };
            _pickPage.Controls.Add(_abandonedHint);

            _flashLabel =
                Caption(
                    string.Empty,
                    new Rectangle(margin, top, content, 18),
                    Brand.FontBody,
                    Brand.Danger,
                    Brand.Bg,
                    ContentAlignment.TopCenter);
            _flashLabel.Visible = false;
            // The red flash line is clickable, and a click calls ResumeFromFlash.
            _flashLabel.Click += delegate { ResumeFromFlash(); };
            _pickPage.Controls.Add(_flashLabel);

            // BuildPlanChangeLine gets the same margin, top and width as every other control in
            // the column.
            BuildPlanChangeLine(margin, top, content);

            // The legal footer sits on the pick page with the page background colour; its height
            // is settled later by LegalHeightFor.
            _payFooter = AddPayFooter(_pickPage, Brand.Bg);

            _receiptLabel =
                Caption(
                    string.Empty,
                    new Rectangle(margin, top, content, 16),
                    Brand.FontBodySmall,
                    Brand.TextMuted,
                    Brand.Bg,
                    ContentAlignment.MiddleCenter);
            // AutoEllipsis cuts a long receipt address short with an ellipsis instead of letting
            // it overflow the 16 px line.
            _receiptLabel.AutoEllipsis = true;
            _receiptLabel.Visible = false;
            _pickPage.Controls.Add(_receiptLabel);

            // Container for the receipt link, email field and hint. Its children use coordinates
            // relative to the box (0, 0), so the layout code moves the box as one unit.
            _receiptBox = new BufferedPanel { BackColor = Brand.Bg, Visible = false };
            _receiptLink =
                new FlatButton
                {
                    Kind = FlatButtonKind.Link,
                    Font = Brand.FontBodySemibold,
                    Text = ReceiptEmailLinkText,
                    BackColor = Brand.Bg,
                    Size = new System.Drawing.Size(200, EmailLinkHeight),
                };
            // The link calls OpenReceiptField, so the user can enter an address for the receipt.
            _receiptLink.Click += (s, ev) => OpenReceiptField();
            _receiptBox.Controls.Add(_receiptLink);
            _receiptField =
                new LabeledField
                {
                    Label = "Почта",
                    Glyph = LineIcons.Glyph.Mail,
                    BackColor = Brand.Bg,
                    Bounds = new Rectangle(0, 0, content, 60),
                    Visible = false,
                };
            // Caps the receipt address at 254 characters, the same limit as the purchase email
            // box.
            _receiptField.Box.MaxLength = 254;
            _receiptBox.Controls.Add(_receiptField);
            _receiptHint =
                Caption(
                    ReceiptEmailHintText,
                    new Rectangle(0, 0, content, 16),
                    Brand.FontBodySmall,
                    Brand.TextMuted,
                    Brand.Bg,
                    ContentAlignment.TopLeft);
            _receiptHint.Visible = false;
            _receiptBox.Controls.Add(_receiptHint);
            _pickPage.Controls.Add(_receiptBox);
            _trust =
                new TrustLine(this)
                {
                    Bounds = new Rectangle(margin, top, content, 16),
                    Centered = true,
                    TextFont = Brand.FontBodySmall,
                    Visible = false,
                };
            _pickPage.Controls.Add(_trust);
            _signInLink =
                new HintLink
                {
                    LinkColor = Brand.Danger,
                    LinkFont = Brand.FontBody,
                    Bounds = new Rectangle(margin, top, content, 20),
                    Visible = false,
                };
            // A null lead means only the link text shows, drawn in the danger colour set above.
            _signInLink.Set(null, "Уже покупали? Войти");
            _signInLink.LinkClicked += delegate { RequestLoginFromShowcase(); };
            _pickPage.Controls.Add(_signInLink);
        }

        /// <summary>
        /// Adds hidden term cards until the list holds at least count; it never removes cards. Each
        /// card is added to both _termCards and _pickPage, so _pickPage must already exist.
        /// </summary>
        void EnsureTermCards(int count)
        {
            while (_termCards.Count < count)
            {
                var card = new TermCard { BackColor = Brand.Bg, Visible = false };
                // card is declared inside the loop, so each handler captures its own card.
                // Model.Months is read at click time, so SelectTerm gets whatever plan the card
                // shows then.
                card.Picked += (s, ev) => SelectTerm(card.Model.Months);
                _termCards.Add(card);
                _pickPage.Controls.Add(card);
            }
        }

        /// <summary>
        /// Legal line with the offer and privacy links.
        /// </summary>
        PayFooter AddPayFooter(Control host, Color back)
        {
            // Gets a fixed 16 px height as a placeholder. LegalHeightFor may switch the line to
            // two rows and report the taller height.
            var legal =
                new PayLegalLine
                {
                    BackColor = back,
                    Font = Brand.FontBodySmall,
                    ForeColor = Brand.TextMuted,
                    Centered = true,
                    UnderlineLinks = true,
                    Bounds = new Rectangle(0, 0, ColumnW, 16),
                };
            // Both link events go through OpenLegal, which first tries the host section and then
            // falls back to a separate window.
            legal.OfferClicked += (s, ev) => OpenLegal(LegalKind.Offer);
            legal.PrivacyClicked += (s, ev) => OpenLegal(LegalKind.Privacy);
            host.Controls.Add(legal);
            // PayFooter wraps the legal line so callers can reach it after it has been added to
            // the host.
            return new PayFooter { Legal = legal };
        }

        /// <summary>
        /// Whether the legal line fits one row at this width - decided while
        /// measuring, so measure and layout always reserve the same height.
        /// </summary>
        int LegalHeightFor(PayLegalLine legal, int width)
        {
            // Sets TwoLines as a side effect before returning the height. This way the line's
            // drawing mode always matches the space measured for it, S(34) for two rows or S(16)
            // for one.
            bool two = !PayLegalLine.FitsOneLine(this, legal.Font, width, legal.Verb);
            legal.TwoLines = two;
            return S(two ? 34 : 16);
        }

        /// <summary>
        /// Address the receipt goes to: the demo address in demo mode, the
        /// known email when no sign-in is required, otherwise none.
        /// </summary>
        string ReceiptEmail()
        {
            // Demo mode comes first, so its address is used even when sign-in would be required.
            if (_demo)
            {
                return _demoReceiptEmail;
            }
            // Without a sign-in requirement the known address is used, which may itself be empty.
            // With sign-in required, null is returned, and ReceiptText turns that into an empty
            // line.
            if (!SignInRequired)
            {
                return KnownEmail();
            }
            return null;
        }

        /// <summary>
        /// The line naming where the receipt goes; empty without an address.
        /// </summary>
        internal static string ReceiptText(string email)
        {
            if (!string.IsNullOrEmpty(email))
            {
                return "Чек придёт на " + email;
            }
            return string.Empty;
        }

        /// <summary>
        /// Opens the offer or privacy text: as a section when the host takes
        /// it, otherwise in a single legal window.
        /// </summary>
        void OpenLegal(LegalKind kind)
        {
            // If the host takes the legal section, no window is opened.
            if (RequestSection(SectionRequest.Legal(kind)))
            {
                return;
            }
            // Only one legal window exists at a time. A live one is brought forward even when it
            // shows the other kind, and a disposed one is never reused.
            if (_legalForm != null && !_legalForm.IsDisposed)
            {
                _legalForm.Activate();
                return;
            }
            _legalForm = new LegalForm(Content, kind);
            // Clearing the field on close means the next request builds a fresh window.
            _legalForm.FormClosed += (s, ev) => { _legalForm = null; };
            _legalForm.Show(FindForm());
        }

        /// <summary>
        /// Build the purchase-email page: full-width fields, primary submit and links.
        /// </summary>
        void BuildEmailPage()
        {
            // Creates the purchase-email card. Every child is placed at (0, 0) with width
            // EmailBodyWidth, and LayoutEmailCard at the end arranges them. The password field,
            // error links, back link and password-help link start hidden and appear at the
            // password step.
            _emailCard = new BufferedPanel { BackColor = Brand.Surface, Bounds = new Rectangle(0, 0, EmailBodyWidth, 240) };
            _emailPage.Controls.Add(_emailCard);
            _emailField =
                new LabeledField { Label = "Почта", Glyph = LineIcons.Glyph.Mail, BackColor = Brand.Surface, Bounds = new Rectangle(0, 0, EmailBodyWidth, 60) };
            // _emailBox points at the field's inner text box, which LeavePasswordStep and the
            // submit path read and clear.
            _emailBox = _emailField.Box;
            _emailBox.MaxLength = 254;
            _emailCard.Controls.Add(_emailField);
            _emailSub =
                Caption(
                    EmailSubText,
                    new Rectangle(0, 0, EmailBodyWidth, 32),
                    Brand.FontBodySmall,
                    Brand.TextMuted,
                    Brand.Surface,
                    ContentAlignment.TopLeft);
            _emailCard.Controls.Add(_emailSub);
            _passwordField =
                new LabeledField { Label = "Пароль", Glyph = LineIcons.Glyph.Lock, Password = true, BackColor = Brand.Surface, Bounds = new Rectangle(0, 0, EmailBodyWidth, 60), Visible = false };
            _passwordBox = _passwordField.Box;
            // Password input is capped at 128 characters; email input is capped at 254.
            _passwordBox.MaxLength = 128;
            // Return in either box goes through OnFieldKeyDown and submits, the same as the
            // Continue button.
            _passwordBox.KeyDown += OnFieldKeyDown;
            _emailCard.Controls.Add(_passwordField);
            _emailMessage =
                Caption(
                    string.Empty,
                    new Rectangle(0, 0, EmailBodyWidth, 32),
                    Brand.FontBodySmall,
                    Brand.Danger,
                    Brand.Surface,
                    ContentAlignment.TopLeft);
            _emailCard.Controls.Add(_emailMessage);
            // The suggestion link starts with empty text and hidden; its text is filled in and
            // shown elsewhere when there is a suggestion to apply.
            _emailSuggestLink =
                EmailLink(
                    string.Empty,
                    (s, ev) => ApplySuggestion());
            _emailSuggestLink.Visible = false;
            _emailCard.Controls.Add(_emailSuggestLink);
            _emailSupportLink =
                EmailLink("Написать в поддержку", (s, ev) => RequestSupport());
            _emailSupportLink.Visible = false;
            _emailCard.Controls.Add(_emailSupportLink);
            _emailSubmit =
                new FlatButton
                {
                    Kind = FlatButtonKind.Primary,
                    Font = Brand.FontButton,
                    Text = EmailContinueText,
                    Bounds = new Rectangle(0, 0, EmailBodyWidth, 44),
                    BackColor = Brand.Surface,
                };
            _emailSubmit.Click += (s, ev) => SubmitEmail();
            _emailCard.Controls.Add(_emailSubmit);
            _emailLoginLink =
                EmailLink("Уже покупали? Войти", (s, ev) => RequestLogin());
            _emailCard.Controls.Add(_emailLoginLink);
            _emailBack =
                EmailLink(
                    "Другая почта",
                    (s, ev) => LeavePasswordStep());
            _emailBack.Visible = false;
            _emailCard.Controls.Add(_emailBack);
            _passwordHelpLink =
                EmailLink(
                    "Забыли пароль?",
                    (s, ev) => RequestPasswordHelp());
            _passwordHelpLink.Visible = false;
            _emailCard.Controls.Add(_passwordHelpLink);
            _emailBox.KeyDown += OnFieldKeyDown;

            // The title and lead sit on the email page itself, not inside the card, and are sized
            // to WaitColumn rather than the card width.
            _gateTitle =
                Caption(
                    DoneTitleText,
                    new Rectangle(0, 0, WaitColumn, TitleHeight),
                    Brand.FontHeadlineSmall,
                    Brand.Text,
                    Brand.Bg,
                    ContentAlignment.TopCenter);
            _gateTitle.Visible = true;
            _emailPage.Controls.Add(_gateTitle);
            // The one honest line about the subscription: this address is how
            // the access is reached again, on another device or after a reinstall.
            _gateLead =
                new PlainText
                {
                    Centered = true,
                    Font = Brand.FontBody,
                    ForeColor = Brand.TextMuted,
                    BackColor = Brand.Bg,
                    Text = "Остался один шаг — укажите почту. К ней привяжем подписку: по ней вы войдёте на другом компьютере или телефоне и вернёте доступ, если переустановите систему.",
                    Bounds = new Rectangle(0, 0, WaitColumn, 60),
                };
            _emailPage.Controls.Add(_gateLead);
            // Called last, because it arranges the controls created above.
            LayoutEmailCard();
        }

        /// <summary>
        /// Secondary text action inside the email panel.
        /// </summary>
        static FlatButton EmailLink(string text, EventHandler onClick)
        {
            // Link-styled button with the card's Surface background and a fixed 160 px width; the
            // caller adds it to a container.
            var button =
                new FlatButton
                {
                    Kind = FlatButtonKind.Link,
                    Font = Brand.FontBodySemibold,
                    Text = text,
                    BackColor = Brand.Surface,
                    Size = new System.Drawing.Size(160, EmailLinkHeight),
                };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Back link: leaves the post-payment gate or the password step and
        /// returns to the email field.
        /// </summary>
        void LeavePasswordStep()
        {
            // The first branch handles the post-payment email gate. It empties the email box and
            // returns to address entry whether or not a password was asked for.
            if (!_emailBusy && _emailAfterPay && _gateTaken)
            {
                _gateTaken = false;
                _emailBox.Text = string.Empty;
                _emailMessageGrown = 0;
                _emailSupportShown = false;
                SetEmailMessage(null, Brand.Danger);
                ApplyEmailBusy();
                LayoutEmailCard();
                try
                {
                    // Any exception from focusing is swallowed, so the return to the email field
                    // still completes.
                    _emailBox.Focus();
                }
                catch (System.Exception)
                {
                }
                return;
            }
            // Ignored while a request is running, or when the password step is not open, so the
            // fields never change under a pending submit.
            if (_emailBusy || !_emailNeedsPassword)
            {
                return;
            }
            _emailNeedsPassword = false;
            _passwordBox.Text = string.Empty;
            _emailMessageGrown = 0;
            _emailSupportShown = false;
            SetEmailMessage(null, Brand.Danger);
            // ApplyEmailBusy and then LayoutEmailCard re-derive control state and positions from
            // the cleared flags.
            ApplyEmailBusy();
            LayoutEmailCard();
            try
            {
                _emailBox.Focus();
                // Selects the previous address so typing replaces it. The gate branch skips this
                // because its box is already empty.
                _emailBox.SelectAll();
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Only Return acts; every other key passes through untouched.
        /// </summary>
        void OnFieldKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return)
            {
                return;
            }
            // SuppressKeyPress stops the key from reaching the text box as a character, so no
            // KeyPress follows and nothing is typed.
            e.SuppressKeyPress = true;
            e.Handled = true;
            SubmitEmail();
        }

        /// <summary>
        /// Caption above a bordered input; returns the inner textbox and
        /// advances y past both.
        /// </summary>
        TextBox AddField(Card card, int left, ref int y, int width, string caption, bool password, out Card frame, out Label captionLabel)
        {
            // Advances y by the caption height plus 2, then by the frame height plus 8. For
            // example, starting at y = 0 with a box PreferredHeight of 20: the caption covers 0 to
            // 16, the frame starts at 18 and is 40 tall, and y ends at 18 + 40 + 8 = 66.
            captionLabel =
                Caption(
                    caption,
                    new Rectangle(left, y, width, 16),
                    Brand.FontSmall,
                    Brand.TextMuted,
                    Color.White,
                    ContentAlignment.MiddleLeft);
            card.Controls.Add(captionLabel);
            y += 18;
            frame =
                new Card
                {
                    Location = new Point(left, y),
                    Width = width,
                    ShowShadow = false,
                    ShadowSpread = 0,
                    CornerRadius = 10,
                    BorderColor = Brand.BorderStrong,
                };
            card.Controls.Add(frame);
            var box =
                new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = Brand.Surface,
                    ForeColor = Brand.Text,
                    Font = Brand.FontBody,
                    UseSystemPasswordChar = password,
                };
            // The box is inset 12 px from each side and 10 px from the top. Its height comes from
            // its font, through PreferredHeight.
            box.Bounds = new Rectangle(12, 10, width - 24, box.PreferredHeight);
            frame.Controls.Add(box);
            // Set after the box is sized, so the frame grows with the font and keeps 10 px above
            // and below the box.
            frame.Height = box.Height + 20;
            WireFocusBorder(box, frame);
            y += frame.Height + 8;
            return box;
        }

        /// <summary>
        /// Switches the frame border to the accent colour while the box has focus and back to
        /// BorderStrong when focus leaves. Invalidate asks for a repaint so the new colour shows at
        /// once.
        /// </summary>
        static void WireFocusBorder(TextBox box, Card frame)
        {
            box.Enter +=
                delegate
                {
                    frame.BorderColor = Brand.Accent;
                    frame.Invalidate();
                };
            box.Leave +=
                delegate
                {
                    frame.BorderColor = Brand.BorderStrong;
                    frame.Invalidate();
                };
        }

        /// <summary>
        /// The waiting page in detail.
        /// </summary>
        void BuildWaitPage()
        {
            // left centres the column on the page. The offsets and the fixed top of 16 below are
            // placeholders, because LayoutWaitPage sets the position of each of these controls
            // again.
            int left = (PageW - WaitColumn) / 2;
            _spinner =
                new PaymentSpinner
                {
                    Size = new Size(WaitRing, WaitRing),
                    BackColor = Brand.Bg,
                    Location = new Point(left + 184, 16),
                };
            _waitPage.Controls.Add(_spinner);
            _waitTitle =
                Caption(
                    string.Empty,
                    new Rectangle(left, 16, WaitColumn, TitleHeight),
                    Brand.FontHeadlineSmall,
                    Brand.Text,
                    Brand.Bg,
                    ContentAlignment.TopCenter);
            _waitPage.Controls.Add(_waitTitle);
            _waitSub =
                new PlainText
                {
                    Centered = true,
                    Font = Brand.FontBody,
                    ForeColor = Brand.TextMuted,
                    BackColor = Brand.Bg,
                    Bounds = new Rectangle(left, 16, WaitColumn, 40),
                };
            _waitPage.Controls.Add(_waitSub);
            // The order pill starts hidden; LayoutWaitPage fills its text from OrderLine and shows
            // it only when that text is not empty.
            _waitOrder =
                new StatusPill
                {
                    Tone = PillTone.Neutral,
                    ShowDot = false,
                    BackColor = Brand.Bg,
                    Visible = false,
                };
            _waitPage.Controls.Add(_waitOrder);
            _waitOpenButton =
                new FlatButton
                {
                    Kind = FlatButtonKind.Tonal,
                    Font = Brand.FontButton,
                    Text = WaitOpenAgainText,
                    Bounds = new Rectangle(left + 54, 16, 312, 44),
                    BackColor = Brand.Bg,
                };
            _waitOpenButton.Click += delegate { OpenPaymentPage(); };
            _waitPage.Controls.Add(_waitOpenButton);
            // The copy link starts hidden; LayoutWaitPage reads its visibility and reserves space
            // only when it is shown.
            _waitCopyButton =
                new GlyphLink
                {
                    Glyph = Glyph.Copy,
                    Text = WaitCopyText,
                    Bounds = new Rectangle(left, 16, WaitColumn, 36),
                    Visible = false,
                };
            _waitCopyButton.Click += (s, ev) => CopyPaymentLink();
            _waitPage.Controls.Add(_waitCopyButton);
            _waitLinkCaption =
                new PlainText
                {
                    Centered = true,
                    Font = Brand.FontBody,
                    ForeColor = Brand.TextMuted,
                    BackColor = Brand.Bg,
                    Text = WaitLinkCaptionText,
                    Bounds = new Rectangle(left, 16, WaitColumn, 40),
                    Visible = false,
                };
            _waitPage.Controls.Add(_waitLinkCaption);
            // Full-width single-line TextBox so the address can be
            // selected by keyboard or dragged with the mouse. Placed
            // BELOW the buttons so the primary action stays prominent.
            _waitLinkBox =
                new TextBox
                {
                    ReadOnly = true,
                    Multiline = false,
                    BorderStyle = BorderStyle.FixedSingle,
                    Font = Brand.FontBody,
                    ForeColor = Brand.Text,
                    BackColor = Brand.Surface,
                    Bounds = new Rectangle(left, 16, WaitColumn, EmailLinkHeight),
                    Visible = false,
                    TabStop = true,
                };
            // Entering the box by keyboard or click selects the whole address.
            _waitLinkBox.Enter += (s, ev) => _waitLinkBox.SelectAll();
            // After a click that leaves nothing selected, everything is selected. A selection made
            // by dragging is kept.
            _waitLinkBox.MouseUp += (s, ev) => { if (_waitLinkBox.SelectionLength == 0) { _waitLinkBox.SelectAll(); } };
            _waitPage.Controls.Add(_waitLinkBox);
            _waitCancel =
                new FlatButton
                {
                    Kind = FlatButtonKind.Quiet,
                    Text = "Отмена",
                    Bounds = new Rectangle(left + 150, 16, 120, 36),
                    BackColor = Brand.Bg,
                };
            _waitCancel.Click += delegate { CancelWaiting(); };
            _waitPage.Controls.Add(_waitCancel);
            // The note built here is placed by LayoutWaitPage only when WaitNoteHeight is
            // positive.
            BuildWaitNote();
        }

        /// <summary>
        /// Diagnostic line for a fallback link shown instead of an opening
        /// browser; names why the link appeared.
        /// </summary>
        internal static string LinkShownLine(string reason)
        {
            // Every reason other than exactly "copy_fail", including null, is logged as open_fail.
            // For example, "timeout" gives "pay_link_shown reason=open_fail".
            return "pay_link_shown reason=" + (reason == "copy_fail" ? "copy_fail" : "open_fail");
        }

        /// <summary>
        /// The person asked to connect from the confirmation. Null when the
        /// window was opened with no way to connect to. The handler decides
        /// whether connecting is still offered.
        /// </summary>
        public event EventHandler ConnectRequested;

        /// <summary>
        /// Whether the VPN is off right now - decided when the person presses
        /// the action, not when the window is built. Null when the window
        /// cannot connect at all. See <see cref="DoneOffersConnect"/> for
        /// what it decides.
        /// </summary>
        internal Func<bool> VpnOff { get; set; }

        /// <summary>
        /// Whether the confirmation window offers connecting: only when
        /// someone handles the request and the VPN is off, or its state
        /// cannot be checked.
        /// </summary>
        internal bool DoneOffersConnect()
        {
            // With no subscriber there is nothing to hand the request to, so connecting is never
            // offered.
            if (ConnectRequested == null)
            {
                return false;
            }
            // Reads the property once into a local, so the null test and the call use the same
            // delegate. A null check means the state cannot be checked, so connecting is offered.
            Func<bool> check = VpnOff;
            return check == null || check();
        }

        /// <summary>
        /// Raised by the phone link on the confirmation.
        /// </summary>
        public event EventHandler PhoneRequested;

        // ---------------------------------------------------------------
        // Done: confirmation + OK.
        // ---------------------------------------------------------------
        void BuildDonePage()
        {
            // Same centred column as the waiting page, with placeholder offsets and a fixed top.
            int left = (PageW - WaitColumn) / 2;
            _doneMark =
                new PaymentSuccessMark
                {
                    Size = new Size(DoneMark, DoneMark),
                    BackColor = Brand.Bg,
                    Location = new Point(left + 182, 16),
                };
            _donePage.Controls.Add(_doneMark);
            _doneTitle =
                Caption(
                    DoneTitleText,
                    new Rectangle(left, 16, WaitColumn, TitleHeight),
                    Brand.FontHeadlineSmall,
                    Brand.Text,
                    Brand.Bg,
                    ContentAlignment.TopCenter);
            _donePage.Controls.Add(_doneTitle);
            _doneSub =
                Caption(
                    string.Empty,
                    new Rectangle(left, 16, WaitColumn, 20),
                    Brand.FontBody,
                    Brand.TextMuted,
                    Brand.Bg,
                    ContentAlignment.TopCenter);
            _donePage.Controls.Add(_doneSub);
            // One quiet line under the subscription: which purchase this is.
            _doneOrder =
                Caption(
                    string.Empty,
                    new Rectangle(left, 16, WaitColumn, 20),
                    Brand.FontBody,
                    Brand.TextMuted,
                    Brand.Bg,
                    ContentAlignment.TopCenter);
            _donePage.Controls.Add(_doneOrder);
            _doneButton =
                new FlatButton
                {
                    Kind = FlatButtonKind.Primary,
                    Font = Brand.FontButton,
                    Text = DoneOkText,
                    Bounds = new Rectangle(left + 54, 16, 312, 44),
                    BackColor = Brand.Bg,
                };
            _doneButton.Click += delegate
            {
                // The decision and the handler are read before CloseScreen. The connect request is
                // then raised after the screen closes, based on the state at the moment of the
                // press.
                EventHandler connect = DoneOffersConnect() ? ConnectRequested : null;
                CloseScreen();
                if (connect != null)
                {
                    connect(this, EventArgs.Empty);
                }
            };
            _donePage.Controls.Add(_doneButton);
            _donePhone =
                new GlyphLink
                {
                    Text = DonePhoneText,
                    Bounds = new Rectangle(left, 16, WaitColumn, 36),
                    Visible = false,
                };
            _donePhone.Click += delegate
            {
                // Copied to a local before the null test. With no subscriber, the phone link does
                // nothing.
                EventHandler request = PhoneRequested;
                if (request != null)
                {
                    request(this, EventArgs.Empty);
                }
            };
            _donePage.Controls.Add(_donePhone);
        }

        /// <summary>
        /// The purchase this window confirms or waits on: the pack, or the
        /// plan with its term, followed by the amount when known. Empty
        /// when the purchase is not known - the line shows nothing rather
        /// than a guess.
        /// </summary>
        string OrderLine()
        {
            // For a data pack the line is "Пакет" plus the size, but only when the size is
            // positive. Zero or less counts as unknown and gives an empty line.
            string purchase = null;
            if (_topupInFlight)
            {
                purchase = _topupGbInFlight > 0 ? "Пакет " + FormatGb(_topupGbInFlight) : null;
            }
            else
            {
                // Uses the plan being paid for by code first, then falls back to the selected
                // plan. With neither, purchase stays null and the result is empty.
                BillingPlan plan = PlanByCode(_payingCode) ?? SelectedPlan();
                if (plan != null)
                {
                    string months = MonthsLabel(plan.Months);
                    // A plan without a title shows only the months label; otherwise the text is
                    // "title · months".
                    purchase = string.IsNullOrEmpty(plan.Title) ? months : plan.Title + " · " + months;
                }
            }
            if (string.IsNullOrEmpty(purchase))
            {
                return string.Empty;
            }
            // The amount is appended after a dash only when known. For example, purchase "X · M"
            // with amount "A" gives "X · M — A".
            if (!string.IsNullOrEmpty(_payingAmount))
            {
                return purchase + " — " + _payingAmount;
            }
            return purchase;
        }

        /// <summary>
        /// Works in two passes over the same pieces. First it adds up contentHeight and gets a
        /// centred top from ShowcaseLayout.CenteredTop; then it places each control from that top
        /// downwards. Any gap added to one pass must be added to the other, or the block drifts off
        /// centre.
        /// </summary>
        void LayoutWaitPage(int pageHeight)
        {
            if (_waitTitle == null)
            {
                return;
            }
            // The column width goes through S, and left centres it within the page's actual width.
            int width = S(WaitColumn);
            int left = (_waitPage.Width - width) / 2;
            int titleHeight = MeasureCentered(_waitTitle.Text, _waitTitle.Font, width);
            // The subtitle may wrap at a narrower balanced width and is centred inside the column
            // at that width.
            int subWidth = PlainText.BalancedWidth(this, _waitSub.Text, _waitSub.Font, width);
            int subHeight = MeasureCentered(_waitSub.Text, _waitSub.Font, subWidth);
            string orderLine = OrderLine();
            // The order text is refreshed on every layout, so the pill follows the purchase
            // currently in flight.
            _waitOrder.Text = orderLine;
            _waitOrder.Visible = orderLine.Length > 0;
            int noteHeight = WaitNoteHeight();
            // Visibility of the open and copy buttons is set elsewhere. Layout only reads it to
            // reserve space and place the buttons.
            bool copyShown = _waitCopyButton.Visible;
            bool openShown = _waitOpenButton.Visible;
            // The payment link shows on its own selectable line when it was
            // handed back instead of opened or copied.
            bool showLink = _linkShownReason != null && !_linkCopiedLate && _waitLinkBox != null && _waitLinkBox.Text.Length > 0;
            _waitLinkCaption.Visible = showLink;
            _waitLinkBox.Visible = showLink;
            int linkCaptionHeight = showLink ? MeasureCentered(_waitLinkCaption.Text, _waitLinkCaption.Font, width) : 0;
            int linkBoxHeight = showLink ? _waitLinkBox.PreferredHeight : 0;
            // Built from the same pieces that the placement pass adds, in the same order.
            int linkBlock = showLink ? S(8) + linkCaptionHeight + S(4) + linkBoxHeight + S(8) : 0;
            // S(84) matches the spinner's S(76) plus the S(8) under the title. The order line
            // reserves S(38), while placement adds S(16) plus the pill's actual height. The final
            // S(36) is the Cancel button.
            int contentHeight = S(84) + titleHeight + subHeight + (orderLine.Length > 0 ? S(38) : 0) + (noteHeight > 0 ? (S(12) + noteHeight) : 0) + S(24) + (openShown ? S(48) : 0) + (copyShown ? S(36) : 0) + linkBlock + S(36);
            int top = ShowcaseLayout.CenteredTop(pageHeight, contentHeight, S(16));
            _spinner.SetBounds(left + (width - S(WaitRing)) / 2, top, S(WaitRing), S(WaitRing));
            // The title starts S(76) below the top of the spinner.
            top = top + S(76);
            _waitTitle.SetBounds(left, top, width, titleHeight);
            top = top + titleHeight + S(8);
            _waitSub.SetBounds(left + (width - subWidth) / 2, top, subWidth, subHeight);
            top = top + subHeight;
            if (orderLine.Length > 0)
            {
                top = top + S(16);
                // The pill keeps its own size and is only moved, centred in the column.
                _waitOrder.Location = new Point(left + (width - _waitOrder.Width) / 2, top);
                top = top + _waitOrder.Height;
            }
            if (noteHeight > 0)
            {
                top = top + S(12);
                _waitNote.SetBounds(left, top, width, noteHeight);
                top = top + noteHeight;
            }
            top = top + S(24);
            if (openShown)
            {
                _waitOpenButton.SetBounds(left + (width - S(312)) / 2, top, S(312), S(44));
                top = top + S(48);
            }
            if (copyShown)
            {
                _waitCopyButton.SetBounds(left, top, width, S(36));
                top = top + S(36);
            }
            // Places the caption and the link box in the same steps that linkBlock measured.
            if (showLink)
            {
                top = top + S(8);
                _waitLinkCaption.SetBounds(left, top, width, linkCaptionHeight);
                top = top + linkCaptionHeight + S(4);
                _waitLinkBox.SetBounds(left, top, width, linkBoxHeight);
                top = top + linkBoxHeight + S(8);
            }
            int cancelWidth = S(120);
            // Cancel is always placed, centred, after everything above it.
            _waitCancel.SetBounds(left + (width - cancelWidth) / 2, top, cancelWidth, S(36));
            // Records the bottom edge of the whole block in _waitBottom.
            _waitBottom = top + S(36);
        }
    }
}
