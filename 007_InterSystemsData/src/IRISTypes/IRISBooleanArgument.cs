using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for user-defined methods and/or IRIS built-in methods that specify "boolean" as the parameter type or return type.
	/// </summary>
	public class IRISBooleanArgument : IRISArgument
	{
		private bool? myVal;

		/// <summary>
		/// Creates an <c>IRISBooleanArgument</c>.
		/// </summary>
		/// <param name="val"><c>System.Boolean</c> value for IRIS <c>boolean</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISBooleanArgument(bool val, bool byRef) : base(ClientTypeId.tBool, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISBooleanArgument</c>.
		/// </summary>
		/// <param name="val">IRIS <c>boolean</c> argument.</param>
		/// <param name="byRef">Indicates whether argument is passed by reference.</param>
		public IRISBooleanArgument(bool? val, bool byRef) : base(ClientTypeId.tBool, byRef)
		{
			myVal = val;
		}

		/// <summary>
		/// Creates an <c>IRISBooleanArgument</c> with IRIS null value.
		/// </summary>
		/// <param name="byRef">Indicates whether the native InterSystems IRIS boolean type output argument is passed by reference.</param>
		public IRISBooleanArgument(bool byRef) : base(ClientTypeId.tBool, byRef)
		{
		}

		/// <summary>
		/// Creates an <c>IRISBooleanArgument</c> with IRIS null value.
		/// </summary>
		public IRISBooleanArgument() : this(false)
		{
		}

		/// <value>Boxed <c>System.Boolean</c> value for IRIS <c>boolean</c> argument.</value>
		/// <remarks>If the returned value is null, IRIS value is null.</remarks>
		public bool? Value => myVal;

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
		/// Copies a value returned by the server into this argument, accepting either a bool or a
		/// long flag.
		/// </summary>
		internal override void SetValue(IRISReference valueHolder)
		{
			object value = valueHolder.value;
			// A bool is taken as is and a null clears the value. A long maps to true only when it
			// is exactly 1; every other long, including 2 or -1, maps to false. Values of other
			// types leave the current value unchanged.
			if (value is bool?)
				myVal = (bool?)value;
			else if (value == null)
				myVal = null;
			else if (value is long? && (long?)value == 1)
				myVal = true;
			else if (value is long?)
				myVal = false;
		}

		internal override int LikelySerialSize => 3;
	}
}
