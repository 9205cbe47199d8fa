/*
 * Exposes the driver's character streams as a StreamReader. The base class gets an empty
 * MemoryStream, and the overridden Read methods pull characters from the wrapped RealStream or
 * FakeStream instead. A ready flag set at construction gates every read. It is set only when the
 * server reports a positive size or when the reader wraps a string, and Close clears it so later
 * reads return -1.
 */
using System.IO;

namespace InterSystems.Data.CacheClient 
{
    // An adaptor to wrap CacheStream as a Reader
    class CacheReader : System.IO.StreamReader
    {
        /// <summary>
        /// False until data is known to exist; while it is false, every Read returns -1 without
        /// touching the stream.
        /// </summary>
        bool ready_Renamed_Field;
        internal Stream stream;

        /// <summary>
        /// Creates a connected CacheReader for cursorNumber
        /// </summary>
        internal CacheReader(CacheADOConnection conn, byte[] oid, int scn, int sqlt, int max)
            : base(new MemoryStream())
        {
            // READER as the stream type makes the fetches treat the reply as characters; getSize
            // then sends OPEN_STREAM for the OID.
            stream = new RealStream(conn, oid, null, scn, RealStream.READER, sqlt, max);
            ((RealStream) stream).getSize();
            // A size of 0, or -1 after a 403 reply, leaves the reader not ready.
            if (stream.size > 0)
            {
                ready_Renamed_Field = true;
            }
        }

        /// <summary>
        /// Creates a connected CacheReader
        /// </summary>
        internal CacheReader(CacheADOConnection conn, byte[] h)
            : base(new MemoryStream())
        {
            // Opens by existing handle with RETRIEVE_STREAM, sqlType -1 and no size limit.
            stream = new RealStream(conn, null, h, 0, RealStream.READER, -1, 0);
            ((RealStream) stream).getSizeOpen();
            if (stream.size > 0)
            {
                ready_Renamed_Field = true;
            }
        }

        /// <summary>
        /// Creates an un-connected input stream and fill it with given String
        /// </summary>
        internal CacheReader(System.String s)
            : base(new MemoryStream())
        {
            // Reads here go to the FakeStream copy of the characters of s.
            stream = new FakeStream(s.ToCharArray(), RealStream.READER, -1, 0);
            // Set even for an empty string, so reads reach the FakeStream and get -1 from its zero
            // count.
            ready_Renamed_Field = true;
        }

        internal bool ready()
        {
            return ready_Renamed_Field;
        }

        public override int Read()
        {
            char[] b = new char[1];
            // Reads one character through the array overload; a result of 0 or -1 both become -1.
            if (Read(b, 0, 1) <= 0)
            {
                return -1;
            }
            return b[0];
        }

        public int Read(out string s, int off, int len)
        {
            if (!ready_Renamed_Field)
            {
                s = null;
                return -1;
            }
            if (len == 0)
            {
                s = new string('\0', 0);
                return 0;
            }
            try
            {
                int m = 0;
                do
                {
                    // The cast limits this overload to connected readers; on a reader built from a
                    // string it throws and surfaces as an IOException.
                    int v = ((RealStream)stream).fetchCharacterStream(out s, off + m, len - m);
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
            catch (System.Exception) 
            {
                throw new System.IO.IOException("Unable to read stream data");
            }
        }

        public override int Read(char[] c, int off, int len)
        {
            if (!ready_Renamed_Field)
            {
                return -1;
            }
            if (len == 0)
            {
                return 0;
            }
            try
            {
                int m = 0;
                do
                {
                    // Same fill loop as CacheInputStream.read: data gathered before the end is
                    // returned as a partial count, and a -1 on the first fetch is passed through.
                    int v = stream.fetchStream(c, off + m, len - m);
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
            catch (System.Exception) 
            {
                throw new System.IO.IOException("Unable to read stream data");
            }
        }

        protected internal virtual bool isNull()
        {
            return stream.Null;
        }

        public override void Close()
        {
            stream.close();
            // Cleared after close so that later reads return -1 instead of reaching a closed
            // stream that would throw.
            ready_Renamed_Field = false;
        }
    }
}
