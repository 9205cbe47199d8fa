/*
 * Builds the argument list and return-value holder for one method call. Add takes a boxed value
 * and picks a typed overload from its runtime type; when the value is null it uses the declared
 * Type or the ClientTypeId instead. That overload wraps the value in a CacheArgument subclass and
 * appends it to Arguments, so the call order is the argument order. Get reads an entry back by
 * index and casts it to the wrapper the caller expects. Each wrapper carries its type id and
 * by-ref flag, writes and reads itself through MsgWriter/MsgReader, and reports a rough serialized
 * size.
 */
using InterSystems.Data.CacheClient;
using System;
using System.Collections;

namespace InterSystems.Data.CacheTypes {
  public class CacheMethodSignature {
    /// <summary>
    /// Allocated once in the constructor with length Consts.MAX_NUM_ARGS; Clear does not touch it
    /// or ByRefCount.
    /// </summary>
    internal int[] ByRef;
    internal int ByRefCount;
    internal bool internalCall;
    /// <summary>
    /// Null stands for a void return, since CreateReturnValue maps tVoid to null.
    /// </summary>
    public CacheReturnValue ReturnValue;

    /// <summary>
    /// Holds CacheArgument objects in the order they were added. An argument's position here is the
    /// index that the Get overloads take.
    /// </summary>
    public ArrayList Arguments;

    public CacheMethodSignature() {
      Arguments = new ArrayList();
      ReturnValue = null;
      ByRef = new int[Consts.MAX_NUM_ARGS];
      internalCall = false;
    }

    /// <summary>
    /// Resets the arguments, return value and internalCall so the instance can be reused for
    /// another call. ByRef and ByRefCount keep their values.
    /// </summary>
    public void Clear() {
      Arguments.Clear();
      ReturnValue = null;
      internalCall = false;
    }

    public void SetReturnType(CacheConnection conn, ClientTypeId typeId) {
      ReturnValue = CreateReturnValue(conn, typeId);
    }

    /// <summary>
    /// Maps a scalar type id to a fresh, empty return-value holder. tDate and tMVDate share one
    /// class and differ only in the id passed in. tObject gets an object holder with an unknown
    /// object type and a tVoid collection element type. Any id not listed throws CacheObjException.
    /// </summary>
    internal static CacheReturnValue CreateReturnValue(CacheConnection conn, ClientTypeId typeId) {
      switch (typeId) {
        case ClientTypeId.tVoid:

          return null;

        case ClientTypeId.tObject:

          return new CacheObjReturnValue(conn, ClientObjTypeId.tUnknown, ClientTypeId.tVoid);

        case ClientTypeId.tInt:

          return new CacheIntReturnValue();

        case ClientTypeId.tDouble:

          return new CacheDoubleReturnValue();

        case ClientTypeId.tBinary:

          return new CacheBinaryReturnValue();

        case ClientTypeId.tString:

          return new CacheStringReturnValue();

        case ClientTypeId.tStatus:

          return new CacheStatusReturnValue(conn);

        case ClientTypeId.tTime:

          return new CacheTimeReturnValue();

        case ClientTypeId.tDate:

          return new CacheDateReturnValue(ClientTypeId.tDate);

        case ClientTypeId.tMVDate:

          return new CacheDateReturnValue(ClientTypeId.tMVDate);

        case ClientTypeId.tTimeStamp:

          return new CacheTimestampReturnValue();

        case ClientTypeId.tBool:

          return new CacheBooleanReturnValue();

        case ClientTypeId.tCurrency:

          return new CacheCurrencyReturnValue();

        case ClientTypeId.tDecimal:

          return new CacheDecimalReturnValue();

        case ClientTypeId.tList:

          return new CacheSysListReturnValue(conn);

        default:

          throw new CacheObjException("unimplemented type");
      }
    }

    /// <summary>
    /// Sets up an object return that is materialized as the given client Type instead of being
    /// described by type ids.
    /// </summary>
    public void SetReturnType(CacheConnection conn, Type clientType) {
      ReturnValue = new CacheObjReturnValue(conn, clientType);
    }

