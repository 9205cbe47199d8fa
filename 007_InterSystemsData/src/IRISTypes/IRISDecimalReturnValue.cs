/*
 * Holds a nullable decimal returned from a server call. SetValue stores it by cast, Value and
 * _Value read it, and the two comparisons match it only against decimal arguments or decimal
 * return values, throwing invalidComparisonException for any other type.
 */
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
	public class IRISDecimalReturnValue : IRISReturnValue
	{
		public IRISDecimalReturnValue() : base(ClientTypeId.tDecimal)
		{
		}

		private decimal? myVal;

		internal override void SetValue(object value)
		{
			myVal = (decimal?)value;
		}

		public decimal? Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			if (obj is IRISDecimalArgument)
			{
				IRISDecimalArgument arg = (IRISDecimalArgument) obj;
				return myVal == arg.Value;
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			// A missing return value counts as equal only when this one holds no decimal.
			if (val == null) return (this.myVal == null);
			if (val is  IRISDecimalReturnValue)
			{
				IRISDecimalReturnValue rval = (IRISDecimalReturnValue)val;
				return myVal == rval.myVal;
			}
			throw invalidComparisonException;
		}
	}
}
