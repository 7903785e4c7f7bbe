/*
 * Custom-painted WinForms controls for a support chat window: a paperclip button, a strip of
 * attachment chips, a two-line header, a contact pill and a send button. Every one sets UserPaint
 * with double buffering and turns Selectable off, so it draws itself wholly in OnPaint and cannot
 * take focus. Mouse handlers flip hover and press flags and call Invalidate, and the next OnPaint
 * picks fills and glyph colors from those flags. Colors, fonts and rounded-shape helpers come from
 * Brand, and icons come from LineIcons. AttachmentStrip receives whole path lists through SetFiles
 * and reports a click on a cross only as a chip index through RemoveRequested.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // ==================================================================================
    // Кнопка-скрепка слева от поля ввода: при наведении круг с заливкой AccentSoft
    // (при нажатии — Neutral); глиф — Paperclip. Тот же каркас, что и у кнопки
    // отправки: UserPaint-холст, Selectable=false.
    // ==================================================================================
    internal sealed class ClipButton : Control
    {
        /// <summary>
        /// Hover and press state read by OnPaint; both are cleared when the pointer leaves or
        /// Enabled changes, so a disabled button never keeps its highlighted circle.
        /// </summary>
        private bool _hover;
        private bool _pressed;

        public ClipButton()
        {
            // All geometry is derived from Width and Height, so ResizeRedraw repaints on every
            // size change; AllPaintingInWmPaint with OptimizedDoubleBuffer avoids a separate
            // background erase.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // With Selectable off the control cannot receive focus, so a click leaves focus where
            // it was.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // Disabled takes priority over hover and press, so a disabled button always draws the
            // faint glyph.
            Color tone = !Enabled ? Brand.TextFaint
                       : (_hover || _pressed) ? Brand.Accent : Brand.TextMuted;

            // The diameter is the smaller side minus one, so the antialiased edge stays inside the
            // control; for 32×30 it is 29, and the circle starts at (1.5, 0.5).
            float d = Math.Min(Width, Height) - 1f;
            if (Enabled && (_hover || _pressed))
            {
                using (SolidBrush sb = new SolidBrush(_pressed ? Brand.Neutral : Brand.AccentSoft))
                    g.FillEllipse(sb, (Width - d) / 2f, (Height - d) / 2f, d, d);
            }

            // The glyph is 56% of the diameter; for d = 29 that is a square of about 16.2 px,
            // centered on the same point as the circle.
            float icon = d * 0.56f;
            LineIcons.Draw(g, LineIcons.Glyph.Paperclip,
                new RectangleF((Width - icon) / 2f, (Height - icon) / 2f, icon, icon), tone);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            _hover = false;
            _pressed = false;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        /// <summary>
        /// Leaving also clears _pressed, so dragging out with the button held drops the pressed
        /// fill at once.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; _pressed = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button shows the pressed fill, but OnMouseUp clears it for any button.
            if (e.Button == MouseButtons.Left) { _pressed = true; Invalidate(); }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _pressed = false;
            Invalidate();
        }
    }

    // ==================================================================================
    // Полоса вложений над полем ввода: чипы высотой 24 со скруглением 8 идут слева
    // направо; длинное имя обрезается многоточием, рядом — размер файла. Крестик шлёт
    // индекс чипа, а не имя (два одинаковых имени).
    // ==================================================================================
    internal sealed class AttachmentStrip : Control
    {
        /// <summary>
        /// One Chip per path, in the order given to SetFiles; positions in this list are the
        /// indices raised through RemoveRequested.
        /// </summary>
        private readonly List<Chip> _items = new List<Chip>();
        private const int ChipHeight = 24;
        private const int ChipGap = 8;
        private const int ChipPadX = 10;
        private const int CloseSize = 14;
        private const int MaxNameWidth = 150;
        /// <summary>
        /// Raised with the index of the chip whose cross was clicked; the strip does not drop the
        /// chip itself, and its contents change only through SetFiles.
        /// </summary>
        public event Action<int> RemoveRequested;

        public AttachmentStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Font = Brand.FontSmall;
        }

        /// <summary>
        /// Replaces every chip; a null list gives an empty strip. If GetFileName throws
        /// ArgumentException the raw path is shown, and any failure reading the size leaves 0,
        /// which FormatSize turns into an empty string, so that chip shows no size label.
        /// </summary>
        public void SetFiles(IList<string> paths)
        {
            _items.Clear();
            for (int i = 0; paths != null && i < paths.Count; i++)
            {
                string name;
                try { name = Path.GetFileName(paths[i]); }
                catch (ArgumentException) { name = paths[i]; }
                long size = 0;
                try { size = new FileInfo(paths[i]).Length; }
                catch (Exception) { /* размер не критичен — чип без показателя */ }
                _items.Add(new Chip { Name = name ?? string.Empty, Size = FormatSize(size) });
            }
            Relayout();
            Invalidate();
        }

        /// <summary>
        /// Zero or negative gives an empty string; under 1024 gives whole bytes; under 1 MiB gives
        /// whole kilobytes truncated by integer division (1536 gives "1 КБ"). Larger sizes give
        /// megabytes with at most one decimal and a comma separator: 1572864 gives "1,5 МБ",
        /// 2097152 gives "2 МБ".
        /// </summary>
        internal static string FormatSize(long bytes)
        {
            if (bytes <= 0) return string.Empty;
            if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " Б";
            if (bytes < 1024 * 1024) return (bytes / 1024).ToString(CultureInfo.InvariantCulture) + " КБ";
            double mb = bytes / (1024.0 * 1024.0);
            return mb.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', ',') + " МБ";
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Relayout();
        }

        /// <summary>
        /// Chips go left to right in one row, vertically centered, with no wrapping, so chips past
        /// Width fall outside the visible area. Width is 10 + name (at most 150) + optional 6 +
        /// size text + 6 + 14 + 10 − 4; a name of 80 and a size of 30 give 10 + 80 + 36 + 6 + 14 +
        /// 6 = 152.
        /// </summary>
        private void Relayout()
        {
            int x = 0;
            // A control shorter than 24 px pins chips to the top instead of giving a negative
            // offset.
            int y = Math.Max(0, (Height - ChipHeight) / 2);
            for (int i = 0; i < _items.Count; i++)
            {
                Chip c = _items[i];
                // Capping the name width here and in OnPaint with the same expression makes
                // EndEllipsis cut long names to the chip; the two calculations must stay in step,
                // or the text and cross drift apart.
                int nameW = Math.Min(MaxNameWidth, TextWidth(c.Name, Brand.FontSmall));
                int sizeW = c.Size.Length > 0 ? 6 + TextWidth(c.Size, Brand.FontCaption) : 0;
                int w = ChipPadX + nameW + sizeW + 6 + CloseSize + ChipPadX - 4;
                c.Bounds = new Rectangle(x, y, w, ChipHeight);
                // The cross box starts at Right − 20, so it ends 6 px before the chip edge, and y
                // + 5 centers the 14 px box in the 24 px chip (5 + 14 + 5).
                c.Close = new Rectangle(c.Bounds.Right - ChipPadX + 4 - CloseSize, y + 5, CloseSize, CloseSize);
                x += w + ChipGap;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            for (int i = 0; i < _items.Count; i++)
            {
                Chip c = _items[i];
                // The half-pixel inset puts the 1 px stroke on whole pixels inside Bounds instead
                // of smearing it across two.
                RectangleF box = new RectangleF(c.Bounds.X + 0.5f, c.Bounds.Y + 0.5f, c.Bounds.Width - 1f, c.Bounds.Height - 1f);
                Brand.FillRounded(g, box, 8, Brand.Neutral);
                Brand.StrokeRounded(g, box, 8, Brand.Border, 1f);

                int nameW = Math.Min(MaxNameWidth, TextWidth(c.Name, Brand.FontSmall));
                Rectangle nameRect = new Rectangle(c.Bounds.X + ChipPadX, c.Bounds.Y, nameW, c.Bounds.Height);
                TextRenderer.DrawText(g, c.Name, Brand.FontSmall, nameRect, Brand.Text,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                  | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                if (c.Size.Length > 0)
                {
                    Rectangle sizeRect = new Rectangle(nameRect.Right + 6, c.Bounds.Y,
                        TextWidth(c.Size, Brand.FontCaption), c.Bounds.Height);
                    TextRenderer.DrawText(g, c.Size, Brand.FontCaption, sizeRect, Brand.TextSubtle,
                        TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
                      | TextFormatFlags.NoPadding);
                }

                using (Pen pen = new Pen(Brand.TextMuted, 1.5f))
                {
                    pen.StartCap = LineCap.Round;
                    pen.EndCap = LineCap.Round;
                    Rectangle cl = c.Close;
                    // The two diagonals are inset 4 px inside the 14 px box, so the cross arms
                    // span 6 px.
                    g.DrawLine(pen, cl.X + 4, cl.Y + 4, cl.Right - 4, cl.Bottom - 4);
                    g.DrawLine(pen, cl.Right - 4, cl.Y + 4, cl.X + 4, cl.Bottom - 4);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // The hand cursor appears only over a cross's enlarged hit area, not over the whole
            // chip.
            Cursor = HitClose(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Removal fires on a left-button release over a cross; it does not check where the
            // press began.
            if (e.Button != MouseButtons.Left) return;
            int idx = HitClose(e.Location);
            if (idx < 0) return;
            // Copying the delegate to a local before invoking keeps a concurrent unsubscribe from
            // nulling it between the check and the call.
            var raise = RemoveRequested;
            if (raise != null) raise(idx);
        }

        /// <summary>
        /// Each cross box is inflated by 4 px on every side, giving a 22×22 target; the first chip
        /// that contains the point wins, and −1 means no cross was hit.
        /// </summary>
        private int HitClose(Point p)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                Rectangle cr = _items[i].Close;
                cr.Inflate(4, 4);
                if (cr.Contains(p)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Measures with unlimited space on one line and NoPadding, matching the flags used when
        /// drawing, so the measured width equals the drawn width.
        /// </summary>
        private static int TextWidth(string text, Font font)
        {
            return TextRenderer.MeasureText(text, font, new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
        }

        /// <summary>
        /// Bounds and Close are filled by Relayout; an empty Size means no size label and no extra
        /// width.
        /// </summary>
        private sealed class Chip
        {
            public string Name = string.Empty;
            public string Size = string.Empty;
            public Rectangle Bounds;
            public Rectangle Close;
        }
    }

    // ==================================================================================
    // Двухстрочный заголовок: кружок с гарнитурой (40 при высоте 44, масштабируется по
    // высоте) и справа две строки — заголовок «Поддержка Sylevik» и статус.
    // Text и AccessibleName несут заголовок, AccessibleDescription — статус.
    // ==================================================================================
    internal sealed class SupportHeader : Control
    {
        /// <summary>
        /// At the design height of 44 the circle is 40; other heights scale every measure by Height
        /// / 44.
        /// </summary>
        internal const int DesignHeight = 44;
        internal const int CircleSize = 40;
        internal const string TitleText = "Поддержка Sylevik";
        private string _status = string.Empty;

        public SupportHeader()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            Size = new Size(320, DesignHeight);
            Text = TitleText;
            AccessibleName = TitleText;
        }

        public string Status
        {
            get { return _status; }
            set
            {
                // Null becomes empty, and an empty status drops the second line, so the title
                // alone is centered vertically.
                _status = value ?? string.Empty;
                AccessibleDescription = _status;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing with the parent's color and passing the same color to DrawText lets the
            // header blend into whatever it sits on.
            Color bg = Parent != null ? Parent.BackColor : BackColor;
            g.Clear(bg);
            Brand.PrepareGraphics(g);
            // With Height 66 the scale is 1.5: the circle is 60, text starts at round(60 + 18) =
            // 78, and the line gap is 3.
            float s = Height / (float)DesignHeight;
            float d = CircleSize * s;
            GlyphCircle.Draw(g,
                new RectangleF(0f, (Height - d) / 2f, d, d),
                LineIcons.Glyph.Headset, GlyphTone.Brand, 0.5f);

            int textX = (int)Math.Round(d + 12 * s);
            // At least 1 px wide, so a very narrow header still gets a valid text rectangle.
            int textW = Math.Max(1, Width - textX);
            int titleH = TextRenderer.MeasureText(g, TitleText, Brand.FontTitleMedium, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            int statusH = _status.Length == 0 ? 0 : TextRenderer.MeasureText(g, _status, Brand.FontBodySmall, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Height;
            int gap = statusH > 0 ? (int)Math.Round(2 * s) : 0;
            // Centers title, gap and status as one block; if the text is taller than the control,
            // the top goes negative and both lines are cut evenly.
            int blockTop = (Height - titleH - gap - statusH) / 2;

            TextRenderer.DrawText(g, TitleText, Brand.FontTitleMedium,
                new Rectangle(textX, blockTop, textW, titleH), Brand.Text, bg,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            if (statusH > 0)
                TextRenderer.DrawText(g, _status, Brand.FontBodySmall,
                    new Rectangle(textX, blockTop + titleH + gap, textW, statusH), Brand.TextMuted, bg,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }

    // ==================================================================================
    // Чип-контакт: пилюля высотой 36 со скруглением 10, глиф 16 и подпись с обрезкой
    // многоточием; при наведении заливка Inset. Размеры масштабируются по высоте.
    // ==================================================================================
    internal sealed class ContactPill : Control
    {
        private bool _hover;
        /// <summary>
        /// These are unscaled design values: PreferredWidthFor scales them with the caller's
        /// function, while OnPaint scales its own literals by Height / 36.
        /// </summary>
        private const int PadX = 14;
        private const int IconSize = 16;
        private const int IconGap = 8;

        public ContactPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Font = Brand.FontBody;
            Cursor = Cursors.Hand;
            Size = new Size(200, 36);
        }

        public LineIcons.Glyph Glyph { get; set; }

        /// <summary>
        /// Returns scale(52), for two paddings, the icon and the gap, plus the measured text width,
        /// which is added unscaled; null Text counts as empty.
        /// </summary>
        internal int PreferredWidthFor(Func<int, int> scale)
        {
            int textW = TextRenderer.MeasureText(Text ?? string.Empty, Font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
            return scale(2 * PadX + IconSize + IconGap) + textW;
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // With Height 45 the scale is 1.25: radius 12.5, icon 20, padding 17.5, text left
            // round(47.5) = 48, and the right text edge at Width − 15, since the padding is
            // truncated to 17 and 2 is added back.
            float s = Height / 36f;
            Color fill = _hover ? Brand.Inset : Brand.Surface;
            Brand.FillRounded(g, new RectangleF(0f, 0f, Width - 0.5f, Height - 0.5f), 10f * s, fill);

            float d = 16f * s;
            float pad = 14f * s;
            LineIcons.Draw(g, Glyph,
                new RectangleF(pad, (Height - d) / 2f, d, d), Brand.Text);

            int textLeft = (int)Math.Round(pad + d + 8f * s);
            TextRenderer.DrawText(g, Text, Font,
                Rectangle.FromLTRB(textLeft, 0, Math.Max(textLeft, Width - (int)(pad) + 2), Height),
                Brand.Text, fill,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
              | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    // ==================================================================================
    // Кнопка отправки: круг 36×36 с заливкой Accent (темнее при наведении) и стрелкой
    // вверх. AccessibleName/Role делают её видимой для UIA как обычную кнопку.
    // Неактивное состояние: круг Inset, глиф TextFaint, без курсора-руки.
    // ==================================================================================
    internal sealed class SendButton : Control
    {
        private bool _hover;

        public SendButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
            // Text and AccessibleName carry the same label, and the PushButton role lets UI
            // Automation present the control as a button.
            Text = "Отправить";
            AccessibleName = "Отправить";
            AccessibleRole = AccessibleRole.PushButton;
            Size = new Size(36, 36);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // The cursor follows Enabled, so the disabled state shows the default arrow.
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // The diameter is the smaller side minus one, so the default 36×36 size gives a 35 px
            // circle and a 17.5 px arrow.
            float d = Math.Min(Width, Height) - 1f;
            RectangleF r = new RectangleF((Width - d) / 2f, (Height - d) / 2f, d, d);
            Color fill, glyph;
            if (Enabled)
            {
                // On hover the accent fill is passed through Brand.Darken with 0.06; the glyph
                // stays white in both enabled states.
                fill = _hover ? Brand.Darken(Brand.Accent, 0.06) : Brand.Accent;
                glyph = Color.White;
            }
            else
            {
                fill = Brand.Inset;
                glyph = Brand.TextFaint;
            }
            using (SolidBrush b = new SolidBrush(fill))
                g.FillEllipse(b, r);
            float icon = d * 0.5f;
            LineIcons.Draw(g, LineIcons.Glyph.ArrowUp, new RectangleF(r.X + (d - icon) / 2f, r.Y + (d - icon) / 2f, icon, icon), glyph);
        }
    }

}
