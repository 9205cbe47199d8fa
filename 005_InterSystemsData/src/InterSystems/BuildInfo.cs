/*
 * Holds compile-time build constants: product name strings, a dotted client version and its
 * separate numeric parts.
 */
namespace InterSystems {
	internal class BuildInfo {

	internal const string PRODUCT_NAME = "Cache'";
	internal const string COMPANY_NAME = "InterSystems";
	internal const string CLIENT_VERSION = "2015.2.5.953";
	/// <summary>
	/// Concatenated at compile time, so editing CLIENT_VERSION changes this too; the numeric parts
	/// below must be kept matching by hand.
	/// </summary>
	internal const string PRODUCT_VERSION = CLIENT_VERSION + ".1";
	internal const string TRADEMARK ="Cache' (TM)";
	internal const int MAJOR_VERSION = 2015;
	internal const int MINOR_VERSION = 2;
	internal const int MAINT_VERSION = 5;
	internal const int BUILD_NUMBER = 953;
	internal const string COMPILED_DATE = "Fri Feb 17 20:54:17 2017";
	internal const string COPYRIGHTSYMBOL="Copyright";
	internal const string ENDCOPYRIGHT = "2017";
	}
}
