using System;
using System.Data;
using System.Data.Common;
using Celestial.DB.DataLib;

namespace ajaxLib.Tests
{
    /// <summary>
    /// Runs the tests' own SQL on the back end's database, values as parameters @p0, @p1, ...
    /// </summary>
    public static class Db
    {
        public static object Exec(string sql, params object[] values)
        {
            using (var ad = new CAdapter())
            using (DbCommand cmd = ad.GetSharedDb2Interface().DbConn.CreateCommand())
            {
                cmd.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                {
                    DbParameter p = cmd.CreateParameter();
                    p.ParameterName = "@p" + i;
                    p.Value = values[i] ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Adds an ajax_cmd row and returns its id.
        /// </summary>
        public static Guid AddCmd(string code, string axn = "", int is_in_use = 1, int module_id = 0)
        {
            Guid id = Guid.NewGuid();
            Exec("INSERT INTO ajax_cmd (ajax_cmd_id, cmd_code, cmd_axn, is_in_use, module_id) VALUES (@p0, @p1, @p2, @p3, @p4)",
                id, code, axn, is_in_use, module_id);
            return id;
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
