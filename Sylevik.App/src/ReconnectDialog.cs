using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>The dialog that says what a saved setting is waiting for: one question, one button,
    /// and a quiet "Позже".</summary>
    internal sealed class ReconnectDialog : DialogShell
    {
        internal const string TitleText = "Переподключиться сейчас?";
        internal const string ReconnectLabel = "Переподключиться";
        internal const string LaterLabel = "Позже";

        public bool Confirmed { get; private set; }

        public ReconnectDialog(string subject)
        {
            Text = "Sylevik — " + TitleText;
            // The only ways out are the two buttons or Escape; Confirmed stays false unless the
            // primary button was pressed.
            Closable = false;
            EscapeCancels = true;
            ShellGlyph = LineIcons.Glyph.Refresh;
            ShellTitle = TitleText;
            // A null subject falls back to the generic wording.
            ShellText = (subject ?? "Новая настройка") + " начнёт работать после переподключения.";
            // Confirmed is set before Close so the caller can read it once the dialog returns.
            SetPrimary(ReconnectLabel, (s, e) => { Confirmed = true; Close(); }, false);
            AddQuiet(LaterLabel, (s, e) => Close());
            ShellLayout();
            // The design scale is applied after the shell's layout.
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>Preview hook.</summary>
        internal static ReconnectDialog CreateForPreview(string state)
        {
            return new ReconnectDialog("Новый режим");
        }
    }
}
