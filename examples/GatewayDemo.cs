using System;

namespace Example
{
    /// <summary>
    /// A plain class for the gateway (004) to load from this assembly: the host creates one, calls
    /// its methods and gets and sets its property.
    /// </summary>
    public class GatewayCounter
    {
        public string Name { get; set; } = "counter";

        public int Total;

        public int Add(int a, int b)
        {
            Total += a + b;
            Console.WriteLine(Name + ": total " + Total);
            return Total;
        }

        public int Divide(int a, int b)
        {
            return a / b;
        }

        private static int closes;

        /// <summary>Registered as the object's destruct callback: runs once, when the host releases it.</summary>
        public void Close()
        {
            Console.WriteLine(Name + ": closed at total " + Total + ", close " + ++closes + " in this gateway");
        }

        public static string Twice(string s)
        {
            return s + s;
        }
    }
}
