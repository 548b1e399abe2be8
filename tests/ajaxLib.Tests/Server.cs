/*
 * Provides the shared fixture for the server tests. xUnit builds one Server for the "server"
 * collection, and its constructor writes the web files those tests read. The static Send method
 * sends each HTTP request to BaseUrl and wraps the reply, and Get and Query are shorthands for it.
 * The same relative path names a file under WebDir and a URL under BaseUrl.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ajaxLib.Tests
{
    /// <summary>
    /// Talks to the back end that scripts/start runs (setting base_url) and lays down the files
    /// that the server tests read under web/t/ and web/config/.
    /// </summary>
    public class Server
    {
        /// <summary>
        /// Paths are appended to this value directly, so it must end with a '/'.
        /// </summary>
        public static readonly string BaseUrl = ConfigurationManager.AppSettings["base_url"];
        /// <summary>
        /// Static initializers run in textual order, so WebDir is set before any Lay call uses it.
        /// </summary>
        public static readonly string WebDir = FindWebDir();
        /// <summary>
        /// Sixty extra files make the file-info reply long enough to be gzipped.
        /// </summary>
        public const int FILE_INFO_COUNT = 60;

        public Server()
        {
            var names = new List<string>();
            Lay("t/reg.js", "// c\nfunction f() {\n  return 1;\n}\n");
            Lay("t/reg.css", "a {\n  color: red;\n}\n");
            Lay("t/reg.html", "<!-- c -->\n<div>\n  <p>x</p>\n</div>\n");
            Lay("t/plain.js", "// kept\nvar x = 1;\n");
            for (int i = 0; i < FILE_INFO_COUNT; i++)
            {
                Lay("t/f" + i + ".js", "var f" + i + ";\n");
                // The "~/" path is relative to the web application root.
                names.Add("{'code':'f" + i + "','file_name':'~/t/f" + i + ".js'}");
            }
            names.Add("{'code':'reg.js','file_name':'~/t/reg.js'}");
            names.Add("{'code':'reg.css','file_name':'~/t/reg.css'}");
            names.Add("{'code':'reg.html','file_name':'~/t/reg.html'}");
            // plain.js is left out of this list, so it is served unminified.
            Lay("config/minifyFile.json", "{'remarks':'laid down by the tests','files':[" + string.Join(",", names) + "]}");
        }

        /// <summary>
        /// Walks up from the test binary's directory until it finds a folder holding
        /// web/Web.config.
        /// </summary>
        private static string FindWebDir()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "web", "Web.config")))
            {
                d = d.Parent;
            }
            return Path.Combine(d.FullName, "web");
        }

        /// <summary>
        /// Writes the file unless it already holds that text, so that its time stays put.
        /// </summary>
        public static string Lay(string name, string text)
        {
            string f = Path.Combine(WebDir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            // Rewriting only changed files keeps each last-write time the same across runs. The
            // file-info and If-Modified-Since tests depend on that.
            if (!File.Exists(f) || File.ReadAllText(f) != text)
            {
                File.WriteAllText(f, text);
            }
            return f;
        }

        public class Reply
        {
            public int status;
            public WebHeaderCollection headers;
            public byte[] body;
            /// <summary>
            /// text and json decode the body again on each access. json throws if the body is not a
            /// JSON object.
            /// </summary>
            public string text { get { return Encoding.UTF8.GetString(body); } }
            public JObject json { get { return JObject.Parse(text); } }
        }

        public static Reply Send(string method, string path, byte[] body = null, string content_type = null,
            Dictionary<string, string> headers = null, CookieContainer cookies = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
            req.Method = method;
            // A null container sends no cookies.
            req.CookieContainer = cookies;
            if (content_type != null) req.ContentType = content_type;
            if (headers != null)
            {
                foreach (var h in headers)
                {
                    // HttpWebRequest rejects If-Modified-Since in Headers, so it has to be set
                    // through the typed property.
                    if (h.Key == "If-Modified-Since") req.IfModifiedSince = DateTime.Parse(h.Value);
                    else req.Headers[h.Key] = h.Value;
                }
            }
            if (body != null)
            {
                // The body is written before GetResponse, which sends the request.
                using (var s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                // HttpWebRequest throws for statuses such as 304 and 404. The filter keeps that
                // response so tests can check its status, while failures with no response still
                // throw.
                resp = (HttpWebResponse)ex.Response;
            }
            using (resp)
            using (var ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                // The WebHeaderCollection indexer returns null for a missing header, which the
                // Assert.Null checks rely on.
                return new Reply { status = (int)resp.StatusCode, headers = resp.Headers, body = ms.ToArray() };
            }
        }

        public static Reply Get(string path, CookieContainer cookies = null) { return Send("GET", path, cookies: cookies); }

        public static JObject Query(string json, CookieContainer cookies = null)
        {
            return Send("POST", "query.ashx", Encoding.UTF8.GetBytes(json), "application/json", cookies: cookies).json;
        }
    }

    /// <summary>
    /// Binds the collection name to the Server fixture.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<Server> { }
}
