/*
 * Encodes values into, and decodes them from, the length-prefixed byte lists exchanged with the
 * server. Each item is a 1-byte total length, or a 0x00 marker with a 2-byte or 3-byte length,
 * followed by a type byte and data. Writers such as SetValue and SetParameter insert items at the
 * cursor through makeItem, which grows the buffer with ensureBuffer. Readers call eltLength to
 * decode a header into m_pos and m_len, then convert the data according to its type byte. The
 * cursor pair m_iLastOffset and m_iLastIndex is moved by SetReadPosition, skip, next, indexRow and
 * jump, and resetRead keeps a partial row so more data can be appended after it.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Globalization;

using InterSystems.Data.CacheTypes;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// One growable byte buffer serves both as an outgoing message body and as an incoming result
    /// buffer; m_iLength marks the used part, and m_aData may be longer than that.
    /// </summary>
    internal class SysList
    {
        /// <summary>
        /// Message header whose type and statement ID writeHeader sets; only the constructors that
        /// chain to SysList() create it.
        /// </summary>
        private MsgHeader m_header;
        /// <summary>
        /// Connection settings used by the string, double and SQL-text methods: isUnicodeServer
        /// chooses UTF-16 or single-byte strings, serverLocale encodes single-byte strings, and
        /// protocolVersion picks the layout for doubles and SQL text. The parameterless constructor
        /// leaves it null, so those methods need a list built with one of the other constructors.
        /// </summary>
        private ConnectionInformation cnInfo;

        /// <summary>
        /// ITEM_UNDEF is never written into the buffer; ItemType returns it for an item made only
        /// of the length byte 1, which is what SetUndefined writes.
        /// </summary>
        public const byte ITEM_UNDEF    = 0xff;
        /// <summary>
        /// A first byte of 0x00 is not a type but the marker that a 2-byte or 3-byte length follows
        /// it.
        /// </summary>
        public const byte ITEM_PLACEHOLDER      = 0x00;

        /// <summary>
        /// Type bytes come right after the length header. ASCII items carry bytes in the server
        /// locale (Latin-1 on a Unicode server), and UNICODE items carry UTF-16 little-endian text.
        /// </summary>
        public const byte ITEM_ASCII    = 0x1;
        public const byte ITEM_UNICODE  = 0x2;
        public const byte ITEM_XUNICODE = 0x3;

        /// <summary>
        /// Integer types hold little-endian two's-complement bytes with the high 0x00 (positive) or
        /// 0xFF (negative) bytes dropped, so 0 and -1 have no data bytes at all. The NUM types put
        /// a scale byte before such a mantissa, and DOUBLE holds eight little-endian IEEE bytes.
        /// </summary>
        public const byte ITEM_POSINT   = 0x4;
        public const byte ITEM_NEGINT   = 0x5;
        public const byte ITEM_POSNUM   = 0x6;
        public const byte ITEM_NEGNUM   = 0x7;
        public const byte ITEM_DOUBLE   = 0x8;

	    private const Int32 STREAM_BUF_SIZE = 32768;
        // reduces the amount of memcpy's
	    private const int CHUNKSIZE = 256;

        /// <summary>
        /// Calendar used by the parameterless GetDate and GetTimestamp overloads.
        /// </summary>
        private static System.Globalization.Calendar m_defaultCalendar = new System.Globalization.GregorianCalendar();
        /// <summary>
        /// Growth step for ensureBuffer. It must stay a power of two because ensureBuffer rounds
        /// with a bit mask, and it doubles after every growth, so each instance grows in ever
        /// larger steps.
        /// </summary>
        private int BUCKET_SIZE = 1024;

        /// <summary>
        /// Backing buffer; only the first m_iLength bytes are list data.
        /// </summary>
        private byte[] m_aData;
        private int m_iLength;
        /// <summary>
        /// Index of the item at the cursor, counted from 0; readers and most writers increment it
        /// once per item.
        /// </summary>
        private int m_iLastIndex;
        /// <summary>
        /// Byte offset of the cursor. Reads start here, and makeItem inserts new items here.
        /// </summary>
        private int m_iLastOffset;
        /// <summary>
        /// Set by eltLength to the data length of the current item, not counting the length header
        /// or the type byte.
        /// </summary>
        private int m_len;
        /// <summary>
        /// Set by eltLength to the offset of the current item's type byte; getters step past the
        /// type byte before reading the data.
        /// </summary>
        private int m_pos;

        /// <summary>
        /// Item index and byte offset where the row being indexed starts; resetRead uses them to
        /// move a partial row to the start of the buffer.
        /// </summary>
        private int currentRowIndex;
        private int currentRowOffset;
        /// <summary>
        /// Offsets built by indexRow for one row: entry 0 is the row start and entry k is the end
        /// of column k, which is also the start of column k+1. A -1 entry marks where indexing
        /// stopped for lack of data.
        /// </summary>
        private int[] rowIndex;
        /// <summary>
        /// Number of rows indexed since initRowIndex or resetRead; when it is 0, indexRow starts
        /// from the cursor or from a saved partial row.
        /// </summary>
        private int row;
        private int colCount;
        /// <summary>
        /// Set by eltLength when the current item is the undefined byte 1, or an ASCII item with no
        /// data (02 01).
        /// </summary>
        protected internal bool isNull;
        /// <summary>
        /// When set, the next resetRead(true) drops all buffered data instead of keeping the
        /// partial row, and then clears the flag.
        /// </summary>
        internal bool NewRow { get; set; }
        private static System.Text.Encoding unicodeEncoding = Encoding.Unicode;
        /// <summary>
        /// Used instead of serverLocale for ASCII items when the server is Unicode.
        /// </summary>
        private static readonly System.Text.Encoding latin1Encoding =
            System.Text.Encoding.GetEncoding("LATIN1");

        /// <summary>
        /// Starts with an empty buffer of CHUNKSIZE bytes and a new header; cnInfo stays null.
        /// </summary>
        internal SysList()
        {
            m_aData = new byte[CHUNKSIZE];
            m_iLength = 0;
            m_iLastIndex = 0;
            m_iLastOffset = 0;
            m_header = new MsgHeader();
        }

        internal SysList(ConnectionInformation connInfo)
            : this()
        {
            cnInfo = connInfo;
        }

        /// <summary>
        /// Wraps a received list. With copy set, the bytes go into a buffer of this list's own,
        /// sized by SetList; otherwise the caller's array becomes the buffer, so later writes
        /// change that array. This constructor does not call SysList(), so m_header stays null.
        /// </summary>
        internal SysList(bool copy, byte[] list, ConnectionInformation connInfo)
        {
            cnInfo = connInfo;
            if (copy)
                SetList(list, list.Length, 0);
            else
                SetList(list);
        }

        /// <summary>
        /// Peeks the type byte of the current item without moving the cursor. A lone 0x01 byte is
        /// reported as ITEM_UNDEF. For a 0x00 marker, the 16-bit or 24-bit wide header is skipped.
        /// </summary>
        protected internal virtual int ItemType
        {
            get
            {
                // Works on a local copy of the offset, so the cursor, m_pos and m_len are left
                // untouched.
                int iPos = m_iLastOffset;
                if (iPos == m_iLength)
                {
                    throw new NoMoreDataException();
                }

                if (m_aData[iPos] == ITEM_PLACEHOLDER)
                {
                    // For example, the header 00 2D 01 (length 301) puts the type byte at iPos+3.
                    if (m_aData[iPos + 1] == 0 && m_aData[iPos + 2] == 0)
                        iPos += 7;
                    else
                        iPos += 3;
                }
                else if (m_aData[iPos] == ITEM_ASCII)
                {
                    return ITEM_UNDEF;
                }
                else
                {
                    iPos++;
                }

                // A header that reaches the end of the data leaves no type byte to return.
                if (iPos >= m_iLength)
                {
                    throw new CacheException(new CacheError("Incorrect list format: " +
                        (iPos + 1) + " > " + m_iLength, "S1000"));
                }

                return m_aData[iPos] & 0xff;
            }
        }

        protected internal virtual int CurrentOffset
        {
            get
            {
                lock (this)
                {
                    return m_iLastOffset;
                }
            }
        }

        /// <summary>
        /// True once the cursor has passed every used byte; a list whose m_iLength is 0 is at its
        /// end from the start.
        /// </summary>
        protected internal virtual bool End
        {
            get
            {
                lock (this)
                {
                    return (m_iLength == m_iLastOffset);
                }
            }
        }


        /// <summary>
        /// Setting Length moves the end of the list data without touching the buffer or the cursor,
        /// so the value must not exceed m_aData.Length.
        /// </summary>
        protected internal virtual int Length
        {
            set
            {
                m_iLength=value;
            }
            get
            {
                return m_iLength;
            }
        }

        internal MsgHeader Header
        {
            get
            {
                return m_header;
            }
        }

        protected internal virtual byte[] Data
        {
            get
            {
                return ListUtil.copyByteArray(m_aData);
            }
        }


        /// <summary>
        /// Decodes the header of the item at the cursor and moves the cursor past the whole item,
        /// leaving m_pos on the type byte and m_len as the data length after it. Returns true for
        /// null. For example, bytes 04 01 41 42 give m_pos = offset+1, m_len = 2 and a cursor at
        /// offset+4. Every getter calls this first, so reading an item always consumes it.
        /// </summary>
        private bool eltLength()
        {
            lock (this)
            {
                bool result = false;
                // isNull is cleared first so that a true value left by the previous item never
                // carries over.
                isNull = false;
                m_pos = m_iLastOffset;
                if (m_aData[m_pos] == ITEM_PLACEHOLDER)
                {
                    if (m_aData[m_pos + 1] == 0 &&
                        m_aData[m_pos + 2] == 0)
                    {
                        if (m_pos + 7 > m_iLength)
                        {
                            throw new CacheException(new CacheError("Incorrect list format: " +
                                (m_pos + 7) + " > " + m_iLength, "S1000"));
                        }
                        // The stored 3-byte length counts the type byte as well as the data, so
                        // subtracting 1 gives the data length.
                        m_len = ((m_aData[m_pos + 3] & 0xff) |
                            ((m_aData[m_pos + 4] & 0xff) << 8) |
                            ((m_aData[m_pos + 5] & 0xff) << 16)) - 1;
                        m_pos += 7;
                    }
                    else
                    {
                        if (m_pos + 3 > m_iLength)
                        {
                            throw new CacheException(new CacheError("Incorrect list format: " +
                                (m_pos + 3) + " > " + m_iLength, "S1000"));
                        }
                        // The stored 2-byte length also counts the type byte, hence the minus 1.
                        m_len = ((m_aData[m_pos + 1] & 0xff) |
                            ((m_aData[m_pos + 2] & 0xff) << 8)) - 1;
                        m_pos += 3;
                    }
                }
                else if (m_aData[m_pos] == ITEM_ASCII)
                {
                    // An undefined item is the single byte 1, so only that byte is consumed, and
                    // m_pos is left on it.
                    m_iLastOffset++;
                    m_iLastIndex++;
                    m_len = 0;
                    isNull = true;
                    return true;
                }
                else
                {
                    if (m_pos >= m_iLength)
                    {
                        throw new CacheException(new CacheError("Incorrect list format: " +
                            m_pos + " >= " + m_iLength, "S1000"));
                    }
                    // The one-byte length counts itself and the type byte, hence the minus 2; for
                    // 04 01 41 42, m_len is 2.
                    m_len = (int)(m_aData[m_pos++] & 0xff) - 2;
                }
                // The last data byte sits at m_pos + m_len, so the item must end before m_iLength.
                if (m_pos + m_len >= m_iLength)
                {
                    throw new CacheException(new CacheError("Incorrect list format: " +
                        (m_pos + m_len + 1) + " > " + m_iLength, "S1000"));
                }
                m_iLastOffset = m_pos + m_len + 1;
                m_iLastIndex++;
                // An ASCII item with no data bytes (02 01, as SetNull writes) also reads as null.
                // An ASCII item holding a single 0 byte is the empty string instead.
                if (m_len == 0)
                    if (m_aData[m_pos] == 1)
                        isNull = true;
                result = isNull;
                return result;
            }
        }

        /// <summary>
        /// Grows the buffer to at least needed bytes plus a sixteenth, rounded up to BUCKET_SIZE,
        /// and copies the m_iLength used bytes across. For example, needed 300 with BUCKET_SIZE
        /// 1024 gives 300+18+1023 masked down to 1024, and BUCKET_SIZE becomes 2048 for the next
        /// growth. It always reallocates, so callers compare with m_aData.Length first.
        /// </summary>
        internal void ensureBuffer(int needed)
        {
            lock (this)
            {
        	// Addition binds tighter than &, so the whole sum is masked to a multiple of
        	// BUCKET_SIZE; together with the +BUCKET_SIZE-1 term, this rounds up.
        	needed = needed + (needed >> 4) + BUCKET_SIZE - 1 & ~(BUCKET_SIZE - 1);
                BUCKET_SIZE *= 2;
                byte[] buf = new byte[needed];
                ListUtil.copyByteArray(m_aData, 0, buf, 0, m_iLength);
                m_aData = buf;
            }
        }

        /// <summary>
        /// Writes the length header at off for an item whose type byte plus data take len bytes,
        /// and returns the offset where the caller writes the type byte. If off is before
        /// m_iLength, the bytes from off onward are shifted right, so the item is inserted rather
        /// than written over them. Callers pass m_iLastOffset, which is then moved past the new
        /// item, and the item count is incremented.
        /// </summary>
        private int makeItem(int off, int len)
        {
            lock (this)
            {
                // Short form: the length byte counts itself, so len up to 254 stores at most 255.
                // For example, a type byte plus 2 data bytes (len 3) stores 04 and returns off+1.
                if (len < 255)
                {
                    len++;
                    if (m_iLength + len > m_aData.Length)
                    {
                        ensureBuffer(m_iLength + len);
                    }
                    if (m_iLength != off)
                    {
                        ListUtil.copyByteArray(m_aData, off, m_aData, off + len, m_iLength - off);
                    }
                    m_iLength += len;
                    m_aData[off] = (byte)len;
                    m_iLastIndex++;
                    m_iLastOffset += len;
                    return off + 1; // future offset

                }
                else if (len <= 0xffff)
                {
                    // Medium form: the marker 00, then len in 2 little-endian bytes that do not
                    // count the 3 header bytes. Because len is at least 255 here, those two bytes
                    // are never both zero, which keeps this form apart from the long one.
                    if (m_iLength + len + 3 > m_aData.Length)
                    {
                        ensureBuffer(m_iLength + len + 3);
                    }
                    if (m_iLength != off)
                    {
                        ListUtil.copyByteArray(m_aData, off, m_aData, off + len + 3, m_iLength - off);
                    }
                    m_iLength += len + 3;
                    m_aData[off] = ITEM_PLACEHOLDER;
                    m_aData[off + 1] = (byte)len;
                    m_aData[off + 2] = (byte)(len >> 8);
                    m_iLastIndex++;
                    m_iLastOffset += len + 3;
                    return off + 3;
                }
                else
                {
                    // Long form: 00 00 00, len in 3 little-endian bytes, and a zero pad byte,
                    // making 7 header bytes in all.
                    if (m_iLength + len + 7 > m_aData.Length)
                    {
                        ensureBuffer(m_iLength + len + 7);
                    }
                    if (m_iLength != off)
                    {
                        ListUtil.copyByteArray(m_aData, off, m_aData, off + len + 7, m_iLength - off);
                    }
                    m_iLength += len + 7;
                    m_aData[off] = ITEM_PLACEHOLDER;
                    m_aData[off + 1] = 0;
                    m_aData[off + 2] = 0;
                    m_aData[off + 3] = (byte)len;
                    m_aData[off + 4] = (byte)(len >> 8);
                    m_aData[off + 5] = (byte)(len >> 16);
                    m_aData[off + 6] = 0;
                    m_iLastIndex++;
                    m_iLastOffset += len + 7;
                    return off + 7;
                }
            }
        }

        /// <summary>
        /// Decodes the current ASCII item's data (m_pos and m_len, after the type byte has been
        /// skipped) with the server locale, or with Latin-1 on a Unicode server.
        /// </summary>
        private string grabAscii()
        {
            string sw1 = cnInfo.isUnicodeServer == false ? cnInfo.serverLocale.GetString(m_aData, m_pos, m_len) : latin1Encoding.GetString(m_aData, m_pos, m_len);
            return sw1;
        }

        private string grabAscii(int offset, int len)
        {
            string sw1 = cnInfo.isUnicodeServer == false ? cnInfo.serverLocale.GetString(m_aData, offset, len) : latin1Encoding.GetString(m_aData, offset, len);
            return sw1;
        }

        /// <summary>
        /// UNICODE data is UTF-16 little-endian, two bytes per char, so m_len is twice the char
        /// count.
        /// </summary>
        private string grabUnicode()
        {
            return unicodeEncoding.GetString(m_aData, m_pos, m_len);
        }

        private string grabUnicode(int offset, int len)
        {
            return unicodeEncoding.GetString(m_aData, offset, len);
        }

        /// <summary>
        /// Appends an ASCII item: type 1 followed by the encoded bytes. With a single-byte
        /// encoding, "AB" gives 04 01 41 42.
        /// </summary>
        private void stuffAscii(string s)
        {
            int off = m_iLastOffset;
            byte[] bb;
            try
            {
                bb = cnInfo.isUnicodeServer == false ? cnInfo.serverLocale.GetBytes(s) : latin1Encoding.GetBytes(s);
            }
            catch ( IOException )
            {
                bb = latin1Encoding.GetBytes(s);
            };

            int len = bb.Length;
            off = makeItem(off, len + 1);
            m_aData[off] = ITEM_ASCII;
            ListUtil.copyByteArray(bb, 0, m_aData, off + 1, len);
        }

        /// <summary>
        /// Nests another list as a single item: type byte 1 followed by all of lst's used bytes,
        /// headers included.
        /// </summary>
        private void stuffList(SysList lst)
        {
            int off = m_iLastOffset;
            int len = lst.m_iLength;
            off = makeItem(off, len + 1);
            m_aData[off] = 1;
            ListUtil.copyByteArray(lst.m_aData, 0, m_aData, off + 1, len);
        }

        /// <summary>
        /// Writes raw bytes as an ASCII item without re-encoding them. An empty array gives 02 01,
        /// which readers take as null.
        /// </summary>
        protected internal virtual SysList SetValue(byte[] b)
        {
            lock (this)
            {
                int off = m_iLastOffset;
                int len = b.Length;

                off = makeItem(off, len + 1);
                m_aData[off] = ITEM_ASCII;
                ListUtil.copyByteArray(b, 0, m_aData, off + 1, len);

                return (this);
            }
        }

        /// <summary>
        /// Writes a UNICODE item by storing each char as its low byte then its high byte; "A" gives
        /// 04 02 41 00.
        /// </summary>
        private void stuffUnicode(string s)
        {
            int off = m_iLastOffset;
            int len = s.Length;
            off = makeItem(off, len * 2 + 1);
            //set Type of Value
            m_aData[off++] = ITEM_UNICODE;
            char c;
            for (int i = 0; i < len; ++i)
            {
                c = s[i];
                m_aData[off] = (byte)c;
                m_aData[off + 1] = (byte)(c >> 8);
                off += 2;
            }
        }

        /// <summary>
        /// Same as stuffUnicode, but writes at most l chars, so a longer string is cut to the
        /// parameter's size.
        /// </summary>
        private void stuffUnicode(string s, int l)
        {
            int off = m_iLastOffset;
            if (l > s.Length)
            {
                l = s.Length;
            }
            off = makeItem(off, l * 2 + 1);
            //set Type of Value
            m_aData[off++] = ITEM_UNICODE;
            char c;
            for (int i = 0; i < l; ++i)
            {
                c = s[i];
                m_aData[off] = (byte)c;
                m_aData[off + 1] = (byte)(c >> 8);
                off += 2;
            }
        }

        /// <summary>
        /// Cuts the encoded bytes, not the chars, to l, and always encodes with serverLocale.
        /// </summary>
        private void stuffAscii(string s, int l)
        {
            int off = m_iLastOffset;
            byte[] bb;
            try
            {
                bb = cnInfo.serverLocale.GetBytes(s);
            }
            catch ( IOException )
            {
                bb = Encoding.GetEncoding("ASCI").GetBytes(s);
            };

            if (l > bb.Length)
            {
                l = bb.Length;
            }
            off = makeItem(off, l + 1);
            m_aData[off] = ITEM_ASCII;
            ListUtil.copyByteArray(bb, 0, m_aData, off + 1, l);
        }
        #region Stuffing numbers
        /// <summary>
        /// Writes a negative int with the fewest two's-complement bytes, dropping high bytes that
        /// are all 0xFF. For example, -2 takes the 2-byte branch and writes 03 05 FE, while -1
        /// writes only 02 05.
        /// </summary>
        private void stuffNegInt(int intValue)
        {
            int off = m_iLastOffset;
            if (intValue < -(1 << 16))
            {
                if (intValue < -(1 << 24))
                {
                    off = makeItem(off, 5);
                    m_aData[off + 4] = (byte)(intValue >> 24);
                }
                else
                {
                    off = makeItem(off, 4);
                }
                m_aData[off + 3] = (byte)(intValue >> 16);
                m_aData[off + 2] = (byte)(intValue >> 8);
                m_aData[off + 1] = (byte)(intValue);
            }
            else if (intValue < -(1 << 8))
            {
                off = makeItem(off, 3);
                m_aData[off + 2] = (byte)(intValue >> 8);
                m_aData[off + 1] = (byte)(intValue);
            }
            else if (intValue != -1)
            {
                off = makeItem(off, 2);
                m_aData[off + 1] = (byte)intValue;
            }
            else
            {
                off = makeItem(off, 1);
            }
            m_aData[off] = ITEM_NEGINT;
        }

        /// <summary>
        /// Writes a non-negative int with the fewest little-endian bytes. For example, 300 is above
        /// 255, so it needs 2 data bytes: 04 04 2C 01. Zero writes only 02 04.
        /// </summary>
        private void stuffPosInt(int intValue)
        {
            int off = m_iLastOffset;
            if (intValue > (1 << 16) - 1)
            {
                if (intValue > (1 << 24) - 1)
                {
                    off = makeItem(off, 5);
                    m_aData[off + 4] = (byte)(intValue >> 24);
                }
                else
                {
                    off = makeItem(off, 4);
                }
                m_aData[off + 3] = (byte)(intValue >> 16);
                m_aData[off + 2] = (byte)(intValue >> 8);
                m_aData[off + 1] = (byte)intValue;
            }
            else if (intValue > (1 << 8) - 1)
            {
                off = makeItem(off, 3);
                m_aData[off + 2] = (byte)(intValue >> 8);
                m_aData[off + 1] = (byte)intValue;
            }
            else if (intValue != 0)
            {
                off = makeItem(off, 2);
                m_aData[off + 1] = (byte)intValue;
            }
            else
            {
                off = makeItem(off, 1);
            }
            m_aData[off] = ITEM_POSINT;
        }

        /// <summary>
        /// Counts the data bytes needed (0 to 8) by comparing with successive powers of 256, then
        /// the switch writes from the highest byte down. For example, 2^32 exceeds 2^32-1 but not
        /// 2^40-1, so it takes 5 bytes: 00 00 00 00 01.
        /// </summary>
        private void stuffPosLong(long longValue)
        {
            int off = m_iLastOffset;
            int bytes = longValue > (1L << 32) - 1 ?
                    longValue > (1L << 48) - 1 ?
                        longValue > (1L << 56) - 1 ? 8 : 7
                    : longValue > (1L << 40) - 1 ? 6 : 5
                :
                    longValue > (1 << 16) - 1 ?
                        longValue > (1 << 24) - 1 ? 4 : 3
                    : longValue > (1 << 8) - 1 ? 2
                        : longValue > 0 ? 1 : 0;

            off = makeItem(off, bytes + 1);
            // Each case writes one byte and jumps to the next lower case, so bytes is the number
            // of low-order bytes stored.
            switch (bytes)
            {
            case 8:
                m_aData[off + 8] = (byte)(longValue >> 56);
                goto case 7;
            case 7:
                m_aData[off + 7] = (byte)(longValue >> 48);
                goto case 6;
            case 6:
                m_aData[off + 6] = (byte)(longValue >> 40);
                goto case 5;
            case 5:
                m_aData[off + 5] = (byte)(longValue >> 32);
                goto case 4;
            case 4:
                m_aData[off + 4] = (byte)(longValue >> 24);
                goto case 3;
            case 3:
                m_aData[off + 3] = (byte)(longValue >> 16);
                goto case 2;
            case 2:
                m_aData[off + 2] = (byte)(longValue >> 8);
                goto case 1;
            case 1:
                m_aData[off + 1] = (byte)longValue;
                goto default;
            default:
                break;
            }

            m_aData[off] = ITEM_POSINT;
        }

        /// <summary>
        /// Same layout as stuffPosLong, for negatives, comparing with the complement of each mask;
        /// -1 gets no data bytes and -2 gets one (FE).
        /// </summary>
        private void stuffNegLong(long longValue)
        {
            int off = m_iLastOffset;
            int bytes = longValue < ~((1L << 32) - 1) ?
                    longValue < ~((1L << 48) - 1) ?
                        longValue < ~((1L << 56) - 1) ? 8 : 7
                    : longValue < ~((1L << 40) - 1) ? 6 : 5
                :
                    longValue < ~((1 << 16) - 1) ?
                        longValue < ~((1 << 20) - 1) ? 4 : 3
                    : longValue < ~((1 << 8) - 1) ? 2
                        : longValue < ~((1 << 0) - 1) ? 1 : 0;

            off = makeItem(off, bytes + 1);
            switch (bytes)
            {
                case 8:
                    m_aData[off + 8] = (byte)(longValue >> 56);
                    goto case 7;
                case 7:
                    m_aData[off + 7] = (byte)(longValue >> 48);
                    goto case 6;
                case 6:
                    m_aData[off + 6] = (byte)(longValue >> 40);
                    goto case 5;
                case 5:
                    m_aData[off + 5] = (byte)(longValue >> 32);
                    goto case 4;
                case 4:
                    m_aData[off + 4] = (byte)(longValue >> 24);
                    goto case 3;
                case 3:
                    m_aData[off + 3] = (byte)(longValue >> 16);
                    goto case 2;
                case 2:
                    m_aData[off + 2] = (byte)(longValue >> 8);
                    goto case 1;
                case 1:
                    m_aData[off + 1] = (byte)(longValue);
                    goto default;
                default:
                    break;
            }

            m_aData[off] = ITEM_NEGINT;
        }

        /// <summary>
        /// Writes type 8 and the double's 8 bytes in little-endian order, reversing them on
        /// big-endian hosts. It is called only when protocolVersion is above 38.
        /// </summary>
        private void stuffDouble(double dbl)
        {
            int off = makeItem(m_iLastOffset, 9);
            byte[] dbytes = BitConverter.GetBytes(dbl);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(dbytes, 0, 8);
            ListUtil.copyByteArray(dbytes, 0, m_aData, off + 1, 8);
            m_aData[off] = ITEM_DOUBLE;
        }
        #endregion Stuffing numbers
        /// <summary>
        /// A zero value is written as the null item 02 01.
        /// </summary>
        protected internal virtual SysList SetValue(Decimal decimalValue)
        {
            lock (this)
            {
                if (decimalValue == 0)
                {
                    SetNull();
                    return (this);
                }

                return (this);
            }
        }

        /// <summary>
        /// For protocol 10 and below, the text is sent as one ordinary string item. Otherwise it is
        /// a POSINT chunk count followed by that many string items: UNICODE items of up to 15952
        /// chars on a Unicode server, or ASCII items of up to 31904 chars otherwise.
        /// </summary>
        protected internal virtual void SetSQLText(string text)
        {
            lock (this)
            {
                if (cnInfo.protocolVersion <= 10)
                {
                    SetValue(text);
                    return;
                }

                int reallen = text.Length;
                // We still need to stuff a null, if it's zero
                if (reallen == 0)
                {
                    // An empty text still sends a count of 1 and one ASCII item holding a single 0
                    // byte, which is the empty-string form.
                    char[] c = { '\0' };
                    stuffPosInt(1);
                    stuffAscii(new string(c));
                    return;
                }

                int i = 0;
                int e = 0;
                 // 15952 chars of UTF-16 take 31904 bytes.
                 int size = cnInfo.isUnicodeServer ? 15952 : 31904; 

                // Ceiling division: 40000 chars with size 31904 leave a remainder, so num is 2 and
                // the chunks hold 31904 and 8096 chars.
                int num = reallen / size;
                if ((reallen % size) != 0)
                    num = (reallen / size) + 1;
                else
                    num = reallen / size;

                stuffPosInt(num);
                if (cnInfo.isUnicodeServer)
                {
                    // Each pass takes up to size chars starting at i, the last one shorter, so i
                    // ends at reallen.
                    for (int j = 1; j <= num; ++j)
                    {
                        e = i + size;
                        if (e > reallen)
                            e = reallen;
                        stuffUnicode(text.Substring(i, e - i));
                        i = e;
                    }
                }
                else
                {
                    for (int j = 1; j <= num; ++j)
                    {
                        e = i + size;
                        if (e > reallen)
                            e = reallen;
                        stuffAscii(text.Substring(i, e - i));
                        i = e;
                    }
                }
            }
        }

        /// <summary>
        /// Copies length bytes of list, starting at offset, into this buffer and rewinds the
        /// cursor. A missing buffer is allocated rounded up to a multiple of CHUNKSIZE (300 bytes
        /// become 512), and a buffer that is too short is grown by ensureBuffer.
        /// </summary>
        private void SetList(byte[] list, int length, int offset)
        {
            if (m_aData == null)
            {
                m_aData = new byte[(length + CHUNKSIZE - 1) & ~(CHUNKSIZE - 1)];
            }
            else if (length > m_aData.Length)
            {
                ensureBuffer(length);
            }
            ListUtil.copyByteArray(list, offset, m_aData, 0, length);
            m_iLength=length;
            m_iLastIndex=0;
            m_iLastOffset=0;
        }

        /// <summary>
        /// Adopts the caller's array as the buffer without copying it, then rewinds; every byte of
        /// the array counts as list data.
        /// </summary>
        private void SetList(byte[] list)
        {
            lock (this)
            {
                m_aData = list;
                m_iLength = list.Length;
                m_iLastIndex = 0;
                m_iLastOffset = 0;
            }
        }

        /// <summary>
        /// Appends the null item 02 01 (length 2, ASCII type, no data), which eltLength reports as
        /// null. It writes at m_iLastOffset without shifting anything, so the cursor must be at the
        /// end.
        /// </summary>
        protected internal virtual void SetNull()
        {
            lock (this)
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
        /// Reads the current item as the named CLR type. Returns null both for a null item and for
        /// a type name not listed. The getters return 0 or false for null, so the isNull flag set
        /// by eltLength is what tells a real zero from a null.
        /// </summary>
        protected internal object GetParameter(String type)
        {
            switch (type)
            {
                case "System.String":
                    // GetString already returns null for a null item.
                    return this.GetString();
                case "System.Int32":
                    Int32 iValue = this.GetInt();
                    return this.isNull ? null : iValue as Object;
                case "System.Int64":
                    Int64 lValue = this.GetLong();
                    return this.isNull ? null : lValue as Object;
                case "System.Int16":
                    Int16 shValue = this.GetShort();
                    return this.isNull ? null : shValue as Object;
                case "System.Double":
                    Double dblValue = this.GetDouble();
                    return this.isNull ? null : dblValue as Object;
                case "System.Single":
                    Single sValue = this.GetFloat();
                    return this.isNull ? null : sValue as Object;
                case "System.Boolean":
                    Boolean bValue = this.GetBoolean();
                    return this.isNull ? null : bValue as Object;
                default:
                    return null;
            }
            
        }
        #region SetParameter
        /// <summary>
        /// Appends one item for a CLR value, chosen by runtime type in the order tested below; an
        /// unmatched type throws S1003. Null and DBNull become the null item, and an empty string
        /// becomes an ASCII item with a single 0 byte, so it stays distinct from null.
        /// </summary>
        protected internal virtual void SetParameter(object objValue)
        {
            lock (this)
            {
                if (objValue == null || objValue.Equals(DBNull.Value))
                
                {
                    SetNull();
                    return;
                }
                if (objValue is string)
                {
                    if (((string)objValue).Length == 0)
                    {
                        char[] c = {'\0'};
                        stuffAscii(new string(c));
                        return;
                    }
                    else if (cnInfo.isUnicodeServer)
                        stuffUnicode((string)objValue);
                    else
                        stuffAscii((string)objValue);
                    return;
                }
                if (objValue is int)
                {
                    if ((int)objValue < 0)
                        stuffNegInt((int)objValue);
                    else
                        stuffPosInt((int)objValue);
                    return;
                }

                // Protocols above 38 take the native 8-byte double; older ones get
                // invariant-culture text such as 1.5.
                if (objValue is double)
                {
                    if (cnInfo.protocolVersion > 38)
                        stuffDouble((double)objValue);
                    else
                        stuffAscii(Convert.ToString((double)objValue, NumberFormatInfo.InvariantInfo));
                    return;
                }
                // float and Decimal are sent as invariant-culture text, so the decimal point is
                // '.' in every culture.
                if (objValue is float)
                {
                    stuffAscii(Convert.ToString((float)objValue, NumberFormatInfo.InvariantInfo));
                    return;
                }
                if (objValue is Decimal)
                {
                    stuffAscii(Convert.ToString((Decimal)objValue, NumberFormatInfo.InvariantInfo));
                    return;
                }
                // bool becomes the integer 1 or 0.
                if (objValue is bool)
                {
                    SetValue((bool)objValue);
                    return;
                }

                if (objValue is DateTime)
                {
                    SetTimestamp((DateTime)objValue);
                    return;
                }
                // Sent as HH:mm:ss text built from the Hours, Minutes and Seconds components, each
                // padded to two digits; days and fractions of a second are not included.
                if (objValue is TimeSpan)
                {
                    TimeSpan s = (TimeSpan)objValue;
                    stuffAscii(s.Hours.ToString("00") + ":" +
                        s.Minutes.ToString("00") + ":" + s.Seconds.ToString("00"));
                    return;
                }
                if (objValue is byte[])
                {
                    SetValue((byte[])objValue);
                    return;
                }
                if (objValue is long)
                {
                    if ((long)objValue < 0)
                        stuffNegLong((long)objValue);
                    else
                        stuffPosLong((long)objValue);
                    return;
                }
                if (objValue is decimal)
                {
                    SetValue((decimal)objValue);
                    return;
                }
                // A byte goes through SetValue(int) and so becomes a POSINT item.
                if (objValue is byte)
                {
                    SetValue(Convert.ToInt32(objValue));
                    return;
                }
                if (objValue is short)
                {
                    if ((short)objValue < 0)
                        stuffNegInt((short)objValue);
                    else
                        stuffPosInt((short)objValue);
                    return;
                }
                if (objValue is char)
                {
                    SetValue(objValue.ToString());
                    return;
                }

                // A nested list becomes one item through stuffList.
                if (objValue is SysList)
                {
                    SetValue((SysList)objValue);
                    return;
                }
                // A Guid is sent as its ToString text.
                if (objValue is Guid)
                {
                    SetValue(objValue.ToString());
                    return;
                }
                throw new CacheException(new CacheError("Type out of range: " + objValue.GetType().FullName,
                    "S1003"));
            }
        }

        /// <summary>
        /// A null Value becomes the single undefined byte 1, unlike SetParameter, which writes the
        /// null item 02 01 for it. DBNull and all other values go through SetParameter.
        /// </summary>
        protected internal virtual void SetStoredProcedureParameter(CacheParameter cp)
        {
	        lock (this)
	        {
                if (cp.Value == null)
                {
                    SetUndefined();
                    return;
                }
            }
            this.SetParameter(cp);
        }

        /// <summary>
        /// Converts cp.Value according to cp.DbType before writing, and falls back to
        /// SetParameter(object) for types not listed. Null, DBNull and empty strings are handled
        /// before the switch, so the cases below see a non-null value that is not an empty string.
        /// </summary>
        protected internal virtual void SetParameter(CacheParameter cp)
        {
	        lock (this)
	        {
                if (cp.Value == null || cp.Value.Equals(DBNull.Value))
                {
                    SetNull();
                    return;
                }
                if (cp.Value is string)
                {
                    if (((String)cp.Value).Length == 0)
                    {
                        char[] c = { '\0' };
                        stuffAscii(new string(c));
                        return;
                    }
                }

                switch (cp.DbType)
                {
                    // Strings are parsed with DateTime.Parse in the current culture and sent as
                    // yyyy-MM-dd text; values of other types go through SetParameter(object).
                    case DbType.Date:
                        if (cp.Value is string)
                        {
                            if (((string)cp.Value) == "")
                            {
                                SetNull();
                                return;
                            }
                            SetDate(DateTime.Parse((string)cp.Value));
                        }
                        else if (cp.Value is DateTime)
                            SetDate((DateTime)cp.Value);
                        else
                            SetParameter(cp.Value);
                        break;

                    // Same pattern as Date, but the full timestamp text is sent.
                    case DbType.DateTime:
                        if (cp.Value is string)
                        {
                            if (((string)cp.Value) == "")
                            {
                                SetNull();
                                return;
                            }
                            SetTimestamp(DateTime.Parse((string)cp.Value));
                        }
                        else if (cp.Value is DateTime)
                            SetTimestamp((DateTime)cp.Value);
                        else
                            SetParameter(cp.Value);

                        break;

                    case DbType.Time:
                        if (cp.Value is string)
                        {
                            if (((string)cp.Value) == "")
                            {
                                SetNull();
                                return;
                            }
                            SetTime(DateTime.Parse((string)cp.Value));
                        }
                        else if (cp.Value is DateTime)
                            SetTime((DateTime)cp.Value);
                        else
                            SetParameter(cp.Value);
                        break;

                    // A string too large for Int32, such as "3000000000", is sent unchanged as a
                    // string; other overflows are rethrown.
                    case DbType.Int32:
                        try
                        {
                            SetParameter((Int32)Convert.ToInt32(cp.Value));
                        }
                        catch (OverflowException)
                        {
                            if (cp.Value is string) SetParameter((string)cp.Value);
                            else throw;
                        }
                        break;

                    // Convert.ToByte throws for values outside 0 to 255 before anything is
                    // written.
                    case DbType.Byte:
                        SetParameter((byte)Convert.ToByte(cp.Value));
                        break;

                    case DbType.Int16:
                        SetParameter((Int16)Convert.ToInt16(cp.Value));
                        break;

                    case DbType.Int64:
                        SetParameter((Int64)Convert.ToInt64(cp.Value));
                        break;

                    case DbType.Double:
                        SetParameter(Convert.ToDouble(cp.Value,
                            NumberFormatInfo.InvariantInfo));
                        break;

                    // A string that fails invariant parsing, such as "$1,234.50" in a culture
                    // using that symbol, is retried with NumberStyles.Any in the current culture.
                    case DbType.Decimal:
                        try
                        {
                            SetParameter(Convert.ToDecimal(cp.Value,
                                NumberFormatInfo.InvariantInfo));
                        }
                        catch (System.FormatException)
                        {
                            if (cp.Value is string) SetParameter(Decimal.Parse((string)cp.Value, System.Globalization.NumberStyles.Any));
                            else SetParameter((Decimal)Convert.ToDecimal(cp.Value, NumberFormatInfo.InvariantInfo));
                        }
                        break;

                    case DbType.Boolean:
                        SetParameter((bool)Convert.ToBoolean(cp.Value));
                        break;

                    // With a size set by the user, the string is cut to cp.size chars on a Unicode
                    // server, or to cp.size encoded bytes otherwise; without one, it is sent
                    // whole.
                    case DbType.String:
			            if(cp._userSpecifiedSize && cp.Value is string)
			            {
				            if(((string)cp.Value).Length == 0)
				            {
					            char[] c = {'\0'};
					            stuffAscii(new string(c));
					            return;
				            }

                            if (cnInfo.isUnicodeServer)
                                stuffUnicode((string)cp.Value, cp.size);
                            else
                                stuffAscii((string)cp.Value, cp.size);

                            return;
			            }
			            SetParameter(cp.Value);
			            break;

                    // An empty byte array is sent as the single-0-byte ASCII item. Written through
                    // SetValue(byte[]), it would become 02 01, which reads as null.
                    case DbType.Binary:
                        if (cp.Value is Byte[])
                        {
                            if (((byte[])cp.Value).Length == 0)
                            {
                                char[] c = { '\0' };
                                stuffAscii(new string(c));
                                return;
                            }
                        }
                        else if ((cp.Value is string) && ((string)cp.Value).Length == 0)
                        {
                            char[] c = { '\0' };
                            stuffAscii(new string(c));
                            return;
                        }
                        SetParameter(cp.Value);
                        break;
                    // For a Cache Double column, a float goes through its string form, so 0.1f is
                    // sent as 0.1 rather than as its widened value 0.100000001490116.
                    case DbType.Single:
                        if (cp.CacheDbType == CacheDbType.Double)
                        {
                            if (cp.Value is float)
                            {
                                SetParameter(Convert.ToDouble(cp.Value.ToString()));
                            }
                            else
                            {
                                SetParameter(Convert.ToDouble(cp.Value,
                                   NumberFormatInfo.InvariantInfo));
                            }
                        }
                        else
                        {
                            SetParameter(cp.Value);
                        }
                        break;

                    default:
                        SetParameter(cp.Value);
                        break;
                }
            }
        }
        #endregion

        /// <summary>
        /// A null array becomes the null item; any other array is sent as raw bytes in an ASCII
        /// item.
        /// </summary>
        protected internal virtual void SetByte(byte[] byteArrayValue)
        {
            lock (this)
            {
                if (byteArrayValue == null)
                {
                    SetNull();
                }
                else
                    SetValue(byteArrayValue);
            }
        }

        protected internal virtual void SetString(string stringValue)
        {
            lock (this)
            {
                SetValue(stringValue);
            }
        }

        /// <summary>
        /// Sends only the date part, as yyyy-MM-dd text; the time of day is not sent.
        /// </summary>
        protected internal virtual void SetDate(DateTime dt)
        {
            lock (this)
            {
                if ((object)dt == null)
                {
                    SetNull();
                    return;
                }
                stuffAscii(dt.ToString("yyyy-MM-dd"));
            }
        }

        /// <summary>
        /// Sends the time of day as HH:mm:ss text; the date and fractions of a second are not sent.
        /// </summary>
        protected internal virtual void SetTime(DateTime dt)
        {
            lock (this)
            {
                if ((Object)dt == null)
                {
                    SetNull();
                    return;
                }
                stuffAscii(dt.ToString("HH:mm:ss"));
            }
        }

        /// <summary>
        /// Sends yyyy-MM-dd HH:mm:ss, adding seven fraction digits only when Millisecond is not
        /// zero, so 250 ms gives .2500000.
        /// </summary>
        protected internal virtual void SetTimestamp(DateTime dt)
        {
            lock (this)
            {
                if ((object)dt == null)
                {
                    SetNull();
                    return;
                }
                if (dt.Millisecond == 0)
                    stuffAscii(dt.ToString("yyyy-MM-dd HH:mm:ss"));
                else
                    stuffAscii(dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
            }
        }

        /// <summary>
        /// Returns the current item's data bytes after the type byte, whatever the type. A null
        /// item gives null, and the single-0-byte empty form gives an empty array.
        /// </summary>
        protected internal virtual byte[] GetByte()
        {
            lock (this)
            {
                if (eltLength())
                    return null;
                else if (m_len == 1 && m_aData[m_pos + 1] == 0)
                    return new byte[0];
                else
                {
                    byte[] ret = new byte[m_len];
                    ListUtil.copyByteArray(m_aData, m_pos + 1, ret, 0, m_len);
                    return ret;
                }
            }
        }

        /// <summary>
        /// Moves to item pos first, so the length returned is that of item pos, and the cursor ends
        /// up after it.
        /// </summary>
        protected internal int GetItemLen(int pos)
        {
            lock (this)
            {
                SetReadPosition(pos);
                return GetItemLen();
            }
        }

        /// <summary>
        /// Returns the data length after the type byte, or 0 for null and for the empty form; the
        /// item is consumed.
        /// </summary>
        protected internal int GetItemLen()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;
                else if (m_len == 1 && m_aData[m_pos + 1] == 0)
                    return 0;
                else
                    return m_len;
            }
        }

        protected internal Boolean GetNull(int pos)
        {
            lock (this)
            {
                SetReadPosition(pos);
                return GetNull();
            }
        }

        /// <summary>
        /// Consumes the current item, so reading it again needs SetReadPosition.
        /// </summary>
        protected internal Boolean GetNull()
        {
            lock (this)
            {
                eltLength();
                return isNull;
            }
        }

        /// <summary>
        /// Reads the current item as text, like GetString(). When the parameter has a user-set size
        /// smaller than the data, ASCII data is cut to that many bytes and UNICODE data to that
        /// many chars.
        /// </summary>
        protected internal virtual string GetString(CacheParameter parm)
        {
            lock (this)
            {
                if (eltLength())
                {
                    return null;
                }

                // m_pos++ skips the type byte, so every case starts with m_pos on the first data
                // byte.
                switch (this.m_aData[this.m_pos++])
                {
                    case ITEM_ASCII:
                        // A single 0 data byte is the empty-string form written for "".
                        if (m_len == 1 && m_aData[m_pos] == 0)
                            return string.Empty;

                        if (parm._userSpecifiedSize && parm.Size < m_len)
                        {
                            return grabAscii(m_pos, parm.Size);
                        }
                                return grabAscii();

                    case ITEM_UNICODE:
                        // Without a user-set size, and when Size exceeds the data, the whole
                        // string is returned. Size counts chars of 2 bytes each.
                        if (!parm._userSpecifiedSize || parm.Size * 2 > m_len)
                            return grabUnicode();
                        return grabUnicode(m_pos, parm.Size * 2);

                    // Since bytes are unsigned, the <= 0 test holds only for a 0 top byte. So
                    // 8-byte values with a zero top byte, and all longer ones, go through
                    // grabBigInteger, and the rest through grabPosLong.
                    case ITEM_POSINT:
                        if (m_len >= 8 &&
                            (m_len != 8 ||
                            (m_aData[m_pos + 7]) <= 0))
                            return grabBigInteger(m_pos, m_len, false).ToString();
                        return ListUtil.lngstr(grabPosLong(m_pos, m_len));

                    // A byte is never below 0, so once m_len >= 8 the second test always holds,
                    // and every negative of 8 or more bytes is read by grabBigInteger.
                    case ITEM_NEGINT:
                        if (m_len >= 8 && (m_len != 8 || (m_aData[m_pos + 7]) >= 0))
                            return grabBigInteger(m_pos, m_len, true).ToString();
                        else
                            return ListUtil.lngstr(grabNegLong(m_pos, m_len));

                    // The first data byte is the scale and the rest is the mantissa; with 9 or
                    // more bytes in all, the same large-value rule as POSINT applies.
                    case ITEM_POSNUM: // Scaled Positive Number
                        if (m_len >= 9 &&
                            (m_len != 9 || m_aData[m_pos + 8] <= 0))
                            return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, false));
                        return ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM: // Scaled Negative Number
                        if (m_len >= 9 && (m_len != 9 || m_aData[m_pos + 8] >= 0))
                            return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, true));
                        return ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    // Formatted with double.ToString in the current culture.
                    case ITEM_DOUBLE:
                        return grabDouble(m_pos, m_len).ToString();

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1003"));
                }
            }
        }

        #region Numeric Getters
        /// <summary>
        /// Reads the item as a decimal rounded to the scale given by desc.
        /// </summary>
        protected internal virtual decimal GetBigDecimal(Descriptor desc)
        {
            lock (this)
            {
                return GetBigDecimalScale(desc.scale);
            }
        }

        /// <summary>
        /// Reads the current item as text whatever its type: strings are decoded, integers and
        /// scaled numbers are formatted through ListUtil, and doubles use ToString. A null item
        /// gives null, and an unknown type byte throws S1003.
        /// </summary>
        protected internal virtual string GetString()
        {
            lock (this)
            {
                if (eltLength())
                    return null;

                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        if (m_len == 1 && m_aData[m_pos] == 0)
                            return string.Empty;
                        return grabAscii();

                    case ITEM_UNICODE:
                        return grabUnicode();

                    case ITEM_POSINT:
                        if (m_len >= 8 &&
                            (m_len != 8 ||
                            (m_aData[m_pos + 7]) <= 0))
                            return grabBigInteger(m_pos, m_len, false).ToString();
                        return ListUtil.lngstr(grabPosLong(m_pos, m_len));

                    case ITEM_NEGINT:
                        if (m_len >= 8 && (m_len != 8 || (m_aData[m_pos + 7]) >= 0))
                            return grabBigInteger(m_pos, m_len, true).ToString();
                        else
                            return ListUtil.lngstr(grabNegLong(m_pos, m_len));

                    case ITEM_POSNUM: // Scaled Positive Number
                        if (m_len >= 9 &&
                            (m_len != 9 || m_aData[m_pos + 8] <= 0))
                            return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, false));
                        return ListUtil.dblstr(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM: // Scaled Negative Number
                        if (m_len >= 9 && (m_len != 9 || m_aData[m_pos + 8] >= 0))
                            return ListUtil.scaledDecimaltoString(m_aData[m_pos], grabBigInteger(m_pos + 1, m_len - 1, true));
                        return ListUtil.dblstr(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    case ITEM_DOUBLE:
                        return grabDouble(m_pos, m_len).ToString();

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1003"));
                }
            }
        }

        /// <summary>
        /// Uses the shared Gregorian calendar.
        /// </summary>
        protected internal virtual DateTime GetTimestamp()
        {
            lock (this)
            {
                return GetTimestamp(m_defaultCalendar);
            }
        }

        /// <summary>
        /// Parses an ASCII item according to its length: 19 or more chars as date and time, with
        /// the fifth parsed time field added as ticks; 10 to 18 as a date at midnight; 8 or 9 as a
        /// time on day one of year 1. Shorter text and UNICODE items throw 22008, numeric types
        /// throw S1000, and a null item gives CacheDateTime.MinValue.
        /// </summary>
        protected internal virtual DateTime GetTimestamp(Calendar cal)
        {
            lock (this)
            {
                int[] d = new int[3];
                int[] t = new int[5];

                if (eltLength())
                    return ((DateTime)CacheDateTime.MinValue);

                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        if (m_len >= 19)
                        {
                            ListUtil.readTimestampb(m_aData, m_pos, m_len, d, t);
                            return new DateTime(d[0], d[1], d[2], t[0], t[1], t[2], t[3], cal).AddTicks(t[4]);
                        }
                        else if (m_len >= 10)
                        {
                            ListUtil.readDateb(m_aData, m_pos, m_len, d);
                            return new DateTime(d[0], d[1], d[2], 0, 0, 0, 0, cal);
                        }
                        else if (m_len >= 8)
                        {
                            m_pos = ListUtil.readTimeb(m_aData, m_pos, m_len, t);
                            return new DateTime(1, 1, 1, t[0], t[1], t[2], t[3], cal);
                        }
                        throw new CacheException(new CacheError(
                            "Invalid Timestamp", "22008", 22008));

                    case ITEM_POSINT:
                    case ITEM_NEGINT:
                    case ITEM_POSNUM:
                    case ITEM_NEGNUM:
                    case ITEM_DOUBLE:
                        throw new CacheException(new CacheError("Incorrect list format, type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid Timestamp", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        protected internal virtual DateTime GetDate()
        {
            lock (this)
            {
                return GetDate(m_defaultCalendar);
            }
        }
        /// <summary>
        /// An ASCII item needs at least 10 chars and is parsed as a date. A POSINT is a day count
        /// added to the base date in the code, so 1 gives the following day. A null item gives
        /// CacheDateTime.MinValue.
        /// </summary>
        protected internal virtual DateTime GetDate(Calendar cal)
        {
            lock (this)
            {
                int[] d = new int[3];

                if (eltLength())
                    return ((DateTime)CacheDateTime.MinValue);

                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        if (m_len >= 10)
                            m_pos = ListUtil.readDateb(m_aData, m_pos, m_len, d);
                        else throw new CacheException(new CacheError(
                            "Invalid Date", "22008", 22008));
                        return new DateTime(d[0], d[1], d[2], 0, 0, 0, 0, cal);

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid Date", "22008", 22008));

                    case ITEM_POSINT:
                        return new DateTime(1840, 12, 31) +
                            new TimeSpan(ListUtil.dblint(0, grabPosLong(m_pos, m_len)), 0, 0, 0);

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// For text of 19 or more chars, the first 11 (a date and the space at index 10) are
        /// skipped; then at least 8 chars must remain and are parsed as a time. A null item gives
        /// TimeSpan.MinValue.
        /// </summary>
        protected internal virtual TimeSpan GetTime()
        {
            lock (this)
            {
                int[] t = new int[5];

                if (eltLength())
                    return TimeSpan.MinValue;

                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        if (m_len >= 19)
                        {
                            // The text must follow the yyyy-MM-dd HH:mm:ss shape, with the space
                            // at index 10.
                            if (m_aData[m_pos + 10] != ' ')
                                throw new CacheException(new CacheError("Invalid Timestamp",
                                    "22008", 22008));
                            m_len -= 11;
                            m_pos += 11;
                        }

                        if (m_len >= 8)
                        {
                            m_pos = ListUtil.readTimeb(m_aData, m_pos, m_len, t);
                            return new TimeSpan(0, t[0], t[1], t[2], t[3]);
                        }
                        throw new CacheException(new CacheError("Invalid Time", "22008", 22008));

                    case ITEM_POSINT:
                    case ITEM_NEGINT:
                    case ITEM_POSNUM:
                    case ITEM_NEGNUM:
                    case ITEM_DOUBLE:
                        throw new CacheException(new CacheError("Incorrect list format for Time, type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid Date", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }
        /// <summary>
        /// Any non-zero value is true: ASCII text is parsed as a number, and NEGINT and NEGNUM
        /// items are true without their bytes being read. A null item gives false.
        /// </summary>
        protected internal virtual bool GetBoolean()
        {
            lock (this)
            {
                if (eltLength())
                    return false;

                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        long[] l = new long[1];
                        m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, l);
                        return (l[0] != 0);

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid boolean: item = ITEM_UNICODE", "22008", 22008));

                    case ITEM_POSINT:
                        if (m_len >= 8 &&
                            (m_len != 8 ||
                            (m_aData[m_pos + 7]) <= 0))
                        {
                            decimal dbl = grabBigInteger(m_pos, m_len, false);
                            return !dbl.Equals(decimal.Parse("0", NumberStyles.Any));
                        }

                        return (grabPosLong(m_pos, m_len) != 0);

                    case ITEM_NEGINT:
                        return true;

                    case ITEM_POSNUM: // Scaled Positive Number
                        return (grabPosLong(m_pos, m_len) != 0);

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return true;

                    case ITEM_DOUBLE:
                        return (grabDouble(m_pos, m_len) != 0);

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// Converts the item to short through ListUtil.dblshort. A DOUBLE that does not survive the
        /// short cast unchanged, such as 2.5, throws InvalidCastException, and a null item gives 0.
        /// </summary>
        protected internal virtual short GetShort()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;

                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        long[] l = new long[1];
                        m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, l);
                        return ListUtil.dblshort(m_pos, l[0]);

                    case ITEM_POSINT:
                        return ListUtil.dblshort(0, grabPosLong(m_pos, m_len));

                    case ITEM_NEGINT:
                        return ListUtil.dblshort(0, grabNegLong(m_pos, m_len));

                    case ITEM_POSNUM: // Scaled Positive Number
                        return ListUtil.dblshort(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return ListUtil.dblshort(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    case ITEM_DOUBLE:
                        double dbl = grabDouble(m_pos, m_len);
                        short shrt = (short)dbl;
                        if (shrt != dbl) throw new InvalidCastException("Data is truncated");
                        return shrt;

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// Builds a decimal from little-endian bytes packed into the first three 32-bit words of a
        /// decimal, with bits[3] carrying only the sign. A byte is never below 0, so the first
        /// branch runs exactly when sign is set or len is 0. For example, unsigned bytes 01 02 give
        /// bits[0] = 0x0201 = 513.
        /// </summary>
        private decimal grabBigInteger(int off, int len, bool sign)
        {
            lock (this)
            {
                int[] bits = new int[4];
                if (len == 0 || ((m_aData[off + len - 1] < 0) != sign))
                {
                    // For a negative, the magnitude starts at 1 and each byte is added in
                    // complemented form, and the decimal's sign bit is set.
                    bits[3] = sign ? unchecked((int)0x80000000) : 0;
                    if (sign || len != 0)
                    {
                        //Need to increment by one since 
                        //~ is bitwise complement and is one's complement of 
                        // x1111.....
                        //thus we add one
                        bits[0] = 1; //added one
                        for (int i = 0; i < len; i++)
                        {
                            bits[i / 4] += ((byte)~m_aData[off++]) << (8 * (i % 4));
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < len; i++)
                    {
                        bits[i / 4] += m_aData[off++] << (8 * (i % 4));
                    }
                }
                return new decimal(bits);
            }
        }
        /* Returns the BigDecimal scaled  as required
         * len is the length of the value byteArray
         * scale -scale 
         * sign - Negative or Positive.
         */
        private decimal grabBigDecimal(int offset, int len, int scale, bool sign)
        {
            decimal value = grabBigInteger(offset, len, sign);
            return ListUtil.remainingPositiveScale(value, scale);
        }

        /// <summary>
        /// On little-endian hosts, BitConverter reads eight bytes at i directly and l is not used;
        /// otherwise l bytes are copied and reversed.
        /// </summary>
        private double grabDouble(int i, int l)
        {
            if (BitConverter.IsLittleEndian)
                return BitConverter.ToDouble(m_aData, i);
            else
            {
                byte[] temp = new byte[8];
                ListUtil.copyByteArray(m_aData, i, temp, 0, l);
                Array.Reverse(temp, 0, l);
                return BitConverter.ToDouble(temp, 0);
            }
        }

        /// <summary>
        /// Zero-extends l little-endian bytes (0 to 8) to a long, so 2C 01 gives 300; more than 8
        /// bytes throws 22003.
        /// </summary>
        private long grabPosLong(int i, int l)
        {
	        lock(this)
	        {
		        if(l == 1)
		        {
                    return m_aData[i] & 0xff;
		        }
		        if(l == 0)
		        {
                    return 0;
		        }

                if (l <= 8)
                {
		            byte[] temp=new byte[8];
		            ListUtil.copyByteArray(m_aData, i, temp, 0, l);
			        if(!BitConverter.IsLittleEndian)
				        Array.Reverse(temp, 0, 8);
			        return BitConverter.ToInt64(temp, 0);
		        }
		        throw new CacheException(new CacheError("Numeric value out of range",
						                        "22003",
                                                22003));
            }
        }

        /// <summary>
        /// Sign-extends by starting from eight 0xFF bytes and laying the l data bytes over them, so
        /// no bytes give -1 and FE gives -2; more than 8 bytes throws 22003.
        /// </summary>
        private long grabNegLong(int i, int l)
        {
            if (l == 1)
            {
                // With one byte, OR with ~0xFF sets every higher bit, so FE becomes -2.
                return m_aData[i] & 0xff | ~(0xff);
            }
            if (l == 0)
            {
                return -1;
            }

            if (l <= 8)
            {
                byte[] negative = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
                ListUtil.copyByteArray(m_aData, i, negative, 0, l);
                if (!BitConverter.IsLittleEndian)
                {
                    Array.Reverse(negative, 0, 8);
                }
                return BitConverter.ToInt64(negative, 0);
            }

            throw new CacheException(new CacheError("Numeric value out of range",
                                                    "22003",
                                                    22003));
        }

        /// <summary>
        /// Math.Round on a decimal rounds halves to even, so 2.345 at scale 2 gives 2.34.
        /// </summary>
        protected internal virtual decimal GetBigDecimalScale(int scale)
        {
            lock (this)
            {
                decimal result = GetBigDecimal();
                if (result == 0)
                    return new Decimal(0);    //This is to avoid the clr to make 0 to 0.0000000 during calculation.
                else
                    return System.Math.Round(result, scale);
            }
        }

        /// <summary>
        /// Same conversions as GetShort, but into a byte through ListUtil.dblbyte; a DOUBLE that
        /// changes under the byte cast throws.
        /// </summary>
        protected internal virtual byte GetOneByte()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;
                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        long[] l = new long[1];
                        m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, l);
                        return ListUtil.dblbyte(m_pos, l[0]);

                    case ITEM_POSINT:
                        return ListUtil.dblbyte(0, grabPosLong(m_pos, m_len));

                    case ITEM_NEGINT:
                        return ListUtil.dblbyte(0, grabNegLong(m_pos, m_len));

                    case ITEM_POSNUM: // Scaled Positive Number
                        return ListUtil.dblbyte(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return ListUtil.dblbyte(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    case ITEM_DOUBLE:
                        double dbl = grabDouble(m_pos, m_len);
                        byte b = (byte)dbl;
                        if (b != dbl) throw new InvalidCastException("Data is truncated");
                        return b;

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// Converts to int through ListUtil.dblint, passing scale 0 for POSINT and NEGINT and the
        /// item's scale byte for the NUM types.
        /// </summary>
        protected internal virtual int GetInt()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;
                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        long[] l = new long[1];
                        m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, l);
                        return ListUtil.dblint(m_pos, l[0]);

                    case ITEM_POSINT:
                        return ListUtil.dblint(0, grabPosLong(m_pos, m_len));

                    case ITEM_NEGINT:
                        return ListUtil.dblint(0, grabNegLong(m_pos, m_len));

                    case ITEM_POSNUM: // Scaled Positive Number
                        return ListUtil.dblint(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return ListUtil.dblint(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    case ITEM_DOUBLE:
                        double dbl = grabDouble(m_pos, m_len);
                        int intgr = (int)dbl;
                        if (intgr != dbl) throw new InvalidCastException("Data is truncated");
                        return intgr;

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// POSINT and NEGINT are returned directly as longs; a DOUBLE must survive the long cast
        /// unchanged, or InvalidCastException is thrown.
        /// </summary>
        protected internal virtual long GetLong()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;
                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        long[] l = new long[1];
                        m_pos = ListUtil.parsenumb(m_aData, m_pos, m_len, l);
                        return ListUtil.dbllong(m_pos, l[0]);

                    case ITEM_POSINT:
                        return grabPosLong(m_pos, m_len);

                    case ITEM_NEGINT:
                        return grabNegLong(m_pos, m_len);

                    case ITEM_POSNUM: // Scaled Positive Number
                        return ListUtil.dbllong(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return ListUtil.dbllong(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    case ITEM_DOUBLE:
                        double dbl = grabDouble(m_pos, m_len);
                        long lng = (long)dbl;
                        if (dbl != lng) throw new InvalidCastException("Data was truncated");
                        return lng;

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// ASCII text is parsed by ListUtil.parsedecb, integers and scaled numbers are rebuilt
        /// through grabBigDecimal with their scale byte, and a DOUBLE goes through the decimal
        /// cast. A null item gives 0.
        /// </summary>
        protected internal virtual decimal GetBigDecimal()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;
                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        return ListUtil.parsedecb(m_aData, m_pos, m_len);

                    case ITEM_POSINT:
                        return grabBigDecimal(m_pos, m_len, 0, false);

                    case ITEM_NEGINT:
                        return grabBigDecimal(m_pos, m_len, 0, true);

                    case ITEM_POSNUM: // Scaled Positive Number
                        return grabBigDecimal(m_pos + 1, m_len - 1, m_aData[m_pos], false);

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return grabBigDecimal(m_pos + 1, m_len - 1, m_aData[m_pos], true);

                    case ITEM_DOUBLE:
                        double dbl = grabDouble(m_pos, m_len);
                        decimal dcm = (Decimal)dbl;
                        return dcm;

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// Integers widen to double directly, scaled numbers go through ListUtil.dbl2dbl, and ASCII
        /// goes through ListUtil.parsedblb; a null item gives 0.
        /// </summary>
        protected internal virtual double GetDouble()
        {
            lock (this)
            {
                if (eltLength())
                    return 0;
                switch (m_aData[m_pos++])
                {
                    case ITEM_ASCII:
                        return ListUtil.parsedblb(m_aData, m_pos, m_len);

                    case ITEM_POSINT:
                        return grabPosLong(m_pos, m_len);

                    case ITEM_NEGINT:
                        return grabNegLong(m_pos, m_len);

                    case ITEM_POSNUM: // Scaled Positive Number
                        return ListUtil.dbl2dbl(m_aData[m_pos], grabPosLong(m_pos + 1, m_len - 1));

                    case ITEM_NEGNUM:  // Scaled Negative Number
                        return ListUtil.dbl2dbl(m_aData[m_pos], grabNegLong(m_pos + 1, m_len - 1));

                    case ITEM_DOUBLE:
                        return grabDouble(m_pos, m_len);

                    case ITEM_UNICODE:
                        throw new CacheException(
                            new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));

                    default:
                        throw new CacheException(new CacheError("Incorrect list format, unknown type: " +
                            (m_aData[m_pos - 1] & 0xff), "S1000"));
                }
            }
        }

        /// <summary>
        /// Narrows GetDouble's result, so precision beyond what a float holds is lost.
        /// </summary>
        protected internal virtual float GetFloat()
        {
            lock (this)
            {
                return (float)GetDouble();
            }
        }
        #endregion Getters
        #region SetValues
        /// <summary>
        /// Nests syslistValue as one item holding all its bytes.
        /// </summary>
        protected internal virtual SysList SetValue(SysList syslistValue)
        {
            lock (this)
            {
                stuffList(syslistValue);
                return this;
            }
        }

        /// <summary>
        /// Negative ints go to stuffNegInt and all others to stuffPosInt, so the type byte carries
        /// the sign.
        /// </summary>
        protected internal virtual SysList SetValue(int syslistValue)
        {
            lock (this)
            {

                if (syslistValue < 0)
                    stuffNegInt(syslistValue);
                else
                    stuffPosInt(syslistValue);

                return (this);
            }
        }

        protected internal virtual SysList SetValue(long longValue)
        {
            lock (this)
            {
                if (longValue < 0)
                    stuffNegLong(longValue);
                else
                    stuffPosLong(longValue);
                
                return (this);
            }
        }

        protected internal virtual SysList SetValue(double doubleValue)
        {
            lock (this)
            {
                // The choice depends on cnInfo.protocolVersion, so cnInfo must be set.
                if (cnInfo.protocolVersion > 38)
                    /* Sending a Double as type 4 item -- Native format*/
                    stuffDouble(doubleValue);
                else    /* Sending as ascii text -- cached protocol */
                    stuffAscii(Convert.ToString(doubleValue, NumberFormatInfo.InvariantInfo));

                return (this);
            }
        }

        /// <summary>
        /// null becomes the null item and "" the single-0-byte ASCII item; other strings are sent
        /// as UNICODE on a Unicode server and as ASCII otherwise.
        /// </summary>
        protected internal virtual SysList SetValue(String s)
        {
            lock (this)
            {
                if (s == null)
                {
                    SetNull();
                    return (this);
                }
                if (s.Length == 0)
                {
                    char[] c ={ '\0' };
                    stuffAscii(new string(c));
                    return (this);
                }

                if (cnInfo.isUnicodeServer)
                    stuffUnicode(s);
                else
                    stuffAscii(s);

                return (this);
            }
        }

        /// <summary>
        /// true is written as POSINT 1 (03 04 01) and false as POSINT 0 (02 04).
        /// </summary>
        protected internal virtual SysList SetValue(bool b)
        {
            lock (this)
            {
                if (b == true)
                    stuffPosInt(1);
                else
                    stuffPosInt(0);

                return (this);
            }
        }
        #endregion SetValues

        /// <summary>
        /// Moves the cursor to the start of item pos (0-based) and returns pos. It scans from the
        /// cursor when pos lies ahead, or from offset 0 otherwise, stepping over headers the way
        /// eltLength does. For example, with items of 3 and 2 bytes, pos 2 ends at offset 5. It
        /// does not take the lock.
        /// </summary>
        protected internal virtual int SetReadPosition(int pos)
        {
            // Already positioned there; it only checks that an item remains.
            if (pos == m_iLastIndex)
            {
                if (m_iLastOffset == m_iLength)
                {
                    throw new NoMoreDataException();
                }
                else
                {
                    return m_iLastIndex;
                }
            }
            else if (pos == 0)
            {
                if (m_iLength == 0)
                {
                    throw new NoMoreDataException();
                }       
                else
                {
                    m_iLastIndex = m_iLastOffset = 0;
                    return 0;
                }
            }
            else
            {
                int j;
                int offset;
                // Scanning only moves forward, so a target behind the cursor restarts from offset
                // 0.
                if (pos > m_iLastIndex)
                {
                    offset = m_iLastIndex;
                    j = m_iLastOffset;
                }
                else
                {
                    offset = 0;
                    j = 0;
                }

                while (j < m_iLength)
                {
                    if (m_aData[j] == '\0')
                    {
                        if (m_aData[j + 1] == '\0' && m_aData[j + 2] == '\0')
                        {
                            if (j + 7 > m_iLength)
                            {
                                throw new CacheException(new CacheError("Incorrect list format: " +
                                    (j + 7) + " > " + m_iLength, "S1000"));
                            }
                            j += ((m_aData[j + 3] & 0xff) |
                                ((m_aData[j + 4] & 0xff) << 8) |
                                ((m_aData[j + 5] & 0xff) << 16)) + 7;
                        }
                        else // just two-byte length
                        {
                            if (j + 3 > m_iLength)
                            {
                            throw new CacheException(new CacheError("Incorrect list format: " +
                                (j + 3) + " > " + m_iLength, "S1000"));
                            }
                            j += ((m_aData[j + 1] & 0xff) |
                                ((m_aData[j + 2] & 0xff) << 8)) + 3;
                        }
                    }
                    else // one-byte length
                    {
                        // A one-byte length counts itself, so adding it lands on the next header.
                        j += m_aData[j] & 0xff;
                    }

                    if (++offset == pos)
                    {
                        if (j > m_iLength)
                        {
                            throw new CacheException(new CacheError("Incorrect list format: " +
                                j + " > " + m_iLength, "S1000"));
                        }
                        break;
                    }
                }

                // Reaching the end with offset still below pos means the list ended before item
                // pos, which throws NoMoreDataException.
                if (j > m_iLength)
                {
                    throw new CacheException(new CacheError("Incorrect list format: " +
                        j + " > " + m_iLength, "S1000"));
                }
                else if (j == m_iLength)
                {
                    if (offset < pos)
                    {
                        throw new NoMoreDataException();
                    }
                }
                m_iLastIndex = offset;
                m_iLastOffset = j;
                return offset;
            }
        }

        /// <summary>
        /// Appends the single byte 1, the undefined marker that ItemType reports as ITEM_UNDEF and
        /// eltLength reports as null. Like SetNull, it writes at the cursor, which must be at the
        /// end.
        /// </summary>
        protected internal virtual void SetUndefined()
        {
            lock (this)
            {
                if (m_iLength + 1 > m_aData.Length)
                {
                    ensureBuffer(m_iLength + 1);
                }
                m_aData[m_iLastOffset] = ITEM_ASCII;
                m_iLength++;
                m_iLastIndex++;
                m_iLastOffset++;
            }
        }

        /// <summary>
        /// Reads a raw 2-byte little-endian value that has no item header, and counts it as one
        /// item.
        /// </summary>
        protected internal virtual int Get2ByteInt()
        {
            lock (this)
            {
                m_iLastOffset += 2;
                m_iLastIndex++;
                return ((m_aData[m_iLastOffset - 2] & 0xff) |
                    ((m_aData[m_iLastOffset - 1] & 0xff) << 8));
            }
        }
        /// <summary>
        /// Writes a raw 2-byte little-endian value with no header. It neither grows the buffer nor
        /// counts an item, so two bytes must already be free.
        /// </summary>
        protected internal virtual void Set2ByteInt(int s)
        {
            lock (this)
            {
                m_aData[m_iLastOffset] = (byte)(s);
                m_aData[m_iLastOffset + 1] = (byte)(s >> 8);
                m_iLastOffset += 2;
                m_iLength += 2;
            }
        }
        #region Message Header Functions
        /// <summary>
        /// Sets the message type and empties the list, so the header is set before any items are
        /// written.
        /// </summary>
        protected internal virtual void writeHeader(byte[] type)
        {
            lock (this)
            {
                m_header.MsgType = type;
                clearList();
            }
        }

        protected internal virtual void writeHeader(int statementID, byte[] type)
        {
            lock (this)
            {
                m_header.MsgType = type;
                m_header.StatementID = statementID;
                clearList();
            }
        }
        #endregion
        /// <summary>
        /// Empties the list by resetting its length and cursor; the buffer and its old bytes stay
        /// for reuse.
        /// </summary>
        protected internal virtual void clearList()
        {
            lock (this)
            {
                m_iLength = 0;
                m_iLastIndex = 0;
                m_iLastOffset = 0;
            }
        }

        /// <summary>
        /// Steps over the item at the cursor using only its header, without decoding it, and always
        /// returns null; at the end of the data it throws NoMoreDataException.
        /// </summary>
        protected internal virtual object next()
        {
            lock (this)
            {
                if (m_iLastOffset == m_iLength)
                {
                    throw new NoMoreDataException();
                }
                int pos = m_iLastOffset;

                if (m_aData[pos] != '\0')
                {
                    pos += (m_aData[pos] & 0xff);
                }
                else
                {
                    if (m_aData[pos + 1] == '\0' && m_aData[pos + 2] == '\0')
                    {
                        if (pos + 6 < m_iLength)
                        {
                            pos += ((m_aData[pos + 3] & 0xff) |
                                ((m_aData[pos + 4] & 0xff) << 8) |
                                ((m_aData[pos + 5] & 0xff) << 16)) + 7;
                        }
                    }
                    else
                    {
                        if (pos + 2 < m_iLength)
                        {
                            pos += ((m_aData[pos + 1] & 0xff) |
                                ((m_aData[pos + 2] & 0xff) << 8)) + 3;
                        }
                    }
                }

                m_iLastOffset = pos;
                m_iLastIndex++;
                return null;
            }
        }
        //For Reading and Writing
        protected internal void checkUndefined(bool update, bool output)
        {
            // With output set, the undefined byte 1 at the cursor throws "not assigned a value",
            // and the cursor is not moved; otherwise the item is skipped with next. With update
            // set, NoMoreDataException is thrown first when the one-byte length at the cursor
            // reaches exactly m_iLength. Without update, output parameters throw
            // NoMoreDataException only when the cursor is already at the end.
            lock (this)
            {
                if (update)
                {
                    if (m_iLastOffset + m_aData[m_iLastOffset] == m_iLength)
                    {
                        throw new NoMoreDataException();
                    }
                    else if (output)
                    {
                        if (m_aData[m_iLastOffset] == 1)
                        {
                            throw new CacheException(new CacheError(
                                "Output/Default parameter not assigned a value",
                                "S1000"));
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
                        if (m_iLastOffset == m_iLength)
                        {
                            throw new NoMoreDataException();
                        }
                        else if (m_aData[m_iLastOffset] == 1)
                        {
                            throw new CacheException(new CacheError(
                                "Output/Default parameter not assigned a value",
                                "S1000"));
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
        /// Sizes rowIndex for count columns plus the row start and restarts row counting; it must
        /// run before the first indexRow of a result.
        /// </summary>
        protected internal void initRowIndex(int count)
        {
            lock (this)
            {
                rowIndex = new int[count + 1];
                row = 0;
                colCount = count;
            }
        }

        /// <summary>
        /// Records the offsets of the next row's colCount items in rowIndex and returns true when
        /// the whole row is in the buffer. If the data ends first, it stores -1 at the first
        /// missing entry, moves the cursor back and returns false. After resetRead and more data,
        /// indexRow(true) resumes at that -1 entry. For example, with 3 columns and only 2 items
        /// present, rowIndex[3] becomes -1.
        /// </summary>
        protected internal bool indexRow(bool partial)
        {
            lock (this)
            {
                int start = 0;
                int i = 0;

                if (row > 0)
                {
                    // A later row starts where the previous row ended.
                    currentRowOffset = rowIndex[colCount];
                    currentRowIndex += colCount;
                    start = currentRowOffset;
                }
                else if (partial)
                {
                    // Resuming a partial row: resetRead moved its bytes to offset 0, so each saved
                    // offset is lowered by the old start l up to the -1 entry, where indexing
                    // continues.
                    if (rowIndex[0] <= 0)
                    {
                        start = rowIndex[0] = 0;
                        i = 0;
                    }
                    else
                    {
                        int l = rowIndex[0];
                        for (int k = 0; k <= colCount; ++k)
                        {
                            if (rowIndex[k] == -1)
                            {
                                i = k;
                                start = rowIndex[k - 1];
                                break;
                            }
                            rowIndex[k] = rowIndex[k] - l;
                        }
                    }
                }
                else
                {
                    currentRowOffset = m_iLastOffset;
                    currentRowIndex = m_iLastIndex;
                    start = currentRowOffset;
                }

                while (i <= colCount)
                {
                    // The data ended before column i did.
                    if (start == m_iLength)
                    {
                        if (i > 1)
                        {
                            // With more than one column indexed, the cursor goes back to the start
                            // of the last indexed column; otherwise it is placed at start.
                            m_iLastOffset = rowIndex[i - 2];
                        }
                        else if (i == 0)
                        {
                            m_iLastOffset = start;
                        }
                        else
                        {
                            m_iLastOffset = start;
                        }

                        rowIndex[i] = -1;
                        m_iLastIndex = currentRowIndex + i - 1;
                        return false;
                    }

                    // Entry 0 is the row start itself; each later entry is found by skipping one
                    // item header.
                    if (i == 0)
                    {
                        rowIndex[0] = start;
                    }
                    else
                    {
                        if (m_aData[start] != '\0')
                        {
                            start += (m_aData[start] & 0xff);
                        }
                        else
                        {
                            if (m_aData[start + 1] == '\0' && m_aData[start + 2] == '\0')
                            {
                                if (start + 6 < m_iLength)
                                {
                                    start += ((m_aData[start + 3] & 0xff) |
                                        ((m_aData[start + 4] & 0xff) << 8) |
                                        ((m_aData[start + 5] & 0xff) << 16)) + 7;
                                }
                            }
                            else
                            {
                                if (start + 2 < m_iLength)
                                {
                                    start += ((m_aData[start + 1] & 0xff) |
                                        ((m_aData[start + 2] & 0xff) << 8)) + 3;
                                }
                            }
                        }
                        rowIndex[i] = start;
                    }
                    i++;
                }
                row++;
                return true;
            }
        }

        /// <summary>
        /// Moves the cursor to item to (0-based) of the indexed row, and returns true when that
        /// offset is the end of the data.
        /// </summary>
        protected internal virtual bool jump(int to)
        {
            lock (this)
            {
                m_iLastOffset = rowIndex[to];
                m_iLastIndex = currentRowIndex + to;
                return (m_iLastOffset == m_iLength);
            }
        }

        /// <summary>
        /// Steps over up to items items, counting each in m_iLastIndex; if the data runs out first,
        /// it leaves the cursor at the end and returns false.
        /// </summary>
        protected internal virtual bool skip(int items)
        {
            lock (this)
            {
                int i = m_iLastOffset;
                int k;

                for (k = 0; k < items; k++)
                {
                    if (i == m_iLength)
                    {
                        m_iLastOffset = i;
                        return (false);
                    }
                    if (m_aData[i] != '\0')
                    {
                        i += (m_aData[i] & 0xff);
                    }
                    else if (m_aData[i + 1] == '\0' && m_aData[i + 2] == '\0')
                    {
                        if (i + 6 < m_iLength)
                        {
                            i += ((m_aData[i + 3] & 0xff) |
                                ((m_aData[i + 4] & 0xff) << 8) |
                                ((m_aData[i + 5] & 0xff) << 16)) + 7;
                        }
                    }
                    else
                    {
                        if (i + 2 < m_iLength)
                        {
                            i += ((m_aData[i + 1] & 0xff) |
                                ((m_aData[i + 2] & 0xff) << 8)) + 3;
                        }
                    }
                    m_iLastIndex++;
                }
                m_iLastOffset = i;
                return (true);
            }
        }

        /// <summary>
        /// Prepares the buffer for the next read. With fd false, or when NewRow is set, all data is
        /// dropped. Otherwise the bytes from currentRowOffset onward are moved to offset 0 and the
        /// cursor is placed after them, so new data can be appended; the return value is the number
        /// of bytes kept. For example, length 1000 with row offset 900 keeps and returns 100.
        /// </summary>
        protected internal virtual int resetRead(bool fd)
        {
            lock (this)
            {
                int start;
                row = 0;
                if (fd)
                {
                    if (NewRow)
                    {
                        clearList();
                        currentRowIndex = 0;
                        currentRowOffset = 0;
                        NewRow = false;
                        return 0;
                    }

                    start = m_iLength - currentRowOffset;
                    ListUtil.copyByteArray(m_aData, currentRowOffset, m_aData, 0, start);
                    m_iLength = start;
                    // Item indexes are lowered by the row's start index, so they count from the
                    // kept row's first item.
                    m_iLastIndex -= currentRowIndex;
                    m_iLastOffset = start;
                    currentRowIndex = 0;
                    currentRowOffset = 0;
                    return start;
                }
                else
                {
                    clearList();
                    return 0;
                }
            }
        }

        /// <summary>
        /// Builds a whole store-binary-stream message: the header, an optional ASCII item with
        /// streamoref, then a 4-byte little-endian length followed by bytesToSend raw bytes from
        /// value[offset]. The length slot is reserved first and filled last, so it equals the
        /// number of bytes copied.
        /// </summary>
        protected internal void writeBinaryStream(byte[] value,
            int servercursornumber,
            byte[] streamoref,
            int bytesToSend,
            int offset)
        {
            lock (this)
            {
                writeHeader(servercursornumber, CacheADOConnection.STORE_BINARY_STREAM);
                if (streamoref != null)
                {
                    SetValue(streamoref);
                }
                try
                {
                    int off = m_iLastOffset;
                    m_iLength += 4;
                    m_iLastOffset += 4;
                    int totalWritten = bytesToSend;
                    // m_iLength already includes the 4-byte slot, so this check covers both the
                    // slot and the data.
                    if (m_iLength + totalWritten > m_aData.Length)
                    {
                        ensureBuffer(m_iLength + totalWritten);
                    }
                    ListUtil.copyByteArray(value, offset, m_aData, m_iLastOffset, bytesToSend);
                    m_iLength = m_iLastOffset = m_iLastOffset + bytesToSend;
                    write4ByteInt(m_aData, off, m_iLength - off - 4);
                }
                catch (IOException e)
                {
                    throw new CacheException(new CacheError("Error writing binary stream: "
                        + e.Message), null, e);
                }
            }
        }
        /// <summary>
        /// Same layout as writeBinaryStream, but the text is UTF-8 encoded and the 4-byte field
        /// holds the char count, not the byte count; a single 'é' takes 2 bytes with a field of 1.
        /// </summary>
        protected internal void writeCharacterStream(string value,
            int servercursornumber, byte[] streamoref,
            int charToSend, int offset)
        {
            lock (this)
            {
                writeHeader(servercursornumber, CacheADOConnection.STORE_CHARACTER_STREAM);
                if (streamoref != null)
                {
                    SetValue(streamoref);
                }
                try
                {
                    int off = m_iLastOffset;
                    m_iLength += 4;
                    m_iLastOffset += 4;
                    int totalWritten = 0;
                    totalWritten = Encoding.UTF8.GetByteCount(value.ToCharArray(offset, charToSend));
                    if (m_iLength + totalWritten > m_aData.Length)
                    {
                        ensureBuffer(m_iLength + totalWritten);
                    }
                    m_iLength = m_iLastOffset = m_iLastOffset +
                            Encoding.UTF8.GetBytes(value, offset, charToSend, m_aData, m_iLastOffset);
                    write4ByteInt(m_aData, off, charToSend);

                }
                catch (IOException e)
                {
                    throw new CacheException(new CacheError("Error writing character stream: "
                        + e.Message), null, e);
                }
            }
        }

        /// <summary>
        /// Decodes UTF-8 bytes from the cursor up to the next 0 byte into a char array of CharLen,
        /// zero-filled after the text, and moves the cursor past that 0 byte. Without a 0 byte the
        /// count is negative and decoding throws, and text longer than CharLen makes Array.Copy
        /// throw.
        /// </summary>
        protected internal char[] GetNullCharacterStream(int CharLen)
        {
            String data = null;
            char[] charData = new char[CharLen];
            try
            {
                int csize = Array.IndexOf(m_aData, (byte)0, m_iLastOffset) - m_iLastOffset;
                data = Encoding.UTF8.GetString(m_aData, m_iLastOffset, csize);
                Array.Copy(data.ToCharArray(), charData, data.Length);

                m_iLastOffset += csize + 1;


            }
            catch (IOException e)
            {
                throw new CacheException(new CacheError(e.Message), null, e);
            }
            return charData;
        }

        /// <summary>
        /// Writes the chars as raw UTF-8 bytes at the cursor, with no item header, and sets the
        /// length to the new cursor, so anything after it is dropped.
        /// </summary>
        protected internal void SetCharArray(char[] value)
        {
            lock (this)
            {
                try
                {
                    int totalWritten = Encoding.UTF8.GetByteCount(value);
                    if (m_iLength + totalWritten > m_aData.Length)
                    {
                        ensureBuffer(m_iLength + totalWritten);
                    }
                    m_iLength = m_iLastOffset = m_iLastOffset +
                            Encoding.UTF8.GetBytes(value, 0, value.Length, m_aData, m_iLastOffset);
                }
                catch (IOException e)
                {
                    throw new CacheException(new CacheError("Error writing character stream: "
                        + e.Message), null, e);
                }
            }

        }

        /// <summary>
        /// Returns the live buffer itself, which may be longer than Length; writes through it
        /// change this list.
        /// </summary>
        protected internal virtual byte[] Getm_aData()
        {
            return m_aData;
        }
        /// <summary>
        /// Appends all of list's used bytes at the end unchanged, so its items become items of this
        /// list; m_iLastIndex is not advanced. The cursor moves by the same count, so it ends at
        /// the end only if it started there.
        /// </summary>
        protected internal virtual SysList append(SysList list)
        {
            int lstLen = list.m_iLength;
            if (m_iLength + lstLen > m_aData.Length)
            {
                ensureBuffer(m_iLength + lstLen);
            }
            ListUtil.copyByteArray(list.m_aData, 0, m_aData, m_iLength, lstLen);
            m_iLastOffset += lstLen;
            m_iLength += lstLen;

            return this;
        }

        /// <summary>
        /// Appends raw bytes at the end, with no header, moving the cursor by the same count;
        /// m_iLastIndex is not advanced.
        /// </summary>
        protected internal virtual SysList appendBytes(byte[] list2)
        {
            int lstLen2 = list2.Length;
            if (m_iLength + lstLen2 > m_aData.Length)
            {
                ensureBuffer(m_iLength + lstLen2);
            }
            ListUtil.copyByteArray(list2, 0, m_aData, m_iLength, lstLen2);
            m_iLastOffset += lstLen2;
            m_iLength += lstLen2;
            return this;
        }

        /// <summary>
        /// Walks item headers from the cursor to the end, counting items in m_iLastIndex, and
        /// throws if a header or the last item runs past m_iLength.
        /// </summary>
        protected internal virtual void moveToEnd()
        {
            int curPos = m_iLastOffset;
            while (curPos < m_iLength)
            {
                if (m_aData[curPos] == '\0')
                {
                    if (m_aData[curPos + 1] == '\0' && m_aData[curPos + 2] == '\0')
                    {
                        if (curPos + 7 > m_iLength)
                        {
                            throw new CacheException(new CacheError("Incorrect list format: " +
                                (curPos + 7) + " > " + m_iLength, "S1000"));
                        }
                        curPos += ((m_aData[curPos + 3] & 0xff) |
                            ((m_aData[curPos + 4] & 0xff) << 8) |
                            ((m_aData[curPos + 5] & 0xff) << 16)) + 7;
                    }
                    else // just two-byte length
                    {
                        if (curPos + 3 > m_iLength)
                        {
                            throw new CacheException(new CacheError("Incorrect list format: " +
                                (curPos + 3) + " > " + m_iLength, "S1000"));
                        }
                        curPos += ((m_aData[curPos + 1] & 0xff) |
                            ((m_aData[curPos + 2] & 0xff) << 8)) + 3;
                    }
                }
                else // one-byte length
                {
                    curPos += (m_aData[curPos] & 0xff);
                }
                m_iLastIndex++;
            }

            if (curPos != m_iLength)
            {
                throw new CacheException(new CacheError("Incorrect list format: " +
                    curPos + " > " + m_iLength, "S1000"));
            }

            m_iLastOffset = m_iLength;
        }

        protected internal virtual SysList cloneMe()
        {
            SysList newlist = new SysList(cnInfo);
            newlist = this;
            return newlist;
        }

        /// <summary>
        /// Rewinds the cursor to the first item so the list can be read again; the data is kept.
        /// </summary>
        protected internal virtual void reset()
        {
            lock (this)
            {
                m_iLastIndex = 0;
                m_iLastOffset = 0;
            }
        }

        /// <summary>
        /// Copies length raw bytes at the cursor, without parsing any header, and moves the cursor
        /// past them; the item index is not changed.
        /// </summary>
        protected internal byte[] GetByteArray(int length)
        {
            byte[] newArr = new byte[length];
            ListUtil.copyByteArray(m_aData, m_iLastOffset, newArr, 0, length);
            m_iLastOffset += length;
            return newArr;
        }

        /// <summary>
        /// Little-endian: bytes 04 03 02 01 read as 0x01020304.
        /// </summary>
        protected internal static int read4ByteInt(byte[] ba, int offset)
        {
            int val = ba[offset] & 0xff;
            val |= (ba[offset + 1] & 0xff) << 8;
            val |= (ba[offset + 2] & 0xff) << 16;
            val |= (ba[offset + 3] & 0xff) << 24;
            return val;
        }
        /// <summary>
        /// Writes val little-endian, the layout read4ByteInt reads back.
        /// </summary>
        protected internal static void write4ByteInt(byte[] ba, int offset, int val)
        {
            ba[offset] = (byte)val;
            ba[offset + 1] = (byte)(val >> 8);
            ba[offset + 2] = (byte)(val >> 16);
            ba[offset + 3] = (byte)(val >> 24);
        }
    }
}
