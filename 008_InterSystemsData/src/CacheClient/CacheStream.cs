/*
 * Reads one stream column value for a command, either from data already embedded in the value the
 * server returned or through round trips that ask the server for the stream's size and bytes. The
 * constructor picks the path: inline data fills byteStream or stringStream and fixes Size;
 * otherwise it builds message objects, and GetSize and fetchStream talk to the server under the
 * connection's message lock. GetBytes, GetString and bytesToUnicodeString keep the fetched result
 * and fetch again only when more is asked for than is held, and a null reply latches IsNull so
 * later calls return null.
 */
using System;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.IO;

using InterSystems.Data.CacheClient.Common;

namespace InterSystems.Data.CacheClient {
  /// <summary>
  /// This class is used to fetch a stream from a property.
  /// It keeps track of the number of bytes fetched.
  /// </summary>
  internal class CacheStream {
    internal CacheADOConnection connection;
    private byte[] streamOID;
    private CacheCommand stmt;
    private InStream inStreamMessage;
    private OutStream outStreamMessage;
    /// <summary>
    /// totalLength keeps the first nonzero value given to AvailableLength; consumed is the value
    /// fetchStream returns.
    /// </summary>
    internal int availableLength, totalLength, consumed;
    internal int requestedStreamLength;
    private int size;
    private byte[] byteStream = null;
    private string stringStream = null;
    /// <summary>
    /// Set once the server answers with code 403; after that both getters return null without a
    /// round trip.
    /// </summary>
    private bool IsNull = false;
    /// <summary>
    /// While true, reading Size asks the server; setting Size or running GetSize clears it, so the
    /// query happens at most once.
    /// </summary>
    private bool fetchsize = true;
    /// <summary>
    /// Equal to int.MaxValue, the cap on each read request length.
    /// </summary>
    static internal int maxStreamSize = 2147483647;
    private static Encoding utfLocale = Encoding.UTF8;
    private static Encoding unicodeLocale = Encoding.Unicode;

    internal CacheStream(CacheADOConnection conn, byte[] oid, CacheCommand statement, int sqlType) {
      this.connection = conn;
      try {
        bool isStream = false;
        if(connection.ConnectionParams.streamPrefetchSize > 0) {
          ListItem outitem = new ListItem();
          CacheListUtil.GetListLenTypeNextoffset(oid, 0, outitem);
          // A one-byte list item of type 1 holding zero marks the value as carrying the stream
          // data itself after that item, so no server object has to be opened.
          if(outitem.dataLength == 1 && outitem.type == 1 && oid[outitem.dataOffset] == 0) {
            isStream = true;
            // sqlType -1 selects character data, decoded with the server locale; any other type
            // keeps the raw bytes.
            if(sqlType == -1) {
              stringStream = CacheListUtil.GetString(oid, outitem.nextOffset, outitem, connection.ConnectionInfo.serverLocale);
              if(stringStream == null) {
                AvailableLength = 0;
              } else 
                AvailableLength = stringStream.Length;
            }
            else {
              byteStream = CacheListUtil.GetByteArray(oid, outitem.nextOffset, outitem);
              if(byteStream == null) {
                AvailableLength = 0;
              } else 
                AvailableLength = byteStream.Length;
            }
            Size = AvailableLength;
            // Nulling the OID records that there is nothing to open on the server, and the message
            // objects below are then not created.
            oid = null;  //No server side object
          }
        }
        if(!isStream) {
          outStreamMessage = new OutStream(connection);
          inStreamMessage = new InStream(connection, this);
        }
      } catch(IOException e) {
        // The connection is closed, and the IOException is reported as a communication link
        // failure with SQLSTATE 08S01, with the original kept as the inner exception.
        connection.Close(false);
        throw new CacheException(new CacheError("[CacheProvider] Communication link failure: " +
          e.Message, "08S01", 461),
          connection, e);
      }
      this.streamOID = oid;
      this.stmt = statement;
    }

    private int fetchStream(out byte[] b, int len, ref bool newRow) {
      // Bytes already held in the raw reply buffer are taken off the requested length; for
      // example, a request of 100 with 40 held asks for 60.
      len -= inStreamMessage.RawBytesPtr;
      if(len > maxStreamSize)
        len = maxStreamSize;
      requestedStreamLength = len;
      int ret;
      // Holding the connection's message counter lock keeps this request and its reply header
      // together when other commands share the connection.
      lock(connection.messageCount) {
        outStreamMessage.wire.writeHeader(stmt.serverCursorNumber, CacheADOConnection.READ_STREAM_ODBC);
        outStreamMessage.wire.SetParameter(streamOID);
        outStreamMessage.wire.SetValue(len);
        // Servers with protocol above 48 expect a flag saying whether this read starts a new row;
        // it is sent as 1 only once, then newRow is cleared for the caller.
        if(connection.ConnectionInfo.protocolVersion > 48) {
          if(newRow) {
            outStreamMessage.wire.SetValue(1);
            newRow = false;
          }
          else
            outStreamMessage.wire.SetValue(0);
        }
        outStreamMessage.send(connection.messageCount.Count);
        // A 403 reply is taken as a null value: the buffer is null, IsNull is set and the method
        // returns -1.
        ret = this.inStreamMessage.readHeader(this.stmt, 1, 403);
        if(ret == 403) {
          b = null;
          IsNull = true;
          return -1;
        }
      }
      // A reply of a single zero byte is the empty-stream marker, so the size and consumed both
      // drop to zero.
      if(this.inStreamMessage.RawBytes.Length == 1 && this.inStreamMessage.RawBytes[0] == 0) {
        this.Size = 0;
        this.consumed = 0;
      }
      b = this.inStreamMessage.RawBytes;
      return consumed;
    }

