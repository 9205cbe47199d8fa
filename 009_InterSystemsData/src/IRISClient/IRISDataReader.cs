/*
 * Serves a query's result rows from the server as a forward-only ADO.NET data reader. Read finds
 * the next row's column offsets in the current wire buffer through RsRow; when the buffer runs
 * out, fetchMoreData uses readFetch to take a queued reply or wait for one, and readFetch asks for
 * the following batch through requestFetch before the current one is used up. Typed getters check
 * the column's .NET type with the command, decode the cell from inMsg.wire at the offset in
 * rsRow.rowIndex, and keep the decoded value in rsRow.items so a repeat call on the same row skips
 * decoding. The reader shares the connection's messageCount lock, the command's outstandingReads
 * counter and the inbound message with its command. Close and Dispose drain replies still owed
 * before they release the server cursor, and NextResult resets state with init before moving to
 * the command's next result set.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections;
using InterSystems.Data.IRISClient.Common;

namespace InterSystems.Data.IRISClient
{
	/// <include file="doc\IRISDataReader.uex" path="docs/class[@name='IRISDataReader']/overview/*"/>
	public sealed class IRISDataReader : DbDataReader
        {
                /// <summary>
                /// A constant true, so every getter takes its caching branch; the else branches,
                /// which decode from the wire on each call, do not run.
                /// </summary>
                private static readonly bool cacheRowValues = true;

                /// <summary>
                /// Sub-operations sent after the GET_CACHE_RESULT_SET_OBJECT header together with
                /// cacheResultSetOref: requestFetch sends MORE_DATA and Close sends CLOSE.
                /// </summary>
                internal const int GET_RESULT_SET_OBJECT_INIT = 0;
                internal const int GET_RESULT_SET_OBJECT_MORE_DATA = 1;
                internal const int GET_RESULT_SET_OBJECT_CLOSE = 2;
                /// <summary>
                /// Rows returned by Read in this result set. At 0, Read builds a fresh RsRow, and
                /// Close sends CLOSE_CURSOR only when it is above 0.
                /// </summary>
                int currentRow;
                /// <summary>
                /// Set to true by Read for each new row and passed by ref into the IRISStream
                /// reads, which take it as an in/out flag.
                /// </summary>
                internal bool newRow;
                bool closed;
                /// <summary>
                /// Holds, for the current row, the offset of each column in the wire buffer
                /// (rowIndex) and the values already decoded (items).
                /// </summary>
                private RsRow rsRow;
                internal InStream inMsg;
                /// <summary>
                /// When not null, fetch requests and Close address the server through
                /// GET_CACHE_RESULT_SET_OBJECT carrying this value instead of a plain cursor fetch
                /// or close.
                /// </summary>
                string cacheResultSetOref;
                /// <summary>
                /// True only after a Read that returned a row; every cell getter checks it through
                /// ThrowIfClosedOrNotRead or ThrowIfNotRead.
                /// </summary>
                private bool _isRead;
                /// <summary>
                /// Makes CanRead false. It is set by SchemaOnly, by SingleRow or maxRows in Read,
                /// when fetching has ended, and by Dispose.
                /// </summary>
                private bool _noMoreResults;
                internal IRISCommand command;
                internal CommandBehavior commandBehavior;
                /// <summary>
                /// -1 means no count has been recorded yet; CalculateRecordsAffected replaces it or
                /// adds to it.
                /// </summary>
                int recordAffected;
                /// <summary>
                /// Cached result of GetSchemaTable for the current result set.
                /// </summary>
                DataTable schemaTable = null;

                /// <summary>
                /// With SchemaOnly set, _noMoreResults keeps CanRead false, so the first Read
                /// returns false without touching the wire.
                /// </summary>
                internal IRISDataReader(IRISCommand command, CommandBehavior commandbehavior)
                    : this(command)
                {
                    commandBehavior = commandbehavior;
                    // init ran before the behavior was known.
                    _noMoreResults = IsBehavior(CommandBehavior.SchemaOnly);
                }


                /// <summary>
                /// commandBehavior keeps its default of 0 here, so IsBehavior is false for every
                /// nonzero flag.
                /// </summary>
                internal IRISDataReader(IRISCommand command)
                {
                        this.command = command;
                        init();
                }

                /// <summary>
                /// Resets per-result-set state. It runs from the constructor and from NextResult,
                /// so it must leave no cached row, schema table or queued reply from the previous
                /// result set.
                /// </summary>
                private void init() {
                        // The reader reads through the command's inbound message object and does
                        // not own a separate one.
                        inMsg = command.inCmdMessage;
                        currentRow = 0;
                        rsRow = null;
                        recordAffected = -1;
                        closed = false;
                        _isRead = false;
			if (IsBehavior(CommandBehavior.SchemaOnly))
				_noMoreResults = true;
                        else
                                _noMoreResults = false;
                        cacheResultSetOref = null;
                        schemaTable = null;
                        // A fetch reply still owed from the previous result set would otherwise be
                        // read as this one's data, so one pending out-of-band reply is consumed
                        // here.
                        if ((command.outstandingReads > 0)) {
                            inMsg.readHeader(command, InStream.OOB_FETCH, -1, false);
                        }
                        // Prefetched replies queued for the old result set are dropped so that
                        // readFetch cannot dequeue them.
                        if ((inMsg.messages.Count > 0)) {
                            inMsg.messages.Clear();
                        }
                }

                /// <summary>
                /// Sends the request for the next batch without waiting for the answer; readFetch,
                /// readOOBFetch, Close or Dispose consume the reply later. outstandingReads records
                /// that a reply is owed, and activeFetchStatement marks this command as the one
                /// with a fetch in flight on the connection.
                /// </summary>
                internal void requestFetch(int Count) {
                    //The messageCount have to be protected from simultaneous updation. 
                    lock (command.Connection.messageCount) {
                        command.outstandingReads++;
                        command.nextServerNumber = Count;
                        command.Connection.activeFetchStatement = command;
                        // Callable statements and non-default SQL dialects fetch through the
                        // stored-procedure opcodes, using the multiple-result-set variant when the
                        // command has several result sets. Other statements use FETCH_DATA, or the
                        // result-set-object opcode when cacheResultSetOref is set.
                        if (command.isCallableStatement() || command.Connection.ConnectionParams.sqlDialect != IRISADOConnection.SQL_DIALECT_DEFAULT) {
                            if (command.multipleResultSets) {
                                command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.MULTIPLE_RESULT_SETS_FETCH_DATA);
                            }
                            else {
                                command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.STORED_PROCEDURE_FETCH_DATA);
                            }
                        }
                        else
                        {
                            if (cacheResultSetOref == null) {
                                command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.FETCH_DATA);
                            }
                            else {
                                command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.GET_CACHE_RESULT_SET_OBJECT);
                                command.outCmdMessage.wire.Set(cacheResultSetOref);
                                command.outCmdMessage.wire.Set(GET_RESULT_SET_OBJECT_MORE_DATA);
                            }
                        }
                        // The connection's current messageCount size goes with the message, and
                        // the same value was stored in nextServerNumber above.
                        command.outCmdMessage.send(Count);
                    }
                }

                /// <summary>
                /// Brings in the next buffer while Read is indexing rows. onNewRow true means the
                /// last row ended cleanly and parsing restarts at offset 0. False means a row was
                /// cut off at the end of the buffer, and parsing resumes from the slot in rowIndex
                /// just past the last column.
                /// </summary>
                internal void fetchMoreData(bool onNewRow)
                {
                        // Once the command has flagged the fetch as done, no further request is
                        // made and Read's loop handles the end of data.
                        if (command.fetchDone) {
                            return;
                        }
                        ThrowIfClosed();
			inMsg.wire.NewRow = onNewRow;
			if (onNewRow) {
                            inMsg.wire.m_item.nextOffset = 0;
                        }
			else if (rsRow.rowIndex != null) {
                            inMsg.wire.m_item.nextOffset = rsRow.rowIndex[command.columns.Count];
                        }
			if (readFetch())
                            return;
                        // readFetch returned false for a nonzero, non-404 status, so the status
                        // 100 is handed to the command's handleError100.
                        command.handleError100(100);

                }
                /// <summary>
                /// Gets the next data buffer. A reply already in the queue is taken first: for a
                /// new row it replaces the wire buffer, and for a partial row IRISBufferRO joins
                /// the old and new buffers so the split row can be read across both. Status 0
                /// returns true, 404 throws, and any other status returns false.
                /// </summary>
                internal bool readFetch()
                {
                    lock (command.Connection.messageCount) {
                        int ReturnCode;
                        if (inMsg.messages.Count != 0) {
                            if (inMsg.wire.NewRow) {
                                inMsg.wire = inMsg.messages.Dequeue();
                			}
                            else {
                                inMsg.wire = new InterSystems.Data.IRISClient.List.IRISBufferRO (inMsg.wire, inMsg.messages.Dequeue());
                            }
                            ReturnCode = inMsg.wire.Header.Error;
                            // A good reply while another statement holds the connection's active
                            // fetch lets the connection settle that statement's outstanding
                            // fetches first.
                            if ((ReturnCode == 0) && (command.Connection.activeFetchStatement != command)) {
                                command.Connection.checkOutStandingFetches();
                            }
                            // A good queued reply is followed at once by the next request, so one
                            // batch is always on its way while the current one is read.
                            if (ReturnCode == 0) {
                                requestFetch(command.Connection.messageCount.Count);
                            }
                        }
                        else {
                            // With nothing queued, this blocks on the reply for this command's own
                            // earlier request.
                            ReturnCode = inMsg.readHeader(command, InStream.FETCH_DATA, 504, false);
                        }
                        if (ReturnCode == 0) {
				// Both non-throwing paths flag rsRow that the buffer under it has changed.
				rsRow.newBuffer = true;
				return true;
                        }
                        if (ReturnCode == 404) {
				command.Connection.activeFetchStatement = null;
                            throw new IRISException("Unable to fetch more data: query has been deleted.");
                        }
                        else {
				rsRow.newBuffer = true;
				return false;
                        }
                    }
                }

                /// <summary>
                /// Consumes one out-of-band fetch reply. Status 0 gives true and any status except
                /// 404 gives false; in both cases the connection's active fetch statement is
                /// cleared. Status 404 throws before the clear.
                /// </summary>
                internal bool readOOBFetch()
                {
                    bool ret = false;
                    int status = inMsg.readHeader(command, InStream.OOB_FETCH, 504, false);
                    if ( status == 0 ) {
                        ret = true;
                    }
                    else if ( status == 404 ) {
                        throw new IRISException("Unable to fetch more data: query has been deleted.");
                    }
                    command.Connection.activeFetchStatement = null;
                    return ret;
                }

                /// <summary>
                /// Wraps the raw bytes of column i in an IRISStream tied to this connection and
                /// command. A null byte array from the wire gives null, which GetValue turns into
                /// DBNull.Value.
                /// </summary>
                IRISStream GetStream(int i, int sqlType)
                {
                        byte[] bytes = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
                        if (bytes == null)
                                return null;
                        return new IRISStream(command.Connection, bytes, command, sqlType);
                }
		/// <summary>
		/// Releases the server side of the result before disposing. The early returns leave Dispose
		/// uncalled. With the connection open, it drains every owed fetch reply and then either
		/// closes the cached result-set object or, if this command owns the cached prepare, closes
		/// the cursor and frees the prepare. After that it closes streams and disposes.
		/// </summary>
		public override void Close()
                {
			if (closed)
                                return;
                        if (command == null)
                                return;
                        if (command.Connection == null)
                                return;
                        if (command.Connection.IsOpen) {
                            lock (command.Connection.messageCount) {
                                while (command.outstandingReads > 0) {
                                    // A drained reply with status 100 frees the cached prepare for
                                    // this command.
                                    if (inMsg.readHeader(command, InStream.OOB_FETCH, -1, false) == 100) {
					command.Connection.cachedPrepares.markAsNotBeingExecuted(command.serverCursorNumber, command);
				    }
                                    inMsg.messages.Clear();
                                }
                                // The result-set-object path sends CLOSE and returns at once, so
                                // the stream close and Dispose below do not run on this path.
                                if (cacheResultSetOref != null) {
                                    command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.GET_CACHE_RESULT_SET_OBJECT);
                                    command.outCmdMessage.wire.Set(cacheResultSetOref);
                                    command.outCmdMessage.wire.Set(GET_RESULT_SET_OBJECT_CLOSE);
                                    command.outCmdMessage.send(command.Connection.messageCount.Count);
                                    return;
                                }
				else if (command.Connection.cachedPrepares.isOwner(command.serverCursorNumber, command)) {
					//Send closeCursor only if any fetch is happened
					if ((command.resultSetType != 1003) || (!command.fetchDone))
					{
                        // The cursor is closed only when at least one row was read.
                        if (currentRow > 0)
												{
							//The messageCount have to be protected from simultaneous updation. 
							lock (command.Connection.messageCount) {
								command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.CLOSE_CURSOR);
								command.outCmdMessage.send(command.Connection.messageCount.Count);
							}
						}
					}
					command.Connection.cachedPrepares.markAsNotBeingExecuted(command.serverCursorNumber, command);
                                }
				// Server-side streams opened for stream columns are released with one CLOSE_STREAM
				// message.
				if (command.hasStream)
					CloseAllStreams();
        }
                        }
                        currentRow=0;
                        Dispose(true);
                        GC.SuppressFinalize(this);
                }

                /// <summary>
                /// Sends CLOSE_STREAM with parameter 0 on the command's outbound message.
                /// Exceptions propagate unchanged.
                /// </summary>
                internal void CloseAllStreams()
                {
                    try {
                        command.outCmdMessage.wire.writeHeader(command.serverCursorNumber, IRISADOConnection.CLOSE_STREAM);
                        command.outCmdMessage.wire.SetParameter(0);
                        command.outCmdMessage.send(command.Connection.messageCount.Count);
                    }
                    catch (Exception) {
                        throw;
                    }
                }


                /// <summary>
                /// The new keyword hides DbDataReader.Dispose(bool). With disposing false it does
                /// nothing, and with true it marks the reader closed and unreadable.
                /// </summary>
                public new void Dispose(bool disposing)
                {
			if (!disposing)
				return;
                        if (command != null) {
                            // Loops until the command owes no fetch replies, so later commands on
                            // the connection do not receive this reader's data.
                            while ((command.outstandingReads > 0)) {
                                inMsg.readHeader(command, InStream.OOB_FETCH, -1, false);
                            }
                            command.CloseFromDataReader();
                            // The Connection property reads through command, so the connection
                            // must be closed before command is set to null below.
                            if (IsBehavior(CommandBehavior.CloseConnection)) {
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
                /// Adds the command's update count to RecordsAffected. Reading FieldCount also
                /// throws at once if the reader is already closed.
                /// </summary>
                internal void FirstResult()
                {
                    // get the information on the first result
                    CalculateRecordsAffected(Command.updateCnt);

                    // ensure that ExecuteReader always return results from the first result set
                    int count = FieldCount;
                }

                /// <summary>
                /// Negative counts are ignored. The first non-negative count replaces the -1
                /// sentinel and later ones are added. For example -1, then 3 gives 3, then 2 gives
                /// 5, and then -1 leaves 5.
                /// </summary>
                internal int CalculateRecordsAffected(int cRowsAffected)
                {
			if (0 <= cRowsAffected) {
				if (-1 == recordAffected)
					recordAffected = cRowsAffected;
				else
					recordAffected += cRowsAffected;
			}
                    return recordAffected;
                }

		/// <summary>
		/// Accepts only a column whose .NET type is exactly Boolean; any other type throws
		/// InvalidCastException before the wire is read.
		/// </summary>
		public override bool GetBoolean(int i)
                {
                        ThrowIfClosedOrNotRead();
                        if (command.GetColumnSystemType(i) != typeof(System.Boolean)) {
                            throw new InvalidCastException();
                        }
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetBoolean(rsRow.rowIndex[i]);
				return (bool)rsRow.items[i];
			} else {
				return inMsg.wire.GetBoolean(rsRow.rowIndex[i]);
			}
                }

		/// <summary>
		/// Byte and byte[] columns return the single byte at the cell's offset without caching it.
		/// Int16 columns are decoded as short, cached, and then narrowed. A value outside 0 to 255,
		/// such as 300, raises OverflowException, which is rethrown as InvalidCastException.
		/// </summary>
		public override byte GetByte(int i)
                {
                        ThrowIfClosedOrNotRead();
                        Type t = command.GetColumnSystemType(i);
                        if (t == typeof(System.Byte) || t == typeof(System.Byte[])) {
                                return inMsg.wire.GetOneByte(rsRow.rowIndex[i]);
                        }
                        else if (t == typeof(Int16)) {
                            try {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetShort(rsRow.rowIndex[i]);
				return Convert.ToByte(rsRow.items[i]);
                            }
                            catch (System.OverflowException) {
                                throw new InvalidCastException();
                            }
                        }
                        else {
                            throw new InvalidCastException();
                        }
                }

		/// <summary>
		/// Copies part of a binary value into buffer and returns how many bytes were copied.
		/// dataIndex is cast to int below, so larger values are rejected. A null buffer returns the
		/// total length, and length 0 returns 0.
		/// </summary>
		public override long GetBytes(int i, long dataIndex,
			byte[] buffer, int bufferIndex, int length)
		{
			ThrowIfClosedOrNotRead();
			int cbBytesRead = 0;
			byte[] bytes = null;
			if (int.MaxValue < dataIndex) {
				throw ADP.InvalidSourceBufferIndex(0, dataIndex);
			}
			if (0 > bufferIndex) {
				throw ADP.Argument("bufferIndex");
			}
			else if (0 > length) {
				throw ADP.Argument("length");
			}
			// don't throw if buffer is null, just return length
			if (buffer == null) {
                		return GetBytesLenInternal(i);
			}
			if (length == 0)
				return cbBytesRead;
			if (bytes == null) {
				// Without SequentialAccess the whole value, up to IRISStream.maxStreamSize, is
				// loaded. With it, only dataIndex + length bytes are asked for; for example
				// dataIndex 100 and length 50 request 150 bytes.
				if (0 == (CommandBehavior.SequentialAccess & commandBehavior))
					bytes = GetBytesInternal(i, IRISStream.maxStreamSize);
				else {
					bytes = GetBytesInternal(i, (int)dataIndex + length);
				}
			}
			if (bytes != null) {
				// Copies what remains after dataIndex, capped by length. For example a 10-byte
				// value with dataIndex 8 and length 5 copies 2 bytes, and dataIndex 12 gives 0. A
				// null column comes back as null and also gives 0.
				cbBytesRead = Math.Min(bytes.Length - (int)dataIndex, length);
				if (0 >= cbBytesRead)
					return 0;
				IRISListUtil.copyByteArray(bytes, (int)dataIndex, buffer, bufferIndex, cbBytesRead);
				return cbBytesRead;
			}
			return cbBytesRead;
		}

		/// <summary>
		/// Returns column i as bytes. A cached byte[] is reused and a null cell gives null. A
		/// binary stream column (-4) is wrapped once in a cached IRISStream and read up to length.
		/// A -1 column raises SQLSTATE 07006. Any other type is decoded as a byte array and cached.
		/// </summary>
		internal byte[] GetBytesInternal(int i, int length)
                {
			object Value = null;
			if (cacheRowValues) {
				Value = rsRow.items[i];
				if ((Value != null) && (Value is byte[]))
					return (byte[])Value;
			}
			if (inMsg.wire.isNull(rsRow.rowIndex[i]))
				return null;
                        int SType = ((Descriptor)command.columns[i]).type;
			if (SType == -4)       // if stream
			{
				// A cached IRISStream is not returned by the byte[] check above, but Value still
				// holds it here, so the existing stream is reused rather than rebuilt.
				if (Value == null) {		
					Value = GetStream(i, SType);
					if (cacheRowValues)
						rsRow.items[i] = Value;
				}
				return ((IRISStream)Value).GetBytes(length, ref newRow);	
			}
                        else if (SType == -1) {
                            throw new IRISException( new IRISError("Restricted data type attribute violation", "07006", 7006), Connection );
                        }
			else {
				Value = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
				if (cacheRowValues)
					rsRow.items[i] = Value;

				return (byte[])Value;
			}
                }

		/// <summary>
		/// Gives the total byte length that GetBytes would serve: a cached byte[]'s length, 0 for a
		/// null cell, the Size of a binary stream, or the item length read from the wire. -1
		/// columns raise the same 07006 error as GetBytesInternal.
		/// </summary>
		internal int GetBytesLenInternal(int i)
                {
			object Value = null;
			if (cacheRowValues) {
				Value = rsRow.items[i];
				if ((Value != null) && (Value is byte[]))
					return ((byte[])Value).Length;
			}
                        if (inMsg.wire.isNull(rsRow.rowIndex[i]))
				return 0;
                        int SType = ((Descriptor)command.columns[i]).type;
			if (SType == -4) {      // if stream
				if (Value == null) {		
					Value = GetStream(i, SType);
		                        if (cacheRowValues)
		                                rsRow.items[i] = Value;
		                }
				return ((IRISStream)Value).Size;
			}
                        else if (SType == -1) {
                            throw new IRISException( new IRISError("Restricted data type attribute violation", "07006", 7006), Connection );
                        }
                        else
                                return inMsg.wire.ByteArrayItemLength(rsRow.rowIndex[i]);
                }

		/// <summary>
		/// Only Char columns are accepted; the first character is read through GetChars with a
		/// one-element buffer.
		/// </summary>
		public override char GetChar(int i)
                {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.Char)) {
			    throw new InvalidCastException();
			}
			else {
				char[] Value = new char[1];
				GetChars(i, 0, Value, 0, 1);
				return Value[0];
			}
                }

		/// <summary>
		/// Same contract as GetBytes, but for characters: a null buffer gives the string length,
		/// and otherwise Math.Min(Value.Length - dataIndex, length) characters are copied. No
		/// column type check is done here. A null cell reads as string.Empty and so copies 0
		/// characters.
		/// </summary>
		public override long GetChars(int i, long dataIndex,
			char[] buffer, int bufferIndex, int length)
		{
			ThrowIfClosedOrNotRead();
			int cchCharsRead = 0;
			string Value = null;
			if (int.MaxValue < dataIndex) {
				throw ADP.InvalidSourceBufferIndex(0, dataIndex);
			}
			if (0 > bufferIndex) {
				throw ADP.Argument("bufferIndex");
			}
			else if (0 > length) {
				throw ADP.Argument("length");
			}
			if ((null == buffer)) { // don't throw if buffer is null, just return length
				return GetStringLenInternal(i);
			}
			if ((length==0))
				return cchCharsRead;
			if ((Value == null)) {
				if ((0 == (CommandBehavior.SequentialAccess & commandBehavior)))
					Value = GetString(i, IRISStream.maxStreamSize);
				else {
						Value = GetString(i, (int)dataIndex + length);
				}
			}
			if ((Value != null)) {
				cchCharsRead = Math.Min(Value.Length - (int)dataIndex, length);
				if ((0 >= cchCharsRead))
					return 0;
				Value.CopyTo((int)dataIndex, buffer, bufferIndex, cchCharsRead);
				return cchCharsRead;
			}
			return 0;
		}

		/// <summary>
		/// Nested readers are not supported: this always throws, and GetDbDataReader therefore
		/// throws too.
		/// </summary>
		public IRISDataReader GetData(int i)
                {
                    throw ADP.NotSupported();
                }

		protected override DbDataReader GetDbDataReader(int ordinal)
		{
			return GetData(ordinal);
		}

		public override string GetDataTypeName(int i)
	        {
                        return command.GetColumnTypeName(i);
		}

                /// <summary>
                /// A provider-specific getter alongside the ADO.NET overrides. It needs a DateTime
                /// column, decodes it with the wire's GetDate, and caches the result like the other
                /// getters.
                /// </summary>
                public DateTime GetDate( int i ) {
                    ThrowIfClosedOrNotRead();
                    if ( command.GetColumnSystemType(i) != typeof(System.DateTime) ) {
                        throw new InvalidCastException();
                    }
		    if (cacheRowValues) {
		        if (rsRow.items[i] == null)
		            rsRow.items[i] = inMsg.wire.GetDate( rsRow.rowIndex[i] );
		        return (DateTime)rsRow.items[i];
		    } else {
			return inMsg.wire.GetDate( rsRow.rowIndex[i] );
                    }
		}

                /// <summary>
                /// Needs a column mapped to TimeSpan and decodes it with the wire's GetTime,
                /// caching the result.
                /// </summary>
                public TimeSpan GetTime(int i)
                {
                    ThrowIfClosedOrNotRead();
                    if ( command.GetColumnSystemType(i) != typeof(TimeSpan) ) {
                        throw new InvalidCastException();
                    }
		    if ( cacheRowValues ) {   
                        if (rsRow.items[i] == null)
                            rsRow.items[i] = inMsg.wire.GetTime( rsRow.rowIndex[i] );
                        return (TimeSpan)rsRow.items[i];
                    }
                    else {
                        return inMsg.wire.GetTime( rsRow.rowIndex[i] );
                    }
                }

		/// <summary>
		/// Accepts DateTime and String columns, and also Int64 or Int32 columns whose provider type
		/// is 1091 or 1093. Type 1091 is decoded with GetDate and every other accepted type with
		/// GetTimestamp. A decoding IRISException becomes InvalidCastException.
		/// </summary>
		public override DateTime GetDateTime(int i)
	        {
	                        ThrowIfClosedOrNotRead();
	                        int SType = command.GetColumnType(i);
	                        if ( (command.GetColumnSystemType(i) != typeof(System.DateTime)) && (command.GetColumnSystemType(i) != typeof(System.String)) ) {
				    // Special case for Date and Timestamp columns casting to long or int. Those column types are returned as DateType and TimeStampType and when type map to .NET becomees DataTime.
				    bool isSpecialCase = false;
				    if (command.GetColumnSystemType(i) == typeof(System.Int64) || command.GetColumnSystemType(i) == typeof(System.Int32)) {
				        if (SType == 1091 || SType == 1093) {
				            isSpecialCase = true;
				        }
				    }
				    if (!isSpecialCase) {
				        throw new InvalidCastException();
				    }
				}
				try {
				    if (cacheRowValues) {
					if (rsRow.items[i] == null) {
					    if (SType == 1091)
						rsRow.items[i] = inMsg.wire.GetDate(rsRow.rowIndex[i]);
					    else
						rsRow.items[i] = inMsg.wire.GetTimestamp(rsRow.rowIndex[i]);
					}
					return (DateTime)rsRow.items[i];
				    } else {
					if (SType == 1091)
					    return inMsg.wire.GetDate(rsRow.rowIndex[i]);
					else
					    return inMsg.wire.GetTimestamp(rsRow.rowIndex[i]);
				    }
				} catch (IRISException) {
				    throw new InvalidCastException();
				}
		}

		/// <summary>
		/// Decodes with the scale stored in the column's Descriptor.
		/// </summary>
		public override Decimal GetDecimal(int i)
                {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.Decimal)) {
			    throw new InvalidCastException();
			}
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], ((Descriptor)command.columns[i]).scale);
				return (Decimal)rsRow.items[i];
			} else {
				return inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], ((Descriptor)command.columns[i]).scale);
			}
                }

                /// <summary>
                /// Lets the caller choose the scale, but the first decoded value is cached, so
                /// later calls on the same row return it whatever scale they pass.
                /// </summary>
                internal Decimal GetBigDecimal(int i, int scale)
                {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.Decimal)) {
			    throw new InvalidCastException();
			}
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], scale);
				return (Decimal)rsRow.items[i];
	                } else {
				return inMsg.wire.GetBigDecimal(rsRow.rowIndex[i], scale);
			}
                }

		public override double GetDouble(int i)
                {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.Double)) {
			    throw new InvalidCastException();
			}
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetDouble(rsRow.rowIndex[i]);
				return (double)rsRow.items[i];
			} else {
				return inMsg.wire.GetDouble(rsRow.rowIndex[i]);
			}
                }

		public override Type GetFieldType(int i)
                {
                        return command.GetColumnSystemType(i);
                }

		/// <summary>
		/// Accepts Double or Decimal columns.
		/// </summary>
		public override float GetFloat(int i)
                {
			ThrowIfClosedOrNotRead();
			Type ft = command.GetColumnSystemType(i);
			if ((ft != typeof(System.Double)) && (ft != typeof(Decimal))) {
			    throw new InvalidCastException();
			}
			// A value cached by another getter is converted; the float itself is not cached, so
			// a later GetDouble or GetDecimal still reads its own type.
			if (cacheRowValues && rsRow.items[i] != null) {
				return Convert.ToSingle(rsRow.items[i]);
			} else {
				return inMsg.wire.GetFloat(rsRow.rowIndex[i]);
			}
                }

		/// <summary>
		/// Guid and String columns are both read as a string of at most 36 characters and parsed by
		/// the Guid constructor, which throws FormatException on text it cannot parse.
		/// </summary>
		public override Guid GetGuid(int i)
	        {
			ThrowIfClosedOrNotRead();
			Type ft = command.GetColumnSystemType(i);
			if (ft != typeof(System.Guid) && ft != typeof(System.String)) {
				throw new InvalidCastException();
			}
			else if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = new Guid(inMsg.wire.GetString(rsRow.rowIndex[i], 36));
				return (Guid)rsRow.items[i];
			} else {
				return new Guid(inMsg.wire.GetString(rsRow.rowIndex[i], 36));
			}
		}

		/// <summary>
		/// Byte columns are accepted too and decoded as short, so GetInt16 widens them.
		/// </summary>
		public override short GetInt16(int i)
                {
			ThrowIfClosedOrNotRead();
			Type ft = command.GetColumnSystemType(i);
			if ((ft != typeof(System.Int16)) && (ft != typeof(System.Byte))) {
			    throw new InvalidCastException();
			}
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetShort(rsRow.rowIndex[i]);
				return (short)rsRow.items[i];
			} else {
				return inMsg.wire.GetShort(rsRow.rowIndex[i]);
			}
                }

		public override int GetInt32(int i)
	        {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.Int32)) {
			    throw new InvalidCastException();
			}
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetInt(rsRow.rowIndex[i]);
				return (int)rsRow.items[i];
			} else {
				return inMsg.wire.GetInt(rsRow.rowIndex[i]);
			}
		}

		public override long GetInt64(int i)
                {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.Int64)) {
			    throw new InvalidCastException();
			}
			if (cacheRowValues) {
				if (rsRow.items[i] == null)
					rsRow.items[i] = inMsg.wire.GetLong(rsRow.rowIndex[i]);
				return (long)rsRow.items[i];
			} else {
				return inMsg.wire.GetLong(rsRow.rowIndex[i]);
			}
                }

		public override String GetName(int i)
	        {
                        return command.GetColumnName(i);
                }

		/// <summary>
		/// A linear scan comparing upper-cased names, so the match ignores case and the first of
		/// any duplicate names wins. A missing name raises IRISException with SQLSTATE S1002.
		/// </summary>
		public override int GetOrdinal(String columnName)
		{
			for (int i = 0; i < command.columns.Count; ++i) {
				if (columnName.ToUpper().Equals(command.GetColumnName(i).ToUpper())) {
					return i;
				}
			}
			throw new IRISException( new IRISError("Column does not exist: "+columnName, "S1002", 463), Connection );
		}

		/// <summary>
		/// Same case-insensitive comparison as GetOrdinal, but returns false instead of throwing.
		/// </summary>
		public bool HasColumnName(String columnName)
                {
			for (int i = 0; i < command.columns.Count; ++i) {
				if (columnName.ToUpper().Equals(command.GetColumnName(i).ToUpper())) {
					return true;
				}
			}
			return false;
                }

		public override DataTable GetSchemaTable()
                {
                        ThrowIfClosed();
			if (schemaTable != null) {
				return schemaTable;
			}

			DataTable Table = new DataTable("SchemaTable");
			// The table is built once per result set and cached. init clears the cache for the
			// next result set, and Dispose clears it too.
			int Count = Table.MinimumCapacity = FieldCount;
			DataColumnCollection Columns = Table.Columns;
			// Cells below are set by position through Columns[n], so adding, removing or
			// reordering a column here must be matched in the assignments.
			Columns.Add( new DataColumn(SchemaTableColumn.ColumnName,         typeof(string)));
			Columns.Add( new DataColumn(SchemaTableColumn.ColumnOrdinal,      typeof(int)));
			Columns.Add( new DataColumn(SchemaTableColumn.ColumnSize,         typeof(int)));
			Columns.Add( new DataColumn(SchemaTableColumn.NumericPrecision,   typeof(short)));
			Columns.Add( new DataColumn(SchemaTableColumn.NumericScale,       typeof(short)));
			Columns.Add( new DataColumn(SchemaTableColumn.IsUnique,           typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableColumn.IsKey,              typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableOptionalColumn.BaseServerName,    typeof(string)));
			Columns.Add( new DataColumn(SchemaTableOptionalColumn.BaseCatalogName,   typeof(string)));
			Columns.Add( new DataColumn(SchemaTableColumn.BaseColumnName,     typeof(string)));
			Columns.Add( new DataColumn(SchemaTableColumn.BaseSchemaName,     typeof(string)));
			Columns.Add( new DataColumn(SchemaTableColumn.BaseTableName,      typeof(string)));
			Columns.Add( new DataColumn(SchemaTableColumn.DataType,           typeof(object)));
			Columns.Add( new DataColumn(SchemaTableColumn.AllowDBNull,        typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableColumn.ProviderType,       typeof(int)));
			Columns.Add( new DataColumn(SchemaTableColumn.IsAliased,          typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableColumn.IsExpression,       typeof(bool)));
			Columns.Add( new DataColumn("IsIdentity",                         typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableOptionalColumn.IsAutoIncrement,   typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableOptionalColumn.IsRowVersion,      typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableOptionalColumn.IsHidden,          typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableColumn.IsLong,             typeof(bool)));
			Columns.Add( new DataColumn(SchemaTableOptionalColumn.IsReadOnly,        typeof(bool)));
			DataRow row;
                        // Fills one row per result column in ordinal order from the command's
                        // column metadata.
                        for (int i = 0; i < Count; ++i) {
				row = Table.NewRow();
				row[Columns[0]]       = command.GetColumnName(i);
				row[Columns[1]]       = i;
				row[Columns[2]]       = command.GetColumnSize(i);
				row[Columns[3]]       = command.GetColumnNumericPrecision(i);
				row[Columns[4]]       = command.GetColumnNumericScale(i);
				row[Columns[5]]       = command.GetColumnIsUnique(i);
				row[Columns[6]]       = command.GetColumnIsKey(i);
				// BaseServerName is not filled, and BaseColumnName is filled from the column label
				// rather than the name.
				row[Columns[7]]       = null;
				row[Columns[8]]       = command.GetColumnCatalogName(i);
				row[Columns[9]]       = command.GetColumnLabel(i);
				row[Columns[10]]      = command.GetColumnSchemaName(i);
				row[Columns[11]]      = command.GetColumnTableName(i);
				row[Columns[12]]      = command.GetColumnSystemType(i);
				row[Columns[13]]      = command.GetColumnNullable(i);
				row[Columns[14]]      = command.GetColumnType(i);
				row[Columns[15]]      = command.GetColumnIsAliased(i);
				row[Columns[16]]      = command.GetColumnIsExpression(i);
				row[Columns[17]]      = command.GetColumnIsIdentity(i);
				row[Columns[18]]      = command.GetColumnIsAutoIncrement(i);
				row[Columns[19]]      = command.GetColumnIsRowVersion(i);
				row[Columns[20]]      = command.GetColumnIsHidden(i);
				row[Columns[21]]      = command.GetColumnIsLong(i);
				row[Columns[22]]      = command.GetColumnIsReadOnly(i);

				Table.Rows.Add(row);
				// Marks each row Unchanged, so the table shows no pending edits.
				row.AcceptChanges();
			}
			schemaTable = Table;
			return Table;
                }


		/// <summary>
		/// Gives the length GetChars reports for a null buffer: a cached string's length or a
		/// cached stream's Size, 0 for a null cell, the Size of a new cached stream for -4 or -1
		/// columns, or the decoded and cached string's length.
		/// </summary>
		int GetStringLenInternal(int i)
                {
			object Value = null;
			if (cacheRowValues) {
				Value = rsRow.items[i];
				if (Value != null) {
					if (Value is string)
						return ((string)Value).Length;
					else
	                                        return ((IRISStream)Value).Size;
				}
			}
			if (inMsg.wire.isNull(rsRow.rowIndex[i]))
				return 0;
			int SType = ((Descriptor)command.columns[i]).type;
			if ((SType == -4) || (SType == -1)) {// IF stream
				Value = GetStream(i, SType);
				if (cacheRowValues)
		                        rsRow.items[i] = Value;
				return ((IRISStream)Value).Size;
			}
			else {
				Value = inMsg.wire.GetString(rsRow.rowIndex[i]);
				if (cacheRowValues)
					rsRow.items[i] = Value;
                                return ((string)Value).Length;
                        }
                }

		/// <summary>
		/// Only String columns are accepted; the value is read in full, up to
		/// IRISStream.maxStreamSize.
		/// </summary>
		public override String GetString(int i)
                {
			ThrowIfClosedOrNotRead();
			if (command.GetColumnSystemType(i) != typeof(System.String)) {
			    throw new InvalidCastException();
			}
                        return GetString(i, IRISStream.maxStreamSize);
                }


		/// <summary>
		/// Reads column i as text, limited to length. A cached string is reused, and a null cell
		/// gives string.Empty rather than null. Character streams (-1) are read as a string, and
		/// binary streams (-4) are converted at two bytes per character, so length 10 reads 20
		/// bytes. Any other type is decoded and cached.
		/// </summary>
		String GetString(int i, int length)
                {
			object Value = null;
			if (cacheRowValues) {
				Value = rsRow.items[i];
				if (Value != null && Value is string)
					return (string)Value;
			}
			if (inMsg.wire.isNull(rsRow.rowIndex[i]))
				return string.Empty;
			int SType = ((Descriptor)command.columns[i]).type;
			// If stream
			if ((SType == -4) || (SType == -1)) { 
				if (Value == null) {		
					Value = GetStream(i, SType);
		                        if (cacheRowValues)
		                                rsRow.items[i] = Value;
		                }
				if (SType == -1)
	                                return ((IRISStream)Value).GetString(length, ref newRow);
				else 
		                                return ((IRISStream)Value).bytesToUnicodeString(length*2, ref newRow);
			}
			else {
				Value = inMsg.wire.GetString(rsRow.rowIndex[i], length);
                                if (cacheRowValues)
                                        rsRow.items[i] = Value;
                                return (string)Value;
                        }
                }

		/// <summary>
		/// Returns the cell as its natural object. A cached value is reused unless it is a stream;
		/// otherwise the provider type code chooses the decoder, and unlisted codes are read as
		/// strings. A null cell and a null result both become DBNull.Value, and that DBNull is
		/// cached too.
		/// </summary>
		public override Object GetValue(int i)
                {
			ThrowIfClosedOrNotRead();
			object Value = null;
			int typeCode;
			if (cacheRowValues) {
				Value = rsRow.items[i];
				if (Value != null && !(Value is IRISStream))
					return Value;
			}

			Descriptor desc;
			desc = (Descriptor)command.columns[i];
			typeCode = desc.type;

			switch (typeCode) {
			    case -11:
				case 12: // SQL_VARCHAR
					Value = inMsg.wire.GetString(rsRow.rowIndex[i]);
					break;
				case 11: // SQL_TIMESTAMP
				case 1093:
						Value = inMsg.wire.GetTimestamp( rsRow.rowIndex[i] );
					break;
			    case 9: // SQL_DATE 
				case 1091:
						Value = inMsg.wire.GetDate( rsRow.rowIndex[i] );
					break;
				case 10: // SQL_TIME
				case 1092:
					Value = inMsg.wire.GetTime( rsRow.rowIndex[i] );
					break;
				case 4: // SQL_INTEGER
					Value = inMsg.wire.GetInt(rsRow.rowIndex[i]);
					break;
				case 8: // SQL_DOUBLE
					Value = inMsg.wire.GetDouble(rsRow.rowIndex[i]);
					break;
				case -6: //SQL_TINYINT
					Value = inMsg.wire.GetOneSByte(rsRow.rowIndex[i]);
					break;
				case 5: // SQL_SMALLINT
					Value = inMsg.wire.GetShort(rsRow.rowIndex[i]);
					break;
				case -7: // SQL_BIT
					Value = inMsg.wire.GetBoolean(rsRow.rowIndex[i]);
					break;
				case 2: // SQL_NUMERIC
					Value = inMsg.wire.GetBigDecimal(rsRow.rowIndex[i],
						desc.scale);
					break;
                                case -3: // SQL_VARBINARY
                                case 13:
					Value = inMsg.wire.GetByteArray(rsRow.rowIndex[i]);
					break;
				case -5: // SQL_BIGINT
					Value = inMsg.wire.GetLong(rsRow.rowIndex[i]);
					break;
				// Stream columns reuse a cached IRISStream if there is one. A character stream
				// returns its text without caching the string, and a binary stream returns the
				// bytes passed through IRISListUtil.copyByteArray, or DBNull.Value when there are
				// none.
				case -4: // binary stream
				case -1: // character stream
                                        if (Value == null) {		
						Value = GetStream(i, desc.type);
						if ( Value == null ) {
                                            Value = DBNull.Value;
                                            break;
                                        }
					}
								if (cacheRowValues)
								    rsRow.items[i] = Value;
					if (desc.type == -1)
						return ((IRISStream)Value).GetString(IRISStream.maxStreamSize, ref newRow);
					else {
						byte[] aValue = ((IRISStream)Value).GetBytes(IRISStream.maxStreamSize, ref newRow);
					if ( aValue == null ) {
					    Value = DBNull.Value;
					}
					else {
						return IRISListUtil.copyByteArray(aValue);
                        }
					}
					break;
				default:
					Value = inMsg.wire.GetString(rsRow.rowIndex[i]);
					break;
			}
			// ADO.NET expects DBNull.Value
			if (Value == null || inMsg.wire.isNull(rsRow.rowIndex[i]))
				Value = DBNull.Value;
			if (cacheRowValues)
				return rsRow.items[i] = Value;
			else
				return Value;
		}

		/// <summary>
		/// Fills at most values.Length cells. For example, an array of 3 on a 5-column row gets
		/// columns 0 to 2 and the method returns 3. Only the read state is checked here; GetValue
		/// checks for a closed reader.
		/// </summary>
		public override int GetValues(object[] values)
                {
                    	ThrowIfNotRead();
                        int count = Math.Min(values.Length, FieldCount);
                        for (int i = 0; i < count; i += 1) {
                                values[i] = GetValue(i);
                        }
                        return count;
                }

		/// <summary>
		/// True only when every bit of behavior is set in commandBehavior, so IsBehavior(0) is
		/// always true.
		/// </summary>
		internal bool IsBehavior(CommandBehavior behavior)
                {
                        return (behavior == (behavior & commandBehavior));
                }

		/// <summary>
		/// Reads the null flag straight from the wire and ignores any cached value.
		/// </summary>
		public override bool IsDBNull(int i)
	        {
                        ThrowIfClosedOrNotRead();
                        return inMsg.wire.isNull(rsRow.rowIndex[i]);
		}

		/// <summary>
		/// Moves to the next result set after init has drained and reset state. When the command
		/// has a follow-on command, the current command is closed, the follow-on is executed, its
		/// update count is added through FirstResult, and the answer is whether the new reader has
		/// rows. Otherwise the command fetches the next result set and the column count is
		/// refreshed.
		/// </summary>
		public override bool NextResult()
                {
                    init();
                    if ( command.multipleCmd != null ) {
                        command.CloseFromDataReader();
                        IRISDataReader dr = command.multipleCmd.ExecuteReader();
                        FirstResult();
			command.multipleCmd = null;
                        return ( dr != null && dr.HasRows );
                    }
                    else {
                        bool get = command.GetMoreResults(1);
                        GetFieldCount();		 
                        return get;
                    }
                }

		/// <summary>
		/// Advances to the next row. The first row of a result set builds a new RsRow starting at
		/// the buffer's next offset, with the FastSelect variant sized by m_maxRowItemCount.
		/// indexRow is retried until it finds a whole row, and each failed try pulls another buffer
		/// through fetchMoreData.
		/// </summary>
		public override bool Read()
                {
			ThrowIfClosed();
			if (!CanRead) {
				_isRead = false;
				return false;
			}
			_isRead = true;
                        if (0 == currentRow)
			{
				if (command.m_statementFeatureOption == Feature.OptionFastSelect)
		                        rsRow = new RsRow(command.columns, 
		                        	command.m_maxRowItemCount,
		  					inMsg.wire.m_item.nextOffset );
				else 
		                        rsRow = new RsRow(command.columns.Count,
						inMsg.wire.m_item.nextOffset);
			}
			while (!rsRow.indexRow(inMsg.wire.m_item.buffer, inMsg.wire.m_item.listBufferEnd)) {
				// The buffer holds no complete row and the fetch has ended, so the result set is
				// finished. A cancelled command is reset and closed, and then an error is raised
				// instead of a plain false.
				if (command.fetchDone) {
					_isRead = false;
					_noMoreResults = true;
					if (command.canceled) {
						command.canceled = false;
						command.CloseFromDataReader();
						throw new IRISException( new IRISError("A severe error occurred on the current command.  The results, if any, should be discarded.\r\nOperation cancelled by user."),Connection );
					}
					return false;
				}
				// partialIndex true means indexRow stopped partway through a row, so the next
				// buffer is joined to the current one rather than replacing it.
				fetchMoreData(!rsRow.partialIndex);
				inMsg.wire.m_item.nextOffset = 0;
			}
			++currentRow;
			newRow = true;
			// SingleRow or reaching maxRows ends the result set. For example, with maxRows 10 the
			// 10th row sets _noMoreResults, and the 11th Read returns false.
			if (IsBehavior(CommandBehavior.SingleRow) ||
					(command.maxRows != 0 && currentRow == command.maxRows)) {
                        	_noMoreResults = true;
			}
			return true;
                }

		/// <summary>
		/// DbEnumerator's second argument closes the reader when enumeration ends, and it is set
		/// only under CloseConnection.
		/// </summary>
		public override IEnumerator GetEnumerator()
	    	{
			return new DbEnumerator(this, (CommandBehavior.CloseConnection & commandBehavior) != 0);
		}
	
	internal IRISCommand Command
	{
		get {
			return command;
		}
		set {
			command = value;
		}
	}
	
	  /// <summary>
	  /// Reads through command, so it works only while command is set; Dispose sets command to
	  /// null.
	  /// </summary>
	  IRISADOConnection Connection
	   {
		get {
			return command.Connection;
		}
	    }

	  /// <summary>
	  /// Always 0, because the reader never nests; it still throws once the reader is closed.
	  /// </summary>
	  public override int Depth 
		{
			get {
				ThrowIfClosed();
				return 0;
			}
		}
		
	  public override int FieldCount
		{
			get {
				return GetFieldCount();
			}
		}
		
		/// <summary>
		/// Reports 0 when the command has no column metadata, for example a statement that returns
		/// no result set.
		/// </summary>
		internal int GetFieldCount() {
			ThrowIfClosed();
			if (command.columns != null)
				return command.columns.Count;
			else 
				return 0;
		}
		

			/// <summary>
			/// fetchDone alone does not end reading: rows left in the last buffer are still served
			/// until the wire reports End. _noMoreResults and non-query statements also stop
			/// reading.
			/// </summary>
			bool CanRead
			{
				get {
					// return true if there are more rows to fetch
					//	or more result sets to get
					if ( (command.fetchDone && inMsg.wire.End) || _noMoreResults || !command.isQueryStatement() ) {
						return false;
					}
					else {
						return true;
					}
				}
			}

			/// <summary>
			/// True after a successful Read even if no row follows it, or while more rows may still
			/// be fetched.
			/// </summary>
			public override bool HasRows
			{
				get {
					ThrowIfClosed();
					// if we're not next consuming a record, then better be read-able
					if (_isRead || CanRead)
						return true;

					return false;
				}
			}

			public override bool IsClosed
			{
				get {
					return closed;
				}
			}

			/// <summary>
			/// Closed-reader and not-read errors both use SQLSTATE S1000, code 460, with different
			/// messages.
			/// </summary>
			void ThrowIfClosed() {
				if (closed) {
					throw new IRISException(new IRISError("IRISDataReader closed", "S1000", 460), Connection);
				}
			}

			void ThrowIfNotRead() {
				if (!_isRead) {
					throw new IRISException(new IRISError("IRISDataReader error, Row not Read()", "S1000", 460), Connection);
				}
			}

			/// <summary>
			/// A closed reader is reported before a missing Read.
			/// </summary>
			void ThrowIfClosedOrNotRead() {
				// if not closed and have read
				if (_isRead && !closed)
					return;

				// otherwise check one then the other
				ThrowIfClosed();
				ThrowIfNotRead();
			}

			public override object this[int i]
			{
				get {
					return GetValue(i);
				}
			}

			/// <summary>
			/// Looks the column up through GetOrdinal, so names match without regard to case and an
			/// unknown name throws.
			/// </summary>
			public override object this[String value]
			{
				get {
					return GetValue(GetOrdinal(value));
				}
			}

			/// <summary>
			/// -1 until CalculateRecordsAffected records a non-negative count.
			/// </summary>
			public override int RecordsAffected
			{
				get {
					return recordAffected;
				}
			}
		}
}
