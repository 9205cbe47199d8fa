using System;
using System.Linq;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.XEP;
using InterSystems.XEP.Attributes;
using Xunit;

namespace User
{
    /// <summary>
    /// Has no Embedded attribute, yet importing the sale class imports it first. ImportSchemaFull
    /// refuses it because it has no id.
    /// </summary>
    public class XepTestPlace
    {
        public string city;
        public int floor;
    }

    [Index(name = "ByItem", fields = new[] { "item" }, type = IndexType.simple)]
    public class XepTestSale
    {
        // Generated id: the tests expect 1, 2, 3 in the order the objects are stored after the
        // extent is cleared.
        [Id] public long? id;
        public string item;
        public int qty;
        public double price;
        [Embedded] public XepTestPlace place;
        // Transient: New sets it to "m", but it reads back as null.
        [Transient] public string memo;
    }

    public class XepTestCode
    {
        /// <summary>
        /// A user id, so objects are stored by this value. A second store with the same code
        /// replaces the first, a missing code throws, and the deferred index mode is refused.
        /// </summary>
        [Id(generated = false)] public string code;
        public int qty;
    }

    /// <summary>
    /// An idkey index over two fields makes (region, num) the object's key. GetObject is given
    /// {"US","7"} as strings, while DeleteObject is given {"EU", 7}.
    /// </summary>
    [Index(name = "ByKey", fields = new[] { "region", "num" }, type = IndexType.idkey)]
    public class XepTestPart
    {
        public string region;
        public int num;
        public string label;
        // An array of embedded objects; one test stores a part with no corners, leaving this null.
        public XepTestCorner[] corners;
    }

    [Embedded]
    public class XepTestCorner
    {
        public int x;
        public int y;
    }

    /// <summary>Full mode: a base class with a user id and an array of embedded objects, and a subclass.</summary>
    public class XepTestShape
    {
        /// <summary>
        /// A user id, imported through ImportSchemaFull together with its subclass.
        /// </summary>
        [Id(generated = false)] public string name;
        public int sides;
        public XepTestCorner[] corners;
    }

    /// <summary>
    /// Stored in its base class's extent, so the base event can read a square back by its name.
    /// </summary>
    public class XepTestSquare : XepTestShape
    {
        public double side;
    }
}

namespace Demo
{
    /// <summary>
    /// Lives outside the User package, so its SQL table is Demo.XepTestReading rather than SQLUser.
    /// </summary>
    public class XepTestReading
    {
        [Id] public long? id;
        public string sensor;
        public double value;
    }
}

namespace InterSystems.Tests
{
    /// <summary>XEP (011) through the stand-in server: a persister imports, stores, reads, queries and deletes events.</summary>
    [Collection("server")]
    public class XepTests
    {
        private const string Sale = "User.XepTestSale";
        private readonly StandInServerFixture f;

        public XepTests(StandInServerFixture f) { this.f = f; }

        /// <summary>
        /// Imports both schemas and empties both extents so every test that uses it starts with no
        /// sales and with generated ids back at 1.
        /// </summary>
        private EventPersister Connect()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            p.ImportSchema(new[] { Sale, "User.XepTestCode" });
            p.DeleteExtent(Sale);
            p.DeleteExtent("User.XepTestCode");
            return p;
        }

        private static User.XepTestSale New(string item, int qty, string city)
        {
            // price is qty / 4.0 and floor is qty, so qty 5 gives 1.25 and floor 5. memo is set
            // only to show that it is not stored.
            return new User.XepTestSale { item = item, qty = qty, price = qty / 4.0, place = new User.XepTestPlace { city = city, floor = qty }, memo = "m" };
        }

        [Fact]
        public void ImportStoreGetDelete()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            // A namespace of its own, so the first import here really imports and reports both
            // classes.
            p.Connect("127.0.0.1", f.Port, "XEPIMPORT", "_SYSTEM", "SYS");   // schemas are per namespace
            // ImportSchema returns the class names it imported, the embedded class before its
            // owner; a second call returns nothing.
            Assert.Equal(new[] { "User.XepTestPlace", Sale }, p.ImportSchema(Sale));
            Assert.Empty(p.ImportSchema(Sale));          // up to date now
            p.DeleteExtent(Sale);
            Event e = p.GetEvent(Sale);
            e.Store(New("pen", 3, "Oslo"));
            // Storing an array assigns ids in array order: ink gets 2, cap gets 3.
            e.Store(new object[] { New("ink", 5, "Rome"), New("cap", 7, "Lima") });

