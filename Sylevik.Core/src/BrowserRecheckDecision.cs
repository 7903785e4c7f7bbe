namespace Sylevik.Core
{
    /// <summary>
    /// What a recheck of the browser's extensions means next to the verdict already shown: keep
    /// the old verdict (the new scan proves nothing), or take the new one, and whether the
    /// holder has gone.
    /// </summary>
    public sealed class BrowserRecheckDecision
    {
        public BrowserRecheckDecision()
        {
            Why = "first";
        }

        public BrowserRecheckDecision(bool keep, bool cleared, string why)
        {
            Keep = keep;
            Cleared = cleared;
            Why = why ?? string.Empty;
        }

        public bool Keep { get; private set; }

        public bool Cleared { get; private set; }

        public string Why { get; private set; }
    }
}
