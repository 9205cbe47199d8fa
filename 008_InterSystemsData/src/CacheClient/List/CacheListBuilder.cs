using System;
using System.Globalization;
using System.Text;
namespace InterSystems.Data.CacheClient.List
{
	/// <summary>
	/// Builds a list...
	/// </summary>
	public class CacheListBuilder
	{
		/// <summary>
		/// Initial capacity for the default constructor; larger sizes come from growBuffer.
		/// </summary>
		private static int CHUNKSIZE = 256;
		private int		m_BucketSize		= 1024;
		private bool	m_IEEEDouble		= true;
		protected byte[] m_aData;
		protected int m_iLength;			// length of the data in the buffer
		protected int m_iOffSet;			// offset into data
		/// <summary>
		/// Only reset by clearList here; no shown member reads it.
		/// </summary>
		protected int m_lastReadOffSet;		// the last offset to a read,
											// used b/c the currentbuffer is not
											// updated after an action is
											// performed until the end of a buffer
											// read
		private Encoding m_locale;

		public CacheListBuilder (Encoding locale)
		{
			m_aData = new byte[CHUNKSIZE];
			m_iLength = 0;
			m_locale = locale;
        }
		
		public CacheListBuilder (int nLen, Encoding locale)
		{
			m_aData = new byte[nLen];
			m_iLength = 0;
			m_locale = locale;
		}
		
		public byte[] GetBuffer ()
		{
			return m_aData;
		}

		public void clearList()
		{
			m_iLength = 0;
			m_iOffSet = 0;
			m_lastReadOffSet = 0;
		}

		public static int LARGE_INITIAL_SIZE = 100000;

		/// <summary>
		/// Returns the length
		/// of the data
		/// </summary>
		public int GetLength()
		{
			return m_iLength;
		}
		
		public void SetLocale (Encoding locale)
		{
			m_locale = locale;
		}
		
		internal Encoding GetLocale()
		{
			  return m_locale;
		}
		
		/// <summary>
		/// Trims the buffer to the length of the data
		/// </summary>
		public CacheListBuilder Trim ()
		{
			byte [] aData = new byte[m_iLength];
			ListUtil.copyByteArray(m_aData, 0, aData, 0, m_iLength);
			m_aData = aData;
			return this;
		}

		/// <summary>
		/// this function checks if it's ok to add more data to the buffer, if
		/// the buffer can't hold it already it grows it by the addition amount
		/// </summary>
		/// <param name="additional"></param>
		private void checkBufferSize(int additional)
		{
			// if we still don't have room, grow the buffer to the size requested	
			if((m_iOffSet + additional) > m_aData.Length)
				growBuffer(m_iOffSet + additional);
		}
		
		/// <summary>
		/// Copies at m_iLength but checks capacity at m_iOffSet; both agree only while the offset
		/// equals the length.
		/// </summary>
		public void Append (CacheListBuilder list)
		{
			int nLen = list.m_iLength;
			checkBufferSize(nLen);
			ListUtil.copyByteArray(
				list.m_aData, 0, m_aData, m_iLength, nLen);
			m_iLength += nLen;
			m_iOffSet += nLen;
		}
		
		public void Append (byte[] byteArray)
		{
			int nLen = byteArray.Length;
			checkBufferSize(nLen);
			ListUtil.copyByteArray(byteArray, 0, m_aData, m_iLength, nLen);
			m_iOffSet += nLen;
			m_iLength += nLen;
		}

		/// <summary>
		/// grows the buffer to the needed size + a little bit of padding
		/// </summary>
		/// <param name="needed"></param>
		private void growBuffer(int needed)
		{
			// Adds one sixteenth as slack, then rounds up to a multiple of the bucket size, which
			// must stay a power of two for the mask to work. Example: needed 3000, bucket 1024
			// gives 3000+187+1023 masked to 4096.
			needed = needed + (needed >> 4) + m_BucketSize - 1 & ~(m_BucketSize-1);
			// Doubling the bucket on each growth makes repeated growth less frequent for large
			// rows.
			m_BucketSize *= 2;
			// needed should be positive
			if(needed < 0)
				throw new CacheException(new CacheError("Exceeded maximum amount of memory that can be allocated for a given row."));
			byte[] newBuffer = new byte[needed];
			ListUtil.copyByteArray(m_aData, 0, newBuffer,0,m_iLength);
			m_aData = newBuffer;
		}

		/// <summary>
		/// this function takes a list from the middleware as the buffer,
		/// without copying it
		/// </summary>
		/// <param name="byteArray"></param>
		public void SetList (byte[] byteArray)
		{
			if (byteArray == null)
			{
				SetNull ();
			}
			else
			{
				m_aData = byteArray;
				m_iLength = byteArray.Length;
				m_iOffSet = 0;
			}
		}

