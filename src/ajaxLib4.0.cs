using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Data;
using Newtonsoft.Json;
using System.Threading;
using System.Net;
using System.IO;
using System.ComponentModel;
using System.Globalization;
using Celestial.Common;
using Newtonsoft.Json.Linq;

namespace ajaxLib
{
    public class ResponseBase
    {
        /// <summary>
        /// result of the query
        /// </summary>
        public string result { get; set; }

        /// <summary>
        /// dictionary values. this can also be a whole row or field values
        /// </summary>
        public Object data { get; set; }

        /// <summary>
        /// any additional message to display
        /// </summary>
        public string msg { get; set; }

        /// <summary>
        /// any additional data to return. normally used to return json array objects
        /// </summary>
        public Object list { get; set; }

        /// <summary>
        /// Will not reference this property when html-encoding the json_response
        /// </summary>
        [JsonIgnore]
        public bool ignore_ok_msg { get; set; }
    }

    public class StoredProcParam
    {
        public string query_param_name { get; set; }
        public string stored_proc_param_name { get; set; }
        public Type data_type { get; set; }
        public Object DefaultValue { get; set; }
    }
}
namespace ajaxLib
{
    /// <summary>
    /// template_handler.ashx?code=
    /// alows to retreive templates
    /// </summary>

    public class TemplateBase : TemplateMapping
    {
        public const string TEMPLATE_START = "<!-- template start -->";
        public const string TEMPLATE_END = "<!-- template end -->";

        public override void BeforeExec(RequestArgsBase args, IDbCommand cmd)
        {
            var targs = args as TemplateRequestArgs;
            if (targs.IsNotNull() && targs.contents.Length > 0)
            {
                targs.skip_reprocess = true;
                string contents = targs.contents.ToString();
                contents = CFuncs.ExtractString(contents, TEMPLATE_START, TEMPLATE_END);
                if (contents.Length == 0 && targs.contents.Length > 0)
                {
                    contents = targs.contents.ToString();
                }
                contents = this.MinifyContents(contents);
                targs.ChangeContent(new StringBuilder(contents));

                var o = HelperFunc.GetCacheObject(args);
                if (o.IsNotNull())
                {
                    o.data = targs.contents;
                    o.skip_reprocess = true;
                }
            }
        }

