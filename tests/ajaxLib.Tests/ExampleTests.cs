/*
 * Runs the README's example handlers against the shared test server and checks what comes back
 * over HTTP: templates taken from files or from a mapping's callback, drop-down rows, paged data
 * lists, filters saved in the session, command execution and the example page. Most tests call
 * example.ashx with a job and a code in the query string, then compare the text, status or headers
 * of the response. Rows are added through Db before a request, using unique or random values so
 * that rows left by other tests don't change the counts. Some tests make two requests and compare
 * them to show that the second answer came from a cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// The README's example (web/Global.asax, web/example.ashx, web/example.aspx) through the
    /// running server.
    /// </summary>
    [Collection("server")]
    public class ExampleTests
    {
        [Fact]
        public void TemplateIsCutBetweenTheMarkersMinifiedAndThenServedFromTheCache()
        {
            // The expected text is the hello template after cutting and minifying, served with an
            // HTML content type.
            var r1 = Server.Get("example.ashx?job=template&code=hello");
            Assert.Equal("<div class=\"hello\"><b>Hello</b></div>", r1.text);
            Assert.StartsWith("text/html", r1.headers["Content-Type"]);
            // The pause is longer than the one-second resolution of HTTP dates. A response stamped
            // again at serving time would show a different Last-Modified, so equal text and
            // headers show the second answer came from the cache.
            Thread.Sleep(1100);
            var r2 = Server.Get("example.ashx?job=template&code=hello");
            Assert.Equal(r1.text, r2.text);
            Assert.Equal(r1.headers["Last-Modified"], r2.headers["Last-Modified"]);
        }

        [Fact]
        public void TemplateNotModifiedSinceTheFileTimeAndUnknownCode()
        {
            // as a browser asks again: with the Last-Modified it was given
            string given = Server.Get("example.ashx?job=template&code=hello").headers["Last-Modified"];
            var r = Server.Send("GET", "example.ashx?job=template&code=hello", headers: new Dictionary<string, string> { { "If-Modified-Since", given } });
            Assert.Equal(304, r.status);
            // The file's own write time, in UTC and formatted with "r" as an RFC 1123 date (the
            // form HTTP date headers use), also counts as not modified.
            string since = File.GetLastWriteTime(Path.Combine(Server.WebDir, "template", "hello.html")).ToUniversalTime().ToString("r");
            r = Server.Send("GET", "example.ashx?job=template&code=hello", headers: new Dictionary<string, string> { { "If-Modified-Since", since } });
            Assert.Equal(304, r.status);
            // An unknown template code is answered with status 500.
            Assert.Equal(500, Server.Get("example.ashx?job=template&code=no-such").status);
        }

        [Fact]
        public void TemplateContentsByCodeComeFromTheMappingsCallback()
        {
            // Lay writes a handler into the web folder. The handler registers a mapping whose
            // ReadContents callback supplies the text, so no template file exists for this code.
            // The null check keeps the mapping from being added again if the handler runs more
            // than once.
            Server.Lay("t/tpl.ashx", "<%@ WebHandler Language=\"C#\" Class=\"TestTpl\" %>\n" +
                "// a template that its mapping's ReadContents gives, with no file, read by code\n" +
                "public class TestTpl : System.Web.IHttpHandler {\n" +
                "  public void ProcessRequest(System.Web.HttpContext c) {\n" +
                "    if (ajaxLib.TemplateHandler.GetMapItem(\"by_callback\") == null)\n" +
                "      ajaxLib.TemplateHandler.AddMap(new ajaxLib.TemplateMapping { code = \"by_callback\", ReadContents = () => \"<p>made</p>\" });\n" +
                "    c.Response.Write(ajaxLib.TemplateHandler.GetTemplateContentsByCode(new ajaxLib.TemplateRequestArgs(c, null)));\n" +
                "  }\n" +
                "  public bool IsReusable { get { return false; } }\n}\n");
            // The callback's text is written back unchanged for the code by_callback.
            Assert.Equal("<p>made</p>", Server.Get("t/tpl.ashx?code=by_callback").text);
        }

        [Fact]
        public void DropDownRowsComeFromTheProcedureThenFromTheCache()
        {
            // Adds one row with a unique code so that the cmd_cbo list cannot be empty.
            Db.AddCmd(Db.Unique("cbo_"));
            var first = JArray.Parse(Server.Get("example.ashx?job=cbo&code=cmd_cbo").text);
            Assert.NotEmpty(first);
            // The first row's id must be a real cmd_code in ajax_cmd, and its text must start with
            // that code followed by a space. COUNT(*) > 0 yields a boolean, which Convert turns
            // into 1 when true.
            string code = (string)first[0]["id"];
            Assert.Equal(1L, Convert.ToInt64(Db.Exec("SELECT COUNT(*) > 0 FROM ajax_cmd WHERE cmd_code = @p0", code)));
            Assert.StartsWith(code + " ", (string)first[0]["text"]);

            // A row added after the first request must not appear. The identical serialized array
            // and the missing code show that the rows came from the cache.
            string later = Db.Unique("cbo_");
            Db.AddCmd(later);
            var second = Server.Get("example.ashx?job=cbo&code=cmd_cbo").text;
            Assert.Equal(first.ToString(Newtonsoft.Json.Formatting.None), second);
            Assert.DoesNotContain(later, second);
        }

        [Fact]
        public void DropDownFixedListAndUnknownCode()
        {
            // yes_no is a fixed list: its ids are strings, and the order is yes, then no.
            Assert.Equal("[{\"id\":\"1\",\"text\":\"yes\"},{\"id\":\"0\",\"text\":\"no\"}]", Server.Get("example.ashx?job=cbo&code=yes_no").text);
            Assert.Equal(500, Server.Get("example.ashx?job=cbo&code=no-such").status);
        }

        [Fact]
        public void DataListPagesSortsAndCountsByTheTypedParam()
        {
            // The list is filtered by in_use, so a random value keeps this test's rows apart from
            // others in ajax_cmd.
            int in_use = new Random().Next(100000, 999999);
            // Rows are added out of order, and only dl_c gets 9, which comes back as its
            // module_id.
            foreach (var c in new[] { "dl_b", "dl_a", "dl_c" }) Db.AddCmd(c, "x" + c, in_use, c == "dl_c" ? 9 : 0);

            // Three rows at two per page give two pages. pg_idx=2 returns the page holding the
            // single remaining row, dl_c, reported as current_pg_idx 1.
            var p2 = JObject.Parse(Server.Get("example.ashx?job=list&code=cmd_list&in_use=" + in_use + "&sz=2&pg_idx=2").text);
            Assert.Equal(3, (int)p2["rec_count"]);
            Assert.Equal(2, (int)p2["pg_count"]);
            Assert.Equal(1, (int)p2["current_pg_idx"]);
            Assert.Equal("dl_c", (string)Assert.Single((JArray)p2["list"])["cmd_code"]);
            Assert.Equal(9, (int)p2["list"][0]["module_id"]);

            // With sort=cmd_axn and asc=0 the rows come back in descending order and is_asc is
            // false.
            var desc = JObject.Parse(Server.Get("example.ashx?job=list&code=cmd_list&in_use=" + in_use + "&sort=cmd_axn&asc=0").text);
            Assert.Equal(new[] { "dl_c", "dl_b", "dl_a" }, desc["list"].Select(n => (string)n["cmd_code"]));
            Assert.False((bool)desc["is_asc"]);

            // in_use=abc is not a number, and the list comes back with no rows rather than an
            // error.
            var none = JObject.Parse(Server.Get("example.ashx?job=list&code=cmd_list&in_use=abc").text);
            Assert.Equal(0, (int)none["rec_count"]);
        }

        [Fact]
        public void DataListTrimAndReducedFormat()
        {
            int in_use = new Random().Next(100000, 999999);
            Db.AddCmd("dl_t", "", in_use);
            // trim=1 returns a bare array holding only cmd_code and cmd_axn, and it keeps the
            // empty cmd_axn as an empty string.
            var trim = Server.Get("example.ashx?job=list&code=cmd_list&in_use=" + in_use + "&trim=1").text;
            Assert.Equal("[{\"cmd_code\":\"dl_t\",\"cmd_axn\":\"\"}]", trim);
            // reduce_fmt=1 leaves out current_pg_idx and module_id but keeps rec_count.
            var reduced = JObject.Parse(Server.Get("example.ashx?job=list&code=cmd_list&in_use=" + in_use + "&reduce_fmt=1&pg_idx=1").text);
            Assert.Null(reduced["current_pg_idx"]);
            Assert.Null(reduced["list"][0]["module_id"]);
            Assert.Equal(1, (int)reduced["rec_count"]);
        }

        [Fact]
        public void DataListFiltersAreSavedInTheSessionAndLoadedBack()
        {
            // The container carries the session cookie, so the three requests that pass it share
            // one session.
            var cookies = new CookieContainer();
            Assert.Equal("{}", Server.Get("example.ashx?job=filters&code=cmd_list", cookies).text);
            Server.Get("example.ashx?job=list&code=cmd_list&in_use=42", cookies);
            // Listing with in_use=42 saved that filter in the session, and it comes back as a
            // string. A request with no cookie gets a new session with no filters.
            Assert.Equal("{\"in_use\":\"42\"}", Server.Get("example.ashx?job=filters&code=cmd_list", cookies).text);
            Assert.Equal("{}", Server.Get("example.ashx?job=filters&code=cmd_list").text);
        }

        [Fact]
        public void ExecuteRunsACommandAndHonoursItsSecurityCheckpoint()
        {
            // the query service registers the built-in commands on its first request
            Server.Get("query.ashx?code=ping");
            // new-id answers ok, with a GUID as its data.
            var run = JObject.Parse(Server.Get("example.ashx?job=execute&code=new-id").text);
            Assert.Equal("ok", (string)run["msg"]);
            Guid g;
            Assert.True(Guid.TryParse((string)run["data"], out g));
            // The note command with axn=delete is refused with access_deny.
            Assert.Equal("{\"msg\":\"access_deny\"}", Server.Get("example.ashx?job=execute&code=note&axn=delete").text);
        }

        [Fact]
        public void TypedCommandBindsTheModel()
        {
            // The empty count and the null due are left out of the returned model, and result
            // echoes the axn.
            var r = Server.Query("{\"code\":\"note\",\"data\":{\"text\":\"hi\",\"count\":\"\",\"due\":null,\"axn\":\"save\"}}");
            Assert.Equal("ok", (string)r["msg"]);
            Assert.Equal("save", (string)r["result"]);
            Assert.Equal("{\"text\":\"hi\",\"axn\":\"save\"}", r["data"].ToString(Newtonsoft.Json.Formatting.None));
            // Missing text fails with its own message. A count that is not a number fails with a
            // message that mentions format.
            Assert.Equal("text cannot be blank", (string)Server.Query("{\"code\":\"note\",\"data\":{\"count\":3}}")["msg"]);
            Assert.Contains("format", (string)Server.Query("{\"code\":\"note\",\"data\":{\"text\":\"x\",\"count\":\"x\"}}")["msg"]);
        }

        [Fact]
        public void PageIncludesTheTableScript()
        {
            // The example page must reference the table script with exactly this tag.
            Assert.Contains("<script src=\"js/celestial.table.js\" type=\"text/javascript\"></script>", Server.Get("example.aspx").text);
        }
    }
}
