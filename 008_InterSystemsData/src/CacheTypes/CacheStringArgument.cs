using System;

using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Used to pass string arguments to Cache objects
/// </summary>
public class CacheStringArgument : CacheArgument {
  /// <summary>
  /// Null and the empty string are kept apart here unless CacheADOConnection.IgnoreNull is set;
  /// PutNext and GetNext map between them in that mode.
  /// </summary>
  private string myVal;

/// <summary>
/// Creates an instance of a non-null or possibly null CacheStringArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheStringArgument(string val, bool byRef) : base(ClientTypeId.tString, byRef)
    { myVal = val; }

/// <summary>
/// Creates an instance of a non-null or possibly null CacheStringArgument
/// </summary>
/// <param name="val">The argument value, possibly null</param>
  public CacheStringArgument(string val) : this(val, false) {}

/// <summary>
/// Creates an instance of an uninitialized (null) CacheStringArgument
/// </summary>
/// <param name="byRef">Whether the argument is to be passed by reference
/// (modifications will be passed back)</param>
  public CacheStringArgument(bool byRef) : base(ClientTypeId.tString, byRef)
    { myVal = null; }

/// <summary>
/// Creates an instance of an uninitialized (null) CacheStringArgument
/// </summary>
  public CacheStringArgument() : this(false) {}

/// <summary>
/// The value passed
/// </summary>
  public string Value { get { return myVal; } }

/// <summary>
/// The explicit interface implementation to get the value in CacheArgument
/// </summary>
  override public Object _Value { get { return Value; } }

  // For internal processing
  internal override void PutNext(MsgWriter writer)
    { if( CacheADOConnection.IgnoreNull && myVal != null && myVal.Length == 0 ){
	// With IgnoreNull set, an empty string is sent through the no-argument PutNext rather than as
	// a zero-length string. A null value always takes the else branch.
	writer.PutNext();
      }else{
	writer.PutNext(myVal);
      }
    }

  internal override void GetNext(MsgReader reader)
    {
      reader.GetNext(out myVal);
      // This mirrors PutNext: with IgnoreNull set, a null from the server reaches callers as an
      // empty string, so Value is not null after a read in that mode.
      if(CacheADOConnection.IgnoreNull && myVal == null){
	myVal = "";
      }
    }

  /// <summary>
  /// Example: "abc" gives 3 + 4 = 7, and null gives 2. Only the character count is measured, not
  /// the encoded byte count.
  /// </summary>
  internal override int LikelySerialSize { get { return (myVal == null) ? 2 : myVal.Length + 4; } } // Covers overhead and potentially longer encoding than 1 byte/character
} // class CacheStringArgument

} // namespace InterSystems.Data.CacheTypes
