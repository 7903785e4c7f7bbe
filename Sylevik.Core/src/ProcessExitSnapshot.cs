namespace Sylevik.Core
{
    /// <summary>
    /// What is known about one exit of an owned process: which run it was, which connect owned
    /// it, whether the stop was asked for, the exit code and the run's last output.
    /// </summary>
    public sealed class ProcessExitSnapshot
    {
        public ProcessExitSnapshot(long runId, int ownerEpoch, bool requested, int? exitCode, string tail)
        {
            RunId = runId;
            OwnerEpoch = ownerEpoch;
            Requested = requested;
            ExitCode = exitCode;
            // A snapshot taken before the output was drained carries no tail yet.
            Tail = tail ?? string.Empty;
        }

        public long RunId { get; private set; }
        public int OwnerEpoch { get; private set; }
        public bool Requested { get; private set; }
        /// <summary>null when the exit code could not be read.</summary>
        public int? ExitCode { get; private set; }
        public string Tail { get; private set; }
    }
}
