/*
 * Runs SQL text and stored-procedure calls against the server over the connection's message
 * protocol, and exposes the resulting column and parameter metadata to the data reader. A call to
 * ExecuteReader, ExecuteNonQuery or ExecuteScalar goes through ExecuteReaderObject, which claims
 * the command state and then calls Execute. Execute either takes the dialect route or preparses
 * the text, through the PreParser or the connection's preparse cache. It then validates parameters
 * and either reuses a cached server prepare found by GetCachedInfo or sends a direct query, update
 * or stored-procedure message. Each request and its reply are exchanged while holding a lock on
 * the connection's messageCount, nested inside lock(this), so request and reply stay paired on the
 * shared connection. Server cursor numbers come from the connection and are tracked in its
 * cachedPrepares table, where markAsBeingExecuted and markAsNotBeingExecuted record whether a
 * cursor is still in use.
 */
namespace InterSystems.Data.CacheClient
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Data;
	using System.Data.Common;
	using System.IO;
	using System.Text;
	using System.Xml;
	using InterSystems.Data.CacheClient.Common;
	using InterSystems.Data.CacheClient.PreParser;

	/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/class[@name="CacheCommand"]/*'/>
	public sealed class CacheCommand : DbCommand, ICloneable
	{
		/// <summary>
		/// Return-value modes kept in hasReturnValue: NO means the call has no return slot, IGNORE
		/// means a placeholder was put in slot 0 to absorb a return value the client did not ask
		/// for, HAS means parameter 0 receives it, and NULL means the client declared one the
		/// server does not send, so reads skip slot 0 and it is set to DBNull.
		/// </summary>
		private const int NO_RETURN_VALUE = 0;
		private const int IGNORE_RETURN_VALUE = 1;
		private const int HAS_RETURN_VALUE = 2;
		private const int NULL_RETURN_VALUE = 3;

		// result set types and concurrency
		private const int RESULT_SET_FORWARD_ONLY = 1003;
		/// <summary>
		/// resultSetType picks between the static-cursor and forward-only message codes in the send
		/// paths; createResultSet rejects STATIC and UPDATABLE.
		/// </summary>
		private const int RESULT_SET_STATIC = 1004;
		private const int CONCURRENCY_READ_ONLY = 1007;
		private const int CONCURRENCY_UPDATABLE = 1008;

		// server replies
		private const int ENDOFDATA_ERROR = 100;
		/// <summary>
		/// Reply codes passed to readHeader as the tolerated error: QUERY_ERROR means the server no
		/// longer holds the prepared statement and triggers a direct re-execute, and
		/// ENDOFDATA_ERROR means all rows arrived in that reply.
		/// </summary>
		private const int QUERY_ERROR = 404;
		private const int OPERATION_CANCELLED = 504;

		// sql dialects
		private const int DIALECT_ODBC = 1;
		/// <summary>
		/// Compared with the connection's sqlDialect in prepDialect and sent as the first value of
		/// the dialect prepare and execute messages.
		/// </summary>
		private const int DIALECT_CACHE = 2;

		// GetMoreResults flags
		private const int CLOSE_CURRENT_RESULT = 1;
		/// <summary>
		/// Flag values accepted by GetMoreResults; values outside 1 to 3 are rejected, and
		/// KEEP_CURRENT_RESULT is refused as unsupported.
		/// </summary>
		private const int KEEP_CURRENT_RESULT = 2;
		private const int CLOSE_ALL_RESULTS = 3;

		/// <summary>
		/// Once cachedPrepares holds this many entries and a lookup in GetCachedInfo finds no
		/// match, the connection is asked to updateCache.
		/// </summary>
		private const int CACHED_PREPARE_LIMIT = 500;
		/// <summary>
		/// Largest number of chars or bytes sent per stream message; a 1,200,000-byte value goes
		/// out as chunks of 500000, 500000 and 200000.
		/// </summary>
		private const int MAX_STREAM_CHUNK = 500000;

		// column and parameter sql types
		private const int SQL_GUID = -11;
		/// <summary>
		/// Column and parameter type codes as reported by the server; LONGVARCHAR and LONGVARBINARY
		/// are the stream types that go through sendStream and keep a cursor busy after end of
		/// data.
		/// </summary>
		private const int SQL_BIT = -7;
		private const int SQL_TINYINT = -6;
		private const int SQL_BIGINT = -5;
		private const int SQL_LONGVARBINARY = -4;
		private const int SQL_VARBINARY = -3;
		private const int SQL_LONGVARCHAR = -1;
		private const int SQL_NUMERIC = 2;
		private const int SQL_INTEGER = 4;
		private const int SQL_SMALLINT = 5;
		private const int SQL_DOUBLE = 8;
		private const int SQL_DATE = 9;
		private const int SQL_TIME = 10;
		private const int SQL_DATETIME = 11;
		private const int SQL_VARCHAR = 12;
		private const int SQL_TIMESTAMP = 13;

		/// <summary>
		/// Row limit sent with query and stored-procedure executes; close resets it to 0.
		/// </summary>
		internal int maxRows;

		/// <summary>
		/// Null until columnInfo reads it from a reply or GetCachedInfo clones it from a cached
		/// prepare; preparse sets it back to null when it parses fresh text.
		/// </summary>
		internal ArrayList columns;				// resultset metadata
		/// <summary>
		/// Taken from _connection.ServerCursorNumber before each direct or prepare message, or
		/// adopted from a cached prepare; it is the key in the connection's cachedPrepares and busy
		/// tables.
		/// </summary>
		internal int serverCursorNumber;		// next pos in connection cursor list
		internal STMT_TYPE statementType;		// SELECT, UPDATE, PROC CALL;

		// Internal status flags
		internal bool fetchDone;
		/// <summary>
		/// Created by initCommand; the public constructors leave them null, so ExecuteReaderObject
		/// and privatePrepare call initCommand lazily.
		/// </summary>
		internal InStream   inCmdMessage;		// cmd input stream
		internal OutStream  outCmdMessage;		// cmd output stream

		/// <summary>
		/// Text actually sent to the server, produced by preparse or prepDialect; _cmdText keeps
		/// the caller's text and is the preparse cache key.
		/// </summary>
		internal string sqlText;
		internal int outstandingReads;
		internal int nextServerNumber;
		/// <summary>
		/// Holds one of the four return-value modes declared at the top of the class.
		/// </summary>
		internal int hasReturnValue;
		internal int resultSetType;
		internal int resultSetConcurrency;
		internal int fetchSize;
		int parameterSets;
		internal bool hasNamedParameters;
		/// <summary>
		/// Extra parameter information appended after the SQL text when protocol version is 45 or
		/// later; it comes from the PreParser or is cloned from the preparse cache entry.
		/// </summary>
		internal SysList additionalParameterInfo;
		/// <summary>
		/// Set when server metadata or the dialect route reports several result sets; it sends
		/// execution through EXECUTE_MULTIPLE_RESULT_SETS.
		/// </summary>
		internal bool multipleResultSets;
		/// <summary>
		/// Rows affected, or -1 after a result set was produced; set by the execute paths and
		/// returned by ExecuteNonQuery.
		/// </summary>
		internal int updateCnt;
		/// <summary>
		/// True when the statement yields an update count rather than rows; Execute sets it for
		/// updates, DDL and USE statements.
		/// </summary>
		bool update;
		/// <summary>
		/// Built by the CommandText setter when the text splits into more than one statement; the
		/// Execute methods hand off to it once and then clear it.
		/// </summary>
		internal MultipleCommand multipleCmd;	// runtime only
		/// <summary>
		/// Supplied by the server in parameterInfo on protocol versions above 50, or by the
		/// PreParser below 51; it decides whether a prepared statement is registered in
		/// cachedPrepares or its cursor number recycled.
		/// </summary>
		bool addToServerCache;					// runtime only
		internal bool canceled;					// runtime only

		/// <summary>
		/// Raw text as the caller set it; also the key into the connection's PreparseCache.
		/// </summary>
		string _cmdText;

		CacheADOConnection _connection;
		/// <summary>
		/// True while the server holds a prepared statement for this command under
		/// serverCursorNumber; sendCloseStmtMessage, markUnprepared, the connection's close event
		/// and the 404 handlers clear it.
		/// </summary>
		bool _isPrepared;
		/// <summary>
		/// When true, preparse returns at once and the existing sqlText and parameter list are
		/// reused.
		/// </summary>
		bool m_preParsed;

		CacheParameterCollection _parameterCollection;

		/// <summary>
		/// Closed, Executing or Fetching; ValidateConnectionAndTransaction refuses to start while
		/// it is not Closed, so a command has at most one open reader.
		/// </summary>
		ConnectionState cmdState;
		CommandType commandType;
		bool _isStoredProcedure;

		/// <summary>
		/// Stores the inverse of the public DesignTimeVisible property, so the default false field
		/// reads as visible.
		/// </summary>
		bool designTimeVisible;
		CacheTransaction transaction;
		UpdateRowSource updatedRowSource;
		/// <summary>
		/// Weak so an abandoned reader can be collected; DisposeDeadDataReader notices a collected
		/// target and releases the command state.
		/// </summary>
		WeakReference weakDataReaderReference;

		/// <summary>
		/// Timeout sent with execute messages; CommandTimeout reads and writes it and
		/// ResetCommandTimeout sets it to 0.
		/// </summary>
		int queryTimeout;

		//---------------------------------------------------------------------
		// cacheAppConnectionObject
		//

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CacheCommand/intial/*'/>
		internal CacheCommand(CacheADOConnection conn)
			: this(null, conn)
		{
			// Runs after the chained constructor has stored the connection, which the streams
			// need; the null text there equals the unset _cmdText, so the CommandText setter does
			// nothing.
			initCommand();
		}

		internal void initCommand()
		{
			// Both streams are bound to whichever connection is current, so a command moved to
			// another connection needs initCommand again before sending.
			inCmdMessage = new InStream(_connection);
			outCmdMessage = new OutStream(_connection);

			// Defaults from JDBC
			resultSetType = RESULT_SET_FORWARD_ONLY;
			resultSetConcurrency = CONCURRENCY_READ_ONLY;
			// Cursor 0 means none is assigned, which cleanUp checks before releasing a cursor.
			serverCursorNumber = 0;
			updateCnt = 0;
			// Seeded with a single 0 value, the same state close restores.
			additionalParameterInfo = new SysList().SetValue((int)0);
			hasNamedParameters = false;
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CacheCommand/new/*'/>
		public CacheCommand()
			: base()
		{
			// Poolable has a private setter, so this constructor is the only place it is set.
			this.Poolable = true;

			commandType = CommandType.Text;
			updatedRowSource = UpdateRowSource.Both;
			// Dispose is the only cleanup path because finalization is suppressed for every
			// instance.
			GC.SuppressFinalize(this);

			// The collection keeps a reference back to this command, and ServerParameters exposes
			// its underlying list.
			_parameterCollection = new CacheParameterCollection(this);
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CacheCommand/new1/*'/>
		public CacheCommand(string cmdText)
			: this()
		{
			CommandText = cmdText;
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CacheCommand/new2/*'/>
		public CacheCommand(string cmdText, CacheADOConnection connection)
			: this()
		{
			CommandText = cmdText;
			_connection = connection;
			// The subscription lets a closing connection clear _isPrepared;
			// DisconnectFromDataReaderAndConnection removes it again.
			_connection.StateClosed += new StateChangeEventHandler(ConnectionStateChangedToClosed);
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CacheCommand/new3/*'/>
		public CacheCommand(string cmdText, CacheADOConnection connection, CacheTransaction transaction)
			: this()
		{
			CommandText = cmdText;
			_connection = connection;
			_connection.StateClosed += new StateChangeEventHandler(ConnectionStateChangedToClosed);
			this.transaction = transaction;
		}

		// end constructors
		//---------------------------------------------------------------------

		private void prepareInternal()
		{
			// synchronized (this)
			lock(this)
			{
				// A matching unowned cached prepare makes a fresh PREPARE unnecessary;
				// GetCachedInfo has already copied its cursor number, columns and parameter
				// metadata into this command.
				if (GetCachedInfo(sqlText))
					return;

				// Calls go through PREPARE_STORED_PROCEDURE because their reply carries a result
				// code and parameter modes that parameterInfo does not read.
				if (statementType == STMT_TYPE.CALL || statementType == STMT_TYPE.CALL_HAS_RETURN_VALUE ||
						statementType == STMT_TYPE.DIRECT_CALL_QUERY || statementType == STMT_TYPE.DIRECT_CALL_UPDATE)
				{
					prepareStoredProcedure();
					return;
				}

				serverCursorNumber = _connection.ServerCursorNumber;
				// synchronized(connection.messageCount)
				lock (_connection.messageCount)
				{
					// The request carries the cursor number, SQL text and, on protocol 45 or
					// later, the extra parameter info; the reply carries column info only for
					// queries, followed by parameter info.
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.PREPARE);
					outCmdMessage.wire.SetSQLText(sqlText);
					if (_connection.ProtocolVersion >= 45)
						outCmdMessage.wire.append(additionalParameterInfo);
					outCmdMessage.send(_connection.messageCount.Count);

					inCmdMessage.readHeader(this, 0, 0);
					if (statementType == STMT_TYPE.QUERY)
					{
						columnInfo(inCmdMessage.wire);
						parameterInfo(inCmdMessage.wire);
					}
					else
					{
						parameterInfo(inCmdMessage.wire);
					}
				}

				// addToServerCache was refreshed by parameterInfo on newer protocols; otherwise
				// the cursor number is handed back for reuse on protocol 44 or later.
				if (addToServerCache)
				{
					_connection.addCachedPrepare(this,
						statementType == STMT_TYPE.QUERY, true);
				}
				else if (_connection.ConnectionInfo.protocolVersion >= 44)
						_connection.recycledServerCursorNumber = serverCursorNumber;
			}
		}

		private void prepareStoredProcedure()
		{
			// synchronized (this)
			lock(this)
			{
				// synchronized(connection.messageCount)
				lock (_connection.messageCount)
				{
					serverCursorNumber = _connection.ServerCursorNumber;
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.PREPARE_STORED_PROCEDURE);
					outCmdMessage.wire.SetValue(sqlText);
					outCmdMessage.send(_connection.messageCount.Count);

					inCmdMessage.readHeader(this, 0, 0);
					processStoredProcedureMetaData(inCmdMessage.wire, false);

					// A call with several result sets is not registered in cachedPrepares, so each
					// execution re-sends it through the multiple-result-set path.
					if (multipleResultSets)
						return;
				}

				_connection.addCachedPrepare(this,
					statementType == STMT_TYPE.QUERY, true);
			}
		}

		private void dialectPrepare()
		{
			// synchronized (this)
			lock(this)
			{
				// synchronized(connection.messageCount)
				lock (_connection.messageCount)
				{
					serverCursorNumber = _connection.ServerCursorNumber;
					outCmdMessage.wire.writeHeader(serverCursorNumber,
						CacheADOConnection.PREPARE_DIALECT);
					outCmdMessage.wire.SetValue(_connection.ConnectionParams.sqlDialect);
					outCmdMessage.wire.SetValue(sqlText);
					outCmdMessage.send(_connection.messageCount.Count);

					inCmdMessage.readHeader(this, 0, 0);
					// The server reports how many parameters the dialect text has; a blank
					// CacheParameter is appended for each so readParameterData has a slot to fill.
					int parameterCount = inCmdMessage.wire.GetInt();
					if(parameterCount > 0) {
						for(int i = 0; i < parameterCount; i++){
							Parameters.Add(new CacheParameter());
						}
						readParameterData(inCmdMessage.wire, parameterCount, false);
					}
					// The dialect route is always treated as possibly returning several results
					// and never as a plain update at this stage.
					multipleResultSets = true;
					statementType = STMT_TYPE.SQL_DIALECT;
					update = false;
				}
			}
		}

		#region metadata
		internal int GetColumnSize(int column)
		{
			// synchronized (this)
			lock(this)
			{
				if (column >= columns.Count)
					throw new CacheException(new CacheError("Invalid column number", "S1002", 463), _connection);

				// Fixed types report a fixed size; every other type falls back to the precision
				// the server sent, so a VARCHAR column with precision 50 reports 50.
				switch (GetColumnType(column))
				{
					case SQL_BIGINT:
						return 8;
					case SQL_BIT:
						return 1;
					case SQL_DATE:
						return 10;
					case SQL_DOUBLE:
						return 13;
					case SQL_INTEGER:
						return 4;
					case SQL_NUMERIC:
						return 8;
					case SQL_SMALLINT:
						return 2;
					case SQL_GUID:
						return 36;
					case SQL_TIME:
					case SQL_TIMESTAMP:
						return 8;
					case SQL_DATETIME:
						return 19;
					case SQL_TINYINT:
						return 1;
					default:
						// The bounds check above rejects only indexes at or past the end; the cast
						// relies on columnInfo having filled the list with Column objects.
						return ((Column)columns[column]).precision;
				}
			}
		}

		internal string GetColumnTypeName(int column)
		{
			// synchronized (this)
			lock(this)
			{
				if (column >= columns.Count)
					throw new CacheException(new CacheError("Invalid column number", "S1002", 463), _connection);

				// Maps the server type code to a display name; codes not listed, including any the
				// server adds later, come back as UNKNOWN TYPE.
				switch (GetColumnType(column))
				{
					case SQL_BIGINT:
						return "BIGINT";
					case SQL_BIT:
						return "BIT";
					case SQL_DATE:
						return "DATE";
					case SQL_DOUBLE:
						return "DOUBLE";
					case SQL_INTEGER:
						return "INTEGER";
					case SQL_LONGVARBINARY:
						return "LONGVARBINARY";
					case SQL_LONGVARCHAR:
						return "LONGVARCHAR";
					case SQL_NUMERIC:
						return "NUMERIC";
					case SQL_SMALLINT:
						return "SMALLINT";
					case SQL_TIME:
						return "TIME";
					case SQL_DATETIME:
						return "DATETIME";
					case SQL_TINYINT:
						return "TINYINT";
					case SQL_VARBINARY:
						return "VARBINARY";
					case SQL_VARCHAR:
						return "VARCHAR";
					case SQL_TIMESTAMP:
						return "TIMESTAMP";
					case SQL_GUID:
						return "UNIQUEIDENTIFIER";
					default:
						return "UNKNOWN TYPE";
				}
			}
		}

		internal object GetColumnNumericPrecision(int column)
		{
			// synchronized (this)
			lock(this)
			{
				if (column >= columns.Count)
					throw new CacheException(new CacheError("Invalid column number", "S1002", 463), _connection);

				// Precision is reported only for the integer, numeric and double types; all others
				// give DBNull so schema tables show no value.
				switch (GetColumnType(column))
				{
					case SQL_TINYINT:
					case SQL_BIGINT:
					case SQL_NUMERIC:
					case SQL_INTEGER:
					case SQL_SMALLINT:
					case SQL_DOUBLE:
						return ((Column)columns[column]).precision;
					default:
						return DBNull.Value;
				}
			}
		}

		internal object GetColumnNumericScale(int column)
		{
			// synchronized (this)
			lock(this)
			{
				if (column >= columns.Count)
					throw new CacheException(new CacheError("Invalid column number", "S1002", 463), _connection);

				int val = GetColumnType(column);

				// Only NUMERIC carries a scale; every other type, including DOUBLE, yields DBNull.
				if (val == SQL_NUMERIC)
				{
					return ((Column)columns[column]).scale;
				}
			}
			return DBNull.Value;
		}

		internal bool GetColumnIsAutoIncrement(int column)
		{
			// These flag accessors index columns without the bounds check, so an out-of-range
			// index surfaces as the ArrayList's ArgumentOutOfRangeException; the flags stay false
			// on protocol 40 and earlier because columnInfo does not read them there.
			return (((Column)columns[column]).isAutoIncrement);
		}

		internal bool GetColumnIsIdentity(int column)
		{
			return ((Column)columns[column]).isIdentity;
		}

		internal bool GetColumnIsRowVersion(int column)
		{
			return ((Column)columns[column]).isRowVersion;
		}

		internal bool GetColumnIsReadOnly(int column)
		{
			return ((Column)columns[column]).isReadOnly;
		}

		internal bool GetColumnIsUnique(int column)
		{
			return ((Column)columns[column]).isUnique;
		}

		internal bool GetColumnIsAliased(int column)
		{
			return ((Column)columns[column]).isAliased;
		}

		internal bool GetColumnIsCaseSensitive(int column)
		{
			return ((Column)columns[column]).isCaseSensitive;
		}

		internal bool GetColumnIsCurrency(int column)
		{
			return ((Column)columns[column]).isCurrency;
		}

		internal bool GetColumnIsExpression(int column)
		{
			return ((Column)columns[column]).isExpression;
		}

		internal bool GetColumnIsHidden(int column)
		{
			return ((Column)columns[column]).isHidden;
		}

		internal bool GetColumnIsKey(int column)
		{
			return ((Column)columns[column]).isKeyColumn;
		}


		internal bool GetColumnIsRowId(int column)
		{
			return ((Column)columns[column]).isRowId;
		}

		internal bool GetColumnIsLong(int column)
		{
			// synchronized (this)
			lock(this)
			{
				if (column >= columns.Count)
					throw new CacheException(new CacheError("Invalid column number", "S1002", 463), _connection);
				int val = GetColumnType(column);

				// Long columns are the two stream types, the same test containsStreamFields
				// applies.
				if (val == SQL_LONGVARBINARY || val == SQL_LONGVARCHAR)
				{
					return true;
				}
			}
			return false;
		}

		internal Type GetColumnSystemType(int column)
		{
			// synchronized (this)
			lock(this)
			{
				if (column >= columns.Count)
					throw new CacheException(new CacheError("Invalid column number", "S1002", 463), _connection);

				// TIMESTAMP maps to byte[] while DATE and DATETIME map to DateTime and TIME to
				// TimeSpan; unknown codes map to Object.
				switch (GetColumnType(column))
				{
					case SQL_BIGINT:
						return Type.GetType("System.Int64");
					case SQL_BIT:
						return Type.GetType("System.Boolean");
					case SQL_DOUBLE:
						return Type.GetType("System.Double");
					case SQL_INTEGER:
						return Type.GetType("System.Int32");
					case SQL_LONGVARBINARY:
					case SQL_VARBINARY:
					case SQL_TIMESTAMP:
						return Type.GetType("System.Byte[]");
					case SQL_LONGVARCHAR:
					case SQL_VARCHAR:
						return Type.GetType("System.String");
					case SQL_NUMERIC:
						return Type.GetType("System.Decimal");
					case SQL_SMALLINT:
						return Type.GetType("System.Int16");
					case SQL_DATE:
					case SQL_DATETIME:
						return Type.GetType("System.DateTime");
					case SQL_TIME:
						return  Type.GetType("System.TimeSpan");
					case SQL_TINYINT:
						return Type.GetType("System.Byte");
					case SQL_GUID:
						return Type.GetType("System.Guid");
					default:
						return Type.GetType("System.Object");
				}
			}
		}

		//
		// End metadata
		//---------------------------------------------------------------------
		#endregion

		private CacheDataReader createResultSet()
		{
			// The concurrency check comes first, so an updatable static combination reports the
			// updatable message.
			if (resultSetConcurrency == CONCURRENCY_UPDATABLE)
				throw new CacheException(new CacheError("CacheUpdatableResultSet Not Implemented"), _connection);
			else if (resultSetType == RESULT_SET_STATIC)
				throw new CacheException(new CacheError("CacheStaticResultSet Not Implemented"), _connection);
			else
				return new CacheDataReader(this);
		}

		//  -------------------------------------------------
		//  cacheAppExecuteImplementation

		private bool prepDialect()
		{
			// Returns true when the text bypasses the PreParser: always for the Cache dialect, and
			// for the ODBC dialect only when the text contains a semicolon; any other case returns
			// false and Execute preparses normally.
			if(_connection.ConnectionParams.sqlDialect == DIALECT_ODBC) {
				if(_cmdText.Contains(";")) {
					// There's not really a way to prepare this one (yet)
					if(_cmdText.IndexOf('?') == -1) {
						// Without placeholders the multi-statement text is sent unchanged.
						sqlText = _cmdText;
						return true;
					} else {
						// There are question marks in there, but we don't actually
						// want to pass them. Make constant value parameters that take the
						// place of the question marks. We can do that since this should only
						// ever be called from ExecuteNonQuery.

						// manually replace
						StringBuilder sb = new StringBuilder();
						// Parameter values are inlined as quoted literals with embedded quotes
						// doubled, and DBNull becomes NULL; for "UPDATE t SET a=?; SELECT ?" with
						// values O'Hara and DBNull the split gives three pieces and the result is
						// "UPDATE t SET a='O''Hara'; SELECT NULL".
						string[] a = _cmdText.Split('?');
						// Inlining happens only when the number of question marks equals the
						// parameter count.
						if(a.Length - 1 == this.Parameters.Count) {
							for(int i = 0; i < this.Parameters.Count; i++) {
								sb.Append(a[i]);
								if(this.Parameters[i].Value == DBNull.Value) {
									sb.Append("NULL");
								} else {
									sb.Append("'" + this.Parameters[i].Value.ToString().Replace("'", "''") + "'");
								}
							}
							sb.Append(a[a.Length - 1]);
						}
						sqlText = sb.ToString();
						return true;
					}
				}
			} else if(_connection.ConnectionParams.sqlDialect == DIALECT_CACHE) {
				sqlText = _cmdText;
				return true;
			}
			return false;
		}
		private Boolean Execute()
		{
			lock(this)
			{
				// Releases any cursor left marked busy by a previous run and zeroes the counters
				// before this run.
				cleanUp();

				// The dialect route sends the text as is and reads its own result code, so none of
				// the steps below apply to it.
				if(prepDialect()) 
				{
					return directExecuteDialect();
				}

				preparse();

				// DDL and USE statements take the update path because they return no rows.
				if (isUpdateStatement() || statementType == STMT_TYPE.DDL_OTHER || statementType == STMT_TYPE.DDL_ALTER_DROP || statementType == STMT_TYPE.USE)
				{
					update = true;
				}
				else
				{
					update = false;
				}

				// Parameter checks come after preparse because preparse may insert or reorder
				// parameters.
				validateParameters();

				// A prepared statement with several result sets whose cache entry has disappeared
				// from the connection is re-sent directly through query404.
				if (_isPrepared && !update && multipleResultSets && _connection.cachedPrepares[serverCursorNumber] == null)
				{		// 4.0 server blowaway
					query404();
					updateCnt = -1;
					return true;
				}

				if (isStoredProcedure())
					return executeStoredProcedure();

				// With a usable server prepare only the parameters travel; otherwise the full SQL
				// text is sent below.
				if (GetCachedInfo(sqlText))
				{
					// synchronized(connection.messageCount)
					lock (_connection.messageCount)
					{
						if (update)
						{
							// Server ignores (autoCommit||inTransaction) for DDL
							outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.PREPARED_UPDATE_EXECUTE);
							// The key-column slot and, on protocol 42 or later, an extra 0 precede
							// the parameters, the same layout sendDirectUpdateRequest uses after
							// its SQL text.
							outCmdMessage.wire.SetValue(autoGeneratedKeyColumn);
							if (_connection.ConnectionInfo.protocolVersion >= 42)
								outCmdMessage.wire.SetValue(0);
							writeParameters(outCmdMessage.wire);
							outCmdMessage.send(_connection.messageCount.Count);

							// On QUERY_ERROR the prepare is gone on the server, so update404 drops
							// it and re-sends the statement directly.
							if (inCmdMessage.readHeader(this, 0, OPERATION_CANCELLED) == QUERY_ERROR)
								update404();

							_connection.markAsNotBeingExecuted(serverCursorNumber, this);
							// The update count is the next value in the reply, read only when
							// parameterSets is zero.
							if (parameterSets == 0)
								updateCnt = inCmdMessage.wire.GetInt();

							return false;
						}
						if(resultSetType == RESULT_SET_STATIC)
						{
							outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.EXECUTE_STATIC_CURSOR);
						} else {
							outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.PREPARED_QUERY_EXECUTE);
						}
						writeParameters(outCmdMessage.wire);
						outCmdMessage.wire.SetValue(queryTimeout);
						outCmdMessage.wire.SetValue(maxRows);
						outCmdMessage.send(_connection.messageCount.Count);

						// Reading with 2 also takes in the first batch of rows; handleError504
						// then decides whether the cursor stays marked busy.
						handleError504(
							inCmdMessage.readHeader(this, 2, OPERATION_CANCELLED));

						updateCnt = -1;
						return true;
					}
				}

				if (update)
				{
					sendDirectUpdateRequest();
					_connection.markAsNotBeingExecuted(serverCursorNumber, this);
					if (parameterSets == 0)
						updateCnt = inCmdMessage.wire.GetInt();

					return false;
				}

				// The direct query request leaves updateCnt at -1 because rows, not a count, are
				// returned.
				sendDirectQueryRequest();
				updateCnt = -1;
				return true;
			}
		}

		/// <summary>
		/// Sorts the reply code after a prepared query: QUERY_ERROR re-executes directly, end of
		/// data frees the cursor unless stream columns still need it, and any other code leaves the
		/// cursor busy because rows remain on the server.
		/// </summary>
		private void handleError504(int err)
		{
			// server removes state when error 404,100,
			// however both client and server still need to call sendCloseStmtMessage,
			// error 100==EndOfData is returned when all data is sent in one message,
			// both the client and server are then done
			switch (err)
			{
				case QUERY_ERROR:
					query404();
					break;
				case ENDOFDATA_ERROR:
					fetchDone = true;
					if (containsStreamFields())
						_connection.markAsBeingExecuted(serverCursorNumber, this);
					else
						_connection.markAsNotBeingExecuted(serverCursorNumber, this);
					break;
				default:
					_connection.markAsBeingExecuted(serverCursorNumber, this);
					break;
			}
		}

		/// <summary>
		/// Sends EXECUTE_MULTIPLE_RESULT_SETS on the cursor already assigned and reads output
		/// parameters, then one result code that decides what the reader sees first; validate is
		/// false when a caller has already validated parameters.
		/// </summary>
		internal bool executeMultipleResultSets(bool validate)
		{
			lock(this)
			{
				fetchDone = false;

				if (validate)
					validateParameters();

				lock (_connection.messageCount)
				{
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.EXECUTE_MULTIPLE_RESULT_SETS);
					// On protocol versions above 41 the static flag and timeout precede the
					// parameters.
					if(_connection.ConnectionInfo.protocolVersion > 41) {
						if(resultSetType == RESULT_SET_STATIC) {
							outCmdMessage.wire.SetValue(1);
						} else {
							outCmdMessage.wire.SetValue(0);
						}
						outCmdMessage.wire.SetValue(queryTimeout);
					}
					writeStoredProcedureParameters();
					outCmdMessage.send(_connection.messageCount.Count);

					// The call is now treated as prepared on the server, and the next execution
					// preparses again.
					m_preParsed = false;
					_isPrepared = true;
					handleError100(
						inCmdMessage.readHeader(this, 2, ENDOFDATA_ERROR));

					// Output parameter values come before the result code in the reply, so they
					// must be read first.
					GetOutputParameters(inCmdMessage.wire);

					int result = inCmdMessage.wire.GetInt();

					// Unlike GetMoreResults, a -2 here returns true, so the caller still treats
					// the call as having produced rows.
					if (result >= 0)
					{
						// a non-negative value represents an update count
						updateCnt = result;
						return false;
					}
					else if (-1 == result)
					{
						// a value of -1 hints that a result set is present
						columnInfo(inCmdMessage.wire);
						return true;
					}
					else if (-2 == result)
					{
						// a value of -2 hints that no more results are available
						// and is returned as an update count of -1
						updateCnt = -1;
						return true;
					}
					else
					{
						throw new CacheException(new CacheError("Invalid result type value: " + result,
							"S1000"), _connection);
					}
				}
			}
		}

		private bool containsStreamFields()
		{
			// No metadata means no stream columns, so end of data can free the cursor.
			if (columns == null)
				return false;

			for (int i = 0; i < columns.Count; i++)
			{
				int type = ((Column)columns[i]).type;
				if ((type == SQL_LONGVARCHAR)
						|| (type == SQL_LONGVARBINARY))
					return true;
			}
			return false;
		}

		private void sendDirectQueryRequest()
		{
			lock (this)
			{
				// Each direct query gets a fresh cursor number from the connection.
				serverCursorNumber = _connection.ServerCursorNumber;
				// Send direct message
				lock (_connection.messageCount)
				{
					if (resultSetType == RESULT_SET_STATIC)
					{
						outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.DIRECT_STATIC_CURSOR);
					} else {
						outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.DIRECT_QUERY);
					}
					outCmdMessage.wire.SetSQLText(sqlText);
					if (_connection.ConnectionInfo.protocolVersion >= 45)
						outCmdMessage.wire.append(additionalParameterInfo);
					writeParameters(outCmdMessage.wire);
					outCmdMessage.wire.SetValue(queryTimeout);
					outCmdMessage.wire.SetValue(maxRows);
					outCmdMessage.send(_connection.messageCount.Count);

					int err;
					// Records the connection's message count at the moment the request was sent.
					nextServerNumber = _connection.messageCount.count;
					// The first reply carries column and parameter metadata; its list is saved and
					// detached so that the second readHeader, which for forward-only cursors
					// fetches the first batch of rows, does not overwrite it.
					err = inCmdMessage.readHeader(this, 0, ENDOFDATA_ERROR);
					CacheROList cList = inCmdMessage.wire;
					inCmdMessage.wire = null;
					if (resultSetType == RESULT_SET_FORWARD_ONLY)
						err = inCmdMessage.readHeader(this, 2, ENDOFDATA_ERROR);

					// Metadata is parsed from the saved first reply after the row batch has been
					// read.
					columnInfo(cList);
					parameterInfo(cList);

					if (err == ENDOFDATA_ERROR)
						fetchDone = true;
				}

				// The cursor is registered as still in use when rows remain or stream columns need
				// it; otherwise the number is recycled on protocol 44 or later.
				if (addToServerCache) {
					_connection.addCachedPrepare(this,
						!fetchDone || containsStreamFields(), true);
				} else if (_connection.ProtocolVersion >= 44) {
					_connection.recycledServerCursorNumber = serverCursorNumber;
				}
			}
		}

		private void sendDirectUpdateRequest()
		{
			lock (this)
			{
				// synchronized(connection.messageCount)
				lock (_connection.messageCount) {
					// Request layout: header, SQL text, extra parameter info on protocol 45 or
					// later, key column, an extra 0 on protocol 42 or later, then the parameters.
					serverCursorNumber = _connection.ServerCursorNumber;
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.DIRECT_UPDATE);
					outCmdMessage.wire.SetSQLText(sqlText);
					if (_connection.ConnectionInfo.protocolVersion >= 45)
						outCmdMessage.wire.append(additionalParameterInfo);
					outCmdMessage.wire.SetValue(autoGeneratedKeyColumn);
					if (_connection.ConnectionInfo.protocolVersion >= 42)
						outCmdMessage.wire.SetValue(0);
					writeParameters(outCmdMessage.wire);
					outCmdMessage.send(_connection.messageCount.Count);

					// The reply carries parameter info first; Execute reads the update count that
					// follows it after this method returns.
					inCmdMessage.readHeader(this, 0, ENDOFDATA_ERROR);
					parameterInfo(inCmdMessage.wire);
				
					// Once cached, the command counts as prepared, so its next Execute takes the
					// prepared-update path in GetCachedInfo.
					if (addToServerCache)
					{
						_connection.addCachedPrepare(this, false, true);
						_isPrepared = true;
					}
					else if (_connection.ConnectionInfo.protocolVersion >= 44)
						_connection.recycledServerCursorNumber = serverCursorNumber;
				}
			}
		}

		internal void sendCloseStmtMessage()
		{
			// Close is sent only on protocol 40 or later, and only when this command owns the
			// cursor or no command does, so a cursor adopted by another command is not closed
			// under it.
			if (_connection.ConnectionInfo.protocolVersion >= 40)
			{
				if (_connection.noOwner(serverCursorNumber)
						|| _connection.isOwner(serverCursorNumber, this))
				{
					lock (_connection.messageCount)
					{
						outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.CLOSE_STATEMENT);
						outCmdMessage.send(_connection.messageCount.Count);
					}

					// On protocol 44 or later the cache entry is dropped and the number recycled;
					// no reply is read for the close message.
					if (_connection.ConnectionInfo.protocolVersion >= 44) {
						_connection.cachedPrepares.Remove(serverCursorNumber);
						_connection.recycledServerCursorNumber = serverCursorNumber;
					}
				}
			}
			// Cleared on every call, even when no message was sent.
			_isPrepared = false;
		}

		internal void close()
		{
			// synchronized (this)
			lock(this)
			{
				// Resets per-execution state so the command can be run again; metadata lists are
				// cleared in place rather than replaced.
				fetchDone = false;

				outstandingReads = 0;
				maxRows = 0;
				fetchSize = 0;
				parameterSets = 0;
				if (ServerParameters != null) ServerParameters.Clear();
				if (columns != null) columns.Clear();

				// The busy mark is released only while the connection is still open.
				if(_connection.IsOpen)
					_connection.markAsNotBeingExecuted(serverCursorNumber, this);
				updateCnt = 0;
				// Restores the single 0 value that initCommand seeds.
				if(additionalParameterInfo != null) {
					additionalParameterInfo.clearList();
					additionalParameterInfo.SetValue(0);
				}
				hasNamedParameters = false;
				multipleResultSets = false;
			}
		}

		private bool executeStoredProcedure()
		{
			// synchronized (this)
			lock(this)
			{
				// A cached prepare lets the call run with the shorter prepared messages;
				// isUpdateStatement uses the statement type that GetCachedInfo copied from the
				// cache.
				if (GetCachedInfo(sqlText))
				{
					if (isUpdateStatement())
					{
						storedProcedureUpdate();
						return false;
					}
					else
					{
						storedProcedureQuery();
						return true;
					}
				}

				// With no reusable prepare, the call is sent in full and prepared by the server as
				// a side effect.
				return directExecuteStoredProcedure();
			}
		}

		private bool directExecuteStoredProcedure()
		{
			lock (this)
			{
				// Each direct call gets a fresh cursor number from the connection.
				serverCursorNumber = _connection.ServerCursorNumber;
				lock (_connection.messageCount)
				{
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.DIRECT_STORED_PROCEDURE);
					outCmdMessage.wire.SetValue(sqlText);
					// Protocol 42 and later expect the static flag, timeout and row limit before
					// the parameters; older servers expect timeout and row limit after them.
					if (_connection.ProtocolVersion >= 42)
					{
						if (resultSetType == RESULT_SET_STATIC)
						{
							outCmdMessage.wire.SetValue(1);
						}
						else
						{
							outCmdMessage.wire.SetValue(0);
						}
						outCmdMessage.wire.SetValue(queryTimeout);
						outCmdMessage.wire.SetValue(maxRows);
					}
					writeStoredProcedureParameters();
					if (_connection.ProtocolVersion < 42)
					{
						outCmdMessage.wire.SetValue(queryTimeout);
						outCmdMessage.wire.SetValue(maxRows);
					}
					outCmdMessage.send(_connection.messageCount.Count);

					// The metadata reply is detached so that later readHeader calls for rows do
					// not replace it before output parameters are taken from it.
					int err = inCmdMessage.readHeader(this, 0, ENDOFDATA_ERROR);
					CacheROList serverList = inCmdMessage.wire;
					inCmdMessage.wire = null;
					processStoredProcedureMetaData(serverList, true);

					// End of data in the first reply means the server finished the call in one
					// message; update is set from the type the metadata just gave, and the method
					// returns true in either case.
					if (err == ENDOFDATA_ERROR)
					{
						if (isUpdateStatement())
							update = true;
						else
							update = false;
						handleError100(ENDOFDATA_ERROR);
						return true;
					}
	
					// Multi-result calls need a second request, EXECUTE_MULTIPLE_RESULT_SETS, to
					// start returning results.
					if (multipleResultSets)
						return executeMultipleResultSets(false);

					// The call is registered in cachedPrepares, so a later run can reuse it
					// through GetCachedInfo.
					_connection.addCachedPrepare(this, true, false);
					_isPrepared = true;
				
					// For an update, output values and the update count follow the metadata in the
					// saved reply.
					if (isUpdateStatement())
					{
						update = true;
						GetOutputParameters(serverList);
						_connection.markAsNotBeingExecuted(serverCursorNumber, this);
						return false;
					}

					// Forward-only cursors fetch the first batch now; output values are read from
					// the saved metadata reply afterwards.
					if (resultSetType == RESULT_SET_FORWARD_ONLY)
						handleError100(inCmdMessage.readHeader(this, 2, ENDOFDATA_ERROR));
					GetOutputParameters(serverList);
				}
				return true;
			}
		}

		private bool directExecuteDialect()
		{
			lock (this)
			{
				// Each dialect execution gets a fresh cursor number from the connection.
				serverCursorNumber = _connection.ServerCursorNumber;
				lock (_connection.messageCount)
				{
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.DIRECT_EXECUTE_DIALECT);
					// Dialect code and text come first; only protocol 42 or later gets the static
					// flag, but timeout and row limit are sent on every version.
					outCmdMessage.wire.SetValue(_connection.ConnectionParams.sqlDialect);
					outCmdMessage.wire.SetValue(sqlText);
					if (_connection.ProtocolVersion >= 42)
					{
						if (resultSetType == RESULT_SET_STATIC)
						{
							outCmdMessage.wire.SetValue(1);
						}
						else
						{
							outCmdMessage.wire.SetValue(0);
						}
					}
					outCmdMessage.wire.SetValue(queryTimeout);
					outCmdMessage.wire.SetValue(maxRows);
					outCmdMessage.send(_connection.messageCount.Count);

					int err = inCmdMessage.readHeader(this, 0, ENDOFDATA_ERROR);
					// As in dialectPrepare, one blank parameter is appended per reported parameter
					// before its metadata is read.
					int parameterCount = inCmdMessage.wire.GetInt();
					if(parameterCount > 0) {
						for(int i = 0; i < parameterCount; i++){
							Parameters.Add(new CacheParameter());
						}
						readParameterData(inCmdMessage.wire, parameterCount, false);
					}

					if (err == ENDOFDATA_ERROR)
					{
						handleError100(ENDOFDATA_ERROR);
					}

					// The result code follows the parameter metadata and is handled as in
					// executeMultipleResultSets, except that update is also set here.
					int result = inCmdMessage.wire.GetInt();
					multipleResultSets = true;
					statementType = STMT_TYPE.SQL_DIALECT;
					if (result >= 0)
					{
						// a non-negative value represents an update count
						updateCnt = result;
						update = true;
						return false;
					}
					else if (-1 == result)
					{
						// a value of -1 hints that a result set is present
						columnInfo(inCmdMessage.wire);
						update = false;
						return true;
					}
					else if (-2 == result)
					{
						// a value of -2 hints that no more results are available
						// and is returned as an update count of -1
						updateCnt = -1;
						update = false;
						return true;
					}
					else
					{
						throw new CacheException("Invalid result type value: " + result, _connection);
					}
				}
			}
		}

		/// <summary>
		/// Handles the reply code after a read: end of data means every row arrived, so the cursor
		/// is released unless stream columns still need it; any other code keeps the cursor marked
		/// busy for later fetches.
		/// </summary>
		private void handleError100(int err)
		{
			// server removes state when error 100,
			// however the client need to call sendCloseStmtMessage,
			// error 100==EndOfData is returned when all data is sent in one message,
			// both the client and server are then done
			if (err == ENDOFDATA_ERROR)
			{
				fetchDone = true;
				if (containsStreamFields())
					_connection.markAsBeingExecuted(serverCursorNumber, this);
				else
					_connection.markAsNotBeingExecuted(serverCursorNumber, this);
			}
			else
				_connection.markAsBeingExecuted(serverCursorNumber, this);
		}

		internal bool GetMoreResults(int current)
		{
			lock(this)
			{
				// Needs a live connection because it sends GET_MORE_RESULTS over it.
				if (_connection == null || _connection.IsClosed)
					throw new CacheException(new CacheError("Connection not open", "08003"), _connection);

				// A plain update or single query has no further results on the server, so no
				// message is sent.
				if (isUpdateStatement() || statementType == STMT_TYPE.QUERY)
					return false;

				// Only 1 and 3 pass these checks, because 2 is refused just below.
				if ((current < CLOSE_CURRENT_RESULT) || (current > CLOSE_ALL_RESULTS))
					throw new CacheException(new CacheError("Invalid flag value: " + current, "S1000"), _connection);

				if (current == KEEP_CURRENT_RESULT)
					throw new CacheException(new CacheError("KEEP_CURRENT_RESULT not supported", "IM001"), _connection);

				lock (_connection.messageCount)
				{
					// The flag tells the server whether to close just the current result or all
					// remaining ones.
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.GET_MORE_RESULTS);
					outCmdMessage.wire.SetValue(current);
					outCmdMessage.send(_connection.messageCount.Count);

					int err = inCmdMessage.readHeader(this, 0, ENDOFDATA_ERROR);

					// Result code semantics match executeMultipleResultSets, but -2 returns false
					// here so the reader stops advancing.
					int result = inCmdMessage.wire.GetInt();

					if (result >= 0)
					{
						// a non-negative value represents an update count
						updateCnt = result;
						return false;
					}
					else if (-1 == result)
					{
						// a value of -1 hints that a result set is present
						if (err == ENDOFDATA_ERROR)
							fetchDone = true;
						else {
							// When rows are still pending, the reader is asked to request the next
							// batch, using the current message count.
							dataReaderReference.requestFetch(this.Connection.messageCount.Count);
							fetchDone = false;
						}

						columnInfo(inCmdMessage.wire);
						return true;
					}
					else if (-2 == result)
					{
						// a value of -2 hints that no more results are available
						// and is returned as an update count of -1
						updateCnt = -1;
						return false;
					}
					else
					{
						throw new CacheException(new CacheError("Invalid result type value: " + result,
							"S1000"), _connection);
					}
				}
			}
		}

		// End cacheAppExecuteImplementation
		//  ------------------------------------------------

		internal int GetColumnType(int column)
		{
			// Raw column accessors without bounds checks; they assume columnInfo or GetCachedInfo
			// has filled columns.
			return ((Column)columns[column]).type;
		}

		internal string GetColumnName(int column)
		{
			return ((Column)columns[column]).columnname;
		}

		internal string GetColumnLabel(int column)
		{
			return ((Column)columns[column]).label;
		}

		internal string GetColumnTableName(int column)
		{
			return ((Column)columns[column]).tableName;
		}

		internal string GetColumnSchemaName(int column)
		{
			return ((Column)columns[column]).schema;
		}

		internal string GetColumnCatalogName(int column)
		{
			return ((Column)columns[column]).catalog;
		}

		private int GetColumnPrecision(int column)
		{
			return ((Column)columns[column]).precision;
		}

		private int getColumnScale(int column)
		{
			return ((Column)columns[column]).scale;
		}

		internal int GetColumnNullable(int column)
		{
			return ((Column)columns[column]).nullable;
		}

		private PARAM_MODE GetParameterMode(int parameter)
		{
			// Reads the mode of a parameter by position in the server-side list, which may hold
			// parser-added entries besides user ones.
			return ((CacheParameter)(ServerParameters[parameter])).Mode;
		}

		public bool Poolable
		{
			get;
			private set;
		}

		private bool isOutParameter(int parameter)
		{
			// A return-value slot counts as an output, so it receives a value in
			// GetOutputParameters.
			PARAM_MODE par = ((CacheParameter)ServerParameters[parameter]).Mode;
			return (PARAM_MODE.INPUT_OUTPUT == par || PARAM_MODE.OUTPUT == par || PARAM_MODE.RETURN_VALUE == par);
		}

		internal bool CatalogQuery
		{
			set
			{
				_isPrepared = value;		// dont pollute statement cache
				_isStoredProcedure = value;
			}
		}

		internal bool isCallableStatement()
		{
			// Both flags true marks a callable statement, which changes how
			// processStoredProcedureMetaData and storedProcedureParameterInfo assign the statement
			// type and return slot.
			return (_isPrepared && _isStoredProcedure);
		}

		private bool isStoredProcedure()
		{
			return (_isStoredProcedure);
		}

		internal bool isQueryStatement()
		{
			return (!(update));
		}

		private bool isUpdateStatement()
		{
			// Only these three statement types count as updates; DDL and USE are added separately
			// in Execute.
			return (statementType == STMT_TYPE.UPDATE || statementType == STMT_TYPE.DIRECT_CALL_UPDATE || statementType == STMT_TYPE.PREPARED_CALL_UPDATE);
		}

		private bool isPreparedStatement()
		{
			return (_isPrepared);
		}


		private void InsertMissingParameter(int i, CacheParameter cp)
		{
			lock (((ICollection)ServerParameters).SyncRoot)
			{
				// Parameters inserted for positional text are flagged as parser-added so PreParsed
				// can later strip them without touching user parameters.
				if (!hasNamedParameters)
					cp.m_parseradded = true;

				// Blanking the name of the inserted copy avoids two entries with equivalent names
				// in the list.
				if (((CacheParameter)ServerParameters[i]).EquivalentName(cp))
					cp.ParameterName = String.Empty;
			
				// Insert shifts the parameter that was at i and all later ones back by one
				// position.
				ServerParameters.Insert(i, cp);
			}
		}

		private void AddMissingParameter(CacheParameter cp)
		{
			lock (((ICollection)ServerParameters).SyncRoot)
			{
				// The whole list is scanned for an equivalent name, unlike InsertMissingParameter,
				// which compares only the entry at the insert position.
				for (int i = 0; i < ServerParameters.Count; i++)
				{
					if (((CacheParameter)ServerParameters[i]).EquivalentName(cp))
					{
						cp.ParameterName = String.Empty;
						break;
					}
				}

				if (!hasNamedParameters)
					cp.m_parseradded = true;

				ServerParameters.Add(cp);
			}
		}

		private void unbindParameter(int i)
		{
			lock (((ICollection)ServerParameters).SyncRoot)
			{
				CacheParameter cp = (CacheParameter)ServerParameters[i];
				// Replaced literals and default parameters keep their values; every other
				// parameter is unbound, so validateParameters will require the caller to supply
				// it.
				if (cp.Mode != PARAM_MODE.REPLACED_LITERAL && cp.Mode != PARAM_MODE.DEFAULT_PARAMETER)
				{
					cp.Value = null;
					cp.bound = false;
				}
			}
		}

		private void processStoredProcedureMetaData(CacheROList wire, bool directExecute)
		{
			lock(this)
			{
				// Result code: a negative value means several result sets, -1 without and any
				// other negative value with a server return value; otherwise an odd value means
				// rows, with column info following, and a value above 1 means a return value, so
				// 0, 1, 2 and 3 are update, query, update with return and query with return.
				int result = wire.GetInt();

				if (result < 0)
				{
					if (result == -1)
						multipleResultSetsMetaData(wire, false);
					else
						multipleResultSetsMetaData(wire, true);

					return;
				}

				if ((result % 2) == 1)
					columnInfo(wire);

				// When the parameter lists cannot be reconciled, a direct query's first data batch
				// is drained and the rest of the reply skipped so the stream stays in step.
				if (!storedProcedureParameterInfo(wire, (result > 1)))
				{
					if (directExecute && (result % 2) == 1)
					{
						if (resultSetType == RESULT_SET_FORWARD_ONLY)
							handleError100(inCmdMessage.readHeader(this, 0, ENDOFDATA_ERROR));
						inCmdMessage.wire.moveToEnd();
					}

					// The preparse cache entry is removed so the next execution preparses from
					// scratch instead of repeating the mismatch.
					lock(_connection.PreparseCache.SyncRoot)
					{
						if (_connection.PreparseCache[_cmdText] != null)
						{
							if(_connection.ConnectionParams.logFile != null) {
								_connection.ConnectionParams.logFile.logApi("Removing PreparseCache cmd in ProcessingStoredProcedureMetadata");
							}
							_connection.PreparseCache.Remove(_cmdText);
						}
					}
					// Only a direct execution throws; a prepare leaves the mismatch to be reported
					// when the command runs.
					if (directExecute)
						throw new CacheException(new CacheError("Parameter list mismatch",
							"07001", 7001), _connection);
				}

				if (isCallableStatement())
				{
					// For callable statements the low bit of the result code is used directly as
					// the statement type value.
					statementType = (STMT_TYPE)(result % 2);
				}
				else if (isPreparedStatement())
				{
					if ((result % 2) == 1)
						statementType = STMT_TYPE.PREPARED_CALL_QUERY;
					else
						statementType = STMT_TYPE.PREPARED_CALL_UPDATE;
				}
				else
				{
					if ((result % 2) == 1)
						statementType = STMT_TYPE.DIRECT_CALL_QUERY;
					else
						statementType = STMT_TYPE.DIRECT_CALL_UPDATE;
				}
			}
		}

		private void multipleResultSetsMetaData(CacheROList wire, bool serverHasReturn)
		{
			lock(this)
			{
				// Flagged before parameter info is read, so later execution goes through
				// EXECUTE_MULTIPLE_RESULT_SETS even if this method throws.
				multipleResultSets = true;

				// Result sets of a multi-result call are described later, so statement types here
				// are always query kinds.
				if (!storedProcedureParameterInfo(wire, serverHasReturn))
					throw new CacheException(new CacheError("Parameter list mismatch",
						"07001", 7001), _connection);

				if (isCallableStatement())
				{
					statementType = STMT_TYPE.QUERY;
				}
				else if (isPreparedStatement())
				{
					statementType = STMT_TYPE.PREPARED_CALL_QUERY;
				}
				else
				{
					statementType = STMT_TYPE.DIRECT_CALL_QUERY;
				}
			}
		}
		
		internal void columnInfo(CacheROList wire)
		{
			// Rebuilds the column list from the count and then, for each column, name, type,
			// precision, scale, nullability, label, table and schema, in that order.
			int n = wire.GetInt();
			// A synchronized list, because the metadata accessors and the data reader may read it
			// from other threads.
			columns = ArrayList.Synchronized(new ArrayList(n));
			for (int i = 1; i <= n; i++)
			{
				var column = new Column();
				column.columnname = wire.GetString();
				column.type = wire.GetInt();
				column.precision = wire.GetInt();
				column.scale = wire.GetInt();
				column.nullable = wire.GetInt();
				column.label = wire.GetString();
				column.tableName = wire.GetString();
				column.schema = wire.GetString();
				// One string after the schema is read and discarded to keep the list position in
				// step; catalog is always left null.
				wire.GetString();
				column.catalog = null;

				// On protocol versions above 40 a flag string follows, one character per flag in
				// the order below, where \x01 means set; a string whose fourth character is \x01
				// marks the column read-only.
				if (_connection.ConnectionInfo.protocolVersion > 40)
				{
					string bitString = wire.GetString();
					column.isAutoIncrement = (bitString[0] == '\x01');
					column.isCaseSensitive = (bitString[1] == '\x01');
					column.isCurrency = (bitString[2] == '\x01');
					column.isReadOnly = (bitString[3] == '\x01');
					column.isRowVersion = (bitString[4] == '\x01');
					column.isUnique = (bitString[5] == '\x01');
					column.isAliased = (bitString[6] == '\x01');
					column.isExpression = (bitString[7] == '\x01');
					column.isHidden = (bitString[8] == '\x01');
					column.isIdentity = (bitString[9] == '\x01');
					column.isKeyColumn = (bitString[10] == '\x01');
					// The row-id flag is read only when the string has a twelfth character.
					if (bitString.Length >= 12)
						column.isRowId = (bitString[11] == '\x01');
				}

				columns.Add(column);
			}
		}

		private bool storedProcedureParameterInfo(CacheROList wire, bool serverHasReturn)
		{
			// Reconciles the client parameter list (tot entries) with the server count n and
			// whether the server returns a value, adjusting hasReturnValue and padding the list;
			// it returns false after skipping the rest of the reply when no rule fits.
			int n = wire.GetInt();
			int tot = ServerParameters.Count;

			if ((tot == 0) && (n == 0))
				return true;

			// A non-callable statement that already absorbs an unwanted return value cannot be
			// reconciled again.
			if (!isCallableStatement() && (hasReturnValue == IGNORE_RETURN_VALUE))
			{
				wire.moveToEnd();
				return false;
			}

			if (tot == n)
			{
				// Equal counts with matching return expectations need no adjustment.
				if ((serverHasReturn && hasReturnValue != NO_RETURN_VALUE) ||
						(!serverHasReturn && hasReturnValue == NO_RETURN_VALUE))
				{
					readParameterData(wire, n, true);
					return true;
				}
				else if (tot == 1 && n == 1)
				{
					// A single default-parameter placeholder in a call whose server returns a
					// value becomes an unknown slot that absorbs the return value.
					if (GetParameterMode(0) == PARAM_MODE.DEFAULT_PARAMETER &&
							hasReturnValue == NO_RETURN_VALUE)
					{
						if (serverHasReturn)
						{
							ServerParameters.RemoveAt(0);
							ServerParameters.Insert(0, new CacheParameter(PARAM_MODE.UNKNOWN));
							hasReturnValue = IGNORE_RETURN_VALUE;
							readParameterData(wire, n, true);
							SetHasParserParameters();
							return true;
						}
					}
					// A single client return slot where the server sends none gets a trailing
					// unknown slot, and NULL_RETURN_VALUE makes readParameterData start reading at
					// slot 1.
					if (GetParameterMode(0) == PARAM_MODE.RETURN_VALUE &&
							hasReturnValue != NO_RETURN_VALUE && !serverHasReturn)
					{
						ServerParameters.Add(new CacheParameter(PARAM_MODE.UNKNOWN));
						hasReturnValue = NULL_RETURN_VALUE;
						readParameterData(wire, n, true);
						SetHasParserParameters();
						return true;
					}
				}
			}
			else if (tot == (n + 1))
			{
				// One extra client entry is the declared return slot the server does not send.
				if (!serverHasReturn && hasReturnValue != NO_RETURN_VALUE)
				{
					hasReturnValue = NULL_RETURN_VALUE;
					readParameterData(wire, n, true);
					return true;
				}
				else if (((tot == 2 && n == 1) || (tot == 1 && n == 0)) &&
							GetParameterMode(tot -1) == PARAM_MODE.DEFAULT_PARAMETER)
				{
					// A trailing default-parameter placeholder is dropped when the server's return
					// expectation matches the client's, leaving equal counts.
					if (serverHasReturn && (hasReturnValue != NO_RETURN_VALUE))
					{
						ServerParameters.RemoveAt(tot - 1);
						hasReturnValue = HAS_RETURN_VALUE;
						readParameterData(wire, n, true);
						m_preParsed = true;
						return true;
					}
					else if (!(serverHasReturn) && (hasReturnValue == NO_RETURN_VALUE))
					{
						ServerParameters.RemoveAt(tot - 1);
						hasReturnValue = NO_RETURN_VALUE;
						readParameterData(wire, n, true);
						m_preParsed = true;
						return true;
					}
				}
			}
			else if (tot == (n -1))
			{
				// One short with a server return value: an unknown slot is inserted at the front
				// to absorb it.
				if (serverHasReturn && hasReturnValue == NO_RETURN_VALUE)
				{
					ServerParameters.Insert(0, new CacheParameter(PARAM_MODE.UNKNOWN));
					hasReturnValue = IGNORE_RETURN_VALUE;
					readParameterData(wire, n, true);
					SetHasParserParameters();
					return true;
				}
			}

			// Parameters are out of sync, server probably has more parameters than client specified
			if (n > ServerParameters.Count && serverHasReturn &&
					(ServerParameters.Count == 0 ||
					((CacheParameter)ServerParameters[0]).Mode != PARAM_MODE.RETURN_VALUE))
				ServerParameters.Insert(0, new CacheParameter(PARAM_MODE.RETURN_VALUE));

			// Pads with output parameters until counts match; for example tot 1 with an input
			// parameter and n 3 with a server return gets a RETURN_VALUE at the front and then one
			// OUTPUT, reaching 3. When the client already has n or more entries the loop does not
			// run and false is returned.
			for (; n > (ServerParameters.Count); )
			{
				ServerParameters.Add(new CacheParameter(PARAM_MODE.OUTPUT));
				if (n == ServerParameters.Count)
				{
					if (serverHasReturn)
						hasReturnValue = HAS_RETURN_VALUE;

					readParameterData(wire, n, true);
					SetHasParserParameters();
					return true;
				}
			}

			wire.moveToEnd();
			return false;
		}

		private void parameterInfo(CacheROList wire)
		{
			// A count that differs from the client list is rejected outright; unlike stored
			// procedures, plain statements are not padded.
			int count = wire.GetInt();
			if (count != ServerParameters.Count)
				throw new CacheException(new CacheError("Invalid number of parameters",
					"07001", 7001), _connection);

			if (count > 0)
				readParameterData(wire, count, false);
			// On protocol versions above 50 the server says whether this statement should go into
			// the prepare cache.
			if (_connection.ConnectionInfo.protocolVersion > 50)
				addToServerCache = wire.GetBoolean();
		}

		/// <summary>
		/// Reads per parameter type, precision, scale and nullability, plus name and mode for
		/// stored procedures, keeping values the user set explicitly; the same values are mirrored
		/// into the preparse cache entry until the server has verified it once.
		/// </summary>
		private void readParameterData(CacheROList wire, int cnt, bool isStoredProcedure)
		{
			CacheParameter cp;
			CacheParameter cpCached = null;
			bool updateCached = false;

			CachedSQL cacheSql;
			lock(_connection.PreparseCache.SyncRoot){
				cacheSql = ((CachedSQL)(_connection.PreparseCache[_cmdText]));
			}
			if (cacheSql != null)
			{
				// The cached entry is updated when counts match, or when the server reports more
				// parameters and the reorder against the current list succeeds, and only if not
				// yet server-verified.
				if (cnt == cacheSql.parameters.Count)
				{
					updateCached = !cacheSql.serverVerified;
				}
				else if (cnt > cacheSql.parameters.Count)
				{
					if (ServerParameters != null)
					{
						if (CacheParameterCollection.ReorderParams(cacheSql.parameters, ServerParameters))
							updateCached = !cacheSql.serverVerified;
					}
				}

				if (updateCached)
					cacheSql.hasReturnValue = hasReturnValue;
			}

			if(_connection.ConnectionParams.logFile != null) {
				if(cacheSql == null) {
					_connection.ConnectionParams.logFile.logApi("cp is null!");
				}
				if(ServerParameters == null) {
					_connection.ConnectionParams.logFile.logApi("ServerParameters is null!");
				}
			}

			lock (((ICollection)ServerParameters).SyncRoot)
			{
				int cIx = 0;
				// With NULL_RETURN_VALUE the server sends nothing for slot 0, so reading starts at
				// slot 1.
				if (hasReturnValue == NULL_RETURN_VALUE)
					cIx++;

				for (int i = 0; i < cnt; i++)
				{
					cp = (CacheParameter)ServerParameters[cIx + i];
					if (updateCached)
						cpCached = (CacheParameter)cacheSql.parameters[cIx + i];


					// Type is read even for replaced literals, so the wire position stays in step
					// while their type is kept.
					int val = wire.GetInt();
					if (cp.Mode != PARAM_MODE.REPLACED_LITERAL)
					{
						if (!cp._userSpecifiedType)
							cp.type = val;
						if (updateCached) cpCached.type = val;
					}

					cp.precision = wire.GetInt();
					if (updateCached)
						cpCached.precision = cp.precision;

					// An ArgumentOutOfRangeException from the size update is swallowed so the
					// remaining fields of this parameter are still read in order.
					try
					{
						// For String and Binary parameters without a user size, size takes the
						// server precision, so a VARCHAR(50) parameter gets size 50.
						if (!cp._userSpecifiedSize)
						{
							if (cp.DbType == System.Data.DbType.String || cp.DbType == System.Data.DbType.Binary)
								cp.size = cp.precision;
						}
						if (updateCached)
						{
							if (cp.DbType == System.Data.DbType.String || cp.DbType == System.Data.DbType.Binary)
								cpCached.size = cp.precision;
						}
					}
					catch (ArgumentOutOfRangeException)
					{
					}

					val = wire.GetInt();
					if (!cp._userSpecifiedScale)
						cp.scale = val;
					if (updateCached)
						cpCached.scale = val;

					cp.nullable = wire.GetInt();
					if (updateCached)
						cpCached.nullable = cp.nullable;

					if (isStoredProcedure)
					{
						cp.columnname = wire.GetString();
						if (updateCached)
							cpCached.columnname = cp.columnname;

						val = wire.GetInt();
						if (!cp._userSpecifiedDirection)
							cp.Mode = (PARAM_MODE)val;

						// The cached mode is updated only when the cached parameter's mode orders
						// below INPUT.
						if (updateCached && cpCached.Mode < PARAM_MODE.INPUT)
							cpCached.Mode = (PARAM_MODE)val;
					}
					else
					{
						if (updateCached && cpCached.Mode < PARAM_MODE.INPUT)
						{
							cpCached.Mode = PARAM_MODE.INPUT;
						}
					}
				}

				// Marking the entry verified means later replies for the same text no longer
				// rewrite it.
				if (updateCached)
					cacheSql.serverVerified = true;
			}
		}

		private bool GetCachedInfo(string sql)
		{
			// synchronized (this)
			lock(this)
			{
				// already prepared, because cached or executed as prepared
				if (_isPrepared)
					return true;

				// Below protocol 51 the prepare cache is consulted only for statements flagged to
				// be cached on the server.
				if (_connection.ProtocolVersion < 51 && !addToServerCache)
					return false;

				// look for sql statement in connection prepare cache
				bool foundCachedPrepare = false;
				CachedPrepare cachePrepare = null;

				// synchronized (connection.cachedPrepares)
				lock (_connection.cachedPrepares.SyncRoot)
				{
					// Returns true when this command can run as prepared; only entries no other
					// command owns are considered, so one cursor is not used by two commands at
					// once.
					System.Collections.IEnumerator keys = _connection.cachedPrepares.Keys.GetEnumerator();
					while (keys.MoveNext())
					{
						object key = keys.Current;
						cachePrepare = (CachedPrepare)_connection.cachedPrepares[key];
						if ((cachePrepare.ownedBy == null) && (cachePrepare.matches(this)))
						{
							foundCachedPrepare = true;
							break;
						}
					}

					// no cached prepare for this statement
					if (!foundCachedPrepare)
					{
						// A miss with a full cache asks the connection to trim it before a new
						// prepare is added.
						if (_connection.cachedPrepares.Count >= CACHED_PREPARE_LIMIT)
							_connection.updateCache();
						_isPrepared = false;
						return false;
					}

					// already prepared
					serverCursorNumber = cachePrepare.serverCursorNumber;
					// Columns are cloned so the reader can work on them without changing the
					// cached copy.
					columns = Column.cloneColumns(cachePrepare.columns);
					// A command with no parameters of its own takes a clone of the cached list and
					// its statement type and return mode wholesale.
					if (cachePrepare.parameters != null &&
							cachePrepare.parameters.Count > 0 &&
							ServerParameters.Count == 0)
					{
						ServerParameters = CacheParameter.cloneParameters(cachePrepare.parameters);
						statementType = cachePrepare.statementType;
						hasReturnValue = cachePrepare.hasReturnValue;
						SetHasParserParameters();
						cachePrepare.ownedBy = this;
						_isPrepared = true;
						return true;
					}

					// Calls must agree with the cached parameter count: one short means a return
					// slot is inserted, named after the cached one, and any other difference makes
					// the cache unusable.
					if ((statementType == STMT_TYPE.CALL) || (statementType == STMT_TYPE.CALL_HAS_RETURN_VALUE))
					{
						if (ServerParameters.Count < cachePrepare.parameters.Count)
						{
							if (cachePrepare.hasReturnValue != NO_RETURN_VALUE &&
									ServerParameters.Count != 0 &&
									((CacheParameter)ServerParameters[0]).Direction != ParameterDirection.ReturnValue)
							{
								ServerParameters.Insert(0, new CacheParameter(PARAM_MODE.RETURN_VALUE));
								((CacheParameter)ServerParameters[0]).Direction = ParameterDirection.ReturnValue;
								((CacheParameter)ServerParameters[0]).ParameterName = ((CacheParameter)cachePrepare.parameters[0]).columnname;
								SetHasParserParameters();
							}
						}
						else if (ServerParameters.Count != cachePrepare.parameters.Count)
						{
							_isPrepared = false;
							return false;
						}

						statementType = cachePrepare.statementType;
						hasReturnValue = cachePrepare.hasReturnValue;
					}

					CacheParameter cp = null;
					for (int i = 0; i < ServerParameters.Count; i++)
					{
						cp = (CacheParameter)ServerParameters[i];

						// Slot 0 must receive the return value; an Output parameter there is
						// upgraded to ReturnValue, and any other direction is rejected.
						if (i == 0 && hasReturnValue != NO_RETURN_VALUE)
						{
							if (cp.Direction != ParameterDirection.ReturnValue)
							{
								if (cp.Direction == ParameterDirection.Output)
									cp.Direction = ParameterDirection.ReturnValue;
								else
									throw new CacheException(new CacheError("Return parameter must have ParameterDirection.ReturnValue", "S1000", 460), _connection);
							}
						}

						// Server metadata is copied onto each parameter unless the user set type,
						// scale or size; precision, nullability and name are always copied.
						if (!cp._userSpecifiedType)
							cp.type = ((CacheParameter)cachePrepare.parameters[i]).type;
						if (!cp._userSpecifiedScale)
							cp.scale = ((CacheParameter)cachePrepare.parameters[i]).scale;
						if (!cp._userSpecifiedSize)
						{
							if (cp.DbType == System.Data.DbType.String || cp.DbType == System.Data.DbType.Binary)
								cp.size = ((CacheParameter)cachePrepare.parameters[i]).precision;
						}
						cp.precision = ((CacheParameter)cachePrepare.parameters[i]).precision;
						cp.nullable = ((CacheParameter)cachePrepare.parameters[i]).nullable;
						cp.columnname = ((CacheParameter)cachePrepare.parameters[i]).columnname;
						// Mode is copied only for parser-added cached parameters whose direction
						// the user never set and whose current mode orders below INPUT.
						if (((CacheParameter)cachePrepare.parameters[i]).m_parseradded && !((CacheParameter)cachePrepare.parameters[i])._userSpecifiedDirection && cp.Mode < PARAM_MODE.INPUT)
						{
							cp.Mode = ((CacheParameter)cachePrepare.parameters[i]).Mode;
						}
					}

					// Claiming ownership hides this entry from other commands' lookups while it is
					// in use.
					cachePrepare.ownedBy = this;
					_isPrepared = true;
					return true;
				}
			}
		}

		internal static bool compareParInfoString(SysList s1, SysList s2)
		{
			// The same reference or both null counts as equal; otherwise lengths and then each
			// element of the underlying data must match.
			if (System.Object.ReferenceEquals(s1, s2)) return true;
			if (s1 == null || s2 == null) return false;
			if (s1.Length != s2.Length) return false;
			for (int i = 0; i < s1.Length; i++)
			{
				if (s1.Getm_aData()[i] != s2.Getm_aData()[i])
				{
					return false;
				}
			}

			return true;
		}

		private void preparse()
		{
			preparse(false);
		}

		private void preparse(bool prepareOnly)
		{
			// Once preparsed, the text is not parsed again until PreParsed or markUnprepared
			// resets the flag.
			if (m_preParsed)
				return;

			_isStoredProcedure = false;
			columns = null;

			CachedSQL cacheSql;
			lock(_connection.PreparseCache.SyncRoot)
			{
				cacheSql = (CachedSQL)_connection.PreparseCache[_cmdText];
			}
			// A preparse cache hit is usable only when it was made for the same concurrency
			// setting.
			if (cacheSql != null &&
					cacheSql.resultSetConcurrency == resultSetConcurrency)
			{
				cacheSql.refCount++;

				hasReturnValue = cacheSql.hasReturnValue;
				statementType = cacheSql.statementType;
				if (statementType == STMT_TYPE.CALL_HAS_RETURN_VALUE)
				{
					hasReturnValue = HAS_RETURN_VALUE;
					_isStoredProcedure = true;
				}
				else if (statementType == STMT_TYPE.CALL)
					_isStoredProcedure = true;

				additionalParameterInfo = cacheSql.additionalParameterInfo.cloneMe();
				sqlText = cacheSql.sqlText;
				hasNamedParameters = cacheSql.hasNamedParameters;

				// Compares bound inputs the user supplied against what the cached statement needs;
				// the check is skipped for prepare-only runs and when the connection allows
				// unbound parameters.
				int serverHasCount = CacheParameterCollection.UserInBoundParamCount(ServerParameters);
				int cachedCount = CacheParameterCollection.UserInBoundParamCount(cacheSql.parameters);

				if (!prepareOnly) {
					if (!_connection.AllowUnboundParameters)
					{
						if (serverHasCount < cachedCount)
							throw new CacheException(new CacheError("Not all parameters bound/registered",
								"07001", 7001), _connection);
					}
				}

				// Named parameters are first matched by name; positional ones, or a failed
				// reorder, fall back to walking both lists side by side.
				if (!hasNamedParameters ||
						!CacheParameterCollection.ReorderParams(ServerParameters, cacheSql.parameters))
				{
					// For example, cached [RETURN_VALUE, INPUT, OUTPUT] against user
					// [RETURN_VALUE, INPUT]: both return slots skip index 0, index 1 matches, and
					// at index 2 the user list has run out, so the cached OUTPUT is added.
					int i = 0, j = 0;
					if (ServerParameters.Count > j && ((CacheParameter)ServerParameters[i]).Mode == PARAM_MODE.RETURN_VALUE)
					{
						j++;

						if (((CacheParameter)cacheSql.parameters[i]).Mode == PARAM_MODE.RETURN_VALUE ||
								ServerParameters.Count == cacheSql.parameters.Count)
						{
							i++;
						}
						else
						{
							// The user passed a return slot the cached text lacks, so the
							// statement is upgraded to a call with a return value.
							hasReturnValue = HAS_RETURN_VALUE;
							if (statementType == STMT_TYPE.CALL)
								statementType = STMT_TYPE.CALL_HAS_RETURN_VALUE;
						}
					}

					for (; i < cacheSql.parameters.Count; j++, i++)
					{
						// Positions the user did not supply are filled with restored copies of the
						// cached parameters.
						if (ServerParameters.Count <= j)
						{
							AddMissingParameter(((CacheParameter)cacheSql.parameters[i]).RestoreFromCache());
						}
						else if (ServerParameters.Count != cacheSql.parameters.Count &&
								((CacheParameter)ServerParameters[j]).Mode != ((CacheParameter)cacheSql.parameters[i]).Mode)
						{
							// When counts differ and modes disagree at this position, the cached
							// parameter is inserted in front of the user's one.
							switch (((CacheParameter)cacheSql.parameters[i]).Mode)
							{
								case PARAM_MODE.UNKNOWN:
									break;	// if in cache but not overloaded
								// A restored input copy is unbound, so validateParameters demands
								// a value from the caller.
								case PARAM_MODE.INPUT:
								case PARAM_MODE.INPUT_OUTPUT:
									InsertMissingParameter(j, ((CacheParameter)cacheSql.parameters[i]).RestoreFromCache());
									unbindParameter(j);
									break;
								default:
									InsertMissingParameter(j, ((CacheParameter)cacheSql.parameters[i]).RestoreFromCache());
									break;
							}
						}
					}
				}
				PreParsed = true;
				return;
			}

			try
			{
				// Parameters left by an earlier parse are removed so the parser starts from the
				// user's own list.
				if (ServerParameters.Count > 0)
				{
					if (CacheParameterCollection.ParserParamCount(ServerParameters) > 0)
						ServerParameters = ((CacheParameterCollection.KeepUserParams(ServerParameters)));
				}

				switch (CommandType)
				{
					case CommandType.Text:
						// The PreParser rewrites the text, may add parameters for replaced
						// literals, and reports the statement type.
						InterSystems.Data.CacheClient.PreParser.PreParser preParser = new InterSystems.Data.CacheClient.PreParser.PreParser(
							_connection.ConnectionInfo.delimitedIds == 1,
							_connection.ConnectionParams.sqlDialect);
						sqlText = preParser.PreParse(_cmdText, ServerParameters,
							out statementType);
						// On protocol 51 and later addToServerCache is left for the server to set
						// in parameterInfo.
						if (_connection.ProtocolVersion < 51)
							addToServerCache = preParser.CacheOnServer;
						hasNamedParameters = preParser.hasNamedParameters;
						additionalParameterInfo = preParser.ParamInfo;
						if (statementType == STMT_TYPE.CALL_HAS_RETURN_VALUE)
						{
							hasReturnValue = HAS_RETURN_VALUE;
							_isStoredProcedure = true;
						}
						else
						{
							if (statementType == STMT_TYPE.CALL)
								_isStoredProcedure = true;
							hasReturnValue = NO_RETURN_VALUE;
						}
						break;
					case CommandType.TableDirect:
						// TableDirect treats the text as a table name and reads every column.
						sqlText = "SELECT * from " + _cmdText;
						statementType = STMT_TYPE.QUERY;
						hasReturnValue = 0;
						update = false;
						break;
					case CommandType.StoredProcedure:
						sqlText = _cmdText;
						_isStoredProcedure = true;
						// For stored procedures a return value is assumed only when the first
						// parameter is already in RETURN_VALUE mode.
						if((ServerParameters.Count!=0) && (((CacheParameter)ServerParameters[0]).Mode == PARAM_MODE.RETURN_VALUE))
						{
							statementType = STMT_TYPE.CALL_HAS_RETURN_VALUE;
							hasReturnValue = HAS_RETURN_VALUE;
						}
						else
						{
							statementType = STMT_TYPE.CALL;
							hasReturnValue = NO_RETURN_VALUE;
						}
						break;
				}

				PreParsed = true;
				// Only text the parser left unchanged is added to the connection's preparse cache.
				if (_cmdText.Equals(sqlText))
					_connection.addPreparseCache(this);
			}
			catch (Exception pe)
			{
				throw new CacheException(new CacheError("SQL preparser error:\n" + pe.Message), _connection, pe);
			}
		}

		private void validateParameters()
		{
			int i = 0;
			// With a return slot, checks start at index 1; HAS and NULL also require slot 0 to be
			// an output kind.
			if (hasReturnValue != NO_RETURN_VALUE)
			{
				i = 1;
				if (hasReturnValue > IGNORE_RETURN_VALUE && !isOutParameter(0))
					throw new CacheException(new CacheError("Invalid Output Parameter", "07001", 7001), _connection);
			}
			if (!_connection.AllowUnboundParameters)
			{
				for (; i < ServerParameters.Count; i++)
				{
					if (!((CacheParameter)ServerParameters[i]).IsBound)
					{
						// Flags are reset before throwing so the next attempt re-parses with the
						// parameters the caller binds.
						PreParsed = false;
						_isPrepared = false;
						throw new CacheException(new CacheError("Not all parameters bound/registered", "07001", 7001), _connection);
					}
				}
			}
		}

		private void writeParameters(SysList wire)
		{
			CacheParameter cp;
			lock(this)
			{
				// Parameter block layout: a leading 1, the count, then each parameter in list
				// order.
				wire.SetValue(1);

				wire.SetValue(ServerParameters.Count);
				for (int i = 0; i < ServerParameters.Count; i++)
				{
					cp = (CacheParameter)ServerParameters[i];
					if (cp.Mode == PARAM_MODE.REPLACED_LITERAL)
					{
						// A replaced literal that SetParameter cannot encode is sent as its string
						// value instead.
						try
						{
							wire.SetParameter(cp);
						} catch(System.SystemException) {
							wire.SetString((string)cp.Value);
						}
					}
					else if (cp.IsStream)
					{
						// Stream values are uploaded first and the handle returned by sendStream
						// is sent in their place.
						wire.SetParameter(sendStream(cp));
					}
					else
					{
						wire.SetParameter(cp);
					}
				}
			}
		}

		internal object sendStream(CacheParameter par)
		{
			int m = par.type;
			lock(this)
			{
				// Uploads a stream parameter in chunks before the main request and returns what is
				// sent in place of the value: null for null or DBNull, an empty string for an
				// empty value, otherwise the handle from the last chunk.
				byte[] streamHandle = { (byte)'0' };
				int length;
				if ((par.Value == null) || (DBNull.Value.Equals(par.Value)))
				{
					return null;
				}
				if (par.Value is string)
				{
					length = ((String)par.Value).Length;
				}
				else if (par.Value is byte[])
				{
					length = ((byte[])par.Value).Length;
				}
				else
				{
					throw new CacheException(new CacheError("Error invalid Parameter type for stream "), _connection);
				}
				try {
					if (length == 0) return "";

					// Only LONGVARCHAR and LONGVARBINARY parameters can be streamed; string or
					// byte[] values of other types are rejected.
					if ((m == SQL_LONGVARCHAR) || (m == SQL_LONGVARBINARY))
						return sendStreamInternal(par, length, m, serverCursorNumber, streamHandle);
					else
						throw new CacheException(new CacheError("Error writing stream, FakeStream Not Implemented"), _connection);
				}
				catch (IOException e)
				{
					throw new CacheException(new CacheError("Error writing stream: " + e.Message), _connection, e);
				}
			}
		}

		private object sendStreamInternal(CacheParameter par, int length, int sqlType, int serverCursorNumber, byte[] streamHandle)
		{
			// Each chunk goes through the connection's own streams, not the command's, and the
			// handle from each reply is used for the next chunk.
			if (streamHandle == null)
				throw new CacheException(new CacheError("Error writing stream, null stream handle!"), _connection);

			if (length < 0)
				throw new CacheException(new CacheError("Negative length not supported",
					"S1000"), _connection);

			int toLoad;
			int offset = 0;
			int maxLoad;
			try
			{
				for (;;)
				{
					maxLoad = MAX_STREAM_CHUNK;
					if ((length < 0) || (length > maxLoad)) {
						toLoad = maxLoad;
					} else {
						toLoad = length;
					}
					// Each chunk is a full request and reply under the message lock, so other
					// commands' messages can interleave only between chunks.
					lock (_connection.messageCount)
					{
						if (sqlType == SQL_LONGVARCHAR)
						{
							_connection.outConnMessage.wire.writeCharacterStream((string)par.Value, this.serverCursorNumber, streamHandle, toLoad, offset);
						}
						else if (sqlType == SQL_LONGVARBINARY)
						{
							_connection.outConnMessage.wire.writeBinaryStream((byte[])par.Value, this.serverCursorNumber, streamHandle, toLoad, offset);
						}
						else
						{
							throw new CacheException(new CacheError("Invalid CacheDbType", "S1000"), _connection);
						}

						_connection.outConnMessage.send(_connection.messageCount.Count);
						_connection.inConnMessage.readHeader(this, 0, 0);

						// The output list is reset so the next chunk does not repeat this one's
						// data.
						_connection.outConnMessage.wire.reset();
						streamHandle = _connection.inConnMessage.wire.GetByteArray();
					}

					// For a 1,200,000-char value offset becomes 500000, then 1000000, and the loop
					// ends after the 200000-char chunk brings length to 0.
					if (length >= 0)
					{
						offset += toLoad;
						length -= toLoad;
						if (length == 0)
							break;
					}
				}
			}
			catch (Exception e)
			{
				throw new CacheException(new CacheError("Error writing stream: " + e.Message), _connection, e);
			}

			return streamHandle;
		}

		// clean up after batch with stream
		private void cleanUp()
		{
			// synchronized (this)
			lock(this)
			{
				// A cursor left marked busy, for example by a stream batch, is released before the
				// next execution.
				if (serverCursorNumber != 0)
					_connection.markAsNotBeingExecuted(serverCursorNumber, this);
				fetchDone = false;
				parameterSets = 0;

				updateCnt = 0;
			}
		}

		private void query404()
		{
			lock (this)
			{
				// The server lost the prepared query, so the cache entry is dropped and the
				// statement re-sent in full; a new cursor number is taken on the way.
				_connection.cachedPrepares.Remove(serverCursorNumber);
				_isPrepared = false;
				if (isStoredProcedure())
				{
					directExecuteStoredProcedure();
				}
				else
				{
					sendDirectQueryRequest();
				}
			}
		}

		private void update404()
		{
			lock (this)
			{
				// Same recovery for updates and update-type calls.
				_connection.cachedPrepares.Remove(serverCursorNumber);
				_isPrepared = false;
				if (isStoredProcedure())
				{
					directExecuteStoredProcedure();
				}
				else
				{
					sendDirectUpdateRequest();
				}
			}
		}


		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/GetOutputParameters/*'/>
		private void GetOutputParameters(CacheROList rolist)
		{
			lock(this)
			{
				// Reads output values in parameter order; the NULL_RETURN_VALUE slot gets DBNull
				// because the server sends no value for it.
				int i = 0;
				if (hasReturnValue == NULL_RETURN_VALUE)
				{
					((CacheParameter)ServerParameters[i]).Value = DBNull.Value;
					i++;
				}

				for (; i < ServerParameters.Count; i++)
				{
					try
					{
						if (isOutParameter(i))
						{
							// Input parameters still occupy a position in the reply, and
							// checkUndefined checks that position.
							rolist.checkUndefined(update, true);
							((CacheParameter)ServerParameters[i]).Value =
								rolist.GetParameterNextValue((CacheParameter)ServerParameters[i]);
						}
						else
						{
							// check if server mistakenly returned a parameter value
							rolist.checkUndefined(update, false);
						}
					}
					catch (CacheException e)
					{
						// NoMoreDataException can be ignored, since some application use desiredForwardPath to overload heterogeneous results sets
						if (!(e is NoMoreDataException))
							throw;
					}
				}

				// For updates the count follows the output values in the same reply.
				if (update)
				{
					if (parameterSets == 0)
					{
						updateCnt = rolist.GetInt();
					}
				}
			}
		}

		private void storedProcedureUpdate()
		{
			lock(this)
			{
				lock (_connection.messageCount)
				{
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.STORED_PROCEDURE_UPDATE_EXECUTE);
					// Protocol 42 and later expect the option values before the parameters; older
					// servers take them after.
					if (_connection.ConnectionInfo.protocolVersion >= 42)
					{
						outCmdMessage.wire.SetValue(0);
						outCmdMessage.wire.SetValue(0);
						outCmdMessage.wire.SetValue(maxRows);
						writeStoredProcedureParameters();
					}
					else
					{
						writeStoredProcedureParameters();
						outCmdMessage.wire.SetValue(0);
						outCmdMessage.wire.SetValue(maxRows);
					}
					outCmdMessage.send(_connection.messageCount.Count);

					// A lost prepare is re-executed directly through update404; otherwise the
					// output values are read and the cursor released.
					if (inCmdMessage.readHeader(this, 0, OPERATION_CANCELLED) ==
							QUERY_ERROR)
						update404();
					else
					{
						GetOutputParameters(inCmdMessage.wire);
						_connection.markAsNotBeingExecuted(serverCursorNumber, this);
					}
				}
			}
		}

		private void storedProcedureQuery()
		{
			lock(this)
			{
				// Multi-result calls always use the separate multiple-result-set request.
				if (multipleResultSets)
				{
					executeMultipleResultSets(false);
					return;
				}

				lock (_connection.messageCount)
				{
					outCmdMessage.wire.writeHeader(serverCursorNumber, CacheADOConnection.STORED_PROCEDURE_QUERY_EXECUTE);

					if (_connection.ConnectionInfo.protocolVersion >= 42)
					{
						if (resultSetType == RESULT_SET_STATIC)
						{
							outCmdMessage.wire.SetValue(1);
						}
						else
						{
							outCmdMessage.wire.SetValue(0);
						}
						outCmdMessage.wire.SetValue(queryTimeout);
						outCmdMessage.wire.SetValue(maxRows);
					}

					writeStoredProcedureParameters();
					if (_connection.ConnectionInfo.protocolVersion < 42)
					{
						outCmdMessage.wire.SetValue(queryTimeout);
						outCmdMessage.wire.SetValue(maxRows);
					}
					outCmdMessage.send(_connection.messageCount.Count);

					CacheROList serverList = null;
					// A lost prepare goes through handleError504, which re-executes the call
					// directly.
					if (inCmdMessage.readHeader(this, 0, OPERATION_CANCELLED) == QUERY_ERROR)
					{
						handleError504(QUERY_ERROR);
						return;
					}

					// The first reply is detached so the following read of the first row batch
					// does not overwrite the output values.
					serverList = inCmdMessage.wire;
					inCmdMessage.wire = null;
					handleError100(inCmdMessage.readHeader(this, 2, ENDOFDATA_ERROR));
					GetOutputParameters(serverList);
				}
			}
		}

		//---------------------------------------------------------------------
		// Start helper methods
		//

		private void writeStoredProcedureParameters()
		{
			// synchronized (this)
			lock(this)
			{
				// Same layout as writeParameters: a leading 1 and a count, here leaving out the
				// return slot when one exists.
				int i = 0;

				// don't send return value parameter
				outCmdMessage.wire.SetValue(1);
				if (hasReturnValue != NO_RETURN_VALUE)
					i = 1;

				outCmdMessage.wire.SetValue(ServerParameters.Count - i);
				for (; i < ServerParameters.Count; i++)
				{
					CacheParameter cp = (CacheParameter)ServerParameters[i];
					// Pure outputs and default placeholders are sent as undefined, so the server
					// supplies their values.
					if (cp.Mode == PARAM_MODE.OUTPUT || cp.Mode == PARAM_MODE.DEFAULT_PARAMETER)
					{
						outCmdMessage.wire.SetUndefined();
					}
					else if (cp.IsStream)
					{
						// Stream inputs are uploaded first and sent as their handle.
						outCmdMessage.wire.SetParameter(sendStream(cp));
					}
					else
					{
						outCmdMessage.wire.SetStoredProcedureParameter(cp);
					}
				}
			}
		}

		//
		// End helper methods
		// ------------------------
		// ADO.NET Interface Code
		// ----------------------

		// Summary:
		//     Attempts to cancel the execution of a CacheCommand.
		//
		// Exceptions:
		//   Thrown whenever Cancel is called and an error occurs.
		public override void Cancel()
		{
			// Needs protocol version above 50; older servers get a "Not supported" error.
			if (Connection.ProtocolVersion > 50)
			{
				canceled = true;

				// The original connection is waiting for its reply, so the interrupt travels over
				// a new connection opened with the same connection string and closed in finally.
				CacheADOConnection abortConnection = new CacheADOConnection(Connection.ConnectionString);
				try
				{
					abortConnection.Open();
					lock (abortConnection.messageCount)
					{
						// The interrupt names the server job of the original connection and this
						// command's cursor; any non-zero reply is reported as a cancel failure.
						abortConnection.outConnMessage.wire.writeHeader(CacheADOConnection.EXTERNAL_INTERUPT);
						abortConnection.outConnMessage.wire.SetValue(Convert.ToInt32(Connection.ConnectionInfo.cacheJobID));
						abortConnection.outConnMessage.wire.SetValue(serverCursorNumber);
						abortConnection.outConnMessage.send(abortConnection.messageCount.Count);

						int ret = abortConnection.inConnMessage.readHeader(0, 0, 0);
						if (ret != 0)
							throw new CacheException(new CacheError("Cache Cancel failure", "HY018", abortConnection.processError(454, 0)), abortConnection);
					}
				}
				catch (SystemException e)
				{
					throw new CacheException(new CacheError("Cache Cancel failure", "HY018", abortConnection.processError(454, 0)), abortConnection, e);
				}
				finally { abortConnection.Close(); }
			}
			else
				throw new CacheException(new CacheError("Not supported", "IM001"), _connection);
		}
		
		internal void CloseFromDataReader()
		{
			// Called when the reader closes: the connection leaves the fetching state if the
			// command reached it, or the executing state otherwise, and the command returns to
			// Closed so it can run again.
			weakDataReaderReference = null;
			if (ConnectionState.Fetching == cmdState)
			{
				_connection.SetStateFetchingFalse();
			}
			else
			{
				_connection.SetStateExecutingFalse();
			}
			cmdState = ConnectionState.Closed;
		}
		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CreateParameter/*'/>
		public CacheParameter CreateParameter()
		{
			return new CacheParameter();
		}

		protected override DbParameter CreateDbParameter()
		{
			return CreateParameter();
		}

		internal void DisconnectFromDataReaderAndConnection()
		{
			// Only a reader still alive is closed; a collected one needs nothing.
			CacheDataReader cacheDataReader = null;

			if (weakDataReaderReference != null)
			{
				CacheDataReader target = (CacheDataReader)weakDataReaderReference.Target;
				if (weakDataReaderReference.IsAlive)
				{
					cacheDataReader = target;
				}
			}

			if (cacheDataReader != null)
				cacheDataReader.Close();

			// Unsubscribing stops a later close of the old connection from clearing this command's
			// prepared flag.
			if (_connection != null)
			{
				_connection.StateClosed -= new StateChangeEventHandler(ConnectionStateChangedToClosed);
				_connection = null;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/Dispose/*'/>
		protected override void Dispose(bool disposing)
		{
			// Disposing closes a live reader and detaches from the connection; it sends no close
			// message for the server statement.
			DisconnectFromDataReaderAndConnection();
			transaction = null;
			_parameterCollection = null;
			_isPrepared = false;

			base.Dispose(disposing);
		}

		private void DisposeDeadDataReader()
		{
			// A reader collected without Close would leave the command in Fetching forever; this
			// releases it.
			if ((ConnectionState.Fetching == cmdState) && (weakDataReaderReference != null) && !weakDataReaderReference.IsAlive)
			{
				CloseFromDataReader();
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ExecuteNonQuery/*'/>
		/// <summary>Executes a Transact-SQL statement against the connection and returns the number of rows affected.</summary>
		public override int ExecuteNonQuery()
		{
			// Multi-statement text is run once by MultipleCommand; after multipleCmd is cleared, a
			// later call runs the whole text as one command unless CommandText is set again.
			if (multipleCmd != null)
			{
				multipleCmd.ExecuteReader();
				updateCnt = multipleCmd.rowsAffected;
				multipleCmd = null;
				return updateCnt;
			}
			return internalExecuteNonQuery();
		}

		internal int internalExecuteNonQuery()
		{
			// Runs the statement through a reader, closes it and returns updateCnt, which stays -1
			// for statements that return rows.
			LogHelper lh = null;
			if(_connection.ConnectionParams.logFile != null) {
				lh = new LogHelper(_connection.ConnectionParams.logFile, "CommandText: " + this.CommandText);
			}
			using(lh)
			{
				try
				{
					using(IDataReader reader = ExecuteReaderObject(CommandBehavior.Default, "ExecuteNonQuery")) {
						reader.Close();
						if(lh != null) {
							lh.ReturnText = "Returns update count: " + updateCnt;
						}
						return updateCnt;
					}
				}
				catch(Exception e)
				{
					// Errors are logged with their stack trace and then rethrown unchanged.
					new LogHelper(_connection, "Exception caught in ExecuteReaderObject: " + e.Message +
						Environment.NewLine + "\t\tStackTrace: " + e.StackTrace + Environment.NewLine +
						Environment.NewLine);
					throw;
				}
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ExecuteDbDataReader/*'/>
		protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
		{
			return ExecuteReader(behavior);
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ExecuteReader/*'/>
		public CacheDataReader ExecuteReader()
		{
			// A multi-statement command returns the reader produced by MultipleCommand and drops
			// it, so the split statements run once.
			if (multipleCmd != null)
			{
				CacheDataReader dr = multipleCmd.ExecuteReader();
				multipleCmd = null;
				return dr;
			}
			LogHelper lh = null;
			if(_connection.ConnectionParams.logFile != null) {
				lh = new LogHelper(_connection.ConnectionParams.logFile, "CommandText: " + this.CommandText);
			}
			using(lh) {
				return ExecuteReaderObject(CommandBehavior.Default, "ExecuteReader");
			}
		}
		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ExecuteReaderCommandBehavior/*'/>
		public CacheDataReader ExecuteReader(CommandBehavior behavior)
		{
			// The requested behavior is not passed to MultipleCommand, which builds its own
			// reader.
			if (multipleCmd != null)
			{
				CacheDataReader dr = multipleCmd.ExecuteReader();
				multipleCmd = null;
				return dr;
			}
			LogHelper lh = null;
			if(_connection.ConnectionParams.logFile != null) {
				lh = new LogHelper(_connection.ConnectionParams.logFile, "CommandText: " + this.CommandText + "\r\n\tCommandBehavior:" + behavior.ToString());
			}
			using(lh) {
				return ExecuteReaderObject(behavior, "ExecuteReader");
			}
		}

		internal CacheDataReader ExecuteReaderObject(CommandBehavior behavior, string method)
		{
			CacheDataReader dataReader = null;
			// A reader abandoned without Close is released first so the state check below does not
			// reject this call.
			DisposeDeadDataReader();
			if ((_cmdText == null) || (_cmdText == ""))
			{
				// cmdText not set
				throw ADP.CommandTextRequired(method);
			}
			try
			{
				// synchronized (connection)
				lock (_connection)
				{
					try
					{
						// Claims the connection for executing and picks up its current
						// transaction; it fails if this command already has an open reader.
						ValidateConnectionAndTransaction(method);
						if (inCmdMessage == null)
						{
							initCommand();
						}

						dataReader = new CacheDataReader(this, behavior);
						weakDataReaderReference = new WeakReference(dataReader);

						// KeyInfo and SchemaOnly need column metadata, so the statement is
						// prepared first.
						if (dataReader.IsBehavior(CommandBehavior.KeyInfo) || dataReader.IsBehavior(CommandBehavior.SchemaOnly))
							privatePrepare();

						// SchemaOnly stops after the prepare; the statement itself is not
						// executed.
						if (!dataReader.IsBehavior(CommandBehavior.SchemaOnly))
							Execute();

						// The connection is marked fetching only while FirstResult reads the first
						// result.
						_connection.SetStateFetchingTrue();
						if (!dataReader.IsBehavior(CommandBehavior.SchemaOnly))
							dataReader.FirstResult();
						_connection.SetStateFetchingFalse();

						cmdState = ConnectionState.Fetching; // Fetching State
						return dataReader;
					}
					finally
					{
						// A USE statement changes the server context, so the connection clears its
						// cache and marks its device to close.
						if (statementType == STMT_TYPE.USE) {
							Connection.clearCache(false);
							Connection.device.MarkedToClose = true;
						}
						// Failure before the Fetching state: parameter bindings are cleared, the
						// reader disposed and the command and connection states reset so the next
						// call can start.
						if (ConnectionState.Fetching != cmdState)
						{
							if(dataReader != null) {
								int count = (_parameterCollection!= null) ? _parameterCollection.Count : 0;
								for(int i = 0; i < count; i++) {
									_parameterCollection[i].ClearBinding();
								}
								dataReader.Dispose(true);
							}

							if (this.cmdState != ConnectionState.Closed)
							{
								cmdState = ConnectionState.Closed;
								_connection.SetStateExecutingFalse();
							}
						}
					}
				}
			}
			catch(Exception e)
			{
				new LogHelper(_connection, "Exception caught in ExecuteReaderObject: " + e.Message +
					ls + "\t\tStackTrace: " + e.StackTrace + ls + ls);
				throw;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ExecuteScalar/*'/>
		public override object ExecuteScalar()
		{
			LogHelper lh = null;
			if(_connection.ConnectionParams.logFile != null) {
				lh = new LogHelper(_connection.ConnectionParams.logFile, "CommandText: " + this.CommandText);
			}
			// Multi-statement text is rejected because only one reader's first value is returned.
			if (multipleCmd != null)
				throw new InterSystems.Data.CacheClient.CacheException("ExecuteScalar() does not support for multiple statements!", _connection);
			object returnValue = null;
			try
			{
				// Returns the first column of the first row, or null when there are no columns or
				// no rows; disposing the reader also releases the command state.
				using(CacheDataReader reader = ExecuteReaderObject(CommandBehavior.Default, "ExecuteScalar"))
				{
					// we need to move to the first result, but it will be closed in the using clause after!
					if (reader.FieldCount > 0 && reader.Read())
					{
						returnValue =	reader.GetValue(0);
					}
					return returnValue;
				}
			}
			catch(Exception e)
			{
				new LogHelper(_connection, "Exception caught in ExecuteScalar: " + e.Message + 
					Environment.NewLine + "\t\tStackTrace: " + e.StackTrace + Environment.NewLine +
					Environment.NewLine);
				throw;
			}
			finally {
				if(lh != null){lh.Dispose();}
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ExecuteXmlReader/*'/>
		public XmlReader ExecuteXmlReader()
		{
			throw new CacheException(new CacheError("CacheCommand.ExecuteXmlReader() Not Implemented"), _connection);
		}

		internal void markUnprepared()
		{
			// Forces the next execution to preparse, and re-prepare or look up the cache, from
			// scratch.
			PreParsed = false;
			_isPrepared = false;
			addToServerCache = false;
		}

		internal void OnSchemaChanging()
		{
			// Property setters that change what runs call this; it fails while a live reader is
			// still open, after releasing any dead one.
			markUnprepared();
			if (ConnectionState.Closed != cmdState)
			{
				DisposeDeadDataReader();
				if (ConnectionState.Closed != cmdState)
				{
					throw new System.InvalidOperationException("Command state not closed.  Invalid Operation.");
				}
			}
		}

		private void privatePrepare()
		{
			// Prepare needs an open connection and a single statement.
			if ((_connection == null) || !_connection.IsOpen)
			{
				throw new CacheException("Connection not open", _connection);
			}

			if (multipleCmd != null)
				throw new InterSystems.Data.CacheClient.CacheException("Prepare not supported for multiple statements!", _connection);

			lock(this) {
				if (_isPrepared)
					return;

				if (inCmdMessage == null)
				{	// JDBC Prepared Statement clause
					initCommand();
				}

				// Per-run counters are reset as in Execute, and dialect text is prepared through
				// its own message.
				cleanUp();

				if(prepDialect()) 
				{
					dialectPrepare();
					return;
				}

				// The prepare-only parse skips the bound-parameter check, so a statement can be
				// prepared before values are bound.
				preparse(true);
				prepareInternal();
				_isPrepared = true;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/Prepare/*'/>
		public override void Prepare()
		{
			LogHelper lh = null;
			if(_connection.ConnectionParams.logFile != null) {
				lh = new LogHelper(_connection.ConnectionParams.logFile, "CommandText: " + this.CommandText);
			}
			using(lh) {
				privatePrepare();
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/ResetCommandTimeout/*'/>
		public void ResetCommandTimeout()
		{
			queryTimeout = 0;
		}

		object System.ICloneable.Clone()
		{
			// Copies settings and a clone of the parameters with their values; the copy is not
			// prepared and takes no cursor until it runs.
			CacheCommand cmd = new CacheCommand();
			cmd.CommandText = this.CommandText;
			cmd.CommandTimeout = this.CommandTimeout;
			cmd.CommandType = this.CommandType;
			cmd._isStoredProcedure = this._isStoredProcedure;
			cmd.Connection = this.Connection;
			cmd.Transaction = this.Transaction;
			cmd.UpdatedRowSource = this.UpdatedRowSource;
			// Assigning CommandText to the copy may build its own MultipleCommand, exactly as for
			// the original.
			cmd.ServerParameters = (CacheParameter.cloneParametersAndValues(this.ServerParameters));
			return cmd;
		}

		private void ValidateConnectionAndTransaction(string method)
		{
			// cmdState stays Fetching until the reader closes, so a second execution on the same
			// command fails here.
			if (ConnectionState.Closed != cmdState)
			{
				// Command is already busy executing a command
				throw ADP.OpenReaderExists();
			}

			// Validates connection state and transaction then executes command
			transaction = _connection.SetStateExecuting(method, Transaction);
			cmdState = ConnectionState.Executing;
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CommandText/*'/>
		public override string CommandText
		{
			get
			{
				if (_cmdText == null)
					return string.Empty;
				else
					return _cmdText;
			}
			set // CommandText
			{
				// Only a changed value unprepares the command and re-splits multi-statement text.
				if (_cmdText != value)
				{
					OnSchemaChanging();

					multipleCmd = null;
					// Text with semicolons may hold several statements, unless it defines a
					// procedure, trigger or query whose body uses semicolons itself; such text is
					// kept whole.
					if (value.Contains(";"))
					{
						string uvalue = value.ToUpper();
						foreach (String keyword in keywordsUsingSC)
						{
							if (uvalue.Contains(keyword))
							{
								_cmdText = value;
								return;
							}
						}
						// There is no call out there that would refer to this class in the event
						// that we have multiple statements. Thus, we can split them up
						// however we desire! Great.
						Queue<string> statements = 
							new Queue<string>(value.Split(charSeparators, 
							StringSplitOptions.RemoveEmptyEntries));
						// Pieces with an odd number of quotes open or close a quoted section and
						// are joined with their neighbours; for "INSERT INTO t
						// VALUES('a;b');SELECT 1" the first two pieces rejoin as the insert and
						// SELECT 1 stands alone, giving two statements.
						Queue<string> cmdQueue = new Queue<string>();
						// keep track of statments fully parsed independent from semicolon
						bool semiAdded = false;
						string stmnt = null;
						foreach (string semqnt in statements)
						{
							// if a semiAdded has quotes around it, we don't want to concatenate it
							// to the last statement, we want it to be it's own
							// statement
							if (semqnt.Split('\'').Length % 2 == 1 &&
								semqnt.Split('"').Length % 2 == 1)
							{
								// A quote-balanced piece inside an open quoted section is appended
								// with its semicolon restored.
								if (semiAdded)
								{
									stmnt += semqnt + ";";
								}
								else {
									cmdQueue.Enqueue(semqnt);
								}
							} else {
								// If the last part was uncomplete, merge them
								if(semiAdded) {
									// multiline string
									cmdQueue.Enqueue(stmnt + semqnt);
									semiAdded = false;
									stmnt = null;
								} else {
									stmnt = semqnt + ";";
									semiAdded = true;
								}
							}
						}
						// A single resulting statement runs normally; two or more go to
						// MultipleCommand.
						if (cmdQueue.Count > 1)
						{
							multipleCmd = new MultipleCommand(cmdQueue,
								this);
						}
					}
					// _cmdText always keeps the full text, even when split.
					_cmdText = value;
				}
			}
		}
		internal string internalCommandText
		{
			set
			{
				// Sets the text without the semicolon splitting the public setter does.
				if (_cmdText != value)
				{
					OnSchemaChanging();
					_cmdText = value;
				}
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CommandTimeout/*'/>
		public override int CommandTimeout
		{
			get
			{
				return queryTimeout;
			}
			set
			{
				// Negative timeouts are rejected; zero is accepted.
				if (value < 0)
				{
					throw new ArgumentException("The value cannot be less than 0");
				}
				queryTimeout = value;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/CommandType/*'/>
		public override CommandType CommandType
		{
			get
			{
				return commandType;
			}
			set
			{
				if (commandType != value)
				{
					OnSchemaChanging();
					commandType = value;
					// _isStoredProcedure follows the command type, so Execute takes the
					// stored-procedure route for StoredProcedure.
					if (value == CommandType.StoredProcedure)
					{
						_isStoredProcedure = true;
					}
					else
					{
						_isStoredProcedure = false;
					}
				}
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/Connection/*'/>
		public CacheADOConnection Connection
		{
			get
			{
				return _connection;
			}
			set
			{
				// Changing connection unprepares the command, closes any live reader and moves the
				// close-event subscription to the new connection.
				if (value != _connection)
				{
					OnSchemaChanging();
					DisconnectFromDataReaderAndConnection();

					_connection = value;
					if (_connection != null)
					{
						_connection.StateClosed += new StateChangeEventHandler(ConnectionStateChangedToClosed);
					}
				}
			}
		}

		private void ConnectionStateChangedToClosed(object sender, StateChangeEventArgs args)
		{
			// A server-side prepare does not outlive the connection, so the command must prepare
			// again.
			_isPrepared = false;
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/DesignTimeVisible/*'/>
		public override bool DesignTimeVisible
		{
			get
			{
				return !designTimeVisible;
			}
			set
			{
				// Refreshing the TypeDescriptor lets design tools pick up the visibility change.
				designTimeVisible = !value;
				TypeDescriptor.Refresh(this);
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/DbConnection/*'/>
		protected override DbConnection DbConnection
		{
			get
			{
				return Connection;
			}
			set
			{
				Connection = (CacheADOConnection)value;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/DbParameterCollection/*'/>
		protected override DbParameterCollection DbParameterCollection
		{
			get
			{
				return Parameters;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/DbTransaction/*'/>
		protected override DbTransaction DbTransaction
		{
			get
			{
				return Transaction;
			}
			set
			{
				Transaction = (CacheTransaction)value;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/Parameters/*'/>
		public CacheParameterCollection Parameters
		{
			get
			{
				// Created on demand because Dispose nulls the collection.
				if (_parameterCollection == null)
				{
					_parameterCollection = new CacheParameterCollection(this);
				}
				return _parameterCollection;
			}
		}

		internal CacheDataReader dataReaderReference
		{
			get
			{
				// Null once the reader has been collected.
				if ((weakDataReaderReference != null) && weakDataReaderReference.IsAlive)
				{
					return (CacheDataReader)weakDataReaderReference.Target;
				}
				else
				{
					return null;
				}
			}
			set
			{
				weakDataReaderReference = new WeakReference(value);
			}
		}

		internal ArrayList ServerParameters
		{
			get
			{	// AddWithValue calls Parameters

				// Returns the list inside the same collection Parameters exposes, so changes
				// through either are visible through both.
				if (_parameterCollection == null)
				{
					_parameterCollection = new CacheParameterCollection(this);
				}
				return _parameterCollection.ArrayList();
			}
			set
			{
				if (_parameterCollection == null)
				{
					_parameterCollection = new CacheParameterCollection(this);
				}
				if (_parameterCollection.items == null)
				{
					_parameterCollection.ArrayList();
				}
				// Replacing the list replaces the parameters the caller sees through Parameters as
				// well.
				_parameterCollection.items = value;
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/Transaction/*'/>
		public CacheTransaction Transaction
		{
			get
			{
				// A transaction whose Connection is null is treated as gone and forgotten.
				if ((transaction != null) && (null == transaction.Connection))
				{
					// If the transaction object has been zombied, just return null
					transaction = null;
				}
				return transaction;
			}
			set
			{
				// Changing the transaction unprepares the command, and fails while a reader is
				// open.
				if (transaction != value)
				{
					OnSchemaChanging();
					transaction = value;
				}
			}
		}

		internal bool PreParsed
		{
			get
			{
				return m_preParsed;
			}
			set
			{
				// Clearing removes parser-added parameters from the collection; setting asks the
				// collection to check for them.
				if (!(value))
				{
					Parameters.ClearParserParameters();
				}
				else
				{
					Parameters.TestForParserParameters();
				}
				m_preParsed = value;
			}
		}

		internal void SetHasParserParameters()
		{
			// Sets the flag directly, skipping the parameter test that the PreParsed setter
			// performs.
			Parameters.m_parserSetParameter = true;
			m_preParsed = true;
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/UpdatedRowSource/*'/>
		public override UpdateRowSource UpdatedRowSource
		{
			get
			{
				return updatedRowSource;
			}
			set
			{
				// Values outside the four known ones are ignored and leave the current setting
				// unchanged.
				UpdateRowSource val = value;
				switch (val)
				{
					case UpdateRowSource.None:
					case UpdateRowSource.OutputParameters:
					case UpdateRowSource.FirstReturnedRecord:
					case UpdateRowSource.Both:
						updatedRowSource = value;
						break;
					default:
						return;
				}
			}
		}

		/// <include file='CacheClient.doc.xml' path='doc/CacheCommand/GetCurrentServerCursorNumber/*'/>
		public int GetCurrentServerCursorNumber()
		{
			return serverCursorNumber;
		}
		/// <summary>
		/// Matched as substrings of the upper-cased text; the double-space variants catch one extra
		/// space, other spacing is not matched.
		/// </summary>
		private static String[] keywordsUsingSC = new String[] {"CREATE PROCEDURE", "CREATE TRIGGER",
																"CREATE QUERY",      "CREATE  PROCEDURE",
																"CREATE  TRIGGER",   "CREATE  QUERY"};
		private static char[] charSeparators = new char[] {';'};
		/// <summary>
		/// Line separator used in the logged stack traces.
		/// </summary>
		static private string ls = Environment.NewLine;
		
		/// <summary>
		/// Static, so one value serves all commands; it is written into update messages in the
		/// key-column slot.
		/// </summary>
		static string autoGeneratedKeyColumn = null;
	}
}
