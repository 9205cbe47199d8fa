/*
 * Checks the ADO.NET provider against the server shared through StandInServerFixture in the xUnit
 * "server" collection. Most tests work in the SQLTESTS namespace and recreate their tables with
 * Create, so reruns start from empty tables. The connection and pool tests use their own
 * namespaces (SQLCONNECT, SQLPOOL1 to SQLPOOL3), so each gets its own connection string. Exec
 * binds values positionally to ? markers. FreePort supplies a port with no listener for the
 * failure case.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InterSystems.Data.IRISClient;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>Connect and SQL through the ADO.NET provider against the stand-in server.</summary>
    [Collection("server")]
    public class SqlTests
    {
        private const string Ns = "SQLTESTS";
        /// <summary>
        /// The shared server fixture, which supplies the port, connection strings and opened
        /// connections.
        /// </summary>
        private readonly StandInServerFixture f;

        public SqlTests(StandInServerFixture f) { this.f = f; }

        /// <summary>
        /// Parameters are added unnamed and in order, so the first value binds to the first ?. The
        /// return value is the row count that ExecuteNonQuery reports.
        /// </summary>
        private static int Exec(IRISConnection c, string sql, params object[] values)
        {
            var cmd = new IRISCommand(sql, c);
            foreach (object v in values) cmd.Parameters.Add(new IRISParameter(null, v));
            return cmd.ExecuteNonQuery();
        }

        private static void Create(IRISConnection c, string table, string columns)
        {
            // DROP fails when the table does not exist yet; that IRISException is ignored so
            // CREATE always starts from no table.
            try { Exec(c, "DROP TABLE " + table); } catch (IRISException) { }
            Exec(c, "CREATE TABLE " + table + " (" + columns + ")");
        }

        /// <summary>
        /// The listener is stopped before returning, so the port has no listener when the
        /// connection at 434 tries it.
        /// </summary>
        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ConnectOpensClosesPoolsAndFailsWhereNothingListens()
        {
            // The fixture's string, as rendered by the builder, is reused below and extended with
            // extra keys.
            string cs = new IRISConnectionStringBuilder(f.ConnectionString("SQLCONNECT")).ConnectionString;
            var conn = new IRISConnection(cs);
            conn.Open();
            Assert.Equal(ConnectionState.Open, conn.State);
            string job = conn.IRISJobID;
            conn.Close();
            Assert.Equal(ConnectionState.Closed, conn.State);
            // Closing returns the connection to the pool: one idle entry.
            Assert.Equal(1, IRISPoolManager.IdleCount(conn));
            var again = new IRISConnection(cs);
            again.Open();
            // The same job id after reopening shows the pooled session was reused, which also
            // leaves zero idle.
            Assert.Equal(job, again.IRISJobID);
            Assert.Equal(0, IRISPoolManager.IdleCount(again));
            again.Close();
            // reopened from the pool, a connection keeps the isolation level its string names
            var committed = new IRISConnection(cs + ";Transaction Isolation Level=ReadCommitted");
            committed.Open();
            committed.Close();
            committed.Open();
            Assert.Equal(IsolationLevel.ReadCommitted, committed.IsolationLevel);
            committed.Close();

            // The same connection string through the generic DbProviderFactory. The asserted types
            // show the factory hands out this provider's connection and parameter.
            DbProviderFactory factory = IRISFactory.Instance;
            using (DbConnection c = factory.CreateConnection())
            {
                c.ConnectionString = cs;
                c.Open();
                DbCommand cmd = factory.CreateCommand();
                cmd.Connection = c;
                cmd.CommandText = "SELECT ? * 2";
                DbParameter p = factory.CreateParameter();
                p.Value = 21;
                cmd.Parameters.Add(p);
                Assert.IsAssignableFrom<IRISADOConnection>(c);
                Assert.IsType<IRISParameter>(p);
                // 21 bound to ? times 2 gives 42. Convert is used because the scalar's .NET type
                // is not pinned.
                Assert.Equal(42, Convert.ToInt32(cmd.ExecuteScalar()));
            }

            // a log file named without a directory goes to the current one
            var logged = new IRISConnection(cs + ";LogFile=SqlTests.log");
            logged.Open();
            logged.Close();
            Assert.True(System.IO.File.Exists("SqlTests.log"));

            // ConnectionTimeout 2 keeps the failed connect short. The failure is reported as an
            // IRISException with "Communication link failure".
            var nobody = new IRISConnectionStringBuilder(cs) { Port = FreePort(), ConnectionTimeout = 2 };
            var e = Assert.Throws<IRISException>(() => new IRISConnection(nobody.ConnectionString).Open());
            Assert.Contains("Communication link failure", e.Message);
        }

        [Fact]
        public void SqlRunsNonQueryReaderScalarAndReportsTheServersError()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                Create(c, "Person", "ID INT PRIMARY KEY, Name VARCHAR(50), Salary NUMERIC(10,2), Born DATE, Note VARCHAR(100)");
                var ins = new IRISCommand("INSERT INTO Person (ID, Name, Salary, Born, Note) VALUES (?, ?, ?, ?, ?)", c);
                // Typed parameters are created once. Each row at 451 overwrites only their values
                // and runs the same command again.
                foreach (var p in new[] { new IRISParameter("ID", IRISDbType.Int), new IRISParameter("Name", IRISDbType.NVarChar), new IRISParameter("Salary", IRISDbType.Numeric), new IRISParameter("Born", IRISDbType.Date), new IRISParameter("Note", IRISDbType.NVarChar) })
                    ins.Parameters.Add(p);
                // The second row's Note is DBNull.Value, which must read back as DB null at 471.
                object[][] rows = { new object[] { 1, "Ada", 1234.56m, new DateTime(1815, 12, 10), "first" }, new object[] { 2, "Alan", 999.5m, new DateTime(1912, 6, 23), DBNull.Value } };
                foreach (object[] row in rows)
                {
                    for (int i = 0; i < row.Length; i++) ins.Parameters[i].Value = row[i];
                    Assert.Equal(1, ins.ExecuteNonQuery());
                }
                // the second run goes through the cached prepare
                for (int i = 0; i < 2; i++)
                    Assert.Equal(2, new IRISCommand("UPDATE Person SET Salary = Salary", c).ExecuteNonQuery());

                using (IRISDataReader r = new IRISCommand("SELECT ID, Name, Salary, Born, Note FROM Person ORDER BY ID", c).ExecuteReader())
                {
                    // The schema table's DataType column gives the .NET type for each selected
                    // column.
                    DataTable schema = r.GetSchemaTable();
                    Assert.Equal(new[] { typeof(int), typeof(string), typeof(decimal), typeof(DateTime), typeof(string) },
                        new[] { 0, 1, 2, 3, 4 }.Select(i => (Type)schema.Rows[i]["DataType"]));
                    Assert.True(r.Read());
                    Assert.Equal(1, r.GetInt32(0));
                    Assert.Equal("Ada", r.GetString(1));
                    Assert.Equal(1234.56m, r.GetDecimal(2));
                    Assert.Equal(new DateTime(1815, 12, 10), r.GetDateTime(3));
                    Assert.False(r.IsDBNull(4));
                    Assert.True(r.Read());
                    Assert.Equal(999.5m, r.GetDecimal(2));
                    Assert.True(r.IsDBNull(4));
                    Assert.False(r.Read());
                }

                var count = new IRISCommand("SELECT COUNT(*) FROM Person WHERE Salary > ?", c);
                count.Parameters.Add(new IRISParameter("min", 1000));
                // Only Ada's 1234.56 is above 1000, since Alan has 999.5, so the count is 1.
                Assert.Equal(1, Convert.ToInt32(count.ExecuteScalar()));

                // The misspelled keyword makes the server reject the statement, and its message
                // comes back in the IRISException.
                var e = Assert.Throws<IRISException>(() => new IRISCommand("SELEC Name FROM Person", c).ExecuteReader());
                Assert.Contains("syntax error", e.Message);
            }
        }

        [Fact]
        public void RollbackUndoesWhatTheTransactionDidAndCommitKeepsIt()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                Create(c, "Account", "ID INT PRIMARY KEY, Balance INT");
                Exec(c, "INSERT INTO Account (ID, Balance) VALUES (1, 100)");
                // The first transaction commits a balance of 70. The second inserts a row and
                // zeroes the balance, then rolls back.
                IRISTransaction tx = c.BeginTransaction();
                new IRISCommand("UPDATE Account SET Balance = 70 WHERE ID = 1", c, tx).ExecuteNonQuery();
                tx.Commit();

                tx = c.BeginTransaction();
                new IRISCommand("INSERT INTO Account (ID, Balance) VALUES (2, 50)", c, tx).ExecuteNonQuery();
                new IRISCommand("UPDATE Account SET Balance = 0 WHERE ID = 1", c, tx).ExecuteNonQuery();
                // Inside its own transaction the command sees the uncommitted insert, so the count
                // is 2.
                Assert.Equal(2, Convert.ToInt32(new IRISCommand("SELECT COUNT(*) FROM Account", c, tx).ExecuteScalar()));
                Assert.True(c.IsTransactionActive);
                tx.Rollback();

                Assert.False(c.IsTransactionActive);
                // After rollback, only the committed state remains: one row with balance 70.
                Assert.Equal(1, Convert.ToInt32(new IRISCommand("SELECT COUNT(*) FROM Account", c).ExecuteScalar()));
                Assert.Equal(70, Convert.ToInt32(new IRISCommand("SELECT Balance FROM Account WHERE ID = 1", c).ExecuteScalar()));
            }
        }

        [Fact]
        public void AdapterFillsADataSetAndUpdatesThroughTheCommandBuilder()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                Create(c, "Item", "ID INT PRIMARY KEY, Name VARCHAR(40), Qty INT");
                Exec(c, "INSERT INTO Item (ID, Name, Qty) VALUES (1, 'bolt', 10)");
                Exec(c, "INSERT INTO Item (ID, Name, Qty) VALUES (2, 'nut', 20)");
                var da = new IRISDataAdapter("SELECT ID, Name, Qty FROM Item", c);
                // Constructing the command builder with the adapter attaches it, so Update can
                // generate INSERT, UPDATE and DELETE from the SELECT. The instance itself is not
                // needed afterwards.
                new IRISCommandBuilder(da);
                var ds = new DataSet();
                Assert.Equal(2, da.Fill(ds, "Item"));
                DataTable t = ds.Tables["Item"];
                t.Rows[0]["Qty"] = 11;
                t.Rows[1].Delete();
                t.Rows.Add(3, "washer", 30);
                // One modified, one deleted and one added row makes 3 rows updated.
                Assert.Equal(3, da.Update(ds, "Item"));

                var again = new DataTable();
                new IRISDataAdapter("SELECT ID, Name, Qty FROM Item ORDER BY ID", c).Fill(again);
                Assert.Equal(new[] { "1/bolt/11", "3/washer/30" }, again.Rows.Cast<DataRow>().Select(r => string.Join("/", r.ItemArray)));
            }
        }

        [Fact]
        public void GetSchemaListsTablesAndColumnsInBothMetadataFormats()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                Create(c, "Shelf", "ID INT PRIMARY KEY, Label VARCHAR(20) NOT NULL, Width NUMERIC(6,1)");
                Assert.Contains("Shelf", c.GetSchema("Tables").Rows.Cast<DataRow>().Select(r => (string)r["TABLE_NAME"]));
                // The third restriction is the table name. NULLABLE is 0 for the primary key and
                // for the NOT NULL column, and 1 for Width.
                DataTable cols = c.GetSchema("Columns", new string[] { null, null, "Shelf" });
                Assert.Equal(new[] { "ID INTEGER 0", "Label VARCHAR 0", "Width NUMERIC 1" },
                    cols.Rows.Cast<DataRow>().Select(r => r["COLUMN_NAME"] + " " + r["TYPE_NAME"] + " " + r["NULLABLE"]));
                // An unknown collection name throws NotSupportedException.
                Assert.Throws<NotSupportedException>(() => c.GetSchema("Gadgets"));
            }
            // With MetaDataFormat=mssql the columns collection reports IS_NULLABLE as YES or NO.
            // Without a restriction it lists every table, so the rows are filtered with
            // DataTable.Select.
            using (var c = new IRISConnection(f.ConnectionString(Ns) + ";MetaDataFormat=mssql"))
            {
                c.Open();
                DataTable cols = c.GetSchema("Columns");
                Assert.Equal(new[] { "ID NO", "Label NO", "Width YES" },
                    cols.Select("TABLE_NAME = 'Shelf'").Select(r => r["COLUMN_NAME"] + " " + r["IS_NULLABLE"]));
            }
        }

        [Fact]
        public void LongTextAndBinaryGoThroughStreamsAndReadBackInPieces()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                Create(c, "Document", "ID INT PRIMARY KEY, Body LONGVARCHAR, Data LONGVARBINARY");
                var text = new StringBuilder();
                // Text is appended until it reaches at least 50,000 characters, including
                // non-ASCII characters, so it goes through LONGVARCHAR.
                for (int i = 0; text.Length < 50000; i++) text.Append("line " + i + " \u00e9\u4e2d;");
                string body = text.ToString();
                byte[] data = new byte[40000];
                // A fixed seed of 5 makes the binary data the same on every run.
                new Random(5).NextBytes(data);
                var ins = new IRISCommand("INSERT INTO Document (ID, Body, Data) VALUES (1, ?, ?)", c);
                ins.Parameters.Add(new IRISParameter("Body", IRISDbType.LongVarChar) { Value = body });
                ins.Parameters.Add(new IRISParameter("Data", IRISDbType.LongVarBinary) { Value = data });
                ins.ExecuteNonQuery();

                using (IRISDataReader r = new IRISCommand("SELECT Body, Data FROM Document", c).ExecuteReader())
                {
                    Assert.True(r.Read());
                    // GetChars with a null buffer returns the field's total length instead of
                    // copying.
                    Assert.Equal(body.Length, r.GetChars(0, 0, null, 0, 0));
                    var back = new StringBuilder();
                    // Reads 4096 characters at a time, from the offset given by what is already in
                    // back, until a read returns 0.
                    char[] cbuf = new char[4096];
                    long got;
                    while ((got = r.GetChars(0, back.Length, cbuf, 0, cbuf.Length)) > 0) back.Append(cbuf, 0, (int)got);
                    Assert.Equal(body, back.ToString());
                    // GetBytes with a null buffer gives the total length to size the array. The
                    // loop then reads in chunks of at most 4096 bytes: 40,000 bytes is 9 full
                    // chunks and a last one of 3,136.
                    byte[] bytes = new byte[r.GetBytes(1, 0, null, 0, 0)];
                    for (long at = 0; at < bytes.Length;) at += r.GetBytes(1, at, bytes, (int)at, (int)Math.Min(4096, bytes.Length - at));
                    Assert.Equal(data, bytes);
                }
            }
        }

        [Fact]
        public void ParameterValuesAreConvertedToTheParametersType()
        {
            using (IRISConnection c = f.Open(Ns))
            {
                Create(c, "Conv", "ID INT PRIMARY KEY, I INT, S VARCHAR(20), D NUMERIC(10,2), Dt DATE, B BIT, E VARCHAR(10)");
                var ins = new IRISCommand("INSERT INTO Conv (ID, I, S, D, Dt, B, E) VALUES (1, ?, ?, ?, ?, ?, ?)", c);
                // Each value is given as a string and must be converted to its parameter's type.
                // "42" becomes 42, "hello" with size 3 is cut to "hel", "12.5" becomes 12.5, the
                // date text becomes a date and "0" becomes false.
                ins.Parameters.Add(new IRISParameter("I", IRISDbType.Int) { Value = "42" });
                ins.Parameters.Add(new IRISParameter("S", IRISDbType.NVarChar, 3) { Value = "hello" });
                ins.Parameters.Add(new IRISParameter("D", IRISDbType.Numeric) { Value = "12.5" });
                ins.Parameters.Add(new IRISParameter("Dt", IRISDbType.Date) { Value = "2024-02-29" });
                ins.Parameters.Add(new IRISParameter("B", IRISDbType.Bit) { Value = "0" });
                // An empty string stays an empty string and is not turned into NULL, as 607 and
                // 608 check.
                ins.Parameters.Add(new IRISParameter("E", IRISDbType.NVarChar) { Value = "" });
                ins.ExecuteNonQuery();
                using (IRISDataReader r = new IRISCommand("SELECT I, S, D, Dt, B, E FROM Conv", c).ExecuteReader())
                {
                    Assert.True(r.Read());
                    Assert.Equal(42, r.GetInt32(0));
                    Assert.Equal("hel", r.GetString(1));
                    Assert.Equal(12.5m, r.GetDecimal(2));
                    Assert.Equal(new DateTime(2024, 2, 29), r.GetDateTime(3));
                    Assert.False(r.GetBoolean(4));
                    Assert.False(r.IsDBNull(5));
                    Assert.Equal("", r.GetString(5));
                }
                var bad = new IRISCommand("INSERT INTO Conv (ID, I) VALUES (2, ?)", c);
                bad.Parameters.Add(new IRISParameter("I", IRISDbType.Int) { Value = "abc" });
                // A value that cannot be converted to Int surfaces as a FormatException, not as an
                // IRISException.
                Assert.Throws<FormatException>(() => bad.ExecuteNonQuery());
            }
        }

        /// <summary>
        /// Each case appends one fragment to an otherwise valid string and expects the constructor
        /// itself to throw. The last case has no User key at all.
        /// </summary>
        [Theory]
        [InlineData("User=_SYSTEM;MinPoolSize=5;MaxPoolSize=2", typeof(IRISException))]
        [InlineData("User=_SYSTEM;FeatureOption=4", typeof(ArgumentOutOfRangeException))]
        [InlineData("User=_SYSTEM;Enlist=true", typeof(ArgumentException))]
        [InlineData("User=_SYSTEM;Connection Timeout=soon", typeof(FormatException))]
        [InlineData("", typeof(IRISException))]
        public void ConnectionStringErrorsAreReportedBeforeConnecting(string rest, Type expected)
        {
            string cs = "Server=127.0.0.1;Port=" + f.Port + ";Namespace=" + Ns + ";Password=SYS;" + rest;
            // Record.Exception returns null when nothing is thrown, so IsType then fails as well.
            Assert.IsType(expected, Record.Exception(() => new IRISConnection(cs)));
        }

        [Fact]
        public void APoolAtItsMaximumWaitsThenFailsOrOpensOutsideThePool()
        {
            // With MaxPoolSize=1 and a 300 ms PoolWaitTimeout, a second Open waits and then fails
            // with "Max pool size reached".
            string waiting = f.ConnectionString("SQLPOOL1") + ";MaxPoolSize=1;PoolWaitTimeout=300";
            var first = new IRISConnection(waiting);
            first.Open();
            var e = Assert.Throws<IRISException>(() => new IRISConnection(waiting).Open());
            Assert.Contains("Max pool size reached", e.Message);
            first.Close();

            // Without a wait timeout, a second Open on a full pool still succeeds on a separate
            // session, as the job ids show. Only one connection counts as in use.
            string noWait = f.ConnectionString("SQLPOOL2") + ";MaxPoolSize=1";
            var a = new IRISConnection(noWait);
            a.Open();
            var b = new IRISConnection(noWait);
            b.Open();
            Assert.NotEqual(a.IRISJobID, b.IRISJobID);
            Assert.Equal(1, IRISPoolManager.InUseCount(b));
            b.Close();
            a.Close();
            // After both are closed there is one idle entry: the connection opened outside the
            // pool was not added to it.
            Assert.Equal(1, IRISPoolManager.IdleCount(a));

            // a connection waiting for the full pool gets the one closed while another waits to create one
            string slowWait = f.ConnectionString("SQLPOOL3") + ";MaxPoolSize=1;PoolWaitTimeout=4000";
            // held takes the only slot. waiter starts first and creator 500 ms later, and both
            // threads are left waiting before held closes. Record.Exception keeps a failing Open
            // from escaping its thread.
            var held = new IRISConnection(slowWait);
            held.Open();
            var waiter = new IRISConnection(slowWait);
            var creator = new IRISConnection(slowWait);
            var waitForOne = new System.Threading.Thread(() => Record.Exception(() => waiter.Open()));
            var createOne = new System.Threading.Thread(() => Record.Exception(() => creator.Open()));
            waitForOne.Start();
            System.Threading.Thread.Sleep(500);
            createOne.Start();
            System.Threading.Thread.Sleep(500);
            var closing = System.Diagnostics.Stopwatch.StartNew();
            held.Close();
            // Close must return within 2,000 ms even though two other threads are waiting on the
            // same pool.
            Assert.True(closing.ElapsedMilliseconds < 2000, closing.ElapsedMilliseconds + " ms");
            waitForOne.Join();
            createOne.Join();
            // The waiter, which started waiting first, ends up holding the connection that held
            // released. The creator's outcome is not checked.
            Assert.Equal(ConnectionState.Open, waiter.State);
            waiter.Close();
        }
    }
}
