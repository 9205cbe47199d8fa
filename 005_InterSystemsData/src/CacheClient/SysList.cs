using System;
using System.Data;
using System.Data.Common;
using System.Text;
using System.IO;
using InterSystems.Data.CacheTypes;
using System.Globalization;


namespace InterSystems.Data.CacheClient
{
	/// <summary>
	/// A message buffer holding items in the server's list format.
	/// </summary>
	internal class SysList
	{
		/// <summary>
		/// List item types.
		/// </summary>
		public const byte ITEM_UNDEF = (byte)255;		// Undefined item
		public const byte ITEM_PLACEHOLDER = (byte)0;   // Placeholder for long lists
		public const byte ITEM_ASCII = (byte)1;		// Ascii or Single-byte string
		public const byte ITEM_UNICODE = (byte)2;		// Unicode string
		public const byte ITEM_XUNICODE = (byte)3;		// Unicode string
		public const byte ITEM_POSINT = (byte)4;		// Positive integer
		public const byte ITEM_NEGINT = (byte)5;		// Negative integer
		public const byte ITEM_POSNUM = (byte)6;		// Positive number
		public const byte ITEM_NEGNUM = (byte)7;		// Negative big number
		public const byte ITEM_DOUBLE = (byte)8;		// IEEE754 binary double-precision

		private static System.Globalization.Calendar m_defaultCalendar = new GregorianCalendar();
		private static System.Text.Encoding unicodeEncoding = System.Text.Encoding.Unicode;

		private static readonly Encoding latin1Encoding = Encoding.GetEncoding("ISO-8859-1");  

		private const int STREAM_BUF_SIZE = 0x8000;   //stream buffer size

		/// <summary>
		/// Message header containing message code and statement id.
		/// </summary>
		private MsgHeader			m_header;

		/// <summary>
		/// The header travels with this list's message and holds the message type and statement ID.
		/// </summary>
		internal MsgHeader Header 
		{
			get { return m_header; }
		}
				
		private ConnectionInformation cnInfo;

		// Initial size of the list buffer.
		private const int CHUNKSIZE = 256;

		/// <summary>
		/// The buffer containing the list and its current data length.
		/// </summary>
		private byte[] m_aData;			// buffer
		private int m_iLength;			// current data length of the buffer
		
		// Index of the next item to read in this list and its offset.
		private int m_iLastIndex;
		private int m_iLastOffset;

		// Length and position of the item last located by eltLength().
		private int m_len;
		private int m_pos;

		// Row indexing state.
		private int currentRowIndex;
		private int currentRowOffset;
		private int[] rowIndex;
		private int row;
		private int colCount;

		protected internal bool isNull;
		private bool bNewRow;

		// Growth granularity of the buffer, doubled on each growth.
		private int BUCKET_SIZE = 1024;

		/// <summary>
		/// Returns the type of the current item. This does not skip to the next item
		/// so it can be called any number of times without advancing to the next item.
		/// </summary>
		/// 
		protected internal virtual int ItemType
		{
			get 
			{ 
				// Reports the type without moving the cursor, so it can be called repeatedly.
				int opos = m_iLastOffset;

				if (opos == m_iLength) 
					throw new NoMoreDataException();

				// A placeholder header is 3 bytes in the branch taken here. A 7-byte header would
				// point opos at a length byte rather than the type byte.
				if (m_aData[opos]==ITEM_PLACEHOLDER) 
					opos += 3;
				else if (m_aData[opos]==ITEM_ASCII)
					return ITEM_UNDEF;
				else
					++opos;
				if (opos >= m_iLength) 
					throw new CacheException(new CacheError( "Incorrect list format: " + (opos+1) + " > " + m_iLength, "S1000" ));

				return (m_aData[opos] & 255);
			}
		}

		/// <summary>
		/// Copy of the list buffer itself. Subsequent updates to the list will no longer
		/// be reflected in the array returned here.
		/// </summary>
		
		protected internal virtual byte[] Data 
		{
			// Copies the whole backing array, including any spare capacity beyond Length.
			get {return ListUtil.copyByteArray(m_aData); }
		}

		/// <summary>
		/// Current offset in the list.
		/// </summary>
		
		protected internal virtual int CurrentOffset
		{
			get 
			{
				lock(this)
				{
					return m_iLastOffset; 
				}
			}
		} 

		/// <summary>
		/// True if the complete list has been read (generally meaning that there is no
		/// valid data left in the list).
		/// </summary>
		
		protected internal virtual bool End
		{
			get 
			{ 
				lock(this)
				{
					return (m_iLength == m_iLastOffset); 
				}
			}
		}

		/// <summary>
		/// Current total length of list.
		/// </summary>
		
		protected internal virtual int Length 
		{
			get {return m_iLength;}
			// Setting the length does not check it against the buffer size or the cursor.
			set {m_iLength = value;}
		}

		internal bool NewRow
		{
			get { return bNewRow; }
			set { bNewRow = value; }
		}

		/// <summary>
		/// Default constructor, creates an empty list.
		/// </summary>
		internal SysList()
		{
			m_aData = new byte[CHUNKSIZE];
			m_iLength = 0;
			m_iLastIndex = 0;
			m_iLastOffset = 0;

			m_header = new MsgHeader();
		}

		/// <summary>
		/// Constructor, creates an empty list.
		/// </summary>
		internal SysList( ConnectionInformation connInfo ) : this() 
		{
			cnInfo = connInfo;
		}

		/// <summary>
		/// Constructor copying the input list.
		/// </summary>
		/// <param name="copy">If true, copies the input list, otherwise uses the same list.</param>
		/// <param name="list">The input list.</param>
		/// 
		internal SysList(bool copy, byte[] list, ConnectionInformation connInfo)
		{
			cnInfo = connInfo;

			if (copy)
				SetList(list, list.Length, 0);
			else
				SetList(list);
		}

		/// <summary>
		/// Locates the item at m_iLastOffset and advances the read cursor past it. Afterwards m_pos
		/// points at the item's type byte and m_len counts the data bytes after that type byte. A
		/// length byte of 0 introduces a longer header. If bytes 1 and 2 of the header are both
		/// zero, bytes 3 to 5 hold a 3-byte length (7-byte header). Otherwise bytes 1 and 2 hold a
		/// 2-byte length (3-byte header). A length byte of 1 is an undefined item with no type
		/// byte. Returns true for both undefined and NULL items.
		/// </summary>
		private bool eltLength() 
		{
			lock(this)
			{
				isNull = false;

				m_pos = m_iLastOffset;
				if (m_aData[m_pos]==ITEM_PLACEHOLDER) 
				{
					if (m_aData[m_pos+1]==0 && m_aData[m_pos+2]==0) 
					{
						if (m_pos+7 > m_iLength) 
							throw new CacheException(new CacheError( "Incorrect list format: " + (m_pos+7) + " > " + m_iLength, "S1000" ));
						
						// The stored long length counts the type byte plus the data, so 1 is
						// subtracted to count the data alone.
						m_len = ((m_aData[m_pos+3] & 255) | ((m_aData[m_pos+4] & 255) << 8) | ((m_aData[m_pos+5] & 255) << 16)) - 1;
						m_pos += 7;
					} 
					else 
					{
						if (m_pos+3 > m_iLength) 
							throw new CacheException(new CacheError( "Incorrect list format: " + (m_pos+3) + " > " + m_iLength, "S1000" ));
						
						m_len = ((m_aData[m_pos+1] & 255) | ((m_aData[m_pos+2] & 255) << 8)) - 1;
						m_pos += 3;
					}
				}
				else
				{
					if (m_aData[m_pos]==1) 
					{
						m_iLastOffset++;
						m_iLastIndex++;
						m_len = 0;
						isNull = true;
						return(true);
					}
					
					if (m_pos >= m_iLength)
						throw new CacheException(new CacheError( "Incorrect list format: " + m_pos + " >= " + m_iLength, "S1000" ));
					
					// A short length byte counts itself and the type byte. For example, the string
					// "ab" is stored as 4,1,'a','b', which gives m_len = 2.
					m_len = (int)(m_aData[m_pos++] & 255) - 2;
				}
				
				if (m_pos + m_len >= m_iLength)
					throw new CacheException(new CacheError( "Incorrect list format: " + (m_pos+m_len +1) + " > " + m_iLength, "S1000" ));

				m_iLastOffset = m_pos + m_len + 1;
				m_iLastIndex++;
				// A NULL is written as the two bytes 2,1: a length of 2 followed by the ITEM_ASCII
				// code with no data bytes.
				if(m_len == 0 && m_aData[m_pos] == 1)
					isNull = true;
			}
			return isNull;
		}

		/// <summary>
		/// Updates the buffer to be able to store the specified number of bytes. Usually
		/// allocated in multiple of buckets (BUCKET_SIZE).
		/// </summary>
		/// <param name="needed">Number of bytes desired.</param>
		internal void ensureBuffer(int needed)
        {
			lock(this)
			{
				// Rounds the size up to a multiple of BUCKET_SIZE after adding 1/16 of headroom.
				// This rounding only works while BUCKET_SIZE is a power of two. Example: needed =
				// 1000 with a bucket of 1024 gives 1000 + 62 + 1023 = 2085, masked down to 2048.
				needed = (needed + (needed >> 4) + BUCKET_SIZE - 1) & ~(BUCKET_SIZE - 1);	// increase by 6.25%
				// Doubling the bucket makes each later growth step larger, which keeps the number
				// of reallocations low when a list keeps growing.
				BUCKET_SIZE *= 2;
				byte[] ba = new byte[needed];
				// Only the first m_iLength bytes are carried over. Any bytes beyond the data
				// length are not preserved.
				ListUtil.copyByteArray(m_aData, 0, ba, 0, m_iLength);
				m_aData = ba;
			}
        }


