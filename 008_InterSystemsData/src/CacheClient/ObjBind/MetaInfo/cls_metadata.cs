/*
 * Builds client-side descriptions of a server class's properties, methods, method arguments and
 * return values from metadata messages read through MsgReader. GenPropDef, GenArgDef and
 * GenMethodDef each choose between two wire layouts based on the connection's BindSrvVersion.
 * Below 3.11 the layout is a counted positional list, and any unread trailing values are skipped.
 * Otherwise it is a keyword/value collection, walked until Meta_info_parser reports its end, with
 * unknown keywords skipped. Both paths fill a GenElemDef, which maps server type ids to
 * ClientTypeId and collection kinds to ClientObjTypeId; in the keyword path the raw ids are
 * gathered first and InitTypeInfo runs only after the loop.
 */
using System;
using System.Collections.Generic;
using InterSystems.Data.CacheTypes;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheClient.ObjBind.MetaInfo
{
  /// <summary>
  /// Type description shared by properties, arguments and return values: the server type name and
  /// its client name, the mapped client type id, the object kind, and the same items for a
  /// collection's elements.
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


    /// <summary>
    /// Casts the raw number from the message to SrvTypeId; a value matching no listed case ends in
    /// the warning path of the overload below.
    /// </summary>
    internal static ClientTypeId GetTypeId(long id)
    {
      return GetTypeId((SrvTypeId) id);
    }


    /// <summary>
    /// Maps a server type to its client type, with several server types sharing one client type:
    /// binary and OID, double and numeric, integer and long, both varchar kinds, and handle plus
    /// both stream kinds, which all become tObject.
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

      // A server type not listed is reported on standard error and treated as a string instead of
      // throwing, so metadata loading continues.
      System.Console.Error.Write("WARNING: unknown Cache' type (id = ");
      System.Console.Error.Write(id.ToString());
      System.Console.Error.WriteLine("); replacing the type by string");

      return ClientTypeId.tString;
    }


    /// <summary>
    /// Derives a collection's object kind. 0 or unknown gives tUnknown. Arrays and lists split on
    /// whether elements are object handles, e.g. a list of tHANDLE gives tListOfObj and a list of
    /// tINTEGER gives tListOfDT. Relationships give tRelationship, and any other value throws
    /// CacheInternalException.
    /// </summary>
    internal static ClientObjTypeId GetColnObjTypeId(meta_coln_type_id coln_type_id, SrvTypeId elem_type_id)
    {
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
    /// Resolves raw ids gathered by the keyword parsers into TypeId and, for the cases below,
    /// ObjTypeId and the element ids.
    /// </summary>
    internal void InitTypeInfo(SrvTypeId m_client_type, meta_coln_type_id m_coln, SrvTypeId m_coln_elem_client_type)
    {
      TypeId = GetTypeId(m_client_type);
      // Returns as soon as the mapping gives a nonzero ClientTypeId; the stream and collection
      // handling below runs only when it yields the enum's zero value.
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

      ObjTypeId = GetColnObjTypeId(m_coln, m_coln_elem_client_type);
      // Element type info is filled only when the value is a collection; the element's own object
      // kind is always left tUnknown.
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
    /// Reads the positional layout used before 3.11: a leading count, then Name, Type, type id,
    /// object kind, element type name, element type id and element object kind, in that order.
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
      // A null type id means no type (tVoid), whereas a null element type id below defaults to
      // tString.
      if (!is_null)
        TypeId = GetTypeId(type_id);
      else
        TypeId = ClientTypeId.tVoid;

      reader.GetNext(out type_id, out is_null);
      // The object kind is cast straight from the wire number, unlike the type ids, which go
      // through GetTypeId.
      if (!is_null)
        ObjTypeId = (ClientObjTypeId) type_id;
      else
        ObjTypeId = ClientObjTypeId.tUnknown;

      reader.GetNext(out ColnElemType);

      reader.GetNext(out type_id, out is_null);
      if (!is_null)
        ColnElemTypeId = GetTypeId(type_id);
      else
        ColnElemTypeId = ClientTypeId.tString;

      reader.GetNext(out type_id, out is_null);
      if (!is_null)
        ColnElemObjTypeId = (ClientObjTypeId) type_id;
      else
        ColnElemObjTypeId = ClientObjTypeId.tUnknown;

      // The count covers the seven values read after it, so surplus trailing values are skipped to
      // leave the reader at the next item; e.g. a count of 9 skips 2, and a count below 7 skips
      // none.
      int last_num_vals_left = num_vals_left - 7;
      for (int i = 0; i < last_num_vals_left; ++i)
        reader.SkipNext();
    }   // ctor()
  }   // class GenElemDef


  /// <summary>
  /// Description of one property: its type element, cache slot info, getter/setter generation and
  /// cacheability flags, documentation text, system flag and checksum.
  /// </summary>
  public class GenPropDef
  {
    /// <summary>
    /// Three integers giving a property's cache slot; in the keyword layout ii and modFlag both
    /// hold the property node number and jj is 0.
    /// </summary>
    public struct ZObjValInfo
    {
      public int   ii;
      public int   jj;
      public int   modFlag;


      /// <summary>
      /// Reads ii, jj and modFlag in that order; each must be non-null.
      /// </summary>
      internal ZObjValInfo(MsgReader reader)
      {
        reader.GetNextNotNull(out ii);
        reader.GetNextNotNull(out jj);
        reader.GetNextNotNull(out modFlag);
      }


      /// <summary>
      /// The constructors call this on the readonly CacheInfo field; it changes that field in place
      /// only because C# lets a constructor write its own readonly fields.
      /// </summary>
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
      // Servers below bind version 3.11 send a counted positional list; later ones send
      // keyword/value pairs.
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
        // 8 accounts for the nested element, the three cache-info values and the four flags read
        // above; any surplus is skipped.
        int last_num_vals_left = num_vals_left - 8;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
        // The old layout carries no description, so a generated one is used.
        Description = "Projection of property " + Prop.Name;
      }
      else
      {
        // -1 marks ids whose keywords never arrive; they are still passed to InitTypeInfo after
        // the loop.
        type_id = -1;
        coln_id = -1;
        elem_type_id = -1;
        long propNodeNum = -1;
        Prop = new GenElemDef();
        CacheInfo = new ZObjValInfo();
        // The collection's first value is skipped; the next one is the property name.
        reader.SkipNext();
        Prop.Name = Meta_info_parser.GetStringValue(istream, reader);
        // Each pass reads one keyword and then the value it introduces; a nested collection is
        // skipped whole.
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
              // A null node number becomes -1; ii and modFlag both take it, e.g. node 5 gives (5,
              // 0, 5).
              reader.GetNext(out propNodeNum, out isNull);
              if (isNull)
                propNodeNum = -1;
              CacheInfo.Init((int)propNodeNum, 0, (int)propNodeNum);
              break;
            case 27:
              reader.GetNextNotNull(out GenGet);
              break;
            case 28:
              reader.GetNextNotNull(out IsNonCacheableGet);
              // The wire value is inverted, so the stored flag is the opposite of what the server
              // sent for keyword 28; keyword 30 is handled the same way.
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
        // Done after the loop so that a property non-cacheable for both get and set ends with (-2,
        // 0, -2), whatever order keywords 26, 28 and 30 arrived in.
        if (IsNonCacheableGet && IsNonCacheableSet)
        {
          propNodeNum = -2;
          CacheInfo.Init((int)propNodeNum, 0, (int)propNodeNum);
        }
        // Keyword 123 may be absent or null, in which case a generated description is used.
        if (Description == null)
          Description = "Projection of property " + Prop.Name;
        // Type resolution runs only now, once the type, collection and element ids have all been
        // read.
        Prop.InitTypeInfo((SrvTypeId)type_id, (meta_coln_type_id)coln_id, (SrvTypeId)elem_type_id);
      }
    }   // ctor()
  }   // class GenPropDef


  /// <summary>
  /// Description of one method argument: its type element, by-reference flag, optional default
  /// value as raw bytes, and position.
  /// </summary>
  public class GenArgDef
  {
    public readonly GenElemDef      Arg;
    public readonly bool            IsByRef;
    public readonly bool            HasDefaultValue;
    public readonly byte[]          DefaultValue;
    public readonly int             Idx;


    /// <summary>
    /// Compares by Idx alone, so arguments with equal Idx compare equal; List.Sort is unstable and
    /// may reorder them.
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
        // 4 accounts for the nested element, IsByRef, HasDefaultValue and DefaultValue; in this
        // layout Idx is never read and stays 0.
        int last_num_vals_left = num_vals_left - 4;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
      }
      else
      {
        // -1 marks ids whose keywords never arrive; InitTypeInfo still receives them.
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
              // Idx is the key GenMethodDef sorts its argument list on.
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
        // Runs after the loop so the type, collection and element ids are all known.
        Arg.InitTypeInfo((SrvTypeId)type_id, (meta_coln_type_id)coln_id, (SrvTypeId)elem_type_id);
      }
    }   // ctor()
  }   // class GenArgDef


  /// <summary>
  /// Description of one method: name and client name, return element, class-method flag, arguments
  /// in Idx order, the first defaulted argument index, and flags.
  /// </summary>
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
        // Each argument is read in turn through GenArgDef, which reads its own count; the skip
        // below subtracts 4, for MethodName, ReturnValue, IsClassMethod and num_args.
        reader.GetNextNotNull(out num_args);
        Arguments = new List<GenArgDef>(num_args);
        for (int i = 0; i < num_args; ++i)
          Arguments.Add(new GenArgDef(conn, istream, reader));
        int last_num_vals_left = num_vals_left - 4;
        for (int i = 0; i < last_num_vals_left; ++i)
          reader.SkipNext();
        Description = "Projection of method " + MethodName;
      }
      else
      {
        // Unlike the property and argument parsers, missing ids default to 0 here, so an absent
        // return type reaches InitTypeInfo as SrvTypeId 0.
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
              // Stored as one less than the value sent, e.g. 3 becomes 2.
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
              // A nested collection holds argument definitions only when its first keyword is 4.
              // Those are read until the collection ends and then sorted by Idx, so Arguments
              // follows Idx whatever order they arrived in. Any other nested collection is
              // skipped.
              int arg_def_keyword = Meta_info_parser.get_keyword(istream, reader);
              if (arg_def_keyword == 4)
              {
                while (!Meta_info_parser.ColnAtEnd(istream, reader))
                  Arguments.Add(new GenArgDef(conn, istream, reader));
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

        // Only system methods get IsByIndex, by name suffix: "Open", "Delete" or "Exists" with at
        // least one character before it. For example, "%Open" qualifies but "Open" alone does not.
        if (IsSystem)
        {
          if (MethodName.Length >= 5 && MethodName.Substring(MethodName.Length - 4, 4) == "Open")
            IsByIndex = true;
          else if (MethodName.Length >= 7 && (MethodName.Substring(MethodName.Length - 6, 6) == "Delete" ||
                                              MethodName.Substring(MethodName.Length - 6, 6) == "Exists"))
            IsByIndex = true;
        }
        if (Description == null)
          Description = "Projection of method " + MethodName;
        // The return type is resolved last, from the ids collected by keywords 42, 43 and 45.
        ReturnValue.InitTypeInfo((SrvTypeId)ret_type_id, (meta_coln_type_id)coln_type_id, (SrvTypeId)elem_type_id);
      }
    }   // ctor()
  }
}
