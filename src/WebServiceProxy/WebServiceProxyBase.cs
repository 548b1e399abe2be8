using System;
using System.Net;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Celestial.Common;

namespace ajaxLib.WebServiceProxy
{
    [Serializable]
    public class WebServiceProxyBase
    {
        public const string AGENT_NAME = "allario WebServiceProxy";

        public const string CONTENT_TYPE_HTML = "text/html";
        public const string CONTENT_TYPE_TEXT = "text/plain";
        public const string CONTENT_TYPE_JSON = "application/json";

        protected IWebUser _iuser;

        private HttpWebRequest async_request;
        private WebServiceProxyRequestArgs async_args;
        private WebServiceProxyResponse async_result;

        private static bool? _debug_query;
        private static bool? _gzip_enable;

        public WebServiceProxyBase()
        {

        }

        public WebServiceProxyBase(IWebUser user)
        {
            System.Diagnostics.Debug.Assert(user != null, "'user' param cannot be null");
            if (user == null)
            {
                throw new WebServiceProxyException("'user' param cannot be null");
            }
            if (user.SessionID == Guid.Empty)
            {
                throw new WebServiceProxyException("Invalid session ID");
            }

            _iuser = user;
        }

        public void SetCurrentUser(IWebUser u)
        {
            _iuser = u;
        }

        public virtual string UrlFromConfig()
        {
            return string.Empty;
        }

        public static int Timeout()
        {
            string timeout_str = System.Configuration.ConfigurationManager.AppSettings["ws_timeout"];
            if (string.IsNullOrEmpty(timeout_str))
            {
                timeout_str = "30000";
            }
            int i32;
            if (int.TryParse(timeout_str, out i32))
            {
                return i32;
            }

            return 30000;
        }

        public WebServiceProxyResponse PostToServer(WebServiceProxyRequestArgs args)
        {
            System.Diagnostics.Debug.Assert(args != null, "args cannot be null");
            if (args == null)
            {
                throw new WebServiceProxyException("args cannot be null");
            }

            if (string.IsNullOrEmpty(args.TargetUrl))
            {
                args.TargetUrl = UrlFromConfig();
            }
            System.Diagnostics.Debug.Assert(string.IsNullOrEmpty(args.TargetUrl) == false);
            if (string.IsNullOrEmpty(args.TargetUrl))
            {
                throw new ArgumentNullException("'args.TargetUrl' OR UrlFromConfig() must return a valid URL");
            }

            HttpWebRequest req;
            if (args.PostAsURL)
            {
                string url = args.ComposeURL();
                if (IsDebugQuery())
                {
                    CLogEx.AppendAuditLog("web query=> url=" + url.ToStr());
                }

                req = (HttpWebRequest)WebRequest.Create(url);
                if (args.Cookies != null)
                {
                    req.CookieContainer = args.Cookies;
                }

                req.ContentType = CONTENT_TYPE_TEXT;
                req.Method = "POST";
                req.ContentLength = 0;
                req.UserAgent = AGENT_NAME;
                req.Timeout = Timeout();
            }
            else
            {
                var pt_args_s = string.Empty;
                if (string.IsNullOrEmpty(args.pass_through_args))
                {
                    pt_args_s = Newtonsoft.Json.JsonConvert.SerializeObject(args,
                        formatting: Newtonsoft.Json.Formatting.None,
                        settings: new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                            DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore,
                        });
                }
                else
                {
                    //merge: {"key0":"value0","key1":"value1"} + {"sid":"SID"} = {"key0":"value0","key1":"value1","sid":"SID"}
                    var json_obj = Newtonsoft.Json.Linq.JObject.Parse(args.pass_through_args);
                    json_obj["sid"] = args.sid;
                    pt_args_s = json_obj.ToString();
                }

                if (IsDebugQuery())
                {
                    CLogEx.AppendAuditLog("web query=> json_data=" + pt_args_s.ToStr());
                }

                req = (HttpWebRequest)WebRequest.Create(args.TargetUrl);
                if (args.Cookies != null)
                {
                    req.CookieContainer = args.Cookies;
                }

                req.ContentType = CONTENT_TYPE_JSON;
                req.Method = "POST";
                req.UserAgent = AGENT_NAME;
                req.Timeout = Timeout();
                if (IsGZipEnable())
                {
                    req.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");
                    req.Headers.Add("Content-Encoding", "gzip");
                    HelperFunc.GZip(req.GetRequestStream(), pt_args_s);
                }
                else
                {
                    using (var stream = new StreamWriter(req.GetRequestStream()))
                    {
                        stream.Write(pt_args_s);
                    }
                }
            }

