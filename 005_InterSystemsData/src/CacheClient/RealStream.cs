/*
 * Implements the connected side of the driver's streams. Each operation writes a request with the
 * cursor number and an opcode, sends it, and reads the reply on the same connection. A stream is
 * first opened by OID with getSize or by an existing handle with getSizeOpen, which store the
 * server handle and size. fetchStream and fetchCharacterStream then read chunks until the
 * available count reaches zero, and close releases the handle. Every exchange runs under a lock on
 * the instance and then on connection.messageCount, so a request and its reply are not interleaved
 * with other traffic on the connection.
 */
using System;
using System.IO;

namespace InterSystems.Data.CacheClient 
{
    // A client connected stream

    class RealStream : Stream 
    {
        /// <summary>
        /// The connection shared with other objects; close sets it to null.
        /// </summary>
        internal CacheADOConnection connection;
        internal byte[] streamOID;
        /// <summary>
        /// The server handle: null or the caller's handle at construction, replaced by the handle
        /// from each open reply.
        /// </summary>
        internal object streamHandle;
        internal int cursorNumber;
        internal InStream inMessage;
        internal OutStream outMessage;

        /// <summary>
        /// A size of -1 marks a null value from a 403 reply; otherwise the wire's null flag
        /// decides.
        /// </summary>
        internal override bool Null 
        {
            get
            {
                if (size == -1)
                    return true;
                return inMessage.wire.isNull;
            }
        }

        internal RealStream(CacheADOConnection conn, byte[] oid, object h, int scn, int st, int qt, int mx) : base(st, qt, mx)
        {
            connection = conn;
            try
            {
                // Both message objects are bound to the connection. If either cannot be created,
                // the connection is closed and the error is reported as a communication link
                // failure with SQLSTATE 08S01.
                outMessage = new OutStream(this.connection);
                inMessage = new InStream(this.connection);
            }
            catch (System.IO.IOException e)
            {
                connection.Close(false);
                throw new CacheException(new CacheError("[CacheProvider] Communication link failure: " + e.Message, "08S01", 461), connection, e);
            }
            streamOID = oid;
            streamHandle = h;
            cursorNumber = scn;
        }

        internal void getSize()
        {
            lock (this)
            {
                try
                {
                    lock (connection.messageCount)
                    {
                        // OPEN_STREAM carries the OID. A 403 reply header means the value is null;
                        // it is recorded as size -1, and available stays 0, so fetches return -1.
                        outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.OPEN_STREAM);
                        outMessage.wire.set_Renamed(streamOID);
                        outMessage.send(connection.messageCount.Count);
                        if (inMessage.readHeader(cursorNumber, 0, 403) == 403)
                        {
                            size = -1;
                            inMessage.wire.isNull = true;
                            return;
                        }
                        // The reply holds the handle followed by the size; available starts at the
                        // full size.
                        streamHandle = inMessage.wire.getByte();
                        size = inMessage.wire.getInt();
                        available_Renamed_Field = size;
                    }
                }
                catch (System.Exception e)
                {
                    throw new CacheException(new CacheError("Error reading stream data: " + e.Message), connection, e);
                }
            }
        }

