namespace Sylevik.Core
{
    // Which session state a diagnostic needs: absent (prune the record),
    // proven (resume), or not proven yet (leave it until it is).
    public enum TunSessionState
    {
        /// <summary>
        /// Zero value, so an unset state reads as absent.
        /// </summary>
        None,

        // The client may still be creating the adapter/routes for this session
        // token. Resume must not prune it yet.
        Starting,
        IdleProven,
        Attached
    }

    // Whether a tunnel left behind is recreated or reused.
    public enum TunReuseDecision
    {
        /// <summary>
        /// Zero value: an unset decision reads as Recreate.
        /// </summary>
        Recreate,
        Reuse
    }

    // What made the tunnel look suspect.
    public enum TunSuspectSource
    {
        /// <summary>
        /// Zero value: an unset source reads as ReuseAttachFailed.
        /// </summary>
        ReuseAttachFailed,
        PowerResume,
        HealthCheckTcp,
        HealthCheckTunnel,
        NetworkChanged,
        ReconnectLoop,
        DetachLeftover,
        DetachUnverified
    }
}
