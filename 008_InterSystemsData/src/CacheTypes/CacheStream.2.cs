using System;
using System.IO;
using System.Collections.Generic;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
/// <summary>
/// Encapsulates persistent Cach&#233; stream properties.
/// </summary>
public abstract class CacheStream: Stream, ICacheObject
{
	/// <summary>
	/// Buffering state: buf is either the last block read from the server or large_buf while
	/// writing. read_state is null before the first operation, true while reading and false while
	/// writing.
	/// </summary>
	internal CacheStreamImpl stream;
	private byte[] large_buf = null;
	private byte[] buf = null;
	private int buf_pos = 0;
	private bool? read_state = null;
    /// <summary>
    /// Size of each server read request and of each write chunk.
    /// </summary>
    private const int buf_cap = 32000;

    /// <summary>
    /// Copies what is left of the current read block and moves offset and count forward. Once the
    /// block is used up, buf is dropped so the next read fetches from the server.
    /// </summary>
    private int ReadFromBuffer(byte[] buffer, ref int offset, ref int count)
    {
        if(buf == null || buf_pos >= buf.Length)
        {
            buf = null;
            buf_pos = 0;
            return 0;
        }
        
        int n = Math.Min(count,buf.Length-buf_pos);
        if(n > 0)
        {
            Array.Copy(buf,buf_pos,buffer,offset,n);
            count -= n;
            offset += n;
            buf_pos += n;
        }
        
        if(buf_pos >= buf.Length)
        {
            buf = null;
            buf_pos = 0;
        }
        
        return n;
    }
    
    /// <summary>
    /// Read bytes.
    /// </summary>
    /// <param name="buffer">The location to copy the bytes read.</param>
    /// <param name="offset">The offset in buffer to store the first byte read.</param>
    /// <param name="count">The number of bytes to read.</param>
    /// <returns>The actual number of bytes read (which can be less than count).</returns>
    /// <exception cref="ArgumentException">The sum of offset and count is larger than the buffer length.</exception>
    /// <exception cref="ArgumentNullException">The buffer is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The offset or count is negative.</exception>
    /// <exception cref="OutOfMemoryException">Not enough memory is available for method to allocate temporary buffers.</exception>
    public override int Read(byte[] buffer, int offset, int count)
    {
        if(!read_state.HasValue)
        {
            read_state = true;
        }
        else if(read_state == false)
        {
            // Switching from writing to reading: pending bytes are flushed first, otherwise they
            // would be lost or read back out of order.
            WriteBuffer();
            buf = null;
            buf_pos = 0;
            read_state = true;
        }
        
        int total = ReadFromBuffer(buffer,ref offset,ref count);
        
        while(count > 0)
        {
            buf = stream.Read(buf_cap);
            if(buf != null)
            {
                int n = ReadFromBuffer(buffer,ref offset,ref count);
                total += n;
                // A block shorter than buf_cap is taken as the end of the stream. Even when the
                // caller's count was smaller, n < buf_cap, so the loop stops after one fetch.
                if(n < buf_cap)
                    break;
            }
            else
                break;
        }
        
        return total;
    }

    /// <summary>
    /// Read a single byte from the stream.
    /// </summary>
    /// <returns>The byte, cast to an <c>Int32</c>, or -1 if the end of the stream has been reached.</returns>
    public override int ReadByte()
    {
        // Fast path only when unread bytes remain in a read block. Otherwise Stream.ReadByte goes
        // through Read with a 1-byte array.
        if(read_state.HasValue && (bool)read_state && buf != null && buf_pos < buf.Length)
        {
            int n = buf[buf_pos];
            buf_pos++;
            return n;
        }
        
        return base.ReadByte();
    }

