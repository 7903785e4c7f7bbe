using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // The six-digit confirmation code, drawn as six separate squares with
    // gaps between them. It takes the whole row like any other field.
    internal sealed class CodeInput : Panel
    {
        public const int Digits = 6;
        private const int CellWidth = 44;
        private const int CellHeight = 52;
        private const int CellGap = 8; // var(--space-2)

        // Raised once all six digits are filled, so the caller can send the
        // code without waiting for the cursor to leave the last box.
        public event EventHandler Completed;

        // A clean row's size at an arbitrary scale:
        // (CellWidth + CellGap) x digits - CellGap, on the design clock.
        internal static Size RowSize(float factor)
        {
            return new Size(
                Dpi.Scale((CellWidth + CellGap) * Digits - CellGap, factor),
                Dpi.Scale(CellHeight, factor));
        }

        // One cell's bounds at a given scale, without the frame.
        internal static Rectangle CellBounds(int index, float factor)
        {
            // Each cell's offset is scaled from its design position as a whole, not summed from
            // scaled widths and gaps, so rounding never drifts along the row. Unscaled, cell 5
            // starts at 5 x (44 + 8) = 260.
            return new Rectangle(Dpi.Scale(index * (CellWidth + CellGap), factor), 0,
                                 Dpi.Scale(CellWidth, factor),
                                 Dpi.Scale(CellHeight, factor));
        }

        private readonly TextBox[] _boxes = new TextBox[Digits];
        private readonly CodeCell[] _cells = new CodeCell[Digits];
        private bool _pasting;

        public CodeInput()
        {
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Brand.Bg;
            // Design size: (44 + 8) x 6 - 8 = 304 by 52. ApplyDpi replaces it with the scaled
            // size.
            Size = new Size(
                (CellWidth + CellGap) * Digits - CellGap, CellHeight);

            for (int i = 0; i < Digits; i++)
            {
                var cell = new CodeCell
                {
                    Location = new Point(i * (CellWidth + CellGap), 0),
                    Size = new Size(CellWidth, CellHeight),
                };
                Controls.Add(cell);
                _cells[i] = cell;

                // No border of the text box's own: the cell frames it.
                var box = new TextBox
                {
                    BorderStyle = BorderStyle.None,
                    BackColor = LabeledField.FieldFill,
                    ForeColor = Brand.Text,
                    Font = Brand.FontDisplay,
                    MaxLength = 1,
                    TextAlign = HorizontalAlignment.Center,
                    Tag = i,
                };
                // Inset 4 on each side of the 44-wide cell (4 + 36 + 4), and centred on the text
                // box's own preferred height.
                box.Bounds = new Rectangle(
                    4, (CellHeight - box.PreferredHeight) / 2, 36, box.PreferredHeight);
                box.KeyPress += OnDigitKeyPress;
                box.KeyDown += OnDigitKeyDown;
                box.TextChanged += OnDigitChanged;
                box.Enter += OnDigitEnter;
                box.Leave += OnDigitLeave;
                cell.Controls.Add(box);
                _boxes[i] = box;
            }
        }

        internal void ApplyDpi(float factor)
        {
            Size = RowSize(factor);
            // The same 4-pixel inset as the constructor, scaled. The box takes the rest of the
            // cell's width.
            int inner = Dpi.Scale(4, factor);
            for (int i = 0; i < Digits; i++)
            {
                Rectangle cell = CellBounds(i, factor);
                _cells[i].Bounds = cell;
                TextBox box = _boxes[i];
                box.Bounds = new Rectangle(
                    inner,
                    (cell.Height - box.PreferredHeight) / 2,
                    cell.Width - inner * 2,
                    box.PreferredHeight);
            }
        }

        public string Value
        {
            get
            {
                // Empty boxes add nothing, so a shorter string no longer lines up digits with
                // boxes. Only a length of six means the code is complete.
                var sb = new StringBuilder(Digits);
                foreach (TextBox box in _boxes) sb.Append(box.Text);
                return sb.ToString();
            }
        }

        public void Clear()
        {
            // Each assignment raises TextChanged. An empty box neither moves focus nor completes
            // the code.
            foreach (TextBox box in _boxes) box.Text = string.Empty;
            _boxes[0].Focus();
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            FocusFirstEmpty();
        }

        // Keyboard focus belongs to the first empty digit, or the last box
        // when all are filled.
        private void FocusFirstEmpty()
        {
            for (int i = 0; i < Digits; i++)
            {
                if (_boxes[i].Text.Length == 0) { _boxes[i].Focus(); return; }
            }
            _boxes[Digits - 1].Focus();
        }

        private static int IndexOf(object sender)
        {
            var box = sender as TextBox;
            // Tag always holds the box's index as a boxed int, set in the constructor.
            return box == null ? -1 : (int)box.Tag;
        }

        // Digits only; control keys pass through.
        private void OnDigitKeyPress(object sender, KeyPressEventArgs e)
        {
            // MaxLength already caps each box at one character. This only keeps letters and
            // punctuation out.
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar))
                e.Handled = true;
        }

        // Backspace from an empty digit steps back and deletes, navigation with
        // the arrows, and Ctrl+V spreads the clipboard across the boxes.
        private void OnDigitKeyDown(object sender, KeyEventArgs e)
        {
            int index = IndexOf(sender);
            if (index < 0) return;

            // Only from an empty box. In a filled box, Backspace deletes that box's own digit as
            // usual.
            if (e.KeyCode == Keys.Back && _boxes[index].Text.Length == 0 && index > 0)
            {
                e.SuppressKeyPress = true;
                _boxes[index - 1].Text = string.Empty;
                _boxes[index - 1].Focus();
                return;
            }
            if (e.KeyCode == Keys.Left && index > 0)
            {
                e.SuppressKeyPress = true;
                _boxes[index - 1].Focus();
                return;
            }
            if (e.KeyCode == Keys.Right && index < Digits - 1)
            {
                e.SuppressKeyPress = true;
                _boxes[index + 1].Focus();
                return;
            }
            // The box's own paste is suppressed, so one pasted code fills several boxes instead of
            // one.
            if (e.Control && e.KeyCode == Keys.V)
            {
                e.SuppressKeyPress = true;
                PasteFrom(index);
            }
        }

        private void PasteFrom(int start)
        {
            string text;
            try { text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty; }
            catch (Exception) { return; } // the clipboard can be busy, and pasting is a convenience
            // Non-digits are skipped and digits past the sixth box are dropped. "12-34 56" pasted
            // into box 0 fills all six.
            int index = start;
            _pasting = true;
            try
            {
                foreach (char c in text)
                {
                    if (!char.IsDigit(c)) continue;
                    if (index >= Digits) break;
                    _boxes[index].Text = c.ToString();
                    index++;
                }
            }
            finally { _pasting = false; }
            // Focus goes to the box after the last digit pasted, or to the last box when the row
            // is full.
            _boxes[Math.Min(index, Digits - 1)].Focus();
            RaiseIfComplete();
        }

        // One digit per box, and focus moves on into the next.
        private void OnDigitChanged(object sender, EventArgs e)
        {
            if (_pasting) return;
            int index = IndexOf(sender);
            if (index < 0) return;

            // The last box keeps focus once filled, and a box emptied to nothing stays focused.
            if (_boxes[index].Text.Length == 1 && index < Digits - 1)
                _boxes[index + 1].Focus();

            RaiseIfComplete();
        }

        // A digit can arrive by a keypress or a paste, and each raises
        // Completed the same way once all six boxes are filled.
        private void RaiseIfComplete()
        {
            if (Value.Length < Digits) return;
            // Copied to a local so an unsubscribe between the check and the call cannot leave a
            // null.
            EventHandler handler = Completed;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        private void OnDigitEnter(object sender, EventArgs e)
        {
            int index = IndexOf(sender);
            if (index < 0) return;
            // Selected so a typed digit replaces the box's digit despite MaxLength 1.
            _boxes[index].SelectAll();
            _cells[index].Active = true;
        }

        private void OnDigitLeave(object sender, EventArgs e)
        {
            int index = IndexOf(sender);
            if (index < 0) return;
            _cells[index].Active = false;
        }
    }

    // One square of the code. The TextBox paints its own background inside its
    // bounds, so the cell owns its edge: a one-pixel border that turns to the
    // accent colour, and wider, on focus, over the shared field fill.
    internal sealed class CodeCell : Panel
    {
        private bool _active;

        public CodeCell()
        {
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Brand.Bg;
        }

        internal bool Active
        {
            get { return _active; }
            set
            {
                if (_active == value) return;
                _active = value;
                Invalidate();
            }
        }

        // The focused line is two pixels on the design clock, rounded once at
        // the current scale and never thinner; the inactive edge stays a
        // single pixel.
        internal static float LineWidth(bool active, float factor)
        {
            if (!active) return 1f;
            // Math.Round rounds halves to even. At factor 1.25, 2.5 rounds to 2; at 1.5 the line
            // is 3.
            return Math.Max(2f, (float)Math.Round(2f * factor));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Below 4 pixels there is no room to draw the rounded edge.
            if (Width < 4 || Height < 4) return;

            float r = Dpi.Scale(this, 10);
            Brand.FillRounded(g, new RectangleF(0.5f, 0.5f, Width - 1f, Height - 1f),
                              r, LabeledField.FieldFill);

            float line = LineWidth(_active, Dpi.Factor(this));
            float inset = line / 2f;
            // Inset by half the pen width so the stroke, which is centred on the path, stays
            // inside the control. A 3-pixel line is inset 1.5.
            RectangleF rect = new RectangleF(inset, inset, Width - line, Height - line);
            // The radius shrinks by the same inset so the stroke follows the fill's curve. It
            // never drops below 1.
            using (GraphicsPath path = Brand.RoundedRect(rect, Math.Max(1f, r - inset)))
            using (var pen = new Pen(_active ? Brand.Accent : Brand.Border, line))
            {
                g.DrawPath(pen, path);
            }
        }
    }
}
