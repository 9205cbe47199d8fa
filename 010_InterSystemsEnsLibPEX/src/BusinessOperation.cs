/*
 * Base for an outbound host that IRIS drives through the underscore-prefixed entry points.
 * _setIrisHandles runs first: it stores the host's own handle and wraps the partner handle in an
 * IRISOutboundAdapter. After that, the _dispatch methods forward lifecycle calls and messages to
 * the abstract hooks. Message objects leave as strings built by _serialize, and incoming strings
 * are turned back into Message objects before OnMessage sees them.
 */
namespace InterSystems.EnsLib.PEX {
using System;
using InterSystems.Data.IRISClient.ADO;

	public abstract class BusinessOperation : BusinessHost
	{
		public IRISOutboundAdapter Adapter;

		public abstract void OnInit();

		public abstract void OnTearDown();

		public abstract object OnMessage(object request);  // The actual parameters and return type will vary depending on the IRISOutboundAdapter

		public virtual void OnConnected() {
		}

		public virtual String getAdapterType() {
			// An empty string means no adapter type is reported, so _getInfo leaves the adapter
			// slot unset.
			return "" ;
		}
		
		public void _setIrisHandles(IRISObject handleCurrent, IRISObject handlePartner) {
			irisHandle = handleCurrent;
			Adapter = new IRISOutboundAdapter();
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
		public void _dispatchOnInit(IRISObject hostObject) {
			OnInit();
		}

		public void _dispatchOnTearDown(IRISObject hostObject) {
			OnTearDown();
		}

		public Object _dispatchOnMessage(Object request) {
			if (request is string) {
				request = _deserialize((string) request);
			}

			Object response = OnMessage(request);
			if (response is Message) {
				response = _serialize((Message) response);
			}
			return response;
		}
	}
}
