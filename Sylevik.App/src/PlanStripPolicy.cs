/*
 * Builds the account screen's plan strip and the promo-offer checkout rules from account, billing
 * and offer data, with no I/O of its own. For runs Base to pick the strip kind, title, call to
 * action, accent and traffic fraction, then WithFacts to fill the tariff, status, devices and
 * traffic texts, then WithCapsule to highlight at most one fact; each step reads fields the one
 * before it set. ActionFor, ShowsCta and GateTitle read a finished model. PayFunnelLines formats
 * pay-step log lines, OfferPromoPolicy decides promo showings from a caller-stored marks string it
 * parses and rewrites, and OfferPayPolicy builds charge codes and checkout texts for an offer.
 */
using System;
using Sylevik.Core;

namespace Sylevik.App
{
    // The plan strip's pure picker: the strip's state, its facts (tariff, status,
    // devices, traffic), its one call to action and the capsule that highlights
    // one fact.
    internal static class PlanStripPolicy
    {
        // Below a tenth of the quota left, the traffic counts as low.
        public const double TrafficLowFraction = 0.1;
        /// <summary>
        /// Null, zero and negative fractions are not low, so an exhausted quota is left to the
        /// traffic-out path; for example 0.05 is low while 0.1 and 0.0 are not.
        /// </summary>
        public static bool TrafficIsLow(double? fraction)
        {
            return fraction.HasValue && fraction.Value > 0.0 && fraction.Value < TrafficLowFraction;
        }

        /// <summary>
        /// trialOffered matters only for the N0 strip and sessionEnded only for R2; the other
        /// optional arguments steer which kind Base picks.
        /// </summary>
        public static PlanStripModel For(AccountState account, string email, bool signedOut,
            int? cheapestPerMonthRub = null, bool hasSession = false, bool wasTrial = false,
            bool? trialOffered = true, bool sessionEnded = false)
        {
            var model = Base(account, email, signedOut, cheapestPerMonthRub, hasSession, wasTrial);
            // A signed-out strip after an ended session says so in its title.
            if (model.Kind == PlanStripKind.R2 && sessionEnded) model.Title = "Вход завершён";
            // Must follow Base, since the facts depend on Kind, Fraction and TrafficEmpty that
            // Base sets.
            WithFacts(model, account, trialOffered);
            // Must come last: the capsule checks TrafficValue, Devices and Status, which are empty
            // until WithFacts fills them, so an earlier call would set no capsule.
            WithCapsule(model, account);
            return model;
        }

        public static bool ShowsTermPill(AccountState account)
        {
            // A null account shows no pill; DaysLeft of 3 or less includes zero and negative
            // values.
            if (account == null || account.DaysLeft > 3) return false;
            if (string.Equals(account.Status, "trial", StringComparison.Ordinal)) return true;
            // An active plan shows the pill when AutoRenew is false or null: DaysLeft 2 with
            // AutoRenew null gives true, with AutoRenew true gives false. Any status other than
            // trial and active gives false.
            return string.Equals(account.Status, "active", StringComparison.Ordinal)
                && account.AutoRenew != true;
        }

        // One fact, one action. Only trial, active and traffic-out strips get a
        // capsule, and the first matching fact below wins it.
        private static void WithCapsule(PlanStripModel model, AccountState account)
        {
            switch (model.Kind)
            {
                case PlanStripKind.T1:
                case PlanStripKind.T2:
                case PlanStripKind.T3:
                case PlanStripKind.A1:
                case PlanStripKind.A2:
                case PlanStripKind.A3:
                case PlanStripKind.X1:
                case PlanStripKind.X2:
                    break;
                default:
                    return;
            }
            // Only reached for the listed kinds; every other kind leaves CapsuleFact and
            // CapsuleText unset.
            if (account == null) return;
            var trial = string.Equals(account.Status, "trial", StringComparison.Ordinal);
            // Trial accounts are steered to picking a plan, paid ones to buying more.
            var topVerb = trial ? "Выбрать тариф" : "Докупить";
            // Gigabytes outrank the head-count slot: an exhausted quota is the fact that stops use.
            if (model.TrafficEmpty && !string.IsNullOrEmpty(model.TrafficValue)) SetCapsule(model, PlanFact.Traffic, topVerb);
            else if (model.DevicesOver && !string.IsNullOrEmpty(model.Devices)) SetCapsule(model, PlanFact.Devices, "Управлять");
            // Four to five days before a plan without auto-renew ends, the capsule offers renewal.
            else if (!trial && account.AutoRenew != true && account.DaysLeft >= 4 && account.DaysLeft <= 5
                     && !string.IsNullOrEmpty(model.Status)) SetCapsule(model, PlanFact.Status, "Продлить");
            else if (TrafficIsLow(model.Fraction) && !string.IsNullOrEmpty(model.TrafficValue)) SetCapsule(model, PlanFact.Traffic, topVerb);
        }

