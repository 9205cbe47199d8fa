// Stand-in for the database server, not the project's code.
// One client connection: reads messages, hands each to the handler registered for its two-byte
// type, and writes the replies framed as the client's InStream reads them (the request's count and
// statement id echoed, the error code in header bytes 12-13).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace StandInServer
{
    internal delegate void Handler(Session s, Message req, ListReader body);

    /// <summary>
    /// The message-type dispatcher. Each area registers its handlers here from its own Register
    /// method (Session.RegisterSql, Session.RegisterProcedures). The families the client uses:
    /// - connection, SQL, streams, transactions, catalog: two letters (IRISADOConnection), served;
    /// - native API (ADO/IRIS.cs): opcode n sent as the 16-bit type 0xC240 + n (writeHeaderSYSIO:
    ///   1 GET_NODE .. 30 SET_PROPERTY, 448..451 XEP), the reply's error field 0xCA00 + code
    ///   (readHeaderSYSIO); register with Register(0xC240 + n, ...);
    /// - object bindings (BindingsConnection): 'B0'..'BP', 'MI', 'M3', 'CM', and 'OE';
    /// - gateway (Gateway/Gateway.cs): 'Y0'..'YZ', sent by the server's side to the gateway.
    /// </summary>
    internal static class Dispatcher
    {
        private sealed class Entry
        {
            internal Handler Handler;
            internal bool Replies;
        }

        private static readonly Dictionary<string, Entry> handlers = new Dictionary<string, Entry>();

        /// <summary>replies: false for the messages the client sends without reading an answer.</summary>
        internal static void Register(string type, Handler handler, bool replies = true)
        {
            handlers[type] = new Entry { Handler = handler, Replies = replies };
        }

        /// <summary>A type given as its 16-bit value, low byte first on the wire (the native API's opcodes).</summary>
        internal static void Register(int code, Handler handler, bool replies = true)
        {
            Register(new string(new[] { (char)(code & 0xFF), (char)((code >> 8) & 0xFF) }), handler, replies);
        }

        internal static bool TryGet(string type, out Handler handler, out bool replies)
        {
            Entry e;
            if (handlers.TryGetValue(type, out e))
            {
                handler = e.Handler;
                replies = e.Replies;
                return true;
            }
            handler = null;
            replies = true;
            return false;
        }
    }

    internal sealed partial class Session
    {
        private static int nextJob = 1000;
        private static readonly string traceLevel = Environment.GetEnvironmentVariable("STANDIN_TRACE");
        private static readonly bool trace = traceLevel == "1" || traceLevel == "2";
        private static readonly bool dump = traceLevel == "2";

        internal readonly int Job;
        private readonly TcpClient client;
        private readonly Stream stream;
        internal bool Closing;

        /// <summary>Text of the last error replied, handed out by GET_SERVER_ERROR.</summary>
        internal string LastError = "";

        internal Session(TcpClient c)
        {
            client = c;
            client.NoDelay = true;
            stream = c.GetStream();
            Job = Interlocked.Increment(ref nextJob);
        }

        internal void Run()
        {
            try
            {
                while (!Closing)
                {
                    Message m = Message.Read(stream);
                    if (m == null) break;
                    Dispatch(m);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e)
            {
                Console.Error.WriteLine("session " + Job + ": " + e);
            }
            finally
            {
                try { OnClose(); } catch (Exception) { }
                try { client.Close(); } catch (Exception) { }
            }
        }

        private void Dispatch(Message m)
        {
            string type = m.Type;
            if (trace)
                Console.Error.WriteLine("[" + Job + "] <- " + Printable(type) + " count=" + m.Count + " sid=" + m.StatementId + " len=" + m.Body.Length + Hex(m.Body, m.Body.Length));
            Handler h;
            bool replies;
            if (!Dispatcher.TryGet(type, out h, out replies))
            {
                Console.Error.WriteLine("[" + Job + "] no handler for message type " + Printable(type));
                ReplyError(m, 409, "Invalid server function: message type " + Printable(type) + " is not served by the stand-in server");
                return;
            }
            try
            {
                h(this, m, new ListReader(m.Body));
            }
            catch (SqlError e)
            {
                if (trace) Console.Error.WriteLine("[" + Job + "]    SQL error " + e.Code + ": " + e.Message);
                if (replies) ReplyError(m, e.Code, e.Message);
            }
            catch (IOException) { throw; }
            catch (Exception e)
            {
                Console.Error.WriteLine("[" + Job + "] " + Printable(type) + " failed: " + e);
                if (replies) ReplyError(m, 400, e.Message);
            }
        }

        private static string Hex(byte[] b, int n)
        {
            if (!dump) return "";
            return " " + BitConverter.ToString(b, 0, Math.Min(n, 400));
        }

        private static string Printable(string t)
        {
            foreach (char c in t) if (c < 32 || c > 126) return "0x" + ((int)t[0] | ((int)t[1] << 8)).ToString("X4");
            return t;
        }

        // ---------------------------------------------------------------- replies

        internal void Reply(Message req, ListWriter body, int error = 0)
        {
            ReplyAs(req.Count, req.StatementId, body, error);
        }

        internal void ReplyAs(int count, int statementId, ListWriter body, int error = 0)
        {
            if (body == null) body = new ListWriter();
            if (trace) Console.Error.WriteLine("[" + Job + "] -> count=" + count + " sid=" + statementId + " err=" + error + " len=" + body.Length + Hex(body.Buffer, body.Length));
            Message.Write(stream, count, statementId, error, body.Buffer, body.Length);
        }

        /// <summary>A raw reply body (no list encoding), as the stream reader takes it.</summary>
        internal void ReplyRaw(Message req, byte[] body, int length, int error = 0)
        {
            if (trace) Console.Error.WriteLine("[" + Job + "] -> raw count=" + req.Count + " sid=" + req.StatementId + " err=" + error + " len=" + length);
            Message.Write(stream, req.Count, req.StatementId, error, body, length);
        }

        /// <summary>Bytes written as they are, a header of their own included (a reply with data after its frame).</summary>
        internal void WriteRaw(byte[] bytes, int length)
        {
            if (trace) Console.Error.WriteLine("[" + Job + "] -> unframed len=" + length + Hex(bytes, length));
            stream.Write(bytes, 0, length);
        }

        internal void ReplyError(Message req, int code, string message)
        {
            LastError = message ?? "";
            Reply(req, null, code);
        }

        /// <summary>Called once when the connection ends.</summary>
        private void OnClose()
        {
            CloseSql();
            CloseNative();
        }
    }
}
