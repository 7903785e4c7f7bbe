/*
 * Runs the confirmation and bookkeeping around a payment. It asks the user before paying for a
 * lower plan and before paying the same subscription again shortly after a previous payment. After
 * login it decides whether to go straight to payment or back to the plan list. Each paid
 * subscription is stored in app settings so that the repeat check can read it back, and the
 * account is captured when a payment starts. PaymentRefreshPolicy decides when polling shows that
 * the payment has reached the account, and the small owner-drawn controls and the email dialog
 * render the payment screens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class PaymentForm : Form
    {
        /// <summary>
        /// Chooses the "from" title in falling priority: the server preview's FromPlan resolved
        /// through PlanTitleOf, then the account's own PlanTitle, then the title of the family that
        /// PlanScreenPolicy.CurrentFamily derives. A FromPlan that resolves to an empty title falls
        /// through to the next source instead of returning empty.
        /// </summary>
        private string FromTitleFor(PlanChangePreview server)
        {
            if (server != null && !string.IsNullOrEmpty(server.FromPlan))
            {
                string title = PlanTitleOf(server.FromPlan);
                if (!string.IsNullOrEmpty(title)) return title;
            }
            if (_account != null && !string.IsNullOrEmpty(_account.PlanTitle)) return _account.PlanTitle;
            return PlanTitleOf(PlanScreenPolicy.CurrentFamily(_account, _plans));
        }

        /// <summary>
        /// Gives null when there is no preview or no expiry, so the text builders get null rather
        /// than an empty date. Otherwise the UTC expiry is shown in local time.
        /// </summary>
        private static string UntilText(PlanChangePreview server)
        {
            if (server == null || !server.CurrentExpireAtUtc.HasValue) return null;
            return FormatDate(server.CurrentExpireAtUtc.Value.ToLocalTime());
        }

        /// <summary>
        /// Returns true to mean "go on paying". A null plan or a top-up code never asks. The server
        /// preview is looked up by family, with a null family looked up under the empty string.
        /// When no entry exists, server stays null and NeedsConfirm decides from the local kind
        /// alone.
        /// </summary>
        private bool ConfirmDowngrade(BillingPlan plan)
        {
            if (plan == null || IsTopupCode(plan.Code)) return true;
            string family = FamilyOf(plan);
            PlanChangePreview server;
            _planChanges.TryGetValue(family ?? string.Empty, out server);
            PlanChangeKind kind = LocalPlanChange(family);
            if (!PlanChangePolicy.NeedsConfirm(server, kind)) return true;
            // Logged as Downgrade whatever the local kind is, once per family.
            LogPlanChangeOnce(family, PlanChangeKind.Downgrade, server);
            string to = PlanTitleOf(family) ?? string.Empty;
            string text = PlanChangePolicy.DowngradeText(server, FromTitleFor(server), to, UntilText(server));
            // The user's answer is returned unchanged after it is logged.
            bool proceed = PayConfirmForm.AskDowngrade(FindForm(), text, to);
            AppLog.Write(PlanChangePolicy.DowngradeLogLine(proceed));
            return proceed;
        }

        /// <summary>
        /// Продолжить оформление после входа. Если смена тарифа не допускает оплату сразу
        /// после входа, пользователь возвращается на витрину.
        /// </summary>
        private void ProceedAfterLogin()
        {
            // An email-only top-up skips the plan-change and repeat checks entirely.
            if (_emailForTopup) { ProceedToPay(); return; }
            BillingPlan tapped = SelectedPlan();
            // The kind is taken from the plan selected at the moment of the tap, and no selection
            // counts as None.
            PlanChangeKind kindAtTap = tapped == null
                ? PlanChangeKind.None : LocalPlanChange(FamilyOf(tapped));
            // When this kind may not be paid right after login, the form returns to the Pick
            // stage, clears the email message and rebuilds the list and summary instead of paying.
            if (!PlanChangePolicy.PayRightAfterLogin(kindAtTap))
            {
                AppLog.Write("pay_login_plan_change kind=" + PlanChangePolicy.Word(kindAtTap)
                    + " back=showcase");
                SetEmailMessage(null, Brand.Danger);
                _myPlanShownOnce = true;
                GoTo(Stage.Pick);
                RebuildList(); UpdateSummary();
                return;
            }
            // тот же повторный вопрос, что на кнопке «Оплатить»; при отказе остаёмся на витрине.
            bool alreadyAsked;
            // Asked only if the repeat question was not already shown during this payment. Topup
            // is passed as false because the top-up path returned above.
            if (!_repeatAskedThisPay && !ConfirmRepeatPay(FindForm(), false, _account,
                out alreadyAsked))
            {
                SetEmailMessage(null, Brand.Danger);
                GoTo(Stage.Pick);
                RebuildList(); UpdateSummary();
                return;
            }
            ProceedToPay();
        }

        /// <summary>
        /// Объединённое «Подождите» продления/апгрейда: скидка и перенос остатка на одной
        /// строке. Без скидки и без изменения плана текста нет.
        /// </summary>
        private string WaitNoteFor(string discount, PlanChangePreview fromPay)
        {
            // Stays null when there is no preview, so that with no discount the method returns
            // null.
            string change = null;
            if (fromPay != null)
            {
                // Day counts are formatted with the invariant culture so log lines look the same
                // under any locale.
                AppLog.Write("pay_plan_change kind=" + PlanChangePolicy.Word(fromPay.Kind)
                    + " n=" + fromPay.RemainingDays.ToString(CultureInfo.InvariantCulture)
                    + " m=" + fromPay.ConvertedDays.ToString(CultureInfo.InvariantCulture));
                change = PlanChangePolicy.WaitingText(fromPay, FromTitleFor(fromPay),
                    PlanTitleOf(fromPay.ToPlan), UntilText(fromPay));
            }
            // Combines the two parts. Discount only gives the discount, a plan change only gives
            // the change text, and both give "discount", a line break, then the change text.
            if (string.IsNullOrEmpty(discount)) return change;
            return string.IsNullOrEmpty(change) ? discount
                : discount + Environment.NewLine + change;
        }

        /// <summary>
        /// Размер заметки ожидания в момент раскладки. Заметка занимает место только
        /// когда задан текст; иначе она скрыта и высота равна нулю.
        /// </summary>
        private int WaitNoteHeight()
        {
            // Besides measuring, this sets the note's visibility, its text, its width and the
            // _waitNoteShown flag, so calling it during layout also updates the control.
            if (_waitNote == null) return 0;
            bool shown = !string.IsNullOrEmpty(_waitNoteText);
            _waitNoteShown = shown;
            _waitNote.Visible = shown;
            if (!shown) return 0;
            _waitNote.Text = _waitNoteText;
            // The height is measured with text wrapped at the scaled WaitColumn width, the same
            // width given to the control.
            int width = S(WaitColumn);
            _waitNote.Width = width;
            return ContentView.MeasureTextFor(this, _waitNoteText, _waitNote.Font, width);
        }

        /// <summary>
        /// Тот же тариф был оплачен недавно: перед повторной оплатой подписки спрашиваем
        /// пользователя. Пакет трафика оплачивается без вопроса.
        /// </summary>
        internal static bool ConfirmRepeatPay(IWin32Window owner, bool topup,
            AccountState account)
        {
            // Overload for callers that do not need to know whether the dialog appeared.
            bool asked;
            return ConfirmRepeatPay(owner, topup, account, out asked);
        }

        /// <summary>
        /// Returns true to continue paying. Asked becomes true only when the dialog is actually
        /// shown, so a top-up, an unreadable record or a negative ShouldAsk all leave it false.
        /// </summary>
        internal static bool ConfirmRepeatPay(IWin32Window owner, bool topup,
            AccountState account, out bool asked)
        {
            asked = false;
            if (topup) return true;                                  // пакет = всегда Продлить
            PaidRecord last;
            // Any exception while restoring the stored record lets the payment go ahead, and only
            // the exception type name is logged.
            try { last = PayRepeatGuard.Restore(AppSettings.LastSubscriptionPayment); }
            catch (Exception ex)
            {
                // испорченная запись не должна мешать оплате
                AppLog.Write("pay_repeat_read_fail " + ex.GetType().Name);
                return true;
            }
            DateTime now = DateTime.UtcNow;
            // The account id is passed so ShouldAsk can compare it with the stored record, and
            // null is passed when there is no account.
            if (!PayRepeatGuard.ShouldAsk(last, now, topup,
                account == null ? null : account.AccountId)) return true;

            // The expiry stored with the payment wins, and the live account's expiry is used only
            // when the record has none. With neither, the question is built with a null date.
            DateTime? expiryUtc = last.ExpireUtc ?? LiveExpireUtc(account);
            string message = PayRepeatGuard.QuestionText(last.PlanTitle,
                PayRepeatGuard.MinutesAgo(last, now),
                expiryUtc.HasValue ? FormatDate(expiryUtc.Value.ToLocalTime()) : null);
            asked = true;
            bool proceed = PayConfirmForm.AskRepeat(owner, message);
            AppLog.Write(PayRepeatGuard.LogLine(proceed));
            return proceed;
        }

        /// <summary>
        /// Конец срока действующего тарифа по живому аккаунту (UTC), если у записи об оплате
        /// срока нет. Без экрана «Мой тариф» срока нет.
        /// </summary>
        private static DateTime? LiveExpireUtc(AccountState account)
        {
            // An expiry is read only for accounts for which PlanScreenPolicy.ShowsMyPlan is true,
            // and other accounts yield null.
            if (!PlanScreenPolicy.ShowsMyPlan(account)) return null;
            return BillingApi.ParseIsoUtc(account.ExpireAt);
        }

        /// <summary>
        /// Stores the payment with the current UTC time so the repeat check can measure minutes
        /// since it. Empty title and account id are saved as null. A failure while storing is
        /// logged by exception type and swallowed, so it never breaks the payment flow.
        /// </summary>
        internal static void NotePaidSubscription(string planTitle, DateTime? expireUtc,
            string accountId)
        {
            try
            {
                AppSettings.LastSubscriptionPayment = PayRepeatGuard.Store(new PaidRecord
                {
                    PaidUtc = DateTime.UtcNow,
                    PlanTitle = string.IsNullOrEmpty(planTitle) ? null : planTitle,
                    ExpireUtc = expireUtc,
                    AccountId = string.IsNullOrEmpty(accountId) ? null : accountId
                });
            }
            catch (Exception ex) { AppLog.Write("pay_repeat_note_fail " + ex.GetType().Name); }
        }

        /// <summary>Запоминает оплаченную подписку по коду тарифа с экрана.</summary>
        private void NoteScreenPaid(string code, DateTime? expireUtc)
        {
            // Demo mode, a top-up in flight and top-up codes are not recorded, so they never
            // trigger the repeat question.
            if (_demo || _topupInFlight || IsTopupCode(code)) return;
            BillingPlan plan = PlanByCode(code);
            // With a known plan the family comes from the plan, and otherwise it is derived from
            // the raw code, with a null code read as empty. The account's plan title is the last
            // fallback.
            string title = PlanTitleOf(plan != null ? FamilyOf(plan) : FamilyOf(code ?? string.Empty));
            if (string.IsNullOrEmpty(title) && _account != null) title = _account.PlanTitle;
            NotePaidSubscription(title, expireUtc, _account == null ? null : _account.AccountId);
        }

        // Состояние аккаунта на момент начала оплаты; живёт только в процессе.
        internal AccountState AccountAtPaymentStart { get { return _accountAtPaymentStart; } }

        /// <summary>
        /// True when the last payment code is a top-up code or a positive gigabyte amount was set
        /// for it.
        /// </summary>
        internal bool OutstandingIsTopup { get { return IsTopupCode(_lastPaymentCode) || _lastPaymentTopupGb > 0; } }
        /// <summary>
        /// Stores the start time and the account as it was when the payment started, for later
        /// comparison with refreshed account data.
        /// </summary>
        private void NotePaymentStarted()
        {
            _paymentStartedUtc = DateTime.UtcNow;
            _accountAtPaymentStart = _account;
        }

        /// <summary>Локальное превью смены тарифа по данным аккаунта и списку тарифов.</summary>
        private PlanChangePreview DemoPlanChange(string family)
        {
            // Builds the preview locally without the server. No change, the same plan or no
            // account gives a preview of kind None that only names the target family.
            PlanChangeKind kind = LocalPlanChange(family);
            if (kind == PlanChangeKind.None || kind == PlanChangeKind.Same || _account == null)
                return new PlanChangePreview { Kind = PlanChangeKind.None, ToPlan = family };
            string cur = PlanScreenPolicy.CurrentFamily(_account, _plans);
            // Negative DaysLeft is clamped to zero.
            int days = Math.Max(0, _account.DaysLeft);
            int rankCur = PlanScreenPolicy.FamilyRank(cur, _plans);
            int rankTo = PlanScreenPolicy.FamilyRank(family, _plans);
            // Upgrades and plans with an unknown rank (zero or less) keep the day count. Otherwise
            // days are scaled by rankCur / rankTo in long arithmetic and truncated, for example 30
            // days from rank 3 to rank 2 gives 45, and 30 days from rank 2 to rank 3 gives 20.
            int converted = kind == PlanChangeKind.Upgrade || rankCur <= 0 || rankTo <= 0
                ? days : (int)((long)days * rankCur / rankTo);
            BillingPlan planCur = PlanScreenPolicy.SampleOf(cur, _plans);
            BillingPlan planTo = PlanScreenPolicy.SampleOf(family, _plans);
            return new PlanChangePreview
            {
                Kind = kind, FromPlan = cur, ToPlan = family,
                CurrentExpireAtUtc = BillingApi.ParseIsoUtc(_account.ExpireAt) ?? DateTime.UtcNow.AddDays(days),
                RemainingDays = days, ConvertedDays = converted,
                FromDeviceLimit = planCur != null && planCur.DeviceLimit > 0 ? planCur.DeviceLimit : (int?)null,
                ToDeviceLimit = planTo != null && planTo.DeviceLimit > 0 ? planTo.DeviceLimit : (int?)null
            };
        }

        /// <summary>
        /// Static and mutable, so the value is shared by every PaymentForm in the process.
        /// </summary>
        internal static bool EmailDialogEnabled = true;

        /// <summary>
        /// Twelve Russian month names in the genitive case, with index 0 for January.
        /// </summary>
        private static readonly string[] MonthNames = { "января","февраля","марта","апреля","мая","июня",
            "июля","августа","сентября","октября","ноября","декабря" };

        /// <summary>
        /// Any exception from GetPlans is caught and handed to ApplyPlans through OnUi along with
        /// the plans and their source, so the worker itself never throws.
        /// </summary>
        private void LoadPlansWorker(object state)
        {
            List<BillingPlan> plans = null;
            string source = null;
            Exception error = null;
            try { plans = _billing.GetPlans(out source); }
            catch (Exception ex) { error = ex; }
            string captured = source;
            OnUi(new MethodInvoker(() => ApplyPlans(plans, error, captured)));
        }

        /// <summary>
        /// Holds the legal line shown in the payment footer.
        /// </summary>
        private sealed class PayFooter
        {
            public PayLegalLine Legal;
        }

        /// <summary>
        /// A screen requested to open later: none, renewal or upgrade.
        /// </summary>
        private enum PendingOpen
        {
            None = 0,
            Renew = 1,
            Upgrade = 2,
        }

        /// <summary>
        /// The stages the payment form moves through, including the plan pick, email, waiting,
        /// success, My Plan and upgrade screens.
        /// </summary>
        private enum Stage
        {
            Pick = 0,
            Email = 1,
            Waiting = 2,
            Success = 3,
            MyPlan = 4,
            Upgrade = 5,
        }
    }




    /// <summary>
    /// A clickable plan card. On the left it draws a radio ring, the period with an optional badge
    /// and an optional subline. On the right it draws the price, with an optional struck-out full
    /// price before it and an optional total below it.
    /// </summary>
    internal sealed class PaymentPlanRow : Control
    {
        /// <summary>
        /// Applied as the row height in the constructor.
        /// </summary>
        public const int RowHeight = 54;
        public string MonthsText = string.Empty;
        public string PriceText = string.Empty;
        public string TotalText = string.Empty;
        public string FullPriceText = string.Empty;
        public string SubText = string.Empty;
        public string BadgeText = string.Empty;
        public string Code;
        public bool BadgeAccent;
        private bool _hover;
        private bool _selected;

        /// <summary>
        /// Static, so every row shares this one strikethrough font.
        /// </summary>
        private static readonly Font FontStrike = new Font(Brand.FontSmall,
            Brand.FontSmall.Style | FontStyle.Strikeout);

        public PaymentPlanRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Not selectable, so keyboard focus never lands on a row.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Height = RowHeight;
        }

        public bool Selected
        {
            get => _selected;
            // Repaints only when the value actually changes.
            set { if (_selected == value) return; _selected = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The half-pixel inset puts the one-pixel border on the pixel grid instead of blurring
            // it across two pixels.
            RectangleF card = new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f);
            Brand.FillRounded(g, card, 10f, _selected ? Brand.AccentSoft : (_hover ? Brand.Neutral : Brand.Surface));
            Brand.StrokeRounded(g, card, 10f, _selected ? Brand.Accent : Brand.BorderStrong, _selected ? 1.6f : 1f);
            float dpi = Dpi.Factor(this);

            // The ring's left edge is at 13 with a diameter of 15 and the dot's at 16.5 with a
            // diameter of 8, so both centres sit at 20.5 times the scale factor and the dot is
            // concentric.
            float radio = Height / 2f;     // центр кольца по центру строки
            using (Pen ring = new Pen(_selected ? Brand.Accent : Brand.BorderStrong, 1.4f))
                g.DrawEllipse(ring, 13f * dpi, radio - 7.5f * dpi, 15f * dpi, 15f * dpi);
            if (_selected)
                using (SolidBrush fill = new SolidBrush(Brand.Accent))
                    g.FillEllipse(fill, 16.5f * dpi, radio - 4f * dpi, 8f * dpi, 8f * dpi);
            int textLeft = Dpi.Scale(this, 14);
            int pad = Dpi.Scale(this, 10);
            int topY = Dpi.Scale(this, 20);       // первая строка
            int subY = Dpi.Scale(this, 30);   // вторая строка
            int lineH = Dpi.Scale(this, 16);
            int incX = Dpi.Scale(this, 40);     // левый край столбика с периодом
            bool hasSub = !string.IsNullOrEmpty(SubText);
            // With a subline, the first line takes the band from pad to pad plus topY. Without one
            // it takes the full row height and is centred vertically.
            int tTop = hasSub ? pad : 0;
            int tH = hasSub ? topY : Height;
            Size monthSize = TextRenderer.MeasureText(g, MonthsText, Brand.FontBodyBold, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            bool hasDiscount = !string.IsNullOrEmpty(TotalText);
            Size priceSize = TextRenderer.MeasureText(g, PriceText, Brand.FontBodyBold, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            Size totalSize = hasDiscount
                ? TextRenderer.MeasureText(g, TotalText, Brand.FontSmall, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding)
                : Size.Empty;
            // The price chip is as wide as the wider of price and total and is right-aligned at
            // textLeft from the right edge.
            int chipW = Math.Max(priceSize.Width, totalSize.Width);
            int chipL = Width - textLeft - chipW;
            int priceR = chipL;
            // зачёркнутую цену рисуем, только если она не наезжает на столбик с периодом
            Size fullSize = Size.Empty;
            if (!string.IsNullOrEmpty(FullPriceText))
            {
                fullSize = TextRenderer.MeasureText(g, FullPriceText, FontStrike, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // fullRight is actually the left edge of the struck-out price, 6 scaled pixels
                // before the chip. At 100% scale with Width 300 and a chip 60 wide, chipL is 226
                // and a full price 50 wide starts at 170. It is drawn when 170 is at least 40 plus
                // the period width plus 8, and then the period area ends at 170.
                int fullRight = chipL - Dpi.Scale(this, 6) - fullSize.Width;
                if (fullRight >= incX + monthSize.Width + Dpi.Scale(this, 8))
                    priceR = fullRight;
                else fullSize = Size.Empty;
            }
            // With a total below it, the price sits in the top band. Otherwise it is centred over
            // the full height.
            Rectangle chip = hasDiscount
                ? new Rectangle(chipL, pad, chipW, topY)
                : new Rectangle(chipL, 0, chipW, Height);    // без второй строки — по центру вертикали
            TextRenderer.DrawText(g, PriceText, Brand.FontBodyBold, chip, Brand.Text,
                TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (fullSize.Width > 0)
                TextRenderer.DrawText(g, FullPriceText, FontStrike, new Rectangle(priceR, chip.Y, fullSize.Width, chip.Height), Brand.TextMuted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            if (hasDiscount)
                TextRenderer.DrawText(g, TotalText, Brand.FontSmall, new Rectangle(chipL, subY, chipW, lineH), Brand.TextMuted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // A floor of 20 keeps the period rectangle from going to zero or negative width, and
            // the text is cut with an ellipsis.
            int monthW = Math.Max(20, priceR - pad - incX);

            TextRenderer.DrawText(g, MonthsText, Brand.FontBodyBold, new Rectangle(incX, tTop, monthW, tH),
                Brand.Text, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            if (!string.IsNullOrEmpty(BadgeText))
            {
                int badgeH = Dpi.Scale(this, 18);
                Size badgeSize = Brand.PillSize(BadgeText, Brand.FontCaption, badgeH, Dpi.Scale(this, 8), false);
                int badgeLeft = incX + monthSize.Width + Dpi.Scale(this, 8);
                // The badge follows the period text and is left out entirely when it would come
                // within 8 scaled pixels of the price area.
                if (badgeLeft + badgeSize.Width <= priceR - Dpi.Scale(this, 8))
                {
                    int badgeTop = tTop + (tH - badgeH) / 2;
                    Brand.DrawPill(g, new Rectangle(badgeLeft, badgeTop, badgeSize.Width, badgeH),
                        BadgeText, Brand.FontCaption,
                        BadgeAccent ? Brand.Accent : Brand.SuccessSoft,
                        BadgeAccent ? Color.White : Brand.Success, false);
                }
            }
            if (hasSub)
                TextRenderer.DrawText(g, SubText, Brand.FontSmall, new Rectangle(incX, subY, monthW, lineH), Brand.TextMuted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// Hover only changes the card fill, so the card is repainted on enter and leave.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    }




    /// <summary>
    /// A busy indicator that rotates a 96-degree accent arc over a full track ring. It advances 14
    /// degrees every 50 ms, about 280 degrees a second, one turn in roughly 1.3 seconds.
    /// </summary>
    internal sealed class PaymentSpinner : Control
    {
        private readonly System.Windows.Forms.Timer _timer;
        private float _angle;

        public PaymentSpinner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Size = new Size(36, 36);
            BackColor = Brand.Surface;
            _timer = new System.Windows.Forms.Timer { Interval = 50 };
            _timer.Tick += (a, b) => { _angle = (_angle + 14f) % 360f; Invalidate(); };
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // The timer runs only while the control is visible, so a hidden spinner costs no
            // ticks.
            if (Visible) _timer.Start(); else _timer.Stop();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The 2.5 px inset keeps the 3 px pen inside the control's bounds.
            RectangleF box = new RectangleF(2.5f, 2.5f, Width - 5f, Height - 5f);
            using (Pen track = new Pen(Brand.Track, 3f))
                g.DrawEllipse(track, box);
            using (Pen arc = new Pen(Brand.Accent, 3f))
            {
                arc.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                arc.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawArc(arc, box, _angle, 96f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped and disposed with the control so its Tick handler no longer
            // fires.
            if (disposing) { _timer.Stop(); _timer.Dispose(); }
            base.Dispose(disposing);
        }
    }




    /// <summary>Отметка успеха: зелёный круг с галочкой, цветом статуса.</summary>
    internal sealed class PaymentSuccessMark : Control
    {
        /// <summary>
        /// Its size is fixed in pixels here, and the drawing follows whatever size it is given.
        /// </summary>
        public PaymentSuccessMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Size = new Size(56, 56);
            BackColor = Brand.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            using (SolidBrush fill = new SolidBrush(Brand.SuccessSoft))
                g.FillEllipse(fill, 0.5f, 0.5f, Width - 1f, Height - 1f);
            using (Pen check = new Pen(Brand.Success, 3.4f))
            {
                check.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                check.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                check.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                int w = Width, h = Height;
                // The check's points are fractions of the width and height, so the mark keeps its
                // shape at any size.
                g.DrawLines(check, new[] { new PointF(w * 0.30f, h * 0.52f), new PointF(w * 0.44f, h * 0.66f), new PointF(w * 0.71f, h * 0.36f) });
            }
        }
    }




    /// <summary>
    /// Маленькое фирменное окно email: заголовок, строка текста и тело заданной высоты.
    /// </summary>
    internal sealed class PayEmailDialog : DialogShell
    {
        /// <summary>
        /// Takes the body height in current-scale pixels, clamps it to at least 1 and converts it
        /// to design units before ShellLayout. ApplyDesignScale then scales the whole dialog back
        /// to the current DPI.
        /// </summary>
        internal PayEmailDialog(string title, string line, int bodyHeightPx)
        {
            Text = "Sylevik — " + (title ?? string.Empty);
            ShellWidth = 400;
            ShellTitleAlign = DialogTitleAlign.Left;
            ShellOnSurface = true;
            Closable = true;
            EnterPressesPrimary = false;
            ShellTitle = title;
            ShellText = line;
            // высота передана в пикселях текущего масштаба — переводим в единицы раскладки
            SetBodyHeight(Dpi.ToDesign(this, Math.Max(1, bodyHeightPx)));
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Повторная раскладка того же диалога «на месте» — без пересоздания формы.
        /// Высота тела задаётся в пикселях текущего масштаба (см. конструктор).
        /// </summary>
        internal void Relayout(string title, string line, int bodyHeightPx)
        {
            ShellTitle = title;
            ShellText = line;
            SetBodyHeight(Dpi.ToDesign(this, Math.Max(1, bodyHeightPx)));
            ShellLayout();
            // Before the window handle exists, only the shell layout is updated and the window is
            // not moved.
            if (!IsHandleCreated) return;

            Rectangle card = CardRect;
            // When the card already sits at a positive offset inside the window, the dialog is
            // placed over its current bounds unchanged.
            if (card.X > 0 || card.Y > 0) { PlaceOver(Bounds); return; }

            // высота окна по содержимому с отступами, центр по вертикали сохраняется
            int want = (int)Math.Ceiling((ShellContent.Height + Dpi.Scale(this, 32)
                + Dpi.Scale(this, 24)) / DialogShell.MaxHeightShare) + 2;
            int centerY = Top + Height / 2;
            PlaceOver(new Rectangle(Left, centerY - want / 2, Width, want));
        }
    }




    /// <summary>
    /// Stateless rules for polling the account after a payment and for deciding whether it has gone
    /// through.
    /// </summary>
    internal static class PaymentRefreshPolicy
    {
        /// <summary>
        /// The wait between polls, so MaxAttempts of 5 covers about 10 seconds.
        /// </summary>
        public static readonly TimeSpan Pause = TimeSpan.FromSeconds(2);

        /// <summary>Сколько раз опрашивать аккаунт: ~10 секунд.</summary>
        public const int MaxAttempts = 5;

        /// <summary>Возраст ссылок в секундах, после которого они считаются устаревшими.</summary>
        public const int StaleLinksMaxAgeS = 3600;

        /// <summary>Оплата отразилась на аккаунте: он стал активным, срок или лимит трафика выросли.</summary>
        public static bool IsSettled(AccountState before, AccountState now)
        {
            // The account must now be active. If it was not active before, or there is no earlier
            // state, becoming active is enough. Otherwise an expiry later than before, or any
            // expiry where there was none, counts, and so does a higher or newly set traffic
            // limit. An active account with both unchanged is not settled.
            if (now == null || !string.Equals(now.Status, "active", StringComparison.Ordinal)) return false;
            if (before == null || !string.Equals(before.Status, "active", StringComparison.Ordinal)) return true;
            DateTime? beforeExpire = BillingApi.ParseIsoUtc(before.ExpireAt);
            DateTime? nowExpire = BillingApi.ParseIsoUtc(now.ExpireAt);
            if (nowExpire.HasValue && (!beforeExpire.HasValue || nowExpire.Value > beforeExpire.Value)) return true;
            if (now.TrafficLimitGb.HasValue && (!before.TrafficLimitGb.HasValue || now.TrafficLimitGb.Value > before.TrafficLimitGb.Value)) return true;
            return false;
        }

        public static bool ShouldRetry(int attemptsDone, bool settled)
        {
            // attemptsDone counts finished polls, so after the fifth unsettled poll retrying
            // stops.
            return !settled && attemptsDone < MaxAttempts;
        }

        /// <summary>Устаревшие ссылки перезапрашиваются, только если оплата прошла недавно.</summary>
        public static bool LinksNeedRefetch(bool stale, int staleAgeS, int? settledTick, int nowTick)
        {
            // Links are refetched only if they are stale, strictly older than 3600 seconds, and a
            // payment settled within SettledWindow. An age of exactly 3600 does not count.
            if (!stale || staleAgeS <= StaleLinksMaxAgeS) return false;
            return JustSettled(settledTick, nowTick);
        }

        /// <summary>Оплата прошла не раньше окна SettledWindow назад.</summary>
        public static bool JustSettled(int? settledTick, int nowTick)
        {
            return WithinTicks(settledTick, nowTick, SettledWindow);
        }

        /// <summary>Отметка времени в тиках попадает в заданное окно.</summary>
        public static bool WithinTicks(int? sinceTick, int nowTick, TimeSpan window)
        {
            // Ticks are compared with the window in milliseconds. A missing mark or a negative
            // age, where now is before the mark, is false, and the window is half-open, so an age
            // equal to it is outside.
            if (!sinceTick.HasValue) return false;
            int age = nowTick - sinceTick.Value;
            return age >= 0 && age < window.TotalMilliseconds;
        }

        /// <summary>
        /// Ten minutes, 600000 ms in WithinTicks.
        /// </summary>
        public static readonly TimeSpan SettledWindow = TimeSpan.FromMinutes(10);

        /// <summary>Незакрытая оплата и активный непробный аккаунт считаются фактом оплаты.</summary>
        public static bool SettledByFact(bool hadOutstandingPayment, AccountState now)
        {
            // Unlike IsSettled, this ignores expiry and traffic changes. An outstanding payment
            // plus an active account that is not a trial is enough.
            return hadOutstandingPayment && now != null
                && string.Equals(now.Status, "active", StringComparison.Ordinal) && !now.IsTrial;
        }

        /// <summary>Незакрытая оплата: начата не раньше окна OutstandingWindow назад.</summary>
        public static bool IsOutstanding(DateTime? startedUtc, DateTime nowUtc)
        {
            // A missing start time is never outstanding, and exactly 30 minutes after the start no
            // longer counts.
            return startedUtc.HasValue && nowUtc - startedUtc.Value < OutstandingWindow;
        }

        public static readonly TimeSpan OutstandingWindow = TimeSpan.FromMinutes(30);
    }
}
