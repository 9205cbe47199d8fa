/*
 * Runs the client side of an object-binding protocol on top of the ADO connection it inherits.
 * Every request follows one pattern: SetMsg frames it, the shared writer fills it, SendMsg flushes
 * it, and the shared reader parses the reply, usually ending in GetCommon, which reads the result,
 * error and cache blocks. Server objects are mirrored by proxies tracked in two parallel tables,
 * weak references in proxies and counts in refCnt; closes happen on the last release or lazily for
 * proxies the runtime has collected. Runtime class metadata for new proxies is queued and fetched
 * in batches by PostProcessing, which also delivers queued property-change notifications. The
 * binding session (InitBindSvr, MsgStart) needs the ADO connection open and ResetIO run first,
 * because every message goes through the streams ResetIO binds.
 */
using  System;
using  System.Data;
using  System.Text;
using   InterSystems.Data.CacheClient.ObjBind;
using   InterSystems.Data.CacheClient.ObjBind.IO;
using   InterSystems.Data.CacheClient.ObjBind.MetaInfo;
using  System.Collections.Specialized;
using  System.Collections;
using  System.Collections.Generic;
using   System.Reflection;

using   InterSystems.Data.CacheTypes;


namespace InterSystems.Data.CacheClient
{
  ///<remarks>
  /// This class implements a connection to Cache' databases. Once open, this connection can be used to access any Cache' database, as long as it is configured to allow networking connections and have a valid username/password combination. This class cannot be inherited.
  ///</remarks>
  ///<example>
  ///This example builds a CacheConnection and connects to a Cache' server...
  ///<code>
  ///using System;
  ///using System.Data.Common;
  ///using InterSystems.Data.CacheClient;
  ///
  ///public class Sample
  ///{
  ///  public static void Main()
  ///  {
  ///    CacheConnection conn = new CacheConnection("Server=localhost; Port=1972; Namespace=SAMPLES; Password=SYS; User ID=_SYSTEM");
  ///    conn.Open();
  ///    Console.WriteLine("Connection opened successfully!");
  ///    conn.Close();
  ///  }
  ///}
  ///</code>
  ///</example>
  public sealed class CacheConnection : CacheADOConnection, ICacheConnection
  {
    #region Constants

    /// <summary>
    /// Sent as the first field of PutInitServerData; in MsgStart the server answers whether it
    /// supports this level, and the connection throws if it does not.
    /// </summary>
    internal static readonly decimal clientVersion = 4.07m;

    /// <summary>
    /// These decimal thresholds are compared with BindSrvVersion, the protocol level the server
    /// reports in MsgStart, to choose which optional fields a message sends or expects. For
    /// example, GetSrvOutput reads output as a counted list of parts only when the level is at
    /// least srvOutputBranch3, and MsgRunMethod sends AllowNestedCalls only from
    /// optionalNestedCalls on.
    /// </summary>
    internal static readonly decimal srvOutputBranch2 = 3.05m;
    internal static readonly decimal srvOutputBranch3 = 3.06m;
    internal static readonly decimal DynObjMetaInfoBranch = 3.07m;
    internal static readonly decimal inputRedirectionBranch = 3.08m;
    internal static readonly decimal DynObjMetaInfoBranch2 = 3.09m;

    internal static readonly decimal metaInfoBranch3 = 3.10m;
    internal static readonly decimal metaInfoBranch4 = 3.11m;
    internal static readonly decimal DynObjMetaInfoBranch3 = 3.12m;
    internal static readonly decimal metaInfoBranch6 = 3.14m;
    internal static readonly decimal newObjectDispatch = 4.00m;
    internal static readonly decimal mtdExceptions = 4.01m;
    internal static readonly decimal resetMsgSupport = 4.02m;
    internal static readonly decimal optionalNestedCalls = 4.03m;
    internal static readonly decimal metaInfoBranch7 = 4.04m;
    internal static readonly decimal colnMsgBranch = 4.05m;
    internal static readonly decimal propertyPathsBranch = 4.06m;
    internal static readonly decimal propertyPathsColnBranch = 4.07m;

    /// <summary>
    /// Codes that can arrive in srvErr.Code. GetCommon does not throw for OPEN_OBJ_ERR, so that
    /// SetOpenObjStatus can unpack the status carried in the error data instead.
    /// </summary>
    internal enum SrvErrorType
    {
      CLOSE_OBJ_ERR = -7,
      CLOSE_OBJS_ERR = -8,
      OPEN_OBJ_ERR = -9
    };

    //for OpenAllObjectsWithPropertyPaths, it just means that the message is right
    //for the connection, it doesn't indicate what the server is capable of handling
    internal const int openObjPropertyPathsSimpleList = 1;

    //keyword of a class definition in a class_list
    private const int classDefKeyword = 1;

    /// <summary>
    /// Two-byte message identifiers passed to SetMsg and written into the request header. Each Msg
    /// method pairs one identifier with a fixed payload order that must match what the server
    /// reads. SetMsg compares DEC_OBJ_REF_CNT_MSG by reference, so it must be passed as this exact
    /// array.
    /// </summary>
    internal static readonly byte[] INIT_DB_MSG = { (byte)'B', (byte)'0' };
    internal static readonly byte[] DESTROY_DB_MSG = { (byte)'B', (byte)'1' };
    internal static readonly byte[] RESET_DB_MSG = { (byte)'B', (byte)'P' };
    internal static readonly byte[] OPEN_OBJ_MSG = { (byte)'B', (byte)'9' };
    internal static readonly byte[] OPENID_OBJ_MSG = { (byte)'B', (byte)'G' };
    internal static readonly byte[] DEC_OBJ_REF_CNT_MSG = { (byte)'B', (byte)'6' };
    internal static readonly byte[] GET_PROP_MSG = { (byte)'B', (byte)'H' };
    internal static readonly byte[] SET_PROP_MSG = { (byte)'B', (byte)'I' };
    internal static readonly byte[] RUN_FUNC_MSG = { (byte)'B', (byte)'7' };
    internal static readonly byte[] RUN_PROC_MSG = { (byte)'B', (byte)'8' };
    internal static readonly byte[] QUIT_CUR_LEVEL = { (byte)'B', (byte)'L' };

    internal static readonly byte[] CLASS_INFO_MSG = { (byte)'B', (byte)'K' };
    internal static readonly byte[] CLASSES_DEP_MSG = { (byte)'B', (byte)'N' };
    internal static readonly byte[] CLASSES_INFO_MSG = { (byte)'M', (byte)'I' };
    internal static readonly byte[] STATUS_MSG = { (byte)'B', (byte)'J' };
    internal static readonly byte[] SYNC_MSG = { (byte)'B', (byte)'M' };

    internal static readonly byte[] GET_NAMESPACES_MSG = { (byte)'C', (byte)'I' };
    internal static readonly byte[] TRANS_MSG = { (byte)'B', (byte)'B' };
    internal static readonly byte[] SRV_ERR_MSG = { (byte)'O', (byte)'E' };
    internal static readonly byte[] QUERY_RUNTIME_MODE_MSG = { (byte)'C', (byte)'M' };
    internal static readonly byte[] GET_LIST_OF_OBJECTS_ELEMS_MSG = { (byte)'M', (byte)'3' };
    internal static readonly byte[] GET_ARRAY_OF_OBJECTS_ELEMS_MSG = { (byte)'M', (byte)'4' };

    internal static readonly byte[] OPEN_ALL_OBJECTS = { (byte)'B', (byte)'Q' };
    #region Deep See
    /// <summary>
    /// The Deep See messages only send their payload and hand the raw reader back, so the caller
    /// parses the reply.
    /// </summary>
    internal static readonly byte[] DS_PREPARE_AND_EXECUTE_QUERY = { (byte)'D', (byte)'1' };
    internal static readonly byte[] DS_PREPARE_AND_EXECUTE_QUERY_IN_BATCH = { (byte)'D', (byte)'2' };
    internal static readonly byte[] DS_QUERY_GET_NEXT_BATCH = { (byte)'D', (byte)'3' };
    internal static readonly byte[] DS_CLOSE_QUERY = { (byte)'D', (byte)'4' };
    #endregion
    /// <summary>
    /// Written after the collection oref in an OPEN_ALL_OBJECTS message to pick the reply shape.
    /// Kind 1 lets the list read its own elements. Kinds 2 and 3 return a counted list or a counted
    /// key/object array, followed by the orefs reached through the property paths.
    /// </summary>
    internal enum OpenAllObjectsMessageKind : long
    {
      OPEN_ALL_OBJECTS_LIST_RECURSIVE = 1L,
      OPEN_ALL_OBJECTS_LIST_WITH_PROPERTY_PATHS = 2L,
      OPEN_ALL_OBJECTS_ARRAY_WITH_PROPERTY_PATHS = 3L
    }

    /// <summary>
    /// Sent as the single command value of TRANS_MSG; only LEVEL makes MsgTransaction read a number
    /// back from the common result.
    /// </summary>
    private enum TransactionKind
    {
      START = 1,
      COMMIT = 2,
      ROLLBACK = 3,
      LEVEL = 4
    }

    #endregion

    #region Fields

    /// <summary>
    /// One 32768-element conversion buffer shared by every SysList reader and writer that ResetIO
    /// creates.
    /// </summary>
    internal Vector convBuf;
    /// <summary>
    /// The message streams and their reader and writer wrap the device streams. They are null until
    /// the first ResetIO and are rebound, not replaced, on later resets, so references handed out
    /// earlier stay valid.
    /// </summary>
    private MsgInputStream input;
    private SysListMsgReader reader;
    private MsgOutputStream output;
    private SysListMsgWriter writer;

    /// <summary>
    /// Scratch block reused for copied data such as status bytes and query info; each CopyFrom
    /// overwrites the previous contents, so streamElemReader must finish parsing before the next
    /// copy.
    /// </summary>
    internal MsgStreamElem streamElem;
    internal SysListMsgReader streamElemReader;
    /// <summary>
    /// Shared reader and writer that GetCmnSysListReader and GetCmnSysListWriter point at whatever
    /// stream a caller passes; a second caller retargets the same instance.
    /// </summary>
    private SysListMsgReader cmnSysListReader;
    private SysListMsgWriter cmnSysListWriter;
    /// <summary>
    /// Filled from the base connection in InitBindSvr and compared by NewObjectDispatch.
    /// </summary>
    private int cacheMajorVersion;
    private int cacheMinorVersion;

    /// <summary>
    /// Reused for every reply: GetNext(SrvError) refills them, and GetCommon throws on a nonzero
    /// code in either one.
    /// </summary>
    private SrvError srvErr;
    private SrvError refCntErr;

    /// <summary>
    /// Receives the common result block of each reply; cmnResReader parses it, for example the
    /// opened object in MsgOpenObj or the level in MsgTransaction.
    /// </summary>
    private MsgStreamElem cmnRes;
    private SysListMsgReader cmnResReader;

    /// <summary>
    /// Collects the parts of one server output block in GetSrvOutput; its length is set back to
    /// zero before each block.
    /// </summary>
    private StringBuilder srvOutput;
    /// <summary>
    /// Non-null only while the connection shares the server cache (see ResetCache). When set,
    /// PutCommon and GetCommon carry cache data in each common message, property access with ii
    /// other than -1 or -2 can be served locally, and server closes are queued instead of sent.
    /// </summary>
    private Cache cache;
    /// <summary>
    /// proxies maps an oref to a WeakReference to its proxy, and refCnt maps the same oref to a
    /// boxed int count. RemoveOref and ResetProxyObjects always clear both together. An entry whose
    /// weak reference is dead marks an object no client code can still reach, which
    /// CloseAllUnreachableObjects closes.
    /// </summary>
    private Hashtable proxies;
    private Hashtable refCnt;
    /// <summary>
    /// Orefs received while opening with property paths; IsSwizzled treats them as loaded without
    /// taking a reference, and each successful property-path open clears the list at its end.
    /// </summary>
    private List<long> manuallySwizzledOrefs;
    /// <summary>
    /// Evaluated in SetMsg against the number of tracked proxies to decide when to close
    /// unreachable objects.
    /// </summary>
    private ObjGCHeuristic objGCHeuristic;

    /// <summary>
    /// Class-definition maps keyed by server class name, obtained from MetaInfoContainer in
    /// ResetClassDefs and locked on access. They stay null until InitBindSvr runs.
    /// missingGenRuntimeClassDefs queues generated-class proxies created before their runtime
    /// definition was loaded, and the parameterless GetRuntimeClassesDefs drains it.
    /// </summary>
    private Hashtable dynClassDefs;
    private Dictionary<string, GenRuntimeClassDef> genRuntimeClassDefs;
    private List<CacheObject> missingGenRuntimeClassDefs;

    //if adding a property(x) to an object owner, we should notify the owner's
    //other siblings (with the same class name) with no refresh mapping that Cache beliefs
    //that these siblings' properties can be updated, although their property x will not
    private List<long> changedObjects;
    /// <summary>
    /// Orefs of collections whose local cache was already initialized when UpdateChangedObjects
    /// invalidated it; ProcessChangedProperties later sets IsModified on them. changedProperties
    /// holds objects with pending property-change notifications, each object listed at most once.
    /// </summary>
    private List<long> updatedChangedObjects;
    private List<CacheObject> changedProperties;

    //for the serialized object model
    public System.Reflection.Assembly GeneratedAssembly;
    /// <summary>
    /// AppNamespace prefixes computed client class names. When DynamicMode is true, CreateProxyObj
    /// always builds a plain CacheObject, whatever the type information.
    /// </summary>
    public string AppNamespace;
    public bool DynamicMode;
    /// <summary>
    /// When true, Close and ResetConnection keep the proxies instead of closing them, MsgStop
    /// ignores errors, and the next InitBindSvr detaches and forgets the old proxies.
    /// </summary>
    public bool LocalAccessAtDisconnect;

    /// <summary>
    /// A stack of reusable signatures indexed by runMtdLevel, so a call made while another method
    /// call is running gets its own signature instead of overwriting the outer one.
    /// </summary>
    private ArrayList mtdSignatures;
    private int runMtdLevel;

    /// <summary>
    /// Static and shared by every connection: maps a server class name to the client type
    /// registered for it. Registration locks on the CacheConnection type.
    /// </summary>
    private static Hashtable proxyTypes = new System.Collections.Hashtable();
    /// <summary>
    /// Server-supplied client class names, loaded by GetClassClientNames when
    /// GetClientNamesFromServer is set. They take priority over computed names in
    /// calcGeneratedProxyType; null means computed names are used.
    /// </summary>
    private Hashtable classClientNames;
    public bool GetClientNamesFromServer;
    public delegate bool AddPropertyOwnerDelegate(ICacheObject owned, ICacheObject owner, string propName);
    public AddPropertyOwnerDelegate AddPropertyOwnerCallback;
    /// <summary>
    /// When false, SetMsg refuses any message sent at runMtdLevel above 1. Newer servers also
    /// receive this flag with each method call, and it decides whether GetSrvOutput reads cache
    /// data and answers with QUIT_CUR_LEVEL.
    /// </summary>
    public bool AllowNestedCalls;

