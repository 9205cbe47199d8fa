using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values of IRIS-defined methods and/or IRIS built-in methods that specify "timestamp" as return type in IRIS methods.
	/// </summary>
	public class IRISTimestampReturnValue : IRISReturnValue
	{
		private DateTime? myVal;
		private long longVal;
		private static readonly DateTime BaseDate = new DateTime(1970, 1, 1);

		/// <summary>
		/// Creates an <c>IRISTimestampReturnValue</c> which will be set with a <c>DateTime?</c> object at runtime
		/// </summary>
		public IRISTimestampReturnValue() : base(ClientTypeId.tTimeStamp)
		{
		}

		internal override void SetValue(object value)
		{
			if (value is DateTime)
				myVal = (DateTime)value;
			else if (value == null)
				myVal = null;
			else if (value is string)
			{
				// Text is decoded by IRISDateTime.Init rather than DateTime.Parse.
				IRISDateTime t = new IRISDateTime();
				t.Init((string)value);
				myVal = t.Value;
			}
			else if (value is long)
			{
				// Stores the raw server long before it is converted.
				this.longVal = (long)value;
				// Same encoding as the timestamp argument: microseconds since 1970-01-01 offset by
				// 2^60. For example, 2^60 + 86400000000 gives 1970-01-02.
				double seconds = (this.longVal - Math.Pow(2, 60)) / 1000000;
				myVal = BaseDate.AddSeconds(seconds);
			}
			else
				throw new ArgumentException("Trying to set IRISTimestampReturnValue with a non-DateTime value.");
		}

		/// <value>Returns an <c>DateTime?</c> struct that represent the fractional time value of an IRIS <c>timestamp.</c>.</value>
		public DateTime? Value => myVal;

		/// <value>Returns the <c>DateTime?</c> value</value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISTimestampArgument;
			if (arg != null)
			{
				// Values whose presence differs never match; two nulls match.
				if (this.myVal.HasValue != arg.Value.HasValue)
					return false;
				if (!this.myVal.HasValue)
					return true;
				else return this.myVal == arg.Value;
			}
			else
				throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISTimestampReturnValue;
			if (temp != null)
			{
				if (this.myVal.HasValue != temp.myVal.HasValue)
					return false;
				if (!this.myVal.HasValue)
					return true;
				else return this.myVal == temp.myVal;
			}
			else
				throw invalidComparisonException;
		}
	}
}
