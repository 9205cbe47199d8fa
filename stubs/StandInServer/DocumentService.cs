// Stand-in for the database server, not the project's code.
// The document API's server side, as 012's Container calls it: class methods "D" + message number
// of %DataModel.Document.Server through the native API, and the %SYSTEM.document objects the
// Cursor walks. Documents are kept in memory per namespace and collection, each as its JSON text
// with an id (a counter per collection when the client gives none) and a version (1 when written,
// one more at each replace or upsert). A collection exists from its first write until it is
// dropped. A restriction is run by SQLite over the collection's documents: each name or dotted
// path in it (age, address.city, tags[0]) stands for the value at that path of the document.
// Replace and remove answer 0 when done, 1 when no document has the id, 2 when the version sent
// (when not 0) is not the stored one; bulk and batch replies carry "" or the error's text.
// A query's result is a new collection (its name is the answer) that the cursor reads. A full
// query's text is SELECT items FROM collection [WHERE ...] [GROUP BY ...] [ORDER BY ...]; SELECT *
// gives the documents themselves, else each row is a new document of the items (by their text, or
// the name after AS). A shorthand query's column definitions (name, path, type) make its result
// documents of those columns, CAST to the type; with GROUP BY and no columns, each group is a
// document of the GROUP BY items. Names of columns may be used in the clauses. Update by restriction
// or id sets paths with json_set and unsets them with json_remove. An index is kept per collection
// by the "name" member of its definition, a JSON object, and answered as given.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace StandInServer
{
    internal sealed class StoredDocument
    {
        internal string Id, Json;
        internal int Version;
    }

    internal sealed class DocCollection
    {
        internal readonly List<StoredDocument> Docs = new List<StoredDocument>();   // in the order written
        internal readonly SortedDictionary<string, string> Indices = new SortedDictionary<string, string>(StringComparer.Ordinal);
        internal long NextId = 1;
        internal bool Result;                                                       // a query's result

        internal StoredDocument Find(string id) { return Docs.Find(d => d.Id == id); }
    }

    internal static class DocumentService
    {
        internal const string Server = "%DataModel.Document.Server", SysDocument = "%SYSTEM.document",
            Iterator = "StandIn.DocumentIterator", Pair = "StandIn.DocumentPair";

        private static readonly object sync = new object();
        private static readonly Dictionary<string, Dictionary<string, DocCollection>> namespaces = new Dictionary<string, Dictionary<string, DocCollection>>();
        private static int nextResult;

        private static string Str(object v) { return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture); }

        private static int Int(object v) { return (int)NativeCodec.ToNumber(v); }

        private static object Arg(object[] a, int i) { return i < a.Length ? a[i] : null; }

        /// <summary>A list argument (an IRISList arrives as one item holding the list's bytes).</summary>
        private static ListReader Items(object v)
        {
            return new ListReader(NativeCodec.ToBytes(v));
        }

        private static Dictionary<string, DocCollection> Of(Session s)
        {
            Dictionary<string, DocCollection> d;
            if (!namespaces.TryGetValue(s.Namespace, out d)) namespaces[s.Namespace] = d = new Dictionary<string, DocCollection>(StringComparer.Ordinal);
            return d;
        }

        /// <summary>The collection of that name; made when create is set, else null when there is none.</summary>
        private static DocCollection Coll(Session s, string name, bool create)
        {
            Dictionary<string, DocCollection> d = Of(s);
            DocCollection c;
            if (!d.TryGetValue(name ?? "", out c) && create) d[name ?? ""] = c = new DocCollection();
            return c;
        }

        // ------------------------------------------------------------ the writes; each gives its error or null

        private static string Insert(DocCollection c, ref string id, string json)
        {
            if (string.IsNullOrEmpty(id))
            {
                while (c.Find(c.NextId.ToString(CultureInfo.InvariantCulture)) != null) c.NextId++;
                id = (c.NextId++).ToString(CultureInfo.InvariantCulture);
            }
            if (c.Find(id) != null) return "a document with id " + id + " exists";
            c.Docs.Add(new StoredDocument { Id = id, Version = 1, Json = json });
            return null;
        }

        private static int Replace(DocCollection c, string id, int version, string json)
        {
            StoredDocument d = c == null ? null : c.Find(id);
            if (d == null) return 1;
            if (version != 0 && version != d.Version) return 2;
            d.Json = json;
            d.Version++;
            return 0;
        }

        private static int Remove(DocCollection c, string id, int version)
        {
            StoredDocument d = c == null ? null : c.Find(id);
            if (d == null) return 1;
            if (version != 0 && version != d.Version) return 2;
            c.Docs.Remove(d);
            return 0;
        }

        private static string Upsert(DocCollection c, ref string id, int version, string json)
        {
            if (!string.IsNullOrEmpty(id) && c.Find(id) != null) return Text(Replace(c, id, version, json), id);
            return Insert(c, ref id, json);
        }

        private static string Text(int code, string id)
        {
            return code == 0 ? null : code == 1 ? "no document with id " + id : "document " + id + " has another version";
        }

        // ------------------------------------------------------------ restrictions

        private static readonly Regex token = new Regex(@"'(?:[^']|'')*'|\d[\w.]*|[A-Za-z_]\w*(?:\.[A-Za-z_]\w*|\[\d+\])*|\s+|.", RegexOptions.Compiled);
        private static readonly HashSet<string> keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "AND", "OR", "NOT", "IS", "NULL", "LIKE", "GLOB", "ESCAPE", "IN", "BETWEEN", "TRUE", "FALSE", "ASC", "DESC" };

        /// <summary>
        /// A restriction or ORDER BY list with each path replaced by json_extract(data, '$.path'),
        /// or by its expression where defined names it.
        /// </summary>
        private static string Paths(string text, Dictionary<string, string> defined = null)
        {
            StringBuilder sb = new StringBuilder();
            MatchCollection ms = token.Matches(text ?? "");
            for (int i = 0; i < ms.Count; i++)
            {
                string t = ms[i].Value, e;
                int j = i + 1;
                while (j < ms.Count && ms[j].Value.Trim().Length == 0) j++;
                bool call = j < ms.Count && ms[j].Value == "(";
                if ((char.IsLetter(t[0]) || t[0] == '_') && !call && !keywords.Contains(t))
                    sb.Append(defined != null && defined.TryGetValue(t, out e) ? e : "json_extract(data, '$." + t + "')");
                else
                    sb.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>
        /// The documents that meet the restriction (SQL, paths replaced), in the order asked (else as
        /// written), at most limit of them (0: all). With columns (SQL expressions, one for each key),
        /// each row is instead a new document of the keys and their values.
        /// </summary>
        private static List<StoredDocument> Select(DocCollection c, string restriction, object[] parameters, string orderBy, int limit,
            List<string> keys = null, List<string> columns = null, string groupBy = null)
        {
            for (int i = 0; i < parameters.Length; i++)
                if (parameters[i] is decimal) parameters[i] = (double)(decimal)parameters[i];
            using (SqliteConnection db = new SqliteConnection("Data Source=:memory:"))
            {
                db.Open();
                SqlEngine.Exec(db.Handle, "CREATE TABLE d(k INTEGER PRIMARY KEY, data TEXT)");
                for (int i = 0; i < c.Docs.Count; i++)
                    SqlEngine.Run(db.Handle, "INSERT INTO d VALUES(?, ?)", new object[] { (long)i, c.Docs[i].Json });
                string sql = "SELECT k" + (columns == null ? "" : ", json_array(" + string.Join(", ", columns) + ")")
                    + " FROM d WHERE (" + (string.IsNullOrWhiteSpace(restriction) ? "1" : restriction) + ")"
                    + (string.IsNullOrWhiteSpace(groupBy) ? "" : " GROUP BY " + groupBy) + " ORDER BY "
                    + (string.IsNullOrWhiteSpace(orderBy) ? "" : orderBy + ", ") + "k" + (limit > 0 ? " LIMIT " + limit : "");
                List<object[]> rows = SqlEngine.Run(db.Handle, sql, parameters).Rows;
                if (columns == null) return rows.ConvertAll(row => c.Docs[(int)(long)row[0]]);
                List<StoredDocument> result = new List<StoredDocument>();
                foreach (object[] row in rows)
                {
                    JsonArray values = JsonNode.Parse((string)row[1]).AsArray();
                    JsonObject o = new JsonObject();
                    for (int i = 0; i < keys.Count; i++) o[keys[i]] = values[i] == null ? null : values[i].DeepClone();
                    result.Add(new StoredDocument { Id = (result.Count + 1).ToString(CultureInfo.InvariantCulture), Version = 1, Json = o.ToJsonString() });
                }
                return result;
            }
        }

        /// <summary>
        /// Sets and unsets as Collection.Update and UpdateOne write them (a count, then path and value
        /// each; a count, then the paths) on each document, through SQLite's json_set and json_remove.
        /// </summary>
        private static void Update(ListReader r, List<StoredDocument> docs)
        {
            StringBuilder sql = new StringBuilder("?");
            List<object> args = new List<object> { null };
            for (int i = 0, n = r.NextInt(); i < n; i++)
            {
                args.Add("$." + r.NextString());
                object v = r.NextValue();
                bool json = v is string && IsJson((string)v);
                args.Add(v is decimal ? (double)(decimal)v : v);
                sql.Insert(0, "json_set(").Append(json ? ", ?, json(?))" : ", ?, ?)");
            }
            for (int i = 0, n = r.NextInt(); i < n; i++)
            {
                args.Add("$." + r.NextString());
                sql.Insert(0, "json_remove(").Append(", ?)");
            }
            using (SqliteConnection db = new SqliteConnection("Data Source=:memory:"))
            {
                db.Open();
                foreach (StoredDocument d in docs)
                {
                    args[0] = d.Json;
                    d.Json = (string)SqlEngine.Run(db.Handle, "SELECT " + sql, args.ToArray()).Rows[0][0];
                    d.Version++;
                }
            }
        }

        /// <summary>Text of a JSON object or array, which a set path takes as such.</summary>
        private static bool IsJson(string v)
        {
            if (!v.StartsWith("{") && !v.StartsWith("[")) return false;
            try { JsonNode.Parse(v); return true; }
            catch (JsonException) { return false; }
        }

        // ------------------------------------------------------------ messages

        internal static void Register()
        {
            ServerClass.Define(Server)
                .ClassMethod("D10", (s, self, a) => Locked(() =>
                {
                    List<string> names = new List<string>();
                    foreach (KeyValuePair<string, DocCollection> e in Of(s)) if (!e.Value.Result) names.Add(e.Key);
                    names.Sort(StringComparer.Ordinal);
                    ListWriter w = new ListWriter().Set(names.Count);
                    foreach (string n in names) w.Set(n);
                    return w;
                }))
                .ClassMethod("D11", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, Str(Arg(a, 0)), false);
                    return (c == null ? 0 : c.Docs.Count).ToString(CultureInfo.InvariantCulture);
                }))
                .ClassMethod("D12", (s, self, a) => Locked(() => { Of(s).Remove(Str(Arg(a, 0)) ?? ""); return null; }))
                .ClassMethod("D13", (s, self, a) => Locked(() =>
                {
                    string from = Str(Arg(a, 0)) ?? "", to = Str(Arg(a, 1)) ?? "";
                    DocCollection c = Coll(s, from, false);
                    if (c == null || c.Result) throw new NativeError(NativeError.General, "<ERROR> no collection " + from);
                    if (Coll(s, to, false) != null) throw new NativeError(NativeError.General, "<ERROR> collection " + to + " exists");
                    Of(s).Remove(from);
                    Of(s)[to] = c;
                    return null;
                }))
                .ClassMethod("D14", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, Str(Arg(a, 0)), false);
                    string id = Str(Arg(a, 1));
                    StoredDocument d = c == null ? null : c.Find(id);
                    ListWriter w = new ListWriter().Set(id);
                    return d == null ? w.Null().Null() : w.Set(d.Version).Set(d.Json);
                }))
                .ClassMethod("D15", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, Str(Arg(a, 0)), false);
                    ListWriter w = new ListWriter();
                    if (c != null) foreach (StoredDocument d in c.Docs) w.Set(d.Id).Set(d.Version).Set(d.Json);
                    return w.Null();
                }))
                .ClassMethod("D16", (s, self, a) => Locked(() =>
                {
                    string id = Str(Arg(a, 1));
                    string error = Upsert(Coll(s, Str(Arg(a, 0)), true), ref id, Int(Arg(a, 2)), Str(Arg(a, 3)));
                    if (error != null) throw new NativeError(NativeError.General, "<ERROR> " + error);
                    return id;
                }))
                .ClassMethod("D17", (s, self, a) => Locked(() =>
                {
                    // name, generated-ids flag, then id ("" for none), version and document each
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), true);
                    bool ids = NativeCodec.ToNumber(r.NextValue()) != 0;
                    ListWriter w = new ListWriter();
                    int n = 0;
                    for (object v; More(r, out v); n++)
                    {
                        string id = Str(v);
                        string error = Upsert(c, ref id, r.NextInt(), r.NextString());
                        if (ids) w.Set(error == null ? id : null);
                        w.Set(error ?? "");
                    }
                    return new ListWriter().Set(n).Raw(w.ToArray());
                }))
                .ClassMethod("D18", (s, self, a) => Locked(() =>
                    Remove(Coll(s, Str(Arg(a, 0)), false), Str(Arg(a, 1)), Int(Arg(a, 2))).ToString(CultureInfo.InvariantCulture)))
                .ClassMethod("D19", (s, self, a) => Locked(() =>
                {
                    // name, then the ids: a code each, as D18 gives it
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), false);
                    ListWriter w = new ListWriter();
                    int n = 0;
                    for (object v; More(r, out v); n++) w.Set(Remove(c, Str(v), 0));
                    return new ListWriter().Set(n).Raw(w.ToArray());
                }))
                .ClassMethod("D20", (s, self, a) => Locked(() =>
                    Replace(Coll(s, Str(Arg(a, 0)), false), Str(Arg(a, 1)), Int(Arg(a, 2)), Str(Arg(a, 3))).ToString(CultureInfo.InvariantCulture)))
                .ClassMethod("D21", (s, self, a) => Locked(() =>
                {
                    // name, count, then id, version and document each: a code each, as D20 gives it
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), false);
                    int n = r.NextInt();
                    ListWriter w = new ListWriter().Set(n);
                    for (int i = 0; i < n; i++) w.Set(Replace(c, r.NextString(), r.NextInt(), r.NextString()));
                    return w;
                }))
                .ClassMethod("D22", (s, self, a) => Locked(() =>
                {
                    // name, generated-ids flag, the documents, an empty element
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), true);
                    bool ids = NativeCodec.ToNumber(r.NextValue()) != 0;
                    ListWriter w = new ListWriter();
                    int n = 0;
                    for (Item it = r.Next(); !it.IsNull; it = r.Next(), n++)
                    {
                        string id = null;
                        string error = Insert(c, ref id, Str(it.Value()));
                        if (ids) w.Set(error == null ? id : null);
                        w.Set(error ?? "");
                    }
                    return new ListWriter().Set(n).Raw(w.ToArray());
                }))
                .ClassMethod("D23", (s, self, a) => Locked(() => InsertOne(s, Str(Arg(a, 0)), null, Str(Arg(a, 1)))))
                .ClassMethod("D24", (s, self, a) => Locked(() => InsertOne(s, Str(Arg(a, 0)), Str(Arg(a, 1)), Str(Arg(a, 2)))))
                .ClassMethod("D25", (s, self, a) => Locked(() =>
                {
                    // name, then id and document each: an error ("" for none) each
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), true);
                    ListWriter w = new ListWriter();
                    int n = 0;
                    for (object v; More(r, out v); n++)
                    {
                        string id = Str(v);
                        w.Set(Insert(c, ref id, r.NextString()) ?? "");
                    }
                    return new ListWriter().Set(n).Raw(w.ToArray());
                }))
                .ClassMethod("D26", (s, self, a) => Locked(() => Query(s, Items(Arg(a, 0)))))
                .ClassMethod("D27", (s, self, a) => Locked(() => ShorthandQuery(s, Items(Arg(a, 0)))))
                .ClassMethod("D29", (s, self, a) => Locked(() => Batch(s, Items(Arg(a, 0)))))
                .ClassMethod("D31", (s, self, a) => Locked(() =>
                {
                    string definition = Str(Arg(a, 1)), index = null;
                    try { index = (string)JsonNode.Parse(definition ?? "")?["name"]; }
                    catch (Exception e) when (e is JsonException || e is InvalidOperationException) { }
                    if (string.IsNullOrEmpty(index)) throw new NativeError(NativeError.General, "<ERROR> an index definition is a JSON object with a name");
                    DocCollection c = Coll(s, Str(Arg(a, 0)), true);
                    if (c.Indices.ContainsKey(index)) throw new NativeError(NativeError.General, "<ERROR> index " + index + " exists");
                    c.Indices[index] = definition;
                    return null;
                }))
                .ClassMethod("D32", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, Str(Arg(a, 0)), false);
                    string index = Str(Arg(a, 1)) ?? "";
                    if (c == null || !c.Indices.Remove(index)) throw new NativeError(NativeError.General, "<ERROR> no index " + index);
                    return null;
                }))
                .ClassMethod("D34", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, Str(Arg(a, 0)), false);
                    ListWriter w = new ListWriter().Set(c == null ? 0 : c.Indices.Count);
                    if (c != null) foreach (string index in c.Indices.Keys) w.Set(index);
                    return w;
                }))
                .ClassMethod("D35", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, Str(Arg(a, 0)), false);
                    string definition = null;
                    if (c != null) c.Indices.TryGetValue(Str(Arg(a, 1)) ?? "", out definition);
                    return definition;
                }))
                .ClassMethod("D36", (s, self, a) => Locked(() =>
                {
                    // name, restriction, the sets and unsets: an id and "" for each document updated
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), false) ?? new DocCollection();
                    List<StoredDocument> docs = Select(c, Paths(r.NextString()), new object[0], null, 0);
                    Update(r, docs);
                    return Written(docs);
                }))
                .ClassMethod("D37", (s, self, a) => Locked(() =>
                {
                    // name, restriction: an id and "" for each document removed
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), false) ?? new DocCollection();
                    List<StoredDocument> docs = Select(c, Paths(r.NextString()), new object[0], null, 0);
                    foreach (StoredDocument d in docs) c.Docs.Remove(d);
                    return Written(docs);
                }))
                .ClassMethod("D38", (s, self, a) => Locked(() =>
                {
                    // name, id, the sets and unsets: the document as it is now, null when there is none
                    ListReader r = Items(Arg(a, 0));
                    DocCollection c = Coll(s, r.NextString(), false);
                    StoredDocument d = c == null ? null : c.Find(r.NextString());
                    if (d != null) Update(r, new List<StoredDocument> { d });
                    return new ListWriter().Set(d == null ? null : d.Json);
                }));

            // The cursor's side: %SYSTEM.document.get(name).iterator(), then hasNext() and next(),
            // whose pair gives get("key") and get("value").
            ServerClass.Define(SysDocument)
                .ClassMethod("get", (s, self, a) => Locked(() =>
                {
                    string name = Str(Arg(a, 0));
                    if (Coll(s, name, false) == null) throw new NativeError(NativeError.General, "<ERROR> no collection " + name);
                    ServerObject o = s.NewObject(ServerClass.Find(SysDocument));
                    o.Props["name"] = name;
                    return o;
                }))
                .Method("iterator", (s, self, a) => Locked(() =>
                {
                    DocCollection c = Coll(s, (string)self.Props["name"], false);
                    ServerObject it = s.NewObject(ServerClass.Find(Iterator));
                    it.Props["docs"] = c == null ? new List<StoredDocument>() : new List<StoredDocument>(c.Docs);
                    it.Props["next"] = 0;
                    return it;
                }));
            ServerClass.Define(Iterator)
                .Method("hasNext", (s, self, a) => (int)self.Props["next"] < ((List<StoredDocument>)self.Props["docs"]).Count)
                .Method("next", (s, self, a) =>
                {
                    List<StoredDocument> docs = (List<StoredDocument>)self.Props["docs"];
                    int i = (int)self.Props["next"];
                    if (i >= docs.Count) return null;
                    self.Props["next"] = i + 1;
                    ServerObject p = s.NewObject(ServerClass.Find(Pair));
                    p.Props["key"] = docs[i].Id;
                    p.Props["value"] = docs[i].Json;
                    return p;
                });
            ServerClass.Define(Pair)
                .Method("get", (s, self, a) => { object v; self.Props.TryGetValue(Str(Arg(a, 0)) ?? "", out v); return v; });
        }

        /// <summary>The next item of a run that ends with an empty item or with the list; false after it.</summary>
        private static bool More(ListReader r, out object value)
        {
            Item it = r.AtEnd ? new Item { Type = 255 } : r.Next();
            value = it.IsUndefined ? null : it.Value();
            return !it.IsUndefined;
        }

        /// <summary>A bulk reply: the count, then each document's id and "" (no error).</summary>
        private static ListWriter Written(List<StoredDocument> docs)
        {
            ListWriter w = new ListWriter().Set(docs.Count);
            foreach (StoredDocument d in docs) w.Set(d.Id).Set("");
            return w;
        }

        private static object Locked(Func<object> f)
        {
            lock (sync) return f();
        }

        private static string InsertOne(Session s, string name, string id, string json)
        {
            string error = Insert(Coll(s, name, true), ref id, json);
            if (error != null) throw new NativeError(NativeError.General, "<ERROR> " + error);
            return id;
        }

        private static readonly Regex query = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\S+)(?:\s+WHERE\s+(.+?))?(?:\s+GROUP\s+BY\s+(.+?))?(?:\s+ORDER\s+BY\s+(.+?))?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex alias = new Regex(@"^(.*?)\s+AS\s+(\w+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex typeName = new Regex(@"^[A-Za-z]\w*(\s*\(\s*\d+\s*(,\s*\d+\s*)?\))?$");

        /// <summary>The parameter count and values.</summary>
        private static object[] Parameters(ListReader r)
        {
            object[] parameters = new object[r.NextInt()];
            for (int i = 0; i < parameters.Length; i++) parameters[i] = r.NextValue();
            return parameters;
        }

        /// <summary>Keeps a query's result as a new collection; its name is the answer.</summary>
        private static string Result(Session s, List<StoredDocument> docs)
        {
            DocCollection result = new DocCollection { Result = true };
            foreach (StoredDocument d in docs)
                result.Docs.Add(new StoredDocument { Id = d.Id, Version = d.Version, Json = d.Json });
            string name = "%Result" + (++nextResult).ToString(CultureInfo.InvariantCulture);
            Of(s)[name] = result;
            return name;
        }

        /// <summary>query text, timeout, limit, parameter count and values (Query.Execute).</summary>
        private static string Query(Session s, ListReader r)
        {
            string text = r.NextString();
            r.Next();                                       // timeout
            int limit = r.NextInt();
            object[] parameters = Parameters(r);
            Match m = query.Match(text ?? "");
            if (!m.Success) throw new NativeError(NativeError.General, "<ERROR> a query is SELECT items FROM collection [WHERE ...] [GROUP BY ...] [ORDER BY ...]: " + text);
            DocCollection c = Coll(s, m.Groups[2].Value, false) ?? new DocCollection();
            List<string> keys = null, columns = null;
            Dictionary<string, string> defined = new Dictionary<string, string>(StringComparer.Ordinal);
            if (m.Groups[1].Value.Trim() != "*")
            {
                keys = new List<string>();
                columns = new List<string>();
                foreach (string item in ProcedureStore.SplitTop(m.Groups[1].Value, ','))
                {
                    Match n = alias.Match(item.Trim());
                    keys.Add(n.Success ? n.Groups[2].Value : item.Trim());
                    columns.Add(Paths(n.Success ? n.Groups[1].Value : item));
                    if (n.Success) defined[keys[keys.Count - 1]] = columns[columns.Count - 1];
                }
            }
            return Result(s, Select(c, Paths(m.Groups[3].Value), parameters, Paths(m.Groups[5].Value, defined), limit,
                keys, columns, Paths(m.Groups[4].Value, defined)));
        }

        /// <summary>
        /// name, restriction, timeout, limit, parameter count and values, ORDER BY, GROUP BY, column
        /// definitions (ShorthandQuery.Execute).
        /// </summary>
        private static string ShorthandQuery(Session s, ListReader r)
        {
            DocCollection c = Coll(s, r.NextString(), false) ?? new DocCollection();
            string restriction = r.NextString();
            r.Next();                                       // timeout
            int limit = r.NextInt();
            object[] parameters = Parameters(r);
            string orderBy = r.NextString(), groupBy = r.NextString();
            List<string> keys = new List<string>(), columns = new List<string>();
            Dictionary<string, string> defined = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 0, n = r.NextInt(); i < n; i++)
            {
                string name = r.NextString(), path = r.NextString(), type = r.NextString();
                if (!typeName.IsMatch(type ?? "")) throw new NativeError(NativeError.General, "<ERROR> not a type: " + type);
                keys.Add(name);
                columns.Add(defined[name] = "CAST(" + Paths(path) + " AS " + type + ")");
            }
            if (keys.Count == 0 && !string.IsNullOrWhiteSpace(groupBy))
                foreach (string item in ProcedureStore.SplitTop(groupBy, ','))
                {
                    keys.Add(item.Trim());
                    columns.Add(Paths(item));
                }
            return Result(s, Select(c, Paths(restriction, defined), parameters, Paths(orderBy, defined), limit,
                keys.Count == 0 ? null : keys, keys.Count == 0 ? null : columns, Paths(groupBy, defined)));
        }

        /// <summary>
        /// name, acknowledged flag, entry count, then each entry's type and payload as Batch.SerializeEntry
        /// writes them; the answer holds each entry's slots as Batch.DeserializeEntry reads them.
        /// </summary>
        private static ListWriter Batch(Session s, ListReader r)
        {
            DocCollection c = Coll(s, r.NextString(), true);
            r.Next();                                       // acknowledged: a void call reads no answer
            int entries = r.NextInt();
            ListWriter w = new ListWriter();
            for (int e = 0; e < entries; e++)
            {
                int type = r.NextInt();
                string id, error;
                int n;
                switch (type)
                {
                    case 0:                                 // insert one: its id
                        r.Next();
                        id = null;
                        error = Insert(c, ref id, r.NextString());
                        w.Set(error == null ? id : null);
                        break;
                    case 1:                                 // upsert one: its error
                        id = r.NextString();
                        error = Upsert(c, ref id, r.NextInt(), r.NextString());
                        w.Set(error ?? "");
                        break;
                    case 2:                                 // remove one
                        id = r.NextString();
                        w.Set(Text(Remove(c, id, 0), id) ?? "");
                        break;
                    case 3:                                 // replace one
                        id = r.NextString();
                        w.Set(Text(Replace(c, id, r.NextInt(), r.NextString()), id) ?? "");
                        break;
                    case 8:                                 // insert one with id: id, error
                    case 10:                                // upsert one with id
                        id = r.NextString();
                        error = type == 8 ? Insert(c, ref id, r.NextString()) : Upsert(c, ref id, 0, r.NextString());
                        w.Set(error == null ? id : null).Set(error ?? "");
                        break;
                    case 4:                                 // insert many, upsert many: (id,) error each
                    case 5:
                        n = r.NextInt();
                        bool ids = NativeCodec.ToNumber(r.NextValue()) != 0;
                        for (int i = 0; i < n; i++)
                        {
                            id = type == 5 ? r.NextString() : null;
                            int version = type == 5 ? r.NextInt() : 0;
                            error = type == 5 ? Upsert(c, ref id, version, r.NextString()) : Insert(c, ref id, r.NextString());
                            if (ids) w.Set(error == null ? id : null);
                            w.Set(error ?? "");
                        }
                        break;
                    case 6:                                 // remove many: an error each
                        n = r.NextInt();
                        for (int i = 0; i < n; i++)
                        {
                            id = r.NextString();
                            w.Set(Text(Remove(c, id, 0), id) ?? "");
                        }
                        break;
                    case 7:                                 // replace many, insert many with ids: the id of each written
                    case 9:
                        n = r.NextInt();
                        for (int i = 0; i < n; i++)
                        {
                            id = r.NextString();
                            int version = type == 7 ? r.NextInt() : 0;
                            error = type == 7 ? Text(Replace(c, id, version, r.NextString()), id) : Insert(c, ref id, r.NextString());
                            w.Set(error == null ? id : null);
                        }
                        break;
                    default:
                        throw new NativeError(NativeError.General, "<ERROR> unknown batch entry type " + type);
                }
            }
            return w;
        }
    }
}
