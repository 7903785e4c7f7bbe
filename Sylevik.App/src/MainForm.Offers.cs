/*
 * Covers the offer promo screen, offer claims and the heartbeat-driven tray balloons and support
 * indicators. The live offer, its policy and the public-offer ETag are shared between pool threads
 * and the UI thread under _offerGate; they are filled by the RememberLiveOffer overloads and
 * RememberPublicOffer and pushed into an open payment form by PushShowcaseOffer. Show and paid
 * marks, the claim ticket and the support notice marks are kept in AppSettings, with every
 * settings read or write wrapped so a failure never escapes. Heartbeat callbacks arrive off the UI
 * thread and are moved onto it with OnUi before they touch balloons, the side nav or forms. A
 * balloon click is routed by kind to the chat, the promo (fetched again on a pool thread), plans,
 * the trial paywall or the email gate.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        /// <summary>
        /// Runs on the UI thread and blocks in ShowDialog. It returns without showing anything in
        /// demo mode, after disposal, while a payment form or outstanding payment exists, or while
        /// another promo is open. After the dialog closes it copies the form's results into window
        /// state in a fixed order: created payment, deferred email, claimed offer, started payment,
        /// paid, refresh, dismissal and plans.
        /// </summary>
        void ShowOfferPromo(OfferInfo offer)
        {
            if (_demo || IsDisposed) return;
            if (_paymentForm != null || HasOutstandingPayment) return;
            if (_offerFormOpen)
            {
                AppLog.Write("offer: промо не показываю — промо-экран уже открыт");
                return;
            }
            // The show mark, the event and the funnel note are written before the dialog opens, so
            // they count even if the user closes it at once.
            SafeWriteOfferMark(offer.CampaignId);
            TrackOfferEvent("offer_shown", offer.CampaignId);
            NoteFunnelPriceShown("offer");
            NoteOfferScreenForBroadcasts(offer.CampaignId);
            using (var form = new OfferForm(_billing, _clientToken, EnsureClientToken, offer, _contentStore, TrackOfferEvent))
            {
                // The email decision is made once, before the dialog. Ask makes the form require
                // an email, Defer lets payment go first, and any other value sets neither flag.
                var emailBeforePay = EmailAfterPay.BeforePay(!PaymentForm.EmailStepRequired(false, true, ReadAccountEmail(), false), !string.IsNullOrEmpty(_clientToken), IsSignedOutBarrierUp(), false, false);
                form.EmailRequired = emailBeforePay == EmailBeforePay.Ask;
                form.EmailDeferred = emailBeforePay == EmailBeforePay.Defer;
                // Snapshot of the account before the dialog; both deferred-email paths pass this
                // value, not the account after payment.
                var promoAccountBefore = _account;
                var promoDeferredNoted = false;
                // The form may raise this from any thread, so the note is marshalled to the UI
                // thread. The shared promoDeferredNoted flag, also checked after the dialog, makes
                // NoteEmailDeferred run at most once whichever path comes first.
                form.EmailDeferredCreated = delegate
                {
                    OnUi(delegate
                    {
                        if (promoDeferredNoted) return;
                        promoDeferredNoted = true;
                        NoteEmailDeferred(promoAccountBefore);
                    });
                };
                form.Account = _account;
                form.Showcase = PlanScreenPolicy.ShowsMyPlan(_account) ? PlansCache.LoadPlans() : null;
                // The finally block clears the flag even if the dialog throws; otherwise the check
                // above would block every later promo.
                _offerFormOpen = true;
                try
                {
                    form.ShowDialog(this);
                }
                finally
                {
                    _offerFormOpen = false;
                }
                if (form.CreatedPayment != null) KeepPendingPayment(form.CreatedPayment, CachedToken());
                if (form.EmailDeferredPaymentCreated && !promoDeferredNoted)
                {
                    promoDeferredNoted = true;
                    NoteEmailDeferred(promoAccountBefore);
                }
                // A claimed offer becomes the live offer, and the stored claim ticket is erased
                // because it has been used. The showcase is then repriced from the new offer.
                if (form.Claimed && form.ClaimedOffer != null)
                {
                    lock (_offerGate) _liveOffer = form.ClaimedOffer;
                    SafeWriteOfferClaimTicket(null);
                    OnUi(PushShowcaseOffer);
                }
                // A started payment records its start time, marks it as not a top-up and keeps the
                // account the form ended with.
                if (form.PaymentStartedUtc.HasValue)
                {
                    _outstandingPaymentUtc = form.PaymentStartedUtc;
                    _outstandingPaymentTopup = false;
                    _outstandingAccountAtStart = form.Account;
                }
                // The paid mark makes PushShowcaseOffer drop this campaign's prices, and makes
                // PromoSkipReason stop the promo when the policy has StopAfterPaid.
                if (form.Paid)
                {
                    SafeWriteOfferPaidMark(offer.CampaignId);
                    OnUi(delegate
                    {
                        PushShowcaseOffer();
                        UpdatePromoSlot();
                    });
                    JudgeOfferBroadcasts("оплачено");
                    NoteScreenPaymentConfirmed();
                    RaiseEmailGate(EmailGateReasonPaidNow, true, null);
                }
                // The account is refreshed when payment finished or only started, so a payment
                // that is still pending is picked up too.
                if (form.Paid || form.PaymentStartedUtc.HasValue) RefreshAccountAfterPaymentAsync();
                if (!form.Accepted) TrackOfferEvent("offer_dismissed", offer.CampaignId);
                if (form.PlansRequested)
                {
                    // The code is copied into a local before the closure runs. An empty code
                    // leaves any earlier _paymentReturnCode as it was.
                    var plansCode = form.PlansCode;
                    OnUi(delegate
                    {
                        if (!string.IsNullOrEmpty(plansCode)) _paymentReturnCode = plansCode;
                        OpenPayment(CachedToken());
                    });
                }
            }
        }

        /// <summary>
        /// Logs the event and queues it for attribution. Events with no campaign stop at the log
        /// line.
        /// </summary>
        void TrackOfferEvent(string name, string campaignId)
        {
            // Событие без кампании нельзя связать ни с чем — отправлять незачем.
            if (string.IsNullOrEmpty(campaignId))
            {
                AppLog.Write("offer_event " + name + " без кампании — не отправляю");
                return;
            }
            AppLog.Write("offer_event " + name + " campaign=" + campaignId);
            QueueAttributionAppEvent(name, campaignId);
        }

        /// <summary>
        /// Settings failures are swallowed. The write happens only while the flag is still false.
        /// </summary>
        static void SafeMarkPlansViewed()
        {
            try
            {
                if (!AppSettings.PlansViewed) AppSettings.PlansViewed = true;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// A failed read counts as "never viewed", so a policy with RequirePlansViewed blocks the
        /// promo when settings cannot be read.
        /// </summary>
        static bool SafePlansViewed()
        {
            try
            {
                return AppSettings.PlansViewed;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns, for the log, the first rule that matches in a fixed order: outstanding payment,
        /// live subscription, plans never viewed, expiry, used up, already paid, show limit and
        /// then any recorded last show. It never returns null. Example: MaxShows 3 with three
        /// recorded shows gives "показали 3 раз из 3"; MaxShows 0 disables the limit check.
        /// </summary>
        static string PromoSkipReason(OfferInfo offer, OfferPolicy policy, bool subscriptionEnded, bool plansViewed, bool outstandingPayment, string marks)
        {
            if (outstandingPayment) return "есть незакрытый платёж";
            if (policy.RequireExpiredSubscription && !subscriptionEnded) return "подписка действует";
            if (policy.RequirePlansViewed && !plansViewed) return "«Тарифы» ни разу не открывали";
            // An offer whose end time equals the current time counts as ended.
            if (offer.ValidUntilUtc.HasValue && offer.ValidUntilUtc.Value <= DateTime.UtcNow) return "акция закончилась";
            if (offer.IsUsedUp) return "скидка израсходована";
            if (policy.StopAfterPaid && OfferPromoPolicy.WasPaid(marks, offer.CampaignId)) return "кампанию уже оплатили";
            int count = OfferPromoPolicy.ShowCount(marks, offer.CampaignId);
            if (policy.MaxShows > 0 && count >= policy.MaxShows) return "показали " + count + " раз из " + policy.MaxShows;
            DateTime last;
            if (OfferPromoPolicy.TryLastShown(marks, offer.CampaignId, out last)) return "показывали " + HoursAgo(last, DateTime.UtcNow) + " назад, ещё не остыло";
            return "правило показа не сошлось";
        }

        /// <summary>
        /// Truncates rather than rounds. Example: 40 minutes gives "40 мин", 95 minutes (1.58 h)
        /// gives "1 ч", and a negative span gives "в будущем".
        /// </summary>
        static string HoursAgo(DateTime pastUtc, DateTime nowUtc)
        {
            TimeSpan span = nowUtc - pastUtc;
            if (span.Ticks < 0) return "в будущем";
            if (span.TotalHours < 1) return ((int)span.TotalMinutes) + " мин";
            return ((int)span.TotalHours) + " ч";
        }

        /// <summary>
        /// Returns null on any settings failure; callers pass that null straight to
        /// OfferPromoPolicy.
        /// </summary>
        static string SafeOfferMarks()
        {
            try
            {
                return AppSettings.OfferShownMarks;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the current marks, adds this campaign's show at the current UTC time via MarkShown
        /// and stores the result. On any failure the show goes unrecorded.
        /// </summary>
        static void SafeWriteOfferMark(string campaignId)
        {
            try
            {
                AppSettings.OfferShownMarks = OfferPromoPolicy.MarkShown(AppSettings.OfferShownMarks, campaignId, DateTime.UtcNow);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same read-and-store pattern as the show mark, using MarkPaid.
        /// </summary>
        static void SafeWriteOfferPaidMark(string campaignId)
        {
            try
            {
                AppSettings.OfferShownMarks = OfferPromoPolicy.MarkPaid(AppSettings.OfferShownMarks, campaignId, DateTime.UtcNow);
            }
            catch (Exception) { }
        }

        static string SafeOfferClaimTicket()
        {
            try
            {
                return AppSettings.OfferClaimTicket;
            }
            catch (Exception)
            {
                return null;
            }
        }

        static void SafeWriteOfferClaimTicket(string value)
        {
            try
            {
                AppSettings.OfferClaimTicket = value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only public offers that carry a claim token are stored. An empty encoding result leaves
        /// any existing ticket in place.
        /// </summary>
        static void RememberOfferClaimTicket(OfferInfo offer)
        {
            if (offer == null || !offer.IsPublic || string.IsNullOrEmpty(offer.ClaimToken)) return;
            string ticket = OfferClaimTicketPolicy.Encode(offer.CampaignId, offer.ClaimToken, offer.ValidUntilUtc, DateTime.UtcNow, null);
            if (string.IsNullOrEmpty(ticket)) return;
            SafeWriteOfferClaimTicket(ticket);
        }

        /// <summary>
        /// Reads the account under _accountSessionLock and returns null when there is no account or
        /// the read throws.
        /// </summary>
        string SafeAccountId()
        {
            try
            {
                lock (_accountSessionLock) return _account == null ? null : _account.AccountId;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Sends nothing without billing, a client token or a stored ticket. The account epoch is
        /// taken on the caller's thread before queueing, so the worker can tell if the session
        /// changed while it waited. A repeated call with the same token returns early for as long
        /// as _offerClaimQueuedToken still holds it.
        /// </summary>
        void QueueOfferClaim(string clientToken)
        {
            if (_billing == null) return;
            if (string.IsNullOrEmpty(clientToken)) return;
            // Билета нет — запрашивать предложение незачем.
            if (string.IsNullOrEmpty(SafeOfferClaimTicket())) return;
            // Эпоха сессии: если за ожиданием воркера пользователь сменил
            // аккаунт, запрос уже не уходит.
            int epoch = CurrentAccountEpoch();
            lock (_offerClaimLock)
            {
                // Один токен — один запрос: не молотим сервер повторно.
                if (string.Equals(_offerClaimQueuedToken, clientToken, StringComparison.Ordinal)) return;
                _offerClaimQueuedToken = clientToken;
            }
            System.Threading.ThreadPool.QueueUserWorkItem(delegate { OfferClaimWorker(clientToken, epoch); });
        }

        /// <summary>
        /// Runs on a pool thread. Stale session: nothing happens. Dead ticket: it is erased, if one
        /// exists. Decode failure: no request is sent and the ticket is kept. Otherwise the
        /// ticket's code is redeemed and the result decides the ticket's fate. Any exception is
        /// logged, never rethrown.
        /// </summary>
        void OfferClaimWorker(string clientToken, int accountEpoch)
        {
            try
            {
                if (!IsAccountSessionCurrent(accountEpoch, clientToken)) return;
                string ticket = SafeOfferClaimTicket();
                DateTime now = DateTime.UtcNow;
                if (!OfferClaimTicketPolicy.IsAlive(ticket, now))
                {
                    if (!string.IsNullOrEmpty(ticket))
                    {
                        SafeWriteOfferClaimTicket(null);
                        AppLog.Write("offer claim: билет протух — стёрт");
                    }
                    return;
                }
                string accountId = SafeAccountId();
                string campaignFromTicket;
                string code;
                if (!OfferClaimTicketPolicy.TryDecode(ticket, now, accountId, out campaignFromTicket, out code))
                {
                    // Этому аккаунту сервер уже отказал — повторять бессмысленно.
                    AppLog.Write("offer claim: этому аккаунту уже отказано — не повторяю");
                    return;
                }
                // ClaimOffer receives the code decoded from the ticket, not the raw ticket.
                OfferClaimResult result = _billing.ClaimOffer(clientToken, code);
                AppLog.Write("offer claim: " + result + " (кампания " + campaignFromTicket + ")");
                if (result == OfferClaimResult.Ok)
                {
                    SafeWriteOfferClaimTicket(null);
                    // The session is checked again after the network call. The ticket is already
                    // erased, but the new offer is not recorded for an account that replaced this
                    // one.
                    if (!IsAccountSessionCurrent(accountEpoch, clientToken)) return;
                    // The time is taken before the request and passed as askedAtUtc to the
                    // broadcast note.
                    DateTime before = DateTime.UtcNow;
                    RememberLiveOffer(_billing.GetOfferResponse(clientToken), before);
                }
                else if (result == OfferClaimResult.Expired || result == OfferClaimResult.Invalid)
                {
                    // Окно прошло / кампанию сняли: повторять бессмысленно.
                    SafeWriteOfferClaimTicket(null);
                }
                else if (result == OfferClaimResult.NotEligible && !string.IsNullOrEmpty(accountId))
                {
                    // Отказ помечается в билете для этого аккаунта: в другом аккаунте запрос пойдёт.
                    SafeWriteOfferClaimTicket(OfferClaimTicketPolicy.MarkDenied(ticket, accountId, now));
                }
                // Сеть / сервер занят — билет остаётся, следующий вход спросит снова.
            }
            catch (Exception e)
            {
                AppLog.Write("offer_claim_fail " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// A null response changes nothing. A response with a null Offer clears the live offer, and
        /// a null policy falls back to defaults. The showcase is then updated on the UI thread.
        /// </summary>
        void RememberLiveOffer(OfferResponse response)
        {
            if (response == null) return;
            lock (_offerGate)
            {
                _liveOffer = response.Offer;
                _offerPolicy = response.Policy ?? OfferPolicy.Defaults();
            }
            OnUi(PushShowcaseOffer);
        }

        /// <summary>
        /// Same as the one-argument overload, and also passes the offer and the time it was
        /// requested on to the broadcast logic.
        /// </summary>
        void RememberLiveOffer(OfferResponse response, DateTime askedAtUtc)
        {
            RememberLiveOffer(response);
            if (response != null) NoteBroadcastLiveOffer(response.Offer, askedAtUtc);
        }

        /// <summary>
        /// On Ok, replaces the offer, policy and ETag together under the gate, stores a claim
        /// ticket for public offers and reprices the showcase. Any other status keeps the current
        /// offer.
        /// </summary>
        void RememberPublicOffer(PublicOfferResponse response)
        {
            if (response == null) return;
            if (response.Status == PublicOfferStatus.Ok)
            {
                lock (_offerGate)
                {
                    _liveOffer = response.Offer;
                    _offerPolicy = response.Policy ?? OfferPolicy.Defaults();
                    _publicOfferEtag = response.ETag;
                }
                RememberOfferClaimTicket(response.Offer);
                OnUi(PushShowcaseOffer);
            }
            else
            {
                // Без изменений — только освежаем ETag, если сервер его прислал.
                lock (_offerGate)
                {
                    if (!string.IsNullOrEmpty(response.ETag)) _publicOfferEtag = response.ETag;
                }
            }
        }

        string CurrentPublicOfferETag()
        {
            lock (_offerGate) return _publicOfferEtag;
        }

        OfferInfo CurrentLiveOffer()
        {
            lock (_offerGate) return _liveOffer;
        }

        /// <summary>
        /// Null when attribution is absent or the lookup throws.
        /// </summary>
        string SafeOfferInstallId()
        {
            try
            {
                return _attribution == null ? null : _attribution.TryGetInstallId();
            }
            catch (Exception)
            {
                return null;
            }
        }

        OfferPolicy CurrentOfferPolicy()
        {
            lock (_offerGate) return _offerPolicy ?? OfferPolicy.Defaults();
        }

        /// <summary>
        /// Must run on the UI thread because it calls into the payment form; every call here goes
        /// through OnUi. Offer and policy are read together under the gate, then checked without
        /// holding it. Example: a live offer whose campaign has a local paid mark gets the reason
        /// "кампанию уже оплатили с этой машины", and null is applied, which takes promo prices off
        /// the showcase.
        /// </summary>
        void PushShowcaseOffer()
        {
            var form = _paymentForm;
            if (form == null || form.IsDisposed) return;
            OfferInfo offer;
            OfferPolicy policy;
            lock (_offerGate)
            {
                offer = _liveOffer;
                policy = _offerPolicy ?? OfferPolicy.Defaults();
            }
            string blockReason = OfferPricePolicy.ShowcaseBlockReason(offer, policy, true, DateTime.UtcNow);
            // A null block reason means the policy allows the offer.
            OfferInfo showcaseOffer = blockReason == null ? offer : null;
            // Кампанию уже оплатили с этой машины: цены акции на витрину не подмешиваем.
            if (showcaseOffer != null && OfferPromoPolicy.WasPaid(SafeOfferMarks(), showcaseOffer.CampaignId))
            {
                blockReason = "кампанию уже оплатили с этой машины";
                showcaseOffer = null;
            }
            AppLog.Write(showcaseOffer == null
                ? "витрина: цены акции не применяю — " + blockReason
                : "витрина: применяю цены акции (кампания " + showcaseOffer.CampaignId + ", строк сетки " + showcaseOffer.AllPeriods.Count + ")");
            form.ApplyShowcaseOffer(showcaseOffer);
        }

        // Фоновый поток пульса → UI-поток.
        void OnPulseNotices(HeartbeatNotices notices)
        {
            OnUi(delegate { HandlePulseNotices(notices); });
        }

        /// <summary>
        /// The gate is stored and passed on on the UI thread, so it cannot race with the chat form
        /// being opened or closed there.
        /// </summary>
        void OnPulseSupportGate(SupportGate gate)
        {
            OnUi(delegate
            {
                _supportGate = gate;
                // Форма чата открыта — отдаём ей свежий гейт.
                if (_chatForm != null) _chatForm.ApplySupportGate(gate);
            });
        }

        /// <summary>
        /// Always false; this is the server-request argument passed to
        /// HeartbeatWaitPolicy.ShouldWait.
        /// </summary>
        static bool ServerAsksHeartbeatWait()
        {
            return false;
        }

        /// <summary>
        /// WakeActivation runs on the calling thread straight away; the account refresh and the
        /// retry for this revision run on the UI thread.
        /// </summary>
        void OnPulseSubRev(int subRev)
        {
            AppLog.Write("subscription: subRev " + subRev + " — перечитываю /me и ссылки");
            WakeActivation();
            OnUi(delegate
            {
                RefreshAccountAsync();
                MaybeRetryOnSubRev(subRev);
            });
        }

        /// <summary>
        /// Expiry ticks are read atomically because NoteSubscriptionExpiryForWait may store them
        /// from another thread. A value of 0 or below means no known expiry and becomes null.
        /// </summary>
        bool ShouldHoldHeartbeatWait()
        {
            long expiresAtTicks = Interlocked.Read(ref _expiresAtUtcTicks);
            DateTime? expiresAtUtc = expiresAtTicks <= 0L ? (DateTime?)null : new DateTime(expiresAtTicks, DateTimeKind.Utc);
            int? secondsUntilExpiry = HeartbeatWaitPolicy.SecondsUntil(expiresAtUtc, DateTime.UtcNow);
            return HeartbeatWaitPolicy.ShouldWait(_billingScreenOpen, _supportChatOpen, MsSincePayment(), secondsUntilExpiry, ServerAsksHeartbeatWait());
        }

        /// <summary>
        /// Returns -1 when no payment was noted. The unchecked subtraction survives TickCount
        /// wrapping. Example: at = int.MaxValue-100 and now = int.MinValue+50 gives 151.
        /// </summary>
        int MsSincePayment()
        {
            int at = _lastPaymentTick;
            if (at == 0) return -1;
            return unchecked(Environment.TickCount - at);
        }

        void NotePaymentStartedForWait()
        {
            int now = Environment.TickCount;
            // 0 is reserved as "no payment", so a tick of exactly 0 is stored as 1.
            _lastPaymentTick = now == 0 ? 1 : now;
            KickHeartbeatWait();
        }

        void NoteSubscriptionExpiryForWait(DateTime? expiresAtUtc)
        {
            // Null is stored as 0, which ShouldHoldHeartbeatWait reads as no expiry.
            long ticks = expiresAtUtc.HasValue ? expiresAtUtc.Value.ToUniversalTime().Ticks : 0L;
            Interlocked.Exchange(ref _expiresAtUtcTicks, ticks);
            KickHeartbeatWait();
        }

        /// <summary>
        /// Wakes the heartbeat on a pool thread. _pulse is copied first, so a later swap does not
        /// change the queued beat. Exceptions are swallowed because an unhandled exception on a
        /// pool thread would end the process.
        /// </summary>
        void KickHeartbeatWait()
        {
            var pulse = _pulse;
            if (pulse == null) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    pulse.Beat();
                }
                catch (Exception) { }
            });
        }

        // Главный поток: балуны и полоска поддержки. Своих сетевых походов нет.
        void HandlePulseNotices(HeartbeatNotices notices)
        {
            // Support is decided first. When the server sends a last message id, the notice is
            // decided by id; otherwise it is decided by the unread counter against a stored
            // baseline. A shown support balloon returns at once, so the offer balloon waits for a
            // later pulse.
            if (_demo || notices == null || _trayIcon == null || IsDisposed) return;
            string noticeState = "notices (пульс): supportUnread=" + NoticeNum(notices.SupportUnread)
                + " (помним " + NoticeNum(SupportNoticeBaseline()) + ") lastId=" + NoticeNum(notices.SupportLastMessageId)
                + " (уведомляли до " + NoticeNum(SupportNoticeId()) + ") offerPending=" + (notices.OfferPending ? "true" : "false")
                + " campaign=" + NoticeText(notices.OfferCampaignId);
            WriteGated("pulse_notices", noticeState);
            UpdateSupportBlink(notices);
            // Counts as reading only when the window is visible, not minimized and on the support
            // section.
            bool chatVisible = Visible && WindowState != FormWindowState.Minimized && string.Equals(_nav.Current, "support", StringComparison.Ordinal);
            int baseline = SupportNoticeBaseline();
            bool byMessageId = notices.SupportLastMessageId != null;
            int notifiedId = SupportNoticeId();
            bool supportNotice = byMessageId
                ? TrayNoticePolicy.ShouldShowSupportById(notices.SupportLastMessageId, notices.SupportUnread, notifiedId)
                : TrayNoticePolicy.ShouldShowSupport(notices.SupportUnread, baseline);
            // The id or baseline is saved only in this branch, when the balloon is really shown.
            if (!chatVisible && supportNotice)
            {
                if (byMessageId)
                {
                    WriteSupportNoticeId(TrayNoticePolicy.SupportNotifiedIdAfter(notices.SupportLastMessageId, notifiedId));
                    AppLog.Write("notices: балун поддержки показываю — новый ответ #" + NoticeNum(notices.SupportLastMessageId) + " (уведомляли до " + NoticeNum(notifiedId) + ")");
                }
                else
                {
                    WriteSupportNoticeBaseline(TrayNoticePolicy.SupportBaselineAfterShow(notices.SupportUnread));
                    AppLog.Write("notices: балун поддержки показываю — счётчик вырос (" + NoticeNum(baseline) + " → " + NoticeNum(notices.SupportUnread) + ")");
                }
                ShowTrayNotice(TrayNoticeKind.Support, SupportNoticeTitle, String.IsNullOrEmpty(notices.SupportPreview) ? SupportNoticeText : notices.SupportPreview);
                return;
            }
            else
            {
                if (supportNotice)
                {
                    WriteGated("pulse_support_quiet", "notices: балуна поддержки нет — открыт раздел поддержки при видимом окне (не запомнено, догонит следующим пульсом)");
                }
                else if (byMessageId)
                {
                    // Even without a balloon, the notified id may move forward to the current
                    // message, so an answer already read is not announced later.
                    int notesAfter = TrayNoticePolicy.SupportNotifiedIdAfter(notices.SupportLastMessageId, notifiedId);
                    if (notesAfter != notifiedId)
                    {
                        WriteSupportNoticeId(notesAfter);
                        AppLog.Write("notices: балуна поддержки нет — непрочитанного нет, планка сдвинута до #" + NoticeNum(notesAfter));
                    }
                    else if (notices.SupportUnread != null && notices.SupportUnread.Value > 0)
                    {
                        WriteGated("pulse_support_quiet", "notices: балуна поддержки нет — про ответ #" + NoticeNum(notices.SupportLastMessageId) + " уже уведомляли");
                    }
                }
                else if (notices.SupportUnread != null && notices.SupportUnread.Value > 0)
                {
                    WriteGated("pulse_support_quiet", "notices: балуна поддержки нет — счётчик не вырос (" + NoticeNum(baseline) + " → " + NoticeNum(notices.SupportUnread) + ")");
                }
                // Every branch without a balloon still lets the policy adjust the counter
                // baseline; it is written only if it changed.
                int baselineAfter = TrayNoticePolicy.SupportBaselineWithoutShow(notices.SupportUnread, baseline);
                if (baselineAfter != baseline)
                {
                    WriteSupportNoticeBaseline(baselineAfter);
                }
            }
            // Акция — балун по политике сервера.
            var policy = CurrentOfferPolicy();
            if (policy.ToastDisabled)
            {
                if (notices.OfferPending) WriteGated("pulse_offer_quiet", "notices: балуна акции нет — сервер выключил его политикой");
            }
            else if (notices.OfferPending && BroadcastHoldsOfferBalloon(notices.OfferCampaignId))
            {
                // Балун акции держит рассылка этой кампании — дубль не нужен.
            }
            else
            {
                // In once-per-campaign mode the last announced campaign is passed to the policy.
                // In cooldown mode null is passed, and the cooldown in seconds decides instead.
                // The campaign is saved before the balloon is shown.
                if (TrayNoticePolicy.ShouldShowOffer(notices.OfferPending, notices.OfferCampaignId, policy.ToastOncePerCampaign ? OfferNoticeCampaign() : null))
                {
                    if (policy.ToastOncePerCampaign || OfferNoticeCooldownPassed(policy.ToastCooldownS))
                    {
                        WriteOfferNoticeCampaign(notices.OfferCampaignId);
                        AppLog.Write("notices: балун акции показываю (кампания " + NoticeText(notices.OfferCampaignId) + ", режим " + policy.ToastMode + ")");
                        ShowTrayNotice(TrayNoticeKind.Offer, OfferNoticeTitle, OfferNoticeText);
                        return;
                    }
                }
                if (notices.OfferPending)
                {
                    WriteGated("pulse_offer_quiet", "notices: балуна акции нет — " + (String.IsNullOrEmpty(notices.OfferCampaignId) ? "сервер не прислал id кампании" : "эту кампанию уже показывали") + " (режим " + policy.ToastMode + ")");
                }
            }
        }

        /// <summary>
        /// Null becomes a dash; numbers use invariant culture so log lines look the same on every
        /// machine locale.
        /// </summary>
        static string NoticeNum(int? value)
        {
            return value == null ? "—" : value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        static string NoticeText(string value)
        {
            return string.IsNullOrEmpty(value) ? "—" : value;
        }

        /// <summary>
        /// Clearing _trayServiceBalloonTick makes the click handler treat this balloon as the one
        /// on screen. A trial kind is remembered until Windows confirms the balloon was shown, and
        /// any other kind clears that pending state.
        /// </summary>
        void ShowTrayNotice(TrayNoticeKind kind, string title, string text)
        {
            // Трей один: сервисный балун, ещё не показанный Windows, вытесняется.
            DisplaceServiceBalloon();
            _trayBalloonKind = kind;
            _trayServiceBalloonTick = null;
            _trayBalloonTick = Environment.TickCount;
            _trialBalloonPending = TrayNoticePolicy.IsTrialNotice(kind) ? kind : TrayNoticeKind.None;
            _trayIcon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);
            AppLog.Write("notices: балун отдан Windows «" + title + "»");
        }

        /// <summary>
        /// While a service balloon is still on screen, the click is routed with that in mind, and
        /// the stored kind and trial or service bookkeeping are left untouched. Otherwise the kind
        /// is consumed first. The window is restored before any target opens.
        /// </summary>
        void OnTrayBalloonClicked()
        {
            var kind = _trayBalloonKind;
            bool serviceShowing = TrayNoticePolicy.ServiceBalloonOnScreen(MsSince(_trayServiceBalloonTick));
            TrayNoticeTarget target = TrayNoticePolicy.ClickTarget(kind, serviceShowing);
            if (!serviceShowing)
            {
                _trayBalloonKind = TrayNoticeKind.None;
                if (TrayNoticePolicy.IsTrialNotice(kind)) NoteTrialBalloonClicked(kind);
                if (TrayNoticePolicy.IsServiceNotice(kind)) NoteServiceBalloonConfirmed("click");
            }
            RestoreWindow();
            switch (target)
            {
                case TrayNoticeTarget.Support:
                    OpenChat();
                    break;
                case TrayNoticeTarget.Offer:
                    // If a broadcast owns the offer balloon, the click only restores the window.
                    if (OfferBalloonYieldsToBroadcast()) break;
                    OpenOfferPromoFromNotice();
                    break;
                case TrayNoticeTarget.Plans:
                    OpenPlans(PlansModeForRenew(_account));
                    break;
                case TrayNoticeTarget.TrialPaywall:
                    OpenTrialPaywall("toast");
                    break;
                case TrayNoticeTarget.EmailGate:
                    OpenEmailGateFromToast();
                    break;
            }
        }

        /// <summary>
        /// The pending trial kind is cleared before it is noted, so a second shown event does not
        /// count it twice.
        /// </summary>
        void OnTrayBalloonShown()
        {
            NoteServiceBalloonConfirmed("shown");
            var kind = _trialBalloonPending;
            if (kind == TrayNoticeKind.None) return;
            _trialBalloonPending = TrayNoticeKind.None;
            NoteTrialBalloonShown(kind);
        }

        void OpenOfferPromoFromNotice()
        {
            OpenOfferPromoFromNotice(null);
        }

        // noOffer вызывается, когда выясняется — клику уже нечего показать.
        void OpenOfferPromoFromNotice(Action noOffer)
        {
            ThreadPool.QueueUserWorkItem(delegate { OfferNoticeWorker(noOffer); });
        }

        /// <summary>
        /// Runs on a pool thread. It returns silently when signed out or without a token. The offer
        /// is fetched fresh and recorded, which also reprices the showcase, and its liveness is
        /// checked again. Only then is the promo opened on the UI thread, where ShowOfferPromo
        /// applies its own guards.
        /// </summary>
        void OfferNoticeWorker(Action noOffer)
        {
            try
            {
                if (IsSignedOutBarrierUp()) return;
                var token = CachedToken();
                if (string.IsNullOrEmpty(token)) return;
                DateTime askedAt = DateTime.UtcNow;
                var response = _billing.GetOfferResponse(token);
                RememberLiveOffer(response, askedAt);
                var offer = response.Offer;
                if (offer == null)
                {
                    AppLog.Write("offer: клик по балуну — сервер акции не дал");
                    OnOfferGoneForNotice(noOffer);
                    return;
                }
                // Живость проверяем заново: мёртвую акцию не показываем.
                if (!OfferPricePolicy.IsLive(offer, DateTime.UtcNow))
                {
                    AppLog.Write("offer: клик по балуну — акция уже не живая (кампания " + offer.CampaignId + ")");
                    OnOfferGoneForNotice(noOffer);
                    return;
                }
                // Сама форма — на UI-потоке.
                OnUi(delegate { ShowOfferPromo(offer); });
            }
            catch (Exception e)
            {
                AppLog.Write("offer_notice_open_fail " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Акции нет: промо-полоска обновляется на UI-потоке.
        void OnOfferGoneForNotice(Action noOffer)
        {
            // The promo slot is updated first, then the caller's noOffer callback runs, both on
            // the UI thread.
            OnUi(delegate
            {
                UpdatePromoSlot();
                if (noOffer != null) noOffer();
            });
        }

        /// <summary>
        /// Loaded lazily from settings. A failed read caches 0, so settings are not tried again in
        /// this session.
        /// </summary>
        int SupportNoticeBaseline()
        {
            if (!_supportNoticeBaseline.HasValue)
            {
                try
                {
                    _supportNoticeBaseline = AppSettings.SupportUnreadNotified;
                }
                catch (Exception)
                {
                    _supportNoticeBaseline = 0;
                }
            }
            return _supportNoticeBaseline.Value;
        }

        void WriteSupportNoticeBaseline(int value)
        {
            // The in-memory value is updated first, so it holds for the session even if saving to
            // settings fails.
            _supportNoticeBaseline = value;
            try
            {
                AppSettings.SupportUnreadNotified = value;
            }
            catch (Exception) { }
        }

        int SupportNoticeId()
        {
            if (!_supportNoticeId.HasValue)
            {
                try
                {
                    // Same lazy load as the baseline; a failed read caches 0.
                    _supportNoticeId = AppSettings.SupportNotifiedId;
                }
                catch (Exception)
                {
                    _supportNoticeId = 0;
                }
            }
            return _supportNoticeId.Value;
        }

        void WriteSupportNoticeId(int value)
        {
            // As with the baseline, memory is updated before the settings write.
            _supportNoticeId = value;
            try
            {
                AppSettings.SupportNotifiedId = value;
            }
            catch (Exception) { }
        }

        // Точка на боковом «Поддержка»: загорается новым ответом, гаснет, когда чат прочитан.
        void UpdateSupportBlink(HeartbeatNotices notices)
        {
            // A missing counter changes nothing, leaving the current blink state. The count is
            // kept for MarkSupportSeen.
            var unread = notices.SupportUnread;
            if (unread == null) return;
            _supportUnread = unread.Value;
            // «Прочитано» — по фактическому открытию чата.
            if (string.Equals(_nav.Current, "support", StringComparison.Ordinal))
            {
                MarkSupportSeen();
                return;
            }
            int seenBaseline = SupportSeenBaseline();
            int adopted = TrayNoticePolicy.SupportBaselineWithoutShow(unread, seenBaseline);
            if (adopted != seenBaseline)
            {
                WriteSupportSeenBaseline(adopted);
                seenBaseline = adopted;
            }
            // The flash baseline lives only in memory, as does _supportFlashId, so taskbar-flash
            // state restarts with the app.
            _supportFlashBaseline = TrayNoticePolicy.SupportBaselineWithoutShow(unread, _supportFlashBaseline);
            if (!TrayNoticePolicy.ShouldBlinkSupport(unread, seenBaseline))
            {
                SetSupportBlink(false);
                if (unread.Value > 0) WriteGated("pulse_support_blink", "notices: пульсации кнопки нет — счётчик не вырос сверх прочитанного (база " + NoticeNum(seenBaseline) + ", счётчик " + NoticeNum(unread) + ")");
                return;
            }
            bool byMessageId = notices.SupportLastMessageId != null;
            SetSupportBlink(true);
            WriteGated("pulse_support_blink", "notices: пульсация кнопки «Поддержка» включена (" + NoticeNum(unread) + " > " + NoticeNum(seenBaseline) + ")");
            // The taskbar flash is tracked apart from the nav dot: by message id when the server
            // sends one, otherwise by the flash baseline.
            if (!(byMessageId
                ? TrayNoticePolicy.ShouldShowSupportById(notices.SupportLastMessageId, unread, _supportFlashId)
                : TrayNoticePolicy.ShouldFlashSupportTaskbar(unread, _supportFlashBaseline)))
            {
                WriteGated("pulse_taskbar_flash", byMessageId
                    ? "notices: мигания панели задач нет — про ответ #" + NoticeNum(notices.SupportLastMessageId) + " уже мигали"
                    : "notices: мигания панели задач нет — счётчик не вырос сверх отмигавшего (" + NoticeNum(_supportFlashBaseline) + " → " + NoticeNum(unread) + ")");
                return;
            }
            // Мигание записываем, только если до панели задач дошло.
            if (FlashTaskbarAttention())
            {
                if (byMessageId) _supportFlashId = TrayNoticePolicy.SupportNotifiedIdAfter(notices.SupportLastMessageId, _supportFlashId);
                else _supportFlashBaseline = TrayNoticePolicy.SupportFlashBaselineAfterFlash(unread);
            }
        }

        // Чат реально открыт: всё непрочитанное считаем прочитанным.
        void MarkSupportSeen()
        {
            // The seen baseline is taken from the last stored unread count. It is always written,
            // but logged only when it changed. The flash baseline is set to the same value.
            var mark = TrayNoticePolicy.SupportSeenAfterOpen(_supportUnread);
            if (mark != SupportSeenBaseline()) AppLog.Write("notices: чат открыт — мигание погашено, прочитано " + NoticeNum(mark));
            WriteSupportSeenBaseline(mark);
            _supportFlashBaseline = mark;
            SetSupportBlink(false);
        }

        /// <summary>
        /// The side nav may be null. Turning the blink off also stops taskbar attention; turning it
        /// on does not start a flash, which UpdateSupportBlink requests separately.
        /// </summary>
        void SetSupportBlink(bool on)
        {
            if (_sideNav != null) _sideNav.SetAttention(SideNavItem.Support, on);
            if (!on) StopTaskbarAttention();
        }
    }
}
