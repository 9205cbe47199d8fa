using System;
using System.Text;
using System.IO;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient
{
    /// <summary>
    /// Base class for all streams manipulated by the provider.
    /// </summary>
    /// <remarks>
    /// Retrieves stream data from the server, either from a value prefetched with the
    /// row or by requesting data chunks from the server.
    /// </remarks>
    internal class IRISStream
    {
        /// <summary>
        /// Buffers one large column value: either decoded from a value prefetched with the row or
        /// pulled from the server by request.
        /// </summary>
        internal IRISADOConnection connection;
        /// <summary>IDS Object ID</summary>
        private byte[] streamOID;
        /// <summary>Command object that owns this stream</summary>
        private IRISCommand stmt;

        private bool fetchsize = true;
        private InStream inStreamMessage;
        private OutStream outStreamMessage;
        /// <summary>Available Length of stream on the server</summary>
        internal int availableLength;
        internal int totalLength;
        internal int consumed;
        internal int requestedStreamLength;
        /// <summary>
        /// Upper bound on a single read request; fetchStream clamps larger lengths to it.
        /// </summary>
        internal static int maxStreamSize = int.MaxValue;
        private int size;

        private byte[] byteStream;
        private string stringStream;
        private static Encoding utfLocale = new System.Text.UTF8Encoding();
        private static Encoding unicodeLocale = new System.Text.UnicodeEncoding();

        /// <summary>
        /// Once set, GetBytes and GetString return null without going back to the server.
        /// </summary>
        private bool IsNull;


        /// <summary>
        /// Initializes a new instance of the <see cref="IRISStream"/> class.
        /// </summary>
        /// <param name="conn">Connection to be used for the new <code>IRISStream</code></param>
        /// <param name="oid">An <code>IDS OID</code> returned from a server for a stream column</param>
        /// <param name="statement">An <code>IRISCommand</code> instance containing the results for the query</param>
        internal IRISStream(IRISADOConnection conn, byte[] oid, IRISCommand statement, int sqlType)
        {
            this.connection = conn;
            // Socket operations can throw (actually their callbacks can)
            try
            {
			    bool streamPrefetched = false;
                // Prefetch is only attempted when the connection allows it; the first list item of
                // the oid then marks whether the value itself follows.
                if (connection.ConnectionParams.streamPrefetchSize > 0)
                {
                    ListItem listItem = new ListItem();
                    IRISListUtil.GetListLenTypeNextoffset(oid, 0, listItem);
                    // A one-byte item of type 1 holding zero marks the data as inline, so no
                    // server round trip is needed.
                    if (listItem.dataLength == 1 && listItem.type == 1 && oid[listItem.dataOffset] == 0)
                    {
                        streamPrefetched = true;
                        // A sqlType of -1 means the column is read as text, anything else as
                        // bytes.
                        if (sqlType == -1)
                        {
                            stringStream = IRISListUtil.GetString(oid, listItem.nextOffset, listItem, connection.ConnectionInfo.serverLocale);
                            if (stringStream == null)
                            {
                                IsNull = true;
                                this.AvailableLength = 0;
                            }
                            else
                                this.AvailableLength = stringStream.Length;
                        }
                        else
                        {
                            byteStream = IRISListUtil.GetByteArray(oid, listItem.nextOffset, listItem);

                            if (byteStream == null)
                            {
                                IsNull = true;
                                this.AvailableLength = 0;
                            }
                            else
                                this.AvailableLength = byteStream.Length;
                        }
                        // Setting Size here also clears fetchsize, so later Size reads never ask
                        // the server.
                        this.Size = this.AvailableLength;
                        // Nulling the oid leaves no server reference for this stream, so no
                        // message objects are created below.
                        oid = null;
                    }
                }
                if (!streamPrefetched)
                {
                    outStreamMessage = new OutStream(connection);
                    inStreamMessage = new InStream(connection, this);
                }
            }
            catch (IOException e)
            {
                // An IO failure during setup closes the connection without pooling it back and
                // reports a link failure with state 08S01.
                connection.Close(false);
                throw new IRISException(new IRISError("[IRIS Provider] Communication link failure: " + e.Message, "08S01", 461), connection, e);
            }

            streamOID = oid;
            stmt = statement;
        }

        private int fetchStream(out byte[] b, int len, ref bool newRow)
        {
            // The requested length is reduced by the bytes already held in the in-message before
            // asking the server.
            len -= inStreamMessage.RawBytesPtr;
            if (len > maxStreamSize)
                len = maxStreamSize;
            this.requestedStreamLength = len;
            // The connection's message counter is the lock that keeps one request and its reply
            // paired on the socket.
            lock (connection.messageCount)
            {
                outStreamMessage.wire.writeHeader(stmt.serverCursorNumber, IRISADOConnection.READ_STREAM_ODBC);
                outStreamMessage.wire.SetParameter(streamOID);
                outStreamMessage.wire.Set(len);
                // The new-row flag is only sent from protocol version 49 upward; it is sent once
                // and then cleared through the ref parameter.
                if (connection.ConnectionInfo.protocolVersion > 48)
                {
                    if (newRow)
                    {
                        outStreamMessage.wire.Set(1);
                        newRow = false;
                    }
                    else
                        outStreamMessage.wire.Set(0);
                }
                outStreamMessage.send(connection.messageCount.Count);

                // A 403 reply means the stream changed on the server and can no longer be read;
                // the stream is then marked null for good.
                if (inStreamMessage.readHeaderStream(stmt, InStream.BYTE_STREAM, 403) == 403)
                {
                    // IF THIS RETURN CODE IS RECEIVED THE STREAM HAS BECOME NON-REFRESHABLE
                    // A CHANGE HAS OCCURED ON THE SERVER WHICH HAS INVALIDATED THE STREAM
                    b = null;
                    IsNull = true;
                    return -1;
                }
            }
            // A single zero byte in the reply is an empty value, so size and consumed are reset to
            // zero.
            if (inStreamMessage.RawBytes.Length == 1 && inStreamMessage.RawBytes[0] == 0)
            {
                this.Size = 0;
                this.consumed = 0;
            }
            b = inStreamMessage.RawBytes;
            return consumed;
        }

        private int GetSize()
        {
            try
            {
                lock (connection.messageCount)
                {
                    outStreamMessage.wire.writeHeader(stmt.serverCursorNumber, IRISADOConnection.OPEN_STREAM);
                    outStreamMessage.wire.Set(streamOID);
                    outStreamMessage.send(connection.messageCount.Count);
                    // Cleared before reading the reply so Size will not request the size again
                    // even if the stream turns out invalid.
                    fetchsize = false;
                    if (inStreamMessage.readHeaderStream(stmt, 0, 403) == 403)
                    {
                        // IF THIS RETURN CODE IS RECEIVED THE STREAM HAS BECOME NON-REFRESHABLE
                        // A CHANGE HAS OCCURED ON THE SERVER WHICH HAS INVALIDATED THE STREAM
                        size = -1;
                        return size;
                    }
                    inStreamMessage.wire.next();
                    //Get stream size from the first element in wire
                    this.availableLength = this.size = inStreamMessage.wire.GetInt();
                    return size;
                }
            }
            catch (Exception e)
            {
                if (e is IRISException)
                    throw;
                throw new IRISException(new IRISError("Error reading stream data: " + e.Message), connection, e);
            }
        }

        #region public interface

        /// <summary>
        /// Gets binary data from the stream.
        /// </summary>
        /// <param name="length">Number of bytes to consume from the stream.</param>
        /// <returns>Bytes consumed from the stream.</returns>
        protected internal byte[] GetBytes(int length, ref bool newRow)
        {
            lock (this)
            {
                try
                {
                    if (IsNull)
                        return null;
                    // Refetch only when nothing is buffered or the buffer is shorter than both the
                    // request and the known total length.
                    if (byteStream == null || (byteStream.Length < length && byteStream.Length < totalLength))
                    {
                        Read(out byteStream, length, ref newRow);
                    }
                    // The single zero byte is the empty-value marker and is returned as an empty
                    // array.
                    if (byteStream != null && byteStream.Length == 1 && byteStream[0] == 0)
                        return new byte[0];
                    return byteStream;
                }
                catch (Exception e)
                {
                    if (e is IRISException)
                        throw;
                    throw new InterSystems.Data.IRISClient.IRISException(
                        new IRISError("Error reading stream data", "S1000"),
                        (IRISADOConnection)null, e);
                }
            }
        }

        /// <summary>
        /// Gets text from the stream.
        /// </summary>
        /// <param name="length">Number of characters to consume from this stream.</param>
        /// <returns><code>String</code></returns>
        protected internal string GetString(int length, ref bool newRow)
        {
            lock (this)
            {
                try
                {
                    if (IsNull)
                        return null;
                    // Same refetch rule as GetBytes, measured in characters.
                    if (stringStream == null || (stringStream.Length < length && stringStream.Length < totalLength))
                    {
                        this.Read(out stringStream, length, ref newRow);
                    }
                    return stringStream;
                }
                catch (Exception e)
                {
                    if (e is IRISException)
                        throw;
                    throw new InterSystems.Data.IRISClient.IRISException(
                        new IRISError("Error reading character stream data", "S1000"),
                        (IRISADOConnection)null, e);
                }
            }
        }

        //Read and send the data request
        private int Read(out byte[] b, int byteLen, ref bool newRow)
        {
            // Zero length returns an empty result without a server request.
            if (byteLen == 0)
            {
                b = new byte[] { };
                return 0;
            }
            try
            {
                return this.fetchStream(out b, byteLen, ref newRow);
            }
            catch (System.Exception e)
            {
                if ((e is IRISException))
                    throw;
                throw new IOException("Unable to read binary stream data: " + e.Message);
            }
        }

        //Read and send the data request
        private int Read(out string s, int charLen, ref bool newRow)
        {
            byte[] b;
            if (charLen == 0)
            {
                s = "";
                return 0;
            }
            try
            {
                // Only a return of zero consumed maps to an empty string.
                if (this.fetchStream(out b, charLen, ref newRow) == 0)
                {
                    s = "";
                    return 0;
                }
                if (b == null)
                {
                    IsNull = true;
                    s = null;
                    return 0;
                }
                // Text received from the server is decoded as UTF-8.
                s = utfLocale.GetString(b, 0, b.Length);
                return s.Length;
            }
            catch (System.Exception e)
            {
                if ((e is IRISException))
                    throw;
                throw new IOException("Unable to read character stream data");
            }
        }

        // Converts array of bytes to String of Unicode characters

        /// <summary>
        /// Gets <code>String</code> stream.
        /// </summary>
        /// <param name="length">Number of <code>String</code> bytes to consume from this internal stream.</param>
        /// <returns><code>String</code></returns>
        protected internal string bytesToUnicodeString(int length, ref bool newRow)
        {
            try
            {
                // Raw bytes are decoded as UTF-16, so an odd byte count loses its last byte. A null
                // stream stays null.
                byte[] b = this.GetBytes(length, ref newRow);
                return b == null ? null : unicodeLocale.GetString(b);
            }
            catch (Exception e)
            {
                if (e is IRISException)
                    throw;
                throw new IRISException(new IRISError("Error read stream data " + e.Message, "S1000"), (IRISADOConnection)null, e);
            }
        }

        /// <summary>Length of data remaining on the server.
        /// <para>Once this value is populated, it is treated as the expected length.
        /// i.e. If the value is changed before the length is retrieved, the new length is used. Otherwise the old length is used.</para>
        /// </summary>
        protected internal int AvailableLength
        {
            get
            {
                return availableLength;
            }
            set
            {
                availableLength = value;
                // The first non-zero value becomes the total length and later changes leave it
                // alone.
                if (totalLength == 0 && value != 0)
                    totalLength = value;
            }
        }

        /// <summary>Proxied size of the stream on the Server.
        /// <para>Streamsize returns from a blocking call (the server MUST send the data) without a wait().</para>
        /// <para>In the event that the stream size has already been fetched, returns the estimate or actual Size.</para></summary>
        protected internal int Size
        {
            get
            {
                // Reading Size may cost a blocking server round trip the first time unless Size
                // was already set.
                if (fetchsize)
                    return GetSize();
                else
                    return size;
            }
            set
            {
                size = value;
                fetchsize = false;
            }
        }

        #endregion
    }
}
