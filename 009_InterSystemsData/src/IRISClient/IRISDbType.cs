using System;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Each member has an explicit code, some of them negative. DateTime (11) and TimeStamp (13)
	/// are separate codes.
	/// </summary>
	public enum IRISDbType
	{
		SmallInt   =    5, // 0x00000005
		Double     =    8, // 0x00000008
		Date       =    9, // 0x00000009
		Time       =   10, // 0x0000000A
		DateTime   =   11, // 0x0000000B
		NVarChar   =   12, // 0x0000000C
		VarBinary  =   -3, // 0xFFFFFFFD
		Int        =    4, // 0x00000004
		Numeric    =    2, // 0x00000002
		ResultSet  =  -51, // -0x00000033
		LongVarBinary  =  -4, // -0x00000004
		LongVarChar  =  -1, // -0x00000001
		TinyInt    =   -6, // -0x00000006
		Bit        =   -7, // -0x00000007
		UniqueIdentifier  =  -11, // -0x0000000B
		BigInt     =   -5, // -0x00000005
		TimeStamp  =   13, // 0x0000000D
		Stream     =   LongVarChar,
		BinaryStream  =  LongVarBinary,
	}
}
