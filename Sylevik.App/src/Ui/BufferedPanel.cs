using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // Panel that paints through an offscreen buffer, so its own painting does
    // not flicker while the page is moved or resized.
    internal sealed class BufferedPanel : Panel
    {
        public BufferedPanel()
        {
            // AllPaintingInWmPaint drops the separate background erase, so UserPaint and
            // OptimizedDoubleBuffer paint the whole frame in one buffered pass.
            SetStyle(ControlStyles.UserPaint
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
        }
    }
}
