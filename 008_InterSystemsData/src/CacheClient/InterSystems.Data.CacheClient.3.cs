/*
 * Reads the rows of a server query result out of a command's incoming message buffer and exposes
 * them through the ADO.NET DbDataReader interface. Read indexes the next row of the current buffer
 * through an RsRow; when the buffer runs out it calls fetchMoreData, which takes a queued or
 * freshly read reply through readFetch, and readFetch can send the next request through
 * requestFetch. The typed getters check the column's system type, decode the value at the row's
 * recorded offset and store it in rsRow.items, so a second read of a column in the same row reuses
 * it. Close reads and discards replies still owed, then releases the server cursor or result-set
 * object and any open streams. Dispose then detaches the reader from its command and marks it
 * closed, and command fields such as fetchDone and outstandingReads tie the reader's state to the
 * connection's message traffic.
 */
using System;
using System.Data;
using System.Data.Common;

namespace InterSystems.Data.CacheClient {
    public sealed class CacheDataReader : System.Data.Common.DbDataReader {
        /// <summary>
        /// Sent as the second value of a GET_CACHE_RESULT_SET_OBJECT request after the object
        /// reference: requestFetch sends MORE_DATA and Close sends CLOSE.
        /// </summary>
        internal const int GET_RESULT_SET_OBJECT_INIT = 0;
        internal const int GET_RESULT_SET_OBJECT_MORE_DATA = 1;
        internal const int GET_RESULT_SET_OBJECT_CLOSE = 2;

        /// <summary>
        /// When true, the getters store each decoded value in rsRow.items, and a later call for the
        /// same column in the same row returns that stored object instead of decoding the wire
        /// again. Because the field is static, readonly and true, the non-caching branches that
        /// follow each check are not reached.
        /// </summary>
        private static readonly bool cacheRowValues = true;

        /// <summary>
        /// Counts the rows returned by Read since the last init. Zero means no RsRow has been built
        /// yet for this result. Close sends CLOSE_CURSOR only when it is above zero, and Read
        /// compares it with command.maxRows.
        /// </summary>
        private int currentRow;
        /// <summary>
        /// Set true by Read for every new row and passed by reference into CacheStream reads, so
        /// the stream call can read and update it.
        /// </summary>
        internal bool newRow;
        private bool closed;
        /// <summary>
        /// Holds the current row's column offsets into inMsg.wire (rowIndex) and the per-column
        /// stored values (items). The slot rowIndex[columns.Count] holds the offset from which a
        /// partly indexed row is resumed.
        /// </summary>
        private RsRow rsRow;
        /// <summary>
        /// The command's incoming message. Its wire is the buffer that every getter decodes from,
        /// and its messages queue holds replies that have been received but not yet consumed.
        /// </summary>
        internal InStream inMsg;
        /// <summary>
        /// When non-null, fetch and close requests go out as GET_CACHE_RESULT_SET_OBJECT carrying
        /// this reference instead of the plain cursor requests.
        /// </summary>
        private string cacheResultSetOref;
        /// <summary>
        /// True only while the reader is positioned on a row. ThrowIfClosedOrNotRead makes the
        /// value getters throw when it is false.
        /// </summary>
        private bool _isRead;
        /// <summary>
        /// Set when GetStream wraps a column in a CacheStream, so that Close sends a CLOSE_STREAM
        /// request.
        /// </summary>
        private bool hasStream;
        /// <summary>
        /// When set, CanRead reports false. It is set for SchemaOnly, after a SingleRow read or the
        /// maxRows limit, when fetching ends without a row, and on Dispose.
        /// </summary>
        private bool _noMoreResults;
        internal CacheCommand command;
        internal System.Data.CommandBehavior commandBehavior;
        /// <summary>
        /// Stays at -1 until CalculateRecordsAffected receives a non-negative count.
        /// </summary>
        private int recordAffected;
        /// <summary>
        /// Result of GetSchemaTable, kept so the table is built once. init clears it so that each
        /// result set gets its own table.
        /// </summary>
        private System.Data.DataTable schemaTable;

        /// <summary>
        /// Chaining to this(command) runs init before commandBehavior is assigned, so init's
        /// SchemaOnly test sees the default value of zero. The test is repeated here once the real
        /// behavior is stored, otherwise a SchemaOnly reader would try to read rows.
        /// </summary>
        internal  CacheDataReader(InterSystems.Data.CacheClient.CacheCommand command, System.Data.CommandBehavior commandbehavior) : this(command) {
            commandBehavior = commandbehavior;
            _noMoreResults = IsBehavior(CommandBehavior.SchemaOnly);
        }

        /// <summary>
        /// Leaves commandBehavior at its default of zero, so IsBehavior returns true only for
        /// CommandBehavior.Default.
        /// </summary>
        internal  CacheDataReader(InterSystems.Data.CacheClient.CacheCommand command) {
            this.command = command;
            init();
        }

