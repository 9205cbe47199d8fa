using System;
using InterSystems.Data.IRISClient;
using InterSystems.EnsLib.PEX;

namespace Example
{
    /// <summary>
    /// The Director (010): a .NET program pushes input into the production the server runs, through
    /// its business service "Service".
    /// </summary>
    internal static class DirectorDemo
    {
        internal static int Run(IRISConnectionStringBuilder cs)
        {
            using (var conn = new IRISConnection(cs.ConnectionString))
            {
                conn.Open();
                IRISBusinessService service = Director.CreateBusinessService(conn, "Service");
                foreach (string input in new[] { "hello", "director" })
                    Console.WriteLine("ProcessInput " + input + " -> " + service.ProcessInput(input));
            }
            return 0;
        }
    }
}
