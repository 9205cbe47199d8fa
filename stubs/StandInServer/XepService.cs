// Stand-in for the database server, not the project's code.
// XEP (011's EventPersister): the server's side of what it calls. XEP asks
// %Dictionary.CompiledClass.%ExistsId("%FOI.Server") and then calls that class's methods; it asks
// %FOI.Schema whether a schema is up to date; its fast store comes as the native opcode 448 (xepSSND,
// sent without reading an answer); its bulk fetch as the message 'XW' (Util.writeHeader(87, ...)).
// The stand-in keeps, per namespace, each schema the client saves (the JSON FOIMetadataGenerator
// writes) and answers GetSchema and GetRecordMetadata from it, with a storage of its own choosing:
// one serial map (subscript null) holding every field but the id key's, led by %%CLASSNAME for a
// class that is not final (full mode), whose subclasses share its data global. Compiling a
// persistent schema makes its SQLite table. An event is kept twice: its serial list as the node
// ^<class>D(id) (GetObject reads it back as it was stored; ^<class>D holds the last id given) and as
// a row of the table, where the EventQuery's SQL runs: one column a field, an embedded field's
// fields as field_sub columns, a single integer id key the INTEGER PRIMARY KEY (so SQL's %ID is the
// id), any other key's id text ("A||7") a column named rowid (which SQLite's rowid then names). The
// class User.X is the table SQLUser.X (the stand-in's default schema); P.Q.X is the table P_Q.X, in
// a database attached under the name P_Q. Inside an SQL transaction a write joins it and opens a
// native level, so that a rollback undoes the globals too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using SQLitePCL;

namespace StandInServer
{
    /// <summary>One schema the client saved.</summary>
    internal sealed class XepSchema
    {
        internal string Name, Category, Timestamp, SuperName;
        internal bool Compiled, Final;
        internal XepSchema Super;       // the persistent class it extends
        internal int IndexCount;
        internal readonly List<string> Fields = new List<string>();
        internal readonly Dictionary<string, string> Types = new Dictionary<string, string>();   // null: a collection or logical type
        internal readonly HashSet<string> Identity = new HashSet<string>();
        internal readonly List<string> Key = new List<string>();

        internal string Global { get { return Super != null ? Super.Global : Name + "D"; } }
        internal bool Persistent { get { return Category == "persistent"; } }
        internal bool Generated { get { return Key.Count == 0 || Identity.Contains(Key[0]); } }
        internal bool IntegerKey { get { return Key.Count == 1 && (Types[Key[0]] == "long" || Types[Key[0]] == "int"); } }
        internal IEnumerable<string> DataFields { get { return Fields.Where(f => !Key.Contains(f)); } }

        /// <summary>The SQL schema: the package User is SQLUser, the stand-in's default schema.</summary>
        internal string SqlSchema
        {
            get
            {
                int dot = Name.LastIndexOf('.');
                string pkg = dot < 0 ? "" : Name.Substring(0, dot);
                return pkg == "" || pkg == "User" ? SqlEngine.DefaultSchema : pkg.Replace('.', '_');
            }
        }

        /// <summary>The table as SQLite names it: another schema is an attached database.</summary>
        internal string Table
        {
            get
            {
                string t = "\"" + Name.Substring(Name.LastIndexOf('.') + 1) + "\"";
                return SqlSchema == SqlEngine.DefaultSchema ? t : "\"" + SqlSchema + "\"." + t;
            }
        }

        internal static XepSchema Parse(string json)
        {
            XepSchema sc = new XepSchema();
            using (JsonDocument d = JsonDocument.Parse(json))
            {
                JsonElement r = d.RootElement;
                sc.Name = r.GetProperty("name").GetString();
                sc.Category = r.GetProperty("category").GetString();
                sc.Timestamp = r.TryGetProperty("importTimestamp", out JsonElement ts) ? ts.GetString() : "";
                sc.Final = !r.TryGetProperty("final", out JsonElement fin) || fin.ValueKind != JsonValueKind.False;
                sc.SuperName = r.TryGetProperty("super", out JsonElement sup) ? sup.GetString().Split(',')[0] : "";
                foreach (JsonElement f in r.GetProperty("fields").EnumerateArray())
                {
                    string name = f.GetProperty("name").GetString();
                    JsonElement t = f.GetProperty("type");
                    sc.Fields.Add(name);
                    sc.Types[name] = t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                    if (f.TryGetProperty("identity", out JsonElement id) && id.ValueKind == JsonValueKind.True) sc.Identity.Add(name);
                }
                foreach (JsonElement ix in r.GetProperty("indices").EnumerateArray())
                {
                    if (ix.GetProperty("idkey").ValueKind == JsonValueKind.True)
                        sc.Key.AddRange(ix.GetProperty("properties").EnumerateArray().Select(p => p.GetString()));
                    else
                        sc.IndexCount++;
                }
            }
            return sc;
        }

