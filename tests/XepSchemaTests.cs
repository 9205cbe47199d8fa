/*
 * Checks the schema path of XEP on two model classes. XepOrder's field attributes are meant to
 * drive every expected result: Id, Embedded, Serialized and Transient, plus a static field.
 * Mapper's type codes, the AVRO metadata from TypeMap, the JSON that FOIMetadataGenerator writes
 * and the values Parser reads back are all compared with the C# fields. Each test builds its own
 * objects, so no state is shared. The last test writes a duration into an IRIS list and reads it
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using InterSystems.Data.IRISClient.List;
using InterSystems.XEP.Attributes;
using InterSystems.XEP.Internal;
using InterSystems.XEP.Metadata;
using Xunit;

namespace InterSystems.Tests
{
    [Embedded]
    public class XepAddress
    {
        public string street;
        public int zip;
    }

    [Index(name = "ByName", fields = new[] { "name" }, type = IndexType.simple)]
    public class XepOrder
    {
        // Static, so getAllFields must leave it out; the first test expects only four names.
        public static int made;
        // Expected to map to TYPE_INT64, to be the generated key field, and to read back from the
        // JSON as type "long" with "identity" set to "true".
        [Id] public long? id;
        public string name;
        [Embedded] public XepAddress address;
        // Serialized, so the expected type code is TYPE_SERIALIZED and the AVRO type is "bytes",
        // not an array.
        [Serialized] public int[] codes;
        // Transient, so getAllFields skips it and CreateFieldInfo returns an
        // UnmappedSchemaFieldInfo instead of a type code.
        [Transient] public string scratch;
    }

    // XEP reads a class's schema with no server: Mapper picks the fields, TypeMap and
    // FOIMetadataGenerator write the schema JSON, Parser reads it back.
    public class XepSchemaTests
    {
        [Fact]
        public void MapperSkipsStaticAndTransientFields()
        {
            // Sorting the names makes the comparison independent of the order in which reflection
            // returns the fields.
            var names = Mapper.getAllFields(typeof(XepOrder)).Select(f => f.Name).OrderBy(n => n);
            Assert.Equal(new[] { "address", "codes", "id", "name" }, names);
        }

        [Fact]
        public void MapperGivesEachFieldItsTypeCode()
        {
            var mapper = new Mapper(typeof(XepOrder));
            AbstractSchema schema = new PrimitiveSchema(AbstractSchema.SchemaType.STRING);
            // The same STRING schema is passed for every name, so the different codes expected
            // below must come from the XepOrder field that the name picks.
            Func<string, AbstractFieldInfo> info = name => mapper.CreateFieldInfo(null, name, schema, "", false, false, null);

            Assert.Equal(AbstractFieldInfo.TYPE_INT64, info("id").typeCode);
            Assert.Equal(AbstractFieldInfo.TYPE_STRING, info("name").typeCode);
            Assert.Equal(AbstractFieldInfo.TYPE_OBJECT, info("address").typeCode);
            Assert.Equal(AbstractFieldInfo.TYPE_SERIALIZED, info("codes").typeCode);
            Assert.IsType<UnmappedSchemaFieldInfo>(info("scratch"));
            Assert.Equal("id", mapper.getGeneratedKeyField().Name);
        }

        [Fact]
        public void SchemaJsonReadsBackThroughParser()
        {
            var embedded = new List<Type>();
            var generator = new FOIMetadataGenerator();
            generator.AddClassAttribute("name", typeof(XepOrder).FullName);
            generator.AddClassAttribute("final", true);
            foreach (var field in Mapper.getAllFields(typeof(XepOrder), true))
                generator.createProperty(field.Name, TypeMap.getAVROFieldMetaData(field, field.FieldType, null, embedded));
            generator.createIndex("ByName", "name", IndexType.simple.ToString(), false);

            // Round trip: the generator's JSON text is the only input to Parser, so every
            // assertion below checks both the writing and the reading.
            Parser parser = Parser.Parse(generator.SaveAsString());

            Assert.Equal(typeof(XepOrder).FullName, parser.GetName());
            Assert.Equal("true", parser.GetInfo("final"));
            // Parser keeps info values as strings, which is why the flags below compare with
            // "true" and not with a bool.
            var fields = parser.topNode.links["fields"].arrayOfMDI.ToDictionary(f => f.info["name"], f => f.info);
            // Four fields, because the transient scratch and the static made are not written.
            Assert.Equal(4, fields.Count);
            Assert.Equal("long", fields["id"]["type"]);
            Assert.Equal("true", fields["id"]["identity"]);
            Assert.Equal("string", fields["name"]["type"]);
            Assert.Equal(typeof(XepAddress).FullName, fields["address"]["type"]);
            Assert.Equal("bytes", fields["codes"]["type"]);
            Assert.Equal(new[] { typeof(XepAddress) }, embedded);
            var index = Assert.Single(parser.topNode.links["indices"].arrayOfMDI);
            Assert.Equal("ByName", index.info["name"]);
            Assert.Equal("index", index.info["type"]);
            Assert.Equal(new[] { "name" }, index.links["properties"].arrayOfItems);

            // an empty value that ends its object closes it, so the next key is the outer object's
            Assert.Equal("true", Parser.Parse("{\"fields\":[{\"name\":\"f\",\"default\":\"\"}],\"final\":\"true\"}").GetInfo("final"));

            // a two-dimensional char array is one level of strings
            var grid = TypeMap.getAVROFieldMetaData(typeof(XepSchemaTests).GetField(nameof(charGrid), BindingFlags.NonPublic | BindingFlags.Static), typeof(char[,]), null, embedded);
            Assert.Equal(1, grid.collectionType.arrayDim);
            Assert.Equal("string", grid.collectionType.valueType.AVROType);
        }

        /// <summary>
        /// Never assigned; it exists only so reflection can hand TypeMap a FieldInfo whose type is
        /// char[,].
        /// </summary>
        private static char[,] charGrid;

        [Fact]
        public void ADurationReadsBackAsTheTextWritten()
        {
            // A duration logical type whose underlying schema is FIXED.
            var duration = new LogicalSchema(LogicalSchema.LOGICAL_TYPE_DURATION, new PrimitiveSchema(AbstractSchema.SchemaType.FIXED));
            var b = new IRISListBuilder(Encoding.Unicode);
            duration.Write(TimeSpan.FromMinutes(90), b, null);
            // A value written after the duration checks that Read consumes exactly what Write
            // produced and leaves the reader on the next element.
            b.Set("next");
            var r = new IRISListReader(b);
            // Ninety minutes reads back as the TimeSpan text "01:30:00", a string rather than a
            // TimeSpan.
            Assert.Equal("01:30:00", duration.Read(r, null));
            Assert.Equal("next", r.GetString());
        }
    }
}
