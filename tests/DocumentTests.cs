/*
 * Most tests make a data source from the shared server fixture's connection string, work on a
 * collection named for the test, then drop it and close the source, so the tests in the "server"
 * collection do not see each other's data. Between them they cover single, list, batch and async
 * writes with their per-item results. They also cover shorthand and SQL-text queries read through
 * cursors, renames, indices, and updates and deletes by restriction. Pool sizes are checked after
 * queries to show that connections go back.
 */
using System.Collections.Generic;
using InterSystems.Document;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>The document API (012) against the stand-in server.</summary>
    [Collection("server")]
    public class DocumentTests
    {
        /// <summary>
        /// The fixture shared by the "server" test collection; every data source built here
        /// connects through its connection string.
        /// </summary>
        private readonly StandInServerFixture f;

        public DocumentTests(StandInServerFixture f) { this.f = f; }

        /// <summary>
        /// A fresh data source per test, so the pool sizes a test checks count only its own
        /// connections.
        /// </summary>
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
            // After one insert the name is listed; after Drop it is gone, and Size on the dropped
            // collection gives 0 rather than throwing.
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
            // An insert without an id returns the id the server gave it, while an insert with "k"
            // returns that same key.
            string id = c.Insert(new JSONObject().Put("name", "Ann").Put("age", 41).Put("tags", new JSONArray().Add("x").Add(2)));
            Assert.Equal("k", c.Insert("k", new JSONObject().Put("name", "Kay")));
            Assert.Equal(2, c.Size());

            var got = (JSONObject)c.Get(id);
            Assert.Equal(id, got.GetID());
            // A new document starts at version 1, and the replace below raises it to 2.
            Assert.Equal(1, got.GetVersion());
            Assert.Equal("Ann", got.GetString("name"));
            Assert.Equal(2, got.GetJSONArray("tags").GetInt32(1));

            Assert.True(c.Replace(id, got.Put("age", 42)));
            got = (JSONObject)c.Get(id);
            Assert.Equal(42, got.GetInt32("age"));
            Assert.Equal(2, got.GetVersion());

            Assert.True(c.Remove(id));
            // After the removal Get gives null, not an exception, and the size falls from 2 to 1.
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
            // A missing id is not an error: Get yields null, and Remove and Replace yield false.
            // Only an empty id throws DriverException.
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
            // Keys are "p" plus the age, giving p50, p20, p35 and p41, and only the ages over 30
            // get Oslo.
            foreach (int age in new[] { 50, 20, 35, 41 })
                c.Insert("p" + age, new JSONObject().Put("age", age).Put("home", new JSONObject().Put("city", age > 30 ? "Oslo" : "Rome")));
            var seen = new List<string>();
            using (ShorthandQuery q = c.CreateShorthandQuery("age > ? AND home.city = 'Oslo'"))
            {
                // With 36 bound, the restriction keeps ages 50 and 41: 35 fails the age test and
                // 20 fails the city test. OrderBy age then gives p41 before p50.
                q.SetParameter(1, 36);
                q.OrderBy("age");
                Cursor cursor = q.Execute();
                // Count does not use up the cursor: MoveNext still walks both rows afterwards, and
                // First still returns p41 once HasNext is false.
                Assert.Equal(2, cursor.Count());
                while (cursor.MoveNext()) seen.Add(cursor.Current.GetID());
                Assert.False(cursor.HasNext());
                Assert.Equal("p41", cursor.First().GetID());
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
            // One insert through the pooled data source leaves one connection in the pool.
            Assert.Equal(1, ds.GetSize());
            using (ShorthandQuery q = c.CreateShorthandQuery("a = 1"))
                Assert.Equal(1, q.Execute().Count());
            // Still 1 after a query has run, so the query's connection went back to the pool.
            Assert.Equal(1, ds.GetSize());
            using (ShorthandQuery q = c.CreateShorthandQuery("a = 1"))
            {
                Assert.Equal(1, q.Execute().Count());
                // The second Execute on the same query takes another connection, so the pool grows
                // to 2.
                Assert.Equal(1, q.Execute().Count());
            }
            Assert.Equal(2, ds.GetSize());      // both connections it opened are back
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void BatchOfInsertsGivesABulkResponseEach()
        {
            DataSource ds = Source();
            Connection conn = ds.GetConnection();
            Batch b = Batch.CreateBatch(conn, "dt_batch");
            // The second insert with key "one" does not fail the batch; it gets its own response
            // with no ids and an "exists" error.
            b.Insert("one", new JSONObject().Put("n", 1));
            b.Insert("one", new JSONObject().Put("n", 2));
            // A list insert is a single batch entry, so the three entries give three responses,
            // and this one's response carries two generated ids.
            b.Insert(new List<InterSystems.Document.Document> { new JSONObject().Put("n", 3), new JSONObject().Put("n", 4) });
            List<BulkResponse> r = b.Execute();
            Assert.Equal(3, r.Count);
            Assert.Equal(new[] { "one" }, r[0].GetIds());
            Assert.Empty(r[1].GetIds());
            Assert.Contains("exists", r[1].GetErrors()[0]);
            Assert.Equal(2, r[2].GetIds().Count);
            Collection c = Collection.GetCollection(conn, "dt_batch");
            // Three documents are stored, "one" with n 1 and the two from the list, because the
            // refused duplicate adds nothing.
            Assert.Equal(3, c.Size());
            Assert.Equal(3, ((JSONObject)c.Get(r[2].GetIds()[0])).GetInt32("n"));
            // Executing a batch with no entries throws DriverException.
            Assert.Throws<DriverException>(() => Batch.CreateBatch(conn, "dt_batch").Execute());
            c.Drop();
            ds.ReleaseConnection(conn);
            ds.Close();
        }

        [Fact]
        public void RenameMovesTheCollectionAndARefusedOneKeepsTheName()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_old");
            c.Insert("a", new JSONObject().Put("n", 1));
            Collection.GetCollection(ds, "dt_taken").Insert(new JSONObject());
            // Rename carries the document keyed "a" over to the new name, and the old name leaves
            // the listing.
            c.Rename("dt_new");
            Assert.Equal(1, ((JSONObject)Collection.GetCollection(ds, "dt_new").Get("a")).GetInt32("n"));
            Assert.DoesNotContain("dt_old", Collection.GetCollections(ds));
            // Renaming onto a name already in use throws, and the collection keeps the name it
            // had.
            Assert.ThrowsAny<System.Exception>(() => c.Rename("dt_taken"));
            Assert.Equal("dt_new", c.GetName());
            c.Drop();
            Collection.GetCollection(ds, "dt_taken").Drop();
            ds.Close();
        }

        [Fact]
        public void ListFormsInsertReplaceRemoveEachItem()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_lists");
            // The list forms pair ids with documents by position and return one result per pair:
            // an empty string on success, otherwise the error text. The repeated "a" fails with
            // "exists".
            List<string> errors = c.Insert(new List<string> { "a", "b", "a" }, new List<InterSystems.Document.Document> { new JSONObject().Put("n", 1), new JSONObject().Put("n", 2), new JSONObject() });
            Assert.Equal(new[] { "", "" }, errors.GetRange(0, 2));
            Assert.Contains("exists", errors[2]);
            // The missing "z" gets false in its slot while "b" is replaced; RemoveAsync works the
            // same way, leaving only "b".
            Assert.Equal(new[] { true, false }, c.Replace(new List<string> { "b", "z" }, new List<InterSystems.Document.Document> { new JSONObject().Put("n", 3), new JSONObject() }));
            Assert.Equal(3, ((JSONObject)c.Get("b")).GetInt32("n"));
            Assert.Equal(new[] { true, false }, c.RemoveAsync(new List<string> { "a", "z" }).Result);
            Assert.Equal(1, c.Size());
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void UpsertInsertsOrReplaces()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_upsert");
            // Upsert without an id inserts and returns the new id. With "k" it inserts the first
            // time and replaces the second, which is why the version is 2.
            string id = c.Upsert(new JSONObject().Put("n", 1));
            Assert.Equal("k", c.Upsert("k", new JSONObject().Put("n", 2)));
            Assert.Equal("k", c.Upsert("k", new JSONObject().Put("n", 3)));
            Assert.Equal(2, c.Get("k").GetVersion());
            // The fetched document still carries its id, so UpsertAsync replaces it (version 2)
            // and inserts the new one under a generated id, making three documents.
            BulkResponse r = c.UpsertAsync(new List<InterSystems.Document.Document> { c.Get(id), new JSONObject().Put("n", 4) }).Result;
            Assert.Equal(id, r.GetIds()[0]);
            Assert.Equal(2, c.Get(id).GetVersion());
            Assert.Equal(4, ((JSONObject)c.Get(r.GetIds()[1])).GetInt32("n"));
            Assert.Equal(3, c.Size());
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void IndexIsKeptListedAndDropped()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_index");
            // An index is defined by JSON text with a name and a key path, which may be nested.
            // GetIndices lists the names in creation order, and GetIndexDefinition returns the
            // text as it was given.
            c.CreateIndex("{\"name\":\"byAge\",\"key\":\"age\"}");
            c.CreateIndex("{\"name\":\"byCity\",\"key\":\"home.city\"}");
            Assert.Equal(new[] { "byAge", "byCity" }, c.GetIndices());
            Assert.Equal("{\"name\":\"byAge\",\"key\":\"age\"}", c.GetIndexDefinition("byAge"));
            c.DropIndex("byAge");
            Assert.Equal(new[] { "byCity" }, c.GetIndices());
            // Dropping an index that is already gone throws.
            Assert.ThrowsAny<System.Exception>(() => c.DropIndex("byAge"));
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void UpdateAndDeleteByRestrictionAndUpdateOne()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_update");
            foreach (int age in new[] { 20, 40, 60 })
                c.Insert("p" + age, new JSONObject().Put("age", age).Put("old", false));
            // Sets the nested field home.city and a tags array on each document with age above 30
            // and removes "old"; the response lists p40 and p60.
            BulkResponse r = c.UpdateAsync("age > 30", new Dictionary<string, object> { { "home.city", "Oslo" }, { "tags", new JSONArray().Add("x") } }, new List<string> { "old" }).Result;
            Assert.Equal(new[] { "p40", "p60" }, r.GetIds());
            var p40 = (JSONObject)c.Get("p40");
            Assert.Equal("Oslo", p40.GetJSONObject("home").GetString("city"));
            Assert.Equal("x", p40.GetJSONArray("tags").GetString(0));
            Assert.False(p40.ContainsField("old"));
            // The update counts as a change, so the version goes from 1 to 2.
            Assert.Equal(2, p40.GetVersion());
            // UpdateOne returns the changed document as JSON text.
            Assert.Contains("\"age\":21", c.UpdateOne("p20", "age", 21));
            // With p20 now at 21, age below 50 matches p20 and p40, leaving only p60.
            Assert.Equal(new[] { "p20", "p40" }, c.Delete("age < 50").GetIds());
            Assert.Equal(1, c.Size());
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void QueryTextSelectsItemsWithParametersGroupsAndOrders()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_select");
            foreach (int age in new[] { 50, 20, 35, 41 })
                c.Insert("p" + age, new JSONObject().Put("age", age).Put("city", age > 30 ? "Oslo" : "Rome"));
            // The SQL text names the collection as its table. With age above 10 all four rows
            // count: three in Oslo (50, 35, 41) and one in Rome (20), ordered by n descending.
            using (Query q = c.CreateQuery("SELECT city, COUNT(*) AS n FROM dt_select WHERE age > ? GROUP BY city ORDER BY n DESC"))
            {
                q.SetParameter(1, 10);
                List<InterSystems.Document.Document> rows = q.Execute().GetAll();
                Assert.Equal(new[] { "{\"city\":\"Oslo\",\"n\":3}", "{\"city\":\"Rome\",\"n\":1}" }, rows.ConvertAll(d => d.ToJSONString()));
            }
            // a shorthand query held as a Query, as OrderBy gives it back, runs as shorthand
            using (Query q = c.CreateShorthandQuery("city = 'Rome'").OrderBy("age"))
                Assert.Equal("p20", q.Execute().First().GetID());
            c.Drop();
            ds.Close();
        }

        [Fact]
        public void ShorthandGroupByAndColumnDefinitions()
        {
            DataSource ds = Source();
            Collection c = Collection.GetCollection(ds, "dt_group");
            foreach (int age in new[] { 50, 20, 35 })
                c.Insert("p" + age, new JSONObject().Put("age", age).Put("home", new JSONObject().Put("city", age > 30 ? "Oslo" : "Rome")));
            using (ShorthandQuery q = c.CreateShorthandQuery("age > 0"))
            {
                // Grouping on a nested path gives one row per distinct value, keyed by the path
                // text "home.city".
                q.GroupBy("home.city");
                Assert.Equal(new[] { "{\"home.city\":\"Oslo\"}", "{\"home.city\":\"Rome\"}" }, q.Execute().GetAll().ConvertAll(d => d.ToJSONString()));
            }
            using (ShorthandQuery q = c.CreateShorthandQuery("years >= 35"))
            {
                // A column definition names a path and an optional SQL type, and the restriction
                // and OrderBy can then use the new names. The VARCHAR cast returns "years" as
                // text, such as "35", while "town", given no type, comes back as the city text.
                q.AddColumnDefinition("years", "age", "VARCHAR");
                q.AddColumnDefinition("town", "home.city", null);
                q.OrderBy("years");
                Assert.Equal(new[] { "{\"years\":\"35\",\"town\":\"Oslo\"}", "{\"years\":\"50\",\"town\":\"Oslo\"}" }, q.Execute().GetAll().ConvertAll(d => d.ToJSONString()));
            }
            c.Drop();
            ds.Close();
        }
    }
}
