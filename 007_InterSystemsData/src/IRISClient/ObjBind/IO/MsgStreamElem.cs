/*
 * A MemoryStream holding a single list element, reused by overwriting its contents. Wrapping an
 * existing array gives a fixed-size stream, while the capacity constructor gives a growable one.
 * The static helpers decode one value from a byte array through the connection's list reader and
 * return null for null input.
 */
using System.IO;

namespace InterSystems.Data.IRISClient.ObjBind.IO
{
internal class MsgStreamElem: MemoryStream {

	// constructors

	public MsgStreamElem(byte[] buffer) : base(buffer, 0, buffer.Length, true, true)
	{
		Rewind();
	}

	public MsgStreamElem(int cap) : base(cap) {}

	// methods

	public void Reset()
	{
		Position = 0;
		SetLength (0);
	}

	public void Rewind()
	{
		Seek (0, SeekOrigin.Begin);
	}

	public bool AtEnd
	{
		get { return (Position >= Length); }
	}

	public void GetNext(MsgReader reader)
	{
		Reset();
		int size;
		// The reader fills its shared ConvBuf first, and the bytes are then copied here.
		reader.GetNext(reader.ConvBuf, out size);
		CopyFrom(reader.ConvBuf.Value, size);
	}

	public void CopyFrom(byte[] buffer)
	{
		CopyFrom(buffer, buffer.Length);
	}

	public void CopyFrom(byte[] buffer, int offset, int count)
	{
		Position = 0;
		Write(buffer, offset, count);
		// Trims leftovers from a longer earlier value. With the array constructor the write cannot
		// grow past the wrapped array.
		SetLength (count);
		Position = 0;
	}

	public void CopyFrom(byte[] buffer, int count)
	{
		CopyFrom(buffer, 0, count);
	}

	public static byte[] GetBinaryValue(BindingsConnection conn, byte[] data)
	{
		if (data == null)
			return null;

		MsgStreamElem str = new MsgStreamElem(data);
		MsgReader r = conn.GetCmnSysListReader(str);

		byte[] vb;
		r.GetNext(out vb);
		return vb;
	}


	public static long? GetLongValue(BindingsConnection conn, byte[] data)
	{

		if (data == null)
			return null;

		MsgStreamElem str = new MsgStreamElem(data);
		MsgReader r = conn.GetCmnSysListReader(str);

		long? vb;
		r.GetNext(out vb);
		return vb;
	}

	public static string GetStringValue(BindingsConnection conn, byte[] data)
	{
		if (data == null)
			return null;

		MsgStreamElem str = new MsgStreamElem(data);
		MsgReader r = conn.GetCmnSysListReader(str);

		string vb;
		r.GetNext(out vb);
		return vb;
	}
}


}