        private static void SetCapsule(PlanStripModel model, PlanFact fact, string text)
        {
            model.CapsuleFact = fact;
            model.CapsuleText = text;
        }

        // The one action a fact leads to per plan state.
        public static PlanCtaAction ActionFor(PlanFact fact, PlanStripModel model)
        {
            // A null model has no action to offer.
            if (model == null) return PlanCtaAction.None;
            // True for A1, A2, A3 and X1, the kinds Base assigns to an active, non-trial account.
            bool ended = model.Kind == PlanStripKind.A1 || model.Kind == PlanStripKind.A2
                || model.Kind == PlanStripKind.A3 || model.Kind == PlanStripKind.X1;
            switch (fact)
            {
                case PlanFact.Tariff:
                    // Only the S1 strip sends the tariff fact to support; every other kind opens
                    // the plans.
                    return model.Kind == PlanStripKind.S1 ? PlanCtaAction.Support : PlanCtaAction.Plans;
                case PlanFact.Status:
                    if (model.Kind == PlanStripKind.S1) return PlanCtaAction.Support;
                    // Trial strips and E2, E3, N0, None and R2 open the plans; E1 and the kinds
                    // flagged above lead to renewal. For example the Status fact on A2 renews
                    // while on T1 it opens the plans.
                    if (!ended && model.Kind != PlanStripKind.E1) return PlanCtaAction.Plans;
                    return PlanCtaAction.Renew;
                case PlanFact.Devices:
                    return PlanCtaAction.Devices;
                case PlanFact.Traffic:
                    // Traffic on X1 buys more gigabytes; on X2, a trial, it opens the plans.
                    return ended ? PlanCtaAction.Topup : PlanCtaAction.Plans;
                default:
                    // Any other fact falls back to the strip's own call to action.
                    return model.CtaAction;
            }
        }

        // The ended, traffic-out, suspended and signed-out strips carry their action in the row.
        public static bool ShowsCta(PlanStripKind kind)
        {
            // Base still fills the call-to-action text for T and A kinds; this only decides
            // whether the row shows it.
            switch (kind)
            {
                case PlanStripKind.E1: case PlanStripKind.E2: case PlanStripKind.E3:
                case PlanStripKind.X1: case PlanStripKind.X2:
                case PlanStripKind.S1:
                case PlanStripKind.R2:
                    return true;
                default:
                    return false;
            }
        }

        // The gate block's own title. Null hides the block.
        public static string GateTitle(PlanStripModel model)
        {
            // Reads StatusClosed, so it needs a model that has been through WithFacts, that is,
            // one returned by For.
            if (model == null) return null;
            switch (model.Kind)
            {
                case PlanStripKind.E1:
                case PlanStripKind.E2:
                    return model.Title;
                case PlanStripKind.E3:
                    // E3 keeps its own title only when WithFacts closed its status, which happens
                    // when the trial lever is on; otherwise the block gets a fixed subscription
                    // prompt.
                    return model.StatusClosed ? model.Title : "Нужна подписка";
                default:
                    return null;
            }
        }

