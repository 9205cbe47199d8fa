using System.Data.Common;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Windows.Forms;
using static InterSystems.Data.IRISClient.IRISProtocol;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Because these are const fields, each value is copied into the code that reads it at compile
    /// time, so changing one takes effect only after that code is rebuilt.
    /// </summary>
    internal class BuildInfo
    {
        internal const string PRODUCT_NAME = "InterSystems IRIS";
        internal const string COMPANY_NAME = "InterSystems";
        /// <summary>
        /// This string is the four numeric fields below joined with dots; PRODUCT_VERSION adds one
        /// more trailing field.
        /// </summary>
        internal const string CLIENT_VERSION = "2024.2.0.999";
        internal const string PRODUCT_VERSION = "2024.2.0.999.0";
        internal const string TRADEMARK = "InterSystems IRIS (TM)";
        internal const int MAJOR_VERSION = 2024;
        internal const int MINOR_VERSION = 2;
        internal const int MAINT_VERSION = 0;
        internal const int BUILD_NUMBER = 999;
        internal const string COMPILED_DATE = "Fri Apr  3 13:53:59 2015";
        /// <summary>
        /// This holds the word spelled out rather than the © sign.
        /// </summary>
        internal const string COPYRIGHTSYMBOL = "Copyright";
        internal const string ENDCOPYRIGHT = "2024";
    }
}
