using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// The answers of the subscription address that mean "still being issued": 202 of a server
    /// that knows <c>sub202</c> (<see cref="ClientCaps.Sub202"/>), and 425 Too Early.
    /// </summary>
    public static class SubscriptionActivation
    {
        public static bool IsActivatingStatus(int httpStatus)
        {
            return httpStatus == 202 || httpStatus == 425;
        }

        /// <summary>The log word of a status, e.g. <c>activating http=202</c> or <c>http=200</c>.</summary>
        public static string OutcomeWord(int httpStatus)
        {
            string http = "http=" + httpStatus.ToString(CultureInfo.InvariantCulture);
            return IsActivatingStatus(httpStatus) ? "activating " + http : http;
        }
    }
}
