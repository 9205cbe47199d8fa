/*
 * Decodes list elements from the message input, each a length prefix, a type byte and a payload.
 * GetMetaInfo reads the prefix and type, and the private Get overloads decode integer, IEEE
 * double, scaled-decimal and string payloads after Read loads them into convBuf. The public
 * GetNext overloads convert between these, so a caller asking for one type accepts the others. An
 * undefined element, or an ASCII element with no payload, reads as null.
 */
using System;
using System.IO;
using System.Text;

using InterSystems.Data.IRISTypes;

namespace InterSystems.Data.IRISClient.ObjBind.IO
{

internal class SysListMsgReader: MsgReader {

	public SysListMsgReader(Stream input, Vector convBuf, Encoding encoding, bool isUnicode, bool CLEDouble) : 
    	base(input, convBuf, encoding, isUnicode, CLEDouble) {}

	// type information

	internal static bool IsValidSysListType(SysListType val)
	{
		switch (val)
		{
		case SysListType.UNDEF: case SysListType.ASCII: case SysListType.UNICODE:
		case SysListType.POSINT: case SysListType.NEGINT:
		case SysListType.POSDEC: case SysListType.NEGDEC:
		case SysListType.CLEDBL:
			return true;
		default:
			return false;
		}
	}

	private SysListType GetTypeInfo()
	{
		// A type byte outside the accepted set raises InvalidElemException.
		SysListType retVal = (SysListType)ReadByte();

		if (!IsValidSysListType(retVal))
			throw new InvalidElemException();

		return retVal;
	}

	private void GetMetaInfo(out SysListType type, out int size)
	{
		// There are three prefix forms: one byte L counting itself and the type byte (L = 1 is an
		// undefined element with no type byte), a zero then LE16 of payload+1, or three zeros then
		// LE32 of payload+1. Example: 05 then a type byte gives 3 payload bytes, and 00 2D 01
		// gives 301 - 1 = 300.
		size = ReadByte();
		if (size == 0)
		{
			int size1 = ReadByte();
			int size2 = ReadByte();

			if (size1 == 0 && size2 == 0)
			{
				GetLE32(out size);
				if (size <= 0)
					throw new InvalidElemException();
				--size;
			}
			else
			{
				size2 = (size2 << 8);
				size = size1 + size2 - 1;
			}

			type = GetTypeInfo();
		}
		else
		{
			if (size == 1)
			{
				type = SysListType.UNDEF;
				size = 0;
			}
			else
			{
				type = GetTypeInfo();
				size -= 2;
			}
		}
	}

	private void Get(out long val, SysListType type, int size)
	{
		// The payload is a little-endian value of up to 8 bytes. For NEGINT the bits above the
		// payload are filled with ones: FE FF gives 0xFFFE, then OR with -1 << 16 gives -2, and an
		// empty NEGINT payload gives -1.
		if (size > 8)
			throw new InvalidElemException();

		Read(size);
		val = 0;

		int shift = 0;
		for (int i = 0; i < size; ++i)
		{
			val |= (((long)(convBuf.Value[i] & 255)) << shift);
			shift += 8;
		}

		if (type != SysListType.POSINT && shift < 64)
			val = val | (-1L << shift);
	}

	private void Get(out double val, SysListType type, int size)
	{
		Read(size);
		if (type != SysListType.CLEDBL || size != sizeof(double))
			throw new InterSystems.Data.IRISTypes.IRISObjException("expected a IEEE double, size 8 bytes");

		if (BitConverter.IsLittleEndian)
			val = BitConverter.ToDouble(convBuf.Value, 0);
		else
		{
			Array.Reverse(convBuf.Value, 0, sizeof(double));
			val = BitConverter.ToDouble(convBuf.Value, 0);
		}
	}

	private void Get(out decimal val, SysListType type, int size)
	{
		// Payload byte 0 is a signed power-of-ten exponent and the rest a little-endian mantissa,
		// so the value is mantissa × 10^exponent. Example: FE 7B is 123 × 10^-2 = 1.23.
		Read(size);

		long num;
		if (type == SysListType.POSDEC)
		{
			num = 0;
			for (int i = 1, shift = 0; i < size; ++i, shift += 8)
				num |= (((long)(convBuf.Value[i] & 255)) << shift);
		}
		else
		{
			num = -1L;
			for (int i = 1, shift = 0; i < size; ++i, shift += 8)
			{
				// NEGDEC starts from all ones and replaces each byte in turn, which sign-extends
				// the mantissa.
				num = num & (~(255L << shift)) | (((long)(convBuf.Value[i] & 255)) << shift);
			}
		}

		sbyte factor = (sbyte)(convBuf.Value[0]);

		bool negative = (num < 0);
		if (negative)
			num = -num;

		// A negative exponent becomes the decimal scale. Scales above 28, the most decimal allows,
		// are reduced by dropping trailing zero digits, and a nonzero digit there raises
		// IRISObjException.
		sbyte tenFactor = (sbyte)-factor;
		if (tenFactor >= 0)
		{
			while (tenFactor > 28)
			{
				if (num % 10 != 0)
					throw new InterSystems.Data.IRISTypes.IRISObjException("Cannot convert IRIS decimal to .NET decimal. The scale is out of range");

				num = num / 10;
				--tenFactor;
			}

			val = new decimal((int)(num & 0xffffffff), (int)((num >> 32) & 0xffffffff), 0, negative, (byte)tenFactor);
		}
		else
		{
			// A positive exponent multiplies instead: exponent 3 with mantissa 5 gives 5000.
			val = (decimal)num;
			while (tenFactor < 0)
			{
				val = val * 10; ++tenFactor;
			}

			if (negative)
				val = -val;
		}
	}

