/*
 * Describes a stored object's key as an ordered list of key fields and moves key values between
 * objects and their id forms. ReadAndSetId fills the key fields from an id given either as
 * per-field strings or as a single long. getKeyValues and toString produce the values and their
 * joined string form, and Write serializes the fields that are not generated. A generated key with
 * no generatedKeyField leaves objects unchanged on read and makes getKeyValues and
 * getKeyFieldNames return null. Failures while reading, parsing or writing key fields are rethrown
 * as an XEPException that carries only the message.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using InterSystems.XEP.Internal;
using InterSystems.Data.IRISClient.List;
using FieldInfo = System.Reflection.FieldInfo;

namespace InterSystems.XEP.Metadata
{
    internal class KeySerialSchema : SerialSchema
    {
        internal readonly bool isIdKey;
        /// <summary>
        /// When true, the key value comes from generatedKeyField rather than from the fields list,
        /// and Write emits nothing.
        /// </summary>
        internal bool isGenerated { get; private set; }
        internal readonly FieldInfo generatedKeyField;
        internal readonly AbstractSchema serializedType;

        internal KeySerialSchema(bool isIdKey, bool isGenerated, FieldInfo generatedKeyField,
                               List<AbstractFieldInfo> fields) : base(SERIAL_STRUCTURE_KEY, fields)
        {
            this.isIdKey = isIdKey;
            this.isGenerated = isGenerated;
            this.generatedKeyField = generatedKeyField;
            // Computed once at construction from the key fields; see DetermineSerializedType.
            serializedType = DetermineSerializedType(fields);
        }


        /// <summary>
        /// Assigns id[i] to the i-th key field in fields order, parsing each string with setIdKey.
        /// For example, fields (code, n) with id {"A7", "42"} set code to "A7" and, if n is INT, n
        /// to 42. An id shorter than fields fails on indexing and is wrapped as an XEPException.
        /// </summary>
        internal object ReadAndSetId(string[] id, EventPersister persister, object obj)
        {
            if (isGenerated && generatedKeyField == null)
            {
                return obj;
            }
            else
            {
                int pos = 0;
                foreach (AbstractFieldInfo fieldInfo in fields)
                {
                    try
                    {
                        setIdKey(fieldInfo, obj, id[pos++]);
                    }
                    catch (Exception ex)
                    {
                        throw new XEPException(ex.Message);
                    }
                }

                return obj;
            }
        }

        /// <summary>
        /// Only a single-field key can take a numeric id; a key with any other number of fields
        /// throws XEP_OBJECT_READER_ID_KEY_MISMATCH.
        /// </summary>
        internal object ReadAndSetId(long id, EventPersister persister, object obj)
        {
            if (isGenerated && generatedKeyField == null)
            {
                return obj;
            }
            else
            {
                if (fields.Count == 1)
                {
                    try
                    {
                        AbstractFieldInfo fieldInfo = fields[0];

                        // INT and UINT fields receive the id cast to int through SetWrapper; every
                        // other type code gets the long unchanged through Set.
                        if (fieldInfo.typeCode == InternalTypeCode.INT || fieldInfo.typeCode == InternalTypeCode.UINT)
                        {
                            int convertedID = (int)id;
                            fieldInfo.SetWrapper(obj, convertedID);
                        }
                        else
                        {
                            fieldInfo.Set(obj, id);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new XEPException(ex.Message);
                    }
                }
                else
                {
                    throw new XEPException(XEPMessage.XEP_OBJECT_READER_ID_KEY_MISMATCH);
                }
                return obj;
            }
        }

        /// <summary>
        /// A generated key writes nothing; otherwise each key field not itself marked generated
        /// writes its value into vList in fields order.
        /// </summary>
        internal override void Write(object obj, IRISListBuilder vList, EventPersister persister)
        {
            if (!isGenerated)
            {
                try
                {
                    foreach (AbstractFieldInfo fieldInfo in fields)
                    {
                        if (!fieldInfo.isGenerated) 
                        {
                            fieldInfo.Write(obj, vList, persister);
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new XEPException(ex.Message);
                }
            }
        }

        internal string toString(object obj)
        {
            return keyToString(getKeyValues(obj));
        }

        /// <summary>
        /// Joins the values' ToString forms with "||" in order, so {12, "B"} gives "12||B". A
        /// single value is returned without a separator, and a null or empty array gives null.
        /// </summary>
        internal string keyToString(object[] idValues)
        {
            if (idValues == null || idValues.Length == 0) return null;

            String idString = idValues[0].ToString();
            if (idValues.Length > 1)
            {
               for (int i = 1; i < idValues.Length; i++)
                {
                    idString = idString + "||" + idValues[i].ToString();
                }

            }
            return idString;
        }

        /// <summary>
        /// Returns the key values in fields order, or null as soon as any value is null, so a
        /// partly filled key never yields an array. For a generated key only index 0 is filled,
        /// from generatedKeyField, although the array has fields.Count slots.
        /// </summary>
        internal object[] getKeyValues(object obj)
        {
            object[] idValues;
            try
            {
                idValues = new object[fields.Count];
                if (isGenerated)
                {
                    if (generatedKeyField == null)
                    {
                        return null;
                    }
                    idValues[0] = generatedKeyField.GetValue(obj);
                    if (idValues[0] == null)
                    {
                        return null;
                    }
                }
                else
                {
                    int pos = 0;
                    foreach (AbstractFieldInfo fieldInfo in fields)
                    {
                        idValues[pos] = fieldInfo.Get(obj);
                        if (idValues[pos] == null)
                        {
                            return null;
                        }
                        pos++;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return idValues;
        }

        /// <summary>
        /// For a generated key only the first slot receives the generated field's name; a
        /// non-generated key lists every key field's name in order.
        /// </summary>
        internal String[] getKeyFieldNames()
        {
            String[] keyFieldNames = new String[fields.Count];
            if (isGenerated)
            {
                if (generatedKeyField == null)
                {
                    return null;
                }
                keyFieldNames[0] = generatedKeyField.Name;
                if (keyFieldNames[0] == null)
                {
                    return null;
                }
            }
            else
            {
                int pos = 0;
                foreach (AbstractFieldInfo fieldInfo in fields)
                {
                    keyFieldNames[pos] = fieldInfo.name;
                    pos++;
                }
            }
            return keyFieldNames;
        }


        /// <summary>
        /// Parses the id text by the field's type code using each .NET type's culture-sensitive
        /// Parse. CHAR takes the first character, STRING is stored as is, and any unlisted code
        /// leaves the field untouched.
        /// </summary>
        private static void setIdKey(AbstractFieldInfo fieldInfo, object obj, String id)
        {
            switch (fieldInfo.typeCode)
            {
                case InternalTypeCode.BOOLEAN:
                    fieldInfo.Set(obj, Boolean.Parse(id));
                    break;
                case InternalTypeCode.BYTE:
                    fieldInfo.Set(obj, SByte.Parse(id));
                    break;
                case InternalTypeCode.UBYTE:
                    fieldInfo.Set(obj, Byte.Parse(id));
                    break;
                case InternalTypeCode.SHORT:
                    fieldInfo.Set(obj, Int16.Parse(id));
                    break;
                case InternalTypeCode.USHORT:
                    fieldInfo.Set(obj, UInt16.Parse(id));
                    break;
                case InternalTypeCode.INT:
                    fieldInfo.Set(obj, Int32.Parse(id));
                    break;
                case InternalTypeCode.UINT:
                    fieldInfo.Set(obj, UInt32.Parse(id));
                    break;
                case InternalTypeCode.LONG:
                    fieldInfo.Set(obj, Int64.Parse(id));
                    break;
                case InternalTypeCode.ULONG:
                    fieldInfo.Set(obj, UInt64.Parse(id));
                    break;
                case InternalTypeCode.FLOAT:
                    fieldInfo.Set(obj, Single.Parse(id));
                    break;
                case InternalTypeCode.DOUBLE:
                    fieldInfo.Set(obj, Double.Parse(id));
                    break;
                case InternalTypeCode.CHAR:
                    // An empty id string throws IndexOutOfRangeException here, which the calling
                    // ReadAndSetId wraps.
                    fieldInfo.Set(obj, id.ToCharArray()[0]);
                    break;
                case InternalTypeCode.STRING:
                    fieldInfo.Set(obj, id);
                    break;
                case InternalTypeCode.TIMESTAMP:
                    fieldInfo.Set(obj, DateTime.Parse(id));
                    break;
                case InternalTypeCode.DECIMAL:
                    fieldInfo.Set(obj, Decimal.Parse(id));
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// A single-field key keeps that field's own schema; any other field count gets a STRING
        /// primitive schema.
        /// </summary>
        private AbstractSchema DetermineSerializedType(List<AbstractFieldInfo> keyFields)
        {
            if (keyFields.Count == 1)
            {
                return keyFields[0].GetSchema();
            }
            else
            {
                return new PrimitiveSchema(SchemaType.STRING);
            }
        }
    }
}
