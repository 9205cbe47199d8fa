namespace InterSystems.Document;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;


/// <summary>
/// JSONArray represents a sequence of JSON objects
/// </summary>
[JsonConverter(typeof(JsonArrayConverter))]
public class JSONArray : Document, IEnumerable<object?>
{
    internal List<object?> list;

    /// <summary>
    /// Initializes a new instance of the JSONArray class.
    /// </summary>
    public JSONArray()
    {
        list = new List<object?>();
    }

    /// <summary>
    /// Initializes a new instance of the JSONArray class with the specified list of objects.
    /// </summary>
    /// <param name="values">The list of objects to initialize the JSONArray with.</param>
    public JSONArray(List<object?> values)
    {
        // Copies the values, so later changes to the caller's list do not affect this array.
        list = new List<object?>();
        list.AddRange(values);
    }
    
    /// <summary>
    /// Adds a string value to the JSON array and returns the updated array.
    /// </summary>
    /// <param name="value">The string value to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(string value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable double value to the JSON array and returns the updated array.
    /// </summary>
    /// <param name="value">The nullable double value to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(double? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable float value to the JSON array and returns the updated array.
    /// </summary>
    /// <param name="value">The nullable float value to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(float? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable long value to the JSON array and returns the updated array.
    /// </summary>
    /// <param name="value">The nullable long value to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(long? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable integer value to the JSON array and returns the updated array.
    /// </summary>
    /// <param name="value">The nullable integer value to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(int? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable decimal value to the JSON array and returns the updated array.
    /// </summary>
    /// <param name="value">The nullable decimal value to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(decimal? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable boolean value to the JSON array.
    /// </summary>
    /// <param name="value">The nullable boolean value to add.</param>
    /// <returns>The modified <see cref="JSONArray"/> instance.</returns>
    public JSONArray Add(bool? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a nullable DateTime value to the JSON array.
    /// </summary>
    /// <param name="value">The nullable DateTime value to add.</param>
    /// <returns>The modified <see cref="JSONArray"/> instance.</returns>
    public JSONArray Add(DateTime? value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds a <see cref="JSONObject"/> to the <see cref="JSONArray"/>.
    /// </summary>
    /// <param name="jsonObject">The <see cref="JSONObject"/> to add.</param>
    /// <returns>The modified <see cref="JSONArray"/> instance.</returns>
    public JSONArray Add(JSONObject jsonObject)
    {
        list.Add(jsonObject);
        return this;
    }

    /// <summary>
    /// Adds an object to the JSON array.
    /// </summary>
    /// <param name="value">The object to add.</param>
    /// <returns>The updated JSON array.</returns>
    public JSONArray Add(object value)
    {
        list.Add(value);
        return this;
    }

    /// <summary>
    /// Adds all objects in the given list to the JSON array.
    /// </summary>
    /// <typeparam name="T">The type of the objects in the list.</typeparam>
    /// <param name="objects">The list of objects to add.</param>
    /// <returns>The JSON array with all objects added.</returns>
    public JSONArray AddAll<T>(List<T> objects)
    {
        // Each element goes through Add(object) whatever its type.
        objects.ForEach(value => this.Add(value!));
        return this;
    }

    /// <summary>
    /// Adds a <see cref="JSONArray"/> to the current JSON array.
    /// </summary>
    /// <param name="jsonArray">The <see cref="JSONArray"/> to be added.</param>
    /// <returns>The current JSON array with the added <see cref="JSONArray"/>.</returns>
    public JSONArray Add(JSONArray jsonArray)
    {
        list.Add(jsonArray);
        return this;
    }

    /// <summary>
    /// Gets or sets the value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to get or set.</param>
    /// <returns>The value at the specified index.</returns>
    /// <remarks>
    /// This indexer allows you to get or set values in the JSON array using a numeric index.
    /// If the value at the specified index is a scalar, the returned value type should be specified using the appropriate Get method.
    /// If the value at the specified index is an RBD type (Document, JSONArray, or JSONObject), the returned value should be cast to the appropriate RBD type.
    /// </remarks>
    public object? this[int index]{
        get {return this.Get(index);}
        set {this.ReplaceField(index, value);}
    }

    /// <summary>
    /// Retrieves the value at the specified index from the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The value at the specified index.</returns>
    public object? Get(int index){
        return ConvertGet(this.list[index]);
    }

    /// <summary>
    /// Gets the boolean value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The boolean value at the specified index.</returns>
    public bool? GetBoolean(int index){
        return ConvertBoolean(this.list[index]);
    }

    /// <summary>
    /// Gets the string value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the string value to retrieve.</param>
    /// <returns>The string value at the specified index.</returns>
    public string GetString(int index){
        // A JsonElement string is read as text; any other non-string element throws InvalidCastException.
        if (this.list[index] is JsonElement element && element.ValueKind == JsonValueKind.String)
        {
            return element.GetString()!;
        }
        return (string) this.list[index];
    }

    /// <summary>
    /// Gets the double value at the specified index from the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The double value at the specified index.</returns>
    public double? GetDouble(int index){
        return ConvertDouble(this.list[index]);
    }

    /// <summary>
    /// Gets the single precision floating-point value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The single precision floating-point value at the specified index.</returns>
    /// <remarks>
    /// The returned value should be cast from <see cref="object"/> to <see cref="float"/>.
    /// </remarks>
    public float? GetSingle(int index){
        return ConvertSingle(this.list[index]);
    }

    /// <summary>
    /// Gets the 64-bit signed integer value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The 64-bit signed integer value at the specified index.</returns>
    public long? GetInt64(int index){
        return ConvertInt64(this.list[index]);
    }

    /// <summary>
    /// Gets the 32-bit signed integer value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The 32-bit signed integer value at the specified index.</returns>
    public int? GetInt32(int index){
        return ConvertInt32(this.list[index]);
    }

    /// <summary>
    /// Gets the decimal value at the specified index from the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The decimal value at the specified index.</returns>
    public decimal? GetDecimal(int index){
        return ConvertDecimal(this.list[index]);
    }

    /// <summary>
    /// Gets the DateTime value at the specified index in the JSON array.
    /// </summary>
    /// <param name="index">The index of the value to retrieve.</param>
    /// <returns>The DateTime value at the specified index.</returns>
    public DateTime? GetDateTime(int index){
        return ConvertDateTime(this.list[index]);
    }

    /// <summary>
    /// Gets the JSONArray at the specified index in the JSONArray.
    /// </summary>
    /// <param name="index">The index of the JSONArray to retrieve.</param>
    /// <returns>The JSONArray at the specified index.</returns>
    public JSONArray GetJSONArray(int index){
        // A string element is parsed as JSON.
        return ConvertJSONArray(this.list[index]);
    }

    /// <summary>
    /// Gets the JSONObject at the specified index in the JSONArray.
    /// </summary>
    /// <param name="index">The index of the JSONObject to retrieve.</param>
    /// <returns>The JSONObject at the specified index.</returns>
    public JSONObject GetJSONObject(int index){
        return ConvertJSONObject(this.list[index]);
    }
    
    /// <summary>
    /// Converts the JSONArray object to a List of objects.
    /// </summary>
    /// <returns>A List of objects representing the JSONArray contents.</returns>
    public List<object?> ToList()
    {
        return this.list;
    }

    /// <summary>
    /// Removes the item at the specified index from the JSON array.
    /// </summary>
    /// <param name="index">The zero-based index of the item to remove.</param>
    public void Remove(int index)
    {
        this.list.RemoveAt(index);
    }

    /// <summary>
    /// Removes a specified object from the JSON array.
    /// </summary>
    /// <param name="obj">The object to be removed from the JSON array.</param>
    public void Remove(object obj)
    {
        // Removes only the first equal element.
        this.list.Remove(obj);
    }

    /// <summary>
    /// Replaces the field at the specified index with a new value.
    /// </summary>
    /// <param name="index">The index of the field to be replaced.</param>
    /// <param name="newValue">The new value to replace the field with.</param>
    /// <returns>The modified JSONArray instance.</returns>
    public JSONArray ReplaceField(int index, object? newValue)
    {
        // The index must already exist; this cannot append.
        this.list[index] = newValue!;
        return this;
    }

    /// <summary>
    /// Determines whether the JSON array contains a specific value.
    /// </summary>
    /// <param name="value">The object to locate in the JSON array.</param>
    /// <returns>true if the JSON array contains an element with the specified value; otherwise, false.</returns>
    public bool Contains(object value)
    {
        return this.list.Contains(value!);
    }

    /// <summary>
    /// Gets the size of the JSON array.
    /// </summary>
    /// <returns>
    /// The number of elements in the JSON array.
    /// </returns>
    public int Size()
    {
        return this.list.Count;
    }
    
    /// <summary>
    /// Returns an enumerator that iterates through the JsonArray.
    /// </summary>
    /// <returns>An enumerator that iterates through the JsonArray.</returns>
    public IEnumerator<object?> GetEnumerator()
    {
        return this.list.GetEnumerator();
    }

    /// <summary>
    /// Returns an enumerator that iterates through the JSON array.
    /// </summary>
    /// <returns>An enumerator that can be used to iterate through the JSON array.</returns>
    IEnumerator IEnumerable.GetEnumerator()
    {
        return this.list.GetEnumerator();
    }
}

/// <summary>
/// Represents the JSON object serializer and deserializer for the <see cref="JSONArray"/> class.
/// </summary>
public class JsonArrayConverter : JsonConverter<JSONArray>
{
    /// <summary>
    /// Reads and converts the JSON to a value of type <see cref="JSONArray"/>.
    /// </summary>
    /// <param name="reader">The reader to read the JSON data from.</param>
    /// <param name="typeToConvert">The type to convert the JSON data to.</param>
    /// <param name="options">The serializer options.</param>
    /// <returns>The converted <see cref="JSONArray"/> value.</returns>
    public override JSONArray Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Reuses the serializer's converter for List<object>, so elements stay JsonElement until
        // the Document helpers convert them. A JSON null becomes an empty JSONArray.
        var list = ((JsonConverter<List<object>>) options.GetConverter(typeof(List<object>))).Read(ref reader, typeof(List<object>), options);
        return list == null ? new JSONArray() : new JSONArray(list);
    }

    /// <summary>
    /// Writes the JSON representation of the specified <see cref="JSONArray"/> object to the <see cref="Utf8JsonWriter"/>.
    /// </summary>
    /// <param name="writer">The <see cref="Utf8JsonWriter"/> to write the JSON representation to.</param>
    /// <param name="value">The <see cref="JSONArray"/> object to be written as JSON.</param>
    /// <param name="options">The serialization options.</param>
    public override void Write(Utf8JsonWriter writer, JSONArray value, JsonSerializerOptions options)
    {
        ((JsonConverter<List<object>>) options.GetConverter(typeof(List<object>))).Write(writer, value.list, options);
    }
}