    /// <summary>
    /// Writes go into large_buf, which is reused. Taking it over as buf discards any leftover read
    /// block.
    /// </summary>
    private void WriteToBuffer(byte[] buffer, ref int offset, ref int count)
    {
        if(large_buf == null)
            large_buf = new byte[buf_cap];
            
        if(buf != large_buf)
        {
            buf = large_buf;
            buf_pos = 0;
        }
        
        int n = Math.Min(count,buf.Length-buf_pos);
        Array.Copy(buffer,offset,buf,buf_pos,n);
        buf_pos += n;
        offset += n;
        count -= n;
    }
    
    private void WriteBuffer()
    {
        if(buf == null || buf_pos == 0)
            return;

        // A full buffer is sent as is; a partial one is copied to an exact-length array, because
        // the backend writes the whole array.
        if(buf_pos == buf.Length)
        {
            stream.Write(buf);
        }
        else
        {
            byte[] small_buf = new byte[buf_pos];
            Array.Copy(buf,0,small_buf,0,buf_pos);
            stream.Write(small_buf);
        }
        
        buf_pos = 0;
    }
    
    /// <summary>
    /// Write bytes.
    /// </summary>
    /// <param name="buffer">The byte array containing the bytes to write.</param>
    /// <param name="offset">The offset in buffer to begin writing.</param>
    /// <param name="count">The number of bytes to write to the stream.</param>
    /// <exception cref="ArgumentException">The sum of offset and count is larger than the buffer length.</exception>
    /// <exception cref="ArgumentNullException">The buffer is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException">The offset or count is negative.</exception>
    /// <exception cref="OutOfMemoryException">Not enough memory is available for method to allocate temporary buffers.</exception>
    /// <exception cref="InvalidOperationException">The last operation was a read, but not all bytes had been consumed.</exception>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // Switching to writing in the middle of a read block would lose the read position, so it
        // is refused. A fully consumed or fresh buffer is allowed.
        if(read_state.HasValue && (bool)read_state && buf != null && buf_pos > 0 && buf_pos < buf.Length)
        {
            throw new InvalidOperationException("the stream is in a read state with a partially used buffer");
        }
    
