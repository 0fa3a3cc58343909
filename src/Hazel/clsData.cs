using System;
using System.Data.SqlClient;

namespace Hazel
{
    /// <summary>
    /// Data access of the Hazel point-of-sale programs.
    /// </summary>
    public class clsData
    {
        /// <summary>
        /// Runs one statement. A failure is swallowed, so that a list of upgrade statements goes
        /// on after one that does not apply to this database.
        /// </summary>
        public string ExcecuteQuery(string sql, string connectionString)
        {
            return new Priberex.DataServer.DataServer().ExcecuteQuery(sql, false, "", connectionString);
        }

        /// <summary>
        /// Returns the stored value of a system option, or the default where none is stored or the
        /// table cannot be read.
        /// </summary>
        public string GetSystemOption(string name, string connectionString, string defaultValue, string userName)
        {
            try
            {
                using (var connection = new SqlConnection(connectionString))
                using (var command = new SqlCommand("select top 1 KeyValue from SystemValues where KeyName = @KeyName", connection))
                {
                    command.Parameters.AddWithValue("@KeyName", name);
                    connection.Open();
                    object value = command.ExecuteScalar();
                    return value == null || value == DBNull.Value ? defaultValue : value.ToString();
                }
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }
}
