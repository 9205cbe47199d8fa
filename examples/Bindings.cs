using System;
using System.IO;
using System.Linq;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISTypes;
using Sample;

namespace Example
{
    /// <summary>
    /// Object bindings: a server object of Sample.Person through the proxy class that the proxy
    /// generator (001) wrote from the server's definition (Proxies/Sample_Person.cs).
    /// </summary>
    internal static class Bindings
    {
        internal static int Run(IRISConnectionStringBuilder cs)
        {
            var conn = new BindingsConnection(cs.ConnectionString);
            conn.Open();

            // a new object: its properties, a list, an array and a stream, then saved
            var p = new Person(conn);
            p.Name = "Grace Hopper";
            p.Age = 85;
            p.Height = 1.68;
            p.Active = true;
            p.DOB = new IRISDate(1906, 12, 9);
            p.Colors.Add("red");
            p.Colors.Add("green");
            p.Scores["math"] = 95;
            p.Scores["chess"] = 88;
            using (var w = new StreamWriter(p.Notes, p.Notes.ServerEncoding, 1024, true))
                w.Write("Wrote the first compiler.");
            IRISStatus st = p.Save();
            string id = p.Id();
            Console.WriteLine("saved Sample.Person id " + id + ": " + (st.IsOK ? "OK" : st.Message));
            p.Close();

            // opened again by its id: what was saved is read back
            IRISStatus status;
            Person q = Person.OpenId(conn, id, out status);
            Console.WriteLine("opened id " + id + ": " + q.Name + ", age " + q.Age + ", height " + q.Height
                + ", active " + q.Active + ", born " + q.DOB.Value.ToString("yyyy-MM-dd"));
            Console.WriteLine("colors: " + string.Join(", ", q.Colors));
            Console.WriteLine("scores: " + string.Join(", ", q.Scores.Select(kv => kv.Key + "=" + kv.Value)));
            using (var r = new StreamReader(q.Notes, q.Notes.ServerEncoding, false, 1024, true))
                Console.WriteLine("notes: " + r.ReadToEnd());
            Console.WriteLine("Greet(\"Hello\"): " + q.Greet("Hello"));
            Console.WriteLine("AgeIn(10): " + q.AgeIn(10));
            Console.WriteLine("Person.Count: " + Person.Count(conn));
            Person none = Person.OpenId(conn, "999", out status);
            Console.WriteLine("open id 999: " + (none == null ? "none (" + status.Message + ")" : "found"));
            q.Close();
            conn.Close();
            return 0;
        }
    }
}
