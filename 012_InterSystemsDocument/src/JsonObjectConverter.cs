/*
 * Converts JSONObject to and from JSON by borrowing the serializer's own Dictionary<string,
 * object> converter, so the fields map one-to-one to JSON properties. Reading wraps a copy of the
 * parsed dictionary in a new JSONObject and gives an empty one when that dictionary is null.
 * Writing emits the internal map directly.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace InterSystems.Document
{
    public class JsonObjectConverter : JsonConverter<JSONObject>
    {
        public override JSONObject Read(ref Utf8JsonReader reader, System.Type typeToConvert, JsonSerializerOptions options)
        {
            Dictionary<string, object>? dict = ((JsonConverter<Dictionary<string, object>>)options.GetConverter(typeof(Dictionary<string, object>))).Read(ref reader, typeof(Dictionary<string, object>), options);

            return dict == null ? new JSONObject() : new JSONObject(dict);
        }

        public override void Write(Utf8JsonWriter writer, JSONObject value, JsonSerializerOptions options)
        {
            ((JsonConverter<Dictionary<string, object>>)options.GetConverter(typeof(Dictionary<string, object>))).Write(writer, value.map, options);
        }
    }

}
