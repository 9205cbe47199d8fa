/*
 * Asks IRIS over the given connection to create a business service for the target name. The
 * returned object is wrapped so callers can send it input through ProcessInput.
 */
namespace InterSystems.EnsLib.PEX {
	using InterSystems.Data.IRISClient.ADO;
	using InterSystems.Data.IRISClient;

	public class Director {

		public static IRISBusinessService CreateBusinessService(IRISADOConnection connection, string target) {
			IRISObject irisRawBusinessService = (IRISObject) IRIS.CreateIRIS(connection).ClassMethodObject("EnsLib.PEX.Director", "dispatchCreateBusinessService", target);
			IRISBusinessService bs = new IRISBusinessService();
			bs.irisHandle = irisRawBusinessService;
			return bs;
		}
	}
}