	private void Get(out string val, SysListType type, int size)
	{
		Read(size);
		// A single zero byte is the empty string, as SysListMsgWriter writes it.
		if (size == 1 && convBuf.Value[0] == 0)
		{
			val = "";
		}
		else if (type == SysListType.ASCII)
		{
			// On a Unicode server, ASCII payload bytes map one to one to chars with the same code
			// instead of going through SrvEncoding.
			if (SrvIsUnicode)
			{
				StringBuilder sb = new StringBuilder(size);
				for (int i = 0; i < size; ++i)
					sb.Append((char)(convBuf.Value[i] & 255));
				val = sb.ToString();
			}
			else
				val = SrvEncoding.GetString(convBuf.Value, 0, size);
		}
		else // unicode
			val = SrvEncoding.GetString(convBuf.Value, 0, size);
	}

	// public methods

	public override void SkipNext()
	{
		SysListType type;
		int size;

		// Reads the payload into convBuf and drops it; an undefined element has size 0.
		GetMetaInfo(out type, out size);

		Read(size);
	}

	public override void GetNext(out long val, out bool isNull)
	{
		val = 0;
		isNull = false;

		SysListType type;
		int size;
		GetMetaInfo(out type, out size);

		switch (type)
		{
		case SysListType.POSINT: case SysListType.NEGINT:
			Get(out val, type, size);
			break;

		case SysListType.UNDEF:
			isNull = true;
			break;

		case SysListType.ASCII: case SysListType.UNICODE:
		{
			// An ASCII element with no payload is the null marker written by
			// SysListMsgWriter.PutNext().
			if (size == 0) {
				val = 0;
				isNull = true;
				break;
			}
			string strval;
			Get(out strval, type, size);
			// Text is parsed with the server number format, and decimal and double elements are
			// truncated toward zero by the cast.
			val = Int64.Parse(strval, System.Globalization.NumberStyles.Number, SrvNumFormatInfo);
			break;
		}

		case SysListType.POSDEC: case SysListType.NEGDEC:
		{
			decimal decVal;
			Get(out decVal, type, size);
			val = (long)decVal;
			break;
		}

		case SysListType.CLEDBL:
		{
			double dblVal;
			Get(out dblVal, type, size);
			val = (long)dblVal;
			break;
		}
		}
	}

	public override void GetNext(out double val, out bool isNull)
	{
		val = 0.0;
		isNull = false;

		SysListType type;
		int size;
		GetMetaInfo(out type, out size);

		switch (type)
		{
		case SysListType.POSDEC: case SysListType.NEGDEC:
			{
				decimal decVal;
				Get(out decVal, type, size);
				val = (double)decVal;
				break;
			}

		case SysListType.CLEDBL:
			{
				Get(out val, type, size);
				break;
			}

		case SysListType.UNDEF:
			{
				val = 0.0;
				isNull = true;
				break;
			}

		case SysListType.ASCII: case SysListType.UNICODE:
			{
				if (size == 0) {
					val = 0.0;
					isNull = true;
					break;
				}
				string strVal;
				Get(out strVal, type, size);
				val = Double.Parse(strVal, SrvNumFormatInfo);
				break;
			}

		case SysListType.POSINT: case SysListType.NEGINT:
			{
				long intVal;
				Get(out intVal, type, size);
				val = intVal;
				break;
			}
		}
	}

