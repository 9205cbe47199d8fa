/*
 * Converts field values between .NET objects and the IRIS list encoding, covering scalars, arrays
 * of one to five dimensions, lists, dictionaries, sets, nested objects and binary-serialized
 * values. Reads and writes dispatch on typeCode and arrayDim, which subclasses fill in.
 * Collections recurse through the nestedTypes descriptors' ReadObjectOrWrapper and
 * WriteObjectOrWrapper, and nested objects are handed to the schema. Each extra array dimension,
 * and each dictionary entry, becomes its own nested sub-list; list and array contents are nested
 * as one element. Writers borrow temporary builders with persister.getList and hand them back with
 * recycleList. Readers that honour the persister's skip flags still advance past the element and
 * return null, so the reader stays aligned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using InterSystems.Data.IRISClient.List;
using InterSystems.XEP.Internal;

namespace InterSystems.XEP.Metadata
{
    /// <summary>
    /// Abstract implementation of a FieldInfo, where subclasses will wrap a concrete representation
    /// of a Field in terms of Reflection, eg: System.Reflection.FieldInfo, System.Reflection.PropertyInfo,
    /// Alphora.Dataphor.DAE.Client.Schema.IProperty.
    /// This class deals mostly with handling arrays.
    /// WARNING: This class is part of XEP internal implementation. Do not use it directly. It may change at any time.
    /// </summary>
    internal abstract class AbstractFieldInfo
    {
        /// <summary>
        /// Scalar kinds come first: codes up to TYPE_MAX_WRAPPER (0 through 18, boolean to enum)
        /// are read and written as single values by ReadWrapper and WriteWrapper, while higher
        /// codes go to object, collection or serialized handling.
        /// </summary>
        internal const int TYPE_BOOLEAN = 0;
        internal const int TYPE_SBYTE = 1;
        internal const int TYPE_BYTE = 2;
        internal const int TYPE_INT16 = 3;
        internal const int TYPE_UINT16 = 4;
        internal const int TYPE_INT32 = 5;
        internal const int TYPE_UINT32 = 6;
        internal const int TYPE_INT64 = 7;
        internal const int TYPE_UINT64 = 8;
        internal const int TYPE_SINGLE = 9;
        internal const int TYPE_DOUBLE = 10;
        internal const int TYPE_CHAR = 11;
        internal const int TYPE_STRING = 12;
        internal const int TYPE_DATETIME = 13;
        internal const int TYPE_DECIMAL = 14;
        internal const int TYPE_GUID = 15;
        internal const int TYPE_URI = 16;
        internal const int TYPE_VERSION = 17;
        internal const int TYPE_ENUM = 18;
        internal const int TYPE_OBJECT = 19;
        internal const int TYPE_INTERFACE = 20;
        internal const int TYPE_SERIALIZED = 21;
        internal const int TYPE_LIST = 22;
        internal const int TYPE_DICTIONARY = 24;

        /// <summary>
        /// Dispatch in ReadObjectOrWrapper, ReadValue and WriteObjectOrWrapper compares typeCode
        /// against TYPE_MAX_WRAPPER with &lt;=, so moving a code across 18 changes which path
        /// handles it.
        /// </summary>
        internal const int TYPE_MAX_WRAPPER = 18;
        internal const int TYPE_MAX_PRIMITIVE = 18;
        internal const int TYPE_MAX_AVRO_PRIMITIVE = 12;
        internal const int TYPE_MAX_OBJECT = 18; // SERIALIZED, OBJECT, INTERFACE, LIST, DICTIONARY cannot be a wrapper, so: <= MAX_WRAPPER
        internal const int TYPE_MAX_AVRO_LOGICAL = 14;
        internal const int TYPE_MAX_AVRO_NAMED = 24;

        /// <summary>
        /// Field name, also inserted into the error message raised when an object-array element
        /// cannot be stored as a reference.
        /// </summary>
        internal readonly String name;
        /// <summary>
        /// Used for nested objects: ReadObjectType and WriteObjectOrWrapper call it directly, and
        /// object-array writers cast it to ArraySchema to reach itemsSchema, so array fields of
        /// objects must carry an ArraySchema.
        /// </summary>
        internal readonly AbstractSchema schema;
        internal readonly String origin;
        internal readonly bool isGenerated;

        internal bool isIdentity; // set by subclasses if the field is part of the IDKey
        internal bool isPrimitive;
        /// <summary>
        /// Runtime type used to build results: the element type given to Array.CreateInstance for
        /// arrays, the concrete collection type for lists, dictionaries and sets, and the enum type
        /// given to Enum.Parse.
        /// </summary>
        internal Type _type;
        /// <summary>
        /// Element descriptors for collections: index 0 is the item type of a list or set, or the
        /// key type of a dictionary, and index 1 is the dictionary's value type.
        /// </summary>
        internal Internal.FieldInfo[] nestedTypes;
        internal int typeCode; // this will speed up the switches
        /// <summary>
        /// Readers and writers handle only 1 through 5; any other nonzero value ends in an
        /// XEPException.
        /// </summary>
        internal int arrayDim; // the array dimension for this type (0=no array)

        abstract internal object Get(object obj);

        abstract internal string GetDeclaringClassName();

        internal AbstractFieldInfo(String name, AbstractSchema schema, String origin, bool isGenerated, bool isIdentity)
        {
            this.name = name;
            this.schema = schema;
            this.origin = origin;
            this.isGenerated = isGenerated;
            this.typeCode = TYPE_BOOLEAN;
            // the implementation needs to properly populate `typeCode` and `arrayDim`
            // for the base class is pass the validation in the constructors
            this.isIdentity = isIdentity;
            this.isPrimitive = false;
            this.arrayDim = 0;
        }

        internal int GetArrayDim()
        {
            return arrayDim;
        }

        internal String GetName()
        {
            return name;
        }

        internal String GetOrigin()
        {
            return origin;
        }

        internal virtual AbstractSchema GetSchema()
        {
            return this.schema;
        }

        /// <summary>
        /// Reads one array-valued element and returns the built array, or null when it is skipped,
        /// absent or has no elements. The dimension decides which reader runs; the higher
        /// dimensions peel one nested list level and delegate to the next lower reader.
        /// </summary>
        internal Object ReadArray(IRISListReader vList, EventPersister persister)
        {
            try
            {
                // A skipped array is still consumed with next() so that the following field is
                // read from the right position.
                if (persister.SkipArrays())
                {
                    vList.next();
                    return null;
                }

                // A serialized field is stored as a single byte value and bypasses the dimension
                // switch.
                if (typeCode == TYPE_SERIALIZED)
                    return ReadSerialized(vList.GetByteArray(), persister);

                switch (arrayDim)
                {
                    case 1:
                        return Read1DimArray(vList, persister);
                    case 2:
                        return Read2DimArray(vList, persister);
                    case 3:
                        return Read3DimArray(vList, persister);
                    case 4:
                        return Read4DimArray(vList, persister);
                    case 5:
                        return Read5DimArray(vList, persister);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including an XEPException from nested reads, is rethrown as a new
                // XEPException that carries only the original message and no inner exception.
                throw new XEPException(ex.Message);
            }

            // Reached only when arrayDim is outside 1 to 5, 0 included.
            throw new XEPException(XEPMessage.XEP_OBJECT_MAPPER_ARRAY_DIMENSIONS);
        }

        abstract protected Object Read1DimArray(IRISListReader vList, EventPersister persister);

        abstract protected Object Read2DimArray(IRISListReader vList, EventPersister persister);

        /// <summary>
        /// Rebuilds a 3-D array from a list of 2-D slices, where slice i fills plane i of the
        /// result.
        /// </summary>
        private Object Read3DimArray(IRISListReader vList, EventPersister persister)
        {
            IRISListReader oneDList = null;
            try
            {
                // An exception from getInnerList is discarded and treated like a missing nested
                // list, so the method returns null.
                oneDList = vList.getInnerList();
            }
            catch (Exception) { }
            if (oneDList == null)
                return null;

            // size1 is the entry count of the outer list; each iteration calls Read2DimArray on
            // that same reader, which consumes the next slice.
            int size1 = oneDList.count();
            Object result = null;
            for (int i = 0; i < size1; i++)
            {
                Object twoDimArray = Read2DimArray(oneDList, persister);
                // The result is sized from the first slice, e.g. two slices of 2x3 give a 2x2x3
                // array; later slices are copied index by index into that shape.
                if (result == null)
                    result = Array.CreateInstance(_type, size1, ((Array) twoDimArray).GetLength(0),
                        ((Array) twoDimArray).GetLength(1));
                // A null slice leaves its plane at the element type's default values.
                if (twoDimArray != null)
                {
                    for (int j = ((Array) twoDimArray).GetLowerBound(0);
                         j <= ((Array) twoDimArray).GetUpperBound(0);
                         j++)
                    {
                        for (int k = ((Array) twoDimArray).GetLowerBound(1);
                             k <= ((Array) twoDimArray).GetUpperBound(1);
                             k++)
                        {
                            ((Array) result).SetValue(((Array) twoDimArray).GetValue(j, k), i, j, k);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same scheme one level up: each outer entry is a 3-D array read by Read3DimArray and
        /// copied into plane i of a 4-D result sized from the first entry.
        /// </summary>
        private Object Read4DimArray(IRISListReader vList, EventPersister persister)
        {
            IRISListReader oneDList = null;
            try
            {
                oneDList = vList.getInnerList();
            }
            catch (Exception) { }
            if (oneDList == null)
                return null;

            int size1 = oneDList.count();
            Object result = null;
            for (int i = 0; i < size1; i++)
            {
                Object threeDimArray = Read3DimArray(oneDList, persister);
                if (result == null)
                    result = Array.CreateInstance(_type, size1, ((Array) threeDimArray).GetLength(0),
                        ((Array) threeDimArray).GetLength(1), ((Array) threeDimArray).GetLength(2));
                if (threeDimArray != null)
                {
                    for (int j = ((Array) threeDimArray).GetLowerBound(0);
                         j <= ((Array) threeDimArray).GetUpperBound(0);
                         j++)
                    {
                        for (int k = ((Array) threeDimArray).GetLowerBound(1);
                             k <= ((Array) threeDimArray).GetUpperBound(1);
                             k++)
                        {
                            for (int l = ((Array) threeDimArray).GetLowerBound(2);
                                 l <= ((Array) threeDimArray).GetUpperBound(2);
                                 l++)
                            {
                                ((Array) result).SetValue(((Array) threeDimArray).GetValue(j, k, l), i, j, k, l);
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Same scheme again: each outer entry is a 4-D array from Read4DimArray, copied into plane
        /// i of a 5-D result whose last four lengths come from the first entry.
        /// </summary>
        private Object Read5DimArray(IRISListReader vList, EventPersister persister)
        {
            IRISListReader oneDList = null;
            try
            {
                oneDList = vList.getInnerList();
            }
            catch (Exception) { }
            if (oneDList == null)
                return null;

            int size1 = oneDList.count();
            Object result = null;
            for (int i = 0; i < size1; i++)
            {
                Object fourDimArray = Read4DimArray(oneDList, persister);
                if (result == null)
                    result = Array.CreateInstance(_type, size1, ((Array) fourDimArray).GetLength(0),
                        ((Array) fourDimArray).GetLength(1), ((Array) fourDimArray).GetLength(2),
                        ((Array) fourDimArray).GetLength(3));
                if (fourDimArray != null)
                {
                    for (int j = ((Array) fourDimArray).GetLowerBound(0);
                         j <= ((Array) fourDimArray).GetUpperBound(0);
                         j++)
                    {
                        for (int k = ((Array) fourDimArray).GetLowerBound(1);
                             k <= ((Array) fourDimArray).GetUpperBound(1);
                             k++)
                        {
                            for (int l = ((Array) fourDimArray).GetLowerBound(2);
                             l <= ((Array) fourDimArray).GetUpperBound(2);
                             l++)
                            {
                                for (int m = ((Array) fourDimArray).GetLowerBound(3);
                                 m <= ((Array) fourDimArray).GetUpperBound(3);
                                 m++)
                                {
                                    ((Array) result).SetValue(((Array) fourDimArray).GetValue(j, k, l, m), i, j, k, l, m);

                                }
                            }
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads a list field stored as one nested list of items, mirroring WriteList; returns null
        /// when collections are skipped or no nested list is present.
        /// </summary>
        internal IList ReadList(IRISListReader vList, EventPersister persister)
        {
            // Skipping still consumes the element, and any error from next() is discarded on this
            // path.
            if (persister.SkipCollections())
            {
                try
                {
                    vList.next();
                }
                catch (Exception) { }
                return null;
            }

            IRISListReader innerList = null;
            innerList = vList.getInnerList();
            if (innerList == null)
                return null;

            //if its an interface get a list
            var itemType = _type;
            // The IList interface itself cannot be instantiated, so an ArrayList is created
            // instead; any other _type needs a public parameterless constructor for
            // Activator.CreateInstance.
            if (itemType == typeof(IList))
                itemType = typeof(ArrayList);

            IList list = (IList) Activator.CreateInstance(itemType);
            int itemsTypeCode = nestedTypes[0].typeCode;
            // Items are read until the nested list ends, each through the item descriptor, so
            // nested lists, maps, arrays and objects recurse.
            while (!innerList.isEnd())
                list.Add(nestedTypes[0].ReadObjectOrWrapper(innerList, persister));
            return list;
        }

        /// <summary>
        /// Reads a dictionary stored as a list of [key, value] sub-lists, mirroring WriteMap, into
        /// a new instance of _type.
        /// </summary>
        internal object ReadDictionary(IRISListReader vList, EventPersister persister)
        {
            if (persister.SkipCollections())
            {
                vList.next();
                return null;
            }

            IRISListReader innerList = null;
            innerList = vList.getInnerList();
            if (innerList == null)
                return null;

            var itemType = _type;
            // An IDictionary-typed field is filled as a Hashtable.
            if (itemType == typeof(IDictionary))
                itemType = typeof(Hashtable);

            IDictionary result = (IDictionary) Activator.CreateInstance(itemType);
            // Each entry is its own sub-list read key first and value second; assigning through
            // the indexer means a repeated key keeps the last value read.
            while (!innerList.isEnd())
            {
                IRISListReader innerList2 = null;
                innerList2 = innerList.getInnerList();
                result[nestedTypes[0].ReadObjectOrWrapper(innerList2, persister)] =
                    nestedTypes[1].ReadObjectOrWrapper(innerList2, persister);
            }

            return result;
        }

        /// <summary>
        /// Reads a set field like ReadList, but _type must be HashSet&lt;object&gt; or the cast
        /// fails; duplicate items collapse through HashSet.Add.
        /// </summary>
        object ReadSet(IRISListReader vList, EventPersister persister)
        {
            if (persister.SkipCollections())
            {
                vList.next();
                return null;
            }

            IRISListReader innerList = null;
            innerList = vList.getInnerList();
            if (innerList == null)
                return null;

            var result = (HashSet<object>) Activator.CreateInstance(_type);
            var itemsTypeCode = nestedTypes[0].typeCode;
            while (!innerList.isEnd())
                result.Add(nestedTypes[0].ReadObjectOrWrapper(innerList, persister));
            return result;
        }

        /// <summary>
        /// Reads one collection item or key. Arrays are tested first, so an array of scalars never
        /// reaches ReadWrapper; then scalars, then objects, dictionaries and lists.
        /// </summary>
        private Object ReadObjectOrWrapper(IRISListReader vList, EventPersister persister)
        {
            if (arrayDim > 0)
                return ReadArray(vList, persister);
            if (typeCode <= TYPE_MAX_WRAPPER)
                return ReadWrapper(vList);
            if (typeCode == TYPE_OBJECT)
            {
                // A skipped object is still consumed with next() so the following items stay
                // aligned.
                if (persister.SkipObjects())
                {
                    vList.next();
                    return null;
                }

                return ReadObjectType(vList, persister);
            }

            if (typeCode == TYPE_DICTIONARY)
                return ReadDictionary(vList, persister);
            if (typeCode == TYPE_LIST)
                return ReadList(vList, persister);
            // Serialized and interface codes are not accepted for items and throw here.
            throw new XEPException(String.Format(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID, typeCode));
        }

        abstract internal void ReadWrapper(IRISListReader vList, Object obj);

        internal Object ReadObjectType(IRISListReader vList, EventPersister persister)
        {
            return schema.Read(vList, persister);
        }

        /// <summary>
        /// Rebuilds an object from BinaryFormatter bytes; null bytes or an active object skip give
        /// null.
        /// </summary>
        private Object ReadSerialized(byte[] byteArray, EventPersister persister)
        {
            if (byteArray == null || persister.SkipObjects())
                return null;
            MemoryStream tmp = new MemoryStream();
            tmp.Write(byteArray, 0, byteArray.Length);
            tmp.Flush();
            // Write leaves the stream at its end, and Deserialize reads from the current position,
            // so the stream is rewound first.
            tmp.Position = 0;
            BinaryFormatter bf = new BinaryFormatter();
            return bf.Deserialize(tmp);
        }

        /// <summary>
        /// Single-field read that returns the value: unlike ReadObjectOrWrapper it reaches
        /// serialized values, read with GetBytesXEP, and it does not test SkipObjects before
        /// reading a nested object.
        /// </summary>
        internal Object ReadValue(IRISListReader vList, EventPersister persister, Object obj)
        {
            Object result = null;
            if (arrayDim > 0)
                result = ReadArray(vList, persister);
            else if (typeCode <= TYPE_MAX_WRAPPER)
                result = ReadWrapper(vList);
            else if (typeCode == TYPE_OBJECT)
                result = ReadObjectType(vList, persister);
            else if (typeCode == TYPE_LIST)
                result = ReadList(vList, persister);
            else if (typeCode == TYPE_DICTIONARY)
                result = ReadDictionary(vList, persister);
            else if (typeCode == TYPE_SERIALIZED)
                result = ReadSerialized(vList.GetBytesXEP(), persister);
            else
                throw new XEPException(String.Format(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID, typeCode));
            return result;
        }

        /// <summary>
        /// Maps typeCode to the matching reader call and boxes the result; any code without a
        /// branch throws.
        /// </summary>
        private Object ReadWrapper(IRISListReader vList)
        {
            if (typeCode == TYPE_STRING)
                return vList.GetString();
            if (typeCode == TYPE_INT32)
                return vList.getInt32();
            if (typeCode == TYPE_INT64)
                return vList.getInt64();
            if (typeCode == TYPE_UINT32)
                return vList.getUInt32();
            if (typeCode == TYPE_UINT64)
                return vList.getUInt64();
            if (typeCode == TYPE_DOUBLE)
                return vList.getDoubleW();
            if (typeCode == TYPE_SINGLE)
                return vList.getSingle();
            if (typeCode == TYPE_INT16)
                return vList.getInt16();
            if (typeCode == TYPE_UINT16)
                return vList.getUInt16();
            if (typeCode == TYPE_DATETIME)
                return vList.GetTimestamp();
            if (typeCode == TYPE_DECIMAL)
                return vList.getDecimal();
            if (typeCode == TYPE_BOOLEAN)
                return vList.getBooleanW();
            if (typeCode == TYPE_BYTE)
                return vList.getByte();
            if (typeCode == TYPE_SBYTE)
                return vList.getSByte();
            if (typeCode == TYPE_CHAR)
            {
                var tmp = vList.GetString();
                // Chars are stored as strings; only the first character is kept, and an empty
                // string yields (char)0.
                return tmp.Length == 0 ? (char)0 : tmp[0];
            }
            if (typeCode == TYPE_ENUM)
            {
                var tmp = vList.GetString();
                // Enums are stored by name; a null or empty name reads as null, otherwise
                // Enum.Parse converts it with _type.
                return String.IsNullOrEmpty(tmp) ? null : Enum.Parse(_type, tmp);
            }
            if (typeCode == TYPE_GUID)
                return vList.getGuid();
            if (typeCode == TYPE_URI)
                return vList.getUri();
            if (typeCode == TYPE_VERSION)
                return vList.getVersion();

            throw new XEPException(String.Format(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID, typeCode));
        }

        /// <summary>
        /// Writes one scalar field value in the form ReadWrapper expects back.
        /// </summary>
        internal void WriteWrapper(Object obj, IRISListBuilder vList)
        {
            // Strings are handled before the null check, so a null string goes to Set rather than
            // SetNull.
            if (typeCode == TYPE_STRING)
            {
                vList.Set((String)obj);
                return;
            }

            if (obj == null)
            {
                vList.SetNull();
                return;
            }

            if (typeCode == TYPE_INT32)
            {
                vList.Set((int)(obj));
            }
            else if (typeCode == TYPE_INT64)
            {
                vList.Set((long)(obj));
            }
            else if (typeCode == TYPE_UINT32)
            {
                // uint is widened to long so values above int.MaxValue stay positive, e.g.
                // 4000000000 is written as the long 4000000000.
                vList.Set((long)(uint)(obj));
            }
            else if (typeCode == TYPE_UINT64)
            {
                vList.Set((ulong)(obj));
            }
            else if (typeCode == TYPE_DOUBLE)
            {
                vList.Set((double)(obj));
            }
            else if (typeCode == TYPE_SINGLE)
            {
                vList.Set((float)(obj));
            }
            else if (typeCode == TYPE_INT16)
            {
                vList.Set((short)(obj));
            }
            else if (typeCode == TYPE_UINT16)
            {
                // ushort and sbyte are widened to the next larger signed type, int and short,
                // keeping their numeric value.
                vList.Set((int)(ushort)(obj));
            }
            else if (typeCode == TYPE_DATETIME)
            {
                vList.SetTimestamp((DateTime)(obj));
            }
            else if (typeCode == TYPE_DECIMAL)
            {
                vList.Set((decimal)(obj));
            }
            else if (typeCode == TYPE_ENUM)
            {
                // Enums are written by name, which ReadWrapper parses back with Enum.Parse.
                vList.Set(obj.ToString());
            }
            else if (typeCode == TYPE_BOOLEAN)
            {
                vList.Set((bool)(obj));
            }
            else if (typeCode == TYPE_BYTE)
            {
                vList.Set((byte)(obj));
            }
            else if (typeCode == TYPE_SBYTE)
            {
                vList.Set((short)(sbyte)(obj));
            }
            else if (typeCode == TYPE_CHAR)
            {
                // A char is written as a one-character string, matching ReadWrapper's
                // first-character read.
                vList.Set((obj).ToString());
            }
            else if (typeCode == TYPE_GUID)
            {
                // Guid, Uri and Version values are written as their text forms.
                vList.Set(((Guid)(obj)).ToString());
            }
            else if (typeCode == TYPE_URI)
            {
                vList.Set(((Uri)(obj)).ToString());
            }
            else if (typeCode == TYPE_VERSION)
            {
                vList.Set(((Version)(obj)).ToString());
            }
        }

        /// <summary>
        /// Writes an array field: null becomes a null entry, serialized fields go through
        /// PrimitiveSchema.WriteSerialized, and other arrays dispatch by dimension to nested-list
        /// writers that ReadArray reverses.
        /// </summary>
        internal void WriteArray(Object array, IRISListBuilder vList, EventPersister persister)
        {
            if (array == null)
            {
                vList.SetNull();
                return;
            }

            if (typeCode == TYPE_SERIALIZED)
            {
                PrimitiveSchema.WriteSerialized(array, vList);
                return;
            }

            if (arrayDim == 1)
                WriteArray1Dim((Array)array, vList, persister);
            else if (arrayDim == 2)
                WriteArray2Dim((Array)array, vList, persister);
            else if (arrayDim == 3)
                WriteArray3Dim((Array)array, vList, persister);
            else if (arrayDim == 4)
                WriteArray4Dim((Array)array, vList, persister);
            else if (arrayDim == 5)
                WriteArray5Dim((Array)array, vList, persister);
            else
                throw new XEPException("Only up to five dimensional arrays supported.");
        }

        /// <summary>
        /// Writes one element of a 2- to 5-dimensional array into the current innermost list. A
        /// char is written as its numeric code, e.g. 'A' as 65, unlike the string form WriteWrapper
        /// and WriteArray1Dim use.
        /// </summary>
        private void WriteArrayElement(EventPersister persister, Object element, IRISListBuilder vList)
        {
            switch (typeCode)
            {
                case TYPE_STRING:
                    vList.Set((String)element);
                    break;
                case TYPE_INT32:
                    vList.Set((Int32)element);
                    break;
                case TYPE_INT64:
                    vList.Set((Int64)element);
                    break;
                case TYPE_UINT32:
                    vList.Set((Int64)(UInt32)element);
                    break;
                case TYPE_UINT64:
                    vList.Set((UInt64)element);
                    break;
                case TYPE_DOUBLE:
                    vList.Set((Double)element);
                    break;
                case TYPE_INT16:
                    vList.Set((Int16)element);
                    break;
                case TYPE_UINT16:
                    vList.Set((Int32)(UInt16)element);
                    break;
                case TYPE_SINGLE:
                    vList.Set((Single)element);
                    break;
                case TYPE_BOOLEAN:
                    vList.Set((Boolean)element);
                    break;
                case TYPE_DECIMAL:
                    vList.Set((Decimal)element);
                    break;
                case TYPE_BYTE:
                    vList.Set((Byte)element);
                    break;
                case TYPE_SBYTE:
                    vList.Set((Int16)(SByte)element);
                    break;
                case TYPE_CHAR:
                    vList.Set((int)(char)element);
                    break;
                case TYPE_GUID:
                    // Guid is boxed through Guid? and cast to object, so the object overload of
                    // Set is chosen.
                    vList.Set((object)(Guid?)element);
                    break;
                case TYPE_URI:
                    vList.Set((object)(Uri)element);
                    break;
                case TYPE_VERSION:
                    vList.Set((object)(Version)element);
                    break;
                case TYPE_OBJECT:
                    // An object element is written by the item schema into a borrowed builder,
                    // nested as one entry, and the builder is then returned to the pool.
                    var tmpList = persister.getList();
                    try
                    {
                        ((ArraySchema)schema).itemsSchema.Write(element, tmpList, persister);
                    }
                    catch (XEPException e)
                    {
                        // improve the error message for this case
                        if (e.Message.Contains("Unable to store reference: class "))
                        {
                            // The new message adds the field name and declaring class to the
                            // original text.
                            throw new XEPException(string.Format(XEPMessage.XEP_STORE_REFERENCE_FIELD_IDKEY_NOT_USER_ASSIGNED,
                            e.Message, name, GetDeclaringClassName()));
                        }
                        throw;
                    }
                    vList.Set(tmpList);
                    persister.recycleList(tmpList);
                    break;
                case TYPE_ENUM:
                    vList.Set(element.ToString());
                    break;
                case TYPE_DICTIONARY:
                    WriteMap((IDictionary)element, vList, persister);
                    break;
                case TYPE_LIST:
                    WriteList((IList)element, vList, persister);
                    break;

                default:
                    throw new XEPException("Unknown type: " + typeCode);
            }
        }

        /// <summary>
        /// Writes a one-dimensional array as one entry. Primitive element types go to Set overloads
        /// in one call; objects, timestamps, enums, dictionaries and lists are collected element by
        /// element into a borrowed builder that is nested as a single entry.
        /// </summary>
        private void WriteArray1Dim(Object array, IRISListBuilder vList, EventPersister persister)
        {
            if (typeCode == TYPE_BYTE)
            {
                vList.Set((byte[])array);
            }
            else if (typeCode == TYPE_SBYTE)
            {
                vList.Set((object)(sbyte[])array);
            }
            else if (typeCode == TYPE_CHAR)
            {
                // A char array is written as one string, e.g. {'a','b'} becomes "ab", not as a
                // list of codes.
                vList.Set(new String((char[])array));
            }
            else if (typeCode == TYPE_STRING)
            {
                vList.Set((string[])array);
            }
            else if (typeCode == TYPE_INT32)
            {
                vList.Set((int[])array);
            }
            else if (typeCode == TYPE_INT64)
            {
                vList.Set((long[])array);
            }
            else if (typeCode == TYPE_UINT32)
            {
                vList.Set((uint[])array);
            }
            else if (typeCode == TYPE_UINT64)
            {
                vList.Set((ulong[])array);
            }
            else if (typeCode == TYPE_DOUBLE)
            {
                vList.Set((double[])array);
            }
            else if (typeCode == TYPE_INT16)
            {
                vList.Set((short[])array);
            }
            else if (typeCode == TYPE_UINT16)
            {
                vList.Set((ushort[])array);
            }
            else if (typeCode == TYPE_SINGLE)
            {
                vList.Set((float[])array);
            }
            else if (typeCode == TYPE_BOOLEAN)
            {
                vList.Set((bool[])array);
            }
            else if (typeCode == TYPE_DECIMAL)
            {
                vList.Set((object)(decimal[])array);
            }
            else if (typeCode == TYPE_GUID)
            {
                vList.Set((object)(Guid[])array);
            }
            else if (typeCode == TYPE_URI)
            {
                vList.Set((object)(Uri[])array);
            }
            else if (typeCode == TYPE_VERSION)
            {
                vList.Set((object)(Version[])array);
            }
            else if (typeCode == TYPE_OBJECT)
            {
                // All items go into one borrowed builder, which is nested into vList as one entry
                // and then returned to the pool.
                IRISListBuilder tmpList = persister.getList();
                for (var i = 0; i < ((Array)array).Length; i++)
                {
                    try
                    {
                        ((ArraySchema)schema).itemsSchema.Write(((IList)array)[i], tmpList, persister);
                    }
                    catch (XEPException e)
                    {
                        // improve the error message for this case
                        if (e.Message.Contains("Unable to store reference: class "))
                        {
                            throw new XEPException(string.Format(XEPMessage.XEP_STORE_REFERENCE_FIELD_IDKEY_NOT_USER_ASSIGNED,
                            e.Message, name, GetDeclaringClassName()));
                        }
                        throw;
                    }
                }

                vList.Set(tmpList);
                persister.recycleList(tmpList);
            }
            else if (typeCode == TYPE_DATETIME)
            {
                IRISListBuilder tmpList = persister.getList();
                // DateTime elements need SetTimestamp, so they are written one by one rather than
                // through a Set overload.
                foreach (DateTime element in (Array)array)
                    tmpList.SetTimestamp(element);
                vList.Set(tmpList);
                persister.recycleList(tmpList);
            }
            else if (typeCode == TYPE_ENUM)
            {
                IRISListBuilder tmpList = persister.getList();
                // Enum elements are written by name.
                foreach (var element in (Array)array)
                    tmpList.Set(element.ToString());
                vList.Set(tmpList);
                persister.recycleList(tmpList);
            }
            else if (typeCode == TYPE_DICTIONARY)
            {
                IRISListBuilder tmpList = persister.getList();
                // Each dictionary or list element is written as its own nested entry through
                // WriteMap or WriteList; a non-matching element becomes null through the as cast.
                for (var i = 0; i < ((IList)array).Count; i++)
                {
                    var entry = ((IList)array)[i];
                    WriteMap(entry as IDictionary, tmpList, persister);
                }
                vList.Set(tmpList);
                persister.recycleList(tmpList);
            }
            else if (typeCode == TYPE_LIST)
            {
                IRISListBuilder tmpList = persister.getList();
                for (var i = 0; i < ((IList)array).Count; i++)
                {
                    var entry = ((IList)array)[i];
                    WriteList(entry as IList, tmpList, persister);
                }
                vList.Set(tmpList);
                persister.recycleList(tmpList);
            }
            else
            {
                throw new XEPException(String.Format(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID, typeCode));
            }
        }

        /// <summary>
        /// Writes rows in order: for each i, the row's elements go into tmpList through
        /// WriteArrayElement, and that row is nested into result, e.g. a 2x3 array becomes two
        /// sub-lists of three values each.
        /// </summary>
        private void WriteArray2Dim(Array vArray, IRISListBuilder vList, EventPersister persister)
        {
            var result = persister.getList();
            var tmpList = persister.getList();
            for (var i = 0; i < vArray.GetLength(0); i++)
            {
                for (var j = 0; j < vArray.GetLength(1); j++)
                {
                    WriteArrayElement(persister, vArray.GetValue(i, j), tmpList);
                }

                result.Set(tmpList);
                // The row builder is cleared and reused for the next row, so two pooled builders
                // serve any number of rows.
                tmpList.clearList();
            }

            vList.Set(result);
            persister.recycleList(result);
            persister.recycleList(tmpList);
        }

        /// <summary>
        /// Adds one nesting level over WriteArray2Dim: the innermost k values go into tmpList, each
        /// j row into tmpList2, and each i plane into result.
        /// </summary>
        private void WriteArray3Dim(Array vArray, IRISListBuilder vList, EventPersister persister)
        {
            var result = persister.getList();
            var tmpList2 = persister.getList();
            var tmpList = persister.getList();
            for (var i = 0; i < vArray.GetLength(0); i++)
            {
                for (var j = 0; j < vArray.GetLength(1); j++)
                {
                    for (var k = 0; k < vArray.GetLength(2); k++)
                    {
                        WriteArrayElement(persister, vArray.GetValue(i, j, k), tmpList);
                    }

                    tmpList2.Set(tmpList);
                    tmpList.clearList();
                }

                result.Set(tmpList2);
                tmpList2.clearList();
            }

            vList.Set(result);
            persister.recycleList(result);
            persister.recycleList(tmpList2);
            persister.recycleList(tmpList);
        }

        /// <summary>
        /// Four nesting levels: l values fill tmpList, k rows fill tmpList2, j planes fill
        /// tmpList3, and i blocks fill result, each builder being cleared after it is nested.
        /// </summary>
        private void WriteArray4Dim(Array vArray, IRISListBuilder vList, EventPersister persister)
        {
            var result = persister.getList();
            var tmpList3 = persister.getList();
            var tmpList2 = persister.getList();
            var tmpList = persister.getList();
            for (var i = 0; i < vArray.GetLength(0); i++)
            {
                for (var j = 0; j < vArray.GetLength(1); j++)
                {
                    for (var k = 0; k < vArray.GetLength(2); k++)
                    {
                        for (var l = 0; l < vArray.GetLength(3); l++)
                        {
                            WriteArrayElement(persister, vArray.GetValue(i, j, k, l), tmpList);
                        }

                        tmpList2.Set(tmpList);
                        tmpList.clearList();
                    }

                    tmpList3.Set(tmpList2);
                    tmpList2.clearList();
                }

                result.Set(tmpList3);
                tmpList3.clearList();
            }

            vList.Set(result);
            persister.recycleList(result);
            persister.recycleList(tmpList3);
            persister.recycleList(tmpList2);
            persister.recycleList(tmpList);
        }

        /// <summary>
        /// Five nesting levels, where builder names do not follow depth: m values fill tmpList, l
        /// rows fill tmpList3, k levels fill tmpList4, j levels fill tmpList2, and i levels fill
        /// result.
        /// </summary>
        private void WriteArray5Dim(Array vArray, IRISListBuilder vList, EventPersister persister)
        {
            var result = persister.getList();
            var tmpList4 = persister.getList();
            var tmpList3 = persister.getList();
            var tmpList2 = persister.getList();
            var tmpList = persister.getList();
            for (var i = 0; i < vArray.GetLength(0); i++)
            {
                for (var j = 0; j < vArray.GetLength(1); j++)
                {
                    for (var k = 0; k < vArray.GetLength(2); k++)
                    {
                        for (int l = 0; l < vArray.GetLength(3); l++)
                        {
                            for (var m = 0; m < vArray.GetLength(4); m++)
                            {
                                WriteArrayElement(persister, vArray.GetValue(i, j, k, l, m), tmpList);
                            }

                            tmpList3.Set(tmpList);
                            tmpList.clearList();
                        }

                        tmpList4.Set(tmpList3);
                        tmpList3.clearList();
                    }

                    tmpList2.Set(tmpList4);
                    tmpList4.clearList();
                }

                result.Set(tmpList2);
                tmpList2.clearList();
            }

            vList.Set(result);
            persister.recycleList(result);
            persister.recycleList(tmpList4);
            persister.recycleList(tmpList3);
            persister.recycleList(tmpList2);
            persister.recycleList(tmpList);
        }

        /// <summary>
        /// Writes one collection item, key or value with the same order of tests as
        /// ReadObjectOrWrapper; anything that is not an array, scalar, dictionary or list is handed
        /// to schema.Write.
        /// </summary>
        private void WriteObjectOrWrapper(object value, IRISListBuilder tempList, EventPersister persister)
        {
            if (arrayDim > 0)
                this.WriteArray(value, tempList, persister);
            else if (typeCode <= TYPE_MAX_WRAPPER)
            {
                WriteWrapper(value, tempList);
            }
            else if (typeCode == TYPE_DICTIONARY)
            {
                WriteMap((IDictionary)value, tempList, persister);
            }
            else if (typeCode == TYPE_LIST)
            {
                WriteList((IList)value, tempList, persister);
            }
            else
            {
                schema.Write(value, tempList, persister);
            }
        }

        /// <summary>
        /// Writes a list as one nested entry whose items come from the item descriptor; a null list
        /// becomes a null entry, which ReadList reads back as a null list.
        /// </summary>
        internal void WriteList(IList list, IRISListBuilder vList, EventPersister persister)
        {
            if (list == null)
            {
                vList.SetNull();
                return;
            }

            var tempList = persister.getList();
            foreach (var entry in list)
            {
                nestedTypes[0].WriteObjectOrWrapper(entry, tempList, persister);
            }
            vList.Set(tempList);
            persister.recycleList(tempList);
        }

        /// <summary>
        /// Writes each entry as a [key, value] sub-list inside one nested list, e.g. {"a": 1}
        /// becomes [["a", 1]]; a null map becomes a null entry.
        /// </summary>
        internal void WriteMap(IDictionary map, IRISListBuilder tempList, EventPersister persister)
        {
            if (map == null)
            {
                tempList.SetNull();
                return;
            }

            var tempList2 = persister.getList();
            var tempList3 = persister.getList();
            foreach (DictionaryEntry entry in map)
            {
                nestedTypes[0].WriteObjectOrWrapper(entry.Key, tempList2, persister);
                nestedTypes[1].WriteObjectOrWrapper(entry.Value, tempList2, persister);
                // The pair is nested before tempList2 is cleared, so the same builder collects
                // every entry's key and value.
                tempList3.Set(tempList2);
                tempList2.clearList();
            }
            tempList.Set(tempList3);
            persister.recycleList(tempList2);
            persister.recycleList(tempList3);
        }
        abstract internal System.Type GetType();


        abstract internal void Read(IRISListReader vList, EventPersister persister, Object obj);

        abstract internal void SetWrapper(Object obj, Object value);

        abstract internal void Set(Object o, Object v);
        abstract internal void Write(Object obj, IRISListBuilder vList,
                        EventPersister persister);
        abstract internal void WritePrimitive(Object obj, IRISListBuilder vList);
    }
}
