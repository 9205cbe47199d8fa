/*
 * Position record for one element of a byte-buffer list: the buffer, its end bound, and the
 * current element's offset, length, type and null flag.
 */
using System;

namespace InterSystems.Data.CacheClient.List {
	public class ListItem
	{
		public byte[] buffer;
		public int listBufferEnd;
		public int dataOffset;
		public int dataLength;
		public int type;
		public bool isNull;
		public int nextOffset;

		public ListItem(byte[] inBuffer, int listEnd) {
			buffer = inBuffer;
			listBufferEnd = listEnd;
		}

		public ListItem(byte[] inBuffer) {
			buffer = inBuffer;
			listBufferEnd = inBuffer.Length;
		}

		/// <summary>
		/// True while nextOffset is below the end bound.
		/// </summary>
		public bool hasNext() {
			if (listBufferEnd > nextOffset)
				return true;
			return false;
		}

		public ListItem clone()	{
			try {
				return (ListItem)MemberwiseClone();
			} catch (Exception) {
				return new ListItem(buffer, listBufferEnd);
			}
		}
	}
}
