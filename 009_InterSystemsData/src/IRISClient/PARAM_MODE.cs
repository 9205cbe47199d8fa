namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Mode of a parameter. The modes below REPLACED_LITERAL are the ones the server sends and
	/// reads; REPLACED_LITERAL and above are set by the client's parser.
	/// </summary>
	internal enum PARAM_MODE
	{
		UNKNOWN = 0,
		INPUT = 1,
		INPUT_OUTPUT = 2,
		OUTPUT = 4,
		RETURN_VALUE = 5,
		STRUCTURED = 6,
		REPLACED_LITERAL = 7,
		DEFAULT_PARAMETER,
		NULL,
		LITERAL,
		PLACEHOLDER,
	}
}
