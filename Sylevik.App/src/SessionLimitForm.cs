/*
 * Shows a modal window after the server ended sessions on other devices, explaining either a
 * plan's device limit or too many sign-ins, and offering OK, the device list or a move to the
 * family plan. ShowFor finds the owning form, asks MainForm which extra buttons to offer, builds
 * and logs the window, shows it modally and hands any choice other than OK back to MainForm. When
 * the owner is an AuthForm, the choice goes back through the sign-in path. Texts come from
 * SessionLimitTexts, and PreviewEnded builds sample data for previews.
 */
using System;
using System.Windows.Forms;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    internal sealed class SessionLimitForm : DialogShell
    {
        // Итог, с которым закрыли окно: «Понятно» — 0, иначе нужная кнопка.
        internal SessionLimitChoice Choice { get; private set; }

        // Текст окна — для проверки без Windows-диалога.
        internal string BodyText
        {
            // Returns the full body text, including the family hint when it was added.
            get { return ShellText; }
        }

        private SessionLimitForm(EndedSessions ended, DateTime nowUtc, bool offerDevices, bool offerFamily)
        {
            Text = "Sylevik — " + SessionLimitTexts.Title;
            ShellWidth = 432;
            ShellGlyph = LineIcons.Glyph.MonitorSmartphone;
            ShellTone = GlyphTone.Brand;
            ShellTitle = SessionLimitTexts.Title;
            // The family offer appears only for a device-limit case; a sign-in cap keeps the plain
            // layout.
            bool asLimit = offerFamily && EndedSessionsPolicy.IsDeviceLimit(ended);
            string body = SessionLimitTexts.Body(ended, nowUtc, TimeZoneInfo.Local);
            ShellText = asLimit ? body + Environment.NewLine + Environment.NewLine + SessionLimitTexts.FamilyHint : body;
            // The window has no close button, so it closes only through a button or Escape.
            Closable = false;
            if (asLimit)
            {
                // In the limit layout, switching plans is the primary action and OK becomes a
                // quiet button.
                SetPrimary(SessionLimitTexts.FamilyAction, delegate { Answer(SessionLimitChoice.Family); }, false);
                if (offerDevices) AddQuiet(SessionLimitTexts.Devices, delegate { Answer(SessionLimitChoice.Devices); });
                AddQuiet(SessionLimitTexts.Ok, delegate { Answer(SessionLimitChoice.Ok); });
            }
            else
            {
                SetPrimary(SessionLimitTexts.Ok, delegate { Answer(SessionLimitChoice.Ok); }, false);
                if (offerDevices) AddQuiet(SessionLimitTexts.Devices, delegate { Answer(SessionLimitChoice.Devices); });
            }
            // Layout runs after every button is added, and scaling comes last.
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        private void Answer(SessionLimitChoice choice)
        {
            // Choice is set before Close so that ShowFor can read it after ShowDialog returns.
            Choice = choice;
            Close();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                // Escape counts as OK, so ShowFor does nothing further.
                Answer(SessionLimitChoice.Ok);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        public static void ShowFor(IWin32Window owner, EndedSessions ended)
        {
            // Without ended devices there is nothing to explain and no window is shown.
            if (ended == null || ended.Devices == null || ended.Devices.Count == 0) return;
            // For a control owner, its top-level form is used; an owner that is not a control
            // gives null, and the owner is then used as it is.
            Form ownerForm = (owner as Control) == null ? null : (owner as Control).TopLevelControl as Form;
            MainForm main = ((IWin32Window)ownerForm ?? owner) as MainForm;
            AuthForm auth = owner as AuthForm;
            bool offerDevices;
            bool offerFamily;
            if (main != null && !(owner is PaymentForm))
                main.SessionLimitOptions(ended, auth == null ? null : auth.Result, out offerDevices, out offerFamily);
            else
            {
                // From a payment window or without a main form, only OK is offered.
                offerDevices = false;
                offerFamily = false;
            }
            SessionLimitForm window;
            try
            {
                window = new SessionLimitForm(ended, DateTime.UtcNow, offerDevices, offerFamily);
            }
            catch (Exception exc)
            {
                // If building the window fails, only the exception type is logged, and nothing is
                // shown or reported.
                AppLog.Write("ended_sessions window failed " + exc.GetType().Name);
                return;
            }
            // The log line is written only once the window exists.
            AppLog.Write(EndedSessionsPolicy.LogLine(ended));
            SessionLimitChoice choice;
            using (window)
            {
                // The choice is read before the window is disposed.
                window.ShowDialog((IWin32Window)ownerForm ?? owner);
                choice = window.Choice;
            }
            // OK, or having no main form, ends the flow here.
            if (main == null || choice == SessionLimitChoice.Ok) return;
            if (auth != null)
                main.OnSessionLimitChoiceAfterSignIn(auth, choice);
            else
                main.OnSessionLimitChoice(choice);
        }

        // Эталоны лимита для просмотра визуала: форма и текст ровно из боевого пути.
        internal static SessionLimitForm CreateForPreview(string state)
        {
            DateTime now = DateTime.UtcNow;
            // Previews always offer both extra buttons, so the fullest layout is shown.
            return new SessionLimitForm(PreviewEnded(state, now), now, true, true);
        }

        internal static EndedSessions PreviewEnded(string state, DateTime now)
        {
            // By default the reason is session_limit with a limit of 2; each case below changes
            // the limit, the reason or the device list.
            var ended = new EndedSessions { Reason = "session_limit", DeviceLimit = 2 };
            // A null or unknown state falls to the default of a single device.
            switch ((state ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "many":
                    ended.DeviceLimit = 1;
                    ended.Devices.Add(Device("Pixel 7", "android", now.AddDays(-3)));
                    ended.Devices.Add(Device("DESKTOP-7K2QF", "windows", now.AddHours(-5)));
                    ended.Devices.Add(Device(null, "android", now.AddDays(-1)));
                    break;
                case "noname":
                    ended.Devices.Add(Device(null, "android", now.AddDays(-1)));
                    break;
                case "nolimit":
                    ended.DeviceLimit = null;
                    ended.Devices.Add(Device("DESKTOP-7K2QF", "windows", now.AddMinutes(-20)));
                    break;
                case "cap":
                    ended.Reason = "session_cap";
                    ended.DeviceLimit = null;
                    ended.Devices.Add(Device("Ноутбук Маши", "windows", now.AddDays(-12)));
                    break;
                case "long":
                    ended.DeviceLimit = 1;
                    // Eight devices, last seen 1 to 8 days ago.
                    for (int i = 0; i < 8; i++) ended.Devices.Add(Device("ПК-" + (i + 1), "windows", now.AddDays(-i - 1)));
                    break;
                default:
                    ended.Devices.Add(Device("Pixel 7", "android", now.AddDays(-3)));
                    break;
            }
            return ended;
        }

        private static EndedSessionDevice Device(string name, string platform, DateTime lastSeenUtc)
        {
            return new EndedSessionDevice { DeviceName = name, Platform = platform, LastSeenUtc = lastSeenUtc };
        }
    }

    // Тексты окна — отдельно от формы, чтобы их можно было проверять без Windows-диалога.
    internal static class SessionLimitTexts
    {
        internal const string Title = "Лимит устройств";
        internal const string Ok = "Понятно";
        internal const string Devices = "Мои устройства";
        internal const string FamilyAction = "Перейти на «Семейную»";
        internal const string FamilyHint = "Пользуетесь Sylevik на нескольких устройствах сразу? В тарифе «Семейная» устройств больше.";
        internal const string PlanLimitUnknown = "В вашем тарифе ограничено число устройств.";
        internal const string CapLead = "В ваш аккаунт вошли на слишком многих устройствах.";
        internal const string LoggedOutOn = "Чтобы Sylevik работала здесь, мы вышли из аккаунта на ";

        // Текст окна: лимит тарифа или слишком много входов, и на каком устройстве
        // (или каких устройствах) вышли из аккаунта.
        public static string Body(EndedSessions ended, DateTime nowUtc, TimeZoneInfo zone)
        {
            // With no devices the body is an empty string.
            if (ended == null || ended.Devices == null || ended.Devices.Count == 0) return string.Empty;
            bool one = ended.Devices.Count == 1;
            // One device gets a full phrase with its time; several get a list.
            string who = one
                ? EndedSessionsPolicy.DevicePhrase(ended.Devices[0], true, nowUtc, zone)
                : EndedSessionsPolicy.DeviceList(ended.Devices);
            if (EndedSessionsPolicy.IsDeviceLimit(ended))
                return (ended.DeviceLimit.HasValue
                    ? "В ваш тариф входит " + SessionDeviceWords.DevicesCount(ended.DeviceLimit.Value) + "."
                    : PlanLimitUnknown)
                    + " " + LoggedOutOn + who + ".";
            // For a cap, the ending agrees in number: "им" for one device and "ими" for several.
            return CapLead + " " + LoggedOutOn + who + (one ? " — им дольше всего не пользовались." : " — ими дольше всего не пользовались.");
        }
    }
}
