/*
 * Turns a paged, sortable list request into a DataList. CreateInstance reads the page index, page
 * size and sort settings from the request. GetDataListByMap finds the DataListMapping for the
 * request's code and runs its stored procedure with those paging values plus the mapping's own
 * parameters. It fills rows of the mapping's data class from the first result set and the total
 * count from the second, lets the mapping adjust the command and result through BeforeExec and
 * AfterExec, and stores the query parameters in session state under the code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Data;
using System.Reflection;

using Newtonsoft.Json;
using Celestial.Common;
using System.Collections;

namespace ajaxLib
{
    public class DataListHandler
    {
        public DataListHandler()
        {
        }

        /// <summary>
        /// Registered mappings, searched case-insensitively by code; the first match wins.
        /// </summary>
        static List<DataListMapping> _code_map = new List<DataListMapping>();

        /// <summary>
        /// get page index from request param.
        /// </summary>
        /// <returns></returns>
        public static int GetPageIndex(HttpContext context)
        {
            int p_in = 0;
            string ppg_idx = context.Request["pg_idx"];
            if (ppg_idx != null)
            {
                // The request value is 1-based and the result 0-based: "3" gives 2; "0" gives -1,
                // which is raised to 0; text that fails to parse leaves the 0 set by TryParse.
                // With no pg_idx at all the result is 0.
                if (int.TryParse(ppg_idx, out p_in) == true)
                {
                    p_in = p_in - 1;
                }
                if (p_in < 0) { p_in = 0; }
            }
            return p_in;
        }

        public static DataList CreateInstance(HttpContext context)
        {
            DataList data = new DataList();
            data.show_footer = true;
            data.table_id = "tb1";

            data.pg_size = 20;
            data.current_pg_idx = GetPageIndex(context);

            int pg_sz;
            string psz = context.Request["sz"];
            if (string.IsNullOrEmpty(psz) == true)
            {
                // A missing or empty sz means 20, and a value that fails to parse leaves the
                // earlier 20; 0 or negative numbers are kept and make pg_count return 0.
                psz = "20";
            }
            if (int.TryParse(psz, out pg_sz) == true)
            {
                data.pg_size = pg_sz;
            }

            string sort = context.Request["sort"];
            if (string.IsNullOrEmpty(sort) == true)
            {
                sort = "";
            }
            data.sort_fld = sort;
            sort = context.Request["asc"];
            // Only "0" means descending; a missing asc or any other value sorts ascending.
            if (sort == "0")
            {
                data.is_asc = false;
            }
            else
            {
                data.is_asc = true;
            }

            return data;
        }

        public static string GetDataListInSerializeFormat<T>(DataList result, HttpContext context, IDbCommand cmd, List<ColumnHeader> col_format) where T : class, new()
        {
            result = GetDataList<T>(result, context, cmd, col_format);
            return result.Serialize();
        }

        public static DataList GetDataList<T>(DataList result, HttpContext context, IDbCommand cmd, List<ColumnHeader> col_format) where T : class, new()
        {
            result.format = col_format;
            object oj;
            using (IDataReader rst = cmd.ExecuteReader())
            {
                List<T> ls = new List<T>();
                result.list = ls;
                T row = new T();
                // This first instance exists only to read the property list once, before the loop.
                PropertyInfo[] pis = row.GetType().GetProperties();
                while (rst.Read() == true)
                {
                    row = new T();
                    ls.Add(row);
                    for (int i = 0; i < rst.FieldCount; i++)
                    {
                        oj = rst.GetValue(i);
                        string fld_name = rst.GetName(i);
                        // Columns are matched to properties by exact, case-sensitive name;
                        // unmatched columns are skipped, and a DBNull leaves the property at its
                        // default. A matched value must be assignable to the property's type, or
                        // PropertyInfo.SetValue throws.
                        PropertyInfo pi = pis.Where(n => n.Name == fld_name).FirstOrDefault();
                        if (pi != null)
                        {
                            if (oj != System.DBNull.Value)
                            {
                                pi.SetValue(row, oj, null);
                            }
                        }
                    }
                }
                // The procedure is expected to return a second result set whose first row has a
                // rec_count column; without it rec_count keeps its previous value, which is 0 for
                // a DataList from CreateInstance.
                if (rst.NextResult() == true)
                {
                    if (rst.Read() == true)
                    {
                        oj = rst["rec_count"];
                        int rec_c = 0;
                        if (int.TryParse(oj.ToString(), out rec_c))
                        {
                            result.rec_count = rec_c;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Same mapping as the generic overload, but rows are created from a runtime Type, which
        /// needs a public parameterless constructor for Activator.CreateInstance.
        /// </summary>
        public static DataList GetDataList(DataList result, HttpContext context, IDbCommand cmd, List<ColumnHeader> col_format, Type data_class_type)
        {
            result.format = col_format;
            object oj, row;
            using (IDataReader rst = cmd.ExecuteReader())
            {
                ArrayList ls = new ArrayList();
                result.list = ls;
                row = Activator.CreateInstance(data_class_type);
                PropertyInfo[] pis = row.GetType().GetProperties();
                while (rst.Read() == true)
                {
                    row = Activator.CreateInstance(data_class_type);
                    ls.Add(row);
                    for (int i = 0; i < rst.FieldCount; i++)
                    {
                        oj = rst.GetValue(i);
                        string fld_name = rst.GetName(i);
                        PropertyInfo pi = pis.Where(n => n.Name == fld_name).FirstOrDefault();
                        if (pi != null)
                        {
                            if (oj != System.DBNull.Value)
                            {
                                pi.SetValue(row, oj, null);
                            }
                        }
                    }
                }
                if (rst.NextResult() == true)
                {
                    if (rst.Read() == true)
                    {
                        oj = rst["rec_count"];
                        int rec_c = 0;
                        if (int.TryParse(oj.ToString(), out rec_c))
                        {
                            result.rec_count = rec_c;
                        }
                    }
                }
            }
            return result;
        }

        private static void AppendDbParam(DataListRequestArgs args, IDbCommand cmd, DataListMapping map, DataList result)
        {
            // The stored procedure must accept these four parameters by name: pg_idx (0-based),
            // pg_size, sort_fld (empty when none) and is_asc as 1 or 0. They are followed by
            // whatever the mapping's stored_proc_param adds through HelperFunc.
            IDataParameter param = cmd.CreateParameter();
            param.DbType = System.Data.DbType.Int32;
            param.ParameterName = "pg_idx";
            param.Value = result.current_pg_idx;
            cmd.Parameters.Add(param);
            param = cmd.CreateParameter();
            param.DbType = System.Data.DbType.Int32;
            param.ParameterName = "pg_size";
            param.Value = result.pg_size;
            cmd.Parameters.Add(param);
            param = cmd.CreateParameter();
            param.DbType = System.Data.DbType.String;
            param.ParameterName = "sort_fld";
            param.Value = result.sort_fld;
            cmd.Parameters.Add(param);
            param = cmd.CreateParameter();
            param.DbType = System.Data.DbType.Int32;
            param.ParameterName = "is_asc";
            param.Value = (result.is_asc == true ? 1 : 0);
            cmd.Parameters.Add(param);

            HelperFunc.AppendDbParam(args, cmd, map.stored_proc_param);
        }

        public static DataList GetDataListByMap(HttpContext context, IDbConnection cn)
        {
            DataList result = CreateInstance(context);
            DataListRequestArgs args = new DataListRequestArgs(context, cn);
            DataListMapping map = GetMapItem(args.code);
            if (map != null)
            {
                result.allow_sort = map.allow_sort;
                result.show_footer = map.show_footer;
                // table_id stays "tb1" from CreateInstance unless the mapping supplies one.
                if (string.IsNullOrEmpty(map.table_id) == false) { result.table_id = map.table_id; }
                
                // The connection is opened when needed and is not closed here.
                if (cn.State != System.Data.ConnectionState.Open) { cn.Open(); }
                using (IDbCommand cmd = cn.CreateCommand())
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    // map.sql is used as the stored procedure name, since the command type is
                    // StoredProcedure.
                    cmd.CommandText = map.sql;
                    AppendDbParam(args, cmd, map, result);
                    // BeforeExec runs after all parameters are added, so it can change or add to
                    // them before the command runs.
                    map.BeforeExec(args, cmd);
                    result = GetDataList(result, context, cmd, map.column_header, map.data_class_type);
                }
                
                args.result = result; // for sub-class event trigger, so that the after exec event can manipulate the result.
                // What is returned is the local result, so AfterExec can change that object, but
                // assigning a new DataList to args.result does not change the return value.
                map.AfterExec(args);

                // Runs only after a successful query, so a failed query leaves the session's saved
                // parameters unchanged.
                SaveQueryParamToSession(args);
            }
            else
            {
                throw new Exception(string.Format("cannot find the drop down list mapping. Query parameter: 'code'='{0}'", args.code));
            }
            return result;
        }

        public static string GetDataListByMapInSerializeFormat(HttpContext context, IDbConnection cn)
        {
            DataList result = GetDataListByMap(context, cn);
            if (result != null)
            {
                string ss;
                string s_trim = context.Request["trim"];
                // With trim set, only the row list is serialized, without format, paging or sort
                // data, and null or default-valued properties are left out. Otherwise the whole
                // DataList is serialized, and reduce_fmt decides whether nulls and defaults are
                // dropped.
                if (s_trim.IsTrue())
                {
                    ss = Newtonsoft.Json.JsonConvert.SerializeObject(result.list,
                        Newtonsoft.Json.Formatting.None,
                        new Newtonsoft.Json.JsonSerializerSettings
                        {
                            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                            DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
                        });
                }
                else
                {
                    bool reduce_fmt = context.Request["reduce_fmt"].IsTrue();
                    ss = result.Serialize(reduce_fmt);
                }
                return ss;
            }
            else
            {
                return string.Empty;
            }
        }

        public static void IncludeScript(System.Web.UI.Page pg)
        {
            // Each row pairs a script name with its application-relative path.
            string[,] js_paths = {
                    {"celestial.table.js", "~/js/celestial.table.js"}
                };
            Celestial.Web.JsFunctionLib.IncludeScript(pg, js_paths);
        }

        public static List<DataListMapping> GetMapping()
        {
            return _code_map;
        }

        public static void ClearMapping()
        {
            _code_map.Clear();
        }

        /// <summary>
        /// use code to find out the mapping item.
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        public static DataListMapping GetMapItem(string code)
        {
            // Compares lowercase forms, so "Orders" and "orders" find the same mapping.
            return _code_map.Where(n => n.code.ToLower() == code.ToLower()).FirstOrDefault();
        }

        public static Dictionary<string, string> SaveQueryParamToSession(DataListRequestArgs args)
        {
            string val;
            Dictionary<string, string> query_param = new Dictionary<string, string>();
            DataListMapping map = GetMapItem(args.code);
            // The mapping is looked up again by code; each parameter's request value is saved
            // under its query_param_name, with missing values stored as empty strings.
            foreach (StoredProcParam p in map.stored_proc_param)
            {
                val = args.context.Request[p.query_param_name];
                if (string.IsNullOrEmpty(val) == true)
                {
                    val = string.Empty;
                }
                query_param[p.query_param_name] = val;
            }
            // The session key is the bare mapping code, so a later save for the same code replaces
            // the earlier dictionary.
            args.context.Session[args.code] = query_param;
            return query_param;
        }

        public static Dictionary<string, string> LoadQueryParamFromSession(HttpContext context, string code)
        {
            // Returns an empty dictionary when nothing, or something other than a string
            // dictionary, is stored under the code.
            Dictionary<string, string> query_param = context.Session[code] as Dictionary<string, string>;
            if (query_param == null)
            {
                query_param = new Dictionary<string, string>();
            }
            return query_param;
        }

    }
}