		/// <summary>
		/// Updates the raw buffer by inserting a code of a certain length.
		/// </summary>
		/// <param name="off">Offset where code needs to be inserted.</param>
		/// <param name="len">Length of the item.</param>
		private int makeItem(int off, int len)
		{
			lock(this)
			{
				if (len < 255) 
				{
					// The short header byte includes itself. A 3-byte payload is stored as length
					// 4.
					len++;
					if (m_iLength + len > m_aData.Length)
						ensureBuffer(m_iLength + len);
					if (m_iLength != off)
						ListUtil.copyByteArray(m_aData, off , m_aData, off + len, m_iLength - off);
					m_iLength += len;
					m_aData[off] = (byte)len;
					++m_iLastIndex;
					m_iLastOffset += len;

					return (off+1);
				}
				
				if (len <= 65535)
				{
					if (m_iLength + len + 3 > m_aData.Length)
						ensureBuffer(m_iLength + len + 3);
					if (m_iLength != off)
						ListUtil.copyByteArray(m_aData, off, m_aData, off + len + 3, m_iLength - off);
					m_iLength += len + 3; 
					m_aData[off] = ITEM_PLACEHOLDER;
					m_aData[off+1] = (byte)len;
					m_aData[off+2] = (byte)(len >> 8);
					++m_iLastIndex;
					m_iLastOffset += len + 3;

					return (off+3);
				}
				
				if (m_iLength + len + 7 > m_aData.Length)
					ensureBuffer(m_iLength + len + 7);
				if (m_iLength != off)
					ListUtil.copyByteArray(m_aData, off, m_aData, off + len + 7, m_iLength - off);
				m_iLength += len + 7; 
				// Three zero bytes mark the 7-byte header form. Readers check that bytes 1 and 2
				// are both zero to tell it apart from the 3-byte form.
				m_aData[off] = m_aData[off+1] = m_aData[off+2] = ITEM_PLACEHOLDER;
				m_aData[off+3] = (byte)len;
				m_aData[off+4] = (byte)(len >> 8);
				m_aData[off+5] = (byte)(len >> 16);
				m_aData[off+6] = 0;
				++m_iLastIndex;
				m_iLastOffset += len + 7;

				return off+7;
			}
		}
		
		/// <summary>
		/// Returns the current ascii item, here assuming one character = 1 byte.
		/// </summary>
		/// <returns>ASCII String</returns>
		private string grabAscii()
        {
			if(cnInfo.isUnicodeServer)
				return latin1Encoding.GetString(m_aData, m_pos, m_len);
			else
				return cnInfo.serverLocale.GetString(m_aData, m_pos, m_len);
		}


		/// <summary>
		/// Returns an ascii string from a set of bytes starting from an offset.
		/// </summary>
		/// <param name="offset">Starting byte</param>
		/// <param name="len">Length of the string</param>
		/// <returns>Ascii string</returns>
		private string grabAscii( int offset, int len )
		{
			if(cnInfo.isUnicodeServer)
				return latin1Encoding.GetString(m_aData, offset, len);
			else
				return cnInfo.serverLocale.GetString(m_aData, offset, len);
		}

		/// <summary>
		/// Returns the current Unicode Item as a string.
		/// </summary>
		/// <returns>Unicode String.</returns>
		private string grabUnicode()
        {
			return unicodeEncoding.GetString(m_aData, m_pos, m_len);
        }

		/// <summary>
		/// Returns a unicode string from a set of bytes starting from an offset.
		/// </summary>
		/// <param name="offset">Starting byte</param>
		/// <param name="len">Length of the string</param>
		/// <returns>Unicode string</returns>
		private string grabUnicode( int offset, int len )
		{
			return unicodeEncoding.GetString(m_aData, offset, len);
		}

		/// <summary>
		/// Stuffs the list with an ascii string, encoded with Latin-1 for a Unicode
		/// server and with the server locale otherwise.
		/// </summary>
		
		private void stuffAscii( string s )
        {
			int opos = m_iLastOffset;

			byte[] sdata; // server encoding
			try
			{
				//determine if Unicode or no...
				if(cnInfo.isUnicodeServer)
					sdata = latin1Encoding.GetBytes(s);
				else
					sdata = cnInfo.serverLocale.GetBytes(s);
			}
			catch(IOException)
			{
				sdata = latin1Encoding.GetBytes(s);
			}

			int len = sdata.Length;
			opos = makeItem(opos, len + 1);
			m_aData[opos] = ITEM_ASCII;

			ListUtil.copyByteArray(sdata, 0, m_aData, opos + 1, len);
		}

		/// <summary>
		/// Stuffs the list with another list. Not recursive.
		/// </summary>
		
		private void stuffList(SysList lst)
		{
			int opos = m_iLastOffset;

			int len = lst.m_iLength;
			opos = makeItem(opos, len + 1);
			m_aData[opos] = ITEM_ASCII;

			ListUtil.copyByteArray(lst.m_aData, 0, m_aData, opos + 1, len);
		}

		// Writes the bytes as an ascii item without translation.
		
		protected internal virtual SysList SetValue(byte[] b)
        {
			lock(this)
			{
				int opos = m_iLastOffset;
				int len = b.Length;
				opos = makeItem(opos, len + 1);
				m_aData[opos] = ITEM_ASCII;
				ListUtil.copyByteArray(b, 0, m_aData, opos + 1, len);
				return this;
			}
        }

		/// <summary>
		/// Stuffs the list with a Unicode string.
		/// </summary>
		
		private void stuffUnicode( String s )
        {
			int opos = m_iLastOffset;

			int len = s.Length;
			opos = makeItem(opos, len * 2 + 1);
			m_aData[opos] = ITEM_UNICODE;
			++opos;
			
			char c; 
			
			for (int i=0; i<len; ++i)
            {
				// ToCharArray copies the whole string on every iteration, so the cost grows with
				// the square of the string length.
				c = s.ToCharArray()[i];
				m_aData[opos] = (byte) c;
				m_aData[opos + 1] = (byte) (c >> 8);
				opos += 2;
			}
		}
		
		/// <summary>
		/// Stuffs the list with a Unicode string of specified length.
		/// </summary>
		
		private void stuffUnicode(String s, int l)
        {
			int opos = m_iLastOffset;
			
			if (l > s.Length)
				l = s.Length;
			opos = makeItem(opos, l * 2 + 1);
			m_aData[opos] = ITEM_UNICODE;
			++opos;
			
			char c;   
			
			for (int i=0; i<l; ++i)
            {
				c = s.ToCharArray()[i];
				m_aData[opos] = (byte) c;
				m_aData[opos + 1] = (byte) (c >> 8);
				opos += 2;
			}
		}

		/// <summary>
		/// Stuffs the list with an ascii string of specified length, encoded with the
		/// server locale.
		/// </summary>
		
		private void stuffAscii(String s, int l)
        {
			int opos = m_iLastOffset;

			byte[] sdata;  // server encoding

			try
			{
				sdata = cnInfo.serverLocale.GetBytes(s);
			}
			catch(IOException)
			{
				sdata = Encoding.GetEncoding("ASCI").GetBytes(s);
			}

			// l counts bytes of the encoded string, so the cut can fall inside a multi-byte
			// character.
			if(l > sdata.Length)
				l = sdata.Length;

			opos = makeItem(opos, l + 1);
			m_aData[opos] = ITEM_ASCII;

			ListUtil.copyByteArray(sdata, 0, m_aData, opos + 1, l);
		}

		/// <summary>
		/// Writes a negative int in the fewest little-endian two's complement bytes needed. The
		/// reader fills the missing high bytes with 0xFF, which sign-extends the value. -1 has no
		/// data bytes at all. Example: -200 is stored as the single byte 0x38.
		/// </summary>
		private void stuffNegInt(int intValue)
		{
			int opos = m_iLastOffset;
			if(intValue < -65536)
			{
				if (intValue < -16777216)
				{
					opos = makeItem(opos, 5);
					m_aData[opos+4] = (byte)(intValue >> 24);
				}
				else
				{
					opos = makeItem(opos, 4);
				}
				m_aData[opos+3] = (byte) (intValue >> 16);
				m_aData[opos+2] = (byte) (intValue >> 8);
				m_aData[opos+1] = (byte) intValue;
			}
			else if (intValue < -256)
			{
				opos = makeItem(opos, 3);
				m_aData[opos+2] = (byte) (intValue >> 8);
				m_aData[opos+1] = (byte) intValue;
			}
			else if (intValue != -1)
			{
				opos = makeItem(opos, 2);
				m_aData[opos+1] = (byte) intValue;
			}
			else
			{
				opos = makeItem(opos, 1);
			}
			m_aData[opos] = ITEM_NEGINT;
		}
		
		/// <summary>
		/// Writes a non-negative int in the fewest little-endian bytes needed. Zero has no data
		/// bytes. Example: 300 is stored as 0x2C,0x01.
		/// </summary>
		private void stuffPosInt(int intValue)
		{
			int opos = m_iLastOffset;
			if(intValue > 65535)
			{
				if (intValue > 16777215)
				{
					opos = makeItem(opos, 5);
					m_aData[opos+4] = (byte)(intValue >> 24);
				}
				else
				{
					opos = makeItem(opos, 4);
				}
				m_aData[opos+3] = (byte) (intValue >> 16);
				m_aData[opos+2] = (byte) (intValue >> 8);
				m_aData[opos+1] = (byte) intValue;
			}
			else if (intValue > 255)
			{
				opos = makeItem(opos, 3);
				m_aData[opos+2] = (byte) (intValue >> 8);
				m_aData[opos+1] = (byte) intValue;
			}
			else if (intValue != 0)
			{
				opos = makeItem(opos, 2);
				m_aData[opos+1] = (byte) intValue;
			}
			else
			{
				opos = makeItem(opos, 1);
			}
			m_aData[opos] = ITEM_POSINT;
		}
		
		/// <summary>
		/// Same minimal little-endian encoding as stuffPosInt, widened to long. Values above 2^56-1
		/// use all 8 bytes.
		/// </summary>
		private void stuffPosLong(long longValue)
		{
			/* Use minimum positive length */
 
			int opos = m_iLastOffset;
			int len;
			
			if (longValue > 4294967295L)
			{
				if (longValue > 281474976710655L)
					if (longValue > 72057594037927935L)
						len = 8;
					else
						len = 7;
				else
					if (longValue > 1099511627775L)
						len = 6;
					else
						len = 5;
			}
			else
			{
				if (longValue > 65535L)
					if (longValue > 16777215L)
						len = 4;
					else
						len = 3;
				else
					if (longValue > 255L)
						len = 2;
					else
						if (longValue > 0L)
							len = 1;
						else
							len = 0;
			}		
			opos = makeItem(opos, len + 1);
			// Each case falls through to the lower cases, so every byte from the top byte down to
			// byte 1 is written.
			switch (len)
			{
				case 8: m_aData[opos+8] = (byte) (longValue >> 56);
				goto case 7;
				case 7: m_aData[opos+7] = (byte) (longValue >> 48);
				goto case 6;
				case 6: m_aData[opos+6] = (byte) (longValue >> 40);
				goto case 5;
				case 5: m_aData[opos+5] = (byte) (longValue >> 32);
				goto case 4;
				case 4: m_aData[opos+4] = (byte) (longValue >> 24);
				goto case 3;
				case 3: m_aData[opos+3] = (byte) (longValue >> 16);
				goto case 2;
				case 2: m_aData[opos+2] = (byte) (longValue >> 8);
				goto case 1;
				case 1: m_aData[opos+1] = (byte) longValue; break;
			}
			m_aData[opos] = ITEM_POSINT;
		}
		
