/*
 * Serves physical css, js and html files through an HTTP handler, with conditional GET, in-memory
 * caching tied to each file and minification of registered files. Each request calls
 * LoadFromConfig, which fills the mapping list from config/minifyFile.json while the list is
 * empty. It then calls Init, where subclasses can register mappings, and OnAfterInit, which maps
 * "~/" paths to physical paths once. The mapping list, its lock and the config flags are static,
 * so all requests share them. A file is minified only when its physical path matches a mapping's
 * file_name and DisableMinify is false.
 */
using Celestial.Common;
using ajaxLib.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Caching;

namespace ajaxLib {
    /// <summary>
    /// This is an universal script handler which is able to load file, perform minification
    /// and cache it
    /// </summary>
    /// <remarks>
    /// 1. minification is done automatically base on the file content type
    /// 2. the file need to registered before the first time used, so that this function will
    /// able to get basic file info such as content-type. This function look up on TemplateMapping,
    /// It is also possible to perform url re-write if you need someway changed the location or
    /// file name of the file
    /// <example>
    /// GlobalAppInit.aspx.cs code behind
    /// 
    /// void Page_Load(object sender,EventArgs e){
    ///     var mp = new TemplateMapping();
    ///     mp.file_name = "~/lib/___pf_lib3.js";
    ///     mp.code = "asnjs/___pf_lib3.js";
    ///     MinifyFileHandlerBase.GetMapping().Add(mp);
    /// }
    /// </example>
    /// </remarks>
    public class MinifyFileHandlerBase : IHttpHandler {
        /// <summary>
        /// Minutes a served file's content stays in the cache.
        /// </summary>
        private static int _default_cache_data_expiry_minute = 5;
        private static List<TemplateMapping> _code_map = new List<TemplateMapping>();
        private static object _mapping_lock_obj = new object();
        /// <summary>
        /// True until OnAfterInit has mapped "~/" paths once; volatile so other threads see the
        /// change.
        /// </summary>
        private static volatile bool _init_once = true;

        public void ProcessRequest(HttpContext context) {
            LoadFromConfig();
            Init(context);
            OnAfterInit(context);
            string cnt = string.Empty;
            string f = context.Request.PhysicalPath;

            MinifyRequestArgs args = new MinifyRequestArgs(context, null);
            // Makes the cache key "minify_" plus the physical path.
            args.ChangeCode(f);
            if (CFuncs.IsFileExists(f)) {
                DateTime max_modified_on = CFuncs.GetFileModificationTime(f);
                try {
                    // The header is parsed in RFC 1123 ("r") form and converted to local time. A
                    // 304 is sent only when the difference truncates to 0 whole seconds. For
                    // example, a file time ending in .7 seconds against a whole-second header
                    // gives -0.7, which becomes 0. Any parse failure is swallowed and the full
                    // file is served.
                    if (!string.IsNullOrEmpty(context.Request.Headers["If-Modified-Since"])) {
                        CultureInfo provider = CultureInfo.InvariantCulture;
                        DateTime header_last_modified_on = DateTime.ParseExact(context.Request.Headers["If-Modified-Since"], "r", provider).ToLocalTime();
                        TimeSpan diff = header_last_modified_on - max_modified_on;

                        if (((int)diff.TotalSeconds) == 0) {
                            context.Response.StatusCode = 304;
                            context.Response.StatusDescription = "Not Modified";
                            // prevent response write anything. 
                            // if we do not use this , the following context.Response.Write will mess up the site
                            context.Response.SuppressContent = true;
                            return;
                        }
                    }
                } catch {
                    // leave this blank
                }

                // An empty cached string counts as a miss and forces a fresh read.
                HelperFunc.AjaxCacheObject cache_ajax = HelperFunc.GetCacheObject(args);
                if (cache_ajax != null) {
                    cnt = cache_ajax.data as string;
                    if (cache_ajax.content_type.IsNotEmpty()) {
                        args.context.Response.ContentType = cache_ajax.content_type;
                    }
                }
                if (cnt.IsEmpty()) {
                    string s2;
                    if (!DisableMinify && ShouldPatchFile(f)) {
                        s2 = MinifyContents(f);
                    } else {
                        s2 = CFuncs.ReadFromFile(f);
                    }
                    // Files with other extensions keep the response's default content type and get
                    // no content_type in the cache entry.
                    string ext = CFuncs.GetFileExt(f).ToLower();
                    if (ext == ".css") {
                        args.context.Response.ContentType = "text/css";
                        args.content_type = "text/css";
                    } else if (ext == ".js") {
                        args.context.Response.ContentType = "text/javascript";
                        args.content_type = "text/javascript";
                    } else if (ext == ".html" || ext == ".htm") {
                        args.context.Response.ContentType = "text/html";
                        args.content_type = "text/html";
                    }
                    // Empty content is not cached, so an empty file is read again on every
                    // request.
                    if (s2.Length > 0) {
                        // cache for a few minutes, the cache dependency drops it when the file changes
                        CacheDependency cd = new CacheDependency(f);
                        HelperFunc.Cache(args, s2, _default_cache_data_expiry_minute, cd);
                    }
                    cnt = s2;

                }
                context.Response.Write(cnt);
                // Sends Last-Modified from the file time so the browser can send If-Modified-Since
                // on its next request.
                context.Response.Cache.SetCacheability(System.Web.HttpCacheability.Public);
                context.Response.Cache.SetLastModified(max_modified_on);
            } else {
                // A missing file gets a 404 with no body.
                context.Response.StatusCode = 404;
                context.Response.StatusDescription = "Resource not found";
            }
        }

