/*
 * Decodes a list buffer through one ListItem, m_item, which holds the bytes, the cursor
 * nextOffset, the end mark listBufferEnd, and the type and null flag of the last element parsed by
 * CacheList.GetListElement. Getters without an argument parse at nextOffset and store the returned
 * offset back, so successive calls walk the list. The offset overloads parse into the same m_item
 * but drop the new offset, leaving the cursor where it was. isNull reports on whichever element
 * was parsed last, so callers check it after a read.
 */
using System;
using System.Text;

namespace InterSystems.Data.CacheClient.List
{
	/// <summary>
	/// class that reads the values of a list one after the other or at a
	/// given offset
	/// </summary>
	public class CacheListReader
	{
		protected int	BUCKET_SIZE			= 1024;
		protected Encoding m_locale;
		/// <summary>
		/// Shared by every read; CacheBufferRO replaces it to swap buffers.
		/// </summary>
		protected ListItem m_item;

		public CacheListReader (Encoding Locale)
		{
			m_locale = Locale;
		}

		public CacheListReader (int iLength, Encoding Locale)
		{
			m_item = new ListItem(new byte[iLength]);
			// The end mark starts at 0, so isEnd is true until the end is moved.
			m_item.listBufferEnd = 0;
			m_locale = Locale;
		}

		public CacheListReader (byte[] buffer, int length, Encoding Locale)
		{
			m_item = new ListItem(buffer, length);
			m_locale = Locale;
		}

		public CacheListReader (CacheListBuilder List)
		{
			// Uses the builder's bytes only up to its written length, not the array's full
			// capacity.
			m_item = new ListItem(List.GetBuffer (), List.GetLength ());
			m_locale = List.GetLocale ();
		}

		public void setList (byte[] list)
		{
			m_item = new ListItem(list, list.Length);
		}
		
		/// <summary>
		/// srv side list
		/// </summary>
		/// <param name="li"></param>
		/// <param name="loc"></param>
		public CacheListReader(ListItem li, Encoding loc)
		{
			m_item = li;
			m_locale = loc;
		}

		#region LISTITEM LOGIC
		private int GetOffset ()
		{
			return m_item.nextOffset;
		}

		/// <summary>
		/// Any parsing exception becomes NoMoreDataException here; the getters below call
		/// GetListElement directly and let such exceptions through.
		/// </summary>
		public void next ()
		{
			try
			{
				m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset,
					m_item);
			}
			catch (Exception)
			{
				throw new NoMoreDataException();
			}
		}

		public int GetOffsetThenNext ()
		{
			// Returns the start of the skipped element, for example 12 for an element spanning 12
			// to 19, leaving the cursor at 20 so an offset overload can read it later.
			int old = m_item.nextOffset;
			next ();
			return old;
		}

		/// <summary>
		/// this function moves the current offset to the next offset and
		/// returns the current offset after the move
		/// </summary>
		/// <returns></returns>
		private int GetOffsetSkipOne ()
		{
			next ();
			return m_item.nextOffset;
		}

		private void setOffset (int value)
		{
			m_item.nextOffset = value;
		}

		private int GetEndLength ()
		{
			return m_item.listBufferEnd;
		}

		private int addToEndLength (int value)
		{
			return m_item.listBufferEnd += value;
		}

		/// <summary>
		/// this function checks to see if we are at the end meaning that we've
		/// reached listbuffer end
		/// </summary>
		public bool isEnd ()
		{
			// An empty list, with an end of 0, is at its end at once.
			return m_item.nextOffset >=	m_item.listBufferEnd;
		}

		private void isEndEx ()
{
			if (isEnd ())
				throw new NoMoreDataException ();
		}
		
		public bool isNull ()
		{
			return m_item.isNull;
		}

		/// <summary>
		/// Moves the cursor unchecked; true means nothing remains to read there.
		/// </summary>
		public bool jump (int offset)
		{
			m_item.nextOffset = offset;
			return (m_item.nextOffset >= m_item.listBufferEnd);
		}

