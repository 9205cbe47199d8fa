/*
 * Keeps the state behind one client connection to an IRIS server: facts about the server, the
 * client's connection settings, column descriptors, a per-connection cache of prepared statements
 * and an abstract transport base class. The cache keeps two tables: one maps a statement id to a
 * CachedPrepare, and one maps a key string to that id. The key string joins the SQL text, the
 * additional parameter info and the query runtime mode. A reader-writer lock guards both tables
 * and also guards the count of entries that no command currently owns. Device holds the stream,
 * the settings and a weak link back to its connection, and on close it writes a shared disconnect
 * header.
 */
using Net = System.Net;
using Sock = System.Net.Sockets;
using Sys = System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static InterSystems.Data.IRISClient.IRISADOConnection;
namespace InterSystems.Data.IRISClient
{

	/// <summary>
	/// Server-side facts for one connection; each field keeps its default here until something
	/// assigns it.
	/// </summary>
	internal class ConnectionInformation
	{
	  internal int delimitedIds = 0;
	  internal Net.IPEndPoint ipEndPoint = null;
	  internal Net.IPEndPoint ipLocalEndPoint = null;
	  internal bool isUnicodeServer = false;
	  internal int protocolVersion = 0;
	  internal string serverLocaleString = null;
	  internal int serverMajorVersion = 0;
	  internal int serverMinorVersion = 0;
	  internal int serverReleaseVersion = 0;
	  internal int serverBuildVersion = 0;
	  internal string serverTextVersion = "";
	  internal string serverVersion = "";
	  internal int sqlEmptyString = 0;
	  internal int supportedIsolationLevels = 0;
	  internal bool supportMsgReset = false;
	  internal bool supportMsgOpenAllObjects = false;
	  internal decimal objBindProtocol = 0.0M;
	  internal string zv = "";

	  internal string cacheJobID = "";
	  internal System.Text.Encoding serverLocale = System.Text.Encoding.GetEncoding("LATIN1");
	  internal bool useObjBindCaching = true;
	  internal bool compactDoubleEnabled = false;

	  internal int SupportedIsolationLevels
	  {
		get
		{
		  return supportedIsolationLevels;
		}
		// Turns the server's bitmask into a sum of System.Data.IsolationLevel values. Only bit 0
		// assigns the field, while bits 1 and 5 add to whatever it already holds. For example,
		// starting from 0, the value 0x23 gives 256 (ReadUncommitted) + 4096 (ReadCommitted) +
		// 0x20 = 4384.
		set
		{
		  if (0x01 == (value & 0x01)) // bit 0  READ UNCOMMITTED
			supportedIsolationLevels = (int) System.Data.IsolationLevel.ReadUncommitted;
		  if (0x02 == (value & 0x02)) // bit 1  READ COMMITTED
			supportedIsolationLevels += (int) System.Data.IsolationLevel.ReadCommitted;
		  if (0x20 == (value & 0x20)) // bit 5
			supportedIsolationLevels += (value & 0x20);
		}
	  }
	}
   /// <summary>
   /// Client-side connection settings; the field initialisers are the defaults used when nothing
   /// overrides them.
   /// </summary>
   internal class ConnectionParameters
	{
		internal int connectionLifetime = 0;
		internal bool connectionReset;
		internal bool domainLogin = false;
		internal int soRcvBuf = 32768;
		internal int soSndBuf = 32768;
		internal LogFileStream logFile = null;
		internal bool appendLogFile = false;
		internal int minPoolSize = 0;
		internal int poolWaitTimeout;

		internal int option;
		internal bool userMaxPoolSize;
		internal bool userMinPoolSize;
		internal string password;
		internal string principalName;
		internal int receiveTimeout;
		internal int securityLevel;
		internal bool serverHostNameVerification;
		internal int sqlDialect;
		internal string sslClientCertKeyFile;
		internal int streamPrefetchSize;
		internal bool twoFactorCalled;
		internal string user;

