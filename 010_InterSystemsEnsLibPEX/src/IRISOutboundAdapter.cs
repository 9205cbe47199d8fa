/*
 * Forwards any method call, by name and arguments, to the wrapped IRIS outbound adapter object.
 */
namespace InterSystems.EnsLib.PEX {
using System;
using Data.IRISClient.ADO;
	public class IRISOutboundAdapter {
		public IRISObject irisHandle;

		public object invoke(String method, params object[] arguments) {
			return irisHandle.Invoke(method, arguments);
		}

	}
}
