using System.Text;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient
{
	/// <summary>
	/// Reads single list items straight out of a byte array (a stream oid, a row buffer, a
	/// message header) through DBList and ListUtil.
	/// </summary>
	internal static class IRISListUtil
	{
		internal static void copyByteArray(byte[] src, int srcOffset, byte[] dest, int destOffset, int length)
		{
			ListUtil.copyByteArray(src, srcOffset, dest, destOffset, length);
		}

		internal static byte[] copyByteArray(byte[] src)
		{
			return ListUtil.copyByteArray(src);
		}

		internal static int GetRaw4ByteInt(byte[] buffer, int offset)
		{
			return DBList.GetRaw4ByteInt(buffer, offset);
		}

		internal static void SetRaw4ByteInt(byte[] buffer, int offset, int value)
		{
			DBList.SetRaw4ByteInt(buffer, offset, value);
		}

		/// <summary>
		/// Decodes the item at offset into item (length, type, data offset) and returns the offset
		/// of the item after it.
		/// </summary>
		internal static int GetListLenTypeNextoffset(byte[] buffer, int offset, ListItem item)
		{
			item.buffer = buffer;
			item.listBufferEnd = buffer.Length;
			return DBList.GetListElement(offset, item);
		}

		internal static int GetInt(byte[] buffer, int offset, ListItem item)
		{
			GetListLenTypeNextoffset(buffer, offset, item);
			return DBList.GetInt(item);
		}

		internal static string GetString(byte[] buffer, int offset, ListItem item, Encoding locale)
		{
			GetListLenTypeNextoffset(buffer, offset, item);
			return DBList.GetString(item, locale);
		}

		internal static byte[] GetByteArray(byte[] buffer, int offset, ListItem item)
		{
			GetListLenTypeNextoffset(buffer, offset, item);
			return DBList.GetByteArray(item);
		}
	}
}
