namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// SQL type codes of the server's type catalogue; the same codes as IRISDbType where both
	/// name a type (VARCHAR 12 = NVarChar, GUID -11 = UniqueIdentifier ...).
	/// </summary>
	internal enum SQL_TYPE : short
	{
		CHAR = 1,
		NUMERIC = 2,
		DECIMAL = 3,
		INTEGER = 4,
		SMALLINT = 5,
		FLOAT = 6,
		REAL = 7,
		DOUBLE = 8,
		DATE = 9,
		TIME = 10,
		TIMESTAMP = 11,
		VARCHAR = 12,
		TYPE_DATE = 91,
		TYPE_TIME = 92,
		TYPE_TIMESTAMP = 93,
		LONGVARCHAR = -1,
		BINARY = -2,
		VARBINARY = -3,
		LONGVARBINARY = -4,
		BIGINT = -5,
		TINYINT = -6,
		BIT = -7,
		WCHAR = -8,
		WVARCHAR = -9,
		WLONGVARCHAR = -10,
		GUID = -11,
	}

	/// <summary>
	/// Nullability code of the server's type catalogue.
	/// </summary>
	internal enum SQL_NULLABILITY : ushort
	{
		NO_NULLS = 0,
		NULLABLE = 1,
		UNKNOWN = 2,
	}
}
