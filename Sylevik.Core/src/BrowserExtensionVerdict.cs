using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Who holds the browser's proxy instead of us after one scan: an extension (the culprit),
    /// a policy, nobody, or unknown when the scan could not tell.
    /// </summary>
    public sealed class BrowserExtensionVerdict
    {
        public BrowserExtensionVerdict()
        {
            Unread = new List<string>();
        }

        public BrowserProxyHolder Holder { get; set; }

        /// <summary>
        /// The extension that holds the proxy; null unless the holder is an extension.
        /// </summary>
        public BrowserExtensionFinding Culprit { get; set; }

        /// <summary>
        /// Enabled extensions that may set a proxy, the culprit included.
        /// </summary>
        public int Candidates { get; set; }

        public BrowserCheckWhy Why { get; set; }

        public BrowserCheckSource Source { get; set; }

        public int Browsers { get; set; }

        public int ProfilesSeen { get; set; }

        public int ProfilesFailed { get; set; }

        public int ElapsedMs { get; set; }

        /// <summary>
        /// Profiles that could not be read, as "browser/profile".
        /// </summary>
        public List<string> Unread { get; set; }

        /// <summary>
        /// Something of someone else's holds the proxy: there is something to show.
        /// </summary>
        public bool Any
        {
            get { return Holder == BrowserProxyHolder.Extension || Holder == BrowserProxyHolder.Policy; }
        }
    }
}
