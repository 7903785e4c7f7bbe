using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace Sylevik.App.Ui
{
    // Offscreen frames for painted widgets. A bitmap that GDI+ cannot give (out of memory, a
    // broken size) is logged under the caller's tag and comes back null; the callers then paint
    // without the frame.
    internal static class UiFrame
    {
        public static Bitmap TryCreate(int width, int height, PixelFormat format, string tag)
        {
            if (width <= 0 || height <= 0)
            {
                AppLog.Write("ui_frame_skip " + tag + " " + width + "x" + height);
                return null;
            }
            try
            {
                return new Bitmap(width, height, format);
            }
            catch (Exception ex)
            {
                if (!(ex is ArgumentException) && !(ex is OutOfMemoryException) && !(ex is System.Runtime.InteropServices.ExternalException)) throw;
                AppLog.Write("ui_frame_fail " + tag + " " + width + "x" + height + " " + ex.GetType().Name);
                return null;
            }
        }
    }
}
