/*
 * Parses JSON text into plain dictionaries, lists, strings, doubles, booleans and nulls, and
 * writes such values back out. Parsing runs through the private Reader; each of its Read methods
 * advances a single shared cursor past the value it consumed. Parse and ParseObject then check
 * that only white space follows. The Get helpers read one member of a parsed object and turn a
 * wrong kind, an absent key or a JSON null into null or the caller's fallback. Serialize walks a
 * value tree through Write and AppendQuoted, using FormatNumber so that whole numbers print
 * without a fraction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The one JSON reader and writer of the program. Objects come back as
    /// <c>Dictionary&lt;string, object&gt;</c> (ordinal keys), arrays as <c>List&lt;object&gt;</c>,
    /// numbers as <c>double</c>, plus <c>string</c>, <c>bool</c> and <c>null</c>.
    /// Malformed text throws <see cref="FormatException"/>, which the clients treat as a bad answer.
    /// </summary>
    public static class Json
    {
        /// <summary>Parses one JSON value; surrounding white space is allowed, anything else after it is not.</summary>
        public static object Parse(string text)
        {
            // Null text fails the same way as malformed text. Empty or all-white-space text fails
            // later, in ReadValue, with "unexpected end".
            if (text == null) throw new FormatException("JSON: no text");
            var reader = new Reader(text);
            reader.SkipSpace();
            object value = reader.ReadValue();
            reader.SkipSpace();
            // For example, "1 2" reads 1, skips the space and stops at '2', which is rejected
            // here.
            if (!reader.AtEnd) throw reader.Error("text after the value");
            return value;
        }

        /// <summary>Parses text whose root must be an object.</summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            // A valid root of another kind, such as an array, is rejected here rather than
            // returned as null.
            var obj = Parse(text) as Dictionary<string, object>;
            if (obj == null) throw new FormatException("JSON: the root is not an object");
            return obj;
        }

        /// <summary>The member as a string; <c>null</c> when absent, null or not a string.</summary>
        public static string GetString(Dictionary<string, object> obj, string key)
        {
            return Get(obj, key) as string;
        }

        /// <summary>A string or a number as text (ids that the server may send either way).</summary>
        public static string GetScalarString(Dictionary<string, object> obj, string key)
        {
            object value = Get(obj, key);
            // An id sent as 42 gives "42" and one sent as 1.5 gives "1.5"; booleans, objects and
            // nulls give null.
            if (value is string) return (string)value;
            if (value is double) return FormatNumber((double)value);
            return null;
        }

        /// <summary>A whole number in the int range; fractions are cut. Anything else gives <paramref name="fallback"/>.</summary>
        public static int GetInt(Dictionary<string, object> obj, string key, int fallback)
        {
            int? value = GetNullableInt(obj, key);
            return value ?? fallback;
        }

        public static int? GetNullableInt(Dictionary<string, object> obj, string key)
        {
            object value = Get(obj, key);
            if (!(value is double)) return null;
            double d = (double)value;
            // NaN and values outside the int range give null instead of a wrapped cast. Inside the
            // range the cast truncates toward zero, so 3.9 gives 3 and -2.7 gives -2.
            if (double.IsNaN(d) || d < int.MinValue || d > int.MaxValue) return null;
            return (int)d;
        }

        public static long? GetNullableLong(Dictionary<string, object> obj, string key)
        {
            object value = Get(obj, key);
            if (!(value is double)) return null;
            double d = (double)value;
            // 2^63 is exactly representable, and a double that equals it is already out of range.
            if (double.IsNaN(d) || d < -9223372036854775808.0 || d >= 9223372036854775808.0) return null;
            return (long)d;
        }

        /// <summary>Only a real JSON boolean counts; the string "true" gives <paramref name="fallback"/>.</summary>
        public static bool GetBool(Dictionary<string, object> obj, string key, bool fallback)
        {
            return GetNullableBool(obj, key) ?? fallback;
        }

        public static bool? GetNullableBool(Dictionary<string, object> obj, string key)
        {
            object value = Get(obj, key);
            // A JSON null, an absent key and a value that is not a boolean all give null.
            return value is bool ? (bool)value : (bool?)null;
        }

        /// <summary>The member as an object; <c>null</c> when absent or of another kind.</summary>
        public static Dictionary<string, object> GetObject(Dictionary<string, object> obj, string key)
        {
            return Get(obj, key) as Dictionary<string, object>;
        }

        /// <summary>A JSON string literal, quotes included; <c>null</c> gives <c>null</c>.</summary>
        public static string Quote(string value)
        {
            if (value == null) return "null";
            var sb = new StringBuilder(value.Length + 2);
            AppendQuoted(sb, value);
            return sb.ToString();
        }

        /// <summary>
        /// Writes a value built from dictionaries (string keys), lists, strings, numbers, booleans
        /// and nulls, as the parser returns them. Non-finite numbers are written as <c>null</c>.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static object Get(Dictionary<string, object> obj, string key)
        {
            object value;
            // An absent key and a JSON null both come back as null, so callers cannot tell them
            // apart. A null object or key is treated as absent.
            if (obj == null || key == null || !obj.TryGetValue(key, out value)) return null;
            return value;
        }

        private static string FormatNumber(double d)
        {
            // Whole numbers are written without exponent or fraction, so an id 123 reads "123".
            if (Math.Floor(d) == d && Math.Abs(d) < 1e15)
                return ((long)d).ToString(CultureInfo.InvariantCulture);
            return d.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Dispatches on the runtime type, and the order of the tests matters. Strings are tested
        /// before IEnumerable because a string enumerates its chars, and dictionaries are tested
        /// before IEnumerable because they are enumerable too.
        /// </summary>
        private static void Write(StringBuilder sb, object value)
        {
            if (value == null) { sb.Append("null"); return; }
            var s = value as string;
            if (s != null) { AppendQuoted(sb, s); return; }
            if (value is bool) { sb.Append((bool)value ? "true" : "false"); return; }
            if (value is double || value is float)
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // NaN and infinities have no JSON form, so they are written as null instead of
                // text that a parser would reject.
                sb.Append(double.IsNaN(d) || double.IsInfinity(d) ? "null" : FormatNumber(d));
                return;
            }
            if (value is int || value is long || value is short || value is byte || value is sbyte
                || value is uint || value is ulong || value is ushort || value is decimal)
            {
                // Integer types and decimal print their invariant digits directly, without passing
                // through double, so a long beyond 2^53 keeps every digit.
                sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            if (value is char) { AppendQuoted(sb, value.ToString()); return; }
            // Any IDictionary is written as an object with its keys turned into text. Entries
            // appear in the dictionary's own enumeration order.
            var map = value as IDictionary;
            if (map != null)
            {
                sb.Append('{');
                bool first = true;
                foreach (DictionaryEntry entry in map)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    AppendQuoted(sb, Convert.ToString(entry.Key, CultureInfo.InvariantCulture));
                    sb.Append(':');
                    Write(sb, entry.Value);
                }
                sb.Append('}');
                return;
            }
            var list = value as IEnumerable;
            if (list != null)
            {
                sb.Append('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
                return;
            }
            // A value of any other type falls back to its invariant text, written as a string.
            AppendQuoted(sb, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static void AppendQuoted(StringBuilder sb, string value)
        {
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        // Other control characters and the two JavaScript line breaks are escaped.
                        if (c < 0x20 || c == '\u2028' || c == '\u2029')
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        private sealed class Reader
        {
            private readonly string _text;
            /// <summary>
            /// The shared cursor. Each Read method expects it on its value's first character and
            /// leaves it just past that value.
            /// </summary>
            private int _pos;

            public Reader(string text) { _text = text; }

            public bool AtEnd => _pos >= _text.Length;

            public FormatException Error(string what)
            {
                return new FormatException("JSON: " + what + " at " + _pos.ToString(CultureInfo.InvariantCulture));
            }

            public void SkipSpace()
            {
                while (_pos < _text.Length)
                {
                    char c = _text[_pos];
                    // A byte order mark is skipped like white space, so text that still begins
                    // with one parses.
                    if (c == ' ' || c == '\t' || c == '\n' || c == '\r' || c == '\uFEFF') _pos++;
                    else break;
                }
            }

            public object ReadValue()
            {
                if (AtEnd) throw Error("unexpected end");
                // The first character alone picks the kind of value. A word that only starts
                // right, such as "trux", then fails in Expect.
                char c = _text[_pos];
                switch (c)
                {
                    case '{': return ReadObject();
                    case '[': return ReadArray();
                    case '"': return ReadString();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber();
                        throw Error("unexpected character '" + c + "'");
                }
            }

            private void Expect(string word)
            {
                // Compares the whole word at the cursor, so "nulx" fails while "null" advances by
                // four.
                if (string.CompareOrdinal(_text, _pos, word, 0, word.Length) != 0) throw Error("bad literal");
                _pos += word.Length;
            }

            private Dictionary<string, object> ReadObject()
            {
                // Keys compare ordinally, so names that differ only in case stay separate members.
                var obj = new Dictionary<string, object>(StringComparer.Ordinal);
                // Skips the '{'. An empty object is handled before the loop, so the loop can
                // demand a member name first.
                _pos++;
                SkipSpace();
                if (!AtEnd && _text[_pos] == '}') { _pos++; return obj; }
                while (true)
                {
                    SkipSpace();
                    // For example, {"a":1,} fails here, because after the comma the loop needs
                    // another name and finds '}'.
                    if (AtEnd || _text[_pos] != '"') throw Error("expected a member name");
                    string key = ReadString();
                    SkipSpace();
                    if (AtEnd || _text[_pos] != ':') throw Error("expected ':'");
                    _pos++;
                    SkipSpace();
                    // A repeated name keeps the last value.
                    obj[key] = ReadValue();
                    SkipSpace();
                    if (AtEnd) throw Error("unterminated object");
                    char c = _text[_pos++];
                    if (c == '}') return obj;
                    if (c != ',') throw Error("expected ',' or '}'");
                }
            }

            private List<object> ReadArray()
            {
                var list = new List<object>();
                _pos++;
                SkipSpace();
                // Only an immediately empty array is accepted here; [1,] fails inside ReadValue on
                // ']', which no value may start with.
                if (!AtEnd && _text[_pos] == ']') { _pos++; return list; }
                while (true)
                {
                    SkipSpace();
                    list.Add(ReadValue());
                    SkipSpace();
                    if (AtEnd) throw Error("unterminated array");
                    char c = _text[_pos++];
                    if (c == ']') return list;
                    if (c != ',') throw Error("expected ',' or ']'");
                }
            }

            private string ReadString()
            {
                // Skips the opening quote; the loop ends on the first unescaped quote.
                _pos++;
                var sb = new StringBuilder();
                while (true)
                {
                    if (AtEnd) throw Error("unterminated string");
                    char c = _text[_pos++];
                    if (c == '"') return sb.ToString();
                    // JSON requires raw control characters to be escaped, so one inside a string
                    // is an error.
                    if (c < 0x20) throw Error("control character in string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (AtEnd) throw Error("unterminated escape");
                    char e = _text[_pos++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (_pos + 4 > _text.Length
                                || !int.TryParse(_text.Substring(_pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Error("bad \\u escape");
                            sb.Append((char)code);
                            _pos += 4;
                            break;
                        default: throw Error("bad escape");
                    }
                }
            }

            private double ReadNumber()
            {
                // The number's extent is scanned by the JSON grammar first, and only that slice
                // goes to double.TryParse. Text such as "-", "1." or "1e" therefore fails with its
                // own message before any parsing.
                int start = _pos;
                if (_text[_pos] == '-') _pos++;
                int digits = _pos;
                while (!AtEnd && _text[_pos] >= '0' && _text[_pos] <= '9') _pos++;
                if (_pos == digits) throw Error("bad number");
                if (!AtEnd && _text[_pos] == '.')
                {
                    _pos++;
                    int frac = _pos;
                    while (!AtEnd && _text[_pos] >= '0' && _text[_pos] <= '9') _pos++;
                    if (_pos == frac) throw Error("bad fraction");
                }
                if (!AtEnd && (_text[_pos] == 'e' || _text[_pos] == 'E'))
                {
                    _pos++;
                    if (!AtEnd && (_text[_pos] == '+' || _text[_pos] == '-')) _pos++;
                    int exp = _pos;
                    while (!AtEnd && _text[_pos] >= '0' && _text[_pos] <= '9') _pos++;
                    if (_pos == exp) throw Error("bad exponent");
                }
                double d;
                if (!double.TryParse(_text.Substring(start, _pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    throw Error("bad number");
                return d;
            }
        }
    }
}
