/*
 * Base for encoders that write typed values to an output stream. Subclasses supply the primitive
 * PutNext overloads and the null marker PutNext(). This class maps bool to 1 or 0, sends nullable
 * values to the plain overload or the null marker, and dispatches object by runtime type. The
 * static PutLE32 and PutLE16 write into byte arrays such as chunk headers, while the instance
 * versions write to output.
 */
using System;
using System.Text;

namespace InterSystems.Data.IRISClient.ObjBind.IO
{
	internal abstract class MsgWriter : MsgIOCmn
	{
		protected System.IO.Stream output;

		public System.IO.Stream Output
		{
			get
			{
				return output;
			}
			set
			{
				output = value;
			}
		}

		public MsgWriter(System.IO.Stream output, Vector convBuf, Encoding encoding, bool isUnicode, bool CLEDouble): base(convBuf, encoding, isUnicode, CLEDouble)
		{
			this.output = output;
		}

		public abstract void PutNext();
		public abstract void PutNext(long val);
		public abstract void PutNext(double val);
		public abstract void PutNext(decimal val);
		public abstract void PutNext(byte[] val, int idx, int count);
		public abstract void PutNext(string val);

		public void PutNext(byte[] val)
		{
			PutNext(val, 0, val.Length);
		}

		public void PutNext(bool val)
		{
			PutNext(val?1:0);
		}
		public void PutNext(System.Nullable<long> val)
		{
			if (val != null)
				PutNext((long)val);
			else
				PutNext();
		}
 		public void PutNext(System.Nullable<double> val)
		{
			if (val != null)
				PutNext((double)val);
			else
				PutNext();
		}
 		public void PutNext(System.Nullable<bool> val)
		{
			if (val != null)
				PutNext((bool)val);
			else
				PutNext();
		}
 		public void PutNext(System.Nullable<DateTime> val)
		{
			// DateTime values are handed to IRISDateTime together with this writer.
			if (val != null)
				new IRISTypes.IRISDateTime((DateTime)val).PutNext(this);
			else
				PutNext();
		}
 		public void PutNext(System.Nullable<Decimal> val)
		{
			if (val != null)
				PutNext((Decimal)val);
			else
				PutNext();
		}

		//
		//	Accepted types: long, double, tString, byte[], bool, System.DateTime, null.
		//
		public void PutNext(object val)
		{
			// Only the listed types are accepted. Any other type, including int, float or char,
			// raises IRISUserErrorException naming the type, so integers must be widened to long
			// first.
			if (val == null)
			{
				PutNext();
			}
			// inbound arguments
			// supported types: long, double, string, DateTime, Decimal, bool(bit), Nullable<>
			// types which don't support: char, float, byte, sbyte, short, ushort, int, uint, ulong
#region PutNext supported types
			else if (val is long)
			{
				PutNext ((long)val);
			}
			else if (val is double)
			{
				PutNext ((double)val);
			}
			else if (val is decimal)
			{
				PutNext ((decimal)val);
			}
			else if (val is byte[])
			{
				PutNext ((byte[])val);
			}
			else if (val is string)
			{
				PutNext ((string)val);
			}
			else if (val is bool)
			{
				PutNext ((bool)val);
			}
			else if (val is System.Nullable<long>)
			{
				PutNext ((System.Nullable<bool>)val);
			}

			else if (val is System.Nullable<double>)
			{
				PutNext ((System.Nullable<double>)val);
			}

			else if (val is System.Nullable<bool>)
			{
				PutNext ((System.Nullable<bool>)val);
			}



			else if (val is System.Nullable<System.DateTime>)
			{
				PutNext ((System.Nullable<System.DateTime>)val);
			}

			else if (val is System.Nullable<System.Decimal>)
			{
				PutNext ((System.Nullable<System.Decimal>)val);
			}
#endregion
			else
			{
				throw new Data.IRISTypes.IRISUserErrorException("MsgWriter doesn't support type " + val.GetType());
			}
		}

		public static void PutLE32(byte[] bytes, int offset, int val)
		{
			// Example: 0x12345678 is stored as 78 56 34 12. The long mask on the top byte keeps
			// the AND in 64 bits, and the byte cast keeps only bits 24-31.
			bytes[offset ] = (byte) (val & 0xFF);
			bytes[offset + 1] = (byte)((val & 0xFF00) >> 8);
			bytes[offset + 2] = (byte)((val & 0xFF0000) >> 16);
			bytes[offset + 3] = (byte)((val & 0xFF000000L) >> 24);
		}

		public void PutLE32(int val)
		{
			output.WriteByte((byte) (val & 0xFF));
			output.WriteByte((byte)((val & 0xFF00) >> 8));
			output.WriteByte((byte)((val & 0xFF0000) >> 16));
			output.WriteByte((byte)((val & 0xFF000000L) >> 24));
		}

		public static void PutLE16(byte[] bytes, int offset, int val)
		{
			bytes[offset] = (byte) (val & 0xFF);
			bytes[offset + 1] = (byte)((val & 0xFF00) >> 8);
		}

		public void PutLE16(int val)
		{
			output.WriteByte((byte) (val & 0xFF));
			output.WriteByte((byte)((val & 0xFF00) >> 8));
		}
		
		protected void WriteLEInt(long val, byte size)
		{
			// Writes the low size bytes, least significant first; arithmetic shifts keep the sign
			// bits, so -2 with size 2 gives FE FF.
			int index = 0;
			int shift = 0;
			while (index < size)
			{
				output.WriteByte((byte)(val >> shift));
				++index; shift += 8;
			}
		}

		protected void PutLEDouble(double val)
		{
			byte[] temp = BitConverter.GetBytes(val);
			// Output is little-endian whatever the host order; on a big-endian host the bytes are
			// written in reverse.
			if (BitConverter.IsLittleEndian)
			{
				output.Write(temp, 0, temp.Length);
			}
			else
			{
				for (int i = 0; i < temp.Length; ++i)
				{
					output.WriteByte(temp[temp.Length - i - 1]);
				}
			}
		}
	}
}
