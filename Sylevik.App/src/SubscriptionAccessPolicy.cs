using System;
using Sylevik.Core;

namespace Sylevik.App
{
    // Pure mapping from the server's access verdict to what the desktop shows and which
    // action it offers. No WinForms, no I/O; the dialog and Home read the result.
    internal static class SubscriptionAccessPolicy
    {
        // How often the unattended probe may refresh a blocked session.
        public static readonly TimeSpan PreconnectAutoInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Null or an allowed verdict shows no card. Every denied verdict shows some card, because
        /// unknown reasons fall through to Inactive.
        /// </summary>
        public static SubscriptionDeniedCard CardFor(SubscriptionAccess access)
        {
            if (access == null || !access.IsDenied)
            {
                return SubscriptionDeniedCard.None;
            }
            switch (access.ReasonKind)
            {
                case SubscriptionAccessReason.TrialEnded:
                    return SubscriptionDeniedCard.TrialEnded;
                case SubscriptionAccessReason.SubscriptionEnded:
                    return SubscriptionDeniedCard.SubscriptionEnded;
                case SubscriptionAccessReason.Suspended:
                    return SubscriptionDeniedCard.Suspended;
                case SubscriptionAccessReason.DeviceLimit:
                    return SubscriptionDeniedCard.DeviceLimit;
                case SubscriptionAccessReason.UnsupportedClient:
                    return SubscriptionDeniedCard.UnsupportedClient;
                case SubscriptionAccessReason.TrialDisabled:
                    return SubscriptionDeniedCard.TrialDisabled;
                default:
                    // Inactive and anything a newer server adds before this build learns it.
                    return SubscriptionDeniedCard.Inactive;
            }
        }

        /// <summary>
        /// A null stub shows no card. Any other stub is treated as denied, and it falls back to
        /// SubscriptionEnded when none of the flags is set.
        /// </summary>
        public static SubscriptionDeniedCard CardForStub(SubscriptionResult stub)
        {
            if (stub == null)
            {
                return SubscriptionDeniedCard.None;
            }
            // Most specific fact first.
            if (stub.DeviceLimit)
            {
                return SubscriptionDeniedCard.DeviceLimit;
            }
            if (stub.Suspended)
            {
                return SubscriptionDeniedCard.Suspended;
            }
            if (stub.HwidNotSupported)
            {
                return SubscriptionDeniedCard.UnsupportedClient;
            }
            return SubscriptionDeniedCard.SubscriptionEnded;
        }

        // The card can be chosen from the account alone, before the server has returned anything.
        public static SubscriptionDeniedCard CardForAccount(AccountState account)
        {
            // Accounts that are not paid-entry get no card from the account alone.
            if (!TrialGrantPolicy.IsPaidEntry(account))
            {
                return SubscriptionDeniedCard.None;
            }
            // Lever off outranks a stale "trial_ended".
            return TrialGrantPolicy.LeverIsOff(account)
                ? SubscriptionDeniedCard.TrialDisabled
                : SubscriptionDeniedCard.TrialEnded;
        }

        /// <summary>
        /// DeviceLimit has no headline and falls to null, so only its Note line is shown.
        /// </summary>
        public static string Headline(SubscriptionDeniedCard card)
        {
            switch (card)
            {
                case SubscriptionDeniedCard.TrialEnded:
                    return "Пробный доступ закончился";
                case SubscriptionDeniedCard.TrialDisabled:
                    return "Пробный доступ сейчас не выдаётся";
                case SubscriptionDeniedCard.SubscriptionEnded:
                    return "Подписка закончилась";
                case SubscriptionDeniedCard.Suspended:
                    return "Доступ приостановлен";
                case SubscriptionDeniedCard.Inactive:
                    return "Подписка не действует";
                case SubscriptionDeniedCard.UnsupportedClient:
                    return "Не удалось определить устройство";
                default:
                    return null;
            }
        }

        // Action-first: one dim line, not a paragraph.
        public static string Note(SubscriptionDeniedCard card)
        {
            switch (card)
            {
                case SubscriptionDeniedCard.TrialEnded:
                    return "Выберите тариф — доступ вернётся сразу";
                case SubscriptionDeniedCard.TrialDisabled:
                    return "Доступ откроется сразу после оплаты";
                case SubscriptionDeniedCard.SubscriptionEnded:
                    return "Продление вернёт доступ сразу";
                case SubscriptionDeniedCard.Suspended:
                    return "Поддержка разберётся, что случилось, — напишите нам";
                case SubscriptionDeniedCard.DeviceLimit:
                    return "Достигнут лимит устройств — освободите слот, и доступ вернётся";
                // Inactive deliberately shares the SubscriptionEnded wording, since both are
                // resolved by renewing.
                case SubscriptionDeniedCard.Inactive:
                    return "Продление вернёт доступ сразу";
                case SubscriptionDeniedCard.UnsupportedClient:
                    return "Сервер не узнал этот компьютер — напишите нам, разберёмся";
                default:
                    return null;
            }
        }

