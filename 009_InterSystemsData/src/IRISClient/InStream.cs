/*
 * Reads server replies from the connection's input stream, checks each header against the expected
 * message count and statement number, and assembles the body into an IRISBufferRO. The readHeader
 * overloads form the main path: they call readHeaderInternal, which uses checkHeader to tell the
 * expected reply apart from a request the server starts. Server-started requests are passed to the
 * gateway, and reading then resumes. Replies replace the shared wire buffer, or for OOB_FETCH are
 * queued in messages. Stream chunks are appended to RawBytes, and the XEP and SYSIO methods read
 * their own framing from the same socket.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using InterSystems.Data.IRISClient.List;
using System.Security.Cryptography;
using System.Security.Authentication;

namespace InterSystems.Data.IRISClient
{
	class InStream
	{
		/// <summary>
		/// Holds the reply most recently read; header and body readers elsewhere parse it after a
		/// readHeader call.
		/// </summary>
		internal IRISBufferRO wire;
		internal IRISADOConnection connection;

		// integer constants
		internal const int SEND_DATA = 0;  // I am willing to accept data
		/// <summary>
		/// For this value readHeaderInternal appends chunk data to RawBytes instead of building a
		/// list buffer.
		/// </summary>
		internal const int BYTE_STREAM = 1;
		internal const int FETCH_DATA = 2;  // I want data to be fetched at some point
		internal const int OOB_FETCH = 3;   // I want to unbind request to be unbound
		/// <summary>
		/// Passed by the gateway readHeader overloads; makes checkHeader treat even message counts
		/// and empty error-free headers as server-started.
		/// </summary>
		internal const int GATEWAY = 4;
		/// <summary>
		/// Used by readHeaderSYSIO, where a header whose count matches is accepted even when its
		/// statement number differs.
		/// </summary>
		internal const int IRISNATIVE = 5;

		/// <summary>
		/// Set at the start of each BYTE_STREAM read so that only the first chunk with data is
		/// parsed for its length prefix.
		/// </summary>
		private Boolean processStreamLen;
		internal IRISStream cstream;
		private ListItem litem = new ListItem();
		/// <summary>
		/// Next free index in RawBytes; readStream appends there, and a zero value means a fresh
		/// buffer is started.
		/// </summary>
		internal int RawBytesPtr;
		private LogFileStream logFile;
		internal byte[] RawBytes { get; set; }

		/// <summary>
		/// Holds OOB_FETCH replies in arrival order, so they are kept apart from wire until a
		/// reader takes them.
		/// </summary>
		internal Queue<IRISBufferRO> messages;
		internal InStream(IRISADOConnection conn)
		{
			connection = conn;
			logFile = connection.ConnectionParams.logFile;
			messages = new Queue<IRISBufferRO>(10);
		}

		internal InStream(IRISADOConnection conn, IRISStream cs) 
			: this(conn)
		{
			cstream = cs;
		}

		/// <summary>
		/// A zero-byte read means the peer closed the device, so the connection is closed and error
		/// 461 is raised instead of looping forever.
		/// </summary>
		int read(byte[] buffer, int offset, int count)
		{
			int count_read = connection.device.inputStream.Read(buffer, offset, count);
			if (count_read == 0) // if we don't actually get/read something, we have an IO issue
			{
				connection.Close(false);				
				if (connection.ConnectionParams.SharedMemory)
					throw new IRISException(new IRISError("Communication error: Server closed communication device <shared memory>", "08S01", 461), connection);
				else
					throw new IRISException(new IRISError("Communication error: Server closed communication device <TCP>", "08S01", 461), connection);
			}
			return count_read;
		}

		/// <summary>
		/// Loops until exactly count bytes arrive, because a single stream Read may return fewer.
		/// I/O and invalid-operation failures close the connection and are rethrown as 08S01/461.
		/// </summary>
		int readBuffer(byte[] buffer, int offset, int count)
		{
			try
			{
				int read_count = 0;
				while (read_count < count)
					read_count += read(buffer, offset + read_count, count - read_count);
				return read_count;
			}
			catch (ThreadAbortException)
			{
				connection.Close(true);
				throw;
			}
			catch (Exception ioe)
			{
				if (ioe is System.IO.IOException || ioe is InvalidOperationException)
				{
					connection.Close(false);
					throw new IRISException(new IRISError("Communication error: " + ioe.Message, "08S01", 461), connection, ioe);
				}
				else
					throw;
			}
		}

		/// <summary>
		/// Appends one chunk body of Header.MessageLength bytes after listBufferEnd and advances
		/// it, so continuation chunks build up one contiguous body.
		/// </summary>
		int readBuffer(IRISBufferRO list)
		{
			try
			{
				int length = list.Header.MessageLength;
				int bufferEnd = list.m_item.listBufferEnd;
				int read_count = 0;
				while (read_count < length)
					read_count += read(list.m_item.buffer, bufferEnd + read_count, length - read_count);
				if (logFile != null)
					logFile.dump(list.m_item.buffer, bufferEnd, read_count, 0, list.Header.hBuffer);
				list.m_item.listBufferEnd += read_count;
				return read_count;
			}
			catch (ThreadAbortException)
			{
				connection.Close(true);
				throw;
			}
			catch (Exception ioe)
			{
				if (ioe is IOException || ioe is System.InvalidOperationException)
				{
					connection.Close(false);
					throw new IRISException(new IRISError("Communication error: " + ioe.Message, "08S01", 461), connection, ioe);
				}
				else 
					throw;
			}
		}

		/// <summary>
		/// Returns true for a request the server started, false for the reply the caller waits for,
		/// and otherwise closes the connection and throws. The order of tests matters: an exact
		/// count-and-statement match wins before the server-started test. Example: expected count
		/// 7, header count 7 with another statement under IRISNATIVE gives false.
		/// </summary>
		Boolean checkHeader(MsgHeader header, int msgCount, int stmt_id, int type)
		{
			readBuffer(header.hBuffer, 0, MsgHeader.HEADER_SIZE);
			if (header.Count == msgCount && stmt_id == header.StatementID)
				return false;
			else if (isHeaderInitiatedFromIRIS(header, type))
				return true;
			else if (type == IRISNATIVE && header.Count == msgCount)
				return false;
			else if (header.MessageLength > 0 && header.Count == 0 && header.StatementID == 0 && header.Error == 0)
				return false;
			else if (header.Count != msgCount)
			{
				closeOnBadHeader(header);
				throw new IRISException(new IRISError("Invalid Message Count (452); expected: " +
					msgCount + " got: " + header.Count + ". Server returned: " + header.Error + ". Connection closed",
					"08S01", 452), connection);
			}
			else if (stmt_id != 0 && stmt_id != header.StatementID)
			{
				closeOnBadHeader(header);
				throw new IRISException(new IRISError("Invalid Statement Number (452); expected: " +
					stmt_id + " got: " + header.StatementID + ". Server returned: " + header.Error + ". Connection closed",
					"08S01", 452), connection);
			}
			else
			{
				closeOnBadHeader(header);
				throw new IRISException("Invalid message received");
			}
		}

		/// <summary>
		/// Reads one header under a 5000 ms timeout and accepts it only if it has no body and no
		/// error, and if the SHA-256 of header bytes 4 through 11 equals hash byte for byte. Any
		/// read failure yields false rather than an exception.
		/// </summary>
		internal Boolean checkSHeader(byte[] hash)
		{
			MsgHeader header = new MsgHeader();
			byte[] hashLocal;
			try
			{
				int oldReadTimeout = connection.device.inputStream.ReadTimeout;
				connection.device.inputStream.ReadTimeout = 5000;
				readBuffer(header.hBuffer, 0, MsgHeader.HEADER_SIZE);
				connection.device.inputStream.ReadTimeout = oldReadTimeout;
			}
			catch (System.Exception)
			{							
				return false;
			}
			if (logFile != null)
				logFile.dump(header, 0);
			if (header.MessageLength != 0 || header.Error != 0)
				return false;
			hashLocal = SHA256.Create().ComputeHash(header.hBuffer, 4, 8);
			if (hash.Length != hashLocal.Length)
				return false;
			for (int i=0; i < hash.Length; i++)
			{
				if (hash[i] != hashLocal[i])
					return false;
			}
			return true;
		}

		internal int readHeader()
		{
			// Pending fetch replies must be drained first, so that the next header on the wire
			// belongs to this call.
			connection.checkOutStandingFetches();
			if (!readHeaderInternal(null, -1, -1, GATEWAY, -1, false))
				throw new IRISException("Invalid message received");
			// Takes bits 8 to 15 of the error field and subtracts 48. Example: Error 0x3300 gives
			// 0x33 = 51, then 3.
			return ((wire.Header.Error & 0xff00) >> 8) - 48;
		}

		internal int readHeader(int sequenceNumber)
		{
			connection.checkOutStandingFetches();
			if (readHeaderInternal(null, sequenceNumber, 0, GATEWAY, -1, false))
				throw new IRISException("Invalid message received");
			return ((wire.Header.Error & 0xff00) >> 8) - 48;
		}

		internal int readHeader(int stmt_id, int type, int allowError, bool bBatchProcessing = false)
		{
			connection.checkOutStandingFetches();
			return readHeader(null, connection.messageCount.count, stmt_id, type, allowError, false);
        }

		/// <summary>
		/// Before reading, an in-flight fetch of another statement, or of this one when the new
		/// request is below FETCH_DATA, is drained through readOOBFetch. Otherwise its reply would
		/// be read as this one's.
		/// </summary>
		internal int readHeader(IRISCommand stmt, int type, int allowError, bool bBatchProcessing = false)
		{
			int stmtServerCursorNumber = stmt.serverCursorNumber;
            if (connection.activeFetchStatement != null)
			{
				if (!ReferenceEquals(connection.activeFetchStatement, stmt) || (ReferenceEquals(connection.activeFetchStatement, stmt) && type < FETCH_DATA))
				{
					if (connection.activeFetchStatement.dataReaderReference != null && connection.activeFetchStatement.outstandingReads > 0)
					{
						connection.activeFetchStatement.dataReaderReference.readOOBFetch();
					}
				}
			}
			// For FETCH_DATA it asks readHeaderInternal to send the next fetch request as soon as
			// a clean header arrives.
			int result = readHeader(stmt, connection.messageCount.count, stmtServerCursorNumber, type, allowError, type == FETCH_DATA, bBatchProcessing);
			// The statement becomes the active fetch only after a fetch succeeds with 0, so later
			// reads on other statements know to drain it.
			if (type == FETCH_DATA && result == 0)
				connection.activeFetchStatement = stmt;
			else
				connection.activeFetchStatement = null;
			return result;
		}

		internal int readHeaderStream(IRISCommand stmt, int type, int allowError)
		{
			connection.checkOutStandingFetches();
			return readHeader(stmt, type, allowError, false);
		}

		internal int readHeader(IRISCommand stmt, int messageCount, int stmt_id, int type, int allowError, bool requestData, bool bBatchProcessing = false)
		{
			// Each true result is a server-started request. It is dispatched, and reading then
			// resumes until the real reply arrives.
			while (readHeaderInternal(stmt, messageCount, stmt_id, type, allowError, requestData))
			{
				// If we are here, it is a m->m request. Allow it.
				connection.GetGateway().DispatchReentrancy(this);
				connection.checkOutStandingFetches();
			}

			if (type == BYTE_STREAM)
				return 0;
			// Stream reads return early, so the error check below applies only to list replies.
			int tm_err = wire.Header.Error;
			if (tm_err != 0 && !bBatchProcessing)
			{

				int status;
				try
				{
					// processError decides by allowError whether the code is returned or thrown.
					// On a throw, one queued OOB message is dropped before rethrowing.
					status = connection.processError(tm_err, allowError);
				}
				catch
				{
					if(messages.Count != 0)
						messages.Dequeue();
					throw;
				}
				return status;
			}
			return tm_err;
		}

        /// <summary>
        /// Returns whether the header read was server-started. The result is either data appended
        /// to cstream's RawBytes (BYTE_STREAM) or a new list buffer that goes to wire or to the
        /// queue.
        /// </summary>
        internal Boolean readHeaderInternal(IRISCommand stmt, int messageCount, int stmt_id, int type, int allowError, Boolean requestData)
		{
			int more = 1;
			Boolean handleReentrant = false;
			MsgHeader header = new MsgHeader();
			try
			{
				if (type == BYTE_STREAM)
				{
					int len = 0;
					processStreamLen = true;
					// A stream may span several chunks; the header's high bit says whether another
					// chunk follows.
					while (more != 0)
					{
						handleReentrant = checkHeader(header, messageCount, stmt_id, type);
						if (handleReentrant)
							throw new IRISException("Cannot handle reentrancy in the middle of a stream");
						len = header.MessageLength;
						more = header.HighBit;
						// An empty chunk has no body to read, so only the final one is logged
						// before the loop test ends it.
						if (len == 0)
						{
							if (logFile != null && more == 0)
								logFile.dump(null, 0, 0, 0, header.hBuffer);
							continue;
						}
						len = readStream(header);
						if (len > 0)
							cstream.consumed += len;
					}
					//Error 403 -- the caller forfeits the right to do GetData.
					if (header.Error == 403 && (connection.ConnectionParams.option & IRISADOConnection.OPTION_403) != 0)
					{
						throw new IRISException(new IRISError("Null stream 403 error! ", "S1000", header.Error), connection);
					}
				}
				else
				{
					IRISBufferRO new_list = null;
					// While a statement has overlapped fetches outstanding, their reply carries
					// the statement's nextServerNumber, so that count is expected instead and one
					// outstanding read is used up.
					if(stmt != null && stmt.outstandingReads > 0)
                    {
						messageCount = stmt.nextServerNumber;
						stmt.outstandingReads--;
					}
					do
					{
						handleReentrant = checkHeader(header, messageCount, stmt_id, type);
						if (!handleReentrant)
						{
							// request next fetch to overlap with next read operation
							if(requestData && header.Error == 0)
							{
								if(stmt != null && stmt.dataReaderReference != null)
								{
									stmt.dataReaderReference.requestFetch(stmt.Connection.messageCount.Count);
									requestData = false;
								}
							}
						}

						more = header.HighBit;
						// The first chunk creates the buffer and later chunks only grow it, so a
						// multi-chunk reply ends up as one list.
						if (new_list == null)
							new_list = new IRISBufferRO(wire, header, connection.ConnectionInfo.serverLocale, type == FETCH_DATA);
						else
							new_list.growBuffer(header);
						readBuffer(new_list);
					}
					while (more != 0);
					if (type == OOB_FETCH && !handleReentrant)
						messages.Enqueue(new_list);
					else
						Interlocked.Exchange(ref wire, new_list);
				}
				return handleReentrant;
			}
			catch (Exception ioe)
			{
				if (ioe is IOException || ioe is InvalidOperationException)
				{
					connection.Close(false);
					throw new IRISException(new IRISError("Communication error: " + ioe.Message, "08S01", 461), connection, ioe);
				}
				else
					throw;
			}
		}

		/// <summary>
		/// On the first data chunk of a stream, a length prefix comes first: byte 0 gives the
		/// prefix length, counting itself. Example: chunk length 100 and prefix byte 3 means 2 more
		/// prefix bytes, then 97 data bytes. The prefix decodes to AvailableLength and is kept out
		/// of RawBytes.
		/// </summary>
		int readStream(MsgHeader header)
		{
			int count_read;
			int len = header.MessageLength;
			byte[] prebuff = null;
			if (processStreamLen)
			{
				processStreamLen = false;
				byte[] lenByte = new byte[1];
				readBuffer(lenByte, 0, 1);
				int lenb = lenByte[0];
				// A zero prefix, or one longer than the chunk, cannot be parsed, so the connection
				// is closed.
				if (lenb == 0 || lenb > len)
				{
					closeOnBadHeader(header);
					throw new IRISException("Invalid message received");
				}
				prebuff = new byte[lenb]; // We don't want to leak lenb into the output.
				prebuff[0] = (byte)lenb;
				readBuffer(prebuff, 1, lenb - 1);
				len -= lenb;
				cstream.AvailableLength = IRISListUtil.GetInt(prebuff, 0, litem);
				// The requested length is capped at what the server says is available, and then
				// raised to the chunk size if the chunk is larger, so the first chunk always fits.
				if (cstream.requestedStreamLength > cstream.availableLength)
					cstream.requestedStreamLength = cstream.availableLength;
				int anticipated_stream_length = cstream.requestedStreamLength;
				if (len > cstream.requestedStreamLength) // grow to contain the entire packet.
					anticipated_stream_length = len;

				// A fresh read reuses RawBytes when it is large enough and clears it; otherwise a
				// new array is made.
				if (RawBytesPtr == 0)
				{
					if (RawBytes == null || RawBytes.Length < anticipated_stream_length)
						RawBytes = new byte[anticipated_stream_length];
					else
						Array.Clear(RawBytes, 0, anticipated_stream_length);
				}
				else if (RawBytesPtr + anticipated_stream_length > RawBytes.Length)
				{ // Move to a larger buffer.. This SHOULD be an uncommon occurrence.
					byte[] tmpBytes = new byte[RawBytesPtr + anticipated_stream_length];
					if (RawBytesPtr > 0)
						IRISListUtil.copyByteArray(RawBytes, 0, tmpBytes, 0, RawBytesPtr);
					RawBytes = tmpBytes;
				}
			}
			else if (RawBytesPtr + len > RawBytes.Length)
			{ // Move to a larger buffer.. This SHOULD be an uncommon occurrence.
				byte[] tmpBytes = new byte[RawBytesPtr + len];
				if (RawBytesPtr > 0)
					IRISListUtil.copyByteArray(RawBytes, 0, tmpBytes, 0, RawBytesPtr);
				RawBytes = tmpBytes;
			}
			count_read = readBuffer(RawBytes, RawBytesPtr, len);

			RawBytesPtr += count_read;
			if (logFile != null)
				if (prebuff != null)
					logFile.dump(prebuff, RawBytes, RawBytesPtr - len, len, 0, header.hBuffer);
				else
					logFile.dump(RawBytes, (RawBytesPtr - len), len, 0, header.hBuffer);
			return count_read;
		}

		/// <summary>
		/// The header is logged before closing, and close failures are ignored, so the caller's
		/// protocol exception is the one that surfaces.
		/// </summary>
		void closeOnBadHeader(MsgHeader header)
		{
			if (logFile != null)
				logFile.dump(header, 0);
			try
			{
				connection.Close(false);
			}
			catch { }
		}

		/// <summary>
		/// Grows the list buffer to hold len more bytes past listBufferEnd, then reads them and
		/// advances listBufferEnd. A list that starts empty gets a new array instead of a copy.
		/// </summary>
		void readDataXEP(IRISBufferRO list, int len)
		{
			int offset = list.m_item.listBufferEnd;
			int totalLength = len + offset;
			if (list.m_item.buffer == null)
				list.m_item.buffer = new byte[totalLength];
			else if (totalLength > list.m_item.listBufferEnd)
			{
				if (offset == 0)
				{
					list.m_item.buffer = new byte[totalLength];
				}
				else
				{
					list.ensureBuffer(totalLength);
				}
			}
			list.m_item.listBufferEnd += readBuffer(list.m_item.buffer, offset, len);
		}

		/// <summary>
		/// The XEP header reuses wire's header buffer and keeps a message id in the error field.
		/// Any id other than 0 or 1 reads the body and throws its text, or a generic message when
		/// the body is empty. The body is read only when read_data is set.
		/// </summary>
		internal int readHeaderXEP(Boolean read_data)
		{
			readBuffer(wire.Header.hBuffer, 0, MsgHeader.HEADER_SIZE);

			int len = wire.Header.MessageLength;
			int msgId = wire.Header.Error;
			if (msgId != 1 && msgId != 0)
			{
				readDataXEP(wire, len);
				if (logFile != null)
					logFile.dump(wire, 0);
				if (len > 0)
				{
					throw new Exception(this.wire.GetString());
				}
				else
					throw new Exception("XEPError occured: " + msgId);
			}
			if (read_data)
			{
				if (len > 0)
					readDataXEP(wire, len);
				if (logFile != null)
					logFile.dump(wire, 0);
			}
			if (len == 0)
			{
				if (logFile != null)
					logFile.dump(wire.Header, 0);
			}
			return msgId;
		}

		/// <summary>
		/// Reads a header and then exactly MessageLength raw bytes, without putting them into the
		/// wire list.
		/// </summary>
		internal byte[] readBytesXEP()
		{
			readHeaderXEP(false);
			byte[] result = readBytesXEP(wire.Header.MessageLength);
			if (logFile != null)
				logFile.dump(result, 0, wire.Header.MessageLength, 0, wire.Header.hBuffer);
			return result;

		}

		byte[] readBytesXEP(int len)
		{
			byte[] bytes = new byte[len];
			readBuffer(bytes, 0, len);
			return bytes;
		}
		
        byte[] readStreamXEP(int length)
		{
			byte[] bytes = new byte[length];
			readBuffer(bytes, 0, length);
			return bytes;
		}
		
        /// <summary>
        /// Collects one byte array per message until a zero-length message arrives; that final
        /// empty array is also added to the result.
        /// </summary>
        internal List<byte[]> readListofByteArraysXEP2()
		{
			List<byte[]> outer = new List<byte[]>();
			int responseLength = -1;
			while (responseLength != 0)
			{
				readHeaderXEP(false);
				responseLength = wire.Header.MessageLength;			
				byte[] inner = readStreamXEP(responseLength);
				outer.Add(inner);
			}
			return outer;
		}

		/// <summary>
		/// Server-started requests are dispatched until the reply for msgid arrives. The error
		/// field is then offset by 51712, so a value of 51712 means success and returns 0.
		/// </summary>
		public virtual int readHeaderSYSIO(long msgid, List<int> allowedErrors = null)
		{
			while (true)
			{
				connection.checkOutStandingFetches();
				if (!readHeaderInternal(null, (int)msgid, 0, IRISNATIVE, -1, false))
					break;
				// If we are here, it is a m->m request. Allow it.
				connection.GetGateway().DispatchReentrancy(this);
			}
			int error = wire.Header.Error - 51712;
			if (error != 0)
			{
				String message;
				// A nonzero code has its message in the next list element, which is decoded with
				// the server's locale encoding.
				ListItem item = readBodySingleNodeSYSIO();

				message = DBList.GetString(item, EncodeUtil.GetSrvEncoding(connection.ConnectionInfo.serverLocaleString));
				if (allowedErrors == null || !allowedErrors.Contains(error))
					throw new IRISException("Exception thrown on server (code = " + error + ") : " + message);
			}
			return error;
		}

		/// <summary>
		/// Parses the element at the current offset on a clone and copies the advanced offset back
		/// to wire, so repeated calls walk the reply's elements in order.
		/// </summary>
		public ListItem readBodySingleNodeSYSIO()
		{
			ListItem list = wire.m_item.clone();
			DBList.GetListElement(list.nextOffset, list);
			wire.m_item.nextOffset = list.nextOffset;
			return list;
		}

		/// <summary>
		/// Tests the two bytes just before endOffset, so callers pass the node start plus 2.
		/// </summary>
		static Boolean isEndingSequenceSYSIO(byte[] buffer, int endOffset)
		{
			return buffer[endOffset - 2] == 0x02 && buffer[endOffset - 1] == 0xFF;
		}

		/// <summary>
		/// Reads raw socket bytes and splits them into whole list nodes, one IRISListReader each,
		/// until the 0x02 0xFF ending sequence. Bytes of a node cut off at the end of a read are
		/// carried to the front of the next read. The result is the byte total minus the two ending
		/// bytes.
		/// </summary>
		public long readBodyManyNodesSYSIO(List<IRISListReader> listReaders)
		{
			long totalLength = 0;
			bool nodesRemaining = true;
			int BUFFER_LEN = 1000;
			byte[] previousBytes = new byte[BUFFER_LEN];
			byte[] nextBytes = new byte[BUFFER_LEN];
			int offset = 0;

			while (nodesRemaining)
			{
				int[] lenOffset = new int[2];

				// A node larger than the buffer: grow it until the whole node fits.
				if (offset == BUFFER_LEN)
				{
					BUFFER_LEN *= 2;
					Array.Resize(ref nextBytes, BUFFER_LEN);
					Array.Resize(ref previousBytes, BUFFER_LEN);
				}
				Array.Copy(previousBytes, nextBytes, offset);
				int newOffset = read(nextBytes, offset, BUFFER_LEN - offset);
				if (logFile != null)
					logFile.dump(nextBytes, 0, newOffset, 0, null);
				totalLength += newOffset;
				// The bytes held: those carried over from the last read and those just read.
				int end = offset + newOffset;
				offset = 0;
				bool partialNodeRead = false;
				while (!partialNodeRead)
				{
					// Too few bytes for the ending sequence or the node's length: carry them to the next read.
					if (end - offset < 2 || (nextBytes[offset] == 0 && end - offset < 7))
					{
						partialNodeRead = true;
						Array.Copy(nextBytes, offset, previousBytes, 0, end - offset);
						// Here offset becomes the count of bytes carried over, which the next pass
						// copies to the front of nextBytes.
						offset = end - offset;
						break;
					}
					if (isEndingSequenceSYSIO(nextBytes, offset + 2))
					{
						// There should be exactly 2 bytes counting the ending sequence.
						nodesRemaining = false;
						break;
					}
					// lenOffset receives the node's data length and the size of its length prefix;
					// together they give the full node size.
					DBList.GetDataLengthAndOffset(nextBytes, offset, lenOffset);

					int dataLengthBytes = lenOffset[0];
					int dataOffsetBytes = lenOffset[1];

					if (offset + dataLengthBytes + dataOffsetBytes > end)
					{
						// The node is not all here yet.
						partialNodeRead = true;
						Array.Copy(nextBytes, offset, previousBytes, 0, end - offset);
						offset = end - offset;
					}
					else
					{
						int newListOffset = offset + dataLengthBytes + dataOffsetBytes; 
						byte[] newList = new byte[dataLengthBytes + dataOffsetBytes];

						// Each node is copied into its own array, so the reader does not depend on
						// nextBytes being reused.
						Array.Copy(nextBytes, offset, newList, 0, dataLengthBytes + dataOffsetBytes);
						IRISListReader lr = new IRISListReader(new ListItem(newList), EncodeUtil.GetSrvEncoding(connection.ConnectionInfo.serverLocaleString));
						listReaders.Add(lr);
						offset = newListOffset;
					}
				}
			}
			return totalLength - 2;
		}

		/// <summary>
		/// Even message counts are treated as server-started when the type is GATEWAY or the count
		/// is positive. Example: count 4 gives true, while count 3 falls through to the later
		/// tests. An empty, error-free GATEWAY header, or a fully zero header carrying one of the
		/// two listed error codes, also counts as server-started.
		/// </summary>
		internal bool isHeaderInitiatedFromIRIS(MsgHeader header, int type)
		{
			int msgLength = header.MessageLength;
			int msgCount = header.Count;
			int stmtId = header.StatementID;
			if (type == GATEWAY || msgCount > 0)
			{ 
				if (msgCount % 2 == 0)
					return true;
			}
			int error = header.Error;
			if (type == GATEWAY && msgLength == 0 && error == 0)
				return true;
			else if (msgLength == 0 && msgCount == 0 && stmtId == 0)
			{
				if (error == 20825 || error == 13401)
					return true;
			}
			return false;
		}
	}
}