    #endregion

    /// <summary>
    /// Retargets the one shared reader at the given stream and returns it, so the result is valid
    /// only until the next call.
    /// </summary>
    internal SysListMsgReader GetCmnSysListReader(System.IO.Stream input) 
    {
      cmnSysListReader.Input = input;
      return cmnSysListReader;
    }


    internal SysListMsgWriter GetCmnSysListWriter(System.IO.Stream output) 
    {
      cmnSysListWriter.Output = output;
      return cmnSysListWriter;
    }

    /// <summary>
    /// The protocol level stored by MsgStart. InitBindSvr treats 0 as a session that has not been
    /// started.
    /// </summary>
    public decimal BindSrvVersion 
    {
      get 
      {
        return device.ConnectionInfo.objBindProtocol;
      }
    }

    /// <summary>
    /// True for server versions after 2009.1. For example, 2009.2 and 2010.1 give true, while
    /// 2009.1 gives false. GetRuntimeClassesDefs uses it to also request each queued object's own
    /// class.
    /// </summary>
    internal bool NewObjectDispatch
    {
      get { 
        return (cacheMajorVersion > 2009) ||
          (cacheMajorVersion == 2009 && cacheMinorVersion > 1); 
      }
    }
    
    /// <summary>
    /// The number of MsgRunMethod calls currently in progress; it rises before the request is built
    /// and falls in a finally block.
    /// </summary>
    public int RunMtdLevel
    {
      get { return runMtdLevel; }
    }
    
    #region Delegates
    /// <summary>
    /// OutputRedirection receives the text of one server output block. InputRedirection receives
    /// the requested length and time, either of which may be null, and returns the text sent back
    /// to the server.
    /// </summary>
    public delegate void OutputRedirection(string output);
    public delegate string InputRedirection(long? len, long? time);

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes the š³⁰CacheConnection object.
    /// </summary>
    public CacheConnection() : base()
    {
      // Every constructor ends in Init, which only allocates client-side state; nothing is sent to
      // the server until Open.
      this.Init();
    }

    /// <summary>
    /// Initializes the š³⁰CacheConnection object with a connection string.
    /// </summary>
    /// <param name="connStr">Connection string.</param>
    public CacheConnection(String connStr) : base(connStr)
    {
      this.Init();
    }

    /// <summary>
    /// Initializes the š³⁰CacheConnection object with the connection parameters.
    /// </summary>
    /// <param name="host">The host (IP address) of this Cache' database server.</param>
    /// <param name="port">The TCP port where this Cache' database server is listening.</param>
    /// <param name="nsp">The HostID to be used when connecting to this Cache' database server's disk.</param>
    /// <param name="username">Username to connect with.</param>
    ///<param name="password">Password to connect with.</param>
    public CacheConnection(String host, String port, String nsp, String username, String password) : base(host, port, nsp, username, password)
    {
      this.Init();
    }

    /// <summary>
    /// Initializes the š³⁰CacheConnection object with the connection parameters.
    /// </summary>
    /// <param name="host">The host (IP address) of this Cache' database server.</param>
    /// <param name="port">The TCP port where this Cache' database server is listening.</param>
    /// <param name="nsp">The HostID to be used when connecting to this Cache' database server's disk.</param>
    /// <param name="username">Username to connect with.</param>
    ///<param name="password">Password to connect with.</param>
    ///<param name="logfile">a file name where it logs all network activity.</param>
    public CacheConnection(String host, String port, String nsp, String username, String password, String logfile) : base(host, port, nsp, username, password, logfile)
    {
      this.Init();
    }
    #endregion
 

    /// <summary>
    /// Allocates buffers, queues and tables, and points both redirection delegates at the console
    /// defaults. The class-definition maps stay null until ResetClassDefs runs in InitBindSvr.
    /// </summary>
    private void Init()
    {
      this.convBuf = new Vector(32768);
      this.streamElem = new MsgStreamElem(new byte[Consts.MAX_CACHE_STR_SIZE]);
      cmnRes = new MsgStreamElem(new byte[Consts.MAX_CACHE_STR_SIZE]);
      this.GeneratedAssembly = null;
      this.AppNamespace = null;
      mtdSignatures = new ArrayList();
      // Seeding one signature means level 0 always has a signature ready in GetMtdSignature
      // without growing the list.
      mtdSignatures.Add(new CacheMethodSignature());
      runMtdLevel = 0;

      //just to alloc
      srvErr = new SrvError();
      refCntErr = new SrvError();
      objGCHeuristic = new ObjGCHeuristic();

      dynClassDefs = null;
      genRuntimeClassDefs = null;
      missingGenRuntimeClassDefs = new List<CacheObject>();

      proxies = new Hashtable();
      refCnt = new Hashtable();
      manuallySwizzledOrefs = new List<long>();

      OutputRedirectionDelegate = DefaultOutputRedirection;
      InputRedirectionDelegate = DefaultInputRedirection;

      srvOutput = new StringBuilder();
      changedObjects = new List<long>();
      updatedChangedObjects = new List<long>();
      changedProperties = new List<CacheObject>();

      ResetMsgCount();
    }

    #region Logging
    /// <summary>
    /// Logging is on whenever a log file is configured. LogDataSent dumps with direction flag 1 and
    /// LogDataReceived with 0.
    /// </summary>
    public bool IsLoggingMessages()
    {
      return ConnectionParams.logFile != null;
    }

    public void LogDataSent(byte[] buffer, int offset, int count)
    {
      if (IsLoggingMessages())
      {
        ConnectionParams.logFile.dump(buffer, offset, count, 1, null);
      }
    }

    public void LogDataReceived(byte[] buffer, int offset, int count)
    {
      if (IsLoggingMessages())
      {
        ConnectionParams.logFile.dump(buffer, offset, count, 0, null);
      }
    }

    public void ThrowServerError(int errCode)
    {
      // Passes the code to the base class error processing with a second argument of 0.
      processError(errCode, 0);
    }
    #endregion

    #region Connection
    /// <summary>
    /// Registers a client type for a server class in the process-wide table, skipping names
    /// CodeDOMGenerator already handles specially. Hashtable.Add throws ArgumentException if the
    /// same server class is registered twice.
    /// </summary>
    public static void AddClientTypeDescr(String srvClassName, Type clientType)
    {
      if (CodeDOMGenerator.GetClientTypeNameSpecial(srvClassName) != null)
      {
        return;
      }
      lock (typeof(CacheConnection))
      {
        proxyTypes.Add(srvClassName, clientType);
      }
    }

    internal static Type GetClientType(String srvClassName) 
    {
      return (Type)proxyTypes[srvClassName];
    }

    /// <summary>
    /// Returns the signature for the current runMtdLevel, appending a new one when the level
    /// reaches the end of the list. For example, at level 0 it returns the seeded entry; the first
    /// time level 1 is reached it appends and returns entry 1. Callers fill it and Clear it in a
    /// finally block.
    /// </summary>
    public CacheMethodSignature GetMtdSignature() 
    {
      if (!LocalAccessAtDisconnect) {
        this.ExceptionIfNotOpen();
      }
      if (runMtdLevel < mtdSignatures.Count) 
      {
        // we should keep always a top method structure ready
        return (CacheMethodSignature)mtdSignatures[runMtdLevel];
      } else {
        CacheMethodSignature mtd = new CacheMethodSignature();
        mtdSignatures.Add(mtd);
        if (runMtdLevel >= mtdSignatures.Count) 
        {
          throw new CacheObjException("internal error in CacheConnection.GetMtdSignature()");
        }
        return mtd;
      }
    }

    /// <summary>
    /// Returns null when the class has no loaded runtime definition. genRuntimeClassDefs must
    /// already be set by InitBindSvr.
    /// </summary>
    public GenRuntimeClassDef GetGenRuntimeClassDef(String className)
    {
      GenRuntimeClassDef classDef;

      lock (genRuntimeClassDefs)
      {
        if (genRuntimeClassDefs.TryGetValue(className, out classDef))
          return classDef;
        return null;
      }
    }

    public void MarkClosed() 
    {
      // Closes only the base connection: unlike Close(), it sends no stop message and closes no
      // proxies.
      Close(false);
    }
    #endregion

    #region Messages

    internal static bool ColnAtEnd(CacheConnection conn, MsgReader reader) 
    {
      return ColnAtEnd(conn.input, reader);
    }

    /// <summary>
    /// Peeks one byte. If it is not ENDOBJ it is pushed back so the next read sees it; an ENDOBJ
    /// byte is consumed.
    /// </summary>
    internal static bool ColnAtEnd(MsgInputStream istream, MsgReader reader)
    {
      if (istream.ReadByte() != (long)TypeId.ENDOBJ) 
      {
        istream.PutByteBack();
        return false;
      }
      return true;
    }

    internal Object GetProxyObjRefCnt(long oref)
    {
      // Returns the boxed count, or null when the oref is not tracked.
      return refCnt[oref];
    }

    /// <summary>
    /// Reads one element into streamElem. A zero-length element means no error and clears res;
    /// otherwise res is parsed from the element's contents.
    /// </summary>
    private void GetNext(SrvError res)
    {
      streamElem.GetNext(reader);
      if (streamElem.Length != 0)
      {
        res.GetNext(streamElemReader);
      }
      else
        res.Clear();
    }

    public void IgnoreServerResponse()
    {
      // Discards whatever is left of the previous reply so the next request starts from a clean
      // input stream.
      input.IgnoreRestAndReset(false);
    }

    /// <summary>
    /// Starts every request. It rejects nested calls that are not allowed, may close unreachable
    /// proxies, discards the leftover reply, writes the header with the message count and cursor
    /// number, and increments msgCount.
    /// </summary>
    private void SetMsg(byte[] msg)
    {
      if (LocalAccessAtDisconnect)
      {
        ExceptionIfNotOpen();
      }
      if (!AllowNestedCalls && runMtdLevel > 1)
      {
        throw new CacheUserErrorException("Attempted a nested call to the binding server when the conneciton is set to disallow it.");
      }
      //if we didn't send DEC_OBJ_REF_CNT_MSG, then evaluate the heuristic of BSUniqueObjDef
      //whether it is time to close objects.
      if (msg != DEC_OBJ_REF_CNT_MSG)
      {
        // This runs before the new header is written, so closes it queues happen before this
        // request's data is written.
        if (objGCHeuristic.Eval(proxies.Count))
        {
          CloseAllUnreachableObjects();
        }
      }
      IgnoreServerResponse();
      output.SetHeaderInfo(messageCount.Count, ServerCursorNumber, msg);
      msgCount++;
    }

    /// <summary>
    /// Checks outstanding fetches and flushes the request. When a reply is expected, Underflow
    /// reads it into input; otherwise input is marked at EOF, so reads find no data, as MsgReset
    /// relies on.
    /// </summary>
    private void SendMsg(bool getResponse)
    {
      checkOutStandingFetches();
      output.Flush();
      if (getResponse)
      {
        input.Underflow();
      }
      else
      {
        input.MarkEOF();
      }
    }

    private void SendMsg()
    {
      SendMsg(true);
    }

    /// <summary>
    /// Writes the cache block only when caching is on; the server must be in the same caching mode,
    /// which PutInitServerData announced.
    /// </summary>
    private void PutCommon()
    {   
      if (cache != null) 
      {
        cache.PutNext(writer);
      }
    }

    /// <summary>
    /// Reads the common tail in the order the server writes it: the result block into cmnRes, the
    /// server error, the reference-count error, then the cache data. The cache data is read before
    /// any throw, so the cache stays in step even when the call fails.
    /// </summary>
    private void GetCommon()
    {
      cmnRes.GetNext(reader);
      GetNext(srvErr);
      GetNext(refCntErr);

      if (cache != null) 
      {
        cache.GetNext(reader);
      }  

      // OPEN_OBJ_ERR returns quietly and leaves srvErr filled for SetOpenObjStatus; any other
      // nonzero code throws with the server's message before the reference-count error is checked.
      if (srvErr.Code != 0) {
        if (srvErr.Code == (long)SrvErrorType.OPEN_OBJ_ERR) {
          return;
        }
        throw new CacheObjException(srvErr.Message);
      } 
      if (refCntErr.Code != 0) 
      {
        throw new CacheObjException(refCntErr.Message);
      }

    }

//a client can call the setter method from the exported server class
//so we should check for old copies of the object and sync
    internal void AddChangedObj(long oref)
    {
      changedObjects.Add(oref);
    }

    /// <summary>
    /// Drains changedObjects from the end. With internalCall it skips the caller's own oref. Each
    /// collection proxy that is still alive has its cache invalidated and resynchronized, and it is
    /// queued for IsModified if its cache had been initialized. Other objects and collected proxies
    /// are simply dropped.
    /// </summary>
    internal void UpdateChangedObjects(long caller_oref, Boolean internalCall)
    {
      while (changedObjects.Count > 0)
      {
        long oref = changedObjects[changedObjects.Count - 1];
        changedObjects.RemoveAt(changedObjects.Count - 1);
        if (internalCall && (oref == caller_oref))
          continue;
        WeakReference objWeakRef = (WeakReference)proxies[oref];
        if (objWeakRef != null && objWeakRef.IsAlive)
        {
          ICacheObject obj = (ICacheObject)objWeakRef.Target;
          if (obj is ICacheCollection)
          {
            ICacheCollection coln = (ICacheCollection)obj;
            Boolean bInit = coln.InitializedCache;
            coln.InvalidateCache();
            coln.Sync();
            if (bInit)
              updatedChangedObjects.Add(obj.Oref);
          }
        }
      }
    }

    /// <summary>
    /// Records the property name on the object and queues the object once, so two properties set on
    /// one object give one queued entry carrying both names.
    /// </summary>
    internal void AddChangedProperty(CacheObject obj, String propName)
    {
      obj.AddChangedProperty(propName);
      //if the obj was changed in the middle of token streaming; otherwise
      //the notification would have happen below.
      if (!this.changedProperties.Contains(obj))
      {
        this.changedProperties.Add(obj);
      }
    }