        // The body's facts: tariff and status the state decides,
        // the devices slot the head count, the traffic slot what traffic grants.
        private static void WithFacts(PlanStripModel model, AccountState account, bool? trialOffered)
        {
            switch (model.Kind)
            {
                // These kinds return before the devices block, so they carry no facts at all.
                case PlanStripKind.None:
                case PlanStripKind.R2:
                    return;
                case PlanStripKind.N0:
                    // The null-coalescing operator binds tighter than the conditional, so a null
                    // trialOffered reads as false here but as true on the next line: true gives
                    // trial and not started, false gives not chosen and no access, null gives not
                    // chosen and not started.
                    model.Tariff = (trialOffered ?? false) ? "Пробный" : "Не выбран";
                    model.Status = trialOffered ?? true ? "Не начат" : "Нет доступа";
                    return;
                case PlanStripKind.S1:
                    // Base sets S1 only for a non-null account; the check keeps a null one from
                    // reaching TariffWord.
                    model.Tariff = account == null ? null : TariffWord(account);
                    model.Status = "Приостановлен";
                    model.StatusClosed = true;
                    break;
                case PlanStripKind.E1:
                    model.Tariff = TariffWord(account);
                    model.Status = "Закончился";
                    model.StatusClosed = true;
                    break;
                case PlanStripKind.E2:
                    model.Tariff = "Пробный";
                    model.Status = "Закончился";
                    model.StatusClosed = true;
                    break;
                case PlanStripKind.E3:
                    // With the trial lever off there was no trial to end:
                    // the strip reads as no plan chosen and nothing closes.
                    if (TrialGrantPolicy.LeverIsOff(account))
                    {
                        model.Tariff = "Не выбран";
                        model.Status = "Нет доступа";
                    }
                    else
                    {
                        model.Tariff = "Пробный";
                        model.Status = "Закончился";
                        model.StatusClosed = true;
                    }
                    break;
                // T1 to T3, A1 to A3, X1 and X2 land here; Base assigns them only from a non-null
                // account, which is why account is read without a check.
                default:
                    model.Tariff = TariffWord(account);
                    model.Status = PlanStripTexts.DaysLeftStatus(account.DaysLeft);
                    model.StatusDaysLeft = account.DaysLeft;
                    // An unparseable ExpireAt yields null, and the status keeps its days-left
                    // wording.
                    var until = BillingApi.ParseIsoUtc(account.ExpireAt);
                    if (ShowsTermPill(account) && until.HasValue)
                    {
                        model.Status = PlanStripTexts.Until(PlanStripTexts.DayMonth(until.Value));
                        model.StatusUntil = true;
                    }
                    // T3 always warns; A3 warns on its last day.
                    model.StatusWarn = model.Kind == PlanStripKind.T3
                        || model.Kind == PlanStripKind.A3 && account.DaysLeft <= 1;
                    // TrafficEmpty is set only by Base's traffic-out branch; otherwise a null
                    // Fraction leaves TrafficValue null and the slot empty.
                    if (model.TrafficEmpty)
                        model.TrafficValue = "Лимит исчерпан";
                    else if (model.Fraction.HasValue)
                    {
                        // When the left amount is unknown the slot stays empty; otherwise the
                        // limit's value is read alongside it.
                        var left = MyPlanTexts.TrafficLeftGb(account);
                        model.TrafficValue = left.HasValue
                            ? PlanStripTexts.TrafficFact(left.Value, account.TrafficLimitGb.Value) : null;
                    }
                    break;
            }
            // Runs for S1, E1 to E3 and every default kind; it needs a non-negative used count and
            // a positive limit.
            if (account != null && account.DevicesUsed.HasValue && account.DevicesUsed.Value >= 0
                && account.DeviceLimit > 0)
            {
                model.Devices = PlanStripTexts.DevicesFact(account.DevicesUsed.Value, account.DeviceLimit);
                // Over means strictly above the limit: 4 used of 3 is over, 3 of 3 is not.
                model.DevicesOver = account.DevicesUsed.Value > account.DeviceLimit;
            }
        }

        // The plan family's word, else the plan's own title.
        private static string TariffWord(AccountState account)
        {
            if (account == null) return null;
            // Trial status wins before the plan code is consulted.
            if (string.Equals(account.Status, "trial", StringComparison.Ordinal)) return "Пробный";
            // The family from the plan code picks a fixed word for two known families; any other
            // family falls back to the plan's title, then to a generic word.
            var family = PaymentForm.FamilyOf(account.PlanCode);
            if (string.Equals(family, "personal", StringComparison.Ordinal)) return "Личный";
            if (string.Equals(family, "family", StringComparison.Ordinal)) return "Семейный";
            if (!string.IsNullOrEmpty(account.PlanTitle)) return account.PlanTitle;
            return "Подписка";
        }

