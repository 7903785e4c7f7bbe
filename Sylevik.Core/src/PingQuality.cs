namespace Sylevik.Core
{
    // How usable a measurement that came back is.
    public enum PingQuality
    {
        /// <summary>
        /// Zero value: an unset quality reads as Good.
        /// </summary>
        Good,
        Ok,
        Poor,
    }
}
