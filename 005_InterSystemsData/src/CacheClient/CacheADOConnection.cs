using System;
using System.IO;
using System.Text;
using System.Data;
using System.Collections;
using System.Data.Common;
using System.Collections.Specialized;
using System.Security.Authentication;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient
{
	/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Class/*"]/*' />
	public class CacheADOConnection : DbConnection, ICloneable, IDbConnection
	{
		/// <summary>
		/// Sent as a two-byte value in the handshake and also used as the second byte of several
		/// command codes below. Login refuses a server whose reported protocol is lower than this
		/// value minus 12, that is below 39.
		/// </summary>
		internal const int PROTOCOL_VERSION = 51;
		/// <summary>
		/// When addCachedPrepare is asked to update and cachedPrepares already holds this many
		/// entries, updateCache evicts aged entries before the new one is stored.
		/// </summary>
		internal const int MAX_CACHE_SIZE = 500;
		/// <summary>
		/// Upper bound on how many entries one eviction pass removes in addPreparseCache and
		/// updateCache; it also sizes the arrays those passes fill.
		/// </summary>
		private  const int ITEMS_TO_REMOVE = 100;

		private  const int ALLOW_ERROR_0 = 0;
		/// <summary>
		/// Allowed-error codes passed to processError: a reply code equal to an allowed one is
		/// returned to the caller instead of being raised as an exception.
		/// </summary>
		private  const int ALLOW_ERROR_100 = 100; /* 100 is end of data */
		private  const int ALLOW_ERROR_403 = 403; /* more Metadata in second and third server messages  */
		private  const int ALLOW_ERROR_404 = 404; /* no more result sets to return error */
		/// <summary>
		/// The combined value 504 is not a bit set; processError compares allowError for equality,
		/// so callers must pass exactly this constant to accept both 100 and 404.
		/// </summary>
		private  const int ALLOW_ERRORS_100_AND_404 = ALLOW_ERROR_100 + ALLOW_ERROR_404;
		/// <summary>
		/// processError returns 418 whatever allowError was passed, so this code never reaches
		/// GetServerError.
		/// </summary>
		private  const int ALLOW_ERROR_418 = 418;

		/// <summary>
		/// Numeric dialect stored in connectionParameters.sqlDialect; the SQLDialect property maps
		/// it to and from the names cache, mssql and sybase.
		/// </summary>
		internal const int SQL_DIALECT_DEFAULT = 0;
		internal const int SQL_DIALECT_MSSQL =1;
		internal const int SQL_DIALECT_SYBASE =2;

		/// <summary>
		/// Metadata formats chosen through the MetaDataFormat property; GetMetaDataFactory may
		/// lower METADATA_MSSQL to METADATA_ODBC2 for older servers.
		/// </summary>
		internal const int METADATA_MSSQL = 1;
		internal const int METADATA_ODBC2 = 2;
		internal const int METADATA_ODBC3 = 3;

		/// <summary>
		/// Values stored by the Options property; its getter maps only these two back to text.
		/// </summary>
		internal const int OPTION_403	= 1;
		internal const int OPTION_PLACEHOLDER	= 2;

		/// <summary>
		/// Two-byte command codes. Each request starts with one of them written through
		/// wire.writeHeader, and the server picks the operation from it, so a value here must match
		/// what the server expects byte for byte.
		/// </summary>
		internal static readonly byte [] HANDSHAKE = {(byte)'H',(byte)'S'};
		internal static readonly byte [] CONNECT = {(byte)'C',(byte)'N'};
		internal static readonly byte [] DISCONNECT = {(byte)'D',(byte)'C'};
		internal static readonly byte [] PREPARE = {(byte)'P',(byte)'P'};
		internal static readonly byte [] DIRECT_UPDATE = {(byte)'D',(byte)'U'};
		internal static readonly byte [] DIRECT_QUERY = {(byte)'D',(byte)'Q'};
		internal static readonly byte [] DIRECT_STORED_PROCEDURE = {(byte)'D',(byte)'S'};
		internal static readonly byte [] PREPARE_DIALECT = {(byte)'P',(byte)'D'};
		internal static readonly byte [] DIRECT_EXECUTE_DIALECT = {(byte)'D',(byte)'D'};		
		internal static readonly byte [] PREPARED_UPDATE_EXECUTE = {(byte)'P',(byte)'U'};
		internal static readonly byte [] PREPARED_QUERY_EXECUTE = {(byte)'P',(byte)'Q'};
		internal static readonly byte [] FETCH_DATA = {(byte)'F',(byte)'D'};
		internal static readonly byte [] CLOSE_CURSOR = {(byte)'C',(byte)'C'};
		internal static readonly byte [] PREPARE_STORED_PROCEDURE = {(byte)'S',(byte)'P'};
		internal static readonly byte [] STORED_PROCEDURE_UPDATE_EXECUTE = {(byte)'S',(byte)'U'};
		internal static readonly byte [] STORED_PROCEDURE_QUERY_EXECUTE = {(byte)'S',(byte)'Q'};
		internal static readonly byte [] STORED_PROCEDURE_FETCH_DATA = {(byte)'S',(byte)'F'};
		internal static readonly byte [] EXECUTE_MULTIPLE_RESULT_SETS = {(byte)'M',(byte)'S'};
		internal static readonly byte [] MULTIPLE_RESULT_SETS_FETCH_DATA = {(byte)'M',(byte)'D'};
		internal static readonly byte [] GET_MORE_RESULTS = {(byte)'M',(byte)'R'};
		internal static readonly byte [] GET_STREAM_SIZE = {(byte)'S',(byte)'S'};
		internal static readonly byte [] RETRIEVE_STREAM = {(byte)'R',(byte)'S'};
		internal static readonly byte [] OPEN_STREAM = {(byte)'O',(byte)'S'};
		internal static readonly byte [] READ_STREAM = {(byte)'J',(byte)'S'};
		internal static readonly byte [] READ_STREAM_ODBC = {(byte)'A',(byte)'S'};
		internal static readonly byte [] STORE_BINARY_STREAM = { (byte)'S', (byte)'B' };
		internal static readonly byte [] STORE_CHARACTER_STREAM = { (byte)'S', (byte)'M' };
		internal static readonly byte [] STREAM_GET_BYTES = { (byte)'G', (byte)'B' };
		internal static readonly byte [] STREAM_SET_BYTES = { (byte)'S', (byte)'Z' };
		internal static readonly byte [] STREAM_TRUNCATE = { (byte)'S', (byte)'X' };
		internal static readonly byte [] STREAM_GET_POSITION = { (byte)'G', (byte)'P' };
		internal static readonly byte [] CLOSE_STREAM = { (byte)'C', (byte)'S' };
		internal static readonly byte [] GET_CACHE_RESULT_SET_OBJECT = {(byte)'F',(byte) 'R'};
		internal static readonly byte [] GET_STRUCT_OBJECT = {(byte)'F',(byte)'S'};
		internal static readonly byte [] COMMIT = { (byte)'T', (byte)'C' };
		internal static readonly byte [] ROLLBACK = { (byte)'T', (byte)'R' };
		internal static readonly byte [] READ_COMMITTED = {(byte)'R',(byte)'C'};
		internal static readonly byte [] READ_UNCOMMITTED = {(byte)'R',(byte)'U'};
		internal static readonly byte [] AUTOCOMMIT_OFF = {(byte)'A',(byte)'F'};
		internal static readonly byte [] AUTOCOMMIT_ON = {(byte)'A',(byte)'N'};
		internal static readonly byte [] TOGGLE_SYNCHRONOUS_COMMIT = {(byte)'T',(byte)'S'};
		internal static readonly byte [] GET_AUTO_GENERATED_KEYS = { (byte)'G', (byte)'G'};
		internal static readonly byte[] IN_TRANSACTION = {(byte)'I',(byte)'T'};

		/// <summary>
		/// Catalog request kinds; executeCatalogQuery takes one of these as its kind argument and
		/// sends it in the command header together with up to four string arguments.
		/// </summary>
		internal static readonly byte[] JDBC_BESTROWID = {(byte)'B',(byte)'R'};
		internal static readonly byte[] JDBC_CATALOGS = {(byte)'C',(byte)'A'};
		internal static readonly byte[] JDBC_COLUMNPRIV = {(byte)'C',(byte)'P'};
		internal static readonly byte[] JDBC_COLUMNS = {(byte)'C',(byte)'O'};
		internal static readonly byte[] JDBC_CROSSREFERENCE = {(byte)'C',(byte)'R'};
		internal static readonly byte[] JDBC_EXPORTEDKEYS = {(byte)'E',(byte)'K'};
		internal static readonly byte[] JDBC_IMPORTEDKEYS = {(byte)'I',(byte)'K'};
		internal static readonly byte[] JDBC_INDEXINFO = {(byte)'I',(byte)'I'};
		internal static readonly byte[] JDBC_PRIMARYKEYS = {(byte)'P',(byte)'K'};
		internal static readonly byte[] JDBC_PROCEDURECOL = {(byte)'P',(byte)'C'};
		internal static readonly byte[] JDBC_PROCEDURES = {(byte)'P',(byte)'R'};
		internal static readonly byte[] JDBC_SCHEMAS = {(byte)'S',(byte)'C'};
		internal static readonly byte[] JDBC_TABLEPRIV = {(byte)'T',(byte)'P'};
		internal static readonly byte[] JDBC_TABLES = {(byte)'T',(byte)'A'};
		internal static readonly byte[] JDBC_TABLETYPES = {(byte)'T',(byte)'T'};
		internal static readonly byte[] JDBC_TYPEINFO = {(byte)'T',(byte)'I'};
		internal static readonly byte[] JDBC_VERSIONCOL = {(byte)'V',(byte)'C'};
		/// <summary>
		/// Lower-case counterparts of the catalog kinds above, sent the same way through
		/// executeCatalogQuery.
		/// </summary>
		internal static readonly byte[] ODBC_BESTROWID = {(byte)'b',(byte)'r' };
		internal static readonly byte[] ODBC_CATALOGS = {(byte)'c', (byte)'a' };
		internal static readonly byte[] ODBC_COLUMNPRIV = {(byte)'c', (byte)'p'};
		/// <summary>
		/// These variants put PROTOCOL_VERSION in the second byte instead of a letter, so changing
		/// that constant also changes the codes they send.
		/// </summary>
		internal static readonly byte[] ODBC_COLUMNS_35 = {(byte)'c',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] ODBC_CROSSREFERENCE_35 = {(byte)'r',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] ODBC_EXPORTEDKEYS_35 = {(byte)'e',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] ODBC_IMPORTEDKEYS_35 = {(byte)'i',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] ODBC_PROCEDURECOL_35 = {(byte)'p',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] ODBC_TYPEINFO_35 = {(byte)'t',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] ODBC_COLUMNS = {(byte)'c',(byte)'o' };
		internal static readonly byte[] ODBC_CROSSREFERENCE = {(byte)'c', (byte)'r' };
		internal static readonly byte[] ODBC_EXPORTEDKEYS = {(byte)'e',(byte)'k' };
		internal static readonly byte[] ODBC_IMPORTEDKEYS = {(byte)'i',(byte)'k' };
		internal static readonly byte[] ODBC_INDEXINFO = {(byte)'i',(byte)'i' };
		internal static readonly byte[] ODBC_PRIMARYKEYS = {(byte)'p',(byte)'k' };
		internal static readonly byte[] ODBC_PROCEDURECOL = {(byte)'p',(byte)'c' };
		internal static readonly byte[] ODBC_PROCEDURES = {(byte)'p', (byte)'r' };
		internal static readonly byte[] ODBC_SCHEMAS = {(byte)'s',(byte)'c' };
		internal static readonly byte[] ODBC_STATISTICS = {(byte)'s',(byte)'t' };
		internal static readonly byte[] ODBC_TABLEPRIV = {(byte)'t', (byte)'p'};
		internal static readonly byte[] ODBC_TABLES = {(byte)'t', (byte)'a' };
		internal static readonly byte[] ODBC_TABLETYPES = {(byte)'t', (byte)'t' };
		internal static readonly byte[] ODBC_TYPEINFO = {(byte)'t', (byte)'i' };
		internal static readonly byte[] ODBC_VERSIONCOL = {(byte)'v',(byte)'c' };

		internal static readonly byte[] JDBC_UDTS = {(byte)'U', (byte)'T'};
		internal static readonly byte[] JDBC_SUPER_TYPES = {(byte)'S', (byte)'Y'};
		internal static readonly byte[] JDBC_SUPER_TABLES = {(byte)'S', (byte)'L'};
		internal static readonly byte[] JDBC_GET_ATTRIBUTES = {(byte)'A', (byte)'T'};
		internal static readonly byte[] JDBC_GET_FUNCTION_COLUMNS = {(byte)'F', (byte)'C'};
		internal static readonly byte[] JDBC_GET_FUNCTIONS = {(byte)'F', (byte)'N'};
		internal static readonly byte [] JDBC_CLIENT_INFO_PROPERTIES = {(byte)'C', (byte)'F'};
		internal static readonly byte [] SET_CLIENT_INFO_PROPERTIES = {(byte)'C', (byte)'G'};

		internal static readonly byte[] XA_START = {(byte)'X', (byte)'S'};
		internal static readonly byte[] XA_END = {(byte)'X', (byte)'E'};
		internal static readonly byte[] XA_FORGET = {(byte)'X', (byte)'F'};
		internal static readonly byte[] XA_PREPARE = {(byte)'X', (byte)'P'};
		internal static readonly byte[] XA_COMMIT = {(byte)'X', (byte)'C'};
		internal static readonly byte[] XA_ROLLBACK = {(byte)'X', (byte)'R'};
		internal static readonly byte[] XA_RECOVER = {(byte)'X', (byte)'V'};

		internal static readonly byte[] EXECUTE_STATIC_CURSOR = {(byte)'E', (byte)'X'};
		internal static readonly byte[] DIRECT_STATIC_CURSOR = {(byte)'D', (byte)'X'};
		internal static readonly byte[] FETCH_STATIC_CURSOR = {(byte)'F', (byte)'X'};
		/// <summary>
		/// UPDATE_CACHE is followed by a count and that many server cursor numbers in updateCache
		/// and clearCache; RESET_CONNECTION is written by ResetConnection and GET_SERVER_ERROR by
		/// GetServerError.
		/// </summary>
		internal static readonly byte[] UPDATE_CACHE = {(byte)'U', (byte)'C'};
		internal static readonly byte[] RESET_CONNECTION = {(byte)'R', (byte)'N'};
		internal static readonly byte[] GET_SERVER_ERROR = {(byte)'O', (byte)'E'};
		internal static readonly byte[] EXECUTE_STATEMENT_BATCH = {(byte)'E', (byte)'B'};
		internal static readonly byte[] CLOSE_STATEMENT = {(byte)'C',(byte)'U'};

		internal static readonly byte[] QUICK_LOAD = {(byte)'Q',(byte)'L'};
		internal static readonly byte[] QUICK_CHILD_TABLE_LOAD = {(byte)'Q',(byte)'Z'};
		internal static readonly byte[] QUICK_CHILD_TABLE_CREATE = {(byte)'Q',(byte)'X'};
		internal static readonly byte[] QUICK_CHILD_TABLE_REMOVE = {(byte)'Q',(byte)'K'};
		internal static readonly byte[] QUICK_STORE = {(byte)'Q',(byte)'S'};
		internal static readonly byte[] QUICK_CREATE = {(byte)'Q',(byte)'C'};
		internal static readonly byte[] QUICK_REMOVE = {(byte)'Q',(byte)'R'};
		internal static readonly byte[] QUICK_FIND_ROWID_BY_PK = {(byte)'Q',(byte)'1'};
		internal static readonly byte[] QUICK_FIND_ROWID_BY_CONSTRAINT = {(byte)'Q',(byte)'2'};
		/// <summary>
		/// Like the _35 codes, this one uses PROTOCOL_VERSION as its second byte while its
		/// neighbours use characters.
		/// </summary>
		internal static readonly byte[] QUICK_FIND_PK_BY_CONSTRAINT = {(byte)'Q',(byte)PROTOCOL_VERSION};
		internal static readonly byte[] QUICK_REMOVE_BY_PK = {(byte)'Q',(byte)'4'};
		internal static readonly byte[] QUICK_CREATE_BY_PK = {(byte)'Q',(byte)'5'};
		internal static readonly byte[] QUICK_STORE_BY_PK = {(byte)'Q',(byte)'6'};
		internal static readonly byte[] QUICK_LOAD_BY_PK = {(byte)'Q',(byte)'7'};
		internal static readonly byte[] QUICK_CHILD_TABLE_REMOVE_BY_PK = {(byte)'Q',(byte)'8'};
		internal static readonly byte[] QUICK_CHILD_TABLE_CREATE_BY_PK = {(byte)'Q',(byte)'9'};
		internal static readonly byte[] QUICK_CHILD_TABLE_LOAD_BY_PK = {(byte)'Q',(byte)'A'};
		internal static readonly byte[] QUICK_GET_CHILDREN_PKS = {(byte)'Q',(byte)'B'};
		internal static readonly byte[] QUICK_GET_CHILDREN_PKS_BY_PK = {(byte)'Q',(byte)'D'};
		internal static readonly byte[] QUICK_FIND_PK_BY_ROWID = {(byte)'Q',(byte)'E'};
		internal static readonly byte[] QUICK_BULK_LOAD = {(byte)'Q',(byte)'M'};
		internal static readonly byte[] QUICK_BULK_CREATE = {(byte)'Q',(byte)'N'};
		internal static readonly byte[] QUICK_BULK_STORE = {(byte)'Q',(byte)'O'};
		internal static readonly byte[] QUICK_BULK_SAVE_BY_PK = {(byte)'Q',(byte)'W'};
		internal static readonly byte[] QUICK_QUERY = {(byte)'Q',(byte)'Q'};
		internal static readonly byte[] QUICK_JPA_FLUSH = {(byte)'Q',(byte)'F'};

		/// <summary>
		/// PING is the round trip used by both ping overloads; IS_TWO_FACTOR_ENABLED,
		/// SEND_TWO_FACTOR_TOKEN and STREAM_SET_PREFETCH_SIZE are written by isTwoFactorEnabled,
		/// sendTwoFactorToken_Internal and sendStreamPrefetchSizeMessage.
		/// </summary>
		internal static readonly byte [] GET_CACHE_INFO = {(byte) 'C', (byte) 'I'};
		internal static readonly byte [] PING = {(byte) 'P', (byte) 'G'};
		internal static readonly byte [] PING_TWO = {(byte) 'P', (byte) '2'};		
		internal static readonly byte [] IS_TWO_FACTOR_ENABLED = {(byte) '2', (byte) 'E'};
		internal static readonly byte [] SEND_TWO_FACTOR_TOKEN = {(byte) '2', (byte) 'F'};
		internal static readonly byte[] STREAM_SET_PREFETCH_SIZE = { (byte)'S', (byte)'N' };

		/*Since these are non-static members, they will get recreated with evey new instance of a connection.
		Fine for .NET since it is a lightweight object anyway*/
		internal Hashtable cachedPrepares = new Hashtable();
		/// <summary>
		/// Counter for numbering server cursors; ServerCursorNumber and executeCatalogQuery
		/// pre-increment it, so the first number issued is 1, and ResetConnection sets it back to
		/// 0.
		/// </summary>
		internal int nextServerCursorNumber = 0;
		/// <summary>
		/// A cursor number waiting to be reused by ServerCursorNumber on protocol 44 or later; -1
		/// means none is waiting.
		/// </summary>
		internal int recycledServerCursorNumber = -1;
		/// <summary>
		/// Besides carrying the sequence count passed to send, this object is the lock every
		/// request/reply exchange holds, so two threads cannot interleave their writes and reads on
		/// the one link.
		/// </summary>
		internal MessageCount messageCount;

		/// <summary>
		/// Filled on first use through CachePoolManager.GetPreparseCache and set to null when
		/// ConnectionString changes, so the next access fetches the cache again for the new
		/// settings.
		/// </summary>
		internal Hashtable preparseCache;

		/// <summary>
		/// Client copy of the auto-commit mode. Login sends it as 1 or 2, the AutoCommit setter
		/// sends the matching command, and ResetConnection sets it back to true without telling the
		/// server.
		/// </summary>
		bool autoCommit = true;
		/// <summary>
		/// Weak so that an abandoned transaction can still be collected; TransactionReset and
		/// SetStateExecuting read its Target and treat a collected one as absent.
		/// </summary>
		internal WeakReference weakTransaction;

		/// <summary>
		/// Built once by GetMetaDataFactory; the metadata format in force at that first call stays
		/// fixed for the connection's life.
		/// </summary>
		internal CacheMetaDataFactory metaDataFactory = null;

		/// <summary>
		/// Created by Login and set to null by the non-pooled Close path; every send and reply read
		/// in this class goes through these two.
		/// </summary>
		internal InStream inConnMessage;
		internal OutStream outConnMessage;
		/// <summary>
		/// The physical link; it also holds ConnectionInfo, so version and encoding data go away
		/// with it.
		/// </summary>
		internal Device device;
		/// <summary>
		/// Read by checkOutStandingFetches to find a command whose fetch replies are still unread.
		/// </summary>
		internal CacheCommand activeFetchStatement;

		/// <summary>
		/// Occurs when we receive Info Message from server.
		/// </summary>
		public event CacheInfoMessageEventHandler InfoMessage;
		/// <summary>
		/// Occurs when we change the connection state.
		/// </summary>
		public override event System.Data.StateChangeEventHandler StateChange;
		/// <summary>
		/// Raised by OnStateChange after StateChange, and only when the new state is exactly
		/// Closed.
		/// </summary>
		internal event System.Data.StateChangeEventHandler StateClosed;

		/// <summary>
		/// UTF-16 little-endian without a byte order mark, shared by every connection;
		/// ServerEncoding returns it for Unicode servers instead of the locale encoding.
		/// </summary>
		private static Encoding unicodeServerEncoding = new UnicodeEncoding(false, false);


		private bool allowUnboundParameters = false;

		public bool AllowUnboundParameters
		{
			get { return allowUnboundParameters; }
			set { allowUnboundParameters = value; }
		}

		/// <summary>
		/// Holds the normalized string built by NormalizeConnectionString, not the text the caller
		/// passed.
		/// </summary>
		private string connectionString = null;
		/// <summary>
		/// Pool lookup key built by createConnectionKeyString from host, port, namespace and either
		/// the credentials or the SSL marker.
		/// </summary>
		private string connectionKeyString = null;
		private ConnectionParameters connectionParameters;
		/// <summary>
		/// Flag set of ConnectionState values; Executing and Fetching are ORed onto Open while a
		/// command runs.
		/// </summary>
		private ConnectionState state;


		/// <summary>
		/// This protects against the case where IsGateway == true. 
		/// Then it does not attempt to close the physical connection
		/// when in fact, it does not have one
		/// </summary>
		bool isGateWay = false;
		/// <summary>
		/// When true, Open only marks the state Open and skips device creation and login.
		/// </summary>
		internal bool IsGateway
		{
			set { isGateWay = value; }
			get { return isGateWay; }
		}

		/// <summary>
		/// Specifies if this ado.net connection has been added to the pool
		/// </summary>
		private bool inPool = false;
		/// <summary>
		/// Set by OpenInternal from the pool's answer and cleared on Close; Close uses it to choose
		/// between handing the link back to the pool and sending a disconnect.
		/// </summary>
		internal bool InPool
		{
			get { return inPool; }
			private set { inPool = value; }
		}

		/// <summary>
		/// Static, so one value covers all connections; the constructor resets it to false each
		/// time a connection is created.
		/// </summary>
		private static bool ignoreNull = false;

		/// <summary>
		/// For IEnumerator. Null values for strings are not returned, the default is to send an empty string.
		/// Note that this is a static value and applies to all connections
		/// </summary>
		public static bool IgnoreNull
		{
			get { return ignoreNull; }
			set { ignoreNull = value;}
		}

	    public int PreparseCacheCount
	    {
	        get
	        {
	            // The Count read below relies on GetPreparseCache having assigned preparseCache
	            // for this connection.
	            if (preparseCache == null)
	            {
	                CachePoolManager.GetPreparseCache(this);
	            }
	            return preparseCache.Count;
	        }
	    }

		internal Hashtable PreparseCache
		{
			get
			{
				if (preparseCache == null)
				{
					CachePoolManager.GetPreparseCache(this);
				}
				return preparseCache;
			}
		}

		/// <summary>
		/// Keeps the preparse cache under connectionParameters.preparseCacheSize by aging. When
		/// full, it scans for entries whose refCount equals 1, then 2 and so on up to the highest
		/// refCount seen, marking only entries with no parameters or verified by the server, and
		/// removes up to ITEMS_TO_REMOVE before storing stmt. Example: limit 2 with entries at
		/// refCount 1 (unverified parameters) and 3: passes 1 and 2 mark nothing, pass 3 marks the
		/// second, it is removed and stmt is added.
		/// </summary>
		internal virtual void addPreparseCache(CacheCommand stmt)
		{
			/*
			 * This routine does a flush of the preparseCache when it
			 * reaches the soft limit of it's size
			 * 
			 * pick up CachedSQL objects that have 0 prepareCounts.
			 * Reset the counts to 0 on all others as a way of aging them.
			 */

			lock (PreparseCache.SyncRoot)
			{
				// With preparseCacheSize zero or negative this branch is taken even on an empty
				// cache, and the early return below then leaves stmt out, so nothing is ever
				// cached.
				if (PreparseCache.Count >= connectionParameters.preparseCacheSize)
				{
					if (connectionParameters.logFile != null)
					{
						this.connectionParameters.logFile.logApi("addPreparseCache Cleaning up");
					}
					IEnumerator enumer = PreparseCache.Keys.GetEnumerator();
					if (!enumer.MoveNext())
					{
						return;
					}
					// Keys are collected first and removed after the scan, because removing from a
					// Hashtable while its key enumerator is in use would invalidate the
					// enumerator.
					string[] flushList = new string[ITEMS_TO_REMOVE];
					int flushCount = 0;
					int refCountToRemove = 1;
					int highestRefCount = 1;
					CachedSQL cSql;
					while (true)
					{
						cSql = (CachedSQL) PreparseCache[enumer.Current];
						// highestRefCount is only raised during the first pass, which visits every
						// entry, so it ends as the maximum refCount in the cache.
						if (refCountToRemove == 1 && cSql.refCount > highestRefCount)
						{
							highestRefCount = cSql.refCount;
						}
						if (cSql.refCount == refCountToRemove)
						{
							// Entries that still have parameters and have not been verified by the
							// server are never evicted at any refCount.
							if (cSql.parameters.Count == 0 || cSql.serverVerified)
							{
								flushList[flushCount++] = (string) enumer.Current;
							}
						}

						if (flushCount == ITEMS_TO_REMOVE)
						{
							break;
						}
						if (refCountToRemove > highestRefCount)
						{
							break;
						}
						// End of a pass: move on to the next refCount and restart the enumerator
						// from the first key.
						if (!enumer.MoveNext())
						{
							refCountToRemove++;
							if (refCountToRemove > highestRefCount)
							{
								if (connectionParameters.logFile != null)
								{
									this.connectionParameters.logFile.logApi("addPreparseCache hit unremovable entries");
								}
								break;
							}
							enumer.Reset();
							enumer.MoveNext();
						}

					}
					// Nothing could be evicted, so the method returns and stmt is not added to the
					// full cache.
					if (flushCount == 0)
					{
						return;
					}
					for (int i = 0; i < flushCount; i++)
					{
						PreparseCache.Remove(flushList[i]);
					}

					if (connectionParameters.logFile != null)
					{
						this.connectionParameters.logFile.logApi
							("PreparseCache Statments Removed: " + flushCount + "   Remaining: " +
							PreparseCache.Count);
					}
				}
				if (connectionParameters.logFile != null && stmt == null)
				{
					this.connectionParameters.logFile.logApi
						("addPreparseCache stmt: null");
				}
				// Keyed by command text, so a command whose text is already present replaces the
				// older entry.
				PreparseCache[stmt.CommandText]
					= new CachedSQL(stmt);
			}
		}

		//=========================================================================
		// .NET DbConnection metods
		//========================================================================


		/// <summary>
		/// Initializes a new instance of the <see cref="CacheADOConnection"/> class.
		/// </summary>
		public CacheADOConnection()
		{
			// A new connection starts Closed with default parameters and empty caches; nothing is
			// sent until Open.
			state = ConnectionState.Closed;
			connectionParameters = new ConnectionParameters();
			AllowUnboundParameters = false;
			// Since IgnoreNull is static, this resets it for every existing connection too.
			IgnoreNull = false;
			IsGateway = false;
			InPool = false;

			// Suppresses the finalizer inherited from the component base, so cleanup happens only
			// through Close or Dispose.
			GC.SuppressFinalize(this);

			cachedPrepares = new Hashtable();
			// messageCount must exist before any request, since it is both the sequence source and
			// the exchange lock.
			messageCount = new MessageCount();
		}

		/// <summary>Private constructor for cloning</summary>
		/// <param name="connection">CacheADOConnection object from which to clone</param>
		private CacheADOConnection(CacheADOConnection connection)
			: this()
		{
			// The clone runs the default constructor first, so it gets its own empty caches,
			// Closed state and no device; only the two strings and a copy of the parameters are
			// taken over, and the string is not parsed again.
			connectionString = connection.connectionString;
			connectionKeyString = connection.connectionKeyString;
			connectionParameters = connection.connectionParameters.Copy();
		}

		/// <overloads>Initializes a new instance of the <see cref="CacheADOConnection"/> class.</overloads>
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Constructor/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Constructor/*"]/*' />
		public CacheADOConnection(string connectionString) 
			: this()
		{
			// The ConnectionString setter parses the text and applies every option immediately.
			ConnectionString = connectionString; 
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Constructor/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Constructor/*"]/*' />
		public CacheADOConnection(
			string host,
			string port,
			string nsp,
			string username,
			string password)
			: this()
		{
			// The parts are quoted by GetConnectionString before parsing, so a password holding
			// ';' survives as one value.
			ConnectionString = CacheADOConnection.GetConnectionString(host,port,nsp,username,password,null);
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Constructor/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Constructor/*"]/*' />
		/// <param name="logfile">Full path to the log file to be used by this connection.</param>
		public CacheADOConnection(
			string host,
			string port,
			string nsp,
			string username,
			string password,
			string logfile)
			: this()
		{
			ConnectionString = CacheADOConnection.GetConnectionString(host,port,nsp,username,password,logfile);
		}

		/// <summary>
		/// Builds a connection string from the parts, quoting each through QuoteConnectionValue. A
		/// null or empty part is written as nothing, which the parser reads back as an empty value.
		/// Example: host h;x gives Server = "h;x", and because a quote is present
		/// ParseConnectionString takes its quote-aware branch.
		/// </summary>
		public static string GetConnectionString(
			string host,
			string port,
			string nsp,
			string username,
			string password,
			string logfile)
		{
			// Each value is quoted, so a value holding ';' or '=' stays one value when the string
			// is parsed again.
			if(logfile == null)
				return ("Server = " + QuoteConnectionValue(host)
					+ "; Port = " + QuoteConnectionValue(port)
					+ "; Namespace  = " + QuoteConnectionValue(nsp)
					+ "; User ID = " + QuoteConnectionValue(username)
					+ "; Password = " + QuoteConnectionValue(password));
			else
				return ("Server = " + QuoteConnectionValue(host)
					+ "; Port = " + QuoteConnectionValue(port)
					+ "; Namespace  = " + QuoteConnectionValue(nsp)
					+ "; User ID = " + QuoteConnectionValue(username)
					+ "; Password = " + QuoteConnectionValue(password)
					+ "; LogFile = " + QuoteConnectionValue(logfile));
		}

		/// <summary>
		/// Chooses the double quote unless the value itself begins with one, then the single quote,
		/// and doubles each occurrence of the chosen quote inside, which the parser reads back as
		/// one character. Example: pa"ss becomes "pa""ss"; "x becomes '"x'.
		/// </summary>
		private static string QuoteConnectionValue(string value)
		{
			if (value == null || value.Length == 0)
			{
				return value;
			}
			string q = (value[0] == '"') ? "'" : "\"";
			return q + value.Replace(q, q + q) + q;
		}

		protected DbProviderFactory DbProviderFactory
		{
			// Every connection reports the one shared CacheFactory.Instance.
			get { return CacheFactory.Instance; }
		}

		internal DbProviderFactory ProviderFactory
		{
			get { return this.DbProviderFactory; }
		}
		/// <summary>
		/// Gets Transaction's state of current connection.
		/// </summary>
		/// <value><see langword="true"/> if <see cref="CacheTransaction"></see> is activated; otherwise <see langword="false"/>.</value>
		public bool IsTransactionActive
		{
			// Each read costs a server round trip through TransactionLevel and throws the same way
			// when closed or on protocol below 41.
			get { return (TransactionLevel > 0); }
		}
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/TransactionLevel/Doc[@File="CacheConnection.cs" and @Path="CacheTransactions/TransactionLevel/*"]/*' />
		public int TransactionLevel
		{
			// Sends IN_TRANSACTION and takes the value returned by readHeader as the nesting
			// level; -1 as the allowed-error argument matches processError's rule of handing any
			// code back as is.
			get
			{
				if (ConnectionInfo.protocolVersion < 41)
				{
					throw new CacheException(new CacheError("Not supported for protocol < 41", "IM001"), this);
				}
				if (IsClosed)
				{
					throw new CacheException(new CacheError("Connection not open", "08003"), this);
				}
				int ret = 0;
				// Holding messageCount keeps this request and its reply from interleaving with
				// another thread's exchange.
				lock (messageCount)
				{
					outConnMessage.wire.writeHeader(CacheADOConnection.IN_TRANSACTION);
					outConnMessage.send(messageCount.Count);
					ret = inConnMessage.readHeader(0, 0, -1);                    
				}
				return ret;
			}
		}
		
		/// <summary>
		///  NOTE: The JDBC docs say that when the user toggles autocommit, if the
		///  current transaction is active, then that transaction should be
		///  committed before executing the new toggled state.  This requires
		///  the client be aware of transaction state all the time.  This
		///  client opts not to do this, and requires the user to check for
		///  active transactions and commit and/or rollback when necessary
		///
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/AutoCommit/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/AutoCommit/*"]/*' />
		/// </summary>
		internal bool AutoCommit
		{
			// Returns the client copy; no server call is made.
			get
			{
				if (IsClosed)
				{
					throw new CacheException(new CacheError("Connection not open", "08003"), this);
				}
				return autoCommit;
			}

			set
			{
				// The local flag changes before the command is sent, and no reply is read for the
				// toggle.
				lock (this)
				{
					if (IsClosed)
					{
						throw new CacheException(new CacheError("Connection not open", "08003"), this);
					}

					autoCommit = value;

					lock (messageCount)
					{
						if (value)
						{
							outConnMessage.wire.writeHeader(CacheADOConnection.AUTOCOMMIT_ON);
						}
						else
						{
							outConnMessage.wire.writeHeader(CacheADOConnection.AUTOCOMMIT_OFF);
						}
						outConnMessage.send(messageCount.Count);
					}
				}
			}
		}

		/// <summary>
		/// For .NET Transactions 
		/// </summary>
		/// <returns>CacheTransaction</returns>
		public CacheTransaction BeginTransaction()
		{
			// The parameterless form defaults to ReadCommitted.
			return BeginTransaction(IsolationLevel.ReadCommitted);
		}

		/// <overloads>Begins a new transaction.</overloads>
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/BeginTransaction/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/BeginTransaction/*"]/*' />
		public CacheTransaction BeginTransaction(System.Data.IsolationLevel isolevel)
		{
			// Unspecified becomes ReadCommitted; for other levels the setter, and so its server
			// message, runs only when the level differs from the current one.
			if (isolevel == IsolationLevel.Unspecified)
			{
				TransactionIsolation = IsolationLevel.ReadCommitted;
			}
			else if (TransactionIsolation != isolevel)
			{
				TransactionIsolation = isolevel;
			}
			// The transaction is recorded weakly before its BeginTransaction runs, so
			// SetStateExecuting can already check commands against it.
			CacheTransaction transaction = new CacheTransaction(this);
			weakTransaction = new WeakReference(transaction);
			transaction.BeginTransaction();
			return transaction;
		}

		protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
		{
			return BeginTransaction(isolationLevel);
		}

		/// <summary>
		/// Sends COMMIT and reads the reply header with 0 as the allowed error, so a failing commit
		/// surfaces from the reply read.
		/// </summary>
		internal void commit()
		{
			if (IsClosed)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}

			lock (messageCount)
			{
				outConnMessage.wire.writeHeader(CacheADOConnection.COMMIT);
				outConnMessage.send(messageCount.Count);
				inConnMessage.readHeader(0, 0, 0);
			}
		}

		/// <summary>
		/// Same exchange as commit, with the ROLLBACK code.
		/// </summary>
		internal void rollback()
		{
			if (IsClosed)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}

			lock (messageCount)
			{
				outConnMessage.wire.writeHeader(CacheADOConnection.ROLLBACK);
				outConnMessage.send(messageCount.Count);
				inConnMessage.readHeader(0, 0, 0);
			}
		}

		/// <summary>
		/// Returns the list of metadata collections that are supplied by the ADO.NET provider for Cache.
		/// </summary>
		public override DataTable  GetSchema()
		{
			// With no name, the list of available metadata collections is returned.
			return GetSchema(DbMetaDataCollectionNames.MetaDataCollections, null);
		}

		/// <summary>
		/// Returns schema information for the specified collection name.
		/// </summary>
		/// <param name="collectionName"></param>
		public override DataTable  GetSchema(string collectionName)
		{
			return GetSchema(collectionName, null);
		}

		private CacheMetaDataFactory GetMetaDataFactory()
		{
			// Created once; for the MSSQL format the server must be at least 2014.2, else the
			// format is lowered to ODBC2 in connectionParameters for good. Example: 2013.5 and
			// 2014.1 give ODBC2, 2014.2 and 2015.0 keep MSSQL. This reads ConnectionInfo, so the
			// first call needs a device.
			if (metaDataFactory == null)
			{
				if (connectionParameters.metadataformat == METADATA_MSSQL)
				{
					if (ConnectionInfo.serverMajorVersion < 2014 || (ConnectionInfo.serverMajorVersion == 2014 && ConnectionInfo.serverMinorVersion<2))
					{
						connectionParameters.metadataformat = METADATA_ODBC2;
					}
				}
				metaDataFactory = new CacheMetaDataFactory(connectionParameters.metadataformat);
			}
			return metaDataFactory;
		}

		/// <summary>
		/// Returns schema information for the collection specified, using the specified restriction values as a filter.
		/// </summary>
		/// <param name="collectionName">One of the valid collection names.</param>
		/// <param name="restrictionValues">The set of restriction values to filter the requested schema by.</param>
		public override DataTable GetSchema(string collectionName, string[] restrictionValues)
		{
			// Every overload ends here, so all schema requests go through the factory chosen
			// above.
			return GetMetaDataFactory().GetSchema(this, collectionName, restrictionValues);
		}


		/// <summary>
		/// Gets or sets the transaction isolation level.<br/>
		/// <i>READ COMMITTED</i> can be set, but only <i>READ UNCOMMITTED</i> is supported (and is reported back)
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/TransactionIsolation/Doc[@File="CacheConnection.cs" and @Path="CacheTransactions/TransactionIsolation/*"]/*' />
		/// </summary>
		internal IsolationLevel TransactionIsolation
		{
			get
			{
				// Returns the stored level without asking the server.
				if (IsClosed)
				{
					throw new CacheException(new CacheError("Connection not open", "08003"), this);
				}
				return connectionParameters.isolationLevel;
			}

			set
			{
				// Unspecified, RepeatableRead and Serializable are always refused, and
				// ReadCommitted is refused when the server reported only one supported level at
				// login. ReadUncommitted sends READ_UNCOMMITTED; every other accepted value sends
				// READ_COMMITTED. The level is stored only after the send, and no reply is read.
				lock (this)
				{
					if (IsClosed)
					{
						throw new CacheException(new CacheError("Connection not open", "08003"), this);
					}
					if ((IsolationLevel.Unspecified == value) || (IsolationLevel.RepeatableRead == value) || (IsolationLevel.Serializable == value))
					{
						throw new CacheException(new CacheError("Unsupported isolation level " + value, "S1000", 460), this);
					}
					if ((ConnectionInfo.supportedIsolationLevels == 1) && (IsolationLevel.ReadCommitted == value))
					{
						throw new CacheException(new CacheError("Unsupported isolation level " + value, "S1000", 460), this);
					}
					lock (messageCount)
					{
						if (value == IsolationLevel.ReadUncommitted)
						{
							outConnMessage.wire.writeHeader(CacheADOConnection.READ_UNCOMMITTED);
						}
						else
						{
							outConnMessage.wire.writeHeader(CacheADOConnection.READ_COMMITTED);
						}
						outConnMessage.send(messageCount.Count);
					}
					this.connectionParameters.isolationLevel = value;

				}

			}
		}

		internal void OpenInternal()
		{
			// Requires Closed state and a parsed connection string.
			if (ConnectionState.Closed != state)
			{
				throw ADP.ConnectionAlreadyOpen(state);
			}

			if (connectionString == null)
			{
				throw ADP.NoConnectionString();
			}

			lock (this)
			{
				// With pooling on, InPool records whether the pool handed over a connection; a
				// TCPDevice is created only when pooling is off or the pool had none. When pooling
				// is off, InPool is not assigned here.
				if (!connectionParameters.pooling
					|| (!(InPool = CachePoolManager.GetConnection(this))))
				{
					device = new TCPDevice(null, this);
				}
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/AddCachedPrepare/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/AddCachedPrepare/*"]/*' />
		internal void addCachedPrepare(CacheCommand stmt, bool setOwner, bool update)
		{
			// Null and non-poolable commands are not cached, and an existing entry matching stmt
			// stops the add; this scan runs before the lock is taken. Otherwise the entry is
			// stored under stmt.serverCursorNumber, replacing any entry with that number, after a
			// trim through updateCache when update is set and the map is full.
			if ((stmt == null) || !stmt.Poolable)
			{
				return;
			}
			IEnumerator enumer = cachedPrepares.GetEnumerator();
			while (enumer.MoveNext())
			{
				if ((cachedPrepares[enumer.Current] != null)
					&& ((CachedPrepare) cachedPrepares[enumer.Current]).matches(stmt))
				{
					return;
				}
			}
			lock (cachedPrepares.SyncRoot)
			{
				if (update && (cachedPrepares.Count >= CacheADOConnection.MAX_CACHE_SIZE))
				{
					updateCache();
				}
				cachedPrepares[stmt.serverCursorNumber] = new CachedPrepare(stmt, setOwner);
			}
		}

		/// <summary>
		/// Evicts aged, unowned prepared cursors and tells the server. Passes look for refCount 1,
		/// then 2 and so on; the scan stops after ITEMS_TO_REMOVE entries or once the pass number
		/// exceeds 10. Example: unowned entries at refCounts 1, 3 and 12 give two evictions, and
		/// the entry at 12 stays. Nothing is sent when nothing qualifies.
		/// </summary>
		internal void updateCache()
		{
			lock (cachedPrepares.SyncRoot)
			{
				IEnumerator enumer = cachedPrepares.Keys.GetEnumerator();
				if (!enumer.MoveNext())
				{
					return;
				}
				int[,] updateList = new int[CacheADOConnection.ITEMS_TO_REMOVE, 2];
				int updateCount = 0;
				int numToUpdate = 1;

				while (true)
				{
					CachedPrepare cp = (CachedPrepare) cachedPrepares[enumer.Current];
					// Entries held by a running command (ownedBy set) are skipped, so the cursor
					// that command uses is not dropped from under it.
					if (cp.ownedBy == null)
					{
						if (cp.refCount == numToUpdate)
						{
							updateList[updateCount, 0] = cp.serverCursorNumber;
							// Column 0 keeps the cursor number sent to the server; column 1 keeps
							// the map key used for removal.
							updateList[updateCount++, 1] = (int) enumer.Current;
						}
					}
					if ((updateCount == CacheADOConnection.ITEMS_TO_REMOVE)
						|| (numToUpdate > 10))
					{
						break;
					}
					if (!enumer.MoveNext())
					{
						numToUpdate++;
						enumer.Reset();
						enumer.MoveNext();
					}
				}
				if (updateCount == 0)
				{
					return;
				}
				// The request lists the count and then each cursor number; entries leave the map
				// as they are written, after the scan has finished. No reply is read.
				lock (messageCount)
				{
					outConnMessage.wire.writeHeader(UPDATE_CACHE);
					outConnMessage.wire.SetValue(updateCount);
					for (int i = 0; i < updateCount; i++)
					{
						outConnMessage.wire.SetValue(updateList[i, 0]);
						cachedPrepares.Remove(updateList[i, 1]);
					}
					outConnMessage.send(messageCount.Count);
				}
			}
		}

		internal void checkOutStandingFetches()
		{
			// When a command still has unread fetch replies and its reader has not finished, those
			// pending replies are read out through readOOBFetch.
			if (activeFetchStatement != null
				&& activeFetchStatement.outstandingReads > 0
				&& activeFetchStatement.dataReaderReference != null && !activeFetchStatement.fetchDone)
			{
				activeFetchStatement.dataReaderReference.readOOBFetch();
			}
		}


		internal virtual void clearCache(bool send)
		{
			// An empty map sends nothing. With send false only the local map is cleared, which is
			// how ResetConnection uses it.
			if (cachedPrepares.Count == 0)
			{
				return;
			}
			CachedPrepare prepare;
			IEnumerator enumer;
			lock (cachedPrepares.SyncRoot)
			{
				if (send)
				{
					lock (messageCount)
					{
						outConnMessage.wire.writeHeader(UPDATE_CACHE);
						// On protocol above 50 a count of 0 is sent instead of listing each
						// cursor; older servers get the full list. The map is cleared in both
						// cases and no reply is read.
						if (ProtocolVersion > 50)
						{
							outConnMessage.wire.SetValue(0);
							outConnMessage.send(messageCount.Count);
							cachedPrepares.Clear();
							return;
						}

						outConnMessage.wire.SetValue(cachedPrepares.Count);
						enumer = cachedPrepares.Keys.GetEnumerator();
						while (enumer.MoveNext())
						{
							prepare = (CachedPrepare) cachedPrepares[enumer.Current];
							outConnMessage.wire.SetValue(prepare.serverCursorNumber);
						}
						outConnMessage.send(messageCount.Count);
						cachedPrepares.Clear();
					}
					return;
				}
				cachedPrepares.Clear();
			}
		}

		/// <summary>
		/// Always ends in a CacheException carrying the SQLSTATE from GetSQLState. When the
		/// connection is closed the text comes from the fixed table below; otherwise the server is
		/// asked for the message with GET_SERVER_ERROR, and a nonzero reply code falls back to
		/// General error. Example: rc 402 on a closed connection gives Invalid Username/Password
		/// with state 28000.
		/// </summary>
		private void GetServerError(int rc)
		{
			int scn;
			string sqlState = GetSQLState(rc);
			if (IsClosed)
			{
				switch (rc)
				{
					case 98:
						throw new CacheException(new CacheError("License Violation", sqlState, rc), this);

					case 99:
						throw new CacheException(new CacheError("Privilege Violation", sqlState, rc), this);

					case 112:
						throw new CacheException(new CacheError("Access violation", sqlState, rc), this);

					case 450:
						throw new CacheException(new CacheError("Unable to send client message", sqlState, rc), this);

					case 451:
						throw new CacheException(new CacheError("Unable to receive server message", sqlState, rc), this);

					case 452:
						throw new CacheException(new CacheError("Message sequencing error", sqlState, rc), this);

					case 453:
						throw new CacheException(new CacheError("Error in User Initialization Code", sqlState, rc), this);

					case 461:
						Close(false);
						throw new CacheException(new CacheError("Communication link failure", sqlState, rc), this);

					case 462:
						throw new CacheException(new CacheError("Memory allocation failure", sqlState, rc), this);

					case 464:
						throw new CacheException(new CacheError("Function sequence error", sqlState, rc), this);

					case 405:
						throw new CacheException(new CacheError("Unable to read from communication device", sqlState, rc), this);

					case 407:
						throw new CacheException(new CacheError("Unable to Write to Server Master", sqlState, rc), this);

					case 406:
						throw new CacheException(new CacheError("Unable to Write to Server", sqlState, rc), this);

					case 408:
						throw new CacheException(new CacheError("Unable to start server", sqlState, rc), this);

					case 409:
						throw new CacheException(new CacheError("Invalid server function", sqlState, rc), this);

					case 402:
						throw new CacheException(new CacheError("Invalid Username/Password", sqlState, rc), this);

					case 416:
						throw new CacheException(new CacheError("CacheInfo Error", sqlState, rc), this);

					case 417:
						throw new CacheException(new CacheError("Cache Security Error", sqlState, rc), this);

					case 410:
						throw new CacheException(new CacheError("Invalid Directory", sqlState, rc), this);

					case 401:
						throw new CacheException(new CacheError("Fatal Connection error", sqlState, rc), this);

					case 400:
						throw new CacheException(new CacheError("Fatal error occurred", sqlState, rc), this);

					case 469:
						throw new CacheException(new CacheError("Driver not capable", sqlState, rc), this);

					case 100:
					case 460:
					case 459:
					case 458:
					case 457:
					case 456:
					case 455:
					case 454:
					case 404:
					case 403: 
					case 415:
					case 414:
					case 413:
					case 412:
					case 411:
					case 463:
						throw new CacheException(new CacheError("General error", sqlState, rc), this);
				}
				// Codes not listed end as General error, the same text the grouped cases above
				// produce.
				throw new CacheException(new CacheError("General error", sqlState, rc), this);
			}
			lock (messageCount)
			{
				outConnMessage.wire.writeHeader(CacheADOConnection.GET_SERVER_ERROR);
				outConnMessage.wire.SetValue(rc);
				outConnMessage.send(messageCount.Count);
				scn = inConnMessage.readHeader(0, 0, 0);
				if (0 != scn)
				{
					throw new CacheException(new CacheError("General error", sqlState, rc), this);
				}
				// The message text is read from the reply body.
				throw new CacheException(new CacheError(inConnMessage.wire.GetString(), sqlState, rc), this);
			}
		}

		/// <summary>
		/// Maps a server error code to an SQLSTATE; unlisted codes give S1000. Example: 30, 33 and
		/// 39 give S0002, and 461 gives 08S01.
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
			}
			return "S1000";
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/IsOwner/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/IsOwner/*"]/*' />
		internal bool isOwner(int scn, CacheCommand stmt)
		{
			// True only when an entry exists for scn and stmt is its owner; a missing entry gives
			// false.
			if (IsClosed)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}
			CachedPrepare prepare;
			lock (cachedPrepares.SyncRoot)
			{
				prepare = (CachedPrepare) cachedPrepares[scn];
				return ((prepare != null) && (prepare.ownedBy == stmt));
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/NoOwner/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/NoOwner/*"]/*' />
		internal bool noOwner(int scn)
		{
			// True when there is no entry for scn or nobody owns it; any exception during the
			// lookup also counts as unowned.
			if (IsClosed)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}
			try
			{
				CachedPrepare prepare;
				lock (cachedPrepares.SyncRoot)
				{
					prepare = (CachedPrepare) cachedPrepares[scn];
					return ((prepare == null) || (null == prepare.ownedBy));
				}
			}
			catch (Exception)
			{
				return true;
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/MarkAsNotBeingExecuted/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/MarkAsNotBeingExecuted/*"]/*' />
		internal void markAsNotBeingExecuted(int scn, CacheCommand stmt)
		{
			// Releases the entry only when stmt is its owner, so one command cannot clear
			// another's claim.
			if (IsClosed)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}
			CachedPrepare prepare;
			lock (cachedPrepares.SyncRoot)
			{
				prepare = (CachedPrepare) cachedPrepares[scn];
				if ((prepare != null) && (prepare.ownedBy == stmt))
				{
					prepare.ownedBy = null;
				}
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/MarkAsBeingExecuted/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/MarkAsBeingExecuted/*"]/*' />
		internal void markAsBeingExecuted(int scn, CacheCommand stmt)
		{
			// Claims the entry only when it is unowned; a second command leaves the first owner in
			// place, and isOwner then tells them apart.
			if (IsClosed)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}
			CachedPrepare prepare;
			lock (cachedPrepares.SyncRoot)
			{
				prepare = (CachedPrepare) cachedPrepares[scn];
				if ((prepare != null) && (prepare.ownedBy == null))
				{
					prepare.ownedBy = stmt;
				}
			}
		}

		/*
		 * The RN message needs to be sent when a connection is pooled.
		 * This is done in close(). However if the device is broken, we
		 * would have thrown an exception. Therefore, put some code in
		 * to handle the exception by not doing anything
		 */


		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ResetConnection/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ResetConnection/*"]/*' />
		internal virtual void ResetConnection(bool sendMessage)
		{
			// Puts the connection back to its starting state: sequence count and cursor numbering
			// to 0, auto-commit to true, and the prepared-cursor map cleared without telling the
			// server. With sendMessage, RESET_CONNECTION goes out with the values 1 and 0, and a
			// send failure is rethrown as an 08S01 error. Both locks are held so no other exchange
			// sees the counters mid-reset.
			lock (this)
			{
				lock (messageCount)
				{
					/*Reset all counters if the device is not broken*/
					messageCount.count = 0;
					nextServerCursorNumber = 0;

					/*Reset the connection default on the server; the configured isolation level
					  is kept, so that Open can set it again*/
					autoCommit = true; //transactionOff
					clearCache(false);

					if (sendMessage)
					{
						outConnMessage.wire.writeHeader(RESET_CONNECTION);
						outConnMessage.wire.SetValue(1);
						outConnMessage.wire.SetValue(0);
						try
						{
							outConnMessage.send(messageCount.Count);
						}
						catch (Exception x)
						{
							throw new CacheException(new CacheError("Failed to reset pooled connection: " +
								x.Message, "08S01"), this, x);
						}
					}
				}
			}
		}

		/// <summary>
		/// Always sends the reset message; Close uses it for pooled connections when messages are
		/// allowed.
		/// </summary>
		internal void ResetPooledConnection()
		{
			this.ResetConnection(true);
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/isTwoFactorEnabled/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/isTwoFactorEnabled/*"]/*' />
		internal bool isTwoFactorEnabled()
		{
			// Servers below protocol 48 report false, and so does any failure during the exchange.
			if (ConnectionInfo.protocolVersion < 48)
			{
				return false;
			}
			try
			{
				lock (messageCount)
				{
					outConnMessage.wire.writeHeader(IS_TWO_FACTOR_ENABLED);
					outConnMessage.send(messageCount.Count);
					inConnMessage.readHeader(0, 0, 0);
				}
			}
			catch (Exception)
			{
				return false;
			}
			// The flag is read from the reply body after the lock is released.
			return inConnMessage.wire.GetBoolean();
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/sendTwoFactorToken_Internal/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/sendTwoFactorToken_Internal/*"]/*' />
		internal void sendTwoFactorToken_Internal(string tokenName)
		{
			// Servers below protocol 48 are refused. When the connection is not open nothing is
			// sent and no error is raised. Any failure is rethrown as error 417; GetSQLState has
			// no entry for 417, so the state is S1000.
			if (ConnectionInfo.protocolVersion < 48)
			{
				throw new CacheException(new CacheError("Unsupported for protocol versions < 48"), this);
			}
			try
			{
				if (IsOpen)
				{
					lock (messageCount)
					{
						outConnMessage.wire.writeHeader(SEND_TWO_FACTOR_TOKEN);
						outConnMessage.wire.SetString(tokenName);
						outConnMessage.send(messageCount.Count);
						inConnMessage.readHeader(0, 0, 0);
					}
				}
			}
			catch (Exception x)
			{
				throw new CacheException(new CacheError("Cache Security Error", GetSQLState(417), 417), this, x);
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ping/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ping/*"]/*' />
		public bool ping()
		{
			// True when the round trip finishes without an exception. Every failure, including
			// streams not yet created, returns false instead of throwing.
			lock (messageCount)
			{
				try
				{
					outConnMessage.wire.writeHeader(CacheADOConnection.PING);
					outConnMessage.send(messageCount.Count);
					inConnMessage.readHeader(0, 0, 0);
				}
				catch (Exception)
				{
					return false;
				}
				return true;
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ping_int/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ping_int/*"]/*' />
		public TimeSpan ping(int times)
		{
			// Measures wall-clock time for times sequential PING round trips under one lock hold.
			// Failures propagate; a count of 0 or less sends nothing and returns a near-zero span.
			DateTime start = System.DateTime.Now;
			lock (messageCount)
			{
				for (int times2 = 0; times2 < times; times2++)
				{
					outConnMessage.wire.writeHeader(CacheADOConnection.PING);
					outConnMessage.send(messageCount.Count);
					inConnMessage.readHeader(0, 0, 0);
				}
			}
			DateTime end = System.DateTime.Now;
			TimeSpan diff = end - start;
			return diff;
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/sendStreamPrefetchSizeMessage/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/sendStreamPrefetchSizeMessage/*"]/*' />
		internal void sendStreamPrefetchSizeMessage()
		{
			// Called by Login when the configured size is above 0; a negative size is refused
			// before anything is sent.
			if(connectionParameters.streamPrefetchSize < 0)
			{
				throw new CacheException(new CacheError("Prefetch size cannot be negative.", "08003"), this);
			}
			lock (messageCount)
			{
				outConnMessage.wire.writeHeader(CacheADOConnection.STREAM_SET_PREFETCH_SIZE);
				outConnMessage.wire.SetValue(connectionParameters.streamPrefetchSize);
				outConnMessage.send(messageCount.Count);
			}
            inConnMessage.readHeader(0, 0, 0);
        }

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/StreamPrefetchSize/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/StreamPrefetchSize/*"]/*' />
		public int StreamPrefetchSize
		{
		    // Setting only stores the value; it reaches the server at the next Login, not on an
		    // already open connection.
		    get
		    {
		        return connectionParameters.streamPrefetchSize;
		    }
		    set
		    {
		        connectionParameters.streamPrefetchSize = value;
		    }
		}

		/// <summary>
		///  if we do not know how to do a correct return then we throw an exception
		/// this method is to protect against future metadata enhancements as well.
		/// </summary>
		internal int processError(int error, int allowError)
		{
			// Decides whether a reply code goes back to the caller or becomes an exception. -1
			// returns any code as is; 100 and 404 pass only when allowed alone or through the
			// combined 504; 403 passes only when allowError is exactly 403; 418 always passes.
			// Example: error 100 with allowError 504 returns 100, while 404 with allowError 100
			// goes to GetServerError, which throws on every path.
			if (allowError == -1)
			{
				return error;
			}
			if (error == ALLOW_ERROR_100)
			{
				if (allowError == ALLOW_ERROR_100 || allowError == ALLOW_ERRORS_100_AND_404)
				{
					return ALLOW_ERROR_100;
				}
			}
			if (error == ALLOW_ERROR_403 && allowError == ALLOW_ERROR_403)
			{
				return ALLOW_ERROR_403;
			}
			if (error == ALLOW_ERROR_404)
			{
				if (allowError == ALLOW_ERROR_404 || allowError == ALLOW_ERRORS_100_AND_404)
				{
					return ALLOW_ERROR_404;
				}
			}

			if (error == ALLOW_ERROR_418)
			{
				return ALLOW_ERROR_418;
			}

			GetServerError(error);
			return error;
		}


		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/executeCatalogQuery/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/executeCatalogQuery/*"]/*' />
		internal CacheDataReader executeCatalogQuery(
			byte[] kind,
			string p1,
			string p2,
			string p3,
			string p4
		)
		{
			// Runs a catalog request on a fresh catalog command and returns a reader over its
			// rows. The command takes its cursor number by incrementing nextServerCursorNumber
			// directly, so a recycled number is not used here. Both locks are held from numbering
			// through reading the column info.
			lock (this)
			{
				if (IsClosed)
				{
					throw new CacheException(new CacheError("Connection not open", "08003"), this);
				}

				CacheCommand cmd = new CacheCommand(this);
				cmd.CatalogQuery = true;
				lock (messageCount)
				{
					cmd.serverCursorNumber = ++nextServerCursorNumber;
					cmd.outCmdMessage.wire.writeHeader(cmd.serverCursorNumber, kind);

					// The argument count is the position of the last non-null parameter. Every
					// value up to that position is sent, so a null p1 before a non-null p2 is
					// sent as a null value.
					cmd.outCmdMessage.wire.SetValue(1); /* streamed */
					if (p4 != null)
					{
						cmd.outCmdMessage.wire.SetValue(4);
					}
					else if (p3 != null)
					{
						cmd.outCmdMessage.wire.SetValue(3);
					}
					else if (p2 != null)
					{
						cmd.outCmdMessage.wire.SetValue(2);
					}
					else if (p1 != null)
					{
						cmd.outCmdMessage.wire.SetValue(1);
					}
					else
					{
						cmd.outCmdMessage.wire.SetValue(0);
					}
					if (p1 != null || p2 != null || p3 != null || p4 != null)
					{
						cmd.outCmdMessage.wire.SetValue(p1);
						if (p2 != null || p3 != null || p4 != null)
						{
							cmd.outCmdMessage.wire.SetValue(p2);
							if (p3 != null || p4 != null)
							{
								cmd.outCmdMessage.wire.SetValue(p3);
								if (p4 != null)
								{
									cmd.outCmdMessage.wire.SetValue(p4);
								}
							}
						}
					}
					cmd.outCmdMessage.send(messageCount.Count);

					// Two headers are read: the command's reply and then the reader's with
					// argument 2. An end-of-data code 100 in either one marks fetchDone.
					CacheDataReader rslt = cmd.dataReaderReference = new CacheDataReader(cmd);
					if (cmd.inCmdMessage.readHeader(cmd, 0, CacheADOConnection.ALLOW_ERROR_100) == CacheADOConnection.ALLOW_ERROR_100)
					{
						cmd.fetchDone = true;
					}
					CacheROList wire = cmd.inCmdMessage.wire;
					if (rslt.inMsg.readHeader(cmd, 2, CacheADOConnection.ALLOW_ERROR_100) == CacheADOConnection.ALLOW_ERROR_100)
					{
						cmd.fetchDone = true;
					}
                    // An integer ahead of the column descriptions is read and not kept, so
                    // columnInfo starts at the right position.
                    wire.GetInt();

                    cmd.columnInfo(wire);

					return rslt;
				}
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ChangeDatabase/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ChangeDatabase/*"]/*' />
		public override void ChangeDatabase(string value)
		{

			// Checks run in this order: open state, non-blank name, name syntax; each failure
			// raises a different exception type.
			CheckState("ChangeDatabase");

			if((null == value) || (value.Trim().Length == 0))
			{
				throw ADP.EmptyDatabaseName();
			}
			if(!IsValidDatabaseName(value))
			{
				throw new ArgumentException(
					String.Format("The Namespace name {0} is not valid.", value));
			}
			throw new CacheException(new CacheError( "ChangeDatabase Not Implemented"),this );
		}

		/// <summary>
		/// Check if namespace name of Cache Server is valid.
		/// </summary>
		/// <param name="database"></param>
		/// <returns><see langword="true"/> if namespace name is valid</returns>		
		static bool IsValidDatabaseName(string database)
		{
			// Accepts 1 to 32 characters, counted with any quotes. A name wrapped in double quotes
			// is checked without them and may then start with a digit; otherwise a leading digit
			// is refused. A leading underscore is always refused, and the loop from index 1 allows
			// only letters, digits and underscores. Example: ABC and "1AB" pass, 1AB and A-B fail.
			const int maxDataBaseNameLength = 32;

			if((database.Length > maxDataBaseNameLength)  || (database.Length < 1))
			{
				return false;
			}

			if(database.Length > 2 && database[0] == '"' &&  database[database.Length - 1] == '"')
				database = database.Substring(1,database.Length-2);
			else if (Char.IsDigit(database[0]))
				return false;

			if (database[0] == '_')
			{
				return false;
			}

			for (int i=1; i < database.Length; i++)
			{
				char c = database[i];
				if ((false == Char.IsLetterOrDigit(c)) && (c != '_'))
				{
					return false;
				}
			}
			return true;
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/CheckState/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/CheckState/*"]/*' />
		internal void CheckState(string method)
		{
			// Closed gives the ADO-style open-required error; a Broken connection is not Closed
			// and passes.
			if (IsClosed)
			{
				throw ADP.OpenConnectionRequired(method, state);
			}
		}

		/// <summary>
		/// Check is the connection is already opened
		/// </summary>
		internal void ExceptionIfNotOpen()
		{
			// Tests the Open flag, so unlike CheckState it also refuses a Broken connection.
			if (!IsOpen)
			{
				throw new CacheException(new CacheError("Connection not open", "08003"), this);
			}
		}

		/// <overloads>Releases all non-current connections in the pool.</overloads>
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ClearAllPools/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ClearAllPools/*"]/*' />
		public static void ClearAllPools()
		{
			// Runs a full garbage collection before recycling every pooled connection.
			System.GC.Collect();
			CachePoolManager.RecycleAllConnections(true);
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ClearPool/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ClearPool/*"]/*' />
		public static void ClearPool(CacheADOConnection conn)
		{
			// The null check goes through ADP, then the same collection runs before the pool
			// recycling is done for conn.
			if (conn == null)
			{
				ADP.CheckArgumentNull(conn, "connection");
			}
			System.GC.Collect();
			CachePoolManager.RecycleConnections(conn, true);
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ClearPoolInstance/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ClearPoolInstance/*"]/*' />
		public void ClearPool()
		{
			// release all (inactive) connections

			CachePoolManager.RecycleConnections(this, true);
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Close/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Close/*"]/*' />
		public override void Close()
		{
			// The public Close sends the reset or disconnect messages; Close(false) serves paths
			// where the link cannot be used, such as failed writes and failed opens.
			Close(true);
		}

		internal void CloseInternal()
		{
			// A connection already Closed does nothing. Log writing is switched on before the
			// device closes, then the device reference is dropped.
			if (state != ConnectionState.Closed)
			{
				lock (this)
				{
					LogEnable = true;
					device.Close();
					device = null;
				}
			}
		}

		internal void Close(bool bretMessage)
		{
			// Any live transaction is disposed first, while messages can still be sent. A pooled
			// connection is then reset, or its device marked to close when messages are off, its
			// prepare map cleared and handed back to the pool, keeping device and streams. A
			// non-pooled one sends DISCONNECT when allowed, closes the device and drops both
			// streams. Either way StateChange and then an info message naming the new state are
			// raised; nothing happens if already Closed.
			if (state != ConnectionState.Closed)
			{
				lock (this)
				{
					TransactionReset(bretMessage);

					if (InPool)
					{
						// Requires rk to be sent when added to pool
						// When closing down the server, don't send
						// any messages.

						if (bretMessage)
						{
							this.ResetPooledConnection();
						}
						// too late here to reset unless need to
						// recreate a phys connection
						else
						{
							device.MarkedToClose = true;
						}

						cachedPrepares.Clear();
						CachePoolManager.ReleaseConnection(this);
						OnStateChange(ConnectionState.Closed);
						OnInfoMessage(new CacheInfoMessageEventArgs(new CacheError("Cache Connection " + state.ToString())));
						InPool = false;
						return;
					}

					// Requires rk to be sent
					cachedPrepares.Clear();
					if (bretMessage)
					{
						lock (messageCount)
						{
							outConnMessage.wire.writeHeader(DISCONNECT);
							outConnMessage.send(messageCount.Count);
						}
					}
					CloseInternal();
					outConnMessage = null;
					inConnMessage = null;
					OnStateChange(ConnectionState.Closed);
					OnInfoMessage(new CacheInfoMessageEventArgs(new CacheError("Cache Connection " + state.ToString())));
				}
			}
		}


		private bool IsConnectionAlive()
		{
			// State uses this to turn Open into Broken when the device is missing or reports
			// inactive.
			return (IsOpen && (device != null) && device.active);
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/CreateCommand/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/CreateCommand/*"]/*' />
		public CacheCommand CreateCommand()
		{
			// Commands start with empty text and are bound to this connection.
			return new CacheCommand(String.Empty, this);
		}

		protected override DbCommand CreateDbCommand()
		{
			return new CacheCommand(String.Empty, this);

		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Dispose/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Dispose/*"]/*' />
		protected override void Dispose(bool disposing)
		{
			// Only an explicit Dispose closes the connection and drops the string and the log
			// reference; the finalizer was suppressed in the constructor.
			if (disposing)
			{
				Close();
				connectionString = null;
				connectionParameters.logFile = null;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Since with .NET the transaction object can go away without being
		/// disposed of, force a Rollback to clean up the usecount and to
		/// handle jdbc driver behavior. This allows transactions to be
		/// committed by the driver at the close of the connection
		///
		/// connection has been closed and there is an outstanding transaction:
		/// either commit it or rollback it, depending on the value of the
		/// TransactionOption enum.  if we are doing a message then call dispose
		/// of the transaction which rolls back the transaction
		/// </summary>
		/// <param name="sendMsg">Boolean to indicate whether dispose should call rollback</param>
		private void TransactionReset(bool sendMsg)
		{
			// Disposes the transaction only when it is still reachable and sendMsg is true; the
			// weak reference is cleared in every case, so later commands no longer see a
			// transaction.
			if (weakTransaction != null)
			{
				IDisposable transaction = weakTransaction.Target as CacheTransaction;
				if (transaction != null && weakTransaction.IsAlive)
				{
					if (sendMsg)
					{
						transaction.Dispose();
					}
				}
				weakTransaction = null;
			}
		}

		private void SetCacheServerVersion()
		{
			ConnectionInformation connectionInfo = ConnectionInfo;
			if (connectionInfo.serverTextVersion != null)
			{
				string serverVersion =
					connectionInfo.serverTextVersion.Substring(connectionInfo.serverTextVersion.IndexOf("Version ") + 8);

				string[] verTokens = serverVersion.Split(new Char[] {' ', '.'});
				connectionInfo.serverMajorVersion = Convert.ToInt32(verTokens[0]);
				connectionInfo.serverMinorVersion = Convert.ToInt32(verTokens[1]);
				connectionInfo.serverReleaseVersion = Convert.ToInt32(verTokens[2]);
				connectionInfo.serverBuildVersion = Convert.ToInt32(verTokens[3]);
				connectionInfo.serverVersion = verTokens[0] + "." + verTokens[1] + "." + verTokens[2] + "." +verTokens[3];
			}
		}


		/// <summary>
		/// Raise the info message for this connection.
		/// </summary>
		private void OnInfoMessage(CacheInfoMessageEventArgs args)
		{
			// Handler exceptions are traced and swallowed so Open and Close still finish.
			if (null != InfoMessage)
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


		/// <summary>
		/// Raise the state change for this connection.
		/// </summary>
		private void OnStateChange(ConnectionState currentState)
		{
			// Does nothing when the state is unchanged. The new state is stored and both events
			// are raised inside lock(this), so handlers run while the lock is held.
			if (state == currentState)
			{
				return;
			}
			ConnectionState originalState;
			lock (this)
			{
				originalState = state;
				state = currentState;
				if (StateChange != null)
				{
					StateChange(this, new StateChangeEventArgs(originalState, currentState));
				}
				if (ConnectionState.Closed == state)
				{
					if (StateClosed != null)
					{
						StateClosed(this, new StateChangeEventArgs(originalState, currentState));
					}
				}
			}
		}


		/// <summary>
		/// Logs in over a fresh pair of streams, and each read must follow the server's reply order
		/// exactly. The handshake sends PROTOCOL_VERSION and reads the server's protocol, a Unicode
		/// flag and its locale name. CONNECT then sends namespace, credentials, client identity,
		/// event class, the auto-commit mode and a trailing 0; the reply yields version text,
		/// identifier and commit settings, isolation support and the job id.
		/// </summary>
		internal void Login()
		{
			outConnMessage = new OutStream(this);
			inConnMessage = new InStream(this);
			int unicode;
			lock (messageCount)
			{
				outConnMessage.wire.writeHeader(CacheADOConnection.HANDSHAKE);
				outConnMessage.wire.Set2ByteInt(CacheADOConnection.PROTOCOL_VERSION);
				outConnMessage.send(messageCount.Count);
				// A 417 reply to the handshake is allowed through so its text can be read and
				// raised as a communication error with code 461.
				if (417 == inConnMessage.readHeader(0, 0, 417))
				{
					throw new CacheException(new CacheError("Communication error: " + inConnMessage.wire.GetString(), "08S01", 461), this);
				}

				ConnectionInfo.protocolVersion = inConnMessage.wire.GetRaw2ByteInt();//3-4
                // Example: with PROTOCOL_VERSION 51, a server reporting 39 is accepted and 38 is
                // refused.
                if (ConnectionInfo.protocolVersion < CacheADOConnection.PROTOCOL_VERSION - 12)
				{
					throw new CacheException(new CacheError("Protocol mismatch; only protocols >= " +
						(CacheADOConnection.PROTOCOL_VERSION - 12) + " supported", "08S01", 461), this);
				}
				unicode = inConnMessage.wire.GetRaw2ByteInt(); //7-8    
				ConnectionInfo.isUnicodeServer = (unicode == 1);
				ConnectionInfo.serverLocale = readServerEncoding();

				outConnMessage.wire.writeHeader(CONNECT);
				outConnMessage.wire.SetValue(connectionParameters.Namespace);
				// Credentials for a Unicode server go through encodew; otherwise they are encoded
				// in the server locale, with the string's character count passed as the length.
				if (ConnectionInfo.isUnicodeServer)
				{
					outConnMessage.wire.SetValue(MsgIOCmn.encodew(ref connectionParameters.user));
					outConnMessage.wire.SetValue(MsgIOCmn.encodew(ref connectionParameters.password));
				}
				else
				{
					outConnMessage.wire.SetValue(MsgIOCmn.encode(
						connectionParameters.user.Length, ConnectionInfo.serverLocale.GetBytes(connectionParameters.user)));
					outConnMessage.wire.SetValue(MsgIOCmn.encode(
						connectionParameters.password.Length, ConnectionInfo.serverLocale.GetBytes(connectionParameters.password)));
				}
				outConnMessage.wire.SetValue(InterSystems.Data.CacheClient.MachineInfo.UserName);
				outConnMessage.wire.SetValue(InterSystems.Data.CacheClient.MachineInfo.MachineName);
				outConnMessage.wire.SetValue(InterSystems.Data.CacheClient.MachineInfo.ExeName);
				
				outConnMessage.wire.SetValue(InterSystems.Data.CacheClient.MachineInfo.OSInfo);
				// Both the remote and the local endpoint address of the link are passed to
				// GetIPAddress.
				outConnMessage.wire.SetValue(InterSystems.Data.CacheClient.MachineInfo.GetIPAddress(device.ConnectionInfo.ipEndPoint.Address.ToString(),device.ConnectionInfo.ipLocalEndPoint.Address.ToString()));
				outConnMessage.wire.SetValue(connectionParameters.eventClass);
				// Auto-commit is sent as 1 for on and 2 for off.
				if (autoCommit)
				{
					outConnMessage.wire.SetValue(1);
				}
				else
				{
					outConnMessage.wire.SetValue(2);

				}
				outConnMessage.wire.SetValue(0);
				outConnMessage.send(messageCount.Count);
				inConnMessage.readHeader(0, 0, 0);
				ConnectionInfo.serverTextVersion = inConnMessage.wire.GetString();
				SetCacheServerVersion();
                ConnectionInfo.delimitedIds = inConnMessage.wire.GetInt();
				ConnectionInfo.synchronousCommit = inConnMessage.wire.GetInt();
				ConnectionInfo.supportedIsolationLevels = inConnMessage.wire.GetInt();
				CacheJob = inConnMessage.wire.GetString();

				if (ConnectionInfo.protocolVersion > 41)
				{
					ConnectionInfo.sqlEmptyString = inConnMessage.wire.GetInt();
				}
			}
			if (connectionParameters.streamPrefetchSize > 0)
			{
				this.sendStreamPrefetchSizeMessage();
			}
		}

    
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Open/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Open/*"]/*' />
		public override void Open()
		{
			// A gateway connection is only marked Open. Otherwise a pooled link skips Login, a new
			// one logs in, the state becomes Open and a configured ReadCommitted level is sent
			// again. On failure a device created during this call is closed, the connection is
			// closed without messages, and errors other than CacheException are wrapped as 08S01
			// code 461. The finally sets the receive timeout on success or closes on failure.
			lock (this)
			{
				if (IsGateway)
				{
					state = ConnectionState.Open;
					return;
				}

				Device priorDevice = device;
				try
				{
					try
					{
						OpenInternal();
						if(!InPool)
						{
							Login();
						}
						OnStateChange(ConnectionState.Open);
						OnInfoMessage(new CacheInfoMessageEventArgs(new CacheError("Cache Connection " + state.ToString())));
						                       
					    // Only ReadCommitted is re-sent; ReadUncommitted from the connection
					    // string is stored but not sent here.
					    if (this.ConnectionParams.isolationLevel == IsolationLevel.ReadCommitted)
					    {
					        TransactionIsolation = this.ConnectionParams.isolationLevel;
					    }
					}
					catch (Exception e)
					{
						// priorDevice tells a device made by this attempt apart from one that
						// existed before, so only the new one is closed here.
						if (IsClosed && !InPool && device != null && device != priorDevice)
						{
							device.Close();
							device = null;
						}
						Close(false);
						if (e is CacheException)
						{
							throw;
						}
						throw new CacheException(new CacheError(
							"[CacheProvider] Communication link failure: "
							+ e.GetType().ToString() + "; " + e.Message, "08S01", 461), this, e);
					}
				}
				finally
				{
					if (ConnectionState.Open == state)
					{
						device.ReceiveTimeout = connectionParameters.receiveTimeout;
					}
					else
					{
						this.Close();
					}
				}
			}
		}

		/// <summary>
		/// Reads the locale name from the handshake reply, upper-cases it and maps it with
		/// GetSrvEncoding; the name stays available through ServerLocaleString.
		/// </summary>
		internal virtual Encoding readServerEncoding()
		{
			ConnectionInfo.serverLocaleString = inConnMessage.wire.GetString().ToUpper();
			return MsgIOCmn.GetSrvEncoding(ConnectionInfo.serverLocaleString);
		}

		/// <summary>
		/// Check that the state of the connection allows to execute a command.
		/// </summary>
		/// <param name="method"></param>
		/// <param name="transaction"></param>
		/// <returns></returns>
		internal CacheTransaction SetStateExecuting(string method, CacheTransaction transaction)
		{
			// Checks the transaction argument against the tracked one and returns the transaction
			// the command should use, which may be null. With a tracked transaction, a different
			// argument throws when null or on another connection, and is replaced by null
			// otherwise. Without one, an argument bound to any connection throws. The state must
			// then be exactly Open: a Fetching flag gives the open-reader error, anything else the
			// open-connection error; Executing is then added.
			if (weakTransaction != null)
			{
				CacheTransaction target = weakTransaction.Target as CacheTransaction;
				if (transaction != target)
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
			if (ConnectionState.Open != state)
			{
				if ((ConnectionState.Fetching & state) != 0)
				{
					throw ADP.OpenReaderExists();
				}
				throw ADP.OpenConnectionRequired(method, state);
			}
			OnStateChange(state | ConnectionState.Executing);
			return transaction;
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/SetStateExecutingFalse/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/SetStateExecutingFalse/*"]/*' />
		internal void SetStateExecutingFalse()
		{
			// Clears only the Executing flag, leaving Open and any Fetching flag.
			OnStateChange(state & ~(ConnectionState.Executing));
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/SetStateFetchingFalse/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/SetStateFetchingFalse/*"]/*' />
		internal void SetStateFetchingFalse()
		{
			OnStateChange(state & ~(ConnectionState.Fetching));
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/SetStateFetchingTrue/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/SetStateFetchingTrue/*"]/*' />
		internal void SetStateFetchingTrue()
		{
			// Fetching is set and Executing cleared in one change, so a following
			// SetStateExecuting reports an open reader.
			OnStateChange((state | ConnectionState.Fetching) & ~ConnectionState.Executing);
		}

		IDbTransaction IDbConnection.BeginTransaction()
		{
			return BeginTransaction();
		}

		IDbTransaction IDbConnection.BeginTransaction(System.Data.IsolationLevel isolevel)
		{
			return BeginTransaction(isolevel);
		}

		IDbCommand IDbConnection.CreateCommand()
		{
			return CreateCommand();
		}

		object ICloneable.Clone()
		{
			// The clone is a new Closed connection with the same settings; it gets no device of
			// its own until opened.
			return new CacheADOConnection(this);
		}

		/// <summary>
		/// Mutate the connection parameters with the values specified in
		/// the connection string.
		/// </summary>
		internal static NameValueCollection ParseConnectionString(string connectionString)
		{
			// Splits a connection string into upper-cased, trimmed keys and trimmed values.
			// Strings with no quote characters use the simple split below; others go through a
			// character scanner where quotes toggle, a doubled quote is a literal, ';' ends a pair
			// outside quotes and the first '=' ends the key. Example: User ID = 'it''s'; Pwd =
			// "x;y" gives USER ID it's and PWD x;y.
			NameValueCollection parameters = new NameValueCollection();
			// An empty string yields an empty collection.
			if (connectionString.Length == 0)
			{
				return parameters;
			}

			string keyword = null;
			// A string with no quote characters is split simply on ';' and '='. Only the first '='
			// within a part ends the key, so a value may hold '=', and a later duplicate key
			// overwrites an earlier one.
			if ((connectionString.Split('\'', '"').Length) == 1) // doesnot contain embeded quotes
			{
				// Parse string without quotes separatedby ';"
				string[] parts = connectionString.Split(';');
				// Parts without '=' are ignored.
				for (int i = 0; i < parts.Length; i++)
				{
					if (parts[i].IndexOf('=') != -1)
					{
						string[] keyValues = parts[i].Split(new char[] { '=' }, 2);
						parameters[keyValues[0].ToUpper().Trim()] = keyValues[1].Trim();
					}
				}
			}
			else
			{
				bool quote = false;
				bool dquote = false;
				bool isFirst = true;
				string kValue = string.Empty;
				// The appended ';' makes the last pair end like the others, so it is stored too.
				connectionString = connectionString + ";";

				StringBuilder strBuilder = new StringBuilder();
				for (int i = 0; i < connectionString.Length; i++)
				{
					char ch = connectionString[i];
					char nextCh;
					if (i == (connectionString.Length - 1))
						nextCh = '\0';
					else
						nextCh = connectionString[i + 1];
					switch (ch)
					{
						case '\'':
							if (dquote)
							{
								strBuilder.Append(ch);
								continue;
							}
							if (nextCh.Equals(ch))       // Printing single quote (by doubling consecutively)
							{
								strBuilder.Append(ch);
								i = i + 1;
								continue;
							}

							quote = !quote; // Toggle
							continue;
						case '"':
							if (quote)
							{
								strBuilder.Append(ch);
								continue;
							}
							if (nextCh.Equals(ch))    // Printing double quote (by doubling consecutively)
							{
								strBuilder.Append(ch);
								i = i + 1;
								continue;
							}

							dquote = !dquote; // Toggle
							continue;
						case ';':
							if ((dquote || quote))
							{
								strBuilder.Append(ch);
								continue;
							}
							// Text ending at ';' without any '=' has no keyword and is dropped.
							if ((keyword != string.Empty) && (keyword != null))
							{
								kValue = strBuilder.ToString();
								parameters[keyword.ToUpper().Trim()] = kValue.Trim();
							}
							isFirst = true;
							keyword = string.Empty;
							kValue = string.Empty;
							strBuilder = new StringBuilder();
							continue;
						case '=':
							// Once the key is read, further '=' characters belong to the value.
							if ((dquote || quote || (!isFirst)))
							{
								strBuilder.Append(ch);
								continue;
							}
							else
							{
								// Inside a key, "==" stands for a literal '='.
								if (nextCh.Equals(ch))  // Printing = sign (by doubling consecutively)
								{
									strBuilder.Append(ch);
									i = i + 1;
									continue;
								}

								keyword = strBuilder.ToString();
								strBuilder = new StringBuilder();
								isFirst = false;
								continue;
							}
						case ' ':
                            if (quote || dquote)
                            {
                                strBuilder.Append(ch);
                                continue;
                            }
                            else
                            {
                                // Outside quotes, spaces at the start of a token and a space
                                // directly before ';' are dropped; other spaces are kept and the
                                // final Trim handles the rest.
                                if (strBuilder.Length <= 0 || nextCh.Equals(';'))
                                {
                                    continue;   // Skip whitespace outside val quoting when ';' follows, or at the beginning.
                                }
                                strBuilder.Append(ch);
                                continue;
                            }
                        default:
							strBuilder.Append(ch);
							continue;
					}
				}
			}
			return parameters;
		}

		private void ParseConnectionStringInternal(string connectionString)
		{
			// SetProperties runs before normalizing because it removes unrecognized keys, so the
			// stored string keeps only applied options; the pool key is then built from the
			// applied parameters.
			NameValueCollection parameters = ParseConnectionString(connectionString);
			this.SetProperties(parameters);
			string normalizedString = this.NormalizeConnectionString(parameters);
			this.connectionString = normalizedString;
			this.connectionKeyString = createConnectionKeyString();
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/SetProperties/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/SetProperties/*"]/*' />
		private void SetProperties(NameValueCollection parameters)
		{
			// Applies each recognized key to connectionParameters, accepting several spellings per
			// option. Unrecognized keys are removed from the collection, a few unsupported keys
			// throw ArgumentException, and numeric options fail in Int32.Parse on bad text. Pool
			// size bounds are checked after the loop, and the log file is opened last so
			// APPENDLOGFILE and LOGGINGTYPE, in any order, are in place when the stream is
			// created.
			string logFile = null;

			foreach (string key in parameters.AllKeys)
			{
				string value = parameters[key];
				switch (key)
				{
					// Accepted and kept in the normalized string but not applied.
					case "PERSIST SECURITY INFO":
					{
						break;
					}
					case "APPLICATIONNAME":
					case "APPLICATION NAME":
						connectionParameters.applicationName = value;
						break;
					case "ATTACHDBFILENAME":
					case "EXTENDED PROPERTIES":
					case "INITIAL FILE NAME":
						throw new ArgumentException("Unsupported ATTACHDBFILENAME parameter.");
					case "CONNECTIONTIMEOUT":
					case "CONNECT TIMEOUT":
					case "CONNECTION TIMEOUT":
						ConnectionTimeout = Int32.Parse(value);
						break;
					case "CONNECTIONLIFETIME":
					case "CONNECTION LIFETIME":
						connectionParameters.connectionLifetime = Int32.Parse(value);
						break;
					case "CONNECTIONRESET":
					case "CONNECTION RESET":
						String resetConnectionString = value.ToUpper();
						// Every value except FALSE or NO, in any case, means true; for example 0
						// turns the option on.
						connectionParameters.connectionReset = !(resetConnectionString.Equals("FALSE") || resetConnectionString.Equals("NO"));
						break;
					case "CURRENTLANGUAGE":
					case "CURRENT LANGUAGE":
						connectionParameters.currentLanguage = value;
						break;
					case "DIALECT":
					case "SQLDIALECT":
						SQLDialect = value;
						break;
					case "DATA SOURCE":
					case "SERVER":
					case "ADDRESS":
					case "ADDR":
					case "NETWORK ADDRESS":
						connectionParameters.host = value;
						break;
					case "ENLIST":
						throw new ArgumentException("Unsupported ENLIST parameter.");
					case "EVENT CLASS":
						connectionParameters.eventClass = value;
						break;
					case "INITIAL CATALOG":
					case "DATABASE":
					case "NAMESPACE":
						// The namespace is stored upper-case, so it feeds the pool key and
						// Database in that form.
						connectionParameters.Namespace = value.ToUpper();
						break;
					case "INTEGRATED SECURITY":
					case "TRUSTED_CONNECTION":
						String secString = value.ToUpper();
						// Unlike the yes/no options, only TRUE, YES or SSPI turn this on.
						connectionParameters.domainLogin = (secString.Equals("TRUE")
							|| secString.Equals("YES") || secString.Equals("SSPI"));
						break;
					case "META":
					case "METADATA":
					case "METADATAFORMAT":
						MetaDataFormat = value;
						break;
					case "OPTION":
						Options = value;
						break;
					case "PREPARSECACHESIZE":
					case "PREPARSE CACHE SIZE":
						connectionParameters.preparseCacheSize = Int32.Parse(value);
						break;
					case "PRINCIPALNAME":
					case "PRINCIPAL NAME":
						connectionParameters.principalName = value;
						// A principal name switches securityLevel to 1, which changes the pool key
						// to the form without user and password.
						connectionParameters.securityLevel = 1;
						break;
					case "APPENDLOGFILE":
					case "APPEND LOG FILE":
						// This key both turns on appending and names the log file.
						AppendLogFile = true;
						logFile = value;
						break;
					case "LOGFILE":
					case "LOG FILE":
						logFile = value;
						break;
					case "LOGGINGTYPE":
					case "LOGGING TYPE":
						LoggingType = Int32.Parse(value);
						break;
					case "MAXPOOLSIZE":
					case "MAX POOL SIZE":
						connectionParameters.maxPoolSize = Int32.Parse(value);
						connectionParameters.userMaxPoolSize = true;
						break;
					case "MINPOOLSIZE":
					case "MIN POOL SIZE":
						connectionParameters.minPoolSize = Int32.Parse(value);
						connectionParameters.userMinPoolSize = true;
						break;
					case "MULTIPLEACTIVERESULTSETS":
						throw new ArgumentException("Unsupported MULTIPLEACTIVERESULTSETS.");
					case "NET":
					case "NETWORK LIBRARY":
						// DBMSSOCN is the only accepted value; any other throws.
						if (value.ToUpper().Equals("DBMSSOCN"))
						{
							break;
						}
						throw new ArgumentException("Unsupported network library.");
					case "PACKETSIZE":
					case "PACKET SIZE":
						connectionParameters.packetSize = Int32.Parse(value);
						break;
					case "PASSWORD":
					case "PWD":
						connectionParameters.password = value;
						break;
					case "POOLING":
						String pooleString = value.ToUpper();
						connectionParameters.pooling = !(pooleString.Equals("FALSE") || pooleString.Equals("NO"));
						break;
					case "PINGCP":
						String pingString = value.ToUpper();
						connectionParameters.ping = !(pingString.Equals("FALSE") || pingString.Equals("NO"));
						break;
					case "PORT":
						connectionParameters.port = Int32.Parse(value);
						break;
					case "RECEIVE TIMEOUT":
					case "RECEIVETIMEOUT":
						connectionParameters.receiveTimeout = Int32.Parse(value);
						break;
					case "SOSNDBUF":
					case "SO_SNDBUF":
					case "SO SNDBUF":
						connectionParameters.soSndBuf = Int32.Parse(value);
						break;
					case "STREAMPREFETCH":
					case "STREAM PREFETCH":
						connectionParameters.streamPrefetchSize = Int32.Parse(value);
						break;
					case "TCPNODELAY":
					case "TCP_NODELAY":
					case "TCP NODELAY":
						String tnString = value.ToUpper();
						connectionParameters.tcpNoDelay = !(tnString.Equals("FALSE") || tnString.Equals("NO"));
						break;
					case "ISOLATIONLEVEL":
					case "TRANSACTIONISOLATIONLEVEL":
					case "TRANSACTION ISOLATION LEVEL":
						// The names ReadUncommitted and ReadCommitted match in any case; other
						// text is parsed as the numeric enum value, so 4096 gives ReadCommitted
						// and an unknown name throws FormatException.
						if (value != null)
						{
							string isolationLevelString = value.ToUpper();
							if (isolationLevelString.Equals(IsolationLevel.ReadUncommitted.ToString().ToUpper()))
							{
								connectionParameters.isolationLevel = IsolationLevel.ReadUncommitted;
								break;
							}
							else if (isolationLevelString.Equals(IsolationLevel.ReadCommitted.ToString().ToUpper()))
							{
								connectionParameters.isolationLevel = IsolationLevel.ReadCommitted;
								break;
							}
						}
						connectionParameters.isolationLevel = (IsolationLevel)int.Parse(value);
						break;
					case "UID":
					case "USER":
					case "USERNAME":
					case "USER ID":
						connectionParameters.user = value;
						break;
					case "WORKSTATIONID":
					case "WORKSTATION ID":
						connectionParameters.workstationID = value;
						break;
					default:
						// AllKeys returned an array before the loop began, so removing the current
						// key does not disturb the iteration.
						parameters.Remove(key);
						break;
				}
			}
			// Example: MinPoolSize=10 with MaxPoolSize=5 throws here; a bound not given keeps its
			// default for the comparison.
			if (connectionParameters.minPoolSize > connectionParameters.maxPoolSize)
			{
				throw new CacheException(new CacheError("General Error, MinimumPoolSize must be < MaximumPoolSize! ", "S1000", 460), this);
			}

			// The host SPCHOST turns pooling off whatever Pooling said.
			if (connectionParameters.host.Equals("SPCHOST"))
			{
				connectionParameters.pooling = false;
			}
			if (logFile != null)
			{
				LogFile = logFile;
			}
		}
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/NormalizeConnectionString/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/NormalizeConnectionString/*"]/*' />
		private string NormalizeConnectionString(NameValueCollection parameters)
		{
			// Writes each remaining key as KEY = value; using the first value only. Example:
			// server=h;pwd=p becomes SERVER = h;PWD = p;.
			StringBuilder normalizedConnectionString = new StringBuilder();
			for (int i = 0; i < parameters.Count; i++)
			{
				normalizedConnectionString.Append(parameters.GetKey(i) + " = " + parameters.GetValues(i)[0] + ";");
			}
			return normalizedConnectionString.ToString();
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/CreateConnectionKeyString/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/CreateConnectionKeyString/*"]/*' />
		private string createConnectionKeyString()
		{
			// At security level 0 the key joins host (upper-cased), port, namespace, user and
			// password with no separators; at level 1 it is "1", host, port, namespace and "SSL".
			// Example: host h, port 1, namespace N, user u, password p gives H1Nup, so connections
			// differing in any of these get different keys.
			if (connectionParameters.securityLevel == 0)
			{
				return connectionParameters.host.ToUpper()
							+ connectionParameters.port.ToString()
							+ connectionParameters.Namespace.ToString()
							+ connectionParameters.user.ToString()
							+ connectionParameters.password.ToString();
			}
			return "1"
				+ connectionParameters.host.ToUpper()
				+ connectionParameters.port.ToString()
				+ connectionParameters.Namespace.ToString()
				+ "SSL";
		}


		/*------------------------------------------------------
		* UTILITIES
		------------------------------------------------------*/

		/// <summary>
		/// Protocol version negotiated with the server.
		/// </summary>
		public virtual int ProtocolVersion
		{
			// Read from the device's ConnectionInfo, so it needs a device.
			get { return ConnectionInfo.protocolVersion; }
		}

		/// <summary>
		/// If we are using unicode meta data metaDataCharacterSet 
		/// has the character for the char* or 
		/// sql_varchar* methods that call pass an empty
		/// character set to the server see getTable
		/// </summary>
		public virtual bool ServerUnicode
		{
			// The flag received during the handshake.
			get { return ConnectionInfo.isUnicodeServer; }
		}

		/// <summary>
		/// Unicode servers use the shared UTF-16 encoding; others use the encoding chosen from the
		/// locale at login.
		/// </summary>
		public virtual Encoding ServerEncoding
		{
			get
			{
				if(ServerUnicode)
				{
					return unicodeServerEncoding;
				}
				else
				{
					return ConnectionInfo.serverLocale;
				}
			}
		}

		public virtual string ServerLocaleString
		{
			get { return ConnectionInfo.serverLocaleString; }
		}
    
		/// <summary>
		/// The unique identification of Cache JOB user process for this connection.
		/// </summary>
		public virtual string CacheJobID
		{
			// Throws when closed; otherwise returns the job id received at login.
			get
			{
				if (IsClosed)
				{
					throw new CacheException(new CacheError("Connection not open", "08003"), this);
				}
				return ConnectionInfo.cacheJobID;
			}
		}

		internal string CacheJob
		{
			// Also tags the log file with the job id when logging is configured.
			set
			{
				ConnectionInfo.cacheJobID = value;
				if (connectionParameters.logFile != null)
				{
					this.connectionParameters.logFile.JobID = value;
				}
			}
		}

		/// <summary>
		/// The Cache JOB number for this connection.
		/// </summary>
		public virtual long CacheJobNumber
		{
			// The job number is the part of the job id before the first ':'; for example 123:x
			// gives 123.
			get
			{
				if (IsClosed)
				{
					throw new CacheException(new CacheError("Connection not open", "08003"), this);
				}
				long cacheJobNum = -1;
				string[] jobInfo = ConnectionInfo.cacheJobID.Split(':');
				cacheJobNum = Int64.Parse(jobInfo[0]);
				return cacheJobNum;
			}
		}

		public string SQLDialect
		{
			get
			{
				// Only the three known numbers map to names; any other stored number throws.
				switch (connectionParameters.sqlDialect)
				{
					case SQL_DIALECT_DEFAULT :
						return "cache";
					case SQL_DIALECT_MSSQL :
						return "mssql";
					case SQL_DIALECT_SYBASE :
						return "sybase";
				}
				throw new CacheException("Invalid sqlDialect: " + connectionParameters.sqlDialect, this);
			}
			set
			{
				// Unknown names and empty text both fall back to the default dialect.
				if ((value != null) && (value != string.Empty))
				{
					switch (value.ToUpper())
					{
						case "CACHE":
							connectionParameters.sqlDialect = SQL_DIALECT_DEFAULT;
							break;
						case "MSSQL":
							connectionParameters.sqlDialect = SQL_DIALECT_MSSQL;
							break;
						case "SYBASE":
							connectionParameters.sqlDialect = SQL_DIALECT_SYBASE;
							break;
						default :
							connectionParameters.sqlDialect = SQL_DIALECT_DEFAULT;
							break;
					}
				}
				else
				{
					connectionParameters.sqlDialect = SQL_DIALECT_DEFAULT;
				}
			}
		}

		public string MetaDataFormat
		{
			get
			{
				// Only the three known numbers map to names; any other stored number throws.
				switch (connectionParameters.metadataformat)
				{
					case METADATA_MSSQL :
						return "mssql";
					case METADATA_ODBC2 :
						return "odbc2";
					case METADATA_ODBC3 :
						return "odbc3";
				}
				throw new CacheException("Invalid MetaDataFormat: " + connectionParameters.metadataformat, this);
			}
			set
			{
				// Unrecognized non-empty text selects MSSQL, while null or empty selects ODBC2.
				// Example: "three" gives ODBC3, "xyz" gives MSSQL.
				if ((value != null) && (value != string.Empty))
				{
					switch (value.ToUpper())
					{
						case "2":
						case "TWO":
						case "ODBC2":
							connectionParameters.metadataformat = METADATA_ODBC2;
							break;
						case "3":
						case "THREE":
						case "ODBC3":
							connectionParameters.metadataformat = METADATA_ODBC3;
							break;
						case "MSSQL":
							connectionParameters.metadataformat = METADATA_MSSQL;
							break;
						default :
							connectionParameters.metadataformat = METADATA_MSSQL;
							break;
					}
				}
				else
				{
					connectionParameters.metadataformat = METADATA_ODBC2;
				}
			}
		}

		public string Options
		{
			get
			{
				// Only 1 and 2 map to text; any other stored value, including the 0 set for
				// unrecognized text, throws.
				switch(connectionParameters.option)
				{
					case OPTION_403 :
						return "403";
					case OPTION_PLACEHOLDER :
						return "future Use";
				}
				throw new CacheException("Invalid Option: " + connectionParameters.option, this);
			}
			set
			{
				// Matching ignores case; anything else, or null or empty, stores 0.
				if ((value != null) && (value != string.Empty))
				{
					switch (value.ToUpper())
					{
						case "403":
							connectionParameters.option = OPTION_403;
							break;
						case "FUTURE USE":
							connectionParameters.option = OPTION_PLACEHOLDER;
							break;
						default :
							connectionParameters.option = 0;
							break;
					}
				}
				else
				{
					connectionParameters.option = 0;
				}
			}
		}

		/// <summary>
		/// The unique number for a cached command on a connection
		/// </summary>
		internal int ServerCursorNumber
		{
			// On protocol 44 or later a waiting recycled number is handed out once and reset to
			// -1; otherwise the counter is incremented. Example: counter 5 and recycled 3 gives 3
			// with the counter left at 5; the next call gives 6.
			get
			{
				int ret;
				lock (this)
				{
					if (ConnectionInfo.protocolVersion >= 44 && recycledServerCursorNumber != -1)
					{
						ret = recycledServerCursorNumber;
						recycledServerCursorNumber = -1;
						return ret;
					}
					nextServerCursorNumber = nextServerCursorNumber + 1;
					ret = nextServerCursorNumber;
				}
				return ret;
			}
		}

		internal ConnectionInformation ConnectionInfo
		{
			get
			{
				// ConnectionInfo lives on the device, so without a device it reads as null and
				// assignments are dropped.
				if (device != null)
				{
					return device.ConnectionInfo;
				}
				return null;
			}
			set
			{
				if (device != null)
				{
					device.ConnectionInfo = value;
				}
			}
		}

		internal ConnectionParameters ConnectionParams
		{
			private set { connectionParameters = value; }
			get { return connectionParameters; }
		}

		public override string ConnectionString
		{
			// Returns the normalized string, not the caller's original text; an unset string reads
			// as empty.
			get
			{
				if (connectionString == null)
				{
					return string.Empty;
				}
				return connectionString;
			}

			set
			{
				// Over 1024 characters, or while not Closed, the value is refused. The text is
				// parsed only when it differs from the stored normalized string, and the preparse
				// cache reference is dropped so it is fetched again for the new settings.
				if ((null != value) && (1024 < value.Length))
				{
					throw ODC.ConnectionStringTooLong();
				}

				if (State != ConnectionState.Closed)
				{
					throw ADP.OpenConnectionPropertySet("ConnectionString", State);
				}

				if (connectionString != value)
				{
					ParseConnectionStringInternal(value);
					preparseCache = null;
				}
			}
		}

		/// <summary>
		/// Private Property to provide string key for Connection Pool Dictionary
		/// </summary>
		internal string ConnectionKeyString
		{
			get { return connectionKeyString; }
		}
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/ConnectionTimeout/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/ConnectionTimeout/*"]/*' />
		public int ConnectionTimeout
		{
			get
			{
				return connectionParameters.connectionTimeout;
			}
			set
			{
				// Negative values throw and values above 2147483 are clamped before the open
				// check, so an open connection throws even for a clamped value.
				if (value < 0)
				{
					throw ODC.NegativeArgument();
				}
				if (value > 2147483) //(v1.5120)
				{
					value = 2147483;
				}
				if (IsOpen)
				{
					throw ODC.CantSetPropertyOnOpenConnection();
				}
				connectionParameters.connectionTimeout = value;
			}
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Database/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Database/*"]/*' />
		public override string Database
		{
			// The namespace as stored, upper-cased by SetProperties.
			get { return connectionParameters.Namespace; }
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/DataSource/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/DataSource/*"]/*' />
		public override string DataSource
		{
			get { return connectionParameters.host; }
		}

		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/Driver/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/Driver/*"]/*' />
		public string Driver
		{
			get
			{
				// Empty when not open.
				if (IsOpen)
				{
					return InterSystems.Data.CacheClient.VersionInfo.CacheProvider;
				}
				return string.Empty;
			}
		}


		internal bool IsOpen
		{
			// A bit test, so Open combined with Executing or Fetching counts as open; Broken does
			// not.
			get { return (ConnectionState.Open == (ConnectionState.Open & state)); }
		}
		internal bool IsClosed
		{
			// An exact comparison, so only the plain Closed state counts; Broken is not closed.
			get { return (ConnectionState.Closed == state); }
		}

		/// <summary>
		/// Will the logfile be appended to or overwritten.
		/// </summary>
		public bool AppendLogFile
		{
			// Affects only a log file created after it is set, since LogFile passes it when
			// opening the stream.
			get
			{
				return (this.ConnectionParams != null && this.ConnectionParams.appendLogFile);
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
					// Like appendLogFile, this only affects a log file created afterwards.
					this.ConnectionParams.logfileType = (LogFileStream.LogFileType) value;
				}
			}
		}

		/// <summary>
		/// Determines if logging is on,
		/// if so messages are written to the logfile that was
		/// specified in the connection string otherwise it is ignored
		/// </summary>	
		public bool IsLogging
		{
			// Same as LogEnable: false whenever no log file is set.
			get { return LogEnable; }
		}

		/// <summary>
		/// The name of file logging messages will be written to
		/// </summary>
		public string LogFile
		{
			get
			{
				if (connectionParameters.logFile != null)
				{
					return connectionParameters.logFile.Name;
				}
				return null;
			}
			// Null or empty closes and drops the current log. A new path opens a LogFileStream on
			// the full path, tagged with this connection's hash code; a path equal to the current
			// one, ignoring case, keeps the existing stream, and a different one is replaced by a
			// new stream.
			set
			{
				if (null == value || value.Equals(""))
				{
					if (null != connectionParameters.logFile)
					{
						connectionParameters.logFile.close();
						connectionParameters.logFile = null;
					}
				}
				else if (connectionParameters.logFile == null)
				{
					connectionParameters.logFile = new LogFileStream(Path.GetFullPath(value), this.GetHashCode(),
						connectionParameters.appendLogFile, connectionParameters.logfileType);
				}
				else
				{
					string tmp = Path.GetFullPath(value);
					if (LogFile.ToUpper() != tmp.ToUpper())
					{
						connectionParameters.logFile = new LogFileStream(tmp, this.GetHashCode(),
							connectionParameters.appendLogFile, connectionParameters.logfileType);
					}
				}
			}
		}
		/// <summary>
		/// Determines if the remote logger will print messages
		/// </summary>
		public bool LogEnable
		{
			// Reports false when no log file is set; setting it without one has no effect.
			get { return connectionParameters.logFile != null && connectionParameters.logFile.WriteLog; }
			set
			{
				if (connectionParameters.logFile != null)
				{
					connectionParameters.logFile.WriteLog = value;
				}
			}
		}
		/// <summary>
		/// Major version number of the server
		/// </summary>
		public int CacheMajorVersion
		{
			// Parsed from the version text during login by SetCacheServerVersion.
			get { return ConnectionInfo.serverMajorVersion; }
		}

		/// <summary>
		/// Minor version number of the server
		/// </summary>
		public int CacheMinorVersion
		{
			get { return ConnectionInfo.serverMinorVersion; }
		}

		/// <summary>
		/// Indicates the Packet Size as specified in the connection string
		/// that will be used to communicate with the server.
		/// </summary>
		public int PacketSize
		{
			get { return connectionParameters.packetSize; }
		}

		/// <summary>
		/// Port number as specified in the connection string
		/// for the server to initiate the connection.
		/// </summary>
		public int Port
		{
			get { return connectionParameters.port; }
		}

		/// <summary>
		/// The user name specified in the connection string
		/// that will be used to authenticate with the server after the driver
		/// has sucessfully initiated the connection.
		/// </summary>
		public string User
		{
			get { return connectionParameters.user; }
		}

		/// <summary>
		/// Returns the version of the Cache Server starts
		/// after the connection has been opened
		/// </summary>
		public override string ServerVersion
		{
			get
			{
				// Throws when not open rather than returning an empty string.
				if (IsOpen)
				{
					return ConnectionInfo.serverVersion;
				}
				throw ADP.ClosedConnectionError();
			}
		}
		public override ConnectionState State
		{
			// Open is turned into Broken here when the device is gone or inactive, and the field
			// itself is updated without raising StateChange. Only the plain Open state is checked,
			// so a connection that is Executing is not downgraded.
			get
			{
				if ((ConnectionState.Open == state) && !IsConnectionAlive())
				{
					state = ConnectionState.Broken;
				}
				return state;
			}
		}

		/// <summary>
		/// The Workstation Id for this connection if specified.
		/// Not used by the server, only supplied for backwards compatibility
		/// </summary>
		public string WorkstationId
		{
			get { return connectionParameters.workstationID; }
		}

		/// <summary>
		/// Writes out a block of data along with a xep header.
		/// <include file='../Includes/ADDoc.xml' path='SYMBOLS/CacheConnection/WriteXep/Doc[@File="CacheConnection.cs" and @Path="ConnectionDoc/CacheConnection/WriteXep/*"]/*' />
		/// </summary>
		internal void writeXEP(byte[] data, int length, bool flush)
		{
			// Writes raw bytes straight to the device stream, outside the framing done by send;
			// flush is optional so a header and body can be flushed together. IOException or
			// InvalidOperationException close the connection without messages and become 08S01
			// code 461; other exceptions are rethrown unchanged.
			try
			{
				device.outputStream.Write(data, 0, length);
				if (flush)
				{
					device.outputStream.Flush();
				}
			}
			catch (Exception e)
			{
				if ((e is System.IO.IOException) || (e is System.InvalidOperationException))
				{
					Close(false);
					throw new CacheException(new CacheError("Communication error: " +
						e.Message, "08S01", 461), this, e);
				}
				throw;
			}
		}

		/// <summary>
		/// length counts the payload only; data must also hold the 14 header bytes, which are
		/// written with it. Returns the result of reading the reply header.
		/// </summary>
		internal int xepCallError(byte[] data, int length)
		{
			/*new magic 2 + 4(length) +  4 (dataToCache) + 4 cachemethod*/
			writeXEP(data, length + 14, true);
			return inConnMessage.readHeaderXEP(false);
		}

		/// <summary>
		/// Same write as xepCallError, then returns the reply body as bytes.
		/// </summary>
		internal byte[] xepCallReturn(byte[] data, int length)
		{
			/*new magic 2 + 4(length) +  4 (dataToCache) + 4 cachemethod*/
			writeXEP(data, length + 14, true);
			return inConnMessage.readBytesXEP();
		}

        /// <summary>
        /// Same write; no reply is read here.
        /// </summary>
        internal void xepCall(byte[] data, int length)
        {
            /*new magic 2 + 4(length) +  4 (dataToCache) + 4 cachemethod*/
            writeXEP(data, length + 14, true);
        }

        /// <summary>
        /// The 14-byte header is written without flushing and the buffer follows with a flush, so
        /// both are flushed together.
        /// </summary>
        internal void xepWriteHeaderAndSend(byte[] header, byte[] buffer, int bufferLength)
        {
            /* 2 + 4(length) +  4 (dataToCache) + 4 cachemethod */
            writeXEP(header, 14, false);
            writeXEP(buffer, bufferLength, true);
        }

        /// <summary>
        /// Same write, then the reply is read as a list of byte arrays.
        /// </summary>
        internal System.Collections.Generic.List<byte []> xepCallReturnListByteArrays(byte[] data, int length)
        {
            /*new magic 2 + 4(length) +  4 (dataToCache) + 4 cachemethod*/
            writeXEP(data, length + 14, true);
            return inConnMessage.readListofByteArraysXEP2();
        }

		/// <summary>
		/// Reads an XEP reply header on its own, apart from any write.
		/// </summary>
		internal int xepReadHeader(bool b)
		{
			return inConnMessage.readHeaderXEP(b);
		}

		internal string getHostAddress()
		{
			// The local endpoint string, which includes the port.
			return device.ConnectionInfo.ipLocalEndPoint.ToString();
		}

	}
}
