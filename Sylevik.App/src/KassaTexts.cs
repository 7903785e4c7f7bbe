/*
 * Builds the header of the checkout screen: For chooses a title, an optional tail, extra lines, a
 * recap and a paywall flag, and stores them in a KassaHeader. The helper methods turn day counts,
 * ruble sums and byte counts into the Russian strings that For uses. PaymentForm supplies the
 * plural forms of "day" and the ruble formatting. All methods are static and keep no state between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>
    /// Данные слота «шапка» экрана-кассы.
    /// </summary>
    internal sealed class KassaHeader
    {
        /// <summary>
        /// Defaults to an empty string rather than null; For assigns it in every branch.
        /// </summary>
        public string Title = string.Empty;
        /// <summary>
        /// Set only for the trial kinds, where it holds the TrialLeft text; otherwise it stays
        /// null.
        /// </summary>
        public string Tail;
        /// <summary>
        /// True when three or fewer days remain, including a count clamped to zero.
        /// </summary>
        public bool TailWarn;
        /// <summary>
        /// Lines appear in the order For adds them, and the cache stamp, when given, comes last.
        /// </summary>
        public List<string> Lines = new List<string>();
        /// <summary>
        /// Stays null unless the trial-ended kind has enough traffic for RecapGb to return a value.
        /// </summary>
        public string Recap;
        /// <summary>
        /// Set both for the paywall argument and for kind E3.
        /// </summary>
        public bool Paywall;
    }

    /// <summary>
    /// Статические тексты экрана-кассы. Склонения считает PaymentForm.
    /// </summary>
    internal static class KassaTexts
    {
        public const string TrialHead = "Пробный доступ";
        public const string TrialEnded = "Пробный доступ закончился";
        public const string Expired = "Подписка закончилась";
        public const string BackAfterPay = "Подключение вернётся сразу после оплаты";
        public const string Plans = "Тарифы";
        public const string ChoosePlan = "Выберите тариф";
        public const string PerMonth = "/мес";

        public const string Abandoned = "Не получилось оплатить?";
        public const string AbandonedLink = "Напишите в поддержку";

        /// <summary>
        /// Наименьший объём (ГБ), при котором показывается итог пробного доступа.
        /// </summary>
        public const int RecapMinGb = 1;

        /// <summary>Склонённое «осталось N дней» для шапки пробного доступа.</summary>
        public static string TrialLeft(int days)
        {
            // Zero and negative counts share the "today" text, so the modulo checks below only
            // ever see positive numbers.
            if (days <= 0) return "закончится сегодня";
            string n = days.ToString(CultureInfo.InvariantCulture);
            int mod100 = days % 100;
            // Gives the singular form for 1, 21, 101 and so on; the mod100 check sends 11 and 111
            // to the plural helper instead.
            if (days % 10 == 1 && mod100 != 11) return "остался " + n + " день";
            return "осталось " + n + " " + PaymentForm.Plural(days, "день", "дня", "дней");
        }

        public static string PayLabel(int rub)
        {
            return "Оплатить " + PaymentForm.FormatRub(rub);
        }

        public static string RenewLabel(int rub)
        {
            return "Продлить " + PaymentForm.FormatRub(rub);
        }

        /// <summary>Строка итога пробного доступа.</summary>
        public static string Recap(int gb)
        {
            return "За пробный доступ — " + gb.ToString(CultureInfo.InvariantCulture) + " ГБ";
        }

        /// <summary>
        /// Байты в целые ГБ для итога; меньше порога — без строки.
        /// </summary>
        public static int? RecapGb(long? usedBytes)
        {
            if (!usedBytes.HasValue || usedBytes.Value <= 0) return null;
            // Divides by 2^30 bytes and rounds with Math.Round's default to-even rule: 1.6 GiB
            // gives 2, 0.4 GiB gives 0 and 2.5 GiB gives 2.
            int gb = (int)Math.Round(usedBytes.Value / 1073741824.0);
            // Rounded values below RecapMinGb give null, so 0.4 GiB produces no recap line.
            return gb < RecapMinGb ? (int?)null : gb;
        }

        /// <summary>
        /// Слоты шапки по шагу оплаты, режиму выбора тарифа и виду полосы тарифа;
        /// отметка кэша добавляется последней строкой.
        /// </summary>
        public static KassaHeader For(PlanStripKind kind, PlanStripModel model, AccountState account, bool paywall, bool step, bool chosenIsCurrent, string chosenTitle, string cachedStamp)
        {
            KassaHeader h = new KassaHeader();
            // The branch order sets priority: a payment step comes before paywall, paywall comes
            // before a missing account or an empty strip, and only after those does the strip kind
            // decide.
            if (step)
            {
                // Renewing the current plan and upgrading to another plan get different headings;
                // an empty chosen title falls back to a generic verb.
                h.Title = chosenIsCurrent ? (string.IsNullOrEmpty(chosenTitle) ? "Продлить" : MyPlanTexts.RenewHeading(chosenTitle)) : (string.IsNullOrEmpty(chosenTitle) ? "Улучшить тариф" : MyPlanTexts.UpgradeFamilyTitle(chosenTitle));
            }
            else if (paywall)
            {
                h.Title = ChoosePlan;
                h.Paywall = true;
            }
            else if (account == null || kind == PlanStripKind.None || kind == PlanStripKind.N0)
            {
                h.Title = Plans;
            }
            else
            {
                switch (kind)
                {
                    case PlanStripKind.T1:
                    case PlanStripKind.T2:
                    case PlanStripKind.T3:
                    case PlanStripKind.X2:
                    {
                        h.Title = TrialHead;
                        // Negative day counts are clamped to zero, so the tail then reads as
                        // ending today and the warning is on.
                        int left = Math.Max(0, account.DaysLeft);
                        h.Tail = TrialLeft(left);
                        // For example, 2 days left gives a warning tail and 4 days left does not.
                        h.TailWarn = left <= 3;
                        break;
                    }
                    case PlanStripKind.E2:
                    {
                        h.Title = TrialEnded;
                        h.Lines.Add(BackAfterPay);
                        int? gb = RecapGb(account.TrafficUsedBytes);
                        if (gb.HasValue) h.Recap = Recap(gb.Value);
                        break;
                    }
                    case PlanStripKind.E1:
                        h.Title = Expired;
                        h.Lines.Add(BackAfterPay);
                        break;
                    case PlanStripKind.E3:
                        h.Title = ChoosePlan;
                        h.Paywall = true;
                        break;
                    default:
                        // Any other kind shows the strip model's own title and subtitle, and falls
                        // back to the generic plans title when the model or its title is missing.
                        h.Title = model == null || string.IsNullOrEmpty(model.Title) ? Plans : model.Title;
                        if (model != null && !string.IsNullOrEmpty(model.Subtitle)) h.Lines.Add(model.Subtitle);
                        break;
                }
            }
            // Added after every branch, so the cache stamp follows any lines that the branch
            // added.
            if (!string.IsNullOrEmpty(cachedStamp)) h.Lines.Add(cachedStamp);
            return h;
        }
    }
}
