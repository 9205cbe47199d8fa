/*
 * Binds a client to server objects over a message protocol layered on the ADO connection. Each
 * request is framed by SetMsg with a two-byte kind code, filled through the shared writer and
 * flushed by SendMsg. Its reply is parsed from the shared reader, usually ending with GetCommon,
 * which reads the common result, two error slots and the optional client cache block, and turns
 * errors into exceptions. Client proxies for server objects are kept by oref in a weak-reference
 * table with a parallel reference-count table, and the server copy is released when the last count
 * goes. Opening runs InitBindSvr, which rebuilds the streams in ResetIO and sends MsgStart to
 * negotiate the protocol version that later message layouts are checked against; Close sends
 * MsgStop. On top of this sit cached property access, method calls with output and input
 * redirection, change notification, runtime class metadata, transactions, query helpers and
 * generation of proxy source code.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;

using InterSystems.Data.CacheTypes;
using InterSystems.Data.CacheClient.ObjBind;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

using InterSystems.Data.Common;

namespace InterSystems.Data.CacheClient
{
/// <summary>
/// Public methods that exchange messages mostly take lock(this), while most Msg* helpers take no
/// lock on the connection, since every message goes through the one input and output stream pair.
/// </summary>
public sealed class CacheConnection : CacheADOConnection, ICacheConnection
{
   /// <summary>
   /// Sent first in the start and reset messages by PutInitServerData; MsgStart throws when the
   /// server replies that it does not support this client.
   /// </summary>
   internal static readonly decimal clientVersion = 4.07M;

   /// <summary>
   /// Protocol thresholds: a layout or feature is used only when BindSrvVersion, the version the
   /// server reported in MsgStart, is at least the threshold. For example, with a server at 4.05,
   /// propertyPathsBranch (4.06) is not reached, so MsgOpenObj sends no property-path list and
   /// reads no path descriptors.
   /// </summary>
   internal static readonly decimal srvOutputBranch2 = 3.05M;
   internal static readonly decimal srvOutputBranch3 = 3.06M;
   internal static readonly decimal DynObjMetaInfoBranch = 3.07M;
   internal static readonly decimal inputRedirectionBranch = 3.08M;
   internal static readonly decimal DynObjMetaInfoBranch2 = 3.09M;
   internal static readonly decimal metaInfoBranch3 = 3.10M;
   internal static readonly decimal metaInfoBranch4 = 3.11M;
   internal static readonly decimal DynObjMetaInfoBranch3 = 3.12M;
   internal static readonly decimal metaInfoBranch6 = 3.14M;
   internal static readonly decimal newObjectDispatch = 4.00M;
   internal static readonly decimal mtdExceptions = 4.01M;
   internal static readonly decimal resetMsgSupport = 4.02M;
   internal static readonly decimal optionalNestedCalls = 4.03M;
   internal static readonly decimal metaInfoBranch7 = 4.04M;
   internal static readonly decimal colnMsgBranch = 4.05M;
   internal static readonly decimal propertyPathsBranch = 4.06M;
   internal static readonly decimal propertyPathsColnBranch = 4.07M;

   /// <summary>
   /// Mode marker written by MsgOpenObj just before the list of property paths.
   /// </summary>
   internal const int openObjPropertyPathsSimpleList = 1;

   /// <summary>
   /// Message kinds: each two-byte array is passed to SetMsg, which puts it in the header of the
   /// next request. SetMsg compares DEC_OBJ_REF_CNT_MSG by reference, so these static arrays
   /// themselves must be passed in, not equal copies.
   /// </summary>
   internal static readonly byte[] INIT_DB_MSG = new byte[] { (byte)'B', (byte)'0' };
   internal static readonly byte[] DESTROY_DB_MSG = new byte[] { (byte)'B', (byte)'1' };
   internal static readonly byte[] RESET_DB_MSG = new byte[] { (byte)'B', (byte)'P' };

   internal static readonly byte[] OPEN_OBJ_MSG = new byte[] { (byte)'B', (byte)'9' };
   internal static readonly byte[] OPENID_OBJ_MSG = new byte[] { (byte)'B', (byte)'G' };
   internal static readonly byte[] DEC_OBJ_REF_CNT_MSG = new byte[] { (byte)'B', (byte)'6' };
   internal static readonly byte[] GET_PROP_MSG = new byte[] { (byte)'B', (byte)'H' };
   internal static readonly byte[] SET_PROP_MSG = new byte[] { (byte)'B', (byte)'I' };
   internal static readonly byte[] RUN_FUNC_MSG = new byte[] { (byte)'B', (byte)'7' };
   internal static readonly byte[] RUN_PROC_MSG = new byte[] { (byte)'B', (byte)'8' };
   internal static readonly byte[] QUIT_CUR_LEVEL = new byte[] { (byte)'B', (byte)'L' };
   internal static readonly byte[] CLASS_INFO_MSG = new byte[] { (byte)'B', (byte)'K' };
   internal static readonly byte[] CLASSES_DEP_MSG = new byte[] { (byte)'B', (byte)'N' };
   internal static readonly byte[] CLASSES_INFO_MSG = new byte[] { (byte)'M', (byte)'I' };
   internal static readonly byte[] STATUS_MSG = new byte[] { (byte)'B', (byte)'J' };
   internal static readonly byte[] SYNC_MSG = new byte[] { (byte)'B', (byte)'M' };
   internal static readonly byte[] GET_NAMESPACES_MSG = new byte[] { (byte)'C', (byte)'I' };
   internal static readonly byte[] TRANS_MSG = new byte[] { (byte)'B', (byte)'B' };
   internal static readonly byte[] SRV_ERR_MSG = new byte[] { (byte)'O', (byte)'E' };
   internal static readonly byte[] QUERY_RUNTIME_MODE_MSG = new byte[] { (byte)'C', (byte)'M' };
   internal static readonly byte[] GET_LIST_OF_OBJECTS_ELEMS_MSG = new byte[] { (byte)'M', (byte)'3' };
   internal static readonly byte[] GET_ARRAY_OF_OBJECTS_ELEMS_MSG = new byte[] { (byte)'M', (byte)'4' };
   internal static readonly byte[] OPEN_ALL_OBJECTS = new byte[] { (byte)'B', (byte)'Q' };

   /// <summary>
   /// Kinds for the MDX query helpers near the end of the class; their replies are read by the
   /// callers through the returned reader.
   /// </summary>
   internal static readonly byte[] DS_PREPARE_AND_EXECUTE_QUERY = new byte[] { (byte)'D', (byte)'1' };
   internal static readonly byte[] DS_PREPARE_AND_EXECUTE_QUERY_IN_BATCH = new byte[] { (byte)'D', (byte)'2' };
   internal static readonly byte[] DS_QUERY_GET_NEXT_BATCH = new byte[] { (byte)'D', (byte)'3' };
   internal static readonly byte[] DS_CLOSE_QUERY = new byte[] { (byte)'D', (byte)'4' };

   /// <summary>
   /// Error codes that can arrive in srvErr. Only OPEN_OBJ_ERR is handled specially: GetCommon
   /// returns without throwing and SetOpenObjStatus turns the error data into the CacheStatus the
   /// caller receives.
   /// </summary>
   internal enum SrvErrorType : int
   {
      CLOSE_OBJ_ERR = -7,
      CLOSE_OBJS_ERR = -8,
      OPEN_OBJ_ERR = -9,
   }

   /// <summary>
   /// Sent after the collection oref in an OPEN_ALL_OBJECTS request to select the reply shape; the
   /// recursive kind is written only for servers at propertyPathsColnBranch or later, and the two
   /// property-path kinds require that version.
   /// </summary>
   internal enum OpenAllObjectsMessageKind : long
   {
      OPEN_ALL_OBJECTS_LIST_RECURSIVE = 1L,
      OPEN_ALL_OBJECTS_LIST_WITH_PROPERTY_PATHS = 2L,
      OPEN_ALL_OBJECTS_ARRAY_WITH_PROPERTY_PATHS = 3L,
   }

   /// <summary>
   /// One 32768-slot conversion buffer handed to every reader and writer built in ResetIO, so all
   /// of them share it.
   /// </summary>
   internal Vector convBuf;

   /// <summary>
   /// Reply stream read from the device and the list reader over it; most replies are parsed
   /// through reader.
   /// </summary>
   private MsgInputStream input;
   private SysListMsgReader reader;

   /// <summary>
   /// Request stream and its writer: SetMsg writes the header, the Msg* methods the payload, and
   /// SendMsg flushes it.
   /// </summary>
   private MsgOutputStream output;
   private SysListMsgWriter writer;

   /// <summary>
   /// Fixed-size scratch buffer for nested items such as error data, status data and query info
   /// bytes, and the reader over it. GetNext(SrvError) refills it, so anything copied into it must
   /// be parsed before the next error slot is read.
   /// </summary>
   internal MsgStreamElem streamElem;
   internal SysListMsgReader streamElemReader;

   /// <summary>
   /// Reusable reader and writer whose underlying stream is swapped by GetCmnSysListReader and
   /// GetCmnSysListWriter.
   /// </summary>
   private SysListMsgReader cmnSysListReader;
   private SysListMsgWriter cmnSysListWriter;

   /// <summary>
   /// Rebinds the one shared reader to the given stream and returns it; a later call rebinds the
   /// same instance, so a previous caller must be done reading by then.
   /// </summary>
   internal SysListMsgReader GetCmnSysListReader(System.IO.Stream input)
   {
      cmnSysListReader.Input = input;
      return cmnSysListReader;
   }

   /// <summary>
   /// Same sharing rule as GetCmnSysListReader, applied to the shared writer.
   /// </summary>
   internal SysListMsgWriter GetCmnSysListWriter(System.IO.Stream output)
   {
      cmnSysListWriter.Output = output;
      return cmnSysListWriter;
   }

   /// <summary>
   /// Cached result of CheckDeveloperRole: null before the first check, and only a true value lets
   /// later checks skip the server call.
   /// </summary>
   private bool? developerRole = null;

   /// <summary>
   /// Protocol version read from the MsgStart reply into the device's connection info; InitBindSvr
   /// treats 0 as no binding session yet and sends MsgStart.
   /// </summary>
   public decimal BindSrvVersion
   {
      get
      {
         return device.ConnectionInfo.objBindProtocol;
      }
   }
   
   /// <summary>
   /// True for major versions after 2009 and for 2009 with a minor version above 1: 2009.1 gives
   /// false, 2009.2 and 2010.1 give true. The two fields are copied in InitBindSvr, so this is
   /// false before the first open. GetRuntimeClassesDefs uses it to also request each pending
   /// object's own class.
   /// </summary>
   internal bool NewObjectDispatch
   {
      get
      {
         return this.cacheMajorVersion > 2009 || (this.cacheMajorVersion == 2009 && this.cacheMinorVersion > 1);
      }
   }

   private int cacheMajorVersion;
   private int cacheMinorVersion;

   /// <summary>
   /// Two error slots read in this order by GetCommon and reused for every reply; MsgStop,
   /// MsgDecRefCnt and MsgGetStatusInfo read srvErr on their own.
   /// </summary>
   private SrvError srvErr;
   private SrvError refCntErr;

   /// <summary>
   /// Common result block read at the start of GetCommon; cmnResReader parses it, so single results
   /// such as an opened object or a transaction level are read from it after GetCommon returns.
   /// </summary>
   private MsgStreamElem cmnRes;
   private SysListMsgReader cmnResReader;

   /// <summary>
   /// Reused to join the pieces of one server output chunk in GetSrvOutput.
   /// </summary>
   private StringBuilder srvOutput;
   
   /// <summary>
   /// Optional client-side cache, null when caching is off. When present, its block is written by
   /// PutCommon and read back by GetCommon, and object closes are queued in it instead of being
   /// sent at once.
   /// </summary>
   private Cache cache;

   /// <summary>
   /// proxies maps an oref to a WeakReference to its client proxy and refCnt maps the same oref to
   /// the number of opens; RemoveOref drops both keys together and AddProxyObj sets both.
   /// manuallySwizzledOrefs holds orefs reported with property paths and counts them as swizzled in
   /// IsSwizzled until the open that received them clears the list.
   /// </summary>
   private Hashtable proxies;
   private Hashtable refCnt;
   private List<Int64> manuallySwizzledOrefs;

   /// <summary>
   /// Consulted by SetMsg with the current proxy count to decide when unreachable proxies are
   /// swept; reset together with the proxy tables.
   /// </summary>
   private ObjGCHeuristic objGCHeuristic;

   /// <summary>
   /// Per-connection metadata dictionaries taken from MetaInfoContainer in ResetClassDefs, so they
   /// stay null until InitBindSvr runs. missingGenRuntimeClassDefs collects proxies of generated
   /// classes whose runtime definition is not loaded yet; GetRuntimeClassesDefs loads the
   /// definitions and empties it.
   /// </summary>
   private Hashtable dynClassDefs;
   private Dictionary<string, GenRuntimeClassDef> genRuntimeClassDefs;
   private List<CacheObject> missingGenRuntimeClassDefs;
   
   /// <summary>
   /// Change tracking: changedObjects collects orefs through AddChangedObj and is drained after
   /// each property or method reply by UpdateChangedObjects, which moves refreshed collections into
   /// updatedChangedObjects; changedProperties holds objects with pending property notifications.
   /// ProcessChangedProperties empties both of the latter.
   /// </summary>
   private List<long> changedObjects;
   private List<long> updatedChangedObjects;
   private List<CacheObject> changedProperties;

   /// <summary>
   /// GeneratedAssembly and AppNamespace tell CreateProxyObj where to find generated proxy types;
   /// with no assembly, or in DynamicMode, proxies are plain CacheObject instances.
   /// LocalAccessAtDisconnect changes teardown: Close skips CloseAllObjects, MsgStop ignores
   /// errors, ResetConnection keeps the proxy tables, and InitBindSvr drops old proxies when it
   /// opens.
   /// </summary>
   public System.Reflection.Assembly GeneratedAssembly = null;
   public string AppNamespace = null;
   public bool DynamicMode = false;
   public bool LocalAccessAtDisconnect = false;

   /// <summary>
   /// One reusable signature per call nesting level, indexed by runMtdLevel; Init puts in the
   /// level-0 entry.
   /// </summary>
   private ArrayList mtdSignatures;

   /// <summary>
   /// Raised for the duration of each MsgRunMethod; while it is above 1, SetMsg refuses new
   /// requests unless AllowNestedCalls is set.
   /// </summary>
   private int runMtdLevel = 0;

   public int RunMtdLevel
   {
      get
      {
         return this.runMtdLevel;
      }
   }

   /// <summary>
   /// Process-wide map from server class name to registered client type, shared by all connections;
   /// AddClientTypeDescr adds under a lock on the type, while lookups read without it.
   /// </summary>
   private static Hashtable proxyTypes = new Hashtable();

   /// <summary>
   /// Names that CodeDOMGenerator maps to a special client type are ignored. Hashtable.Add throws
   /// ArgumentException when the same server class name is registered twice.
   /// </summary>
   public static void AddClientTypeDescr(string srvClassName, Type clientType)
   {
      if (CodeDOMGenerator.GetClientTypeNameSpecial(srvClassName) != null)
         return;

      lock (typeof(CacheConnection))
      {
         proxyTypes.Add(srvClassName, clientType);
      }
   }

   /// <summary>
   /// Returns null for a server class name that was never registered.
   /// </summary>
   internal static Type GetClientType(string srvClassName)
   {
      return (Type)proxyTypes[srvClassName];
   }

   /// <summary>
   /// Server class name to client class name, loaded by GetClassClientNames when
   /// GetClientNamesFromServer is set; null when not loaded or when loading failed, in which case
   /// calcGeneratedProxyType derives the names itself.
   /// </summary>
   private Hashtable classClientNames = null;
   public bool GetClientNamesFromServer = false;

   /// <summary>
   /// Returns the signature for the current nesting level, appending a fresh one when the list is
   /// short: at level 0 it is the entry made in Init, and the first call made at level 1 adds entry
   /// 1. The same instance is handed out again at that level, so callers clear it in a finally
   /// block when done.
   /// </summary>
   public CacheMethodSignature GetMtdSignature()
   {
      if (!LocalAccessAtDisconnect)
         ExceptionIfNotOpen();

      CacheMethodSignature ms;
      if (runMtdLevel < mtdSignatures.Count)
      {
         ms = (CacheMethodSignature)mtdSignatures[runMtdLevel];
      }
      else
      {
         ms = new CacheMethodSignature();

         mtdSignatures.Add(ms);

         if (runMtdLevel >= mtdSignatures.Count)
            throw new CacheObjException("internal error in CacheConnection.GetMtdSignature()");
      }

      return ms;
   }

   /// <summary>
   /// Lookup under the dictionary lock; returns null when the class has no loaded runtime
   /// definition.
   /// </summary>
   public GenRuntimeClassDef GetGenRuntimeClassDef(string className)
   {
      GenRuntimeClassDef res;
      lock (this.genRuntimeClassDefs)
      {
         return this.genRuntimeClassDefs.TryGetValue(className, out res) ? res : null;
      }
   }

   /// <summary>
   /// Allocates buffers and empty tables and installs the default redirection delegates; it opens
   /// nothing, and the stream readers and writers are built later by ResetIO. Every constructor
   /// calls it after the base constructor.
   /// </summary>
   private void Init()
   {
      convBuf = new Vector(32768);

      // Two buffers of the maximum server string size: streamElem for nested items and cmnRes for
      // the common result block.
      streamElem = new MsgStreamElem(new byte[InterSystems.Data.CacheTypes.Consts.MAX_CACHE_STR_SIZE]);
      cmnRes = new MsgStreamElem(new byte[InterSystems.Data.CacheTypes.Consts.MAX_CACHE_STR_SIZE]);

      GeneratedAssembly = null;
      AppNamespace = null;

      mtdSignatures = new ArrayList();
      mtdSignatures.Add(new CacheMethodSignature());

      runMtdLevel = 0;

      srvErr = new SrvError();
      refCntErr = new SrvError();

      objGCHeuristic = new ObjGCHeuristic();

      dynClassDefs = null;
      genRuntimeClassDefs = null;
      missingGenRuntimeClassDefs = new List<CacheObject>();

      proxies = new Hashtable();
      refCnt = new Hashtable();
      manuallySwizzledOrefs = new List<Int64>();

      OutputRedirectionDelegate = DefaultOutputRedirection;
      InputRedirectionDelegate = DefaultInputRedirection;

      srvOutput = new StringBuilder();

      changedObjects = new List<long>();
      updatedChangedObjects = new List<long>();
      changedProperties = new List<CacheObject>();

      ResetMsgCount();
   }

   /// <summary>
   /// Each constructor passes its arguments to the base connection, which keeps the connection
   /// parameters, and then runs Init.
   /// </summary>
   public CacheConnection()
         : base()
   {
      Init();
   }

   public CacheConnection(string connStr)
         : base(connStr)
   {
      Init();
   }

   public CacheConnection(string host, string port, string nsp, string username, string password)
      : base(host, port, nsp, username, password)
   {
      Init();
   }

   public CacheConnection(string host, string port, string nsp, string username, string password, string logfile)
      : base(host, port, nsp, username, password, logfile)
   {
      Init();
   }

   /// <summary>
   /// Logging is on exactly when the connection parameters carry a log file.
   /// </summary>
   public bool IsLoggingMessages()
   {
      return (this.ConnectionParams.logFile != null);
   }

   /// <summary>
   /// Passes 1 as the direction argument to the log dump; LogDataReceived passes 0 for bytes read.
   /// </summary>
   public void LogDataSent(byte[] buffer, int offset, int count)
   {
      if (this.IsLoggingMessages())
      {
         this.ConnectionParams.logFile.dump(buffer, offset, count, 1, null);
      }
   }

   public void LogDataReceived(byte[] buffer, int offset, int count)
   {
      if (this.IsLoggingMessages())
      {
         this.ConnectionParams.logFile.dump(buffer, offset, count, 0, null);
      }
   }

   /// <summary>
   /// Hands the code to processError with a second argument of 0.
   /// </summary>
   public void ThrowServerError(int errCode)
   {
      this.processError(errCode, 0);
   }

   /// <summary>
   /// Calls the base Close(false) directly, without the object closing and MsgStop that Close()
   /// performs.
   /// </summary>
   public void MarkClosed()
   {
      Close(false);
   }

   /// <summary>
   /// Peeks one byte: 1 marks the end of a collection and is consumed, while any other byte is
   /// pushed back so the reader sees it as the start of the next item.
   /// </summary>
   internal static bool ColnAtEnd(MsgInputStream istream, MsgReader reader)
   {
      int b = istream.ReadByte();
      if (b != 1)
      {
         istream.PutByteBack();
         return false;
      }
      return true;
   }

   internal static bool ColnAtEnd(CacheConnection conn, MsgReader reader)
   {
      return CacheConnection.ColnAtEnd(conn.input, reader);
   }

   /// <summary>
   /// Returns the boxed count, or null when the oref is not tracked.
   /// </summary>
   internal Object GetProxyObjRefCnt(Int64 oref)
   {
      return this.refCnt[oref];
   }

   /// <summary>
   /// Reads one item into streamElem; an empty item means no error and clears res, otherwise res is
   /// parsed from streamElemReader. The next call overwrites streamElem, so the error data must be
   /// used before then.
   /// </summary>
   private void GetNext(SrvError res)
   {
      streamElem.GetNext(reader);

      if (streamElem.Length != 0)
      {
         res.GetNext(streamElemReader);
      }
      else
      {
         res.Clear();
      }
   }

   /// <summary>
   /// Call this method when you have reasons to believe that the server did
   /// not send the response of the last request yet. 
   /// </summary>
   public void IgnoreServerResponse()
   {
      // SetMsg calls this before every header, so leftover bytes of an earlier reply cannot be
      // taken for the start of the next one.
      input.IgnoreRestAndReset(false);
   }

   /// <summary>
   /// Starts every request: enforces the nesting rule, may sweep unreachable proxies, discards any
   /// unread reply, writes the header and counts the message. It must run before any payload is
   /// written.
   /// </summary>
   private void SetMsg(byte[] msg)
   {
      if (this.LocalAccessAtDisconnect)
         ExceptionIfNotOpen();

      // runMtdLevel is 1 inside a single MsgRunMethod, so this throw is reached only from a
      // request made while a method call is running at level 2 or deeper.
      if (!AllowNestedCalls && runMtdLevel > 1)
      {
         throw new CacheUserErrorException("Attempted a nested call to the binding server when the conneciton is set to disallow it.");
      }
      
      // Without a cache the sweep itself sends DEC_OBJ_REF_CNT_MSG through CloseUnreachableObj and
      // MsgDecRefCnt; skipping the sweep for that kind keeps it from recursing into itself. The
      // sweep runs before the header below, so its messages complete first.
      if (msg != DEC_OBJ_REF_CNT_MSG && this.objGCHeuristic.Eval(this.proxies.Count))
      {
         this.CloseAllUnreachableObjects();
      }

      IgnoreServerResponse();
      output.SetHeaderInfo(messageCount.Count, ServerCursorNumber, msg);
      // Counts every request, including those sent by the sweep; ResetMsgCount sets it back to
      // zero.
      this.msgCount++;
   }

   /// <summary>
   /// Flushes the request. With getResponse true it waits for the reply through Underflow; with
   /// false it marks the input at end so no reply is read now, which is how MsgReset sends.
   /// </summary>
   private void SendMsg(bool getResponse)
   {
      // The base class check of outstanding fetches runs before the flush puts this request on the
      // wire.
      this.checkOutStandingFetches();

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
   /// Writes only the cache block; without a cache nothing is written, which matches the 0 cache
   /// flag the server received in PutInitServerData.
   /// </summary>
   private void PutCommon()
   {
      if (this.cache != null)
      {
         this.cache.PutNext(writer);
      }
   }

   /// <summary>
   /// Reads the common part of a reply in fixed order: common result, server error, reference-count
   /// error, cache block. Errors are checked only after everything is read, so the stream is left
   /// positioned after the common part. OPEN_OBJ_ERR returns early without checking refCntErr,
   /// leaving the error to the status built by SetOpenObjStatus.
   /// </summary>
   private void GetCommon()
   {
      this.cmnRes.GetNext(reader);

      GetNext(srvErr);
      GetNext(refCntErr);

      if (this.cache != null)
      {
         this.cache.GetNext(reader);
      }

      if (srvErr.Code != 0)
      {
         if (srvErr.Code == (long)SrvErrorType.OPEN_OBJ_ERR)     // suspress the exception, the client will inspect Status object
         {
            return;
         }

         throw new CacheObjException(srvErr.Message);
      }

      if (refCntErr.Code != 0)
      {
         throw new CacheObjException(refCntErr.Message);
      }
   }

   internal void AddChangedObj(long oref)
   {
      this.changedObjects.Add(oref);
   }

   /// <summary>
   /// Pops orefs from the end until the list is empty. The caller's own oref is skipped for
   /// internal calls, and unknown or collected orefs are dropped. Only collections are refreshed:
   /// their cache is invalidated and synced, and those that had an initialized cache are queued so
   /// ProcessChangedProperties marks them modified. Other objects are just removed from the list.
   /// </summary>
   internal void UpdateChangedObjects(long caller_oref, bool internalCall)
   {
      while (this.changedObjects.Count > 0)
      {
         long oref = this.changedObjects[this.changedObjects.Count - 1];
         this.changedObjects.RemoveAt(this.changedObjects.Count - 1);

         if (internalCall && oref == caller_oref)
            continue;

         WeakReference r = (WeakReference)this.proxies[oref];
         if (r == null)
            continue;
         if (!r.IsAlive)
            continue;

         ICacheObject o = (ICacheObject)r.Target;
         if (o is ICacheCollection)
         {
            ICacheCollection c = (ICacheCollection)o;
            bool wasInitialized = c.InitializedCache;
            c.InvalidateCache();
            c.Sync();
            if (wasInitialized)
            {
               this.updatedChangedObjects.Add(o.Oref);
            }
         }
      }
   }

   /// <summary>
   /// Records the property on the object and lists the object once, however many of its properties
   /// change.
   /// </summary>
   internal void AddChangedProperty(CacheObject obj, string propName)
   {
      obj.AddChangedProperty(propName);
      if (!this.changedProperties.Contains(obj))
         this.changedProperties.Add(obj);
   }

   /// <summary>
   /// Runs in two phases: property notifications for each listed object first, then IsModified set
   /// on each refreshed collection that is still alive. Both lists are popped from the end and left
   /// empty.
   /// </summary>
   internal void ProcessChangedProperties()
   {
      while (this.changedProperties.Count > 0)
      {
         CacheObject obj = this.changedProperties[this.changedProperties.Count - 1];
         this.changedProperties.RemoveAt(this.changedProperties.Count - 1);
         obj.NotifyPropertiesChanged();
      }

      while (this.updatedChangedObjects.Count > 0)
      {
         long oref = this.updatedChangedObjects[this.updatedChangedObjects.Count - 1];
         this.updatedChangedObjects.RemoveAt(this.updatedChangedObjects.Count - 1);

         WeakReference r = (WeakReference)this.proxies[oref];
         if (r == null)
            continue;
         if (!r.IsAlive)
            continue;

         ICacheObject o = (ICacheObject)r.Target;
         o.IsModified = true;
      }
   }

   /// <summary>
   /// Null when no cache is in use.
   /// </summary>
   internal PropertyData GetCachedPropertyData(long oref, string propName)
   {
      if (this.cache != null)
         return cache.GetPropertyData(oref, propName);
      return null;
   }

   /// <summary>
   /// Loads runtime definitions for proxies created during the call before firing change
   /// notifications; the method-calling helpers run it in their finally blocks.
   /// </summary>
   public void PostProcessing()
   {
      GetRuntimeClassesDefs();

      ProcessChangedProperties();
   }

   /// <summary>
   /// An oref counts as swizzled while it has a proxy table entry, even one whose target has been
   /// collected, or while it sits in the manual list of an open in progress.
   /// </summary>
   internal bool IsSwizzled(long oref)
   {
      return (this.proxies[oref] != null) || this.manuallySwizzledOrefs.Contains(oref);
   }

   /// <summary>
   /// Expects the oref to be in proxies, which AddProxyObj ensures by checking refCnt first. When
   /// the proxy was collected but the count is still held, a new proxy is built and stored in the
   /// same WeakReference, so the oref keeps one entry.
   /// </summary>
   private ICacheObject GetProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
   {
      WeakReference r = (WeakReference)proxies[oref];

      if (r.IsAlive)
      {
         return (ICacheObject)r.Target;
      }

      ICacheObject obj = CreateProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
      r.Target = obj;

      return obj;
   }

   /// <summary>
   /// Returns the live proxy or null; unlike the private overload it never builds a new one.
   /// </summary>
   internal ICacheObject GetProxyObj(long oref)
   {
      WeakReference r = (WeakReference)proxies[oref];

      if (r != null && r.IsAlive)
      {
         return (ICacheObject)r.Target;
      }

      return null;
   }

   /// <summary>
   /// The oref must already be tracked: unboxing a missing entry throws.
   /// </summary>
   internal void AddRef(ICacheObject obj)
   {
      int c = (int)this.refCnt[obj.Oref];
      this.refCnt[obj.Oref] = ++c;
   }

   internal int GetRefCount(long oref)
   {
      return (int)this.refCnt[oref];
   }

   /// <summary>
   /// Returns null for a non-positive oref or a missing class name. An oref seen before has its
   /// count raised and gets the existing or a rebuilt proxy; a new oref gets a fresh proxy
   /// registered with count 1. Opening the same oref twice leaves count 2 and, while it is alive,
   /// the same proxy instance.
   /// </summary>
   internal ICacheObject AddProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
   {
      if ((oref <= 0) || (srvClassName == null))
         return null;

      if (this.refCnt[oref] != null)
      {
         int c = (int)this.refCnt[oref];
         this.refCnt[oref] = ++c;
         return GetProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
      }

      ICacheObject obj = CreateProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
      AddProxyObj(obj);
      return obj;
   }

   /// <summary>
   /// Registers the proxy and sets its count to 1, replacing any earlier count for that oref.
   /// Proxies of generated classes without a loaded runtime definition are queued for
   /// GetRuntimeClassesDefs.
   /// </summary>
   internal void AddProxyObj(ICacheObject obj)
   {
      if ((obj.Oref <= 0) || (obj.ClassName.Length == 0))
         return;
      this.proxies[obj.Oref] = new WeakReference(obj);
      this.refCnt[obj.Oref] = 1;
      if (obj is CacheObject && obj.IsClassGenerated && (GetGenRuntimeClassDef(obj.ClassName) == null))
      {
         CacheObject tmp = obj as CacheObject;
         this.missingGenRuntimeClassDefs.Add(tmp);
      }
   }

   /// <summary>
   /// A client name supplied by the server takes precedence over the name derived from
   /// AppNamespace; GetType returns null when the assembly has no such type. GeneratedAssembly must
   /// be set.
   /// </summary>
   internal Type calcGeneratedProxyType(string srvClassName)
   {
      string clientName;
      if (this.classClientNames != null && this.classClientNames.ContainsKey(srvClassName))
      {
         clientName = (string)this.classClientNames[srvClassName];
      }
      else
      {
         clientName = CodeDOMGenerator.GetClientName(this.AppNamespace, srvClassName, ClientNameKind.CLIENT_CLASS_NAME);
      }
      return this.GeneratedAssembly.GetType(clientName);
   }

   /// <summary>
   /// Chooses the proxy class. DynamicMode and a missing GeneratedAssembly both give a plain
   /// CacheObject. Otherwise a caller-supplied clientType deriving from the object-collection
   /// classes is used as is; failing that, objTypeId decides, with tObject trying registered types,
   /// special cases, the generated assembly and finally clientType, and throwing when none is
   /// found. Each path ends with Init binding the proxy to this connection and oref.
   /// </summary>
   private ICacheObject CreateProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
   {
      ICacheObject obj = null;

      if (this.DynamicMode)
      {
         obj = new CacheObject();
         obj.Init(this, oref, srvClassName);
         return obj;
      }

      if (GeneratedAssembly == null)
      {
         obj = new CacheObject();
      }
      else
      {
         if (clientType != null)
         {
            // IsSubclassOf excludes the type itself, so passing exactly CacheListOfObjects or
            // CacheArrayOfObjects falls through to the objTypeId dispatch below.
            if (clientType.IsSubclassOf(typeof(CacheListOfObjects)) || clientType.IsSubclassOf(typeof(CacheArrayOfObjects)))
            {
               obj = (ICacheObject)System.Activator.CreateInstance(clientType);
            }
         }

         if (obj == null)
         {
            if (objTypeId == ClientObjTypeId.tObject)
            {
               Type proxyType = (Type)proxyTypes[srvClassName];
               if (proxyType == null)
               {
                  // Check the special cases first. CacheObject classes are a special case because we don't generate them client-side
                  // yet they have srv class names but can be found in the clientTypeName's method known to CodeDOMGenerator.
                  obj = CodeDOMGenerator.CreateClientObjectSpecial(srvClassName);
                  if (obj == null)
                  {
                     proxyType = calcGeneratedProxyType(srvClassName);
                  }
               }

               if (obj == null)
               {
                  if (proxyType == null)
                  {
                     // The caller's clientType is the last resort for tObject, reached only when
                     // no registered, special or generated type exists.
                     proxyType = clientType;
                  }
                  if (proxyType != null)
                  {
                     obj = (ICacheObject)System.Activator.CreateInstance(proxyType);
                  }
                  else
                  {
                     String errstr = "Cannot instantiate a proxy class for " + srvClassName;
                     errstr += ". Please check that you generated the proxy class and that the Application namespace is configured correctly.";
                     throw new CacheObjException(errstr);
                  }
               }
            }
            else if (objTypeId == ClientObjTypeId.tListOfDT)
            {
               obj = CreateListOfDT(colnTypeId);
            }
            else if (objTypeId == ClientObjTypeId.tListOfObj)
            {
               obj = new CacheListOfObjects();
            }
            else if (objTypeId == ClientObjTypeId.tArrayOfDT)
            {
               obj = CreateArrayOfDT(colnTypeId);
            }
            else if (objTypeId == ClientObjTypeId.tArrayOfObj)
            {
               obj = new CacheArrayOfObjects();
            }
            else if (objTypeId == ClientObjTypeId.tRelationship)
            {
               obj = new CacheRelationshipObject();
            }
            else
            {
               obj = new CacheObject();
            }
         }
      }

      obj.Init(this, oref, srvClassName);
      return obj;
   }

   /// <summary>
   /// Maps the element type id to a typed list; ids not listed here give a list of strings.
   /// </summary>
   internal ICacheObject CreateListOfDT(ClientTypeId colnTypeId)
   {
      switch (colnTypeId)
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
   /// Same mapping as CreateListOfDT for array collections, with the same string fallback.
   /// </summary>
   internal ICacheObject CreateArrayOfDT(ClientTypeId colnTypeId)
   {
      switch (colnTypeId)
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
   /// At count 1 the oref is forgotten in both tables and 0 is returned; otherwise the count is
   /// lowered and returned. A count of 3 becomes 2; a count of 1 becomes 0 and the oref disappears.
   /// The oref must be tracked.
   /// </summary>
   private int DecRefCnt(ICacheObject obj)
   {
      int c = (int)this.refCnt[obj.Oref];
      if (c == 1)
      {
         RemoveOref(obj.Oref);
         return 0;
      }
      else
      {
         c--;
         this.refCnt[obj.Oref] = c;
      }
      return c;
   }

   private void RemoveOref(long oref)
   {
      this.refCnt.Remove(oref);
      this.proxies.Remove(oref);
   }

   /// <summary>
   /// The server object is released only when the last client reference goes; the remaining count
   /// is returned either way.
   /// </summary>
   internal int CloseProxyObj(ICacheObject obj, bool useCache)
   {
      int refCount = DecRefCnt(obj);

      if (refCount > 0)
         return refCount;

      CloseSrvObj(obj.Oref, useCache);
      return refCount;
   }

   /// <summary>
   /// Forgets the oref whatever its count, since no live proxy is left to release it, then releases
   /// the server object.
   /// </summary>
   private void CloseUnreachableObj(long oref, bool useCache)
   {
      RemoveOref(oref);
      CloseSrvObj(oref, useCache);
   }

   /// <summary>
   /// When there is no cache and useCache is false, two messages go out: the decrement and then a
   /// sync.
   /// </summary>
   private void CloseSrvObj(long oref, bool useCache)
   {
      // With a cache the close is only queued, and travels in the common block of a later message.
      // With useCache false, MsgSync sends it at once. Without a cache, MsgDecRefCnt sends it at
      // once.
      if (cache != null)
      {
         cache.EnqueueClose(oref);
      }
      else
      {
         MsgDecRefCnt(oref);
      }

      if (!useCache)
      {
         MsgSync();
      }
   }

   /// <summary>
   /// Collects live proxies and dead orefs first, because closing changes the proxies table, which
   /// cannot be modified while it is enumerated. Each live proxy is closed until it reports
   /// disconnected, since one Close releases one reference: a proxy opened three times needs three
   /// calls. Dead orefs are then released, queued when a cache exists and sent directly otherwise,
   /// and all tables are reset.
   /// </summary>
   public void CloseAllObjects()
   {
      ExceptionIfNotOpen();
      lock (this)
      {
         ArrayList objectList = new ArrayList(proxies.Count);
         // Sized for the worst case; only the first i slots are filled.
         long[] wrList = new long[proxies.Count];
         int i = 0;
         foreach (DictionaryEntry e in proxies)
         {
            WeakReference r = (WeakReference)e.Value;

            if (r.IsAlive)
            {
               objectList.Add(r.Target);
            }
            else
            {
               wrList[i++] = (long)e.Key;
            }
         }

         foreach (ICacheObject obj in objectList)
         {
            if (obj != null)
            {
               while (obj.IsConnected)
               {
                  obj.Close();
               }
            }
         }
         int unreachableCount = i;
         for (i = 0; i < unreachableCount; i++)
         {
            CloseSrvObj(wrList[i], true);
         }
         // Clears whatever remains, including the change lists and the sweep heuristic.
         ResetProxyObjects();
      }
   }

   /// <summary>
   /// GetAllOpenObjects.
   /// Returns all cache objects that have been opened by this cache connection.
   /// If a client object is further garbage collected, it is not returned by this 
   /// method.
   /// </summary>
   public List<ICacheObject> GetAllOpenObjects()
   {
      // Takes a snapshot under the lock; proxies collected before the call are not included.
      ExceptionIfNotOpen();
      List<ICacheObject> v = new List<ICacheObject>();
      lock (this)
      {
         foreach (DictionaryEntry e in proxies)
         {
            WeakReference r = (WeakReference)e.Value;
            if (r.IsAlive)
            {
               v.Add(r.Target as ICacheObject);
            }
         }
      }
      return v;
   }

   /// <summary>
   /// Recalculates IsDescendantModified() flags for all objects currectly opened by this connection. 
   /// If you have many objects opened over a long period of time, and you need to know if
   /// there were any changes in a complex object graph, you can open all objects
   /// and call this method to recalculate IsDescendantModified() flags.
   /// This method ensures that <i>IsDescendantModified()</i> flag is propagated
   /// only to opened objects and does not create any Views, Iterators, or List(Array)Of(Object) cachesClientside.
   /// </summary>
   public void RecalcIsDescendantModified()
   {
      // Two passes over one snapshot: all flags are cleared first, then each modified object marks
      // its owners. A single pass could clear a flag that an earlier object had just set.
      // Collected proxies appear as null and are skipped.
      lock (this)
      {
         ExceptionIfNotOpen();
         ArrayList objectList = new ArrayList(proxies.Count);
         foreach (DictionaryEntry e in proxies)
         {
            WeakReference r = (WeakReference)e.Value;
            objectList.Add(r.Target);
         }

         foreach (ICacheObject obj in objectList)
         {
            if (obj != null)
            {
               obj.IsDescendantModified = false;
            }
         }

         foreach (ICacheObject obj in objectList)
         {
            if (obj != null && obj.IsModified)
            {
               obj.MarkPropertyOwnersDescendantModified();
            }
         }
      }
   }

   /// <summary>
   /// Dead orefs are collected before any is closed, for the same enumeration reason as in
   /// CloseAllObjects. With a cache the closes are only queued; without one each sends its own
   /// decrement message. SetMsg calls this when the heuristic fires.
   /// </summary>
   public void CloseAllUnreachableObjects()
   {
      lock (this)
      {
         ExceptionIfNotOpen();
         long[] wrList = new long[proxies.Count];
         int i = 0;
         foreach (DictionaryEntry e in proxies)
         {
            WeakReference r = (WeakReference)e.Value;
            if (!r.IsAlive)
            {
               wrList[i++] = (long)e.Key;
            }
         }

         int unreachableCount = i;
         for (i = 0; i < unreachableCount; i++)
         {
            CloseUnreachableObj(wrList[i], true);
         }
      }
   }

   /// <summary>
   /// Writes the return type id (-1 when there is none), the argument count, each argument's type
   /// id and value, then the by-reference count and 1-based positions. ByRef and ByRefCount are
   /// rebuilt here and later used by GetMtdResults. For arguments (a, byref b, byref c), ByRef
   /// becomes [1, 2] and the tail sent is 2, 2, 3.
   /// </summary>
   private void PutMtdSignature(CacheMethodSignature s)
   {
      if (s.ReturnValue == null)
         writer.PutNext((Int64)(-1));
      else
         writer.PutNext((Int64)s.ReturnValue.TypeId);

      writer.PutNext((Int64)s.Arguments.Count);

      int i = 0;
      s.ByRefCount = 0;
      foreach (CacheArgument arg in s.Arguments)
      {
         writer.PutNext((Int64)arg.TypeId);
         arg.PutNext(writer);

         if (arg.ByRef)
         {
            s.ByRef[s.ByRefCount] = i;
            s.ByRefCount++;
         }

         i++;
      }

      writer.PutNext(s.ByRefCount);
      for (i = 0; i < s.ByRefCount; i++)
         writer.PutNext(s.ByRef[i] + 1);
   }

   /// <summary>
   /// Reads the by-reference values at the positions PutMtdSignature recorded, then the return
   /// value; the reply carries them in this order.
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
   /// Handles output the server sends while a method runs, one chunk per pass until a terminating 1
   /// byte, which is consumed. Older servers send one string; newer ones send a count followed by
   /// pieces that are joined. A cache block may follow. The text goes to OutputRedirectionDelegate;
   /// then, for older servers or when nested calls are allowed, QUIT_CUR_LEVEL is sent so the
   /// server goes on, and its reply is read by the next pass.
   /// </summary>
   private void GetSrvOutput()
   {
      // Any byte other than 1 is the first byte of a chunk and is pushed back for the reader.
      while (input.ReadByte() != 1)
      {
         input.PutByteBack();

         String o;
         if (this.BindSrvVersion < CacheConnection.srvOutputBranch3)
         {
            reader.GetNext(out o);
         }
         else
         {
            int N;
            reader.GetNextNotNull(out N);
            // Emptied per chunk so pieces of the previous chunk are not repeated.
            srvOutput.Length = 0;

            for (int i = 0; i < N; i++)
            {
               reader.GetNext(out o);
               if (o != null)
                  srvOutput.Append(o);
            }
            o = srvOutput.ToString();
         }
         if (this.BindSrvVersion < optionalNestedCalls || this.AllowNestedCalls)
         {
            if (this.cache != null)
            {
               this.cache.GetNext(reader);
            }
         }

         // Exceptions from the delegate are swallowed so the reply is still read to its end and
         // the connection stays in step with the server.
         try
         {
            if (o != null)
               this.OutputRedirectionDelegate(o);
         }
         catch
         {
            Console.Error.WriteLine("uncaught exception during output redirection");
         }

         if (this.BindSrvVersion < optionalNestedCalls || this.AllowNestedCalls)
         {
            SetMsg(QUIT_CUR_LEVEL);
            SendMsg();
         }
      }
   }

   /// <summary>
   /// Reads the two nullable values the server sent, gives them to InputRedirectionDelegate and
   /// writes its answer straight into the current request stream; no new header is written through
   /// SetMsg.
   /// </summary>
   public void GetAndSendRedirectedInput()
   {
      long? inputLenPtr;
      long? inputTimePtr;

      reader.GetNext(out inputLenPtr);
      reader.GetNext(out inputTimePtr);

      String res = this.InputRedirectionDelegate(inputLenPtr, inputTimePtr);
      writer.PutNext(res);
      output.Flush();
   }

   /// <summary>
   /// Body shared by the start and reset messages: client version, cache flag 1 or 0, and two false
   /// flags. The cache choice is also stored in the connection info, so InitBindSvr and
   /// ResetConnection can later see what was negotiated.
   /// </summary>
   private void PutInitServerData()
   {
      writer.PutNext(CacheConnection.clientVersion);
      writer.PutNext(cache == null ? 0 : 1);
      writer.PutNext(false);
      writer.PutNext(false);
      this.device.ConnectionInfo.useObjBindCaching = this.cache != null;
   }

   /// <summary>
   /// Opens the binding session. The reply gives, in order: whether the server supports this
   /// client, the protocol version, two skipped error-code items, the zv value, a skipped encoding
   /// item, and the server job number, which must equal the client's. An optional feature list may
   /// follow.
   /// </summary>
   private void MsgStart()
   {
      SetMsg(INIT_DB_MSG);
      PutInitServerData();

      SendMsg();

      bool serverSupportsClient;
      reader.GetNextNotNull(out serverSupportsClient);
      if (!serverSupportsClient)
         throw new CacheUserErrorException("The server does not support this client. Please upgrade the client to a newer version.");
      reader.GetNextNotNull(out device.ConnectionInfo.objBindProtocol);
      reader.SkipNext();  // extended error codes
      reader.SkipNext();  // error extended codes limit
      reader.GetNextNotNull(out device.ConnectionInfo.zv);
      reader.SkipNext();  // cache encoding supported
      Int64 serverJobNumber;
      reader.GetNextNotNull(out serverJobNumber);
      if (serverJobNumber != this.CacheJobNumber)
         throw new CacheInternalException("Mismatch in client and server job number");
      // The feature list is a count followed by name and value pairs; known names set connection
      // flags and unknown ones have their value skipped, so added server features do not break
      // parsing. When the reply ends before the list, both flags keep their earlier values.
      if (!input.EOF)
      {
         int size;
         reader.GetNextNotNull(out size);
         for (var i = 0; i < size; i++)
         {
            string feature;
            reader.GetNextNotNull(out feature);
            switch(feature)
            {
               // features that we know are supported.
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

   /// <summary>
   /// MsgStop
   /// </summary>
   private void MsgStop()
   {
      MsgStop(false);
   }

   /// <summary>
   /// Ends the binding session. With LocalAccessAtDisconnect, errors are ignored and, when a cache
   /// exists, three zeros take the place of the cache block. The reply holds two error slots;
   /// nonzero codes are printed to standard error unless ignored, and never thrown.
   /// </summary>
   private void MsgStop(bool ignoreErrors)
   {
      if (LocalAccessAtDisconnect)
         ignoreErrors = true;

      SetMsg(DESTROY_DB_MSG);

      if (!LocalAccessAtDisconnect)
         PutCommon();
      else if (cache != null)
      {
         writer.PutNext(0);
         writer.PutNext(0);
         writer.PutNext(0);
      }

      SendMsg();

      GetNext(srvErr);
      if (!ignoreErrors)
      {
         if (srvErr.Code != 0)
            Console.Error.WriteLine("Cache' error: " + srvErr.Message);
      }

      GetNext(srvErr);
      if (!ignoreErrors)
      {
         if (srvErr.Code != 0)
            Console.Error.WriteLine("Cache' error: " + srvErr.Message);
      }
   }

   /// <summary>
   /// Writes the flags, the cache block or three zeros, and the init data again, then flushes
   /// without reading a reply; the next SetMsg calls IgnoreServerResponse before writing its
   /// header.
   /// </summary>
   private void MsgReset()
   {
      SetMsg(RESET_DB_MSG);
      writer.PutNext(1L); // include info flags
      writer.PutNext(0L); // info flags to include
      
      if (!LocalAccessAtDisconnect)
         PutCommon();
      else if (cache != null)
      {
         writer.PutNext(0);
         writer.PutNext(0);
         writer.PutNext(0);
      }
      PutInitServerData();

      SendMsg(false);
   }

   /// <summary>
   /// Sends the code and returns the single string of the reply; no common block is exchanged.
   /// </summary>
   public string MsgGetSrvError(int errCode)
   {
      SetMsg(SRV_ERR_MSG);
      writer.PutNext(errCode);

      SendMsg();

      string rv;
      reader.GetNext(out rv);
      return rv;
   }

   /// <summary>
   /// The data is followed by an empty item; the reply's error slot is read only to advance the
   /// stream, then the code and message are returned.
   /// </summary>
   internal void MsgGetStatusInfo(byte[] data, out string code, out string message)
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
   /// Reads object descriptors until a null or empty one, remembering each oref as swizzled. For a
   /// class without a loaded runtime definition, a throwaway proxy of the registered or generated
   /// type is built and queued only so GetRuntimeClassesDefs fetches that definition; it is not
   /// entered in the proxy tables.
   /// </summary>
   private void GetOrefsForObjPropertyPaths()
   {
      while (true)
      {
         String descr;
         long oref = -1;
         String clsName = null;

         reader.GetNext(out descr);
         if (descr == null || descr == "")
            break;

         CacheObject.ParseObjDescr(descr, out oref, out clsName);
         this.manuallySwizzledOrefs.Add(oref);

         if (this.GetGenRuntimeClassDef(clsName) == null)
         {
            Type clientType = proxyTypes[clsName] as Type;
            if (clientType == null)
            {
               clientType = calcGeneratedProxyType(clsName);
            }
            if (clientType != null)
            {
               object obj = System.Activator.CreateInstance(clientType);
               if (obj is CacheObject)
               {
                  CacheObject tmp = obj as CacheObject;
                  tmp.Init(this, oref, clsName);
                  this.missingGenRuntimeClassDefs.Add(tmp);
               }
            }
         }
      }
   }

   /// <summary>
   /// Walks a dotted path by reflection: each step marks the property swizzled and reads it, which
   /// builds its proxy from the orefs just received. For "Home.City" it marks and reads Home on
   /// obj, then City on that value. It stops at a null value; each segment must be a readable
   /// public property and each intermediate value a CacheObject.
   /// </summary>
   private void AccessPropertyPath(CacheObject obj, string propertyPath)
   {
      char[] periodSeparator = new char[] { '.' };
      string[] properties = propertyPath.Split(periodSeparator);

      object currObj = obj;
      for (int i = 0; i < properties.Length; ++i)
      {
         if (currObj == null)
            break;

         (currObj as CacheObject).MarkPropertySwizzled(properties[i]);
         currObj = currObj.GetType().GetProperty(properties[i]).GetValue(currObj, null);
      }
   }

   /// <summary>
   /// A string id selects OPENID_OBJ_MSG and also sends the class name; a byte-array id selects
   /// OPEN_OBJ_MSG without it. Newer servers get the mode marker, the paths and an empty
   /// terminator, so a null path list is sent as an empty one. The reply order is path descriptors,
   /// common block, then the object in the common result.
   /// </summary>
   private ICacheObject MsgOpenObj(String srvClassName, Object _id, int concurrency, int timeout, Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
   {
      status = new CacheStatus(this);

      if (_id is string)
         SetMsg(OPENID_OBJ_MSG);
      else
         SetMsg(OPEN_OBJ_MSG);

      PutCommon();

      if (_id is string)
         writer.PutNext(srvClassName);
      writer.PutNext(_id);
      writer.PutNext(concurrency);
      writer.PutNext(timeout);
      if (this.BindSrvVersion >= CacheConnection.propertyPathsBranch)
      {
         writer.PutNext(CacheConnection.openObjPropertyPathsSimpleList);
         if (propertyPaths != null)
         {
            System.Collections.IEnumerator pp_itor = propertyPaths.GetEnumerator();
            while (pp_itor.MoveNext())
               writer.PutNext(pp_itor.Current);
         }
         writer.PutNext();
      }

      SendMsg();

      if (this.BindSrvVersion >= CacheConnection.propertyPathsBranch)
      {
         this.GetOrefsForObjPropertyPaths();
      }

      GetCommon();

      // Must run right after GetCommon, before srvErr is overwritten by another reply.
      SetOpenObjStatus(status);

      // The object comes from the common result block, not from the main stream.
      ICacheObject res = CacheObject.GetNext(this, cmnResReader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, clientType);
      // On a failed open the caller gets the status and whatever object the reply carried, and the
      // path walk is skipped.
      if (!status.IsOK)
         return res;

      // Runtime definitions queued while reading descriptors are loaded before the paths are
      // walked, and the manual swizzle list is cleared afterwards.
      if (this.BindSrvVersion >= CacheConnection.propertyPathsBranch && propertyPaths != null)
      {
         this.GetRuntimeClassesDefs();
         CacheObject tmp = res as CacheObject;
         if (tmp.IsClassGenerated)
         {
            foreach (string propertyPath in propertyPaths)
            {
               this.AccessPropertyPath(tmp, propertyPath);
            }
         }
         this.manuallySwizzledOrefs.Clear();
      }
      return res;
   }

   /// <summary>
   /// The error data of OPEN_OBJ_ERR holds a typed value: a type id, consumed here, followed by the
   /// status itself, parsed through streamElem. With no error the status is set to OK.
   /// </summary>
   private void SetOpenObjStatus(CacheStatus status)
   {
      if (srvErr.Code == (long)SrvErrorType.OPEN_OBJ_ERR)
      {
         streamElem.CopyFrom(srvErr.Data);
         long val;
         streamElemReader.GetNextNotNull(out val); // consume result type Id for $ST, which is Status
         status.GetNext(streamElemReader);
      } else
      {
         status.SetOK();
      }
   }

   /// <summary>
   /// Releases one server reference. Only an error slot comes back, with no common block, so this
   /// works with or without a cache; a nonzero code throws.
   /// </summary>
   private void MsgDecRefCnt(long oref)
   {
      SetMsg(DEC_OBJ_REF_CNT_MSG);

      writer.PutNext(oref);

      SendMsg();

      GetNext(srvErr);
      if (srvErr.Code != 0)
         throw new CacheObjException(srvErr.Message);
   }

   /// <summary>
   /// MsgSetProperty.
   /// </summary>
   /// <param name="oref">Target object oref.</param>
   /// <param name="propName">Property Name.</param>
   /// <param name="s">Arguments list and return type spec for ObjectScript's "set tOref.tPropName = tVal".</param>
   private void MsgSetProperty(long oref, string propName, CacheMethodSignature s)
   {
      // Sends the oref, the name, and the type id and value of the first argument only, then
      // applies the collection changes the reply reported.
      SetMsg(SET_PROP_MSG);

      PutCommon();

      writer.PutNext(oref);
      writer.PutNext(propName);

      CacheArgument arg = (CacheArgument)s.Arguments[0];
      writer.PutNext((int)arg.TypeId);
      arg.PutNext(writer);

      SendMsg();

      GetCommon();

      UpdateChangedObjects(oref, s.internalCall);
   }

   /// <summary>
   /// MsgGetProperty.
   /// </summary>
   /// <param name="oref">Target object oref.</param>
   /// <param name="propName">Property Name.</param>
   /// <param name="s">Returna type spec for ObjectScript's "set tVal = tOref.tPropName".</param>
   private void MsgGetProperty(long oref, string propName, CacheMethodSignature s)
   {
      // The expected type id travels with the request; the value follows the common block and is
      // read into the return slot.
      SetMsg(GET_PROP_MSG);

      PutCommon();

      writer.PutNext(oref);
      writer.PutNext(propName);
      writer.PutNext((int)s.ReturnValue.TypeId);

      SendMsg();

      GetCommon();

      s.ReturnValue.GetNext(reader);

      UpdateChangedObjects(oref, s.internalCall);
   }

   /// <summary>
   /// MsgRunMethod
   /// </summary>
   /// <param name="oref">
   /// The target object oref, ignored for class methods,
   /// can be set to any value.
   /// </param>
   /// <param name="clsName"></param>
   /// <param name="mtdName"></param>
   /// <param name="s"></param>
   private void MsgRunMethod(long oref, String clsName, String mtdName, CacheMethodSignature s)
   {
      // The nesting level is raised for the whole exchange and restored in finally, even when the
      // reply throws. A call without a return value goes as RUN_PROC_MSG. The reply is read as
      // output chunks, method exception flags with the common block, by-reference results, then
      // collection changes.
      try
      {
         this.runMtdLevel++;

         SetMsg(s.ReturnValue == null ? RUN_PROC_MSG : RUN_FUNC_MSG);

         PutCommon();

         writer.PutNext(oref);
         writer.PutNext(clsName);
         writer.PutNext(mtdName);

         PutMtdSignature(s);
         // Newer servers also receive whether nested calls are allowed.
         if (this.BindSrvVersion >= CacheConnection.optionalNestedCalls)
         {
            writer.PutNext(AllowNestedCalls);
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
   /// Newer servers send exception flags before the common block; nonzero flags are parsed into a
   /// method exception that is thrown only after GetCommon has consumed the rest, so the stream
   /// stays aligned. An error found by GetCommon is thrown first and wins.
   /// </summary>
   private void GetMtdCommon()
   {
      CacheUserMethodException ex = null;

      if (this.BindSrvVersion >= mtdExceptions)
      {
         int flags;

         this.reader.GetNextNotNull(out flags);
         if (flags != 0)
         {
            CacheUserMethodExceptionInfo errInfo = new CacheUserMethodExceptionInfo(this.reader, flags);
            ex = new CacheUserMethodException(this, errInfo);
         }
      }

      GetCommon();

      if (ex != null)
      {
         throw ex;
      }
   }

   /// <summary>
   /// Empty credentials are sent as null. The reply is a count followed by that many names.
   /// </summary>
   private String[] MsgGetNamespaces(String username, String password)
   {
      SetMsg(GET_NAMESPACES_MSG);

      if (username == "") username = null;
      if (password == "") password = null;
      writer.PutNext(username);
      writer.PutNext(password);

      SendMsg();

      Int32 count;
      reader.GetNextNotNull(out count);
      String[] nsps = new String[count];

      for (int i = 0; i < count; i++)
      {
         reader.GetNext(out nsps[i]);
      }

      return nsps;
   }

   /// <summary>
   /// Exchanges only the common block, which carries closes queued in the cache and reads the cache
   /// block back.
   /// </summary>
   private void MsgSync()
   {
      SetMsg(SYNC_MSG);

      PutCommon();

      SendMsg();

      GetCommon();
   }

   /// <summary>
   /// Values are sent as integers in the transaction request.
   /// </summary>
   private enum TransactionKind
   {
      START = 1,
      COMMIT = 2,
      ROLLBACK = 3,
      LEVEL = 4,
   }

   /// <summary>
   /// Only LEVEL reads a result, the level from the common result block; every other kind reports
   /// -1.
   /// </summary>
   private void MsgTransaction(TransactionKind cmdId, out int tlevel)
   {
      SetMsg(TRANS_MSG);

      PutCommon();

      writer.PutNext((int)cmdId);

      SendMsg();

      GetCommon();

      if (cmdId == TransactionKind.LEVEL)
      {
         long? level;
         this.cmnResReader.GetNext(out level);
         tlevel = (int)level.Value;
      }
      else
      {
         tlevel = -1;
      }
   }

   /// <summary>
   /// Waits for the reply but reads nothing from it.
   /// </summary>
   private void MsgSetQueryRuntimeMode(QueryRuntimeMode mode)
   {
      SetMsg(QUERY_RUNTIME_MODE_MSG);

      writer.PutNext((int)mode);

      SendMsg();
   }

   /// <summary>
   /// Uses the collection's own message kind and returns the main reader positioned at the reply;
   /// parsing it is left to the caller, and no common block is read here.
   /// </summary>
   internal MsgReader MsgInitCollection(CacheCollection coln)
   {
      SetMsg(coln.InitMessage);

      writer.PutNext(coln.Oref);

      SendMsg();

      return reader;
   }


   /// <summary>
   /// Requests all elements; the second value is 1 here. Newer servers send a type id and
   /// descriptor pair per element, used by elements the collection still needs to initialize and
   /// skipped otherwise, so exactly coln.Count pairs are read. The caller then reads the elements
   /// from the common result reader.
   /// </summary>
   internal MsgReader MsgGetListOfObjectsElements(CacheListOfObjects coln)
   {
      SetMsg(GET_LIST_OF_OBJECTS_ELEMS_MSG);

      PutCommon();

      writer.PutNext(coln.Oref);
      writer.PutNext(1);
      writer.PutNext(coln.Count);

      SendMsg();

      // Remember the colnElem parameters for the elems already in a collection.
      // Next call to GetListOrArrayOfObjects() will create a new element and 
      // call ProcessObject with these parameters.
      if (this.BindSrvVersion >= CacheConnection.colnMsgBranch)
      {
         long? colnElemTypeId;
         string colnElemDescr;
         for (int i = 0; i < coln.Count; ++i)
         {
            if (coln.ShouldInitColnElem(i))
            {
               reader.GetNext(out colnElemTypeId);
               reader.GetNext(out colnElemDescr);
               coln.InitColnElem(i, colnElemTypeId, colnElemDescr);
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
   /// Unlike the list form, each element starts with its key, which decides whether its pair is
   /// used.
   /// </summary>
   internal MsgReader MsgGetArrayOfObjectsElements(CacheArrayOfObjects coln)
   {
      SetMsg(GET_ARRAY_OF_OBJECTS_ELEMS_MSG);

      PutCommon();

      writer.PutNext(coln.Oref);
      writer.PutNext((string)null); // this mode does not support subscripting
      writer.PutNext(coln.Count);
      writer.PutNext(1); // recursiveMode

      SendMsg();

      if (this.BindSrvVersion >= CacheConnection.colnMsgBranch)
      {
         string colnKey;
         long? colnElemTypeId;
         string colnElemDescr;
         for (int i = 0; i < coln.Count; ++i)
         {
            reader.GetNext(out colnKey);
            if (coln.ShouldInitColnElem(colnKey))
            {
               reader.GetNext(out colnElemTypeId);
               reader.GetNext(out colnElemDescr);
               coln.InitColnElem(colnKey, colnElemTypeId, colnElemDescr);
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
   /// Depends on the feature flag from the MsgStart reply. The collection reads all its objects
   /// from the main stream before the common block.
   /// </summary>
   internal void MsgOpenAllObjects(CacheListOfObjects coln)
   {
      if (!ConnectionInfo.supportMsgOpenAllObjects)
         throw new NotSupportedException("The server does not support recursive OpenAllObjects");
      
      SetMsg(OPEN_ALL_OBJECTS);

      PutCommon();

      writer.PutNext(coln.Oref);
      if (this.BindSrvVersion >= propertyPathsColnBranch)
         writer.PutNext((long) OpenAllObjectsMessageKind.OPEN_ALL_OBJECTS_LIST_RECURSIVE);

      SendMsg();

      coln.GetAllObjects(reader);

      GetCommon();
   }

   /// <summary>
   /// Per class: the name, its paths and an empty terminator; a final empty item ends the map.
   /// {"A": ["x", "y"]} is sent as A, x, y, empty, empty.
   /// </summary>
   private void SendColnPropertyPaths(Dictionary<string, System.Collections.IEnumerable> propertyPaths)
   {
      foreach (string key in propertyPaths.Keys)
      {
         System.Collections.IEnumerable paths = propertyPaths[key];
         writer.PutNext(key);
         foreach (string path in paths)
            writer.PutNext(path);
         writer.PutNext();
      }
      writer.PutNext();
   }

   /// <summary>
   /// Reply order: element count, the elements, path descriptors, then the common block. Runtime
   /// definitions are loaded before the paths are walked on each element, and the manual swizzle
   /// list is cleared at the end.
   /// </summary>
   internal void MsgOpenAllObjects(ICacheObject coln, Dictionary<string, System.Collections.IEnumerable> propertyPaths, out List<ICacheObject> colnObjects)
   {
      if (this.BindSrvVersion < CacheConnection.propertyPathsColnBranch)
         throw new NotSupportedException("The server does not support OpenAllObjects with property paths.");

      SetMsg(OPEN_ALL_OBJECTS);
      PutCommon();
      writer.PutNext(coln.Oref);
      writer.PutNext((long)OpenAllObjectsMessageKind.OPEN_ALL_OBJECTS_LIST_WITH_PROPERTY_PATHS);
      this.SendColnPropertyPaths(propertyPaths);
      SendMsg();

      int size;
      reader.GetNextNotNull(out size);
      colnObjects = new List<ICacheObject>(size);
      for (int i = 0; i < size; ++i)
      {
         ICacheObject res = CacheObject.GetNext(this, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
         colnObjects.Add(res);
      }
      GetOrefsForObjPropertyPaths();
      GetCommon();
      GetRuntimeClassesDefs();
      this.MsgOpenAllObjectsAccessPropertyPaths(colnObjects, propertyPaths);
      this.manuallySwizzledOrefs.Clear();
   }

   /// <summary>
   /// Same as the list form, except each element is preceded by its key and the result is keyed.
   /// </summary>
   internal void MsgOpenAllObjects(ICacheObject coln, Dictionary<string, System.Collections.IEnumerable> propertyPaths, out Dictionary<string, ICacheObject> colnObjects)
   {
      if (this.BindSrvVersion < CacheConnection.propertyPathsColnBranch)
         throw new NotSupportedException("The server does not support OpenAllObjects with property paths.");

      SetMsg(OPEN_ALL_OBJECTS);
      PutCommon();
      writer.PutNext(coln.Oref);
      writer.PutNext((long)OpenAllObjectsMessageKind.OPEN_ALL_OBJECTS_ARRAY_WITH_PROPERTY_PATHS);
      this.SendColnPropertyPaths(propertyPaths);
      SendMsg();

      int size;
      reader.GetNextNotNull(out size);
      colnObjects = new Dictionary<string, ICacheObject>(size);
      for (int i = 0; i < size; ++i)
      {
         string key;
         reader.GetNext(out key);
         ICacheObject res = CacheObject.GetNext(this, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
         colnObjects.Add(key, res);
      }
      GetOrefsForObjPropertyPaths();
      GetCommon();
      GetRuntimeClassesDefs();
      this.MsgOpenAllObjectsAccessPropertyPaths(colnObjects.Values, propertyPaths);
      this.manuallySwizzledOrefs.Clear();
   }

   /// <summary>
   /// A class key applies to an element whose type is the registered client type for that key or
   /// derives from it; keys with no registered type match nothing.
   /// </summary>
   private void MsgOpenAllObjectsAccessPropertyPaths(System.Collections.IEnumerable colnObjects, Dictionary<string, System.Collections.IEnumerable> propertyPaths)
   {
      foreach (ICacheObject o in colnObjects)
      {
         if (o is CacheObject)
         {
            CacheObject tmp = o as CacheObject;
            foreach (string clsName in propertyPaths.Keys)
            {
               Type t = proxyTypes[clsName] as Type;
               Type objType = tmp.GetType();
               if (t != null && (objType.IsSubclassOf(t) || objType == t))
               {
                  System.Collections.IEnumerable paths = propertyPaths[clsName];
                  foreach (string path in paths)
                  {
                     this.AccessPropertyPath(tmp, path);
                  }
               }
            }
         }
      }
   }

   /// <summary>
   /// Reads one object and, when it is an object list, object array or relationship, all of its
   /// contents from the same stream.
   /// </summary>
   internal ICacheObject MsgOpenAllObjectsElem()
   {
      ICacheObject tmp = CacheObject.GetNext(this, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
      if (tmp is CacheListOfObjects)
         (tmp as CacheListOfObjects).GetAllObjects(reader);
      else if (tmp is CacheArrayOfObjects)
         (tmp as CacheArrayOfObjects).GetAllObjects(reader);
      else if (tmp is CacheRelationshipObject)
         (tmp as CacheRelationshipObject).GetAllObjects(reader);
      return tmp;
   }

   /// <summary>
   /// Both the error slot and the status are read before anything is thrown; a server error takes
   /// priority over a failed status.
   /// </summary>
   internal void GetErrorAndStatus()
   {
      GetNext(this.srvErr);

      CacheStatus status = CacheStatus.GetNext(this, reader);

      if (srvErr.Code != 0)
         throw new CacheObjException(srvErr.Message);

      if (status != null && !status.IsOK)
         throw new CacheObjException(status.Message);
   }

   private void GetClassInfo(String clsName, MetaInfoKind kind)
   {
      SetMsg(CLASS_INFO_MSG);
      writer.PutNext((Int64)kind);
      writer.PutNext(clsName);
      SendMsg();

      GetErrorAndStatus();
   }

   /// <summary>
   /// Older servers use CLASS_INFO_MSG; newer ones get a one-class CLASSES_INFO_MSG request with
   /// "/norecursive" and "dyn", a status, then a keyword-tagged collection holding at most one
   /// definition. Any other keyword is skipped and the result stays null. The result is stored in
   /// dynClassDefs, where Hashtable.Add throws if the name is already there.
   /// </summary>
   internal DynClassDef MsgGetDynClassDef(String clsName)
   {
      DynClassDef result = null;

      if (this.BindSrvVersion < CacheConnection.metaInfoBranch6)
      {
         GetClassInfo(clsName, MetaInfoKind.META_INFO_LB);

         result = new DynClassDef(clsName, reader, this);
      }
      else
      {
         this.SetMsg(CacheConnection.CLASSES_INFO_MSG);
         this.writer.PutNext(1L);  // number of classes 
         this.writer.PutNext(clsName);
         this.writer.PutNext("/norecursive");
         this.writer.PutNext("dyn");
         this.SendMsg();

         CacheStatus status = new CacheStatus(this);
         status.GetNext(this.reader);
         if (!status.IsOK)
            status.ThrowException();

         bool seenClsDef = false;
         reader.SkipNext(); // coln count
         switch (Meta_info_parser.get_keyword(this.input, reader))
         {
            case 1:
               while (!Meta_info_parser.ColnAtEnd(this.input, this.reader))
               {
                  if (seenClsDef)
                     throw new CacheMetaInfoException("Unexpected number of classes");
                  seenClsDef = true;
                  result = new DynClassDef(this, this.input, this.reader);
               }
               break;
            default:
               Meta_info_parser.skip_rest_coln(this.input, this.reader, false);
               break;
         }
      }

      lock (this.dynClassDefs)
      {
         this.dynClassDefs.Add(clsName, result);
      }

      return result;
   }

   /// <summary>
   /// Sends the names and, for newer servers, a request to include base classes. Returns null with
   /// a failed status; otherwise every name up to the end of the reply, each followed by a skipped
   /// status item.
   /// </summary>
   internal ArrayList MsgGetClassesDependencies(String[] clsNames, out CacheStatus status)
   {
      SetMsg(CLASSES_DEP_MSG);

      writer.PutNext(clsNames.Length);
      for (int i = 0; i < clsNames.Length; i++)
      {
         writer.PutNext(clsNames[i]);
      }
      if (BindSrvVersion >= CacheConnection.metaInfoBranch3)
      {
         writer.PutNext(true);  // incl base classes
      }

      SendMsg();

      status = new CacheStatus(this, reader);
      if (!status.IsOK)
         return null;

      ArrayList res = new ArrayList();

      while (!input.EOF)
      {
         string clsName;
         reader.GetNext(out clsName);
         res.Add(clsName);
         reader.SkipNext(); // Status code from oref.MetaInfo(stream)
      }

      return res;
   }

   /// <summary>
   /// Newer servers are told the last definition version the client supports: "gen" below
   /// metaInfoBranch7, "genwd" from it on. Older servers reply with a status and definition per
   /// class until the end, failures going to errors; newer ones send one status and a
   /// keyword-tagged collection, and a failed status returns null.
   /// </summary>
   internal ArrayList MsgGetClassesDefs(String[] clsNames, out ArrayList errors)
   {
      SetMsg(CLASSES_INFO_MSG);

      this.writer.PutNext(clsNames.Length);
      for (int i = 0; i < clsNames.Length; i++)
      {
         this.writer.PutNext(clsNames[i]);
      }
      if (this.BindSrvVersion >= CacheConnection.metaInfoBranch6)
      {
         // the below assumes that this.BindSrvVersion is >= CacheConnection.metaInfoBranch4.
         this.writer.PutNext("");  // FLAGS
         string supportedVersion = this.BindSrvVersion < CacheConnection.metaInfoBranch7 ? "gen" : "genwd";
         this.writer.PutNext(supportedVersion);  // LAST_SUPPORTED_VERSION
      }

      SendMsg();

      ArrayList result = new ArrayList();
      errors = new ArrayList();
      CacheStatus status = new CacheStatus(this);
      if (this.BindSrvVersion < CacheConnection.metaInfoBranch4)
      {
         while (!input.EOF)
         {
            status.GetNext(this.reader);
            if (status.IsOK)
            {
               result.Add(new GenClassDef(this, input, reader));
            }
            else
            {
               errors.Add(status);
               status = new CacheStatus(this);
            }
         }
      }
      else
      {
         status.GetNext(reader);
         if (!status.IsOK)
         {
            errors.Add(status);
            return null;
         }
         reader.SkipNext(); // coln count
         switch (Meta_info_parser.get_keyword(input, reader))
         {
            case 1:
               while (!Meta_info_parser.ColnAtEnd(input, reader))
               {
                  result.Add(new GenClassDef(this, input, reader));
               }
               break;
            default:
               Meta_info_parser.skip_rest_coln(input, reader, false);
               break;
         };
      }

      return result;
   }

   /// <summary>
   /// Only names without a loaded definition are requested; when all are loaded no message is sent.
   /// The whole exchange runs under the dictionary lock, and each parsed definition is stored by
   /// its class name.
   /// </summary>
   internal void GetRuntimeClassesDefs(List<string> clsNames)
   {
      lock (this.genRuntimeClassDefs)
      {
         List<string> missing = new List<string>(clsNames.Count);
         for (int i = 0; i < clsNames.Count; ++i)
         {
            if (!this.genRuntimeClassDefs.ContainsKey(clsNames[i]))
               missing.Add(clsNames[i]);
         }
         if (missing.Count == 0)
            return;

         this.SetMsg(CLASSES_INFO_MSG);

         this.writer.PutNext(missing.Count);
         for (int i = 0; i < missing.Count; i++)
         {
            this.writer.PutNext(missing[i]);
         }

         this.writer.PutNext("/norecursive");
         this.writer.PutNext("gru");  // FLAGS

         this.SendMsg();

         CacheStatus status = new CacheStatus(this);
         status.GetNext(this.reader);
         if (!status.IsOK)
            status.ThrowException();

         this.reader.SkipNext(); // coln count
         switch (Meta_info_parser.get_keyword(this.input, this.reader))
         {
            case 1:
               while (!Meta_info_parser.ColnAtEnd(this.input, this.reader))
               {
                  GenRuntimeClassDef o = new GenRuntimeClassDef(this, this.input, this.reader);
                  this.genRuntimeClassDefs.Add(o.ClassName, o);
               }
               break;
            default:
               Meta_info_parser.skip_rest_coln(this.input, this.reader, false);
               break;
         }
      }
   }

   /// <summary>
   /// Gathers the class names each pending proxy needs, plus its own class under new object
   /// dispatch, and fetches the missing ones. It then links the definitions by BaseClassDef in list
   /// order, stopping at the first that already has a base: for names [C, B, A] it sets C's base to
   /// B and B's to A. Each such proxy is validated, and the pending list is emptied.
   /// </summary>
   internal void GetRuntimeClassesDefs()
   {
      List<string> tmp = new List<string>();
      foreach (CacheObject o in this.missingGenRuntimeClassDefs)
      {
         o.AddToRuntimeMetaInfoClassListWrapper(tmp);
         if (this.NewObjectDispatch)
         {
            tmp.Add(o.ClassName);
         }
      }

      lock (this.genRuntimeClassDefs)
      {
         this.GetRuntimeClassesDefs(tmp);
         foreach (CacheObject o in this.missingGenRuntimeClassDefs)
         {
            tmp.Clear();
            o.AddToRuntimeMetaInfoClassListWrapper(tmp);
            if (tmp.Count > 0)
            {
               GenRuntimeClassDef previous = this.genRuntimeClassDefs[tmp[0]];
               for (int i = 1; previous.BaseClassDef == null && i < tmp.Count; ++i)
               {
                  GenRuntimeClassDef current = this.genRuntimeClassDefs[tmp[i]];
                  previous.BaseClassDef = current;
                  previous = current;
               }
               o.ValidateRuntimeMetaInfoWrapper(this);
            }
         }
      }
      this.missingGenRuntimeClassDefs.Clear();
   }

   /// <summary>
   /// Unlike GetGenRuntimeClassDef, throws KeyNotFoundException for a class that is not loaded.
   /// </summary>
   internal GenRuntimeClassDef GetRuntimeClassDef(string ClassName)
   {
      lock (this.genRuntimeClassDefs)
      {
         return this.genRuntimeClassDefs[ClassName];
      }
   }
   
   /// <summary>
   /// Sends the MDX text and the argument count (0 for null) followed by each key and value;
   /// returns the main reader at the reply for the caller to parse.
   /// </summary>
   internal MsgReader MsgDeepSeePrepareAndExecuteQueryImpl(byte[] msg, string mdx, Dictionary<string, object> args)
   {
      SetMsg(msg);

      writer.PutNext(mdx);
      if (args == null)
      {
         writer.PutNext(0L);
      }
      else
      {
         writer.PutNext(args.Count);
         foreach (KeyValuePair<string, object> kv in args)
         {
            writer.PutNext(kv.Key);
            writer.PutNext(kv.Value);
         }
      }

      SendMsg();

      return reader;
   }

   internal MsgReader MsgDeepSeePrepareAndExecuteQuery(string mdx, Dictionary<string, object> args)
   {
      return this.MsgDeepSeePrepareAndExecuteQueryImpl(DS_PREPARE_AND_EXECUTE_QUERY, mdx, args);
   }

   internal MsgReader MsgDeepSeePrepareAndExecuteQueryInBatch(string mdx, Dictionary<string, object> args)
   {
      return this.MsgDeepSeePrepareAndExecuteQueryImpl(DS_PREPARE_AND_EXECUTE_QUERY_IN_BATCH, mdx, args);
   }

   /// <summary>
   /// Sends the query oref and the ordinal; the reply is left to the caller.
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
   /// Waits for the reply but reads nothing from it.
   /// </summary>
   internal void MsgDeepSeeCloseQuery(long queryOref)
   {
      SetMsg(DS_CLOSE_QUERY);

      writer.PutNext(queryOref);
      
      SendMsg();
   }

   /// <summary>
   /// True exactly when a client cache exists.
   /// </summary>
   public bool UseCache
   {
      get
      {
         return this.cache != null;
      }
   }

   /// <summary>
   /// Value read from the MsgStart reply.
   /// </summary>
   public string ServerZV
   {
      get
      {
         return device.ConnectionInfo.zv;
      }
   }

   /// <summary>
   /// Opens with caching on.
   /// </summary>
   public override void Open()
   {
      InitBindSvr(true, true);
   }

   public void Open(bool useCache)
   {
      InitBindSvr(useCache, true);
   }

   /// <summary>
   /// Under the connection lock it opens the base connection when asked, selects ODBC query mode,
   /// copies the server versions and rebuilds the streams. With LocalAccessAtDisconnect, proxies
   /// left from a previous session are detached and dropped and the cache is reset before the
   /// streams; otherwise the cache is reset after them. A new session starts when none exists; an
   /// existing one with a different cache setting is stopped and restarted.
   /// </summary>
   internal void InitBindSvr(bool useCache, bool initADO)
   {
      lock (this)
      {
         LogHelper log = null;

         if (this.ConnectionParams.logFile != null)
         {
            log = new LogHelper(this.ConnectionParams.logFile, "useCache: " + useCache);
         }

         using (log)
         {
            if (initADO)
            {
               base.Open();
            }
            this.SetQueryRuntimeMode(QueryRuntimeMode.ODBC);
            this.cacheMajorVersion = this.CacheMajorVersion;
            this.cacheMinorVersion = this.CacheMinorVersion;
            if (this.LocalAccessAtDisconnect)
            {
               DropConnectionAllObjects();
               ResetProxyObjects();
               ResetCache(useCache);
            }
            ResetIO();
            if (!this.LocalAccessAtDisconnect)
            {
               ResetCache(useCache);
            }
            ResetClassDefs();
            if (device.ConnectionInfo.objBindProtocol == 0.0M)
            {
               MsgStart();
            }
            else if (useCache != device.ConnectionInfo.useObjBindCaching)
            {
               // miss match in cache flag
               this.ResetCache(device.ConnectionInfo.useObjBindCaching);
               // The cache was just set back to the negotiated state so this MsgStop writes the
               // block the server expects; a session negotiated with caching and reopened with
               // Open(false) ends here and restarts without a cache.
               MsgStop();
               this.ResetCache(useCache);
               MsgStart();
            }
            // Client names are loaded once per connection object, when requested and not yet
            // loaded.
            if (this.classClientNames == null && this.GetClientNamesFromServer)
               this.GetClassClientNames();
         }
      } // end of lock
   }

   /// <summary>
   /// Takes this connection's dictionaries from MetaInfoContainer.
   /// </summary>
   internal void ResetClassDefs()
   {
      this.genRuntimeClassDefs = MetaInfoContainer.GetGenRuntimeClassDefsDict(this);
      this.dynClassDefs = MetaInfoContainer.GetDynClassDefsDict(this);
   }

   /// <summary>
   /// Turning caching off drops the cache; turning it on creates one or clears the existing one.
   /// </summary>
   internal void ResetCache(bool useCache)
   {
      if (!useCache)
      {
         this.cache = null;
      }
      else
      {
         if (this.cache == null)
         {
            this.cache = new Cache(this);
         } else
         {
            this.cache.Clear();
         }
      }
   }

   /// <summary>
   /// Forgets all proxies and change tracking locally; nothing is sent to the server.
   /// </summary>
   internal void ResetProxyObjects()
   {
      this.proxies.Clear();
      this.refCnt.Clear();
      this.objGCHeuristic.Reset();
      this.changedObjects.Clear();
      this.updatedChangedObjects.Clear();
      this.changedProperties.Clear();
   }

   /// <summary>
   /// Detaches each live proxy from the connection; the tables themselves are left for the caller
   /// to clear.
   /// </summary>
   internal void DropConnectionAllObjects()
   {
      foreach (DictionaryEntry item in this.proxies)
      {
         WeakReference wr = (WeakReference)item.Value;
         if (wr.Target != null)
            (wr.Target as ICacheObject).DropConnection();
      }
   }

   /// <summary>
   /// Unless LocalAccessAtDisconnect is set, proxies are detached and forgotten and the cache is
   /// reset to the negotiated setting. Servers that reported reset support get a base reset without
   /// a message and then MsgReset; others get a base reset with a message and a full MsgStop and
   /// MsgStart.
   /// </summary>
   internal override void ResetConnection(bool sendMessage)
   {
      if (!this.LocalAccessAtDisconnect)
      {
         DropConnectionAllObjects();
         ResetProxyObjects();
         ResetCache(ConnectionInfo.useObjBindCaching);
      }

      ResetIO();
      if (this.ConnectionInfo.supportMsgReset)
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

   /// <summary>
   /// Releases all proxies, syncs so queued closes reach the server, then resets the session.
   /// </summary>
   public void Reset()
   {
      CloseAllObjects();
      ForceSync();
      ResetConnection(true);
   }

   // Calls sendTwoFactorToken() if not authenticated, or calls Open() if authenticated.
   public bool isTwoFactorEnabledOpen()
   {
      // An open connection returns false at once. Otherwise the base connection opens; if no token
      // has been sent yet and two-factor authentication is enabled, true tells the caller to send
      // one and the binding session waits. Otherwise the binding session starts without reopening
      // the base.
      if (IsOpen)
         return false;

      // call Open() to eventually authenticate. At this point, it will
      // not make it past the OpenInternal() method if the user fails 
      // to authenticate; thus, not yet calling InitBindSvr().
      base.Open();

      if (!this.ConnectionParams.twoFactorCalled)
      {
         if (this.isTwoFactorEnabled())
         {
            return true;
         }
      }

      InitBindSvr(true, false);
      return false;
   }

   // Call sendTwoFactorToken() any additional number of times,
   // and then call Open() or isTwoFactorEnabledOpen() once.
   public void sendTwoFactorToken(string tokenName)
   {
      // The token is sent only on the first call; each call then starts the binding session
      // without reopening the base connection.
      if (!this.ConnectionParams.twoFactorCalled)
      {
         sendTwoFactorToken_Internal(tokenName);
         this.ConnectionParams.twoFactorCalled = true;
      }

      InitBindSvr(true, false);
   }
   
   private void OpenInternal()
   {
      // Opens only the base connection and rebuilds the streams; no binding session is started,
      // which is all GetNamespaces needs.
      base.OpenInternal();

      ResetIO();
   }

   /// <summary>
   /// True for server 5.2 and for any major version above 5: 5.1 and 5.3 give false, 5.2 and 6.0
   /// give true. Passed to every reader and writer built in ResetIO.
   /// </summary>
   internal bool ServerCLEDouble
   {
      get
      {
         return (ConnectionInfo.serverMajorVersion == 5 && ConnectionInfo.serverMinorVersion == 2) ||
            (ConnectionInfo.serverMajorVersion > 5);
      }
   }

   /// <summary>
   /// The first call builds the readers and writers around the shared conversion buffer, with a
   /// 32768-byte input and a 32120-byte output buffer. Later calls keep the same instances and only
   /// rebind them to the device's current streams and server encoding, so references held to them
   /// elsewhere stay valid.
   /// </summary>
   private void ResetIO()
   {
      if (this.input == null)
      {
         streamElemReader = new SysListMsgReader(streamElem, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
         cmnSysListReader = new SysListMsgReader(null, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
         cmnSysListWriter = new SysListMsgWriter(null, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
         cmnResReader = new SysListMsgReader(cmnRes, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
         input = new MsgInputStream(device.inputStream, 32768, this);
         reader = new SysListMsgReader(input, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
         output = new MsgOutputStream(device.outputStream, 32120, this);
         writer = new SysListMsgWriter(output, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
      } else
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
   /// Under the lock: when the connection is open and not pooled, proxies are closed unless
   /// LocalAccessAtDisconnect is set, and the session is ended with MsgStop. Gateway connections
   /// skip the base Close(true).
   /// </summary>
   public override void Close()
   {
      lock (this)
      {
         LogHelper log = null;

         if (this.ConnectionParams.logFile != null)
         {
            log = new LogHelper(this.ConnectionParams.logFile);
         }

         using (log)
         {
            if (State != System.Data.ConnectionState.Closed && !this.InPool)
            {
               if (!this.LocalAccessAtDisconnect)
               {
                  CloseAllObjects();
               }
               MsgStop();
            }

            if (!this.IsGateway)
            {
               Close(true);
            }
         }
      } // end of lock
   }

   /// <summary>
   /// Runs the class-index stored procedure and maps each server class that has a client name to
   /// that name, prefixed by its client namespace when one exists: namespace P and client name N
   /// give P.N. Any failure leaves the map null, so derived names are used instead.
   /// </summary>
   internal void GetClassClientNames()
   {
      try
      {
         CacheCommand cmd = new CacheCommand("{ call %Dictionary.ClassDefinition_ClassIndex }", this);
         CacheDataReader rdr = cmd.ExecuteReader();
         this.classClientNames = new Hashtable();
         while (rdr.Read())
         {
            string className = (string)rdr["ClassName"];
            object clientName = rdr["ClientName"];
            if (clientName != DBNull.Value)
            {
               string packageName = CodeDOMGenerator.GetClientNamespace(this.AppNamespace, className);
               if (packageName != "")
               {
                  clientName = packageName + '.' + clientName;
               }
               this.classClientNames[className] = (string)clientName;
            }
         }
      }
      catch (Exception)
      {
         this.classClientNames = null;
      }
   }

   /// <summary>
   /// OpenProxyObj.
   /// Instantiates a client (proxy) object for a server class by a given ID and
   /// opens the corresponding server object.
   /// </summary>
   /// 
   /// <param name="srvClassName">Server class name.</param>
   /// 
   /// <param name="id">Object ID.</param>
   /// <param name="concurrency">Desired concurrency level, it can be -1, 0, or 1:
   /// <para> -1 -- Use Cache default concurrency level. </para>
   /// <para>  0 -- No concurrency.</para>
   /// <para>  1 -- Server-based lock.</para>
   /// </param>

   /// <param name="timeout">Lock timeout value for concurrency level 1. It can be -1 or an
   /// integer value: 
   /// <para>-1 -- Use Cache default value.</para>
   /// <para>0 or positive integer -- Lock timeout value in seconds.</para></param>

   /// <param name="clientType">NET CacheObject subclass, as returned by GetClientType().
   /// A new object of the clientType will be created and returned instead of a default
   /// generated class for the current application namespace or base CacheObject class.
   /// </param>

   /// <param name="status">Returns a CacheStatus object.</param>

   /// <returns>Returns a CacheObject client object instantiated for the server class.</returns>

   public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency, int timeout,
      Type clientType, out CacheStatus status)
   {
      // Every string-id overload reaches MsgOpenObj; those omitting concurrency or timeout pass -1
      // for them.
      ExceptionIfNotOpen();

      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, null, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency, Type clientType, out CacheStatus status)
   {
      return OpenProxyObj(srvClassName, id, concurrency, -1, clientType, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, String id, Type clientType, out CacheStatus status)
   {
      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, String id, Type clientType)
   {
      CacheStatus s;

      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out s);
   }

   public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency, int timeout,
      Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
   {
      ExceptionIfNotOpen();
      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, propertyPaths, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, String id, Type clientType, System.Collections.IEnumerable propertyPaths)
   {
      ExceptionIfNotOpen();
      CacheStatus s;
      return MsgOpenObj(srvClassName, id, -1, -1, clientType, propertyPaths, out s);
   }

   public ICacheObject OpenProxyObj(String srvClassName, String id, int concurrency, Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
   {
      ExceptionIfNotOpen();
      return MsgOpenObj(srvClassName, id, concurrency, -1, clientType, propertyPaths, out status);
   }

   /// <summary>
   /// Byte-array ids take the OPEN_OBJ_MSG path, which does not send the server class name.
   /// </summary>
   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, int concurrency, int timeout, 
      Type clientType, out CacheStatus status)
   {
      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, null, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, int concurrency, Type clientType, out CacheStatus status)
   {
      return OpenProxyObj(srvClassName, id, concurrency, -1, clientType, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, Type clientType, out CacheStatus status)
   {
      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, Type clientType)
   {
      CacheStatus s;

      return OpenProxyObj(srvClassName, id, -1, -1, clientType, out s);
   }

   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, int concurrency, int timeout,
      Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
   {
      return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, propertyPaths, out status);
   }

   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, Type clientType, System.Collections.IEnumerable propertyPaths)
   {
      CacheStatus s;

      return MsgOpenObj(srvClassName, id, -1, -1, clientType, propertyPaths, out s);
   }

   public ICacheObject OpenProxyObj(String srvClassName, Byte[] id, int concurrency, Type clientType, System.Collections.IEnumerable propertyPaths, out CacheStatus status)
   {
      return MsgOpenObj(srvClassName, id, concurrency, -1, clientType, propertyPaths, out status);
   }

   /// <summary>
   /// CreateNew()
   /// Calls the OnNew() projection of a Cache server class.
   /// </summary>
   /// <param name="clsName">
   /// Cache' class name of the object to be created
   /// </param>
   /// <param name="res">
   /// Client object to be instantiated.
   /// </param>
   /// <param name="args">
   /// Arguments of the Cache' OnNew() method.
   /// </param>
   internal void CreateNew(string clsName, ICacheObject res, params object[] args)
   {
      // Null arguments are rejected before anything is written. %New runs as a class method with
      // oref -1, each argument typed as a string unless it is a CacheDate. The reply descriptor
      // gives the oref and class; res is initialized and registered with count 1 only when a class
      // came back. Unlike MsgRunMethod, the nesting level is not raised, and PostProcessing in
      // finally loads res's runtime definition.
      foreach (object arg in args)
      {
         if (arg == null)
            throw new CacheUserErrorException("Null arguments are not supported in the projection of %OnNew()");
      }

      SetMsg(RUN_FUNC_MSG);

      PutCommon();

      writer.PutNext((long)-1); // oref

      writer.PutNext(clsName);
      writer.PutNext("%New");

      CacheMethodSignature s = GetMtdSignature();
      try
      {
         s.SetReturnType(this, ClientTypeId.tObject);
         foreach (object arg in args)
         {
            ClientTypeId tid = ClientTypeId.tString;
            if (arg is CacheDate)
               tid = ClientTypeId.tDate;

            s.Add(arg, this, null, tid, false);
         }

         PutMtdSignature(s);
         if (this.BindSrvVersion >= CacheConnection.optionalNestedCalls)
         {
            writer.PutNext(AllowNestedCalls);
         }

         SendMsg();
         GetSrvOutput();

         GetMtdCommon();

         string descr;
         reader.GetNext(out descr);

         long oref;
         CacheObject.ParseObjDescr(descr, out oref, out clsName);

         if (clsName != null)
         {
            res.Init(this, oref, clsName);
            AddProxyObj(res);
         }
      }
      finally
      {
         s.Clear();
         PostProcessing();
      }
   }
   
   /// <summary>
   /// Null when no cache is in use.
   /// </summary>
   internal byte[] GetOid(long oref)
   {
      if (this.cache == null)
         return null;
      return cache.GetOid(oref);
   }

   /// <summary>
   /// On a miss for an object property that is already swizzled, the return value is cleared before
   /// the caller falls back to the server.
   /// </summary>
   private bool GetPropertyFromCache(CacheObject obj, string propName, int ii, int jj, CacheMethodSignature s)
   {
      bool fOk = this.cache.GetProperty(obj.Oref, propName, ii, jj, s.ReturnValue);
      if (!fOk && s.ReturnValue is CacheObjReturnValue && obj.IsPropertySwizzled(propName))
         ((CacheObjReturnValue)(s.ReturnValue)).MakeNull();
      return fOk;
   }

   /// <summary>
   /// ii values of -1 and -2 go to the server, as does any cache miss; sentMsg reports which
   /// happened. An object value is also recorded as the owner's property reference.
   /// </summary>
   internal void GetProperty(CacheObject obj, string propName, int ii, int jj, CacheMethodSignature s, out bool sentMsg)
   {
      if (cache != null && ii != -1 && ii != -2 && GetPropertyFromCache(obj, propName, ii, jj, s))
      {
         sentMsg = false;
      }
      else
      {
         sentMsg = true;
         MsgGetProperty(obj.Oref, propName, s);
      }

      if (s.ReturnValue is CacheObjReturnValue)
      {
         ICacheObject val = ((CacheObjReturnValue)(s.ReturnValue)).Value;
         obj.UpdatePropertyRef(propName, val, true);
      }
   }

   /// <summary>
   /// With a cache and ii not -1 or -2, the value goes only to the cache and no message is sent;
   /// the cache reports whether the property changed. A change notification is queued when it did
   /// or when a message was sent.
   /// </summary>
   internal void SetProperty(CacheObject obj, string propName, int ii, int jj, int modFlag, CacheMethodSignature s, out bool sentMsg)
   {
      bool modifiedPropCached = false;
      if (cache != null && ii != -1 && ii != -2)
      {
         sentMsg = false;
         modifiedPropCached = this.cache.SetProperty(obj.Oref, propName, ii, jj, modFlag, s);
      }
      else
      {
         sentMsg = true;
         MsgSetProperty(obj.Oref, propName, s);
      }
      if (s.Arguments[0] is CacheObjArgument)
      {
         ICacheObject val = ((CacheObjArgument)(s.Arguments[0])).Value;
         obj.UpdatePropertyRef(propName, val, false);
      }
      if (modifiedPropCached || sentMsg)
      {
         this.AddChangedProperty(obj, propName);
      }
   }

   /// <summary>
   /// Instance methods pass the object's oref and class; RunClassMethod passes -1 as the oref.
   /// </summary>
   internal void RunMethod(CacheObject obj, string mtdName, CacheMethodSignature s)
   {
      MsgRunMethod(obj.Oref, obj.ClassName, mtdName, s);
   }

   internal void RunClassMethod(string clsName, string mtdName, CacheMethodSignature s)
   {
      MsgRunMethod(-1, clsName, mtdName, s);
   }
   
   /// <summary>
   /// Gets all namespaces available on the server.
   /// The username and the password of the connection string are used to get the list of namespaces.
   /// </summary>
   /// <returns>array of strings</returns>
   public string[] GetNamespaces()
   {
      // Pooling=False is appended so a fresh physical connection is used, and only the base
      // connection is opened; the connection string keeps the addition. The credentials come from
      // that string.
      try
      {
         this.ConnectionString = this.ConnectionString + "Pooling=False;";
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

      NameValueCollection coll = CacheADOConnection.ParseConnectionString(this.ConnectionString);
      string username = coll["USER ID"];
      string password = coll["PASSWORD"];

      // A server refusal becomes Access Denied; I/O failures of either kind fall back to
      // GetNamespacesSQL, and any other failure becomes an internal error. Each branch closes the
      // internal connection first.
      try
      {
         string[] res = MsgGetNamespaces(username, password);
         CloseInternal();
         return res;
      }
      catch (SrvException)
      {
         CloseInternal();
         throw new CacheUserErrorException("Access Denied");
      }
      catch (System.IO.IOException)
      {
         CloseInternal(); // we are unable to talk using our protocol, we should reconnect
         return GetNamespacesSQL();
      } catch (MsgIOException)
      {
         CloseInternal();
         return GetNamespacesSQL();
      }
      catch (Exception)
      {
         CloseInternal();
         throw new CacheInternalException("Internal error");
      }
   }

   /// <summary>
   /// Appends a namespace setting to the connection string, opens a full connection, collects the
   /// first column of the namespace list query and closes in finally.
   /// </summary>
   internal string[] GetNamespacesSQL()
   {
      try
      {
         this.ConnectionString = ConnectionString + "Namespace = %CACHELIB;";
         Open();

         CacheCommand cmd = GetQuery("%RoutineMgr", "NamespaceList");
         CacheDataReader rdr = cmd.ExecuteReader();

         ArrayList array = new ArrayList();

         while (rdr.Read())
         {
            array.Add((string)rdr.GetValue(0));
         }

         return (string[]) array.ToArray(typeof (string));
      }
      finally
      {
         Close();
      }
   }

   /// <summary>
   /// Public form of MsgSync for an open connection.
   /// </summary>
   public void ForceSync()
   {
      ExceptionIfNotOpen();
      MsgSync();
   }

   /// <summary>
   /// Returns false when closed, when the mode is unchanged, or when the request throws
   /// CacheObjException; the new mode is recorded before the message is sent.
   /// </summary>
   public bool SetQueryRuntimeMode(QueryRuntimeMode mode)
   {
      try
      {
         if (!IsOpen || ConnectionParams.queryruntimemode == mode)
            return false;

         ConnectionParams.queryruntimemode = mode;

         MsgSetQueryRuntimeMode(mode);

         return true;
      }
      catch (CacheObjException)
      {
         return false;
      }
   }

   /// <summary>
   /// Served from the dictionary when present; otherwise fetched under the same lock, which
   /// MsgGetDynClassDef takes again without blocking because monitors are reentrant.
   /// </summary>
   internal DynClassDef GetDynClassDef(String clsName)
   {
      lock (dynClassDefs)
      {
         DynClassDef result = (DynClassDef)dynClassDefs[clsName];
         if (result != null)
            return result;

         return MsgGetDynClassDef(clsName);
      }
   }

   public CacheCommand GetQuery(String clsName, String queryName)
   {
      ExceptionIfNotOpen();

      int parCount;
      return GetQueryInternal(clsName, queryName, out parCount);
   }

   /// <summary>
   /// Calls getQueryInfo with 1, the class and the query name, copies the binary result into
   /// streamElem and parses it through the shared reader: a status, the stored procedure name and
   /// the parameter count, from which the call text of the returned command is built.
   /// </summary>
   public CacheCommand GetQueryInternal(String clsName, String queryName, out int parCount)
   {
      lock (this)
      {
         CacheMethodSignature s = GetMtdSignature();
         try
         {
            Int64? id = 1;
            s.SetReturnType(this, ClientTypeId.tBinary);
            s.Add(id, false);
            s.Add(clsName, false);
            s.Add(queryName, false);
            RunClassMethod("%Library.CPPStoredProc", "getQueryInfo", s);
            byte[] bytes = ((CacheBinaryReturnValue)(s.ReturnValue)).Value;

            this.streamElem.CopyFrom(bytes);
         }
         finally
         {
            s.Clear();
            PostProcessing();
         }

         SysListMsgReader reader = this.GetCmnSysListReader(this.streamElem);
         CacheStatus status = new CacheStatus(this, reader);
         if (!status.IsOK)
            throw new CacheObjException(status.Message);

         string stProcNameRes;
         reader.GetNextNotNull(out stProcNameRes);
         reader.GetNextNotNull(out parCount);
         return new CacheCommand(CodeDOMGenerator.GetStoredProcCall(stProcNameRes, parCount), this);
      }
   }
   
   public delegate bool AddPropertyOwnerDelegate(ICacheObject owned, ICacheObject owner, string propName);
   public AddPropertyOwnerDelegate AddPropertyOwnerCallback = null;
   /// <summary>
   /// Sent with each method call to newer servers and checked by SetMsg; off by default, so a
   /// nested method call throws.
   /// </summary>
   public bool AllowNestedCalls = false;
   
   /// <summary>
   /// GenProxies
   /// </summary>
   /// 
   /// <param name="classes_itor">
   ///   <para>Iterator over a collection containing names of server classes.</para></param>
   /// 
   /// <param name="options">
   ///   <para>Code generation options.</para></param>
   /// 
   /// <param name="errors">
   ///   <para>Collection of CacheStatus objects corresponding to errors that occur
   ///   during code generation.</para></param>
   /// 
   /// <remarks>Returns a .NET code DOM tree containing proxy classes for the given Cache classes.
   /// The corresponding program code can be generated using {@link System.CodeDom.Compiler.CodeDomProvider}.
   /// </remarks>
   public System.CodeDom.CodeNamespaceCollection GenProxies(System.Collections.IEnumerator classes_itor,
      GeneratorOptions options, System.Collections.IList errors)
   {
      // Newer servers have runtime update turned on. A test connection needs runtime info on both
      // servers, otherwise this throws before any work.
      if (this.BindSrvVersion >= CacheConnection.metaInfoBranch6)
      {
         options.UseRuntimeUpdate = true;
      }
      if (options.TestConnection != null)
      {
         if (options.TestConnection.BindSrvVersion < CacheConnection.metaInfoBranch6)
         {
            string error = "Cannot check the generated code because the test server doesn't provide proxy runtime info.";
            throw new CacheUserErrorException(error);
         }
         if (!options.UseRuntimeUpdate)
         {
            string error = "Cannot check the generated code because the server doesn't provide proxy runtime info.";
            throw new CacheUserErrorException(error);
         }
      }
      // Throws unless the server grants the developer role.
      this.CheckDeveloperRole();

      CodeNamespaceCollection tree = new CodeNamespaceCollection();

      // convert classes_itor to array
      classes_itor.Reset();
      int clsCount = 0;
      while (classes_itor.MoveNext())
         clsCount++;
      // The iterator is walked twice, so it must support Reset; after this Reset one MoveNext puts
      // it on the first name.
      classes_itor.Reset();

      string[] stClassNames = new string[clsCount];

      classes_itor.MoveNext();
      int ii = 0;
      while (ii < clsCount)
      {
         stClassNames[ii] = (string)classes_itor.Current;
         ii++;
         classes_itor.MoveNext();
      }

      ArrayList relatedClassDefs = null;
      // Older servers need the dependency list first and then the definitions, with definition
      // errors added while generation carries on; newer servers take the names directly, and any
      // error returns null. A failed dependency status returns the empty tree.
      if (this.BindSrvVersion < CacheConnection.metaInfoBranch4)
      {
         CacheStatus status;
         ArrayList relatedClassNames = MsgGetClassesDependencies(stClassNames, out status);
         if (!status.IsOK)
         {
            errors.Add(status);
            return tree;
         }

         String[] relatedClassNamesArray = (String[])relatedClassNames.ToArray(typeof(string));
         ArrayList getClassesDefsErrors;
         relatedClassDefs = MsgGetClassesDefs(relatedClassNamesArray, out getClassesDefsErrors);
         foreach (CacheStatus err in getClassesDefsErrors)
            errors.Add(err);
      }
      else
      {
         ArrayList getClassesDefsErrors;
         relatedClassDefs = MsgGetClassesDefs(stClassNames, out getClassesDefsErrors);
         if (getClassesDefsErrors.Count != 0)
         {
            foreach (CacheStatus err in getClassesDefsErrors)
               errors.Add(err);
            return null;
         }
      }
      CodeDOMGenerator codeDOMGenerator = new CodeDOMGenerator(options);
      // Dictionary.Add throws if two definitions share a class name.
      Dictionary<string, GenClassDef> classDefDictionary = new Dictionary<string, GenClassDef>(relatedClassDefs.Count);
      foreach (GenClassDef classDef in relatedClassDefs)
      {
         classDefDictionary.Add(classDef.ClassName, classDef);
      }
      codeDOMGenerator.RelatedClassDefs = classDefDictionary;

      foreach (GenClassDef classDef in relatedClassDefs)
      {
         // One namespace is added per generated definition; system classes are left out when
         // SkipSystemAPIs is set.
         if (options.SkipSystemAPIs && classDef.IsSystem)
            continue;
         codeDOMGenerator.ClassDef = classDef;
         tree.Add(codeDOMGenerator.BuildCodeDOMGraph());
      }

      // Compares each definition with the runtime definition on the test server and reports
      // differences to TestConnectionResults, which defaults to the console. A writer other than
      // the console is closed at the end.
      if (options.TestConnection != null)
      {
         if (options.TestConnectionResults == null)
            options.TestConnectionResults = Console.Out;
         TextWriter results = options.TestConnectionResults;
         string indent = "   ";
         bool foundChanges = false;

         List<string> classNames = new List<string>(relatedClassDefs.Count);
         foreach (GenClassDef classDef in relatedClassDefs)
         {
            classNames.Add(classDef.ClassName);
         }
         options.TestConnection.GetRuntimeClassesDefs(classNames);
         foreach (GenClassDef code in relatedClassDefs)
         {
            // GetRuntimeClassDef throws when the test server did not return this class.
            GenRuntimeClassDef runtime = options.TestConnection.GetRuntimeClassDef(code.ClassName);
            bool attrChanged;
            List<string> propertiesChanged;
            List<string> propertiesMissing;
            List<string> methodsChanged;
            List<string> methodsMissing;
            List<string> queriesChanged;
            List<string> queriesMissing;

            bool ok = runtime.Validate(code, options.IgnoreChanges, out attrChanged,
               out propertiesChanged, out propertiesMissing, out methodsChanged, out methodsMissing,
               out queriesChanged, out queriesMissing);

            if (!ok)
            {
               if (!foundChanges)
               {
                  results.WriteLine("Found some API changes.");
                  foundChanges = true;
               }
               results.WriteLine();
               results.WriteLine("Class " + code.ClassName);
               if (attrChanged)
                  results.WriteLine("Changed attributes.");
               if (propertiesChanged.Count > 0)
               {
                  results.WriteLine("Changed Properties:");
                  foreach (string propertyName in propertiesChanged)
                  {
                     results.WriteLine(indent + propertyName);
                  }
               }
               if (propertiesMissing.Count > 0)
               {
                  results.WriteLine("Missing Properties:");
                  foreach (string propertyName in propertiesMissing)
                  {
                     results.WriteLine(indent + propertyName);
                  }
               }
               if (methodsChanged.Count > 0)
               {
                  results.WriteLine("Changed Methods:");
                  foreach (string methodName in methodsChanged)
                  {
                     results.WriteLine(indent + methodName);
                  }
               }
               if (methodsMissing.Count > 0)
               {
                  results.WriteLine("Missing Methods:");
                  foreach (string methodName in methodsMissing)
                  {
                     results.WriteLine(indent + methodName);
                  }
               }
               if (queriesChanged.Count > 0)
               {
                  results.WriteLine("Changed Queries:");
                  foreach (string queryname in queriesChanged)
                  {
                     results.WriteLine(indent + queryname);
                  }
               }
               if (queriesMissing.Count > 0)
               {
                  results.WriteLine("Missing Queries:");
                  foreach (string queryname in queriesMissing)
                  {
                     results.WriteLine(indent + queryname);
                  }
               }
            }
         }
         if (!foundChanges)
            results.WriteLine("The generated API is compatible with the test server.");
         if (results != Console.Out)
            results.Close();
      }

      return tree;
   }

   private CodeCompileUnit CreateProxyCompileUnit(System.Collections.IEnumerator classes_itor,
      GeneratorOptions options, System.Collections.IList errors)
   {
      // Returns null when errors holds anything after generation, including entries the caller put
      // there before.
      CodeNamespaceCollection tree = GenProxies(classes_itor, options, errors);

      if (errors.Count > 0)
         return null;

      CodeCompileUnit compileUnit = new CodeCompileUnit();
      foreach (CodeNamespace ns in tree)
      {
         compileUnit.Namespaces.Add(ns);
      }

      return compileUnit;
   }

   /// <summary>
   /// Writes a separator line and a provider-version line prefixed with the target language's
   /// comment marker, then the generated code; the indented writer is closed before the file
   /// writer.
   /// </summary>
   private void GenSourceFile(CodeDomProvider codeGenerator,
      CodeCompileUnit compileUnit, GeneratorOptions options,
      string filename)
   {
      // Generate source file.
      StreamWriter sw = new StreamWriter(filename, false);
      IndentedTextWriter tw = new
      IndentedTextWriter(sw, "   ");

      string comment = options.UseCSharp ? "//" : "'";

      tw.Write(comment);
      tw.WriteLine("------------------------------------------------------------------------------");
      tw.WriteLine(string.Format("{0} CacheProvider version: {1}", comment, "2018.1.9.805"));
      codeGenerator.GenerateCodeFromCompileUnit(compileUnit, tw, null);

      // Close the output file.
      tw.Close();
      sw.Close();
   }

   /// <summary>
   /// GenSourceFile
   /// <para>Generates a source code file containing the proxy classes.
   /// Calls {@link GenProxies} for class generation. </para>
   /// </summary>
   /// 
   /// <param name="filename">Name of the output file.</param>
   /// 
   /// <param name="codeGenerator">{@link CodeDOMProvider} instantiated for a target language.</param>
   /// 
   /// <param name="classes_itor">See {@link GenProxies}.</param>
   /// <param name="options">See {@link GenProxies}.</param>
   /// <param name="errors">See {@link GenProxies}.</param>
   /// 
   public void GenSourceFile(string filename, CodeDomProvider codeGenerator,
      System.Collections.IEnumerator classes_itor,
      GeneratorOptions options,
      System.Collections.IList errors)
   {
      // The language flag follows the provider type and later picks the comment marker in the
      // file.
      ExceptionIfNotOpen();

      if (codeGenerator is Microsoft.CSharp.CSharpCodeProvider)
      {
         options.UseCSharp = true;
      } else
      {
         options.UseCSharp = false;
      }

      CodeCompileUnit compileUnit = CreateProxyCompileUnit(classes_itor, options, errors);

      if (errors.Count > 0)
         return;

      GenSourceFile(codeGenerator, compileUnit, options, filename);
   }

   /// <summary>
   /// GenMultipleSourceFiles
   /// <para>Generates multiple source code files (one per generated namespace) containing the proxy classes.
   /// Calls {@link GenProxies} for class generation. </para>
   /// </summary>
   /// 
   /// <param name="dirPath">Name of the output directory.</param>
   /// <param name="ext">Extension to append to the generated files.</param>
   /// 
   /// <param name="codeGenerator">{@link CodeDOMProvider} instantiated for a target language.</param>
   /// 
   /// <param name="classes_itor">See {@link GenProxies}.</param>
   /// <param name="options">See {@link GenProxies}.</param>
   /// <param name="errors">See {@link GenProxies}.</param>
   /// 
   public void GenMultipleSourceFiles(string dirPath, string ext,
      CodeDomProvider codeGenerator,
      System.Collections.IEnumerator classes_itor,
      GeneratorOptions options,
      System.Collections.IList errors)
   {
      // Only a non-C# provider changes UseCSharp; otherwise the caller's setting stays. One file
      // is written per namespace, named from the namespace with dots turned into underscores and
      // its first type: namespace App.Model with first type Person and ext .cs gives
      // App_Model_Person.cs. A backslash is added to dirPath when missing.
      ExceptionIfNotOpen();

      if (!(codeGenerator is Microsoft.CSharp.CSharpCodeProvider))
      {
         options.UseCSharp = false;
      }

      CodeNamespaceCollection tree = GenProxies(classes_itor, options, errors);

      if (errors.Count > 0)
         return;

      if (!dirPath.EndsWith("\\"))
         dirPath += "\\";

      foreach (CodeNamespace proxyNs in tree)
      {
         CodeCompileUnit cu = new CodeCompileUnit();
         cu.Namespaces.Add(proxyNs);
         IEnumerator proxyTypes = proxyNs.Types.GetEnumerator();

         proxyTypes.MoveNext();
         string className = ((CodeTypeDeclaration)proxyTypes.Current).Name;

         string nsName = proxyNs.Name;
         nsName = nsName.Replace('.', '_');

         string filename = dirPath + nsName + "_" + className + ext;
         this.GenSourceFile(codeGenerator, cu, options, filename);
      }
   }

   public static string ConnectDlg()
   {
      // Shows the connection dialog and returns the string it produced on OK, otherwise an empty
      // string.
      string svr = "";
      string fmt = "";
      string timeout = "";
      string php = "";
      string connStr = "";

      if (CConnectionsInterface.InvokeDialog(ref svr, ref connStr, ref fmt, ref timeout, ref php) == System.Windows.Forms.DialogResult.OK)
      {
         return connStr;
      }
      return "";
   }

   public void CheckDeveloperRole()
   {
      // A cached true skips the server call, while a cached false checks again. If the server call
      // throws CacheObjException, the role is treated as granted and cached. A failed status is
      // cached and thrown.
      ExceptionIfNotOpen();

      if (developerRole.HasValue && (bool)developerRole)
         return;
      CacheMethodSignature s = GetMtdSignature();
      try
      {
         s.SetReturnType(this, ClientTypeId.tStatus);
         try
         {
            RunClassMethod("%Library.RoutineMgr", "CheckDeveloperRole", s);
         }
         catch (CacheObjException)
         {
            developerRole = true;
            return;
         }
         CacheStatus st = ((CacheStatusReturnValue)(s.ReturnValue)).Value;
         developerRole = st.IsOK;
         if (!st.IsOK)
            throw new CacheObjException(st.Message);
      }
      finally
      {
         s.Clear();
      }
   }

   public static string GetDotNetConnectionString(string nativeConnStr)
   {
      // Parses the form shown in ErrStr in order: host after the first colon up to '[', port
      // between the brackets, then namespace and user each up to the next colon, and the rest as
      // the password. "cn_iptcp:srv[100]:NS:u:p" gives "Server = srv; Port = 100; Namespace = NS;
      // User ID = u; Password = p". Missing later parts end the result early.
      string ErrStr = "invalid connection string; the format is cn_iptcp:host[port]:namespace:user:password";
      var bld = new StringBuilder();
      int colonInd = nativeConnStr.IndexOf(':') + 1;
      if (colonInd == -1)
         throw new CacheObjException(ErrStr);
      int parenthInd = nativeConnStr.IndexOf('[');
      if (parenthInd == -1)
         throw new CacheObjException(ErrStr);

      bld.Append("Server = ");
      bld.Append(nativeConnStr.Substring(colonInd, parenthInd - colonInd));

      colonInd = parenthInd + 1;
      parenthInd = nativeConnStr.IndexOf(']', colonInd);
      if (parenthInd == -1)
         throw new CacheObjException(ErrStr);

      bld.Append("; Port = ");
      bld.Append(nativeConnStr.Substring(colonInd, parenthInd - colonInd));

      // Adding 2 skips the closing bracket and the colon after it.
      colonInd = parenthInd + 2;
      parenthInd = nativeConnStr.IndexOf(':', colonInd);
      if (parenthInd == -1)
         return bld.ToString();

      bld.Append("; Namespace = ");
      bld.Append(nativeConnStr.Substring(colonInd, parenthInd - colonInd));

      colonInd = parenthInd + 1;
      parenthInd = nativeConnStr.IndexOf(':', colonInd);
      if (parenthInd == -1)
         return bld.ToString();

      bld.Append("; User ID = ");
      bld.Append(nativeConnStr.Substring(colonInd, parenthInd - colonInd));

      colonInd = parenthInd + 1;

      bld.Append("; Password = ");
      bld.Append(nativeConnStr.Substring(colonInd));

      return bld.ToString();
   }

   public static string GetNativeConnectionString(string dotnetConnStr)
   {
      // Builds the native form from the parsed keys; a missing key contributes nothing and leaves
      // its separators in place.
      NameValueCollection e = CacheADOConnection.ParseConnectionString(dotnetConnStr);

      StringBuilder bld = new StringBuilder("cn_iptcp:");
      bld.Append(e["SERVER"]);

      bld.Append('[');
      bld.Append(e["PORT"]);
      bld.Append("]:");

      bld.Append(e["NAMESPACE"]);
      bld.Append(':');

      bld.Append(e["USER ID"]);
      bld.Append(':');

      bld.Append(e["PASSWORD"]);
      return bld.ToString();
   }

   /// <summary>
   /// Delegate types for server output chunks and for input requests with their length and time
   /// values.
   /// </summary>
   public delegate void OutputRedirection(string output);
   public delegate string InputRedirection(long? len, long? time);

   /// <summary>
   /// Static defaults copied into each connection's delegates by Init, so changing them later
   /// affects only connections created afterwards.
   /// </summary>
   public static OutputRedirection DefaultOutputRedirection = new OutputRedirection(OutputToConsole);
   public static InputRedirection DefaultInputRedirection = new InputRedirection(InputFromConsole);

   public OutputRedirection OutputRedirectionDelegate;
   public InputRedirection InputRedirectionDelegate;

   private static void OutputToConsole(string output)
   {
      if (output != null)
         Console.Out.Write(output);
   }

   /// <summary>
   /// An empty line is returned as null.
   /// </summary>
   private static string InputFromConsole(long? len, long? time)
   {
      string input = Console.ReadLine();
      return (input == "") ? null : input;
   }

   /// <summary>
   /// Raised by SetMsg for each request and read without locking.
   /// </summary>
   private long msgCount;
   public long MsgCount
   {
      get { return msgCount; }
   }

   public void ResetMsgCount()
   {
      lock (this)
      {
         this.msgCount = 0;
      }
   }
   
   /// <summary>
   /// Starts transaction.
   /// </summary>
   public void TStart()
   {
      // Each transaction method runs under the connection lock on an open connection; TStart,
      // TCommit and TRollback discard the -1 level MsgTransaction reports for them.
      lock (this)
      {
         ExceptionIfNotOpen();
         int tlevel;
         MsgTransaction(TransactionKind.START, out tlevel);
      }
   }

   /// <summary>
   /// Commits transaction.
   /// Each call to {@link TCommit} must correspond to a {@link TStart} call.
   /// This method is optional. If a connection is closed while there
   /// is an active transaction, the transaction is automaically rolled back.
   /// </summary>
   public void TCommit()
   {
      lock (this)
      {
         ExceptionIfNotOpen();
         int tlevel;
         MsgTransaction(TransactionKind.COMMIT, out tlevel);
      }
   }

   /// <summary>
   /// Rolls back transaction.
   /// Each call to {@link TRollback} must correspond to a {@link TStart} call.
   /// </summary>
   public void TRollback()
   {
      lock (this)
      {
         ExceptionIfNotOpen();
         int tlevel;
         MsgTransaction(TransactionKind.ROLLBACK, out tlevel);
      }
   }

   /// <summary>
   /// Returns the transaction level. -1 is returned in case of error.
   /// </summary>
   /// 
   /// <returns>Current transaction level.</returns>
   public int TLevel()
   {
      lock (this)
      {
         ExceptionIfNotOpen();
         int tlevel;
         MsgTransaction(TransactionKind.LEVEL, out tlevel);
         return tlevel;
      }
   }

   /// <summary>
   /// Loads Cache classes from the text reader; throws an exception if loading fails.
   /// </summary>
   public void LoadStream(System.IO.TextReader reader, string flags)
   {
      // The text is written into a new server character stream, and the writer is disposed before
      // the call so all buffered text has been written. The stream and flags go to the class
      // method, the stream is then closed, and a failed status throws.
      lock (this)
      {
         CacheCharacterStream stream = new CacheCharacterStream(this);
         System.IO.StreamWriter sw = new System.IO.StreamWriter(stream, stream.ServerEncoding);
         try
         {
            stream.AddRef();
            sw.Write(reader.ReadToEnd());
         }
         finally
         {
            if (sw != null) ((IDisposable)sw).Dispose();
         }

         CacheStatus st;
         CacheMethodSignature s = GetMtdSignature();
         try
         {
            s.SetReturnType(this, ClientTypeId.tStatus);

            s.Add(stream, this, null, false);
            s.Add(flags, false);

            RunClassMethod("%SYSTEM.OBJ", "LoadStream", s);

            st = ((CacheStatusReturnValue)(s.ReturnValue)).Value;
         }
         finally
         {
            s.Clear();
            PostProcessing();
         }
         stream.Close();
         if (!st.IsOK)
            throw new CacheObjException(st.Message);
      } // lock
   }

   /// <summary> 
   /// Compiles a comma separated list of classes.
   /// </summary>
   /// <param name="classNames"></param>
   /// <param name="flags"></param>
   public void CompileClasses(string classNames, string flags)
   {
      // Runs the compile class method with the names and flags; a failed status throws after the
      // signature is cleared and PostProcessing has run.
      lock (this)
      {
         ExceptionIfNotOpen();
         CacheStatus status;
         CacheMethodSignature s = GetMtdSignature();
         try
         {
            s.SetReturnType(this, ClientTypeId.tStatus);
            s.Add(classNames, false);
            s.Add(flags, false);
            RunClassMethod("%SYSTEM.OBJ", "Compile", s);
            status = ((CacheStatusReturnValue)(s.ReturnValue)).Value;
         }
         finally
         {
            s.Clear();
            PostProcessing();
         }
         if (!status.IsOK)
            throw new CacheObjException(status.Message);
      } // lock
   }

   /// <summary>
   /// Redirect output through the binding protocol.
   /// </summary>
   public void RedirectOutput(bool val)
   {
      // Runs the server method with val on an open connection; the signature is cleared and
      // PostProcessing runs in finally.
      lock (this)
      {
         ExceptionIfNotOpen();
         CacheMethodSignature s = GetMtdSignature();
         try
         {
            s.SetReturnType(this, ClientTypeId.tVoid);
            s.Add(val, false);
            RunClassMethod("%SYSTEM.OBJ", "RedirectBindSrvUserOutput", s);
         }
         finally
         {
            s.Clear();
            PostProcessing();
         }
      } // lock
   }

}
}
