/*
 * Implements an ADO.NET DbConnection that reaches a server through a Device, either TCP or SPC
 * when the host is SPCHOST, using a binary request and reply protocol. A connection string is
 * parsed into ConnectionParameters and normalized. Open then either takes a device from
 * CachePoolManager or creates one and runs Login's handshake and CONNECT exchange. After that,
 * each request writes a two-byte code into outConnMessage and sends it with messageCount; where a
 * reply is expected, it is read through inConnMessage, and the lock on messageCount is held for
 * the whole exchange. Server cursors for prepared commands are tracked in cachedPrepares, where an
 * executing command can claim an entry so eviction skips it, and server error codes pass through
 * processError and GetServerError into CacheException.
 */
namespace InterSystems.Data.CacheClient
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Specialized;
    using global::System.Data;
    using global::System.Data.Common;
    using global::System.Diagnostics;
    using global::System.IO;
    using global::System.Net;
    using global::System.Security.Authentication;
    using global::System.Text;
    using global::System.Threading;
    using global::InterSystems.Data.CacheClient.Common;
    using global::InterSystems.Data.CacheClient.ObjBind.IO;

    /// <summary>
    /// Holds one server session and reports state changes through StateChange, StateClosed and
    /// InfoMessage. Several methods take the lock on this before the lock on messageCount, and new
    /// code should keep that order so the two locks are not taken the other way round.
    /// </summary>
    public class CacheADOConnection : DbConnection, ICloneable, IDbConnection, IDisposable
    {
        /// <summary>
        /// Local record of the autocommit mode, starting true. Login sends it as 1 for on or 2 for
        /// off, the AutoCommit getter returns it without a round trip, and ResetConnection sets it
        /// back to true.
        /// </summary>
        private bool autoCommit = true;
        /// <summary>
        /// Client protocol number, 52 in decimal. Login writes the same literal into the handshake,
        /// and the server answers with the protocol it will use, which must be at least 39.
        /// </summary>
        internal const int PROTOCOL_VERSION = 0x34;
        /// <summary>
        /// -1 means no recycled number is waiting. Any other value is handed out once by
        /// ServerCursorNumber, on protocol 44 or later, before the counter is advanced.
        /// </summary>
        internal int recycledServerCursorNumber = -1;
        /// <summary>
        /// Size at which addCachedPrepare, when called with update set, runs updateCache to evict
        /// entries before storing another one.
        /// </summary>
        internal const int MAX_CACHE_SIZE = 500;
        /// <summary>
        /// Batch size of 100, the same figure that updateCache and addPreparseCache use as the
        /// capacity of their removal arrays.
        /// </summary>
        private const int ITEMS_TO_REMOVE = 100;
        /// <summary>
        /// Values passed as allowError to processError. 100 lets code 100 through, 0x193 (403) lets
        /// 403 through, 0x194 (404) lets 404 through, and 0x1f8 (504) lets both 100 and 404
        /// through.
        /// </summary>
        private const int ALLOW_ERROR_0 = 0;
        private const int ALLOW_ERROR_100 = 100;
        private const int ALLOW_ERROR_403 = 0x193;
        private const int ALLOW_ERROR_404 = 0x194;
        private const int ALLOW_ERRORS_100_AND_404 = 0x1f8;
        /// <summary>
        /// Code 0x1a2 (418) is returned by processError whatever allowError is given.
        /// </summary>
        private const int ALLOW_ERROR_418 = 0x1a2;
        /// <summary>
        /// Codes stored in ConnectionParams.sqlDialect; the SQLDialect property maps them to and
        /// from the names cache, mssql and sybase.
        /// </summary>
        internal const int SQL_DIALECT_DEFAULT = 0;
        internal const int SQL_DIALECT_MSSQL = 1;
        internal const int SQL_DIALECT_SYBASE = 2;
        /// <summary>
        /// Codes stored in ConnectionParams.metadataformat. MetaDataFormat maps them to mssql,
        /// odbc2 and odbc3, and GetMetaDataFactory may turn 1 into 2 for older servers.
        /// </summary>
        internal const int METADATA_MSSQL = 1;
        internal const int METADATA_ODBC2 = 2;
        internal const int METADATA_ODBC3 = 3;
        /// <summary>
        /// Codes stored in ConnectionParams.option and mapped by the Options property.
        /// </summary>
        internal const int OPTION_403 = 1;
        internal const int OPTION_PLACEHOLDER = 2;
        /// <summary>
        /// 0x20 is 32, which matches none of the named IsolationLevel members. SetProperties stores
        /// it when the connection string gives READVERIFIED or 32 as the isolation level.
        /// </summary>
        public const IsolationLevel TRANSACTION_READ_VERIFIED = (IsolationLevel) 0x20;

        /// <summary>
        /// Each array below is a two-byte request code that a method writes with writeHeader before
        /// sending. Changing a value changes what is sent to the server for that request.
        /// </summary>
        internal static readonly byte[] HANDSHAKE = new byte[] { 72, 83 };
        internal static readonly byte[] CONNECT = new byte[] { 67, 78 };
        internal static readonly byte[] DISCONNECT = new byte[] { 68, 67 };
        internal static readonly byte[] PREPARE = new byte[] { 80, 80 };
        internal static readonly byte[] DIRECT_UPDATE = new byte[] { 68, 85 };
        internal static readonly byte[] DIRECT_QUERY = new byte[] { 68, 81 };
        internal static readonly byte[] DIRECT_STORED_PROCEDURE = new byte[] { 68, 83 };
        internal static readonly byte[] PREPARE_DIALECT = new byte[] { 80, 68 };
        internal static readonly byte[] DIRECT_EXECUTE_DIALECT = new byte[] { 68, 68 };
        internal static readonly byte[] PREPARED_UPDATE_EXECUTE = new byte[] { 80, 85 };
        internal static readonly byte[] PREPARED_QUERY_EXECUTE = new byte[] { 80, 81 };
        internal static readonly byte[] FETCH_DATA = new byte[] { 70, 68 };
        internal static readonly byte[] CLOSE_CURSOR = new byte[] { 67, 67 };
        internal static readonly byte[] PREPARE_STORED_PROCEDURE = new byte[] { 83, 80 };
        internal static readonly byte[] STORED_PROCEDURE_UPDATE_EXECUTE = new byte[] { 83, 85 };
        internal static readonly byte[] STORED_PROCEDURE_QUERY_EXECUTE = new byte[] { 83, 81 };
        internal static readonly byte[] STORED_PROCEDURE_FETCH_DATA = new byte[] { 83, 70 };
        internal static readonly byte[] EXECUTE_MULTIPLE_RESULT_SETS = new byte[] { 77, 83 };
        internal static readonly byte[] MULTIPLE_RESULT_SETS_FETCH_DATA = new byte[] { 77, 68 };
        internal static readonly byte[] GET_MORE_RESULTS = new byte[] { 77, 82 };
        internal static readonly byte[] GET_STREAM_SIZE = new byte[] { 83, 83 };
        internal static readonly byte[] RETRIEVE_STREAM = new byte[] { 82, 83 };
        internal static readonly byte[] OPEN_STREAM = new byte[] { 79, 83 };
        internal static readonly byte[] READ_STREAM = new byte[] { 74, 83 };
        internal static readonly byte[] READ_STREAM_ODBC = new byte[] { 65, 83 };
        internal static readonly byte[] STORE_BINARY_STREAM = new byte[] { 83, 66 };
        internal static readonly byte[] STORE_CHARACTER_STREAM = new byte[] { 83, 77 };
        internal static readonly byte[] STREAM_GET_BYTES = new byte[] { 71, 66 };
        internal static readonly byte[] STREAM_SET_BYTES = new byte[] { 83, 90 };
        internal static readonly byte[] STREAM_TRUNCATE = new byte[] { 83, 88 };
        internal static readonly byte[] STREAM_GET_POSITION = new byte[] { 71, 80 };
        internal static readonly byte[] CLOSE_STREAM = new byte[] { 67, 83 };
        internal static readonly byte[] GET_CACHE_RESULT_SET_OBJECT = new byte[] { 70, 82 };
        internal static readonly byte[] GET_STRUCT_OBJECT = new byte[] { 70, 83 };
        internal static readonly byte[] COMMIT = new byte[] { 84, 67 };
        internal static readonly byte[] ROLLBACK = new byte[] { 84, 82 };
        internal static readonly byte[] READ_COMMITTED = new byte[] { 82, 67 };
        internal static readonly byte[] READ_UNCOMMITTED = new byte[] { 82, 85 };
        internal static readonly byte[] ISOLATION_LEVEL = new byte[] { 73, 76 };
        internal static readonly byte[] AUTOCOMMIT_OFF = new byte[] { 65, 70 };
        internal static readonly byte[] AUTOCOMMIT_ON = new byte[] { 65, 78 };
        internal static readonly byte[] TOGGLE_SYNCHRONOUS_COMMIT = new byte[] { 84, 83 };
        internal static readonly byte[] GET_AUTO_GENERATED_KEYS = new byte[] { 71, 71 };
        internal static readonly byte[] IN_TRANSACTION = new byte[] { 73, 84 };
        internal static readonly byte[] JDBC_BESTROWID = new byte[] { 66, 82 };
        internal static readonly byte[] JDBC_CATALOGS = new byte[] { 67, 65 };
        internal static readonly byte[] JDBC_COLUMNPRIV = new byte[] { 67, 80 };
        internal static readonly byte[] JDBC_COLUMNS = new byte[] { 67, 79 };
        internal static readonly byte[] JDBC_CROSSREFERENCE = new byte[] { 67, 82 };
        internal static readonly byte[] JDBC_EXPORTEDKEYS = new byte[] { 69, 75 };
        internal static readonly byte[] JDBC_IMPORTEDKEYS = new byte[] { 73, 75 };
        internal static readonly byte[] JDBC_INDEXINFO = new byte[] { 73, 73 };
        internal static readonly byte[] JDBC_PRIMARYKEYS = new byte[] { 80, 75 };
        internal static readonly byte[] JDBC_PROCEDURECOL = new byte[] { 80, 67 };
        internal static readonly byte[] JDBC_PROCEDURES = new byte[] { 80, 82 };
        internal static readonly byte[] JDBC_SCHEMAS = new byte[] { 83, 67 };
        internal static readonly byte[] JDBC_TABLEPRIV = new byte[] { 84, 80 };
        internal static readonly byte[] JDBC_TABLES = new byte[] { 84, 65 };
        internal static readonly byte[] JDBC_TABLETYPES = new byte[] { 84, 84 };
        internal static readonly byte[] JDBC_TYPEINFO = new byte[] { 84, 73 };
        internal static readonly byte[] JDBC_VERSIONCOL = new byte[] { 86, 67 };
        internal static readonly byte[] ODBC_BESTROWID = new byte[] { 98, 114 };
        internal static readonly byte[] ODBC_CATALOGS = new byte[] { 99, 97 };
        internal static readonly byte[] ODBC_COLUMNPRIV = new byte[] { 99, 112 };
        internal static readonly byte[] ODBC_COLUMNS_35 = new byte[] { 99, 51 };
        internal static readonly byte[] ODBC_CROSSREFERENCE_35 = new byte[] { 114, 51 };
        internal static readonly byte[] ODBC_EXPORTEDKEYS_35 = new byte[] { 101, 51 };
        internal static readonly byte[] ODBC_IMPORTEDKEYS_35 = new byte[] { 105, 51 };
        internal static readonly byte[] ODBC_PROCEDURECOL_35 = new byte[] { 112, 51 };
        internal static readonly byte[] ODBC_TYPEINFO_35 = new byte[] { 116, 51 };
        internal static readonly byte[] ODBC_COLUMNS = new byte[] { 99, 111 };
        internal static readonly byte[] ODBC_CROSSREFERENCE = new byte[] { 99, 114 };
        internal static readonly byte[] ODBC_EXPORTEDKEYS = new byte[] { 101, 107 };
        internal static readonly byte[] ODBC_IMPORTEDKEYS = new byte[] { 105, 107 };
        internal static readonly byte[] ODBC_INDEXINFO = new byte[] { 105, 105 };
        internal static readonly byte[] ODBC_PRIMARYKEYS = new byte[] { 112, 107 };
        internal static readonly byte[] ODBC_PROCEDURECOL = new byte[] { 112, 99 };
        internal static readonly byte[] ODBC_PROCEDURES = new byte[] { 112, 114 };
        internal static readonly byte[] ODBC_SCHEMAS = new byte[] { 115, 99 };
        internal static readonly byte[] ODBC_STATISTICS = new byte[] { 115, 116 };
        internal static readonly byte[] ODBC_TABLEPRIV = new byte[] { 116, 112 };
        internal static readonly byte[] ODBC_TABLES = new byte[] { 116, 97 };
        internal static readonly byte[] ODBC_TABLETYPES = new byte[] { 116, 116 };
        internal static readonly byte[] ODBC_TYPEINFO = new byte[] { 116, 105 };
        internal static readonly byte[] ODBC_VERSIONCOL = new byte[] { 118, 99 };
        internal static readonly byte[] JDBC_UDTS = new byte[] { 85, 84 };
        internal static readonly byte[] JDBC_SUPER_TYPES = new byte[] { 83, 89 };
        internal static readonly byte[] JDBC_SUPER_TABLES = new byte[] { 83, 76 };
        internal static readonly byte[] JDBC_GET_ATTRIBUTES = new byte[] { 65, 84 };
        internal static readonly byte[] JDBC_GET_FUNCTION_COLUMNS = new byte[] { 70, 67 };
        internal static readonly byte[] JDBC_GET_FUNCTIONS = new byte[] { 70, 78 };
        internal static readonly byte[] JDBC_CLIENT_INFO_PROPERTIES = new byte[] { 67, 70 };
        internal static readonly byte[] SET_CLIENT_INFO_PROPERTIES = new byte[] { 67, 71 };
        internal static readonly byte[] XA_START = new byte[] { 88, 83 };
        internal static readonly byte[] XA_END = new byte[] { 88, 69 };
        internal static readonly byte[] XA_FORGET = new byte[] { 88, 70 };
        internal static readonly byte[] XA_PREPARE = new byte[] { 88, 80 };
        internal static readonly byte[] XA_COMMIT = new byte[] { 88, 67 };
        internal static readonly byte[] XA_ROLLBACK = new byte[] { 88, 82 };
        internal static readonly byte[] XA_RECOVER = new byte[] { 88, 86 };
        internal static readonly byte[] EXECUTE_STATIC_CURSOR = new byte[] { 69, 88 };
        internal static readonly byte[] DIRECT_STATIC_CURSOR = new byte[] { 68, 88 };
        internal static readonly byte[] FETCH_STATIC_CURSOR = new byte[] { 70, 88 };
        /// <summary>
        /// Sent by updateCache and clearCache. It is followed by a count and, unless the count is
        /// 0, that many cursor numbers.
        /// </summary>
        internal static readonly byte[] UPDATE_CACHE = new byte[] { 85, 67 };
        /// <summary>
        /// Sent by ResetConnection when a pooled connection is reset before going back to the pool.
        /// </summary>
        internal static readonly byte[] RESET_CONNECTION = new byte[] { 82, 78 };
        /// <summary>
        /// Sent by GetServerError with a native error code; the reply carries the text put into the
        /// thrown CacheException.
        /// </summary>
        internal static readonly byte[] GET_SERVER_ERROR = new byte[] { 79, 69 };
        internal static readonly byte[] EXECUTE_STATEMENT_BATCH = new byte[] { 69, 66 };
        internal static readonly byte[] CLOSE_STATEMENT = new byte[] { 67, 85 };
        internal static readonly byte[] QUICK_LOAD = new byte[] { 81, 76 };
        internal static readonly byte[] QUICK_CHILD_TABLE_LOAD = new byte[] { 81, 90 };
        internal static readonly byte[] QUICK_CHILD_TABLE_CREATE = new byte[] { 81, 88 };
        internal static readonly byte[] QUICK_CHILD_TABLE_REMOVE = new byte[] { 81, 75 };
        internal static readonly byte[] QUICK_STORE = new byte[] { 81, 83 };
        internal static readonly byte[] QUICK_CREATE = new byte[] { 81, 67 };
        internal static readonly byte[] QUICK_REMOVE = new byte[] { 81, 82 };
        internal static readonly byte[] QUICK_FIND_ROWID_BY_PK = new byte[] { 81, 49 };
        internal static readonly byte[] QUICK_FIND_ROWID_BY_CONSTRAINT = new byte[] { 81, 50 };
        internal static readonly byte[] QUICK_FIND_PK_BY_CONSTRAINT = new byte[] { 81, 51 };
        internal static readonly byte[] QUICK_REMOVE_BY_PK = new byte[] { 81, 52 };
        internal static readonly byte[] QUICK_CREATE_BY_PK = new byte[] { 81, 53 };
        internal static readonly byte[] QUICK_STORE_BY_PK = new byte[] { 81, 54 };
        internal static readonly byte[] QUICK_LOAD_BY_PK = new byte[] { 81, 55 };
        internal static readonly byte[] QUICK_CHILD_TABLE_REMOVE_BY_PK = new byte[] { 81, 56 };
        internal static readonly byte[] QUICK_CHILD_TABLE_CREATE_BY_PK = new byte[] { 81, 57 };
        internal static readonly byte[] QUICK_CHILD_TABLE_LOAD_BY_PK = new byte[] { 81, 65 };
        internal static readonly byte[] QUICK_GET_CHILDREN_PKS = new byte[] { 81, 66 };
        internal static readonly byte[] QUICK_GET_CHILDREN_PKS_BY_PK = new byte[] { 81, 68 };
        internal static readonly byte[] QUICK_FIND_PK_BY_ROWID = new byte[] { 81, 69 };
        internal static readonly byte[] QUICK_BULK_LOAD = new byte[] { 81, 77 };
        internal static readonly byte[] QUICK_BULK_CREATE = new byte[] { 81, 78 };
        internal static readonly byte[] QUICK_BULK_STORE = new byte[] { 81, 79 };
        internal static readonly byte[] QUICK_BULK_SAVE_BY_PK = new byte[] { 81, 87 };
        internal static readonly byte[] QUICK_QUERY = new byte[] { 81, 81 };
        internal static readonly byte[] QUICK_JPA_FLUSH = new byte[] { 81, 70 };
        internal static readonly byte[] GET_CACHE_INFO = new byte[] { 67, 73 };
        internal static readonly byte[] PING = new byte[] { 80, 71 };
        internal static readonly byte[] PING_TWO = new byte[] { 80, 50 };
        internal static readonly byte[] IS_TWO_FACTOR_ENABLED = new byte[] { 50, 69 };
        internal static readonly byte[] SEND_TWO_FACTOR_TOKEN = new byte[] { 50, 70 };
        internal static readonly byte[] STREAM_SET_PREFETCH_SIZE = new byte[] { 83, 78 };
        internal static readonly byte[] EXTERNAL_INTERUPT = new byte[] { 69, 73 };

        /// <summary>
        /// Prepared statements cached on the server, keyed by server cursor number as a boxed int,
        /// which updateCache casts back to int. Each value is a CachedPrepare: its refCount drives
        /// eviction, and its ownedBy marks the command currently executing it.
        /// </summary>
        internal Hashtable cachedPrepares;
        /// <summary>
        /// Last cursor number handed out. ServerCursorNumber and executeCatalogQuery increment it
        /// before use, so after ResetConnection sets it to 0 the next number is 1.
        /// </summary>
        internal int nextServerCursorNumber;
        /// <summary>
        /// Serves two roles. Its Count is passed to every send, and the object itself is the lock
        /// held across each request and its reply, so one exchange finishes before another starts
        /// on this connection. ResetConnection sets its count back to 0.
        /// </summary>
        internal MessageCount messageCount;
        /// <summary>
        /// Statement text cache held through CachePoolManager, with CachedSQL entries keyed by
        /// command text. PreparseCache fills it on first access, and the ConnectionString setter
        /// sets it to null so the next access fetches one for the new string.
        /// </summary>
        internal Hashtable preparseCache;
        /// <summary>
        /// Held weakly, so this connection does not keep a discarded transaction alive.
        /// BeginTransaction replaces it, TransactionReset clears it, and SetStateExecuting compares
        /// a command's transaction against its target.
        /// </summary>
        internal WeakReference weakTransaction;
        /// <summary>
        /// Built once by GetMetaDataFactory and reused for every GetSchema call.
        /// </summary>
        internal CacheMetaDataFactory metaDataFactory;
        /// <summary>
        /// UnicodeEncoding(false, false) is little-endian UTF-16 without a byte order mark.
        /// ServerEncoding returns this one shared instance for Unicode servers.
        /// </summary>
        private static Encoding unicodeServerEncoding = new UnicodeEncoding(false, false);
        /// <summary>
        /// Normalized string built by ParseConnectionStringInternal, not the text the caller
        /// supplied.
        /// </summary>
        private string connectionString;
        /// <summary>
        /// Pool lookup key built by createConnectionKeyString from host, port, namespace and either
        /// the credentials or an SSL marker.
        /// </summary>
        private string connectionKeyString;
        /// <summary>
        /// Raw state. The State property may change Open to Broken when the device is gone.
        /// </summary>
        private ConnectionState state;
        /// <summary>
        /// Message streams created by Login and set to null by a non-pooled Close, so a request on
        /// such a closed connection fails when it touches them.
        /// </summary>
        internal InStream inConnMessage;
        internal OutStream outConnMessage;
        /// <summary>
        /// Transport to the server. ConnectionInfo is read from it, so a pooled device brings the
        /// protocol and server details of its earlier login.
        /// </summary>
        internal Device device;
        /// <summary>
        /// Command whose reader may still have fetch replies outstanding; checkOutStandingFetches
        /// drains them through that reader.
        /// </summary>
        internal CacheCommand activeFetchStatement;

        public event CacheInfoMessageEventHandler InfoMessage;

        public override event StateChangeEventHandler StateChange;

        /// <summary>
        /// Raised by OnStateChange right after StateChange, and only when the new state is Closed.
        /// </summary>
        internal event StateChangeEventHandler StateClosed;

        /// <summary>
        /// Finalization is suppressed at construction, so the device is released only through Close
        /// or Dispose.
        /// </summary>
        public CacheADOConnection()
        {
            this.state = ConnectionState.Closed;
            this.ConnectionParams = new ConnectionParameters();
            this.AllowUnboundParameters = false;
            IgnoreNull = false;
            this.IsGateway = false;
            this.InPool = false;
            GC.SuppressFinalize(this);
            this.cachedPrepares = new Hashtable();
            this.messageCount = new MessageCount();
        }

        /// <summary>
        /// Copy used by Clone. It takes the normalized string, the pool key and a copy of the
        /// parameters, but starts Closed with empty caches and no device, so the clone must be
        /// opened on its own.
        /// </summary>
        private CacheADOConnection(CacheADOConnection connection)
        {
            this.state = ConnectionState.Closed;
            this.AllowUnboundParameters = false;
            IgnoreNull = false;
            this.IsGateway = false;
            this.InPool = false;
            GC.SuppressFinalize(this);
            this.cachedPrepares = new Hashtable();
            this.messageCount = new MessageCount();
            this.connectionString = connection.connectionString;
            this.connectionKeyString = connection.connectionKeyString;
            this.ConnectionParams = connection.ConnectionParams.Copy();
        }

        /// <summary>
        /// The string goes through the ConnectionString setter, so it is parsed, normalized and
        /// keyed for the pool right away.
        /// </summary>
        public CacheADOConnection(string connectionString) : this()
        {
            this.ConnectionString = connectionString;
        }

        public CacheADOConnection(string host, string port, string nsp, string username, string password)
            : this()
        {
            this.ConnectionString = GetConnectionString(host, port, nsp, username, password, null);
        }

        public CacheADOConnection(string host, string port, string nsp, string username, string password, string logfile)
            : this()
        {
            this.ConnectionString = GetConnectionString(host, port, nsp, username, password, logfile);
        }

        /// <summary>
        /// Values are inserted as given, without quoting or escaping, so a value containing ';',
        /// '=' or a quote character is not read back unchanged by ParseConnectionString. The double
        /// space after Namespace does no harm because keys are trimmed. Example:
        /// ("h","100","USER","u","p",null) gives "Server = h; Port = 100; Namespace  = USER; User
        /// ID = u; Password = p".
        /// </summary>
        public static string GetConnectionString(string host, string port, string nsp, string username, string password, string logfile)
        {
            if (logfile == null)
            {
                return ("Server = " + host + "; Port = " + port + "; Namespace  = " + nsp + "; User ID = " + username + "; Password = " + password);
            }
            return ("Server = " + host + "; Port = " + port + "; Namespace  = " + nsp + "; User ID = " + username + "; Password = " + password + "; LogFile = " + logfile);
        }

        /// <summary>
        /// Adds a command's text to the preparse cache, evicting first when the cache holds
        /// preparseCacheSize entries or more. Eviction sweeps the keys once per refCount level,
        /// starting at 1, and the first sweep also finds the highest refCount. Only entries at the
        /// current level that have no parameters or are serverVerified are picked, up to 100. The
        /// sweep stops once the level passes the highest refCount.
        /// </summary>
        internal virtual void addPreparseCache(CacheCommand stmt)
        {
            int num2;
            bool flag = false;
            try
            {
                // Monitor.Enter with a ref flag records whether the lock was taken, so the finally
                // block releases it only in that case.
                Monitor.Enter(this.PreparseCache.SyncRoot, ref flag);
                if (this.PreparseCache.Count >= this.ConnectionParams.preparseCacheSize)
                {
                    if (this.ConnectionParams.logFile != null)
                    {
                        this.ConnectionParams.logFile.logApi("addPreparseCache Cleaning up");
                    }
                    IEnumerator enumerator = this.PreparseCache.Keys.GetEnumerator();
                    if (!enumerator.MoveNext())
                    {
                        return;
                    }
                    // Keys are gathered first and removed after the sweep, because a Hashtable
                    // cannot be changed while its enumerator is in use. Example: refCounts 1, 1
                    // and 3, all removable, give the two 1s in the first sweep, nothing at level
                    // 2, and the 3 at level 3. The sweep then ends at level 4 with three keys to
                    // remove.
                    string[] strArray = new string[100];
                    int num = 0;
                    int num4 = 1;
                    int num6 = 1;
                    while (true)
                    {
                        CachedSQL cached = (CachedSQL) this.PreparseCache[enumerator.Current];
                        // Only the first sweep, at level 1, records the highest refCount seen;
                        // later sweeps rely on that value.
                        if ((1 == num4) && (cached.refCount > num6))
                        {
                            num6 = cached.refCount;
                        }
                        if ((cached.refCount == num4) && ((cached.parameters.Count == 0) || cached.serverVerified))
                        {
                            strArray[num++] = (string) enumerator.Current;
                        }
                        if ((100 == num) || (num4 > num6))
                        {
                            break;
                        }
                        // When the enumerator is exhausted, the level rises and the sweep restarts
                        // from the first key. Reaching a level above the highest refCount ends it
                        // with the unremovable-entries log line.
                        if (!enumerator.MoveNext())
                        {
                            num4++;
                            if (num4 > num6)
                            {
                                if (this.ConnectionParams.logFile != null)
                                {
                                    this.ConnectionParams.logFile.logApi("addPreparseCache hit unremovable entries");
                                }
                                break;
                            }
                            enumerator.Reset();
                            enumerator.MoveNext();
                        }
                    }
                    // If no entry qualified, the method returns here, so the new statement is not
                    // stored and the cache keeps its size.
                    if (num == 0)
                    {
                        return;
                    }
                    for (num2 = 0; num2 < num; num2++)
                    {
                        this.PreparseCache.Remove(strArray[num2]);
                    }
                    if (this.ConnectionParams.logFile != null)
                    {
                        this.ConnectionParams.logFile.logApi("PreparseCache Statments Removed: " + num + "   Remaining: " + this.PreparseCache.Count);
                    }
                }
                if ((this.ConnectionParams.logFile != null) && (stmt == null))
                {
                    this.ConnectionParams.logFile.logApi("addPreparseCache stmt: null");
                }
                // Keyed by command text, so a second command with the same text replaces the
                // earlier entry.
                this.PreparseCache[stmt.CommandText] = new CachedSQL(stmt);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(this.PreparseCache.SyncRoot);
                }
            }
        }

        /// <summary>
        /// Costs one round trip through TransactionLevel and fails the same way, on protocol below
        /// 41 or a closed connection.
        /// </summary>
        public bool IsTransactionActive
        {
            get
            {
                return (this.TransactionLevel > 0);
            }
        }

        /// <summary>
        /// Asks the server with IN_TRANSACTION and takes the value returned by readHeader, called
        /// with -1 as its last argument, as the nesting level. -1 is also the allowError value for
        /// which processError hands any code back unchanged. 0 means no transaction is open, which
        /// IsTransactionActive relies on.
        /// </summary>
        public int TransactionLevel
        {
            get
            {
                if (this.ConnectionInfo.protocolVersion < 41)
                {
                    throw new CacheException(new CacheError("Not supported for protocol < 41", "IM001"), this);
                }
                if (this.IsClosed)
                {
                    throw new CacheException(new CacheError("Connection not open", "08003"), this);
                }
                int level = 0;
                lock (this.messageCount)
                {
                    this.outConnMessage.wire.writeHeader(IN_TRANSACTION);
                    this.outConnMessage.send(this.messageCount.Count);
                    level = this.inConnMessage.readHeader(0, 0, -1);
                }
                return level;
            }
        }

        /// <summary>
        /// The getter answers from the local flag without asking the server. The setter stores the
        /// flag, then sends AUTOCOMMIT_ON or AUTOCOMMIT_OFF and reads no reply.
        /// </summary>
        internal bool AutoCommit
        {
            get
            {
                if (this.IsClosed)
                {
                    throw new CacheException(new CacheError("Connection not open", "08003"), this);
                }
                return this.autoCommit;
            }
            set
            {
                lock (this)
                {
                    if (this.IsClosed)
                    {
                        throw new CacheException(new CacheError("Connection not open", "08003"), this);
                    }
                    this.autoCommit = value;
                    lock (this.messageCount)
                    {
                        if (value)
                        {
                            this.outConnMessage.wire.writeHeader(AUTOCOMMIT_ON);
                        }
                        else
                        {
                            this.outConnMessage.wire.writeHeader(AUTOCOMMIT_OFF);
                        }
                        this.outConnMessage.send(this.messageCount.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Starts the transaction at ReadCommitted.
        /// </summary>
        public CacheTransaction BeginTransaction()
        {
            return this.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Sets the level through the IsolationLevel property before the transaction object is
        /// made; that property talks to the server and throws for levels it rejects. Unspecified
        /// becomes ReadCommitted. On protocols above 51, even the comparison reads the level from
        /// the server. The new transaction replaces any earlier one held in weakTransaction.
        /// </summary>
        public CacheTransaction BeginTransaction(IsolationLevel isolevel)
        {
            if (isolevel == IsolationLevel.Unspecified)
            {
                this.IsolationLevel = IsolationLevel.ReadCommitted;
            }
            else if (this.IsolationLevel != isolevel)
            {
                this.IsolationLevel = isolevel;
            }
            CacheTransaction target = new CacheTransaction(this);
            this.weakTransaction = new WeakReference(target);
            target.BeginTransaction();
            return target;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return this.BeginTransaction(isolationLevel);
        }

        /// <summary>
        /// One round trip: send COMMIT, then read the reply header. rollback below is the same
        /// exchange with ROLLBACK.
        /// </summary>
        internal void commit()
        {
            if (this.IsClosed)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
            lock (this.messageCount)
            {
                this.outConnMessage.wire.writeHeader(COMMIT);
                this.outConnMessage.send(this.messageCount.Count);
                this.inConnMessage.readHeader(0, 0, 0);
            }
        }

        internal void rollback()
        {
            if (this.IsClosed)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
            lock (this.messageCount)
            {
                this.outConnMessage.wire.writeHeader(ROLLBACK);
                this.outConnMessage.send(this.messageCount.Count);
                this.inConnMessage.readHeader(0, 0, 0);
            }
        }

        /// <summary>
        /// Lists the metadata collections, with no restrictions.
        /// </summary>
        public override DataTable GetSchema()
        {
            return this.GetSchema(DbMetaDataCollectionNames.MetaDataCollections, null);
        }

        public override DataTable GetSchema(string collectionName)
        {
            return this.GetSchema(collectionName, null);
        }

        /// <summary>
        /// Creates the factory on first use. The mssql format (1) is kept only for server 2014.2 or
        /// later. For 2013.x or 2014.1 it is changed to odbc2 (2) in ConnectionParams itself, so
        /// MetaDataFormat then reads odbc2. Because the factory is kept, later format changes do
        /// not affect this connection.
        /// </summary>
        private CacheMetaDataFactory GetMetaDataFactory()
        {
            if (this.metaDataFactory == null)
            {
                if (this.ConnectionParams.metadataformat == 1)
                {
                    if ((this.ConnectionInfo.serverMajorVersion < 2014) || ((this.ConnectionInfo.serverMajorVersion == 2014) && (this.ConnectionInfo.serverMinorVersion < 2)))
                    {
                        this.ConnectionParams.metadataformat = 2;
                    }
                }
                this.metaDataFactory = new CacheMetaDataFactory(this.ConnectionParams.metadataformat);
            }
            return this.metaDataFactory;
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues)
        {
            return this.GetMetaDataFactory().GetSchema(this, collectionName, restrictionValues);
        }

        /// <summary>
        /// On protocol above 51, the getter asks the server, sending ISOLATION_LEVEL with the value
        /// 0, and records the level from the reply. On older protocols it returns the level last
        /// recorded locally.
        /// </summary>
        public IsolationLevel IsolationLevel
        {
            get
            {
                if (this.IsClosed)
                {
                    throw new CacheException(new CacheError("Connection not open", "08003"), this);
                }
                if (this.ProtocolVersion > 51)
                {
                    lock (this.messageCount)
                    {
                        this.outConnMessage.wire.writeHeader(ISOLATION_LEVEL);
                        this.outConnMessage.wire.SetValue(0);
                        this.outConnMessage.send(this.messageCount.Count);
                        this.inConnMessage.readHeader(0, 0, 0);
                        this.ConnectionParams.setADOIsolationLevel(this.inConnMessage.wire.GetInt());
                    }
                }
                return this.ConnectionParams.isolationLevel;
            }
            set
            {
                // On protocol above 51, the value must lie within the server's
                // supportedIsolationLevels bit mask. The mask test works because each named
                // IsolationLevel member is a single bit, ReadCommitted being 0x1000 for example.
                // The server's answer is recorded before it is compared, so after a mismatch
                // ConnectionParams holds the server's level when the exception is thrown.
                lock (this)
                {
                    if (this.IsClosed)
                    {
                        throw new CacheException(new CacheError("Connection not open", "08003"), this);
                    }
                    if (this.ProtocolVersion > 51)
                    {
                        if ((this.ConnectionInfo.supportedIsolationLevels & (int) value) != (int) value)
                        {
                            throw new CacheException(new CacheError("Unsupported isolation level " + value, "S1000", 460), this);
                        }
                        lock (this.messageCount)
                        {
                            this.outConnMessage.wire.writeHeader(ISOLATION_LEVEL);
                            this.outConnMessage.wire.SetValue(ConnectionParameters.getCacheIsolationLevel(value));
                            this.outConnMessage.send(this.messageCount.Count);
                            this.inConnMessage.readHeader(0, 0, 0);
                            this.ConnectionParams.setADOIsolationLevel(this.inConnMessage.wire.GetInt());
                            if (value != this.ConnectionParams.isolationLevel)
                            {
                                throw new CacheException(new CacheError("Unsupported isolation level " + value, "S1000", 460), this);
                            }
                        }
                        return;
                    }
                    // Older protocols refuse Unspecified, RepeatableRead and Serializable, and
                    // also refuse ReadCommitted when the server reported only 1 in
                    // supportedIsolationLevels. ReadUncommitted sends READ_UNCOMMITTED. Any other
                    // level, such as Chaos, Snapshot or 0x20, sends READ_COMMITTED and is recorded
                    // as ReadCommitted. No reply is read on this path.
                    if ((IsolationLevel.Unspecified == value) || (IsolationLevel.RepeatableRead == value) || (IsolationLevel.Serializable == value))
                    {
                        throw new CacheException(new CacheError("Unsupported isolation level " + value, "S1000", 460), this);
                    }
                    if ((this.ConnectionInfo.supportedIsolationLevels == 1) && (IsolationLevel.ReadCommitted == value))
                    {
                        throw new CacheException(new CacheError("Unsupported isolation level " + value, "S1000", 460), this);
                    }
                    lock (this.messageCount)
                    {
                        if (value == IsolationLevel.ReadUncommitted)
                        {
                            this.outConnMessage.wire.writeHeader(READ_UNCOMMITTED);
                            this.ConnectionParams.isolationLevel = value;
                        }
                        else
                        {
                            this.outConnMessage.wire.writeHeader(READ_COMMITTED);
                            this.ConnectionParams.isolationLevel = IsolationLevel.ReadCommitted;
                        }
                        this.outConnMessage.send(this.messageCount.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a prepared command's server cursor, unless the command is null or not
        /// Poolable, or a cached entry already matches it. With update set, reaching MAX_CACHE_SIZE
        /// (500) entries first runs updateCache. The entry is stored under the command's
        /// serverCursorNumber, replacing any entry with that number, and setOwner is passed on to
        /// CachedPrepare.
        /// </summary>
        internal void addCachedPrepare(CacheCommand stmt, bool setOwner, bool update)
        {
            if ((stmt == null) || !stmt.Poolable)
            {
                return;
            }
            IEnumerator enumerator = this.cachedPrepares.GetEnumerator();
            while (enumerator.MoveNext())
            {
                if ((((CachedPrepare) this.cachedPrepares[enumerator.Current]) != null) && ((CachedPrepare) this.cachedPrepares[enumerator.Current]).matches(stmt))
                {
                    return;
                }
            }
            lock (this.cachedPrepares.SyncRoot)
            {
                if (update && (this.cachedPrepares.Count >= MAX_CACHE_SIZE))
                {
                    this.updateCache();
                }
                this.cachedPrepares[stmt.serverCursorNumber] = new CachedPrepare(stmt, setOwner);
            }
        }

        /// <summary>
        /// Evicts up to 100 unowned entries, lowest refCount first. Each sweep over the keys takes
        /// entries whose refCount equals the current level, starting at 1; when a sweep ends, the
        /// level rises and the sweep starts again. Example: with 30 free entries at refCount 1 and
        /// 200 at refCount 2, the first sweep takes 30 and the second stops at 100.
        /// </summary>
        internal void updateCache()
        {
            lock (this.cachedPrepares.SyncRoot)
            {
                IEnumerator enumerator = this.cachedPrepares.Keys.GetEnumerator();
                if (!enumerator.MoveNext())
                {
                    return;
                }
                // Column 0 keeps the cursor number sent to the server, and column 1 the Hashtable
                // key used for local removal.
                int[,] toRemove = new int[100, 2];
                int count = 0;
                int refCount = 1;
                while (true)
                {
                    CachedPrepare prepare = (CachedPrepare) this.cachedPrepares[enumerator.Current];
                    // Entries owned by an executing command are never evicted. Both exit
                    // conditions are checked on every entry, so a table where every entry is owned
                    // still ends the loop.
                    if (prepare.ownedBy == null)
                    {
                        if (prepare.refCount == refCount)
                        {
                            toRemove[count, 0] = prepare.serverCursorNumber;
                            toRemove[count++, 1] = (int) enumerator.Current;
                        }
                    }
                    // The loop ends after level 10, so entries used more than ten times are never
                    // picked.
                    if ((count == 100) || (refCount > 10))
                    {
                        break;
                    }
                    if (!enumerator.MoveNext())
                    {
                        refCount++;
                        enumerator.Reset();
                        enumerator.MoveNext();
                    }
                }
                // Nothing is sent when no entry qualified.
                if (count == 0)
                {
                    return;
                }
                // The server gets the count and then each cursor number, and each local entry is
                // removed in the same loop. The message is sent without reading a reply.
                lock (this.messageCount)
                {
                    this.outConnMessage.wire.writeHeader(UPDATE_CACHE);
                    this.outConnMessage.wire.SetValue(count);
                    for (int i = 0; i < count; i++)
                    {
                        this.outConnMessage.wire.SetValue(toRemove[i, 0]);
                        this.cachedPrepares.Remove(toRemove[i, 1]);
                    }
                    this.outConnMessage.send(this.messageCount.Count);
                }
            }
        }

        /// <summary>
        /// Acts only when a command is the active fetcher, has reads outstanding, has a reader and
        /// has not finished fetching. The reader then reads the out-of-band fetch reply.
        /// </summary>
        internal void checkOutStandingFetches()
        {
            if (((this.activeFetchStatement != null) && (this.activeFetchStatement.outstandingReads > 0)) && ((this.activeFetchStatement.dataReaderReference != null) && !this.activeFetchStatement.fetchDone))
            {
                this.activeFetchStatement.dataReaderReference.readOOBFetch();
            }
        }

        /// <summary>
        /// Empties the prepared-statement cache and does nothing when it is already empty. With
        /// send false, only the local table is cleared, as ResetConnection does. With send true,
        /// the server gets UPDATE_CACHE: protocols above 50 send a count of 0 and no cursor
        /// numbers, while older ones send the count and every cached cursor number.
        /// </summary>
        internal virtual void clearCache(bool send)
        {
            CachedPrepare prepare;
            IEnumerator enumerator;
            if (this.cachedPrepares.Count != 0)
            {
                bool flag2 = false;
                try
                {
                    Monitor.Enter(this.cachedPrepares.SyncRoot, ref flag2);
                    if (send)
                    {
                        lock (this.messageCount)
                        {
                            this.outConnMessage.wire.writeHeader(UPDATE_CACHE);
                            if (50 < this.ProtocolVersion)
                            {
                                this.outConnMessage.wire.SetValue(0);
                                this.outConnMessage.send(this.messageCount.Count);
                                this.cachedPrepares.Clear();
                                // The return leaves both lock scopes, and the finally block still
                                // releases SyncRoot.
                                return;
                            }
                            this.outConnMessage.wire.SetValue(this.cachedPrepares.Count);
                            enumerator = this.cachedPrepares.Keys.GetEnumerator();
                            while (enumerator.MoveNext())
                            {
                                prepare = (CachedPrepare) this.cachedPrepares[enumerator.Current];
                                this.outConnMessage.wire.SetValue(prepare.serverCursorNumber);
                            }
                            this.outConnMessage.send(this.messageCount.Count);
                            this.cachedPrepares.Clear();
                        }
                    }
                    else
                    {
                        this.cachedPrepares.Clear();
                    }
                }
                finally
                {
                    if (flag2)
                    {
                        Monitor.Exit(this.cachedPrepares.SyncRoot);
                    }
                }
            }
        }

        /// <summary>
        /// Turns a native error code into a CacheException and never returns normally. On a closed
        /// connection, the text comes from the table below instead of a server round trip. On an
        /// open one, the server is asked for the text with GET_SERVER_ERROR. Both paths use
        /// GetSQLState for the SQLSTATE.
        /// </summary>
        private void GetServerError(int rc)
        {
            string sqlState = GetSQLState(rc);
            if (this.IsClosed)
            {
                switch (rc)
                {
                    case 98:
                        throw new CacheException(new CacheError("License Violation", sqlState, rc), this);

                    case 99:
                        throw new CacheException(new CacheError("Privilege Violation", sqlState, rc), this);

                    case 112:
                        throw new CacheException(new CacheError("Access violation", sqlState, rc), this);

                    case 400:
                        throw new CacheException(new CacheError("Fatal error occurred", sqlState, rc), this);

                    case 401:
                        throw new CacheException(new CacheError("Fatal Connection error", sqlState, rc), this);

                    case 402:
                        throw new CacheException(new CacheError("Invalid Username/Password", sqlState, rc), this);

                    case 405:
                        throw new CacheException(new CacheError("Unable to read from communication device", sqlState, rc), this);

                    case 406:
                        throw new CacheException(new CacheError("Unable to Write to Server", sqlState, rc), this);

                    case 407:
                        throw new CacheException(new CacheError("Unable to Write to Server Master", sqlState, rc), this);

                    case 408:
                        throw new CacheException(new CacheError("Unable to start server", sqlState, rc), this);

                    case 409:
                        throw new CacheException(new CacheError("Invalid server function", sqlState, rc), this);

                    case 410:
                        throw new CacheException(new CacheError("Invalid Directory", sqlState, rc), this);

                    case 416:
                        throw new CacheException(new CacheError("CacheInfo Error", sqlState, rc), this);

                    case 417:
                        throw new CacheException(new CacheError("Cache Security Error", sqlState, rc), this);

                    case 450:
                        throw new CacheException(new CacheError("Unable to send client message", sqlState, rc), this);

                    case 451:
                        throw new CacheException(new CacheError("Unable to receive server message", sqlState, rc), this);

                    case 452:
                        throw new CacheException(new CacheError("Message sequencing error", sqlState, rc), this);

                    case 453:
                        throw new CacheException(new CacheError("Error in User Initialization Code", sqlState, rc), this);

                    case 460:
                        throw new CacheException(new CacheError("General error", sqlState, rc), this);

                    case 461:
                        this.Close(false);
                        throw new CacheException(new CacheError("Communication link failure", sqlState, rc), this);

                    case 462:
                        throw new CacheException(new CacheError("Memory allocation failure", sqlState, rc), this);

                    case 464:
                        throw new CacheException(new CacheError("Function sequence error", sqlState, rc), this);

                    case 469:
                        throw new CacheException(new CacheError("Driver not capable", sqlState, rc), this);

                    default:
                        throw new CacheException(new CacheError("General error", sqlState, rc), this);
                }
            }
            lock (this.messageCount)
            {
                this.outConnMessage.wire.writeHeader(GET_SERVER_ERROR);
                this.outConnMessage.wire.SetValue(rc);
                this.outConnMessage.send(this.messageCount.Count);
                // If the reply header is not 0, the generic General error text is used in place of
                // the server's.
                if (this.inConnMessage.readHeader(0, 0, 0) != 0)
                {
                    throw new CacheException(new CacheError("General error", sqlState, rc), this);
                }
                throw new CacheException(new CacheError(this.inConnMessage.wire.GetString(), sqlState, rc), this);
            }
        }

        /// <summary>
        /// Maps native codes to SQLSTATE values, and any code not listed gives S1000. Examples: 30
        /// gives S0002, 402 gives 28000, 461 gives 08S01, and 500 gives S1000.
        /// </summary>
        private static string GetSQLState(int rc)
        {
            switch (rc)
            {
                case 1:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                case 19:
                case 20:
                case 21:
                case 22:
                case 23:
                case 25:
                case 26:
                case 27:
                case 28:
                case 32:
                case 34:
                case 35:
                case 36:
                case 37:
                case 41:
                case 42:
                case 51:
                case 53:
                case 56:
                case 58:
                case 59:
                case 60:
                case 61:
                    return "37000";

                case 30:
                case 33:
                case 39:
                    return "S0002";

                case 31:
                    return "S0022";

                case 62:
                    return "21S01";

                case 103:
                    return "34000";

                case 104:
                case 108:
                    return "23000";

                case 402:
                    return "28000";

                case 413:
                case 452:
                case 461:
                    return "08S01";

                case 450:
                    return "S1T00";

                case 462:
                    return "S1001";

                case 463:
                    return "S1002";

                case 464:
                    return "S1010";

                case 465:
                    return "S1090";

                case 466:
                    return "S1093";

                case 467:
                    return "S1097";

                case 468:
                    return "S1106";

                case 469:
                    return "S1C00";

                case 470:
                    return "01S02";

                case 471:
                    return "3C000";

                case 1004:
                    return "01004";

                case 1031:
                    return "42000";

                case 7001:
                    return "07001";

                case 7006:
                    return "07006";

                case 22003:
                    return "22003";

                case 22005:
                    return "22005";

                case 22008:
                    return "22008";

                case 24000:
                    return "24000";

                default:
                    return "S1000";
            }
        }

        /// <summary>
        /// Forces a full garbage collection, then asks CachePoolManager to recycle every pooled
        /// connection, passing true.
        /// </summary>
        public static void ClearAllPools()
        {
            GC.Collect();
            CachePoolManager.RecycleAllConnections(true);
        }

        /// <summary>
        /// Same as ClearAllPools, but limited to the pool of the given connection. The instance
        /// ClearPool below does this without the garbage collection.
        /// </summary>
        public static void ClearPool(CacheADOConnection conn)
        {
            if (conn == null)
            {
                ADP.CheckArgumentNull(conn, "connection");
            }
            GC.Collect();
            CachePoolManager.RecycleConnections(conn, true);
        }

        public void ClearPool()
        {
            CachePoolManager.RecycleConnections(this, true);
        }

        /// <summary>
        /// Closes with messages. A live transaction is disposed, a pooled session is reset on the
        /// server, and a non-pooled one is sent DISCONNECT.
        /// </summary>
        public override void Close()
        {
            this.Close(true);
        }

        /// <summary>
        /// Turns logging on when a log stream exists, then closes the device and drops it. State is
        /// left unchanged here; Close(bool) raises the change afterwards.
        /// </summary>
        internal void CloseInternal()
        {
            if (ConnectionState.Closed != this.state)
            {
                lock (this)
                {
                    this.LogEnable = true;
                    this.device.Close();
                    this.device = null;
                }
            }
        }

        /// <summary>
        /// bretMessage false is the path taken after communication failures (see Open and
        /// writeXEP), where nothing more is sent. The transaction reference is dropped without
        /// disposing, and a pooled device is marked MarkedToClose instead of being reset. Either
        /// way, the local prepared cache is cleared without telling the server.
        /// </summary>
        internal void Close(bool bretMessage)
        {
            if (ConnectionState.Closed != this.state)
            {
                lock (this)
                {
                    this.TransactionReset(bretMessage);
                    // Pooled path: the connection goes back to CachePoolManager. Closed is raised
                    // before the InfoMessage, so the message text carries the new state. InPool is
                    // cleared so the next Open asks the pool again.
                    if (this.InPool)
                    {
                        if (bretMessage)
                        {
                            this.ResetPooledConnection();
                        }
                        else
                        {
                            this.device.MarkedToClose = true;
                        }
                        this.cachedPrepares.Clear();
                        CachePoolManager.ReleaseConnection(this);
                        this.OnStateChange(ConnectionState.Closed);
                        this.OnInfoMessage(new CacheInfoMessageEventArgs(new CacheError("Cache Connection " + this.state)));
                        this.InPool = false;
                        return;
                    }
                    this.cachedPrepares.Clear();
                    // Non-pooled path: DISCONNECT is sent without waiting for a reply, then the
                    // device is closed and both message streams are set to null.
                    if (bretMessage)
                    {
                        lock (this.messageCount)
                        {
                            this.outConnMessage.wire.writeHeader(DISCONNECT);
                            this.outConnMessage.send(this.messageCount.Count);
                        }
                    }
                    this.CloseInternal();
                    this.outConnMessage = null;
                    this.inConnMessage = null;
                    this.OnStateChange(ConnectionState.Closed);
                    this.OnInfoMessage(new CacheInfoMessageEventArgs(new CacheError("Cache Connection " + this.state)));
                }
            }
        }

        /// <summary>
        /// Disposes the current transaction only if it is still alive and sendMsg is true; the weak
        /// reference is cleared in every case.
        /// </summary>
        private void TransactionReset(bool sendMsg)
        {
            if (this.weakTransaction != null)
            {
                IDisposable transaction = this.weakTransaction.Target as CacheTransaction;
                if ((transaction != null) && this.weakTransaction.IsAlive && sendMsg)
                {
                    transaction.Dispose();
                }
                this.weakTransaction = null;
            }
        }

        /// <summary>
        /// Exceptions thrown by InfoMessage handlers are traced and swallowed, so a failing handler
        /// cannot stop Open or Close partway.
        /// </summary>
        private void OnInfoMessage(CacheInfoMessageEventArgs args)
        {
            if (this.InfoMessage != null)
            {
                try
                {
                    this.InfoMessage(this, args);
                }
                catch (Exception exception)
                {
                    ADP.TraceException(exception);
                }
            }
        }

        /// <summary>
        /// No event is raised when the state does not change. Handlers run while the lock on this
        /// connection is held.
        /// </summary>
        private void OnStateChange(ConnectionState currentState)
        {
            if (this.state == currentState)
            {
                return;
            }
            lock (this)
            {
                ConnectionState originalState = this.state;
                this.state = currentState;
                if (this.StateChange != null)
                {
                    this.StateChange(this, new StateChangeEventArgs(originalState, currentState));
                }
                if ((ConnectionState.Closed == this.state) && (this.StateClosed != null))
                {
                    this.StateClosed(this, new StateChangeEventArgs(originalState, currentState));
                }
            }
        }

        /// <summary>
        /// The command starts with empty text and is bound to this connection.
        /// </summary>
        public CacheCommand CreateCommand()
        {
            return new CacheCommand(string.Empty, this);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new CacheCommand(string.Empty, this);
        }

        /// <summary>
        /// Runs a catalog request on a fresh server cursor and returns a reader over its rows. The
        /// cursor number comes straight from nextServerCursorNumber, not from ServerCursorNumber,
        /// so a recycled number is not used here. The message holds the request code, the value 1
        /// and a count, then the arguments in order from p1 for as long as each is non-null.
        /// </summary>
        internal CacheDataReader executeCatalogQuery(byte[] kind, string p1, string p2, string p3, string p4)
        {
            lock (this)
            {
                if (this.IsClosed)
                {
                    throw new CacheException(new CacheError("Connection not open", "08003"), this);
                }
                CacheCommand command = new CacheCommand(this);
                command.CatalogQuery = true;
                lock (this.messageCount)
                {
                    command.serverCursorNumber = ++this.nextServerCursorNumber;
                    command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, kind);
                    command.outCmdMessage.wire.SetValue(1);
                    // The count is the position of the last non-null argument, so arguments are
                    // expected to be filled from p1 onwards. Example: p1 "A", p2 "B", p3 and p4
                    // null send 1, 2, "A", "B".
                    if (p4 != null)
                    {
                        command.outCmdMessage.wire.SetValue(4);
                    }
                    else if (p3 != null)
                    {
                        command.outCmdMessage.wire.SetValue(3);
                    }
                    else if (p2 != null)
                    {
                        command.outCmdMessage.wire.SetValue(2);
                    }
                    else if (p1 != null)
                    {
                        command.outCmdMessage.wire.SetValue(1);
                    }
                    else
                    {
                        command.outCmdMessage.wire.SetValue(0);
                    }
                    if (p1 != null)
                    {
                        command.outCmdMessage.wire.SetValue(p1);
                        if (p2 != null)
                        {
                            command.outCmdMessage.wire.SetValue(p2);
                            if (p3 != null)
                            {
                                command.outCmdMessage.wire.SetValue(p3);
                                if (p4 != null)
                                {
                                    command.outCmdMessage.wire.SetValue(p4);
                                }
                            }
                        }
                    }
                    command.outCmdMessage.send(this.messageCount.Count);
                    command.dataReaderReference = new CacheDataReader(command);
                    // Both headers are read with 100 as the last argument. A result of 100 marks
                    // the command fetchDone, which checkOutStandingFetches tests.
                    if (command.inCmdMessage.readHeader(command, 0, 100) == 100)
                    {
                        command.fetchDone = true;
                    }
                    CacheROList wire = command.inCmdMessage.wire;
                    if (command.dataReaderReference.inMsg.readHeader(command, 2, 100) == 100)
                    {
                        command.fetchDone = true;
                    }
                    // One integer from the command's reply is skipped before columnInfo reads the
                    // column descriptions from the same wire.
                    wire.GetInt();
                    command.columnInfo(wire);
                    return command.dataReaderReference;
                }
            }
        }

        /// <summary>
        /// True only when the cursor has a cached entry owned by this very command object; the
        /// comparison is by reference.
        /// </summary>
        internal bool isOwner(int scn, CacheCommand stmt)
        {
            bool flag;
            if (this.IsClosed)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
            bool flag2 = false;
            try
            {
                Monitor.Enter(this.cachedPrepares.SyncRoot, ref flag2);
                CachedPrepare prepare = (CachedPrepare) this.cachedPrepares[scn];
                flag = (prepare != null) && object.ReferenceEquals(stmt, prepare.ownedBy);
            }
            finally
            {
                if (flag2)
                {
                    Monitor.Exit(this.cachedPrepares.SyncRoot);
                }
            }
            return flag;
        }

        /// <summary>
        /// True when the cursor has no entry or its entry is unowned; any exception during the
        /// lookup is also read as free.
        /// </summary>
        internal bool noOwner(int scn)
        {
            bool flag;
            if (this.IsClosed)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
            bool flag2 = false;
            try
            {
                Monitor.Enter(this.cachedPrepares.SyncRoot, ref flag2);
                try
                {
                    CachedPrepare prepare = (CachedPrepare) this.cachedPrepares[scn];
                    flag = (prepare == null) || (null == prepare.ownedBy);
                }
                catch (Exception)
                {
                    flag = true;
                }
            }
            finally
            {
                if (flag2)
                {
                    Monitor.Exit(this.cachedPrepares.SyncRoot);
                }
            }
            return flag;
        }

        /// <summary>
        /// Releases the claim only when stmt is the owner, so one command cannot clear another's
        /// claim.
        /// </summary>
        internal void markAsNotBeingExecuted(int scn, CacheCommand stmt)
        {
            if (this.IsClosed)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
            bool flag = false;
            try
            {
                Monitor.Enter(this.cachedPrepares.SyncRoot, ref flag);
                CachedPrepare prepare = (CachedPrepare) this.cachedPrepares[scn];
                if ((prepare != null) && object.ReferenceEquals(stmt, prepare.ownedBy))
                {
                    prepare.ownedBy = null;
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(this.cachedPrepares.SyncRoot);
                }
            }
        }

        /// <summary>
        /// Claims the entry only when it is unowned and does not report the outcome; a caller that
        /// needs to know can test isOwner. While the claim stands, updateCache skips the entry.
        /// </summary>
        internal void markAsBeingExecuted(int scn, CacheCommand stmt)
        {
            if (this.IsClosed)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
            bool flag = false;
            try
            {
                Monitor.Enter(this.cachedPrepares.SyncRoot, ref flag);
                CachedPrepare prepare = (CachedPrepare) this.cachedPrepares[scn];
                if ((prepare != null) && (null == prepare.ownedBy))
                {
                    prepare.ownedBy = stmt;
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(this.cachedPrepares.SyncRoot);
                }
            }
        }

        /// <summary>
        /// Returns false on any exception, including the one raised by null message streams on a
        /// closed non-pooled connection. It does not close the connection on failure.
        /// </summary>
        public bool ping()
        {
            bool flag;
            lock (this.messageCount)
            {
                try
                {
                    this.outConnMessage.wire.writeHeader(PING);
                    this.outConnMessage.send(this.messageCount.Count);
                    this.inConnMessage.readHeader(0, 0, 0);
                }
                catch (Exception)
                {
                    return false;
                }
                flag = true;
            }
            return flag;
        }

        /// <summary>
        /// Sends PING the given number of times in a row, holding the messageCount lock for the
        /// whole run, and returns the wall-clock time measured with DateTime.Now. Zero or negative
        /// counts return a near-zero span without sending. An exception stops the run and
        /// propagates.
        /// </summary>
        public TimeSpan ping(int times)
        {
            DateTime now = DateTime.Now;
            int num = 0;
            bool flag = false;
            try
            {
                Monitor.Enter(this.messageCount, ref flag);
                while (num < times)
                {
                    this.outConnMessage.wire.writeHeader(PING);
                    this.outConnMessage.send(this.messageCount.Count);
                    this.inConnMessage.readHeader(0, 0, 0);
                    num++;
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(this.messageCount);
                }
            }
            DateTime time2 = DateTime.Now;
            return (time2 - now);
        }

        /// <summary>
        /// Same loop, but iteration 100, the 101st ping, is also timed with a Stopwatch. first,
        /// second and third receive the elapsed ticks after writing the header, after sending and
        /// after reading the reply. These are Stopwatch ticks, whose length depends on
        /// Stopwatch.Frequency. With 100 or fewer pings, the ref values are left as they were.
        /// </summary>
        internal TimeSpan ping(int times, ref long first, ref long second, ref long third)
        {
            bool flag = false;
            try
            {
                Monitor.Enter(this.messageCount, ref flag);
                Stopwatch watch = new Stopwatch();
                DateTime now = DateTime.Now;
                for (int i = 0; i < times; i++)
                {
                    if (i == 100)
                    {
                        watch.Start();
                    }
                    this.outConnMessage.wire.writeHeader(PING);
                    if (i == 100)
                    {
                        first = watch.ElapsedTicks;
                    }
                    this.outConnMessage.send(this.messageCount.Count);
                    if (i == 100)
                    {
                        second = watch.ElapsedTicks;
                    }
                    this.inConnMessage.readHeader(0, 0, 0);
                    if (i == 100)
                    {
                        third = watch.ElapsedTicks;
                    }
                }
                DateTime time2 = DateTime.Now;
                return (time2 - now);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(this.messageCount);
                }
            }
        }

        /// <summary>
        /// Decides whether a server code is accepted or thrown. allowError -1 accepts any code. 100
        /// passes when 100 or 0x1f8 is allowed, 403 needs 0x193, 404 passes with 0x194 or 0x1f8,
        /// and 418 always passes. Any other case goes to GetServerError, which throws. Example:
        /// error 404 with allowError 100 is thrown, while error 100 with 0x1f8 returns 100.
        /// </summary>
        internal int processError(int error, int allowError)
        {
            if (allowError == -1)
            {
                return error;
            }
            if (error == 100)
            {
                if (allowError == 100)
                {
                    return 100;
                }
                if (allowError == 0x1f8)
                {
                    return 100;
                }
            }
            if ((error == 0x193) && (allowError == 0x193))
            {
                return 0x193;
            }
            if ((error == 0x194) && ((allowError == 0x194) || (allowError == 0x1f8)))
            {
                return 0x194;
            }
            if (error == 0x1a2)
            {
                return 0x1a2;
            }
            this.GetServerError(error);
            return error;
        }

        /// <summary>
        /// Protocols below 48 (0x30) report false without asking. Any exception during the exchange
        /// also gives false. Otherwise the answer is the boolean read from the reply.
        /// </summary>
        internal bool isTwoFactorEnabled()
        {
            if (this.ConnectionInfo.protocolVersion < 0x30)
            {
                return false;
            }
            try
            {
                lock (this.messageCount)
                {
                    this.outConnMessage.wire.writeHeader(IS_TWO_FACTOR_ENABLED);
                    this.outConnMessage.send(this.messageCount.Count);
                    this.inConnMessage.readHeader(0, 0, 0);
                }
            }
            catch (Exception)
            {
                return false;
            }
            return this.inConnMessage.wire.GetBoolean();
        }

        /// <summary>
        /// Protocols below 48 throw, and a connection that is not open returns silently. Any
        /// failure while sending is wrapped as Cache Security Error with code 0x1a1 (417). Its
        /// SQLSTATE from GetSQLState is S1000, because 417 is not listed there.
        /// </summary>
        internal void sendTwoFactorToken_Internal(string tokenName)
        {
            if (this.ConnectionInfo.protocolVersion < 0x30)
            {
                throw new CacheException(new CacheError("Unsupported for protocol versions < 48"), this);
            }
            try
            {
                if (!this.IsOpen)
                {
                    return;
                }
                lock (this.messageCount)
                {
                    this.outConnMessage.wire.writeHeader(SEND_TWO_FACTOR_TOKEN);
                    this.outConnMessage.wire.SetString(tokenName);
                    this.outConnMessage.send(this.messageCount.Count);
                    this.inConnMessage.readHeader(0, 0, 0);
                }
            }
            catch (Exception exception)
            {
                throw new CacheException(new CacheError("Cache Security Error", GetSQLState(0x1a1), 0x1a1), this, exception);
            }
        }

        /// <summary>
        /// Sends the stream prefetch size from ConnectionParams, refusing a negative size before
        /// anything is sent. Login calls this only when the size is above 0.
        /// </summary>
        internal void sendStreamPrefetchSizeMessage()
        {
            if (this.ConnectionParams.streamPrefetchSize < 0)
            {
                throw new CacheException(new CacheError("Prefetch size cannot be negative.", "08003"), this);
            }
            lock (this.messageCount)
            {
                this.outConnMessage.wire.writeHeader(STREAM_SET_PREFETCH_SIZE);
                this.outConnMessage.wire.SetValue(this.ConnectionParams.streamPrefetchSize);
                this.outConnMessage.send(this.messageCount.Count);
            }
            this.inConnMessage.readHeader(0, 0, 0);
        }

        /// <summary>
        /// Setting the value only changes ConnectionParams. It reaches the server at the next
        /// Login, and only when it is above 0.
        /// </summary>
        public int StreamPrefetchSize
        {
            get
            {
                return this.ConnectionParams.streamPrefetchSize;
            }
            set
            {
                this.ConnectionParams.streamPrefetchSize = value;
            }
        }

        /// <summary>
        /// Returns the session to its initial state, with message count and cursor numbers
        /// restarted. The server's isolation level returns to ReadUncommitted, while the configured
        /// level is kept for Open to set again, and autocommit returns to true. The
        /// local prepared-statement cache is cleared without notice, because RESET_CONNECTION drops
        /// it on the server.
        /// </summary>
        internal virtual void ResetConnection(bool sendMessage)
        {
            lock (this)
            {
                lock (this.messageCount)
                {
                    // The count is restarted before the reset message, so RESET_CONNECTION goes
                    // out with the counter already at its initial value.
                    this.messageCount.count = 0;
                    this.nextServerCursorNumber = 0;
                    this.autoCommit = true;
                    // The local cache is emptied without sending UPDATE_CACHE.
                    this.clearCache(false);
                    if (sendMessage)
                    {
                        this.outConnMessage.wire.writeHeader(RESET_CONNECTION);
                        this.outConnMessage.wire.SetValue(1);
                        this.outConnMessage.wire.SetValue(0);
                        // A send failure is wrapped with SQLSTATE 08S01. No reply is read after a
                        // successful send.
                        try
                        {
                            this.outConnMessage.send(this.messageCount.Count);
                        }
                        catch (Exception exception)
                        {
                            throw new CacheException(new CacheError("Failed to reset pooled connection: " + exception.Message, "08S01"), this, exception);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Used by Close(true) on a pooled connection before it returns to the pool.
        /// </summary>
        internal void ResetPooledConnection()
        {
            this.ResetConnection(true);
        }

        private void SetCacheServerVersion()
        {
            ConnectionInformation connectionInfo = this.ConnectionInfo;
            if (connectionInfo.serverTextVersion != null)
            {
                string str = connectionInfo.serverTextVersion.Substring(connectionInfo.serverTextVersion.IndexOf("Version ") + 8);
                string[] strArray = str.Split(new char[] { ' ', '.' });
                int.TryParse(strArray[0], out connectionInfo.serverMajorVersion);
                int.TryParse(strArray[1], out connectionInfo.serverMinorVersion);
                int.TryParse(strArray[2], out connectionInfo.serverReleaseVersion);
                int.TryParse(strArray[3], out connectionInfo.serverBuildVersion);
                connectionInfo.serverVersion = strArray[0] + "." + strArray[1] + "." + strArray[2] + "." + strArray[3];
            }
        }

        /// <summary>
        /// A closed connection fails CheckState first, and a null or blank name throws
        /// EmptyDatabaseName. Otherwise the name is validated and the method always throws, so the
        /// namespace cannot be switched on this connection; a different namespace needs a new
        /// connection string.
        /// </summary>
        public override void ChangeDatabase(string value)
        {
            this.CheckState("ChangeDatabase");
            if ((value == null) || (value.Trim().Length == 0))
            {
                throw ADP.EmptyDatabaseName();
            }
            if (!IsValidDatabaseName(value))
            {
                throw new ArgumentException(string.Format("The Namespace name {0} is not valid.", value));
            }
            throw new CacheException(new CacheError("ChangeDatabase Not Implemented"), this);
        }

        /// <summary>
        /// Accepts 1 to 32 characters, counted with any surrounding double quotes. Quoted names
        /// lose the quotes and skip the leading-digit test. No name may start with '_', and every
        /// character after the first must be a letter, digit or '_'. Examples: "USER" passes,
        /// "9USER" fails, "\"9USER\"" passes, and "MY-NS" fails.
        /// </summary>
        private static bool IsValidDatabaseName(string database)
        {
            if ((database.Length <= 0x20) && (database.Length >= 1))
            {
                if ((database[0] == '"') && (database[database.Length - 1] == '"'))
                {
                    database = database.Substring(1, database.Length - 2);
                }
                else if (char.IsDigit(database[0]))
                {
                    return false;
                }
                if (database[0] == '_')
                {
                    return false;
                }
                string str = database.Substring(1, database.Length - 1);
                for (int i = 0; i < str.Length; i++)
                {
                    char c = str[i];
                    if (!char.IsLetterOrDigit(c) && (c != '_'))
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rejects only the exact Closed state, so a Broken or Executing connection passes.
        /// </summary>
        internal void CheckState(string method)
        {
            if (this.IsClosed)
            {
                throw ADP.OpenConnectionRequired(method, this.state);
            }
        }

        /// <summary>
        /// Requires the Open bit, so Broken fails here, while Open with Executing or Fetching
        /// passes.
        /// </summary>
        internal void ExceptionIfNotOpen()
        {
            if (!this.IsOpen)
            {
                throw new CacheException(new CacheError("Connection not open", "08003"), this);
            }
        }

        /// <summary>
        /// Disposing closes with messages and clears the connection string and the log stream
        /// reference, so a disposed object reports an empty ConnectionString.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Close();
                this.connectionString = null;
                this.ConnectionParams.logFile = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Used by State: the connection is alive when the Open bit is set and the device exists
        /// and reports active.
        /// </summary>
        private bool IsConnectionAlive()
        {
            return (this.IsOpen && ((this.device != null) && this.device.active));
        }

        /// <summary>
        /// Performs the two-step login on a new device: HANDSHAKE with the client protocol, then
        /// CONNECT with the session settings. Each value is read in the order the reply carries it,
        /// so reads cannot be reordered or skipped. The prefetch size is sent after the exchange,
        /// only when it is above 0.
        /// </summary>
        internal void Login()
        {
            this.outConnMessage = new OutStream(this);
            this.inConnMessage = new InStream(this);
            lock (this.messageCount)
            {
                this.outConnMessage.wire.writeHeader(HANDSHAKE);
                this.outConnMessage.wire.Set2ByteInt(0x34);
                this.outConnMessage.send(this.messageCount.Count);
                // The handshake reply may carry code 0x1a1 (417) with a text. That text is thrown
                // with SQLSTATE 08S01 and code 0x1cd (461).
                if (this.inConnMessage.readHeader(0, 0, 0x1a1) == 0x1a1)
                {
                    throw new CacheException(new CacheError("Communication error: " + this.inConnMessage.wire.GetString(), "08S01", 0x1cd), this);
                }
                this.ConnectionInfo.protocolVersion = this.inConnMessage.wire.GetRaw2ByteInt();
                // Protocols below 39 (0x27) are refused.
                if (this.ConnectionInfo.protocolVersion < 0x27)
                {
                    throw new CacheException(new CacheError("Protocol mismatch; only protocols >= 39 supported", "08S01", 0x1cd), this);
                }
                int num = this.inConnMessage.wire.GetRaw2ByteInt();
                // A value of 1 marks a Unicode server. The locale name that follows sets the
                // encoding used for user and password on other servers.
                this.ConnectionInfo.isUnicodeServer = 1 == num;
                this.ConnectionInfo.serverLocale = this.readServerEncoding();
                this.outConnMessage.wire.writeHeader(CONNECT);
                this.outConnMessage.wire.SetValue(this.ConnectionParams.Namespace);
                // Credentials go through encodew on Unicode servers. Otherwise they are converted
                // with the server locale and passed to encode with their length in characters.
                if (this.ConnectionInfo.isUnicodeServer)
                {
                    this.outConnMessage.wire.SetValue(MsgIOCmn.encodew(ref this.ConnectionParams.user));
                    this.outConnMessage.wire.SetValue(MsgIOCmn.encodew(ref this.ConnectionParams.password));
                }
                else
                {
                    this.outConnMessage.wire.SetValue(MsgIOCmn.encode(this.ConnectionParams.user.Length, this.ConnectionInfo.serverLocale.GetBytes(this.ConnectionParams.user)));
                    this.outConnMessage.wire.SetValue(MsgIOCmn.encode(this.ConnectionParams.password.Length, this.ConnectionInfo.serverLocale.GetBytes(this.ConnectionParams.password)));
                }
                // Client details: the operating-system user, the workstation ID if set or else the
                // machine name, the executable, the OS, the device's license IP and the event
                // class.
                this.outConnMessage.wire.SetValue(MachineInfo.UserName);
                if ((this.ConnectionParams.workstationID != null) && (this.ConnectionParams.workstationID.Length > 0))
                {
                    this.outConnMessage.wire.SetValue(this.ConnectionParams.workstationID);
                }
                else
                {
                    this.outConnMessage.wire.SetValue(MachineInfo.MachineName);
                }
                this.outConnMessage.wire.SetValue(MachineInfo.ExeName);
                this.outConnMessage.wire.SetValue(MachineInfo.OSInfo);
                this.outConnMessage.wire.SetValue(this.device.GetLicenseIP);
                this.outConnMessage.wire.SetValue(this.ConnectionParams.eventClass);
                // Autocommit goes as 1 for on and 2 for off, followed by the configured isolation
                // level in the server's numbering.
                if (this.autoCommit)
                {
                    this.outConnMessage.wire.SetValue(1);
                }
                else
                {
                    this.outConnMessage.wire.SetValue(2);
                }
                this.outConnMessage.wire.SetValue(this.ConnectionParams.getCacheIsolationLevel());
                this.outConnMessage.send(this.messageCount.Count);
                this.inConnMessage.readHeader(0, 0, 0);
                // The reply gives the version text, the delimited-identifier and
                // synchronous-commit settings, the supported isolation levels and the job ID.
                // Protocols above 41 add the empty-string setting.
                this.ConnectionInfo.serverTextVersion = this.inConnMessage.wire.GetString();
                this.SetCacheServerVersion();
                this.ConnectionInfo.delimitedIds = this.inConnMessage.wire.GetInt();
                this.ConnectionInfo.synchronousCommit = this.inConnMessage.wire.GetInt();
                this.ConnectionInfo.SupportedIsolationLevels = this.inConnMessage.wire.GetInt();
                this.CacheJob = this.inConnMessage.wire.GetString();
                if (41 < this.ConnectionInfo.protocolVersion)
                {
                    this.ConnectionInfo.sqlEmptyString = this.inConnMessage.wire.GetInt();
                }
            }
            if (this.ConnectionParams.streamPrefetchSize > 0)
            {
                this.sendStreamPrefetchSizeMessage();
            }
        }

        /// <summary>
        /// Gateway connections become Open without any network work. Otherwise OpenInternal
        /// supplies a device, and Login runs only when the device did not come from the pool; then
        /// Open and an InfoMessage are raised. A configured ReadCommitted level is then applied
        /// through the IsolationLevel setter, while other levels rely on what Login sent.
        /// </summary>
        public override void Open()
        {
            lock (this)
            {
                if (this.IsGateway)
                {
                    this.state = ConnectionState.Open;
                }
                else
                {
                    try
                    {
                        try
                        {
                            this.OpenInternal();
                            if (!this.InPool)
                            {
                                this.Login();
                            }
                            this.OnStateChange(ConnectionState.Open);
                            this.OnInfoMessage(new CacheInfoMessageEventArgs(new CacheError("Cache Connection " + this.state)));
                            if (this.ConnectionParams.isolationLevel == IsolationLevel.ReadCommitted)
                            {
                                this.IsolationLevel = this.ConnectionParams.isolationLevel;
                            }
                        }
                        catch (Exception exception)
                        {
                            // Any failure closes without messages. CacheExceptions are rethrown as
                            // they are, and others are wrapped with SQLSTATE 08S01 and code 0x1cd
                            // (461).
                            this.Close(false);
                            if (exception is CacheException)
                            {
                                throw;
                            }
                            throw new CacheException(new CacheError("[CacheProvider] Communication link failure: " + exception.GetType().ToString() + "; " + exception.Message, "08S01", 0x1cd), this, exception);
                        }
                    }
                    finally
                    {
                        // When Open was reached, the device gets the configured receive timeout.
                        // Otherwise Close runs, which does nothing after the catch has already
                        // closed.
                        if (ConnectionState.Open == this.state)
                        {
                            this.device.ReceiveTimeout = this.ConnectionParams.receiveTimeout;
                        }
                        else
                        {
                            this.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Refuses unless the state is Closed and a connection string is set. With pooling on, the
        /// answer of CachePoolManager.GetConnection is stored in InPool. When pooling is off or
        /// that answer is false, a new device is made: SPCDevice for a host exactly equal to
        /// "SPCHOST", and TCPDevice for any other.
        /// </summary>
        internal void OpenInternal()
        {
            if (this.state != ConnectionState.Closed)
            {
                throw ADP.ConnectionAlreadyOpen(this.state);
            }
            if (this.connectionString == null)
            {
                throw ADP.NoConnectionString();
            }
            lock (this)
            {
                if (!this.ConnectionParams.pooling || !(this.InPool = CachePoolManager.GetConnection(this)))
                {
                    if (this.ConnectionParams.host.Equals("SPCHOST"))
                    {
                        this.device = new SPCDevice(this);
                    }
                    else
                    {
                        this.device = new TCPDevice((IPEndPoint) null, this);
                    }
                }
            }
        }

        /// <summary>
        /// The locale name is upper-cased before it is stored and mapped to an Encoding by
        /// MsgIOCmn.GetSrvEncoding.
        /// </summary>
        internal virtual Encoding readServerEncoding()
        {
            this.ConnectionInfo.serverLocaleString = this.inConnMessage.wire.GetString().ToUpper();
            return MsgIOCmn.GetSrvEncoding(this.ConnectionInfo.serverLocaleString);
        }

        /// <summary>
        /// Checks a command's transaction and the state before execution, and returns the
        /// transaction to use. With a current transaction, the same object passes; null throws
        /// TransactionRequired; one from another connection throws TransactionConnectionMismatch;
        /// any other is replaced by null. With no current transaction, one that still has a
        /// Connection throws, and one without is dropped.
        /// </summary>
        internal CacheTransaction SetStateExecuting(string method, CacheTransaction transaction)
        {
            if (this.weakTransaction != null)
            {
                CacheTransaction transaction2 = this.weakTransaction.Target as CacheTransaction;
                if (!object.ReferenceEquals(transaction, transaction2))
                {
                    if (transaction == null)
                    {
                        throw ADP.TransactionRequired();
                    }
                    if (this != transaction.Connection)
                    {
                        throw ADP.TransactionConnectionMismatch();
                    }
                    transaction = null;
                }
            }
            else if (transaction != null)
            {
                if (transaction.Connection != null)
                {
                    throw ADP.TransactionConnectionMismatch();
                }
                transaction = null;
            }
            if (ConnectionState.Open != this.state)
            {
                // ConnectionState.Closed is 0, so this test means "the Fetching bit is set", which
                // gives OpenReaderExists; any other state that is not exactly Open gives
                // OpenConnectionRequired.
                if ((ConnectionState.Fetching & this.state) != ConnectionState.Closed)
                {
                    throw ADP.OpenReaderExists();
                }
                throw ADP.OpenConnectionRequired(method, this.state);
            }
            // Executing is added as a bit, so Open (1) becomes Open|Executing (5).
            this.OnStateChange(this.state | ConnectionState.Executing);
            return transaction;
        }

        internal void SetStateExecutingFalse()
        {
            this.OnStateChange(this.state & ~ConnectionState.Executing);
        }

        internal void SetStateFetchingFalse()
        {
            this.OnStateChange(this.state & ~ConnectionState.Fetching);
        }

        /// <summary>
        /// Sets Fetching and clears Executing in one change, so a single StateChange is raised:
        /// Open|Executing (5) becomes Open|Fetching (9).
        /// </summary>
        internal void SetStateFetchingTrue()
        {
            this.OnStateChange((this.state | ConnectionState.Fetching) & ~ConnectionState.Executing);
        }

        IDbTransaction IDbConnection.BeginTransaction()
        {
            return this.BeginTransaction();
        }

        IDbTransaction IDbConnection.BeginTransaction(IsolationLevel isolevel)
        {
            return this.BeginTransaction(isolevel);
        }

        IDbCommand IDbConnection.CreateCommand()
        {
            return this.CreateCommand();
        }

        /// <summary>
        /// The clone starts Closed with no device; see the private copy constructor.
        /// </summary>
        object ICloneable.Clone()
        {
            return new CacheADOConnection(this);
        }

        /// <summary>
        /// Parses "key=value" pairs into upper-cased, trimmed keys with trimmed values, and a later
        /// pair with the same key replaces the earlier one. An empty string gives an empty
        /// collection. Text with no quote characters is split on ';' and then on '=', and parts
        /// without '=' are skipped. Example: "Server = h; Port = 100" gives SERVER=h and PORT=100.
        /// </summary>
        internal static NameValueCollection ParseConnectionString(string connectionString)
        {
            NameValueCollection values = new NameValueCollection();
            if (connectionString.Length == 0)
            {
                return values;
            }
            string str = connectionString;
            if (str.Split(new char[] { '\'', '"' }).Length == 1)
            {
                string[] strArray = connectionString.Split(new char[] { ';' });
                for (int j = 0; j < strArray.Length; j++)
                {
                    if (strArray[j].Contains("="))
                    {
                        string[] strArray2 = strArray[j].Split(new char[] { '=' });
                        values[strArray2[0].ToUpper().Trim()] = strArray2[1].Trim();
                    }
                }
                return values;
            }
            // Quoted text goes through a character scanner: flag means inside single quotes, flag2
            // inside double quotes, and flag3 still reading a key. The appended ';' makes sure the
            // last pair is stored. Example: "Password='a;b'; User=x" gives PASSWORD=a;b and
            // USER=x, because the ';' inside quotes is kept.
            connectionString = connectionString + ";";
            bool flag = false;
            bool flag2 = false;
            bool flag3 = true;
            string str2 = string.Empty;
            string str3 = string.Empty;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < connectionString.Length; i++)
            {
                char ch = connectionString[i];
                char ch3 = (i == (connectionString.Length - 1)) ? '\0' : connectionString[i + 1];
                switch (ch)
                {
                    // Inside quotes, a quote character of the other kind is literal. Outside
                    // quotes, a doubled quote gives one literal quote, and a single one opens or
                    // closes quoting.
                    case '\'':
                        if (flag2)
                        {
                            builder.Append(ch);
                        }
                        else if (ch3.Equals(ch))
                        {
                            builder.Append(ch);
                            i += 1;
                        }
                        else
                        {
                            flag = !flag;
                        }
                        break;

                    case '"':
                        if (flag)
                        {
                            builder.Append(ch);
                        }
                        else if (ch3.Equals(ch))
                        {
                            builder.Append(ch);
                            i += 1;
                        }
                        else
                        {
                            flag2 = !flag2;
                        }
                        break;

                    // Outside quotes, ';' ends a pair, which is stored only when a key was read,
                    // and resets the scanner for the next key.
                    case ';':
                        if (flag2 || flag)
                        {
                            builder.Append(ch);
                        }
                        else
                        {
                            if ((str2 != string.Empty) && (str2 != null))
                            {
                                str3 = builder.ToString();
                                values[str2.ToUpper().Trim()] = str3.Trim();
                            }
                            flag3 = true;
                            str2 = string.Empty;
                            str3 = string.Empty;
                            builder = new StringBuilder();
                        }
                        break;

                    // Only the first '=' outside quotes ends the key, and '==' there stands for a
                    // literal '='. Later '=' characters belong to the value.
                    case '=':
                        if ((flag2 || flag) || !flag3)
                        {
                            builder.Append(ch);
                        }
                        else if (ch3.Equals(ch))
                        {
                            builder.Append(ch);
                            i += 1;
                        }
                        else
                        {
                            str2 = builder.ToString();
                            builder = new StringBuilder();
                            flag3 = false;
                        }
                        break;

                    // Unquoted spaces are dropped at the start of a token and just before ';'.
                    // Other spaces, and all quoted ones, are kept.
                    case ' ':
                        if (flag || flag2)
                        {
                            builder.Append(ch);
                        }
                        else if ((builder.Length > 0) && !ch3.Equals(';'))
                        {
                            builder.Append(ch);
                        }
                        break;

                    default:
                        builder.Append(ch);
                        break;
                }
            }
            return values;
        }

        /// <summary>
        /// Order matters here. SetProperties removes unknown keys from the collection before
        /// NormalizeConnectionString rebuilds the text, so the stored string holds only recognized
        /// keys, and the pool key is built from the parameters just set. Example:
        /// "Server=h;Foo=1;Port=100" is stored as "SERVER = h;PORT = 100;".
        /// </summary>
        private void ParseConnectionStringInternal(string connectionString)
        {
            NameValueCollection parameters = ParseConnectionString(connectionString);
            this.SetProperties(parameters);
            string connectionStringValue = this.NormalizeConnectionString(parameters);
            this.connectionString = connectionStringValue;
            this.connectionKeyString = this.createConnectionKeyString();
        }

        /// <summary>
        /// Applies each recognized key to ConnectionParams or to a property, in the order the keys
        /// first appear, and rejects some unsupported keys with ArgumentException. Numeric values
        /// go through int.Parse, which throws FormatException on bad text. AllKeys is a separate
        /// array, so removing unknown keys inside the loop does not disturb the iteration.
        /// </summary>
        private void SetProperties(NameValueCollection parameters)
        {
            string logFile = null;
            string[] allKeys = parameters.AllKeys;
            foreach (string str3 in allKeys)
            {
                string str2 = parameters[str3];
                string str5 = str3;
                int num2;
                bool flag5;
                int num3;
                bool flag9;
                int num4;
                switch (str5)
                {
                    // PERSIST SECURITY INFO is accepted and kept in the normalized string, but has
                    // no effect here.
                    case "PERSIST SECURITY INFO":
                        continue;

                    case "APPLICATIONNAME":
                    case "APPLICATION NAME":
                        this.ConnectionParams.applicationName = str2;
                        continue;

                    case "ATTACHDBFILENAME":
                    case "INITIAL FILE NAME":
                    case "EXTENDED PROPERTIES":
                        throw new ArgumentException("Unsupported ATTACHDBFILENAME parameter.");

                    case "CONNECTIONTIMEOUT":
                    case "CONNECT TIMEOUT":
                    case "CONNECTION TIMEOUT":
                        // Goes through the ConnectionTimeout setter, so a negative value throws
                        // and large values are clamped.
                        this.ConnectionTimeout = int.Parse(str2);
                        continue;

                    case "CONNECTIONLIFETIME":
                    case "CONNECTION LIFETIME":
                        this.ConnectionParams.connectionLifetime = int.Parse(str2);
                        continue;

                    case "CONNECTIONRESET":
                    case "CONNECTION RESET":
                    {
                        string str6 = str2.ToUpper();
                        ConnectionParameters connectionParams = this.ConnectionParams;
                        // For CONNECTION RESET, POOLING, PINGCP and TCPNODELAY, only FALSE or NO,
                        // in any case, give false; any other text, including 0, gives true.
                        if (str6.Equals("FALSE") || str6.Equals("NO"))
                        {
                            flag5 = false;
                        }
                        else
                        {
                            flag5 = true;
                        }
                        connectionParams.connectionReset = flag5;
                        continue;
                    }
                    case "CURRENTLANGUAGE":
                    case "CURRENT LANGUAGE":
                        this.ConnectionParams.currentLanguage = str2;
                        continue;

                    case "DIALECT":
                    case "SQLDIALECT":
                        this.SQLDialect = str2;
                        continue;

                    case "DATA SOURCE":
                    case "SERVER":
                    case "ADDRESS":
                    case "ADDR":
                    case "NETWORK ADDRESS":
                        this.ConnectionParams.host = str2;
                        continue;

                    case "ENLIST":
                        throw new ArgumentException("Unsupported ENLIST parameter.");

                    case "EVENT CLASS":
                        this.ConnectionParams.eventClass = str2;
                        continue;

                    case "INITIAL CATALOG":
                    case "DATABASE":
                    case "NAMESPACE":
                        this.ConnectionParams.Namespace = str2.ToUpper();
                        continue;

                    case "INTEGRATED SECURITY":
                    case "TRUSTED_CONNECTION":
                    {
                        string str7 = str2.ToUpper();
                        ConnectionParameters parameters2 = this.ConnectionParams;
                        // Integrated security works the other way round: only TRUE, YES or SSPI
                        // turn domain login on.
                        if ((!str7.Equals("TRUE") && !str7.Equals("YES")) && !str7.Equals("SSPI"))
                        {
                            num2 = 0;
                        }
                        else
                        {
                            num2 = 1;
                        }
                        parameters2.domainLogin = 1 == num2;
                        continue;
                    }
                    case "META":
                    case "METADATA":
                    case "METADATAFORMAT":
                        this.MetaDataFormat = str2;
                        continue;

                    case "PREPARSECACHESIZE":
                    case "PREPARSE CACHE SIZE":
                        this.ConnectionParams.preparseCacheSize = int.Parse(str2);
                        continue;

                    // A principal name sets security level 1, but a later SSL key overwrites the
                    // level, so key order counts. "PrincipalName=x;SSL=no" ends at 0, while
                    // "SSL=no;PrincipalName=x" ends at 1.
                    case "PRINCIPALNAME":
                    case "PRINCIPAL NAME":
                        this.ConnectionParams.principalName = str2;
                        this.ConnectionParams.securityLevel = 1;
                        continue;

                    case "SSL":
                    {
                        string str8 = str2.ToUpper();
                        if (!str8.Equals("TRUE") && !str8.Equals("YES"))
                        {
                            this.ConnectionParams.securityLevel = 0;
                        }
                        else
                        {
                            this.ConnectionParams.securityLevel = 10;
                        }
                        continue;
                    }
                    // A number is cast directly; otherwise the enum name is parsed
                    // case-insensitively, and text that does not parse is skipped without error. A
                    // non-zero protocol value sets security level 10, as SSL=TRUE does.
                    case "SSLPROTOCOL":
                        try
                        {
                            int result = 0;
                            if (int.TryParse(str2, out result))
                            {
                                this.ConnectionParams.sslProtocols = (SslProtocols) result;
                            }
                            else
                            {
                                this.ConnectionParams.sslProtocols = (SslProtocols) Enum.Parse(typeof(SslProtocols), str2, true);
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        if (0 != this.ConnectionParams.sslProtocols)
                        {
                            this.ConnectionParams.securityLevel = 10;
                        }
                        continue;

                    // The value of APPEND LOG FILE is also the log path. The file itself is opened
                    // after the loop, so the append flag is in place whatever the key order.
                    case "APPENDLOGFILE":
                    case "APPEND LOG FILE":
                        this.AppendLogFile = true;
                        logFile = str2;
                        continue;

                    case "LOGFILE":
                    case "LOG FILE":
                        logFile = str2;
                        continue;

                    // The logging type is likewise set before the log stream is created after the
                    // loop.
                    case "LOGGINGTYPE":
                    case "LOGGING TYPE":
                        this.LoggingType = int.Parse(str2);
                        continue;

                    // The user flags record that the pool size came from the connection string.
                    case "MAXPOOLSIZE":
                    case "MAX POOL SIZE":
                        this.ConnectionParams.maxPoolSize = int.Parse(str2);
                        this.ConnectionParams.userMaxPoolSize = true;
                        continue;

                    case "MINPOOLSIZE":
                    case "MIN POOL SIZE":
                        this.ConnectionParams.minPoolSize = int.Parse(str2);
                        this.ConnectionParams.userMinPoolSize = true;
                        continue;

                    case "MULTIPLEACTIVERESULTSETS":
                        throw new ArgumentException("Unsupported MULTIPLEACTIVERESULTSETS.");

                    // Only DBMSSOCN is accepted as a network library.
                    case "NET":
                    case "NETWORK LIBRARY":
                        if (!str2.ToUpper().Equals("DBMSSOCN"))
                        {
                            throw new ArgumentException("Unsupported network library.");
                        }
                        continue;

                    case "PACKETSIZE":
                    case "PACKET SIZE":
                        this.ConnectionParams.packetSize = int.Parse(str2);
                        continue;

                    case "PASSWORD":
                    case "PWD":
                        this.ConnectionParams.password = str2;
                        continue;

                    case "POOLING":
                    {
                        string str9 = str2.ToUpper();
                        ConnectionParameters params3 = this.ConnectionParams;
                        if (str9.Equals("FALSE") || str9.Equals("NO"))
                        {
                            flag9 = false;
                        }
                        else
                        {
                            flag9 = true;
                        }
                        params3.pooling = flag9;
                        continue;
                    }
                    case "PINGCP":
                    {
                        string str10 = str2.ToUpper();
                        ConnectionParameters params4 = this.ConnectionParams;
                        if (str10.Equals("FALSE") || str10.Equals("NO"))
                        {
                            num3 = 0;
                        }
                        else
                        {
                            num3 = 1;
                        }
                        params4.ping = 1 == num3;
                        continue;
                    }
                    case "PORT":
                        this.ConnectionParams.port = int.Parse(str2);
                        continue;

                    case "RECEIVE TIMEOUT":
                    case "RECEIVETIMEOUT":
                        this.ConnectionParams.receiveTimeout = int.Parse(str2);
                        continue;

                    case "SORCVBUF":
                    case "SO_RCVBUF":
                    case "SO RCVBUF":
                        this.ConnectionParams.soRcvBuf = int.Parse(str2);
                        continue;

                    case "SOSNDBUF":
                    case "SO_SNDBUF":
                    case "SO SNDBUF":
                        this.ConnectionParams.soSndBuf = int.Parse(str2);
                        continue;

                    case "STREAMPREFETCH":
                    case "STREAM PREFETCH":
                        this.ConnectionParams.streamPrefetchSize = int.Parse(str2);
                        continue;

                    case "TCPNODELAY":
                    case "TCP_NODELAY":
                    case "TCP NODELAY":
                    {
                        string str11 = str2.ToUpper();
                        ConnectionParameters params5 = this.ConnectionParams;
                        if (str11.Equals("FALSE") || str11.Equals("NO"))
                        {
                            num4 = 0;
                        }
                        else
                        {
                            num4 = 1;
                        }
                        params5.tcpNoDelay = 1 == num4;
                        continue;
                    }
                    // READUNCOMMITTED and READCOMMITTED match the enum names, READVERIFIED or 32
                    // select 0x20, and any other text falls back to ReadCommitted.
                    case "ISOLATIONLEVEL":
                    case "TRANSACTIONISOLATIONLEVEL":
                    case "TRANSACTION ISOLATION LEVEL":
                        if (str2 != null)
                        {
                            string str12 = str2.ToUpper();
                            if (str12.Equals(IsolationLevel.ReadUncommitted.ToString().ToUpper()))
                            {
                                this.ConnectionParams.isolationLevel = IsolationLevel.ReadUncommitted;
                            }
                            else if (str12.Equals(IsolationLevel.ReadCommitted.ToString().ToUpper()))
                            {
                                this.ConnectionParams.isolationLevel = IsolationLevel.ReadCommitted;
                            }
                            else if (!str12.Equals("READVERIFIED") && !str12.Equals("32"))
                            {
                                this.ConnectionParams.isolationLevel = IsolationLevel.ReadCommitted;
                            }
                            else
                            {
                                this.ConnectionParams.isolationLevel = (IsolationLevel) 0x20;
                            }
                        }
                        continue;

                    case "UID":
                    case "USER":
                    case "USERNAME":
                    case "USER ID":
                        this.ConnectionParams.user = str2;
                        continue;

                    case "WSID":
                    case "WORKSTATIONID":
                    case "WORKSTATION ID":
                        this.ConnectionParams.workstationID = str2;
                        continue;

                    // Unknown keys are removed so they do not appear in the normalized connection
                    // string.
                    default:
                        parameters.Remove(str3);
                        continue;
                }
            }
            // These checks need every key first: the pool bounds, no pooling for SPCHOST, and the
            // log file.
            if (this.ConnectionParams.minPoolSize > this.ConnectionParams.maxPoolSize)
            {
                throw new CacheException(new CacheError("General Error, MinimumPoolSize must be < MaximumPoolSize! ", "S1000", 460), this);
            }
            if (this.ConnectionParams.host.Equals("SPCHOST"))
            {
                this.ConnectionParams.pooling = false;
            }
            if (logFile != null)
            {
                this.LogFile = logFile;
            }
            // Without a log file in the string, the CacheProviderTrace variable set to 1, TRUE or
            // YES turns tracing on. The file is CacheProviderTraceFile, or CacheProvider.log in
            // the current directory, with "." and the process ID appended when CacheProviderPID is
            // also set. For process 1234 without a trace-file variable, that is "<current
            // dir>\CacheProvider.log.1234".
            if (this.ConnectionParams.logFile == null)
            {
                string str13 = Environment.GetEnvironmentVariable("CacheProviderTrace");
                if ((str13 != null) && (str13.Equals("1") || (str13.ToUpper().Equals("TRUE") || str13.ToUpper().Equals("YES"))))
                {
                    string str14;
                    string str15 = Environment.GetEnvironmentVariable("CacheProviderPID");
                    if ((str15 != null) && (str15.Equals("1") || (str15.ToUpper().Equals("TRUE") || str15.ToUpper().Equals("YES"))))
                    {
                        str14 = Process.GetCurrentProcess().Id.ToString();
                    }
                    else
                    {
                        str14 = null;
                    }
                    string path = Environment.GetEnvironmentVariable("CacheProviderTraceFile");
                    if (path == null)
                    {
                        if (str14 != null)
                        {
                            path = Environment.CurrentDirectory + @"\" + "CacheProvider.log." + str14;
                        }
                        else
                        {
                            path = Environment.CurrentDirectory + @"\" + "CacheProvider.log";
                        }
                    }
                    else if (str14 != null)
                    {
                        path = path + "." + str14;
                    }
                    this.ConnectionParams.logFile = new LogFileStream(path, this.GetHashCode(), this.ConnectionParams.appendLogFile, this.ConnectionParams.logfileType);
                }
            }
        }

        /// <summary>
        /// Writes each remaining key as "KEY = value;" with its first value. Since the parser
        /// replaces values, each key has only one.
        /// </summary>
        private string NormalizeConnectionString(NameValueCollection parameters)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < parameters.Count; i++)
            {
                builder.Append(parameters.GetKey(i) + " = " + parameters.GetValues(i)[0] + ";");
            }
            return builder.ToString();
        }

        /// <summary>
        /// Key used to find pooled connections. At security level 0 it joins the upper-cased host,
        /// port, namespace, user and password: host "db", port 100, namespace USER, user u and
        /// password p give "DB100USERup". Any other level gives "1DB100USERSSL", leaving the
        /// credentials out.
        /// </summary>
        private string createConnectionKeyString()
        {
            if (0 == this.ConnectionParams.securityLevel)
            {
                return (this.ConnectionParams.host.ToUpper() + this.ConnectionParams.port.ToString() + this.ConnectionParams.Namespace.ToString() + this.ConnectionParams.user.ToString() + this.ConnectionParams.password.ToString());
            }
            return ("1" + this.ConnectionParams.host.ToUpper() + this.ConnectionParams.port.ToString() + this.ConnectionParams.Namespace.ToString() + "SSL");
        }

        public bool AllowUnboundParameters { get; set; }

        /// <summary>
        /// When set, Open marks the connection Open without creating a device or logging in.
        /// </summary>
        internal bool IsGateway { get; set; }

        /// <summary>
        /// Set by OpenInternal from CachePoolManager.GetConnection and cleared by Close. It decides
        /// whether Close returns the connection to the pool or sends DISCONNECT.
        /// </summary>
        internal bool InPool { get; private set; }

        /// <summary>
        /// Static, so it applies to every connection, and each constructor sets it back to false.
        /// </summary>
        public static bool IgnoreNull { get; set; }

        /// <summary>
        /// Both properties fetch the cache from CachePoolManager on first use and expect
        /// GetPreparseCache to assign preparseCache for this connection.
        /// </summary>
        public int PreparseCacheCount
        {
            get
            {
                if (this.preparseCache == null)
                {
                    CachePoolManager.GetPreparseCache(this);
                }
                return this.preparseCache.Count;
            }
        }

        internal Hashtable PreparseCache
        {
            get
            {
                if (this.preparseCache == null)
                {
                    CachePoolManager.GetPreparseCache(this);
                }
                return this.preparseCache;
            }
        }

        public virtual bool ServerUnicode
        {
            get
            {
                return this.ConnectionInfo.isUnicodeServer;
            }
        }

        /// <summary>
        /// Unicode servers use the shared UTF-16 encoding, and others use the encoding Login
        /// derived from the server locale.
        /// </summary>
        public virtual Encoding ServerEncoding
        {
            get
            {
                if (this.ServerUnicode)
                {
                    return unicodeServerEncoding;
                }
                return this.ConnectionInfo.serverLocale;
            }
        }

        public virtual string ServerLocaleString
        {
            get
            {
                return this.ConnectionInfo.serverLocaleString;
            }
        }

        public virtual string CacheJobID
        {
            get
            {
                if (this.IsClosed)
                {
                    throw new CacheException(new CacheError("Connection not open", "08003"), this);
                }
                return this.ConnectionInfo.cacheJobID;
            }
        }

        /// <summary>
        /// Set by Login; the job ID is also copied to the log stream's JobID.
        /// </summary>
        internal string CacheJob
        {
            set
            {
                this.ConnectionInfo.cacheJobID = value;
                if (this.ConnectionParams.logFile != null)
                {
                    this.ConnectionParams.logFile.JobID = value;
                }
            }
        }

        /// <summary>
        /// Parses the part of the job ID before the first ':', so "1234:5" gives 1234. Text that
        /// does not parse gives 0, not -1, because TryParse writes 0 on failure.
        /// </summary>
        public virtual long CacheJobNumber
        {
            get
            {
                if (this.IsClosed)
                {
                    throw new CacheException(new CacheError("Connection not open", "08003"), this);
                }
                long result = -1L;
                long.TryParse(this.ConnectionInfo.cacheJobID.Split(new char[] { ':' })[0], out result);
                return result;
            }
        }

        /// <summary>
        /// The setter is case-insensitive, and null, empty and unknown names all select 0 (cache).
        /// The getter throws for any stored code other than 0, 1 or 2.
        /// </summary>
        public string SQLDialect
        {
            get
            {
                switch (this.ConnectionParams.sqlDialect)
                {
                    case 0:
                        return "cache";

                    case 1:
                        return "mssql";

                    case 2:
                        return "sybase";

                    default:
                        throw new CacheException("Invalid sqlDialect: " + this.ConnectionParams.sqlDialect.ToString(), this);
                }
            }
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    switch (value.ToUpper())
                    {
                        case "CACHE":
                            this.ConnectionParams.sqlDialect = 0;
                            return;

                        case "MSSQL":
                            this.ConnectionParams.sqlDialect = 1;
                            return;

                        case "SYBASE":
                            this.ConnectionParams.sqlDialect = 2;
                            return;
                    }
                    this.ConnectionParams.sqlDialect = 0;
                }
                else
                {
                    this.ConnectionParams.sqlDialect = 0;
                }
            }
        }

        public string MetaDataFormat
        {
            get
            {
                switch (this.ConnectionParams.metadataformat)
                {
                    case 1:
                        return "mssql";

                    case 2:
                        return "odbc2";

                    case 3:
                        return "odbc3";

                    default:
                        throw new CacheException("Invalid MetaDataFormat: " + this.ConnectionParams.metadataformat.ToString(), this);
                }
            }
            // "2", "TWO" or "ODBC2" select 2, and "3", "THREE" or "ODBC3" select 3. Any other
            // non-empty text, such as "mssql" or "1", selects 1, while null or empty selects 2.
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    switch (value.ToUpper())
                    {
                        case "2":
                        case "TWO":
                        case "ODBC2":
                            this.ConnectionParams.metadataformat = 2;
                            return;

                        case "3":
                        case "THREE":
                        case "ODBC3":
                            this.ConnectionParams.metadataformat = 3;
                            return;
                    }
                    this.ConnectionParams.metadataformat = 1;
                }
                else
                {
                    this.ConnectionParams.metadataformat = 2;
                }
            }
        }

        public string Options
        {
            get
            {
                switch (this.ConnectionParams.option)
                {
                    case 1:
                        return "403";

                    case 2:
                        return "future Use";
                }
                return "0";
            }
            // "403" selects 1 and "FUTURE USE" selects 2, case-insensitively. Anything else gives
            // 0, which the getter reports as "0".
            set
            {
                if ((value != null) && (value != string.Empty))
                {
                    switch (value.ToUpper())
                    {
                        case "403":
                            this.ConnectionParams.option = 1;
                            return;

                        case "FUTURE USE":
                            this.ConnectionParams.option = 2;
                            return;
                    }
                    this.ConnectionParams.option = 0;
                }
                else
                {
                    this.ConnectionParams.option = 0;
                }
            }
        }

        public virtual int ProtocolVersion
        {
            get
            {
                return this.ConnectionInfo.protocolVersion;
            }
        }

        /// <summary>
        /// Hands out the recycled number once, when the protocol is 44 (0x2c) or later and one is
        /// waiting; otherwise the counter advances. Example: counter 7 and recycled 3 give 3, and
        /// then 8 on the next call.
        /// </summary>
        internal int ServerCursorNumber
        {
            get
            {
                int num;
                lock (this)
                {
                    if ((this.ConnectionInfo.protocolVersion >= 0x2c) && (this.recycledServerCursorNumber != -1))
                    {
                        int recycledServerCursorNumber = this.recycledServerCursorNumber;
                        this.recycledServerCursorNumber = -1;
                        return recycledServerCursorNumber;
                    }
                    this.nextServerCursorNumber++;
                    num = this.nextServerCursorNumber;
                }
                return num;
            }
        }

        /// <summary>
        /// Reads and writes go to the device, so while there is no device the getter returns null
        /// and the setter does nothing.
        /// </summary>
        internal ConnectionInformation ConnectionInfo
        {
            get
            {
                if (this.device != null)
                {
                    return this.device.ConnectionInfo;
                }
                return null;
            }
            set
            {
                if (this.device != null)
                {
                    this.device.ConnectionInfo = value;
                }
            }
        }

        internal ConnectionParameters ConnectionParams { get; private set; }

        public override string ConnectionString
        {
            get
            {
                if (this.connectionString == null)
                {
                    return string.Empty;
                }
                return this.connectionString;
            }
            // The value is limited to 1024 (0x400) characters and may be set only while State is
            // Closed; State may turn Open into Broken, which is still refused. The comparison is
            // with the stored normalized form, so setting the original text again parses it again.
            // A change also drops the preparse cache.
            set
            {
                if ((value != null) && (0x400 < value.Length))
                {
                    throw ODC.ConnectionStringTooLong();
                }
                if (this.State != ConnectionState.Closed)
                {
                    throw ADP.OpenConnectionPropertySet("ConnectionString", this.State);
                }
                if (this.connectionString != value)
                {
                    this.ParseConnectionStringInternal(value);
                    this.preparseCache = null;
                }
            }
        }

        internal string ConnectionKeyString
        {
            get
            {
                return this.connectionKeyString;
            }
        }

        /// <summary>
        /// Negative values throw. Values above 2147483 are clamped before the open check, which
        /// refuses any change once the connection is open.
        /// </summary>
        public int ConnectionTimeout
        {
            get
            {
                return this.ConnectionParams.connectionTimeout;
            }
            set
            {
                if (value < 0)
                {
                    throw ODC.NegativeArgument();
                }
                if (value > 2147483)
                {
                    value = 2147483;
                }
                if (this.IsOpen)
                {
                    throw ODC.CantSetPropertyOnOpenConnection();
                }
                this.ConnectionParams.connectionTimeout = value;
            }
        }

        /// <summary>
        /// Namespace and host come from the parsed string, so both are available while the
        /// connection is closed.
        /// </summary>
        public override string Database
        {
            get
            {
                return this.ConnectionParams.Namespace;
            }
        }

        public override string DataSource
        {
            get
            {
                return this.ConnectionParams.host;
            }
        }

        /// <summary>
        /// Empty unless the connection is open.
        /// </summary>
        public string Driver
        {
            get
            {
                if (this.IsOpen)
                {
                    return VersionInfo.CacheProvider;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Tests the Open bit, so Open with Executing or Fetching also counts as open.
        /// </summary>
        internal bool IsOpen
        {
            get
            {
                return (ConnectionState.Open == (this.state & ConnectionState.Open));
            }
        }

        /// <summary>
        /// Exact test against Closed (0), so a Broken connection is neither open nor closed.
        /// </summary>
        internal bool IsClosed
        {
            get
            {
                return (ConnectionState.Closed == this.state);
            }
        }

        /// <summary>
        /// Only log streams created after the change use the new flag. With no ConnectionParams,
        /// the getter reports false.
        /// </summary>
        public bool AppendLogFile
        {
            get
            {
                return ((this.ConnectionParams != null) && this.ConnectionParams.appendLogFile);
            }
            set
            {
                if (this.ConnectionParams != null)
                {
                    this.ConnectionParams.appendLogFile = value;
                }
            }
        }

        public int LoggingType
        {
            get
            {
                if (this.ConnectionParams != null)
                {
                    return (int) this.ConnectionParams.logfileType;
                }
                return 0;
            }
            set
            {
                if (this.ConnectionParams != null)
                {
                    this.ConnectionParams.logfileType = (LogFileStream.LogFileType) value;
                }
            }
        }

        public bool IsLogging
        {
            get
            {
                return this.LogEnable;
            }
        }

        /// <summary>
        /// A null or empty value closes and drops the current stream. With no stream, a new one is
        /// made; with one, a new stream is made only when the full path differs, compared
        /// case-insensitively.
        /// </summary>
        public string LogFile
        {
            get
            {
                if (this.ConnectionParams.logFile != null)
                {
                    return this.ConnectionParams.logFile.Name;
                }
                return null;
            }
            set
            {
                if ((value == null) || value.Equals(string.Empty))
                {
                    if (this.ConnectionParams.logFile != null)
                    {
                        this.ConnectionParams.logFile.close();
                        this.ConnectionParams.logFile = null;
                    }
                }
                else if (this.ConnectionParams.logFile == null)
                {
                    this.ConnectionParams.logFile = new LogFileStream(value, this.GetHashCode(), this.ConnectionParams.appendLogFile, this.ConnectionParams.logfileType);
                }
                else
                {
                    string path;
                    if (value.StartsWith("-"))
                    {
                        path = value.Substring(1);
                    }
                    path = Path.GetFullPath(value);
                    if (this.LogFile.ToUpper() != path.ToUpper())
                    {
                        this.ConnectionParams.logFile = new LogFileStream(path, this.GetHashCode(), this.ConnectionParams.appendLogFile, this.ConnectionParams.logfileType);
                    }
                }
            }
        }

        /// <summary>
        /// False when there is no log stream, and setting it then does nothing.
        /// </summary>
        public bool LogEnable
        {
            get
            {
                return ((this.ConnectionParams.logFile != null) && this.ConnectionParams.logFile.WriteLog);
            }
            set
            {
                if (this.ConnectionParams.logFile != null)
                {
                    this.ConnectionParams.logFile.WriteLog = value;
                }
            }
        }

        /// <summary>
        /// Filled by SetCacheServerVersion during Login.
        /// </summary>
        public int CacheMajorVersion
        {
            get
            {
                return this.ConnectionInfo.serverMajorVersion;
            }
        }

        public int CacheMinorVersion
        {
            get
            {
                return this.ConnectionInfo.serverMinorVersion;
            }
        }

        public int PacketSize
        {
            get
            {
                return this.ConnectionParams.packetSize;
            }
        }

        public int Port
        {
            get
            {
                return this.ConnectionParams.port;
            }
        }

        public string User
        {
            get
            {
                return this.ConnectionParams.user;
            }
        }

        /// <summary>
        /// Throws unless open, and returns the dotted four-part version built by
        /// SetCacheServerVersion.
        /// </summary>
        public override string ServerVersion
        {
            get
            {
                if (!this.IsOpen)
                {
                    throw ADP.ClosedConnectionError();
                }
                return this.ConnectionInfo.serverVersion;
            }
        }

        /// <summary>
        /// Detects a dead link lazily. When the state is exactly Open and the device is missing or
        /// inactive, the state becomes Broken for good, without a StateChange event. A state with
        /// the Executing or Fetching bit set is not checked.
        /// </summary>
        public override ConnectionState State
        {
            get
            {
                if ((ConnectionState.Open == this.state) && !this.IsConnectionAlive())
                {
                    this.state = ConnectionState.Broken;
                }
                return this.state;
            }
        }

        /// <summary>
        /// The same choice Login sends to the server: the configured workstation ID, or the machine
        /// name when it is empty.
        /// </summary>
        public string WorkstationId
        {
            get
            {
                if ((this.ConnectionParams.workstationID != null) && (this.ConnectionParams.workstationID.Length > 0))
                {
                    return this.ConnectionParams.workstationID;
                }
                return MachineInfo.MachineName;
            }
        }

        /// <summary>
        /// Writes raw bytes straight to the device stream, bypassing outConnMessage; flush is false
        /// only for a header followed by more data. IOException and InvalidOperationException close
        /// the connection without messages and become a CacheException with SQLSTATE 08S01. Other
        /// exceptions propagate unchanged.
        /// </summary>
        internal void writeXEP(byte[] data, int length, bool flush)
        {
            try
            {
                this.device.outputStream.Write(data, 0, length);
                if (flush)
                {
                    this.device.outputStream.Flush();
                }
            }
            catch (Exception exception)
            {
                if ((exception is IOException) || (exception is InvalidOperationException))
                {
                    this.Close(false);
                    throw new CacheException(new CacheError("Communication error: " + exception.Message, "08S01", 0x1cd), this, exception);
                }
                throw;
            }
        }

        /// <summary>
        /// The XEP calls write length + 14 bytes from data, the same 14 that xepWriteHeaderAndSend
        /// writes as a separate header, and log length bytes. This one returns the code from
        /// readHeaderXEP(false). The ones below return raw bytes, nothing, or a list of byte
        /// arrays.
        /// </summary>
        internal int xepCallError(byte[] data, int length)
        {
            this.writeXEP(data, length + 14, true);
            if (this.ConnectionParams.logFile != null)
            {
                this.ConnectionParams.logFile.dump(data, 0, length, 1, null);
            }
            return this.inConnMessage.readHeaderXEP(false);
        }

        internal byte[] xepCallReturn(byte[] data, int length)
        {
            this.writeXEP(data, length + 14, true);
            if (this.ConnectionParams.logFile != null)
            {
                this.ConnectionParams.logFile.dump(data, 0, length, 1, null);
            }
            return this.inConnMessage.readBytesXEP();
        }

        internal void xepCall(byte[] data, int length)
        {
            this.writeXEP(data, length + 14, true);
            if (this.ConnectionParams.logFile != null)
            {
                this.ConnectionParams.logFile.dump(data, 0, length, 1, null);
            }
        }

        /// <summary>
        /// Header and body go out as two writes with a single flush at the end, and the log dump
        /// receives both.
        /// </summary>
        internal void xepWriteHeaderAndSend(byte[] header, byte[] buffer, int bufferLength)
        {
            this.writeXEP(header, 14, false);
            this.writeXEP(buffer, bufferLength, true);
            if (this.ConnectionParams.logFile != null)
            {
                this.ConnectionParams.logFile.dump(buffer, 0, bufferLength, 1, header);
            }
        }

        internal List<byte[]> xepCallReturnListByteArrays(byte[] data, int length)
        {
            this.writeXEP(data, length + 14, true);
            if (this.ConnectionParams.logFile != null)
            {
                this.ConnectionParams.logFile.dump(data, 0, length, 1, null);
            }
            return this.inConnMessage.readListofByteArraysXEP2();
        }

        internal int xepReadHeader(bool b)
        {
            return this.inConnMessage.readHeaderXEP(b);
        }

        /// <summary>
        /// The same license IP that Login sends to the server.
        /// </summary>
        internal string getHostAddress()
        {
            return this.device.GetLicenseIP;
        }

        internal DbProviderFactory ProviderFactory
        {
            get
            {
                return this.DbProviderFactory;
            }
        }

        /// <summary>
        /// Every connection reports the single CacheFactory.Instance.
        /// </summary>
        protected override DbProviderFactory DbProviderFactory
        {
            get
            {
                return CacheFactory.Instance;
            }
        }
    }
}
