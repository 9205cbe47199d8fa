/*
 * Works the native API through an IRIS object on one connection: globals of each value type,
 * subscript order and iterators, IRISList, class methods, functions and procedures of the server
 * class named by Calc, an IRISObject, nested transactions, locks against a second connection, and
 * a pooled connection closed in the middle of a transaction. Each global used is killed or set
 * before it is read, so a rerun starts from the same state. The lock section needs the second
 * connection other and its iris2; near the end conn and iris are replaced by a new connection from
 * the pool.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.List;

namespace Example
{
    /// <summary>The native API (IRIS.CreateIRIS): globals, IRISList, class methods, IRISObject, transactions and locks.</summary>
    internal static class Native
    {
        private const string Calc = "StandIn.Calculator";

        /// <summary>GetObject and the iterator give an 8-bit string value as its bytes.</summary>
        private static string Show(object v)
        {
            // A byte array is decoded as UTF-8, e.g. { 0x61 } gives "a"; anything else goes
            // through Convert.ToString with the invariant culture, which gives an empty string for
            // null.
            return v is byte[] ? System.Text.Encoding.UTF8.GetString((byte[])v) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        internal static int Run(IRISConnectionStringBuilder cs)
        {
            var conn = new IRISConnection(cs.ConnectionString);
            conn.Open();
            IRIS iris = IRIS.CreateIRIS(conn);
            Console.WriteLine("server version: " + iris.GetServerVersion());

            // globals: each value type set and read back
            iris.Kill("demo");
            // A fixed value, so the DateTime read back can be compared with == below.
            DateTime when = new DateTime(2024, 5, 17, 10, 30, 0);
            var list = new IRISList();
            list.Add("a");
            list.Add(2);
            // The value comes first, then the global's name, then its subscripts: this sets
            // ^demo("string") to "text".
            iris.Set("text", "demo", "string");
            iris.Set(42, "demo", "int");
            iris.Set(9000000000L, "demo", "long");
            iris.Set(2.5, "demo", "double");
            iris.Set(12.34m, "demo", "decimal");
            iris.Set(true, "demo", "bool");
            iris.Set(when, "demo", "date");
            iris.Set(new byte[] { 1, 2, 3 }, "demo", "bytes");
            iris.Set(list, "demo", "list");
            // GetDouble and GetDecimal return nullables, and .Value needs the node to be defined,
            // which the sets above make sure of.
            Console.WriteLine("get: " + iris.GetString("demo", "string") + ", " + iris.GetInt32("demo", "int") + ", " + iris.GetInt64("demo", "long")
                + ", " + iris.GetDouble("demo", "double").Value.ToString(CultureInfo.InvariantCulture) + ", " + iris.GetDecimal("demo", "decimal").Value.ToString(CultureInfo.InvariantCulture)
                + ", " + iris.GetBool("demo", "bool") + ", " + (iris.GetDateTime("demo", "date") == when) + ", " + BitConverter.ToString(iris.GetBytes("demo", "bytes"))
                + ", list equal " + (iris.GetIRISList("demo", "list") == list));
            // The ?? prints "null" when GetString returns null for the node that was never set.
            Console.WriteLine("undefined node: " + (iris.GetString("demo", "none") ?? "null"));

            // increment, is-defined, kill
            Console.WriteLine("increment: " + iris.Increment(5, "demo", "counter") + ", " + iris.Increment(null, "demo", "counter"));
            // The child is set before its parent has a value, so the four IsDefined results
            // compare a parent with only a child, the child, the root and a node never set.
            iris.Set("child", "demo", "tree", 1);
            Console.WriteLine("is defined: ^demo(\"tree\")=" + iris.IsDefined("demo", "tree") + " ^demo(\"tree\",1)=" + iris.IsDefined("demo", "tree", 1)
                + " ^demo=" + iris.IsDefined("demo") + " ^demo(\"none\")=" + iris.IsDefined("demo", "none"));
            iris.Set("root", "demo", "tree");
            Console.WriteLine("after setting ^demo(\"tree\"): " + iris.IsDefined("demo", "tree"));
            // Kill removes ^demo("tree") together with its child ^demo("tree",1).
            iris.Kill("demo", "tree");
            Console.WriteLine("after kill: " + iris.IsDefined("demo", "tree"));

            // order: numbers before strings, in numeric order
            iris.Kill("order");
            // Each value is "v" plus its subscript, e.g. subscript -1.5 holds "v-1.5"; "10x" is
            // not a number, so it sorts with the strings.
            foreach (object s in new object[] { "b", 10, "a", 2, -1.5, "10x" })
                iris.Set("v" + s, "order", s);
            var subs = new List<string>();
            // Walks the first-level subscripts of ^order; values go through Show because they may
            // come back as bytes.
            IRISIterator it = iris.GetIRISIterator("order");
            while (it.MoveNext()) subs.Add(it.CurrentSubscript + "=" + Show(it.Current));
            Console.WriteLine("iterator: " + string.Join(" ", subs));
            subs.Clear();
            IRISIterator back = iris.GetIRISReverseIterator("order");
            while (back.MoveNext()) subs.Add(Convert.ToString(back.CurrentSubscript, CultureInfo.InvariantCulture));
            Console.WriteLine("reverse: " + string.Join(" ", subs));
            // The first argument sets the direction: false steps forward, true steps back; after
            // "b", the last subscript, nothing follows, hence the ??.
            Console.WriteLine("next subscript after 2: " + iris.NextSubscript(false, "order", 2) + ", before \"a\": " + iris.NextSubscript(true, "order", "a")
                + ", after \"b\": " + (iris.NextSubscript(false, "order", "b") ?? "null"));
            subs.Clear();
            foreach (IRISListReader node in iris.GetNodes("order")) subs.Add(node.ToString());
            Console.WriteLine("nodes: " + string.Join(" ", subs));

            // IRISList
            var inner = new IRISList();
            inner.Add("x");
            inner.Add(3.5);
            var outer = new IRISList();
            outer.Add(1);
            outer.Add("two");
            // The third item is a whole IRISList, nested, not its items; indexes are 1-based, so
            // GetIRISList(3) reads it back.
            outer.Add(inner);
            // Concat with null as its second list gives a list to compare with outer; inner is
            // compared as a list that differs.
            Console.WriteLine("IRISList: count " + outer.Count() + ", [1]=" + outer.Get(1) + ", [2]=" + outer.GetString(2) + ", nested [3][1]=" + outer.GetIRISList(3).GetString(1)
                + ", equal to copy " + (outer == IRISList.Concat(outer, null)) + ", equal to inner " + (outer == inner));

            // class methods and functions
            Console.WriteLine("class methods: Add(2,3)=" + iris.ClassMethodLong(Calc, "Add", 2, 3) + ", Add(1.5,2.25)=" + iris.ClassMethodDouble(Calc, "Add", 1.5, 2.25)
                + ", Add(0.1,0.2) decimal=" + iris.ClassMethodDecimal(Calc, "Add", 0.1m, 0.2m) + ", Concat=" + iris.ClassMethodString(Calc, "Concat", "ab", "cd", 5)
                + ", Greater(3,2)=" + iris.ClassMethodBool(Calc, "Greater", 3, 2));
            // outer goes to the server as the third argument; the third item of the list returned
            // is compared with it.
            IRISList made = iris.ClassMethodIRISList(Calc, "ListOf", "p", 7, outer);
            Console.WriteLine("ListOf: count " + made.Count() + ", [3] equal to sent " + (made.GetIRISList(3) == outer));
            iris.ClassMethodVoid(Calc, "Store", "stored", "by a void class method");
            // The void method returns nothing, so its effect is read from the global it sets.
            Console.WriteLine("void class method set ^stored=" + iris.GetString("stored"));
            // A passing status returns quietly; the failing one, with "abc", surfaces as an
            // IRISException.
            iris.ClassMethodStatusCode(Calc, "Check", 12);
            try { iris.ClassMethodStatusCode(Calc, "Check", "abc"); }
            catch (IRISException e) { Console.WriteLine("status error: " + e.Message); }
            // For functions the name comes first and Calc is the routine, which the printout shows
            // as Add^Calc.
            Console.WriteLine("functions: Add^" + Calc + "(4,5)=" + iris.FunctionInt("Add", Calc, 4, 5) + ", Concat=" + iris.FunctionString("Concat", Calc, "x", "y"));
            // The procedure sets the same global, so the value printed below replaces the one the
            // void class method set.
            iris.Procedure("Store", Calc, "stored", "by a procedure");
            Console.WriteLine("procedure set ^stored=" + iris.GetString("stored"));
            try { iris.ClassMethodString("No.Such.Class", "Run"); }
            catch (IRISException e) { Console.WriteLine("unknown class: " + e.Message); }
            try { iris.ClassMethodString(Calc, "NoSuchMethod"); }
            catch (IRISException e) { Console.WriteLine("unknown method: " + e.Message); }

            // IRISObject
            var calc = (IRISObject)iris.ClassMethodObject(Calc, "%New", 10, "calc");
            // %New gets 10 and "calc"; what Add(5) returns can be set beside the Total and Name
            // read after it.
            Console.WriteLine("object " + calc.GetOREF() + ": Add(5)=" + calc.InvokeLong("Add", 5) + ", Total=" + calc.GetLong("Total") + ", Name=" + calc.GetString("Name"));
            calc.Set("Name", "renamed");
            calc.InvokeVoid("Reset");
            Console.WriteLine("after Set Name and Reset: " + calc.InvokeString("Describe"));
            try { calc.Get("NoSuchProperty"); }
            catch (IRISException e) { Console.WriteLine("unknown property: " + e.Message); }
            calc.Dispose();
            // Dispose ends this object; ReleaseIRISObjects then frees the server objects the
            // connection still holds.
            conn.ReleaseIRISObjects();
            Console.WriteLine("object disposed and released on the server");

            // transactions
            iris.Set("before", "tx");
            iris.TStart();
            iris.Set("inside", "tx");
            iris.Set("new", "tx", 1);
            // A second TStart nests, so the Kill below happens at level 2.
            iris.TStart();
            iris.Kill("tx");
            Console.WriteLine("tlevel " + iris.GetTLevel() + ", ^tx defined " + iris.IsDefined("tx"));
            // Only the innermost level is rolled back: the Kill is undone, and the sets made at
            // level 1 remain.
            iris.TRollbackOne();
            Console.WriteLine("after TRollbackOne: tlevel " + iris.GetTLevel() + ", ^tx=" + iris.GetString("tx") + ", ^tx(1)=" + iris.GetString("tx", 1));
            // Every level is rolled back, so ^tx holds "before" again and ^tx(1) is gone.
            iris.TRollback();
            Console.WriteLine("after TRollback: tlevel " + iris.GetTLevel() + ", ^tx=" + iris.GetString("tx") + ", ^tx(1) defined " + iris.IsDefined("tx", 1));
            iris.TStart();
            iris.Set("committed", "tx");
            iris.TCommit();
            Console.WriteLine("after TCommit: tlevel " + iris.GetTLevel() + ", ^tx=" + iris.GetString("tx"));

            // locks
            var other = new IRISConnection(cs.ConnectionString);
            other.Open();
            IRIS iris2 = IRIS.CreateIRIS(other);
            // The arguments are mode, timeout, global and subscripts: an empty mode asks for an
            // exclusive lock, waiting up to 1.
            iris.Lock("", 1, "account", 7);
            // With a timeout of 0 the second connection gives up at once while ^account(7) is
            // held; the failure comes as an IRISException.
            try { iris2.Lock("", 0, "account", 7); Console.WriteLine("second connection got the lock"); }
            catch (IRISException e) { Console.WriteLine("second connection, exclusive lock held: " + e.Message); }
            // A different subscript, ^account(8), does not clash with the lock on ^account(7).
            iris2.Lock("", 0, "account", 8);
            Console.WriteLine("second connection locked ^account(8)");
            iris.Unlock("", "account", 7);
            Console.WriteLine("after Unlock: second connection locks ^account(7): " + iris2.Lock("", 0, "account", 7));
            iris2.ReleaseAllLocks();
            // Mode "S" asks for a shared lock, which both connections can hold at once.
            iris.Lock("S", 0, "shared");
            Console.WriteLine("shared lock by both: " + iris2.Lock("S", 0, "shared"));
            iris.ReleaseAllLocks();
            iris2.ReleaseAllLocks();

            // a pooled connection closed inside a transaction and holding a lock is reset
            string job = conn.IRISJobID;
            iris.TStart();
            iris.Set("uncommitted", "pooled");
            iris.Lock("", 0, "pooled");
            // Closed with an open transaction, an uncommitted set and a held lock, none of them
            // ended first.
            conn.Close();
            conn = new IRISConnection(cs.ConnectionString);
            conn.Open();
            iris = IRIS.CreateIRIS(conn);
            // The IRISJobID comparison tells whether the pool handed back the same server job; the
            // tlevel, the IsDefined and the second connection's Lock show what was left of the
            // transaction and the lock.
            Console.WriteLine("reopened from the pool (" + (conn.IRISJobID == job ? "same job" : "another job") + "): tlevel " + iris.GetTLevel()
                + ", ^pooled defined " + iris.IsDefined("pooled") + ", second connection locks ^pooled: " + iris2.Lock("", 0, "pooled"));
            iris2.ReleaseAllLocks();
            other.Close();
            conn.Close();
            return 0;
        }
    }
}
