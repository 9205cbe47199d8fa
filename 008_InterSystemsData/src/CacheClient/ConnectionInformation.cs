/*
 * Holds facts learned from the server for one connection, such as endpoints, versions, locale,
 * feature flags and the isolation levels it supports, for use by the rest of the client.
 */
namespace InterSystems.Data.CacheClient
{
    using System.Net;
    using System.Text;

class ConnectionInformation
{
    internal int delimitedIds;
    internal IPEndPoint ipEndPoint;
    internal IPEndPoint ipLocalEndPoint;
    internal bool isUnicodeServer;
    internal int protocolVersion;
    internal string serverLocaleString;
    internal int serverMajorVersion;
    internal int serverMinorVersion;
    internal int serverReleaseVersion;
    internal int serverBuildVersion;
    internal string serverTextVersion;
    internal string serverVersion;
    internal int sqlEmptyString;
    internal int supportedIsolationLevels;
    internal int synchronousCommit;
    internal bool supportMsgReset;
    internal bool supportMsgOpenAllObjects;
    internal decimal objBindProtocol;
    internal string zv;

    internal int SupportedIsolationLevels
    {
        get { return supportedIsolationLevels; }
        // Converts server bit flags into stored values: bit 1 assigns 256, bit 2 adds 4096 and bit
        // 32 adds 32. Value 3 gives 4352, and only bit 1 replaces the earlier value.
        set
        {
            if (1 == (value & 1))
            {
                supportedIsolationLevels = 256;		//readuncommitted
            }
            if (2 == (value & 2))
            {
                supportedIsolationLevels += 4096;	//readcommitted
            }
            if (32 == (value & 32))
            {
                supportedIsolationLevels += (value & 32);  //internal values
            }
        }
    }

    internal string cacheJobID = "";
    /// <summary>
    /// Server text encoding until the server reports its locale.
    /// </summary>
    internal Encoding serverLocale = Encoding.GetEncoding("LATIN1");
    internal bool useObjBindCaching = true;
}
}
