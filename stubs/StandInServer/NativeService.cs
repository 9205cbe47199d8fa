// Stand-in for the database server, not the project's code.
// The native API's messages (ADO/IRIS.cs): opcode n arrives as message type 0xC240 + n; a reply
// carries 0xCA00 + code in its error field (0xCA00 itself on success) and, on an error, the error's
// text as its one item (InStream.readHeaderSYSIO). A global reference arrives as name, subscript
// count, subscripts, then the opcode's own items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace StandInServer
{
    /// <summary>An error the native API replies with; the client turns it into IRISException.</summary>
    internal sealed class NativeError : Exception
    {
        // Codes: UNDEFINED is the one the client knows (IRIS.ERROR_UNDEFINED); the rest are this
        // server's own choice.
        internal const int General = 1000, Subscript = 1001, Command = 1002, LockTimeout = 1003,
            NoClass = 1004, NoMethod = 1005, NoProperty = 1006, InvalidOref = 1007, Undefined = 1009;

        internal readonly int Code;

        internal NativeError(int code, string message) : base(message) { Code = code; }
    }

    /// <summary>Encodings the native replies need beyond ListWriter's.</summary>
    internal static class NativeCodec
    {
        /// <summary>An integer as an int item; any other number as the numeric item (exponent byte, then mantissa).</summary>
        internal static void WriteNumber(ListWriter w, decimal d)
        {
            d = d / 1.000000000000000000000000000000000m;
            int scale = (decimal.GetBits(d)[3] >> 16) & 0xFF;
            decimal mant = d;
            for (int i = 0; i < scale; i++) mant *= 10;
            if (mant < long.MinValue || mant > long.MaxValue)
            {
                w.Set((double)d);
                return;
            }
            if (scale == 0)
            {
                w.Set((long)mant);
                return;
            }
            byte[] m = new ListWriter().Set((long)mant).ToArray();   // [length, type, mantissa bytes]
            byte[] item = new byte[m.Length + 1];
            item[0] = (byte)(m[0] + 1);
            item[1] = d < 0 ? ItemType.NegNum : ItemType.PosNum;
            item[2] = (byte)(-scale);
            Buffer.BlockCopy(m, 2, item, 3, m.Length - 2);
            w.Raw(item);
        }

        /// <summary>A string as a Unicode item, whatever its characters.</summary>
        internal static void WriteUnicode(ListWriter w, string s)
        {
            byte[] u = System.Text.Encoding.Unicode.GetBytes(s);
            int l = u.Length + 1;
            w.Raw(l < 255 ? new byte[] { (byte)(l + 1), ItemType.Unicode } : new byte[] { 0, (byte)l, (byte)(l >> 8), ItemType.Unicode });
            w.Raw(u);
        }

        /// <summary>A server object's reference as the oref item the client maps to an IRISObject.</summary>
        internal static void WriteOref(ListWriter w, string oref)
        {
            byte[] item = new byte[oref.Length + 2];
            item[0] = (byte)item.Length;
            item[1] = ItemType.OrefAscii;
            for (int i = 0; i < oref.Length; i++) item[i + 2] = (byte)oref[i];
            w.Raw(item);
        }

        /// <summary>A value a method or property gives back; null as the undefined item, "" as the empty (null) item.</summary>
        internal static void Write(ListWriter w, object v)
        {
            if (v == null) w.Undefined();
            else if (v is ServerObject) WriteOref(w, ((ServerObject)v).Oref);
            else if (v is decimal) WriteNumber(w, (decimal)v);
            else if (v is string && ((string)v).Length == 0) w.Null();
            else if (v is byte[] && ((byte[])v).Length == 0) w.Null();
            else w.SetValue(v);
        }

        internal static byte[] Encode(object v)
        {
            ListWriter w = new ListWriter();
            Write(w, v);
            return w.ToArray();
        }

        /// <summary>A value as a number, the way the server reads one: a string by its leading number, else 0.</summary>
        /// <summary>A value as invariant text; "" for none.</summary>
        internal static string ToText(object v)
        {
            return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A byte-string value: it arrives as an 8-bit string, one char a byte.</summary>
        internal static byte[] ToBytes(object v)
        {
            return v as byte[] ?? ToText(v).Select(c => (byte)c).ToArray();
        }

        internal static decimal ToNumber(object v)
        {
            if (v == null) return 0;
            if (v is long) return (long)v;
            if (v is decimal) return (decimal)v;
            if (v is double) return (decimal)(double)v;
            if (v is bool) return (bool)v ? 1 : 0;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            for (int len = s.Length; len > 0; len--)
            {
                decimal d;
                if (decimal.TryParse(s.Substring(0, len), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out d))
                    return d;
            }
            return 0;
        }

        /// <summary>The value held in one stored item.</summary>
        internal static object Decode(byte[] item)
        {
            return item == null ? null : new ListReader(item).Next().Value();
        }
    }

    internal sealed partial class Session
    {
        private const int Base = 0xC240, ErrorBase = 0xCA00;
        private const int FlagValue = 1, FlagSubscript = 2, FlagReverse = 4;

        internal static void RegisterNative()
        {
            Native(1, (s, m, b) => s.GetNode(m, b));
            Native(2, (s, m, b) => s.SetNodeMsg(m, b));
            Native(3, (s, m, b) => { string g; Sub[] p = s.Reference(b, out g, false); s.KillNode(g, p); s.NativeReply(m, null); });
            Native(5, (s, m, b) => s.Order(m, b));
            Native(6, (s, m, b) => s.Increment(m, b));
            Native(9, (s, m, b) => s.DataMsg(m, b));
            Native(10, (s, m, b) => s.SubNodes(m, b));
            Native(8, (s, m, b) => s.Call(m, b, true, true));          // VALUE_FUNCTION: label, routine
            Native(26, (s, m, b) => s.Call(m, b, true, false));        // VOID_PROCEDURE
            Native(11, (s, m, b) => s.Call(m, b, false, true));        // VALUE_CLASSMETHOD: class, method
            Native(12, (s, m, b) => s.Call(m, b, false, false));       // VOID_CLASSMETHOD
            Native(27, (s, m, b) => s.CallMethod(m, b, true));         // VALUE_METHOD: oref, method
            Native(28, (s, m, b) => s.CallMethod(m, b, false));        // VOID_METHOD
            Native(29, (s, m, b) => s.Property(m, b, false));          // GET_PROPERTY: oref, name
            Native(30, (s, m, b) => s.Property(m, b, true));           // SET_PROPERTY: oref, name, value
            Native(14, (s, m, b) => s.LockMsg(m, b));
            Native(15, (s, m, b) =>
            {
                string g;
                Sub[] p = s.Reference(b, out g, false);
                NativeLocks.Unlock(s.Job, s.Namespace, g, p, Shared(b.NextString()));
                s.NativeReply(m, null);
            });
            Native(16, (s, m, b) => { NativeLocks.ReleaseAll(s.Job); s.NativeReply(m, null); });
            Native(17, (s, m, b) => { s.TStart(); s.NativeReply(m, null); });
            Native(18, (s, m, b) =>
            {
                if (!s.TCommit()) throw new NativeError(NativeError.Command, "<COMMAND> TCOMMIT without an open transaction");
                s.NativeReply(m, null);
            });
            Native(19, (s, m, b) => { s.TRollback(false); s.NativeReply(m, null); });
            Native(20, (s, m, b) => { s.TRollback(true); s.NativeReply(m, null); });
            Native(21, (s, m, b) => s.NativeReply(m, new ListWriter().Set(s.tlevel)));
            Dispatcher.Register(Base, (s, m, b) => { }, false);       // SYSIO_STOP: no answer
            NativeClasses.Register();
        }

        /// <summary>Registers an opcode's handler; a NativeError or any failure is replied as the native error.</summary>
        private static void Native(int opcode, Handler h)
        {
            Dispatcher.Register(Base + opcode, (s, m, b) =>
            {
                try
                {
                    h(s, m, b);
                }
                catch (IOException) { throw; }
                catch (NativeError e)
                {
                    s.ReplyNativeError(m, e.Code, e.Message);
                }
                catch (Exception e)
                {
                    s.ReplyNativeError(m, NativeError.General, "<ERROR> " + e.Message);
                }
            });
        }

        internal void NativeReply(Message m, ListWriter body)
        {
            Reply(m, body, ErrorBase);
        }

        private void ReplyNativeError(Message m, int code, string message)
        {
            LastError = message;
            Reply(m, new ListWriter().Set(message), ErrorBase + code);
        }

        /// <summary>
        /// Reads a global reference. A trailing null (or "") subscript is dropped, unless start is
        /// set, where it stands for the start of an $ORDER walk and is kept as null.
        /// </summary>
        private Sub[] Reference(ListReader b, out string g, bool start)
        {
            g = b.NextString() ?? "";
            if (g.StartsWith("^", StringComparison.Ordinal)) g = g.Substring(1);
            if (g.Length == 0) throw new NativeError(NativeError.Subscript, "<SUBSCRIPT> no global name");
            int n = b.NextInt();
            List<Sub> path = new List<Sub>();
            for (int i = 0; i < n; i++)
            {
                Item it = b.Next();
                path.Add(Sub.From(it.IsNull ? null : it.Value()));
            }
            if (!start && path.Count > 0 && path[path.Count - 1] == null) path.RemoveAt(path.Count - 1);
            for (int i = 0; i < path.Count - (start ? 1 : 0); i++)
                if (path[i] == null) throw new NativeError(NativeError.Subscript, "<SUBSCRIPT> ^" + g + ": a null subscript");
            return path.ToArray();
        }

        private static string Name(string g, Sub[] path)
        {
            return "^" + g + (path.Length == 0 ? "" : "(" + string.Join(",", Array.ConvertAll(path, p => p.ToString())) + ")");
        }

        /// <summary>The item at the reader's position, with its header, as it came.</summary>
        private static byte[] RawItem(ListReader b)
        {
            int start = b.Position;
            b.Next();
            byte[] r = new byte[b.Position - start];
            Buffer.BlockCopy(b.Buffer, start, r, 0, r.Length);
            return r;
        }

        private void GetNode(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, false);
            byte[] v;
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Find(Namespace, g, p);
                v = n == null ? null : n.Value;
            }
            if (v == null) throw new NativeError(NativeError.Undefined, "<UNDEFINED> " + Name(g, p));
            NativeReply(m, new ListWriter().Raw(v));
        }

        private void SetNodeMsg(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, false);
            SetNode(g, p, RawItem(b));
            NativeReply(m, null);
        }

        private void Increment(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, false);
            Item by = b.Next();
            decimal r;
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Find(Namespace, g, p);
                r = NativeCodec.ToNumber(NativeCodec.Decode(n == null ? null : n.Value)) + (by.IsNull ? 1 : NativeCodec.ToNumber(by.Value()));
                SetNode(g, p, NativeCodec.Encode(r));
            }
            ListWriter w = new ListWriter();
            NativeCodec.WriteNumber(w, r);
            NativeReply(m, w);
        }

        private void DataMsg(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, false);
            int data;
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Find(Namespace, g, p);
                data = n == null ? 0 : n.Data;
            }
            NativeReply(m, new ListWriter().Set(data));
        }

        /// <summary>$ORDER on the last subscript: the next (or previous) subscript, and/or its value, as the flags ask.</summary>
        private void Order(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, true);
            int flags = b.NextInt();
            if (p.Length == 0) throw new NativeError(NativeError.Subscript, "<SUBSCRIPT> ^" + g + ": $ORDER needs a subscript");
            Sub[] parent = new Sub[p.Length - 1];
            Array.Copy(p, parent, parent.Length);
            ListWriter w = new ListWriter();
            lock (NativeStore.Sync)
            {
                KeyValuePair<Sub, GNode>? next = NativeStore.Next(NativeStore.Find(Namespace, g, parent), p[p.Length - 1], (flags & FlagReverse) != 0);
                if ((flags & FlagSubscript) != 0)
                {
                    if (next == null) w.Undefined();
                    else next.Value.Key.Write(w);
                }
                if ((flags & FlagValue) != 0)
                {
                    if (next == null || next.Value.Value.Value == null) w.Undefined();
                    else w.Raw(next.Value.Value.Value);
                }
            }
            NativeReply(m, w);
        }

        /// <summary>
        /// The values of the node's children, in collation order. They follow the reply's header
        /// outside its length, each one item, ended by the bytes 02 FF (InStream.readBodyManyNodesSYSIO).
        /// </summary>
        private void SubNodes(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, false);
            b.NextInt();                    // FLAG_VALUE: values are what is sent
            ListWriter nodes = new ListWriter();
            lock (NativeStore.Sync)
            {
                GNode n = NativeStore.Find(Namespace, g, p);
                if (n == null) throw new NativeError(NativeError.Undefined, "<UNDEFINED> " + Name(g, p));
                if (n.HasKids)
                    foreach (GNode k in n.Kids.Values)
                        if (k.Value != null) nodes.Raw(k.Value);
            }
            nodes.Raw(new byte[] { 0x02, 0xFF });
            MemoryStream frame = new MemoryStream();
            Message.Write(frame, m.Count, m.StatementId, ErrorBase, new byte[0], 0);
            frame.Write(nodes.Buffer, 0, nodes.Length);
            WriteRaw(frame.ToArray(), (int)frame.Length);
        }

        private static bool Shared(string mode)
        {
            return mode != null && mode.IndexOf('S') >= 0;
        }

        private void LockMsg(Message m, ListReader b)
        {
            string g;
            Sub[] p = Reference(b, out g, false);
            bool shared = Shared(b.NextString());
            int timeout = b.NextInt();
            if (!NativeLocks.Lock(Job, Namespace, g, p, shared, timeout))
                throw new NativeError(NativeError.LockTimeout, "<LOCK TIMEOUT> " + Name(g, p) + " is locked by another process");
            NativeReply(m, null);
        }

        // ------------------------------------------------------------ classes and objects

        private readonly Dictionary<string, ServerObject> objects = new Dictionary<string, ServerObject>(StringComparer.Ordinal);
        private int nextOref = 1;

        /// <summary>A new object of the class, known to this connection by its oref.</summary>
        internal ServerObject NewObject(ServerClass c)
        {
            ServerObject o = new ServerObject { Class = c, Oref = (nextOref++).ToString(CultureInfo.InvariantCulture) };
            objects[o.Oref] = o;
            return o;
        }

        /// <summary>Releases the objects of the comma-separated orefs; gives back those it held.</summary>
        internal string ReleaseObjects(string orefs)
        {
            List<string> released = new List<string>();
            foreach (string o in (orefs ?? "").Split(','))
                if (objects.Remove(o)) released.Add(o);
            return string.Join(",", released);
        }

        private ServerObject Object(Item it)
        {
            string oref = Convert.ToString(it.Value(), CultureInfo.InvariantCulture);
            ServerObject o;
            if (oref == null || !objects.TryGetValue(oref, out o))
                throw new NativeError(NativeError.InvalidOref, "<INVALID OREF> " + oref);
            return o;
        }

        /// <summary>Arguments: a count, then the items; an oref item becomes the server object it names.</summary>
        private object[] Arguments(ListReader b, out bool[] byRef)
        {
            int n = b.NextInt();
            object[] args = new object[n];
            byRef = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Item it = b.Next();
                byRef[i] = it.ByRef;
                if (it.IsNull) args[i] = null;
                else if (it.Type == ItemType.OrefAscii || it.Type == ItemType.OrefUnicode) args[i] = Object(it);
                else args[i] = it.Value();
            }
            return args;
        }

        /// <summary>The return value when asked for, then the final value of each by-reference argument.</summary>
        private void CallReply(Message m, object result, bool value, object[] args, bool[] byRef)
        {
            ListWriter w = new ListWriter();
            if (value) NativeCodec.Write(w, result);
            for (int i = 0; i < args.Length; i++)
                if (byRef[i]) NativeCodec.Write(w, args[i]);
            NativeReply(m, w.Length == 0 ? null : w);
        }

        /// <summary>A class method (class, method) or a routine's label (label, routine: the class of that name serves it).</summary>
        private void Call(Message m, ListReader b, bool routine, bool value)
        {
            string first = b.NextString(), second = b.NextString();
            string cls = routine ? second : first, method = routine ? first : second;
            bool[] byRef;
            object[] args = Arguments(b, out byRef);
            ServerClass c = ServerClass.Find(cls);
            if (c == null)
                throw new NativeError(NativeError.NoClass, (routine ? "<NOROUTINE> " : "<CLASS DOES NOT EXIST> ") + cls);
            NativeMethod f;
            if (!c.ClassMethods.TryGetValue(method, out f))
                throw new NativeError(NativeError.NoMethod, (routine ? "<NOLINE> " + method + "^" : "<METHOD DOES NOT EXIST> " + method + ",") + cls);
            CallReply(m, f(this, null, args), value, args, byRef);
        }

        private void CallMethod(Message m, ListReader b, bool value)
        {
            ServerObject o = Object(b.Next());
            string method = b.NextString();
            bool[] byRef;
            object[] args = Arguments(b, out byRef);
            NativeMethod f;
            if (!o.Class.Methods.TryGetValue(method, out f))
                throw new NativeError(NativeError.NoMethod, "<METHOD DOES NOT EXIST> " + method + "," + o.Class.Name);
            CallReply(m, f(this, o, args), value, args, byRef);
        }

        private void Property(Message m, ListReader b, bool set)
        {
            ServerObject o = Object(b.Next());
            string name = b.NextString();
            if (!o.Class.Properties.Contains(name))
                throw new NativeError(NativeError.NoProperty, "<PROPERTY DOES NOT EXIST> " + name + "," + o.Class.Name);
            if (set)
            {
                Item it = b.Next();
                o.Props[name] = it.IsNull ? null : (it.Type == ItemType.OrefAscii || it.Type == ItemType.OrefUnicode) ? Object(it) : it.Value();
                NativeReply(m, null);
                return;
            }
            object v;
            o.Props.TryGetValue(name, out v);
            ListWriter w = new ListWriter();
            NativeCodec.Write(w, v);
            NativeReply(m, w);
        }
    }
}
