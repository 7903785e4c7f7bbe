namespace Sylevik.Core
{
    // How the address dialog closed.
    public enum EmailResult
    {
        /// <summary>
        /// Zero value: an unset result reads as Cancelled.
        /// </summary>
        Cancelled,
        Send,
        Done
    }
}
