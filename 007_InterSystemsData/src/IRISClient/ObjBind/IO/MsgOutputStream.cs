/*
 * Splits outgoing bytes into chunks for the server. The nested StreamBuffer keeps the first
 * HEADER_SIZE bytes of its buffer for the chunk header and fills the rest with data. When the data
 * area is full it sends the chunk with the more-chunks bit set, and Flush sends the final chunk
 * with the bit cleared. SetHeaderInfo sets the id and message fields once per message, and they
 * persist across chunks because ResetBuffer only moves idx and size.
 */
using System;
using System.IO;

namespace InterSystems.Data.IRISClient.ObjBind.IO
{

internal class MsgOutputStream : System.IO.Stream
{
	private Stream stream;

	private StreamBuffer streamBuf;
	private IIRISConnection conn;

	// Constructors

	internal MsgOutputStream(Stream ostream, int capacity, IIRISConnection conn)
	{
		streamBuf = new StreamBuffer(this, capacity);
		this.conn = conn;
		ResetOutputStream(ostream);
	}

	internal void ResetOutputStream(Stream ostream)
	{
		stream = ostream;
	}

	//	Methods/Public

	internal void SetHeaderInfo(int id1, int id2, byte[] msg)
	{
		streamBuf.SetHeader(id1, id2, msg);
	}

	#region implememting MsgOutPutStream

	public override bool CanSeek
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
			throw new NotSupportedException();
		}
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

	public override int Read(byte[] buffer, int offset, int count)
	{
		throw new NotSupportedException();
	}

	public override int ReadByte()
	{
		throw new NotSupportedException();
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new NotSupportedException();
	}

	public override void SetLength(long value)
	{
		throw new NotSupportedException();
	}
	#endregion implememting MsgOutPutStream

	#region Overriden methods

	public override bool CanRead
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
			return true;
		}
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		streamBuf.Write(buffer, offset, count);
	}

	public override void WriteByte(byte value)
	{
		streamBuf.WriteByte(value);
	}

	public override void Flush()
	{
		streamBuf.Flush();
	}
	#endregion Overriden methods

	// nested types
	private class StreamBuffer
	{
		private MsgOutputStream ostream;
		private byte[] buf;
		private int idx;	// always indext per data portion
		private int size;	// always data size

		private void InitBuffer(int cap)
		{
			if (cap < Consts.HEADER_SIZE)
			{
				throw new MsgIOException("MsgOutputStream must have buffer capacity > " + Consts.HEADER_SIZE);
			}

			buf = new byte[cap];
			ResetBuffer();
		}

		private void ResetBuffer()
		{
			idx = Consts.HEADER_SIZE;
			size = 0;
		}

		private void Advance(int count)
		{
			idx += count;
			size += count;
		}

		private int WriteBuf(byte[] buffer, int offset, int count)
		{
			// Copies as much as fits in the data area, whose room is buf.Length - HEADER_SIZE -
			// size, so a short return tells Write the chunk is full.
			int cnt = System.Math.Min(buf.Length - Consts.HEADER_SIZE - size, count);
			Array.Copy(buffer, offset, buf, idx, cnt);
			Advance(cnt);
			return cnt;
		}

		private bool WriteByteBuf(byte val)
		{
			if (size == buf.Length - Consts.HEADER_SIZE)
				return false;

			buf[idx] = val;
			Advance(1);
			return true;
		}

		private void Overflow(bool lastChunk)
		{
			WriteHeader(lastChunk);
			// Header and data go out in one write; a Flush with no data still sends a header-only
			// chunk with length 0.
			ostream.stream.Write(buf, 0, Consts.HEADER_SIZE + size);
			if (ostream.conn.IsLoggingMessages())
			{
				ostream.conn.LogDataSent(buf, 0 , Consts.HEADER_SIZE + size);
			}
			ResetBuffer();
		}

		private void WriteHeader(bool lastChunk)
		{
			// Byte 11 is the high byte of the word at offset 8 written by SetHeader, and its top
			// bit is the more-chunks flag the reader tests. It is set or cleared per chunk while
			// the rest of id2 stays.
			MsgWriter.PutLE32(buf, 0, size);

			if (!lastChunk)
				buf[11] |= 0x80;
			else
				buf[11] &= 0x7F;
		}

		public StreamBuffer(MsgOutputStream s, int cap)
		{
			ostream = s;
			InitBuffer(cap);
		}

		public void SetHeader (int id1, int id2, byte[]msg)
		{
			MsgWriter.PutLE32(buf, 4, id1);
			MsgWriter.PutLE32(buf, 8, id2);
			// msg must hold at least two bytes; they fill bytes 12-13 of every chunk header of the
			// message.
			buf[12] = msg[0];
			buf[13] = msg[1];
		}

		public void Write(byte[] buffer, int offset, int count)
		{
			// Example: with 10 bytes of room and count 25, two chunks carry 10 bytes each and the
			// last 5 stay buffered until the next overflow or Flush.
			while (count > 0)
			{
				int cnt = WriteBuf(buffer, offset, count);
				if (cnt < count)
					Overflow(false);

				count -= cnt;
				offset += cnt;
			}
		}

		public void WriteByte(byte val)
		{
			if (!WriteByteBuf(val))
			{
				Overflow(false);
				WriteByteBuf(val);
			}
		}

		public void Flush()
		{
			Overflow(true);
		}
	}
}


}
