/*
 * Lays out and sizes the payment window's stage pages, and builds the texts they show. ApplyStage
 * picks the visible page for the current stage and fills its texts. It then sizes every page
 * through ApplyPageHeight, which lays the pages out, measures how far the current stage's content
 * reaches, and lays them out again if the content needs more room. The pick page has two branches:
 * a showcase of tariff cards computed by ShowcaseLayout.Compute, and a message list that fills
 * down to the footer. Layout waits for a window handle, so OnLoad repeats it once fonts and DPI
 * are final. The static helpers map API errors to messages and format plurals, dates, roubles and
 * gigabytes.
 */
using System;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;
using MouseButtons = System.Windows.Forms.MouseButtons;

namespace Sylevik.App
{
    /// <summary>
    /// Window driving the payment screen through its stages:
    /// pick a plan → e-mail → open the payment page → wait for confirmation.
    /// </summary>
    public sealed partial class PaymentForm : Form
    {
        #region Stages

        // ApplyStage() — decides which page the current stage shows.
        private void ApplyStage()
        {
            // The pick layout measures the plan-change line, so that data and its text are
            // refreshed first. This is skipped until the pay button exists and the handle is
            // created; OnLoad runs the same steps later.
            if (_stage == Stage.Pick && _payButton != null && IsHandleCreated)
            {
                PrefetchPlanChanges();
                RefreshPlanChangeText();
                LayoutPick(_showcaseShown);
            }

            // Pages are sized before the visibility switch, and ApplyPageHeight also lays out the
            // current stage's page at that height.
            ApplyPageHeight(PageHeightFor(_stage));

            // gate means the e-mail is asked for after payment, on its own page. inlineEmail keeps
            // the pick page under the e-mail step, except for a top-up. In that case neither the
            // pick page nor the e-mail page is shown by this method.
            bool gate = _stage == Stage.Email && _emailAfterPay;
            bool inlineEmail = _stage == Stage.Email && !gate && !_emailForTopup;

            _pickPage.Visible = _stage == Stage.Pick || inlineEmail;
            _emailPage.Visible = gate;
            // When the gate page is not used and no dialog holds the e-mail card, a card still
            // parented to the e-mail page goes back to the page origin.
            if (_emailCard != null && !gate && _emailDialog == null && _emailCard.Parent == _emailPage)
                _emailCard.Location = Point.Empty;
            _waitPage.Visible = _stage == Stage.Waiting;
            _donePage.Visible = _stage == Stage.Success;

            // The e-mail dialog belongs only to the e-mail stage, so any other stage closes it.
            if (_stage != Stage.Email) CloseEmailDialog();

            // Every stage except e-mail starts scrolled to the top; the e-mail step keeps the
            // scroll position of the page beneath it.
            if (_stage != Stage.Email) _scroll.ScrollToTop();
            ApplyMyPlanStage();

            if (_stage == Stage.Email)
            {
                EnterEmailStep();
            }
            else if (_stage == Stage.Waiting)
            {
                UpdateWaitingTexts();
            }
            else if (_stage == Stage.Success)
            {
                // The done texts are filled before LayoutDonePage runs at the done page's current
                // height.
                _doneSub.Text = SuccessText();
                _doneOrder.Text = OrderLine();
                LayoutDonePage(_donePage.Height);
            }
        }

        #endregion

        #region Stage texts

        /// <summary>
        /// The line depends on whether a top-up is in flight, its gigabytes and the local
        /// paid-until time; MyPlanTexts picks the wording.
        /// </summary>
        private string SuccessText() => MyPlanTexts.SuccessLine(_topupInFlight, _topupGbInFlight, _paidUntilLocal);

