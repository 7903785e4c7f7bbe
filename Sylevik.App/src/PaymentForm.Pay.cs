/*
 * Turns a plan click into a payment on the billing server, opens its confirmation page in a
 * browser and polls the payment until it succeeds, is cancelled or the wait deadline passes.
 * BeginPay does the server work on a thread-pool worker. It first tries to continue a
 * still-pending payment for the same plan; otherwise it optionally claims and re-reads a showcase
 * offer, creates the payment and reads back the amount the server will charge. Results come back
 * to the UI thread through OnUi. There ApplyPayResponse sorts failures into email-step,
 * offer-rejection, refusal-with-hold and plain-flash cases, or records the payment, settles any
 * price difference and calls EnterWaiting. EnterWaiting switches to the waiting stage, starts the
 * poll timer and then launches the page. Each poll tick queues at most one status request, and a
 * worker's answer is dropped once the stage or the current payment id has moved on.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Checkout: plans and prices; paying opens the secure payment page and
    /// waits there — we poll the payment until it succeeds, is cancelled or
    /// times out.
    /// </summary>
    public sealed partial class PaymentForm : Form
    {
        /// <summary>
        /// True only when the server reported an amount and it differs from the shown one; null
        /// means the amount is unknown, not changed. Example: shown 990 with server null gives
        /// false, with server 890 gives true.
        /// </summary>
        public static bool PriceChanged(int shownRub, int? serverRub)
        {
            return serverRub.HasValue && serverRub.Value != shownRub;
        }

        public static string PriceChangedText(int shownRub, int serverRub)
        {
            // Both amounts go through FormatRub, so the sentence reads in the same format as the
            // rest of the checkout.
            return "Было " + FormatRub(shownRub) + ", стало " + FormatRub(serverRub) + ".";
        }

        public static string PayLabel(int priceRub)
        {
            return KassaTexts.PayLabel(priceRub);
        }

        private void BeginPay()
        {

            var plan = SelectedPlan();
            // A click does nothing without a selected plan, before the plans came from the server,
            // while a pay is already running, or while a hold from a refused attempt is active.
            if (plan == null || !_plansFromServer || _payInProgress || PayHeld())
            {
                return;   // the activation hold: a refused attempt's wait
                          // must stay honoured even when nothing re-rendered
            }
            int shownRub;
            // shownRub is the price the user saw, offer price or not. It is compared with the
            // server's amount once the payment exists.
            bool discounted = TryOfferPrice(plan, out shownRub);
            // The offer is taken at click time, so the worker claims the offer the user actually
            // saw even if _showcaseOffer changes meanwhile.
            OfferInfo offerAtClick = _showcaseOffer;

            // Set before the work is queued so a second click hits the guard above. Each worker
            // exit clears it again on the UI thread: in ApplyPayResponse, ClaimNeedsEmailStep,
            // ShowcaseOfferGone, ShowcaseClaimFailed or the success branch of TryContinuePending.
            _payInProgress = true;
            _payingAmount = FormatRub(shownRub);
            UpdateSummary();

            // The API calls run off the UI thread: Pay can take a few seconds.
            string code = plan.Code;
            // These values are read here on the UI thread, and the worker uses only these local
            // copies.
            bool autoRenew = AutoRenewFor(plan);
            var pendingAny = PendingPayment;
            // An earlier payment is reused only when PayRefusalPolicy.CanReuse approves it for
            // this plan code at this moment. pendingAny is kept either way, for recovery after a
            // refusal.
            var reusable = PayRefusalPolicy.CanReuse(pendingAny, code, DateTime.UtcNow) ? pendingAny : null;

            ThreadPool.QueueUserWorkItem(_ =>
            {
                // True means TryContinuePending already posted the UI work for a pending or
                // succeeded payment, so no new payment is created. False falls through to a fresh
                // one.
                if (reusable != null && TryContinuePending(reusable, shownRub, code))
                {
                    return;
                }
                PayResponse response = null;
                Exception error = null;
                int? serverRub = null;
                // Stays null if EnsureToken throws, which skips the resume lookup in the catch,
                // since there is no token to ask the server with.
                string tokenForRefusal = null;
                PendingPayment resumable = null;
                try
                {
                    string token = tokenForRefusal = EnsureToken();
                    _billing.WarmUp();
                    OfferInfo payOffer = null;
                    if (discounted)
                    {
                        // Only offers that OfferPayPolicy says need a claim are claimed before
                        // paying.
                        if (OfferPayPolicy.RequiresClaim(offerAtClick))
                        {
                            var claim = _billing.ClaimOffer(token, offerAtClick.ClaimToken);
                            // With the email step still deferred, NotEligible sends the user to
                            // the email step instead of dropping the offer, which every other
                            // failed claim does.
                            if (claim == OfferClaimResult.NotEligible && _payEmailDeferred)
                            {
                                AppLog.Write("offer_claim_failed " + claim + " email_step=1");
                                OnUi(new MethodInvoker(ClaimNeedsEmailStep));
                                return;
                            }
                            // Any other result except Ok drops the offer and flashes
                            // ClaimFailureText, which is null for unlisted results.
                            if (claim != OfferClaimResult.Ok)
                            {
                                AppLog.Write("offer_claim_failed " + claim);
                                string claimText = ClaimFailureText(claim);
                                OnUi(new MethodInvoker(() => ShowcaseClaimFailed(claimText)));
                                return;
                            }
                        }
                        // The offer is read back from the server after any claim, so liveness and
                        // price are judged on the server's current offer and not the click-time
                        // copy.
                        var served = _billing.GetOfferResponse(token).Offer;
                        bool live = OfferPricePolicy.IsLive(served, DateTime.UtcNow);
                        string stalePaid;
                        // Refuse means the offer is gone, and NeedsClaim means the claim did not
                        // take effect. Both stop before any payment is created; other actions go
                        // on to pay with the served offer.
                        var planAction = OfferPricePolicy.PlanPayAction(served, live, plan.Code,
                            PeriodOf(plan), plan.PriceRub, out stalePaid);
                        if (planAction == ShowcasePayAction.Refuse)
                        {
                            AppLog.Write("offer_showcase_expired_before_pay");
                            OnUi(new MethodInvoker(() => ShowcaseOfferGone()));
                            return;
                        }
                        if (planAction == ShowcasePayAction.NeedsClaim)
                        {
                            AppLog.Write("offer_showcase_not_payable_after_claim");
                            OnUi(new MethodInvoker(() => ShowcaseClaimFailed(ClaimNotAppliedText)));
                            return;
                        }
                        // A moved price is only logged here. The check against the amount read
                        // back after the payment is created decides whether the user is asked.
                        if (OfferPricePolicy.PriceFor(served, live, plan.Code, PeriodOf(plan), plan.PriceRub) != shownRub)
                        {
                            AppLog.Write("offer_showcase_price_moved");
                        }
                        payOffer = served;
                        TrackOfferFunnel("offer_accepted", payOffer.CampaignId);
                    }
                    TrackFunnel("checkout_started");
                    // Without an offer this is a plain Pay; otherwise PayWithOffer with the served
                    // offer.
                    response = payOffer == null
                        ? _billing.Pay(token, code, autoRenew)
                        : _billing.PayWithOffer(token, code, autoRenew, payOffer, false);
                    // The amount the server will actually charge, or null when the read-back
                    // fails.
                    serverRub = ServerAmountRub(token, response);
                }
                catch (Exception e)
                {
                    error = e;
                    // Only an in-progress refusal with a known token looks for a payment page to
                    // resume; other errors go straight to ApplyPayResponse.
                    if (tokenForRefusal != null && PayRefusalPolicy.Classify(e) == PayRefusalKind.InProgress)
                    {
                        resumable = ResumableAfterRefusal(tokenForRefusal, e, pendingAny);
                    }
                }
                var capturedAmount = serverRub;
                var capturedResumable = resumable;
                // The one hand-off for both a created payment and an error; reusedLocally is false
                // because this payment came from a Pay call.
                OnUi(new MethodInvoker(() => ApplyPayResponse(response, error, shownRub, capturedAmount, code, false, capturedResumable)));
            });
        }

        /// <summary>
        /// Runs on the worker. It returns true only after posting UI work: a still-pending payment
        /// is reapplied with reusedLocally true, and a succeeded one is accepted late. A failed
        /// status read, a null status or any other state returns false, so the caller creates a new
        /// payment.
        /// </summary>
        private bool TryContinuePending(PendingPayment pending, int shownRub, string code)
        {
            PaymentStatus status;
            try
            {
                string token = EnsureToken();
                status = _billing.GetPaymentStatus(token, pending.PaymentId);
            }
            catch (Exception e)
            {
                AppLog.Write("pay_reuse_check_fail " + e.GetType().Name);
                return false;
            }
            if (status == null)
            {
                return false;
            }
            if (status.IsPending)
            {
                // The server's amount wins and the stored one is the fallback. If both are null
                // the amount stays unknown, which PriceChanged treats as unchanged.
                int? amount = status.AmountRub ?? pending.AmountRub;
                OnUi(new MethodInvoker(() => ApplyPayResponse(
                    pending.ToResponse(), null, shownRub, amount, code, true, null)));
                return true;
            }
            if (status.IsSucceeded)
            {
                OnUi(new MethodInvoker(() =>
                {
                    _payInProgress = false;
                    UpdateSummary();
                    // The plan code stored with the pending payment wins over the current
                    // selection, since that is the plan that was paid for.
                    AcceptLateSuccess(pending.PaymentId, status, pending.PlanCode ?? code);
                }));
                return true;
            }
            return false;
        }

        /// <summary>
        /// After an in-progress refusal, the payment to resume comes from the refusal's own
        /// details, else from the remembered pending payment. It is kept only if it has a page and
        /// the server still reports it pending, taking the server's amount when one is given. Any
        /// failure returns null, and ApplyPayResponse then shows only the in-progress text.
        /// </summary>
        private PendingPayment ResumableAfterRefusal(string token, Exception refusal, PendingPayment known)
        {
            var fromRefusal = PayRefusalPolicy.FromRefusal(refusal, DateTime.UtcNow);
            var candidate = fromRefusal ?? known;
            if (candidate == null || !candidate.HasPage)
            {
                return null;
            }
            try
            {
                var status = _billing.GetPaymentStatus(token, candidate.PaymentId);
                if (status == null || !status.IsPending)
                {
                    return null;
                }
                if (status.AmountRub.HasValue)
                {
                    candidate.AmountRub = status.AmountRub;
                }
                return candidate;
            }
            catch (Exception e)
            {
                AppLog.Write("pay_resume_check_fail " + e.GetType().Name);
                return null;
            }
        }

        private void ClaimNeedsEmailStep()
        {
            _payInProgress = false;
            UpdateSummary();
            // The email step is entered for checkout, not for a top-up.
            _emailForTopup = false;
            GoTo(Stage.Email);
        }

        private void ShowcaseOfferGone()
        {
            _payInProgress = false;
            // The offer is cleared so the user sees ordinary prices before pressing pay again.
            SetShowcaseOffer(null, true);
            SetFlash("Предложение обновилось — проверьте условия и нажмите ещё раз.");
        }

        private void ShowcaseClaimFailed(string message)
        {
            _payInProgress = false;
            SetShowcaseOffer(null, true);
            SetFlash(message);
        }

        private void ShowcaseOfferRejected(OfferPayRejection rejection, string paidCode)
        {
            // The plan named by the paid code wins, with the current selection as fallback. Its
            // price becomes FullPriceAfterRejection, so the next attempt shows the non-offer
            // price.
            var plan = PlanByCode(paidCode) ?? SelectedPlan();
            if (plan != null)
            {
                plan.PriceRub = OfferPricePolicy.FullPriceAfterRejection(rejection, plan.PriceRub);
            }
            SetShowcaseOffer(null, true);
            SetFlash(OfferRejectionText(rejection));
        }

        private BillingPlan PlanByCode(string code)
        {
            // Empty or null codes match nothing. Otherwise this is a case-sensitive ordinal search
            // returning the first plan with that code.
            if (string.IsNullOrEmpty(code))
            {
                return null;
            }
            for (int i = 0; i < _plans.Count; i++)
            {
                if (string.Equals(_plans[i].Code, code, StringComparison.Ordinal))
                {
                    return _plans[i];
                }
            }
            return null;
        }

        internal static string ClaimFailureText(OfferClaimResult result)
        {
            // Ok and any unlisted result map to null.
            switch (result)
            {
                case OfferClaimResult.Expired:
                    return "Акция уже закончилась — цены обычные.";
                case OfferClaimResult.NotEligible:
                    return "Эта акция вам не положена — цены обычные.";
                case OfferClaimResult.Invalid:
                    return "Ссылка на акцию устарела — цены обычные.";
                case OfferClaimResult.NetworkError:
                    return "Не удалось связаться с сервером — попробуйте ещё раз.";
                default:
                    return null;
            }
        }

        internal static string OfferRejectionText(OfferPayRejection rejection)
        {
            // A null rejection or an unlisted kind gives null.
            if (rejection == null)
            {
                return null;
            }
            switch (rejection.Kind)
            {
                case OfferFailureKind.Revoked:
                    return "Акцию отключили — проверьте цену и нажмите ещё раз.";
                case OfferFailureKind.NotYetActive:
                    return "Акция ещё не началась — проверьте цену и нажмите ещё раз.";
                case OfferFailureKind.Expired:
                    return "Срок акции вышел — проверьте цену и нажмите ещё раз.";
                case OfferFailureKind.Invalid:
                    return "Скидка больше не действует — проверьте цену и нажмите ещё раз.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns the cached session token, or acquires one with _acquireToken on the calling
        /// thread and stores it through OnUi. A missing acquirer or an empty token throws
        /// InvalidOperationException, which BeginPay's catch turns into a pay error.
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
            var acquired = token;
            OnUi(new MethodInvoker(() => _clientToken = acquired));
            return token;
        }

        private string EnsureTokenForEmail(string email)
        {
            // With a token already held, or no SessionForEmail delegate, this is EnsureToken.
            // Otherwise the session comes from the email and is stored the same way.
            if (!string.IsNullOrEmpty(_clientToken) || SessionForEmail == null)
            {
                return EnsureToken();
            }
            var token = SessionForEmail(email);
            if (string.IsNullOrEmpty(token))
            {
                throw new InvalidOperationException("no session for the email step");
            }
            var acquired = token;
            OnUi(new MethodInvoker(() => _clientToken = acquired));
            return token;
        }

        // What the server says this payment costs — a coupon may have changed
        // the number we opened checkout with. null when the read-back itself
        // failed, so a failed check never pretends to know the price.
        private int? ServerAmountRub(string token, PayResponse response)
        {
            // Without a payment id there is nothing to read back.
            if (response == null || string.IsNullOrEmpty(response.PaymentId))
            {
                return null;
            }
            try
            {
                var status = _billing.GetPaymentStatus(token, response.PaymentId);
                return status == null ? (int?)null : status.AmountRub;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Short form: the paid code is the selected top-up while a top-up is in flight, else null.
        /// There is no local reuse and nothing to resume.
        /// </summary>
        private void ApplyPayResponse(PayResponse response, Exception error, int shownRub, int? serverRub)
        {
            ApplyPayResponse(response, error, shownRub, serverRub, _topupInFlight ? _selectedTopup : null,
                false, null);
        }

        private void ApplyPayResponse(PayResponse response, Exception error, int shownRub, int? serverRub,
            string paidCode, bool reusedLocally, PendingPayment resumable)
        {
            // Cleared first, so every outcome below, early returns included, ends the in-progress
            // state.
            _payInProgress = false;
            UpdateSummary();
            if (error != null)
            {
                AppLog.Write("pay_create_fail " + ErrorCode(error));
                // The refusal reason joins the funnel slug only when PayFunnelSlug accepts it as a
                // short lowercase token.
                PayFunnel.Fail(PayFunnelSlug("create", PayRefusalPolicy.FunnelReason(error)), null, "error");
                // An account without an email: the email step is asked first.
                if (error is ApiException apiForEmail && string.Equals(apiForEmail.Code, "need_email", StringComparison.Ordinal))
                {
                    // A need_email error goes to the email step with its prompt before any other
                    // error handling.
                    AppLog.Write("pay_email_fallback reason=need_email");
                    GoTo(Stage.Email);
                    SetEmailMessage("Для чека нужна почта — укажите её, и продолжим оплату.", Brand.TextMuted);
                    return;
                }
                // The existing account needs its session first: back to the email step.
                if (_payEmailDeferred && NewAccountPolicy.IsServerAuthRequired(error))
                {
                    AppLog.Write("pay_email_step reason=auth_required");
                    _emailForTopup = false;
                    GoTo(Stage.Email);
                    return;
                }
                // Offer problems are handled before refusals: the offer is dropped and the plan
                // repriced.
                var rejected = BillingApi.ClassifyPayFailure(error as ApiException);
                if (rejected.IsOfferProblem)
                {
                    ShowcaseOfferRejected(rejected, paidCode);
                    return;
                }
                // As the log line shows, a refusal is either in progress or rate limited; None
                // falls through to the plain error flash.
                var refusal = PayRefusalPolicy.Classify(error);
                if (refusal != PayRefusalKind.None)
                {
                    int hold = PayRefusalPolicy.HoldSeconds(error);
                    AppLog.Write("pay_refused " + (refusal == PayRefusalKind.InProgress ? "in_progress" : "rate_limited")
                        + " page=" + (resumable != null ? "1" : "0")
                        + " hold_s=" + hold.ToString(CultureInfo.InvariantCulture));
                    // With a page to resume, that payment becomes the pending one and the flash
                    // offers to resume it; otherwise only text is shown. Either way HoldPay
                    // applies the wait from the error before another attempt.
                    if (refusal == PayRefusalKind.InProgress && resumable != null)
                    {
                        PendingPayment = resumable;
                        SetFlashResume(resumable);
                    }
                    else
                    {
                        SetFlash(refusal == PayRefusalKind.InProgress
                            ? PayRefusalPolicy.InProgressText(error) : PayErrorText(error));
                    }
                    HoldPay(hold);
                    return;
                }
                SetFlash(PayErrorText(error));
                return;
            }
            // A payment is usable only with an id and a confirmation URL that IsSafeUrl accepts;
            // otherwise nothing is recorded.
            if (response == null || string.IsNullOrEmpty(response.PaymentId)
                || !IsSafeUrl(response.ConfirmationUrl))
            {
                AppLog.Write("pay_create_bad_response");
                SetFlash("Платёжная страница недоступна. Попробуйте ещё раз.");
                return;
            }
            // A new payment id while the previous payment is still outstanding under
            // PaymentRefreshPolicy is only logged.
            if (!string.IsNullOrEmpty(_lastPaymentId)
                && !string.Equals(_lastPaymentId, response.PaymentId, StringComparison.Ordinal)
                && PaymentRefreshPolicy.IsOutstanding(_paymentStartedUtc, DateTime.UtcNow))
            {
                AppLog.Write("pay_second_created");
            }
            // A locally reused payment gets its own log and funnel step. For server answers the
            // Reused flag picks "create/reused" over "create".
            if (reusedLocally)
            {
                AppLog.Write("pay_reused_local id=" + response.PaymentId, "pay_reused_local");
                PayFunnel.Step("create/reused_local", response.PaymentId);
            }
            else
            {
                AppLog.Write("pay_created id=" + response.PaymentId
                    + " renewal_rub=" + RenewalRubText(response.RenewalAmountRub), "pay_created");
                PayFunnel.Step(response.Reused ? "create/reused" : "create", response.PaymentId);
            }
            // A created payment is the email step's success case too; a
            // checkout failure never reaches this line.
            if (_payEmailDeferred && !_topupInFlight)
            {
                // The gate runs only for a deferred email step outside a top-up. An exception from
                // it is logged and does not stop the payment.
                var gate = EmailDeferred;
                if (gate != null)
                {
                    try
                    {
                        gate();
                    }
                    catch (Exception ex)
                    {
                        AppLog.Write("email_gate_mark_fail " + ex.GetType().Name);
                    }
                }
            }
            // Recorded before any price dialog, so a payment the user then backs out of stays
            // remembered as pending.
            RememberLastPayment(response.PaymentId, paidCode);
            NotePendingPayment(response, paidCode, serverRub);
            NotePaymentStarted();

            // A lower charge than shown is a discount — see PayAmountPolicy.
            string chargedNote = null;
            // Example: shown 990 and server 790 give Lower, so the discount note is set, the
            // paying amount becomes 790 and no dialog appears. Server 1190 reaches the dialog
            // branch; a null server amount makes PriceChanged false.
            if (PayAmountPolicy.Compare(shownRub, serverRub) == PayAmountVerdict.Lower)
            {
                AppLog.Write(PayAmountPolicy.LowerLogLine(shownRub, serverRub.Value));
                chargedNote = PayAmountPolicy.DiscountText(serverRub.Value, shownRub);
                _payingAmount = FormatRub(serverRub.Value);
            }
            else if (PriceChanged(shownRub, serverRub))
            {
                // Asked only for a price that moved other than down: a
                // customer who already gets less never sees a dialog.
                AppLog.Write("pay_price_changed shown=" + shownRub.ToString(CultureInfo.InvariantCulture)
                    + " server=" + serverRub.Value.ToString(CultureInfo.InvariantCulture));
                // A top-up code has no plan for the summary text.
                var plan = IsTopupCode(paidCode) ? null : PlanByCode(paidCode);
                if (!PriceChangedForm.Ask(FindForm(), shownRub, serverRub.Value, EmailSummaryText(plan, serverRub.Value)))
                {
                    // They backed out.
                    SetFlash("Цены обновились — проверьте сумму и нажмите ещё раз.");
                    // Backing out reloads the plans. The created payment stays recorded, and the
                    // pay click is not held.
                    LoadPlans();
                    return;
                }
                _payingAmount = FormatRub(serverRub.Value);
            }
            _waitNoteText = WaitNoteFor(chargedNote, response.PlanChange);
            // Read again when polling reports success, for NoteScreenPaid.
            _payingCode = paidCode;
            EnterWaiting(response);
        }

        private void EnterWaiting(PayResponse response)
        {
            // _confirmationUrl is the link shown and copied. The opened URL prefers
            // ConfirmationOpenUrl when present, and _openUrlIsGo records that choice for the
            // open-trace checks.
            _confirmationUrl = response.ConfirmationUrl;
            _openUrlIsGo = !string.IsNullOrEmpty(response.ConfirmationOpenUrl);
            _openUrl = _openUrlIsGo ? response.ConfirmationOpenUrl : response.ConfirmationUrl;
            _paymentId = response.PaymentId;

            // Per-page flags and the shown link are reset, so nothing from a previous page carries
            // over.
            _checking = false;
            _checkAnswered = false;
            _openedInBrowser = false;
            _openedByShellOnly = false;
            _noUsableBrowser = false;
            _openFailed = false;
            _copyNote = null;
            HidePaymentLink();

            // The stage must be Waiting before polling starts, since PollTick stops itself in any
            // other stage. The page is launched last.
            GoTo(Stage.Waiting);
            StartPolling();
            OpenPaymentPage();
        }

        /// <summary>
        /// The pending entry is re-written at every created payment; for the
        /// same payment the amount, creation time and plan change carry over
        /// when the answer does not bring them.
        /// </summary>
        private void NotePendingPayment(PayResponse response, string code, int? serverRub)
        {
            var existing = PendingPayment;
            bool sameId = existing != null
                && string.Equals(existing.PaymentId, response.PaymentId, StringComparison.Ordinal);
            PendingPayment = new PendingPayment
            {
                PaymentId = response.PaymentId,
                PlanCode = code,
                AmountRub = serverRub ?? (sameId ? existing.AmountRub : (int?)null),
                ConfirmationUrl = response.ConfirmationUrl,
                ConfirmationOpenUrl = response.ConfirmationOpenUrl,
                CreatedUtc = sameId ? existing.CreatedUtc : DateTime.UtcNow,
                PlanChange = response.PlanChange ?? (sameId ? existing.PlanChange : null)
            };
        }

        private void OpenPaymentPage()
        {
            // In demo mode nothing is launched and the open flags are left as EnterWaiting set
            // them.
            if (_demo)
            {
                return;
            }
            // One decision, made once, before anything launches.
            var plan = PaymentPageOpen.PlanFor(_openUrl, DefaultBrowser.Kind(), BrowserExtensionsPage.ExecutablePath);
            var attempts = plan.Attempts;
            _openedInBrowser = false;
            _openedByShellOnly = false;
            _noUsableBrowser = false;
            _serverUnseen = false;
            if (plan.Kind == PaymentOpenPlanKind.NoUsableBrowser)
            {
                // Nothing to open the page in.
                _openFailed = true;
                _noUsableBrowser = true;
                AppLog.Write("pay_open_skip browser=" + plan.DefaultBrowser + " alt=none");
                PayFunnel.Fail("page_open/no_browser", _paymentId, "warning");
                UpdateWaitingTexts();
                return;
            }
            if (attempts.Count == 0)
            {
                _openFailed = true;
                AppLog.Write("pay_open_fail no_url");
                PayFunnel.Fail("page_open/no_url", _paymentId, "warning");
                UpdateWaitingTexts();
                return;
            }
            // Attempts run in plan order, and the first that starts wins. A failed as-user launch
            // or a thrown exception moves on to the next attempt.
            for (int i = 0; i < attempts.Count; i++)
            {
                var attempt = attempts[i];
                try
                {
                    bool started;
                    if (attempt.RunAsUser)
                    {
                        string reason;
                        started = UserProcessLaunch.StartAsDesktopUser(attempt.FileName, attempt.Arguments, out reason);
                        if (!started)
                        {
                            AppLog.Write("pay_open_fail attempt=" + (i + 1) + " as_user " + reason);
                            continue;
                        }
                    }
                    else
                    {
                        // Process.Start does not wait for the page; a start here only means the
                        // launch went through.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = attempt.FileName,
                            Arguments = attempt.Arguments ?? string.Empty,
                            UseShellExecute = attempt.UseShellExecute
                        });
                    }
                    _openedInBrowser = true;
                    _openFailed = false;
                    // Example: a second attempt not run as user sets _openedByShellOnly; a first
                    // attempt or an as-user launch leaves it false.
                    _openedByShellOnly = i > 0 && !attempt.RunAsUser;
                    if (i == 0)
                    {
                        AppLog.Write("pay_open_ok attempt=1 browser=" + plan.DefaultBrowser
                            + (plan.ChosenBrowser == null ? string.Empty : " use=" + plan.ChosenBrowser));
                        PayFunnel.Step("page_open/browser_started", _paymentId);
                    }
                    else
                    {
                        AppLog.Write("pay_open_shell attempt=" + (i + 1) + " browser=" + plan.DefaultBrowser);
                        PayFunnel.Step("page_open/shell_started", _paymentId);
                    }
                    UpdateWaitingTexts();
                    return;
                }
                catch (Exception e)
                {
                    AppLog.Write("pay_open_fail attempt=" + (i + 1) + " " + e.GetType().Name);
                }
            }
            // Reached only when every attempt failed, so the link is put on screen for manual use.
            _openFailed = true;
            PayFunnel.Fail("page_open/all_failed", _paymentId, "warning");
            // The page never opened: show the link now.
            ShowPaymentLink("open_fail");
            UpdateWaitingTexts();
        }

        // The link as a plain line on the waiting screen, for when the page
        // could not be opened or the link could not be copied.
        private void ShowPaymentLink(string reason)
        {
            if (_demo || _waitLinkBox == null || !IsSafeUrl(_confirmationUrl))
            {
                return;
            }
            // The first reason for a given page is kept and logged once; HidePaymentLink clears it
            // for the next page.
            if (_linkShownReason == null)
            {
                _linkShownReason = reason;
                AppLog.Write(LinkShownLine(reason));
            }
            _linkCopiedLate = false;
            _waitLinkBox.Text = _confirmationUrl;
            // The page is resized only while waiting and once the window handle exists.
            if (_stage == Stage.Waiting && IsHandleCreated)
            {
                ApplyPageHeight(PageHeightFor(_stage));
            }
        }

        private void NoteLinkCopiedLate()
        {
            _linkCopiedLate = true;
            UpdateWaitingTexts();
            if (_stage == Stage.Waiting && IsHandleCreated)
            {
                ApplyPageHeight(PageHeightFor(_stage));
            }
        }

        private void HidePaymentLink()
        {
            _linkShownReason = null;
            // Clearing _copyRetryDone lets each new page get its own single copy retry.
            _copyRetryDone = false;
            _linkCopiedLate = false;
            if (_waitLinkBox != null)
            {
                _waitLinkBox.Text = string.Empty;
            }
        }

        // Once, when a copy attempt failed: try again after a short pause.
        private void ScheduleCopyRetry()
        {
            // At most one retry per page, and none in demo mode.
            if (_copyRetryDone || _demo)
            {
                return;
            }
            _copyRetryDone = true;
            var url = _confirmationUrl;
            var payment = _paymentId;
            // A WinForms timer ticks on the UI thread, so the form fields can be read and set
            // directly in the handler.
            var timer = new System.Windows.Forms.Timer { Interval = CopyRetryDelayMs };
            timer.Tick += (sender, args) =>
            {
                // Stopped and disposed on the first tick, so the retry fires once.
                timer.Stop();
                timer.Dispose();
                // The window may close, or another link ride on the screen,
                // while the pause runs — then the late line never lands.
                if (IsDisposed || _stage != Stage.Waiting || !string.Equals(url, _confirmationUrl, StringComparison.Ordinal)
                    || !IsSafeUrl(url))
                {
                    return;
                }
                try
                {
                    // The false argument leaves the text off the clipboard once the application
                    // exits.
                    Clipboard.SetDataObject(url, false);
                    AppLog.Write("pay_copy_ok retry=1");
                    PayFunnel.Step("copy_link", payment);
                    // The note is timestamped so PollTick's refresh can let it lapse.
                    _copyNoteUtc = DateTime.UtcNow;
                    _copyNote = "Ссылка скопирована. Вставьте её в адресную строку браузера — экран обновится сам.";
                    NoteLinkCopiedLate();
                }
                catch (Exception e)
                {
                    AppLog.Write("pay_copy_fail retry=1 " + e.GetType().Name);
                }
            };
            timer.Start();
        }

        private void CopyPaymentLink()
        {
            if (!PaymentPageOpen.IsSafeUrl(_confirmationUrl))
            {
                return;
            }
            try
            {
                Clipboard.SetText(_confirmationUrl);
                AppLog.Write("pay_copy_ok");
                PayFunnel.Step("copy_link", _paymentId);
                _copyNoteUtc = DateTime.UtcNow;
                _copyNote = "Ссылка скопирована. Вставьте её в адресную строку браузера — экран обновится сам.";
            }
            catch (Exception e)
            {
                AppLog.Write("pay_copy_fail " + e.GetType().Name);
                // On failure the link is shown and one delayed copy retry is scheduled.
                _copyNoteUtc = DateTime.UtcNow;
                _copyNote = "Не удалось скопировать ссылку. Напишите нам в поддержку — поможем оплатить.";
                ShowPaymentLink("copy_fail");
                ScheduleCopyRetry();
            }
            UpdateWaitingTexts();
        }

        private static string PayFunnelSlug(string step, string code)
        {
            // Example: ("create", "rate_limited") gives "create/rate_limited". A code with
            // uppercase letters, hyphens or other characters, a null code, or one longer than 40
            // characters gives just "create".
            if (string.IsNullOrEmpty(code) || code.Length > 40)
            {
                return step;
            }
            for (int i = 0; i < code.Length; i++)
            {
                char c = code[i];
                if (!(c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '_'))
                {
                    return step;
                }
            }
            // Keep the slug on a closed alphabet for unknown codes too.
            return step + "/" + code;
        }

        /// <summary>
        /// Only confirmation links that PaymentPageOpen accepts count as safe
        /// to open or show.
        /// </summary>
        private static bool IsSafeUrl(string url)
        {
            return PaymentPageOpen.IsSafeUrl(url);
        }

        // ---- polling ------------------------------------------------------

        private void StartPolling()
        {
            _pollBusy = false;
            // Counters and the one-shot trace flag restart for each payment.
            _pollAnswers = 0;
            _serverUnseen = false;
            _openTraceSent = false;
            // Ten minutes of waiting, then the screen gives up.
            _pollDeadlineUtc = DateTime.UtcNow.AddMilliseconds(PollTimeoutMs);
            // The timer is created once and reused for later payments; Tick is hooked only at
            // creation, so the handler is not added twice.
            if (_pollTimer == null)
            {
                _pollTimer = new System.Windows.Forms.Timer { Interval = PollIntervalMs };
                _pollTimer.Tick += delegate { PollTick(); };
            }
            _pollTimer.Start();
        }

        private void StopPolling()
        {
            if (_pollTimer != null)
            {
                _pollTimer.Stop();
            }
            // Clearing _paymentId makes any answer still in flight for the old payment fail the id
            // check in PollWorker. The timer is stopped, not disposed.
            _paymentId = null;
            _pollBusy = false;
        }

        private void PollTick()
        {
            // The timer stops itself once the waiting stage is left or no payment is current.
            if (_stage != Stage.Waiting || string.IsNullOrEmpty(_paymentId))
            {
                StopPolling();
                return;
            }
            // "Ссылка скопирована" is momentary — keep the screen honest once
            // it lapses.
            if (_copyNote != null)
            {
                UpdateWaitingTexts();
            }
            // The deadline is checked before the busy guard, so a hung request cannot keep the
            // screen waiting past it.
            if (DateTime.UtcNow > _pollDeadlineUtc)
            {
                AppLog.Write("pay_timeout");
                PayFunnel.Result("timeout", _paymentId, "warning");
                StopPolling();
                GoTo(BackStage);
                SetFlash("Подтверждения нет уже 10 минут. Если деньги списаны, срок обновится сам.");
                return;
            }
            // One request at a time; ticks during a slow request are skipped, not queued.
            if (_pollBusy)
            {
                return;
            }
            _pollBusy = true;
            string id = _paymentId;
            ThreadPool.QueueUserWorkItem(_ => PollWorker(id, false));
        }

        /// <summary>
        /// Runs on a worker. A failed status read leaves status null, so the UI step ignores it and
        /// the next tick asks again. With force set, the busy flag is left alone, so a tick's
        /// request keeps its claim.
        /// </summary>
        private void PollWorker(string paymentId, bool force)
        {
            PaymentStatus status = null;
            try
            {
                status = _billing.GetPaymentStatus(_clientToken, paymentId);
            }
            catch (Exception e)
            {
                AppLog.Write("pay_poll_fail " + e.GetType().Name);
            }
            OnUi(new MethodInvoker(() =>
            {
                if (!force)
                {
                    _pollBusy = false;
                }
                if (status == null || _stage != Stage.Waiting
                    || !string.Equals(paymentId, _paymentId, StringComparison.Ordinal))
                {
                    return; // already finished, or a different payment page
                }
                NoteOpenTrace(status);
                if (status.IsSucceeded)
                {
                    AppLog.Write("pay_succeeded");
                    PayFunnel.Result("succeeded", _paymentId, "info");
                    StopPolling();
                    Paid = true;
                    // The expiry is converted to local time for display; a missing expiry stays
                    // null.
                    _paidUntilLocal = status.ExpireAtUtc.HasValue
                        ? (DateTime?)status.ExpireAtUtc.Value.ToLocalTime() : null;
                    NoteScreenPaid(_payingCode, status.ExpireAtUtc);
                    GoTo(Stage.Success);
                    RaisePaymentSucceeded();
                }
                else if (status.IsCanceled)
                {
                    AppLog.Write("pay_canceled");
                    PayFunnel.Result("canceled", _paymentId, "warning");
                    StopPolling();
                    // A cancelled page must never resume as payable.
                    ForgetOutstandingPayment();
                    GoTo(BackStage);
                    SetFlash("Платёж отменён. Можно выбрать тариф и попробовать снова.");
                }
                // pending — keep waiting
                else if (_checking && !_checkAnswered)
                {
                    // The check has answered — reaching this point means the
                    // payment is still open, so say so.
                    _checkAnswered = true;
                    UpdateWaitingTexts();
                }
            }));
        }

        private void NoteOpenTrace(PaymentStatus status)
        {
            // Every answer counts toward the trace window, whatever its status.
            _pollAnswers++;
            // The unseen state is recomputed on each answer, and the texts are refreshed only when
            // it flips.
            bool unseen = PaymentWaitPolicy.ServerMissedOpen(_pollAnswers, _openUrlIsGo, _openedInBrowser,
                status.ConfirmationOpenCount, status.ConfirmationOpenedAtUtc);
            if (unseen != _serverUnseen)
            {
                _serverUnseen = unseen;
                UpdateWaitingTexts();
            }
            // The one-shot trace waits for six answers and applies only to an opened go-URL page.
            if (_openTraceSent || _pollAnswers < 6 || !_openUrlIsGo || !_openedInBrowser)
            {
                return; // the trace needs its window of silence
            }
            bool? seen = status.ConfirmationSeen;
            if (!seen.HasValue)
            {
                return; // a server that never attests changes nothing
            }
            // Set only once the server attests either way, so a null answer lets a later one
            // report.
            _openTraceSent = true;
            AppLog.Write((seen == true ? "pay_open_seen" : "pay_open_unseen") + " ticks=" + _pollAnswers.ToString(CultureInfo.InvariantCulture));
            if (seen == true)
            {
                PayFunnel.Step("page_open/server_seen", _paymentId);
            }
            else
            {
                PayFunnel.Fail("page_open/server_unseen", _paymentId, "warning");
            }
        }

        private void CancelWaiting()
        {
            // Polling stops first, so no late answer can move the stage after cancelling.
            StopPolling();
            _checking = false;
            _checkAnswered = false;
            // Only a checkout left without a paid subscription counts as
            // abandoned.
            _abandonedPay = !_topupInFlight && !Paid;
            GoTo(BackStage);
        }

        private void GoTo(Stage stage)
        {
            // The stage is stored before ApplyStage renders, and PollTick and PollWorker test it
            // to decide whether to keep going.
            _stage = stage;
            ApplyStage();
        }
    }
}