		internal string applicationName = MachineInfo.ExeName;
		internal int connectionTimeout = 30;
		internal string currentLanguage = "";
		internal string host = "localhost";
		internal string Namespace = "User";
		internal string eventClass = "";
		internal System.Data.IsolationLevel isolationLevel = System.Data.IsolationLevel.ReadUncommitted;
		internal Feature featureOption = Feature.OptionDefaultOptions;
		
		internal LogFileStream.LogFileType logfileType = LogFileStream.LogFileType.Normal;
		internal int metadataformat = METADATA_ODBC2;
		internal int maxPoolSize = 100;
		internal bool pooling = true;
    internal bool ping = true;
    internal int packetSize = 1024;
		internal int port = 1972;
		internal int preparseCacheSize = 500;
		// by default we use ODBC mode
		internal InterSystems.Data.IRISTypes.QueryRuntimeMode queryruntimemode = InterSystems.Data.IRISTypes.QueryRuntimeMode.ODBC;
    internal System.Security.Authentication.SslProtocols sslProtocols =
	                        System.Security.Authentication.SslProtocols.Tls11 |
	                        System.Security.Authentication.SslProtocols.Tls12;
    internal bool tcpNoDelay = true;
    internal string workstationID = "";
		internal bool SharedMemory = true; // As default

		/// <summary>
		/// Maps an ADO isolation level to the server's code: ReadCommitted is 2, ReadUncommitted is
		/// 1, and the imported TRANSACTION_READ_VERIFIED constant is 0x20. Any other level throws
		/// an IRISException with SQLSTATE S1000 and code 460.
		/// </summary>
		internal static int getIRISIsolationLevel(System.Data.IsolationLevel level)
		{
			switch(level)
			{
				case System.Data.IsolationLevel.ReadCommitted :
					return 2;
				case System.Data.IsolationLevel.ReadUncommitted:
					return 1;
				case TRANSACTION_READ_VERIFIED:
					return 0x20;
			}
			// Should throw an exception
			throw new IRISException(new IRISError("Unsupported isolation level " + level.ToString(),
				"S1000", 460));
		}

		/// <summary>
		/// Inverse of getIRISIsolationLevel: it stores the ADO level that matches server code 1, 2
		/// or 0x20 and throws the same S1000/460 error for any other code.
		/// </summary>
		internal void setADOIsolationLevel(int level)
		{
			switch(level)
			{
				case 2 :
					this.isolationLevel = System.Data.IsolationLevel.ReadCommitted;
					return;
				case 1:
					this.isolationLevel = System.Data.IsolationLevel.ReadUncommitted;
					return;
				case 0x20:
					this.isolationLevel = TRANSACTION_READ_VERIFIED;
					return;
			}
			throw new IRISException(new IRISError("Unsupported isolation level " + level.ToString(),
				"S1000", 460));
		}

		/// <summary>
		/// Applies the getIRISIsolationLevel mapping to the level this instance currently stores.
		/// </summary>
		internal int getCacheIsolationLevel()
		{
			switch(this.isolationLevel)
			{
				case System.Data.IsolationLevel.ReadCommitted :
					return 2;
				case System.Data.IsolationLevel.ReadUncommitted:
					return 1;
				case TRANSACTION_READ_VERIFIED:
					return 0x20;
			}
			throw new IRISException(new IRISError("Unsupported isolation level " + 
				this.isolationLevel.ToString(),
				"S1000", 460));
		}

		/// <summary>
		/// Shallow copy: reference fields such as logFile point to the same objects in both copies.
		/// </summary>
		public ConnectionParameters Copy()
		{
		return (ConnectionParameters) this.MemberwiseClone();
		}
	} //ConnectionParameters.


