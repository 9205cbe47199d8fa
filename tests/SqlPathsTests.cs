/*
 * Tests SQL client behaviour against the server that StandInServerFixture starts, shared through
 * the "server" collection. Each test opens its own connections in the SQLPATHS namespace and,
 * where it needs data, rebuilds table T with Numbers. Numbers doubles T each round, so the
 * expected IDs and counts follow from the number of rounds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ADO;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>
    /// The client's paths that depend on how the server answers: a refused login, a result read
    /// through several fetches, a procedure's several result sets, the type catalogue, and the
    /// reset of a pooled connection.
    /// </summary>
    [Collection("server")]
    public class SqlPathsTests
    {
        private const string Ns = "SQLPATHS";
        private readonly StandInServerFixture f;

        public SqlPathsTests(StandInServerFixture f) { this.f = f; }

        private static void Exec(IRISConnection c, string sql)
        {
            new IRISCommand(sql, c).ExecuteNonQuery();
        }

        /// <summary>A table T with the IDs 1 to 2^doublings.</summary>
        private static void Numbers(IRISConnection c, int doublings)
        {
            // DROP throws IRISException when T does not exist yet; swallowing it lets the first
            // run proceed.
            try { Exec(c, "DROP TABLE T"); } catch (IRISException) { }
            Exec(c, "CREATE TABLE T (ID INT PRIMARY KEY)");
            Exec(c, "INSERT INTO T (ID) VALUES (1)");
            // Each round adds the current maximum to every row: {1} becomes {1,2}, then {1,2,3,4};
            // the expectations rely on MAX being read before the round's inserts.
            for (int i = 0; i < doublings; i++) Exec(c, "INSERT INTO T (ID) SELECT ID + (SELECT MAX(ID) FROM T) FROM T");
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            var b = new IRISConnectionStringBuilder(f.ConnectionString(Ns)) { Password = "wrong" };
            var e = Assert.Throws<IRISException>(() => new IRISConnection(b.ConnectionString).Open());
            Assert.Contains("Invalid Username/Password", e.Message);
        }

        [Fact]
        public void AReaderReadsAResultLargerThanOneFetch()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                // Eleven rounds give 2048 rows, which the test relies on to span more than one
                // fetch.
                Numbers(c, 11);
                var ids = new List<int>();
                using (IRISDataReader r = new IRISCommand("SELECT ID FROM T ORDER BY ID", c).ExecuteReader())
                    while (r.Read()) ids.Add(r.GetInt32(0));
                // Comparing with the full range checks order and that no row is lost or repeated
                // across fetches.
                Assert.Equal(Enumerable.Range(1, 2048), ids);
            }
        }

        [Fact]
        public void AProcedureWithTwoSelectsGivesTwoResultSets()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                // Ten rounds give 1024 rows; with low = 100 the first SELECT returns 101 to 1024,
                // which is 924 rows, and the second returns the count 1024.
                Numbers(c, 10);
                try { Exec(c, "DROP PROCEDURE Above"); } catch (IRISException) { }
                Exec(c, "CREATE PROCEDURE Above(IN low INT) LANGUAGE SQL BEGIN SELECT ID FROM T WHERE ID > :low ORDER BY ID; SELECT COUNT(*) AS N FROM T; END");
                var call = new IRISCommand("CALL Above(?)", c);
                call.Parameters.Add(new IRISParameter("low", 100));
                using (IRISDataReader r = call.ExecuteReader())
                {
                    Assert.Equal("ID", r.GetSchemaTable().Rows[0]["ColumnName"]);
                    var ids = new List<int>();
                    while (r.Read()) ids.Add(r.GetInt32(0));
                    Assert.Equal(Enumerable.Range(101, 924), ids);
                    // After NextResult, GetName and the schema table must describe the second
                    // set's column N, not ID.
                    Assert.True(r.NextResult());
                    Assert.Equal("N", r.GetName(0));
                    Assert.Equal("N", r.GetSchemaTable().Rows[0]["ColumnName"]);
                    Assert.True(r.Read());
                    Assert.Equal(1024, r.GetInt32(0));
                    Assert.False(r.Read());
                    Assert.False(r.NextResult());
                }
            }
        }

        [Fact]
        public void GetSchemaDataTypesListsTheServersTypes()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                DataTable types = c.GetSchema("DataTypes");
                // Single throws unless exactly one row matches.
                DataRow integer = types.Select("TypeName = 'INTEGER'").Single();
                Assert.Equal("System.Int32", integer["DataType"]);
                Assert.False((bool)integer["IsLong"]);
                Assert.True((bool)types.Select("TypeName = 'LONGVARCHAR'").Single()["IsLong"]);
                // With the restriction "%CHAR" exactly these two type names come back, in this
                // order.
                Assert.Equal(new[] { "LONGVARCHAR", "VARCHAR" }, c.GetSchema("DataTypes", new[] { "%CHAR" }).Rows.Cast<DataRow>().Select(r => (string)r["TypeName"]));
            }
        }

        [Fact]
        public void APooledConnectionClosedInATransactionHoldingALockComesBackReset()
        {
            // This second connection stays open so it can try the lock after the first connection
            // is closed.
            using (IRISConnection other = f.Open(Ns))
            {
                // Not in a using block: Close is called while the transaction and lock are still
                // open.
                IRISConnection c = f.Open(Ns);
                IRIS iris = IRIS.CreateIRIS(c);
                // Killing "pooled" first keeps a value left by an earlier run from affecting the
                // IsDefined check.
                iris.Kill("pooled");
                iris.TStart();
                iris.Set("uncommitted", "pooled");
                iris.Lock("", 0, "pooled");
                c.Close();
                using (IRISConnection again = f.Open(Ns))
                {
                    IRIS irisAgain = IRIS.CreateIRIS(again);
                    Assert.Equal(0, irisAgain.GetTLevel());
                    // The uncommitted Set must not survive, so the transaction was rolled back,
                    // not committed.
                    Assert.Equal(0, irisAgain.IsDefined("pooled"));
                }
                // A zero timeout means the lock is granted only if closing the first connection
                // released it.
                Assert.True(IRIS.CreateIRIS(other).Lock("", 0, "pooled"));
            }
        }
    }
}
