// Stand-in for the database server, not the project's code.
// The connection and SQL messages of the client library (IRISADOConnection, IRISCommand,
// IRISDataReader, IRISStream, IRISTransaction), answered in the layout those classes read.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace StandInServer
{
    /// <summary>A statement the client refers to by its server cursor number.</summary>
    internal sealed class Cursor
    {
        internal int Id;
        internal string Sql;            // as SQLite runs it
        internal bool IsQuery;
        internal int[] Markers;         // per marker: 99 for a literal the client replaced, 63 for its own
        internal int[] Formats;         // per marker: the literal's cast class (1 int, 2 number, 3..6 text)
        internal List<ColumnMeta> Columns;
        internal ParamMeta[] Params;
    }

    /// <summary>The rows of a result not yet sent, until the client fetches them.</summary>
    internal sealed class PendingRows
    {
        internal List<ColumnMeta> Columns;
        internal List<object[]> Rows;
        internal int Next;              // the first row not yet sent
    }

    /// <summary>Stream data held for a handle the client got from this server.</summary>
    internal sealed class StreamData
    {
        internal bool Binary;
        internal List<byte> Bytes = new List<byte>();   // binary content, or UTF-8 of the text
        internal long Position;                         // where the next read starts (characters for text)
    }

    internal sealed partial class Session
    {
        /// <summary>The version this server speaks; the client refuses anything below 57.</summary>
        private const int ProtocolVersion = 69;
        internal const string VersionText = "Stand-in database server (SQLite) Version 2024.1.0.1";
        private const int FlagStatementCached = 1;
        /// <summary>Rows a reply carries: the client asks for no fetch size.</summary>
        private const int RowsPerFetch = 500;

        internal string Namespace = "USER";
        internal string User = "";
        private SqliteConnection sql;
        private bool autoCommit = true;
        private int isolation = 1;
        private int features;               // the connection's feature option (1 fast select, 2 fast insert)
        private readonly Dictionary<int, Cursor> cursors = new Dictionary<int, Cursor>();
        private readonly Dictionary<int, PendingRows> pendingRows = new Dictionary<int, PendingRows>();   // by statement id
        private readonly Dictionary<string, StreamData> streams = new Dictionary<string, StreamData>();
        private int nextStream = 1;

        internal sqlite3 Db
        {
            get
            {
                if (sql == null) sql = SqlEngine.Open(Namespace);
                return sql.Handle;
            }
        }

        internal static void RegisterSql()
        {
            // connection
            Dispatcher.Register("HS", (s, m, b) => s.Handshake(m, b));
            Dispatcher.Register("CN", (s, m, b) => s.Connect(m, b));
            Dispatcher.Register("GI", (s, m, b) => s.GatewayInit(m, b));
            Dispatcher.Register("DC", (s, m, b) => s.Closing = true, false);
            Dispatcher.Register("PG", (s, m, b) => s.Reply(m, null));
            Dispatcher.Register("P2", (s, m, b) => s.Reply(m, null));
            Dispatcher.Register("OE", (s, m, b) => s.Reply(m, new ListWriter().Set(s.LastError.Length > 0 ? s.LastError : "General error " + b.NextInt())));
            Dispatcher.Register("RN", (s, m, b) => s.ResetConnection(), false);
            Dispatcher.Register("CI", (s, m, b) => s.NamespaceList(m));
            Dispatcher.Register("2E", (s, m, b) => s.Reply(m, new ListWriter().Set(false)));
            Dispatcher.Register("2F", (s, m, b) => s.Reply(m, null));
            Dispatcher.Register("SN", (s, m, b) => s.Reply(m, null));
            Dispatcher.Register("EI", (s, m, b) => s.Reply(m, null));
            // transactions
            Dispatcher.Register("AF", (s, m, b) => s.autoCommit = false, false);
            Dispatcher.Register("AN", (s, m, b) => s.AutoCommitOn(), false);
            Dispatcher.Register("TC", (s, m, b) => s.EndTransaction(m, "COMMIT"));
            Dispatcher.Register("TR", (s, m, b) => s.EndTransaction(m, "ROLLBACK"));
            Dispatcher.Register("IT", (s, m, b) => s.Reply(m, null, s.InTransaction ? 1 : 0));
            // IL only stores and echoes the level; the SQLite connection reads uncommitted data at
            // every level, unlike IRIS.
            Dispatcher.Register("IL", (s, m, b) => s.IsolationLevel(m, b));
            // statements
            Dispatcher.Register("PP", (s, m, b) => s.Prepare(m, b));
            Dispatcher.Register("DU", (s, m, b) => s.DirectUpdate(m, b));
            Dispatcher.Register("DQ", (s, m, b) => s.DirectQuery(m, b));
            Dispatcher.Register("PU", (s, m, b) => s.PreparedUpdate(m, b));
            Dispatcher.Register("PQ", (s, m, b) => s.PreparedQuery(m, b));
            Dispatcher.Register("FD", (s, m, b) => s.ReplyNextRows(m));
            Dispatcher.Register("CC", (s, m, b) => s.pendingRows.Remove(m.StatementId), false);
            Dispatcher.Register("CU", (s, m, b) => { s.cursors.Remove(m.StatementId); s.pendingRows.Remove(m.StatementId); s.moreResults.Remove(m.StatementId); }, false);
            Dispatcher.Register("UC", (s, m, b) => s.UpdateCache(b), false);
            // streams
            Dispatcher.Register("SM", (s, m, b) => s.StoreStream(m, b, false));
            Dispatcher.Register("SB", (s, m, b) => s.StoreStream(m, b, true));
            Dispatcher.Register("AS", (s, m, b) => s.ReadStream(m, b));
            Dispatcher.Register("OS", (s, m, b) => s.StreamSize(m, b));
            Dispatcher.Register("CS", (s, m, b) => s.streams.Clear(), false);
            // catalog queries
            foreach (string k in new[] { "ta", "co", "c3", "pk", "sc", "ca", "tt", "ti", "t3", "pr", "pc", "p3", "st", "ik", "i3", "ek", "e3", "cr", "r3", "cp", "tp", "br", "vc" })
                Dispatcher.Register(k, (s, m, b) => s.CatalogQuery(m, b));
            RegisterProcedures();
            // SQL dialects: not served
            foreach (string k in new[] { "PD", "DD", "DP" })
                Dispatcher.Register(k, (s, m, b) => { throw new SqlError(1, "The stand-in server serves no SQL dialects (message " + m.Type + ")"); });
        }

        // ---------------------------------------------------------------- connection

        private void Handshake(Message m, ListReader b)
        {
            int clientVersion = b.Raw2();
            ListWriter w = new ListWriter();
            w.Raw2(Math.Min(clientVersion, ProtocolVersion));
            w.Raw2(0x0001);                  // a Unicode server; no compact doubles
            w.Set("LATIN1");
            Reply(m, w);
        }

        private void Connect(Message m, ListReader b)
        {
            string ns = b.NextString();
            string user = b.NextString() ?? "";       // user and password, as the client scrambles them
            string password = b.NextString() ?? "";
            // Logins are checked only against the STANDIN_USERS list, not against any user
            // accounts kept by the server, as IRIS does.
            if (!LoginAccepted(user, password))
                throw new SqlError(402, "Invalid Username/Password");
            User = b.NextString() ?? "";     // the client's OS user
            b.Next();                        // workstation
            b.Next();                        // program
            b.Next();                        // client description list
            b.Next();                        // licence address
            b.Next();                        // event class
            autoCommit = b.NextInt() != 2;
            isolation = b.NextInt();
            features = b.NextInt();          // feature option: granted as asked, so that a pooled
                                             // connection (which does not log in again) agrees
            Namespace = string.IsNullOrEmpty(ns) ? "USER" : ns.ToUpperInvariant();
            CloseSql();
            sql = SqlEngine.Open(Namespace);
            ListWriter w = new ListWriter();
            w.Set(VersionText);
            w.Set(1);                        // delimited identifiers on
            w.Set(0);                        // SQL feature level
            w.Set(0x23);                     // read uncommitted, read committed, 0x20
            w.Set(Job.ToString(CultureInfo.InvariantCulture));
            w.Set(0);                        // SQL empty string
            w.Set(features);                 // feature option
            Reply(m, w);
        }

        /// <summary>
        /// The users this server lets in: STANDIN_USERS, "user:password" pairs separated by commas
        /// (default "_SYSTEM:SYS").
        /// </summary>
        private static readonly Dictionary<string, string> users = ReadUsers(Environment.GetEnvironmentVariable("STANDIN_USERS") ?? "_SYSTEM:SYS");

        private static Dictionary<string, string> ReadUsers(string setting)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string pair in setting.Split(','))
            {
                int colon = pair.IndexOf(':');
                if (colon > 0) d[pair.Substring(0, colon).Trim()] = pair.Substring(colon + 1);
            }
            return d;
        }

        /// <summary>The login's user and password against a known user's, scrambled as the client's encodew does it.</summary>
        private static bool LoginAccepted(string user, string password)
        {
            foreach (KeyValuePair<string, string> u in users)
                if (Scramble(u.Key) == user && Scramble(u.Value) == password) return true;
            return false;
        }

        private static string Scramble(string s)
        {
            char[] res = new char[s.Length];
            for (int i = 0, len = s.Length; len > 0; i++)
            {
                len--;
                int c = (((s[i] ^ 167) & 0xFF) + len) & 0xFF;
                res[len] = (char)((s[i] & 0xFF00) | (((c << 5) | (c >> 3)) & 0xFF));
            }
            return new string(res);
        }

        private void GatewayInit(Message m, ListReader b)
        {
            autoCommit = b.NextInt() != 2;
            isolation = b.NextInt();
            features = b.NextInt();
            ListWriter w = new ListWriter();
            w.Set(VersionText).Set(1).Set(0x23).Set(Job.ToString(CultureInfo.InvariantCulture)).Set(0).Set(features);
            Reply(m, w);
        }

        private void NamespaceList(Message m)
        {
            SortedSet<string> names = new SortedSet<string>(SqlEngine.Namespaces);
            names.Add("USER");
            ListWriter w = new ListWriter().Set(names.Count);
            foreach (string n in names) w.Set(n);
            Reply(m, w);
        }

        /// <summary>RESET_CONNECTION of a pooled connection: SQL and native transactions rolled back, its locks released.</summary>
        private void ResetConnection()
        {
            if (InTransaction) SqlEngine.Exec(Db, "ROLLBACK");
            CloseNative();
            autoCommit = true;
            isolation = 1;
            cursors.Clear();
            pendingRows.Clear();
            moreResults.Clear();
            streams.Clear();
        }

        private void CloseSql()
        {
            if (sql != null)
            {
                try { if (InTransaction) raw.sqlite3_exec(sql.Handle, "ROLLBACK"); } catch (Exception) { }
                sql.Dispose();
                sql = null;
            }
        }

        // ---------------------------------------------------------------- transactions

        internal bool InTransaction { get { return sql != null && raw.sqlite3_get_autocommit(sql.Handle) == 0; } }

        private void BeginIfNeeded()
        {
            if (!autoCommit && !InTransaction) SqlEngine.Exec(Db, "BEGIN");
        }

        private void AutoCommitOn()
        {
            if (InTransaction) SqlEngine.Exec(Db, "COMMIT");
            XepEndTransaction(true);
            autoCommit = true;
        }

        private void EndTransaction(Message m, string sqlText)
        {
            if (InTransaction) SqlEngine.Exec(Db, sqlText);
            XepEndTransaction(sqlText == "COMMIT");
            Reply(m, null);
        }

        private void IsolationLevel(Message m, ListReader b)
        {
            int level = b.NextInt();
            if (level == 1 || level == 2 || level == 0x20) isolation = level;
            Reply(m, new ListWriter().Set(isolation));
        }

        // ---------------------------------------------------------------- statements

        /// <summary>The SQL text as SetSQLText writes it (a chunk count and chunks), and the marker list after it.</summary>
        private Cursor ReadStatement(Message m, ListReader b)
        {
            Item first = b.Next();
            string text;
            if (first.Type == ItemType.PosInt || first.Type == ItemType.NegInt)
            {
                long chunks = (long)first.Value();
                StringBuilder sb = new StringBuilder();
                for (long i = 0; i < chunks; i++) sb.Append(b.NextString());
                text = sb.ToString();
            }
            else
            {
                text = (string)first.Value() ?? "";
            }
            int n = b.NextInt();
            Cursor c = new Cursor { Id = m.StatementId, Markers = new int[n], Formats = new int[n] };
            for (int i = 0; i < n; i++)
            {
                c.Markers[i] = b.NextInt();
                c.Formats[i] = b.NextInt();
            }
            c.Sql = SqlEngine.Translate(text);
            c.IsQuery = SqlEngine.IsQueryText(text);
            return c;
        }

        /// <summary>The parameter sets as writeParameters sends them: sets, count, then the values.</summary>
        private List<object[]> ReadParams(ListReader b, Cursor c)
        {
            int sets = b.NextInt();
            int count = b.NextInt();
            List<object[]> all = new List<object[]>();
            for (int s = 0; s < sets; s++)
            {
                object[] args = new object[count];
                for (int i = 0; i < count; i++) args[i] = ParamValue(b.Next(), c, i);
                all.Add(args);
            }
            if (all.Count == 0) all.Add(new object[0]);
            return all;
        }

        private object ParamValue(Item it, Cursor c, int i)
        {
            if (it.IsNull) return null;
            object v = it.Value();
            string s = v as string;
            if (s != null && it.Type == ItemType.Ascii)
            {
                StreamData sd;
                if (streams.TryGetValue(s, out sd))
                    return sd.Binary ? (object)sd.Bytes.ToArray() : Encoding.UTF8.GetString(sd.Bytes.ToArray());
            }
            if (s != null && c.Markers != null && i < c.Markers.Length && c.Markers[i] == 99)
            {
                long l;
                double d;
                if (c.Formats[i] == 1 && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
                if (c.Formats[i] == 2 && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            }
            return v;
        }

        private void Remember(Cursor c)
        {
            c.Params = SqlEngine.DescribeParams(Db, c.Sql, c.Markers.Length);
            cursors[c.Id] = c;
        }

        private void WriteColumns(ListWriter w, List<ColumnMeta> cols)
        {
            w.Set(cols.Count);
            foreach (ColumnMeta c in cols)
            {
                w.Set(c.Name).Set(c.Type).Set(c.Precision).Set(c.Scale).Set(c.Nullable)
                 .Set(c.Label).Set(c.Table ?? "").Set(c.Schema ?? "").Set("").Set(c.Flags());
            }
        }

        private void WriteParamInfo(ListWriter w, Cursor c)
        {
            w.Set(c.Params.Length);
            foreach (ParamMeta p in c.Params)
                w.Set(p.Type).Set(p.Precision).Set(p.Scale).Set(p.Nullable);
            w.Set(FlagStatementCached);
        }

        private void WriteRows(ListWriter w, List<ColumnMeta> cols, List<object[]> rows)
        {
            foreach (object[] row in rows)
                for (int i = 0; i < row.Length; i++)
                {
                    object v = row[i];
                    if (v != null && i < cols.Count && cols[i].IsStream)
                        w.Set(NewStream(cols[i].Type == -4, v));
                    else
                        w.SetValue(v);
                }
        }

        /// <summary>
        /// Sends a result's rows from the first batch on (after what w holds already): each reply
        /// carries RowsPerFetch rows, with 0 in its error field while more follow (the client then
        /// asks for them with a fetch) and 100 with the last.
        /// </summary>
        private void ReplyRows(Message m, List<ColumnMeta> cols, List<object[]> rows, ListWriter w = null)
        {
            pendingRows[m.StatementId] = new PendingRows { Columns = cols, Rows = rows };
            ReplyNextRows(m, w);
        }

        /// <summary>The next batch of the statement's result (FETCH_DATA and the procedures' fetches).</summary>
        private void ReplyNextRows(Message m, ListWriter w = null)
        {
            PendingRows p;
            if (w == null) w = new ListWriter();
            if (!pendingRows.TryGetValue(m.StatementId, out p)) { Reply(m, w, 100); return; }
            int n = Math.Min(RowsPerFetch, p.Rows.Count - p.Next);
            WriteRows(w, p.Columns, p.Rows.GetRange(p.Next, n));
            p.Next += n;
            bool last = p.Next >= p.Rows.Count;
            if (last) pendingRows.Remove(m.StatementId);
            Reply(m, w, last ? 100 : 0);
        }

        private void Prepare(Message m, ListReader b)
        {
            Cursor c = ReadStatement(m, b);
            ListWriter w = new ListWriter();
            // The feature option is granted as asked, yet every statement reply says it uses
            // neither fast select nor fast insert, so the client never takes those paths against
            // this server.
            if ((features & 3) != 0) w.Set(0);   // this statement uses neither fast select nor fast insert
            if (c.IsQuery)
            {
                c.Columns = SqlEngine.DescribeOnly(Db, c.Sql);
                WriteColumns(w, c.Columns);
            }
            else if (!ProcedureStore.IsDefinition(c.Sql) && !ignoredSet.IsMatch(c.Sql))
            {
                SqlEngine.DescribeOnly(Db, c.Sql);    // reports a syntax error now, as a prepare should
            }
            Remember(c);
            WriteParamInfo(w, c);
            Reply(m, w);
        }

        private void DirectUpdate(Message m, ListReader b)
        {
            Cursor c = ReadStatement(m, b);
            b.Next();                        // auto-generated key column
            b.Next();
            List<object[]> sets = ReadParams(b, c);
            List<long> counts = RunUpdate(c, sets);
            Remember(c);
            ListWriter w = new ListWriter();
            if ((features & 2) != 0) w.Set(0);   // no fast insert for this statement
            WriteParamInfo(w, c);
            foreach (long n in counts) w.Set(n);
            Reply(m, w);
        }

        private void PreparedUpdate(Message m, ListReader b)
        {
            Cursor c;
            if (!cursors.TryGetValue(m.StatementId, out c)) { Reply(m, null, 404); return; }
            b.Next();
            b.Next();
            List<object[]> sets = ReadParams(b, c);
            ListWriter w = new ListWriter();
            foreach (long n in RunUpdate(c, sets)) w.Set(n);
            Reply(m, w);
        }

        /// <summary>
        /// SET TRANSACTION and SET OPTION are accepted with a count of 0 and change nothing, where
        /// IRIS applies the setting to the connection.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex ignoredSet = new System.Text.RegularExpressions.Regex(
            @"^\s*SET\s+(TRANSACTION|OPTION)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        private List<long> RunUpdate(Cursor c, List<object[]> sets)
        {
            List<long> counts = new List<long>();
            // statements SQLite lacks: procedure definitions are kept here; transaction and option
            // settings have nothing to set
            if (ProcedureStore.TryDefine(Namespace, c.Sql) || ignoredSet.IsMatch(c.Sql))
            {
                counts.Add(0);
                return counts;
            }
            if (c.Sql.Trim().Equals("BEGIN", StringComparison.OrdinalIgnoreCase))
            {
                if (!InTransaction) SqlEngine.Exec(Db, "BEGIN");
                counts.Add(0);
                return counts;
            }
            BeginIfNeeded();
            foreach (object[] args in sets)
                counts.Add(SqlEngine.Run(Db, c.Sql, args).Changes);
            return counts;
        }

        private void DirectQuery(Message m, ListReader b)
        {
            Cursor c = ReadStatement(m, b);
            List<object[]> sets = ReadParams(b, c);
            b.NextInt();                     // query timeout
            int maxRows = b.NextInt();
            BeginIfNeeded();
            SqlResult r = SqlEngine.Run(Db, c.Sql, sets[0], maxRows);
            c.Columns = r.Columns;
            Remember(c);
            ListWriter meta = new ListWriter();
            if ((features & 1) != 0) meta.Set(0);   // no fast select for this statement
            WriteColumns(meta, r.Columns);
            WriteParamInfo(meta, c);
            Reply(m, meta);
            ReplyRows(m, r.Columns, r.Rows);
        }

        private void PreparedQuery(Message m, ListReader b)
        {
            Cursor c;
            if (!cursors.TryGetValue(m.StatementId, out c)) { Reply(m, null, 404); return; }
            List<object[]> sets = ReadParams(b, c);
            b.NextInt();
            int maxRows = b.NextInt();
            BeginIfNeeded();
            SqlResult r = SqlEngine.Run(Db, c.Sql, sets[0], maxRows);
            ReplyRows(m, c.Columns ?? r.Columns, r.Rows);
        }

        private void UpdateCache(ListReader b)
        {
            int n = b.NextInt();
            if (n == 0) cursors.Clear();
            for (int i = 0; i < n; i++) cursors.Remove(b.NextInt());
        }

        // ---------------------------------------------------------------- streams

        private string NewStreamHandle()
        {
            return "\u0001stand-in stream " + (nextStream++).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>A handle for a stream column's value, read later through READ_STREAM_ODBC.</summary>
        private string NewStream(bool binary, object v)
        {
            StreamData sd = new StreamData { Binary = binary };
            if (v is byte[]) sd.Bytes.AddRange(binary ? (byte[])v : Encoding.UTF8.GetBytes(Encoding.UTF8.GetString((byte[])v)));
            else
            {
                string s = Convert.ToString(v, CultureInfo.InvariantCulture);
                sd.Bytes.AddRange(binary ? Encoding.Latin1.GetBytes(s) : Encoding.UTF8.GetBytes(s));
            }
            string h = NewStreamHandle();
            streams[h] = sd;
            return h;
        }

        /// <summary>
        /// STORE_CHARACTER_STREAM / STORE_BINARY_STREAM: the handle as an item, a raw 4-byte count,
        /// then the raw chunk (UTF-8 for characters). The reply carries the handle for the next chunk.
        /// </summary>
        private void StoreStream(Message m, ListReader b, bool binary)
        {
            string handle = b.Next().Value() as string;
            b.Raw4();
            int start = b.Position;
            StreamData sd;
            if (handle == null || !streams.TryGetValue(handle, out sd))
            {
                handle = NewStreamHandle();
                sd = new StreamData { Binary = binary };
                streams[handle] = sd;
            }
            for (int i = start; i < b.End; i++) sd.Bytes.Add(b.Buffer[i]);
            Reply(m, new ListWriter().Set(Encoding.Latin1.GetBytes(handle)));
        }

        private StreamData StreamOf(Item it)
        {
            string h = it.Value() as string;
            StreamData sd;
            if (h == null || !streams.TryGetValue(h, out sd)) return null;
            return sd;
        }

        /// <summary>
        /// READ_STREAM_ODBC: the handle, the length wanted, and (protocol 49 on) 1 when the read
        /// starts again for a new row. The next part goes back, from where the last read of the
        /// handle stopped: the reply body starts with the total length as a list item (bytes, or
        /// characters for text: the client compares it with the length of the string it got),
        /// the raw data follows; the client reads it as a byte stream.
        /// </summary>
        private void ReadStream(Message m, ListReader b)
        {
            StreamData sd = StreamOf(b.Next());
            int wanted = b.NextInt();
            bool newRow = !b.AtEnd && b.NextInt() == 1;
            byte[] data = sd == null ? new byte[0] : sd.Bytes.ToArray();
            string text = sd == null || sd.Binary ? null : Encoding.UTF8.GetString(data);
            long total = text == null ? data.Length : text.Length;
            if (sd != null && newRow) sd.Position = 0;
            int from = sd == null ? 0 : (int)Math.Min(sd.Position, total);
            int count = (int)(wanted >= 0 ? Math.Min(wanted, total - from) : total - from);
            if (sd != null) sd.Position = from + count;
            if (text != null) data = Encoding.UTF8.GetBytes(text.Substring(from, count));
            ListWriter w = new ListWriter().Set(total);
            w.Raw(data, text != null ? 0 : from, text != null ? data.Length : count);
            ReplyRaw(m, w.Buffer, w.Length);
        }

        /// <summary>OPEN_STREAM: an item the client skips, then the size (characters for text).</summary>
        private void StreamSize(Message m, ListReader b)
        {
            StreamData sd = StreamOf(b.Next());
            long size = sd == null ? 0 : sd.Binary ? sd.Bytes.Count : Encoding.UTF8.GetString(sd.Bytes.ToArray()).Length;
            Reply(m, new ListWriter().Set(0).Set(size));
        }

        // ---------------------------------------------------------------- catalog

        private static ColumnMeta Col(string name, int type)
        {
            ColumnMeta c = new ColumnMeta { Name = name, Label = name, Type = type, Table = "", ReadOnly = true };
            SqlEngine.SizeOf(type, type == 12 ? 128 : -1, -1, out c.Precision, out c.Scale);
            return c;
        }

        /// <summary>
        /// The ODBC-style catalog functions (executeCatalogQuery): a leading int and the columns in
        /// the first reply, the rows in the second.
        /// </summary>
        private void CatalogQuery(Message m, ListReader b)
        {
            b.NextInt();                     // output parameters
            int n = b.NextInt();
            string[] p = new string[4];
            for (int i = 0; i < n && i < 4; i++) p[i] = b.NextString();
            List<ColumnMeta> cols = new List<ColumnMeta>();
            List<object[]> rows = new List<object[]>();
            sqlite3 db = Db;
            switch (m.Type)
            {
                case "ta":
                    {
                        // name pattern, table types, schema pattern
                        foreach (string c in new[] { "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "TABLE_TYPE", "REMARKS" }) cols.Add(Col(c, 12));
                        string types = p[1];
                        foreach (string[] t in SqlEngine.Tables(db))
                        {
                            if (!SqlEngine.Like(t[0], p[0]) || !SqlEngine.Like(SqlEngine.DefaultSchema, p[2])) continue;
                            if (types != null && types != "%" && Array.IndexOf(types.ToUpperInvariant().Replace("'", "").Split(','), t[1]) < 0) continue;
                            rows.Add(new object[] { Namespace, SqlEngine.DefaultSchema, t[0], t[1], null });
                        }
                        break;
                    }
                case "co":
                case "c3":
                    {
                        // table pattern, column pattern, schema pattern (the order GetSchema sends them)
                        bool odbc3 = m.Type == "c3";
                        string[] names = odbc3
                            ? new[] { "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "TYPE_NAME", "COLUMN_SIZE", "BUFFER_LENGTH", "DECIMAL_DIGITS", "NUM_PREC_RADIX", "NULLABLE", "REMARKS", "COLUMN_DEF", "SQL_DATA_TYPE", "SQL_DATETIME_SUB", "CHAR_OCTET_LENGTH", "ORDINAL_POSITION", "IS_NULLABLE" }
                            : new[] { "TABLE_QUALIFIER", "TABLE_OWNER", "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "TYPE_NAME", "PRECISION", "LENGTH", "SCALE", "RADIX", "NULLABLE", "REMARKS" };
                        int[] types = odbc3
                            ? new[] { 12, 12, 12, 12, 5, 12, 4, 4, 5, 5, 5, 12, 12, 5, 5, 4, 4, 12 }
                            : new[] { 12, 12, 12, 12, 5, 12, 4, 4, 5, 5, 5, 12 };
                        for (int i = 0; i < names.Length; i++) cols.Add(Col(names[i], types[i]));
                        if (!SqlEngine.Like(SqlEngine.DefaultSchema, p[2])) break;
                        foreach (string[] t in SqlEngine.Tables(db))
                        {
                            if (!SqlEngine.Like(t[0], p[0])) continue;
                            int ordinal = 0;
                            foreach (object[] tc in SqlEngine.TableColumns(db, t[0]))
                            {
                                ordinal++;
                                if (!SqlEngine.Like((string)tc[0], p[1])) continue;
                                string decl = (string)tc[1] ?? "";
                                int type = SqlEngine.TypeOfDecl(decl);
                                if (type == 0) type = 12;
                                ColumnMeta meta = new ColumnMeta();
                                System.Text.RegularExpressions.Match sz = System.Text.RegularExpressions.Regex.Match(decl, @"\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)");
                                SqlEngine.SizeOf(type, sz.Success ? int.Parse(sz.Groups[1].Value) : -1, sz.Success && sz.Groups[2].Success ? int.Parse(sz.Groups[2].Value) : -1, out meta.Precision, out meta.Scale);
                                int nullable = (long)tc[2] != 0 || (long)tc[3] != 0 ? 0 : 1;
                                string typeName = TypeName(type);
                                if (odbc3)
                                    rows.Add(new object[] { Namespace, SqlEngine.DefaultSchema, t[0], tc[0], (long)type, typeName, (long)meta.Precision, (long)meta.Precision, (long)meta.Scale, 10L, (long)nullable, null, tc[4], (long)type, null, (long)meta.Precision, (long)ordinal, nullable == 1 ? "YES" : "NO" });
                                else
                                    rows.Add(new object[] { Namespace, SqlEngine.DefaultSchema, t[0], tc[0], (long)type, typeName, (long)meta.Precision, (long)meta.Precision, (long)meta.Scale, 10L, (long)nullable, null });
                            }
                        }
                        break;
                    }
                case "pk":
                    {
                        // table, schema
                        foreach (string c in new[] { "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME", "COLUMN_NAME" }) cols.Add(Col(c, 12));
                        cols.Add(Col("KEY_SEQ", 5));
                        cols.Add(Col("PK_NAME", 12));
                        if (!SqlEngine.Like(SqlEngine.DefaultSchema, p[1])) break;
                        foreach (string[] t in SqlEngine.Tables(db))
                        {
                            if (!SqlEngine.Like(t[0], p[0])) continue;
                            foreach (object[] tc in SqlEngine.TableColumns(db, t[0]))
                                if ((long)tc[3] > 0)
                                    rows.Add(new object[] { Namespace, SqlEngine.DefaultSchema, t[0], tc[0], tc[3], t[0] + "PKey" });
                        }
                        break;
                    }
                case "pr":
                    foreach (string c in new[] { "PROCEDURE_CAT", "PROCEDURE_SCHEM", "PROCEDURE_NAME" }) cols.Add(Col(c, 12));
                    cols.Add(Col("NUM_INPUT_PARAMS", 4)); cols.Add(Col("NUM_OUTPUT_PARAMS", 4)); cols.Add(Col("NUM_RESULT_SETS", 4));
                    cols.Add(Col("REMARKS", 12)); cols.Add(Col("PROCEDURE_TYPE", 5));
                    foreach (Procedure pr in ProcedureStore.All(Namespace))
                    {
                        // name pattern, schema pattern
                        if (!SqlEngine.Like(pr.Name, p[0]) || !SqlEngine.Like(SqlEngine.DefaultSchema, p[1])) continue;
                        long ins = pr.Params.FindAll(x => x.Mode != 4).Count, outs = pr.Params.FindAll(x => x.Mode != 1).Count;
                        rows.Add(new object[] { Namespace, SqlEngine.DefaultSchema, pr.Name, ins, outs, pr.IsQuery ? 1L : 0L, null, pr.Returns != null ? 2L : 1L });
                    }
                    break;
                // Only the single SQLUser schema is ever listed, whatever the database holds.
                case "sc":
                    cols.Add(Col("TABLE_CAT", 12)); cols.Add(Col("TABLE_SCHEM", 12)); cols.Add(Col("TABLE_NAME", 12)); cols.Add(Col("TABLE_TYPE", 12)); cols.Add(Col("REMARKS", 12));
                    rows.Add(new object[] { null, SqlEngine.DefaultSchema, null, null, null });
                    break;
                case "ca":
                    cols.Add(Col("TABLE_CAT", 12)); cols.Add(Col("TABLE_SCHEM", 12)); cols.Add(Col("TABLE_NAME", 12)); cols.Add(Col("TABLE_TYPE", 12)); cols.Add(Col("REMARKS", 12));
                    rows.Add(new object[] { Namespace, null, null, null, null });
                    break;
                case "tt":
                    cols.Add(Col("TABLE_CAT", 12)); cols.Add(Col("TABLE_SCHEM", 12)); cols.Add(Col("TABLE_NAME", 12)); cols.Add(Col("TABLE_TYPE", 12)); cols.Add(Col("REMARKS", 12));
                    rows.Add(new object[] { null, null, null, "TABLE", null });
                    rows.Add(new object[] { null, null, null, "VIEW", null });
                    break;
                case "ti":
                case "t3":
                    {
                        // the types this server serves (type name pattern), in the columns of the
                        // ODBC type catalogue; t3 adds the ODBC 3 columns
                        string[] names = { "TYPE_NAME", "DATA_TYPE", "COLUMN_SIZE", "LITERAL_PREFIX", "LITERAL_SUFFIX", "CREATE_PARAMS", "NULLABLE", "CASE_SENSITIVE", "SEARCHABLE", "UNSIGNED_ATTRIBUTE", "FIXED_PREC_SCALE", "AUTO_UNIQUE_VALUE", "LOCAL_TYPE_NAME", "MINIMUM_SCALE", "MAXIMUM_SCALE", "SQL_DATA_TYPE", "SQL_DATETIME_SUB", "NUM_PREC_RADIX", "INTERVAL_PRECISION" };
                        int[] types = { 12, 5, 4, 12, 12, 12, 5, 5, 5, 5, 5, 5, 12, 5, 5, 5, 5, 4, 5 };
                        int count = m.Type == "t3" ? names.Length : 15;
                        for (int i = 0; i < count; i++) cols.Add(Col(names[i], types[i]));
                        foreach (int t in new[] { -11, -7, -6, -5, -4, -3, -1, 2, 4, 5, 8, 9, 10, 11, 12 })
                        {
                            string name = TypeName(t);
                            if (!SqlEngine.Like(name, p[0])) continue;
                            int size, scale;
                            SqlEngine.SizeOf(t, -1, -1, out size, out scale);
                            bool number = t == -7 || t == -6 || t == -5 || t == 2 || t == 4 || t == 5 || t == 8;
                            bool quoted = t == -11 || t == -1 || t == 9 || t == 10 || t == 11 || t == 12;
                            object[] row = { name, (long)t, (long)size, quoted ? "'" : null, quoted ? "'" : null,
                                t == 2 ? "precision,scale" : t == 12 || t == -3 ? "max length" : null,
                                1L, t == 12 || t == -1 ? 1L : 0L, t == -1 || t == -4 ? 0L : 3L, number ? (object)0L : null, 0L, 0L, name,
                                t == 2 ? (object)0L : null, t == 2 ? (object)(long)size : null, (long)t, null, number ? (object)10L : null, null };
                            Array.Resize(ref row, count);
                            rows.Add(row);
                        }
                        break;
                    }
                // Foreign keys, indexes, procedure columns, privileges and the other catalog
                // functions always give three name columns and no rows here, where IRIS reports
                // the real catalog entries.
                default:
                    // the other catalog functions: no rows
                    foreach (string c in new[] { "TABLE_CAT", "TABLE_SCHEM", "TABLE_NAME" }) cols.Add(Col(c, 12));
                    break;
            }
            ListWriter meta1 = new ListWriter().Set(1);
            WriteColumns(meta1, cols);
            Reply(m, meta1);
            ReplyRows(m, cols, rows);
        }

        internal static string TypeName(int type)
        {
            switch (type)
            {
                case -5: return "BIGINT";
                case -7: return "BIT";
                case 9: return "DATE";
                case 8: return "DOUBLE";
                case 4: return "INTEGER";
                case -4: return "LONGVARBINARY";
                case -1: return "LONGVARCHAR";
                case 2: return "NUMERIC";
                case 5: return "SMALLINT";
                case 10: return "TIME";
                case 11: return "TIMESTAMP";
                case -6: return "TINYINT";
                case -3: return "VARBINARY";
                case -11: return "UNIQUEIDENTIFIER";
                default: return "VARCHAR";
            }
        }
    }
}
