namespace Sylevik.Core
{
    /// <summary>
    /// What the location button shows, as LocationSession.Button computes it.
    /// </summary>
    public sealed class LocationButtonView
    {
        public string Label { get; set; }

        /// <summary>Country code of the flag; null shows the Auto bolt.</summary>
        public string FlagCode { get; set; }

        /// <summary>Ping of the shown country, when measured.</summary>
        public int? Ms { get; set; }

        /// <summary>A country switch is in progress.</summary>
        public bool Switching { get; set; }
    }
}
