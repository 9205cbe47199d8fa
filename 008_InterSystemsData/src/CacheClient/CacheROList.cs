/*
 * Holds one incoming server message as a byte buffer and reads it as a sequence of list items,
 * with a cursor (Offset) kept in a ListItem that is passed to every CacheListUtil decode call. The
 * first constructor either starts an empty buffer sized from the message header or, for fetches,
 * carries over the unread tail of the previous list so that a row split across messages continues
 * in the new buffer. InStream then reads network bytes in at Length, using growBuffer for
 * continuation parts and ensureBuffer for XEP data. Typed getters decode at Offset or at an
 * explicit offset, while next, checkUndefined and GetParameterNextValue step through values in
 * order.
 */
namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// CacheROList
    /// 
    /// Incoming TCP message processing
    /// 
    /// Shared by InStream
    /// </summary>

internal class CacheROList
{
    internal MsgHeader Header;
    internal byte[] tcpBuffer;
    /// <summary>
    /// Count of valid bytes in tcpBuffer; new network data is written starting here, and it can be
    /// smaller than tcpBuffer.Length.
    /// </summary>
    internal int Length;
    private System.Text.Encoding locale;
    /// <summary>
    /// Its nextOffset is the storage behind Offset, so the cursor and every decode call that
    /// receives item share one position.
    /// </summary>
    private ListItem item;
    /// <summary>
    /// When true, the fetch constructor discards the previous list's unread bytes instead of
    /// carrying them over.
    /// </summary>
    internal bool NewRow;
    /// <summary>
    /// Rounding granularity for ensureBuffer; it doubles on each call and must remain a power of
    /// two for the mask arithmetic to round correctly.
    /// </summary>
    private int BUCKET_SIZE = 1024;

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="list"></param>
    /// <param name="inHeader"></param>
    /// <param name="inLocale"></param>
    internal CacheROList(CacheROList list, MsgHeader inHeader, System.Text.Encoding inLocale, bool fd)
    {
        this.item = new ListItem();
        this.Header = inHeader;
        this.locale = inLocale;
        // Carry-over case: the unread bytes are list.Length - list.Offset. For example, Length 100
        // and Offset 80 copy 20 bytes to the front, allocate MessageLength + 20, and set both
        // Offset and Length to 20, so the next read appends after them.
        if (fd && list != null && !list.NewRow)
        {
            int i = list.Length - list.Offset;
            this.tcpBuffer = new byte[inHeader.MessageLength + i];
            CacheListUtil.copyByteArray(list.tcpBuffer, list.Offset, this.tcpBuffer, 0, i);
            this.Offset = this.Length = i;
        }
        else
        {
            // Fresh start: the buffer is exactly one message long and empty, and InStream fills it
            // from position 0.
            this.tcpBuffer = new byte[inHeader.MessageLength];
            this.Offset = this.Length = 0;
        }
    }

    /// <summary>
    /// constructor
    /// </summary>
    /// <param name="list"></param>
    /// <param name="newList"></param>
    internal CacheROList(CacheROList list, CacheROList newList)
    {
        this.item = new ListItem();
        this.Header = newList.Header;
        this.locale = newList.locale;
        // Joins the unread tail of list with newList's data from its Offset. A 20-byte tail and a
        // 300-byte message give a 320-byte buffer with Offset 20 and Length 320.
        int i = list.Length - list.Offset;
        int j = newList.Header.MessageLength + i;
        this.tcpBuffer = new byte[j];
        CacheListUtil.copyByteArray(list.tcpBuffer, list.Offset, this.tcpBuffer, 0, i);
        CacheListUtil.copyByteArray(newList.tcpBuffer, newList.Offset, this.tcpBuffer, i, j - i);
        this.Offset = i;
        this.Length = j;
    }

    /// <summary>
    /// Used for continuation parts of one multi-part message; it grows the buffer by way of
    /// CacheListUtil.growByteArray and stores the new header, whose MessageLength InStream reads
    /// next at Length.
    /// </summary>
    internal void growBuffer(MsgHeader inHeader)
    {
        this.tcpBuffer = CacheListUtil.growByteArray(this.tcpBuffer, 0, inHeader.MessageLength);
        this.Header = inHeader;
    }

