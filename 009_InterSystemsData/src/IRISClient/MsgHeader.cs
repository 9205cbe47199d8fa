namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// This is a higher layer client-server messaging protocol that manages inheritance-style stacking of protocol layers.
	/// </summary>
	internal class MsgHeader 
	{
		// Constants

		internal const int HEADER_SIZE = 14;

		// Members

		// The header consists of HEADER_SIZE bytes
		internal byte[] hBuffer;

		/// <summary>
		/// The header layout is: length at offset 0, count at 4, statement ID plus its high bit at
		/// 8, and the two-byte type at 12 and 13.
		/// </summary>
		internal MsgHeader()
		{
			hBuffer = new byte[HEADER_SIZE];
		}

		// Properties

		/// <summary>
		/// The number of bytes in the incoming message, not counting the header itself.
		/// </summary>
		internal int MessageLength
		{
			get { return IRISListUtil.GetRaw4ByteInt( hBuffer, 0 ); }
			set { IRISListUtil.SetRaw4ByteInt( hBuffer, 0, value ); }
		}

		/// <summary>
		/// The number of session parameters passed, if any.
		/// </summary>
		internal int Count
		{
			get { return IRISListUtil.GetRaw4ByteInt( hBuffer, 4 ); }
			set { IRISListUtil.SetRaw4ByteInt( hBuffer, 4, value ); }
		}

		/// <summary>
		/// The statement ID, or SID, i.e., the value returned by a Prepare message.
		/// </summary>
		internal int StatementID
		{
			// The top bit is masked off here and is exposed separately through HighBit.
			get { return IRISListUtil.GetRaw4ByteInt( hBuffer, 8 ) & 0x7FFFFFFF; }
			set { IRISListUtil.SetRaw4ByteInt( hBuffer, 8, value ); }
		}

		/// <summary>
		/// The two-byte message type.
		/// </summary>
		internal byte[] MsgType
		{
			set
			{
				// Only the first two elements are copied, so value must hold at least two bytes.
				hBuffer[12] = value[ 0 ];
				hBuffer[13] = value[ 1 ];
			}
		}

		/// <summary>
		/// Returns non-zero if the message header indicates an IRIS error.
		/// </summary>
		internal int Error
		{
			// Reads the same two bytes that MsgType writes, low byte first. For example, bytes
			// 0x01 and 0x02 give 0x0201.
			get { return ( ( ( (int)hBuffer[12] ) & 0xFF ) | ( ( ( (int)hBuffer[13] ) & 0xFF ) << 8 ) ); }
		}

		/// <summary>
		/// Returns a value corresponding to the high bit, which may be used to test for the existence of result sets.
		/// </summary>
		internal int HighBit
		{
			// When the bit is set the result is int.MinValue, which is negative, so callers test
			// it against zero.
			get { return IRISListUtil.GetRaw4ByteInt( hBuffer, 8 ) & unchecked((int)0x80000000); }
		}
	}
}
