using System.Security.Cryptography;

namespace Sylevik.Core
{
    // Which clock the device-limit countdown runs on.
    public enum DeviceLimitCountdownClock
    {
        /// <summary>
        /// Zero value: an unset clock reads as None.
        /// </summary>
        None,
        Sync,
        LocalFallback
    }
}
