/*
 * Reads typed values out of a received message body that is held as a list, and carries that
 * message's header alongside. The constructors either allocate an empty buffer sized from the
 * header or copy the previous buffer's unread tail to the front, so a split item can continue into
 * the next message. Every read positions the shared m_item (buffer, nextOffset, listBufferEnd)
 * through DBList.GetListElement and decodes it. Parameter readers map a type name or IRISDbType
 * onto one of those decoders.
 */
namespace InterSystems.Data.IRISClient.List
{
	using System;
	using System.Data;
	using System.Globalization;
	using System.IO;
	using System.Text;
	using System.Security.Principal;
	using InterSystems.Data.IRISClient.Common;

	/// <summary>
	/// Buffer extension for argument list.
	/// </summary>
	internal class IRISBufferRO : IRISListReader
	{
		internal MsgHeader Header;
		internal bool NewRow;

		private IRISBufferRO(Encoding locale) : base(locale) { /* do nothing */ }

		/// <summary>
		/// When fetchData is set and the old list is not at NewRow, unread bytes are kept. For
		/// example, 10 unread bytes and MessageLength 100 give a 110-byte buffer with nextOffset
		/// and listBufferEnd both at 10, which is where new message bytes are expected to land.
		/// </summary>
		internal IRISBufferRO(IRISBufferRO list, MsgHeader inHeader, Encoding inLocale, bool fetchData ) : base (inLocale)
		{
			Header = inHeader;
			if (fetchData && list != null && !list.NewRow)
			{
				int unReadLen = list.m_item.listBufferEnd - list.m_item.nextOffset;
				int newLen    = inHeader.MessageLength + unReadLen;
				m_item = new ListItem( new byte[ newLen ] );
				ListUtil.copyByteArray( list.m_item.buffer, list.m_item.nextOffset, m_item.buffer, 0, unReadLen );
				m_item.nextOffset = m_item.listBufferEnd = unReadLen;
			}
			else
			{
				// A negative MessageLength is clamped so the array allocation cannot fail.
				int alcLen = inHeader.MessageLength < 0 ? 0 : inHeader.MessageLength;
				m_item = new ListItem( new byte[ alcLen ] );
				m_item.nextOffset = m_item.listBufferEnd = 0;
			}
		}

		/// <summary>
		/// Joins the old list's unread tail with newList's bytes from its nextOffset. For example,
		/// 5 + 20 gives a 25-byte buffer that is read again from offset 0.
		/// </summary>
		internal IRISBufferRO(IRISBufferRO list, IRISBufferRO newList) : base (list.m_locale)
		{
			Header = newList.Header;
			int unReadLen = list.m_item.listBufferEnd - list.m_item.nextOffset;
			int newLen    = newList.Header.MessageLength + unReadLen;
			m_item = new ListItem( new byte[ newLen ] );
			ListUtil.copyByteArray( list.m_item.buffer, list.m_item.nextOffset, m_item.buffer, 0, unReadLen );
			ListUtil.copyByteArray( newList.m_item.buffer, newList.m_item.nextOffset, m_item.buffer, unReadLen, newLen - unReadLen );
			m_item.nextOffset = 0;
			m_item.listBufferEnd = newLen;
		}

		/// <summary>
		/// Adds MessageLength bytes of space and keeps every existing byte and offset, so reading
		/// resumes where it stopped.
		/// </summary>
		internal void growBuffer(MsgHeader inHeader)
		{
			int tmpLen = inHeader.MessageLength;
			byte [] tmpBuffer = new byte [ m_item.buffer.Length + tmpLen ];
			ListUtil.copyByteArray( m_item.buffer, 0, tmpBuffer, 0, m_item.buffer.Length);
			m_item.buffer = tmpBuffer;
			Header = inHeader;
		}

		internal void checkUndefined(bool update, bool output)
		{
			if ( update )
			{
				// With update set, the byte at nextOffset is taken as the current item's length,
				// so this throws when that item is the last in the buffer.
				if (m_item.nextOffset + (int) m_item.buffer[m_item.nextOffset] == m_item.listBufferEnd)
				{
					throw new NoMoreDataException();
				}
			}
			else
			{
				if (m_item.nextOffset == m_item.listBufferEnd)
				{
					throw new NoMoreDataException();
				}
			}

			if (output)
			{
				// Output parameters must carry a value, so an undefined item is an error here,
				// while input parameters just skip their slot through next().
				if (this.isUndefined())
				{
					throw new IRISException( new IRISError("Output/Default parameter not assigned a value", "S1000") );
				}
			}
			else
			{
				this.next();
			}
		}

		private bool isUndefined()
		{
			// A type byte of 0xFF marks an undefined item.
			return ( m_item.type == 0xFF );
		}

		internal Object GetParameter(String type)
		{
			if (m_item.isNull)
			{
				return null;
			}

			switch (type)
			{
				case "System.String" :  return GetString(m_item.nextOffset);
				case "System.Int32"  :  return GetInt(m_item.nextOffset);
				case "System.Int64"  :  return GetLong(m_item.nextOffset);
				case "System.Int16"  :  return GetShort(m_item.nextOffset);
				case "System.Double" :  return GetDouble(m_item.nextOffset);
				case "System.Single" :  return GetFloat(m_item.nextOffset);
				case "System.Boolean":  return GetBoolean(m_item.nextOffset);
				// Invariant culture makes '.' the decimal separator whatever the client locale is.
				case "System.Decimal":  return Decimal.Parse(GetString(m_item.nextOffset), CultureInfo.InvariantCulture);
				default              :  return null;	// to avoid C# compiler complain
			}
		}

