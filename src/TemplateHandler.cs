using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.Caching;
using System.Data;
using System.IO;
using System.Globalization;
using Celestial.Common;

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
            return minifier.MinifyContents(contents0, content_type);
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
                        var if_modified_since = DateTime.ParseExact(args.context.Request.Headers["If-Modified-Since"], "r", provider).ToLocalTime();

                        string file_name = GetFileName(args.context, map.file_name);
                        if (CFuncs.IsFileExists(file_name))
                        {
                            cache_obj.last_modified_on = CFuncs.GetFileModificationTime(file_name);
                        }
                        var diff = if_modified_since - cache_obj.last_modified_on;
                        if ((int)diff.TotalSeconds == 0)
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
                return _code_map.Where(n => n.code.ToLower() == code.ToLower()).FirstOrDefault();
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
