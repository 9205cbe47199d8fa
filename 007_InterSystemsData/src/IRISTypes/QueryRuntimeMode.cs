namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// Runtime mode the server uses for query values; the connection sends it as a number.
	/// </summary>
	public enum QueryRuntimeMode
	{
		ODBC = 1
	}
}
