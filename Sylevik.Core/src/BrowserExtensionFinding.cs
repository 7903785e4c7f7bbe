namespace Sylevik.Core
{
    /// <summary>
    /// One browser extension that can take over the browser's proxy: where it is installed and
    /// whether it is on, may set a proxy, and holds the proxy setting right now.
    /// </summary>
    public sealed class BrowserExtensionFinding
    {
        /// <summary>
        /// The browser's slug: "chrome", "edge", "yandex", "opera", "brave" or "firefox".
        /// </summary>
        public string Browser { get; set; }

        public string Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// The manifest asks for the "proxy" permission.
        /// </summary>
        public bool DeclaresProxy { get; set; }

        /// <summary>
        /// The browser records the extension as the one controlling its proxy setting.
        /// </summary>
        public bool HoldsProxy { get; set; }

        /// <summary>
        /// The extension's popup page, relative to the extension, or null.
        /// </summary>
        public string Popup { get; set; }

        /// <summary>
        /// The browser profile folder, e.g. "Default" or "Profile 1".
        /// </summary>
        public string Profile { get; set; }
    }
}
