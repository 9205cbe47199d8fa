/*
 * Links one reflected .NET field to its schema node and a TypeMap code, then reads and writes that
 * field's value through IRIS list readers and builders. CreateFieldInfo classifies the field with
 * setInfo. Arrays are reduced to their element type and rank, fields marked Serialized get their
 * own code, dictionaries and lists get nested FieldInfo entries for their generic arguments,
 * interfaces are resolved through the persister's resolver, and all other types are mapped by
 * getCode. Codes up to and including ENUM are read and written directly by ReadWrapper and
 * WritePrimitive; higher codes go through the base class's array, value, list and map helpers or
 * the schema. Reflection and I/O exceptions are rethrown as XEPException with the original
 * message.
 */
using System;
using System.Reflection;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

using InterSystems.Data.IRISClient.List;

using InterSystems.XEP.Attributes;
using InterSystems.XEP.Metadata;

namespace InterSystems.XEP.Internal
{
sealed class FieldInfo : AbstractFieldInfo
{
	public FieldInfo(String name, AbstractSchema schema, String origin, bool isGenerated, bool isIdentity)
		: base(name, schema, origin, isGenerated, isIdentity) { }

    /// <summary>
    /// The reflected member used for getting and setting values. Nested key, value and item entries
    /// set it to null once they are classified.
    /// </summary>
    internal System.Reflection.FieldInfo field;

    /// <summary>
    /// The lock on the type object lets only one creation run at a time. Fields declared as Object
    /// are rejected because they have no type to map.
    /// </summary>
    public static FieldInfo CreateFieldInfo(EventPersister persister, System.Reflection.FieldInfo field, AbstractSchema schema, string origin, bool isGenerated, bool isIdentity)
    {
        lock (typeof(FieldInfo))
        {
            Type ttype = field.FieldType;
            if (ttype == typeof(Object))
            {
                throw new XEPException(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_OBJECT_INVALID);
            }
            FieldInfo vFInfo = new FieldInfo(field.Name, schema, origin, isGenerated, isIdentity);
            vFInfo.setInfo(persister, field, ttype);
            // Depends on TypeMap keeping the scalar codes below ENUM, so enums are not primitive
            // even though the ≤ ENUM paths handle them.
            vFInfo.isPrimitive = vFInfo.typeCode < TypeMap.ENUM;
            return vFInfo;
        }
    }

    /// <summary>
    /// ttype is the declared type, while _type becomes the array element type. The dictionary and
    /// list checks test _type, so an array of lists is still classified as a list, with arrayDim
    /// kept.
    /// </summary>
    private void setInfo(EventPersister persister, System.Reflection.FieldInfo f, Type ttype)
    {
        lock (this)
        {
            field = f;
            _type = ttype;
            if (ttype.IsArray)
            {
                arrayDim = ttype.GetArrayRank();
                Type vType = TypeMap.getArrayType(ttype);
                _type = vType;
                typeCode = getCode(vType);
            }
            // A Serialized field returns here, before the collection checks, so a serialized list
            // or array is stored as one blob.
            if (TypeMap.annotatedWith(field, typeof(Serialized)))
            {
                typeCode = TypeMap.SERIALIZED;
                return;
            }

            if (typeof(IDictionary).IsAssignableFrom(_type))
            {
                processDictionaryType(persister, field, ttype, schema);
                return;
            }
            if (typeof(IList).IsAssignableFrom(_type))
            {
                processListType(persister, field, ttype, schema);
                return;
            }

            if (_type.IsInterface)
            {
                // The resolved implementation type goes back through setInfo, so it is classified
                // by the same rules as a declared type.
                if (persister.GetInterfaceResolver() != null)
                {
                    setInfo(persister, field, getImplementationType(field, persister.GetInterfaceResolver()));
                    return;
                }
                typeCode = TypeMap.TYPENOTFOUND;
                return;
            }
            if (TypeMap.annotatedWith(field, typeof(Serialized)))
            {
                typeCode = TypeMap.SERIALIZED;
                return;
            }
            typeCode = getCode(_type);
        }
    }

