using System;

namespace Sylevik.App
{
    /// <summary>
    /// Strings for the email gate.
    /// </summary>
    internal static class EmailGateTexts
    {
        // The gate card: title/sub/hint/mail/error, then the Done and Support buttons.
        internal const string Title = "Оплата прошла";
        /// <summary>
        /// The promise here, that the mail lets the user sign in elsewhere and get access back, is
        /// the reason to fill in the gate; Note and Taken build on it.
        /// </summary>
        internal const string Sub =
            "Остался один шаг — укажите почту. К ней привяжем подписку: " +
            "по ней вы войдёте на другом компьютере или телефоне и вернёте " +
            "доступ, если переустановите систему.";
        internal const string Note =
            "Пароль придумывать не нужно — пришлём его письмом.";
        internal const string Done = "Готово";
        internal const string Required = "Укажите почту, чтобы продолжить";
        /// <summary>
        /// Shown when the address already has an account. It stresses that the paid subscription
        /// stays on this computer, then offers OtherEmail or Support as the two ways out.
        /// </summary>
        internal const string Taken =
            "На эту почту уже есть аккаунт. " +
            "Подписка, которую вы оплатили, — на этом компьютере. " +
            "Укажите другую почту или напишите нам — разберёмся.";
        internal const string Support = "Написать в поддержку";
        internal const string OtherEmail = "Другая почта";
        /// <summary>
        /// Quotes the Done label in «»; if Done is renamed, this text must change with it.
        /// </summary>
        internal const string Offline = "Нет связи с сервером. " +
            "Проверьте интернет и нажмите «Готово» ещё раз.";

        // Banner and connect-gate wording.
        internal const string Banner = "Остался один шаг — укажите почту";
        internal const string BannerAction = "Указать почту";
        internal const string ConnectNeedsEmail = "Укажите почту, чтобы подключиться";

        // OS toast wording.
        internal const string ToastTitle = "Оплата прошла";
        /// <summary>
        /// Repeats the opening words of Banner and Sub, so the toast, banner and card read as one
        /// step; edit them together.
        /// </summary>
        internal const string ToastBody =
            "Остался один шаг — укажите почту, и можно подключаться.";
        /// <summary>
        /// Covers the case where payment went through but the gate was never completed. No mail
        /// exists to sign in with, so only support can restore access.
        /// </summary>
        internal const string SessionPaidNoEmail =
            "Вы оплатили подписку на этом компьютере, но не указали почту, " +
            "поэтому войти нечем. Напишите нам — восстановим доступ.";
        /// <summary>
        /// Worded in the first person and matches the Taken situation.
        /// </summary>
        internal const string SupportDraft = "Оплатил на этом компьютере, почта занята моим аккаунтом";
    }

    internal enum FreshOfferVerdict
    {
        Pay,
        Gone,
        NotPayable,
        PriceMoved,
    }

    internal static class HomeDialogTexts
    {
        internal const string OpenFailTitle = "Не удалось открыть раздел";

        internal const string SignOutTitle = "Выйти из аккаунта?";
        internal const string SignOutText = "Выход только на этом компьютере. Текущее VPN-соединение будет отключено.";
        internal const string Stay = "Остаться";
        internal const string SignOut = "Выйти";

        internal const string ProxyStuckTitle = "Настройки прокси не вернулись";
        internal const string FallbackTitle = "Работает режим «Только браузер»";

        internal const string ServerFailTitle = "Не удалось связаться с сервером";
        internal const string ServerFailText = "Проверьте интернет и повторите.";

        // Answer for "send again while one is in flight" — a notice, not an error.
        internal const string AlreadyDownloading = "Обновление уже скачивается и будет установлено.";

        internal const string LogSent = "Журнал отправлен в поддержку. Ответ придёт в «Поддержку».";
        internal const string LogFailTitle = "Журнал не отправлен";

        internal const string UpdateFailTitle = "Обновление не установилось";

        // Toast pair announcing the outcome of a network-settings repair.
        internal const string RepairOkTitle = "Сетевые настройки возвращены";
        internal const string RepairFailTitle = "Сеть вернуть не удалось";
    }

    // Which inline notice the home page holds. EmailGate = -1 keeps
    // the declaration order = priority order.
    internal enum HomeNoticeKind
    {
        /// <summary>
        /// Lower values win, so -1 puts the gate ahead of every other notice. A new kind takes the
        /// number of its rank, and the kinds below it shift by one.
        /// </summary>
        EmailGate = -1,       // gate — preempts the others
        BrowserBypass = 0,    // browser_flow_bypass
        Leak = 1,             // protection_leak
        ModeFallback = 2,     // mode_fallback
        BrowserExt = 3,       // browser_extension_inactive
        BrowserExtFixed = 4,  // browser_extension_active
        Telegram = 5,         // telegram_access
        Location = 6,         // location_unverified
        Service = 7,          // service_startup
        Broadcast = 8,        // broadcast (lowest)
    }

    /// <summary>
    /// Strings the home page shows.
    /// </summary>
    internal static class HomeTexts
    {
        // The connect-error card's status word.
        internal const string StatusError = "Ошибка";

        // Fallback when a command failure carries no message.
        internal const string GenericFailure = "Не удалось подключиться";

        internal const string ErrorCancel = "Отмена";

        internal const string GateBackAfterPay = "Подключение вернётся сразу после оплаты";
    }

    public enum LegalKind
    {
        Offer,
        Privacy,
    }

