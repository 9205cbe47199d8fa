/*
 * Adds Cache-specific exception builders on top of ADP, each looking up its message for the
 * current culture and wrapping it through the inherited Argument or InvalidOperation helpers.
 */
using System;
using System.Globalization;
using System.Data;

namespace InterSystems.Data.CacheClient
{
	using InterSystems.Data.CacheClient.Common;
	/// <summary>
	/// A collection of exception generation routines
	/// </summary>
	internal sealed class ODC : ADP
	{
		internal ODC()
		{
		}

		internal static Exception CantSetPropertyOnOpenConnection()
		{
			return InvalidOperation(
				Res.GetString(GetCultureInfo(), "Cache_CantSetPropertyOnOpenConnection"));
		}

		internal static Exception ConnectionStringTooLong()
		{
			// The value 1024 fills the message's placeholder.
			object[] args = new object[] { 1024 };
			return Argument(
				Res.GetString(GetCultureInfo(), "CacheConnection_ConnectionStringTooLong", args));
		}

		private static CultureInfo GetCultureInfo()
		{
            int lcid = CultureInfo.CurrentCulture.LCID;
            // A new CultureInfo is made from the current culture's LCID on every call and passed
            // to the resource lookup.
            CultureInfo currentculture = new CultureInfo(lcid);
            return currentculture;
        }

		internal static Exception NegativeArgument()
		{
			return Argument(
				Res.GetString(GetCultureInfo(), "Cache_NegativeArgument"));
		}


		internal static Exception NotInTransaction()
		{
			return InvalidOperation(
				Res.GetString(GetCultureInfo(), "Cache_NotInTransaction"));
		}

		internal static Exception UnknownSQLType(SQL_TYPE sqltype)
		{
			// The enum value's name fills the message.
			object[] args = new object[1] { sqltype.ToString() };
			return Argument(
				Res.GetString(GetCultureInfo(), "Cache_UnknownSQLType", args));
		}
	}
}