	/// <summary>
	/// Describes one value's type, precision and scale; nullable and truncate are ints used as 0/1
	/// flags.
	/// </summary>
	public class Descriptor
	{
		internal int type;
		internal int precision;
		internal int scale;
		internal int nullable;  // boolean value
		internal int truncate; // boolean value
		internal string columnname;
		internal int slotPosition;
		internal Descriptor() { }
		internal Descriptor(int t)
		{
			this.type = t;
			this.precision = 0;
			this.scale = 0;
			this.nullable = 0;
			this.truncate = 0;
		}
		internal Descriptor(int t, int p, int s)
		{
			this.type = t;
			this.precision = p;
			this.scale = s;
			this.nullable = 0;
			this.truncate = 0;
		}
	} //EOC Descriptor.

		/// <summary>
		/// Snapshot of a prepared command kept in the per-connection cache. The three arrays are
		/// copied element by element, so later changes to the command's arrays do not reach the
		/// cached copy.
		/// </summary>
		internal sealed class CachedPrepare : CachedSQL
		{
			internal int serverCursorNumber;
			internal IRISCommand ownedBy;
			internal ArrayList columns;  // a collection of columns
			internal bool multipleResultSets;
			internal Feature statementFeatureOption;
			internal int maxRowItemCount;

			// parameter defaults, in case of param deletion
			internal uint[] m_ParamDefaultValues;
			internal byte[] m_rowOfDefaultValues;
			// applies to stored procedure only
			// holds slots to use for each of the output parameters.
			internal int[] m_OutParamSlots;

			internal bool m_batchInsertErrorFormat;

			internal InterSystems.Data.IRISTypes.QueryRuntimeMode queryruntimemode;

			/// <summary>
			/// With setOwner true the creating command owns the entry at once. Otherwise the entry
			/// counts as unowned once it is added to a CachedPrepareCollection.
			/// </summary>
			internal CachedPrepare(IRISCommand stmt, bool setOwner):base(stmt)
			{
				serverCursorNumber =  stmt.serverCursorNumber;
				if (setOwner)
				{
					ownedBy = stmt;
				}
				else
				{
					ownedBy = null;
				}
				columns = Column.cloneColumns(stmt.columns);
				// The runtime mode comes from the connection settings, not the command, and it
				// becomes part of the cache's key string.
				queryruntimemode = stmt.Connection.ConnectionParams.queryruntimemode;
				multipleResultSets = stmt.multipleResultSets;
				statementFeatureOption = stmt.m_statementFeatureOption;
				maxRowItemCount = stmt.m_maxRowItemCount;

				if(stmt.m_ParamDefaultValues != null)
				{
					int len = stmt.m_ParamDefaultValues.Length;
					m_ParamDefaultValues = new uint[len];
					for(int i=0;i< len ; i++)
					{
						m_ParamDefaultValues[i] = stmt.m_ParamDefaultValues[i];
					}
				}
				if(stmt.m_rowOfDefaultValues != null)
				{
					int len = stmt.m_rowOfDefaultValues.Length;
					m_rowOfDefaultValues = new byte[len];
					for(int i=0;i<len;i++)
					{
						m_rowOfDefaultValues[i] = stmt.m_rowOfDefaultValues[i];
					}
				}
				if(stmt.m_OutParamSlots != null)
				{
					int len = stmt.m_OutParamSlots.Length;
					m_OutParamSlots = new int[len];
					for(int i=0;i<len;i++)
					{
						m_OutParamSlots[i] = stmt.m_OutParamSlots[i];
					}
				}

				m_batchInsertErrorFormat = stmt.m_batchInsertErrorFormat;
			}
		}

		/// <summary>
		/// Base table maps id to CachedPrepare, and sqlToId maps the key string to the same id.
		/// Both must change together, so every change happens under the write lock.
		/// </summary>
		internal sealed class CachedPrepareCollection : Hashtable
		{
			// A Hashtable of (int, CachedPrepare)

