using System.Net;

namespace Sylevik.Core
{
    /// <summary>The device headers of the API requests: <c>X-Ion-OS</c> (<see cref="OsVersion.Header"/>).</summary>
    public static class DeviceInfoHeaders
    {
        private static string _osHeader;

        /// <summary>Adds the headers; an unknown Windows version sends no <c>X-Ion-OS</c>.</summary>
        public static void Apply(HttpWebRequest request)
        {
            // The version does not change while the program runs, so the registry is read once.
            string os = _osHeader ?? (_osHeader = OsVersion.Header());
            if (request != null && os.Length > 0) request.Headers["X-Ion-OS"] = os;
        }
    }
}