	public override void GetNext(out decimal val, out bool isNull)
	{
		val = 0;
		isNull = false;

		SysListType type;
		int size;
		GetMetaInfo(out type, out size);

		switch (type)
		{
		case SysListType.POSDEC: case SysListType.NEGDEC:
			{
				Get(out val, type, size);
				break;
			}

		case SysListType.CLEDBL:
			{
				double fltVal;
				Get(out fltVal, type, size);
				val = (decimal)fltVal;
				break;
			}

		case SysListType.UNDEF:
			{
				val = 0;
				isNull = true;
				break;
			}

		case SysListType.ASCII: case SysListType.UNICODE:
			{
				if (size == 0) {
					val = 0;
					isNull = true;
					break;
				}
				string strVal;
				Get(out strVal, type, size);
				val = Decimal.Parse(strVal, SrvNumFormatInfo);
				break;
			}

		case SysListType.POSINT: case SysListType.NEGINT:
			{
				long intVal;
				Get(out intVal, type, size);
				val = intVal;
				break;
			}
		}
	}

	public override void GetNext(out string val)
	{
		val = null;

		SysListType type;
		int size;
		GetMetaInfo(out type, out size);

		// An undefined element matches no case and leaves null. Numbers are formatted with the
		// default ToString of the current culture.
		switch (type)
		{
		case SysListType.ASCII: case SysListType.UNICODE:
		{
			if (size == 0)
				return;
			Get(out val, type, size);
			break;
		}

		case SysListType.POSINT: case SysListType.NEGINT:
		{
			long intval;
			Get(out intval, type, size);
			val = intval.ToString();
			break;
		}

		case SysListType.POSDEC: case SysListType.NEGDEC:
		{
			decimal decVal;
			Get(out decVal, type, size);
			val = decVal.ToString();
			break;
		}

		case SysListType.CLEDBL:
		{
			double fltVal;
			Get(out fltVal, type, size);
			val = fltVal.ToString();
			break;
		}
		}
	}

	public override void GetNext(out object val)
	{
		val = null;

		SysListType type;
		int size;
		GetMetaInfo(out type, out size);

		switch (type)
		{
		case SysListType.ASCII: case SysListType.UNICODE:
		{
			if (size == 0)
				return;
			string strVal;
			Get(out strVal, type, size);
			val = strVal;
			break;
		}

		case SysListType.POSINT: case SysListType.NEGINT:
		{
			long intVal;
			Get(out intVal, type, size);
			val = intVal;
			break;
		}

		case SysListType.POSDEC: case SysListType.NEGDEC:
		{
			decimal decVal;
			Get(out decVal, type, size);
			val = decVal;
			break;
		}

		case SysListType.CLEDBL:
		{
			double fltVal;
			Get(out fltVal, type, size);
			val = fltVal;
			break;
		}
		}
	}

	public override void GetNext(out Byte[] val)
	{
		val = null;

		SysListType type;
		int size;
		GetMetaInfo(out type, out size);

		switch (type)
		{
		case SysListType.UNDEF:
			return;

		case SysListType.ASCII:
			if (size == 0)
				return;
			break;
		}

		// For every type except an undefined or empty ASCII element, the raw payload bytes are
		// returned unconverted.
		byte[] arr = new byte[size];
		Read(arr, size);
		val = arr;
	}

	public override void GetNext(Byte[] buf, out int size)
	{
		SysListType type;

		GetMetaInfo(out type, out size);
		
		// buf must hold at least size bytes; an undefined element reports size 0 and reads
		// nothing.
		switch (type)
		{
		case SysListType.UNDEF:
			size = 0;
			break;

		default:
			Read(buf, size);
			break;
		}
	}

	public override void GetNext(Vector buf, out int size)
	{
		SysListType type;

		GetMetaInfo(out type, out size);
		
		switch (type)
		{
		case SysListType.UNDEF:
			size = 0;
			break;

		default:
			buf.Read(Input, size);
			break;
		}
	}

	public override void GetNextRawData(out byte[] res)
	{
		byte b = (byte)ReadByte();
		
		int length;
		if (b == 0)
		{
			byte b1 = (byte) ReadByte();
			byte b2 = (byte) ReadByte();
			if (b1 == 0 && b2 == 0)
			{
				GetLE32(out length);
				// The bound keeps length + 8 within int range. The copy holds 7 prefix bytes plus
				// type and payload: the LE32 goes back in at offset 3, then length + 1 bytes are
				// read from offset 7.
				if (length <= 0 || length > Int32.MaxValue - 7)
					throw new InvalidElemException();
				--length;
				res = new byte[length + 8];
				MsgWriter.PutLE32(res, 3, length + 1);
				Read(res, 7, length + 1);
			}
			else
			{
				// Medium form: 3 prefix bytes, then the type byte and payload, length + 4 bytes in
				// all.
				length = b1 + (b2 << 8) - 1;
				res = new byte[length + 4];
				Read(res, 3, length+1);
			}

			res[0] = b; res[1] = b1; res[2] = b2;
		}
		else
		{
			// Short form: b already counts the whole element, so b - 1 more bytes follow the
			// prefix byte.
			length = b;
			res = new byte[length];
			res[0] = b; 
			length--;
			Read(res, 1, length);
		}
	}
}


}