        private static PlanStripModel Base(AccountState account, string email, bool signedOut,
            int? cheapestPerMonthRub, bool hasSession, bool wasTrial)
        {
            var model = new PlanStripModel();
            // Signing out outranks everything, even an account that did load.
            if (signedOut)
            {
                model.Kind = PlanStripKind.R2;
                model.Title = "Вы вышли из аккаунта";
                model.Subtitle = "Войдите, чтобы подключиться";
                Cta(model, "Войти", PlanCtaKind.Tonal, PlanCtaAction.Auth);
                model.DialHint = "Нажмите, чтобы войти";
                return model;
            }
            if (account == null)
            {
                // A stored session stands behind a failed account read.
                if (hasSession)
                {
                    model.Kind = PlanStripKind.None;
                    model.DialHint = "Нажмите, чтобы подключиться";
                    return model;
                }
                model.Kind = PlanStripKind.N0;
                model.DialHint = "Нажмите, чтобы включить";
                return model;
            }
            bool trial = string.Equals(account.Status, "trial", StringComparison.Ordinal);
            bool active = string.Equals(account.Status, "active", StringComparison.Ordinal);
            // A status other than trial, active or expired, including null, ends at the S1 strip.
            if (!trial && !active)
            {
                if (string.Equals(account.Status, "expired", StringComparison.Ordinal))
                {
                    // Checked before wasTrial, so a paid-entry account gets E3 even when it had a
                    // trial.
                    if (TrialGrantPolicy.IsPaidEntry(account))
                    {
                        // With the trial lever off, the strip does not speak of an ended trial.
                        var off = TrialGrantPolicy.LeverIsOff(account);
                        model.Kind = PlanStripKind.E3;
                        model.Title = off ? "Пробный доступ не выдаётся" : "Пробный доступ закончился";
                        model.Subtitle = off ? "Доступ откроется сразу после оплаты"
                                             : "Выберите тариф — доступ вернётся сразу";
                        Cta(model, "Выбрать тариф", PlanCtaKind.Primary, PlanCtaAction.Plans);
                        model.Accent = PlanAccent.Critical;
                        // E2, E3 and S1 clear the dial hint, while E1 keeps a renewal hint.
                        model.DialHint = string.Empty;
                        return model;
                    }
                    if (wasTrial)
                    {
                        model.Kind = PlanStripKind.E2;
                        model.Title = "Пробный доступ закончился";
                        model.Subtitle = "Выберите тариф — доступ вернётся сразу";
                        Cta(model, "Выбрать тариф", PlanCtaKind.Primary, PlanCtaAction.Plans);
                        model.Accent = PlanAccent.Critical;
                        model.DialHint = string.Empty;
                        return model;
                    }
                    model.Kind = PlanStripKind.E1;
                    model.Title = "Подписка закончилась";
                    model.Subtitle = "Продление вернёт доступ сразу";
                    Cta(model, "Продлить", PlanCtaKind.Primary, PlanCtaAction.Renew);
                    model.Accent = PlanAccent.Critical;
                    model.DialHint = "Нажмите, чтобы продлить";
                    return model;
                }
                model.Kind = PlanStripKind.S1;
                model.Title = "Доступ приостановлен";
                model.Subtitle = "Напишите в поддержку";
                Cta(model, "Написать в поддержку", PlanCtaKind.Tonal, PlanCtaAction.Support);
                model.DialHint = string.Empty;
                return model;
            }
            string title = trial ? "Пробный доступ"
                : (string.IsNullOrEmpty(account.PlanTitle) ? "Подписка" : account.PlanTitle);
            int daysLeft = account.DaysLeft;
            // A missing or non-positive cheapest price falls back to the plain choose-a-plan text;
            // this text is used only by the trial kinds T1, T2 and X2.
            string ctaText = cheapestPerMonthRub.HasValue && cheapestPerMonthRub.Value > 0
                ? "Тарифы от " + PaymentForm.FormatRub(cheapestPerMonthRub.Value) + " в месяц"
                : "Выбрать тариф";
            var fraction = MyPlanTexts.MainTrafficFraction(account);
            model.DialHint = "Нажмите, чтобы подключиться";
            // No traffic left: the strip turns to the traffic-out state.
            if (fraction.HasValue && fraction.Value <= 0.0)
            {
                var resetAt = LocalDate(account.TrafficResetAt);
                // Checked before any day count, so an active plan with one day left and no traffic
                // becomes X1, not A3.
                model.Kind = trial ? PlanStripKind.X2 : PlanStripKind.X1;
                model.Title = title;
                model.Subtitle = trial ? PlanStripTexts.TrialTrafficOut(resetAt) : PlanStripTexts.TrafficOut(resetAt);
                // Stored as exactly 0.0 so a negative fraction reads as empty downstream;
                // TrafficEmpty then drives the traffic texts and the capsule.
                model.Fraction = 0.0;
                model.TrafficEmpty = true;
                model.Accent = PlanAccent.Warning;
                if (trial) Cta(model, ctaText, PlanCtaKind.Tonal, PlanCtaAction.Plans);
                else Cta(model, "Добавить гигабайты", PlanCtaKind.Tonal, PlanCtaAction.Topup);
                return model;
            }
            // May stay null when the account yields no fraction; WithFacts then leaves the traffic
            // slot empty.
            model.Fraction = fraction;
            model.TrafficLine = MyPlanTexts.MainTrafficLine(account);
            if (trial)
            {
                // On its last day a trial becomes T3 whether or not an email is known.
                if (daysLeft <= 1)
                {
                    // A trial's last day warns rather than turns critical.
                    model.Kind = PlanStripKind.T3;
                    model.Title = title;
                    Cta(model, "Выбрать", PlanCtaKind.Primary, PlanCtaAction.Plans);
                    model.Accent = PlanAccent.Warning;
                    return model;
                }
                // T1 without an email, T2 with one.
                model.Kind = string.IsNullOrEmpty(email) ? PlanStripKind.T1 : PlanStripKind.T2;
                model.Title = title;
                Cta(model, ctaText, PlanCtaKind.Tonal, PlanCtaAction.Plans);
                return model;
            }
            if (daysLeft <= 3)
            {
                // AutoRenew must be true; false or null falls through to A3.
                if (account.AutoRenew == true)
                {
                    model.Kind = PlanStripKind.A2;
                    model.Title = title;
                    Cta(model, "Мой тариф", PlanCtaKind.Link, PlanCtaAction.MyPlan);
                    return model;
                }
                model.Kind = PlanStripKind.A3;
                model.Title = title;
                // One day or less gets a primary button and critical accent; two or three days get
                // a tonal button and warning, so DaysLeft 2 reads tonal and warning.
                Cta(model, "Продлить", daysLeft <= 1 ? PlanCtaKind.Primary : PlanCtaKind.Tonal, PlanCtaAction.Renew);
                model.Accent = daysLeft <= 1 ? PlanAccent.Critical : PlanAccent.Warning;
                return model;
            }
            // More than three days left on an active plan.
            model.Kind = PlanStripKind.A1;
            model.Title = title;
            // A positive fraction below a tenth switches the action to buying more gigabytes; zero
            // was already taken by the traffic-out branch.
            if (TrafficIsLow(fraction))
            {
                Cta(model, "Добавить гигабайты", PlanCtaKind.Tonal, PlanCtaAction.Topup);
                model.Accent = PlanAccent.Warning;
                return model;
            }
            Cta(model, "Мой тариф", PlanCtaKind.Link, PlanCtaAction.MyPlan);
            return model;
        }

