/*
 * Builds a growable byte buffer that holds a sequence of list-encoded elements, which the DBList
 * encoders write and read. Each writer records m_iOffSet, checks capacity through checkBufferSize
 * (which may replace m_aData via growBuffer), lets a DBList routine encode at that offset and
 * return the new offset, then adds the difference to m_iLength. Array overloads first reserve a
 * two-byte header, encode every item as its own element, and then call wrapArray, which writes the
 * header and shifts the items if a wider header is needed. Reading goes through getBytes with its
 * own cursor, m_lastReadOffSet, while atEnd compares that cursor with the write offset.
 */
using System;
using System.Data;
using InterSystems.Data.IRISClient.ADO;
using System.Text;
using System.Collections.Generic;

namespace InterSystems.Data.IRISClient.List {
// 
// This class represents a list object in C#
// 
///<exclude/>
  internal class IRISListBuilder {
   
    /// <summary>
    /// Rounding granularity for growBuffer; it doubles after every growth (1024, 2048, 4096, ...).
    /// It must stay a power of two because the rounding uses it as a bit mask.
    /// </summary>
    private int m_BucketSize = 1024;
    internal const int LARGE_INITIAL_SIZE = 100000;

    // Cache Data List
    internal byte[] m_aData;
    internal int    m_iLength;
    /// <summary>
    /// Write position. The encoders write here, but Append copies at m_iLength while
    /// checkBufferSize measures from m_iOffSet, so appends expect the two values to be equal.
    /// </summary>
    internal int    m_iOffSet;
    /// <summary>
    /// Read cursor used only by getBytes and atEnd; moving it never changes the write side.
    /// </summary>
    internal int    m_lastReadOffSet;
    internal System.Text.Encoding m_locale;
    /// <summary>
    /// When true, Set(double) and Set(Single) use DBList's compact encoders instead of the fixed
    /// double encoding.
    /// </summary>
    internal bool   m_compactDoubleEnabled;

    /// <summary>
    /// Position recorded by SaveCurrentOffSet and rewritten later by the SetSavedOffSetType
    /// methods.
    /// </summary>
    private int    m_iSavedOffSet;
    /// <summary>
    /// Never changed in the shown code; it is passed as-is to DBList.SetDouble.
    /// </summary>
    private bool   m_IEEEDouble = true;

    /// <summary>
    /// Default initial capacity, in bytes, for the constructor that takes only a locale.
    /// </summary>
    private static int CHUNKSIZE = 256;

    internal IRISListBuilder(Encoding Locale, bool compactDoubleEnabled = false) 
      : this(CHUNKSIZE, Locale, compactDoubleEnabled)
    {
    }

    /// <summary>
    /// nLen is only the starting capacity; the list starts empty, and the write and read offsets
    /// start at the int default of 0.
    /// </summary>
    internal IRISListBuilder(int nLen, Encoding Locale, bool compactDoubleEnabled = false) {
      m_aData = new byte[nLen];
      m_iLength = 0;
      m_locale = Locale;
      m_compactDoubleEnabled = compactDoubleEnabled;
    }
        
    /// <summary>
    /// Returns the live array rather than a copy. It may be longer than m_iLength, and any later
    /// growth replaces it, so callers should not keep it across writes.
    /// </summary>
    internal byte[] GetBuffer() {
      return m_aData;
    }
    
    /// <summary>
    /// Shrinks capacity to exactly m_iLength, so the next write that needs room grows the buffer
    /// again.
    /// </summary>
    internal void trim() {
      byte[] aNewData = new byte[m_iLength];
      System.Buffer.BlockCopy(m_aData, 0, aNewData, 0, m_iLength);
      m_aData = aNewData;
    }

    /// <summary>
    /// Rewinds all cursors but keeps the array, its capacity and the current m_BucketSize.
    /// </summary>
    internal void clearList() {
      m_iLength = 0;
      m_iOffSet = 0;
      m_lastReadOffSet = 0;
    }

