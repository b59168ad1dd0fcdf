/*
 * Checks Json.Parse on nesting, escapes, numbers and malformed text, then checks that each
 * JsonAccessor getter falls back instead of throwing on missing keys, wrong types and a null
 * dictionary.
 */
using System;
using System.Collections.Generic;
using DraleNix;
using Xunit;

namespace DraleNix.Tests
{
    // Json.Parse 与 JsonAccessor：打印/出图两条路都靠它们读任务
    public class JsonTests
    {
        static Dictionary<string, object> Obj(string json)
        {
            // The cast throws if the top-level value is not an object, so only objects are passed
            // in.
            return (Dictionary<string, object>)Json.Parse(json);
        }

        [Fact]
        public void NestingAndEscapes()
        {
            Dictionary<string, object> job = Obj(" {\"labels\":[{\"els\":[{\"txt\":\"a\\\"b\\\\c\\/d\\n\\t\\u8272\\u5361\"}, []]}], \"o\":{}, \"n\":null} ");
            List<object> labels = (List<object>)job["labels"];
            List<object> els = (List<object>)((Dictionary<string, object>)labels[0])["els"];
            Assert.Equal("a\"b\\c/d\n\t色卡", ((Dictionary<string, object>)els[0])["txt"]);
            Assert.Empty((List<object>)els[1]);
            Assert.Empty((Dictionary<string, object>)job["o"]);
            Assert.True(job.ContainsKey("n"));
            Assert.Null(job["n"]);
        }

        [Fact]
        public void NumbersAndLiterals()
        {
            List<object> a = (List<object>)Json.Parse("[0, -12, 3.25, 1e2, -2.5E-1, true, false]");
            // Every number is a double, so 0 is written as 0.0: Equal compares boxed values, and a
            // boxed int would not equal a boxed double.
            Assert.Equal(new object[] { 0.0, -12.0, 3.25, 100.0, -0.25, true, false }, a.ToArray());
            // 不是对象也照样返回，由调用方判断
            Assert.Equal("x", Json.Parse("\"x\""));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{\"w\":50")]
        [InlineData("{\"w\" 50}")]
        [InlineData("{w:50}")]
        [InlineData("[1 2]")]
        [InlineData("\"abc")]
        [InlineData("\"\\q\"")]
        [InlineData("\"\\u12\"")]
        [InlineData("tru")]
        [InlineData("{} x")]
        [InlineData("1.2.3")]
        public void BadInputThrowsWithMessage(string json)
        {
            Exception e = Assert.ThrowsAny<Exception>(delegate { Json.Parse(json); });
            Assert.False(string.IsNullOrEmpty(e.Message));
        }

        [Fact]
        public void AccessorsOnMissingKeysAndWrongTypes()
        {
            Dictionary<string, object> d = Obj("{\"s\":\"12.5\",\"n\":3.5,\"z\":0,\"t\":true,\"f\":false,\"nul\":null,\"l\":[1],\"o\":{},\"bad\":\"abc\"}");

            Assert.Single(JsonAccessor.GetList(d, "l"));
            Assert.Null(JsonAccessor.GetList(d, "o"));
            Assert.Null(JsonAccessor.GetList(d, "none"));
            Assert.Null(JsonAccessor.GetList(null, "l"));

            Assert.Equal("12.5", JsonAccessor.GetString(d, "s"));
            Assert.Equal("3.5", JsonAccessor.GetString(d, "n"));
            Assert.Equal("", JsonAccessor.GetString(d, "nul"));
            Assert.Equal("", JsonAccessor.GetString(d, "none"));
            Assert.Equal("", JsonAccessor.GetString(null, "s"));

            Assert.Equal(3.5f, JsonAccessor.GetFloat(d, "n", 7));
            Assert.Equal(12.5f, JsonAccessor.GetFloat(d, "s", 7));
            Assert.Equal(7f, JsonAccessor.GetFloat(d, "bad", 7));
            // GetFloat does not treat a bool as a number, so true falls back to 7.
            Assert.Equal(7f, JsonAccessor.GetFloat(d, "t", 7));
            Assert.Equal(7f, JsonAccessor.GetFloat(d, "none", 7));
            Assert.Equal(7f, JsonAccessor.GetFloat(null, "n", 7));

            Assert.True(JsonAccessor.GetBool(d, "t"));
            Assert.True(JsonAccessor.GetBool(d, "n"));
            Assert.False(JsonAccessor.GetBool(d, "f"));
            Assert.False(JsonAccessor.GetBool(d, "z"));
            // A numeric-looking string still reads as false.
            Assert.False(JsonAccessor.GetBool(d, "s"));
            Assert.False(JsonAccessor.GetBool(d, "none"));
        }
    }
}
