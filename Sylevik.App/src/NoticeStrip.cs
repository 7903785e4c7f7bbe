/*
 * A WinForms control that paints a one-line notice: a rounded band in a tone color, a status icon,
 * the notice text, and an optional right-aligned action label. Show stores the tone and action and
 * requests a repaint. OnPaint lays out the band and records where the action label sits.
 * OnMouseMove and OnMouseUp test that recorded area to show a hand cursor and raise ActionClicked
 * on a left click, so the action only responds after a paint has recorded its position.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using Ui = Sylevik.App.Ui;

namespace Sylevik.App
{
    /// <summary>
    /// A flat one-line notice (text over a soft tone wash) with an optional inline pill
    /// action. Raises <see cref="ActionClicked"/> when the action is pressed.
    /// </summary>
    internal sealed class NoticeStrip : Control
    {
        /// <summary>
        /// Band height at the default 44 px control height; OnPaint scales it, leaving the rest of
        /// the control below the band in the background color.
        /// </summary>
        private const int StripHeight = 34;

        /// <summary>
        /// Danger selects the danger wash, color and alert icon; every other tone falls back to the
        /// accent colors and check icon.
        /// </summary>
        private NoticeTone _tone = NoticeTone.Danger;
        private string _action;
        private Rectangle _actionRect;

        /// <summary>Raised when the inline action is clicked.</summary>
        public event EventHandler ActionClicked;

        public NoticeStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Ui.Brand.Bg;
            Font = Ui.Brand.FontSmall;
            Height = 44;
        }

        /// <summary>Shows the strip with the given text and tone (no action).</summary>
        public void Show(string text, NoticeTone tone) { Show(text, tone, null); }

        /// <summary>Shows the strip with text, tone and an optional inline pill action.</summary>
        public void Show(string text, NoticeTone tone, string action)
        {
            _tone = tone;
            // An empty string is normalized to null, so the single null check used elsewhere means
            // "no action".
            _action = (action == null || action.Length == 0) ? null : action;
            // Cleared so an old action's hit area cannot be clicked before the next paint
            // recomputes it.
            _actionRect = Rectangle.Empty;
            // Changing Text already repaints via OnTextChanged; the explicit Invalidate below
            // covers a tone or action change when the text is the same.
            Text = text;
            Visible = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Cursor = (_action != null && _actionRect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Only the release position is tested, so pressing elsewhere and releasing over the
            // action still fires.
            if (e.Button == MouseButtons.Left && _action != null && _actionRect.Contains(e.Location))
            {
                // Copies the delegate so an unsubscribe between the null check and the call cannot
                // leave it null.
                EventHandler h = ActionClicked;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);

            // The base geometry (34 px tall, 16 px icon) scaled to this strip's height.
            float scale = Height / 44f;
            // For example, Height 44 gives scale 1 and tall 34; Height 66 gives scale 1.5 and tall
            // 51.
            int tall = (int)Math.Round(StripHeight * scale);
            Color wash = (_tone == NoticeTone.Danger) ? Ui.Brand.DangerSoft : Ui.Brand.AccentSoft;
            Color fg = (_tone == NoticeTone.Danger) ? Ui.Brand.Danger : Ui.Brand.Accent;

            RectangleF band = new RectangleF(0, 0, Width - 0.5F, tall - 0.5F);
            Ui.Brand.FillRounded(g, band, 10F * scale, wash);

            float iconSize = 16F * scale;
            float pad = 12F * scale;
            Ui.LineIcons.Draw(g, (_tone == NoticeTone.Danger) ? Ui.LineIcons.Glyph.AlertCircle : Ui.LineIcons.Glyph.CheckCircle,
                new RectangleF(pad, (tall - iconSize) / 2F, iconSize, iconSize), fg);

            int rightEdge = Width - (int)Math.Round(pad);
            if (_action != null)
            {
                Size asz = TextRenderer.MeasureText(g, _action, Ui.Brand.FontPill,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The hit area spans the full band height, not just the text height, so it is
                // easier to hit.
                _actionRect = new Rectangle(rightEdge - asz.Width, 0, asz.Width, tall);
                TextRenderer.DrawText(g, _action, Ui.Brand.FontPill, _actionRect, fg, wash,
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // The notice text stops one padding short of the action.
                rightEdge = _actionRect.X - (int)Math.Round(pad);
            }
            else
            {
                _actionRect = Rectangle.Empty;
            }

            // At scale 1 the text starts at 12 + 16 + 8 = 36 px: left padding, icon, then a gap.
            int textLeft = (int)Math.Round(pad + iconSize + 8F * scale);
            // Math.Max keeps the right edge from falling left of the text start when a long action
            // fills the width; the text then gets zero width.
            Rectangle tr = Rectangle.FromLTRB(textLeft, 0, Math.Max(textLeft, rightEdge), tall);
            TextRenderer.DrawText(g, Text, Ui.Brand.FontBodySmall, tr, fg, wash,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
                | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

    }
}
