namespace Sylevik.Core
{
    /// <summary>
    /// One accepted entry of the server bypass list: the normalised domain, its match
    /// (BypassList.MatchSuffix or MatchExact) and its category (one of BypassList.KnownCategories).
    /// </summary>
    public sealed class BypassEntry
    {
        public string Domain { get; set; }

        public string Match { get; set; }

        public string Category { get; set; }
    }
}
