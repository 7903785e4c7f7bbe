using System;

namespace Sylevik.App
{
    /// <summary>
    /// Решения и тексты окна PaymentWaitForm — чистая логика.
    /// </summary>
    internal static class PaymentWaitPolicy
    {
        public const string ShellOnlySubtitle =
            "Если окно браузера не появилось — нажмите «Скопировать ссылку на оплату» и вставьте её в адресную строку, здесь или на телефоне.";

        // Ссылки открывает Internet Explorer — платёжная страница в нём не работает.
        public const string NoUsableBrowserSubtitle =
            "На этом компьютере ссылки открывает Internet Explorer — платёжная страница в нём не работает. Нажмите «Скопировать ссылку на оплату» и откройте её на телефоне.";

        public const string NotSeenTitle = "Похоже, страница оплаты не открылась";
        public const string NotSeenSubtitle =
            "Мы не видим перехода на страницу оплаты. Нажмите «Скопировать ссылку на оплату» и вставьте её в браузер, здесь или на телефоне.";

        public const int UnseenCheckTicks = 6;

        /// <summary>
        /// Сервер не видел перехода к провайдеру: страницу пытались открыть по
        /// go-ссылке, ответов было не меньше UnseenCheckTicks, отметки открытия нет,
        /// а известное число открытий — ноль.
        /// </summary>
        public static bool ServerMissedOpen(int answeredTicks, bool viaGoLink, bool pageOpenAttempted, int? openCount, DateTime? openedAtUtc)
        {
            // All three conditions are needed: go-link opening, an attempted open, and at least 6
            // answered ticks. Before that, a missing open is not trusted.
            if (!viaGoLink || !pageOpenAttempted || answeredTicks < UnseenCheckTicks) return false;
            // Any recorded open time means the server saw the transition, whatever the count says.
            if (openedAtUtc.HasValue) return false;
            // An unknown count (null) is not treated as zero. A negative count is.
            return openCount.HasValue && openCount.Value <= 0;
        }

        public static PaymentWaitCaption CaptionFor(bool checking, bool openedInBrowser, bool shellOnly,
                                                    bool openFailed, bool serverUnseen, bool noUsableBrowser = false)
        {
            // Precedence: checking, then whether the page opened. serverUnseen matters only after
            // an open in the browser.
            if (checking) return PaymentWaitCaption.Checking;
            if (openedInBrowser)
            {
                if (serverUnseen) return PaymentWaitCaption.NotSeen;
                return shellOnly ? PaymentWaitCaption.ShellOnly : PaymentWaitCaption.Opened;
            }
            // Браузер не запущен и запускать его не во что.
            if (noUsableBrowser) return PaymentWaitCaption.NoUsableBrowser;
            // noUsableBrowser above takes priority over openFailed.
            return openFailed ? PaymentWaitCaption.OpenFailed : PaymentWaitCaption.NotOpened;
        }

        /// <summary>
        /// The copy action is available whenever the payment URL is alive.
        /// </summary>
        public static bool ShowsCopyLink(bool urlAlive, bool checking, bool openedInBrowser, bool openFailed)
        {
            return urlAlive;
        }

        /// <summary>The "Ссылка скопирована" note shows only shortly after a copy.</summary>
        public static readonly TimeSpan CopyNoteLifetime = TimeSpan.FromSeconds(25);

        public static bool ShowsCopyNote(bool hasNote, TimeSpan sinceCopy)
        {
            // The visible interval is [0, 25 s). A negative interval hides the note.
            return hasNote && sinceCopy >= TimeSpan.Zero && sinceCopy < CopyNoteLifetime;
        }
    }
}
