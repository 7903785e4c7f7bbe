using System;

namespace Sylevik.Core
{
    /// <summary>The local file stopped reading while it was being uploaded. Kept apart from a
    /// server or network failure, because the fix is on this machine.</summary>
    public sealed class AttachmentSourceException : Exception
    {
        public AttachmentSourceException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
