using System;
using System.Reflection;


namespace InterSystems.Data.IRISClient.Gateway
{
    public class Utility
    {
        public static string getLanguageName()
        {
            return ".NET Framework";
        }

        public static string getLanguageVersion()
        {
            // Used only when the core library has no file version attribute.
            string result = System.Environment.Version.ToString();
            // test for build version 2059 of .NET v4+ RTM. CLR version and build version report different 
            // information for this build number, so we must test the build number to be certain of the
            // runtime's version. The CLR version always produces the same string for the build.
            // run clr "setup /rc" to reproduce this problem.
            Assembly a = typeof(object).GetTypeInfo().Assembly;
            if (a != null)
            {
                var attrs = a.GetCustomAttribute(typeof(System.Reflection.AssemblyFileVersionAttribute));
                if (attrs != null)
                {
                    result = ((System.Reflection.AssemblyFileVersionAttribute)attrs).Version;
                }
            }
            return result;
        }

        public static string getProductVersion()
        {
            return ADO.IRIS.GetProductVersion();
        }

        public static void writeOutput(string data)
        {
            MethodInfo redirectHandler = GatewayContext.GetConnection().outputRedirectHandler;
            if (redirectHandler == null)
            {
                Console.Write(data);
            }
            else
            {
                // The handler is invoked as a static method taking the text as its only argument.
                redirectHandler.Invoke(null, new object[] {data});
            }
        }

        public static int getGatewayThreadCount()
        {
            int num = 0;
            // Counts only entries whose flag is true; entries that are present but false are left
            // out.
            foreach (System.Collections.Generic.KeyValuePair<int, bool> entry in Gateway.activeThreadStatus)
            {
                if (entry.Value)
                {
                    num++;
                }
            }
            return num;
        }

        public static string dumpProxyMaps()
        {
            return GatewayContext.GetConnection().dump_proxy_maps();
        }

        public static bool flushClosedIRISObjects()
        {
            GatewayContext.GetIRIS().ReleaseClosedIrisObjects(true);
            return true;
        }

        /// <summary>
        /// Registers the same instance under a new reference with the loaded type; it returns true
        /// or throws.
        /// </summary>
        public static bool castAs(object instance, string classname, string neworef)
        {
            IRISADOConnection conn = GatewayContext.GetConnection();
            Type newtype = InterSystems.Data.IRISClient.Gateway.Gateway.loadClass(classname);
            conn.registry_NetRemoteObject_insert(neworef, instance, newtype);
            return true;
        }
    }
}
