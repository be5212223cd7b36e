/*
 * Wraps ADO.NET calls that run SQL text or stored procedures with SqlParameter arrays and return a
 * DataTable, a DataSet or nothing. The Get helpers turn zero-row or table-less results into null,
 * and the Proccess methods fill results through SqlDataAdapter and rethrow SqlException unchanged.
 * ProccessNoneQuery and ProccessSelectQuery run on the Conn field, made once per instance, while
 * ProccessSqlValue and ProccessSqlDataset give each command a new connection built from
 * ConnectionString.
 */
using System.Data;
using System.Data.Common;
using System.Reflection.Metadata.Ecma335;
using Microsoft.Data.SqlClient;


namespace Messenger.Data
{
    public class DataAccess
    {
        /// <summary>
        /// Shared connection made in the constructor; calls that run on it must not overlap on one
        /// instance, since each opens and closes it.
        /// </summary>
        private SqlConnection Conn;

        /// <summary>
        /// Each instance keeps the connection string it was created with.
        /// </summary>
        public string ConnectionString { get; set; }

        public DataAccess(string cs)
        {
            ConnectionString = cs;
            Conn = new SqlConnection(cs);
        }
        #region SelectData
        /// <summary>
        /// Returns null for zero rows; a failed query throws.
        /// </summary>
        public DataTable GetData(string query, SqlParameter[] parameters)
        {
            // CommandType.Text, so query must be SQL text, not a procedure name.
            var result = ProccessSqlValue(query, parameters, CommandType.Text);
            if (result == null || result.Rows.Count == 0)
            {
                return null;
            }

            return result;
        }

        /// <summary>
        /// Same as GetData with the arguments swapped.
        /// </summary>
        public DataTable Get(SqlParameter[] parameters, string query)
        {
            var result = ProccessSqlValue(query, parameters, CommandType.Text);
            if (result == null || result.Rows.Count == 0)
            {
                return null;
            }

            return result;
        }
        #endregion
        #region Utility

        /// <summary>
        /// A SqlException is passed on to the caller.
        /// </summary>
        public DataTable ProccessSqlValue(string query, SqlParameter[] parameters, CommandType ct)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = query;
            if (parameters != null)
            {
                // A SqlParameter can sit in only one command's collection, so the same parameter
                // objects cannot be passed to a second call.
                cmd.Parameters.AddRange(parameters);
            }

            cmd.CommandType = ct;
            // Fill runs on this fresh connection, opening it and closing it again since it starts
            // closed.
            cmd.Connection = new SqlConnection(ConnectionString);
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable result = null;
            try
            {
                Conn.Open();
                result = new DataTable();
                // Succeeds with an empty table for zero rows; GetData and Get turn that into null.
                da.Fill(result);

            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
                // Runs even when Fill throws, so Conn is not left open.
                Conn.Close();
            }

            try
            {
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// DataSet counterpart of ProccessSqlValue, for commands that return several result sets.
        /// </summary>
        public DataSet ProccessSqlDataset(string query, SqlParameter[] parameters, CommandType ct)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = query;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }

            cmd.CommandType = ct;
            cmd.Connection = new SqlConnection(ConnectionString);
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataSet result = null;
            try
            {
                Conn.Open();
                result = new DataSet();
                // Each result set of the command becomes one table, in order.
                da.Fill(result);
            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
                Conn.Close();
            }
            try
            {
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null when the call returned no result sets; a DataSet with only empty tables still
        /// comes back.
        /// </summary>
        internal DataSet GetDs(string query, SqlParameter[] parameters, CommandType ct)
        {
            var result = ProccessSqlDataset(query, parameters, ct);
            if (result == null || result.Tables.Count == 0)
            {
                return null;
            }

            return result;
        }


        /// <summary>
        /// Runs on the shared Conn; SQL errors are passed on, but the affected row count is not
        /// returned.
        /// </summary>
        public void ProccessNoneQuery(string query, SqlParameter[] parameters, CommandType ct)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = query;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }

            cmd.CommandType = ct;
            // Unlike the adapter helpers above, the command runs on Conn, which is opened here and
            // closed in finally.
            cmd.Connection = Conn;

            try
            {
                Conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
                Conn.Close();
            }
        }

        /// <summary>
        /// Same result as ProccessSqlValue but on the shared Conn; no wrapper turns an empty result
        /// into null.
        /// </summary>
        public DataTable ProccessSelectQuery(string query, SqlParameter[] parameters, CommandType ct)
        {
            SqlCommand cmd = new SqlCommand();
            cmd.CommandText = query;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }

            cmd.CommandType = ct;
            cmd.Connection = Conn;
            SqlDataAdapter da = new SqlDataAdapter(cmd);
            DataTable result = null;
            try
            {
                // Fill leaves an already open connection open, so the Close in finally is what
                // releases it.
                Conn.Open();
                result = new DataTable();
                da.Fill(result);
            }
            catch (SqlException)
            {
                throw;
            }
            finally
            {
                Conn.Close();
            }

            try
            {
                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }
        #endregion
    }
}
