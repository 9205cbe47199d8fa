namespace InterSystems.Data.IRISTypes
{
	using System;
	using InterSystems.Data.IRISClient;

	/// <summary>
	/// Base for client proxies of server-side keyed collections; every call checks the connection,
	/// then holds the connection lock while it builds, runs and clears one shared method signature.
	/// </summary>
	public abstract class IRISArrayImpl : IRISCollection
	{
		internal IRISArrayImpl() : base() {}

		internal IRISArrayImpl(BindingsConnection conn, string srvClassName)
			: base(conn, srvClassName) {}

		///<summary>
		///  Call the SetAt class method using explicit type
		///</summary>
		///<param name="key"> 
		/// key argument
		/// </param>
		///<param name="val"> 
		/// val argument
		/// It can be of type: object, DateTime, decimal, byte[], stream, or null.
		/// Use null for a null argument.
		/// </param>
		///<param name="typeArg"> 
		/// Explicit typeof(argument)
		/// </param>
		///<param name="typeId"> 
		/// ClientTypeId id explicit value for argument
		/// </param>
		internal void SetAt(string key, object val, Type typeArg, ClientTypeId typeId)
		{
			AssertIsConnected();
			// Locking on the connection keeps other threads from using the shared signature until
			// this call finishes.
			lock (conn) {
				IRISMethodSignature mtdSig = conn.GetMtdSignature();
				string methodName = "SetAt";
				IRISStatusReturnValue returnStatus = null;
				IRISStatus status = null;
				try {
					mtdSig.internalCall = true;
					mtdSig.SetReturnType(conn, ClientTypeId.tStatus) ;
					// The value is added before the key, so the server receives the arguments in
					// that order; keep it matched to the server method.
					mtdSig.Add(val, conn, typeArg, typeId, false);
					mtdSig.Add(key, false);
					conn.RunMethod(this, methodName, mtdSig);
					returnStatus = (IRISStatusReturnValue)mtdSig.ReturnValue;
					status = returnStatus.Value;
					// A failed server status becomes an IRISObjException carrying the server's
					// message instead of being returned.
					if (!status.IsOK) {
						throw new IRISObjException(status.Message);
					}
				} finally {
					// The signature comes from the connection and is reused, so it is always
					// cleared and the connection post-processed, even when the call throws.
					mtdSig.Clear();
					conn.PostProcessing();
				}
			}
		}

		///<summary>
		///  Call the RemoveAt class method, returns tBinary.
		///</summary>
		///<param name="key"> 
		/// typeof(key): String
		/// </param>
		internal void RemoveAt(string key)
		{
			// Without an explicit type, the removed value is requested as tBinary and then
			// dropped.
			RemoveAt(key,ClientTypeId.tBinary);
		}

		///<summary>
		///  Call the RemoveAt class method using explicit typeid.
		///</summary>
		///<param name="key"> 
		/// typeOf(key): string
		/// </param>
		///<returns>
		/// typeof(value): returnTypeId
		///</returns>
		///<param name="returnTypeId"> return type Id
		/// </param>
		internal object  RemoveAt(string key, ClientTypeId returnTypeId)
		{
			AssertIsConnected();
			lock (conn) {
				IRISMethodSignature mtdSig = conn.GetMtdSignature();
				try {
					mtdSig.internalCall = true;
					mtdSig.SetReturnType(conn, returnTypeId) ;
					mtdSig.Add(key, false);
					conn.RunMethod(this, "RemoveAt", mtdSig);
					return mtdSig.ReturnValue._Value;
				} finally {
					mtdSig.Clear();
					conn.PostProcessing();
				}
			}
		}
	
		///<summary>
		///  Call the GetNext class method using explicit typeId.
		///</summary>
		///<param name="key"> 
		/// typeOf(key): string,&lt;&lt; INOUT&gt;&gt;
		/// </param>
		///<returns>
		/// typeof(value): typeId
		///</returns>
		///<param name="typeId"> return ClientTypeId typeId
		/// </param>
		internal object GetNext(ref string key, ClientTypeId typeId)
		{
			AssertIsConnected();
			lock (conn) {
				IRISMethodSignature mtdSig = conn.GetMtdSignature();
				try {
					mtdSig.internalCall = true;
					mtdSig.SetReturnType(conn, typeId) ;
					mtdSig.Add(key,true);
					conn.RunMethod(this, "GetNext", mtdSig);
					// The key is passed by reference, so the server's next key is read back from
					// argument zero and handed to the caller for the following step.
					key = ((IRISStringArgument) mtdSig.Arguments[0]).Value;
					return mtdSig.ReturnValue._Value;
				} finally {
					mtdSig.Clear();
					conn.PostProcessing();
				}
			}
		}
	
		///<summary>
		///  Call the GetAt class method using explicit typeId.
		///</summary>
		///<param name="key"> 
		/// typeOf(key): string
		/// </param>
		///<returns>
		/// typeof(value): typeId
		///</returns>
		///<param name="typeId"> return ClientTypeId typeId
		/// </param>
		internal object GetAt(string key, ClientTypeId typeId)
		{
			AssertIsConnected();
			lock (conn) {
				IRISMethodSignature mtdSig = conn.GetMtdSignature();
				try {
					mtdSig.internalCall = true;
					mtdSig.SetReturnType(conn, typeId) ;
					mtdSig.Add(key, false);
					conn.RunMethod(this, "GetAt", mtdSig );
					return mtdSig.ReturnValue._Value;
				} finally {
					mtdSig.Clear();
					conn.PostProcessing();
				}
			}
		}
	}
}