    internal void ensureBuffer(int needed)
    {
        // Adds one sixteenth of headroom and rounds up to a multiple of BUCKET_SIZE. For needed
        // 5000 with a bucket of 1024: 5000 + 312 + 1023 = 6335, masked to 6144. Only the first
        // Length bytes are copied, and Offset is unchanged.
        needed = (needed + (needed >> 4) + BUCKET_SIZE - 1) & ~(BUCKET_SIZE - 1);
        BUCKET_SIZE = BUCKET_SIZE * 2;

        byte[] temp = new byte[needed];
        CacheListUtil.copyByteArray(tcpBuffer, 0, temp, 0, Length);
        tcpBuffer = temp;
    }

    internal int Offset
    {
        get { return this.item.nextOffset; }
        set { this.item.nextOffset = value; }
    }

    /// <summary>
    /// Compares against the allocated buffer size, not the Length field, so it is true only when
    /// the cursor sits exactly at the last allocated byte.
    /// </summary>
    internal bool End
    {
        get { return Offset == tcpBuffer.Length; }
    }

    /// <summary>
    /// Keeps the allocated buffer for reuse; only the fill count and the cursor are reset.
    /// </summary>
    internal virtual void clearList()
    {
        this.Length = 0;
        this.Offset = 0;
    }

    internal virtual void moveToEnd()
    {
        this.Offset = this.Length;
    }

    /// <summary>
    /// Reaching past the buffer end while reading the next item's header is reported as
    /// NoMoreDataException rather than an index error.
    /// </summary>
    internal void next()
    {
        try
        {
            CacheListUtil.GetListLenTypeNextoffset(this.tcpBuffer, this.Offset, this.item);
        }
        catch (System.IndexOutOfRangeException)
        {
            // We're at the end, we're done
            throw new NoMoreDataException();
        }
    }