            var got = (User.XepTestSale)e.GetObject(2);
            // id comes back as a long, price as 5 / 4.0 = 1.25, and memo as null because it is
            // transient.
            Assert.Equal(new object[] { 2L, "ink", 5, 1.25, "Rome", 5, null }, new object[] { got.id, got.item, got.qty, got.price, got.place.city, got.place.floor, got.memo });
            e.DeleteObject(2);
            Assert.Null(e.GetObject(2));
            Assert.Equal("cap", ((User.XepTestSale)e.GetObject(3)).item);
            p.Close();
        }

        [Fact]
        public void QueryWithParametersOverBothStores()
        {
            EventPersister p = Connect();
            p.GetEvent(Sale).Store(new object[] { New("pen", 3, "Oslo"), New("pen", 9, "Rome") });
            // The second batch is stored in the deferred index mode; the query must still find it,
            // so both batches count.
            p.GetEvent(Sale, Event.INDEX_MODE_DEFERRED).Store(new object[] { New("ink", 4, "Rome"), New("pen", 6, "Rome") });

            // The embedded place's city is queried as the column place_city.
            EventQuery<User.XepTestSale> q = p.GetEvent(Sale).CreateQuery<User.XepTestSale>("SELECT * FROM SQLUser.XepTestSale WHERE item = ? AND place_city = ? ORDER BY qty");
            q.AddParameter("pen");
            q.AddParameter("Rome");
            q.Execute();
            Assert.Throws<XEPException>(() => q.DeleteCurrent());   // no current object before GetNext
            // Ids run pen3=1, pen9=2, ink4=3, pen6=4. The Rome pens are qty 9 (id 2) and qty 6 (id
            // 4), and ORDER BY qty gives "6 4", "9 2".
            Assert.Equal(new[] { "6 4", "9 2" }, q.GetAll().Select(s => s.qty + " " + s.id));
            q.Close();
            p.Close();
        }

        [Fact]
        public void ClassMethodAndDeleteExtent()
        {
            EventPersister p = Connect();
            Event e = p.GetEvent(Sale);
            e.Store(New("pen", 3, "Oslo"));
            // The persister's ADO.NET connection is cast to IRISADOConnection to reach the native
            // IRIS API. %ExistsId is true for id 1 and false for id 2, since only one sale is
            // stored.
            IRIS iris = IRIS.CreateIRIS((IRISADOConnection)p.GetAdoNetConnection());
            Assert.Equal(new bool?[] { true, false }, new[] { iris.ClassMethodBool(Sale, "%ExistsId", 1), iris.ClassMethodBool(Sale, "%ExistsId", 2) });

            p.DeleteExtent(Sale);
            // The Event fetched before DeleteExtent still works and simply finds nothing.
            Assert.Null(e.GetObject(1));
            EventQuery<User.XepTestSale> q = e.CreateQuery<User.XepTestSale>("SELECT * FROM SQLUser.XepTestSale");
            q.Execute();
            Assert.Empty(q.GetAll());
            e.Store(New("ink", 1, "Rome"));             // ids start again
            Assert.Equal("ink", ((User.XepTestSale)e.GetObject(1)).item);
            p.Close();
        }

        [Fact]
        public void UserIdKeysAreStoredByTheirValue()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            p.ImportSchema("User.XepTestCode");
            p.DeleteExtent("User.XepTestCode");
            Event e = p.GetEvent("User.XepTestCode");
            e.Store(new object[] { new User.XepTestCode { code = "A7", qty = 1 }, new User.XepTestCode { code = "B2", qty = 2 } });
            e.Store(new User.XepTestCode { code = "A7", qty = 3 });   // the same key: replaced

            // qty 3 comes from the replacing store of A7.
            Assert.Equal(3, ((User.XepTestCode)e.GetObject("A7")).qty);
            Assert.Equal("B2", ((User.XepTestCode)e.GetObject("B2")).code);
            // DeleteObject also takes the key values as an object array.
            e.DeleteObject(new object[] { "B2" });
            Assert.Null(e.GetObject("B2"));
            Assert.Throws<XEPException>(() => e.Store(new User.XepTestCode { qty = 4 }));                          // no id
            // The object without a code in the middle of the batch makes the parallel store fail
            // with an AggregateException, not an XEPException.
            Assert.Throws<AggregateException>(() => e.ParallelStore(new object[] { new User.XepTestCode { code = "C1", qty = 5 }, new User.XepTestCode { qty = 6 }, new User.XepTestCode { code = "C3", qty = 7 } }, 3));   // no id, in a parallel store
            Assert.Throws<XEPException>(() => p.GetEvent("User.XepTestCode", Event.INDEX_MODE_DEFERRED));        // deferred needs a generated id
            p.Close();
        }

        [Fact]
        public void UpdateObjectReplacesTheStoredEvent()
        {
            EventPersister p = Connect();
            Event e = p.GetEvent(Sale);
            e.Store(new object[] { New("pen", 3, "Oslo"), New("ink", 5, "Rome") });
            // Replaces the event with id 1 while keeping that id; the query below finds it as id 1
            // with the new values.
            e.UpdateObject(1, New("cap", 8, "Lima"));

            var got = (User.XepTestSale)e.GetObject(1);
            Assert.Equal(new object[] { "cap", 8, "Lima" }, new object[] { got.item, got.qty, got.place.city });
            EventQuery<User.XepTestSale> q = e.CreateQuery<User.XepTestSale>("SELECT * FROM SQLUser.XepTestSale WHERE qty > ?");
            q.AddParameter(6);
            q.Execute();
            // Only cap (qty 8) passes qty > 6: ink has 5, and the pen that had 3 was replaced.
            Assert.Equal(new[] { "1 cap Lima" }, q.GetAll().Select(s => s.id + " " + s.item + " " + s.place.city));
            q.Close();
            p.Close();
        }

        [Fact]
        public void FullSchemaWithSubclassAndEmbeddedArray()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "XEPFULL", "_SYSTEM", "SYS");
            // Importing only the subclass in full mode also makes the base class available;
            // GetEvent on User.XepTestShape works below.
            p.ImportSchemaFull("User.XepTestSquare");
            Assert.Throws<XEPException>(() => p.ImportSchemaFull("User.XepTestPlace"));   // no id in full mode
            var corners = new[] { new User.XepTestCorner { x = 1, y = 2 }, new User.XepTestCorner { x = 3, y = 4 } };
            p.GetEvent("User.XepTestShape").Store(new User.XepTestShape { name = "tri", sides = 3, corners = corners });
            // A square stored with no corners.
            p.GetEvent("User.XepTestSquare").Store(new User.XepTestSquare { name = "sq", sides = 4, side = 2.5 });

            var tri = (User.XepTestShape)p.GetEvent("User.XepTestShape").GetObject("tri");
            // Sides 3 and corners (1,2), (3,4) joined give "3 1,2 3,4".
            Assert.Equal("3 1,2 3,4", tri.sides + " " + string.Join(" ", tri.corners.Select(c => c.x + "," + c.y)));
            var sq = (User.XepTestSquare)p.GetEvent("User.XepTestSquare").GetObject("sq");
            Assert.Equal("4 2.5", sq.sides + " " + sq.side);
            Assert.Equal(4, ((User.XepTestShape)p.GetEvent("User.XepTestShape").GetObject("sq")).sides);   // in its base's extent
            p.Close();
        }

        [Fact]
        public void BulkFetchGivesWhatTheSlowModeGives()
        {
            EventPersister p = Connect();
            Event e = p.GetEvent(Sale);
            // Ten sales with qty 1 to 10, where even quantities are pens, so the pens have qty 2,
            // 4, 6, 8 and 10.
            e.Store(Enumerable.Range(1, 10).Select(i => (object)New(i % 2 == 0 ? "pen" : "ink", i, "Oslo")).ToArray());
            // Code rows with user ids, to check fetching with a key that is not generated.
            p.GetEvent("User.XepTestCode").Store(new object[] { new User.XepTestCode { code = "K1", qty = 1 }, new User.XepTestCode { code = "K2", qty = 2 } });
            Func<int, string> fetch = split =>
            {
                EventQuery<User.XepTestSale> q = e.CreateQuery<User.XepTestSale>("SELECT * FROM SQLUser.XepTestSale WHERE item = ?");
                q.AddParameter("pen");
                string all = string.Join(" ", q.ExecuteAndFetchAll(split).Select(s => s.qty + s.place.city));   // a generated id comes back in the slow mode only
                q.Close();
                EventQuery<User.XepTestCode> c = p.GetEvent("User.XepTestCode").CreateQuery<User.XepTestCode>("SELECT * FROM SQLUser.XepTestCode WHERE qty < ?");
                c.AddParameter(9);
                all += " " + string.Join(" ", c.ExecuteAndFetchAll(split).Select(x => x.code + ":" + x.qty));
                c.Close();
                return all;
            };
            Assert.Equal("2Oslo 4Oslo 6Oslo 8Oslo 10Oslo K1:1 K2:2", fetch(1));
            // The test requires the same text whether the argument is 1 or 4.
            Assert.Equal(fetch(1), fetch(4));
            p.Close();
        }

        [Fact]
        public void RollbackUndoesStoresAndCommitKeepsThem()
        {
            EventPersister p = Connect();
            Event e = p.GetEvent(Sale);
            // Created once and executed again after each step, so each run sees the state at that
            // moment.
            EventQuery<User.XepTestSale> q = e.CreateQuery<User.XepTestSale>("SELECT * FROM SQLUser.XepTestSale");
            p.StartTransaction();
            e.Store(New("pen", 3, "Oslo"));
            q.Execute();
            // Inside the open transaction, the query already sees the uncommitted store.
            Assert.Equal(new[] { "1 pen" }, q.GetAll().Select(s => s.id + " " + s.item));
            p.Rollback();
            // After Rollback both the object and its id are gone; the committed ink below also
            // gets id 1.
            Assert.Null(e.GetObject(1));
            q.Execute();
            Assert.Empty(q.GetAll());
            p.StartTransaction();
            e.Store(New("ink", 4, "Rome"));
            p.Commit();

            q.Execute();
            Assert.Equal(new[] { "1 ink" }, q.GetAll().Select(s => s.id + " " + s.item));
            q.Close();
            p.Close();
        }

        [Fact]
        public void EventClassesInAnyPackage()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            p.ImportSchema("Demo.XepTestReading");
            p.DeleteExtent("Demo.XepTestReading");
            Event e = p.GetEvent("Demo.XepTestReading");
            e.Store(new object[] { new Demo.XepTestReading { sensor = "t1", value = 20.5 }, new Demo.XepTestReading { sensor = "t2", value = 7 } });

            EventQuery<Demo.XepTestReading> q = e.CreateQuery<Demo.XepTestReading>("SELECT * FROM Demo.XepTestReading WHERE value > ?");
            q.AddParameter(10);
            q.Execute();
            // Only t1 (20.5) passes value > 10; it is id 1 because the extent was cleared.
            Assert.Equal(new[] { "1 t1" }, q.GetAll().Select(r => r.id + " " + r.sensor));
            q.Close();
            Assert.Equal("t2", ((Demo.XepTestReading)e.GetObject(2)).sensor);
            p.Close();
        }

        [Fact]
        public void StringAndCompositeIdsAreQueriedAndDeleted()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            p.ImportSchema(new[] { "User.XepTestCode", "User.XepTestPart" });
            p.DeleteExtent("User.XepTestCode");
            p.DeleteExtent("User.XepTestPart");
            p.GetEvent("User.XepTestCode").Store(new object[] { new User.XepTestCode { code = "A7", qty = 1 }, new User.XepTestCode { code = "B2", qty = 2 } });
            Event parts = p.GetEvent("User.XepTestPart");
            parts.Store(new object[] { new User.XepTestPart { region = "EU", num = 7, label = "bolt" }, new User.XepTestPart { region = "US", num = 7, label = "nut", corners = new[] { new User.XepTestCorner { x = 5, y = 6 } } } });

            // The composite key is passed as strings, with num written as "7".
            var nut = (User.XepTestPart)parts.GetObject(new[] { "US", "7" });
            Assert.Equal("nut 5,6", nut.label + " " + nut.corners[0].x + "," + nut.corners[0].y);
            EventQuery<User.XepTestCode> codes = p.GetEvent("User.XepTestCode").CreateQuery<User.XepTestCode>("SELECT * FROM SQLUser.XepTestCode WHERE qty > ?");
            codes.AddParameter(1);
            codes.Execute();
            Assert.Equal(new[] { "B2" }, codes.GetAll().Select(c => c.code));
            codes.Close();
            EventQuery<User.XepTestPart> q = parts.CreateQuery<User.XepTestPart>("SELECT * FROM SQLUser.XepTestPart WHERE num = ?");
            q.AddParameter(7);
            q.Execute();
            // Rows come back with EU before US, so after GetAll the current row is the US nut.
            Assert.Equal(new[] { "EU 7 bolt", "US 7 nut" }, q.GetAll().Select(x => x.region + " " + x.num + " " + x.label));
            q.DeleteCurrent();
            q.Close();
            parts.DeleteObject(new object[] { "EU", 7 });
            Assert.Null(parts.GetObject(new[] { "EU", "7" }));
            Assert.Null(parts.GetObject(new[] { "US", "7" }));
            p.Close();
        }

        [Fact]
        public void EventsNeedAnOpenPersisterAndAnImportedSchema()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            // Before Connect, GetEvent fails with exactly this message.
            Assert.Equal("Not connected.", Assert.Throws<XEPException>(() => p.GetEvent(Sale)).Message);
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            // Connected, but a class that was never imported cannot give an event.
            Assert.Throws<XEPException>(() => p.GetEvent("User.XepNeverImported"));
            p.Close();
            // After Close, both GetEvent and GetAdoNetConnection throw again.
            Assert.Throws<XEPException>(() => p.GetEvent(Sale));
            Assert.Throws<XEPException>(() => p.GetAdoNetConnection());
        }
    }
}