        read_state = false;
        // Fills the buffer and sends it only when more input remains, so the last partial chunk
        // stays buffered until Flush, Save, Rewind or a read.
        while(count > 0)
        {
            WriteToBuffer(buffer,ref offset,ref count);
            if(count > 0)
                WriteBuffer();
        }
    }

    /// <summary>
    /// Write a single byte to the stream.
    /// </summary>
    /// <param name="value">The byte to write to the stream.</param>
    public override void WriteByte(byte value)
    {
        // Fast path only while writing with space left in large_buf. A full buffer goes through
        // Write, which flushes it.
        if(read_state.HasValue && (bool)read_state == false && buf != null && buf == large_buf && buf_pos < buf.Length)
        {
            buf[buf_pos] = value;
            buf_pos++;
            return;
        }
        
        base.WriteByte(value);
    }

    /// <summary>
    /// True if the read operation is supported.
    /// </summary>
    public override bool CanRead
    {
        get
        {
            return true;
        }
    }
    
    /// <summary>
    /// Always false; seeking is not supported.
    /// </summary>
    public override bool CanSeek
    {
        get
        {
            return false;
        }
    }
    
    /// <summary>
    /// True if the write operation is supported.
    /// </summary>
    public override bool CanWrite
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Returns the length of the stream.
    /// </summary>
    public override long Length
    {
        get
        {
            // Adds unflushed write bytes to the server size. While reading, buf_pos counts
            // consumed bytes, so the value can be higher than the real length.
            return stream.Size() + buf_pos;
        }
    }
    
    /// <summary>
    /// This is not supported and will throw an exception.
    /// </summary>
    public override long Position
    {
        get
        {
            throw new NotSupportedException();
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// This is not supported and will throw an exception.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }
    
    /// <summary>
    /// Writes any data still buffered by a write operation to the server.
    /// </summary>
    public override void Flush()
    {
        // Only a writing stream has bytes to send.
        if(!read_state.HasValue || (bool)read_state == true)
            return;
    
        WriteBuffer();
    }
    
    /// <summary>
    /// This is not supported and will throw an exception.
    /// </summary>
    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

// Cach&#233; object methods

    public long Oref
    {
        get
        {
            return stream.Oref;
        }
    }

    public string ClassName
    {
        get
        {
            return stream.ClassName;
        }
    }

    public virtual string ClassServerName()
    {
        return "";
    }

    public virtual GenRuntimeClassDef GetRuntimeMetaInfoWrapper()
    {
        return null;
    }

    public CacheConnection Connection
    {
        get
        {
            return stream.Connection;
        }
    }

    public void Init(CacheConnection conn, long oref, string clsName)
    {
        stream.Init(conn,oref,clsName);
    }
    
    public void Dispose()
    {
        stream.Dispose();
    }

    public void Close(bool useCache)
    {
        stream.Close(useCache);
    }

    public override void Close()
    {
        // Close without arguments uses Close(true). Buffered write data is flushed first.
        Flush();
        Close(true);
    }

    public void DropConnection()
    {
        stream.DropConnection();
    }

    public void AddRef()
    {
        CacheObject.AddRef(this);
    }
    
    public bool IsConnected
    {
        get
        {
            return stream.IsConnected;
        }
    }

    public int RefCount
    {
        get
        {
            return CacheObject.GetRefCount(this);
        }
    }

    public void AddPropertyOwner(ICacheObject owner, string propName)
    {
        stream.AddPropertyOwner(owner,propName);
    }

    public void RemovePropertyOwner(ICacheObject owner, string propName)
    {
        stream.RemovePropertyOwner(owner,propName);
    }

    public void RemovePropertyOwner(ICacheObject owner)
    {
        stream.RemovePropertyOwner(owner);
    }
    
    public List<ICacheObject> GetPropertyOwners()
    {
        return stream.GetPropertyOwners();
    }
    
    public bool IsModified
    {
        get
        {
            return stream.IsModified;
        }
        set
        {
            stream.IsModified = value;
        }
    }
    
    public bool IsDescendantModified
    {
        get
        {
            return stream.IsDescendantModified;
        }
        set
        {
            stream.IsDescendantModified = value;
        }
    }
    
    public void MarkPropertyOwnersDescendantModified()
    {
        stream.MarkPropertyOwnersDescendantModified();
    }

    public bool IsClassGenerated
    {
        get
        {
            return IsClassGeneratedImpl();
        }
    }
    
    public virtual bool IsClassGeneratedImpl()
    {
        return false;
    }
    
    public System.Text.Encoding ServerEncoding
    {
        get
        {
            return stream.ServerEncoding;
        }
    }

    public byte[] Oid()
    {
        return stream.Oid();
    }

// CacheStream's only
    
    public CacheStatus Save()
    {
        // Buffered writes must reach the server before it saves, or they would be missing from the
        // saved data.
        Flush();
        return stream.Save();
    }

    public CacheStatus Clear()
    { 
        // Pending write bytes are discarded rather than flushed, since the server stream is being
        // emptied.
        if(read_state.HasValue)
        {
            if((bool)read_state)
                buf = null;
            buf_pos = 0;
        }
        return stream.Clear();
    }

    public CacheStatus Rewind()
    {
        if(read_state.HasValue)
        {
            if((bool)read_state)
            {
                buf = null;
                buf_pos = 0;
            }
            else
            {
                // Writes are flushed before the server rewinds so that they land at the current
                // end.
                WriteBuffer();
            }
        }
        return stream.Rewind();
    }
    
    public CacheStatus MoveToEnd()
    {
        if(read_state.HasValue)
        {
            if((bool)read_state)
            {
                buf = null;
                buf_pos = 0;
                return stream.MoveToEnd();
            }
            // While writing, buffered bytes are flushed before the server moves to the end.
            WriteBuffer();
            return stream.MoveToEnd();
        }
        else
            return stream.MoveToEnd();
    }
}
}
