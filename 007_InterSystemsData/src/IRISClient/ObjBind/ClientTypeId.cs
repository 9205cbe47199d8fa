namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// Client data type of a property, argument or return value. The numbers index the type
	/// tables of CodeDOMGenerator, whose slots 12 and 13 have no client type.
	/// </summary>
	public enum ClientTypeId
	{
		tObject = 0,
		tInt = 1,
		tDouble = 2,
		tBinary = 3,
		tString = 4,
		tStatus = 5,
		tTime = 6,
		tDate = 7,
		tTimeStamp = 8,
		tBool = 9,
		tCurrency = 10,
		tList = 11,
		tVoid = 12,
		TYPE_ID_RAW = 13,
		tDecimal = 14,
		tMVDate = 15
	}

	/// <summary>
	/// Object kind of an object-typed element. Zero is both the plain object and the unknown
	/// kind: an element that is no collection and no stream keeps it.
	/// </summary>
	public enum ClientObjTypeId
	{
		tUnknown = 0,
		tObject = 0,
		tListOfDT = 1,
		tListOfObj = 2,
		tArrayOfDT = 3,
		tArrayOfObj = 4,
		tRelationship = 5,
		tBinStream = 6,
		tCharStream = 7
	}
}