            using (var resp = req.GetResponse())
            {
                string s;
                string content_encoding = resp.Headers["Content-Encoding"].ToStr();
                var r = new WebServiceProxyResponse(args);

                //http://hc.apache.org/httpcomponents-client-ga/examples.html
                if (content_encoding.ToLower().Contains("gzip"))
                {
                    s = HelperFunc.GUnZipToString(resp.GetResponseStream());
                }
                else
                {

                    using (var stream = new StreamReader(resp.GetResponseStream()))
                    {
                        s = stream.ReadToEnd();
                    }
                }
                r.ParseJson(s);
                return r;
            }
        }

        #region Async Functions
        public IAsyncResult BeginPostToServer(object sender, EventArgs e, AsyncCallback cb, Object state)
        {
            async_args = state as WebServiceProxyRequestArgs;
            System.Diagnostics.Debug.Assert(async_args != null, "args cannot be null");
            System.Diagnostics.Debug.Assert(!string.IsNullOrEmpty(async_args.code) ||
                                            !string.IsNullOrEmpty(async_args.pass_through_args), "either args.code or args.pass_through_args cannot be blank");
            if (async_args == null)
            {
                throw new WebServiceProxyException("args cannot be null");
            }
            if (string.IsNullOrEmpty(async_args.code) && string.IsNullOrEmpty(async_args.pass_through_args))
            {
                throw new WebServiceProxyException("either args.code or args.pass_through_args cannot be blank");
            }

            if (async_args.sid == Guid.Empty)
            {
                if (async_args.SkipCheckingSessionID == false)
                {
                    async_args.sid = this._iuser.SessionID;
                    if (async_args.sid == Guid.Empty)
                    {
                        throw new WebServiceProxyException("args.sid cannot be blank");
                    }
                }
            }

            if ((async_args.is_encoded == null) ||
                (async_args.is_encoded.HasValue == false))
            {
                async_args.is_encoded = 0;
            }

            if (string.IsNullOrEmpty(async_args.TargetUrl))
            {
                async_args.TargetUrl = UrlFromConfig();
            }

            System.Diagnostics.Debug.Assert(string.IsNullOrEmpty(async_args.TargetUrl) == false);
            if (string.IsNullOrEmpty(async_args.TargetUrl))
            {
                throw new ArgumentNullException("'args.TargetUrl' OR UrlFromConfig() must return a valid URL");
            }

            if (async_args.PostAsURL)
            {
                string url = async_args.ComposeURL();
                if (IsDebugQuery())
                {
                    CLogEx.AppendAuditLog("web query=> url=" + url.ToStr());
                }

                async_request = (HttpWebRequest)WebRequest.Create(url);
                if (async_args.Cookies != null)
                {
                    async_request.CookieContainer = async_args.Cookies;
                }

                async_request.ContentType = CONTENT_TYPE_TEXT;
                async_request.Method = "POST";
                async_request.ContentLength = 0;
                async_request.UserAgent = AGENT_NAME;
                async_request.Timeout = Timeout();
            }
            else
            {
                var pt_args_s = string.Empty;
                if (string.IsNullOrEmpty(async_args.pass_through_args))
                {
                    pt_args_s = Newtonsoft.Json.JsonConvert.SerializeObject(async_args,
                        formatting: Newtonsoft.Json.Formatting.None,
                        settings: new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                            DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
                        });
                }
                else
                {
                    //merge: {"key0":"value0","key1":"value1"} + {"sid":"SID"} = {"key0":"value0","key1":"value1","sid":"SID"}
                    var json_obj = Newtonsoft.Json.Linq.JObject.Parse(async_args.pass_through_args);
                    json_obj["sid"] = async_args.sid;
                    pt_args_s = json_obj.ToString();
                }

                if (IsDebugQuery())
                {
                    CLogEx.AppendAuditLog("web query=> json_data=" + pt_args_s.ToStr());
                }

                async_request = (HttpWebRequest)WebRequest.Create(async_args.TargetUrl);
                if (async_args.Cookies != null)
                {
                    async_request.CookieContainer = async_args.Cookies;
                }

                async_request.ContentType = CONTENT_TYPE_JSON;
                async_request.Method = "POST";
                async_request.UserAgent = AGENT_NAME;
                async_request.Timeout = Timeout();

                if (IsGZipEnable())
                {
                    async_request.Headers.Add(HttpRequestHeader.AcceptEncoding, "gzip");
                    async_request.Headers.Add("Content-Encoding", "gzip");
                    HelperFunc.GZip(async_request.GetRequestStream(), pt_args_s);
                }
                else
                {
                    using (var stream = new StreamWriter(async_request.GetRequestStream()))
                    {
                        stream.Write(pt_args_s);
                    }
                }
            }

