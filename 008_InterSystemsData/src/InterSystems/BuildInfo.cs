namespace InterSystems {
  //----------------------------------------------------------------------------
  // class BuildInfo
  // This class provides build related information.
  //----------------------------------------------------------------------------
  /// <exclude/>
  class BuildInfo {
    internal const string PRODUCT_NAME = "Cache'";
    internal const string COMPANY_NAME = "InterSystems";
    internal const string CLIENT_VERSION = "2018.1.9.805";
    /// <summary>
    /// The product version repeats the client version with one extra trailing component.
    /// </summary>
    internal const string PRODUCT_VERSION = "2018.1.9.805.0";
    internal const string TRADEMARK = "Cache' (TM)";
    /// <summary>
    /// These four integers match, in order, the components of the client version string, so change
    /// them together.
    /// </summary>
    internal const int MAJOR_VERSION = 2018;
    internal const int MINOR_VERSION = 1;
    internal const int MAINT_VERSION = 9;
    internal const int BUILD_NUMBER = 805;
    internal const string COMPILED_DATE = "Thu Feb  1 08:19:46 2024";
    internal const string COPYRIGHTSYMBOL = "Copyright";
    internal const string ENDCOPYRIGHT = "2024";
  } // class BuildInfo
} // namespace InterSystems
