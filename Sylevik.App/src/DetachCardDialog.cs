using System;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // Confirmation before a card is unlinked; the detach itself is the caller's.
    internal sealed class DetachCardDialog : DialogShell
    {
        /// <summary>
        /// Only the primary button sets this. Escape or "Отмена" leave it false.
        /// </summary>
        public bool Confirmed { get; private set; }

        internal DetachCardDialog()
        {
            Text = "Sylevik — Отвязать карту?";
            ShellGlyph = LineIcons.Glyph.CreditCard;
            ShellTone = GlyphTone.Danger;
            ShellTitle = "Отвязать карту?";
            Closable = false;
            // Enter does not trigger the destructive unlink, even though it is the default button.
            // Only a click does.
            EnterPressesPrimary = false;
            EscapeCancels = true;
            SetPrimary("Отвязать", delegate { Confirmed = true; Close(); }, defaultButton: true);
            AddQuiet("Отмена", delegate { Close(); });
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// The state is ignored, so every preview shows the same dialog.
        /// </summary>
        internal static DetachCardDialog CreateForPreview(string state) { return new DetachCardDialog(); }
    }

    // The paid-account guard on a sign-in: a plain confirm dialog, shown before a switch would
    // leave a valid paid subscription behind.
    internal sealed class LeavePaidAccountDialog : DialogShell
    {
        internal const string Title = "Перейти на другой аккаунт?";
        internal const string Stay = "Остаться";
        internal const string Switch = "Перейти";

        public bool Switched { get; private set; }

        /// <summary>
        /// With no date given, the dialog shows one 20 days ahead.
        /// </summary>
        internal LeavePaidAccountDialog() : this(DateTime.UtcNow.AddDays(20)) { }

        internal LeavePaidAccountDialog(DateTime paidUntilUtc)
        {
            Text = "Sylevik — " + Title;
            ShellGlyph = LineIcons.Glyph.UserRound;
            ShellTitle = Title;
            ShellText = Body(paidUntilUtc.ToLocalTime());
            Closable = false;
            EscapeCancels = true;
            // "Остаться" is the primary action but not the default button. Switched becomes true
            // only through the quiet "Перейти" action.
            SetPrimary(Stay, delegate { Close(); }, defaultButton: false);
            AddQuiet(Switch, delegate { Switched = true; Close(); });
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        internal static LeavePaidAccountDialog CreateForPreview(string state) { return new LeavePaidAccountDialog(DateTime.UtcNow.AddDays(20)); }

        // The date, less its last word, is inserted as one no-break run, so it never breaks.
        internal static string Body(DateTime localDate)
        {
            string date = PaymentForm.FormatDate(localDate);
            int lastSpace = date.LastIndexOf(' ');
            string joined = (lastSpace > 0 ? date.Substring(0, lastSpace) : date).Replace(' ', '\u00A0');
            return "На этом компьютере — аккаунт с подпиской до " + joined
                + ". Подписка останется на нём: вернуться можно, войдя\u00A0с\u00A0его\u00A0почтой.";
        }

        // The paid account this PC would leave behind, or null when there is none: nothing signed
        // in, a free plan, an expired or missing date, or a switch to the very same account.
        internal static DateTime? PaidUntilLost(AuthCurrentAccount current, string email, DateTime nowUtc)
        {
            if (current == null || !current.Paid) return null;
            DateTime? paid = BillingApi.ParseIsoUtc(current.ExpireAt);
            // An expiry equal to now counts as already lost.
            if (!paid.HasValue || paid.Value <= nowUtc) return null;
            string signedIn = AuthApi.NormalizeEmail(current.Email ?? string.Empty);
            // Emails are compared after normalising. A blank signed-in email never matches, so
            // that account still counts as left behind.
            if (signedIn.Length > 0 && string.Equals(signedIn, AuthApi.NormalizeEmail(email ?? string.Empty), StringComparison.Ordinal)) return null;
            return paid;
        }

        // True when the switch goes ahead: nothing to lose, or the user chose to switch. The
        // dialog is owned by the form it is asked from, when that form is visible.
        internal static bool Confirm(IWin32Window owner, AuthCurrentAccount current, string email, string source)
        {
            DateTime? paid = PaidUntilLost(current, email, DateTime.UtcNow);
            if (!paid.HasValue) return true;
            using (LeavePaidAccountDialog dialog = new LeavePaidAccountDialog(paid.Value))
            {
                Control anchored = owner as Control;
                // TopLevelControl resolves a child control to its form. An owner that is not a
                // Control, or a hidden form, gives an unowned dialog.
                Form form = anchored == null ? null : anchored.TopLevelControl as Form;
                if (form != null && form.Visible) dialog.ShowDialog(form); else dialog.ShowDialog();
                AppLog.Write("account switch guard: paid account on this PC — " + (dialog.Switched ? "switch" : "stay") + " src=" + (source ?? "?"));
                // Closing with Escape or "Остаться" returns false, and the switch is stopped.
                return dialog.Switched;
            }
        }
    }
}