    /// <summary>
    /// Nullable types are unwrapped first, so int? maps to INT. Any type not matched, including
    /// user classes, maps to OBJECT.
    /// </summary>
    private static int getCode(Type dotNetType)
    {
        if (dotNetType.IsGenericType && dotNetType.GetGenericTypeDefinition() == typeof(Nullable<>))
            dotNetType = dotNetType.GetGenericArguments()[0];
        if (dotNetType == typeof(Array))
            dotNetType = dotNetType.GetElementType();

        if (dotNetType == typeof(String))
            return TypeMap.STRING;
        if (dotNetType == typeof(Boolean))
            return TypeMap.BOOLEAN;
        if (dotNetType == typeof(Int32))
            return TypeMap.INT;
        if (dotNetType == typeof(UInt32))
            return TypeMap.UINT;
        if (dotNetType == typeof(Int64))
            return TypeMap.LONG;
        if (dotNetType == typeof(UInt64))
            return TypeMap.ULONG;
        if (dotNetType == typeof(Int16))
            return TypeMap.SHORT;
        if (dotNetType == typeof(UInt16))
            return TypeMap.USHORT;
        if (dotNetType == typeof(Single))
            return TypeMap.FLOAT;
        if (dotNetType == typeof(Double))
            return TypeMap.DOUBLE;
        if (dotNetType == typeof(byte))
            return TypeMap.BYTE;
        if (dotNetType == typeof(SByte))
            return TypeMap.SBYTE;
        if (dotNetType == typeof(Char))
            return TypeMap.CHAR;
        if (dotNetType == typeof(DateTime))
            return TypeMap.TIMESTAMP;
        if (dotNetType == typeof(Decimal))
            return TypeMap.DECIMAL;
        if (dotNetType == typeof(Guid))
            return TypeMap.GUID;
        if (dotNetType == typeof(Uri))
            return TypeMap.URI;
        if (dotNetType == typeof(Version))
            return TypeMap.VERSION;
        if (dotNetType == typeof(Enum) || dotNetType.IsEnum)
            return TypeMap.ENUM;

        return TypeMap.OBJECT;
    }

    /// <summary>
    /// The schema must be an ArraySchema, or the cast throws. For arrays of lists, the items schema
    /// of the outer array is used. Example: List&lt;string&gt; gives one nested entry typed as
    /// string.
    /// </summary>
    private void processListType(EventPersister persister, System.Reflection.FieldInfo fieldAttr, Type type, AbstractSchema arraySchema)
    {
        if(type.IsArray) 
        {
            type = type.GetElementType();
            arraySchema = ((ArraySchema)schema).itemsSchema;
        }

        Type[] genericTypes = type.GetGenericArguments();

        typeCode = TypeMap.LIST;
        nestedTypes = new FieldInfo[1];
        nestedTypes[0] = new FieldInfo(fieldAttr.Name, ((ArraySchema)arraySchema).itemsSchema, origin, false, false);

        // The nested entry is classified with the real reflected field so attribute checks still
        // work. Its field is then cleared, because it describes elements, not a member of an
        // object.
        nestedTypes[0].setInfo(persister, fieldAttr, genericTypes[0]);
        nestedTypes[0].field = null;
    }

    /// <summary>
    /// Same pattern as processListType, but with a MapSchema: entry 0 is the key type from
    /// genericTypes[0] and entry 1 is the value type from genericTypes[1].
    /// </summary>
    private void processDictionaryType(EventPersister persister, System.Reflection.FieldInfo fieldAttr, Type type, AbstractSchema mapSchema)
    {
        if (type.IsArray)
        {
            type = type.GetElementType();
            mapSchema = ((ArraySchema)schema).itemsSchema;
        }
        Type[] genericTypes = type.GetGenericArguments();

        typeCode = TypeMap.DICTIONARY;
        nestedTypes = new FieldInfo[2];
        nestedTypes[0] = new FieldInfo(fieldAttr.Name, ((MapSchema)mapSchema).keySchema, origin, false, false);
        nestedTypes[0].setInfo(persister, fieldAttr, genericTypes[0]);
        nestedTypes[0].field = null;

        nestedTypes[1] = new FieldInfo(fieldAttr.Name, ((MapSchema)mapSchema).valuesSchema, origin, false, false);
        nestedTypes[1].setInfo(persister, fieldAttr, genericTypes[1]);
        nestedTypes[1].field = null;
    }

