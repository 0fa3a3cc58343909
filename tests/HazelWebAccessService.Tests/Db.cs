/*
 * Test helpers that seed and read the local database and several cloud catalogs with plain SQL.
 * The local connection string comes from the service's settings, while cloud strings are built by
 * Cloud from a host and a catalog with fixed test credentials. Exec, Rows and Value all build
 * their command through Command, which binds alternating name and value arguments as parameters.
 * Reset drops each catalog through master, and Shop writes the Options row that carries the
 * ClientID the sync reads.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace HazelWebAccessService.Tests
{
    /// <summary>The local and cloud databases, as the service's connection strings name them, on
    /// the SQL Server stand-in that scripts/test.sh starts.</summary>
    public static class Db
    {
        /// <summary>
        /// Taken from the generated settings rather than built by Cloud, so it names whatever
        /// server and catalog the service itself is configured with.
        /// </summary>
        public static readonly string Local = Properties.Settings.Default.LocalHazelDBConnection;
        public static string Cloud(string host, string catalog)
        {
            // Host and catalog are concatenated as they are, so neither may contain a semicolon or
            // quote without changing the connection string's meaning.
            return "Data Source=" + host + ";Initial Catalog=" + catalog + ";Integrated Security=False;User ID=test;Password='test';Connect Timeout=15;Encrypt=False;Packet Size=4096";
        }
        /// <summary>
        /// The tests also call Cloud directly with other hosts for the same catalogs, such as
        /// cloud-sql.example with amali.
        /// </summary>
        public static readonly string HazelCloud = Cloud("sql.hazelcloud.example", "HazelCloud");
        public static readonly string Priberex = Cloud("clouddb.example", "priberex");
        public static readonly string Amali = Cloud("cloudsql.example", "amali");
        public static readonly string CloudDb = Cloud("sqlhost.example", "clouddb");

        /// <summary>Every catalog starts again from the layout script.</summary>
        public static void Reset()
        {
            // Each DROP runs in its own Exec on master, so a failing drop throws and the catalogs
            // after it in this array are not dropped.
            foreach (var catalog in new[] { "LocalStore", "HazelCloud", "priberex", "amali", "clouddb" })
                Exec(Cloud("127.0.0.1", "master"), "DROP DATABASE " + catalog);
        }

        /// <summary>
        /// Opens a fresh connection per call and disposes both command and connection, ignoring the
        /// affected row count.
        /// </summary>
        public static void Exec(string connectionString, string sql, params object[] nameValues)
        {
            using (var connection = new SqlConnection(connectionString))
            using (var command = Command(sql, connection, nameValues))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// No Open call is needed here because SqlDataAdapter.Fill opens a closed connection itself
        /// and closes it again.
        /// </summary>
        public static List<DataRow> Rows(string connectionString, string sql, params object[] nameValues)
        {
            var table = new DataTable();
            using (var connection = new SqlConnection(connectionString))
            using (var adapter = new SqlDataAdapter(Command(sql, connection, nameValues)))
                adapter.Fill(table);
            return table.Rows.Cast<DataRow>().ToList();
        }

        public static string Value(string connectionString, string sql, params object[] nameValues)
        {
            var rows = Rows(connectionString, sql, nameValues);
            // Returns the first column of the first row as a string, or null when no row matched;
            // a database NULL becomes an empty string through DBNull.ToString.
            return rows.Count == 0 ? null : rows[0][0].ToString();
        }

        static SqlCommand Command(string sql, SqlConnection connection, object[] nameValues)
        {
            var command = new SqlCommand(sql, connection);
            // Arguments are read as pairs, so ("@c", "C1") adds one parameter; with an odd count
            // such as three items the last one is ignored.
            for (int i = 0; i + 1 < nameValues.Length; i += 2)
                command.Parameters.AddWithValue((string)nameValues[i], nameValues[i + 1] ?? DBNull.Value);
            return command;
        }

        /// <summary>The shop's Options row with its ClientID.</summary>
        public static void Shop(string clientId = "C1")
        {
            // The default "C1" is the ClientID the download tests give their cloud rows, so rows
            // for any other client should be left alone.
            Exec(Local, "insert into Options (ClientID, SyncDirection, DateCreated) values (@c, 'None', '2024/01/01 08:00:00')", "@c", clientId);
        }
    }
}
