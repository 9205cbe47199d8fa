/*
 * Holds the metadata column name constant SQLType for shared use.
 */
namespace InterSystems.Data.CacheClient
{
	internal static class CacheMetaDataColumnNames
	{
		// common
		internal static readonly string SQLType = "SQLType";
	}
}
