using System;

using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Used to pass integer arguments to Cache objects
/// </summary>
public class CacheIntArgument : CacheArgument {
  /// <summary>
  /// Stays null until a constructor is given a value. The Nullable constructors leave it null when
  /// passed null, so Value and _Value report null rather than zero.
  /// </summary>
  private long? myVal; // null indicates null value (not initialized flag)

/// <summary>
/// Creates an instance of a non-null CacheIntArgument
/// </summary>
/// <param name="val">The argument value</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheIntArgument(long val, bool byRef) : base(ClientTypeId.tInt, byRef)
     { myVal = new Nullable<long>(val); }

/// <summary>
/// Creates an instance of a non-null CacheIntArgument
/// </summary>
/// <param name="val">The argument value</param>
  public CacheIntArgument(long val) : this(val, false) {}

/// <summary>
/// Creates an instance of a non-null or possibly null CacheIntArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheIntArgument(Nullable<long> val, bool byRef) : base(ClientTypeId.tInt, byRef)
    { if (val != null) myVal = val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheIntArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
  public CacheIntArgument(Nullable<long> val) : this(val, false) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheIntArgument
/// </summary>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheIntArgument(bool byRef) : base(ClientTypeId.tInt, byRef)
    { myVal = null; }

/// <summary>
/// Creates an instance of an uninitialized (null) CacheIntArgument
/// </summary>
  public CacheIntArgument() : this(false) {}

/// <summary>
/// The value passed
/// </summary>
  public Nullable<long> Value { get { return myVal; } }

/// <summary>
/// The explicit interface implementation to get the value in CacheArgument
/// </summary>
  override public Object _Value { get { return Value; } }

  // For internal processing
  internal override void PutNext(MsgWriter writer)
    { writer.PutNext(myVal); }
  /// <summary>
  /// Overwrites the stored value with what the server sends back, which is how a by-reference
  /// change reaches Value. Since the field is nullable, the read can also leave it null.
  /// </summary>
  internal override void GetNext(MsgReader reader)
    { reader.GetNext(out myVal); }

  /// <summary>
  /// The same fixed hint is used for every value, including null.
  /// </summary>
  internal override int LikelySerialSize { get { return 10; } } // Longer than needed, to be safe
} // class CacheIntArgument

} // namespace InterSystems.Data.CacheTypes
