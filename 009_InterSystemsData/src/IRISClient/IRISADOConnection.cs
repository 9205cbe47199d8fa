/*
 * Implements an ADO.NET connection that talks to the database server through framed request/reply
 * messages. Each exchange writes a two-byte code with writeHeader on outConnMessage, sends it
 * tagged with messageCount.Count and reads the reply header from inConnMessage, all inside
 * lock(messageCount) so that only one exchange uses the wire at a time. Open runs OpenInternal (a
 * pooled connection or a new TCP device) and then Login (handshake, connect, optional switch to
 * shared memory). Close either resets the session and hands it back to the pool or closes the
 * device. The connection string is parsed into ConnectionParams, rewritten in normalized form and
 * condensed into a key string, while the oref registries map server object references to .NET
 * objects and queue released orefs.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing.Design;
using System.Security;
using System.Threading;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.Common;
using InterSystems.Data.IRISClient.List;
using InterSystems.Data.IRISClient.Gateway;
using System.Diagnostics;
using System.Reflection;
using System.Security.Authentication;

using DBType = InterSystems.Data.IRISClient.List.DBList;


namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Represents an open connection to a InterSystems IRIS data source
    /// </summary>
    /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection"]/*' />
    public class IRISADOConnection : DbConnection, ICloneable, IDbConnection
    {
        //
        // IRIS Communication Constants
        //
        public static int CLOSED_PROXY_UPDATE_THRESHOLD = 100;

        /// <summary>
        /// Code sent by registry_map_object_to_oref to ask the server for an oref for a new .NET
        /// object; the reply is the oref or the string "error" followed by a message.
        /// </summary>
        private static byte[] MESSAGE_DOTNET_OBJECT_CREATED = { (byte)'Y', (byte)'9' };

        /// <summary>
        /// One Gateway per thread: GetGateway creates it lazily, IsGatewayDefined checks only the
        /// calling thread, and Close disposes the holder and replaces it with a new one.
        /// </summary>
        private ThreadLocal<Gateway.Gateway> Gateways;

        private readonly object fetchLock = new object();

        /// <summary>
        /// Strong map from oref to the .NET object registered for it. Lookups by object walk the
        /// entries with reference equality, so their cost grows with the map.
        /// </summary>
        private Dictionary<string,object> registry_oref_to_object = new Dictionary<string,object>();
        /// <summary>
        /// Type recorded for each oref alongside the object entry;
        /// registry_NetRemoteObject_IRISObject_get_oref_from_object requires it to match before
        /// returning an oref.
        /// </summary>
        private Dictionary<string, Type> registry_oref_to_type = new Dictionary<string, Type>();
        /// <summary>
        /// Weak references to IRISObject proxies keyed by oref. A ConcurrentDictionary is used here
        /// because registry_map_oref_to_object polls it while another thread may be adding or
        /// removing an entry.
        /// </summary>
        private ConcurrentDictionary<string, WeakReference> registry_oref_to_irisobject = new ConcurrentDictionary<string, WeakReference>();
        /// <summary>
        /// Orefs waiting to be reported as released. Every writer and reader locks the list itself,
        /// and GetClosedIrisObjects drains it in one step.
        /// </summary>
        public List<string> registry_closed_IRISObject = new List<string>();

        internal Hashtable onDestructRegistry;

        /// <summary>
        /// Number of unowned cached prepares at which addCachedPrepare calls updateCache.
        /// StatementMaxCacheSize changes this value and ITEMS_TO_REMOVE together.
        /// </summary>
        internal int MAX_CACHE_SIZE = 500;
        /// <summary>
        /// Upper bound on entries evicted in one pass, shared by updateCache and addPreparseCache.
        /// StatementMaxCacheSize sets it to a fifth of the cache size, so 500 gives 100.
        /// </summary>
        private int ITEMS_TO_REMOVE = 100;

        /// <summary>
        /// Sent as a two-byte integer in the handshake. Login then checks the version the server
        /// returns and rejects anything below 57.
        /// </summary>
        internal const int PROTOCOL_VERSION = 69;

        /// <summary>
        /// Two-byte message codes: writeHeader puts one at the front of a request to select the
        /// server operation. Login sends HANDSHAKE first and CONNECT second, and the server's reply
        /// to each is read before going on.
        /// </summary>
        internal static readonly byte[] HANDSHAKE = { (byte)'H', (byte)'S' };
        internal static readonly byte[] CONNECT = { (byte)'C', (byte)'N' };
        internal static readonly byte[] DISCONNECT = { (byte)'D', (byte)'C' };

        internal static readonly byte[] PREPARE = { (byte)'P', (byte)'P' };
        internal static readonly byte[] DIRECT_UPDATE = { (byte)'D', (byte)'U' };
        internal static readonly byte[] DIRECT_QUERY = { (byte)'D', (byte)'Q' };
        internal static readonly byte[] DIRECT_STORED_PROCEDURE = { (byte)'D', (byte)'S' };

        internal static readonly byte[] PREPARE_DIALECT = { (byte)'P', (byte)'D' };
        internal static readonly byte[] DIRECT_EXECUTE_DIALECT = { (byte)'D', (byte)'D' };
        internal static readonly byte[] DIRECT_EXECUTE_DIALECT_WITH_PARAM = { (byte)'D', (byte)'P' };

        internal static readonly byte[] PREPARED_UPDATE_EXECUTE = { (byte)'P', (byte)'U' };
        internal static readonly byte[] PREPARED_QUERY_EXECUTE = { (byte)'P', (byte)'Q' };
        internal static readonly byte[] FETCH_DATA = { (byte)'F', (byte)'D' };
        internal static readonly byte[] CLOSE_CURSOR = { (byte)'C', (byte)'C' };

        internal static readonly byte[] PREPARE_STORED_PROCEDURE = { (byte)'S', (byte)'P' };
        internal static readonly byte[] STORED_PROCEDURE_UPDATE_EXECUTE = { (byte)'S', (byte)'U' };
        internal static readonly byte[] STORED_PROCEDURE_QUERY_EXECUTE = { (byte)'S', (byte)'Q' };
        internal static readonly byte[] STORED_PROCEDURE_FETCH_DATA = { (byte)'S', (byte)'F' };

        internal static readonly byte[] EXECUTE_MULTIPLE_RESULT_SETS = { (byte)'M', (byte)'S' };
        internal static readonly byte[] MULTIPLE_RESULT_SETS_FETCH_DATA = { (byte)'M', (byte)'D' };
        internal static readonly byte[] GET_MORE_RESULTS = { (byte)'M', (byte)'R' };

        internal static readonly byte[] GET_STREAM_SIZE = { (byte)'S', (byte)'S' };
        internal static readonly byte[] RETRIEVE_STREAM = { (byte)'R', (byte)'S' };
        internal static readonly byte[] OPEN_STREAM = { (byte)'O', (byte)'S' };
        internal static readonly byte[] READ_STREAM = { (byte)'J', (byte)'S' };
        internal static readonly byte[] READ_STREAM_ODBC = { (byte)'A', (byte)'S' };
        internal static readonly byte[] STORE_BINARY_STREAM = { (byte)'S', (byte)'B' };
        internal static readonly byte[] STORE_CHARACTER_STREAM = { (byte)'S', (byte)'M' };
        internal static readonly byte[] STREAM_GET_BYTES = { (byte)'G', (byte)'B' };
        internal static readonly byte[] STREAM_SET_BYTES = { (byte)'S', (byte)'Z' };
        internal static readonly byte[] STREAM_TRUNCATE = { (byte)'S', (byte)'X' };
        internal static readonly byte[] STREAM_GET_POSITION = { (byte)'G', (byte)'P' };
        internal static readonly byte[] CLOSE_STREAM = { (byte)'C', (byte)'S' };

        internal static readonly byte[] GET_CACHE_RESULT_SET_OBJECT = { (byte)'F', (byte)'R' };
        internal static readonly byte[] GET_STRUCT_OBJECT = { (byte)'F', (byte)'S' };

        /// <summary>
        /// COMMIT and ROLLBACK each expect a reply whose code is 0; IN_TRANSACTION's reply code is
        /// returned as the transaction level; AUTOCOMMIT_ON and AUTOCOMMIT_OFF are sent without
        /// reading any reply.
        /// </summary>
        internal static readonly byte[] COMMIT = { (byte)'T', (byte)'C' };
        internal static readonly byte[] ROLLBACK = { (byte)'T', (byte)'R' };
        internal static readonly byte[] READ_COMMITTED = { (byte)'R', (byte)'C' };
        internal static readonly byte[] READ_UNCOMMITTED = { (byte)'R', (byte)'U' };
        /// <summary>
        /// Sent with one integer: 0 asks for the current level, any other value comes from
        /// ConnectionParameters.getIRISIsolationLevel. Either way the reply carries the level the
        /// server now holds.
        /// </summary>
        internal static readonly byte[] ISOLATION_LEVEL = { (byte)'I', (byte)'L' };
        internal static readonly byte[] AUTOCOMMIT_OFF = { (byte)'A', (byte)'F' };
        internal static readonly byte[] AUTOCOMMIT_ON = { (byte)'A', (byte)'N' };
        internal static readonly byte[] TOGGLE_SYNCHRONOUS_COMMIT = { (byte)'T', (byte)'S' };
        internal static readonly byte[] GET_AUTO_GENERATED_KEYS = { (byte)'G', (byte)'G' };
        internal static readonly byte[] IN_TRANSACTION = { (byte)'I', (byte)'T' };

        /// <summary>
        /// Catalog codes of the kind executeCatalogQuery takes as its first argument, followed on
        /// the wire by a count and up to four string arguments.
        /// </summary>
        internal static readonly byte[] JDBC_BESTROWID = { (byte)'B', (byte)'R' };
        internal static readonly byte[] JDBC_CATALOGS = { (byte)'C', (byte)'A' };
        internal static readonly byte[] JDBC_COLUMNPRIV = { (byte)'C', (byte)'P' };
        internal static readonly byte[] JDBC_COLUMNS = { (byte)'C', (byte)'O' };
        internal static readonly byte[] JDBC_CROSSREFERENCE = { (byte)'C', (byte)'R' };
        internal static readonly byte[] JDBC_EXPORTEDKEYS = { (byte)'E', (byte)'K' };
        internal static readonly byte[] JDBC_IMPORTEDKEYS = { (byte)'I', (byte)'K' };
        internal static readonly byte[] JDBC_INDEXINFO = { (byte)'I', (byte)'I' };
        internal static readonly byte[] JDBC_PRIMARYKEYS = { (byte)'P', (byte)'K' };
        internal static readonly byte[] JDBC_PROCEDURECOL = { (byte)'P', (byte)'C' };
        internal static readonly byte[] JDBC_PROCEDURES = { (byte)'P', (byte)'R' };
        internal static readonly byte[] JDBC_SCHEMAS = { (byte)'S', (byte)'C' };
        internal static readonly byte[] JDBC_TABLEPRIV = { (byte)'T', (byte)'P' };
        internal static readonly byte[] JDBC_TABLES = { (byte)'T', (byte)'A' };
        internal static readonly byte[] JDBC_TABLETYPES = { (byte)'T', (byte)'T' };
        internal static readonly byte[] JDBC_TYPEINFO = { (byte)'T', (byte)'I' };
        internal static readonly byte[] JDBC_VERSIONCOL = { (byte)'V', (byte)'C' };

        /// <summary>
        /// Lower-case catalog codes, passed to executeCatalogQuery the same way as the upper-case
        /// group above.
        /// </summary>
        internal static readonly byte[] ODBC_BESTROWID = { (byte)'b', (byte)'r' };
        internal static readonly byte[] ODBC_CATALOGS = { (byte)'c', (byte)'a' };
        internal static readonly byte[] ODBC_COLUMNPRIV = { (byte)'c', (byte)'p' };
        internal static readonly byte[] ODBC_COLUMNS_35 = { (byte)'c', (byte)'3' };
        internal static readonly byte[] ODBC_CROSSREFERENCE_35 = { (byte)'r', (byte)'3' };
        internal static readonly byte[] ODBC_EXPORTEDKEYS_35 = { (byte)'e', (byte)'3' };
        internal static readonly byte[] ODBC_IMPORTEDKEYS_35 = { (byte)'i', (byte)'3' };
        internal static readonly byte[] ODBC_PROCEDURECOL_35 = { (byte)'p', (byte)'3' };
        internal static readonly byte[] ODBC_TYPEINFO_35 = { (byte)'t', (byte)'3' };
        internal static readonly byte[] ODBC_COLUMNS = { (byte)'c', (byte)'o' };
        internal static readonly byte[] ODBC_CROSSREFERENCE = { (byte)'c', (byte)'r' };
        internal static readonly byte[] ODBC_EXPORTEDKEYS = { (byte)'e', (byte)'k' };
        internal static readonly byte[] ODBC_IMPORTEDKEYS = { (byte)'i', (byte)'k' };
        internal static readonly byte[] ODBC_INDEXINFO = { (byte)'i', (byte)'i' };
        internal static readonly byte[] ODBC_PRIMARYKEYS = { (byte)'p', (byte)'k' };
        internal static readonly byte[] ODBC_PROCEDURECOL = { (byte)'p', (byte)'c' };
        internal static readonly byte[] ODBC_PROCEDURES = { (byte)'p', (byte)'r' };
        internal static readonly byte[] ODBC_SCHEMAS = { (byte)'s', (byte)'c' };
        internal static readonly byte[] ODBC_STATISTICS = { (byte)'s', (byte)'t' };
        internal static readonly byte[] ODBC_TABLEPRIV = { (byte)'t', (byte)'p' };
        internal static readonly byte[] ODBC_TABLES = { (byte)'t', (byte)'a' };
        internal static readonly byte[] ODBC_TABLETYPES = { (byte)'t', (byte)'t' };
        internal static readonly byte[] ODBC_TYPEINFO = { (byte)'t', (byte)'i' };
        internal static readonly byte[] ODBC_VERSIONCOL = { (byte)'v', (byte)'c' };

        internal static readonly byte[] JDBC_UDTS = { (byte)'U', (byte)'T' };
        internal static readonly byte[] JDBC_SUPER_TYPES = { (byte)'S', (byte)'Y' };
        internal static readonly byte[] JDBC_SUPER_TABLES = { (byte)'S', (byte)'L' };
        internal static readonly byte[] JDBC_GET_ATTRIBUTES = { (byte)'A', (byte)'T' };
        internal static readonly byte[] JDBC_GET_FUNCTION_COLUMNS = { (byte)'F', (byte)'C' };
        internal static readonly byte[] JDBC_GET_FUNCTIONS = { (byte)'F', (byte)'N' };
        internal static readonly byte[] JDBC_CLIENT_INFO_PROPERTIES = { (byte)'C', (byte)'F' };
        internal static readonly byte[] SET_CLIENT_INFO_PROPERTIES = { (byte)'C', (byte)'G' };

        internal static readonly byte[] XA_START = { (byte)'X', (byte)'S' };
        internal static readonly byte[] XA_END = { (byte)'X', (byte)'E' };
        internal static readonly byte[] XA_FORGET = { (byte)'X', (byte)'F' };
        internal static readonly byte[] XA_PREPARE = { (byte)'X', (byte)'P' };
        internal static readonly byte[] XA_COMMIT = { (byte)'X', (byte)'C' };
        internal static readonly byte[] XA_ROLLBACK = { (byte)'X', (byte)'R' };
        internal static readonly byte[] XA_RECOVER = { (byte)'X', (byte)'V' };

        internal static readonly byte[] EXECUTE_STATIC_CURSOR = { (byte)'E', (byte)'X' };
        internal static readonly byte[] DIRECT_STATIC_CURSOR = { (byte)'D', (byte)'X' };
        internal static readonly byte[] FETCH_STATIC_CURSOR = { (byte)'F', (byte)'X' };
        /// <summary>
        /// Followed by a count and that many server cursor numbers to release. clearCache sends a
        /// count of 0 with no numbers after it.
        /// </summary>
        internal static readonly byte[] UPDATE_CACHE = { (byte)'U', (byte)'C' };
        /// <summary>
        /// Sent by ResetConnection with two integer arguments and no reply read afterwards.
        /// </summary>
        internal static readonly byte[] RESET_CONNECTION = { (byte)'R', (byte)'N' };
        /// <summary>
        /// Sent by GetServerError with the failing code; the reply holds the server's message text
        /// for that code.
        /// </summary>
        internal static readonly byte[] GET_SERVER_ERROR = { (byte)'O', (byte)'E' };
        internal static readonly byte[] EXECUTE_STATEMENT_BATCH = { (byte)'E', (byte)'B' };
        internal static readonly byte[] CLOSE_STATEMENT = { (byte)'C', (byte)'U' };

        //
        // IRISClient Quick Operations Constants
        //
        internal static readonly byte[] QUICK_LOAD = { (byte)'Q', (byte)'L' };
        internal static readonly byte[] QUICK_CHILD_TABLE_LOAD = { (byte)'Q', (byte)'Z' };
        internal static readonly byte[] QUICK_CHILD_TABLE_CREATE = { (byte)'Q', (byte)'X' };
        internal static readonly byte[] QUICK_CHILD_TABLE_REMOVE = { (byte)'Q', (byte)'K' };
        internal static readonly byte[] QUICK_STORE = { (byte)'Q', (byte)'S' };
        internal static readonly byte[] QUICK_CREATE = { (byte)'Q', (byte)'C' };
        internal static readonly byte[] QUICK_REMOVE = { (byte)'Q', (byte)'R' };
        internal static readonly byte[] QUICK_FIND_ROWID_BY_PK = { (byte)'Q', (byte)'1' };
        internal static readonly byte[] QUICK_FIND_ROWID_BY_CONSTRAINT = { (byte)'Q', (byte)'2' };
        internal static readonly byte[] QUICK_FIND_PK_BY_CONSTRAINT = { (byte)'Q', (byte)'3' };
        internal static readonly byte[] QUICK_REMOVE_BY_PK = { (byte)'Q', (byte)'4' };
        internal static readonly byte[] QUICK_CREATE_BY_PK = { (byte)'Q', (byte)'5' };
        internal static readonly byte[] QUICK_STORE_BY_PK = { (byte)'Q', (byte)'6' };
        internal static readonly byte[] QUICK_LOAD_BY_PK = { (byte)'Q', (byte)'7' };
        internal static readonly byte[] QUICK_CHILD_TABLE_REMOVE_BY_PK = { (byte)'Q', (byte)'8' };
        internal static readonly byte[] QUICK_CHILD_TABLE_CREATE_BY_PK = { (byte)'Q', (byte)'9' };
        internal static readonly byte[] QUICK_CHILD_TABLE_LOAD_BY_PK = { (byte)'Q', (byte)'A' };
        internal static readonly byte[] QUICK_GET_CHILDREN_PKS = { (byte)'Q', (byte)'B' };
        internal static readonly byte[] QUICK_GET_CHILDREN_PKS_BY_PK = { (byte)'Q', (byte)'D' };
        internal static readonly byte[] QUICK_FIND_PK_BY_ROWID = { (byte)'Q', (byte)'E' };
        internal static readonly byte[] QUICK_BULK_LOAD = { (byte)'Q', (byte)'M' };
        internal static readonly byte[] QUICK_BULK_CREATE = { (byte)'Q', (byte)'N' };
        internal static readonly byte[] QUICK_BULK_STORE = { (byte)'Q', (byte)'O' };
        internal static readonly byte[] QUICK_BULK_SAVE_BY_PK = { (byte)'Q', (byte)'W' };
        internal static readonly byte[] QUICK_QUERY = { (byte)'Q', (byte)'Q' };
        internal static readonly byte[] QUICK_JPA_FLUSH = { (byte)'Q', (byte)'F' };


        //
        // IRISClient Cache Management Constants
        //
        internal static readonly byte[] GET_CACHE_INFO = { (byte)'C', (byte)'I' };
        /// <summary>
        /// Round trip with no arguments, used by the ping overloads to test the link and to time
        /// it.
        /// </summary>
        internal static readonly byte[] PING = { (byte)'P', (byte)'G' };
        internal static readonly byte[] PING_TWO = { (byte)'P', (byte)'2' };
        /// <summary>
        /// Two-factor codes: IS_TWO_FACTOR_ENABLED's reply carries a boolean, SEND_TWO_FACTOR_TOKEN
        /// carries the token name and needs protocol version 48 or later.
        /// </summary>
        internal static readonly byte[] IS_TWO_FACTOR_ENABLED = { (byte)'2', (byte)'E' };
        internal static readonly byte[] SEND_TWO_FACTOR_TOKEN = { (byte)'2', (byte)'F' };
        /// <summary>
        /// Carries ConnectionParams.streamPrefetchSize and is sent at the end of Login only when
        /// that size is positive.
        /// </summary>
        internal static readonly byte[] STREAM_SET_PREFETCH_SIZE = { (byte)'S', (byte)'N' };
        internal static readonly byte[] EXTERNAL_INTERUPT = { (byte)'E', (byte)'I' };
        /// <summary>
        /// Sent by GetNamespaceList with cursor number 0 and the user and password, on a device
        /// that has not been through Login.
        /// </summary>
        internal static readonly byte[] GET_NAMESPACES_MSG = { (byte)'C', (byte)'I' };

        //
        // IRISClient Gateway Constants
        //
        internal static readonly byte[] GATEWAY_INIT = { (byte)'G', (byte)'I' };

        /// <summary>
        /// Values passed as allowError to readHeader and processError. processError compares them
        /// by equality, so each one, the combined value included, acts as a distinct marker rather
        /// than a mask whose bits are tested.
        /// </summary>
        private const int ALLOW_ERROR_0 = 0;
        private const int ALLOW_ERROR_100 = 100;
        private const int ALLOW_ERROR_403 = 403;
        private const int ALLOW_ERROR_404 = 404;
        private const int ALLOW_ERRORS_100_AND_404 = 504; // 504 = 100 | 404
        private const int ALLOW_ERROR_418 = 418;

        /// <summary>
        /// Numeric dialect codes stored in ConnectionParams.sqlDialect; the SQLDialect property
        /// maps them to and from their names.
        /// </summary>
        internal const int SQL_DIALECT_DEFAULT = 0;
        internal const int SQL_DIALECT_MSSQL = 1;
        internal const int SQL_DIALECT_SYBASE = 2;

        /// <summary>
        /// Metadata format codes. GetMetaDataFactory replaces METADATA_MSSQL with METADATA_ODBC2
        /// when the server's version is too old for it.
        /// </summary>
        internal const int METADATA_MSSQL = 1;
        internal const int METADATA_ODBC2 = 2;
        internal const int METADATA_ODBC3 = 3;

        /// <summary>
        /// Option codes stored in ConnectionParams.option and exposed as text by the Options
        /// property; any other value reads back as "0".
        /// </summary>
        internal const int OPTION_403 = 1;
        internal const int OPTION_PLACEHOLDER = 2;

        /// <summary>
        /// IsolationLevel value 32 lies outside the enum's named members. The connection string
        /// selects it with "READVERIFIED" or "32".
        /// </summary>
        public const IsolationLevel TRANSACTION_READ_VERIFIED = (IsolationLevel)32;

        /// <summary>
        /// Built once by the static constructor and sent as a list inside every CONNECT message.
        /// </summary>
        internal static IRISListBuilder trakerInfo;
        /// <summary>
        /// Server-side prepared statements keyed by server cursor number. addCachedPrepare fills
        /// it, updateCache evicts from it and clearCache empties it.
        /// </summary>
        internal CachedPrepareCollection cachedPrepares;
        /// <summary>
        /// One-slot store for a cursor number that can be reused. The value -1 means empty, and
        /// ServerCursorNumber hands a stored number out once before it goes back to counting.
        /// </summary>
        internal int recycledServerCursorNumber = -1;
        /// <summary>
        /// Last cursor number given out. ServerCursorNumber advances it under lock(this),
        /// executeCatalogQuery advances it under lock(messageCount), and ResetConnection sets it
        /// back to 0.
        /// </summary>
        internal int nextServerCursorNumber;
        /// <summary>
        /// Serves as the lock for every request/reply exchange, and its Count is the sequence value
        /// attached to each send.
        /// </summary>
        internal MessageCount messageCount;
        internal bool disableOutputRedirect = true;
        /// Preparse Cache: key=sql string ; value=CachedSQL
        internal Hashtable preparseCache;

        /// <summary>
        /// Weak reference to the transaction most recently started. It lets TransactionReset and
        /// SetStateExecuting find that transaction without keeping an abandoned one alive.
        /// </summary>
        internal WeakReference weakTransaction = null;
        /// <summary>
        /// Local copy of the autocommit mode. It is sent as 1 or 2 in CONNECT and GATEWAY_INIT, and
        /// ResetConnection sets it back to true.
        /// </summary>
        private bool autoCommit = true;
        /// <summary>
        /// Built on the first GetSchema call and reused afterwards, after the format downgrade
        /// check in GetMetaDataFactory has run.
        /// </summary>
        internal IRISMetaDataFactory metaDataFactory;
        /// <summary>
        /// UTF-16 little-endian without a byte-order mark, returned by ServerEncoding whenever the
        /// server reported itself as Unicode during Login.
        /// </summary>
        private static Encoding unicodeServerEncoding = new UnicodeEncoding(false, false);

        /// <summary>
        /// Raised by OnInfoMessage after open and close; an exception thrown by a handler is traced
        /// and does not reach the caller.
        /// </summary>
        public event IRISInfoMessageEventHandler InfoMessage;

        public override event StateChangeEventHandler StateChange;

        /// <summary>
        /// Raised after StateChange, and only when the new state is Closed.
        /// </summary>
        internal event StateChangeEventHandler StateClosed;

        //
        // instance proproties and fields
        //

        private string connectionString;
        /// <summary>
        /// Built by createConnectionKeyString from host, port, namespace, user, password and
        /// feature option each time the connection string is parsed.
        /// </summary>
        private string connectionKeyString;

        /// <summary>
        /// Set by SetProperties for loopback hosts and "shm|" descriptors; Login clears it when the
        /// server cannot supply the shared-memory library.
        /// </summary>
        private bool m_bSharedMemory;
        /// <summary>
        /// The "shm|" descriptor, split on '|' in Login; a fifth field of "1" selects blocking I/O
        /// for the shared-memory device.
        /// </summary>
        private string m_sSharedMemoryHost;

        /// <summary>
        /// Raw state. The public State getter can change Open to Broken here when the device is no
        /// longer active.
        /// </summary>
        private ConnectionState state;
        /// <summary>
        /// Message streams created by Login and GetNamespaceList, and set to null when a connection
        /// outside the pool is closed.
        /// </summary>
        internal InStream inConnMessage;
        internal OutStream outConnMessage;
        internal Device m_device;
        /// <summary>
        /// Command whose reader may still have fetch replies in flight; checkOutStandingFetches
        /// drains them before a reset is written.
        /// </summary>
        internal IRISCommand activeFetchStatement;
        /// <summary>
        /// Method found by SetOutputRedirectHandler: a method on the named class that takes a
        /// single string argument.
        /// </summary>
        internal MethodInfo outputRedirectHandler;

        static IRISADOConnection()
        {
            // Built once per process and shared by every connection, so the client description is
            // computed only a single time.
            trakerInfo = setTrakerInfo();
        }

        //
        // Constructors
        //

        /// <include file='doc\OleDbConnection.uex' path='docs/doc[@for="OleDbConnection.OleDbConnection2"]/*' />
        public IRISADOConnection()
        {
            // Every constructor chains here: the instance starts Closed with default parameters,
            // an empty per-thread gateway holder, an empty prepare cache and a new message
            // counter.
            state = ConnectionState.Closed;
            ConnectionParams = new ConnectionParameters();
            // IgnoreNull is static, so this assignment resets it for every connection in the
            // process each time any instance is constructed.
            AllowUnboundParameters = false;
            IgnoreNull = false;
            IsGateway = false;
            InitializationRequiredForXDBC = false;
            Gateways = new ThreadLocal<InterSystems.Data.IRISClient.Gateway.Gateway>();
            InPool = false;
            // Removes the instance from finalization, so the finalizer inherited from Component
            // does not run; cleanup relies on Close or Dispose.
            GC.SuppressFinalize(this);
            cachedPrepares = new CachedPrepareCollection();
            messageCount = new MessageCount();
        }

        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.IRISADOConnection1"]/*' />
        private IRISADOConnection(IRISADOConnection connection) : this()
        {
            // The clone copies the stored strings directly instead of going through the
            // ConnectionString setter, so nothing is parsed again. It takes its own parameters via
            // Copy and starts Closed.
            this.connectionString = connection.connectionString;
            this.connectionKeyString = connection.connectionKeyString;
            this.ConnectionParams = connection.ConnectionParams.Copy();
        }

        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.IRISADOConnection2"]/*' />
        public IRISADOConnection(string connectionString) : this()
        {
            // Going through the property setter parses the string, sets ConnectionParams and
            // builds the key string; a bad value throws here, not at Open.
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Constructor to pass in the connection info
        /// </summary>
        public IRISADOConnection(string host, string port, string nsp, string username, string password) : this()
        {
            // Passing null as logfile leaves the LogFile pair out of the built string.
            ConnectionString = GetConnectionString(host, port, nsp, username, password, null);
        }
        public IRISADOConnection(string host, string port, string nsp, string username, string password, string logfile) : this()
        {
            ConnectionString = GetConnectionString(host, port, nsp, username, password, logfile);
        }

        /// <summary>
        /// Builds a connection string out of the parameters passed in
        /// </summary>
        /// <param name="logfile">no log file entry when null</param>
        /// <returns></returns>
        public static String GetConnectionString(String host, String port, String nsp, string username, string password, string logfile)
        {
            // Each value is passed through QuoteConnectionValue. For example, a password a;b
            // becomes "a;b" in quotes, so ParseConnectionString reads it back as one value rather
            // than splitting at the ';'.
            if (logfile == null)
            {
                return "Server = " + QuoteConnectionValue(host) + "; Port = " + QuoteConnectionValue(port) + "; Namespace  = " + QuoteConnectionValue(nsp) + "; User ID = " + QuoteConnectionValue(username) + "; Password = " + QuoteConnectionValue(password);
            }
            else
                return "Server = " + QuoteConnectionValue(host) + "; Port = " + QuoteConnectionValue(port) + "; Namespace  = " + QuoteConnectionValue(nsp) + "; User ID = " + QuoteConnectionValue(username) + "; Password = " + QuoteConnectionValue(password) + "; LogFile = " + QuoteConnectionValue(logfile);
        }

        /// <summary>
        /// A value holding ';' or a quote character is quoted, so that ParseConnectionString reads
        /// it back as one value. Other values are returned as they are.
        /// </summary>
        internal static string QuoteConnectionValue(string value)
        {
            // A null value, and any value with none of ';', '\'' or '"', is returned unchanged, so
            // value[0] is only read for non-empty strings.
            if (value == null || value.IndexOfAny(new char[] { ';', '\'', '"' }) < 0)
            {
                return value;
            }
            // The opposite quote is chosen when the value starts with '"'. For example, ab"c;d
            // starts with 'a', so it is wrapped in '"' with the inner quote doubled; the parser
            // turns the doubled quote back into one.
            string q = (value[0] == '"') ? "'" : "\"";
            return q + value.Replace(q, q + q) + q;
        }

        //
        // DbConnection implementation
        //

        protected override System.Data.Common.DbProviderFactory DbProviderFactory
        {
            // Always the provider's shared factory instance, whichever connection is asked.
            get { return IRISFactory.Instance; }
        }

        /// <summary>
        /// Internal access to the protected factory property for code that is not a subclass.
        /// </summary>
        internal DbProviderFactory ProviderFactory
        {
            get { return DbProviderFactory; }
        }

        /// <summary>
        /// Add a new command to the cache. 
        /// </summary>
        /// <param name="stmt">An IRISCommand instance to be cached.</param>
        internal virtual void addPreparseCache(IRISCommand stmt)
        {
            // Every read and write of the preparse table happens under its SyncRoot, so eviction
            // and insertion are atomic with respect to other users of the same table.
            lock (PreparseCache.SyncRoot)
            {
                // Full table: up to ITEMS_TO_REMOVE entries are evicted before the insert, least
                // referenced first.
                if (PreparseCache.Count >= this.ConnectionParams.preparseCacheSize)
                {
                    if (this.ConnectionParams.logFile != null)
                    {
                        ConnectionParams.logFile.logApi("addPreparseCache Cleaning up");
                    }
                    IEnumerator keys = PreparseCache.Keys.GetEnumerator();

                    // An empty table at this point means the size limit is zero or less, and the
                    // method returns without adding stmt.
                    if (!keys.MoveNext())
                        return;
                    // Keys are collected first and removed afterwards, because changing a
                    // Hashtable while it is being enumerated invalidates the enumerator.
                    string[] removekeys = new string[ITEMS_TO_REMOVE];
                    // find keys to remove
                    int cc = 0;
                    // Search by reference count: the first pass takes entries with refCount 1 and
                    // records the largest count, and each later pass takes the next count up. For
                    // counts 1, 1 and 3, passes 1 and 3 select entries and the search ends when
                    // the level passes 3.
                    int refLevel = 1;
                    int maxRef = 1;
                    do
                    {
                        CachedSQL cpc = (CachedSQL)PreparseCache[keys.Current];
                        if (refLevel == 1) // keep track of the greatest reference count
                        {
                            if (cpc.refCount > maxRef)
                                maxRef = cpc.refCount;
                        }
                        if (cpc.refCount == refLevel) // find one to remove
                        {
                            // An entry with parameters is removable only once the server has
                            // verified it; unverified parameterized entries stay.
                            if (cpc.parameters.Count == 0 || cpc.serverVerified == true)
                            {
                                removekeys[cc++] = (string)keys.Current;
                            }
                        }
                        if (cc == ITEMS_TO_REMOVE || refLevel > maxRef)
                        {
                            break;
                        }
                        if (!keys.MoveNext())
                        {
                            refLevel++;
                            if (refLevel > maxRef)
                            {
                                if (this.ConnectionParams.logFile != null)
                                {
                                    ConnectionParams.logFile.logApi("addPreparseCache hit unremovable entries");
                                }
                                break;
                            }
                            // End of a pass: the enumerator is rewound so the next pass sees every
                            // key again at the higher level.
                            keys.Reset();
                            keys.MoveNext();
                        }
                    } while (true);
                    // When nothing is removable the method returns without adding stmt, so a table
                    // full of unverified parameterized entries admits no new ones.
                    if (cc == 0)
                        return;

                    // remove statements
                    for (int i = 0; i < cc; i++)
                    {
                        PreparseCache.Remove(removekeys[i]);
                    }
                    if (this.ConnectionParams.logFile != null)
                    {
                        ConnectionParams.logFile.logApi("PreparseCache Statments Removed: " + cc + "   Remaining: " + PreparseCache.Count);
                    }
                }

                if (this.ConnectionParams.logFile != null)
                {
                    if (stmt == null)
                        ConnectionParams.logFile.logApi("addPreparseCache stmt: null");
                }
                // Keyed by command text, so a statement with the same text replaces the existing
                // entry and its counters.
                PreparseCache[stmt.CommandText] = new CachedSQL(stmt);
            }
        }

        public bool IsTransactionActive
        {
            // Each read costs one server round trip through TransactionLevel.
            get { return (TransactionLevel > 0); }
        }

        public int TransactionLevel
        {
            get
            {
                // A closed connection cannot ask the server, so SQLSTATE 08003 is raised before
                // anything is written.
                if (IsClosed)
                    throw new IRISException(new IRISError("Connection not open", "08003"), this);

                int val = 0;
                lock (messageCount)
                {
                    outConnMessage.wire.writeHeader(IN_TRANSACTION);
                    outConnMessage.send(messageCount.Count);
                    // With -1 as the allowed error, the code readHeader returns is used as the
                    // level instead of being treated as an error.
                    val = inConnMessage.readHeader(0, 0, -1, false);
                }
                return val;
            }
        }

        internal bool AutoCommit
        {
            get
            {
                if (IsClosed)
                    throw new IRISException(new IRISError("Connection not open", "08003"), this);
                
                // Returns the local copy only; the server is not asked.
                return autoCommit;
            }
            set
            {
                // lock(this) serializes setters that change session state; lock(messageCount)
                // inside it covers the wire exchange.
                lock (this)
                {
                    if (IsClosed)
                        throw new IRISException(new IRISError("Connection not open", "08003"), this);
                    // The local flag is updated before the message is sent, and no reply is read
                    // for AUTOCOMMIT_ON or AUTOCOMMIT_OFF.
                    autoCommit = value;
                    lock (messageCount)
                    {
                        if (value)
                        {
                            outConnMessage.wire.writeHeader(AUTOCOMMIT_ON);
                        }
                        else
                        {
                            outConnMessage.wire.writeHeader(AUTOCOMMIT_OFF);
                        }
                        outConnMessage.send(messageCount.Count);
                    }
                }
            }
        }

        /// <summary>
        /// Starts a database transaction on the existing connection.
        /// </summary>
        /// <returns>An instance of IRISTransaction which represents the transaction.</returns>
        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.BeginTransaction1"]/*' />
        public IRISTransaction BeginTransaction()
        {
            // With no level given, ReadCommitted is requested.
            return BeginTransaction(IsolationLevel.ReadCommitted);
        }

        /// <summary>
        /// Starts a database transaction on the existing connection.
        /// </summary>
        /// <param name="isolevel">The isolation level of the transaction.</param>
        /// <returns>An instance of IRISTransaction which represents the transaction.</returns>
        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.BeginTransaction2"]/*' />
        public IRISTransaction BeginTransaction(IsolationLevel isolevel)
        {
            // Unspecified is treated as ReadCommitted. Otherwise the level is sent only when it
            // differs, but the comparison reads the IsolationLevel getter, which is itself a round
            // trip.
            if (isolevel == IsolationLevel.Unspecified)
            {
                IsolationLevel = IsolationLevel.ReadCommitted;
            }
            else if (IsolationLevel != isolevel)
            {
                IsolationLevel = isolevel;
            }
            IRISTransaction transaction = new IRISTransaction(this);
            // The weak reference is stored before the transaction begins, so TransactionReset and
            // SetStateExecuting see it even if BeginTransaction throws.
            weakTransaction = new WeakReference(transaction);
            transaction.BeginTransaction();
            return transaction;
        }

        /// <summary>
        /// DbConnection.BeginDbTransaction implementation.
        /// </summary>
        /// <param name="isolationLevel"></param>
        /// <returns>The transaction object.</returns>
        protected override System.Data.Common.DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel)
        {
            // DbConnection entry point, routed through the same level handling as the public
            // overload.
            return BeginTransaction(isolationLevel);
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        /// <include file='doc\OdbcConnection.uex' path='docs/doc[@for="OdbcConnection.Commit"]/*' />
        internal void commit()
        {
            // Reply code 0 is required; any other code goes to error processing through
            // readHeader.
            if (IsClosed)
                throw new IRISException(new IRISError("Connection not open", "08003"), this);
            lock (messageCount)
            {
                outConnMessage.wire.writeHeader(COMMIT);
                outConnMessage.send(messageCount.Count);
                inConnMessage.readHeader(0, 0, 0, false);
            }
        }

        /// <summary>
        /// Rolls back a transaction from a pending state.
        /// </summary>
        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.Rollback"]/*' />
        internal void rollback()
        {
            if (IsClosed)
                throw new IRISException(new IRISError("Connection not open", "08003"), this);
            lock (messageCount)
            {
                outConnMessage.wire.writeHeader(ROLLBACK);
                outConnMessage.send(messageCount.Count);
                inConnMessage.readHeader(0, 0, 0, false);
            }
        }

        /// <summary>
        /// Returns a DataTable object that contains schema information.
        /// This is the same as GetSchema(DbMetaDataCollectionNames.MetaDataCollections, null)
        /// </summary>
        /// <returns>a DataTable object that contains schema information</returns>
        public override DataTable GetSchema()
        {
            // Equivalent to asking for the collection of available collections with no
            // restrictions.
            return this.GetSchema(DbMetaDataCollectionNames.MetaDataCollections, null);
        }

        /// <summary>
        /// Returns a DataTable object that contains schema information.
        /// This is the same as GetSchema(collectionName, null)
        /// </summary>
        /// <param name="collectionName">Name of the desired collections table.</param>
        /// <returns>a DataTable object that contains schema information</returns>
        public override DataTable GetSchema(string collectionName) {
            return this.GetSchema(collectionName, null);
        }

        /// <summary> Getter taht ensures returned MetaDataFactory is at intended level for current
        /// version of server. </summary>
        private IRISMetaDataFactory GetMetaDataFactory()
        {
            // The factory is built once, so the downgrade below is decided on the first schema
            // request of this instance.
            if (this.metaDataFactory == null)
            {
                // An MSSQL metadata request against a server older than 2014.2 is switched to
                // ODBC2 in ConnectionParams. For example, 2013.5 and 2014.1 downgrade, while
                // 2014.2 keeps MSSQL. ConnectionInfo is read through the device, so this check
                // needs one.
                if ((ConnectionParams.metadataformat == METADATA_MSSQL) &&
                    ((ConnectionInfo.serverMajorVersion < 2014) || 
                     (ConnectionInfo.serverMajorVersion == 2014 && ConnectionInfo.serverMinorVersion < 2)))
                    ConnectionParams.metadataformat = METADATA_ODBC2;
                metaDataFactory = new IRISMetaDataFactory(ConnectionParams.metadataformat);
            }
            return metaDataFactory;
        }

        /// <summary>
        /// Returns a DataTable object that contains schema information for collectionName and 
        /// matching the criteria set forth in restrictionValues.
        /// </summary>
        /// <param name="collectionName">The name of the schema collection desired.</param>
        /// <param name="restrictionValues">The values of restrictions.</param>
        /// <returns>a DataTable object that contains schema information</returns>
        public override DataTable GetSchema(string collectionName, string[] restrictionValues) {
            // The factory receives this connection and runs the schema query over it.
            return GetMetaDataFactory().GetSchema(this, collectionName, restrictionValues);
        }

        /// <include file='doc\OleDbConnection.uex' path='docs/doc[@for="OleDbConnection.IsolationLevel"]/*' />
        public IsolationLevel IsolationLevel
        {
            get
            {
                if (IsClosed)
                    throw new IRISException(new IRISError("Connection not open", "08003"), this);
                lock (messageCount)
                {
                    outConnMessage.wire.writeHeader(ISOLATION_LEVEL);
                    // A level argument of 0 asks the server for its current level without changing
                    // it.
                    outConnMessage.wire.Set(0); // get the level
                    outConnMessage.send(messageCount.Count);
                    inConnMessage.readHeader(0, 0, 0, false);
                    // The server's numeric level is mapped back to an ADO.NET level and stored,
                    // and the getter then returns that stored value.
                    ConnectionParams.setADOIsolationLevel(inConnMessage.wire.GetInt());
                }
                return ConnectionParams.isolationLevel;
            }
            set
            {
                lock (this)
                {
                    if (IsClosed)
                        throw new IRISException(new IRISError("Connection not open", "08003"), this);
                    // The level's integer value must be a subset of the mask Login received.
                    // ReadCommitted (4096), for example, passes only if that bit is set in the
                    // mask.
                    if ((ConnectionInfo.supportedIsolationLevels & (int)value) != (int)value)
                        throw new IRISException(new IRISError("Unsupported isolation level " + value.ToString(), "S1000", 460), this);
                    lock (messageCount)
                    {
                        outConnMessage.wire.writeHeader(ISOLATION_LEVEL);
                        // The ADO.NET value is converted to the server's numbering before it is
                        // sent.
                        outConnMessage.wire.Set(ConnectionParameters.getIRISIsolationLevel(value));
                    outConnMessage.send(messageCount.Count);
                    inConnMessage.readHeader(0, 0, 0, false);
                    // The level stored afterwards is the one the server reports, so a refused
                    // level is recorded before the mismatch exception is thrown.
                    ConnectionParams.setADOIsolationLevel(inConnMessage.wire.GetInt());
                    if (value != ConnectionParams.isolationLevel)
                        throw new IRISException(new IRISError("Unsupported isolation level " + value.ToString(), "S1000", 460), this);
                    }
                }
            }
        }

        internal void OpenInternal()
        {
            // Only a fully Closed connection can be opened; Broken or Open both throw.
            if (ConnectionState.Closed != state)
            {
                throw ADP.ConnectionAlreadyOpen(state);
            }
            if (null == connectionString)
            {
                throw ADP.NoConnectionString();
            }

            lock (this)
            {
                // With pooling on, InPool records whether the pool manager supplied a connection.
                // With pooling off, or when the pool has none, a new TCP device is created and
                // InPool keeps its previous value.
                if (!ConnectionParams.pooling || !(InPool = IRISPoolManager.GetConnection(this)))
                {
                    device = new TCPDevice(null, this);
                }
            }
        }

        internal void addCachedPrepare(IRISCommand stmt, bool setOwner)
        {
            // Commands that are null or not poolable are never cached.
            if ((stmt == null) || !stmt.Poolable)
            {
                return;
            }
            // The limit counts only unowned entries, so entries owned by a command do not trigger
            // cleanup.
            if (cachedPrepares.UnownedCount >= MAX_CACHE_SIZE)
            {
                updateCache();
            }
            // Keyed by the command's server cursor number, so a second prepare on the same number
            // replaces the entry.
            cachedPrepares[stmt.serverCursorNumber] = new CachedPrepare(stmt, setOwner);
        }

        internal void updateCache()
        {
            // Collects up to ITEMS_TO_REMOVE unowned entries with the lowest reference counts and
            // tells the server to release their cursors.
            int[] cleanTheseKeys = new int[ITEMS_TO_REMOVE];
            int count = 0;
            int refCount = 1;

            try
            {
                // A SortedList snapshot is taken under the write lock, so the scan below runs
                // without holding it. Sorting by cursor number means that, at equal counts, lower
                // numbers are chosen first.
                cachedPrepares.writeLock();
                IDictionaryEnumerator keys = new SortedList(cachedPrepares).GetEnumerator();
                cachedPrepares.releaseWriteLock();
                keys.MoveNext();
                // Same rising-level search as addPreparseCache: a pass takes unowned entries whose
                // refCount equals the level, and the level goes up at the end of each pass. It
                // stops at ITEMS_TO_REMOVE entries or once the level passes 10.
                do
                {
                    CachedPrepare cp = (CachedPrepare)keys.Value;
                    if (cp.ownedBy == null)
                    {
                        if (cp.refCount == refCount)
                        {
                            cleanTheseKeys[count++] = (int)keys.Key;
                        }
                        if (count == ITEMS_TO_REMOVE || refCount > 10)
                        {
                            break;
                        }
                    }
                    if (!keys.MoveNext())
                    {
                        refCount++;
                        keys.Reset();
                        keys.MoveNext();
                    }
                } while (true);
                // Only the first count slots of cleanTheseKeys are filled, so count is passed with
                // the array.
                cachedPrepares.RemoveAll(cleanTheseKeys, count);
            }
            catch (System.Exception)
            {
                cachedPrepares.releaseWriteLock();
            }
            // If nothing was evicted, no message is sent.
            if (count == 0)
            {
                return;
            }
            lock (messageCount)
            {
                // Layout: the count, then each cursor number. Evicting cursors 7 and 9 writes 2,
                // 7, 9.
                outConnMessage.wire.writeHeader(UPDATE_CACHE);
                outConnMessage.wire.Set(count);
                for (int i = 0; i < count; i++)
                {
                    outConnMessage.wire.Set(cleanTheseKeys[i]);
                }
                outConnMessage.send(messageCount.Count);
            }
        }

        internal void checkOutStandingFetches()
        {
            // A reader with fetch replies still in flight has them read here, so that the next
            // reply taken from the wire belongs to the next request.
            if ((activeFetchStatement != null) && activeFetchStatement.outstandingReads > 0 &&
                (activeFetchStatement.dataReaderReference != null) &&
                !activeFetchStatement.fetchDone)
            {
                activeFetchStatement.dataReaderReference.readOOBFetch();
            }
        }

        internal virtual void clearCache(bool send)
        {
            // An empty cache sends nothing, not even the drop-all message.
            if (cachedPrepares.Count == 0)
            {
                return;
            }
            if (send)
            {
                // The message and the local clear happen under the same lock, so no other exchange
                // sees one without the other. With send false only the local entries go, which is
                // how ResetConnection uses it.
                lock (messageCount)
                {
                    outConnMessage.wire.writeHeader(UPDATE_CACHE);
                    outConnMessage.wire.Set(0);
                    outConnMessage.send(messageCount.Count);
                    cachedPrepares.Clear();
                }
            }
            else
            {
                cachedPrepares.Clear();
            }
        }

        private void GetServerError(int rc)
        {
            // Every path through this method throws. The SQLSTATE is worked out first so each
            // branch can attach it.
            string sqlState = GetSQLState(rc);
            // A closed connection cannot ask the server for text, so the code is mapped to a fixed
            // message instead.
            if (IsClosed)
            {
                switch (rc)
                {
                    case 469:
                        throw new IRISException(new IRISError("Driver not capable", sqlState, rc), this);
                    case 464:
                        throw new IRISException(new IRISError("Function sequence error", sqlState, rc), this);
                    case 462:
                        throw new IRISException(new IRISError("Memory allocation failure", sqlState, rc), this);
                    case 461:
                        // Link failure: the connection is closed without further messages before
                        // the exception is thrown.
                        Close(false);
                        throw new IRISException(new IRISError("Communication link failure", sqlState, rc), this);
                    case 460:
                        throw new IRISException(new IRISError("General error", sqlState, rc), this);
                    case 453:
                        throw new IRISException(new IRISError("Error in User Initialization Code", sqlState, rc), this);
                    case 452:
                        throw new IRISException(new IRISError("Message sequencing error", sqlState, rc), this);
                    case 451:
                        throw new IRISException(new IRISError("Unable to receive server message", sqlState, rc), this);
                    case 450:
                        throw new IRISException(new IRISError("Unable to send client message", sqlState, rc), this);
                    case 417:
                        throw new IRISException(new IRISError("IRIS Security Error", sqlState, rc), this);
                    case 416:
                        throw new IRISException(new IRISError("IRISInfo Error", sqlState, rc), this);
                    case 410:
                        throw new IRISException(new IRISError("Invalid Directory", sqlState, rc), this);
                    case 409:
                        throw new IRISException(new IRISError("Invalid server function", sqlState, rc), this);
                    case 408:
                        throw new IRISException(new IRISError("Unable to start server", sqlState, rc), this);
                    case 407:
                        throw new IRISException(new IRISError("Unable to Write to Server Master", sqlState, rc), this);
                    case 406:
                        throw new IRISException(new IRISError("Unable to Write to Server", sqlState, rc), this);
                    case 405:
                        throw new IRISException(new IRISError("Unable to read from communication device", sqlState, rc), this);
                    case 402:
                        throw new IRISException(new IRISError("Invalid Username/Password", sqlState, rc), this);
                    case 401:
                        throw new IRISException(new IRISError("Fatal Connection error", sqlState, rc), this);
                    case 400:
                        throw new IRISException(new IRISError("Fatal error occurred", sqlState, rc), this);
                    case 112:
                        throw new IRISException(new IRISError("Access violation", sqlState, rc), this);
                    case 99:
                        throw new IRISException(new IRISError("Privilege Violation", sqlState, rc), this);
                    case 98:
                        throw new IRISException(new IRISError("License Violation", sqlState, rc), this);
                    default:
                        throw new IRISException(new IRISError("General error", sqlState, rc), this);
                }
            }
            // Open connection: the server is asked for its own text for the code. If that request
            // fails too, a general error with the original code is thrown.
            lock (messageCount)
            {
                outConnMessage.wire.writeHeader(GET_SERVER_ERROR);
                outConnMessage.wire.Set(rc);
                outConnMessage.send(messageCount.Count);
                if (inConnMessage.readHeader(0, 0, 0, false) != 0)
                {
                    throw new IRISException(new IRISError("General error", sqlState, rc), this);
                }
                String message = inConnMessage.wire.GetString();
                // A server that does not recognise a request answers with this text, and the
                // exception adds an upgrade hint to it.
                if (message != null && message.Contains("Unknown xDBC function"))
                {
                    throw new IRISException(new IRISError(message + "  Try upgrading to newer version of the server!", sqlState, rc), this);
                }
                throw new IRISException(new IRISError(message, sqlState, rc), this);
            }
        }

        private static string GetSQLState(int rc)
        {
            // Maps a server code to a five-character SQLSTATE. For example, 402 gives 28000, 461
            // gives 08S01 and any unlisted code gives S1000.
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
                    return ("37000" /*SQL_ERROR*/);
                case 30:
                case 33:
                case 39:
                    return ("S0002");
                case 31:
                    return ("S0022");
                case 62:
                    return ("21S01");
                case 103:
                    return ("34000");
                case 104:
                case 108:
                    return ("23000");
                case 1004:
                    return ("01004");
                case 1031:
                    return ("42000");
                case 7001:
                    return ("07001");
                case 7006:
                    return ("07006");
                case 22003:
                    return ("22003");
                case 22005:
                    return ("22005");
                case 22008:
                    return ("22008");
                case 24000:
                    return ("24000");
                case 402:
                    return ("28000");
                case 413:
                case 452:
                case 461:
                    return ("08S01");
                case 450:
                    return ("S1T00");
                case 462:
                    return ("S1001");
                case 463:
                    return ("S1002");
                case 464:
                    return ("S1010");
                case 465:
                    return ("S1090");
                case 466:
                    return ("S1093");
                case 467:
                    return ("S1097");
                case 468:
                    return ("S1106");
                case 469:
                    return ("S1C00");
                case 470:
                    return ("01S02");
                case 471:
                    return ("3C000");
                default:
                    return ("S1000");
            }
        }

        internal virtual void ResetConnection(bool sendMessage)
        {
            lock (this)
            {
                lock (this.messageCount)
                {
                    // The counter, the cursor numbers, autocommit and the prepare cache all go
                    // back to their initial state. A pooled connection then starts clean for its
                    // next user. The local cache is cleared without messaging because
                    // RESET_CONNECTION resets the server side as well. The configured isolation
                    // level is kept, so that Open can set it again.
                    this.messageCount.count = 0;
                    // Setting the counter back to 0 and restarting cursor numbering here means
                    // later requests start from the same sequence a new session would use.
                    this.nextServerCursorNumber = 0;
                    autoCommit = true;
                    clearCache(false);
                    if (sendMessage)
                    {
                        // Pending fetch replies are drained before the reset is written, so they
                        // are not read as the reply to a later request.
                        checkOutStandingFetches();
                        outConnMessage.wire.writeHeader(RESET_CONNECTION);
                        outConnMessage.wire.Set(1); // SQLJ mode
                        outConnMessage.wire.Set(0); // ODBC format date
                        try
                        {
                            // No reply is read; only a failure of the send itself is reported,
                            // wrapped as a reset failure with SQLSTATE 08S01.
                            outConnMessage.send(messageCount.Count);
                        }
                        catch (System.Exception e)
                        {
                            throw new IRISException(new IRISError("Failed to reset pooled connection: " + e.Message, "08S01"), this, e);
                        }
                    }
                }
            }
        }

        internal void ResetPooledConnection()
        {
            // Called by Close when a pooled connection is returned with messaging allowed.
            ResetConnection(true);
        }

        internal bool isTwoFactorEnabled()
        {
            // Any failure, including a server that does not know the request, is reported as
            // two-factor disabled.
            try
            {
                lock(messageCount)
                {
                    outConnMessage.wire.writeHeader(IS_TWO_FACTOR_ENABLED);
                    outConnMessage.send(messageCount.Count);
                    inConnMessage.readHeader(0, 0, 0, false);
                }
            }
            catch (System.Exception)
            {
                return false;
            }
            // The boolean is read from the reply buffer after the exchange completes.
            return inConnMessage.wire.GetBoolean();
        }

        internal void sendTwoFactorToken_Internal(string tokenName)
        {
            // Older protocols are rejected before anything is written.
            if(ConnectionInfo.protocolVersion < 48)
            {
                throw new IRISException(new IRISError("Unsupported for protocol versions < 48"), this);
            }

            try
            {
                // On a connection that is not open, nothing is sent and no error is raised.
                if(IsOpen)
                {
                    lock (messageCount)
                {
                        outConnMessage.wire.writeHeader(SEND_TWO_FACTOR_TOKEN);
                    outConnMessage.wire.Set(tokenName);
                        outConnMessage.send(messageCount.Count);
                        inConnMessage.readHeader(0, 0, 0, false);
                    }
                }
            }
            catch (System.Exception e)
            {
                // Any failure of the exchange is reported as a security error with code 417, with
                // the original as inner exception.
                throw new IRISException(new IRISError("IRIS Security Error", GetSQLState(417), 417), this, e);
            }
        }

        public String[] GetNamespaceList()
        {
            // The stored string is in normalized form, where every pair ends in ';', so the
            // appended pair parses as its own key. The setter throws unless the connection is
            // Closed, and the added pair stays in the string afterwards.
            ConnectionString = ConnectionString + "Pooling=False;"; // We don't want to be pooled 
            NameValueCollection tempvalues = ParseConnectionString(ConnectionString);

            string user = tempvalues["USER ID"];
            string pass = tempvalues["PASSWORD"];

            // OpenInternal sees pooling off and creates a fresh TCP device. Login is not run, and
            // the state never changes to Open.
            OpenInternal();
            outConnMessage = new OutStream(this);
            inConnMessage = new InStream(this);
            String[] namespaces = null;

            // Empty credentials are sent as null values.
            if (user == "")
                user = null;
            if (pass == "")
                pass = null;

            try
            {
                lock (messageCount)
                {
                    // Sent with cursor number 0 and sequence 0, since no session has been
                    // established on this device.
                    outConnMessage.wire.writeHeader(0, GET_NAMESPACES_MSG);
                    outConnMessage.wire.Set(user);
                    outConnMessage.wire.Set(pass);
                    outConnMessage.send(0);
                    inConnMessage.readHeader(0, 0, 0, false);
                    // The reply is a count followed by that many namespace names.
                    int length = inConnMessage.wire.GetInt();
                    namespaces = new string[length];
                    for (int i = 0; i < length; i++)
                    {
                        namespaces[i] = inConnMessage.wire.GetString();
                    }
                }
            }
            catch (System.Exception)
            {
                // Any failure returns null instead of throwing; the device is still closed by the
                // finally block.
                return null;
            }
            finally
            {
                // The device is always closed and cleared, so the instance can be opened normally
                // afterwards.
                if (device != null)
                {
                    device.Close(true);
                    device = null;
                }
            }
            return namespaces;
        }

        public bool ping()
        {
            // The lock is held for the whole round trip; any exception becomes false.
            lock (messageCount)
            {
                try
                {
                    outConnMessage.wire.writeHeader(PING);
                    outConnMessage.send(messageCount.Count);
                    inConnMessage.readHeader(0, 0, 0, false);
                }
                catch (System.Exception)
                {
                    return false;
                }
            }
            return true;
        }

        public TimeSpan ping(int times)
        {
            // Times the given number of round trips; exceptions propagate, and a count of 0 or
            // less sends nothing.
            DateTime start = DateTime.Now;
            lock (messageCount)
            {
                for (int i = 0; i < times; i++)
                {
                    outConnMessage.wire.writeHeader(PING);
                    outConnMessage.send(messageCount.Count);
                    inConnMessage.readHeader(0, 0, 0, false);
                }
            }
            return DateTime.Now - start;
        }

        internal void sendStreamPrefetchSizeMessage()
        {
            // Negative sizes are rejected before anything is sent.
            if (ConnectionParams.streamPrefetchSize < 0)
            {
                throw new IRISException(new IRISError("Prefetch size cannot be negative.", "08003"), this);
            }
            lock (messageCount)
            {
                outConnMessage.wire.writeHeader(STREAM_SET_PREFETCH_SIZE);
                outConnMessage.wire.Set(ConnectionParams.streamPrefetchSize);
                outConnMessage.send(messageCount.Count);
            }
            inConnMessage.readHeader(0, 0, 0, false);
        }

        /// <summary>
        /// This value can be set to tell the driver how many bytes to fetch the first time a stream data is retrieved.
        /// Otherwise it will use the data from DataReader Fetch.
        /// 
        /// This value can only be set when the connection is closed or in the connection pool.  As soon a connection is
        /// opened the value is fixed until close or until put back in the connection pool.
        /// </summary>
        public int StreamPrefetchSize
        {
            get { return ConnectionParams.streamPrefetchSize; }
            set
            {
                ConnectionParams.streamPrefetchSize = value;  // Set method defines valid range
            }
        }

        /// <summary>
        /// Besides the total time, measures stopwatch ticks at the 101st round trip (index 100)
        /// after the header is written, after the send and after the reply. With 100 or fewer trips
        /// the ref values are left unchanged.
        /// </summary>
        internal TimeSpan ping(int times, ref long first, ref long second, ref long third)
        {
            lock (messageCount)
            {
                Stopwatch sw = new Stopwatch();
                DateTime start = DateTime.Now;
                for (int i = 0; i < times; i++)
                {
                    if (i == 100)
                    {
                        sw.Start();
                    }
                    outConnMessage.wire.writeHeader(PING);
                    if (i == 100)
                        first = sw.ElapsedTicks;

                    outConnMessage.send(messageCount.Count);
                    if (i == 100)
                        second = sw.ElapsedTicks;

                    inConnMessage.readHeader(0, 0, 0, false);
                    if (i == 100)
                        third = sw.ElapsedTicks;
                }
                return DateTime.Now - start;
            }
        }

        internal int processError(int error, int allowError)
        {
            // With -1 the code is returned as it is, whatever its value.
            if (allowError == -1)
            {
                return error;
            }
            // 100 passes when the caller allows it alone or with 404. For example, 100 with
            // ALLOW_ERROR_404 falls through to GetServerError and throws.
            if ((error == 100) && ((allowError == ALLOW_ERROR_100) || (allowError == ALLOW_ERRORS_100_AND_404)))
            {
                return (100);
            }
            if ((error == 403) && (allowError == ALLOW_ERROR_403))
            {
                return (403);
            }
            if ((error == 404) && ((allowError == ALLOW_ERROR_404) || (allowError == ALLOW_ERRORS_100_AND_404)))
            {
                return (404);
            }
            // 418 is returned whatever the caller allows.
            if (error == 418)  // 418 = SQLSTATE R0004
            {
                return (418);
            }
            // GetServerError throws on every path, so a code that reaches here raises an
            // exception.
            GetServerError(error);
            return (error);
        }

        /// <summary>
        /// Runs a catalog request on a new command and returns a reader positioned after the column
        /// metadata.
        /// </summary>
        internal IRISDataReader executeCatalogQuery(byte[] kind, string p1, string p2, string p3, string p4)
        {
            IRISDataReader retval;
            IRISCommand cmd;
            lock (this)
            {
                if (IsClosed)
                    throw new IRISException(new IRISError("Connection not open", "08003"), this);
                cmd = new IRISCommand(this);
                // Marks the command as a catalog query.
                cmd.CatalogQuery = true;     // cancel is not support for 3.5 metadata 
                lock (messageCount)
                {
                    // A new cursor number is taken directly from the counter; the recycled slot
                    // used by ServerCursorNumber is not consulted.
                    cmd.serverCursorNumber = ++nextServerCursorNumber;
                    cmd.outCmdMessage.wire.writeHeader(cmd.serverCursorNumber, kind);
                    cmd.outCmdMessage.wire.Set(1); // Output params 
                    // The count sent is the position of the last non-null argument. For example,
                    // p1 and p2 set with p3 and p4 null sends 2 and then both strings.
                    if (p4 != null)
                        cmd.outCmdMessage.wire.Set(4);
                    else if (p3 != null)
                        cmd.outCmdMessage.wire.Set(3);
                    else if (p2 != null)
                        cmd.outCmdMessage.wire.Set(2);
                    else if (p1 != null)
                        cmd.outCmdMessage.wire.Set(1);
                    else
                        cmd.outCmdMessage.wire.Set(0);
                    // Arguments are written in order until the first null one.
                    if (p1 != null)
                    {
                        cmd.outCmdMessage.wire.Set(p1);
                        if (p2 != null)
                        {
                            cmd.outCmdMessage.wire.Set(p2);
                            if (p3 != null)
                            {
                                cmd.outCmdMessage.wire.Set(p3);
                                if (p4 != null)
                                {
                                    cmd.outCmdMessage.wire.Set(p4);
                                }
                            }
                        }
                    }
                    cmd.outCmdMessage.send(messageCount.Count);
                    // The reader is attached to the command before any reply is read, so fetch
                    // handling can reach it through dataReaderReference.
                    cmd.dataReaderReference = retval = new IRISDataReader(cmd);
                    IRISDataReader reader = retval;
                    // The first reply answers the request. Code 100 means no rows and marks the
                    // fetch as done.
                    if (cmd.inCmdMessage.readHeader(cmd, 0, ALLOW_ERROR_100, false) == 100)
                    {
                        cmd.fetchDone = true;
                    }
                    InterSystems.Data.IRISClient.List.IRISBufferRO inBuffer = cmd.inCmdMessage.wire;
                    // The second reply is the first fetch and goes through the reader's stream;
                    // 100 again means no more rows.
                    if (reader.inMsg.readHeader(cmd, InStream.FETCH_DATA, ALLOW_ERROR_100, false) == 100)
                    {
                        cmd.fetchDone = true;
                    }
                    // One integer from the command's input buffer is read and discarded, then the
                    // column descriptions that follow are parsed.
                    inBuffer.GetInt();
                    cmd.columnInfo(inBuffer);
                    retval = reader;
                }
            }
            return retval;
        }

        public override void ChangeDatabase(string value)
        {
            // Open connection required; the name is then validated before the request is handled.
            CheckState("ChangeDatabase");

            // Null, empty and whitespace-only names are reported as empty names.
            if (value == null || value.Trim().Length == 0)
                throw ADP.EmptyDatabaseName();
            if (!IsValidDatabaseName(value))
                throw new ArgumentException(string.Format("The Namespace name {0} is not valid.", value));

            throw new IRISException(new IRISError("ChangeDatabase Not Implemented"), this);
        }

        private static bool IsValidDatabaseName(string database)
        {
            // Length 1 to 32, counting surrounding quotes.
            if (database.Length > 32 || database.Length < 1) return false;
            // A name in double quotes has the quotes stripped and may start with a digit. For
            // example, "1abc" in quotes is accepted, while 1abc unquoted is rejected.
            if (database[0] == @"""".ToCharArray()[0] &&
                database[database.Length - 1] == @"""".ToCharArray()[0])
            {
                database = database.Substring(1, database.Length - 2);
            }
            else if (Char.IsDigit(database[0]))
            {
                return false;
            }
            // A leading underscore is rejected in both forms.
            if (database[0] == @"_".ToCharArray()[0]) return false;

            // Characters after the first must be letters, digits or underscores, so the first
            // character of a quoted name is checked only against '_'.
            string rest_of_string = database.Substring(1, database.Length - 1);
            for (int i = 0; i < rest_of_string.Length; i++)
            {
                System.Char cc = rest_of_string[i];
                if (!Char.IsLetterOrDigit(cc) && (cc != @"_".ToCharArray()[0])) return false;
            }
            return true;
        }

        //
        // private instance methods
        //

        internal void CheckState(string method)
        {
            if (IsClosed)
            {
                // Closed only: Open, Broken or any combined state passes this check.
                throw ADP.OpenConnectionRequired(method, state);
            }
        }

        internal void ExceptionIfNotOpen()
        {
            // Tests the Open bit, so Open combined with Executing or Fetching also passes.
            if (!IsOpen)
                throw new IRISException(new IRISError("Connection not open", "08003"), this);
        }

        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.ClearAllPools"]/*' />
        static public void ClearAllPools()
        {
            // A collection is forced first, then every pooled connection is recycled forcefully.
            GC.Collect();

            IRISPoolManager.RecycleAllConnections(true); // forcefully release all connections.
        }

        // clear a specific connection from pool

        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.ClearPool"]/*' />
        static public void ClearPool(IRISADOConnection conn)
        {
            // The null check is left to ADP.CheckArgumentNull.
            if (null == conn)
            {
                ADP.CheckArgumentNull(conn, "connection");
            }
            GC.Collect();

            IRISPoolManager.RecycleConnections(conn, true);
        }

        /// <summary>
        /// Forcefully empty this connection from the
        /// connection pool.  Others may be outstanding.
        /// </summary>
        public void ClearPool()
        {
            // Recycles pooled connections that share this connection's pool; other connections may
            // still be checked out.
            IRISPoolManager.RecycleConnections(this, true);
        }

        /// <summary>
        /// Closes the connection to the database. This is the preferred method of closing any open connection.
        /// </summary>
        /// <include file='doc\OdbcConnection.uex' path='docs/doc[@for="OdbcConnection.Close"]/*' />
        public override void Close()
        {
            // The public close always allows messages to the server.
            Close(true);
        }

        internal void CloseInternal(bool bSendDC = true)
        {
            // A closed connection is left alone, so calling it twice is harmless.
            if (state != ConnectionState.Closed)
            {
                lock (this)
                {
                    // Log writing is switched on before the device is closed.
                    LogEnable = true;
                    device.Close(bSendDC);
                    device = null;
                }
            }
        }

        /// <summary>
        /// bretMessage false is used when the wire is in an unknown state: no transaction dispose,
        /// no reset and no disconnect are sent.
        /// </summary>
        internal void Close(bool bretMessage)
        {
            if (state != ConnectionState.Closed)
            {
                lock (this)
                {
                    // A live transaction is disposed first, and only when messages are allowed;
                    // either way the weak reference is dropped.
                    TransactionReset(bretMessage);

                    if (this.InPool)
                    {
                        if (bretMessage)
                        {
                            // The session is reset before the pool takes it back, so the next
                            // borrower starts clean. Without messaging, the device is marked to
                            // close.
                            ResetPooledConnection();
                        }
                        else
                        {
                            device.MarkedToClose = true;
                        }
                        IRISPoolManager.ReleaseConnection(this);
                        // The state becomes Closed before the info message is built, so the
                        // message text ends with Closed.
                        OnStateChange(ConnectionState.Closed);
                        OnInfoMessage(new IRISInfoMessageEventArgs(new IRISError("IRIS Connection " + state)));
                        InPool = false;
                    }
                    else
                    {
                        // The server session ends with the device, so the local prepare cache is
                        // cleared without an UPDATE_CACHE message.
                        cachedPrepares.Clear();
                        CloseInternal(bretMessage);
                        outConnMessage = null;
                        inConnMessage = null;
                        OnStateChange(ConnectionState.Closed);
                        OnInfoMessage(new IRISInfoMessageEventArgs(new IRISError("IRIS Connection " + state)));
                    }
                    // Removes this connection from IRISObject's per-thread map.
                    if (IRISObject.threadLocalIrisMap != null)
                    {
                            IRISObject.threadLocalIrisMap.Remove(this);
                    }
                    // The ThreadLocal is disposed here and replaced with a fresh one, so that a
                    // reopened instance can use Gateways again.
                    Gateways.Dispose();
                    Gateways = new ThreadLocal<InterSystems.Data.IRISClient.Gateway.Gateway>();
                    // All oref registries are emptied, so no oref from this session resolves after
                    // a reopen.
                    registry_oref_to_object.Clear();
                    registry_oref_to_type.Clear();
                    registry_oref_to_irisobject.Clear();
                    registry_closed_IRISObject.Clear();
                }
            }
        }

        [SecuritySafeCritical]
        private bool IsConnectionAlive()
        {
            // Alive means the Open bit is set and a device exists and reports itself active; State
            // uses this to detect Broken.
            if (!IsOpen || device == null || !device.active)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Creates a new IRISCommand object stmt and associates it with this IRISAdoConnection object. 
        /// </summary>
        /// <returns>An IRISCommand instance.</returns>
        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.CreateCommand"]/*' />
        public IRISCommand CreateCommand()
        {
            // The new command has empty text and is bound to this connection.
            return new IRISCommand(string.Empty, this);
        }

        /// <summary>
        /// DbConnection.CreateCommand implementation
        /// </summary>
        /// <returns>DbConnection.CreateCommand's IRISCommand instance.</returns>
        protected override DbCommand CreateDbCommand()
        {
            return CreateCommand();
        }

        /// <include file='doc\IRISADOConnection.uex' path='docs/doc[@for="IRISADOConnection.Dispose"]/*' />
        protected override void Dispose(bool disposing)
        {
            // Disposing closes with messaging, then drops the connection string and the log
            // reference; a finalizer call skips this because the constructor suppressed
            // finalization.
            if (disposing)
            {
                Close();
                connectionString = null;
                ConnectionParams.logFile = null;
            }
            base.Dispose(disposing);
        }

        private void TransactionReset(bool sendMsg)
        {
            // A collected or missing transaction is skipped; a live one is disposed only when
            // messages may be sent.
            if (weakTransaction != null)
            {
                IDisposable target = weakTransaction.Target as IRISTransaction;
                if ((target != null) && weakTransaction.IsAlive)
                {
                    if (sendMsg)
                    {
                        target.Dispose();
                    }
                }
                weakTransaction = null;
            }
        }

        private void SetIRISServerVersion()
        {
            ConnectionInformation conInfo = ConnectionInfo;
            if (conInfo.serverTextVersion != null)
            {
                String[] versionParts = conInfo.serverTextVersion.Substring((conInfo.serverTextVersion.IndexOf("Version ") + 8)).Split(new char[] { ' ', '.' });
                Int32.TryParse(versionParts[0], out conInfo.serverMajorVersion);
                Int32.TryParse(versionParts[1], out conInfo.serverMinorVersion);
                Int32.TryParse(versionParts[2], out conInfo.serverReleaseVersion);
                Int32.TryParse(versionParts[3], out conInfo.serverBuildVersion);
                conInfo.serverVersion = versionParts[0] + "." + versionParts[1] + "." + versionParts[2] + "." + versionParts[3];
            }
        }

        private void OnInfoMessage(IRISInfoMessageEventArgs args)
        {
            // Handler exceptions are traced and swallowed, so a failing subscriber cannot break
            // Open or Close.
            if (InfoMessage != null)
            {
                try
                {
                    InfoMessage(this, args);
                }
                catch (Exception e)
                {
                    ADP.TraceException(e);
                }
            }
        }

        private void OnStateChange(ConnectionState currentState)
        {
            // No event fires when the state does not change. The field is updated before handlers
            // run, so they see the new state.
            if (state != currentState)
            {
                lock (this)
                {
                    ConnectionState originalState = state;
                    state = currentState;

                    if (StateChange != null)
                    {
                        StateChange(this, new StateChangeEventArgs(originalState, currentState));
                    }

                    // StateClosed follows StateChange and only for transitions into Closed.
                    if (ConnectionState.Closed == state)
                    {
                        if (StateClosed != null)
                        {
                            StateClosed(this, new StateChangeEventArgs(originalState, currentState));
                        }
                    }
                }
            }
        }


        internal void Login()
        {
            // Fresh streams are created for each login, so nothing from a previous session is
            // read.
            outConnMessage = new OutStream(this);
            inConnMessage = new InStream(this);
            lock (messageCount)
            {
                outConnMessage.wire.writeHeader(HANDSHAKE);
                // The handshake carries only the client protocol version.
                outConnMessage.wire.Set2ByteInt((ushort)PROTOCOL_VERSION);
                outConnMessage.send(messageCount.Count);
                try
                {
                        // 417 is allowed here so the server's message text can be read and raised
                        // as a communication error.
                        if (inConnMessage.readHeader(0, 0, 417, false) == 417)
                        {
                            throw new IRISException(new IRISError("Communication error: "+ inConnMessage.wire.GetString(), GetSQLState(461), 461), this);
                        }
                }
                catch (System.Exception e)
                {
                        // A reply that is not a valid message points to a listener of another kind
                        // on that port.
                        if (e.Message.Contains("Invalid Message"))
                            throw new IRISException(new IRISError("Connection attempt might not be to an IRIS Superserver!", GetSQLState(461), 461), this);
                        else
                            throw;
                }
                // The server's protocol version is read raw; anything below 57 is refused.
                ConnectionInfo.protocolVersion = inConnMessage.wire.GetRaw2ByteInt();
                if (ConnectionInfo.protocolVersion < 57)
                {
                    throw new IRISException(new IRISError("InterSystems IRIS Provider is not compatible with Cache xDBC server", GetSQLState(461), 461), this);
                }
                int serverFlags = inConnMessage.wire.GetRaw2ByteInt();
                // Bit 0 of the flags marks a Unicode server. Bit 1 enables compact doubles, but
                // only at protocol 65 or later.
                ConnectionInfo.isUnicodeServer = (serverFlags & 0x0001) > 0;
                ConnectionInfo.compactDoubleEnabled = ConnectionInfo.protocolVersion >= 65 && (serverFlags & 0x0002) > 0;
                if (ConnectionInfo.isUnicodeServer)
                {
                    outConnMessage.wire.m_locale = DBType.UNICODELOCALE;
                }

                // The locale name follows the flags in the reply and selects the encoding for
                // non-Unicode servers.
                ConnectionInfo.serverLocale = readServerEncoding();

                // The field order of CONNECT is namespace, user, password, OS user, workstation,
                // executable, client list, shared-memory host or license address, event class,
                // autocommit, isolation level and feature option; the server reads them
                // positionally.
                outConnMessage.wire.writeHeader(CONNECT);
                outConnMessage.wire.Set(ConnectionParams.Namespace);
                if (ConnectionInfo.isUnicodeServer)
                {
                    // A Unicode server gets wide-encoded credentials. Otherwise they are encoded
                    // with the server locale, with the character count passed to
                    // EncodeUtil.encode.
                    outConnMessage.wire.Set(EncodeUtil.encodew(ref ConnectionParams.user));
                    outConnMessage.wire.Set(EncodeUtil.encodew(ref ConnectionParams.password));
                }
                else
                {
                    outConnMessage.wire.Set(EncodeUtil.encode(ConnectionParams.user.Length, ConnectionInfo.serverLocale.GetBytes(ConnectionParams.user)));
                    outConnMessage.wire.Set(EncodeUtil.encode(ConnectionParams.password.Length, ConnectionInfo.serverLocale.GetBytes(ConnectionParams.password)));
                }
                outConnMessage.wire.Set(MachineInfo.UserName);
                // A configured workstation id replaces the machine name.
                if (this.ConnectionParams.workstationID != null && this.ConnectionParams.workstationID.Length > 0)
                    outConnMessage.wire.Set(this.ConnectionParams.workstationID);
                else
                    outConnMessage.wire.Set(MachineInfo.MachineName);
                outConnMessage.wire.Set(MachineInfo.ExeName);
                outConnMessage.wire.Set(trakerInfo);
//checking shared memory load is moved to later since that dll may not be installed in the server bin directory  
                if (m_bSharedMemory)
                {
                    outConnMessage.wire.Set(m_sSharedMemoryHost);
                }
                else
                {
                    outConnMessage.wire.Set(device.GetLicenseIP);
                }
                outConnMessage.wire.Set(ConnectionParams.eventClass);
                // Autocommit is sent as 1 or 2 according to the local flag.
                if (autoCommit)
                {
                    outConnMessage.wire.Set(1); // autocommit on
                }
                else
                {
                    outConnMessage.wire.Set(2); // autocommit off no messages
                }
                outConnMessage.wire.Set(ConnectionParams.getCacheIsolationLevel());
                outConnMessage.wire.Set((int)ConnectionParams.featureOption);
                outConnMessage.send(messageCount.Count);
                // Code 0 is required. The reply begins with the server version text.
                inConnMessage.readHeader(0, 0, 0, false);
                ConnectionInfo.serverTextVersion = inConnMessage.wire.GetString();

//check if shmdll has been loaded successfully
                if(m_bSharedMemory)
                {
                    // The version text may carry a directory after '|', which is used to check for
                    // the shared-memory library. Without it, shared memory is turned off and TCP
                    // stays.
                    int idx = ConnectionInfo.serverTextVersion.IndexOf('|');
                    if(idx > 0)
                    {
                        string shmDir = ConnectionInfo.serverTextVersion.Substring(idx+1);
                        m_bSharedMemory = SHMDevice.XDEVshmExist(shmDir);
                        if(ConnectionParams.logFile != null)
                        {
                            if (m_bSharedMemory)
                            {
                                ConnectionParams.logFile.logPlain("Shared Memory dll loaded from  " + shmDir + "bin");
                            }
                            else
                            {
                                ConnectionParams.logFile.logPlain("Shared Memory dll FAIL to load from  " + shmDir + "bin");
                            }                                                
                        }
                    }
                    else
                    {
                        m_bSharedMemory = false;   // must be an old server , fall back to TCP
                    }
                }
//finished checking shm
                SetIRISServerVersion();
                // Fields follow in a fixed order: delimited-id setting, one ignored integer,
                // supported isolation mask, job id, empty-string setting and feature option.
                ConnectionInfo.delimitedIds = inConnMessage.wire.GetInt();
                inConnMessage.wire.GetInt(); // SQL Feature level. Ignored
                ConnectionInfo.SupportedIsolationLevels = inConnMessage.wire.GetInt();
                IRISJob = inConnMessage.wire.GetString();
                ConnectionInfo.sqlEmptyString = inConnMessage.wire.GetInt();
                // The server's feature option replaces the requested one.
                ConnectionParams.featureOption = (Feature)inConnMessage.wire.GetInt();
            }
            // The switch to shared memory happens after the lock is released and after the session
            // is established over TCP.
            if(m_bSharedMemory)
            {
             SHMDevice shmDevice = new SHMDevice(this);
             
             // Only the part of the job id before ':' is passed to the shared-memory connect,
             // parsed as an unsigned integer.
             string cacheJobID = ConnectionInfo.cacheJobID;
             int idx = cacheJobID.IndexOf(':');
             if(idx > 0)
             {
                 cacheJobID = cacheJobID.Substring(0,idx);
             }
             // Flag 0 unless the descriptor's fifth field is "1".
             uint iFlag = 0;
             string[] shmhostparams = m_sSharedMemoryHost.Split('|');
             if(shmhostparams.Length > 4 && "1" == shmhostparams[4])
             {
                 iFlag = 1;  // x0 = 0 asynchronous then non blocking I/O, use Pool from SHMDevice
                             // x0 = 1 synchronous then blocking I/O and 

             }
             int iRet = shmDevice.Connect(UInt32.Parse(cacheJobID),iFlag,"");
             // Return 0 means success: the TCP device is closed and replaced. On failure the TCP
             // device stays and the failure is only logged.
             if(0 == iRet)
             {
              if(this.device.ConnectionParams.logFile != null)
              {
                this.device.ConnectionParams.logFile.logPlain("Shared Memory: connected to " + ConnectionInfo.cacheJobID);
            }
                this.device.Close(true);
                this.device = shmDevice;
            }
            else if (device.ConnectionParams.logFile != null)
            {
                device.ConnectionParams.logFile.logPlain("Shared Memory, FAILED to connect to " + ConnectionInfo.cacheJobID);
            }
            }
            // The prefetch size is sent only when positive, as the last step of login.
            if (ConnectionParams.streamPrefetchSize > 0)
            {
                sendStreamPrefetchSizeMessage();
            }
        }

        private static IRISListBuilder setTrakerInfo()
        {
            // The list holds a client tag, provider file and version, OS version and runtime
            // version. Failures are swallowed, and whatever was added is kept.
            IRISListBuilder trakerInfo = new IRISListBuilder(null, false);
            try
            {
                trakerInfo.Set("ADO.Net");
                trakerInfo.Set(VersionInfo.IRISProviderFile);
                trakerInfo.Set(VersionInfo.FileVersion);
                trakerInfo.Set(System.Environment.OSVersion.ToString());
                trakerInfo.Set(".Net " + System.Runtime.InteropServices.RuntimeEnvironment.GetSystemVersion());
                // trim is called on the list before it is stored.
                trakerInfo.trim();
            }
            catch (System.Exception)
            {
            }
            return trakerInfo;
        }

        /// <summary>
        /// This method is called in the impl of gateway to initialize the connection with the given options.
        ///  
        /// Note: We build this as a one-way method to both not confuse the XDBC servier with an unknown msg type,
        /// and also to stay backwards compatible with older drivers. Ordering is such that all messages from the 
        /// this driver (ie. from Java) land on to this initialized connection. If later things need further 
        /// verification (read ok?) perhaps need to change this to be two-way.
        /// </summary>
        public void InitXDBCfromGateway()
        {
            // Sends autocommit, isolation level and feature option, like the tail of CONNECT, and
            // reads a reply.
            lock (messageCount)
            {
                outConnMessage.wire.writeHeader(GATEWAY_INIT);
                if (autoCommit)
                {
                    outConnMessage.wire.Set(1); // autocommit on
                }
                else
                {
                    outConnMessage.wire.Set(2); // autocommit off no messages
                }
                outConnMessage.wire.Set(ConnectionParams.getCacheIsolationLevel());
                outConnMessage.wire.Set((int)ConnectionParams.featureOption);
                outConnMessage.send(messageCount.Count);
                inConnMessage.readHeader(0, 0, 0, false);
                ConnectionInfo.serverTextVersion = inConnMessage.wire.GetString();
                SetIRISServerVersion();
                // Unlike Login, no ignored integer is read between the delimited-id setting and
                // the isolation mask; the reply layout differs.
                ConnectionInfo.delimitedIds = inConnMessage.wire.GetInt();
                ConnectionInfo.SupportedIsolationLevels = inConnMessage.wire.GetInt();
                IRISJob = inConnMessage.wire.GetString();
                ConnectionInfo.sqlEmptyString = inConnMessage.wire.GetInt();
                ConnectionParams.featureOption = (Feature)inConnMessage.wire.GetInt();
            }
        }

        /// <summary>
        /// Opens a connection to a database using the current connectionstring.
        /// </summary>
        /// <include file='doc\OdbcConnection.uex' path='docs/doc[@for="OdbcConnection.Open"]/*' />
        public override void Open()
        {
            lock (this)
            {   
                // A gateway shell connection becomes Open without a device or login.
                if (IsGateway)
                {
                    state = ConnectionState.Open;
                    return;
                }

                // The device held before this call is remembered, so cleanup closes only a device
                // opened by this attempt.
                Device priorDevice = device;
                try
                {
                    OpenInternal();

                    // A connection taken from the pool already has a logged-in session.
                    if (!InPool)
                    {
                        this.Login();
                    }

                    OnStateChange(ConnectionState.Open);
                    OnInfoMessage(new IRISInfoMessageEventArgs(new IRISError("IRIS Connection " + state)));
                    // When the configured level is ReadCommitted it is sent again through the
                    // round-trip setter, which also checks the server accepted it.
                    if (ConnectionParams.isolationLevel == IsolationLevel.ReadCommitted)
                    {
                        IsolationLevel = this.ConnectionParams.isolationLevel;
                    }
                }
                catch (System.Exception e)
                {
                    // On failure, the connection is closed without messaging, because the wire is
                    // in an unknown state. Errors other than IRISException are wrapped as 461
                    // communication failures. A device opened here before the state became Open
                    // is closed too, since Close skips a closed connection.
                    if (ConnectionState.Closed == state && !InPool && device != null && device != priorDevice)
                    {
                        // Closed without a disconnect message, because the wire state is unknown.
                        device.Close(false);
                        device = null;
                    }
                    Close(false);
                    if (e is IRISException)
                        throw;
                    throw new IRISException(new IRISError("[IRIS Provider] Communication link failure: " + e.GetType().ToString() + "; " + e.Message, GetSQLState(461), 461), this, e);
                }
                finally
                {
                    // Success applies the receive timeout to the device. Failure runs Close again,
                    // which does nothing once the state is Closed.
                    if (ConnectionState.Open == state)
                    {
                        device.ReceiveTimeout = ConnectionParams.receiveTimeout;
                    }
                    else {
                        Close();
                    }
                }
            }
        }

        internal virtual Encoding readServerEncoding()
        {
            // The name is upper-cased once and stored.
            ConnectionInfo.serverLocaleString = this.inConnMessage.wire.GetString().ToUpper(); // Canonical format for the rest of time
            return EncodeUtil.GetSrvEncoding(ConnectionInfo.serverLocaleString);
        }

        internal IRISTransaction SetStateExecuting(string method, IRISTransaction transaction)
        {
            // With a current transaction: a null argument throws, one from another connection
            // throws, and one from this connection that is no longer current is dropped to null.
            // If the tracked transaction was collected, a null argument matches and passes.
            if (weakTransaction != null)
            {
                IRISTransaction target = weakTransaction.Target as IRISTransaction;
                if (transaction != target)
                {
                    if (null == transaction)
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
            else if (null != transaction)
            {
                // Without a tracked transaction, any transaction bound to a connection is a
                // mismatch, even this one.
                if (null != transaction.Connection)
                {
                    throw ADP.TransactionConnectionMismatch();
                }
                transaction = null;
            }

            // The state must be exactly Open unless this thread has a gateway. A connection
            // already Executing fails here too, and a set Fetching bit reports an open reader.
            if ((ConnectionState.Open != state) && !IsGatewayDefined() )
            {
                if (0 != (ConnectionState.Fetching & state))
                {
                    throw ADP.OpenReaderExists();
                }
                else
                {
                    throw ADP.OpenConnectionRequired(method, state);
                }
            }
            // Executing is added as a bit on top of Open.
            OnStateChange(state | ConnectionState.Executing);
            return transaction;
        }

        internal void SetStateExecutingFalse()
        {
            OnStateChange(state & ~ConnectionState.Executing);
        }

        internal void SetStateFetchingFalse()
        {
            OnStateChange(state & ~ConnectionState.Fetching);
        }

        internal void SetStateFetchingTrue()
        {
            // Fetching is added and Executing removed in one state change, so handlers see a
            // single transition.
            OnStateChange((state | ConnectionState.Fetching) & ~ConnectionState.Executing);
        }

        #region InterfaceMethods

        /// <summary>
        /// IDbConnection.BeginTransation implementation
        /// </summary> 
        /// <returns></returns>
        IDbTransaction IDbConnection.BeginTransaction()
        {
            return this.BeginTransaction();
        }

        /// <summary>
        /// IDbConnection.BeginTransaction(IsolationLevel) implementation
        /// </summary>
        IDbTransaction IDbConnection.BeginTransaction(IsolationLevel isolevel)
        {
            return this.BeginTransaction(isolevel);
        }

        /// <summary>
        /// IDbConnection.CreateCommand implementation
        /// </summary>
        /// <returns></returns>
        IDbCommand IDbConnection.CreateCommand()
        {
            return this.CreateCommand();
        }
        #endregion

        #region ICloneable Members
        /// <summary>
        /// Clone implementation
        /// </summary>
        object ICloneable.Clone()
        {
            // The clone starts Closed with the same string and copied parameters; it is not
            // opened.
            return new IRISADOConnection(this);
        }
        #endregion

        #region ConnectionString utility methods
        /// <summary>
        /// Splits a connection string into upper-cased, trimmed keys and trimmed values; a repeated
        /// key keeps the last value.
        /// </summary>
        internal static NameValueCollection ParseConnectionString(string connectionString)
        {
            // connectionString is not checked for null
            NameValueCollection parms = new NameValueCollection();

            // An empty string gives an empty collection. A null string throws on the Length check.
            if (connectionString.Length == 0)
                return parms;

            // The fast path applies only when the string has no quote characters at all.
            if (connectionString.Split(new Char[] { '\'', '\"' }).Length == 1)
            {
                // No double quoted or single quoted string value this is easy and fast we can just split on /;/
                string[] tokenArr = connectionString.Split(new Char[] { ';' });
                for (int i = 0; i < tokenArr.Length; i++)
                {
                    // Tokens without '=' are ignored, so a stray word or a trailing ';' adds
                    // nothing.
                    if (tokenArr[i].Contains("="))
                    {
                        string[] parameter = tokenArr[i].Split(new char[] { '=' }, 2);
                        // In this path, only the first '=' ends the key, so "A=b=c" stores A ->
                        // "b=c". Keys are upper-cased and trimmed so the SetProperties switch can
                        // match them exactly.
                        parms[parameter[0].ToUpperInvariant().Trim()] = parameter[1].Trim();
                    }
                }

                return parms;
            }

            // we need to iterate over each char to determine if that char is within a single or double quoted value.
            // We know our conection string does have single or double quoted arguments
            connectionString = connectionString + ";";

            // Character scan: quote flags decide whether ';', '=' and spaces are structural, and
            // processingKeyname is true until the '=' that ends the key.
            bool inDoubleQuote = false;
            bool inSingleQuote = false;
            bool processingKeyname = true;
            string currKey = string.Empty;
            string currValue = string.Empty;
            StringBuilder currStr = new StringBuilder();

            for (int i = 0; i < connectionString.Length; i++)
            {
                char currchar = connectionString[i];

                char Next;
                // We lookahead in case we encounter a double ' or " which means a literal
                if (i == connectionString.Length - 1)
                {
                    // At the last character the lookahead is '\0', which never matches a doubled
                    // quote or '='.
                    Next = '\0';
                }
                else
                {
                    Next = connectionString[i + 1];
                }

                switch (currchar)
                {
                    case '\'':
                        if (inDoubleQuote)
                        {
                            // within double quote we don't care
                            currStr.Append(currchar);
                        }
                        else
                        {
                            if (Next.Equals(currchar))
                            {
                                // the ' is a literal so we append and skip the second '
                                currStr.Append(currchar);
                                i++;
                            }
                            else
                            {
                                // we are starting or ending a single quote value and will need to handle
                                // any embedded | or = chars inside the value
                                inSingleQuote = !inSingleQuote;
                            }
                        }
                        break;
                    case '\"':
                        if (inSingleQuote)
                        {
                            // within single quote we don't care
                            currStr.Append(currchar);
                        }
                        else
                        {
                            if (Next.Equals(currchar))
                            {
                                // the " is a literal so we append and skip the second "
                                currStr.Append(currchar);
                                i++;
                            }
                            else
                            {
                                // we are starting or ending a quote value and will need to handle
                                // any embedded | or = chars inside the value
                                inDoubleQuote = !inDoubleQuote;
                            }
                        }
                        break;
                    case ';':
                        // Outside quotes, ';' ends a pair. A pair whose key is empty is dropped,
                        // and the ';' appended before the loop flushes the final pair.
                        if (inDoubleQuote || inSingleQuote)
                        {
                            currStr.Append(currchar);
                        }
                        else
                        {
                            // We have to account for the strings that may end with a ;
                            if (currKey != string.Empty && currKey != null)
                            {
                                currValue = currStr.ToString();
                                parms[currKey.ToUpperInvariant().Trim()] = currValue.Trim();
                            }
                            processingKeyname = true;
                            currKey = string.Empty;
                            currValue = string.Empty;
                            currStr = new StringBuilder();
                        }
                        break;
                    case '=':
                        // '=' inside quotes or within a value is kept, so a=b=c gives key a with
                        // value b=c.
                        if (inDoubleQuote || inSingleQuote || !processingKeyname)
                        {
                            currStr.Append(currchar);
                        }
                        else
                        {
                            // A doubled '=' in a key is one literal '='. For example, a==b=c gives
                            // key a=b with value c.
                            if (Next.Equals(currchar))
                            {
                                // the == is a literal so we append and skip the second =
                                currStr.Append(currchar);
                                i++;
                            }
                            else
                            {
                                currKey = currStr.ToString();
                                currStr = new StringBuilder();
                                processingKeyname = false;
                            }
                        }
                        break;

                    case ' ':
                        if (inDoubleQuote || inSingleQuote)
                        {
                            currStr.Append(currchar);
                        }
                        else
                        {
                            // Outside quotes, leading spaces and a space just before ';' are
                            // dropped, while inner spaces are kept. For example, "User ID" keeps
                            // its space.
                            if (currStr.Length > 0 && !Next.Equals(';'))
                            {
                                // prserve spaces within keys or values
                                currStr.Append(currchar);
                            }
                        }
                        break;
                    default:
                        currStr.Append(currchar);
                        break;
                }
            }

            return parms;
        }

        void ParseConnectionStringInternal(string connectionString)
        {
            // SetProperties removes unrecognized keys from parms, so the normalized string holds
            // only keys it handled.
            NameValueCollection parms = ParseConnectionString(connectionString);

            SetProperties(parms);
            string newConnString = NormalizeConnectionString(parms);

            this.connectionString = newConnString;
            // Built after the properties are set; it throws when host, port, namespace, user or
            // password is missing.
            this.connectionKeyString = createConnectionKeyString();
        }

        void SetProperties(NameValueCollection parameters)
        {
            // Keys are handled in the order they appear, because NameValueCollection keeps
            // insertion order. With an access token first, later user and password keys are
            // ignored, and a later POOLING key throws. A token after them overwrites both
            // credentials.
            bool bhConnection = false;
            string logFileName = null;
            string key;
            string val;

            foreach (string keyname in parameters.AllKeys)
            {
                val = parameters[keyname];
                switch (keyname)
                {
                    // Accepted and kept in the normalized string, with no effect.
                    case "PERSIST SECURITY INFO":
                        continue;
                    case "APPLICATIONNAME":
                    case "APPLICATION NAME":
                        ConnectionParams.applicationName = val;
                        continue;
                    case "ATTACHDBFILENAME":
                    case "EXTENDED PROPERTIES":
                    case "INITIAL FILE NAME":
                        // These keys are rejected outright, so the whole connection string fails.
                        throw new ArgumentException("Unsupported ATTACHDBFILENAME parameter.");
                    case "CONNECTIONTIMEOUT":
                    case "CONNECT TIMEOUT":
                    case "CONNECTION TIMEOUT":
                        // Int32.Parse throws on non-numeric text; the property setter also rejects
                        // negatives and clamps large values.
                        ConnectionTimeout = Int32.Parse(val);
                        continue;
                    case "CONNECTIONLIFETIME":
                    case "CONNECTION LIFETIME":
                        ConnectionParams.connectionLifetime = Int32.Parse(val);
                        continue;
                    case "CONNECTIONRESET":
                    case "CONNECTION RESET":
                        key = val.ToUpper();
                        // Any value other than FALSE or NO, in any case, turns the setting on.
                        ConnectionParams.connectionReset = !(key.Equals("FALSE") || key.Equals("NO"));
                        continue;
                    case "CURRENTLANGUAGE":
                    case "CURRENT LANGUAGE":
                        ConnectionParams.currentLanguage = val;
                        continue;
                    case "DIALECT":
                    case "SQLDIALECT":
                        SQLDialect = val;
                        continue;
                    case "DATA SOURCE":
                    case "SERVER":
                    case "ADDRESS":
                    case "ADDR":
                    case "NETWORK ADDRESS":
                        // The host is lower-cased. A loopback address turns on shared memory
                        // unless a SHAREDMEMORY key reads "false", and a value starting with
                        // "shm|" is kept as the descriptor with the host set to 127.0.0.1.
                        val = val.ToLower();
                        if ("127.0.0.1" == val || "localhost" == val)
                        {
                            string sharedMemory = parameters["SHAREDMEMORY"];
                            if (sharedMemory == null || "false" != sharedMemory.ToLower())
                            {
                            // A loopback host gets a descriptor with all fields empty.
                            m_sSharedMemoryHost = "shm||||";  // connecting to user defined name space
                            val = "127.0.0.1";
                            m_bSharedMemory = true;
                        }
                            else
                            {
                                m_bSharedMemory = false;
                            }
                        }
                        else if (val.StartsWith("shm|"))
                        {
                            m_sSharedMemoryHost = val;
                            val = "127.0.0.1";
                            m_bSharedMemory = true;
                        }
                        ConnectionParams.host = val;
                        // Written to ConnectionParams for every server key, whether or not shared
                        // memory was chosen.
                        ConnectionParams.SharedMemory = m_bSharedMemory;
                        continue;
                    case "ENLIST":
                        throw new ArgumentException("Unsupported ENLIST parameter.");
                    case "EVENT CLASS":
                        ConnectionParams.eventClass = val;
                        continue;
                    case "FEATUREOPTION":
                    case "FEATURE OPTION":
                        int featOption;
                        // Only bits inside 0x33 are allowed: 0x13 passes, 0x04 throws, and so does
                        // non-numeric text.
                        if (Int32.TryParse(val, out featOption) && ((featOption & ~0x33) == 0) )
                            ConnectionParams.featureOption = (Feature)featOption;
                        else
                            throw new ArgumentOutOfRangeException(keyname);
                        continue;
                    case "INITIAL CATALOG":
                    case "DATABASE":
                    case "NAMESPACE":
                        // Stored upper-cased, so the key string and CONNECT use the same casing.
                        ConnectionParams.Namespace = val.ToUpper();
                        continue;
                    case "INTEGRATED SECURITY":
					case "TRUSTED_CONNECTION":
						key = val.ToUpper();
						// TRUE, YES and SSPI enable domain login; anything else disables it.
						ConnectionParams.domainLogin =   key.Equals("TRUE") || key.Equals("YES") || key.Equals("SSPI");
                        continue;
                    case "META":
                    case "METADATA":
                    case "METADATAFORMAT":
                        // The MetaDataFormat setter maps unknown names to MSSQL and empty text to
                        // ODBC2.
                        MetaDataFormat = val;
                        continue;
                    case "PREPARSECACHESIZE":
                    case "PREPARSE CACHE SIZE":
                        ConnectionParams.preparseCacheSize = Int32.Parse(val);
                        continue;
                    case "PRINCIPALNAME":
                    case "PRINCIPAL NAME":
                        ConnectionParams.principalName = val;
                        // A principal name also selects the matching security level.
                        ConnectionParams.securityLevel = IRISConnection.SecurityLevel.CON_SECURITY_Kerberos;
                        continue;
                    case "SSL":
                        key = val.ToUpper();
                        if (key.Equals("TRUE") || key.Equals("YES"))
                        {
                            // SSL false sets the level back to 0, so its position matters.
                            // SSLPROTOCOL or host verification later in the string can raise the
                            // level to 10 again, but a later SSL=false resets it.
                            ConnectionParams.securityLevel = 10;
                        }
                        else
                        {
                            ConnectionParams.securityLevel = 0;
                        }
                        continue;
                    case "SSLPROTOCOL":
                        int ssl = 0;
                        try
                        {
                            // Accepts an integer, cast to the enum unchecked, or an enum name in
                            // any case. A name that fails to parse is skipped and leaves the
                            // previous protocols in place.
                            if (Int32.TryParse(val, out ssl))
                            {
                                ConnectionParams.sslProtocols = (System.Security.Authentication.SslProtocols)ssl;
                            }
                            else
                            {
                                ConnectionParams.sslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), val, true);
                            }
                        }
                        catch (System.Exception)
                        {
                            continue;
                        }
                        // Any protocol other than None also turns secure transport on.
                        if (ConnectionParams.sslProtocols != SslProtocols.None)
                        {
                            ConnectionParams.securityLevel = 10;
                        }
                        continue;
                    case "SSLSHNV":
                    case "SERVERHOSTNAMEVERIFICATION":
                    case "SSLSERVERHOSTNAMEVERIFICATION":
                        key = val.ToUpper();
                        // Turning verification on also raises the security level to 10; turning it
                        // off leaves the level as it is.
                        if (key.Equals("TRUE") || key.Equals("YES"))
                        {
                            ConnectionParams.securityLevel = 10;
                            ConnectionParams.serverHostNameVerification = true;
                        }
                        else
                        {
                            ConnectionParams.serverHostNameVerification = false;
                        }
                        continue;
                    case "APPENDLOGFILE":
                    case "APPEND LOG FILE":
                        // Sets append mode and names the file; the file is opened after the loop
                        // through the LogFile property.
                        AppendLogFile = true;
                        logFileName = val;
                        continue;
                    case "LOGFILE":
                    case "LOG FILE":
                        logFileName = val;
                        continue;
                    case "LOGGINGTYPE":
                    case "LOGGING TYPE":
                        LoggingType = Int32.Parse(val);
                        continue;
                    case "MAXPOOLSIZE":
                    case "MAX POOL SIZE":
                        ConnectionParams.maxPoolSize = Int32.Parse(val);
                        // The user flags record that the pool size came from the connection
                        // string.
                        ConnectionParams.userMaxPoolSize = true;
                        continue;
                    case "MINPOOLSIZE":
                    case "MIN POOL SIZE":
                        ConnectionParams.minPoolSize = Int32.Parse(val);
                        ConnectionParams.userMinPoolSize = true;
                        continue;
                    case "MULTIPLEACTIVERESULTSETS":
                        throw new ArgumentException("Unsupported MULTIPLEACTIVERESULTSETS.");
                    case "NET":
                    case "NETWORK LIBRARY":
                        // Only DBMSSOCN is accepted, and it changes nothing; any other library
                        // throws.
                        if (val.ToUpper().Equals("DBMSSOCN"))
                        {
                            continue;
                        }
                        throw new ArgumentException("Unsupported network library.");
                    case "PACKETSIZE":
                    case "PACKET SIZE":
					    ConnectionParams.packetSize =  Int32.Parse(val);
					    continue;
					case "ACCESSTOKEN":
                    case "ACCESS_TOKEN":
                        // The token replaces the password, the user becomes empty and pooling is
                        // forced off.
                        bhConnection = true;
                        ConnectionParams.password = val;
                        ConnectionParams.user = "";
                        ConnectionParams.pooling = false;
						continue;
                    case "PASSWORD":
                    case "PWD":
                        if (bhConnection)
                        {
                            continue;
                        }
						ConnectionParams.password =  val;
						continue;
                    case "POOLING":
                        if(bhConnection)
                        {
                           throw new IRISException("Bad ConnectionString values: Pooling cannot be true when using AccessToken!", this);
                        }
						key = val.ToUpper();
						// Any value other than FALSE or NO enables pooling.
						ConnectionParams.pooling =  !(key.Equals("FALSE") || key.Equals("NO"));
						continue;
					case "POOL WAIT TIMEOUT":
                    case "POOLWAITTIMEOUT":
					    ConnectionParams.poolWaitTimeout =  Int32.Parse(val);
					    continue;
					case "PINGCP":
						key = val.ToUpper();
						// Same rule: only FALSE or NO disables it.
						ConnectionParams.ping = !(key.Equals("FALSE") || key.Equals("NO"));
					    continue;
					case "PORT":
					    ConnectionParams.port =  Int32.Parse(val);
					    continue;
					case "RECEIVE TIMEOUT":
                    case "RECEIVETIMEOUT":
						ConnectionParams.receiveTimeout =  Int32.Parse(val);
						continue;
					case "SORCVBUF":
                    case "SO_RCVBUF":
                    case "SO RCVBUF":
						ConnectionParams.soRcvBuf =  Int32.Parse(val);
						continue;
					case "SOSNDBUF":
                    case "SO_SNDBUF":
                    case "SO SNDBUF":
						ConnectionParams.soSndBuf =  Int32.Parse(val);
						continue;
					case "STREAMPREFETCH":
                    case "STREAM PREFETCH":
						ConnectionParams.streamPrefetchSize =  Int32.Parse(val);
						continue;
					case "TCPNODELAY":
                    case "TCP_NODELAY":
                    case "TCP NODELAY":
                        key = val.ToUpper();
                        ConnectionParams.tcpNoDelay = !(key.Equals("FALSE") || key.Equals("NO"));
                        continue;
                    case "ISOLATIONLEVEL":
                    case "TRANSACTIONISOLATIONLEVEL":
                    case "TRANSACTION ISOLATION LEVEL":
                        // A null value leaves the configured level unchanged.
                        if ( val == null)
                        {
                            continue;
                        }
                        key = val.ToUpperInvariant();
                        // Matched against the enum names upper-cased. For example,
                        // "readuncommitted" selects ReadUncommitted, and an unrecognized name such
                        // as "Serializable" falls back to ReadCommitted.
                        if (key.Equals(IsolationLevel.ReadUncommitted.ToString().ToUpperInvariant()) )
                        {
                            ConnectionParams.isolationLevel = IsolationLevel.ReadUncommitted;
                        }
                        else if (key.Equals(IsolationLevel.ReadCommitted.ToString().ToUpperInvariant()))
                        {
                            ConnectionParams.isolationLevel = IsolationLevel.ReadCommitted;
                        }
                        else if (key.Equals("READVERIFIED") || key.Equals("32"))
                        {
                            ConnectionParams.isolationLevel = TRANSACTION_READ_VERIFIED;
                        }
                        else
                            ConnectionParams.isolationLevel = IsolationLevel.ReadCommitted;
                        continue;
                    case "UID":
                    case "USER":
                    case "USERNAME":
                    case "USER ID":
                        if (bhConnection)
                        {
                            continue;
                        }
						ConnectionParams.user =  val;
						continue;
                    case "WSID":
                    case "WORKSTATIONID":
                    case "WORKSTATION ID":
                        this.ConnectionParams.workstationID = val;
                        continue;
                    default:
                        // Unknown keys are removed from the collection so they drop out of the
                        // normalized string. AllKeys is a copy, so removal does not disturb the
                        // loop.
                        parameters.Remove(keyname);
                        continue;
                }
            }
            // For example, min 10 with max 5 throws; equal sizes are accepted.
            if (ConnectionParams.minPoolSize > ConnectionParams.maxPoolSize)
            {
                throw new IRISException(new IRISError("General Error, MinimumPoolSize must be < MaximumPoolSize! ", "S1000", 460), this);
            }
			if (ConnectionParams.host.Equals("SPCHOST"))
			{
				ConnectionParams.pooling = false;
			}

            // The LogFile setter opens the file, or switches to it if it differs from the current
            // one.
            if (logFileName != null)
            {
                LogFile = logFileName;
            }
            // Without a configured log, tracing can be switched on by the IRISProviderTrace
            // environment variable. IRISProviderPID adds the process id as a suffix, so with pid
            // 1234 and no IRISProviderTraceFile the file is IRISProvider.log.1234 in the current
            // directory.
            if (ConnectionParams.logFile == null)
            {
                var log = System.Environment.GetEnvironmentVariable("IRISProviderTrace");
                if (log != null && (log.Equals("1") || log.ToUpper().Equals("TRUE") || log.ToUpper().Equals("YES")))
                {
                    var pid = System.Environment.GetEnvironmentVariable("IRISProviderPID");
                    if (pid == null || !(pid.Equals("1") || pid.ToUpper().Equals("TRUE") || pid.ToUpper().Equals("YES")))
                    {
                        pid = null;
                    }
                    else
                    {
                        int proc = Process.GetCurrentProcess().Id;
                        pid = proc.ToString();
                    }
                    var fname = System.Environment.GetEnvironmentVariable("IRISProviderTraceFile");
                    if (fname == null)
                    {
                        if (pid == null)
                        {
                            fname = System.Environment.CurrentDirectory + "\\IRISProvider.log";
                        }
                        else
                        {
                            fname = System.Environment.CurrentDirectory + "\\IRISProvider.log." + pid;
                        }
                    }
                    else if (pid != null)
                    {
                        fname += "." + pid;
                    }
                    ConnectionParams.logFile = new LogFileStream(fname, this.GetHashCode(), ConnectionParams.appendLogFile, ConnectionParams.logfileType);
                }
            }

        }

        string NormalizeConnectionString(NameValueCollection parameters)
        {
            // Each pair is written as "KEY = value;" with the value re-quoted. Only the first
            // value of each key is used, so SERVER=h and PORT=5 give "SERVER = h;PORT = 5;".
            StringBuilder connectionString = new StringBuilder();
            for (int i = 0; i < parameters.Count; i++)
            {
                connectionString.Append(parameters.GetKey(i) + " = " + QuoteConnectionValue((parameters.GetValues(i))[0]) + ";");
            }
            return connectionString.ToString();
        }

        string createConnectionKeyString()
        {
            string tmpKeyString;
            // The fields are concatenated without separators, so this key string is compared as a
            // whole. A missing field surfaces as a null dereference and is rethrown with a
            // message.
            if (ConnectionParams.securityLevel == 0)
            {
                try
                {
                    tmpKeyString = ConnectionParams.host.ToUpper() + ConnectionParams.port + ConnectionParams.Namespace.ToUpper() +
                               ConnectionParams.user.ToString() + ConnectionParams.password.ToString() +
                               ConnectionParams.featureOption;
                }
                catch (System.NullReferenceException)
                {
                    throw new IRISException("Bad ConnectionString values: Host, Port, Namespace, User, Password values must be supplied to make a connection", this);
                }
            }
            else
            {
                try
                {
                    // With secure transport the key starts with "1" and contains "SSL", so it
                    // never equals a plain key built from the same fields.
                    tmpKeyString = "1" + ConnectionParams.host.ToUpper() + ConnectionParams.port + ConnectionParams.Namespace.ToString() +
                               ConnectionParams.user.ToString() + ConnectionParams.password.ToString() +
                               "SSL" + ConnectionParams.featureOption;
                }
                catch (System.NullReferenceException)
                {
                    throw new IRISException("Bad ConnectionString values: Host, Port, Namespace must be supplied to make a SSL connection", this);
                }
            }
            return tmpKeyString;
        }

        internal void registry_NetRemoteObject_insert(string oref, object obj)
        {
            // Registers the object under its own runtime type.
            registry_NetRemoteObject_insert(oref, obj, obj.GetType());
        }

        internal void registry_NetRemoteObject_insert(string oref, object obj, Type type)
        {
            // An existing entry for the oref is overwritten, object and type alike.
            registry_oref_to_object[oref] = obj;
            registry_oref_to_type[oref] = type;
        }

        internal void registry_NetRemoteObject_remove_by_oref(string oref)
        {
            // Removes only the object entry; the type entry for the oref stays.
            registry_oref_to_object.Remove(oref);
        }

        internal void registry_IRISObject_insert(string oref, WeakReference irisObject)
        {
            // TryAdd keeps the first registration, so a second proxy for the same oref is not
            // recorded.
            registry_oref_to_irisobject.TryAdd(oref, irisObject);
        }

        internal void registry_IRISObject_remove_by_oref(string oref)
        {
            WeakReference weakRef;
            registry_oref_to_irisobject.TryRemove(oref, out weakRef);
        }

        internal object registry_NetRemoteObject_get_object_from_oref(string oref)
        {
            object obj = null;
            // A missing oref gives null rather than an exception.
            registry_oref_to_object.TryGetValue(oref, out obj);
            return obj;
        }

        internal Type registry_NetRemoteObject_get_type_from_oref(string oref)
        {
            Type type = null;
            registry_oref_to_type.TryGetValue(oref, out type);
            return type;
        }

        internal string registry_NetRemoteObject_get_oref_from_object(object obj)
        {
            // Linear scan by reference equality; the first matching oref is returned.
            foreach (KeyValuePair<string, object> entry in registry_oref_to_object)
            {
                if (entry.Value == obj)
                {
                    return entry.Key;
                }
            }
            return null;
        }

        internal string registry_map_object_to_oref(InStream caller_inMessage, OutStream caller_outMessage, object obj)
        {
            // Uses the default server class name and the current message count as the sequence
            // value.
            return registry_map_object_to_oref(caller_inMessage, caller_outMessage, "%Net.Remote.Object", obj, obj.GetType(), messageCount.Count);
        }

        internal string registry_map_object_to_oref(InStream caller_inMessage, OutStream caller_outMessage,
                         string iris_classname, object obj, Type type, int sequenceNumber)
        {
            string objectRef;

            lock (messageCount)
            {
                // The request carries the number 1 and the class name; the reply is read with the
                // same sequence value.
                caller_outMessage.wire.writeHeader(MESSAGE_DOTNET_OBJECT_CREATED);
                caller_outMessage.wire.Set(1);
                caller_outMessage.wire.Set(iris_classname);
                caller_outMessage.send(sequenceNumber);
                caller_inMessage.readHeader(sequenceNumber);
                objectRef = caller_inMessage.wire.GetString();
                if (objectRef != null)
                {
                    // "error" as the oref means the next string is the server's message, which is
                    // thrown.
                    if (objectRef.Equals("error"))
                    {
                        throw new IRISException(caller_inMessage.wire.GetString());
                    }

                    // The new oref is registered and also queued in the pending-release list, so
                    // it is included in the next GetClosedIrisObjects batch. A null oref is
                    // returned without being registered.
                    registry_NetRemoteObject_insert(objectRef, obj, type);
                    lock (registry_closed_IRISObject)
                    {
                        registry_closed_IRISObject.Add(objectRef);
                    }
                }
                return objectRef;
            }
        }

        internal object registry_map_oref_to_object(string oref)
        {
            object obj = null;
            bool irisObjectCreated = false;
            // Strong registry first, then the weak proxy registry, and a new proxy only when both
            // fail.
            if (!registry_oref_to_object.TryGetValue(oref, out obj))
            {
                WeakReference weakRef;
                if (registry_oref_to_irisobject.TryGetValue(oref, out weakRef))
                {
                    // A live weak reference reuses the existing proxy.
                    if (weakRef.IsAlive)
                    {
                        obj = weakRef.Target;
                    }
                    else 
                    {
                        // Another thread is in the process of creating an IRISObject.  Give it a chance to finish
                        bool safetyExit = false;
                        // A dead reference means another thread is still building the proxy. The
                        // loop waits 1 ms at a time, up to 1000 times, for the entry to go; if it
                        // is still there, the call fails.
                        for (int safetyCount=0; safetyCount<1000; safetyCount++ )
                        {
                            System.Threading.Thread.Sleep(1);
                            if (!registry_oref_to_irisobject.TryGetValue(oref, out weakRef))
                            {
                                safetyExit = true;
                                break;
                            }
                        }
                        if (!safetyExit)
                        {
                            throw new IRISException("Failed to create IRISObject");
                        }
                    }
                }
                // Still null: a new proxy is built here.
                if (obj == null)
                {
                    // Note: This constructor will add itself to the registry_oref_to_irisobject dictionary
                    obj = new IRISObject(this, oref);
                    irisObjectCreated = true;
                }
            }
            // Every call that did not build a proxy queues the oref for release, including hits in
            // the strong registry.
            if (!irisObjectCreated)
            {
                lock (registry_closed_IRISObject)
                {
                    registry_closed_IRISObject.Add(oref);
                }
            }
            return obj;
        }

        internal string registry_NetRemoteObject_IRISObject_get_oref_from_object(object dotnetObject)
        {
            return registry_NetRemoteObject_IRISObject_get_oref_from_object(dotnetObject, dotnetObject.GetType());
        }

        /// <summary>
        /// A .NET registry match also needs the recorded type to equal type; otherwise live proxies
        /// are searched by identity. Null means the object is in neither registry.
        /// </summary>
        internal string registry_NetRemoteObject_IRISObject_get_oref_from_object(object dotnetObject, Type type)
        {
            foreach (KeyValuePair<string, object> entry in registry_oref_to_object)
            {
                if (entry.Value == dotnetObject && registry_NetRemoteObject_get_type_from_oref(entry.Key) == type)
                {
                    return entry.Key;
                }
            }
            foreach (KeyValuePair<string, WeakReference> entry in registry_oref_to_irisobject)
            {
                WeakReference weakRef = entry.Value;
                if (weakRef.IsAlive && weakRef.Target == dotnetObject)
                {
                    return entry.Key;
                }
            }
            return null;
        }

        internal void CloseUnusedIrisObject(ListItem it)
        {
            // Only list items typed as orefs are queued; others are ignored.
            if (DBType.isOREF(it.type))
            {
                // The oref is decoded with the server locale before it is queued.
                string oref = DBType.GetString(it, ConnectionInfo.serverLocale);
                lock (registry_closed_IRISObject)
                {
                    registry_closed_IRISObject.Add(oref);
                }
            }
        }

        public void CloseUnusedIrisObject(IRISListReader reader)
        {
            // The reader supplies the next oref; null queues nothing.
            string oref = reader.getNextOREF();
            if (oref != null)
            {
                lock (registry_closed_IRISObject)
                {
                    registry_closed_IRISObject.Add(oref);
                }
            }
        }

        public string GetClosedIrisObjects()
        {
            // Null when nothing is queued. Otherwise orefs a and b come back as "a,b", and the
            // list is emptied under the same lock.
            string orefs = null;
            lock (registry_closed_IRISObject)
            {
                if (registry_closed_IRISObject.Count > 0)
                {
                    orefs = string.Join(",", registry_closed_IRISObject.ToArray());
                    registry_closed_IRISObject.Clear();
                }
            }
            return orefs;
        }

        public void ReleaseIRISObjects()
        {
            // Builds a server handle over this connection and asks it to release the queued orefs.
            IRIS iris = IRIS.CreateIRIS(this);
            iris.ReleaseClosedIrisObjects(true);
        }

        public string dump_proxy_maps()
        {
            // Dump NetRemoteObjectMap
            string retval = "NetRemoteObjectMap:";
            // Diagnostic text in three sections: registered .NET objects with hash and type,
            // proxies with hash or "(deleted)" when collected, and the pending-release list.
            bool first = true;
            foreach (KeyValuePair<string, object> entry in registry_oref_to_object)
            {
                string objCaption = registry_NetRemoteObject_get_type_from_oref(entry.Key).FullName;
                // Hashes are shown as 0x and eight hex digits.
                string objHash = "0x" + entry.Value.GetHashCode().ToString("X8");
                retval += ((first ? "" : ",") + entry.Key + " = " + objHash + (objCaption == "" ? "" : " as " + objCaption));
                first = false;
            }

            // Dump IRISObjectMap
            lock(registry_closed_IRISObject)
            {
                retval += "\nIRISObjectMap:";
                first = true;
                foreach (KeyValuePair<string, WeakReference> entry in registry_oref_to_irisobject)
                {
                    object dotnetObject = entry.Value.Target;
                    string objHash;
                    if (dotnetObject != null)
                    {
                        objHash = "0x" + dotnetObject.GetHashCode().ToString("X8");
                    }
                    else
                    {
                        objHash = "(deleted)";
                    }
                    retval += ((first ? "":",") + entry.Key + " = " + objHash);
                    first = false;
                }

                // Dump registry_closed_IRISObject (IRISObjects that are no longer in use by .Net)
                retval += "\nPendingReleaseList:";
                first = true;
                foreach (string oref in registry_closed_IRISObject)
                {
                    retval += (first ? "" : ",") + oref;
                    first = false;
                }
            }
            return retval;
        }

        #endregion

        /// <summary>
        /// Property for ODBC connection
        /// </summary>
        public bool AllowUnboundParameters { get; set; }
        /// <summary>
        /// Fast means fast select or fast insert; each helper tests its flag bits in FeatureOption.
        /// </summary>
        internal bool isFastOption()              { return isFastSelectOption() || isFastInsertOption(); }
        internal bool isFastSelectOption()        { return (FeatureOption & Feature.OptionFastSelect) == Feature.OptionFastSelect; }
        internal bool isFastInsertOption()        { return (FeatureOption & Feature.OptionFastInsert) == Feature.OptionFastInsert; }
        internal bool isColumnsrFIOption()        { return (FeatureOption & Feature.OptionColumnarFI) == Feature.OptionColumnarFI; }

        /// <summary>
        /// Indicates if Gateway is in Use
        /// Gateway uses a shell connection to connect to external applications. These don't 
        /// actually have XDBC backends, that is proxied. 
        /// </summary>
        internal bool IsGateway { get; set; }

        /// <summary>
        /// <para>
        /// Indicates that, after in gateway case, initialization is required for the actual
        /// XDBC connections.
        /// </para>
        /// <para>
        /// Created because the possibility of the connection being borrowed or taken out of the
        /// pool without traditional initailization. Avoids trying to change the pool semantics
        /// to account for the initlization as a special case; empirically that did not fit well.
        /// </para>
        /// </summary>
        internal bool InitializationRequiredForXDBC { get; set; }

        internal void SetGateway(Gateway.Gateway gateway)
        {
            // Applies only to the calling thread.
            Gateways.Value = gateway;
        }

        internal Gateway.Gateway GetGateway()
        {
            // Created on first use per thread and bound to this connection.
            if (Gateways.Value == null)
            {
                Gateways.Value = new Gateway.Gateway(this);
            }

            return Gateways.Value;
        }

        private bool IsGatewayDefined()
        {
            // Only the calling thread's gateway counts; SetStateExecuting uses this to let gateway
            // threads run on a connection that is not Open.
            return Gateways.Value != null;
        }

        /// <summary>
        /// Set only by OpenInternal and cleared by Close; true means the pool supplied the session.
        /// </summary>
        internal bool InPool
        {
            get;
            private set;
        }

        /// <summary>
        /// Static: one value for the whole process, reset to false by every constructor call.
        /// </summary>
        public static bool IgnoreNull { get; set; }

        /// <summary>
        /// Number of statements currently held in
        /// this connection's preparse cache
        /// </summary>
        public int PreparseCacheCount
        {
            get
            {
                // When the field is null, IRISPoolManager.GetPreparseCache is called first, and
                // then the field is read.
                if (preparseCache == null)
                {
                    IRISPoolManager.GetPreparseCache(this);
                }
                return preparseCache.Count;
            }
        }

        internal Hashtable PreparseCache
        {
            get
            {
                // Null after each connection string change, so the next access fetches the table
                // again through the pool manager.
                if (null == preparseCache)
                {
                    IRISPoolManager.GetPreparseCache(this);
                }
                return preparseCache;
            }
        }

        public virtual bool ServerUnicode
        {
            get
            {
                return ConnectionInfo.isUnicodeServer;
            }
        }

        public virtual Encoding ServerEncoding
        {
            get
            {
                // Unicode servers get the UTF-16 encoding; others get the encoding chosen from the
                // locale at login.
                if (ServerUnicode)
                    return unicodeServerEncoding;
                return ConnectionInfo.serverLocale;
            }
        }

        public virtual string ServerLocaleString
        {
            get
            {
                return ConnectionInfo.serverLocaleString;
            }
        }

        internal bool IsSharedMemory
        {
            get
            {
                return ConnectionParams.SharedMemory;
            }
            set
            {
                ConnectionParams.SharedMemory = value;
                // Keeps the device's copy of the parameters in step when a device exists.
                if (this.device != null)
                {
                    this.device.ConnectionParams.SharedMemory = value;
                }
            }
        }

        public virtual bool IsCompactDoubleEnabled
        {
            get
            {
                return ConnectionInfo.compactDoubleEnabled;
            }
        }

        /// <summary>
        /// Retreives the IRIS process ID for this connection (not for pooled 
        /// connection).
        /// </summary>
        public virtual string IRISJobID
        {
            get
            {
                // Throws on a closed connection; the id comes from login.
                if (IsClosed)
                {
                    throw new IRISException(new IRISError("Connection not open", "08003"), this);
                }
                return ConnectionInfo.cacheJobID;
            }
        }

        internal string IRISJob
        {
            set
            {
                // The job id is also passed to the log, when one exists.
                ConnectionInfo.cacheJobID = value;
                if (ConnectionParams.logFile != null)
                {
                    ConnectionParams.logFile.JobID = value;
                }
            }
        }

        public virtual long IRISJobNumber
        {
            get
            {
                if (IsClosed)
                {
                    throw new IRISException(new IRISError("Connection not open", "08003"), this);
                }
                long ret = -1;
                // Takes the part before ':'. For "1234:5" that is 1234. TryParse stores 0 when the
                // part is not numeric, so such ids give 0.
                long.TryParse(ConnectionInfo.cacheJobID.Split(':')[0], out ret);
                return ret;
            }
        }


        /// <summary>
        /// Property for ODBC connection
        /// </summary>
        public string SQLDialect
        {
            get
            {
                // Maps the stored code to its name; an unknown code throws.
                switch (ConnectionParams.sqlDialect)
                {
                    case SQL_DIALECT_DEFAULT:
                        return "cache";
                    case SQL_DIALECT_MSSQL:
                        return "mssql";
                    case SQL_DIALECT_SYBASE:
                        return "sybase";
                }
                throw new IRISException("Invalid sqlDialect: " + ConnectionParams.sqlDialect, this);
            }
            set
            {
                // Names are matched in any case; unknown names, null and empty all select the
                // default dialect.
                if (value != null && value != string.Empty)
                {
                    switch (value.ToUpper())
                    {
                        case "CACHE":
                            ConnectionParams.sqlDialect = SQL_DIALECT_DEFAULT;
                            break;
                        case "MSSQL":
                            ConnectionParams.sqlDialect = SQL_DIALECT_MSSQL;
                            break;
                        case "SYBASE":
                            ConnectionParams.sqlDialect = SQL_DIALECT_SYBASE;
                            break;
                        default:
                            ConnectionParams.sqlDialect = SQL_DIALECT_DEFAULT;
                            break;
                    }
                }
                else
                {
                    ConnectionParams.sqlDialect = SQL_DIALECT_DEFAULT;
                }
            }
        }

        /// <summary>
        /// Property for ODBC connection
        /// </summary>
        public string MetaDataFormat
        {
            get
            {
                // Maps the stored code to its name; an unknown code throws.
                switch (ConnectionParams.metadataformat)
                {
                    case METADATA_MSSQL:
                        return "mssql";
                    case METADATA_ODBC2:
                        return "odbc2";
                    case METADATA_ODBC3:
                        return "odbc3";
                }
                throw new IRISException("Invalid MetaDataFormat: " + ConnectionParams.metadataformat, this);
            }
            set
            {
                // Empty or null selects ODBC2, while any unrecognized name selects MSSQL.
                if (value != null && value != string.Empty)
                {
                    switch (value.ToUpper())
                    {
                        case "ODBC2":
                        case "2":
                        case "TWO":
                            ConnectionParams.metadataformat = METADATA_ODBC2;
                            break;
                        case "ODBC3":
                        case "3":
                        case "THREE":
                            ConnectionParams.metadataformat = METADATA_ODBC3;
                            break;
                        case "MSSQL":
                        default:
                            ConnectionParams.metadataformat = METADATA_MSSQL;
                            break;
                    }
                }
                else
                {
                    ConnectionParams.metadataformat = METADATA_ODBC2;
                }
            }
        }

        /// <summary>
        /// Property for ODBC connection
        /// </summary>
        public string Options
        {
            get
            {
                // Unknown codes read back as "0" rather than throwing.
                switch (ConnectionParams.option)
                {
                    case OPTION_403:
                        return "403";
                    case OPTION_PLACEHOLDER:
                        return "future Use";
                }
                return "0";
            }
            set
            {
                // Only "403" and "FUTURE USE" in any case are recognized; everything else stores
                // 0.
                if (value != null && value != string.Empty)
                {
                    switch (value.ToUpper())
                    {
                        case "403":
                            ConnectionParams.option = OPTION_403;
                            break;
                        case "FUTURE USE":
                            ConnectionParams.option = OPTION_PLACEHOLDER;
                            break;
                        default:
                            ConnectionParams.option = 0;
                            break;
                    }
                }
                else
                {
                    ConnectionParams.option = 0;
                }
            }
        }

        public virtual int ProtocolVersion
        {
            get
            {
                return ConnectionInfo.protocolVersion;
            }
        }

        internal int ServerCursorNumber
        {
            get
            {
                // A recycled number is handed out once and the slot reset. Otherwise the counter
                // advances: with recycled 7 and next 3, calls return 7 and then 4.
                lock (this)
                {
                    if (recycledServerCursorNumber != -1)
                    {
                        int tmpCursorNumber = recycledServerCursorNumber;
                        recycledServerCursorNumber = -1;
                        return tmpCursorNumber;
                    }
                    else
                    {
                        nextServerCursorNumber = nextServerCursorNumber + 1;
                        return nextServerCursorNumber;
                    }
                }
            }
        }

        internal ConnectionInformation ConnectionInfo
        {
            get
            {
                // The information lives on the device, so it is null whenever no device is
                // attached, and setting it then does nothing.
                if (null != device)
                {
                    return device.ConnectionInfo;
                }
                return null;
            }
            set
            {
                if (null != device)
                {
                    device.ConnectionInfo = value;
                }
            }
        }

        public Int32? DelimitedIdentifiers
        {
            get
            {
                // Null when no device is attached.
                if (ConnectionInfo != null)
                {
                    return new Int32?(ConnectionInfo.delimitedIds);
                }
                return null;
            }
        }

        internal ConnectionParameters ConnectionParams { get; private set; }

        [Editor("Microsoft.VSDesigner.Data.OleDb.Design.OleDbConnectionStringEditor, Microsoft.VSDesigner.Data.Design", typeof(UITypeEditor))]
        public override string ConnectionString
        {
            get
            {
                // Returns the normalized string, not the text passed in; empty when none was set.
                return (null != connectionString) ? connectionString : string.Empty;
            }
            set
            {
                // Strings over 1024 characters are rejected before anything else.
                if ((null != value) && (1024 < value.Length))
                {
                    throw ODC.ConnectionStringTooLong();
                }

                // The check goes through State, so a Broken connection also refuses a new string.
                if (this.State != ConnectionState.Closed)
                {
                    throw ADP.OpenConnectionPropertySet("ConnectionString", State);
                }

                // Setting the same string again neither reparses nor drops the preparse table.
                if (connectionString == value)
                    return;

                // Parsing throws on bad values before the table is dropped, leaving the previous
                // settings in place.
                ParseConnectionStringInternal(value);
                preparseCache = null;
            }
        }

        internal string ConnectionKeyString
        {
            get
            {
                return connectionKeyString;
            }
        }

        /// <include file='doc\OleDbConnection.uex' path='docs/doc[@for="OleDbConnection.ConnectionTimeout"]/*' />
        public int ConnectionTimeout
        {
            get
            {
                return ConnectionParams.connectionTimeout;
            }

            set
            {
                // Negative values throw. Large ones are clamped to 2147483 before the open check,
                // and setting it on an open connection throws.
                if (value < 0)
                {
                    throw ODC.NegativeArgument();
                }
                if (value > 2147483)
                {
                    value = 2147483;
                }
                if (IsOpen)
                {
                    throw ODC.CantSetPropertyOnOpenConnection();
                }
                ConnectionParams.connectionTimeout = value;
            }
        }

	#region ODBCConnection properties
        public override string Database
        {
            get { return ConnectionParams.Namespace; }
        }

        public override string DataSource
        {
            get { return ConnectionParams.host; }
        }

        public string Driver
        {
            get
            {
                // Empty string while the connection is not open.
                if (IsOpen)
                {
                    return VersionInfo.IRISProvider;
                }
                return string.Empty;
            }
        }

        internal bool IsOpen
        {
            // Bit test, so Open combined with Executing or Fetching counts as open.
            get { return (0 != (ConnectionState.Open & state)); }
        }

        internal bool IsClosed
        {
            // Exact comparison: Broken is not closed here.
            get { return (ConnectionState.Closed == state); }
        }

        [Category("Logging")]
        [DescriptionAttribute("Indicates an append or overwrite mode for logging")]
        [RefreshProperties(RefreshProperties.All)]
        public bool AppendLogFile
        {
            get
            {
                // False when parameters are missing.
                if (ConnectionParams != null)
                {
                    return ConnectionParams.appendLogFile;
                }
                return false;
            }
            set
            {
                if (ConnectionParams != null)
                {
                    ConnectionParams.appendLogFile = value;
                }
            }
        }

        [Category("Logging")]
        [DescriptionAttribute("An integer type to specify the level of logging details")]
        [RefreshProperties(RefreshProperties.All)]
        public int LoggingType
        {
            get
            {
                if (ConnectionParams != null)
                {
                    return (int)ConnectionParams.logfileType;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                if (ConnectionParams != null)
                {
                    // The integer is cast to the log type unchecked.
                    ConnectionParams.logfileType = (LogFileStream.LogFileType)value;
                }
            }
        }

        [Category("Logging")]
        [DescriptionAttribute("True if the logfile has been opened.")]
        [RefreshProperties(RefreshProperties.All)]
        public bool IsLogging
        {
            get
            {
                // True only while a log exists and is writing.
                return (LogEnable);
            }
        }

        [Category("Logging")]
        [DescriptionAttribute("The name of the the log file.")]
        [RefreshProperties(RefreshProperties.All)]
        public string LogFile
        {
            get
            {
                if (ConnectionParams.logFile != null)
                {
                    return ConnectionParams.logFile.Name;
                }
                return null;
            }
            set
            {
                // Null or empty closes and drops the current log.
                if ((value == null) || (value.Equals("")))
                {
                    if (ConnectionParams.logFile != null)
                    {
                        ConnectionParams.logFile.close();
                        ConnectionParams.logFile = null;
                    }
                }
                else
                {
                    // With no log yet, one is created for the value as given.
                    if (ConnectionParams.logFile == null)
                    {
                        ConnectionParams.logFile = new LogFileStream(value, this.GetHashCode(), ConnectionParams.appendLogFile, ConnectionParams.logfileType);
                    }
                    else
                    {
                        string fullname;
                        if (value.StartsWith("-"))
                        {
                            fullname = value.Substring(1);
                        }
                        fullname = Path.GetFullPath(value);

                        // The full paths are compared case-insensitively; a new stream is created
                        // only when they differ.
                        if (LogFile.ToUpper() != fullname.ToUpper())
                        {
                            ConnectionParams.logFile = new LogFileStream(fullname, this.GetHashCode(), ConnectionParams.appendLogFile, ConnectionParams.logfileType);
                        }
                    }
                }
            }
        }

        [Category("Logging")]
        [DescriptionAttribute("True if loggin is enabled.")]
        [RefreshProperties(RefreshProperties.All)]
        public bool LogEnable
        {
            get
            {
                return (ConnectionParams.logFile != null && ConnectionParams.logFile.WriteLog);
            }
            set
            {
                if (ConnectionParams.logFile != null)
                {
                    // Without a log, setting this does nothing.
                    ConnectionParams.logFile.WriteLog = value;
                }
            }
        }

        public  Feature  FeatureOption
        {  get    { return ConnectionParams.featureOption; }
           // Bits outside 0x33 throw, and an open connection cannot change features.
           set    { if(((int)value & ~0x33) != 0)
                     throw new System.ArgumentOutOfRangeException("FeatureOption", value, "Value not supported"); 
                   if (IsOpen)
                     throw new IRISException(new IRISError("Can not set Feature for open connection or connection in pool")); 
                   ConnectionParams.featureOption = value; }
        }

        /// <summary>
        /// Major version number for the currenlty connected Intersystems IRIS instance.
        /// Defaults to 0, if not connected.
        /// </summary>
        public int IRISMajorVersion
        {
            get { return ConnectionInfo.serverMajorVersion; }
        }

        /// <summary>
        /// Minor (Revision) version number for the currenlty connected Intersystems IRIS instance.
        /// Defaults to 0, if not connected.
        /// </summary>
        public int IRISMinorVersion
        {
            get { return ConnectionInfo.serverMinorVersion; }
        }

        /// <summary>
        /// Size of the data packet to be used for sending a client message
        /// </summary>
        public int PacketSize
        {
            get { return ConnectionParams.packetSize; }
        }

        public int Port
        {
            get { return ConnectionParams.port; }
        }

        public string User
        {
            get { return ConnectionParams.user; }
        }

        public override string ServerVersion
        {
            get
            {
                // Closed connections throw instead of returning a stale version.
                if (IsOpen)
                {
                    return ConnectionInfo.serverVersion;
                }
                else
                {
                    throw ADP.ClosedConnectionError();
                }
            }
        }

        public override ConnectionState State
        {
            get
            {
                // Only an exactly Open state is checked. A dead device turns the stored state into
                // Broken permanently, until Close.
                if ((ConnectionState.Open == state) && (!IsConnectionAlive()))
                {
                    state = ConnectionState.Broken;
                }
                return state;
            }
        }

        /// <summary>
        /// Specifies the size of the Command statement cache created for each connection
        /// </summary>
        public int StatementMaxCacheSize
        {
            get { return MAX_CACHE_SIZE; }
            set
            {
                // Setting the current value changes nothing, not even ITEMS_TO_REMOVE.
                if (MAX_CACHE_SIZE == value)
                {
                    return;
                }
                // Sizes below 5 become 5 with one removal per pass. Otherwise a fifth is removed
                // per pass: 50 gives 10, and 7 gives 1 by integer division.
                if (value < 5)
                {
                    MAX_CACHE_SIZE = 5;
                    ITEMS_TO_REMOVE = 1;
                }
                else
                {
                    MAX_CACHE_SIZE = value;
                    ITEMS_TO_REMOVE = value/5;
                }
            }
        }

        public string WorkstationId
        {
            get
            {
                // A configured workstation id wins; otherwise the machine name.
                if (this.ConnectionParams.workstationID != null && this.ConnectionParams.workstationID.Length > 0)
                    return this.ConnectionParams.workstationID;
                return MachineInfo.MachineName;
            }
        }
        #endregion

        /// <summary>
        /// Start of XEP messages 
        /// </summary>
        /// <param name="data">message buffer</param>
        /// <param name="length">message length</param>
        /// <param name="flush">flush network</param>
        internal void writeXEP(byte[] data, int length, bool flush)
        {
            try
            {
                // Raw bytes go straight to the device stream, bypassing message framing and
                // messageCount.
                device.outputStream.Write(data, 0, length);
                if (flush)
                    device.outputStream.Flush();
            }
            catch (Exception e)
            {
                // I/O and invalid-operation failures close the connection without messaging and
                // are rethrown as communication error 461; other exceptions propagate unchanged.
                if (e is IOException || e is InvalidOperationException)
                {
                    Close(false);
                    throw new IRISException(new IRISError("Communication error: " + e.Message, GetSQLState(461), 461), this, e);
                }
                else
                    throw;
            }
        }

        internal int xepCallError(byte[] data, int length)
        {
            // data already starts with the header, and length counts only the payload, so the
            // header size is added before writing. The reply header is then read and its result
            // returned.
            writeXEP(data, length + MsgHeader.HEADER_SIZE, true);
            if (ConnectionParams.logFile != null)
                ConnectionParams.logFile.dump(data, 0, length, 1, null);
            return inConnMessage.readHeaderXEP(false);
        }

        internal byte[] xepCallReturn(byte[] data, int length)
        {
            // Same framing; the reply comes back as raw bytes.
            writeXEP(data, length + MsgHeader.HEADER_SIZE, true);
            if (ConnectionParams.logFile != null)
                ConnectionParams.logFile.dump(data, 0, length + MsgHeader.HEADER_SIZE, 1, null);
            return inConnMessage.readBytesXEP();
        }

        internal void xepCall(byte[] data, int length)
        {
            // One-way: nothing is read back.
            writeXEP(data, length + MsgHeader.HEADER_SIZE, true);
            if (ConnectionParams.logFile != null) {
                ConnectionParams.logFile.dump(data, 0, length, 1, null);
            }
        }

        internal void xepWriteHeaderAndSend(byte [] header, byte[] buffer, int bufferLength)
        {
            // The header is written without a flush and the buffer with one, so both leave
            // together.
            writeXEP(header, MsgHeader.HEADER_SIZE, false);
            writeXEP(buffer, bufferLength, true);
            if (ConnectionParams.logFile != null)
                ConnectionParams.logFile.dump(buffer, 0, bufferLength, 1, header);
        }

        internal List<byte[]> xepCallReturnListByteArrays (byte[] data, int length)
        {
            // The reply is read as a list of byte arrays.
            writeXEP(data, length + MsgHeader.HEADER_SIZE, true);
            if (ConnectionParams.logFile != null)
                ConnectionParams.logFile.dump(data, 0, length, 1, null);
            return inConnMessage.readListofByteArraysXEP2();
        }

        internal int xepReadHeader(bool b)
        {
            return inConnMessage.readHeaderXEP(b);
        }

        internal string getHostAddress()
        {
            // Address reported by the current device, the same value CONNECT carries for TCP.
            return device.GetLicenseIP;
        }

        public void SetOutputRedirectHandler(string className, string methodname)
        {
            // The class is loaded through the gateway's loader, and the method must take exactly
            // one string. GetMethod returns null when there is none.
            Type type = InterSystems.Data.IRISClient.Gateway.Gateway.loadClass(className);
            outputRedirectHandler = type.GetMethod(methodname, new Type[] { typeof(string) } );
        }
        /// <summary>
        /// 
        /// replace device interface with only one device
        /// </summary>
        internal Device device
        {
            get
            {
                return m_device;
            }

            set
            {
                // Assigning the device also updates the device id in the log, or clears it when
                // null.
                m_device = value;
                if (ConnectionParams.logFile != null)
                {
                    if (m_device == null)
                    {
                        ConnectionParams.logFile.DeviceID = null;
                    }
                    else
                    {
                        ConnectionParams.logFile.DeviceID = m_device.GetHashCode();
                    }
                }
            }

        }

    }
}
