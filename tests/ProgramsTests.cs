/*
 * Runs two command-line programs inside the test process by loading their assemblies and calling
 * their non-public static Main, then reads the XML files they changed through XPath. The
 * machine-configuration test edits the running runtime's real configuration file to plant an older
 * factory entry and a narrowed appSettings rule. It then runs the updater and puts the original
 * bytes back in a finally block. The other class points an environment variable at a new temp path
 * for each test, lets the program write that file, and deletes it on dispose. Assertions compare
 * exit codes and attribute values, the values in document order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Xunit;

namespace InterSystems.Tests
{
    /// <summary>
    /// Run only finds a Main that is static and non-public, since BindingFlags.Public is not
    /// passed; it casts the result to int, so Main must take string[] and return int.
    /// </summary>
    static class ProgramMain
    {
        /// <summary>Runs a program's own Main in this process and gives its exit code.</summary>
        public static int Run(string assembly, string type, params string[] args) =>
            (int)Assembly.Load(assembly).GetType(type)
                .GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { args });

        /// <summary>
        /// The file is loaded again on each call, so the result shows whatever the program last
        /// saved. Value is the text for attribute nodes but null for element nodes, so callers
        /// select attributes to compare texts and use element paths only with Empty or Length.
        /// </summary>
        public static string[] Values(string file, string xpath)
        {
            XmlDocument document = new XmlDocument();
            document.Load(file);
            return document.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.Value).ToArray();
        }
    }

    /// <summary>Runs while no other test runs: under Mono, writing the machine configuration fails while another thread reads it.</summary>
    [CollectionDefinition("machine configuration", DisableParallelization = true)]
    public class MachineConfigurationCollection { }

    /// <summary>002: registers the provider factory in the machine configuration (the runtime's own file, restored after).</summary>
    [Collection("machine configuration")]
    public class RegCacheProviderFactoryTests
    {
        const string Factories = "configuration/system.data/DbProviderFactories";

        [Fact]
        public void ReplacesOldProviderEntryAndWidensAppSettings()
        {
            string file = System.Runtime.InteropServices.RuntimeEnvironment.SystemConfigurationFile;
            byte[] saved = File.ReadAllBytes(file);
            try
            {
                // Two conditions are planted before the run: appSettings' allowExeDefinition
                // narrowed to MachineOnly, and an extra factory entry. These lines need an
                // appSettings section and at least one factory add element, or they throw
                // NullReferenceException.
                XmlDocument document = new XmlDocument();
                document.Load(file);
                ((XmlElement)document.SelectSingleNode("configuration/configSections/section[@name='appSettings']")).SetAttribute("allowExeDefinition", "MachineOnly");
                XmlElement old = (XmlElement)document.SelectSingleNode(Factories + "/add").CloneNode(true);
                old.SetAttribute("type", "InterSystems.Data.CacheClient.CacheFactory, Intersystems.Data.CacheClient, Version=2.0.0.1, Culture=neutral, PublicKeyToken=ad350a26c4a4447c");
                document.SelectSingleNode(Factories).AppendChild(old);
                document.Save(file);

                Assert.Equal(0, ProgramMain.Run("RegCacheProviderFactory", "RegCacheProviderFactory.UpdateMachineConfig"));

                Assert.Equal(new[] { "InterSystems.Data.CacheClient.CacheFactory, Intersystems.Data.CacheClient, Version=2.0.0.2, Culture=neutral, PublicKeyToken=ad350a26c4a4447c" },
                    ProgramMain.Values(file, Factories + "/add[contains(@type,'ad350a26c4a4447c')]/@type"));
                Assert.Equal(new[] { "MachineToApplication" },
                    ProgramMain.Values(file, "configuration/configSections/section[@name='appSettings']/@allowExeDefinition"));
            }
            finally
            {
                // In finally, so a failed assertion or an exception still restores the runtime's
                // file byte for byte.
                File.WriteAllBytes(file, saved);
            }
        }
    }

    /// <summary>003: each IIS command family on the IIS stand-in, a fresh applicationHost.config a test.</summary>
    public class CSPIISConfigNet40Tests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID path; nothing
        /// creates the file here.
        /// </summary>
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".applicationHost.config");

        /// <summary>
        /// Main runs in this same process, so a variable set here is visible to it; the variable is
        /// process-wide.
        /// </summary>
        public CSPIISConfigNet40Tests() { Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", file); }

        /// <summary>
        /// File.Delete does not throw when the file is absent, as in tests where the program never
        /// wrote it.
        /// </summary>
        public void Dispose() { File.Delete(file); }

        static int Run(params string[] args) => ProgramMain.Run("CSPIISConfigNet40", "CSPIISConfigNet40.Program", args);

        string[] Values(string xpath) => ProgramMain.Values(file, xpath);

        [Fact]
        public void Applications()
        {
            Assert.Equal(0, Run("AddApplication", "/csp", @"C:\IRIS\csp"));
            // QueryApplication answers 1 when the application exists and 0 once it is gone.
            Assert.Equal(1, Run("QueryApplication", "/csp"));
            Assert.Equal(new[] { @"C:\IRIS\csp" }, Values("//site[@name='Default Web Site']/application[@path='/csp']/virtualDirectory/@physicalPath"));
            // Removing "/CSP" after adding "/csp" succeeds, and the next query finds nothing, so
            // the path match ignores case.
            Assert.Equal(0, Run("RemoveApplication", "/CSP"));
            Assert.Equal(0, Run("QueryApplication", "/csp"));
        }

        [Fact]
        public void GlobalMappings()
        {
            Assert.Equal(0, Run("AddGlobalMapping", "csp", "CSPms"));
            // The handler name is "CSPGateway_" followed by the extension given, here "csp".
            Assert.Equal(new[] { "CSPGateway_csp" }, Values("configuration/system.webServer/handlers/add[@path='*.csp' and @modules='CSPms']/@name"));
            Assert.Equal(0, Run("RemoveGlobalMapping", "csp"));
            Assert.Empty(Values("configuration/system.webServer/handlers/add"));
        }

        [Fact]
        public void LocalMappings()
        {
            const string names = "configuration/location[@path='Default Web Site/csp']/system.webServer/handlers/add/@name";
            Assert.Equal(0, Run("AddLocalMapping", "*", "CSPms", "/csp"));
            Assert.Equal(0, Run("AddLocalMapping", "*.cxw", "CSPms", "/csp"));
            // "*" gives "CSPGateway_*" and "*.cxw" gives "CSPGatewayManagement"; the latter comes
            // first in document order though it was added second.
            Assert.Equal(new[] { "CSPGatewayManagement", "CSPGateway_*" }, Values(names));
            Assert.Equal(0, Run("RemoveLocalMapping", "*", "/csp"));
            // A lower-case name removes "CSPGatewayManagement", so names match regardless of case.
            Assert.Equal(0, Run("RemoveLocalMappingByName", "cspgatewaymanagement", "/csp"));
            Assert.Empty(Values(names));
        }

        [Fact]
        public void NativeModules()
        {
            // Before any command the program reports 1; the last assertion also expects
            // IsapiModule to stay among the global modules.
            Assert.Equal(1, Run("IsapiModuleEnabled"));
            Assert.Equal(0, Run("AutoConfigure", "IRIS", @"C:\GW", @"C:\IRIS"));
            Assert.Equal(new[] { "CSPms" }, Values("configuration/system.webServer/modules/add/@name"));
            Assert.Equal(0, Run("RemoveNativeModule", "cspms"));
            // The path differs in case from "C:\GW" given to AutoConfigure and still removes the
            // global entry.
            Assert.Equal(0, Run("RemoveNativeGlobalModule", @"c:\gw\cspms.dll"));
            Assert.Empty(Values("configuration/system.webServer/modules/add"));
            Assert.Equal(new[] { "IsapiModule" }, Values("configuration/system.webServer/globalModules/add/@name"));
        }

        [Fact]
        public void PermittedModules()
        {
            const string allowed = @"configuration/system.webServer/security/isapiCgiRestriction/add[@path='C:\GW\CSPms.dll']/@allowed";
            Assert.Equal(0, Run("AddPermittedModule", @"C:\GW\CSPms.dll"));
            Assert.Equal(new[] { "true" }, Values(allowed));
            Assert.Equal(0, Run("RemovePermittedModule", @"C:\GW\CSPms.dll"));
            Assert.Empty(Values(allowed));
        }

        [Fact]
        public void BinSegment()
        {
            // The test writes its own file with "BIN" in upper case; only that segment must go,
            // keeping App_Code.
            File.WriteAllText(file, "<configuration><system.webServer><security><requestFiltering><hiddenSegments>" +
                "<add segment=\"App_Code\" /><add segment=\"BIN\" /></hiddenSegments></requestFiltering></security></system.webServer></configuration>");
            Assert.Equal(0, Run("RemoveBinSegment"));
            Assert.Equal(new[] { "App_Code" }, Values("//hiddenSegments/add/@segment"));
        }

        [Fact]
        public void AutoConfigureAndRemove()
        {
            Assert.Equal(0, Run("AutoConfigure", "IRIS", @"C:\GW", @"C:\IRIS"));
            Assert.Equal(0, Run("AutoConfigureInstance", "IRIS2", @"C:\IRIS2"));
            // AutoConfigure leads to "/" plus six applications; AutoConfigureInstance adds only
            // "/IRIS2", with a wildcard handler at its location.
            Assert.Equal(new[] { "/", "/csp", "/api", "/oauth2", "/isc", "/ui", "/IRIS", "/IRIS2" }, Values("//application/@path"));
            Assert.Equal(new[] { "CSPGateway_*" }, Values("configuration/location[@path='Default Web Site/IRIS2']/system.webServer/handlers/add/@name"));
            Assert.Equal(0, Run("RemoveInstance", "IRIS"));
            Assert.Equal(0, Run("RemoveModules", @"C:\GW"));
            // Between them the two removals drop "/IRIS" and all six shared applications but leave
            // "/" and the second instance with its location.
            Assert.Equal(new[] { "/", "/IRIS2" }, Values("//application/@path"));
            Assert.Equal(new[] { "Default Web Site/IRIS2" }, Values("configuration/location/@path"));
            Assert.Equal(new[] { "IsapiModule" }, Values("configuration/system.webServer/globalModules/add/@name"));
        }

        [Fact]
        public void StandAloneConfigureAndRemove()
        {
            Assert.Equal(0, Run("AutoConfigureSA", "SA", @"C:\GW", @"C:\SA"));
            Assert.Equal(new[] { @"C:\SA" }, Values("//application[@path='/SA']/virtualDirectory/@physicalPath"));
            Assert.Equal(4, Values("configuration/location[@path='Default Web Site/SA']/system.webServer/handlers/add").Length);
            // Four handlers, in this document order.
            Assert.Equal(new[] { "*.cxw", "*.zen", "*.cls", "*.csp" }, Values("configuration/location[@path='Default Web Site/SA']/system.webServer/handlers/add/@path"));
            Assert.Equal(0, Run("RemoveModulesSA", @"C:\GW"));
            Assert.Equal(0, Run("RemoveInstanceSA", "SA"));
            Assert.Equal(new[] { "/" }, Values("//application/@path"));
            Assert.Empty(Values("configuration/location"));
            Assert.Equal(new[] { "IsapiModule" }, Values("configuration/system.webServer/globalModules/add/@name"));
        }

        [Fact]
        public void UnknownCommandAndMissingArguments()
        {
            // -1 both for an unknown command and for AddApplication missing its path argument, and
            // neither writes the file.
            Assert.Equal(-1, Run("Bogus"));
            Assert.Equal(-1, Run("AddApplication", "/csp"));
            Assert.False(File.Exists(file));
        }
    }
}
