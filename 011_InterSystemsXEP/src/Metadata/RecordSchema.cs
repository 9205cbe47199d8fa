/*
 * Schema for a structured record whose fields are split across one or more serial maps. For
 * non-final classes that store a class name, reading checks the class recorded in the data and
 * hands off to that class's schema when it differs. Otherwise it creates an instance through the
 * container factory and lets each serial map fill it. Writing emits one nested list per serial
 * map. SetFields works out whether the record is flat, and SetSerialMaps builds the name index and
 * decides whether a class name is stored.
 */
using System;
using System.Collections.Generic;
using InterSystems.Data.IRISClient.List;
using InterSystems.XEP.Internal;

namespace InterSystems.XEP.Metadata
{
    internal class RecordSchema : NamedSchema
    {
        internal AbstractSchema superSchema;
        internal Dictionary<string, AbstractFieldInfo> fields;
        internal bool hasClassname;
        internal SerialSchema[] serialMaps;
        internal Dictionary<string, int> serialNameIndex;
        internal int nodeCount;
        /// <summary>
        /// True only when every field's schema is flat and none is a reference; false until
        /// SetFields runs.
        /// </summary>
        bool flat;

        internal RecordSchema(SchemaName name, bool isFinal, string importTimestamp, string serverClassname, string signature, string superClasses, ContainerFactory containerFactory, string containerType, AbstractSchema superSchema) : 
            base(SchemaType.RECORD, name, isFinal, importTimestamp, serverClassname, signature, superClasses, containerFactory, containerType)
        {
            this.superSchema = superSchema;
            this.hasClassname = false;
        }

        internal override bool IsFlat()
        {
            return flat;
        }

        internal void AddField(string fieldName, AbstractFieldInfo field)
        {
            if (fields == null) {
                fields = new Dictionary<string, AbstractFieldInfo>();
            }
            // Dictionary.Add throws on a repeated field name.
            fields.Add(fieldName, field);
        }

        internal override Dictionary<string, AbstractFieldInfo> GetFields()
        {
            return fields;
        }

        internal override void SetFields(Dictionary<string, AbstractFieldInfo> fields)
        {
            this.fields = fields;
            flat = true;
            foreach (AbstractFieldInfo value in fields.Values) {
                // One non-flat or reference field ends the scan with flat false.
                if (!value.schema.IsFlat() || value.schema is ReferenceSchema)
                {
                    flat = false;
                    return;
                }
            }
        }
        
        internal override void SetSerialMaps(SerialSchema[] serialMaps)
        {
            this.serialMaps = serialMaps;
            serialNameIndex = new Dictionary<string, int>();
            for ( int i = 0; i < serialMaps.Length; i++ ) {
                // A map with no name is indexed under "null".
                Util.addOrDefault(serialNameIndex, serialMaps[i].name, "null", i);
            }
            hasClassname = IsClassNameStored(serialMaps);
        }

        internal bool IsClassNameStored(SerialSchema[] serialMaps)
        {
            // Final classes without a super schema never store a class name; otherwise only the
            // first field of each map is checked for %%CLASSNAME.
            if (!isFinal || superSchema != null)
            {
                foreach (SerialSchema serialSchema in serialMaps)
                {
                    if (serialSchema.fields[0].GetName().Equals("%%CLASSNAME"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        internal override object Read(IRISListReader vList, EventPersister persister)
        {
            // A null or empty list reads as a null object.
            if (vList == null || vList.GetLength() == 0) return null;
            // The condition means: not final and a class name is stored.
            if (!(isFinal || !hasClassname))
            {
                string typeName = GetObjectTypeName(vList);
                // When the stored class differs, e.g. data written for a subclass, that class's
                // schema reads the whole list; GetObjectTypeName has rewound the reader so it
                // starts at the beginning.
                if (!typeName.Equals(this.name.getFull()))
                {
                    return persister.GetSchema(typeName).Read(vList, persister);
                }
            }
            object obj = newInstance();
            return Read(vList, persister, obj);
        }

        internal virtual object Read(IRISListReader vList, EventPersister persister, object obj)
        {
            try
            {
                if (serialMaps.Length == 0)
                {
                    return obj;
                }
                // A single map reads straight from vList; with several maps, each reads its own
                // inner list in order.
                if (serialMaps.Length == 1)
                {
                    serialMaps[0].Read(vList, persister, obj);
                }
                else
                {
                    foreach (var i in serialMaps)
                    {
                        i.Read(vList.getInnerList(), persister, obj);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return obj;
        }

        internal override void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo)
        {
            object value =  Read(vList, persister);
           // The field is set even when the read yields null.
           fieldInfo.Set(obj, value);
        }

        internal override object ReadArray(IRISListReader vList, EventPersister persister)
        {
            return null;
        }
        
        internal override void Write(object obj, IRISListBuilder vList, EventPersister persister)
        {
            if (serialMaps == null || serialMaps.Length == 0)
            {
                throw new XEPException(XEPMessage.XEP_OBJECT_WRITER_EMPTY_SERIAL_MAPS);
            }
            // One builder is reused for all maps and cleared before each, so each nested list
            // holds one map's fields.
            IRISListBuilder list = persister.getList();
            foreach ( var serialSchema in serialMaps ) {
                list.clearList();
                serialSchema.Write(obj, list, persister);
                vList.Set(list);
            }
            persister.recycleList(list);
        }

        internal object newInstance()
        {
            try
            {
                return containerFactory.CreateInstance();
            } catch ( Exception ex ) {
                throw new XEPException(ex.Message);
            }
        }

        /// <summary>
        /// With one element, the encoded name is that element. Otherwise strings are scanned until
        /// one is null or ends with the metadata JSON tag, and the following inner list's string is
        /// taken. Any failure, or reaching the end, falls back to this schema's full name.
        /// </summary>
        protected string GetObjectTypeName(IRISListReader vList)
        {
            string encoded = null;
            try {
                if ( vList.count() == 1 ) {
                    encoded = vList.GetString();
                } else {
                    string element = null;
                    do {
                        if ( vList.isEnd() )
                            return name.getFull();
                        element = vList.GetString();
                    } while ( element != null && !element.EndsWith(XEPMessage.XEP_META_JSON_TAG));
                    encoded = vList.getInnerList().GetString();
                }
            } catch ( Exception ) {
                return name.getFull();
            }
            finally {
                // The finally block rewinds the reader on every path so the caller reads from the
                // start.
                vList.Jump(0);
            }
            if ( encoded != null && !encoded.Equals("") ) {
                // The first character is the delimiter and the last piece is the name; e.g.
                // "~x~Pkg.Cls" gives "Pkg.Cls", and "~x~Cls" gives "Cls" qualified with this
                // schema's namespace.
                string[] split = encoded.Split(Convert.ToChar(encoded.Substring(0, 1)));
                string value = split[split.Length - 1];
                if ( !value.Equals("") && value.IndexOf('.') == -1 ) {
                    value = new SchemaName(value, name.GetNamespace()).getFull();
                }
                return value;
            } else {
                return name.getFull();
            }
        }
    }
}