        // Waiting page texts and links.
        private void UpdateWaitingTexts()
        {
            // PaymentWaitPolicy reduces the six flags about opening and checking to one caption.
            // The switch below sets the title and subtitle for each caption.
            PaymentWaitCaption caption = PaymentWaitPolicy.CaptionFor(
                _checking, _openedInBrowser, _openedByShellOnly, _openFailed,
                _serverUnseen, _noUsableBrowser);
            switch (caption)
            {
                case PaymentWaitCaption.Checking:
                    _waitTitle.Text = "Проверяем оплату";
                    // While checking, the subtitle changes once the server has answered without
                    // seeing the payment, and then points to copying the link.
                    _waitSub.Text = _checkAnswered
                        ? "Сервер пока не видит оплату. Если страница оплаты так и не открылась — скопируйте ссылку и откройте её сами."
                        : "Вы вернулись со страницы оплаты. Спрашиваем сервер, прошёл ли платёж — это занимает несколько секунд.";
                    break;
                case PaymentWaitCaption.Opened:
                case PaymentWaitCaption.ShellOnly:
                    _waitTitle.Text = WaitOpenedTitle;
                    // ShellOnly shares the title of Opened but replaces the subtitle with the
                    // copy-link hint.
                    if (caption == PaymentWaitCaption.ShellOnly)
                        _waitSub.Text =
                            "Если окно браузера не появилось — нажмите «Скопировать ссылку на оплату» и вставьте её в адресную строку, здесь или на телефоне.";
                    else
                        _waitSub.Text = _accessMailFailed
                            ? WaitOpenedSub + Environment.NewLine
                              + "Письмо с паролем не дошло — задайте пароль через «Забыли пароль?»."
                            : WaitOpenedSub;
                    break;
                case PaymentWaitCaption.NotSeen:
                    _waitTitle.Text = "Похоже, страница оплаты не открылась";
                    _waitSub.Text =
                        "Мы не видим перехода на страницу оплаты. Нажмите «Скопировать ссылку на оплату» и вставьте её в браузер, здесь или на телефоне.";
                    break;
                case PaymentWaitCaption.NoUsableBrowser:
                    _waitTitle.Text = "Нужен другой браузер";
                    _waitSub.Text =
                        "На этом компьютере ссылки открывает Internet Explorer — платёжная страница в нём не работает. Нажмите «Скопировать ссылку на оплату» и откройте её на телефоне.";
                    break;
                case PaymentWaitCaption.OpenFailed:
                    _waitTitle.Text = "Не удалось открыть браузер";
                    _waitSub.Text =
                        "Платёж уже создан. Скопируйте ссылку и вставьте её в браузер — здесь или на телефоне.";
                    break;
                // Any other caption means the browser never opened, so the user is sent to the
                // open button.
                default:
                    _waitTitle.Text = "Откройте страницу оплаты";
                    _waitSub.Text =
                        "Браузер не открылся. Нажмите «Открыть страницу оплаты» — платёж уже создан.";
                    break;
            }
            // A copy note replaces the subtitle while the policy still counts it as fresh, judged
            // by the time since _copyNoteUtc. Once it is stale it is cleared, so later refreshes
            // cannot bring it back.
            if (PaymentWaitPolicy.ShowsCopyNote(!string.IsNullOrEmpty(_copyNote),
                    DateTime.UtcNow - _copyNoteUtc))
                _waitSub.Text = _copyNote;
            else
                _copyNote = null;

            // In demo mode the open button shows even without a URL; otherwise it needs a
            // confirmation URL that passes IsSafeUrl.
            _waitOpenButton.Visible = _demo || IsSafeUrl(_confirmationUrl);
            _waitCopyButton.Visible =
                PaymentWaitPolicy.ShowsCopyLink(IsSafeUrl(_confirmationUrl), _checking,
                    _openedInBrowser, _openFailed);

            // Once the page was opened in a browser or checking has started, the open button drops
            // to Secondary and switches to the open-again text.
            bool waitFollowUp = _openedInBrowser || _checking;
            _waitOpenButton.Kind = waitFollowUp
                ? FlatButtonKind.Secondary
                : FlatButtonKind.Primary;
            _waitOpenButton.Font = Brand.FontButton;
            _waitOpenButton.Text = waitFollowUp ? WaitOpenAgainText : WaitOpenText;

            // Titles and subtitles change length here, so the wait page is laid out again at its
            // height.
            if (_stage == Stage.Waiting && _waitPage != null)
                LayoutWaitPage(_waitPage.Height);
        }

        #endregion

        #region Pick sizing

        /// <summary>
        /// Gives each stage its page height before ApplyPageHeight passes it through S. My plan and
        /// Upgrade compute their own heights. A pick page without plans from the server, or with an
        /// empty list, uses 316; the rest use PageHeight.
        /// </summary>
        private int PageHeightFor(Stage stage)
        {
            if (stage == Stage.MyPlan) return MyPlanPageHeight(0);
            if (stage == Stage.Upgrade) return UpgradePageHeight();
            if (stage == Stage.Pick && (!_plansFromServer || _plans.Count <= 0)) return 316;
            return PageHeight;
        }

