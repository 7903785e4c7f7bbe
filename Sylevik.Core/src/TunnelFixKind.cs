namespace Sylevik.Core
{
    // What the visitor is offered to get the tunnel working.
    public enum TunnelFixKind
    {
        /// <summary>
        /// Zero value: an unset fix kind reads as Retry.
        /// </summary>
        Retry,
        Elevate,
        Download,
        WindowsUpdate,
        Reboot,
        SwitchMode,
        MainBuild,
        WindowsUpdatePanel,
        Recheck,
        OpenExtensions,
        // Network repair: stop the tunnel and core and restore the system proxy (TunnelFixForm.BeginRepair).
        Repair
    }
}
