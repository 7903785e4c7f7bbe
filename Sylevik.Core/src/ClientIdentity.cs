namespace Sylevik.Core
{
    // Which form a promo takes.
    public enum PromoKind
    {
        /// <summary>
        /// Zero value: a promo with no kind set reads as Card.
        /// </summary>
        Card,
        Offer
    }

    // The screen a promo belongs to.
    public enum PromoScreen
    {
        Referral,
        Devices,
        Plans,
        Offer,
        Support,
        Tg
    }
}
