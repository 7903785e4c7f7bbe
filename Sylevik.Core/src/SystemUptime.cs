/*
 * Reports milliseconds since system start from the 64-bit tick counter, falling back to the 32-bit
 * one when the native call is missing.
 */
using System;
using System.Runtime.InteropServices;

namespace Sylevik.Core
{
    public static class SystemUptime
    {
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        public static long Milliseconds()
        {
            try
            {
                return unchecked((long)GetTickCount64());
            }
            catch (EntryPointNotFoundException)
            {
            }
            catch (DllNotFoundException)
            {
            }

            return FromTickCount(Environment.TickCount);
        }

        /// <summary>
        /// Reads the 32-bit tick as unsigned, so a wrapped negative value such as -1 becomes
        /// 4294967295 instead of a negative uptime.
        /// </summary>
        public static long FromTickCount(int tickCount)
        {
            return (long)(uint)tickCount;
        }
    }
}