			Hashtable sqlToId; // A Hashtable of (string + qrm, int)
			/// <summary>
			/// Recursion is allowed so a thread that took writeLock can still call Remove, the
			/// indexer or any other locked member without deadlocking.
			/// </summary>
			private ReaderWriterLockSlim rwl = new ReaderWriterLockSlim(
				LockRecursionPolicy.SupportsRecursion);
			int unownedCnt; // number of cached queries that are not being executed.

			internal CachedPrepareCollection():base()
			{
				sqlToId = new Hashtable();
			}

			public override void Clear()
			{
				rwl.EnterWriteLock();
				try
				{
					base.Clear();
					sqlToId.Clear();
					unownedCnt = 0;
				}
				finally
				{
					rwl.ExitWriteLock();
				}
			}

			/// <summary>
			/// Rebuilds the key string the same way the setter does so both tables drop the entry.
			/// The unowned count is lowered only when the removed entry had no owner.
			/// </summary>
			public override void Remove(object key)
			{
				rwl.EnterWriteLock();
				try
				{
					CachedPrepare cachedPrepare = (CachedPrepare)base[key];
					if (null == cachedPrepare)
					{
						return;
					}
					sqlToId.Remove(cachedPrepare.sqlText +
						cachedPrepare.additionalParameterInfo.ToString() +
						cachedPrepare.queryruntimemode.ToString());
					base.Remove(key);
					if (null == cachedPrepare.ownedBy)
					{
                        unownedCnt--;
					}
				}
				finally
				{
					rwl.ExitWriteLock();
				}
			}

			/// <summary>
			/// Removes the first n ids of x under a single write lock. Each id has its own try, so
			/// a failing id, or an index past the end of x, skips just that step.
			/// </summary>
			public void RemoveAll(int[] x, int n)
			{
				rwl.EnterWriteLock();

				for (int i=0; i<n; i++)
				{
					try
					{
						int key = x[i];
						CachedPrepare cachedPrepare = (CachedPrepare)base[key];
						if (null == cachedPrepare)
						{
							continue;
						}
						sqlToId.Remove(cachedPrepare.sqlText +
							cachedPrepare.additionalParameterInfo.ToString() +
							cachedPrepare.queryruntimemode.ToString());
						base.Remove(key);
						if (null == cachedPrepare.ownedBy)
						{
							unownedCnt--;
						}
					}
					catch (Exception){
						// do nothing.
					}
				}
				rwl.ExitWriteLock();
			}

			public override object this[object key]
			{
				get
				{
					rwl.EnterReadLock();
					try
					{
						return base[key];
					}
					finally
					{
						rwl.ExitReadLock();
					}
				}
				// The first entry added for an id or a key string wins. A later add with either
				// one already present returns without change, which happens when two threads
				// prepare the same statement. Any exception is swallowed.
				set
				{
					rwl.EnterWriteLock();
					try
                    {
                        if (true == base.ContainsKey(key))
                        {
                            return;
                        }
						CachedPrepare cp = (CachedPrepare)value;
                        string sqlid = cp.sqlText +
                            cp.additionalParameterInfo.ToString() +
                            cp.queryruntimemode.ToString();
                        bool fContains = sqlToId.ContainsKey(sqlid);
						// check to prevent re-add. This is possible under multi-threading
						if (true == fContains)
                        {
							return;
						}
						base.Add(key, value);
						sqlToId.Add(sqlid, key);
						if (null == cp.ownedBy)
						{
							unownedCnt++;
						}
					}
					catch(Exception){
						// do nothing
					}
					finally{
						rwl.ExitWriteLock();
					}
				}
			}

			/// <summary>
			/// The argument must be the full key string (SQL text + parameter info + runtime mode).
			/// A missing key yields a null id, Hashtable throws on a null key, and the catch turns
			/// that into a null result. Ownership is not checked or changed here.
			/// </summary>
			internal CachedPrepare GetStatement(string sqlText)
			{
				rwl.EnterReadLock();
				try
				{
					object key = sqlToId[sqlText];
					return (CachedPrepare)base[key];
				}
				catch(Exception){
					return null;
				}
				finally{
					rwl.ExitReadLock();
				}
			}

