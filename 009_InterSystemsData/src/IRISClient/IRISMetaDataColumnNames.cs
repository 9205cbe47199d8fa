/*
 * Holds the column name "SQLType" as one shared internal string.
 */
namespace InterSystems.Data.IRISClient
{
	/// <include file='doc\IRISMetaDataColumnNames.uex' path='docs/doc[@for="IRISMetaDataColumnNames"]/*'/>
	internal static class IRISMetaDataColumnNames
	{
		internal static readonly string SQLType = "SQLType";
	}
}