        /// <summary>
        /// Places every pick-page control. With showcase false the message branch takes over.
        /// Otherwise ShowcaseLayout.Compute runs three times: twice at Top 0 to find the block and
        /// sign-in tail heights used for centering, and once at the centered top for the real
        /// rectangles.
        /// </summary>
        private void LayoutPick(bool showcase)
        {
            int left = S(ColumnLeft), width = S(ColumnW);
            bool wantSignIn = SignInLinkWanted(showcase);
            _signInShown = wantSignIn;
            int headingHeight = _heading.Measure(this, width);
            int paywallHeight = MeasurePaywall(width);

            if (!showcase)
            {
                LayoutMessage(left, width, headingHeight, paywallHeight);
                return;
            }

            _listPanel.Visible = false;
            string receiptEmail = ReceiptEmail();
            _receiptShown = !string.IsNullOrEmpty(receiptEmail);
            _receiptLabel.Text = ReceiptText(receiptEmail);
            // The receipt link is wanted only when no receipt e-mail line is shown, so the label
            // and the box never appear together.
            _receiptLinkShown = !_receiptShown && ReceiptLinkWanted();
            var input = new ShowcaseLayout.Input
            {
                Left = left, Width = width,
                HeadingHeight = headingHeight, PaywallHeight = paywallHeight,
                ChipWidth = _chipShown ? OfferChip.LayoutWidth(this, _offerChip.Text, S) : 0,
                Families = _families.Count,
                NameShown = _families.Count == 1 && !string.IsNullOrEmpty(_familyName.Text),
                ChecksHeight = KassaChecks.HeightFor(this, _checks.Items, width),
                CardCount = _termCount,
                Abandoned = _abandonedPay,
                FlashHeight = _statusShown
                    ? MeasureCentered(_flashLabel.Text, _flashLabel.Font, width) : 0,
                PlanChangeHeight = PlanChangeLineHeight(width),
                LegalHeight = LegalHeightFor(_payFooter.Legal, width),
                ReceiptHeight = _receiptShown
                    ? Dpi.ToLayout(this, _receiptLabel.Font.Height)
                    : _receiptLinkShown ? ReceiptBlockHeight() : 0,
                // Lines inside wrap against the column: measure the height they take there.
                TrustHeight = _trust.Arrange(width),
                SignIn = wantSignIn
            };
            // The centering passes run without the flash and plan-change lines, so those lines do
            // not move the block's top. The tail is the difference between the runs with and
            // without sign-in: bottoms of 400 and 436 give _pickTailHeight 36.
            int savedFlash = input.FlashHeight, savedChange = input.PlanChangeHeight;
            input.Top = 0;
            input.FlashHeight = 0;
            input.PlanChangeHeight = 0;
            input.SignIn = false;
            ShowcaseLayout.Result withoutSignIn = ShowcaseLayout.Compute(input, S);
            input.SignIn = wantSignIn;
            _pickTailHeight = wantSignIn
                ? Math.Max(0, ShowcaseLayout.Compute(input, S).Bottom - withoutSignIn.Bottom)
                : 0;
            // The real pass restores the measured flash and plan-change heights, which the
            // measuring passes left out.
            input.FlashHeight = savedFlash;
            input.PlanChangeHeight = savedChange;
            _pickBlockHeight = withoutSignIn.Bottom;

            // PickTop reads _pickBlockHeight and _pickTailHeight, so it must run after the
            // measuring passes above.
            input.Top = PickTop(_pickPage.Height);
            ShowcaseLayout.Result result = ShowcaseLayout.Compute(input, S);
            // _pickBottom is what PickContentBottom reports, and ApplyPageHeight grows the page to
            // fit it.
            _pickBottom = result.Bottom;

            Place(_heading, result.Heading, shown: true);
            PlacePaywall(result.Paywall, visible: paywallHeight > 0);
            Place(_offerChip, result.Chip, _chipShown);
            Place(_familySwitch, result.Family, _families.Count >= 2);
            Place(_familyName, result.Name, input.NameShown);
            Place(_checks, result.Checks, input.ChecksHeight > 0);
            // Every card gets the row mode; cards past result.Cards.Length are hidden with an
            // empty rectangle.
            for (int i = 0; i < _termCards.Count; i++)
            {
                bool shown = i < result.Cards.Length;
                _termCards[i].RowMode = result.Rows;
                Place(_termCards[i], shown ? result.Cards[i] : Rectangle.Empty, shown);
            }
            Place(_payButton, result.Pay, shown: true);
            Place(_abandonedHint, result.Abandoned, _abandonedPay);
            Place(_flashLabel, result.Flash, _statusShown);
            Place(_planChangeLabel, result.PlanChange, input.PlanChangeHeight > 0);
            Place(_payFooter.Legal, result.Legal, shown: true);
            Place(_receiptLabel, result.Receipt, _receiptShown);
            // The receipt label and the link box share one rectangle; the flags above allow at
            // most one of them to show.
            Place(_receiptBox, result.Receipt, _receiptLinkShown);
            if (_receiptLinkShown) LayoutReceiptBox(result.Receipt);
            Place(_trust, result.Trust, shown: true);
            Place(_signInLink, result.SignIn, wantSignIn);
        }

