/*
 * Provides a scrollable cursor over a server-side static result set, fetching rows in batches.
 * Every cursor move ends in staticFetch, which sends a start row and batch size, then sets
 * currentRow, lastFetchedRow and, on the final batch, lastRow from the reply. Read steps through
 * the buffered rows and fetches again when they run out. absolute and relative call last first if
 * lastRow is still unknown.
 */
namespace InterSystems.Data.CacheClient
{
	using System;

	internal class CacheStaticResultSet : CacheDataReader
	{
		/// <summary>
		/// Row number of the last row, or -1 until a final-batch reply or last sets it.
		/// </summary>
		protected internal int lastRow;
		/// <summary>
		/// Highest row number in the current buffer; Read fetches again once currentRow reaches it.
		/// </summary>
		protected internal int lastFetchedRow;

		internal CacheStaticResultSet(CacheCommand stmt)
			: base(stmt)
		{
			lastRow = -1;
			lastFetchedRow = 0;
		}

		public override bool Read()
		{
			if (currentRow == 0)
				return staticFetch(1, command.fetchSize);

			if (isAfterLast_Renamed_Field ||
				lastRow != -1 &&
				currentRow > lastRow)
				return false;

			// Reaching the known last row sets the after-last flag, so later calls return false at
			// once.
			if (currentRow == lastRow)
			{
				isAfterLast_Renamed_Field = true;
				return false;
			}

			// Buffer exhausted: stop if the final batch already came, else fetch from the next
			// row; with rows 11-20 buffered, row 20 fetches from 21.
			if (currentRow == lastFetchedRow)
			{
				if (command.fetchDone)
				{
					isAfterLast_Renamed_Field = true;
					return false;
				}

				return staticFetch(currentRow + 1, command.fetchSize);
			}

			// advance to the 1st column on the next row
			currentColumn = command.inMessage.wire.advance(currentColumn, command.columns.Count);
			// Unless advance returns the column count, Read does not step within the buffer; it
			// ends or fetches from the next row instead.
			if (currentColumn != command.columns.Count)
			{
				if (command.fetchDone)
				{
					isAfterLast_Renamed_Field = true;
					return false;
				}

				return staticFetch(currentRow + 1, command.fetchSize);
			}


			currentColumn = 1;
			command.inMessage.wire.saveCurrentRowPosition();
			currentRow++;

			return true;
		} //	Read


		public virtual bool isBeforeFirst()
		{
			return currentRow == 0;
		} //	isBeforeFirst


		public virtual bool isAfterLast()
		{
			return isAfterLast_Renamed_Field;
		} //	isAfterLast


		public virtual bool isFirst()
		{
			return currentRow == 1;
		} //	isFirst


		public virtual bool isLast()
		{
			return (lastRow == currentRow);
		} //	isLast


		public virtual void beforeFirst()
		{
			lock (this)
			{
				lock (command)
				{
					command.fetchDone = false;
				}
				currentRow = 0;
				lastFetchedRow = 0;
				isAfterLast_Renamed_Field = false;
			} // lock()
		} //	beforeFirst


		public virtual void afterLast()
		{
			lock (this)
			{
				lock (command)
				{
					command.fetchDone = false;
				}
				if (!isAfterLast_Renamed_Field)
				{
					// last leaves the cursor on lastRow, so the following Read sets the after-last
					// flag.
					last();
					Read();
				}
			} // lock()
		} //	afterLast


		public virtual bool first()
		{
			lock (this)
			{
				lock (command)
				{
					command.fetchDone = false;
				}
				return staticFetch(1, command.fetchSize);
			} // lock()
		} //	first


		public virtual bool last()
		{
			lock (this)
			{
				isAfterLast_Renamed_Field = false;
				lock (command)
				{
					command.fetchDone = false;
				}
				// Offset 0 with size 1 makes staticFetch place currentRow at lastRow.
				if (!staticFetch(0, 1))
					return false;
				lastRow = currentRow;
				return true;
			} // lock()
		} //	last


