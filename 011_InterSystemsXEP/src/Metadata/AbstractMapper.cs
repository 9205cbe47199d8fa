/*
 * Declares the common surface through which schema metadata is reached: a container type string,
 * factories for containers and field descriptors, class and schema lookups, and generated-key
 * queries. The static createMapper always returns a Mapper.
 */
using System;

namespace InterSystems.XEP.Metadata
{
    /// <summary>
    /// XEP Mapper classes encapsulate access to schema metadata via unified interface.
    /// </summary>
    internal abstract class AbstractMapper
    {
        internal string containerType;

        internal AbstractMapper(String containerType)
        {
            this.containerType = containerType;
        }

        internal static String MAPPER_TYPE_STATIC = "static";

        abstract internal ContainerFactory createContainerFactory();

        abstract internal AbstractFieldInfo CreateFieldInfo(
            EventPersister persister, String fieldName,
            AbstractSchema schema, String origin,
            bool isGenerated, bool isIdentity,
            object defaultValue);


        /// <summary>
        /// The schema name is passed straight to the Mapper constructor, with no check here.
        /// </summary>
        internal static AbstractMapper createMapper(String schemaName)
        {
            return new Mapper(schemaName);
        }

        /// <summary>
        /// Get the generated key field, if any.
        /// </summary>
        /// <returns></returns>
        internal virtual System.Reflection.FieldInfo getGeneratedKeyField()
        {
            return null;
        }

        internal bool flat = true;

        abstract internal bool hasCSClass();
        abstract internal System.Type getCSClass();
        abstract internal string getName();
        abstract internal SchemaName getSchemaName();
        abstract internal bool canStore(System.Type aClass);
        abstract internal bool isAnnotationPresent(System.Type annotationClass);

        /// <summary>
        /// The base reports no generated key, in step with getGeneratedKeyField returning null.
        /// </summary>
        internal virtual bool hasGeneratedKey()
        {
            return false;
        }
    }
}
