/*
 * Holds the fixed English texts for errors raised by the XEP layer, grouped by area: arguments,
 * buffers, classes, connection, deferred indexing, events, object mapping, record reading and
 * writing, queries, schema generation and loading, server calls and storing. Texts with numbered
 * placeholders such as {0} and {1} are templates for composite formatting, so the caller passes
 * one value for each placeholder, in index order. Texts with no placeholder can be used as they
 * stand, for instance as the message given to an XEPException.
 */
namespace InterSystems.XEP
{
    /// <summary>
    /// Internal, so only this assembly sees the texts. The fields are static readonly rather than
    /// const, so readers fetch each text at run time from the field, which is set once when the
    /// class is first used.
    /// </summary>
    internal class XEPMessage
    {
        /// <summary>
        /// {0} takes the argument's name; formatting it with "sql" yields "Invalid sql argument:
        /// null or empty".
        /// </summary>
        internal static readonly string XEP_ARGUMENT_INVALID_NULL_EMPTY = "Invalid {0} argument: null or empty";
        internal static readonly string XEP_ARGUMENT_NON_NULL_RIGHT = "Cannot pass a non-null argument to the right of a null argument.";

        internal static readonly string XEP_BUFFER_APPEND_ERROR = "error appending buffer";

        internal static readonly string XEP_CLASS_NOT_FOUND = "Corresponding Object Script class not found, make sure to call importSchema first.";
        /// <summary>
        /// {0} takes the class name, so formatting with "MyEvent" gives "Class not found: MyEvent".
        /// </summary>
        internal static readonly string XEP_CLASS_NOT_FOUND_NAME = "Class not found: {0}";

        internal static readonly string XEP_CONNECTION_NOT_CONNECTED = "Not connected";

        internal static readonly string XEP_CONNECTION_SERVER_VERSION_NOT_SUPPORTED = "InterSystems XEP is not supported by the specified server";

        internal static readonly string XEP_DEFERRED_INDEX_USER_ID = "Cannot use deferred index mode with user assigned ID";
        internal static readonly string XEP_DEFERRED_INDEX_BUILD_INVALID_MODE = "Index mode is IMMEDIATE, cannot build deferred items";

        /// <summary>
        /// {0} takes the class in which the reference loop was met.
        /// </summary>
        internal static readonly string XEP_EVENT_CIRCULAR_REF = "Not an Event - Circular reference detected: Class: {0}";
        internal static readonly string XEP_EVENT_TYPE_INVALID = "Unrecognized type: {0}";

        internal static readonly string XEP_NULL_OBJECT_CLASS = "Null object or class.";

        // Ends the name of the record item whose inner list holds the stored class name.
        internal static readonly string XEP_META_JSON_TAG = "%%CLASSNAME";

        internal static readonly string XEP_OBJECT_MAPPER_ARRAY_DIMENSIONS = "Only up to five dimensional arrays supported.";
        /// <summary>
        /// {0} takes the type the mapper could not handle.
        /// </summary>
        internal static readonly string XEP_OBJECT_MAPPER_FIELD_TYPE_INVALID = "Unknown type: {0}";
        internal static readonly string XEP_OBJECT_MAPPER_FIELD_TYPE_OBJECT_INVALID = "java.lang.Object is not a valid XEP type.";
        /// <summary>
        /// {0} takes the parameterized type that was not recognized.
        /// </summary>
        internal static readonly string XEP_OBJECT_MAPPER_FIELD_TYPE_PARAMETERIZED_INVALID = "Unrecognized parameterized type: {0}";

        internal static readonly string XEP_OBJECT_READER_ID_KEY_MISMATCH = "The number of ID elements does not match the IDKEY definition";

        internal static readonly string XEP_OBJECT_WRITER_ABSTRACT_VALUE = "Cannot write() abstract values";
        internal static readonly string XEP_OBJECT_WRITER_ABSTRACT_ARRAY_NOT_IMPLEMENTED = "Schema does not implement writeArray, only primitives are valid";
        internal static readonly string XEP_OBJECT_WRITER_EMPTY_SERIAL_MAPS = "Empty serial maps passed to RecordWriter";

        /// <summary>
        /// {0} takes the class whose ids could not be processed during the bulk fetch.
        /// </summary>
        internal static readonly string XEP_QUERY_BULK_FETCH_IDS = "Unable to process ids during bulk fetch for class: {0}";
        /// <summary>
        /// Same text as the literal that EventQuery.checkIfClosed throws.
        /// </summary>
        internal static readonly string XEP_QUERY_CLOSED = "Query is closed.";
        internal static readonly string XEP_QUERY_EXECUTE_NOT_CALLED = "execute has not been called.";
        internal static readonly string XEP_QUERY_INVALID = "Not a query: {0}";
        /// <summary>
        /// Same text as the literal that EventQuery.UpdateCurrent and DeleteCurrent throw while no
        /// row is current.
        /// </summary>
        internal static readonly string XEP_QUERY_NO_CURRENT_OBJECT = "No current object.";
        internal static readonly string XEP_QUERY_PARAMETERS_NOT_BOUND = "Not all parameters are bound";
        /// <summary>
        /// Two values in order: {0} the id the object holds and {1} the new id.
        /// </summary>
        internal static readonly string XEP_QUERY_UPDATE_ID = "Attempt to update object's Id. Object's Id: {0}. New Id: {1}.";

