/*
 * Binds HTTP request values to stored procedure parameters, caches handler results under each
 * request's cache key, converts to and from JSON and GZip, and turns data reader result sets into
 * JSON arrays. AppendDbParam takes each value from the spec's DefaultValue or from the request,
 * coerces it to the declared type and adds it to the command. LoadAsJsonData returns one JArray
 * per result set. CreateHierarchyStruct then reads the first array as a descriptor table whose
 * rows name, page or nest the later arrays, and DataLinkObject matches detail rows to master rows.
 * Cache, FromCache and GetCacheObject share one cache entry per args.GetCacheKey(), wrapped in an
 * AjaxCacheObject.
 */
using Celestial.Common;
using Celestial.DB.DataLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.UI;

namespace ajaxLib {
    /// <summary>
    ///        Helper function for page handling
    /// </summary>
    public class HelperFunc {
        #region append db param
        /// <summary>
        /// Adds one parameter per spec, in list order; an empty list adds nothing. Text that does
        /// not parse becomes 0 for numeric types, DateTime.MinValue for dates and Guid.Empty for
        /// guids, so bad input reaches the procedure as a default value rather than an error.
        /// </summary>
        public static void AppendDbParam(RequestArgsBase args, IDbCommand cmd, List<StoredProcParam> stored_proc_param) {
            if (stored_proc_param.Count > 0) {
                IDataParameter p;
                object val;
                foreach (StoredProcParam spp in stored_proc_param) {
                    // A non-null DefaultValue always wins, so the request cannot override a
                    // parameter that has one.
                    if (spp.DefaultValue != null) {
                        val = spp.DefaultValue;
                    } else {
                        // The HttpRequest indexer searches the query string, form, cookies and
                        // server variables in turn.
                        val = args.context.Request[spp.query_param_name];
                    }
                    // A missing value becomes an empty string, so every branch below parses a
                    // string.
                    if (val == null) {
                        val = string.Empty;
                    } else {
                        val = val.ToString();
                    }
                    p = cmd.CreateParameter();
                    if (spp.data_type == typeof(int)) {
                        p.DbType = DbType.Int32;
                        int ival;
                        // For example "42" gives 42, while "abc" or "" gives 0.
                        if (int.TryParse(val.ToString(), out ival)) {
                            val = ival;
                        } else {
                            val = 0;
                        }
                    } else if (spp.data_type == typeof(long)) {
                        p.DbType = DbType.Int64;
                        long lval;
                        if (long.TryParse(val.ToString(), out lval)) {
                            val = lval;
                        } else {
                            val = 0;
                        }
                    } else if (spp.data_type == typeof(decimal)) {
                        p.DbType = DbType.Decimal;
                        decimal dval;
                        if (decimal.TryParse(val.ToString(), out dval)) {
                            val = dval;
                        } else {
                            val = 0;
                        }
                    } else if (spp.data_type == typeof(DateTime)) {
                        p.DbType = DbType.DateTime;
                        DateTime dt = DateTime.MinValue;
                        string s_val = val.ToString();
                        // Expects digits laid out as yyyyMMdd, optionally followed by HHmmss. Text
                        // shorter than 8 characters leaves DateTime.MinValue. Lengths from 9 to 13
                        // use only the date part.
                        if (s_val.Length >= 8) {
                            int iyear = ToInt(s_val.Substring(0, 4));
                            int imonth = ToInt(s_val.Substring(4, 2));
                            int iday = ToInt(s_val.Substring(6, 2));
                            dt = new DateTime(iyear, imonth, iday);
                        }
                        // The time of day is added only when the text is exactly 14 characters,
                        // e.g. a trailing "083000" adds 8 hours, 30 minutes and 0 seconds.
                        if (s_val.Length == 14) {
                            int ihour = ToInt(s_val.Substring(8, 2));
                            int iminute = ToInt(s_val.Substring(10, 2));
                            int isecond = ToInt(s_val.Substring(12, 2));
                            dt = dt.AddHours(ihour).AddMinutes(iminute).AddSeconds(isecond);
                        }
                        val = dt.ToDbDateValue();
                    } else if (spp.data_type == typeof(Guid)) {
                        p.DbType = DbType.Guid;
                        // Only the 36-character hyphenated form is parsed; a 32-digit form without
                        // hyphens gives Guid.Empty.
                        if (val.ToString().Length == 36) {
                            val = new Guid(val.ToString());
                        } else {
                            val = Guid.Empty;
                        }
                    } else {
                        p.DbType = DbType.String;
                        // Applies only when data_type is none of the types above. This parameter
                        // always gets the current user id, ignoring both the request and
                        // DefaultValue.
                        if (spp.stored_proc_param_name.IsEqual("current_uid")) {
                            val = CFuncs.GetCurrentUid().ToDbValue();
                        } else {
                            val = val.ToStr().ToDbValue();
                        }
                    }
                    p.ParameterName = spp.stored_proc_param_name;
                    p.Value = val;
                    cmd.Parameters.Add(p);
                }
            }
        }
        /// <summary>
        /// Returns 0 for null, empty or non-numeric text, so a result of 0 cannot be told apart
        /// from the input "0".
        /// </summary>
        public static int ToInt(string s) {
            int val;
            if (int.TryParse(s, out val)) {
                return val;
            } else {
                return 0;
            }
        }
        #endregion