        // Where the pick layout starts: the block is centered in the visible span; with a
        // sign-in tail it is lifted so the tail stays above the bottom margin.
        private int PickTop(int pageHeight)
        {
            // The block is centered in the visible span, clamped at the pad. A sign-in tail can
            // lift it. Example: viewport 500, block 400, tail 36, pad 24, and S(16) giving 16. The
            // centered top is 50, the bottomed top is 500 − 16 − 400 − 36 = 48, and since 48 < 50
            // the top becomes max(24, 48) = 48.
            int viewport = CenterSpan(pageHeight);
            int pad = S(ShowcaseLayout.TopPad(
                ShowcaseLayout.UsesRows(ListColumnWidth(), S)));
            int top = ShowcaseLayout.CenteredTop(viewport, _pickBlockHeight, pad);
            if (_pickTailHeight > 0)
            {
                int bottomed = viewport - S(16) - _pickBlockHeight - _pickTailHeight;
                if (bottomed < top) top = Math.Max(pad, bottomed);
            }
            return top;
        }

        private int CenterSpan(int pageHeight)
        {
            // With no scroll control, or a viewport of zero height, the whole page counts as
            // visible; otherwise the span is the smaller of page and viewport.
            int viewport = _scroll == null ? 0 : _scroll.Height;
            return viewport <= 0 ? pageHeight : Math.Min(pageHeight, viewport);
        }

        private int MeasureCentered(string text, Font font, int width)
        {
            // Empty or null text measures 0, so a missing line takes no room in the layout.
            return !string.IsNullOrEmpty(text)
                ? ContentView.MeasureTextFor(this, text, font, width) : 0;
        }

        private static void Place(Control control, Rectangle bounds, bool shown)
        {
            // A hidden control keeps its old bounds; only shown controls are moved.
            control.Visible = shown;
            if (shown) control.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
        }

        // The message branch: heading, optional quote and the message list instead of tariffs.
        private void LayoutMessage(int left, int width, int headingHeight, int paywallHeight)
        {
            // The message branch stacks its items from a fixed top rather than centering them.
            int top = S(24);
            _heading.SetBounds(left, top, width, headingHeight);
            _heading.Visible = true;
            top += headingHeight;
            if (paywallHeight > 0)
            {
                top += S(8);
                PlacePaywall(new Rectangle(left, top, width, paywallHeight), visible: true);
                top += paywallHeight;
            }
            else PlacePaywall(Rectangle.Empty, visible: false);
            top += S(24);

            _listPanel.Visible = true;
            // Fill under the heading down to the footer — never collapse to one line.
            int hostHeight = Math.Max(S(MessageListHeight), CenterSpan(_pickPage.Height) - top - S(16));
            // The list host is 14 wider than the column width, the same extra the paywall host
            // gets over its content width.
            _listPanel.SetBounds(left, top, ListColumnWidth() + 14, hostHeight);
            PlaceMessage();
            // _pickBottom follows the list so the page fits it. A _pickBlockHeight of 0 turns off
            // the showcase re-centering check in LayoutPagesIn.
            _pickBottom = _listPanel.Bottom;
            _pickBlockHeight = 0;
            _signInShown = false;

            // Every showcase control is hidden, because LayoutPick's showcase path is the only
            // place that shows them again.
            _signInLink.Visible = false;
            _offerChip.Visible = false;
            _familySwitch.Visible = false;
            _familyName.Visible = false;
            _checks.Visible = false;
            foreach (TermCard card in _termCards) card.Visible = false;
            _payButton.Visible = false;
            _abandonedHint.Visible = false;
            _payFooter.Legal.Visible = false;
            _planChangeLabel.Visible = false;
            _planChangeShownText = null;
            _receiptLabel.Visible = false;
            _receiptBox.Visible = false;
            _flashLabel.Visible = false;
            _trust.Visible = false;
        }

        private int ListColumnWidth() => S(ColumnW);

        /// <summary>
        /// True when the tariffs are shown, sign-in is offered, and either this is a demo
        /// screen or no e-mail is known yet.
        /// </summary>
        internal static bool ShowsSignInLink(bool demo, string knownEmail, bool plansShown,
            bool signInOffered)
        {
            return plansShown && signInOffered && (demo || string.IsNullOrEmpty(knownEmail));
        }

        /// <summary>
        /// With sign-in required outside the demo, the link follows the plans alone. Otherwise it
        /// also needs an empty receipt e-mail, so it does not compete with the receipt line.
        /// </summary>
        private bool SignInLinkWanted(bool plansShown)
        {
            // Sign-in required: the link shows whenever the plans do.
            if (SignInRequired && !_demo) return plansShown;
            return ShowsSignInLink(_demo, KnownEmail(), plansShown, SignInOffered())
                && string.IsNullOrEmpty(ReceiptEmail());
        }

        private bool SignInOffered()
        {
            // Asks PlanStripPolicy for a strip kind with no price, no session and signed-out
            // false. The side-nav policy then decides from that kind, the trial offer and the
            // paywall flag.
            return SideNavPolicy.OffersSignIn(
                PlanStripPolicy.For(_account, null, signedOut: false,
                    cheapestPerMonthRub: null, hasSession: false, wasTrial: WasTrial,
                    trialOffered: TrialOffer).Kind,
                TrialOffer, Paywall);
        }

