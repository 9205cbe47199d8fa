/*
 * Maps .NET field types to the schema's type names and checks that a type graph can be stored.
 * getAVROFieldMetaData turns a field's type into FOIFieldMetadata, recursing into array elements,
 * list elements and dictionary keys and values. It also appends any user type it meets to the
 * caller's embeddedTypes list, so that type can be generated separately. isEvent walks the same
 * graph and throws on cycles, System.Object and unsupported generics, while the remaining helpers
 * read attributes (following auto-property backing fields to their property) and expose reflection
 * facts.
 */
using InterSystems.XEP.Attributes;
using InterSystems.XEP.Metadata;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Linq;


namespace InterSystems.XEP.Internal
{
	sealed partial class TypeMap
	{
		/// <summary>
		/// Nullable&lt;T&gt; is unwrapped first, so int? maps like int. [Serialized] takes
		/// precedence over every other rule and yields bytes.
		/// </summary>
		internal static FOIFieldMetadata getAVROFieldMetaData(System.Reflection.FieldInfo field, Type dotNetType, InterfaceResolver interfaceResolver, List<Type> embeddedTypes)
		{
			if (dotNetType.IsGenericType && dotNetType.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				dotNetType = Nullable.GetUnderlyingType(dotNetType);
			}

			if (annotatedWith(field, typeof(Serialized)))
			{
				Type fieldType = field.FieldType;
				if (fieldType.IsArray || fieldType.IsSerializable)
				{
					return new FOIFieldMetadata("bytes");
				}
				else {
					throw new XEPException("Field marked as [Serialized] but not Serializable.");
				}
			} else if (dotNetType.IsArray) {
				// Example: int[,] maps to an array of rank 2 of int; char[] maps to string and
				// byte[] to bytes; char[,] maps to an array of rank 1 of strings. Jagged arrays
				// unwrap every level to the innermost element but use only the outer rank.
				Type arrayType = getArrayType(dotNetType);
				int dimensions = dotNetType.GetArrayRank();


				if (arrayType == typeof(char)) {
					if (dimensions == 1) {
						return new FOIFieldMetadata("string");
					} else {
						dimensions = dimensions -1;
						arrayType = typeof(string);
					}
				}
				else if (arrayType == typeof(byte)){
					if (dimensions == 1) {
						return new FOIFieldMetadata("bytes");
					} else {
						dimensions = dimensions -1;
						arrayType = typeof(byte);
					}
				}
				FOIFieldMetadata meta;
				meta = new FOIFieldMetadata("array");
				FOIFieldMetadata collMeta = getAVROFieldMetaData(field, arrayType, interfaceResolver, embeddedTypes);
				// The rank passed is the reduced dimensions, as the inner char or byte level is
				// stored as one string or bytes item.
				meta.collectionType = new FOIFieldMetadata.CollectionType(dimensions, null, collMeta);
				return meta;
			}


			// A generated [Id] gets identity metadata only for 64- or 32-bit integers, signed or
			// not; other types fall through to the plain mapping.
			Id[] idAnnotation = (Id[])field.GetCustomAttributes(typeof(Id), false);
			if (idAnnotation.Length != 0 && idAnnotation[0].generated) {
				if (dotNetType == typeof(long) || dotNetType == typeof(ulong)) {
					FOIFieldMetadata meta = new FOIFieldMetadata("long");
					meta.isIdentity = true;
					return meta;
				} else if (dotNetType == typeof(int) || dotNetType == typeof(uint)) {
					FOIFieldMetadata meta = new FOIFieldMetadata("int");
					meta.isIdentity = true;
					return meta;
				}
			}

			// Unsigned types share the signed names; a single byte maps to bytes, decimal to bytes
			// with a decimal logical type, and DateTime to int with timestamp-millis.
			if (dotNetType == typeof(long) || dotNetType == typeof(ulong))
				return new FOIFieldMetadata("long");
			if (dotNetType == typeof(byte) || dotNetType == typeof(SByte) || dotNetType==typeof(byte))
				return new FOIFieldMetadata("bytes");
			if (dotNetType == typeof(decimal))
				return new FOIFieldMetadata("bytes", "decimal");
			if (dotNetType == typeof(bool) || dotNetType == typeof(Boolean))
				return new FOIFieldMetadata("boolean");
			if (dotNetType == typeof(short)  || dotNetType == typeof(ushort))
				return new FOIFieldMetadata("short");
			if (dotNetType == typeof(int) || dotNetType == typeof(uint))
				return new FOIFieldMetadata("int");
			if (dotNetType == typeof(float))
				return new FOIFieldMetadata("float");
			if (dotNetType == typeof(double))
				return new FOIFieldMetadata("double");
			// Char, Version, Uri and Guid are all stored as strings, as are enums below.
			if (dotNetType == typeof(string) || dotNetType == typeof(char) || dotNetType == typeof(Version) || dotNetType == typeof(Uri) || dotNetType == typeof(Guid))
			{
				return new FOIFieldMetadata("string");
			}
			else if(dotNetType == typeof(DateTime))
			{
				return new FOIFieldMetadata("int", "timestamp-millis");
			}
			if (dotNetType == typeof(Enum) || dotNetType.IsEnum)
				return new FOIFieldMetadata("string");

			// This should cover other collection types
			if (dotNetType.IsGenericType) {
				// Dictionaries become map with key and value metadata and lists become array with
				// rank 0; other generic types fall through to the embedded-type path.
				Type[] fieldTypes = dotNetType.GetGenericArguments();
				if (typeof(IDictionary).IsAssignableFrom(dotNetType)) {
					FOIFieldMetadata meta = new FOIFieldMetadata("map");
					FOIFieldMetadata collKeyMeta = getAVROFieldMetaData(field, fieldTypes[0], interfaceResolver, embeddedTypes);
					FOIFieldMetadata collValueMeta = getAVROFieldMetaData(field, fieldTypes[1], interfaceResolver, embeddedTypes);
					meta.collectionType = new FOIFieldMetadata.CollectionType(0, collKeyMeta, collValueMeta);
					return meta;
				} else if (typeof(IList).IsAssignableFrom(dotNetType)) {
					FOIFieldMetadata meta = new FOIFieldMetadata("array");
					FOIFieldMetadata collValueMeta = getAVROFieldMetaData(field, fieldTypes[0], interfaceResolver, embeddedTypes);
					meta.collectionType = new FOIFieldMetadata.CollectionType(0, null, collValueMeta);
					return meta;
				}
			}

			// An interface is replaced by the type the resolver gives for this declaring type and
			// field name.
			if (interfaceResolver != null && dotNetType.IsInterface) {
				dotNetType = interfaceResolver.GetImplementationType(field.DeclaringType, field.Name, dotNetType);
			}
			// Any remaining type is treated as embedded: it is recorded once in embeddedTypes and
			// named by its full name.
			if(!(embeddedTypes.Contains(dotNetType))) embeddedTypes.Add(dotNetType);
			return new FOIFieldMetadata(normalizeName(dotNetType.FullName));
		}

