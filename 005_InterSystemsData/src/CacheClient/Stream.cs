/*
 * Defines the common state of the driver's input streams and an in-memory variant. Stream holds
 * the stream type, SQL type, size limit, and the size and remaining counts that fetchStream
 * implementations lower as they deliver data. FakeStream serves a copied byte or char array
 * through the same fetchStream contract as the connected RealStream and returns -1 once nothing
 * remains. sendStream drains a reader or stream into an array of a given length, and StreamWrapper
 * groups data with a type and length.
 */
using System;
using System.IO;

namespace InterSystems.Data.CacheClient 
{
    abstract class Stream
    {
        internal abstract bool Null { get; }
        internal abstract int fetchStream(object b, int off, int len);
        internal abstract void close();

        /// <summary>
        /// Stream type codes passed as st; READER selects character handling, and
        /// ASCII_INPUT_STREAM is the ASCII case in CacheInputStream.
        /// </summary>
        internal const int ASCII_INPUT_STREAM = 0;
        internal const int BINARY_INPUT_STREAM = 1;
        internal const int BLOB = 2;
        internal const int CLOB = 3;
        internal const int READER = 4;

        internal int sqlType;
        internal int streamType;
        /// <summary>
        /// The remaining item limit: -1 means no limit, and 0 means the limit is used up, so
        /// fetches return -1.
        /// </summary>
        internal int maxStreamSize;
        internal int size;					// size of data before being modified.
        internal int available_Renamed_Field;				// the remaining amount of bytes
        internal bool closed;

        // A subclass can use these values.
        internal Stream(int st, int qt, int mx) 
        {
            streamType = st;
            sqlType = qt;
            maxStreamSize = mx;     // saved for checking that we don't try
            // read more data than a stream was designated to hold
            if (maxStreamSize == 0)	// -1 means read all data
                maxStreamSize = -1;
            closed = false;
        }
        
        //  Returns an estimate of the number of bytes that can be read from
        //   this input stream without blocking.
        internal virtual int available()
        {
	        return(available_Renamed_Field);
        }
    }

    class FakeStream : Stream 
    {
        /// <summary>
        /// A private copy of the source array, either byte[] or char[]; dataOffset is the next
        /// index to copy from.
        /// </summary>
        protected internal object data;
        protected internal int dataOffset;

        internal override bool Null { get { return size == -1; } }
        internal FakeStream(object dt, int st, int qt, int mx):base(st, qt, mx) 
        {
            // A null source marks the value as null: size -1, and available -1, so every fetch
            // returns -1.
            if (dt == null)
            {
                size = -1;
                available_Renamed_Field = -1;
                return;
            }
            if(dt is byte[])
            {
                size = ((byte[])dt).Length;
                data = new Byte[size];
            }
            else
                if(dt is char[])
                {
                    size = ((char[])dt).Length;
                    data = new Char[size];
                }

            // A source that is not byte[] or char[] leaves data null, so the copy throws and is
            // reported as a CacheException with SQLSTATE S1000.
            try
            {
                Array.Copy( (Array)dt, 0, (Array)data, 0, size);
            }
            catch (System.Exception e)
            {
                throw new CacheException(new CacheError("error reading stream data " + e.Message, "S1000"), null, e);
            }
            available_Renamed_Field = size;
            dataOffset = 0;
        }
        internal override int fetchStream(object b, int off, int len)
        {
            lock(this)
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

                // b must have the same element type as data, or Array.Copy throws. Example: with
                // 10 items, two fetches of len 6 return 6 and then 4, and a third returns -1.
                Array.Copy((Array)data, dataOffset, (Array)b, off, len);

                dataOffset += len;
                if (maxStreamSize != 0)
                {
                    maxStreamSize -= len;
                }

                available_Renamed_Field -= len;
	        
                return(len);
            }
        }

        internal override void close()
        {
            lock (this)
            {
                if (closed)
                {
                    return;
                }
                size = 0;
                data = null;
                dataOffset = 0;
                available_Renamed_Field = 0;
                closed = true;
            }
        }
        /* 
        Reads the given reader or stream into an array for the given StreamType
        */
        protected internal static object sendStream(object x, int length, int streamType)
        {
            int p=0, reads;

            if( streamType == Stream.READER )
            {
                System.IO.StreamReader reader = (System.IO.StreamReader)x;
                char[] chars = new char[length];
                // Stops after length items or at the first non-positive read; if the source ends
                // early, the tail of the array keeps its default zero values.
                while( length > 0 && (reads = reader.Read( chars, p, length )) > 0 )
                {
                    p += reads;
                    length -= reads;
                }
                return chars;
            }
            System.IO.Stream ins = (System.IO.Stream)x;
            byte[] bytes = new byte[length];
            // A CacheInputStream is read through its own read method, whose negative end-of-data
            // result also stops the loop.
            while( length > 0 && 
                (reads = (ins is CacheInputStream)? ((CacheInputStream)ins).read(bytes, p, length):ins.Read( bytes, p, length ))
                 > 0 )
            {
	            p += reads;
	            length -= reads;
            }
            return bytes;
        }
    }

    sealed class StreamWrapper
    {
        internal object data;
        internal int type;
        internal int length;
    }
}
