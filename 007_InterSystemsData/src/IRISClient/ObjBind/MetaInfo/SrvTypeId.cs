namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
	/// <summary>
	/// Server type code in the keyword form of the class metadata. A method whose reply leaves
	/// its return type out gets 0, which is void.
	/// </summary>
	internal enum SrvTypeId
	{
		tVOID = 0,
		tOID = 1,
		tBINARY = 2,
		tBOOLEAN = 3,
		tDATE = 4,
		tMVDATE = 5,
		tHANDLE = 6,
		tBINARYSTREAM = 7,
		tCHARACTERSTREAM = 8,
		tINTEGER = 9,
		tLONG = 10,
		tVARCHAR = 11,
		tLONGVARCHAR = 12,
		tTIME = 13,
		tTIMESTAMP = 14,
		tNUMERIC = 15,
		tDOUBLE = 16,
		tSTATUS = 17,
		tLIST = 18,
		tCURRENCY = 19,
		tDECIMAL = 20
	}

	/// <summary>
	/// Collection kind of an element in the class metadata. 0 is an unset code and -1 is what
	/// properties and arguments keep when the server leaves the kind out; both mean no collection.
	/// </summary>
	internal enum meta_coln_type_id
	{
		e_coln_type_unknown = -1,
		e_coln_type_array = 1,
		e_coln_type_list = 2,
		e_coln_type_relationship = 3
	}

	/// <summary>
	/// Kind of a server class, as the metadata sends it.
	/// </summary>
	public enum ClassKind
	{
		UNKNOWN = 0,
		PERSISTENT = 1,
		SERIAL = 2,
		DATATYPE = 3
	}
}
