/*
 * Gathers facts about the client host once, in static fields shared by every connection:
 * executable name, host name, user name, a packed 12-byte OS description and the host's IP
 * addresses. The static constructor runs SetExeName, SetOSInfo and SetIPAddress in that order, and
 * the other members only read the fields these fill. GetIPAddress picks which address to present
 * for a given server address and maps connections to this host onto the loopback address.
 */
using System;
using System.Net;

namespace  InterSystems.Data.CacheClient
{

	internal static class MachineInfo
	{
		private const string loopBackAddress = "127.0.0.1";

		internal static string exeName = "";

		internal static string hostName = "";
		internal static readonly string userName = "";

		internal static readonly string osArch = "CompactFramework";	

		internal static readonly int osProcessors = 1;
		internal static readonly short osMajorVersion = (short)Environment.OSVersion.Version.Major;
		internal static readonly short osMinorVersion = (short)Environment.OSVersion.Version.Minor;
		internal static readonly int osBuildNumber = Environment.OSVersion.Version.Build;
		internal static readonly short osPlatformID = (short)Environment.OSVersion.Platform;
		internal static readonly string osDotNetVersion = Environment.Version.ToString();
		internal static string ipAddress = "";
		internal static string[] ipAddressArray = null;

		private static byte[] osInfo = new byte[12];

		
		static MachineInfo()
		{
			SetExeName();
			SetOSInfo();
			SetIPAddress();
		}

		internal static string GetIPAddress(string connectIP, string localIP)
		{
			if (string.Compare(connectIP, 0, loopBackAddress, 0, 4) == 0) return loopBackAddress;

			// A server address that matches one of this host's own addresses, over that address's
			// length, is also mapped to loopback; otherwise an explicit localIP wins over the
			// first DNS address.
			for (int i=0;i<ipAddressArray.Length;i++)
			{
				if (string.Compare(ipAddressArray[i], 0, connectIP, 0, ipAddressArray[i].Length) == 0) return loopBackAddress;
			}			
			if (localIP != null) return localIP;
			return ipAddress;
		}

		private static void SetExeName()
		{
			// Keeps only the text after the last backslash; with none, LastIndexOf gives -1, so
			// nothing is removed and an empty name stays empty.
			exeName = exeName.Remove(0, exeName.LastIndexOf("\\")+1);
		}

		private static void SetIPAddress()
		{			
			IPAddress[] ipAddressList = null;
			try
			{
				// Resolves this host's own name; the first address returned becomes the default
				// ipAddress, and the whole list is kept for GetIPAddress. hostName is not set on
				// this path.
				ipAddressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				ipAddressArray = new string[ipAddressList.Length];
				for (int i=0; i<ipAddressList.Length; ++i)
				{
					ipAddressArray[i] = ipAddressList[i].ToString();
					if (i == 0)
					{
						ipAddress = ipAddressArray[0];
					}
				}
			}
			catch(Exception)
			{
				// Any lookup failure falls back to a one-entry list holding the loopback address,
				// so GetIPAddress always has an array to scan.
				hostName = "localhost";
				ipAddress = loopBackAddress;
				ipAddressArray = new string[1];
				ipAddressArray[0] = loopBackAddress;
			}
		}


		/// <summary>
		/// Packs the OS values into osInfo low byte first: bytes 0-1 major version, 2-3 minor
		/// version, 4-7 build number, 8-9 platform ID, 10-11 an architecture code. For example,
		/// major version 10 gives bytes 0x0A, 0x00.
		/// </summary>
		private static void SetOSInfo()
		{
			// Window major version.
			osInfo[0] = (byte)((osMajorVersion & 0x000000ff));
			osInfo[1] = (byte)((osMajorVersion & 0x0000ff00) >> 8);

			// Window minor version.
			osInfo[2] = (byte)((osMinorVersion & 0x000000ff));
			osInfo[3] = (byte)((osMinorVersion & 0x0000ff00) >> 8);
			
			// Win32 build number.
			osInfo[4] = (byte)((osBuildNumber & 0x000000ff));
			osInfo[5] = (byte)((osBuildNumber & 0x0000ff00) >> 8);
			osInfo[6] = (byte)((osBuildNumber & 0x00ff0000) >> 16);
			osInfo[7] = (byte)((osBuildNumber & 0xff000000) >> 24);

			// Windows platform.
			osInfo[8] = (byte)((osPlatformID & 0x000000ff));
			osInfo[9] = (byte)((osPlatformID & 0x0000ff00) >> 8);

			short os_arch;
			// With osArch as declared, the "COMPACTFRAMEWORK" case applies and the code is 0;
			// names starting with "Power", in any case, give 3, and unknown names give 255.
			if (osArch ==  null) os_arch = 0xff;
			else if (osArch.ToUpper().Equals("x86".ToUpper())) os_arch = 0;
			else if (osArch.ToUpper().Equals("Pentium".ToUpper())) os_arch = 0;
			else if (osArch.ToUpper().Equals("AMD64".ToUpper())) os_arch = 0;
			else if (osArch.ToUpper().Equals("IA64".ToUpper())) os_arch = 0;
			else if (osArch.ToUpper().Equals("COMPACTFRAMEWORK".ToUpper())) os_arch = 0;
			else if (osArch.ToUpper().Equals("Alpha".ToUpper())) os_arch = 1;
			else if (osArch.ToUpper().Equals("MIPS".ToUpper())) os_arch = 2;
			else if (String.Compare(osArch, 0,"Power", 0, 5, true)  == 0) os_arch = 3;
			else if (osArch.ToUpper().Equals("sparc".ToUpper())) os_arch = 16;
			else if (osArch.ToUpper().Equals("PA-RISC".ToUpper())) os_arch = 17;
			else os_arch = 255;
			osInfo[10] = (byte)((os_arch & 0x000000ff));
			osInfo[11] = (byte)((os_arch & 0x0000ff00) >> 8);
		}

		internal static string ExeName
		{
			get
			{
				return exeName;
			}
		}

		internal static string MachineName
		{
			get
			{
				return hostName;
			}
		}

		/// <summary>
		/// Returns the shared array itself, so a caller that writes into it changes it for every
		/// later reader.
		/// </summary>
		internal static byte[] OSInfo
		{
			get
			{
				return osInfo;
			}
		}

		internal static string UserName
		{
			get
			{
				return userName;
			}
		}
	}
}
