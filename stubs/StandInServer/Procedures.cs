// Stand-in for the database server, not the project's code.
// Stored procedures, which SQLite lacks: CREATE PROCEDURE keeps a plain procedure in the
// namespace (while the server runs), and the client's call messages run it. A procedure is
//   CREATE PROCEDURE name([IN|OUT|INOUT] p type, ...) [RETURNS type] [LANGUAGE SQL] BEGIN s; s; ... END
// (or "AS s"), each s being SQL that names the parameters as :p, "SET :p = expr" for an output,
// or "RETURN expr". The last SELECT gives the procedure's result set; a body with more than one
// SELECT gives one result set each, in order, through the client's multiple result set messages.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SQLitePCL;

namespace StandInServer
{
    internal sealed class ProcParam
    {
        internal string Name;
        internal string Type;
        internal int Mode;              // the client's PARAM_MODE: 1 in, 2 in/out, 4 out, 5 return value
    }

    internal sealed class Procedure
    {
        internal string Name;
        internal List<ProcParam> Params = new List<ProcParam>();
        internal string Returns;        // null: no return value
        internal List<string> Body = new List<string>();
        internal bool IsQuery;
        internal bool MultipleResults;

        /// <summary>
        /// The kind number the client reads first: odd when rows come back, above 1 with a return
        /// value; for several result sets -1, or -2 with a return value.
        /// </summary>
        internal int Kind { get { return MultipleResults ? (Returns != null ? -2 : -1) : (IsQuery ? 1 : 0) + (Returns != null ? 2 : 0); } }

        /// <summary>Parameters as the server counts them, the return value first.</summary>
        internal List<ProcParam> ServerParams
        {
            get
            {
                List<ProcParam> r = new List<ProcParam>();
                if (Returns != null) r.Add(new ProcParam { Name = "Return_Value", Type = Returns, Mode = 5 });
                r.AddRange(Params);
                return r;
            }
        }
    }

    internal static class ProcedureStore
    {
        private static readonly Dictionary<string, Dictionary<string, Procedure>> byNamespace = new Dictionary<string, Dictionary<string, Procedure>>();

