using InterSystems.XEP.Metadata;

namespace InterSystems.XEP.Internal
{
	/// <summary>
	/// Type codes a FieldInfo keeps in typeCode; the base class AbstractFieldInfo reads the same
	/// field with its TYPE_ constants, so each code is that constant.
	/// </summary>
	sealed partial class TypeMap
	{
		internal const int BOOLEAN = AbstractFieldInfo.TYPE_BOOLEAN;
		internal const int SBYTE = AbstractFieldInfo.TYPE_SBYTE;
		internal const int BYTE = AbstractFieldInfo.TYPE_BYTE;
		internal const int SHORT = AbstractFieldInfo.TYPE_INT16;
		internal const int USHORT = AbstractFieldInfo.TYPE_UINT16;
		internal const int INT = AbstractFieldInfo.TYPE_INT32;
		internal const int UINT = AbstractFieldInfo.TYPE_UINT32;
		internal const int LONG = AbstractFieldInfo.TYPE_INT64;
		internal const int ULONG = AbstractFieldInfo.TYPE_UINT64;
		internal const int FLOAT = AbstractFieldInfo.TYPE_SINGLE;
		internal const int DOUBLE = AbstractFieldInfo.TYPE_DOUBLE;
		internal const int CHAR = AbstractFieldInfo.TYPE_CHAR;
		internal const int STRING = AbstractFieldInfo.TYPE_STRING;
		internal const int TIMESTAMP = AbstractFieldInfo.TYPE_DATETIME;
		internal const int DECIMAL = AbstractFieldInfo.TYPE_DECIMAL;
		internal const int GUID = AbstractFieldInfo.TYPE_GUID;
		internal const int URI = AbstractFieldInfo.TYPE_URI;
		internal const int VERSION = AbstractFieldInfo.TYPE_VERSION;
		internal const int ENUM = AbstractFieldInfo.TYPE_ENUM;
		internal const int OBJECT = AbstractFieldInfo.TYPE_OBJECT;
		// Set for an interface field when no resolver gives its implementation.
		internal const int TYPENOTFOUND = AbstractFieldInfo.TYPE_INTERFACE;
		internal const int SERIALIZED = AbstractFieldInfo.TYPE_SERIALIZED;
		internal const int LIST = AbstractFieldInfo.TYPE_LIST;
		internal const int DICTIONARY = AbstractFieldInfo.TYPE_DICTIONARY;
	}

	/// <summary>
	/// The same type codes as the schemas read them. BYTE is the signed byte, UBYTE the unsigned.
	/// </summary>
	static class InternalTypeCode
	{
		internal const int BOOLEAN = AbstractFieldInfo.TYPE_BOOLEAN;
		internal const int BYTE = AbstractFieldInfo.TYPE_SBYTE;
		internal const int UBYTE = AbstractFieldInfo.TYPE_BYTE;
		internal const int SHORT = AbstractFieldInfo.TYPE_INT16;
		internal const int USHORT = AbstractFieldInfo.TYPE_UINT16;
		internal const int INT = AbstractFieldInfo.TYPE_INT32;
		internal const int UINT = AbstractFieldInfo.TYPE_UINT32;
		internal const int LONG = AbstractFieldInfo.TYPE_INT64;
		internal const int ULONG = AbstractFieldInfo.TYPE_UINT64;
		internal const int FLOAT = AbstractFieldInfo.TYPE_SINGLE;
		internal const int DOUBLE = AbstractFieldInfo.TYPE_DOUBLE;
		internal const int CHAR = AbstractFieldInfo.TYPE_CHAR;
		internal const int STRING = AbstractFieldInfo.TYPE_STRING;
		internal const int TIMESTAMP = AbstractFieldInfo.TYPE_DATETIME;
		internal const int DECIMAL = AbstractFieldInfo.TYPE_DECIMAL;
		// An array field keeps its items' code (FieldInfo.setInfo): a class's is OBJECT, an interface's
		// with no resolver INTERFACE. A persistent class's items have OBJECT too, so no field has
		// PERSISTENT_TYPE's code.
		internal const int ARRAY = AbstractFieldInfo.TYPE_OBJECT;
		internal const int IREAD = AbstractFieldInfo.TYPE_INTERFACE;
		internal const int PERSISTENT_TYPE = 27;
	}
}
