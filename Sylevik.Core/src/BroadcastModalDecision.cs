namespace Sylevik.Core
{
    /// <summary>The desk's answer to "show a broadcast window now?": the verdict and the notice it concerns.</summary>
    public sealed class BroadcastModalDecision
    {
        public static readonly BroadcastModalDecision Nothing = new BroadcastModalDecision(BroadcastModalVerdict.None, null);

        public BroadcastModalDecision(BroadcastModalVerdict verdict, BroadcastNotice notice)
        {
            Verdict = verdict;
            Notice = notice;
        }

        public BroadcastModalVerdict Verdict { get; private set; }
        public BroadcastNotice Notice { get; private set; }
    }
}
