namespace Sylevik.Core
{
    /// <summary>
    /// What an exit of an owned child process means: a stop the program asked for, the end of the
    /// Windows session taking the child down, or an exit nobody asked for (a crash).
    /// </summary>
    public static class ProcessExitClassifier
    {
        /// <summary>
        /// STATUS_CONTROL_C_EXIT: the code a console child gets when Windows ends the session
        /// under it, before the program itself hears of the logoff.
        /// </summary>
        public const int SessionEndExitCode = unchecked((int)0xC000013A);

        public static ProcessExitKind Classify(bool requested, bool teardownActive, bool sessionEnding, int? exitCode)
        {
            // A stop the program started is planned even when the session ends at the same time.
            if (requested || teardownActive) return ProcessExitKind.Planned;
            if (sessionEnding || exitCode == SessionEndExitCode) return ProcessExitKind.SessionEnd;
            return ProcessExitKind.Crash;
        }

        public static string Name(ProcessExitKind kind)
        {
            switch (kind)
            {
                case ProcessExitKind.Planned: return "planned";
                case ProcessExitKind.SessionEnd: return "session_end";
                default: return "crash";
            }
        }
    }
}
