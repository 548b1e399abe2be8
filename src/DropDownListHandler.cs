/*
 * Builds the id/text items for a drop-down list from the DropDownListMapping matching the
 * request's code. Items come from the mapping's fixed data_list if one is set. Otherwise they come
 * from the cache, when caching is on and the cached list is not empty. Failing both, they come
 * from the mapping's stored procedure, and those rows are then cached for a number of minutes set
 * through default_cache_data_expiry_minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Web;

using Newtonsoft.Json;

using Celestial.Common;

namespace ajaxLib
{
    public class DropDownListHandler
    {
        private static List<DropDownListMapping> _code_map = new List<DropDownListMapping>();

        private static int _default_cache_data_expiry_minute = 5; 

        public static string GetDataListInSerializeFormat(HttpContext context, IDbConnection cn)
        {
            List<DropDownListItem> rs = GetDataList(context, cn);
            return Serialize(rs);
        }

        public static List<DropDownListItem> GetDataList(HttpContext context, IDbConnection cn)
        {
            DropDownListItem row;
            object oj;

            DropDownListArgs args = new DropDownListArgs(context, cn);
            DropDownListMapping map = GetMapItem(args.code);
            if (map != null)
            {
                if (map.cache_data == true)
                {
                    // A cache miss, or a stored value of another type, gives null here, which the
                    // next step turns into an empty list.
                    args.result = HelperFunc.FromCache(args) as List<DropDownListItem>;
                }
                if (args.result == null)
                {
                    args.result = new List<DropDownListItem>();
                }
                // A data_list replaces any cached items and skips both the query and AfterExec.
                if (map.data_list != null)
                {
                    args.result = map.data_list;
                }
                else if (args.result.Count == 0)
                {
                    // Only an empty list is queried, so a non-empty cached list is returned
                    // without running the procedure or AfterExec, while an empty cached list is
                    // fetched again.
                    if (cn.State != System.Data.ConnectionState.Open) { cn.Open(); }
                    using (IDbCommand cmd = cn.CreateCommand())
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = map.sql;
                        HelperFunc.AppendDbParam(args, cmd, map.stored_proc_param);
                        map.BeforeExec(args, cmd);
                        using (IDataReader rst = cmd.ExecuteReader())
                        {
                            while (rst.Read() == true)
                            {
                                row = new DropDownListItem();
                                // The procedure must return columns named id and text; a DBNull in
                                // either becomes an empty string.
                                oj = rst["id"];
                                if (oj == System.DBNull.Value)
                                {
                                    oj = string.Empty;
                                }
                                row.id = oj.ToString();

                                oj = rst["text"];
                                if (oj == System.DBNull.Value)
                                {
                                    oj = string.Empty;
                                }
                                row.text = oj.ToString();

                                args.result.Add(row);
                            }
                        }
                        if (map.cache_data == true)
                        {
                            // Expiry uses the current setting of default_cache_data_expiry_minute,
                            // which is 5 unless changed.
                            HelperFunc.Cache(args, args.result, _default_cache_data_expiry_minute);
                        }
                    }
                    map.AfterExec(args);
                }
            }
            else
            {
                throw new Exception(string.Format("cannot find the drop down list mapping. Query parameter: 'code'='{0}'", args.code));
            }
            return args.result;
        }

        public static string Serialize(List<DropDownListItem> result)
        {
            return HelperFunc.Serialize(result);
        }

        public static List<DropDownListMapping> GetMapping()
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
        public static DropDownListMapping GetMapItem(string code)
        {
            // Case-insensitive; with several matches the first registered one is used.
            return _code_map.Where(n => n.code.ToLower() == code.ToLower()).FirstOrDefault();
        }

        public static int default_cache_data_expiry_minute
        {
            get { return _default_cache_data_expiry_minute; }
            set
            {
                // Values outside 1 to 120 fall back to 5: 0 or 200 become 5, while 60 is kept.
                if (value <= 0 || value > 120)
                {
                    value = 5;
                }
                _default_cache_data_expiry_minute = value;
            }
        }
    }
}
