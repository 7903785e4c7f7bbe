using System;
using System.Drawing;
using System.Windows.Forms;

namespace Sylevik.App.Ui
{
    // A context menu in the brand look (BrandMenuRenderer): body-size items, an optional image
    // and a check mark.
    internal sealed class BrandMenu : ContextMenuStrip
    {
        public BrandMenu()
        {
            Renderer = new BrandMenuRenderer();
            Font = Brand.FontBody;
            BackColor = Brand.Surface;
            ShowImageMargin = false;
            Padding = new Padding(4);
        }

        public ToolStripMenuItem AddItem(string text, Image image, bool isChecked, EventHandler onClick)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text, image);
            item.Checked = isChecked;
            item.Padding = new Padding(isChecked ? 20 : 8, 6, 8, 6);
            if (onClick != null) item.Click += onClick;
            if (image != null) ShowImageMargin = true;
            Items.Add(item);
            return item;
        }
    }
}
