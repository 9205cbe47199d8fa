using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for user-defined methods and/or IRIS built-in methods that specify "timestamp" as the parameter type or return type.
	/// </summary>
	/// <remarks>No upper limit is imposed on the <c>year</c> value.</remarks>
	public class IRISTimestampArgument : IRISArgument
	{
		private static readonly DateTime BaseDate = new DateTime(1970, 1, 1);
		private DateTime? myVal;

		/// <summary>
		/// Creates an <c>IRISTimestampArgument</c>.
		/// </summary>
		/// <param name="val"><c>System.DateTime</c> value for IRIS <c>timestamp</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISTimestampArgument(DateTime val, bool byRef) : base(ClientTypeId.tTimeStamp, byRef)
		{
			this.myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISTimestampArgument</c>.
		/// </summary>
		/// <param name="val"><c>System.DateTime</c> value for IRIS <c>timestamp</c> argument.</param>
		public IRISTimestampArgument(DateTime val) : this(val, false)
		{
		}

		/// <summary>
		/// Creates an <c>IRISTimestampArgument</c>.
		/// </summary>
		/// <param name="val">IRIS <c>timestamp</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISTimestampArgument(DateTime? val, bool byRef) : base(ClientTypeId.tTimeStamp, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISTimestampArgument</c>.
		/// </summary>
		/// <param name="val">IRIS <c>timestamp</c> argument.</param>
		public IRISTimestampArgument(DateTime? val) : this(val, false)
		{
		}

		/// <summary>
		/// Creates an <c>IRISTimestampArgument</c> with IRIS null value.
		/// </summary>
		/// <param name="byRef">Indicates whether the native InterSystems IRIS timestamp type output argument is passed by reference.</param>
		public IRISTimestampArgument(bool byRef) : base(ClientTypeId.tTimeStamp, byRef)
		{
		}

		/// <summary>
		/// Creates an <c>IRISTimestampArgument</c> with IRIS null value.
		/// </summary>
		public IRISTimestampArgument() : this(false)
		{
		}

		/// <value>Boxed <c>System.DateTime</c> value for IRIS <c>timestamp</c> argument.</value>
		/// <remarks>If the returned value is null, IRIS value is null.</remarks>
		public DateTime? Value => myVal;

		/// <value>Boxed .NET type value for this IRIS runtime value.</value>
		public override object _Value => Value;

		internal override void PutNext(MsgWriter writer)
		{
			writer.PutNext(myVal);
		}

		internal override void GetNext(MsgReader reader)
		{
			reader.GetNext(out myVal);
		}

		internal override int LikelySerialSize => 10;

		/// <summary>
		/// Null is sent as null; otherwise the conversion is done by IRISDateTime.ToServerType.
		/// </summary>
		internal override object ToServerType()
		{
			if (myVal.HasValue)
			{
				return IRISDateTime.ToServerType(myVal.Value);
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// A null value clears the argument; a string is parsed as a date and time; a long is
		/// decoded from its microsecond form. Anything else, or a string that fails to parse,
		/// leaves the current value unchanged.
		/// </summary>
		internal override void SetValue(IRISReference valueHolder)
		{
			object value = valueHolder.value;

			if (value == null)
			{
				myVal = null;
				return;
			}

			// A string value is kept only when DateTime.TryParse accepts it; on failure the method
			// returns without touching myVal.
			string val = value as string;
			if (val != null)
			{
				DateTime result;
				if (DateTime.TryParse(val, out result))
				{
					myVal = result;
					return;
				}
			}
			else if (value is long)
			{
				// The long is microseconds since 1970-01-01 offset by 2^60; for example 2^60 +
				// 1500000 gives 1.5 seconds, so 00:00:01.5 on 1970-01-01.
				double seconds = ((long)value - Math.Pow(2, 60)) / 1000000;
				myVal = BaseDate.AddSeconds(seconds);
			}

			return;
		}
	}
}
