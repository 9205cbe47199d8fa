/*
 * Runs a console program that listens on a TCP endpoint, loopback by default, and accepts
 * connections forever. Arguments are read by position. When a certificate thumbprint is given,
 * each client must complete a TLS 1.2 server handshake that requires a client certificate. A
 * missing server certificate ends the program, while other handshake failures drop only that
 * client. Each connection that remains is passed to a new Gateway with the port, log path, TLS
 * stream, assembly list and exclusion flag. Errors outside the per-client handling end the loop
 * and are written to standard error.
 */
namespace InterSystems.Data.IRISClient.Gateway
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;
	using System.IO;
	using System.Security.Authentication;
	using Microsoft.Win32;

	public class DotNetGatewaySS
	{
		[MTAThread]  
		public static void Main(string[] args){
		TcpClient s;
		int port;
		String logFile= "";

		string thumbprint = null;
		SslStream sslStream = null;
		bool ignoreExclusions = false;

 //if we dont specify a host, use: 0.0.0.0 for any interface or 127.0.0.1 for localhost only...
		String lhost = "";
		string basesStr = null;

    	// With no arguments, the program prints the usage text and exits without listening.
    	if (args.Length == 0) {
      		Console.Write("Syntax: DotNetGatewaySS [Port] [Host] [Logfile] [SSLParam] [AssemblyList] [IgnoreExclusions]\n\tPort = number must be supplied; \n\tHost = Optional Host Name or IP Address to listen on ... \n\t\t(\"\" and default listens on 127.0.0.1 Address only); \n\tLogfile = Optional path to logfile; \n\tSSLParam = Optional SSL certificate thumbprint in personal store; \n\tAssemblyList = Optional list of Assemblies to load (Future);\n\tIgnoreExclusions = Optional (pass 1 or true to ignore Microsoft exclusion);\n ");
			return;
		}

		// The port is required, and this parse runs before the try, so a non-numeric value ends
		// the program with an unhandled exception.
		port=Int32.Parse(args[0]);

		// Arguments are positional, so a later one can only be set by supplying all earlier ones.
		// An empty thumbprint or assembly list stays null.
		if(args.Length>1) {
			lhost = args[1];
			if(args.Length>2) {
				logFile=args[2];
				if(args.Length>3) {
					if(args[3] != "")
						thumbprint = args[3];
					if(args.Length>4) {
						if(args[4] != "")
							basesStr = args[4];
						if(args.Length>5){
							// Boolean.TryParse accepts "true" or "false" in any case. If it fails,
							// the integer 1 also counts: "1" fails the Boolean parse, parses as 1
							// and sets true, while "2" leaves the flag false.
							if(!(Boolean.TryParse(args[5], out ignoreExclusions))){
								int ignoreKey;
								if(Int32.TryParse(args[5], out ignoreKey)){
									if(ignoreKey == 1)//1 or true (Pass to ignore (case-sensative) exclusions)
										ignoreExclusions = true;
								}
							}
						}
					}
				}
			}
		}

		try {
			if(lhost.Length==0)
				lhost="127.0.0.1";
        	IPAddress ipAddress = null;

			// A value that is not an IP literal is resolved through DNS, and the first address
			// returned is used.
			if(IPAddress.TryParse(lhost, out ipAddress )==false){
				ipAddress = System.Net.Dns.GetHostEntry(lhost).AddressList[0];
			}
			IPEndPoint localEndPoint = new IPEndPoint(ipAddress, port);
			TcpListener tcpListener = new TcpListener(localEndPoint);
			try{
				// Clearing IPv6Only lets an IPv6 endpoint accept IPv4 clients as well. On an IPv4
				// socket the call throws, and the error is ignored.
				tcpListener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, false);
			}catch {}

			tcpListener.Server.ReceiveBufferSize = 65536;
			tcpListener.Server.SendBufferSize    = 65536;
			tcpListener.Start(5);

//If its there, see if we can open the log for appending. If we cant set it to empty so we wont attempt to log.
			if(logFile!=null && logFile.Length>0){
				try{
					FileStream f = new FileStream( logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
					f.Close();
				}catch (SystemException e) { 
					Console.Write("\nError creating LogFile: " + e.Message + "\nContinuing without logging\n");
					logFile = "";	
				}
			}

			Console.Write("\nListening on IP:Port - " + tcpListener.LocalEndpoint+"\n");

			while (true){
				s = tcpListener.AcceptTcpClient();
				s.Client.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress, true);
				if(thumbprint != null) {
					sslStream = new SslStream(s.GetStream());
					bool noSSLCert = false;
					try {
						X509Certificate seriverWinCert = null;
						X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser );//try user first
						store.Open(OpenFlags.ReadOnly);
						// Removing spaces and uppercasing lets thumbprints copied with spaces or
						// lowercase letters still match. The final true limits results to valid
						// certificates.
						X509CertificateCollection SSLcol = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ","").ToUpper(), true);
						store.Close();

						// The local machine store is searched only when the current user store has
						// no match.
						if(SSLcol.Count==0) {
							store = new X509Store(StoreName.My, StoreLocation.LocalMachine);//try machine
							store.Open(OpenFlags.ReadOnly);
							SSLcol = store.Certificates.Find(X509FindType.FindByThumbprint,thumbprint.Replace(" ","").ToUpper(), true);
							store.Close();
						}
						if(SSLcol.Count>0)
							seriverWinCert = SSLcol[0];
						else {
							Console.WriteLine("No SSL Server Certificate! ");
							noSSLCert = true;
							// Throwing here sends control to the catch below, which closes the
							// client. Because noSSLCert is set, Main then returns and stops
							// listening for good.
							throw new AuthenticationException("No SSL Server Certificate found in the Certificate Store! Exiting.");
						}
						// The handshake requires a client certificate, allows only TLS 1.2 and
						// skips revocation checking.
						sslStream.AuthenticateAsServer(seriverWinCert, //SSL Certificate
											true, //client certificate required
											SslProtocols.Tls12, false); //Protocol in use
					}
					catch (AuthenticationException e){
						Console.WriteLine("Exception: {0}", e.Message);
						if (e.InnerException != null){
   						  Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
						}
						Console.WriteLine ("Authentication failed - closing the client connection.");
						s.Close();
						s = null;
						if(noSSLCert)
							return;
					}
					catch (IOException e){
						// An I/O error during the handshake, such as a client hang-up, only
						// drops this client.
						if(e.Message.Contains("remote party"))
							Console.WriteLine ("Remote client closed the connection.");
						else
							Console.WriteLine ("I/O error during handshake: {0}", e.Message);
						s.Close();
						s = null;
					}
				}//-=-= SSL

				// s is null after any failed handshake, so that client is skipped and the loop
				// waits for the next one.
				if(s!=null)
					new Gateway(s,port,logFile,sslStream, basesStr, ignoreExclusions).Start();
            }//while (true)
		}catch (Exception e) {
			// This is reached by failures in listener setup or accept, or by exceptions thrown
			// from Gateway construction or Start, and it ends the program.
			Console.Error.WriteLine("[DotNet Gateway] Communication link failure!");
			Console.Error.WriteLine(e.ToString());
		}
    	}//main
	}//class
}//namespace