    /// <summary>
    /// Under a lock on this list, it either confirms that the current output value is defined
    /// (output true, cursor not moved) or skips the current item through next (output false). With
    /// update, tcpBuffer[Offset] is read as the item's length, so Offset 90, byte 10 and a 100-byte
    /// buffer mean that item is the last one and NoMoreDataException is thrown.
    /// </summary>
    internal void checkUndefined(bool update, bool output)
    {
        lock (this)
        {
            if (update)
            {
                if (this.Offset + tcpBuffer[this.Offset] == tcpBuffer.Length)
                {
                    throw new NoMoreDataException();
                }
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
            else
            {
                if (output)
                {
                    // Without update, only an output read checks for the end, and only when the
                    // cursor is already at the buffer's last position.
                    if (this.Offset == tcpBuffer.Length)
                    {
                        throw new NoMoreDataException();
                    }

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
    }

    /// <summary>
    /// Raw readers copy bytes with no list-item header and set the cursor directly past what they
    /// read.
    /// </summary>
    internal byte[] GetRawByteArray(int offset, int len)
    {
        this.Offset = offset + len;
        return CacheListUtil.copyByteArray(tcpBuffer, offset, len);
    }

    internal byte[] GetRawByteArray(int len)
    {
        int s = this.Offset;
        this.Offset += len;
        return CacheListUtil.copyByteArray(tcpBuffer, s, len);
    }

    /// <summary>
    /// Fixed-width reads advance the cursor by exactly 2 (or 4 for the 4-byte form), whatever the
    /// surrounding list encoding is.
    /// </summary>
    internal short GetRaw2ByteInt(int offset)
    {
        this.Offset = offset + 2;
        return CacheListUtil.GetRaw2ByteInt(tcpBuffer, offset);
    }

    internal short GetRaw2ByteInt()
    {
        return GetRaw2ByteInt(this.Offset);
    }

    internal int GetRaw4ByteInt(int offset)
    {
        this.Offset = offset + 4;
        return CacheListUtil.GetRaw4ByteInt(tcpBuffer, offset);
    }

    internal int GetRaw4ByteInt()
    {
        return GetRaw4ByteInt(this.Offset);
    }

    /// <summary>
    /// The typed getters do not set Offset themselves; any cursor movement comes only from what
    /// CacheListUtil does with item.
    /// </summary>
    internal decimal GetBigDecimal(int scale)
    {
        return CacheListUtil.GetBigDecimal(tcpBuffer, this.Offset, item, scale);
    }

    internal decimal GetBigDecimal(int offset, int scale)
    {
        return CacheListUtil.GetBigDecimal(tcpBuffer, offset, item, scale);
    }

    internal decimal GetBigDecimal()
    {
        return CacheListUtil.GetBigDecimal(tcpBuffer, this.Offset, item);
    }

    internal bool GetBoolean(int offset)
    {
        return CacheListUtil.GetBoolean(tcpBuffer, offset, item);
    }

    internal bool GetBoolean()
    {
        return CacheListUtil.GetBoolean(tcpBuffer, this.Offset, item);
    }

    internal byte[] GetByteArray(int offset)
    {
        return CacheListUtil.GetByteArray(tcpBuffer, offset, item);
    }

    internal byte[] GetByteArray()
    {
        return CacheListUtil.GetByteArray(tcpBuffer, this.Offset, item);
    }

    internal System.DateTime GetDate(int offset)
    {
        return CacheListUtil.GetDate(tcpBuffer, offset, item);
    }

    internal System.DateTime GetDate()
    {
        return CacheListUtil.GetDate(tcpBuffer, this.Offset, item);
    }

    internal double GetDouble(int offset)
    {
        return CacheListUtil.GetDouble(tcpBuffer, offset, item);
    }

    internal double GetDouble()
    {
        return CacheListUtil.GetDouble(tcpBuffer, this.Offset, item);
    }

    internal float GetFloat(int offset)
    {
        return CacheListUtil.GetFloat(tcpBuffer, offset, item);
    }

    internal float GetFloat()
    {
        return CacheListUtil.GetFloat(tcpBuffer, this.Offset, item);
    }

    internal int GetInt(int offset)
    {
        return CacheListUtil.GetInt(tcpBuffer, offset, item);
    }

    internal int GetInt()
    {
        return CacheListUtil.GetInt(tcpBuffer, this.Offset, item);
    }

    internal long GetLong(int offset)
    {
        return CacheListUtil.GetLong(tcpBuffer, offset, item);
    }

    internal long GetLong()
    {
        return CacheListUtil.GetLong(tcpBuffer, this.Offset, item);
    }

    internal bool isNull(int offset)
    {
        return CacheListUtil.IsNull(tcpBuffer, offset);
    }

    internal bool isNull()
    {
        return CacheListUtil.IsNull(tcpBuffer, this.Offset);
    }

    internal bool isUndefined(int offset)
    {
        return CacheListUtil.IsUndefined(tcpBuffer, offset);
    }

    internal bool isUndefined()
    {
        return CacheListUtil.IsUndefined(tcpBuffer, this.Offset);
    }

    internal int ItemLength(int offset)
    {
        return CacheListUtil.GetListDataLength(tcpBuffer, offset);
    }

    /// <summary>
    /// Treats a one-byte item whose data byte (at offset + 2) is zero as an empty byte array, so it
    /// reports length 0 instead of 1.
    /// </summary>
    internal int ByteArrayItemLength(int offset)
    {
        int len = CacheListUtil.GetListDataLength(tcpBuffer, offset);
        if (len == 1 & tcpBuffer[offset + 2] == 0)
        {
            return 0;
        }
        return len;
    }

    internal bool GetNull()
    {
        return CacheListUtil.GetNull(this.tcpBuffer, this.Offset, this.item);
    }

    internal bool GetNull(int offset)
    {
        return CacheListUtil.GetNull(tcpBuffer, offset, item);
    }

    internal char[] GetNullCharacterStream(int CharLen)
    {
        return CacheListUtil.GetNullCharacterStream(this.tcpBuffer, this.Offset, this.item, CharLen);
    }

    internal byte GetOneByte(int offset)
    {
        return CacheListUtil.GetOneByte(tcpBuffer, offset, item);
    }

    internal byte GetOneByte()
    {
        return CacheListUtil.GetOneByte(tcpBuffer, this.Offset, item);
    }

    /// <summary>
    /// The decoder is chosen by CLR type name. Nullness is tested before decoding, but the decoder
    /// still runs and its result is then replaced by null. Any type name not listed also yields
    /// null.
    /// </summary>
    internal object GetParameter(string type)
    {
        bool isnull = false;
        object o = null;

        if (this.isNull(this.Offset))
        {
            isnull = true;
        }

        switch (type)
        {
            case "System.String": o = GetString(this.Offset); break;
            case "System.Int32": o = GetInt(this.Offset); break;
            case "System.Int64": o = GetLong(this.Offset); break;
            case "System.Int16": o = GetShort(this.Offset); break;
            case "System.Double": o = GetDouble(this.Offset); break;
            case "System.Single": o = GetFloat(this.Offset); break;
            case "System.Boolean": o = GetBoolean(this.Offset); break;
            default: o = null; break;
        }

        if (isnull)
            o = null;

        return o;
    }

    internal object GetParameterNextValue(CacheParameter par)
    {
        object o = null;

        CacheDbType dbType = (CacheDbType)par.type;

        // Long character and binary parameters return DBNull at once without reading or moving
        // past any item.
        if (dbType == CacheDbType.LongVarChar)
        {
            return o == null ? System.DBNull.Value : o;
        }

        if (dbType == CacheDbType.LongVarBinary)
        {
            return o == null ? System.DBNull.Value : o;
        }

        // A null item is consumed through GetNull before DBNull is returned, so the next call
        // reads the following value.
        if (this.isNull())
        {
            GetNull();
            return System.DBNull.Value;
        }
        else
        {
            switch (dbType)
            {
                case CacheDbType.NVarChar:
                case CacheDbType.UniqueIdentifier:
                    o = this.GetString(par);
                    break;
                case CacheDbType.TinyInt:
                case CacheDbType.Int:
                case CacheDbType.SmallInt:
                    o = this.GetInt();
                    break;
                case CacheDbType.Double:
                    // The server sends a double, which is narrowed to float only when the
                    // parameter's DbType is Single.
                    if (par.DbType == System.Data.DbType.Single)
                    {
                        o = (float)GetDouble();
                    }
                    else
                    {
                        o = GetDouble();
                    }
                    break;
                case CacheDbType.Date:
                    o = GetDate();
                    break;
                case CacheDbType.Time:
                    o = GetTime();
                    break;
                case CacheDbType.DateTime:
                    o = GetTimestamp();
                    break;
                case CacheDbType.Bit:
                    o = this.GetBoolean();
                    break;
                case CacheDbType.Numeric:
                    // The declared column scale (par.desc.scale) is applied only when the
                    // parameter has a nonzero scale or the user set one; otherwise the decoder's
                    // default is used.
                    if (par.scale != 0 || par._userSpecifiedScale == true)
                    {
                        o = this.GetBigDecimal(par.desc.scale);
                    }
                    else
                    {
                        o = this.GetBigDecimal();
                    }
                    break;
                case CacheDbType.VarBinary:
                case CacheDbType.TimeStamp:
                    o = this.GetByteArray();
                    break;
                case CacheDbType.BigInt:
                    o = this.GetLong();
                    break;
                default:
                    o = this.GetString(par);
                    break;
            }
        }
        return o;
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

    internal string GetString()
    {
        return CacheListUtil.GetString(tcpBuffer, this.Offset, item, locale);
    }

    /// <summary>
    /// A user-specified Size is passed through as the length limit for the decoded string;
    /// otherwise the item's full content is decoded.
    /// </summary>
    internal string GetString(int offset, CacheParameter param)
    {
        if (param._userSpecifiedSize)
        {
            return CacheListUtil.GetString(tcpBuffer, offset, item, param.Size, locale);
        }
        else
        {
            return CacheListUtil.GetString(tcpBuffer, offset, item, locale);
        }
    }

    internal string GetString(CacheParameter param)
    {
        if (param._userSpecifiedSize)
        {
            return CacheListUtil.GetString(tcpBuffer, this.Offset, item, param.Size, locale);
        }
        else
        {
            return CacheListUtil.GetString(tcpBuffer, this.Offset, item, locale);
        }
    }

    internal System.TimeSpan GetTime(int offset)
    {
        return CacheListUtil.GetTime(tcpBuffer, offset, item);
    }

    internal System.TimeSpan GetTime()
    {
        return CacheListUtil.GetTime(tcpBuffer, this.Offset, item);
    }

    internal System.DateTime GetTimestamp(int offset)
    {
        return CacheListUtil.GetTimestamp(tcpBuffer, offset, item);
    }

    internal System.DateTime GetTimestamp()
    {
        return CacheListUtil.GetTimestamp(tcpBuffer, this.Offset, item);
    }
}
}
