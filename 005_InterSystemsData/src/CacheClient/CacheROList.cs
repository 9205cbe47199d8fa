/*
 * Holds one received server message in a byte buffer and walks its encoded list items with a
 * cursor. The cursor is the nextOffset of a shared ListItem, so CacheListUtil decoders that
 * receive that item can move it while they read. The constructors either start an empty buffer
 * sized to the incoming message or copy the unread tail of a previous list to the front.
 * growBuffer and ensureBuffer enlarge the buffer as more data arrives. Typed getters mostly come
 * in pairs: one reads at an explicit offset, the other at the cursor.
 */
using System;
using System.Text;
using System.Data;
using InterSystems.Data.Common;

namespace InterSystems.Data.CacheClient
{
	class CacheROList
	{
		/// <summary>
		/// Header of the latest message read into this list; its MessageLength sizes the buffer.
		/// </summary>
		internal MsgHeader Header;
        internal byte[] tcpBuffer;
        /// <summary>
        /// Count of valid bytes in tcpBuffer; the array may be longer, and newly read data is
        /// placed starting at this index.
        /// </summary>
        internal int Length;

		private Encoding locale;
		/// <summary>
		/// Scratch item shared with the decoders; its nextOffset is the cursor exposed as Offset.
		/// </summary>
		private ListItem item;
		/// <summary>
		/// Rounding unit for ensureBuffer; it doubles on each call, so each growth rounds to a
		/// coarser multiple.
		/// </summary>
		private int BUCKET_SIZE = 1024;
		internal bool NewRow;

		/// <summary>
		/// When fd is true and the previous list has not reached a new row, its unread bytes
		/// (Length - Offset) are copied to the front. For example, Length 100 and Offset 60 carry
		/// 40 bytes into a buffer of MessageLength + 40, with cursor and Length both set to 40 so
		/// the incoming message lands after them. Otherwise the buffer starts empty, sized to the
		/// message alone.
		/// </summary>
		internal CacheROList(CacheROList list, MsgHeader inHeader, Encoding inLocale, bool fd)
		{
			item = new ListItem();
			Header = inHeader;
			locale = inLocale;
			if (fd && list != null && !list.NewRow)
			{	// copy current row into new buf
				int datalen = list.Length - list.Offset;
				tcpBuffer = new byte[inHeader.MessageLength + datalen];
				CacheListUtil.copyByteArray(list.tcpBuffer, list.Offset, tcpBuffer, 0, datalen);
				Offset = Length = datalen;
			}
			else
			{
				tcpBuffer = new byte[inHeader.MessageLength];
				Offset = Length = 0;
			}
		}
		
		/// <summary>
		/// Joins the unread tail of list with the unread part of newList. A 40-byte tail and a
		/// MessageLength of 200 give a 240-byte buffer: the tail goes at 0 and 200 bytes from
		/// newList's cursor follow at 40, leaving the cursor at 40 and Length at 240.
		/// </summary>
		internal CacheROList(CacheROList list, CacheROList newList)
		{
			item = new ListItem();
			Header = newList.Header;
			locale = newList.locale;
			int datalen = list.Length - list.Offset;
			int newLen = newList.Header.MessageLength + datalen;
			tcpBuffer = new byte[newLen];
			CacheListUtil.copyByteArray(list.tcpBuffer, list.Offset, tcpBuffer, 0, datalen);
			CacheListUtil.copyByteArray(newList.tcpBuffer, newList.Offset, tcpBuffer, datalen, newLen - datalen);
			Offset = datalen;
			Length = newLen;
		}

		internal void growBuffer(MsgHeader inHeader)
		{
			// Extends the buffer by the next block's MessageLength and keeps the existing bytes,
			// so a multi-block message builds up in one array; the caller adds the bytes it
			// actually read to Length.
			tcpBuffer = CacheListUtil.growByteArray(tcpBuffer, 0, inHeader.MessageLength);
			Header = inHeader;
		}

		internal void ensureBuffer(int needed)
		{
            // Adds a sixteenth of headroom and rounds up to a multiple of BUCKET_SIZE. With needed
            // 3000 and BUCKET_SIZE 1024: 3000 + 187 + 1023 = 4210, masked down to 4096. The mask
            // only works while BUCKET_SIZE stays a power of two.
            needed = (needed + (needed >> 4) + BUCKET_SIZE - 1) & ~(BUCKET_SIZE - 1);
            BUCKET_SIZE = BUCKET_SIZE * 2;   // power of two growth pattern
            byte[] newBuffer = new byte[needed];
			// Only the first Length bytes are valid, so only those are carried into the new array.
			CacheListUtil.copyByteArray(tcpBuffer, 0, newBuffer, 0, Length);
			tcpBuffer = newBuffer;
		}

