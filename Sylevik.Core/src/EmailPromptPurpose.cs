namespace Sylevik.Core
{
    // What the email prompt is asked for.
    public enum EmailPromptPurpose
    {
        /// <summary>
        /// Zero value: an unset purpose reads as Recovery, not Plain.
        /// </summary>
        Recovery,
        Plain
    }
}