    /// <summary>
    /// Same as SetColnReturnType; the object type id and collection element type id are passed
    /// through unchanged.
    /// </summary>
    public void SetReturnType(CacheConnection conn, ClientObjTypeId objTypeId, ClientTypeId colnTypeId) {
      SetColnReturnType(conn, objTypeId, colnTypeId);
    }

    public void SetColnReturnType(CacheConnection conn, ClientObjTypeId objTypeId, ClientTypeId colnTypeId) {
      ReturnValue = new CacheObjReturnValue(conn, objTypeId, colnTypeId);
    }

    /// <summary>
    /// The type tests run top to bottom and the first match wins, so an ICacheObject is always sent
    /// as an object argument. Because a boxed Nullable&lt;T&gt; boxes as plain T, "arg is long?"
    /// matches a boxed long. Every integer type is widened to long? and stored as a
    /// CacheIntArgument.
    /// </summary>
    public void Add(object arg, CacheConnection conn, Type argType,
      ClientTypeId typeId, bool byRef) {
      ICacheObject carg;

      if (arg != null) {
        if (arg is ICacheObject) {
          carg = (ICacheObject)arg;
          Add(carg, conn, argType, byRef);
          return;
        }
        if (arg is long?) {
          Add((long?)arg, byRef);
          return;
        }
        // The ulong-to-long cast keeps the bit pattern unless overflow checking is on. For
        // example, ulong.MaxValue arrives as -1.
        if (arg is ulong?) {
          Add((long?)(ulong?)arg, byRef);
          return;
        }
        if (arg is int?) {
          Add((long?)(int?)arg, byRef);
          return;
        }
        if (arg is uint?) {
          Add((long?)(uint?)arg, byRef);
          return;
        }
        if (arg is short?) {
          Add((long?)(short?)arg, byRef);
          return;
        }
        if (arg is ushort?) {
          Add((long?)(ushort?)arg, byRef);
          return;
        }
        if (arg is byte?) {
          Add((long?)(byte?)arg, byRef);
          return;
        }
        if (arg is sbyte?) {
          Add((long?)(sbyte?)arg, byRef);
          return;
        }
        // A char has no wrapper of its own and travels as a one-character string. Get(idx, out
        // char?) takes the first character back.
        if (arg is char) {
          Add(((char)arg).ToString(), byRef);
          return;
        }
        if (arg is double?) {
          Add((double?)arg, byRef);
          return;
        }
        // A float is widened to double, so it is read back with Get(idx, out float?), which
        // narrows it again.
        if (arg is float?) {
          Add((double?)(float?)arg, byRef);
          return;
        }
        if (arg is byte[]) {
          Add((byte[])arg, byRef);
          return;
        }
        if (arg is string) {
          Add((string)arg, byRef);
          return;
        }
        if (arg is CacheStatus) {
          CacheStatus status = (CacheStatus)arg;
          Add(status, conn, byRef);
          return;
        }
        if (arg is CacheTime) {
          CacheTime ctime = (CacheTime)arg;
          Add(ctime, byRef);
          return;
        }
        // The caller's typeId is passed through here because it decides whether the CacheDate is
        // sent as tDate or tMVDate.
        if (arg is CacheDate) {
          CacheDate date = (CacheDate)arg;
          Add(date, typeId, byRef);
          return;
        }
        if (arg is DateTime?) {
          Add((DateTime?)arg, byRef);
          return;
        }
        if (arg is bool?) {
          Add((bool?)arg, byRef);
          return;
        }
        if (arg is decimal?) {
          Add((decimal?)arg, byRef);
          return;
        }
        if (arg is CacheSysList) {
          Add((CacheSysList)arg, conn, byRef);
          return;
        }
        // Reached for any runtime type without a branch above; the message includes the type's
        // full name.
        throw new CacheObjException("unknown argument user type: " + arg.GetType().ToString());

      }
      else {
        // With a null value only the declared type can choose the wrapper. Only
        // ICacheObject-assignable types, byte[], string, CacheStatus and CacheSysList are
        // accepted. Any other non-null argType, nullable value types included, throws.
        if (argType != null) {
          if (typeof(ICacheObject).IsAssignableFrom(argType)) {
            Add((ICacheObject)arg, conn, argType, byRef);
            return;
          }
          if (argType == typeof(byte[])) {
            Add((byte[])arg, byRef);
            return;
          }
          if (argType == typeof(string)) {
            Add((string)arg, byRef);
            return;
          }
          if (argType == typeof(CacheStatus)) {
            Add((CacheStatus)arg, conn, byRef);
            return;
          }
          if (argType == typeof(CacheSysList)) {
            Add((CacheSysList)arg, conn, byRef);
            return;
          }
          throw new CacheInternalException("unexpected null argument");
        }
        else {
          // With neither a value nor a Type, the type id chooses the wrapper. Casting null to the
          // target nullable or reference type yields null, so the wrapper holds no value.
          // tCurrency and tDecimal both produce a decimal argument. In the tObject case argType is
          // null here. Ids not listed throw.
          switch (typeId) {
            case ClientTypeId.tBinary:

              Add((byte[])arg, byRef);
              break;

            case ClientTypeId.tBool:

              Add((System.Nullable<bool>)arg, byRef);
              break;

            case ClientTypeId.tCurrency:

              Add((System.Nullable<decimal>)arg, byRef);
              break;

            case ClientTypeId.tDate:

              Add((CacheDate)arg, typeId, byRef);
              break;

            case ClientTypeId.tDecimal:

              Add((System.Nullable<decimal>)arg, byRef);
              break;

            case ClientTypeId.tDouble:

              Add((System.Nullable<double>)arg, byRef);
              break;

            case ClientTypeId.tInt:

              Add((System.Nullable<long>)arg, byRef);
              break;

            case ClientTypeId.tList:

              Add((CacheSysList)arg, conn, byRef);
              break;

            case ClientTypeId.tMVDate:

              Add((CacheDate)arg, typeId, byRef);
              break;

            case ClientTypeId.tObject:

              Add((ICacheObject)arg, conn, argType, byRef);
              break;

            case ClientTypeId.tStatus:

              Add((CacheStatus)arg, conn, byRef);
              break;

            case ClientTypeId.tString:

              Add((string)arg, byRef);
              break;

            case ClientTypeId.tTime:

              Add((CacheTime)arg, byRef);
              break;

            case ClientTypeId.tTimeStamp:

              Add((DateTime?)arg, byRef);
              break;

            default:
              throw new CacheInternalException("unexpected null argument");
          }
        }
      }
    }

