namespace Sylevik.Core
{
    /// <summary>
    /// The home notice about the chosen location: it was dropped from the list, the connection
    /// fell back to another one, or another country is served in its place (Substituted, with
    /// ServedCode naming it).
    /// </summary>
    public sealed class LocationNotice
    {
        public LocationNotice(string code, bool dropped)
            : this(code, dropped, false, null)
        {
        }

        public LocationNotice(string code, bool dropped, bool substituted, string servedCode)
        {
            Code = code;
            Dropped = dropped;
            Substituted = substituted;
            ServedCode = servedCode;
        }

        public string Code { get; private set; }
        public bool Dropped { get; private set; }
        public bool Substituted { get; private set; }
        public string ServedCode { get; private set; }
    }
}
