/*
 * ProcessInput hands input to the wrapped IRIS service through a class method call on the
 * service's own connection.
 */
namespace InterSystems.EnsLib.PEX {
	using Data.IRISClient.ADO;

	public class IRISBusinessService {

		public IRISObject irisHandle;

        public object ProcessInput(object input) {
            return irisHandle.iris.ClassMethodObject("EnsLib.PEX.BusinessService", "dispatchProcessInput", irisHandle, input);
        }

	}
}
