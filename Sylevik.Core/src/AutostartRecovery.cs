/*
 * Outcomes of refreshing an autostart task, and the task states read before deciding, as plain
 * enums.
 */
namespace Sylevik.Core {
    public enum AutostartRefreshOutcome {
        Skipped,
        Unavailable,
        Missing,
        Current,
        RewrittenViaApi,
        RewrittenViaSchtasks,
        Failed
    }

    internal enum AutostartTaskState {
        Unavailable,
        Missing,
        Current,
        Stale
    }
}