    /// <summary>
    /// Drains both queues from the end: property notifications first, then IsModified on the
    /// collections queued by UpdateChangedObjects. Proxies collected in the meantime are skipped.
    /// </summary>
    internal void ProcessChangedProperties()
    {
      while (changedProperties.Count > 0)
      {
        CacheObject obj = changedProperties[changedProperties.Count - 1];
        changedProperties.RemoveAt(changedProperties.Count - 1);
        obj.NotifyPropertiesChanged();
      }
      while (updatedChangedObjects.Count > 0)
      {
        long oref = updatedChangedObjects[updatedChangedObjects.Count - 1];
        updatedChangedObjects.RemoveAt(updatedChangedObjects.Count - 1);
        WeakReference objWeakRef = (WeakReference)proxies[oref];
        if (objWeakRef != null && objWeakRef.IsAlive)
        {
          ICacheObject obj = (ICacheObject)objWeakRef.Target;
          obj.IsModified = true;
        }
      }
    }

    internal PropertyData GetCachedPropertyData(long oref, String propName) 
    {
      // Without the shared cache there is no local property data, so the result is null.
      if (cache != null) {
        return cache.GetPropertyData(oref, propName);
      }
      return null;
    }

    /// <summary>
    /// Callers run this in finally blocks after a call finishes. It first fetches missing runtime
    /// class definitions, which sends its own message, then delivers the queued change
    /// notifications, so it must not run while a request is being built.
    /// </summary>
    public void PostProcessing()
    {
      GetRuntimeClassesDefs();
      ProcessChangedProperties();
    }
  
    // use for getter methods which return objects
    internal Boolean IsSwizzled(long oref)
    {
      // True for any oref still in proxies, even when its weak reference is dead, and for orefs
      // taken during property-path opens.
      return (proxies[oref] != null) || manuallySwizzledOrefs.Contains(oref);
    }

