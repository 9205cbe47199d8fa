/*
 * Exercises the native API over connections from StandInServerFixture: typed global values,
 * subscript order and iteration, IsDefined results, IRISList values, class-method and object
 * calls, transactions and locks. Tests that use the server open a connection with f.Open() in a
 * using block and wrap it with IRIS.CreateIRIS; most of them kill their global first, so nothing
 * left by earlier runs on the shared server affects counts or order. Walk turns an iterator into a
 * list of subscripts for comparison.
 */
using System;
using System.Collections.Generic;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using InterSystems.Data.IRISClient.List;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>The native API (ADO/IRIS.cs) against the stand-in server.</summary>
    [Collection("server")]
    public class NativeTests
    {
        /// <summary>
        /// Server class whose class methods and instance members are called in several tests.
        /// </summary>
        private const string Calc = "StandIn.Calculator";
        private readonly StandInServerFixture f;

        public NativeTests(StandInServerFixture f) { this.f = f; }

        private static List<object> Walk(IRISIterator it)
        {
            // The list keeps the iterator's order, forward or reverse, and each entry is the
            // CurrentSubscript after one MoveNext.
            var subs = new List<object>();
            while (it.MoveNext()) subs.Add(it.CurrentSubscript);
            return subs;
        }

        [Fact]
        public void GlobalsSetGetKillIncrementIterate()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                // The whole global is cleared so the node count and the reverse order below see
                // only this test's nodes.
                iris.Kill("nt");
                var when = new DateTime(2024, 1, 2, 3, 4, 5);
                var list = new IRISList();
                list.Add("x");
                // One value type per subscript a to i: string, int, long (1L << 40, above the int
                // range), double, decimal, bool, DateTime, bytes and, next, an IRISList.
                iris.Set("s", "nt", "a"); iris.Set(7, "nt", "b"); iris.Set(1L << 40, "nt", "c"); iris.Set(0.25, "nt", "d");
                iris.Set(1.5m, "nt", "e"); iris.Set(true, "nt", "f"); iris.Set(when, "nt", "g"); iris.Set(new byte[] { 0, 9 }, "nt", "h");
                iris.Set(list, "nt", "i");
                Assert.Equal("s", iris.GetString("nt", "a"));
                Assert.Equal(7, iris.GetInt32("nt", "b"));
                Assert.Equal(1L << 40, iris.GetInt64("nt", "c"));
                Assert.Equal(0.25, iris.GetDouble("nt", "d"));
                Assert.Equal(1.5m, iris.GetDecimal("nt", "e"));
                Assert.True(iris.GetBool("nt", "f"));
                Assert.Equal(when, iris.GetDateTime("nt", "g"));
                Assert.Equal(new byte[] { 0, 9 }, iris.GetBytes("nt", "h"));
                // == on IRISList compares contents, so a list read back equal to the one stored
                // passes.
                Assert.True(list == iris.GetIRISList("nt", "i"));
                // An undefined node reads as null instead of throwing.
                Assert.Null(iris.GetString("nt", "none"));
                // Increment on an undefined node starts from 0, so 3 gives 3; a null increment
                // then adds 1, giving 4.
                Assert.Equal(3, iris.Increment(3, "nt", "n"));
                Assert.Equal(4, iris.Increment(null, "nt", "n"));
                iris.Kill("nt", "n");
                // 0 means the node has neither a value nor children.
                Assert.Equal(0, iris.IsDefined("nt", "n"));
                // Reverse iteration over a to i starts at the highest subscript.
                Assert.Equal(new object[] { "i", "h", "g" }, Walk(iris.GetIRISReverseIterator("nt")).GetRange(0, 3));
                Assert.Equal("b", iris.NextSubscript(false, "nt", "a"));
                // GetNodes gives one reader per node in subscript order, nine here; the reader of
                // the second node holds only 7, so isEnd is true after one read.
                List<IRISListReader> nodes = iris.GetNodes("nt");
                Assert.Equal(9, nodes.Count);
                Assert.Equal("s", nodes[0].GetString());
                Assert.Equal(7, nodes[1].GetInt());
                Assert.True(nodes[1].isEnd());
                // For a missing node it returns null, not an empty list.
                Assert.Null(iris.GetNodes("nt", "none"));
            }
        }

        [Fact]
        public void GetNodesReadsNodesBeyondItsReadBuffer()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                iris.Kill("ntMany");
                // 150 short nodes and one 3000-character node; every node must come back, and the
                // last one whole.
                for (int i = 0; i < 150; i++) iris.Set("node value " + i, "ntMany", i);
                iris.Set(new string('x', 3000), "ntMany", 150);
                List<IRISListReader> nodes = iris.GetNodes("ntMany");
                Assert.Equal(151, nodes.Count);
                Assert.Equal("node value 149", nodes[149].GetString());
                Assert.Equal(3000, nodes[150].GetString().Length);
            }
        }

        [Fact]
        public void IRISListAddGetCountEqualityNested()
        {
            var inner = new IRISList();
            inner.Add(2.5);
            var l = new IRISList();
            l.Add("a"); l.Add(42); l.Add(inner);
            // Count is a method, and the getters index from 1.
            Assert.Equal(3, l.Count());
            Assert.Equal("a", l.GetString(1));
            Assert.Equal(42, l.GetInt32(2));
            Assert.Equal(2.5, l.GetIRISList(3).Get(1));
            // Concatenating null gives a list equal to l.
            Assert.True(l == IRISList.Concat(l, null));
            var other = new IRISList();
            other.Add("a"); other.Add(43); other.Add(inner);
            // Only the middle element differs, 42 against 43, so == is false.
            Assert.False(l == other);
        }

        [Fact]
        public void ClassMethodsFunctionsAndErrors()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                Assert.Equal(5, iris.ClassMethodLong(Calc, "Add", 2, 3));
                Assert.Equal(3.75, iris.ClassMethodDouble(Calc, "Add", 1.5, 2.25));
                // Decimal arguments and result keep 0.1 + 0.2 exactly 0.3.
                Assert.Equal(0.3m, iris.ClassMethodDecimal(Calc, "Add", 0.1m, 0.2m));
                // The number 1 is turned into text on the server, giving "ab1".
                Assert.Equal("ab1", iris.ClassMethodString(Calc, "Concat", "a", "b", 1));
                Assert.False(iris.ClassMethodBool(Calc, "Greater", 1, 2));
                // FunctionInt takes the function name before the class, the reverse of
                // ClassMethod's class-then-method order.
                Assert.Equal(9, iris.FunctionInt("Add", Calc, 4, 5));
                iris.ClassMethodVoid(Calc, "Store", "ntStored", "v1");
                Assert.Equal("v1", iris.GetString("ntStored"));
                iris.Procedure("Store", Calc, "ntStored", "v2");
                Assert.Equal("v2", iris.GetString("ntStored"));
                // Check with 1 returns normally; with "x" its error status is raised as an
                // IRISException carrying the status text.
                iris.ClassMethodStatusCode(Calc, "Check", 1);
                Assert.Contains("not a number", Assert.Throws<IRISException>(() => iris.ClassMethodStatusCode(Calc, "Check", "x")).Message);
                // A missing class, a missing method and a missing function each raise
                // IRISException with their own server message.
                Assert.Contains("CLASS DOES NOT EXIST", Assert.Throws<IRISException>(() => iris.ClassMethodLong("No.Class", "Add")).Message);
                Assert.Contains("METHOD DOES NOT EXIST", Assert.Throws<IRISException>(() => iris.ClassMethodVoid(Calc, "Nope")).Message);
                Assert.Contains("NOLINE", Assert.Throws<IRISException>(() => iris.FunctionString("Nope", Calc)).Message);
                // the connection stays usable after a server error
                Assert.Equal(1, iris.ClassMethodLong(Calc, "Add", 1));
            }
        }

        [Fact]
        public void IRISObjectInvokeGetSet()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                // The object starts from 10; Add(3) returns 13 and leaves Total at 13.
                var o = (IRISObject)iris.ClassMethodObject(Calc, "%New", 10, "n");
                Assert.Equal(13, o.InvokeLong("Add", 3));
                Assert.Equal(13, o.GetLong("Total"));
                o.Set("Name", "calc");
                o.InvokeVoid("Reset");
                // Reset sets Total to 0 but keeps Name, so Describe gives "calc: 0".
                Assert.Equal("calc: 0", o.InvokeString("Describe"));
                Assert.Throws<IRISException>(() => o.Set("Nope", 1));
                var second = (IRISObject)iris.ClassMethodObject(Calc, "%New");
                // A second %New gives a separate object with its own OREF and a Total of 0.
                Assert.NotEqual(o.GetOREF(), second.GetOREF());
                Assert.Equal(0, second.GetLong("Total"));
            }
        }

        [Fact]
        public void TransactionsAndLocks()
        {
            using (IRISConnection c = f.Open())
            using (IRISConnection c2 = f.Open())
            {
                // Two connections, so locks held by one can be checked from the other.
                IRIS iris = IRIS.CreateIRIS(c), iris2 = IRIS.CreateIRIS(c2);
                iris.Kill("ntTx");
                iris.TStart();
                iris.Set("a", "ntTx", 1);
                // TStart raises the level to 1; TCommit and TRollback each bring it back to 0.
                Assert.Equal(1, iris.GetTLevel());
                iris.TCommit();
                iris.TStart();
                iris.Set("b", "ntTx", 1);
                iris.TRollback();
                Assert.Equal(0, iris.GetTLevel());
                Assert.Equal("a", iris.GetString("ntTx", 1));
                // Committing with no open transaction raises an error.
                Assert.Throws<IRISException>(() => iris.TCommit());

                // Lock type "" with timeout 0: an exclusive lock on node 1 that fails at once if
                // it is taken.
                iris.Lock("", 0, "ntLock", 1);
                // The second connection can take neither node 1 nor the parent node ntLock, which
                // covers node 1, but it can take node 2.
                Assert.Throws<IRISException>(() => iris2.Lock("", 0, "ntLock", 1));
                Assert.Throws<IRISException>(() => iris2.Lock("", 0, "ntLock"));
                Assert.True(iris2.Lock("", 0, "ntLock", 2));
                iris.Unlock("", "ntLock", 1);
                Assert.True(iris2.Lock("", 0, "ntLock", 1));
                iris2.ReleaseAllLocks();
                // Shared "S" locks on the same node are compatible, while an exclusive lock under
                // a shared-locked parent is refused.
                iris.Lock("S", 0, "ntLock");
                Assert.True(iris2.Lock("S", 0, "ntLock"));
                Assert.Throws<IRISException>(() => iris2.Lock("", 0, "ntLock", 3));
                // Both connections release everything, so later tests can lock ntLock again.
                iris.ReleaseAllLocks();
                iris2.ReleaseAllLocks();
            }
        }

        [Fact]
        public void SubscriptsCollateNumbersFirstInNumericOrder()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                iris.Kill("ntOrd");
                foreach (object s in new object[] { "b", 10, "A", 2, -1.5, "10x", "01", 0.5m, "a" })
                    iris.Set(1, "ntOrd", s);
                // "10" lands on the numeric subscript 10 and replaces the 1 stored there; ".5"
                // lands on 0.5 in the same way, while "01" and "10x" stay strings.
                iris.Set(2, "ntOrd", "10");   // a canonical number string is the number 10
                iris.Set(3, "ntOrd", ".5");
                // Numbers come first in numeric order, then strings with upper case before lower;
                // decimal subscripts are turned into double for the comparison.
                Assert.Equal(new object[] { -1.5, 0.5, 2L, 10L, "01", "10x", "A", "a", "b" }, Walk(iris.GetIRISIterator("ntOrd")).ConvertAll(x => x is decimal ? (object)(double)(decimal)x : x));
                Assert.Equal(2, iris.GetInt32("ntOrd", 10));
                Assert.Equal(3, iris.GetInt32("ntOrd", 0.5));
                // true walks backward: before "10x" comes "01", and before "01" the number 10,
                // since numbers collate first.
                Assert.Equal("01", iris.NextSubscript(true, "ntOrd", "10x"));
                Assert.Equal(10L, iris.NextSubscript(true, "ntOrd", "01"));
                // Nothing follows "b", the last subscript, so the result is null.
                Assert.Null(iris.NextSubscript(false, "ntOrd", "b"));
            }
        }

        [Fact]
        public void IsDefinedTellsValueAndChildren()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                iris.Kill("ntDef");
                Assert.Equal(0, iris.IsDefined("ntDef"));
                iris.Set("x", "ntDef", 1, 2);
                // 10 means children but no value; 1 means a value only, and 11 means both.
                Assert.Equal(10, iris.IsDefined("ntDef", 1));
                Assert.Equal(1, iris.IsDefined("ntDef", 1, 2));
                // An empty string still counts as a defined value.
                iris.Set("", "ntDef", 1);
                Assert.Equal(11, iris.IsDefined("ntDef", 1));
                Assert.Equal("", iris.GetString("ntDef", 1));
                iris.Kill("ntDef", 1, 2);
                Assert.Equal(1, iris.IsDefined("ntDef", 1));
                iris.Kill("ntDef", 1);
                Assert.Equal(0, iris.IsDefined("ntDef"));   // nothing left: the global is gone
            }
        }

        [Fact]
        public void RollbackUndoesSetsAndKillsOfItsLevel()
        {
            using (IRISConnection c = f.Open())
            {
                IRIS iris = IRIS.CreateIRIS(c);
                iris.Kill("ntUndo");
                iris.Set("old", "ntUndo", 1);
                iris.Set("kid", "ntUndo", 1, 1);
                iris.TStart();
                iris.Set("new", "ntUndo", 1);
                iris.Increment(1, "ntUndo", 2);
                iris.TStart();
                iris.Kill("ntUndo");
                iris.Set("inner", "ntUndo", 3);
                // The outer level set node 1 to "new" and created node 2; the inner level killed
                // the whole global and set node 3. TRollbackOne undoes only the inner level, so
                // the killed nodes return and node 3 is gone.
                iris.TRollbackOne();
                Assert.Equal(1, iris.GetTLevel());
                Assert.Equal("new", iris.GetString("ntUndo", 1));
                Assert.Equal(0, iris.IsDefined("ntUndo", 3));
                // TRollback undoes the remaining level: node 1 and its child get back their values
                // from before the first TStart, and node 2, created inside it, is gone.
                iris.TRollback();
                Assert.Equal("old", iris.GetString("ntUndo", 1));
                Assert.Equal("kid", iris.GetString("ntUndo", 1, 1));
                Assert.Equal(0, iris.IsDefined("ntUndo", 2));
            }
        }
    }
}
