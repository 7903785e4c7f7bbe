using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>A full-bleed row on the settings screen: title, a one-line note, and either a switch
    /// or a chevron on the right. Rows stack edge to edge, so the whole column reads as one surface
    /// with hairlines between rows.</summary>
    internal sealed class SettingsRow : Control
    {
        private const int PadH = 24;       // row padding in design pixels; scaled at paint
        private const int PadV = 12;
        private const int ChevronSize = 16;

        private readonly Label _title;
        private readonly Label _hint;
        private readonly bool _chevron;
        private readonly bool _divider;
        private Control _right;
        private bool _action;

        public event EventHandler Pressed;

        public SettingsRow(string title, string hint, bool chevron, bool divider)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Clicks must not pull keyboard focus onto the row; it is tapped, not tabbed to.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            _chevron = chevron;
            _divider = divider;
            _title = NewLabel(title, Brand.FontBodyLarge, Brand.Text);
            _hint = NewLabel(hint, Brand.FontBodySmall, Brand.TextMuted);
            Controls.Add(_title);
            Controls.Add(_hint);
            if (chevron) Cursor = Cursors.Hand;
        }

        private Label NewLabel(string text, System.Drawing.Font font, Color color)
        {
            // UseMnemonic is off so an ampersand in a title or note shows as written instead of
            // marking a shortcut key.
            var l = new Label { Text = text ?? string.Empty, AutoSize = false, Font = font, ForeColor = color,
                                BackColor = BackColor, TextAlign = ContentAlignment.TopLeft, UseMnemonic = false };
            // The labels cover the row edge to edge; route their clicks to the row itself.
            l.Click += (s, e) => OnClick(EventArgs.Empty);
            return l;
        }

        public string TitleText { get { return _title.Text; } set { _title.Text = value ?? string.Empty; } }
        public string HintText { get { return _hint.Text; } set { _hint.Text = value ?? string.Empty; } }
        public Label Hint { get { return _hint; } }
        /// <summary>Let a long note wrap onto a second line; its height is capped at two lines.</summary>
        public bool TwoLineHint { get; set; }
        /// <summary>A row whose tap performs an action (about links, log actions). Drawn in the accent.</summary>
        public bool IsAction
        {
            get { return _action; }
            // Turning the flag off keeps whatever cursor is set, so a chevron row stays a hand.
            set { _action = value; _title.ForeColor = value ? Brand.Accent : Brand.Text; Cursor = value ? Cursors.Hand : Cursor; }
        }
        public Control RightControl
        {
            get { return _right; }
            set
            {
                if (_right != null) Controls.Remove(_right);
                _right = value;
                if (_right != null) { _right.BackColor = BackColor; Controls.Add(_right); }
            }
        }

        protected override void OnCursorChanged(EventArgs e)
        {
            base.OnCursorChanged(e);
            // The labels are assigned only in the constructor body, so handlers that base
            // construction can trigger must tolerate them being null.
            if (_title != null) { _title.Cursor = Cursor; _hint.Cursor = Cursor; }
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            // Setting BackColor in the constructor runs this before the labels exist, hence the
            // null checks.
            if (_title != null) { _title.BackColor = BackColor; _hint.BackColor = BackColor; }
            if (_right != null) _right.BackColor = BackColor;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // Disabled wins over the accent; re-enabling restores the accent or plain text
            // according to IsAction.
            if (_title != null) _title.ForeColor = Enabled ? (_action ? Brand.Accent : Brand.Text) : Brand.TextFaint;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            var h = Pressed;
            // Label clicks arrive through OnClick too, so a disabled row raises Pressed from
            // neither the row nor its labels.
            if (Enabled && h != null) h(this, EventArgs.Empty);
        }

        public int Arrange(int width)
        {
            int inset = PadH;
            // One PadH is the right margin and the inset below is the left one; a chevron reserves
            // another PadH. Width 400 with a 40-wide right control and no chevron: 400-24-56 =
            // 320, text width 320-24 = 296.
            int innerW = width - PadH;
            if (_right != null) innerW -= _right.Width + ChevronSize;
            if (_chevron) innerW -= PadH;
            // Never narrower than 40, even when the right-hand parts take up the whole row.
            int textW = Math.Max(40, innerW - inset);

            int y = PadV;
            int tH = ContentView.MeasureTextFor(this, _title.Text, _title.Font, textW);
            _title.Bounds = new Rectangle(inset, y, textW, tH);
            y += tH;

            // An empty note is hidden and adds no gap, so the row is PadV + title + PadV tall.
            if (_hint.Text.Length > 0)
            {
                y += 2;
                int hH = ContentView.MeasureTextFor(this, _hint.Text, _hint.Font, textW);
                // Measuring two lines of "Ag" gives a two-line height with ascender and descender
                // room, which caps a long note.
                if (TwoLineHint) hH = Math.Min(hH, ContentView.MeasureTextFor(this, "Ag\nAg", _hint.Font, textW));
                _hint.Bounds = new Rectangle(inset, y, textW, hH);
                y += hH;
                _hint.Visible = true;
            }
            else _hint.Visible = false;

            y += PadV;
            // The right control is centred on the row's final height, so it has to be placed after
            // the text is measured.
            if (_right != null) _right.Location = new Point(width - PadH - _right.Width, (y - _right.Height) / 2);

            // The caller stacks rows by the returned height; Size is set here rather than in
            // layout.
            Size = new Size(width, y);
            return y;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            if (_divider)
                using (var p = new Pen(Brand.Divider))
                    g.DrawLine(p, Dpi.Scale(this, PadH), 0.5f, Width - Dpi.Scale(this, PadH), 0.5f);
            if (_chevron)
            {
                int cs = Dpi.Scale(this, ChevronSize);
                LineIcons.Draw(g, LineIcons.Glyph.ChevronRight,
                    new RectangleF(Width - Dpi.Scale(this, PadH) - cs, (Height - cs) / 2f, cs, cs),
                    Enabled ? Brand.TextMuted : Brand.TextFaint);
            }
        }
    }

    /// <summary>The small rounded square at the head of a settings section. A settings pane needs
    /// these more than most: it is a column of labels, and the filled badge is what gives a
    /// section a face to be found by — filled with the inset colour at the design's radius.</summary>
    internal sealed class SectionBadge : Control
    {
        private readonly LineIcons.Glyph _glyph;

        public SectionBadge(LineIcons.Glyph glyph)
        {
            _glyph = glyph;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Scale comes from Width alone, so the badge is meant to be square: at 48 pixels s is
            // 1.5, giving a 12-pixel radius and a 24-pixel glyph.
            float s = Width / 32f;                          // design metrics, scaled to the DPI-scaled size
            Brand.FillRounded(g, new RectangleF(0, 0, Width, Height), 8f * s, Brand.Inset);
            float gs = 16f * s;
            LineIcons.Draw(g, _glyph, new RectangleF((Width - gs) / 2f, (Height - gs) / 2f, gs, gs), Brand.TextMuted);
        }
    }
}
