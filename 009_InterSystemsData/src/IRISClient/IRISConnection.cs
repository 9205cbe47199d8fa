/*
 * A public connection type whose constructors pass their arguments straight to IRISADOConnection:
 * a connection string, or host, port, namespace, user name, password and an optional log file. The
 * nested SecurityLevel class holds the Kerberos security level constant.
 */
namespace InterSystems.Data.IRISClient
{
    /// <include file='doc/Connection.uex' path='docs/doc[@for="IRISConnection"]/Overview/*' />
    public class IRISConnection : IRISADOConnection
    {
		#region Constructors
        public IRISConnection() : base ()
        {
        }

        public IRISConnection(string connectionString) : base(connectionString)
        {
        }

        /// <summary>
        /// The port is passed as a string, unchanged.
        /// </summary>
        public IRISConnection(string host, string port, string nsp, string username, string password) :
            base(host, port, nsp, username, password)
        {
        }

        public IRISConnection(string host, string port, string nsp, string username, string password,
            string logfile) :
            base(host, port, nsp, username, password, logfile)
        {
        }
        #endregion

        /// <summary>
        /// Values of ConnectionParams.securityLevel: a principal name (Kerberos) sets 1.
        /// </summary>
        internal static class SecurityLevel
        {
            internal const int CON_SECURITY_Kerberos = 1;
        }
    }
}
