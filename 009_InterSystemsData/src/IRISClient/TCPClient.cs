/*
 * Wraps the framework TcpClient, passing each constructor straight to the base class and adding
 * internal read-only accessors for its connection state and socket.
 */
namespace InterSystems.Data.IRISClient
{
	using System.Net;
	using System.Net.Sockets;

	internal class TCPClient : System.Net.Sockets.TcpClient 
	{
		public TCPClient() : base() {}

		public TCPClient(AddressFamily family) : base(family) {}

		public TCPClient(IPEndPoint localEP) : base(localEP) {}

		public TCPClient(string hostname, int port) : base(hostname, port) {}

		/// <summary>
		/// Active is protected on TcpClient, so other classes in this assembly read it through this
		/// property.
		/// </summary>
		internal bool active { get { return this.Active; } }

		internal Socket client { get { return this.Client; } }
	}
}
