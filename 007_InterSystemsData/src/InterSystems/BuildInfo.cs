namespace InterSystems
{
    /// <summary>
    /// Members are const, so each value is copied into its users at compile time; changing one
    /// requires rebuilding them.
    /// </summary>
    internal class BuildInfo
    {
        internal const string PRODUCT_NAME = "InterSystems IRIS"; // product name ie. InterSystems IRIS
        internal const string COMPANY_NAME = "InterSystems"; // copyright name ie. InterSystems
        /// <summary>
        /// Must equal MAJOR_VERSION, MINOR_VERSION, MAINT_VERSION and BUILD_NUMBER joined by dots;
        /// keep them in step.
        /// </summary>
        internal const string CLIENT_VERSION = "2024.1.0.999"; // client version identifier
        /// <summary>
        /// Same four numbers as CLIENT_VERSION plus a fifth trailing field.
        /// </summary>
        internal const string PRODUCT_VERSION = "2024.1.0.999.0"; // product version identifier
        internal const string TRADEMARK = "InterSystems IRIS (TM)"; // trademark
        internal const int MAJOR_VERSION = 2024;
        internal const int MINOR_VERSION = 1;
        internal const int MAINT_VERSION = 0;
        internal const int BUILD_NUMBER = 999;
        internal const string COMPILED_DATE = "Fri Apr  3 13:53:59 2015";
        internal const string COPYRIGHTSYMBOL = "Copyright";       // copyright or something else
        internal const string ENDCOPYRIGHT = "2024";    // copyright year range
    }
}