        private static readonly Regex create = new Regex(
            @"^\s*CREATE\s+(?:OR\s+REPLACE\s+)?PROCEDURE\s+([\w.""%]+)\s*\((.*?)\)\s*(?:RETURNS\s+(\w+(?:\s*\([^)]*\))?)\s*)?(?:LANGUAGE\s+SQL\s*)?(?:BEGIN\b(.*)\bEND\s*;?|AS\b(.*))\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
        private static readonly Regex drop = new Regex(@"^\s*DROP\s+PROCEDURE\s+([\w.""%]+)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        internal static string Key(string name)
        {
            string n = name.Trim().Trim('{', '}').Trim();
            int dot = n.LastIndexOf('.');
            if (dot >= 0) n = n.Substring(dot + 1);
            return n.Trim('"').ToUpperInvariant();
        }

        internal static bool IsDefinition(string sql)
        {
            return create.IsMatch(sql) || drop.IsMatch(sql);
        }

        /// <summary>Handles CREATE/DROP PROCEDURE; false when the text is neither.</summary>
        internal static bool TryDefine(string ns, string sql)
        {
            Match m = create.Match(sql);
            if (m.Success)
            {
                Procedure p = new Procedure { Name = Key(m.Groups[1].Value) };
                foreach (string part in SplitTop(m.Groups[2].Value, ','))
                {
                    string d = part.Trim();
                    if (d.Length == 0) continue;
                    int mode = 1;
                    Match dm = Regex.Match(d, @"^(IN|OUT|INOUT)\s+", RegexOptions.IgnoreCase);
                    if (dm.Success)
                    {
                        string k = dm.Groups[1].Value.ToUpperInvariant();
                        mode = k == "IN" ? 1 : k == "OUT" ? 4 : 2;
                        d = d.Substring(dm.Length);
                    }
                    int sp = d.IndexOfAny(new[] { ' ', '\t', '\r', '\n' });
                    p.Params.Add(new ProcParam { Name = sp < 0 ? d : d.Substring(0, sp), Type = sp < 0 ? "VARCHAR" : d.Substring(sp).Trim(), Mode = mode });
                }
                if (m.Groups[3].Success) p.Returns = m.Groups[3].Value;
                string body = m.Groups[4].Success ? m.Groups[4].Value : m.Groups[5].Value;
                foreach (string s in SplitTop(body, ';'))
                    if (s.Trim().Length > 0) p.Body.Add(s.Trim());
                p.IsQuery = p.Body.Exists(s => SqlEngine.IsQueryText(s));
                p.MultipleResults = p.Body.FindAll(s => SqlEngine.IsQueryText(s)).Count > 1;
                lock (byNamespace)
                {
                    if (!byNamespace.ContainsKey(ns)) byNamespace[ns] = new Dictionary<string, Procedure>();
                    byNamespace[ns][p.Name] = p;
                }
                return true;
            }
            m = drop.Match(sql);
            if (m.Success)
            {
                lock (byNamespace)
                {
                    Dictionary<string, Procedure> d;
                    if (!byNamespace.TryGetValue(ns, out d) || !d.Remove(Key(m.Groups[1].Value)))
                        throw new SqlError(362, "no such procedure: " + m.Groups[1].Value);
                }
                return true;
            }
            return false;
        }

        internal static Procedure Find(string ns, string name)
        {
            lock (byNamespace)
            {
                Dictionary<string, Procedure> d;
                Procedure p;
                if (byNamespace.TryGetValue(ns, out d) && d.TryGetValue(Key(name), out p)) return p;
            }
            throw new SqlError(428, "no such procedure: " + name);
        }

        internal static List<Procedure> All(string ns)
        {
            lock (byNamespace)
            {
                Dictionary<string, Procedure> d;
                return byNamespace.TryGetValue(ns, out d) ? new List<Procedure>(d.Values) : new List<Procedure>();
            }
        }

        internal static List<string> SplitTop(string s, char sep)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            bool quote = false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\'') quote = !quote;
                else if (quote) continue;
                else if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == sep && depth == 0) { parts.Add(s.Substring(start, i - start)); start = i + 1; }
            }
            parts.Add(s.Substring(start));
            return parts;
        }

        private static readonly Regex setStmt = new Regex(@"^SET\s+:?(\w+)\s*=\s*(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex returnStmt = new Regex(@"^RETURN\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        /// <summary>
        /// Runs a procedure; vars holds the parameters by upper-case name and gets the outputs.
        /// Each SELECT's result is added to sets when it is given.
        /// </summary>
        internal static SqlResult Run(sqlite3 db, Procedure p, Dictionary<string, object> vars, out object returnValue, List<SqlResult> sets = null)
        {
            returnValue = null;
            SqlResult rows = null;
            long changes = 0;
            foreach (string s in p.Body)
            {
                Match m = returnStmt.Match(s);
                if (m.Success)
                {
                    returnValue = Eval(db, m.Groups[1].Value, vars);
                    break;
                }
                m = setStmt.Match(s);
                if (m.Success)
                {
                    vars[m.Groups[1].Value.ToUpperInvariant()] = Eval(db, m.Groups[2].Value, vars);
                    continue;
                }
                SqlResult r = SqlEngine.RunNamed(db, SqlEngine.Translate(s), vars);
                if (r.HasRows) { rows = r; sets?.Add(r); }
                else changes += r.Changes;
            }
            if (rows == null) rows = new SqlResult();
            rows.Changes = changes;
            return rows;
        }

        private static object Eval(sqlite3 db, string expr, Dictionary<string, object> vars)
        {
            SqlResult r = SqlEngine.RunNamed(db, "SELECT " + SqlEngine.Translate(expr), vars);
            return r.Rows.Count > 0 ? r.Rows[0][0] : null;
        }
    }

    internal sealed partial class Session
    {
        private readonly Dictionary<int, Procedure> procCursors = new Dictionary<int, Procedure>();
        private readonly Dictionary<int, Queue<SqlResult>> moreResults = new Dictionary<int, Queue<SqlResult>>();   // by statement id

        internal static void RegisterProcedures()
        {
            Dispatcher.Register("SP", (s, m, b) => s.PrepareProcedure(m, b));
            Dispatcher.Register("DS", (s, m, b) => s.DirectProcedure(m, b));
            Dispatcher.Register("SU", (s, m, b) => s.PreparedProcedure(m, b, false));
            Dispatcher.Register("SQ", (s, m, b) => s.PreparedProcedure(m, b, true));
            Dispatcher.Register("SF", (s, m, b) => s.ReplyNextRows(m));
            Dispatcher.Register("MS", (s, m, b) => s.ExecuteMultipleResults(m, b));
            Dispatcher.Register("MR", (s, m, b) => s.NextResultSet(m, b));
            Dispatcher.Register("MD", (s, m, b) => s.ReplyNextRows(m));
        }

        /// <summary>What processStoredProcedureMetaData reads: kind, columns when rows come back, the parameters.</summary>
        private void WriteProcMeta(ListWriter w, Procedure p, List<ColumnMeta> cols)
        {
            w.Set(p.Kind);
            if (p.Kind % 2 == 1) WriteColumns(w, cols ?? new List<ColumnMeta>());
            List<ProcParam> ps = p.ServerParams;
            w.Set(ps.Count);
            foreach (ProcParam pp in ps)
            {
                int type = SqlEngine.TypeOfDecl(pp.Type);
                if (type == 0 || type == -1 || type == -4) type = 12;
                int prec, scale;
                System.Text.RegularExpressions.Match sz = System.Text.RegularExpressions.Regex.Match(pp.Type, @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
                SqlEngine.SizeOf(type, sz.Success ? int.Parse(sz.Groups[1].Value) : -1, sz.Success && sz.Groups[2].Success ? int.Parse(sz.Groups[2].Value) : -1, out prec, out scale);
                w.Set(type).Set(prec).Set(scale).Set(1).Set(pp.Name).Set(pp.Mode);
            }
        }

        /// <summary>The arguments as writeStoredProcedureParameters sends them (no return value slot).</summary>
        private Dictionary<string, object> ReadProcArgs(ListReader b, Procedure p)
        {
            b.NextInt();
            int n = b.NextInt();
            Dictionary<string, object> vars = new Dictionary<string, object>();
            for (int i = 0; i < n; i++)
            {
                Item it = b.Next();
                object v = it.IsNull ? null : ParamValue(it, new Cursor(), i);
                if (i < p.Params.Count) vars[p.Params[i].Name.ToUpperInvariant()] = v;
            }
            foreach (ProcParam pp in p.Params)
                if (!vars.ContainsKey(pp.Name.ToUpperInvariant())) vars[pp.Name.ToUpperInvariant()] = null;
            return vars;
        }

        /// <summary>One value a parameter, the return value first, as GetOutputParameters reads them.</summary>
        private static void WriteOutputs(ListWriter w, Procedure p, Dictionary<string, object> vars, object returnValue)
        {
            if (p.Returns != null) w.SetValue(returnValue);
            foreach (ProcParam pp in p.Params) w.SetValue(vars[pp.Name.ToUpperInvariant()]);
        }

        private void PrepareProcedure(Message m, ListReader b)
        {
            Procedure p = ProcedureStore.Find(Namespace, b.NextString() ?? "");
            procCursors[m.StatementId] = p;
            ListWriter w = new ListWriter();
            WriteProcMeta(w, p, p.Kind % 2 == 1 ? DescribeProcRows(p) : null);
            Reply(m, w);
        }

        /// <summary>Result columns of a query procedure, from its last SELECT.</summary>
        private List<ColumnMeta> DescribeProcRows(Procedure p)
        {
            string last = p.Body.FindLast(s => SqlEngine.IsQueryText(s));
            return SqlEngine.DescribeOnly(Db, SqlEngine.Translate(last));
        }

        private void DirectProcedure(Message m, ListReader b)
        {
            Procedure p = ProcedureStore.Find(Namespace, b.NextString() ?? "");
            if (p.MultipleResults)
            {
                // the client then runs it with EXECUTE_MULTIPLE_RESULT_SETS
                procCursors[m.StatementId] = p;
                ListWriter meta = new ListWriter();
                WriteProcMeta(meta, p, null);
                Reply(m, meta);
                return;
            }
            b.NextInt();                     // static cursor
            b.NextInt();                     // timeout
            int maxRows = b.NextInt();
            Dictionary<string, object> vars = ReadProcArgs(b, p);
            BeginIfNeeded();
            object ret;
            SqlResult r = ProcedureStore.Run(Db, p, vars, out ret);
            procCursors[m.StatementId] = p;
            ListWriter w = new ListWriter();
            WriteProcMeta(w, p, r.HasRows ? r.Columns : (p.IsQuery ? DescribeProcRows(p) : null));
            WriteOutputs(w, p, vars, ret);
            if (!p.IsQuery) w.Set(r.Changes);
            Reply(m, w);
            if (p.IsQuery) ReplyProcRows(m, r, maxRows);
        }

        private void PreparedProcedure(Message m, ListReader b, bool query)
        {
            Procedure p;
            if (!procCursors.TryGetValue(m.StatementId, out p)) { Reply(m, null, 404); return; }
            b.NextInt();
            b.NextInt();
            int maxRows = b.NextInt();
            Dictionary<string, object> vars = ReadProcArgs(b, p);
            BeginIfNeeded();
            object ret;
            SqlResult r = ProcedureStore.Run(Db, p, vars, out ret);
            ListWriter w = new ListWriter();
            WriteOutputs(w, p, vars, ret);
            if (!query) w.Set(r.Changes);
            Reply(m, w);
            if (query) ReplyProcRows(m, r, maxRows);
        }

        /// <summary>
        /// EXECUTE_MULTIPLE_RESULT_SETS: static cursor, timeout, the arguments. The reply holds the
        /// outputs, then -1 and the first result set's columns and rows (executeMultipleResultSets).
        /// </summary>
        private void ExecuteMultipleResults(Message m, ListReader b)
        {
            Procedure p;
            if (!procCursors.TryGetValue(m.StatementId, out p)) { Reply(m, null, 404); return; }
            b.NextInt();
            b.NextInt();
            Dictionary<string, object> vars = ReadProcArgs(b, p);
            BeginIfNeeded();
            object ret;
            List<SqlResult> sets = new List<SqlResult>();
            ProcedureStore.Run(Db, p, vars, out ret, sets);
            moreResults[m.StatementId] = new Queue<SqlResult>(sets);
            ListWriter w = new ListWriter();
            WriteOutputs(w, p, vars, ret);
            ReplyResultSet(m, w);
        }

        /// <summary>GET_MORE_RESULTS (the flag 1: close the current one): the next result set, or -2 when none is left.</summary>
        private void NextResultSet(Message m, ListReader b)
        {
            b.NextInt();
            ReplyResultSet(m, new ListWriter());
        }

        private void ReplyResultSet(Message m, ListWriter w)
        {
            Queue<SqlResult> q;
            pendingRows.Remove(m.StatementId);
            if (!moreResults.TryGetValue(m.StatementId, out q) || q.Count == 0)
            {
                moreResults.Remove(m.StatementId);
                Reply(m, w.Set(-2), 100);
                return;
            }
            SqlResult r = q.Dequeue();
            w.Set(-1);
            WriteColumns(w, r.Columns);
            ReplyRows(m, r.Columns, r.Rows, w);
        }

        private void ReplyProcRows(Message m, SqlResult r, int maxRows)
        {
            List<object[]> rows = maxRows > 0 && r.Rows.Count > maxRows ? r.Rows.GetRange(0, maxRows) : r.Rows;
            ReplyRows(m, r.Columns, rows);
        }
    }
}
