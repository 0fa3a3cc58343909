// Stand-in for SQL Server (test and local use only): runs the T-SQL that the service sends on one
// SQLite file per catalog (Mono.Data.Sqlite). It rewrites each statement into SQLite's dialect:
// bracketed names, dbo. prefixes, table hints, TOP, GETDATE, CAST/CONVERT to dates, IF ... BEGIN
// ... END, CREATE TABLE with IDENTITY, and ALTER TABLE ... ADD with SQL Server's rule that rows
// already there get NULL in a new nullable column. Text compares without regard to case.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public SqlError(string message) : base(message) { }
    }

    public class Result
    {
        public List<string> Columns;
        public List<object[]> Rows;
        public int Affected;
    }

    enum Kind { Word, Ident, Str, Num, Hex, Param, Sym }

    class Token
    {
        public Kind Kind;
        public string Text;
        public Token(Kind kind, string text) { Kind = kind; Text = text; }
        public bool Is(string word) { return (Kind == Kind.Word || Kind == Kind.Sym) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
        public string Name { get { return Kind == Kind.Word || Kind == Kind.Ident ? Text : null; } }
        public bool IsName(string name) { return Name != null && string.Equals(Text, name, StringComparison.OrdinalIgnoreCase); }
    }

    /// <summary>All catalogs of the stand-in, each a SQLite file in the data folder.</summary>
    public class Engine
    {
        private readonly string dataDir;
        private readonly string layoutScript;
        private readonly Dictionary<string, SqliteConnection> catalogs = new Dictionary<string, SqliteConnection>(StringComparer.OrdinalIgnoreCase);

        public Engine(string dataDir, string layoutScript)
        {
            this.dataDir = dataDir;
            this.layoutScript = layoutScript;
            Directory.CreateDirectory(dataDir);
            SqliteFunction.RegisterFunction(typeof(IsDateFunction));
            SqliteFunction.RegisterFunction(typeof(ToDateTimeFunction));
            SqliteFunction.RegisterFunction(typeof(ConvertFunction));
        }

        public readonly object Lock = new object();

        private SqliteConnection Open(string catalog)
        {
            SqliteConnection connection;
            if (catalogs.TryGetValue(catalog, out connection)) return connection;
            string file = Path.Combine(dataDir, catalog.ToLowerInvariant() + ".db");
            bool created = !File.Exists(file);
            connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            catalogs[catalog] = connection;
            Exec(connection, "PRAGMA legacy_alter_table=ON");
            if (created && File.Exists(layoutScript))
                Execute(catalog, File.ReadAllText(layoutScript), new Dictionary<string, object>());
            return connection;
        }

        /// <summary>Runs a batch; the first failing statement ends it with its error.</summary>
        public List<Result> Execute(string catalog, string batch, Dictionary<string, object> parameters)
        {
            var results = new List<Result>();
            // The first failing statement ends the whole batch. In SQL Server, a statement-level
            // error such as a constraint violation lets the rest of the batch go on.
            foreach (var statement in Split(Tokenize(batch)))
                Run(catalog, statement, parameters, results);
            return results;
        }

        private void Run(string catalog, List<Token> t, Dictionary<string, object> parameters, List<Result> results)
        {
            if (t.Count == 0) return;
            if (t[0].Is("DROP") && t.Count > 2 && t[1].Is("DATABASE"))
            {
                // Dropping a catalog that does not exist succeeds here. SQL Server raises error
                // 3701.
                DropDatabase(t[2].Name);
                results.Add(new Result());
                return;
            }
            var db = Open(catalog);
            // Every SET statement is ignored, including SET NOCOUNT, SET IDENTITY_INSERT and
            // assignments to variables. SQL Server acts on each of them.
            if (t[0].Is("SET"))
            {
                results.Add(new Result());
                return;
            }
            if (t[0].Is("IF"))
            {
                int begin = t.FindIndex(x => x.Is("BEGIN"));
                // The body of IF must be a BEGIN ... END block. SQL Server also accepts a single
                // statement without BEGIN.
                if (begin < 0) throw new SqlError("Incorrect syntax near 'IF'.");
                object value = Scalar(db, "SELECT CASE WHEN " + Translate(db, t.GetRange(1, begin - 1)) + " THEN 1 ELSE 0 END", parameters);
                if (Convert.ToInt64(value) == 1)
                {
                    int end = t.FindLastIndex(x => x.Is("END"));
                    foreach (var inner in Split(t.GetRange(begin + 1, end - begin - 1)))
                        Run(catalog, inner, parameters, results);
                }
                return;
            }
            if (t[0].Is("CREATE") && t.Count > 1 && t[1].Is("TABLE"))
            {
                CreateTable(db, t);
                results.Add(new Result());
                return;
            }
            if (t[0].Is("ALTER") && t.Count > 3 && t[1].Is("TABLE"))
            {
                int at = t.FindIndex(2, x => x.Name != null && !x.IsName("dbo"));
                string table = t[at].Text;
                var rest = t.Skip(at + 1).Where(x => !x.Is(".")).ToList();
                if (rest.Count > 1 && rest[0].Is("ADD") && !rest[1].Is("CONSTRAINT") && !rest[1].Is("PRIMARY"))
                {
                    foreach (var column in SplitList(rest.Skip(rest[1].Is("COLUMN") ? 2 : 1).ToList()))
                        AddColumn(db, table, column);
                    results.Add(new Result());
                    return;
                }
                if (!(rest.Count > 1 && rest[0].Is("DROP") && rest[1].Is("COLUMN")))
                    throw new SqlError("ALTER TABLE " + string.Join(" ", rest.Take(2).Select(x => x.Text)) + " is not supported by this server.");
            }
            // CREATE or ALTER of procedures, functions, indexes and similar objects, ALTER VIEW,
            // and DROP INDEX or STATISTICS raise an error here. SQL Server supports all of them.
            if ((t[0].Is("ALTER") || t[0].Is("CREATE")) && t.Count > 1 && !t[1].Is("TABLE") && !t[1].Is("VIEW") || t[0].Is("ALTER") && t[1].Is("VIEW") || t[0].Is("DROP") && t.Count > 1 && (t[1].Is("INDEX") || t[1].Is("STATISTICS")))
                throw new SqlError(t[0].Text.ToUpperInvariant() + " " + t[1].Text.ToUpperInvariant() + " is not supported by this server.");
            results.Add(Query(db, Translate(db, t), parameters));
        }

        private void DropDatabase(string catalog)
        {
            SqliteConnection connection;
            if (catalogs.TryGetValue(catalog, out connection))
            {
                connection.Close();
                connection.Dispose();
                catalogs.Remove(catalog);
            }
            SqliteConnection.ClearAllPools();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            File.Delete(Path.Combine(dataDir, catalog.ToLowerInvariant() + ".db"));
        }

        // ---------------------------------------------------------------- tokens and statements

        static List<Token> Tokenize(string sql)
        {
            var list = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
                if (c == '\'' || (c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'')
                {
                    if (c != '\'') i++;
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    list.Add(new Token(Kind.Str, sb.ToString()));
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    var sb = new StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == close) { if (i + 1 < n && sql[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    list.Add(new Token(Kind.Ident, sb.ToString()));
                    continue;
                }
                if (c == '0' && i + 1 < n && (sql[i + 1] == 'x' || sql[i + 1] == 'X'))
                {
                    int s = i + 2; i = s;
                    while (i < n && Uri.IsHexDigit(sql[i])) i++;
                    list.Add(new Token(Kind.Hex, sql.Substring(s, i - s)));
                    continue;
                }
                if (char.IsDigit(c) || c == '.' && i + 1 < n && char.IsDigit(sql[i + 1]))
                {
                    int s = i;
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    list.Add(new Token(Kind.Num, sql.Substring(s, i - s)));
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    int s = i; i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    string word = sql.Substring(s, i - s);
                    list.Add(new Token(c == '@' ? Kind.Param : Kind.Word, word));
                    continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=" || two == "||") { list.Add(new Token(Kind.Sym, two)); i += 2; continue; }
                list.Add(new Token(Kind.Sym, c.ToString()));
                i++;
            }
            return list;
        }

        /// <summary>Splits a batch at ';' and before a new DELETE, INSERT, UPDATE or IF, as SQL
        /// Server reads statements that have no separator between them.</summary>
        static List<List<Token>> Split(List<Token> tokens)
        {
            var statements = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0, block = 0;
            foreach (var t in tokens)
            {
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
                if (t.Is("BEGIN") || t.Is("CASE")) block++;
                if (t.Is("END")) block--;
                bool starter = t.Is("DELETE") || t.Is("INSERT") || t.Is("UPDATE") || t.Is("IF");
                bool inBody = current.Count > 0 && (current[0].Is("CREATE") || current[0].Is("ALTER") || current[0].Is("IF"));
                if (depth == 0 && block == 0 && t.Is(";"))
                {
                    if (current.Count > 0) statements.Add(current);
                    current = new List<Token>();
                    continue;
                }
                // A SELECT that follows another statement without a ';' is not split off. "SELECT
                // 1 SELECT 2" reaches SQLite as one statement and fails, where SQL Server runs
                // both.
                if (depth == 0 && block == 0 && starter && current.Count > 0 && !inBody && !current[current.Count - 1].Is("ON"))
                {
                    statements.Add(current);
                    current = new List<Token>();
                }
                if (depth == 0 && block == 0 && starter && current.Count > 0 && current[0].Is("IF") && current.Any(x => x.Is("END")))
                {
                    statements.Add(current);
                    current = new List<Token>();
                }
                current.Add(t);
            }
            if (current.Count > 0) statements.Add(current);
            return statements;
        }

        /// <summary>The items of a comma separated list at the outer level.</summary>
        static List<List<Token>> SplitList(List<Token> tokens)
        {
            var items = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0;
            foreach (var t in tokens)
            {
                if (t.Is("(")) depth++;
                if (t.Is(")")) depth--;
                if (depth == 0 && t.Is(",")) { items.Add(current); current = new List<Token>(); continue; }
                current.Add(t);
            }
            if (current.Count > 0) items.Add(current);
            return items;
        }

        static int Close(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                if (t[i].Is(")") && --depth == 0) return i;
            }
            throw new SqlError("Incorrect syntax: a parenthesis is not closed.");
        }

        static string Quote(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }
        static string Literal(string text) { return "'" + text.Replace("'", "''") + "'"; }

        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        /// <summary>Rewrites T-SQL tokens as SQLite text.</summary>
        string Translate(SqliteConnection db, List<Token> t)
        {
            var sb = new StringBuilder();
            var limits = new Stack<KeyValuePair<int, string>>();
            int depth = 0;
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                if (k.IsName("dbo") && i + 1 < t.Count && t[i + 1].Is(".")) { i++; continue; }
                if (k.Is("WITH") && i + 2 < t.Count && t[i + 1].Is("(") && t[i + 2].Is("NOLOCK")) { i = Close(t, i + 1); continue; }
                if (k.Is("GETDATE") && i + 2 < t.Count && t[i + 1].Is("(")) { sb.Append(Now).Append(' '); i += 2; continue; }
                if (k.Is("COL_LENGTH") && i + 5 < t.Count && t[i + 1].Is("("))
                {
                    var table = t[i + 2].Text;
                    var column = t[i + 4].Text;
                    bool has = Columns(db, table).Any(c => string.Equals(c, column, StringComparison.OrdinalIgnoreCase));
                    // COL_LENGTH gives 1 for a column that exists, not its length in bytes as in
                    // SQL Server.
                    sb.Append(has ? "1 " : "NULL ");
                    i = Close(t, i + 1);
                    continue;
                }
                if (k.Is("CAST") && i + 1 < t.Count && t[i + 1].Is("("))
                {
                    int close = Close(t, i + 1);
                    int d = 0, asAt = -1;
                    for (int j = i + 1; j < close; j++)
                    {
                        if (t[j].Is("(")) d++;
                        if (t[j].Is(")")) d--;
                        if (d == 1 && t[j].Is("AS")) asAt = j;
                    }
                    if (asAt > 0 && IsDateType(t[asAt + 1].Text))
                    {
                        // A value that cannot be read as a date becomes NULL here. SQL Server's
                        // CAST to datetime raises a conversion error instead.
                        sb.Append("todatetime(").Append(Translate(db, t.GetRange(i + 2, asAt - i - 2))).Append(") ");
                        i = close;
                        continue;
                    }
                    if (asAt > 0)
                    {
                        sb.Append("CAST(").Append(Translate(db, t.GetRange(i + 2, asAt - i - 2))).Append(" AS ").Append(ColumnType(t.GetRange(asAt + 1, close - asAt - 1))).Append(") ");
                        i = close;
                        continue;
                    }
                }
                if (k.Is("CONVERT") && i + 1 < t.Count && t[i + 1].Is("("))
                {
                    int close = Close(t, i + 1);
                    var args = SplitList(t.GetRange(i + 2, close - i - 2));
                    sb.Append("tsqlconvert(").Append(Literal(string.Join("", args[0].Select(x => x.Text)))).Append(", ").Append(Translate(db, args[1]));
                    sb.Append(", ").Append(args.Count > 2 ? Translate(db, args[2]) : "NULL").Append(") ");
                    i = close;
                    continue;
                }
                if (k.Is("TOP") && i > 0 && (t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT")))
                {
                    int j = i + 1;
                    string count;
                    if (t[j].Is("(")) { count = t[j + 1].Text; j = Close(t, j); } else count = t[j].Text;
                    // TOP n PERCENT puts no limit on the rows, so all of them are returned.
                    if (j + 1 < t.Count && t[j + 1].Is("PERCENT")) j++;
                    else limits.Push(new KeyValuePair<int, string>(depth, count));
                    i = j;
                    continue;
                }
                if (k.Is("(")) depth++;
                if (k.Is(")"))
                {
                    if (limits.Count > 0 && limits.Peek().Key == depth) sb.Append("LIMIT ").Append(limits.Pop().Value).Append(' ');
                    depth--;
                }
                switch (k.Kind)
                {
                    case Kind.Ident: sb.Append(Quote(k.Text)); break;
                    case Kind.Str: sb.Append(Literal(k.Text)); break;
                    case Kind.Hex: sb.Append("X'").Append(k.Text.Length % 2 == 1 ? "0" + k.Text : k.Text).Append('\''); break;
                    case Kind.Param: sb.Append(k.Text.ToLowerInvariant()); break;
                    default: sb.Append(k.Text); break;
                }
                sb.Append(' ');
            }
            while (limits.Count > 0) sb.Append("LIMIT ").Append(limits.Pop().Value).Append(' ');
            return sb.ToString();
        }

        static bool IsDateType(string type)
        {
            return type.Equals("datetime", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The SQLite column type for a T-SQL type, e.g. [nvarchar](50).</summary>
        static string ColumnType(List<Token> type)
        {
            string s = type.Count == 0 ? "" : type[0].Text.ToLowerInvariant();
            if (s.Contains("int") || s == "bit") return "INTEGER";
            // Decimal, numeric and money values are stored as floating-point REAL, so they are not
            // exact as in SQL Server.
            if (s.Contains("money") || s == "decimal" || s == "numeric" || s == "float" || s == "real") return "REAL";
            if (s.Contains("binary") || s == "image") return "BLOB";
            if (s.Contains("date") || s.Contains("time")) return "TEXT";
            // Lengths such as nvarchar(50) are not enforced, so longer text is stored whole
            // instead of raising SQL Server's truncation error.
            return "TEXT COLLATE NOCASE";
        }

        // ---------------------------------------------------------------- tables

        class Column
        {
            public string Name, Type, Default;
            public bool NotNull, Identity;
            public string Sql { get { return Quote(Name) + " " + Type + (NotNull && !Identity ? " NOT NULL" : "") + (Default != null ? " DEFAULT (" + Default + ")" : ""); } }
        }

        Column ParseColumn(SqliteConnection db, List<Token> item)
        {
            var column = new Column { Name = item[0].Text };
            int i = 1;
            var type = new List<Token>();
            if (i < item.Count && (item[i].Kind == Kind.Word || item[i].Kind == Kind.Ident) && !item[i].Is("IDENTITY"))
            {
                type.Add(item[i++]);
                if (i < item.Count && item[i].Is("(")) { int c = Close(item, i); type.AddRange(item.GetRange(i, c - i + 1)); i = c + 1; }
            }
            column.Type = ColumnType(type);
            while (i < item.Count)
            {
                var k = item[i];
                if (k.Is("IDENTITY")) { column.Identity = true; i = i + 1 < item.Count && item[i + 1].Is("(") ? Close(item, i + 1) + 1 : i + 1; continue; }
                if (k.Is("NOT") && i + 1 < item.Count && item[i + 1].Is("NULL")) { column.NotNull = true; i += 2; continue; }
                if (k.Is("CONSTRAINT")) { i += 2; continue; }
                if (k.Is("PRIMARY")) break;
                if (k.Is("DEFAULT"))
                {
                    int end = i + 2;
                    if (item[i + 1].Is("(")) end = Close(item, i + 1) + 1;
                    else if (end < item.Count && item[end].Is("(")) end = Close(item, end) + 1;
                    column.Default = Translate(db, item.GetRange(i + 1, end - i - 1)).Trim();
                    i = end;
                    continue;
                }
                i++;
            }
            return column;
        }

        void CreateTable(SqliteConnection db, List<Token> t)
        {
            int open = t.FindIndex(x => x.Is("("));
            string table = t.Take(open).Last(x => x.Kind == Kind.Word || x.Kind == Kind.Ident).Text;
            var columns = new List<Column>();
            foreach (var item in SplitList(t.GetRange(open + 1, Close(t, open) - open - 1)))
            {
                // PRIMARY KEY and other table constraints are dropped, so keys and uniqueness are
                // never enforced. SQL Server enforces them.
                if (item.Count == 0 || item[0].Is("CONSTRAINT") || item[0].Is("PRIMARY")) continue;
                columns.Add(ParseColumn(db, item));
            }
            if (Columns(db, table).Count > 0)
                throw new SqlError("There is already an object named '" + table + "' in the database.");
            Exec(db, "CREATE TABLE " + Quote(table) + " (" + string.Join(", ", columns.Select(c => c.Sql)) + ")");
            foreach (var c in columns.Where(c => c.Identity)) Exec(db, IdentityTrigger(table, c.Name));
        }

        /// <summary>An IDENTITY column numbers the rows that do not name it and keeps a value an
        /// insert gives.</summary>
        static string IdentityTrigger(string table, string column)
        {
            // IDENTITY seed and increment are ignored: the next number is the largest value
            // present plus 1. For example, IDENTITY(100,5) gives 1, 2, 3, and numbers freed by
            // deleting the top rows are used again. An explicit value is accepted without SET
            // IDENTITY_INSERT, unlike SQL Server.
            return "CREATE TRIGGER " + Quote("identity_" + table) + " AFTER INSERT ON " + Quote(table) + " WHEN NEW." + Quote(column) + " IS NULL BEGIN UPDATE " + Quote(table) +
                " SET " + Quote(column) + " = (SELECT IFNULL(MAX(" + Quote(column) + "), 0) + 1 FROM " + Quote(table) + ") WHERE rowid = NEW.rowid; END";
        }

        /// <summary>Adds a column as SQL Server does: rows already there get NULL, or the default
        /// where the column is NOT NULL. SQLite would give them the default, so the table is
        /// rebuilt with the new column.</summary>
        void AddColumn(SqliteConnection db, string table, List<Token> item)
        {
            var column = ParseColumn(db, item);
            var existing = Columns(db, table);
            if (existing.Count == 0) throw new SqlError("Cannot find the object \"" + table + "\" because it does not exist or you do not have permissions.");
            if (existing.Any(c => string.Equals(c, column.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError("Column names in each table must be unique. Column name '" + column.Name + "' in table '" + table + "' is specified more than once.");
            string create = (string)Scalar(db, "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = @t COLLATE NOCASE", new Dictionary<string, object> { { "@t", table } });
            var triggers = new List<string>();
            using (var cmd = new SqliteCommand("SELECT sql FROM sqlite_master WHERE type = 'trigger' AND tbl_name = @t COLLATE NOCASE", db))
            {
                cmd.Parameters.AddWithValue("@t", table);
                using (var r = cmd.ExecuteReader()) while (r.Read()) triggers.Add(r.GetString(0));
            }
            string body = create.Substring(create.IndexOf('('));
            string value = column.Identity ? "rowid" : column.NotNull && column.Default != null ? "(" + column.Default + ")" : "NULL";
            string names = string.Join(", ", existing.Select(Quote));
            Exec(db, "SAVEPOINT addcolumn");
            try
            {
                Exec(db, "CREATE TABLE \"rebuild\" " + body.Substring(0, body.LastIndexOf(')')) + ", " + column.Sql + ")");
                Exec(db, "INSERT INTO \"rebuild\" (" + names + ", " + Quote(column.Name) + ") SELECT " + names + ", " + value + " FROM " + Quote(table));
                Exec(db, "DROP TABLE " + Quote(table));
                Exec(db, "ALTER TABLE \"rebuild\" RENAME TO " + Quote(table));
                foreach (var trigger in triggers) Exec(db, trigger);
                if (column.Identity) Exec(db, IdentityTrigger(table, column.Name));
                Exec(db, "RELEASE addcolumn");
            }
            catch
            {
                Exec(db, "ROLLBACK TO addcolumn");
                Exec(db, "RELEASE addcolumn");
                throw;
            }
        }

        static List<string> Columns(SqliteConnection db, string table)
        {
            var names = new List<string>();
            using (var cmd = new SqliteCommand("PRAGMA table_info(" + Quote(table) + ")", db))
            using (var r = cmd.ExecuteReader())
                while (r.Read()) names.Add(r.GetString(1));
            return names;
        }

        // ---------------------------------------------------------------- running SQLite

        static void Exec(SqliteConnection db, string sql)
        {
            try
            {
                using (var cmd = new SqliteCommand(sql, db)) cmd.ExecuteNonQuery();
            }
            catch (SqliteException ex) { throw new SqlError(ex.Message); }
        }

        static SqliteCommand Command(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            var cmd = new SqliteCommand(sql, db);
            // Every @-name in the text must be a passed parameter. DECLARE'd variables and system
            // functions such as @@IDENTITY or @@ROWCOUNT therefore fail here with "Must declare
            // the scalar variable", whereas SQL Server supports them.
            var used = new HashSet<string>(Tokenize(sql).Where(x => x.Kind == Kind.Param).Select(x => x.Text.ToLowerInvariant()));
            foreach (var p in parameters)
            {
                string name = p.Key.ToLowerInvariant();
                if (!name.StartsWith("@")) name = "@" + name;
                if (!used.Remove(name)) continue;
                object value = p.Value is decimal ? (object)(double)(decimal)p.Value : p.Value ?? DBNull.Value;
                cmd.Parameters.Add(new SqliteParameter(name, value));
            }
            if (used.Count > 0) throw new SqlError("Must declare the scalar variable \"" + used.First() + "\".");
            return cmd;
        }

        static object Scalar(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            try
            {
                using (var cmd = Command(db, sql, parameters)) return cmd.ExecuteScalar();
            }
            catch (SqliteException ex) { throw new SqlError(ex.Message); }
        }

        static Result Query(SqliteConnection db, string sql, Dictionary<string, object> parameters)
        {
            try
            {
                using (var cmd = Command(db, sql, parameters))
                using (var r = cmd.ExecuteReader())
                {
                    var result = new Result { Affected = Math.Max(r.RecordsAffected, 0) };
                    if (r.FieldCount > 0)
                    {
                        result.Columns = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToList();
                        result.Rows = new List<object[]>();
                        while (r.Read())
                        {
                            var row = new object[r.FieldCount];
                            r.GetValues(row);
                            result.Rows.Add(row);
                        }
                        result.Affected = result.Rows.Count;
                    }
                    return result;
                }
            }
            catch (SqliteException ex) { throw new SqlError(ex.Message); }
        }

        // ---------------------------------------------------------------- functions

        internal static bool TryDate(object value, out DateTime date)
        {
            date = default(DateTime);
            string s = value == null || value is DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            if (string.IsNullOrEmpty(s)) return false;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out date);
        }

        [SqliteFunction(Name = "isdate", Arguments = 1, FuncType = FunctionType.Scalar)]
        class IsDateFunction : SqliteFunction
        {
            public override object Invoke(object[] args) { DateTime d; return TryDate(args[0], out d) ? 1L : 0L; }
        }

        [SqliteFunction(Name = "todatetime", Arguments = 1, FuncType = FunctionType.Scalar)]
        class ToDateTimeFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime d;
                return TryDate(args[0], out d) ? (object)d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : DBNull.Value;
            }
        }

        /// <summary>CONVERT(type, value, style): dates in the styles the code uses, text cut to
        /// the type's length.</summary>
        [SqliteFunction(Name = "tsqlconvert", Arguments = 3, FuncType = FunctionType.Scalar)]
        class ConvertFunction : SqliteFunction
        {
            static readonly Dictionary<long, string> Styles = new Dictionary<long, string>
            {
                { 110, "MM-dd-yyyy" }, { 111, "yyyy/MM/dd" }
            };

            public override object Invoke(object[] args)
            {
                string type = ((string)args[0]).ToLowerInvariant();
                object value = args[1];
                if (value == null || value is DBNull) return DBNull.Value;
                DateTime d;
                if (IsDateType(type.Split('(')[0]))
                    return TryDate(value, out d) ? (object)d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) : DBNull.Value;
                string text;
                string format;
                // Only styles 110 and 111 format dates. Any other style, or none, gives the
                // value's stored text, where SQL Server applies the style or its own default
                // format.
                if (!(args[2] is DBNull) && args[2] != null && Styles.TryGetValue(Convert.ToInt64(args[2]), out format) && TryDate(value, out d))
                    text = d.ToString(format, CultureInfo.InvariantCulture);
                else
                    text = Convert.ToString(value, CultureInfo.InvariantCulture);
                int open = type.IndexOf('('), length;
                if (open > 0 && int.TryParse(type.Substring(open + 1).TrimEnd(')'), out length) && text.Length > length) text = text.Substring(0, length);
                return text;
            }
        }
    }
}
