/*
 * Parses the metadata a server sends for a query into a GenQueryDef. Meta_info_parser walks the
 * list reply partly by raw bytes, peeking at an element's first two bytes and stepping the
 * reader's cursor back, and partly through IRISListReader element reads. GenQueryDef's constructor
 * picks one of two layouts by the connection's BindSrvVersion: a counted positional form, or a
 * keyword form whose entries are a keyword element and its value, with nested collections skipped
 * and an end token closing the list.
 */
using System;
using System.Collections.Generic;
using InterSystems.Data.IRISTypes;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
  class Meta_info_parser
  {
    /// <summary>
    /// getKeyword returns this when the next bytes open a nested collection instead of a keyword;
    /// it is distinct from the positive keywords the parsers switch on.
    /// </summary>
    internal const int k_start_coln = -1;

    // Keyword that opens the class list of a metadata reply.
    internal const int IRIS_LIST = 1;

    const int coln_end_token = 1;


    // The list is read byte by byte here, as the message stream was: the cursor of the reader
    // moves forward and back over the raw bytes.
    static int ReadByte(IRISListReader reader)
    {
      // Reads the raw byte at the cursor and advances it with no element decoding, so callers can
      // peek and then restore with PutByteBack.
      return reader.m_item.buffer[reader.m_item.nextOffset++];
    }


    static void PutByteBack(IRISListReader reader)
    {
      reader.m_item.nextOffset--;
    }


    static void IgnoreBytes(IRISListReader reader, int numBytes)
    {
      reader.m_item.nextOffset += numBytes;
    }


    static bool IsStartColnToken(int ch1, int ch2)
    {
      return ch1 == 2 && ch2 == 1;
    }


    /// <summary>
    /// Consumes the end token when present; otherwise the byte is put back, leaving the cursor
    /// where the next keyword read expects it.
    /// </summary>
    public static bool ColnAtEnd(IRISListReader reader)
    {
      if (ReadByte(reader) != coln_end_token)
      {
        PutByteBack(reader);
        return false;
      }
      return true;
    }


    /// <summary>
    /// Peeks two bytes: a collection start is consumed and reported as k_start_coln, otherwise both
    /// bytes are restored and the keyword is read as a non-null integer element.
    /// </summary>
    public static int getKeyword(IRISListReader reader)
    {
      int ch1 = ReadByte(reader);
      int ch2 = ReadByte(reader);
      if (IsStartColnToken(ch1, ch2))
        return k_start_coln;
      PutByteBack(reader);
      PutByteBack(reader);
      int res;
      reader.GetNextNotNull(out res);
      return res;
    }


    /// <summary>
    /// Skips to the end of the current collection. With consume_coln_key true the element after the
    /// start token is skipped first; getKeyword has already consumed the start token itself.
    /// </summary>
    public static void skip_rest_coln(IRISListReader reader, bool consume_coln_key)
    {
      if (consume_coln_key)
        reader.SkipNext();
      // Depth starts at 1 for the collection being skipped; each nested start adds one and each
      // end token removes one, so the loop stops at the matching end.
      int num_tokens_to_skip = 1;
      while (num_tokens_to_skip > 0)
      {
        int ch1 = ReadByte(reader);
        if (ch1 == coln_end_token)
          --num_tokens_to_skip;
        else
        {
          int ch2 = ReadByte(reader);
          if (IsStartColnToken(ch1, ch2))
          {
            ++num_tokens_to_skip;
            reader.SkipNext();
            continue;
          }
          // A nonzero first byte is taken as the element's full length including the two bytes
          // already read, so ch1 - 2 more end it; a first byte of 7 skips 5. On a zero first byte
          // both bytes are put back and SkipNext consumes the element.
          if (ch1 != 0)
            IgnoreBytes(reader, ch1 - 2);
          else
          {
            PutByteBack(reader);
            PutByteBack(reader);
            reader.SkipNext();
          }
          // An ordinary entry is a keyword element followed by its value, so one more element is
          // skipped for the value.
          reader.SkipNext();
        }
      }   // while
    } // skip_rest_coln()


    public static string GetStringValue(IRISListReader reader)
    {
      int ch1 = ReadByte(reader);
      int ch2 = ReadByte(reader);
      // A nonzero first byte with a type byte of 4 or 5 (POSINT or NEGINT in SysListType) marks an
      // integer code for one of the names below rather than a string.
      bool is_hash = ch1 != 0 && (ch2 == 4 || ch2 == 5);
      PutByteBack(reader);
      PutByteBack(reader);
      if (!is_hash)
      {
        string res;
        reader.GetNext(out res);
        return res;
      }

      int hash_value;
      reader.GetNextNotNull(out hash_value);
      switch (hash_value)
      {
        case 11:
          return "%Library.DataType";
        case 12:
          return "%Library.Binary";
        case 13:
          return "%Library.Boolean";
        case 14:
          return "%Library.CacheString";
        case 15:
          return "%Library.Currency";
        case 16:
          return "%Library.Date";
        case 17:
          return "%Library.Double";
        case 18:
          return "%Library.Float";
        case 19:
          return "%Library.Integer";
        case 20:
          return "%Library.Name";
        case 21:
          return "%Library.Numeric";
        case 22:
          return "%Library.String";
        case 23:
          return "%Library.StringTimeStamp";
        case 24:
          return "%Library.Time";
        case 25:
          return "%Library.TimeStamp";
        case 31:
          return "%Library.Status";
        case 32:
          return "%Library.ObjectHandle";
        case 33:
          return "%Library.ObjectIdentity";
        case 41:
          return "%Library.SwizzleObject";
        case 42:
          return "%Library.RegisteredObject";
        case 43:
          return "%Library.SerialState";
        case 44:
          return "%Library.SerialObject";
        case 45:
          return "%Library.Persistent";
        case 51:
          return "%Library.FileBinaryStream";
        case 52:
          return "%Library.FileCharacterStream";
        case 53:
          return "%Library.GlobalBinaryStream";
        case 54:
          return "%Library.GlobalCharacterStream";
        case 61:
          return "%Collection.ArrayOfDT";
        case 62:
          return "%Collection.ArrayOfObj";
        case 63:
          return "%Collection.ArrayOfObjCN";
        case 64:
          return "%Collection.ArrayOfStream";
        case 65:
          return "%Collection.ListOfDT";
        case 66:
          return "%Collection.ListOfObj";
        case 67:
          return "%Collection.ListOfObjCN";
        case 68:
          return "%Collection.ListOfStream";
        case 71:
          return "%DeleteExtent";
        case 72:
          return "%Delete";
        case 73:
          return "%DeleteId";
        case 74:
          return "%Exists";
        case 75:
          return "%ExistsId";
        case 76:
          return "%KillExtent";
        case 77:
          return "%New";
        case 78:
          return "%Open";
        case 79:
          return "%OpenId";
      }

      throw new IRISInternalException("unknown hash value in meta information");
    }
  }


  public class GenQueryDef
  {
    public readonly string       QueryName;
    public readonly string       QueryClientName;
    public readonly string       StoredProcedureName;
    public readonly int          ParamCount;
    public readonly List<int>    DefaultParams;

    public readonly bool         ExistsSuper;

    public readonly string       Description;
    public readonly bool         IsSystem;

    public readonly long         CheckSum;


    internal GenQueryDef(BindingsConnection conn, IRISListReader reader)
    {
      // Older servers send a positional list headed by the count of values that follow.
      if (conn.BindSrvVersion < BindingsConnection.metaInfoBranch4)
      {
        int num_vals_left;
        reader.GetNextNotNull(out num_vals_left);
        reader.GetNextNotNull(out QueryName);
        reader.GetNextNotNull(out StoredProcedureName);
        reader.GetNextNotNull(out ParamCount);
        reader.SkipNext();
        // Four values after the count are read or skipped above; a count of 6 leaves 2 more to
        // skip.
        int last_num_vals_left = num_vals_left - 4;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
        Description = "Projection of query " + QueryName;
      }
      else
      {
        // The first element is skipped unread; the query name may arrive as a string or an integer
        // name code.
        reader.SkipNext();
        QueryName = Meta_info_parser.GetStringValue(reader);
        // Entries are read until the end token; a keyword that opens a nested collection has that
        // collection skipped whole.
        while (!Meta_info_parser.ColnAtEnd(reader))
        {
          int keyword = Meta_info_parser.getKeyword(reader);
          switch (keyword)
          {
            case Meta_info_parser.k_start_coln:
              Meta_info_parser.skip_rest_coln(reader, true);
              break;
            case 61:
              reader.GetNextNotNull(out ParamCount);
              break;
            case 62:
              StoredProcedureName = Meta_info_parser.GetStringValue(reader);
              break;
            case 64:
              QueryClientName = Meta_info_parser.GetStringValue(reader);
              break;
            case 65:
              reader.GetNextNotNull(out ExistsSuper);
              break;
            case 99:
              reader.GetNextNotNull(out CheckSum);
              break;
            case 125:
              reader.GetNext(out Description);
              break;
            case 129:
              reader.GetNextNotNull(out IsSystem);
              break;
            // An unknown keyword has its value skipped, so parsing continues past it.
            default:
              reader.SkipNext();
              break;
          }
        }
        // Keyword 125 may be absent or null; then the description is built from the query name, as
        // in the positional form.
        if (Description == null)
          Description = "Projection of query " + QueryName;
      }
    }   // ctor()
  }   // class GenQueryDef
}
