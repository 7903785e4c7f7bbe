/*
 * Size and position arithmetic that keeps forms on the screen's working area. It converts between
 * design units and pixels through Dpi and shrinks the main window's design height when its scaled
 * height would not fit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    internal static class WindowFit
    {
        public const int DialogMargin = 40;
        public const int MainReserve = 8;
        public const int MainShrinkTight = 40;
        public const int MainShrinkMax = 80;

        /// <summary>
        /// Each dimension is capped at the available space minus the margin, but never below 1.
        /// </summary>
        public static Size Fit(Size desired, Size available, int margin)
        {
            return new Size(
                Math.Min(desired.Width, Math.Max(1, available.Width - margin)),
                Math.Min(desired.Height, Math.Max(1, available.Height - margin)));
        }

        public static Size Fit(Size desired, Rectangle work, int margin)
        {
            return Fit(desired, work.Size, margin);
        }

        /// <summary>
        /// A non-positive factor is treated as 1.
        /// </summary>
        public static Size DesignerWorkArea(Rectangle work, float factor)
        {
            if (factor <= 0f) factor = 1f;
            return new Size((int)(work.Width / factor), (int)(work.Height / factor));
        }

        /// <summary>
        /// Clamps to the right and bottom edges first, then to the left and top. A window larger
        /// than the work area therefore ends up aligned to its top-left corner.
        /// </summary>
        public static Point ClampLocation(Point location, Size size, Rectangle work)
        {
            return new Point(
                Math.Max(work.Left, Math.Min(location.X, work.Right - size.Width)),
                Math.Max(work.Top, Math.Min(location.Y, work.Bottom - size.Height)));
        }

        public static bool FitsInside(Rectangle bounds, Rectangle work)
        {
            return bounds.Left >= work.Left && bounds.Top >= work.Top
                && bounds.Right <= work.Right && bounds.Bottom <= work.Bottom;
        }

        public static bool IsDockEcho(Size sectionSize, Size panelSize)
        {
            return sectionSize == panelSize;
        }

        public static int MainShrink(int designerHeight, int workHeight, float factor)
        {
            return MainShrink(designerHeight, workHeight, factor, MainShrinkMax);
        }

        /// <summary>
        /// Returns how many design units to remove so the scaled height plus MainReserve fits,
        /// capped at ceiling. Example: 700 at 1.5 gives 1058 against a work height of 1000, so
        /// 58/1.5 rounds up to 39.
        /// </summary>
        public static int MainShrink(int designerHeight, int workHeight, float factor, int ceiling)
        {
            if (Dpi.Scale(designerHeight, factor) + MainReserve <= workHeight) return 0;
            int shrink = (int)Math.Ceiling(
                (Dpi.Scale(designerHeight, factor) + MainReserve - workHeight) / (factor <= 0f ? 1f : factor));
            if (shrink < 0) shrink = 0;
            return shrink <= ceiling ? shrink : ceiling;
        }

        public static Rectangle WorkArea(Control control)
        {
            // Without a handle, the screen under the cursor is used.
            if (control == null || !control.IsHandleCreated)
                return Screen.FromPoint(Cursor.Position).WorkingArea;
            return Screen.FromControl(control).WorkingArea;
        }

        public static float SystemFactor()
        {
            try
            {
                // Reads the vertical DPI from a desktop graphics context; any failure falls back
                // to factor 1.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    return Dpi.Factor((int)Math.Round(g.DpiY));
            }
            catch (Exception) { return 1f; }
        }

        public static void FitToWorkArea(Form form, int margin)
        {
            // Only live top-level forms are adjusted. Size is fitted first so the location clamp
            // uses the new size, and each property is assigned only when it changes.
            if (form == null || form.IsDisposed || !form.TopLevel) return;
            Rectangle work = WorkArea(form);
            Size fitted = Fit(form.Size, work, margin);
            if (fitted != form.Size) form.Size = fitted;
            Point at = ClampLocation(form.Location, form.Size, work);
            if (at != form.Location) form.Location = at;
        }

        public static void FitToWorkArea(Form form)
        {
            FitToWorkArea(form, DialogMargin);
        }
    }
}
