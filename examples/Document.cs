/*
 * Runs the document API against the server the connection string names, from one DataSource: it
 * takes a Connection from it, then works on the collection "people" from a Drop at the start to a
 * Drop at the end, printing each call's result. The first Drop means documents left by an earlier
 * run don't change the sizes and counts printed. Documents are built as JSONObject chains, and ids
 * are either assigned by Insert or given by the caller. At the end the connection goes back to the
 * data source before the data source is closed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using InterSystems.Data.IRISClient;
using InterSystems.Document;

namespace Example
{
    /// <summary>The document API (012): data source, connection, collection, documents, query and cursor, batch, upsert, update, index, rename.</summary>
    internal static class DocumentDemo
    {
        internal static int Run(IRISConnectionStringBuilder cs)
        {
            DataSource ds = DataSource.CreateDataSource();
            ds.SetConnectionString(cs.ConnectionString);
            // SetConnectionString has to come before this call, which opens the connection the
            // batch below uses.
            Connection conn = ds.GetConnection();
            Console.WriteLine("connection open: " + (conn.State == ConnectionState.Open));

            // a collection comes to be with its first document, and goes with Drop
            Collection people = Collection.GetCollection(ds, "people");
            people.Drop();
            var ann = new JSONObject().Put("name", "Ann").Put("age", 41).Put("tags", new JSONArray().Add("admin").Add(3));
            // Insert without an id returns the id given to the document, kept for the Get, Replace
            // and Remove calls below.
            string id = people.Insert(ann);
            Console.WriteLine("inserted " + id + ": " + ann);
            Console.WriteLine("collections: " + string.Join(",", Collection.GetCollections(ds)));

            // Get returns a Document; the cast assumes a JSONObject comes back, as one went in.
            var got = (JSONObject)people.Get(id);
            Console.WriteLine("get " + id + ": " + got + " version " + got.GetVersion() + ", name " + got.GetString("name")
                + ", age " + got.GetInt32("age") + ", tags[0] " + got.GetJSONArray("tags").GetString(0));
            got.Put("age", 42);
            // The version printed here can be set beside the one printed before the change.
            Console.WriteLine("replace: " + people.Replace(id, got) + ", now " + people.Get(id) + " version " + people.Get(id).GetVersion());
            Console.WriteLine("insert bob: " + people.Insert("bob", new JSONObject().Put("name", "Bob").Put("age", 29).Put("tags", new JSONArray().Add("user"))));
            Console.WriteLine("size: " + people.Size());

            // a query with a restriction, read through its cursor
            using (ShorthandQuery q = people.CreateShorthandQuery("age > ? AND tags[0] = 'admin'"))
            {
                // The index is 1-based: 1 binds the query's only ?, so the restriction reads age >
                // 30.
                q.SetParameter(1, 30);
                Cursor cursor = q.Execute();
                // Count is read before the loop walks the cursor with MoveNext and Current.
                Console.WriteLine("query age > 30 and tags[0] = 'admin': " + cursor.Count() + " found");
                while (cursor.MoveNext())
                    Console.WriteLine("  " + cursor.Current.GetID() + " " + cursor.Current);
            }

            // a batch of inserts on the connection
            Batch batch = Batch.CreateBatch(conn, "people");
            batch.Insert(new JSONObject().Put("name", "Cid").Put("age", 35));
            batch.Insert("dee", new JSONObject().Put("name", "Dee").Put("age", 52));
            // This id was already used by an insert above; this entry's ids and errors below show
            // what the batch did with it.
            batch.Insert("bob", new JSONObject().Put("name", "Bob again"));
            batch.Insert(new List<Document> { new JSONObject().Put("name", "Eve"), new JSONObject().Put("name", "Fay") });
            // Nothing is sent before Execute; each BulkResponse is printed with its ids and its
            // errors.
            List<BulkResponse> responses = batch.Execute();
            foreach (BulkResponse r in responses)
                Console.WriteLine("batch entry: ids [" + string.Join(",", r.GetIds()) + "] errors [" + string.Join(",", r.GetErrors()) + "]");
            Console.WriteLine("size: " + people.Size());

            // delete, and an id that isn't there
            Console.WriteLine("remove " + id + ": " + people.Remove(id) + ", get it: " + (people.Get(id) == null ? "null" : "found") + ", remove again: " + people.Remove(id));
            // Replace on an id that was never inserted; its return value is printed.
            Console.WriteLine("replace nobody: " + people.Replace("nobody", ann));
            try
            {
                // An empty id is met with a DriverException, caught and printed; any other
                // exception type leaves Run.
                people.Get("");
            }
            catch (DriverException e)
            {
                Console.WriteLine("get \"\": DriverException: " + e.Message);
            }

            // upsert, update by restriction, an index, a grouped query, a rename
            Console.WriteLine("upsert dee: " + people.Upsert("dee", new JSONObject().Put("name", "Dee").Put("age", 53).Put("city", "Oslo"))
                + ", upsert gus: " + people.Upsert("gus", new JSONObject().Put("name", "Gus").Put("age", 35).Put("city", "Rome")) + ", size " + people.Size());
            // The returned ids are those that matched, such as the batch's Cid, age 35 with no
            // city; [0] below needs at least one.
            BulkResponse updated = people.Update("age > 30 AND city IS NULL", "city", "Oslo");
            Console.WriteLine("update age > 30 and city is null set city = Oslo: [" + string.Join(",", updated.GetIds()) + "], " + people.Get(updated.GetIds()[0]));
            // The index is defined by a JSON string; its name, byAge, is how it is read back
            // below.
            people.CreateIndex("{\"name\":\"byAge\",\"key\":\"age\"}");
            Console.WriteLine("indices: [" + string.Join(",", people.GetIndices()) + "], byAge: " + people.GetIndexDefinition("byAge"));
            using (ShorthandQuery q = people.CreateShorthandQuery("age > ?"))
            {
                q.SetParameter(1, 0);
                // GroupBy is set after the parameter and before Execute, so one row comes back per
                // city among documents with age > 0.
                q.GroupBy("city");
                Cursor cursor = q.Execute();
                Console.WriteLine("query age > 0 group by city: " + cursor.Count() + " groups");
                while (cursor.MoveNext())
                    Console.WriteLine("  " + cursor.Current);
            }
            // The same Collection object is used after the rename, so its name and size are
            // printed through it.
            people.Rename("persons");
            Console.WriteLine("renamed to " + people.GetName() + ": collections [" + string.Join(",", Collection.GetCollections(ds)) + "], size " + people.Size());

            people.Drop();
            Console.WriteLine("dropped: size " + people.Size() + ", collections: [" + string.Join(",", Collection.GetCollections(ds)) + "]");
            // The connection goes back to the data source before Close.
            ds.ReleaseConnection(conn);
            ds.Close();
            return 0;
        }
    }
}
