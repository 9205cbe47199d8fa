namespace InterSystems.Document;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using InterSystems.Data.IRISClient.ADO;
using System.Linq;
using System.Xml.Linq;
using System.Text.Json;
using System;
using System.Net.Http;
using System.IO;

/**
 * A Document is a native representation of JSON which can be converted to and from many representations, such as
 * JSON and XML Strings, and for retrieving JSON values as their detected types. The two realizations of the JSON types are
 * JSONObject and JSONArray. Documents are stored on the server in JSON format.
 */
public abstract class Document
{
    internal static readonly HttpClient client = new HttpClient();
    internal string? id;
    internal int version;
    
    internal Document()
    {
        id = null;
        version = 0;
    }
    public string? GetID (){return id;}
    public int GetVersion (){return version;}

    /// <summary>
    /// Make a Document object from a JSON string
    /// </summary>
    /// <param name="json">Value to be parsed as JSON</param>
    /// <returns>The Document object</returns>
    public static Document? FromJSONString(string json)
    {
        if (Regex.IsMatch(json, @"^\s*\[", RegexOptions.None, TimeSpan.FromMilliseconds(500)))
        {
            var list = JsonSerializer.Deserialize<List<object>>(json);
            return (Document?) wrapAsDocument(list);
        }
        else if (Regex.IsMatch(json, @"^\s*{", RegexOptions.None, TimeSpan.FromMilliseconds(500)))
        {
            var map = JsonSerializer.Deserialize<Dictionary<string, object>>(json);
            return (Document?) wrapAsDocument(map);
        }
        else
        {
            throw new DriverException("Unrecognized JSON: " + json);
        }
    }
    
    /// <summary>
    /// Converts a Document (including all of its sub-documents) to a JSON String.
    /// </summary>
    /// <returns>Returns the JSON string</returns>
    public string ToJSONString()
    {
        if (this is JSONObject jsonObject)
            return JsonSerializer.Serialize<Dictionary<string, object>>(jsonObject.map);
        else
            return JsonSerializer.Serialize<List<object>>(((JSONArray) this).list);
    }
    
    /// <summary>
    /// Writes the Document (including all of its sub-documents) to a text file in JSON format.
    /// </summary>
    /// <param name="fileName">The name of the file</param>
    public void ToJSONFile(string fileName)
    {
        File.WriteAllText(fileName, this.ToJSONString());
    }
    
    /// <summary>
    /// Reads a text file and converts it to a Document object.
    /// </summary>
    /// <param name="fileName"> The name of the file</param>
    /// <returns>The Document object parsed from the file</returns>
    public static Document? FromJSONFile(string fileName)
    {
        return Document.FromJSONString(File.ReadAllText(fileName));
    }

