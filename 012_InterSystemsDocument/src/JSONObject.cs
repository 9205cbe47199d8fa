/*
 * Holds a JSON object as a string-keyed map of boxed values, with fluent Put overloads for writing
 * and typed Get methods for reading. Every Put stores straight into the map and overwrites any
 * earlier value for that key. The readers pass the stored value to conversion helpers inherited
 * from Document rather than casting it. This matters because values that came in through
 * System.Text.Json as object-typed dictionary entries are JsonElement instances, not CLR
 * primitives. The map is shared with JsonObjectConverter, which reads and writes it directly.
 */
using InterSystems.Data.IRISClient.ADO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace InterSystems.Document
{
    /// <summary>
    /// The attribute sends System.Text.Json serialization of this type through JsonObjectConverter
    /// instead of the default object handling.
    /// </summary>
    [JsonConverter(typeof(JsonObjectConverter))]
    public class JSONObject : Document, IEnumerable<KeyValuePair<string, object>>
    {
        /// <summary>
        /// Internal so the converter can serialize it without copying; it is the only store of
        /// field values.
        /// </summary>
        internal Dictionary<string, Object> map;

        public JSONObject()
          : base()
        {
            map = new Dictionary<string, Object>();
        }

        public JSONObject(Dictionary<string, object> dictionary)
          : base()
        {
            // Copies the entries, so later changes to the argument dictionary don't show here; a
            // null argument throws ArgumentNullException.
            map = new Dictionary<string, Object>(dictionary);
        }

        public JSONObject Put(string key, string value)
        {
            map[key] = value;
            return this;
        }

        /// <summary>
        /// A null argument stores a null entry, so the key still exists and ContainsField reports
        /// true for it.
        /// </summary>
        public JSONObject Put(string key, double? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, float? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, long? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, int? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, decimal? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, bool? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, DateTime? value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, JSONObject value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, JSONArray value)
        {
            map[key] = value;
            return this;
        }

        public JSONObject Put(string key, object value)
        {
            map[key] = value;
            return this;
        }

        public object this[string key]
        {
            // The setter's value is typed object, so it always binds to the Put(string, object)
            // overload whatever the runtime type is.
            set { Put(key, value); }
            get { return Get(key); }
        }

        public object Get(string key)
        {
            // Like every typed getter here, this throws KeyNotFoundException when the key is
            // absent; check ContainsField first when a field may be missing.
            return ConvertGet(map[key]);
        }

        public bool? GetBoolean(string key)
        {
            return ConvertBoolean(map[key]);
        }

        public string GetString(string key)
        {
            // A JsonElement string is read as text; a field stored as a number throws
            // InvalidCastException.
            if (map[key] is System.Text.Json.JsonElement element && element.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                return element.GetString();
            }
            return (string)map[key];
        }

        public double? GetDouble(string key)
        {
            return ConvertDouble(map[key]);
        }

        public float? GetSingle(string key)
        {
            return ConvertSingle(map[key]);
        }

        public long? GetInt64(string key)
        {
            return ConvertInt64(map[key]);
        }

        public int? GetInt32(string key)
        {
            return ConvertInt32(map[key]);
        }

        public decimal? GetDecimal(string key)
        {
            return ConvertDecimal(map[key]);
        }

        public DateTime? GetDateTime(string key)
        {
            return ConvertDateTime(map[key]);
        }

        public JSONObject GetJSONObject(string key)
        {
            return ConvertJSONObject(map[key]);
        }

        public JSONArray GetJSONArray(string key)
        {
            return ConvertJSONArray(map[key]);
        }


        public Dictionary<string, object> ToDictionary()
        {
            // Returns the live map, not a copy, so edits to the result change this object.
            return map;
        }

        public JSONObject PutAll(Dictionary<string, object> dictionary)
        {
            foreach (KeyValuePair<string, object> entry in dictionary)
            {
                map[entry.Key] = entry.Value;
            }
            return this;
        }

        /// <summary>
        /// Entries of the argument overwrite same-named fields here; the argument itself is left
        /// unchanged.
        /// </summary>
        public JSONObject Merge(JSONObject jsonObject)
        {
            PutAll(jsonObject.map);
            return this;
        }

        public bool ContainsField(string fieldName)
        {
            return map.ContainsKey(fieldName);
        }

        public void RemoveField(string fieldName)
        {
            // Removing an absent field does nothing and doesn't throw.
            map.Remove(fieldName);
        }

        public void RemoveFields(string[] fieldNames)
        {
            foreach (string fieldName in fieldNames)
            {
                map.Remove(fieldName);
            }
        }

        public JSONObject ReplaceField(string fieldName, object newValue)
        {
            map[fieldName] = newValue;
            return this;
        }


        public bool ContainsValue(object value)
        {
            // Scans every value with default equality, so the cost grows with the field count.
            return map.ContainsValue(value);
        }

        public List<string> GetAllFields()
        {
            // Returns a snapshot; fields added afterwards are not in the list.
            return map.Keys.ToList();
        }

        public int Size()
        {
            return map.Count;
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            // Adding fields while this enumerator is in use makes it throw
            // InvalidOperationException.
            return map.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => map.GetEnumerator();
    }
}
