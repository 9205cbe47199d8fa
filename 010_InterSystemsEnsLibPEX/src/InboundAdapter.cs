/*
 * Base for an inbound adapter written in .NET. _setIrisHandles keeps its own handle and wraps the
 * partner handle as the IRISBusinessService it feeds. The _dispatch methods forward lifecycle
 * calls to the abstract hooks.
 */
namespace InterSystems.EnsLib.PEX {
using InterSystems.Data.IRISClient.ADO;

	public abstract class InboundAdapter : Common
	{
		public IRISBusinessService BusinessHost;

		public abstract void OnInit();

		public abstract void OnTearDown();

		public abstract void OnTask();

		public virtual void OnConnected() {
		}
		
		public void _setIrisHandles(IRISObject handleCurrent, IRISObject handlePartner) {
			irisHandle = handleCurrent;
			BusinessHost = new IRISBusinessService();
			BusinessHost.irisHandle = handlePartner;
		}

		public void _dispatchOnConnected(IRISObject hostObject) {
			OnConnected();
		}
		public void _dispatchOnInit(IRISObject hostObject) {
			OnInit();
		}

		public void _dispatchOnTearDown(IRISObject hostObject) {
			OnTearDown();
		}
	}
}
