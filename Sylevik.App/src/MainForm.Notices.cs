/*
 * Drives three kinds of subscription messages on the main form: one-time trial balloons ("trial
 * ended" and "last day") with the automatic paywall, subscription service notices from the pulse,
 * and stored broadcasts. Account changes, a periodic tick and trial-block reports from any thread
 * (marshalled through OnUi) all end in CheckTrialNotices. CheckTrialNotices first asks
 * TrialNoticePolicy.Paywall for a verdict and falls back to balloons only in the default case.
 * Per-key marks written through WriteTrialMark stop a message from repeating. Service notices are
 * remembered in settings and become cards, with at most one tray balloon per pulse. That balloon
 * then waits for a confirmation, a displacement or a 20 s timeout. Broadcasts live in a lazily
 * built desk that is restored from settings on first use, saved after changes, sealed at an
 * account boundary and adopted again by an owner key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Content;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    public sealed partial class MainForm : Form, IMessageFilter, ITrayHost
    {
        // ------------------------------------------------------------------
        // Одноразовые уведомления о подписке: истёк триал и последний день
        // ------------------------------------------------------------------

        private void RefreshWasTrialSnapshot()
        {
            // Caches whether the current key, account status and expiry still count as a trial. It
            // must be re-run whenever the stored key changes.
            _trialWasTrialSnapshot = TrialNoticePolicy.WasTrial(TrialNoticeKey(), _account?.Status,
                AccountExpiresAtUtc());
        }

        /// <summary>
        /// Balloons and the paywall need a tray icon and a live form, and they are off in demo
        /// mode.
        /// </summary>
        private bool TrialNoticesEnabled()
        {
            return !_demo && _trayIcon != null && !IsDisposed;
        }

        /// <summary>
        /// The order matters: the new key is written first, so both the snapshot and the check
        /// below read the key that matches this account state.
        /// </summary>
        private void NoteAccountForTrialNotices()
        {
            if (_demo) return;
            var key = TrialNoticePolicy.NextKey(TrialNoticeKey(), _account?.Status,
                AccountExpiresAtUtc());
            WriteTrialNoticeKey(key);
            RefreshWasTrialSnapshot();
            CheckTrialNotices();
        }

        private void NoteTrialBlock(string where, bool serverSaysTrial)
        {
            if (_demo) return;
            // The block may be reported off the UI thread. Demo mode returns before anything is
            // queued.
            OnUi(delegate { NoteTrialBlockOnUi(where, serverSaysTrial); });
        }

        private void NoteTrialBlockOnUi(string where, bool serverSaysTrial)
        {
            if (!TrialNoticesEnabled()) return;
            // With a manual subscription URL configured, trial blocks produce no notices at all.
            if (!string.IsNullOrEmpty(SafeManualSubUrl())) return;
            var status = _account?.Status;
            var expireAt = AccountExpiresAtUtc();
            if (serverSaysTrial)
            {
                // When the server says the trial has ended, the policy may replace the stored key.
                // The key is therefore read again below rather than reused from before this write.
                WriteTrialNoticeKey(TrialNoticePolicy.AdoptKeyForServerTrialEnded(TrialNoticeKey(), expireAt));
            }
            RefreshWasTrialSnapshot();
            var key = TrialNoticeKey();
            // Blocks that do not belong to a trial are ignored and leave _trialBlockSeen
            // unchanged.
            if (!TrialNoticePolicy.WasTrial(key, status, expireAt)) return;
            _trialBlockSeen = true;
            // The funnel and block lines are logged once per key, so repeated blocks under the
            // same key add only the check.
            if (_funnelTrialBlockedKey != key)
            {
                _funnelTrialBlockedKey = key;
                AppLog.Write("funnel step=trial_blocked key=" + TrialNoticePolicy.KeyText(key.Value));
                AppLog.Write("trial_notice block where=" + where);
            }
            CheckTrialNotices();
        }

        private void TickTrialNotices()
        {
            // CheckDue is given the milliseconds since the last check, so checks run at the
            // policy's interval and not on every tick.
            if (_demo || !TrialNoticePolicy.CheckDue(MsSince(_trialNoticeCheckTick))) return;
            CheckTrialNotices();
        }

        private void CheckTrialNotices()
        {
            // This is a re-entrancy guard: a nested call made while a paywall or balloon is
            // opening returns at once. The finally block always clears the guard, including on the
            // early returns.
            if (_trialNoticeBusy) return;
            _trialNoticeBusy = true;
            try
            {
                // The tick is stamped before the enabled test, so a disabled run still restarts
                // the interval counted by TickTrialNotices.
                _trialNoticeCheckTick = Environment.TickCount;

                if (!TrialNoticesEnabled()) return;
                var state = _account?.Status;
                var expireAt = AccountExpiresAtUtc();
                var manualKey = !string.IsNullOrEmpty(SafeManualSubUrl());
                var key = TrialNoticeKey();
                var marks = TrialMarks();
                var connecting = _state == ConnectionState.Connecting;
                // Always false on this path, so the policy is never asked for a preview here.
                var preview = false;
                var decision = TrialNoticePolicy.Paywall(new TrialPaywallInput
                {
                    Status = state, ExpireAtUtc = expireAt, Key = key, Marks = marks,
                    ManualKey = manualKey, Preview = preview,
                    BlockSeen = _trialBlockSeen,
                    StartupOfferSettled = _startupOfferSettled, StartupOfferShown = _startupOfferShown,
                    PaymentOpen = _paymentForm != null,
                    OutstandingPayment = HasOutstandingPayment,
                    OfferFormOpen = _offerFormOpen,
                    DialogOpen = TopmostDialog() != null,
                    UpdateInFlight = _installGuard.InFlight,
                    WindowVisible = Visible && WindowState != FormWindowState.Minimized,
                    Connecting = connecting, OfferLive = LiveOfferForPaywall() != null,
                });
                switch (decision.Verdict)
                {
                    case TrialPaywallVerdict.Open:
                        // For an offer target, the broadcast layer is asked first. True means a
                        // broadcast already counts as the paywall, so it is only marked. False
                        // means the broadcast holds it back and nothing opens. Null falls through
                        // to the normal automatic open.
                        if (decision.Target == TrialPaywallTarget.Offer)
                        {
                            var broadcastOffer = LiveOfferForPaywall();
                            var wallet = BroadcastCountsTrialPaywall(broadcastOffer?.CampaignId);
                            if (wallet == true) { MarkTrialPaywall("broadcast", "broadcast"); break; }
                            if (wallet == false)
                                return;
                            OpenTrialPaywallAuto(decision.Target);
                        }
                        else OpenTrialPaywallAuto(decision.Target);
                        break;
                    // The policy counts the paywall as shown without opening anything, so only the
                    // marks and logs are written.
                    case TrialPaywallVerdict.Counted:
                        MarkTrialPaywall(decision.Source, decision.Target);
                        break;
                    case TrialPaywallVerdict.Deferred:
                        break;
                    default:
                        // The balloon path starts here. "Ended" is tried first with its own
                        // attempt counter, and the same input is then reused for "last day".
                        var triNotice = new TrialNoticeInput { Status = state, DaysLeft = _account?.DaysLeft ?? 0, ExpireAtUtc = expireAt, NowUtc = DateTime.UtcNow, ClockSkewS = _account?.ServerClockSkewS, Key = key, Marks = marks, Attempts = _trialEndedAttempts, ManualKey = manualKey, Preview = preview, Connecting = connecting, BlockSeen = _trialBlockSeen, MsSinceLastBalloon = MsSinceLastBalloon() };
                        var endedReason = TrialNoticePolicy.EndedReason(triNotice);
                        // A null reason means the balloon may be shown now. An "attempts" reason
                        // while the Ended mark is still missing means retries are exhausted, so
                        // the notice is marked as given up.
                        if (endedReason == null) ShowTrialBalloon(TrialNoticeKind.Ended, key.Value);
                        else if (endedReason == "attempts" && (marks & TrialNoticeMarks.Ended) == 0)
                            GiveUpTrialBalloon(TrialNoticeKind.Ended, key.Value);
                        else
                        {
                            // The last-day check needs its own counter, so only Attempts is
                            // swapped before the input is reused.
                            triNotice.Attempts = _trialLastDayAttempts;
                            var lastDayReason = TrialNoticePolicy.LastDayReason(triNotice);
                            if (lastDayReason == null) ShowTrialBalloon(TrialNoticeKind.LastDay, key.Value);
                            else if (lastDayReason == "attempts" && (marks & TrialNoticeMarks.LastDay) == 0)
                                GiveUpTrialBalloon(TrialNoticeKind.LastDay, key.Value);
                            else if (lastDayReason == "clock" && !_trialClockSkipLogged)
                            {
                                // The clock-skew skip is logged once per process run, because this
                                // flag is not cleared in this code.
                                _trialClockSkipLogged = true;
                                AppLog.Write("trial_notice skip kind=last_day reason=clock skew_s=" + (_account?.ServerClockSkewS?.ToString(CultureInfo.InvariantCulture) ?? "?") + " key=" + TrialNoticePolicy.KeyText(key.Value));
                            }
                        }
                        break;
                }
            }
            finally { _trialNoticeBusy = false; }
        }

        private int MsSinceLastBalloon()
        {
            // A negative MsSince is treated as "no balloon recorded". For example, a = -1 and b =
            // 5000 gives 5000, and a = 3000 and b = 8000 gives 3000. If both are negative, b is
            // returned.
            int a = MsSince(_trayBalloonTick), b = MsSince(_trayServiceBalloonTick);
            return a < 0 ? b : b < 0 ? a : Math.Min(a, b);
        }

        // -- показ -------------------------------

        private void ShowTrialBalloon(TrialNoticeKind kind, long key)
        {
            // The attempt counter rises before each show. The mark is not written here: it waits
            // for NoteTrialBalloonShown, so a balloon that was never confirmed can be retried
            // until the policy answers "attempts".
            if (kind == TrialNoticeKind.LastDay)
            {
                _trialLastDayAttempts++;
                ShowTrayNotice(TrayNoticeKind.TrialLastDay, TrialLastDayNoticeTitle, TrialLastDayNoticeBody);
            }
            else
            {
                _trialEndedAttempts++;
                ShowTrayNotice(TrayNoticeKind.TrialEnded, TrialEndedNoticeTitle, TrialEndedNoticeBody);
            }
            FlashTaskbarAttention();
        }

        private void NoteTrialBalloonShown(TrayNoticeKind trayKind)
        {
            // Only TrialLastDay maps to LastDay. Every other tray kind is treated as Ended.
            var kind = trayKind == TrayNoticeKind.TrialLastDay ? TrialNoticeKind.LastDay : TrialNoticeKind.Ended;
            var key = TrialNoticeKey();
            // With no key, or with the mark already set, this returns early, so a second
            // confirmation of the same balloon logs and tracks nothing.
            if (key == null || (TrialMarks() & TrialNoticePolicy.MarkFor(kind)) != 0) return;
            WriteTrialMark(TrialNoticePolicy.MarkFor(kind));
            AppLog.Write("trial_notice kind=" + TrialNoticePolicy.KindText(kind) + " shown=1 key=" + TrialNoticePolicy.KeyText(key.Value));
            TrackSubNotice(SubNoticeKindFor(kind), true, null, SubscriptionNoticePolicy.DaysLeft(AccountExpiresAtUtc(), DateTime.UtcNow));
        }

        private static string SubNoticeKindFor(TrialNoticeKind kind)
        {
            return kind == TrialNoticeKind.LastDay ? "trial_last_day" : "trial_ended";
        }

        private void NoteTrialBalloonClicked(TrayNoticeKind trayKind)
        {
            // The pending balloon is cleared first. The click also counts as the shown
            // confirmation if none arrived before it.
            _trialBalloonPending = TrayNoticeKind.None;
            NoteTrialBalloonShown(trayKind);
            var kind = trayKind == TrayNoticeKind.TrialLastDay ? TrialNoticeKind.LastDay : TrialNoticeKind.Ended;
            AppLog.Write("trial_notice_click kind=" + TrialNoticePolicy.KindText(kind));
        }

        private void GiveUpTrialBalloon(TrialNoticeKind kind, long key)
        {
            _trialBalloonPending = TrayNoticeKind.None;
            // The mark is written even though the user never saw the balloon, so the policy stops
            // retrying this kind for this key.
            WriteTrialMark(TrialNoticePolicy.MarkFor(kind));
            AppLog.Write("trial_notice kind=" + TrialNoticePolicy.KindText(kind) + " shown=0 reason=unconfirmed key=" + TrialNoticePolicy.KeyText(key));
            TrackSubNotice(SubNoticeKindFor(kind), false, "unconfirmed", SubscriptionNoticePolicy.DaysLeft(AccountExpiresAtUtc(), DateTime.UtcNow));
        }

        // -- paywall ------------------

        private Sylevik.Core.OfferInfo LiveOfferForPaywall()
        {
            var offer = CurrentLiveOffer();
            // An offer counts only while OfferPricePolicy considers it live at the current UTC
            // time. Otherwise the paywall targets the plans.
            return offer != null && OfferPricePolicy.IsLive(offer, DateTime.UtcNow) ? offer : null;
        }

        private void OpenTrialPaywallAuto(TrialPaywallTarget target)
        {
            // Automatic opens are always recorded with the source "block".
            MarkTrialPaywall("block", target);
            OpenTrialAddress(target);
        }

        private void OpenTrialPaywall(string source)
        {
            if (!TrialNoticesEnabled()) return;
            // While a broadcast dialog is open, a manual paywall request is only logged and does
            // nothing else.
            if (_broadcastDialogOpen)
            {
                AppLog.Write("paywall_auto shown=0 source=" + source + " reason=broadcast");
                return;
            }
            var target = LiveOfferForPaywall() != null ? TrialPaywallTarget.Offer : TrialPaywallTarget.Plans;
            MarkTrialPaywall(source, target);
            OpenTrialAddress(target);
        }

        private void MarkTrialPaywall(string source, TrialPaywallTarget target)
        {
            MarkTrialPaywall(source, TrialNoticePolicy.TargetText(target));
        }

        private void MarkTrialPaywall(string source, string targetText)
        {
            var key = TrialNoticeKey();
            var keyText = key.HasValue ? TrialNoticePolicy.KeyText(key.Value) : "-";
            // The paywall mark is written first. If the Ended balloon was never shown, it is
            // marked too, because the paywall takes its place, and it is tracked as not shown with
            // the reason "paywall". A missing key is logged as "-".
            WriteTrialMark(TrialNoticeMarks.Paywall);
            if ((TrialMarks() & TrialNoticeMarks.Ended) == 0)
            {
                WriteTrialMark(TrialNoticeMarks.Ended);
                AppLog.Write("trial_notice kind=ended shown=0 reason=paywall key=" + keyText);
                TrackSubNotice("trial_ended", false, "paywall", SubscriptionNoticePolicy.DaysLeft(AccountExpiresAtUtc(), DateTime.UtcNow));
            }
            AppLog.Write("paywall_auto shown=1 source=" + source + " target=" + targetText);
        }

        private void OpenTrialAddress(TrialPaywallTarget target)
        {
            // The offer promo opens only when no payment form, outstanding payment or offer form
            // is in the way. Otherwise control falls through to the plans, which are skipped as
            // well while a payment form is open.
            if (target == TrialPaywallTarget.Offer)
            {
                var offer = LiveOfferForPaywall();
                if (offer != null && _paymentForm == null && !HasOutstandingPayment && !_offerFormOpen)
                {
                    ShowOfferPromo(offer);
                    return;
                }
            }
            if (_paymentForm != null) return;
            OpenPlans(PlansModeForRenew(_account));
        }

        private void NoteFunnelPriceShown(string source)
        {
            // HashSet.Add returns false for a source already seen, so each source is logged once
            // per run.
            if (_demo || !_funnelPriceShown.Add(source)) return;
            AppLog.Write("funnel step=price_shown source=" + source);
        }

        // --------------------------------------------------------------
        // Сервисные уведомления о подписке
        // --------------------------------------------------------------

        private void InitServiceNotices()
        {
            LoadServiceNoticeMemory();
            RestoreServiceNoticeCards();
        }

        private void LoadServiceNoticeMemory()
        {
            // Loading happens at most once. The flag is set before parsing, so a failed parse
            // leaves an empty list and is not retried.
            if (_serviceNoticesLoaded) return;
            _serviceNoticesLoaded = true;
            try { _serviceNoticesSeen = ServiceNoticeMemory.Parse(AppSettings.ServiceNoticesSeen); }
            catch (Exception) { _serviceNoticesSeen = new List<ServiceNoticeMemory.Record>(); }
        }

        private bool IsServiceNoticeSeen(string id)
        {
            LoadServiceNoticeMemory();
            return ServiceNoticeMemory.Contains(_serviceNoticesSeen, id);
        }

        private void RememberServiceNotice(ServiceNotice notice)
        {
            LoadServiceNoticeMemory();
            // Add returns the list that is kept from now on. A failed write to settings is
            // ignored, so the id is still remembered for the rest of this run.
            _serviceNoticesSeen = ServiceNoticeMemory.Add(_serviceNoticesSeen,
            ServiceNoticeMemory.FromNotice(notice));
            try { AppSettings.ServiceNoticesSeen = ServiceNoticeMemory.Format(_serviceNoticesSeen); }
            catch (Exception) { }
        }

        private void RestoreServiceNoticeCards()
        {
            if (_demo || _contentStore == null) return;
            LoadServiceNoticeMemory();
            var now = DateTime.UtcNow;
            int n = 0;
            // Each stored record that is still relevant becomes a card again. When several trial
            // records qualify, the last one in the list ends up as the strip notice.
            foreach (var r in _serviceNoticesSeen)
            {
                if (!ServiceNoticeMemory.StillRelevant(r, now)) continue;
                var notice = r.ToNotice();
                _contentStore.PutLocal(BuildServiceNoticeCard(notice, now));
                if (notice.Kind == ServiceNoticeKind.Trial) _stripNotice = notice;
                n++;
            }
            if (n > 0) AppLog.Write("service_notice restored cards=" + n.ToString(CultureInfo.InvariantCulture));
        }

        private void OnPulseServiceNotices(IList<ServiceNotice> notices)
        {
            OnUi(delegate { HandleServiceNotices(notices); });
        }

        private void HandleServiceNotices(IList<ServiceNotice> notices)
        {
            // Each notice is looked up in the seen memory before anything else, so a notice
            // already handled never gives a second balloon.
            if (_demo || notices == null || IsDisposed) return;
            var now = DateTime.UtcNow;
            bool balloonSent = false;
            foreach (var n in notices)
            {
                var kind = ServiceNotices.KindSlug(n.Kind);
                if (IsServiceNoticeSeen(n.Id))
                {
                    // A skip is logged once per id per run, not on every pulse.
                    if (_serviceNoticeSkipLogged.Add(n.Id)) AppLog.Write("service_notice skip id=" + n.Id + " kind=" + kind + " reason=seen");
                    continue;
                }
                AppLog.Write("service_notice id=" + n.Id + " kind=" + kind
                    + " trial=" + (n.Trial ? "1" : "0") + " autorenew=" + (n.Autorenew ? "1" : "0")
                    + " access_until=" + IsoOrDash(n.AccessUntilUtc) + " created=" + IsoOrDash(n.CreatedAtUtc)
                    + " category=" + (n.Category ?? "-")
                    + " hours_left=" + SubscriptionNoticePolicy.HoursLeft(n.AccessUntilUtc, now).ToString(CultureInfo.InvariantCulture));
                // Deferred notices are not remembered, so they come back on a later pulse. Only
                // one balloon is sent per pulse, and none is sent while the balloon gap since the
                // last tray balloon has not yet passed.
                if (balloonSent) { AppLog.Write("service_notice deferred id=" + n.Id + " reason=one_per_pulse"); continue; }
                if (!TrialNoticePolicy.BalloonGapPassed(MsSinceLastBalloon())) { AppLog.Write("service_notice deferred id=" + n.Id + " reason=balloon_gap"); continue; }
                var notKind = SubscriptionNoticePolicy.TelemetryKind(n, now);
                var daysLeft = SubscriptionNoticePolicy.DaysLeft(n.AccessUntilUtc, now);
                // The notice is remembered before the manual-key test. Under a manual subscription
                // URL it is therefore marked as seen and tracked as not shown, and it never gets a
                // card or a balloon.
                RememberServiceNotice(n);
                if (!string.IsNullOrEmpty(SafeManualSubUrl()))
                {
                    TrackSubNotice(notKind, false, "manual_key", daysLeft);
                    continue;
                }
                // The card and the strip are updated even when balloons are disabled. In that case
                // the notice is only tracked with the reason "preview".
                AddServiceNoticeCard(n, now);
                if (n.Kind == ServiceNoticeKind.Trial) { _stripNotice = n; UpdatePlanStrip(); }
                if (!TrialNoticesEnabled()) { TrackSubNotice(notKind, false, "preview", daysLeft); continue; }
                balloonSent = true;
                // SubscriptionExpiring uses its own tray kind. Every other kind is shown with the
                // TrialLastDay tray kind.
                ShowTrayNotice(n.Kind == ServiceNoticeKind.SubscriptionExpiring ? TrayNoticeKind.SubscriptionExpiring : TrayNoticeKind.TrialLastDay,
                    SubscriptionNoticePolicy.Title(n, now), SubscriptionNoticePolicy.Body(n));
                // The notice stays pending until it is confirmed, displaced, or times out in
                // TickServiceNotices.
                _serviceNoticePending = n;
                _serviceNoticePendingTick = Environment.TickCount;
                FlashTaskbarAttention();
            }
        }

        private static string IsoOrDash(DateTime? utc)
        {
            // The value is formatted as given, without converting it to UTC, in the form
            // yyyy-MM-ddTHH:mm:ssZ. A null value becomes "-".
            return utc.HasValue ? utc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : "-";
        }

        private void NoteServiceBalloonConfirmed(string how)
        {
            var n = _serviceNoticePending; if (n == null) return;
            // Pending state is cleared before tracking, so a later displacement or timeout finds
            // nothing and cannot track the same notice again.
            _serviceNoticePending = null; _serviceNoticePendingTick = null;
            var now = DateTime.UtcNow;
            AppLog.Write("service_notice shown id=" + n.Id + " via=" + how);
            // The reason is "click" only for an ordinal match of "click". Any other way of
            // confirming is tracked with no reason.
            TrackSubNotice(SubscriptionNoticePolicy.TelemetryKind(n, now), true,
                string.Equals(how, "click", StringComparison.Ordinal) ? "click" : null,
                SubscriptionNoticePolicy.DaysLeft(n.AccessUntilUtc, now));
        }

        private void DisplaceServiceBalloon()
        {
            // Called when another balloon takes the tray. The pending notice is reported as not
            // shown with the reason "displaced".
            var n = _serviceNoticePending; if (n == null) return;
            _serviceNoticePending = null; _serviceNoticePendingTick = null;
            var now = DateTime.UtcNow;
            TrackSubNotice(SubscriptionNoticePolicy.TelemetryKind(n, now), false, "displaced",
                SubscriptionNoticePolicy.DaysLeft(n.AccessUntilUtc, now));
        }

        private void TickServiceNotices()
        {
            var n = _serviceNoticePending;
            // After 20000 ms (20 s) without a confirmation, the pending notice is tracked as not
            // shown with the reason "unconfirmed".
            if (n == null || MsSince(_serviceNoticePendingTick) < 20000) return;
            _serviceNoticePending = null; _serviceNoticePendingTick = null;
            var now = DateTime.UtcNow;
            TrackSubNotice(SubscriptionNoticePolicy.TelemetryKind(n, now), false, "unconfirmed",
                SubscriptionNoticePolicy.DaysLeft(n.AccessUntilUtc, now));
        }

        private void AddServiceNoticeCard(ServiceNotice notice, DateTime now)
        {
            if (_contentStore == null) return;
            // The bell and an open notices window are refreshed only when PutLocal reports true.
            if (_contentStore.PutLocal(BuildServiceNoticeCard(notice, now)))
            {
                UpdateBell();
                if (_noticesForm != null && !_noticesForm.IsDisposed) _noticesForm.ContentUpdated();
            }
        }

        private static ContentDoc BuildServiceNoticeCard(ServiceNotice notice, DateTime now)
        {
            // The card id is built from the kind slug and the notice id, so restoring from memory
            // and a new pulse produce the same id for the same notice. Expiring subscriptions get
            // the "critical" tone and everything else "high". Trial notices get a "choose a plan"
            // button label and other notices a "renew" label, and both buttons open the plans.
            bool critical = notice.Kind == ServiceNoticeKind.SubscriptionExpiring;
        return new ContentDoc
            {
                Id = "l:" + ServiceNotices.KindSlug(notice.Kind) + ":" + notice.Id, Ver = 1,
                Title = SubscriptionNoticePolicy.Title(notice, now),
                Tone = critical ? "critical" : "high",
                CreatedAtUtc = notice.CreatedAtUtc ?? now, Dismissible = true,
                Blocks = new List<ContentBlock>
                {
                    new ContentBlock { Kind = ContentBlockKind.Text, Id = "text#0",
                        Text = SubscriptionNoticePolicy.Body(notice), Tone = "normal" },
                    new ContentBlock { Kind = ContentBlockKind.Button, Id = "button#1",
                        Label = notice.Trial ? "Выбрать тариф" : "Продлить", Action = "open_plans",
                        Style = "primary" },
                },
            };
        }

        private void ApplyServiceNoticeToStrip(PlanStripModel model)
        {
            var n = _stripNotice;
            // The model is only checked for null. Only _stripNotice is changed here.
            if (model == null || n == null) return;
            var now = DateTime.UtcNow;
            var accessUntil = AccountExpiresAtUtc();
            // The strip notice is dropped once the account expires more than 5 minutes after the
            // notice's access end. For example, with a notice ending at 12:00, an account expiry
            // of 12:06 drops it and 12:04 keeps it.
            if (accessUntil.HasValue && n.AccessUntilUtc.HasValue
                && accessUntil.Value > n.AccessUntilUtc.Value.AddMinutes(5)) { _stripNotice = null; return; }
            // The notice is also dropped when the policy has no strip line for it at the current
            // time.
            if (SubscriptionNoticePolicy.StripLine(n, now) == null) _stripNotice = null;
        }

        private HomeNotice ServiceNoticeCandidate()
        {
            return HomeNoticeFactory.Service(_stripNotice, _planModel?.Kind, DateTime.UtcNow);
        }

        private void TrackSubNotice(string kind, bool shown, string reason, int daysLeft)
        {
            // Every call is logged. Telemetry is sent only when a telemetry client exists and demo
            // mode is off.
            AppLog.Write("sub_notice kind=" + kind + " shown=" + (shown ? "1" : "0")
                + " reason=" + (string.IsNullOrEmpty(reason) ? "-" : reason)
                + " days_left=" + daysLeft.ToString(CultureInfo.InvariantCulture));
            if (_telemetry != null && !_demo)
                _telemetry.Track("sub_notice", "info", kind, SubscriptionNoticePolicy.TelemetryData(kind, shown, reason, daysLeft), null);
        }


        // ==================================================================
        // Рассылки
        // ==================================================================

        private BroadcastDesk Broadcasts
        {
            get
            {
                // The desk is created on first access. Its CampaignPaid check always answers false
                // in demo mode and otherwise asks OfferPromoPolicy against the stored offer marks.
                if (_broadcastDesk == null)
                    _broadcastDesk = new BroadcastDesk(_startedAt)
                    {
                        CampaignPaid = campaign => !_demo
                            && OfferPromoPolicy.WasPaid(SafeOfferMarks(), campaign)
                    };
                return _broadcastDesk;
            }
        }

        internal static string BroadcastOwnerKey(string accountId)
        {
            // A null or empty account id gives no owner. Otherwise the key is the first 16
            // characters of DeviceId.Hash over a fixed prefix joined to the id.
            if (string.IsNullOrEmpty(accountId)) return null;
            return DeviceId.Hash("sylevik-broadcast-owner|" + accountId).Substring(0, 16);
        }

        internal static bool SameBroadcastAccount(AccountState before, AccountState after)
        {
            // The result is false when either state is null or when the first account id is empty,
            // so two accounts without ids never count as the same account.
            return before != null && after != null
                && !string.IsNullOrEmpty(before.AccountId)
                && string.Equals(before.AccountId, after.AccountId, StringComparison.Ordinal);
        }

        private string CurrentBroadcastOwner()
        {
            var a = _account;
            return a != null ? BroadcastOwnerKey(a.AccountId) : null;
        }

        private bool BroadcastPromoOn()
        {
            // Promo notices default to on, both in demo mode and when the setting cannot be read.
            if (_demo) return true;
            try { return AppSettings.PromoNoticesEnabled; }
            catch (Exception) { return true; }
        }

        private void InitBroadcasts()
        {
            if (_broadcastsLoaded) return;
            // The loaded flag is set even in demo mode, so demo mode never reads the stored
            // broadcasts.
            _broadcastsLoaded = true;
            if (_demo) return;
            var desk = Broadcasts;
            try
            {
                // The ledger is restored first, then the received store. The store is filtered by
                // ContentUrl.IsAllowed, judged at the current time, and given the stored sealed
                // flag. A read failure logs only the exception type, and the views are refreshed
                // anyway.
                desk.Ledger.Restore(AppSettings.BroadcastsLedger);
                desk.Store.Restore(AppSettings.BroadcastsReceived, ContentUrl.IsAllowed, DateTime.UtcNow,
                    AppSettings.BroadcastsSealed);
            }
            catch (Exception e) { AppLog.Write("broadcast: память не прочитана — " + e.GetType().Name); }
            if (!desk.Store.IsEmpty)
                AppLog.Write("broadcast: с диска " + desk.Store.Count.ToString(CultureInfo.InvariantCulture)
                    + (desk.Store.Sealed ? " (запечатано границей аккаунта)" : string.Empty));
            RefreshBroadcastViews();
        }

        private void PersistBroadcasts()
        {
            // Nothing is written before loading, because an unloaded desk is empty and would
            // otherwise clear the stored broadcasts. An empty ledger or store is saved as null.
            if (_demo || !_broadcastsLoaded) return;
            var desk = Broadcasts;
            try
            {
                AppSettings.BroadcastsLedger = desk.Ledger.IsEmpty ? null : desk.Ledger.ToJson();
                AppSettings.BroadcastsReceived = desk.Store.IsEmpty ? null : desk.Store.ToJson();
                AppSettings.BroadcastsSealed = desk.Store.Sealed;
            }
            catch (Exception e) { AppLog.Write("broadcast: память не записана — " + e.GetType().Name); }
        }

        private void OnPulseBroadcasts(IList<BroadcastNotice> notices, bool fromPulse)
        {
            // Only broadcasts that come from the pulse are treated as authoritative. The text
            // label only names the source in the log.
            OnUi(delegate { HandleBroadcasts(notices, fromPulse ? "пульс" : "ожидание", fromPulse); });
        }

        private void HandleBroadcasts(IList<BroadcastNotice> notices, string source, bool authoritative)
        {
            if (IsDisposed) return;
            // Stored state is loaded before the new notices are applied, so Apply works against
            // what was saved on disk.
            InitBroadcasts();
            var r = Broadcasts.Apply(notices, authoritative, DateTime.UtcNow, CurrentBroadcastOwner());
            if (r.Persist) PersistBroadcasts();
            if (r.Changed)
                AppLog.Write(r.Current.Count == 0 ? "broadcast (" + source + "): рассылок нет" : "broadcast (" + source + "): " + string.Join("; ", r.Current));
            RefreshBroadcastViews();
            MaybePromptBroadcast();
        }

        private void SealBroadcasts(string why)
        {
            if (_demo) return;
            InitBroadcasts();
            // Data is saved only when Seal reports a change. The hold-log sets are always cleared,
            // so the offer and paywall hold messages are logged again for the next account.
            if (Broadcasts.Seal())
            {
                PersistBroadcasts();
                AppLog.Write("broadcast: граница аккаунта (" + why + ") — хранилище запечатано ("
                    + Broadcasts.Store.Count.ToString(CultureInfo.InvariantCulture) + ")");
            }
            _broadcastOfferHoldLogged.Clear();
            _broadcastPaywallHoldLogged.Clear();
            RefreshBroadcastViews();
        }

        private void AdoptBroadcasts()
        {
            if (_demo) return;
            var owner = CurrentBroadcastOwner();
            if (owner == null) return;
            InitBroadcasts();
            var wasSealed = Broadcasts.Store.Sealed;
            // Without a current owner, or when Adopt reports no change, nothing is saved or
            // refreshed.
            if (!Broadcasts.Store.Adopt(owner)) return;
            PersistBroadcasts();
            if (wasSealed) AppLog.Write("broadcast: хранилище после границы аккаунта — снова видно ("
                + Broadcasts.Store.Count.ToString(CultureInfo.InvariantCulture) + ")");
            RefreshBroadcastViews();
            MaybePromptBroadcast();
        }

        private void NoteBroadcastLiveOffer(OfferInfo offer, DateTime askedAtUtc)
        {
            OnUi(delegate
            {
                var desk = Broadcasts;
                // The offer is always replaced, but its as-of time only moves forward. For
                // example, with an as-of time of 10:00, an answer asked at 09:59 still sets the
                // offer and leaves the time at 10:00.
                desk.LiveOffer = offer;
                if (!desk.LiveOfferAsOfUtc.HasValue || askedAtUtc > desk.LiveOfferAsOfUtc.Value)
                    desk.LiveOfferAsOfUtc = askedAtUtc;
                JudgeOfferBroadcasts("/offer");
            });
        }
    }
}
