using InterSystems.Data.IRISClient.ObjBind.IO;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// Abstract base class for IRIS type return values
	/// </summary>
	public abstract class IRISReturnValue
	{
		/// <value>The <c>ClientTypeId</c> of the IRIS type represented by this object</value>
		public ClientTypeId TypeId => typeId;

		private ClientTypeId typeId;

		/// <value>Retrieves the I/O object containing this return value.</value>
		public abstract object _Value
		{
			get;
		}

		protected IRISReturnValue(ClientTypeId typeId)
		{
			this.typeId = typeId;
		}

		/// <summary>
		/// Each subclass converts the raw value read from the server into its own .NET type.
		/// </summary>
		internal abstract void SetValue(object value);

		internal abstract bool EqualsToArgument(IRISArgument arg);

		internal abstract bool EqualsToReturnValue(IRISReturnValue val);

		/// <summary>
		/// Shared single instance, thrown when a value is compared with an argument or return value
		/// of a different kind.
		/// </summary>
		protected internal static IRISObjException invalidComparisonException = new IRISObjException("Comparison of different types between IRISReturnValue and IRISArgument");
	}
}
