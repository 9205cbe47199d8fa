// Stand-in for the database server, not the project's code.
// Object bindings: BindingsConnection and the proxies it drives reach the server through the
// native API's class method, instance method and property messages (0xC240 + 11, 12, 27, 28, 29,
// 30; ADO/IRIS.cs). This file answers those for the classes of BindingsClasses.json and for the
// server classes the client's bindings code calls: %Compiler.Binding.NET (BuildMetaInfo),
// %Library.RoutineMgr (CheckDeveloperRole), %SYSTEM.Status, %Net.Remote.Gateway (%ReleaseObjects),
// the collections %Library.ListOfDataTypes and %Library.ArrayOfDataTypes, and the global streams.
// A call for anything else goes on to the handler registered before this one (the native API's),
// so the two share the message types.
// Objects live per connection under orefs "N@Class"; %Save keeps a copy per namespace and class
// for as long as the server runs, and %OpenId reads it back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StandInServer
{
    /// <summary>An error the server reports for a native call: header error 0xCA00 + code, the
    /// message in the body (a success is 0xCA00 with no code).</summary>
    internal sealed class BindError : Exception
    {
        internal readonly int Code;
        internal BindError(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>A server object: an instance of a served class, a collection or a stream.</summary>
    internal sealed class BindObject
    {
        internal const string ListClass = "%Library.ListOfDataTypes";
        internal const string ArrayClass = "%Library.ArrayOfDataTypes";

        internal long Oref;                      // 0 until handed to the client
        internal string ClassName;
        internal BindClass Class;                // for an instance of a served class
        internal string Id;                      // once saved
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>();
        internal List<object> Items;             // a list
        internal SortedDictionary<string, object> Map;   // an array
        internal List<byte> Data;                // a stream's content
        internal bool Binary;
        internal int ReadPos;

        internal string OrefText { get { return Oref.ToString(CultureInfo.InvariantCulture) + "@" + ClassName; } }

        internal static BindObject New(string className)
        {
            BindObject o = new BindObject { ClassName = className, Class = BindingsClasses.Get(className) };
            if (className == ListClass) o.Items = new List<object>();
            else if (className == ArrayClass) o.Map = new SortedDictionary<string, object>(new SubscriptOrder());
            else if (BindingsClasses.IsStreamClass(className))
            {
                o.Data = new List<byte>();
                o.Binary = BindingsClasses.IsBinaryStreamClass(className);
            }
            else if (o.Class == null) return null;
            return o;
        }

        /// <summary>A copy with no oref: what %Save keeps and %OpenId hands out again.</summary>
        internal BindObject Copy()
        {
            BindObject c = new BindObject { ClassName = ClassName, Class = Class, Id = Id, Binary = Binary };
            foreach (KeyValuePair<string, object> p in Props)
                c.Props[p.Key] = p.Value is BindObject ? ((BindObject)p.Value).Copy() : p.Value;
            if (Items != null) c.Items = new List<object>(Items);
            if (Map != null) c.Map = new SortedDictionary<string, object>(Map, new SubscriptOrder());
            if (Data != null) c.Data = new List<byte>(Data);
            return c;
        }
    }

    /// <summary>The server's subscript order: numbers first, in numeric order, then strings.</summary>
    internal sealed class SubscriptOrder : IComparer<string>
    {
        public int Compare(string a, string b)
        {
            double x, y;
            // Any text that parses as a double sorts as a number here, so "01", "1.0" and "1E3" go
            // with the numbers. On the server, only subscripts in canonical numeric form, such as
            // "1" or "-2.5", collate as numbers, and the others sort as strings.
            bool na = double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
            bool nb = double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y);
            if (na && nb) return x.CompareTo(y);
            if (na) return -1;
            if (nb) return 1;
            return string.CompareOrdinal(a, b);
        }
    }

    internal sealed partial class Session
    {
        private const int BindErrorCode = 5002;

        /// <summary>Saved objects: namespace, then class, then id.</summary>
        private static readonly Dictionary<string, SortedDictionary<long, BindObject>> bindExtents = new Dictionary<string, SortedDictionary<long, BindObject>>();

        private readonly Dictionary<string, BindObject> bindObjects = new Dictionary<string, BindObject>();
        private long bindNextOref;

        internal static void RegisterBindings()
        {
            BindingsClasses.Load();
            BindChain(Base + 11, (s, m, more) => s.BindClassMethod(m, true, more));
            BindChain(Base + 12, (s, m, more) => s.BindClassMethod(m, false, more));
            BindChain(Base + 27, (s, m, more) => s.BindInstanceMethod(m, true));
            BindChain(Base + 28, (s, m, more) => s.BindInstanceMethod(m, false));
            BindChain(Base + 29, (s, m, more) => s.BindProperty(m, false));
            BindChain(Base + 30, (s, m, more) => s.BindProperty(m, true));
        }

        /// <summary>Registers a handler that answers what it claims and hands the rest to the handler
        /// registered before it; with none, the rest gets the server's error.</summary>
        private static void BindChain(int code, Func<Session, Message, bool, bool> mine)
        {
            string type = new string(new[] { (char)(code & 0xFF), (char)((code >> 8) & 0xFF) });
            Handler prev;
            bool replies;
            if (!Dispatcher.TryGet(type, out prev, out replies))
                prev = null;
            Dispatcher.Register(type, (s, m, b) =>
            {
                try
                {
                    if (mine(s, m, prev != null))
                        return;
                }
                catch (System.IO.IOException) { throw; }
                catch (Exception e)
                {
                    s.BindReplyError(m, new BindError(BindErrorCode, "<ERROR> " + e.Message));
                    return;
                }
                if (prev != null)
                {
                    prev(s, m, new ListReader(m.Body));
                    return;
                }
                ListReader r = new ListReader(m.Body);
                string target = code == Base + 11 || code == Base + 12 ? "*" + r.NextString() : "'" + r.NextString() + "'";
                s.BindReplyError(m, new BindError(BindErrorCode, (code == Base + 11 || code == Base + 12 ? "<CLASS DOES NOT EXIST> " : "<INVALID OREF> ") + target));
            });
        }

        private void BindReplyError(Message m, BindError e)
        {
            LastError = e.Message;
            Reply(m, new ListWriter().Set(e.Message), ErrorBase + e.Code);
        }

        // ------------------------------------------------------------ the messages

        private static bool BindServes(string cls, string method)
        {
            if (BindingsClasses.Get(cls) != null) return true;
            switch (cls)
            {
                case "%Compiler.Binding.NET": return method == "BuildMetaInfo";
                case "%Library.RoutineMgr": return method == "CheckDeveloperRole";
                case "%SYSTEM.Status": return method == "GetErrorCodes";
                case BindObject.ListClass:
                case BindObject.ArrayClass: return method == "%New";
                default: return BindingsClasses.IsStreamClass(cls) && method == "%New";
            }
        }

        /// <summary>Body: class, method, argument count, arguments.</summary>
        private bool BindClassMethod(Message m, bool value, bool more)
        {
            ListReader b = new ListReader(m.Body);
            string cls = b.NextString();
            string method = b.NextString();
            if (cls == "%Net.Remote.Gateway" && method == "%ReleaseObjects")
            {
                b.NextInt();
                string orefs = b.NextString();
                if (orefs != null)
                    foreach (string oref in orefs.Split(','))
                        bindObjects.Remove(oref);
                if (more) return false;      // the native API's objects are released there
                Reply(m, new ListWriter().Null(), ErrorBase);
                return true;
            }
            List<Item> args = BindArgs(b);
            // the text of a status of this file's making ("0 ERROR #code: text"); others go on
            bool ownStatus = cls == "%SYSTEM.Status" && method == "GetErrorText" && args.Count > 0
                && BindStatusText(BindValue(args[0])).StartsWith("ERROR #", StringComparison.Ordinal);
            if (!ownStatus && !BindServes(cls, method))
                return false;
            BindCall(m, value, args, outs => BindClassCall(cls, method, args, outs));
            return true;
        }

        /// <summary>Body: oref, method, argument count, arguments.</summary>
        private bool BindInstanceMethod(Message m, bool value)
        {
            ListReader b = new ListReader(m.Body);
            BindObject o;
            if (!bindObjects.TryGetValue(b.NextString() ?? "", out o))
                return false;
            string method = b.NextString();
            List<Item> args = BindArgs(b);
            BindCall(m, value, args, outs => BindInstanceCall(o, method, args, outs));
            return true;
        }

        /// <summary>Body: oref, property, and for a set the value.</summary>
        private bool BindProperty(Message m, bool set)
        {
            ListReader b = new ListReader(m.Body);
            BindObject o;
            if (!bindObjects.TryGetValue(b.NextString() ?? "", out o))
                return false;
            string name = b.NextString();
            try
            {
                ListWriter w = new ListWriter();
                if (set)
                    BindSetProperty(o, name, BindValue(b.Next()));
                else
                    BindPut(w, BindGetProperty(o, name));
                Reply(m, w, ErrorBase);
            }
            catch (BindError e)
            {
                BindReplyError(m, e);
            }
            return true;
        }

        private static List<Item> BindArgs(ListReader b)
        {
            int count = b.NextInt();
            List<Item> args = new List<Item>();
            for (int i = 0; i < count && !b.AtEnd; i++)
                args.Add(b.Next());
            return args;
        }

        /// <summary>Runs a call and replies: its value (for a value call), then the by-reference
        /// arguments' values in order, as the client's processPassByReference reads them.</summary>
        private void BindCall(Message m, bool value, List<Item> args, Func<object[], object> call)
        {
            object[] outs = new object[args.Count];
            for (int i = 0; i < args.Count; i++)
                outs[i] = BindValue(args[i]);
            try
            {
                object result = call(outs);
                ListWriter w = new ListWriter();
                if (value)
                    BindPut(w, result);
                for (int i = 0; i < args.Count; i++)
                    if (args[i].ByRef)
                        BindPut(w, outs[i]);
                Reply(m, w, ErrorBase);
            }
            catch (BindError e)
            {
                BindReplyError(m, e);
            }
        }

        /// <summary>An argument's value; an oref names one of this connection's objects.</summary>
        private object BindValue(Item it)
        {
            if (it.IsNull) return null;
            if (it.Type == ItemType.OrefAscii || it.Type == ItemType.OrefUnicode)
            {
                BindObject o;
                bindObjects.TryGetValue((string)it.Value(), out o);
                return o;
            }
            return it.Value();
        }

        private void BindPut(ListWriter w, object v)
        {
            BindObject o = v as BindObject;
            if (o != null)
            {
                if (o.Oref == 0) o.Oref = ++bindNextOref;
                bindObjects[o.OrefText] = o;
                byte[] t = Encoding.ASCII.GetBytes(o.OrefText);   // one item of type oref (25)
                w.Raw(new[] { (byte)(t.Length + 2), ItemType.OrefAscii }).Raw(t);
            }
            else if (v is string && ((string)v).Length == 0)
                w.Null();
            else if (v is bool)
                w.Set((bool)v);
            else
                w.SetValue(v);
        }

        // ------------------------------------------------------------ statuses

        private const long StatusOK = 1;

        /// <summary>A failed status as the server hands it out: text starting with "0".</summary>
        private static string BindStatus(int code, string text)
        {
            return "0 ERROR #" + code + ": " + text;
        }

        private static string BindStatusText(object status)
        {
            // the client hands a status back in its server encoding: 8-bit, or UTF-16 from a
            // Unicode server (as this one is)
            byte[] b = status as byte[] ?? (status is string ? Encoding.Latin1.GetBytes((string)status) : null);
            bool wide = b != null && b.Length >= 2 && b.Length % 2 == 0;
            for (int i = 1; wide && i < b.Length; i += 2) wide = b[i] == 0;
            string s = b == null ? Convert.ToString(status, CultureInfo.InvariantCulture) : wide ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
            if (s == null || s.Length == 0 || s[0] == '1') return "";
            return s.StartsWith("0 ", StringComparison.Ordinal) ? s.Substring(2) : s;
        }

        // ------------------------------------------------------------ class methods

        private object BindClassCall(string cls, string method, List<Item> args, object[] outs)
        {
            switch (cls)
            {
                case "%Compiler.Binding.NET":
                    {
                        List<string> names = new List<string>();
                        foreach (Item it in ListReader.Items(args[0].Bytes()))
                            names.Add(Convert.ToString(it.Value(), CultureInfo.InvariantCulture));
                        string format = args.Count > 2 ? Convert.ToString(outs[2], CultureInfo.InvariantCulture) : "gen";
                        string missing;
                        ListWriter meta = BindingsClasses.BuildMetaInfo(names, format, out missing);
                        if (args.Count > 3)
                            outs[3] = missing == null ? (object)StatusOK : BindStatus(5351, "Class '" + missing + "' does not exist");
                        return meta;
                    }
                case "%Library.RoutineMgr":
                    // CheckDeveloperRole passes for every caller here, while on the server the
                    // result depends on the roles of the connected user.
                    return StatusOK;
                case "%SYSTEM.Status":
                    {
                        string text = BindStatusText(outs.Length > 0 ? outs[0] : null);
                        if (method == "GetErrorText") return text;
                        int hash = text.IndexOf('#');
                        int colon = text.IndexOf(':');
                        return hash >= 0 && colon > hash ? text.Substring(hash + 1, colon - hash - 1) : "";
                    }
            }
            if (method == "%New")
                return BindObject.New(cls);
            BindClass c = BindingsClasses.Get(cls);
            switch (method)
            {
                // The concurrency argument is read nowhere here, so no lock is taken. The server's
                // %OpenId and %Open take locks according to it.
                case "%OpenId":
                case "%Open":
                    {
                        string id = method == "%OpenId" ? Convert.ToString(outs[0], CultureInfo.InvariantCulture) : BindIdOfOid(outs[0]);
                        // Each open gives a new copy with a new oref. On the server, opening an id
                        // that is already open in the process gives back the same oref.
                        BindObject saved = BindLoad(cls, id);
                        if (args.Count > 2)
                            outs[2] = saved != null ? (object)StatusOK : BindStatus(5809, "Object to load not found, class '" + cls + "', ID '" + id + "'");
                        return saved;
                    }
                case "%ExistsId":
                    return BindLoad(cls, Convert.ToString(outs[0], CultureInfo.InvariantCulture)) != null;
                case "%DeleteId":
                    {
                        string id = Convert.ToString(outs[0], CultureInfo.InvariantCulture);
                        lock (bindExtents)
                            if (!BindExtent(cls).Remove(BindIdNumber(id)))
                                return BindStatus(5810, "Object to delete not found, class '" + cls + "', ID '" + id + "'");
                        return StatusOK;
                    }
                case "%KillExtent":
                    lock (bindExtents) BindExtent(cls).Clear();
                    return StatusOK;
            }
            BindMethod bm = c.Method(method);
            if (bm == null || !bm.ClassMethod || bm.Body == null)
                throw new BindError(BindErrorCode, "<METHOD DOES NOT EXIST> *" + method + "," + cls);
            return BindRun(null, c, bm, outs);
        }

        /// <summary>Runs a method of a served class by its body in the class file.</summary>
        private object BindRun(BindObject self, BindClass c, BindMethod bm, object[] outs)
        {
            Func<string, object> lookup = name =>
            {
                for (int i = 0; i < bm.Args.Count && i < outs.Length; i++)
                    if (bm.Args[i].Name == name) return outs[i];
                object v;
                return self != null && self.Props.TryGetValue(name, out v) && !(v is BindObject) ? v : null;
            };
            if (bm.Body.Template != null)
            {
                StringBuilder sb = new StringBuilder();
                string t = bm.Body.Template;
                for (int i = 0; i < t.Length; i++)
                {
                    int end = t[i] == '{' ? t.IndexOf('}', i) : -1;
                    if (end < 0) { sb.Append(t[i]); continue; }
                    sb.Append(Convert.ToString(lookup(t.Substring(i + 1, end - i - 1)), CultureInfo.InvariantCulture));
                    i = end;
                }
                return sb.ToString();
            }
            if (bm.Body.Sum != null)
            {
                long sum = 0;
                foreach (string name in bm.Body.Sum)
                    sum += Convert.ToInt64(lookup(name) ?? 0L, CultureInfo.InvariantCulture);
                return sum;
            }
            lock (bindExtents) return (long)BindExtent(c.Name).Count;
        }

        // ------------------------------------------------------------ saved objects

        private SortedDictionary<long, BindObject> BindExtent(string cls)
        {
            string key = Namespace + "|" + cls;
            SortedDictionary<long, BindObject> e;
            if (!bindExtents.TryGetValue(key, out e))
                bindExtents[key] = e = new SortedDictionary<long, BindObject>();
            return e;
        }

        private static long BindIdNumber(string id)
        {
            long n;
            return long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1;
        }

        private BindObject BindLoad(string cls, string id)
        {
            lock (bindExtents)
            {
                BindObject saved;
                return BindExtent(cls).TryGetValue(BindIdNumber(id), out saved) ? saved.Copy() : null;
            }
        }

        /// <summary>An oid is the list of the id and the class.</summary>
        private static byte[] BindOid(BindObject o)
        {
            return o.Id == null ? null : new ListWriter().Set(o.Id).Set(o.ClassName).ToArray();
        }

        private static string BindIdOfOid(object oid)
        {
            byte[] b = oid as byte[] ?? (oid is string ? Encoding.Latin1.GetBytes((string)oid) : null);
            List<Item> items = ListReader.Items(b);
            return items.Count > 0 ? Convert.ToString(items[0].Value(), CultureInfo.InvariantCulture) : null;
        }

        // ------------------------------------------------------------ instance methods

        private object BindInstanceCall(BindObject o, string method, List<Item> args, object[] outs)
        {
            if (o.Items != null || o.Map != null) return BindCollectionCall(o, method, args, outs);
            if (o.Data != null) return BindStreamCall(o, method, outs);
            switch (method)
            {
                // No property value is checked here. The server's %Save validates the object
                // first, checking types and required properties, and gives an error status when
                // that fails.
                case "%Save":
                    lock (bindExtents)
                    {
                        SortedDictionary<long, BindObject> extent = BindExtent(o.ClassName);
                        if (o.Id == null)
                        {
                            long next = 1;
                            // The next id is one past the highest id now saved, so after the
                            // highest one is deleted its id is handed out again. The server's
                            // default storage counts ids up with $Increment and does not reuse
                            // them.
                            foreach (long k in extent.Keys) next = k + 1;
                            o.Id = next.ToString(CultureInfo.InvariantCulture);
                        }
                        // The copy keeps referenced objects inside the saved object, via Copy. The
                        // server's %Save saves each referenced persistent object in its own
                        // extent, under an id of its own.
                        extent[BindIdNumber(o.Id)] = o.Copy();
                    }
                    return StatusOK;
                case "%Id":
                    return o.Id;
                case "%Oid":
                    return BindOid(o);
                case "%ClassName":
                    return outs.Length > 0 && Convert.ToInt64(outs[0] ?? 0L, CultureInfo.InvariantCulture) == 1 ? o.ClassName : o.ClassName.Substring(o.ClassName.LastIndexOf('.') + 1);
                case "%Reload":
                    {
                        BindObject saved = o.Id == null ? null : BindLoad(o.ClassName, o.Id);
                        if (saved == null) return BindStatus(5809, "Object to load not found, class '" + o.ClassName + "', ID '" + o.Id + "'");
                        o.Props.Clear();
                        foreach (KeyValuePair<string, object> p in saved.Props) o.Props[p.Key] = p.Value;
                        return StatusOK;
                    }
            }
            BindMethod bm = o.Class.Method(method);
            if (bm == null || bm.ClassMethod || bm.Body == null)
                throw new BindError(BindErrorCode, "<METHOD DOES NOT EXIST> *" + method + "," + o.ClassName);
            return BindRun(o, o.Class, bm, outs);
        }

        private object BindGetProperty(BindObject o, string name)
        {
            if (o.Data != null && name == "Size")
                return (long)(o.Binary ? o.Data.Count : Encoding.UTF8.GetCharCount(o.Data.ToArray()));
            if (o.Data != null && name == "AtEnd")
                return o.ReadPos >= o.Data.Count;
            BindProperty p = o.Class == null ? null : o.Class.Property(name);
            if (p == null)
                throw new BindError(BindErrorCode, "<PROPERTY DOES NOT EXIST> *" + name + "," + o.ClassName);
            object v;
            if (o.Props.TryGetValue(name, out v))
                return v;
            if (p.IsLiteral)
                return null;
            // a collection or stream property holds its object from the first time it is asked for
            BindObject sub = BindObject.New(p.Collection == "list" ? BindObject.ListClass : p.Collection == "array" ? BindObject.ArrayClass : p.Type);
            o.Props[name] = sub;
            return sub;
        }

        private void BindSetProperty(BindObject o, string name, object value)
        {
            BindProperty p = o.Class == null ? null : o.Class.Property(name);
            if (p == null)
                throw new BindError(BindErrorCode, "<PROPERTY DOES NOT EXIST> *" + name + "," + o.ClassName);
            if (!p.IsLiteral && value != null && !(value is BindObject))
                throw new BindError(BindErrorCode, "<INVALID OREF> " + name + "," + o.ClassName);
            o.Props[name] = value;
        }

        // ------------------------------------------------------------ collections

        /// <summary>%Library.ListOfDataTypes (keys 1..Count) and %Library.ArrayOfDataTypes (any key).</summary>
        private object BindCollectionCall(BindObject o, string method, List<Item> args, object[] outs)
        {
            List<object> list = o.Items;
            SortedDictionary<string, object> map = o.Map;
            Func<object, string> key = k => Convert.ToString(k, CultureInfo.InvariantCulture);
            Func<object, int> index = k => k == null ? -1 : (int)Convert.ToInt64(k, CultureInfo.InvariantCulture) - 1;
            switch (method)
            {
                case "Count":
                    return (long)(list != null ? list.Count : map.Count);
                case "Clear":
                    if (list != null) list.Clear(); else map.Clear();
                    return StatusOK;
                case "GetAt":
                    {
                        if (list != null)
                        {
                            int i = index(outs[0]);
                            return i >= 0 && i < list.Count ? list[i] : null;
                        }
                        object v;
                        return outs[0] != null && map.TryGetValue(key(outs[0]), out v) ? v : null;
                    }
                case "IsDefined":
                    return list != null ? index(outs[0]) >= 0 && index(outs[0]) < list.Count : outs[0] != null && map.ContainsKey(key(outs[0]));
                case "SetAt":
                    if (list != null)
                    {
                        int i = index(outs[1]);
                        if (i < 0 || i > list.Count)
                            return BindStatus(5004, "Key '" + key(outs[1]) + "' is out of range");
                        if (i == list.Count) list.Add(outs[0]); else list[i] = outs[0];
                    }
                    else
                    {
                        if (outs[1] == null || key(outs[1]).Length == 0)
                            return BindStatus(5004, "An array key may not be empty");
                        map[key(outs[1])] = outs[0];
                    }
                    return StatusOK;
                case "Insert":
                    list.Add(outs[0]);
                    return StatusOK;
                case "InsertAt":
                    {
                        int i = outs.Length > 1 && outs[1] != null ? index(outs[1]) : list.Count;
                        if (i < 0 || i > list.Count)
                            return BindStatus(5004, "Key '" + key(outs[1]) + "' is out of range");
                        list.Insert(i, outs[0]);
                        return StatusOK;
                    }
                case "RemoveAt":
                    {
                        object removed = null;
                        if (list != null)
                        {
                            int i = index(outs[0]);
                            if (i >= 0 && i < list.Count) { removed = list[i]; list.RemoveAt(i); }
                        }
                        else if (outs[0] != null && map.TryGetValue(key(outs[0]), out removed))
                            map.Remove(key(outs[0]));
                        return removed;
                    }
                case "Next":
                case "GetNext":
                    {
                        // the key after the given one (the first for none); the key goes back
                        // through the by-reference argument, null past the end
                        string from = outs.Length > 0 && outs[0] != null ? key(outs[0]) : null;
                        string next = null;
                        object value = null;
                        if (list != null)
                        {
                            int i = from == null || from.Length == 0 ? 0 : index(outs[0]) + 1;
                            if (i >= 0 && i < list.Count) { next = (i + 1).ToString(CultureInfo.InvariantCulture); value = list[i]; }
                        }
                        else
                        {
                            SubscriptOrder order = new SubscriptOrder();
                            foreach (KeyValuePair<string, object> e in map)
                                if (from == null || from.Length == 0 || order.Compare(e.Key, from) > 0) { next = e.Key; value = e.Value; break; }
                        }
                        if (method == "Next") return next;
                        if (outs.Length > 0) outs[0] = next;
                        return value;
                    }
            }
            throw new BindError(BindErrorCode, "<METHOD DOES NOT EXIST> *" + method + "," + o.ClassName);
        }

        // ------------------------------------------------------------ streams

        /// <summary>%Stream.GlobalCharacter and the other global streams: the content is UTF-8 for
        /// a character stream, read from a position that Rewind resets.</summary>
        private object BindStreamCall(BindObject o, string method, object[] outs)
        {
            switch (method)
            {
                case "Write":
                case "WriteLine":
                    {
                        object v = outs.Length > 0 ? outs[0] : null;
                        byte[] data = v is byte[] && o.Binary ? (byte[])v
                            : Encoding.UTF8.GetBytes(v is byte[] ? Item.Latin1((byte[])v, 0, ((byte[])v).Length) : Convert.ToString(v, CultureInfo.InvariantCulture) ?? "");
                        o.Data.AddRange(data);
                        if (method == "WriteLine") o.Data.AddRange(Encoding.UTF8.GetBytes("\r\n"));
                        return StatusOK;
                    }
                case "Read":
                    {
                        // The length argument is only read here. The server's Read takes it by
                        // reference and sets it to the number of characters read, or -1 at the
                        // end.
                        int want = (int)Math.Min(int.MaxValue, Convert.ToInt64(outs.Length > 0 && outs[0] != null ? outs[0] : 32000L, CultureInfo.InvariantCulture));
                        if (o.ReadPos >= o.Data.Count) return null;
                        if (o.Binary)
                        {
                            int n = Math.Min(want, o.Data.Count - o.ReadPos);
                            byte[] r = o.Data.GetRange(o.ReadPos, n).ToArray();
                            o.ReadPos += n;
                            return r;
                        }
                        string rest = Encoding.UTF8.GetString(o.Data.GetRange(o.ReadPos, o.Data.Count - o.ReadPos).ToArray());
                        string part = rest.Length > want ? rest.Substring(0, want) : rest;
                        o.ReadPos += Encoding.UTF8.GetByteCount(part);
                        return part;
                    }
                case "Rewind":
                    o.ReadPos = 0;
                    return StatusOK;
                case "MoveToEnd":
                    o.ReadPos = o.Data.Count;
                    return StatusOK;
                case "Clear":
                    o.Data.Clear();
                    o.ReadPos = 0;
                    return StatusOK;
                case "SaveStream":
                    // SaveStream changes nothing here, and the content stays only in the object.
                    // The server's SaveStream writes the stream's content to its storage.
                    return StatusOK;
                case "GetStreamId":
                    return o.OrefText;
                case "CopyFrom":
                    {
                        BindObject from = outs.Length > 0 ? outs[0] as BindObject : null;
                        if (from == null || from.Data == null)
                            return BindStatus(5002, "CopyFrom needs a stream");
                        o.Data.Clear();
                        o.Data.AddRange(from.Data);
                        return StatusOK;
                    }
            }
            throw new BindError(BindErrorCode, "<METHOD DOES NOT EXIST> *" + method + "," + o.ClassName);
        }
    }
}