    internal int GetLength() {
      return m_iLength;
    }

    /// <summary>
    /// Only sets the counter; it does not check capacity or touch the offsets.
    /// </summary>
    internal void SetLength (int iLenght) {
      m_iLength = iLenght;
    }

    internal int GetOffset() {
      return m_iOffSet;
    }

    internal void SetOffset(int iOffset) {
      m_iOffSet = iOffset;
    }

    internal void SetLocale(Encoding Locale) {
      m_locale = Locale;
    }

    internal Encoding GetLocale() 
    {
      return m_locale;
    }
    internal void SetCompactDoubleEnabled(bool value) 
    {
      this.m_compactDoubleEnabled = value;
    }
    internal bool IsCompactDoubleEnabled() 
    {
      return this.m_compactDoubleEnabled;
    }
    // Check there is sufficient room in the buffer for some additional bytes
    // (if not grow the buffer)
    internal void checkBufferSize(int additional) {
      // Example: offset 250, additional 10, capacity 256; 260 exceeds 256, so growBuffer is asked
      // for at least 260 bytes.
      if (m_iOffSet + additional > m_aData.Length) {
        growBuffer(m_iOffSet + additional);
      }
    }

    /// <summary>
    /// Copies the other builder's raw valid bytes, so its elements become elements of this list.
    /// Set(IRISListBuilder), by contrast, wraps them as a single nested element.
    /// </summary>
    internal void append(IRISListBuilder list) {
      int listLength = list.m_iLength;
      checkBufferSize(listLength);
      ListUtil.copyByteArray(list.m_aData, 0, m_aData, m_iLength, listLength);
      m_iLength += listLength;
      m_iOffSet += listLength;
    }    
    
    // Append a byte array to our list
    internal void Append(byte[] byteArray) {
      int appendLength = byteArray.Length;

      // Resize if necessary      
      checkBufferSize(appendLength);

      ListUtil.copyByteArray(byteArray, 0, m_aData, m_iLength, appendLength);
       
      m_iOffSet   += appendLength;
      m_iLength   += appendLength;
    }

    /// <summary>
    /// Overwrites bytes in place at iOffset without a capacity check and without moving m_iOffSet
    /// or m_iLength.
    /// </summary>
    internal void Stuff(int iOffset, byte[] byteArray) {
      int appendLength = byteArray.Length;
      ListUtil.copyByteArray(byteArray, 0, m_aData, iOffset, appendLength);
    }

    internal void Append(byte[] byteArray, int iStart, int len) {
      // Resize if necessary      
      checkBufferSize(len);

      ListUtil.copyByteArray(byteArray, iStart, m_aData, m_iLength, len);
       
      m_iOffSet   += len;
      m_iLength   += len;
    }

    // Grow the buffer so we have enough room available
    // After the buffer has been grown, copy the original data
    private void growBuffer(int needed) {      
      // Adds one sixteenth as headroom, then rounds up to a multiple of the bucket (+ binds
      // tighter than &). Example with bucket 1024 and needed 260: 260 + 16 + 1023 = 1299, and 1299
      // masked gives 1024.
      needed = needed + (needed >> 4) + m_BucketSize - 1 & ~(m_BucketSize - 1);
      m_BucketSize *= 2;
      // A request so large that the sum overflows int comes out negative, and the mask keeps the
      // sign bit, so the result stays negative and this branch raises the error.
      if(needed < 0) {
        throw new IRISException(new IRISError("Exceeded maximum amount of memory that can be allocated for a given row."));
      }
      byte[] newData = new byte[needed];
      // Only the valid bytes are carried over; anything past m_iLength in the old array is lost.
      ListUtil.copyByteArray(m_aData, 0, newData, 0, m_iLength);
      m_aData = newData;
    }

    // Set a List object with bytes
    internal void SetList(byte[] byteArray) {
      if ( byteArray == null ) {
        SetNull();
        return;
      }

      m_aData     = byteArray;
      m_iLength   = byteArray.Length;
      m_iOffSet   = 0;
    }

