using System;
using System.IO;
using System.Text;

namespace InterSystems.Data.CacheClient
{
	/*
	 * This class represents binary and character stream (memo) data fields
	 *
	 */
	class CacheStream  
	{
		internal static int maxStreamSize = Int32.MaxValue;

		// the final bit of character data is returned in the default locale
		private static Encoding utfLocale = Encoding.UTF8;

		// used for decoding the unicode data when unicode mode is used
		private static Encoding unicodeLocale = Encoding.Unicode;

		// the connection object associated with the stream
		internal CacheADOConnection connection;

		// One or more memo fields may have the same actual OID in a row, while having a separate
		// allocated CacheStream object per field.  Thus stream data cannot actually be read or stored
		// Here.  The only thing we store here is a stream OID so the stream can be requested from
		// from Cache when needed.  GetString() and GetBytes actually do the reading/requesting
		// are executed immediately when the first row in the resultset has been assembled. In that case,
		// the stream has been requested from the server and stored in the datareader, not here.
		private byte[] streamOID; 

		// The command object associated with the stream
		private CacheCommand stmt; 

		// The stream object representing the network stream from which the stream will be read
		private InStream inStreamMessage; 

		// The stream object representing the network stream to which the request will be written
		private OutStream outStreamMessage; 

		// the amount of data that is currently available for reading
		// This amount can dynamically change between reads
		internal int availableLength;

		// the total length of the entire stream.
		// This amount can dynamically change between reads
		internal int totalLength;

		// the amount of the stream that has been consumed up to this point
		internal int consumed;

		// the requested length of data to be read from the stream
		internal int requestedStreamLength;

		// size is the size of the entire stream
		private int size;
		private bool fetchsize = true;

		// the byte data pulled from the current "chunk" of read stream
		private byte[] byteStream;

		// the character data pulled from the current "chunk" of read stream
		private string stringStream;

		// whether or not the stream is null
		private bool IsNull = false;

		/*
		 * if there is a large string with no utf control characters, it is sent directly as type 1 (LIST) instead of 
		 * type 8 (UNICODE). InStream.SetString cannot handle such a case, so it creates a CacheStream and returns an array of length not LIST_HEADER_SIZE.
		 * In such case the Encoding and the string length are set and GetString method is called.
		 */
		internal CacheStream(CacheADOConnection conn, byte[] oid, CacheCommand statement, int sqlType)
		{
			connection = conn;
			try
			{
				bool gotAvail=false;
				if(connection.ConnectionParams.streamPrefetchSize > 0){
					ListItem li=new ListItem();
					CacheListUtil.GetListLenTypeNextoffset(oid,0, li);
					// An oid with a one-byte list item whose value is 0 carries the prefetched
					// data inline, so no server round trip or network streams are needed.
					if(li.dataLength==1 && li.type==1 && oid[li.dataOffset]==0){
						gotAvail=true;
						// sqlType -1 marks character data; any other type is read as bytes.
						if(sqlType == -1)
						{
							stringStream=CacheListUtil.GetString(oid,li.nextOffset,li,connection.ConnectionInfo.serverLocale);
							if(stringStream==null)
								AvailableLength=0;
							else
								AvailableLength=stringStream.Length;
						}else{
							byteStream=CacheListUtil.GetByteArray(oid, li.nextOffset,li);
							if(byteStream==null)
								AvailableLength=0;
							else
								AvailableLength=byteStream.Length;
						}
						Size=AvailableLength;
						// With the data already held, the oid is cleared and streamOID stays null.
						oid=null;
					}
				}

				if(!gotAvail){
					outStreamMessage = new OutStream(connection);
					inStreamMessage = new InStream(connection, this);
				}
			}
			catch(IOException e)
			{
				// An IO failure drops the connection, because the wire state is unknown after
				// that; the error is reported as SQLSTATE 08S01.
				connection.Close(false);
				throw new CacheException(new CacheError("[CacheProvider] Communication link failure: " + e.Message,
					"08S01", 461), connection, e);
			}

			streamOID = oid;
			this.stmt = statement;
		}

