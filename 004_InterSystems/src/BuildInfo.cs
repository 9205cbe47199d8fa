namespace InterSystems
{
	class BuildInfo
	{
		internal const string PRODUCT_NAME = "Cache'";
		internal const string COMPANY_NAME = "InterSystems";
		internal const string CLIENT_VERSION = "2015.2.5.953";
		internal const string PRODUCT_VERSION = "2015.2.5.953.1";
		internal const string TRADEMARK = "Cache' (TM)";

		/// <summary>
		/// The numeric parts and the build number below match the dotted form of CLIENT_VERSION.
		/// </summary>
		internal const int MAJOR_VERSION = 2015;
		internal const int MINOR_VERSION = 2;
		internal const int MAINT_VERSION = 5;
		internal const int BUILD_NUMBER  = 953;

		internal const string COMPILED_DATE  = "Fri Feb 17 20:54:17 2017";

		internal const string COPYRIGHTSYMBOL = "Copyright";
		internal const string ENDCOPYRIGHT = "2017";
	}
}
