namespace InterSystems.Data.IRISClient.ObjBind.IO
{
	/// <summary>
	/// Type byte of a list element, as SysListMsgReader and SysListMsgWriter read and write it.
	/// UNDEF has no type byte on the wire: it stands for the one-byte null element.
	/// </summary>
	internal enum SysListType
	{
		ASCII = 1,
		UNICODE = 2,
		POSINT = 4,
		NEGINT = 5,
		POSDEC = 6,
		NEGDEC = 7,
		CLEDBL = 8,
		UNDEF = 255
	}
}
