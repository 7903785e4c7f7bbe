namespace Sylevik.Core
{
    // One kind of block in a promo's body.
    public enum PromoBlockKind
    {
        /// <summary>
        /// Zero value: an unset block kind reads as Heading.
        /// </summary>
        Heading,
        Paragraph,
        Lead,
        Callout,
        List,
        Steps,
        Divider,
        LinkRow,
    }

    // How a promo tile is drawn.
    public enum PromoTileStyle
    {
        /// <summary>
        /// Zero value: an unset tile style reads as Surface.
        /// </summary>
        Surface,
        Gift,
    }
}
