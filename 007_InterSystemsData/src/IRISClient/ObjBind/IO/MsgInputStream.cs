/*
 * Presents the server's chunked reply framing as a read-only stream over a raw transport. Each
 * chunk starts with a fixed-size header that holds the chunk length, a word whose top bit says
 * more chunks follow, and a 16-bit status. The nested StreamBuffer reads these headers, pulls
 * chunk bytes into its buffer through ReadEx, and serves Read and ReadByte from that buffer until
 * the last chunk is drained. A new or MarkEOF'd stream reports EOF. IgnoreRestAndReset drains what
 * is left and clears the last-chunk flag so the next read fetches a header, while UnderflowHS
 * reads a header at once.
 */
using System;
using System.IO;

namespace InterSystems.Data.IRISClient.ObjBind.IO
{

internal class MsgInputStream : System.IO.Stream
{
	private Stream stream;
	private StreamBuffer streamBuf;
	private IIRISConnection conn;

	private byte[] oneByte;

	// Methods

	private void ReadEx(byte[] buffer, int offset, int count)
	{
		// Stream.Read may return fewer bytes than asked, so this loops until exactly count bytes
		// arrive. A zero return means the transport ended mid-message and becomes
		// UnexpectedEOFException. Each partial block is logged as it arrives.
		while (count > 0)
		{
			int actuallyRead = stream.Read(buffer, offset, count);
			if (actuallyRead == 0)
				throw new UnexpectedEOFException();
			if (conn.IsLoggingMessages())
			{
				conn.LogDataReceived(buffer, offset, actuallyRead);
			}
			count -= actuallyRead;
			offset += actuallyRead;
		}
	}

	private int ReadByteEx()
	{
		int ic = stream.ReadByte();
		if (ic == -1)
			throw new UnexpectedEOFException();
		if (conn.IsLoggingMessages())
		{
			oneByte[0] = (byte)ic;
			conn.LogDataReceived(oneByte, 0, 1);
		}
		return ic;
	}

	// Constructors

	internal MsgInputStream(Stream istream, int capacity, IIRISConnection cn)
	{
		conn = cn;
		// The buffer must exist before ResetInputStream, which resets it. It starts with no data
		// and the last-chunk flag set, so EOF is true until a header is read.
		streamBuf = new StreamBuffer(this, capacity, conn);
		ResetInputStream(istream);
	}

	internal void ResetInputStream(Stream istream)
	{
		stream = istream;
		streamBuf.ResetInputStream();

		if (conn.IsLoggingMessages())
		{
			oneByte = new byte[1];
		}
	}

	/// <summary>
	/// Discards the unread chunks of the current message, with server errors skipped when
	/// ignoreSrvErr is set. Reset then leaves lastChunk false, so the next Read triggers a header
	/// fetch for the following message.
	/// </summary>
	internal void IgnoreRestAndReset(bool ignoreSrvErr)
	{
		streamBuf.IgnoreRest(ignoreSrvErr);
		streamBuf.Reset();
	}

	internal void MarkEOF()
	{
		streamBuf.ResetInputStream();
	}

	public bool EOF
	{
		get
		{
			return streamBuf.EOF;
		}
	}

	internal void Underflow()
	{
		streamBuf.Underflow(false);
	}

	internal int UnderflowHS()
	{
		return streamBuf.UnderflowHS();
	}

	public IIRISConnection Connection {
		get
		{
			return conn;
		}
	}



	//
	//	Implementing MsgInputStream
	//

	public override long Length
	{
		get
		{
			throw new System.NotSupportedException();
		}
	}

	public override long Position
	{
		get
		{
			throw new System.NotSupportedException();
		}
		set
		{
			throw new System.NotSupportedException();
		}
	}
	#region implementing abstract members of System.IO.Stream

	public override void Flush()
	{
		throw new System.NotSupportedException();
	}

	public override long Seek(long offset, System.IO.SeekOrigin origin)
	{
		throw new System.NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new System.NotSupportedException();
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		throw new System.NotSupportedException();
	}

	public override bool CanRead
	{
		get
		{
			return true;
		}
	}

	public override bool CanWrite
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
	#endregion implementing abstract members of System.IO.Stream
	#region overriding members of System.IO.Stream

	public override int Read(byte[] buffer, int offset, int count)
	{
		return streamBuf.Read(buffer, offset, count);
	}

	public override int ReadByte()
	{
		return streamBuf.ReadByte();
	}
	#endregion overriding members of System.IO.Stream

	public void PutByteBack()
	{
		streamBuf.PutByteBack();
	}

	internal void IgnoreBytes(int numBytes)
	{
		// Skips through the chunk buffer, so it can cross chunk boundaries; past EOF the extra
		// ReadByte calls just return -1.
		for (int i=0; i<numBytes; i++)
		{
			this.ReadByte();
		}
	}
	//	Nested Types
	private class StreamBuffer
	{
		/// <summary>
		/// Number of already consumed bytes copied to the front of buf on each refill, which bounds
		/// how far PutByteBack can step back.
		/// </summary>
		private const int putBackCap = 3;

		private MsgInputStream istream;
		private IIRISConnection conn;

		private byte[] buf;
		/// <summary>
		/// idx is the next read position in buf and size the count of unread bytes from idx.
		/// chunkSize counts chunk bytes still on the wire and not yet in buf.
		/// </summary>
		private int idx;
		private int size;

		private byte[] header;
		private int chunkSize;
		private bool lastChunk;

		private void InitBuffer(int cap)
		{
			buf = new byte[cap];
			ResetBuffer();
		}

		private void ResetBuffer()
		{
			idx = 0;
			size = 0;
		}