        /// <summary>
        /// Resets all per-result state so that a result starts with no rows read, no RsRow, no
        /// schema table and a count of -1. The constructor and NextResult both call it.
        /// </summary>
        private void init() {
            inMsg = command.inCmdMessage;
            currentRow = 0;
            rsRow = null;
            recordAffected = -1;
            closed = false;
            _isRead = false;
            _noMoreResults = IsBehavior(CommandBehavior.SchemaOnly);
            cacheResultSetOref = null;
            schemaTable = null;
            // Replies still queued from the previous result are dropped, so readFetch cannot take
            // them as buffers for this one.
            if (inMsg.messages.Count > 0) {
                inMsg.messages.Clear();
            }
        }

        /// <summary>
        /// Sends one fetch request with count as the message number. The header depends on the
        /// statement: callable statements ask for multiple-result-set or stored-procedure data,
        /// plain queries ask for FETCH_DATA, and a result-set object reference sends
        /// GET_CACHE_RESULT_SET_OBJECT followed by the reference and MORE_DATA.
        /// </summary>
        internal void requestFetch(int count) {
            // Locking messageCount keeps the header, the values and the send of one request
            // together, apart from other requests written through the same connection such as
            // those from Close.
            lock (command.Connection.messageCount) {
                // Counts replies that are owed. Close and Dispose keep reading headers while it is
                // above zero.
                command.outstandingReads++;
                command.nextServerNumber = count;
                // readFetch compares against this field to see whether another statement has taken
                // over fetching on the connection.
                command.Connection.activeFetchStatement = command;
                if (command.isCallableStatement()) {
                    if (command.multipleResultSets) {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.MULTIPLE_RESULT_SETS_FETCH_DATA);
                    } else {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.STORED_PROCEDURE_FETCH_DATA);
                    }
                } else if (cacheResultSetOref == null) {
                    command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.FETCH_DATA);
                } else {
                    command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.GET_CACHE_RESULT_SET_OBJECT);
                    command.outCmdMessage.wire.SetValue(cacheResultSetOref);
                    command.outCmdMessage.wire.SetValue(GET_RESULT_SET_OBJECT_MORE_DATA);
                }
                command.outCmdMessage.send(count);
            }
        }

        /// <summary>
        /// onNewRow true means the previous buffer ended on a row boundary, so reading starts at
        /// offset 0 of the new buffer. False means a row was split across buffers: the offset moves
        /// to rowIndex[columns.Count], where partial indexing stopped, and readFetch joins the old
        /// wire with the next message.
        /// </summary>
        internal void fetchMoreData(bool onNewRow) {
            // Once a fetch has come back without data, nothing more is requested and the current
            // buffer is left as it is.
            if (command.fetchDone) {
                return;
            }
            ThrowIfClosed();
            inMsg.wire.NewRow = onNewRow;
            if (onNewRow) {
                inMsg.wire.Offset = 0;
            } else if (rsRow.rowIndex != null) {
                inMsg.wire.Offset = rsRow.rowIndex[command.columns.Count];
            }
            if (readFetch()) {
                return;
            }
            // A false return from readFetch means the server sent no further data, so the command
            // is marked finished and the cursor released; Read then stops once this buffer is used
            // up.
            command.fetchDone = true;
            command.Connection.markAsNotBeingExecuted(command.serverCursorNumber, command);
        }

        /// <summary>
        /// Returns true when a new data buffer is in inMsg.wire. A queued reply is dequeued and
        /// either replaces the wire at a row boundary or is joined to the rest of the old wire
        /// through CacheROList. On success the next request is sent at once, so that a reply can
        /// arrive while this buffer is being read. With nothing queued, the reply header is read
        /// from the connection.
        /// </summary>
        internal bool readFetch() {
            int error;
            lock (command.Connection) {
                if (inMsg.messages.Count != 0) {
                    if (inMsg.wire.NewRow) {
                        inMsg.wire = inMsg.messages.Dequeue();
                    } else {
                        inMsg.wire = new CacheROList(inMsg.wire, inMsg.messages.Dequeue());
                    }
                    error = inMsg.wire.Header.Error;
                    // When another statement has become the connection's active fetcher,
                    // checkOutStandingFetches runs before this command sends a new request.
                    if (error == 0 && !object.ReferenceEquals(command.Connection.activeFetchStatement, command)) {
                        command.Connection.checkOutStandingFetches();
                    }
                    if (error == 0) {
                        requestFetch(command.Connection.messageCount.Count);
                    }
                } else {
                    error = inMsg.readHeader(command, 2, 504);
                }
                if (error == 0) {
                    command.Connection.markAsBeingExecuted(command.serverCursorNumber, command);
                    // newBuffer is set on both the success path and the end path, so RsRow is told
                    // that the wire it was indexing has changed.
                    rsRow.newBuffer = true;
                    return true;
                }
                // Error code 404 is reported as a deleted query and also clears the connection's
                // active fetch statement. Any other nonzero code ends fetching through the false
                // return.
                if (error == 404) {
                    command.Connection.activeFetchStatement = null;
                    throw new CacheException("Unable to fetch more data: query has been deleted.");
                }
                rsRow.newBuffer = true;
                return false;
            }
        }

        /// <summary>
        /// Reads one reply header directly without touching the queue. It returns true on code 0,
        /// throws on 404, and clears the active fetch statement in each case that does not throw.
        /// </summary>
        internal bool readOOBFetch() {
            bool fetched = false;
            int error = inMsg.readHeader(command, 3, 504);
            if (error == 0) {
                command.Connection.markAsBeingExecuted(command.serverCursorNumber, command);
                fetched = true;
            } else if (error == 404) {
                throw new CacheException("Unable to fetch more data: query has been deleted.");
            }
            command.Connection.activeFetchStatement = null;
            return fetched;
        }

        /// <summary>
        /// Wraps the column's raw bytes in a CacheStream. A null byte array means SQL NULL and
        /// yields null, which GetValue turns into DBNull. Setting hasStream makes Close send
        /// CLOSE_STREAM later.
        /// </summary>
        private CacheStream GetStream(int i, int sqlType) {
            byte[] bytes = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
            if (bytes == null) {
                return null;
            }
            CacheStream stream = new CacheStream(command.Connection, bytes, command, sqlType);
            hasStream = true;
            return stream;
        }

        /// <summary>
        /// If the reader is already closed, or has no command or connection, it returns at once
        /// without running Dispose. With a closed connection no requests are sent, but Dispose
        /// still runs.
        /// </summary>
        public override void Close() {
            if (closed) {
                return;
            }
            if (command == null) {
                return;
            }
            if (command.Connection == null) {
                return;
            }
            if (command.Connection.IsOpen) {
                lock (command.Connection.messageCount) {
                    // Fetch replies still owed are read and discarded, along with any queued
                    // messages, before a close request is written. A header code of 100 also
                    // releases the cursor.
                    while (command.outstandingReads > 0) {
                        if (inMsg.readHeader(command, 3, -1) == 100) {
                            command.Connection.markAsNotBeingExecuted(command.serverCursorNumber, command);
                        }
                        inMsg.messages.Clear();
                    }
                    // A server result set object is closed with its own request instead of the
                    // cursor close below.
                    if (cacheResultSetOref != null) {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.GET_CACHE_RESULT_SET_OBJECT);
                        command.outCmdMessage.wire.SetValue(cacheResultSetOref);
                        command.outCmdMessage.wire.SetValue(GET_RESULT_SET_OBJECT_CLOSE);
                        command.outCmdMessage.send(command.Connection.messageCount.Count);
                    } else if (command.Connection.isOwner(command.serverCursorNumber, command)) {
                        // No CLOSE_CURSOR is sent for a resultSetType of 1003 whose fetch has
                        // finished, or when no row was read. Either way the ownership mark is
                        // released below.
                        if (command.resultSetType != 1003 || !command.fetchDone) {
                            if (currentRow > 0) {
                                lock (command.Connection.messageCount) {
                                    command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.CLOSE_CURSOR);
                                    command.outCmdMessage.send(command.Connection.messageCount.Count);
                                }
                            }
                        }
                        command.Connection.markAsNotBeingExecuted(command.serverCursorNumber, command);
                    }
                    if (hasStream) {
                        CloseAllStreams();
                    }
                }
            }
            // currentRow is reset before Dispose nulls the command, so a reader closed without an
            // open connection also ends at zero rows.
            currentRow = 0;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sends one CLOSE_STREAM request with parameter 0 and clears hasStream. It needs command
        /// and its connection to be non-null.
        /// </summary>
        internal void CloseAllStreams() {
            command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, CacheADOConnection.CLOSE_STREAM);
            command.outCmdMessage.wire.SetParameter((object)0);
            command.outCmdMessage.send(command.Connection.messageCount.Count);
            hasStream = false;
        }

        /// <summary>
        /// Any disposing value other than true does nothing. Owed replies are read again in case
        /// Close was skipped, then the command is told its reader is closing.
        /// </summary>
        public void Dispose(bool disposing) {
            if (!disposing) {
                return;
            }
            if (command != null) {
                while (command.outstandingReads > 0) {
                    inMsg.readHeader(command, 3, -1);
                }
                command.CloseFromDataReader();
                if (IsBehavior(CommandBehavior.CloseConnection)) {
                    // Connection reads command.Connection, so the connection must be closed here,
                    // before command is set to null.
                    Connection.Close();
                }
            }
            command = null;
            closed = true;
            schemaTable = null;
            _isRead = false;
            _noMoreResults = true;
        }

        /// <summary>
        /// Seeds recordAffected from the command's update count. GetFieldCount is called for its
        /// closed check, and its result is not used.
        /// </summary>
        internal void FirstResult() {
            CalculateRecordsAffected(Command.updateCnt);
            GetFieldCount();
        }

        /// <summary>
        /// Negative counts are ignored. The first non-negative count replaces -1, and later ones
        /// are added. Example: counts -1, 3, 2, -1 give -1, 3, 5, 5.
        /// </summary>
        internal int CalculateRecordsAffected(int cRowsAffected) {
            if (0 <= cRowsAffected) {
                if (-1 == recordAffected) {
                    recordAffected = cRowsAffected;
                } else {
                    recordAffected += cRowsAffected;
                }
            }
            return recordAffected;
        }

        internal InterSystems.Data.CacheClient.CacheCommand Command {
            get { return command; }
            set { command = value; }
        }

        /// <summary>
        /// Dereferences command, so it cannot be used after Dispose has set command to null.
        /// </summary>
        private CacheADOConnection Connection {
            get { return command.Connection; }
        }

        /// <summary>
        /// Nested readers are not supported, so depth is always 0 once the closed check passes.
        /// </summary>
        public override int Depth {
            get {
                ThrowIfClosed();
                return 0;
            }
        }

        public override int FieldCount {
            get { return GetFieldCount(); }
        }

        /// <summary>
        /// Returns zero when the command has no column list, for example for a statement that
        /// returns no rows.
        /// </summary>
        internal int GetFieldCount() {
            ThrowIfClosed();
            if (command.columns != null) {
                return command.columns.Count;
            }
            return 0;
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, reading stops when the last fetch has arrived
        /// and the wire is at its end, when _noMoreResults is set, or when the statement is not a
        /// query.
        /// </summary>
        private bool CanRead {
            get {
                if (command.fetchDone && inMsg.wire.End || _noMoreResults || !command.isQueryStatement()) {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Reports a row that has already been read or data that may still be read. It does not
        /// index ahead, so before the first Read it reflects CanRead only.
        /// </summary>
        public override bool HasRows {
            get {
                ThrowIfClosed();
                return _isRead || CanRead;
            }
        }

        public override bool IsClosed {
            get { return closed; }
        }

        public override int RecordsAffected {
            get { return recordAffected; }
        }

        /// <summary>
        /// Shows the pattern shared by the typed getters: check the column's system type, return
        /// the stored value if present, otherwise decode, store and return. The assignment
        /// expression stores and returns in one step.
        /// </summary>
        public override bool GetBoolean(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(bool)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (bool)rsRow.items[i];
                }
                return (bool)(rsRow.items[i] = inMsg.wire.GetBoolean(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetBoolean(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Accepts byte and byte[] columns and reads a single byte from the wire. It does not use
        /// the stored row values.
        /// </summary>
        public override byte GetByte(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(byte) && command.GetColumnSystemType(i) != typeof(byte[])) {
                throw new InvalidCastException();
            }
            return inMsg.wire.GetOneByte(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// With a null buffer, returns the total length of the field. Offsets are int, so a
        /// dataIndex above int.MaxValue is rejected. Under SequentialAccess only dataIndex + length
        /// bytes are requested. Example: dataIndex 10, length 20 and 25 available bytes copy
        /// Math.Min(15, 20) = 15 bytes; a dataIndex of 25 or more returns 0.
        /// </summary>
        public override long GetBytes(int i, long dataIndex, byte[] buffer, int bufferIndex, int length) {
            ThrowIfClosedOrNotRead();
            int copied = 0;
            byte[] data;
            if (dataIndex > int.MaxValue) {
                throw InterSystems.Data.CacheClient.Common.ADP.InvalidSourceBufferIndex(0, dataIndex);
            }
            if (bufferIndex < 0) {
                throw InterSystems.Data.CacheClient.Common.ADP.Argument("bufferIndex");
            }
            if (length < 0) {
                throw InterSystems.Data.CacheClient.Common.ADP.Argument("length");
            }
            if (buffer == null) {
                return GetBytesLenInternal(i);
            }
            if (length == 0) {
                return copied;
            }
            if (!IsBehavior(CommandBehavior.SequentialAccess)) {
                data = GetBytesInternal(i, CacheStream.maxStreamSize);
            } else {
                data = GetBytesInternal(i, (int)dataIndex + length);
            }
            if (data != null) {
                copied = Math.Min(data.Length - (int)dataIndex, length);
                if (copied <= 0) {
                    return 0L;
                }
                CacheListUtil.copyByteArray(data, (int)dataIndex, buffer, bufferIndex, copied);
                return copied;
            }
            return copied;
        }

        /// <summary>
        /// A stored byte[] is returned as it is, while a stored string is not. Type -4 columns are
        /// read through a CacheStream that is kept in items, so later calls use the same stream
        /// object. Type -1 columns raise a restricted data type error (07006). Other types are
        /// decoded as a byte array and stored.
        /// </summary>
        internal byte[] GetBytesInternal(int i, int length) {
            object value = null;
            if (cacheRowValues) {
                value = rsRow.items[i];
                if (value != null && value is byte[]) {
                    return (byte[])value;
                }
            }
            if (inMsg.wire.isNull(rsRow.rowIndex[i])) {
                return null;
            }
            int type = ((Descriptor)command.columns[i]).type;
            if (type == -4) {
                // value can already hold the CacheStream stored by an earlier call, because the
                // byte[] check above let it through.
                if (value == null) {
                    value = GetStream(i, type);
                    if (cacheRowValues) {
                        rsRow.items[i] = value;
                    }
                }
                return ((CacheStream)value).GetBytes(length, ref newRow);
            }
            if (type == -1) {
                throw new CacheException(new CacheError("Restricted data type attribute violation", "07006", 7006), Connection);
            }
            value = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
            if (cacheRowValues) {
                rsRow.items[i] = value;
            }
            return (byte[])value;
        }

        /// <summary>
        /// Uses the same type dispatch as GetBytesInternal but returns sizes: the stored array's
        /// length, the stream's Size, or the wire item's byte length. NULL counts as 0.
        /// </summary>
        internal int GetBytesLenInternal(int i) {
            object value = null;
            if (cacheRowValues) {
                value = rsRow.items[i];
                if (value != null && value is byte[]) {
                    return ((byte[])value).Length;
                }
            }
            if (inMsg.wire.isNull(rsRow.rowIndex[i])) {
                return 0;
            }
            int type = ((Descriptor)command.columns[i]).type;
            if (type == -4) {
                if (value == null) {
                    value = GetStream(i, type);
                    if (cacheRowValues) {
                        rsRow.items[i] = value;
                    }
                }
                return ((CacheStream)value).Size;
            }
            if (type == -1) {
                throw new CacheException(new CacheError("Restricted data type attribute violation", "07006", 7006), Connection);
            }
            return inMsg.wire.ByteArrayItemLength(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Requires a char column and reads exactly one character through GetChars from offset 0.
        /// </summary>
        public override char GetChar(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(char)) {
                throw new InvalidCastException();
            }
            char[] chars = new char[1];
            GetChars(i, 0L, chars, 0, 1);
            return chars[0];
        }

        /// <summary>
        /// Mirrors GetBytes for text but does not check the column type. A null buffer returns the
        /// full length. NULL text comes back from GetString as an empty string, so Math.Min(0 -
        /// dataIndex, length) is at most zero and 0 is returned.
        /// </summary>
        public override long GetChars(int i, long dataIndex, char[] buffer, int bufferIndex, int length) {
            ThrowIfClosedOrNotRead();
            int copied = 0;
            string text;
            if (dataIndex > int.MaxValue) {
                throw InterSystems.Data.CacheClient.Common.ADP.InvalidSourceBufferIndex(0, dataIndex);
            }
            if (bufferIndex < 0) {
                throw InterSystems.Data.CacheClient.Common.ADP.Argument("bufferIndex");
            }
            if (length < 0) {
                throw InterSystems.Data.CacheClient.Common.ADP.Argument("length");
            }
            if (buffer == null) {
                return GetStringLenInternal(i);
            }
            if (length == 0) {
                return copied;
            }
            if (!IsBehavior(CommandBehavior.SequentialAccess)) {
                text = GetString(i, CacheStream.maxStreamSize);
            } else {
                text = GetString(i, (int)dataIndex + length);
            }
            if (text != null) {
                copied = Math.Min(text.Length - (int)dataIndex, length);
                if (copied <= 0) {
                    return 0L;
                }
                text.CopyTo((int)dataIndex, buffer, bufferIndex, copied);
                return copied;
            }
            return 0L;
        }

        /// <summary>
        /// Nested readers are not supported, so any call throws. GetDbDataReader forwards here, so
        /// DbDataReader.GetData behaves the same way.
        /// </summary>
        public InterSystems.Data.CacheClient.CacheDataReader GetData(int i) {
            throw InterSystems.Data.CacheClient.Common.ADP.NotSupported();
        }

        protected override System.Data.Common.DbDataReader GetDbDataReader(int ordinal) {
            return GetData(ordinal);
        }

        /// <summary>
        /// Column metadata comes from the command and needs no current row or open-reader check.
        /// </summary>
        public override string GetDataTypeName(int i) {
            return command.GetColumnTypeName(i);
        }

        /// <summary>
        /// Date columns map to DateTime and use the same per-column slot in items as the other
        /// getters.
        /// </summary>
        public System.DateTime GetDate(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(DateTime)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (DateTime)rsRow.items[i];
                }
                return (DateTime)(rsRow.items[i] = inMsg.wire.GetDate(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetDate(rsRow.rowIndex[i]);
        }

        public System.TimeSpan GetTime(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(TimeSpan)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (TimeSpan)rsRow.items[i];
                }
                return (TimeSpan)(rsRow.items[i] = inMsg.wire.GetTime(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetTime(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Accepts string columns as well as DateTime columns. A CacheException raised while
        /// decoding the timestamp becomes an InvalidCastException.
        /// </summary>
        public override System.DateTime GetDateTime(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(DateTime) && command.GetColumnSystemType(i) != typeof(string)) {
                throw new InvalidCastException();
            }
            try {
                if (cacheRowValues) {
                    if (rsRow.items[i] != null) {
                        return (DateTime)rsRow.items[i];
                    }
                    return (DateTime)(rsRow.items[i] = inMsg.wire.GetTimestamp(rsRow.rowIndex[i]));
                }
                return inMsg.wire.GetTimestamp(rsRow.rowIndex[i]);
            } catch (CacheException) {
                throw new InvalidCastException();
            }
        }

        /// <summary>
        /// The scale used for decoding comes from the column descriptor.
        /// </summary>
        public override decimal GetDecimal(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(decimal)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (decimal)rsRow.items[i];
                }
                return (decimal)(rsRow.items[i] = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], ((Descriptor)command.columns[i]).scale));
            }
            return inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], ((Descriptor)command.columns[i]).scale);
        }

        /// <summary>
        /// The scale passed by the caller applies only when no value is stored yet. A stored
        /// decimal is returned without regard to scale.
        /// </summary>
        internal decimal GetBigDecimal(int i, int scale) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(decimal)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (decimal)rsRow.items[i];
                }
                return (decimal)(rsRow.items[i] = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], scale));
            }
            return inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], scale);
        }

        public override double GetDouble(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(double)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (double)rsRow.items[i];
                }
                return (double)(rsRow.items[i] = inMsg.wire.GetDouble(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetDouble(rsRow.rowIndex[i]);
        }

        public override System.Type GetFieldType(int i) {
            return command.GetColumnSystemType(i);
        }

        /// <summary>
        /// Double and decimal columns are both accepted; a cached value of either type is converted
        /// to float, and the float itself is not cached.
        /// </summary>
        public override float GetFloat(int i) {
            ThrowIfClosedOrNotRead();
            Type columnType = command.GetColumnSystemType(i);
            if (columnType != typeof(double) && columnType != typeof(decimal)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return Convert.ToSingle(rsRow.items[i]);
                }
            }
            // Without a stored value, the float is decoded from the wire directly and is not
            // stored.
            return inMsg.wire.GetFloat(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// Reads at most 36 characters, the length of the hyphenated Guid text form, and parses
        /// them. The Guid constructor throws FormatException for malformed text.
        /// </summary>
        public override System.Guid GetGuid(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(Guid)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (Guid)rsRow.items[i];
                }
                return (Guid)(rsRow.items[i] = new Guid(inMsg.wire.GetString(rsRow.rowIndex[i], 36)));
            }
            return new Guid(inMsg.wire.GetString(rsRow.rowIndex[i], 36));
        }

        public override short GetInt16(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(short)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (short)rsRow.items[i];
                }
                return (short)(rsRow.items[i] = inMsg.wire.GetShort(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetShort(rsRow.rowIndex[i]);
        }

        public override int GetInt32(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(int)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (int)rsRow.items[i];
                }
                return (int)(rsRow.items[i] = inMsg.wire.GetInt(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetInt(rsRow.rowIndex[i]);
        }

        public override long GetInt64(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(long)) {
                throw new InvalidCastException();
            }
            if (cacheRowValues) {
                if (rsRow.items[i] != null) {
                    return (long)rsRow.items[i];
                }
                return (long)(rsRow.items[i] = inMsg.wire.GetLong(rsRow.rowIndex[i]));
            }
            return inMsg.wire.GetLong(rsRow.rowIndex[i]);
        }

        public override string GetName(int i) {
            return command.GetColumnName(i);
        }

        /// <summary>
        /// Matches names case-insensitively by upper-casing both sides, and the first match wins,
        /// so duplicate names resolve to the lowest ordinal. An unknown name raises CacheException
        /// S1002.
        /// </summary>
        public override int GetOrdinal(string columnName) {
            for (int ordinal = 0; ordinal < command.columns.Count; ordinal++) {
                if (columnName.ToUpper().Equals(command.GetColumnName(ordinal).ToUpper())) {
                    return ordinal;
                }
            }
            throw new CacheException(new CacheError("Column does not exist: " + columnName, "S1002", 463), Connection);
        }

        /// <summary>
        /// Uses the same case-insensitive match as GetOrdinal but returns false instead of
        /// throwing.
        /// </summary>
        public bool HasColumnName(string columnName) {
            for (int ordinal = 0; ordinal < command.columns.Count; ordinal++) {
                if (columnName.ToUpper().Equals(command.GetColumnName(ordinal).ToUpper())) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the standard ADO.NET schema table, one row per column, and keeps it until the
        /// next init. BaseColumnName is filled from the column label, and BaseServerName is always
        /// null. AcceptChanges leaves each row Unchanged.
        /// </summary>
        public override System.Data.DataTable GetSchemaTable() {
            ThrowIfClosed();
            if (schemaTable != null) {
                return schemaTable;
            }
            DataTable table = new DataTable("SchemaTable");
            // Setting MinimumCapacity to the field count reserves room for one row per column.
            int fieldCount = table.MinimumCapacity = FieldCount;
            DataColumnCollection columns = table.Columns;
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
            for (int ordinal = 0; ordinal < fieldCount; ordinal++) {
                DataRow row = table.NewRow();
                row[columns[0]] = command.GetColumnName(ordinal);
                row[columns[1]] = ordinal;
                row[columns[2]] = command.GetColumnSize(ordinal);
                row[columns[3]] = command.GetColumnNumericPrecision(ordinal);
                row[columns[4]] = command.GetColumnNumericScale(ordinal);
                row[columns[5]] = command.GetColumnIsUnique(ordinal);
                row[columns[6]] = command.GetColumnIsKey(ordinal);
                row[columns[7]] = null;
                row[columns[8]] = command.GetColumnCatalogName(ordinal);
                row[columns[9]] = command.GetColumnLabel(ordinal);
                row[columns[10]] = command.GetColumnSchemaName(ordinal);
                row[columns[11]] = command.GetColumnTableName(ordinal);
                row[columns[12]] = command.GetColumnSystemType(ordinal);
                row[columns[13]] = command.GetColumnNullable(ordinal);
                row[columns[14]] = command.GetColumnType(ordinal);
                row[columns[15]] = command.GetColumnIsAliased(ordinal);
                row[columns[16]] = command.GetColumnIsExpression(ordinal);
                row[columns[17]] = command.GetColumnIsIdentity(ordinal);
                row[columns[18]] = command.GetColumnIsAutoIncrement(ordinal);
                row[columns[19]] = command.GetColumnIsRowVersion(ordinal);
                row[columns[20]] = command.GetColumnIsHidden(ordinal);
                row[columns[21]] = command.GetColumnIsLong(ordinal);
                row[columns[22]] = command.GetColumnIsReadOnly(ordinal);
                table.Rows.Add(row);
                row.AcceptChanges();
            }
            schemaTable = table;
            return table;
        }

        /// <summary>
        /// Returns the length of a stored string or the Size of a stored stream. For type -4 and -1
        /// columns, a new stream is created and stored; other columns are decoded as strings and
        /// stored. NULL counts as 0.
        /// </summary>
        private int GetStringLenInternal(int i) {
            object value = null;
            if (cacheRowValues) {
                value = rsRow.items[i];
                if (value != null) {
                    if (value is string) {
                        return ((string)value).Length;
                    }
                    return ((CacheStream)value).Size;
                }
            }
            if (inMsg.wire.isNull(rsRow.rowIndex[i])) {
                return 0;
            }
            int type = ((Descriptor)command.columns[i]).type;
            if (type == -4 || type == -1) {
                value = GetStream(i, type);
                if (cacheRowValues) {
                    rsRow.items[i] = value;
                }
                return ((CacheStream)value).Size;
            }
            value = inMsg.wire.GetString(rsRow.rowIndex[i]);
            if (cacheRowValues) {
                rsRow.items[i] = value;
            }
            return ((string)value).Length;
        }

        /// <summary>
        /// The public overload requires a string column and reads up to CacheStream.maxStreamSize
        /// characters.
        /// </summary>
        public override string GetString(int i) {
            ThrowIfClosedOrNotRead();
            if (command.GetColumnSystemType(i) != typeof(string)) {
                throw new InvalidCastException();
            }
            return GetString(i, CacheStream.maxStreamSize);
        }

        /// <summary>
        /// NULL returns an empty string, not null. Stream columns keep only the CacheStream in
        /// items, not the text, so each call reads through the stream again. Type -4 asks for
        /// length * 2 bytes and converts them with bytesToUnicodeString; for example, length 100
        /// requests 200 bytes.
        /// </summary>
        private string GetString(int i, int length) {
            object value = null;
            if (cacheRowValues) {
                value = rsRow.items[i];
                if (value != null && value is string) {
                    return (string)value;
                }
            }
            if (inMsg.wire.isNull(rsRow.rowIndex[i])) {
                return string.Empty;
            }
            int type = ((Descriptor)command.columns[i]).type;
            if (type == -4 || type == -1) {
                if (value == null) {
                    value = GetStream(i, type);
                    if (cacheRowValues) {
                        rsRow.items[i] = value;
                    }
                }
                if (type == -1) {
                    return ((CacheStream)value).GetString(length, ref newRow);
                }
                return ((CacheStream)value).bytesToUnicodeString(length * 2, ref newRow);
            }
            value = inMsg.wire.GetString(rsRow.rowIndex[i], length);
            if (cacheRowValues) {
                rsRow.items[i] = value;
            }
            return (string)value;
        }

        /// <summary>
        /// A stored value other than a CacheStream is returned at once. A stored stream falls
        /// through and is reused. The descriptor type selects the decoder, and codes not listed are
        /// decoded as strings.
        /// </summary>
        public override object GetValue(int i) {
            ThrowIfClosedOrNotRead();
            object value = null;
            if (cacheRowValues) {
                value = rsRow.items[i];
                if (value != null && !(value is CacheStream)) {
                    return value;
                }
            }
            Descriptor descriptor = (Descriptor)command.columns[i];
            switch (descriptor.type) {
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
                value = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], descriptor.scale);
                break;
            case -3:
            case 13:
                value = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
                break;
            case -5:
                value = inMsg.wire.GetLong(rsRow.rowIndex[i]);
                break;
            // For stream types, a null stream becomes DBNull. Type -1 returns the stream's text,
            // and other stream types return the result of CacheListUtil.copyByteArray on the
            // stream bytes. In both cases only the stream stays in items.
            case -4:
            case -1:
                if (value == null) {
                    value = GetStream(i, descriptor.type);
                    if (value == null) {
                        value = DBNull.Value;
                        break;
                    }
                }
                if (cacheRowValues) {
                    rsRow.items[i] = value;
                }
                if (descriptor.type == -1) {
                    return ((CacheStream)value).GetString(CacheStream.maxStreamSize, ref newRow);
                }
                byte[] bytes = ((CacheStream)value).GetBytes(CacheStream.maxStreamSize, ref newRow);
                if (bytes == null) {
                    value = DBNull.Value;
                } else {
                    return CacheListUtil.copyByteArray(bytes);
                }
                break;
            default:
                value = inMsg.wire.GetString(rsRow.rowIndex[i]);
                break;
            }
            // A value that decoded to null, or that the wire flags as NULL, becomes DBNull, and
            // that DBNull is stored so later calls return it from items.
            if (value == null || inMsg.wire.isNull(rsRow.rowIndex[i])) {
                value = DBNull.Value;
            }
            if (cacheRowValues) {
                return rsRow.items[i] = value;
            }
            return value;
        }

        /// <summary>
        /// Fills Math.Min(values.Length, FieldCount) entries and leaves the rest untouched.
        /// Example: a 10-element array with 4 fields fills indexes 0 to 3 and returns 4.
        /// </summary>
        public override int GetValues(object[] values) {
            ThrowIfNotRead();
            int count = Math.Min(values.Length, FieldCount);
            for (int ordinal = 0; ordinal < count; ordinal++) {
                values[ordinal] = GetValue(ordinal);
            }
            return count;
        }

        /// <summary>
        /// True only when every flag in behavior is set in commandBehavior. Default (zero) is
        /// therefore always true.
        /// </summary>
        internal bool IsBehavior(System.Data.CommandBehavior behavior) {
            return (commandBehavior & behavior) == behavior;
        }

        /// <summary>
        /// Reads the null flag from the wire each time and ignores items.
        /// </summary>
        public override bool IsDBNull(int i) {
            ThrowIfClosedOrNotRead();
            return inMsg.wire.GetNull(rsRow.rowIndex[i]);
        }

        /// <summary>
        /// init clears the previous result's state first. When a follow-up command is queued, the
        /// current one is closed, the queued one is executed, and the follow-up is cleared so that
        /// the next call goes to GetMoreResults. The return value is whether the new reader has
        /// rows.
        /// </summary>
        public override bool NextResult() {
            init();
            if (command.multipleCmd != null) {
                command.CloseFromDataReader();
                CacheDataReader reader = command.multipleCmd.ExecuteReader();
                FirstResult();
                command.multipleCmd = null;
                return reader != null && reader.HasRows;
            }
            bool hasMore = command.GetMoreResults(1);
            GetFieldCount();
            return hasMore;
        }

        public override bool Read() {
            ThrowIfClosed();
            if (!CanRead) {
                _isRead = false;
                return false;
            }
            _isRead = true;
            // The first Read of a result creates the RsRow at the wire's current offset. Later
            // rows reuse it.
            if (currentRow == 0) {
                rsRow = new RsRow(command.columns.Count, inMsg.wire.Offset);
            }
            // indexRow returns false when the buffer does not hold a whole row. More data is then
            // fetched until a full row is indexed or fetching ends.
            while (!rsRow.indexRow(inMsg.wire.tcpBuffer, inMsg.wire.Length)) {
                if (command.fetchDone) {
                    _isRead = false;
                    _noMoreResults = true;
                    // A canceled command clears its flag, closes, and raises an error instead of
                    // reporting a quiet end of data.
                    if (command.canceled) {
                        command.canceled = false;
                        command.CloseFromDataReader();
                        throw new CacheException(new CacheError("A severe error occurred on the current command.  The results, if any, should be discarded.\r\nOperation cancelled by user."), Connection);
                    }
                    return false;
                }
                // partialIndex true means the row was split, so fetchMoreData(false) keeps the
                // rest of the old buffer. Indexing then restarts at offset 0 of the resulting
                // wire.
                fetchMoreData(!rsRow.partialIndex);
                inMsg.wire.Offset = 0;
            }
            currentRow++;
            newRow = true;
            // SingleRow stops after the first row. A maxRows of 0 means no limit; with maxRows 5,
            // the fifth row sets _noMoreResults and the sixth Read returns false.
            if (IsBehavior(CommandBehavior.SingleRow) || command.maxRows != 0 && currentRow == command.maxRows) {
                _noMoreResults = true;
            }
            return true;
        }

        /// <summary>
        /// DbEnumerator closes the reader at the end of enumeration when CloseConnection behavior
        /// is set.
        /// </summary>
        public override System.Collections.IEnumerator GetEnumerator() {
            return new DbEnumerator(this, IsBehavior(CommandBehavior.CloseConnection));
        }

        private void ThrowIfClosed() {
            if (closed) {
                throw new CacheException(new CacheError("CacheDataReader closed", "S1000", 460), Connection);
            }
        }

        private void ThrowIfNotRead() {
            if (!_isRead) {
                throw new CacheException(new CacheError("CacheDataReader error, Row not Read()", "S1000", 460), Connection);
            }
        }

        /// <summary>
        /// Passes at once when a row has been read and the reader is open. Otherwise the closed
        /// error takes precedence over the not-read error.
        /// </summary>
        private void ThrowIfClosedOrNotRead() {
            if (_isRead && !closed) {
                return;
            }
            ThrowIfClosed();
            ThrowIfNotRead();
        }

        public override object this[int i] { get { return GetValue(i); } }

        /// <summary>
        /// The name is resolved through the case-insensitive GetOrdinal, so an unknown name throws
        /// before any value is read.
        /// </summary>
        public override object this[string value] { get { return GetValue(GetOrdinal(value)); } }
    }
}