        private static void Cta(PlanStripModel model, string text, PlanCtaKind kind, PlanCtaAction action)
        {
            model.CtaText = text;
            model.CtaKind = kind;
            model.CtaAction = action;
        }

        private static DateTime? LocalDate(string iso)
        {
            // Null when ParseIsoUtc cannot read the string; otherwise the parsed UTC value moves
            // to local time for display.
            var utc = BillingApi.ParseIsoUtc(iso);
            return utc.HasValue ? (DateTime?)utc.Value.ToLocalTime() : null;
        }
    }

    // The pay step's funnel log lines. An unknown source falls back to "plans".
    internal static class PayFunnelLines
    {
        /// <summary>
        /// The whitelist for the logged source; anything else is logged as the first entry.
        /// </summary>
        internal static readonly string[] Sources = { "plans", "renew", "upgrade", "topup", "offer" };
        internal static string PayClicked(string source)
        {
            return "funnel step=pay_clicked source=" + SafeSource(source);
        }
        internal static string EmailStep(string result, string reason = null)
        {
            // The reason is appended only when non-empty: result invalid with reason format gives
            // "funnel step=email_step result=invalid reason=format". The result goes in as given.
            return "funnel step=email_step result=" + result
                + (string.IsNullOrEmpty(reason) ? string.Empty : " reason=" + reason);
        }
        internal static string InvalidReason(AuthApi.EmailProblem problem)
        {
            switch (problem)
            {
                case AuthApi.EmailProblem.Empty: return "empty";
                case AuthApi.EmailProblem.NonAscii: return "non_ascii";
                // Every problem other than Empty and NonAscii is logged as a format problem.
                default: return "format";
            }
        }
        private static string SafeSource(string source)
        {
            // Comparison is ordinal and case-sensitive, so "Renew" or null logs as plans.
            foreach (var known in Sources) if (string.Equals(known, source, StringComparison.Ordinal)) return known;
            return "plans";
        }
    }

    // Whether the promo screen shows. Per-campaign marks record when and how many
    // times the screen was shown and whether the campaign was paid.
    internal static class OfferPromoPolicy
    {
        // At most this many campaigns are remembered.
        public const int MaxMarks = 8;
        // One day between showings.
        public static readonly TimeSpan RepeatInterval = TimeSpan.FromDays(1);

        public static bool ShouldShow(bool subscriptionEnded, bool plansViewed, OfferInfo offer,
            bool outstandingPayment, string shownMarks, DateTime nowUtc, OfferPolicy policy)
        {
            // A null policy uses the defaults, so callers of the shorter overload get the same
            // checks.
            var effective = policy ?? OfferPolicy.Defaults();
            if (offer == null || outstandingPayment) return false;
            if (effective.RequireExpiredSubscription && !subscriptionEnded) return false;
            if (effective.RequirePlansViewed && !plansViewed) return false;
            // An offer whose end time equals now already counts as expired.
            if (offer.ValidUntilUtc.HasValue && offer.ValidUntilUtc.Value <= nowUtc) return false;
            // A used-up offer is never pushed.
            if (offer.IsUsedUp) return false;
            // A null campaign id is looked up as the empty string, matching how MarkShown stores
            // it, so all id-less campaigns share one mark.
            var mark = Find(Parse(shownMarks), offer.CampaignId ?? string.Empty);
            // A campaign with no mark has never been shown, so it shows.
            if (mark == null) return true;
            if (effective.StopAfterPaid && mark.Paid) return false;
            if (effective.MaxShows > 0 && mark.Count >= effective.MaxShows) return false;
            // A zero count arises from a mark written by MarkPaid alone, or a stored x0; it shows
            // unless the paid stop or a show limit applied above.
            if (mark.Count == 0) return true;
            if (effective.ScreenEveryLaunch) return true;
            if (effective.ScreenOnce) return false;
            // Only reached for repeat showings when neither every-launch nor show-once is set.
            return CooldownPassed(mark.ShownUtc, nowUtc, effective.ScreenCooldownS);
        }

