/*
 * Wraps an open IRISADOConnection in a request/reply client for the server's SYSIO protocol. It
 * covers reading, writing, killing and walking global nodes, locks, transactions, class methods,
 * routines, instance methods and property access, plus batched XEP SSND streaming. Nearly every
 * operation runs the same sequence while holding a lock on connection.messageCount: checkIfClosed,
 * write an opcode header into iris_outMessage, encode the target and arguments through
 * setReference, call SendRequest, then read the reply matched by call number from iris_inMessage
 * and decode it with DBList. Method and property calls also copy pass-by-reference results back
 * into IRISReference arguments and may ask the server to release closed proxy objects. Dispose
 * only marks the instance closed, and each later call that runs checkIfClosed then throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.ADO {
  public sealed class IRIS : IIRIS, IDisposable {
    /// <summary>
    /// Shared by every instance; ConvertSerializableToByteArray uses it to turn [Serializable]
    /// values into the bytes that Set(object) stores.
    /// </summary>
    internal static BinaryFormatter formatter = new BinaryFormatter();
    /// <summary>
    /// Returned by GetAPIVersion and independent of the assembly file version that
    /// GetProductVersion reads.
    /// </summary>
    internal static string st_sIRISNnativeVersion = "1.0.0";
    private IRISADOConnection connection;
    /// <summary>
    /// Request and reply streams for all ordinary calls; every use happens while
    /// connection.messageCount is locked, so one message is built and answered at a time.
    /// </summary>
    private InStream iris_inMessage;
    private OutStream iris_outMessage;
    /// <summary>
    /// Second stream pair, handed only to registry_map_object_to_oref while setReference is partway
    /// through writing a request into iris_outMessage.
    /// </summary>
    private InStream Y9_inMessage;
    private OutStream Y9_outMessage;
    private bool isClosed;
    /// <summary>
    /// Server character encoding, resolved once at construction and used for every string and
    /// object decode in this class.
    /// </summary>
    private Encoding m_locale;

    /// <summary>
    /// Opcodes written by writeHeaderSYSIO at the start of each request; each value names an
    /// operation in the wire protocol, so renumbering one changes what the server is asked to do.
    /// </summary>
    internal static long SYSIO_STOP = 0;
    internal static long GET_NODE = 1;
    internal static long SET_NODE = 2;
    internal static long KILL_NODE = 3;
    internal static long GET_ARRAY = 4;
    internal static long ORDER = 5;
    internal static long INCREMENT = 6;
    internal static long SEQUENCE = 7;
    internal static long VALUE_FUNCTION = 8;
    internal static long DATA = 9;
    internal static long GET_SUBNODES = 10;
    internal static long VALUE_CLASSMETHOD = 11;
    internal static long VOID_CLASSMETHOD = 12;
    internal static long VOID_ROUTINE = 13;
    internal static long LOCK = 14;
    internal static long UNLOCK = 15;
    internal static long UNLOCK_ALL = 16;
    internal static long TSTART = 17;
    internal static long TCOMMIT = 18;
    internal static long TROLLBACK = 19;
    internal static long TROLLBACK_ONE = 20;
    internal static long GET_TLEVEL = 21;
    internal static long GET_GLOBAL = 22;
    internal static long SQL_START = 23;
    internal static long SQL_COMMIT = 24;
    internal static long SQL_ROLLBACK = 25;
    internal static long VOID_PROCEDURE = 26;
    internal static long VALUE_METHOD = 27;
    internal static long VOID_METHOD = 28;
    internal static long GET_PROPERTY = 29;
    internal static long SET_PROPERTY = 30;
    /// <summary>
    /// Opcodes for the XEP batch path; XEP_SSND is written by xepSSND and by every header that
    /// xepSSNDWriteHeader puts into the batch buffer.
    /// </summary>
    internal static long XEP_SSND = 448;
    internal static long XEP_SSRD = 449;
    internal static long XEP_SMND = 450;
    internal static long XEP_SMRD = 451;

    // protocol for data type identifier
    internal const byte EXT_TYPE_OBJECT = 0;
    /// <summary>
    /// These return-type selectors, with EXT_TYPE_OBJECT above, are what GenericGet and the *Common
    /// methods switch on to choose a DBList decoder and a default for null items; EXT_TYPE_VOID
    /// also selects the void opcodes and, for properties, the set path.
    /// </summary>
    internal const byte EXT_TYPE_BYTES = 1;
    internal const byte EXT_TYPE_SHORT = 2;
    internal const byte EXT_TYPE_INT = 3;
    internal const byte EXT_TYPE_LONG = 4;
    internal const byte EXT_TYPE_SINGLE = 5;
    internal const byte EXT_TYPE_DOUBLE = 6;
    internal const byte EXT_TYPE_BOOL = 7;
    internal const byte EXT_TYPE_DECIMAL = 8;
    internal const byte EXT_TYPE_STR = 9;
    internal const byte EXT_TYPE_VOID = 10;

    /// <summary>
    /// Bit flags sent as one int in DATA and ORDER requests and combined by addition, e.g.
    /// GetNextNode walking backwards sends 1 + 2 + 4 = 7, and NextSubscript walking forwards sends
    /// 2.
    /// </summary>
    internal static int FLAG_EMPTY = 0;
    internal static int FLAG_VALUE = 1;
    internal static int FLAG_SUBSCRIPT = 2;
    internal static int FLAG_REVERSE = 4;
    /// <summary>
    /// XEP batch state: set by xepSSNDStart, rewritten into every header by xepSSNDWriteHeader, and
    /// cleared by xepSSNDFinish.
    /// </summary>
    internal string xepGlobalName;
    internal int xepIndexOpt;
    /// <summary>
    /// Created by the first xepSSNDStart after a finish and kept across flushes, so the bufferSize
    /// argument only takes effect while this field is null.
    /// </summary>
    private IRISBufferWrite xepBuffer;
    /// <summary>
    /// Passed to readHeaderSYSIO as an error to ignore by GenericGet and GetNodes; both then read
    /// the returned status and give null when it is nonzero, instead of decoding a body.
    /// </summary>
    internal static int ERROR_UNDEFINED = 1009;
    /// <summary>
    /// Accumulated by xepSendRequest over all flushes of one batch and reset to zero by
    /// xepSSNDStart.
    /// </summary>
    private long xepElapsedTime;

    /// <summary>
    /// Not intended for general use.
    /// </summary>
    private IRIS(IRISADOConnection conn) {
      // Private, so instances come only from CreateIRIS, which first checks that the connection is
      // open and its protocol version.
      connection = conn;
      // All four streams are bound to the same connection; the iris_ pair carries ordinary
      // requests.
      iris_inMessage = new InStream(connection);
      iris_outMessage = new OutStream(connection);
      Y9_inMessage = new InStream(connection);
      Y9_outMessage = new OutStream(connection);
      // Looked up once; a server locale change after construction is not picked up by this
      // instance.
      m_locale = EncodeUtil.GetSrvEncoding(connection.ConnectionInfo.serverLocaleString);
      isClosed = false;
    }

    /// <summary>
    /// Not intended for general use.
    /// </summary>
    public static IRIS CreateIRIS(IRISADOConnection conn) {
      // Throws unless the connection is open, then refuses protocol versions below 57.
      // Pass-by-reference and some object mapping need still higher versions, and setReference
      // checks those per argument.
      conn.ExceptionIfNotOpen();
      if (conn.ProtocolVersion < 57) {
        throw new IRISException("Protocol mismatch; only protocols >= 57 supported");
      }
      return new IRIS(conn);
    }

    /// <summary>
    /// Does not close the connection. It drops the reference and sets isClosed, and because
    /// checkIfClosed tests isClosed before it touches the connection, a call after Dispose throws
    /// InvalidOperationException rather than dereferencing null.
    /// </summary>
    public void Dispose() {
      // for IDisposable
      connection = null;
      isClosed = true;
    }

    /// <summary>
    /// Same as Dispose; calling either one twice simply repeats the two assignments.
    /// </summary>
    public void Close() {
      this.Dispose();
    }

    public bool IsClosed() {
      return isClosed == true;
    }

    /// <summary>
    /// Reads the call number from connection.messageCount before sending, so callers must already
    /// hold the lock on messageCount for the number to belong to this message. They pass it to
    /// readHeaderSYSIO to match the reply. An IOException becomes an IRISException carrying the
    /// 08S01 state text.
    /// </summary>
    private int SendRequest() {
      int callno = connection.messageCount.Count;
      try {
        iris_outMessage.send(callno);
      } catch (IOException ioe) {
        throw new IRISException("Communication link failure: " + ioe.Message + " 08S01");
      }
      return callno;
    }

    /// <summary>
    /// Reads the file version resource of the assembly that contains this class, with no server
    /// call.
    /// </summary>
    public static string GetProductVersion() {
      return System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(IRIS).Assembly.Location).ProductVersion;
    }

    public static string GetAPIVersion() {
      return st_sIRISNnativeVersion;
    }

    /// <summary>
    /// Costs a server round trip through ClassMethodString, so it needs an open instance and
    /// connection.
    /// </summary>
    public string GetServerVersion() {
      return this.ClassMethodString("%SYSTEM.Version", "GetVersion");
    }

    /// <summary>
    /// Writes only when the connection has a log file configured, but callers build their message
    /// strings either way.
    /// </summary>
    internal void writeToLog(string logMessage) {
      if (connection.ConnectionParams.logFile != null) {
        connection.ConnectionParams.logFile.logApi(logMessage);
      }
    }

    /// <summary>
    /// Shared reader behind every Get* method. It sends GET_NODE for the global reference. An
    /// undefined node gives a nonzero status and therefore null. A defined node holding a null item
    /// gives a default instead: 0 for numbers, false for bool, an empty array for bytes and "" for
    /// strings. A caller can therefore tell an undefined node from a stored null only by null
    /// versus that default. EXT_TYPE_OBJECT is decoded by DecodeObject instead.
    /// </summary>
    private object GenericGet(byte returnType, string globalName, params object[] subscripts) {
      checkIfClosed();
      // The lock is held from writing the header until the reply is read, so no other thread can
      // interleave a message on this connection; SendRequest also reads messageCount inside it.
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(GET_NODE);
        setGlobalReference(globalName, subscripts);

        writeToLog(" <<Sending genericGet (opcode GET_NODE) request : " + globalName + ">>");
        int callno = SendRequest();
        // Built fresh on each call; with it, the body is decoded only when readHeaderSYSIO returns
        // status 0.
        List<int> ignoreErrors = new List<int>();
        ignoreErrors.Add(ERROR_UNDEFINED);
        int status = iris_inMessage.readHeaderSYSIO(callno, ignoreErrors);
        object retval = null;
        if (status == 0) {
          // Exactly one list item is read; the switch below picks its decoder and the value to use
          // when the item is null.
          ListItem data = iris_inMessage.readBodySingleNodeSYSIO();
          switch (returnType) {
            case EXT_TYPE_BYTES:
              retval = data.isNull ? new byte[] { } : DBList.GetByteArray(data);
              break;
            case EXT_TYPE_SHORT:
              // The nullable casts box the default as the requested type, which the (short?)
              // unboxing in GetInt16 needs: unboxing a boxed int as short? would throw
              // InvalidCastException.
              retval = data.isNull ? (short?)0 : DBList.GetShort(data);
              break;
            case EXT_TYPE_INT:
              retval = data.isNull ? (int?)0 : DBList.GetInt(data);
              break;
            case EXT_TYPE_LONG:
              retval = data.isNull ? (long?)0 : DBList.GetLong(data);
              break;
            case EXT_TYPE_SINGLE:
              retval = data.isNull ? (float?)0 : DBList.GetFloat(data);
              break;
            case EXT_TYPE_DOUBLE:
              retval = data.isNull ? (double?)0 : DBList.GetDouble(data);
              break;
            case EXT_TYPE_BOOL:
              retval = data.isNull ? (bool?)false : DBList.GetBoolean(data);
              break;
            case EXT_TYPE_DECIMAL:
              retval = data.isNull ? (decimal?)decimal.Zero : DBList.GetBigDecimal(data);
              break;
            case EXT_TYPE_STR:
              if (data.isNull) {
                retval = "";
              } else if (data.type == (int)DBList.TYPE_BYTES && data.dataLength == 1 && data.buffer[data.dataOffset] == 0) {
                // A one-byte TYPE_BYTES item holding 0 is returned as the one-character string
                // "\0" instead of being passed to GetString.
                retval = "\0";
              } else {
                retval = DBList.GetString(data, m_locale);
              }
              break;
            case EXT_TYPE_OBJECT:
              retval = DecodeObject(data);
              break;
            default:
              // Reached only if a getter passes a selector not handled above, such as
              // EXT_TYPE_VOID.
              throw new Exception("Invalid returnType for genericGet");
          }
        }
        return retval;
      }
    }

    public bool? GetBool(string globalName, params object[] subscripts) {
      return (bool?)GenericGet(EXT_TYPE_BOOL, globalName, subscripts);
    }

    public decimal? GetDecimal(string globalName, params object[] subscripts) {
      return (decimal?)GenericGet(EXT_TYPE_DECIMAL, globalName, subscripts);
    }

    public byte[] GetBytes(string globalName, params object[] subscripts) {
      // Never null for a defined node, because a stored null comes back as an empty array; null
      // means the node is undefined.
      return (byte[])GenericGet(EXT_TYPE_BYTES, globalName, subscripts);
    }

    public short? GetInt16(string globalName, params object[] subscripts) {
      return (short?)GenericGet(EXT_TYPE_SHORT, globalName, subscripts);
    }

    /// <summary>
    /// An undefined node gives null; otherwise the boxed int from GenericGet is unboxed, and a
    /// stored null arrives as 0.
    /// </summary>
    public int? GetInt32(string globalName, params object[] subscripts) {
      object retval = GenericGet(EXT_TYPE_INT, globalName, subscripts);
      if (retval == null) {
        return null;
      } else {
        return (int)retval;
      }
    }

    public long? GetInt64(string globalName, params object[] subscripts) {
      return (long?)GenericGet(EXT_TYPE_LONG, globalName, subscripts);
    }

    public object GetObject(string globalName, params object[] subscripts) {
      return GenericGet(EXT_TYPE_OBJECT, globalName, subscripts);
    }

    /// <summary>
    /// Decodes one item without a target type. A null item is returned as null only when its type
    /// is TYPE_NULL; any other null item becomes an empty byte array. A byte item of length 1
    /// holding 0 becomes a one-element zero array, other byte items go through GetByteArray, and
    /// everything else goes through DBList.GetObject with the server encoding.
    /// </summary>
    internal object DecodeObject(ListItem it) {
      if (it.isNull) {
        if (DBList.TYPE_NULL == it.type) {
          return null;
        } else {
          return new byte[] { };
        }
      }
      if (it.type == (int)DBList.TYPE_BYTES) {
        if (it.dataLength == 1 && it.buffer[it.dataOffset] == 0) {
          return new byte[1];
        }
        return DBList.GetByteArray(it, true);
      }
      return DBList.GetObject(it, m_locale, false);
    }

    public string GetString(string globalName, params object[] subscripts) {
      return (string)GenericGet(EXT_TYPE_STR, globalName, subscripts);
    }

    public float? GetSingle(string globalName, params object[] subscripts) {
      return (float?)GenericGet(EXT_TYPE_SINGLE, globalName, subscripts);
    }

    public double? GetDouble(string globalName, params object[] subscripts) {
      return (double?)GenericGet(EXT_TYPE_DOUBLE, globalName, subscripts);
    }

    /// <summary>
    /// Reads the text that Set(DateTime?) writes with DateTime.ToString. Both that method and
    /// DateTime.Parse follow the current culture, so a value written under one culture may not
    /// parse under another. Text that cannot be parsed throws FormatException.
    /// </summary>
    public DateTime? GetDateTime(string globalName, params object[] subscripts) {
      string strVal = GetString(globalName, subscripts);
      // Covers both an undefined node, which GetString returns as null, and a stored null, which
      // it returns as "".
      if (strVal == null || strVal.Length == 0) {
        return null;
      }
      return DateTime.Parse(strVal);
    }

    /// <summary>
    /// A stored null comes back from GenericGet as an empty array, so only an undefined node yields
    /// null here; a stored null yields an IRISList of length 0.
    /// </summary>
    public IRISList GetIRISList(string globalName, params object[] subscripts) {
      IRISList rv = null;
      byte[] readData = (byte[])GenericGet(EXT_TYPE_BYTES, globalName, subscripts);
      if (readData != null) {
        // The list is given the connection's compact-double setting so that its decoding matches
        // how the server encoded it.
        rv = new IRISList(readData, readData.Length, m_locale, connection.ConnectionInfo.compactDoubleEnabled);
      }
      return rv;
    }

    /// <summary>
    /// Every typed Set runs the same steps: write SET_NODE, the global reference, then the value,
    /// sending a null nullable as a null string. Only the reply header is read afterwards.
    /// </summary>
    public void Set(bool? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        if (!value.HasValue) {
          iris_outMessage.wire.Set((string)null);
        } else {
          iris_outMessage.wire.Set(value.Value);
        }

        writeToLog(" <<Sending bool (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        // Reads only the reply header, matched by callno; no body is decoded for a set.
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(int? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        if (!value.HasValue) {
          iris_outMessage.wire.Set((string)null);
        } else {
          iris_outMessage.wire.Set(value.Value);
        }

        writeToLog(" <<Sending int (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(long? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        if (!value.HasValue) {
          iris_outMessage.wire.Set((string)null);
        } else {
          iris_outMessage.wire.Set(value.Value);
        }

        writeToLog(" <<Sending long (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    public void Set(short? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        if (!value.HasValue) {
          iris_outMessage.wire.Set((string)null);
        } else {
          iris_outMessage.wire.Set(value.Value);
        }

        writeToLog(" <<Sending short (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(double? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        if (!value.HasValue) {
          iris_outMessage.wire.Set((string)null);
        } else {
          iris_outMessage.wire.Set(value.Value);
        }

        writeToLog(" <<Sending double (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(decimal? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        if (!value.HasValue) {
          iris_outMessage.wire.Set((string)null);
        } else {
          iris_outMessage.wire.Set(value.Value);
        }

        writeToLog(" <<Sending double (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    /// <summary>
    /// Widened to double before sending, so the stored value is the double form of the float: 0.1f
    /// arrives as 0.100000001490116..., not 0.1.
    /// </summary>
    public void Set(float? value, string globalName, params object[] subscripts) {
      if (!value.HasValue) {
        this.Set((string)null, globalName, subscripts);
        return;
      }
      this.Set((double?)(double)value.Value, globalName, subscripts);
    }

    /// <summary>
    /// Stored as the current-culture text of DateTime.ToString; GetDateTime parses it back under
    /// the culture in force at read time.
    /// </summary>
    public void Set(DateTime? value, string globalName, params object[] subscripts) {
      if (!value.HasValue) {
        this.Set((string)null, globalName, subscripts);
        return;
      }
      this.Set(value.ToString(), globalName, subscripts);
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(string value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        // An empty string is sent as null, so Set("") and Set((string)null) write the same thing,
        // and GetString then returns "" for that node.
        if (value != null && value.Length == 0) {
          value = null;
        }
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        iris_outMessage.wire.Set(value);
        writeToLog(" <<Sending string (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(byte[] value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        // The same empty-to-null rule for byte arrays; GetBytes then gives back an empty array.
        if (value != null && value.Length == 0) {
          value = null;
        }
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        iris_outMessage.wire.Set(value);
        writeToLog(" <<Sending byte[] (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(MemoryStream value, string globalName, params object[] subscripts) {
      // ToArray copies the whole stream whatever its Position is; the bytes then take the byte[]
      // path, so an empty stream is stored as null.
      Set(value.ToArray(), globalName, subscripts);
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void Set(IRISList value, string globalName, params object[] subscripts) {
      checkIfClosed();
      // Checked before the lock and before anything is written, so a rejected list leaves the
      // outgoing message untouched.
      if (!connection.IsCompactDoubleEnabled && value.IsCompactDoubleEnabled) {
        throw new IRISException("Cannot store an IRISList with Compact Double enabled on a server with Compact Double disabled");
      }
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SET_NODE);
        setGlobalReference(globalName, subscripts);
        // Sends only the first Size() bytes of the list's buffer, not the whole backing array.
        iris_outMessage.wire.Set(value.getBuffer(), value.Size());
        writeToLog(" <<Sending IRISList (opcode SET_NODE) request : " + globalName + ">>");

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    /// <summary>
    /// Null in, null out; otherwise the complete BinaryFormatter output, which Set(object) stores
    /// as a byte-array node.
    /// </summary>
    internal static byte[] ConvertSerializableToByteArray(object obj) {
      if (obj == null) {
        return null;
      }
      // Convert SerializableObject to byte[]
      MemoryStream ms = new MemoryStream();
      formatter.Serialize(ms, obj);
      return ms.ToArray();
    }

    /// <summary>
    /// Dispatches on the runtime type in a fixed order; a boxed int, long, short, bool, float or
    /// double matches its nullable test. Unlisted types such as byte or char reach the
    /// IsSerializable check and are stored as their BinaryFormatter bytes. A non-serializable type
    /// throws a plain Exception naming the type.
    /// </summary>
    public void Set(object value, string globalName, params object[] subscripts) {
      if (value == null) {
        this.Set((string)null, globalName, subscripts);
        return;
      }
      if (value is int?) {
        this.Set((int?)value, globalName, subscripts);
        return;
      }
      if (value is long?) {
        this.Set((long?)value, globalName, subscripts);
        return;
      }
      if (value is short?) {
        this.Set((short?)value, globalName, subscripts);
        return;
      }
      if (value is bool?) {
        this.Set((bool?)value, globalName, subscripts);
        return;
      }
      if (value is float?) {
        this.Set((float?)value, globalName, subscripts);
        return;
      }
      if (value is double?) {
        this.Set((double?)value, globalName, subscripts);
        return;
      }
      if (value is string) {
        this.Set((string)value, globalName, subscripts);
        return;
      }
      if (value is byte[]) {
        this.Set((byte[])value, globalName, subscripts);
        return;
      }
      if (value is DateTime?) {
        this.Set((DateTime?)value, globalName, subscripts);
        return;
      }
      if (value is IRISList) {
        this.Set((IRISList)value, globalName, subscripts);
        return;
      }
      if (value is decimal) {
        this.Set((decimal?)value, globalName, subscripts);
        return;
      }
      // SerializableObject
      if (value.GetType().IsSerializable) {
        this.Set(IRIS.ConvertSerializableToByteArray(value), globalName, subscripts);
        return;
      }

      throw new Exception("Invalid type: " + value.GetType().Name);
    }

    /// <summary>
    /// Sends KILL_NODE with the global reference and nothing else; the reply header is the only
    /// confirmation.
    /// </summary>
    public void Kill(string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(KILL_NODE);
        setGlobalReference(globalName, subscripts);
        writeToLog(" <<Sending kill (opcode KILL_NODE) request : " + globalName + ">>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    /// <summary>
    /// The amount is sent as a boxed object, so a null amount goes to wire.Set(object) unchanged.
    /// The reply body holds the node's resulting value, which is decoded as long.
    /// </summary>
    public long Increment(long? value, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(INCREMENT);
        setGlobalReference(globalName, subscripts);
        iris_outMessage.wire.Set((object)value);
        writeToLog(" <<Sending increment (opcode INCREMENT) request : " + globalName + ">>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        return DBList.GetLong(iris_inMessage.readBodySingleNodeSYSIO());
      }
    }

    /// <summary>
    /// Sends DATA with FLAG_EMPTY and returns the integer from the reply body as it is, without
    /// interpreting it.
    /// </summary>
    public int IsDefined(string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(DATA);
        setGlobalReference(globalName, subscripts);
        iris_outMessage.wire.Set(FLAG_EMPTY);
        writeToLog(" <<Sending isDefined (opcode DATA) request : " + globalName + ">>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        return DBList.GetInt(iris_inMessage.readBodySingleNodeSYSIO());
      }
    }

    /// <summary>
    /// Lists a node's children together with their values. Null subscripts become one null
    /// subscript. An undefined node returns null rather than an empty list. Any exception,
    /// including a communication failure, is rethrown as an IRISException that carries only the
    /// original message.
    /// </summary>
    public List<IRISListReader> GetNodes(string globalName, params object[] subscripts) {

      checkIfClosed();
      try {
        if (subscripts == null) {
          subscripts = new object[] { null };
        }
        List<IRISListReader> rows = new List<IRISListReader>();

        lock (connection.messageCount) {
          // FLAG_VALUE asks for values as well as subscripts, and the reply then holds many nodes
          // rather than one.
          iris_outMessage.wire.writeHeaderSYSIO(GET_SUBNODES);
          setGlobalReference(globalName, subscripts);
          iris_outMessage.wire.Set(FLAG_VALUE);
          writeToLog(" <<Sending getRows (opcode GET_SUBNODES) request : " + globalName + ">>");
          int callno = SendRequest();
          List<int> ignoreErrors = new List<int>();
          ignoreErrors.Add(ERROR_UNDEFINED);
          if (iris_inMessage.readHeaderSYSIO(callno, ignoreErrors) != 0) {
            return null;
          }
          // Adds one reader to rows for each child node in the reply.
          iris_inMessage.readBodyManyNodesSYSIO(rows);
        }
        return rows;
      } catch (Exception exc) {
        throw new IRISException(exc.Message);
      }
    }

    /// <summary>
    /// Asks ORDER for the neighbouring subscript together with its value. The reply therefore holds
    /// two items, which are returned in reply order for the caller to unpack.
    /// </summary>
    internal ListItem[] GetNextNode(bool walkBackwards, string globalName, params object[] subscripts) {
      checkIfClosed();
      try {
        lock (connection.messageCount) {
          iris_outMessage.wire.writeHeaderSYSIO(ORDER);
          setGlobalReference(globalName, subscripts);
          // E.g. forward gives 1 + 2 + 0 = 3, backward 1 + 2 + 4 = 7.
          iris_outMessage.wire.Set(FLAG_VALUE + FLAG_SUBSCRIPT + (walkBackwards ? FLAG_REVERSE : FLAG_EMPTY));
          writeToLog(" <<Sending getNextNode (opcode ORDER) request : " + globalName + ">>");
          int callno = SendRequest();
          iris_inMessage.readHeaderSYSIO(callno);
          ListItem retVal1 = iris_inMessage.readBodySingleNodeSYSIO();
          ListItem retVal2 = iris_inMessage.readBodySingleNodeSYSIO();
          return new ListItem[] { retVal1, retVal2 };
        }
      } catch (Exception exc) {
        throw new IRISException(exc.Message);
      }
    }

    /// <summary>
    /// The iterator receives this instance; a direction of 1 walks forward and -1 walks in reverse.
    /// </summary>
    public IRISIterator GetIRISIterator(string globalName, params object[] subscripts) {
      checkIfClosed();
      return new IRISIterator(this, globalName, 1, subscripts);
    }

    public IRISIterator GetIRISReverseIterator(string globalName, params object[] subscripts) {
      checkIfClosed();
      return new IRISIterator(this, globalName, -1, subscripts);
    }

    /// <summary>
    /// ORDER with only FLAG_SUBSCRIPT (2, or 6 in reverse), so the reply holds a single item,
    /// decoded by DecodeObject. All failures are rewrapped as IRISException with the message only.
    /// </summary>
    public object NextSubscript(bool reverse, string globalName, params object[] subscripts) {
      checkIfClosed();
      try {
        lock (connection.messageCount) {
          iris_outMessage.wire.writeHeaderSYSIO(ORDER);
          setGlobalReference(globalName, subscripts);
          iris_outMessage.wire.Set(FLAG_SUBSCRIPT + (reverse ? FLAG_REVERSE : FLAG_EMPTY));
          writeToLog(" <<Sending getNextNode (opcode ORDER) request : " + globalName + ">>");
          int callno = SendRequest();
          iris_inMessage.readHeaderSYSIO(callno);
          ListItem li = iris_inMessage.readBodySingleNodeSYSIO();
          return DecodeObject(li);
        }
      } catch (Exception exc) {
        throw new IRISException(exc.Message);
      }
    }

    /// <summary>
    /// An empty lockMode is sent as a null item; any other value, null included, goes through
    /// wire.Set(string). The timeout follows as an int. The method returns true whenever reading
    /// the reply header returns, and no reply body is inspected.
    /// </summary>
    public bool Lock(string lockMode, int timeout, string globalName, params object[] subscripts) {
      checkIfClosed();
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(LOCK);
        setGlobalReference(globalName, subscripts);
        if ("".Equals(lockMode)) {
          iris_outMessage.wire.SetNull();
        } else {
          iris_outMessage.wire.Set(lockMode);
        }
        iris_outMessage.wire.Set(timeout);
        writeToLog(" <<Sending lock (opcode LOCK) request : " + globalName + ">>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        return true;
      }
    }

    /// <summary>
    /// Handles lockMode the same way as Lock, but sends no timeout.
    /// </summary>
    public void Unlock(string lockMode, string globalName, params object[] subscripts) {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(UNLOCK);
        setGlobalReference(globalName, subscripts);
        if ("".Equals(lockMode)) {
          iris_outMessage.wire.SetNull();
        } else {
          iris_outMessage.wire.Set(lockMode);
        }

        writeToLog(" <<Sending unlock (opcode UNLOCK) request : " + globalName + ">>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    /// <summary>
    /// Sends only the opcode, with no global reference.
    /// </summary>
    public void ReleaseAllLocks() {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(UNLOCK_ALL);
        writeToLog(" <<Sending releaseAllLocks (opcode UNLOCK_ALL) request>>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    /// <summary>
    /// The transaction calls send only their opcode and read back only the reply header.
    /// </summary>
    public void TStart() {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(TSTART);
        writeToLog(" <<Sending tStart (opcode TSTART) request>>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    public void TCommit() {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(TCOMMIT);
        writeToLog(" <<Sending tCommit (opcode TCOMMIT) request>>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    public void TRollback() {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(TROLLBACK);
        writeToLog(" <<Sending tRollback (opcode TROLLBACK) request>>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    public void TRollbackOne() {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(TROLLBACK_ONE);
        writeToLog(" <<Sending tRollbackOne (opcode TROLLBACK_ONE) request>>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
      }
    }

    /// <summary>
    /// A null reply item gives null; otherwise the level is decoded as an int.
    /// </summary>
    public int? GetTLevel() {
      checkIfClosed();

      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(GET_TLEVEL);
        writeToLog(" <<Sending getTLevel (opcode GET_TLEVEL) request>>");
        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        ListItem data = iris_inMessage.readBodySingleNodeSYSIO();
        if (data.isNull) {
          return null;
        }
        return DBList.GetInt(data);
      }
    }

    /// <summary>
    /// Sends without reading a reply. An ArgumentException is rethrown as a plain Exception; all
    /// other failures are rethrown as they are.
    /// </summary>
    public void xepSSND(byte[] value, string globalName, int indexOpt) {
      // Global name, index option and payload are written directly after the header instead of
      // through setReference. No argument count is sent, and subscript type rules do not apply.
      checkIfClosed();
      try {
        lock (connection.messageCount) {
          iris_outMessage.wire.writeHeaderSYSIO(IRIS.XEP_SSND);
          iris_outMessage.wire.Set(globalName);
          iris_outMessage.wire.Set(indexOpt);
          iris_outMessage.wire.Set(value);
          writeToLog(" <<Sending SSND (opcode 448) request>>");
          int callno = SendRequest();
        }
      } catch (Exception exc) {
        if (exc is ArgumentException) {
          throw new Exception(exc.Message);
        }
        throw;
      }
    }

    /// <summary>
    /// Starts a batch: records the name and option, creates the buffer if none exists, writes the
    /// first header and zeroes the timer. Callers then pass each list to xepSSNDBufferObject and
    /// end with xepSSNDFinish.
    /// </summary>
    internal void xepSSNDStart(string globalName, int indexOpt, int bufferSize) {
      checkIfClosed();
      xepGlobalName = globalName;
      xepIndexOpt = indexOpt;
      if (xepBuffer == null) {
        xepBuffer = new IRISBufferWrite(bufferSize, connection.ConnectionInfo.serverLocale);
      }
      // The header is written first, so every message sent from this buffer begins with a complete
      // SSND header.
      this.xepSSNDWriteHeader();
      xepElapsedTime = 0;
    }

    /// <summary>
    /// Writes the opcode, global name and index option into xepBuffer; any failure becomes a plain
    /// Exception carrying only the message.
    /// </summary>
    private void xepSSNDWriteHeader() {
      checkIfClosed();
      try {
        xepBuffer.writeHeaderSYSIO(IRIS.XEP_SSND);
        xepBuffer.Set(xepGlobalName);
        xepBuffer.Set(xepIndexOpt);
      } catch (Exception exc) {
        throw new Exception(exc.Message);
      }
    }

    /// <summary>
    /// Flushes before appending when the list would overrun the buffer. Example: offset 900, list
    /// length 200 and a buffer array of 1024 give 1100 &gt; 1024, so the buffered lists are sent
    /// and a new header opens the next message before this list is added.
    /// </summary>
    internal void xepSSNDBufferObject(IRISListBuilder vList) {
      checkIfClosed();
      if (xepBuffer.GetOffset() + vList.GetLength() > xepBuffer.m_aData.Length) {
        this.xepSSNDFlush();
        this.xepSSNDWriteHeader();
      }
      xepBuffer.Set(vList);
    }
    /// <summary>
    /// Sends what xepBuffer holds under the message lock without reading a reply. An
    /// ArgumentException becomes a plain Exception; anything else is rethrown unchanged.
    /// </summary>
    public void xepSSNDFlush() {
      checkIfClosed();
      try {
        lock (connection.messageCount) {
          if (connection.ConnectionParams.logFile != null)
            writeToLog(" <<Sending SSND (opcode 448) request>>");
          this.xepSendRequest();
        }
      } catch (Exception exc) {
        if (exc is ArgumentException) {
          throw new Exception(exc.Message);
        }
        throw;
      }
    }

    /// <summary>
    /// Flushes only when count is positive, so callers pass the number of lists they buffered; with
    /// 0, the buffered header is dropped without being sent. State is then cleared, so the next
    /// xepSSNDStart builds a new buffer.
    /// </summary>
    public void xepSSNDFinish(int count) {
      checkIfClosed();
      if (count > 0) {
        this.xepSSNDFlush();
      }
      xepBuffer = null;
      xepGlobalName = null;
      xepIndexOpt = 0;
    }

    /// <summary>
    /// Takes the call number the same way SendRequest does, but hands xepBuffer straight to
    /// connection.outConnMessage. An IOException becomes a plain Exception with 08S01 and
    /// vendor-code text. The measured time, multiplied by 10000, is added to xepElapsedTime.
    /// </summary>
    private int xepSendRequest() {
      long startTime = System.DateTime.Now.Ticks;
      int callno = connection.messageCount.Count;
      try {
        connection.outConnMessage.dumpDataSingleMessage(xepBuffer, callno, connection.ConnectionParams.logFile);
      } catch (IOException ioe) {
        throw new Exception("Communication link failure: " + ioe.Message + "\nSqlState: 08S01, Vendor Code: 461");
      }
      xepElapsedTime += ((System.DateTime.Now.Ticks - startTime) * 10000);
      return callno;
    }

    /// <summary>
    /// Sends the stop opcode and does not read a reply.
    /// </summary>
    void StopSYSIO() {
      lock (connection.messageCount) {
        iris_outMessage.wire.writeHeaderSYSIO(SYSIO_STOP);
        writeToLog(" <<Sending stopSYSIO (opcode SYSIO_STOP) request>>");
        int callno = SendRequest();
      }
    }

    ////// CLASS METHODS AND CLASS ROUTINES

    private object ClassMethodCommon(string className, string methodName, byte returnType, params object[] args) {
      // Shared path for class-method calls. EXT_TYPE_VOID selects VOID_CLASSMETHOD, and any other
      // type selects VALUE_CLASSMETHOD. A zero-length reply body skips decoding and the
      // pass-by-reference update and returns null. Non-object results first let the connection
      // close any server object the item refers to. An object result that is an IRISOREF is
      // replaced by its registered client object.
      checkIfClosed();
      lock (connection.messageCount) {
        if (returnType.Equals(EXT_TYPE_VOID)) {
          iris_outMessage.wire.writeHeaderSYSIO(VOID_CLASSMETHOD);
          writeToLog(" <<Sending opcode VOID_CLASSMETHOD request : " + className + "." + methodName + ">>");
        } else {
          iris_outMessage.wire.writeHeaderSYSIO(VALUE_CLASSMETHOD);
          writeToLog(" <<Sending opcode VALUE_CLASSMETHOD request : " + className + "." + methodName + ">>");
        }
        // Writes the class name, method name, argument count and each argument, unwrapping
        // IRISReference values and mapping other objects to orefs.
        setClassMethodReference(className, methodName, args);

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        object returnValue = null;
        // With an empty body, nothing is decoded and IRISReference arguments keep their previous
        // values.
        if (iris_inMessage.wire.Header.MessageLength > 0) {
          ListItem listitem = iris_inMessage.readBodySingleNodeSYSIO();
          switch (returnType) {
            case EXT_TYPE_BYTES:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : DBList.GetByteArray(listitem, true));
              break;
            case EXT_TYPE_LONG:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetLong(listitem));
              break;
            case EXT_TYPE_DOUBLE:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetDouble(listitem));
              break;
            case EXT_TYPE_BOOL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBoolean(listitem));
              break;
            case EXT_TYPE_DECIMAL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBigDecimal(listitem));
              break;
            case EXT_TYPE_STR:
              connection.CloseUnusedIrisObject(listitem);           // make sure we cleanup any objects on server
              if (listitem.isNull) {
                returnValue = null;
              } else if (listitem.type == (int)DBList.TYPE_BYTES && listitem.dataLength == 1 && listitem.buffer[listitem.dataOffset] == 0) {
                returnValue = "\0";
              } else {
                returnValue = DBList.GetString(listitem, m_locale);
              }
              break;
            case EXT_TYPE_OBJECT:
              // Object results skip CloseUnusedIrisObject; a returned oref is turned into its
              // registered client object instead.
              returnValue = DBList.GetObjectWithAsciiZero(listitem, m_locale, true);
              // if a server IRISObject object is returned, map it to a client object using oref
              if (returnValue is IRISOREF) {
                returnValue = connection.registry_map_oref_to_object(((IRISOREF)returnValue).oref);
              }
              break;
            case EXT_TYPE_VOID:
              // Resets the read position so that processPassByReference starts at the first
              // element of the reply list.
              listitem.nextOffset = 0;
              break;
            default:
              throw new IRISException("Invalid returnType for ClassMethodCommon");
          }
          // Runs after the return value is decoded and reads one list element from
          // listitem.nextOffset for each IRISReference argument.
          processPassByReference(listitem, args);
        }
        // Called while the messageCount lock is already held. C# locks let the same thread enter
        // again, so the nested ClassMethodCommon call inside it does not deadlock.
        ReleaseClosedIrisObjects();
        return returnValue;
      }
    }

    public byte[] ClassMethodBytes(string className, string methodName, params object[] args) {
      return (byte[])ClassMethodCommon(className, methodName, EXT_TYPE_BYTES, args);
    }

    /// <summary>
    /// Null when the server returns null; the cast succeeds because the common path boxes a long.
    /// </summary>
    public long? ClassMethodLong(string className, string methodName, params object[] args) {
      return (long?)ClassMethodCommon(className, methodName, EXT_TYPE_LONG, args);
    }

    public double? ClassMethodDouble(string className, string methodName, params object[] args) {
      return (double?)ClassMethodCommon(className, methodName, EXT_TYPE_DOUBLE, args);
    }

    public bool? ClassMethodBool(string className, string methodName, params object[] args) {
      return (bool?)ClassMethodCommon(className, methodName, EXT_TYPE_BOOL, args);
    }

    public decimal? ClassMethodDecimal(string className, string methodName, params object[] args) {
      return (decimal?)ClassMethodCommon(className, methodName, EXT_TYPE_DECIMAL, args);
    }

    public string ClassMethodString(string className, string methodName, params object[] args) {
      return (string)ClassMethodCommon(className, methodName, EXT_TYPE_STR, args);
    }

    public object ClassMethodObject(string className, string methodName, params object[] args) {
      return ClassMethodCommon(className, methodName, EXT_TYPE_OBJECT, args);
    }

    public IRISList ClassMethodIRISList(string className, string methodName, params object[] args) {
      byte[] readData = ClassMethodBytes(className, methodName, args);
      if (readData == null) {
        return null;
      }
      return new IRISList(readData, readData.Length, m_locale, connection.ConnectionInfo.compactDoubleEnabled);
    }

    ///<summary >
    /// Not intended for general use.
    ///</summary>
    public void ClassMethodStatusCode(string className, string methodName, params object[] args) {
      // Status bytes whose first byte is 1 mean success. Otherwise the same bytes are passed to
      // %SYSTEM.Status.GetErrorText, and the text it returns becomes the IRISException message.
      byte[] statusArray = ClassMethodBytes(className, methodName, args);
      if (statusArray[0] == 1) {
        return;
      }
      throw new IRISException(ClassMethodString("%SYSTEM.Status", "GetErrorText", statusArray));
    }

    /// <summary>
    /// Uses VOID_CLASSMETHOD; any reply item serves only to carry pass-by-reference values.
    /// </summary>
    public void ClassMethodVoid(string className, string methodName, params object[] args) {
      ClassMethodCommon(className, methodName, EXT_TYPE_VOID, args);
    }

    /// <summary>
    /// Same flow as ClassMethodCommon, with the label and routine names in place of class and
    /// method. VOID_PROCEDURE is used for void calls and VALUE_FUNCTION otherwise.
    /// </summary>
    private object RoutineCommon(string labelName, string routineName, byte returnType, params object[] args) {
      checkIfClosed();
      lock (connection.messageCount) {
        if (returnType.Equals(EXT_TYPE_VOID)) {
          iris_outMessage.wire.writeHeaderSYSIO(VOID_PROCEDURE);
          writeToLog(" <<Sending opcode VOID_PROCEDURE request : " + labelName + "^" + routineName + ">>");
        } else {
          iris_outMessage.wire.writeHeaderSYSIO(VALUE_FUNCTION);
          writeToLog(" <<Sending opcode VALUE_FUNCTION request : " + labelName + "^" + routineName + ">>");
        }
        // Writes the label, routine, argument count and arguments with the same encoding rules as
        // class methods.
        setFunctionReference(labelName, routineName, args);

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        object returnValue = null;
        if (iris_inMessage.wire.Header.MessageLength > 0) {
          ListItem listitem = iris_inMessage.readBodySingleNodeSYSIO();
          switch (returnType) {
            case EXT_TYPE_BYTES:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : DBList.GetByteArray(listitem, true));
              break;
            case EXT_TYPE_LONG:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetLong(listitem));
              break;
            case EXT_TYPE_DOUBLE:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetDouble(listitem));
              break;
            case EXT_TYPE_BOOL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBoolean(listitem));
              break;
            case EXT_TYPE_DECIMAL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBigDecimal(listitem));
              break;
            case EXT_TYPE_STR:
              connection.CloseUnusedIrisObject(listitem);           // make sure we cleanup any objects on server
              if (listitem.isNull) {
                returnValue = null;
              } else if (listitem.type == (int)DBList.TYPE_BYTES && listitem.dataLength == 1 && listitem.buffer[listitem.dataOffset] == 0) {
                returnValue = "\0";
              } else {
                returnValue = DBList.GetString(listitem, m_locale);
              }
              break;
            // Same IRISOREF-to-client-object mapping as on the class-method path.
            case EXT_TYPE_OBJECT:
              returnValue = DBList.GetObjectWithAsciiZero(listitem, m_locale, true);
              // if a server IRISObject object is returned, map it to a client object using oref
              if (returnValue is IRISOREF) {
                returnValue = connection.registry_map_oref_to_object(((IRISOREF)returnValue).oref);
              }
              break;
            case EXT_TYPE_VOID:
              listitem.nextOffset = 0;
              break;
            default:
              throw new IRISException("Invalid returnType for RoutineCommon");
          }
          processPassByReference(listitem, args);
        }
        ReleaseClosedIrisObjects();
        return returnValue;
      }
    }

    public byte[] FunctionBytes(string functionName, string routineName, params object[] args) {
      return (byte[])RoutineCommon(functionName, routineName, EXT_TYPE_BYTES, args);
    }

    /// <summary>
    /// Sends and decodes exactly as FunctionLong does; the result is a long? despite the name, so
    /// values beyond the int range are not cut.
    /// </summary>
    public long? FunctionInt(string functionName, string routineName, params object[] args) {
      return (long?)RoutineCommon(functionName, routineName, EXT_TYPE_LONG, args);
    }

    public long? FunctionLong(string functionName, string routineName, params object[] args) {
      return (long?)RoutineCommon(functionName, routineName, EXT_TYPE_LONG, args);
    }

    public double? FunctionDouble(string functionName, string routineName, params object[] args) {
      return (double?)RoutineCommon(functionName, routineName, EXT_TYPE_DOUBLE, args);
    }

    public bool? FunctionBool(string functionName, string routineName, params object[] args) {
      return (bool?)RoutineCommon(functionName, routineName, EXT_TYPE_BOOL, args);
    }

    public decimal? FunctionDecimal(string functionName, string routineName, params object[] args) {
      return (decimal?)RoutineCommon(functionName, routineName, EXT_TYPE_DECIMAL, args);
    }

    public string FunctionString(string functionName, string routineName, params object[] args) {
      return (string)RoutineCommon(functionName, routineName, EXT_TYPE_STR, args);
    }

    public object FunctionObject(string functionName, string routineName, params object[] args) {
      return RoutineCommon(functionName, routineName, EXT_TYPE_OBJECT, args);
    }

    public IRISList FunctionIRISList(string functionName, string routineName, params object[] args) {
      byte[] readData = FunctionBytes(functionName, routineName, args);
      if (readData == null) {
        return null;
      }
      return new IRISList(readData, readData.Length, m_locale, connection.ConnectionInfo.compactDoubleEnabled);
    }

    /// <summary>
    /// Void routine call; only pass-by-reference arguments receive results.
    /// </summary>
    public void Procedure(string procedureName, string routineName, params object[] args) {
      RoutineCommon(procedureName, routineName, EXT_TYPE_VOID, args);
    }

    /// <summary>
    /// Writes the global name, then the subscript count and each subscript. IRISReference is not
    /// unwrapped, and subscript types outside the supported list throw ArgumentException.
    /// </summary>
    private void setGlobalReference(string globalName, params object[] subscripts) {
      this.setReference(globalName, null, true, false, true, subscripts);
    }

    /// <summary>
    /// Writes the class and method names, the count and the arguments; IRISReference is unwrapped
    /// and other objects are mapped to orefs.
    /// </summary>
    private void setClassMethodReference(string className, string methodName, params object[] arguments) {
      this.setReference(className, methodName, false, true, true, arguments);
    }

    private void setFunctionReference(string functionName, string routineName, params object[] arguments) {
      this.setReference(functionName, routineName, false, true, true, arguments);
    }

    /// <summary>
    /// The instance is written as its oref instead of a name, followed by the member name, the
    /// count and the arguments.
    /// </summary>
    private void setInstanceMethodReference(IRISObject instance, string method_or_property, params object[] arguments) {
      this.setReference(instance, method_or_property, false, true, true, arguments);
    }

    private void setInstancePropertyReference(IRISObject instance, string method_or_property, params object[] arguments) {
      // call with includeArgumentCount=false because IRIS.INT currenly expects this format
      this.setReference(instance, method_or_property, false, false, false, arguments);
    }

    /// <summary>
    /// Encodes a request's target and arguments into iris_outMessage. topRef1 is written as an oref
    /// for an IRISObject; anything else is cast to string, so another type throws
    /// InvalidCastException. topRef2 is written only when non-null. Each element is written
    /// according to its type, and empty strings and empty byte arrays go out as null. Any other
    /// object is looked up or registered as a server oref, unless globalMode forbids it.
    /// </summary>
    private void setReference(object topRef1, string topRef2, bool globalMode, bool honorByReference, bool includeArgumentCount, params object[] subRefs) {
      if (topRef1 is IRISObject) {
        iris_outMessage.wire.SetOref(((IRISObject)topRef1).oref);
      } else {
        iris_outMessage.wire.Set((string)topRef1);
      }
      if (topRef2 != null) {
        iris_outMessage.wire.Set(topRef2);
      }
      if (subRefs == null) {
        // Example: a global read with null subscripts sends a count of 1 and one null subscript,
        // not a count of 0.
        subRefs = new object[1] { (string)null };
      }
      if (includeArgumentCount) {
        iris_outMessage.wire.Set(subRefs.Length);
      }
      for (int x = 0; x < subRefs.Length; x++) {
        bool usingPassByReference = false;
        object o = subRefs[x];
        // if honorByReference==true then we have to look inside the IRISReference object
        if (honorByReference && o is IRISReference) {
          // Pass-by-reference needs protocol 61 or later; older connections throw before any part
          // of this element is written.
          if (connection.ConnectionInfo.protocolVersion < 61) {
            throw new IRISException("Pass-by-reference is not supported with the current connection");
          }
          o = ((IRISReference)o).value;
          usingPassByReference = true;
        }
        // save the seg number and offset of current element, so it could be reused in case of Pass-by-Reference;
        if (usingPassByReference || connection.ConnectionInfo.protocolVersion < 61) {
          iris_outMessage.wire.SaveCurrentOffSet();
        }

        if (o == null) {
          iris_outMessage.wire.SetNull();
        } else if (o is byte[] && ((byte[])o).Length <= 3641144) {
          if (((byte[])o).Length == 0) {
            iris_outMessage.wire.Set((string)null);
          } else {
            iris_outMessage.wire.Set((byte[])o);
          }
        } else if (o is short) {
          iris_outMessage.wire.Set((short)o);
        } else if (o is int) {
          iris_outMessage.wire.Set((int)o);
        } else if (o is long) {
          iris_outMessage.wire.Set((long)o);
        } else if (o is float) {
          iris_outMessage.wire.Set((float)o);
        } else if (o is double) {
          iris_outMessage.wire.Set((double)o);
        } else if (o is bool) {
          iris_outMessage.wire.Set((bool)o);
        } else if (o is decimal) {
          iris_outMessage.wire.Set((decimal)o);
        } else if (o is string) {
          if (((string)o).Length == 0) {
            iris_outMessage.wire.Set((string)null);
          } else {
            iris_outMessage.wire.Set((string)o);
          }
        } else if (o is DateTime) {
          // DateTime arguments are sent as their current-culture ToString text.
          iris_outMessage.wire.Set(o.ToString());
        } else if (o is IRISList) {
          // Same compact-double rule as Set(IRISList), checked per argument.
          if (!connection.IsCompactDoubleEnabled && ((IRISList)o).IsCompactDoubleEnabled) {
            throw new IRISException("Cannot store an IRISList with Compact Double enabled on a server with Compact Double disabled");
          }
          // Sent through the object overload of wire.Set.
          iris_outMessage.wire.Set((object)(IRISList)o);
        } else if (o is MemoryStream) {
          iris_outMessage.wire.Set(((MemoryStream)o).ToArray());  // serialize MemoryStreamm to Internal FormatType=DT_String
        }
        // encode object to Internal Format
        else {
          // Global subscripts are limited to the types handled above.
          if (globalMode) {
            throw new ArgumentException("Unsupported type as global subscript: " + o.GetType());
          }
          // Reuses the oref already registered for this client object, if there is one.
          string oref = connection.registry_NetRemoteObject_IRISObject_get_oref_from_object(o);
          // With no existing oref, protocols below 58 reject the object, protocols 58 to 60 accept
          // it only on a gateway connection, and 61 and above go straight to registration through
          // Y9_inMessage and Y9_outMessage.
          if (oref == null) {
            if (connection.ConnectionInfo.protocolVersion < 58) {
              throw new ArgumentException("Unsupported type: " + o.GetType());
            } else if (connection.ConnectionInfo.protocolVersion < 61) {
              if (connection.IsGateway == false) {
                throw new ArgumentException("Unsupported type: " + o.GetType());
              }
            }
            oref = connection.registry_map_object_to_oref(Y9_inMessage, Y9_outMessage, o);
          }
          // A null oref after registration means the object could not be mapped, which throws
          // ArgumentException.
          if (oref != null) {
            iris_outMessage.wire.SetOref(oref);
            if (connection.ConnectionInfo.protocolVersion < 61) {
              iris_outMessage.wire.SetSavedOffSetTypeAsLegacyOref();  // Modify the Saved Element to be "Internal FormatType = DT_LEGACY_OREF"
            }
          } else {
            throw new ArgumentException("Unable to map object " + o);
          }
        }
        // Applied after the value is written. It never meets the legacy-oref patch, because
        // pass-by-reference already threw for protocols below 61.
        if (usingPassByReference) {
          iris_outMessage.wire.SetSavedOffSetTypeAsPassByReference(); // Modify the Saved Element to be "Internal FormatType = DT_PASS_BY_REFERENCE"
        }
      }
    }

    /// <summary>
    /// Copies by-reference results back into the caller's IRISReference wrappers in argument order.
    /// Example: arguments (5, refA, "x", refB) read two elements, the first into refA and the
    /// second into refB, while plain arguments read nothing. An IRISOREF value is swapped for its
    /// client object, and each reference is given the server encoding.
    /// </summary>
    private void processPassByReference(ListItem listitem, params object[] arguments) {
      if (arguments != null) {
        for (int x = 0; x < arguments.Length; x++) {
          object o = arguments[x];
          if (o is IRISReference) {
            // we stored the index of a "return PBR element" when we called setReference, so we can get it in O(1) time
            DBList.GetListElement(listitem.nextOffset, listitem);

            object value = DBList.GetObjectWithAsciiZero(listitem, m_locale, true);

            // if a server IRISObject object is returned, map it to a client object using oref
            if (value is IRISOREF) {
              value = connection.registry_map_oref_to_object(((IRISOREF)value).oref);
            }
            ((IRISReference)o).value = value;
            ((IRISReference)o).SetEncoding(this.connection.ServerEncoding);
          }
        }
      }
    }

    private object InstanceMethodCommon(IRISObject instance, string methodName, byte returnType, params object[] args) {
      // Same flow as ClassMethodCommon, using VOID_METHOD or VALUE_METHOD and addressing the
      // instance by oref. A closed IRISObject is rejected before the lock, so no request is
      // written for it.
      checkIfClosed();
      if (instance.closed) {
        throw new IRISException("IRISObject '" + instance.oref + "' already closed");
      }
      lock (connection.messageCount) {
        if (returnType.Equals(EXT_TYPE_VOID)) {
          iris_outMessage.wire.writeHeaderSYSIO(VOID_METHOD);
          writeToLog(" <<Sending opcode VOID_METHOD request : " + instance.oref + "." + methodName + ">>");
        } else {
          iris_outMessage.wire.writeHeaderSYSIO(VALUE_METHOD);
          writeToLog(" <<Sending opcode VALUE_METHOD request : " + instance.oref + "." + methodName + ">>");
        }
        setInstanceMethodReference(instance, methodName, args);

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);
        object returnValue = null;
        if (iris_inMessage.wire.Header.MessageLength > 0) {
          ListItem listitem = iris_inMessage.readBodySingleNodeSYSIO();
          switch (returnType) {
            case EXT_TYPE_BYTES:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : DBList.GetByteArray(listitem, true));
              break;
            case EXT_TYPE_LONG:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetLong(listitem));
              break;
            case EXT_TYPE_DOUBLE:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetDouble(listitem));
              break;
            case EXT_TYPE_BOOL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBoolean(listitem));
              break;
            case EXT_TYPE_DECIMAL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBigDecimal(listitem));
              break;
            case EXT_TYPE_STR:
              connection.CloseUnusedIrisObject(listitem);           // make sure we cleanup any objects on server
              if (listitem.isNull) {
                returnValue = null;
              } else if (listitem.type == (int)DBList.TYPE_BYTES && listitem.dataLength == 1 && listitem.buffer[listitem.dataOffset] == 0) {
                returnValue = "\0";
              } else {
                returnValue = DBList.GetString(listitem, m_locale);
              }
              break;
            case EXT_TYPE_OBJECT:
              returnValue = DBList.GetObjectWithAsciiZero(listitem, m_locale, true);
              // if a server IRISObject object is returned, map it to a client object using oref
              if (returnValue is IRISOREF) {
                returnValue = connection.registry_map_oref_to_object(((IRISOREF)returnValue).oref);
              }
              break;
            case EXT_TYPE_VOID:
              listitem.nextOffset = 0;
              break;
            default:
              throw new IRISException("Invalid returnType for InstanceMethodCommon");
          }
          processPassByReference(listitem, args);
        }
        ReleaseClosedIrisObjects();
        return returnValue;
      }
    }

    internal byte[] InstanceMethodBytes(IRISObject instance, string methodName, params object[] args) {
      return (byte[])InstanceMethodCommon(instance, methodName, EXT_TYPE_BYTES, args);
    }

    internal long? InstanceMethodLong(IRISObject instance, string methodName, params object[] args) {
      return (long?)InstanceMethodCommon(instance, methodName, EXT_TYPE_LONG, args);
    }

    internal double? InstanceMethodDouble(IRISObject instance, string methodName, params object[] args) {
      return (double?)InstanceMethodCommon(instance, methodName, EXT_TYPE_DOUBLE, args);
    }

    internal bool? InstanceMethodBool(IRISObject instance, string methodName, params object[] args) {
      return (bool?)InstanceMethodCommon(instance, methodName, EXT_TYPE_BOOL, args);
    }

    internal decimal? InstanceMethodDecimal(IRISObject instance, string methodName, params object[] args) {
      return (decimal?)InstanceMethodCommon(instance, methodName, EXT_TYPE_DECIMAL, args);
    }

    internal string InstanceMethodString(IRISObject instance, string methodName, params object[] args) {
      return (string)InstanceMethodCommon(instance, methodName, EXT_TYPE_STR, args);
    }

    internal object InstanceMethodObject(IRISObject instance, string methodName, params object[] args) {
      return InstanceMethodCommon(instance, methodName, EXT_TYPE_OBJECT, args);
    }

    internal IRISList InstanceMethodIRISList(IRISObject instance, string methodName, params object[] args) {
      byte[] readData = InstanceMethodBytes(instance, methodName, args);
      if (readData == null) {
        return null;
      }
      return new IRISList(readData, readData.Length, m_locale, connection.ConnectionInfo.compactDoubleEnabled);
    }

    /// <summary>
    /// Same status convention as ClassMethodStatusCode; the error text still comes from a
    /// class-method call.
    /// </summary>
    internal void InstanceMethodStatusCode(IRISObject instance, string methodName, params object[] args) {
      byte[] statusArray = InstanceMethodBytes(instance, methodName, args);
      if (statusArray[0] == 1) {
        return;
      }
      throw new IRISException(this.ClassMethodString("%SYSTEM.Status", "GetErrorText", statusArray));
    }

    internal void InstanceMethodVoid(IRISObject instance, string methodName, params object[] args) {
      InstanceMethodCommon(instance, methodName, EXT_TYPE_VOID, args);
    }

    /////// INSTANCE PROPERTIES

    private object InstancePropertyCommon(IRISObject instance, string propertyName, byte returnType, object value) {
      // Gets or sets one property. EXT_TYPE_VOID means set: SET_PROPERTY with the single value.
      // Any other type means get: GET_PROPERTY with no arguments. Neither writes an argument
      // count, and neither unwraps IRISReference values. With caching on, a get may be answered
      // from the instance cache without a server call, and a completed set updates that cache.
      checkIfClosed();
      if (instance.closed) {
        throw new IRISException("IRISObject '" + instance.oref + "' already closed");
      }

      object cachedValue;
      // A cache hit returns before the lock, so ReleaseClosedIrisObjects is skipped too.
      if (instance.UseCachedValues && returnType != EXT_TYPE_VOID) {
        if (instance.GetFromCache(propertyName, returnType, out cachedValue)) {
          return cachedValue;
        }
      }

      lock (connection.messageCount) {
        if (returnType.Equals(EXT_TYPE_VOID)) {
          iris_outMessage.wire.writeHeaderSYSIO(SET_PROPERTY);
          writeToLog(" <<Sending opcode SET_PROPERTY request : " + instance.oref + "." + propertyName + ">>");
          // A null value becomes a single null element.
          setInstancePropertyReference(instance, propertyName, new object[] { value });
        } else {
          iris_outMessage.wire.writeHeaderSYSIO(GET_PROPERTY);
          writeToLog(" <<Sending opcode GET_PROPERTY request : " + instance.oref + "." + propertyName + ">>");
          // The params array here is empty, not null, so neither an element nor a placeholder null
          // is written.
          setInstancePropertyReference(instance, propertyName);
        }

        int callno = SendRequest();
        iris_inMessage.readHeaderSYSIO(callno);

        object returnValue = null;
        // No processPassByReference here: property requests never unwrap IRISReference.
        if (iris_inMessage.wire.Header.MessageLength > 0) {
          ListItem listitem = iris_inMessage.readBodySingleNodeSYSIO();
          switch (returnType) {
            case EXT_TYPE_BYTES:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : DBList.GetByteArray(listitem, true));
              break;
            case EXT_TYPE_LONG:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetLong(listitem));
              break;
            case EXT_TYPE_DOUBLE:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetDouble(listitem));
              break;
            case EXT_TYPE_BOOL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBoolean(listitem));
              break;
            case EXT_TYPE_DECIMAL:
              connection.CloseUnusedIrisObject(listitem);
              returnValue = (listitem.isNull ? null : (object)DBList.GetBigDecimal(listitem));
              break;
            case EXT_TYPE_STR:
              connection.CloseUnusedIrisObject(listitem);           // make sure we cleanup any objects on server
              if (listitem.isNull) {
                returnValue = null;
              } else if (listitem.type == (int)DBList.TYPE_BYTES && listitem.dataLength == 1 && listitem.buffer[listitem.dataOffset] == 0) {
                returnValue = "\0";
              } else {
                returnValue = DBList.GetString(listitem, m_locale);
              }
              break;
            case EXT_TYPE_OBJECT:
              returnValue = DBList.GetObjectWithAsciiZero(listitem, m_locale, true);
              // if a server IRISObject object is returned, map it to a client object using oref
              if (returnValue is IRISOREF) {
                returnValue = connection.registry_map_oref_to_object(((IRISOREF)returnValue).oref);
              }
              break;
            case EXT_TYPE_VOID:
              listitem.nextOffset = 0;
              break;
            default:
              throw new IRISException("Invalid returnType for InstanceMethodCommon");
          }
        }
        // recache property if not readOnly and we did caching
        if (instance.UseCachedValues && returnType == EXT_TYPE_VOID) {
          instance.UpdateCache(propertyName, value);
        }
        ReleaseClosedIrisObjects();
        return returnValue;
      }
    }

    internal byte[] InstancePropertyGetBytes(IRISObject instance, string propertyName) {
      return (byte[])InstancePropertyCommon(instance, propertyName, EXT_TYPE_BYTES, null);
    }

    internal long? InstancePropertyGetLong(IRISObject instance, string propertyName) {
      return (long?)InstancePropertyCommon(instance, propertyName, EXT_TYPE_LONG, null);
    }

    internal double? InstancePropertyGetDouble(IRISObject instance, string propertyName) {
      return (double?)InstancePropertyCommon(instance, propertyName, EXT_TYPE_DOUBLE, null);
    }

    internal bool? InstancePropertyGetBool(IRISObject instance, string propertyName) {
      return (bool?)InstancePropertyCommon(instance, propertyName, EXT_TYPE_BOOL, null);
    }

    internal decimal? InstancePropertyGetDecimal(IRISObject instance, string propertyName) {
      return (decimal?)InstancePropertyCommon(instance, propertyName, EXT_TYPE_DECIMAL, null);
    }

    internal string InstancePropertyGetString(IRISObject instance, string propertyName) {
      return (string)InstancePropertyCommon(instance, propertyName, EXT_TYPE_STR, null);
    }

    internal object InstancePropertyGetObject(IRISObject instance, string propertyName) {
      return InstancePropertyCommon(instance, propertyName, EXT_TYPE_OBJECT, null);
    }

    internal IRISList InstancePropertyGetIRISList(IRISObject instance, string propertyName) {
      byte[] readData = InstancePropertyGetBytes(instance, propertyName);
      if (readData == null) {
        return null;
      }
      return new IRISList(readData, readData.Length, m_locale, connection.ConnectionInfo.compactDoubleEnabled);
    }

    /// <summary>
    /// Any reply body is handled as void and nothing is returned.
    /// </summary>
    internal void InstancePropertySet(IRISObject instance, string propertyName, object value) {
      InstancePropertyCommon(instance, propertyName, EXT_TYPE_VOID, value);
    }

    /// <summary>
    /// Asks the server to release objects whose client proxies were closed. It does nothing when
    /// the registry is empty. Unless force is true, it also waits until the count exceeds
    /// CLOSED_PROXY_UPDATE_THRESHOLD, which batches the round trips. The reply is a comma-separated
    /// oref list. For each oref, its OnDestruct method is invoked when such methods are registered,
    /// and the oref is then removed from the client registry.
    /// </summary>
    internal void ReleaseClosedIrisObjects(bool force = false) {
      if (connection.registry_closed_IRISObject.Count == 0) {
        // nothing to do
        return;
      }
      if (!force && connection.registry_closed_IRISObject.Count <= IRISADOConnection.CLOSED_PROXY_UPDATE_THRESHOLD) {
        // don't bother with much overhead of going up to the backend
        return;
      }
      // Goes through ClassMethodCommon, so it runs under the messageCount lock that the calling
      // request may already hold.
      string orefList = (string)ClassMethodCommon("%Net.Remote.Gateway", "%ReleaseObjects", IRIS.EXT_TYPE_STR, new object[] { connection.GetClosedIrisObjects() });
      if (orefList != null) {
        // %Net.Remote.Gateway:%ReleaseObjects returns a comma-separated list of orefs
        string[] orefs = orefList.Split(',');
        foreach (string oref in orefs) {
          // The object found for this oref is the key used to look up its OnDestruct method.
          if (connection.onDestructRegistry != null && connection.onDestructRegistry.Count > 0) {
            // invoke the registered OnDestruct method for the object of this oref
            object o = connection.registry_NetRemoteObject_get_object_from_oref(oref);
            ((MethodInfo)connection.onDestructRegistry[o]).Invoke(o, null);
          }
          connection.registry_NetRemoteObject_remove_by_oref(oref);
        }
      }
    }

    /// <summary>
    /// Run at the start of each guarded operation: first this instance, then the connection, each
    /// throwing InvalidOperationException. Because the instance check comes first, the connection
    /// field is never read after Dispose.
    /// </summary>
    private void checkIfClosed() {
      if (this.isClosed) {
        throw new InvalidOperationException("This IRIS object is closed and can no longer be used.");
      }
      if (this.connection.IsClosed) {
        throw new InvalidOperationException("The underlying connection has been closed. This operation requires an open connection.");
      }
    }

  } // class
} // namespace
