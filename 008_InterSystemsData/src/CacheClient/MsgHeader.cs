/*
 * Keeps a fixed 14-byte message header and reads or writes its fields at set offsets: a length at
 * 0, a count at 4, a statement ID at 8 whose top bit is kept apart as a flag, and two bytes at 12
 * written as the message type and read back as an error code.
 */
using System;

namespace InterSystems.Data.CacheClient
{
	internal class MsgHeader
	{
		//Byte array to read the service command into
		internal byte[] hBuffer;
		internal const int HEADER_SIZE = 14;
		
		///<summary>
		/// Constructor for MesgHeader class. 
		///</summary>
		internal MsgHeader()
		{
			hBuffer = new byte[HEADER_SIZE];
		}

		internal int MessageLength
		{
			get
			{
				return CacheListUtil.GetRaw4ByteInt(hBuffer, 0);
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
				return CacheListUtil.GetRaw4ByteInt(hBuffer, 4);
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
				// The top bit is masked off, and HighBit returns it, so the ID read here is never
				// negative.
				return CacheListUtil.GetRaw4ByteInt(hBuffer, 8) & 0x7fffffff;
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
				return ((hBuffer[12] & 0xff) | ((hBuffer[13] & 0xff) << 8));
			}
		}
        internal int HighBit
        {
            get
            {
                return CacheListUtil.GetRaw4ByteInt(hBuffer, 8) & ~0x7fffffff;
            }
        }
	}
}
