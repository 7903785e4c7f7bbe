/*
 * Backs the site-bypass editing screens with a registry store for the rule set, an owner-drawn
 * list of site rows with a remove cross, a toggle chip, and two dialogs built on DialogShell.
 * BypassStore keeps the serialized rules and a separate server flag under one HKCU key. It falls
 * back to defaults when reading fails and reports failed writes to the caller. SiteListView only
 * raises RemoveRequested with the site text, and the subscriber decides what removal means.
 * AddSitesDialog hands the raw field text to a submit callback that returns null on success or an
 * error message to show. Before that, it flattens pastes containing line breaks or tabs into one
 * comma-separated line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;
using Sylevik.Core;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>Persists the bypass rules under HKCU.</summary>
    internal static class BypassStore
    {
        private const string SettingsPath = @"Software\Sylevik";
        private const string ValueName = "BypassRules";
        // Separate server-bypass flag, so the existing serialized rule value stays untouched.
        private const string ServerValueName = "ServerBypass";

        public static BypassRules Load()
        {
            // Any exception while reading yields BypassRules.Default instead of propagating.
            try
            {
                // OpenSubKey returns null when the key does not exist yet, so both values fall
                // through as null.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SettingsPath))
                {
                    string               stored  = key == null ? null : key.GetValue(ValueName) as string;
                    object               flag    = key == null ? null : key.GetValue(ServerValueName);
                    // Only a DWORD, read back as int, counts as the server flag; a missing value
                    // or any other kind passes null to Deserialize.
                    bool?                server  = flag is int ? ((int)flag) != 0 : (bool?)null;
                    return BypassRules.Deserialize(stored, server);
                }
            }
            catch (Exception) { return BypassRules.Default; }
        }

        /// <summary>Returns whether the write actually landed.</summary>
        public static bool Save(BypassRules rules)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsPath))
                {
                    // Null rules remove both values, ignoring any already absent, and count as a
                    // successful save.
                    if (rules == null) { key.DeleteValue(ValueName, false); key.DeleteValue(ServerValueName, false); return true; }
                    // Rules go in as a string and the server flag as DWORD 1 or 0, which is the
                    // only form Load reads back as a flag.
                    key.SetValue(ValueName, rules.Serialize(), RegistryValueKind.String);
                    key.SetValue(ServerValueName, rules.ServerEnabled ? 1 : 0, RegistryValueKind.DWord);
                }
                return true;
            }
            catch (Exception ex) { AppLog.Write("bypass_save_fail " + ex.Message); return false; }
        }
    }

    internal sealed class SiteEventArgs : EventArgs
    {
        public SiteEventArgs(string site) { Site = site; }
        public string Site { get; private set; }
    }

    /// <summary>A flat column of site rows — hairline between rows only, no card.</summary>
    internal sealed class SiteListView : Control
    {
        /// <summary>
        /// The control's height is always item count times this value, so callers can size around
        /// whole rows.
        /// </summary>
        public const int RowHeight = 34;

        private const int TextLeft = 14;
        private const int RemoveSize = 24;

        /// <summary>
        /// A private copy of the shown items: later changes to the caller's list reach painting and
        /// hit-testing only when SetItems runs again.
        /// </summary>
        private readonly List<string> _items = new List<string>();
        /// <summary>
        /// -1 means no row is under the pointer; _hoverRemove is true only while the pointer is
        /// inside that row's remove box.
        /// </summary>
        private int _hoverRow = -1;
        private bool _hoverRemove;

        public event EventHandler<SiteEventArgs> RemoveRequested;

        public SiteListView()
        {
            SetStyle(ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            // Never takes keyboard focus.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Font = Brand.FontBody;
            Height = 0;
        }

        public void SetItems(IList<string> items)
        {
            _items.Clear();
            if (items != null) for (int i = 0; i < items.Count; i++) _items.Add(items[i]);
            // Hover state is reset because the row indexes now point at different sites.
            _hoverRow = -1;
            _hoverRemove = false;
            // The control grows to hold every row rather than scrolling itself: 12 items → 408 px.
            Height = _items.Count * RowHeight;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // Only rows crossing the clip rectangle are painted: a clip from y 40 to 100 covers
            // rows 40 / 34 = 1 through 99 / 34 = 2. With no items, last is -1 and the loop draws
            // nothing.
            int first = Math.Max(0, e.ClipRectangle.Top / RowHeight);
            int last = Math.Min(_items.Count - 1, (e.ClipRectangle.Bottom - 1) / RowHeight);
            for (int row = first; row <= last; row++)
            {
                int top = row * RowHeight;
                if (row == _hoverRow)
                {
                    using (SolidBrush b = new SolidBrush(Brand.Mix(Brand.Surface, Brand.Neutral, 0.75)))
                        g.FillRectangle(b, 0, top, Width, RowHeight);
                }
                // The right-hand 42 px is left for the cross and its margins, so long sites end in
                // an ellipsis before it.
                Rectangle textRect = Rectangle.FromLTRB(TextLeft, top, Width - RemoveSize - 18, top + RowHeight);
                TextRenderer.DrawText(g, _items[row], Font, textRect, Brand.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                    | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // Dividers separate rows only, so none is drawn under the last row; the half-pixel
                // offset puts the 1 px line on a single pixel row.
                if (row < _items.Count - 1)
                {
                    using (Pen divider = new Pen(Brand.Border, 1f))
                        g.DrawLine(divider, TextLeft, top + RowHeight - 0.5f, Width - 12, top + RowHeight - 0.5f);
                }

                // × Удалить — decorative until hovered, then it reddens.
                Rectangle remove = RemoveBounds(top);
                bool xHot = row == _hoverRow && _hoverRemove;
                if (xHot) Brand.FillRounded(g, remove, 8, Brand.DangerSoft);
                float cx = remove.X + remove.Width / 2f;
                float cy = remove.Y + remove.Height / 2f;
                using (Pen x = new Pen(xHot ? Brand.Danger : Brand.TextFaint, 1.4f))
                {
                    x.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    x.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    g.DrawLine(x, cx - 4, cy - 4, cx + 4, cy + 4);
                    g.DrawLine(x, cx + 4, cy - 4, cx - 4, cy + 4);
                }
            }
        }

        private Rectangle RemoveBounds(int rowTop)
        {
            // A 24 px square placed 12 px from the right edge and centred in the row, (34 - 24) /
            // 2 = 5 px below the row top.
            return new Rectangle(Width - RemoveSize - 12, rowTop + (RowHeight - RemoveSize) / 2, RemoveSize, RemoveSize);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int row = e.Y / RowHeight;
            if (row < 0 || row >= _items.Count) row = -1;
            bool onRemove = row >= 0 && RemoveBounds(row * RowHeight).Contains(e.Location);
            // Repaints and swaps the cursor only when the hovered row or the remove-hover flag
            // actually changes, not on every move.
            if (row != _hoverRow || onRemove != _hoverRemove)
            {
                _hoverRow = row;
                _hoverRemove = onRemove;
                Cursor = onRemove ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverRow != -1) { _hoverRow = -1; _hoverRemove = false; Cursor = Cursors.Default; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Removal fires only on a left-button release inside an existing row's cross. The
            // event carries the site text, not the row index.
            if (e.Button != MouseButtons.Left) return;
            int row = e.Y / RowHeight;
            if (row < 0 || row >= _items.Count || !RemoveBounds(row * RowHeight).Contains(e.Location)) return;
            EventHandler<SiteEventArgs> h = RemoveRequested;
            if (h != null) h(this, new SiteEventArgs(_items[row]));
        }
    }

    /// <summary>A compact toggle chip for the preset filter row: applied state in the title.</summary>
    internal sealed class ChipButton : Control
    {
        private const int PadH = 12;
        private const int GlyphSize = 11;
        private const int GlyphGap = 7;

        private bool _applied;
        private bool _hover;

        public ChipButton()
        {
            SetStyle(ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Font = Brand.FontSmallBold;
            BackColor = Brand.Bg;
            Cursor = Cursors.Hand;
            Height = 30;
        }

        public bool Applied
        {
            get { return _applied; }
            // Repaints only on a real change.
            set { if (_applied == value) return; _applied = value; Invalidate(); }
        }

        /// <summary>Width the chip wants: the measured title plus padding and the glyph.</summary>
        public int PreferredChipWidth
        {
            get
            {
                int text = TextRenderer.MeasureText(Text ?? string.Empty, Font, new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width;
                // Padding, glyph and gap add 42 px: a title measuring 60 px gives a 102 px chip.
                return PadH + GlyphSize + GlyphGap + text + PadH;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // Inset by half a pixel so the 1 px outline lands on whole pixels; a radius of half
            // the height makes the ends fully round.
            RectangleF face = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            float radius = face.Height / 2f;
            Color fill;
            Color stroke;
            Color ink;
            // Applied chips stay accent-tinted, with hover only deepening the fill; off chips
            // switch to accent ink and outline only while hovered.
            if (_applied)
            {
                fill = _hover ? Brand.Mix(Brand.AccentSoft, Brand.Accent, 0.12) : Brand.AccentSoft;
                stroke = Brand.Mix(Brand.Accent, Brand.AccentSoft, 0.45);
                ink = Brand.Accent;
            }
            else
            {
                fill = _hover ? Brand.Neutral : Brand.Surface;
                stroke = _hover ? Brand.Mix(Brand.Accent, Brand.BorderStrong, 0.6) : Brand.BorderStrong;
                ink = _hover ? Brand.Accent : Brand.TextMuted;
            }
            Brand.FillRounded(g, face, radius, fill);
            Brand.StrokeRounded(g, face, radius, stroke, 1f);

            // Applied: a drawn done-tick. Off: a drawn plus.
            float midY = Height / 2f;
            int gx = PadH;
            using (Pen glyph = new Pen(ink, 1.6f))
            {
                glyph.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                glyph.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                if (_applied)
                {
                    // The tick is a short stroke down to (gx + 4, mid + 4), then a longer one up
                    // to the right edge of the 11 px glyph cell.
                    g.DrawLine(glyph, gx, midY + 0.5f, gx + 4, midY + 4);
                    g.DrawLine(glyph, gx + 4, midY + 4, gx + GlyphSize, midY - 4);
                }
                else
                {
                    // The plus is an 11 px horizontal bar crossed by a vertical bar at the cell's
                    // centre, gx + 5.5.
                    g.DrawLine(glyph, gx, midY, gx + GlyphSize, midY);
                    g.DrawLine(glyph, gx + GlyphSize / 2f, midY - GlyphSize / 2f, gx + GlyphSize / 2f, midY + GlyphSize / 2f);
                }
            }

            // Text starts after padding, glyph and gap, at x = 30, matching what
            // PreferredChipWidth reserves.
            Rectangle textRect = Rectangle.FromLTRB(PadH + GlyphSize + GlyphGap, 0, Width - PadH, Height);
            TextRenderer.DrawText(g, Text, Font, textRect, ink,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    }

    /// <summary>Adds one or more blocked-site patterns. Comma, semicolon or new line
    /// separated.</summary>
    internal sealed class AddSitesDialog : DialogShell
    {
        internal const string TitleText = "Добавить сайт";
        internal const string LeadText = "Сайт будет открываться напрямую, без VPN";
        internal const string HelpText = "Домен покрывает и поддомены. Можно вставить сразу несколько — через запятую или с новой строки";

        /// <summary>
        /// Receives the raw field text and returns null when the sites were accepted, or a message
        /// to show under the field.
        /// </summary>
        private readonly Func<string, string> _submit;
        private readonly LabeledField _field;
        private readonly WrapText _help;
        private readonly WrapText _error;
        private readonly PasteHook _pasteHook;

        /// <summary>Source of the clipboard text; injectable so tests need no real
        /// clipboard. Production reads the clipboard.</summary>
        internal Func<string> ClipboardText = ReadClipboard;

        public AddSitesDialog(Func<string, string> submit)
        {
            _submit = submit;
            Text = "Sylevik — Добавить сайт";
            Closable = false;
            EscapeCancels = true;
            ShellGlyph = LineIcons.Glyph.Globe;
            ShellTitle = TitleText;
            ShellText = LeadText;

            _field = new LabeledField();
            _field.Glyph = LineIcons.Glyph.Globe;
            _field.Cue = "gosuslugi.ru, sberbank.ru";
            _field.OnDialog = true;
            _field.BackColor = Brand.Bg;
            // KeyDown catches keyboard pastes, while the PasteHook catches WM_PASTE arriving from
            // other sources.
            _field.Box.KeyDown += OnFieldKeyDown;
            _pasteHook = new PasteHook(this, _field.Box);
            ShellBody.Content.Controls.Add(_field);

            _help = new WrapText(this);
            _help.Text = HelpText;
            _help.TextFont = Brand.FontBodySmall;
            _help.Ink = Brand.TextMuted;
            ShellBody.Content.Controls.Add(_help);

            _error = new WrapText(this);
            _error.TextFont = Brand.FontBodySmall;
            _error.Ink = Brand.Danger;
            _error.Visible = false;
            ShellBody.Content.Controls.Add(_error);
            // Typing clears a shown error; the length check avoids a relayout on each keystroke
            // when no error is shown.
            _field.Box.TextChanged += (s, e) => { if (_error.Text.Length > 0) SetError(null); };

            SetPrimary("Добавить", delegate { Submit(); }, false);
            AddQuiet("Отмена", delegate { Close(); });
            // The first layout runs before the window handle exists, so S returns unscaled design
            // values here.
            Relayout();
            Dpi.ApplyDesignScale(this);
        }

        internal TextBox Input { get { return _field.Box; } }
        internal string ErrorText { get { return _error.Text; } }

        /// <summary>Test hook: exercise the validation path without a window.</summary>
        internal void PreviewSubmit(string text) { _field.Box.Text = text; Submit(); }

        private void OnFieldKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V and Shift+Insert are both treated as paste.
            bool paste = (e.Control && e.KeyCode == Keys.V) || (e.Shift && e.KeyCode == Keys.Insert);
            if (!paste) return;
            // Clipboard text without line breaks or tabs is left to the edit's own paste.
            if (!PasteJoined()) return;
            // The keystroke is ours now; swallowing it stops WM_PASTE inserting a
            // second, unflattened copy on top.
            e.SuppressKeyPress = true;
            e.Handled = true;
        }

        private static string ReadClipboard()
        {
            // Clipboard access can throw, for example while another process holds the clipboard
            // open. That case and non-text content both count as nothing to paste.
            try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
            catch (Exception) { return null; }
        }

        /// <summary>Pasted lines become one comma-separated string; the dialog
        /// already accepts commas, semicolons and newlines and splits them.
        /// Null when the clipboard holds nothing multi-line.</summary>
        internal static string JoinPasted(string clip)
        {
            // Text without CR, LF or tab returns null so the normal paste runs. Empty pieces are
            // dropped: "a.ru\r\n\r\nb.ru\tc.ru" becomes "a.ru, b.ru, c.ru".
            if (string.IsNullOrEmpty(clip) || clip.IndexOfAny(new[] { '\r', '\n', '\t' }) < 0) return null;
            string[] parts = clip.Split(new[] { '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(", ", parts);
        }

        private bool PasteJoined()
        {
            string joined = JoinPasted(ClipboardText == null ? null : ClipboardText());
            if (joined == null) return false;
            // Replaces the current selection, or inserts at the caret, like an ordinary paste.
            _field.Box.SelectedText = joined;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Detaches the subclass from the edit's handle when the dialog is disposed.
            if (disposing && _pasteHook != null) _pasteHook.ReleaseHandle();
            base.Dispose(disposing);
        }

        /// <summary>Interposes on the edit's WM_PASTE, so a paste from any source,
        /// not only the keyboard, is flattened too.</summary>
        private sealed class PasteHook : NativeWindow
        {
            private const int WmPaste = 0x0302;
            private readonly AddSitesDialog _owner;

            public PasteHook(AddSitesDialog owner, TextBox box)
            {
                _owner = owner;
                // Reattaches whenever the edit's handle is recreated and lets go when it is
                // destroyed, so the hook follows the live handle.
                box.HandleCreated += delegate { AssignHandle(box.Handle); };
                box.HandleDestroyed += delegate { ReleaseHandle(); };
                // The handle may already exist when the hook is built; in that case it attaches at
                // once.
                if (box.IsHandleCreated) AssignHandle(box.Handle);
            }

            protected override void WndProc(ref Message m)
            {
                // A paste that was flattened is consumed here; anything else, single-line pastes
                // included, goes on to the edit.
                if (m.Msg == WmPaste && _owner.PasteJoined()) { m.Result = IntPtr.Zero; return; }
                base.WndProc(ref m);
            }
        }

        private void Submit()
        {
            string error = _submit(_field.Box.Text);
            if (error == null)
            {
                // Null from the callback means the text was accepted, so the dialog closes with
                // OK. Any other value keeps it open and shows the message.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            SetError(error);
        }

        /// <summary>Grid steps scaled to the form's current DPI.</summary>
        private int S(int value)
        {
            // Before the handle exists the form's DPI is not known, so design values pass through
            // unscaled.
            return IsHandleCreated ? Dpi.Scale(this, value) : value;
        }

        private void SetError(string text)
        {
            _error.Text = text ?? string.Empty;
            Relayout();
        }

        private void Relayout()
        {
            // Stacks the field (40 high), the help text 8 below it and, only when there is an
            // error, the error 8 below the help. y accumulates the scaled height.
            int w = S(BodyWidth);
            _field.Bounds = new Rectangle(0, 0, w, S(40));
            int y = _field.Height + S(8);
            _help.Location = new Point(S(4), y);
            y += _help.Arrange(w - S(4));
            if (_error.Text.Length > 0)
            {
                y += S(8);
                _error.Location = new Point(S(4), y);
                y += _error.Arrange(w - S(4));
                _error.Visible = true;
            }
            else _error.Visible = false;
            // y is in scaled pixels, so once a handle exists it is converted back to design units
            // for SetBodyHeight.
            SetBodyHeight(IsHandleCreated ? Dpi.ToDesign(this, y) : y);
            // Both flags are taken before ShellLayout, from the card as it stood. If the card
            // already filled the client area, the form is resized to the new content; otherwise an
            // existing card is placed over the current bounds. Before the handle exists, neither
            // applies.
            bool sizing = IsHandleCreated && CardRect.Width > 0 && CardRect.Size == ClientSize;
            bool fromBounds = IsHandleCreated && CardRect.Width > 0 && !sizing;
            ShellLayout();
            ShellBody.SetContentHeight(y);
            if (fromBounds) PlaceOver(Bounds);
            else if (sizing) ClientSize = new Size(S(ShellWidth), ShellContent.Height + S(32) + S(24));
        }
    }

    /// <summary>Asks before wiping the whole list.</summary>
    internal sealed class ClearListDialog : DialogShell
    {
        internal const string TitleText = "Очистить список?";

        /// <summary>
        /// True only after the primary button's handler runs.
        /// </summary>
        public bool Confirmed { get; private set; }

        public ClearListDialog(int count)
        {
            Text = "Sylevik — Очистить список?";
            Closable = false;
            // Enter does not press the destructive primary button.
            EnterPressesPrimary = false;
            EscapeCancels = true;
            ShellGlyph = LineIcons.Glyph.Trash2;
            ShellTone = GlyphTone.Danger;
            ShellTitle = TitleText;
            ShellText = "Из списка пропадут все записи — их сейчас "
                + count.ToString(CultureInfo.InvariantCulture)
                + ". Готовые наборы можно будет вернуть одним нажатием.";

            SetPrimary("Очистить всё", delegate { Confirmed = true; Close(); }, true);
            AddQuiet("Отмена", delegate { Close(); });
            ShellLayout();
            Dpi.ApplyDesignScale(this);
        }

        /// <summary>
        /// Builds the dialog with a sample count of 35.
        /// </summary>
        internal static ClearListDialog CreateForPreview(string state)
        {
            return new ClearListDialog(35);
        }
    }
}
