namespace Sylevik.Core
{
    /// <summary>
    /// What the subscription answer says about the location it served: the country code and,
    /// when the requested country could not be served, the fallback reason ("unknown" drops the
    /// choice to Auto; any other value means served via Auto and retried later).
    /// </summary>
    public sealed class ServedLocation
    {
        /// <summary>Nothing known about the served location.</summary>
        public static readonly ServedLocation None = new ServedLocation(null, null);

        public ServedLocation(string code, string fallback)
        {
            Code = code;
            Fallback = string.IsNullOrEmpty(fallback) ? null : fallback.Trim().ToLowerInvariant();
        }

        public string Code { get; set; }

        public string Fallback { get; private set; }
    }
}