		/// <summary>
		/// Primitives, string, DateTime and decimal count as plain values that need no schema of
		/// their own.
		/// </summary>
		internal static Boolean isDatatype(Type type)
		{
			return type.IsPrimitive
				|| type == typeof(string)
				|| type == typeof(DateTime)
				|| type == typeof(decimal);
		}

		/// <summary>
		/// Unwraps every array level; for example, int[][] gives int.
		/// </summary>
		internal static Type getArrayType(Type type)
		{
			while (type.IsArray)
			{
				type = type.GetElementType();
			}
			return type;
		}

		/// <summary>
		/// Throws unless every field reachable from type can be stored. typeStack holds the types
		/// on the current path, so a repeat on that path is a cycle, while the same type reached
		/// through two separate fields is allowed.
		/// </summary>
		internal static void isEvent(Type type, Stack<Type> typeStack)
		{
			if (typeStack.Contains(type))
			{
				throw new XEPException("\r\nNot an Event - Circular reference detected:\r\n Class: " + type.Name);
			}

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				type = Nullable.GetUnderlyingType(type);
			}
			if (type.IsArray)
			{
				type = getArrayType(type);
			}
			if (isDatatype(type) || type.IsEnum)
			{
				return;
			}

			// System.Object was allowed we need to throw exception
			if (type == typeof(object))
			{
				throw new XEPException("\r\nNot an event - System.Object is not supported.");
			}

			// Only dictionaries and lists are accepted as generic types, and their type arguments
			// are checked in turn.
			if (type.IsGenericType) {
				Type[] fieldTypes = type.GetGenericArguments();
				if (typeof(IDictionary).IsAssignableFrom(type)) {
					isEvent(fieldTypes[0], typeStack);
					isEvent(fieldTypes[1], typeStack);
				} else if (typeof(IList).IsAssignableFrom(type)) {
					isEvent(fieldTypes[0], typeStack);
				}
				else throw new XEPException("Unrecognized generic type: "+type);
				return;
			}

