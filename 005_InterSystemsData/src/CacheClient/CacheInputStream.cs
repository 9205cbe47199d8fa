/*
 * Adapts the driver's internal Stream to System.IO.Stream for input. The source is either a
 * connected RealStream, opened from an object ID or an existing handle, or a FakeStream that holds
 * a copy of client bytes. Every read goes through read, which calls fetchStream in a loop under a
 * lock on this object until the request is filled or the data ends; ReadByte, toByte and
 * toUnicodeString are built on it. The standard System.IO.Stream members report no read, seek or
 * write capability. Close passes on to the wrapped stream's close.
 */
using System;
using System.IO;

namespace InterSystems.Data.CacheClient
{
    internal class CacheInputStream : System.IO.Stream
    {
        /// <summary>
        /// The wrapped source. Each constructor sets it once, and all reads, size checks and Close
        /// go through it.
        /// </summary>
        private Stream stream;

        // currently used for create input stream for CacheBlob

        /// <summary>
        /// Creates a connected input stream for cursorNumber
        /// </summary>
        /// <seealso cref="CacheBlob"/>
        internal CacheInputStream(CacheADOConnection con, byte[] oid, int scn, int st, int qt, int mx)
        {
            // getSize sends OPEN_STREAM for the OID and records the handle and size the server
            // returns; a 403 reply leaves size -1, so isNull reports true.
            stream = new RealStream(con, oid, null, scn, st, qt, mx);
            ((RealStream)stream).getSize();
        }

        /// <summary>
        /// Creates a connected input stream
        /// </summary>
        internal CacheInputStream(CacheADOConnection conn, byte[] h, int type)
        {
            // ASCII requests build an ASCII stream with sqlType -1, anything else builds a BINARY
            // stream with sqlType -4.
            if (type == Stream.ASCII_INPUT_STREAM)
            {
                // getSizeOpen, called after either branch, sends RETRIEVE_STREAM with the handle h
                // and fails when h is null.
                stream = new RealStream(conn, null, h, 0, Stream.ASCII_INPUT_STREAM, -1, 0);
            }
            else
            {
                stream = new RealStream(conn, null, h, 0, Stream.BINARY_INPUT_STREAM, -4, 0);
            }
            ((RealStream)stream).getSizeOpen();
        }

        /// <summary>
        /// Creates an un-connected input stream
        /// </summary>
        internal CacheInputStream(byte[] b, int st, int qt, int mx)
        {
            // FakeStream keeps its own copy of b, so later changes to the caller's array do not
            // show up in reads; a null b gives size -1.
            stream = new FakeStream(b, st, qt, mx);
        }

        /// <summary>
        /// The count the wrapped stream still expects to deliver, lowered by each successful fetch.
        /// </summary>
        internal int available()
        {
            return stream.available();
        }

        public override int ReadByte()
        {
            byte[] b = new Byte[1];
            // A non-positive result from read means the data has ended; -1 follows the
            // System.IO.Stream convention.
            if (read(b, 0, 1) <= 0)
            {
                return -1;
            }
            return b[0] & 0xFF;
        }

        /// <summary>
        /// Read bytes from the stream.
        /// </summary>
        /// <param name="b">Byte array that should receive data</param> 
        /// <param name="off"> Offset from start of byte array to place data</param> 
        /// <param name="len"> Maximum number of bytes to read</param> 
        internal int read(byte[] b, int off, int len)
        {
            // The lock keeps the loop's series of fetches together when several threads read the
            // same instance.
            lock (this)
            {
                if (len == 0)
                {
                    return 0;
                }
                try
                {
                    int m = 0;
                    int v;
                    do
                    {
                        // Each fetch may return fewer items than asked, so the loop advances off +
                        // m and shrinks the request. Example: with len 10, fetches returning 6 and
                        // then -1 give a result of 6, while a -1 on the first fetch is returned as
                        // is to mark end of data.
                        v = stream.fetchStream(b, off + m, len - m);
                        if (v < 0)
                        {
                            if (m != 0)
                            {
                                break;
                            }
                            return v;
                        }
                        m += v;
                    } while (m < len);
                    return m;
                }
                catch (System.Exception e)
                {
                    // Any failure, including a CacheException from the connection, reaches the
                    // caller as an IOException that carries only the original message.
                    throw new System.IO.IOException("Unable to read stream data: " + e.Message);
                }
            }
        }

        public override void Close()
        {
            // RealStream.close sends CLOSE_STREAM once; both stream kinds ignore later calls.
            stream.close();
        }

        protected internal virtual bool isNull()
        {
            // True when the size is -1, as after a 403 reply or a null source array; RealStream
            // also checks the wire's null flag.
            return stream.Null;
        }

        protected internal String toUnicodeString()
        {
            try
            {
                byte[] bytes = toByte();
                // Encoding.Unicode reads the bytes as UTF-16 little-endian, two bytes per
                // character.
                return System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length);
            }
            catch (System.Exception e)
            {
                throw new CacheException(
                    new CacheError("Error read stream data " + e.Message, "S1000"),
                    null,
                    e );
            }
        }

        protected internal byte[] toByte()
        {
            try
            {
                // Reads the whole size in one call; for a null stream size is -1, the allocation
                // throws and the caller gets a CacheException.
                byte[] x = new byte[stream.size];
                read(x, 0, stream.size);
                // A single zero byte is treated as an empty value and returned as a zero-length
                // array.
                if ((stream.size == 1) && (x[0] == 0))
                {
                    return new byte[0];
                }
                return x;
            }
            catch (System.Exception e)
            {
                throw new CacheException(
                    new CacheError("Error reading stream data", "S1000"),
                    null,
                    e );
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return 0;
        }

        public override void SetLength(long value)
        {
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            return 0;
        }

        public override void Flush()
        {
        }

        public override bool CanRead
        {
            get
            {
                return false;
            }
        }
        public override bool CanSeek
        {
            get
            {
                return false;
            }
        }

        public override bool CanWrite
        {
            get
            {
                return false;
            }
        }
        public override long Length 
        {
            get
            {
                return 0;
            }
        }

        public override long Position
        {
            get
            {
                return 0;
            }
            set
            {
            }
        }
    }

}
