/*
 * Paints a small round location marker. When Done is set, it draws a soft success-coloured disc
 * with a check inside. Otherwise it draws the flag for FlagCode through LocationFlags, passing a
 * blended fallback stroke and a muted colour.
 */
namespace Sylevik.App
{
    using System.Drawing;
    using System.Windows.Forms;
    using Sylevik.App.Ui;
    sealed class LocationMark : Control
    {
        public LocationMark()
        {
            // User-painted and double-buffered, and repainted on every resize. The marker never
            // takes focus.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Color.White;
        }

        public string FlagCode { get; set; }

        public bool Done { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Sylevik.App.Ui.Brand.PrepareGraphics(g);
            g.Clear(BackColor);
            // Width and height are reduced by one so the right and bottom edges of the shape stay
            // inside the control.
            RectangleF bounds = new RectangleF(0, 0, Width - 1, Height - 1);
            if (Done)
            {
                using (SolidBrush soft = new SolidBrush(Sylevik.App.Ui.Brand.SuccessSoft))
                {
                    g.FillEllipse(soft, bounds);
                }

                // The check is inset by 22% of each side. For a 40×40 marker, that is 8.8 px on
                // each edge.
                RectangleF inner = RectangleF.Inflate(bounds, -Width * 0.22f, -Height * 0.22f);
                Sylevik.App.Ui.LocationTile.DrawCheck(g, inner, Sylevik.App.Ui.Brand.Success);
                return;
            }

            // Border and TextFaint are mixed with weight 0.35 for the fallback stroke.
            Color fallbackStroke = Sylevik.App.Ui.Brand.Mix(Sylevik.App.Ui.Brand.Border, Sylevik.App.Ui.Brand.TextFaint, 0.35);
            Sylevik.App.Ui.LocationFlags.Draw(g, bounds, FlagCode, fallbackStroke, Sylevik.App.Ui.Brand.TextMuted);
        }
    }
}
