/*
 * Shows a discounted offer before uninstall and lets the user either pay for one of its terms or
 * go ahead with removal. Build lays out the fixed upper part once in design pixels, and
 * LayoutBottom re-stacks the lower block (email field, plan line, status, buttons) whenever the
 * plan line's text changes. After the window is shown, PlanChangeDoor is asked about plan changes
 * in the background, and its answers come back on the UI thread through OnUi into
 * ApplyPlanChangeAnswer. Accept validates the input and may pause until a plan answer arrives,
 * which then replays Accept. It creates the payment on a pool thread, and FinishPayment opens the
 * browser and closes the form with OK. _payInProgress is the shared flag that blocks selection,
 * decline and repeat presses while work is pending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;
using LineIcons = Sylevik.App.Ui.LineIcons;

namespace Sylevik.App
{
    /// <summary>
    /// Предложение перед удалением: сроки со скидкой и две кнопки — принять или всё равно удалить.
    /// Скидка — это новая цена, а не процент от витрины; на экран уходит то, что прислал сервер.
    /// </summary>
    internal sealed class RetentionForm : Form
    {
        /// <summary>
        /// All sizes below are design pixels at 96 DPI; S converts them to real pixels once the
        /// handle exists.
        /// </summary>
        private const int WindowWidth = 460;
        private const int Pad = 24;
        /// <summary>
        /// Content width between the side paddings: 460 − 2 × 24 = 412.
        /// </summary>
        private const int Inner = WindowWidth - Pad * 2;
        private const int TitleHeight = 30;
        private const int TitleGap = 8;
        private const int BodyLineHeight = 19;
        private const int BodyGap = 16;
        private const int RowGap = 8;
        private const int ListGap = 24;
        private const int ButtonHeight = 44;
        private const int ButtonGap = 8;
        private const int QuietHeight = 36;
        /// <summary>
        /// BestPeriods keeps only this many terms after sorting, so the offer's extra periods never
        /// get a row.
        /// </summary>
        private const int MaxRows = 4;

        /// <summary>Почта уже принадлежит другому аккаунту.</summary>
        internal const string OwnedEmailText =
            "На эту почту уже есть аккаунт — войдите в программе и оплатите в «Тарифах».";

        /// <summary>Предложение принято и страница оплаты открыта.</summary>
        public bool Accepted { get; private set; }

        /// <summary>
        /// Offer, its Title and its Periods are read without null checks in Build and elsewhere, so
        /// the offer must carry a non-null Offer.
        /// </summary>
        private readonly RetentionOffer _retention;
        private readonly BillingApi _billing;
        private readonly AuthApi _auth;
        private readonly string _clientToken;
        /// <summary>
        /// Called with an event name and the offer's campaign id; the constructor replaces null
        /// with an empty delegate.
        /// </summary>
        private readonly Action<string, string> _track;
        private readonly bool _emailRequired;
        /// <summary>
        /// Cards in the order BestPeriods returned; SelectPeriod walks them to move the highlight.
        /// </summary>
        private readonly List<TermCard> _rows = new List<TermCard>();

        private Label _statusLabel;
        private FlatButton _acceptButton;
        private FlatButton _declineButton;
        private TextBox _emailBox;
        private LabeledField _emailField;
        /// <summary>
        /// PayCode of the chosen term, first set to the top row; it stays null when the offer has
        /// no periods, and then Accept only shows the generic failure.
        /// </summary>
        private string _selectedCode;
        /// <summary>
        /// True while a payment is being created or Accept is waiting for a plan answer;
        /// SelectPeriod, Decline and Accept all return early while it is set.
        /// </summary>
        private bool _payInProgress;
        /// <summary>
        /// Design-pixel y where the lower block starts, recorded in Build and scaled in
        /// LayoutBottom.
        /// </summary>
        private int _bottomTop;

        // Вопрос о тарифе: тянется отдельно, окно не ждёт; сервер не ответил — строки тарифа нет.
        private PlanChangeDoor _planDoor;
        private Label _planLineLabel;
        private string _planLineShown; // строка, чья высота уже учтена в раскладке
        /// <summary>
        /// Set by PlanStepAtPay when Accept had to wait; together with the family and the line seen
        /// before the press, it lets ApplyPlanChangeAnswer resume that one payment.
        /// </summary>
        private bool _payAfterPlanAnswer;
        private string _payAfterPlanFamily;
        private string _payAfterPlanLineBefore;
        /// <summary>
        /// One-shot hand-off from ApplyPlanChangeAnswer to Accept, so the replayed call compares
        /// against the line the user saw before the first press, not the line shown now.
        /// </summary>
        private bool _replayFromWait;
        private string _replayLineBefore;

        /// <summary>
        /// Variant without the email step and without AuthApi.
        /// </summary>
        public RetentionForm(RetentionOffer retention, BillingApi billing, string clientToken,
            Action<string, string> track)
            : this(retention, billing, clientToken, track, auth: null, emailRequired: false)
        {
        }

        public RetentionForm(RetentionOffer retention, BillingApi billing, string clientToken,
            Action<string, string> track, AuthApi auth, bool emailRequired)
        {
            _retention = retention;
            _billing = billing;
            _clientToken = clientToken;
            _track = track ?? delegate { };
            _auth = auth;
            _emailRequired = emailRequired;
            // Build places everything at design size before ApplyDesignScale runs, which is why S
            // returns values unscaled until the handle exists.
            Build();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Окно без сервера — для превью.</summary>
        internal static RetentionForm CreateForPreview(string state)
        {
            // Fixed preview data: each term costs 30 % of its full price, e.g. 5400 → 1620 for
            // twelve months.
            var offer = new OfferInfo
            {
                CampaignId = "preview", OfferToken = "preview",
                Title = "Останьтесь — 70 % на любой тариф",
                Text = "Это предложение мы делаем один раз. Скидка действует трое суток и работает "
                    + "на любом тарифе и любом сроке.",
                DiscountPercent = 70, ValidUntilUtc = DateTime.UtcNow.AddDays(3),
            };
            offer.Periods.Add(new OfferPeriod { PayCode = "personal_12m", PeriodCode = "12m",
                PlanTitle = "Личная", FullRub = 5400, OfferRub = 1620 });
            offer.Periods.Add(new OfferPeriod { PayCode = "personal_6m", PeriodCode = "6m",
                PlanTitle = "Личная", FullRub = 3240, OfferRub = 972 });
            offer.Periods.Add(new OfferPeriod { PayCode = "personal_1m", PeriodCode = "1m",
                PlanTitle = "Личная", FullRub = 600, OfferRub = 180 });
            var retention = new RetentionOffer
            {
                Available = true, Offer = offer, AcceptLabel = "Забрать скидку",
                DeclineLabel = "Всё равно удалить", AutoRenew = false,
            };
            // The state string is trimmed and compared case-insensitively; null or any other value
            // gives the plain window.
            bool emailRequired = string.Equals((state ?? string.Empty).Trim(), "email",
                StringComparison.OrdinalIgnoreCase);
            bool planLine = string.Equals((state ?? string.Empty).Trim(), "plan",
                StringComparison.OrdinalIgnoreCase);
            if (planLine)
            {
                // Второй тариф в оферте — иначе строки быть не может: дверь знает только то, что
                // видно в списке, и про чужой тариф не спрашивает.
                offer.Periods.Add(new OfferPeriod { PayCode = "family_1m", PeriodCode = "1m",
                    PlanTitle = "Семейная", FullRub = 1200, OfferRub = 360 });
            }
            // With no billing and no token, LookUpPlanChange does nothing, and pressing accept
            // only shows the failure status.
            var form = new RetentionForm(retention, billing: null, clientToken: null, track: null,
                auth: null, emailRequired: emailRequired);
            if (planLine)
            {
                form.PreviewPlanChange("personal", new PlanChangePreview
                {
                    Kind = PlanChangeKind.Downgrade, FromPlan = "family",
                    ToPlan = "personal",
                    CurrentExpireAtUtc = DateTime.UtcNow.AddDays(23), RemainingDays = 23,
                    ConvertedDays = 46, FromDeviceLimit = 10, ToDeviceLimit = 2,
                });
            }
            return form;
        }

        /// <summary>Подставить ответ о смене тарифа в превью (сервера там нет).</summary>
        internal void PreviewPlanChange(string family, PlanChangePreview answer)
        {
            // Builds the door locally and inserts the answer directly, then re-lays out so the
            // plan line appears without any server call.
            if (_planDoor == null) _planDoor = new PlanChangeDoor(account: null);
            _planDoor.Learn(_retention.Offer);
            _planDoor.Put(family, answer);
            LayoutBottom();
        }

        private void Build()
        {
            Text = "Sylevik";
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            DoubleBuffered = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            // TopMost keeps the offer above other windows.
            TopMost = true;
            BackColor = Brand.Bg;
            Font = Brand.FontBody;

            // Running design-pixel top for each element placed below.
            int y = Pad;
            Label title = MakeLabel(_retention.Offer.Title, Brand.FontHeadlineSmall, Brand.Text,
                new Rectangle(Pad, y, Inner, TitleHeight));
            title.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(title);
            y += TitleHeight + TitleGap;

            string bodyText = _retention.Offer.Text ?? string.Empty;
            if (bodyText.Length > 0)
            {
                // The body height comes from the MeasureLines estimate, e.g. 120 characters → 3
                // lines → 57 px.
                int lines = MeasureLines(bodyText);
                Label body = MakeLabel(bodyText, Brand.FontBody, Brand.TextMuted,
                    new Rectangle(Pad, y, Inner, BodyLineHeight * lines));
                body.TextAlign = ContentAlignment.TopCenter;
                Controls.Add(body);
                y += BodyLineHeight * lines + BodyGap;
            }
            else
            {
                // With no body text, an extra title gap stands in for the missing block.
                y += TitleGap;
            }

            // Each row is 56 design pixels tall plus RowGap, and the first row (best per-month
            // price) starts selected.
            var periods = BestPeriods();
            for (int i = 0; i < periods.Count; i++)
            {
                OfferPeriod period = periods[i];
                var row = new TermCard
                {
                    Bounds = new Rectangle(Pad, y, Inner, 56), RowMode = true,
                };
                row.Apply(RowModel(period, i == 0));
                string code = period.PayCode;
                // The code is copied into a per-iteration local so each card's handler selects its
                // own term.
                row.Picked += delegate { SelectPeriod(code); };
                Controls.Add(row);
                _rows.Add(row);
                if (i == 0) _selectedCode = code;
                y += 56 + RowGap;
            }
            // Swaps the trailing row gap for the larger list gap: the last 8 px become 24.
            y += ListGap - RowGap;

            // Everything from here down is positioned by LayoutBottom, so the bounds given below
            // are only initial values.
            _bottomTop = y;
            if (_emailRequired)
            {
                _emailField = new LabeledField
                {
                    Label = "Укажите почту — на неё придут чек и доступ к аккаунту",
                    Glyph = LineIcons.Glyph.Mail,
                    OnDialog = true, BackColor = Brand.Bg,
                    Bounds = new Rectangle(Pad, y, Inner, 60),
                };
                _emailBox = _emailField.Box;
                // Caps typed input at 254 characters.
                _emailBox.MaxLength = 254;
                Controls.Add(_emailField);
            }
            _planLineLabel = MakeLabel(string.Empty, Brand.FontSmall, Brand.TextMuted,
                new Rectangle(Pad, y, Inner, BodyLineHeight));
            _planLineLabel.TextAlign = ContentAlignment.TopCenter;
            _planLineLabel.Visible = false;
            Controls.Add(_planLineLabel);
            _statusLabel = MakeLabel(string.Empty, Brand.FontSmall, Brand.Danger,
                new Rectangle(Pad, y, Inner, BodyLineHeight));
            // With the email field, the status label gets 38 px (two body lines) in LayoutBottom,
            // so validation text is top-aligned there.
            _statusLabel.TextAlign = _emailRequired ? ContentAlignment.TopCenter : ContentAlignment.MiddleCenter;
            Controls.Add(_statusLabel);

            _acceptButton = new FlatButton
            {
                Kind = FlatButtonKind.Primary, Font = Brand.FontButton, Text = AcceptText(),
                Bounds = new Rectangle(Pad, y, Inner, ButtonHeight), BackColor = Brand.Bg,
            };
            _acceptButton.Click += delegate { Accept(); };
            Controls.Add(_acceptButton);

            _declineButton = new FlatButton
            {
                Kind = FlatButtonKind.Quiet, Text = _retention.DeclineLabel,
                Bounds = new Rectangle(Pad, y, Inner, QuietHeight), BackColor = Brand.Bg,
            };
            _declineButton.Click += delegate { Decline(); };
            Controls.Add(_declineButton);

            // Runs before the handle exists, so S returns design values here.
            LayoutBottom();
        }

        // Размеры — в пикселях при реальном DPI.
        private int S(int value)
        {
            // Before the handle is created, the form is still at design size, so values pass
            // through unchanged.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void LayoutBottom()
        {
            // Stacks the lower block from _bottomTop and sets the window height from the result.
            // With no email and no plan line, it comes to status 19 + 4 + accept 44 + 8 + decline
            // 36, then 24 padding.
            int x = S(Pad);
            int w = S(Inner);
            int y = S(_bottomTop);
            if (_emailRequired)
            {
                _emailField.SetBounds(x, y, w, S(60));
                y += S(60 + 8);
            }
            // Строка тарифа: показывается только после ответа сервера, и её высота
            // считается по тексту.
            string planLine = PlanLineText();
            bool planLineShown = !string.IsNullOrEmpty(planLine);
            // Records which line is on screen; RelayoutPlanLineIfChanged compares against it, and
            // Accept passes it on as the line the user saw.
            _planLineShown = planLineShown ? planLine : null;
            _planLineLabel.Text = planLineShown ? planLine : string.Empty;
            _planLineLabel.Visible = planLineShown;
            if (planLineShown)
            {
                // Height is measured for the scaled width, so a long line wraps into as many rows
                // as it needs.
                int h = ContentView.MeasureTextFor(this, planLine, Brand.FontSmall, w);
                _planLineLabel.SetBounds(x, y, w, h);
                y += h + S(8);
            }
            int statusHeight = S(_emailRequired ? 38 : BodyLineHeight);
            _statusLabel.SetBounds(x, y, w, statusHeight);
            y += statusHeight + S(4);
            _acceptButton.SetBounds(x, y, w, S(ButtonHeight));
            y += S(ButtonHeight + ButtonGap);
            _declineButton.SetBounds(x, y, w, S(QuietHeight));
            y += S(QuietHeight);
            ClientSize = new Size(S(WindowWidth), y + S(Pad));
        }

        /// <summary>
        /// The accept label gets the chosen term's discounted price appended; with nothing selected
        /// it is the bare label.
        /// </summary>
        private string AcceptText()
        {
            OfferPeriod selected = SelectedPeriod();
            return selected == null
                ? _retention.AcceptLabel
                : _retention.AcceptLabel + " · " + PaymentForm.FormatRub(selected.OfferRub);
        }

        /// <summary>
        /// The struck-through full price is shown only when it is higher than the offer price.
        /// </summary>
        private static TermCardModel RowModel(OfferPeriod period, bool selected)
        {
            return new TermCardModel
            {
                Code = period.PayCode,
                Months = MonthsOf(period),
                Title = PaymentForm.MonthsLabel(MonthsOf(period)),
                Figure = PaymentForm.FormatRub(period.OfferRub),
                Strike = period.FullRub > period.OfferRub ? PaymentForm.FormatRub(period.FullRub) : string.Empty,
                Sub = period.PlanTitle ?? string.Empty,
                Selected = selected,
            };
        }

        /// <summary>Сроки по убыванию выгоды, не больше <see cref="MaxRows"/> — сколько вместится
        /// без прокрутки.</summary>
        private List<OfferPeriod> BestPeriods()
        {
            // Sorts a copy, so the offer's own Periods order stays untouched.
            var list = new List<OfferPeriod>(_retention.Offer.Periods);
            list.Sort(delegate(OfferPeriod a, OfferPeriod b)
            {
                // Cheapest per month first, with ties going to the longer term. The preview gives
                // 1620/12 = 135, 972/6 = 162 and 180/1 = 180, so the order is 12m, 6m, 1m.
                int byMonth = PerMonth(a).CompareTo(PerMonth(b));
                return byMonth != 0 ? byMonth : MonthsOf(b).CompareTo(MonthsOf(a));
            });
            if (list.Count > MaxRows) list.RemoveRange(MaxRows, list.Count - MaxRows);
            return list;
        }

        private static int PerMonth(OfferPeriod period)
        {
            int months = MonthsOf(period);
            // Integer division; a term with unknown months is ranked by its whole price.
            return months > 0 ? period.OfferRub / months : period.OfferRub;
        }

        /// <summary>Срок в месяцах из кода PeriodCode ("12m"); 0, если не разобрать.</summary>
        internal static int MonthsOf(OfferPeriod period)
        {
            if (period == null || string.IsNullOrEmpty(period.PeriodCode)) return 0;
            int value;
            // All trailing m/M characters are stripped, so "12m" parses to 12, while "m" or "abc"
            // fail to parse and give 0.
            string digits = period.PeriodCode.Trim().TrimEnd('m', 'M');
            return int.TryParse(digits, out value) && value > 0 ? value : 0;
        }

        private OfferPeriod SelectedPeriod()
        {
            // Searches every offered period, not only the shown rows; with duplicate PayCodes, the
            // first one wins.
            foreach (OfferPeriod period in _retention.Offer.Periods)
            {
                if (string.Equals(period.PayCode, _selectedCode, StringComparison.Ordinal)) return period;
            }
            return null;
        }

        private void SelectPeriod(string code)
        {
            // Re-picking the current term or picking during payment changes nothing.
            if (_payInProgress || string.Equals(_selectedCode, code, StringComparison.Ordinal)) return;
            _selectedCode = code;
            foreach (TermCard row in _rows)
            {
                TermCardModel model = row.Model;
                // The row's own model is updated in place and re-applied, so only the Selected
                // flag changes.
                model.Selected = string.Equals(model.Code, code, StringComparison.Ordinal);
                row.Apply(model);
            }
            _acceptButton.Text = AcceptText();
            // Другой срок — возможно, другая строка тарифа.
            RelayoutPlanLineIfChanged();
        }

        private void Decline()
        {
            // Declining during payment is ignored, because the button may be mid-request.
            if (_payInProgress) return;
            _track("uninstall_offer_declined", _retention.Offer.CampaignId);
            Accepted = false;
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ---------------------------------------------------------------------- оплата

        private void Accept()
        {
            // Строка тарифа, которую человек видел до нажатия (или до ожидания ответа сервера).
            string lineBeforePay = _replayFromWait ? _replayLineBefore : _planLineShown;
            // The replay flags are cleared at once, so only the resumed call uses the saved line;
            // any later manual press compares against the current line.
            _replayFromWait = false;
            _replayLineBefore = null;
            if (_payInProgress) return;
            OfferPeriod period = SelectedPeriod();
            // Preview windows and forms without a token end here.
            if (period == null || _billing == null || string.IsNullOrEmpty(_clientToken))
            {
                SetStatus("Не получилось создать платёж. Попробуйте позже.");
                return;
            }
            // Почта доступа: без верной почты оплату не начинаем.
            string email = null;
            if (_emailRequired)
            {
                // The address format is checked locally first; AuthApi is needed only once the
                // address passes, and the text is normalized only then.
                AuthApi.EmailProblem problem = AuthApi.CheckEmail(_emailBox == null ? null : _emailBox.Text);
                if (problem != AuthApi.EmailProblem.None)
                {
                    SetStatus(problem == AuthApi.EmailProblem.Empty
                        ? "Укажите почту — на неё придут чек и доступ к аккаунту"
                        : AuthApi.EmailProblemText(problem));
                    return;
                }
                if (_auth == null)
                {
                    SetStatus("Не получилось создать платёж. Попробуйте позже.");
                    return;
                }
                email = AuthApi.NormalizeEmail(_emailBox.Text);
            }
            // Шаг смены тарифа до платежа; null — ждём ответа сервера, оплата продолжится сама.
            PlanChangeStep? planStep = PlanStepAtPay(period, lineBeforePay);
            // Null means the answer is still pending, and ApplyPlanChangeAnswer will call Accept
            // again. ShowLine means the plan line changed since the user last saw it, so they must
            // read it and press again.
            if (!planStep.HasValue || planStep.Value == PlanChangeStep.ShowLine) return; // ждём ответа или сначала показываем строку
            // This confirmation is asked before any UI is locked; declining it leaves the form
            // unchanged.
            if (!PaymentForm.ConfirmRepeatPay(this, false, null)) return;
            bool downgradeConfirmed = planStep.Value == PlanChangeStep.Confirm;
            // For a Confirm step, the door shows its downgrade question for this term's family,
            // and refusing stops before anything is sent.
            if (downgradeConfirmed && !_planDoor.ConfirmDowngrade(this, FamilyOfPeriod(period))) return;
            _track("uninstall_offer_taken", _retention.Offer.CampaignId);
            // The controls are locked before the worker starts; FinishPayment is the only place on
            // this path that unlocks them.
            _payInProgress = true;
            _acceptButton.Busy = true;
            _acceptButton.Text = "Создаём платёж…";
            _declineButton.Enabled = false;
            if (_emailBox != null) _emailBox.Enabled = false;
            SetStatus(string.Empty);

            // Values the worker needs are copied into locals before queuing.
            string code = period.PayCode;
            string family = FamilyOfPeriod(period);
            OfferInfo offer = _retention.Offer;
            bool autoRenew = _retention.AutoRenew;
            string token = _clientToken;
            // The pool thread first settles the email if one was entered, then requests the
            // payment; every outcome, success or failure, is posted back to FinishPayment.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string url = null, failure = null;
                PlanChangePreview planChange = null;
                try
                {
                    if (email != null)
                    {
                        // Почта привязывается перед платежом.
                        failure = SettleEmail(token, email);
                        // An email problem ends the attempt without a payment request and with no
                        // downgrade marked as confirmed.
                        if (failure != null) { OnUi(delegate { FinishPayment(null, failure, null, null, downgradeConfirmed: false); }); return; }
                    }
                    PayResponse response = _billing.PayWithOffer(token, code, autoRenew, offer, false);
                    url = response == null ? null : response.ConfirmationUrl;
                    planChange = response == null ? null : response.PlanChange;
                    // A response without a confirmation URL counts as a failure.
                    if (string.IsNullOrEmpty(url)) failure = "Сервер не дал страницу оплаты.";
                }
                catch (ApiException ex)
                {
                    // Only the HTTP status code goes to the log.
                    AppLog.Write("retention_pay_fail http=" + ex.StatusCode);
                    // Платёж уже в работе — текст из общей политики; иначе своя строка.
                    failure = PayRefusalPolicy.InProgressText(ex) ?? "Не получилось создать платёж. Попробуйте позже.";
                }
                catch (Exception ex)
                {
                    AppLog.Write("retention_pay_fail " + ex.GetType().Name);
                    failure = "Не получилось создать платёж. Проверьте интернет.";
                }
                // Results are copied into separate locals captured by the UI callback.
                string openUrl = url, problem = failure;
                PlanChangePreview change = planChange;
                OnUi(delegate { FinishPayment(openUrl, problem, change, family, downgradeConfirmed); });
            });
        }

        /// <summary>Проверяет почту до оплаты: чужая — отказ, новая — привязывается, своя — остаётся.
        /// null — можно платить.</summary>
        private string SettleEmail(string token, string email)
        {
            // Runs on the worker thread. A missing answer, an undeliverable address or an address
            // owned by another account each return a message. Otherwise a new address is claimed,
            // the email is saved locally, and null allows payment.
            EmailCheck check = _auth.CheckEmail(token, email);
            if (check == null) return "Не получилось создать платёж. Попробуйте позже.";
            if (!check.Deliverable)
            {
                AppLog.Write("retention_email_undeliverable");
                return "Письмо на этот адрес не дойдёт — проверьте домен почты.";
            }
            if (check.Exists && !check.Mine)
            {
                AppLog.Write("retention_email_taken — оплата из программы");
                return OwnedEmailText;
            }
            if (!check.Exists) _auth.ClaimEmail(token, email);
            // A failure to save the address is only logged and does not block payment.
            try { AppSettings.AccountEmail = email; } catch (Exception ex) { AppLog.Write("retention_email_save_fail " + ex.GetType().Name); }
            AppLog.Write(check.Exists ? "retention_email_mine" : "retention_email_claimed");
            return null;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Started after the window is shown, so the handle exists and OnUi can post answers.
            LookUpPlanChange();
        }

        /// <summary>Спрашивает сервер о смене тарифа по всем тарифам окна сразу. Окно не ждёт
        /// ответа: строка тарифа доедет сама.</summary>
        private void LookUpPlanChange()
        {
            if (_billing == null || string.IsNullOrEmpty(_clientToken)) return; // превью, сервера нет
            if (_planDoor == null) _planDoor = new PlanChangeDoor(account: null);
            var families = _planDoor.Learn(_retention.Offer);
            // Both callbacks run through OnUi, so door actions and ApplyPlanChangeAnswer execute
            // on the UI thread.
            _planDoor.Ask(_billing, _clientToken, families,
                (MethodInvoker action) => OnUi(delegate { action(); }),
                ApplyPlanChangeAnswer);
        }

        private string FamilyOfPeriod(OfferPeriod period)
        {
            // An empty string when the offer cannot map the period to a code; PlanStepAtPay then
            // skips the plan check.
            return PaymentForm.FamilyOf(PlanChangeDoor.CodeOf(_retention.Offer, period) ?? string.Empty);
        }

        /// <summary>Строка тарифа под текущий выбор срока; null — пока ответа нет.</summary>
        private string PlanLineText()
        {
            OfferPeriod period = SelectedPeriod();
            // Null while there is no door or no selection; otherwise the door's line for the
            // chosen term's family.
            return _planDoor == null || period == null ? null : _planDoor.LineFor(FamilyOfPeriod(period));
        }

        /// <summary>Строка тарифа изменилась — раскладку перемерить.</summary>
        private void RelayoutPlanLineIfChanged()
        {
            string line = PlanLineText();
            // An empty line is treated as null to match how LayoutBottom stores _planLineShown.
            if (!string.Equals(string.IsNullOrEmpty(line) ? null : line, _planLineShown, StringComparison.Ordinal))
            {
                LayoutBottom();
            }
        }

        /// <summary>
        /// Ответ сервера по тарифу: если оплата ждала именно его — продолжить её,
        /// иначе обновить строку тарифа.
        /// </summary>
        private void ApplyPlanChangeAnswer(string family)
        {
            // Answers can arrive after the form has closed.
            if (IsDisposed) return;
            // Only the answer for the family Accept was waiting on resumes payment. The busy state
            // is cleared first because Accept returns early while _payInProgress is set.
            if (_payAfterPlanAnswer && string.Equals(_payAfterPlanFamily, family, StringComparison.Ordinal))
            {
                _payAfterPlanAnswer = false;
                _payAfterPlanFamily = null;
                _payInProgress = false;
                _acceptButton.Busy = false;
                _acceptButton.Text = AcceptText();
                _declineButton.Enabled = true;
                _replayFromWait = true;
                _replayLineBefore = _payAfterPlanLineBefore;
                _payAfterPlanLineBefore = null;
                Accept();
                return;
            }
            // Any other answer may only change the line under the current term.
            RelayoutPlanLineIfChanged();
        }

        /// <summary>
        /// Шаг до оплаты. null — ответа сервера ещё нет: кнопка занята, оплата продолжится
        /// после ответа.
        /// </summary>
        private PlanChangeStep? PlanStepAtPay(OfferPeriod period, string lineBefore)
        {
            // Without a door, a server or a known family, there is nothing to check, so payment
            // goes ahead.
            string family = FamilyOfPeriod(period);
            if (_planDoor == null || _billing == null || string.IsNullOrEmpty(_clientToken)
                || string.IsNullOrEmpty(family))
            {
                return PlanChangeStep.Pay;
            }
            // Asks now for this family if it was never asked, so the wait below always has a
            // request behind it.
            if (!_planDoor.Asked(family))
            {
                _planDoor.Ask(_billing, _clientToken, new[] { family },
                    (MethodInvoker action) => OnUi(delegate { action(); }), ApplyPlanChangeAnswer);
            }
            // The UI is locked the same way as during payment, and the null result tells Accept to
            // stop until ApplyPlanChangeAnswer calls it again.
            if (_planDoor.Waiting(family))
            {
                // Ответ ещё в пути: держим кнопку занятой и продолжим, когда он придёт.
                _payAfterPlanAnswer = true;
                _payAfterPlanFamily = family;
                _payAfterPlanLineBefore = lineBefore;
                _payInProgress = true;
                _acceptButton.Busy = true;
                _acceptButton.Text = "Создаём платёж…";
                _declineButton.Enabled = false;
                return null;
            }
            // Refreshing before Step puts any newly arrived line on screen while Step compares it
            // with the one seen before the press.
            RelayoutPlanLineIfChanged(); // строка под выбранный тариф, если обновилась
            PlanChangeStep step = _planDoor.Step(family, lineBefore);
            if (step == PlanChangeStep.ShowLine)
            {
                AppLog.Write(PlanChangePolicy.LineFirstLogLine(_planDoor.Kind(family)));
            }
            return step;
        }

        /// <summary>
        /// Подтверждение понижения тарифа по ответу на платёж; false — человек передумал.
        /// </summary>
        private bool ConfirmDowngradeAfterPay(string family, PlanChangePreview fromPay)
        {
            // A door may be missing here in preview or when no lookup ran, so one is created to
            // show the dialog.
            if (_planDoor == null)
            {
                _planDoor = new PlanChangeDoor(account: null);
                _planDoor.Learn(_retention.Offer);
            }
            if (_planDoor.ConfirmDowngradeAfterPay(this, family, fromPay)) return true;
            // On refusal, the payment's plan answer is stored so the plan line reflects it, and
            // false makes FinishPayment skip the browser.
            _planDoor.Remember(family, fromPay);
            RelayoutPlanLineIfChanged();
            return false;
        }
        private void FinishPayment(string url, string failure, PlanChangePreview fromPay, string family,
            bool downgradeConfirmed)
        {
            // Runs on the UI thread and always unlocks the controls first, so a failure leaves the
            // form ready to retry.
            _payInProgress = false;
            _acceptButton.Busy = false;
            _acceptButton.Text = AcceptText();
            _declineButton.Enabled = true;
            if (_emailBox != null) _emailBox.Enabled = true;
            if (failure != null)
            {
                SetStatus(failure);
                return;
            }
            string payLog = PlanChangePolicy.PayLogLine(fromPay);
            if (payLog != null) AppLog.Write(payLog);
            // The policy decides from the payment's plan answer, the earlier confirmation and the
            // presence of a URL whether a downgrade question is still needed.
            if (PlanChangePolicy.ConfirmAfterPay(fromPay, downgradeConfirmed, !string.IsNullOrEmpty(url))
                && !ConfirmDowngradeAfterPay(family, fromPay)) return; // оплаты не было — браузер не звать
            // The form reports acceptance even when no launch attempt succeeds; OpenBrowser only
            // logs that case.
            OpenBrowser(url);
            Accepted = true;
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Открывает страницу оплаты по плану запуска: варианты пробуются по очереди,
        /// пока один не запустится.
        /// </summary>
        private static void OpenBrowser(string url)
        {
            // Attempts from the plan are tried in order until one starts. A failed as-user launch
            // or any thrown exception moves on to the next attempt, and only the final outcome is
            // logged.
            PaymentOpenPlan plan = PaymentPageOpen.PlanFor(url, DefaultBrowser.Kind(), BrowserExtensionsPage.ExecutablePath);
            if (plan.Kind == PaymentOpenPlanKind.NoUsableBrowser)
            {
                AppLog.Write("retention_pay_open_skip browser=" + plan.DefaultBrowser + " alt=none");
                return;
            }
            var attempts = plan.Attempts;
            for (int i = 0; i < attempts.Count; i++)
            {
                try
                {
                    BrowserLaunch launch = attempts[i];
                    if (launch.RunAsUser)
                    {
                        string launchError;
                        if (!UserProcessLaunch.StartAsDesktopUser(launch.FileName, launch.Arguments, out launchError))
                        {
                            AppLog.Write("retention_pay_open_fail attempt=" + (i + 1) + " as_user " + launchError);
                            continue;
                        }
                    }
                    else
                    {
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = launch.FileName,
                            Arguments = launch.Arguments ?? string.Empty,
                            UseShellExecute = launch.UseShellExecute,
                        });
                    }
                    // Success on the first attempt is logged as ok; success on a later one is
                    // logged as shell with its attempt number.
                    AppLog.Write((i == 0 ? "retention_pay_open_ok attempt=1" : "retention_pay_open_shell attempt=" + (i + 1))
                        + " browser=" + plan.DefaultBrowser
                        + (plan.ChosenBrowser == null ? string.Empty : " use=" + plan.ChosenBrowser));
                    return;
                }
                catch (Exception) { }
            }
            AppLog.Write("retention_pay_open_fail browser=" + plan.DefaultBrowser);
        }

        private void SetStatus(string text)
        {
            if (_statusLabel != null) _statusLabel.Text = text ?? string.Empty;
        }

        private void OnUi(Action action)
        {
            // Actions are dropped if the form is disposed or has no handle yet. BeginInvoke posts
            // without waiting, and its exceptions, such as when the handle goes away between the
            // check and the call, are swallowed.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke((MethodInvoker)delegate { action(); }); }
            catch (Exception) { }
        }

        private static Label MakeLabel(string text, Font font, Color color, Rectangle bounds)
        {
            // UseMnemonic is off so an ampersand in server text shows literally.
            return new Label
            {
                Text = text ?? string.Empty, Font = font, ForeColor = color,
                BackColor = Color.Transparent, Bounds = bounds, AutoSize = false,
                UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
            };
        }

        /// <summary>Примерное число строк текста в ширину окна, от 1 до 8.</summary>
        internal static int MeasureLines(string text)
        {
            // Assumes about 52 characters per line, rounds up and clamps to 1–8: 120 characters
            // give (120 + 51) / 52 = 3, and 500 characters give 10, capped to 8. Empty text
            // returns 0.
            if (string.IsNullOrEmpty(text)) return 0;
            int perLine = 52;
            int lines = (text.Length + perLine - 1) / perLine;
            return System.Math.Max(1, System.Math.Min(8, lines));
        }
    }
}
