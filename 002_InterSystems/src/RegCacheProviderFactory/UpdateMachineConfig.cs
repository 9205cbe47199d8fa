using System;
using System.Xml;
using System.Security.Permissions;
using System.Configuration;
using System.Linq;

namespace RegCacheProviderFactory
{
	class UpdateMachineConfig
	{
		static int Main(string[] args)
		{
			try 
			{ 
				AddCacheProviderEntry(); 
				return 0;
			}
			catch 
			{              
				// Any exception gives exit code -1; success gives 0.
				return -1; 
			}
		}

		[PermissionSet(SecurityAction.Demand,Name = "FullTrust")]
		public static void  AddCacheProviderEntry()
		{
			// Create a machine configuration stored in local memory.
			System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMachineConfiguration();

			// Map it to configuration file.
			System.Configuration.ConfigurationFileMap fileMap = new System.Configuration.ConfigurationFileMap(config.FilePath);

			// Open the mapped configuration file and retrieve
			// the saved settings.
			System.Configuration.Configuration mappedConfig = System.Configuration.ConfigurationManager.OpenMappedMachineConfiguration(fileMap);
            AppSettingsSection appSettingsSection = (AppSettingsSection)mappedConfig.GetSection("appSettings");
            bool save = false;
			// Mono's configuration API saves neither a widened allowExeDefinition nor the raw XML of
			// system.data (its handler is no ConfigurationSection), so the file is edited as XML.
			System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
			xDoc.Load(config.FilePath);
			// With MachineOnly, application configuration files cannot define appSettings;
			// widening it lets them override the machine values.
			if (appSettingsSection.SectionInformation.AllowExeDefinition == ConfigurationAllowExeDefinition.MachineOnly)
			{
				appSettingsSection.SectionInformation.AllowExeDefinition = ConfigurationAllowExeDefinition.MachineToApplication;
				((XmlElement)xDoc.SelectSingleNode("configuration/configSections/section[@name='appSettings']")).SetAttribute("allowExeDefinition", "MachineToApplication");
				save = true;
			}
			XmlNode dataSection = xDoc.SelectSingleNode("configuration/system.data");
			if (dataSection == null)
			{
				// no data section nothing to change
				return;
			}
			XmlElement dbProviders = null;
			foreach (XmlElement node in dataSection.ChildNodes)
			{
				if (node.Name == "DbProviderFactories")
				{
					dbProviders = node;
					break;
				}
			}
			foreach (XmlElement element in dbProviders.ChildNodes.Cast<XmlElement>().ToList())
			{
				// Let's see if it REALLY contains the old version?
				if (element.OuterXml.Contains("ad350a26c4a4447c"))
				{
					if (element.OuterXml.Contains("2.0.0.1"))
					{
						// Old version - remove this node.
						dbProviders.RemoveChild(element);
						save = true;
					}
					else
					{
						// Saving here keeps the appSettings change and a removed old entry when the
						// newer provider entry is already present.
						if (save)
							xDoc.Save(config.FilePath);
						// New config is already set
						return;
					}
				}
			}
			// Previous version removed now add new version
			XmlNode newChild = dbProviders.ChildNodes[0].CloneNode(true);
			newChild.Attributes[0].Value = "InterSystems Data Provider";
			newChild.Attributes[1].Value = "InterSystems.Data.CacheClient";
			newChild.Attributes[2].Value = "InterSystem .Net Data Provider";

			newChild.Attributes[3].Value =
				"InterSystems.Data.CacheClient.CacheFactory" +
				", Intersystems.Data.CacheClient" +
				", Version=2.0.0.2" +
				", Culture=neutral" +
				", PublicKeyToken=ad350a26c4a4447c";
			dbProviders.AppendChild(newChild);
			xDoc.Save(config.FilePath);
			// Discards the cached section so this process rereads the saved file.
			ConfigurationManager.RefreshSection("system.data");
		}
	}
}
