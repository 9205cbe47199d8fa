using System;
using System.Globalization;
using System.Text;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Helpers of the list codec: copying bytes, turning a list number (a mantissa and a power of
	/// ten) into the client's types and into text, and reading numbers, dates and times written as
	/// text in a list item.
	/// A scale argument is the power of ten. Scales read from an item's exponent byte arrive as
	/// 0-255; as in DBList.grabBigDecimal, values above 127 stand for negative powers.
	/// Numbers are written as text in the server's canonical form: no leading zero before the
	/// point, no trailing zeros after it, no point without a fraction (".5", "-1.25", "100").
	/// Text is read as the server reads a number out of a string: optional signs, digits, an
	/// optional fraction and exponent; reading stops at the first character that does not fit, and
	/// text with no number in front reads as 0.
	/// </summary>
	internal static class ListUtil
	{
		internal static void copyByteArray(byte[] src, int srcOffset, byte[] dest, int destOffset, int length)
		{
			Buffer.BlockCopy(src, srcOffset, dest, destOffset, length);
		}

		internal static byte[] copyByteArray(byte[] src)
		{
			if (src == null)
				return null;
			byte[] copy = new byte[src.Length];
			Buffer.BlockCopy(src, 0, copy, 0, src.Length);
			return copy;
		}

		/// <summary>
		/// 10 to the power n, n from 0 to 28.
		/// </summary>
		internal static decimal Pow10(int n)
		{
			decimal result = decimal.One;
			for (int i = 0; i < n; i++)
				result *= 10;
			return result;
		}

		private static int signedScale(int scale)
		{
			if (scale > 127)
				scale -= 256;
			return scale;
		}

		/// <summary>
		/// mantissa × 10^scale as a decimal. A fraction finer than 28 places is divided in
		/// afterwards and becomes 0 beyond 56 places, as DBList.grabBigDecimal does it.
		/// </summary>
		private static decimal toDecimal(int scale, long mantissa)
		{
			scale = signedScale(scale);
			if (scale > 0)
				return decimal.Multiply(new decimal(mantissa), Pow10(scale));
			int negFix = 0;
			if (scale < -28)
			{
				negFix = -scale - 28;
				scale = -28;
			}
			int[] bits = decimal.GetBits(new decimal(mantissa));
			decimal d = new decimal(bits[0], bits[1], bits[2], mantissa < 0, (byte)(-scale));
			if (negFix > 0)
				d = negFix <= 28 ? decimal.Divide(d, Pow10(negFix)) : decimal.Zero;
			return d;
		}

		/// <summary>
		/// The number as a double; the text form is parsed so the result is the nearest double.
		/// </summary>
		internal static double dbl2dbl(int scale, long mantissa)
		{
			return double.Parse(mantissa.ToString(CultureInfo.InvariantCulture) + "E" + signedScale(scale).ToString(CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		// The integral conversions drop any fraction (toward zero); a value out of the type's
		// range throws OverflowException.

		internal static long dbllong(int scale, long mantissa)
		{
			if (signedScale(scale) == 0)
				return mantissa;
			return (long)decimal.Truncate(toDecimal(scale, mantissa));
		}

		internal static int dblint(int scale, long mantissa)
		{
			return (int)decimal.Truncate(toDecimal(scale, mantissa));
		}

		internal static short dblshort(int scale, long mantissa)
		{
			return (short)decimal.Truncate(toDecimal(scale, mantissa));
		}

		internal static byte dblbyte(int scale, long mantissa)
		{
			return (byte)decimal.Truncate(toDecimal(scale, mantissa));
		}

		internal static byte dblubyte(int scale, long mantissa)
		{
			return (byte)decimal.Truncate(toDecimal(scale, mantissa));
		}

		internal static sbyte dblsbyte(int scale, long mantissa)
		{
			return (sbyte)decimal.Truncate(toDecimal(scale, mantissa));
		}

		internal static string lngstr(long value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}

		internal static string dblstr(int scale, long mantissa)
		{
			return canonical(mantissa.ToString(CultureInfo.InvariantCulture), signedScale(scale));
		}

		/// <summary>
		/// The same text as dblstr, for a mantissa too wide for a long.
		/// </summary>
		internal static string scaledDecimaltoString(int scale, decimal mantissa)
		{
			return canonical(decimal.Truncate(mantissa).ToString(CultureInfo.InvariantCulture), signedScale(scale));
		}

		/// <summary>
		/// Canonical text of digits × 10^scale; digits may start with '-'.
		/// </summary>
		private static string canonical(string digits, int scale)
		{
			bool negative = digits.StartsWith("-");
			if (negative)
				digits = digits.Substring(1);
			digits = digits.TrimStart('0');
			if (digits.Length == 0)
				return "0";
			StringBuilder sb = new StringBuilder();
			if (negative)
				sb.Append('-');
			if (scale >= 0)
			{
				sb.Append(digits);
				sb.Append('0', scale);
				return sb.ToString();
			}
			int point = digits.Length + scale;
			string integral = point > 0 ? digits.Substring(0, point) : "";
			string fraction = point > 0 ? digits.Substring(point) : new string('0', -point) + digits;
			fraction = fraction.TrimEnd('0');
			sb.Append(integral);
			if (fraction.Length > 0)
			{
				sb.Append('.');
				sb.Append(fraction);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Splits the number at the front of the text into its sign, integral digits, fraction
		/// digits and exponent.
		/// </summary>
		private static void scanNumber(byte[] buffer, int offset, int length, out bool negative, out string integral, out string fraction, out int exponent)
		{
			int end = offset + length;
			int i = offset;
			negative = false;
			while (i < end && (buffer[i] == '+' || buffer[i] == '-'))
			{
				if (buffer[i] == '-')
					negative = !negative;
				i++;
			}
			int start = i;
			while (i < end && buffer[i] >= '0' && buffer[i] <= '9')
				i++;
			integral = Encoding.ASCII.GetString(buffer, start, i - start);
			fraction = "";
			if (i < end && buffer[i] == '.')
			{
				start = ++i;
				while (i < end && buffer[i] >= '0' && buffer[i] <= '9')
					i++;
				fraction = Encoding.ASCII.GetString(buffer, start, i - start);
			}
			exponent = 0;
			if ((integral.Length > 0 || fraction.Length > 0) && i < end && (buffer[i] == 'E' || buffer[i] == 'e'))
			{
				int j = i + 1;
				bool negativeExponent = false;
				if (j < end && (buffer[j] == '+' || buffer[j] == '-'))
				{
					negativeExponent = buffer[j] == '-';
					j++;
				}
				int value = 0;
				int digits = 0;
				while (j < end && buffer[j] >= '0' && buffer[j] <= '9')
				{
					if (value < 100000)
						value = value * 10 + (buffer[j] - '0');
					j++;
					digits++;
				}
				if (digits > 0)
					exponent = negativeExponent ? -value : value;
			}
		}

		/// <summary>
		/// Reads the number at the front of the text: the mantissa goes to result[0] and the power
		/// of ten is returned. Digits beyond what a long holds are dropped and counted in the
		/// power.
		/// </summary>
		internal static int parsenumb(byte[] buffer, int offset, int length, long[] result)
		{
			bool negative;
			string integral, fraction;
			int exponent;
			scanNumber(buffer, offset, length, out negative, out integral, out fraction, out exponent);
			long mantissa = 0;
			int scale = exponent - fraction.Length;
			string digits = (integral + fraction).TrimStart('0');
			bool full = false;
			for (int i = 0; i < digits.Length; i++)
			{
				int d = digits[i] - '0';
				if (!full && mantissa <= (long.MaxValue - d) / 10)
					mantissa = mantissa * 10 + d;
				else
				{
					full = true;
					scale++;
				}
			}
			result[0] = negative ? -mantissa : mantissa;
			return scale;
		}

		private static string numberText(byte[] buffer, int offset, int length)
		{
			bool negative;
			string integral, fraction;
			int exponent;
			scanNumber(buffer, offset, length, out negative, out integral, out fraction, out exponent);
			if (integral.Length == 0 && fraction.Length == 0)
				return "0";
			return (negative ? "-" : "") + (integral.Length == 0 ? "0" : integral) + (fraction.Length > 0 ? "." + fraction : "") + (exponent != 0 ? "E" + exponent.ToString(CultureInfo.InvariantCulture) : "");
		}

		internal static double parsedblb(byte[] buffer, int offset, int length)
		{
			return double.Parse(numberText(buffer, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		internal static decimal parsedecb(byte[] buffer, int offset, int length)
		{
			return decimal.Parse(numberText(buffer, offset, length), NumberStyles.Float, CultureInfo.InvariantCulture);
		}

		private static int digitsAt(byte[] buffer, int offset, int count)
		{
			int value = 0;
			for (int i = 0; i < count; i++)
				value = value * 10 + (buffer[offset + i] - '0');
			return value;
		}

		/// <summary>
		/// Reads "yyyy-mm-dd" into date[0] year, date[1] month, date[2] day and returns the offset
		/// after it.
		/// </summary>
		internal static int readDateb(byte[] buffer, int offset, int length, int[] date)
		{
			date[0] = digitsAt(buffer, offset, 4);
			date[1] = digitsAt(buffer, offset + 5, 2);
			date[2] = digitsAt(buffer, offset + 8, 2);
			return offset + 10;
		}

		/// <summary>
		/// Reads "hh:mm:ss" with an optional fraction of up to nine digits into time[0] hours,
		/// time[1] minutes, time[2] seconds, time[3] milliseconds and time[4] the further 100 ns
		/// ticks, and returns the offset after it.
		/// </summary>
		internal static int readTimeb(byte[] buffer, int offset, int length, int[] time)
		{
			int end = offset + length;
			time[0] = digitsAt(buffer, offset, 2);
			time[1] = digitsAt(buffer, offset + 3, 2);
			time[2] = digitsAt(buffer, offset + 6, 2);
			time[3] = 0;
			if (time.Length > 4)
				time[4] = 0;
			int i = offset + 8;
			if (i < end && buffer[i] == '.')
			{
				i++;
				int nanos = 0;
				int digits = 0;
				while (i < end && buffer[i] >= '0' && buffer[i] <= '9')
				{
					if (digits < 9)
					{
						nanos = nanos * 10 + (buffer[i] - '0');
						digits++;
					}
					i++;
				}
				for (; digits < 9; digits++)
					nanos *= 10;
				time[3] = nanos / 1000000;
				if (time.Length > 4)
					time[4] = (nanos % 1000000) / 100;
			}
			return i;
		}

		/// <summary>
		/// Reads "yyyy-mm-dd hh:mm:ss[.fffffffff]": the date as readDateb does, the time as
		/// readTimeb does.
		/// </summary>
		internal static void readTimestampb(byte[] buffer, int offset, int length, int[] date, int[] time)
		{
			readDateb(buffer, offset, length, date);
			readTimeb(buffer, offset + 11, length - 11, time);
		}
	}
}