        /// <summary>A subclass (full mode) takes its base's fields, id key and data global.</summary>
        internal void Inherit(XepSchema sup)
        {
            Super = sup;
            Fields.InsertRange(0, sup.Fields.Where(f => !Fields.Contains(f)));
            foreach (KeyValuePair<string, string> t in sup.Types) if (!Types.ContainsKey(t.Key)) Types[t.Key] = t.Value;
            Identity.UnionWith(sup.Identity);
            if (Key.Count == 0) Key.AddRange(sup.Key);
        }
    }

    internal sealed partial class Session
    {
        private const string FoiServer = "%FOI.Server";
        private static readonly Dictionary<string, Dictionary<string, XepSchema>> xepSchemas = new Dictionary<string, Dictionary<string, XepSchema>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> xepJson = new Dictionary<string, string>();
        private static readonly Dictionary<string, sqlite3> xepAnchors = new Dictionary<string, sqlite3>();
        private bool xepTx;     // a native level opened for the writes of an SQL transaction

        internal static void RegisterXep()
        {
            ServerClass.Define("%Dictionary.CompiledClass")
                .ClassMethod("%ExistsId", (s, self, a) => ServerClass.Find(XStr(a, 0)) != null);
            ServerClass.Define("%FOI.Schema")
                .ClassMethod("isSchemaUpToDate", (s, self, a) => { XepSchema sc = s.XepFind(XStr(a, 0)); return sc != null && sc.Compiled && sc.Timestamp == XStr(a, 1); })
                .ClassMethod("isRuntimeUpToDate", (s, self, a) => { XepSchema sc = s.XepFind(XStr(a, 0)); return sc != null && sc.Compiled; })
                .ClassMethod("getSchemaForClass", (s, self, a) => s.XepSchemaJson(XStr(a, 0)));
            ServerClass foi = ServerClass.Define(FoiServer)
                .ClassMethod("SaveSchema", (s, self, a) => s.XepSave(string.Concat(a.Select(NativeCodec.ToText))))
                .ClassMethod("CompileSchemas", (s, self, a) => { foreach (string c in XStr(a, 0).Split(',')) s.XepCompile(s.XepNeed(c)); return ""; })
                .ClassMethod("GetSchema", (s, self, a) => s.XepSchemaJson(XStr(a, 0)))
                .ClassMethod("GetRecordMetadata", (s, self, a) => s.XepRecordJson(XStr(a, 0)))
                .ClassMethod("IsExtentEmpty", (s, self, a) => s.XepEmpty(s.XepFind(XStr(a, 0))) ? "1" : "0")
                .ClassMethod("CleanUpExtent", (s, self, a) => { s.XepKillExtent(s.XepNeed(XStr(a, 0))); return ""; })
                .ClassMethod("DeleteExtent", (s, self, a) => { s.XepKillExtent(s.XepNeed(XStr(a, 0))); return ""; })
                .ClassMethod("DeleteObject", (s, self, a) => { s.XepDelete(s.XepNeed(XStr(a, 0)), XStr(a, 1)); return ""; })
                .ClassMethod("UpdateObject", (s, self, a) => { s.XepUpdate(s.XepNeed(XStr(a, 2)), XStr(a, 0), NativeCodec.ToBytes(a[1]), (int)NativeCodec.ToNumber(a[3])); return ""; })
                .ClassMethod("WaitForIndexing", (s, self, a) => "")
                .ClassMethod("getObjectUM", (s, self, a) => s.XepGetUM(s.XepNeed(XStr(a, 0)), a.Skip(1).ToArray()));
            // the stores: write{Object|Array} and the persister function (generated or user id,
            // single or multiple nodes, no return or return id, deferred or immediate indexing)
            foreach (string kind in new[] { "writeObject", "writeArray" })
                foreach (char id in "SU") foreach (char nodes in "SM") foreach (char ret in "NR") foreach (char ix in "DI")
                {
                    string tag = kind + id + nodes + ret + ix;
                    foi.ClassMethod(tag, (s, self, a) => { s.XepWrite(tag, a); return null; });
                }
            // xepSSND: global name, index option, then each event's serial list; no answer is read
            Dispatcher.Register(Base + 448, (s, m, b) =>
            {
                XepSchema sc = s.XepNeed(b.NextString());
                b.NextInt();
                while (!b.AtEnd) s.XepStore(sc, null, b.NextBytes());
            }, false);
            Dispatcher.Register("XW", (s, m, b) => s.XepBulkFetch(m, b));
        }

