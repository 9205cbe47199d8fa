/*
 * Writes and removes keyed elements of a server-side collection over a Cache connection, and
 * defines typed array classes that each pair a value type with a client type id. SetAt and
 * RemoveAt both lock the connection and take its method signature. They fill it with arguments and
 * run the named server method. Whether or not that call fails, they then clear the signature and
 * post-process.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;


namespace InterSystems.Data.CacheTypes
{
	public abstract class CacheArrayImpl : CacheCollection
	{
		internal CacheArrayImpl()
		{
		}


		internal CacheArrayImpl(CacheConnection conn, string srvClassName) : base(conn, srvClassName)
		{
		}


		internal void SetAt(string key, object val, System.Type typeArg, ClientTypeId typeId)
		{
			AssertIsConnected();
			// Locking conn keeps other threads from using the connection's signature while this
			// call fills and runs it.
			lock(conn)
			{
				CacheMethodSignature sig = conn.GetMtdSignature();
				string methodName = "SetAt";

				try
				{
					sig.internalCall = true;
					sig.SetReturnType(conn, ClientTypeId.tStatus);
					// The value is added before the key, so the server method receives its
					// arguments in the order (value, key).
					sig.Add(val, conn, typeArg, typeId, false);
					sig.Add(key, false);
					conn.RunMethod(this, methodName, sig);
					CacheStatus status = ((CacheStatusReturnValue) sig.ReturnValue).Value;
					if (!status.IsOK)
						throw new CacheObjException(status.Message);
				}
				finally
				{
					// Clearing in finally leaves the signature empty for the next call even when
					// RunMethod throws.
					sig.Clear();
					conn.PostProcessing();
				}
			}
		}


		internal void RemoveAt(string key)
		{
			AssertIsConnected();
			lock(conn)
			{
				CacheMethodSignature sig = conn.GetMtdSignature();

				try
				{
					sig.internalCall = true;
					// Unlike SetAt, no status is returned or checked here.
					sig.SetReturnType(conn, ClientTypeId.tVoid);
					sig.Add(key, false);
					conn.RunMethod(this, "RemoveAt", sig);
				}
				finally
				{
					sig.Clear();
					conn.PostProcessing();
				}
			}
		}
	}




	public class CacheArrayOfDates : CacheArrayOfDT<CacheDate>
	{
		internal CacheArrayOfDates() : base(ClientTypeId.tDate)
		{
		}
	}


	/// <summary>
	/// Holds the same CacheDate values as CacheArrayOfDates and differs only in the type id passed
	/// to the base.
	/// </summary>
	public class CacheArrayOfMVDates : CacheArrayOfDT<CacheDate>
	{
		internal CacheArrayOfMVDates() : base(ClientTypeId.tMVDate)
		{
		}
	}


	public class CacheArrayOfDateTimes : CacheArrayOfDT<DateTime?>
	{
		internal CacheArrayOfDateTimes() : base(ClientTypeId.tTimeStamp)
		{
		}
	}


	public class CacheArrayOfBooleans : CacheArrayOfDT<bool?>
	{
		internal CacheArrayOfBooleans() : base(ClientTypeId.tBool)
		{
		}
	}


	public class CacheArrayOfCurrency : CacheArrayOfDT<decimal?>
	{
		internal CacheArrayOfCurrency() : base(ClientTypeId.tCurrency)
		{
		}
	}


	/// <summary>
	/// Shares decimal? with CacheArrayOfCurrency and differs only in its type id.
	/// </summary>
	public class CacheArrayOfDecimals : CacheArrayOfDT<decimal?>
	{
		internal CacheArrayOfDecimals() : base(ClientTypeId.tDecimal)
		{
		}
	}


	public class CacheArrayOfSysLists : CacheArrayOfDT<CacheSysList>
	{
		internal CacheArrayOfSysLists() : base(ClientTypeId.tList)
		{
		}
	}
}