    /// <summary>
    /// Creates a Document (JSONObject or JSONArray) from a URL that contains JSON.
    /// </summary>
    /// <param name="uri">The URI to read</param>
    /// <returns>The Document object</returns>
    public static Document? FromURL(Uri uri)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        var response = client.SendAsync(request).GetAwaiter().GetResult();
        using var reader = new StreamReader(response.Content.ReadAsStreamAsync().GetAwaiter().GetResult());
        return Document.FromJSONString(reader.ReadToEnd());
    }
    
    /// <summary>
    /// Writes the Document (including all of its sub-documents) to a text file in XML format.
    /// </summary>
    /// <param name="fileName">The name of the file</param>
    public void ToXMLFile(string fileName)
    {
        File.WriteAllText(fileName, this.ToXMLString());
    }

    /// <summary>
    /// Reads a text file and converts it to a Document object.
    /// </summary>
    /// <param name="fileName">The name of the file</param>
    /// <returns></returns>
    public static Document? FromXMLFile(string fileName)
    {
        return FromXMLString(File.ReadAllText(fileName));
    }
    
    /// <summary>
    /// Converts a Document (including all of its sub-documents) to a XML String.
    /// </summary>
    /// <returns>Returns the XML string</returns>
    public string ToXMLString()
    {
        if (this is JSONObject)
            return this.ToXElement("Root", this)[0].ToString();
        throw new InvalidOperationException("JSONArrays can not be converted to XML Strings");
    }

    /// <summary>
    /// An array expands into repeated sibling elements under the same key, so {"a":[1,2]} becomes
    /// &lt;a&gt;1&lt;/a&gt;&lt;a&gt;2&lt;/a&gt;. The method returns an array so that a parent can
    /// take all of them.
    /// </summary>
    private XElement[] ToXElement(string key, object? value){
        switch (value)
        {
            case JSONObject jsonObject:{
                var element = new XElement(key, jsonObject.map.Select(keyValue => this.ToXElement(keyValue.Key, keyValue.Value)));
                return new []{element};}
            case JSONArray jsonArray:{
                var xelements = new List<XElement>();
                for (int i = 0; i < jsonArray.list.Count; i++){
                    var element = this.ToXElement(key, jsonArray.list[i]);
                    xelements.AddRange(element);
                }
                return xelements.ToArray();}
            default: 
                return new []{new XElement(key, value)};
        }
    }
    
    /// <summary>
    /// Converts a XML String to a Document (including all of its sub-documents).
    /// </summary>
    /// <param name="xml">XML string to convert</param>
    /// <returns>Returns the Document</returns>
    public static Document? FromXMLString(string xml)
    {
        return (Document?) wrapAsDocument(FromXElement(XElement.Parse(xml)));
    }
    
    /// <summary>
    /// Child elements become dictionary keys; repeated names, as an array is written, are gathered
    /// into a list in their order. An empty element gives null and other leaves give their text,
    /// so all leaf values come back as strings.
    /// </summary>
    private static object? FromXElement(XElement xelement){
        var dictionary = new Dictionary<string, object?>();
        if (xelement.HasElements)
        {
            foreach (var element in xelement.Elements()){
                var name = element.Name.LocalName;
                var value = FromXElement(element);
                if (!dictionary.TryGetValue(name, out var existing))
                    dictionary.Add(name, value);
                else if (existing is List<object> repeated)
                    repeated.Add(value!);
                else
                    dictionary[name] = new List<object> { existing!, value! };}
            return dictionary;
        }
        else if (xelement.IsEmpty)
        {
            // <a/>
            return null;
        }
        else
        {
            return xelement.Value;
        }
    }
    
    /// <summary>
    /// Numbers are left as JsonElement so the typed getters can choose the numeric type later.
    /// </summary>
    private static object? UnwrapJsonElement(JsonElement elem)
    {
        switch (elem.ValueKind)
        {
            case JsonValueKind.Null:
                return null;
            case JsonValueKind.String:
                return elem.GetString();
            case JsonValueKind.False:
            case JsonValueKind.True:
                return elem.GetBoolean();
            case JsonValueKind.Object:
                return wrapAsDocument(JsonSerializer.Deserialize<Dictionary<string, object>>(elem));
            case JsonValueKind.Array:
                return wrapAsDocument(JsonSerializer.Deserialize<List<object>>(elem));
            default:
                return elem;
        }
    }
    

    /// <summary>
    /// Nested values are converted recursively, so every object and array inside becomes a
    /// JSONObject or JSONArray.
    /// </summary>
    private static object? wrapAsDocument(object? obj)
    {
        switch (obj)
        {
            case JsonElement element:
                return UnwrapJsonElement(element);
            case Dictionary<string, object> dictionary:
            {
                var jsonObject = new JSONObject();
                dictionary.ToList().ForEach(entry => { jsonObject.Put(entry.Key, wrapAsDocument(entry.Value)); });
                return jsonObject;
            }
            case List<object> list:
            {
                var jsonArray = new JSONArray();
                list.ForEach(entry => { jsonArray.Add(wrapAsDocument(entry)); });
                return jsonArray;
            }
            default:
                return obj;
        }
    }
    
    /// <summary>
    /// Any parse failure is wrapped in a DriverException. ID and version are copied from the flat
    /// record onto the parsed document.
    /// </summary>
    internal static Document? processFlatDocument(Collection.FlatDocument fd)
    {
        try
        {
            var temp = Document.FromJSONString(fd.data);
            if (temp != null){
                temp.id = fd.id;
                temp.version = fd.version;
            }
            return temp;
        }
        catch (Exception e) {
            throw new DriverException(e);
        }
    }

    /// <summary>
    /// Numbers that fit in a decimal come back as decimal; larger ones come back as their text.
    /// </summary>
    internal static object? ConvertGet(object? value)
    {
        if (value is JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Number){
                if (element.TryGetDecimal(out var decimalValue))
                {
                    return decimalValue;
                }
                else
                {
                    return element.ToString();
                }
            }
        }
        return value;
    }

    internal static float? ConvertSingle(object? value)
    {
        if (value == null) return null;
        if (value is float s) return s;
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Number && element.TryGetSingle(out var singleValue))
            return singleValue;
        var str = value.ToString();
        return str == null ? null : float.Parse(str);
    }

    internal static double? ConvertDouble(object value)
    {
        if (value == null) return null;
        if (value is double d) return d;
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var doubleValue))
            return doubleValue;
        var str = value.ToString();
        return str == null ? null : double.Parse(str);
    }

    internal static int? ConvertInt32(object value)
    {
        if (value == null) return null;
        if (value is int integer) return integer;
        if (value is JsonElement element && element.TryGetInt32(out var integerValue))
            return integerValue;
        var str = value.ToString();
        return str == null ? null : Int32.Parse(str);
    }

    internal static long? ConvertInt64(object value)
    {
        if (value == null) return null;
        if (value is long l) return l;
        // The double is formatted with round-trip precision, so 3.0 parses and 3.5 throws a
        // FormatException.
        if (value is double) return long.Parse(((double) value).ToString("R")); //Round trip specifier
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var longValue))
            return longValue;
        var str = value.ToString();
        return str == null ? null : long.Parse(str);
    }

    internal static decimal? ConvertDecimal(object value)
    {
        if (value == null) return null;
        if (value is decimal m) return m;
        if (value is JsonElement element && element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var decimalValue))
            return decimalValue;
        var str = value.ToString();
        return str == null ? null : decimal.Parse(str);
    }
    
    /// <summary>
    /// Integer numbers are tested first and then doubles, so 0.5 is true and 0 is false. The
    /// strings "1" and "0" are accepted as well as "true" and "false".
    /// </summary>
    internal static bool? ConvertBoolean(object? value)
    {
        if (value == null) return null;
        if (value is bool b) return b;
        switch (value)
        {
            case JsonElement element
                when element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var l):
                return l != 0;
            case JsonElement element
                when element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out var d):
                return d != 0;
        }

        if (value is string strBool)
        {
            if (strBool.Equals("1")) return true;
            if (strBool.Equals("0")) return false;
        }
        
        try{
            return Convert.ToBoolean(value);
        } catch (Exception e){
            throw new DriverException(e, "Invalid Boolean type: " + value.GetType());
        }
    }

    internal static DateTime? ConvertDateTime(object? value)
    {
        if (value == null) return null;
        if (value is DateTime dateTime) return dateTime;
        var valueStr = value.ToString();
        return valueStr == null ? null : DateTime.Parse(valueStr);
    }

    /// <summary>
    /// A string value is parsed as JSON; any other non-JSONObject value throws
    /// InvalidCastException.
    /// </summary>
    internal static JSONObject? ConvertJSONObject(object? value)
    {
        if (value == null) return null;
        switch (value)
        {
            case JSONObject jsonObject:
                return jsonObject;
            case string strValue:
                return (JSONObject) Document.FromJSONString(strValue);
            default:
                return (JSONObject) value;
        }
    }

    internal static JSONArray? ConvertJSONArray(object? value)
    {
        if (value == null) return null;
        switch (value)
        {
            case JSONArray jsonArray:
                return jsonArray;
            case string strValue:
                return (JSONArray) Document.FromJSONString(strValue);
            default:
                return (JSONArray) value;
        }
    }
    
    /// <summary>
    /// Get the JSON string of this object.
    /// </summary>
    /// <returns>This object as a string of JSON</returns>
    public override string ToString()
    {
        return this.ToJSONString();
    }
}
