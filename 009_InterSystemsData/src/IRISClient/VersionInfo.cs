/*
 * Supplies fixed version numbers and provider names, plus paths read once when the type is
 * initialized: the assembly's location and simple name and the running executable's path. Every
 * member is a static read-only property.
 */
using System;
using System.Reflection;

namespace InterSystems.Data.IRISClient
{
    class VersionInfo
    {
        private static readonly string PROVIDER_PATH = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Element 0 of the command-line arguments is the program as the process was started.
        /// </summary>
        private static readonly string EXE_PATH = Environment.GetCommandLineArgs()[0];
        private static readonly string IRIS_PROVIDER = "IRIS ADO Dot Net Provider";
        /// <summary>
        /// FullName has the form "Name, Version=..., Culture=..., PublicKeyToken=...", and the part
        /// before the first comma is the simple assembly name.
        /// </summary>
        private static readonly string PROVIDER_FILE = Assembly.GetExecutingAssembly().FullName.ToString().Split(',')[0];
        private static readonly string DOT_NET_VERSION = "4.0";

        internal static string DotNetVersion { get { return DOT_NET_VERSION; } }
        internal static int MinorVersion { get { return 1; } }
        internal static int MajorVersion { get { return 2018; } }
        internal static int BuildNumber { get { return 805; } }
        internal static int MaintenanceVersion { get { return 9; } }
        /// <summary>
        /// A literal matching the numeric properties in the order major.minor.maintenance.build.
        /// </summary>
        internal static string ClientVersion { get { return "2018.1.9.805"; } }
        internal static string IRISProvider { get { return IRIS_PROVIDER; } }
        internal static string IRISProviderFile { get { return PROVIDER_FILE; } }
        internal static string ProviderPath { get { return PROVIDER_PATH; } }
        internal static string ExePath { get { return EXE_PATH; } }
        internal static string FileVersion { get { return ClientVersion; } }
        internal static string CompiledDate { get { return "Thu Feb  1 08:19:46 2024"; } }
    }
}