			// Pushed before the field walk and popped after it, so the stack holds only ancestors
			// of the type being checked.
			typeStack.Push(type);
			List<System.Reflection.FieldInfo> fields = Mapper.getAllFields(type, true);
			for (int i = 0; i < fields.Count; i++)
			{
				System.Reflection.FieldInfo field = fields[i];
				Type fieldType = field.FieldType;
				// Serialized and transient fields, plain values and enums are not walked.
				if (!annotatedWith(field, typeof(Serialized)) && !annotatedWith(field, typeof(Transient)) && !isDatatype(fieldType) && !fieldType.IsEnum)
				{
					// A field of the type's own type is not allowed
					if (type == fieldType)
						throw new XEPException("Not an event: " + type);

					isEvent(fieldType, typeStack);
				}
			}
			typeStack.Pop();
		}
		// Note: class, interface, and member names (and namespaces) must be case-insensitively unique.
		internal static String normalizeName(String name)
		{
			// Returns the name unchanged, so every normalized name equals the reflection name
			// passed in.
			return name;
		}

		/// <summary>
		/// Valid keys are primitives, String and DateTime; unlike isDatatype, decimal is not
		/// included.
		/// </summary>
		internal static Boolean isValidKey(Type type)
		{
			return type.IsPrimitive
				|| type == typeof(String)
				|| type == typeof(DateTime);
		}

		// Finds the outermost declaring type for an inner type
		internal static Type getTopLevelClass(Type type)
		{
			// Example: for Outer.Mid.Inner the recursion climbs from Inner to Mid to Outer and
			// returns Outer.
			if (type.IsNested)
			{
				return getTopLevelClass(type.DeclaringType);
			}
			else
			{
				return type;
			}
		}

		internal static Boolean annotatedWith(System.Reflection.FieldInfo field, Type annotation)
		{
			// Inherited attributes count here, as the true flag requests.
			Object[] anns = GetAttributes(field, annotation, true);
			return !(anns.Length == 0);
		}

		internal static Boolean annotatedWith(Type type, Type annotation)
		{
			Object[] anns = type.GetCustomAttributes(annotation, true);
			return !(anns.Length == 0);
		}

		internal static Object[] GetAttributes(System.Reflection.FieldInfo field, Type attributeType, Boolean inherit)
		{
			// Auto-property backing fields, named like "<Count>k__BackingField", are mapped to
			// their property: dropping the first character and the suffix gives "Count".
			if (field.Name.EndsWith("k__BackingField"))
			{
				String name = field.Name.Substring(1);
				name = name.Replace(">k__BackingField", "");
				// search every level of the hierarchy for the property so that (1) we don't pick
				// anything get inherited from object, and (2) we don't accidentally get a different
				// field from a subclass by mistake (e.g. if both B and D have a property with the same name
				// where D extends B, then B.NumberOfThings will retrieve the property in B even if we
				// call the GetAttributes method on an instance of D)
				PropertyInfo pi = field.DeclaringType.GetProperty(name,
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance
				);

				// With no matching property on the declaring type an empty array is returned, so
				// attributes on the backing field itself are not read.
				if (pi == null) return (new Object[0]);
				return pi.GetCustomAttributes(attributeType, inherit);
			}
			return (field.GetCustomAttributes(attributeType, inherit));
		}

		internal static Boolean isEmbeddedType(Type type)
		{
			// Only [Embedded] applied directly to the type counts, not one inherited from a base.
			Object[] anns = type.GetCustomAttributes(typeof(Embedded), false);
			if (anns.Length == 0)
			{
				return false;
			}
			else
			{
				return true;
			}
		}

		internal static Boolean IsPrimitiveType(Type type)
		{
			return type.IsPrimitive;
		}

		internal static Type GetSuperClass(Type type)
		{
			return type.BaseType;
		}

		internal static Boolean IsTopOfHierarchy(Type type)
		{
			// True for types with no base, such as interfaces and System.Object, or whose base is
			// System.Object.
			Type superClass = GetSuperClass(type);
			return superClass == null || superClass == typeof(Object);
		}

		internal static Boolean IsInterface(Type type)
		{
			return type.IsInterface;
		}

		internal static Boolean IsAbstract(Type type)
		{
			return type.IsAbstract;
		}

		internal static System.Reflection.Module GetModule(Type type)
		{
			return type.Module;
		}

		internal static char[] ToCharArray(Byte[] byteArray)
		{
			// Decodes the bytes as UTF-8.
			return Encoding.UTF8.GetChars(byteArray);
		}

		// Used for compatibility with the Java implementation 
		internal static Type getImplementationClass(EventPersister persister, Type declaringClass, Type clazz) {
			// Returns null without a resolver; otherwise asks it with no field name.
			InterfaceResolver ir = persister.GetInterfaceResolver();
			if (ir == null) return null;
			return ir.GetImplementationType(declaringClass, null, clazz);
		}

	}
}
