/*
 * Hosts a LocationForm picker as a borderless child form that fills the body of a DialogShell. It
 * keeps the shell's glyph, tone, title, text and body height in step with the picker's current
 * screen. The constructor embeds the picker and lays out its first screen, then subscribes to
 * ScreenChanged so each later switch reruns ApplyScreen and the layout. When the picker closes,
 * the dialog closes too. The _closing flag keeps that handler from calling Close again once the
 * dialog is already closing. A preview entry point builds the dialog from a given state, with a
 * request sender that just reports Ok.
 */
namespace Sylevik.App
{
    using System;
    using System.Windows.Forms;
    using Sylevik.App.Ui;
    using Sylevik.Core;
    sealed class LocationDialog : Sylevik.App.Ui.DialogShell
    {
        /// <summary>
        /// Upper bound for the body height. ApplyScreen clamps the picker's content height into
        /// 120..400.
        /// </summary>
        internal const int MaxBodyHeight = 400;
        private readonly LocationForm _picker;
        /// <summary>
        /// Set in OnFormClosing so the picker's FormClosed handler skips its own Close call while
        /// the dialog is already closing.
        /// </summary>
        private bool _closing;

        internal LocationDialog(LocationPickerModel model)
            : this(model, false, null)
        {
        }

        private LocationDialog(LocationPickerModel model, bool preview, string previewState)
        {
            ShellWidth = 576;
            ShellGlyph = Sylevik.App.Ui.LineIcons.Glyph.MapPin;
            ShellTone = Sylevik.App.Ui.GlyphTone.Brand;
            ShellTitle = "Где подключаться";
            ShellText = "Выберите страну — сервер внутри неё подберём сами.";
            Text = "Sylevik — Где подключаться";
            Closable = true;

            _picker = new LocationForm(model, preview, BodyWidth)
            {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                Dock = DockStyle.Fill
            };
            if (preview)
            {
                // In preview the sender only returns Ok, so a request never leaves the dialog.
                _picker.RequestSender = delegate { return LocationRequestOutcome.Ok; };
                _picker.ApplyPreviewState(previewState);
            }
            _picker.FormClosed += delegate { if (!_closing) { Close(); } };
            ShellBody.Controls.Add(_picker);
            _picker.BringToFront();
            _picker.Visible = true;

            // The header and height are applied once before subscribing, so the first screen is
            // laid out without waiting for a change.
            ApplyScreen();
            _picker.ScreenChanged += delegate { OnPickerScreenChanged(); };

            Sylevik.App.Ui.Dpi.ApplyDesignScale(this);
        }

        private void ApplyScreen()
        {
            // Once the picker has a handle, its content height is converted back to design units
            // with this form's DPI factor. Before that, the raw value is used.
            int wanted = _picker.IsHandleCreated
                ? Sylevik.App.Ui.Dpi.ToDesign(_picker.ContentHeight, Sylevik.App.Ui.Dpi.Factor(this))
                : _picker.ContentHeight;
            // For example, 600 becomes 400 and 80 becomes 120.
            int height = Math.Min(MaxBodyHeight, Math.Max(wanted, 120));
            switch (_picker.CurrentScreen)
            {
                case LocationForm.Screen.Request:
                    ShellGlyph = Sylevik.App.Ui.LineIcons.Glyph.MessageSquarePlus;
                    ShellTone = Sylevik.App.Ui.GlyphTone.Brand;
                    ShellTitle = "Какая страна нужна?";
                    ShellText = "Мы добавляем страны по просьбам. Как только ваша появится — сообщим в программе.";
                    SetBodyHeight(height);
                    break;
                case LocationForm.Screen.Done:
                    ShellGlyph = Sylevik.App.Ui.LineIcons.Glyph.CircleCheck;
                    ShellTone = Sylevik.App.Ui.GlyphTone.Success;
                    ShellTitle = "Спасибо, записали";
                    ShellText = _picker.DoneText;
                    // The Done screen has no body. The header shows the picker's DoneText, a
                    // single Готово button closes the dialog, and the close box is removed.
                    SetBodyHeight(0);
                    SetPrimary("Готово", delegate { Close(); }, false);
                    Closable = false;
                    break;
                default:
                    ShellGlyph = Sylevik.App.Ui.LineIcons.Glyph.MapPin;
                    ShellTone = Sylevik.App.Ui.GlyphTone.Brand;
                    ShellTitle = "Где подключаться";
                    ShellText = "Выберите страну — сервер внутри неё подберём сами.";
                    SetBodyHeight(height);
                    break;
            }
            // The picker is hidden only on Done, matching the zero body height.
            _picker.Visible = _picker.CurrentScreen != LocationForm.Screen.Done;
            ShellLayout();
        }

        private void OnPickerScreenChanged()
        {
            ApplyScreen();
            // Re-placement runs only once the window exists and is wider than the card.
            if (IsHandleCreated && Width > CardWidthPx)
            {
                PlaceOver(Bounds);
            }

            // Run after every relayout so the shell's scroll content stays hidden and the picker
            // stays on top.
            HideShellScroll();
            Invalidate(true);
        }

        internal LocationForm Picker
        {
            get { return _picker; }
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            _closing = true;
            base.OnFormClosing(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            HideShellScroll();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The picker is a form of its own; a modal loop that disables the other open forms
            // (Mono's does) must leave the picker inside this dialog usable.
            _picker.Enabled = true;
        }

        /// <summary>
        /// Collapses the shell's own scrollable content to zero height and hides it, leaving the
        /// picker as the only visible body.
        /// </summary>
        private void HideShellScroll()
        {
            ShellBody.SetContentHeight(0);
            ShellBody.Content.Visible = false;
            _picker.BringToFront();
        }

        internal static LocationDialog CreateForPreview(string state, LocationPickerModel model)
        {
            // A null model falls back to LocationForm.PreviewModel(null).
            return new LocationDialog(model ?? LocationForm.PreviewModel(null), true, state);
        }
    }
}
