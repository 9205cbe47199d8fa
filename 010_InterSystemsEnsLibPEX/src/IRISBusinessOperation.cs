/*
 * Holds the IRIS handle of the business operation that an outbound adapter serves.
 */
namespace InterSystems.EnsLib.PEX {
	using Data.IRISClient.ADO;
	public class IRISBusinessOperation {
		public IRISObject irisHandle;
	}
}
