using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Sylevik.Core;
using Brand = Sylevik.App.Ui.Brand;
using Icons = Sylevik.App.Ui.LineIcons;
using Ui = Sylevik.App.Ui;

namespace Sylevik.App
{
    public sealed partial class PaymentForm : Form
    {
        private void LoadDemoPlans(string state)
        {
            List<BillingPlan> plans = new List<BillingPlan>()
            {
                new BillingPlan() { Code = "personal_1m", PlanCode = "personal", Title = "Личная", Subtitle = "Для себя: телефон и ноутбук", DeviceLimit = 2, TrafficGb = 100, Months = 1, PriceRub = 100, AutoRenewAvailable = true },
                new BillingPlan() { Code = "personal_6m", PlanCode = "personal", Title = "Личная", Subtitle = "Для себя: телефон и ноутбук", DeviceLimit = 2, TrafficGb = 100, Months = 6, PriceRub = 540, AutoRenewAvailable = true },
                new BillingPlan() { Code = "personal_12m", PlanCode = "personal", Title = "Личная", Subtitle = "Для себя: телефон и ноутбук", DeviceLimit = 2, TrafficGb = 100, Months = 12, PriceRub = 900, AutoRenewAvailable = true },
                new BillingPlan() { Code = "family_1m", PlanCode = "family", Title = "Семейная", Subtitle = "На всю семью", DeviceLimit = 10, TrafficGb = 2000, Months = 1, PriceRub = 200, AutoRenewAvailable = true },
                new BillingPlan() { Code = "family_6m", PlanCode = "family", Title = "Семейная", Subtitle = "На всю семью", DeviceLimit = 10, TrafficGb = 2000, Months = 6, PriceRub = 1080, AutoRenewAvailable = true },
                new BillingPlan() { Code = "family_12m", PlanCode = "family", Title = "Семейная", Subtitle = "На всю семью", DeviceLimit = 10, TrafficGb = 2000, Months = 12, PriceRub = 1800, AutoRenewAvailable = true },
            };
            // A null state becomes empty, matches no branch, and gets only the plans and whatever
            // LoadDemoMyPlan does with it.
            string which = (state ?? string.Empty).Trim().ToLowerInvariant();
            // Depends on the list order above: indices 3..5 are the three family plans, so
            // "single" is left with the personal ones only.
            if (which == "single") plans.RemoveRange(3, 3);

            // The account the pick screen believes IS the subscription, so a demo
            // that skips straight there varies the account to match and nothing is
            // presented as one and behaves as another (01, 11).
            _account = DemoAccount(which);
            // The roll is past, so the honest reading is "didn't renew", not "ahead".
            if (which == "ended") WasTrial = true;
            // Handled before the sample plans are applied, so this preview never shows a
            // catalogue.
            if (which == "offline")
            {
                // No catalogue either — the screen still says what it can do.
                ApplyPlans(null, new ApiException(0, "network_error", "preview", 0, -1, null, null));
                return;
            }
            if (which == "paywall")
            {
                // Set before ApplyPlans so the plans are applied with the paywall already up.
                Paywall = true;
                ApplyPlans(plans, null);
                return;
            }
            if (which == "receipt")
            {
                _demoReceiptEmail = "user@mail.example";
            }
            ApplyPlans(plans, null);
            // LoadDemoMyPlan gets the first claim on a state, and only after ApplyPlans, so a My
            // Plan preview already has its catalogue. A state it takes goes no further.
            if (LoadDemoMyPlan(which)) return;
            if (which == "cached")
            {
                // 172800000 ms is 48 hours, so the catalogue reads as fetched two days ago and the
                // status line has an aged cache to describe.
                _plansCachedAtMs = PlansCache.NowMs() - 172800000L;
                RefreshHeading();
                UpdateStatusLine();
                LayoutPick(_showcaseShown);
                return;
            }
            if (which == "abandoned")
            {
                _abandonedPay = true;
                LayoutPick(_showcaseShown);
                return;
            }
            // Nothing was sent — the total is unknown, so the shell does not invent one.
            if (which == "refused")
            {
                SetFlash("Не удалось связаться с сервером — платёж не создан. Попробуйте ещё раз.");
                return;
            }
            // The offer (20): straight onto the pick screen with the discounted total.
            if (which == "offer" || which == "offer-public")
            {
                bool showcase = which == "offer-public";
                // The two ways of offering the same thing (20): a personal campaign, or
                // a public one. On the wire the token is named for what it identifies,
                // so the shell carries both and sends the one for the campaign it is
                // showing.
                OfferInfo info = new OfferInfo()
                {
                    CampaignId = "preview",
                    Title = showcase ? "Скидка" : "Персональная скидка",
                    DiscountPercent = 30,
                    PlanCode = "personal",
                    PlanTitle = "Личная",
                    IsPublic = showcase,
                    // The shelf's own shape (20): the browser's "скидка действует до"
                    // line comes straight out of the offer.
                    ValidUntilUtc = DateTime.UtcNow.AddDays(3),
                };
                // Only one of the two tokens is ever set for a preview offer, matching IsPublic.
                if (showcase) info.ClaimToken = "preview"; else info.OfferToken = "preview";
                // 378 is 540 less 30%, and 630 is 900 less 30%, matching DiscountPercent and the
                // catalogue's 6- and 12-month personal prices.
                info.Periods.Add(new OfferPeriod() { PeriodCode = "6m", FullRub = 540, OfferRub = 378 });
                info.Periods.Add(new OfferPeriod() { PeriodCode = "12m", FullRub = 900, OfferRub = 630 });
                ShowcaseOffer = info;
                return;
            }
            if (which == "12m")
            {
                SelectTerm(12);
                return;
            }
            // The plan changed between tapping it and paying it: a notice over the
            // pick screen that is up and waiting, so the shot is the notice itself.
            if (which == "pricechanged")
            {
                // The same two-day-old stamp as the "cached" state, so the status line behind the
                // notice reads as aged.
                _plansCachedAtMs = PlansCache.NowMs() - 172800000L;
                UpdateStatusLine();
                // Declared as null first so the lambda can refer to itself and unsubscribe. The
                // notice then opens on the first Shown only, never again if the form is shown a
                // second time.
                EventHandler once = null;
                once = (a, b) =>
                {
                    Shown -= once;
                    PriceChangedForm.Ask(FindForm(), 540, 900, "Личная · 6 месяцев");
                };
                Shown += once;
                return;
            }

            // The switch and the email screen are reached from a selected plan, so a
            // demo that starts there selects one first. The payment screens depend on
            // it too, so the amount is taken only once the selection is settled.
            BillingPlan chosen = SelectedPlan();
            _payingAmount = chosen == null ? null : FormatRub(EffectiveRub(chosen));
            if (which == "family") { SelectFamily("family"); return; }
            if (which == "email") { GoTo(Stage.Email); return; }
            if (which == "receipt-link" || which == "receipt-open")
            {
                _demoReceiptLink = true;
                _receiptOpen = which == "receipt-open";
                LayoutPick(_showcaseShown);
                return;
            }
            // The email screen as it stands before anything is decided about it (12c).
            if (which == "email-gate")
            {
                EnterEmailGate("paid_now");
                return;
            }
            // ... and already claimed, so the email can be checked here with its
            // password, not opened by handing it away (13).
            if (which == "email-gate-taken")
            {
                EnterEmailGate("paid_now");
                _emailBox.Text = "user@mail.example";
                ShowGateTaken();
                return;
            }
            if (which == "email-password") { GoTo(Stage.Email); _emailBox.Text = "user@mail.example"; ShowPasswordStep(); return; }
            if (which == "email-typo")
            {
                GoTo(Stage.Email);
                _emailBox.Text = "user@gmail.cm";
                ShowSuggestion("gmail.com", "user@gmail.cm");
                SetEmailMessage("Письмо на этот адрес не дойдёт — проверьте домен почты.", Brand.Danger);
                LayoutEmailCard();
                return;
            }
            if (which == "creating")
            {
                _payInProgress = true;
                UpdateSummary();
                return;
            }
            if (which == "waiting")
            {
                // `Demo` carries no confirmation link, so the shell is given one to show.
                _confirmationUrl = "https://pay.example/pay/preview";
                _openedInBrowser = true;
                GoTo(Stage.Waiting);
                return;
            }
            // The switch's receipt (19): the pay line keeps the left column's shape and
            // the notes stack beneath it, one hairline apart — the difference first,
            // every caution after it.
            if (which == "waiting-discount")
            {
                _confirmationUrl = "https://pay.example/pay/preview";
                _openedInBrowser = true;
                // 70 paid against a full 100: the discount line and the amount on the pay line
                // describe the same sum.
                _payingAmount = FormatRub(70);
                PlanChangePreview change = new PlanChangePreview()
                {
                    Kind = PlanChangeKind.Upgrade,
                    FromPlan = "personal", ToPlan = "family",
                    CurrentExpireAtUtc = DateTime.UtcNow.AddDays(23), RemainingDays = 23, ConvertedDays = 11,
                };
                // The discount line comes first and the plan-change text after it, one per line.
                _waitNoteText = PayAmountPolicy.DiscountText(70, 100) + Environment.NewLine
                    + PlanChangePolicy.WaitingText(change, "Личная", "Семейная",
                        FormatDate(DateTime.Now.AddDays(23)));
                GoTo(Stage.Waiting);
                return;
            }
            // The browser never appeared on THIS attempt, though an earlier one can
            // have opened — opening is evidence about the attempt, never about the
            // account, so the wait keeps a link the same way a failed open does.
            if (which == "waiting-shell")
            {
                _confirmationUrl = "https://pay.example/pay/preview";
                _openedInBrowser = true;
                _openedByShellOnly = true;
                GoTo(Stage.Waiting);
                return;
            }
            // The server has no trace of the session — the wait must say THAT, never
            // a raw card-side word or "Ожидаем" (19, 20, 23).
            if (which == "waiting-unseen")
            {
                _confirmationUrl = "https://pay.example/pay/preview";
                _openedInBrowser = true;
                _serverUnseen = true;
                GoTo(Stage.Waiting);
                return;
            }
            // No usable browser at all: the link is the way out, and it says why.
            if (which == "waiting-no-browser")
            {
                _confirmationUrl = "https://pay.example/pay/preview";
                _noUsableBrowser = true;
                _openFailed = true;
                GoTo(Stage.Waiting);
                return;
            }
            if (which == "waiting-link")
            {
                _confirmationUrl = "https://pay.example/pay/preview";
                _openFailed = true;
                _linkShownReason = "open_fail";
                _waitLinkBox.Text = _confirmationUrl;
                GoTo(Stage.Waiting);
                return;
            }
            if (which == "checking")
            {
                _confirmationUrl = "https://pay.example/pay/preview";
                _checking = true;
                GoTo(Stage.Waiting);
                return;
            }
            if (which == "paid")
            {
                Paid = true;
                _paidUntilLocal = DateTime.Now.AddMonths(6);
                GoTo(Stage.Success);
            }
        }
        /// <summary>
        /// Pending state and plan changes are cleared before subscribers run, so a handler that
        /// reads the form sees it settled. The handler is copied to a local so an unsubscribe in
        /// between cannot leave a null to invoke.
        /// </summary>
        private void RaisePaymentSucceeded()
        {
            PendingPayment = null;
            ResetPlanChanges();
            EventHandler handler = PaymentSucceeded;
            if (handler == null) return;
            // A subscriber's exception is logged by type name and swallowed, so it cannot undo the
            // success screen already shown.
            try { handler(this, EventArgs.Empty); }
            catch (Exception ex) { AppLog.Write("pay_succeeded_signal_fail " + ex.GetType().Name); }
        }