        // readers and save data on read then next (item.offset)
        internal int Offset
        {
            get
            {
                return item.nextOffset;
            }
            set
            {
                item.nextOffset = value;
            }
        }

		internal bool End
		{
			get
			{
				// Measured against the full array length, not against Length.
				return (Offset == tcpBuffer.Length);
			}
		}

		internal virtual void clearList()
		{
            // Marks the list empty without freeing or zeroing the buffer; later reads overwrite
            // the old bytes.
            Length = 0;
            Offset = 0;
		}

		internal virtual void moveToEnd()
		{
            // Marks all current data as consumed, so a later fetch constructor carries no tail
            // (Length - Offset is 0).
            Offset = Length;
		}

		internal void next()
		{
			try
			{
                // Decodes the item at the cursor into item, which moves the cursor past it;
                // running off the end of the array surfaces as NoMoreDataException rather than an
                // index error.
                CacheListUtil.GetListLenTypeNextoffset(tcpBuffer, Offset, item);
			}
			catch (IndexOutOfRangeException)
			{	// raise NoMoreDataException
				throw new NoMoreDataException();
			}
		}

		/// <summary>
		/// With update set, data ends when the next item would reach the array end; output
		/// parameters must not be undefined, and other items are skipped with next. Without update,
		/// only an output parameter is checked at the cursor, and input items are just skipped. The
		/// lock serialises these cursor moves for callers sharing this list.
		/// </summary>
		internal void checkUndefined(bool update, bool output)
		{
			lock (this)
			{
				if (update)
				{
					// If the cursor plus the byte stored at the cursor equals the array length, no
					// more data follows.
					if ((Offset + tcpBuffer[Offset]) == tcpBuffer.Length)
					{
						throw new NoMoreDataException();
					}
					else
					{
						if (output)
						{
							if (isUndefined())
							{
								throw new CacheException(new CacheError("Output/Default parameter not assigned a value", "S1000"));
							}
						}
						else
						{
							next();
						}
					}
				}
				else
				{
					if (output)
					{	// procs can have trailing undefined's in byref params so..
						if (Offset == tcpBuffer.Length)
						{
							throw new NoMoreDataException();
						}
						else
						{
							if (isUndefined())
							{
								throw new CacheException(new CacheError("Output/Default parameter not assigned a value",
									"S1000"));
							}
						}
					}
					else
					{	// don't have to save old undefined raw offset for non-update query
						next();
					}
				}
			} // lock
		}
		
		///////////////////////// STREAMS

        internal byte[] GetRawByteArray(int offset, int len)
        {
            // Moves the cursor past the raw bytes before copying them, so raw stream reads skip
            // list decoding and advance by exactly len.
            Offset = offset + len;
            return CacheListUtil.copyByteArray(tcpBuffer, offset, len);
        }

        internal byte[] GetRawByteArray(int len)
        {
            int offset = Offset;
            Offset = Offset + len;
            return CacheListUtil.copyByteArray(tcpBuffer, offset, len);
        }

        internal short GetRaw2ByteInt(int offset)
        {
            // Fixed-width reads advance the cursor by 2 or 4 bytes, with no list item header
            // involved.
            Offset = offset + 2;
            return CacheListUtil.GetRaw2ByteInt(tcpBuffer, offset);
        }

        internal short GetRaw2ByteInt()
        {
            return GetRaw2ByteInt(Offset);
        }

        internal int GetRaw4ByteInt(int offset)
        {
            Offset = offset + 4;
            return CacheListUtil.GetRaw4ByteInt(tcpBuffer, offset);
        }

        internal int GetRaw4ByteInt()
        {
            return GetRaw4ByteInt(Offset);
        }

        /// <summary>
        /// From here on, getters pass item to CacheListUtil so the decoder can record the item's
        /// type and extent. Overloads without an offset start at the cursor; an explicit offset
        /// reads elsewhere but still shares the same item.
        /// </summary>
        internal decimal GetBigDecimal(int scale)
        {
            return CacheListUtil.GetBigDecimal(tcpBuffer, Offset, item, scale);
        }

        internal decimal GetBigDecimal(int offset, int scale)
        {
            return CacheListUtil.GetBigDecimal(tcpBuffer, offset, item, scale);
        }

