namespace Sylevik.Core
{
    /// <summary>
    /// Ok is 0, so a field never assigned reads as Ok.
    /// </summary>
    public enum AdapterWarmupOutcome {
        Ok,
        Busy,
        NoFiles,
        Skipped,
        Timeout,
        Died,
        Error
    }

    public enum AdapterWaitHint {
        Default,
        FirstTime,
        LongWait
    }
}
