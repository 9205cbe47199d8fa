/*
 * Wraps a server-side stream object so that client code can read, write, size and manage it
 * through the connection. The abstract base keeps the server's character encoding, which is
 * captured after every Init overload. It also supplies the operations that both kinds of stream
 * share. The character subclass turns strings into bytes through that encoding, and the binary
 * subclass passes bytes through unchanged. Every server call follows the same order: check the
 * connection, lock it, take its method signature, set the return type and arguments, run the call,
 * read the typed return value, then clear the signature and post-process in a finally block.
 */
using System;
using System.Text;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
    /// <summary>
    /// Subclasses supply only Read, Write and Size, because those are the only operations whose
    /// wire types differ between character and binary streams.
    /// </summary>
    internal abstract class CacheStreamImpl : CacheObject
    {
        /// <summary>
        /// Stays null until SetStreamInfo runs, so the character subclass can only convert data
        /// after one of the Init overloads has run.
        /// </summary>
        private Encoding srvEncoding;

        /// <summary>
        /// A null byteCount is passed through to the server as a missing count; the character
        /// subclass halves it first.
        /// </summary>
        internal abstract byte[] Read(long? byteCount);
        internal abstract CacheStatus Write(byte[] data);
        internal abstract long Size();

        /// <summary>
        /// The character encoding of the server connection this stream belongs to.
        /// </summary>
        public Encoding ServerEncoding
        {
            get { return srvEncoding; }
        }

        /// <summary>
        /// Copies the encoding from the connection at this moment, so a later change on the
        /// connection is not seen until this is called again.
        /// </summary>
        public void SetStreamInfo()
        {
            srvEncoding = conn.ServerEncoding;
        }

        /// <summary>
        /// Each Init overload calls the base first, because SetStreamInfo reads conn and conn is
        /// only available after the base Init.
        /// </summary>
        public override void Init(CacheConnection conn, string clsName)
        {
            base.Init(conn, clsName);
            SetStreamInfo();
        }

        public override void Init(CacheConnection conn, long oref, string clsName)
        {
            base.Init(conn, oref, clsName);
            SetStreamInfo();
        }
        internal override void Init(CacheConnection conn, MsgReader reader)
        {
            base.Init(conn, reader);
            SetStreamInfo();
        }

        /// <summary>
        /// Asks the server for the stream's identifier, using the method GetStreamId, and returns
        /// it as raw bytes.
        /// </summary>
        internal byte[] Oid()
        {
            AssertIsConnected();

            byte[] val;

            // The lock on conn is held for the whole build, run and read sequence, because every
            // call on this connection shares the one signature it hands out.
            lock (conn)
            {
                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tBinary);

                    conn.RunMethod(this, "GetStreamId", sig);

                    val = ((CacheBinaryReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    // Runs even when RunMethod throws, so the signature is left empty and
                    // post-processing happens for the next call on the connection.
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Persists the stream on the server with SaveStream and returns the server's status
        /// instead of throwing on a failed save.
        /// </summary>
        internal CacheStatus Save()
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {
                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    conn.RunMethod(this, "SaveStream", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Empties the stream's contents on the server and returns the resulting status.
        /// </summary>
        internal CacheStatus Clear()
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    conn.RunMethod(this, "Clear", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Moves the server's read position back to the start, so the next Read begins from the
        /// first data.
        /// </summary>
        internal CacheStatus Rewind()
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    conn.RunMethod(this, "Rewind", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Moves the server position to the end, so the next Write appends to the stream.
        /// </summary>
        internal CacheStatus MoveToEnd()
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    conn.RunMethod(this, "MoveToEnd", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Passes the other stream proxy as an object argument, so the server copies its data
        /// directly and none of it is sent through this client.
        /// </summary>
        internal CacheStatus CopyFrom(CacheStream val)
        {
            AssertIsConnected();

            CacheStatus ret;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    sig.Add(val, conn, null, false);

                    conn.RunMethod(this, "CopyFrom", sig);

                    ret = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return ret;
        }

        /// <summary>
        /// Reads the file name through the server accessor FilenameGet; the result can be null when
        /// the server returns none.
        /// </summary>
        internal string Filename()
        {
            AssertIsConnected();

            string val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tString);

                    conn.RunMethod(this, "FilenameGet", sig);

                    val = ((CacheStringReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Sets the file name through the server accessor FilenameSet, with the name sent as a
        /// string argument.
        /// </summary>
        internal CacheStatus SetFilename(string filename)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    sig.Add(filename, false);

                    conn.RunMethod(this, "FilenameSet", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Returns the server's last-modified timestamp, or null when the server sends none.
        /// </summary>
        internal DateTime? LastModified()
        {
            AssertIsConnected();

            DateTime? val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tTimeStamp);

                    conn.RunMethod(this, "LastModifiedGet", sig);

                    val = ((CacheTimestampReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        /// <summary>
        /// Asks the server to attach this stream to the named file and returns the status of that
        /// request.
        /// </summary>
        internal CacheStatus LinkToFile(string filename)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    sig.Add(filename, false);

                    conn.RunMethod(this, "LinkToFile", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }
    }

    /// <summary>
    /// Handles character streams, converting between client bytes and server strings with the
    /// encoding captured at Init.
    /// </summary>
    internal class CacheCharacterStreamImpl : CacheStreamImpl
    {
        internal override long Size()
        {
            AssertIsConnected();

            // The server's raw character count is held here before it is converted to a byte
            // count.
            long fake = 0;
            long val = 0;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tInt);

                    // Size is read as a server property rather than run as a method, but the
                    // return value is read in the same way.
                    GetProperty("Size", sig);

                    // The second .Value throws InvalidOperationException if the server sends a
                    // null size.
                    fake = ((CacheIntReturnValue)sig.ReturnValue).Value.Value;

                    /*
                     * In Cache, the UNICODE characters stored in a stream actually occupy 2 bytes each.
                     * the GetProperty("Size") reports to us the actual number of UNICODE characters,
                     * but it doesn't account for the extra 2 bytes per character. The following line
                     * handles the case.
                     */
                    val = fake * 2;

                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        internal override byte[] Read(long? byteCount)
        {
            AssertIsConnected();

            byte[] val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();
                // Byte counts become character counts, for example 9 bytes ask for 4 characters,
                // so odd counts round down; a null byteCount stays null and goes to the server as a
                // missing count.
                long? charCount = byteCount / 2;
                try
                {
                    // The server sends text, which is turned into bytes below instead of being
                    // received as binary.
                    sig.SetReturnType(conn, ClientTypeId.tString);

                    sig.Add(charCount, false);

                    conn.RunMethod(this, "Read", sig);

                    string str = ((CacheStringReturnValue)sig.ReturnValue).Value;
                    // A null string from the server is passed on as a null array and never goes
                    // through the encoding.
                    if (str == null)
                        val = null;
                    else
                        val = ServerEncoding.GetBytes(str);
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        internal override CacheStatus Write(byte[] data)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    // A null data array throws NullReferenceException here, before anything is
                    // sent, and the exception still passes through the finally block.
                    string str = ServerEncoding.GetString(data, 0, data.Length);

                    sig.Add(str, false);

                    conn.RunMethod(this, "Write", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }
    }

    /// <summary>
    /// Handles binary streams: bytes and byte counts go to and from the server unchanged.
    /// </summary>
    internal class CacheBinaryStreamImpl : CacheStreamImpl
    {
        internal override long Size()
        {
            AssertIsConnected();

            long val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tInt);

                    GetProperty("Size", sig);

                    // This is the server's byte count taken as is; unlike the character stream,
                    // there is no doubling.
                    val = ((CacheIntReturnValue)sig.ReturnValue).Value.Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        internal override byte[] Read(long? byteCount)
        {
            AssertIsConnected();

            byte[] val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tBinary);

                    // The byte count goes to the server unchanged, so no rounding happens for
                    // binary streams.
                    sig.Add(byteCount, false);

                    conn.RunMethod(this, "Read", sig);

                    val = ((CacheBinaryReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }

        internal override CacheStatus Write(byte[] data)
        {
            AssertIsConnected();

            CacheStatus val;

            lock (conn)
            {

                CacheMethodSignature sig = conn.GetMtdSignature();

                try
                {
                    sig.SetReturnType(conn, ClientTypeId.tStatus);

                    // The array goes to the server as binary without any encoding step.
                    sig.Add(data, false);

                    conn.RunMethod(this, "Write", sig);

                    val = ((CacheStatusReturnValue)sig.ReturnValue).Value;
                }
                finally
                {
                    sig.Clear();
                    conn.PostProcessing();
                }
            }
            return val;
        }
    }
}
