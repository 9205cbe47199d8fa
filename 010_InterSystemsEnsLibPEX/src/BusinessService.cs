/*
 * Base for an inbound host. _setIrisHandles keeps the host handle and wraps the partner handle in
 * an IRISInboundAdapter. The _dispatch methods forward lifecycle calls to the abstract hooks, and
 * SendRequestAsync serializes Message requests before passing them to IRIS.
 */
namespace InterSystems.EnsLib.PEX {
using System;
using InterSystems.Data.IRISClient.ADO;

	public abstract class BusinessService : BusinessHost
	{
		public bool _WaitForNextCallInterval;
		public IRISInboundAdapter Adapter;

		public abstract void OnInit();

		public abstract void OnTearDown();

		public abstract Object OnProcessInput(object messageInput);  // The actual parameter and return type will vary depending on the IRISInboundAdapter

		public virtual String getAdapterType() {
			// An empty string means no adapter type is reported to _getInfo.
			return "" ;
		}

		public virtual void OnConnected() {
		}

		public void _setIrisHandles(IRISObject handleCurrent, IRISObject handlePartner) {
			irisHandle = handleCurrent;
			Adapter = new IRISInboundAdapter();
			Adapter.irisHandle = handlePartner;
		}

		public void SendRequestAsync(String target, IRISObject request, String description = null) {
			irisHandle.InvokeVoid("dispatchSendRequestAsync", target, request, description);
		}

		public void SendRequestAsync(String target, Message request, String description = null) {
			String sRequest = _serialize(request);
			irisHandle.InvokeVoid("dispatchSendRequestAsync", target, sRequest, description);
		}

		public void _dispatchOnConnected(IRISObject hostObject) {
			OnConnected();
		}
		/// <summary>
		/// Only these two dispatchers are virtual, so a subclass can override them to run work
		/// around OnInit and OnTearDown.
		/// </summary>
		public virtual void _dispatchOnInit(IRISObject hostObject) {
			OnInit();
		}

		public virtual void _dispatchOnTearDown(IRISObject hostObject) {
			OnTearDown();
		}

	}
}
