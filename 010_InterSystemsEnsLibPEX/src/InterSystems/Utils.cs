/*
 * Holds build constants and the BusinessHost base shared by services, processes and operations.
 * SendRequestSync forwards a request to IRIS and turns a string reply back into a Message. A
 * message travels as its full type name, a colon, then compact JSON. _deserialize splits at the
 * first colon and finds the type through _loadClass. _loadClass tries a plain type lookup, then
 * every loaded assembly, then the nested-type spelling.
 */
using System.Reflection;
using System;
using InterSystems.Data.IRISClient.ADO;
using Newtonsoft.Json;

namespace InterSystems.EnsLib.PEX
{
  class BuildInfo
  {
    internal const string PRODUCT_NAME = "InterSystems IRIS";
    internal const string COMPANY_NAME = "InterSystems";
    internal const string CLIENT_VERSION = "2023.3.0.999";
    internal const string PRODUCT_VERSION = "2023.3.0.999.0";
    internal const string TRADEMARK = "InterSystems IRIS (TM)";
    internal const int MAJOR_VERSION = 2023;
    internal const int MINOR_VERSION = 3;
    internal const int MAINT_VERSION = 0;
    internal const int BUILD_NUMBER = 999;
    internal const string COMPILED_DATE = "Fri Apr  3 13:53:59 2015";
    internal const string COPYRIGHTSYMBOL = "Copyright";
    internal const string ENDCOPYRIGHT = "2023";
  }
}

namespace InterSystems.EnsLib.PEX {
	public abstract class BusinessHost : Common
	{
		public static IRISList OnGetConnections() {
			return null;
		}

		public object SendRequestSync(string target, Message request, int timeout= -1, string description = null) {
			string sRequest = _serialize(request);
			object response = irisHandle.Invoke("dispatchSendRequestSync", target, sRequest, timeout, description);
			// A reply that is not a string, such as an IRIS object, is returned unchanged.
			if (response is string) {
				response = _deserialize((string) response);
			}
			return response;
		}

		public object SendRequestSync(string target, IRISObject request, int timeout= -1, string description = null) {
			object response = irisHandle.Invoke("dispatchSendRequestSync", target, request, timeout, description);
			if (response is string) {
				response = _deserialize((string) response);
			}
			return response;
		}

		internal static String _serialize(Message message) {
			if (message != null) {
				string serial = JsonConvert.SerializeObject(message, Newtonsoft.Json.Formatting.None);
				// Example: a Com.Order whose JSON is {"Id":5} becomes Com.Order:{"Id":5}.
				return message.GetType().FullName + ":" + serial;
			}
			return null;
		}

		internal static Message _deserialize(String serial) {
			if (serial != null) {
				int classNameIndex = serial.IndexOf(":"); 
				// Text without a colon gives index -1, and Substring throws. Only the first colon
				// splits the text, so colons inside the JSON are kept.
				string className = serial.Substring(0,classNameIndex);
				object obj = JsonConvert.DeserializeObject(serial.Substring(classNameIndex+1), _loadClass(className));
				return (Message) obj;
			}
			return null;
		}

		internal static Type _loadClass(String className) {
			Type c;
			// Without an assembly-qualified name, Type.GetType searches only the calling assembly
			// and the core library, so a miss falls through to the loaded assemblies.
			c = Type.GetType(className);
			if (c != null) {
				return c;
			}
			else {
				Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
				foreach( Assembly a in assemblies ) {
					c = a.GetType(className);
					if (c != null) {
						return c;
					}
				}
				// Not all nested classes will be found by looking for the base class.
				// For instance, in x.y.NestedClass assuming that x is the namespace
				// and y is the enclosing class, the type name of NestedClass is x.y+NestedClass.
				// Thus we need to try replacing the last "." with a "+" and try again.
				int lastIndex = className.LastIndexOf('.');
				// A name with no dot cannot be a nested type, so the search ends here.
				if (lastIndex == -1) {
					throw new Exception("Class not found: " + className);
				}
				className = className.Substring(0,lastIndex) + "+" + className.Substring(lastIndex+1,className.Length-(lastIndex+1));
				foreach( Assembly a in assemblies ) {
					c = a.GetType(className);
					if (c != null) {
						return c;
					}
				}
				throw new Exception("Class not found: " + className);
			}
		}
	}
}
