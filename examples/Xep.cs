using System;
using System.Globalization;
using System.Linq;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.XEP;
using InterSystems.XEP.Attributes;

namespace User
{
    /// <summary>A trade's venue, stored inside the trade.</summary>
    public class XepVenue
    {
        public string city;
        public int floor;
    }

    /// <summary>The event class: the server's class User.XepTrade, its SQL table SQLUser.XepTrade.</summary>
    [Index(name = "BySymbol", fields = new[] { "symbol" }, type = IndexType.simple)]
    public class XepTrade
    {
        [Id] public long? id;
        public string symbol;
        public int shares;
        public double price;
        [Embedded] public XepVenue venue;
        [Transient] public string note;

        public override string ToString()
        {
            return id + " " + symbol + " " + shares + "@" + price.ToString(CultureInfo.InvariantCulture) + " in "
                + (venue == null ? "-" : venue.city + "/" + venue.floor) + (note == null ? "" : " note " + note);
        }
    }
}

namespace Example
{
    /// <summary>XEP: a persister connects, imports an event class's schema, stores, reads, queries and deletes events.</summary>
    internal static class Xep
    {
        private const string Trade = "User.XepTrade";

        private static User.XepTrade New(string symbol, int shares, double price, string city)
        {
            return new User.XepTrade { symbol = symbol, shares = shares, price = price, venue = new User.XepVenue { city = city, floor = shares % 7 }, note = "not stored" };
        }

        internal static int Run(string server, int port, string ns, string user, string password)
        {
            EventPersister persister = PersisterFactory.CreatePersister();
            persister.Connect(server, port, ns, user, password);
            string[] imported = persister.ImportSchema(Trade);
            Console.WriteLine("imported: " + (imported.Length == 0 ? "(up to date)" : string.Join(", ", imported)));
            persister.DeleteExtent(Trade);

            // stores: one event, then several; the default index mode goes through the server's
            // class methods, the deferred one through the fast store (xepSSND)
            Event trades = persister.GetEvent(Trade);
            trades.Store(New("ACME", 100, 12.5, "Boston"));
            trades.Store(new object[] { New("INIT", 250, 3.25, "Paris"), New("ACME", 40, 13, "Tokyo") });
            Event fast = persister.GetEvent(Trade, Event.INDEX_MODE_DEFERRED);
            fast.Store(new object[] { New("BOLT", 75, 8.75, "Boston"), New("ACME", 300, 12.75, "Paris") });
            fast.WaitForIndexing(0);

            // a query with a WHERE and parameters, over the stored events
            EventQuery<User.XepTrade> q = trades.CreateQuery<User.XepTrade>("SELECT * FROM SQLUser.XepTrade WHERE symbol = ? AND shares >= ?");
            q.AddParameter("ACME");
            q.AddParameter(50);
            q.Execute();
            User.XepTrade t;
            long id = 0;
            while ((t = q.GetNext()) != null)
            {
                Console.WriteLine("query ACME, shares >= 50: " + t);
                id = t.id.Value;
            }
            q.Close();

            // by id: read, delete, read again
            Console.WriteLine("get " + id + ": " + trades.GetObject(id));
            trades.DeleteObject(id);
            Console.WriteLine("after delete, get " + id + ": " + (trades.GetObject(id) ?? "null"));

            // an update by id; a store inside a transaction, rolled back
            trades.UpdateObject(1, New("ACME", 120, 12.6, "Boston"));
            Console.WriteLine("after update, get 1: " + trades.GetObject(1));
            persister.StartTransaction();
            trades.Store(New("TEMP", 1, 1, "Lima"));                  // the next id: 6
            Console.WriteLine("in a transaction, get 6: " + trades.GetObject(6) + "; " + Count(trades) + " events");
            persister.Rollback();
            Console.WriteLine("after rollback, get 6: " + (trades.GetObject(6) ?? "null") + "; " + Count(trades) + " events");

            // a class method of the event's server class, over the persister's connection
            IRIS iris = IRIS.CreateIRIS((IRISADOConnection)persister.GetAdoNetConnection());
            Console.WriteLine("User.XepTrade %ExistsId: 1 " + iris.ClassMethodBool(Trade, "%ExistsId", 1) + ", " + id + " " + iris.ClassMethodBool(Trade, "%ExistsId", id));

            persister.DeleteExtent(Trade);
            Console.WriteLine("after DeleteExtent: " + Count(trades) + " events");
            persister.Close();
            Console.WriteLine("closed");
            return 0;
        }

        private static int Count(Event trades)
        {
            EventQuery<User.XepTrade> all = trades.CreateQuery<User.XepTrade>("SELECT * FROM SQLUser.XepTrade");
            all.Execute();
            int n = all.GetAll().Count;
            all.Close();
            return n;
        }
    }
}
