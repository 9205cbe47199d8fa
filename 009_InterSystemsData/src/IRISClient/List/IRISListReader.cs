/*
 * Reads a serialized list message one element at a time through a single ListItem cursor, m_item,
 * which every constructor builds around a byte buffer and a logical end. Each typed getter asks
 * DBList.GetListElement to decode the element at the cursor's nextOffset, or at an explicit
 * offset, into m_item, then has DBList convert that decoded item to the requested type. All
 * getters share m_item, so callers must read in the order the elements were written, and each call
 * consumes one element. Nullable getters test the decoded isNull flag before any conversion. Array
 * getters call count first to size the result, then read that many elements. Peeking methods
 * decode into a separate ListItem so the shared cursor stays where it was.
 */
using System;
using System.Text;

namespace InterSystems.Data.IRISClient.List
{
	public class IRISListReader
	{
        // UTF-8 or IRismsg.m_SerializationLocale
		internal Encoding m_locale;
        // reference to the current item
		internal ListItem m_item;

		internal int BUCKET_SIZE = 1024;

		/// <summary>
		/// Leaves m_item unset, so setList must supply a buffer before any getter or isEnd is
		/// called.
		/// </summary>
		internal IRISListReader(Encoding Locale)
		{
            m_locale = Locale;
		}

        internal IRISListReader(int iLength,
								Encoding Locale)
        {
			// Allocates a zeroed buffer of iLength bytes but marks the list empty: with
			// listBufferEnd 0 and nextOffset 0, isEnd is true straight away.
			m_item = new ListItem(new byte[iLength]);
			m_item.listBufferEnd = 0;
            m_locale = Locale;
		}

		/// <summary>
		/// Creates the list wrapper for a business service.
		/// Request has to be created with known length, because
		/// this constructor doesn't know how to resize the buffer.
		/// </summary>
		/// <param name="buffer">Array with List message</param>
		/// <param name="iLength"></param>
		/// <param name="Locale"></param>
		internal IRISListReader(byte[] buffer, int iLength, Encoding Locale)
		{
			// ListItem keeps the array itself, not a copy, and only the first iLength bytes count
			// as list data, so the array may be longer than the message.
			this.m_item = new ListItem(buffer, iLength);
			this.m_locale = Locale;
		}

		internal IRISListReader(IRISListBuilder List)
		{
			// listBufferEnd is the builder's length at this moment; anything the builder adds
			// later lies beyond the end this reader sees.
			m_item = new ListItem(List.GetBuffer(), List.GetLength());
			m_locale = List.GetLocale();
		}

		internal IRISListReader(ADO.IRISList List)
		{
			// Size() supplies the end offset, so bytes of the buffer past it are ignored.
			m_item = new ListItem(List.getBuffer(), List.Size());
			m_locale = List.GetLocale();
		}

        /// <summary>
        /// This constructor is used for inner-list (with memory share)
        /// </summary>
        /// <param name="litem"></param>
        /// <param name="Locale"></param>
        internal IRISListReader(ListItem litem, Encoding Locale)
        {
            // The given ListItem is used as the cursor itself, so reads through this reader also
            // move that item's nextOffset.
            m_item = litem;
            m_locale = Locale;
        }

        internal void setList(byte[] buffer)
		{
			// Replaces the cursor with a fresh item at offset 0 whose end is the whole array,
			// while keeping the current locale.
			this.m_item = new ListItem(buffer, buffer.Length);
		}


		/// <summary>
		/// Returns index of the next element in the list,
		/// -1 indicates the end.
		/// </summary>
		/// <returns></returns>
		private int GetOffset()
		{
			return this.m_item.nextOffset;
		}


		/// <summary>
		/// Advances to next value (exception means the end was reached).
		/// Clients should use isEnd()-method to check this.
		/// </summary>
		internal void next()
		{
            try
            {
                // Any failure while decoding, including a read past the buffer, surfaces only as
                // NoMoreDataException and the original exception is dropped.
                DBList.GetListElement(m_item.nextOffset, this.m_item);
			}
            catch (Exception ex)
            {
                throw new NoMoreDataException();
            }
		}


