using System;
using System.Text;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// A server list value held as its encoded bytes, with the server settings needed to read it.
	/// A list read from a null element is null.
	/// </summary>
	public class IRISSysList
	{
		private byte[] data;
		private Encoding srvEncoding;
		private bool srvUnicode;
		private bool srvCLEDouble;

		public IRISSysList(Encoding srvEncoding, bool srvUnicode, bool srvCLEDouble)
		{
			this.srvEncoding = srvEncoding;
			this.srvUnicode = srvUnicode;
			this.srvCLEDouble = srvCLEDouble;
			this.data = new byte[0];
		}

		public IRISSysList(Encoding srvEncoding, bool srvUnicode, bool srvCLEDouble, IRISList nativeList)
			: this(srvEncoding, srvUnicode, srvCLEDouble)
		{
			this.data = new byte[nativeList.Size()];
			Array.Copy(nativeList.getBuffer(), this.data, this.data.Length);
		}

		internal IRISSysList(Encoding srvEncoding, bool srvUnicode, bool srvCLEDouble, MsgReader reader)
			: this(srvEncoding, srvUnicode, srvCLEDouble)
		{
			reader.GetNext(out this.data);
		}

		public bool IsNull => this.data == null;

		/// <summary>
		/// The encoded length in bytes.
		/// </summary>
		public int ByteSize => this.data == null ? 0 : this.data.Length;

		/// <summary>
		/// The same elements as a native API list.
		/// </summary>
		public IRISList NativeList => new IRISList(this.data, this.data.Length, this.srvEncoding, this.srvCLEDouble);

		public bool EqualsBinary(IRISSysList other)
		{
			if (other == null || other.data == null || this.data == null)
				return other != null && other.data == this.data;
			if (other.data.Length != this.data.Length)
				return false;
			for (int i = 0; i < this.data.Length; ++i)
				if (other.data[i] != this.data[i])
					return false;
			return true;
		}

		/// <summary>
		/// Bytes a list integer takes: the fewest low-order bytes that give the value back, with
		/// the bits above filled with zeros for a positive value and ones for a negative one. For
		/// example 0 and -1 take none, 255 and -256 take one.
		/// </summary>
		internal static byte GetIntByteSize(long val)
		{
			byte size = 0;
			long end = val < 0 ? -1 : 0;
			while (val != end)
			{
				val >>= 8;
				++size;
			}
			return size;
		}

		internal static void PutNext(MsgWriter writer, IRISSysList val)
		{
			if (val == null || val.data == null)
				writer.PutNext();
			else
				writer.PutNext(val.data);
		}

		internal static IRISSysList GetNext(Encoding srvEncoding, bool srvUnicode, MsgReader reader)
		{
			IRISSysList val = new IRISSysList(srvEncoding, srvUnicode, false, reader);
			return val.IsNull ? null : val;
		}
	}
}
