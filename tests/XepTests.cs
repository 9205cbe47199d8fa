using System;
using System.Linq;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.XEP;
using InterSystems.XEP.Attributes;
using Xunit;

namespace User
{
    public class XepTestPlace
    {
        public string city;
        public int floor;
    }

    [Index(name = "ByItem", fields = new[] { "item" }, type = IndexType.simple)]
    public class XepTestSale
    {
        [Id] public long? id;
        public string item;
        public int qty;
        public double price;
        [Embedded] public XepTestPlace place;
        [Transient] public string memo;
    }

    public class XepTestCode
    {
        [Id(generated = false)] public string code;
        public int qty;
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

        private EventPersister Connect()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            p.ImportSchema(Sale);
            p.DeleteExtent(Sale);
            return p;
        }

        private static User.XepTestSale New(string item, int qty, string city)
        {
            return new User.XepTestSale { item = item, qty = qty, price = qty / 4.0, place = new User.XepTestPlace { city = city, floor = qty }, memo = "m" };
        }

        [Fact]
        public void ImportStoreGetDelete()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            p.Connect("127.0.0.1", f.Port, "XEPIMPORT", "_SYSTEM", "SYS");   // schemas are per namespace
            Assert.Equal(new[] { "User.XepTestPlace", Sale }, p.ImportSchema(Sale));
            Assert.Empty(p.ImportSchema(Sale));          // up to date now
            p.DeleteExtent(Sale);
            Event e = p.GetEvent(Sale);
            e.Store(New("pen", 3, "Oslo"));
            e.Store(new object[] { New("ink", 5, "Rome"), New("cap", 7, "Lima") });

            var got = (User.XepTestSale)e.GetObject(2);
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
            p.GetEvent(Sale, Event.INDEX_MODE_DEFERRED).Store(new object[] { New("ink", 4, "Rome"), New("pen", 6, "Rome") });

            EventQuery<User.XepTestSale> q = p.GetEvent(Sale).CreateQuery<User.XepTestSale>("SELECT * FROM SQLUser.XepTestSale WHERE item = ? AND place_city = ? ORDER BY qty");
            q.AddParameter("pen");
            q.AddParameter("Rome");
            q.Execute();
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
            IRIS iris = IRIS.CreateIRIS((IRISADOConnection)p.GetAdoNetConnection());
            Assert.Equal(new bool?[] { true, false }, new[] { iris.ClassMethodBool(Sale, "%ExistsId", 1), iris.ClassMethodBool(Sale, "%ExistsId", 2) });

            p.DeleteExtent(Sale);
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

            Assert.Equal(3, ((User.XepTestCode)e.GetObject("A7")).qty);
            Assert.Equal("B2", ((User.XepTestCode)e.GetObject("B2")).code);
            e.DeleteObject(new object[] { "B2" });
            Assert.Null(e.GetObject("B2"));
            Assert.Throws<XEPException>(() => e.Store(new User.XepTestCode { qty = 4 }));                          // no id
            Assert.Throws<XEPException>(() => p.GetEvent("User.XepTestCode", Event.INDEX_MODE_DEFERRED));        // deferred needs a generated id
            p.Close();
        }

        [Fact]
        public void EventsNeedAnOpenPersisterAndAnImportedSchema()
        {
            EventPersister p = PersisterFactory.CreatePersister();
            Assert.Equal("Not connected.", Assert.Throws<XEPException>(() => p.GetEvent(Sale)).Message);
            p.Connect("127.0.0.1", f.Port, "USER", "_SYSTEM", "SYS");
            Assert.Throws<XEPException>(() => p.GetEvent("User.XepNeverImported"));
            p.Close();
            Assert.Throws<XEPException>(() => p.GetEvent(Sale));
            Assert.Throws<XEPException>(() => p.GetAdoNetConnection());
        }
    }
}
