using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or IRIS built-in methods that return "int" as the return type from IRIS methods
	/// </summary>
	public class IRISIntReturnValue : IRISReturnValue
	{
		private long? myVal;

		/// <summary>
		/// Creates an <c>IRISIntReturnValue</c> which will be set with an <c>int</c> at runtime
		/// </summary>
		public IRISIntReturnValue() : base(ClientTypeId.tInt)
		{
		}

		/// <summary>
		/// The value must be a boxed long or null; any other boxed type, such as int, throws
		/// InvalidCastException.
		/// </summary>
		internal override void SetValue(object value)
		{
			myVal = (long?)value;
		}

		/// <value>Returns <c>int</c></value>
		public long? Value => myVal;

		/// <value>Returns the IRIS <c>int</c></value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISIntArgument;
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
			var temp = val as IRISIntReturnValue;
			if (temp != null)
				return this.myVal == temp.myVal;
			else
				throw invalidComparisonException;
		}
	}
}