        internal decimal GetBigDecimal()
        {
            return CacheListUtil.GetBigDecimal(tcpBuffer, Offset, item);
        }

        internal bool GetBoolean(int offset)
        {
            return CacheListUtil.GetBoolean(tcpBuffer, offset, item);
        }

        internal bool GetBoolean()
        {
            return CacheListUtil.GetBoolean(tcpBuffer, Offset, item);
        }

        internal byte[] GetByteArray(int offset)
        {
            return CacheListUtil.GetByteArray(tcpBuffer, offset, item);
        }

        internal byte[] GetByteArray()
        {
            return CacheListUtil.GetByteArray(tcpBuffer, Offset, item);
        }

        internal DateTime GetDate(int offset)
        {
            return CacheListUtil.GetDate(tcpBuffer, offset, item);
        }

        internal DateTime GetDate()
        {
            return CacheListUtil.GetDate(tcpBuffer, Offset, item);
        }

        internal double GetDouble(int offset)
        {
            return CacheListUtil.GetDouble(tcpBuffer, offset, item);
        }

        internal double GetDouble()
        {
            return CacheListUtil.GetDouble(tcpBuffer, Offset, item);
        }

        internal float GetFloat(int offset)
        {
            return CacheListUtil.GetFloat(tcpBuffer, offset, item);
        }

        internal float GetFloat()
        {
            return CacheListUtil.GetFloat(tcpBuffer, Offset, item);
        }

        internal int GetInt(int offset)
        {
            return CacheListUtil.GetInt(tcpBuffer, offset, item);
        }

        internal int GetInt()
        {
            return CacheListUtil.GetInt(tcpBuffer, Offset, item);
        }

        internal long GetLong(int offset)
        {
            return CacheListUtil.GetLong(tcpBuffer, offset, item);
        }

        internal long GetLong()
        {
            return CacheListUtil.GetLong(tcpBuffer, Offset, item);
        }

		// IsNull doesn't change the offset!
        internal bool isNull(int offset)
        {
            return CacheListUtil.IsNull(tcpBuffer, offset);
        }

        internal bool isNull()
        {
            return CacheListUtil.IsNull(tcpBuffer, Offset);
        }

        internal bool isUndefined(int offset)
        {
            return CacheListUtil.IsUndefined(tcpBuffer, offset);
        }

        internal bool isUndefined()
        {
            return CacheListUtil.IsUndefined(tcpBuffer, Offset);
        }

        internal int ItemLength(int offset)
        {
            // Does not receive item, so the cursor stays where it is.
            return CacheListUtil.GetListDataLength(tcpBuffer, offset);
        }

        internal int ByteArrayItemLength(int offset)
        {
            int len = CacheListUtil.GetListDataLength(tcpBuffer, offset);
            // VarBinary and IliVarBinary returns null bytearray as len '1' with byte value 0 for null i.e. chr(8) + chr(0)
            if ((len == 1) && tcpBuffer[offset + 2] == 0x00)
            {
                return 0;
            }
            return len;
        }

        internal bool GetNull()
        {
            return CacheListUtil.GetNull(tcpBuffer, Offset, item);
        }

        internal bool GetNull(int offset)
        {
            return CacheListUtil.GetNull(tcpBuffer, offset, item);
        }

        internal char[] GetNullCharacterStream(int CharLen)
        {
            return CacheListUtil.GetNullCharacterStream(tcpBuffer, Offset, item, CharLen);
        }

        internal byte GetOneByte(int offset)
        {
            return CacheListUtil.GetOneByte(tcpBuffer, offset, item);
        }

        internal byte GetOneByte()
        {
            return CacheListUtil.GetOneByte(tcpBuffer, Offset, item);
        }

        /// <summary>
        /// Maps a .NET type name to a reader at the cursor; a null item and any type name outside
        /// the seven listed both return null.
        /// </summary>
        internal object GetParameter(string type)
        {
            if (isNull(Offset))
            {
                return null;
            }
            string ntype = type;
            switch (ntype)
            {
                case "System.String":
                    return GetString(Offset);

                case "System.Int32":
                    return GetInt(Offset);    // INTEGER

                case "System.Int64":
                    return GetLong(Offset);   // BIGINT

                case "System.Int16":
                    return GetShort(Offset);  // SMALLINT

                case "System.Double":
                    return GetDouble(Offset);

                case "System.Single":
                    return GetFloat(Offset);

                case "System.Boolean":
                    return GetBoolean(Offset);

                default:
                    return null;
            }
        }

