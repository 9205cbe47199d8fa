/*
 * A command-line tool that edits IIS configuration for the Default Web Site through
 * Microsoft.Web.Administration. Main reads a command word from args[0], passes the remaining
 * arguments to one helper and turns the outcome into the exit code. Each helper opens its own
 * ServerManager, reads or changes one configuration section or the site's application list, and
 * commits at once. A multi-step command such as AutoConfigure is therefore a series of separate
 * commits, and an exception partway through leaves the earlier steps in place. The composite
 * commands run removals before additions, so a rerun starts from a configuration without the
 * entries it is about to add.
 */
using System;
using Microsoft.Web.Administration;

namespace CSPIISConfigNet40
{
    class Program
    {
        /// <summary>
        /// Exit codes are 1 or 0 from the two query commands, 0 for any other recognised command
        /// that finishes, and -1 for an unknown command or any exception. A missing argument, such
        /// as AddApplication given only one path, raises IndexOutOfRangeException inside the try.
        /// It is then printed and returned as -1 like any other failure, and an empty args array
        /// fails the same way at args[0].
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                if (args[0] == "IsapiModuleEnabled")
                {
                    // The answer is reported only through the exit code, not on the console: 1
                    // when a global module named IsapiModule is found.
                    if (IsapiModuleEnabled()) return 1; else return 0;
                }
                else if (args[0] == "QueryApplication")
                {
                    // The 1 or 0 from QueryApplication becomes the exit code directly, so callers
                    // test for the application's presence by process result.
                    return QueryApplication(args[1]);
                }
                else if (args[0] == "AddApplication")
                {
                    AddApplication(args[1], args[2]);
                }
                else if (args[0] == "RemoveApplication")
                {
                    RemoveApplication(args[1]);
                }
                else if (args[0] == "AddGlobalMapping")
                {
                    AddGlobalMapping(args[1], args[2]);
                }
                else if (args[0] == "RemoveGlobalMapping")
                {
                    RemoveGlobalMapping(args[1]);
                }
                else if (args[0] == "AddLocalMapping")
                {
                    AddLocalMapping(args[1], args[2], args[3]);
                }
                else if (args[0] == "RemoveLocalMapping")
                {
                    RemoveLocalMapping(args[1], args[2]);
                }
                else if (args[0] == "RemoveLocalMappingByName")
                {
                    RemoveLocalMappingByName(args[1], args[2]);
                }
                else if (args[0] == "RemoveNativeModule")
                {
                    RemoveNativeModule(args[1]);
                }
                else if (args[0] == "RemoveNativeGlobalModule")
                {
                    RemoveNativeGlobalModule(args[1]);
                }
                else if (args[0] == "AddPermittedModule")
                {
                    AddPermittedModule(args[1]);
                }
                else if (args[0] == "RemovePermittedModule")
                {
                    RemovePermittedModule(args[1]);
                }
                else if (args[0] == "RemoveBinSegment")
                {
                    RemoveBinSegment();
                }
                else if (args[0] == "AutoConfigure")
                {
                    string instanceName = args[1];
                    string cspGatewayDir = args[2];
                    string installCacheDir = args[3];
                    // This runs the full sequence: all shared and instance entries are removed,
                    // then recreated for this instance.
                    ConfigureAll(instanceName, cspGatewayDir, installCacheDir);
                }
                else if (args[0] == "AutoConfigureInstance")
                {
                    string instanceName = args[1];
                    string installCacheDir = args[2];
                    // Removing first means the AddApplication for "/" + instanceName does not meet
                    // an existing application with the same path. No check is made there, and the
                    // shared /csp, /api and similar applications are left alone.
                    UnconfigureInstance(instanceName);
                    ConfigureInstance(installCacheDir, instanceName);
                }
                else if (args[0] == "AutoConfigureSA")
                {
                    string instanceName = args[1];
                    string cspGatewayDir = args[2];
                    string installCacheDir = args[3];
                    ConfigureSA(instanceName, cspGatewayDir, installCacheDir);
                }
                else if (args[0] == "RemoveInstance")
                {
                    string instanceName = args[1];
                    UnconfigureInstance(instanceName);
                }
                else if (args[0] == "RemoveInstanceSA")
                {
                    string instanceName = args[1];
                    // Only the instance root application and its location are cleared here, which
                    // are the two entries ConfigureSA creates for an instance.
                    RemoveApplication("/" + instanceName);
                    RemoveLocation("/" + instanceName);
                }
                
