using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values of IRIS-defined methods and/or IRIS built-in methods that specify "%Date" and "%PosixTime" as return type in IRIS methods.
	/// </summary>
	public class IRISDateReturnValue : IRISReturnValue
	{
		private IRISDate myVal;

		/// <summary>
		/// Creates an IRISDateReturnValue which will be set with an <c>IRISDate</c> object at runtime
		/// </summary>
		/// <param name="typeId">Indicates tDate or tPosixTime</param>
		public IRISDateReturnValue(ClientTypeId typeId) : base(typeId)
		{
		}

		/// <summary>
		/// A long or integer string is passed to Init together with TypeId, so the same number is
		/// read as a %Date or a %PosixTime depending on how this object was built.
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value is IRISDate)
				myVal = (IRISDate)value;
			else if (value == null)
				myVal = IRISDate.Null;
			else if (value is long)
			{
				var temp = new IRISDate();
				temp.Init((long)value, TypeId);
				myVal = temp;
			}
			else
			{
				var s = value as string;
				long result = 0;
				if (s != null)
				{
					if (long.TryParse(s, out result))
					{
						var t = new IRISDate();
						t.Init(result, TypeId);
						myVal = t;
					}
					else
					{
						try
						{
							// Text that is not an integer goes to IRISDate.Parse, which does not
							// receive TypeId.
							myVal = IRISDate.Parse(s);
						}
						catch
						{
							throw new ArgumentException(
								"Trying to set IRISDateReturnValue with a non-IRISDate value.");
						}
					}
				}
				else
				{
					throw new ArgumentException(
						"Trying to set IRISDateReturnValue with a non-IRISDate value.");
				}
			}
		}

		/// <value>Returns an <c>IRISDate</c> struct that represent an IRIS <c>%Date</c> or IRIS <c>%PosixTime</c>.</value>
		/// <seealso cref="IRISDate"/>
		public IRISDate Value => myVal;

		/// <value>Returns the <c>IRISDate</c> object</value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISDateArgument;
			if (arg != null)
				return myVal.Equals(arg.Value);
			else
				throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			// A null comparand matches only when this date has no value, which is the state
			// produced by IRISDate.Null.
			if (val == null)
				return !myVal.HasValue;
			var temp = val as IRISDateReturnValue;
			if (temp != null)
				return this.myVal.Equals(temp.myVal);
			else
				throw invalidComparisonException;
		}
	}
}
