using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace Sylevik.Core
{
    /// <summary>
    /// Reading signing INPUTS — the release document and the values inside it — through a parser that reads the whole
    /// document rather than pulling single fields out of it.
    /// </summary>
    internal static class ReleaseJson
    {
        /// <summary>Parse `document` as a JSON object, which is the only shape a release is ever signed in.</summary>
        public static bool TryReadObject(byte[] document, out Dictionary<string, object> root, out string error)
        {
            root = null;
            error = null;
            // Null and zero-length input give the same error before any decoding.
            if (document == null || document.Length == 0) { error = "пустой документ"; return false; }
            try
            {
                // Strict UTF-8: invalid bytes are an error, not replaced.
                string text = new UTF8Encoding(false, true).GetString(document, 0, document.Length);
                // Only decoding and format errors are turned into `error`. Any other exception
                // propagates to the caller.
                root = Json.ParseObject(text);
                return true;
            }
            catch (DecoderFallbackException) { error = "документ не в кодировке UTF-8"; return false; }
            catch (FormatException ex) { error = "документ не разобрался: " + ex.Message; return false; }
        }

        public static double GetDouble(Dictionary<string, object> obj, string key, double fallback)
        {
            object value;
            // Only a boxed double counts. A number written as a string, or an absent key, yields
            // the fallback.
            if (obj == null || !obj.TryGetValue(key, out value) || !(value is double)) return fallback;
            return (double)value;
        }

        /// <summary>The publisher writes `new Date().toISOString()`, which is always UTC and always this shape. Anything
        /// else reads as DateTime.MinValue.</summary>
        public static DateTime ParseUtc(string value)
        {
            if (string.IsNullOrEmpty(value)) return DateTime.MinValue;
            DateTime parsed;
            // Exactly whole seconds or three fractional digits, with a literal Z. Seven digits or
            // a "+00:00" offset do not match.
            string[] shapes = { "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss.fffZ" };
            // AssumeUniversal with AdjustToUniversal returns a value of kind Utc.
            if (!DateTime.TryParseExact(value, shapes, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
                return DateTime.MinValue;
            return parsed;
        }
    }
}