    /// <summary>What the shell should do with the VPN BEFORE SetMode runs.</summary>
    internal enum MainModeSwitchAction
    {
        /// <summary>Nothing to do.</summary>
        Ignore,
        /// <summary>Only the saved mode changes.</summary>
        SaveOnly,
        /// <summary>A connection is up and about to change meaning:
        /// teardown, save, connect.</summary>
        SaveAndReconnect,
    }

    /// <summary>
    /// Which call to take for a pasted key.
    /// </summary>
    internal enum ManualKeyVerdict
    {
        Live,
        Stub,
        Net,
    }

    internal static class NoticeDialogTexts
    {
        internal const string Ok = "Понятно";
        internal const string Cancel = "Отмена";
    }

    internal enum NoticeTone
    {
        Accent,
        Danger,
    }

    internal enum PaymentReturnAction
    {
        PollActive,
        CheckLast,
        RefreshOnly,
    }

    internal enum PaymentWaitCaption
    {
        Checking,
        Opened,
        ShellOnly,
        NotSeen,
        OpenFailed,
        NoUsableBrowser,
        NotOpened,
    }

    internal static class PaywallTexts
    {
        public const string Lead = "Пробный доступ сейчас не выдаётся";
        public const string Text = "Доступ откроется сразу после оплаты";
        public const string StripTitle = "Пробный доступ не выдаётся";
    }

    // Badge tones; the host maps the tone to its own colour palette.
    internal enum PlanAccent
    {
        None,
        Warning,
        Critical,
    }

    /// <summary>
    /// CTA outcome for the plan card.
    /// </summary>
    internal enum PlanCtaAction
    {
        None,
        Plans,
        Topup,
        MyPlan,
        Renew,
        Auth,
        Support,
        Devices,
    }

    // CTA tone; the host assigns its own colours.
    internal enum PlanCtaKind
    {
        None,
        Primary,
        Tonal,
        Link,
    }

    internal enum PlanFact
    {
        Tariff,
        Status,
        Devices,
        Traffic,
        Action,
    }

    internal enum PlanStripKind
    {
        /// <summary>
        /// None is the zero default and means no strip. It is not the "none" state, which is N0.
        /// Each trailing comment names the state of the group it ends.
        /// </summary>
        None,
        N0, // state == "none"
        T1,
        T2,
        T3, // trial
        A1,
        A2,
        A3, // ok (active)
        E1,
        E2,
        E3, // expired
        X1,
        X2, // traffic used up (X2 on a trial)
        S1, // suspended
        R2, // restarting
    }

    // Tiebreak after "larger price_month wins": "best_value" (max) vs
    // "shortest" (min).
    internal enum PreselectRule
    {
        BestValue,
        Shortest,
    }

    internal enum PresetFill
    {
        None,
        Partial,
        Added,
    }

    internal static class PromoTexts
    {
        internal const string HideOnce = "Скрыть один раз";
        internal const string HideForever = "Скрыть навсегда";
        internal const string EndsToday = "последний день"; // pu_trial_end

        // OS toast wording.
        internal const string SysTrialEnded = "Пробный доступ закончился";
        internal const string SysTrialLast = "Последний день пробного доступа";
        internal const string SysPaidEnded = "Подписка закончилась";
        internal const string SysPaidLast = "Последний день подписки";
        internal const string SysPaywall = "Нужна подписка";
        /// <summary>
        /// {0} takes the percent without a sign, since the minus is already in the text: 15 gives
        /// "Продлить −15%". The same holds for SysOfferDiscountFormat.
        /// </summary>
        internal const string SysOfferRenewFormat = "Продлить −{0}%";
        internal const string SysOfferDiscountFormat = "Скидка −{0}%";
        internal const string SysOfferAny = "Для вас скидка";
    }

    // The marks the home card shows.
    internal enum ResumeMarkState
    {
        None,
        Connected,
        Connecting,
        Reconnect,
        StartupAutoconnect,
        Repair,
    }

    internal enum SessionLimitChoice
    {
        Ok,                // acknowledgement only
        Devices,           // open the devices list
        Family,            // extra seats purchase
    }

    internal enum SessionRefreshAction
    {
        KeepSession,   // no change
        RetrySoon,     // try again at the next tick
        Reconnect,     // soft-reconnect
        TearDown,      // subscription over — tear the connection down
    }

    // Result of one session-token refresh. Denial and transport failure are
    // different verdicts.
    internal enum SessionRefreshOutcome
    {
        Refreshed,
        TransientFailure,
        SubscriptionEnded,
    }

    internal enum ShowcasePayAction
    {
        FullPrice,   // exact catalogue price
        WithOffer,   // offer repricing applies
        NeedsClaim,  // usable offer only: claim first, then pay
        Refuse,      // the offer is gone or stale: no payment at this price
    }

    internal static class SideNavTexts
    {
        internal const string Home = "Главная";
        internal const string Plans = "Тарифы";
        internal const string AddDevice = "Добавить устройство";
        internal const string Support = "Поддержка";
        internal const string Settings = "Настройки";
        internal const string Profile = "Профиль";
        internal const string SignIn = "Войти";
    }

    /// <summary>
    /// None comes first, so a default value means no denial card.
    /// </summary>
    internal enum SubscriptionDeniedCard
    {
        None,
        TrialEnded,
        SubscriptionEnded,
        Suspended,
        DeviceLimit,
        Inactive,
        UnsupportedClient,
        TrialDisabled,
    }

    internal enum TelegramPresenceSource
    {
        None,
        Classic,
        Store,
    }

    // What an app link carries.
    internal enum UriCommand
    {
        None,       // ignored — opens nothing, changes nothing
        Show,       // bring the running window to the front
        PayReturn,  // return from payment
    }
}
