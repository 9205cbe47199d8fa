using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or IRIS built-in methods that specify "string" as the return type in IRIS methods.
	/// </summary>
	public class IRISStringReturnValue : IRISReturnValue
	{
		private string myVal;

		/// <summary>
		/// Creates an IRISStringReturnValue which will be set with a <c>string</c> at runtime
		/// </summary>
		public IRISStringReturnValue() : base(ClientTypeId.tString)
		{
		}

		/// <summary>
		/// When IRISADOConnection.IgnoreNull is set, a null value becomes an empty string, so a
		/// null result can no longer be told apart from "".
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value == null)
				myVal = (IRISADOConnection.IgnoreNull ? "" : (string)null);
			else
				myVal = value.ToString();
		}

		/// <value>Returns <c>string</c></value>
		public string Value => myVal;

		/// <value>Returns the <c>string</c> value</value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISStringArgument;
			if (arg != null)
				return myVal == arg.Value;
			else
				throw invalidComparisonException;
		}

		/// <summary>
		/// A null comparand matches only a null string; with IgnoreNull set, a null result is
		/// already stored as "" and will not match.
		/// </summary>
		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISStringReturnValue;
			if (temp != null)
				return myVal == temp.myVal;
			else
				throw invalidComparisonException;
		}
	}
}