        #endregion

        #region The paywall quote

        /// <summary>
        /// Returns the height the paywall quote takes in the column, or 0 when there is no view, no
        /// handle or no content. The text is capped at PaywallMaxShare of the viewport while the
        /// host keeps the full height as its content height. Example: viewport 600, share 0.4, text
        /// 300 gives 240. The result is never below S(24).
        /// </summary>
        private int MeasurePaywall(int columnWidth)
        {
            if (_paywallView == null || !IsHandleCreated) return 0;
            SyncPaywall();
            if (_paywallView.IsEmpty) return 0;
            int width = Math.Min(columnWidth, S(PaywallTextWidth));
            int height = _paywallView.Measure(width);
            if (height <= 0) return 0;
            // The view sits at the host's origin with its measured size; PlacePaywall then sizes
            // the host around it.
            _paywallView.SetBounds(0, 0, width, height);
            _paywallHost.SetContentHeight(height);
            int viewport = _scroll == null ? 0 : _scroll.Height;
            int cap = viewport > 0 ? (int)(viewport * PaywallMaxShare) : height;
            return Math.Max(S(24), Math.Min(height, cap));
        }

        private void PlacePaywall(Rectangle bounds, bool visible)
        {
            _paywallHost.Visible = visible;
            if (!visible) return;
            // The host is centered in the given rectangle by the view's width, which can be
            // narrower than the column.
            int contentWidth = _paywallView.Width;
            _paywallHost.SetBounds(
                bounds.X + (bounds.Width - contentWidth) / 2, bounds.Y,
                contentWidth + 14, bounds.Height);
        }

        /// <summary>
        /// The key is null with the paywall off, "-" with no quote, or the quote's MarkKey. An
        /// unchanged key returns at once, so repeated layouts do not reset the blocks.
        /// </summary>
        private void SyncPaywall()
        {
            ContentDoc quote = Paywall && Content != null ? Content.Doc("paywall") : null;
            string key = !Paywall ? null : quote == null ? "-" : quote.MarkKey;
            if (string.Equals(key, _paywallKey, StringComparison.Ordinal)) return;
            _paywallKey = key;
            if (!Paywall)
            {
                _paywallView.SetBlocks(null);
                return;
            }
            if (quote != null && quote.Blocks != null && quote.Blocks.Count > 0)
            {
                _paywallView.SetBlocks(quote.Blocks);
                // Blocks that render to nothing fall through to the one-line fallback below.
                if (!_paywallView.IsEmpty) return;
            }
            // Fallback line when the quote document is missing or renders empty.
            _paywallView.SetBlocks(new[]
            {
                new ContentBlock
                {
                    Kind = ContentBlockKind.Text,
                    Text = "Доступ откроется сразу после оплаты",
                    CenterOverride = true, ColorOverride = Brand.TextMuted
                }
            });
        }