        /// <summary>
        /// Three values: {0} the class, then {1} and {2} for the two annotations; the template
        /// itself puts an @ before {1} only.
        /// </summary>
        internal static readonly string XEP_SCHEMA_GENERATOR_ANNOTATIONS_INCOMPATIBLE = "Incompatible annotations for class {0}: @{1} and {2}";
        internal static readonly string XEP_SCHEMA_GENERATOR_FIELD_SERIALIZABLE = "Field marked with @Serialized but does not implement java.io.Serializable.";
        internal static readonly string XEP_SCHEMA_GENERATOR_GENERATED_ID_TYPE_INVALID = "Generated @Id has to be java.lang.Long type.";
        /// <summary>
        /// Three values: {0} the serial class, {1} the generated setting and {2} the field name,
        /// which the template wraps in quotes.
        /// </summary>
        internal static readonly string XEP_SCHEMA_GENERATOR_GENERATED_ID_ON_SERIAL = "Serial class: {0} includes an @Id(generated={1}) annotation on field \"{2}\" and this import is in flat mode. Please remove the annotation or import in full mode.";
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_FIELD_NOT_FOUND = "Invalid index {0} (index field {1} not found)";
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_MULTIPLE_IDKEYS = "Only one IDKEY allowed.";
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_IDKEY_AND_FLAT_MODE = "Serial class: {0} includes and index annotation defining an idkey, but this import is in flat mode. Please remove the annotation or import in full mode.";
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_IDKEY_AND_ID_FIELD = "IDKEY specified for a class already marked with @Id.";
        /// <summary>
        /// Four values in order: {0} the class, {1} the index, {2} the property and {3} the
        /// embedded class.
        /// </summary>
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_FIELD_REFERENCES_EMBEDDED = "Class {0}: Index on {1} is defined on a property \"{2}\" of embedded class ({3}). This is not supported by XEP Runtime";
        /// <summary>
        /// Four values in order: {0} the class, {1} the index field, {2} the component and {3} the
        /// class it points to.
        /// </summary>
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_FIELD_REFERENCES_IMPLICIT_EMBEDDED = "Class {0}: Invalid index: (index field {1}) component \"{2}\" points to class not explicitly embedded ({3}). This is not supported by XEP Runtime";
        internal static readonly string XEP_SCHEMA_GENERATOR_INDEX_NAME_INVALID = "Invalid index name: {0}";
        /// <summary>
        /// {0} is the resolver and {1} the interface class it failed to resolve.
        /// </summary>
        internal static readonly string XEP_SCHEMA_GENERATOR_INTERFACE_CANNOT_RESOLVE = "Interface resolver \"{0}\" could not resolve the interface class \"{1}\".";
        /// <summary>
        /// {0} and {2} both name the interface class and {1} the kind of resolver; string.Format
        /// throws a FormatException if fewer than three values are passed, even when two are the
        /// same.
        /// </summary>
        internal static readonly string XEP_SCHEMA_GENERATOR_INTERFACE_NO_RESOLVER = "Class \"{0}\" is an interface but no interface resolver is provided. Please provide an {1} interface resolver that returns an implementation for \"{2}\".";
        internal static readonly string XEP_SCHEMA_GENERATOR_USER_ID_TYPE_INVALID = "User defined @Id can be only int, long, Integer, Long or string.";
        internal static readonly string XEP_SCHEMA_GENERATOR_MULTIPLE_IDS = "Cannot have more than one @Id.";
        internal static readonly string XEP_SCHEMA_GENERATOR_PROPERTY_NAME_TOO_LONG = "Property name for {0} is longer than 180 characters.";

        internal static readonly string XEP_SCHEMA_NOT_FOUND = "Schema {0} not found on server";
        /// <summary>
        /// Two values: {0} what the schema is not and {1} the action refused, so "PersistentSchema"
        /// and "write" would give "Not a PersistentSchema - cannot write".
        /// </summary>
        internal static readonly string XEP_SCHEMA_NOT_IMPLEMENTED = "Not a {0} - cannot {1}";
        /// <summary>
        /// {0} takes the class whose extent already holds data.
        /// </summary>
        internal static readonly string XEP_SCHEMA_IMPORT_EXTENT_NOT_EMPTY = "Cannot import - extent for {0} not empty.";
        internal static readonly string XEP_SCHEMA_LOADER_PARSE_ERROR = "Error parsing schema";
        internal static readonly string XEP_SCHEMA_PERSISTENT_NO_ID = "Invalid PersistentSchema - no IDKEY defined";
        internal static readonly string XEP_SCHEMA_TEXT_TOO_LONG = "Schema metadata text too long.";

        internal static readonly string XEP_SERVER_ERROR_EXTENT_EMPTY = "Error in extentEmpty call.";

        internal static readonly string XEP_STORE_NULL_ARRAY = "Cannot store null object array.";
        internal static readonly string XEP_STORE_NULL_OBJECT = "Cannot store null object.";
        internal static readonly string XEP_STORE_NULL_ID = "Cannot store object, user assigned ID is invalid";
        internal static readonly string XEP_STORE_REFERENCE_ERROR = "Unable to store reference: class \"{0}\"";
        /// <summary>
        /// Three values: {0} the referenced item, {1} the field and {2} the class that owns that
        /// field.
        /// </summary>
        internal static readonly string XEP_STORE_REFERENCE_FIELD_IDKEY_NOT_USER_ASSIGNED = "{0} referenced by field \"{1}\" of class \"{2}\" does not have a valid user assigned ID";
        internal static readonly string XEP_STORE_SET_ARRAY = "Set Array {0}";
        internal static readonly string XEP_STORE_UPDATE_ID_REQ = "Cannot updateObject without an ID.";
    }
}
