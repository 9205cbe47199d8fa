/*
 * Exposes server-side stream objects as .NET streams, and defines the exception and error types
 * that the client raises or fills from server replies. Each public stream class wraps an internal
 * implementation object that makes the remote calls. Every remote call holds a lock on the shared
 * connection, sets the expected return type on the connection's method signature, runs the named
 * server method and reads the typed result. It always clears the signature and post-processes the
 * connection afterwards. The public wrapper adds one 32000-byte buffer used for both reading and
 * writing, and it must send pending write bytes before reading, rewinding, saving or closing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Timers;
using System.Reflection;
using System.Text;

using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using ADO = InterSystems.Data.IRISClient.ADO;
using ObjBind = InterSystems.Data.IRISClient.ObjBind;
using MetaInfo = InterSystems.Data.IRISClient.ObjBind.MetaInfo;

namespace InterSystems.Data.IRISTypes
{
  /// <summary>
  /// Base for the remote stream calls shared by character and binary streams; subclasses supply
  /// Read, Write and Size, whose byte meaning differs between the two.
  /// </summary>
  internal abstract class IRISStreamImpl : IRISObject
  {
    internal abstract byte[] Read(long? byteCount);

    internal abstract IRISStatus Write(byte[] data);

    internal abstract long Size();

    /// <summary>
    /// Cached by SetStreamInfo during every Init overload, so it is unset until the proxy has been
    /// initialized.
    /// </summary>
    Encoding srvEncoding;
    public Encoding ServerEncoding => this.srvEncoding;

    public void SetStreamInfo()
    {
      this.srvEncoding = this.conn.ServerEncoding;
    }

    public override void Init(BindingsConnection conn, string clsName)
    {
      base.Init(conn, clsName);
      this.SetStreamInfo();
    }

    public override void Init(BindingsConnection conn, long oref, string clsName)
    {
      base.Init(conn, oref, clsName);
      this.SetStreamInfo();
    }

    public override void Init(BindingsConnection conn, long oref, string clsName, ADO.IRISObject nativeObject)
    {
      base.Init(conn, oref, clsName, nativeObject);
      this.SetStreamInfo();
    }

    /// <summary>
    /// Each call below repeats one pattern: check the connection, lock it so no other call
    /// interleaves on the shared signature, run one server method, and cast the return value to the
    /// type set just before. The finally block clears and post-processes the signature even when
    /// the call throws.
    /// </summary>
    internal byte[] Oid()
    {
      this.AssertIsConnected();
      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tBinary);
          this.conn.RunMethod(this, "GetStreamId", msig);
          return ((IRISBinaryReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus Save()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          this.conn.RunMethod(this, "SaveStream", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus Clear()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          this.conn.RunMethod(this, "Clear", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus Rewind()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          this.conn.RunMethod(this, "Rewind", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus MoveToEnd()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          this.conn.RunMethod(this, "MoveToEnd", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus CopyFrom(IRISStream val)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          // The other stream goes to the server as an object argument, so the copy happens
          // server-side without passing bytes through the client.
          msig.Add(val, this.conn, null);
          this.conn.RunMethod(this, "CopyFrom", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal string Filename()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tString);
          this.conn.RunMethod(this, "FilenameGet", msig);
          return ((IRISStringReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus SetFilename(string filename)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          msig.Add(filename);
          this.conn.RunMethod(this, "FilenameSet", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    /// <summary>
    /// The value is nullable because the timestamp return value may carry no value.
    /// </summary>
    internal DateTime? LastModified()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tTimeStamp);
          this.conn.RunMethod(this, "LastModifiedGet", msig);
          return ((IRISTimestampReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal IRISStatus LinkToFile(string filename)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          msig.Add(filename);
          this.conn.RunMethod(this, "LinkToFile", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }
  }

  /// <summary>
  /// Moves text between the server and client as strings, converting them to and from bytes with
  /// the server encoding.
  /// </summary>
  internal class IRISCharacterStreamImpl : IRISStreamImpl
  {
    /// <summary>
    /// Created lazily on the first Write and then reused, so decoder state carries over between
    /// chunks of one stream.
    /// </summary>
    Decoder decoder;

    /// <summary>
    /// Reports twice the server's Size value, so a server Size of 500 becomes 1000. Read halves
    /// byte counts using the same factor. A null server value makes Value throw.
    /// </summary>
    internal override long Size()
    {
      this.AssertIsConnected();
      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tInt);
          this.GetProperty("Size", msig);
          long? result = ((IRISIntReturnValue)msig.ReturnValue).Value;
          return result.Value * 2;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal override byte[] Read(long? byteCount)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        // Size reports twice the character count, so the requested byte count is halved into
        // characters. For example, 32000 bytes becomes 16000 characters. A null byteCount stays
        // null and goes to the server as a missing count.
        long? byteCountIn = byteCount / 2;
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tString);
          msig.Add(byteCountIn);

          this.conn.RunMethod(this, "Read", msig);
          // A null string ends the read; the wrapper's read loop stops on the null chunk. The byte
          // array returned otherwise can be longer or shorter than the requested count, depending
          // on the encoding.
          String pStrBuf = ((IRISStringReturnValue)msig.ReturnValue).Value;
          if (pStrBuf == null)
          {
            return null;
          }
          else
          {
            return this.ServerEncoding.GetBytes(pStrBuf);
          }
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal override IRISStatus Write(byte[] data)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          // A decoder kept across writes holds a multi-byte character split by a chunk boundary
          // until the rest of it arrives in the next chunk.
          if (this.decoder == null)
            this.decoder = this.ServerEncoding.GetDecoder();
          // Only characters that are complete so far are counted and produced; any trailing
          // partial sequence stays inside the decoder.
          char[] chars = new char[this.decoder.GetCharCount(data, 0, data.Length)];
          this.decoder.GetChars(data, 0, data.Length, chars, 0);
          string strBuf = new string(chars);
          msig.Add(strBuf);
          this.conn.RunMethod(this, "Write", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }
  }

  /// <summary>
  /// Passes raw bytes through unchanged, so Size and the read count are true byte counts.
  /// </summary>
  internal class IRISBinaryStreamImpl : IRISStreamImpl
  {
    internal override long Size()
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tInt);
          this.GetProperty("Size", msig);
          long? result = ((IRISIntReturnValue)msig.ReturnValue).Value;
          // Value throws InvalidOperationException if the server returned no size.
          return result.Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal override byte[] Read(long? byteCount)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tBinary);
          // A null count is sent as a missing argument, which leaves the length of the read to the
          // server.
          msig.Add(byteCount);

          this.conn.RunMethod(this, "Read", msig);
          return ((IRISBinaryReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }

    internal override IRISStatus Write(byte[] data)
    {
      this.AssertIsConnected();

      lock (this.conn)
      {
        IRISMethodSignature msig = this.conn.GetMtdSignature();
        try
        {
          msig.SetReturnType(this.conn, ClientTypeId.tStatus);
          msig.Add(data);
          this.conn.RunMethod(this, "Write", msig);
          return ((IRISStatusReturnValue)msig.ReturnValue).Value;
        }
        finally
        {
          msig.Clear();
          this.conn.PostProcessing();
        }
      }
    }
  }

  /// <summary>
  /// Public .NET stream over a server stream. One field, buf, serves both directions. In read state
  /// it holds the last chunk fetched from the server, and in write state it points at large_buf.
  /// Seeking and Position are not supported.
  /// </summary>
  public abstract class IRISStream : System.IO.Stream, IIRISObject, IDisposable
  {
    /// <summary>
    /// Read chunk size requested from the server, and the capacity of the write buffer.
    /// </summary>
    private const int buf_cap = 32000;

    internal IRISStreamImpl stream;

    /// <summary>
    /// Write buffer, allocated on the first write and kept for reuse; buf refers to it only while
    /// writing.
    /// </summary>
    byte[] large_buf;
    byte[] buf;
    /// <summary>
    /// In read state this is the index of the next unread byte in buf; in write state it is the
    /// count of bytes filled but not yet sent.
    /// </summary>
    int buf_pos;
    /// <summary>
    /// Null before any read or write, true after a read, false after a write. It decides whether
    /// buf holds incoming or outgoing data.
    /// </summary>
    bool? read_state;
    public override bool CanRead
    {
      get { return true; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanWrite
    {
      get { return true; }
    }

    // returns the number of bytes read from the buffer
    private int ReadFromBuffer(byte[] buffer, ref int offset, ref int count)
    {
      // An empty or used-up chunk is dropped, so the next Read fetches a new one.
      if (buf == null || buf_pos >= buf.Length)
      {
        this.buf = null;
        this.buf_pos = 0;
        return 0;
      }
      // Copies as much as both sides allow and advances the caller's offset and count by
      // reference. For example, with a 10-byte chunk at position 7 and count 5, it copies 3 bytes,
      // leaves count at 2, and then drops the drained chunk.
      int to_read = Math.Min(count, buf.Length - buf_pos);
      if (to_read > 0)
      {
        Array.Copy(buf, buf_pos, buffer, offset, to_read);
        count -= to_read;
        offset += to_read;
        buf_pos += to_read;
      }
      if (buf_pos >= buf.Length)
      {
        this.buf = null;
        this.buf_pos = 0;
      }
      return to_read;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      // The first operation simply enters read state. After writes, pending bytes are sent first
      // and the write buffer is released from buf, so reads never see unsent data.
      if (this.read_state == null)
      {
        this.read_state = true;
      }
      else if (this.read_state == false)
      {
        this.WriteBuffer();
        this.buf = null;
        this.buf_pos = 0;
        this.read_state = true;
      }
      // Bytes left over from the previous chunk are served before any new server call.
      int totalRead = ReadFromBuffer(buffer, ref offset, ref count);
      while (count > 0)
      {
        // The chunk becomes the current buffer; bytes the caller has no room for stay in it for
        // the next Read.
        this.buf = this.stream.Read(IRISStream.buf_cap);
        if (this.buf == null)
          break;
        int bytes_read = ReadFromBuffer(buffer, ref offset, ref count);
        totalRead += bytes_read;
        // A chunk that fills less than a full chunk size is taken as the end of data. When the
        // caller's count runs out first, the loop condition ends the read instead.
        if (bytes_read < IRISStream.buf_cap)
          break;
      }
      return totalRead;
    }

    public override int ReadByte()
    {
      // Serves a byte straight from the current read chunk. Otherwise Stream.ReadByte goes through
      // Read with a one-byte array and returns -1 when nothing is read.
      if (this.read_state == true && this.buf != null && this.buf_pos < this.buf.Length)
      {
        byte res = this.buf[this.buf_pos];
        this.buf_pos += 1;
        return res;
      }
      return base.ReadByte();
    }

    private void WriteToBuffer(byte[] buffer, ref int offset, ref int count)
    {
      if (this.large_buf == null)
        this.large_buf = new byte[buf_cap];

      // If buf still holds a read chunk or nothing, it is switched to the write buffer with its
      // fill count reset.
      if (this.buf != this.large_buf)
      {
        this.buf = this.large_buf;
        this.buf_pos = 0;
      }

      // Copies only what fits. The caller sends the full buffer and repeats while count stays
      // above zero.
      int to_write = Math.Min(count, this.buf.Length - buf_pos);
      Array.Copy(buffer, offset, this.buf, this.buf_pos, to_write);
      this.buf_pos += to_write;
      offset += to_write;
      count -= to_write;
    }

    private void WriteBuffer()
    {
      // Nothing is sent when nothing is pending, so repeated Flush calls cost no server round
      // trip.
      if (this.buf == null || this.buf_pos == 0)
        return;

      // A full buffer is sent as it is; a partial one is trimmed so only filled bytes reach the
      // server. The fill count resets, but buf stays on large_buf.
      if (this.buf_pos == this.buf.Length)
      {
        this.stream.Write(this.buf);
      }
      else
      {
        byte[] buf = new byte[this.buf_pos];
        Array.Copy(this.buf, 0, buf, 0, this.buf_pos);
        this.stream.Write(buf);
      }
      this.buf_pos = 0;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      // Writing is refused while a read chunk is only partly consumed, because switching would
      // discard its unread bytes. A fully drained chunk or a fresh stream is allowed.
      if (this.read_state == true && this.buf != null && this.buf_pos > 0 && this.buf_pos < this.buf.Length)
        throw new InvalidOperationException("the stream is in a read state with a partially used buffer");

      this.read_state = false;
      // For example, writing 70000 bytes into an empty buffer fills and sends 32000 twice, then
      // leaves 6000 buffered. Those bytes reach the server only on a later flush, rewind, read,
      // save or close.
      while (count > 0)
      {
        WriteToBuffer(buffer, ref offset, ref count);
        if (count > 0)
          WriteBuffer();
      }
    }

    public override void WriteByte(byte value)
    {
      // Stores into the write buffer while it has room. A full buffer, or a stream not yet
      // writing, falls back to Stream.WriteByte, which calls Write with a one-byte array and so
      // flushes the full buffer first.
      if (this.read_state == false && this.buf != null && this.buf == this.large_buf)
      {
        if (this.buf_pos < this.buf.Length)
        {
          this.buf[this.buf_pos] = value;
          this.buf_pos += 1;
          return;
        }
      }
      base.WriteByte(value);
    }

    public override long Length
    {
      // Adds the bytes still waiting in the write buffer to the server's size. In read state,
      // buf_pos counts consumed bytes, so it is not added.
      get { return this.stream.Size() + (this.read_state == false ? this.buf_pos : 0); }
    }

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

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void Flush()
    {
      // Only write state can hold unsent bytes; in read state buf is a server chunk that must not
      // be written back.
      if (this.read_state == null || this.read_state == true)
        return;

      this.WriteBuffer();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public long Oref
    {
      get { return this.stream.Oref; }
    }

    public string ClassName
    {
      get { return this.stream.ClassName; }
    }

    public ADO.IRISObject NativeObject
    {
      get => this.stream.NativeObject;
      set => this.stream.NativeObject = value;
    }

    /// <summary>
    /// Defaults for subclasses that are not generated classes: an empty server class name and no
    /// runtime class definition.
    /// </summary>
    public virtual string ClassServerName()
    {
      return "";
    }

    public virtual MetaInfo.GenRuntimeClassDef GetRuntimeMetaInfoWrapper()
    {
      return null;
    }

    public BindingsConnection Connection => this.stream.Connection;

    public void Init(BindingsConnection conn, long oref, string clsName)
    {
      this.stream.Init(conn, oref, clsName);
    }

    public void Init(BindingsConnection conn, long oref, string clsName, ADO.IRISObject nativeObject)
    {
      this.stream.Init(conn, oref, clsName, nativeObject);
    }

    /// <summary>
    /// Hides the Stream disposal path and only disposes the wrapped server object, so buffered
    /// write bytes are not flushed here.
    /// </summary>
    public new void Dispose()
    {
      this.stream.Dispose();
    }

    public void Close(bool useCache)
    {
      this.stream.Close(useCache);
    }

    public override void Close()
    {
      // Buffered write bytes are sent before the proxy is closed.
      if (this.IsConnected)
        this.Flush();
      Close(true);
    }

    public void DropConnection()
    {
      this.stream.DropConnection();
    }

    public void AddRef()
    {

      // Reference counting is kept by IRISObject's static helpers keyed on this wrapper, not on
      // the wrapped implementation.
      IRISObject.AddRef(this);
    }

    public bool IsConnected => this.stream.IsConnected;

    public int RefCount => IRISObject.GetRefCount(this);

    public void AddPropertyOwner(IIRISObject owner, String propName)
    {
      this.stream.AddPropertyOwner(owner, propName);
    }

    public void RemovePropertyOwner(IIRISObject owner, String propName)
    {
      this.stream.RemovePropertyOwner(owner, propName);
    }

    public void RemovePropertyOwner(IIRISObject owner)
    {
      this.stream.RemovePropertyOwner(owner);
    }

    public List<IIRISObject> GetPropertyOwners()
    {
      return this.stream.GetPropertyOwners();
    }

    public bool IsModified
    {
      get => this.stream.IsModified;
      set => this.stream.IsModified = value;
    }

    public bool IsDescendantModified
    {
      get => this.stream.IsDescendantModified;
      set => this.stream.IsDescendantModified = value;
    }

    public void MarkPropertyOwnersDescendantModified()
    {
      this.stream.MarkPropertyOwnersDescendantModified();
    }

    public bool IsClassGenerated => this.IsClassGeneratedImpl();

    public virtual bool IsClassGeneratedImpl()
    {
      return false;
    }

    public Encoding ServerEncoding => this.stream.ServerEncoding;

    public byte[] Oid()
    {
      return this.stream.Oid();
    }

    public IRISStatus Save()
    {
      // Pending write bytes must reach the server before SaveStream; otherwise the saved stream
      // would lack them.
      this.Flush();
      return this.stream.Save();
    }

    public IRISStatus Clear()
    {
      // The server empties the stream, so local state goes too: a read chunk is dropped, and in
      // write state the fill count is reset, which discards unsent bytes. read_state itself is
      // left unchanged.
      if (this.read_state != null)
      {
        if (this.read_state == true)
        {
          this.buf = null;
        }
        this.buf_pos = 0;
      }
      return this.stream.Clear();
    }

    public IRISStatus Rewind()
    {
      if (this.read_state != null)
      {
        // After a read the cached chunk belongs to the old position and is dropped. After a write,
        // pending bytes are sent first so they land before the position moves.
        if (this.read_state == true)
        {
          this.buf = null;
          this.buf_pos = 0;
        }
        else
        {
          this.WriteBuffer();
        }
      }
      return this.stream.Rewind();
    }

    public IRISStatus MoveToEnd()
    {
      // Handles local buffers the same way as Rewind before moving the server position to the end.
      if (this.read_state != null)
      {
        if (this.read_state == true)
        {
          this.buf = null;
          this.buf_pos = 0;
          return this.stream.MoveToEnd();
        }
        else
        {
          this.WriteBuffer();
          return this.stream.MoveToEnd();
        }
      }
      else
      {
        return this.stream.MoveToEnd();
      }
    }
  }

  /// <summary>
  /// The parameterless constructor only creates the implementation; the connection constructor also
  /// creates a new server object and binds it to this wrapper.
  /// </summary>
  public class IRISCharacterStream : IRISStream
  {
    public IRISCharacterStream()
    {
      this.stream = new IRISCharacterStreamImpl();
    }

    public IRISCharacterStream(BindingsConnection conn) : this()
    {
      lock (conn)
      {
        // The lock keeps other threads from using the connection while the server object is
        // created and bound.
        conn.CreateNew(IRISCharacterStream.LibServerClassName, this);
      }
    }

    /// <summary>
    /// Mutable static fields; the connection constructor reads LibServerClassName at the moment it
    /// runs.
    /// </summary>
    public static string LibServerClassName = "%Library.GlobalCharacterStream";
    public static string StreamServerClassName = "%Stream.GlobalCharacter";
  }

  public class IRISBinaryStream : IRISStream
  {
    public IRISBinaryStream()
    {
      this.stream = new IRISBinaryStreamImpl();
    }

    public IRISBinaryStream(BindingsConnection conn) : this()
    {
      lock (conn)
      {
        conn.CreateNew(IRISBinaryStream.LibServerClassName, this);
      }
    }

    public static string LibServerClassName = "%Library.GlobalBinaryStream";
    public static string StreamServerClassName = "%Stream.GlobalBinary";
  }

  public class IRISFileCharacterStream : IRISCharacterStream
  {
    public IRISFileCharacterStream() { }

    /// <summary>
    /// The implicit base constructor call creates the character implementation first; this
    /// constructor then creates a file-backed server object instead of the global one.
    /// </summary>
    public IRISFileCharacterStream(BindingsConnection conn)
    {
      lock (conn)
      {
        conn.CreateNew(IRISFileCharacterStream.ServerClassName, this);
      }
    }

    /// <summary>
    /// The file calls go straight to the server without touching the read or write buffer, so
    /// pending write bytes stay buffered.
    /// </summary>
    public string Filename()
    {
      return this.stream.Filename();
    }

    public IRISStatus SetFilename(string filename)
    {
      return this.stream.SetFilename(filename);
    }

    public DateTime? LastModified()
    {
      return this.stream.LastModified();
    }

    public IRISStatus LinkToFile(string filename)
    {
      return this.stream.LinkToFile(filename);
    }

    public static string ServerClassName = "%Library.FileCharacterStream";
  }

  public class IRISFileBinaryStream : IRISBinaryStream
  {
    public IRISFileBinaryStream() { }

    /// <summary>
    /// As with the character file stream, the implicit base call supplies the binary implementation
    /// before the file-backed server object is created.
    /// </summary>
    public IRISFileBinaryStream(BindingsConnection conn)
    {
      lock (conn)
      {
        conn.CreateNew(IRISFileBinaryStream.ServerClassName, this);
      }
    }

    public string Filename()
    {
      return this.stream.Filename();
    }

    public IRISStatus SetFilename(string filename)
    {
      return this.stream.SetFilename(filename);
    }

    public DateTime? LastModified()
    {
      return this.stream.LastModified();
    }

    public IRISStatus LinkToFile(string filename)
    {
      return this.stream.LinkToFile(filename);
    }

    public static string ServerClassName = "%Library.FileBinaryStream";
  }

  internal class IRISUserMethodExceptionInfo
  {
    public string ClassName;
    public string Name;
    public long? Code;
    public string Location;
    public string displayString;
    public byte[] data;

    /// <summary>
    /// Count is the number of message elements available. The five fixed fields are read first, and
    /// the display string is read only if a sixth element exists; otherwise it is built from name,
    /// code and location. Any remaining elements are skipped so the reader ends past this record.
    /// For example, with count 8 it reads 5 fields, reads the display string, then skips 2.
    /// </summary>
    internal IRISUserMethodExceptionInfo(ObjBind.IO.MsgReader reader, int count)
    {
      reader.GetNext(out this.ClassName);
      reader.GetNext(out this.Name);
      reader.GetNext(out this.Code);
      reader.GetNext(out this.Location);
      reader.GetNextRawData(out this.data);
      count -= 5;
      if (count > 0)
      {
        reader.GetNext(out this.displayString);
        --count;
      }
      else
        this.displayString = this.Name + " " + this.Code.ToString() + " " + this.Location;

      for (int i = 0; i < count; ++i)
        reader.SkipNext();
    }
  }

  public class IRISUserMethodException : IRISObjException
  {
    private byte[] data;
    private BindingsConnection conn;

    public string ClassName;
    public string Name;
    public long? Code;
    public string Location;

    /// <summary>
    /// The raw data is decoded only when read, through the connection that raised the exception, as
    /// binary or as string.
    /// </summary>
    public byte[] Info => ObjBind.IO.MsgStreamElem.GetBinaryValue(this.conn, this.data);

    public string InfoString => ObjBind.IO.MsgStreamElem.GetStringValue(this.conn, this.data);


    /// <summary>
    /// The display string becomes the exception message, so it is built or read before this
    /// constructor runs.
    /// </summary>
    internal IRISUserMethodException(BindingsConnection connArg, IRISUserMethodExceptionInfo info) : base(info.displayString)
    {
      conn = connArg;
      data = info.data;
      ClassName = info.ClassName;
      Name = info.Name;
      Code = info.Code;
      Location = info.Location;
      data = info.data;
    }
  }

  public class IRISStatusException : IRISUserErrorException
  {
    public long Code;
    /// <summary>
    /// Copies the status code so callers can test it without holding the status.
    /// </summary>
    public IRISStatusException(IRISStatus status) : base(status.Message)
    {
      this.Code = status.Code;
    }
  }

  public class IRISInternalException : IRISObjException
  {
    public IRISInternalException(string message) : base(message) { }
  }

  public class IRISMetaInfoException : IRISInternalException
  {
    public IRISMetaInfoException(string message) : base(message) { }
  }

  public class IRISDisconnectedObjectException : IRISUserErrorException
  {
    public IRISDisconnectedObjectException(string message) : base(message) { }
    public IRISDisconnectedObjectException() : this("") { }
  }

  public class IRISInvalidCollectionElementtException : IRISUserErrorException
  {
    public IRISInvalidCollectionElementtException(string message) : base(message) { }
    public IRISInvalidCollectionElementtException() : this("") { }
  }

  public class IRISInvalidCollectionKeyException : IRISUserErrorException
  {
    public IRISInvalidCollectionKeyException(string message) : base(message) { }
    public IRISInvalidCollectionKeyException() : this("") { }
  }

  public class IRISInvalidProxyException : IRISUserErrorException
  {
    public IRISInvalidProxyException(string message) : base(message) { }
  }

  public
  class SrvError
  {
    long code;
    string msg;
    byte[] data;

    public void Clear()
    {
      this.code = 0;
      this.msg = null;
      this.data = null;
    }

    /// <summary>
    /// Reads a code first. A null or zero code means no error, and then no message or data follows
    /// in the reply. The earlier Clear ensures fields from a previous error never survive.
    /// </summary>
    internal void GetNext(ObjBind.IO.MsgReader reader)
    {
      Clear();
      bool hasNull;
      reader.GetNext(out this.code, out hasNull);
      if (hasNull || this.code == 0)
        return;
      reader.GetNext(out this.msg);
      reader.GetNext(out this.data);
    }

    public long Code => code;

    /// <summary>
    /// Returns an empty string instead of null when no message was read, for example after a zero
    /// code.
    /// </summary>
    public string Message
    {
      get
      {
        if (this.msg != null)
          return this.msg;
        return "";
      }
    }

    internal byte[] Data => this.data;
  }
}
