/*
 * Turns schema metadata fetched from the server as JSON into a tree of AbstractSchema objects, and
 * caches the named results for each container type. GetSchema first looks in the cache, where
 * primitive names always produce a fresh PrimitiveSchema. On a miss it fetches JSON through the
 * persister, and Parse dispatches on "category", "logicalType" or "type" to the record, logical,
 * enum, array, map or primitive parsers; any other type string is loaded again through GetSchema.
 * Persistent records make a second server call for their storage record, from which the id key,
 * serial maps, index count and shard details are built. Fields not already in a record's field map
 * are either inherited from the super schema or added as unmapped fields. The cache and
 * defaultNamespace are shared by every parse; when no namespace was given, the first namespaced
 * name that CreateSchemaName sees becomes the default for later bare names.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace InterSystems.XEP.Metadata
{
	using Util = Internal.Util;

	/// <summary>
	/// Internal use. This class manages metadata for schemas. It loads and caches schemas.
	/// </summary>
	internal partial class Schemas
	{
		/// <summary>
		/// Parse matches these strings against the lowercased "category" value, and only the
		/// persistent and embedded categories lead to ParseRecord there.
		/// </summary>
		internal const string CATEGORY_PERSISTENT = "persistent";
		internal const string CATEGORY_EMBEDDED = "embedded";
		internal const string CATEGORY_LOGICAL = "logical";

		/// <summary>
		/// Supplies all schema JSON through GetSchemaJSON, GetSchemaForClassJSON and
		/// GetSchemaRecordJSON, and is passed into every field info the mapper creates.
		/// </summary>
		private EventPersister persister;

		// cache of known schemas
		private readonly IDictionary<string, IDictionary<string, AbstractSchema>> containerSchemas;

		/// <summary>
		/// Qualifies names that carry no namespace. When it starts as null, CreateSchemaName sets
		/// it from the first name that does have a namespace.
		/// </summary>
		private string defaultNamespace;

		/// <summary>
		/// GetCachedSchema looks up lowercased names, so "INT" matches there, while Parse looks up
		/// the exact string. Each hit becomes a new PrimitiveSchema through Create and is never
		/// cached.
		/// </summary>
		internal static readonly Dictionary<string, AbstractSchema.SchemaType> PRIMITIVES = new Dictionary<string, AbstractSchema.SchemaType>()
		{
			{ "string", AbstractSchema.SchemaType.STRING },
			{ "bytes", AbstractSchema.SchemaType.BYTES },
			{ "short", AbstractSchema.SchemaType.SHORT },
			{ "int", AbstractSchema.SchemaType.INT },
			{ "long", AbstractSchema.SchemaType.LONG },
			{ "float", AbstractSchema.SchemaType.FLOAT },
			{ "double", AbstractSchema.SchemaType.DOUBLE },
			{ "boolean", AbstractSchema.SchemaType.BOOLEAN },
			{ "null", AbstractSchema.SchemaType.NULL }
		};

		/// <summary>
		/// With a null namespace, the default namespace is later taken from the first namespaced
		/// schema name parsed.
		/// </summary>
		internal Schemas(EventPersister persister)
			: this(persister, null)
		{ // use default namespace
		}

		internal Schemas(EventPersister persister, string namespc)
		{
			this.persister = persister;
			// Only the outer dictionary exists at first; CacheSchema creates each container's
			// inner dictionary the first time something is cached for it.
			containerSchemas = new ConcurrentDictionary<string, IDictionary<string, AbstractSchema>>();
			defaultNamespace = namespc;
		}

		/// <summary>
		/// Everything loaded here is cached under the static mapper container type. A bare name is
		/// completed with the default namespace before the server is asked, and the result is
		/// cached under that full name.
		/// </summary>
		internal AbstractSchema GetSchema(string schemaName)
		{
			// Primitive names and already cached schemas return here without any server call.
			AbstractSchema result = GetCachedSchema(AbstractMapper.MAPPER_TYPE_STATIC, schemaName);
			if (result != null)
			{
				return result;
			}

			SchemaName fullName = CreateSchemaName(schemaName);

			string json = persister.GetSchemaJSON(fullName.getFull());
			// Parsing can recurse into GetSchema for referenced types, and it caches any
			// namedTypes before this result comes back.
			result = Parse(Parser.Parse(json).topNode, AbstractMapper.MAPPER_TYPE_STATIC);

			// CacheSchema keeps the first entry for a key, so if two threads load the same name,
			// the second result is still returned to its caller but is not stored.
			CacheSchema(AbstractMapper.MAPPER_TYPE_STATIC, fullName.getFull(), result);
			return result;
		}

		/// <summary>
		/// Returns null for any non-persistent result, such as an embedded record or a primitive.
		/// Exceptions from loading or parsing pass through.
		/// </summary>
		internal PersistentSchema GetPersistentSchema(string schemaName)
		{
			AbstractSchema schema = GetSchema(schemaName);
			if (schema is PersistentSchema)
			{
				return (PersistentSchema)schema;
			}

			return null; // not a persistent schema
		}

		/// <summary>
		/// Like GetPersistentSchema, but the server finds the schema by the class name; not cached.
		/// </summary>
		private PersistentSchema GetPersistentSchemaForClass(string className)
		{
			// Each call is a server round trip, because nothing is cached here.
			string json = persister.GetSchemaForClassJSON(className);
			return Parse(Parser.Parse(json).topNode, AbstractMapper.MAPPER_TYPE_STATIC) as PersistentSchema;
		}

		/// <summary>
		/// Looks at primitives first, case-insensitively, and then at the container's dictionary.
		/// Returns null when the container has no entries yet or the name is absent.
		/// </summary>
		private AbstractSchema GetCachedSchema(string containerType, string schemaName)
		{
			if (PRIMITIVES.ContainsKey(schemaName.ToLower()))
			{
				return Create(PRIMITIVES[schemaName.ToLower()]);
			}
			else if (containerSchemas.ContainsKey(containerType))
			{
				// A name containing a dot is used as the key exactly as given. Any other name is
				// qualified with the default namespace first, matching the full-name keys
				// GetSchema stores.
				if (schemaName.IndexOf('.') >= 0)
				{
					return Util.getOrDefault(containerSchemas[containerType], schemaName, null);
				}
				else
				{
					SchemaName fullName = CreateSchemaName(schemaName);
					return Util.getOrDefault(containerSchemas[containerType], fullName.getFull(), null);
				}
			}
			return null;
		}

		/// <summary>
		/// A null schema is ignored, and an existing entry for the same key is never replaced.
		/// </summary>
		private void CacheSchema(string containerType, string schemaName, AbstractSchema schema)
		{
			if (schema != null)
			{
				// The check and the add run under one lock, so two threads that both miss cannot
				// both add the same key.
				lock (containerSchemas)
				{
					if (!containerSchemas.ContainsKey(containerType))
					{
						containerSchemas.Add(containerType, new ConcurrentDictionary<string, AbstractSchema>());
					}

					if (!containerSchemas[containerType].ContainsKey(schemaName))
					{
						containerSchemas[containerType].Add(schemaName, schema);
					}
				}
			}
		}

		/// <summary>
		/// A node carrying "error" throws with the server's message. Otherwise the checks run in
		/// this order: category, then logicalType, then a "type" string, then a "type" link. A node
		/// with none of these yields null.
		/// </summary>
		private AbstractSchema Parse(Parser.MetaDataItem mdi, string containerType)
		{
			if (mdi == null)
			{
				throw new XEPException("Cannot Parse null schema");
			}
			if (mdi.info.ContainsKey("error"))
			{
				throw new XEPException(mdi.info["error"]);
			}

			// Named types are cached before the main node is parsed, so fields that refer to them
			// by name are found in the cache.
			if (mdi.links.ContainsKey("namedTypes"))
			{
				ParseNamedTypes(mdi.links["namedTypes"], containerType);
			}

			if (mdi.info.ContainsKey("category"))
			{
				// The value is lowercased, so "Persistent" is accepted. Any value other than the
				// two record categories throws, including "logical".
				string category = mdi.info["category"].ToLower();
				if (category == CATEGORY_EMBEDDED || category == CATEGORY_PERSISTENT)
				{
					return ParseRecord(mdi, containerType, category);
				}

				throw new XEPException("Invalid schema category: " + category);

			}
			else if (mdi.info.ContainsKey("logicalType"))
			{
				return ParseLogical(mdi, containerType);
			}
			else if (mdi.info.ContainsKey("type"))
			{
				string type = mdi.info["type"];
				// This lookup is case-sensitive, unlike the one in GetCachedSchema.
				if (PRIMITIVES.ContainsKey(type))
				{
					return Create(PRIMITIVES[type]);
				}
				else
				{
					try
					{
						switch (type)
						{

							case "enum":
								return ParseEnum(mdi, containerType);

							case "array":
								return ParseArray(mdi, containerType);

							case "map":
								return ParseMap(mdi, containerType);

							default:
								// Any other type string is taken to be a schema name and loaded
								// through GetSchema, which may call the server.
								return GetSchema(type);

						}
					}
					catch (Exception e)
					{
						// The stack trace is printed, and the bare throw then rethrows the same
						// exception with its trace kept.
						Console.WriteLine(e.StackTrace);
						throw;
					}
				}
			}
			else if (mdi.links.ContainsKey("type"))
			{
				// Here the type is a nested node rather than a name, so it is parsed recursively
				// in the same container.
				return Parse(mdi.links["type"], containerType);
			}

			return null;
		}

		/// <summary>
		/// Returns null for a null name. A name without a namespace is rebuilt with
		/// defaultNamespace if one is set. A namespaced name fills defaultNamespace when it is
		/// still null, so the first such name decides the default for all later calls.
		/// </summary>
		private SchemaName CreateSchemaName(string name, string namespc = null)
		{
			if (name != null)
			{
				SchemaName result = new SchemaName(name, namespc);
				if (result.GetNamespace() == null)
				{
					if (defaultNamespace != null)
					{
						result = new SchemaName(name, defaultNamespace);
					}
				}
				else if (defaultNamespace == null)
				{
					defaultNamespace = result.GetNamespace();
				}
				return result;
			}
			return null;
		}

		/// <summary>
		/// The element type comes from an "items" name or an "items" node, and is null when neither
		/// is present. The "dimension" value defaults to 0 when missing, and int.Parse throws if it
		/// is not numeric.
		/// </summary>
		private ArraySchema ParseArray(Parser.MetaDataItem mdi, string containerType)
		{
			AbstractSchema schema;
			int dim = 0;

			if (mdi.info.ContainsKey("items"))
			{
				string items = mdi.info["items"];
				schema = GetSchema(items);
			}
			else if (mdi.links.ContainsKey("items"))
			{
				schema = Parse(mdi.links["items"], containerType);
			}
			else
			{
				schema = null;
			}

			if (mdi.info.ContainsKey("dimension"))
			{
				dim = int.Parse(mdi.info["dimension"]);
			}

			// PersistentSchema must be tested before RecordSchema, because PersistentSchema is
			// assigned to RecordSchema variables in ParseRecord and would otherwise be wrapped as
			// embedded. Elements are wrapped with true here, whereas plain fields use false.
			if (schema is PersistentSchema)
			{
				schema = new ReferenceSchema((PersistentSchema)schema, true);
			}
			else if (schema is RecordSchema)
			{
				schema = new EmbeddedSchema((RecordSchema)schema, true);
			}

			return new ArraySchema(schema, dim);
		}

		/// <summary>
		/// Returns null when the node has no "type" link. Fields are read only when that linked
		/// node's type is "record" and it has "fields"; otherwise the SerialSchema gets an empty
		/// list with the "structure" value.
		/// </summary>
		private SerialSchema ParseEmbedded(RecordSchema schema, Parser.MetaDataItem mdi, AbstractMapper mapper)
		{
			string structure = Util.getOrDefault(mdi.info, "structure", null);

			if (mdi.links.ContainsKey("type"))
			{
				List<AbstractFieldInfo> fields = new List<AbstractFieldInfo>();

				Parser.MetaDataItem type = mdi.links["type"];
				if (Util.getOrDefault(type.info, "type", "").Equals("record"))
				{
					if (type.links.ContainsKey("fields"))
					{
						fields = ParseFields(schema, type.links["fields"], mapper);
					}
				}
				return new SerialSchema(structure, fields);
			}

			return null;
		}

		private EnumSchema ParseEnum(Parser.MetaDataItem mdi, string containerType)
		{
			SchemaName name = ParseName(mdi);

			bool isFinal = Util.getOrDefault(mdi.info, "final", "false").Equals("true");
			string timestamp = Util.getOrDefault(mdi.info, "importTimestamp", "");
			string storageClass = Util.getOrDefault(mdi.info, "class", "");
			string signature = Util.getOrDefault(mdi.info, "signature", "");
			string super_ = Util.getOrDefault(mdi.info, "super", "");

			string[] symbols;

			if (mdi.links.ContainsKey("symbols"))
			{
				// Symbols come from the link's item list, and the array stays null when the node
				// has no "symbols".
				symbols = mdi.links["symbols"].arrayOfItems.ToArray();
			}
			else
			{
				symbols = null;
			}

			return new EnumSchema(name, isFinal, timestamp, storageClass, signature, super_, null, containerType, symbols);

		}

		/// <summary>
		/// Keeps the server's field order. Fields already in the schema's map are reused, and the
		/// rest go through resolveField, which also adds them to the schema's map.
		/// </summary>
		private List<AbstractFieldInfo> ParseFields(RecordSchema schema, Parser.MetaDataItem mdi, AbstractMapper mapper)
		{
			IDictionary<string, AbstractFieldInfo> schemaFields = schema.GetFields();

			List<AbstractFieldInfo> parsedFields = new List<AbstractFieldInfo>();

			foreach (Parser.MetaDataItem schemaField in mdi.arrayOfMDI)
			{
				string fieldName = schemaField.info["name"];

				if ((schemaFields == null) || (!schemaFields.ContainsKey(fieldName)))
				{
					parsedFields.Add(resolveField(schema, fieldName, schemaField, mapper));
				}
				else
				{
					parsedFields.Add(schemaFields[fieldName]);
				}
			}

			return parsedFields;
		}

		/// <summary>
		/// Resolves the field's type from "logicalType", a "type" name or a "type" node, and throws
		/// if none is present. A record result is wrapped as a reference or embedded schema with
		/// false, unlike array and map elements.
		/// </summary>
		private AbstractSchema ParseFieldType(string fieldName, Parser.MetaDataItem schemaField, AbstractMapper containerMapper)
		{
			try
			{
				AbstractSchema result;
				if (schemaField.info.ContainsKey("logicalType"))
				{
					result = ParseLogical(schemaField, containerMapper.containerType);
				}
				else if (schemaField.info.ContainsKey("type"))
				{
					string k = schemaField.info["type"];

					// Looks in the mapper's own container first, because GetSchema only consults
					// the static container's cache.
					result = GetCachedSchema(containerMapper.containerType, k);
					if (result == null)
					{
						result = GetSchema(k);
					}
				}
				else if (schemaField.links.ContainsKey("type"))
				{
					result = Parse(schemaField.links["type"], containerMapper.containerType);
				}
				else
				{
					throw new XEPException("Invalid field definition - missing type");
				}

				if (result is PersistentSchema)
				{
					result = new ReferenceSchema((PersistentSchema)result, false);
				}
				else if (result is RecordSchema)
				{
					result = new EmbeddedSchema((RecordSchema)result, false);
				}

				return result;
			}
			catch (Exception e)
			{
				Console.WriteLine(e.StackTrace);
				throw;
			}

			return null;
		}

		/// <summary>
		/// Returns null when the index lists no properties. Each property is resolved like a record
		/// field, and the name defaults to "indexKey".
		/// </summary>
		private KeySerialSchema ParseIndex(RecordSchema schema, Parser.MetaDataItem indexMDI, AbstractMapper mapper)
		{
			if (!indexMDI.links.ContainsKey("properties"))
			{
				return null;
			}

			IDictionary<string, AbstractFieldInfo> schemaFields = schema.GetFields();
			List<AbstractFieldInfo> fields = new List<AbstractFieldInfo>();
			bool generated = false;

			foreach (string itemKey in indexMDI.links["properties"].arrayOfItems)
			{
				if ((schemaFields == null) || (!schemaFields.ContainsKey(itemKey)))
				{ // an unmapped field
					fields.Add(resolveField(schema, itemKey, indexMDI, mapper));
				}
				else
				{
					fields.Add(schemaFields[itemKey]);
				}

				// This is recomputed for every property. With properties [A (identity), B] and the
				// index not flagged as generated, A sets it to true, then B resets it to false, so
				// only the last property's identity counts.
				generated = Util.getOrDefault(indexMDI.info, "generated", "false").Equals("true");
				if (!generated)
				{ // check if identity field
					if (schemaFields[itemKey].isIdentity)
					{
						generated = true;
					}
				}
			}

			KeySerialSchema result = new KeySerialSchema(false, generated,
			  mapper.getGeneratedKeyField(), fields);
			result.name = Util.getOrDefault(indexMDI.info, "name", "indexKey");
			result.subscript = null;

			return result;
		}

		/// <summary>
		/// A node whose type is not "record" gives a single-field key named by "name", generated
		/// when flagged or when the field is an identity field. A record node with "fields" gives a
		/// composite key through ParseFields, with generated left false. A record node without
		/// "fields" gives an empty key.
		/// </summary>
		private KeySerialSchema ParseKey(RecordSchema schema, Parser.MetaDataItem mdi, AbstractMapper mapper)
		{
			IDictionary<string, AbstractFieldInfo> schemaFields = schema.GetFields();

			List<AbstractFieldInfo> fields = new List<AbstractFieldInfo>();
			bool generated = false;

			if (!Util.getOrDefault(mdi.info, "type", "").Equals("record"))
			{
				string fkey = mdi.info["name"];
				AbstractFieldInfo fieldInfo;

				if ((schemaFields == null) || (!schemaFields.ContainsKey(fkey)))
				{ // an unmapped field
					fieldInfo = resolveField(schema, fkey, mdi, mapper);
				}
				else
				{
					fieldInfo = schemaFields[fkey];
				}
				fields.Add(fieldInfo);

				generated = Util.getOrDefault(mdi.info, "generated", "false").Equals("true");
				if (!generated)
				{ // check if identity field
					if (fieldInfo.isIdentity)
					{
						generated = true;
					}
				}
			}
			else if (mdi.links.ContainsKey("fields"))
			{
				Parser.MetaDataItem fieldsMDI = mdi.links["fields"];
				fields = ParseFields(schema, fieldsMDI, mapper);
			}

			KeySerialSchema result = new KeySerialSchema(Util.getOrDefault(mdi.info, "idkey", "false").Equals("true"), generated,
			  mapper.getGeneratedKeyField(), fields);
			// ParseStorage overwrites this name with the storage entry's name after the call.
			result.name = "IDKEY";
			result.subscript = null;

			return result;
		}

		/// <summary>
		/// The base type comes from a "type" name or a "type" node. For "iris-reference" and
		/// "iris-embedded", the schema named by "value" replaces it, wrapped with false, but only
		/// when that schema is a record of either kind.
		/// </summary>
		private LogicalSchema ParseLogical(Parser.MetaDataItem mdi, string containerType)
		{
			string logicalType = mdi.info["logicalType"];
			AbstractSchema schema = null;
			if (mdi.info.ContainsKey("type"))
			{
				string k = mdi.info["type"];

				schema = GetCachedSchema(containerType, k);
				if (schema == null)
				{
					schema = GetSchema(mdi.info["type"]);
				}
			}
			else if (mdi.links.ContainsKey("type"))
			{
				schema = Parse(mdi.links["type"], containerType);
			}

			if (logicalType.Equals("iris-reference") || logicalType.Equals("iris-embedded"))
			{
				AbstractSchema newSchema = GetSchema(mdi.info["value"]);
				if (newSchema is PersistentSchema)
				{
					schema = new ReferenceSchema((PersistentSchema)newSchema, false);
				}
				else if (newSchema is RecordSchema)
				{
					schema = new EmbeddedSchema((RecordSchema)newSchema, false);
				}
			}

			return new LogicalSchema(logicalType, schema);
		}

		/// <summary>
		/// Keys default to a string schema when they are not specified, while values stay null.
		/// Record keys and values are wrapped with true, as array elements are.
		/// </summary>
		private MapSchema ParseMap(Parser.MetaDataItem mdi, string containerType)
		{
			AbstractSchema keys, values;

			// parse keys
			if (mdi.info.ContainsKey("keys"))
			{
				string s = mdi.info["keys"];
				keys = GetSchema(s);
			}
			else if (mdi.links.ContainsKey("keys"))
			{
				keys = Parse(mdi.links["keys"], containerType);
			}
			else
			{
				keys = Create(AbstractSchema.SchemaType.STRING);
			}

			if (keys is PersistentSchema)
			{
				keys = new ReferenceSchema((PersistentSchema)keys, true);
			}
			else if (keys is RecordSchema)
			{
				keys = new EmbeddedSchema((RecordSchema)keys, true);
			}

			// parse values
			if (mdi.info.ContainsKey("values"))
			{
				string s = mdi.info["values"];
				values = GetSchema(s);
			}
			else if (mdi.links.ContainsKey("values"))
			{
				values = Parse(mdi.links["values"], containerType);
			}
			else
			{
				values = null;
			}

			if (values is PersistentSchema)
			{
				values = new ReferenceSchema((PersistentSchema)values, true);
			}
			else if (values is RecordSchema)
			{
				values = new EmbeddedSchema((RecordSchema)values, true);
			}

			return new MapSchema(keys, values);
		}

		/// <summary>
		/// The name is taken from the node's own "name" and "namespace", or else from its linked
		/// type. When neither has a name, CreateSchemaName receives null and returns null.
		/// </summary>
		private SchemaName ParseName(Parser.MetaDataItem mdi)
		{
			string name = null;
			string namespc = null;

			if (mdi.info.ContainsKey("name"))
			{
				name = mdi.info["name"];
				namespc = Util.getOrDefault(mdi.info, "namespace", null);
			}
			else if (mdi.links.ContainsKey("type"))
			{
				Parser.MetaDataItem subMdi = mdi.links["type"];
				if (subMdi.info.ContainsKey("name"))
				{
					name = subMdi.info["name"];
					namespc = Util.getOrDefault(subMdi.info, "namespace", null);
				}
			}

			return CreateSchemaName(name, namespc);
		}

		/// <summary>
		/// Each link key is a type name. Only names missing from this container's cache are parsed,
		/// and Parse may itself reach nested namedTypes.
		/// </summary>
		internal void ParseNamedTypes(Parser.MetaDataItem mdi, string containerType)
		{
			foreach (string key in mdi.links.Keys)
			{
				Parser.MetaDataItem itemMDI = mdi.links[key];

				AbstractSchema schema = GetCachedSchema(containerType, key);
				if (schema == null)
				{
					schema = Parse(itemMDI, containerType);

					if (schema != null)
					{
						// Cached under the key exactly as given. GetCachedSchema finds it directly
						// only when the key contains a dot; a name without a dot is qualified
						// before lookup.
						CacheSchema(containerType, key, schema); // cache the named schema 
					}
				}
			}
		}

		private RecordSchema ParseRecord(Parser.MetaDataItem mdi, string containerType, string category)
		{
			SchemaName name = ParseName(mdi);
			// Each record gets its own mapper, created from the record's full name.
			AbstractMapper mapper = AbstractMapper.createMapper(name.getFull());

			return ParseRecord(mdi, mapper, name, category);
		}

		/// <summary>
		/// First the header attributes and the super schema are read. Then the record JSON is
		/// fetched, for persistent records and for namespaced embedded ones. After that the fields
		/// are parsed, and finally the storage and shard data or the single serial map are applied.
		/// </summary>
		private RecordSchema ParseRecord(Parser.MetaDataItem mdi, AbstractMapper mapper, SchemaName name, string category)
		{
			RecordSchema result;
			Parser.MetaDataItem recordMDI = null;

			bool isFinal = Util.getOrDefault(mdi.info, "final", "false").Equals("true");
			string timestamp = Util.getOrDefault(mdi.info, "importTimestamp", "");
			string storageClass = Util.getOrDefault(mdi.info, "class", "");
			string signature = Util.getOrDefault(mdi.info, "signature", "");
			string super_ = Util.getOrDefault(mdi.info, "super", "");

			AbstractSchema superSchema = null;
			// The super schema is loaded before the fields, so that resolveField can inherit
			// fields from it.
			if (!string.IsNullOrEmpty(super_))
			{
				superSchema = getSuper(super_, mapper.containerType);
			}

			if (category.Equals(CATEGORY_PERSISTENT))
			{
				// This is a second server call, and it returns the storage record with the global,
				// the SQL table name, the index count and the sharding values.
				recordMDI = Parser.Parse(persister.GetSchemaRecordJSON(name.getFull())).topNode;
				if (recordMDI.info.ContainsKey("error"))
				{
					throw new XEPException(recordMDI.info["error"]);
				}

				result = new PersistentSchema(name, isFinal, timestamp, storageClass, signature,
				  super_, Util.getOrDefault(recordMDI.info, "global", ""), 0, mapper.createContainerFactory(), mapper.containerType, superSchema, Util.getOrDefault(recordMDI.info, "sqltablename", null));
			}
			else
			{
				result = new RecordSchema(name, isFinal, timestamp, storageClass, signature,
				  super_, mapper.createContainerFactory(), mapper.containerType, superSchema);

				if (name.GetNamespace() != null)
				{
					recordMDI = Parser.Parse(persister.GetSchemaRecordJSON(name.getFull())).topNode;

					if (recordMDI.info.ContainsKey("error"))
					{
						throw new XEPException(recordMDI.info["error"]);
					}
				}
			}

			Dictionary<string, AbstractFieldInfo> parsedFields = new Dictionary<string, AbstractFieldInfo>();

			if (mdi.links.ContainsKey("fields"))
			{
				foreach (Parser.MetaDataItem schemaField in mdi.links["fields"].arrayOfMDI)
				{
					string fieldName = schemaField.info["name"];
					if (fieldName == null)
					{
						throw new XEPException("Invalid field definition - missing name");
					}

					AbstractSchema fieldSchema = ParseFieldType(fieldName, schemaField, mapper);

					AbstractFieldInfo fieldInfo = mapper.CreateFieldInfo(persister, fieldName, fieldSchema, Util.getOrDefault(schemaField.info, "origin", ""),
					  Util.getOrDefault(schemaField.info, "generated", "false").Equals("true"),
					  Util.getOrDefault(schemaField.info, "identity", "false").Equals("true"),
					  null);

					parsedFields.Add(fieldName, fieldInfo);
				}
			}

			// Fields are set only when there are some. Otherwise GetFields may stay null, which
			// ParseFields, ParseKey and resolveField check for.
			if (parsedFields.Count > 0)
			{
				result.SetFields(parsedFields);
			}

			// parse (storage) indexes, serial maps, class names

			if (recordMDI != null)
			{

				if (category.Equals(CATEGORY_PERSISTENT))
				{
					// retrieve indexCount
					int indexCount = recordMDI.info.ContainsKey("indexCount") ? int.Parse(recordMDI.info["indexCount"]) : 0;
					// The index count defaults to 0 when absent and is stored only when it is
					// positive.
					if (indexCount > 0)
					{
						((PersistentSchema)result).indexCount = indexCount;
					}

					// parse storage info
					ParseStorage(result, recordMDI.links["type"], mapper); //  Storage

					// A shard type of 1 marks a data node: loadClass comes from the record,
					// dataClass is this class, and the master schema is fetched by class name. Any
					// other positive value marks the master, with the roles of the two classes
					// swapped.
					if (recordMDI.info.ContainsKey("sharded"))
					{
						int shardType = int.Parse(recordMDI.info["sharded"]);
						if (shardType > 0)
						{
							KeySerialSchema shardKey = null;
							string loadClass = null;
							string dataClass = null;
							PersistentSchema masterSchema = null;

							if (mdi.links.ContainsKey("indexes"))
							{
								// Only the first index flagged with "shardkey" is used; the shard
								// key stays null if no index has that flag.
								foreach (Parser.MetaDataItem mdi_indexMDI in mdi.links["indexes"].arrayOfMDI)
								{
									if (mdi_indexMDI.info.ContainsKey("shardkey"))
									{ // shard key is an index
										shardKey = ParseIndex(result, mdi_indexMDI, mapper);
										break;
									}
								}
							}

							if (shardType == 1)
							{ // DataNodeShardType
								loadClass = Util.getOrDefault(recordMDI.info, "loadClass", null);
								dataClass = result.serverClassname;
								if (loadClass != null)
								{
									// This fetch is not cached, so each record of this kind costs
									// one more server call.
									masterSchema = GetPersistentSchemaForClass(loadClass);
								}
							}
							else
							{ // MasterShardType
								loadClass = result.serverClassname;
								dataClass = Util.getOrDefault(recordMDI.info, "masterClass", null);
							}

							((PersistentSchema)result).SetShardInfo(shardType, shardKey, loadClass, dataClass, masterSchema);
						}
					}

				}
				else if (name.GetNamespace() != null)
				{ // an embedded schema

					// An embedded record with a namespace gets exactly one serial map, built from
					// its record JSON. That entry is null when the record has no "type" link.
					SerialSchema[] serialMaps = { ParseEmbedded(result, recordMDI, mapper) };
					result.SetSerialMaps(serialMaps);
				}
			}

			return result;
		}

		/// <summary>
		/// Each field of the storage node is either a serial map or the id key, depending on its
		/// "idkey" flag. The schema's serial maps are replaced as a whole, and become empty when
		/// the storage node is not a record.
		/// </summary>
		private void ParseStorage(RecordSchema schema, Parser.MetaDataItem storageMDI, AbstractMapper mapper)
		{
			List<SerialSchema> serialMapsList = new List<SerialSchema>();

			if (Util.getOrDefault(storageMDI.info, "type", "").Equals("record"))
			{
				if (storageMDI.links.ContainsKey("fields"))
				{
					foreach (Parser.MetaDataItem indexMDI in storageMDI.links["fields"].arrayOfMDI)
					{ // list of serial maps
						string name = indexMDI.info["name"];

						if (name == null)
						{
							throw new XEPException("Invalid field definition - missing name");
						}

						// Only a missing flag or the literal "false" marks a serial map; every
						// other value is treated as the id key.
						if (Util.getOrDefault(indexMDI.info, "idkey", "false").Equals("false"))
						{
							// this is an embedded object
							SerialSchema serial = ParseEmbedded(schema, indexMDI, mapper);

							string subscript = indexMDI.info["subscript"];
							// The server sends the text "null" when a serial map has no subscript.
							if (subscript.Equals("null"))
							{
								subscript = null;
							}

							serial.name = name;
							serial.subscript = subscript;
							serialMapsList.Add(serial);
						}
						else
						{
							// this is an idkey
							KeySerialSchema idkey = ParseKey(schema, indexMDI, mapper);
							idkey.name = name;
							// The key degree that follows is the id key's field count; a composite
							// key of three fields, for example, gives a degree of 3.
							schema.SetIdKey(idkey);

							// figure out the key degree and set it in the schema
							((PersistentSchema)schema).keyDegree = idkey.fields.Count;
						}
					} // for

				} // if
			}

			// The list is copied into an array in insertion order.
			SerialSchema[] serialMaps = new SerialSchema[serialMapsList.Count];
			int i = 0;
			foreach (SerialSchema s in serialMapsList)
			{
				serialMaps[i++] = s;
			}
			schema.SetSerialMaps(serialMaps);
		}

		/// <summary>
		/// Only the first comma-separated name is used: for "A,B" it loads "A". A first name that
		/// starts with '%' gives no super schema.
		/// </summary>
		private AbstractSchema getSuper(string superClasses, string containerType)
		{
			if (superClasses == null)
			{
				return null;
			}
			string[] superClassList = superClasses.Split(',');

			// ignore more than one super class for now

			if (superClassList.Length > 0 && superClassList[0][0] != '%')
			{
				return GetSchema(superClassList[0]);
			}

			return null;
		}

		/// <summary>
		/// When the node's origin is not this schema and the super schema has the field, the
		/// super's field info is copied through this mapper and added to the schema. Otherwise the
		/// field is added as unmapped, and the field map is created first if it is missing.
		/// </summary>
		private AbstractFieldInfo resolveField(RecordSchema schema, string fieldName, Parser.MetaDataItem mdi, AbstractMapper mapper)
		{
			AbstractFieldInfo resolvedInfo = null;

			if ((!schema.name.getFull().Equals(Util.getOrDefault(mdi.info, "origin", "")))
			  && (schema.superSchema != null)
			  && (schema.superSchema.GetFields().ContainsKey(fieldName)))
			{

				AbstractFieldInfo superInfo = schema.superSchema.GetFields()[fieldName];
				if (superInfo != null)
				{
					resolvedInfo = mapper.CreateFieldInfo(persister, fieldName, superInfo.schema,
					  superInfo.origin, superInfo.isGenerated, superInfo.isIdentity, null);

					schema.AddField(fieldName, resolvedInfo);
				}
			}
			else
			{
				if (schema.GetFields() == null)
				{
					schema.SetFields(new Dictionary<string, AbstractFieldInfo>());
				}
				resolvedInfo = addUnmappedField(schema.GetFields(), fieldName, mdi, mapper);
			}

			return resolvedInfo;
		}

		/// <summary>
		/// The node itself is parsed as the field's type. The field is marked generated and not
		/// identity, takes its default from "default", needs an "origin" entry, and is added to the
		/// given map.
		/// </summary>
		private AbstractFieldInfo addUnmappedField(IDictionary<string, AbstractFieldInfo> fields, string name, Parser.MetaDataItem mdi, AbstractMapper mapper)
		{
			object defaultValue = Util.getOrDefault(mdi.info, "default", null);
			AbstractFieldInfo info = mapper.CreateFieldInfo(persister, name, Parse(mdi, mapper.containerType), mdi.info["origin"], true, false, defaultValue);

			fields.Add(name, info);
			return info;
		}

		/// <summary>
		/// Returns null when the persister has no interface resolver. Otherwise the resolver is
		/// asked using the field's declaring type, name and type.
		/// </summary>
		private Type getImplementationType(System.Reflection.FieldInfo field)
		{
			InterfaceResolver resolver = persister.GetInterfaceResolver();
			if (resolver == null)
			{
				return null;
			}
			Type fieldType = field.FieldType;
			if (fieldType.GetType() == typeof(Array))
			{
				fieldType = Internal.TypeMap.getArrayType(fieldType);
			}

			return resolver.GetImplementationType(field.DeclaringType, field.Name, fieldType);
		}

		/// <summary>
		/// Makes a new PrimitiveSchema on each call for the nine primitive types, and throws for
		/// any other type.
		/// </summary>
		internal AbstractSchema Create(AbstractSchema.SchemaType type)
		{
			switch (type)
			{

				case AbstractSchema.SchemaType.STRING:
					return new PrimitiveSchema(AbstractSchema.SchemaType.STRING);

				case AbstractSchema.SchemaType.SHORT:
					return new PrimitiveSchema(AbstractSchema.SchemaType.SHORT);

				case AbstractSchema.SchemaType.INT:
					return new PrimitiveSchema(AbstractSchema.SchemaType.INT);

				case AbstractSchema.SchemaType.LONG:
					return new PrimitiveSchema(AbstractSchema.SchemaType.LONG);

				case AbstractSchema.SchemaType.FLOAT:
					return new PrimitiveSchema(AbstractSchema.SchemaType.FLOAT);

				case AbstractSchema.SchemaType.DOUBLE:
					return new PrimitiveSchema(AbstractSchema.SchemaType.DOUBLE);

				case AbstractSchema.SchemaType.BOOLEAN:
					return new PrimitiveSchema(AbstractSchema.SchemaType.BOOLEAN);

				case AbstractSchema.SchemaType.BYTES:
					return new PrimitiveSchema(AbstractSchema.SchemaType.BYTES);

				case AbstractSchema.SchemaType.NULL:
					return new PrimitiveSchema(AbstractSchema.SchemaType.NULL);

				default:
					throw new XEPException("Invalid Primitive Schema Type");

			}
		}
	}
}
