/*
 * Serves JSON command requests over HTTP. Each request runs the init hooks, which also register
 * the built-in commands, and applies CORS headers when that is enabled. DoProcessRequest then
 * parses the arguments from a JSON body, or from the query string plus a form-encoded body. It
 * finds the CommandMapping for "code" in the static registry, or in the database when the DB REST
 * API is enabled, and runs Init, SecurityCheckpoint, ExtractArgs, BeforeExec, Execute and
 * AfterExec in that order. The resulting CommandResponse is serialized, or replaced by raw
 * instruction content, and gzipped when it is large and the client accepts gzip. Exceptions become
 * response messages, and config switches are read once and kept in static fields.
 */
using Celestial.Common;
using Celestial.DB.DataLib;
using Celestial.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.SessionState;

namespace ajaxLib.QueryService
{
    public class queryBase0 : IHttpHandler
    {
        public void ProcessRequest(HttpContext context)
        {
            // Both hooks run on every request before anything is read. Because IsReusable is
            // false, each request gets a new handler instance.
            OnInit();
            OnInitBuiltinServices();

            if (EnableCORS)
            {
                // Clearing headers first removes anything set earlier in the pipeline before the
                // cross-domain headers are added.
                context.Response.ClearHeaders();
                CWebFuncs.AllowCrossDomainCall(context);
            }

            CommandResponse rsp = null;
            // JSON is the default content type. A response instruction replaces it further down.
            CWebFuncs.ItsJSONContent(context);
            try
            {
                using (var ad = new CAdapter())
                {
                    // The adapter is disposed as soon as the command returns, before the response
                    // is serialized.
                    rsp = DoProcessRequest(context, ad);
                }

            }
            catch (CValidationException ex)
            {
                if (rsp == null)
                {
                    rsp = new CommandResponse();
                }
                // A validation failure sends its own message to the client and is not logged.
                rsp.msg = ex.Message;
            }
            catch (Exception x)
            {
                rsp = new CommandResponse();
                // The override gets a fresh response. Returning null means: log the error and
                // reply "failed". Otherwise log_err decides about logging, and Handled=true keeps
                // whatever message the override put in the response.
                var handling = OnHandleException(rsp, x);
                if (handling == null) // default handling
                {
                    CLogEx.AppendError(x);
                    rsp.msg = "failed";
                }
                else
                {
                    if (handling.log_err) CLogEx.AppendError(x);
                    
                    if (handling.Handled.IsFalse())
                        rsp.msg = "failed";
                }
            }
            var result = string.Empty;
            // check for http response

            if (rsp != null)
            {
                if (rsp.data.IsNotNull())
                {
                    // A command that returns an IResponseInstruction bypasses the JSON envelope.
                    // Its contents are written with its own content type, and ignore_ok_msg plays
                    // no part.
                    var instruction = rsp.data as IResponseInstruction;
                    if (instruction.IsNotNull())
                    {
                        context.Response.ContentType = instruction.response_type;
                        WriteResponse(context, instruction.contents);
                        return;

                    }
                }
            }
            if (rsp == null)
            {
                rsp = new CommandResponse();
                rsp.msg = "failed";
            }
            else
            {
                // Nulling "ok" lets the default serializer settings omit msg entirely, so ping
                // replies with just its data field.
                if (rsp.ignore_ok_msg && rsp.msg.IsEqual("ok"))
                {
                    rsp.msg = null;
                }
            }

            // On by default, this omits nulls and also default values such as 0 and false from the
            // JSON.
            if (IgnoreDefaultNNullValue)
            {
                result = JsonConvert.SerializeObject(rsp, Formatting.None, new JsonSerializerSettings()
                {

                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                });
            }
            else
            {
                result = JsonConvert.SerializeObject(rsp);

            }
            WriteResponse(context, result);
            return;
        }

