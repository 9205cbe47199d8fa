/*
 * Builds an outgoing list message. writeHeader creates a fresh MsgHeader and rewinds the write
 * position, and values are then appended through the inherited Set methods. setSQLText writes
 * statement text as a chunk count followed by the chunk elements.
 */
using System;
using System.Text;
namespace InterSystems.Data.CacheClient.List
{
	/// <summary>
	/// Subclass of CacheListBuilder that retains info required to write directly 
	/// to TCP.
	/// </summary>
	internal class CacheBufferWrite : CacheListBuilder
	{		
		private static int STREAM_BUF_SIZE = 32768;
		private static int maxBufferSize = 65536;
		private MsgHeader m_Header;
		
		private int maxFieldSize;
		
		private CacheBufferWrite (Encoding locale) : base (locale) {}
		
		private CacheBufferWrite (int nLen, Encoding locale) :
			base(nLen, locale)
		{
		}
		
		private new void clearList()
		{
			base.clearList();
			m_Header = null;
		}

		private void setConnectionInfo( ConnectionInformation info)
		{
			SetLocale (info.serverLocale);
		}

		private void writeHeader(int statementID, byte[] type)
		{
			// Resets length and offset but not the byte array, so later writes overwrite earlier
			// content from index 0.
			m_Header = new MsgHeader();
			m_Header.StatementID = statementID;
			m_Header.MsgType = type;
			m_iLength = m_iOffSet = 0;

		}

		public void writeHeader(byte[] type)
		{
			writeHeader(0, type);
		}
		
		private void set2ByteInt(int data)
		{
			CacheList.SetRaw2ByteInt(m_aData, m_iOffSet, (short)data);
			m_iOffSet += 2;
			m_iLength += 2;
		}
		
		private void setParameter(Object value)
		{
				SetObject(value);
		}

		internal void setSQLText(String sqlText)
		{
			int len = sqlText.Length;
			// Empty text becomes a single latin1 element with no count before it.
			if(len == 0)
			{
				stuffLatin1(sqlText);
				return;
			}
			int i;
			int start = 0;
			int end;
			bool isWide = CacheListBuilder.isWide(sqlText);
			// Wide text, meaning any char above 255, takes half as many chars per chunk because
			// stuffUnicode reserves two bytes each. Both limits therefore come to 31904 bytes.
			int MaxStuffLen = isWide ? 15952 : 31904;
			// Ceiling division: 40000 latin chars give 1 remainder 8096, so 2 chunks of 31904 and
			// 8096.
			int iterations = len % MaxStuffLen != 0 ? len / MaxStuffLen + 1 : (len / MaxStuffLen);
			Set(iterations);
			// Two-byte stuffing happens only under the Unicode locale with wide text; every other
			// case writes latin1 chunks.
			if(CacheList.UNICODELOCALE == GetLocale())
			{
				// if there are unicode chars stuff unicode
				if(isWide)
				{
					for(i = 1; i <= iterations; i++)
					{
						end = start + MaxStuffLen;
						if(end >len)
							end = len;
						stuffUnicode(sqlText.Substring(start, end - start));
						start = end;
					}
				}
					// just latin chars, stuff latin
				else
				{
					for(i = 1; i <= iterations; i++)
					{
						end = start + MaxStuffLen;
						if(end > len)
							end = len;
						stuffLatin1(sqlText.Substring(start, end - start));
						start = end;
					}
				}
			}
			else
			{
				for(i = 1; i <= iterations; i++)
				{
					end = start + MaxStuffLen;				
					if(end > len)
						end = len;
					stuffLatin1(sqlText.Substring(start, end - start));
					start = end;
				}
			}
		}			
	}
}
