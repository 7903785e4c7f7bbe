/*
 * Shows a discount offer as a dialog and either saves the discount to an account or pays for one
 * of the offer's terms. Build creates every control once on an inner panel, and LayoutContent
 * stacks them from top to bottom on each change; all sizes pass through S, so they stay in design
 * units until the window handle exists. In claim mode one button runs ClaimWorker on the thread
 * pool. In pay mode the button goes through StartPay, the plan-change check and then PayWorker,
 * which refreshes the offer, creates the payment and either opens the payment page or polls a
 * charge to a saved card. Worker threads return to the UI only through OnUi, while _payBusy blocks
 * a second start and keeps the window from closing. The caller reads the outcome from Accepted,
 * Paid, Claimed, PlansRequested and the related properties after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Окно скидочного предложения: карточки сроков, оплата со скидкой или сохранение скидки
    /// за аккаунтом.
    /// </summary>
    internal sealed class OfferForm : DialogShell
    {
        private const int MaxWindowHeight = 672;
        /// <summary>
        /// Starting width for the panel and labels before layout; LayoutContent later sets every
        /// width from S(BodyWidth), so this value only matters until the first layout pass.
        /// </summary>
        internal const int BodyWidthDesign = 640;

        private const string TitleText = "Специальное предложение";
        private const string LaterLabel = "Не сейчас";
        private const string ClaimLabel = "Сохранить скидку";
        private const string ClaimSignUpLabel = "Создать аккаунт и сохранить скидку";
        /// <summary>
        /// Note shown under the claim button. LayoutContent picks ClaimNoteText when a client token
        /// is present and this text when it is not, and shows either one only in claim mode while
        /// term cards are visible.
        /// </summary>
        internal const string PublicNoteText = "Скидка сохранится за этим компьютером до конца акции";
        internal const string ClaimNoteText = "Скидка закрепится за вашим аккаунтом до конца акции";
        /// <summary>
        /// Status texts: the first follows a claim that returned a payable offer, the second a
        /// claim with no payable offer after it, the third a changed or vanished offer found just
        /// before paying, and the fourth a failed offer refresh.
        /// </summary>
        private const string ClaimSavedText = "Скидка сохранена — выберите срок.";
        private const string ClaimSavedNoPriceText = "Скидка сохранена — она появится в «Тарифах».";
        private const string OfferMovedText = "Предложение обновилось — проверьте условия и нажмите ещё раз.";
        private const string OfferCheckFailedText = "Не удалось связаться с сервером — попробуйте ещё раз.";
        /// <summary>
        /// The saved-card poll sleeps this long before each status read and stops at
        /// PollDeadlineMs, so it makes at most 90000 / 3000 = 30 reads.
        /// </summary>
        private const int PollIntervalMs = 3000;
        private const int PollDeadlineMs = 90000;

        private readonly BillingApi _billing;
        /// <summary>
        /// Called by EnsureToken on a worker thread when the form has no client token; it can
        /// create the session that a claim or a payment then uses.
        /// </summary>
        private readonly Func<string> _acquireToken;
        /// <summary>
        /// Never null after the constructor, which swaps a null argument for a no-op, so StartPay
        /// can call it without a check.
        /// </summary>
        private readonly Action<string, string> _track;
        /// <summary>
        /// Replaced as a whole by ShowOffer after a successful claim or a price change, and read
        /// from worker threads, so workers copy the values they need before slow calls.
        /// </summary>
        private OfferInfo _offer;
        /// <summary>
        /// Empty until a session exists; EnsureToken fills it on a worker thread, and HasSession
        /// reads it to pick labels and to allow the network lookups.
        /// </summary>
        private string _clientToken;
        /// <summary>
        /// Set on the UI thread when a claim or payment starts. It blocks a second start, locks the
        /// term cards and cancels closing, and only the outcome handlers clear it on the UI thread,
        /// before they close or unlock the window.
        /// </summary>
        private bool _payBusy;
        /// <summary>
        /// Recomputed by BuildPayButtons each time the offer changes; true means the single button
        /// saves the discount instead of paying.
        /// </summary>
        private bool _claimMode;
        /// <summary>
        /// Set once by ShowFullPrices and never cleared. From then on the offer refresh is skipped,
        /// payments go out without the offer, and the saved-card note stays hidden.
        /// </summary>
        private bool _offerGone;

        private BufferedPanel _card;
        private Label _titleLabel;
        private PlainText _textLabel;
        private Label _planLabel;
        private Label _familyNameLabel;
        private Label _claimNote;
        private Label _pricesLabel;
        /// <summary>
        /// Index into _offer.Periods itself, not into the display order of the term cards.
        /// </summary>
        private int _selected;
        /// <summary>
        /// Null while the discount applies; ShowFullPrices fills it with one full price per period,
        /// indexed like _offer.Periods, and BuildPayButtons resets it to null.
        /// </summary>
        private int[] _fullPrices;
        private FlatButton[] _payButtons;
        private Label _autoRenewNote;
        private int _goneFullRub;
        private Label _statusLabel;
        private FlatButton _laterButton;
        private Label _cardNote;
        /// <summary>
        /// Last four digits of the saved card, or null. Stored only when ApplySavedCard or the
        /// preview accepts a card, and used only while CardNoteShown is true.
        /// </summary>
        private string _shownCardLast4;
        /// <summary>
        /// Makes LookUpSavedCard run at most once per form, even though ShowOffer calls it again
        /// after a claim.
        /// </summary>
        private bool _cardLookupStarted;
        /// <summary>
        /// Set by the caller before showing the form; both are handed to PlanChangeDoor when it is
        /// created lazily.
        /// </summary>
        internal AccountState Account;
        internal IList<BillingPlan> Showcase;
        /// <summary>
        /// Created on first need by LookUpPlanChange, ConfirmDowngradeThenOpen or the preview; null
        /// means no plan-change check, and PlanStepAtPay then lets the payment through directly.
        /// </summary>
        private PlanChangeDoor _planDoor;
        private Label _planChangeNote;
        /// <summary>
        /// Family whose plan-change line is shown, and the exact text last placed on screen;
        /// StartPay passes the second as lineBefore so the door can tell whether the user has
        /// already seen the line.
        /// </summary>
        private string _planLineFamily;
        private string _planLineShown;
        /// <summary>
        /// A payment parked until the plan-change answer for _payAfterPlanFamily arrives. While it
        /// is set, PeriodLocked is true and ApplyPlanChangeAnswer replays the payment with the
        /// saved line.
        /// </summary>
        private OfferPeriod _payAfterPlanAnswer;
        private string _payAfterPlanFamily;
        private string _payAfterPlanLineBefore;
        /// <summary>
        /// Tells the next StartPay call that it is a replay, so it skips the click log and compares
        /// against the line seen at the first click; StartPay clears both fields at once.
        /// </summary>
        private bool _replayFromWait;
        private string _replayLineBefore;
        private PayLegalLine _legalLine;
        private readonly ContentStore _content;
        /// <summary>
        /// When EmailRequired is set, StartPay hands the payment over to the plans screen. When
        /// EmailDeferred is set, the payment goes ahead, and LogPaymentCreated raises the flag and
        /// invokes the callback on the worker thread; that cross-thread write is why the flag is
        /// volatile.
        /// </summary>
        internal bool EmailRequired;
        internal bool EmailDeferred;
        internal volatile bool EmailDeferredPaymentCreated;
        internal Action EmailDeferredCreated;

        /// <summary>
        /// Pool that only grows; cards beyond the current number of periods are hidden, not
        /// removed.
        /// </summary>
        private readonly List<TermCard> _termCards = new List<TermCard>();

        /// <summary>Ширина окна (в единицах дизайна) по ширине владельца.</summary>
        internal static int ShellWidthFor(int ownerDesignWidth)
        {
            // Maps the owner's design width to a dialog width: 0 or 800 gives 704, 650 gives 576,
            // and 500 gives 540. A non-positive width means the owner size is unknown and falls
            // back to the widest layout.
            if (ownerDesignWidth <= 0 || ownerDesignWidth >= 736)
            {
                return 704;
            }
            if (ownerDesignWidth < 608)
            {
                return 540;
            }
            return 576;
        }

        /// <summary>
        /// Set once a payment or claim starts, or when the email step is handed to the plans
        /// screen, and never reset; it tells the caller the user acted on the offer.
        /// </summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// Set on the worker thread only when the saved-card poll sees a succeeded status.
        /// </summary>
        public bool Paid { get; private set; }

        /// <summary>
        /// Set by ClaimWorker on the worker thread after a successful claim. ClaimedOffer stays
        /// null when the claim succeeded but no payable offer with the same campaign came back.
        /// </summary>
        public bool Claimed { get; private set; }

        public OfferInfo ClaimedOffer { get; private set; }

        /// <summary>
        /// Marks that a payment page was launched, its link was copied, or the saved-card poll ran
        /// out without an outcome; CopyPayLinkOnUi reads it to keep the pay button disabled.
        /// </summary>
        public DateTime? PaymentStartedUtc { get; private set; }

        /// <summary>
        /// Set when the email step has to happen on the plans screen; PlansCode holds the pay code
        /// of the chosen term so that screen can continue the same purchase.
        /// </summary>
        public bool PlansRequested { get; private set; }
        public string PlansCode { get; private set; }

        /// <summary>
        /// Filled by LogPaymentCreated for each payment id the server returns, so after a card
        /// refusal it holds the later redirect payment.
        /// </summary>
        public PendingPayment CreatedPayment { get; private set; }

        /// <summary>
        /// billing, token, acquireToken, content and track may be null, as the preview passes them.
        /// Build runs before the handle exists, so its layout uses plain design numbers, and
        /// Dpi.ApplyDesignScale then scales the result.
        /// </summary>
        public OfferForm(BillingApi billing, string clientToken, Func<string> acquireToken, OfferInfo offer, ContentStore content, Action<string, string> track)
        {
            _billing = billing;
            _clientToken = clientToken;
            _acquireToken = acquireToken;
            _offer = offer;
            _track = track ?? ((a, b) => { });
            _content = content;
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Предпросмотр без оплаты: карточка скидки и составной личная+семейная.</summary>
        internal static OfferForm CreateForPreview(string state)
        {
            // Recognised states are public, nocard, upgrade, promo-legal and promo-downgrade, all
            // compared without case; any other value gives the personal discount card with a saved
            // card.
            var publicDiscount = string.Equals(state, "public", StringComparison.OrdinalIgnoreCase);
            var noCard = string.Equals(state, "nocard", StringComparison.OrdinalIgnoreCase);
            var upgrade = string.Equals(state, "upgrade", StringComparison.OrdinalIgnoreCase);
            var offer = new OfferInfo
            {
                CampaignId = "preview",
                ClaimToken = publicDiscount ? "preview" : null,
                IsPublic = publicDiscount,
                OfferToken = "preview",
                Title = "Персональная скидка 50%",
                Text = "Только для вас: продлите подписку со скидкой — все серверы и вся скорость вернутся сразу после оплаты.",
                DiscountPercent = 50,
                PlanCode = "personal",
                PlanTitle = "Личная",
                ValidUntilUtc = DateTime.UtcNow.AddDays(10),
            };
            offer.Periods.Add(new OfferPeriod { PeriodCode = "1m", FullRub = 300, OfferRub = 150 });
            offer.Periods.Add(new OfferPeriod { PeriodCode = "6m", FullRub = 1620, OfferRub = 810 });
            // The upgrade preview switches the offer to the family plan and doubles each price, so
            // the plan line and the plan-change note have a different family to talk about.
            if (upgrade)
            {
                offer.PlanCode = "family";
                offer.PlanTitle = "Семейная";
                offer.Periods[0].FullRub = 600; offer.Periods[0].OfferRub = 300;
                offer.Periods[1].FullRub = 3240; offer.Periods[1].OfferRub = 1620;
            }
            // With a null billing object StartPay, StartClaim and both lookups return at once, so
            // the preview can show every state but never reach the network.
            var form = new OfferForm(null, null, null, offer, null, null);
            if (!publicDiscount && !noCard)
            {
                form.ShowSavedCard("4242");
            }
            if (upgrade)
            {
                form.PreviewPlanChange(
                    new AccountState { Status = "active", PlanCode = "personal", PlanTitle = "Личная", ExpireAt = DateTime.UtcNow.AddDays(23).ToString("o", CultureInfo.InvariantCulture) },
                    "family",
                    new PlanChangePreview
                    {
                        Kind = PlanChangeKind.Upgrade,
                        FromPlan = "personal", ToPlan = "family",
                        CurrentExpireAtUtc = DateTime.UtcNow.AddDays(23),
                        RemainingDays = 23, ConvertedDays = 11,
                        FromDeviceLimit = 2, ToDeviceLimit = 10,
                    });
            }

            // Предпросмотр ведёт в тот же открытый метод, что клик пользователя.
            if (string.Equals(state, "promo-legal", StringComparison.OrdinalIgnoreCase))
            {
                // The child dialog opens through BeginInvoke after Shown, so it appears over a
                // form that is already on screen and goes through the same OverChild path as a
                // click.
                form.Shown += (s, e) => form.BeginInvoke(new MethodInvoker(form.OpenLegalForPreview));
            }
            else if (string.Equals(state, "promo-downgrade", StringComparison.OrdinalIgnoreCase))
            {
                form.Shown += (s, e) => form.BeginInvoke(new MethodInvoker(() =>
                {
                    using (var ask = PayConfirmForm.CreateForPreview("downgrade"))
                    {
                        form.OverChild(() => ask.ShowDialog(form));
                    }
                }));
            }
            return form;
        }

        /// <summary>
        /// Feeds a ready plan-change answer into a new door without a network call. The line's
        /// family is the only one the door asked about, or the given family when there were
        /// several, and a relayout shows the line.
        /// </summary>
        internal void PreviewPlanChange(AccountState account, string family, PlanChangePreview answer)
        {
            Account = account;
            _planDoor = new PlanChangeDoor(account);
            var asked = _planDoor.Learn(_offer);
            _planDoor.Put(family, answer);
            _planLineFamily = asked.Count == 1 ? asked[0] : family;
            LayoutContent();
        }

        /// <summary>
        /// Creates every control in its fixed order on _card with placeholder bounds. LayoutContent
        /// decides visibility and positions, so a new control needs both an entry here and a step
        /// there.
        /// </summary>
        private void Build()
        {
            Text = "Sylevik — " + TitleText;
            ShellWidth = 704;
            Closable = true;
            EnterPressesPrimary = false;

            _card = new BufferedPanel
            {
                BackColor = Brand.Bg,
                Bounds = new Rectangle(0, 0, BodyWidthDesign, 400),
            };
            ShellBody.Content.Controls.Add(_card);

            _titleLabel = MakeLabel(_offer.Title, Brand.FontHeadlineSmall, Brand.Text);
            _textLabel = new PlainText
            {
                Text = _offer.Text ?? string.Empty,
                Centered = true,
                Font = Brand.FontBody,
                ForeColor = Brand.TextMuted,
                BackColor = Brand.Bg,
                Bounds = new Rectangle(0, 0, BodyWidthDesign, 20),
            };
            _card.Controls.Add(_textLabel);
            // PlanLine reads Account, which is still null while the constructor runs, so the first
            // line never names the plan; OnShown lays out again after the caller has set Account.
            _planLabel = MakeLabel(PlanLine(), Brand.FontBody, Brand.TextMuted);
            _familyNameLabel = MakeLabel(string.Empty, Brand.FontTitleMedium, Brand.Text);
            _familyNameLabel.Visible = false;
            _claimNote = MakeLabel(string.Empty, Brand.FontBodySmall, Brand.TextMuted);
            _claimNote.Visible = false;
            _pricesLabel = MakeLabel(string.Empty, Brand.FontBody, Brand.Text);
            _pricesLabel.Visible = false;

            BuildPayButtons();

            _autoRenewNote = MakeLabel(string.Empty, Brand.FontBodySmall, Brand.TextMuted);
            UpdateAutoRenewNote();

            _cardNote = MakeLabel(string.Empty, Brand.FontBodySmall, Brand.TextMuted);
            _cardNote.Visible = false;

            _planChangeNote = MakeLabel(string.Empty, Brand.FontBodySmall, Brand.TextMuted);
            _planChangeNote.Visible = false;

            // Ссылки на документы — под кнопкой оплаты.
            _legalLine = new PayLegalLine { BackColor = Brand.Bg, Font = Brand.FontBodySmall, Centered = true, UnderlineLinks = true, Bounds = new Rectangle(0, 0, BodyWidthDesign, 16) };
            _legalLine.OfferClicked += (s, e) => OpenLegal(LegalKind.Offer);
            _legalLine.PrivacyClicked += (s, e) => OpenLegal(LegalKind.Privacy);
            _card.Controls.Add(_legalLine);

            _statusLabel = MakeLabel(string.Empty, Brand.FontBodySmall, Brand.TextMuted);
            _statusLabel.Visible = false;

            _laterButton = new FlatButton { Kind = FlatButtonKind.Quiet, Text = LaterLabel, Size = new Size(160, 36), BackColor = Brand.Bg };
            // Closing goes through OnFormClosing, which refuses while a claim or payment is in
            // flight.
            _laterButton.Click += (s, e) => Close();
            _card.Controls.Add(_laterButton);

            LayoutContent();
        }

        /// <summary>
        /// Пересобирает кнопку действия: сохранение скидки или оплата выбранного срока.
        /// </summary>
        private void BuildPayButtons()
        {
            if (_payButtons != null)
            {
                for (var i = 0; i < _payButtons.Length; i++)
                {
                    _card.Controls.Remove(_payButtons[i]);
                    _payButtons[i].Dispose();
                }
            }
            _claimMode = OfferPayPolicy.RequiresClaim(_offer);
            _fullPrices = null;
            _selected = DefaultPeriodIndex(_offer);
            EnsureTermCards(_offer.Periods.Count);
            ApplyTermCards();
            if (_claimMode)
            {
                var b = MakeActionButton(ClaimButtonLabel(HasSession()));
                b.Click += (s, e) => StartClaim();
                _payButtons = new[] { b };
                // In claim mode the prices label is never shown. Its text only tells LayoutContent
                // that there are periods to show as term cards, and StatusOnUi empties it after a
                // final claim failure so the cards disappear.
                _pricesLabel.Text = PriceLines(_offer);
                _pricesLabel.Visible = false;
                UpdateAutoRenewNote();
                return;
            }
            var button = MakeActionButton(PayLabel());
            // The term is read at click time, so the button follows SelectPeriod without being
            // rebuilt.
            button.Click += (s, e) =>
            {
                var period = SelectedPeriod();
                if (period != null) StartPay(period);
            };
            _payButtons = new[] { button };
            _pricesLabel.Text = string.Empty;
            _pricesLabel.Visible = false;
            UpdateAutoRenewNote();
        }

        /// <summary>Срок, с которого открывается карточка — самый выгодный в пересчёте на месяц.</summary>
        internal static int DefaultPeriodIndex(OfferInfo offer)
        {
            // Chooses the lowest price per month, with months floored at 1. For OfferRub 150 over
            // 1 month and 810 over 6 months the rates are 150 and 135, so index 1 wins. The 0.001
            // margin keeps the earlier period on a tie, and an empty offer gives 0.
            if (offer == null || offer.Periods.Count == 0)
            {
                return 0;
            }
            var best = 0;
            var bestPerMonth = double.MaxValue;
            for (var i = 0; i < offer.Periods.Count; i++)
            {
                var months = Math.Max(1, RetentionForm.MonthsOf(offer.Periods[i]));
                var perMonth = (double)offer.Periods[i].OfferRub / months;
                if (perMonth < bestPerMonth - 0.001)
                {
                    bestPerMonth = perMonth;
                    best = i;
                }
            }
            return best;
        }

        private OfferPeriod SelectedPeriod()
        {
            // Returns null for any index outside the periods, including -1, so callers must check
            // before paying.
            return _selected < 0 || _selected >= _offer.Periods.Count ? null : _offer.Periods[_selected];
        }

        private int SelectedRub()
        {
            var period = SelectedPeriod();
            if (period == null) return 0;
            // After the discount is gone the full price stored for that index takes the place of
            // the offer price.
            return _fullPrices == null ? period.OfferRub : _fullPrices[_selected];
        }

        private string PayLabel()
        {
            // The card digits join the label only while the saved-card note is visible, so the
            // button never names a card the user cannot see.
            return PayLabelFor(SelectedRub(), CardNoteShown() ? _shownCardLast4 : null);
        }

        /// <summary>
        /// Надпись кнопки оплаты; при показанной сохранённой карте к ней добавляются её последние цифры.
        /// </summary>
        internal static string PayLabelFor(int rub, string cardLast4)
        {
            // Example: 810 with "4242" gives the pay text with the formatted 810 followed by the
            // card suffix and 4242; null or empty digits leave only the amount.
            var text = "Оплатить " + PaymentForm.FormatRub(rub);
            return string.IsNullOrEmpty(cardLast4) ? text : text + " картой •• " + cardLast4;
        }

        private void EnsureTermCards(int count)
        {
            while (_termCards.Count < count)
            {
                var card = new TermCard { BackColor = Brand.Bg, Visible = false };
                // The handler looks the index up by period code at click time, so a reused card
                // still selects the right period after ShowOffer replaces the offer.
                card.Picked += (s, e) => SelectPeriod(PeriodIndexOf(card.Model.Code));
                _termCards.Add(card);
                _card.Controls.Add(card);
            }
        }

        /// <summary>
        /// Порядок карточек: от самого длинного срока к самому короткому.
        /// </summary>
        internal static int[] DisplayOrder(OfferInfo offer)
        {
            var count = offer == null ? 0 : offer.Periods.Count;
            var order = new List<int>(count);
            for (var i = 0; i < count; i++)
            {
                order.Add(i);
            }
            for (var i = 1; i < order.Count; i++)
            {
                var value = order[i];
                var months = RetentionForm.MonthsOf(offer.Periods[value]);
                var at = i - 1;
                while (at >= 0 && RetentionForm.MonthsOf(offer.Periods[order[at]]) < months)
                {
                    order[at + 1] = order[at];
                    at--;
                }
                order[at + 1] = value;
            }
            return order.ToArray();
        }

        private int PeriodIndexOf(string periodCode)
        {
            // Ordinal match on the period code; -1 when absent, which SelectPeriod ignores.
            for (var i = 0; i < _offer.Periods.Count; i++)
            {
                if (string.Equals(_offer.Periods[i].PeriodCode, periodCode, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Slot i shows the period order[i], while Selected compares that period's own index with
        /// _selected. Spare slots are hidden here, and LayoutContent again hides cards past the
        /// visible count.
        /// </summary>
        private void ApplyTermCards()
        {
            var order = DisplayOrder(_offer);
            for (var i = 0; i < _termCards.Count; i++)
            {
                if (i >= order.Length)
                {
                    _termCards[i].Visible = false;
                    continue;
                }
                var index = order[i];
                var period = _offer.Periods[index];
                var months = Math.Max(1, RetentionForm.MonthsOf(period));
                var full = _fullPrices != null;
                // После отказа от скидки карточки показывают полные цены.
                var figure = full ? _fullPrices[index] : period.OfferRub;
                // The crossed-out monthly price appears only while the discount applies and the
                // full price is higher than the offer price.
                var strike = full || period.FullRub <= period.OfferRub ? string.Empty : PaymentForm.FormatRub(PaymentForm.PerMonthRub(period.FullRub, months));
                // For a 6-month period at 810 the card shows PerMonthRub(810, 6) per month with a
                // subline for 810 over six months; a one-month period gets no subline.
                _termCards[i].Apply(new TermCardModel
                {
                    Code = period.PeriodCode,
                    Months = months,
                    Title = OfferPayPolicy.PeriodTitle(period.PeriodCode),
                    Figure = PaymentForm.FormatRub(PaymentForm.PerMonthRub(figure, months)),
                    Suffix = "/мес",
                    Strike = strike,
                    Sub = months > 1 ? PaymentForm.FormatRub(figure) + " за " + PaymentForm.MonthsLabel(months) : string.Empty,
                    Selected = index == _selected,
                    Locked = PeriodLocked,
                });
            }
        }

        /// <summary>Срок нельзя менять, пока идёт платёж или он ждёт ответа о смене тарифа.</summary>
        internal bool PeriodLocked
        {
            // Covers both an active payment and a payment parked until the plan-change answer, so
            // the term shown on the pay button cannot change under either.
            get { return _payBusy || _payAfterPlanAnswer != null; }
        }

        /// <summary>Только до старта платежа: после него цена и тариф уже ушли в ссылку на оплату.</summary>
        private void SelectPeriod(int index)
        {
            // Ignores the click while locked, when the index is already selected, or when it is
            // out of range, such as -1 from an unknown code.
            if (PeriodLocked || index == _selected || index < 0 || index >= _offer.Periods.Count)
            {
                return;
            }
            _selected = index;
            ApplyTermCards();
            RefreshPayLabel();
            // The term's own pay code wins; otherwise one is built from plan and period. Its
            // family moves the plan-change line only when a door exists and a code came out.
            var code = string.IsNullOrEmpty(_offer.Periods[index].PayCode)
                ? OfferPayPolicy.PayCode(_offer.PlanCode, _offer.Periods[index].PeriodCode) : _offer.Periods[index].PayCode;
            if (_planDoor != null && code != null)
            {
                _planLineFamily = PaymentForm.FamilyOf(code);
            }
            LayoutContent();
        }

        private void RefreshPayLabel()
        {
            // The claim button keeps its claim label, so only the pay button is relabelled with
            // the amount.
            if (_claimMode || _payButtons == null || _payButtons.Length == 0)
            {
                return;
            }
            _payButtons[0].Text = PayLabel();
        }

        private void UpdateAutoRenewNote()
        {
            if (_autoRenewNote == null) return;
            _autoRenewNote.Text = string.Empty;
            _autoRenewNote.Visible = false;
        }

        /// <summary>
        /// The starting width is only a floor; LayoutContent widens the button to its text up to
        /// the panel width.
        /// </summary>
        private FlatButton MakeActionButton(string text)
        {
            var button = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Font = Brand.FontButton,
                Text = text,
                Width = S(312),
                Height = S(44),
                BackColor = Brand.Bg,
            };
            _card.Controls.Add(button);
            return button;
        }

        internal static string ClaimButtonLabel(bool signedIn)
        {
            return signedIn ? ClaimLabel : ClaimSignUpLabel;
        }

        /// <summary>
        /// One line per period, joined with newlines; an offer with no periods gives an empty
        /// string, which later keeps the term cards hidden in claim mode.
        /// </summary>
        internal static string PriceLines(OfferInfo offer)
        {
            if (offer == null) return string.Empty;
            var text = new StringBuilder(96);
            for (var i = 0; i < offer.Periods.Count; i++)
            {
                if (text.Length > 0) text.Append(Environment.NewLine);
                text.Append(OfferPayPolicy.PeriodPriceText(offer.Periods[i]));
            }
            return text.ToString();
        }

        internal static string FullPriceButtonLabel(OfferPeriod period, int fullRub)
        {
            return "Оплатить " + OfferPayPolicy.PeriodTitle(period.PeriodCode) + " — " + PaymentForm.FormatRub(fullRub);
        }

        private bool HasSession()
        {
            return !string.IsNullOrEmpty(_clientToken);
        }

        private Label MakeLabel(string text, Font font, Color color)
        {
            var label = new Label
            {
                Text = text ?? string.Empty,
                AutoSize = false,
                Font = font,
                ForeColor = color,
                BackColor = Brand.Bg,
                TextAlign = ContentAlignment.TopCenter,
                UseMnemonic = false,
                Bounds = new Rectangle(0, 0, BodyWidthDesign, 20),
            };
            _card.Controls.Add(label);
            return label;
        }

        private string PlanLine()
        {
            // Passes true as familyNamed whenever SingleFamilyName finds a title, so the plan line
            // does not repeat it.
            return PlanLineFor(_offer, Account, SingleFamilyName(_offer) != null);
        }

        /// <param name="familyNamed">
        /// Название тарифа уже показано отдельной строкой — в этой строке оно не повторяется.
        /// </param>
        internal static string PlanLineFor(OfferInfo offer, AccountState account, bool familyNamed)
        {
            // The plan is named only when it is not already named separately, the offer has a
            // title, the account's family is known, ShowsMyPlan allows it, and that family differs
            // from the offer's plan code. Otherwise only the end date is shown, or nothing when
            // ValidUntilUtc is absent.
            if (offer == null) return string.Empty;
            var ends = offer.ValidUntilUtc.HasValue ? PlanStripTexts.DayMonth(offer.ValidUntilUtc.Value) : null;
            var my = account == null ? null : PaymentForm.FamilyOf(account.PlanCode ?? string.Empty);
            if (!familyNamed && !string.IsNullOrEmpty(offer.PlanTitle) && !string.IsNullOrEmpty(my)
                && PlanScreenPolicy.ShowsMyPlan(account) && !string.Equals(my, offer.PlanCode, StringComparison.Ordinal))
            {
                var named = "Тариф «" + offer.PlanTitle + "»";
                return ends != null ? named + " · скидка действует до " + ends : named;
            }
            return ends != null ? "Скидка действует до " + ends : string.Empty;
        }

        /// <summary>
        /// Название тарифа, когда все сроки оффера относятся к одному семейству; иначе null.
        /// </summary>
        internal static string SingleFamilyName(OfferInfo offer)
        {
            // Each period's pay code is resolved the same way SelectPeriod does. Empty families
            // are skipped, and two different families make the result null. The title is the first
            // non-empty period title, else the offer title; a null offer, no periods or no title
            // at all give null.
            if (offer == null || offer.Periods.Count == 0)
            {
                return null;
            }
            string family = null;
            string title = null;
            foreach (var period in offer.Periods)
            {
                var code = string.IsNullOrEmpty(period.PayCode) ? OfferPayPolicy.PayCode(offer.PlanCode, period.PeriodCode) : period.PayCode;
                var familyOf = PaymentForm.FamilyOf(!string.IsNullOrEmpty(code) ? code : offer.PlanCode ?? string.Empty);
                if (!string.IsNullOrEmpty(familyOf))
                {
                    if (family == null) { family = familyOf; }
                    else if (!string.Equals(family, familyOf, StringComparison.Ordinal)) { return null; }
                }
                if (title == null && !string.IsNullOrEmpty(period.PlanTitle)) { title = period.PlanTitle; }
            }
            if (string.IsNullOrEmpty(title)) { title = offer.PlanTitle; }
            return !string.IsNullOrEmpty(title) ? title : null;
        }

        // ---------------------------------------------------------------- layout

        private int S(int value)
        {
            // Before the handle exists layout works in design units, so values pass unchanged;
            // afterwards they are scaled to physical pixels.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        /// <summary>
        /// Rebuilds the whole card from top to bottom: y holds the bottom edge of the last placed
        /// item, and each step adds its gap and height. The plan text, term cards and pay label are
        /// refreshed first so the measurements use current text. The final y sets both the panel
        /// height and the dialog body height.
        /// </summary>
        private void LayoutContent()
        {
            var innerWidth = S(BodyWidth);
            var y = 0;
            _planLabel.Text = PlanLine();
            ApplyTermCards();
            RefreshPayLabel();
            y = PlaceLabel(_titleLabel, innerWidth, y, gapBefore: 0);
            var hasText = _textLabel.Text.Length > 0;
            _textLabel.Visible = hasText;
            if (hasText)
            {
                var gap = y + S(8);
                // Текст выравниваем как абзац сбалансированной ширины.
                var width = PlainText.BalancedWidth(this, _textLabel.Text, _textLabel.Font, innerWidth);
                // The height is measured at the balanced width, not the full width, and never
                // falls below S(16), so an empty or one-word paragraph still keeps a line.
                var height = Math.Max(S(16), ContentView.MeasureTextFor(this, _textLabel.Text, _textLabel.Font, width));
                _textLabel.SetBounds((innerWidth - width) / 2, gap, width, height);
                y = gap + height;
            }
            var hasPlan = _planLabel.Text.Length > 0;
            _planLabel.Visible = hasPlan;
            if (hasPlan)
            {
                y = PlaceLabel(_planLabel, innerWidth, y, gapBefore: 4);
            }
            _pricesLabel.Visible = false;

            // Term cards show in pay mode always, and in claim mode only while the prices label
            // holds text.
            var showPeriods = !_claimMode || _pricesLabel.Text.Length > 0;
            var priceCount = showPeriods ? _offer.Periods.Count : 0;
            var familyTitle = priceCount > 0 ? SingleFamilyName(_offer) : null;
            _familyNameLabel.Visible = familyTitle != null;
            if (familyTitle != null)
            {
                _familyNameLabel.Text = familyTitle;
                y = PlaceLabel(_familyNameLabel, innerWidth, y, gapBefore: 24);
            }
            if (priceCount > 0)
            {
                // The gap above the cards is smaller when the family name label sits just above
                // them.
                y += S(familyTitle != null ? 12 : 24);
                var gap = S(12);
                var stacked = ShowcaseLayout.UsesRows(innerWidth, S);
                // For an inner width of 640, 3 cards and a gap of 12, each is (640 - 24) / 3 =
                // 205; the last starts at 434 and takes 206, the remainder. With 2 cards each is
                // 314.
                var each = stacked ? innerWidth : (innerWidth - gap * (priceCount - 1)) / priceCount;
                for (var i = 0; i < _termCards.Count; i++)
                {
                    var visible = i < priceCount;
                    _termCards[i].Visible = visible;
                    if (visible)
                    {
                        _termCards[i].RowMode = stacked;
                        if (stacked)
                        {
                            _termCards[i].SetBounds(0, y, innerWidth, S(56));
                            // In row mode each card is 56 high with an 8 gap between cards and
                            // none after the last.
                            y += S(56) + (i < priceCount - 1 ? S(8) : 0);
                        }
                        else
                        {
                            var x = i * (each + gap);
                            // Последняя карточка забирает остаток ширины, чтобы ряд не выступал за край из-за округления.
                            _termCards[i].SetBounds(x, y, i == priceCount - 1 ? innerWidth - x : each, S(122));
                        }
                    }
                }
                if (!stacked)
                {
                    y += S(122);
                }
            }
            else
            {
                foreach (var card in _termCards) card.Visible = false;
            }
            y += S(24);
            for (var i = 0; i < _payButtons.Length; i++)
            {
                // The width is the text width, at least S(312) and at most the panel width, and
                // the button is centred.
                var buttonWidth = Math.Min(innerWidth, Math.Max(S(312), ButtonTextWidth(_payButtons[i])));
                _payButtons[i].SetBounds((innerWidth - buttonWidth) / 2, y, buttonWidth, S(44));
                y += S(44);
            }
            var note = _claimMode && showPeriods ? (HasSession() ? ClaimNoteText : PublicNoteText) : string.Empty;
            _claimNote.Text = note;
            _claimNote.Visible = note.Length > 0;
            if (note.Length > 0)
            {
                y = PlaceLabel(_claimNote, innerWidth, y, gapBefore: 8);
            }
            if (_autoRenewNote.Visible)
            {
                y = PlaceLabel(_autoRenewNote, innerWidth, y, gapBefore: 8);
            }
            var hasStatus = _statusLabel.Text.Length > 0;
            _statusLabel.Visible = hasStatus;
            if (hasStatus)
            {
                y = PlaceLabel(_statusLabel, innerWidth, y, gapBefore: 12);
            }
            var hasCardNote = CardNoteShown();
            _cardNote.Visible = hasCardNote;
            if (hasCardNote)
            {
                y = PlaceLabel(_cardNote, innerWidth, y, gapBefore: 8);
            }
            // The plan-change line is stored as _planLineShown after each layout, which StartPay
            // uses as the line the user saw when clicking.
            var planLine = PlanLineText();
            var hasPlanLine = !string.IsNullOrEmpty(planLine);
            _planChangeNote.Text = hasPlanLine ? planLine : string.Empty;
            _planChangeNote.Visible = hasPlanLine;
            _planLineShown = hasPlanLine ? planLine : null;
            if (hasPlanLine)
            {
                y = PlaceLabel(_planChangeNote, innerWidth, y, gapBefore: 8);
            }
            y += S(8);
            // The later button is sized to its text plus 16 on each side and centred under the
            // notes.
            var laterWidth = ButtonTextWidth(_laterButton) + S(16) * 2;
            _laterButton.SetBounds((innerWidth - laterWidth)/2, y, laterWidth, S(36));
            y += S(36);
            // Legal links are hidden in claim mode, where nothing is paid.
            var showLegal = !_claimMode;
            _legalLine.Visible = showLegal;
            if (showLegal)
            {
                // Строка документов может переноситься на две строки.
                var twoLines = !PayLegalLine.FitsOneLine(this, _legalLine.Font, innerWidth);
                _legalLine.TwoLines = twoLines;
                y += S(12);
                _legalLine.SetBounds(0, y, innerWidth, S(twoLines ? 34 : 16));
                y = _legalLine.Bottom;
            }
            _card.Size = new Size(innerWidth, y);
            ApplyBodyHeight(y);
        }

        /// <summary>
        /// Ширина кнопки по её фактическому тексту. Без этого длинная надпись («Создать аккаунт
        /// и сохранить скидку») обрезалась по фиксированной ширине 312 px и уходила за край панели.
        /// </summary>
        private int ButtonTextWidth(FlatButton button)
        {
            // Measured in physical pixels as a single line without mnemonic or padding, then
            // converted to layout units before 24 is added on each side.
            var textWidth = TextRenderer.MeasureText(button.Text ?? string.Empty, button.Font,
                new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            return Dpi.ToLayout(this, textWidth) + S(24) * 2; // горизонтальный padding кнопки в обе стороны
        }

        private int PlaceLabel(Label label, int innerPhysical, int y, int gapBefore)
        {
            // The height comes from the text measured at the full panel width, never below S(16),
            // and the label spans that width; the returned bottom edge becomes the next y.
            var top = y + (gapBefore > 0 ? S(gapBefore) : 0);
            // Высота — по фактическому тексту, чтобы многострочные надписи не обрезались.
            var height = Math.Max(S(16), ContentView.MeasureTextFor(this, label.Text, label.Font, innerPhysical));
            label.SetBounds(0, top, innerPhysical, height);
            return top + height;
        }

        /// <summary>
        /// The height is converted back to design units once the handle exists, and the shell is
        /// laid out again. Only a visible window is moved. When the card already sits inside the
        /// window it keeps its bounds; otherwise a new height is computed from the content plus
        /// margins divided by MaxHeightShare, capped at the owner's height and centred on the
        /// owner, or on the form's own centre.
        /// </summary>
        private void ApplyBodyHeight(int height)
        {
            SetBodyHeight(IsHandleCreated ? Dpi.ToDesign(this, Math.Max(1, height)) : Math.Max(1, height));
            ShellLayout();
            if (!IsHandleCreated || !Visible) return;
            var full = CardRect;
            if (full.X > 0 || full.Y > 0)
            {
                PlaceOver(Bounds);
                return;
            }
            var need = (int)Math.Ceiling((ShellContent.Height + Dpi.Scale(this, 32) + Dpi.Scale(this, 24)) / MaxHeightShare) + 2;
            var center = Top + Height / 2;
            var owner = Owner;
            if (owner != null && owner.IsHandleCreated && owner.Visible)
            {
                var screen = owner.RectangleToScreen(owner.ClientRectangle);
                need = Math.Min(need, screen.Height);
                center = screen.Y + screen.Height / 2;
            }
            PlaceOver(new Rectangle(Left, center - need / 2, Width, need));
        }

        // ---------------------------------------------------------------- saved card

        private bool CardNoteShown()
        {
            // The saved card is offered only in pay mode while the discount is still valid.
            return !string.IsNullOrEmpty(_shownCardLast4) && !_claimMode && !_offerGone;
        }

        private void ShowSavedCard(string last4)
        {
            // An empty value is stored as null so CardNoteShown turns false.
            _shownCardLast4 = string.IsNullOrEmpty(last4) ? null : last4;
            _cardNote.Text = OfferPayPolicy.SavedCardNote(_shownCardLast4);
            LayoutContent();
        }

        /// <summary>
        /// Один раз на показ оффера, в фоне: сетевой вызов не задерживает саму карточку.
        /// </summary>
        private void LookUpSavedCard()
        {
            // Needs billing, a session, pay mode and a live offer, and runs at most once. Billing
            // and token are copied first so the worker does not read fields that may change.
            if (_cardLookupStarted || _billing == null || _claimMode || _offerGone || !HasSession())
            {
                return;
            }
            _cardLookupStarted = true;
            var billing = _billing;
            var token = _clientToken;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                BillingInfo info = null;
                try
                {
                    info = billing.GetBilling(token);
                }
                catch (Exception ex)
                {
                    // A failed lookup is only logged; ApplySavedCard still runs with null, which
                    // logs the result and shows nothing.
                    AppLog.Write("offer_saved_card lookup_fail " + ex.GetType().Name);
                }
                OnUi(new MethodInvoker(() => ApplySavedCard(info)));
            });
        }

        private void ApplySavedCard(BillingInfo info)
        {
            // The answer arrives later, so it is dropped when a payment started, a payment is
            // waiting, claim mode began or the offer is gone, and a card is used only when
            // recurrent charges are available.
            var last4 = info != null && info.RecurrentsAvailable ? info.SavedCardLast4 : null;
            var shown = !string.IsNullOrEmpty(last4) && !_payBusy && _payAfterPlanAnswer == null && !_claimMode && !_offerGone;
            AppLog.Write("offer_saved_card shown=" + (shown ? "1" : "0") + " card=" + (string.IsNullOrEmpty(last4) ? "0" : "1"));
            if (!shown) return;
            ShowSavedCard(last4);
        }

        private void OpenLegal(LegalKind kind)
        {
            // Returns true only to fit the generic OverChild signature.
            OverChild(() => { LegalDialog.Open(this, _content, kind); return true; });
        }

        /// <summary>
        /// На время дочернего окна форма не закрывается и кнопка «Не сейчас» скрыта.
        /// </summary>
        private T OverChild<T>(Func<T> show)
        {
            // Disables closing and hides the later button while a modal child is open, and
            // repaints at once so the change is visible before the child blocks. Both are restored
            // in finally unless the form was disposed meanwhile, and the child's result is passed
            // back.
            var closable = Closable;
            var laterVisible = _laterButton.Visible;
            Closable = false;
            _laterButton.Visible = false;
            Invalidate(true);
            Update();
            try
            {
                return show();
            }
            finally
            {
                if (!IsDisposed)
                {
                    Closable = closable;
                    _laterButton.Visible = laterVisible;
                    Invalidate(true);
                }
            }
        }

        internal void OpenLegalForPreview()
        {
            OpenLegal(LegalKind.Offer);
        }

        // ---------------------------------------------------------------- pay

        private void StartPay(OfferPeriod period)
        {
            // Повтор после ответа о смене тарифа сравнивает с той строкой, что была видна при первом нажатии.
            var replayed = _replayFromWait;
            // The replay state is read and cleared before any guard, so it is spent even when the
            // call returns early.
            var lineBefore = replayed ? _replayLineBefore : _planLineShown;
            _replayFromWait = false;
            _replayLineBefore = null;
            if (_payBusy || _billing == null || _claimMode)
            {
                return;
            }
            // A null pay code means the period cannot be bought, and the click does nothing.
            var code = string.IsNullOrEmpty(period.PayCode) ? OfferPayPolicy.PayCode(_offer.PlanCode, period.PeriodCode) : period.PayCode;
            if (code == null)
            {
                return;
            }
            if (!replayed)
            {
                AppLog.Write(PayFunnelLines.PayClicked("offer"));
            }
            // This path leaves _payBusy false so Close can proceed, and the plans screen receives
            // the chosen pay code.
            if (EmailRequired)
            {
                // Без почты аккаунта оплату продолжает шаг почты в «Тарифах».
                AppLog.Write("offer_pay_email_step — почта аккаунта неизвестна, веду в «Тарифы»");
                Accepted = true;
                PlansRequested = true;
                PlansCode = code;
                Close();
                return;
            }
            // The card digits are taken from what is visible now and travel to the worker, which
            // decides about the saved card against them.
            var shownCard = CardNoteShown() ? _shownCardLast4 : null;
            var step = PlanStepAtPay(period, code, lineBefore, chargesSavedCard: shownCard != null);
            // Null means the payment is parked until the plan-change answer; ShowLine means the
            // line has just appeared and the user must click again after reading it.
            if (step == null || step.Value == PlanChangeStep.ShowLine) return;
            // Each dialog here goes through OverChild, and declining any of them stops before the
            // form becomes busy.
            if (!OverChild(() => PaymentForm.ConfirmRepeatPay(this, false, Account))) return;
            var downgrade = step.Value == PlanChangeStep.Confirm;
            var family = PaymentForm.FamilyOf(code);
            if (downgrade && !OverChild(() => _planDoor.ConfirmDowngrade(this, family))) return;
            // Records whether a downgrade was actually confirmed, so OpenPaymentPage does not ask
            // again after the payment exists.
            var downgradeConfirmed = downgrade && _planDoor.Kind(family) == PlanChangeKind.Downgrade;
            // Busy is set on the UI thread before the worker is queued, so a second click or
            // closing is already blocked.
            _payBusy = true;
            Accepted = true;
            _track("offer_accepted", _offer.CampaignId);
            if (EmailDeferred)
            {
                AppLog.Write(EmailAfterPay.DeferredLine("offer"));
            }
            AppLog.Write("funnel step=checkout_started source=offer");
            SetBusyUi("Создаём платёж…");
            System.Threading.ThreadPool.QueueUserWorkItem(_ => PayWorker(code, period, shownCard, downgradeConfirmed));
        }

        /// <summary>
        /// Needs billing, a session and pay mode. The door is made on first use, and Learn returns
        /// the families worth asking about. With one family the line follows it; with several the
        /// current family is kept only if it is among them. Answers return through OnUi to
        /// ApplyPlanChangeAnswer.
        /// </summary>
        private void LookUpPlanChange()
        {
            if (_billing == null || _claimMode || !HasSession())
            {
                return;
            }
            if (_planDoor == null) _planDoor = new PlanChangeDoor(Account, Showcase);
            var asked = _planDoor.Learn(_offer);
            if (!_planDoor.Worth || asked.Count == 0)
            {
                return;
            }
            _planLineFamily = asked.Count == 1 ? asked[0] : asked.Contains(_planLineFamily ?? string.Empty) ? _planLineFamily : null;
            _planDoor.Ask(_billing, _clientToken, asked, OnUi, ApplyPlanChangeAnswer);
        }

        private string PlanLineText()
        {
            if (_planDoor == null || _claimMode || string.IsNullOrEmpty(_planLineFamily))
            {
                return null;
            }
            return _planDoor.LineFor(_planLineFamily);
        }

        /// <summary>
        /// When the answer is for the parked payment's family, the cards and buttons are unlocked,
        /// the replay state is set with the line seen at the click, and StartPay runs again. Any
        /// other answer only refreshes the layout so the line can show.
        /// </summary>
        private void ApplyPlanChangeAnswer(string family)
        {
            if (IsDisposed)
            {
                return;
            }
            var waiting = _payAfterPlanAnswer;
            if (waiting != null && string.Equals(_payAfterPlanFamily, family, StringComparison.Ordinal))
            {
                _payAfterPlanAnswer = null;
                _payAfterPlanFamily = null;
                ApplyTermCards();
                for (var i = 0; i < _payButtons.Length; i++)
                {
                    _payButtons[i].Enabled = true;
                }
                _laterButton.Enabled = true;
                _statusLabel.Text = string.Empty;
                // Ответ пришёл — отложенный платёж запускается заново с той строкой, что была видна при нажатии.
                _replayFromWait = true;
                _replayLineBefore = _payAfterPlanLineBefore;
                _payAfterPlanLineBefore = null;
                LayoutContent();
                StartPay(waiting);
                return;
            }
            LayoutContent();
        }

        /// <summary>
        /// Шаг смены тарифа перед оплатой. null — ответ сервера ещё не пришёл, платёж ждёт его.
        /// </summary>
        private PlanChangeStep? PlanStepAtPay(OfferPeriod period, string code, string lineBefore, bool chargesSavedCard)
        {
            if (_planDoor == null || !_planDoor.Worth || !HasSession())
            {
                return PlanChangeStep.Pay;
            }
            var family = PaymentForm.FamilyOf(code);
            if (!_planDoor.Asked(family))
            {
                _planDoor.Ask(_billing, _clientToken, new[] { family }, OnUi, ApplyPlanChangeAnswer);
            }
            if (_planDoor.Waiting(family))
            {
                _payAfterPlanAnswer = period;
                _payAfterPlanFamily = family;
                _payAfterPlanLineBefore = lineBefore;
                SetBusyUi("Создаём платёж…");
                // Пока ждём ответа, выбор срока заблокирован.
                ApplyTermCards();
                return null;
            }
            _planLineFamily = family;
            LayoutContent();
            var step = _planDoor.Step(family, lineBefore, chargesSavedCard);
            if (step == PlanChangeStep.ShowLine)
            {
                AppLog.Write(PlanChangePolicy.LineFirstLogLine(_planDoor.Kind(family)));
            }
            return step;
        }

        private void StartClaim()
        {
            // Only _payBusy and a missing billing object block the claim; claim mode itself is not
            // rechecked, because only the claim button calls this.
            if (_payBusy || _billing == null)
            {
                return;
            }
            _payBusy = true;
            Accepted = true;
            SetBusyUi(HasSession() ? "Сохраняем скидку…" : "Создаём аккаунт…");
            System.Threading.ThreadPool.QueueUserWorkItem(_ => ClaimWorker());
        }

        /// <summary>
        /// Runs on the thread pool. The claim token and campaign are copied before any network
        /// call. EnsureToken may first create an account, which is the sign-up path. A claim that
        /// is refused goes to ClaimFailedOnUi. Success is followed by a fresh offer, which must be
        /// payable, have periods and keep the same campaign; otherwise the claim still counts but
        /// only a note is shown.
        /// </summary>
        private void ClaimWorker()
        {
            OfferInfo fresh;
            var claimToken = _offer.ClaimToken;
            var campaignId = _offer.CampaignId;
            try
            {
                var token = EnsureToken();
                _billing.WarmUp();
                var result = _billing.ClaimOffer(token, claimToken);
                if (result != OfferClaimResult.Ok)
                {
                    AppLog.Write("offer_claim_failed " + result);
                    ClaimFailedOnUi(result);
                    return;
                }
                fresh = _billing.GetOfferResponse(token).Offer;
                if (fresh == null || !fresh.CanPay || fresh.Periods.Count == 0
                    || !string.Equals(fresh.CampaignId, campaignId, StringComparison.Ordinal))
                {
                    AppLog.Write("offer_claim_no_personal_offer");
                    Claimed = true;
                    NoteOnUi(ClaimSavedNoPriceText);
                    return;
                }
                Claimed = true;
                ClaimedOffer = fresh;
                OnUi(new MethodInvoker(() => ApplyClaimedOffer(fresh)));
            }
            catch (Exception ex)
            {
                AppLog.Write("offer_claim_fail " + ex.GetType().Name + ": " + ex.Message);
                // Any exception is mapped to NetworkError. That result is not final, so the user
                // gets a retry.
                ClaimFailedOnUi(OfferClaimResult.NetworkError);
            }
        }

        internal static bool ClaimOutcomeIsFinal(OfferClaimResult result)
        {
            // Only these results are final. Every other result, including NetworkError, lets the
            // user try again.
            return result == OfferClaimResult.Invalid
                   || result == OfferClaimResult.NotEligible
                   || result == OfferClaimResult.Expired;
        }

        /// <summary>
        /// Повтор предлагается только при временных сбоях; окончательный отказ гасит кнопку и снимает цены.
        /// </summary>
        private void ClaimFailedOnUi(OfferClaimResult result)
        {
            // Temporary failures re-enable the button for a retry. Final ones leave it disabled
            // and clear the prices label, which also hides the term cards in claim mode.
            var message = PaymentForm.ClaimFailureText(result);
            if (!ClaimOutcomeIsFinal(result))
            {
                FailOnUi(message);
                return;
            }
            StatusOnUi(message, Brand.Danger, false, true);
        }

        private void ApplyClaimedOffer(OfferInfo offer)
        {
            ShowOffer(offer, ClaimSavedText);
        }

        /// <summary>
        /// Replaces the offer, keeping the chosen term by its period code when the new offer still
        /// has it, otherwise the default term. The status is shown in muted colour. The lookups run
        /// again, and the saved-card one is skipped once it has already run.
        /// </summary>
        private void ShowOffer(OfferInfo offer, string status)
        {
            _payBusy = false;
            var selectedPayCode = SelectedPeriod() == null ? null : SelectedPeriod().PeriodCode;
            _offer = offer;
            _titleLabel.Text = _offer.Title ?? string.Empty;
            _textLabel.Text = _offer.Text ?? string.Empty;
            _planLabel.Text = PlanLine();
            BuildPayButtons();
            var keep = selectedPayCode == null ? -1 : PeriodIndexOf(selectedPayCode);
            if (keep >= 0)
            {
                _selected = keep;
                ApplyTermCards();
                RefreshPayLabel();
            }
            _laterButton.Enabled = true;
            _statusLabel.ForeColor = Brand.TextMuted;
            _statusLabel.Text = status;
            _statusLabel.Visible = true;
            LayoutContent();
            LookUpSavedCard();
            LookUpPlanChange();
        }

        /// <summary>
        /// Runs on the thread pool. It gets a token, refreshes the offer, reads the billing
        /// profile, creates the payment with or without the saved card, and then opens the page or
        /// polls the charge. Every exit ends in a UI call that clears _payBusy or closes the form.
        /// </summary>
        private void PayWorker(string code, OfferPeriod period, string shownCard, bool downgradeConfirmed)
        {
            try
            {
                var token = EnsureToken();
                _billing.WarmUp();
                // Used as is once the offer is gone, since the refresh is skipped then.
                var payOffer = _offer;

                // Перед оплатой действующий оффер перечитывается: акция могла закончиться или цена измениться.
                if (!_offerGone)
                {
                    OfferInfo fresh;
                    try
                    {
                        fresh = _billing.GetOfferResponse(token).Offer;
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("offer_pay_refresh_fail " + ex.GetType().Name);
                        FailOnUi(OfferCheckFailedText);
                        return;
                    }
                    // Only Pay continues. Any other verdict goes to OfferMovedOnUi, which shows
                    // the new price or the full prices.
                    var verdict = CheckFreshOffer(_offer, period, fresh, DateTime.UtcNow);
                    if (verdict != FreshOfferVerdict.Pay)
                    {
                        AppLog.Write("offer_pay_stale " + verdict + " (кампания " + (string.IsNullOrEmpty(_offer.CampaignId) ? "—" : _offer.CampaignId) + ")");
                        OfferMovedOnUi(verdict, fresh);
                        return;
                    }
                    payOffer = fresh;
                }

                BillingInfo billing = null;
                try
                {
                    billing = _billing.GetBilling(token);
                }
                catch (Exception)
                {
                    // Профиль не прочитан — решение о карте принимается без него.
                }
                // OfferPayPolicy.UseSavedCard weighs the offer state, the profile and the digits
                // the user saw; a visible card that is not used is logged with the reason.
                var useSaved = OfferPayPolicy.UseSavedCard(_offerGone, billing, shownCard);
                if (!useSaved && !string.IsNullOrEmpty(shownCard))
                {
                    AppLog.Write("offer_pay_saved_skip billing=" + (billing == null ? "none" : "ok") + " gone=" + (_offerGone ? "1" : "0"));
                }

                // Auto-renewal stays on when the profile could not be read, and otherwise follows
                // RecurrentsAvailable.
                var autoRenew = billing == null || billing.RecurrentsAvailable;
                PayResponse response;
                try
                {
                    response = CreatePayment(token, code, payOffer, useSaved, autoRenew);
                }
                catch (ApiException ex)
                {
                    // Only a saved-card attempt with an error code that the policy marks for
                    // redirect falls back; every other API error goes to the outer catch.
                    if (!useSaved || !OfferPayPolicy.ShouldFallBackToRedirect(ex.Code))
                    {
                        throw;
                    }
                    // Списание с сохранённой карты не принято — создаём обычный платёж через страницу оплаты.
                    useSaved = false;
                    response = CreatePayment(token, code, payOffer, false, autoRenew);
                }
                if (response == null || string.IsNullOrEmpty(response.PaymentId))
                {
                    FailOnUi("Платёж не создался. Попробуйте ещё раз.");
                    return;
                }
                LogPaymentCreated(response, period, code);

                // A page link from the server means redirect; without one only a saved-card charge
                // can go on, by polling its status.
                if (IsSafeUrl(response.ConfirmationUrl))
                {
                    OpenPaymentPage(response, code, downgradeConfirmed);
                    return;
                }
                if (!useSaved)
                {
                    FailOnUi("Платёжная страница недоступна. Попробуйте ещё раз.");
                    return;
                }
                PollSavedCharge(token, code, payOffer, response.PaymentId, period, autoRenew, downgradeConfirmed);
            }
            catch (Exception ex)
            {
                // The checks run in order: offer problems show full prices, need_email goes to the
                // plans screen, refusals hold the buttons, and anything else gives a retryable
                // failure.
                var rejection = BillingApi.ClassifyPayFailure(ex as ApiException);
                if (rejection.IsOfferProblem)
                {
                    AppLog.Write("offer_pay_rejected " + rejection.Code);
                    OfferGoneOnUi(rejection, period);
                    return;
                }
                if (ex is ApiException need && string.Equals(need.Code, "need_email", StringComparison.Ordinal))
                {
                    // Сервер требует почту — продолжаем в «Тарифах», на шаге почты.
                    AppLog.Write("offer_pay_fail need_email — веду в «Тарифы», к шагу почты");
                    // _payBusy is cleared on the UI thread before Close, since OnFormClosing would
                    // cancel the close otherwise.
                    PlansRequested = true;
                    PlansCode = code;
                    OnUi(new MethodInvoker(() =>
                    {
                        _payBusy = false;
                        Close();
                    }));
                    return;
                }
                var refusal = PayRefusalPolicy.Classify(ex);
                if (refusal != PayRefusalKind.None)
                {
                    var hold = PayRefusalPolicy.HoldSeconds(ex);
                    AppLog.Write("offer_pay_refused " + (refusal == PayRefusalKind.InProgress ? "in_progress" : "rate_limited") + " hold_s=" + hold.ToString(CultureInfo.InvariantCulture));
                    var message = refusal == PayRefusalKind.InProgress
                        ? PayRefusalPolicy.InProgressText(ex) : PaymentForm.PayErrorText(ex);
                    StatusOnUi(message, Brand.Danger, payEnabled: false);
                    // The refusal message leaves the buttons disabled, and HoldPayButtons turns
                    // them on again after the wait the server asked for.
                    HoldPayButtons(hold);
                    return;
                }
                AppLog.Write("offer_pay_fail " + ex.GetType().Name + ": " + ex.Message);
                FailOnUi("Оплата не прошла. Попробуйте ещё раз или откройте «Тарифы».");
            }
        }

        /// <summary>
        /// После отказа «платёж уже идёт» или «слишком часто» кнопки оплаты включаются только по истечении паузы.
        /// </summary>
        private void HoldPayButtons(int seconds)
        {
            // A zero or negative wait leaves the buttons disabled. Otherwise a one-shot timer
            // fires one second after the wait, 6000 ms for a 5-second hold, and skips the
            // re-enable when the form is disposed or a new payment has started.
            if (seconds <= 0)
            {
                return;
            }
            OnUi(new MethodInvoker(() =>
            {
                var timer = new Timer { Interval = (seconds + 1) * 1000 };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    timer.Dispose();
                    if (IsDisposed || _payBusy)
                    {
                        return;
                    }
                    for (var i = 0; i < _payButtons.Length; i++)
                    {
                        _payButtons[i].Enabled = true;
                    }
                };
                timer.Start();
            }));
        }

        private void OfferGoneOnUi(OfferPayRejection rejection, OfferPeriod paidPeriod)
        {
            var message = PaymentForm.OfferRejectionText(rejection);
            OnUi(new MethodInvoker(() => ShowFullPrices(message, rejection, paidPeriod)));
        }

        /// <summary>
        /// Marks the offer gone and fills a full price for each period. The rejected period gets
        /// the policy's price after the rejection, and the rest their FullRub. With a null period,
        /// as OfferMovedOnUi passes, ReferenceEquals never matches and every period shows FullRub.
        /// The buttons are enabled again so the user can pay the full price.
        /// </summary>
        private void ShowFullPrices(string message, OfferPayRejection rejection, OfferPeriod paidPeriod)
        {
            _payBusy = false;
            _offerGone = true;
            _goneFullRub = paidPeriod != null && _offer.Periods.Count == 1 && ReferenceEquals(_offer.Periods[0], paidPeriod)
                ? OfferPricePolicy.FullPriceAfterRejection(rejection, paidPeriod.FullRub)
                : 0;
            UpdateAutoRenewNote();
            _fullPrices = new int[_offer.Periods.Count];
            for (var i = 0; i < _offer.Periods.Count; i++)
            {
                var period = _offer.Periods[i];
                _fullPrices[i] = ReferenceEquals(period, paidPeriod)
                    ? OfferPricePolicy.FullPriceAfterRejection(rejection, period.FullRub)
                    : period.FullRub;
            }
            ApplyTermCards();
            RefreshPayLabel();
            for (var i = 0; i < _payButtons.Length; i++)
            {
                _payButtons[i].Enabled = true;
            }
            _laterButton.Enabled = true;
            _statusLabel.ForeColor = Brand.TextMuted;
            _statusLabel.Text = message;
            _statusLabel.Visible = true;
            LayoutContent();
        }

        private void OfferMovedOnUi(FreshOfferVerdict verdict, OfferInfo fresh)
        {
            // A changed price with a fresh offer shows that offer for a new click. NotPayable and
            // Gone both switch to full prices, each with its own message.
            if (verdict == FreshOfferVerdict.PriceMoved && fresh != null)
            {
                OnUi(new MethodInvoker(() => ShowOffer(fresh, OfferMovedText)));
                return;
            }
            var message = verdict == FreshOfferVerdict.NotPayable
                ? "Скидка пока не применилась — проверьте цену и нажмите ещё раз."
                : OfferMovedText;
            OnUi(new MethodInvoker(() => ShowFullPrices(message, null, null)));
        }

        /// <summary>
        /// Что делать с уже показанным оффером по свежему ответу сервера: платить, показать новую цену
        /// или считать скидку ушедшей.
        /// </summary>
        internal static FreshOfferVerdict CheckFreshOffer(OfferInfo shown, OfferPeriod shownPeriod, OfferInfo fresh, DateTime nowUtc)
        {
            if (shown == null || shownPeriod == null)
            {
                return FreshOfferVerdict.Gone;
            }
            if (!OfferPricePolicy.IsLive(fresh, nowUtc))
            {
                return FreshOfferVerdict.Gone;
            }
            if (!string.Equals(fresh.CampaignId, shown.CampaignId, StringComparison.Ordinal))
            {
                return FreshOfferVerdict.Gone;
            }
            var shownCode = string.IsNullOrEmpty(shownPeriod.PayCode) ? OfferPayPolicy.PayCode(shown.PlanCode, shownPeriod.PeriodCode) : shownPeriod.PayCode;
            var freshPeriod = OfferPricePolicy.FindPeriod(fresh, shownPeriod.PeriodCode);
            if (freshPeriod == null)
            {
                return FreshOfferVerdict.Gone;
            }
            var freshCode = string.IsNullOrEmpty(freshPeriod.PayCode) ? OfferPayPolicy.PayCode(fresh.PlanCode, freshPeriod.PeriodCode) : freshPeriod.PayCode;
            if (string.IsNullOrEmpty(shownCode) || !string.Equals(shownCode, freshCode, StringComparison.Ordinal))
            {
                return FreshOfferVerdict.Gone;
            }
            if (!fresh.CanPay)
            {
                return FreshOfferVerdict.NotPayable;
            }
            if (freshPeriod.OfferRub != shownPeriod.OfferRub || freshPeriod.FullRub != shownPeriod.FullRub)
            {
                return FreshOfferVerdict.PriceMoved;
            }
            return FreshOfferVerdict.Pay;
        }

        internal static string AmountMismatchText(int shownRub, int serverRub)
        {
            return "Сумма платежа изменилась. " + PaymentForm.PriceChangedText(shownRub, serverRub);
        }

        internal static string AmountMismatchPaidText(int shownRub, int serverRub)
        {
            return "Списали " + PaymentForm.FormatRub(serverRub) + " вместо " + PaymentForm.FormatRub(shownRub) + ". Напишите в «Поддержку», если это ошибка.";
        }

        private void NoteOnUi(string message)
        {
            StatusOnUi(message, Brand.TextMuted, false);
        }

        private void StatusOnUi(string message, Color color, bool payEnabled)
        {
            StatusOnUi(message, color, payEnabled, false);
        }

        /// <summary>
        /// Marshals to the UI thread, clears _payBusy, sets the pay buttons to payEnabled and
        /// always enables the later button so the user can leave. dropPrices also empties the
        /// prices label.
        /// </summary>
        private void StatusOnUi(string message, Color color, bool payEnabled, bool dropPrices)
        {
            OnUi(new MethodInvoker(() =>
            {
                _payBusy = false;
                if (dropPrices)
                {
                    _pricesLabel.Text = string.Empty;
                    _pricesLabel.Visible = false;
                }
                for (var i = 0; i < _payButtons.Length; i++)
                {
                    _payButtons[i].Enabled = payEnabled;
                }
                _laterButton.Enabled = true;
                _statusLabel.ForeColor = color;
                _statusLabel.Text = message;
                _statusLabel.Visible = true;
                LayoutContent();
            }));
        }

        /// <summary>
        /// The offer object and the saved-card choice are passed only while the discount stands.
        /// </summary>
        private PayResponse CreatePayment(string token, string code, OfferInfo offer, bool useSaved, bool autoRenew)
        {
            if (_offerGone)
            {
                // Оффер ушёл, платёж обычный — без кода оффера.
                return _billing.Pay(token, code, autoRenew);
            }
            return _billing.PayWithOffer(token, code, autoRenew, offer, useSaved);
        }

        /// <summary>
        /// Запоминает созданный платёж и пишет в журнал сумму продления, которую назвал сервер.
        /// </summary>
        private void LogPaymentCreated(PayResponse response, OfferPeriod period, string code)
        {
            if (response != null && !string.IsNullOrEmpty(response.PaymentId))
            {
                CreatedPayment = new PendingPayment
                {
                    PaymentId = response.PaymentId,
                    PlanCode = code,
                    ConfirmationUrl = response.ConfirmationUrl,
                    ConfirmationOpenUrl = response.ConfirmationOpenUrl,
                    CreatedUtc = DateTime.UtcNow,
                };
                if (EmailDeferred)
                {
                    EmailDeferredPaymentCreated = true;
                    var created = EmailDeferredCreated;
                    if (created != null)
                    {
                        try { created(); }
                        catch (Exception ex) { AppLog.Write("offer_email_deferred_fail " + ex.GetType().Name); }
                    }
                }
            }
            var renewal = response.RenewalAmountRub;
            AppLog.Write("offer_pay_created renewal_rub=" + PaymentForm.RenewalRubText(renewal));
            var lineLog = PlanChangePolicy.PayLogLine(response.PlanChange);
            if (lineLog != null)
            {
                AppLog.Write(lineLog);
            }
            if (period != null && period.FullRub > 0 && renewal.HasValue && renewal.Value != period.FullRub)
            {
                AppLog.Write("pay_renewal_mismatch shown=" + period.FullRub.ToString(CultureInfo.InvariantCulture) + " server=" + renewal.Value.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Сумма созданного платежа по данным сервера; null, если её не удалось прочитать.</summary>
        private int? ServerAmountRub(string token, string paymentId)
        {
            // Null on an empty id, a missing status or any read error, so callers treat the amount
            // as unknown.
            if (string.IsNullOrEmpty(paymentId))
            {
                return null;
            }
            try
            {
                var status = _billing.GetPaymentStatus(token, paymentId);
                return status == null ? (int?)null : status.AmountRub;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Runs on the worker thread. A lower server amount is shown as an extra discount and not
        /// treated as a mismatch. Then the status is polled until success, cancellation or the
        /// deadline. Success keeps the form open only to show a mismatch. Cancellation creates an
        /// ordinary payment for the payment page. Running out of time counts as a payment in
        /// progress.
        /// </summary>
        private void PollSavedCharge(string token, string code, OfferInfo payOffer, string paymentId, OfferPeriod period, bool autoRenew, bool downgradeConfirmed)
        {
            var claimed = period.OfferRub;
            var serverRub = ServerAmountRub(token, paymentId);
            var mismatch = PaymentForm.PriceChanged(claimed, serverRub);
            if (PayAmountPolicy.Compare(claimed, serverRub) == PayAmountVerdict.Lower)
            {
                // Сервер посчитал сумму ниже показанной — это не ошибка, а дополнительная скидка.
                AppLog.Write(PayAmountPolicy.LowerLogLine(claimed, serverRub.Value));
                SetStatusOnUi(PayAmountPolicy.DiscountText(serverRub.Value, claimed));
                mismatch = false;
            }
            else if (mismatch)
            {
                AppLog.Write("offer_pay_amount_mismatch");
                SetStatusOnUi(AmountMismatchText(claimed, serverRub.Value), Brand.Danger);
            }
            else
            {
                SetStatusOnUi("Оплачиваем сохранённой картой…");
            }
            var deadline = DateTime.UtcNow.AddMilliseconds(PollDeadlineMs);
            while (DateTime.UtcNow < deadline)
            {
                // The sleep comes before each read, so the first status check happens a full
                // interval after the charge is created.
                System.Threading.Thread.Sleep(PollIntervalMs);
                PaymentStatus status;
                try
                {
                    status = _billing.GetPaymentStatus(token, paymentId);
                }
                catch (Exception)
                {
                    // Read errors and null statuses are skipped until the deadline, not reported.
                    continue;
                }
                if (status == null) continue;
                if (status.IsSucceeded)
                {
                    Paid = true;
                    PaymentForm.NotePaidSubscription(!string.IsNullOrEmpty(period.PlanTitle) ? period.PlanTitle : payOffer == null ? null : payOffer.PlanTitle, status.ExpireAtUtc, null);
                    if (mismatch)
                    {
                        StatusOnUi(AmountMismatchPaidText(claimed, serverRub.Value), Brand.Danger, payEnabled: false);
                        return;
                    }
                    OnUi(new MethodInvoker(() =>
                    {
                        _payBusy = false;
                        Close();
                    }));
                    return;
                }
                if (status.IsCanceled)
                {
                    // Карта отказала — тот же заказ уходит обычным платежом на страницу оплаты.
                    AppLog.Write("offer_pay_saved_canceled -> платёжная страница");
                    var payment = CreatePayment(token, code, payOffer, false, autoRenew);
                    if (payment != null && IsSafeUrl(payment.ConfirmationUrl))
                    {
                        LogPaymentCreated(payment, period, code);
                        OpenPaymentPage(payment, code, downgradeConfirmed);
                        return;
                    }
                    FailOnUi("Оплата не прошла. Попробуйте ещё раз или откройте «Тарифы».");
                    return;
                }
            }
            // Явного исхода нет. Тогда платёж идёт.
            PaymentStartedUtc = DateTime.UtcNow;
            if (mismatch)
            {
                StatusOnUi(AmountMismatchText(claimed, serverRub.Value), Brand.Danger, payEnabled: false);
                return;
            }
            OnUi(new MethodInvoker(() =>
            {
                _payBusy = false;
                Close();
            }));
        }

        /// <summary>
        /// Runs on the calling worker thread. The policy decides whether the server's plan change
        /// needs a confirmation after the payment was created. If not, the browser opens on this
        /// thread; otherwise the question moves to the UI thread.
        /// </summary>
        private void OpenPaymentPage(PayResponse response, string code, bool downgradeConfirmed)
        {
            var fromPay = response.PlanChange;
            if (!PlanChangePolicy.ConfirmAfterPay(fromPay, downgradeConfirmed, true))
            {
                OpenBrowser(response.ConfirmationUrl);
                return;
            }
            // Сервер сообщил о переходе на более дешёвый тариф — сначала спрашиваем, потом открываем страницу.
            var url = response.ConfirmationUrl;
            var family = PaymentForm.FamilyOf(code);
            OnUi(new MethodInvoker(() => ConfirmDowngradeThenOpen(url, family, fromPay)));
        }

        /// <summary>
        /// Runs on the UI thread. On confirmation the page opens on the thread pool with _payBusy
        /// still set, and OpenBrowser's outcome handlers clear it. On refusal the answer is stored
        /// in the door, its line is shown, and the form unlocks without opening the page.
        /// </summary>
        private void ConfirmDowngradeThenOpen(string url, string family, PlanChangePreview fromPay)
        {
            if (IsDisposed) return;
            if (_planDoor == null) { _planDoor = new PlanChangeDoor(Account, Showcase); _planDoor.Learn(_offer); }
            if (OverChild(() => _planDoor.ConfirmDowngradeAfterPay(this, family, fromPay)))
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_ => OpenBrowser(url));
                return;
            }
            _planDoor.Remember(family, fromPay);
            _planLineFamily = family;
            _payBusy = false;
            for (var i = 0; i < _payButtons.Length; i++)
            {
                _payButtons[i].Enabled = true;
            }
            _laterButton.Enabled = true;
            _statusLabel.Text = string.Empty;
            LayoutContent();
        }

        /// <summary>
        /// Runs off the UI thread. The plan holds launch attempts in order. No usable browser
        /// copies the link at once, and an empty plan is a retryable failure. The first attempt
        /// that starts ends the loop: attempt 1 closes the form, while a later one keeps it open
        /// with the link copied. If none starts, the link is copied.
        /// </summary>
        private void OpenBrowser(string url)
        {
            var plan = PaymentPageOpen.PlanFor(url, DefaultBrowser.Kind(), BrowserExtensionsPage.ExecutablePath);
            var attempts = plan.Attempts;
            if (plan.Kind == PaymentOpenPlanKind.NoUsableBrowser)
            {
                AppLog.Write("offer_pay_open_skip browser=" + plan.DefaultBrowser + " alt=none");
                PaymentStartedUtc = DateTime.UtcNow;
                CopyPayLinkOnUi(url, launched: false, noBrowser: true);
                return;
            }
            if (attempts.Count == 0)
            {
                AppLog.Write("offer_pay_open_fail no_url");
                FailOnUi("Не удалось открыть платёжную страницу.");
                return;
            }
            for (var i = 0; i < attempts.Count; i++)
            {
                var attempt = attempts[i];
                try
                {
                    if (attempt.RunAsUser)
                    {
                        string spawnError;
                        // A failed launch as the desktop user is logged and the next attempt is
                        // tried, the same as an exception.
                        if (!UserProcessLaunch.StartAsDesktopUser(attempt.FileName, attempt.Arguments, out spawnError))
                        {
                            AppLog.Write("offer_pay_open_fail attempt=" + (i + 1) + " as_user " + spawnError);
                            continue;
                        }
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = attempt.FileName,
                            // Строка без аргументов: Process не ставит пустые кавычки сам.
                            Arguments = attempt.Arguments ?? string.Empty,
                            UseShellExecute = attempt.UseShellExecute,
                        });
                    }
                    AppLog.Write((i == 0 ? "offer_pay_open_ok attempt=1" : "offer_pay_open_shell attempt=" + (i + 1)) + " browser=" + plan.DefaultBrowser + (plan.ChosenBrowser == null ? string.Empty : " use=" + plan.ChosenBrowser));
                    PaymentStartedUtc = DateTime.UtcNow;
                    if (i == 0)
                    {
                        OnUi(new MethodInvoker(() =>
                        {
                            _payBusy = false;
                            Close();
                        }));
                    }
                    else
                    {
                        // Страницу открыл запасной способ — ссылка на всякий случай копируется.
                        CopyPayLinkOnUi(url, launched: true, noBrowser: false);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Write("offer_pay_open_fail attempt=" + (i + 1) + " " + ex.GetType().Name);
                    continue;
                }
                // Reached only after a successful launch; failures continue the loop above it.
                return;
            }
            // Ни один способ не открыл браузер — ссылка уходит в буфер обмена.
            PaymentStartedUtc = DateTime.UtcNow;
            CopyPayLinkOnUi(url, launched: false, noBrowser: false);
        }

        /// <summary>
        /// Runs on the UI thread, where Clipboard is called. The message depends on whether a
        /// browser was launched or none is usable. A failed copy switches to support texts. The pay
        /// button stays disabled while PaymentStartedUtc is set, so the user does not create a
        /// second payment.
        /// </summary>
        private void CopyPayLinkOnUi(string url, bool launched, bool noBrowser = false)
        {
            OnUi(new MethodInvoker(() =>
            {
                string message;
                Color color;
                try
                {
                    Clipboard.SetText(url);
                    AppLog.Write("offer_pay_copy_ok");
                    message = noBrowser
                        ? "Ссылки на этом компьютере открывает Internet Explorer — платёжная страница в нём не работает. Ссылка скопирована: откройте её на телефоне."
                        : launched
                            ? "Если страница оплаты не открылась — ссылка уже скопирована, вставьте её в адресную строку браузера, можно на телефоне."
                            : "Браузер не открылся. Ссылка на оплату скопирована — вставьте её в адресную строку браузера, можно на телефоне.";
                    color = Brand.Warn;
                }
                catch (Exception ex)
                {
                    AppLog.Write("offer_pay_copy_fail " + ex.GetType().Name);
                    message = launched
                        ? "Если страница оплаты не открылась — напишите нам в поддержку, поможем оплатить."
                        : "Не удалось открыть платёжную страницу. Напишите нам в поддержку — поможем оплатить.";
                    color = Brand.Danger;
                }
                _payBusy = false;
                var armed = PaymentStartedUtc.HasValue;
                for (var i = 0; i < _payButtons.Length; i++)
                {
                    _payButtons[i].Enabled = !armed;
                }
                _laterButton.Enabled = true;
                _statusLabel.ForeColor = color;
                _statusLabel.Text = message;
                _statusLabel.Visible = true;
                LayoutContent();
            }));
        }

        /// <summary>
        /// Returns the cached token, or asks _acquireToken for one and caches it. Both failure
        /// cases throw InvalidOperationException, which the workers catch: ClaimWorker maps it to a
        /// network error, and PayWorker runs it through its failure classification.
        /// </summary>
        private string EnsureToken()
        {
            var token = _clientToken;
            if (!string.IsNullOrEmpty(token))
            {
                return token;
            }
            if (_acquireToken == null)
            {
                throw new InvalidOperationException("no session and no way to acquire one");
            }
            token = _acquireToken();
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("trial did not return a token");
            }
            _clientToken = token;
            return token;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs; an empty string, a relative path or another
        /// scheme gives false.
        /// </summary>
        private static bool IsSafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        /// <summary>
        /// Called on the UI thread at the start of a claim, a payment or a parked payment; it
        /// disables every button, including the later button.
        /// </summary>
        private void SetBusyUi(string status)
        {
            for (var i = 0; i < _payButtons.Length; i++)
            {
                _payButtons[i].Enabled = false;
            }
            _laterButton.Enabled = false;
            _statusLabel.ForeColor = Brand.TextMuted;
            _statusLabel.Text = status;
            _statusLabel.Visible = true;
            LayoutContent();
        }

        /// <summary>
        /// Changes only the status text, leaving the buttons and _payBusy alone, so the poll can
        /// report progress while still busy.
        /// </summary>
        private void SetStatusOnUi(string status)
        {
            OnUi(new MethodInvoker(() =>
            {
                _statusLabel.Text = status;
                LayoutContent();
            }));
        }

        private void SetStatusOnUi(string status, Color color)
        {
            OnUi(new MethodInvoker(() =>
            {
                _statusLabel.ForeColor = color;
                _statusLabel.Text = status;
                LayoutContent();
            }));
        }

        private void FailOnUi(string message)
        {
            StatusOnUi(message, Brand.Danger, payEnabled: true);
        }

        /// <summary>
        /// Drops the action when the form is disposed or has no handle, and ignores an exception
        /// from BeginInvoke during teardown, so workers can call it at any time.
        /// </summary>
        private void OnUi(MethodInvoker action)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(action);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // The width is fitted before the base load so the first layout already uses it.
            FitToOwner();
            base.OnLoad(e);
        }

        /// <summary>
        /// Ширина окна подстраивается под ширину владельца.
        /// </summary>
        private void FitToOwner()
        {
            // Skipped without a visible, non-minimised owner. The owner's client width is
            // converted to design units and mapped through ShellWidthFor, and layout reruns only
            // when the width changes.
            var owner = Owner;
            if (owner == null || !owner.Visible || owner.WindowState == FormWindowState.Minimized)
            {
                return;
            }
            var width = ShellWidthFor(Dpi.ToDesign(this, owner.ClientSize.Width));
            if (width == ShellWidth)
            {
                return;
            }
            ShellWidth = width;
            LayoutContent();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Layout runs again now that the handle exists and S scales, then the background
            // lookups start once the card is on screen.
            LayoutContent();
            LookUpSavedCard();
            LookUpPlanChange();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Пока платёжная страница открывается/копируется, закрытие окна оставило бы её без хозяина —
            // экран обязан дожить до самого исхода.
            if (_payBusy)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
