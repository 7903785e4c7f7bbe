/*
 * Reports two facts about the current Windows token as short words: whether the identity is in the
 * Administrators role, and the state of SeLoadDriverPrivilege. Inspect and InspectElevation each
 * open a WindowsIdentity and dispose of it, and the token handle is used only while that identity
 * is open. The privilege check looks up the privilege's LUID through advapi32 and asks
 * GetTokenInformation for the list size. It then reads the privilege list into unmanaged memory
 * and walks its rows. Handled failures come back as "?" rather than as exceptions.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Sylevik.Core
{
    /// <summary>
    /// Facts about this process's access token that matter for creating the tunnel adapter:
    /// whether it runs elevated and whether it holds the privilege to load a driver.
    /// </summary>
    public static class ProcessToken
    {
        /// <summary>
        /// Words used in logs and telemetry; "?" is an unread value.
        /// </summary>
        public sealed class Facts
        {
            /// <summary>
            /// Both facts start unread.
            /// </summary>
            public Facts()
            {
                Elevation = "?";
                LoadDriver = "?";
            }

            public Facts(string elevation, string loadDriver)
            {
                // Null or empty means the fact was not read. InspectElevation passes null, so its
                // LoadDriver is "?".
                Elevation = string.IsNullOrEmpty(elevation) ? "?" : elevation;
                LoadDriver = string.IsNullOrEmpty(loadDriver) ? "?" : loadDriver;
            }

            /// <summary>
            /// "elevated", "limited" or "?".
            /// </summary>
            public string Elevation { get; private set; }

            /// <summary>
            /// "enabled", "disabled", "absent" or "?" for SeLoadDriverPrivilege.
            /// </summary>
            public string LoadDriver { get; private set; }

            /// <summary>
            /// Gives text such as "elev=elevated loadDriver=absent".
            /// </summary>
            public string Describe()
            {
                return "elev=" + Elevation + " loadDriver=" + LoadDriver;
            }
        }

        /// <summary>
        /// The TOKEN_INFORMATION_CLASS value that asks for the token's privilege list.
        /// </summary>
        private const int TokenPrivilegesClass = 3;
        /// <summary>
        /// Either of these attribute bits counts as "enabled" in LoadDriverOf.
        /// </summary>
        private const uint SePrivilegeEnabled = 0x00000002;
        private const uint SePrivilegeEnabledByDefault = 0x00000001;

        /// <summary>
        /// Matches the native LUID layout: an unsigned low half followed by a signed high half, 8
        /// bytes in all.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Luid
        {
            public uint Low;
            public int High;
        }

        /// <summary>
        /// A null system name asks the local system for the privilege's LUID.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out Luid luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, IntPtr info,
            int length, out int returned);

        /// <summary>
        /// Elevation and the driver privilege.
        /// </summary>
        public static Facts Inspect()
        {
            // The token handle belongs to the identity, so LoadDriverOf runs inside the same
            // expression, before the using block disposes of the identity.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new Facts(ElevationOf(identity), LoadDriverOf(identity.Token));
            }
        }

        /// <summary>
        /// Elevation only; the privilege list is left unread.
        /// </summary>
        public static Facts InspectElevation()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new Facts(ElevationOf(identity), null);
            }
        }

        private static string ElevationOf(WindowsIdentity identity)
        {
            try
            {
                // A token that is not in the Administrators role reports "limited". Any exception
                // is turned into "?".
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)
                    ? "elevated" : "limited";
            }
            catch (Exception) { return "?"; }
        }

        private static string LoadDriverOf(IntPtr token)
        {
            IntPtr buffer = IntPtr.Zero;
            try
            {
                Luid wanted;
                if (!LookupPrivilegeValue(null, "SeLoadDriverPrivilege", out wanted)) return "?";
                int size;
                // This first call passes no buffer and only reports the needed size in size. Its
                // false result is expected, so it is ignored.
                GetTokenInformation(token, TokenPrivilegesClass, IntPtr.Zero, 0, out size);
                // A size that is still zero or negative means even the size query failed.
                if (size <= 0) return "?";
                buffer = Marshal.AllocHGlobal(size);
                // The second call fills the buffer. The out parameter overwrites size with the
                // byte count written.
                if (!GetTokenInformation(token, TokenPrivilegesClass, buffer, size, out size)) return "?";
                // TOKEN_PRIVILEGES: a count, then LUID_AND_ATTRIBUTES rows of 12 bytes.
                int count = Marshal.ReadInt32(buffer);
                // Rows begin after the 4-byte count, and each row holds an 8-byte LUID and 4-byte
                // attributes. For example, row i = 2 starts at 4 + 2 * 12 = 28.
                for (int i = 0; i < count; i++)
                {
                    IntPtr row = IntPtr.Add(buffer, 4 + i * 12);
                    uint low = (uint)Marshal.ReadInt32(row);
                    int high = Marshal.ReadInt32(row, 4);
                    uint attributes = (uint)Marshal.ReadInt32(row, 8);
                    // Both halves must match, because a LUID is identified only by the pair.
                    if (low != wanted.Low || high != wanted.High) continue;
                    return (attributes & (SePrivilegeEnabled | SePrivilegeEnabledByDefault)) != 0
                        ? "enabled" : "disabled";
                }
                // The token lists no such privilege.
                return "absent";
            }
            catch (DllNotFoundException) { return "?"; }
            catch (EntryPointNotFoundException) { return "?"; }
            finally
            {
                // Runs on every early return and on every caught exception, so the allocation is
                // always released.
                if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
