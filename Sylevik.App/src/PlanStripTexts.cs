/*
 * Supplies the sidebar plan strip with its view model and fixed Russian texts. PlanStripModel
 * holds the strip kind, the title lines, the call to action and four fact slots (tariff, status,
 * devices, traffic). Its properties derive visibility and tones from these fields: StatusClosed
 * and TrafficEmpty force a critical tone, and the single CapsuleFact marks at most one fact as a
 * warning. PlanStripTexts holds constant labels plus formatters for days, devices, traffic and
 * reset dates. It relies on MyPlanTexts for gigabyte numbers, and MyPlanTexts in turn uses its
 * DayMonth and DaysLeftStatus.
 */
using System;
using System.Globalization;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    /// <summary>«Тариф» боковушки — данные полоски тарифа.</summary>
    internal sealed class PlanStripModel
    {
        public PlanStripKind Kind;
        public string Title;
        public string Subtitle;
        public double? Fraction;       // полоска трафика
        public string TrafficLine;     // строка трафика под заголовком
        public bool TrafficEmpty;      // трафик исчерпан: красная полоска
        public string CtaText;
        public PlanCtaKind CtaKind;
        public PlanCtaAction CtaAction;
        public PlanAccent Accent;      // смысловой цвет блока
        public string DialHint;

        // Факты «Мой тариф»: тариф, статус, устройства, трафик.
        public string Tariff;           // «Личный» и т.п.
        public string Status;           // метка статуса
        public int? StatusDaysLeft;     // осталось дней
        public bool StatusClosed;       // доступ не работает — критическая окраска статуса
        public bool StatusWarn;         // warn окраска статуса
        public string Devices;          // 2 из 5
        public bool DevicesOver;        // устройств больше лимита
        public string TrafficValue;     // осталось 30,9 из 50 ГБ
        /// <summary>
        /// Because this is one nullable value, at most one fact can carry the warning capsule. Null
        /// means no fact is highlighted.
        /// </summary>
        public PlanFact? CapsuleFact;   // факт, подсвеченный капсулой
        public string CapsuleText;
        public bool StatusUntil;        // статус «до …» вместо «Осталось N дней»
        public string Announce;

        /// <summary>Тон окраски факта.</summary>
        public PlanAccent ToneOf(PlanFact fact)
        {
            // The critical tone wins over the warning tone. For traffic, TrafficEmpty is checked
            // before the capsule, and the status delegates to StatusTone, which checks
            // StatusClosed first. Tariff and unknown facts are never tinted.
            switch (fact)
            {
                case PlanFact.Status:
                    return StatusTone;
                case PlanFact.Traffic:
                    if (TrafficEmpty) return PlanAccent.Critical;
                    return CapsuleFact == PlanFact.Traffic ? PlanAccent.Warning : PlanAccent.None;
                case PlanFact.Devices:
                    return CapsuleFact == PlanFact.Devices ? PlanAccent.Warning : PlanAccent.None;
                default:
                    return PlanAccent.None;
            }
        }

        public bool Visible
        {
            // PlanStripKind.None hides the whole strip, whatever the other fields hold.
            get { return Kind != PlanStripKind.None; }
        }

        public bool HasFacts
        {
            get
            {
                // The facts block is shown if any one of the four fact strings is non-empty.
                return !string.IsNullOrEmpty(Tariff) || !string.IsNullOrEmpty(Status) || !string.IsNullOrEmpty(Devices) || !string.IsNullOrEmpty(TrafficValue);
            }
        }

        public PlanAccent StatusTone
        {
            get
            {
                // A closed status outranks the capsule, so a status that is both closed and
                // highlighted shows as critical.
                if (StatusClosed) return PlanAccent.Critical;
                return CapsuleFact == PlanFact.Status ? PlanAccent.Warning : PlanAccent.None;
            }
        }

        public bool HasSecondLine
        {
            // The second line appears if either a subtitle or a traffic line is set.
            get { return !string.IsNullOrEmpty(Subtitle) || !string.IsNullOrEmpty(TrafficLine); }
        }

        public bool ShowsBar
        {
            // The bar is tied to Fraction alone, so a model with traffic text but no fraction
            // shows text without a bar.
            get { return Fraction.HasValue; }
        }

        /// <summary>Полоска требует внимания: основная кнопка или состояния X1, X2, S1.</summary>
        public bool NeedsAttention
        {
            // A primary call to action marks the strip as needing attention whatever its kind. The
            // three listed kinds mark it even with a secondary button.
            get { return CtaKind == PlanCtaKind.Primary || Kind == PlanStripKind.X1 || Kind == PlanStripKind.X2 || Kind == PlanStripKind.S1; }
        }
    }

    /// <summary>«Тариф» боковушки — тексты статусов: триал, срок вышел, трафик, устройства.</summary>
    internal static class PlanStripTexts
    {
        public const string TrialTitle = "Пробный доступ";
        public const string SubscriptionTitle = "Подписка";
        public const string Expired = "Подписка закончилась";
        public const string ExpiredSub = "Продление вернёт доступ сразу";
        public const string Suspended = "Доступ приостановлен";
        public const string SuspendedSub = "Напишите в поддержку";
        public const string TrialEnded = "Пробный доступ закончился";
        public const string TrialEndedSub = "Выберите тариф — доступ вернётся сразу";
        public const string NeedSubscription = "Нужна подписка";
        public const string Inactive = "Подписка не действует";
        public const string InactiveSub = "Продление вернёт доступ сразу";
        public const string SuspendedNote = "Поддержка разберётся, что случилось, — напишите нам";
        public const string ClientDefect = "Не удалось определить устройство";
        public const string ClientDefectNote = "Сервер не узнал этот компьютер — напишите нам, разберёмся";
        public const string SignedOut = "Вы вышли из аккаунта";
        public const string SignedOutSub = "Войдите, чтобы подключиться";
        public const string SessionEnded = "Вход завершён";
        public const string TrafficOutNoDate = "Лимит месяца исчерпан";
        public const string TrialTrafficOutNoDate = "Лимит исчерпан";
        public const string ChoosePlan = "Выбрать тариф";
        public const string ChooseShort = "Выбрать";
        public const string Renew = "Продлить";
        public const string AddTraffic = "Добавить гигабайты";
        public const string MyPlan = "Мой тариф";
        public const string WriteSupport = "Написать в поддержку";
        public const string SignIn = "Войти";
        public const string HaveAccount = "Уже покупали? Войти";
        public const string AndroidPromo = "Установить на Android";
        public const string FreeDevice = "Освободить устройство";

        public const string FactTariff = "Ваш тариф";
        public const string FactStatus = "Статус";
        public const string FactDevices = "Устройств";
        public const string FactTraffic = "Осталось трафика";
        public const string TariffPersonal = "Личный";
        public const string TariffFamily = "Семейный";
        public const string TariffTrial = "Пробный";
        public const string FactTopup = "Докупить";
        public const string FactManage = "Управлять";
        public const string TariffNone = "Не выбран";
        public const string StatusEnded = "Закончился";
        public const string StatusNotStarted = "Не начат";
        public const string StatusNoAccess = "Нет доступа";
        public const string StatusSuspended = "Приостановлен";
        public const string StatusLessThanDay = "Меньше дня";
        public const string HintConnect = "Нажмите, чтобы подключиться";
        public const string HintEnable = "Нажмите, чтобы включить";
        public const string HintRenew = "Нажмите, чтобы продлить";
        public const string HintSignIn = "Нажмите, чтобы войти";

        /// <summary>«до 15 июля» — срок, на который продлён тариф.</summary>
        public static string Until(string dayMonth)
        {
            return "до " + dayMonth;
        }

        /// <summary>
        /// Month names in the genitive, indexed by Month - 1, so a Month of 1 to 12 maps to entries
        /// 0 to 11.
        /// </summary>
        private static readonly string[] MonthsGenitive = { "января", "февраля", "марта", "апреля", "мая", "июня", "июля", "августа", "сентября", "октября", "ноября", "декабря" };

        public static string DayMonth(DateTime utc)
        {
            // DateTime.MinValue, which a caller may pass for "no date", gives an empty string.
            // Otherwise the value is converted to local time before the day and month are taken,
            // so a late-evening UTC time can show as the next local day.
            if (utc == DateTime.MinValue) return string.Empty;
            var local = utc.ToLocalTime();
            return local.Day.ToString(CultureInfo.InvariantCulture) + " " + MonthsGenitive[local.Month - 1];
        }

        /// <summary>«Осталось N дней» — склоняется по числу; ≤0 — «Меньше дня».</summary>
        public static string DaysLeftStatus(int days)
        {
            // Zero or negative days give "Меньше дня" rather than a count.
            if (days <= 0) return StatusLessThanDay;
            string number = days.ToString(CultureInfo.InvariantCulture);
            int teen = days % 100;
            // Counts ending in 1, except those ending in 11, take the singular "Остался … день",
            // for example 21. A count such as 11 goes to the plural branch and reads "Осталось".
            if (days % 10 == 1 && teen != 11) return "Остался " + number + " день";
            return "Осталось " + number + " " + PaymentForm.Plural(days, "день", "дня", "дней");
        }

        /// <summary>«5 из 5», «3 · в тарифе 2».</summary>
        public static string DevicesFact(int used, int limit)
        {
            string u = used.ToString(CultureInfo.InvariantCulture);
            string l = limit.ToString(CultureInfo.InvariantCulture);
            // Equal counts use the normal form, for example "5 из 5". Only a used count strictly
            // above the limit switches to "3 · в тарифе 2".
            if (used <= limit) return u + " из " + l;
            return u + " · в тарифе " + l;
        }

        /// <summary>«30,9 из 50 ГБ».</summary>
        public static string TrafficFact(double leftGb, int limitGb)
        {
            // The remaining amount goes through MyPlanTexts.FormatGbNumber, so it has at most one
            // decimal digit and a comma separator.
            return MyPlanTexts.FormatGbNumber(leftGb) + " из " + PaymentForm.FormatGb(limitGb);
        }

        /// <summary>«ещё N дней»; ≤0 — «последний день».</summary>
        public static string DaysText(int days)
        {
            // Zero or negative days read "последний день". Otherwise the text is "ещё" with the
            // count and a plural noun.
            return days <= 0 ? "последний день" : "ещё " + days.ToString(CultureInfo.InvariantCulture) + " " + PaymentForm.Plural(days, "день", "дня", "дней");
        }

        /// <summary>«Лимит месяца исчерпан · обновится …» — без даты остаётся «Лимит месяца исчерпан».</summary>
        public static string TrafficOut(DateTime? resetLocal)
        {
            // resetLocal must already be local time, because it is formatted without conversion.
            // Null drops the reset tail.
            if (!resetLocal.HasValue) return TrafficOutNoDate;
            return "Лимит месяца исчерпан · обновится " + PaymentForm.FormatDate(resetLocal.Value);
        }

        /// <summary>«Лимит исчерпан · обновится …» на триале; без даты — «Лимит исчерпан».</summary>
        public static string TrialTrafficOut(DateTime? resetLocal)
        {
            // The trial version of TrafficOut, with a shorter "Лимит исчерпан" prefix and the same
            // null handling.
            if (!resetLocal.HasValue) return TrialTrafficOutNoDate;
            return "Лимит исчерпан · обновится " + PaymentForm.FormatDate(resetLocal.Value);
        }
    }
}
