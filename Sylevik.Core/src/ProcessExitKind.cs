namespace Sylevik.Core
{
    // Which kind of process exit this was.
    public enum ProcessExitKind
    {
        /// <summary>
        /// Zero value: an exit kind left unset reads as Crash.
        /// </summary>
        Crash,

        // A stop, a Core switch, an extension swap or a shutdown.
        Planned,

        SessionEnd
    }
}
