using System.Runtime.ConstrainedExecution;

namespace Sylevik.Core
{
    // Where the key came from.
    public enum KeySource
    {
        /// <summary>
        /// Zero value: an unset source reads as None.
        /// </summary>
        None,
        Server,
        Manual
    }
}
