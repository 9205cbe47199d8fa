using System;

namespace InterSystems.Data.CacheClient.List
{
    /// <summary>
    /// Utility APIs for encoding and decoding the Cache list structure.
    /// </summary>
    /// <remarks>
    /// These APIs may be used to convert decode the Cache list binary data into client data, or encode client data into
    /// the Cache list binary. This binary may be communicated to a Cache server, which will decode it into data structures
    /// on the server.
    /// <p> Using the Cache list mechanisms are the most efficient way to communicate with the Cache server.
    /// </p>
    /// </remarks>
    public class CacheList
    {
        /// <summary>
        /// Decodes the element at iOffsetLE into it and returns the offset of the element after it.
        /// The first byte picks the header form: 0 starts an extended length, 1 is a bare null, and
        /// any other value is the whole element length counting the length byte and the type byte.
        /// </summary>
        public static int GetListElement(int iOffsetLE, ListItem it)
        {
            int j;
            byte b = it.buffer[iOffsetLE];
            switch (b)
            {
                case 0:
                    //4-byte prefix case
                    {
                        // The 16-bit little-endian length follows the 0 byte. A value of 0 means
                        // the length is too large for 16 bits, and a 32-bit length follows
                        // instead.
                        j = ((it.buffer[iOffsetLE + 1] & 255) | ((it.buffer[iOffsetLE + 2] & 255) << 8));
                        iOffsetLE += 3;
                        if (0 == j)
                        {
                            j = (it.buffer[iOffsetLE] & 255) | ((it.buffer[iOffsetLE + 1] & 255) << 8)
                                | ((it.buffer[iOffsetLE + 2] & 255) << 16) | ((it.buffer[iOffsetLE + 3] & 255) << 24);
                            iOffsetLE += 4;
                        }
                        // The length read here counts the type byte, which is taken off before
                        // dataLength is set.
                        j--;
                        it.type = it.buffer[iOffsetLE++];
                        it.isNull = false;
                        // Sets dataOffset, dataLength and nextOffset together, so callers can skip
                        // to nextOffset without looking at the data.
                        return it.nextOffset = ((it.dataOffset = iOffsetLE) + (it.dataLength = j));
                    }
                case 1:
                    //null case
                    {
                        it.dataLength = 0;
                        it.isNull = true;
                        // A null has no type byte and no data, so dataOffset points at the marker
                        // byte itself and the next element starts one byte later.
                        it.dataOffset = iOffsetLE++;
                        it.type = ITEM_UNDEF;
                        return it.nextOffset = iOffsetLE;
                    }
                default:
                    //1-byte prefix case
                    {
                        // Takes off the length byte and the type byte. For example, 05 01 'a' 'b'
                        // 'c' gives 3 data bytes.
                        j = ((it.buffer[iOffsetLE++]) & 255) - 2;
                        it.type = it.buffer[iOffsetLE++];
                        // An ASCII element with no data bytes (02 01) is how stuffNull writes a
                        // null. The empty string is written differently, as 03 01 00.
                        if (j == 0 && it.type == ITEM_ASCII)
                        {
                            it.isNull = true;
                        }
                        else
                        {
                            it.isNull = false;
                        }
                        return it.nextOffset = (it.dataLength = j) + (it.dataOffset = iOffsetLE);
                    }
            }
        }

        /// <summary>
        /// Walks past one element without filling a ListItem. Its header rules must stay in step
        /// with GetListElement, or callers that mix the two will land on different offsets.
        /// </summary>
        public static int Next(byte[] buffer, int iOffsetLE)
        {
            int j;
            byte b = buffer[iOffsetLE];
            switch (b)
            {
                case 0:
                    {
                        j = (buffer[iOffsetLE + 1] & 255) | ((buffer[iOffsetLE + 2] & 255) << 8);
                        iOffsetLE += 3;
                        if (0 == j)
                        {
                            j = (buffer[iOffsetLE] & 255) | ((buffer[iOffsetLE + 1] & 255) << 8)
                                | ((buffer[iOffsetLE + 2] & 255) << 16) | ((buffer[iOffsetLE + 3] & 255) << 24);
                            iOffsetLE += 4;
                        }
                        return iOffsetLE + j;
                    }
                case 1:
                    {
                        return iOffsetLE = iOffsetLE + 1;
                    }
                default:
                    {
                        // Skips the length byte and then the type byte; j already excludes both.
                        j = ((buffer[iOffsetLE++]) & 255) - 2;
                        iOffsetLE++;
                        return iOffsetLE + j;
                    }
            }
        }

        /// <summary>
        /// Compared by reference in GetString and SetString, so callers must pass these same
        /// instances to get the fast Latin-1 and UTF-16 paths.
        /// </summary>
        public static System.Text.Encoding LATIN1LOCALE = System.Text.Encoding.GetEncoding("LATIN1");

        internal static System.Text.Encoding UNICODELOCALE = System.Text.Encoding.Unicode;

        /// <summary>
        /// Gregorian calendar used for all dates decoded from text, so results do not depend on the
        /// culture of the current thread.
        /// </summary>
        private static System.Globalization.Calendar CALENDAR_DEFAULT = new System.Globalization.GregorianCalendar();

        /// <summary>
        /// Type codes as they appear in the type byte after the length header. ITEM_UNDEF is never
        /// written; it only marks a decoded null.
        /// </summary>
        public const sbyte ITEM_UNDEF = -1;
        public const sbyte ITEM_PLACEHOLDER = 0;
        public const sbyte ITEM_ASCII = 1;
        public const sbyte ITEM_UNICODE = 2;
        public const sbyte ITEM_XUNICODE = 3;
        public const sbyte ITEM_POSINT = 4;
        public const sbyte ITEM_NEGINT = 5;
        public const sbyte ITEM_POSNUM = 6;
        public const sbyte ITEM_NEGNUM = 7;
        public const sbyte ITEM_DOUBLE = 8;

        /// <summary>
        /// Convert the list item binary data into a System.String.  All data types are handled and converted to their string representation.
        /// </summary>
        /// <param name="it">The list item to convert into a String</param>
        /// <param name="locale">The Encoding for this item</param>
        /// <returns>A String representing this list item.</returns>
        public static string GetString(ListItem it, System.Text.Encoding locale)
        {
            // Nulls come back as null and never reach the type switch.
            if (it.isNull)
            {
                return null;
            }
            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    if (it.dataLength == 1 && it.buffer[it.dataOffset] == 0)
                    {
                        return "";
                    }
                    else
                    {
                        try
                        {
                            // Treats the Unicode locale like Latin-1 here. ASCII-typed data is one
                            // byte per character, so each byte maps straight to the char with the
                            // same code.
                            if (locale == null || UNICODELOCALE == locale || LATIN1LOCALE == locale)
                            {
                                return grabLatin1String(it.buffer, it.dataOffset, it.dataLength);
                            }
                            else
                            {
                                return locale.GetString(it.buffer, it.dataOffset, it.dataLength);
                            }
                        }
                        catch (System.Exception)
                        {
                            throw new CacheException(new CacheError("Cannot convert using server locale: unsupported Encoding:" + locale,
                                "S2208"));
                        }
                    }
                }
                case 2:
                {
                    // ITEM_UNICODE
                    return grabUnicodeString(it.buffer, it.dataOffset, it.dataLength);
                }

