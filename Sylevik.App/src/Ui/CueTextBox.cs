using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // A text box that shows a grey hint (the cue) while it is empty. The cue is a label laid over
    // the box, so no native cue banner is needed; a click on it focuses the box.
    internal sealed class CueTextBox : TextBox
    {
        private readonly Label _cue;
        private bool _cueAtTextStart;

        public CueTextBox()
        {
            _cue = new Label
            {
                AutoSize = false,
                UseMnemonic = false,
                ForeColor = Brand.TextFaint,
                BackColor = Color.Transparent,
                Cursor = Cursors.IBeam,
                Visible = false,
            };
            _cue.Click += delegate { Focus(); };
            Controls.Add(_cue);
        }

        public string Cue
        {
            get { return _cue.Text; }
            set { _cue.Text = value ?? string.Empty; UpdateCue(); }
        }

        public Color CueColor
        {
            get { return _cue.ForeColor; }
            set { _cue.ForeColor = value; }
        }

        // The cue sits where the first character goes (top left) instead of in the middle of a
        // single-line box.
        public bool CueAtTextStart
        {
            get { return _cueAtTextStart; }
            set { _cueAtTextStart = value; UpdateCue(); }
        }

        // Puts the caret after the last character and scrolls to it.
        public static void CaretToEnd(TextBox box)
        {
            if (box == null) return;
            box.SelectionStart = box.TextLength;
            box.SelectionLength = 0;
            box.ScrollToCaret();
        }

        private void UpdateCue()
        {
            // The base constructor raises changes before the cue exists.
            if (_cue == null) return;
            _cue.Font = Font;
            _cue.BackColor = BackColor;
            _cue.TextAlign = _cueAtTextStart || Multiline ? ContentAlignment.TopLeft : ContentAlignment.MiddleLeft;
            _cue.Bounds = new Rectangle(1, _cueAtTextStart || Multiline ? 1 : 0, Math.Max(0, ClientSize.Width - 2), ClientSize.Height);
            _cue.Visible = TextLength == 0 && _cue.Text.Length > 0;
        }

        protected override void OnTextChanged(EventArgs e) { UpdateCue(); base.OnTextChanged(e); }
        protected override void OnFontChanged(EventArgs e) { UpdateCue(); base.OnFontChanged(e); }
        protected override void OnBackColorChanged(EventArgs e) { UpdateCue(); base.OnBackColorChanged(e); }
        protected override void OnSizeChanged(EventArgs e) { UpdateCue(); base.OnSizeChanged(e); }
    }
}