		/*
		 * Requests a chunk of stream data from Cache, then reads it from the network.  The user can then
		 * extract the data into characters or binary.
		 *
		 *	b - the data read is returned here
		 *	len - the desired amount of data to request (note: if the remaining
		 *     data is shorten then the amount of data requested is automatically
		 *	 	 shortened)
		 * 
		 * Returns: the amount actually read
		 * Returns: -1 if the stream data could not be read
		 */
		private int fetchStream(out byte[] b, int len, ref bool newRow)
		{
			// Bytes already buffered in the input message are taken off the request. For example,
			// 100 requested with 30 buffered asks the server for 70.
			len -= inStreamMessage.RawBytesPtr;

			// If the size is greater than the defined set (2 gigabytes),
			// then the size has to be reduced to the set limit
			if(len > maxStreamSize)
				len = maxStreamSize;

			// Set requested length at the top level instead so it will increment 
			// as it loops if there is more than MAX_STREAM_DATA_SIZE to be read
			requestedStreamLength = len;

			// Write and read happen under the connection's message lock so another command cannot
			// interleave on the same wire.
			lock(connection.messageCount)
			{
				outStreamMessage.wire.writeHeader(stmt.serverCursorNumber, CacheADOConnection.READ_STREAM_ODBC);
				outStreamMessage.wire.SetParameter(streamOID); 
				outStreamMessage.wire.SetValue(len);
				// Protocols above 48 expect an extra flag. It is 1 only on the first fetch of a
				// new row, and after that the caller's flag is cleared.
				if (connection.ConnectionInfo.protocolVersion > 48)
				{
					if (newRow)
					{
						outStreamMessage.wire.SetValue(1); // to request inserting the key into the key-less prefetch
						newRow = false;
					}
					else
						outStreamMessage.wire.SetValue(0);
				} // end if protocolVersion >48
                
				outStreamMessage.send(connection.messageCount.Count); // send the request
                			
           		// read in the result from the network into a byte array packet				
				int rcvd = inStreamMessage.readHeader(stmt, 1, 403);

				// check for exception
				if (rcvd == 403)
				{
					b = null;	// can't read the data, error
					IsNull = true;
					return -1;
				}
			}

			// quick return for an empty array
			if (inStreamMessage.RawBytes.Length == 1
					 && inStreamMessage.RawBytes[0] == 0)
			{
				Size = 0;	// empty stream
				consumed = 0;	// mark this as consumed
			}
				
			b = inStreamMessage.RawBytes;
			// This returns the consumed count, not the number of bytes read, and Read(string)
			// treats 0 as an empty result.
			return consumed;
		}

		/*
		 * Fetches the total size of this stream form the server
		 *
		 * Returns -1 if an error occurs
		 */
		private int GetSize()
		{
			try
			{
				lock(connection.messageCount)
				{
				outStreamMessage.wire.writeHeader(stmt.serverCursorNumber, CacheADOConnection.OPEN_STREAM);
				outStreamMessage.wire.SetValue(streamOID);
				// send the request
				outStreamMessage.send(connection.messageCount.Count);

				// Cleared before the reply is read, so a failed size request is not retried by the
				// Size getter and Size stays -1.
				fetchsize = false;

				// read in the result from the network into a byte array packet				
				if (inStreamMessage.readHeader(stmt, 0, 403) == 403)
				{
					size = -1;
					return size;
				}

				// size comes back as 32 bits.
				inStreamMessage.wire.next();

				availableLength = size = inStreamMessage.wire.GetInt();
				return size;
				}//	lock(connection.messageCount)				
			}
			catch (Exception e)
			{
				if (e is CacheException)
					throw;
				else
					throw new CacheException(
						new CacheError ("Error reading stream data: " + e.Message),
						connection,	e);
			}
		}

		/*
		 * reads in stream data as bytes
		 */
		protected internal byte[] GetBytes(int length, ref bool newRow)
		{
			try 
			{
				lock(this)
				{
				if (IsNull)
					return null;
				// A new fetch happens only when nothing is buffered, or when the buffer is shorter
				// than both the request and the known total.
				if (byteStream == null
					|| (byteStream.Length < length
					&& byteStream.Length < totalLength))
				{
					Read(out byteStream, length, ref newRow);
				}

				// again the 0x0 case
				if (byteStream != null && byteStream.Length == 1 && byteStream[0] == 0)
					return new byte[0];

				return byteStream;
				}
			}
			catch (Exception e)
			{
				if (e is CacheException)
					throw;
				else
					throw new CacheException(
						new CacheError ("Error reading stream data", "S1000"),null,
						 e);
			}
		}

