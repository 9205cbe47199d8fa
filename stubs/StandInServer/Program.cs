// Stand-in for the database server, not the project's code.
// The real server cannot be had here; this console program takes its place for the client
// library's examples and tests. Start: dotnet StandInServer.dll <port>
// It listens on 127.0.0.1:<port> and answers the client's messages, framed and encoded as the
// client's own code frames and parses them. SQL runs in SQLite, one in-memory database per
// namespace. Set STANDIN_TRACE=1 to log every message to stderr. With --production GATEWAYPORT
// COMMAND... after the port it runs a PEX production through the gateway (GatewayClient.cs).
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StandInServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--gateway-client")
                return GatewayClient.Run(args);
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out port))
            {
                Console.Error.WriteLine("usage: dotnet StandInServer.dll <port>");
                return 2;
            }
            Session.RegisterSql();
            Session.RegisterNative();
            Session.RegisterBindings();
            Session.RegisterXep();
            DocumentService.Register();

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("stand-in server listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            Console.Out.Flush();
            if (args.Length > 2 && args[1] == "--production")
                GatewayClient.StartProduction(args[2..]);
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                Session s = new Session(c);
                Thread t = new Thread(s.Run) { IsBackground = true, Name = "session " + s.Job };
                t.Start();
            }
        }
    }
}
