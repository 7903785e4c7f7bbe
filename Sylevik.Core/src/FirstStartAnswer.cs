using System.IO.Pipes;
using System.Security.Principal;

namespace Sylevik.Core
{
    // How a second start that got no answer from an existing first start
    // decided to go on.
    public enum FirstStartAnswer
    {
        /// <summary>
        /// Zero value: an unset answer reads as Silent.
        /// </summary>
        Silent,
        Busy,
        Invalid,
        Failed
    }
}
