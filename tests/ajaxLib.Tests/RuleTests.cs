/*
 * Checks CMinifier, the HelperFunc JSON and gzip helpers, and NullToDefaultConverter directly,
 * without the server. Each test feeds in a literal input and compares the exact output string, so
 * the expected strings record the rules. They show which comments are dropped, how lines are
 * joined, and how nulls and defaults are read and written.
 */
using System;
using ajaxLib.Common;
using ajaxLib.QueryService;
using Newtonsoft.Json;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// Rules that need no server: the minifier and the JSON null/default converter.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void CssDropsCommentsAndBlankLinesAndBreaksAfterClosingBrace()
        {
            var m = new CMinifier();
            string css = "/* head */\na {\n  color: red;\n  margin: 0; /* m */\n  /* p */ padding: 0;\n}\n/* multi\n still comment\n*/\n\nb { x: 1 }\n// line\n";
            // Whole-line comments, the multi-line block and blank lines all vanish, and comments
            // sharing a line with code stay. The space after ':' goes. Lines inside a block are
            // joined, and a newline follows each closing brace.
            Assert.Equal("a {color:red;margin:0; /* m *//* p */ padding:0;}\nb { x:1 }\n", m.MinifyContents(css, MinifyContentTypeEnum.CSS));
            // The warning number is the zero-based index of the "b { x: 1 }" input line, whose
            // declaration has no ';'.
            Assert.Contains("@@ missing ';' symbol at line #10", m.GetStatus());
        }

        [Fact]
        public void HtmlDropsCommentBlocksAndJoinsLines()
        {
            string html = "<!-- one -->\n<div>\n  <p>x</p>\n  <b>y</b> <!-- y -->\n<!-- z --> <i>z</i>\n<!-- multi\nline -->\n</div>\n";
            // Comments on lines of their own, including the multi-line block, are dropped, while
            // comments next to markup stay. Each line is trimmed and then joined to the next with
            // no separator.
            Assert.Equal("<div><p>x</p><b>y</b> <!-- y --><!-- z --> <i>z</i></div>", new CMinifier().MinifyContents(html, MinifyContentTypeEnum.HTML));
        }

        [Fact]
        public void JsJoinsALineWithTheClosingBraceThatFollows()
        {
            // JS keeps one statement per line. A line is joined only to a following line that
            // starts with '}', which gives "x = 1;}" and "y++;});".
            string js = "// c\nfunction f() {\n  x = 1;\n}\n/* a\n b */\nvar y = 2;\ny = 3; /* three */\n/* four */ y = 4;\ng(function () {\n  y++;\n});\n";
            Assert.Equal("function f() {\nx = 1;}\nvar y = 2;\ny = 3; /* three */\n/* four */ y = 4;\ng(function () {\ny++;});\n",
                new CMinifier().MinifyContents(js, MinifyContentTypeEnum.JS));
        }

        [Fact]
        public void UnknownTypeIsMinifiedAsMarkupAndEmptyGivesEmpty()
        {
            var m = new CMinifier();
            // UKNOWN follows the HTML rules: lines are joined, and "// kept" is not treated as a
            // comment.
            Assert.Equal("<a>x</a>// kept", m.MinifyContents("<!-- c -->\n<a>x</a>\n// kept\n", MinifyContentTypeEnum.UKNOWN));
            Assert.Equal(string.Empty, m.MinifyContents(null, MinifyContentTypeEnum.JS));
        }

        [Fact]
        public void JsonAndGzipHelpersRoundTrip()
        {
            var m = HelperFunc.Deserialize<Model>(HelperFunc.Serialize(new Model { i = 4, m = 2.5m }));
            Assert.Equal(4, m.i);
            Assert.Equal(2.5m, m.m);
            // A null int and an empty Guid string read as defaults instead of throwing.
            Assert.Equal(0, HelperFunc.Deserialize<Model>("{\"i\":null,\"g\":\"\"}").i);
            // Properties holding their default value are left out, so only i remains.
            Assert.Equal("{\"i\":4}", HelperFunc.ToJSONString(new Model { i = 4 }));
            Assert.Equal(3, (int)HelperFunc.FromJSON("{\"a\":3}")["a"]);
            // FromJSON returns null both for an array and for text that does not parse.
            Assert.Null(HelperFunc.FromJSON("[1]"));
            Assert.Null(HelperFunc.FromJSON("not json"));

            var ms = new System.IO.MemoryStream();
            // The non-ASCII character checks that the text encoding survives the round trip.
            HelperFunc.GZip(ms, "h\u00e9llo");
            // 0x1f is the first byte of the gzip header.
            Assert.Equal(0x1f, ms.ToArray()[0]);
            // GZip leaves the stream at its end, so it is rewound before reading.
            ms.Position = 0;
            Assert.Equal("h\u00e9llo", HelperFunc.GUnZipToString(ms));
        }

        /// <summary>
        /// One property for each of the DateTime, Guid, int and decimal cases the converter is
        /// tested on.
        /// </summary>
        public class Model
        {
            public DateTime d { get; set; }
            public Guid g { get; set; }
            public int i { get; set; }
            public decimal m { get; set; }
        }

        [Fact]
        public void NullToDefaultReadsNullAndEmptyAsDefaults()
        {
            // A null date, an empty Guid and an empty int read as MinValue, Guid.Empty and 0.
            var o = JsonConvert.DeserializeObject<Model>("{\"d\":null,\"g\":\"\",\"i\":\"\",\"m\":1.5}", new NullToDefaultConverter());
            Assert.Equal(DateTime.MinValue, o.d);
            Assert.Equal(Guid.Empty, o.g);
            Assert.Equal(0, o.i);
            Assert.Equal(1.5m, o.m);
            // A quoted number is parsed into the int.
            o = JsonConvert.DeserializeObject<Model>("{\"i\":\"7\",\"g\":\"5ca9724c-fb42-44db-82cc-58a6c56a2232\"}", new NullToDefaultConverter());
            Assert.Equal(7, o.i);
            Assert.Equal(new Guid("5ca9724c-fb42-44db-82cc-58a6c56a2232"), o.g);
        }

        [Fact]
        public void NullToDefaultWritesDefaultDateAndGuidAsNull()
        {
            string s = JsonConvert.SerializeObject(new Model { i = 0 }, new NullToDefaultConverter());
            // On writing, a default DateTime or Guid becomes null, but a zero int and a zero
            // decimal stay numbers.
            Assert.Equal("{\"d\":null,\"g\":null,\"i\":0,\"m\":0.0}", s);
            s = JsonConvert.SerializeObject(new Model { d = new DateTime(2024, 3, 5), i = 3 }, new NullToDefaultConverter());
            // A set date is written without an offset. StartsWith skips the decimal and the end of
            // the object.
            Assert.StartsWith("{\"d\":\"2024-03-05T00:00:00\",\"g\":null,\"i\":3", s);
        }
    }
}