			// Get the cached query.  If locked (being executed), return null

			internal CachedPrepare GetStatement(string sqlText, IRISCommand cmd)
			{
				// Takes the write lock because a hit changes ownership. It returns null when the
				// key is missing or another command owns the entry. Otherwise it hands the entry
				// to cmd, lowers the unowned count and raises refCount.
				rwl.EnterWriteLock();
				try
				{
					object key = sqlToId[sqlText];
					if (null == key) // Key not found.  return null.  And let the caller WriteCachedStatement
					{
				    	return null;
					}
					CachedPrepare rv = (CachedPrepare)base[key];
					if (rv != null)
					{
						if (rv.ownedBy != null)
						{
							return null; // not available.
						}
						else
						{
							rv.ownedBy = cmd;
							unownedCnt--;
							rv.refCount++;
                        }
					}
					return rv;
				}
				catch(Exception){
					return null;
				}
				finally{
					rwl.ExitWriteLock();
				}
			}

			/// <summary>
			/// True only when the entry exists and cmd is exactly its current owner.
			/// </summary>
			internal bool isOwner(int key, IRISCommand cmd)
			{
				rwl.EnterReadLock();
				try
				{
					CachedPrepare rv = (CachedPrepare)base[key];
					if (((rv != null) && (cmd == rv.ownedBy)))
					{
						return true;
					}
					else
					{
						return false;
					}
				}
				catch(Exception){
					return false;
				}
				finally
				{
					rwl.ExitReadLock();
				}
			}

			
			/// <summary>
			/// Claims the entry for cmd only if nobody owns it. An entry owned by another command
			/// stays with that command.
			/// </summary>
			internal void markAsBeingExecuted(int key, IRISCommand cmd)
			{
				rwl.EnterWriteLock();
				try
				{
					CachedPrepare cp = (CachedPrepare)base[key];
					if (cp != null)
					{
						if (null == cp.ownedBy) // If owned, no need to do anything
						{
							cp.ownedBy = cmd;
							unownedCnt--;
						}
					}
				}
				catch(Exception){
					return;
				}
				finally{
					rwl.ExitWriteLock();
				}
			}

			/// <summary>
			/// Frees the entry only when cmd is its owner, so a command cannot release another
			/// command's claim. The unowned count then goes up by one.
			/// </summary>
			internal void markAsNotBeingExecuted(int key, IRISCommand cmd)
			{
				rwl.EnterWriteLock();
				try
				{
					CachedPrepare cp = (CachedPrepare)base[key];
					if (cp != null)
					{
						if (cmd == cp.ownedBy)
						{
							cp.ownedBy = null;
							unownedCnt++;
						}
					}
				}
				catch(Exception){
					return;
				}
				finally{
					rwl.ExitWriteLock();
				}
			}

			/// <summary>
			/// Pairs with writeLock and must run on the thread that took the lock.
			/// </summary>
			internal void releaseWriteLock()
			{
				rwl.ExitWriteLock();
			}

			internal int UnownedCount
			{
				get
				{
					rwl.EnterReadLock();
					try
					{
						return unownedCnt;
					}
					finally
					{
						rwl.ExitReadLock();
					}
				}
			}

			/// <summary>
			/// Holds the write lock across several calls; the lock's recursion policy lets the
			/// locked members re-enter it.
			/// </summary>
			internal void writeLock()
			{
				rwl.EnterWriteLock();
			}
		}

		/// <summary>
		/// Statement data shared by cached statements. The additional parameter info's ToString
		/// forms part of the collection's key string.
		/// </summary>
		internal class CachedSQL
		{
			internal int hasReturnValue;
			internal STMT_TYPE statementType;
			internal string sqlText;
			internal ArrayList parameters; // a collection of parameter types.
			internal int resultSetConcurrency;  // query parameters

			internal List.IRISBufferWrite additionalParameterInfo;
			internal bool hasNamedParameters;
			internal int refCount;
			internal bool serverVerified;