        /// <summary>Move a page in or out of paywall mode, keeping both page renderings consistent.</summary>
        internal void SetPaywall(bool on)
        {
            // An unchanged flag does nothing. Otherwise the quote is synced, the heading
            // refreshed, and a pick page laid out and resized for the new quote height.
            if (Paywall == on) return;
            Paywall = on;
            if (_paywallView != null)
            {
                SyncPaywall();
                if (!on) _paywallHost.Visible = false; // an emptied quote collapses on purpose
            }
            RefreshHeading();
            if (_stage == Stage.Pick)
            {
                LayoutPick(_showcaseShown);
                // The page height is applied after LayoutPick, because the quote's height changes
                // the content bottom.
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        #endregion

        #region Vertical centering

        private void ApplyPageHeight(int pageHeight)
        {
            // Sizes every page in two passes. First the wanted height is raised to at least the
            // viewport and the pages are laid out. Then the current stage's content bottom plus a
            // pad may call for more. Example: wanted 500 and viewport 600 give 600; a content
            // bottom of 640 with a pad of 16 gives 656, and a second layout runs at that height.
            pageHeight = S(pageHeight);
            int viewport = _scroll == null ? 0 : _scroll.Height;
            pageHeight = PageHeightForContent(pageHeight, viewport, 0, 0);
            LayoutPagesIn(pageHeight);
            int bottom = StageContentBottom();
            int fitted = PageHeightForContent(pageHeight, viewport, bottom, S(16));
            if (fitted != pageHeight)
            {
                pageHeight = fitted;
                LayoutPagesIn(pageHeight);
            }
            _scroll.SetContentHeight(pageHeight);
        }

        /// <summary>
        /// The page's scroll height is the larger of three things: the wanted height, the
        /// viewport — or the measured content plus the bottom pad.
        /// </summary>
        internal static int PageHeightForContent(int wanted, int viewport,
            int contentBottom, int bottomPad)
        {
            // A content bottom of 0 or less means nothing is laid out yet, so only the wanted
            // height and the viewport count.
            int pageHeight = wanted;
            if (viewport > pageHeight) pageHeight = viewport;
            if (contentBottom > 0)
            {
                int fitted = contentBottom + bottomPad;
                if (fitted > pageHeight) pageHeight = fitted;
            }
            return pageHeight;
        }

        /// <summary>
        /// A block's top edge within its page: centered, clamped at the pad. Pure static.
        /// </summary>
        internal static int CenteredTop(int pageHeight, int blockHeight, int pad)
        {
            // Integer division keeps the top whole. When the block is taller than the page, the
            // centered value drops below the pad and is clamped. Example: page 500, block 460, pad
            // 24 gives centered 20, returned as 24.
            int centered = (pageHeight - blockHeight) / 2;
            return centered < pad ? pad : centered;
        }

        private void LayoutPagesIn(int pageHeight)
        {
            // All pages share one height, so switching stages never leaves the scroll content at
            // the wrong size.
            _pickPage.Height = pageHeight;
            _emailPage.Height = pageHeight;
            _waitPage.Height = pageHeight;
            _donePage.Height = pageHeight;
            if (_myPlanPage != null) _myPlanPage.Height = pageHeight;
            if (_upgradePage != null) _upgradePage.Height = pageHeight;
            // The showcase centers from the viewport at layout time: re-center whenever
            // the computed top no longer matches.
            if (_stage == Stage.Pick && _showcaseShown && _payButton != null
                && _pickBlockHeight > 0 && _heading.Top != PickTop(pageHeight))
                LayoutPick(true);
            // The same reason for the message branch's fill-to-the-footer list.
            if (_stage == Stage.Pick && !_showcaseShown && _message != null && !_message.IsDisposed)
                LayoutPick(false);
            // Each of these stage pages is laid out again at the new height; LayoutGatePage only
            // runs for the after-payment e-mail page.
            if (_stage == Stage.Waiting) LayoutWaitPage(pageHeight);
            if (_stage == Stage.Success) LayoutDonePage(pageHeight);
            if (_stage == Stage.Email && _emailAfterPay) LayoutGatePage(pageHeight);
            CenterMyPlanCard(pageHeight);
            PlaceUpgrade(pageHeight);
        }

        /// <summary>
        /// Bottom edge the current page's content needs.
        /// </summary>
        private int StageContentBottom()
        {
            // In the e-mail stage the bottom comes from the gate page, the upgrade page for a
            // top-up, or the pick page beneath an inline e-mail step.
            switch (_stage)
            {
                case Stage.MyPlan: return MyPlanContentBottom();
                case Stage.Upgrade: return UpgradeContentBottom();
                case Stage.Email:
                    return _emailAfterPay ? _gateBottom
                        : _emailForTopup ? UpgradeContentBottom() : PickContentBottom();
                case Stage.Waiting: return _waitBottom;
                case Stage.Success: return _doneBottom;
                default: return PickContentBottom();
            }
        }

        // 0 = the first layout hasn't run yet.
        private int PickContentBottom() => _payButton != null ? _pickBottom : 0;

        /// <summary>
        /// Runs once the scroll control and the pick page exist. With a paywall the quote's cap
        /// follows the viewport, so the pick page is laid out again before the pages are resized.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_scroll == null || _pickPage == null) return;
            if (Paywall) RelayoutPick();
            ApplyPageHeight(PageHeightFor(_stage));
        }

        /// <summary>
        /// Relayout the showcase at the current page width. Pick stage only.
        /// </summary>
        private void RelayoutPick()
        {
            // Does nothing outside the pick stage or before the pay button is built.
            if (_stage != Stage.Pick || _payButton == null) return;
            LayoutPick(_showcaseShown);
        }

        /// <summary>
        /// Sizing depends on the final font and dpi — available only once the
        /// window handle exists; re-lay out whatever is current when it appears.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // Runs the layout steps that were skipped without a handle: plan-change text, the pick
            // relayout and the My plan data. Page heights come next, then the window is fitted to
            // the work area. The e-mail card and its deferred dialog come last.
            base.OnLoad(e);
            PrefetchPlanChanges();
            RefreshPlanChangeText();
            RelayoutPick();
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
                LoadMyPlanData();
            }
            ApplyPageHeight(PageHeightFor(_stage));
            WindowFit.FitToWorkArea(this, 8);
            if (_stage == Stage.Email)
            {
                LayoutEmailCard();
                ShowEmailDialogLater();
            }
        }

        #endregion

