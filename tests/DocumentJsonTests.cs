/*
 * Builds a nested object and array, serializes them with System.Text.Json and reads the text back,
 * then converts an object to XML and back. Both checks compare serialized text, so they rest on
 * the converters keeping field order and value kinds.
 */
using System.Text.Json;
using InterSystems.Document;
using Xunit;

namespace InterSystems.Tests
{
    // JSONObject and JSONArray are written and read through their JsonConverter attributes.
    public class DocumentJsonTests
    {
        [Fact]
        public void JSONObjectRoundTripsThroughItsConverter()
        {
            var obj = new JSONObject()
                .Put("name", "Ann")
                .Put("age", 42)
                .Put("ok", true)
                .Put("inner", new JSONObject().Put("x", 1.5))
                .Put("tags", new JSONArray().Add("a").Add(2));

            string json = JsonSerializer.Serialize(obj);
            // Fields come out in insertion order, and numbers keep their kind: 42 stays an integer
            // and 1.5 a decimal.
            Assert.Equal("{\"name\":\"Ann\",\"age\":42,\"ok\":true,\"inner\":{\"x\":1.5},\"tags\":[\"a\",2]}", json);

            JSONObject back = JsonSerializer.Deserialize<JSONObject>(json);
            Assert.Equal(5, back.Size());
            Assert.Equal(42, back.GetInt32("age"));
            // Serializing the object read back must give the same text, so no field or type
            // changes in the round trip.
            Assert.Equal(json, JsonSerializer.Serialize(back));
            Assert.Equal("a", JsonSerializer.Deserialize<JSONArray>("[\"a\",2]").GetString(0));
        }

        [Fact]
        public void XMLStringReadsBackAnArray()
        {
            var obj = new JSONObject().Put("name", "Ann").Put("tags", new JSONArray().Add("a").Add("b").Add("c"));
            string xml = obj.ToXMLString();
            Assert.Equal(JsonSerializer.Serialize(obj), JsonSerializer.Serialize((JSONObject)InterSystems.Document.Document.FromXMLString(xml)));
        }
    }
}