            return async_request.BeginGetResponse(cb, async_args);
        }

        public void EndPostToServer(IAsyncResult ar)
        {
            using (var resp = async_request.EndGetResponse(ar))
            {
                string s;
                string content_encoding = resp.Headers["Content-Encoding"].ToStr();
                async_result = new WebServiceProxyResponse(async_args);

                //http://hc.apache.org/httpcomponents-client-ga/examples.html
                if (content_encoding.ToLower().Contains("gzip"))
                {
                    s = HelperFunc.GUnZipToString(resp.GetResponseStream());
                }
                else
                {
                    using (var stream = new StreamReader(resp.GetResponseStream()))
                    {
                        s = stream.ReadToEnd();
                    }
                }
                async_result.ParseJson(s);
            }
        }

        public WebServiceProxyResponse GetAsyncResult()
        {
            return async_result;
        }
        #endregion

        public string PostMultipleFiles(string url, string[] files)
        {
            //http://www.codeproject.com/Articles/15152/Multi-file-upload-example-using-HttpWebRequest-Jus
            string boundary = "----------------------------" +
                DateTime.Now.Ticks.ToString("x");

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest.Method = "POST";
            httpWebRequest.KeepAlive = true;
            httpWebRequest.Credentials =
                    System.Net.CredentialCache.DefaultCredentials;

            Stream memStream = new System.IO.MemoryStream();

            byte[] boundarybytes = System.Text.Encoding.ASCII.GetBytes(
                                            "\r\n--" + boundary + "\r\n");

            string formdataTemplate = "Content-Disposition: form-data; name=" +
                                           "\"{0}\"; filename=\"{1}\"\r\n" +
                                           "Content-Type: application/octet-stream\r\n\r\n";

            memStream.Write(boundarybytes, 0, boundarybytes.Length);

            for (int i = 0; i < files.Length; i++)
            {
                string header = string.Format(formdataTemplate, "file" + i, new System.IO.FileInfo(files[i]).Name);
                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);

                memStream.Write(headerbytes, 0, headerbytes.Length);

                FileStream fileStream = new FileStream(files[i], FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[1024];

                int bytesRead = 0;

                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, bytesRead);
                }

                // the last part ends with the closing boundary
                var nextboundarybytes = i < files.Length - 1 ? boundarybytes : System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                memStream.Write(nextboundarybytes, 0, nextboundarybytes.Length);
                fileStream.Close();
            }

            httpWebRequest.ContentLength = memStream.Length;

            Stream requestStream = httpWebRequest.GetRequestStream();

            memStream.Position = 0;
            byte[] tempBuffer = new byte[memStream.Length];
            memStream.Read(tempBuffer, 0, tempBuffer.Length);
            memStream.Close();

            requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            requestStream.Close();

            WebResponse webResponse = httpWebRequest.GetResponse();

            Stream responseStream = webResponse.GetResponseStream();

            StreamReader reader = new StreamReader(responseStream);

            String queryResult = reader.ReadToEnd();

            responseStream.Dispose();
            reader.Dispose();

            return queryResult;
        }

        private static bool IsDebugQuery()
        {
            if (_debug_query.HasValue == false)
            {
                string config_value = CFuncs.ReadConfig("debug_query");
                if (config_value.IsEmpty())
                {
                    config_value = "0";
                }
                _debug_query = config_value.ToBool();
            }
            return _debug_query.Value;
        }

        private static bool IsGZipEnable()
        {
            if (_gzip_enable.HasValue == false)
            {
                string config_value = CFuncs.ReadConfig("disable_gzip");
                if (config_value.IsEmpty())
                {
                    config_value = "0";
                }
                _gzip_enable = !config_value.ToBool();
            }
            return _gzip_enable.Value;
        }
    }

    public class WebServiceProxyException : Exception
    {
        public WebServiceProxyException(string msg)
            : base(msg)
        {

        }
    }

    public class WebServiceProxyRequestArgsBase
    {
        public Guid sid { get; set; }
        public string code { get; set; }
        public string axn { get; set; }
        public string axn2 { get; set; }

        /// <summary>
        /// string or  an object (usually a KeyValuePair&lt;string, string&gt; object
        /// </summary>
        public Object data { get; set; }

        public string pass_through_args { get; set; }

        public int? is_encoded { get; set; }
    }

    public class WebServiceProxyRequestArgs : WebServiceProxyRequestArgsBase
    {
        [JsonIgnore]
        public string TargetUrl { get; set; }

        [JsonIgnore]
        public bool SkipCheckingSessionID { get; set; }

        [JsonIgnore]
        public bool PostAsURL { get; set; }

        [JsonIgnore]
        public CookieContainer Cookies { get; set; }

        public string ComposeURL()
        {
            if (this.PostAsURL == false)
            {
                throw new Exception("This proc request 'PostAsURL=true'");
            }

            //1. check whether TargetUrl already have '?'
            //2. append the query parameters
            string s = this.TargetUrl;
            if (s.Contains("?") == false)
            {
                s += "?";
            }
            else
            {
                s += "&";
            }
            if (string.IsNullOrEmpty(code) == false)
                s += "code=" + code;
            if (string.IsNullOrEmpty(axn) == false)
                s += "&axn=" + axn;
            if (string.IsNullOrEmpty(axn2) == false)
                s += "&axn2=" + axn2;
            s += "&sid=" + sid;
            return s;
        }
    }

    public class WebServiceProxyResponse : WebServiceProxyRequestArgs
    {
        public string server_response { get; private set; }
        public JObject json { get; private set; }

        public WebServiceProxyResponse(WebServiceProxyRequestArgs args)
        {
            this.code = args.code;
            this.axn = args.axn;
            this.axn2 = args.axn2;
            this.data = args.data;
        }

        public void ParseJson(string json_text)
        {
            this.server_response = json_text;

            try
            {
                this.json = Newtonsoft.Json.Linq.JObject.Parse(json_text);
            }
            catch
            {
                this.json = new Newtonsoft.Json.Linq.JObject();
                this.json["msg"] = json_text;
            }
        }

        public string GetMsg()
        {
            if (string.IsNullOrEmpty(this.server_response) == false && this.json != null)
            {
                return (string)this.json["msg"];
            }
            return null;
        }

        public bool IsResultOk()
        {
            string json_msg = GetMsg();
            if (string.IsNullOrEmpty(json_msg) == false && json_msg.ToLower() == "ok")
            {
                return true;
            }
            return false;
        }

        public string GetResult()
        {
            if (string.IsNullOrEmpty(this.server_response) == false && this.json != null)
            {
                return (string)this.json["result"];
            }
            return null;
        }

        public Object GetDataObject()
        {
            if (string.IsNullOrEmpty(this.server_response) == false && this.json != null)
            {
                return this.json["data"];
            }
            return null;
        }

        public Object GetListObject()
        {
            if (string.IsNullOrEmpty(this.server_response) == false && this.json != null)
            {
                return this.json["list"];
            }
            return null;
        }

        public T DeserializeList<T>()
            where T : class
        {
            var array = this.json["list"] as Newtonsoft.Json.Linq.JArray;
            if (array != null)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(array.ToString(),
                    new ajaxLib.QueryService.NullToDefaultConverter());
            }

            return null;
        }

        public T DeserializeData<T>()
            where T : class
        {
            var obj = this.json["data"] as Newtonsoft.Json.Linq.JObject;
            if (obj != null)
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(obj.ToString(),
                    new ajaxLib.QueryService.NullToDefaultConverter());
            }

            return null;
        }
    }

}
