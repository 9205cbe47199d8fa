/*
 * Holds what a connection learns about the server: endpoints, protocol and version numbers, text
 * encoding and feature flags, all in plain mutable fields.
 */
using System.Net;
using System.Text;

namespace InterSystems.Data.CacheClient
{
	class ConnectionInformation
	{
		internal string cacheJobID = "";
        internal int delimitedIds;
		internal IPEndPoint ipEndPoint;
        internal IPEndPoint ipLocalEndPoint;
        internal bool isUnicodeServer;
		internal int protocolVersion = 0;
		/// <summary>
		/// Starts as ASCII; InStream passes this encoding to each CacheROList it builds, to decode
		/// strings.
		/// </summary>
		internal Encoding serverLocale = Encoding.GetEncoding("ASCII");
		internal string serverLocaleString;
		internal int serverMajorVersion = 0;
		internal int serverMinorVersion = 0;
        internal int serverReleaseVersion = 0;
        internal int serverBuildVersion = 0;
        internal string serverTextVersion;
        internal string serverVersion;
        internal int sqlEmptyString = 0;
		internal int supportedIsolationLevels;
        internal int synchronousCommit = 0;
		internal bool useObjBindCaching = true;
        internal bool supportMsgReset = false;
        internal bool supportMsgOpenAllObjects = false;
        internal decimal objBindProtocol = 0.0m;
        internal string zv;
    }
}
