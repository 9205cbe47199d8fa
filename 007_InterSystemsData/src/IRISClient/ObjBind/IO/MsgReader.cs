/*
 * Base for readers that pull typed elements out of a message stream. Subclasses implement the
 * primitive element decoders, and this class layers nullable, not-null and server-type conversions
 * on top of them. It also supplies raw little-endian integer reads. Each low-level read that finds
 * the stream exhausted or short raises UnexpectedEOFException.
 */
namespace InterSystems.Data.IRISClient.ObjBind.IO {
	using System;
	using System.IO;
	using System.Text;

	internal abstract class MsgReader : MsgIOCmn {
		private Stream input;

		public Stream Input {
			get => input;
			set => input = value;
		}

		internal MsgReader(Stream input, Vector convBuf, Encoding encoding, bool isUnicode, bool CLEDouble) : base(convBuf, encoding, isUnicode, CLEDouble) => this.input = input;

		internal Vector ConvBuf => convBuf;

		protected int ReadByte() {
			int res = input.ReadByte();

			if ( res == -1 ) {
				throw new UnexpectedEOFException();
			}

			return res;
		}

		/// <summary>
		/// Reads size bytes into the shared conversion buffer after growing it; one Stream.Read
		/// call is made, and a count below size raises UnexpectedEOFException.
		/// </summary>
		protected void Read(int size) {
			int actualSize = convBuf.Read(input, size);

			if ( actualSize < size ) {
				throw new UnexpectedEOFException();
			}
		}

		/// <summary>
		/// Fills buf from offset with one Stream.Read call; a count below size raises
		/// UnexpectedEOFException.
		/// </summary>
		protected void Read(byte[] buf, int offset, int size) {
			if ( buf.Length < size ) {
				throw new MsgIOException("the buffer is too small");
			}

			int actualSize = input.Read(buf, offset, size);

			if ( actualSize < size ) {
				throw new UnexpectedEOFException();
			}
		}

		protected void Read(byte[] buf, int size) => Read(buf, 0, size);

		public abstract void GetNext(out long val, out bool isNull);
		public abstract void GetNext(out double val, out bool isNull);
		public abstract void GetNext(out decimal val, out bool isNull);
		public abstract void GetNext(out byte[] val);
		public abstract void GetNext(out string val);
		public abstract void GetNext(out object val);
		public abstract void SkipNext();
		public abstract void GetNext(byte[] buf, out int size);
		public abstract void GetNext(Vector buf, out int size);
		public abstract void GetNextRawData(out byte[] res);

		public void GetNext(out long? val) {
			GetNext(out long tmp, out bool isNull);
			val = isNull ? new long?() : tmp;
		}

		public void GetNext(out double? val) {
			GetNext(out double tmp, out bool isNull);
			val = isNull ? new double?() : tmp;
		}

		public void GetNext(out decimal? val) {
			GetNext(out decimal tmp, out bool isNull);
			val = isNull ? new decimal?() : tmp;
		}

		/// <summary>
		/// Maps the integer to true only when it is exactly 1, so 2 reads as false here, while
		/// GetNextNotNull(out bool) treats any nonzero value as true.
		/// </summary>
		public void GetNext(out bool? val) {
			GetNext(out long tmp, out bool isNull);
			val = isNull ? new bool?() : tmp == 1;
		}

		public void GetNext(out IRISTypes.IRISStatus val, BindingsConnection conn) => val = IRISTypes.IRISStatus.GetNext(conn, this);

		public void GetNext(out IRISTypes.IRISTime val) => val = IRISTypes.IRISTime.GetNext(this);

		public void GetNext(out IRISTypes.IRISDate val, IRISTypes.ClientTypeId typeId) => val = IRISTypes.IRISDate.GetNext(this, typeId);

		public void GetNext(out DateTime? val) {
			var tmp = new IRISTypes.IRISDateTime();
			tmp.GetNext(this);
			val = tmp.IsNull ? new DateTime?() : tmp.Value;
		}

		/// <summary>
		/// Builds the list from the connection's current encoding flags and returns null instead of
		/// an object whose IsNull is set.
		/// </summary>
		public void GetNext(out IRISTypes.IRISSysList val, BindingsConnection conn) {
			var tmp = new IRISTypes.IRISSysList(conn.ServerEncoding, conn.ServerUnicode, conn.ServerCLEDouble, this);
			val = tmp.IsNull ? null : tmp;
		}

		/// <summary>
		/// Each GetNextNotNull overload reads one element and throws MsgIOException when it is
		/// null, so callers get a plain value.
		/// </summary>
		public void GetNextNotNull(out long res) {
			GetNext(out res, out bool isNull);

			if ( isNull ) {
				throw new MsgIOException("unexpected null element");
			}
		}

		/// <summary>
		/// The round-trip cast rejects values outside the int range: 2147483648 becomes -2147483648
		/// as an int, differs from the long and throws.
		/// </summary>
		public void GetNextNotNull(out int res) {
			GetNext(out long l, out bool isNull);

			if ( isNull ) {
				throw new MsgIOException("unexpected null element");
			}

			if ( (long) (int) l != l ) {
				throw new MsgIOException("long to int conversion failed");
			}

			res = (int) l;
		}

		public void GetNextNotNull(out bool res) {
			GetNext(out long l, out bool isNull);

			if ( isNull ) {
				throw new MsgIOException("unexpected null element");
			}

			res = l != 0;
		}

		public void GetNextNotNull(out double res) {
			GetNext(out res, out bool isNull);

			if ( isNull ) {
				throw new MsgIOException("unexpected null element");
			}
		}

		public void GetNextNotNull(out decimal res) {
			GetNext(out res, out bool isNull);

			if ( isNull ) {
				throw new MsgIOException("unexpected null element");
			}
		}

		public void GetNextNotNull(out byte[] res) {
			GetNext(out res);

			if ( ReferenceEquals(res, null) ) {
				throw new MsgIOException("unexpected null element");
			}
		}
		public void GetNextNotNull(out string res) {
			GetNext(out res);

			if ( ReferenceEquals(res, null) ) {
				throw new MsgIOException("unexpected null element");
			}
		}

		/// <summary>
		/// Builds the value from four stream bytes, least significant first; the top byte lands in
		/// the sign bit, so FF FF FF FF gives -1.
		/// </summary>
		public void GetLE32(out int val) {
			val = ReadByte();
			val |= ReadByte() << 8;
			val |= ReadByte() << 16;
			val |= ReadByte() << 24;
		}

		/// <summary>
		/// Reads two bytes, least significant first, so the result always lies between 0 and 65535.
		/// </summary>
		public void GetLE16(out int val) {
			val = ReadByte();
			val |= ReadByte() << 8;
		}

		/// <summary>
		/// Same layout read from an array; offset through offset+3 must lie inside it, or indexing
		/// throws.
		/// </summary>
		public static void GetLE32(byte[] bytes, int offset, out int val) {
			val = bytes[offset];
			val |= bytes[offset + 1] << 8;
			val |= bytes[offset + 2] << 16;
			val |= bytes[offset + 3] << 24;
		}

		public static void GetLE16(byte[] bytes, int offset, out int val) {
			val = bytes[offset];
			val |= bytes[offset + 1] << 8;
		}
	}
}
