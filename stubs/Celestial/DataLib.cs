// Stand-in for the maker's Celestial.DB.DataLib library, which no registry serves: only the
// members that ajaxLib calls, written from its callers. It works against MariaDB through
// MySqlConnector; the connection string is the setting named "main".
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using MySqlConnector;

namespace Celestial.DB.DataLib
{
    /// <summary>
    /// One database connection, opened on first use, and the transaction running on it.
    /// </summary>
    public class CAdapter : IDisposable
    {
        private DbConnection _cn;
        private readonly bool _own_cn;

        public CAdapter()
        {
            _own_cn = true;
        }

        /// <summary>
        /// Works on a connection that the caller owns and closes.
        /// </summary>
        public CAdapter(IDbConnection cn, IDbTransaction tr)
        {
            _cn = (DbConnection)cn;
            DbTrans = (DbTransaction)tr;
        }

        private static string ConnectionString()
        {
            return ConfigurationManager.ConnectionStrings["main"].ConnectionString;
        }

        public DbConnection DbConn
        {
            get
            {
                if (_cn == null)
                {
                    _cn = new MySqlConnection(ConnectionString());
                }
                return _cn;
            }
        }

        public DbTransaction DbTrans { get; private set; }

        /// <summary>
        /// The adapter with its connection open.
        /// </summary>
        public CAdapter GetSharedDb2Interface()
        {
            if (DbConn.State != ConnectionState.Open)
            {
                DbConn.Open();
            }
            return this;
        }

        public CAdapter GetSharedDbTrans2Interface()
        {
            return this;
        }

        internal void BeginTrans()
        {
            DbTrans = GetSharedDb2Interface().DbConn.BeginTransaction();
        }

        internal void CommitTrans()
        {
            DbTrans.Commit();
            EndTrans();
        }

        internal void RollbackTrans()
        {
            if (DbTrans != null)
            {
                DbTrans.Rollback();
                EndTrans();
            }
        }

        private void EndTrans()
        {
            DbTrans.Dispose();
            DbTrans = null;
        }

        /// <summary>
        /// Runs the command and reads every result set into a table of its own.
        /// </summary>
        public DataSet GetDataSet(DbCommand cmd)
        {
            GetSharedDb2Interface();
            DataSet ds = new DataSet();
            using (DbDataReader dr = cmd.ExecuteReader())
            {
                while (!dr.IsClosed)
                {
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    ds.Tables.Add(dt);
                }
            }
            return ds;
        }

        /// <summary>
        /// The first result set of the text; "exec name" runs the stored procedure of that name.
        /// </summary>
        public DataTable GetTable(string sql)
        {
            using (DbCommand cmd = GetSharedDb2Interface().DbConn.CreateCommand())
            {
                cmd.Transaction = DbTrans;
                cmd.CommandText = sql.Trim();
                if (cmd.CommandText.StartsWith("exec ", StringComparison.OrdinalIgnoreCase))
                {
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.CommandText = cmd.CommandText.Substring(5).Trim();
                }
                DataSet ds = GetDataSet(cmd);
                return ds.Tables.Count > 0 ? ds.Tables[0] : null;
            }
        }

        public void Dispose()
        {
            RollbackTrans();
            if (_own_cn && _cn != null)
            {
                _cn.Dispose();
            }
            _cn = null;
        }
    }

    public static class CDbFuncs
    {
        public enum DbProcessResult
        {
            Success,
            Deadlock
        }

        private const int DEADLOCK_RETRY = 3;

        /// <summary>
        /// Runs the action, in a transaction when asked, and commits it. A deadlock rolls back and
        /// runs it again, up to three times in all; any other error rolls back and is rethrown.
        /// </summary>
        public static DbProcessResult HandleDeadlock(CAdapter ad, Action<CAdapter> action, bool isInTransaction)
        {
            for (int i = 0; i < DEADLOCK_RETRY; i++)
            {
                try
                {
                    if (isInTransaction)
                    {
                        ad.BeginTrans();
                    }
                    action(ad);
                    if (isInTransaction)
                    {
                        ad.CommitTrans();
                    }
                    return DbProcessResult.Success;
                }
                catch (MySqlException ex) when (ex.ErrorCode == MySqlErrorCode.LockDeadlock)
                {
                    ad.RollbackTrans();
                }
                catch
                {
                    ad.RollbackTrans();
                    throw;
                }
            }
            return DbProcessResult.Deadlock;
        }

        private static DbParameter AddParam(DbCommand cmd, string name, DbType t)
        {
            DbParameter p = cmd.CreateParameter();
            p.ParameterName = "@" + name;
            p.DbType = t;
            cmd.Parameters.Add(p);
            return p;
        }

        public static DbParameter AddParam_String(this DbCommand cmd, string name, int size)
        {
            DbParameter p = AddParam(cmd, name, DbType.String);
            p.Size = size;
            return p;
        }

        public static DbParameter AddParam_Memo(this DbCommand cmd, string name) { return AddParam(cmd, name, DbType.String); }
        public static DbParameter AddParam_Int32(this DbCommand cmd, string name) { return AddParam(cmd, name, DbType.Int32); }
        public static DbParameter AddParam_Currency(this DbCommand cmd, string name) { return AddParam(cmd, name, DbType.Currency); }
        public static DbParameter AddParam_Guid(this DbCommand cmd, string name) { return AddParam(cmd, name, DbType.Guid); }
        public static DbParameter AddParam_DateTime(this DbCommand cmd, string name) { return AddParam(cmd, name, DbType.DateTime); }
        public static DbParameter AddParam_Binary(this DbCommand cmd, string name) { return AddParam(cmd, name, DbType.Binary); }

        public static DbParameter AddParam_Double(this DbCommand cmd, string name, byte precision, byte scale)
        {
            DbParameter p = AddParam(cmd, name, DbType.Decimal);
            p.Precision = precision;
            p.Scale = scale;
            return p;
        }
    }
}
