// Stand-in for the database server, not the project's code.
// The message frame and the list encoding, as the client library frames and parses them
// (its MsgHeader, InStream/OutStream and List/DBList): a 14-byte header, then a body of list items.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace StandInServer
{
    /// <summary>One message as it travels: the 14-byte header and its body.</summary>
    internal sealed class Message
    {
        internal const int HeaderSize = 14;

        internal int Count;            // header bytes 4..7
        internal int StatementId;      // header bytes 8..11, top bit masked off
        internal bool More;            // the top bit of bytes 8..11
        internal byte Type0, Type1;    // bytes 12 and 13: the request's type, or the reply's error code
        internal byte[] Body = new byte[0];

        internal string Type { get { return new string(new[] { (char)Type0, (char)Type1 }); } }

        /// <summary>Reads one message; null when the peer closed before a header.</summary>
        internal static Message Read(Stream s)
        {
            byte[] h = new byte[HeaderSize];
            if (!ReadFully(s, h, 0, HeaderSize, true))
                return null;
            Message m = new Message();
            int length = BitConverter.ToInt32(h, 0);
            m.Count = BitConverter.ToInt32(h, 4);
            int sid = BitConverter.ToInt32(h, 8);
            m.StatementId = sid & 0x7FFFFFFF;
            m.More = (sid & unchecked((int)0x80000000)) != 0;
            m.Type0 = h[12];
            m.Type1 = h[13];
            if (length < 0)
                throw new IOException("bad message length " + length);
            m.Body = new byte[length];
            ReadFully(s, m.Body, 0, length, false);
            return m;
        }

        internal static bool ReadFully(Stream s, byte[] buf, int off, int len, bool eofOk)
        {
            int got = 0;
            while (got < len)
            {
                int n = s.Read(buf, off + got, len - got);
                if (n <= 0)
                {
                    if (eofOk && got == 0)
                        return false;
                    throw new EndOfStreamException();
                }
                got += n;
            }
            return true;
        }

        /// <summary>Writes a header (with the error code in bytes 12-13) and a body.</summary>
        internal static void Write(Stream s, int count, int statementId, int error, byte[] body, int bodyLength, bool more = false)
        {
            byte[] frame = new byte[HeaderSize + bodyLength];
            WriteInt(frame, 0, bodyLength);
            WriteInt(frame, 4, count);
            WriteInt(frame, 8, (statementId & 0x7FFFFFFF) | (more ? unchecked((int)0x80000000) : 0));
            frame[12] = (byte)(error & 0xFF);
            frame[13] = (byte)((error >> 8) & 0xFF);
            Buffer.BlockCopy(body, 0, frame, HeaderSize, bodyLength);
            s.Write(frame, 0, frame.Length);
        }

        internal static void WriteInt(byte[] b, int off, int v)
        {
            b[off] = (byte)v;
            b[off + 1] = (byte)(v >> 8);
            b[off + 2] = (byte)(v >> 16);
            b[off + 3] = (byte)(v >> 24);
        }
    }

    /// <summary>The item types of the list encoding (the client's DBList.ITEM_* values).</summary>
    internal static class ItemType
    {
        internal const byte Placeholder = 0, Ascii = 1, Unicode = 2, PosInt = 4, NegInt = 5,
            PosNum = 6, NegNum = 7, Double = 8, CompactDouble = 9, OrefAscii = 25, OrefUnicode = 26;
    }

    /// <summary>One decoded list item.</summary>
    internal struct Item
    {
        internal byte Type;            // 255 for the undefined item (a lone byte 1)
        internal bool IsNull;
        internal bool ByRef;
        internal byte[] Buffer;
        internal int Offset, Length;   // the data bytes, after the header

        internal bool IsUndefined { get { return Type == 255; } }

        internal byte[] Bytes()
        {
            if (IsNull) return null;
            byte[] r = new byte[Length];
            System.Buffer.BlockCopy(Buffer, Offset, r, 0, Length);
            return r;
        }

        /// <summary>The item as a value: null, string, long, double or decimal.</summary>
        internal object Value()
        {
            if (IsNull) return null;
            switch (Type)
            {
                case ItemType.Ascii:
                case ItemType.OrefAscii:
                    if (Length == 1 && Buffer[Offset] == 0) return "";
                    return Latin1(Buffer, Offset, Length);
                case ItemType.Unicode:
                case ItemType.OrefUnicode:
                    return Encoding.Unicode.GetString(Buffer, Offset, Length);
                case ItemType.PosInt:
                    return ReadPos(Buffer, Offset, Length);
                case ItemType.NegInt:
                    return ReadNeg(Buffer, Offset, Length);
                case ItemType.PosNum:
                case ItemType.NegNum:
                    {
                        int exp = (sbyte)Buffer[Offset];
                        long mant = Type == ItemType.PosNum ? ReadPos(Buffer, Offset + 1, Length - 1) : ReadNeg(Buffer, Offset + 1, Length - 1);
                        decimal d = mant;
                        if (exp < 0)
                        {
                            ulong a = mant < 0 ? (ulong)(-mant) : (ulong)mant;
                            d = new decimal((int)(uint)a, (int)(uint)(a >> 32), 0, mant < 0, (byte)Math.Min(28, -exp));
                        }
                        else
                            for (int i = 0; i < exp; i++) d *= 10;
                        return d;
                    }
                case ItemType.Double:
                    if (Length == 8) return BitConverter.ToDouble(Buffer, Offset);
                    {
                        // a float with its low-order zero bytes left out
                        byte[] f = new byte[4];
                        System.Buffer.BlockCopy(Buffer, Offset, f, 4 - Length, Length);
                        return (double)BitConverter.ToSingle(f, 0);
                    }
                case ItemType.CompactDouble:
                    {
                        byte[] d = new byte[8];
                        System.Buffer.BlockCopy(Buffer, Offset, d, 8 - Length, Length);
                        return BitConverter.ToDouble(d, 0);
                    }
                default:
                    return Latin1(Buffer, Offset, Length);
            }
        }

        internal static long ReadPos(byte[] b, int off, int len)
        {
            long v = 0;
            for (int i = len - 1; i >= 0; i--) v = (v << 8) | b[off + i];
            return v;
        }

        internal static long ReadNeg(byte[] b, int off, int len)
        {
            long v = -1;
            for (int i = len - 1; i >= 0; i--) v = (v << 8) | b[off + i];
            return v;
        }

        internal static string Latin1(byte[] b, int off, int len)
        {
            char[] c = new char[len];
            for (int i = 0; i < len; i++) c[i] = (char)b[off + i];
            return new string(c);
        }
    }

    /// <summary>Reads list items one after the other from a body.</summary>
    internal sealed class ListReader
    {
        private readonly byte[] buf;
        private int pos;
        private readonly int end;

        internal ListReader(byte[] buffer) : this(buffer, 0, buffer.Length) { }

        internal ListReader(byte[] buffer, int offset, int length)
        {
            buf = buffer;
            pos = offset;
            end = offset + length;
        }

        internal bool AtEnd { get { return pos >= end; } }
        internal int Position { get { return pos; } set { pos = value; } }
        internal byte[] Buffer { get { return buf; } }
        internal int End { get { return end; } }

        internal Item Next()
        {
            if (pos >= end)
                throw new InvalidDataException("read past the end of the message");
            Item it = new Item { Buffer = buf };
            int b = buf[pos];
            if (b == 1)
            {
                it.Type = 255;
                it.IsNull = true;
                it.Offset = pos + 1;
                pos++;
                return it;
            }
            int len;
            if (b == 0)
            {
                len = buf[pos + 1] | (buf[pos + 2] << 8);
                pos += 3;
                if (len == 0)
                {
                    len = BitConverter.ToInt32(buf, pos);
                    pos += 4;
                }
                len--;                      // the stored length counts the type byte
                it.Type = buf[pos++];
            }
            else
            {
                len = b - 2;
                it.Type = buf[pos + 1];
                pos += 2;
            }
            if (it.Type >= 0x20 && it.Type < 0x40)
            {
                it.Type -= 0x20;
                it.ByRef = true;
            }
            it.Offset = pos;
            it.Length = len;
            it.IsNull = it.Type == ItemType.Placeholder || (len == 0 && it.Type == ItemType.Ascii);
            pos += len;
            return it;
        }

        internal object NextValue() { return Next().Value(); }

        internal string NextString()
        {
            object v = NextValue();
            return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal int NextInt()
        {
            object v = NextValue();
            if (v == null) return 0;
            if (v is string) { int r; int.TryParse((string)v, NumberStyles.Any, CultureInfo.InvariantCulture, out r); return r; }
            return Convert.ToInt32(v, CultureInfo.InvariantCulture);
        }

        internal byte[] NextBytes() { return Next().Bytes(); }

        /// <summary>Raw little-endian 2-byte int outside the list encoding.</summary>
        internal int Raw2()
        {
            int v = buf[pos] | (buf[pos + 1] << 8);
            pos += 2;
            return v;
        }

        internal int Raw4()
        {
            int v = BitConverter.ToInt32(buf, pos);
            pos += 4;
            return v;
        }

        /// <summary>Items of a nested list held in one item's bytes.</summary>
        internal static List<Item> Items(byte[] b)
        {
            List<Item> r = new List<Item>();
            if (b == null) return r;
            ListReader lr = new ListReader(b);
            while (!lr.AtEnd) r.Add(lr.Next());
            return r;
        }
    }

    /// <summary>Builds a body of list items, encoded as the client's decoders expect.</summary>
    internal sealed class ListWriter
    {
        private byte[] buf = new byte[256];
        private int len;

        internal int Length { get { return len; } }
        internal byte[] Buffer { get { return buf; } }

        internal byte[] ToArray()
        {
            byte[] r = new byte[len];
            System.Buffer.BlockCopy(buf, 0, r, 0, len);
            return r;
        }

        private void Ensure(int more)
        {
            if (len + more <= buf.Length) return;
            int n = buf.Length * 2;
            while (n < len + more) n *= 2;
            Array.Resize(ref buf, n);
        }

        internal ListWriter Raw(byte[] b) { return Raw(b, 0, b.Length); }

        internal ListWriter Raw(byte[] b, int off, int count)
        {
            Ensure(count);
            System.Buffer.BlockCopy(b, off, buf, len, count);
            len += count;
            return this;
        }

        internal ListWriter Raw2(int v)
        {
            Ensure(2);
            buf[len++] = (byte)v;
            buf[len++] = (byte)(v >> 8);
            return this;
        }

        /// <summary>Header of an item with dataLength data bytes; the length counts the type byte.</summary>
        private void Head(int dataLength, byte type)
        {
            int l = dataLength + 1;
            Ensure(dataLength + 8);
            if (l < 255)
            {
                buf[len++] = (byte)(l + 1);
                buf[len++] = type;
            }
            else if (l <= 65535)
            {
                buf[len++] = 0;
                buf[len++] = (byte)l;
                buf[len++] = (byte)(l >> 8);
                buf[len++] = type;
            }
            else
            {
                buf[len++] = 0; buf[len++] = 0; buf[len++] = 0;
                Message.WriteInt(buf, len, l);
                len += 4;
                buf[len++] = type;
            }
        }

        internal ListWriter Null()
        {
            Ensure(2);
            buf[len++] = 2;
            buf[len++] = ItemType.Ascii;
            return this;
        }

        internal ListWriter Undefined()
        {
            Ensure(1);
            buf[len++] = 1;
            return this;
        }

        internal ListWriter Set(string s)
        {
            if (s == null) return Null();
            if (s.Length == 0) return EmptyString();
            bool narrow = true;
            foreach (char c in s) if (c > 255) { narrow = false; break; }
            if (narrow)
            {
                Head(s.Length, ItemType.Ascii);
                foreach (char c in s) buf[len++] = (byte)c;
            }
            else
            {
                byte[] u = Encoding.Unicode.GetBytes(s);
                Head(u.Length, ItemType.Unicode);
                System.Buffer.BlockCopy(u, 0, buf, len, u.Length);
                len += u.Length;
            }
            return this;
        }

        internal ListWriter EmptyString()
        {
            Ensure(3);
            buf[len++] = 3;
            buf[len++] = ItemType.Ascii;
            buf[len++] = 0;
            return this;
        }

        internal ListWriter Set(byte[] b)
        {
            if (b == null) return Null();
            if (b.Length == 0) return EmptyString();
            Head(b.Length, ItemType.Ascii);
            System.Buffer.BlockCopy(b, 0, buf, len, b.Length);
            len += b.Length;
            return this;
        }

        internal ListWriter Set(int v) { return Set((long)v); }

        internal ListWriter Set(long v)
        {
            if (v >= 0)
            {
                int n = 0;
                for (ulong x = (ulong)v; x != 0; x >>= 8) n++;
                Head(n, ItemType.PosInt);
                for (int i = 0; i < n; i++) buf[len++] = (byte)(v >> (8 * i));
            }
            else
            {
                int n = 0;
                for (long x = v; x != -1; x >>= 8) n++;
                Head(n, ItemType.NegInt);
                for (int i = 0; i < n; i++) buf[len++] = (byte)(v >> (8 * i));
            }
            return this;
        }

        internal ListWriter Set(bool b) { return Set(b ? 1L : 0L); }

        internal ListWriter Set(double d)
        {
            Head(8, ItemType.Double);
            byte[] b = BitConverter.GetBytes(d);
            System.Buffer.BlockCopy(b, 0, buf, len, 8);
            len += 8;
            return this;
        }

        /// <summary>A nested list, carried as one item holding the inner list's bytes.</summary>
        internal ListWriter Set(ListWriter inner)
        {
            if (inner == null) return Null();
            byte[] b = inner.ToArray();
            Head(b.Length, ItemType.Ascii);
            System.Buffer.BlockCopy(b, 0, buf, len, b.Length);
            len += b.Length;
            return this;
        }

        /// <summary>Any value the SQL side produces.</summary>
        internal ListWriter SetValue(object v)
        {
            if (v == null || v is DBNull) return Null();
            if (v is string) return Set((string)v);
            if (v is long) return Set((long)v);
            if (v is int) return Set((int)v);
            if (v is short) return Set((long)(short)v);
            if (v is bool) return Set((bool)v);
            if (v is double) return Set((double)v);
            if (v is float) return Set((double)(float)v);
            if (v is decimal) return Set(((decimal)v).ToString(CultureInfo.InvariantCulture));
            if (v is byte[]) return Set((byte[])v);
            if (v is DateTime) return Set(((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            if (v is ListWriter) return Set((ListWriter)v);
            return Set(Convert.ToString(v, CultureInfo.InvariantCulture));
        }
    }
}
