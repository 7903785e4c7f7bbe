/*
 * Turns the profile tab's raw inputs into a ProfileModel of ready strings, flags and lists that
 * the WinForms form only draws and places. ProfileTileTexts.Build is the entry point. It first
 * works out the layout from the bound email and the live session, then fills each section through
 * the static helpers: the subscription tile, the short card, traffic, devices and the payment
 * rows. Most branches compare the ordinal status strings "trial", "active" and "expired". All date
 * text is measured against a NowLocal passed in with the inputs, so a given set of inputs always
 * gives the same model.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Sylevik.Core;

namespace Sylevik.App
{
    // Картинка вкладки Профиль — отдельной фигурой, чтобы собирать её без формы и без холста WinForms.
    // Форму добивают в ProfileCard.cs; здесь только то, что смешивать не нужно.
    //
    // Раскладка одна для всех, отличается лишь содержимое. Вошедшим считается тот, у кого есть
    // и привязанная почта, и живая сессия.
    internal enum ProfileLayout
    {
        Guest,
        SignedIn,
        // вошёл, но подписки нет — ни пробного, ни платного
        Ended,
    }

    internal static class ProfileSubscriptionTexts
    {
        // Пояснение под строкой «Автопродление», когда оно выключено.
        public const string AutoRenewOffHint = "Продлевать нужно вручную";

        // Показывает ли тайл действие «Продлить» для карточки подписки этого состояния.
        public static bool ShowsRenew(AccountState account)
        {
            // With no account at all the answer is true, so a subscribed renew action stays
            // clickable for a user with no account.
            if (account == null)
            {
                return true;
            }
            // The comparisons are ordinal and case-sensitive, so "Active" or any other status, for
            // example a suspended one, hides the renew action.
            string s = account.Status;
            return string.Equals(s, "active", StringComparison.Ordinal)
                || string.Equals(s, "trial", StringComparison.Ordinal)
                || string.Equals(s, "expired", StringComparison.Ordinal);
        }
    }

    // Состояние таблички подписки. AutoRenew сюда НЕ входит: это строка под плашкой.
    internal sealed class ProfileSubscriptionTile
    {
        /// <summary>
        /// Set only for trial or active access, and only when the user is signed in.
        /// </summary>
        public bool Hero;
        /// <summary>
        /// Starts as renewSubscribed &amp;&amp; ShowsRenew, and is forced to false while loading or
        /// after a load error.
        /// </summary>
        public bool Clickable;
        /// <summary>
        /// Null in the loading and error branches, so the tile then shows no action at all.
        /// </summary>
        public string ActionLabel;
        // Дни идут внутри Big в одну строку с единицей («3 дня») — раздельный рендер рябит высотами
        public string DaysNumber; // null — в Big подпись без дней
        /// <summary>
        /// Plural word for DaysNumber, taken from PaymentForm.Plural with its three Russian forms.
        /// </summary>
        public string DaysUnit;
        /// <summary>
        /// Plan line shown under the days figure; when there are no days the same text goes into
        /// Big instead.
        /// </summary>
        public string Line;
        public string Big;
        /// <summary>
        /// True only in the loading branch, for the muted "checking account" caption.
        /// </summary>
        public bool BigQuiet;
        public string Note;
        /// <summary>
        /// True only when a load error is shown, together with Retry.
        /// </summary>
        public bool NoteIsError;
        public bool Retry;

        /// <summary>
        /// An empty DaysNumber counts the same as null, so "" also renders the tile without days.
        /// </summary>
        public bool HasDays
        {
            get { return !string.IsNullOrEmpty(DaysNumber); }
        }
    }

    // Компактная строка подписки — данные. Разметку и размеры считает рисовалка; здесь только
    // смысл строки: что это за тариф и в каком духе конец.
    internal sealed class ProfileCard
    {
        public string Name;
        // Ended — тариф у законченного доступа: срок пуст, в его месте строка «… закончилась …».
        // EndedText там сразу с датой («Подписка закончилась 20 июл.»)
        public bool Ended;
        public string EndedText;
        // Calm — статус без срока (доступ отключён); обычный серый в одно слово
        public string Calm;
        /// <summary>
        /// Copied from IsLive, so true only for trial or active status.
        /// </summary>
        public bool Live;
        /// <summary>
        /// TermFigure and TermUnit are filled only when DaysLeft &gt; 0; otherwise TermDate carries
        /// the end date or a dash.
        /// </summary>
        public string TermFigure;
        public string TermUnit;
        /// <summary>
        /// Warns when 3 or fewer days are left and no automatic renewal is known to follow.
        /// </summary>
        public bool TermWarn;
        public string TermDate;
        public string TermSub;
        public bool Clickable;
    }

    // Всё, что решает содержимое: состояние вкладки, а не геометрия.
    internal sealed class ProfileInputs
    {
        /// <summary>
        /// Null means the account has not been received, and Build treats that as "no account".
        /// </summary>
        public AccountState Account;
        public string Email;
        /// <summary>
        /// Together with Email this decides Guest versus signed-in; either one missing gives Guest.
        /// </summary>
        public bool HasSession;
        public bool Loading;
        /// <summary>
        /// Any non-null value, even an empty string, counts as a failed load and takes priority
        /// over the account data.
        /// </summary>
        public string LoadError;
        public bool BillingAvailable;
        public AppDevicesResult Devices;
        public bool DevicesLoading;
        public bool DevicesFailed;
        public bool SupportCopied;
        public string MachineName;
        public string OsName;
        // Решение сервера: предлагать ли пробный доступ тому, у кого аккаунта ещё нет
        public bool TrialOffer = true;
        public string AutoRenewRow;
        /// <summary>
        /// The default DateTime value means "not given", and Build then uses DateTime.Now.
        /// </summary>
        public DateTime NowLocal;
        /// <summary>
        /// The On* flags gate actions in Build: OnRenew makes tiles clickable, OnBindEmail shows
        /// sign-in, OnSignOut shows sign-out, OnDevices shows the devices section and OnPayments
        /// shows the payments row.
        /// </summary>
        public bool OnRenew;
        public bool OnBindEmail;
        public bool OnSignOut;
        public bool OnDevices;
        public bool OnPayments;
        public bool OnAddDevice;
    }

    // Состояние таблицы устройств на вкладке
    internal enum ProfileDevicesState
    {
        /// <summary>
        /// Chosen by DevicesState: a received list wins, and Failed needs the load to have stopped
        /// and failed.
        /// </summary>
        Loading,
        Failed,
        Empty,
        List,
    }

    // Результат решающего слоя вкладки: форма только рисует и размещает
    internal sealed class ProfileModel
    {
        /// <summary>
        /// Build always overwrites this with the result of ViewFor.
        /// </summary>
        public ProfileLayout Layout = ProfileLayout.Guest;
        public string Email;
        public string Monogram;
        public bool ShowSignOut;
        public string SupportCode;
        public bool SupportCopied;
        public bool ShowSignIn;
        public string MachineName;
        public string OsName;
        /// <summary>
        /// Created up front so the form never sees a null tile, even when Build is not called.
        /// </summary>
        public ProfileSubscriptionTile Subscription = new ProfileSubscriptionTile();
        // Короткая строка подписки; null — у карточки другой вид (без аккаунта он молчит)
        public ProfileCard Card;
        public bool ShowTraffic;
        public string TrafficPrefix;
        public string TrafficNumber;
        public string TrafficSuffix;
        /// <summary>
        /// Share of traffic left, clamped to 0..1; null when only the limit is known.
        /// </summary>
        public double? TrafficFraction;
        public string TrafficReset;
        public bool ShowDevices;
        public ProfileDevicesState DevicesState;
        /// <summary>
        /// Stays empty unless DevicesState is List.
        /// </summary>
        public List<AppDeviceInfo> Machines = new List<AppDeviceInfo>();
        /// <summary>
        /// Number of ordered machines whose AppOnline is true.
        /// </summary>
        public int DevicesOnline;
        public bool ShowDeviceTable;
        public bool ShowAddDevice;
        public string DevicesRowSubtitle;
        public string DevicesRowValue;
        public bool DevicesRowWarn;
        public bool ShowBilling;
        public bool ShowPayments;
        /// <summary>
        /// True only for active or expired accounts, and only while the payment section has at
        /// least one row.
        /// </summary>
        public bool ShowPaidRows;
        public string AutoRenewRow = string.Empty;
        /// <summary>
        /// Build replaces this with the input's NowLocal, or with DateTime.Now when none is given.
        /// </summary>
        public DateTime NowLocal = DateTime.Now;

        // Раздел оплаты виден, если в нём есть хотя бы одна строка
        public bool ShowPayment
        {
            get { return ShowBilling || ShowPayments; }
        }
    }

    /// <summary>
    /// Fixed UI strings plus the pure static helpers that build each part of the model from
    /// ProfileInputs.
    /// </summary>
    internal static class ProfileTileTexts
    {
        internal const string Title = "Профиль";
        internal const string EmailVerified = "Почта подтверждена";
        internal const string SignOut = "Выйти";
        internal const string SupportCaption = "Код поддержки";
        internal const string SupportHint = "Назовите его в поддержке — по нему мы найдём вашу подписку";
        internal const string Copy = "Скопировать";
        internal const string Copied = "Скопировано";
        internal const string Refresh = "Обновить";
        internal const int CopiedForMs = 2000;
        internal const string SignInTitle = "Войдите или создайте аккаунт";
        internal const string SignInBody =
            "Тогда подписка будет на всех ваших устройствах и вернётся после переустановки Windows";
        internal const string SignIn = "Войти";
        internal const string Register = "Создать аккаунт";
        internal const string SubscriptionCaption = "Подписка";
        internal const string Loading = "Проверяем аккаунт…";
        internal const string NoData = "Нет данных";
        internal const string NotActive = "Не оформлена";
        internal const string ActivePlan = "Активна";
        internal const string Disabled = "Отключена";
        internal const string SuspendedNote = "Напишите в поддержку, если это неожиданно.";
        internal const string Retry = "Повторить";
        internal const string TermCaption = "Срок";
        internal const string BackAfterPay = "Подключение вернётся сразу после оплаты";
        internal const string TrafficCaption = "Трафик";
        internal const string DevicesCaption = "Мои устройства";
        internal const string DevicesManage = "Управлять устройствами";
        internal const string DevicesLoading = "Загружаем…";
        internal const string DevicesFailed = "Не удалось загрузить список устройств";
        internal const string DevicesEmpty = "Пока нет данных об устройствах";
        internal const string DevicesNone = "Пока только этот компьютер";
        internal const string Online = "В сети";
        // «Не в сети» — когда нет даты последнего входа
        internal const string Offline = "Не в сети";
        internal const string ThisDevice = "Этот компьютер";
        internal const string DeviceFallback = "Устройство";
        internal const string DeviceCaption = "Устройство";
        internal const string DeviceName = "Имя устройства";
        internal const string DeviceOs = "ОС";
        internal const string AddDevice = "Добавить устройство";
        internal const string PaymentCaption = "Оплата";
        internal const string Billing = "Оплата и карты";
        internal const string Payments = "История платежей";

        // Ниже этой ширины таблица складывает одну колонку
        internal const int PairFrom = 480;

        /// <summary>
        /// Icon family for a device row; KindOf picks one of the three.
        /// </summary>
        internal enum MachineKind
        {
            Laptop,
            Phone,
            Tv,
        }

        // Вошедший — только с привязанной почтой и живой сессией; всё прочее — гость.
        internal static ProfileLayout LayoutFor(bool emailBound, bool hasSession)
        {
            // Either check failing is enough to give Guest; no account data is looked at here.
            if (!emailBound || !hasSession)
            {
                return ProfileLayout.Guest; // без сессии аккаунт недоступен: карточка без него — тупик
            }
            return ProfileLayout.SignedIn;
        }

        // Вид вкладки: у вошедшего без живого доступа — отдельный вид «закончилась».
        internal static ProfileLayout ViewFor(bool emailBound, bool hasSession, AccountState account)
        {
            if (LayoutFor(emailBound, hasSession) == ProfileLayout.Guest)
            {
                return ProfileLayout.Guest;
            }
            // A signed-in user with a null account stays SignedIn; any non-null status other than
            // trial or active, including unknown strings, gives Ended.
            return account != null && !IsLive(account) ? ProfileLayout.Ended : ProfileLayout.SignedIn;
        }

        // Живой доступ — пробный или оплаченный
        internal static bool IsLive(AccountState account)
        {
            // Ordinal comparison, so only the exact lowercase "trial" and "active" count as live.
            return account != null
                && (string.Equals(account.Status, "trial", StringComparison.Ordinal)
                    || string.Equals(account.Status, "active", StringComparison.Ordinal));
        }

        // «Выйти» — только при привязанной почте, живой сессии и подписке на действие
        internal static bool ShowSignOut(bool emailBound, bool hasSession, bool subscribed)
        {
            // The third argument is the caller's OnSignOut flag, so the button also needs the form
            // to handle it.
            return emailBound && hasSession && subscribed;
        }

        /// <summary>
        /// Checks run in a fixed order: loading, then load error, no account, live (trial or
        /// active), paid entry, expired, and finally the suspended text for any other status. An
        /// earlier match returns before a later one is considered.
        /// </summary>
        internal static ProfileSubscriptionTile Subscription(
            AccountState account,
            bool loading,
            string loadError,
            bool trialOffer,
            bool signedIn,
            bool renewSubscribed)
        {
            ProfileSubscriptionTile tile = new ProfileSubscriptionTile();
            string status = account == null ? null : account.Status;
            bool active = string.Equals(status, "active", StringComparison.Ordinal);
            bool expired = string.Equals(status, "expired", StringComparison.Ordinal);
            bool trial = string.Equals(status, "trial", StringComparison.Ordinal);
            bool paidEntry = TrialGrantPolicy.IsPaidEntry(account);
            // Worked out before the branches so that the later branches keep it; only loading and
            // error clear it.
            tile.Clickable = renewSubscribed && ProfileSubscriptionTexts.ShowsRenew(account);
            // «Продлить» — у оплаченной или истёкшей подписки; иначе — «Выбрать тариф».
            tile.ActionLabel = (active || expired) && !paidEntry ? "Продлить" : "Выбрать тариф";
            // Loading is checked before LoadError, so a stale error stays hidden while a new load
            // is running.
            if (loading)
            {
                // Пока данных нет — спокойная подпись без действия
                tile.Big = Loading;
                tile.BigQuiet = true;
                tile.Clickable = false;
                tile.ActionLabel = null;
                return tile;
            }
            if (loadError != null)
            {
                tile.Big = NoData;
                tile.Note = loadError;
                tile.NoteIsError = true;
                tile.Retry = true;
                tile.Clickable = false;
                tile.ActionLabel = null;
                return tile;
            }
            // No account after a successful load: the note depends on whether the server offers
            // the trial.
            if (account == null)
            {
                tile.Big = NotActive;
                tile.Note = NoAccountLine(trialOffer);
                return tile;
            }
            // The end date is optional; an empty or unparsable ExpireAt leaves untilText null, and
            // the lines then carry no "до" part.
            DateTime? until = BillingApi.ParseIsoUtc(account.ExpireAt);
            string untilText = until.HasValue ? PaymentForm.FormatDate(until.Value.ToLocalTime()) : null;
            // Hero is set only here, so only live access gets the large tile, and only for a
            // signed-in user.
            if (trial || active)
            {
                tile.Hero = signedIn;
                if (trial)
                {
                    string plan = "Пробный доступ";
                    string trialLine = untilText == null ? plan : plan + " · до " + untilText;
                    // With DaysLeft 3, DaysNumber is "3" and the plan line moves to Line. With
                    // DaysLeft 0 or less, the plan line becomes Big and HasDays is false.
                    if (account.DaysLeft > 0)
                    {
                        tile.DaysNumber = account.DaysLeft.ToString(CultureInfo.InvariantCulture);
                        tile.DaysUnit = PaymentForm.Plural(account.DaysLeft, "день", "дня", "дней");
                        tile.Line = trialLine;
                    }
                    else
                    {
                        tile.Big = trialLine;
                    }
                }
                else
                {
                    // An empty or null PlanTitle falls back to the generic "Активна" caption.
                    string plan = string.IsNullOrEmpty(account.PlanTitle) ? ActivePlan : account.PlanTitle;
                    string activeLine = untilText == null ? plan : plan + " · до " + untilText;
                    if (account.DaysLeft > 0)
                    {
                        tile.DaysNumber = account.DaysLeft.ToString(CultureInfo.InvariantCulture);
                        tile.DaysUnit = PaymentForm.Plural(account.DaysLeft, "день", "дня", "дней");
                        tile.Line = activeLine;
                    }
                    else
                    {
                        tile.Big = activeLine;
                    }
                }
                return tile;
            }

            // Checked after the live branch but before expired, so an expired paid-entry account
            // gets the trial-ended or lapsed text, not the expiry date.
            if (paidEntry)
            {
                // lapsed picks between the "not active" caption and the "trial ended" caption,
                // each with its own note.
                bool lapsed = TrialGrantPolicy.LeverIsOff(account);
                tile.Big = lapsed ? NotActive : "Пробный доступ закончился";
                tile.Note = lapsed ? "Доступ откроется сразу после оплаты" : "Выберите тариф — доступ вернётся сразу";
                return tile;
            }
            // Expired without a parsable date still gets a generic "Подписка закончилась" caption.
            if (expired)
            {
                tile.Big = untilText == null
                    ? "Подписка закончилась"
                    : "Закончилась " + untilText;
                return tile;
            }
            // Every remaining status, including unknown values, ends up as suspended access with
            // the support note.
            tile.Big = "Доступ приостановлен";
            tile.Note = SuspendedNote;
            return tile;
        }

        /// <summary>
        /// The caller passes the server's TrialOffer flag; false leaves only the payment wording.
        /// </summary>
        internal static string NoAccountLine(bool trialOffer)
        {
            // Без предложения пробного доступа остаётся только оплата
            if (!trialOffer)
            {
                return "Доступ откроется сразу после оплаты";
            }
            return "Подключитесь один раз — аккаунт и пробный доступ выдаст сервер.";
        }

        internal static bool ShowTraffic(AccountState account, bool loading, string loadError)
        {
            // Hidden while loading, after an error, or with no account, even when a traffic limit
            // is known.
            if (loading || loadError != null || account == null)
            {
                return false;
            }
            // Полоска трафика — только у живого доступа
            if (!string.Equals(account.Status, "trial", StringComparison.Ordinal)
                && !string.Equals(account.Status, "active", StringComparison.Ordinal))
            {
                return false;
            }
            // A null or zero limit means there is nothing to measure against, so no bar is shown.
            return account.TrafficLimitGb.HasValue && account.TrafficLimitGb.Value > 0;
        }

        // Три части вместо готового текста: число выделяется отдельно от подписи
        internal static void Traffic(AccountState account, out string prefix, out string number,
            out string suffix, out double? fraction)
        {
            // All outputs are cleared first, so each early return leaves them null; Build then
            // hides traffic because the number is empty.
            prefix = number = suffix = null;
            fraction = null;
            if (account == null || !account.TrafficLimitGb.HasValue || account.TrafficLimitGb.Value <= 0)
            {
                return;
            }
            int limit = account.TrafficLimitGb.Value;
            // With a limit but no usage figure, only the monthly limit is shown and the fraction
            // stays null.
            if (!account.TrafficUsedBytes.HasValue)
            {
                prefix = string.Empty;
                number = limit.ToString(CultureInfo.InvariantCulture);
                suffix = " ГБ в месяц";
                return;
            }
            // Bytes are converted to decimal gigabytes (divided by 10^9), not binary ones.
            double used = account.TrafficUsedBytes.Value / 1e9;
            // Остаток округляем вниз до десятой ГБ
            double left = Math.Max(0, Math.Floor((limit - used) * 10) / 10);
            prefix = "Осталось ";
            number = GbNumber(left);
            suffix = " из " + PaymentForm.FormatGb(limit);
            // For the same numbers, 1 - 12.345 / 50 = 0.7531. The clamp keeps overuse at 0 and
            // never lets the result go above 1.
            fraction = Math.Max(0, Math.Min(1, 1 - used / limit));
        }

        /// <summary>
        /// A value within 0.05 above a whole number is shown as that whole number, through FormatGb
        /// with " ГБ" removed. Otherwise it gets one decimal with a comma, so 37.6 gives "37,6".
        /// </summary>
        internal static string GbNumber(double gb)
        {
            double whole = Math.Floor(gb);
            if (Math.Abs(gb - whole) < 0.05)
            {
                return PaymentForm.FormatGb((int)whole).Replace(" ГБ", string.Empty);
            }
            return gb.ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',');
        }

        // Датой, не «4 ч назад»: относительное время на открытом окне устаревает; год — только не текущий
        internal static string ShortDate(DateTime local, DateTime nowLocal)
        {
            // For the current year, the last space-separated part of FormatDate's text is cut off.
            // If there is no space, or it is the first character, the full text is kept.
            if (local.Year == nowLocal.Year)
            {
                string full = PaymentForm.FormatDate(local);
                int dot = full.LastIndexOf(' ');
                return dot <= 0 ? full : full.Substring(0, dot);
            }
            return PaymentForm.FormatDate(local);
        }

        // Только на карточке трафика: когда лимит обновится
        internal static string TrafficReset(AccountState account, DateTime nowLocal)
        {
            // A missing account or an empty or unparsable TrafficResetAt gives an empty string,
            // not null.
            DateTime? resetUtc = account == null ? null : BillingApi.ParseIsoUtc(account.TrafficResetAt);
            if (!resetUtc.HasValue)
            {
                return string.Empty;
            }
            return "Обновится " + ShortDate(resetUtc.Value.ToLocalTime(), nowLocal);
        }

        // Короткая строка подписки: имя тарифа и конец
        internal static ProfileCard Card(AccountState account, bool renewSubscribed)
        {
            // Null here also tells the form to lay the tab out without the short line.
            if (account == null)
            {
                return null; // без аккаунта карточки нет; ширину займёт плашка трафика
            }
            ProfileCard card = new ProfileCard();
            bool trial = string.Equals(account.Status, "trial", StringComparison.Ordinal);
            bool live = IsLive(account);
            bool named = !string.IsNullOrEmpty(account.PlanTitle);
            card.Live = live;
            card.Clickable = renewSubscribed && ProfileSubscriptionTexts.ShowsRenew(account);
            // Precedence: trial always shows the trial name; otherwise a non-empty PlanTitle;
            // otherwise "Активна" for live access; otherwise the plain "Подписка" caption.
            card.Name = trial
                ? "Пробный доступ"
                : named ? account.PlanTitle
                : live ? ActivePlan
                : SubscriptionCaption;

            DateTime? until = BillingApi.ParseIsoUtc(account.ExpireAt);
            string untilText = until.HasValue ? PaymentForm.FormatDate(until.Value.ToLocalTime()) : null;

            // Only an expired account with a parsable date gets the Ended view. Expired without a
            // date falls through to Calm with "Не оформлена".
            if (string.Equals(account.Status, "expired", StringComparison.Ordinal) && untilText != null)
            {
                // С названием тарифа — «Подписка», без него — «Доступ»
                card.Ended = true;
                card.EndedText = named ? "Подписка закончилась " + untilText : "Доступ закончился " + untilText;
                return card;
            }
            if (!live)
            {
                // Статус без срока остаётся, но уже строкой под заголовком, не подписью в плашке
                card.Calm = string.Equals(account.Status, "expired", StringComparison.Ordinal)
                    ? NotActive
                    : Disabled;
                return card;
            }
            if (account.DaysLeft > 0)
            {
                card.TermFigure = account.DaysLeft.ToString(CultureInfo.InvariantCulture);
                card.TermUnit = PaymentForm.Plural(account.DaysLeft, "день", "дня", "дней");
                // With DaysLeft 2 and AutoRenew null or false, this warns; with AutoRenew true it
                // does not, unless the access is a trial.
                card.TermWarn = account.DaysLeft <= 3 && (trial || account.AutoRenew != true);
                card.TermSub = untilText == null ? null : "до " + untilText;
            }
            else
            {
                // Live access with no positive day count shows the end date, or a dash when the
                // date is missing.
                card.TermDate = untilText ?? "—";
            }
            return card;
        }

        /// <summary>
        /// For example, (2, 5) gives "2 в сети из 5".
        /// </summary>
        internal static string OnlineOf(int online, int total)
        {
            return online.ToString(CultureInfo.InvariantCulture)
                + " в сети из "
                + total.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// When everything already fits, the link offers management instead; (7, 4) gives "Показать
        /// все (7)".
        /// </summary>
        internal static string DevicesAllLabel(int total, int shown)
        {
            if (total <= shown)
            {
                return DevicesManage;
            }
            return "Показать все (" + total.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Counts how many items of width min fit when each one after the first also takes a gap.
        /// With width 500, min 150 and gap 20: 520 / 170 = 3. The result is never below 1.
        /// </summary>
        internal static int PerRow(int width, int min, int gap)
        {
            if (min <= 0)
            {
                return 1;
            }
            return Math.Max(1, (width + gap) / (min + gap));
        }

        // Порог таблицы принимает измеренную ширину карточки, а не окна
        internal static bool PairsRows(int innerDesignWidth)
        {
            return innerDesignWidth >= PairFrom;
        }

        // Онлайн — статус «сейчас»; офлайн — момент последнего входа
        internal static string MachineState(AppDeviceInfo device, DateTime nowLocal)
        {
            // AppOnline wins over any last-seen date; a null device reads as offline.
            if (device != null && device.AppOnline)
            {
                return Online;
            }
            if (device != null && device.LastSeenAtUtc.HasValue)
            {
                return "Был в сети " + ShortDate(device.LastSeenAtUtc.Value.ToLocalTime(), nowLocal);
            }
            return Offline;
        }

        /// <summary>
        /// Fallback order: the device name, then the OS name, then the generic "Устройство".
        /// </summary>
        internal static string MachineTitle(AppDeviceInfo device)
        {
            if (device == null)
            {
                return DeviceFallback;
            }
            if (!string.IsNullOrEmpty(device.DeviceName))
            {
                return device.DeviceName;
            }
            return string.IsNullOrEmpty(device.OsName) ? DeviceFallback : device.OsName;
        }

        /// <summary>
        /// The current machine gets the "Этот компьютер" prefix before its state.
        /// </summary>
        internal static string MachineSubline(AppDeviceInfo device, DateTime nowLocal)
        {
            return device == null || !device.IsCurrent
                ? MachineState(device, nowLocal)
                : ThisDevice + " · " + MachineState(device, nowLocal);
        }

        // Версия приложения — подсказкой в хвосте строки
        internal static string MachineTip(AppDeviceInfo device)
        {
            if (device == null || string.IsNullOrEmpty(device.AppBuild))
            {
                return string.Empty;
            }
            string build = device.AppBuild;
            // «app/miniapp/0.5.910» → «0.5.910»: берём хвост после последней косой черты
            int slash = build.LastIndexOf('/');
            // A slash at the very end keeps the whole string, so "app/" stays "app/".
            if (slash >= 0 && slash < build.Length - 1)
            {
                build = build.Substring(slash + 1);
            }
            return "Sylevik " + build;
        }

        // Значок по платформе; без неё — по имени ОС
        internal static ProfileTileTexts.MachineKind KindOf(AppDeviceInfo device)
        {
            // The platform is trimmed and lowercased and must match exactly. Any other non-empty
            // platform gives the laptop icon.
            string platform = device == null ? null : (device.Platform ?? string.Empty).Trim().ToLowerInvariant();
            if (platform == "android" || platform == "ios" || platform == "iphone")
            {
                return ProfileTileTexts.MachineKind.Phone;
            }
            if (platform == "tv" || platform == "androidtv")
            {
                return ProfileTileTexts.MachineKind.Tv;
            }
            if (!string.IsNullOrEmpty(platform))
            {
                return ProfileTileTexts.MachineKind.Laptop;
            }
            // Сервер не вернул платформу: по имени OS, теми же тремя значками
            string os = device == null ? string.Empty : (device.OsName ?? string.Empty).ToLowerInvariant();
            if (os.Contains("android") || os.Contains("ios") || os.Contains("iphone"))
            {
                return ProfileTileTexts.MachineKind.Phone;
            }
            return os.Contains("tv")
                ? ProfileTileTexts.MachineKind.Tv
                : ProfileTileTexts.MachineKind.Laptop;
        }

        // Этот компьютер первым; среди прочих — кого видно сейчас и кто был позже; при равенстве —
        // порядок сервера
        internal static List<AppDeviceInfo> MachineOrder(IList<AppDeviceInfo> devices)
        {
            // Null entries are dropped, and a null list gives an empty result.
            List<AppDeviceInfo> ordered = new List<AppDeviceInfo>();
            if (devices == null)
            {
                return ordered;
            }
            // Each device keeps its original index, so the final tie-break reproduces the server
            // order, because List.Sort is not stable on its own.
            List<KeyValuePair<int, AppDeviceInfo>> indexed = new List<KeyValuePair<int, AppDeviceInfo>>();
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i] != null)
                {
                    indexed.Add(new KeyValuePair<int, AppDeviceInfo>(i, devices[i]));
                }
            }
            indexed.Sort((a, b) =>
            {
                // Comparing b against a puts true first: the current machine, then online
                // machines, then the most recent LastSeenAtUtc. A missing date counts as
                // DateTime.MinValue and sorts last.
                int current = b.Value.IsCurrent.CompareTo(a.Value.IsCurrent);
                if (current != 0)
                {
                    return current;
                }
                int online = b.Value.AppOnline.CompareTo(a.Value.AppOnline);
                if (online != 0)
                {
                    return online;
                }
                DateTime seenA = a.Value.LastSeenAtUtc ?? DateTime.MinValue;
                DateTime seenB = b.Value.LastSeenAtUtc ?? DateTime.MinValue;
                int bySeen = seenB.CompareTo(seenA);
                return bySeen != 0 ? bySeen : a.Key.CompareTo(b.Key);
            });
            foreach (KeyValuePair<int, AppDeviceInfo> item in indexed)
            {
                ordered.Add(item.Value);
            }
            return ordered;
        }

        internal static ProfileDevicesState DevicesState(AppDevicesResult devices, bool loading, bool failed)
        {
            // A received result wins even while a reload is running. A zero count gives Empty.
            if (devices != null)
            {
                return devices.Devices.Count == 0 ? ProfileDevicesState.Empty : ProfileDevicesState.List;
            }
            // Failed is reported only once loading has stopped; no result and no failure reads as
            // Loading.
            return !loading && failed ? ProfileDevicesState.Failed : ProfileDevicesState.Loading;
        }

        // Подпись строки устройств: первые три ОС по порядку таблицы, остальные — числом
        internal static string DevicesRowSubtitle(AppDevicesResult devices, bool failed)
        {
            // No result and no failure gives null, so the row shows no subtitle yet.
            if (devices == null)
            {
                return failed ? DevicesFailed : null;
            }
            const int inline = 3;
            List<string> names = new List<string>();
            // Uses MachineOrder, so the names follow the table's order and skip null entries.
            foreach (AppDeviceInfo device in MachineOrder(devices.Devices))
            {
                names.Add(string.IsNullOrEmpty(device.OsName)
                    ? DeviceFallback
                    : device.OsName);
            }
            if (names.Count == 0)
            {
                return DevicesNone;
            }
            // With five devices this gives "A · B · C · +2"; three or fewer are listed without a
            // count.
            List<string> head = names.GetRange(0, Math.Min(inline, names.Count));
            string line = string.Join(" · ", head.ToArray());
            return names.Count <= inline
                ? line
                : line + " · +" + (names.Count - inline).ToString(CultureInfo.InvariantCulture);
        }

        // «4 из 5», а не бегунок «4/5».
        // used==null — сервер лимит прислал, фактов о числе машин нет: «5 устройств»
        internal static string DevicesValue(AccountState account, out bool warn)
        {
            // warn is cleared first so every return path assigns it. A limit of zero or less hides
            // the value entirely.
            warn = false;
            if (account == null || account.DeviceLimit <= 0)
            {
                return null;
            }
            int limit = account.DeviceLimit;
            if (!account.DevicesUsed.HasValue)
            {
                return limit.ToString(CultureInfo.InvariantCulture)
                    + " " + PaymentForm.Plural(limit, "устройство", "устройства", "устройств");
            }
            int used = account.DevicesUsed.Value;
            // Going over the limit is flagged: 6 used on a limit of 5 gives "Привязано 6 · в
            // тарифе 5" with warn set.
            if (used > limit)
            {
                warn = true;
                return "Привязано " + used.ToString(CultureInfo.InvariantCulture)
                    + " · в тарифе " + limit.ToString(CultureInfo.InvariantCulture);
            }
            // Within the limit, for example "4 из 5", with no warning.
            return used.ToString(CultureInfo.InvariantCulture) + " из "
                + limit.ToString(CultureInfo.InvariantCulture);
        }

        // Кружок с первой буквой почты
        internal static string Monogram(string email)
        {
            string letters = (email ?? string.Empty).Trim();
            // Leading spaces are trimmed before the first character is upper-cased; a null or
            // blank email gives an empty monogram.
            return letters.Length == 0 ? string.Empty : char.ToUpperInvariant(letters[0]).ToString();
        }

        // «Выйти» — только у вошедшего, остальное — и у гостя тоже.
        internal static ProfileModel Build(ProfileInputs input)
        {
            // A null input is replaced by default inputs, which always give the Guest layout with
            // the trial-offer text.
            ProfileInputs state = input ?? new ProfileInputs();
            ProfileModel model = new ProfileModel();
            bool emailBound = !string.IsNullOrEmpty(state.Email);
            // signedIn is kept apart from Layout because an Ended view is still signed in, and the
            // hero tile and devices depend on signedIn.
            bool signedIn = LayoutFor(emailBound, state.HasSession) == ProfileLayout.SignedIn;
            model.Layout = ViewFor(emailBound, state.HasSession, state.Account);
            // Every date in the model uses this one value, so traffic reset and device times
            // agree.
            model.NowLocal = state.NowLocal == default(DateTime) ? DateTime.Now : state.NowLocal;

            model.Email = emailBound ? state.Email : null;
            model.Monogram = Monogram(state.Email);
            model.ShowSignOut = ShowSignOut(emailBound, state.HasSession, state.OnSignOut);
            model.SupportCode = state.Account != null && !string.IsNullOrEmpty(state.Account.SupportCode)
                ? state.Account.SupportCode
                : null;
            // The copied state is dropped when there is no support code to show.
            model.SupportCopied = state.SupportCopied && model.SupportCode != null;
            model.ShowSignIn = !signedIn && state.OnBindEmail;
            model.MachineName = state.MachineName ?? string.Empty;
            model.OsName = state.OsName ?? string.Empty;

            model.Subscription = Subscription(
                state.Account,
                state.Loading,
                state.LoadError,
                state.TrialOffer,
                signedIn,
                state.OnRenew);
            // При ошибке загрузки короткой строки нет: текст сбоя стоит в карточке подписки
            model.Card = state.LoadError == null ? Card(state.Account, state.OnRenew) : null;

            if (ShowTraffic(state.Account, state.Loading, state.LoadError))
            {
                string trafficPrefix;
                string trafficNumber;
                string trafficSuffix;
                double? fraction;
                Traffic(state.Account, out trafficPrefix, out trafficNumber, out trafficSuffix, out fraction);
                // Traffic fills a number whenever a positive limit exists, and ShowTraffic has
                // already required one. This check only guards an empty number.
                model.ShowTraffic = !string.IsNullOrEmpty(trafficNumber);
                model.TrafficPrefix = trafficPrefix;
                model.TrafficNumber = trafficNumber;
                model.TrafficSuffix = trafficSuffix;
                model.TrafficFraction = fraction;
                // Uses model.NowLocal so the DateTime.Now fallback applies here too.
                model.TrafficReset = TrafficReset(state.Account, model.NowLocal);
            }

            // Needs a signed-in user, the devices gate on email and session, and the form's
            // OnDevices flag.
            model.ShowDevices = signedIn
                && AccountDevicesGate.SectionAvailable(emailBound, state.HasSession)
                && state.OnDevices;
            model.ShowDeviceTable = !model.ShowDevices;
            if (model.ShowDevices)
            {
                model.DevicesState = DevicesState(state.Devices, state.DevicesLoading, state.DevicesFailed);
                if (model.DevicesState == ProfileDevicesState.List)
                {
                    // Machines and the online count are filled only in the List state; otherwise
                    // they stay empty and zero.
                    model.Machines = MachineOrder(state.Devices.Devices);
                    foreach (AppDeviceInfo device in model.Machines)
                    {
                        if (device.AppOnline)
                        {
                            model.DevicesOnline++;
                        }
                    }
                }
                // The failure flag is passed only when loading has stopped, matching the rule in
                // DevicesState.
                model.DevicesRowSubtitle = DevicesRowSubtitle(state.Devices, state.DevicesFailed && !state.DevicesLoading);
                bool warn;
                // The device-limit value comes from the account, not the device list, so it can
                // show before the list loads.
                model.DevicesRowValue = DevicesValue(state.Account, out warn);
                model.DevicesRowWarn = warn;
            }

            model.ShowBilling = state.BillingAvailable;
            model.ShowPayments = state.OnPayments;
            // Trial access is left out; only active or expired accounts with a visible payment
            // section get the paid rows.
            model.ShowPaidRows = state.Account != null
                && (string.Equals(state.Account.Status, "active", StringComparison.Ordinal)
                    || string.Equals(state.Account.Status, "expired", StringComparison.Ordinal))
                && model.ShowPayment;
            model.AutoRenewRow = state.AutoRenewRow ?? string.Empty;
            return model;
        }
    }
}
