using System;
using System.Windows.Forms;
using InterSystems;
using InterSystems.Data.IRISClient;
using Microsoft.Win32;

namespace Example
{
    /// <summary>
    /// dialog: saves the server as a connection (address, port, user, password, last namespace),
    /// opens the connection dialog on it and prints the connection string chosen.
    /// </summary>
    internal static class Dialog
    {
        private const string Name = "Example";

        internal static int Run(string server, int port, string ns, string user, string password)
        {
            // The machine-wide Servers key is the installer's; AddConnToRegistry only opens it.
            Registry.LocalMachine.CreateSubKey(@"Software\InterSystems\Cache\Servers").Close();
            CConnectionsInterface.AddConnToRegistry(Name, server, port.ToString());
            CConnectionsInterface.SetServerUsername(Name, user);
            CConnectionsInterface.SetServerPassword(Name, password);
            CConnectionsInterface.SetLastNamespace(Name, ns);
            CConnectionsInterface.SetLastConnectionName(Name);
            string connName = Name;
            string connString = CConnectionsInterface.GetConnectionString(Name);
            Console.WriteLine("saved connection " + Name + ": " + connString);

            string chosenNs = "", chosenUser = "", chosenPassword = "";
            DialogResult result = CConnectionsInterface.InvokeDialog(ref connName, ref connString, ref chosenNs, ref chosenUser, ref chosenPassword, "Example: pick a namespace");
            Console.WriteLine("dialog: " + result);
            if (result != DialogResult.OK)
                return 1;
            Console.WriteLine("connection " + connName + ", namespace " + chosenNs + ": " + connString);
            using (var conn = new IRISConnection(connString))
            {
                conn.Open();
                Console.WriteLine("opened: " + conn.State);
            }
            return 0;
        }
    }
}
