using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>The subscription was still being issued when the activation loop gave up.</summary>
    public sealed class SubscriptionActivatingException : Exception
    {
        public SubscriptionActivatingException(int httpStatus, int attempts, string stop)
            : base("subscription activating: http=" + httpStatus.ToString(CultureInfo.InvariantCulture)
                + " attempts=" + attempts.ToString(CultureInfo.InvariantCulture) + " stop=" + stop)
        {
            HttpStatus = httpStatus;
            Attempts = attempts;
            Stop = stop;
        }

        /// <summary>The status of the last answer.</summary>
        public int HttpStatus { get; }

        /// <summary>How many fetches were made.</summary>
        public int Attempts { get; }

        /// <summary>Why waiting ended: <c>no_window</c>, <c>window_closed</c> or <c>fallback</c>.</summary>
        public string Stop { get; }
    }
}
