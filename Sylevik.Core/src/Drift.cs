namespace Sylevik.Core {
    /// <summary>
    /// Wait and Same are the zero members, which unset fields read as.
    /// </summary>
    public enum DriftMove {
        Wait,
        MoveQuiet,
        MoveDeadline,
        Hold
    }
    public enum DriftResult {
        Same,
        Moved,
        Suspect,
        Silent,
        Disagree,
        // A moved verdict that the move guard holds back.
        Suppressed
    }
}
