using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or IRIS built-in methods that return "binary" as the return type from IRIS methods.
	/// </summary>
	public class IRISBinaryReturnValue : IRISReturnValue
	{
		private byte[] myVal;

		/// <summary>
		/// Creates an <c>IRISBinaryReturnValue</c> which will be set with a <c>byte[]</c> at runtime
		/// </summary>
		public IRISBinaryReturnValue() : base(ClientTypeId.tBinary)
		{
		}

		internal override void SetValue(object value)
		{
			myVal = (byte[])value;
		}

		/// <value>Returns <c>byte[]</c></value>
		public byte[] Value => myVal;

		/// <value>Returns the IRIS <c>binary</c></value>
		public override object _Value => Value;

		/// <summary>
		/// The arrays are compared element by element, so two arrays with equal contents
		/// match even if they are different instances.
		/// </summary>
		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISBinaryArgument;
			if (arg != null)
			{
				if (myVal == null)
					return arg.Value == null;
				return SameBytes(myVal, arg.Value);
			}
			else
				throw invalidComparisonException;
		}

		/// <summary>
		/// Like the argument comparison, non-null arrays match if their contents are equal.
		/// </summary>
		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISBinaryReturnValue;
			if (temp != null)
			{
				if (myVal == null)
					return temp.myVal == null;
				return SameBytes(myVal, temp.myVal);
			}
			else
				throw invalidComparisonException;
		}

		private static bool SameBytes(byte[] a, object b)
		{
			var other = b as byte[];
			if (other == null || a.Length != other.Length)
				return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != other[i])
					return false;
			return true;
		}
	}
}
