using System;
using System.Globalization;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// "Лимит трафика закончился": shown when the traffic limit has run out. On a PAID plan the
    /// window also says WHEN the limit comes back, from the subscription's renewal date, and
    /// offers a top-up; a trial reader is offered a plan instead, without the date.
    internal sealed class TrafficOutDialog : DialogShell
    {
        internal TrafficOutDialog(bool trial, DateTime? resetUtc)
        {
            Text = "Sylevik — " + Title;
            ShellGlyph = LineIcons.Glyph.Gauge;
            ShellTone = GlyphTone.Warn;
            ShellTitle = Title;
            ShellText = TextFor(trial, resetUtc);
            // The dialog closes only through its two buttons.
            Closable = false;
            // Accepted is set only by the primary button; "Закрыть" leaves it false.
            SetPrimary(trial ? "Выбрать тариф" : "Докупить", delegate { Accepted = true; Close(); }, false);
            AddQuiet(CloseLabel, delegate { Close(); });
            ShellLayout();
            // Scaling runs after ShellLayout, so it applies to the laid-out controls.
            Dpi.ApplyDesignScale(this);
        }

        internal bool Accepted { get; private set; }

        internal const string Title = "Лимит трафика закончился";
        internal const string PaidResetFormat = "Лимит обновится {0}. Чтобы подключиться раньше, докупите гигабайты — они добавятся сразу после оплаты.";
        internal const string PaidNoDate = "Докупите гигабайты — подключение заработает сразу после оплаты.";
        internal const string Trial = "Выберите тариф — подключение вернётся сразу после оплаты.";
        internal const string CloseLabel = "Закрыть";

        internal static string TextFor(bool trial, DateTime? resetUtc)
        {
            // A trial ignores the reset date even when one is given.
            if (trial) return Trial;
            if (resetUtc == null) return PaidNoDate;
            // The day and month come from PlanStripTexts.DayMonth; the year comes from the reset
            // time in local time.
            return string.Format(CultureInfo.InvariantCulture, PaidResetFormat,
                PlanStripTexts.DayMonth(resetUtc.Value) + " " + resetUtc.Value.ToLocalTime().Year.ToString(CultureInfo.InvariantCulture));
        }

        internal static TrafficOutDialog CreateForPreview(string state)
        {
            string s = (state ?? string.Empty).Trim().ToLowerInvariant();
            // The trial preview passes a date only to show that it is ignored.
            if (s == "trial") return new TrafficOutDialog(true, DateTime.UtcNow.AddDays(12));
            // "nodate": a paid route whose renewal the client does not know yet — the window must
            // still work, simply without the date clause.
            DateTime? reset = s == "nodate" ? (DateTime?)null : DateTime.UtcNow.AddDays(12);
            return new TrafficOutDialog(false, reset);
        }
    }
}