		// translate the network (internal) representation to the appropriate external type
        internal object GetParameterNextValue(CacheParameter par)
        {
            object val = null;
            CacheDbType type = (CacheDbType)par.type;
            // Long-object types return DBNull without touching the buffer, so the cursor stays on
            // that item.
            if (type == CacheDbType.LongVarChar)
            {	// assume that CacheCommand pre-Read LO where needed
                return System.DBNull.Value;
            }
            if (type == CacheDbType.LongVarBinary)
            {	// assume that CacheCommand pre-Read LO where needed
                return System.DBNull.Value;
            }
            // A null item is still consumed through GetNull so the cursor moves on to the next
            // parameter.
            if (isNull())
            {
                GetNull();
                return System.DBNull.Value;
            }

            switch (type)
            {
                case CacheDbType.UniqueIdentifier:
                case CacheDbType.NVarChar:
                    val = GetString(par);
                    break;
                case CacheDbType.TinyInt:
                case CacheDbType.Int:
                case CacheDbType.SmallInt:	// ODBC driver asks for smallint now
                    val = GetInt();
                    break;
                case CacheDbType.Double:
                    // A Double value bound to a DbType.Single parameter is narrowed to float.
                    if ((par.DbType == DbType.Single))
                    {
                        val = ((float)this.GetDouble());
                    }
                    else
                    {
                        val = this.GetDouble();
                    }
                    break;
                case CacheDbType.Date:
                    val = GetDate();
                    break;
                case CacheDbType.Time:
                    val = GetTime();        // System.TimeSpan
                    break;
                case CacheDbType.DateTime:
                    val = GetTimestamp();   // System.DateTime
                    break;
                case CacheDbType.Bit:
                    val = GetBoolean();
                    break;
                case CacheDbType.Numeric:
                    // The described scale is applied when the parameter has a non-zero scale or
                    // one set by the user; otherwise GetBigDecimal is called without a scale.
                    if (par.scale != 0 || par._userSpecifiedScale)
                    {
                        val = GetBigDecimal(par.desc.scale);
                    }
                    else
                    {
                        val = GetBigDecimal();
                    }
                    break;
                // TimeStamp is returned here as raw bytes; DateTime is the case decoded to
                // System.DateTime.
                case CacheDbType.TimeStamp:
                case CacheDbType.VarBinary:
                    val = GetByteArray();
                    break;
                case CacheDbType.BigInt:
                    val = GetLong();
                    break;
                default:
                    val = GetString(par);
                    break;
            }
            return val;
        }

        internal short GetShort(int offset)
        {
            return CacheListUtil.GetShort(tcpBuffer, offset, item);
        }

        internal short GetShort()
        {
            return CacheListUtil.GetShort(tcpBuffer, Offset, item);
        }

        internal string GetString(int offset)
        {
            return CacheListUtil.GetString(tcpBuffer, offset, item, locale);
        }

        internal string GetString(int offset, int length)
        {
            return CacheListUtil.GetString(tcpBuffer, offset, item, length, locale);
        }

		// const buf, offsets
        internal string GetString()
        {
            return CacheListUtil.GetString(tcpBuffer, Offset, item, locale);
        }

        internal string GetString(int offset, CacheParameter param)
        {
            // A user-set Size passes that length to the decoder; otherwise the whole item string
            // is read.
            if (param._userSpecifiedSize)
            {
                return CacheListUtil.GetString(tcpBuffer, offset, item, param.Size, locale);
            }
            else
            {
                return GetString(offset);
            }
        }

        internal string GetString(CacheParameter param)
        {
            if (param._userSpecifiedSize)
            {
                return CacheListUtil.GetString(tcpBuffer, Offset, item, param.Size, locale);
            }
            else
            {
                return GetString();
            }
        }

        internal TimeSpan GetTime(int offset)
        {
            return CacheListUtil.GetTime(tcpBuffer, offset, item);
        }

        internal TimeSpan GetTime()
        {
            return CacheListUtil.GetTime(tcpBuffer, Offset, item);
        }

        internal DateTime GetTimestamp(int offset)
        {
           return CacheListUtil.GetTimestamp(tcpBuffer, offset, item);
        }

        internal DateTime GetTimestamp()
        {
            return CacheListUtil.GetTimestamp(tcpBuffer, Offset, item);
        }
	}
}
