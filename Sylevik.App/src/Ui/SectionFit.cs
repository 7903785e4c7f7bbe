using System;
using System.Drawing;
using System.Windows.Forms;
using Sylevik.App.Ui;

namespace Sylevik.App
{
    // How an embedded section fits the main window: which column width it gets (the page column,
    // or the wide one when the work area has room for it beside the side nav), and the window
    // height while it shows. The main window prepares the column before it builds a section; the
    // section's constructor takes it.
    internal static partial class SectionFit
    {
        // Design width of a section window in the wide column.
        private const int WideWindowWidth = 704;

        private static SectionColumn _prepared = SectionColumn.Page;

        public static void PrepareColumn(SectionColumn column)
        {
            _prepared = column;
        }

        // The prepared column, once: the next take gets the page column unless prepared again.
        public static SectionColumn TakeColumn()
        {
            SectionColumn column = _prepared;
            _prepared = SectionColumn.Page;
            return column;
        }

        // Wide when the wide section and the side nav fit side by side in the available width
        // (pixels at the given DPI factor).
        public static SectionColumn ColumnFor(int availableWidth, int navWidth, float factor)
        {
            int wide = Dpi.Scale(WideWindowWidth, factor > 0 ? factor : 1f);
            return availableWidth >= wide + Math.Max(0, navWidth) ? SectionColumn.Wide : SectionColumn.Page;
        }

        // A section never makes the window shorter than home mode was.
        public static int WindowHeight(int wanted, int homeClientHeight)
        {
            return homeClientHeight > 0 ? Math.Max(wanted, homeClientHeight) : wanted;
        }

        // Lays the section form out in the panel's display area now, not on the next layout pass.
        public static void Apply(BufferedPanel panel, Form section)
        {
            if (panel == null || section == null || section.IsDisposed) return;
            Rectangle area = panel.DisplayRectangle;
            if (area.Width <= 0 || area.Height <= 0) return;
            if (section.Bounds != area) section.Bounds = area;
        }
    }
}