        #region json caching
        /// <summary>
        /// The entry stored in the cache. content_type, skip_reprocess and last_modified_on are
        /// filled only for template and minify requests.
        /// </summary>
        public class AjaxCacheObject {
            public object data { get; set; }
            public string content_type { get; set; }
            public bool skip_reprocess { get; set; }
            public DateTime last_modified_on { get; set; }
        }

        public static void Cache(RequestArgsBase args, object data, int expire_after_x_minute) {
            Cache(args, data, expire_after_x_minute, null);
        }

        /// <summary>
        /// The check compares exact runtime types, so other subclasses of TemplateRequestArgs store
        /// only data. The cast is valid for MinifyRequestArgs because it derives from
        /// TemplateRequestArgs. Any two requests with the same cache key overwrite each other's
        /// entry.
        /// </summary>
        public static void Cache(RequestArgsBase args, object data, int expire_after_x_minute, System.Web.Caching.CacheDependency dep) {
            AjaxCacheObject aco = new AjaxCacheObject();
            aco.data = data;
            if (args.GetType() == typeof(TemplateRequestArgs) || args.GetType() == typeof(MinifyRequestArgs)) {
                TemplateRequestArgs tra = (TemplateRequestArgs)args;
                aco.content_type = tra.content_type;
                aco.skip_reprocess = tra.skip_reprocess;
                aco.last_modified_on = tra.last_modified_on;
            }
            CFuncs.Cache_AddItem(args.GetCacheKey(), aco, expire_after_x_minute, true, dep);
        }

        /// <summary>
        /// Entries stored through Cache are unwrapped to their data. Any other cached value is
        /// returned as is, and a missing entry gives null.
        /// </summary>
        public static object FromCache(RequestArgsBase args) {
            object v = CFuncs.Cache_GetItem(args.GetCacheKey());
            if (v != null && v.GetType() == typeof(AjaxCacheObject)) {
                AjaxCacheObject aco = (AjaxCacheObject)v;
                return aco.data;
            }
            return v;
        }

        /// <summary>
        /// Returns null both when nothing is cached and when the entry was not stored through
        /// Cache.
        /// </summary>
        public static AjaxCacheObject GetCacheObject(RequestArgsBase args) {
            object v = CFuncs.Cache_GetItem(args.GetCacheKey());
            if (v != null && v.GetType() == typeof(AjaxCacheObject)) {
                return (AjaxCacheObject)v;
            }
            return null;
        }
        #endregion

        #region serilize / deserialize
        public static string Serialize(object result) {
            return JsonConvert.SerializeObject(result);
        }

