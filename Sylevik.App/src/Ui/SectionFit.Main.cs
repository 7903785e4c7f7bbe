namespace Sylevik.App
{
    internal static partial class SectionFit
    {
        // The column the main window has room for now.
        public static Ui.SectionColumn ColumnFor(MainForm main)
        {
            return main.SectionColumnNow();
        }
    }
}
