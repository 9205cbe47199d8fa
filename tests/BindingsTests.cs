/*
 * Exercises the object proxies and the proxy generator against a server reached through
 * StandInServerFixture. Generator runs the generator's entry point inside this process and sends
 * both console streams into one StringWriter, so tests can check its messages and exit code.
 * ClassList writes class names to a temporary file for the -class-list option. Proxy tests open a
 * BindingsConnection with Open, create or load Sample.Person objects, save them and read them back
 * through Person.OpenId, closing each object and the connection in finally blocks. The class is in
 * the "server" collection, so its tests share one fixture and do not run in parallel with that
 * collection's other tests.
 */
using System;
using System.IO;
using System.Linq;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind;
using InterSystems.Data.IRISTypes;
using Sample;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>
    /// Object bindings and the proxy generator (001) against the stand-in server's class
    /// Sample.Person. The proxy class used here is the one 001 wrote (examples/Proxies).
    /// </summary>
    [Collection("server")]
    public class BindingsTests
    {
        /// <summary>
        /// Fixture injected by xUnit for the "server" collection; every test takes its connection
        /// string from it.
        /// </summary>
        private readonly StandInServerFixture f;

        public BindingsTests(StandInServerFixture f) { this.f = f; }

        /// <summary>Runs 001's Main in this process with its console output caught.</summary>
        private static int Generator(out string output, params string[] args)
        {
            // Both writers are saved before anything is redirected so the finally block can put
            // them back even if Run throws; otherwise later tests would keep writing into this
            // StringWriter.
            TextWriter o = Console.Out, e = Console.Error;
            var sw = new StringWriter();
            // Out and Error share one writer, so error and success messages end up in a single
            // string in the order they were written.
            Console.SetOut(sw);
            Console.SetError(sw);
            try
            {
                // Run's return value is the exit code: these tests expect 0 on success and 1 for a
                // missing server class or a bad option.
                return ProgramMain.Run("dotnet_generator", "dotnet_generator.ConsoleRunner", args);
            }
            finally
            {
                Console.SetOut(o);
                Console.SetError(e);
                // Read only after the console is restored, so nothing written afterwards can reach
                // sw.
                output = sw.ToString();
            }
        }

        private static string ClassList(params string[] lines)
        {
            // GetTempFileName creates an empty, uniquely named file, and WriteAllLines overwrites
            // it with one entry per line; the file is left behind afterwards.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            return file;
        }

        private BindingsConnection Open()
        {
            // Opened before it is returned, so callers get a live connection and only need to
            // Close it in their finally block.
            var conn = new BindingsConnection(f.ConnectionString());
            conn.Open();
            return conn;
        }

        [Fact]
        public void GeneratorWritesProxySourceOfServerClass()
        {
            // A new GUID-named directory means no file from an earlier run can satisfy the reads
            // below.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string output;
            Assert.Equal(0, Generator(out output, "-conn", f.ConnectionString(), "-class-list", ClassList("Sample.Person"), "-dir", dir, "-src-kind", "cs"));
            Assert.Contains("Successfully generated", output);
            // one file a namespace, in the directory given
            string src = File.ReadAllText(Path.Combine(dir, "Sample_Person.cs"));
            // The package becomes the namespace: Sample.Person yields class Person, which lives in
            // the file Sample_Person.cs.
            Assert.Contains("public partial class Person : InterSystems.Data.IRISTypes.IRISPersistent", src);
            // object-typed members: the collections and the stream are projected with their client types
            Assert.Contains("public virtual InterSystems.Data.IRISTypes.IRISListOfStrings Colors", src);
            Assert.Contains("public virtual InterSystems.Data.IRISTypes.IRISArrayOfIntegers Scores", src);
            Assert.Contains("public virtual InterSystems.Data.IRISTypes.IRISCharacterStream Notes", src);
            Assert.Contains("public virtual string Greet(string greeting)", src);
            // Count is static, takes the connection and returns a nullable long, so callers read
            // .Value.
            Assert.Contains("public static System.Nullable<long> Count(InterSystems.Data.IRISClient.BindingsConnection conn)", src);
            Assert.Contains("public static Sample.Person OpenId(", src);
        }

        [Fact]
        public void ProxyCreatesSavesOpensAndCallsServerObject()
        {
            BindingsConnection conn = Open();
            try
            {
                // Taken before anything is saved, so the final check can require exactly one more
                // saved object, whatever earlier tests left behind.
                long before = Person.Count(conn).Value;
                var p = new Person(conn);
                p.Name = "Ada";
                p.Age = 40;
                p.Height = 1.5;
                p.Active = false;
                p.DOB = new IRISDate(2000, 1, 2);
                p.Colors.Add("red");
                p.Colors.Add("blue");
                // Array keys are strings, so "10" stays a string key next to "b" and both are read
                // back by the same keys.
                p.Scores["b"] = 3;
                p.Scores["10"] = 7;
                // The final true is leaveOpen: disposing the writer flushes "hello" into Notes
                // without closing a stream that Save still needs. ServerEncoding makes the bytes
                // match what the server decodes.
                using (var w = new StreamWriter(p.Notes, p.Notes.ServerEncoding, 1024, true))
                    w.Write("hello");
                Assert.True(p.Save().IsOK);
                // The Id is read only after Save has succeeded.
                string id = p.Id();
                // Once closed, p is disconnected, so every value checked below must arrive through
                // OpenId.
                p.Close();
                Assert.False(p.IsConnected);

                IRISStatus st;
                // OpenId reports through st as well as through its return value.
                Person q = Person.OpenId(conn, id, out st);
                Assert.True(st.IsOK);
                Assert.Equal("Ada", q.Name);
                Assert.Equal(40, q.Age);
                Assert.Equal(1.5, q.Height);
                Assert.False(q.Active);
                Assert.Equal(new DateTime(2000, 1, 2), q.DOB.Value);
                Assert.Equal(new[] { "red", "blue" }, q.Colors.ToArray());
                Assert.Equal(2, q.Scores.Count);
                Assert.Equal(3, q.Scores["b"]);
                Assert.Equal(7, q.Scores["10"]);
                // The reader uses the same ServerEncoding with byte-order-mark detection turned
                // off, and leaveOpen is true so q.Notes stays usable.
                using (var r = new StreamReader(q.Notes, q.Notes.ServerEncoding, false, 1024, true))
                    Assert.Equal("hello", r.ReadToEnd());
                // Both methods run on the server: "Hi" becomes "Hi, Ada!", and 40 plus 5 gives 45.
                Assert.Equal("Hi, Ada!", q.Greet("Hi"));
                Assert.Equal(45, q.AgeIn(5));
                Assert.Equal(before + 1, Person.Count(conn));
                q.Close();
            }
            finally
            {
                conn.Close();
            }
        }

        [Fact]
        public void GeneratorReportsServerStatusAndBadOptions()
        {
            string output;
            // a class the server lacks: its status is printed, exit 1, no file
            string cs = Path.ChangeExtension(Path.GetTempFileName(), ".cs");
            // Here the extension of -path has to select the output kind: .cs is accepted, while
            // proxy.txt in the last call gives "Cannot determine generation type".
            Assert.Equal(1, Generator(out output, "-conn", f.ConnectionString(), "-class-list", ClassList("Sample.Nobody"), "-path", cs));
            Assert.Contains("ERROR #5351: Class 'Sample.Nobody' does not exist", output);
            Assert.False(File.Exists(cs));
            // options: "Error: ..." and exit 1
            Assert.Equal(1, Generator(out output, "-conn", f.ConnectionString(), "-path", cs));
            Assert.Contains("Error: Missing -class-list.", output);
            Assert.Equal(1, Generator(out output, "-conn", f.ConnectionString(), "-class-list", ClassList("Sample.Person"), "-path", "proxy.txt"));
            Assert.Contains("Error: Cannot determine generation type", output);
        }

        [Fact]
        public void ClassListFileSplitsOnAnyWhitespace()
        {
            string error;
            // The lines are "Sample.Person  A.B" with two spaces, "\tC.D.E" and an empty line;
            // splitting on whitespace and dropping empty pieces leaves three names.
            var names = DotNetGenerator.ImportClassNames(ClassList("Sample.Person  A.B", "\tC.D.E", ""), out error);
            Assert.Null(error);
            Assert.Equal(new[] { "Sample.Person", "A.B", "C.D.E" }, names.Cast<string>().ToArray());
            // A GUID-named path under the temp folder does not exist, so the call returns null and
            // sets error instead of throwing.
            Assert.Null(DotNetGenerator.ImportClassNames(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt"), out error));
            Assert.StartsWith("Cannot open class list file.", error);
        }

        [Fact]
        public void OpenOfMissingIdGivesNullAndServerStatus()
        {
            BindingsConnection conn = Open();
            try
            {
                IRISStatus st;
                // A missing id does not throw: OpenId returns null and puts the server status into
                // st, with code 5809 and the id in its message.
                Assert.Null(Person.OpenId(conn, "no-such-id", out st));
                Assert.False(st.IsOK);
                Assert.Equal(5809, st.Code);
                Assert.Contains("ID 'no-such-id'", st.Message);
            }
            finally
            {
                conn.Close();
            }
        }

        [Fact]
        public void LongStreamAndListPositionsSurviveSave()
        {
            BindingsConnection conn = Open();
            try
            {
                // more than one read's worth: Read asks for half the byte count in characters
                string text = new string('x', 20000) + "end";
                var p = new Person(conn);
                using (var w = new StreamWriter(p.Notes, p.Notes.ServerEncoding, 1024, true))
                    w.Write(text);
                // appended text whose emoji straddles the end of a written chunk
                string more = new string('y', 15999) + "\U0001F600 end";
                // The second writer appends to what the first one wrote, as the read-back of text
                // + more shows.
                using (var w = new StreamWriter(p.Notes, p.Notes.ServerEncoding, 1024, true))
                    w.Write(more);
                // client positions are 0-based, the server's 1-based
                p.Colors.Add("b");
                // Traced: Add b gives [b], Insert(0, a) gives [a, b], Add c gives [a, b, c],
                // RemoveAt(1) gives [a, c], and setting [1] to "z" gives [a, z].
                p.Colors.Insert(0, "a");
                p.Colors.Add("c");
                p.Colors.RemoveAt(1);
                p.Colors[1] = "z";
                Assert.True(p.Save().IsOK);
                string id = p.Id();
                p.Close();

                // This OpenId overload has no status out parameter.
                Person q = Person.OpenId(conn, id);
                Assert.Equal(new[] { "a", "z" }, q.Colors.ToArray());
                using (var r = new StreamReader(q.Notes, q.Notes.ServerEncoding, false, 1024, true))
                    Assert.Equal(text + more, r.ReadToEnd());
                q.Close();
            }
            finally
            {
                conn.Close();
            }
        }
    }
}
