namespace Sylevik.Core
{
    // What the server answered to a trial request.
    public enum TrialGrantAnswer
    {
        /// <summary>
        /// Zero value: an unset answer reads as NotStated.
        /// </summary>
        NotStated,
        Granted,
        Disabled,
        AlreadyUsed
    }
}
