using System;

namespace Sylevik.App.Ui
{
    // A short branded notice or question: glyph, title, text and up to two answers. Answer is 0
    // for the primary button, 1 for the second (quiet) one and -1 when the dialog was closed
    // otherwise (Escape, the close cross).
    internal sealed class NoticeDialog : DialogShell
    {
        private const string OkLabel = "Понятно";

        public NoticeDialog(LineIcons.Glyph glyph, GlyphTone tone, string title, string text,
            string primaryLabel, bool defaultButton, bool closable)
            : this(glyph, tone, title, text, primaryLabel, defaultButton, closable, null)
        {
        }

        public NoticeDialog(LineIcons.Glyph glyph, GlyphTone tone, string title, string text,
            string primaryLabel, bool defaultButton, bool closable, string secondLabel)
        {
            Answer = -1;
            Text = "Sylevik — " + (title ?? string.Empty);
            ShellGlyph = glyph;
            ShellTone = tone;
            ShellTitle = title;
            ShellText = text;
            Closable = closable;
            EscapeCancels = true;
            SetPrimary(string.IsNullOrEmpty(primaryLabel) ? OkLabel : primaryLabel, delegate { Answer = 0; Close(); }, defaultButton);
            if (!string.IsNullOrEmpty(secondLabel)) AddQuiet(secondLabel, delegate { Answer = 1; Close(); });
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        public int Answer { get; private set; }

        // A plain message with one "Понятно" button.
        public static NoticeDialog Message(LineIcons.Glyph glyph, GlyphTone tone, string title, string text)
        {
            return new NoticeDialog(glyph, tone, title, text, OkLabel, true, false);
        }
    }
}