        public static bool ShouldShow(bool subscriptionEnded, bool plansViewed, OfferInfo offer,
            bool outstandingPayment, string shownMarks, DateTime nowUtc)
        {
            return ShouldShow(subscriptionEnded, plansViewed, offer, outstandingPayment, shownMarks, nowUtc, null);
        }

        // A clock that went back (stamp ahead of now) still has to clear the full
        // cooldown on the far side. A zero or negative cooldown disables the gate.
        private static bool CooldownPassed(DateTime lastShown, DateTime nowUtc, int cooldownS)
        {
            if (cooldownS <= 0) return true;
            var cooldown = TimeSpan.FromSeconds(cooldownS);
            var since = nowUtc - lastShown;
            // With a one-day cooldown, a stamp two hours ahead of now returns false; it takes a
            // stamp more than a full day ahead to pass.
            if (since < TimeSpan.Zero) return lastShown - nowUtc > cooldown;
            // With a one-day cooldown, 25 hours after the last showing passes and 23 hours does
            // not.
            return since >= cooldown;
        }

        // Signed-out users count as having an ended subscription.
        public static bool SubscriptionEndedFor(bool signedIn, bool subscriptionEnded)
        {
            return !signedIn || subscriptionEnded;
        }

        public static string MarkShown(string shownMarks, string campaignId, DateTime nowUtc)
        {
            // Adds one to the count and stamps now, keeping any paid flag.
            return Write(shownMarks, campaignId ?? string.Empty, nowUtc, true, false);
        }

        public static string MarkPaid(string shownMarks, string campaignId, DateTime nowUtc)
        {
            // Sets the paid flag and keeps the count and stamp; a campaign never marked gets count
            // 0 and a DateTime.MinValue stamp.
            return Write(shownMarks, campaignId ?? string.Empty, nowUtc, false, true);
        }

        // False when the campaign was never shown to this device.
        public static bool TryLastShown(string shownMarks, string campaignId, out DateTime shownUtc)
        {
            // Set before the lookup so the out value is defined on a false return.
            shownUtc = DateTime.MinValue;
            var mark = Find(Parse(shownMarks), campaignId ?? string.Empty);
            // A paid-only mark with count 0 counts as never shown.
            if (mark == null || mark.Count == 0) return false;
            shownUtc = mark.ShownUtc;
            return true;
        }

        public static int ShowCount(string shownMarks, string campaignId)
        {
            var mark = Find(Parse(shownMarks), campaignId ?? string.Empty);
            return mark == null ? 0 : mark.Count;
        }

        public static bool WasPaid(string shownMarks, string campaignId)
        {
            var mark = Find(Parse(shownMarks), campaignId ?? string.Empty);
            return mark != null && mark.Paid;
        }

        /// <summary>
        /// The updated mark is written first, then the other stored marks in their order, up to
        /// MaxMarks in all. With eight stored marks and a new campaign, the last stored one is
        /// dropped; updating one of the eight keeps all eight.
        /// </summary>
        private static string Write(string shownMarks, string campaignId, DateTime nowUtc, bool countShow, bool paid)
        {
            var marks = Parse(shownMarks);
            var mark = Find(marks, campaignId);
            var next = new Mark
            {
                Campaign = campaignId,
                ShownUtc = countShow ? nowUtc : (mark == null ? DateTime.MinValue : mark.ShownUtc),
                Count = (mark == null ? 0 : mark.Count) + (countShow ? 1 : 0),
                Paid = paid || (mark != null && mark.Paid)
            };
            var builder = new System.Text.StringBuilder(64);
            builder.Append(Format(next));
            // i counts records written, starting at 1 for the updated mark; source walks the
            // stored list.
            for (int i = 1, source = 0; source < marks.Count && i < MaxMarks; source++)
            {
                // The campaign's old record is skipped because the updated one already heads the
                // string.
                if (string.Equals(marks[source].Campaign, campaignId, StringComparison.Ordinal)) continue;
                builder.Append('|').Append(Format(marks[source]));
                i++;
            }
            return builder.ToString();
        }