        /// <summary>
        /// The accessors store nothing, so subscribing has no effect and this event is never raised
        /// to anyone.
        /// </summary>
        public event EventHandler ProfileRequested { add { } remove { } }
        public event EventHandler PaymentSucceeded;
        public event EventHandler DevicesRequested;

        /// <summary>
        /// The stage is chosen from the account only before the handle exists. Set later, the
        /// account is just replaced with no relayout. The getter returns whatever account is
        /// current, including ones from ApplyAccount.
        /// </summary>
        public AccountState InitialAccount { get { return _account; } set { _account = value; if (!IsHandleCreated && ChooseInitialStage()) ApplyStage(); } }

        internal void SetTrialOffer(bool on)
        {
            // Unchanged input returns early, so no relayout happens.
            if (TrialOffer == on) return;
            TrialOffer = on;
            // The sign-in line is gone the moment the liner does (07b), so the page
            // relays itself instead of leaving an empty band of its height — the only
            // place that height lives.
            RelayoutSignInLinkIfChanged();
        }
        // The sign-in line belongs to the first screen and its own gates, and its
        // height lives in the layout — so the page relays itself when either moves,
        // instead of every caller promising to (07). A no-op anywhere else.
        private void RelayoutSignInLinkIfChanged()
        {
            // Only on Pick, after the pick controls and handle exist, and only when the sign-in
            // line's wanted state differs from what is shown.
            if (_stage == Stage.Pick && _payButton != null && IsHandleCreated
                && SignInLinkWanted(_showcaseShown) != _signInShown)
            {
                LayoutPick(_showcaseShown);
                ApplyPageHeight(PageHeightFor(Stage.Pick));
            }
        }

