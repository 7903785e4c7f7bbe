/*
 * Lists the reasons a tunnel cannot be started, with None meaning nothing blocks it.
 */
using System.Management;

namespace Sylevik.Core
{
    // Why the tunnel cannot be started.
    public enum TunnelBlockReason
    {
        /// <summary>
        /// None is 0 and therefore the enum's default, so an unset reason holds None.
        /// </summary>
        None,
        NoAdminRights,
        MissingFiles,
        OutdatedClient,
        NoSha2Update,
        DriverInstallFailed,
        AdapterBusy,
        Unknown,
        NoDllSearchUpdate,
        RoutesFailed,
        OtherVpnActive,
        WrongBuildForThisWindows,
        AdapterTimeout,
        TunnelUnavailableOnThisWindows,
        DriverPromptDeclined,
        PreviousRestoreFailed,
    }
}
