namespace InterSystems
{
    /// <summary>
    /// Build Versioning information.
    /// InterSystems IRIS (TM) .Net Language Binding Information.
    /// </summary>
    internal class BuildInfo
    {
        internal const string PRODUCT_NAME = "InterSystems IRIS";
        internal const string COMPANY_NAME = "InterSystems";
        internal const string CLIENT_VERSION = "2023.3.0.999";
        internal const string PRODUCT_VERSION = "2023.3.0.999.0";
        internal const string TRADEMARK = "InterSystems IRIS (TM)";

        /// <summary>
        /// The four integers repeat the dotted components of CLIENT_VERSION, for example
        /// 2023.3.0.999, as separate numbers.
        /// </summary>
        internal const int MAJOR_VERSION = 2023;
        internal const int MINOR_VERSION = 3;
        internal const int MAINT_VERSION = 0;
        internal const int BUILD_NUMBER = 999;

        internal const string COMPILED_DATE = "Fri Apr  3 13:53:59 2015";
        internal const string COPYRIGHTSYMBOL = "Copyright";
        internal const string ENDCOPYRIGHT = "2023";
    }
}
