/*
 * Builds a JSON schema string, in Avro style, that lists a class's attributes, named types, fields
 * and indices. Callers add class attributes, properties and indices in any order, and each one is
 * turned into a JSON fragment right away. An enum's full definition is stored once in namedTypes,
 * keyed by its type name, when it is first seen; each field that uses it writes only the quoted
 * name. SaveAsString joins the fragments into a single object the first time it is called and
 * returns that same text on later calls, so anything added afterwards is not included.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace InterSystems.XEP.Internal
{
  /* Wrapper class for the metadata of a field */
  public class FOIFieldMetadata
  {   
    public string AVROType;
    public string AVROLogicalType;
    public string Name;
    public bool isEnum;
    public bool isIdentity;

    public CollectionType collectionType;

    public List<string> additionalInfo;

    public FOIFieldMetadata(){
      AVROType = null;
      AVROLogicalType = null;
      isEnum = false;
      isIdentity = false;
      collectionType = null;
      this.additionalInfo = new List<string>();
    }

    public FOIFieldMetadata(string AVROType)
    {
      this.AVROType = AVROType;
      AVROLogicalType = null;
      isEnum = false;
      isIdentity = false;
      collectionType = null;
      this.additionalInfo = new List<string>();
    }

    public FOIFieldMetadata(string AVROType, string AVROLogicalType)
    {
      this.AVROType = AVROType;
      this.AVROLogicalType = AVROLogicalType;
      isEnum = false;
      isIdentity = false;
      collectionType = null;
      this.additionalInfo = new List<string>();
    }

    /// <summary>
    /// Element description for collections. valueType is the array item type or the map value type,
    /// keyType is read only for maps, and arrayDim adds a "dimension" entry only when it is above
    /// zero.
    /// </summary>
    public class CollectionType{
      public int arrayDim;
      public FOIFieldMetadata keyType;
      public FOIFieldMetadata valueType;

      public CollectionType(int arrayDim, FOIFieldMetadata keyType, FOIFieldMetadata valueType){
        this.arrayDim = arrayDim;
        this.keyType = keyType;
        this.valueType = valueType;
      }
    }
  }

  /* Helper class which generates a string with the AVRO schema JSON content
   * describing the fields, named types and indices of a class */
  public class FOIMetadataGenerator
  {
    /// <summary>
    /// Holds the finished schema once SaveAsString has run; writerFull records that it is already
    /// filled.
    /// </summary>
    private StringWriter writer;

    private List<string> classAttributes;
    private List<string> fields;
    private List<string> indices;

    private bool writerFull;

    /// <summary>
    /// Maps each supported logical type to the Avro base type it is stored as. A logical type
    /// missing here makes the lookup in logicalTypestring throw KeyNotFoundException.
    /// </summary>
    private static Dictionary<string, string> logicalTypes = new Dictionary<string, string>
    {
      {"time-millis", "int"},
      {"timestamp-millis", "string"},
      {"date", "int"},
      {"decimal", "bytes"}
    };

    /// <summary>
    /// Renames index kinds for the schema; any other kind passes through unchanged in createIndex.
    /// </summary>
    private static Dictionary<string, string> indexTypes = new Dictionary<string, string>
    {
      {"simple", "index"},
      {"idkey", "key"}
    };

    /* Secondary data structures which store schema nodes which need to be
     * referenced before they are actually defined. Currently, only enums
     * are like this */
    private Dictionary<string, string> namedTypes;

    // Constructor
    public FOIMetadataGenerator(){
      this.writer = new StringWriter();
      this.classAttributes = new List<string>();
      this.fields = new List<string>();
      this.indices = new List<string>();

      this.namedTypes = new Dictionary<string, string>();
    }

    public void AddClassAttribute(string attributeName, string attributeValue){
      classAttributes.Add(BuildString(attributeName, attributeValue.ToString()));
    }

    public void AddClassAttribute(string attributeName, bool attributeValue){
      // The bool is written unquoted and in lower case, so true becomes "flag":true rather than
      // "flag":"True".
      classAttributes.Add(BuildLiteralString(attributeName, attributeValue.ToString().ToLower()));
    }

    private string BuildString(string label, string value){
      return "\"" + label + "\":" + "\"" + value + "\"";
    }

    private string BuildLiteralString(string label, String value){
      return "\"" + label + "\":" + value;
    }

    // Auxiliary methods for schema string generation

    private string getFieldstring(string name, string AVROType){
      // AVROType must already be valid JSON (a quoted name or an object), because it is inserted
      // as is.
      return "{" + "\"name\":\"" + name + "\"," + "\"type\":" + AVROType + "}";
    }

    private string getIdentityFieldstring(string name, string AVROType){
      return "{" + "\"name\":\"" + name + "\"," + "\"identity\":true," +  "\"type\":" + AVROType + "}";
    }

    private string logicalTypestring(FOIFieldMetadata fmd){
      // Example: logical type "date" gives {"type": "int", "logicalType": "date" }.
      return "{" + "\"type\": \"" + logicalTypes[fmd.AVROLogicalType] + "\", \"logicalType\": \"" + fmd.AVROLogicalType + "\" }";
    }

    private string indexstring(string name, string properties, string AVROType, bool idKey){
      return "{\"name\":\"" + name + "\",\"type\":\"" + AVROType + "\",\"properties\":[" + quoteList(properties) + "],\"idkey\":" + idKey.ToString().ToLower() + "}";
    }

    /// <summary>
    /// Turns a comma-separated list into quoted JSON items: "a,b" becomes "a","b". Items are
    /// neither trimmed nor escaped.
    /// </summary>
    private string quoteList(string featureList)
    {
      return "\"" + featureList.Replace(",", "\",\"") + "\"";
    }

    /// <summary>
    /// Quotes a bare name such as Color as "Color" and leaves objects and strings that are already
    /// quoted unchanged.
    /// </summary>
    private string quoteSimple(string typestring){
      if (!typestring.StartsWith("{") && !typestring.StartsWith("\""))
      {
        typestring = "\"" + typestring + "\"";
      }
      return typestring;
    }

    /// <summary>
    /// Registers the enum in namedTypes as a side effect, then returns only its quoted name as the
    /// field's type.
    /// </summary>
    private string enumTypestring(FOIFieldMetadata AVROFmd){
      return quoteSimple(enumTypeReference(AVROFmd));
    }

    /// <summary>
    /// Builds the full enum definition. For symbols A and B, the loop gives ",A,B", Substring(1)
    /// removes the leading comma, and quoteList gives "A","B". With no symbols the string is empty,
    /// and Substring(1) throws ArgumentOutOfRangeException.
    /// </summary>
    private string enumTypeSpecification(FOIFieldMetadata AVROFmd){
      string prefix = "{\"name\":\"" + AVROFmd.AVROType + "\",\"type\":\"enum\",\"symbols\":[";
      string symbolsString = "";

      // Add the enum types
      foreach(string enumType in AVROFmd.additionalInfo){
        symbolsString = symbolsString + "," + enumType;
      }

      string suffix = "]}";

      return prefix + quoteList(symbolsString.Substring(1)) + suffix;
    }

    private string enumTypeReference(FOIFieldMetadata AVROFmd){
      preprocessTypeForName(AVROFmd);
      return AVROFmd.AVROType;
    }

    /// <summary>
    /// Returns null when collectionType is set but the type is neither "array" nor "map".
    /// </summary>
    private string getTypestring(FOIFieldMetadata fmd){
      if (fmd.collectionType == null){
        return simpleTypestring(fmd);

      } else if (fmd.AVROType.Equals("array")){
        return arrayTypestring(fmd);

      } else if (fmd.AVROType.Equals("map")){
        return mapTypestring(fmd);
      }
      return null;
    }

    private string simpleTypestring(FOIFieldMetadata fmd){
      if (fmd.isEnum){
        return enumTypestring(fmd);
      }

      if (fmd.AVROLogicalType != null){
        return logicalTypestring(fmd);
      }

      return "\"" + fmd.AVROType + "\"";
    }

    /// <summary>
    /// Recurses into the item type. Example: a two-dimensional int array gives
    /// {"type":"array","items":"int","dimension":2}.
    /// </summary>
    private string arrayTypestring(FOIFieldMetadata fmd){
      if (fmd.collectionType.arrayDim > 0){
        return "{\"type\":\"array\",\"items\":" + getTypestring(fmd.collectionType.valueType) + ",\"dimension\":"+  fmd.collectionType.arrayDim + "}";
      }

      return "{\"type\":\"array\",\"items\":" + getTypestring(fmd.collectionType.valueType) + "}";
    }

    private string mapTypestring(FOIFieldMetadata fmd){
      return "{" + "\"type\":\"" + "map\"," + "\"keys\":" + getTypestring(fmd.collectionType.keyType) + ",\"values\":" + getTypestring(fmd.collectionType.valueType) + "}";
    }

    private string getTypeReference(FOIFieldMetadata AVROFmd){
      if (AVROFmd.isEnum){
        return AVROFmd.AVROType;
      }

      if (AVROFmd.AVROLogicalType != null){
        return logicalTypestring(AVROFmd);
      }
      
      return "\"" + AVROFmd.AVROType + "\"";
    }

    private string getTypeSpecification(FOIFieldMetadata AVROFmd){
      if (AVROFmd.isEnum){
        return enumTypeSpecification(AVROFmd);        
      }

      if (AVROFmd.AVROType != null){
        return logicalTypestring(AVROFmd);
      }

      return "\"" + AVROFmd.AVROType + "\"";                
    }

    /// <summary>
    /// Only the first definition stored under an enum name is kept; later fields with the same name
    /// reuse it.
    /// </summary>
    private void preprocessTypeForName(FOIFieldMetadata AVROFmd){
      if(AVROFmd.isEnum && !namedTypes.ContainsKey(AVROFmd.AVROType))
        namedTypes.Add(AVROFmd.AVROType, getTypeSpecification(AVROFmd));
    }

    /// <summary>
    /// Enums are registered before the field text is built, so their definitions appear in
    /// namedTypes. Identity fields get an extra "identity":true entry.
    /// </summary>
    public void createProperty(string name, FOIFieldMetadata AVROFmd)
    {       
      preprocessTypeForName(AVROFmd);
      
      if(!AVROFmd.isIdentity){
        fields.Add(getFieldstring(name, getTypestring(AVROFmd)));
      } else {
        fields.Add(getIdentityFieldstring(name, getTypestring(AVROFmd)));
      }      
    }

    /// <summary>
    /// properties is a comma-separated list of property names, which quoteList turns into a JSON
    /// array. Example: kind "idkey" is written as "key".
    /// </summary>
    public void createIndex(string name, string properties, string AVROType, bool idKey){

      // Convert to wanted type
      string indexType = Util.getOrDefault(indexTypes, AVROType, null);

      if(indexType == null){ // By default, use the given index type name directly
        indexType = AVROType;
      }

      indices.Add(indexstring(name, properties, indexType, idKey));
    }

    // Builds the schema string once and returns it
    public string SaveAsString(){
      // A second call returns the cached text and does not write the sections again, which would
      // otherwise be appended a second time.
      if (writerFull){
        return writer.ToString();
      }

      writerFull = true;
      writer.Write("{");

      // Each attribute gets a trailing comma, which is valid because the namedTypes section always
      // follows.
      for(int i = 0; i <  classAttributes.Count; i++){
        writer.Write(classAttributes[i] + ",");
      }

      writer.Write(" \"namedTypes\":[");
      int count = 0;
      foreach(KeyValuePair<string, string> entry in namedTypes){
        writer.Write(entry.Value);
        // Commas go between items only; the counter holds back the comma after the last entry.
        if(count < (namedTypes.Count -1)){
          writer.Write(",");
        }
        count++;
      }
      writer.Write("],");

      writer.Write(" \"fields\":[");
      for(int i = 0; i < fields.Count; i++){
        writer.Write(fields[i]);
        if(i < (fields.Count - 1))
          writer.Write(",");
      }

      writer.Write("],");

      writer.Write(" \"indices\":[");
      for(int i = 0; i < indices.Count; i++){
        writer.Write(indices[i]);
        if(i < (indices.Count - 1)){
          writer.Write(",");
        }
      }

      writer.Write("]}");
      return writer.ToString();
    }
  }
}
