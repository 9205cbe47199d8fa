/*
 * Holds metadata collection names as string constants, each spelled exactly like its field, so
 * callers can refer to a collection without typing a raw string. Sixteen of the names are public.
 * Five are internal and visible only inside this assembly.
 */
namespace InterSystems.Data.IRISClient
{
	public static class IRISMetaDataCollectionNames
	{
		public const string Columns = "Columns";
		public const string Indexes = "Indexes";
		public const string ProcedureColumns = "ProcedureColumns";
		public const string ProcedureParameters = "ProcedureParameters";
		public const string Procedures = "Procedures";
		public const string Tables = "Tables";
		public const string Views = "Views";
		public const string ColumnPrivileges = "ColumnPrivileges";
		public const string ForeignKeys = "ForeignKeys";
		public const string PrimaryKeys = "PrimaryKeys";
		public const string SpecialColumns = "SpecialColumns";
		public const string TablePrivileges = "TablePrivileges";
		/// <summary>
		/// These five constants are internal, so code outside this assembly cannot use them.
		/// </summary>
		internal const string DataSourceInformation = "DataSourceInformation";
		internal const string DataTypes = "DataTypes";
		internal const string MetaDataCollections = "MetaDataCollections";
		internal const string ReservedWords = "ReservedWords";
		internal const string Restrictions = "Restrictions";
		public const string Databases = "Databases";
		public const string IndexColumns = "IndexColumns";
		public const string Users = "Users";
		public const string ViewColumns = "ViewColumns";
	}
}
