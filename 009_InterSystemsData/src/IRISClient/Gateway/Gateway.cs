/*
 * Serves requests that a server sends over one connection. It does this by calling into .NET types
 * through reflection. run reads each message header, and processMessage routes the type code to a
 * handler. Each handler reads its arguments from the inbound wire, does the work, and writes a
 * reply on the outbound wire before send. Server object references (orefs) map to live .NET
 * objects through orefRegistry and to class names through orefToClassMap. Returning a
 * not-yet-known object starts a nested object-created exchange on the same wire before the reply
 * is finished. The reflection caches and the console redirect streams are static and shared by all
 * instances in the process.
 */
using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using System.Net.Security;
using System.Windows.Forms;
using System.Diagnostics;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.Gateway
{
	/// <summary>
	/// The message loop in run holds the instance lock the whole time. Handlers that lock this
	/// again re-enter it on the same thread, while another thread locking this instance waits until
	/// the loop ends.
	/// </summary>
	public class Gateway : ThreadSupport
	{

		/// <summary>
		/// Fallback gateway protocol version, sent back in the CONNECT reply when the server
		/// announces a negative one.
		/// </summary>
		private const int PROTOCOL_VERSION = 0;
		/// <summary>
		/// Message type codes as returned by readHeader and switched on in processMessage. Codes
		/// without a case there, such as LOAD_COS_CLASS, GET_TIMESTAMP or DOTNET_OBJECT_CREATED,
		/// fall to the default branch when they arrive as requests.
		/// </summary>
		private const int CONNECT = 0;
		private const int EXECUTE_METHOD = 1;
		private const int GENERATE_CLASSES = 2;
		private const int GET_DOTNET_PROXY = 3;
		private const int DISCONNECT = 4;
		private const int EXCEPTION_RAISED = 5;
		private const int SHUTDOWN = 6;
		private const int DOTNET_OBJECT_CREATED = 9;
		private const int DOTNET_BINDING_ATTACH = 18;
		private const int GET_AVAILABLE_CLASSES = 19;
		private const int DOTNET_BINDING_DETACH = 20;
		private const int FETCH_OBJECT = 22;
		private const int SERVICE_CALL = 27;
		private const int GET_TIMESTAMP = 36;
		private const int LOAD_DOTNET_CLASS = 42;
		private const int LOAD_COS_CLASS = 28;
		private const int ADD_TO_CURRENT_CLASSPATH = 32;
		private const int PING = 33;
		private const int REGISTER_ON_DESTRUCT_CALLBACK = 34;
		private const int SEND_OBJECT = 35;

		/// <summary>
		/// Version the server announced in CONNECT; it is echoed back in the reply.
		/// </summary>
		private int gatewayProtocolVersion = 0;

		/// <summary>
		/// Two-byte outbound headers passed to writeHeader, one for each message kind this class
		/// answers or originates.
		/// </summary>
		private static readonly byte[] MESSAGE_CONNECT = {0x59, 0x30};
		private static readonly byte[] MESSAGE_EXECUTE_METHOD={0x59, 0x31};
		private static readonly byte[] MESSAGE_GENERATE_CLASSES={0x59, 0x32};
		private static readonly byte[] MESSAGE_GET_DOTNET_PROXY={0x59, 0x33};
		private static readonly byte[] MESSAGE_DISCONNECT={0x59, 0x34};
		private static readonly byte[] MESSAGE_EXCEPTION_RAISED={0x59, 0x35};
		private static readonly byte[] MESSAGE_SHUTDOWN={0x59, 0x36};
		private static readonly byte[] MESSAGE_DOTNET_OBJECT_CREATED={0x59, 0x39};
		private static readonly byte[] MESSAGE_DOTNET_BINDING_ATTACH={0x59, 0x42};
		private static readonly byte[] MESSAGE_GET_AVAILABLE_CLASSES={0x59, 0x43};
		private static readonly byte[] MESSAGE_DOTNET_BINDING_DETACH={0x59, 0x44};
		private static readonly byte[] MESSAGE_SERVICE_CALL={0x59, 0x4b};
		private static readonly byte[] MESSAGE_LOAD_COS_CLASS={0x59, 0x4c};
		private static readonly byte[] MESSAGE_GET_TIMESTAMP={0x59, 0x54};
		private static readonly byte[] MESSAGE_LOAD_DOTNET_CLASS={0x59, 0x5a};
		private static readonly byte[] MESSAGE_ADD_TO_CURRENT_CLASSPATH={0x59, 0x50};
		private static readonly byte[] MESSAGE_PING={0x59, 0x51};
		private static readonly byte[] MESSAGE_REGISTER_ON_DESTRUCT_CALLBACK={0x59, 0x52};
		private static readonly byte[] MESSAGE_FETCH_OBJECT={0x59, 0x46};
		private static readonly byte[] MESSAGE_SEND_OBJECT = { 0x59, 0x53 };
		
		internal static int systemClassLevel = 0;

		internal IRISADOConnection connection = null;

		internal System.Collections.Hashtable alreadyGenerated;

		/// <summary>
		/// Maps an assembly's simple name to the loaded Assembly. Seeded from the AppDomain in the
		/// private constructor and extended by addAssemblyClassPath, so a name already present is
		/// not loaded again by setAdditionalClassPath or addAssemblyClassPath.
		/// </summary>
		private System.Collections.Hashtable assemblyList;
		/// <summary>
		/// Maps an oref string to the .NET object it stands for. Orefs containing "@%Library" are
		/// not stored. updateOrefRegistry removes entries when a request lists released orefs ahead
		/// of its own arguments.
		/// </summary>
		private System.Collections.Hashtable orefRegistry;
		/// <summary>
		/// Maps an oref to the .NET class full name recorded when its proxy was created.
		/// executeMethod uses it to choose the class to search, and falls back to the oref string
		/// itself as a class name when there is no entry.
		/// </summary>
		private System.Collections.Hashtable orefToClassMap;
		/// <summary>
		/// Maps an object to the parameterless method to invoke when its oref is released or the
		/// gateway cleans up. Created on the first registration.
		/// </summary>
		private System.Collections.Hashtable onDestructRegistry;
		/// <summary>
		/// Type-name prefixes that exclude() tests with StartsWith; generateClasses appends to it
		/// from the request.
		/// </summary>
		private System.Collections.ArrayList exclusions;
		/// <summary>
		/// Per-service-name caches filled by serviceCall: the execute(byte[]) method and the one
		/// instance created for that service on this gateway.
		/// </summary>
		private Dictionary<string, MethodInfo> serviceMethods = new Dictionary<string, MethodInfo>();
		private Dictionary<string, Object> services = new Dictionary<string, Object>();

		/// <summary>
		/// Process-wide PrintStream replacements for Console.Out and Console.Error.
		/// initializeOutputRedirection installs them once, and redirectOutput copies what a call
		/// wrote to them into the reply.
		/// </summary>
		private static PrintStream outputRedirect = null;
		private static PrintStream errorRedirect = null;
		private static bool outputStreamsInitialized = false;
		private static Object outputStreamLock = new Object();
		/// <summary>
		/// Writers over the raw standard output and error handles that the redirect streams wrap.
		/// </summary>
		private StreamWriter originalOutputStream = null;
		private StreamWriter originalErrorStream = null;

		/// <summary>
		/// Static caches shared across gateways. calledCache maps a class name to a table of member
		/// name to the findMember result: a MethodInfo, ConstructorInfo, FieldInfo, PropertyInfo or
		/// an ArrayList of overloads. allMethods and allConstructors keep the reflection arrays per
		/// class name.
		/// </summary>
		private static System.Collections.Hashtable calledCache = new System.Collections.Hashtable();
		/// <summary>
		/// Maps a .NET data type name to the server type name written ahead of a marshalled
		/// data-type return value.
		/// </summary>
		private static System.Collections.Hashtable cacheTypes = TypeMap.IRISTypes;
		private static System.Collections.Hashtable allMethods = new System.Collections.Hashtable();
		private static System.Collections.Hashtable allConstructors = new System.Collections.Hashtable();

		/// <summary>
		/// findMember modes. FIND_CONSTRUCTOR searches only constructors; FIND_ANY searches
		/// constructors only when the member name equals the class name.
		/// </summary>
		private const int FIND_ANY = 0;
		private const int FIND_CONSTRUCTOR = 1;

		/// <summary>
		/// Set from the CONNECT request. When true, redirectOutput writes two undefined slots and
		/// cleanUp leaves the redirect streams open.
		/// </summary>
		private bool disableOutputRedirect = false;
		/// <summary>
		/// Set by findMethod when any same-named method returns a value. A void overload then still
		/// writes an undefined placeholder for the return value.
		/// </summary>
		private bool overloadHasReturnValue = false;

		/// <summary>
		/// When set, server class names are upper-cased in object-created requests, timestamp
		/// requests and object return values; getOrefShort does not apply it.
		/// </summary>
		internal bool convertToUpper;
		internal byte[] sHash;
		/// <summary>
		/// Set when the passphrase check fails or throws. run then disconnects instead of entering
		/// the message loop.
		/// </summary>
		internal bool rundown;

		internal System.Collections.ArrayList Exclusions
		{
			get {return exclusions;}
		}

		/// <summary>
		/// Wraps an accepted socket, with an optional TLS stream, in a gateway-mode connection
		/// addressed to the peer, and opens it. When a hash is given, it also checks the first
		/// inbound header against it. A failed or thrown check marks rundown instead of
		/// propagating. cmdListOfAssemblies is not read here.
		/// </summary>
		public Gateway(TcpClient sock, int p, string log, SslStream ssls, string cmdListOfAssemblies, bool IgnoreExclusion, byte[] hash) : this()
		{
			// RemoteEndPoint renders as host:port; dropping everything from the last colon keeps
			// the host. An IPv6 form therefore keeps the colons inside its address.
			string sR = sock.Client.RemoteEndPoint.ToString();
			string Address = sR.Remove(sR.LastIndexOf(':'));
			// The connection string has empty credentials and namespace and zero timeouts; the
			// port and log file come from the caller.
			string connectionString = "Address = " + Address + "; Port = " + p + ";AppendLogFile = " + log + "; Pooling = False; Application Name = DotNetGatewaySS; Tcp Nodelay = True;User = ;Password = ;Namespace =  ; ReceiveTimeout = 0; Connection Timeout = 0;";
			connection = new IRISADOConnection(connectionString);
			// The device and both message streams are built over the accepted socket (and the
			// SslStream when given), so the connection talks to this peer.
			connection.device = new TCPDevice(connection, sock, ssls);
			connection.outConnMessage =new OutStream(connection);	
			connection.inConnMessage= new InStream(connection);
			disableOutputRedirect = false;		
			exclusions = TypeMap.InitialExclusions;
			// Unless IgnoreExclusion is set, type names starting with "Microsoft" are excluded as
			// well.
			if (!IgnoreExclusion)
			{
				exclusions.Add("Microsoft");
			}
			
			connection.IsGateway = true;
			// Starts from the client's own protocol level; connect() lowers it when the server's
			// level is lower.
			connection.ConnectionInfo.protocolVersion = IRISADOConnection.PROTOCOL_VERSION;
			connection.Open();
			// A null hash skips the passphrase check entirely.
			if(hash!=null)
			{
				try 
				{
					if(!connection.inConnMessage.checkSHeader(hash))
					{
						// The constructor returns normally; rundown makes run() send DISCONNECT
						// instead of serving requests.
						rundown=true;
						if (connection.ConnectionParams.logFile != null)
							connection.ConnectionParams.logFile.logApi(" >> Bad Passphrase used!");
						return;
					}
				} 
				catch (Exception) 
				{
					// A read failure during the check is treated like a bad passphrase.
					rundown = true;
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi(" >> Bad Passphrase used! Remote disconnect");
				}
			}
		}

		/// <summary>
		/// The shorter overloads default to no TLS stream, no assembly list, the "Microsoft"
		/// exclusion on, and no passphrase check.
		/// </summary>
		public Gateway(TcpClient sock, int p, string log, SslStream ssls, string cmdListOfAssemblies, bool IgnoreExclusion) : this(sock, p, log, ssls, cmdListOfAssemblies, IgnoreExclusion , null){}

		public Gateway(TcpClient sock, int p, string log, SslStream ssls) : this(sock, p, log, ssls, null, false, null){}

		public Gateway(TcpClient sock, int p, string log) : this(sock, p, log, null, null, false, null){}

		/// <summary>
		/// Gateway on an open connection: it serves the requests the server sends back on that
		/// connection while the client waits for a reply (see DispatchReentrancy).
		/// </summary>
		internal Gateway(IRISADOConnection conn) : this()
		{
			// No socket setup or passphrase check is done here, so rundown stays false.
			connection = conn;
			exclusions = TypeMap.InitialExclusions;
		}

		/// <summary>
		/// Managed thread id to whether that thread is serving a server request now.
		/// </summary>
		internal static System.Collections.Concurrent.ConcurrentDictionary<int, bool> activeThreadStatus = new System.Collections.Concurrent.ConcurrentDictionary<int, bool>();

		/// <summary>
		/// Serves one request the server sent in place of the awaited reply; the message is
		/// already read into inStream.wire. Its type is taken from the header as readHeader() does.
		/// </summary>
		internal void DispatchReentrancy(InStream inStream)
		{
			// The flag is set for this thread's id before dispatch and reset in finally, so it
			// reads false again even when the handler throws.
			int threadId = Thread.CurrentThread.ManagedThreadId;
			activeThreadStatus[threadId] = true;
			try
			{
				// Handlers read their arguments from connection.inConnMessage, so the wire that
				// was already read is moved there first.
				connection.inConnMessage.wire = inStream.wire;
				// The high byte of Header.Error carries the type code offset by 48. For example,
				// Error 0x3100 gives (0x3100 & 0xff00) >> 8 = 49, and 49 - 48 = 1, which is
				// EXECUTE_METHOD. allowUnknownMessage is false here, so an unknown type throws to
				// the caller.
				processMessage(((inStream.wire.Header.Error & 0xff00) >> 8) - 48, false);
			}
			finally
			{
				activeThreadStatus[threadId] = false;
			}
		}

		/// <summary>
		/// Indexes every assembly loaded in the AppDomain by simple name. When two share a name,
		/// Add throws ArgumentException for the second, which is swallowed, so the first one is
		/// kept.
		/// </summary>
		private Gateway()
		{
			alreadyGenerated = new System.Collections.Hashtable();
			orefRegistry = new System.Collections.Hashtable();
			orefToClassMap = new System.Collections.Hashtable();
			assemblyList = new System.Collections.Hashtable();

			foreach (Assembly assemb in AppDomain.CurrentDomain.GetAssemblies()) 
			{
				try
				{
					assemblyList.Add(assemb.GetName().Name, assemb);
				}
				catch (ArgumentException){}
			}
		}

		/// <summary>
		/// Releases per-connection state: it runs pending destruct callbacks, then clears and drops
		/// the registries and the exclusions. The redirect streams are static, so closing them here
		/// closes them for every gateway in the process unless this one had redirection disabled.
		/// </summary>
		private void cleanUp() 
		{
			connection=null;
			// The callbacks run before orefRegistry is cleared. An exception from a callback
			// propagates out of cleanUp and skips the clearing below.
			if (onDestructRegistry != null && onDestructRegistry.Count > 0)
				clearDestructRegistry();
			if (orefRegistry != null) 
			{
				orefRegistry.Clear();
				orefRegistry = null;
			}
			if (orefToClassMap != null)
			{
				orefToClassMap.Clear();
				orefToClassMap = null;
			}
			if (alreadyGenerated != null) 
			{
				alreadyGenerated.Clear();
				alreadyGenerated = null;
			}
			if (exclusions != null) 
			{
				exclusions.Clear();
				exclusions = null;
			}
			if (!disableOutputRedirect) 
			{
				if (outputRedirect != null) 
				{
					outputRedirect.Close();
				}
				if (errorRedirect != null) 
				{
					errorRedirect.Close();
				}
			}
		}

		/// <summary>
		/// Thread entry point. With allowUnknownMessage false, an unknown type throws, and run's
		/// outer catch prints the stack trace and leaves the loop.
		/// </summary>
		public override void Run() 
		{
			this.run(false);
		}

		/// <summary>
		/// Blocks reading and dispatching messages until one of four things happens: processMessage
		/// returns true, the peer closes the socket, reading fails, or a handler lets an exception
		/// escape. Escaped exceptions are written to Console.Error, which is the redirect stream
		/// once redirection has been installed.
		/// </summary>
		public virtual void run(bool allowUnknownMessage) 
		{
			if (rundown)
			{
				this.disconnect();
				return;
			}
			int x;
			connection.SetGateway(this);
			lock(this)
			{
				try 
				{
					while (true) 
					{
						try 
						{
							// readHeader returns the type code; the handler then reads the body
							// from inConnMessage.wire.
							x = connection.inConnMessage.readHeader();
						} 
						catch (System.Exception e) 
						{
							// These three messages mean the peer closed the connection, which ends
							// the loop quietly. Any other read error becomes a GatewayException,
							// caught by the outer handler.
							String eMessage = e.Message;
							if (eMessage.Equals("Server closed communication device") || eMessage.StartsWith("Communication error: Server closed communication device") || eMessage.Equals("Connection reset"))
								return;
							throw new GatewayException(e.Message);
						}
						if (processMessage(x, allowUnknownMessage)) 
							return;
					}
				} 
				catch (System.Exception e) 
				{
					writeStackTrace(e, System.Console.Error);
				}
			}
		}

		/// <summary>
		/// Routes one message type to its handler and returns true only when the loop should stop:
		/// after DISCONNECT, or for an unknown type when allowUnknownMessage is set. All other
		/// handled types return false, so run keeps reading.
		/// </summary>
		private bool processMessage(int x, bool allowUnknownMessage) 
		{
			switch (x) 
			{
				case EXECUTE_METHOD:
					executeMethod();
					break;
				case GET_DOTNET_PROXY:
					callConstructor();
					break;
				case GENERATE_CLASSES:
					generateClasses();
					break;
				case CONNECT:
					connect();
					break;
				case GET_AVAILABLE_CLASSES:
					getAvailableClasses();
					break;
				case LOAD_DOTNET_CLASS:
					loadDotNetClass();
					break;
				case DISCONNECT:
					disconnect();
					return true;
				case SHUTDOWN:
					shutdown();
					break;
				case ADD_TO_CURRENT_CLASSPATH:
					addToCurrentClasspath();
					break;
				case REGISTER_ON_DESTRUCT_CALLBACK:
					registerOnDestructCallback();
					break;
				case FETCH_OBJECT:
					fetchObject();
					break;
				case SEND_OBJECT:
					sendObject();
					break;
				case PING:
					ping();
					break;
				case SERVICE_CALL:
					serviceCall();
					break;
				default:
					if (allowUnknownMessage)
						return true;
					throw new GatewayException("Unknown Message: " + x);
			}
			return false;
		}

		/// <summary>
		/// Closes the connection, ignoring a SystemException from Close, then exits the whole
		/// process with code 0. No reply is sent, and every other gateway in the process stops with
		/// it.
		/// </summary>
		private void shutdown()
		{
			if (connection.ConnectionParams.logFile != null) 
				connection.ConnectionParams.logFile.logApi(" >> SHUTDOWN << \n\n");
			try 
			{
				connection.Close(false);
			} 
			catch (System.SystemException) {}
			System.Environment.Exit(0);
		}

		/// <summary>
		/// On an already closed connection, only the local state is cleaned up. Otherwise it sends
		/// a bare DISCONNECT message, then closes the connection (ignoring a SystemException) and
		/// cleans up.
		/// </summary>
		private void disconnect()
		{
			if (connection.IsClosed) 
			{
				cleanUp();
				return;
			}
			
			if (connection.ConnectionParams.logFile != null)
			{
				// With bSkipLogging, LogEnable is switched off around the send and on again
				// afterwards; without it, the DISCONNECT is written to the API log.
				if (connection.ConnectionParams.logFile.bSkipLogging == true)
					connection.LogEnable = false;
				else
					connection.ConnectionParams.logFile.logApi(" >> DISCONNECT");
			}
			connection.outConnMessage.wire.writeHeader(MESSAGE_DISCONNECT);
			connection.outConnMessage.send(0);
			if (connection.ConnectionParams.logFile != null)
			{
				if (connection.ConnectionParams.logFile.bSkipLogging == true)
					connection.LogEnable = true;
				else
					connection.ConnectionParams.logFile.logApi(" << DISCONNECT \n\n");
			}

			try 
			{
				connection.Close(false);
			} 
			catch (System.SystemException) {}
			cleanUp();
		}

		/// <summary>
		/// Reads the CONNECT body in a fixed order: gateway protocol version, unicode flag, server
		/// encoding, job, namespace, assembly paths, redirect flag, a boolean, and server protocol
		/// level. The reads must stay in this order, because one read out of place shifts every
		/// later field.
		/// </summary>
		private void connect()
		{
			try 
			{
				// Each CONNECT starts from empty oref maps, so orefs from an earlier session on
				// this instance no longer resolve.
				orefRegistry.Clear();
				orefToClassMap.Clear();				
				gatewayProtocolVersion = connection.inConnMessage.wire.GetInt();
				int x = connection.inConnMessage.wire.GetInt();
				// A value of 1 marks a Unicode server; outbound strings then use the Unicode
				// locale.
				connection.ConnectionInfo.isUnicodeServer = (x == 1);
				if (connection.ConnectionInfo.isUnicodeServer)
					connection.outConnMessage.wire.m_locale = DBList.UNICODELOCALE;
				connection.ConnectionInfo.serverLocale = connection.readServerEncoding();
				connection.IRISJob = connection.inConnMessage.wire.GetString();
				connection.ConnectionParams.Namespace = connection.inConnMessage.wire.GetString();
				setAdditionalClassPath();
				disableOutputRedirect = connection.inConnMessage.wire.GetBoolean();
				// Only the first gateway in the process to connect installs the redirect streams;
				// later ones reuse them.
				if (!outputStreamsInitialized) 
				{
					initializeOutputRedirection();
				}
				//register and redirect output
				if (!disableOutputRedirect)
				{
					outputRedirect.register();
					errorRedirect.register();
				}

				bool old = connection.inConnMessage.wire.GetBoolean();
				int serverProtocolLevel = connection.inConnMessage.wire.GetInt();
				// The connection's protocol level becomes the lower of its own and the server's.
				// For example, an own level of 70 against a server level of 65 gives 65.
				if (connection.ConnectionInfo.protocolVersion > serverProtocolLevel)
					connection.ConnectionInfo.protocolVersion = serverProtocolLevel;
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> CONNECT");
				if (gatewayProtocolVersion < 0) gatewayProtocolVersion = PROTOCOL_VERSION;
				connection.outConnMessage.wire.writeHeader(MESSAGE_CONNECT);
				// The reply carries the gateway version and the negotiated protocol level.
				connection.outConnMessage.wire.Set(gatewayProtocolVersion);
				connection.outConnMessage.wire.Set(connection.ConnectionInfo.protocolVersion);
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << CONNECT \n\n");
			} 
			catch (System.Exception e) 
			{
				processException(e);
			}
		}

		/// <summary>
		/// Replaces Console.Out and Console.Error with PrintStream wrappers over writers on the
		/// standard handles. AutoFlush makes those writers flush after every write.
		/// </summary>
		private void initializeOutputRedirection() 
		{
			if (!outputStreamsInitialized)
			{
				lock(outputStreamLock)
				{
					StreamWriter originalOutputStream = new StreamWriter(Console.OpenStandardOutput());
					originalOutputStream.AutoFlush = true;
					// The writers are also kept on this instance, but outputRedirect and
					// errorRedirect are static and outlive it.
					this.originalOutputStream = originalOutputStream;
					outputRedirect = new PrintStream(this.originalOutputStream);
					System.Console.SetOut(outputRedirect);
					StreamWriter originalErrorStream = new StreamWriter(Console.OpenStandardError());
					originalErrorStream.AutoFlush = true;
							
					this.originalErrorStream = originalErrorStream;
					errorRedirect = new PrintStream(this.originalErrorStream);
					Console.SetError(errorRedirect);

					outputStreamsInitialized = true;
				}
			}
		}

		/// <summary>
		/// Reads an oref and a method name, looks up the public method of that name on the
		/// registered object, and records it for updateOrefRegistry or cleanUp to invoke. An
		/// unknown oref, or a lookup that throws, is reported to the server as an exception.
		/// Registering the same object again replaces its entry.
		/// </summary>
		private void registerOnDestructCallback()
		{
			try 
			{
				string oref = connection.inConnMessage.wire.GetString();
				string functionName = connection.inConnMessage.wire.GetString();
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> REGISTER_ON_DESTRUCT_CALLBACK");
				Object myObj = orefRegistry[oref];
				if (myObj == null)
					throw new GatewayException("Unable to register destruct callback - no matching object was found");
				MethodInfo method = myObj.GetType().GetMethod(functionName);
				if (onDestructRegistry == null) 
					onDestructRegistry = new Hashtable();				
				onDestructRegistry[myObj] = method;
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << REGISTER_ON_DESTRUCT_CALLBACK \n\n");
			} 
			catch (System.Exception e) 
			{
				processException(e);
			}
		}

		/// <summary>
		/// Invokes every recorded callback on its object with no arguments. The table is not
		/// emptied here.
		/// </summary>
		private void clearDestructRegistry() 
		{
			MethodInfo method;
			IEnumerator e = onDestructRegistry.Keys.GetEnumerator();			
			while (e.MoveNext()) 
			{
				method = (MethodInfo)onDestructRegistry[e.Current];
				method.Invoke(e.Current, null);
			}
		}

		/// <summary>
		/// Indexes the assembly, then loads depth first each referenced assembly whose name is not
		/// indexed yet. It tries Assembly.Load on the reference first, then a .dll of that name
		/// beside the referencing assembly's file. A reference that cannot be loaded is passed on
		/// as null, which the recursive call ignores.
		/// </summary>
		private void addAssemblyClassPath(Assembly assemb)
		{
			if (assemb != null)
			{
				// Add throws on a name that is already indexed; both callers check the name first.
				assemblyList.Add(assemb.GetName().Name, assemb);

				Assembly assemb2 = null;
				foreach (AssemblyName asb in assemb.GetReferencedAssemblies()) 
				{
					if (!assemblyList.ContainsKey(asb.Name)) 
					{
						try 
						{
							assemb2 = Assembly.Load(asb);
							if (connection.ConnectionParams.logFile != null)
								connection.ConnectionParams.logFile.logPlain("Loading Load(assembly): " + asb.Name);
						
						}
						catch{
							// The directory of the referencing file plus the reference name and
							// ".dll". For example, C:\app\Lib.dll referencing Util gives
							// C:\app\Util.dll.
							string name = assemb.Location.Substring(0,assemb.Location.LastIndexOf("\\") + 1) + asb.Name + ".dll";
							try 
							{
								assemb2 = Assembly.LoadFrom(name);
								if (connection.ConnectionParams.logFile != null)
									connection.ConnectionParams.logFile.logPlain("Loading Assembly: " + name);						
							} 
							catch 
							{
								if (connection.ConnectionParams.logFile != null)
									connection.ConnectionParams.logFile.logApi("Loading LoadFrom(Name) Failure: " + name);
								assemb2 = null;
							}
						}
						addAssemblyClassPath(assemb2);
					}
				}
			}
		}

		/// <summary>
		/// Reads a count and that many paths from the request and loads each one. It uses
		/// Assembly.LoadFrom on the full path and, when that throws, LoadWithPartialName with the
		/// same string. An assembly whose simple name is already indexed is skipped together with
		/// its references. A count of 0 reads nothing more.
		/// </summary>
		private void setAdditionalClassPath()
		{
			int count = connection.inConnMessage.wire.GetInt();
			if (count == 0)
				return;

			int i = 0;
			string assemblyName = null;
			Assembly assemb = null;
			for (; i < count; i++) 
			{
				// Relative paths resolve against the process's current directory.
				assemblyName = Path.GetFullPath(connection.inConnMessage.wire.GetString());
				assemb = null;
				try 
				{
					assemb = Assembly.LoadFrom(assemblyName);
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logPlain("Loading Assembly: " + assemblyName);					
				}
				catch
				{
					assemb = Assembly.LoadWithPartialName(assemblyName);
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logPlain("Loading LoadWithPartialName(shortName): " + assemblyName);
				}
				if (!assemblyList.ContainsKey(assemb.GetName().Name)) 
				{
					addAssemblyClassPath(assemb);
				}
			}
		}

		/// <summary>
		/// Replies with the count and full names of the public types exported by the assembly at
		/// the given path, in the order GetExportedTypes gives them. Errors are reported through
		/// processException.
		/// </summary>
		private void getAvailableClasses()
		{
			// This lock re-enters the one run already holds on this thread.
			lock(this)
			{
				try 
				{
					string name = Path.GetFullPath(connection.inConnMessage.wire.GetString());
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi(" >> GET_AVAILABLE_CLASSES: " + name);
					Type[] types = null;
					if (name != null && !name.Equals("")) 
						types = Assembly.LoadFrom(name).GetExportedTypes();
					connection.outConnMessage.wire.writeHeader(MESSAGE_GET_AVAILABLE_CLASSES);
					connection.outConnMessage.wire.Set(types.Length);
					for (int i = 0; i < types.Length; i++) 
					{
						connection.outConnMessage.wire.Set(types[i].FullName);
					}
					connection.outConnMessage.send(0);
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi(" << GET_AVAILABLE_CLASSES \n\n");
				} 
				catch (System.Exception e) 
				{
					processException(e);
				}
			}
		}

		/// <summary>
		/// Reads a class or .dll name, extra assembly paths and more exclusion prefixes, in that
		/// order, then hands generation to Generator. A .dll is handled once for each of its
		/// exported types; a class name is handled once. The added prefixes stay in the exclusions
		/// for later requests on this gateway.
		/// </summary>
		private void generateClasses()
		{
			lock(this)
			{
				try 
				{
					string name = connection.inConnMessage.wire.GetString();
					setAdditionalClassPath();
					int count = connection.inConnMessage.wire.GetInt();
					int i = 0;
					for (; i < count; i++) 
					{
						exclusions.Add(connection.inConnMessage.wire.GetString());
					} 
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi(" >> GENERATE_CLASSES: " + name);
					// A name ending in ".dll" is taken as an assembly path; anything else is taken
					// as a class name.
					if (name.EndsWith(".dll")) 
					{
						generateDll(Path.GetFullPath(name));
					} 
					else 
					{
						new Generator(this).generate(name, 0);
					}
					connection.outConnMessage.wire.writeHeader(MESSAGE_GENERATE_CLASSES);
					connection.outConnMessage.send(0);
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi(" << GENERATE_CLASSES \n\n");
				} 
				catch (System.Exception e) 
				{
					processException(e);
				}
			}
		}

		/// <summary>
		/// One Generator instance is reused for all exported types of the assembly.
		/// </summary>
		private void generateDll(string name) 
		{
			Type[] types = Assembly.LoadFrom(name).GetExportedTypes();
			Generator gen = new Generator(this);
			for (int i = 0; i < types.Length; i++) 
			{
				gen.generate(types[i].FullName, 0);
			}
		}

		/// <summary>
		/// Reads count released orefs from the request and forgets each one, running its destruct
		/// callback first when one is registered. Callers invoke this before reading their own
		/// arguments, because the released orefs come first in the body.
		/// </summary>
		private void updateOrefRegistry(int count)
		{
			for (int i = 0; i < count; i++) 
			{
				string oref = connection.inConnMessage.wire.GetString();
				if (onDestructRegistry != null && onDestructRegistry.Count > 0) 
				{
					Object myObj = orefRegistry[oref];
					MethodInfo method = (MethodInfo)onDestructRegistry[myObj];
					if (method != null)
						method.Invoke(myObj, null);
					onDestructRegistry.Remove(myObj);
				}
				orefRegistry.Remove(oref);
			}
		}

		/// <summary>
		/// Resolves a member name on a class to what executeMethod dispatches on. One matching
		/// constructor or method gives its ConstructorInfo or MethodInfo; several give an ArrayList
		/// of them. A name starting with get or set that matches no method gives the public field,
		/// or else the property, named by the rest. Results are cached in the static calledCache,
		/// so later calls skip reflection.
		/// </summary>
		private Object findMember(string className, string methodName, int whatToLookFor)//0=any 1=constructor only
		{
			// The cache key is the class name plus the member name only; a hit returns at once.
			Hashtable cache = (Hashtable) calledCache[className];
			Object cachedMethod;
			if (cache != null) 
			{
				cachedMethod = cache[methodName];
				if (cachedMethod != null) 
				{
					return cachedMethod;
				}
			} 
			else 
			{
				cache = new Hashtable();
				calledCache[className] = cache;
			}
			Type clazz = loadClass(className);
			if (clazz == null) 
			{
				throw new GatewayException("Class not found: " + className);
			}
			int i;
			// A member name equal to the class name also resolves to constructors, even in
			// FIND_ANY mode.
			if(whatToLookFor == FIND_CONSTRUCTOR || className.Equals(methodName))
			{
				ConstructorInfo[] constructors = (ConstructorInfo[]) allConstructors[className];
				if (constructors == null) 
				{
					constructors = clazz.GetConstructors();
					allConstructors[className] = constructors;
				}
				if (constructors == null || constructors.Length == 0) 
				{
					throw new GatewayException("Constructor not found: " + className);
				}
				if (constructors.Length == 1) 
				{
					cache[methodName] = constructors[0];
					return (constructors[0]);
				} 
				else 
				{
					ArrayList ret = new ArrayList(constructors.Length);
					for (i = 0; i < constructors.Length; i++) 
					{						
						ret.Add(constructors[i]);
					}
					cache[methodName] = ret;
					return ret;
				}	
			}
			MethodInfo[] allClassMethods = (MethodInfo[]) allMethods[className];
			if (allClassMethods == null) 
			{
				// Only public instance and static methods are considered.
				allClassMethods = clazz.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
				allMethods[className] = allClassMethods;
			}
			ArrayList methods = new ArrayList();
			for (i = 0; i < allClassMethods.Length; i++) 
			{
				if (allClassMethods[i].Name.Equals(methodName)) 
				{
					methods.Add (allClassMethods[i]);
				}
			}
			allClassMethods = null;
			if (methods.Count == 1) 
			{
				cache[methodName] = methods[0];
				return (MethodInfo)methods[0];
			} 
			else if (methods.Count > 1)
			{
				cache[methodName] = methods;
				return methods;			
			}
			// For example, getCount with no method named getCount looks for a public field Count,
			// then a property Count; a name starting with neither prefix throws.
			if (!methodName.StartsWith("get") && !methodName.StartsWith("set"))
			{
				throw new GatewayException("Member not found: " + methodName);				
			}
			else
			{
				MemberInfo member = clazz.GetField(methodName.Substring(3, methodName.Length - 3), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
				if(member == null)
					member = clazz.GetProperty(methodName.Substring(3, methodName.Length - 3), BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
				if (member == null){
					throw new GatewayException("Member not found: " + methodName);
				}
				cache[methodName] = member;
				return member;
			}
		}

		/// <summary>
		/// Handles EXECUTE_METHOD. It drops released orefs, reads the target oref and member name,
		/// and resolves the member on a class chosen from the registered object and orefToClassMap.
		/// It then invokes, reads or writes the member and sends the reply. Any failure, including
		/// a lookup that finds nothing, goes to the server through processException instead.
		/// </summary>
		private void executeMethod()
		{
			try 
			{
				int count = connection.inConnMessage.wire.GetInt();
				if (count > 0)
				{
					updateOrefRegistry(count);
				}
				string oref=connection.inConnMessage.wire.GetString();
				string methodName=connection.inConnMessage.wire.GetString();
				
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> EXECUTE_METHOD: " + methodName);
				string className=(string)orefToClassMap[oref];
				if(className==null)
					className=oref;

				Object currentObject;
				Object obj = orefRegistry[oref];
				Object ret;
				// The class searched is chosen as follows. The object's runtime type is used when
				// the mapped class is System.Object. The mapped class is used when there is no
				// object, when it names the object's exact type, or when the object's type
				// IsAssignableFrom it. Otherwise the runtime type is used. For example, an oref
				// mapped to System.Object that holds a StringBuilder searches StringBuilder.
				if (className.Equals("System.Object") && obj != null && !obj.GetType().FullName.Equals("System.Object")) 
				{
					ret = findMember(obj.GetType().FullName, methodName, FIND_ANY);
				} 
				else if (obj == null || className.Equals(obj.GetType().FullName) || obj.GetType().IsAssignableFrom(loadClass(className))) 
				{
					ret = findMember(className, methodName, FIND_ANY);
				} 
				else 
				{
					ret = findMember(obj.GetType().FullName, methodName, FIND_ANY);
				}
				if (ret is MethodInfo) 
				{
					executeInstanceMethod((MethodInfo)ret, methodName, oref);
				} 
				else if (ret is ConstructorInfo) 
				{
					executeConstructor((ConstructorInfo)ret, oref);
				} 
				else if (ret is FieldInfo) 
				{
					currentObject = orefRegistry[oref];
					// For a field or property, the get or set prefix of the requested name picks a
					// read or a write. A value that is read goes through updateOref before the
					// reply header is written, because registering a new object starts its own
					// exchange on the outbound wire.
					if (methodName.StartsWith("get")) 
					{
						Object obj2 = ((FieldInfo)ret).GetValue(currentObject);
						updateOref(((FieldInfo)ret).FieldType, obj2);
						connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
						marshalReturnValue(((FieldInfo)ret).FieldType, obj2);
					} 
					else if (methodName.StartsWith("set")) 
					{
						connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
						executeSetter((FieldInfo)ret, currentObject);
					}
				} 
				else if (ret is PropertyInfo) 
				{
					currentObject = orefRegistry[oref];
					if (methodName.StartsWith("get")) 
					{
						Object obj2 = ((PropertyInfo)ret).GetValue(currentObject, null);
						updateOref(((PropertyInfo)ret).PropertyType, obj2);
						connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
						marshalReturnValue(((PropertyInfo)ret).PropertyType, obj2);
					} 
					else if (methodName.StartsWith("set"))
					{
						connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
						executeSetter((PropertyInfo)ret, currentObject);
					}
				} 
				else if (ret is ArrayList)
				{
					executeOverloadedMethod((ArrayList)ret, methodName, oref);
				}
				// One send covers every branch; each branch has already filled the wire after its
				// header.
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << EXECUTE_METHOD \n\n");
			}
			catch (System.Exception e)
			{
				processException(e);
			}
		}

		/// <summary>
		/// Invokes a single resolved method on the registered object, or with a null target when
		/// the method is static, then lets processReturns write the reply. A parameter count of -1
		/// means one argument follows for each declared parameter, read in that parameter's own
		/// type.
		/// </summary>
		private void executeInstanceMethod(MethodInfo method, string methodName, string oref)
		{
			Object dotNetObject = orefRegistry[oref];
			if (dotNetObject == null && !method.IsStatic) 
			{
				throw new System.Exception("Corresponding DotNet object not found: make sure you called a constructor");
			}
			int paramCount = connection.inConnMessage.wire.GetInt();
			ParameterInfo[] types = null;
			if (paramCount == -1) 
			{
				types = method.GetParameters();
				paramCount = types.Length;
			}
			Object ret;
			object[] args = null;
			if (paramCount == 0)
			{
				types = null;
				try 
				{
					ret = method.Invoke(dotNetObject, null);
				}
				catch (TargetInvocationException ex) 
				{
					// An exception thrown by the method is unwrapped from
					// TargetInvocationException and becomes the inner exception, so
					// processException reports the real cause.
					throw new System.Exception("executeInstanceMethod", ex.GetBaseException());
				}
			}
			else
			{
				args = unmarshalParameters(paramCount, types);
				Hashtable refParams = new Hashtable();
				// For each out parameter, the oref of the incoming argument object is looked up
				// before the call. After the call, that oref is bound to whatever object the
				// method left in that slot.
				for (int i=0; i < types.Length; i++)
				{
					if (types[i].IsOut)
					{					
						refParams.Add(i, orefRegistryLookup(args[i]));
					}
				}
				try 
				{				
					ret = method.Invoke(dotNetObject, args);
				}
				catch (TargetInvocationException ex) 
				{
					throw new System.Exception("executeInstanceMethod", ex.GetBaseException());
				}
				foreach (DictionaryEntry refParam in refParams)
				{
					// Orefs containing "@%Library", and arguments that had no oref, are not
					// rebound.
					if (!refParam.Equals(null) && refParam.Key != null && refParam.Value != null && !((String)refParam.Value).Contains("@%Library")) 
					{
						orefRegistry[refParam.Value] = args[(int)refParam.Key];
					}
				}
			}

			processReturns(method.ReturnType, ret, types, args, false);
		}

		/// <summary>
		/// Writes the EXECUTE_METHOD reply: the return value, then one slot per argument, then the
		/// captured console output. New objects in the return value and in out arguments are
		/// registered through updateOref before writeHeader, because registering can send its own
		/// object-created message.
		/// </summary>
		private void processReturns(Type returnType, Object ret, ParameterInfo[] parameterTypes, Object[] args, bool overloadHasReturnValue)
		{
			// A return declared as System.Object is marshalled by the value's runtime type, and a
			// Nullable<T> as T. For example, a method declared to return object that returns an
			// int is sent as System.Int32.
			if (ret != null && returnType.FullName.Equals("System.Object"))
			{
				returnType = ret.GetType();
			}
			if (returnType.IsGenericType && returnType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
			{
				returnType = Nullable.GetUnderlyingType(returnType);
			}
			if (!returnType.FullName.Equals("System.Void")) 
			{
				updateOref(returnType, ret);
			}

			if (args != null)
			{
				for (int i = 0; i < parameterTypes.Length; i++) 
				{
					if (parameterTypes[i].IsOut) 
					{
						updateOref(parameterTypes[i].ParameterType, args[i]);
					}
				}
			}
			
			connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
			if (!returnType.FullName.Equals("System.Void")) 
			{
				marshalReturnValue(returnType, ret);
			} 
			else if (overloadHasReturnValue)
			{
				connection.outConnMessage.wire.SetUndefined();
			}
			// args is null when no arguments were read, and then no argument slots follow.
			if (args != null) 
			{
				marshalArguments(args);
			}
			redirectOutput();
		}

		/// <summary>
		/// Writes one slot per argument, in order. Array arguments are written in full through
		/// marshalArray, so their contents after the call reach the server. Null, value-type and
		/// other object arguments are each written as undefined.
		/// </summary>
		private void marshalArguments(Object[] args) 
		{
			for (int i = 0; i < args.Length; i++) 
			{
				if (args[i] == null || args[i].GetType().IsValueType)
				{
					connection.outConnMessage.wire.SetUndefined();
				}
				else if (args[i].GetType().IsArray) 
				{
					string baseClass = args[i].GetType().GetElementType().FullName;
					marshalArray(connection.outConnMessage.wire, args[i], args[i].GetType().GetElementType().FullName);
				} 
				else
				{
					connection.outConnMessage.wire.SetUndefined();
				}
			}
		}

		/// <summary>
		/// Handles a member name with several candidates; the cardinality read first decides how
		/// the arguments arrive. -1 means read them in the first candidate's parameter types and
		/// use that candidate. 0 means no arguments. A positive n means n entries, each a server
		/// type name followed by a value, from which findConstructor or findMethod picks the
		/// overload. A name equal to the class name constructs and registers a new object; any
		/// other name is invoked and answered through processReturns.
		/// </summary>
		private void executeOverloadedMethod(ArrayList methods, string methodName, string oref)
		{
			Object dotNetObject = orefRegistry[oref];
			string className = (string) orefToClassMap[oref];
			if (className == null) 
			{
				className = oref;
			}
			System.Type clazz = loadClass(className);
			int cardinality = connection.inConnMessage.wire.GetInt();
			ParameterInfo[] parameterTypes = null;
			Object[] args = null;
			Type[] overloadParameterTypes = null;
			if (cardinality == -1) 
			{
				parameterTypes = ((MethodInfo)methods[0]).GetParameters();
				args = unmarshalParameters(parameterTypes.Length, parameterTypes);
			} 
			else if (cardinality == 0) 
			{
				parameterTypes = null;
			} 
			else 
			{
				args = unmarshalOverloadParameters(cardinality, out overloadParameterTypes);	
			}
			if (methodName.Equals(className)) 
			{
				//CONSTRUCTOR
				connection.outConnMessage.wire.writeHeader(MESSAGE_GET_DOTNET_PROXY);
				// overloadParameterTypes is null unless the cardinality was positive, so for 0 and
				// -1 only the parameterless constructor is looked up. When none exists,
				// cardinality 0 falls back to Activator.CreateInstance, which also builds value
				// types that declare no constructor, while -1 throws.
				ConstructorInfo constructor = findConstructor(clazz, overloadParameterTypes, args);
				if (constructor == null) 
				{
					if (parameterTypes == null) 
					{
						try 
						{
							dotNetObject = Activator.CreateInstance(clazz);
						}
						catch (Exception e)
						{
							throw e.GetBaseException();
						}
					}
					else
					{
						throw new System.Exception("No mathching constructor found; parameters: " + parameterTypes);
					}		
				}
				else
				{
					try 
					{
						dotNetObject = constructor.Invoke(args);
					} 
					catch (TargetInvocationException e) 
					{
						throw new System.Exception("executeOverloadedMethod", e.GetBaseException());
					}				
				}
				// Binding the oref links the server proxy to the new object; the reply after the
				// GET_DOTNET_PROXY header carries only the captured output.
				if (oref != null && !oref.Contains("@%Library")) 
				{
					orefRegistry[oref] = dotNetObject;
				}
				redirectOutput();
			} 
			else 
			{
				//METHOD
				connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
				// Reset here because findMethod sets it when any same-named method returns a
				// value.
				overloadHasReturnValue = false;
				MethodInfo method;
				if (cardinality == -1) 
				{
					method = (MethodInfo)methods[0];
				} 
				else 
				{
					// findMethod can convert entries of args in place to the chosen overload's
					// parameter types.
					method = findMethod(clazz, methodName, overloadParameterTypes, args);
					parameterTypes = method.GetParameters();
				}
				if (method == null) 
				{
					throw new System.Exception("Method not found: " + methodName + " parameters: " + parameterTypes);
				}
				if (dotNetObject == null && !method.IsStatic)
				{
					throw new System.Exception("Corresponding DotNet object not found: make sure you called a constructor");
				}
				Object ret;
				try 
				{
					ret = method.Invoke(dotNetObject, args);
				} 
				catch(TargetInvocationException e) 
				{
					throw new System.Exception("executeOverloadedMethod", e.GetBaseException());
				}
				processReturns(method.ReturnType, ret, parameterTypes, args, overloadHasReturnValue);
			}
		}

		/// <summary>
		/// Chooses a constructor for the argument types guessed from the server. It tries an exact
		/// GetConstructor match first. Otherwise it takes every constructor with the same parameter
		/// count whose parameters all pass compareTypes. Exactly one candidate wins and has its
		/// arguments converted in place; none gives null; several throw. For example, a guessed
		/// (Int32) against constructors (long) and (string) matches both and throws.
		/// </summary>
		private ConstructorInfo findConstructor(Type clazz, Type[] parameterTypes, Object[] args)
		{
			try 
			{
				// A null type list means no arguments, so only the parameterless constructor is
				// considered.
				if (parameterTypes == null)
				{
					return clazz.GetConstructor(new Type[] {});
				}
			} 
			catch (MethodAccessException)
			{
				return null;
			}
			ConstructorInfo ret = clazz.GetConstructor(parameterTypes);
			if (ret != null)
				return ret;
			ConstructorInfo[] constructors = (ConstructorInfo[]) allConstructors[clazz.FullName];
			if (constructors == null) 
			{
				constructors = clazz.GetConstructors();
				allConstructors[clazz.FullName] = constructors;
			}

			int count;
			ParameterInfo[] types;
			ArrayList cons = new ArrayList();
			int i = 0;
			for (; i < constructors.Length; i++)
			{
				count = 0;
				types = constructors[i].GetParameters();
				if (types.Length == parameterTypes.Length)
				{
					for (int j = 0; j < parameterTypes.Length; j++) 
					{
						if (compareTypes(parameterTypes[j], types[j].ParameterType))
						{
							count++;
						}
					}
					if (count == parameterTypes.Length) 
					{	
						cons.Add(constructors[i]);
					}
				}
			}
			if (cons.Count == 0) 
			{
				return null;
			} 
			else if (cons.Count == 1) 
			{
				ret = (ConstructorInfo)cons[0];
				types = ret.GetParameters();
				i = 0; 
				for(; i < types.Length; i++) 
				{
					// Conversion happens only where the runtime type differs from the declared
					// one; recastArgument returns an assignable value unchanged.
					if (args[i].GetType() != types[i].ParameterType)
					{
						args[i] = recastArgument(args[i], types[i].ParameterType);
					}					
				}
				cons = null;
				return ret;
			} 
			else 
			{
				throw new System.Exception("Constructor not found: ambiguous parameter types");
			}
		}

		/// <summary>
		/// Picks a method for the guessed argument types. It tries GetMethod with the exact types
		/// first. Otherwise it takes the unique public method of that name whose parameter count
		/// equals the argument count and whose parameters all pass compareTypes, then recasts the
		/// arguments in place. Several matches throw; none returns null. The scan over same-named
		/// methods runs even when the exact lookup succeeded, because it also sets
		/// overloadHasReturnValue.
		/// </summary>
		private MethodInfo findMethod(Type clazz, string methodName, Type[] parameterTypes, Object[] args)
		{
			int i;
			MethodInfo ret = null;
			try 
			{	
				if (parameterTypes == null) 
				{
					ret = clazz.GetMethod(methodName, new Type[] {});
				} 
				else 
				{
					ret = clazz.GetMethod(methodName, parameterTypes);
				}
			} 
			catch (MethodAccessException) 
			{			
			}
			// The number of arguments sent, or 0 when no type list was read.
			int cardinality = 0;
			if (parameterTypes != null) 
			{
				cardinality = parameterTypes.Length;
			}
			MethodInfo[] allClassMethods = (MethodInfo[]) allMethods[clazz.FullName];
			if (allClassMethods == null) 
			{
				allClassMethods = clazz.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
				allMethods[clazz.FullName] = allClassMethods;
			}
			ArrayList methods = new ArrayList();
			for (i = 0; i < allClassMethods.Length; i++) 
			{
				if (allClassMethods[i].Name.Equals(methodName)) 
				{
					// The Name test comes first because a return type that is a generic parameter
					// named T has a null FullName.
					if (allClassMethods[i].ReturnType.Name.Equals("T") || !allClassMethods[i].ReturnType.FullName.Equals("System.Void")) 
					{
						overloadHasReturnValue = true;
					}
					if (allClassMethods[i].GetParameters().Length == cardinality)
					{
						methods.Add(allClassMethods[i]);
					}
				}
			}
			if (ret != null) 
			{
				return ret;
			} 
			if (methods.Count == 0) 
			{
				return null;
			}
			int count;
			ParameterInfo[] types;
			ArrayList meths = new ArrayList();
			for (i = 0; i < methods.Count; i++)
			{
				count = 0;
				types = ((MethodInfo)methods[i]).GetParameters();
				for (int j = 0; j < cardinality; j++) 
				{
					if (compareTypes(parameterTypes[j], types[j].ParameterType))
					{
						count++;
					}
				}
				if (count == cardinality) 
				{	
					meths.Add(methods[i]);
				}
			}
			methods.Clear();
			methods = null;
			if (meths.Count == 0) 
			{
				return null;
			} 
			if (meths.Count == 1) 
			{
				ret = (MethodInfo)meths[0];
				types = ret.GetParameters();
				i = 0;
				for(; i < types.Length; i++) 
				{
					// Parameters declared as object take the argument as it is.
					if (types[i].ParameterType != typeof(Object) && args[i].GetType() != types[i].ParameterType)
					{
						args[i] = recastArgument(args[i], types[i].ParameterType);
					}					
				}
				meths = null;
				return ret;
			}
			throw new System.Exception("Multiple matches found for overloaded method: " + methodName);
		}

		/// <summary>
		/// Converts an argument the server sent as Int32 to a declared Int16, Int64, Single,
		/// Double, String or Boolean, and a string to a Type through loadClass. Other inputs and
		/// targets come back unchanged. Examples: 5 to Int64 gives 5L, 5 to String gives "5", 0 to
		/// Boolean gives false, and 7 to Boolean gives true.
		/// </summary>
		private Object recastArgument(Object arg, Type type)
		{
			if (type.IsAssignableFrom(arg.GetType())) 
			{
				return arg;
			}
			if (arg.GetType() == typeof(System.Int32))
			{
				int i = (int)arg;
				if (type == typeof(System.Int16) || type == System.Type.GetType("System.Int16"))
				{
					return (Int16)i;
				} 
				else if (type == typeof(System.Int64) || type == System.Type.GetType("System.Int64"))
				{
					return (long)i;
				} 
				else if (type == typeof(System.Single) || type == System.Type.GetType("System.Single"))
				{
					return (Single)i;
				} 
				else if (type == typeof(System.Double) || type == System.Type.GetType("System.Double"))
				{
					return (double)i;
				} 
				else if (type == typeof(System.String)) 
				{
					return arg.ToString();
				} 
				else if (type == typeof(System.Boolean) || type == System.Type.GetType("System.Boolean"))
				{
					if (i == 0)
						return false;
					else
						return true;
				}
			} 
			else if (type == typeof(System.Type))
			{
				return loadClass((string)arg);
			}
			return arg;
		}

		/// <summary>
		/// Decides whether an argument whose type was guessed from the server may fill a parameter.
		/// Accepted: any assignable type; an Int32 for Int16, Int64, Single, Double, String,
		/// Boolean or Object; and a String for Type. These are the pairs recastArgument converts.
		/// </summary>
		private bool compareTypes(Type guessedType, Type actualType)
		{
			if (actualType.IsAssignableFrom(guessedType))
				return true;
			if (guessedType == System.Type.GetType("System.Int32"))
			{
				if (actualType == System.Type.GetType("System.Int64") || actualType == System.Type.GetType("System.Single") || actualType == System.Type.GetType("System.Double") || actualType == typeof(System.Int32) || actualType == System.Type.GetType("System.Int16") || actualType == typeof(System.Int16) || actualType == typeof(System.Int64) || actualType == typeof(System.Single) || actualType == typeof(System.Double) || actualType == typeof(System.String) || actualType == System.Type.GetType("System.Boolean") || actualType == typeof(System.Boolean) || actualType == typeof(System.Object))
				{
					return true;
				}
			}
			if (guessedType == typeof(System.String) && actualType == typeof(System.Type))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Builds an object with the single resolved constructor and binds it to the request's
		/// oref, replying with GET_DOTNET_PROXY and the captured output. With a cardinality of -1,
		/// the arguments are read in the constructor's parameter types; otherwise they are read as
		/// n typed entries and passed to Invoke as read.
		/// </summary>
		private void executeConstructor(ConstructorInfo constructor, string oref)
		{
			int cardinality = connection.inConnMessage.wire.GetInt();
			ParameterInfo[] parameterTypes = null;
			Object[] args;
			Type[] overloadedParameterTypes;
			if (cardinality == -1) 
			{
				parameterTypes = constructor.GetParameters();
				cardinality = parameterTypes.Length;
				args = unmarshalParameters(cardinality, parameterTypes);
			} 
			else 
			{
				args = unmarshalOverloadParameters(cardinality, out overloadedParameterTypes);
			}
			Object dotnetObject;
			try 
			{
				dotnetObject = constructor.Invoke(args);
			} 
			catch (TargetInvocationException e) 
			{
				throw new System.Exception("executeConstructor", e.GetBaseException());
			}
			connection.outConnMessage.wire.writeHeader(MESSAGE_GET_DOTNET_PROXY);
			if (oref != null && !oref.Contains("@%Library")) 
			{
				orefRegistry[oref] = dotnetObject;
			}
			redirectOutput();
		}

		/// <summary>
		/// Reads one value in the member's own type and assigns it to the target; the reply has
		/// nothing after the header.
		/// </summary>
		private void executeSetter(MemberInfo member, Object dotNetObject)
		{	
			Object arg;
			Type type;
			if (member is FieldInfo)
			{
				type = ((FieldInfo)member).FieldType;
				arg = unmarshalParameter(type, type.FullName);
				((FieldInfo)member).SetValue(dotNetObject, arg);
			}
			else
			{
				type = ((PropertyInfo)member).PropertyType;
				arg = unmarshalParameter(type, type.FullName);
				((PropertyInfo)member).SetValue(dotNetObject, arg, null);
			}				
		}

		/// <summary>
		/// Handles GET_DOTNET_PROXY. After dropping released orefs, it maps the new oref to the
		/// class name and runs the constructor: executeConstructor for a single constructor,
		/// executeOverloadedMethod for several. The class mapping is recorded before construction,
		/// so it stays even when construction fails.
		/// </summary>
		private void callConstructor()
		{
			try 
			{
				int count = connection.inConnMessage.wire.GetInt();
				if (count > 0) 
				{
					updateOrefRegistry(count);
				}
				string oref = connection.inConnMessage.wire.GetString();
				string className = connection.inConnMessage.wire.GetString();
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> CALL_CONSTRUCTOR");
				Object ret=findMember(className, className, FIND_CONSTRUCTOR);
				
				orefToClassMap[oref] = className;
				
				if (ret is ConstructorInfo)
				{
					executeConstructor((ConstructorInfo)ret, oref);
				} 
				else if (ret is ArrayList)
				{
					executeOverloadedMethod((ArrayList)ret, className, oref);
				} 
				else 
				{
					throw new GatewayException("Constructor not found");
				}
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << CALL_CONSTRUCTOR \n\n");
			}
			catch (System.Exception e)
			{
				processException(e);
			}			
		}

		/// <summary>
		/// Resolves a class name to a Type. The two stream names map to byte[] and char[]. Other
		/// names go through Type.GetType, then every loaded assembly, then the same assembly search
		/// with the last dot replaced by + for a nested type. For example, Outer.Inner that is not
		/// found is retried as Outer+Inner. Failure throws instead of returning null.
		/// </summary>
		internal static Type loadClass(string className)
		{
			if (className.Equals("%GlobalBinaryStream"))
			{
				return typeof(byte[]);
			}
			if (className.Equals("%GlobalCharacterStream"))
			{
				return typeof(char[]);
			}
			Type t = System.Type.GetType(className);
			if (t != null) 
				return t;
			// Only assemblies already in the AppDomain are searched; setAdditionalClassPath and
			// addAssemblyClassPath are what load more.
			Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
			for (int j = 0; j < allAssemblies.Length; j++) 
			{
				t = allAssemblies[j].GetType(className);
				if (t != null)
					return t;
			}
			int index = className.LastIndexOf('.');
			if (index == -1) 
			{
				throw new System.Exception("Class not found: " + className);
			}
			className = className.Substring(0, index) + "+" + className.Substring(index + 1, className.Length - (index + 1));
			for (int j = 0; j < allAssemblies.Length; j++) 
			{
				t = allAssemblies[j].GetType(className);
				if (t != null)
					return t;
			}
			throw new System.Exception("Class not found: " + className);
		}

		/// <summary>
		/// Answers PING with a bare PING header. With bSkipLogging, LogEnable is off during the
		/// send, and the catch turns it back on when the send fails.
		/// </summary>
		private void ping() 
		{
			try
			{
				if (connection.ConnectionParams.logFile != null)
					if (connection.ConnectionParams.logFile.bSkipLogging == true)
						connection.LogEnable = false;
				connection.outConnMessage.wire.writeHeader(MESSAGE_PING);
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					if (connection.ConnectionParams.logFile.bSkipLogging == true)
						connection.LogEnable = true;
			}
			catch(Exception exc)
			{
				connection.LogEnable = true;
				processException(exc);
			}
		}

		/// <summary>
		/// Loads the assembly paths in the request through setAdditionalClassPath, then
		/// acknowledges with a bare header.
		/// </summary>
		private void addToCurrentClasspath() 
		{
			try 
			{
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> ADD_TO_CURRENT_CLASSPATH");
				setAdditionalClassPath();
				connection.outConnMessage.wire.writeHeader(MESSAGE_ADD_TO_CURRENT_CLASSPATH);
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << ADD_TO_CURRENT_CLASSPATH \n\n");
			}
			catch (System.Exception e) 
			{
				processException(e);
			}
		}

		/// <summary>
		/// The result of Type.GetType does not affect the reply; the same bare acknowledgement is
		/// sent when it returns null.
		/// </summary>
		private void loadDotNetClass()
		{
			try 
			{
				string name = connection.inConnMessage.wire.GetString();
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> LOAD_DOTNET_CLASS: " + name);
				System.Type.GetType(name);
				connection.outConnMessage.wire.writeHeader(MESSAGE_LOAD_DOTNET_CLASS);
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << LOAD_DOTNET_CLASS \n\n");
			}
			catch (System.Exception e)
			{
				processException(e);
			}
		}
		
		/// <summary>
		/// Writes an array as a server collection. Element types that TypeMap treats as data types
		/// get a kind name and a length, then the elements: Set for keyword names such as "int",
		/// SetParameter for System.* names, and one raw block for byte and char. A null array is
		/// written as %ListOfDataTypes with length -1, which unmarshalArray reads back as null.
		/// Arrays of other objects become %ListOfObjects of orefs.
		/// </summary>
		private void marshalArray(IRISBufferWrite wire, Object ret, string dotNetType)
		{
			if (ret == null) 
			{
				wire.Set("%ListOfDataTypes");
				wire.Set(-1);
				return;
			}
			int length = ((Array)ret).Length;
			string type = ret.GetType().GetElementType().FullName;
			// The runtime element type replaces the passed name unless it is object; for example,
			// a long[] is handled as System.Int64 whatever name was passed.
			if (!type.Equals("System.Object")) 
			{
				dotNetType = type;
			}
			if (TypeMap.isDotNetDataType(dotNetType))	
			{
				if (dotNetType.Equals("byte") || dotNetType.Equals("sbyte") || dotNetType.Equals("System.Byte") || dotNetType.Equals("System.SByte"))
				{
					wire.Set("%GlobalBinaryStream");		
				} 
				else if (dotNetType.Equals("char") || dotNetType.Equals("System.Char"))
				{
					wire.Set("%GlobalCharacterStream");		
				}
				else
				{
					wire.Set("%ListOfDataTypes");
				}
				wire.Set(length);
			}
			if (dotNetType.Equals("System.String") || dotNetType.Equals("string"))
			{
				for (int i=0; i<length; i++)
				{
					wire.Set(((String[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("int"))
			{		
				for (int i=0; i<length; i++)
				{
					wire.Set(((int[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.Int32"))
			{		
				for (int i=0; i<length; i++)
				{
					wire.SetParameter(((int[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("double"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.Set(((double[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.Double"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.SetParameter(((double[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("float"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.Set(((float[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.Single"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.SetParameter(((float[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("bool"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.Set(((bool[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.Boolean"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.SetParameter(((bool[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("long"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.Set(((long[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.Int64"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.SetParameter(((long[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("short"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.Set(((short[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.Int16"))
			{				
				for (int i=0; i<length; i++)
				{
					wire.SetParameter(((short[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("System.DateTime")) 
			{
				for (int i=0; i<length; i++)
				{
					wire.SetTimestamp(((DateTime[])ret)[i]);
				}
			}
			else if (dotNetType.Equals("byte") || dotNetType.Equals("System.Byte") || dotNetType.Equals("System.SByte"))
			{
				wire.Append((byte[])ret);
			}
			else if (dotNetType.Equals("char") || dotNetType.Equals("System.Char"))
			{
				wire.SetCharArray((char[])ret);
			}
			else if (TypeMap.isDotNetDataType(dotNetType) == false) 
			{
				// For return values, updateOref in processReturns has already registered the
				// elements, so getOrefs finds their orefs without another exchange.
				String[] orefs = getOrefs(dotNetType, ret, length);
				wire.Set("%ListOfObjects");
				wire.Set(length);
				for (int i=0; i<length; i++) 
				{
					wire.Set(orefs[i]);
				}
			} 
			else 
			{
				throw new GatewayException("Unsupported base array type: " + dotNetType);
			}
		}

		/// <summary>
		/// Reads an array in three parts. First comes a server collection name, mapped by TypeMap
		/// to a .NET name, or to the parameter's own array type when the mapping is "other". Then
		/// comes a length, where -1 means null, and then the elements. The element type is the
		/// element type of that array type; for example, System.Int32[] gives System.Int32. byte
		/// and char are read as one raw block, and other object types as orefs looked up in
		/// orefRegistry.
		/// </summary>
		private Object unmarshalArray(Type baseClass)
		{
			string temp = connection.inConnMessage.wire.GetString();
			string type = TypeMap.GetDotNetType(temp);
			if (type.Equals("other")) 
			{
				type = baseClass.FullName;
			}
			int length = connection.inConnMessage.wire.GetInt();
			if (length == -1) 
			{
				return null;
			}
			if (!type.Equals("byte") && !type.Equals("char"))
				type = loadClass(type).GetElementType().FullName;
			if (type.Equals("string") || type.Equals("System.String")) 
			{
				String[] ret = new string[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetString();
				}
				return ret;
			} 
			else if (type.Equals("int"))
			{
				int[] ret = new int[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetInt();
				}
				return ret;
			} 
			else if (type.Equals("System.Int32"))
			{
				int[] ret = new int[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = (int)connection.inConnMessage.wire.GetParameter("System.Int32");
				}
				return ret;
			} 
			else if (type.Equals("double"))
			{
				double[] ret = new double[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetDouble();
				}
				return ret;
			} 
			else if (type.Equals("System.Double"))
			{
				double[] ret = new double[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = (double)connection.inConnMessage.wire.GetParameter("System.Double");
				}
				return ret;
			} 			
			else if (type.Equals("float"))
			{
				float[] ret = new float[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetFloat();
				}
				return ret;
			} 
			else if (type.Equals("System.Single"))
			{
				float[] ret = new float[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = (float)connection.inConnMessage.wire.GetParameter("System.Single");
				}
				return ret;
			} 
			else if (type.Equals("bool"))
			{
				bool[] ret = new bool[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetBoolean();
				}
				return ret;
			} 
			else if (type.Equals("System.Boolean"))
			{
				bool[] ret = new bool[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = (bool)connection.inConnMessage.wire.GetParameter("System.Boolean");
				}
				return ret;
			}
			else if (type.Equals("long"))
			{
				long[] ret = new long[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetLong();
				}
				return ret;
			} 
			else if (type.Equals("System.Int64"))
			{
				long[] ret = new long[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = (long)connection.inConnMessage.wire.GetParameter("System.Int64");
				}
				return ret;
			} 
			else if (type.Equals("short"))
			{
				short[] ret = new short[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetShort();
				}
				return ret;
			} 
			else if (type.Equals("System.Int16"))
			{
				short[] ret = new short[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = (short)connection.inConnMessage.wire.GetParameter("System.Int16");
				}
				return ret;
			} 
			else if (type.Equals("System.DateTime")) 
			{
				DateTime[] ret = new DateTime[length];
				for (int i=0; i<length; i++)
				{
					ret[i] = connection.inConnMessage.wire.GetTimestamp();
				}
				return ret;
			} 
			else if (type.Equals("byte")) 
			{
				// An empty binary or character stream reads as null, not as an empty array.
				if (length == 0) 
				{
					return null;
				}
				return connection.inConnMessage.wire.GetRawByteArray(length);
			} 
			else if (type.Equals("char")) 
			{
				if (length == 0) 
				{
					return null;
				}
				return connection.inConnMessage.wire.GetNullCharacterStream(length);
			} 
			else if (!TypeMap.isDotNetDataType(type)) 
			{
				Array ret = Array.CreateInstance(loadClass(type), length);
				for (int i=0; i<length; i++)
				{
					// An oref with no registered object leaves a null element.
					ret.SetValue(orefRegistry[connection.inConnMessage.wire.GetString()], i);
				}
				return ret;
			} 
			else 
			{
				throw new GatewayException("Unsupported base array type: " + type);
			}
		}

		/// Performs a linear scan of oref registry looking for 
		/// a given instance because the ref param case is rare.
		private string orefRegistryLookup(Object dotNetObject)
		{
			IEnumerator e = orefRegistry.Keys.GetEnumerator();			
			while (e.MoveNext()) 
			{
				// == between two object references compares identity. A distinct object that is
				// only Equals-equal is not found, and a freshly boxed value type never matches.
				if (orefRegistry[e.Current] == dotNetObject) 
				{
					return (string)e.Current;
				}
			}
			return null;
		}

		/// <summary>
		/// Makes sure an object about to be returned has a server oref. Value types, data types and
		/// arrays of data types need none. A single object goes through getOref. An array, or an
		/// array of arrays, sends one object-created request for all elements not yet registered,
		/// naming the innermost element type, and binds the returned orefs in element order.
		/// </summary>
		private void updateOref(Type dotNetType, Object dotNetObject)
		{
			// A by-ref type such as Foo& is reduced to Foo.
			if (dotNetType.IsByRef) 
			{
				dotNetType = dotNetType.GetElementType();
			}
			//if it is a value type or data type or single or multidimensional array of datatypes
			if (dotNetType.IsValueType || TypeMap.isDotNetDataType(dotNetType.FullName) || (dotNetType.IsArray && TypeMap.isDotNetDataType(dotNetType.GetElementType().FullName))) 
			{
				return;
			}
			if (dotNetObject == null) 
			{
				getOref(dotNetType.FullName, dotNetObject);
				return;
			}
			// && binds tighter than ||, so this reads as (has an element type, is not an array,
			// element is not an array) or (no element type and not an array).
			if (dotNetType.HasElementType && !dotNetType.IsArray && !dotNetType.GetElementType().IsArray || !dotNetType.HasElementType && !dotNetType.IsArray) 
			{
				getOref(dotNetType.FullName, dotNetObject);
				return;
			}
			int length = ((Array)dotNetObject).Length;
			string oref;
			
			ArrayList newObjects = new ArrayList();
			for (int i = 0; i < length; i++)
			{
				Object obj = ((Array)dotNetObject).GetValue(i);
				oref = orefRegistryLookup(obj);
				if (oref == null) 
				{
					newObjects.Add(obj);
				}
			}
			if (newObjects.Count == 0) 
			{
				return;
			}
			// All new elements go in one request. The server answers with that many orefs, read
			// after readHeader in the same order as newObjects. This exchange uses the outbound
			// wire, so callers run it before writing their own reply header.
			connection.outConnMessage.wire.writeHeader(MESSAGE_DOTNET_OBJECT_CREATED);
			connection.outConnMessage.wire.Set(newObjects.Count);
			Type baseType = dotNetType;
			if (dotNetType.HasElementType) 
			{
				baseType = dotNetType.GetElementType();
				// Two levels are unwrapped, so for Foo[][] the class sent is Foo's.
				if (baseType.HasElementType)
				{
					baseType = baseType.GetElementType();
				}
			}
			string irisClassName = TypeMap.getIRISClassName(baseType.FullName);
            if (convertToUpper)
            {
                irisClassName = irisClassName.ToUpper();
            }
			connection.outConnMessage.wire.Set(irisClassName);		
			connection.outConnMessage.send(0);
			connection.inConnMessage.readHeader();
			for (int i = 0; i < newObjects.Count; i++) 
			{
				oref = connection.inConnMessage.wire.GetString();
				if (oref != null && !oref.Contains("@%Library")) 
				{
					orefRegistry[oref] = newObjects[i];
					orefToClassMap[oref] = baseType.FullName;
				}
			}		
		}

		//implementation for correct array of arrays (oref_n;...)
		private String[] getOrefs(string dotNetType, Object ret, int length) 
		{
			string oref;
			Object obj;	
			int j = 0;
			String[] orefs = new String[length];
			
			ArrayList newObjects = new ArrayList();
			for (int i = 0; i < length; i++)
			{
				obj = ((Array)ret).GetValue(i);
				oref = orefRegistryLookup(obj);
				if (oref != null) 
				{
					orefs[i] = oref;
				} 
				else 
				{
					newObjects.Add(obj);
				}
			}

			if (newObjects.Count == 0) 
			{
				return orefs;
			}
			connection.outConnMessage.wire.writeHeader(MESSAGE_DOTNET_OBJECT_CREATED);
			connection.outConnMessage.wire.Set(newObjects.Count);
			string irisClassName = TypeMap.getIRISClassName(dotNetType);
            if (convertToUpper)
            {
                irisClassName = irisClassName.ToUpper();
            }
			connection.outConnMessage.wire.Set(irisClassName);
			connection.outConnMessage.send(0);
			connection.inConnMessage.readHeader();
			for (int i = 0; i < newObjects.Count; i++) 
			{
				oref = connection.inConnMessage.wire.GetString();
				if (oref != null && !oref.Contains("@%Library")) 
				{
					orefRegistry[oref] = newObjects[i];
				}
				orefToClassMap[oref] = dotNetType;
				// New objects fill the positions that no registered oref took, in array order.
				while (orefs[j] != null)
					j++;
				orefs[j] = oref;
				j++;
			}
			return orefs;
		}

		/// <summary>
		/// Returns the registered oref for the object, or asks the server to create one for its
		/// class and registers it. After that exchange it writes the EXECUTE_METHOD header and the
		/// type name again, the prefix marshalReturnValue writes before calling here.
		/// </summary>
		private string getOref(string dotNetType, Object dotNetObject) 
		{
			string ret = orefRegistryLookup(dotNetObject);
			if (ret != null) 
			{
				return ret;
			}
			connection.outConnMessage.wire.writeHeader(MESSAGE_DOTNET_OBJECT_CREATED);
			connection.outConnMessage.wire.Set(1);
			string irisClassName = TypeMap.getIRISClassName(dotNetType);
            if (convertToUpper)
            {
                irisClassName = irisClassName.ToUpper();
            }
            connection.outConnMessage.wire.Set(irisClassName);
			connection.outConnMessage.send(0);
			connection.inConnMessage.readHeader();
			ret = connection.inConnMessage.wire.GetString();
			if (ret != null && !ret.Contains("@%Library")) 
			{
				orefRegistry[ret] = dotNetObject;
			}
			orefToClassMap[ret] = dotNetType;
			connection.outConnMessage.wire.writeHeader(MESSAGE_EXECUTE_METHOD);
			connection.outConnMessage.wire.Set(dotNetType);
			return ret;
		}

		/// <summary>
		/// Reports a failure to the server as an EXCEPTION_RAISED message carrying the message and
		/// stack trace, plus those of the inner exception when there is one. The execute paths put
		/// the method's own exception there. If this send also fails, the original error is logged
		/// and rethrown as GatewayException, which ends run's loop.
		/// </summary>
		private void processException(Exception e) 
		{
			try 
			{
				connection.outConnMessage.wire.writeHeader(MESSAGE_EXCEPTION_RAISED);
				if (e.InnerException != null)
				{
					connection.outConnMessage.wire.Set("Error caught by Gateway." + e.Message + "\r\n" + e.StackTrace + "\r\n" + e.InnerException.Message + "\r\n" + e.InnerException.StackTrace + "\r\n");
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi("Error caught by Gateway." + e.Message + "()\r\n" + e.InnerException.Message + "\r\n" + e.InnerException.StackTrace + "\r\n");
				}
				else
				{
					connection.outConnMessage.wire.Set(e.Message + "\r\n" + e.StackTrace + "\r\n");
					if (connection.ConnectionParams.logFile != null)
						connection.ConnectionParams.logFile.logApi(e.Message + "\r\n" + e.StackTrace + "\r\n");
				}
				connection.outConnMessage.send(0);				
			} 
			catch (System.Exception e2) 
			{
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(e.Message + "\r\n" + e.StackTrace + "\r\n");
				writeStackTrace(e2, Console.Error);
				throw new GatewayException(e.Message);
			}
		}

		/// <summary>
		/// The class's timestamp is the last write time of the file its assembly came from, as text
		/// in the current culture's format.
		/// </summary>
		private string getClassLastCompiled(string className) 
		{
			Type t = loadClass(className);
			string path = new Uri(t.Assembly.CodeBase).LocalPath;
			return (new FileInfo(path).LastWriteTime.ToString());
		}

		/// <summary>
		/// Asks the server for its stored timestamp of the class, using the given sequence number
		/// on the send and on the expected reply. Returns null when the server's text equals the
		/// local file time text, otherwise the local text. Because this is plain string equality, a
		/// different date format on either side counts as out of date.
		/// </summary>
		internal String upToDate(string className, int sequenceNumber) 
		{
			string dotNetTimeStamp = getClassLastCompiled(className);
			connection.outConnMessage.wire.writeHeader(MESSAGE_GET_TIMESTAMP);
		    string irisClassName = TypeMap.getIRISClassName(className);
            if (convertToUpper)
            {
                irisClassName = irisClassName.ToUpper();
            }
            connection.outConnMessage.wire.Set(irisClassName);
			connection.outConnMessage.send(sequenceNumber);
			// Any reply type other than GET_TIMESTAMP is treated as a failure.
			if (connection.inConnMessage.readHeader(sequenceNumber) != GET_TIMESTAMP)
			{
				throw new GatewayException("Invalid timestamp for class: " + className);
			}
			string cosTimeStamp = connection.inConnMessage.wire.GetString();
			if (dotNetTimeStamp.Equals(cosTimeStamp)) 
				return null;
			return dotNetTimeStamp;
		}

		//Uses the method's parameter types to read the arguments from the server in the correct type
		private Object[] unmarshalParameters(int cardinality, ParameterInfo[] parameters)
		{
			Object[] args = new Object[cardinality];
			Type type;			
			for (int i = 0; i < cardinality; i++) 
			{
				// A Nullable<T> parameter is read as T.
				type = parameters[i].ParameterType;
				if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
				{
					type = Nullable.GetUnderlyingType(type);
				}
				args[i] = unmarshalParameter(type, type.FullName);
			}
			return args;
		}

		//Converts cos parameter types of overloaded method to .NET parameter types and uses .NET parameter types to read them from server
		private Object[] unmarshalOverloadParameters(int cardinality, out Type[] overloadParameterTypes)
		{
			Object[] args = new Object[cardinality];
			overloadParameterTypes = new Type[cardinality];
			Type type;
			string parameterName, temp;
			for (int i = 0; i < cardinality; i++) 
			{
				temp = connection.inConnMessage.wire.GetString();
				// A name TypeMap marks as a data type is resolved with Type.GetType. Any other
				// name goes through loadClass, and that type's full name is used to read the
				// value.
				parameterName = TypeMap.getDotNetType(temp);
				if (parameterName != null && !TypeMap.isDotNetDataType(parameterName)) 
				{
					type = loadClass(parameterName);
					parameterName = type.FullName;
				} 
				else 
				{
					type = System.Type.GetType(parameterName);
				}
				if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>))) 
				{
					type = Nullable.GetUnderlyingType(type);
				}
				// These guessed types are what findConstructor and findMethod match overloads
				// against.
				overloadParameterTypes[i] = type;
				args[i] = unmarshalParameter(type, parameterName);
			}
			return args;
		}

		//Reads parameter from server depending on parameter type
		private Object unmarshalParameter(Type type, string typeName)
		{
			// Arrays, primitives, strings, StringBuilder and DateTime are read directly. Anything
			// else arrives as a string that is an oref, an enum member name, or plain text.
			if (type.IsArray) 
			{
				return unmarshalArray(type);
			} 
			else if (typeName.Equals("byte")) 
			{
				byte[] b = connection.inConnMessage.wire.GetByteArray();
				// A byte arrives as a byte array and a char as a string; only the first element is
				// used.
				return b[0];
			} 
			else if (typeName.Equals("char")) 
			{
				char[] b = connection.inConnMessage.wire.GetString().ToCharArray();
				return b[0];
			}
			else if (typeName.Equals("short") || typeName.Equals("System.Int16") || typeName.Equals("int") || typeName.Equals("System.Int32") || typeName.Equals("long") || typeName.Equals("System.Int64") || typeName.Equals("double") || typeName.Equals("System.Double") || typeName.Equals("float") || typeName.Equals("System.Single") || typeName.Equals("bool") || typeName.Equals("System.Boolean"))
			{				
				return connection.inConnMessage.wire.GetParameter(typeName);
			} 
			else if (typeName.Equals("System.String")) 
			{
				return connection.inConnMessage.wire.GetString();
			} 
			else if (typeName.Equals("System.Text.StringBuilder")) 
			{
				return new StringBuilder(connection.inConnMessage.wire.GetString());
			}
			else if (typeName.Equals("System.DateTime")) 
			{
				return connection.inConnMessage.wire.GetTimestamp();
			}
			string oref = connection.inConnMessage.wire.GetString();
			Object dotNetObject = null;
			if (oref != null)
			{
				dotNetObject = orefRegistry[oref];
			}
			if (dotNetObject == null)
			{
				// For a by-ref parameter with no registered object, an empty array is supplied
				// when the element is an array type, otherwise null. The oref is reserved for it,
				// so executeInstanceMethod can find that oref and rebind it to the object the call
				// leaves there.
				if (type.IsByRef) 
				{
					Type a = type.GetElementType();
					if (a.IsArray)
					{
						dotNetObject = Array.CreateInstance(a.GetElementType(), 0);
					}
					if (oref != null && !orefRegistry.Contains(oref) && !oref.Contains("@%Library")) 
					{
						orefRegistry.Add(oref, dotNetObject);
					}
					return dotNetObject;
				}
				else if(type.IsEnum)
				{
					// For an enum, the string is a member name; for example, "Friday" for
					// DayOfWeek gives DayOfWeek.Friday.
					return type.GetField(oref).GetValue(null);
				}
				else if(type == typeof(ADO.IRISObject) && oref != null)
				{
					return connection.registry_map_oref_to_object(oref);
				}
				else
				{
					return oref; //this is for String repesentation of Enum (localized string)
				}
			} 
			else 
			{
				return dotNetObject;
			}
		}

		/// <summary>
		/// Writes one return value. Data types get the server type name from cacheTypes and then
		/// the value; dates use their own encodings; arrays go through marshalArray. Any other
		/// object gets its class name and then its oref from getOref, or a null string when the
		/// value is null. A System.Object declaration uses the runtime type.
		/// </summary>
		private void marshalReturnValue(Type returnType, Object ret)
		{
			string dotNetType = returnType.FullName;
			if (ret != null && dotNetType.Equals("System.Object"))
			{
				dotNetType = ret.GetType().FullName;
			}
			if (TypeMap.isDotNetDataType(dotNetType)) 
			{
				string cacheType = (string)cacheTypes[dotNetType];
				connection.outConnMessage.wire.Set(cacheType);
			}
			if (dotNetType.Equals("int"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			} 
			else if (dotNetType.Equals("double"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			} 
			else if (dotNetType.Equals("float")) 
			{
				connection.outConnMessage.wire.SetParameter(ret);
			} 
			else if (dotNetType.Equals("bool")) 
			{
				connection.outConnMessage.wire.SetParameter(ret);
			} 
			else if (dotNetType.Equals("short")) 
			{
				connection.outConnMessage.wire.SetParameter(ret);
			} 
			else if (dotNetType.Equals("long")) 
			{
				connection.outConnMessage.wire.SetParameter(ret);
			} 
			else if (dotNetType.Equals("System.String"))
			{
				connection.outConnMessage.wire.Set((string)ret);
			}
			else if (dotNetType.Equals("System.Int32"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			}
			else if (dotNetType.Equals("System.Boolean"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			}
			else if (dotNetType.Equals("System.Double"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			}
			else if (dotNetType.Equals("System.Single"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			}
			else if (dotNetType.Equals("System.Int64"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			}
			else if (dotNetType.Equals("System.Int16"))
			{
				connection.outConnMessage.wire.SetParameter(ret);
			}
			else if (dotNetType.Equals("System.Time"))
			{
				connection.outConnMessage.wire.SetTime((DateTime)ret);
			}
			else if (dotNetType.Equals("System.DateTime"))
			{
				connection.outConnMessage.wire.SetTimestamp((DateTime)ret);
			}
			else if (dotNetType.Equals("byte"))
			{
				byte[] temp= new byte[1];
				temp[0]=(byte)ret;
				connection.outConnMessage.wire.Set(temp);
			}
			else if (dotNetType.Equals("char"))
			{
				connection.outConnMessage.wire.Set(((char)ret).ToString());
			} 
			else if (returnType.IsArray) 
			{
				marshalArray(connection.outConnMessage.wire, ret, dotNetType);
			} 
			else 
			{
				string cacheType = dotNetType;
                if (convertToUpper)
                {
                    connection.outConnMessage.wire.Set(cacheType.ToUpper());
                }
                else
                {
                    connection.outConnMessage.wire.Set(cacheType);
                }
                if (ret == null) 
				{
					connection.outConnMessage.wire.Set((string)null);
					return;
				}
				if (cacheType == null || cacheType == "")
				{
					cacheType = dotNetType;
				}
				connection.outConnMessage.wire.Set(getOref(cacheType, ret));
			}
		}

		/// <summary>
		/// True when the name starts with any exclusion prefix; for example,
		/// "Microsoft.Win32.Registry" matches the prefix "Microsoft".
		/// </summary>
		internal bool exclude(string name) 
		{
			for (int i=0; i < exclusions.Count; i++) 
			{
				if (name.StartsWith((string)exclusions[i]))
				{
					return true;
				}
			}
			return false;
		}

		private static string byteArrayToString(byte[] byteArray)
		{
			return Encoding.UTF8.GetString(byteArray);
		}
		
		private static byte[] toByteArray(string sourceString)
		{
			
			return Encoding.UTF8.GetBytes(sourceString);
		}
		
		/// <summary>
		/// Writes only the stack trace, not the message, and flushes the writer.
		/// </summary>
		public static void writeStackTrace(Exception throwable, TextWriter stream)
		{
			stream.Write(throwable.StackTrace);
			stream.Flush();
		}

		/// <summary>
		/// Appends two slots to the reply: the buffered stdout text, then the stderr text. Each
		/// slot is undefined when redirection is off or nothing was written.
		/// </summary>
		private void redirectOutput() 
		{
			if (!disableOutputRedirect && outputRedirect.wasWrittenTo()) 
			{
				connection.outConnMessage.wire.Set(outputRedirect.getBufferContents());
			} 
			else 
			{
				connection.outConnMessage.wire.SetUndefined();
			}
			if (!disableOutputRedirect && errorRedirect.wasWrittenTo()) 
			{
				connection.outConnMessage.wire.Set(errorRedirect.getBufferContents());
			} 
			else 
			{
				connection.outConnMessage.wire.SetUndefined();
			}
		}

		/// <summary>
		/// Sends class text to the server after the two names and a chunk count, in chunks of at
		/// most 16000 characters.
		/// </summary>
		internal void loadCOSClass(string javaName, string cosName, string text)
		{
			try 
			{
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> LOAD COS CLASS");
				connection.outConnMessage.wire.writeHeader(MESSAGE_LOAD_COS_CLASS);
				connection.outConnMessage.wire.Set(javaName);
				connection.outConnMessage.wire.Set(cosName);
				if(text.Length<16000)
				{
					connection.outConnMessage.wire.Set(1);
					connection.outConnMessage.wire.Set(text);
				}
				else
				{
					// One chunk for each 16000 characters, the last one possibly shorter.
					int cnt = (text.Length - 1)/16000;
					connection.outConnMessage.wire.Set(cnt+1);
					while(text.Length>16000)
					{
						connection.outConnMessage.wire.Set(text.Substring(0,16000));
						text = text.Substring(16000);
					}
					if(text.Length>0)
						connection.outConnMessage.wire.Set(text);
				}
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << LOAD COS CLASS \n\n");
			}
			catch (System.Exception e)
			{
				processException(e);
			}			
		}

		/// <summary>
		/// Sends the registered object's public fields, except constants, each as a name and a
		/// tagged value from marshalField. The reply is built in a separate buffer because
		/// marshalField can register objects through an object-created exchange on
		/// outConnMessage.wire. The finished buffer then replaces the connection's wire before
		/// send.
		/// </summary>
		private void fetchObject()
		{
			try 
			{
				int count = connection.inConnMessage.wire.GetInt();
				if (count > 0) 
				{
					updateOrefRegistry(count);
				}
				string oref = connection.inConnMessage.wire.GetString();
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> FETCH_OBJECT: " + oref);
				Object obj = orefRegistry[oref];
				
				ArrayList allFields = getAllFields(obj.GetType());
				IRISBufferWrite wire = new IRISBufferWrite(connection.inConnMessage.connection.ConnectionInfo);
				wire.writeHeader(MESSAGE_FETCH_OBJECT);
				wire.Set(allFields.Count);
				for (int i=0;i<allFields.Count;i++) 
				{
					FieldInfo f = (FieldInfo)allFields[i];
					wire.Set(f.Name);					
					marshalField(wire, f.GetValue(obj));					
				}
				connection.outConnMessage.wire = wire;
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << FETCH_OBJECT \n\n");
			}
			catch (System.Exception e)
			{
				processException(e);
			}						
		}

		/// <summary>
		/// Sets named public fields of the registered object from values in the request, reading
		/// each in the field's own type, then acknowledges with a bare header.
		/// </summary>
		private void sendObject()
		{
			try
			{
				int count = connection.inConnMessage.wire.GetInt();
				if (count > 0) 
				{
					updateOrefRegistry(count);
				}
				string oref = connection.inConnMessage.wire.GetString();
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" >> SEND_OBJECT: " + oref);
				Object obj = orefRegistry[oref];
				int cardinality = connection.inConnMessage.wire.GetInt();				
				for (int i = 0; i < cardinality; i++)
				{
					string tempString = connection.inConnMessage.wire.GetString();
					FieldInfo field;
					field = obj.GetType().GetField(tempString);
					field.SetValue(obj, unmarshalParameter(field.FieldType, field.FieldType.FullName));
				}
				connection.outConnMessage.wire.writeHeader(MESSAGE_SEND_OBJECT);
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
					connection.ConnectionParams.logFile.logApi(" << SEND_OBJECT \n\n");
			}
			catch (System.Exception e)
			{
				processException(e);
			}											
		}

		/// <summary>
		/// Tags each value with a kind: 0 for null and data types, 2 for arrays followed by
		/// marshalArray, and 1 for other objects followed by the oref.
		/// </summary>
		private void marshalField(IRISBufferWrite wire, Object value) 
		{
			if (value == null) 
			{
				wire.Set(0);
				wire.SetNull();
				return;
			}
			if(value.GetType().IsArray)
			{
				wire.Set(2);
				marshalArray(wire, value, value.GetType().FullName);
				return;
			}
			string temp = value.GetType().FullName;
			if (TypeMap.isDotNetDataType(temp)) 
			{
				wire.Set(0);
				wire.SetParameter(value);
				return;
			}
			string oref = getOrefShort(value.GetType().FullName, value);
			wire.Set(1);
			wire.Set(oref);
			return;
		}

		/// <summary>
		/// Does the same job as getOref but registers with Add, leaves the class name's case alone,
		/// and does not rewrite the EXECUTE_METHOD header afterwards. fetchObject builds its reply
		/// in a separate buffer.
		/// </summary>
		private string getOrefShort(string dotNetType, Object obj)
		{
			string ret = orefRegistryLookup(obj);
			if (ret != null) 
			{
				return ret;
			}
			connection.outConnMessage.wire.writeHeader(MESSAGE_DOTNET_OBJECT_CREATED);
			connection.outConnMessage.wire.Set(1);
			connection.outConnMessage.wire.Set(TypeMap.getIRISClassName(dotNetType));
			connection.outConnMessage.send(0);
			connection.inConnMessage.readHeader();
			ret = connection.inConnMessage.wire.GetString();
			if (ret != null && !ret.Contains("@%Library")) 
			{
				orefRegistry.Add(ret, obj);
				orefToClassMap.Add(ret, dotNetType);
			}
			return ret;
		}

		private static ArrayList getAllFields(Type type)
		{
			ArrayList ret = new ArrayList();
			// Static fields are read too; FieldInfo.GetValue ignores the target for them.
			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
			foreach (var field in fields) 
			{
				// const fields are static literals with no value per object, so they are skipped;
				// readonly and other static fields are kept.
				if(field.IsLiteral && field.IsStatic)
					continue;
				ret.Add(field);
			}
			
			return ret;
		}

		/// <summary>
		/// Runs a named service. On first use it loads the class, creates one instance with its
		/// parameterless constructor, and caches it along with its public execute(byte[]) method;
		/// later calls reuse both. The bytes returned by execute become the reply body, and an
		/// exception thrown inside execute is unwrapped before it is reported.
		/// </summary>
		private void serviceCall() 
		{
			try 
			{
				string serviceName = connection.inConnMessage.wire.GetString();
				byte[] binaryIn = connection.inConnMessage.wire.GetByteArray();
				if (connection.ConnectionParams.logFile != null)
				{
					connection.ConnectionParams.logFile.logApi(" >> SERVICE_CALL: " + serviceName);
				}
				MethodInfo method;
				bool serviceCachedMethod = serviceMethods.TryGetValue(serviceName, out method);
				Object instance;
				if (!serviceCachedMethod)
				{
					Type clazz = loadClass(serviceName);
					instance = Activator.CreateInstance(clazz);
					services.Add(serviceName, instance);
					method = clazz.GetMethod("execute", new Type[] { typeof( byte[]) });
					serviceMethods.Add(serviceName, method);
				}
				else
				{
					services.TryGetValue(serviceName, out instance);
				}
				byte[] binaryOut = (byte[])method.Invoke(instance, new object[]{binaryIn});
				connection.outConnMessage.wire.writeHeader(MESSAGE_SERVICE_CALL);
				connection.outConnMessage.wire.Set(binaryOut);
				connection.outConnMessage.send(0);
				if (connection.ConnectionParams.logFile != null)
				{
					connection.ConnectionParams.logFile.logApi(" << SERVICE_CALL");
				}
			} 
			catch(TargetInvocationException exc) 
			{
				processException(exc.GetBaseException());
			}
			catch (System.Exception e) 
			{
				processException(e);
			}
		}
	}
}
