/*
 * Connects client proxy objects to server objects and generates proxy source code, on top of the
 * ADO connection it extends. Proxies live in a table of weak references keyed by server oref, with
 * a parallel reference count per oref. Property reads and writes and method calls go through the
 * Native API (NativeAPI); afterwards, changed collections are resynced and change notifications
 * are queued until PostProcessing drains them. Class metadata comes from the server's
 * BuildMetaInfo method, falling back to a temporary global when the reply is too long, and feeds
 * both runtime validation and CodeDOM generation. A smaller message-stream layer (SetMsg, writer,
 * SendMsg, reader) carries the remaining server messages. That layer only works after Open has run
 * InitBindSvr, which builds the streams in ResetIO and loads the metadata dictionaries.
 */
using System;
using InterSystems.Data.IRISClient.ADO;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using InterSystems.Data.IRISClient.ObjBind;
using InterSystems.Data.IRISClient.ObjBind.MetaInfo;
using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISClient.List;
using System.CodeDom.Compiler;
using System.CodeDom;
using InterSystems.Data.IRISTypes;
using System.Collections.Generic;
using IRISADO = InterSystems.Data.IRISClient.ADO;
using IRISObject = InterSystems.Data.IRISTypes.IRISObject;
using PropertyInfo = System.Reflection.PropertyInfo;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Represents a connection to an InterSystems IRIS server.
    /// </summary>
    public sealed class BindingsConnection : IRISADOConnection, IIRISConnection
    {
        // convert buffer - used mainly by DataIOSTREAM
        internal Vector convBuf;

        // Communication message input/output streams
        MsgInputStream input;
        /// <summary>
        /// The main reply reader and request writer, bound to the input and output message streams.
        /// The first ResetIO creates all four and later calls only rebind them, so any message sent
        /// before Open finds them null.
        /// </summary>
        SysListMsgReader reader;
        MsgOutputStream output;
        SysListMsgWriter writer;

        // Message Stream Element
        internal MsgStreamElem streamElem;
        /// <summary>
        /// Decodes the fields of streamElem, the buffer that GetNext fills with one nested reply
        /// element before turning it into an SrvError record.
        /// </summary>
        internal SysListMsgReader streamElemReader;

        // Buffer used to read the common section in replies of server calls.
        SysListMsgReader cmnSysListReader;
        /// <summary>
        /// Shared list reader and writer whose underlying stream is swapped on each
        /// GetCmnSysListReader or GetCmnSysListWriter call. A caller must be done with one before
        /// another call rebinds it to a different stream.
        /// </summary>
        SysListMsgWriter cmnSysListWriter;

        internal const int openObjPropertyPathsSimpleList = 1;

        // Implementation version
        internal static readonly decimal clientVersion = 4.07M;

        // Environment version
        private Nullable<bool> developerRole = null;
        /// <summary>
        /// Copied from the server's major and minor version in InitBindSvr; NewObjectDispatch reads
        /// them to decide whether single-class metadata must also be downloaded.
        /// </summary>
        private int cacheMajorVersion;
        private int cacheMinorVersion;

        // Protocol version
        public decimal BindSrvVersion { get { return device.ConnectionInfo.objBindProtocol; } }
        internal static readonly decimal srvOutputBranch2 = 3.05M;
        internal static readonly decimal srvOutputBranch3 = 3.06M; // Connection methodd made static

        // Keep generated assemblies
        public System.Reflection.Assembly GeneratedAssembly = null;
        /// <summary>
        /// With GeneratedAssembly, decides how CreateProxyObj finds compiled proxy types. While the
        /// assembly is null, every non-dynamic proxy is a plain IRISObject. Otherwise server class
        /// names are mapped to client names, with this namespace as the prefix, and looked up
        /// inside that assembly.
        /// </summary>
        public string AppNamespace = null;

        // Server Error codes
        internal enum SrvErrorType
        {
            CLOSE_OBJ_ERR = -7,
            CLOSE_OBJS_ERR = -8,
            OPEN_OBJ_ERR = -9
        }
        /// <summary>
        /// Error record filled by GetNext and read by GetErrorAndStatus; a non-zero Code means the
        /// server reported a failure. The same instance is reused for every reply, so its contents
        /// are only valid until the next reply is parsed.
        /// </summary>
        SrvError srvErr;
        SrvError refCntErr;

        // for reading the common part of the response
        MsgStreamElem cmnRes;
        SysListMsgReader cmnResReader;

        // Proxy objects related stuff
        StringBuilder srvOutput;
        /// <summary>
        /// Maps a server oref (long) to a WeakReference to its client proxy, so proxies can be
        /// garbage collected while the table still remembers the oref. Entries whose target has
        /// died are swept by CloseAllUnreachableObjects.
        /// </summary>
        Hashtable proxies;
        /// <summary>
        /// Maps an oref to a boxed int count of client-side opens. AddProxyObj creates an entry
        /// here and in proxies together, and RemoveOref deletes both together, so the two tables
        /// always have the same keys.
        /// </summary>
        Hashtable refCnt;
        /// <summary>
        /// Orefs that IsSwizzled reports as already loaded even without a proxy entry; the
        /// property-path OpenAllObjects overloads clear this list when they finish.
        /// </summary>
        List<long> manuallySwizzledOrefs;
        /// <summary>
        /// SetMsg asks this heuristic with the current number of tracked proxies; when Eval returns
        /// true, dead entries are swept before the new message is built.
        /// </summary>
        ObjGCHeuristic objGCHeuristic;

        // MetaInfo
        Hashtable dynClassDefs = null;
        /// <summary>
        /// Per-connection metadata dictionaries taken from MetaInfoContainer in ResetClassDefs.
        /// They stay null until InitBindSvr runs, and they also serve as lock objects, so anything
        /// that locks them before Open fails.
        /// </summary>
        Dictionary<string, GenRuntimeClassDef> genRuntimeClassDefs = null;
        /// <summary>
        /// Proxies created before their class's runtime metadata was known; GetRuntimeClassesDefs()
        /// downloads that metadata in one batch, links base classes, validates each proxy and then
        /// empties the list.
        /// </summary>
        List<IRISObject> missingGenRuntimeClassDefs = null;

        // Optional dynamic mode
        public bool DynamicMode = false; // no proxy classes generation

        // remember whether it's ok to keep objects when no longer connected
        public bool LocalAccessAtDisconnect = false;

        // Method Signatures
        ArrayList mtdSignatures;
        /// <summary>
        /// Depth of MsgRunMethod calls now in progress. GetMtdSignature uses it as an index into
        /// mtdSignatures so each nesting level gets its own signature object, and SetMsg refuses to
        /// send above depth 1 unless AllowNestedCalls is set.
        /// </summary>
        int runMtdLevel;

        // cache client names for classes, used by generator
        Hashtable classClientNames = null;
        /// <summary>
        /// When true and no names are cached yet, InitBindSvr calls GetClassClientNames. That fills
        /// classClientNames (server class name to client class name), which calcGeneratedProxyType
        /// checks before the default naming rule.
        /// </summary>
        public bool GetClientNamesFromServer = false;

        /// <summary>
        /// Stack of orefs pushed by AddChangedObj and popped by UpdateChangedObjects after each
        /// property or method call. Collections whose cache had been loaded move on to
        /// updatedChangedObjects, which ProcessChangedProperties later marks as modified.
        /// </summary>
        List<long> changedObjects;
        List<long> updatedChangedObjects;
        /// <summary>
        /// Distinct objects with pending property-change notifications; AddChangedProperty avoids
        /// duplicates, and ProcessChangedProperties pops and notifies each one.
        /// </summary>
        List<IRISObject> changedProperties;

        /// <summary>
        /// Created on first use by the NativeAPI property and reused for the life of the connection
        /// object.
        /// </summary>
        private IRISADO.IRIS nativeAPI = null;

        ///
        /// Used to represent the IRIS.AddPropertyOwner callback
        ///
        /// Owned object
        /// Owner object
        /// Property name
        /// true iff the ownership was set
        public delegate bool AddPropertyOwnerDelegate(IIRISObject owned, IIRISObject owner, string propName);
        public AddPropertyOwnerDelegate AddPropertyOwnerCallback;

        /// Allow recursive server method calls. 
        /// If false, an exception is thrown if a server method is called by a proxy object while this proxy object is being updated.
        public bool AllowNestedCalls = false;

        /// <summary>
        /// Output Redirection. To redirect the output of the database server messages, 
        /// the user should define a delegate for doing the actual output and pass this delegate
        /// to the connection. In the general case, output may be executed by the user program,
        /// in which case it should be executed in a different thread, such as the UI one.
        /// </summary>
        /// <returns> void.
        /// </returns>
        public delegate void OutputRedirection(string output);

        /// <summary>
        /// Backing field for OutputRedirectionDelegate; the property setter also registers the
        /// handler with the server.
        /// </summary>
        internal OutputRedirection _outputRedirectionDelegate;
        /// Output redirection handler.
        ///
        /// If the user does not register a callback, the default output is redirected to the console.
        public OutputRedirection OutputRedirectionDelegate
        {
            get
            {
                return _outputRedirectionDelegate;
            }
            set
            {
                _outputRedirectionDelegate = value;
                // The handler's declaring type full name and method name are passed to
                // SetOutputRedirectHandler, so a non-null delegate is required here; a null value
                // fails when its Method is read.
                this.SetOutputRedirectHandler(value.Method.DeclaringType.FullName, value.Method.Name);
            }
        }
        /// <summary>
        /// Installed by Init through the property setter; writes server output to the console
        /// without adding a newline.
        /// </summary>
        public static OutputRedirection DefaultOutputRedirection = OutputToConsole;
        private static void OutputToConsole(string output)
        {
            // Null output is ignored rather than written.
            if (output != null)
                System.Console.Out.Write(output);
        }

        /// <summary>
        /// Input Redirection
        /// </summary>
        ///
        /// To redirect the input from database server messages, the user should
        /// define a delegate for inputing and pass this delegate to the connection class.
        /// In the general case, input may be executed by the user program, in which case
        /// it should be executed in a different thread, such as the UI one.
        /// <returns>The line the user just input.
        /// </returns>
        public delegate string InputRedirection(Nullable<long> len, Nullable<long> time);
        /// <summary>
        /// Called by GetAndSendRedirectedInput with the length and time values read from the
        /// server; its returned line is written straight back to the server.
        /// </summary>
        public InputRedirection InputRedirectionDelegate;
        static public InputRedirection DefaultInputRedirection = InputFromConsole;
        private static string InputFromConsole(Nullable<long> len, Nullable<long> time)
        {
            string rtn = System.Console.ReadLine();
            // An empty console line becomes null, so the server receives a null value instead of
            // an empty string.
            return rtn == "" ? null : rtn;
        }


        /// <summary>
        /// Message Count
        /// </summary>
        ///
        /// Debugging counter for messages the Binding Client sends to the server.
        /// <returns>The current value of msgCount
        /// </returns>
        private long msgCount;
        /// <summary>
        /// Incremented once in each SetMsg; ResetMsgCount, which Init also calls, sets it back to
        /// zero under the connection lock.
        /// </summary>
        public long MsgCount { get { return msgCount; } }
        public void ResetMsgCount() { lock (this) { msgCount = 0; } }
        // Message Numbers

        // INIT_DB_MSG() - 0
        // DESTROY_DB_MSG() - 1 
        // OPEN_OBJ_MSG() - 9
        // OPENID_OBJ_MSG() - G
        // DEC_OBJ_REF_CNT_MSG() - 6
        // GET_PROP_MSG() - H 72
        // SET_PROP_MSG() - I
        // RUN_FUNC_MSG() - 7
        // RUN_PROC_MSG() - 8
        // QUIT_CUR_LEVEL() - L 76
        // SYNC_MSG() - M
        // TRANS_MSG() - B
        // SRV_ERR() - O

        internal static readonly byte[] INIT_DB_MSG = { 66, 48 };
        /// <summary>
        /// Each table is a two-byte message identifier that SetMsg passes to output.SetHeaderInfo.
        /// Within this class only SRV_ERR_MSG, QUERY_RUNTIME_MODE_MSG and the four DS_ identifiers
        /// are sent.
        /// </summary>
        internal static readonly byte[] DESTROY_DB_MSG = { 66, 49 };
        internal static readonly byte[] RESET_DB_MSG = { 66, 80 };
        internal static readonly byte[] OPEN_OBJ_MSG = { 66, 57 };
        internal static readonly byte[] OPENID_OBJ_MSG = { 66, 71 };
        internal static readonly byte[] DEC_OBJ_REF_CNT_MSG = { 66, 54 };
        internal static readonly byte[] GET_PROP_MSG = { 66, 72 };
        internal static readonly byte[] SET_PROP_MSG = { 66, 73 };
        internal static readonly byte[] RUN_FUNC_MSG = { 66, 55 };
        internal static readonly byte[] RUN_PROC_MSG = { 66, 56 };
        internal static readonly byte[] QUIT_CUR_LEVEL = { 66, 76 };
        internal static readonly byte[] CLASS_INFO_MSG = { 66, 75 };
        internal static readonly byte[] CLASSES_DEP_MSG = { 66, 78 };
        internal static readonly byte[] CLASSES_INFO_MSG = { 77, 73 };
        internal static readonly byte[] STATUS_MSG = { 66, 74 };
        internal static readonly byte[] SYNC_MSG = { 66, 77 };
        internal static readonly byte[] TRANS_MSG = { 66, 66 };
        internal static readonly byte[] SRV_ERR_MSG = { 79, 69 };
        internal static readonly byte[] QUERY_RUNTIME_MODE_MSG = { 67, 77 };
        internal static readonly byte[] GET_LIST_OF_OBJECTS_ELEMS_MSG = { 77, 51 };
        internal static readonly byte[] GET_ARRAY_OF_OBJECTS_ELEMS_MSG = { 77, 52 };
        internal static readonly byte[] OPEN_ALL_OBJECTS = { 66, 81 };
        internal static readonly byte[] DS_PREPARE_AND_EXECUTE_QUERY = { 68, 49 };
        internal static readonly byte[] DS_PREPARE_AND_EXECUTE_QUERY_IN_BATCH = { 68, 50 };
        internal static readonly byte[] DS_QUERY_GET_NEXT_BATCH = { 68, 51 };
        internal static readonly byte[] DS_CLOSE_QUERY = { 68, 52 };

        // Protocol features
        internal static readonly decimal newObjectDispatch = 4.00M;
        /// <summary>
        /// Protocol feature thresholds compared with BindSrvVersion. MsgStart sets that version to
        /// clientVersion, so with clientVersion 4.07 every threshold up to 4.07 tests as supported,
        /// including colnMsgBranch and propertyPathsColnBranch.
        /// </summary>
        internal static readonly decimal mtdExceptions = 4.01M;
        internal static readonly decimal resetMsgSupport = 4.02M; // bind srv support for msg reset
        internal static readonly decimal optionalNestedCalls = 4.03M;
        internal static readonly decimal metaInfoBranch7 = 4.04M;

        // Other features branch
        internal static readonly decimal DynObjMetaInfoBranch = 3.07M;
        internal static readonly decimal inputRedirectionBranch = 3.08M; // bind srv support for sending input
        internal static readonly decimal DynObjMetaInfoBranch2 = 3.09M;
        internal static readonly decimal metaInfoBranch3 = 3.10M;
        internal static readonly decimal metaInfoBranch4 = 3.11M; // Meta_Types client classes
        internal static readonly decimal DynObjMetaInfoBranch3 = 3.12M; // cos code has been rewritten
        internal static readonly decimal metaInfoBranch6 = 3.14M; // Properly generate code for all prms combos

        // Client library support
        internal static readonly decimal colnMsgBranch = 4.05M;
        internal static readonly decimal propertyPathsBranch = 4.06M;

        // OpenAllObjects variants
        internal static readonly decimal propertyPathsColnBranch = 4.07M;
        //propertyPathsColnBranch: OpenAllObjects with property paths for collection stuff.
        //							Protocol message subkind OPEN_ALL_OBJECTS now has a numeric value.
        //							Three possible values are requested by the client: recursive for lists,
        //							and lists and arrays with property paths.
        //							New server side utilities %Compiler.Binding.NET.OpenAllObjectsInList,
        //							%Compiler.Binding.NET.OpenAllObjectsInArray.
        //							OpenPropertyPaths filter moved from proxy object class to %Compiler
        //							namespace.
        internal enum OpenAllObjectsMessageKind : long
        {
            OPEN_ALL_OBJECTS_LIST_RECURSIVE = 1,
            OPEN_ALL_OBJECTS_LIST_WITH_PROPERTY_PATHS = 2,
            OPEN_ALL_OBJECTS_ARRAY_WITH_PROPERTY_PATHS = 3
        };

        /// <summary>
        /// Binds the shared reader to the given stream and returns that same instance, so two
        /// callers holding it at once both see whichever stream was bound last.
        /// </summary>
        internal SysListMsgReader GetCmnSysListReader(Stream input)
        {
            cmnSysListReader.Input = input;
            return cmnSysListReader;
        }

        /// <summary>
        /// Same as GetCmnSysListReader, for the shared writer and an output stream.
        /// </summary>
        internal SysListMsgWriter GetCmnSysListWriter(Stream output)
        {
            cmnSysListWriter.Output = output;
            return cmnSysListWriter;
        }

        /// <summary>
        /// True for servers newer than the 2009.1 release, for which GetRuntimeClassesDefs() also
        /// requests metadata for each object's own class.
        /// </summary>
        internal bool NewObjectDispatch
        {
            get
            {
                // Example: major 2010 with any minor gives true; major 2009 gives true only from
                // minor 2 upward; any lower major gives false.
                return cacheMajorVersion > 2009 || (cacheMajorVersion == 2009 && cacheMinorVersion > 1);
            }
        }

        /// <summary>
        /// Every constructor runs Init after the base ADO constructor, so the proxy tables, buffers
        /// and default redirection exist before Open is called.
        /// </summary>
        public BindingsConnection()
        {
            Init();
        }

        public BindingsConnection(string connStr) : base(connStr)
        {
            Init();
        }

        public BindingsConnection(string host, string port, string nsp, string username, string password)
            : base(host, port, nsp, username, password)
        {
            Init();
        }

        public BindingsConnection(string host, string port, string nsp, string username, string password, string logfile)
            : base(host, port, nsp, username, password, logfile)
        {
            Init();
        }

        /// <summary>
        /// Builds the connection's in-memory state only. Stream readers and writers are created
        /// later by ResetIO, and the metadata dictionaries by ResetClassDefs, once the connection
        /// is open.
        /// </summary>
        private void Init()
        {
            // One conversion buffer is shared by every reader and writer built in ResetIO.
            convBuf = new Vector(InterSystems.Data.IRISClient.ObjBind.IO.Consts.CONV_BUF_CAP);
            // Message Stream Element
            streamElem = new MsgStreamElem(new Byte[InterSystems.Data.IRISTypes.Consts.MAX_CACHE_STR_SIZE]);
            // streamElem and cmnRes are sized to the largest server string, so any single reply
            // element fits without reallocation.
            cmnRes = new MsgStreamElem(new Byte[InterSystems.Data.IRISTypes.Consts.MAX_CACHE_STR_SIZE]);

            // Proxy objects generator related stuff
            GeneratedAssembly = null; // lazy generation
            AppNamespace = null;

            // Method signatures - The top one is used to call non method functions.
            mtdSignatures = new ArrayList();
            // The level 0 signature is created up front. GetMtdSignature picks entries by
            // runMtdLevel, so calls made outside any running method use this one.
            mtdSignatures.Add(new IRISMethodSignature());
            runMtdLevel = 0;

            // other server functions
            srvErr = new SrvError();
            refCntErr = new SrvError();

            // MetaInfo
            objGCHeuristic = new ObjGCHeuristic();
            dynClassDefs = null;
            genRuntimeClassDefs = null;
            // Only this metadata list exists from the start; the two dictionaries stay null until
            // ResetClassDefs.
            missingGenRuntimeClassDefs = new List<IRISObject>();

            // Proxy objects related stuff
            proxies = new Hashtable();
            refCnt = new Hashtable();
            manuallySwizzledOrefs = new List<long>();

            // Input redirection
            OutputRedirectionDelegate = DefaultOutputRedirection;
            // The output handler, installed on the previous line through its property setter, was
            // also registered with SetOutputRedirectHandler; the input handler is a plain field
            // and needs no registration.
            InputRedirectionDelegate = DefaultInputRedirection;
            srvOutput = new StringBuilder();

            changedObjects = new List<long>();
            updatedChangedObjects = new List<long>();
            changedProperties = new List<IRISObject>();

            // Starts the message counter at zero.
            ResetMsgCount();
        }

        /// <summary>
        /// Gateway to the server's Native API, bound to this connection. Every property access,
        /// method call, transaction command and metadata request in this class goes through it.
        /// </summary>
        public IRISADO.IRIS NativeAPI
        {
            get
            {
                // Created lazily, on the first call that needs the server.
                if (nativeAPI == null)
                    nativeAPI = IRISADO.IRIS.CreateIRIS(this);
                return nativeAPI;
            }
        }

        /// <summary>
        /// Logging is on exactly when the connection parameters carry a log file.
        /// </summary>
        public bool IsLoggingMessages()
        {
            return ConnectionParams.logFile != null;
        }

        /// <summary>
        /// LogDataSent passes direction flag 1 to the log dump and LogDataReceived passes 0, so the
        /// dump can tell traffic directions apart.
        /// </summary>
        public void LogDataSent(byte[] buffer, int offset, int count)
        {
            if (IsLoggingMessages())
                ConnectionParams.logFile.dump(buffer, offset, count, 1, null);
        }

        public void LogDataReceived(byte[] buffer, int offset, int count)
        {
            if (IsLoggingMessages())
                ConnectionParams.logFile.dump(buffer, offset, count, 0, null);
        }

        /// <summary>
        /// Passes the server error code to processError with 0 as its second argument; any
        /// exception comes from processError.
        /// </summary>
        public void ThrowServerError(int errCode)
        {
            processError(errCode, 0);
        }

        /// <summary>
        /// Calls the base Close with false and skips this class's own Close, so proxies are not
        /// closed and MsgStop is not called.
        /// </summary>
        public void MarkClosed()
        {
            base.Close(false);
        }

        /// <summary>
        /// Reads one byte to check for the end of a collection. A 1 is consumed and means the end
        /// was reached; any other byte is pushed back so the caller can read it as data. The reader
        /// argument is not consulted.
        /// </summary>
        internal static bool ColnAtEnd(MsgInputStream istream, MsgReader reader)
        {
            if (istream.ReadByte() != 1)
            {
                istream.PutByteBack();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same test against the connection's own input stream.
        /// </summary>
        internal static bool ColnAtEnd(BindingsConnection conn, MsgReader reader)
        {
            return ColnAtEnd(conn.input, reader);
        }

        /// <summary>
        /// Loads the next nested element into streamElem. A non-empty element is decoded into res;
        /// a zero-length element means no error was sent, so res is cleared instead.
        /// </summary>
        private void GetNext(SrvError res)
        {
            streamElem.GetNext(reader);
            if (streamElem.Length != 0)
                res.GetNext(streamElemReader);
            else
                res.Clear();
        }

        /// <summary>
        /// Drops whatever is left of the previous reply so SetMsg always starts from a clean input
        /// stream.
        /// </summary>
        public void IgnoreServerResponse()
        {
            input.IgnoreRestAndReset(false);
        }

        /// <summary>
        /// Prepares the output stream for a new request. The steps run in this order: connection
        /// check, nesting check, optional sweep of dead proxies, discarding stale input, writing
        /// the header, then counting the message.
        /// </summary>
        private void SetMsg(byte[] msg)
        {
            // Proxies may outlive a disconnect when LocalAccessAtDisconnect is set, so the open
            // state is checked here before anything is sent.
            if (LocalAccessAtDisconnect)
                ExceptionIfNotOpen();
            // runMtdLevel above 1 means a server method is already running a nested call on behalf
            // of a proxy.
            if (!AllowNestedCalls && runMtdLevel > 1)
                throw new IRISUserErrorException("Attempted a nested call to the binding server when the connection is set to disallow it.");
            // The sweep happens before the header is written, because CloseAllUnreachableObjects
            // only changes the client tables.
            if (objGCHeuristic.Eval(proxies.Count))
                CloseAllUnreachableObjects();
            // Without this, unread bytes from an earlier reply would be parsed as the start of
            // this message's reply.
            IgnoreServerResponse();
            // The header carries the base connection's message count and server cursor number
            // together with the two-byte identifier.
            output.SetHeaderInfo(messageCount.Count, ServerCursorNumber, msg);
            msgCount++;
        }

        /// <summary>
        /// Checks outstanding fetches, then flushes the request. When a response is expected,
        /// Underflow reads the start of the reply; otherwise the input is marked at end so no reply
        /// is read.
        /// </summary>
        private void SendMsg(bool getResponse)
        {
            checkOutStandingFetches();
            output.Flush();
            // The overload without arguments always asks for a response.
            if (getResponse)
                input.Underflow();
            else
                input.MarkEOF();
        }

        private void SendMsg()
        {
            SendMsg(true);
        }

        private void GetCommon()
        {
            cmnRes.GetNext(reader);
            GetNext(srvErr);
            GetNext(refCntErr);
            if (srvErr.Code != 0)
            {
                if (srvErr.Code == (long)SrvErrorType.OPEN_OBJ_ERR)
                    return;
                throw new IRISObjException(srvErr.Message);
            }
            if (refCntErr.Code != 0)
                throw new IRISObjException(refCntErr.Message);
        }

        /// <summary>
        /// Queues an oref whose collection state may have changed; UpdateChangedObjects processes
        /// it after the current call.
        /// </summary>
        internal void AddChangedObj(long oref)
        {
            changedObjects.Add(oref);
        }

        /// <summary>
        /// Pops queued orefs from the end until the queue is empty. Only live collection proxies
        /// are resynced; any other proxy, or one that has been collected, is removed from the queue
        /// with no further action.
        /// </summary>
        internal void UpdateChangedObjects(long caller_oref, bool internalCall)
        {
            while (changedObjects.Count > 0)
            {
                long oref = changedObjects[changedObjects.Count - 1];
                changedObjects.RemoveAt(changedObjects.Count - 1);
                // For an internal call, the calling object itself is skipped so it does not resync
                // itself during its own call.
                if (internalCall && oref == caller_oref)
                    continue;

                // A missing entry or a dead weak reference means there is no proxy left to update.
                WeakReference weakRef = (WeakReference)proxies[oref];
                if (weakRef != null && weakRef.IsAlive)
                {
                    IIRISObject obj = (IIRISObject)weakRef.Target;
                    if (obj is IIRISCollection)
                    {
                        IIRISCollection coln = (IIRISCollection)obj;
                        // Read before InvalidateCache so the check reflects whether the cache had
                        // been loaded before this sync.
                        bool wasInitialized = coln.InitializedCache;
                        coln.InvalidateCache();
                        coln.Sync();
                        // Only collections that already had cached contents are later marked
                        // modified by ProcessChangedProperties.
                        if (wasInitialized)
                            updatedChangedObjects.Add(obj.Oref);
                    }
                }
            }
        }

        /// <summary>
        /// Records the property on the object, then queues the object once; later changes to the
        /// same object only add property names.
        /// </summary>
        internal void AddChangedProperty(IRISObject obj, string propName)
        {
            obj.AddChangedProperty(propName);
            // The Contains check keeps each object at most once in the queue, so it is notified
            // once per drain.
            if (!changedProperties.Contains(obj))
                changedProperties.Add(obj);
        }

        /// <summary>
        /// Drains two queues: first each object with changed properties gets
        /// NotifyPropertiesChanged, then each still-live collection resynced by
        /// UpdateChangedObjects gets IsModified set.
        /// </summary>
        internal void ProcessChangedProperties()
        {
            while (changedProperties.Count > 0)
            {
                IRISObject obj = changedProperties[changedProperties.Count - 1];
                changedProperties.RemoveAt(changedProperties.Count - 1);
                obj.NotifyPropertiesChanged();
            }
            // Orefs whose proxy has been collected in the meantime are simply dropped.
            while (updatedChangedObjects.Count > 0)
            {
                long oref = updatedChangedObjects[updatedChangedObjects.Count - 1];
                updatedChangedObjects.RemoveAt(updatedChangedObjects.Count - 1);
                WeakReference weakRef = (WeakReference)proxies[oref];
                if (weakRef != null && weakRef.IsAlive)
                    ((IIRISObject)weakRef.Target).IsModified = true;
            }
        }

        internal PropertyData GetCachedPropertyData(long oref, string propName)
        {
            return null;
        }

        /// <summary>
        /// Called after server calls, including in finally blocks of CreateNew, LoadStream,
        /// CompileClasses and RedirectOutput. Missing metadata is fetched first, then the queued
        /// change notifications are sent.
        /// </summary>
        public void PostProcessing()
        {
            GetRuntimeClassesDefs();
            ProcessChangedProperties();
        }

        /// <summary>
        /// An entry in proxies counts even when its weak reference has died; manually recorded
        /// orefs also count as swizzled.
        /// </summary>
        internal bool IsSwizzled(long oref)
        {
            return proxies[oref] != null || manuallySwizzledOrefs.Contains(oref);
        }

        /// <summary>
        /// Called by AddProxyObj only after refCnt shows the oref is known, which means proxies
        /// also holds its WeakReference. A live target is returned as is; a dead one is rebuilt
        /// into the same WeakReference, and the reference count is kept.
        /// </summary>
        private IIRISObject GetProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType, IRISADO.IRISObject nativeObject)
        {
            WeakReference weakRef = (WeakReference)proxies[oref];
            // Returns the existing proxy so one oref maps to one client object while it is alive.
            if (weakRef.IsAlive)
                return (IIRISObject)weakRef.Target;
            // A new proxy for a collected one keeps the oref, class and native object passed by
            // the caller.
            IIRISObject obj = CreateProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType, nativeObject);
            weakRef.Target = obj;
            return obj;
        }

        /// <summary>
        /// Lookup only: gives null for an unknown oref or a collected proxy and never creates one.
        /// </summary>
        internal IIRISObject GetProxyObj(long oref)
        {
            WeakReference weakRef = (WeakReference)proxies[oref];
            if (weakRef != null && weakRef.IsAlive)
                return (IIRISObject)weakRef.Target;
            return null;
        }

        /// <summary>
        /// Requires an existing refCnt entry; unboxing a missing entry throws
        /// NullReferenceException.
        /// </summary>
        internal void AddRef(IIRISObject obj)
        {
            int count = (int)refCnt[obj.Oref];
            refCnt[obj.Oref] = count + 1;
        }

        /// <summary>
        /// Same precondition as AddRef: the oref must currently be tracked.
        /// </summary>
        internal int GetRefCount(long oref)
        {
            return (int)refCnt[oref];
        }

        /// <summary>
        /// Registers an oref arriving from the server. Non-positive orefs and null class names give
        /// null. A known oref gets its count raised and returns its proxy, rebuilt if it had been
        /// collected. A new oref gets a fresh proxy with count 1.
        /// </summary>
        internal IIRISObject AddProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType, IRISADO.IRISObject nativeObject)
        {
            // Orefs must be positive; 0 and negative values are never tracked.
            if (oref <= 0 || srvClassName == null)
                return null;

            // Example: an oref already held with count 2 goes to 3 and returns the same proxy.
            if (refCnt[oref] != null)
            {
                int count = (int)refCnt[oref];
                refCnt[oref] = count + 1;
                return GetProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType, nativeObject);
            }

            // CreateProxyObj builds and initialises the object, and the single-argument
            // AddProxyObj then registers it.
            IIRISObject obj = CreateProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType, nativeObject);
            AddProxyObj(obj);
            return obj;
        }

        /// <summary>
        /// Looks up the native object by a key made of the oref and the class name, before
        /// delegating.
        /// </summary>
        internal IIRISObject AddProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType)
        {
            IRISADO.IRISObject nativeObject = (IRISADO.IRISObject)registry_NetRemoteObject_get_object_from_oref(oref.ToString() + "@" + srvClassName);
            return AddProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType, nativeObject);
        }

        /// <summary>
        /// Ignores orefs already tracked, non-positive orefs and empty class names. Otherwise
        /// stores a weak reference with count 1, and queues generated IRISObject proxies whose
        /// class has no runtime metadata yet.
        /// </summary>
        internal void AddProxyObj(IIRISObject obj)
        {
            // A duplicate is ignored so the existing count is not reset to 1.
            if (proxies.ContainsKey(obj.Oref) || obj.Oref <= 0 || obj.ClassName.Length == 0)
                return;

            proxies[obj.Oref] = new WeakReference(obj);
            refCnt[obj.Oref] = 1;
            // Queued objects are completed by GetRuntimeClassesDefs(), which PostProcessing calls.
            if (obj is IRISObject && obj.IsClassGenerated && GetGenRuntimeClassDef(obj.ClassName) == null)
                missingGenRuntimeClassDefs.Add((IRISObject)obj);
        }

        /// <summary>
        /// Maps a server class name to a type in GeneratedAssembly, so it requires that assembly to
        /// be set. Names downloaded by GetClassClientNames win over the generator's naming rule;
        /// Assembly.GetType gives null when no such type exists.
        /// </summary>
        internal Type calcGeneratedProxyType(string srvClassName)
        {
            string clientName;
            if (classClientNames != null && classClientNames.ContainsKey(srvClassName))
                clientName = (string)classClientNames[srvClassName];
            else
                clientName = CodeDOMGenerator.GetClientName(AppNamespace, srvClassName, ClientNameKind.CLIENT_CLASS_NAME);
            // A null result lets CreateProxyObj fall back to the caller's clientType.
            return GeneratedAssembly.GetType(clientName);
        }

        /// <summary>
        /// Chooses the client class for a new proxy. DynamicMode always gives a plain IRISObject.
        /// Without a generated assembly, every kind, collections included, also becomes an
        /// IRISObject. Otherwise the object kind, the collection element type and the registered or
        /// generated types decide.
        /// </summary>
        private IIRISObject CreateProxyObj(long oref, string srvClassName, ClientObjTypeId objTypeId, ClientTypeId colnTypeId, Type clientType, IRISADO.IRISObject nativeObject)
        {
            IIRISObject obj = null;
            // Dynamic mode skips all type lookups, and the object is initialised here.
            if (DynamicMode)
            {
                obj = new IRISObject();
                obj.Init(this, oref, srvClassName, nativeObject);
                return obj;
            }

            // Object lists and arrays are only given special classes once a generated assembly
            // exists.
            if (GeneratedAssembly == null)
                obj = new IRISObject();
            else if (clientType != null
                && (clientType.IsSubclassOf(typeof(IRISListOfObjects)) || clientType.IsSubclassOf(typeof(IRISArrayOfObjects))))
                obj = (IIRISObject)Activator.CreateInstance(clientType);
            else if (objTypeId == ClientObjTypeId.tObject)
            {
                // Lookup order for ordinary objects: types registered with AddClientTypeDescr,
                // then the generator's special-case factory, then the generated assembly, then the
                // caller's clientType.
                Type proxyType = (Type)proxyTypes[srvClassName];
                if (proxyType == null)
                {
                    obj = CodeDOMGenerator.CreateClientObjectSpecial(srvClassName);
                    // When the special-case factory produced an object, no type lookup is needed.
                    if (obj == null)
                        proxyType = calcGeneratedProxyType(srvClassName);
                }
                if (obj == null)
                {
                    // The caller's clientType is used only if neither the registry nor the
                    // generated assembly knows the class.
                    if (proxyType == null)
                        proxyType = clientType;
                    // Reaching this point with no type at all is reported as a missing or
                    // misconfigured proxy class.
                    if (proxyType == null)
                        throw new IRISObjException("Cannot instantiate a proxy class for " + srvClassName
                            + ". Please check that you generated the proxy class and that the Application namespace is configured correctly.");
                    obj = (IIRISObject)Activator.CreateInstance(proxyType);
                }
            }
            else if (objTypeId == ClientObjTypeId.tListOfDT)
                obj = CreateListOfDT(colnTypeId);
            else if (objTypeId == ClientObjTypeId.tListOfObj)
                obj = new IRISListOfObjects();
            else if (objTypeId == ClientObjTypeId.tArrayOfDT)
                obj = CreateArrayOfDT(colnTypeId);
            else if (objTypeId == ClientObjTypeId.tArrayOfObj)
                obj = new IRISArrayOfObjects();
            else if (objTypeId == ClientObjTypeId.tRelationship)
                obj = new IRISRelationshipObject();
            else
                obj = new IRISObject();

            // Each path that reaches here initialises the object with the connection, oref, class
            // name and native object.
            obj.Init(this, oref, srvClassName, nativeObject);
            return obj;
        }

        /// <summary>
        /// Chooses the typed list class for a list of data-type values from the element type id.
        /// </summary>
        internal IIRISObject CreateListOfDT(ClientTypeId colnTypeId)
        {
            switch (colnTypeId)
            {
                case ClientTypeId.tInt:
                    return new IRISListOfIntegers();
                case ClientTypeId.tDouble:
                    return new IRISListOfDoubles();
                case ClientTypeId.tBinary:
                    return new IRISListOfBinaries();
                case ClientTypeId.tString:
                    return new IRISListOfStrings();
                case ClientTypeId.tTime:
                    return new IRISListOfTimes();
                case ClientTypeId.tDate:
                    return new IRISListOfDates();
                case ClientTypeId.tMVDate:
                    return new IRISListOfMVDates();
                case ClientTypeId.tTimeStamp:
                    return new IRISListOfDateTimes();
                case ClientTypeId.tBool:
                    return new IRISListOfBooleans();
                case ClientTypeId.tCurrency:
                    return new IRISListOfCurrency();
                case ClientTypeId.tDecimal:
                    return new IRISListOfDecimals();
                case ClientTypeId.tList:
                    return new IRISListOfSysLists();
                // An element type not listed falls back to a list of strings.
                default:
                    return new IRISListOfStrings();
            }
        }

        /// <summary>
        /// Array counterpart of CreateListOfDT; an element type not listed also falls back to
        /// strings.
        /// </summary>
        internal IIRISObject CreateArrayOfDT(ClientTypeId colnTypeId)
        {
            switch (colnTypeId)
            {
                case ClientTypeId.tInt:
                    return new IRISArrayOfIntegers();
                case ClientTypeId.tDouble:
                    return new IRISArrayOfDoubles();
                case ClientTypeId.tBinary:
                    return new IRISArrayOfBinaries();
                case ClientTypeId.tString:
                    return new IRISArrayOfStrings();
                case ClientTypeId.tTime:
                    return new IRISArrayOfTimes();
                case ClientTypeId.tDate:
                    return new IRISArrayOfDates();
                case ClientTypeId.tMVDate:
                    return new IRISArrayOfMVDates();
                case ClientTypeId.tTimeStamp:
                    return new IRISArrayOfDateTimes();
                case ClientTypeId.tBool:
                    return new IRISArrayOfBooleans();
                case ClientTypeId.tCurrency:
                    return new IRISArrayOfCurrency();
                case ClientTypeId.tDecimal:
                    return new IRISArrayOfDecimals();
                case ClientTypeId.tList:
                    return new IRISArrayOfSysLists();
                default:
                    return new IRISArrayOfStrings();
            }
        }

        /// <summary>
        /// Requires a refCnt entry for the oref. Example: a count of 3 becomes 2 and 2 is returned;
        /// a count of 1 removes the oref from both tables and 0 is returned.
        /// </summary>
        private int DecRefCnt(IIRISObject obj)
        {
            object count = refCnt[obj.Oref];
            // The last reference removes both table entries instead of storing 0.
            if ((int)count == 1)
            {
                RemoveOref(obj.Oref);
                return 0;
            }
            int newCount = (int)count - 1;
            refCnt[obj.Oref] = newCount;
            return newCount;
        }

        /// <summary>
        /// Removes the oref from both tables together, which keeps them in step.
        /// </summary>
        private void RemoveOref(long oref)
        {
            refCnt.Remove(oref);
            proxies.Remove(oref);
        }

        /// <summary>
        /// The server object is released only when the last client reference goes; otherwise the
        /// remaining count is returned.
        /// </summary>
        internal int CloseProxyObj(IIRISObject obj, bool useCache)
        {
            int count = DecRefCnt(obj);
            // A positive count means other holders still use the same proxy.
            if (count > 0)
                return count;
            CloseSrvObj(obj);
            return count;
        }

        /// <summary>
        /// Drops only the client bookkeeping for a collected proxy; no native object is disposed
        /// here.
        /// </summary>
        private void CloseUnreachableObj(long oref, bool useCache)
        {
            RemoveOref(oref);
        }

        /// <summary>
        /// Disposes the native handle and then calls ReleaseIRISObjects on the base connection.
        /// </summary>
        private void CloseSrvObj(IIRISObject obj)
        {
            obj.NativeObject.Dispose();
            ReleaseIRISObjects();
        }

        /// <summary>
        /// Closes every live proxy, then clears all client tables. Live targets are copied to a
        /// list first, because closing objects removes entries from proxies, and a Hashtable cannot
        /// change while it is being enumerated.
        /// </summary>
        public void CloseAllObjects()
        {
            ExceptionIfNotOpen();
            lock (this)
            {
                // The snapshot also holds strong references, so no target can be collected during
                // the loop.
                ArrayList liveObjects = new ArrayList(proxies.Count);
                foreach (DictionaryEntry item in proxies)
                {
                    WeakReference weakRef = (WeakReference)item.Value;
                    if (weakRef.IsAlive)
                        liveObjects.Add(weakRef.Target);
                }
                foreach (IIRISObject obj in liveObjects)
                {
                    // Close is repeated until the proxy no longer reports IsConnected, so one
                    // opened several times is closed as many times as needed.
                    if (obj != null)
                        while (obj.IsConnected)
                            obj.Close();
                }
                // Clears the tables, including entries for proxies that were already collected.
                ResetProxyObjects();
            }
        }

        /// <summary>
        /// Returns strong references to all currently live proxies; the list is a snapshot and does
        /// not change when proxies open or close later.
        /// </summary>
        public List<IIRISObject> GetAllOpenObjects()
        {
            ExceptionIfNotOpen();
            List<IIRISObject> openObjects = new List<IIRISObject>();
            // The lock keeps other threads that lock this connection from changing proxies while
            // it is enumerated.
            lock (this)
            {
                foreach (DictionaryEntry item in proxies)
                {
                    WeakReference weakRef = (WeakReference)item.Value;
                    if (weakRef.IsAlive)
                        openObjects.Add(weakRef.Target as IIRISObject);
                }
            }
            return openObjects;
        }

        /// <summary>
        /// Recomputes the descendant-modified flags from scratch in two passes. Entries whose
        /// target has been collected give null and are skipped.
        /// </summary>
        public void RecalcIsDescendantModified()
        {
            lock (this)
            {
                ExceptionIfNotOpen();
                ArrayList objects = new ArrayList(proxies.Count);
                foreach (DictionaryEntry item in proxies)
                {
                    WeakReference weakRef = (WeakReference)item.Value;
                    objects.Add(weakRef.Target);
                }
                // Every flag must be cleared before propagating; otherwise clearing a later object
                // would erase a flag just set by an earlier one.
                foreach (IIRISObject obj in objects)
                {
                    if (obj != null)
                        obj.IsDescendantModified = false;
                }
                // Each modified object marks its owners, and through them its ancestors, as having
                // a modified descendant.
                foreach (IIRISObject obj in objects)
                {
                    if (obj != null && obj.IsModified)
                        obj.MarkPropertyOwnersDescendantModified();
                }
            }
        }

        /// <summary>
        /// Removes table entries whose proxy has been garbage collected. Keys are gathered first
        /// and removed afterwards, because a Hashtable cannot change while it is being enumerated.
        /// </summary>
        public void CloseAllUnreachableObjects()
        {
            lock (this)
            {
                ExceptionIfNotOpen();
                // Sized for the worst case in which every entry is dead.
                long[] orefs = new long[proxies.Count];
                int count = 0;
                foreach (DictionaryEntry item in proxies)
                {
                    if (!((WeakReference)item.Value).IsAlive)
                    {
                        orefs[count] = (long)item.Key;
                        count++;
                    }
                }
                // Only the first count slots hold collected orefs.
                for (int i = 0; i < count; i++)
                    CloseUnreachableObj(orefs[i], true);
            }
        }

        /// <summary>
        /// Answers a server input request: reads the length and time values, asks
        /// InputRedirectionDelegate for a line, writes it and flushes at once so the server can
        /// continue. The delegate must be set, which Init does by default.
        /// </summary>
        public void GetAndSendRedirectedInput()
        {
            MsgReader msgReader = reader;
            Nullable<long> len;
            msgReader.GetNext(out len);
            Nullable<long> time;
            msgReader.GetNext(out time);
            // A null line, which the default console handler returns for an empty input, is sent
            // as is.
            string line = InputRedirectionDelegate(len, time);
            writer.PutNext(line);
            // Flushed without waiting for a reply, because the server is still running the call
            // that asked for input.
            output.Flush();
        }

        private void PutInitServerData()
        {
            writer.PutNext(clientVersion);
            writer.PutNext(0L);
            MsgWriter msgWriter = writer;
            msgWriter.PutNext(false);
            msgWriter.PutNext(false);
            device.ConnectionInfo.useObjBindCaching = false;
        }

        // Initialize the communication channel with Cache's bindings server
        // The message is empty and the server does not send back a response
        // MessageID: 00
        void MsgStart()
        {
            // Exchanges no message: caching is turned off, the binding protocol is pinned to
            // clientVersion, which is what BindSrvVersion then reports, and OpenAllObjects is
            // marked as supported.
            device.ConnectionInfo.useObjBindCaching = false;
            device.ConnectionInfo.objBindProtocol = clientVersion;
            // MsgOpenAllObjects checks this flag before recursing through a list.
            ConnectionInfo.supportMsgOpenAllObjects = true; // IRIS system OpenAllObjects supported by default
        }


        // Destroys the communication channel with Cache's bindings serve  
        // The message contains a list of all objects that have been fetched by the client.
        // The server should decrement their reference counts until they are zero and
        // destroy them.

        // MessageID: 01
        // Arguments: Server object number list 
        void MsgStop()
        {
            // Delegates to the overload that does not ignore errors.
            MsgStop(false);
        }

        private void MsgStop(bool ignoreErrors)
        {
        }

        /// <summary>
        /// Resetting only turns the binding cache flag off; the protocol version set by MsgStart is
        /// kept.
        /// </summary>
        void MsgReset()
        {
            device.ConnectionInfo.useObjBindCaching = false;
        }

        /// <summary>
        /// Asks the server for the message text of an error code over the message stream and
        /// returns the single string in the reply.
        /// </summary>
        public String MsgGetSrvError(int errCode)
        {
            SetMsg(SRV_ERR_MSG);
            writer.PutNext((long)errCode);
            // Expects a reply, so the reader is positioned at the returned text when SendMsg
            // returns.
            SendMsg();
            string errMsg;
            reader.GetNext(out errMsg);
            return errMsg;
        }


        //
        // Server Object Methods
        //

        void GetOrefsForObjPropertyPaths()
        {
            while (true)
            {
                string objDscr;
                reader.GetNext(out objDscr);
                if (objDscr == null || objDscr == "") break;

                long oref = -1;
                string srvClassName = null;
                IRISObject.ParseObjDescr(objDscr, out oref, out srvClassName);
                manuallySwizzledOrefs.Add(oref);
                if (GetGenRuntimeClassDef(srvClassName) == null)
                {
                    // We're creating an object here. Other codepaths rely on the
                    // object constructors within the user application to call
                    // AddToRuntimeMetaInfoClass(), which adds classes to the
                    // genRuntimeClassDefs list. As the objects are not created
                    // within the constructors used in the %OpenAllObjects
                    // protocol, these runtime metadatas are not available.
                    // Newly created objects are added to the
                    // missingGenRuntimeClassDefs list, which is consulted by
                    // calls to CreateProxyObj, which download the metadata as
                    // needed. Therefore we add the object to that list, hoping
                    // that the genRuntimeClassDefs list will be updated before
                    // it is consulted again.
                    Type clientType = (Type)proxyTypes[srvClassName];
                    if (clientType == null)
                        clientType = calcGeneratedProxyType(srvClassName);
                    if (clientType != null)
                    {
                        object tmpObj = Activator.CreateInstance(clientType);
                        if (tmpObj is IRISObject)
                        {
                            IRISObject obj = (IRISObject)tmpObj;
                            obj.Init(this, oref, srvClassName);
                            missingGenRuntimeClassDefs.Add(obj);
                        }
                    }
                }
            }
        }

        void AccessPropertyPath(IRISObject obj, string propertyPath)
        {
            char[] delimiters = {'.'};
            string[] pList = propertyPath.Split(delimiters);
            object curObj = obj;
            for (int j = 0; j < pList.Length; j++)
            {
                if (curObj == null)
                    break;
                ((IRISObject) curObj).MarkPropertySwizzled(pList[j]);
                PropertyInfo property = curObj.GetType().GetProperty(pList[j]);
                curObj = property.GetValue(curObj, null);
            }
        }

        // MessageID: 10
        //  Arguments: class_name 
        //             method_name 
        //             id
        //             concurrency
        //  Results: Object OID		
        IIRISObject MsgOpenObj(string srvClassName, object _id, int concurrency, int timeout, Type clientType, IEnumerable propertyPaths, out IRISStatus status)
        {
            // Opens a server object through the Native API and wraps it in a proxy. The status is
            // filled from the fourth argument of %Open or %OpenId. A null result means the server
            // returned no object, and status then carries the reason.
            status = new IRISStatus(this);
            // A string id selects %OpenId; anything else, such as the byte-array ids of the byte[]
            // overloads, selects %Open.
            var openMethodName = _id is string ? "%OpenId" : "%Open";
            IRISReference refToStatus = new IRISReference(null);
            // The id, concurrency and a status reference are passed; the server writes its status
            // into that reference.
            IRISADO.IRISObject nativeObj = (IRISADO.IRISObject)NativeAPI.ClassMethodObject(srvClassName, openMethodName, _id, concurrency, refToStatus);
            UnpackStatus(status, refToStatus);
            IIRISObject result = null;
            // IRISObject.GetNext receives the native object's oref and the caller's clientType,
            // with the object kind left as unknown.
            if (nativeObj != null)
                result = IRISObject.GetNext(this, nativeObj.oref, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, clientType, nativeObj);
            return result;
        }

        // expects the 4th argument of %Open or %OpenId inside of refToStatus
        void UnpackStatus(IRISStatus status, IRISReference refToStatus)
        {
            // The reference holds whatever the server wrote into its status argument. A string is
            // treated as an encoded error status; any other value, null included, means success.
            var statusObtained = refToStatus.value;
            if (statusObtained is string)
                status.Update((string)statusObtained);
            else
                status.SetOK();
        }

        // MessageID: 11
        //  Arguments: obj_oid 
        void MsgSetProperty(IRISObject obj, string propName, IRISMethodSignature s)
        {
            // Only the first argument of the signature carries the new value, converted to its
            // server form before the write.
            object val = ((IRISArgument)s.Arguments[0]).ToServerType();
            obj.NativeObject.Set(propName, val);
            // Collections touched by the write are resynced; the object itself is skipped for
            // internal calls.
            UpdateChangedObjects(obj.Oref, s.internalCall);
        }

        // MessageID: 12
        //  Arguments: obj_oid 
        //  Results: property value	
        void MsgGetProperty(IRISObject obj, string propName, IRISMethodSignature s)
        {
            // Reads the value with the getter matching the declared return type, so the stored
            // value already has the expected client type.
            object val = NativeAPIGetProperty(obj, propName, s.ReturnValue.TypeId);
            s.ReturnValue.SetValue(val);
            UpdateChangedObjects(obj.Oref, s.internalCall);
        }

        object NativeAPIGetProperty(IRISObject obj, string propName, ClientTypeId returnTypeId)
        {
            // Picks the typed getter for the expected return type. Status values are read as raw
            // bytes, lists are wrapped in an IRISSysList, and any other type uses the untyped Get.
            var nativeObj = obj.NativeObject;
            switch (returnTypeId)
            {
                // Status values travel as their encoded bytes, like binary values.
                case ClientTypeId.tBinary:
                case ClientTypeId.tStatus:
                    return nativeObj.GetBytes(propName);
                case ClientTypeId.tBool:
                    return nativeObj.GetBool(propName);
                case ClientTypeId.tCurrency:
                case ClientTypeId.tDecimal:
                    return nativeObj.GetDecimal(propName);
                case ClientTypeId.tDouble:
                    return nativeObj.GetDouble(propName);
                case ClientTypeId.tInt:
                    return nativeObj.GetLong(propName);
                // The native list is converted using the server's encoding settings.
                case ClientTypeId.tList:
                    var nativeList = nativeObj.GetIRISList(propName);
                    return BuildIRISSysList(nativeList);
                case ClientTypeId.tString:
                    return nativeObj.GetString(propName);
                // Strings and other untyped values go through the matching getter or the generic
                // Get.
                default:
                    return nativeObj.Get(propName);
            }
        }

        // MessageID: 13
        // Arguments: obj_oid (optional) 
        // SysList: method_name, [args]*
        // Results: Return value
        void MsgRunMethod(IRISObject obj, string clsName, string mtdName, IRISMethodSignature s)
        {
            try
            {
                // The level is raised before the call, so nested calls made during this method see
                // a depth above 1 and get their own signature slot. The finally block lowers it
                // again even when the call throws.
                ++runMtdLevel;
                object[] preparedArgs = PrepareArgumentsForNativeAPI(s.Arguments);

                // A signature without a return value is passed as -1, and its result is not stored
                // below.
                ClientTypeId retTypeId = (ClientTypeId)(s.ReturnValue != null ? (int)s.ReturnValue.TypeId : -1);
                object result;
                // A null object selects a class method; otherwise the method runs on the object's
                // native handle.
                if (obj == null)
                    result = NativeAPIClassMethod(clsName, mtdName, preparedArgs, retTypeId);
                else
                    result = NativeAPIInvoke(obj, mtdName, preparedArgs, retTypeId);

                if (s.ReturnValue != null)
                    s.ReturnValue.SetValue(result);

                // By-reference arguments are copied back only after the call, once the server has
                // written them.
                UpdateByRefArguments(s.Arguments, preparedArgs);
                // Class methods use -1 as the caller oref; since tracked orefs are positive, no
                // queued object is skipped.
                var objOref = obj == null ? -1 : obj.Oref;
                UpdateChangedObjects(objOref, s.internalCall);
            }
            finally
            {
                // Runs on every exit, so a failed call cannot leave the level raised and later
                // messages wrongly rejected as nested.
                --runMtdLevel;
            }
        }

        object NativeAPIClassMethod(string clsName, string mtdName, object[] preparedArgs, ClientTypeId returnTypeId)
        {
            // Calls a class method with the typed Native API call for the expected return type.
            // Each branch passes the prepared arguments, or a fresh empty array when there are
            // none.
            switch (returnTypeId)
            {
                case ClientTypeId.tBinary:
                case ClientTypeId.tStatus:
                    if (preparedArgs.Length != 0) return NativeAPI.ClassMethodBytes(clsName, mtdName, preparedArgs);
                    return NativeAPI.ClassMethodBytes(clsName, mtdName, new object[]{});
                case ClientTypeId.tBool:
                    if (preparedArgs.Length != 0) return NativeAPI.ClassMethodBool(clsName, mtdName, preparedArgs);
                    return NativeAPI.ClassMethodBool(clsName, mtdName, new object[]{});
                case ClientTypeId.tCurrency:
                case ClientTypeId.tDecimal:
                    if (preparedArgs.Length != 0) return NativeAPI.ClassMethodDecimal(clsName, mtdName, preparedArgs);
                    return NativeAPI.ClassMethodDecimal(clsName, mtdName, new object[]{});
                case ClientTypeId.tDouble:
                    if (preparedArgs.Length != 0) return NativeAPI.ClassMethodDouble(clsName, mtdName, preparedArgs);
                    return NativeAPI.ClassMethodDouble(clsName, mtdName, new object[]{});
                case ClientTypeId.tList:
                    IRISADO.IRISList nativeList;
                    if (preparedArgs.Length != 0) nativeList = NativeAPI.ClassMethodIRISList(clsName, mtdName, preparedArgs);
                    else nativeList = NativeAPI.ClassMethodIRISList(clsName, mtdName, new object[]{});
                    return BuildIRISSysList(nativeList);
                // A void call without arguments uses the overload that takes only the class and
                // method names, and always returns null.
                case ClientTypeId.tVoid:
                    if (preparedArgs.Length != 0) NativeAPI.ClassMethodVoid(clsName, mtdName, preparedArgs);
                    else NativeAPI.ClassMethodVoid(clsName, mtdName);
                    return null;
                case ClientTypeId.tInt:
                    if (preparedArgs.Length != 0) return NativeAPI.ClassMethodLong(clsName, mtdName, preparedArgs);
                    return NativeAPI.ClassMethodLong(clsName, mtdName, new object[]{});
                default:
                    if (preparedArgs.Length != 0) return NativeAPI.ClassMethodObject(clsName, mtdName, preparedArgs);
                    return NativeAPI.ClassMethodObject(clsName, mtdName, new object[]{});
            }
        }

        object NativeAPIInvoke(IRISObject obj, string mtdName, object[] preparedArgs, ClientTypeId returnTypeId)
        {
            // Instance-method counterpart of NativeAPIClassMethod, with the same choice of typed
            // invoke calls and the same empty-array rule.
            switch (returnTypeId)
            {
                case ClientTypeId.tBinary:
                case ClientTypeId.tStatus:
                    if (preparedArgs.Length != 0) return obj.NativeObject.InvokeBytes(mtdName, preparedArgs);
                    return obj.NativeObject.InvokeBytes(mtdName, new object[]{});
                case ClientTypeId.tBool:
                    if (preparedArgs.Length != 0) return obj.NativeObject.InvokeBool(mtdName, preparedArgs);
                    return obj.NativeObject.InvokeBool(mtdName, new object[]{});
                case ClientTypeId.tCurrency:
                case ClientTypeId.tDecimal:
                    if (preparedArgs.Length != 0) return obj.NativeObject.InvokeDecimal(mtdName, preparedArgs);
                    return obj.NativeObject.InvokeDecimal(mtdName, new object[]{});
                case ClientTypeId.tDouble:
                    if (preparedArgs.Length != 0) return obj.NativeObject.InvokeDouble(mtdName, preparedArgs);
                    return obj.NativeObject.InvokeDouble(mtdName, new object[]{});
                case ClientTypeId.tList:
                    IRISADO.IRISList nativeList;
                    if (preparedArgs.Length != 0) nativeList = obj.NativeObject.InvokeIRISList(mtdName, preparedArgs);
                    else nativeList = obj.NativeObject.InvokeIRISList(mtdName, new object[]{});
                    return BuildIRISSysList(nativeList);
                case ClientTypeId.tVoid:
                    if (preparedArgs.Length != 0) obj.NativeObject.InvokeVoid(mtdName, preparedArgs);
                    else obj.NativeObject.InvokeVoid(mtdName);
                    return null;
                case ClientTypeId.tInt:
                    if (preparedArgs.Length != 0) return obj.NativeObject.InvokeLong(mtdName, preparedArgs);
                    return obj.NativeObject.InvokeLong(mtdName, new object[]{});
                default:
                    if (preparedArgs.Length != 0) return obj.NativeObject.Invoke(mtdName, preparedArgs);
                    return obj.NativeObject.Invoke(mtdName, new object[]{});
            }
        }

        IRISSysList BuildIRISSysList(IRISADO.IRISList nativeList)
        {
            // A null native list stays null rather than becoming an empty IRISSysList.
            if (nativeList == null)
                return null;
            // The server's encoding, Unicode and double-format settings are passed so the list
            // decodes the way the server encoded it.
            return new IRISSysList(ServerEncoding, ServerUnicode, ServerCLEDouble, nativeList);
        }

        object[] PrepareArgumentsForNativeAPI(ArrayList args)
        {
            // Converts signature arguments to Native API values in order. UpdateByRefArguments
            // later pairs results with the original arguments by position, so the order must not
            // change.
            List<object> preparedArgs = new List<object>();
            foreach (IRISArgument arg in args)
            {
                object cArg;
                // A status argument without a value is converted with this connection, which the
                // plain ToServerType call does not receive.
                if (arg is IRISStatusArgument && arg._Value == null)
                    cArg = ((IRISStatusArgument)arg).ToServerType(this);
                else
                    cArg = arg.ToServerType();

                // A by-reference argument is wrapped in an IRISReference so the server can write a
                // new value into it.
                if (arg.ByRef)
                    cArg = new IRISReference(cArg);
                preparedArgs.Add(cArg);
            }
            return preparedArgs.ToArray();
        }

        void UpdateByRefArguments(ArrayList originalArgs, object[] preparedArgs)
        {
            // Any IRISReference at position i came from the by-reference argument at the same
            // position i, which then takes the value the server wrote.
            for (int i = 0; i < preparedArgs.Length; ++i)
            {
                object arg = preparedArgs[i];
                if (arg is IRISReference reference)
                    ((IRISArgument)originalArgs[i]).SetValue(reference);
            }
        }

        // *********************************************
        // Following methods have interface with client.
        // *********************************************

        enum TransactionKind
        {
            /// <summary>
            /// Transaction commands for MsgTransaction; only LEVEL reports a value back.
            /// </summary>
            START = 1,
            COMMIT = 2,
            ROLLBACK = 3,
            LEVEL = 4
        }

        void MsgTransaction(TransactionKind cmdId, out int tlevel)
        {
            // tlevel stays -1 unless LEVEL is requested and the server returns a non-null level.
            tlevel = -1;
            switch (cmdId)
            {
            case TransactionKind.COMMIT:
                NativeAPI.TCommit();
                break;
            case TransactionKind.ROLLBACK:
                NativeAPI.TRollback();
                break;
            case TransactionKind.START:
                NativeAPI.TStart();
                break;
            // The level comes back as a nullable int; null keeps the -1 default.
            case TransactionKind.LEVEL:
                int? _tlevel = NativeAPI.GetTLevel();
                if (_tlevel != null) tlevel = (int) _tlevel;
                break;
            }
        }

        void MsgSetQueryRuntimeMode(IRISTypes.QueryRuntimeMode mode)
        {
            // Sends the mode as a long over the message stream; the reply is read by SendMsg and
            // discarded by the next SetMsg.
            SetMsg(QUERY_RUNTIME_MODE_MSG);
            writer.PutNext((long)mode);
            SendMsg();
        }

        internal void MsgGetListOfObjectsElements(IRISListOfObjects coln)
        {
            // Loads each element of an object list that still needs it. On servers below
            // colnMsgBranch this does nothing.
            if (BindSrvVersion >= colnMsgBranch)
                for (int i = 0; i < coln.Count; i++)
                {
                    // Another thread may have loaded the element already, so each index is checked
                    // again.
                    if (!coln.ShouldInitColnElem(i))
                        continue;   // Could happen with multiple threads
                    coln.InitColnElem(i);
                }
        }

        internal void MsgGetArrayOfObjectsElements(IRISArrayOfObjects coln)
        {
            if (BindSrvVersion >= colnMsgBranch)
            {
                // Walks the array by key: GetNext starts from a null key, advances key on each
                // call, and leaves key null after the last element.
                string key = null;
                do
                {
                    // Each element is requested as an object before ShouldInitColnElem decides
                    // whether it still needs loading.
                    IIRISObject elem = (IIRISObject)coln.GetNext(ref key, ClientTypeId.tObject);
                    if (coln.ShouldInitColnElem(key))
                        coln.InitColnElem(key, elem);
                } while (key != null);
            }
        }

        internal void MsgOpenAllObjects(IRISListOfObjects coln)
        {
            // The flag is set by MsgStart; without it, recursive loading of a list is refused.
            if (!ConnectionInfo.supportMsgOpenAllObjects)
                throw new NotSupportedException("The server does not support recursive OpenAllObjects");
            // The list loads all of its elements itself.
            coln.GetAllObjects();
        }

        void SendColnPropertyPaths(Dictionary<string, IEnumerable> propertyPaths)
        {
            foreach (string cName in propertyPaths.Keys)
            {
                IEnumerable propNames = propertyPaths[cName];
                writer.PutNext(cName);
                foreach (string pName in propNames)
                    writer.PutNext(pName);
                writer.PutNext();
            }

            writer.PutNext();
        }

        internal void MsgOpenAllObjects(IRISListOfObjects coln,
            Dictionary<string, IEnumerable> propertyPaths, 
            out List<IIRISObject> colnObjects)
        {
            // Requires a binding protocol of at least 4.07; with the version set by MsgStart this
            // test passes.
            if (BindSrvVersion < propertyPathsColnBranch)
                throw new NotSupportedException(
                    "The server does not support OpenAllObjects with property paths.");

            // Reading every element through GetAt loads it and collects it in list order.
            int count = coln.CountAsInt();
            colnObjects = new List<IIRISObject>(count);
            for (int i = 0; i < count; ++i)
            {
                IIRISObject item = coln.GetAt(i);
                colnObjects.Add(item);
            }

            // Make sure all objects' metadata are downloaded in bulk
            GetRuntimeClassesDefs();
            // Cleared after the bulk metadata download, so IsSwizzled stops counting orefs
            // recorded during this load.
            manuallySwizzledOrefs.Clear();
        }

        internal void MsgOpenAllObjects(IRISArrayOfObjects coln,
            Dictionary<string, IEnumerable> propertyPaths,
            out Dictionary<string, IIRISObject> colnObjects)
        {
            if (BindSrvVersion < propertyPathsColnBranch)
                throw new NotSupportedException(
                    "The server does not support OpenAllObjects with property paths.");

            // Array counterpart: elements are collected under their array keys, with the same
            // version check and cleanup.
            colnObjects = new Dictionary<string, IIRISObject>();
            string key = null;
            do
            {
                IIRISObject elem = (IIRISObject)coln.GetNext(ref key, ClientTypeId.tObject);
                // The final GetNext call leaves key null, which marks the end and is not added.
                if (key != null)
                    colnObjects.Add(key, elem);
            } while (key != null);
            // Make sure all objects' metadata are downloaded in bulk
            GetRuntimeClassesDefs();
            manuallySwizzledOrefs.Clear();
        }

        void MsgOpenAllObjectsAccessPropertyPaths(IEnumerable colnObjects,
            Dictionary<string, IEnumerable> propertyPaths)
        {
            foreach (IIRISObject colnElem in colnObjects)
            {
                if (colnElem is IRISObject)
                {
                    IRISObject obj = (IRISObject)colnElem;
                    foreach (string cName in propertyPaths.Keys)
                    {
                        Type type = (Type)proxyTypes[cName];
                        Type objType = obj.GetType();
                        if (type == null || (!objType.IsSubclassOf(type) && objType != type))
                            continue;

                        IEnumerable paths = propertyPaths[cName];
                        foreach (string path in paths)
                            AccessPropertyPath(obj, path);
                    }
                }
            }
        }

        internal void MsgOpenAllObjectsElem(IIRISObject obj)
        {
            // Loads every element of a list, array or relationship; any other kind of object is
            // left unchanged.
            if (obj is IRISListOfObjects)
                ((IRISListOfObjects)obj).GetAllObjects();
            else if (obj is IRISArrayOfObjects)
                ((IRISArrayOfObjects)obj).GetAllObjects();
            else if (obj is IRISRelationshipObject)
                ((IRISRelationshipObject)obj).GetAllObjects();
        }

        internal void GetErrorAndStatus()
        {
            // The server error record is read before the status, and a server error takes
            // precedence over a failed status.
            GetNext(srvErr);
            IRISStatus status = IRISStatus.GetNext(this, reader);
            // Either failure is raised as an IRISObjException with the server's message.
            if (srvErr.Code != 0)
                throw new IRISObjException(srvErr.Message);
            if (status != null && !status.IsOK)
                throw new IRISObjException(status.Message);
        }

        internal DynClassDef MsgGetDynClassDef(string clsName)
        {
            // Downloads the dynamic-mode metadata for one class and caches it in dynClassDefs.
            // GetDynClassDef calls it while holding the dictionary lock, having found no cached
            // entry.
            DynClassDef clsDef = null;
            IRISADO.IRISList prms = new IRISADO.IRISList();
            prms.Add(clsName);
            // The flag asks the server not to include related classes, and the dyn format selects
            // dynamic-mode metadata.
            var flags = "/norecursive";
            var classFormat = "dyn";
            IRISReference refToStatus = new IRISReference(null);
            bool usingMetaInfoGlobals = false;
            IRISADO.IRISList fullList = new IRISADO.IRISList();
            try
            {
                // Normally the whole metadata list comes back as the return value, with the status
                // written to refToStatus.
                fullList = NativeAPI.ClassMethodIRISList("%Compiler.Binding.NET", "BuildMetaInfo", prms, flags, classFormat, refToStatus);
            }
            catch (IRISException e)
            {
                // When the reply exceeds the server's maximum string length, the server error text
                // contains <MAXSTRING>, and the metadata is read from the temporary global
                // instead.
                if(e.Message.Contains("<MAXSTRING>"))
                    usingMetaInfoGlobals = GetMetaInfoGlobal(out fullList);
                else
                    usingMetaInfoGlobals = false;
                // Any other failure, or a missing global, is rethrown unchanged.
                if(!usingMetaInfoGlobals)
                    throw;
                bool metaInfoAssigned = false;
                var metaInfoParser = new IRISListReader(fullList);
                // At most one class is expected; a second class in the list raises
                // IRISMetaInfoException.
                while (!Meta_info_parser.ColnAtEnd(metaInfoParser))
                {
                    if(metaInfoAssigned)
                        throw new IRISMetaInfoException("Unexpected number of classes");
                    
                    clsDef = new DynClassDef(this, metaInfoParser);
                    metaInfoAssigned = true;
                }
                // Monitor locks can be re-entered by the same thread, so this works while
                // GetDynClassDef already holds the lock.
                lock (dynClassDefs)
                {
                    dynClassDefs.Add(clsName, clsDef);
                }
            }

            // On the normal path the status is checked before parsing, and a failed status is
            // thrown as an exception.
            if (!usingMetaInfoGlobals)
            {
                IRISListReader inputList = new IRISListReader(fullList);
                IRISStatus status = new IRISStatus(this);
                UnpackStatus(status, refToStatus);
                if (!status.IsOK)
                    status.ThrowException();
                bool classDefAssigned = false;
                // Parsing happens only when the reply starts with the list keyword; otherwise the
                // rest is skipped, clsDef stays null, and null is stored and returned.
                if(Meta_info_parser.getKeyword(inputList) == Meta_info_parser.IRIS_LIST)
                    while (!Meta_info_parser.ColnAtEnd(inputList))
                    {
                        if (classDefAssigned)
                            throw new IRISMetaInfoException("Unexpected number of classes");
                        clsDef = new DynClassDef(this, inputList);
                        classDefAssigned = true;
                    }
                else
                    Meta_info_parser.skip_rest_coln(inputList, false);
                // Hashtable.Add throws on a duplicate key, so each class name can be cached only
                // once.
                lock (dynClassDefs)
                {
                    dynClassDefs.Add(clsName, clsDef);
                }
            }

            return clsDef;
        }

        /// 
        /// This method returns a list of class definitions.
        /// If no error occurs, an empty list is returned. Otherwise, 
        /// a list with one IRISStatus element is returned.
        /// 
        internal ArrayList MsgGetClassesDependencies(string[] clsNames, out IRISStatus status)
        {
            // Sends all class names in one list and returns the server's dependency list as an
            // ArrayList. It returns null and a failed status when the server reports an error.
            IRISADO.IRISList clsObjList = new IRISADO.IRISList();
            for (int i = 0; i < clsNames.Length; i++)
                clsObjList.Add(clsNames[i]);
            // Servers at or above protocol 3.10 receive true for this flag.
            bool flagMinBindVerUseCached = BindSrvVersion >= metaInfoBranch3;
            IRISReference refToStatus = new IRISReference(null);
            IRISADO.IRISList bundledList = NativeAPI.ClassMethodIRISList("%Compiler.Binding.NET", "GetClassesDependencies", clsObjList, flagMinBindVerUseCached, refToStatus);
            status = new IRISStatus(this);
            UnpackStatus(status, refToStatus);
            // On failure the caller reads the details from status; no list is returned.
            if (!status.IsOK)
                return null;
            return new ArrayList(bundledList.ToList());
        }

        /// 
        /// This method produces an array of objects describing a set of classes.
        /// A list of errors is returned in the second element of the array returned by
        /// the method. Therefore, if errors is not equal to null, the probable cause
        /// of the error is a syntax error in the array returned by the method.
        /// This list should be examined when errors are found.
        /// 
        internal ArrayList MsgGetClassesDefs(string[] clsNames, out ArrayList /* of IRISStatus */ errors)
        {
            // Downloads the generator metadata for the named classes, returning the parsed
            // GenClassDef objects and putting failed statuses in errors. On servers below 3.11 a
            // failure still returns a list, and at or above 3.11 it returns null.
            IRISADO.IRISList clsObjList = new IRISADO.IRISList();
            for (int i = 0; i < clsNames.Length; i++)
                clsObjList.Add(clsNames[i]);

            string flags = "";
            // Example: BindSrvVersion 4.07 is not below 4.04, so the genwd format is requested; a
            // 4.03 server gets gen.
            var classFormat = BindSrvVersion < metaInfoBranch7 ? "gen" : "genwd";
            IRISReference refToStatus = new IRISReference(null);
            ArrayList classDefs = new ArrayList();
            errors = new ArrayList();
            IRISADO.IRISList fullList = new IRISADO.IRISList();
            bool usingMetaInfoGlobals = false;
            try
            {
                // No flags are sent, so related classes may be included in the reply.
                fullList = NativeAPI.ClassMethodIRISList("%Compiler.Binding.NET", "BuildMetaInfo", clsObjList, flags, classFormat, refToStatus);
            }
            catch (IRISException e)
            {
                // Same fallback to the temporary global as in MsgGetDynClassDef.
                if (e.Message.Contains("<MAXSTRING>"))
                    usingMetaInfoGlobals = GetMetaInfoGlobal(out fullList);
                else
                    usingMetaInfoGlobals = false;
                if(!usingMetaInfoGlobals)
                    throw;
                // On the global path every class in the list is parsed and no status is checked.
                var inputList = new IRISListReader(fullList);
                while (!Meta_info_parser.ColnAtEnd(inputList))
                    classDefs.Add(new GenClassDef(this, inputList));
            }
            // The normal path checks the status first and then parses according to the server's
            // protocol version.
            if (!usingMetaInfoGlobals)
            {
                IRISStatus status = new IRISStatus(this);
                UnpackStatus(status, refToStatus);
                // Servers below 3.11 return a single class definition rather than a list.
                if (BindSrvVersion < metaInfoBranch4)
                {
                    if (!status.IsOK)
                    {
                        errors.Add(status);
                        status = new IRISStatus(this);
                    }
                    else
                    {
                        var inputList = new IRISListReader(fullList);
                        classDefs.Add(new GenClassDef(this, inputList));
                    }

                    // Even with errors, the old-server path returns the list, which is then empty.
                    return classDefs;
                }
                else
                {
                    // From 3.11 on, a failed status makes the method return null with the status
                    // in errors.
                    if (!status.IsOK)
                    {
                        errors.Add(status);
                        return null;
                    }
                    else
                    {
                        var inputList = new IRISListReader(fullList);
                        // Parsing happens only when the reply starts with the list keyword;
                        // otherwise the remainder is skipped and the list stays empty.
                        if(Meta_info_parser.getKeyword(inputList) == Meta_info_parser.IRIS_LIST)
                            while (!Meta_info_parser.ColnAtEnd(inputList))
                                classDefs.Add(new GenClassDef(this, inputList));
                        else
                            Meta_info_parser.skip_rest_coln(inputList, false);
                    }
                }
            }
            return classDefs;
        }

        private bool GetMetaInfoGlobal(out IRISADO.IRISList fullList)
        {
            // The oversized reply is expected in the IRIS.Temp.Bindings global under this job's
            // id. If that node is undefined, false tells the caller to rethrow the original error.
            if (NativeAPI.IsDefined("IRIS.Temp.Bindings", ConnectionInfo.cacheJobID) == 0)
            {
                fullList = null;
                return false;
            }
            // Each first-level subscript holds a chunk count, and the chunks sit under the
            // subscripts 1 to that count.
            IRISADO.IRISIterator iterator = NativeAPI.GetIRISIterator("IRIS.Temp.Bindings", ConnectionInfo.cacheJobID);
            fullList = new IRISADO.IRISList();
            // Example: a subscript whose value is 3 appends the chunks (subscript, 1), (subscript,
            // 2) and (subscript, 3) in that order.
            foreach (long numElems in iterator)
                for (int i = 1; i <= numElems; i++)
                    fullList = IRISADO.IRISList.Concat(fullList, NativeAPI.GetIRISList("IRIS.Temp.Bindings", ConnectionInfo.cacheJobID, iterator.CurrentSubscript, i));
            // The global is killed after reading, so a later fallback cannot pick up stale chunks
            // from this call.
            NativeAPI.Kill("IRIS.Temp.Bindings", ConnectionInfo.cacheJobID);
            return true;
        }

        internal void GetRuntimeClassesDefs(List<string> clsNames)
        {
            // Downloads runtime metadata for the named classes that are not cached yet and adds it
            // to genRuntimeClassDefs. Everything runs under the dictionary lock, so concurrent
            // callers cannot both request and add the same class.
            lock (genRuntimeClassDefs)
            {
                IRISADO.IRISList clsObjList = new IRISADO.IRISList();
                for (int i = 0; i < clsNames.Count; i++)
                {
                    // Known classes are left out; when nothing is left to request, the method
                    // returns without calling the server.
                    if (!genRuntimeClassDefs.ContainsKey(clsNames[i]))
                        clsObjList.Add(clsNames[i]);
                }
                if (clsObjList.Count() == 0)
                    return;

                var flags = "/norecursive";
                // The gru format selects runtime metadata; the flag asks the server not to include
                // related classes.
                var classFormat = "gru";
                IRISReference refToStatus = new IRISReference(null);
                IRISADO.IRISList fullList = new IRISADO.IRISList();
                bool usingMetaInfoGlobals = false;
                try
                {
                    fullList = NativeAPI.ClassMethodIRISList("%Compiler.Binding.NET", "BuildMetaInfo", clsObjList, flags, classFormat, refToStatus);
                }
                catch (IRISException e)
                {
                    if(e.Message.Contains("<MAXSTRING>"))
                        usingMetaInfoGlobals = GetMetaInfoGlobal(out fullList);
                    else
                        usingMetaInfoGlobals = false;
                    if(!usingMetaInfoGlobals)
                        throw;
                    var inputList = new IRISListReader(fullList);
                    while (!Meta_info_parser.ColnAtEnd(inputList))
                    {
                        GenRuntimeClassDef clsDef = new GenRuntimeClassDef(this, inputList);
                        // Dictionary.Add throws if the reply contains a class that is already
                        // cached.
                        genRuntimeClassDefs.Add(clsDef.ClassName, clsDef);
                    }
                }
                // The normal path throws on a failed status, and parses the list only when the
                // reply starts with the list keyword.
                if (!usingMetaInfoGlobals)
                {
                    IRISListReader inputList = new IRISListReader(fullList);
                    IRISStatus status = new IRISStatus(this);
                    UnpackStatus(status, refToStatus);
                    if (!status.IsOK)
                        status.ThrowException();
                    if(Meta_info_parser.getKeyword(inputList) == Meta_info_parser.IRIS_LIST)
                        while (!Meta_info_parser.ColnAtEnd(inputList))
                        {
                            GenRuntimeClassDef clsDef = new GenRuntimeClassDef(this, inputList);
                            genRuntimeClassDefs.Add(clsDef.ClassName, clsDef);
                        }
                    else
                        Meta_info_parser.skip_rest_coln(inputList, false);
                }
            }
        }

        /// Download the metainfo for the classes listed in the missingGenRuntimeClassDefs global list
        internal void GetRuntimeClassesDefs()
        {
            // Completes every object queued in missingGenRuntimeClassDefs. It gathers the needed
            // class names, downloads them in one request, links each object's chain of class
            // definitions, validates the object, and finally empties the queue.
            List<string> clsNames = new List<string>();
            foreach (IRISObject iObj in missingGenRuntimeClassDefs)
            {
                // We only care about the metainfo for the finally-inheriting classes of the listed objects,
                // since that provides the full metadata for the involved class.
                iObj.AddToRuntimeMetaInfoClassListWrapper(clsNames);
                // It was previously feasible to work out the metadata for a class from the metatinfo of its
                // base class alone, but as soon as booleans were added as native properties, this became
                // impossible since IRIS 2009.2/Caché 2009.1, at which point the NewObjectDispatch protocol
                // version was defined. Force dowload of the metadata for single classes from that
                // point onwards.
                if (NewObjectDispatch)
                    clsNames.Add(iObj.ClassName);
            }
            // The lock is held across the download and the linking, so no other thread sees
            // half-linked chains.
            lock (genRuntimeClassDefs)
            {
                // One request covers every queued object; names already cached are filtered out
                // inside the call.
                GetRuntimeClassesDefs(clsNames);

                foreach (IRISObject iObj in missingGenRuntimeClassDefs)
                {
                    // The name list is reused per object and now holds only that object's
                    // inheritance chain.
                    clsNames.Clear();
                    // Due to the complex inheritance chains, this may need a complex depth-first traversal of the
                    // chain. Oddly, that functionality is available in ValidateRuntimeMetaInfoWrapper(), which
                    // we've worked around.
                    iObj.AddToRuntimeMetaInfoClassListWrapper(clsNames);
                    // Example: a chain [C, B, A] sets C's base to B and B's base to A. The walk
                    // stops early at the first class that already has a base, and each name must
                    // be cached or the dictionary indexer throws KeyNotFoundException.
                    if (clsNames.Count != 0)
                    {
                        // The first name in the chain is the class the walk starts from.
                        GenRuntimeClassDef curCls = genRuntimeClassDefs[clsNames[0]];
                        for (int i = 1; curCls.BaseClassDef == null && i < clsNames.Count; i++)
                        {
                            GenRuntimeClassDef newCls = genRuntimeClassDefs[clsNames[i]];
                            curCls.BaseClassDef = newCls;
                            curCls = newCls;
                        }

                        // Inheritance chain built, now validate.
                        iObj.ValidateRuntimeMetaInfoWrapper(this);
                    }
                }
            }

            // Emptied only after every queued object has been processed.
            missingGenRuntimeClassDefs.Clear();
        }

        internal GenRuntimeClassDef GetRuntimeClassDef(string ClassName)
        {
            lock (genRuntimeClassDefs)
            {
                // Unlike GetGenRuntimeClassDef, this indexer throws KeyNotFoundException for a
                // class that has not been downloaded.
                return genRuntimeClassDefs[ClassName];
            }
        }

        /// Returns the reader that parses the query response on successful execution
        internal MsgReader MsgDeepSeePrepareAndExecuteQueryImpl(byte[] msg, string mdx, Dictionary<string, object> args)
        {
            // Request layout: the query text, a count, then one key and one value per argument.
            // The returned reader is the shared one, positioned at the reply, and stays valid only
            // until the next SetMsg discards unread input.
            SetMsg(msg);
            writer.PutNext(mdx);
            // A null argument dictionary is sent as a count of 0 with no pairs.
            if (args == null)
                writer.PutNext(0L);
            else
            {
                writer.PutNext((long) args.Count);
                foreach (KeyValuePair<string,object> keyValue in args)
                {
                    writer.PutNext(keyValue.Key);
                    writer.PutNext(keyValue.Value);
                }
            }
            SendMsg();
            // Callers parse the reply straight from the connection's main reader.
            return reader;
        }

        /// Returns the reader that parses the query response on successful execution.
        /// This is not allowing query caching.
        internal MsgReader MsgDeepSeePrepareAndExecuteQuery(string mdx, Dictionary<string, object> args)
        {
            return MsgDeepSeePrepareAndExecuteQueryImpl(DS_PREPARE_AND_EXECUTE_QUERY, mdx, args);
        }

        /// Returns the reader that parses the query response on successful execution and asks
        /// the server to execute the query in batches. Can use query caching on the server side.
        internal MsgReader MsgDeepSeePrepareAndExecuteQueryInBatch(string mdx, Dictionary<string, object> args)
        {
            return MsgDeepSeePrepareAndExecuteQueryImpl(DS_PREPARE_AND_EXECUTE_QUERY_IN_BATCH, mdx, args);
        }

        /// Loads the next batch, need a query id (a reference)
        internal MsgReader MsgDeepSeeQueryGetNextBatch(long queryOref, long ordinal)
        {
            // The query's oref and the batch ordinal select which batch the server returns.
            SetMsg(DS_QUERY_GET_NEXT_BATCH);
            writer.PutNext(queryOref);
            writer.PutNext(ordinal);
            SendMsg();
            return reader;
        }

        internal void MsgDeepSeeCloseQuery(long queryOref)
        {
            // A reply is still expected; whatever the caller does not read is discarded by the
            // next SetMsg.
            SetMsg(DS_CLOSE_QUERY);
            writer.PutNext(queryOref);
            SendMsg();
        }


        // ******************************************
        // Following methods provide service to client
        // ******************************************

        // dummy for now
        public bool UseCache
        {
            get { return false; }
        } // Do not use cache until 2006S.2

        // copy ZZ global from server
        public string ServerZV
        {
            get
            {
                // Read from the device's connection information.
                return device.ConnectionInfo.zv;
            }
        }

        public override void Open()
        {
            // Opens the ADO connection and the binding layer, with the binding cache flag set to
            // true.
            InitBindSvr(true, true);
        }

        public void Open(bool useCache)
        {
            // Open(false) selects the other cache setting, which InitBindSvr compares with the
            // current one.
            InitBindSvr(useCache, true);
        }

        internal void InitBindSvr(bool useCache, bool initADO)
        {
            // Brings the binding layer up under the connection lock. The order is: base open,
            // query mode, server versions, optional cleanup of kept proxies, stream setup,
            // metadata dictionaries, protocol start, then client names.
            lock (this)
            {
                // When logging, the helper brackets this whole step in the log and is disposed at
                // the end of the using block; a null helper is allowed by using.
                LogHelper logHelper = null;
                if(IsLoggingMessages())
                    logHelper = new LogHelper(ConnectionParams.logFile, "useCache: "+ useCache.ToString());

                using(logHelper)
                {
                    // initADO is false on the two-factor paths, where the base connection is
                    // already open.
                    if (initADO)
                        base.Open();

                    // Requests ODBC query mode; SetQueryRuntimeMode sends nothing when the stored
                    // mode already matches.
                    SetQueryRuntimeMode(IRISTypes.QueryRuntimeMode.ODBC);

                    // Stored for NewObjectDispatch.
                    cacheMajorVersion = this.IRISMajorVersion;
                    cacheMinorVersion = this.IRISMinorVersion;
                    // Proxies kept through a disconnect are detached and forgotten on reopen,
                    // since their orefs belong to the old server session.
                    if (LocalAccessAtDisconnect)
                    {
                        DropConnectionAllObjects();
                        ResetProxyObjects();
                    }
                    // Stream readers and writers must exist before any binding message is sent.
                    ResetIO();

                    // Loads this connection's metadata dictionaries, which the metadata methods
                    // also use as locks.
                    ResetClassDefs();

                    // A protocol of 0 means no binding session yet; a change in the cache
                    // preference restarts the session.
                    if (ConnectionInfo.objBindProtocol == 0)
                        MsgStart();
                    else if (useCache != ConnectionInfo.useObjBindCaching)
                    {
                        MsgStop();
                        MsgStart();
                    }
                    // Download client class names, for use in the generator
                    if (classClientNames == null && GetClientNamesFromServer)
                        GetClassClientNames();
                }
            }
        }

        internal void ResetClassDefs()
        {
            // Both dictionaries come from MetaInfoContainer keyed by this connection, so metadata
            // may outlive a reconnect.
            genRuntimeClassDefs = MetaInfoContainer.GetGenRuntimeClassDefsDict(this);
            dynClassDefs = MetaInfoContainer.GetDynClassDefsDict(this);
        }
        internal void ResetProxyObjects()
        {
            // Forgets all client-side proxy bookkeeping and pending change queues; no server
            // object is closed here.
            proxies.Clear();
            refCnt.Clear();
            objGCHeuristic.Reset();

            changedObjects.Clear();
            updatedChangedObjects.Clear();
            changedProperties.Clear();
        }

        internal void DropConnectionAllObjects()
        {
            // Detaches every proxy whose weak reference still has a target.
            foreach (DictionaryEntry item in proxies)
            {
                WeakReference weakRef = (WeakReference)item.Value;
                // A collected proxy has a null Target and is skipped.
                if (weakRef.Target != null)
                    ((IIRISObject)weakRef.Target).DropConnection();
            }
        }

        internal override void ResetConnection(bool sendMessage)
        {
            // Without LocalAccessAtDisconnect, proxies are detached at reset; with it, InitBindSvr
            // detaches them on the next open.
            if (!LocalAccessAtDisconnect)
            {
                DropConnectionAllObjects();
                ResetProxyObjects();
            }
            // Streams are rebound before any further binding traffic.
            ResetIO();
            // When the server supports a message reset, the base connection only aborts
            // transactions and the binding session is reset in place.
            if (ConnectionInfo.supportMsgReset)
            {
                base.ResetConnection(false); // just abort transactions
                MsgReset();
            }
            else
            {
                // Otherwise the base connection is fully reset, and the binding session is stopped
                // and started again.
                base.ResetConnection(true);
                MsgStop();
                MsgStart();
            }
        }

        public void Reset()
        {
            // Objects are closed first, while the connection can still reach the server, and then
            // the connection is reset.
            CloseAllObjects();
            ResetConnection(true);
        }

        public bool isTwoFactorEnabledOpen()
        {
            // Returns true only when the base connection opened but a two-factor token is still
            // needed. The binding layer then stays uninitialised until sendTwoFactorToken
            // completes it.
            if (IsOpen)
                return false;
            // Opens only the ADO connection; the binding layer waits until two-factor is settled.
            base.Open();
            // Once a token has been sent on these parameters, two-factor is not checked again.
            if (!ConnectionParams.twoFactorCalled && isTwoFactorEnabled())
            {
                return true;
            }
            // No token needed, so the binding layer is initialised without reopening the base
            // connection.
            InitBindSvr(true, false);
            return false;
        }
        public void sendTwoFactorToken(string tokenName)
        {
            // The token is sent at most once per connection parameters, and the flag then records
            // that it was sent.
            if (!ConnectionParams.twoFactorCalled)
            {
                sendTwoFactorToken_Internal(tokenName);
                ConnectionParams.twoFactorCalled = true;
            }
            // Completes the open that isTwoFactorEnabledOpen left pending.
            InitBindSvr(true, false);
        }
        private void OpenInternal()
        {
            base.OpenInternal();
            ResetIO();
        }

        internal bool ServerCLEDouble
        {
            get
            {
                // 2008.2 or later was the release when the number diverged 5.1, so this would be correct
                return (ConnectionInfo.serverMajorVersion == 5 && ConnectionInfo.serverMinorVersion == 2) || ConnectionInfo.serverMajorVersion > 5;
            }
        }

        private void ResetIO()
        {
            // The first call builds every reader and writer around the shared conversion buffer.
            // Later calls keep those objects and rebind them to the device's current streams, with
            // the current server encoding settings.
            if (input == null) // First time
            {
                streamElemReader = new SysListMsgReader(streamElem, convBuf, this.ServerEncoding, this.ServerUnicode, this.ServerCLEDouble);
                cmnSysListReader = new SysListMsgReader(null, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
                cmnSysListWriter = new SysListMsgWriter(null, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
                cmnResReader = new SysListMsgReader(cmnRes, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
                // The input and output streams wrap the device streams with fixed buffer sizes.
                input = new MsgInputStream(device.inputStream, InterSystems.Data.IRISClient.ObjBind.IO.Consts.INPUT_BUF_CAP, this);
                reader = new SysListMsgReader(input, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
                // the less network packets sent, the better
                output = new MsgOutputStream(device.outputStream, InterSystems.Data.IRISClient.ObjBind.IO.Consts.OUTPUT_BUF_CAP, this);
                writer = new SysListMsgWriter(output, convBuf, ServerEncoding, ServerUnicode, ServerCLEDouble);
            }
            else // Only reset the binding server information
            {
                // Encoding settings are refreshed in case the new session reports different server
                // values.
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

        public override void Close()
        {
            // Closes under the connection lock, wrapped in a log helper when logging.
            lock (this)
            {
                LogHelper logHelper = null;
                if(IsLoggingMessages())
                    logHelper = new LogHelper(ConnectionParams.logFile);

                using(logHelper)
                {
                    // Already-closed and pooled connections skip the binding teardown.
                    if (State != System.Data.ConnectionState.Closed && !InPool)
                    {
                        // With LocalAccessAtDisconnect, proxies stay usable after close, so they
                        // are not closed here.
                        if (!LocalAccessAtDisconnect)
                            CloseAllObjects();

                        MsgStop();
                    }
                    // Gateway connections skip the base close.
                    if (!this.IsGateway)
                        base.Close(true);
                }
            }
        }

        /// Download names the appriopriate client names for classes, to be
        /// used by the generator. Sets the classClientNames hashtable as a side effect
        internal void GetClassClientNames()
        {
            // Reads the class index stored procedure and keeps, for each class that has a client
            // name, that name prefixed with the client namespace. Any failure leaves
            // classClientNames null, so InitBindSvr tries again on a later open.
            try
            {
                // The hashtable is created only after the query has been started, so a failing
                // query leaves no partial table.
                IRISDataReader tmp_reader = new IRISCommand("{ call %Dictionary.ClassDefinition_ClassIndex }", this).ExecuteReader();
                classClientNames = new Hashtable();
                while (tmp_reader.Read())
                {
                    string clsName = (string)tmp_reader["ClassName"];
                    object clntName = tmp_reader["ClientName"];
                    if (clntName != DBNull.Value)
                    {
                        string clientNamespace = CodeDOMGenerator.GetClientNamespace(AppNamespace, clsName);
                        // Example: client namespace App and client name Person give App.Person; an
                        // empty client namespace leaves the name unprefixed.
                        if (clientNamespace != "")
                            clntName = clientNamespace + "." + clntName;
                        classClientNames[clsName] = (string)clntName;
                    }
                }
            }
            catch (Exception)
            {
                // Callers then fall back to the generator's naming rule.
                classClientNames = null;
            }
        }

        /// 
        /// <exception cref="IRISObjException">
        /// Thrown if some error occurs when creating proxy object.
        /// </exception>
        ///
        /// <exception cref="InvalidOperationException">
        /// Thrown if the connection is closed.
        /// </exception>
        /// 
        public IIRISObject OpenProxyObj(string srvClassName, string id, int concurrency, int timeout, Type clientType, out IRISStatus status)
        {
            // String ids open through %OpenId. The shorter overloads below pass -1 for concurrency
            // and timeout and discard the status when it is not asked for.
            this.ExceptionIfNotOpen();
            return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, null, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, string id, int concurrency, Type clientType, out IRISStatus status)
        {
            // -1 is the default timeout.
            return OpenProxyObj(srvClassName, id, concurrency, -1, clientType, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, string id, Type clientType, out IRISStatus status)
        {
            return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, string id, Type clientType)
        {
            IRISStatus dummy;
            return OpenProxyObj(srvClassName, id, -1, -1, clientType, out dummy);
        }
        
        public IIRISObject OpenProxyObj(string srvClassName, string id, int concurrency, int timeout, Type clientType, IEnumerable propertyPaths, out IRISStatus status)
        {
            this.ExceptionIfNotOpen();
            return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, propertyPaths, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, string id, Type clientType, IEnumerable propertyPaths)
        {
            this.ExceptionIfNotOpen();
            IRISStatus dummy;
            return MsgOpenObj(srvClassName, id, -1, -1, clientType, propertyPaths, out dummy);
        }

        public IIRISObject OpenProxyObj(string srvClassName, string id, int concurrency, Type clientType, IEnumerable propertyPaths, out IRISStatus status)
        {
            this.ExceptionIfNotOpen();
            return MsgOpenObj(srvClassName, id, concurrency, -1, clientType, propertyPaths, out status);
        }

        /// <summary>
        /// Byte-array ids open through %Open; these overloads go straight to MsgOpenObj.
        /// </summary>
        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, int concurrency, int timeout, Type clientType, out IRISStatus status)
        {
            return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, null, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, int concurrency, Type clientType, out IRISStatus status)
        {
            return OpenProxyObj(srvClassName, id, concurrency, -1, clientType, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, Type clientType, out IRISStatus status)
        {
            return OpenProxyObj(srvClassName, id, -1, -1, clientType, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, Type clientType)
        {
            IRISStatus dummy;
            return OpenProxyObj(srvClassName, id, -1, -1, clientType, out dummy);
        }

        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, int concurrency, int timeout, Type clientType, IEnumerable propertyPaths, out IRISStatus status)
        {
            return MsgOpenObj(srvClassName, id, concurrency, timeout, clientType, propertyPaths, out status);
        }

        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, Type clientType, IEnumerable propertyPaths)
        {
            IRISStatus dummy;
            return MsgOpenObj(srvClassName, id, -1, -1, clientType, propertyPaths, out dummy);
        }

        public IIRISObject OpenProxyObj(string srvClassName, byte[] id, int concurrency, Type clientType, IEnumerable propertyPaths, out IRISStatus status)
        {
            return MsgOpenObj(srvClassName, id, concurrency, -1, clientType, propertyPaths, out status);
        }

        internal void CreateNew(string clsName, IIRISObject res, params object[] args)
        {
            // Null constructor arguments are refused before any server call.
            foreach (object arg in args)
                if (arg == null)
                    throw new IRISUserErrorException("Null arguments are not supported in the projection of %OnNew()");

            try
            {
                IRISADO.IRISObject obj;
                // %New is called without an argument array when there are no arguments.
                if (args.Length == 0)
                    obj = (IRISADO.IRISObject)NativeAPI.ClassMethodObject(clsName, "%New");
                else
                    obj = (IRISADO.IRISObject)NativeAPI.ClassMethodObject(clsName, "%New", args);
                
                // The object descriptor is parsed into the oref and class name assigned by the
                // server.
                string oref = obj.GetOREF();
                long orefFromServer;
                // clsName is overwritten with the class name the server reported; if parsing gives
                // no class name, res is left uninitialised and unregistered.
                IRISObject.ParseObjDescr(oref, out orefFromServer, out clsName);
                if (clsName != null)
                {
                    res.Init(this, orefFromServer, clsName, obj);
                    this.AddProxyObj(res);
                }
            }
            finally
            {
                // Runs even when creation fails, so queued metadata and change notifications are
                // still processed.
                PostProcessing();
            }
        }

        // Only used by the dynamic invokers
        internal byte[] GetOid(long oref)
        {
            return null;
        }

        // The dynamic versions of the invokers don't make use of TT or AR
        // TT stuff is sent after GETPROP or RUNMETHOD
        // AR is sent BEFORE SETPROP or RUNMETHOD

        // ii and jj are special strings for reducing bandwidth upon
        // sucessive GetProp/SetProp/RunMethod calls. The first one is a SetProp,
        // the second a GetProp, AS LONG AS THE NAMES ARE THE SAME
        internal void GetProperty(IRISObject obj, string propName, int ii, int jj, IRISMethodSignature s, out bool sentMsg)
        {
            // Always reports that a message was sent. An object return value is recorded as the
            // property's current reference so the owner can track it.
            sentMsg = true;
            MsgGetProperty(obj, propName, s);
            // Data-type return values need no reference tracking.
            if (s.ReturnValue is IRISObjReturnValue)
            {
                IIRISObject retObj = ((IRISObjReturnValue)s.ReturnValue).Value;
                obj.UpdatePropertyRef(propName, retObj, true);
            }
        }

        internal void SetProperty(IRISObject obj, string propName, int ii, int jj, int modFlag, IRISMethodSignature s, out bool sentMsg)
        {
            // Writes the property; an object value is recorded as the new reference, and the
            // property is queued for change notification.
            sentMsg = true;
            MsgSetProperty(obj, propName, s);
            // Only the first argument carries the new value.
            if (s.Arguments[0] is IRISObjArgument)
            {
                IIRISObject inObj = ((IRISObjArgument)s.Arguments[0]).Value;
                obj.UpdatePropertyRef(propName, inObj, false);
            }

            // The notification is sent later by ProcessChangedProperties.
            AddChangedProperty(obj, propName);
        }

        internal void RunMethod(IRISObject obj, string mtdName, IRISMethodSignature s)
        {
            // Instance calls pass an empty class name, since the object identifies its own class.
            MsgRunMethod(obj, "", mtdName, s);
        }

        internal void RunClassMethod(string clsName, string mtdName, IRISMethodSignature s)
        {
            // A null object makes MsgRunMethod call a class method.
            MsgRunMethod(null, clsName, mtdName, s);
        }

        public string[] GetNamespaces()
        {
            return GetNamespaceList();
        }

        /// <summary>
        /// Does nothing beyond checking that the connection is open.
        /// </summary>
        public void ForceSync() { ExceptionIfNotOpen(); }

        /// <summary>
        /// Set the runtime mode for queries. The default value is ODBC.
        /// </summary>
        public bool SetQueryRuntimeMode(IRISTypes.QueryRuntimeMode mode)
        {
            try
            {
                // Returns false when the connection is closed, when the mode is already set, or
                // when the server rejects the message.
                if(!IsOpen || ConnectionParams.queryruntimemode == mode)
                    return false;
                // The mode is recorded before sending, so it stays recorded even if the message
                // then fails and false is returned.
                ConnectionParams.queryruntimemode = mode;
                MsgSetQueryRuntimeMode(mode);
            }
            catch(IRISObjException)
            {
                // Only IRISObjException is turned into false; other exceptions reach the caller.
                return false;
            }
            return true;
        }

        internal DynClassDef GetDynClassDef(string clsName)
        {
            // Checks the cache and fetches under one lock, so two threads cannot both download the
            // same class.
            lock (dynClassDefs)
            {
                DynClassDef clsDef = (DynClassDef)dynClassDefs[clsName];
                // A missing entry triggers MsgGetDynClassDef, which stores the result.
                if (clsDef == null)
                    return MsgGetDynClassDef(clsName);
                return clsDef;
            }
        }

        // Returns a parameterized query ready for execution
        public IRISCommand GetQuery(string clsName, string queryName)
        {
            // The parameter count is computed but not returned by this overload.
            this.ExceptionIfNotOpen();
            int dummy;
            return GetQueryInternal(clsName, queryName, out dummy);
        }

        public IRISCommand GetQueryInternal(string clsName, string queryName, out int parCount)
        {
            lock (this)
            {
                // The reply list holds a status, the procedure name and the parameter count, in
                // that order.
                IRISListReader Reader = new IRISListReader(NativeAPI.ClassMethodIRISList("%Library.CPPStoredProc", "getQueryInfo", 1, clsName, queryName));
                byte[] stat;
                // A failed status is raised as IRISObjException before the other fields are read.
                Reader.GetNext(out stat);
                // check status
                IRISStatus status = new IRISStatus(this);
                status.Update(stat);
                if (!status.IsOK)
                    throw new IRISObjException(status.Message);

                string procName;
                // Read the procedure name and the parameter count
                Reader.GetNextNotNull(out procName);
                // Both fields must be non-null.
                Reader.GetNextNotNull(out parCount);
                // Example: a procedure with 2 parameters gets a call text built from its name and
                // 2 placeholders by the generator.
                return new IRISCommand(CodeDOMGenerator.GetStoredProcCall(procName, parCount), this);
            }
        }

        // Generate the CodeDOM graphs

        public CodeNamespaceCollection GenProxies(IEnumerator classes_itor, GeneratorOptions options, IList errors)
        {
            // Builds one CodeNamespace per generated class. Servers from 3.14 on switch runtime
            // updates on in the caller's options. When a test connection is given, the resulting
            // metadata is also checked against that server and a report is written.
            if (BindSrvVersion >= metaInfoBranch6)
                options.UseRuntimeUpdate = true;

            // Checking against a test server needs runtime metadata from that server and runtime
            // updates on this one.
            if (options.TestConnection != null)
            {
                if (options.TestConnection.BindSrvVersion < metaInfoBranch6)
                    throw new IRISUserErrorException("Cannot check the generated code because the test server doesn't provide proxy runtime info.");
                if (!options.UseRuntimeUpdate)
                    throw new IRISUserErrorException("Cannot check the generated code because the server doesn't provide proxy runtime info.");
            }

            /* After IRIS 2009.2, function metadata and SP metadata reporting moved to
               the APIs bound by the .NET library. Walking away from the Studio GUI
               APIs means allowing users to create IRIS objects. That's not
               possible in some cases (%%CLASSNAME), so only do this check if
               needed. */
            CheckDeveloperRole();

            // The namespaces collected here are what the method returns.
            CodeNamespaceCollection gCode = new CodeNamespaceCollection();

            int numberOfClasses = 0;
            // The enumerator is walked twice, once to count and once to copy, so it must support
            // Reset.
            classes_itor.Reset();

            while (classes_itor.MoveNext())
                ++numberOfClasses;
            classes_itor.Reset();

            string[] clsNames = new string[numberOfClasses];
            // The first MoveNext positions on the first name, and each loop step copies Current
            // and then advances.
            classes_itor.MoveNext();
            for (int i = 0; i < numberOfClasses; ++i)
            {
                clsNames[i] = (string)classes_itor.Current;
                classes_itor.MoveNext();
            }
            
            ArrayList classDefsList = null;
            // Servers below 3.11 first get the dependencies, then the definitions; their errors
            // are added to the list, but generation continues.
            if(BindSrvVersion < metaInfoBranch4)
            {
                IRISStatus status;
                // A failed dependency lookup returns the empty namespace collection with the
                // status in errors.
                ArrayList clsList = MsgGetClassesDependencies(clsNames, out status);
                if (!status.IsOK)
                {
                    errors.Add(status);
                    return gCode;
                }
                /* Don't use the return value, as old versions of IRIS didn't
                 * return the whole hierarchy. The resultSet contains the direct
                 * dependencies, which we must pass to the method retrieving the
                 * metahinfo. */
                string[] tmp_clsNames = (string[])clsList.ToArray(typeof(string));
                ArrayList errors2;
                // The dependency list returned by the server is used as the list of classes to
                // download.
                classDefsList = MsgGetClassesDefs(tmp_clsNames, out errors2);
                foreach (IRISStatus error in errors2)
                    errors.Add(error);
            }
            else
            {
                ArrayList errors2;
                // On newer servers any download error adds the statuses to errors and makes this
                // method return null.
                classDefsList = MsgGetClassesDefs(clsNames, out errors2);
                if (errors2.Count != 0)
                {
                    foreach (IRISStatus error in errors2)
                        errors.Add(error);
                    return null;
                }
            }
            CodeDOMGenerator cdomGen = new CodeDOMGenerator(options);
            // Every downloaded definition is indexed by class name so the generator can resolve
            // related classes; duplicate class names would throw.
            var classDefsDictionary = new Dictionary<string, GenClassDef>(classDefsList.Count);
            foreach (GenClassDef classDef in classDefsList)
                classDefsDictionary.Add(classDef.ClassName, classDef);
            // Related definitions also include classes that are skipped below.
            cdomGen.RelatedClassDefs = classDefsDictionary;

            foreach (GenClassDef classDef in classDefsList)
            {
                // System classes are left out of the output when SkipSystemAPIs is set.
                if (options.SkipSystemAPIs && classDef.IsSystem)
                    continue;
                cdomGen.ClassDef = classDef;
                gCode.Add(cdomGen.BuildCodeDOMGraph());
            }

            // Check metadata against the server
            if(options.TestConnection != null)
            {
                // Without an explicit writer, the report goes to the console.
                if(options.TestConnectionResults == null)
                    options.TestConnectionResults = Console.Out;

                TextWriter output = options.TestConnectionResults;
                string indent = "   ";
                bool found = false;

                List<string> tmp_clsNames_list = new List<string>(classDefsList.Count);
                foreach (GenClassDef classDef in classDefsList)
                    tmp_clsNames_list.Add(classDef.ClassName);
                // Runtime metadata for all generated classes is fetched from the test server in
                // one request.
                options.TestConnection.GetRuntimeClassesDefs(tmp_clsNames_list);

                foreach (GenClassDef classDef in classDefsList)
                {
                    bool changedAttrs;
                    List<string> changedProps, missingProps, changedMtds, missingMtds, changedQueries, missingQueries;
                    // Validate lists the differences per category, skipping those covered by
                    // IgnoreChanges; only classes with differences are reported.
                    if(!options.TestConnection.GetRuntimeClassDef(classDef.ClassName).Validate(classDef, options.IgnoreChanges,
                        out changedAttrs, out changedProps, out missingProps, out changedMtds, out missingMtds, out changedQueries, out missingQueries))
                    {
                        if (!found)
                        {
                            output.WriteLine("Found some API changes.");
                            found = true;
                        }
                        output.WriteLine();
                        output.WriteLine("Class "+classDef.ClassName);
                        if (changedAttrs)
                            output.WriteLine("Changed attributes.");
                        if (changedProps.Count > 0)
                        {
                            output.WriteLine("Changed Properties:");
                            foreach (string name in changedProps)
                                output.WriteLine(indent+name);
                        }
                        if (missingProps.Count > 0)
                        {
                            output.WriteLine("Missing Properties:");
                            foreach (string name in missingProps)
                                output.WriteLine(indent+name);
                        }
                        if (changedMtds.Count > 0)
                        {
                            output.WriteLine("Changed Methods:");
                            foreach (string name in changedMtds)
                                output.WriteLine(indent+name);
                        }
                        if (missingMtds.Count > 0)
                        {
                            output.WriteLine("Missing Methods:");
                            foreach (string name in missingMtds)
                                output.WriteLine(indent+name);
                        }
                        if (changedQueries.Count > 0)
                        {
                            output.WriteLine("Changed Queries:");
                            foreach (string name in changedQueries)
                                output.WriteLine(indent+name);
                        }
                        if (missingQueries.Count > 0)
                        {
                            output.WriteLine("Missing Queries:");
                            foreach (string name in missingQueries)
                                output.WriteLine(indent+name);
                        }
                    }
                }
                // One summary line is printed when no class differs.
                if(!found)
                    output.WriteLine("The generated API is compatible with the test server.");
                // A writer supplied in the options is closed here; the console is left open.
                if(output != Console.Out)
                    output.Close();
            }
            return gCode;
        }

        private CodeCompileUnit CreateProxyCompileUnit(IEnumerator classes_itor, GeneratorOptions options, IList errors)
        {
            // Returns null whenever any error was reported, including on old servers, where
            // GenProxies still returns code.
            var gCode = GenProxies(classes_itor, options, errors);
            if(errors.Count > 0)
                return null;

            // All namespaces go into one compile unit, so a single source file results.
            CodeCompileUnit compileUnit = new CodeCompileUnit();
            // Add all the namespaces to the top
            foreach (CodeNamespace nspace in gCode)
                compileUnit.Namespaces.Add(nspace);
            return compileUnit;
        }

        private void GenSourceFile(CodeDomProvider codeGenerator, CodeCompileUnit compileUnit, GeneratorOptions options, string filename)
        {
            // Writes a two-line header comment in the target language, then the generated code,
            // overwriting any existing file.
            StreamWriter sw = new StreamWriter(filename, false);
            IndentedTextWriter tw = new IndentedTextWriter(sw, "   ");

            // Comments start with // in C# and with an apostrophe otherwise.
            string cmntSymb = options.UseCSharp ? "//" : "'";
            tw.Write(cmntSymb);
            tw.WriteLine("------------------------------------------------------------------------------");
            // The version stamp written into each header is a fixed string.
            tw.WriteLine(string.Format("{0} IRISProvider version: {1}", cmntSymb, "2022.2.0.999"));
            codeGenerator.GenerateCodeFromCompileUnit(compileUnit, tw, null);
            tw.Close();
            sw.Close();
        }

        public void GenSourceFile(string filename, CodeDomProvider codeGenerator, IEnumerator classes_itor, GeneratorOptions options, IList errors)
        {
            this.ExceptionIfNotOpen();
            // The language flag is set from the provider type before generation, so comment syntax
            // and generated code match.
            if (codeGenerator is Microsoft.CSharp.CSharpCodeProvider)
                options.UseCSharp = true;
            else
                options.UseCSharp = false;
            // Errors stop here before any file is created.
            var compileUnit = CreateProxyCompileUnit(classes_itor, options, errors);
            if(errors.Count > 0)
                return;
            GenSourceFile(codeGenerator, compileUnit, options, filename);
        }

        public void GenMultipleSourceFiles(string dirPath, string ext, CodeDomProvider codeGenerator, IEnumerator classes_itor, GeneratorOptions options, IList errors)
        {
            this.ExceptionIfNotOpen();
            // UseCSharp is only cleared here, never set, so the caller's value is kept for C#
            // providers.
            if (!(codeGenerator is Microsoft.CSharp.CSharpCodeProvider))
                options.UseCSharp = false;

            // Errors stop generation before any file is written.
            var gCode = GenProxies(classes_itor, options, errors);
            if (errors.Count > 0)
                return;

            // A trailing separator is added once, so file names can be appended directly.
            string separator = Path.DirectorySeparatorChar.ToString();
            if (!dirPath.EndsWith(separator))
                dirPath += separator;

            // For each namespace, output one file
            foreach (CodeNamespace nspace in gCode)
            {
                CodeCompileUnit compileUnit = new CodeCompileUnit();
                compileUnit.Namespaces.Add(nspace);
                // Each namespace must hold at least one type; with none, reading Current throws
                // InvalidOperationException.
                IEnumerator enumerator = nspace.Types.GetEnumerator();
                enumerator.MoveNext();
                // The first type's name becomes part of the file name.
                string clsName = ((CodeTypeDeclaration)enumerator.Current).Name;
                // Example: namespace App.Sample with first type Person and extension .cs gives
                // App_Sample_Person.cs in dirPath.
                string nsName = nspace.Name;
                // Transform dots into underscores.
                nsName = nsName.Replace('.', '_');
                // An existing file with the same name is overwritten.
                string filename = dirPath + nsName + "_" +clsName + ext;
                GenSourceFile(codeGenerator, compileUnit, options, filename);
            }
        }

        //
        // Following methods are static: they don't need IPC connections
        // with CacheDB or dotnetserver.
        //

        /// 
        /// Prompts the user for the connection data and returns the connection string
        /// <returns>
        /// The connection string or an empty string
        /// </returns>
        /// 
        public static string ConnectDlg()
        {
            // Anything is good as default for the new ConnectionsInterface
            String constr = "";
            // Shows the connection dialog and returns the connection name it produced on OK, or an
            // empty string otherwise.
            String userName = "";
            String passwd = "";
            String defPassed = "";
            String nameOut = "";
            System.Windows.Forms.DialogResult result;
            // The dialog fills the reference arguments; only nameOut is used.
            result = InterSystems.CConnectionsInterface.InvokeDialog(ref constr, ref nameOut, ref userName, ref passwd, ref defPassed);
            // Any result other than OK returns an empty string.
            if (result == System.Windows.Forms.DialogResult.OK)
                return nameOut;
            else
                return "";
        }

        public void CheckDeveloperRole()
        {
            // Checks once per connection that the user may use developer functions. A positive
            // result is cached; a negative status is cached and thrown.
            ExceptionIfNotOpen();
            // Only a cached true skips the server call; a cached false is checked again.
            if (developerRole != null && (bool) developerRole)
                return;

            // Uses the signature slot for the current nesting level, which the finally block
            // clears.
            var cSig = GetMtdSignature();

            try
            {
                /* For the above function to work, the user must possess the
                 * %Developer privilege. This is the case in the standard
                 * IRISSYS account, but not in, say, IRIS$BindingsUser. */
                cSig.SetReturnType(this, ClientTypeId.tStatus);
                // An IRISObjException from the call is taken to mean the check method is absent on
                // this server, and the role is treated as granted.
                try
                {
                    RunClassMethod("%Library.RoutineMgr", "CheckDeveloperRole", cSig);
                }
                catch (IRISObjException)
                {
                    /* This would happen for Caché or OnlinePlus (no Dev Portal,
                     * no restrictions). We assume that the reason we got an
                     * error here is that the method actually doesn't exist. */
                    developerRole = true;
                    // The finally block still clears the signature on this early return.
                    return;
                }
                IRISStatus status = ((IRISStatusReturnValue)cSig.ReturnValue).Value;

                // The result is cached before a possible throw.
                developerRole = status.IsOK;
                if (!status.IsOK)
                    throw new IRISObjException(status.Message);
            }
            finally
            {
                // Clearing lets the same signature slot be reused by the next call at this level.
                cSig.Clear();
            }
        }

        /// 
        /// Return a .NET-style connection string given a native one in the form
        /// cn_iptcp:host[port]:namespace:user:password
        /// 
        public static string GetDotNetConnectionString(string nativeConnStr)
        {
            // Converts the cn_iptcp form into ADO key-value pairs. Example:
            // cn_iptcp:h[51773]:NS:u:p gives Server = h; Port = 51773; Namespace = NS; User ID =
            // u; Password = p.
            string invalidMsg = "invalid connection string; the format is cn_iptcp:host[port]:namespace:user:password";

            StringBuilder dotnetStr = new StringBuilder();
            // The host starts just after the first colon.
            int startIndex = nativeConnStr.IndexOf(':') + 1;
            if (startIndex == -1)
                throw new IRISObjException(invalidMsg);
            int matchIndex = nativeConnStr.IndexOf('[');
            if (matchIndex == -1)
                throw new IRISObjException(invalidMsg);
            dotnetStr.Append("Server = ");
            // The host is the text between that colon and the opening bracket.
            dotnetStr.Append(nativeConnStr.Substring(startIndex, matchIndex - startIndex));
            startIndex = matchIndex + 1;

            matchIndex = nativeConnStr.IndexOf(']', startIndex);
            if (matchIndex == -1)
                throw new IRISObjException(invalidMsg);
            dotnetStr.Append("; Port = ");
            dotnetStr.Append(nativeConnStr.Substring(startIndex, matchIndex - startIndex));
            // Adding 2 skips both the closing bracket and the separator after it.
            startIndex = matchIndex + 2;

            matchIndex = nativeConnStr.IndexOf(':', startIndex);
            // Without a further colon, only the server and port are returned; likewise a missing
            // colon after the namespace ends the result after the namespace.
            if (matchIndex == -1)
                return dotnetStr.ToString();
            dotnetStr.Append("; Namespace = ");
            dotnetStr.Append(nativeConnStr.Substring(startIndex, matchIndex - startIndex));
            startIndex = matchIndex + 1;

            matchIndex = nativeConnStr.IndexOf(':', startIndex);
            if (matchIndex == -1)
                return dotnetStr.ToString();
            dotnetStr.Append("; User ID = ");
            dotnetStr.Append(nativeConnStr.Substring(startIndex, matchIndex - startIndex));
            startIndex = matchIndex + 1;

            dotnetStr.Append("; Password = ");
            dotnetStr.Append(nativeConnStr.Substring(startIndex));

            return dotnetStr.ToString();
        }

        /// 
        /// Return a native-style connection string given a .NET one
        /// 
        public static string GetNativeConnectionString(string dotnetConnStr)
        {
            // Builds cn_iptcp:SERVER[PORT]:NAMESPACE:USER ID:PASSWORD from the parsed keys; a
            // missing key contributes nothing, but its separators are still written.
            System.Collections.Specialized.NameValueCollection set = IRISADOConnection.ParseConnectionString(dotnetConnStr);
            StringBuilder nativeStr = new StringBuilder("cn_iptcp:");
            nativeStr.Append(set["SERVER"]);
            nativeStr.Append('[');
            nativeStr.Append(set["PORT"]);
            nativeStr.Append("]:");
            nativeStr.Append(set["NAMESPACE"]);
            nativeStr.Append(':');
            nativeStr.Append(set["USER ID"]);
            nativeStr.Append(':');
            nativeStr.Append(set["PASSWORD"]);
            return nativeStr.ToString();
        }

        public void TStart()
        {
            // Each transaction method takes the connection lock and checks that the connection is
            // open before sending its command through the Native API.
            lock (this)
            {
                ExceptionIfNotOpen();
                int tlevel;
                MsgTransaction(TransactionKind.START, out tlevel);
            }
        }

        public void TCommit()
        {
            lock (this)
            {
                ExceptionIfNotOpen();
                int tlevel;
                MsgTransaction(TransactionKind.COMMIT, out tlevel);
            }
        }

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
        /// Returns the server's transaction level, or -1 when the server reports none.
        /// </summary>
        public int TLevel()
        {
            lock (this)
            {
                ExceptionIfNotOpen();
                int tlevel;
                // tlevel is set only by the LEVEL command.
                MsgTransaction(TransactionKind.LEVEL, out tlevel);
                return tlevel;
            }
        }

        /// 
        /// Loads a text from a flat streamusing the %LoadStream server functionality, to server-side classes, just as running the method %LoadStream().
        ///
        /// <param name="reader">A stream containing the text to be loaded</param>
        /// <param name="flags">The compile flags</param>
        /// 
        public void LoadStream(TextReader reader, string flags)
        {
            lock (this)
            {
                // Copies the whole text into a server character stream, then runs the server's
                // LoadStream method on it with the given flags. Any failed status is thrown after
                // cleanup.
                IRISCharacterStream cstream = new IRISCharacterStream(this);
                using (StreamWriter sw = new StreamWriter(cstream, cstream.ServerEncoding))
                {
                    // Disposing the StreamWriter at the end of this block also closes cstream; the
                    // AddRef before it and the explicit Close after the server call come in pairs
                    // with those closes.
                    cstream.AddRef();
                    sw.Write(reader.ReadToEnd());
                }
                // Signature for the current nesting level; it is cleared in the finally block.
                IRISMethodSignature sig = GetMtdSignature();
                IRISStatus status;

                try
                {
                    sig.SetReturnType(this, ClientTypeId.tStatus);
                    sig.Add(cstream, this);
                    sig.Add(flags);
                    RunClassMethod("%SYSTEM.OBJ", "LoadStream", sig);
                    status = ((IRISStatusReturnValue) sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    // Post-processing runs even when the server call throws.
                    PostProcessing();
                }
                // Closed before the status is checked, so the stream is released even when loading
                // failed.
                cstream.Close();
                if (!status.IsOK)
                    throw new IRISObjException(status.Message);
            }
        }

        /// 
        /// Compiles classes on the server-side, just as running the method %SYSTEM.OBJ.Compile().
        ///
        /// <param name="classNames">The names of the classes, as a comma-delimited list</param>
        /// <param name="flags">The compile flags</param>
        /// 
        public void CompileClasses(string classNames, string flags)
        {
            lock (this)
            {
                // Runs the server's Compile method with the comma-delimited class names and flags;
                // a failed status is thrown after the signature is cleared and post-processing has
                // run.
                ExceptionIfNotOpen();

                // Signature for the current nesting level, released in finally.
                IRISMethodSignature sig = GetMtdSignature();
                IRISStatus status;

                try
                {
                    sig.SetReturnType(this, ClientTypeId.tStatus);
                    sig.Add(classNames);
                    sig.Add(flags);
                    RunClassMethod("%SYSTEM.OBJ", "Compile", sig);
                    status = ((IRISStatusReturnValue) sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    PostProcessing();
                }

                if (!status.IsOK)
                    throw new IRISObjException(status.Message);
            }
        }

        /// 
        /// Sets whether the server will redirect its standard output read or not
        ///
        /// <param name="val">true iff we want output to be redirected</param>
        /// 
        public void RedirectOutput(bool val)
        {
            lock (this)
            {
                ExceptionIfNotOpen();

                // Calls a void server method to turn redirection of user output on or off, and
                // always clears the signature and runs post-processing.
                IRISMethodSignature sig = GetMtdSignature();

                try
                {
                    sig.SetReturnType(this, ClientTypeId.tVoid);
                    sig.Add(val);
                    RunClassMethod("%SYSTEM.OBJ", "RedirectBindSrvUserOutput", sig);
                }
                finally
                {
                    sig.Clear();
                    PostProcessing();
                }
            }
        }

        /// <summary>
        /// Current MsgRunMethod nesting depth, 0 when no server method is running.
        /// </summary>
        public int RunMtdLevel { get { return runMtdLevel; } }

        public static void AddClientTypeDescr(string srvClassName, Type clientType)
        {
            // Server classes with a special client type are never overridden, and such calls are
            // ignored.
            if (CodeDOMGenerator.GetClientTypeNameSpecial(srvClassName) != null)
                return; // Don't provide possibly harmful overrides to special types

            // The table is static and shared by all connections; Hashtable.Add throws if the class
            // is already registered.
            lock (typeof(BindingsConnection))
                proxyTypes.Add(srvClassName, clientType);
        }

        internal static Type GetClientType(string srvClassName)
        {
            // Gives null for a server class that was never registered.
            return (Type)proxyTypes[srvClassName];
        }
        /// <summary>
        /// Server class name to client Type, filled by AddClientTypeDescr and consulted first by
        /// CreateProxyObj.
        /// </summary>
        private static Hashtable proxyTypes = new Hashtable();

        public IRISMethodSignature GetMtdSignature()
        {
            // Returns the signature object for the current nesting level, creating it on first
            // use. The open check is skipped when proxies are allowed to work after a disconnect.
            if (!LocalAccessAtDisconnect)
                ExceptionIfNotOpen();
            IRISMethodSignature sig;
            // Existing slots are reused and must be cleared by the caller after use.
            if (runMtdLevel < mtdSignatures.Count)
                sig = (IRISMethodSignature) mtdSignatures[runMtdLevel];
            else
            {
                sig = new IRISMethodSignature();
                mtdSignatures.Add(sig);
                // The list grows by one slot per call, so a level more than one past the end
                // throws.
                if(runMtdLevel >= mtdSignatures.Count)
                    throw new IRISObjException("internal error in IRISConnection.GetMtdSignature()");
            }

            return sig;
        }

        public GenRuntimeClassDef GetGenRuntimeClassDef(string className)
        {
            // Returns null for a class with no cached runtime metadata, unlike GetRuntimeClassDef,
            // which throws.
            lock (genRuntimeClassDefs)
            {
                GenRuntimeClassDef res;
                // TryGetValue avoids a KeyNotFoundException for unknown classes.
                return genRuntimeClassDefs.TryGetValue(className, out res) ? res : null;
            }
        }
    }
}