        public string MinifyContents(string contents0)
        {
            ajaxLib.Common.MinifyContentTypeEnum content_type;
            if (this.file_name.IsNotEmpty())
            {
                if (CFuncsExtension.IsEqual(CFuncs.GetFileExt(this.file_name).ToLower(), ".js"))
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.JS;
                }
                else if (CFuncsExtension.IsEqual(CFuncs.GetFileExt(this.file_name).ToLower(), ".html") ||
                    CFuncsExtension.IsEqual(CFuncs.GetFileExt(this.file_name).ToLower(), ".htm"))
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.HTML;
                }
                else if (CFuncsExtension.IsEqual(CFuncs.GetFileExt(this.file_name).ToLower(), ".css"))
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.CSS;
                }
                else
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.UKNOWN;
                }
            }
            else
            {
                string code_ext = this.code.ToLower();
                if (CFuncsExtension.IsEqual(code_ext.ToLower(), "js"))
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.JS;
                }
                else if (CFuncsExtension.IsEqual(code_ext.ToLower(), "html") || CFuncsExtension.IsEqual(code_ext.ToLower(), "htm"))
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.HTML;
                }
                else if (CFuncsExtension.IsEqual(code_ext.ToLower(), "css"))
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.CSS;
                }
                else
                {
                    content_type = ajaxLib.Common.MinifyContentTypeEnum.UKNOWN;
                }
            }

            var minifier = new ajaxLib.Common.CMinifier();
            string contents_mini = minifier.MinifyContents(contents0, content_type);
            return contents_mini;
        }
    }

    /// <summary>
    /// represents the base class for all template mapping
    /// </summary>

    public class TemplateMapping : MappingBase
    {
        /// <summary>
        /// alternative if we're reading our html template from a file
        /// </summary>
        public string file_name { get; set; }

        /// <summary>
        /// you may set this property to return the contents as needed. Otherwise, it will look for the file
        /// </summary>
        public Func<string> ReadContents;

        /// <summary>
        /// you may set a custom content-type to return based on the request
        /// </summary>
        public Func<string> ResponseContentType;
    }

    /// <summary>
    /// object that handles the routing to the appropriate template handler by the request "code" query parameter
    /// in other words, when the client makes a request for 'template_handler.ashx?code=index', this object will search for
    /// the mapping having the code "index"
    /// </summary>
    public class TemplateHandler
    {
        private static List<TemplateMapping> _code_map = new List<TemplateMapping>();
        private static object _mapping_lock_obj = new object();
        private static int _default_cache_data_expiry_minute = 5;
        private static string _template_path = "~/template/";

        /// <summary>
        /// utility method: returns the html contents based on the code
        /// </summary>
        public static string GetTemplate(HttpContext context, IDbConnection cn)
        {
            string contents = string.Empty;

            var args = new TemplateRequestArgs(context, cn);
            TemplateMapping map = GetMapItem(args.code);
            if (map != null)
            {
                //if this mapping has its own custom class that handles
                //argument parsing, perform it
                map.ExtractArgs(args);

                contents = ProcessRequest(map, args);
            }
            else
            {
                throw new Exception(string.Format("cannot find the template mapping. Query parameter: 'code'='{0}'", args.code));
            }
            return contents;
        }

        public static string ProcessRequest(TemplateMapping map, TemplateRequestArgs args)
        {
#if DEBUG
            if (OnTriggerTemplate != null)
            {
                try
                {
                    OnTriggerTemplate(map);
                }
                catch
                {
                    //no exception here
                }
            }
#endif
            //if there's a cachefile, use that object instead instead of reading it from file, or cache memory
            string contents = null;
            StringBuilder sb;
            var cache_obj = HelperFunc.GetCacheObject(args);
            if (cache_obj != null)
            {
                bool bUpdated = false;
                try
                {
                    //determine if the client's cache entry is still the same
                    //with the last modification timestamp of the file
                    if (!string.IsNullOrEmpty(args.context.Request.Headers["If-Modified-Since"]))
                    {
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        var d0 = DateTime.ParseExact(args.context.Request.Headers["If-Modified-Since"], "r", provider).ToLocalTime();

                        string file_name = GetFileName(args.context, map.file_name);
                        if (CFuncs.IsFileExists(file_name))
                        {
                            cache_obj.last_modified_on = CFuncs.GetFileModificationTime(file_name);
                        }
                        var t0 = d0 - cache_obj.last_modified_on;
                        if ((int)t0.TotalSeconds == 0)
                        {
                            // Client cache is okay
                            args.context.Response.StatusCode = 304;
                            args.context.Response.StatusDescription = "Not Modified";
                            args.context.Response.SuppressContent = true;
                            return null;
                        }
                        else
                        {
                            //updated file client side
                            bUpdated = true;
                        }
                    }
                }
                catch
                {
                }

                if (!bUpdated)
                {
                    args.CopyContent(cache_obj.data.ToStr());
                    if (map.ResponseContentType != null)
                    {
                        args.context.Response.ContentType = map.ResponseContentType();
                    }
                    else if (cache_obj.content_type.IsNotEmpty())
                    {
                        args.context.Response.ContentType = cache_obj.content_type;
                    }

                    if (cache_obj.skip_reprocess)
                    {
                        contents = args.contents.ToString();
                        args.context.Response.Cache.SetCacheability(HttpCacheability.Public);
                        args.context.Response.Cache.SetLastModified(cache_obj.last_modified_on);
                        return contents;
                    }
                }
            }

            if (args.contents == null)
            {
                if (map.ReadContents != null)
                {
                    sb = new StringBuilder(map.ReadContents());
                    args.CopyContent(sb);
                    if (map.ResponseContentType != null)
                    {
                        args.context.Response.ContentType = map.ResponseContentType();
                        args.content_type = args.context.Response.ContentType;
                    }

                    HelperFunc.Cache(args, sb, _default_cache_data_expiry_minute);
                }
                else if (map.file_name.IsNotEmpty())
                {
                    string file_name = GetFileName(args.context, map.file_name);
                    if (File.Exists(file_name))
                    {
                        sb = new StringBuilder(File.ReadAllText(file_name));
                        args.last_modified_on = CFuncs.GetFileModificationTime(file_name);
                    }
                    else
                    {
                        sb = new StringBuilder();
                    }
                    args.CopyContent(sb);

                    string ext = CFuncs.GetFileExt(file_name).ToLower();
                    if (ext == ".css")
                    {
                        args.context.Response.ContentType = "text/css";
                        args.content_type = "text/css";
                    }
                    else if (ext == ".js")
                    {
                        args.context.Response.ContentType = "text/javascript";
                        args.content_type = "text/javascript";
                    }
                    else if (ext == ".html" || ext == ".htm")
                    {
                        args.context.Response.ContentType = "text/html";
                        args.content_type = "text/html";
                    }

                    HelperFunc.Cache(args, sb, _default_cache_data_expiry_minute, new CacheDependency(file_name));
                }
            }

            if (!(args.contents == null || args.contents.Length <= 0) ||
                    map.file_name.IsEmpty())
            {
                map.BeforeExec(args, null);

                if (args.should_response)
                {
                    contents = args.contents.ToString();
                }
                map.AfterExec(args);
            }

            if (args.skip_reprocess)
            {
                args.context.Response.Cache.SetCacheability(HttpCacheability.Public);
                args.context.Response.Cache.SetLastModified(args.last_modified_on);
            }
            return contents;
        }

        public static string GetFileName(HttpContext context, string file_name)
        {
            if (file_name.StartsWith("~/"))
            {
                return context.Server.MapPath(file_name);
            }
            else
            {
                if (_template_path.Contains("/"))
                {
                    if (_template_path[_template_path.Length - 1] != '/') _template_path += "/";
                }
                else if (_template_path.Contains("\\"))
                {
                    if (_template_path[_template_path.Length - 1] != '\\') _template_path += "\\";
                }

                string file_name_new = _template_path;
                file_name_new += file_name;


                if (file_name_new.Length > 0 && file_name_new[0] == '~')
                {
                    file_name_new = context.Server.MapPath(file_name_new);
                }
                return file_name_new;
            }
        }

        public static List<TemplateMapping> GetMapping()
        {
            return _code_map;
        }

        public static void ClearMapping()
        {
            lock (_mapping_lock_obj)
            {
                _code_map.Clear();
            }
        }

        public static void InitMapping(Action<List<TemplateMapping>> initCallback)
        {
            if (_code_map.Count == 0)
            {
                lock (_mapping_lock_obj)
                {
                    if (_code_map.Count == 0)
                    {
                        initCallback(_code_map);
                    }
                }
            }
        }

        public static void AddMap(TemplateMapping map)
        {
            lock (_mapping_lock_obj)
            {
                _code_map.Add(map);
            }
        }

        public static TemplateMapping GetMapItem(string code)
        {
            lock (_mapping_lock_obj)
            {
                TemplateMapping map = _code_map.Where(n => n.code.ToLower() == code.ToLower()).FirstOrDefault();
                return map;
            }
        }

        public static int default_cache_data_expiry_minute
        {
            get
            {
                return _default_cache_data_expiry_minute;
            }
            set
            {
                if (value <= 0 || value > 120)
                {
                    //pls limit the max expiry minutes to 120
                    value = 5;
                }
                _default_cache_data_expiry_minute = value;
            }
        }

        public static string template_path
        {
            get
            {
                return _template_path;
            }
            set
            {
                _template_path = value;
            }
        }

        public static StringBuilder GetTemplateContentsByCode(TemplateRequestArgs args)
        {
            // using code as identifier, look for the corresponding template mapping
            // and return the contents of the HTML file
            // examples
            //  GetTemplateContentsByCode("com_header")
            //  GetTemplateContentsByCode("com_footer")
            //  GetTemplateContentsByCode("editCountry")
            StringBuilder contents = HelperFunc.FromCache(args) as StringBuilder;
            if (contents != null && contents.Length > 0)
            {
                return new StringBuilder(contents.ToString());
            }
            else
            {
                TemplateMapping map = GetMapItem(args.code);
                if (map != null)
                {
                    string file_name = map.file_name.IsEmpty() ? null : GetFileName(args.context, map.file_name);
                    if (map.ReadContents != null || System.IO.File.Exists(file_name))
                    {
                        if (map.ReadContents != null)
                        {
                            //use the callback
                            contents = new StringBuilder(map.ReadContents());
                        }
                        else
                        {
                            //default
                            contents = new StringBuilder(System.IO.File.ReadAllText(file_name));
                        }

                        HelperFunc.Cache(args, contents, _default_cache_data_expiry_minute, file_name == null ? null : new CacheDependency(file_name));

                        return new StringBuilder(contents.ToString());
                    }
                }
                return null;
            }
        }

#if DEBUG
        public static Action<TemplateMapping> OnTriggerTemplate = null;
#endif
    }


    /// <summary>
    /// context class
    /// </summary>
    public class TemplateRequestArgs : RequestArgsBase
    {
        public TemplateRequestArgs(HttpContext context, IDbConnection cn)
            : base(context, cn)
        {
            this.should_response = true;
            this.last_modified_on = DateTime.Now;
        }

        public StringBuilder contents { get; private set; }
        public string content_type { get; set; }
        public bool should_response { get; set; }
        public bool skip_reprocess { get; set; }
        public DateTime last_modified_on { get; set; }

        public void ChangeContent(StringBuilder s)
        {
            this.contents = s;
        }
        public void CopyContent(StringBuilder s)
        {
            this.contents = new StringBuilder(s.ToString());
        }
        public void CopyContent(string s)
        {
            this.contents = new StringBuilder(s);
        }

        public override string GetCacheKey()
        {
            return "template_" + this.code;
        }

        private System.Collections.Hashtable _data = null;
        public System.Collections.Hashtable Data
        {
            get
            {
                if (_data == null)
                {
                    _data = new System.Collections.Hashtable();
                }
                return _data;
            }
        }

        public void AddData(string request_code, Object value)
        {
            this.Data[request_code] = value;
        }

        public void RemoveReferences()
        {
            this.ChangeContext(null);
            this.ChangeDb(null);
        }
    }
}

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
        private static bool? _disable_gzip;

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

            HttpWebRequest httpWebRequest2 = (HttpWebRequest)WebRequest.Create(url);
            httpWebRequest2.ContentType = "multipart/form-data; boundary=" + boundary;
            httpWebRequest2.Method = "POST";
            httpWebRequest2.KeepAlive = true;
            httpWebRequest2.Credentials =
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
                var boundarybytes2 = i < files.Length - 1 ? boundarybytes : System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                memStream.Write(boundarybytes2, 0, boundarybytes2.Length);
                fileStream.Close();
            }

            httpWebRequest2.ContentLength = memStream.Length;

            Stream requestStream = httpWebRequest2.GetRequestStream();

            memStream.Position = 0;
            byte[] tempBuffer = new byte[memStream.Length];
            memStream.Read(tempBuffer, 0, tempBuffer.Length);
            memStream.Close();

            requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            requestStream.Close();

            WebResponse webResponse2 = httpWebRequest2.GetResponse();

            Stream stream2 = webResponse2.GetResponseStream();

            StreamReader reader2 = new StreamReader(stream2);

            String queryResult = reader2.ReadToEnd();

            stream2.Dispose();
            reader2.Dispose();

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
            if (_disable_gzip.HasValue == false)
            {
                string sz = CFuncs.ReadConfig("disable_gzip");
                if (sz.IsEmpty())
                {
                    sz = "0";
                }
                _disable_gzip = !sz.ToBool();
            }
            return _disable_gzip.Value;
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
