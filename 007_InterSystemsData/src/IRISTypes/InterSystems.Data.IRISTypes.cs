/*
 * Typed list wrappers over a server-side collection, each built on IRISListOfDT and fixed to one
 * client type id passed to the base constructor. The time, date and MV-date lists override
 * GetMissingData and the indexer so that empty local slots are filled by fetching from the server
 * collection; the other lists only choose the element type and type id. Every override calls Sync
 * before it touches clientColn or srvColn.
 */
namespace InterSystems.Data.IRISTypes
{
	using System;
	using System.Collections.Generic;
	using System.Runtime.CompilerServices;
	using InterSystems.Data.IRISClient;

	public class IRISListOfTimes: IRISListOfDT<IRISTime>
	{
		internal IRISListOfTimes():
			base(ClientTypeId.tTime)
		{
		}
		/// <summary>
		/// Fills each local slot whose value IsNull from the server. If the local count differs
		/// from the server count, the local list is first rebuilt at the server's length, so the
		/// loop then checks every slot. For example, 3 local entries against 5 on the server gives
		/// a new list of 5.
		/// </summary>
		internal override void GetMissingData()
		{
			this.Sync();
			int actualCount = this.srvColn.CountAsInt();
			if (this.clientColn.Count != actualCount)
				this.clientColn = new List<IRISTime>(new IRISTime[actualCount]);
			for(int i = 0; i < actualCount; ++i)
			{
				if(this.clientColn[i].IsNull)
					this.clientColn[i] = (IRISTime)this.srvColn.GetAt(i, typeId);
			}
		}
		override public IRISTime this[int index]
		{
			get
			{
				this.Sync();
				// Fetches lazily only when the cached entry is null and the connection is open;
				// otherwise the cached value is returned as is, null included.
				if (this.clientColn[index].IsNull && this.Connection.State == System.Data.ConnectionState.Open)
				{
					Object o = this.srvColn.GetAt(index, typeId);
					this.clientColn[index] = (IRISTime)o;
				}
				return this.clientColn[index];
			}
			set
			{
				// Writes go through the base indexer unchanged.
				base[index] = value;
			}
		}
	}

	public class IRISListOfDates: IRISListOfDT<IRISDate>
	{
		internal IRISListOfDates():
			base(ClientTypeId.tDate)
		{
		}
		internal override void GetMissingData()
		{
			this.Sync();
			int actualCount = this.srvColn.CountAsInt();
			if (this.clientColn.Count != actualCount)
				this.clientColn = new List<IRISDate>(new IRISDate[actualCount]);
			for (int i = 0; i < actualCount; ++i)
			{
				if (this.clientColn[i].IsNull)
					this.clientColn[i] = (IRISDate)srvColn.GetAt(i, typeId);
			}
		}
		override public IRISDate this[int index]
		{
			get
			{
				this.Sync();
				if (this.clientColn[index].IsNull && this.Connection.State == System.Data.ConnectionState.Open)
				{
					Object o = this.srvColn.GetAt(index, typeId);
					this.clientColn[index] = (IRISDate)o;
				}
				return this.clientColn[index];
			}
			set
			{
				base[index] = value;
			}
		}
	}

	public class IRISListOfMVDates: IRISListOfDT<IRISDate>
	{
		internal IRISListOfMVDates():
			base(ClientTypeId.tMVDate)
		{
		}
		/// <summary>
		/// Same fill as the date list, but uses the MV date type id.
		/// </summary>
		internal override void GetMissingData()
		{
			this.Sync();
			int actualCount = this.srvColn.CountAsInt();
			if (this.clientColn.Count != actualCount)
				this.clientColn = new List<IRISDate>(new IRISDate[actualCount]);
			for (int i = 0; i < actualCount; ++i)
			{
				if (this.clientColn[i].IsNull)
					this.clientColn[i] = (IRISDate)srvColn.GetAt(i, typeId);
			}
		}
		override public IRISDate this[int index]
		{
			get
			{
				this.Sync();
				if (this.clientColn[index].IsNull && this.Connection.State == System.Data.ConnectionState.Open)
				{
					Object o = this.srvColn.GetAt(index, typeId);
					this.clientColn[index] = (IRISDate)o;
				}
				return this.clientColn[index];
			}
			set
			{
				base[index] = value;
			}
		}
	}

	/// <summary>
	/// Reads and fetching for this and the following lists come from the base class.
	/// </summary>
	public class IRISListOfDateTimes: IRISListOfDT<Nullable<DateTime>>
	{
		internal IRISListOfDateTimes():
			base(ClientTypeId.tTimeStamp)
		{
		}
	}

	public class IRISListOfBooleans: IRISListOfDT<Nullable<bool>>
	{
		internal IRISListOfBooleans():
			base(ClientTypeId.tBool)
		{
		}
	}

	public class IRISListOfCurrency: IRISListOfDT<Nullable<decimal>>
	{
		internal IRISListOfCurrency():
			base(ClientTypeId.tCurrency)
		{
		}
	}

	/// <summary>
	/// Shares its element type with the currency list; only the type id tells them apart.
	/// </summary>
	public class IRISListOfDecimals: IRISListOfDT<Nullable<decimal>>
	{
		internal IRISListOfDecimals() :
			base(ClientTypeId.tDecimal)
		{
		}
	}

	public class IRISListOfSysLists: IRISListOfDT<IRISSysList>
	{
		internal IRISListOfSysLists():
			base(ClientTypeId.tList)
		{
		}
	}
}
