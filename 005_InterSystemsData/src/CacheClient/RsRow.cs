namespace  InterSystems.Data.CacheClient
{
	

	/// <summary>
	/// This class handles the rows returned in the data reader.
	/// </summary>
	internal class RsRow
	{
		internal int[] rowIndex = null;
		internal object[] items = null;
		internal bool newBuffer;
		internal bool partialIndex;
		private int colCount;
		private int firstOffset;

		internal RsRow(int count, int offset)
		{
			colCount = count;
			firstOffset = offset;
			newBuffer = true;
			partialIndex = false;
		}

		/// <summary>
		/// Assigns a new rowIndex array then sets the shared rowIndex to the new array.  This
		/// way, the shared rowIndex is never modified, but simply plugged in to have the new 
		/// index array.
		/// </summary>
		/// <param name="index">The new index array.</param>
		private void Update(int[] index)
		{
			newBuffer = false;
			// set the items array to the column count
			items = new object[colCount];
			// set the rowOffsets to the new index array
			System.Threading.Interlocked.Exchange(ref rowIndex, index);
		}

		/// <summary>
		/// The RsRow.indexRow(byte[], int) method analyzes an array of bytes to determine
		/// if a complete Cache row for a data reader is available.
		/// </summary>
		/// <param name="buffer">The byte array to parse for rows.</param>
		/// <param name="Length">The length of the array passed in to be searched.</param>
		/// <returns>Returns true if a full row could be parsed out, otherwise returns false.</returns>
		protected internal bool indexRow(byte[] buffer, int Length)
		{
			int off = 0;
			int i = 0;
			int[] rowOffsets = new int[colCount+1];

			if (newBuffer == true)
			{
				off = firstOffset;
				firstOffset = 0;
			}
			else
			{
				// Continues from where the previous row ended in the same buffer.
				off = rowIndex[colCount];
			}
			partialIndex = false;
			for (; i <= colCount; i++)
			{
				// if we are close to the length fail because we don't have enough data
				// this means that we haven't rolled over yet!  We need more data!
				if (off >= Length)
				{
					if (i != 0)
					{
						partialIndex = true;
						if ((newBuffer) && (rowIndex != null)) rowIndex[colCount] = 0;
					}
					else
					{
						if (rowIndex != null) rowIndex[colCount] = 0;
					}
					return (false);
				}
				if (i == 0)
				{
					rowOffsets[0] = off;
				}
				else
				{
					// A nonzero first byte is the item's total length, prefix included.
					if (buffer[off] != 0)         // short generic
						off = off + (buffer[off]  & 0xFF);
					else if ((buffer[off + 1] == 0) && (buffer[off + 2] == 0))
					{                                    // long text, ISCCStream or ISCCBinary
						// Long items use three length bytes plus a 7-byte prefix, e.g. 03 00 00 →
						// 3 + 7 = 10 bytes; if those bytes are not all present, off is left
						// unchanged.
						if (off+6<Length)
							off = off + (buffer[off + 3] & 0xFF) + ((buffer[off + 4] & 0xFF) << 8) + ((buffer[off + 5] & 0xFF) << 16) + 7;
					}
					else if ((off+2<Length))                            // long string
						off = off + (buffer[off + 1] & 0xFF) + ((buffer[off + 2] & 0xFF) << 8) + 3;	

					rowOffsets[i] = off;
				}
			}
			// move our array around
			Update(rowOffsets);
			return (true);
		}
	}
}