		internal Object GetParameterNextValue(IRISParameter par)
		{
			Object obj = null;

			int type = (int) par.type;
			// obj is still null here, so both long types return DBNull.Value without reading the
			// buffer.
			if (type == (int) IRISDbType.LongVarChar)
			{
					if (obj == null)
						return System.DBNull.Value;
				else
					return obj;
			}
				 
			if (type == (int) IRISDbType.LongVarBinary)
			{
					if (obj == null)
						return System.DBNull.Value;
					else
						return obj;
			}
				
			if (isNull())
				return System.DBNull.Value;

			switch (type)
			{
				case (int) IRISDbType.UniqueIdentifier:
				case (int) IRISDbType.NVarChar: 
							{
								obj = this.GetString();
								break;
							}
				case (int) IRISDbType.TinyInt:						
				case (int) IRISDbType.Int:
				case (int) IRISDbType.SmallInt:
					{
						obj = this.GetInt();
						break;
					}

				case (int) IRISDbType.Double:
						{
							// A Single parameter still arrives as a double and is narrowed here.
							if (par.DbType == System.Data.DbType.Single)
								obj = (float)this.GetDouble();
							else
								obj = this.GetDouble();
							break;
						}
				case (int) IRISDbType.Date:
						{
							obj = this.GetDate();
							break;
						}
				case (int) IRISDbType.Time:
				{
					obj = this.GetTime();
					break;
				}
				case (int) IRISDbType.DateTime: 
				{
					obj = this.GetTimestamp();
					break;
				}
				case (int) IRISDbType.Bit: 
				{
					obj = this.GetBoolean();
					break;
				}
				case (int) IRISDbType.Numeric : 
					// Uses desc.scale when a scale is set or was given by the user. Otherwise the
					// decimal keeps its own scale.
					if ((par.scale !=0) | (par._userSpecifiedScale))
						obj = this.GetBigDecimal(par.desc.scale);
					else
						obj = this.GetBigDecimal();
					break;
				case (int) IRISDbType.VarBinary:
				case (int) IRISDbType.TimeStamp:
				{
					obj = this.GetByteArray();
					break;
				}
				case (int) IRISDbType.BigInt:
				{
					obj = this.GetLong();
					break;
				}
				default: 
				{
					obj = this.GetString();
					break;
				}
			} //switch
			return obj;
		}

		internal void ensureBuffer(int needed)
		{
			// Adds a sixteenth and rounds up to a multiple of a power-of-two BUCKET_SIZE. For
			// example, 100 with bucket 64 gives 100+6+63=169, masked to 128. Doubling the bucket
			// makes later growth coarser.
			needed = ((needed + (needed >> 4) + BUCKET_SIZE -1) & ~(BUCKET_SIZE -1));
			BUCKET_SIZE *= 2;
			byte[] newBuffer = new byte[needed];
			// Only bytes up to listBufferEnd are copied.
			ListUtil.copyByteArray(m_item.buffer, 0, newBuffer, 0, m_item.listBufferEnd);
			m_item.buffer = newBuffer;
		}

		internal int ByteArrayItemLength(int offset)
		{
			// A temporary ListItem lets the length be read without moving m_item's position.
			ListItem tmpItem = new ListItem(m_item.buffer);
			DBList.GetListElement(offset, tmpItem);
			int itmLen = tmpItem.dataLength;
			// An item of data length 1 whose byte at offset+2 is zero is reported as length 0.
			if (1 == itmLen & 0 == m_item.buffer[offset+2]) 
				return 0;
			else
				return itmLen;
		}

		internal bool isNull( int offset )
		{
			// An offset of -1 counts as null.
			if( offset == -1 )
				return true;

			ListItem tmpItem = new ListItem( m_item.buffer );
			DBList.GetListElement( offset, tmpItem );
			return tmpItem.isNull;
		}

		internal Decimal GetBigDecimal( int offset, int scale )
		{		
			// These offset readers reposition m_item itself, so later sequential reads continue
			// after this item.
			DBList.GetListElement( offset, m_item );
			return DBList.GetBigDecimal( m_item, scale );	
		}

		public String GetString( int offset )
		{
			DBList.GetListElement( offset, m_item );	
			return DBList.GetString( m_item, m_locale ); 
		}

		internal String GetString( int offset, int len )
		{
			DBList.GetListElement(offset, m_item);
			// Decodes with a null locale and then truncates to at most len characters.
			string rawString = DBList.GetString(m_item, null );
			if ( rawString.Length > len )
			{
				rawString = rawString.Substring( 0, len );
			}
			return rawString;
		}

		internal bool End
		{
			get { return (m_item.nextOffset == m_item.listBufferEnd); }
		}

		internal char[] GetNullCharacterStream( int CharLen )
		{
			try
			{
				int tmpIdx = m_item.nextOffset;
				// The string runs from nextOffset up to the first zero byte.
				int tmpLen = Array.IndexOf( m_item.buffer, (byte)0, tmpIdx ) - tmpIdx;		
				
				// Skip the ending Null byte by increase the nextOffset relatively.
				// There is ONE byte we have to skip from server due to incoming message format.
				m_item.nextOffset = tmpIdx + tmpLen + 1;

				// Always decodes as UTF-8 and ignores m_locale.
				return Encoding.UTF8.GetString( m_item.buffer, tmpIdx, tmpLen ).ToCharArray( );
			}
			catch ( IOException ex )
			{
				throw new IRISException( new IRISError( ex.Message ), null, ex );
			}
		}

		public int getHeaderCount()
		{
			// Reads Count from the header of the most recently attached message.
			return Header.Count;
		} // end getHeaderCount
	}
}
