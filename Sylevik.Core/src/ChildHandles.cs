using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace Sylevik.Core
{
    /// <summary>
    /// Keeps our sockets out of child processes. A socket handle that the core or the tunnel
    /// helper inherits would keep a listening port alive after we close it.
    /// </summary>
    internal static class ChildHandles
    {
        private const uint HandleFlagInherit = 0x00000001;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);

        /// <summary>
        /// True when the handle is now marked non-inheritable; false when the call failed or the
        /// host has no such call, and the handle stays as it was.
        /// </summary>
        public static bool DenyInheritance(Socket socket)
        {
            if (socket == null) return false;
            try
            {
                return SetHandleInformation(socket.Handle, HandleFlagInherit, 0);
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }
    }
}