		/* Reads data from a stream as characters
		 *
		 * Params:	length: the amount of data to read (in chars)
		 *
		 * Returns:	the desired amount of character data from the stream, or the
		 *				remainder of data that was unread in the stream
		 */
		protected internal string GetString(int length, ref bool newRow)
		{
			try
			{
				lock(this)
				{
				if (IsNull)
					return null;
				if (stringStream == null ||
					(stringStream.Length < length
					&& stringStream.Length < totalLength))
				{
					Read(out stringStream, length, ref newRow);
				}
				return stringStream;
				}
			}
			catch (Exception e)
			{
				if (e is CacheException)
					throw;
				else
					throw new CacheException(
						new CacheError ( "Error reading character stream data", "S1000"),null,
						e);
			}
		}

		/*
		 * length: the maximum amount to be read
		 * 
		 * Returns: the number of bytes (possibly 0) read.  -1 upon reaching
		 * EOF.
		 */
		private int Read(out byte[] b, int byteLen, ref bool newRow)
		{
			// catch the case where the user asks for 0 from the stream
			if (byteLen == 0)
			{
				b = new byte[0];
				return 0;
			}

			try 
			{
				return fetchStream(out b, byteLen, ref newRow);
				
			} 
			catch (Exception e) 
			{
				if (e is CacheException)
					throw;
				else
					throw new IOException("Unable to read binary stream data: " + e.Message);
			}
		}

		/*
		 * charLen : the max amount of stream data to read as Unicode.
		 * Note that the desired character amount does not correspond directly
		 * to the number of bytes requested from the server becuase UTF-8
		 * data may contain surrogates.
		 *
		 */
		private int Read(out string s, int charLen, ref bool newRow)
		{

			if (charLen == 0)
			{
				s = String.Empty;
				return 0;
			}

			try
			{
				byte[] raw;
				// Decode bytes as UTF-8.  If there are surrogates in the stream, this
				// will be longer than the number of chars requested
				if (fetchStream(out raw, charLen, ref newRow) == 0)
				{
					s = String.Empty;
					return 0;
				}
				else if (raw == null)
				{
					IsNull = true;
					s = null;
					return 0;
				}

				// The server bytes are decoded as UTF-8, so the string can hold fewer characters
				// than bytes fetched.
				s = utfLocale.GetString(raw, 0, raw.Length);

				return s.Length;
				
			}
			catch (Exception e) 
			{
				if (e is CacheException)
					throw;
				else
					throw new IOException("Unable to read character stream data");
			} 
		}

		// Properties ---------------

		// The remaining length of the stream that has not been consumed
		protected internal int AvailableLength
		{
			get {return availableLength;}
			set 
			{
				availableLength = value;
				// some cases, length will give us the total length, if possible
				if (totalLength == 0 && value != 0)
					totalLength = value;
			}
		}

		// The size of this entire stream
		protected internal int Size
		{
			get 
			{
					// The first read asks the server for the size; after that, or once Size is
					// set, the cached value is used.
					if(fetchsize)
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


		// This method accepts a specific length in bytes, grabs that length of data from the stream
		// converts it to Unicode (UTF-16) format and presents it
		protected internal string bytesToUnicodeString(int length, ref bool newRow)
		{
			try
			{
				// First read a length of data from the stream
				byte[] b = GetBytes(length, ref newRow);
				if (b == null)
					return null;

				// Now convert that data to unicode format, and return that as the string
				return unicodeLocale.GetString(b, 0, b.Length);
			}
			catch(Exception e)
			{
				if (e is CacheException)
					throw;
				else
					throw new CacheException(
						new CacheError ("Error read stream data " + e.Message, "S1000"), null,
						 e);
			}
		}
	}
}
