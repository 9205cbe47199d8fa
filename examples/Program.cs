/*
 * Picks one demo by its first argument and runs it against the server named by up to five more
 * positional arguments, each with a default when absent. The parsed values go into an
 * IRISConnectionStringBuilder for most demos, while dialog and xep take them one by one; the
 * demo's return value becomes the exit code.
 */
using System;
using InterSystems.Data.IRISClient;

namespace Example
{
    /// <summary>
    /// Uses the library as a caller would: mono Example.exe SUBCOMMAND [server port namespace user password].
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // With no subcommand it prints the usage and exits with 2, the same code an unknown
            // subcommand gives.
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example SUBCOMMAND [server [port [namespace [user [password]]]]]");
                Console.WriteLine("subcommands: " + string.Join(" ", Subcommands));
                return 2;
            }
            string server = args.Length > 1 ? args[1] : "127.0.0.1";
            // The port must parse as an int, or int.Parse throws before any demo runs.
            int port = args.Length > 2 ? int.Parse(args[2]) : 1972;
            string ns = args.Length > 3 ? args[3] : "USER";
            string user = args.Length > 4 ? args[4] : "_SYSTEM";
            string password = args.Length > 5 ? args[5] : "SYS";
            var cs = new IRISConnectionStringBuilder { Server = server, Port = port, Namespace = ns, User = user, Password = password };
            switch (args[0])
            {
                // each subcommand: one line here, its code in its own file
                case "dialog": return Dialog.Run(server, port, ns, user, password);
                case "connect": return Sql.Connect(cs);
                case "sql": return Sql.Run(cs);
                case "tx": return Sql.Transactions(cs);
                case "adapter": return Sql.Adapter(cs);
                case "schema": return Sql.Schema(cs);
                case "stream": return Sql.Stream(cs);
                case "native": return Native.Run(cs);
                case "bindings": return Bindings.Run(cs);
                case "xep": return Xep.Run(server, port, ns, user, password);
                case "document": return DocumentDemo.Run(cs);
                case "director": return DirectorDemo.Run(cs);
                default:
                    Console.WriteLine("unknown subcommand " + args[0]);
                    return 2;
            }
        }

        /// <summary>
        /// Read only for the usage line; it is kept in step with the switch cases by hand.
        /// </summary>
        private static readonly string[] Subcommands = { "dialog", "connect", "sql", "tx", "adapter", "schema", "stream", "native", "bindings", "xep", "document", "director" };
    }
}
