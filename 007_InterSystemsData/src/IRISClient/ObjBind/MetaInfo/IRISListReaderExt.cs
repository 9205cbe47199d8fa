/*
 * Typed element reads over an IRISListReader for the metadata parsers; each overload reads one
 * list element into its out parameter. The GetNext forms accept a null element, the GetNextNotNull
 * forms throw MsgIOException on one, and SkipNext moves past an element without reading it.
 */
using InterSystems.Data.IRISClient.List;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
  /// <summary>
  /// The element reads the metadata parsers make on a list reply, named as MsgReader names them:
  /// GetNext gives null (or isNull) for a null element, GetNextNotNull throws on one.
  /// </summary>
  internal static class IRISListReaderExt
  {
    internal static void GetNext(this IRISListReader reader, out string val)
    {
      val = reader.GetString();
    }

    internal static void GetNext(this IRISListReader reader, out byte[] val)
    {
      val = reader.GetByteArray();
    }

    internal static void GetNext(this IRISListReader reader, out long val, out bool isNull)
    {
      long? tmp = reader.GetNullableLong();
      isNull = tmp == null;
      // A null element yields 0 with isNull true, so callers must check isNull to tell it from a
      // real zero.
      val = isNull ? 0 : (long)tmp;
    }

    internal static void GetNextNotNull(this IRISListReader reader, out int res)
    {
      int? tmp = reader.GetNullableInt();
      if (tmp == null)
        throw new MsgIOException("unexpected null element");
      res = (int)tmp;
    }

    internal static void GetNextNotNull(this IRISListReader reader, out long res)
    {
      long? tmp = reader.GetNullableLong();
      if (tmp == null)
        throw new MsgIOException("unexpected null element");
      res = (long)tmp;
    }

    internal static void GetNextNotNull(this IRISListReader reader, out bool res)
    {
      bool? tmp = reader.GetNullableBoolean();
      if (tmp == null)
        throw new MsgIOException("unexpected null element");
      res = (bool)tmp;
    }

    internal static void GetNextNotNull(this IRISListReader reader, out string res)
    {
      // The null check comes after the read, so the element is already consumed when this throws.
      res = reader.GetString();
      if (res == null)
        throw new MsgIOException("unexpected null element");
    }

    internal static void SkipNext(this IRISListReader reader)
    {
      reader.next();
    }
  }
}
