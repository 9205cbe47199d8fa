using System;
using System.IO;
using System.Data;
using System.Text;
using System.Data.Common;
using System.Globalization;
using InterSystems.Data.IRISTypeReferences;

/// <include file="doc.xml" path='docs/doc[@name="SysList"]/*' />
namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// This is common implementation for IRIS data.
	/// Used for Prepared statement parameters.
	/// </summary>
	internal class SysList
	{
		public const byte ITEM_UNDEF	= (byte) 255;
		public const byte ITEM_PLACEHOLDER	= (byte) 0;
		public const byte ITEM_ASCII		= (byte) 1;
		public const byte ITEM_UNICODE	= (byte) 2;
		public const byte ITEM_XUNICODE	= (byte) 3;
		public const byte ITEM_POSINT	= (byte) 4;
		public const byte ITEM_NEGINT	= (byte) 5;
		public const byte ITEM_POSNUM	= (byte) 6;
		public const byte ITEM_NEGNUM	= (byte) 7;
		public const byte ITEM_DOUBLE	= (byte) 8;
		
		/// <included/>
		protected internal virtual int ItemType
		{
			get
			{
				int pos=m_iLastOffset;
				if (pos==m_iLength) {
					throw new NoMoreDataException();
				}
				// A first byte of 1 marks an undefined item, which has no type byte to read.
				if (m_aData[pos]==1) {
					return ITEM_UNDEF;
				}
				// The type byte follows the length header: seven bytes into a long-form header,
				// three into a medium-form one, one byte into a short one.
				pos+=((m_aData[pos]==ITEM_PLACEHOLDER) ? ((m_aData[pos+1]==ITEM_PLACEHOLDER&&m_aData[pos+2]==ITEM_PLACEHOLDER) ? 7 : 3) : 1);
				if (pos>=m_iLength) {
					throw new IRISException(new IRISError("Incorrect list format: "+(pos+1)+" > "+m_iLength,("S1000")));
				}
				return m_aData[pos]&0xFF;
			}
		}

		private MsgHeader m_header;
		internal MsgHeader Header{ get { return m_header; } }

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

		protected internal virtual bool End
		{
			get
			{
				lock(this)
				{
					return m_iLength == m_iLastOffset;
				}
			}
		}

		protected internal virtual int Length
		{
			get { return m_iLength; }
			set { m_iLength = value; }
		}

		internal bool NewRow { get; set; }

		const int STREAM_BUF_SIZE = 32768;
		const int CHUNKSIZE	=	256;

		private int BUCKET_SIZE = 1024;

		private ConnectionInformation cnInfo = null;
		private byte[] m_aData;
		private int m_iLength;
		private int m_iLastIndex;
		private int m_iLastOffset;

		private int m_len; // used in eltLength
		private  int m_pos;
		
		private int currentRowIndex;
		private int currentRowOffset;

		private int[] rowIndex;
		private int row;
		private int colCount;

		private static System.Globalization.Calendar m_defaultCalendar  = new GregorianCalendar();

		/// <summary>
		/// Used for GETs. Indicates whether the item we are trying to getting is NULL
		/// </summary>
		protected internal bool isNull; 

		/// <summary>
		/// Default SysList constructor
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
		/// Constructor passing a connectionInformation object
		/// </summary>
		/// <param name="connInfo"></param>
		internal SysList(ConnectionInformation connInfo): this()
		{
			cnInfo = connInfo;
		}

		/// <summary>
		/// SysList constructor for initial IRIS List.
		/// </summary>
		/// <param name="copy">if true - copy byte object, else - use parameter byte object.</param>
		/// <param name="list">byte object.</param>
		/// <param name="connInfo"></param>
		internal SysList(bool copy, byte[] list, ConnectionInformation connInfo) 
		{
			cnInfo = connInfo;
			if (copy){
				SetList(list, list.Length, 0);
			}
			else
			{
				SetList(list);
			}
		}

		#region BasicMethods

		/// <summary>
		/// Returns the byte content of the SysList
		/// </summary>
		protected internal virtual byte[] Data
		{
			get
			{
				byte[] ret=ListUtil.copyByteArray(m_aData);
				return ret;
			}
		}

		/// <summary>
		/// Used to compute the start and end of a given element inside a SysList and save it into global variables
		/// </summary>
		/// <returns>True if the element to be read is null. False otherwise</returns>
		private bool eltLength() 
		{
			lock(this){
				isNull=false;
				m_pos=m_iLastOffset;
				if(m_aData[m_pos]==ITEM_PLACEHOLDER)
				{
					if(m_aData[m_pos+1]==ITEM_PLACEHOLDER&&m_aData[m_pos+2]==ITEM_PLACEHOLDER)
					{
						if(m_pos+7>m_iLength)
						{
							throw new IRISException(new IRISError("Incorrect list format: "+(m_pos+7)+" > "+m_iLength,("S1000")));
						}
						// Long-form header: three zero bytes, then a 24-bit little-endian length
						// that counts itself, so subtracting 1 leaves the payload length including
						// the type byte minus one. Example: bytes 00 00 00 0A 00 00 give m_len 9.
						m_len=((m_aData[m_pos+3]&0xFF)|((m_aData[m_pos+4]&0xFF)<< 8)|((m_aData[m_pos+5]&0xFF)<<16))-1;
						m_pos+=7;
					}else{
						if(m_pos+3>m_iLength)
						{
							throw new IRISException(new IRISError("Incorrect list format: "+(m_pos+3)+" > "+m_iLength,("S1000")));
						}
						// Medium-form header: a zero byte, then a 16-bit little-endian length.
						// Example: 00 2C 01 gives 300-1 = 299.
						m_len=((m_aData[m_pos+1]&0xFF)|((m_aData[m_pos+2]&0xFF)<< 8))-1;
						m_pos+=3;
					}
				}else{
					// A single byte of 1 is an undefined item: it has no type byte, so the cursor
					// advances by one and the item is reported as null without a length check.
					if(m_aData[m_pos]==1)
					{
						m_iLastOffset++; m_iLastIndex++; m_len=0; isNull=true;
						return true;
					}
					if(m_pos>=m_iLength)
					{
						throw new IRISException(new IRISError("Incorrect list format: "+(m_pos)+" >= "+m_iLength,("S1000")));
					}
					// Short form: the first byte is the whole item length including itself and the
					// type byte, so 2 is subtracted to get the payload length. Example: a length
					// byte of 7 gives m_len 5.
					m_len=(m_aData[m_pos++]&0xFF)-2;
				}
				// After the header, m_pos points at the type byte and the payload ends at
				// m_pos+m_len, so that last byte must lie inside m_iLength.
				if(m_pos+m_len>=m_iLength)
				{
					throw new IRISException(new IRISError("Incorrect list format: "+(m_pos+m_len+1)+" > "+m_iLength,("S1000")));
				}
				// The cursor moves past the whole item before any decoding, so a caller that
				// throws later still leaves the list positioned on the next item.
				m_iLastOffset=m_pos+m_len+1;
				m_iLastIndex++;
				// An ASCII item with no payload (length byte 2, type 1) is the null marker written
				// by SetNull, as distinct from a one-byte empty-string marker.
				if(m_len==0&&(m_aData[m_pos]==ITEM_ASCII)){isNull=true; return true;}
			}
			return isNull;
		}

		/// <summary>
		/// Increases the internal m_aData array when needed.
		/// </summary>
		/// <param name="needed"/>
		internal void ensureBuffer(int needed)
		{
			lock(this){
				// Grows by about 1/16 more than asked, rounded up to a multiple of BUCKET_SIZE,
				// and BUCKET_SIZE doubles on each call so repeated growth takes fewer
				// reallocations. Example: needed 1000 with bucket 1024 gives 1062 rounded to 2048.
				needed=(needed+(needed>>4)+BUCKET_SIZE-1)&~(BUCKET_SIZE-1);
				BUCKET_SIZE<<=1;
				byte[] newlist=new byte[needed];
				// Only the first m_iLength bytes are carried over; anything past the logical
				// length is dropped.
				ListUtil.copyByteArray(m_aData,0,newlist,0,m_iLength);
				m_aData=newlist;
			}
		}

		/// <summary>
		/// This member makes room inside the list to put the new item at a given position
		/// </summary>
		/// <param name="off">Offset from position 0 where the new item will be placed</param>
		/// <param name="len">Number of bytes that the new element needs</param>
		/// <returns>The new offset</returns>
		private int makeItem(int off, int len)
		{
			lock(this){

				if(len< 255)
				{
					// The short-form length byte counts itself, so one is added before it is
					// stored. Example: len 4 (type plus 3 bytes) stores 5.
					len++;
					if(m_iLength+len>m_aData.Length)
					{
						ensureBuffer(m_iLength+len);
					}
					if(m_iLength != off)
					{
						// When writing before the end, the tail is shifted right first so later
						// items are not overwritten.
						ListUtil.copyByteArray(m_aData, off, m_aData, off+len, m_iLength-off);
					}
					m_iLength+=len;
					m_aData[off]=(byte) len;
					m_iLastIndex++;
					// The write cursor and item index advance past the new item here, so callers
					// must read m_iLastOffset before calling.
					m_iLastOffset+=len;
					return 1+off;
				}
				// In the medium and long forms the stored length does not count the header, unlike
				// the short form.
				if(len<= 65535)
				{
					if(m_iLength+len+3>m_aData.Length)
					{
						ensureBuffer(m_iLength+len+3);
					}
					if(m_iLength != off)
					{
						ListUtil.copyByteArray(m_aData, off, m_aData, off+len+3, m_iLength-off);
					}
					m_iLength+=len+3;
					m_aData[off]=0;
					m_aData[off+1]=(byte) len;
					m_aData[off+2]=(byte) (len>>8);
					m_iLastIndex++;
					m_iLastOffset+=len+3;
					return off+3;
				}
				if(m_iLength+len+7>m_aData.Length)
				{
					ensureBuffer(m_iLength+len+7);
				}
				if(m_iLength != off)
				{
					ListUtil.copyByteArray(m_aData, off, m_aData, off+len+7, m_iLength-off);
				}
				m_iLength+=len+7;
				m_aData[off+0]=0;
				m_aData[off+1]=0;
				m_aData[off+2]=0;
				m_aData[off+3]=(byte) len;
				m_aData[off+4]=(byte) (len>>8);
				m_aData[off+5]=(byte) (len>>16);
				// The seventh header byte is always written as zero, so lengths above 24 bits are
				// not represented.
				m_aData[off+6]=0;
				m_iLastIndex++;
				m_iLastOffset+=len+7;
				return off+7;
			}
		}

		#endregion
		#region EncodingMethods

		/// <summary>
		/// Read the value inside m_aData between m_pos and m_pos+m_len and return it on String format. 
		/// This method does not use Unicode as Strings in m_aData were written in ASCII format.
		/// </summary>
		/// <returns>The encoded value</returns>
		private string grabAscii()
		{
			if (cnInfo.isUnicodeServer)
			{
				// Unicode servers get ASCII items as Latin-1, one byte per char; other servers use
				// the connection's locale encoding.
				return latin1Encoding.GetString(m_aData,m_pos,m_len);
			}
			return cnInfo.serverLocale.GetString(m_aData, m_pos, m_len);
		}

		/// <summary>
		/// Read the value inside m_aData between offset and offset+len and return it on String format. 
		/// This method does not use Unicode as Strings in m_aData were written in ASCII format.
		/// </summary>
		/// <param name="offset">where to start in m_aData bytearray</param>
		/// <param name="len">Number of bytes to read.</param>
		/// <returns>The encoded value</returns>
		private string grabAscii(int offset, int len)
		{
			if (cnInfo.isUnicodeServer)
			{
				return latin1Encoding.GetString(m_aData,offset,len);
			}
			return cnInfo.serverLocale.GetString(m_aData, offset, len);
		}

		private static Encoding unicodeEncoding = Encoding.Unicode;

		/// <summary>
		/// Read the value inside m_aData between m_pos and m_pos+m_len and return it on String format. 
		/// This method uses Unicode as Strings in m_aData were written in Unicode format.
		/// </summary>
		/// <returns>The encoded value</returns>
		private string grabUnicode()
		{
			return unicodeEncoding.GetString(m_aData, m_pos, m_len);
		}

		/// <summary>
		/// Read the value inside m_aData between offset and offset+len and return it on String format. 
		/// This method uses Unicode as Strings in m_aData were written in Unicode format.
		/// </summary>
		/// <param name="offset">where to start in m_aData bytearray</param>
		/// <param name="len">Number of bytes to read.</param>
		/// <returns>The encoded value</returns>
		private string grabUnicode(int offset, int len)
		{
			return unicodeEncoding.GetString(m_aData, offset, len);
		}

		/// <summary>
		/// Method used to encode ASCII Strings and write them inside m_aData array.
		/// Latin-1 is used for Unicode servers, the server locale otherwise.
		/// </summary>
		/// <param name="s">The String to be encoded</param>
		private void stuffAscii(string s)
		{
			int off = m_iLastOffset;
			Byte[] objByteArrayLocale;
			
			try
			{
				if (cnInfo.isUnicodeServer)
				{
					objByteArrayLocale = latin1Encoding.GetBytes(s);
				}
				else
				{
					objByteArrayLocale=cnInfo.serverLocale.GetBytes(s);
				}
			}
			catch(IOException)
			{
				// Falls back to Latin-1 only when the locale encoder raises IOException; other
				// encoder errors propagate.
				objByteArrayLocale=latin1Encoding.GetBytes(s);
			}

			int len = objByteArrayLocale.Length;
			// One extra byte is reserved for the type tag that precedes the payload.
			off = makeItem(off, len+1);
			m_aData[off] = ITEM_ASCII;
			
			ListUtil.copyByteArray(objByteArrayLocale, 0, m_aData, off+1, len);
		}

		/// <summary>
		/// Method used to encode SysList Strings and write them inside m_aData array.
		/// </summary>
		/// <param name="lst">The String to be encoded</param>
		private void stuffList(SysList lst)
		{
			int off = m_iLastOffset;
			// The nested list's raw bytes become the payload of one ASCII item, so the reader sees
			// it as a single opaque element.
			int len = lst.m_iLength;
			off = makeItem(off, len+1);
			m_aData[off] = ITEM_ASCII;
			
			ListUtil.copyByteArray(lst.m_aData, 0, m_aData, off+1, len);
		}

		/// <summary>
		/// Writes a new byte[] to m_aData. This method makes sure that allocated memory is enough to write at m_iLastOffset
		/// without affecting other inserted m_elements before or after m_iLastOffset.
		/// </summary>
		/// <param name="b">The byte[] to be encoded</param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(byte[] b)
		{
			lock(this){
				int off = m_iLastOffset;
				int len = b.Length;
				off = makeItem(off, len+1);
				m_aData[off] = ITEM_ASCII;
			
				ListUtil.copyByteArray(b, 0, m_aData, off+1, len);
			}
			return this;
		}

		private void stuffUnicode(string s)
		{
			int off = m_iLastOffset;
			int len = s.Length;
			// Two bytes per UTF-16 code unit, low byte first, plus the type byte. Example: "ab"
			// takes 5 bytes of payload and type.
			off = makeItem(off, len*2+1);

			m_aData[off] = ITEM_UNICODE;
			off++;
			char ch;
			for(int i=0;i<len;++i)
			{
				ch = s[i];
				m_aData[off] = (byte)ch;
				m_aData[off+1] = (byte)(ch>>8);
				off+=2;
			}
		}

		private void stuffUnicode(string s, int l)
		{
			int off = m_iLastOffset;
			// The requested size l is capped at the string length, so a larger size does not pad.
			if (l > s.Length)
			{
				l = s.Length;
			}
			off = makeItem(off, l*2+1);

			m_aData[off] = ITEM_UNICODE;
			off++;
			char ch;
			for(int i=0;i<l;++i)
			{
				ch = s[i];
				m_aData[off] = (byte)ch;
				m_aData[off+1] = (byte)(ch>>8);
				off+=2;
			}
		}

		private void stuffAscii(string s, int l)
		{
			int off = m_iLastOffset;
			byte[] b;
			
			try
			{
				b=cnInfo.serverLocale.GetBytes(s);
			}
			catch (IOException)
			{
				b=Encoding.GetEncoding("ASCII").GetBytes(s);
			}

			// Here the cap applies to encoded bytes, not characters, so a multibyte character may
			// be cut.
			if(l>(b.Length))
			{
				l=b.Length;
			}
			off = makeItem(off, l+1);
			m_aData[off] = ITEM_ASCII;
			
			ListUtil.copyByteArray(b, 0, m_aData, off+1, l);
		}

		private void stuffNegInt(int intValue) 
		{
			int off = m_iLastOffset;
			// Negative ints use the fewest two's-complement bytes whose sign extension recovers
			// the value; trailing 0xFF bytes are dropped. Example: -300 is stored as 0xD4 0xFE.
			if(intValue< -65536)
			{
				if(intValue< -16777216)
				{
					off = makeItem(off, 5);
					m_aData[off+4]=(byte) (intValue>>24);
				}else{
					off = makeItem(off, 4);
				}
				m_aData[off+3]=(byte) (intValue>>16);
				m_aData[off+2]=(byte) (intValue>>8);
				m_aData[off+1]=(byte) intValue;
			} else if(intValue< -256)
			{
				off = makeItem(off, 3);
				m_aData[off+2]=(byte) (intValue>>8);
				m_aData[off+1]=(byte) intValue;
			} else if(intValue!= -1)
			{
				off = makeItem(off, 2);
				m_aData[off+1]=(byte) intValue;
			}else{
				off = makeItem(off, 1);
			}
			m_aData[off]=ITEM_NEGINT;
		}

		private void stuffPosInt(int intValue) 
		{
			int off = m_iLastOffset;
			// Positive ints drop leading zero bytes, little-endian. Example: 300 is stored as 0x2C
			// 0x01; 0 is stored with no payload.
			if(intValue> 65535)
			{
				if(intValue> 16777215)
				{
					off = makeItem(off, 5);
					m_aData[off+4]=(byte) (intValue>>24);
				}else{
					off = makeItem(off, 4);
				}
				m_aData[off+3]=(byte) (intValue>>16);
				m_aData[off+2]=(byte) (intValue>>8);
				m_aData[off+1]=(byte) intValue;
			} else if(intValue> 255)
			{
				off = makeItem(off, 3);
				m_aData[off+2]=(byte) (intValue>>8);
				m_aData[off+1]=(byte) intValue;
			} else if(intValue!= 0)
			{
				off = makeItem(off, 2);
				m_aData[off+1]=(byte) intValue;
			}else{
				off = makeItem(off, 1);
			}
			m_aData[off]=ITEM_POSINT;
		}

		private void stuffPosLong(long longValue) 
		{
			int off = m_iLastOffset;
			
			// Counts the bytes needed for the value; 0 gives 0 bytes. Example: 70000 is over
			// 0xFFFF and within 0xFFFFFF, so 3 bytes.
			int ex=(longValue<=0xFFFFFFFF)?((longValue<=0xFFFF)?((longValue<=0xFF)?((longValue<=0)?(0):(1)):(2)):((longValue<=0xFFFFFF)?(3):(4))):((longValue<=0xFFFFFFFFFFFF)?((longValue<=0xFFFFFFFFFF)?(5):(6)):((longValue<=0xFFFFFFFFFFFFFF)?(7):(8)));
			off = makeItem(off, ex+1);
			for(int i=ex;i>=1;i--)
			{
				m_aData[off + i] = (byte)(longValue >> (8*(i-1)));
			}
			m_aData[off]=ITEM_POSINT;
			
		}

		private void stuffNegLong(long longValue) 
		{
			int off = m_iLastOffset;
			
			// Same count for negatives. Example: -1 needs 0 bytes, -256 needs 1, -257 needs 2.
			int ex=(longValue>=-0x100000000)?((longValue>=-0x10000)?((longValue>=-0x100)?((longValue>=-1)?(0):(1)):(2)):((longValue>=-0x100000)?(3):(4))):((longValue>=-0x1000000000000)?((longValue>=-0x10000000000)?(5):(6)):((longValue>=-0x100000000000000)?(7):(8)));
			off = makeItem(off, ex+1);
			for(int i=ex;i>=1;i--)
			{
				m_aData[off + i] = (byte)(longValue >> (8*(i-1)));
			}
			m_aData[off]=ITEM_NEGINT;
		}

		private void stuffDouble(double dbl)
		{
			int off = makeItem(m_iLastOffset, 9);
			// The double is written in little-endian order, reversed first on big-endian hosts, so
			// the wire order does not depend on the host.
			byte[] convertedDbl = BitConverter.GetBytes(dbl);
			if (!BitConverter.IsLittleEndian)
			{
				Array.Reverse(convertedDbl, 0, 8);
			}
			ListUtil.copyByteArray(convertedDbl, 0, m_aData, off + 1, 8);
			m_aData[off] = ITEM_DOUBLE;
		}

		protected internal virtual SysList SetValue(decimal decimalValue)
		{
			lock(this){
				// Only zero is written, as a null item; any other decimal value writes nothing and
				// returns this.
				if(decimalValue == 0.0M)
				{
					SetNull();
					return this;
				}
			}
			return this;
		}

		protected internal virtual void SetSQLText(String text)
		{
			lock(this){
				// Protocol versions up to 10 take the text as a single string item.
				if(cnInfo.protocolVersion <= 10)
				{
					SetValue(text);
					return;
				}
				int textLen = text.Length;
				// Empty text is sent as one segment holding a single NUL character, the same
				// empty-string marker used elsewhere.
				if(textLen == 0)
				{
					char[] t = new char[1];
					stuffPosInt(1);
					stuffAscii(new String(t));
					return;
				}
				int start = 0;
				int end = 0;
				// Segment size in characters: 15952 UTF-16 chars is 31904 bytes, equal to the byte
				// limit used for single-byte text.
				int max = cnInfo.isUnicodeServer ? 15952 : 31904;
				int numSegments = textLen/max;
				// Ceiling division. Example: 40000 chars on a Unicode server gives 3 segments.
				numSegments = ((textLen%max)!=0) ? (textLen/max + 1) : (textLen/max);
				// The segment count is written first, then the segments in order.
				stuffPosInt(numSegments);
			//write only unicode or only ascii.
				if (cnInfo.isUnicodeServer)
				{
					for(int i=1; i<=numSegments; i++)
					{
						end = start + max;
						end = (end>textLen) ? textLen : end; 
						stuffUnicode(text.Substring(start, end-start));
						start = end;
					}
				} else {
					for(int i=1; i<=numSegments; i++)
					{
						end = start + max;
						end = (end>textLen) ? textLen : end; 
						stuffAscii(text.Substring(start, end-start));
						start = end;
					}
				}
			}
		}

		private void SetList(byte[] list, int length, int offset)
		{
			if (m_aData == null)
			{
				// Rounds the allocation up to a multiple of CHUNKSIZE. Example: length 300 gives
				// 512.
				m_aData = new byte[(length+CHUNKSIZE-1)&~(CHUNKSIZE-1)];
			}
			else if (length > m_aData.Length)
			{
				ensureBuffer(length);
			}
			ListUtil.copyByteArray(list, offset, m_aData, 0, length);
			m_iLength = length;
			m_iLastIndex = 0; 
			m_iLastOffset = 0;
		}

		private void SetList(byte[] list)
		{ 
			lock(this){
				// The caller's array is adopted, not copied, so later changes to either are seen
				// by both.
				m_aData = list;
				m_iLength = list.Length;
				m_iLastIndex = 0; 
				m_iLastOffset = 0;
			}
		}

		protected internal virtual void SetNull()
		{
			lock(this){
				if((m_iLength+2)>m_aData.Length)
				{
					ensureBuffer(m_iLength+2);
				}
				// A null is written as the two bytes 2, 1 (length 2, ASCII type, empty payload),
				// which eltLength reports as null.
				m_aData[m_iLastOffset] = 2;
				m_aData[m_iLastOffset+1] = ITEM_ASCII;
				m_iLength += 2;
				m_iLastOffset+=2;
				m_iLastIndex++;
			}
		}

		protected internal object GetParameter(string type)
		{
			if (type == "System.String")
			{
				return GetString();
			}
			else if (type == "System.Int32")
			{
				int val = GetInt();
				// isNull is set by the read above, so it is only valid directly after that call.
				if (isNull)
					return null;
				return val;
			}
			else if (type == "System.Int64")
			{
				long val = GetLong();
				if (isNull)
					return null;
				return val;
			}
			else if (type == "System.Int16") 
			{
				int val = GetShort();
				if (isNull)
					return null;
				return (short)val;
			}
			else if (type == "System.Double") 
			{
				double val = GetDouble();
				if (isNull)
					return null;
				return val;
			}
			else if (type == "System.Single") 
			{
				float val = GetFloat();
				if (isNull)
					return null;
				return val;
			}
			else if (type == "System.Boolean") 
			{
				bool val = GetBoolean();
				if (isNull)
					return null;
				return val;
			}

			return null;
		}

		protected internal virtual void SetParameter(object objValue) 
		{		
			lock(this){
				if(objValue==null)
				{
					SetNull();
					return;
				}
				// DBNull is written as null as well, the same as a C# null.
				if(objValue.Equals(DBNull.Value))
				{
					SetNull();
					return;
				}
				if (objValue is string)
				{
					if (((string)objValue).Length == 0)
					{
						// An empty string is sent as one NUL character so the server can tell it
						// from null.
						char[] t = new char[1];
						stuffAscii(new string(t));
						return;
					}
					if(cnInfo.isUnicodeServer){
						stuffUnicode((string) objValue);
						return;
					}
					stuffAscii((string) objValue);
					return;
				}	
				if(objValue is int)
				{
					if (((int)objValue)<0)
					{
						stuffNegInt((int)objValue);
						return;
					}
					stuffPosInt((int)objValue);
					return;
				}
				if(objValue is System.Double)
				{
					// Protocol versions above 38 accept the binary double item; older ones get
					// invariant-culture text.
					if (cnInfo.protocolVersion > 38)
					{
						stuffDouble((double)objValue);
						return;
					}
					stuffAscii(Convert.ToString((double)objValue, NumberFormatInfo.InvariantInfo));
					return;
				}
				if(objValue is System.Single)
				{
					stuffAscii(Convert.ToString((float)objValue, NumberFormatInfo.InvariantInfo));
					return;
				}
				if(objValue is System.Decimal)
				{
					stuffAscii(Convert.ToString((decimal)objValue, NumberFormatInfo.InvariantInfo));
					return;
				}
				if(objValue is System.Boolean)
				{
					SetValue((bool)objValue);
					return;
				}
				if(objValue is System.DateTime)
				{
					SetTimestamp((DateTime)objValue);
					return;
				}
				if(objValue is System.TimeSpan)
				{
					TimeSpan span = (TimeSpan) objValue;
					// Only hours, minutes and seconds are sent; days and fractional seconds are
					// dropped.
					stuffAscii(span.Hours.ToString("00")+":"+span.Minutes.ToString("00")+":"+span.Seconds.ToString("00"));
					return;
				}
				if(objValue is byte[])
				{
					SetValue((byte[])objValue);
					return;
				}
				if(objValue is System.Int64)
				{
					if(((long)objValue)<0)
					{
						stuffNegLong((long)objValue);
						return;
					}
					stuffPosLong((long)objValue);
					return;
				}
				if(objValue is byte)
				{
					// A byte goes through SetValue(int), so it is always stored as POSINT.
					SetValue((int) (byte)objValue);
					return;
				}
				if(objValue is short)
				{
					if (((short)objValue)<0)
					{
						stuffNegInt((short)objValue);
						return;
					}
					stuffPosInt((short)objValue);
					return;
				}
				if(objValue is char)
				{
					SetValue(objValue.ToString());
					return;
				}
				if(objValue is SysList)
				{
					SetValue((SysList)objValue);
					return;
				}
				if (objValue is System.Guid)
				{
					SetValue(objValue.ToString());
					return;
				}								
				throw new IRISException(new IRISError("Type out of range: " + objValue.GetType().FullName, "S1003"));
			}
		}
		#endregion
		#region IRISParameter

		/// <summary>
		/// Method that expects an IRISParameter as argument and based on the parameters inside it encodes the value
		/// (provided as part of the IRISParameter object) in the appropriate format to be written inside the m_aData SysList.
		/// This method should not be called if the argument IRISParameter will be output from a stored procedure.
		/// </summary>
		/// <param name="cp">The IRISParameter with the appropriate value and type.</param>
		protected internal virtual void SetStoredProcedureParameter(IRISParameter cp)
		{
			lock(this){
				if(cp.Value == null)
				{
					// For stored procedures a null Value becomes undefined (byte 1), not an SQL
					// null, so the server sees the argument as not supplied.
					SetUndefined();
					return;
				}
			}

			SetParameter(cp);
		}
		protected internal virtual void SetParameter(IRISParameter cp) 
		{
			lock(this){
				if(cp.Value == null)
				{
					SetNull();
					return ;
				}
				if(cp.Value.Equals(DBNull.Value))
				{
					SetNull();
					return ;
				}
				if (cp.Value is string)
				{
					if (((string)cp.Value).Length == 0)
					{
						char[] t = new char[1];
						stuffAscii(new String(t));
						return;
					}
				}

				switch(cp.DbType) 
				{
					case System.Data.DbType.Date:
						if (cp.Value is System.String) 
						{
							if(((string)cp.Value)=="")
							{
								SetNull();
								return;
							}
                            // Strings are parsed with DateTime.Parse under the current culture.
                            SetDate(DateTime.Parse((string)cp.Value));
							return;
						} 
						if (cp.Value is System.DateTime) 
						{
							SetDate((DateTime)cp.Value);
							return;
						} 
						SetParameter(cp.Value);
						return;
						case System.Data.DbType.DateTime:
						if (cp.Value is System.String) 
						{
							if(((string)cp.Value)=="")
							{
								SetNull();
								return;
							}
							SetTimestamp(DateTime.Parse((string)cp.Value));
							return;
						} 
						if (cp.Value is System.DateTime) 
						{
							SetTimestamp((DateTime)cp.Value);
							return;
						} 
						SetParameter(cp.Value);
						return;
						case System.Data.DbType.Time:
						if (cp.Value is System.String) 
						{
							if(((string)cp.Value)=="")
							{
								SetNull();
								return;
							}
							SetTime(DateTime.Parse((string)cp.Value));
							return;
						} 
						if (cp.Value is System.DateTime) 
						{
							SetTime((DateTime)cp.Value);
							return;
						} 
						SetParameter(cp.Value);
						return;
						case System.Data.DbType.Int32:
						try
						{
							SetParameter(Convert.ToInt32(cp.Value));
						}
						catch(OverflowException)
						{
							if(cp.Value is string)
							{
								SetParameter((string)cp.Value);
							}
							else
							{
								throw;
							}
						}
						return;
						case System.Data.DbType.Byte:
						SetParameter(Convert.ToByte(cp.Value));
						return;
						case System.Data.DbType.Int16:
						SetParameter(Convert.ToInt16(cp.Value));
						return;
						case System.Data.DbType.Int64:
						SetParameter(Convert.ToInt64(cp.Value));
						return;
						case System.Data.DbType.Double:
						SetParameter(Convert.ToDouble(cp.Value, NumberFormatInfo.InvariantInfo));
						return;
						case System.Data.DbType.Decimal:
						try
						{
							SetParameter(Convert.ToDecimal(cp.Value, NumberFormatInfo.InvariantInfo));
						}
						catch (FormatException)
						{
							if (cp.Value is string)
							{
								SetParameter(Decimal.Parse((string)cp.Value, System.Globalization.NumberStyles.Any));
							}
							else
							{
                                SetParameter(Convert.ToDecimal(cp.Value, NumberFormatInfo.InvariantInfo));
							}
						}
						return;
						case System.Data.DbType.Boolean:
						SetParameter(Convert.ToBoolean(cp.Value));
						return;
						case System.Data.DbType.String:
						// An explicit size truncates the string to that size; otherwise the value
						// goes through the general path.
						if(cp._userSpecifiedSize&&cp.Value is string)
						{
							if(((string)cp.Value).Length==0)
							{
								char[] t = new char[1];
								stuffAscii(new String(t));
							}else if(cnInfo.isUnicodeServer)
							{
								stuffUnicode(((string)cp.Value), cp.size);
							}
								else
							{
								stuffAscii((string)cp.Value, cp.size);
							}
						}
						else
						{
							SetParameter(cp.Value);
						}
						return;
						case System.Data.DbType.Binary:
						if(cp.Value is byte[])
						{
							if(((byte[])cp.Value).Length == 0)
							{
								char[] t = new char[1];
								stuffAscii(new String(t));
								return;
							}
						}
						else if(cp.Value is string)
						{
							if(((string)cp.Value).Length == 0)
							{
								char[] t = new char[1];
								stuffAscii(new String(t));
								return;
							}
						}
						SetParameter(cp.Value);
						return;
						case System.Data.DbType.Single:
						// A Single with IRISDbType Double goes through its string form, so the
						// double sent matches the shown float digits rather than its binary
						// widening.
						if (cp.IRISDbType == IRISDbType.Double)
						{
							if (cp.Value is Single)
							{
								SetParameter((Convert.ToDouble(cp.Value.ToString())));
							}
							else
							{
								SetParameter(Convert.ToDouble(cp.Value, NumberFormatInfo.InvariantInfo));
							}
						}else
						{
							SetParameter(cp.Value);
						}
						return;
					default:
						SetParameter(cp.Value);
						return;
				}
			}
		} 
		#endregion
		#region SetMethods

		protected internal virtual void SetByte(Byte[] byteArrayValue)
		{
			lock(this){
				if ( byteArrayValue == null )
				{
					SetNull();
					return;
				}			
				SetValue(byteArrayValue);
			}
		}
		
		protected internal virtual void SetString(String stringValue)
		{
			lock(this){
				SetValue(stringValue);
			}
		}
		
		protected internal virtual void SetDate(DateTime dt)
		{
			lock(this){
				// DateTime is a value type, so this null check never succeeds.
				if(dt == null)
				{
					SetNull();
					return;
				}
				stuffAscii(dt.ToString("yyyy-MM-dd"));
			}
		}
		
		protected internal virtual void SetTime(DateTime dt)
		{
			lock(this){
				if(dt == null)
				{
					SetNull();
					return;
				}
				stuffAscii(dt.ToString("HH:mm:ss"));
			}
		}
		
		protected internal virtual void SetTimestamp(DateTime dt)
		{
			lock(this){
				if(dt == null)
				{
					SetNull();
					return;
				}
				// Fractional seconds are written only when milliseconds are nonzero; ticks below a
				// millisecond are dropped when the millisecond part is zero.
				if(dt.Millisecond==0)
				{
					stuffAscii(dt.ToString("yyyy-MM-dd HH:mm:ss"));
				}else
				{
					stuffAscii(dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
				}
			}
		}
		#endregion
		#region GetMethods

		protected internal virtual byte[] GetByte()
		{
			lock(this){
				if(eltLength())
				{
					return null;
				}
				// A one-byte payload of 0 after the type byte is the empty-string marker, so an
				// empty array is returned.
				if(m_len==1&&m_aData[m_pos+1]==ITEM_PLACEHOLDER)
				{
					return new byte[0];
				}
				byte[] ret=new byte[m_len];
				ListUtil.copyByteArray(m_aData,m_pos+1,ret,0,m_len);
				return ret;
			}
		}
		
		protected internal int GetItemLen(int pos)
		{
			lock(this){
				SetReadPosition(pos);
				return GetItemLen();
			}
		}
		
		protected internal int GetItemLen()
		{
			lock(this){
				if(eltLength())
				{
					return 0;
				}
				if(m_len==1&&m_aData[m_pos+1]==ITEM_PLACEHOLDER)
				{
					return 0;
				}
				return m_len;
			}
		}
		
		protected internal bool GetNull(int pos)
		{
			lock(this){
				SetReadPosition(pos);
				return GetNull();
			}
		}
		
		protected internal bool GetNull()
		{
			lock(this)
			{
				eltLength();
				return isNull;
			}
		}
		
		//port from xdbcInput
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as string,
		/// limited by the size of the given parameter when one was specified.
		/// </summary>
		protected internal virtual string GetString(IRISParameter parm)
		{
			lock(this){
				if(eltLength()) return null;
				// m_pos is moved past the type byte here, so the grab helpers start at the
				// payload.
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						if(m_len==1&&m_aData[m_pos]==ITEM_PLACEHOLDER)
						{
							return string.Empty;
						}
						if(parm._userSpecifiedSize && parm.Size < m_len)
						{
							return grabAscii(m_pos, parm.Size);
						}
						return grabAscii();
					}
					case(ITEM_UNICODE):
					{
						// Unicode text is truncated to Size characters only when a size was given
						// by the user and it is smaller than the item.
						if(parm._userSpecifiedSize && parm.Size*2 < m_len)
						{
							return grabUnicode(m_pos, parm.Size*2);
						}
						return grabUnicode();
					}
					case(ITEM_POSINT):
					{
						// Up to 7 bytes always fit in a long. Eight bytes fit only if the top byte
						// is positive as a signed value; otherwise the value goes through
						// grabBigInteger.
						return ((m_len<8)?(ListUtil.lngstr(grabPosLong(m_pos, m_len))):(((m_len==8)&&(m_aData[m_pos+7]>0))?(ListUtil.lngstr(grabPosLong(m_pos, m_len))):(grabBigInteger(m_pos, m_len,false).ToString())));
					}
					case(ITEM_NEGINT):
					{
						return ((m_len<8)?(ListUtil.lngstr(grabNegLong(m_pos, m_len))):(((m_len==8)&&(m_aData[m_pos+7]<0))?(ListUtil.lngstr(grabNegLong(m_pos, m_len))):(grabBigInteger(m_pos, m_len,true).ToString())));
					}
					case(ITEM_POSNUM):
					{
						// The first payload byte of a NUM item is the decimal scale, and the
						// remaining bytes are the integer mantissa.
						return ((m_len<9)?(ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1))):(((m_len==9)&&(m_aData[m_pos+8]>0))?(ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1))):(ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos+1, m_len-1,false)))));
					}
					case(ITEM_NEGNUM):
					{
						return ((m_len<9)?(ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1))):(((m_len==9)&&(m_aData[m_pos+8]<0))?(ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1))):(ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos+1, m_len-1,true)))));
					}
					case(ITEM_DOUBLE):
					{
						return(grabDouble(m_pos, m_len).ToString());
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1003")));
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as decimal, rounded to the scale of the descriptor.
		/// </summary>
		protected internal virtual Decimal GetBigDecimal(Descriptor desc)
		{
			lock(this){
				return GetBigDecimalScale(desc.scale);
			}
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as String
		/// </summary>
		protected internal virtual string GetString()
		{
			lock(this){
				if(eltLength()) return null;
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						if(m_len==1&&m_aData[m_pos]==ITEM_PLACEHOLDER)
						{
							return String.Empty;
						}
						return grabAscii();
					}
					case(ITEM_UNICODE):
					{
						return grabUnicode();
					}
					case(ITEM_POSINT):
					{
						return ((m_len<8)?(ListUtil.lngstr(grabPosLong(m_pos, m_len))):(((m_len==8)&&(m_aData[m_pos+7]>0))?(ListUtil.lngstr(grabPosLong(m_pos, m_len))):(grabBigInteger(m_pos, m_len,false).ToString())));
					}
					case(ITEM_NEGINT):
					{
						return ((m_len<8)?(ListUtil.lngstr(grabNegLong(m_pos, m_len))):(((m_len==8)&&(m_aData[m_pos+7]<0))?(ListUtil.lngstr(grabNegLong(m_pos, m_len))):(grabBigInteger(m_pos, m_len,true).ToString())));
					}
					case(ITEM_POSNUM):
					{
						return ((m_len<9)?(ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1))):(((m_len==9)&&(m_aData[m_pos+8]>0))?(ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1))):(ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos+1, m_len-1,false)))));
					}
					case(ITEM_NEGNUM):
					{
						return ((m_len<9)?(ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1))):(((m_len==9)&&(m_aData[m_pos+8]<0))?(ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1))):(ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos+1, m_len-1,true)))));
					}
					case(ITEM_DOUBLE):
					{
						return(grabDouble(m_pos, m_len).ToString());
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1003")));
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as DateTime using the default calendar.
		/// </summary>
		protected internal virtual DateTime GetTimestamp()
		{
			lock(this){
				return GetTimestamp(m_defaultCalendar);
			}
		}
		
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as DateTime using the provided calendar.
		/// </summary>
		protected internal virtual DateTime GetTimestamp(Calendar cal)
		{
			int[] date;
			int[] time;
			DateTime ret;
			lock(this){
				date=new int[3];
				time=new int[5];
				// A null item returns IRISDateTime.MinValue, not an exception.
				if(eltLength()){return IRISDateTime.MinValue;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						// Text length picks the form: 19 or more is a full timestamp, 10 or more a
						// date only, 8 or more a time only on day 1/1/1.
						if(m_len>=19)
						{
							ListUtil.readTimestampb(m_aData, m_pos, m_len, date, time);
							ret = new DateTime(date[0], date[1], date[2], time[0], time[1], time[2], time[3], cal).AddTicks(time[4]);
						}else if(m_len>=10)
						{
							ListUtil.readDateb(m_aData, m_pos, m_len, date);
							ret = new DateTime(date[0], date[1], date[2], 0, 0, 0, 0, cal);
						}else if(m_len>=8)
						{
							m_pos = ListUtil.readTimeb(m_aData, m_pos, m_len, time);
							ret = new DateTime(1, 1, 1, time[0], time[1], time[2], time[3], cal);
						}
						else{
							throw new IRISException(new IRISError("Invalid Timestamp","22008",22008));
						}
						break;
					}
					case (ITEM_POSINT):
					case (ITEM_NEGINT):
					case (ITEM_POSNUM):
					case (ITEM_NEGNUM):
					case (ITEM_DOUBLE):
					{
						throw new IRISException(new IRISError("Incorrect list format, type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid Timestamp", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as DateTime using the default calendar.
		/// </summary>
		protected internal virtual DateTime GetDate()
		{
			lock(this){
				return GetDate(m_defaultCalendar);
			}
		}
		
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as DateTime using the provided calendar.
		/// </summary>
		protected internal virtual DateTime GetDate(Calendar cal)
		{
			DateTime ret;
			int[] date;
			lock(this)
			{
				date=new int[3];
				if(eltLength()){return IRISDateTime.MinValue;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						if(m_len>=10)
						{
							m_pos = ListUtil.readDateb(m_aData, m_pos, m_len, date);
						}
						else
						{
							throw new IRISException(new IRISError("Invalid Date","22008",22008));
						}
						ret=new DateTime(date[0], date[1], date[2], 0, 0, 0, 0, cal);
						break;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid Date", "22008",22008));
					}
					case(ITEM_POSINT):
					{
						// An integer date counts days from 1840-12-31. Example: 1 is 1841-01-01.
						ret=new DateTime(1840,12,31) + new TimeSpan(ListUtil.dblint(0, grabPosLong(m_pos, m_len)), 0,0,0);
						break;
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as TimeSpan
		/// </summary>
		protected internal virtual TimeSpan GetTime()
		{
			int[] time;
			TimeSpan ret;
			lock(this)
			{
				time=new int[5];
				if(eltLength()){return TimeSpan.MinValue;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						if(m_len>=19)
						{
							// A timestamp string needs a space at offset 10, between date and
							// time; the time starts 11 bytes in.
							if(m_aData[m_pos+10]!=0x20)
							{
								throw new IRISException(new IRISError("Invalid Timestamp","22008",22008));
							}
							m_len-=11;
							m_pos+=11;
						}
						if(m_len>=8)
						{
							m_pos = ListUtil.readTimeb(m_aData, m_pos, m_len, time);
							ret=new TimeSpan(0, time[0], time[1], time[2], time[3]);
						}else{
							throw new IRISException(new IRISError("Invalid Time","22008",22008));
						}
						break;
					}
					case (ITEM_POSINT):
					case (ITEM_NEGINT):
					case (ITEM_POSNUM):
					case (ITEM_NEGNUM):
					case (ITEM_DOUBLE):
					{
						throw new IRISException(new IRISError("Incorrect list format for Time, type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid Date", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as bool
		/// </summary>
		protected internal virtual bool GetBoolean()
		{
			long[] lresult;
			lock(this)
			{
				if(eltLength()) {return false;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						lresult=new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lresult);
						return (lresult[0] != 0);
					}
					case (ITEM_POSINT):
					{
						return ((m_len<8)?(grabPosLong(m_pos, m_len) !=  0):(((m_len==8)&&(m_aData[m_pos+7]>0))?(grabPosLong(m_pos, m_len) !=  0):(grabBigInteger(m_pos, m_len,false).Equals(Decimal.Parse("0", System.Globalization.NumberStyles.Any)) != true)));
					}
					// Any NEGINT is nonzero, so it is always true.
					case (ITEM_NEGINT):
					{
						return true;
					}
					case (ITEM_POSNUM):
					{
						return (grabPosLong(m_pos, m_len) !=  0);
					}
					case (ITEM_NEGNUM):
					{
						return true;
					}
					case (ITEM_DOUBLE):
					{
						return (grabDouble(m_pos, m_len) !=  0.0);
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid boolean: item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as short
		/// </summary>
		protected internal virtual short GetShort()
		{
			long[] lresult;
			lock(this)
			{
				if(eltLength()) { return 0;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						lresult=new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lresult);
						return ListUtil.dblshort(m_pos, lresult[0]);
					}
					case (ITEM_POSINT):
					{
						return ListUtil.dblshort(0, grabPosLong(m_pos, m_len));
					}
					case (ITEM_NEGINT):
					{
						return ListUtil.dblshort(0, grabNegLong(m_pos, m_len));
					}
					case (ITEM_POSNUM):
					{
						return ListUtil.dblshort(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1));
					}
					case (ITEM_NEGNUM):
					{
						return ListUtil.dblshort(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1));
					}
					case (ITEM_DOUBLE):
					{
						double result=grabDouble(m_pos, m_len);
						short ir = (short) result;
						if(ir != result)
						{
							throw new System.InvalidCastException("Data is truncated");
						}
						return ir;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid number; item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as Decimal rounded to the provided scale.
		/// </summary>
		protected internal virtual Decimal GetBigDecimalScale(int scale)
		{
			lock(this)
			{
				Decimal ret=this.GetBigDecimal();
				// A zero result is returned as 0.0M without rounding to the scale.
				if(ret==0.0M)
				{
					return 0.0M;
				}
				return Decimal.Round(ret,scale);
			}
		}
		
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as Byte.
		/// </summary>
		protected internal virtual Byte GetOneByte()
		{
			long[] lresult;
			lock(this)
			{
				if(eltLength()) { return 0;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						lresult=new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lresult);
						return ListUtil.dblbyte(m_pos, lresult[0]);
					}
					case (ITEM_POSINT):
					{
						return ListUtil.dblbyte(0, grabPosLong(m_pos, m_len));
					}
					case (ITEM_NEGINT):
					{
						return ListUtil.dblbyte(0, grabNegLong(m_pos, m_len));
					}
					case (ITEM_POSNUM):
					{
						return ListUtil.dblbyte(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1));
					}
					case (ITEM_NEGNUM):
					{
						return ListUtil.dblbyte(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1));
					}
					case (ITEM_DOUBLE):
					{
						double result=grabDouble(m_pos, m_len);
						byte ir = (byte) result;
						if(ir != result)
						{
							throw new System.InvalidCastException("Data is truncated");
						}
						return ir;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid number; item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
		}
		
		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as int
		/// </summary>
		protected internal virtual int GetInt()
		{
			long[] lresult;
			int ret;
			lock(this)
			{
				if(eltLength()) { return 0;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						lresult=new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lresult);
						ret=ListUtil.dblint(m_pos, lresult[0]);
						break;
					}
					case (ITEM_POSINT):
					{
						ret=ListUtil.dblint(0, grabPosLong(m_pos, m_len));
						break;
					}
					case (ITEM_NEGINT):
					{
						ret=ListUtil.dblint(0, grabNegLong(m_pos, m_len));
						break;
					}
					case (ITEM_POSNUM):
					{
						ret=ListUtil.dblint(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1));
						break;
					}
					case (ITEM_NEGNUM):
					{
						ret=ListUtil.dblint(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1));
						break;
					}
					case (ITEM_DOUBLE):
					{
						double result=grabDouble(m_pos, m_len);
						int ir = (int) result;
						// A double with a fractional part or out of range throws rather than being
						// truncated.
						if(ir != result)
						{
							throw new System.InvalidCastException("Data is truncated");
						}
						ret=ir;
						break;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid number; item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as long
		/// </summary>
		protected internal virtual long GetLong()
		{
			long[] lresult;
			long ret;
			lock(this)
			{
				if(eltLength()) { return 0;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						lresult=new long[1];
						m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, lresult);
						ret=ListUtil.dbllong(m_pos, lresult[0]);
						break;
					}
					case (ITEM_POSINT):
					{
						ret=(grabPosLong(m_pos, m_len));
						break;
					}
					case (ITEM_NEGINT):
					{
						ret=(grabNegLong(m_pos, m_len));
						break;
					}
					case (ITEM_POSNUM):
					{
						ret=(ListUtil.dbllong(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1)));
						break;
					}
					case (ITEM_NEGNUM):
					{
						ret=ListUtil.dbllong(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1));
						break;
					}
					case (ITEM_DOUBLE):
					{
						double result=grabDouble(m_pos, m_len);
						long ir = (long) result;
						if(ir != result)
						{
							throw new System.InvalidCastException("Data was truncated");
						}
						ret=ir;
						break;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid number; item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as decimal
		/// </summary>
		protected internal virtual Decimal GetBigDecimal()
		{
			decimal ret;
			lock(this)
			{
				if(eltLength()) { return 0;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						ret=ListUtil.parsedecb(m_aData, m_pos, m_len);
						break;
					}
					case (ITEM_POSINT):
					{
						ret=grabBigDecimal(m_pos, m_len, 0, false);
						break;
					}
					case (ITEM_NEGINT):
					{
						ret=grabBigDecimal(m_pos, m_len, 0, true);
						break;
					}
					case (ITEM_POSNUM):
					{
						ret=grabBigDecimal(m_pos+1, m_len-1, m_aData[m_pos], false);
						break;
					}
					case (ITEM_NEGNUM):
					{
						ret=grabBigDecimal(m_pos+1, m_len-1, m_aData[m_pos], true);
						break;
					}
					case (ITEM_DOUBLE):
					{
						ret=(decimal)grabDouble(m_pos, m_len);
						break;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid number; item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as double
		/// </summary>
		protected internal virtual double GetDouble()
		{
			double ret;
			lock(this)
			{
				if(eltLength()) { return 0;}
				switch(m_aData[m_pos++])
				{
					case (ITEM_ASCII):
					{
						ret=ListUtil.parsedblb(m_aData, m_pos, m_len);
						break;
					}
					case (ITEM_POSINT):
					{
						ret=(grabPosLong(m_pos, m_len));
						break;
					}
					case (ITEM_NEGINT):
					{
						ret=(grabNegLong(m_pos, m_len));
						break;
					}
					case (ITEM_POSNUM):
					{
						ret=ListUtil.dbl2dbl(m_aData[m_pos], grabPosLong(m_pos+1, m_len-1));
						break;
					}
					case (ITEM_NEGNUM):
					{
						ret=ListUtil.dbl2dbl(m_aData[m_pos], grabNegLong(m_pos+1, m_len-1));
						break;
					}
					case (ITEM_DOUBLE):
					{
						ret=grabDouble(m_pos, m_len);
						break;
					}
					case(ITEM_UNICODE):
					{
						throw new IRISException(new IRISError("Invalid number; item = ITEM_UNICODE", "22008",22008));
					}
					default:
					{
						throw new IRISException(new IRISError("Incorrect list format, unknown type: "+(m_aData[m_pos-1]&0xFF),("S1000")));
					}
				}
			}
			return ret;
		}

		/// <summary>
		/// Returns the current item inside the list (represented by this SysList) as float
		/// </summary>
		protected internal virtual float GetFloat()
		{
			lock(this)
			{
				return (float)this.GetDouble();
			}
		}
		
		/// <summary>
		/// Grabs the double representation inside the m_aData bytearray at given offset with given length and returns it.
		/// For example, if m_aData contained a double inside, this member will parse it to be readable by this API.
		/// </summary>
		/// <param name="i">offset</param>
		/// <param name="l">length</param>
		/// <returns></returns>
		private double grabDouble(int i, int l)
		{
			if(BitConverter.IsLittleEndian)
			{
				return BitConverter.ToDouble(m_aData, i);
			}
			else
			{
				byte[] convertedDbl = new byte[8];
				ListUtil.copyByteArray(m_aData, i, convertedDbl, 0, l);
				Array.Reverse(convertedDbl, 0, l);
				return BitConverter.ToDouble(convertedDbl, 0);
			}
		}

		/// <summary>
		/// Grabs the long representation inside the m_aData bytearray withint the given position. 
		/// This member will parse the data extracted to be readable by this API. 
		/// No check for array out of bounds is made in this method because this should be handled before calling this member or in the caller scope
		/// </summary>
		/// <param name="i">offset</param>
		/// <param name="l">length</param>
		/// <returns></returns>
		private long grabPosLong(int i, int l)
		{
			lock(this){
				// Payloads are little-endian with leading zeros dropped, so they are zero-filled
				// up to 8 bytes. An empty payload is 0.
				if(l==1)
				{
					return (m_aData[i]&0xFFL);
				}else if(l==0)
				{
					return 0;
				}
				if(l<=8)
				{
					byte[] convertedLng = new byte[8];
					ListUtil.copyByteArray(m_aData, i, convertedLng, 0, l);
					if (!BitConverter.IsLittleEndian)
					{
						Array.Reverse(convertedLng, 0, 8);
					}
					return BitConverter.ToInt64(convertedLng, 0);
				}
				throw new IRISException(new IRISError("Numeric value out of range", "22003",22003));
			}
		}
	
		/// <summary>
		///	Grabs the Negative long representation inside the m_aData bytearray withint the given position. 
		/// This member will parse the data extracted to be readable by this API. 
		/// No check for array out of bounds is made in this method because this should be handled before calling this member or in the caller scope
		/// </summary>
		/// <param name="i">offset</param>
		/// <param name="l">length</param>
		/// <returns></returns>
		private long grabNegLong(int i, int l)
		{
			if(l==1)
			{
				// A one-byte negative value is sign-extended. Example: 0xD4 gives -44.
				return ((m_aData[i]&0xFFL)|-0x100);
			}else if(l==0)
			{
				// An empty NEGINT payload means -1, matching stuffNegInt.
				return -1;
			}
			if(l<=8)
			{
				// Starting from all 0xFF sign-extends a shorter payload. Example: D4 FE gives
				// -300.
				byte[] convertedLng = {255, 255, 255, 255, 255, 255, 255, 255};
				ListUtil.copyByteArray(m_aData, i, convertedLng, 0, l);
				if (!BitConverter.IsLittleEndian)
				{
					Array.Reverse(convertedLng, 0, 8);
				}
				return BitConverter.ToInt64(convertedLng, 0);
			}
			throw new IRISException(new IRISError("Numeric value out of range", "22003",22003));
		}

		private decimal grabBigInteger(int off,int len,bool sign)
		{
			lock(this){
				int[] ip = new int[4];
				if(len==0||(sign^(m_aData[off+len-1]<0)))
				{
					ip[3]=(sign)?(unchecked((int)0x80000000)):(0);
					if(sign||len!=0)
					{
						ip[0] = 1;
						for(int i=0;i<len;i++)
						{
							ip[i/4]+= ((byte)~m_aData[off++])<<(8*(i%4));
						}
					}
				}else{
					for(int i=0;i<len;i++)
					{
						ip[i/4]+= m_aData[off++]<<(8*(i%4));
					}
				}
				return new decimal(ip);
			}
		}
		
		private decimal grabBigDecimal(int offset, int length, int scale, bool sign)
		{
			lock(this){
				// The scale byte is read as signed: values over 127 are negative exponents.
				// Example: 254 becomes -2, so mantissa 1234 with scale 254 is 12.34.
				long val=(sign)?(grabNegLong(offset, length)):(grabPosLong(offset, length));
				if(scale>127)
				{
					scale=(int)(scale|((long)0xffffff00));
				}
				int decimals=0;
				// Decimal doesn't support less than e-28
				if (scale < -28)
				{
					// decimal holds at most 28 fractional digits; the rest is divided out after
					// construction, and anything past 56 digits becomes zero.
					decimals = -scale - 28;
					scale = -28;
				}
				if(scale<=0)
				{
					if(sign) val=-val;
					int lo = (int)(val);
					int hi = (int)(val>>32);
					decimal result = new decimal(lo,hi,0,sign,(byte)-scale);
					if (decimals > 0)
					{
						// Big decimal covers maximum e-324, decimal only covers e-28
						if (decimals <= 28)
						{
							result = (result / ListUtil.Pow10(decimals));
						}
						else
						{
							result = decimal.Zero;
						}
					}
					return result;
				}
				// A positive scale multiplies the mantissa by a power of ten.
				return( new decimal(val) * ListUtil.Pow10(scale));
			}
		}

		/// <summary>
		/// Writes a SysList to the stream providing a SysList object as argument.
		/// </summary>
		/// <param name="syslistValue"></param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(SysList syslistValue)
		{
			lock(this)
			{
				stuffList(syslistValue);
				return this;
			}
		}

		/// <summary>
		/// Writes an int to the stream providing an int object as argument.
		/// </summary>
		/// <param name="syslistValue"></param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(int syslistValue)
		{
			lock(this)
			{
				if(syslistValue < 0)
				{
					stuffNegInt(syslistValue);
				}
				else
				{
					stuffPosInt(syslistValue);
				}
				return this;
			}
		}

		/// <summary>
		/// Writes a long to the stream providing a long object as argument.
		/// </summary>
		/// <param name="longValue"></param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(long longValue)
		{
			lock(this)
			{
				if(longValue < 0)
				{
					stuffNegLong(longValue);
				}
				else
				{
					stuffPosLong(longValue);
				}
				return this;
			}
		}

		/// <summary>
		/// Writes a double to the stream providing a double object as argument.
		/// </summary>
		/// <param name="doubleValue"></param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(double doubleValue)
		{
			lock(this)
			{
				if (cnInfo.protocolVersion > 38)
				{
					stuffDouble(doubleValue);
				}
				else
				{
					stuffAscii(Convert.ToString(doubleValue, NumberFormatInfo.InvariantInfo));
				}
				return this;
			}
		}

		/// <summary>
		/// Writes a String to the stream providing a String object as argument.
		/// </summary>
		/// <param name="s"></param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(String s)
		{
			lock(this)
			{
				if(s == null)
				{
					SetNull();
					return this;
				}
				if(s.Length == 0)
				{
					char[] t = new char[1];
					stuffAscii(new String(t));
					return this;
				}
				if(cnInfo.isUnicodeServer)
				{
					stuffUnicode(s); 
				}
				else
				{
					stuffAscii(s);
				}
				return this;
			}
		}

		/// <summary>
		/// Writes a boolean to the stream providing a boolean object as argument.
		/// </summary>
		/// <param name="b"></param>
		/// <returns></returns>
		protected internal virtual SysList SetValue(bool b)
		{
			lock(this)
			{
				if(b)
				{
					stuffPosInt(1);
				}else
				{
					stuffPosInt(0);
				}
				return this;
			}
		}

		/// <summary>
		/// Moves the current Reading Item to the one given as position when reading this SysList Object. 
		/// </summary>
		/// <param name="pos"></param>
		/// <returns></returns>
		protected internal virtual int SetReadPosition(int pos)
		{
			int i;
			// Fast path when already on the requested item; it throws if that item is at the end
			// of the list.
			if(pos==m_iLastIndex)
			{
				if(m_iLastOffset==m_iLength) throw new NoMoreDataException();
				return m_iLastIndex;
			}
			if((pos==0)&&(m_iLength==0))
			{
				throw new NoMoreDataException();
			}
			int l;
			int p;
			if(pos==0)
			{
				l=(p=0);
				m_iLastOffset=p;
				m_iLastIndex=l;
				return 0;
			}
			// Forward seeks resume from the current item; backward seeks rescan from the start.
			if(pos>m_iLastIndex)
			{
				i=m_iLastIndex;
				l=m_iLastOffset;
			}else{
				i=0;
				l=0;
			}
			for(;l<m_iLength; i++)
			{
				if(m_aData[l]==ITEM_PLACEHOLDER)
				{
					if(m_aData[l+1]==ITEM_PLACEHOLDER&&m_aData[l+2]==ITEM_PLACEHOLDER)
					{
						if(l+7>m_iLength)
						{
							throw new IRISException(new IRISError("Incorrect list format: "+(l+7)+" > "+m_iLength,("S1000")));
						}
						l+=((m_aData[l+3]&0xFF)|((m_aData[l+4]&0xFF)<< 8)|((m_aData[l+5]&0xFF)<<16))+7;
					}else{
						if(l+3>m_iLength)
						{
							throw new IRISException(new IRISError("Incorrect list format: "+(l+3)+" > "+m_iLength,("S1000")));
						}
						l+=((m_aData[l+1]&0xFF)|((m_aData[l+2]&0xFF)<< 8))+3;
					}
				}else{
					// A short-form length byte counts itself and the type, so adding it moves to
					// the next item. An undefined byte 1 advances by one.
					l+=(m_aData[l]&0xFF);
				}

				if(i+1==pos)
				{
					if(l>m_iLength)
					{
						throw new IRISException(new IRISError("Incorrect list format: "+(l)+" > "+m_iLength,("S1000")));
					}
					i++;
					break;
				}
			}
			if(l>m_iLength)
			{
				throw new IRISException(new IRISError("Incorrect list format: "+l+" > "+m_iLength,("S1000")));
			}else if(l==m_iLength)
			{
				// Reaching the end before the requested index means the list has fewer items.
				if(i<pos) throw new NoMoreDataException();
			}
			m_iLastIndex=i;
			m_iLastOffset=l;
			return i;
		}	
	
		/// <summary>
		/// Sets a byte to Undefined value in its m_aData array.
		/// </summary>
		protected internal virtual void SetUndefined()
		{
			lock(this){
				if((m_iLength+1)>m_aData.Length)
				{
					ensureBuffer(m_iLength+1);
				}
				// Undefined is one byte of value 1 with no type byte, which readers check before
				// decoding.
				m_aData[m_iLastOffset] = 1;
				m_iLength ++;
				m_iLastIndex ++;
				m_iLastOffset ++;
			}
		}

		protected internal virtual int Get2ByteInt()
		{
			lock(this){
				// A raw two-byte little-endian value with no item header; the index still advances
				// as if it were an item.
				m_iLastOffset+=2;
				m_iLastIndex++;
				return (m_aData[m_iLastOffset-2]&0xFF)|((m_aData[m_iLastOffset-1]&0xFF)<<8);
			}
		}

		protected internal virtual void Set2ByteInt(int s)
		{
			lock(this){
				m_aData[m_iLastOffset]=(byte)s;
				m_aData[m_iLastOffset+1]=(byte) (s>>8);
				m_iLastOffset+=2;
				// Set2ByteInt writes raw bytes and, unlike Get2ByteInt, does not advance
				// m_iLastIndex.
				m_iLength+=2;
			}
		}
		#endregion
		#region ClearAndWriteH
		/// <summary>
		/// Sets this SysList's byte array to 0 and 0 for Length and CurrentOffset.
		/// </summary>
		/// <param name="type">The type of the buffer</param>
		protected internal virtual void writeHeader(byte[] type)
		{
			lock(this)
			{
				m_header.MsgType=type;
				clearList();
			}
		}

		protected internal virtual void writeHeader(int statementID, byte[] type)
		{
			lock(this)
			{
				m_header.MsgType=type;
				m_header.StatementID=statementID;
				clearList();
			}
		}

		/// <summary>
		/// Sets this SysList's byte array to 0 and 0 for Length and CurrentOffset.
		/// </summary>
		protected internal virtual void clearList() 
		{
			lock(this){
				m_iLength=0;
				m_iLastIndex=0;
				m_iLastOffset=0;
			}
		}
		#endregion

		#region ReadingMethods

		/// <summary>
		/// Moves the current CurrentOffset to the next m_element. This is used when reading outputs for procedures.
		/// </summary>
		/// <returns>Always null.</returns>
		protected internal virtual object next() 
		{
			lock(this){
				if(m_iLastOffset==m_iLength) throw new NoMoreDataException();
				int pos=m_iLastOffset;
				if(m_aData[pos]!=ITEM_PLACEHOLDER)
				{
					pos+=(m_aData[pos]&0xFF);
				} else if(m_aData[pos+1]==ITEM_PLACEHOLDER&&m_aData[pos+2]==ITEM_PLACEHOLDER) {
					if((pos+6)<m_iLength) pos+=(((m_aData[pos+3]&0xFF)|((m_aData[pos+4] & 0xFF) << 8) | ((m_aData[pos+5] &0xFF) << 16))+7);
				}else if((pos+2)<m_iLength) {
					pos+=(((m_aData[pos+1]&0xFF)|((m_aData[pos+2]&0xFF)<< 8))+3);
				}
				m_iLastOffset=pos;
				m_iLastIndex++;
				return null;
			}
		}

		/// <summary>
		/// Moves the CurrentOffset if needed to the next element and checks if the current CurrentOffset is undefined.
		/// </summary>
		/// <param name="update">If false - do not move CurrentOffset.</param>
		protected internal void checkUndefined(bool update, bool output)
		{
			lock(this)
			{
				if(update)
				{
					// Tests whether the current item is the last one in the list, using its
					// short-form length byte.
					if(m_iLastOffset+m_aData[m_iLastOffset]== m_iLength)
					{
						throw new NoMoreDataException();
					}
					if(output)
					{
						// Output parameters left undefined by the server are errors, not nulls.
						if(m_aData[m_iLastOffset]== 1)
						{
							throw new IRISException(new IRISError("Output/Default parameter not assigned a value",("S1000")));
						}
					} 
					else
					{
						next();
					}
				} 
				else
				{
					if(output)
					{  
						if(m_iLastOffset==m_iLength)
						{
							throw new NoMoreDataException();
						}
					
						if(m_aData[m_iLastOffset]== 1)
						{
							throw new IRISException(new IRISError("Output/Default parameter not assigned a value",("S1000")));
						}
					} 
					else
					{
						next();
					}
				}
			}
		}
		#endregion
		#region OtherMethods

		/// <summary>
		/// Creates the array of offsets for a row of result sets.
		/// </summary>
		/// <param name="count">Number of fields in row.</param>
		protected internal void initRowIndex(int count) 
		{
			lock(this){
				rowIndex=new int[count+1];
				row = 0;
				colCount = count;
			}
		}
		
		/// <summary>
		/// Creates the array of offsets for a row of result sets.
		/// </summary>
		/// <param name="partial">If true, continue indexing a row that was only partly received.</param>
		protected internal bool indexRow(bool partial) 
		{
			lock(this){
				int newO=0;
				int i=0;
				if (row > 0) 
				{

					// For later rows, the previous row's end offset becomes the new row's start.
					currentRowOffset=rowIndex[colCount];
					currentRowIndex+=colCount; // add fields in row
					newO = currentRowOffset;
					// start just after last fetched field of previous row
				} else if (partial) 
				{ // May be more rows in buffer - count element indexes.
					// A partial row is continued: stored offsets are made relative to the buffer
					// start, which resetRead shifted down, and indexing resumes at the first slot
					// marked -1.
					if (rowIndex[0]<=0) 
					{
						newO=rowIndex[0]=0;  // first element at offset 0
					}else{
						int baseOfs=rowIndex[0];
						for (int j=0;j<=colCount;j++) 
						{
							if (rowIndex[j]==-1) 
							{
								i=j;
								newO = rowIndex[j-1];
								break;
							}
							rowIndex[j]-=baseOfs;
						}
					}
				} else 
				{
					//first row - get and save base offset.
					currentRowOffset = m_iLastOffset;   // first element offset
					currentRowIndex = m_iLastIndex;
					newO = currentRowOffset;
				}
				
				for (; i <= colCount;++i) 
				{ // foreach item increment offset
					// Running out of data mid-row marks the slot as -1, parks the cursor on the
					// last complete item, and returns false so the caller can fetch more data and
					// call again with partial set.
					if (newO == m_iLength) 
					{
						if (i > 1) 
						{ // at least one element exists
							m_iLastOffset = rowIndex[i-2];
						} else if (i == 0) {
							m_iLastOffset = newO;
						} else {
							m_iLastOffset = newO;
						}
						rowIndex[i] = -1;
						m_iLastIndex = currentRowIndex+i-1;
						return false;
					}
					// Slot 0 holds the row's start; slot i holds the end of field i, which is also
					// the start of field i+1.
					if (i == 0) {
						rowIndex[0]=newO;
					} else {
						if (m_aData[newO] != ITEM_PLACEHOLDER) {
							newO += m_aData[newO]&0xFF;
						}else if (m_aData[newO+1]==ITEM_PLACEHOLDER&&m_aData[newO+2]==ITEM_PLACEHOLDER) {
							if((newO+6)<m_iLength) newO+=(((m_aData[newO+3]&0xFF)|((m_aData[newO+4] & 0xFF) << 8) | ((m_aData[newO+5] &0xFF) << 16))+7);
						}else if((newO+2)<m_iLength) {
							newO+=(((m_aData[newO+1]&0xFF)|((m_aData[newO+2]&0xFF)<< 8))+3);
						}
						rowIndex[i]=newO;
					}
				}
				//ok we have read a row
				row++;
				return true;
			}
		}
		
		/// <summary>
		/// This member moves the read pointer at given position in the current row.
		/// This sets the pointer from the current row in the memory list to a specific item
		/// </summary>
		protected internal virtual bool jump(int to) 
		{
			lock(this){
				// Only valid after indexRow; to indexes rowIndex, whose slot 0 is the row start.
				m_iLastOffset = rowIndex[to];
				m_iLastIndex = currentRowIndex+to;
				return (m_iLastOffset == m_iLength); 
			}
		}

		/// <summary>
		/// This member moves the read pointer X items from the current position in the current row.
		/// </summary>
		protected internal virtual bool skip(int items) 
		{
			lock(this){
				int newO = m_iLastOffset;
				for (int i=0;i<items;++i) {
					if (newO == m_iLength) 
					{ 
						m_iLastOffset = newO;return false;
					}
					if (m_aData[newO] != ITEM_PLACEHOLDER) 
					{
						newO += m_aData[newO]&0xFF;
					}
					else if (m_aData[newO+1]==ITEM_PLACEHOLDER&&m_aData[newO+2]==ITEM_PLACEHOLDER) 
					{
						if((newO+6)<m_iLength) 
						{
							newO+=(((m_aData[newO+3]&0xFF)|((m_aData[newO+4] & 0xFF) << 8) | ((m_aData[newO+5] &0xFF) << 16))+7);
						}
					}
					else if((newO+2)<m_iLength) 
					{
						newO+=(((m_aData[newO+1]&0xFF)|((m_aData[newO+2]&0xFF)<< 8))+3);
					}
					m_iLastIndex++;
				}
				m_iLastOffset = newO;
				return true;
			}
		}

		protected internal virtual int resetRead(bool fd) 
		{
			// mark parameters as unread
			lock(this){
				row=0;
				if (fd) 
				{ //fd refers to declare fetch
					if (NewRow)
					{ 
						clearList(); //new row initialized
						// move to first row
						currentRowIndex=0;
						currentRowOffset=0;
						NewRow=false;
						return 0;
					}
					// For a declared fetch the unconsumed bytes from the current row on are moved
					// to the front, so the next fetch appends after them.
					int newlen=m_iLength-currentRowOffset;
					ListUtil.copyByteArray(m_aData,currentRowOffset,m_aData,0,newlen); // copy the rest data
					m_iLength = newlen;
					m_iLastIndex-=currentRowIndex;
					m_iLastOffset=newlen;
					currentRowIndex=0;
					currentRowOffset=0;
					return newlen;
				} 
				else 
				{
					clearList();
					return 0;
				}
			}
		}
		#endregion
		
		#region Streams
		/// <summary>
		/// Writes a Binary Stream inside m_aData according to certian server cursor number.
		/// </summary>
		protected internal void writeBinaryStream(byte[] value, int servercursornumber, byte[] streamoref, int bytesToSend, int offset) 
		{
			lock(this)
			{
				//required parameters to start the storing of the streams
				writeHeader(servercursornumber, IRISADOConnection.STORE_BINARY_STREAM);
				if(streamoref!=null)
					SetValue(streamoref); //oref parameter if provided

				try 
				{
					int offset2=m_iLastOffset;
					// Reserves a 4-byte length prefix, filled in once the payload size is known.
					m_iLength += 4;
					m_iLastOffset += 4;

					int curSize = bytesToSend;

					if (m_iLength + curSize > m_aData.Length) 
					{
						this.ensureBuffer(m_iLength + curSize);
					}
					ListUtil.copyByteArray(value, offset, m_aData, m_iLastOffset, curSize);

					m_iLastOffset += curSize;
					m_iLength = m_iLastOffset;

					// The prefix holds the byte count of the payload that follows it.
					write4ByteInt(m_aData, offset2, m_iLength - offset2 - 4);
				} 
				catch (IOException ex) 
				{
					throw new IRISException(new IRISError("Error writing binary stream: " + ex.Message), null, ex);
				}
			}
		}

		/// <summary>
		/// Writes a Character Stream inside m_aData according to certian server cursor number.
		/// </summary>
		protected internal void writeCharacterStream(String value, int servercursornumber, byte[] streamoref, int charToSend, int offset)
		{
			lock(this)
			{
				//required parameters to start the storing of the streams
				writeHeader(servercursornumber, IRISADOConnection.STORE_CHARACTER_STREAM);
				if(streamoref!=null)
					SetValue(streamoref); //oref parameter if provided

				try 
				{
					int cHeader=m_iLastOffset;
					m_iLength += 4;
					m_iLastOffset += 4;

					// Counts UTF-8 bytes before growing the buffer, since non-ASCII chars take
					// several bytes each.
					int curSize=System.Text.Encoding.UTF8.GetByteCount(value.ToCharArray(offset,charToSend));

					if (m_iLength + curSize > m_aData.Length) 
					{
						this.ensureBuffer(m_iLength + curSize);
					}

					m_iLength = m_iLastOffset+=System.Text.Encoding.UTF8.GetBytes(value, offset, charToSend, m_aData,m_iLastOffset);
					//write output
					write4ByteInt(m_aData, cHeader, charToSend);
				} 
				catch (IOException ex) 
				{
					throw new IRISException(new IRISError("Error writing character stream: " + ex.Message), null, ex);
				}
			}
		}

		/// <summary>
		/// Returns a Char Array of a certain length from a SysList (m_aData variable) inside a certain position (m_iLastOffset variable).
		/// </summary>
		/// <param name="CharLen"> Length of the Char Array to be returned </param>
		/// <returns>Char Array with values</returns>
		protected internal char[] GetNullCharacterStream(int CharLen)
		{
			string tmpStr=null;
			char[] returnArray=new char[CharLen];
			try
			{
				// Reads UTF-8 up to the next zero byte and skips past it.
				int CharLenInt=Array.IndexOf(m_aData,(byte)0x00,m_iLastOffset)-m_iLastOffset;
				tmpStr=System.Text.Encoding.UTF8.GetString(this.m_aData, m_iLastOffset, CharLenInt);
				Array.Copy(tmpStr.ToCharArray(),returnArray,tmpStr.Length);
				m_iLastOffset+=CharLenInt+1;
			}
			catch(IOException ex)
			{
				throw new IRISException(new IRISError(ex.Message), null, ex);
			}

			return returnArray;
		}
		
		/// <summary>
		/// Writes the UTF-8 bytes of a char array into m_aData at the current position (m_iLastOffset).
		/// </summary>
		protected internal void SetCharArray(char[] value)
		{
			lock(this){
				try 
				{
					int temp=System.Text.Encoding.UTF8.GetByteCount(value);
					if (m_iLength + temp > m_aData.Length) 
					{
						this.ensureBuffer(m_iLength + temp);
					}

					m_iLength = m_iLastOffset+=System.Text.Encoding.UTF8.GetBytes(value, 0, value.Length, m_aData,m_iLastOffset); 
				} 
				catch (IOException ex) 
				{
					throw new IRISException(new IRISError("Error writing character stream: " + ex.Message), null, ex);
				}
			}
		}
		#endregion
		
		#region protectedMethods

		protected internal virtual byte[] Getm_aData()
		{
			return m_aData;
		}

		protected internal virtual SysList append(SysList list)
		{
			int len = list.m_iLength;
			if (m_iLength+len > m_aData.Length)
			{
				ensureBuffer(m_iLength+len);
			}
			ListUtil.copyByteArray(list.m_aData, 0, m_aData, m_iLength, len);
			m_iLastOffset += len;
			m_iLength += len;
			return this;
		}
		
		protected internal virtual SysList appendBytes(byte[] list2)
		{

			int len = list2.Length;
			if (m_iLength+len > m_aData.Length)
			{
				ensureBuffer(m_iLength+len);
			}
			ListUtil.copyByteArray(list2, 0, m_aData, m_iLength, len);
			m_iLastOffset += len;
			m_iLength += len;
			return this;
		}

		protected internal virtual void moveToEnd()
		{
			int pos=m_iLastOffset;
			while(pos<m_iLength)
			{
				if(m_aData[pos]==ITEM_PLACEHOLDER)
				{
					if(m_aData[pos+1]==ITEM_PLACEHOLDER&&m_aData[pos+2]==ITEM_PLACEHOLDER)
					{
						if(pos+7>m_iLength)
						{
							throw new IRISException(new IRISError("Incorrect list format: "+(pos+7)+" > "+m_iLength,("S1000")));
						}
						pos+=((m_aData[pos+3]&0xFF)|((m_aData[pos+4]&0xFF)<< 8)|((m_aData[pos+5]&0xFF)<<16))+7;
					}else{
						if(pos+3>m_iLength)
						{
							throw new IRISException(new IRISError("Incorrect list format: "+(pos+3)+" > "+m_iLength,("S1000")));
						}
						pos+=((m_aData[pos+1]&0xFF)|((m_aData[pos+2]&0xFF)<< 8))+3;
					}
				}else{
					pos+=(m_aData[pos]&0xFF);
				}
				m_iLastIndex++;
			}
			if(pos!=m_iLength)
			{
				throw new IRISException(new IRISError("Incorrect list format: "+pos+" > "+m_iLength,("S1000")));
			}
			m_iLastOffset=m_iLength;
		}
		#endregion

		protected internal virtual SysList cloneMe()
		{
			return this;
		}

		protected internal virtual void reset()
		{
			lock(this){
				m_iLastIndex = 0; 
				m_iLastOffset = 0;
			}
		}

		protected internal byte[] GetByteArray( int length)
		{
			byte[] ret = new byte[length];
			ListUtil.copyByteArray(m_aData, m_iLastOffset, ret, 0, length);
			m_iLastOffset += length;
			return ret;
		}
		
		/// <summary>
		/// Read 4 byte unsigned integer from a byte array starting at the given offset
		/// </summary>
		protected internal static int read4ByteInt(byte[] ba, int offset) 
		{
			// Little-endian; values at or above 2^31 come back negative as an int.
			return (ba[offset] & 0xFF)
				| ((ba[offset+1] & 0xFF) <<  8)
				| ((ba[offset+2] & 0xFF) << 16)
				| ((ba[offset+3] & 0xFF) << 24);
		}

		/// <summary>
		/// Write 4 byte unsigned integer to a byte array starting at the given offset
		/// </summary> 
		protected internal static void write4ByteInt(byte[] ba, int offset, int val) 
		{
			ba[offset] = (byte) val;
			ba[offset+1] = (byte) (val >>  8);
			ba[offset+2] = (byte) (val >> 16);
			ba[offset+3] = (byte) (val >> 24);
		}

		private static readonly Encoding latin1Encoding = Encoding.GetEncoding("LATIN1");
	}
}
