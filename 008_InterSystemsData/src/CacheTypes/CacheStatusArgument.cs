using System;

using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Used to pass status arguments to Cache objects
/// </summary>
public class CacheStatusArgument : CacheArgument {
  /// <summary>
  /// Null means success, as the constructors document, and it is also the state of an uninitialized
  /// argument.
  /// </summary>
  private CacheStatus myVal;
  /// <summary>
  /// Kept so that GetNext can hand the connection to CacheStatus.GetNext when it builds the
  /// returned status; writing does not use it.
  /// </summary>
  private CacheConnection myConn;

/// <summary>
/// Creates an instance of a non-null or possibly null CacheStatusArgument
/// </summary>
/// <param name="conn">The CacheConnection on which to construct the argument</param>
/// <param name="val">The argument value, possibly null, pass null to specify success</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheStatusArgument(CacheConnection conn, CacheStatus val, bool byRef) : base(ClientTypeId.tStatus, byRef)
      { myConn = conn; myVal = val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheStatusArgument
/// </summary>
/// <param name="conn">The CacheConnection on which to construct the argument</param>
/// <param name="val">The argument value, possibly null, pass null to specify success</param>
  public CacheStatusArgument(CacheConnection conn, CacheStatus val) : this(conn, val, false) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheStatusArgument
/// </summary>
/// <param name="conn">The CacheConnection on which to construct the argument</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheStatusArgument(CacheConnection conn, bool byRef) : base(ClientTypeId.tStatus, byRef)
      { myConn = conn; myVal = null; }

/// <summary>
/// Creates an instance of an uninitialized (null) CacheStatusArgument
/// </summary>
/// <param name="conn">The CacheConnection on which to construct the argument</param>
  public CacheStatusArgument(CacheConnection conn) : this(conn, false) {}

/// <summary>
/// The value passed
/// </summary>
  public CacheStatus Value { get { return myVal; } }

/// <summary>
/// The explicit interface implementation to get the value in CacheArgument
/// </summary>
  override public Object _Value { get { return Value; } }

  // For internal processing
  internal override void PutNext(MsgWriter writer)
      { CacheStatus.PutNext(writer, myVal); }
  /// <summary>
  /// Replaces the field with a status built on myConn rather than updating the existing object, so
  /// a CacheStatus the caller passed in is no longer what Value returns after a by-reference call.
  /// </summary>
  internal override void GetNext(MsgReader reader)
      { myVal = CacheStatus.GetNext(myConn, reader); }

  /// <summary>
  /// Example: a status whose BinaryData holds 20 bytes gives 24; a null status, or one with no
  /// binary data, gives 2.
  /// </summary>
  internal override int LikelySerialSize { get { return (myVal != null && myVal.BinaryData != null) ? myVal.BinaryData.Length + 4 : 2; } } // Covers overhead and potentially longer encoding than 1 byte/character
} // class CacheStatusArgument

} // namespace InterSystems.Data.CacheTypes