        private static string XStr(object[] a, int i)
        {
            return i < a.Length ? NativeCodec.ToText(a[i]) : "";
        }

        private Dictionary<string, XepSchema> XepSpace()
        {
            Dictionary<string, XepSchema> d;
            if (!xepSchemas.TryGetValue(Namespace, out d)) xepSchemas[Namespace] = d = new Dictionary<string, XepSchema>(StringComparer.Ordinal);
            return d;
        }

        /// <summary>A schema by its class name or its data global's name; null when none.</summary>
        private XepSchema XepFind(string name)
        {
            lock (xepSchemas)
            {
                XepSchema sc;
                if (XepSpace().TryGetValue(name.TrimStart('^'), out sc)) return sc;
                return XepSpace().Values.FirstOrDefault(x => x.Super == null && x.Global == name.TrimStart('^'));
            }
        }

        private XepSchema XepNeed(string name)
        {
            XepSchema sc = XepFind(name);
            if (sc == null) throw new NativeError(NativeError.NoClass, "<CLASS DOES NOT EXIST> " + name + ": no schema imported");
            return sc;
        }

        private string XepSave(string json)
        {
            XepSchema sc = XepSchema.Parse(json);
            lock (xepSchemas)
            {
                XepSchema sup;
                if (sc.Persistent && XepSpace().TryGetValue(sc.SuperName, out sup) && sup.Persistent) sc.Inherit(sup);
                XepSpace()[sc.Name] = sc;
                xepJson[Namespace.ToUpperInvariant() + ":" + sc.Name] = json;
            }
            return "";
        }

        private string XepSchemaJson(string name)
        {
            XepSchema sc = XepFind(name);
            if (sc == null) return "{\"error\":\"Schema " + name + " does not exist\"}";
            string json;
            lock (xepSchemas) json = xepJson[Namespace.ToUpperInvariant() + ":" + sc.Name];
            return "{\"class\":\"" + sc.Name + "\"," + json.Substring(1);
        }

        private static string XepFieldList(IEnumerable<string> fields)
        {
            return "[" + string.Join(",", fields.Select(f => "{\"name\":\"" + f + "\"}")) + "]";
        }

        /// <summary>The storage: the data global, the id key, and the one serial map.</summary>
        private string XepRecordJson(string name)
        {
            XepSchema sc = XepFind(name);
            if (sc == null) return "{\"error\":\"Schema " + name + " does not exist\"}";
            string fields = XepFieldList(sc.DataFields);
            if (sc.Persistent && !sc.Final)
                fields = "[{\"name\":\"%%CLASSNAME\",\"origin\":\"" + sc.Name + "\",\"type\":\"string\",\"default\":\"~" + sc.Name + "\"}" + (fields.Length > 2 ? "," : "") + fields.Substring(1);
            string map = "{\"type\":\"record\",\"fields\":" + fields + "}";
            if (!sc.Persistent) return "{\"type\":" + map + "}";
            XepAttach(sc);
            string key = sc.Key.Count == 0 ? "{\"name\":\"%%ID\",\"idkey\":true,\"generated\":true,\"type\":\"long\",\"origin\":\"" + sc.Name + "\"}"
                : sc.Key.Count == 1 ? "{\"name\":\"" + sc.Key[0] + "\",\"idkey\":true,\"generated\":" + (sc.Generated ? "true" : "false") + "}"
                : "{\"name\":\"IDKEY\",\"idkey\":true,\"type\":\"record\",\"fields\":" + XepFieldList(sc.Key) + "}";
            return "{\"global\":\"" + sc.Global + "\",\"sqltablename\":\"" + sc.SqlSchema + "." + sc.Name.Substring(sc.Name.LastIndexOf('.') + 1) + "\",\"indexCount\":" + sc.IndexCount
                + ",\"type\":{\"type\":\"record\",\"fields\":[" + key + ",{\"name\":\"data\",\"idkey\":false,\"subscript\":\"null\",\"structure\":\"list\",\"type\":" + map + "}]}}";
        }