        /// <summary>
        /// Picks the minifier mode from the extension; other extensions use UKNOWN.
        /// </summary>
        public string MinifyContents(string f) {
            MinifyContentTypeEnum type;
            if (CFuncs.GetFileExt(f).ToLower().IsEqual(".js")) {
                type = MinifyContentTypeEnum.JS;
            } else if (CFuncs.GetFileExt(f).ToLower().IsEqual(".html") || CFuncs.GetFileExt(f).ToLower().IsEqual(".htm")) {
                type = MinifyContentTypeEnum.HTML;
            } else if (CFuncs.GetFileExt(f).ToLower().IsEqual(".css")) {
                type = MinifyContentTypeEnum.CSS;
            } else {
                type = MinifyContentTypeEnum.UKNOWN;
            }
            string cnt = CFuncs.ReadFromFile(f);
            CMinifier minifier = new CMinifier();
            return minifier.MinifyContents(cnt, type);
        }



        public bool IsReusable {
            // False makes ASP.NET create a new handler instance for each request.
            get { return false; }
        }

        /// <summary>
        /// Compares the physical path with each mapping's file_name, so "~/" names match only after
        /// OnAfterInit has mapped them.
        /// </summary>
        public static bool ShouldPatchFile(string js_file) {
            lock (_mapping_lock_obj) {
                var ret = _code_map.Where(n => {
                    return n.file_name.IsEqual(js_file);
                }).FirstOrDefault();
                return ret != null;
            }
        }

        /// <summary>
        /// Returns the shared list itself, so additions made through it apply to every later
        /// request.
        /// </summary>
        public static List<TemplateMapping> GetMapping() {
            return _code_map;
        }

        public static void ClearMapping() {
            lock (_mapping_lock_obj) {
                _code_map.Clear();
            }
        }

        /// <summary>
        /// Runs the callback under the lock only while the list is empty. If the callback adds
        /// nothing, the next call runs it again.
        /// </summary>
        public static void InitMapping(Action<List<TemplateMapping>> initCallback) {
            /*
             * thread safe
             * http://msdn.microsoft.com/en-us/library/system.lazy.aspx
             */
            if (_code_map.Count == 0) {
                lock (_mapping_lock_obj) {
                    if (_code_map.Count == 0) {
                        initCallback.Invoke(_code_map);
                    }
                }
            }
        }