		public virtual bool absolute(int row)
		{
			lock (this)
			{
				isAfterLast_Renamed_Field = false;
				lock (command)
				{
					command.fetchDone = false;
				}
				if (row == 0)
					throw new CacheException(new CacheError("Invalid cursor position"));
				if (row == 1)
					return first();
				if (row == -1)
					return last();

				//	go to the end in order to know the last row number
				if (lastRow == -1)
				{
					// last moves the cursor, so the row is saved and restored; only lastRow is
					// wanted.
					int temp = currentRow;

					last();
					currentRow = temp;
				} // lastRow


				if (row < 0)
				{
					// Negative rows count back from the end: with lastRow 10, row -2 gives 10 - 2
					// + 1 = 9.
					row = lastRow + row + 1;
					if (row <= 0)
					{
						currentRow = 0;
						return false;
					}

					return staticFetch(row, command.fetchSize);
				} // row < 0


				if (row > lastRow)
				{
					isAfterLast_Renamed_Field = true;
					return false;
				}

				return staticFetch(row, command.fetchSize);
			} // lock()
		} //	absolute


		public virtual bool relative(int rows)
		{
			lock (this)
			{
				if (isAfterLast_Renamed_Field ||
					currentRow == 0)
					throw new CacheException(new CacheError("Invalid cursor position"));

				lock (command)
				{
					command.fetchDone = false;
				}
				isAfterLast_Renamed_Field = false;
				if (rows == 0)
					return true;

				// The target becomes an absolute row: from row 5, rows 3 gives 8 and rows -5 gives
				// 0, which goes before the first row.
				rows += currentRow;

				if (rows <= 0)
				{
					currentRow = 0;
					return false;
				}

				if (lastRow == -1)
				{
					int temp = currentRow;
					last();

					currentRow = temp;
				} // lastRow


				if (rows > lastRow)
				{
					isAfterLast_Renamed_Field = true;
					return false;
				}

				return staticFetch(rows, command.fetchSize);
			} // lock()
		} //	relative


		public virtual bool previous()
		{
			lock (this)
			{
				lock (command)
				{
					command.fetchDone = false;
				}
				if (isAfterLast_Renamed_Field)
				{
					isAfterLast_Renamed_Field = false;
					return staticFetch(lastRow, command.fetchSize);
				} // isAfterLast

				if (currentRow <= 1)
				{
					currentRow = 0;
					return false;
				} // currentRow <= 1

				return staticFetch(currentRow - 1, command.fetchSize);
			} // lock()
		} //	previous


		public override void setFetchDirection(int direction)
		{
			if (direction != 1000)
			{
				throw new CacheException(new CacheError("Not supported", "IM001"));
			}
		} //	setFetchDirection


		public override int getFetchDirection()
		{
			return 1000;
		} //	getFetchDirection


		public override int getType()
		{
			return 1004;
		} //	getType


		public int getRow()
		{
			if (isAfterLast_Renamed_Field)
				return 0;
			return currentRow;
		} //	getRow


		protected internal virtual bool staticFetch(int offset, int size)
		{
			lock (this)
			{
				if (size == 0)
					size = 10;

				isAfterLast_Renamed_Field = false;
				command.fetchDone = false;

				// exclusively lock the connection
				lock (command._connection.messageCount)
				{
					command.outMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.FETCH_STATIC_CURSOR);
					command.outMessage.wire.set_Renamed(offset);
					command.outMessage.wire.set_Renamed(size);
					command.outMessage.send(command._connection.messageCount.Count);

					int readReturn = command.inMessage.readHeader(command.serverCursorNumber, 0, 100);

					int fetchRow = command.inMessage.wire.getInt();
					int fetchCount = command.inMessage.wire.getInt();

					// A return of 100 marks the final batch, setting fetchDone and using fetchRow
					// for lastRow and lastFetchedRow. Otherwise the buffer ends at fetchRow +
					// fetchCount - 1, so 11 and 10 give 20.
					if (readReturn == 100)
					{
						command.fetchDone = true;
						lastRow = fetchRow;
						lastFetchedRow = fetchRow;
					}
					else
						lastFetchedRow = fetchRow + fetchCount - 1;

					// Offset 0, used by last, places the cursor on lastRow.
					if (offset > 0)
						currentRow = offset;
					else
						currentRow = lastRow;

					if (fetchCount == 0)
						return false;

					currentColumn = 1;
					command.inMessage.wire.saveCurrentRowPosition();
				} //	lock on connection

				return true;
			} // lock
		} //	staticFetch

	} // CacheStaticResultSet
}
