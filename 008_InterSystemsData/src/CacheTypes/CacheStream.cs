using System;
using System.IO;
using System.Text;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
    /// <summary>
    /// Represents and encapsulates a readable and writeable stream, either of characters
    /// or of bytes, that can be physical or logical; that is, specifically, a special CacheObject 
    /// representing both CacheCharacterStream and CacheBinaryStream server classes. 
    /// You do not create CacheStream objects; instead they are created as return values
    /// on method invocations, property accesses, or explicit OID-based open calls.
    /// <para>On every call to an implemented method of the Stream class
    /// all relevant network resources are allocated and deallocated depending on the 
    /// <see cref="CacheADOConnection">CacheADOConnection</see> properties controlling cached network connections.
    /// The default is to cache network connections for 60000 msecs. You can override
    /// this for an individual CacheStream object by making sure CacheStreamObj.Connection.NetworkDisconnectTimeout
    /// is set to the value you want before you invoke any network related methods on CacheStreamObj.
    /// You will typically set CacheStreamObj.Connection.NetworkDisconnectTimeout to 0 to disable
    /// caching altogether. You may also leave the time-out as is and instead explicitly invoke
    /// CacheStreamObj.Connection.CloseNetwork() after you are done with time sensitive network related
    /// operations on CacheStreamObj. If you do disable network connection caching, either 
    /// on the whole CacheADOConnection connection object referred to by CacheStreamObj.Connection
    /// or for individual CacheStream objects, it is advisable to close CacheStream 
    /// objects explicitly when done with them as deallocating network resources
    /// opened by a CacheStream object can then only be guaranteed by the 
    /// nondeterministic finalizer.
    /// </para>
    /// </summary>
    internal abstract class CacheStreamImpl : CacheObject
    {
        /// <summary>
        /// Copied from the connection in every Init overload. Used to convert between bytes and
        /// server strings for character streams.
        /// </summary>
        private Encoding srvEncoding;

        internal abstract byte[] Read(long? byteCount);

        internal abstract CacheStatus Write(byte[] data);

        internal abstract long Size();

        #region Incidental Operations

        public Encoding ServerEncoding
        {
            get { return srvEncoding; }
        }

        public void SetStreamInfo()
        {
            // conn must already be set by base.Init, which is why every Init override calls the
            // base first.
            srvEncoding = conn.ServerEncoding;
        }

        public override void Init(CacheConnection conn, String clsName)
        {
            base.Init(conn, clsName);
            SetStreamInfo();
        }

        public override void Init(CacheConnection conn, long oref, String clsName)
        {
            base.Init(conn, oref, clsName);
            SetStreamInfo();
        }

        internal override void Init(CacheConnection conn, MsgReader reader)
        {
            base.Init(conn, reader);
            SetStreamInfo();
        }
        #endregion Incidental Operations

        #region Public Operations

        /// <summary>Return the object ID of the data logically associated with
        /// the stream.
        /// </summary>
        /// <returns>The object ID of the data logically associated with
        /// the stream.
        /// </returns>
        internal byte[] Oid()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tBinary);
                    conn.RunMethod(this, "GetStreamId", signature);
                    return ((CacheBinaryReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Modifies the data associated with this stream to be the current state of this
        /// stream.
        /// </summary>
        /// <returns>A CacheStatus indicating whether or not it succeeded.</returns>
        internal CacheStatus Save()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    conn.RunMethod(this, "SaveStream", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Removes any data associated with this Stream.
        /// </summary>
        /// <returns>A CacheStatus indicating whether or not it succeeded.</returns>
        internal CacheStatus Clear()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    conn.RunMethod(this, "Clear", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Moves the current read position to the beginning of the stream.
        /// </summary>
        /// <returns>A CacheStatus indicating whether or not it succeeded.</returns>
        internal CacheStatus Rewind()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    conn.RunMethod(this, "Rewind", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Moves the current read position to the end of the stream.
        /// </summary>
        /// <returns>A CacheStatus indicating whether or not it succeeded.</returns>
        internal CacheStatus MoveToEnd()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    conn.RunMethod(this, "MoveToEnd", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Copies all the data from stream, which must be of the same type 
        /// (character or binary) as this stream.
        /// </summary>
        /// <returns>A CacheStatus indicating whether or not it succeeded
        ///</returns>
        internal CacheStatus CopyFrom(CacheStream val)
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    signature.Add(val, conn, null, false);
                    conn.RunMethod(this, "CopyFrom", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Returns the file name associated with the stream.
        /// </summary>
        /// <returns>The file name associated with the with
        /// the stream.
        /// </returns>
        internal String Filename()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tString);
                    conn.RunMethod(this, "FilenameGet", signature);
                    return ((CacheStringReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }
        /// <summary>
        /// Sets the file name associated with the stream.
        /// <para/>
        ///Does not affect the data for the stream.
        /// </summary>
        /// <param name="filename">The relative or absolute path to the file.</param>
        /// <returns>A CacheStatus indicating whether or not it succeeded.</returns>
        internal CacheStatus SetFilename(String filename)
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    signature.Add(filename, false);
                    conn.RunMethod(this, "FilenameSet", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Returns the file's last modified date.
        /// </summary>
        /// <returns>The file's last modified date.</returns>
        internal DateTime? LastModified()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tTimeStamp);
                    conn.RunMethod(this, "LastModifiedGet", signature);
                    return ((CacheTimestampReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>
        /// Makes the stream physical and associates the given file as its underlying source.  
        /// The specified file is opened when the stream data is requested for the first time.
        /// <para/>
        /// The specified file is not copied to the database.  
        /// </summary>
        /// <param name="filename">The file name to link to.</param>
        /// <returns>A CacheStatus indicating whether or not it succeeded.</returns>
        internal CacheStatus LinkToFile(String filename)
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus);
                    signature.Add(filename, false);
                    conn.RunMethod(this, "LinkToFile", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        #endregion Public Operations

    }//---- End of Class CacheStream --------------------------

    /// <summary>
    /// Represents and encapsulates a readable and writeable stream of characters that can
    /// be physical or logical; that is, specifically, a sub-class of CacheObject representing a
    /// CacheCharacterStream server class.
    /// Characters are Unicode in the virtual machine as bindings to the database are expected 
    /// to natively talk in terms of Unicode (<see cref="CacheStream">CacheStream</see>).
    /// </summary>
    internal class CacheCharacterStreamImpl : CacheStreamImpl
    {
        /// <summary>Return the total number of bytes held in this stream.
        /// </summary>
        /// <returns>The total number of bytes held in this stream.</returns>
        internal override long Size()
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tInt); // approriate return type
                    GetProperty("Size", signature);
                    long ret = ((CacheIntReturnValue) signature.ReturnValue).Value.Value;
                    // The server size is in characters, reported here as two bytes per character,
                    // so 10 characters give 20. This matches Read, which halves a byte count.
                    return (ret * 2);
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }
        
        /// <summary>Return a byte array containing the specified number of bytes
        /// returned from the CacheCharacterStream.
        /// </summary>
        /// <param name="byteCount">The number of bytes to read with the read-request.</param>
        /// <see cref="CacheStreamImpl">CacheStreamImpl</see>
        internal override byte[] Read(long? byteCount)
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                // The byte count is halved to a character count with integer division, so 7 bytes
                // asks for 3 characters. A null byteCount stays null and is passed to the server
                // as a missing count.
                long? chrCount = byteCount / 2;
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tString); // approriate return type
                    signature.Add(chrCount, false);
                    conn.RunMethod(this, "Read", signature);
                    String tempStr = ((CacheStringReturnValue) signature.ReturnValue).Value;
                    // A null server string gives null bytes. The returned length depends on
                    // ServerEncoding and need not equal byteCount.
                    return (tempStr==null) ? null : ServerEncoding.GetBytes(tempStr);
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

        /// <summary>Write the indicated quantity of bytes, of the provided data, to this
        /// CacheCharacterStream.
        /// </summary>
        /// <param name="data">The bytes of data to write to the stream.</param>
        /// <returns>A <code>CacheStatus</code> indicating whether or not it succeeded.</returns>
        /// <see cref="CacheStreamImpl">CacheStreamImpl</see>
        internal override CacheStatus Write(byte[] data)
        {
            AssertIsConnected();
            CacheMethodSignature signature;
            lock (conn)
            {
                signature = conn.GetMtdSignature();
                try
                {
                    signature.SetReturnType(conn, ClientTypeId.tStatus); // approriate return type
                    // The bytes are decoded with the server encoding, not as UTF-16, so callers
                    // must supply data in that encoding. A null data throws before the call.
                    String temp = ServerEncoding.GetString(data, 0, data.Length);
                    signature.Add(temp, false);
                    conn.RunMethod(this, "Write", signature);
                    return ((CacheStatusReturnValue) signature.ReturnValue).Value;
                }
                finally
                {
                    signature.Clear();
                    conn.PostProcessing();
                }
            }
        }

    }//---- End of Class CacheCharacterStream -----------------

}
