using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// Reads a forward-only set of result data from a data source.
    /// </summary>
    public sealed class CacheDataReader : DbDataReader
    {
        #region Fields

        internal const int GET_RESULT_SET_OBJECT_INIT = 0;
        internal const int GET_RESULT_SET_OBJECT_MORE_DATA = 1;
        internal const int GET_RESULT_SET_OBJECT_CLOSE = 2;

        /// <summary>
        /// Because this is always true, every getter caches its converted value in rsRow.items for
        /// the current row.
        /// </summary>
        private static readonly bool cacheRowValues = true;
        private int currentRow = 0;
        internal bool newRow = false;
        private bool closed;		// Whether this ActiveReader has been closed.		
        private RsRow rsRow = null;
        internal InStream inMsg;
        private string cacheResultSetOref;
        private bool _isRead;                  // Whether or not the CacheDataReader has had Read called
        private bool hasStream = false;
        private bool _noMoreResults;

        internal CacheCommand command;
        internal System.Data.CommandBehavior commandBehavior;
        int recordAffected = -1;

        System.Data.DataTable schemaTable;
        #endregion

        #region Constructors
        internal CacheDataReader(CacheCommand command, System.Data.CommandBehavior commandbehavior) : this(command)
        {
            this.commandBehavior = commandbehavior;
            init();
        }

        internal CacheDataReader(CacheCommand command)
        {
            this.command = command;
            init();
        }

        private void init()
        {
            this.inMsg = this.command.inCmdMessage;
            this.currentRow = 0;
            this.rsRow = null;
            this.recordAffected = -1;
            this.closed = false;
            this._isRead = false;
            // SchemaOnly readers start with no rows, so Read returns false at once while the
            // column metadata is still available.
            if (IsBehavior(System.Data.CommandBehavior.SchemaOnly))
            {
                this._noMoreResults = true;
            }
            else
            {
                this._noMoreResults = false;
            }

            this.cacheResultSetOref = null;
            this.schemaTable = null;
        }
        #endregion

        #region Private methods
        internal void requestFetch(int Count)
        {
            // Everything that writes to outCmdMessage and bumps outstandingReads runs under the
            // messageCount lock. This keeps requests and their read counts consistent across
            // threads. Close takes the same lock.
            lock (command.Connection.messageCount)
            {
                // Each request sent here must later be matched by one header read. Close and
                // Dispose drain the reads until this count falls back to zero.
                command.outstandingReads++;
                command.nextServerNumber = Count;
                command.Connection.activeFetchStatement = command;

                if (command.isCallableStatement())
                {
                    if (command.multipleResultSets)
                    {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.MULTIPLE_RESULT_SETS_FETCH_DATA);
                    }
                    else
                    {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.STORED_PROCEDURE_FETCH_DATA);
                    }
                }
                else
                {
                    // A result set that came from a server-side result set object is fetched
                    // through GET_CACHE_RESULT_SET_OBJECT with that object's reference. An
                    // ordinary cursor uses FETCH_DATA.
                    if (cacheResultSetOref == null)
                    {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.FETCH_DATA);
                    }
                    else
                    {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.GET_CACHE_RESULT_SET_OBJECT);
                        command.outCmdMessage.wire.SetValue(cacheResultSetOref);
                        command.outCmdMessage.wire.SetValue(GET_RESULT_SET_OBJECT_MORE_DATA);
                    }
                }
                command.outCmdMessage.send(Count);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="onNewRow"></param>
        internal void fetchMoreData(bool onNewRow)
        {
            // At the end of a resultdata does nothing..
            if (command.fetchDone)
            {
                return;
            }

            ThrowIfClosed();
            inMsg.wire.NewRow = onNewRow;
            // if we need to read a new buffer set the offset to zero

            if (onNewRow)
            {
                // A new row starts reading at the beginning of the next buffer.
                inMsg.wire.Offset = 0;
            }
            else
            {
                // When a row is continued, the offset resumes just past the last indexed column.
                // The slot at index columns.Count holds the end position.
                if (rsRow.rowIndex != null)
                {
                    inMsg.wire.Offset = rsRow.rowIndex[command.columns.Count];
                }
            }

            // Read the next buffer of data.  Do this by sending another fetch message
            if (readFetch())
            {
                return;
            }

            // If we get here then we are at the end of the data
            command.fetchDone = true;
            this.command.Connection.markAsNotBeingExecuted(this.command.serverCursorNumber, this.command);

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        internal bool readFetch()
        {
            bool hasData;
            int outstanding;
            lock (command.Connection)
            {
                if (inMsg.messages.Count != 0)
                {
                    // if we end with NewRow true then move to the next message
                    if (inMsg.wire.NewRow)
                    {
                        inMsg.wire = inMsg.messages.Dequeue();
                    }
                    else
                    {
                        // When the previous buffer ended mid-row, the old and new buffers are
                        // combined into one list so that row offsets still resolve. Otherwise the
                        // new message replaces the old one.
                        inMsg.wire = new CacheROList(inMsg.wire, inMsg.messages.Dequeue());
                    }
                    // The header's error field is used as the status. A value of 0 means data, 404
                    // means the query was deleted, and anything else ends the fetch.
                    outstanding = inMsg.wire.Header.Error;
                    // Another command may have taken over the connection's fetch slot. In that
                    // case its outstanding fetches are drained before this command queues its next
                    // request.
                    if (outstanding == 0 && !object.ReferenceEquals(command.Connection.activeFetchStatement, command))
                    {
                        command.Connection.checkOutStandingFetches();
                    }
                    if (outstanding == 0)
                    {
                        // A fresh fetch is requested while the queued message is consumed, so the
                        // next buffer is already on its way before it is needed.
                        requestFetch(command.Connection.messageCount.Count);
                    }
                }
                else
                {
                    // With nothing queued, the call blocks on the wire for the next reply header.
                    outstanding = inMsg.readHeader(command, 2, 504);
                }
                if (outstanding == 0)
                {
                    command.Connection.markAsBeingExecuted(command.serverCursorNumber, command);
                    rsRow.newBuffer = true;
                    return true;
                }
                else if (outstanding == 404)
                {
                    command.Connection.activeFetchStatement = null;
                    throw new CacheException("Unable to fetch more data: query has been deleted.");
                }
                else
                {
                    rsRow.newBuffer = true;
                    hasData = false;
                }
            }
            return hasData;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        internal bool readOOBFetch()
        {
            bool hasData = false;
            int outstanding = inMsg.readHeader(command, 3, 504);
            if (outstanding == 0)
            {
                command.Connection.markAsBeingExecuted(command.serverCursorNumber, command);
                hasData = true;
            }
            else if (outstanding == 404)
            {
                throw new CacheException("Unable to fetch more data: query has been deleted.");
            }
            // The connection's active fetch slot is released whatever the outcome, except when the
            // 404 exception is thrown first.
            command.Connection.activeFetchStatement = null;
            return hasData;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        private CacheStream GetStream(int i, int sqlType)
        {
            byte[] bytes = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
            if (bytes == null)
            {
                return null;
            }

            CacheStream cacheStream = new CacheStream(this.Connection, bytes, command, sqlType);
            this.hasStream = true;
            return cacheStream;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Closes the CacheDataReader object
        /// </summary>
        public override void Close()
        {
            if (closed == true)
            {
                return;
            }
            if (command == null)
            {
                return;
            }
            if (command.Connection == null)
            {
                return;
            }
            if (command.Connection.IsOpen)
            {
                lock (command.Connection.messageCount)
                {
                    // Replies to every fetch already sent must be read off the wire before a close
                    // request is written. Otherwise they would be taken as the close reply. A
                    // status of 100 marks the cursor as no longer executing.
                    while (command.outstandingReads > 0)
                    {
                        if (inMsg.readHeader(command, 3, -1) == 100)
                        {
                            command.Connection.markAsNotBeingExecuted(command.serverCursorNumber, command);
                        }
                    }

                    if (cacheResultSetOref != null)
                    {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.GET_CACHE_RESULT_SET_OBJECT);
                        command.outCmdMessage.wire.SetValue(cacheResultSetOref);
                        command.outCmdMessage.wire.SetValue(GET_RESULT_SET_OBJECT_CLOSE);
                        command.outCmdMessage.send(command.Connection.messageCount.Count);
                        // This early return skips Dispose, so the reader is not marked closed on
                        // this path.
                        return;
                    }
                    else
                    {
                        // Only the command that currently owns this server cursor number may close
                        // it. A cursor number reused by another command is left alone.
                        if (command.Connection.isOwner(command.serverCursorNumber, command))
                        {
                            // A forward-only cursor (resultSetType 1003) that has been read to the
                            // end needs no CLOSE_CURSOR request. Every other case sends one.
                            if (!(command.resultSetType == 1003 && command.fetchDone))
                            {
                                lock (command.Connection.messageCount)
                                {
                                    command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.CLOSE_CURSOR);
                                    command.outCmdMessage.send(command.Connection.messageCount.Count);
                                }
                            }
                            this.command.Connection.markAsNotBeingExecuted(command.serverCursorNumber, command);
                        }
                        // make sure to close remaining stream ID since cursor is
                        // being closed.
                        if (hasStream)
                        {
                            CloseAllStreams();
                        }
                    }
                }
            }

            currentRow = 0;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// close streams
        /// </summary>
        internal void CloseAllStreams()
        {
            try
            {
                command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.CLOSE_STREAM);
                command.outCmdMessage.wire.SetParameter(0);
                command.outCmdMessage.send(command.Connection.messageCount.Count);
            }
            catch (Exception)
            {
                throw;
            }
            this.hasStream = false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="disposing"></param>
        public new void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            if (command != null)
            {
                // The wire is drained here as well, because Dispose can be reached without going
                // through Close.
                while (command.outstandingReads > 0)
                {
                    inMsg.readHeader(command, 3, -1);
                }
                command.CloseFromDataReader();
                if (IsBehavior(System.Data.CommandBehavior.CloseConnection))
                {
                    Connection.Close();
                }
            }
            command = null;
            closed = true;
            schemaTable = null;
            // Together with _noMoreResults, this stops both column access and further Read calls
            // after disposal.
            _isRead = false;	// disabling Item[]
            _noMoreResults = true; // disabling Reader until next cmd exec
        }

        internal void FirstResult()
        {
            CalculateRecordsAffected(command.updateCnt);
            // Reading FieldCount is there only for its side effect of ThrowIfClosed.
            int tmp = FieldCount;
        }

        internal int CalculateRecordsAffected(int cRowsAffected)
        {
            // Negative counts, meaning no count was reported, are ignored. The first real count
            // replaces the -1 sentinel and later counts are added, so 3 and then 5 gives 8.
            if (0 <= cRowsAffected)
            {
                if (-1 == recordAffected)
                {
                    recordAffected = cRowsAffected;
                }
                else
                {
                    recordAffected += cRowsAffected;
                }
            }
            return recordAffected;
        }

        /// <summary>
        /// Gets the value of the specified column as a Boolean.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The Boolean value of the specified column.</returns>
        public override Boolean GetBoolean(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(bool))
            {
                throw new System.InvalidCastException();
            }

            // Converted values are cached per column in rsRow.items, so repeated getter calls on
            // the same row decode the wire only once.
            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (Boolean)rsRow.items[i];
                }

                return (Boolean)(rsRow.items[i] = inMsg.wire.GetBoolean(rsRow.rowIndex[i]));
            }

            return inMsg.wire.GetBoolean(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Gets the value of the specified column as a Byte.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The value of the specified column.</returns>
        public override Byte GetByte(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(byte) && command.GetColumnSystemType(i) != typeof(byte[]))
            {
                throw new System.InvalidCastException();
            }
            // 657109 - This method always makes a new conversion, so caching in the CacheDataReader would be wrong.
            return inMsg.wire.GetOneByte(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Reads a stream of bytes from the specified column
        /// </summary>
        /// <param name="i">The column.</param>
        /// <param name="dataIndex">The index within the column where you want to start to read.</param>
        /// <param name="buffer">The buffer.</param>
        /// <param name="bufferIndex">index within the buffer where the data will be copied.</param>
        /// <param name="length">The number of bytes read.</param>
        /// <returns>The actual number of bytes read.</returns>
        /// "dataIndex" - The index within the column where you want to start to read.
        /// "buffer" - The buffer where the data will be copied. If this is null, 
        /// then the length of the column will be returned.
        /// "bufferIndex" - index within the buffer where the data will be copied.
        /// "length" - The number of bytes read.
        public override long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length)
        {
            ThrowIfClosedOrNotRead();
            int cnt = 0;
            byte[] b = null;

            // dataIndex is later cast to int, so values above Int32.MaxValue are rejected first
            // instead of wrapping around.
            if (dataIndex > Int32.MaxValue)
            {
                throw ADP.InvalidSourceBufferIndex(0, dataIndex);
            }
            if (bufferIndex < 0)
            {
                throw ADP.Argument("bufferIndex");
            }
            if (length < 0)
            {
                throw ADP.Argument("length");
            }

            // A null buffer means the caller wants the total length, not data.
            if (buffer == null)
            {
                return GetBytesLenInternal(i);
            }
            else if (length == 0)
            {
                return cnt;
            }

            // if we don't have the data, try to load it into memory
            if (b == null)
            {
                // Without SequentialAccess the whole value, up to maxStreamSize, is loaded. With
                // SequentialAccess only dataIndex + length bytes are loaded, so dataIndex
                // 100 and length 50 loads 150.
                if ((CommandBehavior.SequentialAccess & commandBehavior) == 0)
                {
                    b = GetBytesInternal(i, CacheStream.maxStreamSize);
                }
                else
                {
                    b = GetBytesInternal(i, (int)dataIndex + length);
                }
            }

            if (b != null)
            {
                // The copy count is clipped to the bytes left after dataIndex. An index at or past
                // the end gives 0, not an exception.
                cnt = Math.Min(b.Length - (int)dataIndex, length);
                if (cnt <= 0)
                {
                    return 0;
                }
                CacheListUtil.copyByteArray(b, (int)dataIndex, buffer, bufferIndex, cnt);
                return cnt;
            }
            else
            { // stream data
                return cnt;
            }
        }

        internal byte[] GetBytesInternal(int i, int length)
        {
            object value = null;
            if (cacheRowValues)
            {
                value = rsRow.items[i];
                // Only a cached byte array is returned directly. A cached stream falls through and
                // is read again.
                if ((value is byte[]) && (value != null))
                {
                    return (byte[])value;
                }
            }

            if (inMsg.wire.isNull(rsRow.rowIndex[i]))
            {
                return null;
            }

            int type = ((Descriptor)command.columns[i]).type;
            switch (type)
            {
                // Type -4 columns are read through a stream that is opened once and then kept in
                // the row cache. Type -1 is rejected as byte data.
                case -4:
                    if (null == value)
                    {
                        value = GetStream(i, type);
                        // Cannot use a stream reliablly when caching values.  The
                        // stream may get closed and reopend in the wrong columns
                        if (cacheRowValues)
                        {
                            rsRow.items[i] = value;
                        }
                    }

                    return ((CacheStream)value).GetBytes(length, ref newRow);
                case -1:
                    // Requesting byte data from a type -1 column raises SQLSTATE 07006.
                    throw new CacheException(new CacheError("Restricted data type attribute violation", "07006", 7006), Connection);
                default:
                    break;
            }
            value = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
            if (cacheRowValues)
            {
                rsRow.items[i] = value;
            }
            return (byte[])value;
        }

        internal int GetBytesLenInternal(int i)
        {
            // Try to get the value from the cache first
            object value = null;
            if (cacheRowValues)
            {
                value = rsRow.items[i];
                if (value != null && value is byte[])
                {
                    return ((byte[])value).Length;
                }
            }

            if (inMsg.wire.isNull(rsRow.rowIndex[i]))
            {
                // A null column reports length 0, the same as an empty value.
                return 0;
            }

            int type = ((Descriptor)command.columns[i]).type;
            switch (type)
            {
                case -4:
                    if (null == value)
                    {
                        value = GetStream(i, type);
                        // Cannot use a stream reliablly when caching values.  The
                        // stream may get closed and reopend in the wrong columns
                        if (cacheRowValues)
                        {
                            rsRow.items[i] = value;
                        }
                    }

                    return ((CacheStream)value).Size;
                case -1:
                    throw new CacheException(new CacheError("Restricted data type attribute violation", "07006", 7006), Connection);
                default:
                    break;
            }
            return inMsg.wire.ByteArrayItemLength(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Gets the value of the specified column as a single character.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The value of the specified column.</returns>
        public override char GetChar(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(char))
            {
                throw new System.InvalidCastException();
            }

            // A single character is read through GetChars with a one-element buffer, so the same
            // caching and stream rules apply.
            char[] chars = new char[1];
            GetChars(i, 0L, chars, 0, 1);
            return chars[0];
        }

        /// <summary>
        /// Reads a stream of characters from the specified column.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <param name="dataIndex">The index within the column where you want to start to read.</param>
        /// <param name="buffer">The buffer where the data will be copied. If this is null, 
        /// then the length of the column will be returned.</param>
        /// <param name="bufferIndex">index within the buffer where the data will be copied.</param>
        /// <param name="length">The number of bytes read.</param>
        /// <returns>The actual number of bytes read. </returns>
        /// "dataIndex" - The index within the column where you want to start to read.
        /// "buffer" - The buffer where the data will be copied. If this is null, 
        /// then the length of the column will be returned.
        /// "bufferIndex" - index within the buffer where the data will be copied.
        /// "length" - The number of bytes read.
        public override long GetChars(int i, long dataIndex, char[] buffer, int bufferIndex, int length)
        {
            ThrowIfClosedOrNotRead();
            int cnt = 0;
            string s = null;

            if (dataIndex > Int32.MaxValue)
            {
                throw ADP.InvalidSourceBufferIndex(0, dataIndex);
            }
            if (bufferIndex < 0)
            {
                throw ADP.Argument("bufferIndex");
            }
            if (length < 0)
            {
                throw ADP.Argument("length");
            }

            if (buffer == null)
            {
                return GetStringLenInternal(i);
            }
            else if (length == 0)
            {
                return cnt;
            }

            // if we don't have the data, try to load it into memory
            if (s == null)
            {
                if ((CommandBehavior.SequentialAccess & commandBehavior) == 0)
                {
                    s = GetString(i, CacheStream.maxStreamSize);
                }
                else
                {
                    // In sequential mode only dataIndex + length characters are fetched, so a
                    // later call that starts earlier may not find that data again.
                    s = GetString(i, (int)dataIndex + length);
                }
            }

            if (s != null)
            {
                cnt = Math.Min(s.Length - (int)dataIndex, length);
                if (cnt <= 0)
                {
                    return 0;
                }
                s.CopyTo((int)dataIndex, buffer, bufferIndex, cnt);
                return cnt;
            }
            else
            {   // stream data
                return 0;
            } // s!=null
        }

        /// <summary>
        /// An unsupported method that is retained for historical reasons
        /// </summary>
        /// <returns>Throws an exception indicating it is unsupported</returns>
        public CacheDataReader GetData(int i)
        {
            throw ADP.NotSupported();
        }

        protected override DbDataReader GetDbDataReader(int ordinal)
        {
            return GetData(ordinal);
        }

        /// <summary>
        /// Gets the type of the specified column as a string.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The type of the specified column as a string.</returns>
        public override string GetDataTypeName(int i)
        {
            return command.GetColumnTypeName(i);
        }

        public DateTime GetDate(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(DateTime))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (DateTime)rsRow.items[i];
                }

                return (DateTime)(rsRow.items[i] = inMsg.wire.GetDate(rsRow.rowIndex[i]));
            }

            return (DateTime)(inMsg.wire.GetDate(rsRow.rowIndex[i]));
        }

        // Returns the value of a time column as a TimeSpan.
        public TimeSpan GetTime(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(TimeSpan))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (TimeSpan)rsRow.items[i];
                }

                return (TimeSpan)(rsRow.items[i] = inMsg.wire.GetTime(rsRow.rowIndex[i]));
            }
            return (TimeSpan)(inMsg.wire.GetTime(rsRow.rowIndex[i]));
        }

        public override DateTime GetDateTime(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(DateTime))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (DateTime)rsRow.items[i];
                }

                return (DateTime)(rsRow.items[i] = inMsg.wire.GetTimestamp(rsRow.rowIndex[i]));
            }

            return (DateTime)(inMsg.wire.GetTimestamp(rsRow.rowIndex[i]));
        }

        public override decimal GetDecimal(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(decimal))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (decimal)rsRow.items[i];
                }

                return (decimal)(rsRow.items[i] = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], ((Descriptor)command.columns[i]).scale));
            }

            return inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], ((Descriptor)command.columns[i]).scale);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="i"></param>
        /// <param name="scale"></param>
        /// <returns></returns>
        internal decimal GetBigDecimal(int i, int scale)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(decimal))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (decimal)rsRow.items[i];
                }

                return (decimal)(rsRow.items[i] = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], scale));
            }

            return inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], scale);
        }

        /// <summary>
        /// Gets the value of the specified column as a double-precision
        /// floating point number.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The value of the specified column.</returns>
        public override double GetDouble(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(double))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (double)rsRow.items[i];
                }

                return (double)(rsRow.items[i] = inMsg.wire.GetDouble(rsRow.rowIndex[i]));
            }

            return inMsg.wire.GetDouble(rsRow.rowIndex[i]);
        }

        public override System.Type GetFieldType(int i)
        {
            return command.GetColumnSystemType(i);
        }

        public override float GetFloat(int i)
        {
            ThrowIfClosedOrNotRead();
            Type type = command.GetColumnSystemType(i);
            if (type != typeof(double) && type != typeof(decimal))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    // The cached value is unboxed as float. This works only when a float was
                    // cached by this method, not a double or decimal stored by another getter.
                    return (float)rsRow.items[i];
                }

                return (float)(rsRow.items[i] = inMsg.wire.GetFloat(rsRow.rowIndex[i]));
            }


            return inMsg.wire.GetFloat(rsRow.rowIndex[i]);
        }

        public override Guid GetGuid(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(string))
            {
                throw new System.InvalidCastException();
            }
            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (Guid)rsRow.items[i];
                }

                // A GUID is read from a string column, trimmed to its 36 characters in text form.
                return (Guid)(rsRow.items[i] = new Guid(inMsg.wire.GetString(rsRow.rowIndex[i], 36)));
            }

            return (new Guid(inMsg.wire.GetString(rsRow.rowIndex[i], 36)));
        }

        public override Int16 GetInt16(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(short))
            {
                throw new System.InvalidCastException();
            }
            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (Int16)rsRow.items[i];
                }

                return (Int16)(rsRow.items[i] = inMsg.wire.GetShort(rsRow.rowIndex[i]));
            }

            return inMsg.wire.GetShort(rsRow.rowIndex[i]);
        }

        public override int GetInt32(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(int))
            {
                throw new System.InvalidCastException();
            }
            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (int)rsRow.items[i];
                }

                return (int)(rsRow.items[i] = inMsg.wire.GetInt(rsRow.rowIndex[i]));
            }

            return inMsg.wire.GetInt(rsRow.rowIndex[i]);
        }

        public override Int64 GetInt64(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(long))
            {
                throw new System.InvalidCastException();
            }

            if (cacheRowValues)
            {
                if (null != rsRow.items[i])
                {
                    return (Int64)rsRow.items[i];
                }

                return (Int64)(rsRow.items[i] = inMsg.wire.GetLong(rsRow.rowIndex[i]));
            }

            return inMsg.wire.GetLong(rsRow.rowIndex[i]);
        }

        public override string GetName(int i)
        {
            return command.GetColumnName(i);
        }

        /// <summary>
        /// Searches for the column specified by the column name.
        /// </summary>
        /// <param name="columnName">The column name.</param>
        /// <returns>The column index of the specified column.</returns>
        /// The search is case-insensitive
        public override int GetOrdinal(string columnName)
        {
            for (int i = 0; i < command.columns.Count; i++)
            {
                // Matching upper-cases both names, so it ignores case. The first column with the
                // name wins.
                if (columnName.ToUpper().Equals(command.GetColumnName(i).ToUpper()))
                {
                    return i;
                }
            }
            throw new CacheException(new CacheError("Column does not exist: " + columnName, "S1002", 463), Connection);
        }

        public bool HasColumnName(string columnName)
        {
            for (int i = 0; i < command.columns.Count; i++)
            {
                if (columnName.ToUpper().Equals(command.GetColumnName(i).ToUpper()))
                {
                    return true;
                }
            }
            return false;
        }

        public override System.Data.DataTable GetSchemaTable()
        {
            ThrowIfClosed();

            // The schema table is built once and then cached until Dispose clears it.
            if (null != schemaTable)
            {
                return schemaTable;
            }

            DataTable dataTableWithSchema = new DataTable("SchemaTable");
            int fieldCount = dataTableWithSchema.MinimumCapacity = this.FieldCount;
            DataColumnCollection columns = dataTableWithSchema.Columns;
            columns.Add(new DataColumn("ColumnName", typeof(string)));
            columns.Add(new DataColumn("ColumnOrdinal", typeof(int)));
            columns.Add(new DataColumn("ColumnSize", typeof(int)));
            columns.Add(new DataColumn("NumericPrecision", typeof(short)));
            columns.Add(new DataColumn("NumericScale", typeof(short)));
            columns.Add(new DataColumn("IsUnique", typeof(bool)));
            columns.Add(new DataColumn("IsKey", typeof(bool)));
            columns.Add(new DataColumn("BaseServerName", typeof(string)));
            columns.Add(new DataColumn("BaseCatalogName", typeof(string)));
            columns.Add(new DataColumn("BaseColumnName", typeof(string)));
            columns.Add(new DataColumn("BaseSchemaName", typeof(string)));
            columns.Add(new DataColumn("BaseTableName", typeof(string)));
            columns.Add(new DataColumn("DataType", typeof(object)));
            columns.Add(new DataColumn("AllowDBNull", typeof(bool)));
            columns.Add(new DataColumn("ProviderType", typeof(int)));
            columns.Add(new DataColumn("IsAliased", typeof(bool)));
            columns.Add(new DataColumn("IsExpression", typeof(bool)));
            columns.Add(new DataColumn("IsIdentity", typeof(bool)));
            columns.Add(new DataColumn("IsAutoIncrement", typeof(bool)));
            columns.Add(new DataColumn("IsRowVersion", typeof(bool)));
            columns.Add(new DataColumn("IsHidden", typeof(bool)));
            columns.Add(new DataColumn("IsLong", typeof(bool)));
            columns.Add(new DataColumn("IsReadOnly", typeof(bool)));

            DataRow dataRowWithSchema;
            int aliasOrdinal;

            for (aliasOrdinal = 0; aliasOrdinal < fieldCount; aliasOrdinal++)
            {
                dataRowWithSchema = dataTableWithSchema.NewRow();
                dataRowWithSchema[columns[0]] = command.GetColumnName(aliasOrdinal);
                dataRowWithSchema[columns[1]] = aliasOrdinal;
                dataRowWithSchema[columns[2]] = command.GetColumnSize(aliasOrdinal);
                dataRowWithSchema[columns[3]] = command.GetColumnNumericPrecision(aliasOrdinal);
                dataRowWithSchema[columns[4]] = command.GetColumnNumericScale(aliasOrdinal);
                dataRowWithSchema[columns[5]] = command.GetColumnIsUnique(aliasOrdinal);
                dataRowWithSchema[columns[6]] = command.GetColumnIsKey(aliasOrdinal);
                // BaseServerName is always left null.
                dataRowWithSchema[columns[7]] = null;
                dataRowWithSchema[columns[8]] = command.GetColumnCatalogName(aliasOrdinal);
                dataRowWithSchema[columns[9]] = command.GetColumnLabel(aliasOrdinal);
                dataRowWithSchema[columns[10]] = command.GetColumnSchemaName(aliasOrdinal);
                dataRowWithSchema[columns[11]] = command.GetColumnTableName(aliasOrdinal);
                dataRowWithSchema[columns[12]] = command.GetColumnSystemType(aliasOrdinal);
                dataRowWithSchema[columns[13]] = command.GetColumnNullable(aliasOrdinal);
                dataRowWithSchema[columns[14]] = command.GetColumnType(aliasOrdinal);
                dataRowWithSchema[columns[15]] = command.GetColumnIsAliased(aliasOrdinal);
                dataRowWithSchema[columns[16]] = command.GetColumnIsExpression(aliasOrdinal);
                dataRowWithSchema[columns[17]] = command.GetColumnIsIdentity(aliasOrdinal);
                dataRowWithSchema[columns[18]] = command.GetColumnIsAutoIncrement(aliasOrdinal);
                dataRowWithSchema[columns[19]] = command.GetColumnIsRowVersion(aliasOrdinal);
                dataRowWithSchema[columns[20]] = command.GetColumnIsHidden(aliasOrdinal);
                dataRowWithSchema[columns[21]] = command.GetColumnIsLong(aliasOrdinal);
                dataRowWithSchema[columns[22]] = command.GetColumnIsReadOnly(aliasOrdinal);

                dataTableWithSchema.Rows.Add(dataRowWithSchema);
                // AcceptChanges makes each row Unchanged, so consumers do not see the schema rows
                // as pending inserts.
                dataRowWithSchema.AcceptChanges();
            }

            schemaTable = dataTableWithSchema;
            return dataTableWithSchema;
        }

        /// <summary>
        /// For string columns, gets the length of the column.
        /// For BLOB columns for which a stream can be opened, gets the length via the stream.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>
        /// The length of the column.
        /// </returns>
        private int GetStringLenInternal(int i)
        {
            object value = null;
            if (cacheRowValues)
            {
                value = rsRow.items[i];
                // Any cached value other than a string is taken to be a CacheStream, whose Size is
                // returned.
                if (value != null)
                {
                    if (value is string)
                    {
                        return ((string)value).Length;
                    }
                    else
                    {
                        return ((CacheStream)value).Size;
                    }
                }
            }

            if (inMsg.wire.isNull(rsRow.rowIndex[i]))
            {
                return 0;
            }

            int type = ((Descriptor)command.columns[i]).type;
            // Both type -4 and type -1 go through a stream here, unlike GetBytesLenInternal, which
            // rejects type -1.
            if (type == -4 || type == -1)
            {
                value = this.GetStream(i, type);
                if (cacheRowValues)
                {
                    rsRow.items[i] = value;
                }

                return ((CacheStream)value).Size;
            }
            else
            {
                value = inMsg.wire.GetString(rsRow.rowIndex[i]);
                if (cacheRowValues)
                {
                    rsRow.items[i] = value;
                }
                return ((string)value).Length;
            }
        }

        /// <summary>
        /// Gets the value of the specified column as a string.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The value of the specified column.</returns>
        public override string GetString(int i)
        {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(string))
            {
                throw new System.InvalidCastException();
            }

            return GetString(i, CacheStream.maxStreamSize);
        }

        /// <summary>
        /// Gets the value of the specified column as a string of the specified size.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <param name="length">The maximum length of the string.</param>
        /// <returns>The value of the specified column.</returns>
        private string GetString(int i, int length)
        {
            object value = null;
            if (cacheRowValues)
            {
                value = rsRow.items[i];
                if ((value != null) && (value is string))
                {
                    return (string)value;
                }
            }

            if (inMsg.wire.isNull(rsRow.rowIndex[i]))
            {
                // A null column comes back as an empty string, not null, so callers must use
                // IsDBNull to tell them apart.
                return String.Empty;
            }

            int type = ((Descriptor)command.columns[i]).type;
            switch (type)
            {
                case -4:
                case -1:
                    if (null == value)
                    {
                        value = GetStream(i, type);
                        // Cannot use a stream reliablly when caching values.  The
                        // stream may get closed and reopend in the wrong columns
                        if (cacheRowValues)
                        {
                            rsRow.items[i] = value;
                        }
                    }

                    if (type == -1)
                    {
                        return ((CacheStream)value).GetString(length, ref newRow);
                    }
                    else
                    {
                        // Type -4 data is decoded as Unicode, so a length of N characters reads N
                        // * 2 bytes from the stream.
                        return ((CacheStream)value).bytesToUnicodeString(length * 2, ref newRow);
                    }
                default:
                    break;
            }

            value = inMsg.wire.GetString(rsRow.rowIndex[i], length);
            if (cacheRowValues)
            {
                rsRow.items[i] = value;
            }
            return (string)value;
        }

        /// <summary>
        /// Gets the value of the specified column as an object.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>The value of the specified column.</returns>
        public override object GetValue(int i)
        {
            ThrowIfClosedOrNotRead();
            object value = null;

            if (cacheRowValues)
            {
                value = rsRow.items[i];
                // A cached stream is not returned as the value. Execution goes on to read its
                // content as a string or bytes.
                if (value != null && !(value is CacheStream))
                {
                    return value;
                }
            }

            Descriptor columnDescriptor = (Descriptor)command.columns[i];
            switch (columnDescriptor.type)
            {
                case -11:
                case 12:
                    value = inMsg.wire.GetString(rsRow.rowIndex[i]);
                    break;
                case 11:
                    value = inMsg.wire.GetTimestamp(rsRow.rowIndex[i]);
                    break;
                case 9:
                    value = inMsg.wire.GetDate(rsRow.rowIndex[i]);
                    break;
                case 10:
                    value = inMsg.wire.GetTime(rsRow.rowIndex[i]);
                    break;
                case 4:
                    value = inMsg.wire.GetInt(rsRow.rowIndex[i]);
                    break;
                case 8:
                    value = inMsg.wire.GetDouble(rsRow.rowIndex[i]);
                    break;
                case -6:
                    value = inMsg.wire.GetOneByte(rsRow.rowIndex[i]);
                    break;
                case 5:
                    value = inMsg.wire.GetShort(rsRow.rowIndex[i]);
                    break;
                case -7:
                    value = inMsg.wire.GetBoolean(rsRow.rowIndex[i]);
                    break;
                case 2:
                    value = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], columnDescriptor.scale);
                    break;
                case -3:
                case 13:
                    value = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
                    break;
                case -5:
                    value = inMsg.wire.GetLong(rsRow.rowIndex[i]);
                    break;
                case -4:
                case -1:
                    if (null == value)
                    {
                        value = GetStream(i, columnDescriptor.type);

                        // GetStream returns null for a null column, and that becomes DBNull.
                        if (value == null)
                        {
                            value = DBNull.Value;
                            break;
                        }
                    }

                    // Cannot use a stream reliablly when caching values.  The
                    // stream may get closed and reopend in the wrong columns
                    if (cacheRowValues)
                    {
                        rsRow.items[i] = value;
                    }
                    if (columnDescriptor.type == -1)
                    {
                        return ((CacheStream)value).GetString(CacheStream.maxStreamSize, ref newRow);
                    }
                    else
                    {
                        byte[] tmp = ((CacheStream)value).GetBytes(CacheStream.maxStreamSize, ref newRow);
                        if (tmp == null)
                        {
                            value = DBNull.Value;
                            break;
                        }
                        else
                        {
                            // The stream's bytes are copied so that the caller's array is separate
                            // from the stream's buffer.
                            return CacheListUtil.copyByteArray(tmp);
                        }
                    }
                default:
                    value = inMsg.wire.GetString(rsRow.rowIndex[i]);
                    break;
            }

            // Values decoded from the wire are checked against the null flag afterward, because
            // the typed decoders may return a default value for null columns.
            if (value == null || inMsg.wire.isNull(rsRow.rowIndex[i]))
            {
                value = System.DBNull.Value;
            }

            if (cacheRowValues)
            {
                return rsRow.items[i] = value;
            }

            return value;
        }

        /// <summary>
        /// Gets the values for all of the columns for the current row.
        /// </summary>
        /// <param name="values">The supplied array to be populated with the column values.</param>
        /// <returns>The number of column values copied.</returns>
        public override int GetValues(object[] values)
        {
            ThrowIfNotRead();
            // Copies only as many columns as both the array and the row allow. A short array
            // leaves the remaining columns unread.
            int i = Math.Min(values.Length, this.FieldCount);
            for (int begin = 0; begin < i; begin++)
            {
                values[begin] = GetValue(begin);
            }
            return i;
        }

        internal bool IsBehavior(System.Data.CommandBehavior behavior)
        {
            // This is true only when every flag in the given behavior is set in commandBehavior.
            return (behavior == (commandBehavior & behavior));
        }

        /// <summary>
        /// Checks to see if the specified column is null or not.
        /// </summary>
        /// <param name="i">The column.</param>
        /// <returns>What the specified column is null or not.</returns>
        public override bool IsDBNull(int i)
        {
            ThrowIfClosedOrNotRead();
            return inMsg.wire.GetNull(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Advances the CacheDataReader to the next result set when reading the 
        /// results of batch Transact-SQL statements.
        /// </summary>
        /// <returns></returns>
        public override bool NextResult()
        {
            // Reset comes first, so the row index, read state and affected count start over for
            // the next result.
            init();
            if (command.multipleCmd != null)
            {
                command.CloseFromDataReader();
                // For a multiple-statement command the next statement runs as a new reader. This
                // reader reports only whether that reader has rows.
                CacheDataReader dr = command.multipleCmd.ExecuteReader();
                this.FirstResult();

                if (dr == null)
                {
                    return false;
                }
                else
                {
                    return dr.HasRows;
                }
            }
            else
            {
                bool retval = command.GetMoreResults(1);
                int tmp = GetFieldCount();
                return retval;
            }
        }

        /// <summary>
        /// Row advancer
        /// </summary>
        /// <returns>true if more rows are available</returns>
        public override bool Read()
        {
            ThrowIfClosed();

            if (!CanRead)
            {
                // Clearing _isRead here makes every column getter throw until a successful Read
                // happens again.
                _isRead = false;    // disallow row access after initial Read returns false
                return false;
            }
            _isRead = true;    // allow row access after a Read success

            // The row index is built only before the first row. Later rows reuse the same RsRow so
            // that its offset carries forward through the buffer.
            if (currentRow == 0)
            {
                rsRow = new RsRow(command.columns.Count, inMsg.wire.Offset);
            }

            // Each pass tries to index one complete row from the current buffer. When the row runs
            // past the buffer end, more data is fetched and indexing resumes at offset 0 of the
            // new or merged buffer. The loop exits only when a full row is indexed or the server
            // reports the fetch is done.
            while (!rsRow.indexRow(inMsg.wire.tcpBuffer, inMsg.wire.Length))
            {
                if (command.fetchDone)
                {
                    _isRead = false;
                    _noMoreResults = true;
                    return false;
                }

                // A partially indexed row asks for a continuation (onNewRow false), so the new
                // message is appended to the old wire instead of replacing it. That keeps the
                // row's earlier bytes reachable.
                fetchMoreData(!rsRow.partialIndex);
                inMsg.wire.Offset = 0;
            }

            currentRow++;
            newRow = true;

            // if they said to only return single row or we've returned
            // rows >= maxrows in property.
            if (IsBehavior(System.Data.CommandBehavior.SingleRow) ||
               (command.maxRows != 0 && currentRow == command.maxRows))
            {
                _noMoreResults = true;
            }
            return true;
        }

        /// <summary>
        /// Gets an enumerator that allows the reader to iterate over the rows.
        /// </summary>
        /// <returns>
        /// An <see cref="System.Collections.IEnumerator"/> that can be used to iterate through the result set.
        /// </returns>
        public override System.Collections.IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this, IsBehavior(CommandBehavior.CloseConnection));
        }

        #endregion

        #region Properties

        internal CacheCommand Command
        {
            get
            {
                return command;
            }
            set
            {
                command = value;
            }
        }

        private CacheADOConnection Connection
        {
            get { return command.Connection; }
        }

        public override int Depth
        {
            get
            {
                ThrowIfClosed();
                return 0;
            }
        }

        /// <summary>
        /// Number of columns in the result data.
        /// </summary>
        public override int FieldCount
        {
            get
            {
                return this.GetFieldCount();
            }
        }

        internal int GetFieldCount()
        {
            ThrowIfClosed();
            if (command.columns != null)
            {
                return command.columns.Count;
            }
            return 0;
        }

        // Tells whether there are any more rows to read in this result set
        private bool CanRead
        {
            get
            {
                // No rows are left when the cursor is done and the wire is at its end, when a
                // behavior limit or disposal has set _noMoreResults, or when the command is not a
                // query.
                if ((command.fetchDone && inMsg.wire.End) ||
                  _noMoreResults ||
                  (!command.isQueryStatement()))
                {
                    return false;
                }
                return true;
            }
        }

        public override bool HasRows
        {
            get
            {
                ThrowIfClosed();
                // HasRows stays true after a successful Read, even for the last row.
                if (_isRead || CanRead)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public override bool IsClosed
        {
            get
            {
                return closed;
            }
        }

        private void ThrowIfClosed()
        {
            if (closed)
            {
                throw new CacheException(new CacheError("CacheDataReader closed", "S1000", 460), Connection);
            }
        }

        private void ThrowIfNotRead()
        {
            if (!_isRead)
            {
                throw new CacheException(new CacheError("CacheDataReader error, Row not Read()", "S1000", 460), Connection);
            }
        }

        private void ThrowIfClosedOrNotRead()
        {
            // Fast path. Otherwise ThrowIfClosed runs first, so a closed reader reports closed
            // rather than not read.
            if (_isRead && !closed)
            {
                return;
            }
            ThrowIfClosed();		// closed datareader
            ThrowIfNotRead();		// or not read
        }

        public override object this[int i]
        {
            get
            {
                return GetValue(i);
            }
        }

        public override object this[string value]
        {
            get
            {
                return GetValue(GetOrdinal(value));
            }
        }
        public override int RecordsAffected
        {
            get { return recordAffected; }
        }
        #endregion
    }
}