    private int GetSize() {     
      MessageCount messagecount;
      try {
      lock(messagecount = this.connection.messageCount) {
        outStreamMessage.wire.writeHeader(stmt.serverCursorNumber, CacheADOConnection.OPEN_STREAM);
        outStreamMessage.wire.SetValue(this.streamOID);
        outStreamMessage.send(connection.messageCount.Count);
        fetchsize = false;
        // A 403 reply yields a size of -1.
        if(this.inStreamMessage.readHeader(this.stmt, 0, 403) == 403) {
          size = -1;
          return size;
        }
        this.inStreamMessage.wire.next();
        // Size and available length both come from the reply's next integer; totalLength is not
        // updated because the field is set directly, not through AvailableLength.
        this.availableLength = this.size = this.inStreamMessage.wire.GetInt();
        return size;
       }
      } catch(Exception e) {
        // A CacheException passes through unchanged; any other failure is wrapped with its message
        // added.
        if(e is CacheException) throw;
        throw new CacheException(new CacheError("Error reading stream data: " + e.Message), connection, e);
      }
    }

    /// <summary>
    /// Returns a byte array for this stream or a portion of this stream.
    /// </summary>
    /// <param name="length">Total stream length.</param>
    /// <param name="newRow">True if a new row</param>
    /// <returns>Byte array for this stream or a portion of this stream or null if no more data to read.</returns>
    protected internal byte[] GetBytes(int length, ref bool newRow) {
      lock(this) {
        try {
          if(IsNull) {
            return null;
          }
          // Fetches only when nothing is held or the held bytes are shorter than both the
          // requested length and totalLength; with 10 bytes held, totalLength 10 and length 20,
          // the test 10 < 10 fails and the cached array is returned.
          if(byteStream == null || (byteStream.Length < length && byteStream.Length < totalLength)) { 
            Read(out byteStream, length, ref newRow);
          }
          // A single zero byte is the empty marker and is returned as a zero-length array.
          if(byteStream != null  && byteStream.Length == 1 && byteStream[0] == 0)
            return new byte[0];
          return byteStream;
        } catch(Exception e) {
          if(e is CacheException) throw;
          throw new CacheException(
            new CacheError("Error reading stream data", "S1000"), null, e);
        }
      }
    }

    /// <summary>
    /// Returns a string for this stream or a portion of this stream.
    /// </summary>
    /// <param name="length">Total allocated stream length.</param>
    /// <param name="newRow">True if a new row processed.</param>
    /// <returns>String for this stream or a portion of this stream.</returns>
    protected internal string GetString(int length, ref bool newRow) {
      lock(this) {
        try {
          if(IsNull) {
            return null;
          }
          // Uses the same refetch rule as GetBytes, counted in characters.
          if(stringStream == null || (stringStream.Length < length && stringStream.Length < totalLength)) { 
            Read(out stringStream, length, ref newRow);
          }
          return stringStream;
        } catch(Exception e) {
          if(e is CacheException) throw;
          throw new CacheException(new CacheError("Error reading character stream data", "S1000"), null, e);
        }
      }
    }
    private int Read(out byte[] b, int byteLen, ref bool newRow) {
      // A zero length returns an empty array without a server round trip.
      if(byteLen == 0) {
        b = new byte[0];
        return 0;
      }
      try {
        return fetchStream(out b, byteLen, ref newRow);
      } catch(Exception e) {
        if(e is CacheException) throw;
        // Other failures become IOException here, and GetBytes then wraps them in a CacheException
        // with SQLSTATE S1000.
        throw new System.IO.IOException("Unable to read binary stream data: " + e.Message);
      }
    }
    private int Read(out string s, int charLen, ref bool newRow) {
      if(charLen == 0) {
        s = string.Empty;
        return 0;
      }
      try {
        byte[] b;
        // A zero return from fetchStream gives an empty string; a null reply returns -1, so it
        // goes on to the null check below.
        if (fetchStream(out b, charLen, ref newRow) == 0 ) {
          s = string.Empty;
          return 0;
        }
        if(b == null) {
          IsNull = true;
          s = null;
          return 0;
        } else {
          // Fetched character data is decoded as UTF-8, while inline data used the server locale;
          // the return value is the character count.
          s = utfLocale.GetString(b, 0, b.Length);
          return s.Length;
        }
      } catch(Exception e) {
        if(e is CacheException) throw;
        throw new System.IO.IOException("Unable to read character stream data");
      }
    }

    internal protected int AvailableLength {
      get { return availableLength;}
      set {
        availableLength = value;
        // Only the first nonzero value becomes totalLength; setting 0, then 5, then 3 leaves it at
        // 5.
        if(totalLength == 0 && value != 0)
          totalLength = value;
      }
    }

    internal protected int Size { 
      get {
        // The first read without a preset size costs a server round trip through GetSize.
        if(fetchsize) {
          return GetSize();
        } else 
          return size;
      }
      set {
        size = value;
        fetchsize = false;
      }
    }

    /// <summary>
    /// Read of bytes into a string transforming using unicodeLocale.
    /// </summary>
    /// <param name="length">Total length of message to read.</param>
    /// <param name="newRow">True if beginning of new row.</param>
    /// <returns>String decoded from the bytes read.</returns>
    protected internal string bytesToUnicodeString(int length, ref bool newRow) {
      try {
        byte[] b = GetBytes(length, ref newRow);
        // The bytes are decoded as UTF-16 little-endian, and a null stream stays null.
        return b == null ? null : unicodeLocale.GetString(b);
      } catch(Exception e) {
        if(e is CacheException) throw;
        throw new CacheException(new CacheError("Error read stream data " + e.Message, "S1000"), null, e);
      }
    }
  }
}
