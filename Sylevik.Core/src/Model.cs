namespace Sylevik.Core
{
    // What to do after a resume.
    public enum ResumeAction
    {
        /// <summary>
        /// Zero value: an unset action reads as Nothing.
        /// </summary>
        Nothing,
        Recheck,
        Reconnect
    }

    // How a new pay amount compares with the current one.
    public enum PayAmountVerdict
    {
        // Nothing to compare against / same amount.
        Same,
        Lower,
        Higher
    }

    // What kind of plan change the visitor picked.
    public enum PlanChangeKind
    {
        /// <summary>
        /// Zero value: an unset change kind reads as None.
        /// </summary>
        None,
        Same,
        Upgrade,
        Downgrade,
        Other
    }

    // Which step a plan change is at.
    public enum PlanChangeStep
    {
        /// <summary>
        /// Zero value: an unset step reads as Pay.
        /// </summary>
        Pay,
        ShowLine,
        Confirm
    }
}
