using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or IRIS built-in methods that specify "%Status" as the return type in methods.
	/// </summary>
	public class IRISStatusReturnValue : IRISReturnValue
	{
		private BindingsConnection myConn;
		private IRISStatus myVal;

		/// <summary>
		/// Creates an IRISStatusReturnValue which will be set with an <c>IRISStatus</c> at runtime
		/// </summary>
		/// <param name="conn">Specifies the BindingsConnection over which to get the value</param>
		public IRISStatusReturnValue(BindingsConnection conn) : base(ClientTypeId.tStatus)
		{
			myConn = conn;
			myVal = null;
		}

		/// <summary>
		/// A byte[] is wrapped in a new IRISStatus tied to this connection. Types other than
		/// IRISStatus or byte[] are stored as null rather than raising an error.
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value == null)
				myVal = null;
			else if (value is IRISStatus)
				myVal = (IRISStatus)value;
			else if (value is byte[])
			{
				var tmpval = new IRISStatus(myConn);
				tmpval.Update((byte[])value);
				myVal = tmpval;
			}
			else
				myVal = null;
		}

		/// <value>Returns <c>%Status</c></value>
		public IRISStatus Value
		{
			get
			{
				// When IRISStatus.ThrowExceptionOnError is set, reading a non-OK status throws
				// instead of returning it.
				if (IRISStatus.ThrowExceptionOnError && myVal != null && !myVal.IsOK)
					myVal.ThrowException();
				return myVal;
			}
		}

		/// <value>Returns the <c>IRISStatus</c> object</value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISStatusArgument;
			if (arg != null)
			{
				// A null status and a status with no binary data count as equal. Non-null byte
				// arrays are compared by reference.
				if (myVal == null || myVal.BinaryData == null)
					return (arg.Value == null || arg.Value.BinaryData == null);
				return arg.Value != null && myVal.BinaryData.Equals(arg.Value.BinaryData);
			}
			else
				throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISStatusReturnValue;
			if (temp != null)
			{
				if (myVal == null || myVal.BinaryData == null)
					return (temp.myVal == null || temp.myVal.BinaryData == null);
				return temp.myVal != null && myVal.BinaryData.Equals(temp.myVal.BinaryData);
			}
			else
				throw invalidComparisonException;
		}
	}
}
