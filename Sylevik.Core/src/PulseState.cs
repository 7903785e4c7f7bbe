using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace Sylevik.Core
{
    // Which state the connect button's pulse shows.
    public enum PulseState
    {
        /// <summary>
        /// Zero value: an unset pulse reads as Idle.
        /// </summary>
        Idle,
        Connecting,
        Connected
    }
}
