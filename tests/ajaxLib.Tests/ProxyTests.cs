/*
 * Exercises WebServiceProxyBase against query.ashx of the shared test server. It covers posting
 * requests and reading typed replies, sending the arguments in the URL, the Begin/End pair with a
 * user's session, and multipart file uploads. Proxy supplies the address through UrlFromConfig,
 * while plain WebServiceProxyBase instances are used where a URL is given directly. The upload
 * test also sends to a local HttpListener so that the raw multipart body can be checked.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using ajaxLib.WebServiceProxy;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// WebServiceProxyBase posting to query.ashx of the running server.
    /// </summary>
    [Collection("server")]
    public class ProxyTests
    {
        private class Proxy : WebServiceProxyBase
        {
            public override string UrlFromConfig() { return Server.BaseUrl + "query.ashx"; }
        }

        /// <summary>
        /// Target for the version reply's data; only v1 is checked.
        /// </summary>
        public class AppInfo
        {
            public string v1 { get; set; }
            public string v2 { get; set; }
        }

        [Fact]
        public void PostJsonGzippedAndReadTheReply()
        {
            // file-info succeeds, echoes its code and lists FILE_INFO_COUNT plus three entries.
            var r = new Proxy().PostToServer(new WebServiceProxyRequestArgs { code = "file-info" });
            Assert.True(r.IsResultOk());
            Assert.Equal("file-info", r.code);
            Assert.Equal(Server.FILE_INFO_COUNT + 3, ((JObject)r.GetListObject()).Count);

            var v = new Proxy().PostToServer(new WebServiceProxyRequestArgs { code = "version" });
            // version is not counted as ok and has no result, yet its data still deserializes, and
            // its list comes back null.
            Assert.False(v.IsResultOk());
            Assert.Null(v.GetResult());
            Assert.Equal("ajaxLib", v.DeserializeData<AppInfo>().v1);
            Assert.Null(v.DeserializeList<JArray>());

            // the example's typed command takes the model's own axn when none is passed
            var note = new Proxy().PostToServer(new WebServiceProxyRequestArgs { code = "note", data = new { text = "hi", axn = "keep" } });
            Assert.True(note.IsResultOk());
            Assert.Equal("keep", note.GetResult());

            // With only pass_through_args set, naming an unknown code, the reply's msg is failed.
            var failed = new Proxy().PostToServer(new WebServiceProxyRequestArgs { pass_through_args = "{\"code\":\"no-such\"}" });
            Assert.Equal("failed", failed.GetMsg());
        }

        [Fact]
        public void PostAsUrlSendsTheArgsInTheQueryString()
        {
            // PostAsURL puts the arguments in the query string of TargetUrl. With no user set, sid
            // is the empty Guid.
            var args = new WebServiceProxyRequestArgs { code = "new-id", PostAsURL = true, TargetUrl = Server.BaseUrl + "query.ashx" };
            Assert.Equal(Server.BaseUrl + "query.ashx?code=new-id&sid=" + Guid.Empty, args.ComposeURL());
            Guid g;
            Assert.True(Guid.TryParse(new WebServiceProxyBase().PostToServer(args).GetDataObject().ToString(), out g));
            // Without TargetUrl, ComposeURL throws a plain Exception, the exact type that
            // Assert.Throws requires.
            Assert.Throws<Exception>(() => new WebServiceProxyRequestArgs { code = "x" }.ComposeURL());
        }

        /// <summary>
        /// IWebUser needs only SessionID here, and a new User's SessionID is Guid.Empty.
        /// </summary>
        private class User : IWebUser
        {
            public Guid SessionID { get; set; }
        }

        [Fact]
        public void BeginAndEndPostToServerTakeTheUsersSession()
        {
            var p = new Proxy();
            p.SetCurrentUser(new User());
            // With an empty session both Begin calls throw, with or without a code, and so does
            // the constructor that takes such a user.
            Assert.Throws<WebServiceProxyException>(() => p.BeginPostToServer(null, null, null, new WebServiceProxyRequestArgs { code = "new-id" }));
            Assert.Throws<WebServiceProxyException>(() => p.BeginPostToServer(null, null, null, new WebServiceProxyRequestArgs()));
            Assert.Throws<WebServiceProxyException>(() => new WebServiceProxyBase(new User()));

            // With a real session the post runs. The wait is capped at 30 seconds, and the result
            // is read after End.
            p.SetCurrentUser(new User { SessionID = Guid.NewGuid() });
            var ar = p.BeginPostToServer(null, null, null, new WebServiceProxyRequestArgs { code = "file-info" });
            ar.AsyncWaitHandle.WaitOne(30000);
            p.EndPostToServer(ar);
            Assert.True(p.GetAsyncResult().IsResultOk());
        }

        [Fact]
        public void PostMultipleFilesToTheUrl()
        {
            // Lay returns the written file's path, and the same file is posted twice.
            string f = Server.Lay("t/upload.txt", "hello");
            string s = new WebServiceProxyBase().PostMultipleFiles(Server.BaseUrl + "query.ashx?code=new-id", new[] { f, f });
            Guid g;
            Assert.True(Guid.TryParse((string)JObject.Parse(s)["data"], out g));

            // the body as it is sent: each part's headers, and the closing boundary at its end
            var listener = new HttpListener();
            // The listener must be started on this fixed loopback port before the post is sent.
            listener.Prefixes.Add("http://127.0.0.1:8097/");
            listener.Start();
            try
            {
                // Accepts one request, reads its whole body, answers {} and hands back the content
                // type and the body.
                var got = Task.Run(() =>
                {
                    var c = listener.GetContext();
                    string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    c.Response.Close(Encoding.UTF8.GetBytes("{}"), false);
                    return new[] { c.Request.ContentType, body };
                });
                new WebServiceProxyBase().PostMultipleFiles("http://127.0.0.1:8097/", new[] { f, f });
                // The boundary is whatever follows boundary= in the content type, which starts 9
                // characters past the index of that text.
                string boundary = got.Result[0].Substring(got.Result[0].IndexOf("boundary=") + 9);
                // The body ends with the closing delimiter. Each part has a filename and an
                // octet-stream header before hello, and the first file's part is followed by the
                // next part's boundary.
                Assert.EndsWith("hello\r\n--" + boundary + "--\r\n", got.Result[1]);
                Assert.Contains("filename=\"upload.txt\"\r\nContent-Type: application/octet-stream\r\n\r\nhello\r\n--" + boundary + "\r\n", got.Result[1]);
            }
            finally
            {
                // Stops the listener even when an assertion fails, freeing the port.
                listener.Stop();
            }
        }
    }
}
