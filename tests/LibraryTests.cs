/*
 * Tests the parts of the client library that work in process with no server. The list test writes
 * one value of each kind with IRISListBuilder and reads them back in the same order with
 * IRISListReader. The reader is sequential: each Get call moves past the item it returns. A nested
 * list or string array comes back as a byte array that needs its own reader with the same
 * encoding. The builder and preparser tests check parsed values, rejected strings and the
 * rewritten SQL.
 */
using System;
using System.Collections;
using System.Text;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.List;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>The library's parts that need no server: the list codec, the connection string builder, the preparser.</summary>
    public class LibraryTests
    {
        [Fact]
        public void ListCodecRoundTripsEachValueType()
        {
            // A leap day with a time of day, so the date, time and timestamp encodings each have
            // something distinct to lose.
            var when = new DateTime(2024, 2, 29, 13, 14, 15);
            byte[] bytes = { 0, 1, 255 };
            // Encoding.Unicode is used for every builder here, and the readers of nested items at
            // 290 and 294 must be given the same encoding.
            var inner = new IRISListBuilder(Encoding.Unicode);
            inner.Set(7);
            inner.Set("in");
            var b = new IRISListBuilder(Encoding.Unicode);
            b.SetNull();
            b.Set(0); b.Set(-1); b.Set(int.MaxValue); b.Set(int.MinValue);
            // ulong.MaxValue does not fit in a long, so it is read back with GetString at 280 and
            // compared as text.
            b.Set(1L << 40); b.Set(-(1L << 40)); b.Set(ulong.MaxValue);
            b.Set(""); b.Set("ascii"); b.Set("\u00e9\u4e2d wide");
            b.Set(0.25); b.Set(-1.5e300); b.Set(1.5f);
            b.Set(bytes);
            b.Set(true); b.Set(false);
            b.Set(12345.678m); b.Set(-0.5m);
            b.SetDate(when); b.SetTime(when); b.SetTimestamp(when);
            b.Set(inner);
            // an array longer than a one-byte header holds, and an item after it
            var names = new string[40];
            // Forty strings of about seven characters exceed what a one-byte length holds, which
            // is the case this array tests.
            for (int i = 0; i < names.Length; i++) names[i] = "name " + i;
            b.Set(names);
            b.Set("after");

            var r = new IRISListReader(b);
            // isNull inspects the current item without consuming it, so next() is needed to step
            // past the null before the first GetInt.
            Assert.True(r.isNull());
            r.next();
            Assert.Equal(0, r.GetInt()); Assert.Equal(-1, r.GetInt()); Assert.Equal(int.MaxValue, r.GetInt()); Assert.Equal(int.MinValue, r.GetInt());
            Assert.Equal(1L << 40, r.GetLong()); Assert.Equal(-(1L << 40), r.GetLong()); Assert.Equal(ulong.MaxValue.ToString(), r.GetString());
            Assert.Equal("", r.GetString()); Assert.Equal("ascii", r.GetString()); Assert.Equal("\u00e9\u4e2d wide", r.GetString());
            Assert.Equal(0.25, r.GetDouble()); Assert.Equal(-1.5e300, r.GetDouble()); Assert.Equal(1.5f, r.GetFloat());
            Assert.Equal(bytes, r.GetByteArray());
            Assert.True(r.GetBoolean()); Assert.False(r.GetBoolean());
            Assert.Equal(12345.678m, r.GetBigDecimal()); Assert.Equal(-0.5m, r.GetBigDecimal());
            Assert.Equal(when.Date, r.GetDate());
            Assert.Equal(when.TimeOfDay, r.GetTime());
            Assert.Equal(when, r.GetTimestamp());
            // The nested list written with Set(inner) reads back as raw bytes, which form a list
            // of their own.
            byte[] innerBytes = r.GetByteArray();
            var ir = new IRISListReader(innerBytes, innerBytes.Length, Encoding.Unicode);
            Assert.Equal(7, ir.GetInt());
            Assert.Equal("in", ir.GetString());
            byte[] arrayBytes = r.GetByteArray();
            var ar = new IRISListReader(arrayBytes, arrayBytes.Length, Encoding.Unicode);
            foreach (string name in names) Assert.Equal(name, ar.GetString());
            // isEnd after exactly forty strings shows the array holds nothing extra, and the outer
            // reader still finds "after" next.
            Assert.True(ar.isEnd());
            Assert.Equal("after", r.GetString());
            Assert.True(r.isEnd());
            // a double that is not a float is shown, and the items after it
            var shown = new IRISListBuilder(Encoding.Unicode, true);
            shown.Set(0.1); shown.Set(5);
            Assert.Equal("$lb(0.1,5)", shown.ToString());
        }

        [Fact]
        public void ConnectionStringBuilderReadsAGoodStringAndRejectsABadOne()
        {
            // Spaces around keys and '=' are tolerated, and "User ID" maps to the User property.
            var b = new IRISConnectionStringBuilder("Server = db1; Port=1973; Namespace=SAMPLES; User ID=me; Password=pw; Max Pool Size=7; Pooling=false");
            Assert.Equal("db1", b.Server);
            Assert.Equal(1973, b.Port);
            Assert.Equal("SAMPLES", b.Namespace);
            Assert.Equal("me", b.User);
            Assert.Equal(7, b.MaxPoolSize);
            Assert.False(b.Pooling);
            // Rendering a parsed string and parsing it again gives the same string, so
            // ConnectionString is stable.
            Assert.Equal(b.ConnectionString, new IRISConnectionStringBuilder(b.ConnectionString).ConnectionString);

            // An unknown key throws NotSupportedException, a bad value for a known key throws
            // ArgumentException, and a part without '=' throws ArgumentException.
            Assert.Throws<NotSupportedException>(() => new IRISConnectionStringBuilder("Server=db1;Colour=red"));
            Assert.Throws<ArgumentException>(() => new IRISConnectionStringBuilder("Server=db1;Port=x"));
            Assert.Throws<ArgumentException>(() => new IRISConnectionStringBuilder("Server"));
        }

        [Fact]
        public void PreParserTurnsLiteralsIntoParametersAndKeepsTheCallersOwn()
        {
            // The caller's own parameter for the single ? comes first, and the preparser must keep
            // it at index 0.
            var parameters = new ArrayList { new IRISParameter("id", 5) };
            var p = new InterSystems.Data.IRISClient.PreParser.PreParser();
            STMT_TYPE type;
            string sql = p.PreParse("SELECT Name FROM Person WHERE ID = ? AND Name = 'it''s' AND Qty > 10 -- note", parameters, out type);
            Assert.Equal(STMT_TYPE.QUERY, type);
            Assert.Equal("SELECT Name FROM Person WHERE ID = :%qpar(1) AND Name = :%qpar(2) AND Qty > :%qpar(3) /* note*/", sql);
            Assert.Equal(3, parameters.Count);
            var own = (IRISParameter)parameters[0];
            var text = (IRISParameter)parameters[1];
            var number = (IRISParameter)parameters[2];
            Assert.Equal(5, own.Value);
            Assert.Equal(PARAM_MODE.INPUT, own.Mode);
            Assert.Equal("it's", text.Value);
            Assert.Equal(PARAM_MODE.REPLACED_LITERAL, text.Mode);
            Assert.Equal("10", number.Value.ToString());
            Assert.Equal(PARAM_MODE.REPLACED_LITERAL, number.Mode);
        }
    }
}
