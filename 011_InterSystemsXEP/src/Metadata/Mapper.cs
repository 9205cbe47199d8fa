/*
 * Maps a .NET type onto schema fields by reflection. The type is given directly or resolved from a
 * name through EventPersister.loadClass. On the first lookup, the type's instance fields,
 * inherited ones included, are indexed by name, and an Id field marked generated is remembered.
 * CreateFieldInfo then pairs each schema field with the matching .NET field, or with an
 * UnmappedSchemaFieldInfo carrying the default value when the type has no such field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using InterSystems.XEP.Attributes;
using InterSystems.XEP.Internal;
using FieldInfo = System.Reflection.FieldInfo;

namespace InterSystems.XEP.Metadata
{
    internal class Mapper : AbstractMapper
    {
        Type clazz;
        /// <summary>
        /// Name-to-field index built lazily by getCSField; null until the first lookup and built
        /// only when clazz is set.
        /// </summary>
        Dictionary<string, FieldInfo> csFields;
         
        /// <summary>
        /// Field carrying an Id attribute marked generated, found while csFields is built; stays
        /// null before that or when no such field exists.
        /// </summary>
        FieldInfo generatedKeyField;

        internal Mapper() : base(MAPPER_TYPE_STATIC)
        {
            csFields = null;
            generatedKeyField = null;
        }

        internal Mapper(string schemaName) : base(MAPPER_TYPE_STATIC)
        {
            csFields = null;
            generatedKeyField = null;

            try
            {
                // Any load failure is replaced by a generic XEPException, so neither the original
                // cause nor the requested name is carried over.
                clazz = EventPersister.loadClass(schemaName);
            }
            catch (Exception)
            {
                throw new XEPException("Cannot load class");
            }
        }

        internal Mapper(Type clazz) : base(MAPPER_TYPE_STATIC)
        {
            this.clazz = clazz;
            csFields = null;
            generatedKeyField = null;
        }
        

        internal override FieldInfo getGeneratedKeyField()
        {
            return generatedKeyField;
        }
        
        internal override Type getCSClass()
        {
            return clazz;
        }
        
        /// <summary>
        /// getName gives clazz.ToString(), the namespace-qualified name for a plain type such as
        /// "Demo.Person", while getSchemaName uses only the short Name, "Person".
        /// </summary>
        internal override string getName()
        {
            return clazz.ToString();
        }
        
        internal override SchemaName getSchemaName()
        {
            return new SchemaName(clazz.Name);
        }
        
        internal override ContainerFactory createContainerFactory()
        {
            return new ObjectFactory(clazz);
        }

        internal override AbstractFieldInfo CreateFieldInfo(EventPersister persister, string fieldName, AbstractSchema schema, string origin, bool isGenerated, bool isIdentity, object defaultValue)
        {
            // Serializes the lazy build of csFields and generatedKeyField inside getCSField across
            // threads that call CreateFieldInfo on the same mapper.
            lock (this)
            {
                FieldInfo selectedCSField = getCSField(fieldName);

                if (selectedCSField != null)
                {
                    // A field declared as System.Type cannot be mapped and is rejected.
                    if (selectedCSField.FieldType == typeof(Type))
                    {
                        throw new XEPException(XEPMessage.XEP_OBJECT_MAPPER_FIELD_TYPE_OBJECT_INVALID);
                    }

                    return Internal.FieldInfo.CreateFieldInfo(persister, selectedCSField, schema, origin, isGenerated, isIdentity);
                }
                else
                {
                    // Schema fields with no matching .NET field still get a field info, which
                    // carries defaultValue.
                    return new UnmappedSchemaFieldInfo(fieldName, schema, origin, isGenerated, isIdentity, defaultValue);
                }
            }
        }


        internal override Boolean hasCSClass()
        {
            return true;
        }
        
        /// <summary>
        /// This mapper reports false for canStore and for every attribute query, whatever type is
        /// passed.
        /// </summary>
        internal override bool canStore(Type aClass)
        {
            return false;
        }
        
        internal override bool isAnnotationPresent(Type annotationClass)
        {
            return false;
        }

        private FieldInfo getCSField(string fieldName)
        {
            // Built once; while clazz is null the index is never built and every lookup returns
            // null.
            if (csFields == null && clazz != null)
            {
                csFields = new Dictionary<string, FieldInfo>();

                List<FieldInfo> allFields = getAllFields(clazz);
                bool foundIdKey = false;

                foreach (FieldInfo field in allFields)
                {
                    csFields.Add(field.Name, field);

                    // Only the first Id attribute on a field is examined.
                    var annotations = (Id[])field.GetCustomAttributes(typeof(Id), false);
                    if (annotations.Length != 0)
                    {
                        // foundIdKey is set only by an Id marked generated, so any Id after a
                        // generated one throws, while Ids that are not generated never set the
                        // flag.
                        if (foundIdKey)
                        {
                            throw new XEPException(XEPMessage.XEP_SCHEMA_GENERATOR_MULTIPLE_IDS);
                        }

                        if (annotations[0].generated)
                        {
                            if (foundIdKey)
                            {
                                throw new XEPException(XEPMessage.XEP_SCHEMA_GENERATOR_MULTIPLE_IDS);
                            }    

                            generatedKeyField = field;
                            foundIdKey = true;
                        }
                    }
                }
            }

            // Unknown names return null, which CreateFieldInfo turns into an unmapped field info.
            return Util.getOrDefault(csFields, fieldName, null);
        }
        
        // Returns all non-static, non-transient instance fields of the type, including private and inherited ones.
        // Same as getAllFields(clazz, true).
        internal static List<FieldInfo> getAllFields(Type clazz)
        {
            List<FieldInfo> fields = new List<FieldInfo>();

            // DeclaredOnly is applied at each level and base levels are reached by recursion,
            // because a single GetFields call on the derived type does not return private fields
            // declared in base classes.
            fields.AddRange(clazz.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));

            Type superclass = clazz.BaseType;

            // Recursion stops at System.Object, and a base field is added only when no collected
            // field has the same name. For example, with B : A both declaring x, only B.x is kept.
            // The name check runs before the static and Transient filter below, so even a static
            // or transient derived field hides a base field of that name.
            if (superclass != null && superclass != (typeof(object)))
            {
                foreach (FieldInfo field in getAllFields(superclass))
                {
                    bool nameClobber = false;

                    foreach (FieldInfo cfield in fields)
                    {
                        if (field.Name.Equals(cfield.Name))
                        {
                            nameClobber = true;
                            break;
                        }
                    }

                    if (!nameClobber)
                    {
                        fields.Add(field);
                    }
                }
            }
            
            List<FieldInfo> selectedFields = new List<FieldInfo>();

            foreach (FieldInfo field in fields)
            {
                if (!field.IsStatic && !TypeMap.annotatedWith(field, typeof(Transient)))
                {
                    selectedFields.Add(field);
                }
            }

            return selectedFields;
        }
        
        /// <summary>
        /// With flat false only the type's own declared fields are considered; with true it
        /// collects base-class fields exactly as the single-argument overload does.
        /// </summary>
        internal static List<FieldInfo> getAllFields(Type clazz, bool flat)
        {
            List<FieldInfo> fields = new List<FieldInfo>();

            fields.AddRange(clazz.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic));

            if (flat)
            {
                Type superclass = clazz.BaseType;

                if (superclass != null && superclass != (typeof(object)))
                {
                    foreach (FieldInfo field in getAllFields(superclass, flat))
                    {
                        bool nameClobber = false;

                        foreach (FieldInfo cfield in fields)
                        {
                            if (field.Name.Equals(cfield.Name))
                            {
                                nameClobber = true;
                                break;
                            }
                        }

                        if (!nameClobber)
                        {
                            fields.Add(field);
                        }
                    }
                }
            }

            List<FieldInfo> selectedFields = new List<FieldInfo>();

            foreach (FieldInfo field in fields)
            {
                if (!field.IsStatic && !TypeMap.annotatedWith(field, typeof(Transient)))
                {
                    selectedFields.Add(field);
                }
            }

            return selectedFields;
        }
    }
}
