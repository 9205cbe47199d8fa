/*
 * Keeps one connection per thread and hands it out, running the connection's XDBC setup from the
 * gateway the first time a caller asks with initialization enabled.
 */
using InterSystems.Data.IRISClient.ADO;
using System;

namespace InterSystems.Data.IRISClient.Gateway
{
    public class GatewayContext
    {
        /// <summary>
        /// ThreadStatic gives each thread its own value, which is null until SetConnection runs on
        /// that thread.
        /// </summary>
        [ThreadStatic]
        private static IRISADOConnection connection;

        public static IRISADOConnection GetConnection()
        {
            return GetConnection(true);
        }

        internal static IRISADOConnection GetConnection(bool initializeXDBC)
        {
            if (initializeXDBC && connection!= null && connection.InitializationRequiredForXDBC) {
                connection.InitXDBCfromGateway();
                // Clearing the flag keeps later calls on this connection from repeating the setup.
                connection.InitializationRequiredForXDBC = false;
            }
            return connection;
        }

        internal static void SetConnection(IRISADOConnection conn)
        {
            connection = conn;
        }

        public static Gateway GetGateway()
        {
            return GetConnection(false).GetGateway();
        }

        public static IRIS GetIRIS()
        {
            return IRIS.CreateIRIS(GetConnection());
        }
    }
}