		/// <summary>
		/// Return actual data.
		/// </summary>
		public byte[] GetData()
		{
			byte[] b = new byte[m_iLength];
			ListUtil.copyByteArray(m_aData, 0, b, 0, m_iLength);			
			return b;
		}
		private void reSet ()
		{
			m_iOffSet = 0;
		}
		
		private int GetInt ()
		{
			ListItem li = new ListItem(m_aData);
			m_iOffSet = CacheList.GetListElement (m_iOffSet, li);
			return CacheList.GetInt (li);
		}

		private string GetString ()
		{
			ListItem li = new ListItem(m_aData);
			m_iOffSet = CacheList.GetListElement (m_iOffSet, li);
			return CacheList.GetString (li, m_locale);
		}

		/// <summary>
		/// Writes the two-byte null element: length 2 followed by type 1.
		/// </summary>
		public void SetNull ()
		{
			checkBufferSize(2);
			m_aData[m_iOffSet++] = 2;
			m_aData[m_iOffSet++] = 1;
			m_iLength += 2;
		}

		/// <summary>
		/// sets an integer type into the buffer at the current position
		/// </summary>
		/// <param name="i"></param>
		public void Set (int i)
		{
			// Six bytes is the reservation made here for an integer element including its header.
			checkBufferSize(6);
			int old = m_iOffSet;
			m_iOffSet = CacheList.SetInt (m_aData, m_iOffSet, i);
			m_iLength += m_iOffSet - old;
		}

		/// <summary>
		/// sets an integer type into the buffer at the current position
		/// </summary>
		/// <param name="i"></param>
		public void Set (short i)
		{
			checkBufferSize(6);
			int old = m_iOffSet;
			m_iOffSet = CacheList.SetInt (m_aData, m_iOffSet, i);
			m_iLength += m_iOffSet - old;
		}

		public void Set (byte value)
		{
			Set ((int) value);
		}

		/// <summary>
		/// sets a string onto the buffer
		/// </summary>
		/// <param name="s"></param>
		public void Set (String s)
		{
			if (s == null)
			{
				SetNull ();
			}
			else
			{
				// if it has only non-latin characters in the UTF-8 decomposition,
				// the length will be 1.5 times the twice the number of unicode
				// characters (i.e. use 2L)
				int len = s.Length * 2;
				if(len == 0)
					len = 1;
				checkBufferSize(len + GetBytesForLength(len) + 1);
				int old = m_iOffSet;
				m_iOffSet = CacheList.SetString (m_aData, m_iOffSet, s, m_locale);
				m_iLength += m_iOffSet - old;
			}
		}

		/// <summary>
		/// sets a long onto the buffer
		/// </summary>
		/// <param name="l"></param>
		public void Set(long l )
		{
			checkBufferSize(10);
			int old = m_iOffSet;
			m_iOffSet = CacheList.SetLong (m_aData, m_iOffSet, l);
			m_iLength += m_iOffSet - old;
			return;
		}

		public void Set(double d)
		{
			checkBufferSize(10);
			int old = m_iOffSet;
			m_iOffSet = CacheList.SetDouble(m_aData, m_iOffSet, d, m_IEEEDouble);
			m_iLength += m_iOffSet - old;
		}

		public void Set (float f)
		{
			double d = f;
			Set (d);
		}
		public void Set (byte[] b)
		{
			if (b == null)
			{
				SetNull ();
			}
			else
			{
				int len = b.Length;
				checkBufferSize(len + GetBytesForLength(len) + 1);
				int old = m_iOffSet;
				// An empty array is written as the empty string element rather than a zero-length
				// byte element.
				if (len == 0)
					m_iOffSet = CacheList.stuffEmptyString (m_aData, m_iOffSet);
				else
					m_iOffSet = CacheList.SetByteArray (m_aData, m_iOffSet, b, len);
				m_iLength += m_iOffSet - old;
			}
		}

		public void Set (CacheListBuilder list)
		{
			if (list == null )
			{
				SetNull ();
			}
			else
			{
				// Nests the other list as one byte-array element; only the first m_iLength bytes
				// of its array are written.
				checkBufferSize(list.m_iLength + GetBytesForLength(list.m_iLength) + 1); // header sized by length
				int old = m_iOffSet;
				m_iOffSet = CacheList.SetByteArray ( m_aData, m_iOffSet,
					list.m_aData, list.m_iLength);
				m_iLength += m_iOffSet - old;
			}
		}

