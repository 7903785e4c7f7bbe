/*
 * Decides what the home screen's connection center shows, from the plan strip kind, account
 * fields, connection state and clock. It covers whether a service strip, dial hint or expiry pill
 * appears, their texts and actions, the connected timer, and whether a traffic over-limit blocks
 * connecting. Each method depends only on its arguments and the form combines the results;
 * PillDays, PillText, PillAction and PillTip together describe one pill.
 */
using System;
using System.Globalization;
using static Sylevik.App.Ui.LineIcons;
using Sylevik.Core;

namespace Sylevik.App
{
    // Connection center and service status: the pure half. Everything here is testable with no
    // window handle.
    internal static class HomeCenterPolicy
    {
        /// <summary>
        /// The {0} placeholders here are filled under the invariant culture, with text built by
        /// PlanStripTexts.DayMonth.
        /// </summary>
        internal const string TrafficResetLineFormat = "Лимит обновится {0}";
        internal const string PillUntilFormat = "До {0}";
        internal const string PillLastDay = "Последний день";

        /// <summary>
        /// An unknown kind counts as trial-or-new. N0, T1–T3 and X2 are the kinds that qualify.
        /// </summary>
        internal static bool TrialOrNew(PlanStripKind? kind)
        {
            if (!kind.HasValue)
            {
                return true;
            }

            PlanStripKind k = kind.Value;
            return k == PlanStripKind.N0 || k == PlanStripKind.T1 || k == PlanStripKind.T2
                || k == PlanStripKind.T3 || k == PlanStripKind.X2;
        }

        // Who may show a service line at all.
        internal static bool ShowsServiceStrip(
            PlanStripKind? kind, bool error, bool gate)
        {
            // N0 and a null kind are excluded here even though TrialOrNew accepts them, so only
            // T1–T3 and X2 can return true.
            if (error || gate || !kind.HasValue || kind.Value == PlanStripKind.N0)
            {
                return false;
            }

            return TrialOrNew(kind);
        }

        internal static bool ServicesWork(
            bool connected, ConnectionMode shownMode, bool modeWarning)
        {
            // Only a connected full-tunnel session without a mode warning counts as working.
            return connected && shownMode == ConnectionMode.FullTunnel && !modeWarning;
        }

        internal static string GateLine(string gateTitle)
        {
            // Ordinal comparison against one exact title selects the first line; any other title,
            // null included, gets the reconnect wording.
            return string.Equals(gateTitle, "Нужна подписка", StringComparison.Ordinal)
                ? "Доступ откроется сразу после оплаты"
                : "Подключение вернётся сразу после оплаты";
        }

        // The verb under the dial. Null when the column shows something else instead.
        internal static string DialHint(PlanStripKind? kind)
        {
            if (!kind.HasValue)
            {
                return null;
            }
            // X2, the A kinds, X1 and any other kind give null.
            switch (kind.Value)
            {
                case PlanStripKind.N0:
                    return "Нажмите, чтобы включить";
                case PlanStripKind.T1:
                case PlanStripKind.T2:
                case PlanStripKind.T3:
                    return "Нажмите, чтобы подключиться";
                default:
                    return null;
            }
        }

        internal static string TimerText(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            // Hours are total hours and do not wrap at 24, so 26 h 5 min 9 s renders as 26:05:09;
            // a negative span shows as 0:00:00.
            return ((int)elapsed.TotalHours).ToString(CultureInfo.InvariantCulture)
                + ":" + elapsed.Minutes.ToString("00", CultureInfo.InvariantCulture)
                + ":" + elapsed.Seconds.ToString("00", CultureInfo.InvariantCulture);
        }

