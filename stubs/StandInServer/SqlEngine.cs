// Stand-in for the database server, not the project's code.
// The SQL work: one in-memory SQLite database per namespace (shared by every connection of that
// namespace while the server runs), statements run through the raw SQLite API so that column
// metadata, parameter binding and value types stay under control.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace StandInServer
{
    /// <summary>A SQL failure, with the number the reply header carries.</summary>
    internal sealed class SqlError : Exception
    {
        internal readonly int Code;
        internal SqlError(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>What the client's Column reads about one result column.</summary>
    internal sealed class ColumnMeta
    {
        internal string Name, Label, Table, Schema = "", DeclType;
        internal int Type = 12, Precision = 32767, Scale, Nullable = 1;
        internal bool AutoIncrement, CaseSensitive, ReadOnly, Unique, Aliased, Expression, Key, RowId;
        internal bool TypeFromDecl;

        /// <summary>The flag string: one char a flag, 1 when set, in the order Column reads them.</summary>
        internal string Flags()
        {
            bool[] f = { AutoIncrement, CaseSensitive, false, ReadOnly, false, Unique, Aliased, Expression, false, AutoIncrement, Key, RowId };
            char[] c = new char[f.Length];
            for (int i = 0; i < f.Length; i++) c[i] = f[i] ? (char)1 : (char)0;
            return new string(c);
        }

        internal bool IsStream { get { return Type == -1 || Type == -4; } }
    }

    /// <summary>What one parameter marker is told to be.</summary>
    internal sealed class ParamMeta
    {
        internal int Type = 12, Precision = 32767, Scale, Nullable = 1;
    }

    internal sealed class SqlResult
    {
        internal bool HasRows;
        internal List<ColumnMeta> Columns = new List<ColumnMeta>();
        internal List<object[]> Rows = new List<object[]>();
        internal long Changes;
    }

    internal static class SqlEngine
    {
        internal const string DefaultSchema = "SQLUser";
        private static readonly Dictionary<string, SqliteConnection> anchors = new Dictionary<string, SqliteConnection>();

        internal static IEnumerable<string> Namespaces
        {
            get { lock (anchors) return new List<string>(anchors.Keys); }
        }

        /// <summary>A new connection to the namespace's database; the database lives while the server runs.</summary>
        internal static SqliteConnection Open(string ns)
        {
            string key = (ns ?? "USER").ToUpperInvariant();
            // The database is in-memory only and lasts while its anchor connection stays open, so
            // every table is lost when this process ends, unlike an IRIS namespace, whose tables
            // persist on disk.
            string cs = "Data Source=standin_ns_" + Uri.EscapeDataString(key) + ";Mode=Memory;Cache=Shared";
            lock (anchors)
            {
                if (!anchors.ContainsKey(key))
                {
                    SqliteConnection anchor = new SqliteConnection(cs);
                    anchor.Open();
                    anchors[key] = anchor;
                }
            }
            SqliteConnection c = new SqliteConnection(cs);
            c.Open();
            // Every connection reads uncommitted data, whatever isolation level the session asked
            // for; IRIS honours READ COMMITTED, which hides other transactions' uncommitted
            // changes.
            raw.sqlite3_exec(c.Handle, "PRAGMA read_uncommitted = 1");
            raw.sqlite3_exec(c.Handle, InformationSchema.Replace("$NS", key.Replace("'", "''")));
            return c;
        }

        // ---------------------------------------------------------------- text

        private static readonly Regex qpar = new Regex(@":%qpar\((\d+)\)", RegexOptions.Compiled);
        private static readonly Regex schemaPrefix = new Regex("(?<![\\w\".])(\"" + DefaultSchema + "\"|" + DefaultSchema + ")\\s*\\.\\s*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// INFORMATION_SCHEMA.TABLES and .COLUMNS (which GetSchema's Columns reads in the native
        /// metadata format), as views of each connection over SQLite's own catalog.
        /// </summary>
        private const string InformationSchema =
            "CREATE TEMP VIEW IF NOT EXISTS \"INFORMATION_SCHEMA.TABLES\" AS SELECT '$NS' AS TABLE_CATALOG, '" + DefaultSchema + "' AS TABLE_SCHEMA, " +
            "name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE " +
            "FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%';" +
            "CREATE TEMP VIEW IF NOT EXISTS \"INFORMATION_SCHEMA.COLUMNS\" AS SELECT '$NS' AS TABLE_CATALOG, '" + DefaultSchema + "' AS TABLE_SCHEMA, " +
            "m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, " +
            "CASE WHEN p.\"notnull\" = 0 AND p.pk = 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, p.type AS DATA_TYPE " +
            "FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite_%'";
        private static readonly Regex informationSchema = new Regex(@"(?<![\w"".])INFORMATION_SCHEMA\s*\.\s*(\w+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex startTx = new Regex(@"^\s*START\s+TRANSACTION\b.*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex rowId = new Regex(@"(?<![\w""])%ID\b", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex top = new Regex(@"^(\s*SELECT\s+(?:DISTINCT\s+)?)TOP\s+(\?\d+|\d+|\(\s*\?\d+\s*\)|\(\s*\d+\s*\))\s+", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The few rewrites SQLite needs of what the client sends: its parameter markers become
        /// numbered markers, the default schema name is dropped, a leading TOP n becomes LIMIT, and
        /// INFORMATION_SCHEMA.X names the view "INFORMATION_SCHEMA.X", and %ID (a row's id) is SQLite's rowid.
        /// </summary>
        internal static string Translate(string sql)
        {
            string s = qpar.Replace(sql, "?$1");
            s = startTx.Replace(s, "BEGIN");
            s = informationSchema.Replace(s, "\"INFORMATION_SCHEMA.$1\"");
            // Only the SQLUser qualifier is removed, and every table is reported in that one
            // schema; IRIS keeps tables in many schemas and resolves each qualifier it is given.
            s = schemaPrefix.Replace(s, "");
            s = rowId.Replace(s, "rowid");
            Match m = top.Match(s);
            if (m.Success)
            {
                string rest = s.Substring(m.Length).TrimEnd();
                bool semi = rest.EndsWith(";");
                if (semi) rest = rest.Substring(0, rest.Length - 1);
                s = m.Groups[1].Value + rest + " LIMIT " + m.Groups[2].Value + (semi ? ";" : "");
            }
            return s;
        }

        /// <summary>The client treats a statement as a query when it starts with SELECT (or "(" SELECT).</summary>
        internal static bool IsQueryText(string sql)
        {
            string s = sql.TrimStart();
            while (s.StartsWith("(")) s = s.Substring(1).TrimStart();
            return s.StartsWith("SELECT", StringComparison.OrdinalIgnoreCase) &&
                (s.Length == 6 || !char.IsLetterOrDigit(s[6]));
        }

        // ---------------------------------------------------------------- running

        private static sqlite3_stmt Prepare(sqlite3 db, string sql)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                sqlite3_stmt st;
                int rc = raw.sqlite3_prepare_v2(db, sql, out st);
                if (rc == raw.SQLITE_OK)
                {
                    if (st == null || st.IsInvalid)
                        throw new SqlError(1, "empty statement");
                    return st;
                }
                if (st != null) st.Dispose();
                if ((rc == raw.SQLITE_LOCKED || rc == raw.SQLITE_BUSY) && DateTime.UtcNow < until)
                {
                    Thread.Sleep(20);
                    continue;
                }
                throw Error(db, rc);
            }
        }

        /// <summary>One step, waiting while another connection holds the table.</summary>
        private static int Step(sqlite3 db, sqlite3_stmt st)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (true)
            {
                int rc = raw.sqlite3_step(st);
                if ((rc == raw.SQLITE_LOCKED || rc == raw.SQLITE_BUSY) && DateTime.UtcNow < until)
                {
                    raw.sqlite3_reset(st);
                    Thread.Sleep(20);
                    continue;
                }
                return rc;
            }
        }

        internal static SqlError Error(sqlite3 db, int rc)
        {
            string msg = raw.sqlite3_errmsg(db).utf8_to_string();
            return new SqlError(CodeOf(msg), msg);
        }

        /// <summary>
        /// The number sent for a failure. The client maps it to a SQLSTATE: 30 to S0002 (no such
        /// table), 31 to S0022 (no such column), 108 to 23000 (a constraint), 1 to 37000.
        /// </summary>
        internal static int CodeOf(string msg)
        {
            // Only three kinds of failure get their own number here, and every other SQLite
            // message becomes 1; IRIS reports a distinct SQLCODE for many more error kinds.
            if (msg.StartsWith("no such table")) return 30;
            if (msg.StartsWith("no such column")) return 31;
            if (msg.Contains("constraint failed")) return 108;
            return 1;
        }

        internal static void Exec(sqlite3 db, string sql)
        {
            sqlite3_stmt st = Prepare(db, sql);
            try
            {
                int rc = Step(db, st);
                if (rc != raw.SQLITE_DONE && rc != raw.SQLITE_ROW)
                    throw Error(db, rc);
            }
            finally { st.Dispose(); }
        }

        private static void Bind(sqlite3 db, sqlite3_stmt st, object[] args)
        {
            int n = raw.sqlite3_bind_parameter_count(st);
            for (int i = 1; i <= n; i++)
            {
                object v = args != null && i <= args.Length ? args[i - 1] : null;
                int rc;
                if (v == null || v is DBNull) rc = raw.sqlite3_bind_null(st, i);
                else if (v is long) rc = raw.sqlite3_bind_int64(st, i, (long)v);
                else if (v is int) rc = raw.sqlite3_bind_int64(st, i, (int)v);
                else if (v is bool) rc = raw.sqlite3_bind_int64(st, i, (bool)v ? 1 : 0);
                else if (v is double) rc = raw.sqlite3_bind_double(st, i, (double)v);
                else if (v is decimal) rc = raw.sqlite3_bind_text(st, i, Encoding.UTF8.GetBytes(((decimal)v).ToString(CultureInfo.InvariantCulture)));
                else if (v is byte[]) rc = raw.sqlite3_bind_blob(st, i, (byte[])v);
                else rc = raw.sqlite3_bind_text(st, i, Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)));
                if (rc != raw.SQLITE_OK) throw Error(db, rc);
            }
        }

        /// <summary>Runs a statement whose parameters are named (:name), taking values by upper-case name.</summary>
        internal static SqlResult RunNamed(sqlite3 db, string sql, Dictionary<string, object> vars)
        {
            sqlite3_stmt st = Prepare(db, sql);
            object[] args;
            try
            {
                int n = raw.sqlite3_bind_parameter_count(st);
                args = new object[n];
                for (int i = 1; i <= n; i++)
                {
                    string name = Z(raw.sqlite3_bind_parameter_name(st, i));
                    object v;
                    if (name != null && name.Length > 1 && vars.TryGetValue(name.Substring(1).ToUpperInvariant(), out v)) args[i - 1] = v;
                }
            }
            finally { st.Dispose(); }
            return Run(db, sql, args);
        }

        private static object ColumnValue(sqlite3_stmt st, int i)
        {
            switch (raw.sqlite3_column_type(st, i))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(st, i);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(st, i);
                case raw.SQLITE_TEXT: return Encoding.UTF8.GetString(raw.sqlite3_column_blob(st, i));
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(st, i).ToArray();
                default: return null;
            }
        }

        /// <summary>Runs a statement. Rows are kept when the statement returns any (maxRows 0: all).</summary>
        internal static SqlResult Run(sqlite3 db, string sql, object[] args, int maxRows = 0)
        {
            SqlResult r = new SqlResult();
            sqlite3_stmt st = Prepare(db, sql);
            try
            {
                Bind(db, st, args);
                int cols = raw.sqlite3_column_count(st);
                r.HasRows = cols > 0;
                if (r.HasRows) r.Columns = Describe(db, st);
                long before = raw.sqlite3_total_changes(db);
                while (true)
                {
                    int rc = Step(db, st);
                    if (rc == raw.SQLITE_DONE) break;
                    if (rc != raw.SQLITE_ROW) throw Error(db, rc);
                    if (maxRows > 0 && r.Rows.Count >= maxRows) continue;
                    object[] row = new object[cols];
                    for (int i = 0; i < cols; i++) row[i] = ColumnValue(st, i);
                    r.Rows.Add(row);
                }
                r.Changes = raw.sqlite3_total_changes(db) - before;
                if (r.HasRows) TypeFromValues(r.Columns, r.Rows);
                return r;
            }
            finally { st.Dispose(); }
        }

        /// <summary>
        /// Column metadata without running the statement; a read-only statement is stepped once
        /// with null parameters so that expression columns get a type from a value.
        /// </summary>
        internal static List<ColumnMeta> DescribeOnly(sqlite3 db, string sql)
        {
            sqlite3_stmt st = Prepare(db, sql);
            try
            {
                List<ColumnMeta> cols = Describe(db, st);
                if (raw.sqlite3_stmt_readonly(st) != 0 && cols.Exists(c => !c.TypeFromDecl))
                {
                    List<object[]> rows = new List<object[]>();
                    if (Step(db, st) == raw.SQLITE_ROW)
                    {
                        object[] row = new object[cols.Count];
                        for (int i = 0; i < cols.Count; i++) row[i] = ColumnValue(st, i);
                        rows.Add(row);
                    }
                    TypeFromValues(cols, rows);
                }
                return cols;
            }
            finally { st.Dispose(); }
        }

        private static string Z(utf8z z)
        {
            try { return z.utf8_to_string(); } catch { return null; }
        }

        private static List<ColumnMeta> Describe(sqlite3 db, sqlite3_stmt st)
        {
            List<ColumnMeta> list = new List<ColumnMeta>();
            int n = raw.sqlite3_column_count(st);
            for (int i = 0; i < n; i++)
            {
                ColumnMeta c = new ColumnMeta();
                c.Name = Z(raw.sqlite3_column_name(st, i)) ?? ("Expression_" + (i + 1));
                c.DeclType = Z(raw.sqlite3_column_decltype(st, i));
                c.Table = Z(raw.sqlite3_column_table_name(st, i));
                string origin = Z(raw.sqlite3_column_origin_name(st, i));
                c.Label = origin ?? c.Name;
                c.Aliased = origin != null && !string.Equals(origin, c.Name, StringComparison.OrdinalIgnoreCase);
                c.Expression = c.Table == null;
                c.ReadOnly = c.Expression;
                if (c.Table != null)
                {
                    c.Schema = DefaultSchema;
                    string dt, coll;
                    int notNull, pk, autoinc;
                    if (raw.sqlite3_table_column_metadata(db, null, c.Table, origin, out dt, out coll, out notNull, out pk, out autoinc) == raw.SQLITE_OK)
                    {
                        c.Nullable = notNull != 0 || pk != 0 ? 0 : 1;
                        c.Key = pk != 0;
                        c.AutoIncrement = autoinc != 0;
                        if (pk != 0 && PrimaryKeyColumns(db, c.Table) == 1) c.Unique = true;
                    }
                }
                else
                {
                    c.Table = "";
                }
                if (c.DeclType != null) ApplyDeclType(c, c.DeclType);
                list.Add(c);
            }
            return list;
        }

        private static int PrimaryKeyColumns(sqlite3 db, string table)
        {
            int n = 0;
            SqlResult r = Run(db, "SELECT pk FROM pragma_table_info(?1)", new object[] { table });
            foreach (object[] row in r.Rows) if (row[0] is long && (long)row[0] > 0) n++;
            return n;
        }

        private static readonly Regex sizeArgs = new Regex(@"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)", RegexOptions.Compiled);

        /// <summary>The client's SQL type numbers, chosen from a declared column type.</summary>
        internal static int TypeOfDecl(string decl)
        {
            string d = decl.ToUpperInvariant();
            if (d.Contains("LONGVARBINARY") || d.Contains("LONG VARBINARY") || d.Contains("BLOB") || d.Contains("IMAGE")) return -4;
            if (d.Contains("LONGVARCHAR") || d.Contains("LONG VARCHAR") || d.Contains("CLOB") || d.Contains("LONGTEXT") || d.Contains("NTEXT")) return -1;
            if (d.Contains("VARBINARY") || d.Contains("BINARY")) return -3;
            if (d.Contains("UNIQUEIDENTIFIER") || d.Contains("GUID")) return -11;
            if (d.Contains("BIGINT")) return -5;
            if (d.Contains("TINYINT")) return -6;
            if (d.Contains("SMALLINT")) return 5;
            if (d.Contains("INT")) return 4;
            if (d.Contains("BIT") || d.Contains("BOOL")) return -7;
            if (d.Contains("DOUBLE") || d.Contains("FLOAT") || d.Contains("REAL")) return 8;
            if (d.Contains("NUMERIC") || d.Contains("DECIMAL") || d.Contains("MONEY")) return 2;
            if (d.Contains("TIMESTAMP") || d.Contains("DATETIME")) return 11;
            if (d.Contains("DATE")) return 9;
            if (d.Contains("TIME")) return 10;
            if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("STRING")) return 12;
            return 0;
        }

        private static void ApplyDeclType(ColumnMeta c, string decl)
        {
            int t = TypeOfDecl(decl);
            if (t == 0) return;
            c.Type = t;
            c.TypeFromDecl = true;
            Match m = sizeArgs.Match(decl);
            int p = m.Success ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : -1;
            int s = m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : -1;
            SizeOf(t, p, s, out c.Precision, out c.Scale);
            c.CaseSensitive = t == 12 || t == -1;
        }

        internal static void SizeOf(int type, int p, int s, out int precision, out int scale)
        {
            scale = 0;
            switch (type)
            {
                case -5: precision = 19; break;
                case -6: precision = 3; break;
                case 5: precision = 5; break;
                case 4: precision = 10; break;
                case -7: precision = 1; break;
                case 8: precision = 15; break;
                case 2: precision = p > 0 ? p : 18; scale = s >= 0 ? s : 0; break;
                case 9: precision = 10; break;
                case 10: precision = 8; break;
                case 11: precision = 19; break;
                case -11: precision = 36; break;
                case -1:
                case -4: precision = int.MaxValue; break;
                default: precision = p > 0 ? p : 32767; break;
            }
        }

        /// <summary>Columns without a declared type take one from their values.</summary>
        private static void TypeFromValues(List<ColumnMeta> cols, List<object[]> rows)
        {
            for (int i = 0; i < cols.Count; i++)
            {
                ColumnMeta c = cols[i];
                bool isNumericWithoutScale = c.TypeFromDecl && c.Type == 2 && c.DeclType != null && !sizeArgs.IsMatch(c.DeclType);
                if (c.TypeFromDecl && !isNumericWithoutScale) continue;
                int type = 0, maxLen = 0, maxScale = 0;
                foreach (object[] row in rows)
                {
                    object v = row[i];
                    if (v == null) continue;
                    int t;
                    if (v is long) t = ((long)v >= int.MinValue && (long)v <= int.MaxValue) ? 4 : -5;
                    else if (v is double)
                    {
                        t = 8;
                        string txt = ((double)v).ToString("R", CultureInfo.InvariantCulture);
                        int dot = txt.IndexOf('.');
                        if (dot >= 0 && txt.IndexOf('E') < 0) maxScale = Math.Max(maxScale, txt.Length - dot - 1);
                    }
                    else if (v is byte[]) { t = -3; maxLen = Math.Max(maxLen, ((byte[])v).Length); }
                    else { t = 12; maxLen = Math.Max(maxLen, ((string)v).Length); }
                    if (type == 0 || type == t) type = t;
                    else if ((type == 4 && t == -5) || (type == -5 && t == 4)) type = -5;
                    else if ((type == 4 || type == -5) && t == 8 || type == 8 && (t == 4 || t == -5)) type = 8;
                    else type = 12;
                }
                if (isNumericWithoutScale)
                {
                    c.Scale = maxScale;
                    continue;
                }
                if (type == 0) type = 12;
                c.Type = type;
                SizeOf(type, -1, -1, out c.Precision, out c.Scale);
                if ((type == 12 || type == -3) && maxLen > c.Precision) c.Precision = maxLen;
            }
        }

        // ---------------------------------------------------------------- parameters

        private static readonly Regex insertCols = new Regex(@"^\s*INSERT\s+INTO\s+(""[^""]+""|[\w.]+)\s*\(([^)]*)\)\s*VALUES\s*\((.*)\)\s*;?\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex compareTo = new Regex(@"(""[^""]+""|\w+)\s*(?:=|<>|!=|<=|>=|<|>|\bLIKE\b)\s*\?(\d+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static readonly Regex tableAfter = new Regex(@"\b(?:UPDATE|FROM|INTO|JOIN)\s+(""[^""]+""|\w+)", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The type of each parameter marker, from the column it is written to or compared with
        /// where the statement shows it plainly; VARCHAR otherwise.
        /// </summary>
        internal static ParamMeta[] DescribeParams(sqlite3 db, string sql, int count)
        {
            // Parameter types are guessed only from an INSERT column list or a plain "column op
            // ?n" comparison, and every other marker stays VARCHAR; IRIS derives each marker's
            // type from its full parse of the statement.
            ParamMeta[] ps = new ParamMeta[count];
            for (int i = 0; i < count; i++) ps[i] = new ParamMeta();
            if (count == 0) return ps;
            try
            {
                Match ins = insertCols.Match(sql);
                if (ins.Success)
                {
                    string table = Unquote(ins.Groups[1].Value);
                    string[] names = ins.Groups[2].Value.Split(',');
                    List<string> vals = ProcedureStore.SplitTop(ins.Groups[3].Value, ',');
                    for (int k = 0; k < names.Length && k < vals.Count; k++)
                    {
                        Match pm = Regex.Match(vals[k].Trim(), @"^\?(\d+)$");
                        if (pm.Success) Fill(db, ps, table, Unquote(names[k].Trim()), int.Parse(pm.Groups[1].Value));
                    }
                }
                MatchCollection tables = tableAfter.Matches(sql);
                foreach (Match cm in compareTo.Matches(sql))
                    foreach (Match tm in tables)
                        if (Fill(db, ps, Unquote(tm.Groups[1].Value), Unquote(cm.Groups[1].Value), int.Parse(cm.Groups[2].Value)))
                            break;
            }
            catch (Exception) { }
            return ps;
        }

        private static bool Fill(sqlite3 db, ParamMeta[] ps, string table, string column, int marker)
        {
            if (marker < 1 || marker > ps.Length) return false;
            string dt, coll;
            int notNull, pk, autoinc;
            if (raw.sqlite3_table_column_metadata(db, null, table, column, out dt, out coll, out notNull, out pk, out autoinc) != raw.SQLITE_OK)
                return false;
            int t = dt == null ? 0 : TypeOfDecl(dt);
            if (t == 0) return true;
            ParamMeta p = ps[marker - 1];
            p.Type = t;
            Match m = sizeArgs.Match(dt);
            SizeOf(t, m.Success ? int.Parse(m.Groups[1].Value) : -1, m.Success && m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : -1, out p.Precision, out p.Scale);
            p.Nullable = notNull != 0 || pk != 0 ? 0 : 1;
            return true;
        }

        private static string Unquote(string s)
        {
            s = s.Trim();
            int dot = s.LastIndexOf('.');
            if (dot >= 0 && !s.EndsWith("\"")) s = s.Substring(dot + 1);
            if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
            return s;
        }

        // ---------------------------------------------------------------- catalog

        /// <summary>A SQL LIKE pattern (% and _) as a case-blind test.</summary>
        internal static bool Like(string value, string pattern)
        {
            if (pattern == null || pattern == "%") return true;
            string re = "^" + Regex.Escape(pattern).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value ?? "", re, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        internal static List<string[]> Tables(sqlite3 db)
        {
            List<string[]> r = new List<string[]>();
            foreach (object[] row in Run(db, "SELECT name, type FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite_%' ORDER BY name", null).Rows)
                r.Add(new[] { (string)row[0], ((string)row[1]) == "view" ? "VIEW" : "TABLE" });
            return r;
        }

        /// <summary>Columns of a table: name, declared type, not null, primary key order, default.</summary>
        internal static List<object[]> TableColumns(sqlite3 db, string table)
        {
            List<object[]> r = new List<object[]>();
            foreach (object[] row in Run(db, "SELECT name, type, \"notnull\", pk, dflt_value FROM pragma_table_info(?1)", new object[] { table }).Rows)
                r.Add(row);
            return r;
        }
    }
}
