// Stand-in for the database server, not the project's code.
// Server-side classes for the native API's class method, function and object calls. Only the real
// server has its classes; this one serves its own plain class, StandIn.Calculator, whose answers
// are computed from the arguments, and the few system entries the client calls by itself
// (%SYSTEM.Version.GetVersion, %SYSTEM.Status.GetErrorText, %Net.Remote.Gateway.%ReleaseObjects).
// To serve another class: ServerClass.Define("Name").ClassMethod(...).Method(...).Property(...),
// from the area's own Register method.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace StandInServer
{
    /// <summary>A method body: self is null for a class method; args may be replaced (by-reference arguments go back).</summary>
    internal delegate object NativeMethod(Session s, ServerObject self, object[] args);

    /// <summary>One class: its class methods (also callable as label^routine, the class name as routine), instance methods and properties.</summary>
    internal sealed class ServerClass
    {
        private static readonly Dictionary<string, ServerClass> classes = new Dictionary<string, ServerClass>(StringComparer.Ordinal);

        internal readonly string Name;
        internal readonly Dictionary<string, NativeMethod> ClassMethods = new Dictionary<string, NativeMethod>(StringComparer.Ordinal);
        internal readonly Dictionary<string, NativeMethod> Methods = new Dictionary<string, NativeMethod>(StringComparer.Ordinal);
        internal readonly HashSet<string> Properties = new HashSet<string>(StringComparer.Ordinal);

        private ServerClass(string name) { Name = name; }

        internal static ServerClass Define(string name)
        {
            lock (classes)
            {
                ServerClass c;
                if (!classes.TryGetValue(name, out c)) classes[name] = c = new ServerClass(name);
                return c;
            }
        }

        internal static ServerClass Find(string name)
        {
            lock (classes)
            {
                ServerClass c;
                return name != null && classes.TryGetValue(name, out c) ? c : null;
            }
        }

        internal ServerClass ClassMethod(string name, NativeMethod f) { ClassMethods[name] = f; return this; }
        internal ServerClass Method(string name, NativeMethod f) { Methods[name] = f; return this; }
        internal ServerClass Property(string name) { Properties.Add(name); return this; }
    }

    /// <summary>An object a connection holds, known to the client by its oref.</summary>
    internal sealed class ServerObject
    {
        internal ServerClass Class;
        internal string Oref;
        internal readonly Dictionary<string, object> Props = new Dictionary<string, object>(StringComparer.Ordinal);
    }

    internal static class NativeClasses
    {
        internal const string Calculator = "StandIn.Calculator";

        private static decimal Num(object[] a, int i) { return i < a.Length ? NativeCodec.ToNumber(a[i]) : 0; }

        internal static void Register()
        {
            // StandIn.Calculator: class methods Add(a,b,...) sum, Concat(a,b,...) text, Greater(a,b)
            // bool, ListOf(a,b,...) a list of its arguments, Store(global,value) sets ^global (void),
            // Check(x) a status (OK when x is a number), %New(total,name) an object; the object's
            // properties Total and Name, its methods Add(x) (adds to Total, gives it back), Reset()
            // and Describe().
            ServerClass.Define(Calculator)
                .ClassMethod("Add", (s, self, a) => { decimal r = 0; for (int i = 0; i < a.Length; i++) r += Num(a, i); return r; })
                .ClassMethod("Concat", (s, self, a) => string.Concat(Array.ConvertAll(a, NativeCodec.ToText)))
                .ClassMethod("Greater", (s, self, a) => Num(a, 0) > Num(a, 1))
                .ClassMethod("ListOf", (s, self, a) =>
                {
                    ListWriter l = new ListWriter();
                    foreach (object v in a) NativeCodec.Write(l, v);
                    return l;
                })
                .ClassMethod("Store", (s, self, a) =>
                {
                    string g = NativeCodec.ToText(a.Length > 0 ? a[0] : null).TrimStart('^');
                    if (g.Length == 0) throw new NativeError(NativeError.Subscript, "<SUBSCRIPT> no global name");
                    s.SetNode(g, new Sub[0], NativeCodec.Encode(a.Length > 1 ? a[1] : null));
                    return null;
                })
                .ClassMethod("Check", (s, self, a) =>
                {
                    string x = NativeCodec.ToText(a.Length > 0 ? a[0] : null);
                    decimal d;
                    if (decimal.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return 1L;
                    return Encoding.UTF8.GetBytes("0 not a number: " + x);
                })
                .ClassMethod("%New", (s, self, a) =>
                {
                    ServerObject o = s.NewObject(ServerClass.Find(Calculator));
                    o.Props["Total"] = Num(a, 0);
                    o.Props["Name"] = a.Length > 1 ? a[1] : null;
                    return o;
                })
                .Property("Total")
                .Property("Name")
                .Method("Add", (s, self, a) =>
                {
                    decimal t = NativeCodec.ToNumber(self.Props["Total"]) + Num(a, 0);
                    self.Props["Total"] = t;
                    return t;
                })
                .Method("Reset", (s, self, a) => { self.Props["Total"] = 0m; return null; })
                .Method("Describe", (s, self, a) => NativeCodec.ToText(self.Props["Name"]) + ": " + Sub.Canonical(NativeCodec.ToNumber(self.Props["Total"])));

            ServerClass.Define("%SYSTEM.Version")
                .ClassMethod("GetVersion", (s, self, a) => Session.VersionText);
            // A status is 1, or the text "0 " and the error's message.
            ServerClass.Define("%SYSTEM.Status")
                .ClassMethod("GetErrorText", (s, self, a) =>
                {
                    string st = NativeCodec.ToText(a.Length > 0 ? a[0] : null);
                    return st.StartsWith("0 ", StringComparison.Ordinal) ? "ERROR: " + st.Substring(2) : "";
                });
            ServerClass.Define("%Net.Remote.Gateway")
                .ClassMethod("%ReleaseObjects", (s, self, a) => s.ReleaseObjects(NativeCodec.ToText(a.Length > 0 ? a[0] : null)));
        }
    }
}
