namespace Sylevik.Core
{
    /// <summary>One run of a promo text: the text, bold or not, and an optional numbered link.</summary>
    public sealed class PromoSpan
    {
        public string Text { get; set; }
        public bool Bold { get; set; }
        public PromoLink Link { get; set; }

        /// <summary>The link's number, reported with a click; only set when <see cref="Link"/> is.</summary>
        public int? N { get; set; }
    }
}
