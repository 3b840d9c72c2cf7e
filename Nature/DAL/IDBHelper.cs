/*
 * Database access contract: each method takes SQL text plus parameters built by MakeInParam, while
 * GetDbConnection and Close manage a separately held connection.
 */
using System.Data;
using System.Data.Common;

namespace Nature.DAL
{
    public interface IDBHelper
    {
        object ExecuteScalar(string sql, params DbParameter[] ps);
        int ExecuteNonQuery(string sql, params DbParameter[] ps);
        IDataReader ExecuteReader(string sql, params DbParameter[] ps);
        void Fill(DataTable table, string sql, params DbParameter[] ps);
        DbParameter MakeInParam(string name, object value);
        DbConnection GetDbConnection();
        void Close();
    }
}
