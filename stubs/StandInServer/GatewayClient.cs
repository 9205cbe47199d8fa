// Stand-in for the database server, not the project's code.
// Client mode: the host's part towards the gateway (004 DotNetGatewaySS). The database server
// connects to the gateway's port and sends it requests coded as the library's Gateway/Gateway.cs
// reads them: 'Y0' connect, 'YP' add an assembly to the class path, 'Y3' construct, 'Y1' call a
// method (or get/set a field or property), 'Y2' generate classes, 'YC' available classes, 'YZ' load
// a class, 'YF'/'YS' fetch/send an object's fields, 'YR' destruct callback, 'YQ' ping, 'YK' service
// call, 'Y6' shutdown, 'Y4' disconnect. Y1, Y3, YF and YS carry the orefs released since. A
// request the host sends carries an even count (InStream.isHeaderInitiatedFromIRIS). While it
// waits for an answer, the host serves what the gateway sends back on the same connection: 'Y9'
// (a .NET object wants a server oref), 'YT' (a class's import time stamp), 'YL' (a class
// definition the Generator describes, kept) and the native API's calls (ADO/IRIS.cs, type
// 0xC240 + opcode, answered with 0xCA00 + code) that PEX hosts make on their server-side host
// objects; a request the host sends while the gateway waits for native call n carries the even
// number above n.
// It also drives PEX hosts as a production does: OnInit, OnProcessInput, OnRequest, OnResponse,
// OnComplete, OnMessage, the SendRequestSync/Async calls between them, OnTearDown; an inbound
// adapter's OnTask, and an outbound adapter's methods, which its operation invokes through the
// server's adapter object.
//
// Start: dotnet StandInServer.dll --gateway-client <port> <script file | command ...>
// Commands, one a line of the script file or one an argument ("..." quotes a word):
//   load <assembly>                  add the assembly to the gateway's class path
//   new <class> [args]               construct; later calls go to this object
//   call <method> [args]             call an instance method of that object
//   static <class> <method> [args]   call a static method (an overloaded one in its typed form)
//   generate <class | x.dll> [exclusion ...]   the Generator describes the classes
//   classes <assembly>               its exported classes
//   loadclass <class>                have the gateway load a class
//   fetch / send <field> <value> ...  read / write the object's fields
//   ondestruct <method>              the method runs when the object is released
//   release [oref]                   let go of the object (told with the next request)
//   ping / servicecall <class> <text> / shutdown
//   get <member> / set <member> <value>   a field or property of that object
//   service|process|operation <name> <class> [adapter class]   create a PEX host (a service or an
//                                    operation with its inbound or outbound adapter), give each its
//                                    handles, OnInit; get/set then go to the host
//   adapter <name>                   get/set/call then go to the host's adapter
//   task <service>                   its inbound adapter's OnTask; the adapter's ProcessInput comes
//                                    back as EnsLib.PEX.BusinessService.dispatchProcessInput
//   input <service> <value>          the service's OnProcessInput, as its inbound adapter would
//   teardown                         OnTearDown of every PEX host
// An argument that reads as an integer goes as an integer, a decimal number as a double, "null" as
// null, anything else as a string.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace StandInServer
{
    internal sealed class GatewayClient
    {
        private const int ProtocolLevel = 69;                  // as the stand-in's handshake offers
        private const int NativeBase = 0xC240, NativeErrorBase = 0xCA00;
        private const int ValueClassMethod = 11, VoidClassMethod = 12, ValueMethod = 27, VoidMethod = 28;

        /// <summary>A PEX host: the .NET object in the gateway and the server-side object standing for it.</summary>
        private sealed class Host
        {
            internal string Name, Kind, NetOref, HostOref;
            internal readonly Dictionary<string, string> Persistent = new Dictionary<string, string>();
            internal readonly Queue<object[]> Async = new Queue<object[]>();   // target, request, responseRequired, completionKey
            internal bool Replied;
            internal object Reply;
            internal Host Adapter;                   // a service's inbound or an operation's outbound adapter
        }

        /// <summary>The gateway's error answer ('Y5').</summary>
        private sealed class GatewayError : Exception
        {
            internal GatewayError(string message) : base(message) { }
        }

        private static readonly object Undefined = new object();

        private readonly Stream stream;
        private readonly Stack<int> nativeCalls = new Stack<int>();
        private readonly Dictionary<string, Host> hosts = new Dictionary<string, Host>();
        private readonly List<Host> hostOrder = new List<Host>();
        private readonly List<string> released = new List<string>();          // orefs let go, sent with the next request
        private readonly Dictionary<string, string> timestamps = new Dictionary<string, string>();   // class -> IMPORTTIMESTAMP
        private readonly Dictionary<string, Dictionary<string, string>> described = new Dictionary<string, Dictionary<string, string>>();   // class -> method -> body
        private int nextOref = 1;
        private string current;
        private string indent = "";
        private bool closed, quiet;
        private readonly Dictionary<string, string> supers = new Dictionary<string, string>();   // class -> its base class

        private GatewayClient(Stream s)
        {
            stream = s;
        }

        internal static int Run(string[] args)
        {
            int port;
            if (args.Length < 3 || !int.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: dotnet StandInServer.dll --gateway-client <port> <script file | command ...>");
                return 2;
            }
            IEnumerable<string> lines = args.Length == 3 && File.Exists(args[2]) ? File.ReadAllLines(args[2]) : args.Skip(2);
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    c.NoDelay = true;
                    c.Connect("127.0.0.1", port);
                    GatewayClient g = new GatewayClient(c.GetStream());
                    g.Connect();
                    foreach (string line in lines)
                    {
                        if (g.closed)
                            break;
                        List<string> words = Words(line);
                        if (words.Count == 0 || words[0].StartsWith("#", StringComparison.Ordinal))
                            continue;
                        try
                        {
                            g.Execute(words);
                        }
                        catch (Exception e) when (e is GatewayError || e is NativeError)
                        {
                            Console.WriteLine(line.Trim() + " -> error: " + e.Message);
                        }
                    }
                    if (!g.closed)
                        g.Disconnect();
                }
                return 0;
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is InvalidOperationException)
            {
                Console.Error.WriteLine("gateway client: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// The production the stand-in server runs (StandInServer.dll PORT --production GATEWAYPORT
        /// COMMAND... or a script file): its hosts are created through the gateway as the client mode's
        /// commands say; then the server serves EnsLib.PEX.Director.dispatchCreateBusinessService (an
        /// object standing for the named business service) and EnsLib.PEX.BusinessService.
        /// dispatchProcessInput (the input passed to that service) to its native API clients.
        /// </summary>
        internal static void StartProduction(string[] args)
        {
            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            IEnumerable<string> lines = args.Length == 2 && File.Exists(args[1]) ? File.ReadAllLines(args[1]) : args.Skip(1);
            TcpClient c = new TcpClient { NoDelay = true };
            c.Connect("127.0.0.1", port);
            GatewayClient g = new GatewayClient(c.GetStream());
            g.Connect();
            foreach (string line in lines)
            {
                List<string> words = Words(line);
                if (words.Count > 0 && !words[0].StartsWith("#", StringComparison.Ordinal))
                    g.Execute(words);
            }
            Console.Out.Flush();
            ServerClass service = ServerClass.Define("EnsLib.PEX.BusinessService");
            ServerClass.Define("EnsLib.PEX.Director").ClassMethod("dispatchCreateBusinessService", (s, self, a) =>
            {
                string target = NativeCodec.ToText(a[0]);
                lock (g)
                {
                    Host h = g.HostNamed(target);
                    if (h.Kind != "service")
                        throw new NativeError(NativeError.General, "<ERROR> " + target + " is not a business service");
                    Console.WriteLine("Director: CreateBusinessService " + target);
                }
                ServerObject o = s.NewObject(service);
                o.Props["Target"] = target;
                return o;
            });
            service.ClassMethod("dispatchProcessInput", (s, self, a) =>
            {
                ServerObject o = a[0] as ServerObject;
                lock (g)
                {
                    object r = g.ProcessInput(o != null && o.Class == service ? g.HostNamed((string)o.Props["Target"]) : null, a[1]);
                    Console.Out.Flush();
                    return r;
                }
            });
        }

        private static List<string> Words(string line)
        {
            List<string> r = new List<string>();
            StringBuilder w = null;
            bool quoted = false;
            foreach (char ch in line)
            {
                if (ch == '"') { quoted = !quoted; if (w == null) w = new StringBuilder(); continue; }
                if (char.IsWhiteSpace(ch) && !quoted) { if (w != null) r.Add(w.ToString()); w = null; continue; }
                if (w == null) w = new StringBuilder();
                w.Append(ch);
            }
            if (w != null) r.Add(w.ToString());
            return r;
        }

        private void Execute(List<string> w)
        {
            string[] rest = w.Skip(1).ToArray();
            switch (w[0])
            {
                case "load":
                    {
                        string path = Path.GetFullPath(rest[0]);
                        Request("YP", new ListWriter().Set(1).Set(path));
                        Console.WriteLine("load " + rest[0] + " -> ok");
                        break;
                    }
                case "new":
                    current = Construct(rest[0], rest.Skip(1).ToArray());
                    Console.WriteLine("new " + string.Join(" ", rest) + " -> " + current);
                    break;
                case "call":
                    Console.WriteLine("call " + string.Join(" ", rest) + " -> " + Show(Invoke(current.Substring(current.IndexOf('@') + 1), current, rest[0], Values(rest.Skip(1)))));
                    break;
                case "static":
                    Console.WriteLine("static " + string.Join(" ", rest) + " -> " + Show(Invoke(rest[0], rest[0], rest[1], Values(rest.Skip(2)))));
                    break;
                case "get":
                    {
                        List<object> items = Items(Request("Y1", new ListWriter().Set(0).Set(current).Set("get" + rest[0])));
                        Console.WriteLine("get " + rest[0] + " -> " + Show(items.Count > 1 ? items[1] : null));
                        break;
                    }
                case "set":
                    {
                        ListWriter b = new ListWriter().Set(0).Set(current).Set("set" + rest[0]);
                        b.SetValue(Value(rest[1]));
                        Request("Y1", b);
                        Console.WriteLine("set " + rest[0] + " " + rest[1] + " -> ok");
                        break;
                    }
                case "service":
                case "process":
                case "operation":
                    AddHost(w[0], rest[0], rest[1], rest.Length > 2 ? rest[2] : null);
                    break;
                case "adapter":                              // get/set/call then go to the host's adapter
                    current = AdapterOf(rest[0]).NetOref;
                    Console.WriteLine("adapter " + rest[0] + " -> " + current);
                    break;
                case "task":                                 // the production calls the inbound adapter's OnTask
                    {
                        Host h = HostNamed(rest[0]);
                        Console.WriteLine("task " + rest[0]);
                        indent = "  ";
                        try
                        {
                            Call(AdapterOf(rest[0]).NetOref, "OnTask");
                            FlushAsync(h);
                        }
                        finally
                        {
                            indent = "";
                        }
                        Console.WriteLine("task " + rest[0] + " -> done");
                        break;
                    }
                case "input":
                    {
                        Host h = HostNamed(rest[0]);
                        Console.WriteLine("input " + rest[0] + " " + rest[1]);
                        indent = "  ";
                        object r;
                        try
                        {
                            r = Call(h.NetOref, "OnProcessInput", rest[1]);
                            FlushAsync(h);
                        }
                        finally
                        {
                            indent = "";
                        }
                        Console.WriteLine("input " + rest[0] + " -> " + Show(r));
                        break;
                    }
                case "generate":                             // GENERATE_CLASSES: a class or a .dll, then exclusions
                    {
                        string name = rest[0].EndsWith(".dll", StringComparison.Ordinal) ? Path.GetFullPath(rest[0]) : rest[0];
                        ListWriter b = new ListWriter().Set(name).Set(0).Set(rest.Length - 1);
                        foreach (string e in rest.Skip(1)) b.Set(e);
                        int before = described.Count;
                        Request("Y2", b);
                        Console.WriteLine("generate " + string.Join(" ", rest) + " -> " + (described.Count - before) + " classes described");
                        break;
                    }
                case "classes":                              // GET_AVAILABLE_CLASSES of an assembly
                    {
                        List<object> items = Items(Request("YC", new ListWriter().Set(Path.GetFullPath(rest[0]))));
                        Console.WriteLine("classes " + rest[0] + " -> " + items[0] + ": " + string.Join(" ", items.Skip(1)));
                        break;
                    }
                case "loadclass":                            // LOAD_DOTNET_CLASS
                    Request("YZ", new ListWriter().Set(rest[0]));
                    Console.WriteLine("loadclass " + rest[0] + " -> ok");
                    break;
                case "fetch":                                // FETCH_OBJECT: the object's fields
                    {
                        ListReader r = new ListReader(Request("YF", Released(new ListWriter()).Set(current)).Body);
                        int n = r.NextInt();
                        List<string> fields = new List<string>();
                        for (int i = 0; i < n; i++)
                        {
                            string field = r.NextString();
                            long kind = (long)r.NextValue();
                            object v = r.Next().Value();
                            if (kind == 2)                   // an array: its type, length, then the elements
                            {
                                List<object> a = new List<object>();
                                for (long j = Convert.ToInt64(r.NextValue(), CultureInfo.InvariantCulture); j > 0; j--) a.Add(r.NextValue());
                                v = "[" + string.Join(",", a.Select(Show)) + "]";
                            }
                            fields.Add(field + "=" + Show(v));
                        }
                        Console.WriteLine("fetch -> " + string.Join(" ", fields));
                        break;
                    }
                case "send":                                 // SEND_OBJECT: field value ...
                    {
                        ListWriter b = Released(new ListWriter()).Set(current).Set(rest.Length / 2);
                        for (int i = 0; i + 1 < rest.Length; i += 2) b.Set(rest[i]).SetValue(Value(rest[i + 1]));
                        Request("YS", b);
                        Console.WriteLine("send " + string.Join(" ", rest) + " -> ok");
                        break;
                    }
                case "ondestruct":                           // REGISTER_ON_DESTRUCT_CALLBACK
                    Request("YR", new ListWriter().Set(current).Set(rest[0]));
                    Console.WriteLine("ondestruct " + rest[0] + " -> ok");
                    break;
                case "release":                              // the object (or the oref named) is let go; the next request says so
                    released.Add(rest.Length > 0 ? rest[0] : current);
                    Console.WriteLine("release " + released[released.Count - 1]);
                    break;
                case "ping":
                    Request("YQ", new ListWriter());
                    Console.WriteLine("ping -> ok");
                    break;
                case "servicecall":                          // SERVICE_CALL: a service class and the bytes of a text
                    {
                        byte[] back = new ListReader(Request("YK", new ListWriter().Set(rest[0]).Set(Encoding.UTF8.GetBytes(rest[1]))).Body).NextBytes();
                        Console.WriteLine("servicecall " + rest[0] + " " + rest[1] + " -> " + back.Length + " bytes: " + Encoding.UTF8.GetString(back));
                        break;
                    }
                case "shutdown":                             // SHUTDOWN: no answer, the gateway ends
                    {
                        Message.Write(stream, 0, 0, 'Y' | ('6' << 8), new byte[0], 0);
                        closed = Message.Read(stream) == null;
                        Console.WriteLine("shutdown -> " + (closed ? "the gateway closed the connection" : "still open"));
                        break;
                    }
                case "teardown":
                    foreach (Host h in hostOrder)
                    {
                        Call(h.NetOref, "_dispatchOnTearDown", h.HostOref);
                        Console.WriteLine(h.Kind + " " + h.Name + ": OnTearDown done");
                    }
                    break;
                default:
                    throw new GatewayError("unknown command " + w[0]);
            }
        }

        // ---------------------------------------------------------------- requests to the gateway

        private void Connect()
        {
            ListWriter b = new ListWriter()
                .Set(0)                                   // gateway protocol version
                .Set(1)                                   // a Unicode server
                .Set("LATIN1")                            // the server's locale
                .Set(Environment.ProcessId.ToString(CultureInfo.InvariantCulture))   // the server's job
                .Set("USER")                              // namespace
                .Set(0)                                   // no assemblies in the class path yet
                .Set(false)                               // output redirection stays on
                .Set(false)
                .Set(ProtocolLevel);
            List<object> items = Items(Request("Y0", b));
            Console.WriteLine("connect -> gateway protocol " + Show(items[0]) + ", protocol " + Show(items[1]));
        }

        private void Disconnect()
        {
            Request("Y4", new ListWriter());
            Console.WriteLine("disconnect -> ok");
        }

        private string NewOref(string className)
        {
            return (nextOref++).ToString(CultureInfo.InvariantCulture) + "@" + className;
        }

        /// <summary>'Y3': the constructor's arguments go with their server types, as for an overloaded call.</summary>
        private string Construct(string className, string[] args)
        {
            string oref = NewOref(className);
            Request("Y3", Typed(Released(new ListWriter()).Set(oref).Set(className), Values(args)));
            return oref;
        }

        /// <summary>The arguments as an overloaded method's proxy writes them: their count, then each with its server type.</summary>
        private static ListWriter Typed(ListWriter b, object[] args)
        {
            b.Set(args.Length);
            foreach (object v in args)
            {
                b.Set(v is long ? "%Integer" : v is double ? "%Double" : "%String");
                b.SetValue(v);
            }
            return b;
        }

        /// <summary>
        /// call/static: in the form the class's proxy takes for the method, as the gateway's Generator
        /// describes the class (on first use): -1 for a method with one form, typed for an overloaded
        /// one and for one the Generator leaves out (a generic class such as System.String).
        /// </summary>
        private object Invoke(string cls, string oref, string method, object[] args)
        {
            cls = cls.Replace("_", "u").Replace("$", "d").Replace("+", ".");
            if (!described.ContainsKey(cls))
            {
                int before = described.Count;
                try
                {
                    quiet = true;
                    Request("Y2", new ListWriter().Set(cls).Set(0).Set(0));
                }
                catch (GatewayError)
                {
                }
                finally
                {
                    quiet = false;
                }
                Console.WriteLine(indent + "  (" + cls + " described: " + (described.Count - before) + " classes)");
            }
            string name = method.Replace("_", "u").Replace("$", "d"), body = null;
            Dictionary<string, string> methods;
            for (string c = cls; body == null && c != null && described.TryGetValue(c, out methods); supers.TryGetValue(c, out c))
                methods.TryGetValue(name, out body);
            if (body != null && !Regex.IsMatch(body, "%OverloadWrite|%IOL|%SOL"))
                return Call(oref, method, args);
            return Reply(Request("Y1", Typed(Released(new ListWriter()).Set(oref).Set(method), args)));
        }

        /// <summary>'Y1' with the gateway reading each argument by the method's own parameter types (-1).</summary>
        private object Call(string oref, string method, params object[] args)
        {
            ListWriter b = Released(new ListWriter()).Set(oref).Set(method).Set(-1);
            foreach (object v in args) b.SetValue(v);
            return Reply(Request("Y1", b));
        }

        /// <summary>
        /// 'Y1' answer: a return value comes first as its type and value; a void method starts with
        /// the items of its arguments (undefined) or, with none, with standard output and error.
        /// </summary>
        private object Reply(Message m)
        {
            List<object> items = Items(m);
            object output = items.Count >= 2 ? items[items.Count - 2] : Undefined;
            if (output is string && ((string)output).Length > 0)
                foreach (string l in ((string)output).TrimEnd('\n', '\r').Split('\n'))
                    Console.WriteLine(indent + "  (output) " + l.TrimEnd('\r'));
            return items.Count > 2 && items[0] is string ? items[1] : Undefined;
        }

        /// <summary>Sends a request and answers the gateway's own requests until its answer comes.</summary>
        private Message Request(string type, ListWriter body)
        {
            int count = 0;
            if (nativeCalls.Count > 0)
                count = nativeCalls.Peek() % 2 == 1 ? nativeCalls.Peek() + 1 : nativeCalls.Peek() + 2;
            Message.Write(stream, count, 0, type[0] | (type[1] << 8), body.Buffer, body.Length);
            while (true)
            {
                Message m = Message.Read(stream);
                if (m == null)
                    throw new IOException("the gateway closed the connection");
                if (m.Type == "Y9")
                    ServeObjectCreated(m);
                else if (m.Type == "YT")
                    ServeTimestamp(m);
                else if (m.Type == "YL")
                    LoadClass(m);
                else if (m.Type0 != (byte)'Y')
                    ServeNative(m);
                else if (m.Type == "Y5")
                    throw new GatewayError(ErrorText(new ListReader(m.Body).NextString()));
                else
                    return m;
            }
        }

        /// <summary>The orefs the host let go since its last request: count, then each.</summary>
        private ListWriter Released(ListWriter b)
        {
            b.Set(released.Count);
            foreach (string oref in released) b.Set(oref);
            released.Clear();
            return b;
        }

        private static List<object> Items(Message m)
        {
            List<object> r = new List<object>();
            ListReader lr = new ListReader(m.Body);
            while (!lr.AtEnd)
            {
                Item it = lr.Next();
                r.Add(it.IsUndefined ? Undefined : it.Value());
            }
            return r;
        }

        // ---------------------------------------------------------------- the gateway's requests

        /// <summary>'Y9': count, class name; answered with that many new orefs.</summary>
        private void ServeObjectCreated(Message m)
        {
            ListReader b = new ListReader(m.Body);
            int n = b.NextInt();
            string cls = b.NextString();
            ListWriter w = new ListWriter();
            for (int i = 0; i < n; i++) w.Set(NewOref(cls));
            Message.Write(stream, 0, 0, 'Y' | ('9' << 8), w.Buffer, w.Length);
        }

        /// <summary>'YT': the class's import time stamp as the server keeps it ("" for a class it has not got).</summary>
        private void ServeTimestamp(Message m)
        {
            string ts;
            timestamps.TryGetValue(new ListReader(m.Body).NextString(), out ts);
            ListWriter w = new ListWriter().Set(ts ?? "");
            Message.Write(stream, 0, 0, 'Y' | ('T' << 8), w.Buffer, w.Length);
        }

        /// <summary>'YL': a class definition the Generator describes (.NET name, server name, chunks of XML); no answer.</summary>
        private void LoadClass(Message m)
        {
            ListReader r = new ListReader(m.Body);
            r.NextString();
            string cls = r.NextString();
            StringBuilder xml = new StringBuilder();
            for (int n = r.NextInt(); n > 0; n--) xml.Append(r.NextString());
            string text = xml.ToString();
            Match ts = Regex.Match(text, "<Parameter name=\"IMPORTTIMESTAMP\">.*?<!\\[CDATA\\[(.*?)\\]\\]>", RegexOptions.Singleline);
            timestamps[cls] = ts.Success ? ts.Groups[1].Value : "";
            Dictionary<string, string> methods = new Dictionary<string, string>();
            foreach (Match mm in Regex.Matches(text, "<Method name=\"([^\"]*)\">(.*?)</Method>", RegexOptions.Singleline))
                methods[mm.Groups[1].Value] = mm.Groups[2].Value;
            described[cls] = methods;
            Match super = Regex.Match(text, "<Super>(.*?)</Super>");
            if (super.Success)
                supers[cls] = super.Groups[1].Value.Split(',')[0];
            if (!quiet)
                Console.WriteLine(indent + "  class " + cls + (super.Success ? " extends " + super.Groups[1].Value : "") + ": " + string.Join(" ", methods.Keys));
        }

        /// <summary>A native API call from a PEX host on its server-side object, or a class method.</summary>
        private void ServeNative(Message m)
        {
            int opcode = (m.Type0 | (m.Type1 << 8)) - NativeBase;
            ListReader b = new ListReader(m.Body);
            string target = b.NextString();
            string method = b.NextString();
            int argc = b.NextInt();
            object[] args = new object[argc];
            for (int i = 0; i < argc; i++)
            {
                Item it = b.Next();
                args[i] = it.IsNull ? null : it.Value();
            }
            nativeCalls.Push(m.Count);
            ListWriter w = new ListWriter();
            int code = 0;
            try
            {
                object result;
                if (opcode == ValueMethod || opcode == VoidMethod)
                    result = HostMethod(target, method, args);
                else if (opcode == ValueClassMethod || opcode == VoidClassMethod)
                    result = ClassMethod(target, method, args);
                else
                    throw new NativeError(NativeError.Command, "<COMMAND> opcode " + opcode + " is not served to a gateway");
                if (opcode == ValueMethod || opcode == ValueClassMethod)
                    w.SetValue(result);
            }
            catch (NativeError e)
            {
                code = e.Code;
                w = new ListWriter().Set(e.Message);
            }
            catch (GatewayError e)
            {
                code = NativeError.General;
                w = new ListWriter().Set("<ERROR> " + e.Message);
            }
            finally
            {
                nativeCalls.Pop();
            }
            Message.Write(stream, m.Count, m.StatementId, NativeErrorBase + code, w.Buffer, w.Length);
        }

        private object HostMethod(string oref, string method, object[] args)
        {
            Host h = hostOrder.FirstOrDefault(x => x.HostOref == oref);
            if (h == null)
                throw new NativeError(NativeError.InvalidOref, "<INVALID OREF> " + oref);
            switch (method)
            {
                case "dispatchSendRequestSync":              // target, request, timeout, description
                    {
                        Console.WriteLine(indent + h.Name + ": SendRequestSync " + args[0] + " " + args[1]);
                        string saved = indent;
                        indent += "  ";
                        object r = Deliver(Convert.ToString(args[0], CultureInfo.InvariantCulture), args[1]);
                        indent = saved;
                        Console.WriteLine(indent + h.Name + ": <- " + Show(r));
                        return r;
                    }
                case "dispatchSendRequestAsync":             // target, request, [responseRequired, completionKey,] description
                    {
                        bool required = h.Kind == "process" && Convert.ToInt64(args[2] ?? 0L, CultureInfo.InvariantCulture) != 0;
                        string key = h.Kind == "process" ? (string)args[3] : null;
                        Console.WriteLine(indent + h.Name + ": SendRequestAsync " + args[0] + " " + args[1] + (key != null ? " key " + key : ""));
                        h.Async.Enqueue(new object[] { Convert.ToString(args[0], CultureInfo.InvariantCulture), args[1], required, key });
                        return null;
                    }
                case "dispatchReply":
                    Console.WriteLine(indent + h.Name + ": Reply " + Show(args[0]));
                    h.Replied = true;
                    h.Reply = args[0];
                    return null;
                case "setPersistentProperty":
                    h.Persistent[(string)args[0]] = Convert.ToString(args[1], CultureInfo.InvariantCulture);
                    return null;
                case "getPersistentProperty":
                    {
                        string v;
                        return h.Persistent.TryGetValue((string)args[0], out v) ? v : null;
                    }
                default:
                    if (h.Kind.EndsWith("adapter", StringComparison.Ordinal))
                    {                                        // the server's adapter calls that method of the .NET adapter
                        Console.WriteLine(indent + h.Name + ": " + method + " " + string.Join(" ", args.Select(Show)));
                        object r = Call(h.NetOref, method, args);
                        return r == Undefined ? null : r;
                    }
                    throw new NativeError(NativeError.NoMethod, "<METHOD DOES NOT EXIST> " + method + " of " + oref);
            }
        }

        private object ClassMethod(string cls, string method, object[] args)
        {
            if (cls == "Ens.Util.Log" && method.StartsWith("Log", StringComparison.Ordinal))
            {
                Console.WriteLine(indent + "log " + method.Substring(3) + " " + args[0] + "." + args[1] + ": " + args[2]);
                return null;
            }
            if (cls == "EnsLib.PEX.BusinessService" && method == "dispatchProcessInput")
                return ProcessInput(hostOrder.FirstOrDefault(x => x.Kind == "service" && x.HostOref == (string)args[0]), args[1]);
            if (cls == "%Net.Remote.Gateway" && method == "%ReleaseObjects")
                return args[0];                      // every oref the gateway lets go is released
            throw new NativeError(NativeError.NoClass, "<CLASS DOES NOT EXIST> " + cls + "." + method);
        }

        // ---------------------------------------------------------------- the production

        /// <summary>A host, with its adapter when one is named: each gets the other's server object as its partner.</summary>
        private void AddHost(string kind, string name, string cls, string adapterCls)
        {
            Host h = new Host { Name = name, Kind = kind };
            h.NetOref = Construct(cls, new string[0]);
            h.HostOref = NewOref("EnsLib.PEX.Business" + char.ToUpperInvariant(kind[0]) + kind.Substring(1));
            hosts[name] = h;
            hostOrder.Add(h);
            if (adapterCls != null)
            {
                string direction = kind == "service" ? "Inbound" : "Outbound";
                Host a = h.Adapter = new Host { Name = name + ".Adapter", Kind = direction.ToLowerInvariant() + " adapter" };
                a.NetOref = Construct(adapterCls, new string[0]);
                a.HostOref = NewOref("EnsLib.PEX." + direction + "Adapter");
                hostOrder.Add(a);
                Call(a.NetOref, "_setIrisHandles", a.HostOref, h.HostOref);
                Call(a.NetOref, "_dispatchOnInit", a.HostOref);
                Console.WriteLine(a.Kind + " " + adapterCls + ": created " + a.NetOref + ", OnInit done");
            }
            Call(h.NetOref, "_setIrisHandles", h.HostOref, h.Adapter == null ? null : h.Adapter.HostOref);
            Call(h.NetOref, "_dispatchOnInit", h.HostOref);
            current = h.NetOref;
            Console.WriteLine(kind + " " + name + " (" + cls + "): created " + h.NetOref + ", OnInit done");
        }

        private Host AdapterOf(string name)
        {
            Host h = HostNamed(name);
            if (h.Adapter == null)
                throw new NativeError(NativeError.General, "<ERROR> " + name + " has no adapter");
            return h.Adapter;
        }

        /// <summary>EnsLib.PEX.BusinessService.dispatchProcessInput: the service's OnProcessInput and what it sends.</summary>
        private object ProcessInput(Host h, object input)
        {
            if (h == null)
                throw new NativeError(NativeError.InvalidOref, "<INVALID OREF> not a business service of the production");
            Console.WriteLine(indent + h.Name + ": ProcessInput " + Show(input));
            string saved = indent;
            indent += "  ";
            try
            {
                object r = Call(h.NetOref, "OnProcessInput", input);
                FlushAsync(h);
                return r == Undefined ? null : r;
            }
            finally
            {
                indent = saved;
            }
        }

        private Host HostNamed(string name)
        {
            Host h;
            if (!hosts.TryGetValue(name, out h))
                throw new NativeError(NativeError.General, "<ERROR> no host named " + name + " in the production");
            return h;
        }

        /// <summary>Hands a request to the target host and returns its response.</summary>
        private object Deliver(string target, object request)
        {
            Host h = HostNamed(target);
            if (h.Kind == "operation")
            {
                object r = Call(h.NetOref, "_dispatchOnMessage", request);
                FlushAsync(h);
                return r == Undefined ? null : r;
            }
            if (h.Kind != "process")
                throw new NativeError(NativeError.General, "<ERROR> " + target + " is a business service, which takes no requests");
            h.Replied = false;
            object response = Call(h.NetOref, "_dispatchOnRequest", h.HostOref, request);
            while (h.Async.Count > 0)
            {
                object[] p = h.Async.Dequeue();
                object callResponse = Deliver((string)p[0], p[1]);
                if ((bool)p[2])
                {
                    object r = Call(h.NetOref, "_dispatchOnResponse", h.HostOref, request, response, p[1], callResponse, p[3]);
                    if (r != null) response = r;
                }
            }
            object done = Call(h.NetOref, "_dispatchOnComplete", h.HostOref, request, response);
            if (done != null) response = done;
            return h.Replied ? h.Reply : response;
        }

        /// <summary>A service's or operation's SendRequestAsync: delivered once its call is over; no response goes back.</summary>
        private void FlushAsync(Host h)
        {
            while (h.Kind != "process" && h.Async.Count > 0)
            {
                object[] p = h.Async.Dequeue();
                Deliver((string)p[0], p[1]);
            }
        }

        // ---------------------------------------------------------------- values

        private static object Value(string s)
        {
            long l;
            if (s == "null") return null;
            double d;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return s;
        }

        private static object[] Values(IEnumerable<string> words)
        {
            return words.Select(Value).ToArray();
        }

        private static string Show(object v)
        {
            if (v == Undefined) return "(void)";
            if (v == null) return "null";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>The error's text without its stack traces: the message, then any inner exception's.</summary>
        private static string ErrorText(string s)
        {
            if (s == null) return "";
            return string.Join(" | ", s.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("at ", StringComparison.Ordinal)));
        }
    }
}