		/// <summary>
		/// The last entry has been read.
		/// </summary>
		/// <returns>True, if the message has been read through completely.</returns>
		internal bool isEnd()
		{
            // 없으면 nested tuple에서 무한루프에 빠짐.
            return (this.m_item.nextOffset >= this.m_item.listBufferEnd);
        }


		/// <summary>
		/// Peek the next item to see if it is null.
		/// </summary>
		/// <returns>True if null</returns>
		internal bool isNull()
		{
            // Decodes into a copy of the cursor, so m_item keeps its position and the next getter
            // still reads this same element.
            ListItem temp = new ListItem(m_item);
            DBList.GetListElement(temp.nextOffset, temp);
            return temp.isNull;
		}


		/// <summary>
		/// Jump the current item to a given location.	The next item accessed
		/// with get will be the one at the given location, not the one
		/// near the beginning if the buffer.  If the given location is
		/// the end of the buffer, all subsequent calls to get will return
		/// null.
		/// </summary>
		/// <param name="offset">Location to move to, or -1 to move to the end of the buffer.</param>
		/// <returns>True if the new location is at or past the end of the list</returns>
		public bool Jump(int offset)
		{
            // For -1 the cursor is parked at -1 and flagged null, and the result is false.
            if (offset == -1)
            {
                m_item.nextOffset = -1;
                m_item.isNull = true;

                return false;
            }

            // Any other offset is stored as given; with listBufferEnd 20, Jump(20) returns true
            // and Jump(8) returns false.
            m_item.nextOffset = offset;

            return (this.m_item.nextOffset >= this.m_item.listBufferEnd);
        }


		/// <summary>
		/// Jumps to the end of the list.
		/// </summary>
		internal void moveToEnd()
		{
			// After this isEnd is true and sequential getters have nothing left to read.
			this.m_item.nextOffset = this.m_item.listBufferEnd;
		}

		/// <summary>
		/// Returns array with the message that is being read.
		/// </summary>
		/// <returns>Array that is being read.</returns>
		internal byte[] GetBuffer()
		{
			// The array can be longer than the list; GetLength gives where the list data ends.
			return this.m_item.buffer;
		}

		internal bool GetBoolean(int offset)
		{
            // Offset overloads decode the element at an absolute offset into m_item, overwriting
            // the cursor, so sequential reads continue from whatever position that decode leaves
            // behind.
            DBList.GetListElement(offset, this.m_item);
            // case null, empty string, 0 and null boolean
            return DBList.GetBoolean(this.m_item);
		}


		internal bool GetBoolean()
		{
            // Sequential form: decodes the element at the cursor and consumes it.
            DBList.GetListElement(this.m_item.nextOffset , this.m_item);
            return DBList.GetBoolean(this.m_item);
		}


		internal bool? GetNullableBoolean()
		{
			// The element is consumed even when null; null is returned before DBList is asked for
			// a conversion.
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetBoolean(this.m_item);
		}


		internal double GetDouble(int offset)
		{
			DBList.GetListElement(offset, this.m_item);
			return DBList.GetDouble(this.m_item);
		}

