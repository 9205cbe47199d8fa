/*
 * Runs the .NET gateway and PEX business hosts end to end, and checks what they print. The
 * constructor starts DotNetGatewaySS.exe under mono on a free loopback port and blocks until it
 * prints its listening line. Dispose kills the process, so each test gets its own gateway and
 * port. Host then runs the StandInServerFixture DLL with dotnet in --gateway-client mode, passing
 * one quoted argument per command, and returns the lines it printed, which the tests match against
 * the expected replies. One test instead starts that DLL in --production mode and connects to it
 * with IRISConnection and Director. Two tests call BusinessHost and DotNetGatewaySS directly, but
 * the constructor still starts a gateway for them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Example;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.Gateway;
using InterSystems.EnsLib.PEX;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>
    /// 004 and PEX: the gateway (DotNetGatewaySS.exe, from this bin, under mono) on a free port,
    /// driven by the stand-in server's client mode as the database server would drive it.
    /// </summary>
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// The test output directory, where the gateway executable, Example.exe and
        /// InterSystems.Data.IRISClient.dll are looked up.
        /// </summary>
        private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process gateway;
        private readonly int port;

        public GatewayTests()
        {
            // Binding to port 0 makes the OS pick an unused port. The listener is stopped right
            // away so the gateway can bind that port itself.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            gateway = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "DotNetGatewaySS.exe") + "\" " + port + " 127.0.0.1 \"" + Path.Combine(Path.GetTempPath(), "gateway-test.log") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            string line;
            // Skips output until the ready line, so no client connects before the gateway listens.
            // If the process ends first, line is null and the next assertion fails.
            while ((line = gateway.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening on")) { }
            Assert.Equal("Listening on IP:Port - 127.0.0.1:" + port, line);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited, as it has
            // after the shutdown test.
            try { gateway.Kill(); } catch (InvalidOperationException) { }
            gateway.Dispose();
        }

        /// <summary>Runs the stand-in server's client mode against the gateway; its output lines.</summary>
        private string[] Host(params string[] commands)
        {
            // Each command is wrapped in double quotes with inner quotes backslash-escaped, so a
            // command with spaces arrives as one argument. For example, set Text "a-b cd" becomes
            // "set Text \"a-b cd\"".
            var psi = new ProcessStartInfo("dotnet", "\"" + StandInServerFixture.ServerDll + "\" --gateway-client " + port + " " + string.Join(" ", commands.Select(c => "\"" + c.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process p = Process.Start(psi))
            {
                // Reading all of stdout before WaitForExit keeps the child from blocking on a full
                // pipe. The child then gets 60 seconds to exit, and it must exit with code 0.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal(0, p.ExitCode);
                // Splitting on '\n' and trimming '\r' handles both line endings. A trailing
                // newline leaves an empty last item, which callers filter with Length > 0.
                return output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            }
        }

        [Fact]
        public void GatewayServesTheHostsRequests()
        {
            // Runs a whole session in order: create an object, call, get and set members, then two
            // failing requests, and finally a call on the same object to show that it survives the
            // error.
            string[] lines = Host("load " + Path.Combine(Bin, "Example.exe"), "new Example.GatewayCounter", "call Add 2 3",
                "static Example.GatewayCounter Twice ab", "set Name gw", "get Name", "get Total",
                "new No.Such.Class", "call Divide 1 0", "call Add 1 1");
            // The comparison is exact and ordered once the load lines, the " described: " lines
            // and blank lines are dropped. Each callback's "(output)" line comes before the result
            // of the call that caused it. After set Name gw, the prefix changes from counter to
            // gw. The total goes from 5 to 7, so the divide error left the object intact.
            Assert.Equal(new[]
            {
                "connect -> gateway protocol 0, protocol 69",
                "new Example.GatewayCounter -> 1@Example.GatewayCounter",
                "  (output) counter: total 5",
                "call Add 2 3 -> 5",
                "static Example.GatewayCounter Twice ab -> abab",
                "set Name gw -> ok",
                "get Name -> gw",
                "get Total -> 5",
                "new No.Such.Class -> error: Class not found: No.Such+Class",
                "call Divide 1 0 -> error: Error caught by Gateway.executeInstanceMethod | Attempted to divide by zero.",
                "  (output) gw: total 7",
                "call Add 1 1 -> 7",
                "disconnect -> ok",
            }, lines.Where(l => !l.StartsWith("load ") && !l.Contains(" described: ") && l.Length > 0));

            // a released object's callback ran at its release, and not again when its connection ended
            for (int close = 1; close <= 2; close++)
                Assert.Contains("  (output) counter: closed at total 0, close " + close + " in this gateway",
                    Host("load " + Path.Combine(Bin, "Example.exe"), "new Example.GatewayCounter", "ondestruct Close", "release", "static Example.GatewayCounter Twice ab"));
        }

        [Fact]
        public void GatewayServesEveryOtherRequest()
        {
            // Paths reused below, both as load and generate arguments and to match the reply lines
            // that echo them.
            string exe = Path.Combine(Bin, "Example.exe"), dll = Path.Combine(Bin, "InterSystems.Data.IRISClient.dll");
            string[] lines = Host("load " + exe, "new Example.GatewayCounter", "call Add 2 3", "send Total 40", "fetch",
                "ondestruct Close", "new Example.GatewayCounter", "release", "release 1@Example.GatewayCounter", "static Example.GatewayCounter Twice ab", "classes " + exe, "loadclass Example.GatewayCounter",
                "generate " + dll + " System Microsoft InterSystems.C InterSystems.D InterSystems.X InterSystems.Extensions", "generate Example.PexRequest System",
                "ping", "servicecall InterSystems.Data.IRISClient.Gateway.Benchmark hello", "shutdown", "ping");
            // send Total 40 sets the member that fetch then reads back, so the first counter
            // closes at total 40 below.
            Assert.Contains("fetch -> Total=40", lines);
            // both released with the static call: the one without a callback too
            Assert.Contains("  (output) counter: closed at total 40, close 1 in this gateway", lines);
            Assert.Contains("static Example.GatewayCounter Twice ab -> abab", lines);
            // Only the class name must appear in the classes reply, with a space on each side, so
            // other classes in the exe may be listed too.
            Assert.Contains(lines, l => l.StartsWith("classes " + exe + " -> ") && l.Contains(" Example.GatewayCounter "));
            Assert.Contains("loadclass Example.GatewayCounter -> ok", lines);
            Assert.Contains("  class Example.PexRequest extends InterSystems.EnsLib.PEX.Message: %OnNew setText getText", lines);
            Assert.Contains("generate Example.PexRequest System -> 1 classes described", lines);
            Assert.Contains(lines, l => l.StartsWith("  class InterSystems.EnsLib.PEX.IRISOutboundAdapter extends %Net.Remote.Proxy: %OnNew invoke"));
            // Pins the exact count of 16 classes described for the IRISClient dll with these name
            // arguments.
            Assert.Contains(lines, l => l.StartsWith("generate " + dll) && l.EndsWith(" -> 16 classes described"));
            Assert.Contains("ping -> ok", lines);
            Assert.Contains("servicecall InterSystems.Data.IRISClient.Gateway.Benchmark hello -> 5 bytes: hello", lines);
            // The last non-empty line is the shutdown reply, so the ping after it printed nothing.
            Assert.Equal("shutdown -> the gateway closed the connection", lines.Where(l => l.Length > 0).Last());
            // The gateway process must exit on its own within ten seconds of the shutdown request.
            Assert.True(gateway.WaitForExit(10000));
        }

        [Fact]
        public void OverloadedMethodsGoInTheirTypedForm()
        {
            string[] lines = Host("new System.Text.StringBuilder", "call Append ✓b", "call Append 12", "call ToString",
                "static System.Math Max 3 7", "static System.Math Max 260.5 15.25", "static System.String Concat ab cd", "static System.Array CreateInstance %GlobalBinaryStream 2");
            Assert.Contains("call Append 12 -> 1@System.Text.StringBuilder", lines);
            // ✓b then 12 shows both Append calls reached the same StringBuilder, with the
            // non-ASCII character intact.
            Assert.Contains("call ToString -> ✓b12", lines);
            Assert.Contains("static System.Math Max 3 7 -> 7", lines);
            Assert.Contains("static System.Math Max 260.5 15.25 -> 260.5", lines);
            // a server stream type name given for a Type argument is its .NET array type
            Assert.Contains(lines, l => l.StartsWith("static System.Array CreateInstance %GlobalBinaryStream 2 -> ") && l.EndsWith("@System.Array"));
            Assert.Contains("static System.String Concat ab cd -> abcd", lines);
        }

        [Fact]
        public void PexHostsRunAsTheProductionDrivesThem()
        {
            // Builds an operation, a process and a service from Example.exe, then feeds hello to
            // the service and tears the production down.
            string[] lines = Host("load " + Path.Combine(Bin, "Example.exe"), "operation Operation Example.PexOperation",
                "process Process Example.PexProcess", "service Service Example.PexService", "input Service hello", "teardown");
            Assert.Contains("log Info PexService.OnInit: sending to Process", lines);
            // The indentation gives call depth: the service sends to the process synchronously,
            // then the process sends to the operation asynchronously with completion key request
            // 1. Messages appear as type:JSON.
            Assert.Contains("  Service: SendRequestSync Process Example.PexRequest:{\"Text\":\"hello\"}", lines);
            Assert.Contains("    Process: SendRequestAsync Operation Example.PexRequest:{\"Text\":\"hello\"} key request 1", lines);
            Assert.Contains("      (output) operation: hello", lines);
            // The process's reply carries the operation's upper-cased text with the key appended,
            // and Length 5 for hello.
            Assert.Contains("    Process: Reply Example.PexResponse:{\"Text\":\"HELLO [request 1]\",\"Length\":5}", lines);
            Assert.Contains("input Service -> HELLO [request 1] (5)", lines);
            Assert.Contains("log Info PexProcess.OnTearDown: 1 requests", lines);
            Assert.Contains("service Service: OnTearDown done", lines);
            // a [Persistent] byte is restored as the number it was saved as
            Assert.Contains("log Info BytePersistentProcess.OnTearDown: level 200", Host("load " + Path.Combine(Bin, "InterSystems.Tests.dll"), "process Process InterSystems.Tests.BytePersistentProcess", "teardown"));
        }

        [Fact]
        public void AdaptersRunAsTheProductionCallsThem()
        {
            // Same production with an outbound adapter on the operation and an inbound adapter on
            // the service. set Text then applies to the service's adapter selected by adapter
            // Service.
            string[] lines = Host("load " + Path.Combine(Bin, "Example.exe"), "operation Operation Example.PexOperation Example.PexOutboundAdapter",
                "process Process Example.PexProcess", "service Service Example.PexService Example.PexInboundAdapter", "adapter Service",
                "set Text \"a-b cd\"", "task Service");
            // Only a-b reaches ProcessInput, out of the text "a-b cd", while the adapter still
            // reports 2 words.
            Assert.Contains("  Service: ProcessInput a-b", lines);
            Assert.Contains("      Operation.Adapter: CountLetters a-b", lines);
            // EndsWith is used because these callback lines have an indentation prefix that the
            // test does not pin.
            Assert.Contains(lines, l => l.EndsWith("(output) inbound adapter: a-b -> A-B [request 1] (2)"));
            Assert.Contains(lines, l => l.EndsWith("(output) inbound adapter: 2 words"));
            Assert.Contains("task Service -> done", lines);
        }

        [Fact]
        public void DirectorPassesInputToTheProductionsService()
        {
            // Each production command is quoted on its own and joined, so the server receives one
            // argument per command after the gateway port.
            string production = string.Join(" ", new[] { "load " + Path.Combine(Bin, "Example.exe"), "operation Operation Example.PexOperation Example.PexOutboundAdapter",
                "process Process Example.PexProcess", "service Service Example.PexService" }.Select(c => "\"" + c + "\""));
            // The server's first stdout line ends with the port it listens on, after the last
            // colon, and the next lines parse it from there.
            using (Process server = Process.Start(new ProcessStartInfo("dotnet", "\"" + StandInServerFixture.ServerDll + "\" 0 --production " + port + " " + production)
                { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    string first = server.StandardOutput.ReadLine();
                    int serverPort = int.Parse(first.Substring(first.LastIndexOf(':') + 1));
                    // Connects through the ADO.NET provider as _SYSTEM with password SYS in
                    // namespace USER. Director then looks up the production's service named
                    // Service through that connection.
                    using (var conn = new IRISConnection(new IRISConnectionStringBuilder { Server = "127.0.0.1", Port = serverPort, Namespace = "USER", User = "_SYSTEM", Password = "SYS" }.ConnectionString))
                    {
                        conn.Open();
                        IRISBusinessService service = Director.CreateBusinessService(conn, "Service");
                        // The input goes the whole way through process and operation. The reply is
                        // upper-cased, tagged with the process's key and carries the (7) count.
                        Assert.Equal("HI THERE [request 1] (7)", Convert.ToString(service.ProcessInput("hi there")));
                    }
                }
                finally
                {
                    // In finally, so the server process ends even when the connection or the
                    // assertion fails.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void HostsErrorInACallbackComesBackAndTheGatewayServesOn()
        {
            // Points the service at a host that does not exist, then at the operation directly,
            // within one gateway session.
            string[] lines = Host("load " + Path.Combine(Bin, "Example.exe"), "operation Operation Example.PexOperation",
                "process Process Example.PexProcess", "service Service Example.PexService", "set Target Nowhere", "input Service a",
                "set Target Operation", "input Service b");
            // The server's error from the callback is wrapped in the gateway's
            // executeInstanceMethod message and returned as the reply to that input.
            Assert.Contains(lines, l => l.StartsWith("input Service a -> error: Error caught by Gateway.executeInstanceMethod | Exception thrown on server (code = 1000) : <ERROR> no host named Nowhere"));
            // straight to the operation, whose response has no process's key
            Assert.Contains("input Service -> B (1)", lines);
        }

        [Fact]
        public void MessagesTravelAsTypeColonJson()
        {
            // Serialization is the full type name, a colon, then JSON of the public members.
            string serial = BusinessHost._serialize(new PexRequest { Text = "a:b" });
            Assert.Equal("Example.PexRequest:{\"Text\":\"a:b\"}", serial);
            // A colon inside the JSON value survives the round trip, so the type name is split
            // from the JSON without stopping at that colon.
            Assert.Equal("a:b", ((PexRequest)BusinessHost._deserialize(serial)).Text);
            // null serializes to null rather than to a string.
            Assert.Null(BusinessHost._serialize(null));
            // An unknown type makes deserialization throw a plain Exception whose message gives
            // the type name with '+' before its last part.
            Assert.Equal("Class not found: No+Such", Assert.Throws<Exception>(() => BusinessHost._deserialize("No.Such:{}")).Message);
        }

        [Fact]
        public void WithoutAPortTheGatewayPrintsItsSyntax()
        {
            // Console.Out is shared by the whole test process, so it is swapped for a StringWriter
            // only around Main and restored in finally.
            TextWriter saved = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // With no port argument, Main prints its syntax and returns instead of listening.
            try { DotNetGatewaySS.Main(new string[0]); }
            finally { Console.SetOut(saved); }
            Assert.StartsWith("Syntax: DotNetGatewaySS [Port] [Host] [Logfile]", output.ToString());
        }
    }

    /// <summary>A process whose [Persistent] byte the host keeps between dispatches.</summary>
    public class BytePersistentProcess : BusinessProcess
    {
        /// <summary>
        /// Set to 200 in OnInit and logged in OnTearDown. 200 is above sbyte's 127, so the teardown
        /// log shows whether the value came back as an unsigned byte after the host saved and
        /// restored it.
        /// </summary>
        [Persistent]
        public byte Level;

        public override void OnInit() { Level = 200; }

        public override void OnTearDown() { LOGINFO("level " + Level); }

        /// <summary>
        /// The message callbacks return null, since the test only uses init and teardown.
        /// </summary>
        public override object OnRequest(object request) { return null; }

        public override object OnResponse(object request, object response, object callRequest, object callResponse, string completionKey) { return null; }

        public override object OnComplete(object request, object response) { return null; }
    }
}
