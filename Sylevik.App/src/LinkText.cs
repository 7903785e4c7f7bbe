/*
 * A label drawn as a link: accent text and a hand cursor, an underlined font while the mouse is
 * over an enabled link, and faint text with the default cursor when disabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // A native text link: hand cursor and underline on hover, accent colour. A
    // disabled link falls back to a faint, cursor-less label.
    internal sealed class LinkText : Label
    {
        /// <summary>
        /// One underlined font, built once and shared by every instance, is swapped in on hover.
        /// </summary>
        private static readonly Font Hovered = new Font(
            Brand.FontSmall, FontStyle.Underline);

        public LinkText()
        {
            AutoSize = false;
            Font = Brand.FontSmall;
            ForeColor = Brand.Accent;
            BackColor = Brand.Surface;
            Cursor = Cursors.Hand;
            UseMnemonic = false;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            if (Enabled) Font = Hovered;
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            Font = Brand.FontSmall;
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);

            ForeColor = Enabled ? Brand.Accent : Brand.TextFaint;
            Cursor = Enabled ? Cursors.Hand : Cursors.Default;
            // Resetting the font here drops an underline left over from hover when the link is
            // disabled under the cursor.
            Font = Brand.FontSmall;
        }
    }
}
