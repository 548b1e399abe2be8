/*
 * Runs the query handler and the static-file handler through the live server, using the shared
 * Server fixture. Each test sends one or more HTTP requests with Server.Get, Send or Query, then
 * checks the status, the headers and the JSON or raw body. Both classes join the "server"
 * collection, so xUnit builds one Server before any test here runs. That constructor lays down the
 * t/ files and config/minifyFile.json that these tests rely on. xUnit also runs the collection's
 * tests one after another rather than in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// query.ashx through the running server: where the args come from, replies, the built-in
    /// commands and CORS.
    /// </summary>
    [Collection("server")]
    public class QueryServiceTests
    {
        [Fact]
        public void PingFromTheQueryStringGivesServerTimeWithoutOk()
        {
            // A GET with the command in the query string and no body.
            var r = Server.Get("query.ashx?code=ping");
            Assert.Equal("application/json", r.headers["Content-Type"]);
            var j = r.json;
            // The JObject indexer returns null only when the key is absent, so this checks that a
            // ping reply has no msg property at all.
            Assert.Null(j["msg"]);
            // The cast parses the data token as a DateTime. Five minutes leaves room for clock
            // skew between the two machines and for a slow response.
            Assert.True(Math.Abs((DateTime.Now - (DateTime)j["data"]).TotalMinutes) < 5);
        }

        [Fact]
        public void ArgsFromJsonFormAndGzipBodies()
        {
            Guid g;
            // Query posts the raw JSON text as an application/json body.
            Assert.True(Guid.TryParse((string)Server.Query("{\"code\":\"new-id\"}")["data"], out g));

            var form = Server.Send("POST", "query.ashx", Encoding.UTF8.GetBytes("code=new-id&x=1"), "application/x-www-form-urlencoded");
            Assert.True(Guid.TryParse((string)form.json["data"], out g));
            // A form body with no '&' separator still has its single field read.
            var one_field = Server.Send("POST", "query.ashx", Encoding.UTF8.GetBytes("code=new-id"), "application/x-www-form-urlencoded");
            Assert.True(Guid.TryParse((string)one_field.json["data"], out g));

            var ms = new MemoryStream();
            // GZip writes the compressed JSON into ms. ToArray copies every byte whatever the
            // stream position is.
            HelperFunc.GZip(ms, "{\"code\":\"new-id\"}");
            // The Content-Encoding header tells the server to inflate the body before parsing it.
            var gz = Server.Send("POST", "query.ashx", ms.ToArray(), "application/json",
                new Dictionary<string, string> { { "Content-Encoding", "gzip" } });
            Assert.True(Guid.TryParse((string)gz.json["data"], out g));
        }

        [Fact]
        public void MissingOrUnknownCodeFails()
        {
            // A request with no code at all fails with the same msg as an unknown code.
            Assert.Equal("failed", (string)Server.Get("query.ashx").json["msg"]);
            Assert.Equal("failed", (string)Server.Query("{\"code\":\"no-such-command\"}")["msg"]);
        }

        [Fact]
        public void VersionNamesTheMainDll()
        {
            var data = Server.Get("query.ashx?code=version").json["data"];
            Assert.Equal("ajaxLib", (string)data["v1"]);
            Assert.StartsWith("4.0.0", (string)data["v2"]);
        }

        [Fact]
        public void FileInfoListsEachFileTimeAndALongReplyIsGzippedWhenAccepted()
        {
            // Without Accept-Encoding the reply comes back uncompressed, even when it is long.
            var plain = Server.Get("query.ashx?code=file-info");
            Assert.Null(plain.headers["Content-Encoding"]);
            var j = plain.json;
            Assert.Equal("ok", (string)j["msg"]);
            // The server lists each file's local write time as "yyyy-MM-dd HH:mm:ss". Server.Lay
            // leaves unchanged files alone, so this time stays stable between runs.
            string when = File.GetLastWriteTime(Path.Combine(Server.WebDir, "t", "reg.css")).ToString("yyyy-MM-dd HH:mm:ss");
            Assert.Equal(when, (string)j["list"]["reg.css"]);
            // The count is 60 generated f-files plus reg.js, reg.css and reg.html, which gives 63.
            // These match the entries Server writes into minifyFile.json.
            Assert.Equal(Server.FILE_INFO_COUNT + 3, ((JObject)j["list"]).Count);
            Assert.True(plain.text.Length > 1400);

            var gz = Server.Send("GET", "query.ashx?code=file-info", headers: new Dictionary<string, string> { { "Accept-Encoding", "gzip" } });
            Assert.Equal("gzip", gz.headers["Content-Encoding"]);
            // Decompressing the gzipped body must give exactly the plain reply text.
            Assert.Equal(plain.text, HelperFunc.GUnZipToString(new MemoryStream(gz.body)));

            var shortReply = Server.Send("GET", "query.ashx?code=ping", headers: new Dictionary<string, string> { { "Accept-Encoding", "gzip" } });
            Assert.Null(shortReply.headers["Content-Encoding"]);
        }

        [Fact]
        public void AResponseInstructionIsWrittenAsIs()
        {
            // The laid-down WebHandler registers a "raw" command when it is requested. The
            // GetMapItem check stops repeated requests from adding it twice. The command's data is
            // an IResponseInstruction whose contents echo the axn value.
            Server.Lay("t/raw.ashx", "<%@ WebHandler Language=\"C#\" Class=\"TestRaw\" %>\n" +
                "// registers a command whose data is an IResponseInstruction\n" +
                "public class TestRaw : System.Web.IHttpHandler {\n" +
                "  public class Raw : ajaxLib.IResponseInstruction { public string response_type { get; set; } public string contents { get; set; } }\n" +
                "  public class RawCmd : ajaxLib.CommandMapping {\n" +
                "    public override void Execute(ajaxLib.CommandRequestArgs args) {\n" +
                "      args.result.data = new Raw { response_type = \"text/plain\", contents = \"raw \" + args.GetAxn() };\n" +
                "    }\n" +
                "  }\n" +
                "  public void ProcessRequest(System.Web.HttpContext c) {\n" +
                "    if (ajaxLib.CommandHandler.GetMapItem(\"raw\") == null) ajaxLib.CommandHandler.AddMap(new RawCmd { code = \"raw\" });\n" +
                "  }\n" +
                "  public bool IsReusable { get { return false; } }\n}\n");
            Assert.Equal(200, Server.Get("t/raw.ashx").status);
            var r = Server.Get("query.ashx?code=raw&axn=x");
            // The reply body is the contents string alone, with no JSON wrapper around it.
            Assert.Equal("raw x", r.text);
            // StartsWith allows for a charset suffix on the content type.
            Assert.StartsWith("text/plain", r.headers["Content-Type"]);
        }

        [Fact]
        public void PreflightGetsTheCrossDomainHeaders()
        {
            // A CORS preflight carries an Origin and a requested header but no body.
            var r = Server.Send("OPTIONS", "query.ashx", headers: new Dictionary<string, string>
                { { "Origin", "http://other.test" }, { "Access-Control-Request-Headers", "X-Custom" } });
            Assert.Equal(200, r.status);
            // Both the origin and the requested header are echoed back as sent, not replaced by a
            // wildcard.
            Assert.Equal("http://other.test", r.headers["Access-Control-Allow-Origin"]);
            Assert.Equal("X-Custom", r.headers["Access-Control-Allow-Headers"]);
            Assert.Contains("POST", r.headers["Access-Control-Allow-Methods"]);
        }
    }

    /// <summary>
    /// Static files through MinifyFileHandlerBase.
    /// </summary>
    [Collection("server")]
    public class MinifyFileTests
    {
        [Fact]
        public void RegisteredFilesAreMinifiedPerType()
        {
            // Files listed in minifyFile.json are minified by their extension. Comment lines and
            // indentation go, and a closing brace joins the line before it.
            var js = Server.Get("t/reg.js");
            Assert.Equal("function f() {\nreturn 1;}\n", js.text);
            Assert.StartsWith("text/javascript", js.headers["Content-Type"]);
            var css = Server.Get("t/reg.css");
            Assert.Equal("a {color:red;}\n", css.text);
            Assert.StartsWith("text/css", css.headers["Content-Type"]);
            var html = Server.Get("t/reg.html");
            Assert.Equal("<div><p>x</p></div>", html.text);
            Assert.StartsWith("text/html", html.headers["Content-Type"]);
        }

        [Fact]
        public void UnregisteredFileIsSentAsRead()
        {
            // plain.js is not listed in minifyFile.json, so its comment line is kept and the file
            // comes back exactly as on disk.
            Assert.Equal("// kept\nvar x = 1;\n", Server.Get("t/plain.js").text);
        }

        [Fact]
        public void NotModifiedSinceAndMissingFile()
        {
            string f = Path.Combine(Server.WebDir, "t", "reg.css");
            // The "r" format is the RFC 1123 form in UTC. Send turns this header into
            // HttpWebRequest.IfModifiedSince.
            string since = File.GetLastWriteTime(f).ToUniversalTime().ToString("r");
            var r = Server.Send("GET", "t/reg.css", headers: new Dictionary<string, string> { { "If-Modified-Since", since } });
            // When the time equals the file's write time, the server replies 304 with an empty
            // body. A time one hour older gets the full 200 reply.
            Assert.Equal(304, r.status);
            Assert.Empty(r.body);
            var older = File.GetLastWriteTime(f).AddHours(-1).ToUniversalTime().ToString("r");
            Assert.Equal(200, Server.Send("GET", "t/reg.css", headers: new Dictionary<string, string> { { "If-Modified-Since", older } }).status);
            // A file that does not exist gives 404.
            Assert.Equal(404, Server.Get("t/none.js").status);
        }
    }
}