        public bool HasOutstandingPayment
        {
            // A paid form never reports an outstanding payment, whatever the start time.
            get { return !Paid && PaymentRefreshPolicy.IsOutstanding(_paymentStartedUtc, DateTime.UtcNow); }
        }

        public DateTime? PaymentStartedUtc { get { return _paymentStartedUtc; } }

        public void ApplyAccount(AccountState account)
        {
            if (account == null) return;
            OnUi(delegate { ApplyAccountOnUi(account); });
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!IsHandleCreated || IsDisposed || Disposing) return;
            // Only a hide followed by a show counts as a return, so the first show does not
            // trigger a reload.
            if (!Visible) { _hiddenByHost = true; return; }
            if (_hiddenByHost) { _hiddenByHost = false; if (_stage == Stage.MyPlan) LoadAccountLine(); }
        }

        /// <summary>
        /// A wait with an active id wins over the last payment. An empty id counts as none, and
        /// with neither there is only a refresh.
        /// </summary>
        internal static PaymentReturnAction ReturnActionFor(bool waiting, string activePaymentId, string lastPaymentId)
        {
            if (waiting && !string.IsNullOrEmpty(activePaymentId)) return PaymentReturnAction.PollActive;
            if (!string.IsNullOrEmpty(lastPaymentId)) return PaymentReturnAction.CheckLast;
            return PaymentReturnAction.RefreshOnly;
        }

