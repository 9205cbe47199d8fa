/*
 * Carries one connection's settings with their defaults (host, port, pooling, timeouts, socket
 * buffers, TLS protocols, logging and isolation level). It translates isolation levels between
 * System.Data.IsolationLevel and the numeric codes 1, 2 and 32. Copy lets a caller take an
 * independent set of value fields while still sharing reference members such as logFile.
 */
namespace InterSystems.Data.CacheClient
{
    using System.Data;
    using System.Security.Authentication;

class ConnectionParameters
{
    internal string applicationName = MachineInfo.ExeName;
    internal int connectionLifetime;
    internal int connectionTimeout = 30;
    internal bool connectionReset;
    internal string currentLanguage = "";
    internal bool domainLogin;
    internal string eventClass = "";
    internal LogFileStream.LogFileType logfileType = LogFileStream.LogFileType.Normal;
    internal IsolationLevel isolationLevel = IsolationLevel.ReadUncommitted;
    internal int metadataformat = 2;
    internal int minPoolSize;
    internal int maxPoolSize = 100;
    internal bool pooling = true;
    internal bool ping = true;
    internal int option;
    internal int packetSize = 1024;
    internal int port = 1972;
    internal int preparseCacheSize = 500;
    internal InterSystems.Data.CacheTypes.QueryRuntimeMode queryruntimemode = CacheTypes.QueryRuntimeMode.ODBC;
    internal bool userMaxPoolSize;
    internal bool userMinPoolSize;
    internal LogFileStream logFile;
    internal bool appendLogFile;
    internal string host = "localhost";
    internal string Namespace = "Samples";
    /// <summary>
    /// Default allows TLS 1.2 and TLS 1.1.
    /// </summary>
    internal SslProtocols sslProtocols = SslProtocols.Tls12 | SslProtocols.Tls11;
    internal int soRcvBuf = 32768;
    internal int soSndBuf = 32768;
    internal bool tcpNoDelay = true;
    internal string password;
    internal string principalName;
    internal int receiveTimeout;
    internal int securityLevel;
    internal int sqlDialect;
    internal string sslClientCertKeyFile;
    internal int streamPrefetchSize;
    internal bool twoFactorCalled;
    internal string user;
    internal string workstationID = "";

    /// <summary> Returns a shallow copy of the current ConnectionParameters instance.</summary>
    public ConnectionParameters Copy()
    {
        // MemberwiseClone copies value fields, but logFile and other reference members stay shared
        // with the original.
        return (ConnectionParameters)this.MemberwiseClone();
    }

    /// <summary>
    /// Maps server codes to IsolationLevel: 1 gives ReadUncommitted, 2 gives ReadCommitted, and 32
    /// is stored as a raw cast with no named member. Any other code throws error 460 and leaves the
    /// current level unchanged.
    /// </summary>
    internal void setADOIsolationLevel(int level)
    {
        switch (level)
        {
            case 1:
                this.isolationLevel = IsolationLevel.ReadUncommitted;
                break;
            case 2:
                this.isolationLevel = IsolationLevel.ReadCommitted;
                break;
            case 32:
                this.isolationLevel = (IsolationLevel)32;
                break;
            default:
                throw new CacheException(new CacheError("Unsupported isolation level " + level, "S1000", 460));
        }
    }

    /// <summary>
    /// Reverse of setADOIsolationLevel for an arbitrary level. Levels such as Serializable are
    /// rejected with error 460, so only the three mapped values round-trip.
    /// </summary>
    internal static int getCacheIsolationLevel(IsolationLevel level)
    {
        switch (level)
        {
            case IsolationLevel.ReadUncommitted:
                return 1;
            case IsolationLevel.ReadCommitted:
                return 2;
            case (IsolationLevel)32:
                return 32;
            default:
                throw new CacheException(new CacheError("Unsupported isolation level " + level, "S1000", 460));
        }
    }

    /// <summary>
    /// Same mapping applied to this instance's isolationLevel; the default ReadUncommitted yields
    /// 1.
    /// </summary>
    internal int getCacheIsolationLevel()
    {
        switch (this.isolationLevel)
        {
            case IsolationLevel.ReadUncommitted:
                return 1;
            case IsolationLevel.ReadCommitted:
                return 2;
            case (IsolationLevel)32:
                return 32;
            default:
                throw new CacheException(new CacheError("Unsupported isolation level " + this.isolationLevel, "S1000", 460));
        }
    }
}
}