        /// <summary>
        /// Response instruction handling (probably part of "svc" architecture) 
        /// </summary>
        /// <param name="context"></param>
        /// <param name="o"></param>
        public static void WriteResponse(HttpContext context, object o)
        {
            // no content

            if (o == null) return;
            // A string is written as it stands, anything else is serialized without nulls or
            // default values, and null writes no body at all.
            string s;
            if (o is string)
            {
                s = (string)o;
            }
            else
            {
                s = JsonConvert.SerializeObject(o, Formatting.None, new JsonSerializerSettings()
                {

                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                });

            }

            WriteResponse(context, s);
        }

        public static void WriteResponse(HttpContext context, string result)
        {
            if (result == null || result.Length == 0) return;
            // Compression applies only when the client accepts gzip and the text is over 1400
            // characters, so a 1000-character reply goes out plain.
            if (HelperFunc.AcceptGZip(context) && result.Length > 1400)
            {
                HelperFunc.ItsGZipContent(context);
                HelperFunc.GZip(context.Response.OutputStream, result);
            }
            else
            {
                HelperFunc.ItsNotGZipContent(context);
                context.Response.Write(result);
            }

        }

        /// <summary>
        /// Throws when "code" is missing or has no mapping. ProcessRequest turns that into a
        /// "failed" reply unless OnHandleException says otherwise.
        /// </summary>
        CommandResponse DoProcessRequest(HttpContext context, CAdapter ad)
        {
            CommandResponse rsp = null;
            var args = ExtractArgs(context);
            JToken tkn;
            if (args.TryGetValue("code", out tkn))
            {
                // build the query request object
                var p = CommandRequestArgs.InitWith(context, ad);

                p.ChangeCode(tkn.ToString());
                // With {"code":"x","data":{"a":1}}, jsondata is {"a":1} and jsondata0 is the whole
                // object. Without "data", both hold the whole argument object.
                if (args.TryGetValue("data", out tkn))
                {
                    p.Data["jsondata"] = tkn;
                    p.Data["jsondata_found"] = true;
                    p.Data["jsondata0"] = args;
                    // the jsonp data is for singular connection: set "jsondata0" too
                }
                else
                {
                    p.Data["jsondata"] = args;
                    p.Data["jsondata0"] = args;
                }

                // An action in the arguments wins over the "axn" query-string value, and "axn2" is
                // resolved the same way.
                if (args.TryGetValue("axn", out tkn))
                    p.Data["axn"] = tkn;
                else
                    p.Data["axn"] = context.Request.QueryString["axn"].ToStr();

                if (args.TryGetValue("axn2", out tkn))
                    p.Data["axn2"] = tkn;
                else
                    p.Data["axn2"] = context.Request.QueryString["axn2"].ToStr();



                // look for binded svc (event handler related...) based on the code

                var map = CommandHandler.GetMapItem(p.code);
                // The database lookup is tried only after the static registry misses, so a
                // registered code cannot be overridden from the database.
                if ((map == null) && (IsDbRestApiEnable()))
                {
                    map = CmdDbRestApi.GetMapItemFromDb(p);

                }
                if (map != null)
                {
                    Debug.WriteLine(string.Format("{0}-cmd svc code=> {1}, axn={2}..", DateTime.Now.ToString("d/MMM/yy @ HH:mm:ss.fff"), p.code, p.GetAxn()));
                    if (IsDebugQuery())
                    {
                        CLogEx.AppendAuditLog(string.Format("request_id={3} => cmd svc code=> {0}, axn={1}, request json={2}", p.code, p.GetAxn(), args.ToStr(), p.request_id));
                    }
                    map.Init(p);
                    if (IsDebugQuery())
                    {
                        CLogEx.AppendAuditLog(string.Format("request_id={0} => init() => OK", p.request_id));
                    }
                    p.CmdMap = map;
                    // A failed checkpoint skips the remaining steps, but p.result is still
                    // returned, carrying whatever the checkpoint set.
                    if (map.SecurityCheckpoint(p))
                    {
                        if (IsDebugQuery())
                        {
                            CLogEx.AppendAuditLog(string.Format("request_id={0} => SecurityCheckpoint() => OK. continue to run process..", p.request_id));
                        }
                        map.ExtractArgs(p);
                        map.BeforeExec(p, null);
                        map.Execute(p);
                        map.AfterExec(p);
                    }

                    rsp = p.result;

                    if (IsDebugQuery())
                    {
                        string rsp_json;
                        if (rsp != null)
                        {
                            rsp_json = HelperFunc.ToJSONString(rsp);
                        }
                        else
                        {
                            rsp_json = "empty??";
                        }
                        CLogEx.AppendAuditLog(string.Format("request_id={0} => result => {1}", p.request_id, rsp_json));

                    }

                }
                else
                {
                    if (IsDebugQuery())
                    {
                        CLogEx.AppendAuditLog(string.Format("request_id={0} => cannot find the template mapping. Query parameter: 'code'='{1}", p.request_id, p.code));
                    }
                    throw new Exception(string.Format("cannot find the template mapping. Query parameter: 'code'='{0}'", p.code));

                }
            }
            else
            {
                throw new Exception("cannot find the template mapping. Query parameter: 'code' is missing");
            }

            return rsp;
        }



