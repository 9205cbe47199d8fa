// Stand-in for IIS's Microsoft.Web.Administration, not that library: only the types and members
// that 003_CSPIISConfigNet40/src/Program.cs calls, written from those calls.
// The configuration lives in the applicationHost.config file that the environment variable
// IIS_APPLICATIONHOST_CONFIG names (unset: applicationHost.config in the current directory). While
// that file does not exist, the plain applicationHost.config of this folder (embedded) is the start.
// CommitChanges writes the file, so each run sees what the runs before it committed.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        readonly string path;
        internal readonly XmlDocument Document = new XmlDocument();
        SiteCollection sites;

        public ServerManager()
        {
            path = System.Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG") ?? "applicationHost.config";
            if (File.Exists(path))
                Document.Load(path);
            else
                using (Stream plain = typeof(ServerManager).Assembly.GetManifestResourceStream("applicationHost.config"))
                    Document.Load(plain);
        }

        public SiteCollection Sites => sites ?? (sites = new SiteCollection(Document));

        public Configuration GetApplicationHostConfiguration() => new Configuration(Document, null);

        /// <summary>The site's view: the server level's settings with the site's location over them.</summary>
        public Configuration GetWebConfiguration(string siteName) => new Configuration(Document, siteName);

        public void CommitChanges() => Document.Save(path);

        /// <summary>The element at a slash-separated path below parent, made on the way when create is set.</summary>
        internal static XmlElement Find(XmlElement parent, string path, bool create)
        {
            foreach (string name in path.Split('/'))
            {
                if (parent == null) return null;
                XmlElement child = parent[name];
                if (child == null && create)
                    child = (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
                parent = child;
            }
            return parent;
        }
    }

    public class SiteCollection
    {
        readonly List<Site> sites = new List<Site>();

        internal SiteCollection(XmlDocument document)
        {
            XmlElement list = ServerManager.Find(document.DocumentElement, "system.applicationHost/sites", false);
            if (list != null)
                foreach (XmlElement site in list.SelectNodes("site"))
                    sites.Add(new Site(site));
        }

        /// <summary>Null when no site has that name.</summary>
        public Site this[string name] => sites.FirstOrDefault(s => s.Element.GetAttribute("name") == name);
    }

    public class Site
    {
        internal readonly XmlElement Element;
        ApplicationCollection applications;

        internal Site(XmlElement element) { Element = element; }

        public ApplicationCollection Applications => applications ?? (applications = new ApplicationCollection(Element));
    }

    public class ApplicationCollection : IEnumerable<Application>
    {
        readonly XmlElement site;
        readonly List<Application> items = new List<Application>();

        internal ApplicationCollection(XmlElement site)
        {
            this.site = site;
            foreach (XmlElement application in site.SelectNodes("application"))
                items.Add(new Application(application));
        }

        /// <summary>An application whose root virtual directory points at physicalPath.</summary>
        public Application Add(string path, string physicalPath)
        {
            XmlElement element = site.OwnerDocument.CreateElement("application");
            element.SetAttribute("path", path);
            XmlElement directory = (XmlElement)element.AppendChild(site.OwnerDocument.CreateElement("virtualDirectory"));
            directory.SetAttribute("path", "/");
            directory.SetAttribute("physicalPath", physicalPath);
            site.InsertAfter(element, items.Count > 0 ? items[items.Count - 1].Element : null);
            Application application = new Application(element);
            items.Add(application);
            return application;
        }

        public int IndexOf(Application application) => items.IndexOf(application);

        public void RemoveAt(int index)
        {
            site.RemoveChild(items[index].Element);
            items.RemoveAt(index);
        }

        public IEnumerator<Application> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Application
    {
        internal readonly XmlElement Element;

        internal Application(XmlElement element) { Element = element; }

        public string Path => Element.GetAttribute("path");
    }

    /// <summary>The server level (locationPath null) or the level of a location path such as "Default Web Site/csp".</summary>
    public class Configuration
    {
        readonly XmlDocument document;
        readonly string locationPath;

        internal Configuration(XmlDocument document, string locationPath)
        {
            this.document = document;
            this.locationPath = locationPath;
        }

        public ConfigurationSection GetSection(string sectionPath) => GetSection(sectionPath, locationPath);

        public ConfigurationSection GetSection(string sectionPath, string locationPath) => new ConfigurationSection(document, sectionPath, locationPath);

        public void RemoveLocationPath(string locationPath)
        {
            foreach (XmlElement location in document.DocumentElement.SelectNodes("location").OfType<XmlElement>().ToList())
                if (location.GetAttribute("path") == locationPath)
                    document.DocumentElement.RemoveChild(location);
        }
    }

    public class ConfigurationSection
    {
        readonly XmlDocument document;
        readonly string path;
        readonly string locationPath;

        internal ConfigurationSection(XmlDocument document, string path, string locationPath)
        {
            this.document = document;
            this.path = path;
            this.locationPath = locationPath;
        }

        /// <summary>The section's own entries, e.g. the add elements of system.webServer/handlers.</summary>
        public ConfigurationElementCollection GetCollection() => new ConfigurationElementCollection(document, path, locationPath);

        /// <summary>The entries of a child element of the section, e.g. hiddenSegments of requestFiltering.</summary>
        public ConfigurationElementCollection GetCollection(string elementName) => new ConfigurationElementCollection(document, path + "/" + elementName, locationPath);
    }

    /// <summary>
    /// The entries seen at one level: the server level's, then those of each location enclosing this
    /// level's path, shortest first, each level's add, remove and clear elements applied in order.
    /// Changes are written at this level only; removing an inherited entry writes a remove element
    /// keyed by the entry's first attribute.
    /// </summary>
    public class ConfigurationElementCollection : IEnumerable<ConfigurationElement>
    {
        readonly XmlDocument document;
        readonly string path;
        readonly string locationPath;
        readonly List<ConfigurationElement> items = new List<ConfigurationElement>();

        internal ConfigurationElementCollection(XmlDocument document, string path, string locationPath)
        {
            this.document = document;
            this.path = path;
            this.locationPath = locationPath;
            List<XmlElement> levels = new List<XmlElement> { ServerManager.Find(document.DocumentElement, path, false) };
            if (locationPath != null)
                levels.AddRange(Locations()
                    .Where(l => locationPath == l.GetAttribute("path") || locationPath.StartsWith(l.GetAttribute("path") + "/"))
                    .OrderBy(l => l.GetAttribute("path").Length)
                    .Select(l => ServerManager.Find(l, path, false)));
            foreach (XmlElement level in levels.Where(l => l != null))
                foreach (XmlElement entry in level.ChildNodes.OfType<XmlElement>())
                {
                    if (entry.Name == "clear")
                        items.Clear();
                    else if (entry.Name == "remove")
                        items.RemoveAll(i => i.Element.GetAttribute(entry.Attributes[0].Name) == entry.Attributes[0].Value);
                    else if (entry.Name == "add")
                        items.Add(new ConfigurationElement(entry));
                }
        }

        IEnumerable<XmlElement> Locations() => document.DocumentElement.SelectNodes("location").OfType<XmlElement>();

        /// <summary>This level's section element, made (with its location) when missing.</summary>
        XmlElement Own()
        {
            XmlElement parent = document.DocumentElement;
            if (locationPath != null)
            {
                parent = Locations().FirstOrDefault(l => l.GetAttribute("path") == locationPath);
                if (parent == null)
                {
                    parent = (XmlElement)document.DocumentElement.AppendChild(document.CreateElement("location"));
                    parent.SetAttribute("path", locationPath);
                }
            }
            return ServerManager.Find(parent, path, true);
        }

        public ConfigurationElement CreateElement() => new ConfigurationElement(document.CreateElement("add"));

        /// <summary>Written before the entry now at index when that one is of this level, else after this level's entries.</summary>
        public void AddAt(int index, ConfigurationElement element)
        {
            XmlElement own = Own();
            if (index < items.Count && items[index].Element.ParentNode == own)
                own.InsertBefore(element.Element, items[index].Element);
            else
                own.AppendChild(element.Element);
            items.Insert(index, element);
        }

        public int IndexOf(ConfigurationElement element) => items.IndexOf(element);

        public void RemoveAt(int index)
        {
            XmlElement entry = items[index].Element;
            XmlElement own = Own();
            if (entry.ParentNode == own)
                own.RemoveChild(entry);
            else
            {
                XmlElement remove = (XmlElement)own.AppendChild(document.CreateElement("remove"));
                remove.SetAttribute(entry.Attributes[0].Name, entry.Attributes[0].Value);
            }
            items.RemoveAt(index);
        }

        public IEnumerator<ConfigurationElement> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One entry; its attributes are kept as strings.</summary>
    public class ConfigurationElement
    {
        internal readonly XmlElement Element;

        internal ConfigurationElement(XmlElement element) { Element = element; }

        /// <summary>Null when the attribute is not set.</summary>
        public object this[string attributeName]
        {
            get => Element.HasAttribute(attributeName) ? Element.GetAttribute(attributeName) : null;
            set => Element.SetAttribute(attributeName, value.ToString());
        }

        public ConfigurationAttribute GetAttribute(string attributeName) => new ConfigurationAttribute(this[attributeName]);
    }

    public class ConfigurationAttribute
    {
        internal ConfigurationAttribute(object value) { Value = value; }

        public object Value { get; }
    }
}
