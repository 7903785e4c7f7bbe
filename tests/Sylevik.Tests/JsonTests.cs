/*
 * Checks the Json helper end to end. Parse and ParseObject turn text into dictionaries, lists,
 * doubles, strings, bools and null, and the typed getters read fields with fallbacks. Serialize
 * writes text that ParseObject reads back to equal values, and malformed text or a root that is
 * not an object raises FormatException.
 */
using System;
using System.Collections.Generic;
using Sylevik.Core;
using Xunit;

namespace Sylevik.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesObjectsArraysNumbersAndEscapes()
        {
            // Every JSON number comes back as a double, so the array reads 1.0, 2.5 and -300.0.
            // The -3e2 entry checks exponents, and the spaces around the text check that outer
            // whitespace is skipped.
            var obj = Json.ParseObject(" {\"a\":[1,2.5,-3e2],\"s\":\"\\u0416\\n\\\"q\\\"\",\"t\":true,\"n\":null,\"o\":{\"id\":123}} ");
            var list = (List<object>)obj["a"];
            Assert.Equal(new object[] { 1.0, 2.5, -300.0 }, list.ToArray());
            Assert.Equal("Ж\n\"q\"", Json.GetString(obj, "s"));
            Assert.True(Json.GetBool(obj, "t", false));
            Assert.Null(obj["n"]);
            // GetScalarString renders a numeric field as text: the double 123 comes out as "123",
            // with no decimal part.
            Assert.Equal("123", Json.GetScalarString(Json.GetObject(obj, "o"), "id"));
            // A number is not a string, and a string is not a number.
            Assert.Null(Json.GetString(Json.GetObject(obj, "o"), "id"));
            // GetInt returns its default of 7 because the field holds a string rather than a
            // number.
            Assert.Equal(7, Json.GetInt(obj, "s", 7));
            Assert.Null(Json.GetNullableInt(obj, "missing"));
            // A null object is tolerated and gives null rather than throwing.
            Assert.Null(Json.GetNullableBool(null, "t"));
        }

        /// <summary>
        /// Each case is one way the text fails: empty input, content after the value, a missing
        /// value, an unclosed array, an unclosed string, and single-quoted keys.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1} x")]
        [InlineData("{\"a\":}")]
        [InlineData("[1,2")]
        [InlineData("\"open")]
        [InlineData("{'a':1}")]
        public void MalformedTextIsAFormatException(string text)
        {
            Assert.Throws<FormatException>(() => Json.Parse(text));
        }

        [Fact]
        public void RootThatIsNotAnObjectIsRefusedByParseObject()
        {
            Assert.Throws<FormatException>(() => Json.ParseObject("[1]"));
            Assert.Throws<FormatException>(() => Json.ParseObject(null));
        }

        [Fact]
        public void NumbersOutsideTheTargetRangeAreAbsent()
        {
            // 3e10 is beyond int range but fits a long, 12.9 gives 12 rather than 13 through
            // GetInt, and 1e300 is beyond even long, so it reads as absent.
            var obj = Json.ParseObject("{\"big\":3e10,\"frac\":12.9,\"huge\":1e300}");
            Assert.Null(Json.GetNullableInt(obj, "big"));
            Assert.Equal(30000000000L, Json.GetNullableLong(obj, "big"));
            Assert.Equal(12, Json.GetInt(obj, "frac", 0));
            Assert.Null(Json.GetNullableLong(obj, "huge"));
        }

        [Fact]
        public void SerializeWritesWhatParseReads()
        {
            // The text value mixes a quote, a backslash, a control character and a line separator,
            // all of which must survive the round trip. NaN has no JSON form and must come back as
            // null.
            var value = new Dictionary<string, object>
            {
                { "text", "a\"b\\c\u0001\u2028" },
                { "n", 42 },
                { "d", 0.5 },
                { "list", new List<object> { true, null, "x" } },
                { "nan", double.NaN },
            };
            string text = Json.Serialize(value);
            var back = Json.ParseObject(text);
            Assert.Equal("a\"b\\c\u0001\u2028", back["text"]);
            // The int 42 returns as the double 42.0 because parsing always yields doubles for
            // numbers.
            Assert.Equal(42.0, back["n"]);
            Assert.Equal(0.5, back["d"]);
            Assert.Equal(new object[] { true, null, "x" }, ((List<object>)back["list"]).ToArray());
            Assert.Null(back["nan"]);
            Assert.Equal("null", Json.Quote(null));
        }
    }
}