        private static Mark Find(System.Collections.Generic.List<Mark> marks, string campaignId)
        {
            for (int i = 0; i < marks.Count; i++)
                if (string.Equals(marks[i].Campaign, campaignId, StringComparison.Ordinal)) return marks[i];
            return null;
        }

        private sealed class Mark
        {
            public string Campaign;
            public DateTime ShownUtc;
            public int Count;
            public bool Paid;
        }

        // Records are separated by '|' and read "ticks[xCount][p]:campaign"; the
        // record splits at its first colon, so the campaign id may hold colons.
        // Malformed records and repeats of a campaign are skipped.
        private static System.Collections.Generic.List<Mark> Parse(string shownMarks)
        {
            var parsed = new System.Collections.Generic.List<Mark>();
            if (string.IsNullOrEmpty(shownMarks)) return parsed;
            foreach (var part in shownMarks.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var colon = part.IndexOf(':');
                // A colon at the start means no stamp and one at the end means an empty campaign;
                // both records are dropped.
                if (colon <= 0 || colon == part.Length - 1) continue;
                var head = part.Substring(0, colon);
                // head is non-empty here since the colon is past position 0; a trailing p flags
                // the campaign as paid.
                var paid = head[head.Length - 1] == 'p';
                if (paid) head = head.Substring(0, head.Length - 1);
                // A record without an x counts one showing, matching Format, which omits x1.
                int count = 1;
                var marker = head.IndexOf('x');
                if (marker >= 0)
                {
                    if (!int.TryParse(head.Substring(marker + 1), System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out count) || count < 0) continue;
                    head = head.Substring(0, marker);
                }
                long ticks;
                // An empty or non-numeric stamp, or ticks outside DateTime's range, drops the
                // record, so the DateTime constructor below cannot throw.
                if (!long.TryParse(head, System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out ticks)
                    || ticks < DateTime.MinValue.Ticks || ticks > DateTime.MaxValue.Ticks) continue;
                var campaign = part.Substring(colon + 1);
                // The first record for a campaign wins; since Write puts the updated mark first,
                // that is the newest one.
                if (Find(parsed, campaign) != null) continue;
                parsed.Add(new Mark { Campaign = campaign,
                    ShownUtc = new DateTime(ticks, DateTimeKind.Utc), Count = count, Paid = paid });
            }
            return parsed;
        }

        private static string Format(Mark mark)
        {
            var ticks = mark.ShownUtc.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Count 3 with paid gives "<ticks>x3p:<campaign>", count 1 unpaid gives
            // "<ticks>:<campaign>", and count 0 writes x0, which Parse reads back.
            if (mark.Count != 1) ticks += "x" + mark.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (mark.Paid) ticks += "p";
            return ticks + ":" + mark.Campaign;
        }
    }

    // How the promo screen's checkout reads and pays for an offer.
    internal static class OfferPayPolicy
    {
        // The screen's one verb, and the one label every period button shows.
        public const string PayVerb = "Оплатить";

        // Auto-renew disclosure for an offer with several periods.
        public const string AutoRenewMultiPeriodText = "Подписка продлевается автоматически по полной цене выбранного срока (та, что «вместо»). Отключить можно в любой момент в Профиле.";
        // The same for an offer that is gone: the renewal price is the chosen period's.
        public const string AutoRenewMultiPeriodGoneText = "Подписка продлевается автоматически по цене выбранного срока. Отключить можно в любой момент в Профиле.";

        // The charge code for a period: the plan code carries its period as the last
        // segment, so the period swaps in place (personal_1m ⇒ personal_12m).
        // A plan already ending in the period passes through.
        public static string PayCode(string planCode, string periodCode)
        {
            // Null when either code is missing.
            if (string.IsNullOrEmpty(planCode) || string.IsNullOrEmpty(periodCode)) return null;
            if (planCode.EndsWith("_" + periodCode, StringComparison.Ordinal)) return planCode;
            var cut = planCode.LastIndexOf('_');
            // The last segment is swapped only when OfferPeriodMonths reads it as a period, and an
            // underscore at position 0 is not a cut; otherwise the period is appended, so "family"
            // with "3m" gives "family_3m".
            if (cut > 0 && BillingApi.OfferPeriodMonths(planCode.Substring(cut + 1)) > 0)
                return planCode.Substring(0, cut) + "_" + periodCode;
            return planCode + "_" + periodCode;
        }

        // Only "no card to charge silently" may fall back from one-tap to the
        // redirect; any other error is final, so the same click never opens a
        // second payment flow.
        public static bool ShouldFallBackToRedirect(string apiCode)
        {
            // Only these two codes fall back; any other code, or null, gives false.
            return string.Equals(apiCode, "no_saved_method", StringComparison.Ordinal)
                || string.Equals(apiCode, "need_redirect", StringComparison.Ordinal);
        }

