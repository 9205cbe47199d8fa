using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values of IRIS-defined methods and/or IRIS built-in methods that specify "time" as return type in IRIS methods.
	/// </summary>
	public class IRISTimeReturnValue : IRISReturnValue
	{
		private IRISTime myVal;

		/// <summary>
		/// Creates an IRISTimeReturnValue which will be set with an <c>IRISTime</c> object at runtime
		/// </summary>
		public IRISTimeReturnValue() : base(ClientTypeId.tTime)
		{
		}

		/// <summary>
		/// Accepts an IRISTime, null mapped to IRISTime.Null, a long or integer string treated as a
		/// raw count passed to Init, or other text handled by IRISTime.Parse. Anything else throws
		/// ArgumentException.
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value is IRISTime)
				myVal = (IRISTime)value;
			else if (value == null)
				myVal = IRISTime.Null;
			else if (value is long)
			{
				long l = (long)value;
				try
				{
					// will throw an overflow exception if l is bigger than int.MaxValue;
					var temp = new IRISTime();
					temp.Init(Convert.ToInt32(l));
					myVal = temp;
				}
				catch (OverflowException ex)
				{
					throw new ArgumentException(
						"Attempt to set IRISTimeReturnValue with a long value causes an exception.",
						ex);
				}
			}
			else
			{
				var s = value as string;
				int result = 0;
				if (s != null)
				{
					if (int.TryParse(s, out result))
					{
						var t = new IRISTime();
						t.Init(result);
						myVal = t;
					}
					else
					{
						try
						{
							myVal = IRISTime.Parse(s);
						}
						catch
						{
							throw new ArgumentException(
								"Trying to set IRISTimeReturnValue with a non-IRISTime value.");
						}
					}
				}
				else
				{
					throw new ArgumentException(
						"Trying to set IRISTimeReturnValue with a non-IRISTime value.");
				}
			}
		}

		/// <value>Returns an <c>IRISTime</c> struct that represent an IRIS <c>%Time</c>.</value>
		/// <seealso cref="IRISTime"/>
		public IRISTime Value => myVal;

		/// <value>Returns the <c>IRISTime</c> object</value>
		public override object _Value => Value;

		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISTimeArgument;
			if (arg != null)
				return myVal.Equals(arg.Value);
			else
				throw invalidComparisonException;
		}

		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			// A null comparand matches only when this time has no value, which is the state
			// produced by IRISTime.Null.
			if (val == null)
				return !myVal.HasValue;
			var temp = val as IRISTimeReturnValue;
			if (temp != null)
				return this.myVal.Equals(temp.myVal);
			else
				throw invalidComparisonException;
		}
	}
}
