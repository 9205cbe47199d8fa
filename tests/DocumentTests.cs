using System.Collections.Generic;
using InterSystems.Document;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>The document API (012) against the stand-in server.</summary>
    [Collection("server")]
    public class DocumentTests
    {
        private readonly StandInServerFixture f;

        public DocumentTests(StandInServerFixture f) { this.f = f; }

        private DataSource Source()
        {
            DataSource ds = DataSource.CreateDataSource();
            ds.SetConnectionString(f.ConnectionString());
            return ds;
        }

        [Fact]
        public void CollectionIsMadeByItsFirstDocumentListedAndDropped()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_coll");
            c.Insert(new JSONObject().Put("a", 1));
            Assert.Contains("dt_coll", Collection.GetCollections(ds));
            c.Drop();
            Assert.DoesNotContain("dt_coll", Collection.GetCollections(ds));
            Assert.Equal(0, c.Size());
            ds.Close();
        }

        [Fact]
        public void DocumentInsertGetReplaceRemoveSize()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_docs");
            string id = c.Insert(new JSONObject().Put("name", "Ann").Put("age", 41).Put("tags", new JSONArray().Add("x").Add(2)));
            Assert.Equal("k", c.Insert("k", new JSONObject().Put("name", "Kay")));
            Assert.Equal(2, c.Size());

            var got = (JSONObject)c.Get(id);
            Assert.Equal(id, got.GetID());
            Assert.Equal(1, got.GetVersion());
            Assert.Equal("Ann", got.GetString("name"));
            Assert.Equal(2, got.GetJSONArray("tags").GetInt32(1));

            Assert.True(c.Replace(id, got.Put("age", 42)));
            got = (JSONObject)c.Get(id);
            Assert.Equal(42, got.GetInt32("age"));
            Assert.Equal(2, got.GetVersion());

            Assert.True(c.Remove(id));
            Assert.Null(c.Get(id));
            Assert.Equal(1, c.Size());
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void MissingIdGivesNullAndFalseEmptyIdDriverException()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_missing");
            Assert.Null(c.Get("nobody"));
            Assert.False(c.Remove("nobody"));
            Assert.False(c.Replace("nobody", new JSONObject()));
            Assert.Throws<DriverException>(() => c.Get(""));
            ds.Close();
        }

        [Fact]
        public void QueryRestrictionReadThroughCursor()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_query");
            foreach (int age in new[] { 50, 20, 35, 41 })
                c.Insert("p" + age, new JSONObject().Put("age", age).Put("home", new JSONObject().Put("city", age > 30 ? "Oslo" : "Rome")));
            var seen = new List<string>();
            using (ShorthandQuery q = c.CreateShorthandQuery("age > ? AND home.city = 'Oslo'"))
            {
                q.SetParameter(1, 36);
                q.OrderBy("age");
                Cursor cursor = q.Execute();
                Assert.Equal(2, cursor.Count());
                while (cursor.MoveNext()) seen.Add(cursor.Current.GetID());
                Assert.False(cursor.HasNext());
            }
            Assert.Equal(new[] { "p41", "p50" }, seen);
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void QueryOnAPooledCollectionGivesItsConnectionBack()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_pool");
            c.Insert(new JSONObject().Put("a", 1));
            Assert.Equal(1, ds.GetSize());
            using (ShorthandQuery q = c.CreateShorthandQuery("a = 1"))
                Assert.Equal(1, q.Execute().Count());
            Assert.Equal(1, ds.GetSize());
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void BatchOfInsertsGivesABulkResponseEach()
        {
            DataSource ds = Source();
            Connection conn = ds.GetConnection();
            Batch b = Batch.CreateBatch(conn, "dt_batch");
            b.Insert("one", new JSONObject().Put("n", 1));
            b.Insert("one", new JSONObject().Put("n", 2));
            b.Insert(new List<InterSystems.Document.Document> { new JSONObject().Put("n", 3), new JSONObject().Put("n", 4) });
            List<BulkResponse> r = b.Execute();
            Assert.Equal(3, r.Count);
            Assert.Equal(new[] { "one" }, r[0].GetIds());
            Assert.Empty(r[1].GetIds());
            Assert.Contains("exists", r[1].GetErrors()[0]);
            Assert.Equal(2, r[2].GetIds().Count);
            Collection c = Collection.GetCollection(conn, "dt_batch");
            Assert.Equal(3, c.Size());
            Assert.Equal(3, ((JSONObject)c.Get(r[2].GetIds()[0])).GetInt32("n"));
            Assert.Throws<DriverException>(() => Batch.CreateBatch(conn, "dt_batch").Execute());
            c.Drop();
            ds.ReleaseConnection(conn);
            ds.Close();
        }
    }
}
