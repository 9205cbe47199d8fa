namespace InterSystems.Data.CacheClient
{
    using System;
    using System.Collections.Generic;
    using System.Security.Cryptography;

    /// <summary>Class InStream connected to CacheADOConnection</summary>
sealed class InStream
{
    internal const int SEND_DATA = 0;
    internal const int BYTE_STREAM = 1;
    internal const int FETCH_DATA = 2;
    internal const int OOB_FETCH = 3;

    /// <summary>
    /// Swapped atomically with Interlocked.Exchange when a non-OOB reply completes.
    /// </summary>
    internal CacheROList wire;   // buffer containing the message most recently read from the wire
    internal CacheADOConnection connection;
    private bool processStreamLen;
    internal CacheStream cstream;
    internal int RawBytesPtr;
    private LogFileStream logFile;
    private ListItem litem = new ListItem();
    /// <summary>
    /// Holds out-of-band fetch replies read early so a later read for their statement can use them.
    /// </summary>
    internal Queue<CacheROList> messages;
    internal byte[] RawBytes { get; set; }

    /// <summary>constructor</summary>
    /// <param name="conn"></param>
    internal InStream(CacheADOConnection conn)
    {
        connection = conn;
        logFile = connection.ConnectionParams.logFile;
        messages = new Queue<CacheROList>(10);
    }

    /// <summary>constructor</summary>
    /// <param name="conn">a connection</param>
    /// <param name="cs">a stream</param>
    internal InStream(CacheADOConnection conn, CacheStream cs) : this(conn)
    {
        cstream = cs;
    }

    /// <summary> read bytes from the network.</summary>
    /// <param name="buffer">a buffer</param>
    /// <param name="offset">the offset at which to begin reading</param>
    /// <param name="count">the number of bytes to read</param>
    /// <returns>the number of bytes actually read (should be same as the
    /// length parameter unless something bad happened)</returns>
    private int read(byte[] buffer, int offset, int count)
    {
        int bytesRead = connection.device.inputStream.Read(buffer, offset, count);
        // A zero-byte read means the peer closed the stream; the connection is closed and error
        // 461 thrown instead of looping forever.
        if (bytesRead == 0)
        {
            connection.Close(false);
            throw new CacheException(new CacheError("Communication error: Server closed communication device",
                                      "08S01", 461), connection);
        }
        return bytesRead;
    }

    /// <summary>read bytes from the network.  fill the entire buffer</summary>
    /// <param name="buffer">a buffer</param>
    /// <param name="offset">the offset at which to begin reading</param>
    /// <param name="count">the number of bytes to read</param>
    /// <returns>the number of bytes actually read (should be same as the
    /// length parameter unless something bad happened)</returns>
    private int readBuffer(byte[] buffer, int offset, int count)
    {
        try
        {
            int currentCount = 0;
            // A network read may return fewer bytes than asked, so this loops until count bytes
            // arrive.
            while (currentCount < count)
            {
                currentCount += read(buffer, offset + currentCount, count - currentCount);
            }
            return currentCount;
        }
        catch (System.Threading.ThreadAbortException)
        {
            // Closes with true before rethrowing, which the other failure paths do not use.
            connection.Close(true);
            throw;
        }
        catch (Exception e)
        {
            // I/O and invalid-operation failures close the connection and become SQLSTATE 08S01;
            // all others propagate unchanged.
            if (e is System.IO.IOException || e is System.InvalidOperationException)
            {
                connection.Close(false);
                throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01", 461), connection, e);
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary>read bytes from the network.  fill the entire buffer</summary>
    /// <param name="list">a list buffer</param>
    /// <returns>the number of bytes actually read (should be same as the
    /// length parameter unless something bad happened)</returns>
    private int readBuffer(CacheROList list)
    {
        try
        {
            int msglength = list.Header.MessageLength;
            // Appends after Length, so bytes carried from an earlier list are preserved.
            int startOffset = list.Length;
            int readLength = 0;
            while (readLength < msglength)
            {
                readLength += read(list.tcpBuffer, startOffset + readLength, msglength - readLength);
            }
            return readLength;
        }
        catch (System.Threading.ThreadAbortException)
        {
            connection.Close(true);
            throw;
        }
        catch (Exception e)
        {
            if (e is System.IO.IOException || e is System.InvalidOperationException)
            {
                connection.Close(false);
                throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01", 461), connection, e);
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary>checkHeader</summary>
    /// <param name="header">a header</param>
    /// <param name="stmt_id">a statement id</param>
    /// <param name="msgCount">a message count</param>
    private void checkHeader(MsgHeader header, int stmt_id, int msgCount)
    {
        // Headers are always 14 bytes.
        readBuffer(header.hBuffer, 0, 14);
        // A count mismatch means replies are out of step; the connection is closed and error 452
        // thrown.
        if (header.Count != msgCount)
        {
            invalidMessageReceived(header);
        }
        // Zero skips the statement check.
        if (stmt_id != 0)       // When a network error occurs, QE sets stmt_id=0
        {
            if (stmt_id != header.StatementID)
            {
                connection.Close();
                throw new CacheException(
                  new CacheError("Invalid Statement Number (452); expected: " + stmt_id + " got: " + header.StatementID + ". Connection closed",
                                  "08S01", 452), connection);
            }
        }
    }
    internal bool checkSHeader(byte[] hash)
    {
        MsgHeader header = new MsgHeader();
        int sreadTimeout;
        try
        {
            sreadTimeout = connection.device.inputStream.ReadTimeout;
            // Uses a 5-second timeout for this header only, then restores the previous one; any
            // failure just returns false.
            connection.device.inputStream.ReadTimeout = 5000;
            readBuffer(header.hBuffer, 0, 14);
            // Not reached when readBuffer throws, so the 5-second timeout then remains in place.
            connection.device.inputStream.ReadTimeout = sreadTimeout;
        }
        catch (Exception)
        {
            return false;
        }
        if (logFile != null)
        {
            logFile.dump(header, 0);
        }


        // Expects a header with no body and no error.
        if (header.MessageLength != 0 || header.Error != 0)
        {
            return false;

        }
        SHA256 sha256 = new SHA256Managed();
        // Hashes header bytes 4 to 11 and compares them with the caller's hash.
        byte[] hash2 = sha256.ComputeHash(header.hBuffer, 4, 8);

        if (hash.Length != hash2.Length)
        {
            return false;
        }
        for (int i = 0; i < hash.Length; i++)
        {
            if (hash[i] != hash2[i])
            {
                return false;
            }
        }
        return true;

    }

    /// <summary>read header</summary>
    /// <returns>an int</returns>
    internal int readHeader()
    {
        // no handling errors, for use during login...
        int error = readHeader(null, 0, SEND_DATA, -1, false);
        // Takes the high byte of the error code and subtracts 48, the character code of '0',
        // turning a digit character into its value; e.g. 0x3300 gives 3.
        return ((error & 0xFF00) >> 8) - 48;
    }

    /// <summary>read header</summary>
    /// <param name="stmt_id">a statement id</param>
    /// <param name="type">the type of message coming across</param>
    /// <param name="allowError">error codes to throw exception for</param>
    /// <returns>error code</returns>
    internal int readHeader(int stmt_id, int type, int allowError)
    {
        // Any pending fetch replies are drained first so this reply is not confused with them.
        connection.checkOutStandingFetches();
        return readHeader(null, stmt_id, type, allowError, false);
    }

    /// <summary>read Header</summary>
    internal int readHeader(CacheCommand stmt, int type, int allowError)
    {
        int stmt_id = stmt.serverCursorNumber;

        if (connection.activeFetchStatement != null)
        {
            // Before another statement reads, or the fetching one issues a non-fetch request,
            // outstanding fetch replies are consumed out of band so message counts stay in order.
            if (connection.activeFetchStatement != stmt ||
                (connection.activeFetchStatement == stmt && type < FETCH_DATA))
            {
                if (connection.activeFetchStatement.dataReaderReference != null
                    && connection.activeFetchStatement.outstandingReads > 0)
                {
                    connection.activeFetchStatement.dataReaderReference.readOOBFetch();
                }
            }
        }
        int rc = readHeader(stmt, stmt_id, type, allowError, type == FETCH_DATA);
        // Only a successful fetch leaves its statement active; any other reply clears it.
        if (type == FETCH_DATA && rc == 0)
        {
            connection.activeFetchStatement = stmt;
        }
        else
        {
            connection.activeFetchStatement = null;
        }
        return rc;
    }

    /// <summary>general read header handler</summary>
    /// <param name="stmt_id">the statement id</param>
    /// <param name="type">the type of message coming in</param>
    /// <param name="allowError">errors that are okay to have exceptions for</param>
    /// <param name="requestData">
    /// requestData was added to address unexpected additional dataReader.Read() calls with CacheCommand and TRANSACTION_READ_COMMITTED.
    /// There was a very delicate timing problem between the Fetch(for the callable returned from connection.execute)
    /// and the fetch for fields->open->execute(caller must issue the fetch to prime the pump).
    /// Somehow, we managed to get 2 fetches out before the first had returned from the server.
    /// Under TRANSACTION_READ_UNCOMMITTED, everything worked on only 1 fetch being processed.
    /// This caused problems both for arbitrary reader, and download requiring additional calls to .Read() unexpectedly.
    /// </param>
    /// <returns>error code</returns>
    internal int readHeader(CacheCommand stmt, int stmt_id, int type, int allowError, bool requestData)
    {
        int fmore = 1;
        MsgHeader header = new MsgHeader();
        int last_count = 0;

        try
        {
            if (type == BYTE_STREAM)
            {
                // The first fragment of a byte stream carries a length prefix that readStream
                // parses once.
                processStreamLen = true;
                while (fmore != 0)
                {
                    checkHeader(header, stmt_id, connection.messageCount.count);
                    last_count = header.MessageLength;

                    // HighBit set means more fragments follow.
                    fmore = header.HighBit;

                    // Empty fragment ends the stream.
                    if (last_count == 0)
                    {
                        if (logFile != null)
                        {
                            if (fmore == 0)
                            {
                                logFile.dump(null, 0, 0, 0, header.hBuffer);
                            }
                        }
                        break;
                    }
                    last_count = readStream(header);
                    if (last_count > 0)
                    {
                        cstream.consumed += last_count;
                    }
                }
                // With option bit 1 set, error 403 on a stream raises an exception instead of
                // going through processError.
                if (header.Error == 403
                    && (connection.ConnectionParams.option & 1) != 0)
                {
                    throw new CacheException(new CacheError("Null stream 403 error! ", "S1000", header.Error), connection);
                }
            }
            else
            {
                CacheROList aList = null;

                bool nextServerMsg = false;
                // A statement with outstanding reads expects its reply under its own next number
                // rather than the connection count.
                if (stmt != null && stmt.outstandingReads > 0)
                {
                    nextServerMsg = true;
                }

                int expectedMessageCount;
                if (nextServerMsg == true)
                {
                    expectedMessageCount = stmt.nextServerNumber;
                    stmt.outstandingReads--;
                }
                else
                {
                    expectedMessageCount = connection.messageCount.count;
                }
                while (true)
                {
                    checkHeader(header, stmt_id, expectedMessageCount);
                    // A further fetch is requested as soon as a good header arrives, at most once
                    // per call.
                    if (requestData && header.Error == 0 && stmt != null && stmt.dataReaderReference != null)
                    {
                        stmt.dataReaderReference.requestFetch(stmt.Connection.messageCount.Count);
                        requestData = false;
                    }
                    fmore = header.HighBit;
                    if (aList == null)
                    {
                        // The first fragment creates the list, carrying any partial row from the
                        // current wire for fetches; later fragments grow it.
                        aList = new CacheROList(wire, header, connection.ConnectionInfo.serverLocale, (type == FETCH_DATA));
                    }
                    else
                    {
                        aList.growBuffer(header);
                    }
                    aList.Length += readBuffer(aList);
                    // Log full message list transmission after its complete
                    if (logFile != null)
                    {
                        if (fmore == 0)
                        {
                            logFile.dump(aList, 0);
                        }
                    }
                    if (fmore == 0)
                    {
                        break;
                    }
                }
                // Out-of-band fetches are queued so the wire currently being parsed is left
                // intact.
                if (type == OOB_FETCH)
                {
                    messages.Enqueue(aList);
                }
                else
                {
                    System.Threading.Interlocked.Exchange(ref wire, aList);
                }
            }
            if (header.Error != 0)
            {
                try
                {
                    return connection.processError(header.Error, allowError);
                }
                catch
                {
                    // If processError throws, the most recently queued OOB reply is discarded.
                    if (type == OOB_FETCH && messages.Count != 0)
                    {
                        CacheROList[] pending = messages.ToArray();
                        messages.Clear();
                        for (int i = 0; i < pending.Length - 1; i++)
                        {
                            messages.Enqueue(pending[i]);
                        }
                    }
                    throw;
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            if (e is System.IO.IOException || e is System.InvalidOperationException)
            {
                connection.Close(false);
                throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01", 461), connection, e);
            }
            else
            {
                throw;
            }
        }
    }

    /// <summary> readStream</summary>
    /// <param name="header">the message header</param>
    /// <returns>the length of the data</returns>
    private int readStream(MsgHeader header)
    {
        int readlen;
        int btp = header.MessageLength;
        byte[] t = null;

        if (processStreamLen)
        {
            processStreamLen = false;
            // Special case where we read 1 byte at a time to create the header...
            int tcnt = connection.device.inputStream.ReadByte();
            // The first byte read is the length of the prefix item itself; the remaining bytes of
            // it are read and subtracted from the body.
            t = new byte[tcnt];
            t[0] = (byte)tcnt;
            readBuffer(t, 1, tcnt - 1);

            btp -= tcnt;
            // The prefix holds the total length available on the server; a request longer than it
            // is trimmed.
            cstream.AvailableLength = CacheListUtil.GetInt(t, 0, litem);
            if (cstream.requestedStreamLength > cstream.availableLength)
            {
                cstream.requestedStreamLength = cstream.availableLength;
            }

            int needed = cstream.requestedStreamLength;
            if (btp > cstream.requestedStreamLength)
            {
                needed = btp; // previously, would get corrupted when available longer than requested
            }

            // A fresh stream reuses RawBytes when large enough, clearing only the needed part.
            if (RawBytesPtr == 0)
            {
                if (RawBytes == null || RawBytes.Length < needed)
                {
                    RawBytes = new byte[needed];
                }
                else
                {
                    Array.Clear(RawBytes, 0, needed);
                }
            }
            else if ((RawBytesPtr + needed) > RawBytes.Length)
            {
                byte[] temp = new byte[RawBytesPtr + needed];
                if (RawBytesPtr > 0)
                {
                    CacheListUtil.copyByteArray(RawBytes, 0, temp, 0, RawBytesPtr);
                }
                RawBytes = temp;
            }
        }
        else
        {
            if ((RawBytesPtr + btp) > RawBytes.Length)
            {
                byte[] temp = new byte[RawBytesPtr + btp];
                if (RawBytesPtr > 0)
                {
                    CacheListUtil.copyByteArray(RawBytes, 0, temp, 0, RawBytesPtr);
                }
                RawBytes = temp;
            }
        }
        readlen = readBuffer(RawBytes, RawBytesPtr, btp);
        RawBytesPtr += readlen;

        if (logFile != null)
        {
            if (t == null)
            {
                // Logs just the bytes of this fragment, which end at RawBytesPtr.
                logFile.dump(RawBytes, RawBytesPtr - btp, btp, 0, header.hBuffer);
            }
            else
            {
                logFile.dump(t, RawBytes, RawBytesPtr - btp, btp, 0, header.hBuffer);
            }
        }
        return readlen;
    }

    /// <summary>when we don't receive the expected message</summary>
    private void invalidMessageReceived(MsgHeader header)
    {
        try
        {
            if (logFile != null)
            {
                // Logs the header only when it is the final fragment.
                if (header.HighBit == 0)
                {
                    logFile.dump(header, 0);
                }
            }
            connection.Close(false);
            throw new CacheException(
              new CacheError("Invalid Message Count (452); expected: " + connection.messageCount.count + " got: " + header.Count + ". Connection closed",
                              "08S01", 452), connection);
        }
        catch (Exception e)
        {
            if (e is System.IO.IOException || e is System.InvalidOperationException)
            {
                connection.Close(false);
                throw new CacheException(new CacheError("Communication error: " + e.Message, "08S01", 461), connection, e);
            }
            else
            {
                throw;
            }
        }
    }

    //**************************************** XDBC Part

    /// <summary>read data</summary>
    private void readDataXEP(CacheROList list, int len)
    {
        int ix = list.Length;
        int needed = ix + len;
        if (list.tcpBuffer == null)
        {
            list.tcpBuffer = new byte[needed];
        }
        else if (needed > list.tcpBuffer.Length)
        {
            // An empty list is given a buffer of exactly the needed size; otherwise ensureBuffer
            // grows it with headroom and keeps the existing bytes.
            if (ix == 0)  // Hack: New buffers need to have needed initial length; They can ONLY grow!
            {
                list.tcpBuffer = new byte[needed];
            }
            else
            {
                list.ensureBuffer(needed);
            }
        }
        list.Length += readBuffer(list.tcpBuffer, ix, len);
    }

    /// <summary>readHeaderXEP</summary>
    /// <param name="read_data">whether or not the data should be read</param>
    /// <returns>the error code</returns>
    internal int readHeaderXEP(bool read_data)
    {
        // Reuses the wire header buffer, overwriting the previous header.
        readBuffer(wire.Header.hBuffer, 0, 14);
        int length = wire.Header.MessageLength;
        int error = wire.Header.Error;

        // Error codes 0 and 1 count as success; any other reads the body and throws, using the
        // body text as the message when there is one.
        if (error != 1
            && error != 0)
        {
            readDataXEP(wire, length);
            if (logFile != null)
            {
                logFile.dump(wire, 0);
            }
            // The error body is read as a list string.
            if (length > 0)
                throw new Exception(wire.GetString());
            throw new Exception("XEPError occured: " + error);
        }
        if (read_data)
        {
            if (length > 0)
            {
                readDataXEP(wire, length);
            }
            if (logFile != null)
            {
                logFile.dump(wire, 0);
            }
        }
        if (length == 0 && logFile != null)
        {
            logFile.dump(wire.Header, 0);
        }
        return error;
    }
    internal byte[] readBytesXEP()
    {
        // Reads only the header; the body is read directly into a fresh array.
        readHeaderXEP(false);
        byte[] buf = readBytesXEP(wire.Header.MessageLength);
        if (logFile != null)
        {
            logFile.dump(buf, 0, wire.Header.MessageLength, 0, wire.Header.hBuffer);
        }
        return buf;
    }

    /// <summary>read Bytes XEP</summary>
    private byte[] readBytesXEP(int len)
    {
        byte[] buf = new byte[len];
        readBuffer(buf, 0, len);
        return buf;
    }

    /// <summary>read Stream XEP</summary>
    private byte[] readStreamXEP(int length)
    {
        byte[] buf = new byte[length];
        readBuffer(buf, 0, length);
        return buf;
    }


    /// <summary>read list of byte arrays XEP2</summary>
    internal List<byte[]> readListofByteArraysXEP2()
    {
        List<byte[]> newlist = new List<byte[]>();
        int length = -1;

        // Collects messages until a zero-length one, which is also added as a final empty array.
        while (length != 0)
        {
            readHeaderXEP(false);
            length = wire.Header.MessageLength;
            byte[] buf = readStreamXEP(length);
            newlist.Add(buf);
        }
        return newlist;
    }
}
}
