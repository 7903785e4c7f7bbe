using System.Security.Cryptography;
using System.Threading;

namespace Sylevik.Core
{
    // How waiting for a local port ended.
    public enum LocalPortWait
    {
        // The port was seen open — safe to attach.
        Open,

        /// <summary>
        /// Open, not this, is the zero value an unset wait takes.
        /// </summary>
        ProcessGone,

        // Neither answer showed up before the deadline.
        Timeout,

        Blocked
    }
}
