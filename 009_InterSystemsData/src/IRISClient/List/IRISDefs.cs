namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// SQL type codes of parameters, as the server reports them in a statement's metadata. The
	/// SQL_ codes are the ODBC ones (the readers name the same values: 12 VARCHAR, -11 GUID...).
	/// The ODBC__ codes are the server's own: 1091 a $Horolog date, 1092 a $Horolog time, 1093 a
	/// POSIX timestamp, as the readers and the column type names group them.
	/// </summary>
	internal static class IRISDefs
	{
		internal const int SQL_CHAR = 1;
		internal const int SQL_NUMERIC = 2;
		internal const int SQL_DECIMAL = 3;
		internal const int SQL_INTEGER = 4;
		internal const int SQL_SMALLINT = 5;
		internal const int SQL_FLOAT = 6;
		internal const int SQL_DOUBLE = 8;
		internal const int SQL_TIMESTAMP = 11;
		internal const int SQL_VARCHAR = 12;
		internal const int SQL_LONGVARCHAR = -1;
		internal const int SQL_BINARY = -2;
		internal const int SQL_VARBINARY = -3;
		internal const int SQL_LONGVARBINARY = -4;
		internal const int SQL_BIGINT = -5;
		internal const int SQL_TINYINT = -6;
		internal const int SQL_BIT = -7;
		internal const int SQL_WCHAR = -8;
		internal const int SQL_WVARCHAR = -9;
		internal const int SQL_WLONGVARCHAR = -10;
		internal const int SQL_GUID = -11;

		internal const int ODBC__TIMESTAMP = 93;
		internal const int ODBC__DATE_HOROLOG = 1091;
		internal const int ODBC__TIME_HOROLOG = 1092;
		internal const int ODBC__POSIX_TIME = 1093;
	}
}
