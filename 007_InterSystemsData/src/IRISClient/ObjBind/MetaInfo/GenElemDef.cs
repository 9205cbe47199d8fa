/*
 * Describes one element of a class (its name, its type and, for collections, the element type) and
 * turns server type codes into client type constants. An instance is built in one of two ways: by
 * reading a field record from an IRISListReader, or empty and then filled through InitTypeInfo.
 * GetTypeId maps scalar server codes, GetColnObjTypeId picks the collection kind, and InitTypeInfo
 * combines the two for one element.
 */
using System;

using InterSystems.Data.IRISTypes;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.Data.IRISClient.ObjBind.MetaInfo
{
  /// <summary>
  /// Generic class element definition
  /// </summary>
  public class GenElemDef
  {
    /// <summary>
    /// Element name
    /// </summary>
    public string Name;

    /// <summary>
    /// Client-side element name
    /// </summary>
    public string ClientName;

    /// <summary>
    /// Element type
    /// </summary>
    public string Type;

    /// <summary>
    /// Client-side element type
    /// </summary>
    public string TypeClientName;

    /// <summary>
    /// Constant identifying an element data type
    /// </summary>
    public ClientTypeId TypeId;

    /// <summary>
    /// Constant identifying an element object type
    /// </summary>
    public ClientObjTypeId ObjTypeId;

    /// <summary>
    /// Type of the elements of a collection element
    /// </summary>
    public string ColnElemType;

    /// <summary>
    /// Client-side type of the elements of a collection element
    /// </summary>
    public string ColnElemTypeClientName;

    /// <summary>
    /// Constant identifying the data type of the elements of a collection element
    /// </summary>
    public ClientTypeId ColnElemTypeId;

    /// <summary>
    /// Constant identifying the object type of the elements of a collection element
    /// </summary>
    public ClientObjTypeId ColnElemObjTypeId;

    /// <summary>
    /// The long is narrowed to int before the enum cast, so only its low 32 bits reach the switch.
    /// </summary>
    internal static ClientTypeId GetTypeId(long id) => GetTypeId((SrvTypeId)(int)id);

    /// <summary>
    /// Several server codes share one client id: tOID and tBINARY give tBinary, tINTEGER and tLONG
    /// give tInt, tNUMERIC and tDOUBLE give tDouble, and the handle and both stream codes give
    /// tObject.
    /// </summary>
    internal static ClientTypeId GetTypeId(SrvTypeId id) {
      switch (id) {
      case SrvTypeId.tVOID:
        return ClientTypeId.tVoid;
      case SrvTypeId.tOID:
      case SrvTypeId.tBINARY:
        return ClientTypeId.tBinary;
      case SrvTypeId.tBOOLEAN:
        return ClientTypeId.tBool;
      case SrvTypeId.tDATE:
        return ClientTypeId.tDate;
      case SrvTypeId.tMVDATE:
        return ClientTypeId.tMVDate;
      case SrvTypeId.tHANDLE:
        return ClientTypeId.tObject;
      case SrvTypeId.tBINARYSTREAM:
      case SrvTypeId.tCHARACTERSTREAM:
        return ClientTypeId.tObject;
      case SrvTypeId.tINTEGER:
      case SrvTypeId.tLONG:
        return ClientTypeId.tInt;
      case SrvTypeId.tVARCHAR:
      case SrvTypeId.tLONGVARCHAR:
        return ClientTypeId.tString;
      case SrvTypeId.tTIME:
        return ClientTypeId.tTime;
      case SrvTypeId.tTIMESTAMP:
        return ClientTypeId.tTimeStamp;
      case SrvTypeId.tNUMERIC:
      case SrvTypeId.tDOUBLE:
        return ClientTypeId.tDouble;
      case SrvTypeId.tSTATUS:
        return ClientTypeId.tStatus;
      case SrvTypeId.tLIST:
        return ClientTypeId.tList;
      case SrvTypeId.tCURRENCY:
        return ClientTypeId.tCurrency;
      case SrvTypeId.tDECIMAL:
        return ClientTypeId.tDecimal;
      // Unknown codes do not throw; a warning naming the id goes to standard error and the element
      // is treated as a string.
      default:
        Console.Error.Write("WARNING: unknown IRIS type (id = ");
        Console.Error.Write(id.ToString());
        Console.Error.WriteLine("); replacing the type by string");
        return ClientTypeId.tString;
      }
    }

    /// <summary>
    /// Arrays and lists are split by element type: a tHANDLE element gives the object variant, and
    /// any other element type gives the data-type variant. Relationships ignore the element type.
    /// </summary>
    internal static ClientObjTypeId GetColnObjTypeId(meta_coln_type_id coln_type_id, SrvTypeId elem_type_id) {
      switch (coln_type_id) {
      case meta_coln_type_id.e_coln_type_array:
        if (elem_type_id == SrvTypeId.tHANDLE)
          return ClientObjTypeId.tArrayOfObj;
        else
          return ClientObjTypeId.tArrayOfDT;
      case meta_coln_type_id.e_coln_type_list:
        if (elem_type_id == SrvTypeId.tHANDLE)
          return ClientObjTypeId.tListOfObj;
        else
          return ClientObjTypeId.tListOfDT;
      case meta_coln_type_id.e_coln_type_relationship:
        return ClientObjTypeId.tRelationship;
      // The enum's default value and e_coln_type_unknown both yield tUnknown, while any other
      // unlisted value throws IRISInternalException.
      case default(meta_coln_type_id):
      case meta_coln_type_id.e_coln_type_unknown:
        return ClientObjTypeId.tUnknown;
      default:
        throw new IRISInternalException("unknown coln_type_id");
      }
    }

    /// <summary>
    /// The stream and collection branches run only when the mapped scalar type equals the
    /// ClientTypeId default value; otherwise ObjTypeId and the collection fields keep what they
    /// already hold.
    /// </summary>
    internal void InitTypeInfo(SrvTypeId m_client_type, meta_coln_type_id m_coln, SrvTypeId m_coln_elem_client_type) {
      TypeId = GetTypeId(m_client_type);
      if (TypeId == default(ClientTypeId)) {
        if (m_client_type == SrvTypeId.tBINARYSTREAM) {
          TypeId = ClientTypeId.tObject;
          ObjTypeId = ClientObjTypeId.tBinStream;
        }
        else if (m_client_type == SrvTypeId.tCHARACTERSTREAM) {
          TypeId = ClientTypeId.tObject;
          ObjTypeId = ClientObjTypeId.tCharStream;
        }
        else {
          // For example, an array whose element type is tHANDLE gives tArrayOfObj, and the element
          // type id is then mapped from that same server code to tObject.
          ObjTypeId = GetColnObjTypeId(m_coln, m_coln_elem_client_type);
          // Collection element fields are set only when a collection kind was found, and the
          // element object kind is then tUnknown.
          if (ObjTypeId != default(ClientObjTypeId)) {
            ColnElemTypeId = GetTypeId(m_coln_elem_client_type);
            ColnElemObjTypeId = ClientObjTypeId.tUnknown;
          }
        }
      }
    }

    /// <summary>
    /// Leaves every field at its default, for callers that set them afterwards.
    /// </summary>
    internal GenElemDef() {
    }

    /// <summary>
    /// The record starts with a count of the fields that follow. Seven are read in fixed order:
    /// Name, Type, type id, object type id, collection element type, its type id and its object
    /// type id. ClientName, TypeClientName and ColnElemTypeClientName are not read.
    /// </summary>
    internal GenElemDef(IRISListReader reader) {
      reader.GetNextNotNull(out int size);
      reader.GetNext(out Name);
      reader.GetNext(out Type);
      // Null ids get fallbacks: tVoid for the element type, tUnknown for both object kinds, and
      // tString for the collection element type.
      reader.GetNext(out long type_id, out bool isnull);
      if (!isnull)
        TypeId = GetTypeId(type_id);
      else
        TypeId = ClientTypeId.tVoid;
      reader.GetNext(out type_id, out isnull);
      // The object type id is cast straight to ClientObjTypeId, with no mapping through GetTypeId.
      if (!isnull)
        ObjTypeId = (ClientObjTypeId)(int)type_id;
      else
        ObjTypeId = ClientObjTypeId.tUnknown;
      reader.GetNext(out ColnElemType);
      reader.GetNext(out type_id, out isnull);
      if (!isnull)
        ColnElemTypeId = GetTypeId(type_id);
      else
        ColnElemTypeId = ClientTypeId.tString;
      reader.GetNext(out type_id, out isnull);
      if (!isnull)
        ColnElemObjTypeId = (ClientObjTypeId)(int)type_id;
      else
        ColnElemObjTypeId = ClientObjTypeId.tUnknown;
      // Extra trailing fields are skipped so the reader ends past this record. A count of 9 skips
      // 2, and a count below 7 skips none.
      int skipnum = size - 7;
      for (int i = 0; i < skipnum; i++)
        reader.SkipNext();
    }
  }

}
