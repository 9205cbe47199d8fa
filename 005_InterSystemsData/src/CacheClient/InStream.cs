/*
 * Reads a connection's server replies off the device stream and turns them into CacheROList
 * buffers, stream chunks or raw byte arrays. Each reply starts with a 14-byte header, checked
 * against the connection's message count and statement number. Blocks flagged by the header's high
 * bit are joined until the last one arrives. Ordinary replies replace wire atomically, out-of-band
 * fetch replies queue in messages, and byte-stream replies append to RawBytes for a CacheStream.
 * I/O failures close the connection and are rethrown as a communication CacheException; the XEP
 * methods read headers and bodies with lighter checks.
 */
using System;
using System.IO;
using System.Threading;
using System.Net.Sockets;
using System.Collections.Generic;
using InterSystems.Data.SystemProxy;

namespace InterSystems.Data.CacheClient
{
    sealed class InStream
    {
        /// <summary>
        /// Reply kinds passed as type; readHeader compares them with &lt;, so FETCH_DATA must stay
        /// greater than SEND_DATA and BYTE_STREAM.
        /// </summary>
        internal const int SEND_DATA = 0;
        internal const int BYTE_STREAM = 1;
        internal const int FETCH_DATA = 2;
        internal const int OOB_FETCH = 3;
        /// <summary>
        /// Current decoded reply; readHeader replaces it as a whole, so readers see either the old
        /// list or the new one.
        /// </summary>
        internal CacheROList wire;
        internal CacheADOConnection connection;
        /// <summary>
        /// True until the first chunk of a byte stream is read; it tells readStream to parse the
        /// length prefix.
        /// </summary>
        bool processStreamLen;
        internal CacheStream cstream;
        /// <summary>
        /// Next free index in RawBytes; each stream chunk is appended there.
        /// </summary>
        internal int RawBytesPtr;
        LogFileStream logFile;
        internal Queue<CacheROList> messages;
        private byte[] rawBytes;
        internal byte[] RawBytes {
            get {
                return rawBytes;
            }
            set {
                rawBytes = value;
            }
        }
        private ListItem litem = new ListItem();

        internal InStream(CacheADOConnection conn)
        {
            connection = conn;
            logFile = connection.ConnectionParams.logFile;
            messages = new Queue<CacheROList>(10);  // arbitrary
        }

        internal InStream(CacheADOConnection conn, CacheStream cs) : this(conn)
        {
            cstream = cs;
        }

        /// <summary>
        /// A zero-byte Read means the server closed the stream, so the connection is closed and an
        /// error raised instead of looping forever.
        /// </summary>
        private int read(byte[] buffer, int offset, int count)
        {
            int recvd = 0;
            recvd = connection.device.inputStream.Read(buffer, offset, count);
            if (recvd == 0)
            {
                connection.Close(false);
                throw new CacheException(new CacheError("Communication error: Server closed communication device", "08S01",
                    (int)CacheException.CacheServerError.ERRNUM_DEVICE_FAILED),
                    connection);
            }
            return recvd;
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked for; returns count once all of them
        /// have arrived.
        /// </summary>
        private int readBuffer(byte[] buffer, int offset, int count)
        {
            // all buffers are fixed length right now
            // if length error: Close device and throw CacheException
            try
            {
                int recvd = 0;
                while (recvd < count)
                {
                    recvd += read(buffer, offset + recvd, count - recvd);
                }
                return recvd;
            }
            catch (Exception e)
            {
                if ((e is IOException) || (e is InvalidOperationException))
                {
                    connection.Close(false);
                    throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01",
                        (int)CacheException.CacheServerError.ERRNUM_DEVICE_FAILED),
                        connection, e);
                }
                else
                {
                    throw;
                }
            }
        }

