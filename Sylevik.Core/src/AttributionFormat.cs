using System;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Shape checks and short forms for attribution ids and day keys.
    /// </summary>
    public static class AttributionFormat
    {
        // A random (version 4) UUID in its 8-4-4-4-12 form: the version digit is 4 and the
        // variant digit one of 8, 9, a, b. Either letter case is accepted; callers lower it.
        public static bool IsUuidV4(string value)
        {
            if (value == null || value.Length != 36) return false;
            for (int i = 0; i < 36; i++)
            {
                char c = value[i];
                if (i == 8 || i == 13 || i == 18 || i == 23)
                {
                    if (c != '-') return false;
                }
                else if (!IsHex(c))
                {
                    return false;
                }
            }
            if (value[14] != '4') return false;
            char variant = char.ToLowerInvariant(value[19]);
            return variant == '8' || variant == '9' || variant == 'a' || variant == 'b';
        }

        // Guid.NewGuid draws a random version 4 id.
        public static string NewUuidV4()
        {
            return Guid.NewGuid().ToString("D", CultureInfo.InvariantCulture).ToLowerInvariant();
        }

        // A UTC day key written yyyy-MM-dd (digits and dashes at their places only).
        public static bool IsDayKey(string value)
        {
            if (value == null || value.Length != 10) return false;
            for (int i = 0; i < 10; i++)
            {
                char c = value[i];
                if (i == 4 || i == 7)
                {
                    if (c != '-') return false;
                }
                else if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        // The first eight characters of an id for log lines, so whole ids never reach the log.
        public static string Short(string value)
        {
            if (string.IsNullOrEmpty(value)) return "-";
            return value.Length <= 8 ? value : value.Substring(0, 8);
        }

        private static bool IsHex(char c)
        {
            return (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
        }
    }
}
