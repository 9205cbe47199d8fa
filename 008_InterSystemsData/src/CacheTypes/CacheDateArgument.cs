using System;

using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Used to pass date arguments to Cache objects
/// </summary>
public class CacheDateArgument : CacheArgument {
  /// <summary>
  /// How this is written and read depends on the TypeId given to the constructor, tDate or
  /// tTimeStamp according to the parameter docs, so the same CacheDate can travel in either form.
  /// It is null unless a value was given, and the DateTime? constructors leave it null when passed
  /// null.
  /// </summary>
  private CacheDate myVal;

/// <summary>
/// Creates an instance of a non-null or possibly null CacheDateArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheDateArgument(CacheDate val, ClientTypeId typeId, bool byRef) : base(typeId, byRef)
      { myVal = val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheDateArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
  public CacheDateArgument(CacheDate val, ClientTypeId typeId) : this(val, typeId, false) {}

/// <summary>
/// Creates an instance of a non-null or possibly null CacheDateArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheDateArgument(DateTime val, ClientTypeId typeId, bool byRef) : base(typeId, byRef)
      { myVal = val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheDateArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
  public CacheDateArgument(DateTime val, ClientTypeId typeId) : this(val, typeId, false) {}

/// <summary>
/// Creates an instance of a non-null or possibly null CacheDateArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheDateArgument(DateTime? val, ClientTypeId typeId, bool byRef) : base(typeId, byRef)
      { if ( val != null ) myVal = (DateTime)val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheDateArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
  public CacheDateArgument(DateTime? val, ClientTypeId typeId) : this(val, typeId, false) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheDateArgument
/// </summary>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheDateArgument(ClientTypeId typeId, bool byRef) : base(typeId, byRef) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheDateArgument
/// </summary>
/// <param name="typeId">The Client Type Id of the date, tDate or tTimeStamp</param>
  public CacheDateArgument(ClientTypeId typeId) : this(typeId, false) {}

/// <summary>
/// The value passed
/// </summary>
  public CacheDate Value { get { return myVal; } }

/// <summary>
/// The explicit interface implementation to get the value in CacheArgument
/// </summary>
  override public Object _Value { get { return Value; } }

  // For internal processing
  internal override void PutNext(MsgWriter writer)
    { myVal.PutNext(writer, TypeId); }
  /// <summary>
  /// Reads with the same TypeId that PutNext writes with, so a by-reference argument comes back
  /// decoded in the form it was sent in. The result replaces myVal rather than changing the object
  /// the caller passed in.
  /// </summary>
  internal override void GetNext(MsgReader reader)
    { myVal = CacheDate.GetNext(reader, TypeId); }

  /// <summary>
  /// One fixed hint covers both tDate and tTimeStamp and also a null value.
  /// </summary>
  internal override int LikelySerialSize { get { return 10; } }
}

} // namespace InterSystems.Data.CacheTypes
