/*
 * Reads and writes a length-prefixed, typed list format held in caller-owned byte arrays.
 * GetListElement parses the header at an offset into a ListItem (type, data offset and length,
 * next offset, null flag). The Get* methods then switch on that type and turn the payload into a
 * .NET value through the private grab* helpers. Set* methods go the other way: they pick a
 * representation and call stuff* helpers, which write a header through addListLengthAndType and
 * then the payload, returning the offset just past the item. Most Set* methods rethrow an
 * IndexOutOfRangeException from a short buffer as an IRISException, and the only shared state is
 * the static encodings and calendar.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using InterSystems.Data.IRISTypeReferences;
using System.Globalization;
using InterSystems.Data.IRISClient.ADO;
using System.Data;
using System.IO;

namespace InterSystems.Data.IRISClient.List
{
	/// <summary>
	/// This class contains the methods used by the IRISDataReader to access the contents of a list
	/// </summary>
	class DBList
	{
		#region List Types 

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_UNDEF = 255;             // only used in decoding

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_PLACEHOLDER = 0;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_ASCII = 1;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_UNICODE = 2;             // flag for unicode, in server's byte order

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_XUNICODE = 3;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_POSINT = 4;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_NEGINT = 5;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_POSNUM = 6;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_NEGNUM = 7;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_DOUBLE = 8;

		/// <summary>
		/// Encodes the type of a list item.
		/// </summary>
		/// <exclude/>
		public const byte ITEM_COMPACT_DOUBLE = 9;

		/// <summary>
		/// Encodes a stream (an oref) type of a list item. 
		/// </summary>
		/// <exclude/>
		public const byte ITEM_OREF_ASCII = 25;

		/// <summary>
		/// Encodes a stream (an oref) type of a list item. 
		/// </summary>
		/// <exclude/>
		public const byte ITEM_OREF_UNICODE = 26;

		/// <summary>
		/// Encodes a legacy stream (OREF) type of a list item. 
		/// </summary>
		/// <exclude/>
		public const byte ITEM_OREF_ASCII_58 = 251;

		/// <summary>
		/// Encodes a legacy stream (OREF) type of a list item. 
		/// </summary>
		/// <exclude/>
		public const byte ITEM_OREF_UNICODE_58 = 252;

		/// <summary>
		/// Byte arrays and 8-bit strings share the ASCII item type; a lone zero byte in one is $C(0).
		/// </summary>
		internal const byte TYPE_BYTES = ITEM_ASCII;
		/// <summary>
		/// Same code as TYPE_BYTES; both resolve to ITEM_ASCII, so a switch cannot list them as
		/// separate case labels.
		/// </summary>
		internal const byte TYPE_ONE_BYTE = ITEM_ASCII;

		/// <summary>
		/// The undefined item (a lone byte 1), as opposed to an empty ASCII item.
		/// </summary>
		internal const byte TYPE_NULL = ITEM_UNDEF;
		#endregion

		#region DateTime Constants

		/// <summary>
		/// Zero offset for POSIX representation of DateTime
		/// </summary>
		public const long TWO_SIXTY = 0x1000000000000000L;

		/// <summary>
		/// Zero offset for POSIX representation of DateTime
		/// </summary>
		public const ulong TWO_SIXTY_NEG = 0xF000000000000000L;

		/// <summary>
		/// Zero offset for reverse POSIX representation of DateTime
		/// </summary>
		public const ulong TWO_SIXTY_NEG_REV = 0x9FFFFFFFFFFFFFFFL;

		/// <summary>
		/// Number of milliseconds in one day
		/// </summary>
		public const long ONE_DAY = 0x5265c00L;

		/// <summary>
		/// Zero offset for $Horolog representation of DateTime
		/// </summary>
		public const long HOROLOG_ZERO = 580646880000000000L;

		/// <summary>
		/// Zero offset for POSIX representation of DateTime
		/// </summary>
		public const long POSIX_ZERO = 0x89F7FF5F7B58000L;
		#endregion

		/// <summary>
		/// GetString and GetObject compare against this by reference. A null, Unicode or Latin-1
		/// locale sends 8-bit items through grabLatin1String, which maps each byte to the char of
		/// the same value, instead of through Encoding.GetString.
		/// </summary>
		static public System.Text.Encoding LATIN1LOCALE = System.Text.Encoding.GetEncoding("LATIN1");
		/// <summary>
		/// Also the fallback test in SetString and SetOref: with a null locale or this one, a
		/// string that fails the single-byte attempt is written as two-byte units rather than
		/// through the locale's encoder.
		/// </summary>
		internal static System.Text.Encoding UNICODELOCALE = System.Text.Encoding.Unicode;
		/// <summary>
		/// Passed to every DateTime constructor in the decoders, so the parsed year, month and day
		/// are interpreted in the Gregorian calendar.
		/// </summary>
		static private System.Globalization.Calendar CALENDAR_DEFAULT = new GregorianCalendar();

		#region Union for Conversion

		/// <summary>
		/// Overlays a byte[] reference and a char[] reference at the same offset, so
		/// grabUnicodeString can index a byte buffer as chars without first building a separate
		/// char array.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1)]
		internal struct arrayConvert
		{
			[FieldOffset(0)]
			internal byte[] m_bytes;
			[FieldOffset(0)]
			internal char[] m_chars;
		}

		/// <summary>
		/// Shares eight bytes between a double and a long, so a double's IEEE bit pattern can be
		/// read or written as an integer (stuffDouble, stuffCompactDouble, grabCompactDouble).
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
		internal struct dblConvert
		{
			[FieldOffset(0)]
			internal double m_dbl;
			[FieldOffset(0)]
			internal long m_long;
		}

		/// <summary>
		/// Same idea for a float and its 32-bit pattern, used by the compact float encoder and
		/// decoder.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 4)]
		internal struct fltConvert
		{
			[FieldOffset(0)]
			internal float m_flt;
			[FieldOffset(0)]
			internal uint m_int;
		}

		/// <summary>
		/// Lets grabPosLong and grabNegLong set a long one byte at a time. On a little-endian host
		/// m_byte0 is the least significant byte, so buffer bytes land in order from low to high.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Pack = 1, Size = 8)]
		internal struct longConvert
		{
			[FieldOffset(0)]
			internal byte m_byte0;
			[FieldOffset(1)]
			internal byte m_byte1;
			[FieldOffset(2)]
			internal byte m_byte2;
			[FieldOffset(3)]
			internal byte m_byte3;
			[FieldOffset(4)]
			internal byte m_byte4;
			[FieldOffset(5)]
			internal byte m_byte5;
			[FieldOffset(6)]
			internal byte m_byte6;
			[FieldOffset(7)]
			internal byte m_byte7;
			[FieldOffset(0)]
			internal long m_long;
		}
		#endregion

		#region List Decoding Methods

		/// <summary>
		/// True for the two current and the two legacy object-reference codes. A byRef-shifted code
		/// (0x20 higher) only matches after GetListElement has removed the shift.
		/// </summary>
		internal static bool isOREF(byte type)
		{
			return (type == ITEM_OREF_ASCII || type == ITEM_OREF_UNICODE || type == ITEM_OREF_ASCII_58 || type == ITEM_OREF_UNICODE_58);
		}

		// expects ListItem in state after move, before assignment
		// returns offset to next item
		/// <exclude/>
		internal static int GetListElement(int iOffsetLE, ListItem it)
		{
			// An offset of -1 stands for a missing item: the ListItem is marked null and its
			// nextOffset becomes 0.
			if (iOffsetLE == -1)
			{
				it.isNull = true;
				return (it.nextOffset = 0);
			}
			int len;
			// The first byte selects the header form. A value of 2 or more is a one-byte header
			// counting itself, the type byte and the data. A 0 introduces a two-byte little-endian
			// length (or, when that is zero, a four-byte one) counting the type byte and the data.
			// A 1 is a lone undefined item. Example: a 10-byte string is 12, 1, then 10 bytes,
			// giving dataOffset = start + 2 and nextOffset = start + 12.
			switch (it.buffer[iOffsetLE])
			{
				case 0:
					// multi-byte-length branch
					len = 3;                                                                                // 3 = drop from length the length-1; type; and undefined-flag
					// Worked example for 300 data bytes: the header is 00 2D 01 type, so len is
					// 0x012D = 301 here and 300 after the decrement below. That gives dataOffset =
					// start + 4 and nextOffset = start + 304.
					len = (it.buffer[iOffsetLE + 1] & 0xFF) | ((it.buffer[iOffsetLE + 2] & 0xFF) << 8);     // 2 byte length
					iOffsetLE += 3;
					if (len == 0)                                                                           // very long buffer, 4 byte length, move past the 0 terminator
					{
						// Reached when the two-byte field is zero, meaning the length did not fit
						// in 16 bits; the type byte then sits at start + 7.
						len = (it.buffer[iOffsetLE] & 0xFF) | ((it.buffer[iOffsetLE + 1] & 0xFF) << 8) | ((it.buffer[iOffsetLE + 2] & 0xFF) << 16) | ((it.buffer[iOffsetLE + 3] & 0xFF) << 24);   // 4 byte length
						iOffsetLE += 4;
					}
					len--;                                                                                  // length includes the added undefined element
					it.type = it.buffer[iOffsetLE++];
					// Codes 0x20 to 0x3F carry the shift that SetTypeAsPassByReference adds.
					// Removing it lets every switch below see the plain type, while byRef keeps
					// the intent.
					if (it.type >= 0x20 && it.type < 0x40)	// see if the type indicates a pass-by-reference OREF
					{
						it.type -= (byte)0x20;
						it.byRef = true;
					}
					it.isNull = false;
					// The assignments chain right to left: dataOffset and dataLength are stored
					// first, and their sum becomes both nextOffset and the return value.
					return (it.nextOffset = (it.dataOffset = iOffsetLE) + (it.dataLength = len));
				case 1:
					// end of list, undefined item
					it.dataLength = 0;
					it.isNull = true;
					// dataOffset points at the marker byte itself and the returned offset is one
					// past it, so each undefined item advances the walk by exactly one byte.
					it.dataOffset = iOffsetLE++;
					it.type = ITEM_UNDEF;
					return (it.nextOffset = iOffsetLE);
				default:
					// one byte length (including extra byte)
					len = (it.buffer[iOffsetLE++] & 0xFF) - 2;  // 2 = drop from length the length-1; and undefined-flag
					it.type = it.buffer[iOffsetLE++];
					if (it.type >= 0x20 && it.type < 0x40)	// see if the type indicates a pass-by-reference OREF
					{
						it.type -= (byte)0x20;
						it.byRef = true;
					}
					// Both a placeholder and a zero-length ASCII item decode as null. An empty
					// string is instead one zero data byte (stuffEmptyString), which stays
					// non-null.
					if (it.type == ITEM_PLACEHOLDER || ((len == 0) && (it.type == ITEM_ASCII)))
						it.isNull = true;
					else
						it.isNull = false;
					return (it.nextOffset = (it.dataLength = len) + (it.dataOffset = iOffsetLE));
			}
		}

		// expects ListItem in state after move, before assignment
		// returns offset to next item
		/// <exclude/>
		internal static int Next(byte[] buffer, int iOffsetLE)
		{
			int len;
			// Follows the same header rules as GetListElement but only computes where the
			// following item starts, without filling a ListItem. In the multi-byte forms the
			// stored length counts the type byte, so adding it to the type byte's offset lands
			// just past the data: 300 data bytes give start + 3 + 301 = start + 304.
			switch (buffer[iOffsetLE])
			{
				case 0:
					// multi-byte-length branch
					len = (buffer[iOffsetLE + 1] & 0xFF) | ((buffer[iOffsetLE + 2] & 0xFF) << 8);     // 2 byte length
					iOffsetLE += 3;
					if (len == 0)                                                                           // very long buffer, 4 byte length, move past the 0 terminator
					{
						len = (buffer[iOffsetLE] & 0xFF) | ((buffer[iOffsetLE + 1] & 0xFF) << 8) | ((buffer[iOffsetLE + 2] & 0xFF) << 16) | ((buffer[iOffsetLE + 3] & 0xFF) << 24);   // 4 byte length
						iOffsetLE += 4;
					}
					if (len == 0)
						return -1;
					return (iOffsetLE + len);

				case 1:
					// end of list, undefined item
					return (iOffsetLE = iOffsetLE + 1);

				default:
					// one byte length (including extra byte)
					len = (buffer[iOffsetLE++] & 0xFF) - 2;
					iOffsetLE++;                                // type
					return (iOffsetLE + len);
			}
		}

		/// <exclude/>
		public static string GetString(ListItem it, System.Text.Encoding locale)
		{
			// Null items, which include zero-length ASCII items and placeholders, return null
			// rather than an empty string.
			if (it.isNull)
				return null;
			switch (it.type)
			{
				case ITEM_ASCII:				// 1
				case ITEM_OREF_ASCII:			// 25
				case ITEM_OREF_ASCII_58:		// 251
					// A single zero byte is how stuffEmptyString encodes an empty string, so it is
					// mapped back to "" before any decoding.
					if (it.dataLength == 1 && it.buffer[it.dataOffset] == 0)
						return "";
					else
						try
						{
							// These are reference comparisons. For these locales each byte becomes
							// the char with the same value; any other Encoding decodes the bytes,
							// and a failure there surfaces as an IRISException with code S2208.
							if (null == locale || UNICODELOCALE == locale || LATIN1LOCALE == locale)
								return (grabLatin1String(it.buffer, it.dataOffset, it.dataLength));
							else
								return locale.GetString(it.buffer, it.dataOffset, it.dataLength);
						}
						catch (Exception) 
						{
							throw new IRISException(new IRISError("Cannot convert using server locale: unsupported Encoding:" + locale, "S2208"));
						}
				case ITEM_UNICODE:				// 2
				case ITEM_OREF_UNICODE:			// 26
				case ITEM_OREF_UNICODE_58:		// 252
					// Two bytes per character, in the order stuffUnicode wrote them. dataLength is
					// a byte count, so a 6-byte item yields 3 characters.
					return (grabUnicodeString(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_POSINT:				// 4
					// Routes to the long path when the item has fewer than eight bytes, or exactly
					// eight with the top bit clear. Every other item, such as an unsigned value
					// above long.MaxValue, goes through the decimal path.
					if (it.dataLength < 8 || (it.dataLength == 8 && it.buffer[it.dataOffset+7] < 0x80 ))
						return (ListUtil.lngstr(grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
 					return (grabBigInteger (it.buffer, it.dataOffset, it.dataLength, false).ToString());
                case ITEM_NEGINT:               // 5
					if (it.dataLength < 8 || (it.dataLength == 8 && it.buffer[it.dataOffset+7] > 0 ))
						return (ListUtil.lngstr(grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
 					return (grabBigInteger (it.buffer, it.dataOffset, it.dataLength, true).ToString());
				case ITEM_POSNUM:				// 6
					// POSNUM data is one scale byte followed by a little-endian mantissa, the
					// layout SetNumeric builds. The mantissa takes the long path when it passes
					// the length test, otherwise the decimal path with the same scale byte.
					if (it.dataLength < 9 || (it.dataLength == 9 && it.buffer[it.dataOffset+8] > 0 ))
						return (ListUtil.dblstr(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
					return (ListUtil.scaledDecimaltoString(it.buffer[it.dataOffset], grabBigInteger(it.buffer, it.dataOffset+1, it.dataLength - 1, false)));
				case ITEM_NEGNUM:				// 7
					if (it.dataLength < 9 || (it.dataLength == 9 && it.buffer[it.dataOffset+8] < 0 ))
						return (ListUtil.dblstr(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
					return (ListUtil.scaledDecimaltoString(it.buffer[it.dataOffset], grabBigInteger(it.buffer, it.dataOffset+1, it.dataLength - 1, true)));
				case ITEM_DOUBLE:               // 8
					// An ITEM_DOUBLE shorter than eight bytes holds a trimmed float pattern, as
					// written by the compact encoders. Only an exact 8-byte item is read as a full
					// double.
					if (it.dataLength != 8)
						return (grabCompactFloat(it.buffer, it.dataOffset, it.dataLength).ToString());
					return grabDouble(it.buffer, it.dataOffset, it.dataLength).ToString();
				case ITEM_COMPACT_DOUBLE:       // 9
					return grabCompactDouble(it.buffer, it.dataOffset, it.dataLength).ToString();
				default:                        // 3, 255
					// Reached by ITEM_XUNICODE, the undefined marker and any code not listed; the
					// message carries the numeric type.
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1003"));
			}
		} // GetString

		/// <summary>
		/// Processes the next item as an object
		/// </summary>
		/// <exclude/>
		public static object GetObject(ListItem it, System.Text.Encoding locale, bool acceptOREF)
		{
			if (it.isNull)
				return null;
			// Unlike GetString, numbers keep a typed form here. Integer items box as long, scaled
			// numbers as decimal, 8-byte doubles as double, shorter ITEM_DOUBLE items as float,
			// and compact doubles as double.
			switch (it.type)
			{
				case ITEM_ASCII:				// 1
					if (it.dataLength == 1 && it.buffer[it.dataOffset] == 0)
						return ("");
					else
						try
						{
							if (null == locale || UNICODELOCALE == locale || LATIN1LOCALE == locale)
								return (grabLatin1String(it.buffer, it.dataOffset, it.dataLength));
							else
								return locale.GetString(it.buffer, it.dataOffset, it.dataLength);
						}
						catch (Exception)
						{
							throw new IRISException(new IRISError("Cannot convert using server locale: unsupported Encoding:" + locale, "S2208"));
						}
					
				case ITEM_UNICODE:				// 2
					return (grabUnicodeString(it.buffer, it.dataOffset, it.dataLength));

				case ITEM_POSINT:				// 4
					return (grabPosLong(it.buffer, it.dataOffset, it.dataLength));         // return as long for compatibility

				case ITEM_NEGINT:				// 5
					return (grabNegLong(it.buffer, it.dataOffset, it.dataLength));         // return as long for compatibility

				case ITEM_POSNUM:				// 6
					return GetBigDecimal(it);      // double is incompatible with earlier versions

                case ITEM_NEGNUM:				// 7
					return GetBigDecimal(it);      // double is incompatible with earlier versions

				case ITEM_DOUBLE:				// 8
					return (it.dataLength == 8 ? System.Convert.ToDouble (grabDouble(it.buffer, it.dataOffset, it.dataLength)) : System.Convert.ToSingle (grabCompactFloat(it.buffer, it.dataOffset, it.dataLength)));   // return as double for compatibility

				case ITEM_COMPACT_DOUBLE:		// 9
					return System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength));         // return as double for compatible

				case ITEM_OREF_ASCII:			// 25
				case ITEM_OREF_UNICODE:			// 26
				case ITEM_OREF_ASCII_58:		// 251
				case ITEM_OREF_UNICODE_58:		// 252
					// An object reference becomes an IRISOREF wrapping the item's text, decoded by
					// GetString with the same locale. When the caller does not accept references,
					// the item raises an error instead.
					if (acceptOREF)
					{
						return new IRISOREF(GetString(it, locale));
					}
					else
					{
						throw new IRISException("Incorrect list format, unsupported OREF type");
					}
				default:
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1003"));
			}
		} // GetObject

        /// <summary>
        /// Processes the next item as an object, making the exception for an ASCII ASCII_ZERO value
        /// </summary>
        /// <exclude/>
        public static object GetObjectWithAsciiZero (ListItem it, System.Text.Encoding locale, bool acceptOREF)
        {
            if (it.isNull)
                return null;

            // This is the one case that differs from GetObject: a single zero byte, which
            // GetObject turns into "", comes back as a one-character string holding U+0000.
            if (it.type == ITEM_ASCII && it.dataLength == 1 && it.buffer[it.dataOffset] == 0)
            {
                return ("\0");
            }

            return GetObject (it, locale, acceptOREF);
        }
        // GetObjectWithAsciiZero

		// This method is only used within IRISParameter.cs SetOnList and reads the dataLength and offset into
		// an int[2] that is passed in.  To preserve horizon compatibility, the passing convention used is 
		// very similar to the use of refs in cache: if the first byte is a 0 the size is in the next 4 bytes
		// if the first byte is a 1, the size is 0; otherwise it is one minus the first byte, a "fake" data
		// type is used in the case of <131 bytes.
		internal static void GetDataLengthAndOffset(byte[] buffer, int startingOffset, int[] dataLengthAndOffset)
		{
			// Fills [0] with the data length and [1] with the distance from startingOffset to the
			// first data byte, past the type byte. That distance is 2 for a one-byte header, 4
			// after a two-byte length and 8 after a four-byte one. The undefined marker gives 0
			// and 0.
			switch (buffer[startingOffset])
			{
				case 0:
					// multi-byte-length branch
					int iOffsetLE = startingOffset;
					int len = (buffer[iOffsetLE + 1] & 0xFF) | ((buffer[iOffsetLE + 2] & 0xFF) << 8);     // 2 byte length
					iOffsetLE += 3;
					if (len == 0)                                                                           // very long buffer, 4 byte length, move past the 0 terminator
					{
						len = (buffer[iOffsetLE] & 0xFF) | ((buffer[iOffsetLE + 1] & 0xFF) << 8) | ((buffer[iOffsetLE + 2] & 0xFF) << 16) | ((buffer[iOffsetLE + 3] & 0xFF) << 24);   // 4 byte length
						iOffsetLE += 4;
					}
					// The stored length counts the type byte, hence the minus one: a stored 301
					// means 300 data bytes.
					dataLengthAndOffset[0] = len - 1;
					dataLengthAndOffset[1] = iOffsetLE - startingOffset + 1;
					break;

				case 1:
					// end of list, undefined item
					dataLengthAndOffset[0] = 0;
					dataLengthAndOffset[1] = 0;
					break;

				default:
					// one byte length (including extra byte)
					dataLengthAndOffset[0] = (buffer[startingOffset] & 0xFF) - 2;  // 2 = drop from length the length-1; and undefined-flag
					dataLengthAndOffset[1] = 2;
                    break;
			}
		}
		
		/// <exclude/>
		public static double GetDouble(ListItem it)
		{
			// A null item reads as 0, as in the other numeric getters, so a caller that must tell
			// null from zero checks isNull first.
			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:				
				case ITEM_OREF_ASCII:			
				case ITEM_OREF_ASCII_58:		
					return (ListUtil.parsedblb(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_POSINT:
					return (grabPosLong(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_NEGINT:
					return (grabNegLong(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_POSNUM:
					// The first data byte is the scale and the rest is the mantissa, one byte
					// shorter than the item; both are handed to ListUtil.dbl2dbl.
					return (ListUtil.dbl2dbl(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:
					return (ListUtil.dbl2dbl(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					if (it.dataLength != 8)
					    return (grabCompactFloat(it.buffer, it.dataOffset, it.dataLength));
					return System.Convert.ToDouble (grabDouble(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_COMPACT_DOUBLE:
					return System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_UNICODE:				
				case ITEM_OREF_UNICODE:			
				case ITEM_OREF_UNICODE_58:		
					// Two-byte text is refused rather than parsed; only 8-bit text reaches a
					// number parser in these getters.
					throw new IRISException (new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                        
					throw new IRISException (new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetDouble

		/// <exclude/>
		public static float GetFloat(ListItem it)
		{
			// The double result is narrowed by the cast, so values needing more than single
			// precision are rounded. Null still reads as 0.
			return (float) DBList.GetDouble (it);
		} // GetFloat

		/// <exclude/>
		public static int GetInt(ListItem it)
		{
			double dblValue;
			long [] lngValue;
			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					// lngValue is a one-element slot that parsenumb fills. Its return value and
					// the long it leaves in the slot are both passed to dblint.
					lngValue = new long[1];
					return (ListUtil.dblint(ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, lngValue), lngValue[0]));
				case ITEM_POSINT:
					// Plain integers reuse dblint with a scale argument of 0, so every source type
					// ends in the same conversion routine.
					return (ListUtil.dblint(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_NEGINT:
					return (ListUtil.dblint(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_POSNUM:   // native type in db is int
					return (ListUtil.dblint(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is int
					return (ListUtil.dblint(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = (it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength));
					// Truncation check: the cast drops any fraction, and comparing back to the
					// double catches it. For example, 2.5 casts to 2, 2 != 2.5, and
					// InvalidCastException is thrown, while 3.0 passes as 3.
					int retVal = (int) dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					retVal = (int) dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:	
				case ITEM_OREF_UNICODE_58:
					throw new IRISException (new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException (new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetInt

		/// <exclude/>
		public static short GetShort(ListItem it)
		{
			double dblValue;
			long [] lngValue;
			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					lngValue = new long[1];
					return (ListUtil.dblshort(ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, lngValue), lngValue[0]));
				case ITEM_POSINT:
					return (ListUtil.dblshort(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_NEGINT:
					return (ListUtil.dblshort(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_POSNUM:   // native type in db is short
					return (ListUtil.dblshort(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is short
					return (ListUtil.dblshort(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = (it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength));
					// Same fraction test as GetInt, against short.
					short shortValue = (short) dblValue;
					if (shortValue != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return shortValue;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					shortValue = (short) dblValue;
					if (shortValue != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return shortValue;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException (new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException (new IRISError ("Incorrect list format, unknown type: " + it.type.ToString (), "S1000"));
			}
		} // GetShort

		/// <exclude/>
		public static long GetLong(ListItem it)
		{
			double dblValue;
			long [] lngValue;
			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					lngValue = new long[1];
					return (ListUtil.dbllong(ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, lngValue), lngValue[0]));
				case ITEM_POSINT:
					// Unlike the narrower getters, integer items are returned straight from
					// grabPosLong or grabNegLong with no further conversion.
					return (grabPosLong (it.buffer, it.dataOffset, it.dataLength));
				case ITEM_NEGINT:
					return (grabNegLong (it.buffer, it.dataOffset, it.dataLength));
				case ITEM_POSNUM:   // native type in db is int
					return (ListUtil.dbllong(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is int
					return (ListUtil.dbllong(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = it.dataLength == 8 ? grabDouble (it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength);
					long retVal = (long) dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException ("Data was truncated");
					return retVal;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					retVal = (long) dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException ("Data was truncated");
					return retVal;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException (new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException (new IRISError ("Incorrect list format, unknown type: " + it.type.ToString (), "S1000"));
			}
		} // GetLong


		/// <exclude/>
		public static decimal GetBigDecimal(ListItem it)
		{
			if (it.isNull)
				return decimal.Zero;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					return ListUtil.parsedecb(it.buffer, it.dataOffset, it.dataLength);
				case ITEM_POSINT:
					// Integer items are scaled decimals with exponent 0. POSNUM and NEGNUM pass
					// their leading scale byte and the remaining mantissa bytes.
					return grabBigDecimal(it.buffer, it.dataOffset, it.dataLength, 0, false);
				case ITEM_NEGINT:
					return grabBigDecimal(it.buffer, it.dataOffset, it.dataLength, 0, true);
				case ITEM_POSNUM:
					return grabBigDecimal(it.buffer, it.dataOffset + 1, it.dataLength - 1, it.buffer[it.dataOffset], false);
				case ITEM_NEGNUM:
					return grabBigDecimal(it.buffer, it.dataOffset + 1, it.dataLength - 1, it.buffer[it.dataOffset], true);
				case ITEM_DOUBLE:
					// The decimal cast throws OverflowException for NaN, infinities and magnitudes
					// beyond decimal's range.
					return (decimal)(it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength));
				case ITEM_COMPACT_DOUBLE:
					return (decimal)grabCompactDouble(it.buffer, it.dataOffset, it.dataLength);
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:	
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:
					throw new IRISException(new IRISError("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetBigDecimal

		/// <exclude/>
		public static decimal GetBigDecimal(ListItem it, int scale)
		{
			// Produces a decimal whose scale is exactly the requested one where decimal's 28
			// digits allow, padding with trailing zeros. Example: 1.5 at scale 3 rounds to 1.5
			// (scale 1), is multiplied by 10 twice to 150, and is rebuilt with scale 3, giving
			// 1.500.
			decimal decResult = DBList.GetBigDecimal (it);
			if (decResult == decimal.Zero)
				return decimal.Zero;
			
			// Attempt to get the needed precision
			decimal decResult2 = decimal.Round (decResult, scale);
            // GetBits returns the low, middle and high words and a flags word; the scale sits in
            // bits 16 to 23 of the flags word.
            uint[] bits = (uint[])(object) decimal.GetBits(decResult2);
			uint actualScale = (bits[3] >> 16) & 0x1F;
			
			// Did we perhaps get a value that could not be processed?  
			if (actualScale >= scale)
				return decResult2;   
			
			// Unscaled 96 bit magnitude
			decimal decTest = ((decimal)bits[2]) * new decimal (0x100000000) * new decimal (0x100000000) + ((decimal)bits[1]) * new decimal (0x100000000) + ((decimal)bits[0]);
			int digits = 0;
			// Could we just mis-represent by one digit?  
			// NOTE: At least 1 digit MUST exist in the representation, a decimal is implied
			if (decResult2 != decimal.Zero)
			{
				// Counts the decimal digits of the unscaled integer by dividing by 10 until the
				// value drops below one. For 1.5 the integer is 15, giving 2 digits.
				for (decimal dPlace = decTest; dPlace >= decimal.One; dPlace /= 10)
					digits++;
			}
			// No so add one to pass through the round then since we are 0
			else
				digits = (int)actualScale + 1;
				
			// Check to see if our value using decimal is too small
			// NOTE: This is a kludge around the limitations in the current implementation of decimal
			int iShortage = 28 - scale + (int)actualScale - digits;
			// iShortage is 28 minus the digits minus the zeros still to add. When it is negative,
			// the target scale is lowered by that amount so the padded integer stays within 28
			// digits. For 1.5 at scale 3: 28 - 3 + 1 - 2 = 24, so nothing changes.
			if (iShortage < 0) 
				scale += iShortage;
			for (uint i = actualScale; i < scale; i++)
			{
				// Each pass multiplies by ten, adding one zero to the unscaled integer. The
				// rebuild below, with the larger scale, gives the original value back with more
				// places.
				decResult2 *= 10;                 
			}
			// Finally get the new bits and return the appropriate number
			int[] bits2 = decimal.GetBits(decResult2);
			// The sign flag is set whenever the padded value is not greater than zero.
			return new Decimal (bits2[0], bits2[1], bits2[2], decResult2 > Decimal.Zero ? false : true, (byte)scale);
		} // GetBigDecimal

		/// <exclude/>
		public static bool GetBoolean(ListItem it)
		{
			if (it.isNull)
				return false;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					// Truth is taken from the long that parsenumb leaves in the slot, not from its
					// return value.
					long[] lngValue = new long[1];
					ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, lngValue);
					if (lngValue[0] != 0)
						return true;
                    return false;
				case ITEM_POSINT:
                    if (it.dataLength < 8 || (it.dataLength == 8 && it.buffer[it.dataOffset+7] > 0 ))
					    if (grabPosLong(it.buffer, it.dataOffset, it.dataLength) != 0)
						    return true;
					    else
						    return false;
                    if (!grabBigInteger(it.buffer, it.dataOffset, it.dataLength, false).Equals(decimal.Parse("0", NumberStyles.Any)))
                        return true;
				    return false;
                case ITEM_NEGINT:
					// A NEGINT item is taken as true without decoding its bytes.
					return true;
				case ITEM_POSNUM:
					if (grabPosLong(it.buffer, it.dataOffset, it.dataLength) != 0)
						return true;
					return false;
                case ITEM_NEGNUM:
					return true;
				case ITEM_DOUBLE:
					// Short ITEM_DOUBLE items are float patterns, so the same length test as
					// elsewhere picks the reader before the comparison with zero.
					if ((it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength)) != 0)
						return true;
					return false;
				case ITEM_COMPACT_DOUBLE:
					if (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength) != 0)
						return true;
					return false;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid boolean: item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetBoolean

		/// <exclude/>
		public static byte GetOneByte(ListItem it)
		{
			double dblValue;
			long [] lngValue;

			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					lngValue = new long[1];
					// Parses 8-bit text as a number and converts it through dblbyte.
					// GetSingleByte, by contrast, returns the text's first raw byte.
					return (ListUtil.dblbyte(ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, lngValue), lngValue[0]));
				case ITEM_POSINT:
					return (ListUtil.dblbyte(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_NEGINT:
					return (ListUtil.dblbyte(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_POSNUM:   // native type in db is int
					return (ListUtil.dblbyte(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is int
					return (ListUtil.dblbyte(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength);
					byte retVal = (byte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					retVal = (byte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetOneByte

		/// <exclude/>
		public static sbyte GetOneSByte(ListItem it)
		{
			double dblValue;
			long [] lngValue;

			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					lngValue = new long[1];
					return (ListUtil.dblsbyte(ListUtil.parsenumb(it.buffer, it.dataOffset, it.dataLength, lngValue), lngValue[0]));
				case ITEM_POSINT:
					return (ListUtil.dblsbyte(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_NEGINT:
					return (ListUtil.dblsbyte(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_POSNUM:   // native type in db is int
					return (ListUtil.dblsbyte(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is int
					return (ListUtil.dblsbyte(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength);
					sbyte retVal = (sbyte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					retVal = (sbyte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetOneSByte

		/// <exclude/>
		public static byte GetSingleByte(ListItem it)
		{
			double dblValue;
			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					// Returns the first raw data byte instead of parsing the text, so a
					// one-character item yields that character's byte value.
					return (it.buffer[it.dataOffset]);
				case ITEM_POSINT:
					// Unlike GetOneByte, integer items convert through dblubyte here.
					return (ListUtil.dblubyte(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_NEGINT:
					return (ListUtil.dblubyte(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_POSNUM:   // native type in db is int
					return (ListUtil.dblubyte(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is int
					return (ListUtil.dblubyte(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength);
					byte retVal = (byte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					retVal = (byte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetSingleByte

		/// <exclude/>
		public static sbyte GetSingleSByte(ListItem it)
		{
			double dblValue;
			if (it.isNull)
				return 0;
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					// The raw first byte is reinterpreted as signed, so data bytes 128 to 255 come
					// out as -128 to -1.
					return (sbyte)(it.buffer[it.dataOffset]);
				case ITEM_POSINT:
					return (ListUtil.dblsbyte(0, grabPosLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_NEGINT:
					return (ListUtil.dblsbyte(0, grabNegLong(it.buffer, it.dataOffset, it.dataLength)));
				case ITEM_POSNUM:   // native type in db is int
					return (ListUtil.dblsbyte(it.buffer[it.dataOffset], grabPosLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_NEGNUM:   // native type in db is int
					return (ListUtil.dblsbyte(it.buffer[it.dataOffset], grabNegLong(it.buffer, it.dataOffset + 1, it.dataLength - 1)));
				case ITEM_DOUBLE:
					dblValue = it.dataLength == 8 ? grabDouble(it.buffer, it.dataOffset, it.dataLength) : grabCompactFloat(it.buffer, it.dataOffset, it.dataLength);
					sbyte retVal = (sbyte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_COMPACT_DOUBLE:
					dblValue = (System.Convert.ToDouble (grabCompactDouble(it.buffer, it.dataOffset, it.dataLength)));
					retVal = (sbyte)dblValue;
					if (retVal != dblValue)
						throw new System.InvalidCastException("Data is truncated");
					return retVal;
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid number; item = ITEM_UNICODE", "22008", 22008));
				default:                    
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetSingleSByte

		/// <exclude/>
		public static byte[] GetByteArray (ListItem it, bool SQLBehavior = true)
		{
			if (it.isNull)
				return null;
			// With SQLBehavior, the empty-string marker (one zero byte) becomes an empty array;
			// without it, the caller receives that zero byte. Null items give null either way.
			if (SQLBehavior && it.dataLength == 1 && it.buffer[it.dataOffset] == 0)
				return new byte[0];
			// The result is a new array of dataLength bytes, filled by ListUtil.copyByteArray from
			// the item's data.
			byte[] ret = new byte[it.dataLength];
			ListUtil.copyByteArray (it.buffer, it.dataOffset, ret, 0, it.dataLength);
			return ret;
		} // GetByteArray

		/// <exclude/>
		public static System.DateTime GetDate(ListItem it)
		{
			// A null item maps to IRISDateTime.MinValue rather than raising an exception.
			if (it.isNull)
				return IRISDateTime.MinValue;
			int[]	aValJ = new int[3];
			switch (it.type)
			{
				case ITEM_ASCII:
				case ITEM_OREF_ASCII:
				case ITEM_OREF_ASCII_58:
					// Text of up to 7 bytes is taken as a day count and converted through GetInt
					// and DateFromHorolog.
					if (it.dataLength <= 7)
						return (DateFromHorolog(GetInt(it)));
					bool ret = false;
					// Longer text with byte value 44 at any of positions 1 to 5 is also taken as a
					// day count through GetInt. Otherwise it must be at least 10 bytes long and is
					// split into year, month and day by readDateb.
					for (int j = 1; j < 6; j++)
					{
						if (44 == it.buffer[it.dataOffset + j])
						{
							ret = true;
							break;
						}
					}
					if (ret)
						return (DateFromHorolog(GetInt(it)));

                    if (it.dataLength >= 10)
						ListUtil.readDateb(it.buffer, it.dataOffset, it.dataLength, aValJ);
					else
						throw new IRISException (new IRISError("Invalid Date", "22008", 22008));
					return new System.DateTime (aValJ[0], aValJ[1], aValJ[2], 0, 0, 0, 0, CALENDAR_DEFAULT);
				case ITEM_UNICODE:
				case ITEM_OREF_UNICODE:	
				case ITEM_OREF_UNICODE_58:
					throw new IRISException(new IRISError ("Invalid Date", "22008", 22008));
				case ITEM_POSINT:
				case ITEM_NEGINT:
                    // Integer items of more than 3 bytes are read as the bit-60-tagged microsecond
                    // form that PosixFromDate produces. Items of up to 3 bytes are a day count.
                    if (it.dataLength > 3)
                        return (DateFromPosix (GetLong (it)));
                    return (DateFromHorolog (GetInt (it)));
				case ITEM_POSNUM:   // native type in db is date
                case ITEM_NEGNUM:   //                     this is unreachable in IRIS
					return (DateFromHorolog(GetInt(it)));
				default:                    
					throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
			}
		} // GetDate

        /// <exclude/>
        public static TimeSpan GetTime(ListItem it)
        {
            int[] aValJ = new int[5];
            if (it.isNull)
                return TimeSpan.MinValue;
            switch (it.type)
            {
                case ITEM_ASCII:
                case ITEM_OREF_ASCII:
                case ITEM_OREF_ASCII_58:
                    // Text of 19 bytes or more is a timestamp: byte value 32 must stand at index
                    // 10, and the first 11 bytes are dropped so only the time part remains. This
                    // edits the caller's ListItem in place, so its dataOffset and dataLength stay
                    // changed after the call.
                    if (it.dataLength >= 19)
                    {
                        if (it.buffer[it.dataOffset + 10] != 32)
                            throw new IRISException(new IRISError("Invalid Timestamp", "22008", 22008));
                        it.dataLength -= 11;
                        it.dataOffset += 11;
                    }

                    // The remaining bytes are decoded as text only to locate separators; the
                    // numeric parsing below reads the raw bytes again.
                    string d = GetString(it, null);
                    int floatIx = d.IndexOf('.');
                    // With no decimal point and at least 8 bytes, readTimeb fills hours, minutes,
                    // seconds and a fourth part, which TimeSpan takes as milliseconds.
                    if (floatIx == -1 && it.dataLength >= 8)
                    {
                        it.dataOffset = ListUtil.readTimeb(it.buffer, it.dataOffset, it.dataLength, aValJ);
                        return new TimeSpan(0, aValJ[0], aValJ[1], aValJ[2], aValJ[3]);
                    }
                    if (floatIx > 0)
                    {
                        // A point at index 8 with a colon before it is a clock time with a
                        // fraction, parsed the same way. A point elsewhere means a count of
                        // seconds at 10,000,000 ticks each, so a value of 90.5 gives 905,000,000
                        // ticks.
                        if (floatIx == 8 && d.IndexOf(':') > 0)
                        {
                            it.dataOffset = ListUtil.readTimeb(it.buffer, it.dataOffset, it.dataLength, aValJ);
                            return new TimeSpan(0, aValJ[0], aValJ[1], aValJ[2], aValJ[3]);
                        }
                        else
                            return new TimeSpan((long)(GetDouble(it)*10000000));
                    }
                    // Up to 5 bytes without a point are parsed as whole seconds.
                    if (d.Length <= 5)
                        return new TimeSpan(0, 0, Int32.Parse(d));

                    throw new IRISException(new IRISError("Invalid Time", "22008", 22008));

                case ITEM_POSINT:
                case ITEM_NEGINT:
                    // For more than 3 bytes, XOR clears the bit-60 tag and multiplying by 10 turns
                    // microseconds into ticks. For up to 3 bytes, the value is a count of seconds.
                    if (it.dataLength > 3)
                    {
                        return new TimeSpan((GetLong(it) ^ TWO_SIXTY) * 10);
                    }
                    return (TimeFromHorolog(GetInt(it)));

                case ITEM_POSNUM:
                case ITEM_COMPACT_DOUBLE:
                case ITEM_DOUBLE:
                    // The whole part is seconds and the fraction becomes extra ticks, so 3600.25
                    // gives one hour plus 2,500,000 ticks.
                    double val =  GetDouble(it);
                    int horolog = (int)val;
                    TimeSpan ts = TimeFromHorolog(horolog);
                    long fraction = (long)((val - horolog)*10000000);
                    if (fraction > 0)
                    {
                        return new TimeSpan(ts.Ticks + fraction);
                    }
                    return ts;

                case ITEM_NEGNUM:   // native type in db is time
                    throw new IRISException(new IRISError("Incorrect list format for Time, type: " + it.type.ToString(), "S1000"));

                case ITEM_UNICODE:
                case ITEM_OREF_UNICODE:
                case ITEM_OREF_UNICODE_58:
                    throw new IRISException(new IRISError("Invalid Date", "22008", 22008));

                default:
                    throw new IRISException(new IRISError("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
            }
        } // GetTime

        /// <exclude/>
        public static System.DateTime GetTimestamp (ListItem it)
        {
            long x;
            int[] aValJ = new int[3];
            int[] a = new int[5];
            if (it.isNull)
                return IRISDateTime.MinValue;
            switch (it.type)
            {
                case ITEM_ASCII:
                case ITEM_OREF_ASCII:
                case ITEM_OREF_ASCII_58:
                    if (it.dataLength >= 19)
                    {
                        // Text of 19 or more bytes without byte value 45 at index 4 is read as a
                        // number and must carry a tag from PosixFromDate. That means bit 60 set
                        // for a non-negative value, or, for a negative one, an unsigned value
                        // below TWO_SIXTY_NEG. Anything else is rejected.
                        if (45 != it.buffer[it.dataOffset + 4])
                        {
                            x = GetLong(it);
                            if (x >= TWO_SIXTY || (x < -1L && (ulong)x < TWO_SIXTY_NEG))
                            {
                                return DateFromPosix (x);
                            }
                            throw new IRISException (new IRISError ("Incorrect list format, type: " + it.type.ToString(), "S1000"));
                        }
                        // Otherwise the text is a full date and time: readTimestampb fills three
                        // date parts and five time parts, and the fifth is added as ticks after
                        // construction.
                        ListUtil.readTimestampb (it.buffer, it.dataOffset, it.dataLength, aValJ, a);
                        return (new System.DateTime (aValJ[0], aValJ[1], aValJ[2], a[0], a[1], a[2],
                                                    a[3], CALENDAR_DEFAULT)).AddTicks(a[4]);
                    }
                    // 10 to 18 bytes are a date alone, at midnight. 8 or 9 bytes are a time alone,
                    // placed on 1 January of year 1.
                    if (it.dataLength >= 10)
                    {
                        ListUtil.readDateb(it.buffer, it.dataOffset, it.dataLength, aValJ);
                        return new DateTime (aValJ[0], aValJ[1], aValJ[2], 0, 0, 0, 0, CALENDAR_DEFAULT);
                    }
                    if (it.dataLength >= 8)
                    {
                        it.dataOffset = ListUtil.readTimeb(it.buffer, it.dataOffset, it.dataLength, a);
                        return new DateTime(1, 1, 1, a[0], a[1], a[2], a[3], CALENDAR_DEFAULT);
                    }
                    throw new IRISException(new IRISError("Invalid Timestamp", "22008", 22008)); 

                case ITEM_POSINT:
                case ITEM_NEGINT:
                    // Up to 3 bytes is a day count. Longer integers must carry the same tag
                    // checked for numeric text above.
                    if (it.dataLength <= 3)
                        return (DateFromHorolog(GetInt(it)));
                    x = GetLong(it);
                     if (x >= TWO_SIXTY || (x < -1L && (ulong)x < TWO_SIXTY_NEG))
                        return DateFromPosix (x);
                    throw new IRISException (new IRISError ("Incorrect list format, type: " + it.type.ToString(), "S1000"));

                case ITEM_POSNUM:
                case ITEM_NEGNUM:
                case ITEM_COMPACT_DOUBLE:
                case ITEM_DOUBLE:
                    // Scaled numbers and doubles have no timestamp meaning here and are rejected.
                    throw new IRISException (new IRISError ("Incorrect list format, type: " + it.type.ToString(), "S1000"));

                case ITEM_UNICODE:
                case ITEM_OREF_UNICODE:
                case ITEM_OREF_UNICODE_58:
                    throw new IRISException (new IRISError ("Invalid Timestamp", "22008", 22008));

                default:
                    throw new IRISException(new IRISError("Incorrect list format, unknown type: " + it.type.ToString(), "S1000"));
            }
        }
        #endregion

        # region List Encoding Methods
        private static string grabLatin1String(byte[] buffer, int offset, int length)
		{
			// Each byte becomes the char with the same code, 0 to 255, which is Latin-1 decoding
			// without an Encoding object.
			char[] chars = new char[length];    // CCHAR

			for (int i = 0; i < length; i++)
			{
				chars[i] = (char)(buffer[offset++]);
			}

			return (new string(chars));
		}

		private static decimal grabBigDecimal(byte[] buffer, int offset, int length, int scale, bool sign)
        {
			// The mantissa is read as a long, sign-extended from -1 for negative items. The scale
			// byte arrives as an unsigned value.
			long l = sign ? grabNegLong(buffer, offset, length) : grabPosLong(buffer, offset, length);
			// Bytes above 127 are negative exponents: 254 becomes -2, meaning two decimal places.
			if (scale > 127)
				scale = (int)((uint)scale - 256);
			int dwNegfix = 0;
			// decimal allows at most 28 places, so a deeper exponent is capped at -28 and the rest
			// is divided out afterwards. For example, -30 gives scale 28 and a division by 10^2.
			// Beyond 56 places the result is 0.
			if (scale < -28)
			{
				dwNegfix = -scale - 28;
				scale = -28;
			}
			if (scale <= 0)
			{				
				// The decimal constructor takes a magnitude and a separate sign flag, so a
				// negative mantissa is made positive first. Mantissa -1234 with byte 254 becomes
				// magnitude 1234 with the sign set and scale 2, which is -12.34.
				if (sign)
					l = -l;
				int low32 = (int)(l & 0xffffffff);
				int high32 = (int)(l >> 32);
				decimal d = new decimal(low32, high32, 0, sign, (byte)(-scale));
				if (dwNegfix > 0)
					if (dwNegfix <= 28)
						d = decimal.Divide(d, ListUtil.Pow10(dwNegfix));
					else
						d = 0;
				return d;
			}
			else
			{
				// A positive exponent multiplies by a power of ten: mantissa 5 with exponent 3
				// gives 5000.
				return decimal.Multiply(new decimal(l), ListUtil.Pow10(scale));
			}
		}

		private static decimal grabBigInteger(byte[] buffer, int offset, int length, bool sign)
		{
			// Builds the int[4] form taken by the decimal constructor: three little-endian 32-bit
			// magnitude words and a flags word whose top bit is the sign. Data byte j goes to word
			// j / 4 at bit 8 × (j % 4), so up to 12 bytes fit.
			int[] lng32 = new int[4];
			if (length == 0 || ((sign && buffer[offset + length - 1] >= 0) || (!sign && buffer[offset + length - 1] < 0)))
			{
				lng32[3] = sign ? int.MinValue : 0;
				if (sign || length > 0)
				{
					// In the signed branch each byte is inverted and the low word starts at 1, and
					// the flags word carries the sign bit.
					lng32[0] = 1;
					for (int j = 0; j < length; j++)
						lng32[j / 4] += ((byte)~(buffer[offset++])) << (8 * (j % 4));
				}
			}
			else
				for (int j = 0; j < length; j++)
					lng32[j / 4] += ((buffer[offset++])) << (8 * (j % 4));
			return new decimal(lng32);
		}

		private static double grabDouble(byte[] buffer, int offset, int length)
		{
			// stuffDouble writes the pattern least significant byte first, which BitConverter
			// reads directly on a little-endian host. A big-endian host copies and reverses the
			// bytes first.
			if (System.BitConverter.IsLittleEndian)
				return System.BitConverter.ToDouble(buffer, offset);
			else
			{
				byte[] dblArray = new byte[8];
				ListUtil.copyByteArray (buffer, offset, dblArray, 0, length);
				Array.Reverse (dblArray, 0, length);
				return System.BitConverter.ToDouble(dblArray, 0);
			}
		}

		private static double grabCompactDouble(byte[] buffer, int offset, int length)
		{
			// An empty item is +0.0, matching the zero-length item stuffCompactDouble writes for
			// positive zero.
			if (length == 0)
				return 0.0;
			if (length == 8)
			{	
            	if (System.BitConverter.IsLittleEndian)
              		return System.BitConverter.ToDouble(buffer, offset);
            	else
				{
					byte[] dblArray = new byte[8];
					ListUtil.copyByteArray (buffer, offset, dblArray, 0, length);
					Array.Reverse (dblArray, 0, length);
					return System.BitConverter.ToDouble(dblArray, 0);
				}
			}
			// A shorter item holds the high-order bytes of the pattern after its trailing zero
			// bytes were dropped. The fall-through cases rebuild them from the last byte down, and
			// the shift below restores the zeros. Example: 10 00 00 00 00 F0 3F (7 bytes) gives
			// 0x3FF00000000010, which shifts by 8 bits to 0x3FF0000000001000, the double 1 +
			// 2^-40.
			ulong sum = 0;
			int i = offset + length;
			switch (length)
			{
				case 7:
					sum |= ((ulong)buffer[--i]) << 48;
					goto case 6;
				case 6:
					sum |= ((ulong)buffer[--i]) << 40;
					goto case 5;
				case 5:
					sum |= ((ulong)buffer[--i]) << 32;
					goto case 4;
				case 4:
					sum |= ((ulong)buffer[--i]) << 24;
					goto case 3;
				case 3:
					sum |= ((ulong)buffer[--i]) << 16;
					goto case 2;
				case 2:
					sum |= ((ulong)buffer[--i]) << 8;
					goto case 1;
				case 1:
					sum |= (buffer[--i]);     // CCHAR
					break;
				default:
					// Lengths 0 and 8 are handled above and 1 to 7 by the cases, so only a longer
					// item lands here.
					throw new IRISException (new IRISError ("Numeric value out of range", "22003", 22003));
			}
			sum <<= (8 - length) * 8;
			dblConvert dc;
			// Both overlapping fields are assigned so the compiler treats the struct as definitely
			// assigned. The second write wins, and the double is read back from those same bits.
			dc.m_dbl = 0;
			dc.m_long = (long)sum;
			return dc.m_dbl;
		}

		private static double grabCompactFloat(byte[] buffer, int offset, int length)
		{
			if (length == 0)
				return 0.0;
			if (length == 4)
			{
        if (System.BitConverter.IsLittleEndian)
          return System.BitConverter.ToSingle (buffer, offset);
        else
				{
					byte[] dblArray = new byte[4];
					ListUtil.copyByteArray (buffer, offset, dblArray, 0, length);
					Array.Reverse (dblArray, 0, length);
					return System.BitConverter.ToSingle(dblArray, 0);
				}
			}
			// Same rebuild for a float. A 1-byte item 80 becomes 0x80000000, which is -0.0f; a
			// 2-byte item 80 3F gives 0x3F800000, which is 1.0f.
			uint sum = 0;
			int i = offset + length;
			switch (length)
			{
				case 3:
					sum |= ((uint)buffer[--i]) << 16;
					goto case 2;
				case 2:
					sum |= ((uint)buffer[--i]) << 8;
					goto case 1;
				case 1:
					sum |= buffer[--i];     // CCHAR
					break;
				default:
					throw new IRISException (new IRISError ("Numeric value out of range", "22003", 22003));
			}
			sum <<= (4 - length) * 8;
			fltConvert fc;
			fc.m_flt = 0;
			fc.m_int = sum;
			return fc.m_flt;
		}

		private static long grabNegLong(byte[] buffer, int offset, int length)
		{
            // A single byte is sign-extended by setting every higher bit, so 0x38 gives -200 and
            // 0x00 gives -256.
            if (length == 1)
                return ((buffer[offset] & 0xff) | ~0xFF);

            // No data bytes stands for -1, which is how stuffNegInt and stuffNegLong encode that
            // value.
            if (length == 0)
				return -1;
			longConvert lc;
			// Starting from -1 leaves every byte not copied at 0xFF, which sign-extends a short
			// mantissa: D4 FE gives -300.
			lc.m_long = -1;
			switch (length)
			{
				case 8:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					lc.m_byte5 = buffer[offset++];
					lc.m_byte6 = buffer[offset++];
					lc.m_byte7 = buffer[offset++];
					break;
				case 7:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					lc.m_byte5 = buffer[offset++];
					lc.m_byte6 = buffer[offset++];
					break;
				case 6:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					lc.m_byte5 = buffer[offset++];
					break;
				case 5:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					break;
				case 4:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					break;
				case 3:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					break;
				case 2:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					break;
				case 1:
					lc.m_byte0 = buffer[offset++];
					break;
			}
            return lc.m_long;
		}

		private static long grabPosLong(byte[] buffer, int offset, int length)
		{
            // Starting from 0 leaves the higher bytes clear, so 2C 01 gives 300. An empty item is
            // 0, matching how stuffPosInt encodes zero.
            if (length == 1)
                return (buffer[offset] & 0xff);

            if (length == 0)
                return 0;
            longConvert lc;
            lc.m_long = 0;
            switch (length)
			{
				case 8:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					lc.m_byte5 = buffer[offset++];
					lc.m_byte6 = buffer[offset++];
					lc.m_byte7 = buffer[offset++];
					break;
				case 7:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					lc.m_byte5 = buffer[offset++];
					lc.m_byte6 = buffer[offset++];
					break;
				case 6:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					lc.m_byte5 = buffer[offset++];
					break;
				case 5:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					lc.m_byte4 = buffer[offset++];
					break;
				case 4:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					lc.m_byte3 = buffer[offset++];
					break;
				case 3:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					lc.m_byte2 = buffer[offset++];
					break;
				case 2:
					lc.m_byte0 = buffer[offset++];
					lc.m_byte1 = buffer[offset++];
					break;
				case 1:
					lc.m_byte0 = buffer[offset++];
					break;
			}
			return lc.m_long;
		}

		private static string grabUnicodeString(byte[] buffer, int offset, int length)
		{
			// At an odd offset the bytes are copied into a new char array, because the char view
			// below can only reach even byte offsets.
			if (offset % 2 == 1)
			{
				char[] chars = new char[length / 2];
				System.Buffer.BlockCopy (buffer, offset, chars, 0, length);
				return (new string(chars));
			}
			else
			{
				// At an even offset the union reinterprets the byte array reference as a char
				// array, so char index offset / 2 covers the same bytes and length / 2 chars are
				// read. m_chars is assigned first only so that reading it later compiles; the
				// m_bytes write then replaces what it holds.
				arrayConvert ac;
				ac.m_chars = new char[] {(char)0};
				ac.m_bytes = buffer;
				return (new string(ac.m_chars, offset / 2, length / 2));
			}
		}

		/// <exclude/>
		public static int SetString(byte[] buffer, int offset, string s, System.Text.Encoding locale)
		{
			return DBList.SetString (buffer, offset, s, s.Length, locale);
		} // SetString

		/// <exclude/>
		public static int SetString(byte[] buffer, int offset, string s, int length, System.Text.Encoding locale)
		{
			try
			{
                // Null writes the zero-length ASCII item that decodes as null. An empty string
                // writes one zero byte that decodes as "".
                if (s == null)
                    return (stuffNull(buffer, offset));
                else if (length == 0)
                    return (stuffEmptyString(buffer, offset));
                int o = offset;
                // First try one byte per character. stuff8BitAscii returns -1 at the first
                // character above 255, after already writing part of the item. The fallback starts
                // again from the saved offset o, so the partial bytes are overwritten.
                offset = stuff8BitAscii(buffer, offset, s, length);
                if (offset == -1)
                {
                    // A null or Unicode locale gives two bytes per character as ITEM_UNICODE. Any
                    // other locale encodes through that Encoding into an ASCII-typed item.
                    if (locale == null || UNICODELOCALE == locale)
                        offset = stuffUnicode(buffer, o, s, length);
                    else
						offset = stuffAscii (buffer, o, s, locale);
				}
				if (offset == -1)
					throw new IRISException (new IRISError ("Unable to encode string"));
				return (offset);
			}
			catch (System.IndexOutOfRangeException e)
			{
				// A buffer too small for the item raises IndexOutOfRangeException mid-write. It is
				// rethrown as an IRISException with code S1003, wrapping the original.
				throw new IRISException (new IRISError ("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetString

		/// <exclude/>
		public static int SetOref(byte[] buffer, int offset, string s, int length, System.Text.Encoding locale)
		{
			try
			{
				int o = offset;
				// Same scheme as SetString with a stricter first attempt: only characters up to
				// 127 stay single-byte, and the item is typed as an object reference.
				offset = stuffOREF7BitAscii(buffer, offset, s, length);
				if (offset == -1)
				{
					if (locale == null || UNICODELOCALE == locale)
						offset = stuffOREFUnicode(buffer, o, s, length);
					else
						offset = stuffOREFAscii (buffer, o, s, locale);
				}
				if (offset == -1)
					throw new IRISException (new IRISError ("Unable to encode string"));
				return (offset);
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException (new IRISError ("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetOref

		/// <exclude/>
		public static int SetUndefined(byte[] buffer, int offset)
		{
			// A lone byte 1 is the undefined item that GetListElement decodes as null with type
			// ITEM_UNDEF.
			buffer[offset++] = 1;
			return offset;
		} // SetUndefined

		/// <exclude/>
		public static int SetByteArray (byte[] buffer, int offset, byte[] byteArrayValue)
		{
			return SetByteArray (buffer, offset, byteArrayValue, 0, byteArrayValue.Length);
		} // SetByteArray
		
		/// <exclude/>
		public static int SetByteArray (byte[] buffer, int offset, byte[] byteArrayValue, int length)
		{
			return SetByteArray (buffer, offset, byteArrayValue, 0, length);
		} // SetByteArray

		/// <exclude/>
		public static int SetByteArray (byte[] buffer, int offset, byte[] byteArrayValue, int byteArrayOffset, int length)
		{
			try
			{
                // A null array becomes the null ASCII item. Other arrays are stored as ASCII-typed
                // items, so a one-zero-byte array reads back on the decode side as "" or, with
                // SQLBehavior, as an empty array.
                if (byteArrayValue == null)
                    return stuffNull(buffer, offset);
		        // length bytes are taken starting at byteArrayOffset, and the return value is the
		        // offset just past them.
		        offset = addListLengthAndType (buffer, offset, length, ITEM_ASCII);
				ListUtil.copyByteArray (byteArrayValue, byteArrayOffset, buffer, offset, length);    // CCHAR
				return (offset + length);
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException (new IRISError ("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetByteArray

		/// <exclude/>
		public static int SetDouble(byte[] buffer, int offset, double doubleValue, bool bIEEEDouble)
		{
			try
			{
				// bIEEEDouble stores the 8-byte pattern. Otherwise the value is written as
				// invariant-culture text, so 1.5 becomes the three characters "1.5" whatever the
				// current culture's decimal separator.
				if (bIEEEDouble)
					return (stuffDouble(buffer, offset, doubleValue));
				return (stuffLatin1(buffer, offset, System.Convert.ToString (doubleValue, System.Globalization.NumberFormatInfo.InvariantInfo)));
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetDouble

		/// <exclude/>
		public static int SetLong(byte[] buffer, int offset, long longValue)
		{
			try
			{
				// Negative values go to the NEGINT encoder and all others to POSINT, so zero is
				// always a zero-length POSINT item.
				if (longValue < 0)
					return stuffNegLong(buffer, offset, longValue);
				else
					return stuffPosLong(buffer, offset, longValue);
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetLong

		/// <exclude/>
		public static int SetULong(byte[] buffer, int offset, ulong longValue)
		{
			try
			{
                // The cast keeps the 64-bit pattern, so an unsigned value above long.MaxValue
                // arrives as a negative long yet is still written as POSINT.
                return stuffPosLong(buffer, offset, (long)longValue);
            }
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetUlong

		/// <exclude/>
		public static int SetInt(byte[] buffer, int offset, int intValue)
		{
			try
			{
				// Same split as SetLong, with encoders that stop at four bytes.
				if (intValue < 0)
					return stuffNegInt (buffer, offset, intValue);
				else
					return stuffPosInt (buffer, offset, intValue);
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetInt

		/// <exclude/>
		public static int SetBool(byte[] buffer, int offset, bool b)
		{
			try
			{
				// True becomes the one-byte POSINT 1 (bytes 3, 4, 1) and false the zero-length
				// POSINT (bytes 2, 4).
				if (b)
					return (stuffPosInt(buffer, offset, 1));
				else
					return (stuffPosInt(buffer, offset, 0));
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetBool

		/// <exclude/>
		public static int setUndefined(byte[] buffer, int offset)
		{
			// Writes the same single byte as SetUndefined.
			buffer[offset++] = 1;
			return offset;
		} // setUndefined


		/// <exclude/>
		public static int SetNumeric(byte[] buffer, int offset, decimal value)
		{
			// GetBits gives the 96-bit unscaled integer and a flags word. The scale comes from
			// bits 16 upward of the flags word, and the sign is its top bit.
			int[] bits = decimal.GetBits(value);
			int scale = (bits[3] >> 16) & 0x7F;
			bool sign = (bits[3] & 0x80000000) != 0 ? true : false;
			long lng;
			// The unscaled integer needs the slow path when it does not fit in 63 bits, that is,
			// when the high word is non-zero or the middle word's top bit is set.
			if (bits[2] != 0 || ((bits[1]) & 0x80000000) != 0)
			{
				int decodeScale = 1;
				while (Math.Pow(10, decodeScale) <= bits[2])
				{
					decodeScale++;
				}
				// Raises decodeScale until |value| / 10^(decodeScale - scale) rounds to something
				// a long can hold. That quotient becomes the mantissa and decodeScale is taken off
				// the scale, so the stored exponent covers the dropped digits. The rounding loses
				// the low-order digits.
				do
				{
					decimal oldvalue = decimal.Round(decimal.Divide(Math.Abs(value), (decimal)(Math.Pow(10, decodeScale - scale))));
					if (oldvalue <= long.MaxValue)
					{
						lng = (long)decimal.Round(oldvalue);
						break;
					}
					decodeScale++;
				} while (true);
				scale -= decodeScale;

			}
			else
			{
				// Fast path: the mantissa is the middle and low words joined, which is the
				// unscaled integer itself. For 12.34 that is 1234 with scale 2.
				lng = ((uint)bits[1]);
				lng <<= 32;
				lng |= ((uint)bits[0]);
			}
			if (sign)
				lng = -lng;
			if (scale == 0)
				return (SetLong(buffer, offset, lng));
			else
			{
				// Because the mantissa is at most 8 bytes, SetLong writes a one-byte header at
				// offset + 1, its type at offset + 2 and data from offset + 3. The three writes
				// below turn that into length + 1, NUM type and scale byte, leaving the data in
				// place. For 12.34, SetLong writes 04 04 D2 04 and the result is 05 06 FE D2 04,
				// with FE being -2.
				int l = SetLong(buffer, offset + 1, lng);
				buffer[offset] = (byte)(buffer[offset + 1] + 1);
				// The comparison with zero sends a negative zero such as -0.00m to POSNUM.
				buffer[offset + 1] = sign && value != decimal.Zero ? ITEM_NEGNUM : ITEM_POSNUM;
				buffer[offset + 2] = (byte)(-scale);
				return l;
			}
		} // SetNumeric

		/// <exclude/>
		public static int SetDate(byte[] buffer, int offset, System.DateTime dt)
		{
			// Dates go out as yyyy-MM-dd text in an ASCII item, the 10-byte text form that GetDate
			// hands to readDateb.
			try
			{
                if (dt == null)
                    return stuffNull(buffer, offset);
                else
                    return (stuffLatin1(buffer, offset, dt.ToString("yyyy-MM-dd")));
            }
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetDate

		/// <exclude/>
		public static int SetTime(byte[] buffer, int offset, System.DateTime dt)
		{
			// Only the time of day is written, as HH:mm:ss text, so the format drops fractions of
			// a second.
			try
			{
                if (dt == null)
                    return stuffNull(buffer, offset);
                else
                    return (stuffLatin1(buffer, offset, dt.ToString("HH:mm:ss")));
            }
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetTime

		/// <exclude/>
		public static int SetTimestamp(byte[] buffer, int offset, System.DateTime dt)
		{
			try
			{
                if (dt == null)
                    return stuffNull(buffer, offset);
                // Whole-second values omit the fraction. Otherwise all seven fraction digits are
                // written, so 12:00:00.5 becomes 12:00:00.5000000.
                if (dt.Ticks % 10000000 == 0)
                    return (stuffLatin1(buffer, offset, dt.ToString("yyyy-MM-dd HH:mm:ss")));
                return (stuffLatin1(buffer, offset, dt.ToString("yyyy-MM-dd HH:mm:ss.fffffff")));
			}
			catch (System.IndexOutOfRangeException e)
			{
				throw new IRISException(new IRISError("Data exceeds list buffer size!", "S1003"), null, e);
			}
		} // SetTimeStamp

		/// <exclude/>
		public static int SetTimestampPosix(byte[] buffer, int offset, System.DateTime dt)
		{
			// PosixFromDate always sets bit 60 or bit 63, so this integer item is always 8 bytes
			// long. That size is how GetTimestamp tells it from a day count.
			return DBList.SetLong (buffer, offset, PosixFromDate (dt));
		} // SetTimeStampPosix
		#endregion

        #region Horolog Support
        /// <exclude/>
        public static int SetDateH(byte[] buffer, int offset, DateTime value)
        {
            // Writes the day count from HorologFromDate as an integer item.
            return DBList.SetInt (buffer, offset, HorologFromDate (value));
        }

        /// <exclude/>
        public static int SetTimeH(byte[] buffer, int offset, DateTime value)
        {
            // Whole seconds go out as an integer, and a time with a fraction goes through
            // SetNumeric instead. For example, 10:00:00.5 gives 36000 against 36000.5 total
            // seconds, so it is written as the decimal 36000.5.
            int rc = DBList.HorologFromTime (value);
            TimeSpan ts = value.TimeOfDay;
            if (rc != ts.TotalSeconds)
            {
                return DBList.SetNumeric (buffer, offset, (decimal)ts.TotalSeconds);
            }
            return DBList.SetInt(buffer, offset, rc);
        }
        #endregion

        #region Original IRIS DateTime Support
		/// <exclude/>
		public static int HorologFromTime(DateTime date)
		{
			// Seconds since midnight, dropping milliseconds: 13:05:07 gives 46800 + 300 + 7 =
			// 47107.
			return date.Hour * 3600 + date.Minute * 60 + date.Second;
		}

		/// <exclude/>
		public static int HorologFromDate(DateTime date)
		{
			// Whole days since the HOROLOG_ZERO tick offset. date.Date drops the time of day, and
			// the ticks are divided by 10000 to get milliseconds and then by ONE_DAY.
			return (int)((date.Date.Ticks - HOROLOG_ZERO) / 10000 / ONE_DAY);
		}

		/// <exclude/>
		public static DateTime DateFromHorolog (int horolog)
		{
			// The inverse of HorologFromDate: days × 10000 ticks per millisecond × ONE_DAY
			// milliseconds, plus HOROLOG_ZERO. The long cast makes the whole product 64-bit.
			return new System.DateTime ((long)horolog * 10000 * ONE_DAY + HOROLOG_ZERO);
		} // DateFromHorolog

		/// <exclude/>
		public static TimeSpan TimeFromHorolog (int horolog)
		{
			// Seconds to ticks at 10,000,000 per second, so 3600 gives one hour.
			return new System.TimeSpan ((long)horolog*10000000);
		} // TimeFromHorolog

		/// <exclude/>
		public static long PosixFromDate(DateTime date)
		{
			// Microseconds since the POSIX_ZERO tick offset, at 10 ticks each. A non-negative
			// count gets bit 60 set. A negative count keeps bits 63 and 60 and clears 62 and 61,
			// so -1 becomes 0x9FFFFFFFFFFFFFFF.
			long nValue = (date.Ticks - POSIX_ZERO) / 10;
            if (nValue < 0)
               return nValue & unchecked((long)TWO_SIXTY_NEG_REV);
            return nValue | TWO_SIXTY;
		} // PosixFromDate

		/// <exclude/>
		public static DateTime DateFromPosix(long posix)
		{
			long nValue;
            // Reverses PosixFromDate. A non-negative input has bit 60 cleared by XOR, so
            // 0x1000000000000005 gives 5 µs; a negative one gets its top four bits set again, so
            // 0x9FFFFFFFFFFFFFFF gives -1. The microseconds are then scaled to ticks and offset by
            // POSIX_ZERO.
            if (posix >= 0)
                nValue = posix ^ TWO_SIXTY;
            else
                nValue = posix | unchecked((long)TWO_SIXTY_NEG);
            return new DateTime (nValue * 10 + POSIX_ZERO);
		} // DateFromPosix
        #endregion

        #region List Encoding Methods
		internal static int addListLengthAndType(byte[] buffer, int off, int len, byte type)
		{
            // Returns the offset of the first data byte. Data of up to 253 bytes take a one-byte
            // header whose value is data + 2. Up to 65534 bytes take four header bytes (0, low,
            // high, type) with a stored count of data + 1. Longer data take eight: three zeros, a
            // four-byte count and the type.
            len++;                                          // add space for type byte
            if (len < 255)
			{
                len++;                                      	// add space for undefined element
                buffer[off] = (byte)(len);
				buffer[off + 1] = type;
				return off + 2;
			}
			// Example: 300 data bytes give a stored 301 = 0x012D, so the header is 00 2D 01 type
			// and the data start at off + 4.
			if (len <= 65535)
			{
				buffer[off] = (byte)0;
				buffer[off + 1] = (byte)(len);              // lo byte
                buffer[off + 2] = (byte)(len >>= 8);        // hi byte
				buffer[off + 3] = type;
				return off + 4;
			}
			else
			{
				buffer[off] = (byte)0;
				buffer[off + 1] = (byte)0;
                buffer[off + 2] = (byte)0;
                buffer[off + 3] = (byte)(len);                  // lo byte
                buffer[off + 4] = (byte)(len >>= 8);            // intermediate byte
                buffer[off + 5] = (byte)(len >>= 8);            // intermediate byte
                buffer[off + 6] = (byte)(len >>= 8);            // hi byte
				buffer[off + 7] = type;
				return off + 8;
			}
		} // addListLengthAndType

		internal static int stuffLatin1(byte[] buffer, int offset, string s)
		{
			return DBList.stuffLatin1 (buffer, offset, s, s.Length);
		} // stuffLatin

		internal static int stuffLatin1(byte[] buffer, int offset, string s, int length)
		{
			int len = length;

			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_ASCII);
			// Each char is cast to a byte, keeping only its low eight bits. The callers in this
			// class pass number and date text.
			for (int i = 0; i < len; i++)
			{
				buffer[offset++] = (byte)s[i];
			}
			return offset;
		}

		/// <summary>
		/// Empty-string marker: a one-byte ASCII item holding 0. GetString and GetObject turn it
		/// into "" and GetObjectWithAsciiZero into "\0".
		/// </summary>
		internal static int stuffEmptyString(byte[] buffer, int offset)
		{
			buffer[offset++] = 3;       // 1 user data byte
			buffer[offset++] = ITEM_ASCII;
			buffer[offset++] = 0;       // the empty string
			return offset;
		} // stuffEmptyString

		/// <summary>
		/// A zero-length ASCII item, which GetListElement marks null; this is distinct from the
		/// lone-1 undefined item.
		/// </summary>
		internal static int stuffNull(byte[] buffer, int offset)
		{
			buffer[offset++] = 2;                       // 0 user data bytes
            buffer[offset++] = ITEM_ASCII;
			return offset;
		} // stuffNull

		internal static int stuffUnicode(byte[] buffer, int offset, string s)
		{
			return DBList.stuffUnicode (buffer, offset, s, s.Length);
		} // stuffUnicode

		internal static int stuffUnicode(byte[] buffer, int offset, string s, int length)
		{
			int len = length * 2;
			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_UNICODE);
            // Copies the chars' UTF-16 code units in the host's byte order, two bytes each, which
            // grabUnicodeString reads back in the same order.
            System.Buffer.BlockCopy(s.ToCharArray (), 0, buffer, offset, len);
			return offset + len;
		} // stuffUnicode

		internal static int stuffOREFUnicode(byte[] buffer, int offset, string s, int length)
		{
			int len = length * 2;
			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_OREF_UNICODE);
			// Same layout as stuffUnicode, typed as an object reference.
			System.Buffer.BlockCopy (s.ToCharArray (), 0, buffer, offset, len);
			return offset + len;
		} // stuffOREFUnicode

		/// <summary>
		/// Writes the header with the encoded byte count. A null locale falls back to Latin-1.
		/// </summary>
		internal static int stuffAscii (byte[] buffer, int offset, string s, System.Text.Encoding locale)
		{
			if (locale == null)
				locale = LATIN1LOCALE;
			// The header takes the encoded byte count, which can exceed s.Length for multi-byte
			// encodings. GetBytes then fills exactly that many bytes after it.
			offset = DBList.addListLengthAndType (buffer, offset, locale.GetByteCount(s), ITEM_ASCII);
			try
			{
				offset += locale.GetBytes (s, 0, s.Length, buffer, offset);
			}
			catch (IOException)
			{
				int len = s.Length;

				for (int i = 0; i < len; i++)
				{
					buffer[offset++] = (byte)s[i];
				}
				return offset;
			}
			return offset;
		} // stuffAscii

		internal static int stuffOREFAscii (byte[] buffer, int offset, string s, System.Text.Encoding locale)
		{
			if (locale == null)
				locale = LATIN1LOCALE;
			offset = DBList.addListLengthAndType (buffer, offset, s.Length, ITEM_OREF_ASCII);
			try
			{
				offset += locale.GetBytes (s, 0, s.Length, buffer, offset);
			}
			catch (IOException)
			{
				int len = s.Length;

				for (int i = 0; i < len; i++)
				{
					buffer[offset++] = (byte)s[i];
				}
				return offset;
			}
			return offset;
		} // stuffOREFAscii

		// returns: offset = success; -1 = overflow
		internal static int stuff8BitAscii(byte[] buffer, int offset, string s, int length)
		{
			int len = length;

			// The header is written before the characters are checked, so on failure the buffer
			// holds a partial item. SetString overwrites it from its saved offset.
			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_ASCII);
			for (int i = 0; i < len; i++)
			{
				if (s[i] > 255)
				{
					return -1;
				}
				else
				{
					buffer[offset++] = (byte)s[i];
				}
			}
			return offset;
		} // stuff8BitAscii

		internal static int stuffOREF7BitAscii (byte[] buffer, int offset, string s, int length)
		{
			int len = length;

			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_OREF_ASCII);
			for (int i = 0; i < len; i++)
			{
				// The limit here is 127, so single-byte object references are 7-bit text only; any
				// higher character makes SetOref fall back.
				if (s[i] > 127)
				{
					return -1;
				}
				else
				{
					buffer[offset++] = (byte)s[i];
				}
			}
			return offset;
		} // stuffOREF7BitAscii

		internal static int stuffDouble(byte[] buffer, int offset, double dbl)
		{
			dblConvert dc;
			// m_long is zeroed only to make the struct definitely assigned; m_dbl then overwrites
			// all eight bytes.
			dc.m_long = 0;
			dc.m_dbl = dbl;
			long lng = dc.m_long;
			int len = 8;

			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_DOUBLE);

			// The bit pattern goes out least significant byte first whatever the host byte order,
			// since it is taken from the long by shifts.
			buffer[offset++] = ((byte)(lng));
			buffer[offset++] = ((byte)(lng >> 8));
			buffer[offset++] = ((byte)(lng >> 16));
			buffer[offset++] = ((byte)(lng >> 24));
			buffer[offset++] = ((byte)(lng >> 32));
			buffer[offset++] = ((byte)(lng >> 40));
			buffer[offset++] = ((byte)(lng >> 48));
			buffer[offset++] = ((byte)(lng >> 56));
			return offset;
		} // stuffDouble

		internal static int stuffCompactDouble(byte[] buffer, int offset, double dbl)
		{
            // Positive zero, where 1 / 0.0 is +Infinity, becomes a zero-length ITEM_DOUBLE. It has
            // to be caught here because the trimming loop below would never end on an all-zero
            // pattern. Negative zero has its sign bit set and trims to the single byte 0x80.
            if (dbl == 0d && 1.0 / dbl == Double.PositiveInfinity)
			{
				return (DBList.addListLengthAndType(buffer, offset, 0, ITEM_DOUBLE));
			}
			byte type;
			int length;

			ulong ldbl;
			// A value that survives a round trip through float is stored as a float pattern under
			// ITEM_DOUBLE, at most 4 bytes. Any other value is stored as a double pattern under
			// ITEM_COMPACT_DOUBLE.
			if ((float)dbl == dbl)
			{
				type = ITEM_DOUBLE;
				length = 4;
				fltConvert fc;
				fc.m_int = 0;
				fc.m_flt = (float)dbl;
				ldbl = fc.m_int;
			}
			else
			{
				type = ITEM_COMPACT_DOUBLE;
				length = 8;
				
				dblConvert dc;
				dc.m_long = 0;
				dc.m_dbl = dbl;
				ldbl = (ulong)dc.m_long;
			}
			// Drops trailing zero bytes of the pattern, shortening the item; the decoder shifts
			// them back in. 1.0 as a float is 0x3F800000, which trims to the two bytes 80 3F.
			while ((ldbl & 0xff) == 0)
			{
				ldbl >>= 8;
				length--;
			}
			offset = DBList.addListLengthAndType (buffer, offset, length, type);
			switch (length)
			{
				// The fall-through writes bytes from the highest index down, so the low byte ends
				// at offset, the order the decoders read.
				case 8:
					buffer[offset + 7] = ((byte)(ldbl >> 56));
					goto case 7;

				case 7:
					buffer[offset + 6] = ((byte)(ldbl >> 48));
					goto case 6;
				case 6:
					buffer[offset + 5] = ((byte)(ldbl >> 40));
					goto case 5;
				case 5:
					buffer[offset + 4] = ((byte)(ldbl >> 32));
					goto case 4;
				case 4:
					buffer[offset + 3] = ((byte)(ldbl >> 24));
					goto case 3;
				case 3:
					buffer[offset + 2] = ((byte)(ldbl >> 16));
					goto case 2;
				case 2:
					buffer[offset + 1] = ((byte)(ldbl >> 8));
					goto case 1;
				case 1:
					buffer[offset] = ((byte)(ldbl));
					break;
			}
			return (offset + length);
		} // stuffCompactDouble

		internal static int stuffCompactFloat(byte[] buffer, int offset, float flt)
		{
			// Both zeros compare equal to 0, so each becomes the zero-length item, which decodes
			// as +0.0.
			if (flt == 0)
			{
				return (DBList.addListLengthAndType(buffer, offset, 0, ITEM_DOUBLE));
			}
			fltConvert fc;
			fc.m_int = 0;
			fc.m_flt = flt;
			
			uint lflt = fc.m_int;
			int length = 0;
			// Counts trailing zero bytes, and length then becomes the number of bytes left. Only
			// non-zero values reach this loop, so it always stops.
			while ((lflt & 0xff) == 0)
			{
				lflt >>= 8;
				length++;
			}
			length = 4 - length;
			offset = DBList.addListLengthAndType (buffer, offset, length, ITEM_DOUBLE);
			switch (length)
			{
				case 4:
					buffer[offset + 3] = ((byte)(lflt >> 24));
					goto case 3;
				case 3:
					buffer[offset + 2] = ((byte)(lflt >> 16));
					goto case 2;
				case 2:
					buffer[offset + 1] = ((byte)(lflt >> 8));
					goto case 1;
				case 1:
					buffer[offset] = ((byte)(lflt));
					break;
			}
			return (offset + length);
		} // stuffCompactFloat

		internal static int stuffNegInt(byte[] buffer, int offset, int intValue)
		{
            // Bytes needed with 0xFF implied above them: -1 takes none, -2 to -256 one, -257 to
            // -65536 two, and so on up to four. Example: -200 writes the single byte 0x38, which
            // grabNegLong sign-extends back.
            int len = intValue < -65536 ? (intValue < -16777216 ? 4 : 3) : (intValue < -256 ? 2 : (intValue < -1 ? 1 : 0));
			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_NEGINT);
			switch (len)
			{
				case 1:
					buffer[offset++] = ((byte)(intValue));
					break;
				case 2:
					buffer[offset++] = ((byte)(intValue));
					buffer[offset++] = ((byte)(intValue >> 8));
					break;
				case 3:
					buffer[offset++] = ((byte)(intValue));
					buffer[offset++] = ((byte)(intValue >> 8));
					buffer[offset++] = ((byte)(intValue >> 16));
					break;
				case 4:
					buffer[offset++] = ((byte)(intValue));
					buffer[offset++] = ((byte)(intValue >> 8));
					buffer[offset++] = ((byte)(intValue >> 16));
					buffer[offset++] = ((byte)(intValue >> 24));
					break;
			}
			return offset;
		} // stuffNegInt

		internal static int stuffPosInt(byte[] buffer, int offset, int intValue)
		{
			// Fewest bytes with zeros implied above: 0 takes none, 1 to 255 one, 256 to 65535 two,
			// and so on. Example: 300 gives header 04 04 and data 2C 01.
			int len = intValue > 65535 ? (intValue > 16777215 ? 4 : 3) : (intValue > 255 ? 2 : (intValue > 0 ? 1 : 0));
			offset = DBList.addListLengthAndType(buffer, offset, len, ITEM_POSINT);
			switch(len)
			{
				case 1:
					buffer[offset++] = ((byte)(intValue));
					break;
				case 2:
					buffer[offset++] = ((byte)(intValue));
					buffer[offset++] = ((byte)(intValue >> 8));
					break;
				case 3:
					buffer[offset++] = ((byte)(intValue));
					buffer[offset++] = ((byte)(intValue >> 8));
					buffer[offset++] = ((byte)(intValue >> 16));
					break;
				case 4:
					buffer[offset++] = ((byte)(intValue));
					buffer[offset++] = ((byte)(intValue >> 8));
					buffer[offset++] = ((byte)(intValue >> 16));
					buffer[offset++] = ((byte)(intValue >> 24));
					break;
			}
			return offset;
		} // stuffPosInt

		internal static int stuffPosLong(byte[] buffer, int offset, long longValue)
		{
			// Uses the same rule as stuffPosInt, extended to eight bytes. A negative value here is an
			// unsigned one above long.MaxValue (SetULong), which takes all eight bytes.
			int len = longValue < 0 ? 8 : longValue > 4294967295 ? (longValue > 281474976710655 ? (longValue > 72057594037927935 ? 8 : 7) : (longValue > 1099511627775 ? 6 : 5)) : (longValue > 65535 ? (longValue > 16777215 ? 4 : 3) : (longValue > 255 ? 2 : (longValue > 0 ? 1 : 0)));
			// Data go least significant byte first, as grabPosLong reads them.
			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_POSINT);
			switch (len)
			{
				case 8:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					buffer[offset++] = ((byte)(longValue >> 40));
					buffer[offset++] = ((byte)(longValue >> 48));
					buffer[offset++] = ((byte)(longValue >> 56));
					break;
				case 7:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					buffer[offset++] = ((byte)(longValue >> 40));
					buffer[offset++] = ((byte)(longValue >> 48));
					break;
				case 6:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					buffer[offset++] = ((byte)(longValue >> 40));
					break;
				case 5:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					break;
				case 4:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					break;
				case 3:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					break;
				case 2:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					break;
				case 1:
					buffer[offset++] = ((byte)(longValue));
					break;
			}
			return offset;
		} // stuffPosLong

		internal static int stuffNegLong(byte[] buffer, int offset, long longValue)
		{
			// Same thresholds as stuffNegInt carried on to eight bytes; only values below -2^56
			// need all eight.
			int len = longValue < -4294967296 ? (longValue < -281474976710656 ? (longValue < -72057594037927936 ? 8 : 7) : (longValue < -1099511627776 ? 6 : 5)) : (longValue < -65536 ? (longValue < -16777216 ? 4 : 3) : (longValue < -256 ? 2 : (longValue < -1 ? 1 : 0)));
			offset = DBList.addListLengthAndType (buffer, offset, len, ITEM_NEGINT);
			switch (len)
			{
				case 8:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					buffer[offset++] = ((byte)(longValue >> 40));
					buffer[offset++] = ((byte)(longValue >> 48));
					buffer[offset++] = ((byte)(longValue >> 56));
					break;
				case 7:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					buffer[offset++] = ((byte)(longValue >> 40));
					buffer[offset++] = ((byte)(longValue >> 48));
					break;
				case 6:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					buffer[offset++] = ((byte)(longValue >> 40));
					break;
				case 5:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					buffer[offset++] = ((byte)(longValue >> 32));
					break;
				case 4:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					buffer[offset++] = ((byte)(longValue >> 24));
					break;
				case 3:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					buffer[offset++] = ((byte)(longValue >> 16));
					break;
				case 2:
					buffer[offset++] = ((byte)(longValue));
					buffer[offset++] = ((byte)(longValue >> 8));
					break;
				case 1:
					buffer[offset++] = ((byte)(longValue));
					break;
			}
			return offset;
		} // stuffNegLong

		// 2 byte signed int in raw
		internal static short GetRaw2ByteInt(byte[] wire, int offset)
		{
			// Little-endian pair read outside the list format. The cast to short makes a high byte
			// of 0x80 or more produce a negative result.
			return (short)((wire[offset] & 0xFF) | ((wire[offset + 1] & 0xFF) << 8));
		}

		// 2 byte signed int in raw
		internal static void SetRaw2ByteInt(byte[] wire, int offset, short value)
		{
			wire[offset] = (byte)value;
			wire[offset + 1] = (byte)(value >> 8);
		}

		// 4 byte signed int in raw
		internal static int GetRaw4ByteInt(byte[] wire, int offset)
		{
			return (wire[offset] & 0xFF) | ((wire[offset + 1] & 0xFF) << 8) | ((wire[offset + 2] & 0xFF) << 16) | ((wire[offset + 3] & 0xFF) << 24);
		}

		internal static void SetRaw4ByteInt(byte[] wire, int offset, int value)
		{
			// Little-endian write, the counterpart of GetRaw4ByteInt.
			wire[offset] = (byte)value;
			wire[offset + 1] = (byte)(value >> 8);
			wire[offset + 2] = (byte)(value >> 16);
			wire[offset + 3] = (byte)(value >> 24);
		}

        /// <summary>
        /// Builds a printable $lb (list-build) string out of a buffer containing valid list format.
        /// </summary>
        /// <param name="buffer"> Buffer containing the list.</param>
        /// <param name="length">Length of the sub-buffer that contains the list.</param>
        /// <returns>The printable string in $lb format</returns>
        /// <exclude/>
        static internal String ToString(byte[] buffer, int length, System.Text.Encoding serverLocale)
        {
            string s = "$lb(";
            // An empty buffer prints as $lb().
            if (length == 0)
            {
                s += ")";
                return s;
            }

            // Exceptions from malformed data are swallowed, so whatever text was built so far is
            // still closed with ) and returned.
            try
            {
                int iOffset = 0;
                bool startItem = true;
                while (length > iOffset)
                {
                    if (!startItem)
                    {
                        startItem = false;
                        s += ",";
                    }
					iOffset = ToStringHelper (ref s, buffer, length, iOffset, serverLocale);
                    if (-1 == iOffset)
                        break;
                }
            }
            catch (Exception)
            {
            }
            s += ")";
            return s;
        }

        /// <exclude/>
       static internal int ToStringHelper(ref String sb, byte[] buffer, int length, int iOffset, System.Text.Encoding serverLocale)
        {
            ListItem it = new ListItem(buffer);
            bool startItem = true;
            String s;
            if (iOffset >= length)
                return -1;
            while (iOffset < length)
            {
                // Output is capped: past 2000 characters, "..." is appended and the walk reports
                // the end of the buffer.
                if (sb.Length > 2000)
                {
                    sb = sb + "...";
                    iOffset = length;
					return iOffset;
                }
                // iOffset becomes the next item's start. A value past length means a header
                // claimed more data than remains.
                iOffset = GetListElement(iOffset, it);
                // this should only be reachable if a length is bogus, but is needed for .net which has no guarantee of memory bounds
                if (iOffset > length)
                {
					return -1;
                }
                if (startItem)
                {
                    startItem = false;
                }
                else
                {
                    sb += ",";
                }
                if (it.isNull)
                {
                    // Lone-1 items print as null; zero-length ASCII and placeholder items print as
                    // empty.
                    if (ITEM_UNDEF == it.type)
                    {
                        sb += "null";
                    }
                    else
                    {
                        sb += "empty";
                    }
                    iOffset = it.nextOffset;
                }
                else
                {
                    switch (it.type)
                    {
                        case ITEM_ASCII:
                        case ITEM_OREF_ASCII:
						case ITEM_OREF_ASCII_58:
							try
							{
								// When the byte after the item is the undefined marker, the data
								// are printed as text. Otherwise they may hold a nested list, so
								// the helper recurses over just the data bytes. For the last item
								// this read can fail, and the catch prints the text instead.
								if (1 == it.buffer[it.nextOffset])
								{
									sb += GetString(it, serverLocale);
									iOffset = it.nextOffset;
									break;
								}
								s = "$lb(";
								// On success the recursion returns the end of the data, which
								// equals it.nextOffset, so the outer walk resumes at the next
								// item. A result of -1 means the bytes are not a list, and they
								// are printed as text.
								iOffset = ToStringHelper (ref s, it.buffer, it.dataOffset + it.dataLength, it.dataOffset, serverLocale);
								if (-1 == iOffset)
								{
									sb += GetString(it, serverLocale);
									iOffset = it.nextOffset;
								}
								else
								{
									sb += s;
									sb += ")";
								}
							}
							catch (Exception)
							{
								sb += GetString(it, serverLocale);
								iOffset = it.nextOffset;
							}
							break;
                        case ITEM_UNICODE:
                        case ITEM_OREF_UNICODE:
                        case ITEM_OREF_UNICODE_58:
                            sb += GetString(it, serverLocale);
                            iOffset = it.nextOffset;
                            break;

                        case ITEM_POSINT:
                        case ITEM_NEGINT:
                            sb += GetLong(it).ToString();
                            iOffset = it.nextOffset;
                            break;

                        case ITEM_POSNUM:
                        case ITEM_NEGNUM:
                            // Scaled numbers are printed through GetFloat, so they show single
                            // precision.
                            sb += GetFloat(it).ToString();
                            iOffset = it.nextOffset;
                            break;

                        case ITEM_DOUBLE:
                        case ITEM_COMPACT_DOUBLE:
                            sb += GetDouble(it).ToString();
                            iOffset = it.nextOffset;
                            break;

                        default:
                            throw new IRISException(new IRISError ("Incorrect list format, unknown type: " + it.type.ToString(), "S1003"));

                    }

                }
            }
			return iOffset;
        } // ToStringHelper
        #endregion

        #region Dump
		public static void Dump(byte[] buffer, int iOffset, int iLength)
		{
			if (iLength <= 0)
				iLength = 2800;
			int iBuffLength = buffer.Length - iOffset;
			if (iLength > iBuffLength)
				iLength = iBuffLength;
			int x = 14;
			for (int j = iOffset; j < iLength; j += x)
			{
				String s = j.ToString("X2");
                int l = s.Length;
                do
                {
                    s = "0" + s;
                }while (++l < 4);
			
				int i;
				for (i = 0; i < x && j + i < iLength; i++)
				{
					s = buffer[j + i].ToString("X2").ToUpper();
					l = s.Length;
                    if (1 == l)
                        s = "0" + s;
                    if (l > 2)
                        s = s.Substring (l - 2, l);
					s += " ";
				}

				for (i = 0; i < x && j + i < iLength; i++)
				{
					byte b = buffer[j + i];
				}
			}
		}
        #endregion

        #region IRISOREF support

        /// <summary>
        /// Set the datatype of a list item to Oref type with pass by reference intent.
        /// </summary>
        /// <param name="buffer">a DBList buffer</param>
        /// <param name="offset">an offset into the buffer pointing to a list item header</param>
        /// <exclude/>
        public static void SetTypeAsPassByReference(byte[] buffer, int offset)
        {
            // Adds 0x20 to the type byte, the shift GetListElement later removes while setting
            // byRef. The type byte is at offset + 1 after a one-byte header and at offset + 3
            // after a two-byte length.
            switch (buffer[offset])
            {
                case 0:
                    offset += 3;
                    buffer[offset] = (byte)(buffer[offset] + 0x20);
                    return;

                case 1:
                    // (end of list, no Oref)
                    return;

                default:
                    offset += 1;
                    buffer[offset] = (byte)(buffer[offset] + 0x20);
                    return;
            }
        }

        /// <summary>
        /// Set the datatype of a list item to the legacy Oref type and remove any pass by reference intent.
        /// </summary>
        /// <param name="buffer">a DBList buffer</param>
        /// <param name="offset">an offset into the buffer pointing to a list item header</param>
        /// <exclude/>
        public static void SetTypeAsLegacyOref(byte[] buffer, int offset)
        {
            switch (buffer[offset])
            {
                case 0:
                    offset += 3;
                    // Only the two current object-reference codes change, to their legacy
                    // equivalents; any other type byte is left as it is.
                    if (buffer[offset] == ITEM_OREF_ASCII)
                        buffer[offset] = ITEM_OREF_ASCII_58;
                    if (buffer[offset] == ITEM_OREF_UNICODE)
                        buffer[offset] = ITEM_OREF_UNICODE_58;
                    return;

                case 1:
                    // (end of list, no Oref)
                    return;

                default:
                    offset += 1;
                    if (buffer[offset] == ITEM_OREF_ASCII)
                        buffer[offset] = ITEM_OREF_ASCII_58;
                    if (buffer[offset] == ITEM_OREF_UNICODE)
                        buffer[offset] = ITEM_OREF_UNICODE_58;
                    return;
            }
        }


        /// <summary>
        /// Return an arbitrary identifier signifying type compatiblity of two list items. Intended to be used for these comparisons only (ie. equals, what is "Collation Family" in IRIS)
        /// </summary>
        /// <param name="it">a decoded list item</param>
        /// <exclude/>
        public static string GetListTypeFamily(ListItem it)
        {
            if (it.isNull)
                return null;
            // Groups types whose values compare alike: both integer signs together, scaled numbers
            // with doubles, 8-bit with two-byte text, and all four object-reference codes.
            // ITEM_XUNICODE has no family and throws like an unknown code.
            switch (it.type)
            {
                case ITEM_POSINT:
                case ITEM_NEGINT:
                    return ("%long");
                case ITEM_POSNUM:
                case ITEM_NEGNUM:
                case ITEM_DOUBLE:
                case ITEM_COMPACT_DOUBLE:
                    return ("%double");
                case ITEM_ASCII:
                case ITEM_UNICODE:
                    return ("%string");
                case ITEM_OREF_ASCII:
                case ITEM_OREF_UNICODE:
                case ITEM_OREF_ASCII_58:
                case ITEM_OREF_UNICODE_58:
                    return ("%oref");

                case ITEM_XUNICODE:
                default:                    
                    throw new IRISException("Incorrect list format, unknown type: " + it.type.ToString());
            }
        }
        #endregion
	}
}
