/*
 * Holds one server reply as a list buffer and reads output or default parameter values from it.
 * Each constructor sizes the byte array from the header's MessageLength. Two of the constructors
 * first copy the unread tail of an earlier buffer (nextOffset up to listBufferEnd) to the front of
 * the new array. checkUndefined guards the cursor before a read. GetParameter then reads at the
 * current offset by .NET type name, while GetParameterNextValue consumes elements chosen by the
 * parameter's CacheDbType.
 */
using System;
using System.Text;
using System.Data;

namespace InterSystems.Data.CacheClient.List
{
	/// <summary>
	/// list buffer that holds a message received from the server and reads
	/// parameter values from it
	/// </summary>
	internal class CacheBufferRO : CacheListReader
	{

		internal MsgHeader	m_Header;
		/// <summary>
		/// When true, the fetch constructor starts an empty buffer instead of carrying over the
		/// previous buffer's unread bytes.
		/// </summary>
		internal bool		m_NewRow;

		private CacheBufferRO(Encoding locale) : base(locale) {}
		
		/// <summary>
		/// constructor for buffer from the server, keeps the unread part of
		/// the previous buffer when data is fetched
		/// </summary>
		/// <param name="list"></param>
		/// <param name="inHeader"></param>
		/// <param name="inLocale"></param>
		/// <param name="fetchData"></param>
		internal CacheBufferRO (CacheBufferRO list, MsgHeader inHeader, Encoding inLocale, bool fetchData) : base(inLocale)
		{
			m_Header = inHeader;

			// Example: a previous end of 100, a nextOffset of 70 and a MessageLength of 500 give
			// usedPortion 30. That makes a 530-byte array with the carried bytes at index 0, and
			// both offsets are set to 30, just after them.
			if(fetchData && list != null && !list.m_NewRow)
			{
				int usedPortion = list.m_item.listBufferEnd - list.m_item.nextOffset;
				m_item = new ListItem(new byte[inHeader.MessageLength + usedPortion]); 
				ListUtil.copyByteArray(list.m_item.buffer, list.m_item.nextOffset, this.m_item.buffer, 0, usedPortion);
				m_item.nextOffset = m_item.listBufferEnd = usedPortion;
			}
			else
			{
				m_item = new ListItem(new byte[inHeader.MessageLength]);
				m_item.nextOffset = m_item.listBufferEnd = 0;
			}
		}
		
		/// <summary>
		/// creates a new buffer with the contents of the existing buffer and the newly fetched buffer 
		/// </summary>
		/// <param name="list"></param>
		/// <param name="newList"></param>
		internal CacheBufferRO(CacheBufferRO list, CacheBufferRO newList) : base(list.m_locale)
		{
			// shallow copy of the CacheHeader
			this.m_Header = newList.m_Header;

			// With 30 unread bytes in list and a new MessageLength of 500, the merged array is 530
			// bytes. It holds list's tail at 0 to 29, then 500 bytes of newList taken from its
			// nextOffset; reading restarts at 0 with the end at 530.
			int currentLength = list.m_item.listBufferEnd - list.m_item.nextOffset;
			int newLength = newList.m_Header.MessageLength + currentLength;

			this.m_item = new ListItem(new byte[newLength]);
			
			// copy the contents of the original buffer
			ListUtil.copyByteArray(list.m_item.buffer, list.m_item.nextOffset, m_item.buffer, 0, currentLength);		
			// pad with the contents of the new buffer
			ListUtil.copyByteArray(newList.m_item.buffer, newList.m_item.nextOffset, m_item.buffer, currentLength, newLength - currentLength);
			
			this.m_item.nextOffset = 0;
			this.m_item.listBufferEnd = newLength;
		}
		
		/// <summary>
		/// Throws NoMoreDataException once the cursor reaches the end mark. For output parameters
		/// it only inspects the element already parsed into m_item, without advancing, and rejects
		/// the undefined marker with S1000. Otherwise it parses the next element and moves past it.
		/// </summary>
		internal void checkUndefined(bool update, bool output)
		{
			if(m_item.nextOffset >= m_item.listBufferEnd)
				throw new NoMoreDataException();
			if(output)
			{
				if(isUndefined())
					throw new CacheException(new CacheError("Output/Default parameter not assigned a value", "S1000"));
			}
			else
				next();
		}

		private bool isUndefined()
		{
			// A type of -1 on the parsed element is the undefined marker.
			return m_item.type == -1;
		}

		/// <summary>
		/// Reads at nextOffset through the offset overloads, which leave the cursor in place. A
		/// null element or an unlisted type name yields null.
		/// </summary>
		internal object GetParameter (string type)
		{
			if (this.m_item.isNull)
				return null;
			switch (type)
			{
				case "System.String":
					return GetString (m_item.nextOffset);
				case "System.Int32":
					return GetInt (m_item.nextOffset);
				case "System.Int64":
					return GetLong (m_item.nextOffset);
				case "System.Int16":
					return GetShort (m_item.nextOffset);
				case "System.Double":
					return GetDouble (m_item.nextOffset);
				case "System.Single":
					return GetFloat (m_item.nextOffset);
				case "System.Boolean":
					return GetBoolean (m_item.nextOffset);
				default:
					return null;
			}
		}

		internal object GetParameterNextValue (CacheParameter par)
		{
			object ret = null;
			CacheDbType type = (CacheDbType) par.type;
			if (type == CacheDbType.LongVarChar)
			{
				if (ret == null)
					return DBNull.Value;
				return ret;
			}
			else if (type == CacheDbType.LongVarBinary)
			{
				if (ret == null)
					return DBNull.Value;
				return ret;
			}

			if (m_item.isNull)
				return DBNull.Value;
			// TinyInt, SmallInt and Int all box an int, and VarBinary and TimeStamp box a byte
			// array. Unlisted types fall back to string, and each branch consumes one element.
			switch (type)
			{
				case CacheDbType.UniqueIdentifier:
				case CacheDbType.NVarChar:
					ret = GetString ();
					break;
				case CacheDbType.TinyInt:
				case CacheDbType.Int:
				case CacheDbType.SmallInt:
					ret = GetInt ();
					break;
				case CacheDbType.Double:
					// A Double bound to DbType.Single is narrowed to float after reading.
					if (par.DbType == DbType.Single)
					{
						ret = (float) GetDouble ();
					}
					else
					{
						ret = GetDouble (); 
					}
					break;
				case CacheDbType.Date:
					ret = GetDate ();
					break;
				case CacheDbType.Time:
					ret = GetTime ();
					break;
				case CacheDbType.DateTime:
					ret = GetTimestamp ();
					break;
				case CacheDbType.Bit:
					ret = GetBoolean ();
					break;
				case CacheDbType.Numeric:
				// A nonzero or user-specified scale passes par.desc.scale on; otherwise the
				// overload without a scale is used.
				if(par.scale != 0 || par._userSpecifiedScale)
					ret = GetBigDecimal (par.desc.scale);
				else
					ret = GetBigDecimal ();
					break;
				case CacheDbType.VarBinary:
				case CacheDbType.TimeStamp:
					ret = GetByteArray ();
					break;
				case CacheDbType.BigInt:
					ret = GetLong ();
					break;
				default:
					ret = GetString ();
					break;

			}
			return ret;
		}
	}
}