		private void Advance(int count)
		{
			idx += count;
			size -= count;
		}

		private int ReadBuf(byte[] buffer, int offset, int count)
		{
			int cnt = System.Math.Min(count, size);
			Array.Copy(buf, idx, buffer, offset, cnt);
			Advance(cnt);
			return cnt;
		}

		private int ReadByteBuf()
		{
			if (size == 0)
				return -1;

			int ic = buf[idx];
			Advance(1);
			return ic;
		}

		private void PutByteBackBuf()
		{
			if (idx > 0) // we shoud already have reserved buffer for put back.
				Advance(-1);
			else
				throw new PutByteBackException();
		}

		/// <summary>
		/// Refills buf from the current chunk, reading a new header first when the chunk is used up
		/// and more chunks follow; a header with length 0 leaves no data. Example: a 1024-byte buf
		/// fully consumed (idx 1024) with 5000 chunk bytes left moves its last 3 bytes to
		/// buf[0..2]. It then reads 1021 bytes after them, chunkSize drops to 3979 and idx becomes
		/// 3.
		/// </summary>
		internal void Underflow(bool ignoreSrvErr)
		{
			if (chunkSize == 0)
			{
				if (lastChunk)
					return;

				GetHeader(ignoreSrvErr);

				if (chunkSize == 0) // If we are in nonchunked mode, then return
					return;
			}

			int putBack = System.Math.Min(idx, putBackCap);

			for (int i=0; i<putBack; ++i)
				buf[i] = buf[idx-putBack+i];

			size = System.Math.Min(buf.Length - putBack, chunkSize);
			istream.ReadEx(buf, putBack, size);
			chunkSize -= size;

			idx = putBack;
		}

		/// <summary>
		/// Reads a header unconditionally and returns its status without the redirection or error
		/// handling of GetHeader. Data starts at buf[0], so a PutByteBack straight after it throws.
		/// </summary>
		internal int UnderflowHS()
		{
			int serverErr = ReadHeaderData();

			size = System.Math.Min(buf.Length, chunkSize);
			istream.ReadEx(buf, 0, size);
			chunkSize -= size;

			idx = 0; // no put back here.

			return serverErr;
		}

		private void IgnoreBuf()
		{
			ResetBuffer();
		}

		private void InitHeader()
		{
			header = new byte[Consts.HEADER_SIZE];
			chunkSize = 0;
			lastChunk = true;
		}

		private void ResetHeader()
		{
			chunkSize = 0;
			lastChunk = false;
		}

		/// <summary>
		/// Read header data only, nothing else
		/// </summary>
		private int ReadHeaderData()
		{
			// Header layout read here: bytes 0-3 are the chunk length (LE32), bytes 8-11 a word
			// whose top bit set means more chunks follow, and bytes 12-13 the status (LE16).
			istream.ReadEx(header, 0, Consts.HEADER_SIZE);
			int size;
			MsgReader.GetLE32(header, 0, out chunkSize);
			if (chunkSize < 0)
				throw new MsgIOException("Invalid message chunk size: " + chunkSize);
			MsgReader.GetLE32(header, 8, out size);
			lastChunk = ((size & 0x80000000) != 0x80000000);
			int serverErr;
			MsgReader.GetLE16(header, 12, out serverErr);
			return serverErr;
		}

		private void GetHeader(bool ignoreSrvErr)
		{
			int serverErr = ReadHeaderData();
			// A redirection status is handled by the connection, and the header that follows
			// replaces it.
			if (serverErr == Consts.INPUT_REDIRECTION_MSG_ID)
			{
				conn.GetAndSendRedirectedInput();
				serverErr = ReadHeaderData();
			}
			// Status 99 marks the connection closed and raises the error even when ignoreSrvErr is
			// set.
			if (serverErr == 99)
			{
				conn.MarkClosed();
				conn.ThrowServerError(serverErr);
			}

			if (serverErr != 0 && !ignoreSrvErr)
			{
				conn.IgnoreServerResponse();
				string srvErrString = conn.MsgGetSrvError(serverErr);
				throw new SrvException(serverErr, srvErrString);
			}
		}

		public StreamBuffer(MsgInputStream s, int cap, IIRISConnection cn)
		{
			istream = s;
			conn = cn;
			InitHeader();
			InitBuffer(cap);
		}

		public bool EOF
		{
			get
			{
				return (size == 0 && chunkSize == 0 && lastChunk);
			}
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			int total = 0;

			// Returns fewer than count bytes only when EOF is reached; a short buffered read
			// triggers a refill and the loop continues with the remainder.
			while (!EOF && count > 0)
			{
				int cnt = ReadBuf(buffer, offset, count);
				if (cnt < count)
					Underflow(false);

				total += cnt;
				offset += cnt;
				count -= cnt;
			}

			return total;
		}

		public int ReadByte()
		{
			if (EOF)
				return -1;

			int ic = ReadByteBuf();
			if (ic == -1)
			{
				Underflow(false);
				ic = ReadByteBuf();
			}

			return ic;
		}

		public void PutByteBack() 
		{
			PutByteBackBuf();
		}

		public void IgnoreRest(bool ignoreSrvErr)
		{
			while (!EOF) 
			{
				IgnoreBuf();
				Underflow(ignoreSrvErr);
			}
		}

		public void Reset()
		{
			ResetBuffer();
			ResetHeader();
		}

		/// <summary>
		/// Unlike Reset, leaves lastChunk true, so the buffer reports EOF rather than fetching a
		/// header.
		/// </summary>
		public void ResetInputStream()
		{
			Reset();
			lastChunk = true; 
		}
	}
}


}