		internal double GetDouble()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);
            return DBList.GetDouble(this.m_item);
		}


		internal double? GetNullableDouble()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetDouble(this.m_item);
		}


		internal float GetFloat(int offset)
		{
			DBList.GetListElement(offset, this.m_item);

			return DBList.GetFloat(this.m_item);
		}

		internal float GetFloat()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

			return DBList.GetFloat(this.m_item);
		}


		internal float? GetNullableFloat()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetFloat(this.m_item);
		}


		internal int GetInt(int offset)
		{
			DBList.GetListElement(offset, this.m_item);

            return DBList.GetInt(this.m_item);
		}

		internal int GetInt()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

			return DBList.GetInt(this.m_item);
		}


		internal int? GetNullableInt()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetInt(this.m_item);
		}


		internal long GetLong(int offset)
		{
			DBList.GetListElement(offset, this.m_item);

            return DBList.GetLong(this.m_item);
		}

		internal long GetLong()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

			return DBList.GetLong(this.m_item);
		}


		internal long? GetNullableLong()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetLong(this.m_item);
		}


		internal short GetShort(int offset)
		{
			DBList.GetListElement(offset, this.m_item);

            return DBList.GetShort(this.m_item);
		}

		internal short GetShort()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);
            
            return DBList.GetShort(this.m_item);
		}


		internal short? GetNullableShort()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetShort(this.m_item);
		}


		internal string GetString()
		{
			// Text is decoded with m_locale, so the reader must use the same encoding the writer
			// did.
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            return DBList.GetString(this.m_item, this.m_locale);
		}


		internal string GetStringWithAsciiZero()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
            // A one-byte element holding byte 0 is returned as a one-character "\0" string, tested
            // before DBList.GetString sees the element.
            if (m_item.type == DBList.TYPE_ONE_BYTE && (m_item.dataLength == 1) && (m_item.buffer[m_item.dataOffset] == 0))
						return "\0"; // see JDBC DBUtil.stringifyObject(Object obj);
            return DBList.GetString(this.m_item, this.m_locale);
		}


		internal decimal GetBigDecimal(int scale)
		{
			// The decoded element and the caller's scale are both handed to DBList.GetBigDecimal.
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            return DBList.GetBigDecimal(this.m_item, scale);
		}

		internal decimal GetBigDecimal()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            return DBList.GetBigDecimal(this.m_item);
		}


		internal decimal? GetNullableBigDecimal()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetBigDecimal(this.m_item);
		}


		internal TimeSpan GetTime(int offset)
		{
			DBList.GetListElement(offset, this.m_item);

            return DBList.GetTime(this.m_item);
		}

		internal TimeSpan GetTime()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            return DBList.GetTime(this.m_item);
		}


		internal DateTime GetDate(int offset)
		{
			DBList.GetListElement(offset, this.m_item);
            return DBList.GetDate(this.m_item);
		}

		internal DateTime GetDate()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);
            return DBList.GetDate(this.m_item);
		}


		internal DateTime GetTimestamp(int offset)
		{
			DBList.GetListElement(offset, this.m_item);

			return DBList.GetTimestamp(this.m_item);
		}

		internal DateTime GetTimestamp()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);

			return DBList.GetTimestamp(this.m_item);
		}


		internal DateTime? GetNullableTimestamp()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetTimestamp(this.m_item);
		}


		internal byte[] GetByteArray(int offset)
		{
			DBList.GetListElement(offset, this.m_item);
			return DBList.GetByteArray(this.m_item, true);
		}

		internal byte[] GetByteArray()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);

			return DBList.GetByteArray(this.m_item, true);
		}


		internal byte[] GetRawByteArray(int len)
		{
			// Copies len bytes straight from the cursor with no element header decoding; from
			// nextOffset 10 with len 4 it copies bytes 10 to 13 and leaves the cursor at 14.
			int offset = this.m_item.nextOffset;
			this.m_item.nextOffset = offset + len;

            byte[] b = new byte[len];
            ListUtil.copyByteArray(this.m_item.buffer, offset, b, 0, len);

            return b;
		}


		internal byte GetOneByte(int offset)
		{
			DBList.GetListElement(offset, this.m_item);
            return DBList.GetOneByte(this.m_item);
		}


		internal sbyte GetOneSByte(int offset)
		{
			DBList.GetListElement(offset, this.m_item);
            return DBList.GetOneSByte(this.m_item);
		}

		internal byte? GetNullableSingleByte()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetSingleByte(this.m_item);
		}


		internal sbyte? GetNullableSingleSByte()
		{
			DBList.GetListElement(this.m_item.nextOffset, this.m_item);
			if (m_item.isNull == true)
            {
				return null;
            }

            return DBList.GetSingleSByte(this.m_item);
		}


		internal short GetRaw2ByteInt()
		{
			// Reads two raw bytes at the cursor without decoding an element header, so from offset
			// 6 the cursor ends at 8.
			int offset = this.m_item.nextOffset;

            this.m_item.nextOffset = offset + 2; //skip 2
            
            return DBList.GetRaw2ByteInt(this.m_item.buffer, offset);
		}


		/// <summary>
		/// Returns the byte list as a String.  Makes the
		/// Bytelist suitable for use in debugging analysis.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Renders bytes up to listBufferEnd regardless of where the cursor is.
			return DBList.ToString(m_item.buffer, m_item.listBufferEnd, m_locale);
		}


		internal object GetObject()
		{
            return GetObject(false);
		}


		internal object GetObject(bool supportOREF)
		{
            // supportOREF is passed unchanged to DBList.GetObject together with the decoded
            // element and locale.
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);
            
            return DBList.GetObject(this.m_item , this.m_locale, supportOREF);
		}


		internal object GetObjectWithAsciiZero(bool supportOREF)
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);
            // As in GetStringWithAsciiZero, a lone zero byte is returned as the string "\0" rather
            // than converted by DBList.
            if (m_item.type == DBList.TYPE_ONE_BYTE && (m_item.dataLength == 1) && (m_item.buffer[m_item.dataOffset] == 0))
				return "\0";

            return DBList.GetObject(m_item , m_locale, supportOREF);
		}


		internal int count()
		{
            // Counts from the current cursor position, so elements already read are not included;
            // a NoMoreDataException stops the walk and keeps the count reached so far.
            int i = 0;

            try
            {
                while (!isEnd())
                {
                    next();
                    i++;
                }
            }
            catch (NoMoreDataException ex)
            {
            }

            // temporary make current point to the first element of the list
            this.m_item.listBufferEnd = 0;
            // The array getters rely on this: after count they read i elements starting at offset
            // 0.
            this.m_item.nextOffset = 0;

            return i;
		}


		internal Guid? getGuid()
		{
            // A null or empty string gives Guid.Empty, not null; any other text must parse as a
            // Guid or the constructor throws.
            string str = GetString();

            if (string.IsNullOrEmpty(str))
            {
                return Guid.Empty;
            }
            else
            {
                return new Guid(str);
            }
		}


		internal Uri getUri()
		{
            // Null or empty text gives null; otherwise the Uri constructor parses it and throws
            // UriFormatException on malformed text.
            string str = GetString();

            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            else
            {
                return new Uri(str);
            }
		}


		internal Version getVersion()
        {
            // Null or empty text gives null; otherwise text that is not a valid version string
            // makes the Version constructor throw.
            string str = GetString();

            if (string.IsNullOrEmpty(str))
            {
                return null;
            }
            else
            {
                return new Version(str);
            }
		}


		internal short? getInt16()
		{
			// The value is read as a long and narrowed to short, dropping bits above 16, so 70000
			// becomes 4464; isNull is checked afterwards because GetLong returns a plain long.
			Int64? i = GetLong();
			if (m_item.isNull) return null;
			return (short)i;
		}

		internal int? getInt32()
		{
			int? i = GetInt();
			if (m_item.isNull) return null;
			return i;
		}


		internal long? getInt64()
		{
			long? i = GetLong();
			if (m_item.isNull) return null;
			return i;
		}


		internal ushort? getUInt16()
		{
			// The short is reinterpreted as unsigned, so -1 becomes 65535.
			ushort? i = (ushort)GetShort();
			if (m_item.isNull) return null;
			return i;
		}


		internal uint? getUInt32()
		{
			// The int is reinterpreted as unsigned, so -1 becomes 4294967295.
			uint? i = (uint)GetInt();
			if (m_item.isNull) return null;
			return i;
		}


		internal ulong? getUInt64()
		{
			// The long is reinterpreted as unsigned, so -1 becomes 18446744073709551615.
			ulong? i = (ulong)GetLong();
			if (m_item.isNull) return null;
			return i;
		}


		internal float? getSingle()
		{
			// Decoded as double and narrowed to float, so precision beyond float's range is lost.
			double? d = GetDouble();
			if (m_item.isNull) return null;
			return (float)d;
		}

		internal double? getDoubleW()
		{
			double? d = GetDouble(); 
			if (m_item.isNull) return null; 
			return (double)d;
		}


		internal decimal? getDecimal()
		{
			decimal? d = GetBigDecimal();
			if (m_item.isNull) return null;
			return d;
		}


		internal bool? getBooleanW()
		{
			// Goes through getInt16, so the truth test is made on the narrowed value: 65536
			// narrows to 0 and reads as false.
			int? i = getInt16(); 
			if (m_item.isNull) return null; 
			return (bool?)(i != 0);
		}


		internal byte getByte()
		{
            // Only the first data byte is returned; null and zero-length elements both give 0, the
            // same as a stored zero byte.
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            if (m_item.isNull) return 0;
            if (m_item.dataLength == 0)
                return 0;

            return m_item.buffer[m_item.dataOffset];
		}


		internal byte? getByteW()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            // Unlike getByte, a null element gives null, while a zero-length element still gives
            // 0.
            if (m_item.isNull) return null;
            if (m_item.dataLength == 0)
                return (byte)0;

            return m_item.buffer[m_item.dataOffset];
		}


        internal sbyte? getSByteW()
		{
            byte? value = getByteW();

            // The byte is reinterpreted as signed, so 200 becomes -56.
            return (sbyte?) value;
		}


		internal sbyte getSByte()
		{
            return (sbyte)getByte();
		}


		public byte[] GetBytesXEP()
		{
            DBList.GetListElement(this.m_item.nextOffset, this.m_item);

            // Null gives null and a lone zero byte gives an empty array; every other element is
            // converted by DBList.GetByteArray.
            if (this.m_item.isNull) return null;
			if (this.m_item.dataLength == 1 && this.m_item.buffer[this.m_item.dataOffset] == 0) // Backwards emulation of $List difference between empty bytes string "" and the null byte $C(0).
				return new byte[0];
			return DBList.GetByteArray(this.m_item, true);
		}


        internal char getChar()
		{
            // The first data byte becomes the char code directly, so only codes 0 to 255 can come
            // out and multi-byte text is not decoded.
            return (char)getByte();
		}


		internal IRISListReader getInnerList()
		{
            // distinction with null returned by Get***Array family 
            byte[] buffer = GetByteArray();
            // The element's bytes become the buffer of a new reader whose cursor starts at 0 and
            // whose end is that array's length; the locale is shared.
            if (m_item.isNull) return null;

            return new IRISListReader(new ListItem(buffer), m_locale);
		}


		/// <summary>
		/// Used to peek for the OREF sent by the server as an
		/// indication of what type of Proxy Object is
		/// being returned.
		/// </summary>
		/// <returns></returns>
		public string getNextOREF()
		{
            string oref = null;

            // If the next entry is an oref, return a string version
            // of it.
            ListItem temp = new ListItem(this.m_item.buffer);
            DBList.GetListElement(this.m_item.nextOffset, temp);

            if (DBList.isOREF(temp.type))
            {
                oref = DBList.GetString(temp, m_locale);
            }

            return oref;
		}


		/// <summary>
		/// When using old BindSequenceACID, it returns the most probable
		/// type-family based on the preview parameter data ($list) sent by the server.
		/// </summary>
		/// <param name="count"></param>
		/// <returns></returns>
		public string[] PeekListTypeFamilies(int count)
		{
            // A separate cursor starting at the shared position reads count elements ahead while
            // m_item stays put.
            ListItem temp = new ListItem(this.m_item.buffer);
            temp.nextOffset = this.m_item.nextOffset;

            string[] types = new string[count];

            for (int i = 0; i < count; i++)
            {
                DBList.GetListElement(temp.nextOffset, temp);

                string str = DBList.GetListTypeFamily(temp);
                // For %oref entries the slot holds the reference as a string in place of the
                // family name.
                if (str != null && str.Equals("%oref"))
                {
                    str = DBList.GetString(temp, m_locale);
                }

                types[i] = str;
            }

            return types;
        }


		public int GetLength()
		{
            // This is the end offset of the list data in bytes, not the number of elements.
            return m_item.listBufferEnd;
        }


        public bool[] GetBooleanArray()
		{
            // Every array getter follows this pattern: count fixes the length, then each element
            // is read in order, consuming one element per slot.
            int i = count();

            bool[] b = new bool[i];

            for (int j = 0; j < i; j++)
            {
                b[j] = GetBoolean();
            }

			return b;
		}


        public sbyte[] GetSByteArray()
        {
            int i = count();

            sbyte[] ab = new sbyte[i];
            for (int j = 0; j < i; j++)
            {
                ab[j] = getSByte();
            }

			return ab;
		}


		public short[] GetInt16Array()
		{
            int i = count();

            short[] aw = new short[i];

            for (int j = 0; j < i; j++)
            {
                // Value throws InvalidOperationException if an element is null, here and in the
                // other array getters that unwrap nullables.
                aw[j] = getInt16().Value;
            }

			return aw;
		}


        public ushort[] GetUInt16Array()
        {
            int i = count();

            ushort[] aw = new ushort[i];

            for (int j = 0; j < i; j++)
            {
                aw[j] = getUInt16().Value;
            }

			return aw;
		}


		public int[] GetInt32Array()
		{
            int i = count();

            int[] ai = new int[i];

            for (int j = 0; j < i; j++)
            {
                ai[j] = getInt32().Value;
            }

			return ai;
		}


        public uint[] GetUInt32Array()
        {
            int i = count();

            uint[] ai = new uint[i];
            for (int j = 0; j < i; j++)
            {
                ai[j] = getUInt32().Value;
            }
            
            return ai;
        }


        public long[] GetInt64Array()
		{
            int i = count();

            long[] ai = new long[i];
            for (int j = 0; j < i; j++)
            {
                ai[j] = getInt64().Value;
            }

			return ai;
		}


        public ulong[] GetUInt64Array()
        {
            int i = count();
            ulong[] ai = new ulong[i];
            for (int j = 0; j < i; j++)
            {
                ai[j] = getUInt64().Value;
            }

			return ai;
		}


        public char[] GetCharArray()
        {
            int i = count();
            char[] ag = new char[i];
            for (int j = 0; j < i; j++)
            {
                // Uses each element's first data byte, as getChar does.
                ag[j] = (char)getByte();
            }

			return ag;
		}


        public DateTime[] GetDateArray()
        {
            int i = count();
            
            DateTime[] at = new DateTime[i];
            for (int j = 0; j < i; j++)
            {
                at[j] = GetDate();
            }

			return at;
		}

        public string[] GetStringArray()
        {
            int i = count();
            string[] as1 = new string[i];
            for (int j = 0; j < i; j++)
            {
                as1[j] = GetString();
            }

            return as1;
        }


		public float[] GetSingleArray()
		{
            int i = count();
            float[] af = new float[i];
            for (int j = 0; j < i; j++)
            {
                af[j] = getSingle().Value;
            }

			return af;
		}


        public double[] GetDoubleArray()
        {
            int i = count();

            double[] ad = new double[i];
            for (int j = 0; j < i; j++)
            {
                // GetDouble has no null check, so a null element is converted by DBList like any
                // other.
                ad[j] = GetDouble();
            }

			return ad;
		}


        public decimal[] GetDecimalArray()
        {
            int i = count();
            decimal[] ad = new decimal[i];
            for (int j = 0; j < i; j++)
            {
                ad[j] = GetBigDecimal();
            }

			return ad;
		}


        public DateTime[] GetTimestampArray()
        {
            int i = count();

            DateTime[] at = new DateTime[i];
            for (int j = 0; j < i; j++)
            {
                // Each GetTimestamp call decodes and consumes exactly one element.
                at[j] = GetTimestamp();
            }
            
            return at;
		}
	}
}
