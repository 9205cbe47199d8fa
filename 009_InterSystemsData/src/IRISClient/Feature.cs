using System;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Feature option bits a connection asks for and the server confirms in its CONNECT reply.
	/// Only bits inside the mask 0x33 are accepted by the connection.
	/// </summary>
	[Flags]
	public enum Feature
	{
		OptionNone           = 0x00,
		OptionFastSelect     = 0x01,
		OptionFastInsert     = 0x02,
		OptionColumnarFI     = 0x10,
		OptionDefaultOptions = OptionFastSelect,
	}
}