    /// <summary>
    /// Unlike GetBuffer, returns a fresh array exactly m_iLength long.
    /// </summary>
    internal byte[] GetData() {
      byte[] buf = new byte[m_iLength];
      ListUtil.copyByteArray(m_aData, 0, buf, 0, m_iLength);
      return buf;
    }

    internal void reset() {
      m_iOffSet = 0;
    }

    /// <summary>
    /// Reads advance m_iOffSet, the write cursor, not m_lastReadOffSet.
    /// </summary>
    private int GetInt() {
      ListItem item = new ListItem(m_aData);

      m_iOffSet = DBList.GetListElement(m_iOffSet, item);

      return DBList.GetInt(item);
    }

    private string GetString() {
      ListItem item = new ListItem(m_aData);
      
      m_iOffSet = DBList.GetListElement(m_iOffSet, item);

      return DBList.GetString(item, m_locale);
    }

    internal void SetNull() {
      // 2 byte length, 1 byte type
      checkBufferSize(2);

      // The whole element is two bytes: a length byte of 2, which counts itself, followed by a
      // type byte of 1.
      m_aData[m_iOffSet++] = 2;
      m_aData[m_iOffSet++] = 1;

      m_iLength+=2;
    }

    internal void Set(int i) {
      // 2 byte length, 1 byte type, 4 for the int, total 7.
      checkBufferSize(6);

      // DBList.SetInt returns the offset just past what it wrote, so the length grows by exactly
      // the encoded size, whatever that size is.
      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.SetInt(m_aData, m_iOffSet, i);
      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(short i) {
      // 2 byte length, 1 byte type
      checkBufferSize(6);

      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.SetInt(m_aData, m_iOffSet, i);
      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// A byte is widened to int, so it is encoded exactly like an int.
    /// </summary>
    internal void Set(byte value) {
      this.Set((int) value);
    }

    internal void Set(string s) {
      if (s == null) {
        SetNull();
        return;
      }

      // Need to estimate the length check buffer size prior to setting
      // in case there is a realloc
      int stringLen = s.Length*2;
      if(stringLen == 0) {
          stringLen = 1;
      }
      // need 2 bytes for the length and then one byte
      checkBufferSize(stringLen + this.GetBytesForLength(stringLen) * 2);

      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.SetString(m_aData, m_iOffSet, s, m_locale);

      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// s must be non-null: unlike Set(string), there is no null branch, and s.Length is read
    /// immediately.
    /// </summary>
    internal void SetOref(string s) {

      // Need to estimate the length check buffer size prior to setting
      // in case there is a realloc
      int stringLen = s.Length*2;
      if(stringLen == 0) {
          stringLen = 1;
      }
      checkBufferSize(stringLen + this.GetBytesForLength(stringLen) * 2);

      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.SetOref(m_aData, m_iOffSet, s, s.Length, m_locale);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(long l) {
      // 2 byte length, 1 byte type, 8 for the long = 11
      checkBufferSize(10);

      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.SetLong(m_aData, m_iOffSet, l);
      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(double d) {
      // 2 byte length, 1 byte type, 8 for the double
      checkBufferSize(10);
      int oldOffset = m_iOffSet;

      // Compact mode lets DBList pick a compact encoding; otherwise the fixed double encoding is
      // used with m_IEEEDouble.
      if (m_compactDoubleEnabled)
      {
        m_iOffSet = DBList.stuffCompactDouble(m_aData, m_iOffSet, d);
      }
      else
      {
        m_iOffSet = DBList.SetDouble(m_aData, m_iOffSet, d, m_IEEEDouble);
      }

      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// Only compact mode has a float-specific encoder. Without it, the value is widened to double
    /// and goes through Set(double).
    /// </summary>
    internal void Set(Single f) {
      if (m_compactDoubleEnabled)
      {
        // 2 byte length, 1 byte type, 4 for the float
        checkBufferSize(6);

        int oldOffset = m_iOffSet;
        m_iOffSet = DBList.stuffCompactFloat(m_aData, m_iOffSet, f);
        m_iLength += m_iOffSet - oldOffset;
      }
      else
      {
        // 2 byte length, 1 byte type, 8 for the float
        double ff = f;

        Set(ff);
      }
    }    

    internal void Set(byte[] b) {
      if (b == null) {
        SetNull();
        return;
      }

      Set(b, b.Length);
    }

    internal void Set(byte[] b, int length) {
      Set(b, 0, length);
    }

    internal void Set(byte[] b, int offset, int length) {
      if (b == null) {
        SetNull();
        return;
      }

      // Reserves the payload, its length prefix and the type byte. Example: length 300 gives
      // GetBytesForLength(300) = 3, so 304 bytes are reserved.
      checkBufferSize(length + GetBytesForLength(length) + 1);

      int oldOffset = m_iOffSet;      
      // A zero-length array is written as DBList's empty-string element, not through SetByteArray.
      if (length == 0) {
         m_iOffSet = DBList.stuffEmptyString(m_aData, m_iOffSet);
      }
      else {
         m_iOffSet = DBList.SetByteArray(m_aData, m_iOffSet, b, offset, length);
      }
      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(IRISListBuilder list) {
      if (list == null) {
        SetNull();
        return;
      }

      // The length prefix, sized by the wrapped list's length, and the type byte come on top.
      checkBufferSize(list.m_iLength + GetBytesForLength(list.m_iLength) + 1);
      int oldOffset = m_iOffSet;      
      
      // Only list.m_iLength bytes are embedded, so any spare capacity in the other builder is
      // ignored.
      m_iOffSet = DBList.SetByteArray(m_aData, m_iOffSet, list.m_aData, list.m_iLength);
      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(bool BooleanValue) {
      int oldOffset = m_iOffSet;

      // oldOffset can be taken before the check because growth replaces the array but keeps
      // m_iOffSet.
      checkBufferSize(4);

      m_iOffSet = DBList.SetBool(m_aData, m_iOffSet, BooleanValue);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(Decimal Value) {
      int oldOffset = m_iOffSet;

      checkBufferSize(10);

      m_iOffSet = DBList.SetNumeric(m_aData, m_iOffSet, Value);
      m_iLength += m_iOffSet - oldOffset;
    }

    internal void Set(DateTime Value) {
      // A plain Set(DateTime) stores a date; SetObject sends DateTime to SetTimestamp instead, and
      // Set(object) sends it as a string.
      SetDate(Value);
    }

    internal void SetDate(DateTime Value) {
      checkBufferSize(12);

      int oldOffset = m_iOffSet;

      m_iOffSet = DBList.SetDate(m_aData, m_iOffSet, Value);

      m_iLength += m_iOffSet - oldOffset;
    }
    
    internal void SetTime(DateTime Value)
    {
      checkBufferSize(10);
      int oldOffset = m_iOffSet;

      m_iOffSet = DBList.SetTime(m_aData, m_iOffSet, Value);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void SetTimestamp(DateTime Value)
    {
      checkBufferSize(29);
      int oldOffset = m_iOffSet;

      m_iOffSet = DBList.SetTimestamp(m_aData, m_iOffSet, Value);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void SetPosix(DateTime Value)
    {
      checkBufferSize(10);
      int oldOffset = m_iOffSet;

      m_iOffSet = DBList.SetTimestampPosix(m_aData, m_iOffSet, Value);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void SetTimeH(DateTime Value)
    {
      checkBufferSize(10);
      int oldOffset = m_iOffSet;

      m_iOffSet = DBList.SetTimeH(m_aData, m_iOffSet, Value);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void SetDateH(DateTime Value)
    {
      checkBufferSize(8);
      int oldOffset = m_iOffSet;

      m_iOffSet = DBList.SetDateH(m_aData, m_iOffSet, Value);

      m_iLength += m_iOffSet - oldOffset;
    }

    internal void SetUndefined() {
      checkBufferSize(32);
      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.SetUndefined(m_aData, m_iOffSet);
      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// Dispatches on the runtime type in the order written, and the first match wins. Null becomes
    /// a null element. SByte is widened to Int16, and Guid and Char are stored as their strings.
    /// Any other type raises an IRISException with code S1003.
    /// </summary>
    internal void SetObject(object value){
      if (value == null) {
        SetNull();
        return;
      }

      if (value is string || value is System.String)
      {
        Set((string)value);
        return;
      }

      if (value is Int16 || value is System.Int16)
      {
        Set((Int16)value);
        return;
      }

      if (value is Int32 || value is System.Int32)
      {
        Set((Int32)value);
        return;
      }

      if (value is Int64 || value is System.Int64)
      {
        Set((Int64)value);
        return;
      }

      if (value is Single || value is System.Single)
      {
        Set((Single)value);
        return;
      }

      if (value is Double || value is System.Double)
      {
        Set((Double)value);
        return;
      }

      if(value is Decimal)
      {
         Set((Decimal)value);
         return;
      }

      if (value is bool || value is Boolean)
      {
        Set((bool)value);
        return;
      }

      if (value is System.DateTime)
      {
        // DateTime goes through the timestamp encoder here, not through Set(DateTime), which is
        // date-only.
        SetTimestamp((System.DateTime) value);
        return;
      }

      if (value is System.TimeSpan)
      {
          System.TimeSpan ts = (System.TimeSpan)value;
          // Only hours, minutes and seconds are kept, so days and fractions are dropped. Example:
          // 1 day 2:03:04.5 becomes "02:03:04".
          string timeString = ts.Hours.ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
          Set(timeString);
          return;
      }

      if (value is byte[])
      {       
        Set((byte[])value);
        return;
      }

      if (value is char[])
      {
        Set(new string((char[])value));
        return;
      }

      if (value is IRISListBuilder)
      {       
        Set((IRISListBuilder)value);
        return;
      }

      if (value is Byte || value is System.Byte)
      {
        Set((Byte)value);
        return;
      }

      if(value is System.SByte)
      {
        // An sbyte is widened to Int16 and encoded through the short overload.
        Set((Int16)(System.SByte)value) ;
        return;
      }

      if(value is System.Guid)
      {
          Set(value.ToString());
          return;
      }

      if(value is System.Char)
      {
          Set(value.ToString());
          return;
      }
      throw new IRISException( new IRISError("Type out of range: " + value.GetType().FullName, "S1003"));
    }

    /// <summary>
    /// Reserves one byte per char plus the length prefix and the type byte, matching a
    /// one-byte-per-char encoding.
    /// </summary>
    internal void stuffLatin1(string s)
    {
      int stringLen = s.Length;
      checkBufferSize(stringLen + this.GetBytesForLength(stringLen) + 1);
      int oldOffset = this.m_iOffSet;
      m_iOffSet = DBList.stuffLatin1(m_aData, m_iOffSet, s, stringLen);
      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// Reserves two bytes per char. Unlike Set(string), there is no minimum of 1 and the prefix is
    /// counted once, plus one type byte.
    /// </summary>
    internal void stuffUnicode(string s)
    {
      // Need to estimate the length check buffer size prior to setting
      // in case there is a realloc
      int stringLen = s.Length*2;
      checkBufferSize(stringLen + this.GetBytesForLength(stringLen) + 1);

      int oldOffset = m_iOffSet;
      m_iOffSet = DBList.stuffUnicode(m_aData, m_iOffSet, s, s.Length);

      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// Size of the length prefix for a payload of len bytes. Example: len 6 gives 7, so 1 byte; len
    /// 300 gives 301, so 3 bytes; 70000 or more gives 7 bytes.
    /// </summary>
    private int GetBytesForLength(int len) {
      len++; // extra byte for the type
      if ( len < 255 ) {
        return 1;
      }else if ( len < 65536 ) {
        return 3;
      }
      return 7;
    }

    /// <summary>
    /// True as soon as any char is above 255, meaning the string cannot be stored at one byte per
    /// char. An empty string returns false.
    /// </summary>
    internal static bool isWide(string s) {
      int len = s.Length;
      for ( int i=0;i<len;++i) {
        if ( s[i] > 255 ) {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Decodes only the first m_iLength bytes, using the current locale.
    /// </summary>
    public override string ToString() {
      return DBList.ToString(m_aData, m_iLength, m_locale);
    }

    /// <summary>
    /// The caller's buffer must have m_iLength bytes free starting at offset.
    /// </summary>
    internal void copyData(byte[] buffer,int offset) {
      Array.Copy(m_aData,0,buffer,offset,m_iLength);
    }

    /// <summary>
    /// The end is measured against the write offset, not m_iLength, so moving m_iOffSet with reset
    /// or SetOffset changes where reading stops.
    /// </summary>
    internal bool atEnd() {
      if (m_lastReadOffSet >= m_iOffSet) {
        return true;
      }
      return false;
    }

    // Read the next element of a list
    // Return null if it is
    // a null
    internal byte[] getBytes() {      
      // 2 byte length, 1 byte type
      ListItem item = new ListItem(m_aData);
        
      m_lastReadOffSet = DBList.GetListElement(m_lastReadOffSet,item);

      if ( item.isNull ) {
        return null;
      }

      // A one-byte element holding 0 is decoded as an empty array, matching how Set writes
      // zero-length byte arrays.
      if (item.dataLength == 1 && m_aData[item.dataOffset] == '\0') {
         return new byte[0];
      }else {
        return DBList.GetByteArray(item, true);
      }
    }

    /// <summary>
    /// Expects the elements to follow two reserved bytes at originalOffset. arrayLength counts
    /// those two bytes plus the payload. Up to 255, the short form is written: total length, then
    /// type 1.
    /// </summary>
    private void wrapArray(int originalOffset) {
      int arrayLength = this.m_iLength - originalOffset;
      // + 2 for the type and terminator byte
      if (arrayLength <= 255) {
        m_aData[originalOffset]     = (byte) arrayLength;
        m_aData[originalOffset + 1] = 1;
      }
      else {
        // Add 1 for the extra terminated
        arrayLength--;
        if (arrayLength < 65536) // need an extra byte
        {
          checkBufferSize(2);
          // Array.Copy preserves overlapping ranges, so moving the payload two bytes right is
          // correct. Example: 298 payload bytes give arrayLength 300, then 299, so the header
          // becomes 0, 0x2B, 0x01, 1.
          Array.Copy(m_aData, originalOffset + 2, m_aData, originalOffset + 4, arrayLength - 1);
          m_aData[originalOffset]     = 0;
          m_aData[originalOffset + 1] = (byte)arrayLength;
          m_aData[originalOffset + 2] = (byte)(arrayLength >> 8);
          m_aData[originalOffset + 3] = 1;
          m_iLength += 2;
          m_iOffSet += 2;
        }
        else
        {
          // For payloads of 65535 bytes or more, the header grows to 8 bytes: three zero bytes, a
          // 4-byte little-endian length, and type 1.
          checkBufferSize(6);
          Array.Copy(m_aData, originalOffset + 2, m_aData, originalOffset + 8, arrayLength - 1);
          m_aData[originalOffset]     = 0;
          m_aData[originalOffset + 1] = 0;
          m_aData[originalOffset + 2] = 0;
          m_aData[originalOffset + 3] = (byte)arrayLength;
          m_aData[originalOffset + 4] = (byte)(arrayLength >> 8);
          m_aData[originalOffset + 5] = (byte)(arrayLength >> 16);
          m_aData[originalOffset + 6] = (byte)(arrayLength >> 24);
          m_aData[originalOffset + 7] = 1;
          m_iLength += 6;
          m_iOffSet += 6;
        }
      }
    }

    /// <summary>
    /// Null writes a null element. An empty array leaves arrayLength at 2, so wrapArray writes the
    /// bytes 2 and 1, the same bytes SetNull writes.
    /// </summary>
    internal void Set(string[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      // The two reserved bytes are filled in by wrapArray once the element sizes are known.
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(Int16[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(UInt16[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        // A UInt16 is widened to Int32, which holds every ushort value.
        this.Set((Int32) array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(Int32[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(UInt32[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        // A UInt32 is widened to Int64 so values above int.MaxValue stay positive.
        this.Set((Int64) array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(Int64[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(UInt64[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(Boolean[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(Single[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    internal void Set(Double[] array) {
      if(array == null) {
        this.SetNull();
        return;
      }
      int originalOffset = m_iOffSet;
      m_iOffSet += 2; // Leave room for the header
      m_iLength += 2; // Leave room for the header

      for (int i=0; i < array.Length; i++) {
        this.Set(array[i]);
      }

      this.wrapArray(originalOffset);
    }

    // The Set() overloads do not cover many typical types.
    // This method is a catch-all that does its best to handle all types.
    internal void Set(object obj) {
      if(obj == null) {
        this.SetNull();
      }
      else if (obj is string) {
        this.Set((string) obj);
      }
      else if (obj is Int32) {
        this.Set((Int32) obj);
      }
      else if (obj is Int64) {
        this.Set((Int64) obj);
      }
      else if (obj is Int16) {
        this.Set((Int16) obj);
      }
      else if (obj is UInt32) {
        this.Set((Int64) (UInt32) obj);
      }
      else if (obj is UInt64) {
        this.Set((UInt64) obj);
      }
      else if (obj is UInt16) {
        this.Set((Int32) (UInt16) obj);
      }
      else if (obj is Double) {
        this.Set((Double) obj);
      }
      else if (obj is Single) {
        this.Set((Single) obj);
      }
      else if (obj is byte[]) {
        this.Set((byte[]) obj);
      }
      else if (obj is char[]) {
        this.Set(new string((char[]) obj));
      }
      else if (obj is IRISListBuilder) {
        this.Set((IRISListBuilder) obj);
      }
      else if ((obj is DateTime)) {
        this.Set(((DateTime)obj).ToString());
      }
      else if ((obj is Decimal)) {
        this.Set(((Decimal)obj).ToString());
      }
      else if (obj is IRISList) {
        IRISList InIris = (IRISList) obj;
        // Embeds the first Size() bytes of the IRISList's buffer as one byte-array element.
        this.Set(InIris.getBuffer(), InIris.Size());
      }
      else {
        throw new Exception("Type " + obj.GetType().FullName + " cannot be appended to List.");
      }
    }

    internal void Set(UInt64 l) {
      // 2 byte length, 1 byte type, 8 for the long = 11
      checkBufferSize(10);

      int oldOffset = m_iOffSet;
      // DBList.SetULong encodes the value, and the length grows by the bytes it reports.
      m_iOffSet = DBList.SetULong(m_aData, m_iOffSet, l);
      m_iLength += m_iOffSet - oldOffset;
    }

    /// <summary>
    /// if inside a collection you need to first check if the data is big enough
    /// since this method expects it to already be there (to avoid growing the buffer)
    /// </summary>
    internal void SaveCurrentOffSet()
    {
      // Call this before writing the element whose type will be rewritten, then call one of the
      // SetSavedOffSetType methods after the element is written.
      m_iSavedOffSet = m_iOffSet;
    }

    internal void SetSavedOffSetTypeAsPassByReference()
    {
      // Rewrites, through DBList, the element that starts at the saved offset; the length and
      // offsets are left unchanged.
      DBList.SetTypeAsPassByReference(m_aData, m_iSavedOffSet);
    }

    internal void SetSavedOffSetTypeAsLegacyOref()
    {
      // Same as the pass-by-reference variant, except DBList marks the element as a legacy oref.
      DBList.SetTypeAsLegacyOref(m_aData, m_iSavedOffSet);
    }
  }
}
