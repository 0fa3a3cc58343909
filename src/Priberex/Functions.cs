using System;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Priberex.Core
{
    /// <summary>
    /// Formatting helpers shared by the Priberex programs.
    /// </summary>
    public class Functions
    {
        /// <summary>
        /// Shows a number with the given decimals, e.g. 0.1666 with 2 as "0.17".
        /// </summary>
        public string FormatNumber(decimal value, int decimals)
        {
            return value.ToString("N" + decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the command text with every parameter replaced by its value as a T-SQL literal,
        /// so that the statement can be run or logged as plain text. Longer names are replaced
        /// first, and a name is only replaced where it is not the start of a longer name.
        /// </summary>
        public string ConvertCommandParamatersToLiteralValues(SqlCommand cmd)
        {
            string text = cmd.CommandText ?? "";
            var parameters = cmd.Parameters.Cast<SqlParameter>()
                .GroupBy(p => "@" + p.ParameterName.TrimStart('@'), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderByDescending(p => p.ParameterName.TrimStart('@').Length);
            foreach (SqlParameter p in parameters)
            {
                string pattern = "@" + Regex.Escape(p.ParameterName.TrimStart('@')) + @"(?![\w@#$])";
                string literal = ToLiteral(p.Value);
                text = Regex.Replace(text, pattern, m => literal, RegexOptions.IgnoreCase);
            }
            return text;
        }

        private static string ToLiteral(object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is byte[] bytes)
            {
                var sb = new StringBuilder("0x", 2 + bytes.Length * 2);
                foreach (byte b in bytes) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
            if (value is bool flag) return flag ? "1" : "0";
            if (value is DateTime date) return "'" + date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
            if (value is decimal || value is double || value is float || value is int || value is long || value is short || value is byte)
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }
    }
}
