/*
 * Plain mutable holder for one promo tile's text, badge, gift flag, icon and image.
 */
using System.Drawing;

namespace Sylevik.App.Ui
{
    internal sealed class PromoTileView
    {
        public string Title;
        public string Text;
        public string Badge;
        public bool Gift;
        public string Icon;
        public Image Image;
    }
}
