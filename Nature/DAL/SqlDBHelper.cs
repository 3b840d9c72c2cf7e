/*
 * Runs SQL against SQL Server through System.Data.SqlClient. ExecuteScalar, ExecuteNonQuery and
 * Fill each open and dispose their own connection. ExecuteReader hands its connection to the
 * returned reader. None of these methods uses the connection held by GetDbConnection, which stays
 * open until Close.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Nature.DAL
{
    public class SqlDBHelper : IDBHelper
    {
        private readonly string connectionString;
        /// <summary>
        /// Used only by GetDbConnection; it is null until first requested and again after Close.
        /// </summary>
        private SqlConnection connection;

        public SqlDBHelper(string connectionString)
        {
            this.connectionString = connectionString;
        }

        private SqlCommand MakeCommand(SqlConnection conn, string sql, DbParameter[] ps)
        {
            SqlCommand cmd = new SqlCommand(sql, conn);
            if (ps != null)
            {
                cmd.Parameters.AddRange(ps);
            }
            return cmd;
        }

        public object ExecuteScalar(string sql, params DbParameter[] ps)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = MakeCommand(conn, sql, ps))
            {
                conn.Open();
                object value = cmd.ExecuteScalar();
                // Clearing detaches the parameters, because a SqlParameter may belong to only one
                // command's collection. Callers can then pass the same parameter objects to
                // another call.
                cmd.Parameters.Clear();
                return value;
            }
        }

        public int ExecuteNonQuery(string sql, params DbParameter[] ps)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = MakeCommand(conn, sql, ps))
            {
                conn.Open();
                int count = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
                return count;
            }
        }

        public IDataReader ExecuteReader(string sql, params DbParameter[] ps)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            try
            {
                conn.Open();
                SqlCommand cmd = MakeCommand(conn, sql, ps);
                // With CloseConnection, disposing the reader closes the connection, so the caller
                // owns the reader and must dispose it. If opening or executing fails, the catch
                // closes the connection before rethrowing.
                IDataReader reader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
                return reader;
            }
            catch
            {
                conn.Close();
                throw;
            }
        }

        public void Fill(DataTable table, string sql, params DbParameter[] ps)
        {
            using (SqlConnection conn = new SqlConnection(connectionString))
            using (SqlCommand cmd = MakeCommand(conn, sql, ps))
            using (SqlDataAdapter adapter = new SqlDataAdapter(cmd))
            {
                // The adapter opens the closed connection itself and closes it after filling; rows
                // are added to whatever the table already holds.
                adapter.Fill(table);
                cmd.Parameters.Clear();
            }
        }

        public DbParameter MakeInParam(string name, object value)
        {
            // Adds the @ prefix, so callers pass bare names such as "name". Null becomes
            // DBNull.Value because SqlClient does not send a parameter whose value is null.
            return new SqlParameter("@" + name, value ?? DBNull.Value);
        }

        public DbConnection GetDbConnection()
        {
            if (connection == null)
            {
                connection = new SqlConnection(connectionString);
            }
            if (connection.State != ConnectionState.Open)
            {
                connection.Open();
            }
            return connection;
        }

        public void Close()
        {
            if (connection != null)
            {
                connection.Close();
                connection = null;
            }
        }
    }
}