    /// <summary>
    /// Each typed Add appends exactly one wrapper, so the new argument's index equals
    /// Arguments.Count before the call.
    /// </summary>
    public void Add(ICacheObject arg, CacheConnection conn, Type argType, bool byRef) {
      Arguments.Add(new CacheObjArgument(arg, conn, argType, byRef));
    }

    public void Add(long? arg, bool byRef) {
      Arguments.Add(new CacheIntArgument(arg, byRef));
    }

    public void Add(double? arg, bool byRef) {
      Arguments.Add(new CacheDoubleArgument(arg, byRef));
    }

    public void Add(byte[] arg, bool byRef) {
      Arguments.Add(new CacheBinaryArgument(arg, byRef));
    }

    public void Add(string arg, bool byRef) {
      Arguments.Add(new CacheStringArgument(arg, byRef));
    }

    public void Add(CacheStatus arg, CacheConnection conn, bool byRef) {
      Arguments.Add(new CacheStatusArgument(conn, arg, byRef));
    }

    public void Add(CacheTime arg, bool byRef) {
      Arguments.Add(new CacheTimeArgument(arg, byRef));
    }

    public void Add(CacheDate arg, ClientTypeId typeId, bool byRef) {
      Arguments.Add(new CacheDateArgument(arg, typeId, byRef));
    }