    private Type getImplementationType(System.Reflection.FieldInfo field, InterfaceResolver interfaceResolver)
    {
        if (interfaceResolver == null)
            return null;
        Type vType = field.FieldType;
        if (vType.IsArray)
            vType = TypeMap.getArrayType(vType);
        return interfaceResolver.GetImplementationType(field.DeclaringType, field.Name, vType);
    }

    /// <summary>
    /// Array fields are returned as they are, except char arrays, which become a string: {'h','i'}
    /// becomes "hi". Serialized fields return their BinaryFormatter bytes.
    /// </summary>
    internal override object Get(object obj)
	{
		if (obj == null)
            return null;

        try
        {
            if (GetArrayDim() > 0) 
            {
                Object val = field.GetValue(obj);
                if (typeCode == TypeMap.CHAR)
                    return new string((char[])val);
                return val;
            }
                
            if (typeCode == TypeMap.SERIALIZED)
                return getSerialized(obj);
            return field.GetValue(obj);
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
	}

    /// <summary>
    /// A null field value gives null instead of an empty byte array.
    /// </summary>
    private byte[] getSerialized(object obj)
    {
        try
        {
            Object value = field.GetValue(obj);
            if (value == null)
                return null;
            System.IO.MemoryStream ms = new System.IO.MemoryStream();
            BinaryFormatter bf = new BinaryFormatter();
            bf.Serialize(ms, value);
            return ms.ToArray();
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
    }

    internal override string GetDeclaringClassName()
	{
        return field.DeclaringType.FullName;
	}

    /// <summary>
    /// Reads the next list item and stores it directly for scalar and enum codes. A char is sent as
    /// a string: null or empty becomes '\0', otherwise the first character is used. An empty enum
    /// string leaves the field unchanged; otherwise the name is parsed with Enum.Parse.
    /// </summary>
    internal override void ReadWrapper(IRISListReader vList, Object obj)
	{
        if (typeCode == TypeMap.STRING) // readString
        {
            field.SetValue(obj, vList.GetString());
            return;
        }
        if (typeCode == TypeMap.INT) // readInt
        {
            field.SetValue(obj, vList.getInt32());
            return;
        }
        if (typeCode == TypeMap.LONG) // readLong
        {
            field.SetValue(obj, vList.getInt64());
            return;
        }
        if (typeCode == TypeMap.UINT)
        {
            field.SetValue(obj, vList.getUInt32());
            return;
        }
        if (typeCode == TypeMap.ULONG)
        {
            field.SetValue(obj, vList.getUInt64());
            return;
        }
        if (typeCode == TypeMap.DOUBLE) // readDouble
        {
            field.SetValue(obj, vList.getDoubleW());
            return;
        }
        if (typeCode == TypeMap.FLOAT) // readFloat
        {
            field.SetValue(obj, vList.getSingle());
            return;
        }
        if (typeCode == TypeMap.SHORT)
        {
            field.SetValue(obj, vList.getInt16());
            return;
        }
        if (typeCode == TypeMap.USHORT)
        {
            field.SetValue(obj, vList.getUInt16());
            return;
        }
        if (typeCode == TypeMap.TIMESTAMP) // readTimestamp
        {
            field.SetValue(obj, vList.GetTimestamp());
            return;
        }
        if (typeCode == TypeMap.DECIMAL)
        {
            field.SetValue(obj, vList.getDecimal());
            return;
        }
        if (typeCode == TypeMap.BOOLEAN) // readBoolean
        {
            field.SetValue(obj, vList.getBooleanW());
            return;
        }
        if (typeCode == TypeMap.BYTE) // readByte
        {
            field.SetValue(obj, vList.getByteW());
            return;
        }
        if (typeCode == TypeMap.SBYTE) // readByte
        {
            field.SetValue(obj, vList.getSByteW());
            return;
        }

        if (typeCode == TypeMap.CHAR) // readChar
        {
            String val = vList.GetString();
            char c;
            if (val == null || val.Length == 0)
                c = (char)0;
            else
                c = val[0];
            field.SetValue(obj, c);
            return;
        }
        if (typeCode == TypeMap.ENUM)
        {
            String value = vList.GetString();
            if (String.IsNullOrEmpty(value))
                return;
            field.SetValue(obj, Enum.Parse(_type, value));
            return;
        }
        if (typeCode == TypeMap.GUID)
        {
            field.SetValue(obj, vList.getGuid());
            return;
        }
        if (typeCode == TypeMap.URI)
        {
            field.SetValue(obj, vList.getUri());
            return;
        }
        if (typeCode == TypeMap.VERSION)
        {
            field.SetValue(obj, vList.getVersion());
            return;
        }
        // Any code not matched above, such as OBJECT, reaches this throw, so callers must send
        // only codes up to ENUM here.
        throw new XEPException("Unknown type: " + typeCode);
	}

    /// <summary>
    /// Char arrays arrive as one string. All other arrays arrive as one byte blob: byte arrays are
    /// returned as they are, and other types are parsed as a nested list whose item count sets the
    /// array length.
    /// </summary>
    protected override Object Read1DimArray(IRISListReader vList, EventPersister persister)
	{
        try
        {
            if (typeCode == TypeMap.CHAR)
            {
                String val = vList.GetString();
                if (val == null)
                    return null;
                return val.ToCharArray();
            }
            byte[] buffer = vList.GetByteArray();
            if (buffer == null)
                return null;
            if (typeCode == TypeMap.BYTE)
            {
                return buffer;
            }
            IRISListReader reader = new IRISListReader(buffer, buffer.Length, (Encoding)null);
            int len = reader.count();

            Array result = Array.CreateInstance(_type, len);
            if (typeCode == TypeMap.STRING)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.GetString(), index);
            else if (typeCode == TypeMap.INT)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getInt32(), index);
            else if (typeCode == TypeMap.LONG)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getInt64(), index);
            else if (typeCode == TypeMap.SHORT)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getInt16(), index);
            else if (typeCode == TypeMap.UINT)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getUInt32(), index);
            else if (typeCode == TypeMap.ULONG)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getUInt64(), index);
            else if (typeCode == TypeMap.USHORT)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getUInt16(), index);
            else if (typeCode == TypeMap.DOUBLE)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getDoubleW(), index);
            else if (typeCode == TypeMap.FLOAT)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getSingle(), index);
            else if (typeCode == TypeMap.OBJECT)
                for (int index = 0; index < len; index++)
                    result.SetValue(ReadObjectType(reader, persister), index);
            else if (typeCode == TypeMap.DECIMAL)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getDecimal(), index);
            else if (typeCode == TypeMap.BOOLEAN)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getBooleanW(), index);
            else if (typeCode == TypeMap.GUID)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getGuid(), index);
            else if (typeCode == TypeMap.URI)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getUri(), index);
            else if (typeCode == TypeMap.VERSION)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getVersion(), index);
            else if (typeCode == TypeMap.SBYTE)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.getSByte(), index);
            else if (typeCode == TypeMap.TIMESTAMP)
                for (int index = 0; index < len; index++)
                    result.SetValue(reader.GetTimestamp(), index);
            else if (typeCode == TypeMap.ENUM) 
            {
                // For enums the element type is replaced by TypeMap.getArrayType's result and the
                // array is created again. Empty strings become null elements, and other values are
                // parsed by name.
                _type = TypeMap.getArrayType(_type);
                result = Array.CreateInstance(_type, len);
                for (int index = 0; index < len; index++)
                {
                    String value = reader.GetString();
                    if (String.IsNullOrEmpty(value))
                    {
                        result.SetValue(null, index);
                        continue;
                    }
                    result.SetValue(Enum.Parse(_type, value), index);
                }
            }
            else if (typeCode == TypeMap.DICTIONARY)
                for (int index = 0; index < len; index++)
                    result.SetValue(ReadDictionary(reader, persister), index);
            else if (typeCode == TypeMap.LIST)
                for (int index = 0; index < len; index++)
                    result.SetValue(ReadList(reader, persister), index);
            return result;
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
	}

    /// <summary>
    /// Reads an inner list of rows, each one a 1-dimensional array. The result is sized from the
    /// first row: two rows of three give a [2,3] array. With no rows, result is never created and
    /// null is returned.
    /// </summary>
    protected override Object Read2DimArray(IRISListReader vList, EventPersister persister)
    {
        IRISListReader reader = null;
        reader = vList.getInnerList();

        if (reader == null)
            return null;

        int len1 = reader.count();
        Array result = null;
        for (int index = 0; index < len1; index++)
        {
            Array part = (Array)Read1DimArray(reader, persister);
            if (result == null)
                result = Array.CreateInstance(_type, len1, part.Length);
            for (int index1 = 0; index1 < part.Length; index1++)
                result.SetValue(part.GetValue(index1), index, index1);
        }
        return result;
    }

    /// <summary>
    /// Returns the declared field type, for example int[] for an array field, unlike _type, which
    /// holds the element type.
    /// </summary>
    internal override Type GetType()
    {
        return field.FieldType;
    }

    private static Object GetValue(System.Reflection.FieldInfo field, Object obj)
	{
        try
        {
            return field.GetValue(obj);
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
	}

    /// <summary>
    /// Scalar and enum codes are stored inside ReadWrapper and return early. Arrays and complex
    /// values are read first and then set here in one step.
    /// </summary>
    internal override void Read(IRISListReader vList, EventPersister persister, Object obj)
    {
        Object fieldValue = null;
        if (arrayDim > 0)
        {
            fieldValue = ReadArray(vList, persister);
        }
        else
        {
            if (typeCode <= TypeMap.ENUM)
            {
                ReadWrapper(vList, obj);
                return;
            }
            fieldValue = ReadValue(vList, persister, obj);
        }
        try
        {
            field.SetValue(obj, fieldValue);
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
	}

    /// <summary>
    /// Only codes up to ENUM are accepted; complex values must go through Set.
    /// </summary>
    internal override void SetWrapper(Object obj, Object value)
	{
        if (typeCode > TypeMap.ENUM)
        {
            throw new XEPException(String.Format(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID, typeCode));
        }

        field.SetValue(obj, value);
    }

    /// <summary>
    /// Reverses Get: serialized bytes are deserialized, and a string for a 1-dimensional char array
    /// is split back into characters. For a null string, ToCharArray throws and the error is
    /// rethrown as XEPException.
    /// </summary>
    internal override void Set(Object obj, Object value)
	{
        try
        {
            if (typeCode == TypeMap.SERIALIZED)
            {
                if (value == null)
                {
                    field.SetValue(obj, null);
                    return;
                }
                System.IO.MemoryStream ms = new System.IO.MemoryStream((byte[])value);
                BinaryFormatter bf = new BinaryFormatter();
                field.SetValue(obj, bf.Deserialize(ms));
            }
            else if (GetArrayDim() == 0 && typeCode <= TypeMap.ENUM)
            {
                SetWrapper(obj, value);
            }
            else if (GetArrayDim() == 1 && typeCode == TypeMap.CHAR)
            {
                String val = (String)value;
                field.SetValue(obj, val.ToCharArray());
            }
            else
                field.SetValue(obj, value);
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
    }

    /// <summary>
    /// Sends each kind to the matching writer: arrays to WriteArray, codes up to ENUM to
    /// WritePrimitive, objects to the schema, lists and dictionaries to the base helpers, and
    /// serialized values to PrimitiveSchema.
    /// </summary>
    internal override void Write(Object obj, IRISListBuilder vList, EventPersister persister)
    {
        if (arrayDim > 0)
        {
            WriteArray(GetValue(field, obj), vList, persister);
            return;
        }
        else
        {
            if (typeCode <= TypeMap.ENUM)
            {
                WritePrimitive(obj, vList);
                return;
            }
            Object value = GetValue(field, obj);
            if (typeCode == TypeMap.OBJECT)
            {
                try
                {
                    schema.Write(value, vList, persister);
                }
                catch (XEPException ex)
                {
                    // A reference-store failure is thrown again with this field's name and
                    // declaring class added; every other XEPException passes through unchanged.
                    if (ex.Message.Contains("Unable to store reference: class "))
                    {
                        // Add context
                        throw new XEPException(string.Format(XEPMessage.XEP_STORE_REFERENCE_FIELD_IDKEY_NOT_USER_ASSIGNED,
                            ex.Message, field.Name, GetDeclaringClassName()));
                    }
                    throw;
                }
                return;
            }

            if (typeCode == TypeMap.LIST)
            {
                WriteList(value as IList, vList, persister);
                return;
            }

            if (typeCode == TypeMap.DICTIONARY)
            {
                WriteMap(value as IDictionary, vList, persister);
                return;
            }

            if (typeCode == TypeMap.SERIALIZED)
            {
                PrimitiveSchema.WriteSerialized(value, vList);
                return;
            }

            throw new XEPException(string.Format(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID, "typeCode" ));
        }
    }

    /// <summary>
    /// A null owner object or a null field value writes a list null.
    /// </summary>
    internal override void WritePrimitive(Object obj, IRISListBuilder vList)
	{
        if (obj == null)
        {
            vList.SetNull();
            return;
        }
        Object value = GetValue(field, obj);
        try
        {
            if (value == null)
            {
                vList.SetNull();
                return;
            }
            switch (typeCode)
            {
                case TypeMap.BOOLEAN:
                    vList.Set((Boolean)value);
                    break;
                case TypeMap.SBYTE:
                    // Unsigned and small types are widened into a signed type that can hold every
                    // value: sbyte to short, ushort to int, and uint to long. Example: a uint of
                    // 4000000000 is written as the long 4000000000.
                    vList.Set((short)(sbyte)value);
                    break;
                case TypeMap.BYTE:
                    vList.Set((byte)value);
                    break;
                case TypeMap.SHORT:
                    vList.Set((Int16)value);
                    break;
                case TypeMap.USHORT:
                    vList.Set((int)(ushort)value);
                    break;
                case TypeMap.INT:
                    vList.Set((Int32)value);
                    break;
                case TypeMap.UINT:
                    vList.Set((long)(uint)value);
                    break;
                case TypeMap.LONG:
                    vList.Set((Int64)value);
                    break;
                case TypeMap.ULONG:
                    vList.Set((ulong)value);
                    break;
                case TypeMap.FLOAT:
                    vList.Set((float)value);
                    break;
                case TypeMap.DOUBLE:
                    vList.Set((Double)value);
                    break;
                // Char, Uri, Version, Guid and enum values are written as strings. Enums are
                // written by name, which ReadWrapper parses back with Enum.Parse.
                case TypeMap.CHAR:
                    vList.Set(((Char)value).ToString());
                    break;
                case TypeMap.STRING:
                    vList.Set((String)value);
                    break;
                case TypeMap.DECIMAL:
                    vList.Set((Decimal)value);
                    break;
                case TypeMap.URI:
                    vList.Set(((Uri)value).ToString());
                    break;
                case TypeMap.TIMESTAMP:
                    vList.SetTimestamp((DateTime)value);
                    break;
                case TypeMap.VERSION:
                    vList.Set(((Version)value).ToString());
                    break;
                case TypeMap.GUID:
                    vList.Set(((Guid)value).ToString());
                    break;
                case TypeMap.ENUM:
                    vList.Set(((Enum)value).ToString());
                    break;
            }
        }
        catch (Exception e)
        {
            throw new XEPException(e.Message);
        }
	}

}

}