        /// <summary>The schema of an embedded field, or null.</summary>
        private XepSchema XepEmbedded(XepSchema sc, string field)
        {
            string t = sc.Types[field];
            if (t == null) return null;
            XepSchema e = XepFind(t);
            return e != null && !e.Persistent ? e : null;
        }

        /// <summary>The table's data columns: a field, or an embedded field's fields as field_sub.</summary>
        private void XepColumns(XepSchema sc, string prefix, List<string> cols)
        {
            foreach (string f in sc.DataFields)
            {
                XepSchema e = XepEmbedded(sc, f);
                if (e != null) XepColumns(e, prefix + f + "_", cols);
                else cols.Add("\"" + prefix + f + "\" " + XepSqlType(sc.Types[f]));
            }
        }

        private static string XepSqlType(string t)
        {
            switch (t)
            {
                case "string": return "TEXT";
                case "int": case "long": case "short": case "boolean": return "INTEGER";
                case "float": case "double": return "REAL";
                default: return "";
            }
        }

        /// <summary>The values of a serial list, in the order of the columns.</summary>
        private void XepValues(XepSchema sc, byte[] list, List<object> values)
        {
            List<Item> items = ListReader.Items(list);
            int i = sc.Persistent && !sc.Final ? 1 : 0;       // after %%CLASSNAME
            foreach (string f in sc.DataFields)
            {
                Item? it = i < items.Count ? items[i] : (Item?)null;
                i++;
                bool none = it == null || it.Value.IsNull;
                XepSchema e = XepEmbedded(sc, f);
                if (e != null) XepValues(e, none ? null : it.Value.Bytes(), values);
                else if (none) values.Add(null);
                else if (sc.Types[f] == null || sc.Types[f] == "bytes") values.Add(it.Value.Bytes());
                else values.Add(it.Value.Value());
            }
        }

        private void XepCompile(XepSchema sc)
        {
            if (sc.Persistent)
            {
                XepAttach(sc);
                List<string> cols = new List<string>();
                if (sc.IntegerKey) cols.Add("\"" + sc.Key[0] + "\" INTEGER PRIMARY KEY");
                else if (sc.Key.Count > 0) cols.AddRange(sc.Key.Select(k => "\"" + k + "\" " + XepSqlType(sc.Types[k])).Concat(new[] { "rowid TEXT" }));
                XepColumns(sc, "", cols);
                if (sc.Key.Count > 0 && !sc.IntegerKey) cols.Add("UNIQUE (" + string.Join(",", sc.Key.Select(k => "\"" + k + "\"")) + ")");
                SqlEngine.Exec(Db, "DROP TABLE IF EXISTS " + sc.Table);
                SqlEngine.Exec(Db, "CREATE TABLE " + sc.Table + " (" + string.Join(", ", cols) + ")");
                if (sc.Super == null) KillNode(sc.Global, new Sub[0]);
                ServerClass.Define(sc.Name)
                    .ClassMethod("%ExistsId", (s, self, a) => s.XepGet(sc, XStr(a, 0).Split("||")) != null);
            }
            sc.Compiled = true;
        }

        private bool XepEmpty(XepSchema sc)
        {
            if (sc == null) return true;
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Find(Namespace, sc.Global, new Sub[0]);
                return n == null || !n.HasKids;
            }
        }

