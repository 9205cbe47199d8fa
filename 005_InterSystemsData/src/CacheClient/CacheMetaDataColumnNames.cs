namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// Cache-specific columns metadata columns
    /// </summary>
    internal static class CacheMetaDataColumnNames
    {
        /// <summary>
        /// Names the provider-specific metadata column that holds the SQL type.
        /// </summary>
        internal static readonly string SQLType = "SQLType";
    }
}