		/// <summary>
		/// this function checks to see if nextOffset is at listBufferEnd. If it
		/// is, it throws NoMoreDataException
		/// </summary>
		/// <returns>
		/// the current instance of this class
		/// </returns>
		public CacheListReader GetListEx ()
		{
			if (isEnd ())
				throw new NoMoreDataException ();
			return this;
		}
		
		private bool isPastLastItem ()
		{
			// Compares the last parsed element's dataOffset, not the cursor, with the end mark.
			return m_item.dataOffset >= m_item.listBufferEnd;
		}

		public void clearList ()
{
			// Keeps the buffer and rewinds only the offsets, so the list reads as empty.
			m_item.listBufferEnd = 0;
			m_item.nextOffset    = 0;
		}
		
		public void moveToEnd ()
		{
			m_item.nextOffset = m_item.listBufferEnd;
		}
		#endregion
		
		#region GETS
		public byte[] GetBuffer ()
		{
			return m_item.buffer;
		}
		
		private byte[] GetTCPBuffer ()
		{
			return m_item.buffer;
		}
		
		public CacheListReader GetInnerList ()
		{
			// The read advances first; isNull then reports on that element, and a non-null one
			// becomes a nested reader with this locale.
			byte[] list = GetByteArray ();
			if (isNull ())
				return null;
			return new CacheListReader (new ListItem(list),	m_locale);
		}

		public bool GetBoolean (int offset)
		{
			// The following offset lands in the discarded parameter, so nextOffset stays put;
			// every offset overload below does the same.
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetBoolean (m_item);
		}

		public bool GetBoolean ()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset,
				m_item);
			return CacheList.GetBoolean (m_item);
		}

		public double GetDouble (int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetDouble (m_item);
		}

		public double GetDouble()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetDouble (m_item);
		}

		public float GetFloat (int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetFloat (m_item);
		}

		public float GetFloat()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetFloat (m_item);
		}

		public int GetInt(int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetInt (m_item);
		}

		public int GetInt()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetInt (m_item);
		}

		public long GetLong(int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetLong (m_item);
		}

		public long GetLong()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetLong (m_item);
		}

		public short GetShort(int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetShort (m_item);
		}

		public short GetShort()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetShort (m_item);
		}

		public string GetString (int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetString (m_item, m_locale);
		}

		public string GetString()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetString (m_item, m_locale);
		}

		/// <summary>
		/// Here the argument is a scale, not an offset, so this call advances the cursor.
		/// </summary>
		public decimal GetBigDecimal(int scale)
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetBigDecimal (m_item, scale);
		}

		public decimal GetBigDecimal()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetBigDecimal (m_item);
		}

		public TimeSpan GetTime (int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetTime (m_item);
		}

		public TimeSpan GetTime()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetTime (m_item);
		}

		public DateTime GetDate(int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetDate (m_item);
		}

		public DateTime GetDate()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetDate (m_item);
		}

		public DateTime GetTimestamp(int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetTimestamp (m_item);
		}

		public DateTime GetTimestamp()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset, m_item);
			return CacheList.GetTimestamp (m_item);
		}

		public byte[] GetByteArray(int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetByteArray (m_item);
		}

		public byte[] GetByteArray()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset,
				m_item);
			return CacheList.GetByteArray (m_item);
		}

		public byte GetOneByte (int offset)
		{
			offset = CacheList.GetListElement (offset, m_item);
			return CacheList.GetOneByte (m_item);
		}

		public new string ToString ()
		{
			// Declared with new, so it only runs through a CacheListReader-typed reference.
			return CacheList.ToString (m_item.buffer, m_item.listBufferEnd,
				m_locale);
		}

		public object GetObject ()
		{
			m_item.nextOffset = CacheList.GetListElement (m_item.nextOffset,
				m_item);
			// Returns plain null, not DBNull.
			if (m_item.isNull)
				return null;

			// Wire types 1 and 2 decode as string, 4 and 5 as long, and 8 as double; any other
			// type throws.
			switch (m_item.type)
			{
				case 1:
				case 2:
					return CacheList.GetString (m_item, m_locale);
				case 4:
				case 5:
					return CacheList.GetLong (m_item);
				case 8:
					return CacheList.GetDouble (m_item);
				default:
					throw new CacheException (new CacheError("Invalid type wire"));
			}
		}
		#endregion
	}
}
