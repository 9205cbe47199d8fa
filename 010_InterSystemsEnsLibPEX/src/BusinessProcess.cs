/*
 * Base for a process host whose [Persistent] public fields are kept as text on the IRIS host
 * object between calls. Every _dispatch method restores those fields, runs the matching hook, then
 * saves them again. A hook therefore sees the values left by the previous call, and its changes
 * are written back. Incoming string arguments become Message objects, and Message results are
 * serialized before they are returned. Reply, SetTimer and SendRequestAsync call back through
 * irisHandle, which _setIrisHandles must set first.
 */
namespace InterSystems.EnsLib.PEX {
using System;
using System.Reflection;
using InterSystems.Data.IRISClient.ADO;

	public abstract class BusinessProcess : BusinessHost
	{
        public abstract void OnInit();

        public abstract void OnTearDown();

        public abstract Object OnRequest(Object request);

        public abstract Object OnResponse(Object request,Object response,Object callRequest,Object callResponse,string completionKey);

        public abstract Object OnComplete(Object request,Object response);

		public virtual void OnConnected() {
		}

		public void _setIrisHandles(IRISObject handleCurrent, IRISObject handlePartner) {
			// A process has no adapter, so only its own handle is kept and the partner handle is
			// ignored.
			irisHandle = handleCurrent;
		}
		
		public void SendRequestAsync(String target, IRISObject request, bool responseRequired = true, String completionKey = null, String description = null) {
			irisHandle.InvokeVoid("dispatchSendRequestAsync", target, request, responseRequired, completionKey, description);
		}

		public void SendRequestAsync(String target, Message request, bool responseRequired = true, String completionKey = null, String description = null) {
			String sRequest = _serialize(request);
			irisHandle.InvokeVoid("dispatchSendRequestAsync", target, sRequest, responseRequired, completionKey, description);
		}
		public void _savePersistentProperties(IRISObject hostObject) {
			// GetFields with no flags returns public fields only, so a private field marked
			// [Persistent] is neither saved nor restored.
			FieldInfo[] fields = this.GetType().GetFields();
			for (int i=0; i<fields.Length; i++) {
				if (Attribute.GetCustomAttribute(fields[i],typeof(Persistent)) != null) {
					Object val = fields[i].GetValue(this);
					try {
						// The value is stored as its ToString text, which the restore switch
						// parses back. A null value throws here, and the empty catch skips that
						// field, as it does any failing Invoke.
						hostObject.Invoke("setPersistentProperty", fields[i].Name, val.ToString());
					}
					catch (Exception) {
					}
				}
			}
		}

		public void _restorePersistentProperties(IRISObject hostObject) {
			FieldInfo[] fields = this.GetType().GetFields();
			for (int i=0; i<fields.Length; i++) {
				if (Attribute.GetCustomAttribute(fields[i],typeof(Persistent)) != null) {
					try {
						// Each field is fetched and set inside its own try. A failed fetch or
						// parse leaves that field at its current value, and the loop moves on.
						string val = (string) hostObject.Invoke("getPersistentProperty", fields[i].Name);
						// FullName gives the CLR name, such as System.Int32, which picks the
						// parser. A field of any type not listed is left untouched.
						switch (fields[i].FieldType.FullName) {
							case "byte":
							case "System.Byte":
								// Parses the decimal text that save writes.
								fields[i].SetValue(this, Byte.Parse(val));
								break;
							case "sbyte":
							case "System.SByte":
								fields[i].SetValue(this, SByte.Parse(val));
								break;
							case "char":
							case "System.Char":
								// Only the first character of the stored text is kept. Empty text
								// throws, and the field keeps its value.
								fields[i].SetValue(this, val[0]);
								break;
							case "short":
							case "System.Int16":
								fields[i].SetValue(this, Int16.Parse(val));
								break;
							case "int":
							case "System.Int32":
								fields[i].SetValue(this, Int32.Parse(val));
								break;
							case "long":
							case "System.Int64":
								fields[i].SetValue(this, Int64.Parse(val));
								break;
							case "float":
							case "System.Single":
								fields[i].SetValue(this, Single.Parse(val));
								break;
							case "double":
							case "System.Double":
								fields[i].SetValue(this, Double.Parse(val));
								break;
							case "decimal":
							case "System.Decimal":
								fields[i].SetValue(this, Decimal.Parse(val));
								break;
							case "bool":
							case "System.Boolean":
								fields[i].SetValue(this, Boolean.Parse(val));
								break;
							case "ushort":
							case "System.UInt16":
								fields[i].SetValue(this, UInt16.Parse(val));
								break;
							case "uint":
							case "System.UInt32":
								fields[i].SetValue(this, UInt32.Parse(val));
								break;
							case "ulong":
							case "System.UInt64":
								fields[i].SetValue(this, UInt64.Parse(val));
								break;
							case "System.String":
								fields[i].SetValue(this, val);
								break;
						}
					}
					catch (Exception) {
					}	
				}
			}
		}

