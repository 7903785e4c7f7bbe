using System.Management;

namespace Sylevik.Core
{
    // What kind of session is running.
    public enum SessionKind
    {
        /// <summary>
        /// Zero value: an unset session kind reads as NotConnected.
        /// </summary>
        NotConnected,
        BrowserOnly,
        FullTunnel
    }
}
