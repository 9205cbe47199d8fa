using System;
using System.Collections.Generic;
using InterSystems.Data.CacheTypes;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheClient.ObjBind.MetaInfo
{
  class Meta_info_parser
  {
    internal const int k_start_coln = -1;

    const int coln_end_token = 1;


    static bool IsStartColnToken(int ch1, int ch2)
    {
      return ch1 == 2 && ch2 == 1;
    }


    public static bool ColnAtEnd(MsgInputStream istream, MsgReader reader)
    {
      return CacheConnection.ColnAtEnd(istream, reader);
    }


    public static int get_keyword(MsgInputStream istream, MsgReader reader)
    {
      // Peeks two bytes: the pair 2,1 opens a nested collection and is consumed here, anything
      // else is pushed back so the reader sees the keyword from its first byte.
      int ch1 = istream.ReadByte();
      int ch2 = istream.ReadByte();
      if (IsStartColnToken(ch1, ch2))
        return k_start_coln;
      istream.PutByteBack();
      istream.PutByteBack();
      int res;
      reader.GetNextNotNull(out res);
      return res;
    }


    /// <summary>
    /// Skips to the end of a collection whose start token was already read; pass consume_coln_key
    /// as false when the caller has already read the collection's keyword.
    /// </summary>
    public static void skip_rest_coln(MsgInputStream istream, MsgReader reader, bool consume_coln_key)
    {
      if (consume_coln_key)
        reader.SkipNext();
      // Counts open collections, starting at one for the collection being skipped; a nested start
      // adds one and each end byte takes one away, so the loop stops only at the matching end.
      int num_tokens_to_skip = 1;
      while (num_tokens_to_skip > 0)
      {
        int ch1 = istream.ReadByte();
        // A lone end byte closes the innermost open collection and has no second byte to read.
        if (ch1 == coln_end_token)
          --num_tokens_to_skip;
        else
        {
          int ch2 = istream.ReadByte();
          if (IsStartColnToken(ch1, ch2))
          {
            ++num_tokens_to_skip;
            // Skips the keyword that follows a nested collection start, the same way the caller
            // skips the outer one when asked to.
            reader.SkipNext();
            continue;
          }
          // A nonzero first byte is taken as the item's length including the two bytes already
          // read, so the rest of its value is skipped in place.
          if (ch1 != 0)
            istream.IgnoreBytes(ch1 - 2);
          else
          {
            // A zero first byte gives no length here, so both bytes are pushed back and the reader
            // skips the item on its own terms.
            istream.PutByteBack();
            istream.PutByteBack();
            reader.SkipNext();
          }
          // Skips the value that follows the keyword just passed.
          reader.SkipNext();
        }
      }   // while
    } // skip_rest_coln()


    public static string GetStringValue(MsgInputStream istream, MsgReader reader)
    {
      int ch1 = istream.ReadByte();
      int ch2 = istream.ReadByte();
      // A value counts as a short name code when its first byte is nonzero and its second byte is
      // 4 or 5; both bytes are put back so the reader decodes the whole value either way.
      bool is_hash = ch1 != 0 && (ch2 == 4 || ch2 == 5);
      istream.PutByteBack();
      istream.PutByteBack();
      if (!is_hash)
      {
        string res;
        reader.GetNext(out res);
        return res;
      }

      int hash_value;
      reader.GetNextNotNull(out hash_value);
      // Short name codes stand for common library class and method names; a code not listed here
      // throws rather than yielding a null name.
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

      throw new CacheInternalException("unknown hash value in meta information");
    }
  }


  /// <summary>
  /// Query description from the server; fields not sent by the server keep their default values.
  /// </summary>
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


    internal GenQueryDef(CacheConnection conn, MsgInputStream istream, MsgReader reader)
    {
      // Older servers send a count followed by fixed positional values; newer ones send a keyword
      // and value stream ending at a collection end.
      if (conn.BindSrvVersion < 3.11M)
      {
        int num_vals_left;
        reader.GetNextNotNull(out num_vals_left);
        reader.GetNextNotNull(out QueryName);
        reader.GetNextNotNull(out StoredProcedureName);
        reader.GetNextNotNull(out ParamCount);
        reader.SkipNext();
        // The count includes the four values read above, so anything a newer server adds after
        // them is skipped; e.g. a count of 6 skips 2.
        int last_num_vals_left = num_vals_left - 4;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
        Description = "Projection of query " + QueryName;
      }
      else
      {
        // Skips the leading key; the name follows as a string or a short name code.
        reader.SkipNext();
        QueryName = Meta_info_parser.GetStringValue(istream, reader);
        while (!Meta_info_parser.ColnAtEnd(istream, reader))
        {
          int keyword = Meta_info_parser.get_keyword(istream, reader);
          switch (keyword)
          {
            // Nested collections carry nothing read here and are skipped whole so the keyword
            // stream stays in step.
            case Meta_info_parser.k_start_coln:
              Meta_info_parser.skip_rest_coln(istream, reader, true);
              break;
            case 61:
              reader.GetNextNotNull(out ParamCount);
              break;
            case 62:
              StoredProcedureName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 64:
              QueryClientName = Meta_info_parser.GetStringValue(istream, reader);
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
            // Unknown keywords have their value skipped, so new server keywords are ignored
            // instead of shifting the stream.
            default:
              reader.SkipNext();
              break;
          }
        }
        // A server may leave out the description; a default built from the name is used then.
        if (Description == null)
          Description = "Projection of query " + QueryName;
      }
    }   // ctor()
  }   // class GenQueryDef


  /// <summary>
  /// Type and name details shared by properties, arguments and method return values.
  /// </summary>
  public class GenElemDef
  {
    public string             Name;
    public string             ClientName;
    public string             Type;
    public string             TypeClientName;
    public ClientTypeId       TypeId;
    public ClientObjTypeId    ObjTypeId;

    public string             ColnElemType;
    public string             ColnElemTypeClientName;
    public ClientTypeId       ColnElemTypeId;
    public ClientObjTypeId    ColnElemObjTypeId;


    internal static ClientTypeId GetTypeId(long id)
    {
      return GetTypeId((SrvTypeId) id);
    }


    /// <summary>
    /// Server type codes map onto fewer client types; e.g. both integer and long codes become tInt.
    /// Unknown codes warn on standard error and fall back to string.
    /// </summary>
    internal static ClientTypeId GetTypeId(SrvTypeId id)
    {
      switch (id)
      {
        case SrvTypeId.tVOID:
          return ClientTypeId.tVoid;
        case SrvTypeId.tBINARY:
        case SrvTypeId.tOID:
          return ClientTypeId.tBinary;
        case SrvTypeId.tDATE:
          return ClientTypeId.tDate;
        case SrvTypeId.tMVDATE:
          return ClientTypeId.tMVDate;
        case SrvTypeId.tDOUBLE:
        case SrvTypeId.tNUMERIC:
          return ClientTypeId.tDouble;
        case SrvTypeId.tHANDLE:
          return ClientTypeId.tObject;
        case SrvTypeId.tBINARYSTREAM:
          return ClientTypeId.tObject;
        case SrvTypeId.tCHARACTERSTREAM:
          return ClientTypeId.tObject;
        case SrvTypeId.tINTEGER:
        case SrvTypeId.tLONG:
          return ClientTypeId.tInt;
        case SrvTypeId.tLIST:
          return ClientTypeId.tList;
        case SrvTypeId.tLONGVARCHAR:
        case SrvTypeId.tVARCHAR:
          return ClientTypeId.tString;
        case SrvTypeId.tTIME:
          return ClientTypeId.tTime;
        case SrvTypeId.tTIMESTAMP:
          return ClientTypeId.tTimeStamp;
        case SrvTypeId.tSTATUS:
          return ClientTypeId.tStatus;
        case SrvTypeId.tCURRENCY:
          return ClientTypeId.tCurrency;
        case SrvTypeId.tDECIMAL:
          return ClientTypeId.tDecimal;
        case SrvTypeId.tBOOLEAN:
          return ClientTypeId.tBool;
      }

      System.Console.Error.Write("WARNING: unknown Cache' type (id = ");
      System.Console.Error.Write(id.ToString());
      System.Console.Error.WriteLine("); replacing the type by string");

      return ClientTypeId.tString;
    }


    internal static ClientObjTypeId GetColnObjTypeId(meta_coln_type_id coln_type_id, SrvTypeId elem_type_id)
    {
      // Zero is tested along with the unknown value because the collection id may arrive unset.
      if (coln_type_id == 0 || coln_type_id == meta_coln_type_id.e_coln_type_unknown)
        return ClientObjTypeId.tUnknown;
      if (coln_type_id == meta_coln_type_id.e_coln_type_array)
        return elem_type_id != SrvTypeId.tHANDLE ? ClientObjTypeId.tArrayOfDT : ClientObjTypeId.tArrayOfObj;
      else if (coln_type_id == meta_coln_type_id.e_coln_type_list)
        return elem_type_id != SrvTypeId.tHANDLE ? ClientObjTypeId.tListOfDT : ClientObjTypeId.tListOfObj;
      else if (coln_type_id == meta_coln_type_id.e_coln_type_relationship)
        return ClientObjTypeId.tRelationship;
      else
        throw new CacheInternalException("unknown coln_type_id");
    }


    /// <summary>
    /// Fills type info from server codes. Only a zero TypeId from the first lookup goes on to the
    /// stream and collection checks.
    /// </summary>
    internal void InitTypeInfo(SrvTypeId m_client_type, meta_coln_type_id m_coln, SrvTypeId m_coln_elem_client_type)
    {
      TypeId = GetTypeId(m_client_type);
      if (TypeId != 0)
        return;

      if (m_client_type == SrvTypeId.tBINARYSTREAM)
      {
        TypeId = ClientTypeId.tObject;
        ObjTypeId = ClientObjTypeId.tBinStream;
        return;
      }
      else if (m_client_type == SrvTypeId.tCHARACTERSTREAM)
      {
        TypeId = ClientTypeId.tObject;
        ObjTypeId = ClientObjTypeId.tCharStream;
        return;
      }

      // Element types are set only when the code names a collection.
      ObjTypeId = GetColnObjTypeId(m_coln, m_coln_elem_client_type);
      if (ObjTypeId != 0)
      {
        ColnElemTypeId = GetTypeId(m_coln_elem_client_type);
        ColnElemObjTypeId = ClientObjTypeId.tUnknown;
      }
    }


    internal GenElemDef()
    {
    }


    /// <summary>
    /// Old protocol element layout: a count, then seven positional values; the count covers those
    /// seven and extras are skipped.
    /// </summary>
    internal GenElemDef(MsgReader reader)
    {
      int num_vals_left;
      reader.GetNextNotNull(out num_vals_left);
      reader.GetNext(out Name);
      reader.GetNext(out Type);

      long type_id;
      bool is_null;
      reader.GetNext(out type_id, out is_null);
      if (!is_null)
        TypeId = GetTypeId(type_id);
      else
        TypeId = ClientTypeId.tVoid;

      reader.GetNext(out type_id, out is_null);
      if (!is_null)
        ObjTypeId = (ClientObjTypeId) type_id;
      else
        ObjTypeId = ClientObjTypeId.tUnknown;

      reader.GetNext(out ColnElemType);

      reader.GetNext(out type_id, out is_null);
      // A missing collection element type defaults to string, not void as the main type does.
      if (!is_null)
        ColnElemTypeId = GetTypeId(type_id);
      else
        ColnElemTypeId = ClientTypeId.tString;

      reader.GetNext(out type_id, out is_null);
      if (!is_null)
        ColnElemObjTypeId = (ClientObjTypeId) type_id;
      else
        ColnElemObjTypeId = ClientObjTypeId.tUnknown;

      int last_num_vals_left = num_vals_left - 7;
      for (int i = 0; i < last_num_vals_left; ++i)
        reader.SkipNext();
    }   // ctor()
  }   // class GenElemDef


  public class GenPropDef
  {
    /// <summary>
    /// Position info for a property; the new protocol stores the node number in both ii and
    /// modFlag.
    /// </summary>
    public struct ZObjValInfo
    {
      public int   ii;
      public int   jj;
      public int   modFlag;


      internal ZObjValInfo(MsgReader reader)
      {
        reader.GetNextNotNull(out ii);
        reader.GetNextNotNull(out jj);
        reader.GetNextNotNull(out modFlag);
      }


      internal void Init(int iiVal, int jjVal, int modFlagVal)
      {
        ii      = iiVal;
        jj      = jjVal;
        modFlag = modFlagVal;
      }
    }
    public readonly GenElemDef      Prop;
    public readonly ZObjValInfo     CacheInfo;
    public readonly bool            IsNonCacheableSet;
    public readonly bool            IsNonCacheableGet;
    public readonly bool            GenSet;
    public readonly bool            GenGet;

    public readonly string          Description;
    public readonly bool            IsSystem;

    public readonly long            CheckSum;


    internal GenPropDef(CacheConnection conn, MsgInputStream istream, MsgReader reader)
    {
      int     type_id;
      int     coln_id;
      int     elem_type_id;
      // These ids stay -1 when the server omits the matching keyword and are cast as they are by
      // InitTypeInfo.
      if (conn.BindSrvVersion < 3.11M)
      {
        int num_vals_left;
        reader.GetNextNotNull(out num_vals_left);
        Prop = new GenElemDef(reader);
        CacheInfo = new ZObjValInfo(reader);
        reader.GetNextNotNull(out IsNonCacheableSet);
        reader.GetNextNotNull(out IsNonCacheableGet);
        reader.GetNextNotNull(out GenSet);
        reader.GetNextNotNull(out GenGet);
        // The count covers the eight groups read above, with the element and position blocks each
        // counted once.
        int last_num_vals_left = num_vals_left - 8;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
        Description = "Projection of property " + Prop.Name;
      }
      else
      {
        type_id = -1;
        coln_id = -1;
        elem_type_id = -1;
        long propNodeNum = -1;
        Prop = new GenElemDef();
        CacheInfo = new ZObjValInfo();
        reader.SkipNext();
        Prop.Name = Meta_info_parser.GetStringValue(istream, reader);
        while (!Meta_info_parser.ColnAtEnd(istream, reader))
        {
          int keyword = Meta_info_parser.get_keyword(istream, reader);
          switch (keyword)
          {
            case Meta_info_parser.k_start_coln:
              Meta_info_parser.skip_rest_coln(istream, reader, true);
              break;
            case 21:
              Prop.Type = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 22:
              reader.GetNextNotNull(out type_id);
              break;
            case 23:
              reader.GetNextNotNull(out elem_type_id);
              break;
            case 24:
              Prop.ColnElemType = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 25:
              reader.GetNextNotNull(out coln_id);
              break;
            case 26:
              bool isNull;
              reader.GetNext(out propNodeNum, out isNull);
              if (isNull)
                propNodeNum = -1;
              // A null node number is stored as -1.
              CacheInfo.Init((int)propNodeNum, 0, (int)propNodeNum);
              break;
            case 27:
              reader.GetNextNotNull(out GenGet);
              break;
            case 28:
              reader.GetNextNotNull(out IsNonCacheableGet);
              // The server sends the opposite flag, so it is inverted to match the field's
              // meaning.
              IsNonCacheableGet = !IsNonCacheableGet;
              break;
            case 29:
              reader.GetNextNotNull(out GenSet);
              break;
            case 30:
              reader.GetNextNotNull(out IsNonCacheableSet);
              IsNonCacheableSet = !IsNonCacheableSet;
              break;
            case 31:
              Prop.ClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 99:
              reader.GetNextNotNull(out CheckSum);
              break;
            case 101:
              Prop.TypeClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 102:
              Prop.ColnElemTypeClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 123:
              reader.GetNext(out Description);
              break;
            case 127:
              reader.GetNextNotNull(out IsSystem);
              break;
            default:
              reader.SkipNext();
              break;
          }
        }
        // A property not cacheable for get or set is marked with node number -2, replacing any
        // value read for keyword 26.
        if (IsNonCacheableGet && IsNonCacheableSet)
        {
          propNodeNum = -2;
          CacheInfo.Init((int)propNodeNum, 0, (int)propNodeNum);
        }
        if (Description == null)
          Description = "Projection of property " + Prop.Name;
        // Type info is resolved only after the loop, since the type, collection and element codes
        // may come in any order.
        Prop.InitTypeInfo((SrvTypeId)type_id, (meta_coln_type_id)coln_id, (SrvTypeId)elem_type_id);
      }
    }   // ctor()
  }   // class GenPropDef


  public class GenArgDef
  {
    public readonly GenElemDef      Arg;
    public readonly bool            IsByRef;
    public readonly bool            HasDefaultValue;
    public readonly byte[]          DefaultValue;
    public readonly int             Idx;


    /// <summary>
    /// Orders arguments by Idx so the list follows the server's argument order, not the order they
    /// came in.
    /// </summary>
    public static int Comparison(GenArgDef arg1, GenArgDef arg2)
    {
      if (arg1.Idx < arg2.Idx)
        return -1;
      else if (arg1.Idx == arg2.Idx)
        return 0;
      else
        return 1;
    }


    internal GenArgDef(CacheConnection conn, MsgInputStream istream, MsgReader reader)
    {
      int     type_id;
      int     coln_id;
      int     elem_type_id;
      if (conn.BindSrvVersion < 3.11M)
      {
        int num_vals_left;
        reader.GetNextNotNull(out num_vals_left);
        Arg = new GenElemDef(reader);
        reader.GetNextNotNull(out IsByRef);
        reader.GetNextNotNull(out HasDefaultValue);
        reader.GetNext(out DefaultValue);
        // The count covers the element block and the three values after it.
        int last_num_vals_left = num_vals_left - 4;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
      }
      else
      {
        type_id = -1;
        coln_id = -1;
        elem_type_id = -1;
        Arg = new GenElemDef();
        reader.SkipNext();
        Arg.Name = Meta_info_parser.GetStringValue(istream, reader);
        while (!Meta_info_parser.ColnAtEnd(istream, reader))
        {
          int keyword = Meta_info_parser.get_keyword(istream, reader);
          switch (keyword)
          {
            case Meta_info_parser.k_start_coln:
              Meta_info_parser.skip_rest_coln(istream, reader, true);
              break;
            case 51:
              Arg.Type = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 52:
              reader.GetNextNotNull(out type_id);
              break;
            case 53:
              reader.GetNextNotNull(out elem_type_id);
              break;
            case 54:
              Arg.ColnElemType = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 55:
              reader.GetNextNotNull(out coln_id);
              break;
            case 56:
              reader.GetNextNotNull(out Idx);
              break;
            case 57:
              reader.GetNextNotNull(out IsByRef);
              break;
            case 58:
              reader.GetNextNotNull(out HasDefaultValue);
              break;
            case 59:
              reader.GetNext(out DefaultValue);
              break;
            case 60:
              Arg.ClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 105:
              Arg.TypeClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 106:
              Arg.ColnElemTypeClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            default:
              reader.SkipNext();
              break;
          }
        }
        Arg.InitTypeInfo((SrvTypeId)type_id, (meta_coln_type_id)coln_id, (SrvTypeId)elem_type_id);
      }
    }   // ctor()
  }   // class GenArgDef


  public class GenMethodDef
  {
    public readonly string           MethodName;
    public readonly string           MethodClientName;
    public readonly GenElemDef       ReturnValue;
    public readonly bool             IsClassMethod;
    public readonly List<GenArgDef>  Arguments;
    public readonly int              FirstDefArgIdx;

    public readonly bool             ExistsSuper;

    public readonly string           Description;
    public readonly bool             IsSystem;
    public readonly bool             IsByIndex;

    public readonly long             CheckSum;


    internal GenMethodDef(CacheConnection conn, MsgInputStream istream, MsgReader reader)
    {
      if (conn.BindSrvVersion < 3.11M)
      {
        int num_vals_left;
        reader.GetNextNotNull(out num_vals_left);
        reader.GetNextNotNull(out MethodName);
        ReturnValue = new GenElemDef(reader);
        reader.GetNextNotNull(out IsClassMethod);
        int num_args;
        reader.GetNextNotNull(out num_args);
        // Old protocol: the argument count comes first, then each argument in order.
        Arguments = new List<GenArgDef>(num_args);
        for (int i = 0; i < num_args; ++i)
          Arguments.Add(new GenArgDef(conn, istream, reader));
        // Arguments are not part of the count; it covers the name, return value, class method flag
        // and argument count.
        int last_num_vals_left = num_vals_left - 4;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
        Description = "Projection of method " + MethodName;
      }
      else
      {
        // Unlike properties and arguments, unset codes here start at zero, which maps to no
        // collection.
        int ret_type_id = 0;
        int coln_type_id = 0;
        int elem_type_id = 0;
        ReturnValue = new GenElemDef();
        Arguments = new List<GenArgDef>();
        reader.SkipNext();
        MethodName = Meta_info_parser.GetStringValue(istream, reader);
        while (!Meta_info_parser.ColnAtEnd(istream, reader))
        {
          int keyword = Meta_info_parser.get_keyword(istream, reader);
          switch (keyword)
          {
            case 41:
              ReturnValue.Type = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 42:
              reader.GetNextNotNull(out ret_type_id);
              break;
            case 43:
              reader.GetNextNotNull(out coln_type_id);
              break;
            case 44:
              ReturnValue.ColnElemType = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 45:
              reader.GetNextNotNull(out elem_type_id);
              break;
            case 46:
              reader.GetNextNotNull(out IsClassMethod);
              break;
            case 47:
              reader.GetNextNotNull(out FirstDefArgIdx);
              // The server counts from one; stored here counting from zero.
              --FirstDefArgIdx;
              break;
            case 48:
              MethodClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 99:
              reader.GetNextNotNull(out CheckSum);
              break;
            case 103:
              ReturnValue.TypeClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 104:
              ReturnValue.ColnElemTypeClientName = Meta_info_parser.GetStringValue(istream, reader);
              break;
            case 118:
              reader.GetNextNotNull(out ExistsSuper);
              break;
            case 124:
              reader.GetNext(out Description);
              break;
            case 128:
              reader.GetNextNotNull(out IsSystem);
              break;
            case Meta_info_parser.k_start_coln:
              // Only collection keyword 4 holds arguments; any other collection is skipped with
              // its keyword already consumed.
              int arg_def_keyword = Meta_info_parser.get_keyword(istream, reader);
              if (arg_def_keyword == 4)
              {
                while (!Meta_info_parser.ColnAtEnd(istream, reader))
                  Arguments.Add(new GenArgDef(conn, istream, reader));
                // Arguments may arrive in any order and are sorted by Idx, which stays 0 for any
                // argument that did not send it.
                Arguments.Sort(GenArgDef.Comparison);
              }
              else
                Meta_info_parser.skip_rest_coln(istream, reader, false);
              break;
            default:
              reader.SkipNext();
              break;
          }
        }

        if (IsSystem)
        {
          // System methods whose names end in Open, Delete or Exists are flagged as taking an
          // index; the length checks keep Substring in range and need at least one char before the
          // suffix.
          if (MethodName.Length >= 5 && MethodName.Substring(MethodName.Length - 4, 4) == "Open")
            IsByIndex = true;
          else if (MethodName.Length >= 7 && (MethodName.Substring(MethodName.Length - 6, 6) == "Delete" ||
                                              MethodName.Substring(MethodName.Length - 6, 6) == "Exists"))
            IsByIndex = true;
        }
        if (Description == null)
          Description = "Projection of method " + MethodName;
        ReturnValue.InitTypeInfo((SrvTypeId)ret_type_id, (meta_coln_type_id)coln_type_id, (SrvTypeId)elem_type_id);
      }
    }   // ctor()
  }
}
