/*
 * Builds the server-side description of classes (properties, methods with their arguments, and
 * queries) that proxy code generation works from. Each Dyn*Def type has two constructors for two
 * wire formats: a MsgReader one reading fixed positional fields, preceded by a field count on
 * servers at or above DynObjMetaInfoBranch, with any extra trailing fields skipped; and an
 * IRISListReader one that walks a keyword-tagged collection through Meta_info_parser until its end
 * marker, skipping unknown keywords and nested collections. DynClassDef drives either format,
 * creating each entry with the same reader, and DynMethodDef reads its own DynArgDef list.
 * Properties and methods are keyed by their client-visible names.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISClient.ObjBind.MetaInfo;
using InterSystems.Data.IRISClient.List;

using InterSystems.Data.IRISTypes;

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
  /// <summary>
  /// Server-side RMI API metadata used for generating code.
  /// </summary>
  public class PropertyInfo
  {
    public string Name;
    public ClientTypeId TypeId;
    public ClientObjTypeId ObjTypeId;	// Only if TypeId == tObject.
    public long CheckSum;

    /// <summary>
    /// CheckSum is kept as given; the shorter constructor below passes 0.
    /// </summary>
    public PropertyInfo(string p_Name, ClientTypeId p_TypeId, ClientObjTypeId p_ObjTypeId, long p_CheckSum)
    {
      Name = p_Name;
      TypeId = p_TypeId;
      ObjTypeId = p_ObjTypeId;
      CheckSum = p_CheckSum;
    }

    public PropertyInfo(string p_Name, ClientTypeId p_TypeId, ClientObjTypeId p_ObjTypeId) : this(p_Name, p_TypeId, p_ObjTypeId, 0) { }
  }

  public class DynPropDef
  {
    public readonly string ClassName; //Properties also "have" the name of the class they belong to, although this information is encapsulated in the properties dictionary of the DynClassDef instance.
    public readonly ClientTypeId TypeId; //type of the property
    private readonly bool isLiteral;
    public readonly string ColnElemClassName;
    public readonly bool ReadOnly;

    private readonly string propertyName;
    //This variable is not null only if the property can be reached under a different name from the client. Used when generating proxy classes.
    private readonly string clientPropertyName;
    internal readonly int ii;
    internal readonly int jj;
    internal readonly int modFlag;

    public string PropertyName
    {
      get
      {
        return propertyName;
      }
    }

    /// <summary>
    /// Falls back to PropertyName when the server sent no separate client name; this is the key
    /// DynClassDef uses in Properties.
    /// </summary>
    public string ClientPropertyName
    {
      get
      {
        if (clientPropertyName == null)
          return propertyName;
        else
          return clientPropertyName;
      }
    }

    /// <summary>
    /// Older servers send no count, so 8 fields are assumed; newer ones send the count first.
    /// Beyond the 8 base fields, the ninth is ReadOnly, the tenth the client name, and the rest are
    /// skipped. Example: count 11 reads 8 fields, ReadOnly, the client name, then skips 1. With
    /// count 8, ReadOnly is false and clientPropertyName keeps its null default.
    /// </summary>
    internal DynPropDef(MsgReader reader, BindingsConnection conn)
    {
      long readTypeId;
      int fieldsRemaining = 8;
      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch)
      {
        reader.GetNextNotNull(out fieldsRemaining);
      }
      reader.GetNextNotNull(out ClassName);
      reader.GetNextNotNull(out readTypeId);
      TypeId = (ClientTypeId)readTypeId;
      // The element class name may be null, unlike the surrounding fields, which must be present.
      reader.GetNext(out ColnElemClassName);
      reader.GetNextNotNull(out isLiteral);
      reader.GetNextNotNull(out propertyName);
      reader.GetNextNotNull(out ii);
      reader.GetNextNotNull(out jj);
      reader.GetNextNotNull(out modFlag);
      fieldsRemaining -= 8;
      if (fieldsRemaining > 0) {
        reader.GetNextNotNull(out ReadOnly);
        --fieldsRemaining;
        if (fieldsRemaining > 0) {
          reader.GetNext(out clientPropertyName);
          --fieldsRemaining;
        }
        else {
          clientPropertyName = null;
        }
      }
      else {
        ReadOnly = false;
      }
      //If clients don't understand new fields they should safely skip them:
      for(; fieldsRemaining > 0; --fieldsRemaining) {
        reader.SkipNext();
      }
    }
    /// <summary>
    /// The first item is skipped and the next gives the property name; each keyword then selects
    /// what its value fills. A nested collection is skipped whole and any other unknown keyword
    /// skips one value. The type is resolved after the loop from the raw id, -1 when key 22 never
    /// appeared.
    /// </summary>
    internal DynPropDef(BindingsConnection conn, IRISListReader reader)
    {
      reader.SkipNext();
      propertyName = Meta_info_parser.GetStringValue(reader);

      int typeId = -1;
      while (!Meta_info_parser.ColnAtEnd(reader))
      {
        int keyword = Meta_info_parser.getKeyword(reader);
        // Skip unrecognized tokens.
        switch (keyword)
        {
          case Meta_info_parser.k_start_coln:
            Meta_info_parser.skip_rest_coln(reader, true);
            break;
          case 21:
            ClassName = Meta_info_parser.GetStringValue(reader);
            break;
          case 22:
            reader.GetNextNotNull(out typeId);
            break;
          case 31:
            clientPropertyName = Meta_info_parser.GetStringValue(reader);
            break;
          case 24:
            ColnElemClassName = Meta_info_parser.GetStringValue(reader);
            break;
          // One value feeds both ii and modFlag, with null turned into -1; jj is always 0 in this
          // format.
          case 26:
            long info; bool isNull;
            reader.GetNext(out info, out isNull);
            if (isNull) info = -1L;
            ii = (int)info;
            jj = 0;
            modFlag = (int)info;
            break;
          // The sent flag is stored inverted, so true on the wire gives ReadOnly false.
          case 29:
            reader.GetNextNotNull(out ReadOnly);
            ReadOnly = !ReadOnly;
            break;
          default:
            reader.SkipNext();
            break;
        }
      }

      TypeId = GenElemDef.GetTypeId(typeId);
      // Only tObject counts as non-literal; every other type id, including the one derived from
      // -1, is literal.
      isLiteral = !(TypeId == ClientTypeId.tObject);
    }
  };

  public class DynArgDef
  {
    public readonly string ClassName;
    public readonly ClientTypeId TypeId;
    private readonly bool isLiteral;

    public readonly bool ByRef;
    public readonly string ArgumentName;
    public readonly bool HasDefaultValue;
    public readonly byte[] DefaultValue;

    /// <summary>
    /// Filled only by the keyword format (key 56); the positional format leaves it 0. Comparison
    /// sorts by it.
    /// </summary>
    public int Idx;

    /// <summary>
    /// Orders by Idx ascending and returns 0 for equal Idx; List.Sort is not stable, so arguments
    /// sharing an Idx may change order.
    /// </summary>
    public static int Comparison(DynArgDef arg1, DynArgDef arg2)
    {
      if(arg1.Idx < arg2.Idx) {
        return -1;
      } else if (arg1.Idx == arg2.Idx) {
        return 0;
      } else {
        return 1;
      }
    }

    /// <summary>
    /// Same count scheme as DynPropDef with 7 base fields; ClassName and DefaultValue may be null,
    /// the others must be present.
    /// </summary>
    internal DynArgDef(MsgReader reader, BindingsConnection conn)
    {
      long readTypeId;
      int fieldsRemaining = 7;
      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch)
      {
        reader.GetNextNotNull(out fieldsRemaining);
      }
      reader.GetNext(out ClassName);
      reader.GetNextNotNull(out readTypeId);
      TypeId = (ClientTypeId)readTypeId;
      reader.GetNextNotNull(out isLiteral);
      reader.GetNextNotNull(out ByRef);
      reader.GetNextNotNull(out ArgumentName);
      reader.GetNextNotNull(out HasDefaultValue);
      reader.GetNext(out DefaultValue);
      fieldsRemaining -= 7;
      for (; fieldsRemaining > 0; --fieldsRemaining)
      {
        reader.SkipNext();
      }
    }
    /// <summary>
    /// Keyword format: the first item is skipped and the next is the argument name. Nested
    /// collections are skipped whole and unknown keywords skip one value; the raw type id defaults
    /// to -1.
    /// </summary>
    internal DynArgDef(BindingsConnection conn, IRISListReader reader)
    {
      int typeId = -1;
      reader.SkipNext();
      ArgumentName = Meta_info_parser.GetStringValue(reader);
      while (!Meta_info_parser.ColnAtEnd(reader))
      {
        int keyword = Meta_info_parser.getKeyword(reader);
        switch (keyword)
        {
          case Meta_info_parser.k_start_coln:
            Meta_info_parser.skip_rest_coln(reader, true);
            break;
          case 51:
            ClassName = Meta_info_parser.GetStringValue(reader);
            break;
          case 52:
            reader.GetNextNotNull(out typeId);
            break;
          case 58:
            reader.GetNextNotNull(out HasDefaultValue);
            break;
          case 59:
            reader.GetNext(out DefaultValue);
            break;
          case 57:
            reader.GetNextNotNull(out ByRef);
            break;
          case 56:
            reader.GetNextNotNull(out Idx);
            break;
          default:
            reader.SkipNext();
            break;
        }
      }

      TypeId = GenElemDef.GetTypeId(typeId);
      isLiteral = !(TypeId == ClientTypeId.tObject);
    }
  };

  public class DynMethodDef
  {
    public readonly bool IsClassMethod;
    public readonly string RetValClassName;
    public readonly ClientTypeId RetValTypeId;
    public readonly bool IsRetValLiteral;

    private readonly string methodName;

    public string MethodName
    {
      get
      {
        return methodName;
      }
    }

    //This variable is not null only if the method can be reached under a different name from the client. Used when generating proxy classes.
    private readonly string clientMethodName;

    public string ClientMethodName
    {
      get
      {
        if (clientMethodName == null)
          return methodName;
        else
          return clientMethodName;
      }
    }

    public readonly bool? IsSrvOnly;

    public readonly List<DynArgDef> Arguments;

    /// <summary>
    /// The 7 base fields include the argument count; the arguments read after it are nested records
    /// and do not count. On servers at or above DynObjMetaInfoBranch3 the client name is read as
    /// well and counted by the decrement. Example: a prefixed count of 9 with the client name gives
    /// 9 - 1 - 7 = 1 field skipped at the end.
    /// </summary>
    internal DynMethodDef(MsgReader reader, BindingsConnection conn)
    {
      int argCount;
      long readTypeId;
      int fieldsRemaining = 7;
      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch)
      {
        reader.GetNextNotNull(out fieldsRemaining);
      }
      reader.GetNextNotNull(out IsClassMethod);
      reader.GetNext(out RetValClassName);
      reader.GetNextNotNull(out readTypeId);
      RetValTypeId = (ClientTypeId)readTypeId;
      reader.GetNextNotNull(out IsRetValLiteral);
      // IsSrvOnly may be null here; the keyword format always sets it to false.
      reader.GetNext(out IsSrvOnly);
      reader.GetNextNotNull(out methodName);
      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch3)
      {
        reader.GetNext(out clientMethodName);
        --fieldsRemaining;
      }
      reader.GetNextNotNull(out argCount);
      // argCount also sizes the list, so a negative count would throw rather than read zero
      // arguments.
      Arguments = new List<DynArgDef>(argCount);
      for (int i = 0; i < argCount; ++i)
        Arguments.Add(new DynArgDef(reader, conn));
      fieldsRemaining -= 7;
      for (; fieldsRemaining > 0; --fieldsRemaining)
      {
        reader.SkipNext();
      }
    }
    /// <summary>
    /// Keyword format: a nested collection tagged 4 holds the arguments, read until its end marker
    /// and then sorted by Idx; other nested collections are skipped. A missing return type id
    /// defaults to 0 here, not -1.
    /// </summary>
    internal DynMethodDef(BindingsConnection conn, IRISListReader reader)
    {
      int retValTypeId = 0;
      Arguments = new List<DynArgDef>();
      reader.SkipNext();
      methodName = Meta_info_parser.GetStringValue(reader);
      while (!Meta_info_parser.ColnAtEnd(reader))
      {
        int keyword = Meta_info_parser.getKeyword(reader);
        switch(keyword)
        {
          case 41:
            RetValClassName = Meta_info_parser.GetStringValue(reader);
            break;
          case 42:
            reader.GetNextNotNull(out retValTypeId);
            break;
          case 46:
            reader.GetNextNotNull(out IsClassMethod);
            break;
          case 48:
            clientMethodName = Meta_info_parser.GetStringValue(reader);
            break;
          case Meta_info_parser.k_start_coln:
            keyword = Meta_info_parser.getKeyword(reader);
            if (keyword == 4)
            {
              while (!Meta_info_parser.ColnAtEnd(reader))
              {
                Arguments.Add(new DynArgDef(conn, reader));
              }

              Arguments.Sort(DynArgDef.Comparison);
            }
            else
              Meta_info_parser.skip_rest_coln(reader, false);
            break;
          default:
            reader.SkipNext();
            break;
        }
      }

      IsSrvOnly = false;
      RetValTypeId = GenElemDef.GetTypeId(retValTypeId);
      IsRetValLiteral = !(RetValTypeId == ClientTypeId.tObject);
    }
  };

  /// <summary>
  /// Same count scheme with 3 base fields; the keyword form below reads the name, then key 62 for
  /// the procedure and key 61 for the parameter count.
  /// </summary>
  public class DynQueryDef
  {
    public readonly string QueryName;
    public readonly string StoredProcedureName;
    public readonly int ParamCount;

    internal DynQueryDef(MsgReader reader, BindingsConnection conn)
    {
      int fieldsRemaining = 3;
      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch)
      {
        reader.GetNextNotNull(out fieldsRemaining);
      }
      reader.GetNextNotNull(out QueryName);
      reader.GetNextNotNull(out StoredProcedureName);
      reader.GetNextNotNull(out ParamCount);
      fieldsRemaining -= 3;
      for(; fieldsRemaining > 0; --fieldsRemaining)
      {
        reader.SkipNext();
      }
    }
    internal DynQueryDef(BindingsConnection conn, IRISListReader reader)
    {
      reader.SkipNext();
      QueryName = Meta_info_parser.GetStringValue(reader);
      while (!Meta_info_parser.ColnAtEnd(reader))
      {
        int keyword = Meta_info_parser.getKeyword(reader);
        switch (keyword)
        {
          case Meta_info_parser.k_start_coln:
            Meta_info_parser.skip_rest_coln(reader, true);
            break;
          case 62:
            StoredProcedureName = Meta_info_parser.GetStringValue(reader);
            break;
          case 61:
            reader.GetNextNotNull(out ParamCount);
            break;
          default:
            reader.SkipNext();
            break;
        }
      }
    }
  };

  public class DynClassDef
  {
    public readonly string ClassName;
    public readonly Dictionary<string, DynPropDef> Properties;
    public readonly Dictionary<string, DynMethodDef> Methods;
    public readonly Dictionary<string, DynQueryDef> Queries;

    /// <summary>
    /// The caller supplies the class name; a count precedes each of the property, method and query
    /// lists, read in that order. Dictionary.Add throws ArgumentException when two entries share a
    /// key, for example two properties with the same client name.
    /// </summary>
    internal DynClassDef(string clsName, MsgReader reader, BindingsConnection conn)
    {
      ClassName = clsName;
      Properties = new Dictionary<string, DynPropDef>();
      Methods = new Dictionary<string, DynMethodDef>();
      Queries = new Dictionary<string, DynQueryDef>();

      int count;
      reader.GetNextNotNull(out count);
      for (int i = 0; i < count; i++)
      {
        DynPropDef p = new DynPropDef(reader, conn);
        Properties.Add(p.ClientPropertyName, p);
      }

      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch2) {
        //New Gateway might send warnings via WriteServerError method of serializer so
        //it would be received here as if it is a new field in the class metadata. To overcome
        //this issue the client have to parse it (which in turn means that this client is not
        //future-proof, i.e. new metadata structure might break the client).
        conn.GetErrorAndStatus();
      }

      reader.GetNextNotNull(out count);
      for (int i = 0; i < count; i++)
      {
        DynMethodDef m = new DynMethodDef(reader, conn);
        Methods.Add(m.ClientMethodName, m);
      }

      // The status is read between methods and queries for the same reason as between properties
      // and methods.
      if (conn.BindSrvVersion >= BindingsConnection.DynObjMetaInfoBranch2) {
        conn.GetErrorAndStatus();
      }

      reader.GetNextNotNull(out count);
      for (int i = 0; i < count; i++)
      {
        DynQueryDef q = new DynQueryDef(reader, conn);
        Queries.Add(q.QueryName, q);
      }
    }
    /// <summary>
    /// Keyword format: top-level nested collections tagged 2, 3 and 5 hold properties, methods and
    /// queries, read until each end marker. Other tags are skipped whole, and plain items outside a
    /// collection skip one value.
    /// </summary>
    internal DynClassDef(BindingsConnection conn, IRISListReader reader)
    {
      Properties = new Dictionary<string, DynPropDef>();
      Methods = new Dictionary<string, DynMethodDef>();
      Queries = new Dictionary<string, DynQueryDef>();

      reader.SkipNext();
      ClassName = Meta_info_parser.GetStringValue(reader);
      while (!Meta_info_parser.ColnAtEnd(reader))
      {
        int keyword = Meta_info_parser.getKeyword(reader);
        if (keyword == Meta_info_parser.k_start_coln)
        {
          keyword = Meta_info_parser.getKeyword(reader);
          switch (keyword)
          {
            case 2:
              while (!Meta_info_parser.ColnAtEnd(reader))
              {
                DynPropDef p = new DynPropDef(conn, reader);
                Properties.Add(p.ClientPropertyName, p);
              }
              break;
            case 3:
              while (!Meta_info_parser.ColnAtEnd(reader))
              {
                DynMethodDef m = new DynMethodDef(conn, reader);
                Methods.Add(m.ClientMethodName, m);
              }
              break;
            case 5:
              while (!Meta_info_parser.ColnAtEnd(reader))
              {
                DynQueryDef q = new DynQueryDef(conn, reader);
                Queries.Add(q.QueryName, q);
              }
              break;
            default:
              Meta_info_parser.skip_rest_coln(reader, false);
              break;
          }
        }
        else
        {
          reader.SkipNext();
        }
      }
    }
  };
}
