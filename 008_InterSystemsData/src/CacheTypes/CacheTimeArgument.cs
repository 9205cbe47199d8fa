using System;

using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;
namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Used to pass time arguments to Cache objects
/// </summary>
public class CacheTimeArgument : CacheArgument {
  /// <summary>
  /// Null unless a value was given. The DateTime constructors depend on a conversion from DateTime
  /// to CacheTime, and the DateTime? constructors leave this null when passed null.
  /// </summary>
  private CacheTime myVal;

/// <summary>
/// Creates an instance of a non-null or possibly null CacheTimeArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheTimeArgument(CacheTime val, bool byRef) : base(ClientTypeId.tTime, byRef)
      { myVal = val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheTimeArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
  public CacheTimeArgument(CacheTime val) : this(val, false) {}

/// <summary>
/// Creates an instance of a non-null CacheTimeArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheTimeArgument(DateTime val, bool byRef) : base(ClientTypeId.tTime, byRef)
      { myVal = val; }

/// <summary>
/// Creates an instance of a non-null CacheTimeArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
  public CacheTimeArgument(DateTime val) : this(val, false) {}

/// <summary>
/// Creates an instance of a non-null or possibly null CacheTimeArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheTimeArgument(DateTime? val, bool byRef) : base(ClientTypeId.tTime, byRef)
      { if ( val != null ) myVal = (DateTime)val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheTimeArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
  public CacheTimeArgument(DateTime? val) : this(val, false) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheTimeArgument
/// </summary>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheTimeArgument(bool byRef) : base(ClientTypeId.tTime, byRef) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheTimeArgument
/// </summary>
  public CacheTimeArgument() : this(false) {}

/// <summary>
/// The value passed
/// </summary>
  public CacheTime Value { get { return myVal; } }

/// <summary>
/// The explicit interface implementation to get the value in CacheArgument
/// </summary>
  override public Object _Value { get { return Value; } }

  // For internal processing
  internal override void PutNext(MsgWriter writer)
      { myVal.PutNext(writer); }
  /// <summary>
  /// Replaces myVal with the value read from the server, so a by-reference result arrives as a new
  /// CacheTime object rather than as a change to the one the caller supplied. Callers holding the
  /// old object must read Value again.
  /// </summary>
  internal override void GetNext(MsgReader reader)
      { myVal = CacheTime.GetNext(reader); }

  /// <summary>
  /// A fixed hint that does not depend on the value, including when it is null.
  /// </summary>
  internal override int LikelySerialSize { get { return 7; } }
} // class CacheTimeArgument

} // namespace InterSystems.Data.CacheTypes