        /// <summary>
        /// Init function before handler, it is the place to register script file and do url mapping
        /// </summary>
        public virtual void Init(HttpContext ctx) {

        }

        /// <summary>
        /// Maps "~/" names to physical paths only on the first pass. Mappings added later keep
        /// their names as given.
        /// </summary>
        private void OnAfterInit(HttpContext ctx) {
            if (_init_once) {
                lock (_mapping_lock_obj) {
                    if (_code_map.Count > 0) {
                        foreach (TemplateMapping tm in _code_map) {
                            if (tm.file_name.StartsWith("~/")) {
                                tm.file_name = ctx.Server.MapPath(tm.file_name);
                            }
                        }
                    }
                }
                _init_once = false;
            }
        }

        /// <summary>
        /// Returns true when mappings already exist or the config file supplied items. While the
        /// list stays empty, the file is read again on every request.
        /// </summary>
        public bool LoadFromConfig() {
            if (_code_map.Count > 0) {
                return true;
            }
            MinifyFile mf = GetMinifyInfo();
            if (mf != null && mf.files.IsNotEmpty()) {
                InitMapping((m) => {
                    foreach (MinifyItem i in mf.files) {
                        m.Add(new TemplateMapping { code = i.code, file_name = i.file_name });
                    }
                });
                return true;
            }
            return false;
        }

        private static bool? _replace_next_line_with_space = null;

        /// <summary>
        /// The setting is read once and then kept; the setter replaces the kept value.
        /// </summary>
        public static bool ReplaceNextLineWithSpae {
            get {
                if (_replace_next_line_with_space.HasValue.IsFalse()) {
                    _replace_next_line_with_space = CFuncs.ReadConfig("ajaxLib.MinifyFileHandler.ReplaceNextLineWithSpae").ToBool();
                }
                return _replace_next_line_with_space.Value;
            }
            set {
                _replace_next_line_with_space = value;
            }
        }

        private static bool? _disable_minify = null;

        /// <summary>
        /// When true, every file is served unminified, whatever the mappings say.
        /// </summary>
        public static bool DisableMinify {
            get {
                if (_disable_minify.HasValue.IsFalse()) {
                    _disable_minify = CFuncs.ReadConfig("ajaxLib.MinifyFileHandler.DisableMinify").ToBool();
                }
                return _disable_minify.Value;
            }
            set {
                _disable_minify = value;
            }
        }

        /// <summary>
        /// return the content of the minifyFile.json in App/config folder
        /// </summary>
        /// <returns></returns>
        public static MinifyFile GetMinifyInfo() {
            // Returns null when the config folder or file is missing, or when deserialization
            // throws; the exception is logged.
            string f = Path.Combine(CFuncs.GetAppDir(), "config");
            if (CFuncs.IsFolderExists(f)) {
                /*
                 * minify file info is stored at 
                 * - <application folder>\config\minifyFile.json
                 */
                f = Path.Combine(f, "minifyFile.json");
                if (CFuncs.IsFileExists(f)) {
                    try {
                        string s = CFuncs.ReadFromFile(f);
                        return JsonConvert.DeserializeObject<MinifyFile>(s, new QueryService.NullToDefaultConverter());
                    } catch (Exception e) {
                        CLogEx.AppendError(e);
                    }
                }
            }
            return null;
        }
    }

    public class MinifyRequestArgs : TemplateRequestArgs {
        public MinifyRequestArgs(HttpContext context, System.Data.IDbConnection cn)
            : base(context, cn) {
            should_response = true;
            // Stamps the request time rather than the file time, and that value is what Cache
            // stores.
            last_modified_on = DateTime.Now;
        }

        /// <summary>
        /// The prefix keeps these entries apart from keys that are a bare request code.
        /// </summary>
        public override string GetCacheKey() {
            return "minify_" + code;
        }
    }
}
