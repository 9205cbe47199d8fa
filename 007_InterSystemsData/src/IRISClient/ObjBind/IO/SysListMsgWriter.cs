/*
 * Encodes values in the list element format SysListMsgReader decodes: PutMetaInfo writes the
 * length prefix and type byte, then each PutNext writes the payload. Null becomes an ASCII element
 * with no payload and an empty string a single zero byte. Doubles go as 8-byte CLEDBL only when
 * the server accepts them, and decimals whose mantissa exceeds 64 bits go as text.
 */
using System;
using System.Text;

using InterSystems.Data.IRISTypes;

namespace InterSystems.Data.IRISClient.ObjBind.IO
{

internal class SysListMsgWriter: MsgWriter {

	internal readonly static Byte[] EMPTY_STR_BYTES = new Byte[1];

	public SysListMsgWriter(System.IO.Stream output, Vector convBuf, Encoding encoding, bool isUnicode, bool CLEDouble) : 
        base(output, convBuf, encoding, isUnicode, CLEDouble) {}

	// type information

	private void PutMetaInfo(SysListType type, int size)
	{
		if (type == SysListType.UNDEF)
		{
			// For UNDEF only the size byte goes out, so size 1 gives the one-byte undefined
			// element.
			output.WriteByte((byte)size);
			return; // only size
		}

		// The short form covers payloads up to 253 bytes, since its prefix counts itself and the
		// type byte. Example: 300 bytes gives 00 2D 01, the LE16 of 301 counting the type byte.
		if (size + 2 <= 0xff)
		{
			size += 2;
			output.WriteByte((byte)size);
		}
		else if ((size + 1) <= 0xffff)
		{
			output.WriteByte(0);
			// write a word here
			size += 1;
			PutLE16(size);
		}
		else
		{
			output.WriteByte(0);
			output.WriteByte(0);
			output.WriteByte(0);
			size += 1;
			PutLE32(size);
		}
		output.WriteByte((byte)type);
	}

	// public methods

	public override void PutNext()
	{
		PutMetaInfo(SysListType.ASCII, 0);
	}

	public override void PutNext(string val)
	{
		if (val == null)
		{
			PutNext();
			return;
		}

        byte[] strBytes;
		SysListType type;
		if (val == "") 
		{
			type = SysListType.ASCII;
			strBytes = EMPTY_STR_BYTES;
		} 
		else 
		{
			strBytes = SrvEncoding.GetBytes(val);
			type = SrvIsUnicode?SysListType.UNICODE:SysListType.ASCII;
		}

		PutMetaInfo(type, strBytes.Length);
		output.Write(strBytes, 0, strBytes.Length);
	}

	public override void PutNext(long val)
	{
		SysListType type = (val >= 0)? SysListType.POSINT: SysListType.NEGINT;
		byte size = IRISSysList.GetIntByteSize(val);
		PutMetaInfo(type, size);
		WriteLEInt(val, size);
	}

	public override void PutNext(double val)
	{
		if (SrvCLEDouble)
		{
			PutMetaInfo(SysListType.CLEDBL, sizeof(double));
			PutLEDouble(val);
		} 
		else
		{
			string temp = val.ToString(MsgIOCmn.SrvNumFormatInfo);
			PutNext(temp);
		}
	}

	public override void PutNext(decimal val)
	{
        // Assigning the literal drops any scale or sign on zero, so 0.00m and -0m encode as plain
        // 0.
        if (val == 0)
            val = 0;
		int[] bits = Decimal.GetBits(val);
		if (bits[2] != 0)
		{
			string temp = val.ToString(MsgIOCmn.SrvNumFormatInfo);
			PutNext(temp);
			return;
		}

		long num = (long)(((ulong)bits[1]) << 32 | (ulong)(uint)bits[0]);
		byte size = IRISSysList.GetIntByteSize(num);

		// The scale sits in bits 16-23 of the flags word and the sign in bit 31. The exponent byte
		// is the negated scale, so 1.23m (mantissa 123, scale 2) writes exponent -2 before the
		// mantissa.
		sbyte factor = (sbyte)((bits[3] >> 16) & 255);
		sbyte tenFactor = (sbyte)-factor;
		bool negative = (((uint)bits[3] >> 31) == 1);
		if (negative)
		{
			// Negative mantissas are written in two's complement, and the reader restores the sign
			// by sign-extending NEGDEC payloads.
			num = ~num;
			++num;
		}

		PutMetaInfo(negative?SysListType.NEGDEC: SysListType.POSDEC, (byte)(size+1));
		output.WriteByte((byte)tenFactor);
		WriteLEInt(num, size);
	}

	public override void PutNext(byte[] val, int idx, int count)
	{
		if (val == null)
		{
			PutNext();
			return;
		}

		PutMetaInfo(SysListType.ASCII, count);
		output.Write(val, idx, count);
	}
}


}
