/*
 * Holds the notice titles shared across the home screen, a helper that splits a title after
 * measuring it against the large title font, and the factory that turns a cached server service
 * notice into the home notice for the current plan strip kind. The factory takes every text from
 * SubscriptionNoticePolicy and chooses among them only by the trial and auto-renew flags.
 */
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;
using static Sylevik.App.Ui.LineIcons;

namespace Sylevik.App
{
    // The shared notice copy.
    internal static class HomeNoticeTexts
    {
        internal const string BrowserExt =
            "Сайты в браузере идут мимо Sylevik";
        internal const string BrowserExtFixed = "Готово — браузер снова работает через Sylevik.";
        internal const string LeakTitle = "Часть трафика может идти мимо VPN";
        /// <summary>
        /// Ends with a space because HomeNoticeFactory appends the When text directly after it.
        /// </summary>
        internal const string ServiceExpiringTitle = "Подписка заканчивается ";

        // ONE function decides every title. Balanced in pixels against the real font: the
        // rest goes onto its own line when the title does not fit on one line.
        internal static string BalancedTitle(string title, string breakBefore)
        {
            if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(breakBefore))
            {
                return title;
            }

            // The break point is the space before breakBefore; an index of 0 or -1 (the title
            // starts with that text or lacks it) leaves the title unchanged.
            int space = title.IndexOf(" " + breakBefore, System.StringComparison.Ordinal);
            if (space <= 0)
            {
                return title;
            }

            // Measures the title font at its own line height.
            int width;
            // The 1×1 bitmap exists only to supply a Graphics to measure with; SingleLine and
            // NoPadding give the bare width of one unwrapped line.
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                width = TextRenderer.MeasureText(
                    g,
                    title,
                    Brand.FontTitleLarge,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
            }

            // The one-line limit is 368 scaled by the ratio of the font's Height to its height at
            // 96 DPI, rounded down.
            int oneLine = (int)System.Math.Floor(
                368 * ((double)Brand.FontTitleLarge.Height / Brand.FontTitleLarge.GetHeight(96)));
            // When the title is too wide, the space at the break point is replaced by a newline,
            // so breakBefore starts the second line.
            return width > oneLine
                ? title.Substring(0, space) + "\n" + title.Substring(space + 1)
                : title;
        }
    }

    // One place turns the cached server notice into the header's notice for the current strip.
    internal static class HomeNoticeFactory
    {
        internal static HomeNotice Service(ServiceNotice notice, PlanStripKind? kind, System.DateTime nowUtc)
        {
            if (notice == null || !kind.HasValue)
            {
                return null;
            }

            PlanStripKind k = kind.Value;
            // Only T1–T3 and A1–A3 get a service notice; N0, X1, X2 and any other kind get none.
            if (k != PlanStripKind.T1 && k != PlanStripKind.T2
                && k != PlanStripKind.T3
                && k != PlanStripKind.A1 && k != PlanStripKind.A2
                && k != PlanStripKind.A3)
            {
                return null;
            }

            // A null strip line means no notice at all, even when a title could be built.
            string line = SubscriptionNoticePolicy.StripLine(notice, nowUtc);
            if (line == null)
            {
                return null;
            }

            // Auto-renew counts only outside a trial: such a notice is neutral and has no action,
            // while every other notice warns and carries a button.
            bool autoOn = notice.Autorenew && !notice.Trial;
            // Trial or auto-renew notices use SubscriptionNoticePolicy.Title; a paid notice
            // without auto-renew uses the expiring title plus the When text for the hours left
            // until AccessUntilUtc.
            string title = notice.Trial || notice.Autorenew
                ? SubscriptionNoticePolicy.Title(notice, nowUtc)
                : HomeNoticeTexts.ServiceExpiringTitle
                    + SubscriptionNoticePolicy.When(SubscriptionNoticePolicy.HoursLeft(notice.AccessUntilUtc, nowUtc));
            return new HomeNotice
            {
                Kind = HomeNoticeKind.Service,
                Glyph = Glyph.Clock,
                Tone = autoOn ? GlyphTone.Neutral : GlyphTone.Warn,
                Title = line,
                DialogTitle = title,
                Body = SubscriptionNoticePolicy.Body(notice),
                ActionLabel = autoOn ? null
                    : notice.Trial ? "Выбрать тариф" : "Продлить",
            };
        }
    }
}