        #region Keyboard

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Only Escape is handled; it cancels waiting, leaves the e-mail step or closes the
            // screen, depending on the stage.
            if (e.KeyCode != Keys.Escape) return;
            e.SuppressKeyPress = true;
            if (_stage == Stage.Waiting) CancelWaiting();
            else if (_stage == Stage.Email) LeaveEmailStep();
            else CloseScreen();
        }

        /// <summary>
        /// Leave the screen: back to My plan when that applies, otherwise close with the
        /// payment outcome as the dialog result.
        /// </summary>
        private void CloseScreen()
        {
            // When LeaveToMyPlan handles the exit the form stays open; otherwise OK means paid and
            // Cancel means not paid.
            if (LeaveToMyPlan()) return;
            DialogResult = Paid ? DialogResult.OK : DialogResult.Cancel;
            Close();
        }

        #endregion

        #region Cleanup

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Polling stops first, then the legal window and the e-mail dialog are closed along
            // with this form.
            StopPolling();
            if (_legalForm != null && !_legalForm.IsDisposed) _legalForm.Close();
            CloseEmailDialog();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The timers are set to null after disposal, so a second Dispose call skips them.
            if (disposing && _pollTimer != null)
            {
                _pollTimer.Stop();
                _pollTimer.Dispose();
                _pollTimer = null;
            }
            if (disposing && _payHoldTimer != null)
            {
                _payHoldTimer.Stop();
                _payHoldTimer.Dispose();
                _payHoldTimer = null;
            }
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Only a top-level window draws its own one-pixel border, blended between the border
            // and faint text colors.
            if (!TopLevel) return; // inline: the main window owns the one frame
            using (var frame = new Pen(Brand.Mix(Brand.Border, Brand.TextFaint, 0.35), 1f))
                e.Graphics.DrawRectangle(frame, 0, 0, Width - 1, Height - 1);
        }

        #endregion

        /// <summary>
        /// Queues the action on the UI thread without waiting. It drops the action when the window
        /// is disposed, disposing or has no handle, including when the handle goes away between the
        /// check and BeginInvoke.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            try { BeginInvoke(action); }
            catch (ObjectDisposedException) { } // the window closed between the checks
            catch (InvalidOperationException) { } // the handle goes away between the checks
        }

        #region Error mapping & formatting

        /// <summary>
        /// Builds a short diagnostic code. A non-API error gives its type name; an API error gives
        /// "code/status", for example "plan_not_found/404", with the web status appended in
        /// parentheses when there is one.
        /// </summary>
        internal static string ErrorCode(Exception error)
        {
            var api = error as ApiException;
            if (api == null) return error.GetType().Name;
            string code = api.Code + "/" + api.StatusCode;
            WebExceptionStatus? web = ApiRetry.WebStatusOf(api);
            return web == null ? code : code + " (" + web + ")";
        }

        internal static string NetworkErrorText(Exception error)
        {
            // A failure before sending and an error with no web status both read as lost
            // connection; only a web status reads as no answer.
            if (ApiRetry.IsPreSend(error))
                return "Нет соединения с сервером. Проверьте интернет.";
            if (ApiRetry.WebStatusOf(error) != null)
                return "Сервер не ответил. Попробуйте ещё раз.";
            return "Нет соединения с сервером. Проверьте интернет.";
        }

        /// <summary>
        /// Error text of the payment creation — the network cases come out truthful:
        /// before sending the payment does not exist, a timeout/reset means the exact
        /// outcome is unknown.
        /// </summary>
        internal static string PayErrorText(Exception error)
        {
            // Only network_error gets the two payment-specific texts; everything else goes through
            // ErrorText with the create-payment fallback.
            var api = error as ApiException;
            if (api != null && api.Code == "network_error")
            {
                if (ApiRetry.IsPreSend(api))
                    return "Не удалось связаться с сервером — платёж не создан. Попробуйте ещё раз.";
                if (ApiRetry.WebStatusOf(api) != null)
                    return "Сервер не ответил. Попробуйте ещё раз.";
            }
            return ErrorText(error, "Не удалось создать платёж.");
        }

        private static string ErrorText(Exception error, string fallback)
        {
            var api = error as ApiException;
            // Any exception that is not an ApiException reads as lost connection. Rate limiting is
            // checked before the codes, so it wins even when a code also matches.
            if (api == null) return "Нет соединения с сервером. Проверьте интернет.";
            if (BillingApi.IsRateLimited(api))
            {
                return api.RetryAfterSeconds <= 0
                    ? "Слишком много попыток. Попробуйте позже."
                    : "Слишком много попыток. Попробуйте через " + WaitText(api.RetryAfterSeconds) + ".";
            }
            if (api.Code == "network_error") return NetworkErrorText(api);
            if (api.Code == "plan_not_found" || api.Code == "bad_plan") return "Этот тариф больше не продаётся. Обновите список.";
            if (api.Code == "need_email") return "Для чека нужна подтверждённая почта — привяжите её в профиле.";
            if (api.Code == "payments_disabled") return "Оплата временно недоступна. Попробуйте позже.";
            if (api.Code == "user_banned") return "Аккаунт заблокирован. Напишите в поддержку.";
            // Checked before the 500 rule, so a 401 always means the session is invalid.
            if (api.Code == "invalid_token" || api.StatusCode == 401) return "Сессия недействительна. Переподключитесь в главном окне.";
            if (api.StatusCode >= 500) return "Сервер временно недоступен. Попробуйте ещё раз.";
            return fallback;
        }

        private static string WaitText(int seconds)
        {
            // Under a minute shows seconds; anything longer rounds up to whole minutes. Example:
            // 59 gives "59 сек.", 61 gives "2 мин.", 120 gives "2 мин.".
            if (seconds < 60)
                return seconds.ToString(System.Globalization.CultureInfo.InvariantCulture) + " сек.";
            int minutes = (seconds + 59) / 60;
            return minutes.ToString(System.Globalization.CultureInfo.InvariantCulture) + " мин.";
        }

        internal static string MonthsLabel(int months)
        {
            // Zero or negative months give the generic tariff label; otherwise the count is
            // followed by the month word in the right plural form.
            return months <= 0
                ? "Тариф"
                : months.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                  + Plural(months, "месяц", "месяца", "месяцев");
        }

        internal static string Plural(int count, string one, string few, string many)
        {
            // Russian plural choice on the last two digits. 11–14 always take many; otherwise a
            // last digit of 1 takes one and 2–4 take few. Example: 1 and 21 give one, 3 and 22
            // give few, 12 and 111 give many, 0 and 5 give many.
            int n = Math.Abs(count) % 100;
            if (n >= 11 && n <= 14) return many;
            switch (n % 10)
            {
                case 1: return one;
                case 2:
                case 3:
                case 4: return few;
                default: return many;
            }
        }

        internal static string FormatDate(DateTime value)
        {
            // The day is written without zero padding, and the month name comes from MonthNames
            // indexed from 0.
            return value.Day.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                   + MonthNames[value.Month - 1] + " "
                   + value.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>A side-nav / tile reading of a volume: 500 ГБ, 1 000 ГБ.</summary>
        public static string FormatGb(int gb) => Group(gb) + " ГБ";

        /// <summary>The renewal amount, or "-" when there is none.</summary>
        internal static string RenewalRubText(int? renewalRub)
        {
            return renewalRub.HasValue
                ? renewalRub.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "-";
        }

        /// <summary>"299 ₽" with a non-breaking space, groups by three.</summary>
        internal static string FormatRub(int value) => Group(value) + "\u00A0₽";

        private static string Group(int value)
        {
            // Digits are grouped in threes from the right with non-breaking spaces, and a minus
            // sign is put in front for negative values. Example: 1234567 gives "1 234 567" and
            // −1500 gives "−1 500".
            string digits = Math.Abs(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            var builder = new StringBuilder(digits.Length + 4);
            for (int i = 0; i < digits.Length; i++)
            {
                if (i > 0 && (digits.Length - i) % 3 == 0) builder.Append('\u00A0');
                builder.Append(digits[i]);
            }
            if (value < 0) builder.Insert(0, '−');
            return builder.ToString();
        }

        #endregion

        #region Demo

        private static AccountState DemoAccount(string mode)
        {
            // A round-trip timestamp two days in the past, used as the expiry time in the expired
            // demo accounts.
            string february = DateTime.UtcNow.AddDays(-2).ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            // The paywall and new demo modes have no account state at all.
            if (mode == "paywall" || mode == "new")
                return null; // no subscription at all
            if (mode == "offer" || mode == "offer-public" || mode == "expired")
                return new AccountState
                {
                    Status = "expired", IsTrial = false, PlanCode = "personal",
                    PlanTitle = "Личная", ExpireAt = february, DeviceLimit = 2
                };
            if (mode == "ended")
                return new AccountState
                {
                    // An ended subscription that is not a trial, although its plan code reads "trial".
                    Status = "expired", IsTrial = false, PlanCode = "trial", ExpireAt = february,
                    DeviceLimit = 2, TrafficLimitGb = 100, TrafficUsedBytes = 41875931136L
                };
            // Any other mode gives a trial with two days left and part of its traffic used.
            return new AccountState
            {
                Status = "trial", IsTrial = true, DaysLeft = 2,
                ExpireAt = DateTime.UtcNow.AddDays(2).ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                DeviceLimit = 2,
                TrafficLimitGb = 100, TrafficUsedBytes = 14000000000L
            };
        }

        #endregion
    }
}