        // Days a service pill should show, or null for no pill, for trusted account fields only.
        internal static int? PillDays(PlanStripKind? kind, AccountState account)
        {
            if (!kind.HasValue || account == null)
            {
                return null;
            }

            bool service = kind == PlanStripKind.T1 || kind == PlanStripKind.T2 || kind == PlanStripKind.T3
                || kind == PlanStripKind.X2;
            bool paidAccess = kind == PlanStripKind.A1 || kind == PlanStripKind.A2 || kind == PlanStripKind.A3
                || kind == PlanStripKind.X1;
            if (!service && !paidAccess)
            {
                return null;
            }

            // Only three days or fewer produce a pill: DaysLeft 3 gives 3, DaysLeft 4 gives null,
            // and a negative count is clamped to 0 below.
            if (account.DaysLeft > 3)
            {
                return null;
            }

            // Only paid-access kinds drop the pill for auto-renew, and only when AutoRenew
            // compares equal to true; service kinds always keep it.
            if (paidAccess && account.AutoRenew == true)
            {
                return null;
            }

            return Math.Max(0, account.DaysLeft);
        }

        internal static string PillText(int days, bool compact)
        {
            // Any count at or below 1 reads as the last day, so the pill never shows 0 or 1 days.
            if (IsLastDay(days))
            {
                return PillLastDay;
            }

            if (compact)
            {
                // Compact form is the number followed by the noun form that PaymentForm.Plural
                // picks for that count.
                return days.ToString(CultureInfo.InvariantCulture)
                    + " " + PaymentForm.Plural(days, "день", "дня", "дней");
            }

            return PlanStripTexts.DaysLeftStatus(days);
        }

        internal static bool IsLastDay(int days)
        {
            return days <= 1;
        }

        internal static PlanCtaAction PillAction(PlanStripKind? kind)
        {
            // Paid-access kinds A1–A3 and X1 lead to renewal; every other kind, null included,
            // opens plans.
            return kind == PlanStripKind.A1 || kind == PlanStripKind.A2
                || kind == PlanStripKind.A3 || kind == PlanStripKind.X1
                    ? PlanCtaAction.Renew : PlanCtaAction.Plans;
        }

        // The pill's exact reading on hover: until when.
        internal static string PillTip(DateTime? endsUtc)
        {
            // Day and month come from PlanStripTexts.DayMonth, and hour and minute from the
            // local-time conversion of the same value, each padded to two digits, so 9:05 local
            // time ends in "09:05". A null input gives no tip.
            return endsUtc.HasValue
                ? string.Format(
                    CultureInfo.InvariantCulture,
                    PillUntilFormat,
                    PlanStripTexts.DayMonth(endsUtc.Value) + ", "
                        + endsUtc.Value.ToLocalTime().Hour.ToString("00", CultureInfo.InvariantCulture) + ":"
                        + endsUtc.Value.ToLocalTime().Minute.ToString("00", CultureInfo.InvariantCulture))
                : null;
        }

        // The over-limit state blocks until the reset date; with no known reset date it blocks.
        internal static bool TrafficOutBlocksConnect(
            PlanStripKind? kind, DateTime? resetUtc, DateTime nowUtc)
        {
            // Only the X1 and X2 over-limit kinds can block; a null kind does not.
            if (kind != PlanStripKind.X1 && kind != PlanStripKind.X2)
            {
                return false;
            }

            // A reset time equal to nowUtc no longer blocks.
            return !resetUtc.HasValue || resetUtc.Value > nowUtc;
        }

        internal static string TrafficResetLine(PlanStripKind? kind, DateTime? resetUtc, DateTime nowUtc)
        {
            // Uses the same conditions as the blocking rule, except that an unknown reset date
            // gives no line, so a blocked state can appear with no reset line.
            if ((kind != PlanStripKind.X1 && kind != PlanStripKind.X2)
                || !resetUtc.HasValue || resetUtc.Value <= nowUtc)
            {
                return null;
            }

            return string.Format(
                CultureInfo.InvariantCulture,
                TrafficResetLineFormat,
                PlanStripTexts.DayMonth(resetUtc.Value));
        }
    }
}
