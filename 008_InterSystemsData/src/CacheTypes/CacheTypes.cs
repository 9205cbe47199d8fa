/*
 * These classes wrap typed values that travel between the client and a server through MsgWriter
 * and MsgReader. The two argument classes hold a nullable decimal tagged with the currency or
 * decimal type id: PutNext writes it out and GetNext overwrites it with what the reader returns.
 * Each return-value class is tagged with a ClientTypeId at construction, fills its value from a
 * MsgReader in GetNext, and exposes it typed through Value and boxed through _Value.
 * EqualsToArgument and EqualsToReturnValue compare only against the matching argument or
 * return-value class. Any other class makes them throw the one shared invalidComparisonException
 * instance.
 */
namespace InterSystems.Data.CacheTypes
{
	using System;
	using InterSystems.Data.CacheClient;
	using InterSystems.Data.CacheClient.ObjBind.Interop;
	using InterSystems.Data.CacheClient.ObjBind.IO;


	/// <summary>
	/// Carries a nullable decimal tagged tCurrency; the held value is what PutNext sends and what
	/// GetNext replaces.
	/// </summary>
	public class CacheCurrencyArgument : CacheArgument
	{
		public CacheCurrencyArgument( decimal val, bool byRef ) : base( ClientTypeId.tCurrency, byRef )
		{
			myVal = val;
		}
		
		/// <summary>
		/// The nullable overload lets a null currency value be passed as the argument.
		/// </summary>
		public CacheCurrencyArgument( decimal? val, bool byRef ) : base( ClientTypeId.tCurrency, byRef )
		{
			myVal = val;
		}

		/// <summary>
		/// Leaves myVal null, so Value stays null until GetNext reads a value into it.
		/// </summary>
		public CacheCurrencyArgument( bool byRef ) : base( ClientTypeId.tCurrency, byRef )
		{
		}
		
		/// <summary>
		/// Defaults byRef to false.
		/// </summary>
		public CacheCurrencyArgument() : this(false)
		{
		}

		private decimal? myVal;
		public decimal? Value
		{
			get { return myVal; }
		}

		public override Object _Value
		{
			get { return Value; }
		}

		internal override void PutNext( MsgWriter writer )
		{
			writer.PutNext( myVal );
		}

		/// <summary>
		/// Overwrites whatever was held before, so Value afterwards reflects what the reader
		/// returned.
		/// </summary>
		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext( out myVal );
		}

