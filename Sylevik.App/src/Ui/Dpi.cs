using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // Screens are laid out in design units (96 DPI pixels). These helpers turn design units into
    // device pixels and back. The factor is the system DPI over 96, or the DPI a preview simulates.
    internal static class Dpi
    {
        private const float DesignDpi = 96f;

        private static int _systemDpi;

        // The DPI the preview gallery lays screens out at (0 = none), so a screenshot at 120 or
        // 144 DPI can be made on a 96 DPI display.
        internal static int SimulatedDpi;

        // True while a preview simulates a DPI: sizes measured on this display are then already in
        // the simulated layout's pixels.
        public static bool Simulating { get { return SimulatedDpi > 0; } }

        // Read once, on first use (not in a static initialiser), from a screen Graphics. A
        // display that cannot be asked counts as 96 DPI.
        public static int SystemDpi
        {
            get
            {
                if (_systemDpi > 0) return _systemDpi;
                int dpi = 96;
                try
                {
                    using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    {
                        if (g.DpiX >= 48f) dpi = (int)Math.Round(g.DpiX);
                    }
                }
                catch (Exception)
                {
                    dpi = 96;
                }
                _systemDpi = dpi;
                return dpi;
            }
        }

        public static float Factor(int dpi)
        {
            return dpi > 0 ? dpi / DesignDpi : 1f;
        }

        // One factor for every control of the process: the simulated DPI while previewing, else
        // the system DPI. The control is taken for the callers' sake and may be null.
        public static float Factor(Control control)
        {
            return Factor(Simulating ? SimulatedDpi : SystemDpi);
        }

        public static int Scale(int value, float factor)
        {
            return (int)Math.Round(value * factor);
        }

        public static int Scale(Control control, int value)
        {
            return Scale(value, Factor(control));
        }

        public static int ToDesign(int pixels, float factor)
        {
            return factor > 0f ? (int)Math.Round(pixels / factor) : pixels;
        }

        public static int ToDesign(Control control, int pixels)
        {
            return ToDesign(pixels, Factor(control));
        }

        // A pixel size measured with TextRenderer, in the units the control lays out in: pixels
        // once its handle exists (or while simulating), design units before that.
        public static int ToLayout(Control control, int pixels)
        {
            float f = Factor(control);
            if ((f <= 1.0001f && f >= 0.9999f) || Simulating || (control != null && control.IsHandleCreated))
                return pixels;
            return ToDesign(pixels, f);
        }

        // A screen built in design units is scaled once to device pixels: bounds of the control
        // and all its children. Fonts are in points and scale by themselves. A form's own
        // automatic scaling is turned off, so the tree is not scaled a second time when its
        // handle is made.
        public static void ApplyDesignScale(Control control)
        {
            if (control == null) return;
            ContainerControl container = control as ContainerControl;
            if (container != null) container.AutoScaleMode = AutoScaleMode.None;
            float f = Factor(control);
            if (f <= 1.0001f && f >= 0.9999f) return;
            control.Scale(new SizeF(f, f));
        }
    }
}
