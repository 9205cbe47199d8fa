/*
 * Supplies static provider identification. The assembly display name and simple file name come
 * from the executing assembly, while the version parts, the combined client version, the provider
 * name, the .NET version string and the build stamp are fixed values.
 */
using System;
using System.Reflection;

namespace InterSystems.Data.CacheClient
{
	/// <summary>
	/// Internal class used for getting version information
	/// </summary>
	internal class VersionInfo
	{

		/// <summary>
		/// Full assembly display name, including version, culture and public key token.
		/// </summary>
		private static readonly string PROVIDER_PATH  = System.Reflection.Assembly.GetExecutingAssembly().GetName().ToString();
		private static readonly string EXE_PATH     = "";
		private static readonly string CACHE_PROVIDER = "Cache ADO Dot Net Provider";
		/// <summary>
		/// Text before the first comma of the full name, which is the simple assembly name.
		/// </summary>
		private static readonly string PROVIDER_FILE = System.Reflection.Assembly.GetExecutingAssembly().FullName.ToString().Split(new char[] {','})[0];
		private static readonly string DOT_NET_VERSION = "2.0";
		
		internal static string DotNetVersion
		{
			get { return DOT_NET_VERSION; }
		}

		internal static int MinorVersion
		{
			get { return 2; }
		}

		internal static int MajorVersion
		{
			get { return 2015; }
		}

		internal static int BuildNumber
		{
			get { return 953; }
		}

		internal static int MaintenanceVersion
		{
			get { return 5; }
		}

		internal static string ClientVersion
		{
			// Equals the major, minor, maintenance and build numbers above, joined with dots.
			get { return "2015.2.5.953"; }
		}

		internal static string CacheProvider
		{
			get { return CACHE_PROVIDER; }
		}

		internal static string CacheProviderFile
		{
			get { return PROVIDER_FILE; }
		}

		internal static string ProviderPath
		{
			get { return PROVIDER_PATH; }
		}

		internal static string ExePath
		{	get { return EXE_PATH; }
		}

		internal static string CompiledDate
		{
			get { return "Fri Feb 17 20:54:17 2017"; }
		}
	}
}