        // read list data into wire buffer past current contents
        private int readBuffer(CacheROList list)
        {
            try
            {
                int dataLen = list.Header.MessageLength;
                int offset = list.Length;
                int len = 0;
                while (len < dataLen)
                {
                    len += read(list.tcpBuffer, offset + len, dataLen - len);
                }
                return len;
            }
            catch (Exception e)
            {
                if ((e is IOException) || (e is InvalidOperationException))
                {
                    connection.Close(false);
                    throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01",
                        (int)CacheException.CacheServerError.ERRNUM_DEVICE_FAILED),
                        connection, e);
                }
                else
                {
                    throw;
                }
            }
        }

        // read the message header in to the single message header buffer
        private void checkHeader(MsgHeader header, int stmt_id, int msgCount)
        {
            // The header is a fixed 14 bytes; the count, length and statement checks below all
            // read from it.
            readBuffer(header.hBuffer, 0, 14);
            if (header.Count != msgCount)
            {
                invalidMessageReceived(header);
                // throws exception
            }

            if (header.MessageLength < 0)
            {
                invalidLength();
            }

            // A statement ID of 0 skips this check, as readHeader() does for connection-level
            // replies.
            if ((stmt_id != 0) && (stmt_id != header.StatementID))
            {
                connection.Close();
                throw new CacheException(new CacheError("Invalid Statement Number (452); expected: " + stmt_id +
                    " got: " + header.StatementID + ". Connection closed", "08S01",
                    (int)CacheException.CacheServerError.ERRNUM_BADSTMT), connection);
            }
            // else ok
        }

        // close the device and report a message whose length does not fit its contents
        private void invalidLength()
        {
            connection.Close(false);
            throw new CacheException(new CacheError("Communication error: Invalid message length", "08S01",
                (int)CacheException.CacheServerError.ERRNUM_DEVICE_FAILED),
                connection);
        }

        // connection use only
        internal int readHeader()
        {
            // Takes the high byte of the status and subtracts the character '0'. A status of
            // 0x3200 gives 0x32, which is '2', so 2 is returned.
            return ((readHeader(null, 0, 0, -1, false) & 0xff00) >> 8) - '0';
        }

        // this is the normal (low level) read with no fetch batching
        internal int readHeader(int stmt_id, int type, int allowError)
        {
            return readHeader(null, stmt_id, type, allowError, false);
        }

        // read with query lookahead fetch batching
        internal int readHeader(CacheCommand stmt, int type, int allowError)
        {
            // Before this reply is read, any unfinished out-of-band fetch is first read off the
            // stream. This always applies for another statement; for this statement it applies
            // only when the request is not itself a fetch or OOB fetch.
            int stmt_id = stmt.serverCursorNumber;

            // fetch async data
            if (connection.activeFetchStatement != null)
            {  // read any outstanding fetches
                if ((object)connection.activeFetchStatement != stmt)
                {  // read a different fetch
                    if ((connection.activeFetchStatement.dataReaderReference != null) && (!connection.activeFetchStatement.fetchDone))
                    {
                        connection.activeFetchStatement.dataReaderReference.readOOBFetch();
                    }
                }
                else if (((object)connection.activeFetchStatement == stmt) && (type < FETCH_DATA))
                {
                    if ((connection.activeFetchStatement.dataReaderReference != null) && (!connection.activeFetchStatement.fetchDone))
                    {
                        connection.activeFetchStatement.dataReaderReference.readOOBFetch();
                    }
                }
            }

            // requestData is true only for FETCH_DATA, so only a fetch triggers the next
            // asynchronous fetch request.
            int status = readHeader(stmt, stmt_id, type, allowError, (type == FETCH_DATA));
            // if we issued a fetch, don't have 'typical' read errors (end of data etc)
            if ((type == FETCH_DATA) && (status == 0))
            {
                connection.activeFetchStatement = stmt;
            }
            else
            {
                connection.activeFetchStatement = null;
            }
            return status;
        }

        // do the read and return the header status
        internal int readHeader(CacheCommand stmt, int stmt_id, int type, int allowError, bool requestData)
        {
            int more = 1;
            // allocate a new header in case of oob reads
            MsgHeader qHeader = new MsgHeader();
            try
            {
                if (type == BYTE_STREAM)
                {   //  don't just save off first message, read until last message flag set
                    int messageLength = 0;
                    processStreamLen = true;
                    while (more != 0)
                    {
                        // Each byte-stream chunk is checked against the connection's count and fed
                        // to readStream until a header's high bit is clear.
                        checkHeader(qHeader, stmt_id, connection.messageCount.count);
                        messageLength = qHeader.MessageLength;
                        more = qHeader.HighBit;
                        if (messageLength == 0)
                        {   // let empty packet through (useful for logging)
                            if (more == 0)
                            {
                                if (logFile != null)
                                {
                                    logFile.dump(null, 0, 0, 0, qHeader.hBuffer);
                                }
                                break;
                            }
                            continue;
                        }
                        // this 'special' purpose read throws raw bytes to the stream
                        messageLength = readStream(qHeader);
                        if (messageLength > 0)
                        {
                            // consumed counts the stream bytes delivered, excluding the length
                            // prefix taken from the first chunk.
                            cstream.consumed += messageLength;
                        }
                    }
                    // A null-stream error is raised here only when the SILENTNULLSTREAM option bit
                    // is set; otherwise it reaches processError below like any other error.
                    if (qHeader.Error == (int)CacheException.CacheServerError.ERRNUM_NULLSTREAM
                        && (connection.ConnectionParams.option & (int)CacheConnectionStringBuilder.Options.SILENTNULLSTREAM) != 0)
                        throw new CacheException(new CacheError("Null stream 403 error! ", "S1000", qHeader.Error),
                            connection);
                }
                else
                {
                    CacheROList newWire = null;
                    int count = 0;
                    // read fetch lookaheads first (they're more recent)
                    if ((stmt != null) && stmt.outstandingReads > 0)
                    {
                        // A lookahead reply carries the message number stored when it was
                        // requested, not the current connection count.
                        count = stmt.nextServerNumber;
                        stmt.outstandingReads--;
                    }
                    else
                    {
                        count = connection.messageCount.count;
                    }
                    // read until last block (if > 1)
                    while (more != 0)
                    {
                        checkHeader(qHeader, stmt_id, count);   // read header
                        if (requestData)    // on OOB fetches only
                        {           // SNDF the next (async) fetch (try after checkHeader on error)
                            // Sends the next fetch request at most once per call, right after a
                            // successful header and before this block's body is read.
                            if ((qHeader.Error == (int)CacheException.CacheServerError.ERRNUM_SUCCESS) && (stmt != null)
                                && (stmt.dataReaderReference != null))
                            {
                                stmt.dataReaderReference.requestFetch(stmt.Connection.messageCount.Count);
                                requestData = false;
                            }
                        }
                        more = qHeader.HighBit;

                        // grow and read in this block
                        if (newWire == null)
                        {
                            // The first block creates the list, carrying wire's unread tail only
                            // for FETCH_DATA; later blocks grow the same list.
                            newWire = new CacheROList(wire, qHeader, connection.ConnectionInfo.serverLocale, (type == FETCH_DATA));
                        }
                        else
                        {   // > 1 block
                            newWire.growBuffer(qHeader);
                        }
                        newWire.Length += readBuffer(newWire); // read new data in to the buffer
                        if (logFile != null)
                        {
                            if (more == 0)
                            {
                                logFile.dump(newWire, 0);
                            }
                        }
                    }
                    // Out-of-band replies wait in the queue so wire still holds the reply the
                    // caller is reading; other replies are swapped in with Interlocked.Exchange in
                    // one atomic step.
                    if (type == OOB_FETCH)
                    {
                        messages.Enqueue(newWire);
                    }
                    else
                    {
                        Interlocked.Exchange(ref wire, newWire);
                    }
                }
                if (qHeader.Error != 0)
                {
                    try
                    {
                        return connection.processError(qHeader.Error, allowError);
                    }
                    catch
                    {   // don't grab error message past the error
                        // Removes the oldest queued reply before the error propagates.
                        if (messages.Count != 0)
                        {
                            messages.Dequeue();
                        }
                        throw;
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                if ((e is IOException) || (e is InvalidOperationException))
                {
                    connection.Close(false);
                    throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01",
                        (int)CacheException.CacheServerError.ERRNUM_DEVICE_FAILED),
                        connection, e);
                }
                else
                {
                    throw;
                }
            }
        }

        // read a 'chunk' of stream data in to the raw byte buffer
        int readStream(MsgHeader header)
        {
            int len;
            int dataLen = header.MessageLength;
            byte[] streamLen = null;

            // first stream chunk: get stream header lengths
            if (processStreamLen)
            {
                processStreamLen = false;
                int offset = 0;       // real length
                // The first byte of the first chunk is the prefix length, counting itself; it must
                // lie between 1 and the chunk length, or the connection is closed.
                int userLen = connection.device.inputStream.ReadByte();
                if (userLen < 1 || userLen > dataLen)
                {
                    invalidLength();
                }
                streamLen = new byte[userLen];
                streamLen[offset] = (byte)userLen;
                readBuffer(streamLen, offset + 1, userLen - 1);
                // For example, a 1000-byte chunk with a 5-byte prefix leaves 995 data bytes for
                // RawBytes.
                dataLen = dataLen - userLen;
                // The prefix decodes as the total stream length available; a request larger than
                // that is cut down to it.
                cstream.AvailableLength = CacheListUtil.GetInt(streamLen, offset, litem);
                if (cstream.requestedStreamLength > cstream.availableLength)
                {
                    cstream.requestedStreamLength = cstream.availableLength;
                }
                // The buffer must hold the larger of the requested length and this chunk's data.
                int len1 = cstream.requestedStreamLength;
                if (dataLen > cstream.requestedStreamLength)
                {
                    len1 = dataLen;
                }
                // At pointer 0, an existing buffer that is large enough is reused with its first
                // len1 bytes cleared; otherwise a new one is allocated.
                if (RawBytesPtr == 0)
                {
                    if (RawBytes == null || RawBytes.Length < len1)
                    {
                        RawBytes = new byte[len1];
                    }
                    else
                    {
                        Array.Clear(RawBytes, 0, len1);
                    }
                }
                else
                {       // server error, recover
                    // A non-zero pointer keeps the earlier bytes and grows the buffer to pointer
                    // plus len1.
                    if ((RawBytesPtr + len1) > RawBytes.Length)
                    {
                        byte[] RawBytes2 = new byte[RawBytesPtr + len1];
                        if (RawBytesPtr > 0)
                        {
                            CacheListUtil.copyByteArray(RawBytes, 0, RawBytes2, 0, RawBytesPtr);
                        }
                        RawBytes = RawBytes2;
                    }
                }
            }
            else
            {
                // Later chunks grow RawBytes to fit, copying the bytes already received.
                if ((RawBytesPtr + dataLen) > RawBytes.Length)
                {
                    byte[] RawBytes2 = new byte[RawBytesPtr + dataLen];
                    if (RawBytesPtr > 0)
                    {
                        CacheListUtil.copyByteArray(RawBytes, 0, RawBytes2, 0, RawBytesPtr);
                    }
                    RawBytes = RawBytes2;
                }
            }

            // read the data directly in to the target buffer (shuttled via single write on server)
            len = readBuffer(RawBytes, RawBytesPtr, dataLen);
            RawBytesPtr += len;

            // dump the data we just read
            if (logFile != null)
            {
                // Only the first chunk's log entry includes the length prefix.
                if (streamLen == null)
                {
                    logFile.dump(RawBytes, RawBytesPtr - dataLen, dataLen, 0, header.hBuffer);
                }
                else
                {
                    logFile.dump(streamLen, RawBytes, RawBytesPtr - dataLen, dataLen, 0, header.hBuffer);
                }
            }
            return len;
        }

        /// <summary>
        /// Logs the header when it is a final block, then closes the connection and throws a
        /// bad-message error; the catch only converts I/O failures raised while logging or closing.
        /// </summary>
        void invalidMessageReceived(MsgHeader header)
        {
            try
            {
                if (logFile != null)
                {
                    if (header.HighBit == 0)
                    {
                        logFile.dump(header, 0);
                    }
                }
                connection.Close(false);
                throw new CacheException(new CacheError("Invalid Message Count (452); expected: " +
                    connection.messageCount.count + " got: " + header.Count + ". Connection closed", "08S01", (int)CacheException.CacheServerError.ERRNUM_BADSTMT),
                    connection);
            }
            catch (Exception e)
            {
                if ((e is IOException) || (e is InvalidOperationException))
                {
                    connection.Close(false);
                    throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01",
                        (int)CacheException.CacheServerError.ERRNUM_DEVICE_FAILED),
                        connection, e);
                }
                else
                {
                    throw;
                }
            }
        }

        //////////////////////////////////////////// XEP

        // read list data into wire buffer past current contents until we have the entire thing
        void readDataXEP(CacheROList list, int len)
        {
            int offset = list.Length;          // read after existing data
            int dataLen = len + offset;     // length of current data + data to be read
            // Allocates when there is no buffer and replaces an empty buffer that is too small; a
            // buffer that holds data goes through ensureBuffer, which keeps those bytes and rounds
            // the size up.
            if (list.tcpBuffer == null)
            {
                list.tcpBuffer = new byte[dataLen];
            }
            else
            {
                if (dataLen > list.tcpBuffer.Length)
                {
                    if (offset == 0)
                    {
                        list.tcpBuffer = new byte[dataLen];
                    }
                    else
                    {
                        list.ensureBuffer(dataLen);
                    }
                }
            }
            list.Length += readBuffer(list.tcpBuffer, offset, len);
        }

        /// <summary>
        /// Reads into wire's header buffer, so wire must already exist.
        /// </summary>
        internal int readHeaderXEP(bool read_data)
        {
            int status;
            // no error check...
            readBuffer(wire.Header.hBuffer, 0, 14);
            int dataLen = wire.Header.MessageLength;
            if (dataLen < 0)
            {
                invalidLength();
            }
            // Statuses 0 and 1 are accepted; any other status reads the body and throws a plain
            // Exception whose message is the decoded string.
            status = wire.Header.Error;
            if ((status != 1) && (status != 0))
            {
                readDataXEP(wire, dataLen);
                throw new Exception(wire.GetString());
            }
            // With read_data false, the body stays on the stream for the caller, as readBytesXEP
            // and readListofByteArraysXEP2 then read it directly.
            if ((read_data) && (dataLen > 0))
            {
                readDataXEP(wire, dataLen);
            }

            return status;
        }

        /// <summary>
        /// Reads one header and returns its body as a new array, bypassing wire's buffer.
        /// </summary>
        internal byte[] readBytesXEP()
        {
            readHeaderXEP(false);
            return readBytesXEP(wire.Header.MessageLength);
        }

        private byte[] readBytesXEP(int len)
        {
            byte[] data = new byte[len];
            readBuffer(data, 0, len);
            return data;
        }

        private byte[] readStreamXEP(int length)
        {
            byte[] data = new byte[length];
            readBuffer(data, 0, length);
            return data;
        }

        internal List<byte[]> readListofByteArraysXEP2()
        {
            List<byte[]> data = new List<byte[]>();
            Int32 dataLen = -1;
            // Each message body becomes one array; a zero-length message ends the loop and is
            // itself added as an empty array.
            while (dataLen != 0)
            {
                readHeaderXEP(false);
                dataLen = wire.Header.MessageLength;
                byte[] tempdata = readStreamXEP(dataLen);
                data.Add(tempdata);
            }
            return data;
        }
    }
}
