using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or IRIS built-in methods that specify "currency" as the return type in IRIS methods
	/// </summary>
	public class IRISCurrencyReturnValue : IRISReturnValue
	{
		private decimal? myVal;

		/// <summary>
		/// Creates an <c>IRISCurrencyReturnValue</c> which will be set with an IRIS <c>currency</c> at runtime
		/// </summary>
		public IRISCurrencyReturnValue() : base(ClientTypeId.tCurrency)
		{
		}

		/// <summary>
		/// The value must be a boxed decimal or null; a double or long throws InvalidCastException.
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value == null)
				myVal = null;
			else
				myVal = (decimal?)value;
		}

		/// <value>Returns <c>decimal</c></value>
		public decimal? Value => myVal;

		/// <value>Returns the IRIS <c>currency</c> as a .NET decimal</value>
		public override object _Value => Value;

		/// <summary>
		/// Nullable equality: two nulls match, and a null never matches a value.
		/// </summary>
		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISCurrencyArgument;
			if (arg != null)
				return this.myVal == arg.Value;
			else
				throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISCurrencyReturnValue;
			if (temp != null)
				return this.myVal == temp.myVal;
			else
				throw invalidComparisonException;
		}
	}
}