        // An offer that cannot be paid yet but carries a claim token must be claimed first.
        public static bool RequiresClaim(OfferInfo offer)
        {
            // False for a null offer and for any offer that can already be paid.
            return offer != null && !offer.CanPay && !string.IsNullOrEmpty(offer.ClaimToken);
        }

        public static string PeriodTitle(string periodCode)
        {
            if (string.IsNullOrEmpty(periodCode)) return string.Empty;
            int months;
            // Only "<n>m" with a positive integer n is turned into a count with its month form;
            // "12m" gives 12 and the form PaymentForm.Plural picks, while "m", "0m" or any other
            // code come back unchanged.
            if (periodCode.Length > 1
                && periodCode[periodCode.Length - 1] == 'm'
                && int.TryParse(periodCode.Substring(0, periodCode.Length - 1),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out months) && months > 0)
                return months.ToString(System.Globalization.CultureInfo.InvariantCulture) + " "
                    + PaymentForm.Plural(months, "месяц", "месяца", "месяцев");
            return periodCode;
        }

        // "1 месяц — 390 ₽ вместо 690 ₽" for whichever period a tap selects.
        public static string PeriodPriceText(OfferPeriod period)
        {
            // Built from PeriodTitle and both prices, so a code it cannot read appears raw in the
            // text.
            return PeriodTitle(period.PeriodCode) + " — " + PaymentForm.FormatRub(period.OfferRub)
                + " вместо " + PaymentForm.FormatRub(period.FullRub);
        }

        public static string PayButtonLabel(OfferPeriod period)
        {
            return PayVerb + " " + PeriodPriceText(period);
        }

        public static string SavedCardNote(string last4)
        {
            // With no card digits the note is empty.
            if (!string.IsNullOrEmpty(last4))
                return "Оплата с сохранённой карты •• " + last4 + " — сразу, без страницы оплаты";
            return string.Empty;
        }

        // The one-tap gate: the offer is live, recurring charges are available and
        // the shown card is the saved one.
        public static bool UseSavedCard(bool offerGone, BillingInfo billing, string shownLast4)
        {
            // The card digits must match the saved card's exactly, ordinally; an offer that is
            // gone never takes the one-tap path.
            return !offerGone && billing != null && billing.RecurrentsAvailable
                && !string.IsNullOrEmpty(shownLast4)
                && string.Equals(billing.SavedCardLast4, shownLast4, StringComparison.Ordinal);
        }

        // Auto-renew disclosure that matches the button the user is about to tap.
        // Empty for an offer that must be claimed first.
        public static string AutoRenewNoticeText(OfferInfo offer)
        {
            // Same as the full overload for a live offer with no replacement price.
            return AutoRenewNoticeText(offer, false, 0);
        }

        public static string AutoRenewNoticeText(OfferInfo offer, bool offerGone)
        {
            return AutoRenewNoticeText(offer, offerGone, 0);
        }

        public static string AutoRenewNoticeText(OfferInfo offer, bool offerGone, int goneFullRub)
        {
            // Empty for a null offer, one that must be claimed first, or one with no periods.
            if (offer == null || RequiresClaim(offer) || offer.Periods.Count == 0) return string.Empty;
            string sentenceEnd = offerGone ? AutoRenewMultiPeriodGoneText : AutoRenewMultiPeriodText;
            // Several periods get the general disclosure.
            if (offer.Periods.Count > 1) return sentenceEnd;
            var period = offer.Periods[0];
            // The replacement price is used only when the offer is gone and it is positive;
            // otherwise the period's full price.
            int renewAt = offerGone && goneFullRub > 0 ? goneFullRub : period.FullRub;
            int months = BillingApi.OfferPeriodMonths(period.PeriodCode);
            // An unreadable period or a non-positive price falls back to the general sentence.
            if (months <= 0 || renewAt <= 0) return sentenceEnd;
            // One month takes the singular phrase; any other count gets "каждые", the number and
            // its month form.
            string interval = months == 1 ? "каждый месяц" : "каждые " + months.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + PaymentForm.Plural(months, "месяц", "месяца", "месяцев");
            // The promo wording needs a live offer whose price is positive and below the full
            // price, for example 390 against 690 monthly; it renews at the full price.
            if (!offerGone && period.OfferRub > 0 && period.OfferRub < period.FullRub)
                return "Сейчас " + PaymentForm.FormatRub(period.OfferRub) + " по акции, дальше " + PaymentForm.FormatRub(period.FullRub) + " " + interval;
            // A gone offer or one without a discount states only the renewal price and interval.
            return "Подписка продлевается автоматически: " + PaymentForm.FormatRub(renewAt) + " " + interval;
        }
    }
}