        // A payment abandoned while the screen was away: keep the latest still-active
        // one, so the return shows the SAME attempt instead of opening a second one.
        private void CheckLastPaymentOnce()
        {
            // Read once before the worker starts, so a later RememberLastPayment cannot change
            // which attempt this check accepts.
            string id = _lastPaymentId;
            // When no check can run, the account line is still refreshed, so the return is never
            // silent. _lastCheckBusy keeps checks from overlapping.
            if (_demo || _billing == null || string.IsNullOrEmpty(id) || string.IsNullOrEmpty(_clientToken)
                || _lastCheckBusy || Paid) { LoadAccountLine(); return; }
            _lastCheckBusy = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                PaymentStatus status = null;
                // Any failure leaves status null, which falls through to a plain account refresh.
                try { status = _billing.GetPaymentStatus(_clientToken, id); } catch { }
                OnUi(delegate
                {
                    _lastCheckBusy = false;
                    // Paid is checked again on the UI thread because a poll can have settled the
                    // payment while the status request was out. A canceled attempt is forgotten,
                    // and every other outcome, including a failed request (status null), just
                    // refreshes the account line.
                    if (status != null && status.IsSucceeded && !Paid) AcceptLateSuccess(id, status, _lastPaymentCode);
                    else { if (status != null && status.IsCanceled) ForgetOutstandingPayment(); LoadAccountLine(); }
                });
            });
        }

        // The confirmation was missed but the server has confirmed this attempt — the
        // money moved, so this is "Готово", the same as the success screen.
        private void AcceptLateSuccess(string id, PaymentStatus status, string code)
        {
            // Safe to call twice: a second late success for an attempt already accepted does
            // nothing.
            if (Paid) return;
            AppLog.Write("pay_succeeded_late id=" + id, "pay_succeeded_late");
            // Polling stops before Paid is set, so the poller cannot report the same payment
            // again.
            StopPolling();
            Paid = true;
            // An absent expiry leaves no paid-until date instead of guessing one. A present one is
            // shown in the holder's local zone.
            _paidUntilLocal = status.ExpireAtUtc.HasValue ? (DateTime?)status.ExpireAtUtc.Value.ToLocalTime() : null;
            // Read where the late success is handled, so a top-up that was never
            // credited on this path is corrected from here too.
            int toppedUp = string.Equals(id, _lastPaymentId, StringComparison.Ordinal) ? _lastPaymentTopupGb : 0;
            _topupInFlight = toppedUp > 0;
            _topupGbInFlight = toppedUp;
            NoteScreenPaid(code, status.ExpireAtUtc);
            GoTo(Stage.Success);
            RaisePaymentSucceeded();
        }

        private void RememberLastPayment(string paymentId, string code)
        {
            _lastPaymentId = paymentId;
            _lastPaymentCode = code;
            // Captured here, where the outstanding payment is KNOWN. The success can
            // come back later and from a different path (a late success, the poller
            // timing out while away) — reading `_topupInFlight` there would credit the
            // wrong amount, or none.
            _lastPaymentTopupGb = _topupInFlight ? _topupGbInFlight : 0;
        }

        // A settled purchase no longer counts as outstanding — clearing it before the
        // next account refresh stops a just-paid plan being immediately scheduled again.
        private void ForgetOutstandingPayment()
        {
            _paymentStartedUtc = null;
            _accountAtPaymentStart = null;
            _lastPaymentId = null;
            _lastPaymentCode = null;
            _lastPaymentTopupGb = 0;
            PendingPayment = null;
        }

        // A page is the whole answer to entering, so the frame of the last one is not
        // allowed to outlive it into the next.
        private void ClearFlashes() { _flashText = null; UpdateStatusLine(); SetUpgradeFlash(null); }

        // A caller that supplied the account before any screen was built (`InitialAccount`)
        // is still owed the screen that usage entitles a holder to arrive at.
        private bool ChooseInitialStage()
        {
            // Only a form still on its default Pick stage is moved. True tells the caller a stage
            // has to be applied.
            if (_stage == Stage.Pick && PlanScreenPolicy.ShowsMyPlan(_account))
            {
                _myPlanShownOnce = true;
                _stage = Stage.MyPlan;
                return true;
            }
            return false;
        }

        private void ApplyAccountOnUi(AccountState account)
        {
            // Compared before _account is overwritten, because SameSubscription needs the old
            // account against the new one.
            if (!SameSubscription(_account, account)) ResetPlanChanges();
            _account = account;
            RefreshHeading();
            // The cards and their labels depend on the current family and spread, which
            // the first /billing answer moves.
            if (_payButton != null) ApplyCards();
            // The account caught up with the server, which is how the server
            // announced itself working again — drop the marker the moment we know.
            if (Paywall && account != null && SubscriptionAccessPolicy.ServerHealsPaywall(account.Status)) SetPaywall(false);
            RelayoutSignInLinkIfChanged();
            // A holding account that is assigned once, on entry, so the user can still leave
            // for the plans (17). A stage already off Pick never moves.
            if (PlanScreenPolicy.ShowsMyPlan(account) && !_myPlanShownOnce && !_enteredAtStep
                && _stage == Stage.Pick && !_payInProgress)
            {
                GoTo(Stage.MyPlan);
                return;
            }
            // Only once the pick controls exist. The plan-change line is relaid only when its text
            // actually changed.
            if (_payButton != null) { PrefetchPlanChanges(); if (RefreshPlanChangeText()) RelayoutPlanChangeLine(); }
            if (_stage == Stage.MyPlan) { RefreshMyPlanCard(); ApplyPageHeight(PageHeightFor(Stage.MyPlan)); LoadMyPlanData(); }
        }

        // The holder's screen (17): one calm question and four answers. The numbers
        // are read, never invited to move.
        private void BuildMyPlanPage()
        {
            int column = (PageW - MyPlanColumn) / 2;
            _myPlanCard = new Ui.MyPlanCard() { Bounds = new Rectangle(column, 16, MyPlanColumn, 180) };
            _myPlanCard.RenewClicked += delegate { StartRenew(); };
            _myPlanPage.Controls.Add(_myPlanCard);
            _includes = new Ui.IncludesTile() { Bounds = new Rectangle(column, 16, MyPlanColumn, 240) };
            _myPlanPage.Controls.Add(_includes);
            _rowDevices = AddFactRow(delegate
            {
                // DevicesRequested is checked again at click time, because subscribers can change
                // after the page is built.
                if (DevicesRequested != null && MyPlanDevicesClickable()) DevicesRequested(this, EventArgs.Empty);
            });
            _rowTraffic = AddFactRow(delegate { if (TopupsAvailable()) GoTo(Stage.Upgrade); });
            // The servers row has no action, so it is never clickable.
            _rowServers = AddFactRow(null);
            _rowTg = AddFactRow(delegate { RequestSection(Ui.SectionRequest.Telegram); });
            _upgradeTile = new Ui.UpgradeTile() { Bounds = new Rectangle(column, 16, MyPlanColumn, 72), Visible = false };
            _upgradeTile.Click += delegate { StartFamilyUpgrade(); };
            _myPlanPage.Controls.Add(_upgradeTile);
        }

        private Ui.PlanFactRow AddFactRow(EventHandler onClick)
        {
            Ui.PlanFactRow row = new Ui.PlanFactRow() { Width = MyPlanColumn };
            // A null handler leaves the row inert.
            if (onClick != null) row.Click += onClick;
            _includes.Rows.Add(row);
            _includes.Controls.Add(row);
            return row;
        }

        private void EnterMyPlan()
        {
            _myPlanShownOnce = true;
            _showcaseHeading = null;
            _topupInFlight = false;
            RefreshMyPlanCard();
            LoadMyPlanData();
        }

        // What is mounted has to be loaded before it can honestly say anything —
        // 'Top-up packs' names no price without it.
        private void LoadMyPlanData()
        {
            if (!IsHandleCreated) return;
            // Fetched only when nothing is loaded, nothing is loading and no earlier fetch failed.
            // An error stops further attempts from here.
            if (_topups.Count == 0 && !_topupsLoading && _topupsError == null) LoadTopups();
        }

        // One question for both gestures that start a top-up.
        private bool TopupsAvailable()
        {
            return _topups.Count > 0;
        }

        // Devices resolve whatever the email holds: an unclaimed access is ADDED to now,
        // and only the claim proof decides whether it joins the SAME account.
        private bool MyPlanDevicesClickable()
        {
            // In a preview the token is not required.
            return DevicesRequested != null && Core.AccountDevicesGate.SectionAvailable(MyPlanHasEmail(), _demo || !string.IsNullOrEmpty(_clientToken));
        }

        private bool MyPlanUpgradeShown() { return ShowsFamilyUpgrade(); }

        // The canonical family the holder is on — the account's own wire code, falling back
        // to the title only where the account carries no code (17). Spread and sample come
        // from it, never from a name typed in Russian.
        private string MyFamily()
        {
            return PlanScreenPolicy.CurrentFamily(_account, _plans);
        }

        // The household's own shelf at the rung the holder just renewed on, the rung they
        // are on, else its cheapest — the one thing Renew and every upgrade already buy.
        // The server's `recommended` holds no family, so its one-month badge would quote a
        // Personal price against a Family account (34, 36).
        private BillingPlan RenewCell()
        {
            string family = MyFamily();
            // No renewal cell until the catalogue came from the server, and none without a known
            // family. The card then offers to pick a term instead of quoting a price.
            if (string.IsNullOrEmpty(family) || !_plansFromServer) return null;
            // _renewMonths of 0 means no term was chosen here yet, so the family's preselected or
            // first plan is used.
            BillingPlan cell = _renewMonths > 0 ? TermPlanIn(family, _renewMonths) : null;
            return cell ?? PlanByCode(PreselectCode(family) ?? FirstCodeOf(family));
        }

        private void RefreshMyPlanCard()
        {
            if (_myPlanCard == null) return;
            AccountState account = _account;
            bool verified = MyPlanHasEmail();
            BillingPlan renewPlan = RenewCell();
            string title = account == null || string.IsNullOrEmpty(account.PlanTitle)
                ? PlanTitleOf(MyFamily()) : account.PlanTitle;
            _myPlanCard.Apply(new Ui.MyPlanCardModel()
            {
                Title = MyPlanTexts.PlanCardTitle(title),
                Until = MyPlanTexts.ValidUntilLine(account),
                Status = MyPlanTexts.Status(account, verified),
                RenewLabel = renewPlan == null ? "Выбрать срок и продлить"
                    : MyPlanTexts.RenewLabel(renewPlan.Months, EffectiveRub(renewPlan)),
                OtherTerm = renewPlan != null,
                Note = "Оплаченный срок добавится к оставшимся дням.",
            });
            int limit = account == null ? 0 : account.DeviceLimit;
            int? used = account == null ? null : account.DevicesUsed;
            bool over = MyPlanTexts.DevicesOver(account, verified);
            bool clickable = MyPlanDevicesClickable();
            _rowDevices.Apply(new Ui.PlanFactRowModel()
            {
                Id = "devices", Glyph = Icons.Glyph.MonitorSmartphone,
                Title = limit > 0 ? MyPlanTexts.DevicesTitle(limit) : "Устройства",
                SubPrefix = verified && used.HasValue && limit > 0 ? MyPlanTexts.SeatsLine(used.Value, limit) : string.Empty,
                Tone = over ? Ui.PillTone.Warn : Ui.PillTone.Neutral,
                Action = clickable ? (over ? "Отвязать лишние" : "Управлять") : string.Empty,
                Capsule = over,
            });
            double? traffic = MyPlanTexts.TrafficLeftFraction(account);
            double? gbLeft = MyPlanTexts.TrafficLeftGb(account);
            int included = account == null || !account.TrafficLimitGb.HasValue ? 0 : account.TrafficLimitGb.Value;
            int plannedGb = MyPlanTrafficGb();
            // The plan's bundle wins over the account's limit. With a 2000 GB plan and 100 GB on
            // the account, the title says 2000 and ToppedUp gets both numbers.
            int total = plannedGb > 0 ? plannedGb : included;
            bool exhausted = traffic.HasValue && traffic.Value <= 0;
            // Low means above 0 and at most 10% left. For example, 8 GB left of 100 is 0.08, which
            // is caution, and 0 is stop.
            bool low = traffic.HasValue && !exhausted && traffic.Value <= 0.1;
            string resets = MyPlanTexts.ResetsTail(account == null ? null : account.TrafficResetAt);
            Ui.PlanFactRowModel trafficRow = new Ui.PlanFactRowModel()
            {
                Id = "traffic", Glyph = Icons.Glyph.Gauge,
                Title = total > 0 ? MyPlanTexts.TrafficTitle(total) : "Трафик",
                TitleNote = MyPlanTexts.ToppedUp(plannedGb, included),
                Bar = traffic,
                // Nearly spent reads as Warn, and spent as Danger (17).
                Tone = exhausted ? Ui.PillTone.Danger : low ? Ui.PillTone.Warn : Ui.PillTone.Neutral,
                Action = TopupsAvailable() ? (exhausted || low ? "Докупить трафик" : "Докупить") : string.Empty,
                Capsule = exhausted || low,
            };
            if (traffic.HasValue && gbLeft.HasValue)
            {
                trafficRow.SubPrefix = "Осталось ";
                trafficRow.SubBold = MyPlanTexts.FormatGbNumber(gbLeft.Value);
                // The "из" figure is the account's own limit, not the plan total used in the
                // title.
                trafficRow.SubSuffix = " из " + FormatGb(included) + (resets.Length > 0 ? " · " + resets : string.Empty);
            }
            _rowTraffic.Apply(trafficRow);
            // A copy, so the row never holds the caller's list. A null list becomes empty and the
            // title counts 0.
            List<string> countries = CountryNames == null ? new List<string>() : new List<string>(CountryNames);
            _rowServers.Apply(new Ui.PlanFactRowModel()
            {
                Id = "servers", Glyph = Icons.Glyph.Earth,
                Title = MyPlanTexts.ServersTitle(countries.Count),
                SubPrefix = string.Join(", ", countries.ToArray()),
            });
            _rowTg.Apply(new Ui.PlanFactRowModel()
            {
                Id = "tg", Glyph = Icons.Glyph.Send,
                Title = "Прокси для TG", Action = "Открыть",
            });
            bool upgradeShown = MyPlanUpgradeShown();
            _upgradeShown = upgradeShown;
            if (upgradeShown)
            {
                string target = PlanScreenPolicy.UpgradeFamily(account == null ? null : account.PlanCode, _plans);
                BillingPlan sample = PlanScreenPolicy.SampleOf(target, _plans);
                string targetTitle = string.IsNullOrEmpty(sample.Title) ? target : sample.Title;
                BillingPlan cell = UpgradeCell(target);
                _upgradeTile.Apply(new Ui.UpgradeTileModel()
                {
                    Title = MyPlanTexts.UpgradeCtaLabel(targetTitle),
                    Price = cell == null ? string.Empty : FormatRub(EffectiveRub(cell)),
                    PriceTail = cell == null ? string.Empty : MyPlanTexts.UpgradePriceTail(cell.Months),
                    Facts = MyPlanTexts.FamilyDifference(sample, account,
                        plannedGb > 0 ? (int?)plannedGb : null),
                    Fits = MyPlanTexts.UpgradeFits(account, verified, sample.DeviceLimit) ?? string.Empty,
                });
            }
            // The height is reapplied only while My Plan is the visible page.
            if (_stage == Stage.MyPlan && _scroll != null) ApplyPageHeight(PageHeightFor(Stage.MyPlan));
        }

        // The bundle size the paid plan that owns the current family buys NOW, else 0 and
        // the label stays bare (17, 24).
        private int MyPlanTrafficGb()
        {
            BillingPlan plan = PlanScreenPolicy.SampleOf(MyFamily(), _plans);
            // A plan with no traffic, zero traffic, or no sample at all gives 0, so the title
            // stays bare.
            return plan != null && plan.TrafficGb.HasValue && plan.TrafficGb.Value > 0 ? plan.TrafficGb.Value : 0;
        }

        // The shelf rung a change to the target family buys, at the holder's months (17, 34).
        private BillingPlan UpgradeCell(string target)
        {
            if (string.IsNullOrEmpty(target)) return null;
            BillingPlan current = RenewCell();
            // The target plan keeps the holder's current months: renewing on a 6-month personal
            // plan offers the 6-month family one, if the shelf has it.
            BillingPlan cell = current == null ? null : TermPlanIn(target, current.Months);
            return cell ?? PlanByCode(PreselectCode(target) ?? FirstCodeOf(target));
        }

        // The row IS the include: absent when its condition holds no truth (24).
        private bool[] IncludesShown()
        {
            AccountState a = _account;
            bool devices = a != null && a.DeviceLimit > 0;
            bool traffic = a != null && a.TrafficLimitGb.HasValue && a.TrafficLimitGb.Value > 0
                || TopupsAvailable();
            bool servers = CountryNames != null && CountryNames.Count > 0;
            bool tg = TelegramVisible;
            // The order is devices, traffic, servers, tg, the same order BuildMyPlanPage adds the
            // rows in, so index i here matches row i.
            return new[] { devices, traffic, servers, tg };
        }

        // Devices and traffic are attached only by a verified account, so a row that would
        // say something only a verified account can know says nothing before then.
        private bool MyPlanHasEmail() { return _demo || !string.IsNullOrEmpty(KnownEmail()); }

        // The catalogue populates on a settled account that the first /billing answer missed,
        // fetched once in the background.
        private void LoadBilling()
        {
            // One fetch at a time, and never again once an answer is held. A failure leaves
            // _billingInfo null, so a later call tries again.
            if (_demo || _billingInfo != null || _billing == null || string.IsNullOrEmpty(_clientToken)
                || _billingLoading || !IsHandleCreated) return;
            // Captured on the UI thread so the worker uses the client and token as they were when
            // the fetch began.
            BillingApi billing = _billing;
            _billingLoading = true;
            string token = _clientToken;
            ThreadPool.QueueUserWorkItem(delegate
            {
                BillingInfo info = null;
                try { info = billing.GetBilling(token); }
                catch (Exception ex) { AppLog.Write("billing_fetch_fail " + ErrorCode(ex)); }
                OnUi(delegate
                {
                    _billingLoading = false;
                    if (info != null) { _billingInfo = info; if (_stage == Stage.MyPlan) RefreshMyPlanCard(); }
                });
            });
        }

        // A deep link or the trial leg declared "продлить" — the plan screen opens on
        // its renewal. As a flag, applied once the plans (and the account) have
        // arrived.
        // `Upgrade` is not a catalogue question — it opens the Full family screen whether
        // the shelf has an answer or not — so it waits for the window only, not the plans:
        // its top-ups come back through OnUi, which needs the handle (12).
        /// <summary>Open on the renewal once the account is known (My Proxy's button).
        /// As a flag, because the plans may not be in yet — see ApplyPendingOpen (07).</summary>
        public void OpenRenew() { _pendingOpen = PendingOpen.Renew; _funnelSource = "renew"; ApplyPendingOpen(_demo); }
        /// <summary>Open on the upgrade, declared rather than left to the range's own
        /// assumption: a fixed-family product has no alternative to show (07).</summary>
        public void OpenUpgrade() { _pendingOpen = PendingOpen.Upgrade; if (_demo || IsHandleCreated) ApplyPendingOpen(_demo); }

        // Pending, applied once — and after a return from the payment page.
        private void ApplyPendingOpen(bool plansSettled)
        {
            if (_pendingOpen == PendingOpen.None) return;
            // A screen already underway is not preempted — the intent is dropped, not kept.
            if (_stage != Stage.Pick && _stage != Stage.MyPlan) { _pendingOpen = PendingOpen.None; return; }
            if (_pendingOpen == PendingOpen.Upgrade) { _pendingOpen = PendingOpen.None; _enteredAtStep = true; GoTo(Stage.Upgrade); return; }
            // Renewal waits for the plans. The flag stays set and the next call applies it.
            if (_plans.Count == 0 && !plansSettled) return;
            // Cleared before StartRenew, so the intent is applied once.
            _pendingOpen = PendingOpen.None;
            _enteredAtStep = true;
            StartRenew();
        }

        private void StartRenew()
        {
            string family = PlanScreenPolicy.CurrentFamily(_account, _plans);
            _funnelSource = "renew";
            _showcaseHeading = MyPlanTexts.RenewHeading(RenewTitleOf(family));
            if (!string.IsNullOrEmpty(family))
            {
                _selectedFamily = family;
                BillingPlan cell = RenewCell();
                // With no renewal cell, falls back to the family's preselected code, then its
                // first one.
                _selectedCode = cell == null ? (PreselectCode(family) ?? FirstCodeOf(family)) : cell.Code;
            }
            _topupInFlight = false;
            GoTo(Stage.Pick);
            // The list and summary are rebuilt after the stage change, so they reflect the
            // selection just made.
            RebuildList();
            UpdateSummary();
        }

        // The display family's name, in Russian: the server's first-payment title when the
        // catalogue answered, else the account's own read of itself (17, 34).
        private string RenewTitleOf(string family)
        {
            BillingPlan sample = PlanScreenPolicy.SampleOf(family, _plans);
            if (sample != null && !string.IsNullOrEmpty(sample.Title)) return sample.Title;
            return _account == null ? null : _account.PlanTitle;
        }

        private void StartFamilyUpgrade()
        {
            string target = PlanScreenPolicy.UpgradeFamily(_account == null ? null : _account.PlanCode, _plans);
            _showcaseHeading = null;
            // One chooser, one confirmation, at the month the holder has on (34).
            _funnelSource = "upgrade";
            // A target missing from the catalogue leaves the selection and the heading unchanged,
            // and the screen opens as the plain chooser.
            if (!string.IsNullOrEmpty(target) && FirstCodeOf(target) != null)
            {
                _selectedFamily = target;
                BillingPlan cell = UpgradeCell(target);
                _selectedCode = cell == null ? (PreselectCode(target) ?? FirstCodeOf(target)) : cell.Code;
                _showcaseHeading = MyPlanTexts.UpgradeFamilyTitle(FamilyTitleOf(target));
            }
            _topupInFlight = false;
            GoTo(Stage.Pick);
            RebuildList();
            UpdateSummary();
        }

        // The target family's own title, for the family screen's intro label — read from the
        // catalogue the server answered (17).
        private string FamilyTitleOf(string family)
        {
            BillingPlan sample = PlanScreenPolicy.SampleOf(family, _plans);
            return sample != null && !string.IsNullOrEmpty(sample.Title) ? sample.Title : (family ?? string.Empty);
        }

        // A plan confirmed over this screen lands on My Proxy, named, dates in the
        // holder's own zone — not on a blank slate (09).
        private bool LeaveToMyPlan()
        {
            // Returns false, leaving navigation to the caller, unless My Plan was shown before and
            // the page is Pick or Upgrade.
            if (!_myPlanShownOnce || (_stage != Stage.Pick && _stage != Stage.Upgrade)) return false;
            if (!PlanScreenPolicy.ShowsMyPlan(_account)) return false;
            ClearFlashes();
            // The family's renewal term just changed here, so the screen that lands
            // behind the page should offer the same term.
            BillingPlan chosen = SelectedPlan();
            // Only a plan in the holder's own family moves the renewal term. An upgrade pick
            // leaves it as it was.
            if (_stage == Stage.Pick && chosen != null
                && string.Equals(FamilyOf(chosen), MyFamily(), StringComparison.Ordinal))
                _renewMonths = chosen.Months;
            _showcaseHeading = null;
            _funnelSource = "plans";
            RefreshHeading();
            GoTo(Stage.MyPlan);
            RebuildList();
            UpdateSummary();
            return true;
        }

        // Top-ups lead back to the upgrade screen; the plan screens return to the
        // shelf they came from.
        private Stage BackStage { get { return _topupInFlight ? Stage.Upgrade : Stage.Pick; } }
    }
}