                else if (args[0] == "RemoveModules")
                {
                    string cspGatewayDir = args[1];
                    // Beyond the module entries, UnconfigureCommon also removes the shared /csp,
                    // /api, /oauth2, /isc and /ui applications and locations, and the bin hidden
                    // segment.
                    UnconfigureCommon(cspGatewayDir);
                }
                else if (args[0] == "RemoveModulesSA")
                {
                    string cspGatewayDir = args[1];
                    // Extensions are passed without the dot; RemoveGlobalMapping turns "cls" into
                    // the handler path "*.cls".
                    RemoveGlobalMapping("cls");
                    RemoveGlobalMapping("csp");
                    RemoveGlobalMapping("zen");
                    RemoveGlobalMapping("cxw");
                    RemoveNativeModule("CSPms");
                    RemoveNativeModule("CSPmsSys");
                    // RemoveNativeGlobalModule compares the whole image string, so the path is
                    // tried both with and without an added backslash. For cspGatewayDir "D:\gw\"
                    // the first pair gives "D:\gw\\CSPms.dll" and the second gives
                    // "D:\gw\CSPms.dll".
                    RemoveNativeGlobalModule(cspGatewayDir + "\\CSPms.dll");
                    RemoveNativeGlobalModule(cspGatewayDir + "\\CSPmsSys.dll");
                    RemoveNativeGlobalModule(cspGatewayDir + "CSPms.dll");
                    RemoveNativeGlobalModule(cspGatewayDir + "CSPmsSys.dll");
                }
                else
                {
                    // Command words are compared case-sensitively, so "autoconfigure" also lands
                    // here and yields -1 without touching configuration.
                    return -1;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Error: {0}", e.Message);
                return -1;
            }
        }

        /// <summary>
        /// The scan covers the globalModules collection as read through the Default Web Site's web
        /// configuration. It returns true at the first entry whose name is exactly IsapiModule, and
        /// false for an empty collection or no match.
        /// </summary>
        static private bool IsapiModuleEnabled()
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetWebConfiguration("Default Web Site");