    public void Add(DateTime? arg, bool byRef) {
      Arguments.Add(new CacheTimestampArgument(arg, byRef));
    }

    public void Add(bool? arg, bool byRef) {
      Arguments.Add(new CacheBooleanArgument(arg, byRef));
    }

    public void Add(decimal? arg, bool byRef) {
      Arguments.Add(new CacheDecimalArgument(arg, byRef));
    }

    public void Add(CacheSysList arg, CacheConnection conn, bool byRef) {
      Arguments.Add(new CacheSysListArgument(conn, arg, byRef));
    }

    /// <summary>
    /// Every Get casts the entry at idx to one particular wrapper type. An entry of another type
    /// throws InvalidCastException, and an index past the end throws ArgumentOutOfRangeException
    /// from ArrayList.
    /// </summary>
    public void Get(int idx, out ICacheObject arg) {
      arg = ((CacheObjArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out long? arg) {
      arg = ((CacheIntArgument)Arguments[idx]).Value;
    }

    /// <summary>
    /// The narrowing Get overloads use explicit nullable conversions, so a null long stays null.
    /// Out-of-range values are truncated unless overflow checking is on. For example, with the int?
    /// overload, a stored 4294967297 reads back as 1.
    /// </summary>
    public void Get(int idx, out ulong? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (ulong?)l;
    }

    public void Get(int idx, out int? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (int?)l;
    }

    public void Get(int idx, out uint? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (uint?)l;
    }

    public void Get(int idx, out short? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (short?)l;
    }

    public void Get(int idx, out ushort? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (ushort?)l;
    }

    public void Get(int idx, out byte? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (byte?)l;
    }

    public void Get(int idx, out sbyte? arg) {
      long? l = ((CacheIntArgument)Arguments[idx]).Value;
      arg = (sbyte?)l;
    }

    /// <summary>
    /// Returns the first character of the stored string: "abc" gives 'a'. A null or empty string
    /// gives null.
    /// </summary>
    public void Get(int idx, out char? arg) {
      string str = ((CacheStringArgument)Arguments[idx]).Value;
      arg = (str != null && str.Length > 0) ? (char?)str[0] : (char?)null;
    }

    public void Get(int idx, out double? arg) {
      arg = ((CacheDoubleArgument)Arguments[idx]).Value;
    }

    /// <summary>
    /// Narrowing double to float can lose precision. A double larger than float's range becomes
    /// infinity.
    /// </summary>
    public void Get(int idx, out float? arg) {
      double? d = ((CacheDoubleArgument)Arguments[idx]).Value;
      arg = (float?)d;
    }

    public void Get(int idx, out byte[] arg) {
      arg = ((CacheBinaryArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out string arg) {
      arg = ((CacheStringArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out CacheStatus arg) {
      arg = ((CacheStatusArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out CacheTime arg) {
      arg = ((CacheTimeArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out CacheDate arg) {
      arg = ((CacheDateArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out DateTime? arg) {
      arg = ((CacheTimestampArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out bool? arg) {
      arg = ((CacheBooleanArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out decimal? arg) {
      arg = ((CacheDecimalArgument)Arguments[idx]).Value;
    }

    public void Get(int idx, out CacheSysList arg) {
      arg = ((CacheSysListArgument)Arguments[idx]).Value;
    }
  }


  /// <summary>
  /// Base for all argument wrappers. The type id is fixed when the wrapper is constructed; ByRef is
  /// a public field and can be changed later. PutNext writes the current value to a message, and
  /// GetNext replaces it with a value read from one.
  /// </summary>
  public abstract class CacheArgument {
    private ClientTypeId typeId;

    protected CacheArgument(ClientTypeId typeId, bool byRef) {
      this.typeId = typeId;
      ByRef = byRef;
    }

    public ClientTypeId TypeId {
      get {
        return typeId;
      }
    }

    public bool ByRef;

    internal abstract void PutNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgWriter writer);

    internal abstract void GetNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgReader reader);

    /// <summary>
    /// Rough byte estimate of the serialized form. Each subclass returns a fixed or length-based
    /// figure rather than an exact size.
    /// </summary>
    internal abstract int LikelySerialSize {
      get;
    }

    /// <summary>
    /// Boxes the typed Value so callers can read any argument without knowing its subclass.
    /// </summary>
    public abstract object _Value {
      get;
    }

  }


  /// <summary>
  /// Besides the object, keeps the connection and the client Type. GetNext needs both to turn what
  /// it reads into an object, so the value-less constructors still require them.
  /// </summary>
  public class CacheObjArgument : CacheArgument {
    private CacheConnection myConn;
    private ICacheObject myVal;
    private System.Type myClientType;

    /// <summary>
    /// Leaves myVal null until GetNext fills it.
    /// </summary>
    public CacheObjArgument(CacheConnection conn, System.Type clientType, bool byRef)
      : base(ClientTypeId.tObject, byRef) {
      myClientType = clientType;
      myConn = conn;
    }

    public CacheObjArgument(CacheConnection conn, System.Type clientType)
      : this(conn, clientType, false) {
    }

    public CacheObjArgument(ICacheObject obj, CacheConnection conn, System.Type clientType, bool byRef)
      : base(ClientTypeId.tObject, byRef) {
      myConn = conn;
      myVal = obj;
      myClientType = clientType;
    }

    public CacheObjArgument(ICacheObject obj, CacheConnection conn, System.Type clientType)
      : this(obj, conn, clientType, false) {
    }

    public ICacheObject Value {
      get {
        return myVal;
      }
    }

    public override object _Value {
      get {
        return Value;
      }
    }

    public System.Type ClientType {
      get {
        return myClientType;
      }
    }

    internal override void PutNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgWriter writer) {
      CacheObject.PutNext(writer, myVal);
    }

    internal override void GetNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgReader reader) {
      // Reads with an unknown object type id and tVoid collection id, so only myClientType guides
      // which object is created.
      myVal = CacheObject.GetNext(myConn, reader, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, myClientType);
    }

    /// <summary>
    /// Sized from the class name, for example a 13-character name gives 23. A null object counts as
    /// 3.
    /// </summary>
    internal override int LikelySerialSize {
      get {
        if (myVal != null)
          return myVal.ClassName.Length + 10;
        else
          return 3;
      }
    }
  }


  /// <summary>
  /// Both the double and the double? constructors end up storing a nullable value. The bool-only
  /// constructor stores null.
  /// </summary>
  public class CacheDoubleArgument : CacheArgument {
    private System.Nullable<double> myVal;

    public CacheDoubleArgument(double val, bool byRef)
      : base(ClientTypeId.tDouble, byRef) {
      myVal = (System.Nullable<double>)val;
    }

    public CacheDoubleArgument(double val)
      : this(val, false) {
    }
    public CacheDoubleArgument(System.Nullable<double> val, bool byRef)
      : base(ClientTypeId.tDouble, byRef) {
      myVal = val;
    }

    public CacheDoubleArgument(System.Nullable<double> val)
      : this(val, false) {
    }
    public CacheDoubleArgument(bool byRef)
      : base(ClientTypeId.tDouble, byRef) {
      myVal = (double?)null;
    }

    public CacheDoubleArgument()
      : this(false) {
    }

    public System.Nullable<double> Value {
      get {
        return myVal;
      }
    }

    public override object _Value {
      get {
        return Value;
      }
    }

    internal override void PutNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgWriter writer) {
      writer.PutNext(myVal);
    }

    /// <summary>
    /// Overwrites whatever value was stored before with the value read from the message.
    /// </summary>
    internal override void GetNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgReader reader) {
      reader.GetNext(out myVal);
    }

    internal override int LikelySerialSize {
      get {
        return 10;
      }
    }
  }


  /// <summary>
  /// Stores the array reference it is given; a null array means no value.
  /// </summary>
  public class CacheBinaryArgument : CacheArgument {
    private byte[] myVal;

    public CacheBinaryArgument(byte[] val, bool byRef)
      : base(ClientTypeId.tBinary, byRef) {
      myVal = val;
    }

    public CacheBinaryArgument(byte[] val)
      : this(val, false) {
    }

    public CacheBinaryArgument(bool byRef)
      : base(ClientTypeId.tBinary, byRef) {
      myVal = null;
    }

    public CacheBinaryArgument()
      : this(false) {
    }

    public byte[] Value {
      get {
        return myVal;
      }
    }

    public override object _Value {
      get {
        return Value;
      }
    }

    internal override void PutNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgWriter writer) {
      writer.PutNext(myVal);
    }

    internal override void GetNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgReader reader) {
      reader.GetNext(out myVal);
    }

    /// <summary>
    /// A 100-byte array gives 104, and a null array gives 2.
    /// </summary>
    internal override int LikelySerialSize {
      get {
        if (myVal == null)
          return 2;
        else
          return myVal.Length + 4;
      }
    }
  }

  public class CacheTimestampArgument : CacheArgument {
    private System.Nullable<DateTime> myVal;

    public CacheTimestampArgument(System.DateTime val, bool byRef)
      : base(ClientTypeId.tTimeStamp, byRef) {
      myVal = new System.Nullable<DateTime>(val);
    }

    public CacheTimestampArgument(System.DateTime val)
      : this(val, false) {
    }

    public CacheTimestampArgument(System.Nullable<System.DateTime> val, bool byRef)
      : base(ClientTypeId.tTimeStamp, byRef) {
      myVal = val;
    }

    public CacheTimestampArgument(System.Nullable<System.DateTime> val)
      : this(val, false) {
    }

    /// <summary>
    /// myVal is left at its default, so Value is null until GetNext runs.
    /// </summary>
    public CacheTimestampArgument(bool byRef)
      : base(ClientTypeId.tTimeStamp, byRef) {
    }

    public CacheTimestampArgument()
      : this(false) {
    }

    public System.Nullable<System.DateTime> Value {
      get {
        return myVal;
      }
    }

    public override object _Value {
      get {
        return Value;
      }
    }

    internal override void PutNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgWriter writer) {
      writer.PutNext(myVal);
    }

    internal override void GetNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgReader reader) {
      reader.GetNext(out myVal);
    }

    internal override int LikelySerialSize {
      get {
        return 10;
      }
    }
  }

  /// <summary>
  /// The single-bool constructor sets ByRef, not the value. new CacheBooleanArgument(true) is
  /// therefore an empty by-ref argument; a value needs the two-argument constructors.
  /// </summary>
  public class CacheBooleanArgument : CacheArgument {
    private System.Nullable<bool> myVal;

    public CacheBooleanArgument(bool val, bool byRef)
      : base(ClientTypeId.tBool, byRef) {
      myVal = new System.Nullable<bool>(val);
    }

    public CacheBooleanArgument(System.Nullable<bool> val, bool byRef)
      : base(ClientTypeId.tBool, byRef) {
      myVal = val;
    }

    public CacheBooleanArgument(bool byRef)
      : base(ClientTypeId.tBool, byRef) {
    }

    public CacheBooleanArgument()
      : this(false) {
    }

    public System.Nullable<bool> Value {
      get {
        return myVal;
      }
    }

    public override object _Value {
      get {
        return Value;
      }
    }

    internal override void PutNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgWriter writer) {
      writer.PutNext(myVal);
    }

    internal override void GetNext(InterSystems.Data.CacheClient.ObjBind.IO.MsgReader reader) {
      reader.GetNext(out myVal);
    }

    internal override int LikelySerialSize {
      get {
        return 3;
      }
    }
  }
}
