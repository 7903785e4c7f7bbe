/*
 * Chat action kinds and their results; None is the zero result.
 */
namespace Sylevik.Core {
    public enum ChatActionKind {
        ModeFull,
        ModeBrowser,
        SendLogs
    }
    public enum ChatActionResult {
        None,
        Done,
        Unavailable,
        Failed
    }
}
