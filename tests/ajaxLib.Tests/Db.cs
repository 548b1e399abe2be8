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
        public static Guid AddCmd(string code, string axn = "", int is_in_use = 1, int module_id = 0, int run_async = 0,
            int require_sess = 0, int incoming = 0, int skip_tx = 0, int cache = 0)
        {
            Guid id = Guid.NewGuid();
            Exec("INSERT INTO ajax_cmd (ajax_cmd_id, cmd_code, cmd_axn, is_in_use, module_id, run_async, require_sess, " +
                "handling_incoming_data, skip_using_db_tx, cache_data) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                id, code, axn, is_in_use, module_id, run_async, require_sess, incoming, skip_tx, cache);
            return id;
        }

        /// <summary>
        /// Adds a step that runs the procedure, and its params, each "caller:param:type", with
        /// optional ":default:out_param_name:from_prev_step" parts; an out_param_name makes it an
        /// out param.
        /// </summary>
        public static Guid AddStep(Guid cmd, int seq, string proc, int return_msg = 0, int finalize = 0, string json_var = null,
            params string[] param)
        {
            Guid id = Guid.NewGuid();
            Exec("INSERT INTO ajax_cmd_step (ajax_cmd_step_id, ajax_cmd_id, seq, sql_stm, return_msg, is_finalize_step, json_var_name) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)", id, cmd, seq, proc, return_msg, finalize, json_var);
            for (int i = 0; i < param.Length; i++)
            {
                string[] a = (param[i] + "::::").Split(':');
                Exec("INSERT INTO ajax_cmd_step_param (ajax_cmd_step_id, seq, caller_param_name, param_name, data_type, def_value, " +
                    "is_out_param, out_param_name, get_value_from_prev_step) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                    id, i + 1, a[0], a[1], a[2], a[3] == "" ? null : a[3], a[4] == "" ? 0 : 1, a[4], a[5] == "" ? 0 : 1);
            }
            return id;
        }

        /// <summary>
        /// Creates or replaces one of the tests' own procedures.
        /// </summary>
        public static void Proc(string name, string args, string body)
        {
            Exec("CREATE OR REPLACE PROCEDURE " + name + "(" + args + ") BEGIN " + body + " END");
        }

        public static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }
    }
}
