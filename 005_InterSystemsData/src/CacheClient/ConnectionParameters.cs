/*
 * Carries the settings for one connection, each field starting at its default (host, port,
 * namespace, pool sizes, timeouts, logging), and can be duplicated with Copy.
 */
using System.Data;

namespace InterSystems.Data.CacheClient
{
	class ConnectionParameters
	{
		internal string applicationName = MachineInfo.ExeName;
		internal int connectionLifetime;
		internal int connectionTimeout = 30;
        internal bool connectionReset;
        internal string currentLanguage = "";
        internal bool domainLogin;
		internal string eventClass = "";
		/// <summary>
		/// Log stream shared with InStream, which writes a log entry for each message while this is
		/// non-null.
		/// </summary>
		internal LogFileStream logFile;
		internal bool appendLogFile;
        internal LogFileStream.LogFileType logfileType = LogFileStream.LogFileType.Normal;
		internal string host = "localhost";
        internal IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted;
		internal int metadataformat = 2;
		internal int minPoolSize;
		internal int maxPoolSize = 5;
		internal string Namespace = "Samples";
		internal bool pooling;
        internal int option;
        internal bool ping = true;
		internal int packetSize = 1024;
		internal string password;
		internal int port = 1972;
		internal string principalName;
		internal int preparseCacheSize = 500;
        internal CacheTypes.QueryRuntimeMode queryruntimemode = CacheTypes.QueryRuntimeMode.ODBC;
        internal int receiveTimeout;
        internal int securityLevel;
		internal int soSndBuf = 32768;
        internal int sqlDialect;
        internal string sslClientCertKeyFile;
        internal int streamPrefetchSize;
        internal bool tcpNoDelay = true;
        internal bool twoFactorCalled;
        internal bool userMaxPoolSize;
        internal bool userMinPoolSize;
		internal string user;
        internal string workstationID = MachineInfo.MachineName;

		/// <summary>
		/// MemberwiseClone makes a shallow copy: value fields and strings are independent, but
		/// reference fields such as logFile point to the same object in both copies.
		/// </summary>
		public ConnectionParameters Copy()
		{
			return (ConnectionParameters)this.MemberwiseClone();
		}
	}
}
