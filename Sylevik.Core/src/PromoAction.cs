namespace Sylevik.Core
{
    /// <summary>What pressing a promo tile or a modal button does: go to a link, open a modal, or
    /// (only inside a modal) close it. Exactly one of them is set.</summary>
    public sealed class PromoAction
    {
        public PromoLink Go { get; set; }
        public PromoModal Modal { get; set; }
        public bool Close { get; set; }
    }
}
