using System;
using System.Collections;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient {
  /**
   * A class to support:
   *  (1) a list for holding column data as they are retrieved;
   *  (2) an index array that specifies the location for each
   *      column in the buffer.
   */
  internal class RsRow {

    // Array of record boundary offsets for each property in the row
    internal int[] rowIndex;

    // Subset of of row columns to be returned in the
    // FastSelectResultSet
    internal int[] colIndex;

    // Temporary holding area for offsets in the order
    // they are returned by server
    internal int[] colIndexOffsets;

    // True when the row is indexed for a Fast Select
    internal bool m_fastSelect;

    // Temporary class to hold parameters that are returned
    // from calls to GetList()
    internal ListItem li;

    // This holds the object fields for the row
    internal object[] items;

    // This variable is used to determine which rows will have a new row index
    internal bool newBuffer;

    // This variable is used to stop indexing for columns that have
    // a size greater than the msgSize and tests for this during next fetch to
    // check for correct complete index or reallocate buffer.
    internal bool partialIndex;

    // column count
    private int colCount;

    // first offset in returned buffer
    private int firstOffset;

    /**
     * Alternate constructor for when RsRow is generalized
     * @param count is the size of the index array
     */
    internal RsRow(int count, int offset) {
      colCount = count;
      firstOffset = offset;
      newBuffer = true;
      partialIndex = false;
    }

    /**
     * Allocate space for an Fast Select index.
     * @param cols A list of columns that specify the
     *			Fast Select set.
     */
    internal RsRow(ArrayList cols, int rowcount, int offset) {
      int x = cols.Count;

      // slotPosition is 1-based; colIndex holds 0-based positions into the full row's offset
      // array.
      colIndex = new int[x];
      for (int i = 0; i < x; i++) {
        colIndex[i] = ((Column)cols[i]).slotPosition - 1;
      }

      m_fastSelect = true;

      // Temporary holding place for return values for GetList()
      li = null;

      colCount = rowcount;
      firstOffset = offset;
      newBuffer = true;
      partialIndex = false;
    }

    /**
     * This method adds the buffer locations of the available row columns identified by calling GetLoc().
     */
    private void Update(int[] index) {
      // Marks the buffer as consumed, so the next indexRow continues from the end of this row
      // instead of firstOffset.
      newBuffer = false;
      // the number of objects returned only 
      //  takes the subset of what will be returned if this is a Fast Select
      if (m_fastSelect) {
        int length = colIndex.Length;
        // One extra slot holds the row's end offset, which the next indexRow call reads as its
        // starting point.
        colIndexOffsets = new int[length + 1];

        for (int i = 0; i < length; i++) {
          // Offsets will be sorted according to column boundaries
          colIndexOffsets[i] = index[colIndex[i]];
        }

        // Add the nextOffset from server to the end of buffer
        colIndexOffsets[length] = li.nextOffset;

        items = new object[length];

        // The finished array is swapped in as one reference, so a reader never sees a half-built
        // index.
        System.Threading.Interlocked.Exchange(ref rowIndex, colIndexOffsets);
      } else {
        items = new object[index.Length];
        System.Threading.Interlocked.Exchange(ref rowIndex, index);
      }
    }

    /// <summary>
    /// Records where each column starts in the buffer. Returns false when the row does not fit in
    /// the first Length bytes. cachedIndex holds colCount + 1 entries: the row start, then the end
    /// of each column.
    /// </summary>
    protected internal bool indexRow(byte[] buffer, int Length) {
      int idx = 0;   // Index into a field
      int p = 0;    // Index into the Column array
      int[] cachedIndex;

      cachedIndex = new int[colCount + 1];

      // Get the initial offset

      if (newBuffer) {
        // firstOffset applies only to the first row; it is zeroed so later buffers are indexed
        // from the start.
        idx = firstOffset;
        firstOffset = 0;
      } else {
        idx = rowIndex[rowIndex.Length - 1];
      }

      partialIndex = false;
      if (m_fastSelect) {
        if (idx < Length) {
          // This object holds the return values from GetList()
          if (li == null) {
            li = new ListItem();
          }
          li.nextOffset = idx;

          // This call will return the first index in the row.
          idx = IRISListUtil.GetListLenTypeNextoffset(buffer, idx, li);

          // Set the reference to the next offset in this buffer
          Length = li.nextOffset;

          // If we have returned a zero length list then we are pointing to
          // a null element in the list
          if (li.dataLength == 0) {

            // Set all rows indexed by colCount to empty
            for (; p < colCount; p++) {
              cachedIndex[p] = -1;
            }

            Update(cachedIndex);
            return true;
          }
        } else {
          if (rowIndex != null) {
            // Resetting the stored end offset to 0 makes the next call start at the beginning of
            // the next buffer.
            rowIndex[rowIndex.Length - 1] = 0;
          }
          return false;
        }
      }

      while (p <= colCount) {
        if (idx >= Length) {

          if (p != 0) {
            if (m_fastSelect) {
              // Columns the walk did not reach are set to -1 and the row is still reported as
              // indexed.
              for (; p <= colCount; p++) {
                cachedIndex[p - 1] = -1;
              }
              Update(cachedIndex);
              return true;
            } else {
              // bigger than (pBuffAllocated * MessageSize)
              partialIndex = true;
              if (newBuffer && rowIndex != null) {
                rowIndex[rowIndex.Length - 1] = 0;
              }
            }
          } else {
            if (rowIndex != null) {
              rowIndex[rowIndex.Length - 1] = 0;
            }
          }
          return false;
        }

        if (p == 0) {
          cachedIndex[0] = idx;
          p++;
          continue;
        }

        // A nonzero first byte is the whole element length, 1 to 255 bytes.
        if (buffer[idx] != 0) {
          idx += buffer[idx] & 0xff;
        } else {
          // A zero byte followed by two more zeros means a 3-byte little-endian length in bytes
          // 3-5 plus a 7-byte header.
          if (buffer[idx + 1] == 0 && buffer[idx + 2] == 0) {
            if (idx + 6 < Length) {
              idx += ((buffer[idx + 3] & 0xff) | ((buffer[idx + 4] & 0xff) << 8) | ((buffer[idx + 5] & 0xff) << 16)) + 7;
            }
          } else {
            if (idx + 2 < Length) {
              // Otherwise the length is 2 bytes little-endian plus a 3-byte header. For example,
              // 00 2C 01 gives 300, so the walk advances 303 bytes.
              idx += ((((int)buffer[idx + 2]) << 8) | ((int)buffer[idx + 1] & 0xff)) + 3;
            }
          }
        }

        cachedIndex[p] = idx;
        p++;
      }

      // Record boundaries for requested columns as they
      // appear print in buffer
      Update(cachedIndex);
      return true;
    }
  }
}
