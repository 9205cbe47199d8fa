using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for user-defined methods and/or built-in methods that specify "currency" as the parameter type or return type.
	/// </summary>
	public class IRISCurrencyArgument : IRISArgument
	{
		private decimal? myVal;

		/// <summary>
		/// Creates an <c>IRISCurrencyArgument</c>.
		/// </summary>
		/// <param name="val"><c>System.Decimal</c> value for IRIS <c>currency</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISCurrencyArgument(decimal val, bool byRef) : base(ClientTypeId.tCurrency, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISCurrencyArgument</c>.
		/// </summary>
		/// <param name="val">IRIS <c>currency</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISCurrencyArgument(decimal? val, bool byRef) : base(ClientTypeId.tCurrency, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISCurrencyArgument</c> with IRIS null value.
		/// </summary>
		/// <param name="byRef">Indicates whether the native InterSystems IRIS currency type output argument is passed by reference.</param>
		public IRISCurrencyArgument(bool byRef) : base(ClientTypeId.tCurrency, byRef)
		{
		}

		/// <summary>
		/// Creates an <c>IRISCurrencyArgument</c> with IRIS null value.
		/// </summary>
		public IRISCurrencyArgument() : this(false)
		{
		}

		/// <value>Boxed <c>System.Decimal</c> value for IRIS <c>currency</c> argument.</value>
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
			
		/// <summary>
		/// A decimal or null value is applied. A value of any other type leaves the current
		/// value as it was.
		/// </summary>
		internal override void SetValue(IRISReference valueHolder)
		{
			object value = valueHolder.value;
			if (value == null || value is decimal?)
				myVal = (decimal?)value;
		}

		/// <summary>
		/// Estimated serialized size used when sizing the outgoing message.
		/// </summary>
		internal override int LikelySerialSize => 10;
	}
}