		/// <summary>
		/// Minimal two's complement encoding for a negative long. The payload length is picked from
		/// thresholds, and -1 takes no data bytes.
		/// </summary>
		private void stuffNegLong(long longValue)
		{
			int opos = m_iLastOffset;
			
			/* Use minimum length */
			
			int len;
			if(longValue < -4294967296L)
			{
				if (longValue < -281474976710656L)
					if (longValue < -72057594037927936L)
						len = 8;
					else
						len = 7;
				else
					if (longValue < -1099511627776L)
						len = 6;
					else
						len = 5;
			}
			else
			{
				if (longValue < -65536L)
					if (longValue < -1048576L)
						len = 4;
					else
						len = 3;
				else
					if (longValue < -256L)
						len = 2;
					else
						if (longValue < -1L)
							len = 1;
						else
							len = 0;
			}		
			opos = makeItem(opos, len + 1);
			switch (len)
			{
				case 8: m_aData[opos+8] = (byte) (longValue >> 56);
				goto case 7;
				case 7: m_aData[opos+7] = (byte) (longValue >> 48);
				goto case 6;
				case 6: m_aData[opos+6] = (byte) (longValue >> 40);
				goto case 5;
				case 5: m_aData[opos+5] = (byte) (longValue >> 32);
				goto case 4;
				case 4: m_aData[opos+4] = (byte) (longValue >> 24);
				goto case 3;
				case 3: m_aData[opos+3] = (byte) (longValue >> 16);
				goto case 2;
				case 2: m_aData[opos+2] = (byte) (longValue >> 8);
				goto case 1;
				case 1: m_aData[opos+1] = (byte) longValue; break;
			}
			m_aData[opos] = ITEM_NEGINT;
		}

		/// <summary>
		/// A double is always sent as 8 little-endian IEEE bytes. On a big-endian host the bytes
		/// are reversed to match.
		/// </summary>
		private void stuffDouble( double dbl )
		{
			int opos = makeItem(m_iLastOffset, 9);
			byte[] b = BitConverter.GetBytes(dbl);
			if (! BitConverter.IsLittleEndian ) {
				Array.Reverse(b,0,8);
			}
			ListUtil.copyByteArray(b,0,m_aData,opos+1,8);
			m_aData[opos] = ITEM_DOUBLE;
		}

		
		/// <summary>
		/// Handles a <see cref="System.Decimal"/> value. If 0, calls SetNull(); other
		/// values are not written.
		/// </summary>
		/// <param name="decimalValue">The decimal value.</param>
		protected internal virtual SysList SetValue(decimal decimalValue)
		{
			lock(this)
			{
				if(decimalValue == (decimal)0)
				{
					SetNull();
					return this;
				}
				else
				{ 
					return this;
				}
				
			}
		}

		/// <summary>
		/// From protocol version 11 on, SQL text is sent as a count of chunks followed by the
		/// chunks themselves. Older servers get a single string item.
		/// </summary>
		protected internal virtual void SetSQLText(string text) 
		{
			lock(this)
			{
				int len;
				if( cnInfo.protocolVersion <= 10 )
				{
					SetValue( text );
					return;
				}
				len = text.Length;

				// Empty text is sent as one chunk holding a single '\0' byte, which is the wire
				// form of an empty string.
				if( len == 0 )
				{
					char[] nullText = { '\0' };
					stuffPosInt(1);
					stuffAscii( new String( nullText ) );
					return;
				}
				else
				{
					const int maxBlock = 31904;
					int start = 0;
					int end = 0;
					// On a Unicode server each char takes 2 bytes, so halving the block keeps
					// every chunk within 31904 bytes. Example: 40000 chars on a Unicode server use
					// blocks of 15952 chars, giving 3 chunks.
					int block = cnInfo.isUnicodeServer ? (maxBlock / 2) : maxBlock;
					int num = len / block;

					// Rounds the chunk count up, so the last chunk may be shorter than a full
					// block.
					if( len % block != 0 )
						num = (len / block) + 1;
					else
						num = (len / block);
						
					stuffPosInt( num );

					if( cnInfo.isUnicodeServer == true )
					{
						for( int i=1; i <= num; i++ )
						{
							end = (start + block);
							end = (end > len ? len : end);
            
							stuffUnicode( text.Substring( start , (end - start) ) );
	
							start = end;
						}
					}
					else
					{
						for( int i=1; i <= num; i++ )
						{
							end = (start + block);
							end = (end > len ? len : end);
							
							stuffAscii( text.Substring( start , (end - start) ) );
	
							start = end;
						}
					}
				}
			}

		}

		/// <summary>
		/// Internal function to copy the values of a given list (byte array) into the
		/// internal byte array
		/// </summary>
		/// <param name="list"></param>
		private void SetList(byte[] list, int length, int offset)
		{
			if(m_aData == null)
			{
				m_aData = new byte[(length + CHUNKSIZE - 1) & ~(CHUNKSIZE - 1)];
			}
			else if(length > m_aData.Length)
			{
				ensureBuffer(length);
			}
			ListUtil.copyByteArray(list, offset, m_aData, 0, length);
			
			m_iLength = length;
			m_iLastIndex = 0;
			m_iLastOffset = 0;
		}
	
		/// <summary>
		/// Shares the caller's array rather than copying it. Later writes to either array show up
		/// in both.
		/// </summary>
		private void SetList(byte[] list)
		{
			lock(this)
			{
				m_aData = list;
				m_iLength = list.Length;
				m_iLastIndex = 0;
				m_iLastOffset = 0;
			}
		}

		/// <summary>
		/// Writes a NULL value to the list.
		/// </summary>
		
		protected internal virtual void SetNull()
		{
			lock(this)
			{
				if (m_iLength + 2 > m_aData.Length)
				{
					ensureBuffer(m_iLength + 2);
				}
				m_aData[m_iLastOffset] = 2;
				m_aData[m_iLastOffset + 1] = 1;
				m_iLength += 2;
				m_iLastOffset += 2;
				m_iLastIndex++;
			}
		}

		/// <summary>
		/// Reads the next item as the named CLR type. It returns null when the item was NULL or
		/// undefined, or when the type is not one of the listed names.
		/// </summary>
		protected internal Object GetParameter( string type )
		{
			if( type == "System.String" )
				return GetString();
			else if( type == "System.Int32" )
			{
				// The getters return 0 or false for NULL items. isNull, set by eltLength, is what
				// tells a real zero apart from a NULL.
				int value = GetInt();
				if( isNull )
					return null;
				else
					return value;
			}
			else if( type == "System.Int64" )
			{
				long value = GetLong();
				if( isNull )
					return null;
				else
					return value;
			}
			else if( type == "System.Int16" )
			{
				int value = GetShort();
				if( isNull )
					return null;
				else
					return (short)value;
			}
			else if( type == "System.Double" )
			{
				double value = GetDouble();
				if( isNull )
					return null;
				else
					return (Double)value;
			}
			else if( type == "System.Single" )
			{
				float value = GetFloat();
				if( isNull )
					return null;
				else
					return (Single)value;
			}
			else if( type == "System.Boolean" )
			{
				bool value = GetBoolean();
				if( isNull )
					return null;
				else
					return value;
			}

			return null;
		}

