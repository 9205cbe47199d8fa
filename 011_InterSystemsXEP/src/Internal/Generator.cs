/*
 * Turns .NET types into schema metadata and saves it through an EventPersister. The internal
 * generate entry point first validates the type graph. It returns early when the persister reports
 * the schema current for the assembly's write time, and it refuses a non-embedded import onto a
 * non-empty extent. The private recursive generate then walks base classes (full mode only),
 * interfaces, the type itself and the embedded types its fields reference, building and saving one
 * FOIMetadataGenerator document per type, while a shared list of generated names stops repeats.
 * compile sends collected names for compilation, and ExpandAndOrderClassImportList orders a batch
 * of import types by reference depth.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using InterSystems.XEP.Attributes;
using InterSystems.XEP.Metadata;

namespace InterSystems.XEP.Internal
{
	sealed class Generator
	{
		private EventPersister persister;
		/// <summary>
		/// Holds the metadata document for the type being built; each recursive generate call
		/// replaces it, so createClass, generateIndices and generateProperties must finish before
		/// the next nested generate call.
		/// </summary>
		private FOIMetadataGenerator metaDataGenerator;
		/// <summary>
		/// Maps an interface's short name to the short names of types seen implementing it. It
		/// lives as long as this Generator, and an interface with no entry and no resolver fails to
		/// generate.
		/// </summary>
		private Dictionary<string, List<string>> interfaceImplementers;
		/// <summary>
		/// True selects flat import mode, the default; false is full mode, which adds base classes,
		/// super attributes and an id-key requirement.
		/// </summary>
		private Boolean flatMode = true;
		internal Generator(EventPersister p)
		{
			persister = p;
			interfaceImplementers = new Dictionary<string, List<string>>();
		}

		/// <summary>
		/// A true argument selects flat mode, false full mode.
		/// </summary>
		internal void setImportMode(Boolean im)
		{
			flatMode = im;
		}

		/// <summary>
		/// Returns the names of types whose schemas were saved, or an empty list when the schema is
		/// already current. Throws if the type graph is rejected, or if a non-embedded type whose
		/// runtime schema is current already has data in its extent.
		/// </summary>
		internal List<string> generate(string className, Type type)
		{
			className = TypeMap.normalizeName(className);
			// Validation only: throws on cycles, System.Object or unsupported generic types, and
			// returns nothing.
			TypeMap.isEvent(type, new Stack<Type>());
			if (persister.isSchemaUpToDate(className, getClassLastCompiled(type)))
			{
				return new List<string>();
			}

			// Read before generation; with no ADO.NET connection this counts as empty, so the
			// cleanup below then runs.
			Boolean emptyExtent = extentEmpty(className);
			Boolean embedded = TypeMap.isEmbeddedType(type);
			Boolean runtimeUpToDate = persister.isSchemaRuntimeUpToDate(className);

			// Embedded types skip this check because they have no extent of their own to protect.
			if (!embedded && runtimeUpToDate && !emptyExtent)
			{
				throw new XEPException("Cannot import - extent for " + className + " not empty.");
			}

			List<string> generatedClasses = new List<string>();
			generate(type, false, generatedClasses);
			// Clears the extent only when it was empty before the schemas were saved.
			if (emptyExtent)
			{
				cleanupExtent(className);
			}
			return generatedClasses;
		}


		// Get the last compile time fo relevant top-level class
		internal static string getClassLastCompiled(Type type) {
			// Uses the last write time of the file holding the type's assembly, as a string, as
			// the class's compile time. Nested types resolve to their outermost declaring type
			// first, and all types in one assembly file share the value.
			if (type.IsNested) type = TypeMap.getTopLevelClass(type);
			return new FileInfo(new Uri(type.Assembly.CodeBase).LocalPath).LastWriteTime.ToString();
		}


		/// <summary>
		/// Builds and saves the schema for one type after its base classes and interfaces; serial
		/// marks the type as embedded. The lock covers the whole recursion, which re-enters it on
		/// the same thread.
		/// </summary>
		private void generate(Type type, Boolean serial, List<string> generatedClasses)
		{
			lock (this)
			{
				// System namespace types, enums and types already in generatedClasses produce no
				// schema, while generic types are rejected outright.
				if (type.Namespace.Equals("System"))
				{
					return;
				}
				if (type.IsGenericType)
				{
					throw new XEPException("Cannot import generic type: " + type);
				}
				if (type.IsEnum)
				{
					return;
				}
				if ((generatedClasses.Contains(type.FullName)))
				{
					return;
				}
				// Already covered by the check just above.
				if (serial && generatedClasses.Contains(type.FullName))
				{
					return;
				}

				// In full mode the base class chain is saved first, stopping before System.Object.
				Type superClass = type.BaseType;
				if (!flatMode && superClass != null && !(superClass == typeof(object)))
				{
					generate(superClass, serial, generatedClasses);
				}
				// Each non-generic interface is recorded as implemented by this type and generated
				// before it; generic interfaces are ignored.
				Type[] interfaces = type.GetInterfaces();
				for (int i = 0; i < interfaces.Length; i++)
				{
					if (interfaces[i].IsGenericType==false)
					{
						// Keep track of every class that implements an interface
						string interfaceName = interfaces[i].Name;
						if (!interfaceImplementers.ContainsKey(interfaceName))
						{
							List<string> implementers = new List<string>() { type.Name };
							interfaceImplementers[interfaceName] = implementers;
						}
						else {
							interfaceImplementers[interfaceName].Add(type.Name);
						}

						if (!generatedClasses.Contains(interfaces[i].Name))
						{
							generate(interfaces[i], serial, generatedClasses);
						}
					}

				}

				// A fresh metadata document is made per type, and class attributes, indices and
				// properties are added in that order before it is serialized.
				String className = TypeMap.normalizeName(type.FullName);
				List<Type> embeddedTypes = new List<Type>();
				metaDataGenerator = new FOIMetadataGenerator();
				createClass(type, className, serial);
				generateIndices(type, serial);
				generateProperties(type, embeddedTypes);
				// Parsed before SaveSchema, so any exception Parse raises stops the save.
				var metadata = metaDataGenerator.SaveAsString();
				InterSystems.XEP.Metadata.Parser.Parse(metadata);
				persister.SaveSchema(metadata);

				// Embedded types found among this type's fields are generated after it is saved,
				// each as embedded when in flat mode or marked [Embedded], and only if the
				// persister does not report it current.
				foreach (Type clazz in embeddedTypes)
				{
					String embeddedClassName = TypeMap.normalizeName(clazz.FullName);
					Boolean embeddedFlag = flatMode || TypeMap.isEmbeddedType(clazz);
					if (!persister.isSchemaUpToDate(embeddedClassName, getClassLastCompiled(clazz)))
					{
						generate(clazz, embeddedFlag, generatedClasses);
					}
				}
				// Recorded only after all of its embedded types have been handled.
				generatedClasses.Add(className);

				// Some classes including generic types will always have no explicitly defined resolver-mapped implementers 
				// and not implement any interfaces, resulting in those types never being generated
				if (persister.interfaceResolver == null && type.IsInterface && !interfaceImplementers.ContainsKey(type.Name)) {
					// An interface with no resolver needs at least one implementer recorded
					// earlier on this Generator, through interface traversal of a generated class.
					throw new XEPException(
						string.Format(XEPMessage.XEP_SCHEMA_GENERATOR_INTERFACE_NO_RESOLVER, type.Name, type.Name));
				}

				if (persister.interfaceResolver != null && type.IsInterface) {
					// With a resolver, the interface's implementation type is generated next, with
					// no declaring type or field name supplied.
					Type implementer = persister.interfaceResolver.GetImplementationType(null, null, type);
					if (implementer != null)
					{
						generate(implementer, serial, generatedClasses);
					}
				}
			}
		}

		/// <summary>
		/// Adds one property per mapped field. A name longer than 179 characters throws before its
		/// property is created, and nested types met along the way are added to embeddedTypes for
		/// the caller to generate.
		/// </summary>
		private void generateProperties(Type type, List<Type> embeddedTypes)
		{
			List<FOIFieldMetadata> foiFields = GetAVROFieldMetaDataArray(type, persister, flatMode, embeddedTypes);
			foreach (FOIFieldMetadata foiField in foiFields)
			{
				String foiname = TypeMap.normalizeName(foiField.Name);
				if (foiname.Length > 179)
				{
					throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_GENERATOR_PROPERTY_NAME_TOO_LONG, foiname));
				}
				metaDataGenerator.createProperty(foiname, foiField);
			}
		}
		/// <summary>
		/// Maps every field Mapper.getAllFields returns for the mode. The interface resolver is
		/// passed only in flat mode, so in full mode interface-typed fields keep their interface
		/// type; each result takes the field's reflection name.
		/// </summary>
		private static List<FOIFieldMetadata> GetAVROFieldMetaDataArray(Type clazz, EventPersister persister, Boolean flatMode, List<Type> embeddedTypes)
		{
			List<FOIFieldMetadata> meta = new List<FOIFieldMetadata>();
			List<System.Reflection.FieldInfo> fields = Mapper.getAllFields(clazz, flatMode);
			for (int i = 0; i < fields.Count; i++)
			{
				System.Reflection.FieldInfo field = fields[i];
				Type fieldType = field.FieldType;
				FOIFieldMetadata fld;
				if (flatMode)
				{
					fld = TypeMap.getAVROFieldMetaData(field, fieldType, persister.GetInterfaceResolver(), embeddedTypes);
				}
				else
				{
					fld = TypeMap.getAVROFieldMetaData(field, fieldType, null, embeddedTypes);
				}
				fld.Name = field.Name;
				meta.Add(fld);
			}
			return meta;
		}

		/// <summary>
		/// Writes the class-level attributes. These are the name; a category of embedded when
		/// serial, else persistent; supers and interface/abstract flags in full mode only; the
		/// import timestamp and generator tag; and final and importFlags, which are true in flat
		/// mode or for embedded types.
		/// </summary>
		private void createClass(Type type, String className, Boolean serial)
		{
			metaDataGenerator.AddClassAttribute("name", className);

			if (serial)
			{
				metaDataGenerator.AddClassAttribute("category", "embedded");
			}
			else
			{
				Type superClass = type.BaseType;
				Boolean isInterface = type.IsInterface;
				Boolean isAbstract = type.IsAbstract;
				Type[] interfaces = type.GetInterfaces();

				metaDataGenerator.AddClassAttribute("category", "persistent");

				if (!flatMode)
				{
					// Supers are written when the base class is not System.Object or when the type
					// has no interfaces.
					if (superClass != typeof(object) || interfaces.Length == 0)
					{
						addSupers(isInterface, superClass, interfaces);
					}
				}

				if (!flatMode && (isInterface || isAbstract))
				{
					if (isInterface)
					{
						metaDataGenerator.AddClassAttribute("interface", true);
					}
					else
					{
						metaDataGenerator.AddClassAttribute("interface", false);
					}
					if (isAbstract)
					{
						metaDataGenerator.AddClassAttribute("abstract", true);
					}
					else
					{
						metaDataGenerator.AddClassAttribute("abstract", true);
					}
				}
			}
			// Same timestamp source as the up-to-date check in generate, so the saved schema can
			// be compared against it later.
			metaDataGenerator.AddClassAttribute("importTimestamp", getClassLastCompiled(type));
			metaDataGenerator.AddClassAttribute("generatedBy", "xep");
			if (flatMode | serial)
			{
				metaDataGenerator.AddClassAttribute("final", true);
			}
			else
			{
				metaDataGenerator.AddClassAttribute("final", false);
			}
			if (flatMode | serial)
			{
				metaDataGenerator.AddClassAttribute("importFlags", true);
			}
			else
			{
				metaDataGenerator.AddClassAttribute("importFlags", false);
			}
		}

		/// <summary>
		/// Walks base classes upward and returns true at the first field carrying exactly one [Id]
		/// that is not generated; generated ids in base classes do not count. Attributes are read
		/// through GetAttributes, so an [Id] on an auto-property is found.
		/// </summary>
		private Boolean checkForInheritedId(Type type) {
			type = type.BaseType;
			while (type != null)
			{
				List<System.Reflection.FieldInfo> fields = Mapper.getAllFields(type, flatMode);
				Id[] id = null;
				for (int i = 0; i < fields.Count; i++) {
					id = (Id[])TypeMap.GetAttributes(fields[i], typeof(Id), false);
					if (id.Length == 1 && id[0].generated==false) return true;
				}
				type = type.BaseType;
			}
			return false;
		}

		/// <summary>
		/// Creates the id-key and [Index] indices for a class and enforces the id rules; interfaces
		/// get none.
		/// </summary>
		private void generateIndices(Type type, Boolean serial)
		{
			if (type.IsInterface)
			{
				return;
			}
			// Fields are collected as in flat mode regardless of flatMode.
			List<System.Reflection.FieldInfo> fields = Mapper.getAllFields(type, true);
			String[] idKeyFields = null;
			Index[] indices = (Index[])type.GetCustomAttributes(typeof(Index), false);
			Boolean inheritedIndexIdkeyAnnotation = hasInheritedIndexIdkeyAnnotation(type);
			System.Reflection.FieldInfo idField = null;
			// An [Id] declared on this type becomes idField, while one found on an inherited field
			// marks the id as inherited instead. A further [Id] after idField is set throws.
			for (int i = 0; i < fields.Count; i++) {
				if (((Id[])fields[i].GetCustomAttributes(typeof(Id),false)).Length == 1) {
					if (idField != null) {
						throw new XEPException("Cannot have more than one @Id.");
					}
					if (fields[i].DeclaringType == type) {
						idField = fields[i];
					} else {
						inheritedIndexIdkeyAnnotation = true;
					}
				}
			}

			// Check further up the type tree for @Id declaration
			if (idField==null && !inheritedIndexIdkeyAnnotation) inheritedIndexIdkeyAnnotation = checkForInheritedId(type);

			// A generated id must be long?; a user id must be int, long, string or int?/long?.
			// Either way a unique idkey index named after the field is created.
			if (idField != null)
			{
				if (((Id[])idField.GetCustomAttributes(typeof(Id), false))[0].generated)
				{
					if (idField.FieldType != typeof(long?))
					{
						throw new XEPException("Generated @Id has to be System.Int64? type.");
					}

					String name = TypeMap.normalizeName(idField.Name);
					metaDataGenerator.createIndex(name, name, IndexType.idkey.ToString(), true);
				}
				else {
					Type t = idField.FieldType;
					if (t != typeof(int) && t != typeof(long) && t != typeof(String) && t != typeof(int?) && t != typeof(long?))
					{
						throw new XEPException("User defined @Id can be only System.Int32, System.Int64 or System.String.");
					}
					String name = TypeMap.normalizeName(idField.Name);
					metaDataGenerator.createIndex(name, name, IndexType.idkey.ToString(), true);
				}
			}
			// Set when an [Index] of type idkey is processed, and used by the full-mode id
			// requirement at the end.
			Boolean haveIdKey = false;
			// GetCustomAttributes returns an empty array rather than null, so this branch always
			// runs before the full-mode id check below.
			if (indices != null)
			{
				foreach (Index index in indices)
				{
					String[] annotationFields = index.fields;
					String indexName = index.name;
					// The name is checked before the skip test, so an empty name passes
					// verification and is then skipped.
					verifyIndexName(indexName);
					if (fields.Count == 0 || indexName.Equals(""))
					{
						continue;
					}
					for (int i = 0; i < annotationFields.Length; i++)
					{
						// Writes the normalized name back into the attribute's own array; each
						// entry must name a field of this type, or the not-found exception is
						// thrown.
						annotationFields[i] = TypeMap.normalizeName(annotationFields[i]);
						if (!MatchIndexField(annotationFields[i], fields))
						{
							throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_GENERATOR_INDEX_FIELD_NOT_FOUND, indexName, annotationFields[i]));
						}
					}

					string foiFieldsStr = "";
					// Example: fields {"a","b"} give "a,b"; an empty field list gives "" and the
					// index is skipped.
					foiFieldsStr = String.Join(",", annotationFields);
					if (foiFieldsStr.Length == 0)
					{
						continue;
					}
					IndexType annotationType = index.type;
					switch (annotationType)
					{
					// bitmapskip creates nothing. idkey allows one per type, never alongside an
					// [Id] field and not for an embedded type in flat mode, and other types create
					// a non-unique index.
					case IndexType.bitmapskip:
						break;
					case IndexType.simple:
						metaDataGenerator.createIndex(indexName, foiFieldsStr, annotationType.ToString(), false);
						break;
					case IndexType.idkey:
						haveIdKey = true;
						if (idKeyFields != null)
						{
							throw new XEPException(XEPMessage.XEP_SCHEMA_GENERATOR_INDEX_MULTIPLE_IDKEYS);
						}
						if (idField != null)
						{
							throw new XEPException(XEPMessage.XEP_SCHEMA_GENERATOR_INDEX_IDKEY_AND_ID_FIELD);
						}
						if (flatMode && serial)
						{
							throw new XEPException(string.Format(XEPMessage.XEP_SCHEMA_GENERATOR_INDEX_IDKEY_AND_FLAT_MODE, type.Name));
						}
						metaDataGenerator.createIndex(indexName, foiFieldsStr, annotationType.ToString(), true);
						idKeyFields = annotationFields;
						break;
					default:
						metaDataGenerator.createIndex(indexName, foiFieldsStr, index.type.ToString(), false);
						break;
					}
				}
			}
			// In full mode a non-embedded type needs its own [Id], an inherited [Id] or idkey
			// index, or an idkey [Index] on itself.
			if (idField==null && !flatMode && !inheritedIndexIdkeyAnnotation  && !(type.GetCustomAttributes(typeof(Embedded), false).Length != 0) && !haveIdKey)
			{
				throw new XEPException("Unable to import "+ type.Name +". User defined id key required in full mode.");
			}
		}

		/// <summary>
		/// Rejects names containing an underscore or a dollar sign; an empty name passes.
		/// </summary>
		private static void verifyIndexName(String indexName)
		{
			if (indexName.Contains("_") || indexName.Contains("$"))
			{
				throw new XEPException("Invalid index name: " + indexName);
			}
		}
		/// <summary>
		/// Splits a dotted path, for example "address.city" into ["address", "city"], and matches
		/// from the first segment.
		/// </summary>
		private static Boolean MatchIndexField(String f, List<System.Reflection.FieldInfo> fields)
		{
			return MatchIndexField(System.Text.RegularExpressions.Regex.Split(f, @"\."), fields, 0);
		}

		/// <summary>
		/// Returns true only for a single-segment path naming a field, and false when no field has
		/// the segment's name. A multi-segment path whose first segment matches throws:
		/// InvalidOperationException when the field's type carries [Embedded], XEPException
		/// otherwise.
		/// </summary>
		private static Boolean MatchIndexField(String[] chain, List<System.Reflection.FieldInfo> fields, int idx)
		{
			foreach (System.Reflection.FieldInfo field in fields)
			{
				if (field.Name.Equals(chain[idx]))
				{
					if (idx == chain.Length - 1)
					{
						return true;
					}
					Type fieldType = field.FieldType;
					if (fieldType.GetCustomAttributes(typeof(Embedded), false).Length != 0)
					{
						String fullFieldName = String.Join(".", chain);
						String topField = chain[idx ];
						throw new InvalidOperationException(
								"Class " + field.DeclaringType.Name
										+ ": Index on " + fullFieldName
										+ " is defined on a property \"" + topField + "\" of embedded class ("
										+ fieldType.Name
										+ "). This is not supported by XEP Runtime");
					}
					String fullName = String.Join(".", chain);
					String fieldString = chain[idx];
					throw new XEPException(string.Format(
							XEPMessage.XEP_SCHEMA_GENERATOR_INDEX_FIELD_REFERENCES_IMPLICIT_EMBEDDED,
							field.DeclaringType.Name,
							fullName,
							fieldString,
							fieldType.Name
						));
				}
			}
			return false;
		}

		/**
		 * Check if any of the super-classes of <code>type</code> has the
		 * Index annotation with idkey index type.
		 * 
		 * @param type Class to check
		 * @return True if superclass has annotation, false otherwise.
		 */
		private static Boolean hasInheritedIndexIdkeyAnnotation(Type type)
		{
			type = type.BaseType;
			while (type != null && type != typeof(Object))
			{
				Index[] indices = getIndexAnnotations(type);
				if (indices != null)
				{
					for (int i = 0; i < indices.Length; i++)
					{
						if (indices[i].type == IndexType.idkey)
						{
							return true;
						}
					}
				}
				type = type.BaseType;
			}
			return false;
		}

		private static Index[] getIndexAnnotations(Type type)
		{
			// Reads attributes declared on the type itself only, not ones inherited from its
			// bases.
			return (Index[])type.GetCustomAttributes(typeof(Index), false);
		}

		/// <summary>
		/// Compiles the given schema names in one persister call, dropping duplicates while keeping
		/// first-seen order; an empty list makes no call. Example: ["A","B","A"] builds "A,B," and
		/// the trailing comma is cut to give "A,B".
		/// </summary>
		internal void compile(List<string> classes)
		{
			lock (this)
			{
			     String classNames = "";
                 Dictionary<string,string> names = new Dictionary<string,string>();
                 foreach (String className in classes) {
                     if(!names.ContainsKey(className)){
                         classNames = classNames + className + ",";
                         names.Add(className,"");
                     }
                 }
                 if(classNames.Length==0)
                     return;
                 persister.callApiXEP("CompileSchemas", classNames.Substring(0, classNames.Length-1));
            }
		}

		/// <summary>
		/// With no ADO.NET connection the extent is taken as empty without asking the persister.
		/// </summary>
		private Boolean extentEmpty(String className)
		{
			if (persister.adoNETConnection == null)
			{
				return true;
			}
			return persister.isExtentEmpty(className);
		}

		private void cleanupExtent(string className)
		{
			persister.callApiXEP("CleanUpExtent", className);
		}

		/// <summary>
		/// True when the field has an [Id] whose generated flag is set, read through GetAttributes
		/// so auto-properties are covered.
		/// </summary>
		private static Boolean generatedIdField(System.Reflection.FieldInfo field)
		{
			Id[] anns = (Id[])TypeMap.GetAttributes(field, typeof(Id), false);
			if (anns.Length != 0 && anns[0].generated)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Writes the super attribute as a comma-separated list of the base class and interfaces.
		/// For a non-interface type with any interface, it only sets category again and returns
		/// without writing super.
		/// </summary>
		private void addSupers(Boolean isInterface, Type superClass, Type[] interfaces)
		{
			String supers = "";
			if (!isInterface)
			{
				for (int i = 0; i < interfaces.Length; i++)
				{
					if (interfaces[i].IsInterface)
					{
						metaDataGenerator.AddClassAttribute("category", "persistent");
						return;
					}
				}
			}
			if (superClass != null && !(superClass == typeof(Object)))
			{
				if (!(supers.Equals("")))
				{
					supers += ",";
				}
				supers = TypeMap.normalizeName(superClass.FullName);
			}
			for (int i = 0; i < interfaces.Length; i++)
			{
				if (!(supers.Equals("")))
				{
					supers += ",";
				}
				supers += TypeMap.normalizeName(interfaces[i].FullName);
			}
			metaDataGenerator.AddClassAttribute("super", supers);
		}

		/// <summary>
		/// Returns the input types ordered by the deepest depth at which each is referenced, depth
		/// 0 first. Each type appears once, and types absent from the depth map, such as System
		/// types, are dropped. Example: input [B, A] where A has a field of type B scores A at 0
		/// and B at 1, giving [A, B].
		/// </summary>
		public Type[] ExpandAndOrderClassImportList(Type[] classes, Boolean flatMode) {
			Dictionary<Type, int> classDepthList = new Dictionary<Type, int>();
			List<Type> associatedImportList = new List<Type>();
			Dictionary<Type, string> associatedTypes = new Dictionary<Type, string>();
			foreach (Type currentClass in classes) {
				associatedImportList.Add(currentClass);
				AssignScore(currentClass, classDepthList, 0, flatMode, associatedTypes);
			}

			Dictionary<int, List<Type>> scoreToClassList = new Dictionary<int, List<Type>>();
			foreach (KeyValuePair<Type, int> pair in classDepthList) {
				if (!scoreToClassList.ContainsKey(pair.Value)) {
					List<Type> classList = new List<Type>();
					classList.Add(pair.Key);
					scoreToClassList.Add(pair.Value, classList);
				} else {
					scoreToClassList[pair.Value].Add(pair.Key);
				}
			}



			List<Type> orderedClassImportList = new List<Type>();
			int scoreIndex = 0;

			// Walks scores upward from 0 and stops at the first score with no types.
			while (scoreToClassList.ContainsKey(scoreIndex)) {
				foreach (Type cls in scoreToClassList[scoreIndex]) {
					// Only types named in the input are returned; the types they reference only
					// shape the order.
					if (associatedImportList.Contains(cls)) {
						orderedClassImportList.Add(cls);
					}
				}
				scoreIndex++;
			}

			Type[] orderedClasses = new Type[orderedClassImportList.Count];
			orderedClassImportList.CopyTo(orderedClasses);

			return orderedClasses;
		}

		/// <summary>
		/// Records the greatest depth at which a non-System, non-primitive type is reached, then
		/// recurses at depth + 1 into field types, the base class in full mode, and interfaces.
		/// associatedTypes marks types already followed, so each is descended into at most once per
		/// ExpandAndOrderClassImportList call.
		/// </summary>
		public void AssignScore(Type currentClass, Dictionary<Type, int> depthList, int depth, Boolean flatMode, Dictionary<Type, string> associatedTypes) {

			// Throws for any type isEvent rejects, before scoring.
			TypeMap.isEvent(currentClass, new Stack<Type>());

			if (TypeMap.GetModule(currentClass).ScopeName != typeof(object).Module.ScopeName
				&& !(TypeMap.GetModule(currentClass).ScopeName.StartsWith("System"))
				&& !(TypeMap.IsPrimitiveType(currentClass))) {
				if(!depthList.ContainsKey(currentClass) || depth > depthList[currentClass])
					depthList[currentClass] = depth;
			}

			List<System.Reflection.FieldInfo> fields = Mapper.getAllFields(currentClass, flatMode);
			foreach (System.Reflection.FieldInfo field in fields) {

				if (TypeMap.GetModule(field.FieldType).ScopeName != typeof(object).Module.ScopeName
				    && !(TypeMap.GetModule(field.FieldType).ScopeName.StartsWith("System"))
					&& !(TypeMap.IsPrimitiveType(field.FieldType))
					&& !associatedTypes.ContainsKey(field.FieldType)) {
					List<Type> embeddedTypes = new List<Type>();
					// Reuses the field mapper only to learn which type the field refers to.
					// Exactly one collected type, such as the implementation of a resolved
					// interface, is followed; otherwise, as for an enum field, the declared field
					// type is followed.
					TypeMap.getAVROFieldMetaData(field, field.FieldType, persister.interfaceResolver, embeddedTypes);
					if (embeddedTypes.Count == 1) {
						associatedTypes[embeddedTypes[0]] = "";
						AssignScore(embeddedTypes[0], depthList, depth+1, flatMode, associatedTypes);
					}
					else {
						associatedTypes[field.FieldType] = "";
						AssignScore(field.FieldType, depthList, depth+1, flatMode, associatedTypes);
					}
				}
			}

			// In full mode the base class is scored too, unless it is System.Object, comes from a
			// System module or was already followed.
			if (!flatMode
				&& !TypeMap.IsTopOfHierarchy(currentClass)
				&& TypeMap.GetModule(TypeMap.GetSuperClass(currentClass)).ScopeName != typeof(object).Module.ScopeName
				&& !(TypeMap.GetModule(TypeMap.GetSuperClass(currentClass)).ScopeName.StartsWith("System"))
				&& !associatedTypes.ContainsKey(TypeMap.GetSuperClass(currentClass))) {
				associatedTypes[TypeMap.GetSuperClass(currentClass)] = "";
				AssignScore(TypeMap.GetSuperClass(currentClass), depthList, depth+1, flatMode, associatedTypes);
			}
			var interfaces = currentClass.GetInterfaces();
			foreach (Type iFace in interfaces) {
				if (TypeMap.GetModule(iFace).ScopeName != typeof(object).Module.ScopeName
				    && !(TypeMap.GetModule(iFace).ScopeName.StartsWith("System"))
					&& !associatedTypes.ContainsKey(iFace)) {
					associatedTypes[iFace] = "";
					AssignScore(iFace, depthList, depth+1, flatMode, associatedTypes);
				}
			}
		}
	}
}
