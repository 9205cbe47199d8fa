using InterSystems.Data.IRISClient;
using System;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// IRIS runtime values for IRIS-defined methods and/or built-in methods that specify object references such as "%Status", etc as the return type from IRIS methods.
	/// </summary>
	public class IRISObjReturnValue : IRISReturnValue
	{
		private BindingsConnection conn;
		private IIRISObject myVal;
		/// <summary>
		/// Unknown for objects that are not serial
		/// </summary>
		private ClientObjTypeId objTypeId;
		/// <summary>
		/// Unknown if not a collection
		/// </summary>
		private ClientTypeId colnTypeId;
		/// <summary>
		/// The corresponding custom type for this IRIS object</summary>
		private Type clientType;

		/// <summary>
		/// Creates an <c>IRISObjReturnValue</c> which will be set with an <c>IRISObject</c> at runtime
		/// </summary>
		/// <param name="conn">The <c>BindingsConnection</c> via which communicates with InterSystems IRIS</param>
		/// <param name="clientType">The <c>Type</c> object for the type of the native object that will be set. This should be a proxy class derived from either <c>IRISObject</c> or <c>IRISList</c>.</param>
		public IRISObjReturnValue(BindingsConnection conn, Type clientType) : base(ClientTypeId.tObject)
		{
			this.conn = conn;
			this.clientType = clientType;
			// Only this constructor records a client type; objTypeId is set to unknown because no
			// serial type is known here.
			objTypeId = ClientObjTypeId.tUnknown;
		}

		/// <summary>Constructs an IRISObjReturnValue capable of returning an IRIS IRISObject from an InterSystems IRIS method</summary>
		/// <param name="conn">Specifies the BindingsConnection over which to get the value</param>
		/// <param name="objTypeId">Specifies the ClientObjTypeId of the returned value</param>
		/// <param name="colnTypeId">If the returned value is a collection, this specifies the type of the element</param>
		public IRISObjReturnValue(BindingsConnection conn, ClientObjTypeId objTypeId, ClientTypeId colnTypeId) : base(ClientTypeId.tObject)
		{
			this.conn = conn;
			this.objTypeId = objTypeId;
			this.colnTypeId = colnTypeId;
		}

		/// <summary>
		/// Accepts an already built proxy or null, or builds a proxy from an ADO IRISObject through
		/// its oref. Any other value throws ArgumentException.
		/// </summary>
		internal override void SetValue(object value)
		{
			if (value is IRISObject || value == null)
			{
				myVal = (IRISObject)value;
				return;
			}

			var obj = value as InterSystems.Data.IRISClient.ADO.IRISObject;
			if (obj != null)
			{
				string oref = obj.oref;	
				myVal = IRISObject.GetNext(conn, oref, objTypeId, colnTypeId, clientType, obj);
			}
			else
			{
				throw new ArgumentException("Trying to set IRISObjReturnValue with a non-object value.");
			}
		}

		/// <summary>
		/// Returns true only when the connection reports the oref as swizzled and AddProxyObj
		/// returns a proxy. Otherwise it returns false, and myVal may already have been overwritten
		/// with null.
		/// </summary>
		internal bool GetSwizzled(long oref, string srvClassName)
		{
			if (conn.IsSwizzled(oref))
			{
				myVal = conn.AddProxyObj(oref, srvClassName, objTypeId, colnTypeId, clientType);
				if (myVal != null)
					return true;
			}
			return false;
		}


		/// <value>Returns an IRISObject (proxy object derived from <c>IRISObject</c> or <c>IRISList</c>)</value>
		public IIRISObject Value => myVal;

		/// <value>Returns the <c>System.Type</c> object for the custom type that was specified as the type of the object when this was created</value>
		public Type ClientType => clientType;

		/// <value>Returns the object</value>
		public override object _Value => Value;

		internal void MakeNull()
		{
			myVal = null;
		}

		/// <summary>
		/// Compares by reference on the underlying NativeObject, so two proxies for the same server
		/// object are equal. Both values must be non-null, since both are dereferenced.
		/// </summary>
		internal override bool EqualsToArgument(IRISArgument obj)
		{
			var arg = obj as IRISObjArgument;
			if (arg != null)
				return (object)((IRISObject)myVal).NativeObject == (object)((IRISObject)arg.Value).NativeObject;
			else
				throw invalidComparisonException;
		}

		/// <summary>
		/// A null argument matches only a null value. For a non-null comparison both myVal values
		/// are cast and dereferenced, so either being null throws.
		/// </summary>
		internal override bool EqualsToReturnValue(IRISReturnValue val)
		{
			if (val == null)
				return myVal == null;
			var temp = val as IRISObjReturnValue;
			if (temp != null)
				return (object)((IRISObject)this.myVal).NativeObject == (object)((IRISObject)temp.myVal).NativeObject;
			else
				throw invalidComparisonException;
		}
	}
}
