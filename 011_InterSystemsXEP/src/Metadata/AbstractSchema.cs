/*
 * Forms the base of the schema hierarchy that moves object values into and out of IRIS lists. Each
 * schema carries a SchemaType tag and must supply Read, ReadAndSet and ReadArray against an
 * IRISListReader. Writing and the record, key, container and superclass accessors either throw an
 * XEPException or return a neutral value by default. Subclasses override only the members that
 * apply to them, so using an accessor on the wrong kind of schema fails with a message naming the
 * schema kind that implements it.
 */
using System;
using System.Collections.Generic;
using InterSystems.XEP.Internal;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    public abstract class AbstractSchema
    {
        internal enum SchemaType
        {
            RECORD,
            ENUM,
            ARRAY,
            MAP,
            UNION,
            FIXED,
            LOGICAL,
            STRING,
            BYTES,
            SHORT,
            INT,
            LONG,
            FLOAT,
            DOUBLE,
            BOOLEAN,
            NULL,
            REFERENCE,
            INT64,
            INT64OID
        }

        /// <summary>
        /// Set by the typed constructor; the parameterless constructor leaves it at the enum's zero
        /// member, RECORD.
        /// </summary>
        internal SchemaType type;
        private string schemaName;

        /// <summary>
        /// Decodes one value from vList according to this schema and returns it.
        /// </summary>
        internal abstract object Read(IRISListReader vList, EventPersister persister);

        /// <summary>
        /// Decodes one value like Read but stores it into obj through fieldInfo instead of
        /// returning it.
        /// </summary>
        internal abstract void ReadAndSet(IRISListReader vList, EventPersister persister, object obj, AbstractFieldInfo fieldInfo);

        internal abstract object ReadArray(IRISListReader vList, EventPersister persister);

        /// <summary>
        /// Lower-cases schemaName in place, so GetSchemaName returns the lower-case form after this
        /// call.
        /// </summary>
        internal void ConstructSchemaType()
        {
            schemaName = schemaName.ToLower();
        }

        internal string GetSchemaName()
        {
            return schemaName;
        }

        internal AbstractSchema()
        {

        }

        internal AbstractSchema(SchemaType type)
        {
            this.type = type;
        }

        /// <summary>
        /// Writing is unsupported unless a subclass overrides this; the default always throws an
        /// XEPException.
        /// </summary>
        internal virtual void Write(object value, IRISListBuilder vList, EventPersister persister)
        {
            throw new XEPException(XEPMessage.XEP_OBJECT_WRITER_ABSTRACT_VALUE);
        }

        internal virtual void WriteArray(object value, IRISListBuilder vList, EventPersister persister)
        {
            throw new XEPException(XEPMessage.XEP_OBJECT_WRITER_ABSTRACT_ARRAY_NOT_IMPLEMENTED);
        }

		internal virtual string GetGlobalName()
        {
            return null;
        }

        internal virtual int GetIndexCount()
        {
            return 0;
        }

        internal virtual bool IsFlat()
        {
            return true;
        }

        /// <summary>
        /// Primitive is the default; ArraySchema, EmbeddedSchema, EnumSchema and LogicalSchema
        /// override it to false, and ArraySchema uses this flag to choose between packing items as
        /// one array and handling them element by element.
        /// </summary>
        internal virtual bool IsPrimitive()
        {
            return true;
        }

        /// <summary>
        /// This and the record and container accessors below throw unless overridden; each message
        /// names the schema kind expected to implement the member.
        /// </summary>
        internal virtual Dictionary<string, AbstractFieldInfo> GetFields()
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "RecordSchema", "get fields"));
        }

        internal virtual void SetFields(Dictionary<string, AbstractFieldInfo> fields)
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "RecordSchema", "set fields"));
        }

        internal virtual void SetSerialMaps(SerialSchema[] maps)
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "RecordSchema", "set serialMaps"));
        }

        /// <summary>
        /// Returns null instead of throwing, so any schema can be asked for an id key without a
        /// failure.
        /// </summary>
        internal virtual KeySerialSchema GetIdKey()
        {
            return null;
        }

        internal virtual void SetIdKey(KeySerialSchema idKey)
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "PersistentSchema", "set idKey"));
        }

        internal virtual ContainerFactory GetContainerFactory()
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "NamedSchema", "get containerFactory"));
        }

        internal virtual void SetContainerFactory(ContainerFactory containerFactory)
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "NamedSchema", "containerFactory"));
        }

        internal virtual string GetSuperClasses()
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "NamedSchema", "get superClasses"));
        }

        internal virtual void SetSuperClasses(string superClasses)
        {
            throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_NOT_IMPLEMENTED, "NamedSchema", "superClasses"));
        }
  }
}
