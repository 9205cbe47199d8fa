/*
 * Holds the IRIS handle of the inbound adapter that a business service uses.
 */
namespace InterSystems.EnsLib.PEX {
	using Data.IRISClient.ADO;
	public class IRISInboundAdapter {
		public IRISObject irisHandle;
	}
}
