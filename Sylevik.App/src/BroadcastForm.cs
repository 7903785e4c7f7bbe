using System;
using Sylevik.App.Ui;
using Sylevik.Core;

namespace Sylevik.App
{
    // The broadcast window: the notice's glyph, title and text, its button when usable, and the
    // answers of the two ways it opens. At launch (a modal broadcast) it offers "never again" for
    // a repeating notice; from the home line (details) it offers to hide the line.
    internal sealed class BroadcastForm : DialogShell
    {
        private BroadcastForm(BroadcastNotice notice, bool actionable)
        {
            Text = "Sylevik — " + (notice.Title ?? string.Empty);
            ShellGlyph = BroadcastView.GlyphFor(notice);
            ShellTone = ToneOf(notice.Tone);
            ShellTitle = notice.Title;
            ShellText = notice.PlainText;
            EscapeCancels = true;
            if (actionable && notice.Button != null)
                SetPrimary(notice.Button.Label, delegate { ActionPressed = true; Close(); }, true);
        }

        // True when the notice's button was pressed.
        public bool ActionPressed { get; private set; }
        // True when "hide" was pressed in the details window.
        public bool HidePressed { get; private set; }
        // True when "never again" was pressed in the launch window.
        public bool NeverAgain { get; private set; }

        internal static BroadcastForm AtLaunch(BroadcastNotice notice, bool actionable)
        {
            BroadcastForm form = new BroadcastForm(notice, actionable);
            bool hasPrimary = actionable && notice.Button != null;
            // Without a usable button, closing is the main answer.
            if (!hasPrimary) form.SetPrimary(BroadcastView.CloseLabel, delegate { form.Close(); }, true);
            else form.AddQuiet(BroadcastView.CloseLabel, delegate { form.Close(); });
            // A notice shown once has nothing to stop repeating.
            if (notice.Repeat != BroadcastRepeat.Once)
                form.AddQuiet(BroadcastView.NeverAgainLabel, delegate { form.NeverAgain = true; form.Close(); });
            return form.Finish();
        }

        // --ui-preview: "details" shows the details window of the service sample, anything else
        // the launch window of the offer sample.
        internal static BroadcastForm CreateForPreview(string mode)
        {
            return string.Equals(mode, "details", StringComparison.Ordinal)
                ? Details(BroadcastView.PreviewService(), true)
                : AtLaunch(BroadcastView.PreviewOffer(), true);
        }

        internal static BroadcastForm Details(BroadcastNotice notice, bool actionable)
        {
            BroadcastForm form = new BroadcastForm(notice, actionable);
            bool hasPrimary = actionable && notice.Button != null;
            if (!hasPrimary) form.SetPrimary(BroadcastView.CloseLabel, delegate { form.Close(); }, true);
            form.AddQuiet(BroadcastView.HideLabel, delegate { form.HidePressed = true; form.Close(); });
            return form.Finish();
        }

        internal static GlyphTone ToneOf(BroadcastTone tone)
        {
            switch (tone)
            {
                case BroadcastTone.Warn: return GlyphTone.Warn;
                case BroadcastTone.Danger: return GlyphTone.Danger;
                case BroadcastTone.Good: return GlyphTone.Success;
                default: return GlyphTone.Brand;
            }
        }

        private BroadcastForm Finish()
        {
            ShellLayout();
            Dpi.ApplyDesignScale(this);
            return this;
        }
    }
}
