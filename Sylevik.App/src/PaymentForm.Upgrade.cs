/*
 * Builds the traffic top-up page, loads its packages from billing on a thread-pool thread and
 * starts a top-up payment; it also lays out the "Мой тариф" card, seeds demo accounts and keeps
 * the plan-change line on the pick page. Every worker callback is handed back to the UI thread
 * through OnUi, and Apply* methods then change the shared fields (_topups, _selectedTopup,
 * _payInProgress, _topupInFlight, _planChanges). BuildUpgradePage must run before LayoutUpgrade,
 * which does nothing until the heading exists. LayoutUpgrade measures once and stores a placement
 * delegate that PlaceUpgrade reruns whenever the page height changes. Plan-change previews are
 * fetched once per family, and an epoch counter drops answers that arrive after a reset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Оплата пакета трафика, экран «Мой тариф» и строка смены тарифа.
    /// </summary>
    public sealed partial class PaymentForm
    {
        /// <summary>
        /// Controls are created at a placeholder top of 16; LayoutUpgrade sets their real bounds
        /// later. Three hidden cards are created up front and the pool grows later if more packages
        /// arrive.
        /// </summary>
        private void BuildUpgradePage()
        {
            int left = ColumnLeft;
            int width = ColumnW;
            _topupHeading = new KassaHeading { Bounds = new Rectangle(left, 16, width, TitleHeight) };
            _upgradePage.Controls.Add(_topupHeading);
            _topupMessage = Caption(string.Empty, new Rectangle(left, 16, width, 20), Brand.FontBody, Brand.TextMuted, Brand.Bg, ContentAlignment.TopCenter);
            _upgradePage.Controls.Add(_topupMessage);
            EnsureTopupCards(3);
            _topupBuyButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary,
                Font = Brand.FontButton,
                Text = "Оплатить",
                Enabled = false,
                Bounds = new Rectangle(left + (width - 312) / 2, 16, 312, 44),
                BackColor = Brand.Bg
            };
            // The click goes through StartTopupByHand so that only a real press writes the
            // pay-clicked funnel line.
            _topupBuyButton.Click += delegate { StartTopupByHand(); };
            _upgradePage.Controls.Add(_topupBuyButton);
            _upgradeFlash = Caption(string.Empty, new Rectangle(left, 16, width, 18), Brand.FontBody, Brand.Danger, Brand.Bg, ContentAlignment.TopCenter);
            _upgradePage.Controls.Add(_upgradeFlash);
            _topupNote = Caption(string.Empty, new Rectangle(left, 16, width, 16), Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.TopCenter);
            _upgradePage.Controls.Add(_topupNote);
            _topupFooter = AddPayFooter(_upgradePage, Brand.Bg);
            _topupReceipt = Caption(string.Empty, new Rectangle(left, 16, width, 16), Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.MiddleCenter);
            _upgradePage.Controls.Add(_topupReceipt);
            _topupTrust = new TrustLine(this) { Bounds = new Rectangle(left, 16, width, 16), Centered = true, TextFont = Brand.FontBodySmall };
            _upgradePage.Controls.Add(_topupTrust);
        }

        /// <summary>«0,9 ₽ за ГБ» — цена гигабайта с одним знаком после запятой.</summary>
        internal static string PerGbText(int priceRub, int gb)
        {
            // A zero or negative size would divide by zero, so no per-GB text is shown.
            if (gb <= 0)
            {
                return string.Empty;
            }
            // Rounds to one decimal: 90 ₽ / 100 GB = 0.9, 200 / 250 = 0.8 and 50 / 50 = 1.0.
            double raw = Math.Round(priceRub / (double)gb * 10.0) / 10.0;
            // The 0.001 tolerance absorbs floating error, so 1.0 counts as whole and is shown as
            // plain roubles.
            bool whole = Math.Abs(raw - Math.Round(raw)) < 0.001;
            // Whole values go through FormatRub. Fractional ones are formatted with the invariant
            // culture and the dot is swapped for a comma, giving "0,9 ₽".
            string core = whole
                ? FormatRub((int)Math.Round(raw))
                : raw.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " ₽";
            return core + " за ГБ";
        }

        /// <summary>«−N%»: скидка против самого дорогого пакета за ГБ.</summary>
        internal static int TopupSaving(IList<TopupPackage> packs, TopupPackage pack)
        {
            if (packs == null || pack == null || pack.Gb <= 0)
            {
                return 0;
            }
            // Finds the highest price per GB among packages with a positive size. Packages with
            // zero GB are skipped so they cannot divide by zero.
            double dearest = 0;
            foreach (TopupPackage p in packs)
            {
                if (p.Gb > 0)
                {
                    dearest = Math.Max(dearest, p.PriceRub / (double)p.Gb);
                }
            }
            if (dearest <= 0)
            {
                return 0;
            }
            // With packs 50/50, 90/100 and 200/250 the dearest rate is 1.0, so the 250 GB pack
            // gets (1.0 − 0.8) × 100 / 1.0 = 20 and the dearest pack itself gets 0. The rounded
            // percent is then passed through ShowcaseRowPolicy.TermSaving.
            return ShowcaseRowPolicy.TermSaving((int)Math.Round((dearest - (double)pack.PriceRub / pack.Gb) * 100.0 / dearest));
        }

        private void EnterUpgrade()
        {
            // Every entry to the page clears the in-flight mark and any old error, then reloads
            // the packages before laying out.
            _topupInFlight = false;
            SetUpgradeFlash(null);
            LoadTopups();
            LayoutUpgrade();
        }

        private void SetUpgradeFlash(string text)
        {
            if (_upgradeFlash != null)
            {
                _upgradeFlash.Text = text ?? string.Empty;
            }
        }

        private void LoadTopups()
        {
            // Demo packages are put in place by LoadDemoMyPlan. The loading flag stops a second
            // fetch while one is running.
            if (_demo || _topupsLoading)
            {
                return;
            }
            // The client is read into a local so the worker uses the same instance the checks saw.
            BillingApi billing = _billing;
            if (billing == null)
            {
                return;
            }
            _topupsLoading = true;
            _topupsError = null;
            // Lays out before the fetch so that, when the list is empty, the "Загружаем пакеты…"
            // message shows while waiting.
            LayoutUpgrade();
            // GetTopups runs on the thread pool. The result or the exception is handed to
            // ApplyTopups on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<TopupPackage> topups = null;
                Exception error = null;
                try
                {
                    topups = billing.GetTopups();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                OnUi(delegate { ApplyTopups(topups, error); });
            });
        }

        private void ApplyTopups(List<TopupPackage> topups, Exception error)
        {
            // The list is cleared in every branch, so a failed reload replaces packages shown
            // earlier with the error text.
            _topupsLoading = false;
            _topups.Clear();
            if (error != null)
            {
                // Текст хоста — не в лог: только код.
                AppLog.Write("topups_fetch_fail " + ErrorCode(error));
                _topupsError = ErrorText(error, "Не удалось получить пакеты.");
            }
            else if (topups == null || topups.Count == 0)
            {
                _topupsError = "Пакеты сейчас недоступны";
            }
            else
            {
                _topups.AddRange(topups);
                _topupsError = null;
                // A previous choice survives only if its code is still in the new list; otherwise
                // the first package becomes selected.
                if (SelectedTopup() == null)
                {
                    _selectedTopup = _topups[0].Code;
                }
            }
            LayoutUpgrade();
            // The my-plan card is refreshed as well when that stage is the one showing.
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
            }
        }

        private TopupPackage SelectedTopup()
        {
            // Linear ordinal match on the package code; null when nothing is selected or the code
            // is no longer listed.
            for (int i = 0; i < _topups.Count; i++)
            {
                if (string.Equals(_topups[i].Code, _selectedTopup, StringComparison.Ordinal))
                {
                    return _topups[i];
                }
            }
            return null;
        }

        /// <summary>Есть ли тариф, на который можно перейти с текущего.</summary>
        private bool ShowsFamilyUpgrade()
        {
            // The upgrade target is derived from the account's plan code. It counts only when
            // plans came from the server and a sample plan exists for that target.
            string family = PlanScreenPolicy.UpgradeFamily(_account == null ? null : _account.PlanCode, _plans);
            return _plansFromServer && PlanScreenPolicy.SampleOf(family, _plans) != null;
        }

        private int UpgradePageHeight()
        {
            // Uses the side-by-side card layout for the current package count.
            return UpgradePageHeight(_topups.Count, false);
        }

        /// <summary>
        /// Height of the top-up page in design units, before scaling. The cards part is 20 for the
        /// message when there are no packages, one 122-high row when the cards sit side by side, or
        /// stacked rows of TermCard.RowDesignHeight with 8 between them. Three side-by-side cards give 414; no
        /// packages give 312.
        /// </summary>
        internal static int UpgradePageHeight(int topupRows, bool rows)
        {
            int cards = topupRows <= 0 ? 20 : rows ? topupRows * TermCard.RowDesignHeight + (topupRows - 1) * 8 : TermCard.DesignHeight;
            // The terms other than the cards add up to 292, so the result is 292 plus the cards
            // part.
            return 112 + cards + 24 + 44 + 12 + 16 + 16 + 16 + 12 + 16 + 24;
        }

        private void LayoutUpgrade()
        {
            // Nothing to lay out until BuildUpgradePage has created the controls.
            if (_topupHeading == null)
            {
                return;
            }
            int left = S(ColumnLeft);
            int width = S(ColumnW);
            string leftLine = TopupLeftLine(_account);
            // The heading gets an extra line only when the remaining-traffic text is not empty.
            _topupHeading.Set(TopupTitle, null, false,
                leftLine.Length > 0 ? new string[] { leftLine } : new string[0], null);
            // Grows the card pool to the package count; cards beyond the count are hidden further
            // down.
            EnsureTopupCards(_topups.Count);
            for (int i = 0; i < _topups.Count; i++)
            {
                TopupPackage pack = _topups[i];
                // Each card is rebuilt from its package and is locked while a payment is being
                // created.
                _topupCards[i].Apply(new TermCardModel
                {
                    Code = pack.Code,
                    Title = "+" + FormatGb(pack.Gb),
                    SavingPercent = TopupSaving(_topups, pack),
                    Figure = FormatRub(pack.PriceRub),
                    Sub = PerGbText(pack.PriceRub, pack.Gb),
                    Selected = string.Equals(pack.Code, _selectedTopup, StringComparison.Ordinal),
                    Locked = _payInProgress
                });
            }
            UpdateTopupButton();
            string address = ReceiptEmail();
            _topupReceipt.Text = ReceiptText(address);
            _topupNote.Text = TopupNoteText(_account);
            // The flash text is read now so that its measured height decides whether the error row
            // takes up space.
            string flash = _upgradeFlash.Text;
            // Shows text only when there are no packages: the loading text during a fetch,
            // otherwise the stored error or nothing.
            _topupMessage.Text = _topups.Count == 0 ? (_topupsLoading ? "Загружаем пакеты…" : (_topupsError ?? string.Empty)) : string.Empty;

            // All heights are measured before placing, and the place delegate captures them, so
            // PlaceUpgrade can rerun it without measuring again.
            int headingH = _topupHeading.Measure(this, width);
            bool rows = ShowcaseLayout.UsesRows(width, S);
            int count = _topups.Count;
            int legalH = LegalHeightFor(_topupFooter.Legal, width);
            int receiptH = address == null ? 0 : Dpi.ToLayout(this, _topupReceipt.Font.Height);
            int trustH = _topupTrust.Arrange(width);
            int noteH = MeasureCentered(_topupNote.Text, _topupNote.Font, width);
            int flashH = MeasureCentered(flash, _upgradeFlash.Font, width);
            int messageH = MeasureCentered(_topupMessage.Text, _topupMessage.Font, width);

            // Places everything below the heading, starting from the given heading top, and
            // returns the bottom of the last row.
            Func<int, int> place = delegate(int top)
            {
                int y = top + headingH + S(32);
                if (count == 0)
                {
                    _topupMessage.SetBounds(left, y, width, messageH);
                    y += messageH;
                }
                else if (!rows)
                {
                    int gap = S(12);
                    // Splits the width evenly: at width 600 with three cards and a 12 gap, each =
                    // (600 − 24) / 3 = 192 and the cards start at left, left + 204 and left + 408.
                    int each = (width - gap * (count - 1)) / count;
                    for (int i = 0; i < count; i++)
                    {
                        int x = left + i * (each + gap);
                        _topupCards[i].RowMode = false;
                        // The last card takes whatever width remains, so integer division leaves
                        // no gap at the right: at width 601 it gets 193 while the others get 192.
                        _topupCards[i].SetBounds(x, y, i == count - 1 ? left + width - x : each, S(TermCard.DesignHeight));
                    }
                    y += S(TermCard.DesignHeight);
                }
                else
                {
                    // In row mode each card spans the full width, with 8 units between rows.
                    for (int i = 0; i < count; i++)
                    {
                        if (i > 0)
                        {
                            y += S(8);
                        }
                        _topupCards[i].RowMode = true;
                        _topupCards[i].SetBounds(left, y, width, S(TermCard.RowDesignHeight));
                        y += S(TermCard.RowDesignHeight);
                    }
                }
                y += S(24);
                _topupBuyButton.SetBounds(left + (width - S(312)) / 2, y, S(312), S(44));
                y += S(44);
                // The error line and its gap take space only when there is error text. The gap
                // above the note is kept in every case.
                if (flashH > 0)
                {
                    y += S(TopupFlashGap);
                    _upgradeFlash.SetBounds(left, y, width, flashH);
                    y += flashH;
                }
                y += S(TopupFlashGap);
                _topupNote.SetBounds(left, y, width, noteH);
                y += noteH + S(16);
                _topupFooter.Legal.SetBounds(left, y, width, legalH);
                y += legalH;
                // The receipt line and its 4-unit gap appear only when a receipt address is known.
                if (receiptH > 0)
                {
                    y += S(4);
                    _topupReceipt.SetBounds(left, y, width, receiptH);
                    y += receiptH;
                }
                y += S(12);
                _topupTrust.SetBounds(left, y, width, trustH);
                return y + trustH;
            };
            _topupHeading.SetBounds(left, 0, width, headingH);
            // A first pass from top 0 gives the block height that PlaceUpgrade uses for vertical
            // centring.
            int measured = place(0);
            _upgradeBlockHeight = measured;
            _placeUpgrade = place;
            // Hides pooled cards beyond the current package count.
            for (int i = 0; i < _topupCards.Count; i++)
            {
                _topupCards[i].Visible = i < count;
            }
            _topupMessage.Visible = count == 0 && messageH > 0;
            _upgradeFlash.Visible = flashH > 0;
            _topupReceipt.Visible = receiptH > 0;
            // The note about when the package expires is shown only when there is something to
            // buy.
            _topupNote.Visible = count > 0;
            // Re-centres the block on the current page height and places it for real.
            PlaceUpgrade(_upgradePage.Height);
            // The scroll height is updated only while the upgrade stage is the one on screen.
            if (_stage == Stage.Upgrade && _scroll != null)
            {
                ApplyPageHeight(PageHeightFor(Stage.Upgrade));
            }
        }

        /// <summary>Зазор над строкой ошибки и над примечанием.</summary>
        private const int TopupFlashGap = 12;

        private int UpgradeContentBottom()
        {
            // _upgradeBottom is written by PlaceUpgrade; 0 is returned before the page is built.
            if (_topupHeading != null)
            {
                return _upgradeBottom;
            }
            return 0;
        }

        /// <summary>«Сейчас осталось X из Y» — остаток трафика над пакетами.</summary>
        internal static string TopupLeftLine(AccountState account)
        {
            // Empty when the remaining traffic is unknown, there is no account, or used bytes are
            // missing; then the heading has no extra line.
            double? left = MyPlanTexts.TrafficLeftGb(account);
            if (left == null || account == null || account.TrafficUsedBytes == null)
            {
                return string.Empty;
            }
            // The left amount is formatted with MyPlanTexts.FormatGbNumber and the limit with
            // FormatGb.
            int limit = account.TrafficLimitGb.Value;
            return "Сейчас осталось " + MyPlanTexts.FormatGbNumber(left.Value) + " из " + FormatGb(limit);
        }

        /// <summary>До какой даты действуют гигабайты пакета — до обновления лимита.</summary>
        internal static string TopupNoteText(AccountState account)
        {
            // The reset time is parsed as ISO UTC. With no account or no parsable date, the
            // sentence names no date.
            DateTime? resetAt = account == null ? null : BillingApi.ParseIsoUtc(account.TrafficResetAt);
            return resetAt == null
                ? "Гигабайты из пакета действуют до обновления лимита"
                : "Гигабайты из пакета действуют до " + PlanStripTexts.DayMonth(resetAt.Value) + " — до обновления лимита";
        }

        private void StartTopupByHand()
        {
            // The click is logged only outside demo mode and only when a package is selected.
            // StartTopup still runs and makes its own checks.
            if (!_demo && SelectedTopup() != null)
            {
                AppLog.Write(PayFunnelLines.PayClicked("topup"));
            }
            StartTopup();
        }

        private void StartTopup()
        {
            TopupPackage pack = SelectedTopup();
            // Ignored without a selection, while a payment is in flight, or when the upgrade page
            // is not the current stage.
            if (pack == null || _payInProgress || _stage != Stage.Upgrade)
            {
                return;
            }
            SetUpgradeFlash(null);
            // Demo mode skips billing and goes straight to Waiting with no payment id or
            // confirmation URL. It remembers the amount and the GB size for the waiting screen.
            if (_demo)
            {
                _confirmationUrl = null;
                _paymentId = null;
                _payingAmount = FormatRub(pack.PriceRub);
                _openedInBrowser = true;
                _checking = false;
                _topupInFlight = true;
                _topupGbInFlight = pack.Gb;
                _waitNoteText = null;
                GoTo(Stage.Waiting);
                return;
            }
            BillingApi billing = _billing;
            // A real payment needs both a billing client and a client token; without them the user
            // is told to reconnect.
            if (billing == null || string.IsNullOrEmpty(_clientToken))
            {
                SetUpgradeFlash("Аккаунт ещё не создан. Закройте окно и нажмите «Подключить».");
                return;
            }
            // During a hold after a refused payment the request is dropped silently;
            // UpdateTopupButton also keeps the button disabled then.
            if (PayHeld())
            {
                return;
            }
            // Ask moves to the email step and marks it as a top-up step, so the upgrade page stays
            // visible there. Defer only logs and carries on with payment.
            EmailBeforePay gate = EmailBeforePayNow(false);
            if (gate == EmailBeforePay.Ask)
            {
                AppLog.Write("topup_email_step — почта аккаунта неизвестна");
                _emailForTopup = true;
                GoTo(Stage.Email);
                return;
            }
            if (gate == EmailBeforePay.Defer)
            {
                AppLog.Write(EmailAfterPay.DeferredLine("topup"));
            }
            // The flags are set before the worker starts, so the button shows the busy text and
            // SelectTopup refuses new picks.
            _payInProgress = true;
            _topupInFlight = true;
            _topupGbInFlight = pack.Gb;
            _payingAmount = FormatRub(pack.PriceRub);
            UpdateTopupButton();
            TrackFunnel("checkout_started", "topup");
            // Code, price and token are copied into locals so the worker does not read fields the
            // UI thread may change.
            string code = pack.Code;
            int shownRub = pack.PriceRub;
            string token = _clientToken;
            // WarmUp, Topup and ServerAmountRub run in order. The first exception stops the rest
            // and is passed on together with whatever was captured.
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                PayResponse response = null;
                Exception error = null;
                int? captured = null;
                try
                {
                    billing.WarmUp();
                    response = billing.Topup(token, code);
                    captured = ServerAmountRub(token, response);
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                int? capturedAmount = captured;
                OnUi(delegate { ApplyTopupResponse(response, error, shownRub, capturedAmount); });
            });
        }

        private void ApplyTopupResponse(PayResponse response, Exception error, int shownRub, int? serverRub)
        {
            if (error != null)
            {
                // Both flags are cleared first so the button can come back, unless the hold below
                // keeps it off.
                _payInProgress = false;
                _topupInFlight = false;
                UpdateTopupButton();
                AppLog.Write("topup_create_fail " + ErrorCode(error));
                ApiException api = error as ApiException;
                // A need_email refusal sends the user to the email step with an explanation
                // instead of an error and sets no hold.
                if (api != null && string.Equals(api.Code, "need_email", StringComparison.Ordinal))
                {
                    _emailForTopup = true;
                    GoTo(Stage.Email);
                    SetEmailMessage("Для чека нужна почта — укажите её, и продолжим оплату.", Brand.TextMuted);
                    return;
                }
                // Other errors show the in-progress text when the policy gives one, otherwise the
                // general payment error, and then start a hold of the policy's length.
                string inProgress = PayRefusalPolicy.InProgressText(error);
                SetUpgradeFlash(inProgress ?? PayErrorText(error));
                HoldPay(PayRefusalPolicy.HoldSeconds(error));
                return;
            }
            // Success goes through the shared ApplyPayResponse with the shown price and the server
            // amount. If that did not move to Waiting, the in-flight mark is dropped.
            ApplyPayResponse(response, null, shownRub, serverRub);
            if (_stage != Stage.Waiting)
            {
                _topupInFlight = false;
                UpdateTopupButton();
            }
        }

        private void ApplyMyPlanStage()
        {
            // Does nothing until the my-plan page has been built.
            if (_myPlanPage == null)
            {
                return;
            }
            _myPlanPage.Visible = _stage == Stage.MyPlan;
            // The upgrade page also stays visible during the email step when that step was opened
            // for a top-up.
            _upgradePage.Visible = _stage == Stage.Upgrade
                || (_stage == Stage.Email && _emailForTopup);
            if (_stage == Stage.MyPlan)
            {
                RefreshMyPlanCard();
                ApplyPageHeight(PageHeightFor(Stage.MyPlan));
                EnterMyPlan();
            }
            else if (_stage == Stage.Upgrade)
            {
                EnterUpgrade();
            }
            else if (_stage != Stage.Waiting && _stage != Stage.Success)
            {
                // When leaving for any stage other than Waiting or Success, the top-up mark is
                // kept only while a payment is still being created.
                _topupInFlight = _topupInFlight && _payInProgress;
            }
        }

        private void PlaceUpgrade(int pageHeight)
        {
            if (_placeUpgrade == null)
            {
                return;
            }
            // The heading is centred on the page height using the block height measured in
            // LayoutUpgrade; the stored delegate then places the rest and records the bottom.
            _topupHeading.Top = ShowcaseLayout.CenteredTop(pageHeight, _upgradeBlockHeight, S(24));
            _upgradeBottom = _placeUpgrade(_topupHeading.Top);
        }

        private void EnsureTopupCards(int count)
        {
            // The pool only grows. New cards start hidden and are added to the page controls once.
            while (_topupCards.Count < count)
            {
                TermCard card = new TermCard { BackColor = Brand.Bg, Visible = false };
                // The handler reads the card's model when clicked, so it follows whatever package
                // was applied to the card last.
                card.Picked += delegate { SelectTopup(card.Model.Code); };
                _topupCards.Add(card);
                _upgradePage.Controls.Add(card);
            }
        }

        /// <summary>
        /// Повторный клик по выбранному пакету или клик во время оплаты ничего не меняет.
        /// </summary>
        private void SelectTopup(string code)
        {
            if (_payInProgress || string.Equals(_selectedTopup, code, StringComparison.Ordinal))
            {
                return;
            }
            _selectedTopup = code;
            // Only the Selected flags change, so the cards are repainted without a full relayout.
            foreach (TermCard card in _topupCards)
            {
                card.Model.Selected = string.Equals(card.Model.Code, code, StringComparison.Ordinal);
                card.Invalidate();
            }
            UpdateTopupButton();
        }

        private void UpdateTopupButton()
        {
            TopupPackage pack = SelectedTopup();
            // Пауза после отказа тоже гасит кнопку.
            bool ok = pack != null && !_payInProgress && !PayHeld() && (_demo || !string.IsNullOrEmpty(_clientToken));
            _topupBuyButton.Enabled = ok;
            // The label is the busy text during payment, plain "Оплатить" without a selection, and
            // otherwise PayLabel with the package price.
            _topupBuyButton.Text = _payInProgress ? "Создаём платёж…" : (pack == null ? "Оплатить" : PayLabel(pack.PriceRub));
            _topupBuyButton.Busy = _payInProgress;
        }

        private void CenterMyPlanCard(int pageHeight)
        {
            if (_myPlanCard == null)
            {
                return;
            }
            // The column is centred horizontally. The upgrade tile counts as zero height and is
            // hidden when it is not shown.
            int width = S(MyPlanColumn);
            int left = (_myPlanPage.Width - width) / 2;
            int cardH = _myPlanCard.Arrange(this, width);
            int includesH = _includes.Arrange(this, width, IncludesShown());
            int upgradeH = _upgradeShown ? _upgradeTile.Measure(this, width) : 0;
            _upgradeTile.Visible = _upgradeShown;
            // With a card of 200, includes of 100, a tile of 60 and both gaps at 8, the block is
            // 200 + 8 + 100 + 8 + 60 = 376.
            int block = MyPlanBlockHeight(cardH, includesH, upgradeH, S(8), S(8));
            int y = ShowcaseLayout.CenteredTop(pageHeight, block, S(16));
            _myPlanCard.SetBounds(left, y, width, cardH);
            y += cardH + S(8);
            _includes.SetBounds(left, y, width, includesH);
            y += includesH;
            if (upgradeH > 0)
            {
                y += S(8);
                _upgradeTile.SetBounds(left, y, width, upgradeH);
                y += upgradeH;
            }
            // Stored for MyPlanContentBottom.
            _myPlanBottom = y;
        }

        private int MyPlanContentBottom()
        {
            if (_myPlanCard != null)
            {
                return _myPlanBottom;
            }
            return 0;
        }

        internal static int MyPlanBlockHeight(int card, int includes, int upgrade, int gap, int upgradeGap)
        {
            int height = card + gap + includes;
            // The second gap is added only when the upgrade tile has height, so a hidden tile
            // leaves no trailing gap.
            if (upgrade > 0)
            {
                height += upgradeGap + upgrade;
            }
            return height;
        }

        internal static int MyPlanPageHeight(int blockDesign)
        {
            // Adds a 16-unit margin above and below and clamps negatives: 376 gives 408, and −5
            // gives 32.
            return 16 + Math.Max(0, blockDesign) + 16;
        }

        private bool LoadDemoMyPlan(string mode)
        {
            // Unknown modes return false and leave every field unchanged.
            if (mode != "active" && mode != "active-family" && mode != "active-over" && mode != "active-notopups"
                && mode != "upgrade" && mode != "renew" && mode != "renew-family" && mode != "upgrade-family"
                && mode != "lt3" && mode != "traffic-low" && mode != "traffic-out" && mode != "over-and-out"
                && mode != "back-with-year" && mode != "topped-up")
            {
                return false;
            }
            bool family = mode == "active-family" || mode == "renew-family";
            bool over = mode == "active-over";
            bool ending = mode == "lt3";
            bool trafficOut = mode == "traffic-out" || mode == "over-and-out";
            bool trafficLow = mode == "traffic-low";
            // lt3 gives 2 days, active-over gives 80, and every other mode gives 183.
            int days = ending ? 2 : over ? 80 : 183;
            // Family, active-over and the rest each get their own used-byte figure. traffic-out
            // and over-and-out then override it with 100000000000 and traffic-low with
            // 92000000000.
            long used = family ? 412000000000L : over ? 4400000000L : 27600000000L;
            if (trafficOut)
            {
                used = 100000000000L;
            }
            else if (trafficLow)
            {
                used = 92000000000L;
            }
            _account = new AccountState
            {
                Status = "active",
                IsTrial = false,
                PlanCode = family ? "family" : "personal",
                PlanTitle = family ? "Семейная" : "Личная",
                DeviceLimit = family ? 10 : 2,
                DevicesUsed = over ? 5 : mode == "over-and-out" ? 4 : family ? 4 : 1,
                DaysLeft = days,
                ExpireAt = DateTime.UtcNow.AddDays(days).ToString("o", CultureInfo.InvariantCulture),
                AutoRenew = !ending,
                TrafficLimitGb = family ? 2000 : over ? 500 : mode == "topped-up" ? 150 : 100,
                TrafficResetAt = DateTime.UtcNow.AddDays(9).ToString("o", CultureInfo.InvariantCulture),
                TrafficUsedBytes = used
            };
            if (mode == "back-with-year")
            {
                _renewMonths = 12;
            }
            _billingInfo = new BillingInfo
            {
                RecurrentsAvailable = true,
                AutoRenew = true,
                NextChargeRub = family ? 1080 : 540
            };
            ProfileRequested += delegate { };
            DevicesRequested += delegate { };
            // Every mode except active-notopups gets three packages, and the 50 GB one is
            // selected; TopupSaving then gives 0, 10 and 20 percent.
            if (mode != "active-notopups")
            {
                _topups.Add(new TopupPackage { Code = "traffic_50", Title = "Пакет 50 ГБ", Gb = 50, PriceRub = 50 });
                _topups.Add(new TopupPackage { Code = "traffic_100", Title = "Пакет 100 ГБ", Gb = 100, PriceRub = 90 });
                _topups.Add(new TopupPackage { Code = "traffic_250", Title = "Пакет 250 ГБ", Gb = 250, PriceRub = 200 });
                _selectedTopup = "traffic_50";
            }
            _demoReceiptEmail = "demo@example.com";
            _myPlanShownOnce = true;
            // The mode picks the first screen: the top-up page, renewal, family upgrade or, by
            // default, "Мой тариф".
            if (mode == "upgrade")
            {
                GoTo(Stage.Upgrade);
            }
            else if (mode == "renew" || mode == "renew-family")
            {
                StartRenew();
            }
            else if (mode == "upgrade-family")
            {
                StartFamilyUpgrade();
            }
            else
            {
                GoTo(Stage.MyPlan);
            }
            return true;
        }

        private void BuildPlanChangeLine(int left, int y, int width)
        {
            // The label starts hidden; its text and height are set in PlanChangeLineHeight.
            _planChangeLabel = Caption(string.Empty, new Rectangle(left, y, width, 16), Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.TopCenter);
            _planChangeLabel.Visible = false;
            _pickPage.Controls.Add(_planChangeLabel);
        }

        private void BuildWaitNote()
        {
            _waitNote = Caption(string.Empty, new Rectangle(ColumnLeft, 16, ColumnW, 16), Brand.FontBodySmall, Brand.TextMuted, Brand.Bg, ContentAlignment.TopCenter);
            _waitNote.Visible = false;
            _waitPage.Controls.Add(_waitNote);
        }

        private bool LivePaidSubscription()
        {
            // Uses the same test that decides whether the "Мой тариф" screen is shown.
            return PlanScreenPolicy.ShowsMyPlan(_account);
        }

        private PlanChangeKind LocalPlanChange(string family)
        {
            // Builds the change kind from local data only, comparing the ranks of the current and
            // target families; PlanChangePolicy.Effective weighs it against a server preview.
            string current = PlanScreenPolicy.CurrentFamily(_account, _plans);
            return PlanChangePolicy.LocalKind(LivePaidSubscription(), current, family,
                PlanScreenPolicy.FamilyRank(current, _plans), PlanScreenPolicy.FamilyRank(family, _plans));
        }

        private void PrefetchPlanChanges()
        {
            // Prefetches only on the pick stage, with plans from the server, at least one family,
            // and a live paid subscription.
            if (_stage != Stage.Pick || !_plansFromServer || _families.Count == 0 || !LivePaidSubscription())
            {
                return;
            }
            // Demo mode fills previews synchronously, skipping families that already have one or
            // were already asked.
            if (_demo)
            {
                foreach (string family in _families)
                {
                    if (!_planChanges.ContainsKey(family) && !_planChangeAsked.Contains(family))
                    {
                        _planChanges[family] = DemoPlanChange(family);
                    }
                }
                return;
            }
            BillingApi billing = _billing;
            string token = _clientToken;
            if (billing == null || string.IsNullOrEmpty(token) || !IsHandleCreated)
            {
                return;
            }
            // The epoch is captured so answers arriving after ResetPlanChanges are dropped in
            // ApplyPlanChange.
            int epoch = _planChangeEpoch;
            foreach (string family in _families)
            {
                // HashSet.Add returns false for a family already asked, so each family is
                // requested at most once per epoch.
                if (_planChangeAsked.Add(family))
                {
                    // Copied into a per-iteration local so each queued closure keeps its own
                    // family.
                    string asked = family;
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        PlanChangePreview answer = null;
                        Exception error = null;
                        try
                        {
                            answer = billing.GetPlanChange(token, asked);
                        }
                        catch (Exception ex)
                        {
                            error = ex;
                        }
                        OnUi(delegate { ApplyPlanChange(asked, answer, error, epoch); });
                    });
                }
            }
        }

        private void ApplyPlanChange(string family, PlanChangePreview answer, Exception error, int epoch)
        {
            // Answers from an earlier epoch belong to a reset state and are ignored.
            if (epoch != _planChangeEpoch)
            {
                return;
            }
            if (error != null)
            {
                AppLog.Write("plan_change_fail " + ErrorCode(error));
            }
            // The answer is stored even when it is null after an error. That ends the pending
            // state, so the line falls back to the local kind.
            _planChanges[family] = answer;
            // A relayout happens only when the visible text actually changed.
            if (RefreshPlanChangeText())
            {
                RelayoutPlanChangeLine();
            }
        }

        private void ResetPlanChanges()
        {
            // Bumping the epoch cancels outstanding answers. The caches are emptied so the next
            // prefetch asks again and logs again.
            _planChangeEpoch++;
            _planChanges.Clear();
            _planChangeAsked.Clear();
            _planChangeLogged.Clear();
            _planChangeEager = null;
        }

        internal static bool SameSubscription(AccountState was, AccountState now)
        {
            // Two nulls count as the same, and one null as different. Only id, status, trial flag,
            // plan code and expiry are compared, so traffic changes do not count.
            if (was == null || now == null)
            {
                return was == null && now == null;
            }
            return string.Equals(was.AccountId, now.AccountId, StringComparison.Ordinal)
                && string.Equals(was.Status, now.Status, StringComparison.Ordinal)
                && was.IsTrial == now.IsTrial
                && string.Equals(was.PlanCode, now.PlanCode, StringComparison.Ordinal)
                && string.Equals(was.ExpireAt, now.ExpireAt, StringComparison.Ordinal);
        }

        private bool RefreshPlanChangeText()
        {
            // The line stays empty unless the pick stage is showing the showcase with a family
            // selected.
            string text = null;
            string family = _selectedFamily;
            if (_stage == Stage.Pick && _showcaseShown && !string.IsNullOrEmpty(family))
            {
                PlanChangePreview server;
                // Pending means a request was sent for this family but no answer has been stored
                // yet.
                bool pending = !_planChanges.TryGetValue(family, out server) && _planChangeAsked.Contains(family);
                // While a request is pending the line is held back, except for the family stored
                // as _planChangeEager.
                if (!pending || string.Equals(family, _planChangeEager, StringComparison.Ordinal))
                {
                    PlanChangeKind local = LocalPlanChange(family);
                    text = PlanChangePolicy.LineText(server, local, FromTitleFor(server), PlanTitleOf(family), UntilText(server));
                    // Logged only once a real answer is in, and at most once per family through
                    // LogPlanChangeOnce.
                    if (text != null && !pending)
                    {
                        LogPlanChangeOnce(family, PlanChangePolicy.Effective(server, local), server);
                    }
                }
            }
            // Returns false when nothing changed so callers skip the relayout. A change marks the
            // layout stale for PlanChangeLineHeight.
            if (string.Equals(text, _planChangeText, StringComparison.Ordinal))
            {
                return false;
            }
            _planChangeText = text;
            _planChangeLayoutStale = true;
            return true;
        }

        private void RelayoutPlanChangeLine()
        {
            // Relayout needs the pick stage with its showcase and pay button built and a window
            // handle.
            if (_stage == Stage.Pick && _showcaseShown && _payButton != null && IsHandleCreated)
            {
                LayoutPick(true);
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        private int PlanChangeLineHeight(int width)
        {
            // Clears the stale mark and records the text actually put on screen, which
            // PayAfterPlanChangeLine compares against.
            _planChangeLayoutStale = false;
            if (_planChangeLabel == null || string.IsNullOrEmpty(_planChangeText))
            {
                _planChangeShownText = null;
                return 0;
            }
            _planChangeLabel.Text = _planChangeText;
            _planChangeShownText = _planChangeText;
            return ContentView.MeasureTextFor(this, _planChangeText, _planChangeLabel.Font, width);
        }

        private PlanChangeKind PlanChangeKindFor(string family)
        {
            PlanChangePreview server;
            // A null family is looked up as an empty key. A missing preview leaves server null, so
            // the local kind decides.
            _planChanges.TryGetValue(family ?? string.Empty, out server);
            return PlanChangePolicy.Effective(server, LocalPlanChange(family));
        }

        private bool PayAfterPlanChangeLine(string family, string lineBefore)
        {
            PlanChangeKind kind = PlanChangeKindFor(family);
            // True lets payment go ahead. False means the policy wants the line shown first, and
            // that is logged.
            if (PlanChangePolicy.StepAtPay(kind, _planChangeShownText, lineBefore) != PlanChangeStep.ShowLine)
            {
                return true;
            }
            AppLog.Write(PlanChangePolicy.LineFirstLogLine(kind));
            return false;
        }

        private void LogPlanChangeOnce(string family, PlanChangeKind kind, PlanChangePreview server)
        {
            // Demo mode never logs. The set stops a second log line for the same family until
            // ResetPlanChanges clears it.
            if (_demo || !_planChangeLogged.Add(family))
            {
                return;
            }
            AppLog.Write(PlanChangePolicy.LogLine(kind, server));
        }

        private string PlanTitleOf(string family)
        {
            if (string.IsNullOrEmpty(family))
            {
                return null;
            }
            // Prefers the title of the family's sample plan.
            BillingPlan sample = PlanScreenPolicy.SampleOf(family, _plans);
            if (sample != null && !string.IsNullOrEmpty(sample.Title))
            {
                return sample.Title;
            }
            // Falls back to the account's own plan title only when the asked family is the current
            // one.
            if (_account != null && !string.IsNullOrEmpty(_account.PlanTitle)
                && string.Equals(PlanScreenPolicy.CurrentFamily(_account, _plans), family, StringComparison.Ordinal))
            {
                return _account.PlanTitle;
            }
            return null;
        }
    }
}
