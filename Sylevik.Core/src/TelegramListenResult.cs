using System.IO.Pipes;
using System.Security.Principal;

namespace Sylevik.Core
{
    // How starting the listener ended.
    public enum TelegramListenResult
    {
        /// <summary>
        /// Zero value: an unset result reads as Listening, not Failed.
        /// </summary>
        Listening,

        Busy,

        Failed,

        Disposed
    }
}
