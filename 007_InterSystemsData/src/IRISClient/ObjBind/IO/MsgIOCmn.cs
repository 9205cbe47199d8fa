/*
 * Shared support for the object-binding message readers: buffer-size and header constants, the
 * exception types raised while parsing messages, and a base class holding the server's
 * text-encoding settings and a shared conversion buffer. The base class also maps server
 * character-set names to .NET encodings and provides a byte-level encoding routine for byte
 * arrays, char arrays and strings.
 */
namespace InterSystems.Data.IRISClient.ObjBind.IO {
	using IRISTypes;
	using System.Text;

	internal class Consts {
		public const int HEADER_SIZE = 14;
		/// <summary>
		/// Casting 0x80000000 to int gives int.MinValue, which widens with sign extension, so the
		/// long value is 0xFFFFFFFF80000000 rather than 0x80000000.
		/// </summary>
		public const long CONT_BIT_VEC = unchecked((long) (int) 0x80000000);

		public const int INPUT_REDIRECTION_MSG_ID = 439;

		internal const int INPUT_BUF_CAP = 32768;
		internal const int OUTPUT_BUF_CAP = 32120;
		internal const int CONV_BUF_CAP = 32768;
	}

	internal class MsgIOException : IRISObjException {
		public MsgIOException() : base("") {
		}

		public MsgIOException(string msg) : base(msg) {
		}

	}

	public class SrvException : IRISObjException {

		private int code;

		private int ErrCode => code;

		public SrvException(int errCode, string msg) : base(msg) => code = errCode;
	}

	internal class MissingElemException : MsgIOException {
		public MissingElemException() : base() {
		}
	}

	internal class PutByteBackException : MsgIOException {
		public PutByteBackException() : base() {
		}
	}

	internal class InvalidElemException : MsgIOException {
		public InvalidElemException() : base() {
		}

		public InvalidElemException(string msg) : base(msg) {
		}
	}

	internal class UnexpectedEOFException : MsgIOException {
		public UnexpectedEOFException() : base() {
		}
	}

	internal class MsgIOCmn {
		protected internal Vector convBuf;
		protected internal static System.Globalization.NumberFormatInfo SrvNumFormatInfo;
		protected internal Encoding SrvEncoding;
		protected internal bool SrvIsUnicode;
		protected internal bool SrvCLEDouble;

		/// <summary>
		/// A freshly constructed NumberFormatInfo carries culture-independent defaults, so numbers
		/// formatted or parsed with it ignore the current thread culture.
		/// </summary>
		static MsgIOCmn() => SrvNumFormatInfo = new System.Globalization.NumberFormatInfo {
			CurrencyDecimalSeparator = "."
		};

		private MsgIOCmn() {
		}

		internal MsgIOCmn(Vector convBuf, Encoding encoding, bool isUnicode, bool CLEDouble) {
			this.convBuf = convBuf;
			SrvEncoding = encoding;
			SrvIsUnicode = isUnicode;
			SrvCLEDouble = CLEDouble;
		}

		/// <summary>
		/// Replaces the encoding settings in place and keeps the existing conversion buffer.
		/// </summary>
		internal void ResetServerInfo(Encoding encoding, bool isUnicode, bool CLEDouble) {
			SrvEncoding = encoding;
			SrvIsUnicode = isUnicode;
			SrvCLEDouble = CLEDouble;
		}

		/// <summary>
		/// Starts with ASCII, with the Unicode and CLEDouble flags off, until ResetServerInfo
		/// supplies the server's settings.
		/// </summary>
		internal MsgIOCmn(Vector convBuf) : this(convBuf, Encoding.ASCII, false, false) {
		}