        /// <summary>
        /// Null until the first call, after which the "debug_query" setting is no longer read. A
        /// missing setting counts as "0", that is off.
        /// </summary>
        static bool? _debug_query;
        public static bool IsDebugQuery()
        {
            if (_debug_query.HasValue == false)
            {

                string config_value = CFuncs.ReadConfig("debug_query");
                if (config_value.IsEmpty())
                    config_value = "0";
                _debug_query = config_value.ToBool();
            }
            return _debug_query.Value;

        }

        /// <summary>
        /// The whole request body is read, gunzipped first when it is marked as gzip. That body
        /// becomes a single JObject of arguments.
        /// </summary>
        public static JObject ExtractArgs(HttpContext ctx)
        {
            JObject query;
            string content;
            string debug_log = string.Empty;
            if (HelperFunc.IsGZipContent(ctx))
            {
                content = HelperFunc.GUnZipToString(ctx.Request.InputStream);
                if (IsDebugQuery())
                {
                    debug_log = "gzip content;";
                }
            }
            else
            {
                content = CFuncs.ReadFromStream(ctx.Request.InputStream);
                if (IsDebugQuery())
                {
                    debug_log = "non-gzip content;";
                }
            }
            debug_log += "Request.ContentLength={0};".FormatString(ctx.Request.ContentLength);
            if (IsDebugQuery())
            {
                debug_log += "content=" + content.ToStr() + ";";
            }


            // The body is parsed as JSON only for a JSON content type with a body other than
            // empty, "{}" or "null". Invalid JSON or a top-level array makes JObject.Parse throw
            // out to ProcessRequest.
            if (ctx.IsJSONContent() && content.IsNotEmpty() && (content.IsEqual("{}") == false) && (content.IsEqual("null") == false))
            {
                query = JObject.Parse(content);

            }
            else
            {
                query = new JObject();
                // pick the query string variables
                var keys = ctx.Request.QueryString.AllKeys;
                if (keys != null)
                {
                    foreach (var k in keys)
                    {
                        // Query-string values are added first, so a form-body pair with the same
                        // key overwrites them.
                        query[k] = ctx.Request.QueryString[k].ToStr();
                    }
                }
                if (content.IsNotEmpty())
                {
                    // content should be url user params

                    if (content.Contains("="))
                    {
                        var pairs = content.Split('&');
                        string[] kv;
                        foreach (var pair in pairs)
                        {
                            try
                            {
                                // A pair with no "=" throws on kv[1] and is skipped; a value
                                // holding "=" keeps only the part before the next "=".
                                kv = pair.Split('=');
                                // "a=1&b=x%20y" gives a="1" and b="x y".
                                query[kv[0]] = System.Web.HttpUtility.UrlDecode(kv[1]);
                            }
                            catch { }
                        }
                    }
                }
            }
            if (IsDebugQuery())
            {
                if (query != null)
                {
                    debug_log += "json=" + query.ToStr();
                }
                else
                {
                    debug_log += "json=null";
                }
                CLogEx.AppendAuditLog(debug_log);
            }

            return query;
        }