		public void _dispatchOnConnected(IRISObject hostObject) {
			// Restoring before the hook and saving after it keeps any state changed in OnConnected
			// for later calls.
			_restorePersistentProperties(hostObject);
			OnConnected();
			_savePersistentProperties(hostObject);
		}

		public void _dispatchOnInit(IRISObject hostObject) {
			_restorePersistentProperties(hostObject);
			OnInit();
			_savePersistentProperties(hostObject);
		}

		public void _dispatchOnTearDown(IRISObject hostObject) {
			_restorePersistentProperties(hostObject);
			OnTearDown();
			_savePersistentProperties(hostObject);
		}

		public Object _dispatchOnRequest(IRISObject hostObject, Object request) {
			_restorePersistentProperties(hostObject);
			if (request is string) {
				request = _deserialize((string) request);
			}

  			Object response = OnRequest(request);
			if (response is Message) {
				response = _serialize((Message) response);
			}

			// The save runs only after the hook returns. If OnRequest throws, the changes made in
			// that call are not stored.
			_savePersistentProperties(hostObject);
			return response;
		}

		public Object _dispatchOnResponse(IRISObject hostObject, Object request, Object response, Object callRequest, Object callResponse, string completionKey) {
			_restorePersistentProperties(hostObject);
			// Each of the four message arguments is converted on its own. Some may arrive as IRIS
			// objects and others as serialized text.
			if (request is string) {
				request = _deserialize((string) request);
			}
			if (response is string) {
				response = _deserialize((string) response);
			}
			if (callRequest is string) {
				callRequest = _deserialize((string) callRequest);
			}
			if (callResponse is string) {
				callResponse = _deserialize((string) callResponse);
			}

  			Object res = OnResponse(request,response,callRequest,callResponse,completionKey);

			if (res is Message) {
				res = _serialize((Message) res);
			}

			_savePersistentProperties(hostObject);
 			return res;
		}

		public Object _dispatchOnComplete(IRISObject hostObject, Object request, Object response) {
			_restorePersistentProperties(hostObject);
			if (request is string) {
				request = _deserialize((string) request);
			}
			if (response is string) {
				response = _deserialize((string) response);
			}

  			Object res = OnComplete(request,response);
			if (res is Message) {
				res = _serialize((Message) res);
			}

			_savePersistentProperties(hostObject);
			return res;
		}

		/// <summary>
		/// Sends a response through the host's dispatchReply. A Message is serialized first; any
		/// other value passes as it is.
		/// </summary>
		public void Reply(object response) {
			if (response is Message) {
				response = _serialize((Message) response);
			}
			irisHandle.InvokeVoid("dispatchReply", response);
		}

		/// <summary>
		/// The two overloads accept the timeout as a number or as text. Both pass it unchanged to
		/// dispatchSetTimer, along with the optional completion key.
		/// </summary>
		public void SetTimer(int timeout, String completionKey = null) {
			irisHandle.InvokeVoid("dispatchSetTimer", timeout, completionKey);
		}

		public void SetTimer(String timeout, String completionKey = null) {
			irisHandle.InvokeVoid("dispatchSetTimer", timeout, completionKey);
		}
	}
}