			/// <summary>
			/// refCount starts at 1 for the command that builds the entry, and serverVerified
			/// starts false. Parameters and the additional parameter info are cloned from the
			/// command.
			/// </summary>
			internal CachedSQL(IRISCommand stmt):base()
			{
				refCount = 1;
				serverVerified = false;
				hasReturnValue = stmt.hasReturnValue;
				statementType = stmt.statementType;
				sqlText = stmt.sqlText;
				resultSetConcurrency = stmt.resultSetConcurrency;
				parameters = IRISParameter.cloneParameters(stmt.ServerParameters); // This should clone the parameters.
				additionalParameterInfo =  stmt.additionalParameterInfo.cloneMe();
				hasNamedParameters = stmt.hasNamedParameters;
			}

		}
	/// <summary>
	/// Base for connection transports. Members that a transport must supply throw
	/// NotSupportedException unless a subclass overrides them.
	/// </summary>
	internal abstract class Device : IDisposable
	{
		private int startTime;
		private WeakReference weakConn;
		internal Stream internalStream;
		/// <summary>
		/// One disconnect header is built once in the static constructor, and every instance writes
		/// its bytes on Close.
		/// </summary>
		private static MsgHeader header;
		private bool disposed;

		static Device()
		{
			header = new MsgHeader();
			header.MsgType = DISCONNECT;
		}

		internal Device() { }

		internal virtual string GetLicenseIP
		{
			get { throw new NotSupportedException(); }
		}

		internal Device(IRISADOConnection conn)
		{
			ConnectionInfo = new ConnectionInformation();
			ConnectionParams = conn.ConnectionParams;
			MarkedToClose = false;
			WeakConnection = conn;
			// Start time in whole seconds from Environment.TickCount, which hasElapsed compares
			// against.
			startTime = System.Environment.TickCount / 1000;			   
		}

		internal virtual ConnectionInformation ConnectionInfo
		{
			get;set;
		}

		internal virtual ConnectionParameters ConnectionParams
		{
			get;set;
		}

		internal Stream inputStream
		{
			get { return internalStream; }
		}

		internal virtual bool MarkedToClose
		{
			get;set;
		}
		internal virtual bool NeedsReset
		{
			get;set;
		}

		internal Stream outputStream
		{
			get { return internalStream; }
		}

		internal virtual int ReceiveTimeout
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		internal virtual IRISADOConnection WeakConnection
		{
			// Returns null once the connection has been garbage collected, because the weak
			// reference does not keep it alive.
			get { return (IRISADOConnection)weakConn.Target; }
			set { weakConn = new WeakReference(value); }
		}

		/// <summary>
		/// Unless sendDC is false, writes the disconnect header to the stream and ignores any write
		/// error. It then clears ConnectionParams but does not close the stream itself.
		/// </summary>
		internal virtual void Close(bool sendDC = true)
		{
			if (sendDC)
			{
				try
				{
					outputStream.Write(header.hBuffer, 0, MsgHeader.HEADER_SIZE);
				}
				catch (System.Exception)
				{
				} // Protect against any additional errors
			}
			ConnectionParams = null;
		}


		internal virtual void configureSocket()
		{
			throw new NotSupportedException();
		}
		internal virtual void configurePoolConn()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Seconds since construction compared strictly with time; for example, startTime 100, now
		/// 131 and time 30 give 31 &gt; 30, which is true.
		/// </summary>
		internal virtual bool hasElapsed(int time)
		{
			return (System.Environment.TickCount / 1000 - startTime) > time;
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Only the first call has an effect, and Close runs only when disposing is true. Later
		/// calls return at once.
		/// </summary>
		protected void Dispose(bool disposing)
		{
			if (disposed) return;
			if (disposing)
			{
				Close();
			}
			disposed = true;
		}

		internal virtual bool active
		{
			get { throw new NotSupportedException(); }
		}

	}
}
