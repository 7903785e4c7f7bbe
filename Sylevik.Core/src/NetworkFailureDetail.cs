using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Sylevik.Core
{
    /// <summary>
    /// The machine-readable root of a failure, for logs and telemetry: the web status, socket
    /// error and Windows error codes found along the exception's inner chain. Messages are left
    /// out, since they may carry addresses, paths or keys.
    /// </summary>
    public static class NetworkFailureDetail
    {
        /// <summary>Space-separated key=value fields; empty when the chain holds none.</summary>
        public static string Describe(Exception error)
        {
            var fields = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            int depth = 0;
            for (Exception e = error; e != null && depth < 8; e = e.InnerException, depth++)
            {
                WebException web = e as WebException;
                if (web != null)
                {
                    Add(fields, seen, "web_status", web.Status.ToString());
                    HttpWebResponse response = web.Response as HttpWebResponse;
                    if (response != null)
                        Add(fields, seen, "http", ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
                }
                SocketException socket = e as SocketException;
                if (socket != null)
                    Add(fields, seen, "socket", socket.SocketErrorCode.ToString());
                Win32Exception win32 = e as Win32Exception;
                if (win32 != null)
                    Add(fields, seen, "win32", win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
                else if (e is IOException && e.HResult != 0)
                    Add(fields, seen, "hresult", "0x" + e.HResult.ToString("X8", CultureInfo.InvariantCulture));
                if (depth > 0) Add(fields, seen, "inner", e.GetType().Name);
            }
            return string.Join(" ", fields.ToArray());
        }

        static void Add(List<string> fields, HashSet<string> seen, string key, string value)
        {
            // The outermost value of each key wins.
            if (seen.Add(key)) fields.Add(key + "=" + value);
        }
    }
}