		/// <summary>
		/// Set a value to the list according to its type
		/// </summary>
		/// <param name="objValue">Value to be set to the list</param>
		protected internal virtual void SetParameter(Object objValue)
		{
			lock(this)
			{
				// Both null and DBNull are written as NULL. Unrecognised types throw instead of
				// being written.
				if(objValue==null || objValue.Equals( DBNull.Value))
				{
					SetNull();
					return;
				}
                else if(objValue is String)
                {
					// An empty string is written as a single '\0' byte so the server does not read
					// it as NULL.
					if(((String)objValue).Length==0)
					{
						char[] nullText = { '\0' };
						stuffAscii(new String(nullText));
						return;
					}

					if(cnInfo.isUnicodeServer)
						stuffUnicode( (String)objValue);
					else
						stuffAscii((String)objValue);
				
					return;
                }
                else if(objValue is Int32 )
                {
                    int value = (int)objValue;
                    if( value < 0 )
					{
						stuffNegInt( value );
					}
					else
					{
						stuffPosInt( value );
					}
				}
                else if(objValue is Double)
				{
					if(cnInfo.protocolVersion > 38 )
						stuffDouble((double)objValue);
                    else
						stuffAscii(Convert.ToString((Double)objValue, NumberFormatInfo.InvariantInfo));
                } 
                else if(objValue is Single)
                {
                    stuffAscii(Convert.ToString((Single)objValue, NumberFormatInfo.InvariantInfo));
                } 
                else if(objValue is Decimal)
                {
                    stuffAscii(Convert.ToString((Decimal)objValue, NumberFormatInfo.InvariantInfo));
                }
                else if(objValue is Boolean)
                {
                    SetValue((Boolean)objValue);
                } 
                else if(objValue is DateTime)
                {
                    SetTimestamp((DateTime)objValue);
                }
                else if(objValue is TimeSpan)
                {
					TimeSpan ts = (TimeSpan)objValue;
					// Only hours, minutes and seconds are sent. Days and fractions of a second are
					// dropped.
					stuffAscii( ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00") );
                }
                else if(objValue is Byte[])
                {
                    SetValue((Byte[])objValue);
                }
				else if(objValue is Int64)
				{
					Int64 value = (Int64)objValue;
					if( value < 0 )
					{
						stuffNegLong( value );
					}
					else
					{
						stuffPosLong( value );
					}
				}
				else if(objValue is Decimal)
				{
					SetValue((Decimal)objValue);
				}
				else if(objValue is Byte)
				{
					SetValue((int)((Byte)objValue));
				}
				else if(objValue is Int16)
				{
					Int16 value = (Int16)objValue;
					if( value < 0 )
					{
						stuffNegInt( value );
					}
					else
					{
						stuffPosInt( value );
					}
				}
				else if(objValue is Char)
				{
					SetValue((objValue).ToString());
				}
				else if(objValue is SysList)
				{
					SetValue((SysList)objValue);
				}
				else
					throw new CacheException(new CacheError( "Type out of range: " + objValue.GetType().FullName, "S1003" ));
			}
		}

		/// <summary>
		/// A null value is sent as undefined rather than NULL, which makes the server set the
		/// parameter to NULL. A DBNull value falls through to SetParameter and is written as NULL.
		/// </summary>
		protected internal virtual void SetStoredProcedureParameter(CacheParameter cp)
		{
			// If the value is null, send undefined instead of NULL.
			// This way Cache sets the parameter to NULL
			lock(this)
			{
				if(cp.Value == null)
				{ 
					SetUndefined();
					return;
				}
			}
			SetParameter(cp);
		}

		/// <summary>
		/// Set a value of a CacheParameter a value to the list
		/// </summary>
		/// <param name="cp">cp value to be set to the list</param>
		protected internal virtual void SetParameter(CacheParameter cp)
		{
			lock(this)
			{
				if( cp.Value == null || cp.Value.Equals( DBNull.Value )) 
				{
					SetNull();
					return;
				}

				if( (cp.Value is String) && (((String)cp.Value).Length == 0) )
				{
					char[] nullText = { '\0' };
					stuffAscii(new String(nullText));
					return;
				}

				switch (cp.DbType) 
				{
					case DbType.Date:
						if(cp.Value is String)
						{
							if ((String)cp.Value == "")
								SetNull();
							else
								SetDate(DateTime.Parse((String)cp.Value));
						}
						else if(cp.Value is DateTime)
						{
							SetDate((DateTime)cp.Value);
						}
						else
							SetParameter(cp.Value);
						break;

					case DbType.DateTime:
						if(cp.Value is String)
						{
							if ((String)cp.Value == "")
								SetNull();
							else
								SetTimestamp(DateTime.Parse((String)cp.Value));
						}
						else if(cp.Value is DateTime)
						{
							SetTimestamp((DateTime)cp.Value);
						}
						else
							SetParameter(cp.Value);
						break;

					case DbType.Time:
						if(cp.Value is String)
						{
							if ((String)cp.Value == "")
								SetNull();
							else
								SetTime(DateTime.Parse((String)cp.Value));
						}
						else if(cp.Value is DateTime)
						{
							SetTime((DateTime)cp.Value);
						}
						else
							SetParameter(cp.Value);
						break;

					case DbType.Int32: //int:
					{
						try 
						{
							// If the value does not fit in an int, a string value is sent as text.
							// Any other value rethrows the overflow.
							SetParameter(Convert.ToInt32(cp.Value));
						}
						catch(System.OverflowException)  //We accept string values for integers.
						{
							if(cp.Value is String)
							{
								SetParameter((String)cp.Value);

							}
							else
								throw;

						}
						break;
					}

					case DbType.Byte://Byte:
					{ 
						SetParameter(Convert.ToByte(cp.Value));
						break;
					}
						
					case DbType.Int16: //Int16:
					{ 
						SetParameter(Convert.ToInt16(cp.Value));
						break;
					}
						
					case DbType.Int64: //Int64:
					{ 
						SetParameter(Convert.ToInt64(cp.Value));
						break;
					}
					case DbType.Double: //Double:
					{ 
						SetParameter(Convert.ToDouble(cp.Value, NumberFormatInfo.InvariantInfo));
						break;
					}
					case DbType.Decimal: //Decimal:
					{ 
						try 
						{
							// If the invariant parse fails, a string value is parsed again with
							// NumberStyles.Any, which accepts things like currency symbols and
							// thousands separators.
							SetParameter(Convert.ToDecimal(cp.Value, NumberFormatInfo.InvariantInfo));
						}
						catch(System.FormatException)
						{
							if(cp.Value is String)
							{
								SetParameter(Decimal.Parse((String)cp.Value , NumberStyles.Any));
							}
							else
								SetParameter(Convert.ToDecimal(cp.Value, NumberFormatInfo.InvariantInfo));
						}
						break;
					}
					case DbType.Boolean:
					{ 
						SetParameter(Convert.ToBoolean(cp.Value));
						break;
					}

					case DbType.String: //String:
					{ 
						//user has set the size
						if ((cp._userSpecifiedSize) && (cp.Value is String))
						{
							//see if we have an empty string - need to submit a component with a single null character
							if(((String) cp.Value).Length == 0)
							{
								char[] nullText = { '\0' };
								stuffAscii(new String(nullText));
							}
							else
							{
								if(cnInfo.isUnicodeServer)
									stuffUnicode((String)cp.Value, cp.size);
								else
									stuffAscii((String)cp.Value, cp.size);
							}
							return;  
						}
						else
						{
							SetParameter(cp.Value);
						}	  
						break;
					}
					case DbType.Binary: //Byte[]:
					{ 
						if(cp.Value is byte[])
                        {
							if(((byte[]) cp.Value).Length == 0)
							{
								char[] nullText = { '\0' };
								stuffAscii(new String(nullText));
								return;
							}
						}
						else if(cp.Value is String)
						{
							if(((String) cp.Value).Length == 0)
							{
								char[] nullText = { '\0' };
								stuffAscii(new String(nullText));
								return;
							}
						}
						SetParameter(cp.Value);
						break;
					}
					case DbType.Single:
					{ 
						// A Single headed for a Double column goes through its string form. This
						// avoids binary float widening artifacts, so for example 0.1f becomes 0.1
						// rather than 0.100000001490116.
						if(cp.CacheDbType == CacheDbType.Double)
						{	
							if(cp.Value is Single)
								SetParameter(Convert.ToDouble(cp.Value.ToString()));
							else
								SetParameter(Convert.ToDouble(cp.Value, NumberFormatInfo.InvariantInfo));	
						}
						else
							SetParameter(cp.Value);	
						break;
					}
					default: // For all other types do a regular set
					{
						SetParameter(cp.Value);
						break;
					}
				} // end switch

			}

		}

		/// <summary>
		/// Writes a byte array to the list, or NULL if it is null.
		/// </summary>
		protected internal virtual void SetByte( byte[] byteArrayValue )
		{
			lock(this)
				if(byteArrayValue == null) 
				{
					SetNull();
				}
				else
				{
					SetValue( byteArrayValue );
				}
		}

		protected internal virtual void SetString( String stringValue )
		{
			lock(this)
			{
				SetValue( stringValue );
			}
		}
		/// <summary>
		/// DateTime is a value type, so the null check never succeeds. The format string uses the
		/// current culture's calendar.
		/// </summary>
		protected internal virtual void SetDate(DateTime dt)
		{
			lock(this)
			{
				if(dt==null) 
				{
					SetNull();
					return;
				}
                stuffAscii( dt.ToString("yyyy-MM-dd") );
            }
		}

		protected internal virtual void SetTime(DateTime dt)
		{
			lock(this)
			{
				if(dt==null) 
				{
					SetNull();
					return;
				}
                stuffAscii( dt.ToString("HH:mm:ss") );
			}
		}

		protected internal virtual void SetTimestamp(DateTime dt)
		{
			lock(this)
			{
				if(dt==null) 
				{
					SetNull();
					return;
				}
				// The fractional part is written only when milliseconds are nonzero. A value that
				// has ticks below one millisecond but zero milliseconds loses those ticks.
				if (dt.Millisecond == 0)
				{
					stuffAscii( dt.ToString("yyyy-MM-dd HH:mm:ss") );
				}
				else
				{
                    stuffAscii( dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff") );
				}
			}
		}

		/// <summary>
		/// Reads raw bytes at the cursor without any item header, and moves the offset but not the
		/// item index.
		/// </summary>
		protected internal byte[] GetByteArray(  int length )
		{
			byte[] ba = new byte[length];
			ListUtil.copyByteArray(m_aData, m_iLastOffset, ba, 0, length);
			m_iLastOffset += length;
			return ba;
		}

		protected internal virtual byte[] GetByte()
		{
			byte[] ba;
			
			lock(this)
			{
				if (eltLength())
					return null;
				
				// A single zero data byte is the wire form of an empty value, so it comes back as
				// an empty array.
				if (m_len==1 && m_aData[m_pos+1]==0)
					return new byte[0];
	
				ba = new byte[m_len];
			
				ListUtil.copyByteArray(m_aData, m_pos+1, ba, 0, m_len);
			}
			
			return ba;
		}
		
		protected internal int GetItemLen(int pos)
		{
			lock(this)
			{
				// The item is located by index first, which moves the cursor and then consumes
				// that item.
				SetReadPosition(pos);
				
				return(GetItemLen());
			}
		}

		protected internal int GetItemLen()
		{
			lock(this)
			{
				if (eltLength())
					return 0;
		
				// An empty value (a single '\0' byte) reports a length of 0, the same as NULL.
				if (m_len==1 && m_aData[m_pos+1]==0)
					return 0;
	
				return m_len;
			}
		}

		protected internal bool GetNull(int pos)
		{
			lock(this)
			{
				SetReadPosition(pos);
				
				return(GetNull());
			}
		}

		protected internal bool GetNull()
		{
			lock(this)
			{
				eltLength();
				
				return(isNull);
			}
		}

		/// <summary>
		/// Returns the next item in the list as a string.
		/// </summary>
		/// <returns>String.</returns>
		protected internal virtual String GetString(CacheParameter parm)
        {
			lock(this)
			{
				if (eltLength())
					return null;
			switch (m_aData[m_pos++])
			{
				case ITEM_ASCII:
				{
					if (m_len == 1 && m_aData[m_pos]==0)
					{
						return String.Empty;
					}
					else if(parm._userSpecifiedSize && parm.Size < m_len)
					{
						return grabAscii(m_pos, parm.Size);
					}
					else
					{
						return grabAscii();
					}
				}
				case ITEM_UNICODE:
				{
					// For Unicode, m_len counts bytes, while Size counts chars of 2 bytes each.
					if(parm._userSpecifiedSize && parm.Size * 2 < m_len)
					{
						return grabUnicode(m_pos, parm.Size * 2);
					}
					else
					{
						return grabUnicode();
					}
				}
				case ITEM_POSINT:
				{
					// Up to 7 bytes always fit in a long. Larger values are read through decimal.
					if (m_len < 8 ||
						(m_len==8 && m_aData[m_pos+7] > 0))
					{
						return ListUtil.lngstr(grabPosLong(m_pos, m_len));
					}
					else
					{
						decimal value = grabBigInteger(m_pos, m_len, false);
						return value.ToString();
					}
				}
				case ITEM_NEGINT:
				{
					if (m_len < 8 || 
						(m_len==8 && m_aData[m_pos+7] < 0))
						return ListUtil.lngstr(grabNegLong(m_pos, m_len));
					else
						return grabBigInteger(m_pos, m_len, true).ToString();
				}
				case ITEM_POSNUM:
				{
					// The first data byte of a NUM item is its scale. The remaining bytes hold the
					// integer mantissa.
					if (m_len < 9 ||
						(m_len==9 && m_aData[m_pos+8] > 0))
						return ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					else
						return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, false));
				}
				case ITEM_NEGNUM:
				{
					if (m_len < 9 ||
						(m_len==9 && m_aData[m_pos+8] < 0))
						return ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					else
						return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, true));
				}
				case ITEM_DOUBLE:
				{
					return (grabDouble(m_pos,m_len).ToString());
				}
				default:
					throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1003" ));
			}
			}
		}
		
		/// <summary>
		/// Returns the next number as a decimal with a specific scale.
		/// </summary>
		protected internal virtual decimal GetBigDecimal(Descriptor desc)
		{
			lock(this)
			{
				return GetBigDecimalScale(desc.scale);
			}
		}
		
		/// <summary>
		/// Returns the next item in the list as a string.
		/// </summary>
		/// <returns>String.</returns>
		protected internal virtual String GetString()
        {
			lock(this)
			{
				if (eltLength())
					return null;
			switch (m_aData[m_pos++])
			{
				case ITEM_ASCII:
				{
					if (m_len == 1 && m_aData[m_pos]==0)
					{
						return String.Empty;
					}
					else
					{
						return grabAscii();
					}
				}
				case ITEM_UNICODE:
				{
					return grabUnicode();
				}
				case ITEM_POSINT:
				{
					if (m_len < 8 ||
						(m_len==8 && m_aData[m_pos+7] > 0))
					{
						return ListUtil.lngstr(grabPosLong(m_pos, m_len));
					}
					else
					{
						decimal value = grabBigInteger(m_pos, m_len, false);
						return value.ToString();
					}
				}
				case ITEM_NEGINT:
				{
					if (m_len < 8 || 
						(m_len==8 && m_aData[m_pos+7] < 0))
						return ListUtil.lngstr(grabNegLong(m_pos, m_len));
					else
						return grabBigInteger(m_pos, m_len, true).ToString();
				}
				case ITEM_POSNUM:
				{
					if (m_len < 9 ||
						(m_len==9 && m_aData[m_pos+8] > 0))
						return ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					else
						return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, false));
				}
				case ITEM_NEGNUM:
				{
					if (m_len < 9 ||
						(m_len==9 && m_aData[m_pos+8] < 0))
						return ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					else
						return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, true));
				}
				case ITEM_DOUBLE:
				{
					return (grabDouble(m_pos,m_len).ToString());
				}
				default:
					throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1003" ));
					
			}
			}
		}

		protected internal virtual DateTime GetTimestamp()
		{
			lock(this)
			{
				return(
					GetTimestamp( m_defaultCalendar )
					);
			}
		}

		protected internal virtual DateTime GetTimestamp(Calendar cal)
		{
			int[] date = new int[3];
			int[] tme = new int[5];

			lock(this)
			{
				// NULL and undefined items return CacheDateTime.MinValue instead of throwing.
				if (eltLength())
					return (DateTime)CacheDateTime.MinValue;

				// parse the result based on the type of data returned 
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
					{
						// A length of at least 19 is read as a timestamp, at least 10 as a date
						// and at least 8 as a time.
						if (m_len >= 19)
						{
							ListUtil.readTimestampb(m_aData, m_pos, m_len, date, tme);
							Calendar redCal= cal;
							// tme[4] carries the sub-millisecond ticks, which the DateTime
							// constructor cannot take directly, so they are added afterwards.
							return (new DateTime(date[0], date[1], date[2], tme[0], tme[1], tme[2], tme[3], redCal).AddTicks(tme[4]));
						}
						else if (m_len >= 10)
						{
							ListUtil.readDateb(m_aData, m_pos, m_len, date);
							Calendar redCal= cal;
							return (new DateTime(date[0], date[1], date[2], 0, 0, 0, 0, redCal));
						}
						else if (m_len >= 8)
						{
							// The returned offset is stored back into m_pos, although the item has
							// already been consumed.
							m_pos = ListUtil.readTimeb(m_aData, m_pos, m_len, tme);
							Calendar redCal= cal;
							return (new DateTime(1, 1, 1, tme[0], tme[1], tme[2], tme[3], redCal));
						}
						else
							throw new CacheException(new CacheError("Invalid Timestamp", "22008", 22008   ));
					}
					case ITEM_POSINT:
					case ITEM_NEGINT:
					case ITEM_POSNUM:
					case ITEM_NEGNUM:
					case ITEM_DOUBLE:
						throw new CacheException(new CacheError( "Incorrect list format, type: " + (m_aData[m_pos-1] & 255), "S1000" ));

					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid Timestamp", "22008", 22008  ));

					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}

		protected internal virtual DateTime GetDate()
		{
			lock(this)
			{
				return(
					GetDate( m_defaultCalendar ));
			}
		}

		protected internal virtual DateTime GetDate(Calendar cal)
		{
			lock(this)
			{
			int[] date = new int[3];

			if (eltLength())
				return (DateTime)CacheDateTime.MinValue;

			// parse the result based on the type of data returned 
			switch (m_aData[m_pos++])
			{
				case ITEM_ASCII:
				{

					if (m_len >= 10)
						m_pos = ListUtil.readDateb( m_aData, m_pos, m_len, date );
					else
						throw new CacheException(new CacheError("Invalid Date", "22008" , 22008 ));

					Calendar redCal= cal;
					return (new DateTime( date[0], date[1], date[2], 0, 0, 0, 0, redCal ));
				}
				case ITEM_UNICODE:
					throw new CacheException(new CacheError("Invalid Date", "22008" , 22008 ));
				case ITEM_POSINT:
						{
							// An integer date counts days, so 1 gives 1841-01-01.
							return(  new DateTime(1840,12,31) + new TimeSpan(ListUtil.dblint(0, grabPosLong(m_pos, m_len)),0,0,0 )  ) ;   // Days since 1840-12-31
						}
				default:
					throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));


			}
			}
		}

		protected internal virtual TimeSpan GetTime()
		{
			lock(this)
			{
			int[] time = new int[5];

			if (eltLength())
				return TimeSpan.MinValue ;

			// parse the result based on the type of data returned
			switch (m_aData[m_pos++])
			{
				case ITEM_ASCII:
				{

					// If the length is >= 19 then try to read a timestamp
					if (m_len >= 19)
					{
						if( m_aData[m_pos + 10] != 0x20 ) // If blank then a real timestamp
						{
							throw new CacheException(new CacheError("Invalid Timestamp", "22008", 22008));
						}
						m_len-=11;
						m_pos+=11;
					}
					if (m_len >= 8)
					{
						m_pos = ListUtil.readTimeb(m_aData, m_pos, m_len, time);
					
						return (new TimeSpan( /* day */ 0 , time[0], time[1], time[2], time[3]  ));
					}
					else
					  throw new CacheException(new CacheError("Invalid Time", "22008", 22008 ));
				}

				case ITEM_POSINT:
				case ITEM_NEGINT:
				case ITEM_POSNUM:
				case ITEM_NEGNUM:
				case ITEM_DOUBLE:
					  throw new CacheException(new CacheError( "Incorrect list format for Time, type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				case ITEM_UNICODE:
					   throw new CacheException(new CacheError("Invalid Date", "22008", 22008 ));
				} // end switch

			// Reached only for type codes that none of the cases handle.
			throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
			} // end lock
		}

		protected internal virtual bool GetBoolean()
		{
			lock(this)
			{
			if (eltLength())
				return false;

			// parse the result based on the type of data returned
			switch (m_aData[m_pos++])
			{
				case ITEM_ASCII:
					long[] lbuf = new long[1];
					// An ASCII boolean is parsed as a number, and any nonzero value is true.
					m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lbuf);
					return (lbuf[0] != 0);
				case ITEM_POSINT:
				{
					if (m_len < 8 ||
						(m_len==8 && m_aData[m_pos + 7] > 0))
						return( grabPosLong(m_pos, m_len) !=0 );
					else
					{
						decimal value = grabBigInteger(m_pos, m_len, false);
						return !value.Equals(decimal.Parse("0",NumberStyles.Any));
					}
				}
				// A negative integer is never zero, so it is always true.
				case ITEM_NEGINT:
					return (true);
				case ITEM_POSNUM:
					return grabPosLong(m_pos, m_len) != 0;
				case ITEM_NEGNUM:
					return true;
				case ITEM_DOUBLE:
				{
					return grabDouble(m_pos,m_len)==0 ? false: true;
				}
				case ITEM_UNICODE:
					throw new CacheException(new CacheError("Invalid boolean: item = ITEM_UNICODE", "22008", 22008));
				default:
					throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
			}
			}
		}

		protected internal virtual short GetShort()
        {
			lock(this)
			{
				if (eltLength())
                {
					return 0;
				}
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
						long[] lbuf = new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lbuf);
						// m_pos, the offset after parsing, is passed as the first argument to
						// dblshort.
						return ListUtil.dblshort(m_pos, lbuf[0]);
					case ITEM_POSINT:
						return ListUtil.dblshort(0, grabPosLong(m_pos, m_len));
					case ITEM_NEGINT:
						return ListUtil.dblshort(0, grabNegLong(m_pos, m_len));
					case ITEM_POSNUM:
						return ListUtil.dblshort(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					case ITEM_NEGNUM:
						return ListUtil.dblshort(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					case ITEM_DOUBLE:
					{
						double val = grabDouble(m_pos,m_len);
						short sh = (short)val;
						// Throws when the double has a fractional part or falls outside the short
						// range, rather than truncating silently.
						if(sh != val)
							throw new System.InvalidCastException("Data is truncated");
						return sh;
					}
					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}

		protected internal virtual decimal GetBigDecimalScale(int scale)
		{
			lock(this)
			{
				decimal bd = GetBigDecimal();
				// Zero is returned as a plain 0, so the scale does not add trailing zeros.
				if (bd.Equals(new Decimal(0))) 
				{
					return ((decimal)(0));
				}
				return decimal.Round(bd, scale);
			}
		}

		protected internal virtual byte GetOneByte()
		{
			lock(this)
			{
				if (eltLength())
				{
					return 0;
				}
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
						long[] lbuf = new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lbuf);
						return ListUtil.dblbyte(m_pos, lbuf[0]);
					case ITEM_POSINT:
						return ListUtil.dblbyte(0, grabPosLong(m_pos, m_len));
					case ITEM_NEGINT:
						return ListUtil.dblbyte(0, grabNegLong(m_pos, m_len));
					case ITEM_POSNUM:
						return ListUtil.dblbyte(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					case ITEM_NEGNUM:
						return ListUtil.dblbyte(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					case ITEM_DOUBLE:
					{
						double val = grabDouble(m_pos,m_len);
						byte by = (byte)val;
						if(by != val)
							throw new System.InvalidCastException("Data is truncated");
						return by;
					}

					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}

		protected internal virtual int GetInt()
		{
			lock(this)
			{
				if (eltLength())
				{
					return 0;
				}
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
					{
						long[] lbuf = new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lbuf);
						return ListUtil.dblint(m_pos, lbuf[0]);
					}
					case ITEM_POSINT:
						return ListUtil.dblint(0, grabPosLong(m_pos, m_len));
					case ITEM_NEGINT:
						return ListUtil.dblint(0, grabNegLong(m_pos, m_len));
					case ITEM_POSNUM:
						return ListUtil.dblint(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					case ITEM_NEGNUM:
						return ListUtil.dblint(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					case ITEM_DOUBLE:
					{
						double val = grabDouble(m_pos,m_len);
						int it = (int)val;
						if(it != val)
							throw new System.InvalidCastException("Data is truncated");
						return it;
					}
					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}

		protected internal virtual long GetLong()
		{
			lock(this)
			{
				if (eltLength())
				{
					return 0L;
				}
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
					{
						long[] lbuf = new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lbuf);
						return ListUtil.dbllong(m_pos, lbuf[0]);
					}
					case ITEM_POSINT:
						return grabPosLong(m_pos, m_len);
					case ITEM_NEGINT:
						return grabNegLong(m_pos, m_len);
					case ITEM_POSNUM:
						return ListUtil.dbllong(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					case ITEM_NEGNUM:
						return ListUtil.dbllong(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					case ITEM_DOUBLE:
					{
						double val = grabDouble(m_pos,m_len);
						long lo=(long)val;
						if(lo != val)
							throw new System.InvalidCastException("Data was truncated");
						return lo;
					}
					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}

		protected internal virtual decimal GetBigDecimal()
		{
			lock(this)
			{
				if (eltLength())
				{
					return((decimal)0) ;
				}
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
						// Decimal text is parsed straight from the item's bytes.
						return(ListUtil.parsedecb(m_aData, m_pos, m_len));
					case ITEM_POSINT:
						return grabBigDecimal(m_pos, m_len, 0, false);
					case ITEM_NEGINT:
						return grabBigDecimal(m_pos, m_len, 0, true);
					case ITEM_POSNUM:
						return grabBigDecimal(m_pos + 1, m_len - 1, m_aData[m_pos], false);
					case ITEM_NEGNUM:
						return grabBigDecimal(m_pos + 1, m_len - 1, m_aData[m_pos], true);
					case ITEM_DOUBLE:
					{
						Double d = grabDouble(m_pos,m_len);
						Decimal j=(decimal)d;
						return j;
					}	
					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}

		protected internal virtual double GetDouble()
		{
			lock(this)
			{
				if (eltLength())
				{
					return 0d;
				}
				switch (m_aData[m_pos++])
				{
					case ITEM_ASCII:
						return(ListUtil.parsedblb(m_aData, m_pos, m_len));
					case ITEM_POSINT:
						return grabPosLong(m_pos, m_len);
					case ITEM_NEGINT:
						return grabNegLong(m_pos, m_len);
					case ITEM_POSNUM:
						return ListUtil.dbl2dbl(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));
					case ITEM_NEGNUM:
						return ListUtil.dbl2dbl(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));
					case ITEM_DOUBLE:
						return (double)grabDouble(m_pos,m_len);

					case ITEM_UNICODE:
						throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
					default:
						throw new CacheException(new CacheError( "Incorrect list format, unknown type: " + (m_aData[m_pos-1] & 255), "S1000" ));
				}
			}
		}
		/// <summary>
		/// Narrowed from GetDouble, so it follows the same NULL and type rules.
		/// </summary>
		protected  internal virtual float GetFloat()
		{
			lock(this)
			{
				return (float)GetDouble();
			}
		}

		/// <summary>
		/// i is the offset of the first data byte. The wire order is little-endian, so the bytes
		/// are reversed on a big-endian host.
		/// </summary>
		private double grabDouble(int i, int l)
		{
			if( BitConverter.IsLittleEndian )
                return BitConverter.ToDouble( m_aData , i );
            byte[] b = new byte[8];
			ListUtil.copyByteArray( m_aData, i, b , 0, l);
			Array.Reverse(b,0,l);
            return BitConverter.ToDouble(b,0);
		}

		/// <summary>
		/// Retrieves a positive long stored in little-endian order.
		/// </summary>
		private long grabPosLong(int i, int l)
		{
			lock(this)
			{
				if (l == 1)
					return m_aData[i] & 255;

				// An empty payload is zero, matching stuffPosInt(0).
				if (l == 0)
					return 0;
		
				if (l <= 8)
				{
					long longValue;
					// Unfilled high bytes stay zero, which zero-extends short payloads.
					byte[] data = new byte[8];

					ListUtil.copyByteArray(m_aData, i, data, 0, l);
					if(! BitConverter.IsLittleEndian)
						Array.Reverse(data,0,8);
					longValue = BitConverter.ToInt64(data,0);
					return( longValue );
				}
				throw new CacheException(new CacheError( "Numeric value out of range", "22003" ,22003));
			}
		}

		/// <summary>
		/// Retrieves a negative long stored in little-endian order.
		/// </summary>
		private long grabNegLong(int i, int l)
		{
			// One byte is sign-extended by setting every higher bit. Example: 0x38 reads back as
			// -200.
			if (l == 1)
				return (m_aData[i] & 255) | ~255;

			// An empty payload is -1, matching stuffNegInt(-1).
			if (l == 0)
				return -1;
		
			if (l <= 8)
			{
				// High bytes start as 0xFF so that short payloads sign-extend to a negative long.
				byte[] data = {(byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF, (byte)0xFF};

				ListUtil.copyByteArray(m_aData, i, data, 0, l);

				if(!BitConverter.IsLittleEndian)
					Array.Reverse(data,0,8);
   				return( BitConverter.ToInt64(data,0) );
			}
			throw new CacheException(new CacheError( "Numeric value out of range", "22003" ,22003));
		}



		/// <summary>
		/// Reads a little-endian integer of up to 12 bytes as a decimal. It is used when the value
		/// does not fit in a long. sign tells whether the item was a negative type.
		/// </summary>
		private decimal grabBigInteger(int off, int len, bool sign)
		{
			lock(this)
			{
				// array to be converted to a decimal

				int[] mag = new int[4];

				// Builds the four 32-bit words that the decimal(int[]) constructor takes: three
				// little-endian magnitude words, then a flags word whose top bit is the sign. A
				// negative value stored in two's complement has its bytes inverted here, and 1 is
				// added to the low word to form the magnitude. If len is zero and sign is false,
				// the result is zero.
				if (len == 0 || (sign ^ (m_aData[off+len-1] < 0)))
				{
					mag[3] = sign ? int.MinValue : 0;
					if (sign || len != 0)
					{
						mag[0] = 1;
						for (int i=0; i<len; ++i)
							mag[i/4] += (byte)~m_aData[off++] << ((i%4)*8);
					}
				}
				else
					for (int i=0; i<len; ++i)
						mag[i/4] += m_aData[off++] << ((i%4)*8);

				return new decimal(mag);
			}
		}
		private decimal grabBigDecimal(int offset, int len, int scale, bool sign)
		{
			return ListUtil.remainingPositiveScale(grabBigInteger(offset, len, sign), scale);
		}

		/// <summary>
		/// Stuffs the list with another list.
		/// </summary>
		
		protected internal virtual SysList SetValue(SysList syslistValue)
		{
			lock(this)
			{
				stuffList(syslistValue);
				return this;
			}
		}
		/// <summary>
		/// Writes an integer value to the list, using stuffNegInt or stuffPosInt.
		/// </summary>
		/// <param name="syslistValue">The integer value to write out.</param>
		protected internal virtual SysList SetValue(int syslistValue)
		{
			lock(this)
			{
				if( syslistValue < 0)
				{
					stuffNegInt( syslistValue );
				}
				else
				{
					stuffPosInt( syslistValue );
				}
				return this;
			}
		}
		
		/// <summary>
		/// Writes a long value to the list. stuffPosLong and stuffNegLong
		/// are used.
		/// </summary>
		/// <param name="longValue">The long value to write out.</param>
		protected internal virtual SysList SetValue(Int64 longValue)
		{
			lock(this)
			{
				if( longValue < 0 )
				{
					stuffNegLong( longValue );
				}
				else
				{
					stuffPosLong( longValue );
				}
				return this;
			}
		}
		/// <summary>
		/// Writes a double value to the list, as an IEEE double for newer
		/// protocol versions and as its invariant string representation otherwise.
		/// </summary>
		/// <param name="doubleValue">The double value to write out.</param>
		protected internal virtual SysList SetValue(double doubleValue)
		{
			lock(this)
			{
				if(cnInfo.protocolVersion > 38 )
					stuffDouble((double)doubleValue);
				else
					stuffAscii(Convert.ToString((double)doubleValue, NumberFormatInfo.InvariantInfo));
				return this;
			}
		}
		/// <summary>
		/// Writes a string value to the list. 
		/// We use the stuffUnicode or StuffAscii depending upon 
		/// whether the server is Unicode.
		/// </summary>
		/// <param name="s">The String value to write out.</param>
		protected internal virtual SysList SetValue(String s)
		{
			lock(this)
			{
				// A null string is written as NULL, which is distinct from the '\0' form used for
				// an empty string.
				if (s == null) {
					SetNull();
					return this;
				}
				
				if (s.Length == 0) {
					char[] nullText = { '\0' };
					stuffAscii(new String(nullText));
					return this;
				}

				if(cnInfo.isUnicodeServer)
					stuffUnicode(s);
				else
					stuffAscii(s);
				return this;
			}
		}
		/// <summary>
		/// Writes a boolean value to the list. 
		/// Writes out 1 if true and 0 if False
		/// We use the stuffPosInt for writing out 0 or 1.
		/// </summary>
		/// <param name="b">The boolean value to write out.</param>
		protected internal virtual SysList SetValue(bool b)
		{
			lock(this)
			{
				// Booleans are sent as the integers 1 and 0.
				if (b) {
					stuffPosInt(1);
				} 
				else {
					stuffPosInt(0);
				}
				return this;
			}
		}
		/// <summary>
		/// Interprets the specified integer as the index of the next item
		/// to read, and sets up to that element if it is valid.
		/// </summary>
		/// <param name="pos">Index of the next element to read, index starts at 0.</param>
		/// <returns>The index of the actual element that was set.</returns>

		protected internal virtual int SetReadPosition(int pos)
		{	
			int opos;   // absolute position in the buffer
			int count;  // index counter

			// If <pos> is already the next element, stay there
			if (pos == m_iLastIndex)
			{
				if (m_iLastOffset == m_iLength)
					throw new NoMoreDataException();

				return m_iLastIndex;			// the index return value
			}
			
			// If <pos> is the beginning, then reinitialize from zero
			if (pos == 0)
			{
				if (m_iLength == 0)
					throw new NoMoreDataException();

				m_iLastIndex = m_iLastOffset = 0;

				return 0;						// the index to return
			}
    
			// Since we have to iterate through the array to find the index item,
			//  we'll start from the last found value if it's less than the current
			//  index item; otherwise, we'll start from the beginning
    
			if (pos > m_iLastIndex)		// If the item is farther up in the list, start from the last know item
			{
				count = m_iLastIndex;	// the current index
				opos = m_iLastOffset;	// the current offset
			}
			else	// since it's not, start from the beginning of the list
			{
				count = 0;
				opos = 0;
			}
    
			// Iterate through the list to find the correct offset
			while (opos < m_iLength)
			{
				if (m_aData[opos]==ITEM_PLACEHOLDER) 
				{
					if (m_aData[opos+1]==0 && m_aData[opos+2]==0)
					{
						if (opos+7 > m_iLength) 	throw new CacheException(new CacheError( "Incorrect list format: " + (opos+7) + " > " + m_iLength, "S1000" ));
						opos += ((m_aData[opos+3] & 255) | ((m_aData[opos+4] & 255) << 8) | ((m_aData[opos+5] & 255) << 16)) + 7;
					} 
					else 
					{
						if (opos+3 > m_iLength) 	throw new CacheException(new CacheError( "Incorrect list format: " + (opos+3) + " > " + m_iLength, "S1000" ));
						opos += ((m_aData[opos+1] & 255) | ((m_aData[opos+2] & 255) << 8)) + 3;
					}
				} 
				else 
				{
					// A short header's length byte is the item's total size, so adding it lands on
					// the next item. This covers undefined items too, whose size is 1.
					opos += (m_aData[opos] & 255);
				}
				
				if (++count == pos)		// pos is index
				{					
					if (opos > m_iLength)
						throw new CacheException( new CacheError( "Incorrect list format: " + opos + " > " + m_iLength, "S1000" ));
					
					break;          // gets out the while loop since we have the opos we want
				}
			}
			
			// If the walk ran out before reaching pos, the list must end exactly on an item
			// boundary. Otherwise the format is wrong.
			if (count < pos)
			{
				if (opos != m_iLength)
					throw new CacheException(new CacheError( "Incorrect list format: " + opos + " > " + m_iLength, "S1000" ));

				throw new NoMoreDataException();
			}

			// At this point we know we're ok, so...
			m_iLastIndex = count;                   // ...set the index to this value
			m_iLastOffset = opos;              // ...set location offset here
			
			return count;						// return the index
		}

		/// <summary>
		/// Writes an undefined value to the list.
		/// </summary>
		
		protected internal virtual void SetUndefined() 
		{
			lock(this)
			{
			if (m_iLength + 1 > m_aData.Length)
				ensureBuffer(m_iLength + 1);

			m_aData[m_iLastOffset] = 1;

			m_iLength += 1;
			m_iLastIndex += 1;
			m_iLastOffset += 1;
			}
		}

		/// <summary>
		/// Returns an 2-byte integer value from the list.
		/// </summary>
		
		protected internal virtual int Get2ByteInt()
		{
			lock(this)
			{
				m_iLastOffset += 2;
				++m_iLastIndex;
				return (m_aData[m_iLastOffset - 2] & 255) | ((m_aData[m_iLastOffset - 1] & 255) << 8);
			}
		}

		/// <summary>
		/// Stuffs the list with a 2-byte integer.
		/// </summary>
		protected internal virtual void Set2ByteInt(int s) 
		{
			lock(this)
			{
			m_aData[m_iLastOffset] = (byte) s;
			m_aData[m_iLastOffset + 1] = (byte) (s >> 8);
			
			m_iLastOffset += 2;
			m_iLength += 2;
			}
		}

		/// <summary>
		/// Writes the header onto the list, setting the message type code.
		/// </summary>
		/// <param name="type">Message header type code.</param>
		/// 
		protected internal virtual void writeHeader(byte[] type)
		{
			lock(this)
			{
				m_header.MsgType = type;
				clearList();
			}
		}

		/// <summary>
		/// Writes the header onto the list, setting the message type code and
		/// associated StatementID.
		/// </summary>
		/// <param name="type">Message header type code.</param>
		/// <param name="statementID">ID of the statement this is associated with.</param>
		/// 
		protected internal virtual void writeHeader(int statementID, byte[] type)
		{
			lock(this)
			{
				m_header.MsgType = type;
				m_header.StatementID = statementID;
				clearList();
			}
		}

		/// <summary>
		/// Clears the list and returns the list message
		/// to an empty state.
		/// </summary>
		
		protected internal virtual void clearList()
		{
			lock(this)
			{
			m_iLength = 0;
			m_iLastIndex = 0;
			m_iLastOffset = 0;
			}
		}
		
		/// <summary>
		/// Skips one item without decoding it. It always returns null.
		/// </summary>
		protected internal virtual Object next()
		{
			int opos;
			
			lock(this)
			{
			if (m_iLastOffset == m_iLength)
				throw new NoMoreDataException();
			
			opos = m_iLastOffset;
			
			if (m_aData[opos]!=ITEM_PLACEHOLDER) 
			{
				opos += (m_aData[opos] & 255);
			}
			else 
			{
				if (m_aData[opos+1]==0 && m_aData[opos+2]==0) 
				{
					if (opos+6 < m_iLength) 
						opos += ((m_aData[opos+3] & 255) | ((m_aData[opos+4] & 255) << 8) | ((m_aData[opos+5] & 255) << 16)) + 7;
				} 
				else 
				{
					if (opos+2 < m_iLength) 
						opos += ((m_aData[opos+1] & 255) | ((m_aData[opos+2] & 255) << 8)) + 3;
				}
			}
			
			m_iLastOffset = opos;
			++m_iLastIndex;
			
			return (null);
			}
		}
		
		/// <summary>
		/// Used for parameter items. An output parameter whose next item is undefined (byte 1)
		/// throws. In the other cases the item is skipped.
		/// </summary>
		protected internal void checkUndefined(bool update, bool output)
		{
		lock(this)
		{
			if (update)
			{
				// The length byte at the cursor is used to check whether this item is the last one
				// in the list.
				if (m_iLastOffset + m_aData[m_iLastOffset] == m_iLength)
					throw new NoMoreDataException();

				if (output)
				{
					if (m_aData[m_iLastOffset] == 1)
						throw new CacheException(new CacheError("Output/Default parameter not assigned a value", "S1000"));
				}
				else
					next();
			}
			else if (output)
			{
				if (m_iLastOffset == m_iLength)
					throw new NoMoreDataException();

				if (m_aData[m_iLastOffset] == 1)
					throw new CacheException(new CacheError("Output/Default parameter not assigned a value", "S1000"));
			}
			else
				next();
			}
		}

		/// <summary>
		/// rowIndex holds the start offset of each of the count columns plus the offset just past
		/// the last one, so it needs count + 1 slots.
		/// </summary>
		protected internal void initRowIndex(int count)
		{
			lock(this)
			{
				rowIndex = new int[count + 1];
				row = 0;
				colCount = count;
			}
		}

		/// <summary>
		/// Records the offset of every column in the next row. Returns false when the data runs out
		/// before the row is complete. In that case the missing slot is marked -1 and the cursor is
		/// left on the last complete column so reading can resume after more data arrives.
		/// </summary>
		protected internal bool indexRow(bool partial)
		{
			lock(this)
			{
			int opos = 0;
			int count = 0;

			// After the first row, the next row begins where the previous one's end offset points.
			if (row > 0)
			{
				currentRowOffset = rowIndex[colCount];
				currentRowIndex += colCount;
				opos = currentRowOffset;
			}
			else if (partial)
			{
				// We get here if row is 0 and partial is true,
				// which is only the case after a "jump". The row index
				// is shifted back by its first offset.
				if (rowIndex[0] <= 0)				// already at start of stream
				{
					opos = rowIndex[0] = 0;
					count = 0;
				}
				else
				{
					// After a jump, the data has been moved to the front of the buffer by
					// resetRead. The saved offsets are shifted down by the old start until the -1
					// end marker is reached.
					int shift = rowIndex[0];
					for (int rows = 0; rows <= colCount; ++rows)
					{
						if (rowIndex[rows] == -1)		// at end of stream
						{
							count = rows;
							opos = rowIndex[rows - 1];
							break;
						}
						else
							rowIndex[rows] -= shift;
					}
				}
			}
			else
			{
				currentRowOffset = m_iLastOffset;
				currentRowIndex = m_iLastIndex;
				opos = currentRowOffset;
			}


			while (true)
			{
				if (opos == m_iLength)
				{
					if (count > 1)
					{
						m_iLastOffset = rowIndex[count - 2];
					}
					else if (count == 0)
					{
						// no columns?
						m_iLastOffset = opos;
					}
					else
					{
						// count must be 1
						m_iLastOffset = opos;
					}
					rowIndex[count] = -1;
					m_iLastIndex = currentRowIndex + (int)count - 1;
					return false;
				}

				// Slot 0 is the row start. Every later slot holds the offset after another item.
				if (count == 0)
					rowIndex[0] = opos;
				else
				{
					if (m_aData[opos]!=ITEM_PLACEHOLDER) 
					{
						opos += (m_aData[opos] & 255);
					}
					else 
					{
						if (m_aData[opos+1]==0 && m_aData[opos+2]==0) 
						{
							if (opos+6 < m_iLength) 
								opos += ((m_aData[opos+3] & 255) | ((m_aData[opos+4] & 255) << 8) | ((m_aData[opos+5] & 255) << 16)) + 7;
						} 
						else 
						{
							if (opos+2 < m_iLength) 
								opos += ((m_aData[opos+1] & 255) | ((m_aData[opos+2] & 255) << 8)) + 3;
						}
					}
					rowIndex[count] = opos;
				}

				if (++count > colCount)
					break;
			}

			// At this point we know we're ok, so increment the row and return
			++row;

			return true;
			} // lock
		}

		/// <summary>
		/// Positions the cursor at column to of the current row. Returns true when that column lies
		/// at the end of the data.
		/// </summary>
		protected internal virtual bool jump(int to)
		{
			lock(this)
			{
				m_iLastOffset = rowIndex[to];
				m_iLastIndex = currentRowIndex + (int)to;
				return m_iLastOffset == m_iLength;
			}
		}

		/// <summary>
		/// Skips up to items entries. Returns false if the data ends first, leaving the cursor at
		/// the end.
		/// </summary>
		protected internal virtual bool skip(int items)
		{	
			lock(this)
			{
			int opos = m_iLastOffset;
			
			for (int i = 0; i < items; ++i)
			{
				if (opos == m_iLength)
				{
					m_iLastOffset = opos;
					return false;
				}
				if (m_aData[opos]!=ITEM_PLACEHOLDER) 
				{
					opos += (m_aData[opos] & 255);
				}
				// Otherwise the item has a placeholder header, whose length is read here.
				else if (m_aData[opos+1]==0 && m_aData[opos+2]==0) 
				{
					if (opos+6 < m_iLength) 
						opos += ((m_aData[opos+3] & 255) | ((m_aData[opos+4] & 255) << 8) | ((m_aData[opos+5] & 255) << 16)) + 7;
				} 
				else 
				{
					if (opos+2 < m_iLength) 
						opos += ((m_aData[opos+1] & 255) | ((m_aData[opos+2] & 255) << 8)) + 3;
				}
				m_iLastIndex += 1;
			}
			
			m_iLastOffset = opos;
				
			return true;
			}
		}

		/// <summary>
		/// With fd set and a row only partly received, the unread part of that row is moved to the
		/// buffer front. New data can then be appended after it. Returns the number of bytes kept.
		/// Without fd, or after a complete row, the list is simply emptied.
		/// </summary>
		protected internal virtual int resetRead(bool fd)
		{
			lock(this)
			{
				row = 0;
				if (!fd)
				{
					clearList();
					return 0;
				}

				if (NewRow)
				{
					clearList();
					currentRowIndex = 0;
					currentRowOffset = 0;
					NewRow = false;
					return 0;
				}

				int len = m_iLength - currentRowOffset;
				// Source and destination overlap, with the destination lower, so a front-to-back
				// copy is needed.
				ListUtil.copyByteArray(m_aData, currentRowOffset, m_aData, 0, len);
				m_iLength = len;
				m_iLastIndex -= currentRowIndex;
				m_iLastOffset = len;
				currentRowIndex = 0;
				currentRowOffset = 0;
				return len;
			}
		}

		/// <summary>
		/// Writes a chunk of a binary stream: the message header, the optional stream
		/// oref, a 4-byte length and the bytes to send.
		/// </summary>
		/// <param name="value"></param>
		/// <param name="servercursornumber"></param>
		/// <param name="streamoref"></param>
		/// <param name="bytesToSend"></param>
		/// <param name="offset"></param>
		protected internal void writeBinaryStream(byte[] value, int servercursornumber, byte[] streamoref, int bytesToSend, int offset)
		{
			int startLenPos; // Position the value length needs to be written after the remaining data is copied
			int size;
			lock(this)
			{
				writeHeader(servercursornumber, CacheADOConnection.STORE_BINARY_STREAM); //Writes the message type, the statement ID
				// and clears the list (m_iLength = 0; m_iLastIndex = 0; m_iLastOffset = 0;)
				if(streamoref != null)
					SetValue(streamoref);

				try
				{
					// Four bytes are reserved for the payload length. They are filled in after the
					// data is copied, once the size is known.
					startLenPos = m_iLastOffset;
					m_iLength += 4;
					m_iLastOffset += 4;
					
					size = bytesToSend;

					if (m_iLength + size > m_aData.Length)
						ensureBuffer(m_iLength + size);

					ListUtil.copyByteArray(value, offset, m_aData, m_iLastOffset, size);//Copying the data to send
					
					m_iLength = m_iLastOffset = m_iLastOffset + size; //Reset length and lastOffset

					// The length excludes the 4 length bytes themselves.
					write4ByteInt(m_aData, startLenPos, m_iLength - startLenPos - 4 );
					 
				}
				catch( IOException ex ) {
					throw new CacheException( new CacheError( "Error writing binary stream: " + ex.Message ), null, ex );
				}
			}
		}

		/// <summary>
		/// Writes a chunk of a character stream as UTF-8: the message header, the optional
		/// stream oref, a 4-byte character count and the encoded characters.
		/// </summary>
		protected internal void writeCharacterStream(String value, int servercursornumber, byte[] streamoref, int charToSend, int offset)
		{
			int  totLen;
			int newOffset;
			int startLenPos; // Position the value length needs to be written after the remaining data is copied
			lock(this)
			{
				writeHeader(servercursornumber, CacheADOConnection.STORE_CHARACTER_STREAM);
				// and clears the list (m_iLength = 0; m_iLastIndex = 0; m_iLastOffset = 0;)
				if(streamoref != null)
					SetValue(streamoref);

				try
				{
					startLenPos = m_iLastOffset;
					m_iLength += 4;
					m_iLastOffset += 4;

					// The buffer is sized by the UTF-8 byte count, but the length prefix records
					// charToSend, the character count.
					totLen = System.Text.Encoding.UTF8.GetByteCount(value.ToCharArray(),offset,charToSend);

					if (m_iLength + totLen > m_aData.Length)
						ensureBuffer(m_iLength + totLen);

					newOffset = System.Text.Encoding.UTF8.GetBytes( value,offset,charToSend,m_aData, m_iLastOffset );
					m_iLength = m_iLastOffset = m_iLastOffset + newOffset; //Set  length and lastOffset

					write4ByteInt(m_aData, startLenPos, charToSend );

				}
				catch( IOException ex ) {
					throw new CacheException( new CacheError( "Error writing character stream: " + ex.Message ), null, ex );
				}
			}
		}


		protected internal char[] GetNullCharacterStream( int CharLen)
		{
			string temp = null;
			char[] outbuf = new char[CharLen];
			int StreamSize;
			
			try 
			{
				// The text runs up to the next zero byte, and the cursor is moved past that
				// terminator. Decoded characters beyond CharLen do not fit in outbuf.
				StreamSize = (Array.IndexOf(m_aData,(byte)0,m_iLastOffset) - m_iLastOffset);
				temp = System.Text.Encoding.UTF8.GetString(m_aData, m_iLastOffset, StreamSize); 
				Array.Copy(temp.ToCharArray(),outbuf,temp.Length);
				m_iLastOffset = m_iLastOffset + StreamSize + 1;
				return outbuf;
			}
			catch (IOException exx)
			{
				throw new CacheException(new CacheError( exx.Message ), null, exx);
			}
		}


		/// <summary>
		/// Appends the chars as UTF-8 at the cursor with no item header.
		/// </summary>
		protected internal void SetCharArray(char[] value)
		{			
			lock(this)
			{
			int totLen;
			int newOffset;

			try 
			{
				totLen = System.Text.Encoding.UTF8.GetByteCount(value);

				if (m_iLength + totLen > m_aData.Length)
					ensureBuffer(m_iLength + totLen);

				newOffset = System.Text.Encoding.UTF8.GetBytes( value  , 0, value.Length, m_aData, m_iLastOffset );
				m_iLength = m_iLastOffset = m_iLastOffset + newOffset; //Set  length and lastOffset
			}
			catch( IOException ex ) 
			{
				throw new CacheException( new CacheError( "Error writing character stream: " + ex.Message ), null, ex );
			}
			}
		}


		/// <summary>
		/// Reads a 4-byte little-endian integer.
		/// </summary>
		/// <param name="ba"></param>
		/// <param name="offset"></param>
		/// <returns></returns>
		protected internal static int read4ByteInt(byte[] ba, int offset)
		{
			int res = ba[offset] & 255;
			res |= ((int) ba[offset + 1] & 255) << 8;
			res |= ((int) ba[offset + 2] & 255) << 16;
			res |= ((int) ba[offset + 3] & 255) << 24;
			return res;
		}



		/// <summary>
		/// Writes a 4-byte little-endian integer.
		/// </summary>
		/// <param name="ba"></param>
		/// <param name="offset"></param>
		/// <param name="val"></param>
		protected internal static void write4ByteInt(byte[] ba, int offset, int val)
		{
			ba[offset] = (byte) val;
			ba[offset + 1] = (byte) (val >> 8);
			ba[offset + 2] = (byte) (val >> 16);
			ba[offset + 3] = (byte) (val >> 24);
		}


		protected internal virtual byte[] Getm_aData() 
		{
			return m_aData;
		}

		/// <summary>
		/// Raw bytes are appended at the end of the data, while the cursor is advanced by the same
		/// amount. The item index is not changed.
		/// </summary>
		protected internal virtual SysList append(SysList list) 
		{
			int len = list.m_iLength;
			if (m_iLength + len > m_aData.Length)
				ensureBuffer(m_iLength + len);
			ListUtil.copyByteArray(list.m_aData, 0, m_aData, m_iLength, len);
			m_iLastOffset += len;
			m_iLength += len;
			return this;
		}

		protected internal virtual SysList appendBytes(byte[] list2)
		{
			int len = list2.Length;
			if (m_iLength + len > m_aData.Length)
				ensureBuffer(m_iLength + len);
			ListUtil.copyByteArray(list2, 0, m_aData, m_iLength, len);
			m_iLastOffset += len;
			m_iLength += len;
			return this;
		}
		/// <summary>
		/// Moves reader to the end of the list. Can be used for multiple SQL execution
		/// </summary>

		protected internal virtual void moveToEnd()
		{
			int opos = m_iLastOffset;
			
			while (opos < m_iLength)
			{
				if (m_aData[opos]==ITEM_PLACEHOLDER) 
				{
					if (m_aData[opos+1]==0 && m_aData[opos+2]==0) 
					{
						if (opos+7 > m_iLength) 	throw new CacheException(new CacheError( "Incorrect list format: " + (opos+7) + " > " + m_iLength, "S1000" ));
						opos += ((m_aData[opos+3] & 255) | ((m_aData[opos+4] & 255) << 8) | ((m_aData[opos+5] & 255) << 16)) + 7;
					} 
					else 
					{
						if (opos+3 > m_iLength) 	throw new CacheException(new CacheError( "Incorrect list format: " + (opos+3) + " > " + m_iLength, "S1000" ));
						opos += ((m_aData[opos+1] & 255) | ((m_aData[opos+2] & 255) << 8)) + 3;
					}
				} 
				else 
				{
					opos += (m_aData[opos] & 255);
				}


				++m_iLastIndex;
			}

			if (opos != m_iLength)
					throw new CacheException(new CacheError( "Incorrect list format: " + opos + " > " + m_iLength, "S1000" ));

			m_iLastOffset = m_iLength;
		}

		/// <summary>
		/// Returns this same instance, not a copy. The new SysList created on the line before is
		/// discarded.
		/// </summary>
		protected internal virtual SysList cloneMe()
		{
			SysList ns = new SysList(cnInfo);
			ns = this;
			return ns;
		}
		
		/// <summary>
		/// Rewinds reading to the first item and keeps the data.
		/// </summary>
		protected internal virtual void reset()
		{
			lock(this)
			{
			m_iLastIndex = 0;
			m_iLastOffset = 0;
			}
		}
	}
}
