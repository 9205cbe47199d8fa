namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Kind of statement a command holds. UPDATE (0) and QUERY (1) are also what the server's
	/// procedure type gives modulo 2.
	/// </summary>
	internal enum STMT_TYPE
	{
		UPDATE = 0,
		QUERY = 1,
		CALL,
		CALL_HAS_RETURN_VALUE,
		DIRECT_CALL_QUERY,
		DIRECT_CALL_UPDATE,
		PREPARED_CALL_QUERY,
		PREPARED_CALL_UPDATE,
		DDL_ALTER_DROP,
		DDL_OTHER,
		USE,
		SQL_DIALECT,
		STREAMS_ON,
		STREAMS_OFF,
		SYNC_COMMIT,
		ASYNC_COMMIT,
	}
}
