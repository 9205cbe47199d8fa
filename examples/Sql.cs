/*
 * Runs the IRIS ADO.NET provider against a live server, one entry point per topic: connections and
 * pooling, parameterised SQL and readers, transactions, a data adapter, schema queries and long
 * values. Each entry point takes the same connection string builder and opens its own connection.
 * Each one recreates the tables it uses through Drop, so a rerun starts from the same rows. Each
 * prints what it observes; Connect and Run return 1 when a step that must fail succeeds, and
 * otherwise every method returns 0 unless an exception escapes.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using System.Text;
using InterSystems.Data.IRISClient;

namespace Example
{
    /// <summary>Connect and SQL through the ADO.NET provider: connect, sql, tx, adapter, schema, stream.</summary>
    internal static class Sql
    {
        /// <summary>
        /// Opens, closes and reopens a connection to show pooling, runs one query through the
        /// generic factory, then expects two opens to fail: an unused port and a wrong password.
        /// Returns 1 if either of those opens succeeds.
        /// </summary>
        internal static int Connect(IRISConnectionStringBuilder cs)
        {
            // The keyword count is the number of ';'-separated pieces, so a trailing ';' adds an
            // empty piece to the count.
            Console.WriteLine("builder: Server=" + cs.Server + " Port=" + cs.Port + " Namespace=" + cs.Namespace + " User=" + cs.User
                + " -> a string of " + cs.ConnectionString.Split(';').Length + " keywords");
            var conn = new IRISConnection(cs.ConnectionString);
            conn.Open();
            // The server job id is kept so that the reopen below can tell a pooled connection from
            // a new server process.
            string job = conn.IRISJobID;
            Console.WriteLine("open: " + conn.State + ", job " + job + ", " + conn.ServerVersion);
            conn.Close();
            Console.WriteLine("closed: " + conn.State + "; pool idle " + IRISPoolManager.IdleCount(conn) + ", in use " + IRISPoolManager.InUseCount(conn));
            var again = new IRISConnection(cs.ConnectionString);
            again.Open();
            // An equal job id after Close and a fresh Open means the pool handed back the same
            // server-side connection.
            Console.WriteLine("open again: job " + again.IRISJobID + (again.IRISJobID == job ? " (handed out by the pool)" : " (a new one)")
                + "; pool idle " + IRISPoolManager.IdleCount(again) + ", in use " + IRISPoolManager.InUseCount(again));
            again.Close();

            // Everything in this block goes through the DbProviderFactory base types; the printed
            // type names show which provider classes stand behind them.
            DbProviderFactory f = IRISFactory.Instance;
            using (DbConnection c = f.CreateConnection())
            {
                c.ConnectionString = cs.ConnectionString;
                c.Open();
                DbCommand cmd = f.CreateCommand();
                cmd.Connection = c;
                cmd.CommandText = "SELECT ? + 1";
                // The parameter has no name and binds by position to the single '?', so the scalar
                // is 41 + 1 = 42.
                DbParameter p = f.CreateParameter();
                p.Value = 41;
                cmd.Parameters.Add(p);
                Console.WriteLine("factory: " + c.GetType().Name + ", " + cmd.GetType().Name + ", " + p.GetType().Name + "; SELECT 41 + 1 = " + cmd.ExecuteScalar());
            }

            // Binding to port 0 lets the OS choose a free loopback port; stopping the listener
            // right away leaves that port with nothing listening.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int freePort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Copies the working string and changes only the port, with a short ConnectionTimeout
            // so the expected failure comes quickly.
            var nobody = new IRISConnectionStringBuilder(cs.ConnectionString) { Port = freePort, ConnectionTimeout = 2 };
            try
            {
                new IRISConnection(nobody.ConnectionString).Open();
                Console.WriteLine("port " + freePort + ": opened?");
                return 1;
            }
            catch (Exception e)
            {
                // Any Exception is accepted here, because an unreachable port need not surface as
                // IRISException; the printed type name shows which one came.
                Console.WriteLine("port " + freePort + " (nothing listens): " + e.GetType().Name + ": " + e.Message);
            }
            // Appending to the real password guarantees a mismatch. Only IRISException is caught,
            // so any other exception type leaves Connect.
            var wrong = new IRISConnectionStringBuilder(cs.ConnectionString) { Password = cs.Password + "-wrong" };
            try
            {
                new IRISConnection(wrong.ConnectionString).Open();
                Console.WriteLine("wrong password: opened?");
                return 1;
            }
            catch (IRISException e)
            {
                Console.WriteLine("wrong password: " + e.GetType().Name + ": " + e.Message);
            }
            return 0;
        }

        /// <summary>
        /// Inserts and reads typed rows, reads a 2000-row result, reads two result sets from one
        /// procedure call, runs a scalar query, and checks that malformed SQL is rejected. Returns
        /// 1 only if the syntax error goes unreported.
        /// </summary>
        internal static int Run(IRISConnectionStringBuilder cs)
        {
            using (var conn = new IRISConnection(cs.ConnectionString))
            {
                conn.Open();
                Drop(conn, "Person");
                new IRISCommand("CREATE TABLE Person (ID INT PRIMARY KEY, Name VARCHAR(50), Salary NUMERIC(10,2), Born DATE, Note VARCHAR(100))", conn).ExecuteNonQuery();
                // One command is reused for every row. The values are set by index, so the order
                // of each people row must match the order of the parameters added below.
                var ins = new IRISCommand("INSERT INTO Person (ID, Name, Salary, Born, Note) VALUES (?, ?, ?, ?, ?)", conn);
                ins.Parameters.Add(new IRISParameter("ID", IRISDbType.Int));
                ins.Parameters.Add(new IRISParameter("Name", IRISDbType.NVarChar));
                ins.Parameters.Add(new IRISParameter("Salary", IRISDbType.Numeric));
                ins.Parameters.Add(new IRISParameter("Born", IRISDbType.Date));
                ins.Parameters.Add(new IRISParameter("Note", IRISDbType.NVarChar));
                // The second row's DBNull.Value stores SQL NULL in Note; the reader below checks
                // IsDBNull before calling GetString.
                object[][] people =
                {
                    new object[] { 1, "Ada", 1234.56m, new DateTime(1815, 12, 10), "first" },
                    new object[] { 2, "Alan", 999.5m, new DateTime(1912, 6, 23), DBNull.Value },
                };
                int n = 0;
                foreach (object[] row in people)
                {
                    // A row shorter than the parameter list would leave the previous row's values
                    // in the remaining parameters.
                    for (int i = 0; i < row.Length; i++) ins.Parameters[i].Value = row[i];
                    // Each insert affects one row, so n ends at 2.
                    n += ins.ExecuteNonQuery();
                }
                Console.WriteLine("inserted " + n + " rows (string, int, decimal, date, null parameters)");

                using (IRISDataReader r = new IRISCommand("SELECT ID, Name, Salary, Born, Note FROM Person ORDER BY ID", conn).ExecuteReader())
                {
                    var cols = new StringBuilder("columns:");
                    // GetSchemaTable describes the result's columns before any Read; its DataType
                    // column holds a Type.
                    foreach (DataRow c in r.GetSchemaTable().Rows)
                        cols.Append(" " + c["ColumnName"] + " " + ((Type)c["DataType"]).Name);
                    Console.WriteLine(cols);
                    while (r.Read())
                        Console.WriteLine("  " + r.GetInt32(0) + " | " + r.GetString(1) + " | " + r.GetDecimal(2) + " | " + r.GetDateTime(3).ToString("yyyy-MM-dd") + " | " + (r.IsDBNull(4) ? "NULL" : r.GetString(4)));
                }

                // a result larger than one fetch: the reader asks the server for each further batch
                Drop(conn, "Reading");
                new IRISCommand("CREATE TABLE Reading (ID INT PRIMARY KEY, Val INT)", conn).ExecuteNonQuery();
                var add = new IRISCommand("INSERT INTO Reading (ID, Val) VALUES (?, ?)", conn);
                add.Parameters.Add(new IRISParameter("ID", IRISDbType.Int));
                add.Parameters.Add(new IRISParameter("Val", IRISDbType.Int));
                // Val = 3 * i, so a complete read gives 2000 rows and a sum of 3 * (2000 * 2001 /
                // 2) = 6003000; a long keeps the sum clear of int overflow.
                for (int i = 1; i <= 2000; i++)
                {
                    add.Parameters[0].Value = i;
                    add.Parameters[1].Value = 3 * i;
                    add.ExecuteNonQuery();
                }
                int read = 0;
                long sum = 0;
                using (IRISDataReader r = new IRISCommand("SELECT ID, Val FROM Reading ORDER BY ID", conn).ExecuteReader())
                    while (r.Read()) { read++; sum += r.GetInt32(1); }
                Console.WriteLine("large result: " + read + " rows read, sum of Val " + sum);

                // a procedure with two SELECTs gives two result sets
                try { new IRISCommand("DROP PROCEDURE PersonReport", conn).ExecuteNonQuery(); }
                catch (IRISException) { }
                // Inside the procedure body the IN parameter is referenced as :minimum. The DROP
                // just above ignores IRISException, so a first run without the procedure
                // continues.
                new IRISCommand("CREATE PROCEDURE PersonReport(IN minimum NUMERIC(10,2)) LANGUAGE SQL BEGIN "
                    + "SELECT Name, Salary FROM Person WHERE Salary >= :minimum ORDER BY Name; "
                    + "SELECT COUNT(*) AS Persons, MAX(Salary) AS Highest FROM Person; END", conn).ExecuteNonQuery();
                var call = new IRISCommand("CALL PersonReport(?)", conn);
                // With minimum 1000, the first set holds Ada (1234.56) but not Alan (999.5); the
                // second set gives Persons 2 and Highest 1234.56.
                call.Parameters.Add(new IRISParameter("minimum", 1000));
                using (IRISDataReader r = call.ExecuteReader())
                {
                    int set = 0;
                    // A do/while is used because the reader starts on the first result set;
                    // NextResult moves to the next set and returns false after the last one.
                    do
                    {
                        var line = new StringBuilder("result set " + ++set + " (");
                        for (int i = 0; i < r.FieldCount; i++) line.Append((i > 0 ? ", " : "") + r.GetName(i));
                        line.Append("):");
                        while (r.Read())
                            for (int i = 0; i < r.FieldCount; i++) line.Append((i > 0 ? " | " : " ") + r.GetValue(i));
                        Console.WriteLine(line);
                    } while (r.NextResult());
                }

                // The comparison is strict, so of the two salaries only 1234.56 counts and the
                // scalar is 1.
                var count = new IRISCommand("SELECT COUNT(*) FROM Person WHERE Salary > ?", conn);
                count.Parameters.Add(new IRISParameter("min", 1000));
                Console.WriteLine("scalar: persons with Salary > 1000: " + count.ExecuteScalar());

                try
                {
                    // The error is expected from ExecuteReader; Close only runs if no exception is
                    // thrown. Returning 1 from inside the using block still disposes conn.
                    new IRISCommand("SELEC Name FROM Person", conn).ExecuteReader().Close();
                    Console.WriteLine("syntax error not reported");
                    return 1;
                }
                catch (IRISException e)
                {
                    Console.WriteLine("syntax error: IRISException: " + e.Message);
                }
            }
            return 0;
        }

        /// <summary>
        /// Commits one update, then rolls back an insert and an update, printing the balances as
        /// seen inside the transaction and outside it.
        /// </summary>
        internal static int Transactions(IRISConnectionStringBuilder cs)
        {
            using (var conn = new IRISConnection(cs.ConnectionString))
            {
                conn.Open();
                Drop(conn, "Account");
                new IRISCommand("CREATE TABLE Account (ID INT PRIMARY KEY, Balance INT)", conn).ExecuteNonQuery();
                new IRISCommand("INSERT INTO Account (ID, Balance) VALUES (1, 100)", conn).ExecuteNonQuery();

                IRISTransaction tx = conn.BeginTransaction();
                // A command that takes part in a transaction must be given tx as well as the
                // connection.
                new IRISCommand("UPDATE Account SET Balance = Balance - 30 WHERE ID = 1", conn, tx).ExecuteNonQuery();
                tx.Commit();
                // Starting from 100, the committed withdrawal of 30 prints "account 1 = 70".
                Console.WriteLine("committed: " + Accounts(conn));

                tx = conn.BeginTransaction();
                new IRISCommand("INSERT INTO Account (ID, Balance) VALUES (2, 50)", conn, tx).ExecuteNonQuery();
                new IRISCommand("UPDATE Account SET Balance = 0 WHERE ID = 1", conn, tx).ExecuteNonQuery();
                // Accounts is given tx so its SELECT runs inside the transaction and sees the
                // uncommitted "account 1 = 0, account 2 = 50".
                Console.WriteLine("in transaction: " + Accounts(conn, tx) + ", active " + conn.IsTransactionActive);
                tx.Rollback();
                // After Rollback, only the committed state is left: "account 1 = 70".
                Console.WriteLine("rolled back: " + Accounts(conn) + ", active " + conn.IsTransactionActive);
            }
            return 0;
        }

        /// <summary>
        /// Without tx the SELECT runs outside any transaction. A ", " separator goes in only once
        /// sb holds text, so no table rows give an empty string.
        /// </summary>
        private static string Accounts(IRISConnection conn, IRISTransaction tx = null)
        {
            var sb = new StringBuilder();
            using (IRISDataReader r = new IRISCommand("SELECT ID, Balance FROM Account ORDER BY ID", conn, tx).ExecuteReader())
                while (r.Read()) sb.Append((sb.Length > 0 ? ", " : "") + "account " + r.GetInt32(0) + " = " + r.GetInt32(1));
            return sb.ToString();
        }

        /// <summary>
        /// Fills a DataSet, edits it, writes the edits back through generated commands, then
        /// refills to show what the server now holds.
        /// </summary>
        internal static int Adapter(IRISConnectionStringBuilder cs)
        {
            using (var conn = new IRISConnection(cs.ConnectionString))
            {
                conn.Open();
                Drop(conn, "Item");
                new IRISCommand("CREATE TABLE Item (ID INT PRIMARY KEY, Name VARCHAR(40), Qty INT)", conn).ExecuteNonQuery();
                new IRISCommand("INSERT INTO Item (ID, Name, Qty) VALUES (1, 'bolt', 10)", conn).ExecuteNonQuery();
                new IRISCommand("INSERT INTO Item (ID, Name, Qty) VALUES (2, 'nut', 20)", conn).ExecuteNonQuery();

                var da = new IRISDataAdapter("SELECT ID, Name, Qty FROM Item", conn);
                // The command builder derives INSERT, UPDATE and DELETE from the adapter's SELECT;
                // the ID primary key is what lets it find each row.
                var cb = new IRISCommandBuilder(da);
                var ds = new DataSet();
                da.Fill(ds, "Item");
                Console.WriteLine("filled: " + Rows(ds.Tables["Item"]));

                DataTable t = ds.Tables["Item"];
                // Three pending changes: an edit of the first filled row, a delete of the second,
                // and a new row 3. Update then reports 3.
                t.Rows[0]["Qty"] = 11;
                // Delete only marks the row as Deleted; it stays in Rows until Update, so adding a
                // row afterwards does not shift any index.
                t.Rows[1].Delete();
                t.Rows.Add(3, "washer", 30);
                Console.WriteLine("update command: " + cb.GetUpdateCommand().CommandText);
                Console.WriteLine("updated " + da.Update(ds, "Item") + " rows");

                var again = new DataSet();
                // A fresh DataSet with ORDER BY shows server state in a stable order, for example
                // "1/bolt/11, 3/washer/30" when bolt was filled first.
                new IRISDataAdapter("SELECT ID, Name, Qty FROM Item ORDER BY ID", conn).Fill(again);
                Console.WriteLine("on the server: " + Rows(again.Tables[0]));
            }
            return 0;
        }

        /// <summary>
        /// Each row's values are joined with "/" and rows with ", "; a DBNull value prints as empty
        /// text.
        /// </summary>
        private static string Rows(DataTable t)
        {
            var sb = new StringBuilder();
            foreach (DataRow r in t.Rows)
                sb.Append((sb.Length > 0 ? ", " : "") + string.Join("/", r.ItemArray));
            return sb.ToString();
        }

        /// <summary>
        /// Recreates Shelf, then lists all tables, Shelf's columns with type, precision, scale and
        /// nullability, and four sample entries from DataTypes.
        /// </summary>
        internal static int Schema(IRISConnectionStringBuilder cs)
        {
            using (var conn = new IRISConnection(cs.ConnectionString))
            {
                conn.Open();
                Drop(conn, "Shelf");
                new IRISCommand("CREATE TABLE Shelf (ID INT PRIMARY KEY, Label VARCHAR(20) NOT NULL, Width NUMERIC(6,1))", conn).ExecuteNonQuery();
                var tables = new StringBuilder();
                foreach (DataRow r in conn.GetSchema("Tables").Rows)
                    tables.Append(" " + r["TABLE_SCHEM"] + "." + r["TABLE_NAME"]);
                Console.WriteLine("Tables:" + tables);
                // The restriction array leaves its first two entries null and restricts the third
                // to Shelf.
                DataTable cols = conn.GetSchema("Columns", new string[] { null, null, "Shelf" });
                Console.WriteLine("Columns of Shelf:");
                foreach (DataRow r in cols.Rows)
                    Console.WriteLine("  " + r["COLUMN_NAME"] + " " + r["TYPE_NAME"] + "(" + r["PRECISION"] + "," + r["SCALE"] + ") nullable " + r["NULLABLE"]);
                DataTable types = conn.GetSchema("DataTypes");
                Console.WriteLine("DataTypes: " + types.Rows.Count + " types, for example:");
                // DataTable.Select filters the already fetched DataTypes rows; a type name missing
                // from that table is simply not printed.
                foreach (DataRow r in types.Select("TypeName IN ('INTEGER', 'NUMERIC', 'VARCHAR', 'LONGVARBINARY')"))
                    Console.WriteLine("  " + r["TypeName"] + ": " + r["DataType"] + ", size " + r["ColumnSize"] + ", long " + r["IsLong"] + ", create parameters " + r["CreateParameters"]);
            }
            return 0;
        }

        /// <summary>
        /// Writes about 100000 characters of text and 70000 random bytes into long columns, then
        /// reads both back in 8192-sized chunks and compares them with the originals.
        /// </summary>
        internal static int Stream(IRISConnectionStringBuilder cs)
        {
            using (var conn = new IRISConnection(cs.ConnectionString))
            {
                conn.Open();
                Drop(conn, "Document");
                new IRISCommand("CREATE TABLE Document (ID INT PRIMARY KEY, Body LONGVARCHAR, Data LONGVARBINARY)", conn).ExecuteNonQuery();
                var text = new StringBuilder();
                // The loop stops once at least 100000 chars exist, so the length ends slightly
                // above that. Each piece includes two non-ASCII characters.
                for (int i = 0; text.Length < 100000; i++) text.Append("line " + i + " \u00e9\u4e2d;");
                string body = text.ToString();
                byte[] data = new byte[70000];
                // The fixed seed gives the same bytes on every run with the same runtime.
                new Random(5).NextBytes(data);

                var ins = new IRISCommand("INSERT INTO Document (ID, Body, Data) VALUES (?, ?, ?)", conn);
                ins.Parameters.Add(new IRISParameter("ID", 1));
                ins.Parameters.Add(new IRISParameter("Body", IRISDbType.LongVarChar) { Value = body });
                ins.Parameters.Add(new IRISParameter("Data", IRISDbType.LongVarBinary) { Value = data });
                Console.WriteLine("written: " + body.Length + " chars, " + data.Length + " bytes (" + ins.ExecuteNonQuery() + " row)");

                using (IRISDataReader r = new IRISCommand("SELECT Body, Data FROM Document WHERE ID = 1", conn).ExecuteReader())
                {
                    r.Read();
                    var back = new StringBuilder();
                    char[] cbuf = new char[8192];
                    long got;
                    while ((got = r.GetChars(0, back.Length, cbuf, 0, cbuf.Length)) > 0) back.Append(cbuf, 0, (int)got);
                    // A null buffer makes GetBytes return the field's total length. The loop then
                    // fills bytesBack in chunks: 70000 bytes is 8 chunks of 8192 (65536) plus one
                    // of 4464.
                    long total = r.GetBytes(1, 0, null, 0, 0);
                    byte[] bytesBack = new byte[total];
                    long at = 0;
                    while (at < total) at += r.GetBytes(1, at, bytesBack, (int)at, (int)Math.Min(8192, total - at));
                    Console.WriteLine("read back by GetChars: " + back.Length + " chars, " + (back.ToString() == body ? "equal" : "DIFFERENT"));
                    // Comparing Base64 strings is a byte-by-byte content check of the two arrays.
                    Console.WriteLine("read back by GetBytes: " + bytesBack.Length + " bytes, " + (Convert.ToBase64String(bytesBack) == Convert.ToBase64String(data) ? "equal" : "DIFFERENT"));
                }
            }
            return 0;
        }

        /// <summary>Drops a table left by an earlier run; a missing table is no error here.</summary>
        private static void Drop(IRISConnection conn, string table)
        {
            // Every IRISException is ignored, not only a missing table; if the drop fails for
            // another reason, the CREATE TABLE that follows reports it.
            try { new IRISCommand("DROP TABLE " + table, conn).ExecuteNonQuery(); }
            catch (IRISException) { }
        }
    }
}
