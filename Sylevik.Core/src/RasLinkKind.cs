using Microsoft.Win32;

namespace Sylevik.Core
{
    // What kind of link a RAS dialing record is.
    public enum RasLinkKind
    {
        /// <summary>
        /// Zero value, and separate from None: an unset kind reads as Unknown.
        /// </summary>
        Unknown,

        None,

        Provider,

        Vpn,

        Other
    }
}
