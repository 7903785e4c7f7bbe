namespace Sylevik.Core
{
    // Which client event triggered a resume check.
    public enum ResumeTrigger
    {
        /// <summary>
        /// Zero value: an unset trigger reads as PowerResume.
        /// </summary>
        PowerResume,
        NetworkChanged,
        HealthCheckFailed
    }
}