        public virtual void OnInit() { }
        /// <summary>
        /// Registers the four built-in codes "ping", "new-id", "version" and "file-info" under the
        /// group "builtin".
        /// </summary>
        public virtual void OnInitBuiltinServices()
        {
            CommandHandler.InitMappingV2("builtin", (m) =>
            {
                m.Add(new CmdPing());
                m.Add(new CmdNewID());
                m.Add(new CmdVersion());
                m.Add(new CmdFileInfo());
            });
        }

        static bool? _enable_cors = null;
        /// <summary>
        /// Read once from config, with a missing value meaning off. The setter replaces the cached
        /// value for the whole application domain.
        /// </summary>
        public static bool EnableCORS
        {
            get
            {
                if (_enable_cors.HasValue == false)
                {

                    string config_value = CFuncs.ReadConfig("ajaxLib.QueryService.queryBase.EnableCORS");
                    if (config_value.IsEmpty())
                        config_value = "0";
                    _enable_cors = config_value.ToBool();
                }
                return _enable_cors.Value;
            }
            set
            {
                _enable_cors = value;
            }
        }

        /// <summary>
        /// Writes every request header name and value to the debug output with a timestamp.
        /// </summary>
        public static void DumpHeader(HttpContext context)
        {
            string[] keys = context.Request.Headers.AllKeys;

            foreach (string k in keys)
            {
                Debug.WriteLine(string.Format("{0}-k={1}, v={2}", DateTime.Now.ToString("d/MMM/yy @ HH:mm:ss.fff"), k, context.Request.Headers[k]));
            }

        }

        static bool? _db_rest_api_enable;
        /// <summary>
        /// Controls whether unknown codes are looked up through CmdDbRestApi. It is cached like
        /// IsDebugQuery, and a missing setting means off.
        /// </summary>
        public static bool IsDbRestApiEnable()
        {
            if (_db_rest_api_enable.HasValue == false)
            {

                string config_value = CFuncs.ReadConfig("db_rest_api_enable");
                if (config_value.IsEmpty())
                    config_value = "0";
                _db_rest_api_enable = config_value.ToBool();
            }
            return _db_rest_api_enable.Value;

        }

        /// <summary>
        /// Defaults to true, so responses leave out null and default-valued members unless this is
        /// switched off.
        /// </summary>
        static bool _ignore_def_null_val = true;
        public static bool IgnoreDefaultNNullValue
        {
            get
            {
                return _ignore_def_null_val;
            }
            set
            {
                _ignore_def_null_val = value;
            }

        }
        public bool IsReusable
        {
            get
            {
                // False makes ASP.NET create a new handler for each request, so instance state
                // never leaks between requests.
                return false;
            }
        }
        /// <summary>
        /// Override to shape the error response. The base returns null, which selects the default
        /// logging and the "failed" message.
        /// </summary>
        public virtual HandleExceptionResult OnHandleException(CommandResponse result, Exception x)
        {
            return null;
        }

        public class HandleExceptionResult
        {
            /// <summary>
            /// If set to false, then the engine will 
            /// set a default "failed" in the msg prop.
            /// </summary>
            public bool Handled { get; set; }

            /// <summary>
            /// if set to true, then the engine will try log
            /// the err. otherwise, the engine will ignore the err
            /// in the log.
            /// </summary>
            public bool log_err { get; set; }
        }
    }

    // read-only session access: faster, no locking issue
    public class queryBaseReadOnlySession : queryBase0, IReadOnlySessionState, IRequiresSessionState
    {

    }

    /// <summary>
    /// Returns the server's current time as data, with the "ok" message dropped from the response.
    /// </summary>
    public class CmdPing : CommandMapping
    {
        public override string code { get { return "ping"; } set { } }

        public override void Execute(CommandRequestArgs args)
        {
            args.result.data = DateTime.Now;
            args.result.msg = "ok";
            args.result.ignore_ok_msg = true;
        }
    }
}