                case 4:
                {
                    // ITEM_POSINT
                    if (it.dataLength >= 8)
                    {
                        if (it.dataLength != 8 || it.buffer[it.dataOffset + 7] <= 0)
                        {
                            return grabBigInteger(it.buffer, it.dataOffset, it.dataLength, false).ToString();
                        }
                    }
                    return ListUtil.lngstr(grabPosLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 5:
                {
                    // ITEM_NEGINT
                    if (it.dataLength >= 8)
                    {
                        if (it.dataLength != 8 || it.buffer[it.dataOffset + 7] <= 0)
                        {
                            return grabBigInteger(it.buffer, it.dataOffset, it.dataLength, true).ToString();
                        }
                    }
                    return ListUtil.lngstr(grabNegLong(it.buffer, it.dataOffset, it.dataLength));
                }
                // In the scaled number types, the first data byte is the scale and the remaining
                // bytes are the integer mantissa.
                case 6:
                {
                    // ITEM_POSNUM
                    if (it.dataLength >= 9)
                    {
                        if (it.dataLength != 9 || it.buffer[it.dataOffset + 8] <= 0)
                        {
                            // The scale byte is passed through unchanged; only the mantissa is
                            // widened to decimal.
                            return ListUtil.scaledDecimaltoString(it.buffer[it.dataOffset], grabBigInteger(it.buffer, it.dataOffset + 1, it.dataLength - 1, false));
                        }
                    }
                    return ListUtil.dblstr(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 7:
                {
                    // ITEM_NEGNUM
                    if (it.dataLength >= 9)
                    {
                        if (it.dataLength != 9 || it.buffer[it.dataOffset + 8] >= 0)
                        {
                            return ListUtil.scaledDecimaltoString(it.buffer[it.dataOffset], grabBigInteger(it.buffer, it.dataOffset + 1, it.dataLength - 1, true));
                        }
                    }
                    return ListUtil.dblstr(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    return grabDouble(it.buffer, it.dataOffset, it.dataLength).ToString();
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1003"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a double.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a double</param>
        /// <returns>the item as a double.</returns>
        public static double GetDouble(ListItem it)
        {
            if (it.isNull)
            {
                return 0.0;
            }

            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    return ListUtil.parsedblb(it.buffer, it.dataOffset, it.dataLength);
                }

                case 4:
                {
                    // ITEM_POSINT
                    return grabPosLong(it.buffer, it.dataOffset, it.dataLength);
                }
                case 5:
                {
                    // ITEM_NEGINT
                    return grabNegLong(it.buffer, it.dataOffset, it.dataLength);
                }
                case 6:
                {
                    // ITEM_POSNUM
                    return ListUtil.dbl2dbl(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 7:
                {
                    // ITEM_NEGNUM
                    return ListUtil.dbl2dbl(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    return (double)grabDouble(it.buffer, it.dataOffset, it.dataLength);
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a float.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a float</param>
        /// <returns>the item as a float.</returns>
        public static float GetFloat(ListItem it)
        {
            // Narrows after decoding to double, so precision is lost once, at the end.
            return (float)GetDouble(it);
        }

        /// <summary>
        /// Convert the list item into an int.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into an int</param>
        /// <returns>the item as an int.</returns>
        public static int GetInt(ListItem it)
        {
            if (it.isNull)
            {
                return 0;
            }

            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    long[] v = new long[1];
                    int n = ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, v);
                    return ListUtil.dblint(n, v[0]);
                }

                case 4:
                {
                    // ITEM_POSINT
                    return ListUtil.dblint(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 5:
                {
                    // ITEM_NEGINT
                    return ListUtil.dblint(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 6:
                {
                    // ITEM_POSNUM
                    return ListUtil.dblint(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 7:
                {
                    // ITEM_NEGNUM
                    return ListUtil.dblint(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    double x = grabDouble(it.buffer, it.dataOffset, it.dataLength);
                    // The round-trip comparison turns any fractional or out-of-range double into
                    // an InvalidCastException instead of silently truncating it. For example, 2.5
                    // casts to 2, and 2 != 2.5, so it throws.
                    int n = (int)x;
                    if (((double)n) != x)
                    {
                        throw new System.InvalidCastException("Data is truncated");
                    }
                    return n;
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a short.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a short</param>
        /// <returns>the item as a short.</returns>
        public static short GetShort(ListItem it)
        {
            if (it.isNull)
            {
                return 0;
            }

            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    long[] v = new long[1];
                    int n;
                    n = ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, v);
                    return ListUtil.dblshort(n, v[0]);
                }
                case 4:
                {
                    // ITEM_POSINT
                    return ListUtil.dblshort(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 5:
                {
                    // ITEM_NEGINT
                    return ListUtil.dblshort(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 6:
                {
                    // ITEM_POSNUM
                    return ListUtil.dblshort(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 7:
                {
                    // ITEM_NEGNUM
                    return ListUtil.dblshort(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    double x = grabDouble(it.buffer, it.dataOffset, it.dataLength);
                    short n = (short)x;
                    if (((double)n) != x)
                    {
                        throw new System.InvalidCastException("Data is truncated");
                    }
                    return n;
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a long.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a long</param>
        /// <returns>the item as a long.</returns>
        public static long GetLong(ListItem it)
        {
            if (it.isNull)
            {
                return 0;
            }

            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    long[] v = new long[1];
                    int n;
                    n = ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, v);
                    return ListUtil.dbllong(n, v[0]);
                }

                case 4:
                {
                    // ITEM_POSINT
                    return grabPosLong(it.buffer, it.dataOffset, it.dataLength);
                }

                case 5:
                {
                    // ITEM_NEGINT
                    return grabNegLong(it.buffer, it.dataOffset, it.dataLength);
                }
                case 6:
                {
                    // ITEM_POSNUM
                    return ListUtil.dbllong(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 7:
                {
                    // ITEM_NEGNUM
                    return ListUtil.dbllong(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    double x = grabDouble(it.buffer, it.dataOffset, it.dataLength);
                    long n = (long)x;
                    if (x != (double)n)
                    {
                        throw new System.InvalidCastException("Data was truncated");
                    }
                    return n;
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a decimal.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a decimal</param>
        /// <returns>the item as a decimal.</returns>
        public static decimal GetBigDecimal(ListItem it)
        {
            if (it.isNull)
            {
                return new decimal(0);
            }
            switch (it.type)
            {
                case 1:
                {
                    return ListUtil.parsedecb(it.buffer, it.dataOffset, it.dataLength);
                }
                case 4:
                {
                    return grabBigDecimal(it.buffer, it.dataOffset, it.dataLength, 0, false);
                }
                case 5:
                {
                    return grabBigDecimal(it.buffer, it.dataOffset, it.dataLength, 0, true);
                }
                case 6:
                {
                    // The scale byte is read as an unsigned byte and handed to grabBigDecimal as
                    // the decimal scale.
                    return grabBigDecimal(it.buffer, it.dataOffset + 1, it.dataLength - 1, (int)it.buffer[it.dataOffset], false);
                }
                case 7:
                {
                    return grabBigDecimal(it.buffer, it.dataOffset + 1, it.dataLength - 1, (int)it.buffer[it.dataOffset], true);
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    double x = grabDouble(it.buffer, it.dataOffset, it.dataLength);
                    // This conversion is exact only to the roughly 15 significant digits a double
                    // carries.
                    decimal value = (decimal)x;
                    return value;
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a decimal with scale applied.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a decimal with a scale</param>
        /// <param name="scale">The number of decimal places to be included in result</param>
        /// <returns>the item as a decimal with a scale.</returns>
        public static decimal GetBigDecimal(ListItem it, int scale)
        {
            decimal value = GetBigDecimal(it);
            // Zero returns a plain 0 with no scale at all, rather than one padded to the requested
            // places.
            if (value == new decimal(0))
            {
                return new decimal(0);
            }

            // My .NET Frameworks Decimal uses the a scale factor and a 96 bit integer.
            // The scale factor is a value between 0 and 28.

            // round first and set value
            decimal valueRounded = decimal.Round(value, scale);
            int[] bits = decimal.GetBits(valueRounded);
            // Bits 16 to 23 of the flags word hold the decimal scale, 0 to 28. The mask keeps the
            // low five bits, which are enough for that range.
            int valueScale = (bits[3] >> 16) & 0x001F;
            if (valueScale >= scale)
            {
                // scale already at or greater than expected
                return valueRounded;
            }

            // check for insignificant digits - if we cannot add required scale, truncate decimal as is
            decimal tmpValue = (bits[2] * new decimal(4294967296L) * new decimal(4294967296L)) + (bits[1] * new decimal(4294967296L)) + bits[0];
            int valueSize = 0;
            if (valueRounded != new decimal(0))
            {
                for (decimal x = tmpValue; (x >= 1); x = x / 10)
                {
                    valueSize++;
                }
            }
            else
            {
                valueSize = valueScale + 1;
            }

            // These are the free digit positions left after padding. A decimal holds at most 28
            // digits after the point, and each added place costs one digit. For example, 1.5 asked
            // for 3 places: 28 - 3 + 1 - 2 = 24, which is plenty.
            int spaceLeft = 28 - scale + valueScale - valueSize;

            // scale forcibly if not enough space
            if (spaceLeft < 0)
            {
                // Cuts the requested scale so the padded mantissa still fits.
                scale += spaceLeft;
            }

            // moving decimal point set to new scale
            for (int i = valueScale; i < scale; i++)
            {
                // Decimal multiplication keeps the scale and grows the mantissa. For example, 1.5
                // becomes 15.0 and then 150.0, so the mantissa is 1500.
                valueRounded *= 10;
            }

            bits = decimal.GetBits(valueRounded);
            // Reuses the grown mantissa with the target scale, which shifts the point back. For
            // example, mantissa 1500 at scale 3 is 1.500, the original value with padded zeros.
            return new decimal(bits[0], bits[1], bits[2], ((valueRounded > new System.Decimal(0)) ? false : true), (byte)scale);
        }

        /// <summary>
        /// Convert the list item into a boolean.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a boolean</param>
        /// <returns>the item as a boolean.</returns>
        public static bool GetBoolean(ListItem it)
        {
            if (it.isNull)
            {
                return false;
            }
            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    long[] v = new long[1];
                    int n;
                    n = ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, v);
                    if (v[0] != 0)
                    {
                        return true;
                    }
                    return false;
                }

                case 4:
                {
                    // ITEM_POSINT
                    if (it.dataLength < 8 || (it.dataLength == 8 && it.buffer[it.dataOffset + 7] > 0))
                    {
                        if (grabPosLong(it.buffer, it.dataOffset, it.dataLength) != 0)
                        {
                            return true;
                        }
                        return false;
                    }
                    else
                    {
                        decimal n2 = grabBigInteger(it.buffer, it.dataOffset, it.dataLength, false);
                        if (!n2.Equals(decimal.Parse("0", System.Globalization.NumberStyles.Any)))
                        {
                            return true;
                        }
                        return false;
                    }
                }

                // A NEGINT or NEGNUM element always decodes to a negative value, which can never
                // be zero, so the result is true without reading the bytes.
                case 5:
                // ITEM_NEGINT
                case 7:
                {
                    // ITEM_NEGNUM
                    return true;
                }

                case 6:
                {
                    // ITEM_POSNUM
                    if (grabPosLong(it.buffer, it.dataOffset, it.dataLength) != 0)
                    {
                        return true;
                    }
                    return false;
                }

                case 8:
                {
                    // ITEM_DOUBLE
                    if (grabDouble(it.buffer, it.dataOffset, it.dataLength) != 0)
                    {
                        return true;
                    }
                    return false;
                }

                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid boolean: item = ITEM_UNICODE", "22008", 22008));
                }

                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a byte.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a byte</param>
        /// <returns>the item as a byte.</returns>
        public static byte GetOneByte(ListItem it)
        {
            if (it.isNull)
            {
                return 0;
            }

            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    long[] v = new long[1];
                    int n;
                    n = ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, v);
                    return ListUtil.dblbyte(n, v[0]);
                }
                case 4:
                {
                    // ITEM_POSINT
                    return ListUtil.dblbyte(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 5:
                {
                    // ITEM_NEGINT
                    return ListUtil.dblbyte(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength));
                }
                case 6:
                {
                    // ITEM_POSNUM
                    return ListUtil.dblbyte(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 7:
                {
                    // ITEM_NEGNUM
                    return ListUtil.dblbyte(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1));
                }
                case 8:
                {
                    // ITEM_DOUBLE
                    double x = grabDouble(it.buffer, it.dataOffset, it.dataLength);
                    byte n = (byte)x;
                    if (((double)n) != x)
                    {
                        throw new System.InvalidCastException("Data is truncated");
                    }
                    return n;
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid number; item = ITEM_UNICODE", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item as a byte[].
        /// </summary>
        /// <param name="it">The list item to convert into a byte[]</param>
        /// <returns>the item as a byte[].</returns>
        public static byte[] GetByteArray(ListItem it)
        {
            // Null returns null, while a single zero byte, the empty-string encoding, returns an
            // empty array.
            if (it.isNull)
            {
                return null;
            }

            if (it.dataLength == 1 && it.buffer[it.dataOffset] == 0)
            {
                return new byte[0];
            }

            // Copies the bytes out, so the result stays valid after the list buffer is reused.
            byte[] newBytes = new byte[it.dataLength];
            ListUtil.copyByteArray(it.buffer, it.dataOffset, newBytes, 0, it.dataLength);
            return newBytes;
        }

        /// <summary>
        /// Convert the list item into a DateTime object using only the year, month, and day.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a DateTime</param>
        /// <returns>the item as a DateTime object.</returns>
        public static System.DateTime GetDate(ListItem it)
        {
            if (it.isNull)
            {
                // A null date decodes to the CacheDateTime minimum, not to an exception.
                return (System.DateTime)CacheTypes.CacheDateTime.MinValue;
            }
            int[] v = new int[3];
            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    if (it.dataLength >= 10)
                    {
                        ListUtil.readDateb(it.buffer, it.dataOffset, it.dataLength, v);
                    }
                    else
                    {
                        throw new CacheException(new CacheError("Invalid Date", "22008", 22008));
                    }
                    return new DateTime(v[0], v[1], v[2], 0, 0, 0, 0, CALENDAR_DEFAULT);
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid Date", "22008", 22008));
                }
                case 4:
                {
                    // ITEM_POSINT
                    return new System.DateTime(1840, 12, 31) + new System.TimeSpan(ListUtil.dblint(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)), 0, 0, 0);
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a TimeSpan object using only the hours, minutes, and seconds.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a TimeSpan</param>
        /// <returns>the item as a TimeSpan object.</returns>
        public static System.TimeSpan GetTime(ListItem it)
        {
            if (it.isNull)
            {
                // A null time is TimeSpan.MinValue, not zero, so midnight stays distinguishable
                // from null.
                return System.TimeSpan.MinValue;
            }
            int[] v = new int[5];
            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    if (it.dataLength >= 19)
                    {
                        // old timestamp format: yyyy-MM-dd hh:mm:ss
                        if (it.buffer[it.dataOffset + 10] != 32)
                        {
                            throw new CacheException(new CacheError("Invalid Timestamp", "22008", 22008));
                        }
                        // Changes the caller's ListItem in place: after this call its offset and
                        // length cover only the time part.
                        it.dataLength -= 11;
                        it.dataOffset += 11;
                    }
                    if (it.dataLength >= 8)
                    {
                        it.dataOffset = ListUtil.readTimeb(it.buffer, it.dataOffset, it.dataLength, v);
                        // The fourth value from readTimeb goes into the milliseconds argument.
                        return new System.TimeSpan(0, v[0], v[1], v[2], v[3]);
                    }
                    else
                    {
                        throw new CacheException(new CacheError("Invalid Time", "22008", 22008));
                    }
                }
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                {
                    throw new CacheException(new CacheError("Incorrect list format for Time, type: " + it.type, "S1000"));
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid Date", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Convert the list item into a DateTime object using all the Information given.  If the item is a string, and not a valid Number, a CacheMalformedInputException.
        /// </summary>
        /// <param name="it">The list item to convert into a DateTime</param>
        /// <returns>the item as a DateTime object.</returns>
        public static System.DateTime GetTimestamp(ListItem it)
        {
            if (it.isNull)
            {
                return (System.DateTime)CacheTypes.CacheDateTime.MinValue;
            }
            int[] v1 = new int[3];
            int[] v2 = new int[5];
            switch (it.type)
            {
                case 1:
                {
                    // ITEM_ASCII
                    if (it.dataLength >= 19)
                    {
                        ListUtil.readTimestampb(it.buffer, it.dataOffset, it.dataLength, v1, v2);
                        // The fifth value is added as raw ticks after the DateTime is built, so
                        // fractions finer than a millisecond survive.
                        return new DateTime(v1[0], v1[1], v1[2], v2[0], v2[1], v2[2], v2[3], CALENDAR_DEFAULT).AddTicks((long)v2[4]);
                    }
                    else if (it.dataLength >= 10)
                    {
                        ListUtil.readDateb(it.buffer, it.dataOffset, it.dataLength, v1);
                        return new DateTime(v1[0], v1[1], v1[2], 0, 0, 0, 0, CALENDAR_DEFAULT);
                    }
                    else if (it.dataLength >= 8)
                    {
                        it.dataOffset = ListUtil.readTimeb(it.buffer, it.dataOffset, it.dataLength, v2);
                        return new DateTime(1, 1, 1, v2[0], v2[1], v2[2], v2[3], CALENDAR_DEFAULT);
                    }
                    else
                    {
                        throw new CacheException(new CacheError("Invalid Timestamp", "22008", 22008));
                    }
                }
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                {
                    throw new CacheException(new CacheError("Incorrect list format, type: " + it.type, "S1000"));
                }
                case 2:
                {
                    // ITEM_UNICODE
                    throw new CacheException(new CacheError("Invalid Timestamp", "22008", 22008));
                }
                default:
                {
                    throw new CacheException(new CacheError("Incorrect list format, unknown type: " + it.type, "S1000"));
                }
            }
        }

        /// <summary>
        /// Maps each byte to the char with the same code, 0 to 255, which is exactly Latin-1 and
        /// needs no Encoding lookup.
        /// </summary>
        private static string grabLatin1String(byte[] buffer, int offset, int length)
        {
            char[] s = new char[length];
            for (int j = 0; j < length; j++)
            {
                s[j] = (char)(buffer[offset++]);
            }
            return new string(s);
        }

        private static decimal grabBigDecimal(byte[] buffer, int offset, int length, int scale, bool sign)
        {
            // The integer is built first and the scale is applied afterwards by ListUtil.
            decimal bigInt = grabBigInteger(buffer, offset, length, sign);
            return ListUtil.remainingPositiveScale(bigInt, scale);
        }

        /// <summary>
        /// Builds a decimal from up to 12 little-endian bytes, the 96 bits a decimal mantissa
        /// holds.
        /// </summary>
        private static decimal grabBigInteger(byte[] buffer, int offset, int length, bool sign)
        {
            int[] bits = { 0, 0, 0, 0 };

            /*
			negative & empty OR negative & positive(first bit at sign position) --> 1 else 0
			if (empty OR first bit at sign position) --> make two's complement
			*/
            if ((length == 0) || (sign ^ (buffer[offset + length - 1] < 0)))
            {
                // For negative input the sign goes in the flags word, and the magnitude is formed
                // as two's complement: every byte is inverted and 1 is added. bits[0] starts at 1
                // for that reason. For example, the single byte FF inverts to 0 and plus 1 gives
                // magnitude 1, so the result is -1.
                bits[3] = (sign) ? System.Int32.MinValue : 0;
                if (sign || length != 0)
                {
                    ++bits[0];
                    for (int i = 0; i < length; ++i)
                    {
                        bits[i / 4] += ((~buffer[offset++]) & 0xFF) << (8 * (i % 4));
                    }
                }
            }
            else
            {
                for (int i = 0; i < length; ++i)
                {
                    bits[i / 4] += buffer[offset++] << (8 * (i % 4));
                }
            }
            
            return new decimal(bits);
        }

        private static double grabDouble(byte[] buffer, int offset, int length)
        {
            if (System.BitConverter.IsLittleEndian)
            {
                // The wire order is little-endian, so on little-endian hosts the 8 bytes are read
                // in place.
                return System.BitConverter.ToDouble(buffer, offset);
            }
            else
            {
                // Reverses the bytes on big-endian hosts so BitConverter sees the host byte order.
                byte[] bytes = new byte[8];
                ListUtil.copyByteArray(buffer, offset, bytes, 0, length);
                System.Array.Reverse(bytes, 0, length);
                return System.BitConverter.ToDouble(bytes, 0);
            }
        }

        /// <summary>
        /// Reads a negative integer stored with only its low bytes. The missing high bytes are
        /// implied to be FF.
        /// </summary>
        private static long grabNegLong(byte[] buffer, int offset, int length)
        {
            if (length == 1)
            {
                // Sign-extends one byte. For example, FE gives -2, and 00 gives -256.
                return (buffer[offset] & 255) | -256;
            }
            else if (length == 0)
            {
                // With no data bytes the value is -1, which stuffNegInt and stuffNegLong write as
                // zero bytes.
                return (-1);
            }
            longConvert convert = new longConvert();
            // Starting at -1 fills all eight bytes with FF, so every byte not overwritten below
            // acts as sign extension.
            convert.m_long = -1;
            switch (length)
            {
                case 8:
                {
                    // The overlay maps m_byte0 to the low byte of m_long only on a little-endian
                    // host.
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    convert.m_byte5 = buffer[offset++];
                    convert.m_byte6 = buffer[offset++];
                    convert.m_byte7 = buffer[offset++];
                    break;
                }
                case 7:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    convert.m_byte5 = buffer[offset++];
                    convert.m_byte6 = buffer[offset++];
                    break;
                }
                case 6:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    convert.m_byte5 = buffer[offset++];
                    break;
                }
                case 5:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    break;
                }
                case 4:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    break;
                }
                case 3:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    break;
                }
                case 2:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    break;
                }
                case 1:
                {
                    convert.m_byte0 = buffer[offset++];
                    break;
                }
            }
            return convert.m_long;
        }

        private static long grabPosLong(byte[] buffer, int offset, int length)
        {
            if (length == 1)
            {
                return (buffer[offset] & 255);
            }
            else if (length == 0)
            {
                return 0;
            }
            longConvert convert = new longConvert();
            // Starting at 0 zero-extends the bytes that are not written below.
            convert.m_long = 0;
            switch (length)
            {
                case 8:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    convert.m_byte5 = buffer[offset++];
                    convert.m_byte6 = buffer[offset++];
                    convert.m_byte7 = buffer[offset++];
                    break;
                }
                case 7:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    convert.m_byte5 = buffer[offset++];
                    convert.m_byte6 = buffer[offset++];
                    break;
                }
                case 6:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    convert.m_byte5 = buffer[offset++];
                    break;
                }
                case 5:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    convert.m_byte4 = buffer[offset++];
                    break;
                }
                case 4:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    convert.m_byte3 = buffer[offset++];
                    break;
                }
                case 3:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    convert.m_byte2 = buffer[offset++];
                    break;
                }
                case 2:
                {
                    convert.m_byte0 = buffer[offset++];
                    convert.m_byte1 = buffer[offset++];
                    break;
                }
                case 1:
                {
                    convert.m_byte0 = buffer[offset++];
                    break;
                }
            }
            return convert.m_long;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Pack = 1)]
        internal struct arrayConvert
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal byte[] m_bytes;
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal char[] m_chars;
        }

        private static string grabUnicodeString(byte[] buffer, int offset, int length)
        {
            // Two bytes make one UTF-16 code unit, and an odd trailing byte is dropped. BlockCopy
            // copies in host byte order, so the wire data is read as little-endian UTF-16 on
            // little-endian hosts.
            char[] charArray = new char[length / 2];
            System.Buffer.BlockCopy(buffer, offset, charArray, 0, charArray.Length * 2);
            return new string(charArray);
        }

        /// <summary>
        /// Convert the s into a cache list element.  This list element will be encoded
        /// in either LATIN1 or UNICODE.  The locale will determine the encoding.  This is the
        /// preferred method, since it eliminates any conversion issues that may arise between
        /// the client and the server.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start from.</param>
        /// <param name="s">The string to add into the list</param>
        /// <param name="locale">The locale with which the String was encoded.</param>
        public static int SetString(byte[] buffer, int offset, string s, System.Text.Encoding locale)
        {
            // Throws on null before the null check in the overload below, because s.Length is read
            // first.
            return SetString(buffer, offset, s, s.Length, locale);
        }
        /// <summary>
        /// Writes s as 7-bit ASCII when possible. Otherwise it uses UTF-16 for a null or Unicode
        /// locale, or the given encoding for any other locale. Returns the offset after the
        /// element.
        /// </summary>
        public static int SetString(byte[] buffer, int offset, string s, int length, System.Text.Encoding locale)
        {
            try
            {
                if (s == null)
                {
                    return stuffNull(buffer, offset);
                }
                // The empty string gets its own three-byte form so it is not read back as null.
                if (length == 0)
                {
                    return stuffEmptyString(buffer, offset);
                }
                int newOffset = offset;
                // stuff7BitAscii may already have written a header and some bytes before it gives
                // up. The fallback writes again from newOffset and overwrites them.
                offset = stuff7BitAscii(buffer, offset, s, length);
                // a value of -1 means that chars 
                // over 127 were found in the string
                if (-1 == offset)
                {
                    if (locale == null || UNICODELOCALE == locale)
                    {
                        offset = stuffUnicode(buffer, newOffset, s, length);
                    }
                    else
                    {
                        offset = stuffAscii(buffer, newOffset, s, locale);
                    }
                }
                if (-1 == offset)
                {
                    throw new CacheException(new CacheError("Unable to encode string"));
                }
                return offset;
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Encode the "Undefined" (meaning 0 or 1 args) context. Whatever that is.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">Position at which to package the list</param>
        public static int SetUndefined(byte[] buffer, int offset)
        {
            // A lone 1 byte is the null marker that GetListElement decodes with isNull set.
            buffer[offset++] = 1;
            return offset;
        }

        /// <summary>
        /// Convert a byte[] into a cache list element.  The actual bytes will be stuffed into
        /// the list without character encoding, as with a SQL BINARY type.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        /// <param name="byteArrayValue">The byte[] to stuff into the list</param>
        public static int SetByteArray(byte[] buffer, int offset, byte[] byteArrayValue)
        {
            // Throws on null before the null check in the overload, because Length is read first.
            return SetByteArray(buffer, offset, byteArrayValue, byteArrayValue.Length);
        }
        public static int SetByteArray(byte[] buffer, int offset, byte[] byteArrayValue, int length)
        {
            try
            {
                if (byteArrayValue == null)
                {
                    return stuffNull(buffer, offset);
                }
                // Raw bytes are tagged as ASCII, so they decode back through GetByteArray or
                // GetString with no conversion.
                offset = addListLengthAndType(buffer, offset, length, ITEM_ASCII);
                ListUtil.copyByteArray(byteArrayValue, 0, buffer, offset, length);
                return (offset + length);
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Stuff a double as either an IEEE double or an ASCII representation of the Double.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        /// <param name="doubleValue">The double to stuff into the list</param>
        public static int SetDouble(byte[] buffer, int offset, double doubleValue, bool bIEEEDouble)
        {
            try
            {
                if (bIEEEDouble)
                {
                    return stuffDouble(buffer, offset, doubleValue);
                }
                else
                {
                    // Uses the invariant culture so the decimal separator is always '.', whatever
                    // the client's culture.
                    return stuffLatin1(buffer, offset, doubleValue.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                }
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Encode a long into this list element.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        /// <param name="longValue">The long to stuff into the list</param>
        public static int SetLong(byte[] buffer, int offset, long longValue)
        {
            try
            {
                // Negative values use the NEGINT form, whose stored bytes are sign-extended on
                // read, so small negatives take few bytes.
                if (longValue < 0)
                {
                    return stuffNegLong(buffer, offset, longValue);
                }
                return stuffPosLong(buffer, offset, longValue);
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Encode an int into this list element.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        /// <param name="intValue">The int to stuff into the list</param>
        public static int SetInt(byte[] buffer, int offset, int intValue)
        {
            try
            {
                if (intValue < 0)
                {
                    return stuffNegInt(buffer, offset, intValue);
                }
                return stuffPosInt(buffer, offset, intValue);
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Convert a boolean context into a list element.
        /// </summary>
        /// <remarks>
        /// The cache server stores a boolean as '1','0', or '' (empty). Any positive number
        /// is translated by the server into a boolean 'true'. Therefore we always set
        /// a one or zero.
        /// </remarks>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        /// <param name="b">The boolean to stuff into the list</param>
        public static int SetBool(byte[] buffer, int offset, bool b)
        {
            try
            {
                if (b)
                {
                    // Booleans go out as integer 1 or 0. Zero encodes with no data bytes.
                    return stuffPosInt(buffer, offset, 1);
                }
                else
                {
                    return stuffPosInt(buffer, offset, 0);
                }
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Undefine the value of the list element.
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        public static int setUndefined(byte[] buffer, int offset)
        {
            buffer[offset++] = 1;
            return offset;
        }

        /// <summary>
        /// Store a DateTime object into the list.  Always stuffs in LATIN1.
        /// Only the year, month, and day are encoded by this method
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start at</param>
        /// <param name="dt">The DateTime to encode into the list</param>
        public static int SetDate(byte[] buffer, int offset, System.DateTime dt)
        {
            try
            {
                if (dt == null)
                {
                    return stuffNull(buffer, offset);
                }
                return stuffLatin1(buffer, offset, dt.ToString("yyyy-MM-dd"));
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Store a DateTime object into the list.  Always stuffs in LATIN1.
        /// Only the hours, minutes, and seconds are encoded by this method
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start from</param>
        /// <param name="dt">The DateTime to encode into the list</param>
        public static int SetTime(byte[] buffer, int offset, System.DateTime dt)
        {
            try
            {
                if (dt == null)
                {
                    return stuffNull(buffer, offset);
                }
                return stuffLatin1(buffer, offset, dt.ToString("HH:mm:ss"));
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        }

        /// <summary>
        /// Store a DateTime object into the list.  Always stuffs in LATIN1.
        /// All of the Information gets encoded by this method
        /// </summary>
        /// <param name="buffer">The byte[] to add the list element to</param>
        /// <param name="offset">The position to start from</param>
        /// <param name="dt">The DateTime to encode into the list</param>
        public static int SetTimestamp(byte[] buffer, int offset, System.DateTime dt)
        {
            try
            {
                if (dt == null)
                {
                    return stuffNull(buffer, offset);
                }
                // Fractional seconds are written only when the millisecond part is non-zero. The
                // seven f characters carry full tick precision.
                if (dt.Millisecond == 0)
                {
                    return stuffLatin1(buffer, offset, dt.ToString("yyyy-MM-dd HH:mm:ss"));
                }
                else
                {
                    return stuffLatin1(buffer, offset, dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff"));
                }
            }
            catch (System.IndexOutOfRangeException x)
            {
                throw new CacheException(new CacheError("Data exceeds list buffer size!", "S1003"), (CacheADOConnection)null, x);
            }
        } //end SetTimestamp()

        public static int HorologFromTime(System.DateTime date)
        {
            // Seconds since midnight. For example, 01:00:30 gives 3630.
            int horolog = date.Hour * 3600 + date.Minute * 60 + date.Second;
            return horolog;
        }

        public static int HorologFromDate(System.DateTime date)
        {
            // Ticks divided by 10000 are milliseconds, and dividing by ONE_DAY gives whole days
            // since HOROLOG_ZERO.
            long horolog = (date.Ticks - HOROLOG_ZERO) / 10000 / ONE_DAY;
            return (int)horolog;
        }

        public static System.TimeSpan TimeFromHorolog(int horolog)
        {
            return new System.TimeSpan(horolog * TimeSpan.TicksPerSecond);
        }

        public static System.DateTime DateFromHorolog(int horolog)
        {
            // Days times milliseconds per day times 10000 gives ticks, offset by HOROLOG_ZERO.
            long date = horolog * 10000 * ONE_DAY + HOROLOG_ZERO;
            return new DateTime(date);
        }

        public static long PosixFromDate(System.DateTime date) // In microseconds
        {
            // Ticks divided by 10 are microseconds since the Unix epoch, which is POSIX_ZERO in
            // ticks.
            long posix = (date.Ticks - POSIX_ZERO) / 10;
            // Non-negative values get bit 60 set, and negative values get it cleared;
            // DateFromPosix undoes both.
            if (posix < 0) return posix & unchecked((long)TWO_SIXTY_NEG_REV);
            else return posix | TWO_SIXTY;
        }

        public static System.DateTime DateFromPosix(long posix)
        {
            long utc;
            if (posix >= 0)
                utc = posix ^ TWO_SIXTY;
            else
                utc = posix | unchecked((long)TWO_SIXTY_NEG);
            return new DateTime(POSIX_ZERO + utc * 10);
        }

        /// <summary>
        /// This is 2 to the power 60. The two unsigned constants are the masks used for negative
        /// values.
        /// </summary>
        public const long TWO_SIXTY = 1152921504606846976;
        public const ulong TWO_SIXTY_NEG = 17293822569102704640;
        public const ulong TWO_SIXTY_NEG_REV = 11529215046068469759;
        /// <summary>
        /// One day in milliseconds, not ticks.
        /// </summary>
        public const long ONE_DAY = 24 * 60 * 60 * 1000;
        public const long HOROLOG_ZERO = 580646880000000000;
        public const long POSIX_ZERO = 621355968000000000;

        /// <summary>
        /// Add the length and the type to the front of the byte[].
        /// </summary>
        /// <param name="buffer">The byte[] to add the length and type to.</param>
        /// <param name="off">The position at which to start.</param>
        /// <param name="len">The length of the data INCLUDING the 2 bytes that contain length and type.</param>
        /// <param name="type">The type of the item. </param>
        /// <seealso cref="ITEM_PLACEHOLDER"/>
        /// <seealso cref="ITEM_ASCII"/>
        /// <seealso cref="ITEM_UNICODE"/>
        /// <seealso cref="ITEM_XUNICODE"/>
        /// <seealso cref="ITEM_POSINT"/>
        /// <seealso cref="ITEM_NEGINT"/>
        /// <seealso cref="ITEM_POSNUM"/>
        /// <seealso cref="ITEM_NEGNUM"/>
        /// <seealso cref="ITEM_DOUBLE"/>
        internal static int addListLengthAndType(byte[] buffer, int off, int len, sbyte type)
        {
            if (len < 254)
            {
                len += 2;
                buffer[off + 0] = (byte)len;
                buffer[off + 1] = (byte)type;
                return off + 2;
            }
            else if (len < 65535)
            {
                // Medium form: a 0 byte, then a 16-bit little-endian length, then the type byte.
                len += 1;
                //followed by 2-byte length value
                buffer[off + 0] = 0;
                buffer[off + 1] = (byte)(len);
                buffer[off + 2] = unchecked((byte)(len >> 8));
                buffer[off + 3] = (byte)type;
                return off + 4;
            }
            else
            {
                // Long form: the header is a zero byte, then a zero 16-bit length, then the length
                // bytes, then the type byte.
                len += 1;
                buffer[off + 0] = 0;
                buffer[off + 1] = 0;
                buffer[off + 2] = 0;
                buffer[off + 3] = unchecked((byte)(len));
                buffer[off + 4] = (byte)(len >> 8);
                buffer[off + 5] = (byte)(len >> 16);
                buffer[off + 6] = unchecked((byte)(len >> 24));
                buffer[off + 7] = (byte)type;
                return off + 8;
            }
        } //end addListLengthAndType()

        internal static int stuffLatin1(byte[] buffer, int offset, string s)
        {
            return stuffLatin1(buffer, offset, s, s.Length);
        }
        /// <summary>
        /// Writes the low byte of each char. Chars above 255 lose their high byte.
        /// </summary>
        internal static int stuffLatin1(byte[] buffer, int offset, string s, int length)
        {
            int rawLength = length;
            offset = addListLengthAndType(buffer, offset, rawLength, ITEM_ASCII);
            for (int j = 0; j < rawLength; j++)
            {
                buffer[offset++] = unchecked((byte)s[(j)]);
            }
            return offset;
        }

        /// <summary>
        /// The single zero data byte distinguishes "" from null, which has no data byte.
        /// </summary>
        internal static int stuffEmptyString(byte[] buffer, int offset)
        {
            buffer[offset++] = 3; //length
            buffer[offset++] = 1; //ITEM_ASCII
            buffer[offset++] = 0; //empty
            return offset;
        } //end stuffEmptyString()

        internal static int stuffNull(byte[] buffer, int offset)
        {
            buffer[offset++] = 2; //length
            buffer[offset++] = 1;
            return offset;
        } //end stuffNull()

        internal static int stuffUnicode(byte[] buffer, int offset, string s)
        {
            return stuffUnicode(buffer, offset, s, s.Length);
        }
        internal static int stuffUnicode(byte[] buffer, int offset, string s, int length)
        {
            // Two bytes per char. BlockCopy writes them in host byte order, which
            // grabUnicodeString reads back the same way.
            int rawLength = length * 2;
            offset = addListLengthAndType(buffer, offset, rawLength, ITEM_UNICODE);
            System.Buffer.BlockCopy(s.ToCharArray(), 0, buffer, offset, rawLength);
            return offset + rawLength;
        } //end stuffUnicode

        public static int stuffAscii(byte[] buffer, int offset, string s, System.Text.Encoding locale)
        {
            if (locale == null)
            {
                locale = LATIN1LOCALE;
            }
            offset = addListLengthAndType(buffer, offset, locale.GetByteCount(s), ITEM_ASCII);
            try
            {
                offset += locale.GetBytes(s, 0, s.Length, buffer, offset);
            }
            catch (System.IO.IOException)
            {
                // This is probably due to a string that just can't be converted
                // to Ascii.  For example, Japanese JIS only converts about 1/3
                // of the values in the string.  For these recoverable situations 
                // (theoretically) we will just take the low byte of each character.
                int length = s.Length;
                for (int j = 0; j < length; j++)
                {
                    buffer[offset++] = unchecked((byte)s[(j)]);
                }
                return offset;
            }
            return offset;
        } //end stuffAscii

        /// <summary>
        /// Returns -1 on the first char above 127. The header and earlier bytes are already in the
        /// buffer by then, so the caller must rewrite from the original offset.
        /// </summary>
        public static int stuff7BitAscii(byte[] buffer, int offset, string s, int length)
        {
            int rawLength = length; //since we need byte[] but length reflects char[]
            offset = addListLengthAndType(buffer, offset, rawLength, ITEM_ASCII);
            for (int j = 0; j < rawLength; j++)
            {
                if (s[(j)] > 127) { return -1; }
                buffer[offset++] = unchecked((byte)s[(j)]);
            }
            return offset;
        } //end stuff7BitAscii

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Pack = 1, Size = 8)]
        internal struct dblConvert
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal double m_dbl;
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal long m_long;
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit, Pack = 1, Size = 8)]
        internal struct longConvert
        {
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal byte m_byte0;
            [System.Runtime.InteropServices.FieldOffset(1)]
            internal byte m_byte1;
            [System.Runtime.InteropServices.FieldOffset(2)]
            internal byte m_byte2;
            [System.Runtime.InteropServices.FieldOffset(3)]
            internal byte m_byte3;
            [System.Runtime.InteropServices.FieldOffset(4)]
            internal byte m_byte4;
            [System.Runtime.InteropServices.FieldOffset(5)]
            internal byte m_byte5;
            [System.Runtime.InteropServices.FieldOffset(6)]
            internal byte m_byte6;
            [System.Runtime.InteropServices.FieldOffset(7)]
            internal byte m_byte7;
            [System.Runtime.InteropServices.FieldOffset(0)]
            internal long m_long;
        }

        /// <summary>
        /// Writes the IEEE bits as little-endian bytes whatever the host order, matching what
        /// grabDouble expects.
        /// </summary>
        internal static int stuffDouble(byte[] buffer, int offset, double dbl)
        {
            dblConvert convert = new dblConvert();
            convert.m_long = 0;
            convert.m_dbl = dbl;
            long longValue = convert.m_long;
            int rawLength = 8;
            offset = addListLengthAndType(buffer, offset, rawLength, ITEM_DOUBLE);
            buffer[offset++] = unchecked((byte)longValue);
            buffer[offset++] = unchecked((byte)(longValue >> 8));
            buffer[offset++] = unchecked((byte)(longValue >> 16));
            buffer[offset++] = unchecked((byte)(longValue >> 24));
            buffer[offset++] = unchecked((byte)(longValue >> 32));
            buffer[offset++] = unchecked((byte)(longValue >> 40));
            buffer[offset++] = unchecked((byte)(longValue >> 48));
            buffer[offset++] = unchecked((byte)(longValue >> 56));
            return offset;
        }

        internal static int stuffNegInt(byte[] buffer, int offset, int intValue)
        {
            // Picks the fewest low-order bytes whose sign extension restores the value. -1 needs
            // none, -2 takes 1 byte (FE), and -256 takes 1 byte (00).
            int length = intValue < (-1 << 16) ? intValue < (-1 << 24) ? 4 : 3 : intValue < (-1 << 8) ? 2 : intValue < -1 ? 1 : 0;
            offset = addListLengthAndType(buffer, offset, length, ITEM_NEGINT);
            switch (length)
            {
                case 1: buffer[offset++] = unchecked((byte)intValue); break;
                case 2: buffer[offset++] = unchecked((byte)intValue); buffer[offset++] = unchecked((byte)(intValue >> 8)); break;
                case 3: buffer[offset++] = unchecked((byte)intValue); buffer[offset++] = unchecked((byte)(intValue >> 8));
                    buffer[offset++] = unchecked((byte)(intValue >> 16)); break;
                case 4: buffer[offset++] = unchecked((byte)intValue); buffer[offset++] = unchecked((byte)(intValue >> 8));
                    buffer[offset++] = unchecked((byte)(intValue >> 16)); buffer[offset++] = unchecked((byte)(intValue >> 24)); break;
            }
            return offset;
        }

        internal static int stuffPosInt(byte[] buffer, int offset, int intValue)
        {
            // Picks the fewest bytes that hold the value. 0 needs none, 255 takes 1 byte and 256
            // takes 2.
            int length = intValue > (1 << 16) - 1 ? intValue > (1 << 24) - 1 ? 4 : 3 : intValue > (1 << 8) - 1 ? 2 : intValue > 0 ? 1 : 0;
            offset = addListLengthAndType(buffer, offset, length, ITEM_POSINT);
            switch (length)
            {
                case 1: buffer[offset++] = unchecked((byte)intValue); break;
                case 2: buffer[offset++] = unchecked((byte)intValue); buffer[offset++] = unchecked((byte)(intValue >> 8)); break;
                case 3: buffer[offset++] = unchecked((byte)intValue); buffer[offset++] = unchecked((byte)(intValue >> 8));
                    buffer[offset++] = unchecked((byte)(intValue >> 16)); break;
                case 4: buffer[offset++] = unchecked((byte)intValue); buffer[offset++] = unchecked((byte)(intValue >> 8));
                    buffer[offset++] = unchecked((byte)(intValue >> 16)); buffer[offset++] = unchecked((byte)(intValue >> 24)); break;
            }
            return offset;
        }

        internal static int stuffPosLong(byte[] buffer, int offset, long longValue)
        {
            // The same rule as stuffPosInt, extended to 8 bytes.
            int length = longValue > 0xffffffffL ? longValue > 0xffffffffffffL ? longValue > 0xffffffffffffffL ? 8 : 7 : longValue > 0xffffffffffL ? 6 : 5 : longValue > 0xffff ? longValue > 0xffffff ? 4 : 3 : longValue > 0xff ? 2 : longValue > 0 ? 1 : 0;
            offset = addListLengthAndType(buffer, offset, length, ITEM_POSINT);
            switch (length)
            {
                case 8: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); buffer[offset++] = unchecked((byte)(longValue >> 40));
                    buffer[offset++] = unchecked((byte)(longValue >> 48)); buffer[offset++] = unchecked((byte)(longValue >> 56)); break;
                case 7: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); buffer[offset++] = unchecked((byte)(longValue >> 40));
                    buffer[offset++] = unchecked((byte)(longValue >> 48)); break;
                case 6: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); buffer[offset++] = unchecked((byte)(longValue >> 40)); break;
                case 5: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); break;
                case 4: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24)); break;
                case 3: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); break;
                case 2: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8)); break;
                case 1: buffer[offset++] = unchecked((byte)longValue); break;
            }
            return offset;
        }

        internal static int stuffNegLong(byte[] buffer, int offset, long longValue)
        {
            // The same rule as stuffNegInt, extended to 8 bytes. The thresholds are reinterpreted
            // as signed by unchecked casts.
            int length = longValue < unchecked((long)0xffffffff00000000) ?
                longValue < unchecked((long)0xffff000000000000) ? longValue < unchecked((long)0xff00000000000000) ? 8 : 7
                : longValue < unchecked((long)0xffffff0000000000) ? 6 : 5
                : longValue < unchecked((long)0xffffffffffff0000) ? longValue < unchecked((long)0xffffffffff000000) ? 4 : 3
                : longValue < unchecked((long)0xffffffffffffff00) ? 2 : longValue < unchecked((long)-1) ? 1 : 0;
            offset = addListLengthAndType(buffer, offset, length, ITEM_NEGINT);
            switch (length)
            {
                case 8: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); buffer[offset++] = unchecked((byte)(longValue >> 40));
                    buffer[offset++] = unchecked((byte)(longValue >> 48)); buffer[offset++] = unchecked((byte)(longValue >> 56)); break;
                case 7: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); buffer[offset++] = unchecked((byte)(longValue >> 40));
                    buffer[offset++] = unchecked((byte)(longValue >> 48)); break;
                case 6: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); buffer[offset++] = unchecked((byte)(longValue >> 40)); break;
                case 5: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24));
                    buffer[offset++] = unchecked((byte)(longValue >> 32)); break;
                case 4: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); buffer[offset++] = unchecked((byte)(longValue >> 24)); break;
                case 3: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8));
                    buffer[offset++] = unchecked((byte)(longValue >> 16)); break;
                case 2: buffer[offset++] = unchecked((byte)longValue); buffer[offset++] = unchecked((byte)(longValue >> 8)); break;
                case 1: buffer[offset++] = unchecked((byte)longValue); break;
            }
            return offset;
        }

        /// <summary>
        /// Read a 2 byte int from a byte array
        /// </summary>
        /// <param name="wire">The array that the 2 bytes are stored in</param>
        /// <param name="offset">The starting point of the 2 byte value</param>
        /// <returns>The 2 byte integer</returns>
        internal static short GetRaw2ByteInt(byte[] wire, int offset)
        {
            // Little-endian 16-bit read. The high byte is not masked, so the cast to short gives
            // the sign.
            return unchecked((short)((wire[offset] & 255) | (wire[offset + 1] << 8)));
        }

        /// <summary>
        /// Place a 2-byte value into a two byte array at the specified offset
        /// </summary>
        /// <param name="wire">The byte array to store the data in</param>
        /// <param name="offset">The offset to start storing the data</param>
        /// <param name="value">The data to store</param>
        internal static void SetRaw2ByteInt(byte[] wire, int offset, short value)
        {
            wire[offset] = unchecked((byte)value);
            wire[offset + 1] = unchecked((byte)(value >> 8));
        }

        /// <summary>
        /// Read a 4 byte int from a byte array
        /// </summary>
        /// <param name="wire">The array that the 4 bytes are stored in</param>
        /// <param name="offset">The starting point of the 4 byte value</param>
        /// <returns>The 4 byte integer</returns>
        internal static int GetRaw4ByteInt(byte[] wire, int offset)
        {
            // Little-endian 32-bit read. A top bit of 1 gives a negative int.
            return ((wire[offset] & 255) | ((wire[offset + 1] & 255) << 8) | ((wire[offset + 2] & 255) << 16) | ((wire[offset + 3] & 255) << 24));
        }

        /// <summary>
        /// Place a 4-byte value into a four byte array at the specified offset
        /// </summary>
        /// <param name="wire">The byte array to store the data in</param>
        /// <param name="offset">The offset to start storing the data</param>
        /// <param name="value">The data to store</param>
        internal static void SetRaw4ByteInt(byte[] wire, int offset, int value)
        {
            wire[offset] = unchecked((byte)(value));
            wire[offset + 1] = unchecked((byte)(value >> 8));
            wire[offset + 2] = unchecked((byte)(value >> 16));
            wire[offset + 3] = unchecked((byte)(value >> 24));
        }

        /// <summary>
        /// Display the list contents in a human readable format.
        /// </summary>
        /// <param name="buffer">The internal buffer that is used to store list contents.</param>
        /// <param name="length">The length of the total list contents.</param>
        /// <returns>The list contents in a human readable form.  If the expansion encounters an error, it will return a best-attempt value.</returns>
        public static string ToString(byte[] buffer, int length, System.Text.Encoding serverLocale)
        {
            // The output looks like $lb(a,b,...). Any decode error is swallowed, so the text built
            // so far is returned with a closing parenthesis.
            string sb = "$lb(";
            if (length == 0)
            {
                sb = sb + ")";
                return sb;
            }
            try
            {
                int iOffset = 0;
                bool firstTime = true;
                while (length > iOffset)
                {
                    if (!firstTime)
                    {
                        firstTime = false;
                        sb = sb + ',';
                    }
                    iOffset = ToStringHelper(ref sb, buffer, length, iOffset, serverLocale);
                }
            }
            catch (System.Exception)
            {
            }
            sb = sb + ")";
            return sb;
        }

        /// <summary>
        /// A helper method to iterate through the list contents lazily.   
        /// It will string builder all the information into a
        /// human readable format.  It will encode only the largest 32-bit portion of an Integer,
        /// so the Integer may not be exact.
        /// </summary>
        /// <param name="sb">The string buffer in which to store the human readable output.</param>
        /// <param name="buffer">The internal buffer that is used to store list contents.</param>
        /// <param name="length">If the buffer is specified, this parameter represents the length of total list contents in buffer</param>
        /// <param name="iOffset">If the buffer is specified, this parameter represents the offset to start looking at list contents.</param>
        /// <returns></returns>
        internal static int ToStringHelper(ref string sb, byte[] buffer, int length, int iOffset, System.Text.Encoding serverLocale)
        {
            // One ListItem is reused for every element, so it is valid only until the next
            // GetListElement call.
            ListItem item = new ListItem(buffer);
            bool firstItem = true;
            while (iOffset < length)
            {
                // Stops at about 2000 characters and appends "...", to bound the work on large
                // lists.
                if (sb.Length > 2000)
                {
                    sb = sb + "...";
                    iOffset = length;
                    break;
                }
                iOffset = GetListElement(iOffset, item);
                if (firstItem)
                {
                    firstItem = false;
                }
                else
                {
                    sb = sb + ',';
                }
                if (item.isNull)
                {
                    sb = sb + "null";
                }
                else
                {
                    switch (item.type)
                    {
                        case 1:
                        {
                            // ListList!!
                            try
                            {
                                string tmpSb = "$lb(";
                                // Tries to read the ASCII data as a nested list bounded by this
                                // element's own data. If that fails, the data is shown as a plain
                                // string and decoding resumes at the next element.
                                iOffset = ToStringHelper(ref tmpSb, buffer, item.dataOffset + item.dataLength, item.dataOffset, serverLocale);
                                sb = sb + tmpSb;
                                sb += ')';
                            }
                            catch (System.Exception)
                            {
                                sb = sb + GetString(item, serverLocale);
                                iOffset = item.nextOffset;
                            }
                            break;
                        }
                        case 2:
                        {
                            // ITEM_UNICODE
                            sb = sb + GetString(item, serverLocale);
                            iOffset = item.nextOffset;
                            sb += ')';
                            break;
                        }
                        case 4:
                        case 5:
                        {
                            // ITEM_POSINT or ITEM_NEGINT
                            sb = sb + GetLong(item);
                            iOffset = item.nextOffset;
                            break;
                        }
                        case 6:
                        case 7:
                        {
                            // ITEM_POSNUM or ITEM_NEGNUM
                            sb = sb + GetFloat(item);
                            iOffset = item.nextOffset;
                            break;
                        }
                        case 8:
                        {
                            // ITEM_DOUBLE
                            sb = sb + GetDouble(item);
                            iOffset = item.nextOffset;
                            break;
                        }
                        default:
                        {
                            throw new CacheException(new CacheError("Incorrect list format, unknown type: " + item.type, "S1003"));
                        }
                    }
                }
            }
            return iOffset;
        }

        /// <summary>
        /// Diagnostic hook for list buffers; produces no output.
        /// </summary>
        /// <param name="buffer">The byte[] to display.</param>
        /// <param name="iOffset">The position to display starting from.</param>
        /// <param name="iLength">The length of data to display.</param>
        public static void Dump(byte[] buffer, int iOffset, int iLength)
        {
        }
    }
}
