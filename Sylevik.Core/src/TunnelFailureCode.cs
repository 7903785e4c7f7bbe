using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Failure codes found in the tunnel helper's log tail, e.g. "cancelled,access_denied". The
    /// helper reports Windows errors by their text or number; each known one maps to one code.
    /// </summary>
    public static class TunnelFailureCode
    {
        public const string Cancelled = "cancelled";
        public const string AccessDenied = "access_denied";
        public const string DriverSignature = "driver_signature";
        public const string FileNotFound = "file_not_found";
        public const string AdapterExists = "adapter_exists";
        public const string Timeout = "timeout";

        private static readonly string[][] Markers =
        {
            new[] { Cancelled, "operation was canceled by the user", "0x800704c7", "error 1223", "errno=1223" },
            new[] { AccessDenied, "access is denied", "0x80070005", "error 5:", "errno=5 " },
            new[] { DriverSignature, "hash for the file is not present", "0xe0000242", "digital signature", "0x80096010" },
            new[] { FileNotFound, "cannot find the file specified", "0x80070002", "wintun.dll: the specified module could not be found" },
            new[] { AdapterExists, "file already exists", "object already exists", "0x800700b7" },
            new[] { Timeout, "timed out", "timeout", "0x800705b4" },
        };

        /// <summary>
        /// The codes found, in a fixed order and without repeats, joined with ","; null when
        /// none is found.
        /// </summary>
        public static string Extract(string logTail)
        {
            if (string.IsNullOrEmpty(logTail)) return null;
            string text = logTail.ToLowerInvariant();
            var codes = new List<string>();
            foreach (string[] marker in Markers)
            {
                for (int i = 1; i < marker.Length; i++)
                {
                    if (text.IndexOf(marker[i], StringComparison.Ordinal) < 0) continue;
                    codes.Add(marker[0]);
                    break;
                }
            }
            return codes.Count == 0 ? null : string.Join(",", codes);
        }

        internal static bool Has(string codes, string code)
        {
            if (string.IsNullOrEmpty(codes)) return false;
            return Array.IndexOf(codes.Split(','), code) >= 0;
        }
    }
}
