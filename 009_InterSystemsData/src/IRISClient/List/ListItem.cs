using System;

namespace InterSystems.Data.IRISClient.List
{
	/// <summary>
	/// An item that represents an ODBC-like record with data
	/// in a byte array with the start and end of the data.
	/// </summary>
	internal class ListItem
	{
		public byte[] buffer;
		public int listBufferEnd;
		public int dataOffset;
		public int dataLength;
		public byte type;
		public bool isNull;
        public int nextOffset;
        public bool byRef;

		/// <summary>
		/// Initalizes the buffer and length of the list item.
		/// </summary>
		/// <param name="inBuffer">Byte array with the message.</param>
		/// <param name="listEnd">The length of the message.</param>
        public ListItem(byte[] inBuffer, int listEnd)
        {
			buffer = inBuffer;
			listBufferEnd = listEnd;
		}

		internal ListItem() { }

		internal ListItem(byte[] inBuffer)
		{
			this.buffer = inBuffer;
			this.listBufferEnd = inBuffer.Length;
		}

		/// <summary>
		/// Copies the cursor fields but not dataLength or byRef, so dataLength is 0 until the copy
		/// is decoded again.
		/// </summary>
		internal ListItem(ListItem item)
		{
			this.buffer = item.buffer;
			this.listBufferEnd = item.listBufferEnd;
			this.nextOffset = item.nextOffset;
			this.dataOffset = item.dataOffset;
			this.type = item.type;
			this.isNull = item.isNull;
        }


        internal bool hasNext()
        {
            if (this.listBufferEnd > this.nextOffset) return true;

            return false;
		}

        /// <summary>
        /// MemberwiseClone copies all fields but shares the buffer array.
        /// </summary>
        internal ListItem clone()
        {
            try
            {
                return (ListItem) this.MemberwiseClone();
            } 
            catch (Exception ex)
            {
                return new ListItem(buffer, listBufferEnd);
            }
		}
	}
}
