using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or IRIS built-in methods that specify "boolean" as the return type in IRIS methods.
	/// </summary>
	public class IRISBooleanReturnValue : IRISReturnValue
	{
		private bool? myVal;

		/// <summary>
		/// Creates an <c>IRISBooleanReturnValue</c> which will be set with a <c>bool</c> at runtime
		/// </summary>
		public IRISBooleanReturnValue() : base(ClientTypeId.tBool)
		{
		}

		/// <summary>
		/// The value must be a boxed bool or null. Unlike IRISBooleanArgument, a long flag throws
		/// InvalidCastException here.
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value == null)
				myVal = null;
			else
				myVal = (bool?)value;
		}

		/// <value>Returns <c>bool</c></value>
		public bool? Value => myVal;

		/// <value>Returns the IRIS <c>boolean</c></value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISBooleanArgument;
			if (arg != null)
				return this.myVal == arg.Value;
			else
				throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISBooleanReturnValue;
			if (temp != null)
				return this.myVal == temp.myVal;
			else
				throw invalidComparisonException;
		}
	}
}
