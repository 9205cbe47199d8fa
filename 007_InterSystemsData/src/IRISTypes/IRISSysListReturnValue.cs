/*
 * Holds a list-typed server return value and compares it with list arguments or other list return
 * values byte by byte through EqualsBinary.
 */
using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
	public class IRISSysListReturnValue : IRISReturnValue
	{
		public IRISSysListReturnValue(BindingsConnection conn) : base(ClientTypeId.tList)
		{
			myVal = null;
			myConn = conn;
		}

		BindingsConnection myConn;

		/// <summary>
		/// Casts the value the signature delivers. A null stays null, and any other type throws
		/// InvalidCastException.
		/// </summary>
		internal override void SetValue(object value)
		{
			myVal = (IRISSysList)value;
		}

		IRISSysList myVal;

		public IRISSysList Value
		{
			get { return myVal; }
		}

		public override object _Value
		{
			get { return Value; }
		}

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			if (obj is IRISSysListArgument)
			{
				IRISSysListArgument arg = (IRISSysListArgument) obj;
				// A null result equals only an argument whose list is null. Arguments of other
				// types throw invalidComparisonException.
				if (myVal == null)
					return (arg.Value == null);
				return this.myVal.EqualsBinary(arg.Value);
			}
			throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			// A missing return value counts as equal only when this result is null.
			if (val == null)
				return (this.myVal == null);
			if (val is IRISSysListReturnValue)
			{
				IRISSysListReturnValue rval = (IRISSysListReturnValue)val;
				if (this.myVal == null)
					return (rval.myVal == null);
				return myVal.EqualsBinary(rval.myVal);
			}
			throw invalidComparisonException;
		}
	}
}