            ConfigurationSection modulesSection =
                rootWebConfig.GetSection("system.webServer/globalModules");

            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            foreach (ConfigurationElement moduleItem in modulesCollection)
            {
                string name = moduleItem.GetAttribute("name").Value.ToString();
                if (name == "IsapiModule") return true;
            }
            return false;
        }

        static private bool NativeModuleEnabled(string module)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetWebConfiguration("Default Web Site");

            ConfigurationSection modulesSection =
                rootWebConfig.GetSection("system.webServer/globalModules");

            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            foreach (ConfigurationElement moduleItem in modulesCollection)
            {
                string image = moduleItem.GetAttribute("image").Value.ToString();
                if (module == image) return true;
            }
            return false;
        }

        /// <summary>
        /// The application is added under the Default Web Site with the given virtual path and
        /// physical folder, then committed. No existence check is made, which is why every caller
        /// first removes the same path.
        /// </summary>
        static private void AddApplication(string virtualDir, string physicalDir)
        {
            ServerManager iisManager = new ServerManager();
            iisManager.Sites["Default Web Site"].Applications.Add(virtualDir, physicalDir);
            iisManager.CommitChanges();
        }

        /// <summary>
        /// Returns 1 when some application path equals virtualDir exactly, including case,
        /// otherwise 0. Unlike RemoveApplication, the match is case-sensitive, so "/CSP" is not
        /// found when "/csp" exists; the index serves only as a found flag.
        /// </summary>
        static private int QueryApplication(string virtualDir)
        {
            int index = -1;
            int result = 0;
            ServerManager iisManager = new ServerManager();
            foreach (Application application in iisManager.Sites["Default Web Site"].Applications)
            {
                if (application.Path == virtualDir)
                {
                    index = (iisManager.Sites["Default Web Site"].Applications).IndexOf(application);
                }
            }
            if (index != -1) { result = 1; }
            return result;
        }

        /// <summary>
        /// The path match ignores case. The loop keeps the last matching index and removes that
        /// single entry after the loop, so the collection is not changed while it is being
        /// enumerated. The commit runs even when nothing matched, so removing an absent path
        /// succeeds and changes nothing.
        /// </summary>
        static private void RemoveApplication(string virtualDir)
        {
            int index = -1;
            ServerManager iisManager = new ServerManager();
            foreach (Application application in iisManager.Sites["Default Web Site"].Applications)
            {
                if (application.Path.ToUpper() == virtualDir.ToUpper())
                {
                    index = (iisManager.Sites["Default Web Site"].Applications).IndexOf(application);
                }
            }
            if (index != -1) { (iisManager.Sites["Default Web Site"].Applications).RemoveAt(index); }
            iisManager.CommitChanges();
        }

        /// <summary>
        /// Adds a server-wide handler in applicationHost configuration. For extension "csp" and
        /// module "CSPms", it creates name "CSPGateway_csp" and path "*.csp" for every verb, with
        /// no check that the file exists.
        /// </summary>
        static private void AddGlobalMapping(string extension, string module)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection handlersSection =
                rootWebConfig.GetSection("system.webServer/handlers");

            ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();

            ConfigurationElement addElement = handlersCollection.CreateElement();
            addElement["name"] = "CSPGateway_" + extension;
            addElement["path"] = "*." + extension;
            addElement["verb"] = "*";
            addElement["modules"] = module;
            addElement["resourceType"] = "Unspecified";
            // Index 0 puts the new handler ahead of all existing entries; IIS uses the first
            // handler whose path and verb match the request.
            handlersCollection.AddAt(0, addElement);

            serverManager.CommitChanges();
        }

        /// <summary>
        /// Matches the path "*." + extension exactly and case-sensitively, then removes at most one
        /// entry, the last match found. The commit runs even when nothing matched.
        /// </summary>
        static private void RemoveGlobalMapping(string extension)
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection handlersSection =
                rootWebConfig.GetSection("system.webServer/handlers");

            ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();

            foreach (ConfigurationElement handlerItem in handlersCollection)
            {
                if (((string)handlerItem["path"])==("*." + extension))
                {
                    index=handlersCollection.IndexOf(handlerItem);
                }
            }
            if (index != -1) { handlersCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Writes into a location path of applicationHost configuration, "Default Web Site" joined
        /// directly with location, so location must start with "/"; for example "/csp" gives
        /// "Default Web Site/csp". Unlike AddGlobalMapping, mapping is the full path pattern, such
        /// as "*" or "*.csp", not a bare extension.
        /// </summary>
        static private void AddLocalMapping(string mapping, string module, string location)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection handlersSection = rootWebConfig.GetSection("system.webServer/handlers", "Default Web Site" + location);

            ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();

            ConfigurationElement addElement = handlersCollection.CreateElement();
            // A pattern ending in ".cxw" gets a fixed name, so ConfigureSA's "*.cxw" handler is
            // named CSPGatewayManagement. Other patterns produce names like "CSPGateway_*.csp" or
            // "CSPGateway_*".
            if (mapping.EndsWith(".cxw"))
            {
                addElement["name"] = "CSPGatewayManagement";
            }
            else
            {
                addElement["name"] = "CSPGateway_" + mapping;
            }
            addElement["path"] = mapping;
            addElement["verb"] = "*";
            addElement["modules"] = module;
            addElement["resourceType"] = "Unspecified";
            handlersCollection.AddAt(0, addElement);

            serverManager.CommitChanges();
        }

        /// <summary>
        /// Despite the parameter name, extension must be the full stored pattern, such as "*.csp"
        /// or "*", because the whole path is compared, ignoring case.
        /// </summary>
        static private void RemoveLocalMapping(string extension, string location)
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection handlersSection = rootWebConfig.GetSection("system.webServer/handlers", "Default Web Site" + location);

            ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();

            foreach (ConfigurationElement handlerItem in handlersCollection)
            {
                if (((string)handlerItem["path"]).ToString().ToUpper() == (extension.ToUpper()))
                {
                    index = handlersCollection.IndexOf(handlerItem);
                }
            }
            if (index != -1) { handlersCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Matches handlers by name rather than path, ignoring case. This is the way to reach the
        /// "CSPGatewayManagement" entry, whose name does not follow the "CSPGateway_" + pattern
        /// form.
        /// </summary>
        static private void RemoveLocalMappingByName(string name, string location)
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection handlersSection = rootWebConfig.GetSection("system.webServer/handlers", "Default Web Site" + location);

            ConfigurationElementCollection handlersCollection = handlersSection.GetCollection();

            foreach (ConfigurationElement handlerItem in handlersCollection)
            {
                if (((string)handlerItem["name"]).ToString().ToUpper() == (name.ToUpper()))
                {
                    index = handlersCollection.IndexOf(handlerItem);
                }
            }
            if (index != -1) { handlersCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Drops the whole location block for "Default Web Site" + location, including any handler
        /// mappings AddLocalMapping placed there.
        /// </summary>
        static private void RemoveLocation(string location)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();
            rootWebConfig.RemoveLocationPath("Default Web Site" + location);
            serverManager.CommitChanges();
        }


        /// <summary>
        /// Registers a native module by name and DLL image at the head of globalModules. There is
        /// no duplicate check, so callers remove the same image first.
        /// </summary>
        static private void AddNativeGlobalModule(string name, string image)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection modulesSection =
                rootWebConfig.GetSection("system.webServer/globalModules");

            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            ConfigurationElement addElement = modulesCollection.CreateElement();
            addElement["name"] = name;
            addElement["image"] = image;
            modulesCollection.AddAt(0, addElement);

            serverManager.CommitChanges();
        }

        /// <summary>
        /// The image path comparison ignores case but covers the whole string, so separators must
        /// match exactly. Only the last matching entry is removed.
        /// </summary>
        static private void RemoveNativeGlobalModule(string image)
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection modulesSection =
                rootWebConfig.GetSection("system.webServer/globalModules");

            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            foreach (ConfigurationElement moduleItem in modulesCollection)
            {
                if (((string)moduleItem["image"]).ToString().ToUpper() == (image.ToUpper()))
                {
                    index = modulesCollection.IndexOf(moduleItem);
                }
            }
            if (index != -1) { modulesCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Only a name is added to the site-level modules list. Both callers run
        /// AddNativeGlobalModule with the same name just before this, so the entry refers to a
        /// global module that already exists.
        /// </summary>
        static private void AddNativeModule(string name)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection modulesSection =
                rootWebConfig.GetSection("system.webServer/modules");

            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            ConfigurationElement addElement = modulesCollection.CreateElement();
            addElement["name"] = name;
            modulesCollection.AddAt(0, addElement);

            serverManager.CommitChanges();
        }

        /// <summary>
        /// Matches by name, ignoring case, and removes only the last matching entry. The commit
        /// happens whether or not a match was found.
        /// </summary>
        static private void RemoveNativeModule(string name)
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection modulesSection =
                rootWebConfig.GetSection("system.webServer/modules");

            ConfigurationElementCollection modulesCollection = modulesSection.GetCollection();

            foreach (ConfigurationElement moduleItem in modulesCollection)
            {
                if (((string)moduleItem["name"]).ToString().ToUpper() == (name.ToUpper()))
                {
                    index = modulesCollection.IndexOf(moduleItem);
                }
            }
            if (index != -1) { modulesCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        

        /// <summary>
        /// Adds an allowed entry for the given path to the ISAPI and CGI restriction list, at index
        /// 0, without checking for an existing entry.
        /// </summary>
        static private void AddPermittedModule(string cspModule)
        {
            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection isapiCgiRestrictionSection =
                rootWebConfig.GetSection("system.webServer/security/isapiCgiRestriction");

            ConfigurationElementCollection isapiCgiRestrictionCollection = isapiCgiRestrictionSection.GetCollection();

            ConfigurationElement addElement = isapiCgiRestrictionCollection.CreateElement();
            addElement["path"] = cspModule;
            addElement["allowed"] = "true";
            isapiCgiRestrictionCollection.AddAt(0, addElement);

            serverManager.CommitChanges();
        }

        static private void RemovePermittedModule(string cspModule)
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection isapiCgiRestrictionSection =
                rootWebConfig.GetSection("system.webServer/security/isapiCgiRestriction");

            ConfigurationElementCollection isapiCgiRestrictionCollection = isapiCgiRestrictionSection.GetCollection();

            foreach (ConfigurationElement isapiCgiRestrictionItem in isapiCgiRestrictionCollection)
            {
                // This comparison is exact and case-sensitive, unlike the image comparison in
                // RemoveNativeGlobalModule, so the path must be passed in the same case it was
                // added.
                if (isapiCgiRestrictionItem["path"].ToString() == cspModule)
                {
                    index = isapiCgiRestrictionCollection.IndexOf(isapiCgiRestrictionItem);
                }
            }
            if (index != -1) { isapiCgiRestrictionCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        

        /// <summary>
        /// Removes the "bin" entry from requestFiltering's hiddenSegments, so request filtering no
        /// longer rejects URLs containing a bin segment. The value is lower-cased before comparing,
        /// so "BIN" also matches.
        /// </summary>
        static private void RemoveBinSegment()
        {
            int index = -1;

            ServerManager serverManager = new ServerManager();
            Configuration rootWebConfig = serverManager.GetApplicationHostConfiguration();

            ConfigurationSection requestFilteringSection = rootWebConfig.GetSection("system.webServer/security/requestFiltering");

            ConfigurationElementCollection hiddenSegmentsCollection = requestFilteringSection.GetCollection("hiddenSegments");

            foreach (ConfigurationElement hiddenSegmentItem in hiddenSegmentsCollection)
            {
                if (hiddenSegmentItem["segment"].ToString().ToLower() == "bin")
                {
                    index = hiddenSegmentsCollection.IndexOf(hiddenSegmentItem);
                }
            }
            if (index != -1) { hiddenSegmentsCollection.RemoveAt(index); }
            serverManager.CommitChanges();
        }

        /// <summary>
        /// Both unconfigure steps run before either configure step. ConfigureCommon recreates the
        /// shared modules and applications, and ConfigureInstance then adds the per-instance
        /// application.
        /// </summary>
        static private void ConfigureAll(string instanceName, string cspGatewayDir, string installCacheDir)
        {
            UnconfigureCommon(cspGatewayDir);
            UnconfigureInstance(instanceName);
            
            ConfigureCommon(cspGatewayDir, installCacheDir);
            ConfigureInstance(installCacheDir, instanceName);
        }

        /// <summary>
        /// The nested "/csp/bin" application is removed before "/csp". Every step tolerates a
        /// missing entry, so this can run on a site that was never configured.
        /// </summary>
        static private void UnconfigureCommon(string cspGatewayDir)
        {
            RemoveApplication("/csp/bin");
            RemoveApplication("/csp");
            RemoveApplication("/api");
            RemoveApplication("/oauth2");
            RemoveApplication("/isc");
            RemoveApplication("/ui");

            RemoveLocation("/csp");
            RemoveLocation("/api");
            RemoveLocation("/oauth2");
            RemoveLocation("/isc");
            RemoveLocation("/ui");

            RemoveNativeModule("CSPms");
            RemoveNativeModule("CSPmsSys");

            // Each image is tried with and without an added separator, because the stored path may
            // have been built from a directory given with or without a trailing backslash.
            RemoveNativeGlobalModule(cspGatewayDir + "\\CSPms.dll");
            RemoveNativeGlobalModule(cspGatewayDir + "\\CSPmsSys.dll");
            RemoveNativeGlobalModule(cspGatewayDir + "CSPms.dll");
            RemoveNativeGlobalModule(cspGatewayDir + "CSPmsSys.dll");
            RemoveNativeGlobalModule(cspGatewayDir + "\\CSPms.dll");

            // Runs last, after the applications, locations and modules are gone; the bin segment
            // stays removed until something adds it back.
            RemoveBinSegment();
        }

        static private void ConfigureCommon(string cspGatewayDir, string installCacheDir)
        {
            // Normalising the trailing separator lets the plain concatenation below form a valid
            // path. For example, "D:\gw" becomes "D:\gw\", then "D:\gw\CSPms.dll".
            if (!cspGatewayDir.EndsWith("\\")) { cspGatewayDir = cspGatewayDir + "\\"; }

            // The global module must exist before AddNativeModule references it by the same name.
            AddNativeGlobalModule("CSPms", cspGatewayDir + "CSPms.dll");
            AddNativeModule("CSPms");
            // All five applications share one physical folder, installCacheDir plus "\csp"; for
            // example, "D:\cache" gives "D:\cache\csp".
            AddApplication("/csp", installCacheDir + "\\csp");
            AddApplication("/api", installCacheDir + "\\csp");
            AddApplication("/oauth2", installCacheDir + "\\csp");
            AddApplication("/isc", installCacheDir + "\\csp");
            AddApplication("/ui", installCacheDir + "\\csp");

            // The pattern "*" sends every request path under each application to the CSPms module.
            // Each mapping lands in that application's location block, which UnconfigureCommon
            // later removes.
            AddLocalMapping("*", "CSPms", "/csp");
            AddLocalMapping("*", "CSPms", "/api");
            AddLocalMapping("*", "CSPms", "/oauth2");
            AddLocalMapping("*", "CSPms", "/isc");
            AddLocalMapping("*", "CSPms", "/ui");
        }

        /// <summary>
        /// For instanceName "abc", this removes the applications "/abc/csp/bin", "/abc/csp",
        /// "/abc/isc" and "/abc", deepest first. It then removes the matching location blocks.
        /// </summary>
        static private void UnconfigureInstance(string instanceName)
        {
            RemoveApplication("/" + instanceName + "/csp/bin");
            RemoveApplication("/" + instanceName + "/csp");
            RemoveApplication("/" + instanceName + "/isc");
            RemoveApplication("/" + instanceName);

            RemoveLocation("/" + instanceName + "/csp");
            RemoveLocation("/" + instanceName + "/isc");
            RemoveLocation("/" + instanceName);
        }

        static private void ConfigureInstance(string installCacheDir, string instanceName)
        {
            // This relies on the shared CSPms module already being configured. It adds one
            // application at "/" + instanceName, pointing to the same installCacheDir + "\csp"
            // folder as the shared applications.
            AddApplication("/" + instanceName, installCacheDir + "\\csp");
            AddLocalMapping("*", "CSPms", "/" + instanceName);
        }

        /// <summary>
        /// Sets up one instance application together with the CSPms module. The shared /csp, /api,
        /// /oauth2, /isc and /ui applications are left untouched.
        /// </summary>
        static private void ConfigureSA(string instanceName, string cspGatewayDir, string installCacheDir)
        {
            if (!cspGatewayDir.EndsWith("\\")) { cspGatewayDir = cspGatewayDir + "\\"; }
            
            RemoveApplication("/" + instanceName);
            RemoveLocation("/" + instanceName);

            RemoveNativeModule("CSPms");
            RemoveNativeModule("CSPmsSys");

            RemoveNativeGlobalModule(cspGatewayDir + "CSPms.dll");
            RemoveNativeGlobalModule(cspGatewayDir + "CSPmsSys.dll");
            // Because cspGatewayDir already ends in a backslash here, this also tries the form
            // with a doubled separator, such as "D:\gw\\CSPms.dll".
            RemoveNativeGlobalModule(cspGatewayDir + "\\CSPms.dll");

            AddNativeGlobalModule("CSPms", cspGatewayDir + "CSPms.dll");
            AddNativeModule("CSPms");

            // The physical folder is installCacheDir itself, not its "\csp" subfolder as in
            // ConfigureInstance.
            AddApplication("/" + instanceName, installCacheDir);

            // Four extension patterns are mapped instead of "*", so other requests under this
            // application keep the handlers inherited from the server.
            AddLocalMapping("*.csp", "CSPms", "/" + instanceName);
            AddLocalMapping("*.cls", "CSPms", "/" + instanceName);
            AddLocalMapping("*.zen", "CSPms", "/" + instanceName);
            AddLocalMapping("*.cxw", "CSPms", "/" + instanceName);
        }
            
    }
}