        // Cards that a subscription payment resolves.
        public static bool NeedsSubscription(SubscriptionDeniedCard card)
        {
            return card == SubscriptionDeniedCard.TrialEnded
                || card == SubscriptionDeniedCard.TrialDisabled
                || card == SubscriptionDeniedCard.SubscriptionEnded
                || card == SubscriptionDeniedCard.Inactive;
        }

        // Trial-reason cards lead to choosing a plan.
        public static bool ChoosePlan(SubscriptionDeniedCard card)
        {
            return card == SubscriptionDeniedCard.TrialEnded
                || card == SubscriptionDeniedCard.TrialDisabled;
        }

        /// <summary>
        /// Only a user-initiated open jumps to the plans, and only for cards a payment resolves.
        /// The unattended probe never opens them.
        /// </summary>
        public static bool OpensPlans(SubscriptionDeniedCard card, bool byHand)
        {
            return byHand && NeedsSubscription(card);
        }

        // The paywall reasons the payment page understands. Anything else has no page.
        public static string PaywallReason(SubscriptionDeniedCard card)
        {
            // These strings must match what the payment page accepts. DeviceLimit, Suspended,
            // UnsupportedClient and None return null, so they get no page.
            switch (card)
            {
                case SubscriptionDeniedCard.TrialDisabled:
                    return "trial_disabled";
                case SubscriptionDeniedCard.TrialEnded:
                    return "trial_ended";
                case SubscriptionDeniedCard.SubscriptionEnded:
                    return "expired";
                case SubscriptionDeniedCard.Inactive:
                    return "denied";
                default:
                    return null;
            }
        }

        // Does a reported account status prove the account healed? "active" and "trial" are the
        // paying and trying states.
        public static bool ServerHealsPaywall(string accountStatus)
        {
            // The comparison is exact and case-sensitive. Null, empty or any other status never
            // counts as healed.
            return string.Equals(accountStatus, "active", StringComparison.Ordinal)
                || string.Equals(accountStatus, "trial", StringComparison.Ordinal);
        }

        // A dead-end: one line, no path forward.
        public static bool DeviceLimit(SubscriptionDeniedCard card)
        {
            return card == SubscriptionDeniedCard.DeviceLimit;
        }

        // A dead-end the user resolves through support.
        public static bool Support(SubscriptionDeniedCard card)
        {
            return card == SubscriptionDeniedCard.Suspended
                || card == SubscriptionDeniedCard.UnsupportedClient;
        }

        // Should opening the dialog check in with the server now?
        // Only when the desktop was online at least once and there is a token to check.
        public static bool ShouldCheck(bool internetSeen, bool hasToken)
        {
            return internetSeen && hasToken;
        }

        // The same check, skipped when the preconnect refresh already allowed access.
        public static bool ShouldCheck(bool internetSeen, bool hasToken, bool preconnectAllowed)
        {
            // A preconnect refresh that already allowed access makes a second check redundant.
            return !preconnectAllowed && ShouldCheck(internetSeen, hasToken);
        }

        // Whether to refresh a blocked user's access before connecting.
        public static bool ShouldPrecheck(
            string effectiveSource,
            bool manualKey,
            bool hasToken,
            DateTime lastPrecheckUtc,
            DateTime nowUtc)
        {
            // Refreshes only run with a token and not for a manual key. Example with the 60 s
            // interval: last check 12:00:00 and now 12:00:59 gives false, now 12:01:00 gives true.
            // Last check 12:05 with now 12:00 (clock moved back) gives true.
            if (manualKey || !hasToken)
            {
                return false;
            }
            // A "manual" effective source is never throttled.
            if (string.Equals(effectiveSource, "manual", StringComparison.Ordinal))
            {
                return true;
            }
            // A blocked account must stay checkable forever, so the desktop can learn the
            // account had healed.
            if (lastPrecheckUtc == DateTime.MinValue)
            {
                // MinValue means no check was ever recorded.
                return true;
            }
            // Also heal a record written under a future clock.
            return nowUtc < lastPrecheckUtc || nowUtc - lastPrecheckUtc >= PreconnectAutoInterval;
        }

        // The single reading of a preconnect refresh's answer, used by every call site so the
        // popup, the desktop warning, and the connect abort cannot tell different stories.
        // An unreachable or failed check yields no access at all, which does not allow.
        public static SubscriptionDeniedCard PreconnectCard(SubscriptionAccess access, out bool preconnectAllowed)
        {
            // Null access (unreachable or failed) yields not allowed and card None together, so
            // callers must read the flag as well as the card.
            preconnectAllowed = access != null && !access.IsDenied;
            return CardFor(access);
        }
    }
}
