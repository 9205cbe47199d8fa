using System.Net;
using System.Net.Sockets;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// The address a connection is licensed by: the local address of its socket.
	/// </summary>
	internal static class LicenseId
	{
		internal static string GetLicenseId(Socket socket)
		{
			return ((IPEndPoint)socket.LocalEndPoint).Address.ToString();
		}
	}
}
