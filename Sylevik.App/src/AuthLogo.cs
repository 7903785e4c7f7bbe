using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // The auth card's logo square: the logo's own mark (Brand.DrawLogoMark),
    // antialiased, painted over the card's background. Not selectable.
    internal sealed class AuthLogo : Control
    {
        public AuthLogo()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // The logo never takes focus, so Tab passes over it.
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Brand.Bg;
            Size = new System.Drawing.Size(44, 44);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brand.PrepareGraphics(g);
            g.Clear(BackColor); // the card's Bg behind the mark's rounded corners
            // Drawn to the control's current bounds, so the mark follows any resize of the square.
            Brand.DrawLogoMark(g, new RectangleF(0, 0, Width, Height));
        }
    }
}