		public void Set (Boolean BooleanValue)
		{
			int old = m_iOffSet;
			checkBufferSize(4);
			m_iOffSet = CacheList.SetBool (m_aData, m_iOffSet, BooleanValue);
			m_iLength += m_iOffSet - old;
		}

		/// <summary>
		/// Sets the DateTime value into a list
		/// </summary>
		/// <param name="value">DateTime value</param>
		public void Set (DateTime value)
		{
			SetDate(value);
		}
		
		/// <summary>
		/// Sets the dateTime into a date list
		/// </summary>
		/// <param name="value"></param>
		public void SetDate (DateTime value)
		{
			checkBufferSize(10);
			int old = m_iOffSet;			
			m_iOffSet = CacheList.SetDate (m_aData, m_iOffSet, value);
			m_iLength += m_iOffSet - old;
		}		
		
		
		/// <summary>
		/// Sets the dateTime into a time list
		/// </summary>
		/// <param name="value"></param>
		public void SetTime (DateTime value)
		{
			checkBufferSize(8);
			int old = m_iOffSet;			
			m_iOffSet = CacheList.SetTime (m_aData, m_iOffSet, value);
			m_iLength += m_iOffSet - old;
		}
		
		public void SetTimestamp (DateTime value)
		{
			checkBufferSize(28);
			int old = m_iOffSet;			
			m_iOffSet = CacheList.SetTimestamp (m_aData, m_iOffSet, value);
			m_iLength += m_iOffSet - old;
		}
		
		public void SetUndefined ()
		{
			checkBufferSize(32);
			int old = m_iOffSet;			
			m_iOffSet = CacheList.SetUndefined (m_aData, m_iOffSet);
			m_iLength += m_iOffSet - old;
		}
		
		///<summary> Works for string, long, double, Bool, and date types
		/// </summary>
		public void SetObject (Object value)
		{
			if (value == null)
			{
				SetNull();
				return;
			}
			
			if (value is String)
				Set((string)value);
			else if (value is int)
				Set ((int)value);
			else if (value is double)
				Set ((double)value);
			else if (value is float)
				Set (((float)value).ToString(NumberFormatInfo.InvariantInfo));
			else if (value is decimal)
				Set (((decimal)value).ToString(NumberFormatInfo.InvariantInfo));
			else if (value is bool)
				Set ((bool)value);
			else if (value is DateTime)
				SetTimestamp ((DateTime)value);
			else if (value is TimeSpan)
			{
				TimeSpan ts = (TimeSpan) value;
				string time = ts.Hours.ToString("00") + ":" + 
						ts.Minutes.ToString("00")+ ":" +
						ts.Seconds.ToString("00");
				Set (time);
			}
			else if (value is byte[])
				Set ((byte[]) value);
			else if (value is char[])
				Set (new String((char[]) value));
 			else if (value is CacheListBuilder)
 				Set ((CacheListBuilder) value);
			else if (value is byte)
				Set ((byte) value);
			else if (value is Int64)
				Set ((Int64) value);
			else if (value is Guid)
				Set (value.ToString());
			else if (value is char)
				Set (value.ToString());
			else
				throw new CacheException(new CacheError("Type out of range: " + value.GetType().FullName, "S1003"));
		}
		
		internal void stuffLatin1(string s)
		{
			int len = s.Length;		// Length of String is a unicode char count
			checkBufferSize( len + GetBytesForLength(len) + 1 );
			int old = m_iOffSet;
			m_iOffSet = CacheList.stuffLatin1(m_aData, m_iOffSet, s, len);
			m_iLength += m_iOffSet - old;
		}
		
		internal void stuffUnicode(string s)
		{
			int len = s.Length * 2;
			checkBufferSize( len + GetBytesForLength(len) + 1 );
			int old = m_iOffSet;
			m_iOffSet = CacheList.stuffUnicode(m_aData, m_iOffSet, s, s.Length);
			m_iLength += m_iOffSet - old;

		}
		
		/// <summary>
		/// Estimates header bytes for a payload of len bytes: one byte below 254, three below
		/// 65535, seven otherwise. Example: 300 gives 3.
		/// </summary>
		private int GetBytesForLength(int len)
		{
			len++;
			if ( len < 255 )
			{
				return 1;
			}
			if ( len < 65536 )
			{
				return 3;
			}
			return 7;
		}

		/// <summary>
		/// True when any character is beyond the single-byte range 0 to 255, which forces two-byte
		/// encoding.
		/// </summary>
		internal static bool isWide(String s)
		{
			int len = s.Length;
			for(int i = 0; i < len; i++)
			{
				if(s[i] > 255)
					return true;
			}
			return false;
		}
		
		public new string ToString ()
		{
			return CacheList.ToString (m_aData, m_iLength, m_locale);
		}
	}
}
