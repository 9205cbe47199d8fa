using System;

namespace InterSystems
{
  /// <summary>
  /// This class provides constant fields that describe this build of the software.
  /// </summary>
  internal class BuildInfo
  {
    /// <summary>
    /// Name of this product.
    /// </summary>
    internal const String PRODUCT_NAME = "InterSystems IRIS";

    /// <summary>
    /// Name of the company responsible for this software.
    /// </summary>
    internal const String COMPANY_NAME = "InterSystems";

    /// <summary>
    /// Version of this software in X.Y.Z format.
    /// </summary>
    internal const String CLIENT_VERSION = "2024.1.2.398";

    /// <summary>
    /// Version of this product in X.Y.Z.B format.
    /// </summary>
    internal const String PRODUCT_VERSION = "2024.1.2.398.0";

    /// <summary>
    /// Trademark text.
    /// </summary>
    internal const String TRADEMARK = "InterSystems IRIS (TM)";

    /// <summary>
    /// Major version number of this product.
    /// </summary>
    internal const Int32 MAJOR_VERSION = 2024;

    /// <summary>
    /// Minor version number of this product.
    /// </summary>
    internal const Int32 MINOR_VERSION = 1;

    /// <summary>
    /// Maintenance version number of this product.
    /// </summary>
    internal const Int32 MAINT_VERSION = 2;

    /// <summary>
    /// Build number of this product.
    /// </summary>
    internal const Int32 BUILD_NUMBER = 398;

    /// <summary>
    /// The date this executable binary was built.
    /// </summary>
    internal const String COMPILED_DATE = "Wed Jun 11 23:02:39 2025";

    /// <summary>
    /// Used in Copyright string.
    /// </summary>
    internal const String COPYRIGHTSYMBOL = "Copyright";

    /// <summary>
    /// Used in Copyright string.
    /// </summary>
    internal const String ENDCOPYRIGHT = "2025";
  }
}
