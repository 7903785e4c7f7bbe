namespace Sylevik.Core
{
    /// <summary>
    /// A server bypass entry that was refused: the list it came from ("entries" or "keep"), the
    /// domain as sent (trimmed and cut) and the reason code (BypassEntryRejects).
    /// </summary>
    public sealed class BypassRejectedEntry
    {
        public BypassRejectedEntry(string list, string domain, string reason)
        {
            List = list;
            Domain = domain;
            Reason = reason;
        }

        public string List { get; private set; }

        public string Domain { get; private set; }

        public string Reason { get; private set; }
    }
}