        public static T Deserialize<T>(string s) {
            return JsonConvert.DeserializeObject<T>(s, new QueryService.NullToDefaultConverter());
        }

        /// <summary>
        /// To JSON string with null and default value handling
        /// </summary>
        /// <param name="result"></param>
        /// <returns></returns>
        public static string ToJSONString(object result) {
            // Drops null properties and properties equal to their type's default, so a 0 or false
            // value is absent from the output and readers must treat a missing field as the
            // default.
            return JsonConvert.SerializeObject(result, Formatting.None, new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }

        /// <summary>
        /// Any parse failure gives null, including null input and valid JSON whose top level is an
        /// array rather than an object.
        /// </summary>
        public static JObject FromJSON(string json) {
            try {
                return Newtonsoft.Json.Linq.JObject.Parse(json);
            } catch {
                return null;
            }
        }
        #endregion serilize / deserialize

        #region include script
        public static void IncludeScript(Page pg) {
            DataListHandler.IncludeScript(pg);
        }
        #endregion include script

        #region GZip 
        /// <summary>
        /// compress string to gzip
        /// </summary>
        /// <param name="stream"></param>
        /// <param name="data"></param>
        public static void GZip(Stream stream, string data) {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            GZip(stream, bytes);
        }

        public static void GZip(Stream stream, byte[] data) {
            // leaveOpen is true, so disposing the GZipStream writes the gzip footer but keeps the
            // caller's stream usable. The compressed output is complete only after this block
            // ends.
            using (GZipStream gz = new GZipStream(stream, CompressionMode.Compress, true)) {
                gz.Write(data, 0, data.Length);
            }
        }

        public static string GUnZipToString(Stream stream) {
            byte[] data = GUnZip(stream);
            return Encoding.UTF8.GetString(data);
        }

        public static byte[] GUnZip(Stream stream) {
            // Decompresses from the stream's current position and leaves the stream open for the
            // caller.
            using (GZipStream gz = new GZipStream(stream, CompressionMode.Decompress, true)) {
                using (MemoryStream ms = new MemoryStream()) {
                    gz.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Any case-insensitive occurrence of "gzip" in Accept-Encoding counts as support. A
        /// missing header counts as no support.
        /// </summary>
        public static bool AcceptGZip(HttpContext ctx) {
            string s = ctx.Request.Headers["Accept-Encoding"];
            if (s.IsEmpty()) {
                return false;
            }
            return s.ToLower().Contains("gzip");
        }

        /// <summary>
        /// Checks the request body's encoding to decide whether it must go through GUnZip before
        /// reading.
        /// </summary>
        public static bool IsGZipContent(HttpContext ctx) {
            string s = ctx.Request.Headers["Content-Encoding"];
            if (s.IsEmpty()) {
                return false;
            }
            return s.ToLower().Contains("gzip");
        }

        /// <summary>
        /// Only labels the response. The body must actually be written through GZip, or the client
        /// will fail to decode it.
        /// </summary>
        public static void ItsGZipContent(HttpContext ctx) {
            ctx.Response.Headers.Add("Content-Encoding", "gzip");
        }

        public static void ItsNotGZipContent(HttpContext ctx) {
            ctx.Response.Headers.Remove("Content-Encoding");
        }
        #endregion GZip

        #region load as json data
        /// <summary>
        /// Load As Json Data
        /// </summary>
        /// <returns>List of table, each table is a JSON Array</returns>
        public static List<JArray> LoadAsJsonData(IDbCommand cmd, List<JArray> ds = null) {
            // A list passed in is cleared and refilled rather than replaced, so the caller's
            // reference stays valid.
            if (ds == null) {
                ds = new List<JArray>();
            } else {
                ds.Clear();
            }
            Type dt_type;
            DataTable dt;
            JArray j_table;
            JObject j_row;
            string ffld;
            object value;
            // Walks every result set. A set with no schema adds no array, so array positions can
            // then differ from result-set positions.
            using (IDataReader dr = cmd.ExecuteReader()) {
                while (true) {
                    dt = dr.GetSchemaTable();
                    if (dt != null) {
                        j_table = new JArray();
                        ds.Add(j_table);
                        while (dr.Read()) {
                            j_row = new JObject();
                            for (int i = 0; i < dr.FieldCount; i++) {
                                ffld = dr.GetName(i);
                                value = dr.GetValue(i);
                                dt_type = dr.GetFieldType(i);
                                // DBNull columns are left out of the row object entirely.
                                if (value is DBNull) {

                                } else if (dt_type == typeof(DateTime)) {
                                    j_row[ffld] = value.ToDate();
                                } else if (dt_type == typeof(int) || dt_type == typeof(byte)) {
                                    // Zero values for int, byte, long, decimal, double and float
                                    // are left out, matching the default-omitting style of
                                    // ToJSONString.
                                    var iv = value.ToInt();
                                    if (iv != 0) {
                                        j_row[ffld] = iv;
                                    }
                                } else if (dt_type == typeof(long)) {
                                    var iv = value.ToLong();
                                    if (iv != 0) {
                                        j_row[ffld] = iv;
                                    }
                                } else if (dt_type == typeof(decimal)) {
                                    var dv = value.ToDbl();
                                    if (dv != 0) {
                                        j_row[ffld] = dv;
                                    }
                                } else if (dt_type == typeof(System.Guid)) {
                                    // Empty guids are left out.
                                    var gid = value.ToGuid();
                                    if (!gid.IsEmpty()) {
                                        j_row[ffld] = gid;
                                    }
                                } else if (dt_type == typeof(bool)) {
                                    // Booleans are always written, including false.
                                    j_row[ffld] = value.ToBool();
                                } else if (dt_type == typeof(double)) {
                                    var dv = (double)value.ToDbl();
                                    if (dv != 0) {
                                        j_row[ffld] = dv;
                                    }
                                } else if (dt_type == typeof(float)) {
                                    var fv = (float)value.ToDbl();
                                    if (fv != 0) {
                                        j_row[ffld] = fv;
                                    }
                                } else if (dt_type == typeof(byte[])) {
                                    // Json.NET writes a byte array as a base64 string.
                                    j_row[ffld] = (byte[])value;
                                } else {
                                    // All other types are written as text, except text equal to
                                    // CConst.EMPTY_GUID, which is left out.
                                    var sv = value.ToStr();
                                    if (sv == CConst.EMPTY_GUID) {
                                    } else {
                                        j_row[ffld] = sv;
                                    }
                                }
                            }
                            j_table.Add(j_row);
                        }
                    }
                    if (!dr.NextResult()) {
                        break;
                    }
                }
            }
            return ds;
        }
        #endregion load as  json data

        /// <summary>
        /// Column names read from descriptor rows in the first table handled by
        /// CreateHierarchyStruct.
        /// </summary>
        private const string FLD_SEQ = "seq";
        private const string FLD_JSON_VAR = "json_var";
        private const string FLD_MERGE = "merge_fld";
        private const string FLD_IS_PAGING_ENABLE = "is_paging_enable";
        private const string FLD_REC_COUNT = "rec_count";

        /// <summary>
        /// Holds link pairs parsed from "master=detail" text: cond[i][0] names the master field,
        /// cond[i][1] the detail field, and master_val[i] holds the current master row's value for
        /// cond[i].
        /// </summary>
        public class DataLinkObject {
            public List<string[]> cond { get; private set; }
            public List<String> master_val { get; set; }
            public void Clear() {
                if (cond != null) {
                    cond.Clear();
                }
                if (master_val != null) {
                    master_val.Clear();
                }
            }
            /// <summary>
            /// Appends to any existing pairs, so callers Clear first when reusing. For example
            /// "id=parent_id,type=kind" gives [["id","parent_id"],["type","kind"]].
            /// </summary>
            public void Parse(string s) {
                string[] arys = s.Split(',');
                if (cond == null) {
                    cond = new List<string[]>();
                }
                string[] cnd;
                foreach (var item in arys) {
                    cnd = item.Split('=');
                    cond.Add(cnd);
                }
            }
            /// <summary>
            /// Requires Parse to have run first. Values are read as strings, so every comparison is
            /// done on text.
            /// </summary>
            public void ReadMasterValue(JToken master_row) {
                if (master_val == null) {
                    master_val = new List<string>();
                } else {
                    master_val.Clear();
                }
                foreach (string[] cnd in cond) {
                    master_val.Add(master_row[cnd[0]].ToStr());
                }
            }
            /// <summary>
            /// Returns null only if neither Parse nor ReadMasterValue has run. A row matches when
            /// each detail field's text equals the master value at the same index.
            /// </summary>
            public List<JToken> GetMathes(JArray next_tb) {
                if (cond == null && master_val == null) {
                    return null;
                }
                List<JToken> selected_rows = next_tb.Where(m => {
                    string v;
                    for (int i = 0; i < cond.Count; i++) {
                        string[] cnd = cond[i];
                        v = m[cnd[1]].ToStr();
                        if (v.IsNotEqual(master_val[i])) {
                            return false;
                        }
                    }
                    return true;
                }).ToList();
                return selected_rows;
            }
            /// <summary>
            /// Removes the detail link fields from the row object itself, so the row in the detail
            /// table loses them too.
            /// </summary>
            public void RemoveLinkFld(JToken jt) {
                JObject jr = jt as JObject;
                foreach (string[] cnd in cond) {
                    jr.Remove(cnd[1]);
                }
            }
        }

        /// <summary>
        /// With one array the result is {"list0": array}, and with none it is an empty object.
        /// Otherwise ds0[0] is a descriptor table and its row i describes ds0[i+1], with json_var
        /// naming the output property. Example: descriptor rows
        /// [{json_var:"orders"},{json_var:"lines",merge_fld:"id=order_id"}] with ds0 = [desc,
        /// orders, lines]. Row 0 sets ret.orders to ds0[1]. Row 1 gives each order a "lines" array
        /// of the rows in ds0[2] whose order_id equals its id, with order_id removed from those
        /// rows.
        /// </summary>
        public static JObject CreateHierarchyStruct(List<JArray> ds0) {
            string json_var;
            JObject jr;
            JObject jr2;
            JArray cur_tb;
            string tb_seq;
            bool handled = false;
            JArray master_list;
            JToken jt;
            JArray ja2;
            JArray ja3;
            DataLinkObject dl = null;
            List<int> ignore_tbs = new List<int>();
            JArray ja2_for_3 = null;
            string json_var_for_3 = string.Empty;
            JObject ret = new JObject();
            if (ds0.Count == 1) {
                tb_seq = "list0";
                ret[tb_seq] = ds0[0];
            } else if (ds0.Count > 1) {
                if (dl != null) {
                    dl.Clear();
                }
                cur_tb = ds0[0];
                ignore_tbs.Clear();
                for (int tb_idx = 0; tb_idx < cur_tb.Count; tb_idx++) {
                    // Skips descriptor rows whose table was already consumed as the record count
                    // of a paging table.
                    var ignored = from sk in ignore_tbs where sk == tb_idx select sk;
                    if (ignored.Count() > 0) {
                        continue;
                    }
                    jr = (JObject)cur_tb[tb_idx];
                    json_var = jr[FLD_JSON_VAR].ToStr();
                    handled = false;
                    if (jr.TryGetValue(FLD_MERGE, out jt)) {
                        tb_seq = jt.ToStr();
                        if (tb_seq.IsNotEmpty() && tb_seq.Contains("=")) {
                            if (dl == null) {
                                dl = new DataLinkObject();
                            } else {
                                dl.Clear();
                            }
                            dl.Parse(tb_seq);
                            // Ensures the detail table ds0[tb_idx+1] exists; otherwise nothing is
                            // merged, but the row still counts as handled.
                            if (ds0.Count >= tb_idx + 2) {
                                ja2 = ds0[tb_idx + 1];
                                // At levels 0 and 1 the master rows are ds0[tb_idx], changed in
                                // place. The merged detail table gets no property of its own. The
                                // master table and property name are kept for a third level.
                                if (tb_idx < 2) { //special case for multi cmd master detail query
                                    ja3 = ds0[tb_idx];
                                    foreach (JToken jrm in ja3) {
                                        dl.ReadMasterValue(jrm);
                                        var selected = dl.GetMathes(ja2);
                                        master_list = new JArray();
                                        foreach (JToken jrx in selected) {
                                            dl.RemoveLinkFld(jrx);
                                            master_list.Add(jrx);
                                        }
                                        jrm[json_var] = master_list;
                                    }
                                    ja2_for_3 = ja3;
                                    json_var_for_3 = json_var;
                                } else if (tb_idx == 2) {
                                    foreach (JToken jrm0 in ja2_for_3) {
                                        foreach (JToken jrm in (JArray)jrm0[json_var_for_3]) {
                                            dl.ReadMasterValue(jrm);
                                            var selected = dl.GetMathes(ja2);
                                            master_list = new JArray();
                                            foreach (JToken jrx in selected) {
                                                dl.RemoveLinkFld(jrx);
                                                master_list.Add(jrx);
                                            }
                                            jrm[json_var] = master_list;
                                        }
                                    }
                                    //ok only it is workable, because this function it is not be able to handled multi
                                    //cmd query > 3;
                                } else {
                                    throw new Exception("This process is not able to handled more than 3 level depth in the hierarchy");
                                }
                            }
                            handled = true;
                        }
                    }
                    if (!handled) {
                        jt = null;
                        // A paging row whose is_paging_enable passes IsTrue puts its table under
                        // json_var. If the next table's first row has rec_count, that count goes
                        // into ret.rec_count and the next descriptor row is skipped. Example: ds0
                        // = [desc, items, [{rec_count:57}]] gives {"items":[...],"rec_count":57}.
                        if (jr.TryGetValue(FLD_IS_PAGING_ENABLE, out jt)) {
                            var is_paging_enable = jt.ToStr();
                            if (is_paging_enable.IsTrue()) {
                                ret[json_var] = ds0[tb_idx + 1];
                                if (ds0.Count >= tb_idx + 3) {
                                    ja2 = ds0[tb_idx + 2];
                                    if (ja2.Count > 0) {
                                        jt = null;
                                        jr2 = (JObject)ja2[0];
                                        if (jr2.TryGetValue(FLD_REC_COUNT, out jt)) {
                                            ret[FLD_REC_COUNT] = jt.ToInt();
                                            ignore_tbs.Add(tb_idx + 1);
                                        }
                                    }
                                }
                                handled = true;
                            }
                        }
                    }
                    // A plain table goes under json_var; a repeated json_var replaces the earlier
                    // property.
                    if (!handled) {
                        ret[json_var] = ds0[tb_idx + 1];
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Merges a single level. Each master row gets a fld_name array, which may be empty, and
        /// matched detail rows lose their link fields.
        /// </summary>
        public static void MergeSubList(JArray master_list, JArray sub_tb, string fld_name, string merge_fld) {
            // The assert fires only in debug builds; in release an empty merge_fld just returns
            // without changes.
            Debug.Assert(merge_fld.IsNotEmpty());
            if (merge_fld.IsEmpty()) {
                return;
            }
            DataLinkObject dl = new DataLinkObject();
            dl.Parse(merge_fld);
            foreach (JToken jt in master_list) {
                dl.ReadMasterValue(jt);
                var selected = dl.GetMathes(sub_tb);
                JArray ja = new JArray();
                foreach (JToken jrx in selected) {
                    dl.RemoveLinkFld(jrx);
                    ja.Add(jrx);
                }
                jt[fld_name] = ja;
            }
        }

    }
}