		/// <summary>
		/// A fixed 10 whatever the held value, null included.
		/// </summary>
		internal override int LikelySerialSize
		{
			get { return 10; }
		}
	}

	/// <summary>
	/// Same shape as CacheCurrencyArgument; only the tDecimal type id passed to the base differs,
	/// and both write through the same decimal? writer overload.
	/// </summary>
	public class CacheDecimalArgument : CacheArgument
	{
		public CacheDecimalArgument(decimal val, bool byRef) : base(ClientTypeId.tDecimal, byRef)
		{
			myVal = val;
		}

		public CacheDecimalArgument(decimal? val, bool byRef) : base(ClientTypeId.tDecimal, byRef)
		{
			myVal = val;
		}

		public CacheDecimalArgument(bool byRef) : base(ClientTypeId.tDecimal, byRef)
		{
		}

		public CacheDecimalArgument() : this(false)
		{
		}

		private decimal? myVal;
		public decimal? Value
		{
			get { return myVal; }
		}

		public override Object _Value
		{
			get { return Value; }
		}

		internal override void PutNext(MsgWriter writer)
		{
			writer.PutNext(myVal);
		}

		internal override void GetNext(MsgReader reader)
		{
			reader.GetNext(out myVal);
		}

		internal override int LikelySerialSize
		{
			get { return 10; }
		}
	}

	/// <summary>
	/// Every subclass must be filled by GetNext before Value or the comparison methods report
	/// anything but the unset value.
	/// </summary>
	public abstract class CacheReturnValue
	{
		internal abstract void GetNext( MsgReader reader );

		internal abstract bool EqualsToArgument(CacheArgument arg);
		internal abstract bool EqualsToReturnValue(CacheReturnValue val);

		private ClientTypeId typeId;
		protected CacheReturnValue( ClientTypeId typeId )
		{
			this.typeId = typeId;
		}

		public ClientTypeId TypeId
		{
			get { return typeId; }
		}

		public abstract Object _Value
		{
			get;
		}

		/// <summary>
		/// One static instance is thrown by every subclass when the other side of a comparison is
		/// not its matching type.
		/// </summary>
		protected internal static CacheObjException invalidComparisonException = new CacheObjException("Comparison of different types between CacheReturnValue and CacheArgument");
	}

	public class CacheObjReturnValue : CacheReturnValue
	{
		CacheConnection conn;
		/// <summary>
		/// Used when the client type is known; objTypeId is set to tUnknown and colnTypeId keeps
		/// its default.
		/// </summary>
		public CacheObjReturnValue( CacheConnection conn, Type clientType ) : base( ClientTypeId.tObject )
		{
			this.conn = conn;
			this.clientType = clientType;
			objTypeId = ClientObjTypeId.tUnknown; 
		}

		/// <summary>
		/// Used when the object and collection type ids are known; clientType stays null here.
		/// </summary>
		public CacheObjReturnValue( CacheConnection conn, ClientObjTypeId objTypeId, ClientTypeId colnTypeId ) : base( ClientTypeId.tObject )
		{
			this.conn = conn;
			this.objTypeId = objTypeId;
			this.colnTypeId = colnTypeId;
		}

		/// <summary>
		/// Delegates decoding entirely to CacheObject.GetNext, handing over the connection and all
		/// three type hints.
		/// </summary>
		internal override void GetNext( MsgReader reader )
		{
			this.myVal = CacheObject.GetNext( conn, reader, objTypeId, colnTypeId, this.clientType );
		}

		/// <summary>
		/// Returns false without touching myVal when the connection does not report the oref as
		/// swizzled. Otherwise myVal takes the proxy from AddProxyObj, and the method returns true
		/// only if that proxy is non-null.
		/// </summary>
		internal bool GetSwizzled( Int64 oref, String srvClassName )
		{
			if (!conn.IsSwizzled(oref))
				return false;

			myVal = conn.AddProxyObj( oref, srvClassName, objTypeId, colnTypeId, clientType );

			return (myVal != null);
		}

		ICacheObject myVal;
		public ICacheObject Value
		{
			get { return myVal; }
		}

		public override Object _Value
		{
			get { return Value; }
		}

		ClientObjTypeId objTypeId;
		ClientTypeId colnTypeId;

		Type clientType;
		public Type ClientType
		{
			get { return clientType; }
		}

		internal void MakeNull()
		{
			myVal = null;
		}
		/// <summary>
		/// Compares the held object with the argument's Value using ==, with no member-by-member
		/// comparison.
		/// </summary>
		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheObjArgument)
			{
				CacheObjArgument arg = (CacheObjArgument) obj;
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			// A null return value counts as equal only when this one holds nothing.
			if (val == null) return (this.myVal == null);
			if (val is CacheObjReturnValue)
			{
				CacheObjReturnValue rval = (CacheObjReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}

	public class CacheIntReturnValue : CacheReturnValue
	{
		public CacheIntReturnValue() : base(ClientTypeId.tInt)
		{
		}

		long? myVal;

		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext(out myVal);
		}

		public long? Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		/// <summary>
		/// Lifted equality on long?: null equals null, null never equals a number, and 5 equals 5.
		/// </summary>
		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheIntArgument)
			{
				CacheIntArgument arg = (CacheIntArgument) obj;
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null) return (this.myVal == null);
			if (val is CacheIntReturnValue)
			{
				CacheIntReturnValue rval = (CacheIntReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}

	public class CacheDoubleReturnValue : CacheReturnValue
	{
		public CacheDoubleReturnValue() : base(ClientTypeId.tDouble)
		{
		}
		private double? myVal;

		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext(out myVal);
		}

		public double? Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		/// <summary>
		/// Lifted == on double? follows IEEE rules, so two NaN values compare unequal even though
		/// both are set.
		/// </summary>
		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheDoubleArgument)
			{
				CacheDoubleArgument arg = (CacheDoubleArgument) obj;
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null) return (this.myVal == null);
			if (val is CacheDoubleReturnValue)
			{
				CacheDoubleReturnValue rval = (CacheDoubleReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}

	public class CacheBinaryReturnValue : CacheReturnValue
	{
		public CacheBinaryReturnValue() : base(ClientTypeId.tBinary)
		{
		}

		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext( out myVal );
		}
		
		Byte[] myVal;
		public Byte[] Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		/// <summary>
		/// Callers rule out a null a before calling. A null b or a length mismatch fails at once,
		/// then bytes are compared in order: {1,2} against {1,3} returns false at index 1.
		/// </summary>
		private static bool SameBytes(Byte[] a, Byte[] b)
		{
			if (b == null || a.Length != b.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i])
					return false;
			return true;
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheBinaryArgument)
			{
				CacheBinaryArgument arg = (CacheBinaryArgument) obj;
				// A null array matches only a null argument value, never an empty array.
				if (myVal == null)
					return (arg.Value == null);
				return SameBytes(myVal, arg.Value);
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null)
				return (myVal == null);
			if (val is CacheBinaryReturnValue)
			{
				CacheBinaryReturnValue rval = (CacheBinaryReturnValue)val;
				if (myVal == null)
					return (rval.myVal == null);
				return SameBytes(myVal, rval.myVal);
			}
			throw invalidComparisonException;
		}
	}

	public class CacheStringReturnValue : CacheReturnValue
	{
		public CacheStringReturnValue() : base(ClientTypeId.tString)
		{
		}

		/// <summary>
		/// When CacheADOConnection.IgnoreNull is set, a null read from the stream becomes "", so
		/// Value then never returns null after GetNext.
		/// </summary>
		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext( out myVal );
			if (CacheADOConnection.IgnoreNull && myVal == null)
				myVal = "";
		}
		
		private String myVal;
		public String Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheStringArgument)
			{
				CacheStringArgument arg = (CacheStringArgument) obj;
				// String == compares contents ordinally, and two nulls are equal.
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null)
				return (myVal == null);
			if (val is CacheStringReturnValue)
			{
				CacheStringReturnValue rval = (CacheStringReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}
		
	public class CacheStatusReturnValue : CacheReturnValue
	{
		private CacheConnection myConn;

        /// <summary>
        /// myVal is null until GetNext runs.
        /// </summary>
        public CacheStatusReturnValue(CacheConnection conn) : base(ClientTypeId.tStatus)
		{
			myConn = conn;
			myVal = null;
		}
		
		internal override void GetNext( MsgReader reader )
		{
			myVal = CacheStatus.GetNext(myConn, reader);
		}
		
		CacheStatus myVal;

		/// <summary>
		/// When CacheStatus.ThrowExceptionOnError is set and the status is not OK, reading Value
		/// (or _Value) throws through ThrowException instead of returning the status.
		/// </summary>
		public CacheStatus Value
		{
			get
			{
				if (CacheStatus.ThrowExceptionOnError && !myVal.IsOK)
					myVal.ThrowException();
				return myVal;
			}
		}
		
		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheStatusArgument)
			{
				CacheStatusArgument arg = (CacheStatusArgument) obj;
				// A missing status and a status without BinaryData are treated alike, so either
				// one matches either one on the other side. Otherwise both BinaryData values must
				// be present and Equals must hold.
				if (myVal == null || myVal.BinaryData == null)
					return (arg.Value == null || arg.Value.BinaryData == null);
				return arg.Value != null && myVal.BinaryData.Equals(arg.Value.BinaryData);
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null)
				return (myVal == null);
			if (val is CacheStatusReturnValue)
			{
				CacheStatusReturnValue rval = (CacheStatusReturnValue)val;
				// Same null handling as EqualsToArgument, applied to another status return value.
				if (myVal == null || myVal.BinaryData == null)
					return (rval.myVal == null || rval.myVal.BinaryData == null);
				return rval.myVal != null && myVal.BinaryData.Equals(rval.myVal.BinaryData);
			}
			throw invalidComparisonException;
		}
	}

	public class CacheTimeReturnValue : CacheReturnValue
	{
		public CacheTimeReturnValue() : base(ClientTypeId.tTime)
		{
		}

		internal override void GetNext( MsgReader reader )
		{
			// CacheTime.GetNext builds the value from the reader; no connection is needed here.
			myVal = CacheTime.GetNext( reader );
		}

		CacheTime myVal;
		public CacheTime Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheTimeArgument)
			{
				CacheTimeArgument arg = (CacheTimeArgument) obj;
				return myVal.Equals(arg.Value);
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			// A null return value matches only when this value reports no HasValue.
			if (val == null) return !myVal.HasValue;
			if (val is CacheTimeReturnValue)
			{
				CacheTimeReturnValue rval = (CacheTimeReturnValue)val;
				return myVal.Equals(rval.myVal);
			}
			throw invalidComparisonException;
		}
	}

	public class CacheDateReturnValue : CacheReturnValue
	{
		/// <summary>
		/// The caller chooses the type id, which GetNext passes on to CacheDate.GetNext to pick the
		/// decoding.
		/// </summary>
		public CacheDateReturnValue(ClientTypeId typeId) : base(typeId)
		{
		}

		internal override void GetNext( MsgReader reader )
		{
			myVal = CacheDate.GetNext( reader, TypeId );
		}

		CacheDate myVal;
		public CacheDate Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheDateArgument)
			{
				CacheDateArgument arg = (CacheDateArgument) obj;
				return myVal.Equals(arg.Value);
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null) return !myVal.HasValue;
			if (val is CacheDateReturnValue)
			{
				CacheDateReturnValue rval = (CacheDateReturnValue)val;
				return myVal.Equals(rval.myVal);
			}
			throw invalidComparisonException;
		}
	}

	public class CacheTimestampReturnValue : CacheReturnValue
	{
		public CacheTimestampReturnValue() : base(ClientTypeId.tTimeStamp)
		{
		}

		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext( out myVal );
		}
		
		DateTime? myVal;
		public DateTime? Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheTimestampArgument)
			{
				CacheTimestampArgument arg = (CacheTimestampArgument) obj;
				// If either side is null they match only when both are. Otherwise DateTime.Equals
				// compares ticks, so two timestamps that differ only in Kind still match.
				if (myVal == null || arg.Value == null)
					return (myVal == arg.Value);
				return ((DateTime)myVal).Equals((DateTime)arg.Value);
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null) return (myVal == null);
			if (val is CacheTimestampReturnValue)
			{
				CacheTimestampReturnValue rval = (CacheTimestampReturnValue)val;
				// Same rule as EqualsToArgument, applied to another timestamp return value.
				if (myVal == null || rval.myVal == null)
					return (myVal == rval.myVal);
				return ((DateTime)myVal).Equals((DateTime)rval.myVal);
			}
			throw invalidComparisonException;
		}
	}

	public class CacheBooleanReturnValue : CacheReturnValue
	{
		public CacheBooleanReturnValue() : base(ClientTypeId.tBool)
		{
		}

		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext( out myVal );
		}

		bool? myVal;
		public bool? Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get{ return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheBooleanArgument)
			{
				CacheBooleanArgument arg = (CacheBooleanArgument) obj;
				// Lifted bool? equality: null matches only null, and true never matches false.
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null) return (this.myVal == null);
			if (val is CacheBooleanReturnValue)
			{
				CacheBooleanReturnValue rval = (CacheBooleanReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}

	/// <summary>
	/// Pairs only with CacheCurrencyArgument. Comparing it with a CacheDecimalArgument throws, even
	/// though both hold decimal? values.
	/// </summary>
	public class CacheCurrencyReturnValue : CacheReturnValue
	{
		public CacheCurrencyReturnValue() : base(ClientTypeId.tCurrency)
		{
		}

		decimal? myVal;

		internal override void GetNext( MsgReader reader )
		{
			reader.GetNext(out myVal);
		}

		public decimal? Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(CacheArgument obj)
		{
			if (obj is CacheCurrencyArgument)
			{
				CacheCurrencyArgument arg = (CacheCurrencyArgument) obj;
				// Lifted decimal? equality compares numeric value, so 1.0m equals 1.00m despite
				// the differing scale.
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(CacheReturnValue val)
		{
			if (val == null) return (this.myVal == null);
			if (val is CacheCurrencyReturnValue)
			{
				CacheCurrencyReturnValue rval = (CacheCurrencyReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}


}