        /// <summary>The extent: the data global, shared with subclasses, and their tables.</summary>
        private void XepKillExtent(XepSchema sc)
        {
            XepJoinTransaction();
            KillNode(sc.Global, new Sub[0]);
            List<XepSchema> all;
            lock (xepSchemas) all = XepSpace().Values.Where(x => x.Persistent && x.Compiled && x.Global == sc.Global).ToList();
            foreach (XepSchema x in all) SqlEngine.Exec(Db, "DELETE FROM " + x.Table);
        }

        private byte[] XepGet(XepSchema sc, object[] id)
        {
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Find(Namespace, sc.Global, id.Select(Sub.From).ToArray());
                return n == null || n.Value == null ? null : ListReader.Items(n.Value)[0].Bytes();
            }
        }

        /// <summary>getObjectUM: the object as a class that is not final reads it, the map's subscript then its list.</summary>
        private byte[] XepGetUM(XepSchema sc, object[] id)
        {
            byte[] list = XepGet(sc, id);
            return list == null ? null : new ListWriter().Null().Set(list).ToArray();
        }

        /// <summary>The class of a stored list: a class that is not final keeps its name first ("~User.X").</summary>
        private XepSchema XepClassOf(XepSchema sc, byte[] list)
        {
            if (sc.Final || list == null) return sc;
            string tag = NativeCodec.ToText(new ListReader(list).NextValue());
            return tag.Length > 1 ? XepFind(tag.Substring(1).Split(tag[0]).Last()) ?? sc : sc;
        }

        /// <summary>An id as the client sends it ("7", "A||7"): a generated or integer key's is a number.</summary>
        private static object[] XepKey(XepSchema sc, string id)
        {
            string[] parts = id.Split("||");
            if (sc.Key.Count == 0 || sc.IntegerKey) return new object[] { long.Parse(parts[0], CultureInfo.InvariantCulture) };
            return parts;
        }

        /// <summary>Keeps one event: a generated id (key null) is the data global's next number.</summary>
        private void XepStore(XepSchema sc, object[] key, byte[] list)
        {
            XepJoinTransaction();
            sc = XepClassOf(sc, list);
            if (key == null)
            {
                lock (NativeStore.Sync)
                {
                    GNode top = NativeStore.Find(Namespace, sc.Global, new Sub[0]);
                    long next = (long)NativeCodec.ToNumber(NativeCodec.Decode(top == null ? null : top.Value)) + 1;
                    SetNode(sc.Global, new Sub[0], NativeCodec.Encode(next));
                    key = new object[] { next };
                }
            }
            SetNode(sc.Global, key.Select(Sub.From).ToArray(), new ListWriter().Set(list).ToArray());
            List<string> cols = new List<string>();
            XepColumns(sc, "", cols);
            List<string> names = (sc.Key.Count == 0 ? new List<string> { "rowid" } : sc.Key.Select(k => "\"" + k + "\"").ToList());
            List<object> values = new List<object>(key);
            if (sc.Key.Count > 0 && !sc.IntegerKey)
            {
                names.Add("rowid");
                values.Add(string.Join("||", key.Select(NativeCodec.ToText)));
            }
            names.AddRange(cols.Select(c => c.Substring(0, c.LastIndexOf('"') + 1)));
            XepValues(sc, list, values);
            SqlEngine.Run(Db, "INSERT OR REPLACE INTO " + sc.Table + " (" + string.Join(", ", names) + ") VALUES ("
                + string.Join(", ", names.Select((n, i) => "?" + (i + 1))) + ")", values.ToArray());
        }

        private void XepDelete(XepSchema sc, string id)
        {
            XepJoinTransaction();
            string[] key = id.Split("||");
            sc = XepClassOf(sc, XepGet(sc, key));
            KillNode(sc.Global, key.Select(Sub.From).ToArray());
            List<string> names = sc.Key.Count == 0 ? new List<string> { "rowid" } : sc.Key.Select(k => "\"" + k + "\"").ToList();
            SqlEngine.Run(Db, "DELETE FROM " + sc.Table + " WHERE " + string.Join(" AND ", names.Select((n, i) => n + " = ?" + (i + 1))), key);
        }

        /// <summary>
        /// writeObject/writeArray with the persister function: a generated id's data is the serial
        /// list (an array: one item an event); a user id's is the key's items, the map's subscript,
        /// the serial list (an array: that, again and again). Arguments: data, class or global, for
        /// a user id the key's degree, then the index option.
        /// </summary>
        private void XepWrite(string tag, object[] a)
        {
            bool array = tag.StartsWith("writeArray", StringComparison.Ordinal);
            char id = tag[tag.Length - 4];
            XepSchema sc = XepNeed(XStr(a, 1));
            byte[] data = NativeCodec.ToBytes(a[0]);
            if (id == 'S')
            {
                if (!array) XepStore(sc, null, data);
                else foreach (Item it in ListReader.Items(data)) XepStore(sc, null, it.Bytes());
                return;
            }
            int degree = (int)NativeCodec.ToNumber(a[2]);
            ListReader r = new ListReader(data);
            do
            {
                object[] key = new object[degree];
                for (int i = 0; i < degree; i++) key[i] = r.NextValue();
                r.Next();
                XepStore(sc, key, r.NextBytes());
            } while (array && !r.AtEnd);
        }

        /// <summary>UpdateObject: id, the data as a single store sends it, class, the key's degree (0: none sent).</summary>
        private void XepUpdate(XepSchema sc, string id, byte[] data, int degree)
        {
            if (degree > 0)
            {
                ListReader r = new ListReader(data);
                for (int i = 0; i < degree; i++) r.Next();
                r.Next();
                data = r.NextBytes();
            }
            XepStore(sc, XepKey(sc, id), data);
        }

        /// <summary>
        /// The bulk fetch (Event.remoteBulkFetch): the header's count is the id type (1: user keys,
        /// each object's id goes before it), its statement id the prepared cursor; the body the
        /// class name, the parameter count and values. The answer: one frame of the objects' lists,
        /// then an empty frame.
        /// </summary>
        private void XepBulkFetch(Message m, ListReader b)
        {
            Cursor c;
            if (!cursors.TryGetValue(m.StatementId, out c)) throw new InvalidOperationException("no prepared statement " + m.StatementId);
            XepSchema sc = XepNeed(b.NextString());
            object[] args = new object[b.NextInt()];
            for (int i = 0; i < args.Length; i++) args[i] = b.NextValue();
            BeginIfNeeded();
            ListWriter w = new ListWriter();
            foreach (object[] row in SqlEngine.Run(Db, c.Sql, args).Rows)
            {
                string id = NativeCodec.ToText(row[0]);
                byte[] list = XepGet(sc, XepKey(sc, id));
                if (list == null) continue;
                if (m.Count == 1) w.Set(Encoding.UTF8.GetBytes(id));
                w.Set(list);
            }
            Reply(m, w);
            Reply(m, null);
        }

        /// <summary>Attaches a schema's database other than SQLUser's to this connection, kept while the server runs.</summary>
        private void XepAttach(XepSchema sc)
        {
            if (sc.SqlSchema == SqlEngine.DefaultSchema) return;
            string file = "file:standin_ns_" + Uri.EscapeDataString(Namespace.ToUpperInvariant() + "." + sc.SqlSchema) + "?mode=memory&cache=shared";
            lock (xepAnchors)
                if (!xepAnchors.ContainsKey(file))
                {
                    sqlite3 anchor;
                    raw.sqlite3_open_v2(file, out anchor, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE | raw.SQLITE_OPEN_URI, null);
                    xepAnchors[file] = anchor;
                }
            raw.sqlite3_exec(Db, "ATTACH DATABASE '" + file + "' AS \"" + sc.SqlSchema + "\"");   // fails when attached already
        }

        /// <summary>A write inside an SQL transaction joins it, and opens a native level for its globals.</summary>
        private void XepJoinTransaction()
        {
            BeginIfNeeded();
            if (InTransaction && !xepTx)
            {
                TStart();
                xepTx = true;
            }
        }

        /// <summary>The end of the SQL transaction ends the native level a write opened in it.</summary>
        private void XepEndTransaction(bool commit)
        {
            if (!xepTx) return;
            xepTx = false;
            if (commit) TCommit();
            else TRollback(true);
        }
    }
}
