using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for user-defined methods and/or IRIS built-in methods that specify "decimal" as the parameter type or return type in IRIS.
	/// </summary>
	public class IRISDecimalArgument : IRISArgument
	{
		private decimal? myVal;

		/// <summary>
		/// Creates an <c>IRISDecimalArgument</c>.
		/// </summary>
		/// <param name="val"><c>System.Decimal</c> value for IRIS <c>decimal</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISDecimalArgument(decimal val, bool byRef) : base(ClientTypeId.tDecimal, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISDecimalArgument</c>.
		/// </summary>
		/// <param name="val">IRIS <c>decimal</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISDecimalArgument(decimal? val, bool byRef) : base(ClientTypeId.tDecimal, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISDecimalArgument</c> with IRIS null value.
		/// </summary>
		/// <param name="byRef">Indicates whether the native InterSystems IRIS decimal output argument is passed by reference.</param>
		public IRISDecimalArgument(bool byRef) : base(ClientTypeId.tDecimal, byRef)
		{
		}

		/// <summary>
		/// Creates an <c>IRISDecimalArgument</c> with IRIS null value.
		/// </summary>
		public IRISDecimalArgument() : this(false)
		{
		}

		/// <value>Boxed <c>System.Decimal</c> value for IRIS <c>decimal</c> argument.</value>
		/// <remarks>If the returned value is null, IRIS value is null.</remarks>
		public decimal? Value => myVal;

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
		/// A present value is sent as its decimal text, for example 12.50m becomes "12.50". A
		/// missing value is sent as null.
		/// </summary>
		internal override object ToServerType()
		{
			if (myVal.HasValue)
				return myVal.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
			return myVal;
		}

		/// <summary>
		/// Checks run in order: decimal, null, double or long through Convert.ToDecimal, then a
		/// string through decimal.TryParse. A string that fails to parse, or any other type, leaves
		/// the value unchanged.
		/// </summary>
		internal override void SetValue(IRISReference valueHolder)
		{
			object value = valueHolder.value;

			if (value is decimal?)
			{
				myVal = (decimal?)value;
				return;
			}
			if (value == null)
			{
				myVal = null;
				return;
			}
			// Convert.ToDecimal throws OverflowException for a double outside the decimal range,
			// such as 1e30.
			if (value is double? || value is long?)
			{
				myVal = System.Convert.ToDecimal(value);
				return;
			}
			
			decimal result;
			if (value is string && decimal.TryParse((string)value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out result))
			{
				myVal = result;
			}
		}
	}
}
