namespace InterSystems
{
	internal class BuildInfo  
	{
		/// <summary>
		/// Each constant carries a marker comment that must stay on its line.
		/// </summary>
		internal const string PRODUCT_NAME = "Cache'";//DON'T REMOVE=>PrettyPrint
		internal const string COMPANY_NAME = "Example Vendor"; //DON'T REMOVE=>PrettyPrint
		internal const string CLIENT_VERSION = "2010.2.3.702"; //DON'T REMOVE=>PrettyPrint
		internal const string PRODUCT_VERSION = "2010.2.3.702.0"; //DON'T REMOVE=>PrettyPrint
		internal const string TRADEMARK = "Cache' (TM)"; //DON'T REMOVE=>PrettyPrint

		/// <summary>
		/// These four numbers match the parts of the version strings above, so change them
		/// together.
		/// </summary>
		internal const int MAJOR_VERSION = 2010; //DON'T REMOVE=>PrettyPrint
		internal const int MINOR_VERSION = 2; //DON'T REMOVE=>PrettyPrint
		internal const int MAINT_VERSION = 3; //DON'T REMOVE=>PrettyPrint
		internal const int BUILD_NUMBER = 702; //DON'T REMOVE=>PrettyPrint
 	
		internal const string COMPILED_DATE = "Tue Feb 15 14:03:05 2011"; //DON'T REMOVE=>PrettyPrint
		internal const string COPYRIGHTSYMBOL = "Copyright"; //DON'T REMOVE=>PrettyPrint
		internal const string ENDCOPYRIGHT = "2011"; //DON'T REMOVE=>PrettyPrint
	}
}
