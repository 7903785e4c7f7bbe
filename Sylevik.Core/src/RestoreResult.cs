using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// How putting the network back from the route snapshot went. Nothing to restore counts as
    /// success.
    /// </summary>
    public sealed class RestoreResult
    {
        public RestoreResult(IList<string> errors)
        {
            Errors = new List<string>(errors ?? new List<string>()).AsReadOnly();
        }

        public bool Success { get { return Errors.Count == 0; } }

        public IList<string> Errors { get; private set; }

        /// <summary>
        /// The failed steps joined with "; ", or empty on success.
        /// </summary>
        public string ErrorSummary { get { return string.Join("; ", Errors); } }
    }
}