    /// <summary>
    /// Called only after refCnt showed the oref is tracked, so the table entry exists. A collected
    /// proxy is rebuilt and stored into the same WeakReference, keeping the existing count.
    /// </summary>
    private ICacheObject GetProxyObj(long oref, String srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
    {
      WeakReference objWeakRef = (WeakReference)proxies[oref];
      if (objWeakRef.IsAlive)
      {
        return (ICacheObject)objWeakRef.Target;
      }
      else
      {
        ICacheObject obj = CreateProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
        objWeakRef.Target = obj;
        return obj;
      }
    }

    /// <summary>
    /// Returns null for orefs that are unknown or whose proxy has been collected.
    /// </summary>
    internal ICacheObject GetProxyObj(long oref)
    {
      WeakReference objWeakRef = (WeakReference)proxies[oref];
      if (objWeakRef != null && objWeakRef.IsAlive) { 
        return (ICacheObject)objWeakRef.Target;
      } else {
        return null;
      }
    }

    /// <summary>
    /// The oref must already be tracked; unboxing a missing count throws.
    /// </summary>
    internal void AddRef(ICacheObject obj)
    {
      int count = (int)(refCnt[obj.Oref]);
      refCnt[obj.Oref] = ++count;
    }

    internal int GetRefCount(long oref)
    {
      return (int)refCnt[oref];
    }

    /// <summary>
    /// Returns null for oref &lt;= 0 or a null class name. A known oref gets its count incremented
    /// and its existing or rebuilt proxy returned; a new one gets a fresh proxy registered with
    /// count 1. For example, receiving oref 42 twice yields one proxy with count 2.
    /// </summary>
    internal ICacheObject AddProxyObj(long oref, String srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
    {
      if (oref <= 0 || srvClassName == null) 
      {
        return null;
      }
      if (refCnt[oref] != null) 
      {
        // it is an existing object
        int count = (int)(refCnt[oref]);
        refCnt[oref] = ++count;
        return GetProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
      }
      else  
      {
        // it is a new object
        ICacheObject obj = CreateProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
        AddProxyObj(obj);
        return obj;
      }
    }
    
    /// <summary>
    /// Registers the proxy with count 1, replacing any existing entry for the oref. Generated-class
    /// CacheObjects whose runtime definition is not loaded yet are queued for
    /// GetRuntimeClassesDefs.
    /// </summary>
    internal void AddProxyObj(ICacheObject obj) 
    {
      if (obj.Oref <= 0 || obj.ClassName.Length == 0) 
      {
        return;
      }
      proxies[obj.Oref] = new System.WeakReference(obj);
      refCnt[obj.Oref] = 1;
      if (obj is CacheObject && obj.IsClassGenerated && GetGenRuntimeClassDef(obj.ClassName) == null)
      {
        CacheObject cObj = obj as CacheObject;
        missingGenRuntimeClassDefs.Add(cObj);
      }

    }

    /// <summary>
    /// Prefers the client name supplied by the server, otherwise computes one from AppNamespace.
    /// The name is looked up in GeneratedAssembly, which must be set; Assembly.GetType returns null
    /// when no such type exists.
    /// </summary>
    internal Type calcGeneratedProxyType(String srvClassName)
    {
      String clientClassName;
      if (classClientNames != null && classClientNames.ContainsKey(srvClassName)) {
        clientClassName = (String)classClientNames[srvClassName];
      } else {
        clientClassName = CodeDOMGenerator.GetClientName(AppNamespace, srvClassName, ClientNameKind.CLIENT_CLASS_NAME);
      }
      return GeneratedAssembly.GetType(clientClassName);
    }

    /// <summary>
    /// Chooses the proxy class. DynamicMode or a missing generated assembly gives CacheObject. A
    /// clientType deriving from CacheListOfObjects or CacheArrayOfObjects is instantiated directly.
    /// tObject tries the registered type, then CodeDOMGenerator's special object, then the
    /// generated type, then clientType, and throws if none is found. Collection kinds pick the
    /// typed list or array, tRelationship gives CacheRelationshipObject, and anything else gives
    /// CacheObject. Every path ends with Init.
    /// </summary>
    private ICacheObject CreateProxyObj(long oref, String srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
    {
      ICacheObject obj = null;
      if (DynamicMode) {
        obj = new CacheObject();
        obj.Init(this, oref, srvClassName);
        return obj;
      }
      if (GeneratedAssembly == null)
      {
        obj = new CacheObject();
      } else {
        if (clientType != null && 
           (clientType.IsSubclassOf(typeof(CacheListOfObjects)) ||
            clientType.IsSubclassOf(typeof(CacheArrayOfObjects)))) 
        {
          obj = (ICacheObject)Activator.CreateInstance(clientType);
        } else if (objTypeId == ClientObjTypeId.tObject) {
          Type cppProxyClassType = (Type)proxyTypes[srvClassName];
          if (cppProxyClassType == null) {
            obj = CodeDOMGenerator.CreateClientObjectSpecial(srvClassName);
            if (obj == null) {
              cppProxyClassType = calcGeneratedProxyType(srvClassName);
            }
          }
          if (obj == null) {
            if (cppProxyClassType == null) {
              cppProxyClassType = clientType;
            }
            if (cppProxyClassType != null) {
              obj = (ICacheObject)Activator.CreateInstance(cppProxyClassType);
            } else {
              String exceptionMessage = "Cannot instantiate a proxy class for " + srvClassName;
              exceptionMessage += ". Please check that you generated the proxy class and that the Application namespace is configured correctly.";
              throw new CacheObjException(exceptionMessage);
            }
          }
        } else if (objTypeId == ClientObjTypeId.tListOfDT) {
          obj = CreateListOfDT(colnTypeId);
		    } else if (objTypeId == ClientObjTypeId.tListOfObj) {
			    obj = new CacheListOfObjects();
			  } else if (objTypeId == ClientObjTypeId.tArrayOfDT) {
			    obj = CreateArrayOfDT(colnTypeId);
			  } else if (objTypeId == ClientObjTypeId.tArrayOfObj) {
			    obj = new CacheArrayOfObjects();
        } else if (objTypeId == ClientObjTypeId.tRelationship) {
          obj = new CacheRelationshipObject();
        } else {
          obj = new CacheObject();
        }
      }
      obj.Init(this, oref, srvClassName);
      return obj;
    }    
	
    /// <summary>
    /// Maps the element kind to a typed list, for example tInt to CacheListOfIntegers; unlisted
    /// kinds fall back to a list of strings.
    /// </summary>
    internal ICacheObject CreateListOfDT(ClientTypeId colnTypeId)
    {
		  switch(colnTypeId)
		  {
		    case ClientTypeId.tInt:
		      return new CacheListOfIntegers();
		    case ClientTypeId.tDouble:
		      return new CacheListOfDoubles();
		    case ClientTypeId.tBinary:
		      return new CacheListOfBinaries();
		    case ClientTypeId.tString:
		      return new CacheListOfStrings();
		    case ClientTypeId.tTime:
		      return new CacheListOfTimes();
		    case ClientTypeId.tDate:
		      return new CacheListOfDates();
		    case ClientTypeId.tMVDate:
		      return new CacheListOfMVDates();
		    case ClientTypeId.tTimeStamp:
		      return new CacheListOfDateTimes();
		    case ClientTypeId.tBool:
		      return new CacheListOfBooleans();
		    case ClientTypeId.tCurrency:
		      return new CacheListOfCurrency();
        case ClientTypeId.tDecimal:
		      return new CacheListOfDecimals();
        case ClientTypeId.tList:
          return new CacheListOfSysLists();
		    default:
		      return new CacheListOfStrings();
		  }
    }

    /// <summary>
    /// Same mapping as CreateListOfDT but for array collections, again falling back to strings.
    /// </summary>
    internal ICacheObject CreateArrayOfDT(ClientTypeId colnTypeId)
    {
		  switch(colnTypeId)
		  {
		    case ClientTypeId.tInt:
		      return new CacheArrayOfIntegers();
		    case ClientTypeId.tDouble:
		      return new CacheArrayOfDoubles();
		    case ClientTypeId.tBinary:
		      return new CacheArrayOfBinaries();
		    case ClientTypeId.tString:
		      return new CacheArrayOfStrings();
		    case ClientTypeId.tTime:
		      return new CacheArrayOfTimes();
		    case ClientTypeId.tDate:
		      return new CacheArrayOfDates();
		    case ClientTypeId.tMVDate:
		      return new CacheArrayOfMVDates();
		    case ClientTypeId.tTimeStamp:
		      return new CacheArrayOfDateTimes();
		    case ClientTypeId.tBool:
		      return new CacheArrayOfBooleans();
		    case ClientTypeId.tCurrency:
		      return new CacheArrayOfCurrency();
        case ClientTypeId.tDecimal:
          return new CacheArrayOfDecimals();
        case ClientTypeId.tList:
          return new CacheArrayOfSysLists();
		    default:
		      return new CacheArrayOfStrings();
		  }
    }

    /// <summary>
    /// A count of 1 removes the oref from both tables and returns 0; otherwise the count is
    /// decremented and returned. The oref must be tracked.
    /// </summary>
    private int DecRefCnt(ICacheObject obj)
    {
      object objref = refCnt[obj.Oref];

      if ((int)objref == 1)
      {
        RemoveOref(obj.Oref);
        return 0;
      }
      else {
        int cnt = (int)objref - 1;
        refCnt[obj.Oref] = cnt;
        return cnt;
      }
    }

    private void RemoveOref(long oref)
    {
      refCnt.Remove(oref);
      proxies.Remove(oref);
    }

    /// <summary>
    /// The server object is closed only when the last counted reference is released; otherwise the
    /// remaining count is returned and nothing is sent.
    /// </summary>
    internal int CloseProxyObj(ICacheObject obj, Boolean useCache)
    {
      int rc = DecRefCnt(obj);
      if (rc > 0) {
        return rc;
      }
      CloseSrvObj(obj.Oref, useCache);
      return rc;
    }

    /// <summary>
    /// Removes the entries whatever the count is, since no proxy for the oref can be reached any
    /// more.
    /// </summary>
    private void CloseUnreachableObj(long oref, Boolean useCache)
    {
      RemoveOref(oref);
      CloseSrvObj(oref, useCache);
    }

    /// <summary>
    /// With the shared cache the close is queued. When useCache is false, a SYNC message carrying
    /// the common cache data is sent at once. Without a cache and with useCache true, nothing is
    /// sent.
    /// </summary>
    private void CloseSrvObj(long oref, Boolean useCache)
    {
      if (cache != null) 
      {
        cache.EnqueueClose(oref);
      }
      if (!useCache)
      {
        MsgSync();
      }
    }

    /// <summary>
    /// Snapshots under the lock, because closing changes proxies and a Hashtable cannot be changed
    /// while it is enumerated. Live proxies are closed repeatedly while they report IsConnected, so
    /// several counted references are all released. Collected ones get queued server closes, and
    /// both tables are cleared at the end.
    /// </summary>
    public void CloseAllObjects() 
    {
      this.ExceptionIfNotOpen();

      lock (this) 
      {
        ArrayList refs = new ArrayList(proxies.Count);
        long[] orefs = new long[proxies.Count];
        int cnt = 0;
        foreach(DictionaryEntry entry in proxies)
        {
          WeakReference objWeakRef = (WeakReference)entry.Value;
          if (objWeakRef.IsAlive)
          {
            refs.Add(objWeakRef.Target);
          }
          else
          {
            orefs[cnt] = (long)entry.Key;
            cnt++;
          }
        }
        foreach(ICacheObject obj in refs) 
        {
          if (obj != null) 
          {
            while (obj.IsConnected) 
            {
              obj.Close();
            }
          }
        }
        for (int i = 0; i < cnt; i++) 
        {
          CloseSrvObj(orefs[i], true);
        }
        ResetProxyObjects();
      }
    }

    /// <summary>
    /// Returns only proxies whose weak reference is still alive at the time of the snapshot.
    /// </summary>
    public List<ICacheObject> GetAllOpenObjects()
    {
      this.ExceptionIfNotOpen();

      List<ICacheObject> refs = new List<ICacheObject>();
      lock (this)
      {
        foreach (DictionaryEntry entry in proxies)
        {
          WeakReference objWeakRef = (WeakReference)entry.Value;
          if (objWeakRef.IsAlive)
          {
            refs.Add(objWeakRef.Target as ICacheObject);
          }
        }
      }
      return refs;
    }
    
    /// <summary>
    /// Uses two passes over one snapshot: first every flag is cleared, then each modified object
    /// marks its owners. This way a flag set for one object cannot be cleared again by a later
    /// object's reset. Collected entries appear as null and are skipped.
    /// </summary>
    public void RecalcIsDescendantModified()
    {
      lock (this)
      {
        this.ExceptionIfNotOpen();

        ArrayList refs = new ArrayList(proxies.Count);

        //by now, no user changed such properties to objects,
        //so we can get a snapshot.
        foreach (DictionaryEntry entry in proxies)
        {
          WeakReference objWeakRef = (WeakReference)entry.Value;
          refs.Add(objWeakRef.Target);
        }

        foreach (ICacheObject obj in refs)
        {
          if (obj != null)
          {
            obj.IsDescendantModified = false;
          }
        }
        foreach (ICacheObject obj in refs)
        {
          if (obj != null)
          {
            if (obj.IsModified)
            {
              obj.MarkPropertyOwnersDescendantModified();
            }
          }
        }
      }
    }
    
    /// <summary>
    /// Collects the dead orefs first and closes them afterward, because CloseUnreachableObj removes
    /// entries from proxies, which is not allowed during enumeration.
    /// </summary>
    public void CloseAllUnreachableObjects()
    {
      lock (this) 
      {
        this.ExceptionIfNotOpen();

        long[] orefs = new long[proxies.Count];
        int cnt = 0;
        foreach(DictionaryEntry entry in proxies)
        {
          WeakReference objWeakRef = (WeakReference)entry.Value;
          if (!objWeakRef.IsAlive)
          {
            orefs[cnt] = (long)entry.Key;
            cnt++;
          }
        }
        for (int i = 0; i < cnt; i++) 
        {
          CloseUnreachableObj(orefs[i], true);
        }
      }
    }

    /// <summary>
    /// Writes, in order: the return type id (or -1 when there is no return value), the argument
    /// count, a type id and value for each argument, the by-reference count, and the 1-based
    /// positions of by-reference arguments. For arguments (a, ref b, ref c) it sends count 2 with
    /// positions 2 and 3, and s.ByRef keeps 1 and 2 for GetMtdResults.
    /// </summary>
    private void PutMtdSignature(CacheMethodSignature s) 
    {
      //returnValueType
      if (s.ReturnValue == null) {
        writer.PutNext(-1L);
      } else {
        writer.PutNext((long)s.ReturnValue.TypeId);
      }
      // number of args
      writer.PutNext((long)(s.Arguments.Count));
      int i = 0;
      s.ByRefCount = 0;
      foreach(CacheArgument arg in s.Arguments)
      {
        // type id
        writer.PutNext((long)arg.TypeId);

        // send the arg
        arg.PutNext(writer);

        // check for byref argument
        if (arg.ByRef) {
          s.ByRef[s.ByRefCount] = i;
          s.ByRefCount++;
        }
        i++;
      }

      // send the byrefCount
      writer.PutNext((long)(s.ByRefCount));

      i = 0;
      while(i < s.ByRefCount) {
        writer.PutNext((long)(s.ByRef[i] + 1));
        i++;
      }
    }

    /// <summary>
    /// Reads the by-reference values in the order PutMtdSignature recorded, then the return value;
    /// this must match the order the server writes them.
    /// </summary>
    private void GetMtdResults(CacheMethodSignature s) 
    {
      for (int i = 0; i < s.ByRefCount; i++)
      {
        CacheArgument arg = (CacheArgument)s.Arguments[s.ByRef[i]];
        arg.GetNext(reader);
      }
      if (s.ReturnValue != null) 
      {
        s.ReturnValue.GetNext(reader);
      }
    }

    /// <summary>
    /// Before the result of a call, the server may send output blocks; each block is handled until
    /// an ENDOBJ byte ends them. For newer servers a block is a part count followed by parts that
    /// are joined, so parts "ab" and "cd" give "abcd".
    /// </summary>
    private void GetSrvOutput()
    {
      while (input.ReadByte() != (long)TypeId.ENDOBJ) 
      {
        input.PutByteBack();
        String output;
        if (BindSrvVersion < srvOutputBranch3)
        {
          reader.GetNext(out output);
        } else {
          int numParts;
          reader.GetNextNotNull(out numParts);
          srvOutput.Length = 0;
          for (int i = 0; i < numParts; ++i)
          {
            reader.GetNext(out output);
            if (output != null)
              srvOutput.Append(output);
          }
        }
        output = srvOutput.ToString();
        // On nested-capable exchanges each output block comes with cache data and must be answered
        // with QUIT_CUR_LEVEL before the server continues.
        if (BindSrvVersion < optionalNestedCalls || AllowNestedCalls) {
          if (cache != null) 
          {
            cache.GetNext(reader);
          }
        }
        // Exceptions from the user's delegate are swallowed and reported on stderr, so the message
        // exchange continues in step with the server.
        try
        {
          if (output != null)
            OutputRedirectionDelegate(output);
        }
        catch (Exception) 
        {
          System.Console.Error.WriteLine("uncaught exception during output redirection");
        }
        if (BindSrvVersion < optionalNestedCalls || AllowNestedCalls) 
        {
          SetMsg(QUIT_CUR_LEVEL);
          SendMsg();
        }
      }
    }

    /// <summary>
    /// Reads the requested length and time, either of which may be null, asks the input delegate
    /// for text, and sends it back with a flush but without reading a reply.
    /// </summary>
    public void GetAndSendRedirectedInput()
    {
      long? len;     
      long? time;     
      reader.GetNext(out len);
      reader.GetNext(out time);
      String msg = InputRedirectionDelegate(len, time);
      writer.PutNext(msg);
      output.Flush();
    }

    /// <summary>
    /// Sends four fields: the client version, a caching flag of 1 or 0, and two false flags. It
    /// also records the caching mode, so InitBindSvr can later detect that a reopened session needs
    /// a restart.
    /// </summary>
    private void PutInitServerData()
    {
      // writer send initial server data
      writer.PutNext(clientVersion);
      writer.PutNext(cache == null ? (long)0 : (long)1); //use_cmn_structs
      writer.PutNext(false); // use_string_streams
      writer.PutNext(false); // redirect_console
      device.ConnectionInfo.useObjBindCaching = (cache != null);
    }

    /// <summary>
    /// Reply fields come in a fixed order: support flag, protocol level, two skipped values, server
    /// version text, one skipped value, and job number. The job number must equal the one of the
    /// ADO connection, or the session is rejected.
    /// </summary>
    private void MsgStart() 
    {
      SetMsg(INIT_DB_MSG);
      PutInitServerData();
      SendMsg();

      // reader receive reply
      // send back the supported level, server version and server zv
      bool isBindSrvVersionSupported;
      reader.GetNextNotNull(out isBindSrvVersionSupported);
      if (!isBindSrvVersionSupported) {
        throw new CacheUserErrorException("The server does not support this client. Please upgrade the client to a newer version.");
      }
      reader.GetNextNotNull(out device.ConnectionInfo.objBindProtocol);
      reader.SkipNext();
      reader.SkipNext();
      reader.GetNextNotNull(out device.ConnectionInfo.zv);
      reader.SkipNext();

      long jNumber;
      reader.GetNextNotNull(out jNumber);
      if (jNumber != CacheJobNumber) {
        throw new CacheInternalException("Mismatch in client and server job number");
      }

      // the server might add some fields at the end of the initial reply in future releases

      if (!input.EOF) {// there are more param

        // Optional extras come as a count, then name/value pairs. The two recognized names set
        // supportMsgReset and supportMsgOpenAllObjects; unknown values are skipped so the stream
        // stays in step.
        int numExtraParams;
        reader.GetNextNotNull(out numExtraParams);
        for (int i = 0; i < numExtraParams; i++) {
          String param;
          reader.GetNextNotNull(out param);
          switch (param) {
            case "IYB638":
              reader.GetNextNotNull(out ConnectionInfo.supportMsgReset);
              break;
            case "IYB647":
              reader.GetNextNotNull(out ConnectionInfo.supportMsgOpenAllObjects);
              break;
            default:
              reader.SkipNext();
              break;
          }
        }
      }
    }

    private void MsgStop() 
    {
      MsgStop(false);
    }

    /// <summary>
    /// Ends the binding session. With LocalAccessAtDisconnect, errors are ignored, and three zero
    /// longs are written instead of the live cache block when a cache exists. Server errors are
    /// printed to stderr, never thrown, and both error slots are read into srvErr.
    /// </summary>
    private void MsgStop(Boolean ignoreErrors) 
    {
      if (LocalAccessAtDisconnect)
      {
        ignoreErrors = true;
      }
      SetMsg(DESTROY_DB_MSG);
      if (LocalAccessAtDisconnect)
      {
        if (cache != null)
        {
          writer.PutNext(0L);
          writer.PutNext(0L);
          writer.PutNext(0L);
        }
      }
      else
        PutCommon();
      SendMsg();

      // reader receive serr_s
      GetNext(srvErr);
      if (!ignoreErrors && srvErr.Code != 0) {
        System.Console.Error.WriteLine("Cache' error: " +  srvErr.Message);
      }

      // reader receive refCntErr
      GetNext(srvErr);
      if (!ignoreErrors && srvErr.Code != 0) {
        System.Console.Error.WriteLine("Cache' error: " +  srvErr.Message);
      }  
    }

    /// <summary>
    /// Sends the reset request with the common block and fresh init data, and reads no reply
    /// (SendMsg(false)).
    /// </summary>
    private void MsgReset()
    {
      SetMsg(RESET_DB_MSG);
      writer.PutNext((long)1); //just reset
      writer.PutNext((long)0); //xstart not used
      if (LocalAccessAtDisconnect)
      {
        if (cache != null)
        {
          writer.PutNext(0L);
          writer.PutNext(0L);
          writer.PutNext(0L);
        }
      }
      else
        PutCommon();
      PutInitServerData();
      SendMsg(false);
    }

    /// <summary>
    /// Asks the server for the message text of an error code; the result may be null.
    /// </summary>
    public String MsgGetSrvError(int errCode) 
    {
      SetMsg(SRV_ERR_MSG);
      writer.PutNext((long)errCode);
      SendMsg();

      String msg;
      reader.GetNext(out msg);
      return msg;
    }

    /// <summary>
    /// Sends the status bytes followed by an empty element, then reads the error slot, the code and
    /// the message.
    /// </summary>
    internal void MsgGetStatusInfo(byte[] data, out String code, out String message)
    {
      SetMsg(STATUS_MSG);
      writer.PutNext(data);
      writer.PutNext();
      SendMsg();

      GetNext(srvErr);  
      reader.GetNext(out code);
      reader.GetNext(out message);
    }

    /// <summary>
    /// Reads object descriptors until a null or empty one. Each oref is recorded as swizzled
    /// without a reference count. When its class has no runtime definition yet, a client instance
    /// is built and queued for metadata; this instance is not added to proxies.
    /// </summary>
    private void GetOrefsForObjPropertyPaths()
    {
      while (true)
      {
        String oDescr;
        long oref = -1;
        String srvClassName = null;
        reader.GetNext(out oDescr);
        if (oDescr == null || oDescr == "")
          break;
        CacheObject.ParseObjDescr(oDescr, out oref, out srvClassName);
        manuallySwizzledOrefs.Add(oref);
        //no AddRef() here, otherwise it causes the object to get closed
        if (GetGenRuntimeClassDef(srvClassName) == null)
        {
          Type clientType = proxyTypes[srvClassName] as Type;
          if (clientType == null)
            clientType = calcGeneratedProxyType(srvClassName);
          if (clientType != null)
          {
            Object obj = Activator.CreateInstance(clientType);
            if (obj is CacheObject)
            {
              CacheObject cacheObj = obj as CacheObject;  
              cacheObj.Init(this, oref, srvClassName);

              //dyn or new-dispatch objects, remember it in case runtime metainfo 
              //for it is missing
              missingGenRuntimeClassDefs.Add(cacheObj);
            }
          }
        }
      }
    }

    /// <summary>
    /// Walks a dot-separated path by reflection, marking each step swizzled before reading the
    /// property, and stops at a null value. For "Home.City", Home is marked and read from obj, then
    /// City is marked and read from that value.
    /// </summary>
    private void AccessPropertyPath(CacheObject obj, String propertyPath)
    {
      char[] separators = { '.' };
      String[] properties = propertyPath.Split(separators);
      Object currObj = obj;
      for (int iProp = 0; iProp < properties.Length; iProp++)
      {
        if (currObj == null)
          break;
        (currObj as CacheObject).MarkPropertySwizzled(properties[iProp]);
        currObj = currObj.GetType().GetProperty(properties[iProp]).GetValue(currObj, null);
      }
    }

    /// <summary>
    /// String ids use OPENID_OBJ_MSG and also send the class name; other ids such as byte arrays
    /// use OPEN_OBJ_MSG without it. Newer servers also get the list marker, the paths and an empty
    /// terminator.
    /// </summary>
    private ICacheObject MsgOpenObj(String srvClassName, Object _id, int concurrency, int timeout, Type clientType, 
      System.Collections.IEnumerable propertyPaths, out CacheStatus status) 
    {
      status = new CacheStatus(this);
      // send OPEN_OBJ messages to the binding server
      if (_id is string) {
        SetMsg(OPENID_OBJ_MSG);
      } else {
        SetMsg(OPEN_OBJ_MSG);
      }
      PutCommon();
      if (_id is string) {
        writer.PutNext(srvClassName);
      }
      writer.PutNext(_id);
      writer.PutNext(concurrency);
      writer.PutNext(timeout);
      //to be later usable by COM and ADO .NET, get rid of System.Data
      if (BindSrvVersion >= propertyPathsBranch) { 
        writer.PutNext(openObjPropertyPathsSimpleList);
        if (propertyPaths != null)
        {
          IEnumerator enumerator = propertyPaths.GetEnumerator();
          while (enumerator.MoveNext())
            writer.PutNext(enumerator.Current);
        }
        writer.PutNext();
      }
      SendMsg();

      // The path orefs arrive before the common block, so they must be read first.
      if (BindSrvVersion >= propertyPathsBranch) {
        GetOrefsForObjPropertyPaths();
      }
      GetCommon();

      SetOpenObjStatus(status);

      // The object is read even when the open failed and is returned as it is, alongside the
      // failed status.
      ICacheObject obj = CacheObject.GetNext(this, cmnResReader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, clientType);

      if (!status.IsOK) {
        return obj;
      }

      // The path walk needs runtime class definitions, so they are loaded first, and the
      // swizzled-oref list is cleared once the walk is done.
      if (BindSrvVersion >= propertyPathsBranch && propertyPaths != null) 
      {
        GetRuntimeClassesDefs();
        CacheObject cacheObj = obj as CacheObject;
        if (cacheObj.IsClassGenerated) {
          foreach(String propertyPath in propertyPaths)
          {
            AccessPropertyPath(cacheObj, propertyPath);
          }
        }
        manuallySwizzledOrefs.Clear();
      }

      return obj;
    } 

    /// <summary>
    /// For OPEN_OBJ_ERR, the error data holds a status: it is copied into streamElem, its dimension
    /// is read and dropped, and the status is parsed. Any other code means success, because
    /// GetCommon has already thrown for real errors.
    /// </summary>
    private void SetOpenObjStatus(CacheStatus status)
    {
      if (srvErr.Code == (long)SrvErrorType.OPEN_OBJ_ERR)
      {
        // cache error data container; the server was able to return back both status and  buffer;
        streamElem.CopyFrom(srvErr.Data);
        // reader get the dimm of the status
        long sDimm;
        streamElemReader.GetNextNotNull(out sDimm);

        // reader obtains the buffer data
        status.GetNext(streamElemReader);
      }
      else 
      {// openObj was executed succesfully
        status.SetOK();
      }
    }

    private void MsgDecRefCnt(long oref) 
    {
      SetMsg(DEC_OBJ_REF_CNT_MSG);

      // send the object definition
      writer.PutNext(oref);
      SendMsg();

      GetNext(srvErr);
      if (srvErr.Code != 0) {
        throw new CacheObjException(srvErr.Message);
      }
    }

    /// <summary>
    /// Only the first argument of the signature is sent, as a type id followed by the value.
    /// Collections changed on the server are then resynchronized.
    /// </summary>
    private void MsgSetProperty(long oref, String propName, CacheMethodSignature s)
    {
      SetMsg(SET_PROP_MSG);
      PutCommon();
      writer.PutNext(oref);
      writer.PutNext(propName);
      CacheArgument arg = (CacheArgument)s.Arguments[0];
      writer.PutNext((long)arg.TypeId);
      arg.PutNext(writer);
      SendMsg();

      GetCommon();

      UpdateChangedObjects(oref, s.internalCall);
    }

    /// <summary>
    /// The requested return type goes out with the request; the value is read after the common
    /// block.
    /// </summary>
    private void MsgGetProperty(long oref, String propName, CacheMethodSignature s) 
    {
      SetMsg(GET_PROP_MSG);
      PutCommon();
      writer.PutNext(oref);
      writer.PutNext(propName);
      writer.PutNext((long)s.ReturnValue.TypeId);
      SendMsg();

      GetCommon();

      s.ReturnValue.GetNext(reader);

      UpdateChangedObjects(oref, s.internalCall);
    }

    /// <summary>
    /// A null return value makes the call a procedure, otherwise a function. Class methods use oref
    /// -1. The reply is read as output blocks, exception info and common block, then by-reference
    /// values and return value. runMtdLevel is restored even when this throws.
    /// </summary>
    private void MsgRunMethod(long oref, String clsName, String mtdName, CacheMethodSignature s) 
    {
      try
      {
        this.runMtdLevel++;
        SetMsg((s.ReturnValue == null) ? RUN_PROC_MSG : RUN_FUNC_MSG);
        PutCommon();
        writer.PutNext(oref);
        writer.PutNext(clsName);
        writer.PutNext(mtdName);
        PutMtdSignature(s);

        if (BindSrvVersion >= optionalNestedCalls) {
          writer.PutNext(this.AllowNestedCalls);
        }

        SendMsg();

        GetSrvOutput();

        GetMtdCommon();

        GetMtdResults(s);

        UpdateChangedObjects(oref, s.internalCall);
      }
      finally
      {
        this.runMtdLevel--;
      }
    }

    /// <summary>
    /// Exception info precedes the common block in the stream, so it is read first but thrown only
    /// after GetCommon; an error raised by GetCommon therefore takes precedence.
    /// </summary>
    private void GetMtdCommon()
    {
      CacheUserMethodException ex = null;
      if (BindSrvVersion >= mtdExceptions)
      {
        int exType;
        reader.GetNextNotNull(out exType);
        if (exType != 0)
        {
            CacheUserMethodExceptionInfo exInfo = new CacheUserMethodExceptionInfo(reader, exType);
            ex = new CacheUserMethodException(this, exInfo);    
        }
      }
      GetCommon();
      if (ex != null) {
        throw ex;
      }
    }

    /// <summary>
    /// Empty username or password is sent as null. The reply is a count followed by that many
    /// namespace names.
    /// </summary>
    private String[] MsgGetNamespaces(String username, String password) 
    {
      SetMsg(GET_NAMESPACES_MSG);
      if (username == "") 
      {
        username = null;
      }
      if (password == "") 
      {
        password = null;
      }
      writer.PutNext(username);
      writer.PutNext(password);
      SendMsg();

      int count;
      reader.GetNextNotNull(out count);
      String[] namespaces = new String[count];
      for (int i = 0; i < count; i++) 
      {
        reader.GetNext(out namespaces[i]);
      }
      return namespaces;
    }

    /// <summary>
    /// An otherwise empty request with the common blocks; it pushes queued cache data and surfaces
    /// pending server errors.
    /// </summary>
    private void MsgSync() 
    {
      SetMsg(SYNC_MSG);
      PutCommon();
      SendMsg();

      GetCommon();
    }

    /// <summary>
    /// Only LEVEL reads the level from the common result; every other command reports -1.
    /// </summary>
    private void MsgTransaction(TransactionKind cmdId, out int tlevel) 
    {
      SetMsg(TRANS_MSG);
      PutCommon();
      writer.PutNext((long)cmdId);
      SendMsg();

      GetCommon();

      if (cmdId == TransactionKind.LEVEL) {
        long? tlevelN;
        cmnResReader.GetNext(out tlevelN);
        tlevel = (int)tlevelN;
      } else {
        tlevel = -1;
      }
    }

    /// <summary>
    /// The reply is read by SendMsg but not parsed; the next SetMsg discards it.
    /// </summary>
    private void MsgSetQueryRuntimeMode(QueryRuntimeMode mode) 
    {
      SetMsg(QUERY_RUNTIME_MODE_MSG);
      writer.PutNext((long)mode);
      SendMsg();
    }

    /// <summary>
    /// Returns the reader positioned at the raw reply for the collection to parse; no common block
    /// is read here.
    /// </summary>
    internal MsgReader MsgInitCollection(CacheCollection coln)
    {
      SetMsg(coln.InitMessage);
      writer.PutNext(coln.Oref);
      SendMsg();
      return reader; 
    }

    /// <summary>
    /// Requests Count elements starting at position 1. Newer servers send an oref and class name
    /// for every element; pairs for elements that need no initialization are still read and skipped
    /// to keep the position.
    /// </summary>
    internal MsgReader MsgGetListOfObjectsElements(CacheListOfObjects coln)
    {
      // send GET_LIST_OF_OBJECTS_ELEMS messages to the binding server
      SetMsg(GET_LIST_OF_OBJECTS_ELEMS_MSG);
      PutCommon();
      writer.PutNext(coln.Oref);
      writer.PutNext(1); //range = 1
      writer.PutNext(coln.Count); 
      SendMsg();

      //class names have been added
      if (BindSrvVersion >= colnMsgBranch)
      {
        for (int i = 0; i < coln.Count; i++)
        {
          if (coln.ShouldInitColnElem(i))
          {
            long? orefVal;
            reader.GetNext(out orefVal);
            String srvClassName;
            reader.GetNext(out srvClassName);
            //in case not initialized by server and we are referring
            //to a dynamic subclass
            coln.InitColnElem(i, orefVal, srvClassName);
          }
          else
          {
            reader.SkipNext();
            reader.SkipNext();
          }
        }
      }
      GetCommon();
      return cmnResReader; 
    }

    /// <summary>
    /// Unlike the list request, the count goes before the range. Every element's key is always
    /// read, and its oref/class pair is read or skipped depending on the key.
    /// </summary>
    internal MsgReader MsgGetArrayOfObjectsElements(CacheArrayOfObjects coln)
    {
      // send GET_ARRAY_OF_OBJECTS_ELEMS messages to the binding server
      SetMsg(GET_ARRAY_OF_OBJECTS_ELEMS_MSG);
      PutCommon();
      writer.PutNext(coln.Oref);
      //user in BindSrv to decide what else its doing, if a first access or continuing
      writer.PutNext((string)null);
      writer.PutNext(coln.Count); 
      writer.PutNext(1); //range = 1
      SendMsg();

      //class names have been added
      if (BindSrvVersion >= colnMsgBranch)
      {
        for (int i = 0; i < coln.Count; i++)
        {
          String key;
          reader.GetNext(out key);
          if (coln.ShouldInitColnElem(key))
          {
            long? orefVal;
            reader.GetNext(out orefVal);
            String srvClassName;
            reader.GetNext(out srvClassName);
            //in case not initialized by server and we are referring
            //to a dynamic subclass
            coln.InitColnElem(key, orefVal, srvClassName);
          }
          else
          {
            reader.SkipNext();
            reader.SkipNext();
          }
        }
      }
      GetCommon();
      return cmnResReader; 
    }

    /// <summary>
    /// Needs the capability flag from MsgStart; the kind value is sent only to servers at
    /// propertyPathsColnBranch or later. The list reads its elements from the reply before the
    /// common block.
    /// </summary>
    internal void MsgOpenAllObjects(CacheListOfObjects coln)
    {
      if (!ConnectionInfo.supportMsgOpenAllObjects)
      {
        throw new NotSupportedException("The server does not support recursive OpenAllObjects");
      }
      // send OPEN_ALL_OBJECTS messages to the binding server
      SetMsg(OPEN_ALL_OBJECTS);
      PutCommon();
      writer.PutNext(coln.Oref);
      if (BindSrvVersion >= propertyPathsColnBranch)
      {  
        writer.PutNext((int)OpenAllObjectsMessageKind.OPEN_ALL_OBJECTS_LIST_RECURSIVE);
      }
      SendMsg();

      coln.GetAllObjects(reader);

      GetCommon();
    }

    /// <summary>
    /// For each class it sends the name, its paths, then an empty terminator, and one more
    /// terminator ends the map. {"A": ["x", "y.z"]} goes out as "A", "x", "y.z", end, end.
    /// </summary>
    private void SendColnPropertyPaths(Dictionary<String, System.Collections.IEnumerable> propertyPaths)
    {
      foreach(String clsName in propertyPaths.Keys)
      {
        System.Collections.IEnumerable clsPaths = propertyPaths[clsName];
        writer.PutNext(clsName);
        foreach(String path in clsPaths)
        {
          writer.PutNext(path);
        }
        writer.PutNext();
      }
      writer.PutNext();
    }

    /// <summary>
    /// The reply is a count, then that many objects, then the path orefs, then the common block.
    /// Runtime definitions are loaded before the paths are walked, and the swizzled list is cleared
    /// afterward.
    /// </summary>
    internal void MsgOpenAllObjects(ICacheObject coln, Dictionary<String, System.Collections.IEnumerable> propertyPaths,
      out List<ICacheObject> colnObjects)
    {
      if (BindSrvVersion < propertyPathsColnBranch)
      {
        throw new NotSupportedException("The server does not support OpenAllObjects with property paths.");
      }
      SetMsg(OPEN_ALL_OBJECTS);
      PutCommon();
      writer.PutNext(coln.Oref);
      writer.PutNext((int)OpenAllObjectsMessageKind.OPEN_ALL_OBJECTS_LIST_WITH_PROPERTY_PATHS);
      SendColnPropertyPaths(propertyPaths);
      SendMsg();

      int size;
      reader.GetNextNotNull(out size);
      colnObjects = new List<ICacheObject>(size);
      //for the elem refCnt requirements, elems are processed by CacheObject.GetNext 
      for (int i = 0; i < size; i++) 
      {
        ICacheObject elem = CacheObject.GetNext(this, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
        colnObjects.Add(elem);
      }
      GetOrefsForObjPropertyPaths();
      GetCommon();

      GetRuntimeClassesDefs();

      MsgOpenAllObjectsAccessPropertyPaths(colnObjects, propertyPaths);

      manuallySwizzledOrefs.Clear();
    }

    /// <summary>
    /// Same exchange as the list form, but each object is preceded by its key and the results go
    /// into a dictionary.
    /// </summary>
    internal void MsgOpenAllObjects(ICacheObject coln, 
      Dictionary<String, System.Collections.IEnumerable> propertyPaths, 
      out Dictionary<String, ICacheObject> colnObjects)
    {
      if (BindSrvVersion < propertyPathsColnBranch)
      {
        throw new NotSupportedException("The server does not support OpenAllObjects with property paths.");
      }
      SetMsg(OPEN_ALL_OBJECTS);
      PutCommon();
      writer.PutNext(coln.Oref);
      writer.PutNext((int)OpenAllObjectsMessageKind.OPEN_ALL_OBJECTS_ARRAY_WITH_PROPERTY_PATHS);
      SendColnPropertyPaths(propertyPaths);
      SendMsg();

      int size;
      reader.GetNextNotNull(out size);
      colnObjects = new Dictionary<String, ICacheObject>(size);
      //for the elem refCnt requirements, elems are processed by CacheObject.GetNext 
      for (int i = 0; i < size; i++) 
      {
        String key;
        reader.GetNext(out key);
        ICacheObject elem = CacheObject.GetNext(this, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
        colnObjects.Add(key, elem);
      }
      GetOrefsForObjPropertyPaths();
      GetCommon();

      GetRuntimeClassesDefs();

      MsgOpenAllObjectsAccessPropertyPaths(colnObjects.Values, propertyPaths);

      manuallySwizzledOrefs.Clear();
    }

    /// <summary>
    /// A class's paths are walked for an object whose type equals, or derives from, the type
    /// registered for that class through AddClientTypeDescr.
    /// </summary>
    private void MsgOpenAllObjectsAccessPropertyPaths(System.Collections.IEnumerable colnObjects, 
      Dictionary<String, System.Collections.IEnumerable> propertyPaths)
    {
      foreach(ICacheObject obj in colnObjects)
      {
        if (obj is CacheObject)
        {
          CacheObject cObj = obj as CacheObject;
          //no dynamic attribute in .net
          foreach (String clsName in propertyPaths.Keys)
          {
            Type expectedClsType = proxyTypes[clsName] as Type;
            Type actualClsType = cObj.GetType();
            if (actualClsType.IsSubclassOf(expectedClsType) ||
              actualClsType == expectedClsType)
            {
              System.Collections.IEnumerable paths = propertyPaths[clsName];
              foreach (String propertyPath in paths)
              {
                AccessPropertyPath(cObj, propertyPath);             
              }
            }
          }
        }
      } 
    }

    /// <summary>
    /// Reads one object and, for list, array or relationship proxies, lets it read its own elements
    /// from the same reply.
    /// </summary>
    internal ICacheObject MsgOpenAllObjectsElem()
    {
      ICacheObject obj = CacheObject.GetNext(this, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
      if (obj is CacheListOfObjects)
      {
        (obj as CacheListOfObjects).GetAllObjects(reader);
      }
      else if (obj is CacheArrayOfObjects)
      {
        (obj as CacheArrayOfObjects).GetAllObjects(reader);
      }
      else if (obj is CacheRelationshipObject)
      {
        (obj as CacheRelationshipObject).GetAllObjects(reader);
      }
      return obj;
    }

    /// <summary>
    /// Reads the error and then the status; a server error wins over a failed status, and a null
    /// status counts as no failure.
    /// </summary>
    internal void GetErrorAndStatus()
    {
      GetNext(this.srvErr);
      CacheStatus status = CacheStatus.GetNext(this, this.reader);
      if (this.srvErr.Code != 0) {
        throw new CacheObjException(srvErr.Message);
      }
      if (status != null && !status.IsOK) {
        throw new CacheObjException(status.Message);
      }
    }

    /// <summary>
    /// Single-class metadata request used by servers below metaInfoBranch6; it leaves the reader at
    /// the class data.
    /// </summary>
    private void GetClassInfo(String clsName, MetaInfoKind kind)
    {
      SetMsg(CLASS_INFO_MSG);
      writer.PutNext((int)kind);
      writer.PutNext(clsName);
      SendMsg();

      GetErrorAndStatus();
    }

    /// <summary>
    /// Older servers answer a single-class request. Newer ones get a one-class list with
    /// "/norecursive" and "dyn", and at most one class definition may come back. If the list holds
    /// no class definitions, the result stays null and is still stored. Hashtable.Add would throw
    /// on a name already present, so GetDynClassDef checks first under the same lock.
    /// </summary>
    internal DynClassDef MsgGetDynClassDef(String clsName) 
    {
      DynClassDef classDef = null;
      if (BindSrvVersion < metaInfoBranch6) 
      {//no support for multiple class_list, genkind, and recursive requests.
        GetClassInfo(clsName, MetaInfoKind.META_INFO_LB); 
        classDef = new DynClassDef(clsName, this.reader, this);
      } else {
        SetMsg(CLASSES_INFO_MSG);
        writer.PutNext(1); //class_list_length
        writer.PutNext(clsName);
        writer.PutNext("/norecursive");
        writer.PutNext("dyn");
        SendMsg();

        CacheStatus status = new CacheStatus(this);
        status.GetNext(reader);
        if (!status.IsOK) {
          status.ThrowException();
        }

        //start of class_list
        reader.SkipNext();

        bool sentoneClass = false;
        int keyword = Meta_info_parser.get_keyword(input, reader);
        if (keyword == classDefKeyword) {
          while (!Meta_info_parser.ColnAtEnd(input, reader)) {
            if (sentoneClass) {
              throw new CacheMetaInfoException("Unexpected number of classes");
            }
            classDef = new DynClassDef(this, input, reader);
            sentoneClass = true;
          }
        } else {
          Meta_info_parser.skip_rest_coln(input, reader, false);
        }
      }

      lock (dynClassDefs) {
        dynClassDefs.Add(clsName, classDef);
      }
      return classDef;
    }

    /// <summary>
    /// Returns null, with the failed status in the out parameter, when the server rejects the
    /// request. Otherwise it reads pairs until EOF, keeping the first value of each pair.
    /// </summary>
    internal ArrayList MsgGetClassesDependencies(String[] clsNames, out CacheStatus status) 
    {
      SetMsg(CLASSES_DEP_MSG);
      writer.PutNext(clsNames.Length);
      for (int i = 0; i < clsNames.Length; i++) 
      {
        writer.PutNext(clsNames[i]);
      }
      if (BindSrvVersion >= metaInfoBranch3)
      {
        writer.PutNext(true);
      }
      SendMsg();

      status = new CacheStatus(this, reader);
      if (!status.IsOK) {
        return null;
      }

      ArrayList dependencies = new ArrayList();

      while (!input.EOF)
      {
        String dependency;
        reader.GetNext(out dependency);
        dependencies.Add(dependency);
        reader.SkipNext();
      }

      return dependencies;
    }

    /// <summary>
    /// Servers below metaInfoBranch4 send a status before each definition until EOF; failures are
    /// collected and reading goes on. Newer servers send one status, and a failure returns null
    /// with that status in errors. The generation kind is "gen" below metaInfoBranch7 and "genwd"
    /// from it on.
    /// </summary>
    internal ArrayList MsgGetClassesDefs(String[] clsNames, out ArrayList errors) 
    {
      SetMsg(CLASSES_INFO_MSG);
      writer.PutNext(clsNames.Length);
      for (int i = 0; i < clsNames.Length; i++) 
      {
        writer.PutNext(clsNames[i]);
      }
      if (BindSrvVersion >= metaInfoBranch6)
      {
        writer.PutNext("");
        String genKind;
        if (BindSrvVersion < metaInfoBranch7)
          genKind = "gen";
        else
          genKind = "genwd";
        writer.PutNext(genKind);
      }
      SendMsg();

      ArrayList classGenDefs = new ArrayList();
      errors = new ArrayList();
      CacheStatus status = new CacheStatus(this);
      if (BindSrvVersion < metaInfoBranch4) 
      {
        while (!input.EOF)
        {
          status.GetNext(reader);
          if (status.IsOK) {
            classGenDefs.Add(
              new GenClassDef(this, input, reader)
              );
          } else {
            errors.Add(status);
            status = new CacheStatus(this);
          }
        }
      } else {
        status.GetNext(reader);
        if (!status.IsOK)
        {
          errors.Add(status);
          return null;
        }

        //start class_list
        reader.SkipNext();

        int keyword = Meta_info_parser.get_keyword(input, reader);
        if (keyword == classDefKeyword)
        {
          while (!Meta_info_parser.ColnAtEnd(input, reader)) 
          {
            classGenDefs.Add(
              new GenClassDef(this, input, reader)
            );
          }
        }
        else
        {
          Meta_info_parser.skip_rest_coln(input, reader, false);
        }
      }
      return classGenDefs;
    }

    /// <summary>
    /// Under the lock it filters out names already loaded and sends nothing when none are missing.
    /// Definitions that come back are added by their own class names.
    /// </summary>
    internal void GetRuntimeClassesDefs(List<String> clsNames)
    {
      lock (genRuntimeClassDefs)
      {
        //prevent a thread stomping others, and try to avoid call several 
        // runtime metainfo messages for the same objects
        List<String> missingRuntimeClassDefs = new List<String>(clsNames.Count);
        for (int i = 0; i < clsNames.Count; i++)
        {
          if (!genRuntimeClassDefs.ContainsKey(clsNames[i]))
            missingRuntimeClassDefs.Add(clsNames[i]);
        }
        if (missingRuntimeClassDefs.Count == 0)
          return;

        SetMsg(CLASSES_INFO_MSG);
        writer.PutNext(missingRuntimeClassDefs.Count);
        for (int i = 0; i < missingRuntimeClassDefs.Count; i++)
        {
          writer.PutNext(missingRuntimeClassDefs[i]);
        }
        writer.PutNext("/norecursive");
        writer.PutNext("gru");
        SendMsg();

        CacheStatus status = new CacheStatus(this);
        status.GetNext(reader);
        if (!status.IsOK)
        {
          status.ThrowException();
        }

        //start class_list
        reader.SkipNext();

        int keyword = Meta_info_parser.get_keyword(input, reader);
        if (keyword == classDefKeyword)
        {
          while (!Meta_info_parser.ColnAtEnd(input, reader))
          {
            GenRuntimeClassDef classDef = new GenRuntimeClassDef(this, input, reader);
            genRuntimeClassDefs.Add(classDef.ClassName, classDef);
          }
        }
        else
        {
          Meta_info_parser.skip_rest_coln(input, reader, false);
        }
      }
    }

    /// <summary>
    /// Gathers the class names of every queued object, fetches the missing definitions, then links
    /// each object's chain through BaseClassDef from its first name until it meets a definition
    /// already linked. For names [C, B, A] where B already has a base, only C.BaseClassDef = B is
    /// set. Each object is then validated, and the queue is emptied.
    /// </summary>
    internal void GetRuntimeClassesDefs()
    {
      List<String> runtimeMetaInfoClsNames = new List<String>();
      foreach(CacheObject cObj in missingGenRuntimeClassDefs)
      {
        cObj.AddToRuntimeMetaInfoClassListWrapper(runtimeMetaInfoClsNames);        
        //remove the next line in case other properties in other classes are incorrectly registered as ICacheObjects.
        if (NewObjectDispatch)
          runtimeMetaInfoClsNames.Add(cObj.ClassName);
      }
      lock (genRuntimeClassDefs)
      {
        GetRuntimeClassesDefs(runtimeMetaInfoClsNames);

        //lock: make sure that no missing objects is added before calling ValidateRuntimeMetaInfoWrapper for all of them
        foreach (CacheObject cObj in missingGenRuntimeClassDefs)
        {
          runtimeMetaInfoClsNames.Clear();
          cObj.AddToRuntimeMetaInfoClassListWrapper(runtimeMetaInfoClsNames);
          if (runtimeMetaInfoClsNames.Count != 0) 
          {
            GenRuntimeClassDef currClassDef = genRuntimeClassDefs[runtimeMetaInfoClsNames[0]];
            for (int iCls = 1; currClassDef.BaseClassDef == null && 
              iCls < runtimeMetaInfoClsNames.Count; iCls++)
            {
              GenRuntimeClassDef baseClassDef = genRuntimeClassDefs[runtimeMetaInfoClsNames[iCls]];
              currClassDef.BaseClassDef = baseClassDef;
              currClassDef = baseClassDef;
            }
            cObj.ValidateRuntimeMetaInfoWrapper(this);
          }
        }
      }
      missingGenRuntimeClassDefs.Clear();
    }

    /// <summary>
    /// Throws KeyNotFoundException when the class is not loaded, unlike GetGenRuntimeClassDef,
    /// which returns null.
    /// </summary>
    internal GenRuntimeClassDef GetRuntimeClassDef(String ClassName)
    {
      GenRuntimeClassDef cDef; 
      lock (genRuntimeClassDefs)
      {
        cDef = genRuntimeClassDefs[ClassName];
      }
      return cDef;
    }

    /// <summary>
    /// Sends the MDX text and an argument count (0 for null args), then each name/value pair, and
    /// returns the reader for the caller to parse.
    /// </summary>
    internal MsgReader MsgDeepSeePrepareAndExecuteQueryImpl(byte[] msg, String mdx, Dictionary<String,Object> args) 
    {
      SetMsg(msg);
      writer.PutNext(mdx);
      if (args == null) {
        writer.PutNext(0);
      } else {
        writer.PutNext(args.Count);
        foreach (KeyValuePair<String, Object> entry in args)
        {
          writer.PutNext(entry.Key);
          writer.PutNext(entry.Value);
        }
      }
      SendMsg();
      return reader; 
    }

    internal MsgReader MsgDeepSeePrepareAndExecuteQuery(String mdx, Dictionary<String,Object> args) 
    {
      return MsgDeepSeePrepareAndExecuteQueryImpl(DS_PREPARE_AND_EXECUTE_QUERY, mdx, args);
    }

    internal MsgReader MsgDeepSeePrepareAndExecuteQueryInBatch(String mdx, Dictionary<String,Object> args) 
    {
      return MsgDeepSeePrepareAndExecuteQueryImpl(DS_PREPARE_AND_EXECUTE_QUERY_IN_BATCH, mdx, args);
    }

    /// <summary>
    /// Requests the next batch of a query by its oref and ordinal; the caller parses the returned
    /// reader.
    /// </summary>
    internal MsgReader MsgDeepSeeQueryGetNextBatch(long queryOref, long ordinal) 
    {
      SetMsg(DS_QUERY_GET_NEXT_BATCH);
      writer.PutNext(queryOref);
      writer.PutNext(ordinal);
      SendMsg();
      return reader;
    }

    /// <summary>
    /// The reply is read but not parsed; the next SetMsg discards it.
    /// </summary>
    internal void MsgDeepSeeCloseQuery(long queryOref) {
      SetMsg(DS_CLOSE_QUERY);
      writer.PutNext(queryOref);
      SendMsg();
    }

    #endregion

    #region Public Interface
    /// <summary>
    /// Indicates if the client library is sharing the Cache' cache.
    /// </summary>
    /// <value>
    ///<c>true</c> if the client library is sharing the Cache' cache, <c>false</c> otherwise.
    /// </value>
    public bool UseCache 
    {
      get 
      {
        // Reflects whether the last InitBindSvr or reset chose the shared cache.
        return cache != null;
      }
    }

    /// <summary>
    /// Allows to get the version of the Cache' server this connection is connected to.
    /// </summary>
    public String ServerZV 
    {
      get 
      {
        // The version text read from the server in MsgStart.
        return device.ConnectionInfo.zv;
      }
    }

    /// <summary>
    /// Opens a database connection with the property settings specified by the š³⁰ConnectionString. The cache is used, if possible.
    /// </summary>
    public override void Open()
    {
      // Always asks for the shared cache and opens the ADO side as well.
      this.InitBindSvr(true, true);
    }

    ///<summary>
    /// Opens a database connection with the property settings specified by the š³⁰ConnectionString. A parameter allows to specify if the cache is going to be used.
    /// </summary>
    /// <param name="useCache"><c>true</c> if the client library can share the Cache' cache, <c>false</c> otherwise.</param>
    public void Open(bool useCache)
    {
      this.InitBindSvr(useCache, true);
    }

    /// <summary>
    /// Runs under the connection lock. With LocalAccessAtDisconnect, proxies kept across the
    /// disconnect are detached and forgotten here, and the cache is reset before ResetIO; otherwise
    /// the cache is reset after. Class definitions are reset each time.
    /// </summary>
    internal void InitBindSvr(bool useCache, bool initADO)
    {
      lock (this) 
      {
        // using accepts a null resource, so logging is set up only when a log file exists.
        using (LogHelper helper = (ConnectionParams.logFile != null) ? new LogHelper(ConnectionParams.logFile, "useCache: " + useCache) : null)
        {
          if (initADO)
            base.Open();

          //avoid connection reuse to drop queries
          SetQueryRuntimeMode(QueryRuntimeMode.ODBC);
          cacheMajorVersion = CacheMajorVersion;
          cacheMinorVersion = CacheMinorVersion;

          if (LocalAccessAtDisconnect)
          {
            DropConnectionAllObjects();
            ResetProxyObjects();
            ResetCache(useCache);
          }
          ResetIO();
          if (!LocalAccessAtDisconnect)
          {
            ResetCache(useCache);
          }
          ResetClassDefs();

          // A zero level means no binding session is running yet. A reused session is restarted
          // only when its caching mode differs: the old cache is restored so MsgStop sends
          // matching data, then the new mode is applied before MsgStart.
          if (ConnectionInfo.objBindProtocol == 0.0m)
          {
            MsgStart();
          } else {
            //restart the binding server if the cache flag is different
            if (useCache != ConnectionInfo.useObjBindCaching)
            {
              //MsgStart relies on a cache being present, if its flag is set
              ResetCache(ConnectionInfo.useObjBindCaching);
              MsgStop();
              ResetCache(useCache);
              MsgStart();
            }
          }

          //to get class client names
          if (classClientNames == null && GetClientNamesFromServer)
          {
            GetClassClientNames();
          }
        }
      }
    }

    internal void ResetClassDefs()
    {
      // Both maps are obtained from MetaInfoContainer for this connection, replacing any held
      // before.
      genRuntimeClassDefs = MetaInfoContainer.GetGenRuntimeClassDefsDict(this);
      dynClassDefs = MetaInfoContainer.GetDynClassDefsDict(this);
    }

    /// <summary>
    /// true keeps one Cache object and clears it on later calls; false drops it, which turns off
    /// caching in PutCommon and GetCommon.
    /// </summary>
    internal void ResetCache(Boolean useCache)
    {
      if (useCache)
      {
        if (cache == null)
        {
          cache = new Cache(this);
        }
        else
        {
          cache.Clear();
        }
      }
      else
      {
        cache = null;
      }
    }

    /// <summary>
    /// Forgets all tracking on the client only; no close is sent to the server.
    /// </summary>
    internal void ResetProxyObjects()
    { 
      proxies.Clear();
      refCnt.Clear();
      objGCHeuristic.Reset();
      changedObjects.Clear();
      updatedChangedObjects.Clear();
      changedProperties.Clear();
    }

    /// <summary>
    /// Detaches every proxy still alive; the table entries stay until ResetProxyObjects.
    /// </summary>
    internal void DropConnectionAllObjects()
    {
      foreach (DictionaryEntry entry in proxies)
      {
        WeakReference objWeakRef = (WeakReference)entry.Value;
        if (objWeakRef.Target != null)
        {
          (objWeakRef.Target as ICacheObject).DropConnection();
        }
      }
    }

    /// <summary>
    /// Servers that support reset get a base reset without its message followed by MsgReset; others
    /// get a base reset with its message and a full MsgStop/MsgStart. Proxies are kept when
    /// LocalAccessAtDisconnect is set.
    /// </summary>
    internal override void ResetConnection(Boolean sendMessage)
    {
      if (!LocalAccessAtDisconnect)
      {
        DropConnectionAllObjects();
        ResetProxyObjects();
        ResetCache(ConnectionInfo.useObjBindCaching);
      }
      ResetIO();
      if (ConnectionInfo.supportMsgReset)
      {
        base.ResetConnection(false);
        MsgReset();
      }
      else
      {
        base.ResetConnection(true);
        MsgStop();
        MsgStart();
      }
    }

    public void Reset()
    {
      // Closes every proxy, sends a sync so queued closes reach the server, then resets the
      // session.
      CloseAllObjects();
      ForceSync();
      ResetConnection(true);  
    }

    /// <summary>
    /// Returns false at once when already open. It returns true when the server requires a
    /// two-factor token that has not been sent yet, leaving the binding session unstarted until
    /// sendTwoFactorToken runs; otherwise it starts the session with caching.
    /// </summary>
    public Boolean isTwoFactorEnabledOpen()
    {
      if (IsOpen)
        return false;
        
      base.Open();

      if (!ConnectionParams.twoFactorCalled && isTwoFactorEnabled())
        return true;
      
      InitBindSvr(true, false);
      return false;
    }

    public void sendTwoFactorToken(String tokenName)
    {
      // The token is sent at most once per connection; the binding session is started afterward in
      // either case.
      if (!ConnectionParams.twoFactorCalled)
      {
        sendTwoFactorToken_Internal(tokenName);
        ConnectionParams.twoFactorCalled = true;
      }
      InitBindSvr(true, false);
    }
    
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for server 5.2 or any major version above
    /// 5: 5.1 and 5.3 give false, while 5.2 and 6.0 give true.
    /// </summary>
    internal bool ServerCLEDouble
    {
      get { return ConnectionInfo.serverMajorVersion == 5 && 
                   ConnectionInfo.serverMinorVersion == 2 ||
                   ConnectionInfo.serverMajorVersion > 5  ; }
    }

    private void OpenInternal()
    {
      // The base reopen replaces the device streams, so ResetIO must rebind the message streams to
      // them.
      base.OpenInternal();
      ResetIO();
    }

    /// <summary>
    /// The first call builds every reader and writer, with buffers of 32768 bytes for input and
    /// 32120 for output. Later calls rebind the same objects to the new device streams and refresh
    /// their encoding settings, so readers handed out earlier keep working.
    /// </summary>
    private void ResetIO()
    {
      if (input == null)
      {
        streamElemReader = new SysListMsgReader(streamElem, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
        cmnSysListReader = new SysListMsgReader(null, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
        cmnSysListWriter = new SysListMsgWriter(null, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
        cmnResReader = new SysListMsgReader(cmnRes, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);

        input = new MsgInputStream(device.inputStream, 32768, this);
        reader = new SysListMsgReader(input, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);

        output = new MsgOutputStream(device.outputStream, 32120, this);
        writer = new SysListMsgWriter(output, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
      }
      else
      {
        streamElemReader.ResetServerInfo(ServerEncoding, ServerUnicode, ServerCLEDouble);
        cmnSysListReader.ResetServerInfo(ServerEncoding, ServerUnicode, ServerCLEDouble);
        cmnSysListWriter.ResetServerInfo(ServerEncoding, ServerUnicode, ServerCLEDouble);
        cmnResReader.ResetServerInfo(ServerEncoding, ServerUnicode, ServerCLEDouble);

        input.ResetInputStream(device.inputStream);
        reader.ResetServerInfo(ServerEncoding, ServerUnicode, ServerCLEDouble);

        output.ResetOutputStream(device.outputStream);
        writer.ResetServerInfo(ServerEncoding, ServerUnicode, ServerCLEDouble);
      }
    }

    /// <summary>
    /// Closes the connection to the database. This is the preferred method of closing any open connection.
    /// </summary>
    /// <remarks>
    /// The š³⁰Close method rolls back any pending transactions. It then releases the connection to the connection pool, or closes the connection if connection pooling is disabled.
    /// </remarks>
    /// <remarks>An application can call š³⁰Close more than one time.</remarks>
    /// <remarks>No exception is generated if the š³⁰Close method is called while an existing CacheDataReader is in use. Please ensure that all readers are closed before calling š³⁰Close.</remarks>
    public override void Close() 
    {
      // Proxies are closed and the session is stopped only for an open connection that is not in
      // the pool; proxies are kept when LocalAccessAtDisconnect is set. Gateway connections skip
      // the base close.
      lock (this)
      {
        using (LogHelper helper = (ConnectionParams.logFile != null) ? new LogHelper(ConnectionParams.logFile) : null)
        {
          if ((this.State != ConnectionState.Closed) && !InPool)
          {
            if (!LocalAccessAtDisconnect)
            {
              CloseAllObjects();
            }                
            MsgStop(); 
          }
          if (!IsGateway) 
          { 
            Close(true); 
          }
        }
      }
    }

    /// <summary>
    /// Reads the class index through SQL; non-null client names get the client namespace as a
    /// prefix when it is not empty. Any failure leaves the map null, so computed names are used.
    /// </summary>
    internal void GetClassClientNames()
    {
      try {
        CacheCommand cmd = new CacheCommand("{ call %Dictionary.ClassDefinition_ClassIndex }", this);
        CacheDataReader reader = cmd.ExecuteReader();
        classClientNames = new Hashtable();
        while (reader.Read()) {
          String className = (String)reader["ClassName"];
          Object clientName = reader["ClientName"];
          if (clientName != DBNull.Value) {
            String clientNamespace = CodeDOMGenerator.GetClientNamespace(AppNamespace, className);
            if (clientNamespace != "")
              clientName = clientNamespace + '.' + clientName;
            classClientNames[className] = (String)clientName;
          }
        }
      } catch (Exception) {
        classClientNames = null;
      }
    }
    #region COS Objects

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency, int timeout, Type clientType, out CacheStatus status)
    {
      // Every OpenProxyObj overload ends in MsgOpenObj; -1 for concurrency or timeout is passed
      // through as the value to send when none is given.
      this.ExceptionIfNotOpen();

      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, null, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency, Type clientType, out CacheStatus status) 
    {
      return OpenProxyObj(srvClassName, id, concurrency, -1, clientType, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, String id, Type clientType, out CacheStatus status) 
    {
      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
    }

    public ICacheObject OpenProxyObj(String srvClassName, String id, Type clientType) 
    {
      CacheStatus status;
      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// and initialies all property lists and/or references for the object(s) recursivelly following the propertyPaths
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency,
      int timeout, Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
    {
      this.ExceptionIfNotOpen();

      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, propertyPaths, out status);
    }

    public ICacheObject OpenProxyObj(String srvClassName, String id, Type clientType, System.Collections.IEnumerable propertyPaths) 
    {
      this.ExceptionIfNotOpen();
      CacheStatus status;
      return MsgOpenObj(srvClassName, id, -1, -1, clientType, propertyPaths, out status);
    }

    public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency,
      Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
    {
      this.ExceptionIfNotOpen();

      return MsgOpenObj(srvClassName, id, concurrency, -1, clientType, propertyPaths, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, byte[] id, int concurrency, int timeout, Type clientType, out CacheStatus status) 
    {
      // Byte-array ids go to MsgOpenObj, which sends them with OPEN_OBJ_MSG and without the class
      // name.
      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, null, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, byte[] id, int concurrency, Type clientType, out CacheStatus status) 
    {
      return OpenProxyObj(srvClassName, id, concurrency, -1, clientType, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, byte[] id, Type clientType, out CacheStatus status) 
    {
      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, byte[] id, Type clientType)
    {
      CacheStatus status;
      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
    }

    /// <summary>
    /// Opens a CacheProxy object on the server using the the parameters provided.
    /// </summary>
    public ICacheObject OpenProxyObj(String srvClassName, byte[] id, int concurrency,
      int timeout, Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
    {
      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, propertyPaths, out status);
    }

    public ICacheObject OpenProxyObj(String srvClassName, byte[] id,
      Type clientType, System.Collections.IEnumerable propertyPaths)
    {
      CacheStatus status;
      return MsgOpenObj(srvClassName, id, -1, -1, clientType, propertyPaths, out status);
    }

    public ICacheObject OpenProxyObj(String srvClassName, byte[] id, int concurrency,
      Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
    {
      return MsgOpenObj(srvClassName, id, concurrency, -1, clientType, propertyPaths, out status);
    }

    /// <summary>
    /// Rejects null arguments before any message is built. It calls "%New" as a class function with
    /// oref -1, sending each argument typed as a string except CacheDate, which is sent as a date.
    /// </summary>
    internal void CreateNew(String clsName, ICacheObject res, params Object[] args) 
    {
      //we cannot properly translate null to a COS.SQLINT..., because we don't always know when a INT is being sent, so we refuse to support null args.
      foreach(Object arg in args)
      {
        if (arg == null)
          throw new CacheUserErrorException("Null arguments are not supported in the projection of %OnNew()");
      }
      SetMsg(RUN_FUNC_MSG);
      PutCommon();
      writer.PutNext(-1);
      writer.PutNext(clsName);
      writer.PutNext("%New");
      CacheMethodSignature s = GetMtdSignature();
      try 
      {
        s.SetReturnType(this, ClientTypeId.tObject);
        foreach (Object arg in args)
        {
          ClientTypeId argTypeId = ClientTypeId.tString;
          if (arg is CacheDate)
            argTypeId = ClientTypeId.tDate;
          s.Add(arg, this, null, argTypeId, false);
        }
        PutMtdSignature(s);

        if (BindSrvVersion >= optionalNestedCalls) {
          writer.PutNext(this.AllowNestedCalls);
        }

        SendMsg();

        GetSrvOutput();

        // After the usual output and common blocks, the reply carries an object descriptor; res is
        // initialized and registered only when a class name comes back.
        GetMtdCommon();
        String srvObjDescr;
        reader.GetNext(out srvObjDescr);
        long oref;
        CacheObject.ParseObjDescr(srvObjDescr, out oref, out clsName);
        if (clsName != null)
        {
          res.Init(this, oref, clsName);
          AddProxyObj(res);
        }
      }
      finally
      {
        // The signature is cleared and post-processing runs even when the call throws.
        s.Clear();
        PostProcessing();
      }
    }

    internal byte[] GetOid(long oref)
    {
      // Object ids are only available from the shared cache; without it the result is null.
      if (this.cache == null)
        return null;
      return cache.GetOid(oref);
    }

    /// <summary>
    /// On a cache miss for an object-valued property that is already swizzled, the return value is
    /// set to null.
    /// </summary>
    private Boolean GetPropertyFromCache(CacheObject obj, String propName, int ii, int jj, CacheMethodSignature s)
    {
      Boolean hitInCache = cache.GetProperty(
        obj.Oref, propName, ii, jj, s.ReturnValue);
      if (!hitInCache)
      {
        if (s.ReturnValue is CacheObjReturnValue)
        {
          if (obj.IsPropertySwizzled(propName))
          {
            (s.ReturnValue as CacheObjReturnValue).MakeNull();
          }
        }
      }
      return hitInCache;
    }

    /// <summary>
    /// With the shared cache, a value is served locally when ii is neither -1 nor -2 and the lookup
    /// hits; otherwise the server is asked. An object result updates the owner's reference to it
    /// either way.
    /// </summary>
    internal void GetProperty(CacheObject obj, String propName, int ii, int jj, CacheMethodSignature s, out Boolean sentMsg)
    {
      // if getting something different from the first element from collections, send msg anyway
      if ((this.cache != null) && (ii != -1) && (ii != -2) && GetPropertyFromCache(obj, propName, ii, jj, s))
      {
        sentMsg = false;
      }  
      else
      {
        // otherwise, send msg to server
        sentMsg = true;
        MsgGetProperty(obj.Oref, propName, s);
      }

      if (s.ReturnValue is CacheObjReturnValue)
      {
        ICacheObject retValue = ((CacheObjReturnValue)s.ReturnValue).Value;
        obj.UpdatePropertyRef(propName, retValue, true);
      }
    }

    /// <summary>
    /// With the shared cache, and ii neither -1 nor -2, the change is stored locally and the server
    /// is not contacted; otherwise SET_PROP_MSG is sent. An object value updates the owner's
    /// reference.
    /// </summary>
    internal void SetProperty(CacheObject obj, String propName, int ii, int jj, int modFlag, CacheMethodSignature s, out Boolean sentMsg)
    {
      Boolean cached = false;
      if ((this.cache != null) && (ii != -1) && (ii != -2)) {
        sentMsg = false;
        cached = this.cache.SetProperty(
          obj.Oref, propName, ii, jj, modFlag, s);
      } else {
        sentMsg = true;

        MsgSetProperty(obj.Oref, propName, s);
      }

      if (s.Arguments[0] is CacheObjArgument) {
        ICacheObject valueObj = ((CacheObjArgument)s.Arguments[0]).Value;
        obj.UpdatePropertyRef(propName, valueObj, false);
      }

      //either because we sent MsgSetProperty and we don't know
      //if any other client changed that property in the pre-existing cache
      //or because it was cached together with other properties
      if (cached || sentMsg)
        AddChangedProperty(obj, propName);
    }

    internal void RunMethod(CacheObject obj, String mtdName, CacheMethodSignature s)
    {
      // Instance calls send the object's oref and class; RunClassMethod sends -1 instead of an
      // oref.
      MsgRunMethod(obj.Oref, obj.ClassName, mtdName, s);
    }

    internal void RunClassMethod(String clsName, String mtdName, CacheMethodSignature s)
    {
      MsgRunMethod(-1, clsName, mtdName, s);
    }
    #endregion

    /// <summary> 
    /// Returns the list of namespaces where the current user has access.
    /// </summary>
    public String[] GetNamespaces() 
    {
      // Appending Pooling=False keeps the temporary connection out of the pool. Link failures
      // while opening become a communication link failure.
      try 
      {
        ConnectionString = ConnectionString + "Pooling=False;";
        OpenInternal();

      } 
      catch (System.IO.IOException e) 
      {
        throw new CacheException(new CacheError("Communication link failure: " + e.Message, "08S01", 461), this, e);
      }
      catch (System.Net.Sockets.SocketException e) 
      {
        throw new CacheException(new CacheError("Communication link failure: " + e.Message, "08S01", 461), this, e);
      }
      NameValueCollection csb = CacheADOConnection.ParseConnectionString(ConnectionString);
      String username = csb["USER ID"];
      String password = csb["PASSWORD"];

      // A binding-server refusal becomes "Access Denied". I/O failures fall back to the SQL
      // namespace query, and anything else becomes an internal error; the connection is closed on
      // every path first.
      try
      {
        String[] res = this.MsgGetNamespaces(username, password);
        CloseInternal();
        return res;
      }
      catch (InterSystems.Data.CacheClient.ObjBind.IO.SrvException)
      {
        CloseInternal();
        throw new CacheUserErrorException("Access Denied");
      }
      catch (System.IO.IOException) 
      {
        CloseInternal();
        return this.GetNamespacesSQL();
      }
      catch (MsgIOException) 
      {
        CloseInternal();
        return this.GetNamespacesSQL();
      }
      catch (Exception)
      {
        CloseInternal();
        throw new CacheInternalException("Internal error");
      }
    }

    ///<summary> 
    /// Returns the list of namespaces to which this connection has access to using the SQL Query Engine.
    ///</summary>
    ///<returns> List of namespaces</returns>
    internal String[] GetNamespacesSQL()
    {
      // Opens against the %CACHELIB namespace, runs the NamespaceList query of %RoutineMgr, and
      // always closes afterward.
      try 
      {
        // add to the connection string "Namespace = %CACHELIB;"
        ConnectionString = ConnectionString + "Namespace = %CACHELIB;";
        Open();

        // get the command
        CacheCommand command = GetQuery("%RoutineMgr", "NamespaceList"); 

        // execute query

        CacheDataReader reader = command.ExecuteReader();
        ArrayList l = new ArrayList();
        while (reader.Read()) 
        {
          l.Add((String)reader.GetValue(0));
        }
        return ((String[])(l.ToArray(typeof(String))));
      } 
      finally 
      {
        Close();
      }
    }
    /// <summary>
    /// Sends a sync so queued cache data reaches the server and pending errors surface.
    /// </summary>
    public void ForceSync()
    {
      ExceptionIfNotOpen();

      MsgSync();
    }

    // returns false if the connection is closed or if the mode was the same
    public bool SetQueryRuntimeMode(QueryRuntimeMode mode) 
    {
      try {
        if (!this.IsOpen || (this.ConnectionParams.queryruntimemode == mode)) {
          return false;
        }
        this.ConnectionParams.queryruntimemode = mode;
        MsgSetQueryRuntimeMode(mode);
        return true;
      } catch (CacheObjException) {
        return false;
      }
    }

    /// <summary>
    /// Each definition is fetched once and then reused, under the map's lock.
    /// </summary>
    internal DynClassDef GetDynClassDef(String clsName) 
    {
      DynClassDef classDef;
      lock (dynClassDefs) 
      {
        if ((classDef = (DynClassDef)dynClassDefs[clsName]) == null)
        {
          classDef = MsgGetDynClassDef(clsName);
        }
      }
      return classDef;
    }

    /// <summary>
    /// Returns a command associated to the query 'queryName' implemented in class 'clsName'.
    /// </summary>
    /// <param name="clsName">class name</param>
    /// <param name="queryName">query name</param>
    /// <returns> command ready to execute</returns>
    public CacheCommand GetQuery(String clsName, String queryName) 
    {
      this.ExceptionIfNotOpen();

      int parCount;
      return GetQueryInternal(clsName, queryName, out parCount);
    }

    /// <summary>
    /// Calls getQueryInfo in %Library.CPPStoredProc with the value 1 and the two names. The binary
    /// result is copied into streamElem before the finally block, then parsed as a status, a call
    /// statement and a parameter count to build the command.
    /// </summary>
    public CacheCommand GetQueryInternal(String clsName, String queryName, out int parCount)
    {
      lock(this) 
      {
        CacheMethodSignature getInfo = GetMtdSignature();
        String srvSPCallStmt;
        Byte[] rawStmtInfo;
        try 
        {
          long? sDimm = 1;
          getInfo.SetReturnType(this, ClientTypeId.tBinary);
          getInfo.Add(sDimm, false);
          getInfo.Add(clsName, false);
          getInfo.Add(queryName, false);
          // clsName queryName
          RunClassMethod("%Library.CPPStoredProc", "getQueryInfo", getInfo);
          rawStmtInfo = ((CacheBinaryReturnValue)getInfo.ReturnValue).Value;
          streamElem.CopyFrom(rawStmtInfo);
        } 
        finally 
        {
          getInfo.Clear();
          PostProcessing();
        }

        SysListMsgReader stmtInfoReader = this.GetCmnSysListReader(streamElem);
        CacheStatus status = new CacheStatus(this, stmtInfoReader);
        if (!status.IsOK) 
        {
          throw new CacheObjException(status.Message);
        }

        stmtInfoReader.GetNextNotNull(out srvSPCallStmt);
        stmtInfoReader.GetNextNotNull(out parCount);

        return new CacheCommand(CodeDOMGenerator.GetStoredProcCall(srvSPCallStmt, parCount), this);
      }
    }

    /// <summary>
    /// Parses "cn_iptcp:host[port]:namespace:user:password". "cn_iptcp:h[1972]:NS:u:p" gives
    /// "Server = h; Port = 1972; Namespace = NS; User ID = u; Password = p". The i = j + 2 skips
    /// "]:". A missing later colon ends the result early: "cn_iptcp:h[1]:NS" yields only Server and
    /// Port.
    /// </summary>
    public static String GetDotNetConnectionString(String nativeConnStr) 
    {
      String connErrMsg = "invalid connection string; the format is " + 
        "cn_iptcp:host[port]:namespace:user:password";
      System.Text.StringBuilder connStr = new System.Text.StringBuilder();

      int i = nativeConnStr.IndexOf(':');
      if (i == -1)
      {
        throw new CacheObjException(connErrMsg);
      }
      i++;

      int j = nativeConnStr.IndexOf('[');
      if (j == -1)
      {
        throw new CacheObjException(connErrMsg);
      }

      connStr.Append("Server = ");
      connStr.Append(nativeConnStr.Substring(i, j - i));

      i = j + 1;
      j = nativeConnStr.IndexOf(']', i);
      if (j == -1)
      {
        throw new CacheObjException(connErrMsg);
      }
      connStr.Append("; Port = ");
      connStr.Append(nativeConnStr.Substring(i, j - i));

      i = j + 2;
      j = nativeConnStr.IndexOf(':', i);
      if (j == -1)
      {
        return connStr.ToString();
      }
      connStr.Append("; Namespace = ");
      connStr.Append(nativeConnStr.Substring(i, j - i));

      i = j + 1;
      j = nativeConnStr.IndexOf(':', i);
      if (j == -1)
      {
        return connStr.ToString();
      }
      connStr.Append("; User ID = ");
      connStr.Append(nativeConnStr.Substring(i, j - i));

      i = j + 1;
      connStr.Append("; Password = ");
      connStr.Append(nativeConnStr.Substring(i));

      return connStr.ToString();
    }

    public static String GetNativeConnectionString(String dotnetConnStr) 
    {
      // Reverse of GetDotNetConnectionString; a missing key makes the lookup return null, which
      // StringBuilder.Append adds as nothing.
      NameValueCollection dotnetConnStrParts = CacheADOConnection.ParseConnectionString(dotnetConnStr);

      System.Text.StringBuilder connStr = new System.Text.StringBuilder("cn_iptcp:");
      connStr.Append(dotnetConnStrParts["SERVER"]);
      connStr.Append('[');
      connStr.Append(dotnetConnStrParts["PORT"]);
      connStr.Append("]:");
      connStr.Append(dotnetConnStrParts["NAMESPACE"]);
      connStr.Append(':');
      connStr.Append(dotnetConnStrParts["USER ID"]);
      connStr.Append(':');
      connStr.Append(dotnetConnStrParts["PASSWORD"]);

      return connStr.ToString();
    }
   #region Console Redirection

    /// <summary>
    /// Default output sink; it writes without adding a newline.
    /// </summary>
    private static void OutputToConsole(String output) 
    {
      if (output != null)
        System.Console.Out.Write(output);
    }

    /// <summary>
    /// Default input source: ignores len and time, and turns an empty line into null.
    /// </summary>
    private static String InputFromConsole(long? len, long? time) 
    {
      String inputLine = System.Console.ReadLine();
      if (inputLine == "") 
      {
        return null;
      }
      return inputLine;
    }

    /// <summary>
    /// Static defaults shared by all connections; Init copies them into each connection's own
    /// delegate fields.
    /// </summary>
    public static OutputRedirection DefaultOutputRedirection = new CacheConnection.OutputRedirection(OutputToConsole);

    public static InputRedirection DefaultInputRedirection = new CacheConnection.InputRedirection(InputFromConsole);

    public OutputRedirection OutputRedirectionDelegate;
    public InputRedirection InputRedirectionDelegate;
    #endregion

    #region MsgCount

    /// <summary>
    /// Incremented by SetMsg for every request and set back to zero by ResetMsgCount.
    /// </summary>
    private long msgCount;
    
    public long MsgCount 
    {
      get 
      {
        return msgCount;
      }
    }

    public void ResetMsgCount() 
    {
      lock (this) 
      {
        msgCount = 0;
      }
    }
    #endregion

    /// <summary>
    /// The transaction methods lock the connection, check it is open and send one TRANS_MSG; only
    /// TLevel returns a value.
    /// </summary>
    public void TStart() 
    {
      lock (this) 
      {
        int tlevel;
        this.ExceptionIfNotOpen();

        this.MsgTransaction(TransactionKind.START, out tlevel);
      }
    }

    public void TCommit() 
    {
      lock (this) 
      {
        int tlevel;
        this.ExceptionIfNotOpen();

        this.MsgTransaction(TransactionKind.COMMIT, out tlevel);
      }
    }

    public void TRollback() 
    {
      lock (this) 
      {
        int tlevel;
        this.ExceptionIfNotOpen();

        this.MsgTransaction(TransactionKind.ROLLBACK, out tlevel);
      }
    }

    public int TLevel() 
    {
      int tlevel;
      lock (this) 
      {      
        this.ExceptionIfNotOpen();

        this.MsgTransaction(TransactionKind.LEVEL, out tlevel);
      }
      return tlevel;
    }

    /// <summary>
    /// Copies the reader's whole text into a server character stream through a StreamWriter in the
    /// server encoding; disposing the writer flushes it. The stream is then passed to LoadStream in
    /// %SYSTEM.OBJ with the flags, closed after the call, and a failed status throws.
    /// </summary>
    public void LoadStream(System.IO.TextReader reader, String flags)
    {
      lock (this)
      {
        CacheCharacterStream cacheCharStream = new CacheCharacterStream(this);
        System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(cacheCharStream, cacheCharStream.ServerEncoding);
        
        try
        {
          cacheCharStream.AddRef();
          streamWriter.Write(reader.ReadToEnd());
        }
        finally
        {
          if (streamWriter != null)
          {
            streamWriter.Dispose();
          }
        }
        CacheMethodSignature getInfo = GetMtdSignature();
        CacheStatus status;
        try 
        {
          getInfo.SetReturnType (this, ClientTypeId.tStatus);
          getInfo.Add(cacheCharStream, this, null, false);
          getInfo.Add(flags, false);
          RunClassMethod("%SYSTEM.OBJ", "LoadStream", getInfo);

          status = ((CacheStatusReturnValue)getInfo.ReturnValue).Value;
        }
        finally 
        {
          getInfo.Clear();
          PostProcessing();
        }
        cacheCharStream.Close();

        if (!status.IsOK)
        {
          throw new CacheObjException(status.Message);
        }
      }
    }

    /// <summary>
    /// Calls Compile in %SYSTEM.OBJ with the class list and flags, and throws with the server's
    /// message on a failed status.
    /// </summary>
    public void CompileClasses(String classNames, String flags)
    {
      lock (this)
      {
        this.ExceptionIfNotOpen();

        CacheMethodSignature compileInfo = GetMtdSignature();
        CacheStatus status;
        try 
        {
          compileInfo.SetReturnType (this, ClientTypeId.tStatus);
          compileInfo.Add(classNames, false);
          compileInfo.Add(flags, false);
          RunClassMethod("%SYSTEM.OBJ", "Compile", compileInfo);
          status = ((CacheStatusReturnValue)compileInfo.ReturnValue).Value;
        }
        finally 
        {
          compileInfo.Clear();
          PostProcessing();
        }
        if (!status.IsOK) 
        {
          throw new CacheObjException(status.Message);
        }
      }
    }


    /// <summary>
    /// Calls RedirectBindSrvUserOutput in %SYSTEM.OBJ with the flag; the output that follows
    /// arrives through GetSrvOutput and OutputRedirectionDelegate.
    /// </summary>
    public void RedirectOutput(bool val) 
    {
      lock (this)
      {
        this.ExceptionIfNotOpen();

        CacheMethodSignature getInfo = this.GetMtdSignature();
        try 
        {
          getInfo.SetReturnType(this, ClientTypeId.tVoid);
          getInfo.Add((bool?)val, false);
          this.RunClassMethod("%SYSTEM.OBJ", "RedirectBindSrvUserOutput", getInfo);
        }
        finally 
        {
          getInfo.Clear();
          this.PostProcessing();
        }
      }
    }
    #endregion
  }
}
