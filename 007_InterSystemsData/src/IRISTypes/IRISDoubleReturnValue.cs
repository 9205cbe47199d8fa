using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values of IRIS-defined methods and/or built-in methods that specify "double" as return type in IRIS methods 
	/// </summary>
	public class IRISDoubleReturnValue : IRISReturnValue
	{
		private double? myVal;

		/// <summary>
		/// Creates an <c>IRISDoubleReturnValue</c> which will be set with a <c>double</c> at runtime
		/// </summary>
		public IRISDoubleReturnValue() : base(ClientTypeId.tDouble)
		{
		}

		/// <summary>
		/// The value must be a boxed double or null; a boxed float or int throws
		/// InvalidCastException.
		/// </summary>
		internal override void SetValue(object value)
		{
			myVal = (double?)value;
		}

		/// <value>Returns <c>double</c></value>
		public double? Value => myVal;

		/// <value>Returns the IRIS <c>double</c></value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISDoubleArgument;
			if (arg != null)
				return this.myVal == arg.Value;
			else
				throw invalidComparisonException;
		}

		/// <summary>
		/// A null comparand matches only when this value is also null.
		/// </summary>
		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISDoubleReturnValue;
			if (temp != null)
				return this.myVal == temp.myVal;
			else
				throw invalidComparisonException;
		}
	}
}