		/// <summary>
		/// Compares contents byte by byte; two null arrays count as equal, and a single null counts
		/// as unequal.
		/// </summary>
		internal static bool Equal(byte[] buf1, byte[] buf2) {
			if ( ReferenceEquals(buf1, null) && ReferenceEquals(buf2, null) ) {
				return true;
			}

			if ( ReferenceEquals(buf1, null) || ReferenceEquals(buf2, null) ) {
				return false;
			}

			if ( buf1.Length != buf2.Length ) {
				return false;
			}

			for ( int i = 0; i < buf1.Length; i++ ) {
				if ( buf1[i] != buf2[i] ) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Translates a server character-set name into an Encoding; names not listed are passed to
		/// Encoding.GetEncoding unchanged. If the lookup throws a SystemException, such as
		/// ArgumentException for an unknown name, ASCII is returned instead.
		/// </summary>
		internal static Encoding GetSrvEncoding(string encoding) {
			Encoding srvEnc;

			try {
				switch ( encoding ) {
					case "UNICODE":
						srvEnc = Encoding.Unicode;
						break;
					case "LATIN1":
						srvEnc = Encoding.GetEncoding("LATIN1");
						break;
					case "LATIN2":
						srvEnc = Encoding.GetEncoding("iso-8859-2");
						break;
					case "LATIN3":
						srvEnc = Encoding.GetEncoding("iso-8859-3");
						break;
					case "LATIN7":
						srvEnc = Encoding.GetEncoding("iso-8859-13");
						break;
					case "LATIN9":
						srvEnc = Encoding.GetEncoding("Latin9");
						break;
					case "LATINA":
						srvEnc = Encoding.GetEncoding("iso-8859-6");
						break;
					case "LATINC":
						srvEnc = Encoding.GetEncoding("iso-8859-5");
						break;
					case "LATING":
						srvEnc = Encoding.GetEncoding("iso-8859-7");
						break;
					case "LATINH":
						srvEnc = Encoding.GetEncoding("iso-8859-8");
						break;
					case "LATINT":
						srvEnc = Encoding.GetEncoding("iso-8859-11");
						break;
					case "KOI8R":
						srvEnc = Encoding.GetEncoding("KOI8R");
						break;
					case "CP866":
						srvEnc = Encoding.GetEncoding(866);
						break;
					case "CP874":
						srvEnc = Encoding.GetEncoding(874);
						break;
					case "CP1250":
						srvEnc = Encoding.GetEncoding(1250);
						break;
					case "CP1251":
						srvEnc = Encoding.GetEncoding(1251);
						break;
					case "CP1252":
						srvEnc = Encoding.GetEncoding(1252);
						break;
					case "CP1253":
						srvEnc = Encoding.GetEncoding(1253);
						break;
					case "CP1255":
						srvEnc = Encoding.GetEncoding(1255);
						break;
					case "CP1256":
						srvEnc = Encoding.GetEncoding(1256);
						break;
					case "CP1257":
						srvEnc = Encoding.GetEncoding(1257);
						break;
					default:
						srvEnc = Encoding.GetEncoding(encoding);
						break;
				}
			} catch ( System.SystemException ) {
				srvEnc = Encoding.GetEncoding("ASCII");
			}

			return srvEnc;
		}

		/// <summary>
		/// Encodes the first len bytes of inp. Each byte is XORed with 167, the count of bytes
		/// still to go is added modulo 256, and the 8-bit result is rotated right by 3 bits. Output
		/// is written back to front. With len 1 and input byte 0: 0 XOR 167 is 167 (10100111),
		/// which rotates to 11110100, or 244. inp must hold at least len bytes.
		/// </summary>
		internal static byte[] encode(int len, byte[] inp) {
			int i1;
			int i2 = 0;
			byte[] res = new byte[len];

			while ( len > 0 ) {
				len--;
				i1 = (((inp[i2] ^ 167) & 0xFF) + len) & 0xFF;
				res[len] = (byte) ((i1 << 5) | (i1 >> 3));
				i2++;
			}

			return res;
		}

		/// <summary>
		/// Same transform for chars; only the low byte of each char enters the result.
		/// </summary>
		private byte[] encode(int len, char[] inp) {
			int i1;
			int i2 = 0;
			byte[] res = new byte[len];

			while ( len > 0 ) {
				len--;
				i1 = (((inp[i2] ^ 167) & 0xFF) + len) & 0xFF;
				res[len] = (byte) ((i1 << 5) | (i1 >> 3));
				i2++;
			}

			return res;
		}

		/// <summary>
		/// Applies the same transform to the low byte of each char, keeps its high byte and
		/// reverses the order; a zero-length string yields null rather than an empty string.
		/// </summary>
		internal static string encodew(ref string s) {
			int i1, i2;
			int i3 = 0;
			int len = s.Length;
			char[] res = new char[len];
			char[] arr = s.ToCharArray();

			while ( len > 0 ) {
				len--;
				i2 = arr[i3];
				i1 = (((arr[i3] ^ 167) & 0xFF) + len) & 0xFF;
				res[len] = (char) ((i2 & 0xFF00) | (((i1 << 5) | (i1 >> 3)) & 0xFF));
				i3++;
			}

			return i3 == 0 ? null : new string(res);
		}
	}
}
