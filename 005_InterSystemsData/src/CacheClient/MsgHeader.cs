/*
 * Wraps the fixed 14-byte message header: a 4-byte length at offset 0, a 4-byte count at 4, a
 * statement ID at 8 whose top bit is a separate flag, and two bytes at 12 that are written as the
 * message type and read back as an error code.
 */
namespace InterSystems.Data.CacheClient
{
	/// <summary>
	/// This class handles the internal Cache protocol conversions.
	/// </summary>
	internal class MsgHeader
	{
		internal const int HEADER_SIZE = 14;
	
		internal byte[] hBuffer;

		internal MsgHeader ()
		{
			hBuffer = new byte[HEADER_SIZE];
		}

		internal int MessageLength
		{
			get
			{
				return (CacheListUtil.GetRaw4ByteInt(hBuffer, 0));
			}
			set
			{
				CacheListUtil.SetRaw4ByteInt(hBuffer, 0, value);
			}
		}
		
		internal int Count
		{
			get
			{
				return (CacheListUtil.GetRaw4ByteInt(hBuffer, 4));
			}
			set
			{
				CacheListUtil.SetRaw4ByteInt(hBuffer, 4, value);
			}
		}

		internal int StatementID
		{
			get
			{
				// The getter drops bit 31, which HighBit reports on its own; the setter stores all
				// 32 bits as given.
				return ((CacheListUtil.GetRaw4ByteInt(hBuffer, 8)) & 0x7FFFFFFF);
			}
			set
			{
				CacheListUtil.SetRaw4ByteInt(hBuffer, 8, value);
			}
		}
		
		internal byte[] MsgType
		{
			set
			{
				hBuffer[12] = value[0];
				hBuffer[13] = value[1];
			}
		}

		internal int Error
		{
			get
			{			
				return (int)((hBuffer[12] & 0xFF) | ((hBuffer[13] & 0xFF) << 8));
			}
		}

		internal int HighBit
		{
			get
			{
				return ((CacheListUtil.GetRaw4ByteInt(hBuffer, 8)) & ~0x7FFFFFFF);
			}
		}

	}
}
