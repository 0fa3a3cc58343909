using System;
using System.Data;
using System.Data.SqlClient;
using Priberex.Core;

namespace Priberex.DataServer
{
    /// <summary>
    /// Runs SQL text against a SQL Server connection string.
    /// </summary>
    public class DataServer
    {
        /// <summary>
        /// Returns the rows of a query. Errors, connection errors included, are thrown to the
        /// caller.
        /// </summary>
        public DataTable FillDataTable(string sql, string connectionString)
        {
            var table = new DataTable();
            using (var connection = new SqlConnection(connectionString))
            using (var adapter = new SqlDataAdapter(sql, connection))
            {
                adapter.Fill(table);
            }
            return table;
        }

        /// <summary>
        /// Runs a statement and returns "Success", or the error message when it fails.
        /// </summary>
        public string ExcecuteQuery(string sql, bool isOracle, string userName, string connectionString)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                using (var command = new SqlCommand(sql, connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                return "Success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public string ConvertCommandParamatersToLiteralValues(SqlCommand cmd)
        {
            return new Functions().ConvertCommandParamatersToLiteralValues(cmd);
        }
    }
}