        internal void getSizeOpen()
        {
            lock (this)
            {
                try
                {
                    lock (connection.messageCount)
                    {
                        // Needs the handle supplied at construction; the exception thrown here is
                        // caught below and wrapped again with the stream-read message.
                        if (streamHandle == null)
                        {
                            throw new CacheException(new CacheError("Null stream handle"));
                        }
                        // RETRIEVE_STREAM reuses the existing handle instead of an OID; the reply
                        // is parsed as in getSize.
                        outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.RETRIEVE_STREAM);
                        outMessage.wire.setParameter(streamHandle);
                        outMessage.wire.set_Renamed(0);  // add this param for RETRIEVE_STREAM
                        outMessage.send(connection.messageCount.Count);
                        if (inMessage.readHeader(cursorNumber, 0, 403) == 403)
                        {
                            size = -1;
                            inMessage.wire.isNull = true;
                            return;
                        }
                        streamHandle = inMessage.wire.getByte();
                        size = inMessage.wire.getInt();
                        available_Renamed_Field = size;
                    }
                }
                catch (System.Exception e)
                {
                    throw new CacheException(new CacheError("Error reading stream data: " + e.Message), connection, e);
                }
            }
        }

        internal virtual byte[] getByteStream(long pos, int len)
        {
            byte[] b;
            lock (this)
            {
                if (closed)
                {
                    throw new CacheException(new CacheError("This stream object is closed", "08003"));
                }
                // pos counts from 1 and must lie within the stream; len may be 0.
                if (len < 0 || pos <= 0 || pos > size)
                {
                    throw new CacheException(new CacheError("Invalid parameters: pos = " + pos + " len = " + len));
                }

                // Shortens len to the bytes from pos to the end, inclusive. Example: size 10, pos
                // 8 and len 5 give len 3, covering positions 8 to 10.
                if (size - pos < len)
                {
                    len = (int)(size - pos + 1);
                }

                lock (connection.messageCount)
                {
                    outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.STREAM_GET_BYTES);
                    outMessage.wire.setParameter(streamHandle);
                    outMessage.wire.set_Renamed(pos);
                    outMessage.wire.set_Renamed(len);
                    outMessage.send(connection.messageCount.Count);
                    // The reply body is returned as raw bytes, with no ListUtil conversion.
                    inMessage.readHeader(cursorNumber, 2, 0);
                    b = inMessage.RawBytes;
                }
            }
            return b;
        }

        internal virtual long getPosition(byte[] pattern, long start)
        {
            long l;
            lock (this)
            {
                if (closed)
                {
                    throw new CacheException(new CacheError("This stream object is closed", "08003"));
                }
                lock (connection.messageCount)
                {
                    // Sends start and the pattern bytes and returns the long from the reply as is.
                    outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.STREAM_GET_POSITION);
                    outMessage.wire.setParameter(streamHandle);
                    outMessage.wire.set_Renamed(start);
                    outMessage.wire.set_Renamed(pattern);
                    outMessage.send(connection.messageCount.Count);
                    inMessage.readHeader(cursorNumber, 0, 0);
                    l = inMessage.wire.getLong();
                }
            }
            return l;
        }

        internal int fetchCharacterStream(out string s, int off, int len)
        {
            byte[] bytes;
            int n;
            lock (this)
            {
                if (closed)
                {
                    throw new CacheException(new CacheError("This stream object is closed", "08003"));
                }
                // Returns -1 once nothing remains or the size limit is used up; a null stream has
                // available 0, so it ends here too.
                if (available_Renamed_Field <= 0 ||
                    maxStreamSize == 0)
                {
                    s = null;
                    return(-1);
                }
                // Never return more bytes than available.
                if (len > available_Renamed_Field)
                {
                    len = available_Renamed_Field;
                }
                // never return more bytes than user asked for...
                if (maxStreamSize > 0)
                {	// but -1 means return all of the data
                    // Example: available 500, maxStreamSize 100 and len 4096 give a request of
                    // 100.
                    if (len > maxStreamSize) 
                    {
                        len = maxStreamSize;
                    }
                }
                // As in getSize, this request and reply are taken under the connection
                // message lock.
                lock (connection.messageCount)
                {
                    outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.READ_STREAM);
                    outMessage.wire.setParameter(streamHandle);
                    outMessage.wire.set_Renamed(len);
                    outMessage.send(connection.messageCount.Count);
                    // If the only answer is an EOS message...
                    if (inMessage.readHeader(cursorNumber, 2, 403) == 403)
                    {
                        s = null;
                        return(-1);
                    }
                    bytes = inMessage.RawBytes;
                }
                // n is the count ListUtil reports after decoding the reply bytes into s, and both
                // counters drop by it. A maxStreamSize of -1 only moves further below zero, so the
                // limit check above stays off.
                n = ListUtil.readCharacterStream(bytes, out s, off, bytes.Length);
                available_Renamed_Field -= n;
                if (maxStreamSize != 0)
                {
                    maxStreamSize -= n;
                }
                return(n);
            }
        }

        // Fetch n bytes from a stream with special handling for bit fields
        internal override int fetchStream(object b, int off, int len)
        {
            byte[] bytes;
            int n;
            lock (this)
            {
                if (closed)
                {
                    throw new CacheException(new CacheError("This stream object is closed", "08003"));
                }
                if (available_Renamed_Field <= 0 ||
                    maxStreamSize == 0)
                {
                    return(-1);
                }
                // Never return more bytes than available.
                if (len > available_Renamed_Field)
                {
                    len = available_Renamed_Field;
                }
                // never return more bytes than user asked for...
                if (maxStreamSize > 0)
                {	// but -1 means return all of the data
                    if (len > maxStreamSize) 
                    {
                        len = maxStreamSize;
                    }
                }
                lock (connection.messageCount)
                {
                    outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.READ_STREAM);
                    outMessage.wire.setParameter(streamHandle);
                    outMessage.wire.set_Renamed(len);
                    outMessage.send(connection.messageCount.Count);
                    if (inMessage.readHeader(cursorNumber, 2, 403) == 403)
                    {
                        return(-1);
                    }
                    bytes = inMessage.RawBytes;
                }
                // ListUtil writes the reply into b at off using streamType and sqlType; its return
                // value is what the counters and the caller see.
                n = ListUtil.readStream(bytes, b, off, streamType, sqlType);
                available_Renamed_Field -= n;
                if (maxStreamSize != 0)
                {
                    maxStreamSize -= n;
                }
                return(n);
            }
        }

        internal override void close()
        {
            lock(this)
            {
                if (closed)
                {
                    return;
                }
                // Size and OID are cleared before the request is sent, and CLOSE_STREAM is sent
                // without reading a reply here. If sending fails, the error is thrown again as an
                // IOException and closed stays false.
                size = 0;
                streamOID = null;
                try
                {
                    lock (connection.messageCount)
                    {
                        outMessage.wire.writeHeader(cursorNumber, CacheADOConnection.CLOSE_STREAM);
                        outMessage.wire.setParameter(streamHandle);
                        outMessage.send(connection.messageCount.Count);
                    }
                }
                catch (System.Exception ioe)
                {
                    throw new System.IO.IOException(ioe.Message);
                }
                // Once closed, every read, byte-range or position call throws with SQLSTATE 08003,
                // while a second close returns at once.
                streamHandle = null;
                connection = null;	// help GC
                available_Renamed_Field = 0;
                closed = true;
            }
        }
    }

    // A client connected stream
    class CacheBlob : RealStream
    {
        /// <summary>
        /// Opens the stream by OID straight away with no size limit, since the base turns 0 into
        /// -1.
        /// </summary>
        internal CacheBlob(CacheADOConnection conn, byte[] oid, int scn, int streamType, int sqlType): base(conn, oid, null, scn, streamType, sqlType, 0)
        {
            getSize();
        }
        internal virtual long length()
        {
            // The size reported by the server, or -1 for a null value.
            return size;
        }

        internal virtual byte[] getBytes(long pos, int len)
        {
            byte[] b;
            lock (this)
            {
                // getByteStream locks this instance as well; C# monitors are re-entrant, so
                // holding the lock here does not block it.
                b = getByteStream(pos, len);
            }
            return b;
        }

        internal virtual System.IO.Stream getBinaryStream()
        {
            System.IO.Stream s;
            lock (this)
            {
                // Builds a new CacheInputStream on the same OID and cursor. Its constructor sends
                // its own OPEN_STREAM, so it takes the handle from that reply and reads from its
                // own position.
                s = new CacheInputStream(connection, streamOID, cursorNumber, BINARY_INPUT_STREAM, sqlType, 0);
            }
            return s;
        }

        internal virtual long position(byte[] pattern, long start)
        {
            long l;
            lock (this)
            {
                l = getPosition(pattern, start);
            }
            return l;
        }
    }

}
