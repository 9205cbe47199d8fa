/*
 * Starts a server process through dotnet with port argument 0, reads its first output line and
 * takes the port after the last colon. ICollectionFixture shares one instance, and so one process,
 * across the "server" collection; Dispose kills it. ConnectionString and Open build loopback
 * connections with fixed credentials for a given namespace.
 */
using System;
using System.Diagnostics;
using System.IO;
using InterSystems.Data.IRISClient;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/StandInServer) on a free loopback port for the tests of a
    /// collection, and stops it after them.
    /// </summary>
    public sealed class StandInServerFixture : IDisposable
    {
        private readonly Process server;

        public int Port { get; }

        /// <summary>The stand-in server built beside these tests: tests/bin[.SLOT]/Debug/net48/ -> stubs/StandInServer/bin[.SLOT]/Debug/net10.0/.</summary>
        public static string ServerDll
        {
            get
            {
                // Trimming a trailing slash makes each GetDirectoryName step up one real level:
                // for ".../tests/bin.X/Debug/net48/", bin is "bin.X" and root is four levels up.
                string testDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
                string bin = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(testDir)));
                string root = Path.GetFullPath(Path.Combine(testDir, "../../../.."));
                return Path.Combine(root, "stubs/StandInServer", bin, "Debug/net10.0/StandInServer.dll");
            }
        }

        public StandInServerFixture()
        {
            string dll = ServerDll;
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\" 0")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = false,
            };
            server = Process.Start(psi);
            // ReadLine returns null if the process ends before writing, which becomes an exception
            // naming the DLL.
            string first = server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in server did not start: " + dll);
            // For a first line ending in "host:5123" the port is 5123; int.Parse throws if the
            // text after the last colon is not a number.
            Port = int.Parse(first.Substring(first.LastIndexOf(':') + 1));
        }

        public string ConnectionString(string ns = "USER")
        {
            return new IRISConnectionStringBuilder { Server = "127.0.0.1", Port = Port, Namespace = ns, User = "_SYSTEM", Password = "SYS" }.ConnectionString;
        }

        public IRISConnection Open(string ns = "USER")
        {
            var conn = new IRISConnection(ConnectionString(ns));
            // The caller owns the opened connection and must close or dispose it.
            conn.Open();
            return conn;
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when the process has already exited; that case
            // is ignored so Dispose still runs.
            try { server.Kill(); } catch (InvalidOperationException) { }
            server.Dispose();
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<StandInServerFixture> { }
}
