using System.Runtime.InteropServices;

namespace Sylevik.Core
{
    // Why the user has to sign in.
    public enum SignInBarrier
    {
        // Signed in.
        None,

        /// <summary>
        /// None is the zero value, so an unset barrier means signed in.
        /// </summary>
        SignOut,

        Revoked,

        AuthRequired,

        Unknown,

        Unreadable
    }

    // Mirror of SERVICE_STATUS.
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatus
    {
        /// <summary>
        /// Seven DWORDs in native order; field order and width must stay as they are.
        /// </summary>
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }
}
