/*
 * Provider-specific exception factories that extend ADP and reuse its Argument and
 * InvalidOperation helpers, looking up messages in Res under a culture rebuilt from the current
 * culture's LCID.
 */
using System;
using System.Data;
using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient {
  internal sealed class ODC : InterSystems.Data.CacheClient.Common.ADP {

    internal ODC() : base() {
    }
	internal static Exception CantSetPropertyOnOpenConnection()		 { return InvalidOperation(Res.GetString(ODC.GetCultureInfo(),  "Cache_CantSetPropertyOnOpenConnection")); }
	/// <summary>
	/// 1024 is passed to the resource as the message argument.
	/// </summary>
	internal static Exception ConnectionStringTooLong()				 { return Argument(Res.GetString(ODC.GetCultureInfo(), "CacheConnection_ConnectionStringTooLong", 1024)); }
	/// <summary>
	/// A new CultureInfo is built from the LCID on each call.
	/// </summary>
	private static System.Globalization.CultureInfo GetCultureInfo()	 { int lcid = System.Globalization.CultureInfo.CurrentCulture.LCID;      return new System.Globalization.CultureInfo(lcid);}
	internal static Exception NegativeArgument()						 { return Argument(Res.GetString(ODC.GetCultureInfo(),  "Cache_NegativeArgument")); }
	internal static Exception NotInTransaction()						 { return InvalidOperation(Res.GetString(ODC.GetCultureInfo(), "Cache_NotInTransaction")); }
  internal static Exception UnknownSQLType(SQL_TYPE sqltype) { return Argument(Res.GetString(ODC.GetCultureInfo(), "Cache_UnknownSQLType", sqltype.ToString()));}
  }
}
