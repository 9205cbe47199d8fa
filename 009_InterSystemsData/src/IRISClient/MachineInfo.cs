/*
 * Collects facts about the local machine and process once, when the class is first touched, and
 * hands them out through internal properties and fields. Static field initializers read the
 * environment first; the static constructor then trims the executable name, packs OS version,
 * platform and architecture codes into a 12-byte array, and resolves the host's IP addresses.
 * hostName, exeName, ipAddress and ipAddressArray are writable statics that the constructor may
 * change, so values read before it finishes can differ from later ones.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace InterSystems.Data.IRISClient {
    internal static class MachineInfo {

        const string loopBackAddress = "127.0.0.1";
        /// <summary>
        /// Element 0 is the program path; SetExeName later trims it to the file name.
        /// </summary>
        internal static string exeName = Environment.GetCommandLineArgs()[0];
        internal static string hostName = Environment.MachineName;
        internal static readonly string userName = Environment.UserName;
        internal static readonly string osArch = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        internal static readonly int osProcessors = Environment.ProcessorCount;
        /// <summary>
        /// Version parts are narrowed to short here, and SetOSInfo writes only the low two bytes of
        /// each.
        /// </summary>
        internal static readonly short osMajorVersion = (short)Environment.OSVersion.Version.Major;
        internal static readonly short osMinorVersion = (short)Environment.OSVersion.Version.Minor;
        internal static readonly int osBuildNumber = Environment.OSVersion.Version.Build;
        /// <summary>
        /// The PlatformID enum value is stored as a number; Win32NT, for example, is 2.
        /// </summary>
        internal static readonly short osPlatformID = (short)Environment.OSVersion.Platform;
        internal static readonly string osDotNetVersion = Environment.Version.ToString();
        /// <summary>
        /// After a successful lookup that returns no addresses, ipAddress stays null while
        /// ipAddressArray becomes an empty array rather than null.
        /// </summary>
        internal static string ipAddress = null;
        internal static string[] ipAddressArray = null;
        /// <summary>
        /// Twelve bytes: major, minor, build, platform and architecture code, each little-endian.
        /// </summary>
        private static byte[] osInfo = new byte[12];

        /// <summary>
        /// SetOSInfo must run after the readonly OS fields above, which static field initializers
        /// set before this constructor.
        /// </summary>
        static MachineInfo() {
            // SetIPAddress runs last and may replace hostName with "localhost", so MachineName
            // reflects the lookup result.
            SetExeName();
            SetOSInfo();
            SetIPAddress();
        }

        private static void SetExeName() {
            // When the path has no backslash, LastIndexOf gives -1 and nothing is removed.
            exeName = exeName.Remove(0, exeName.LastIndexOf("\\") + 1);
        }

        private static void SetIPAddress() {
            IPAddress [] ipAddrList = null;
            try {
                // Any exception from here on, even after the loop has partly filled
                // ipAddressArray, is caught below, and the array is replaced by the single
                // loopback entry.
                ipAddrList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
                ipAddressArray = new String[ipAddrList.Length];
                for (int i = 0; i < ipAddrList.Length; i++) {
                    ipAddressArray[i] = ipAddrList[i].ToString();
                    // The first resolved address is the one reported; with an empty list ipAddress
                    // stays null.
                    if (i == 0)
                        ipAddress = ipAddressArray[0];
                }
            }
            catch (Exception) {
                // Any lookup failure falls back to loopback so the handshake still has a host and
                // address.
                hostName = "localhost";
                ipAddress = loopBackAddress;
                ipAddressArray = new String[1];
                ipAddressArray[0] = loopBackAddress;
            }
        }

        private static void SetOSInfo() {
            // Version 6.1 build 7601 gives 06 00 01 00 B1 1D 00 00.
            osInfo[0] = (byte)(osMajorVersion & 0xFF);
            osInfo[1] = (byte)(osMajorVersion >> 8);
            osInfo[2] = (byte)(osMinorVersion & 0xFF);
            osInfo[3] = (byte)(osMinorVersion >> 8);
            osInfo[4] = (byte)(osBuildNumber & 0xFF);
            osInfo[5] = (byte)(osBuildNumber >> 8);
            osInfo[6] = (byte)(osBuildNumber >> 16);
            osInfo[7] = (byte)(osBuildNumber >> 24);
            // Platform takes bytes 8 and 9; Win32NT (2) gives 02 00.
            osInfo[8] = (byte)(osPlatformID & 0xFF);
            osInfo[9] = (byte)(osPlatformID >> 8);

            // 255 marks an unknown or unset architecture.
            short osArch = 255;
            // The local osArch shadows the static field of the same name, which is why the field
            // is reached through MachineInfo.osArch.
            if (MachineInfo.osArch == null) {
                osArch = 255;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("x86".ToUpper())) {
                osArch = 0;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("Pentium".ToUpper())) {
                osArch = 0;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("AMD64".ToUpper())) {
                osArch = 0;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("IA64".ToUpper())) {
                osArch = 0;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("COMPACTFRAMEWORK".ToUpper())) {
                osArch = 0;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("Alpha".ToUpper())) {
                osArch = 1;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("MIPS".ToUpper())) {
                osArch = 2;
            }
            else if (String.Compare(MachineInfo.osArch, 0, "Power", 0,
                                    "Power".Length, true) == 0) {
                osArch = 3;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("sparc".ToUpper())) {
                osArch = 16;
            }
            else if (MachineInfo.osArch.ToUpper().Equals("PA-RISC".ToUpper())) {
                osArch = 17;
            }
            else {
                osArch = 255;
            }
            // The code fills bytes 10 and 11 low byte first; sparc (16) gives 10 00 in hex and 255
            // gives FF 00.
            osInfo[10] = (byte)(osArch & 0xFF);
            osInfo[11] = (byte)(osArch >> 8);
        }

        internal static String MachineName {
            get {
                return hostName;
            }
        }

        internal static String ExeName {
            get {
                return exeName;
            }
        }

        internal static String UserName {
            get {
                return userName;
            }
        }

        /// <summary>
        /// The getter hands out the same array instance every time, so a caller that writes into it
        /// changes what later callers see.
        /// </summary>
        internal static byte[] OSInfo {
            get {
                return osInfo;
            }
        }
    }
}
