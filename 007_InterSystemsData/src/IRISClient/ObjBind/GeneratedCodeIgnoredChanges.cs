/*
 * Records which members of generated proxy classes (properties, methods and queries) to leave
 * alone, read by XmlSerializer from an IgnoreChanges element holding ProxyClass entries. Each
 * ProxyClassInfo keeps its serialized All* lists and, once Init runs, splits them into exact-name
 * lists and suffix-wildcard lists used for lookup. Init must run after deserialization and before
 * any Find or Ignore call, because the split lists and AnyClass are built only there. A class
 * named "*" becomes AnyClass, and the outer Find methods apply its entries to members of every
 * class.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace InterSystems.Data.IRISClient.ObjBind
{
  [XmlType(TypeName = "IgnoreChanges")]
  public class GeneratedCodeIgnoredChanges
  {
    /// <summary>
    /// Ignore rules for one class; its private lookup lists stay null until Init is called.
    /// </summary>
    public class ProxyClassInfo
    {
      private void InitCollection(List<string> allItems, List<string> items, List<string> wildcardItems)
      {
        if (allItems == null) return;
        foreach (string s in allItems)
        {
          AddItem(s, null, items, wildcardItems);
        }
      }

      /// <summary>
      /// InitCollection passes allItems as null so an entry read from XML is sorted without being
      /// appended again to the list it came from. A leading star marks a suffix pattern, so "*Id"
      /// is stored as "Id".
      /// </summary>
      private void AddItem(string s, List<string> allItems, List<string> items, List<string> wildcardItems)
      {
        if (allItems != null)
        {
          allItems.Add(s);
        }
        if (s.StartsWith("*"))
        {
          wildcardItems.Add(s.Substring(1));
          return;
        }
        items.Add(s);
      }

      internal void Init()
      {
        Properties = new List<string>();
        WildcardProperties = new List<string>();
        Methods = new List<string>();
        WildcardMethods = new List<string>();
        Queries = new List<string>();
        WildcardQueries = new List<string>();
        InitCollection(AllProperties, Properties, WildcardProperties);
        InitCollection(AllMethods, Methods, WildcardMethods);
        InitCollection(AllQueries, Queries, WildcardQueries);
      }

      /// <summary>
      /// An entry that is exactly "*" matches any name.
      /// </summary>
      private bool Find(List<string> coln, string name)
      {
        foreach (String s in coln)
        {
          if (s == name || s == "*") return true;
        }
        return false;
      }

      /// <summary>
      /// Suffix match: a stored "Id" matches "UserId" but not "IdKey".
      /// </summary>
      private bool WildcardFind(List<string> coln, string name)
      {
        foreach (String s in coln)
        {
          if (name.EndsWith(s)) return true;
        }
        return false;
      }

      /// <summary>
      /// Wildcard patterns are checked first, then exact names.
      /// </summary>
      public bool FindProperty(string name)
      {
        return WildcardFind(WildcardProperties, name) || Find(Properties, name);
      }

      public bool FindMethod(string name)
      {
        return WildcardFind(WildcardMethods, name) || Find(Methods, name);
      }

      public bool FindQuery(string name)
      {
        return WildcardFind(WildcardQueries, name) || Find(Queries, name);
      }

      /// <summary>
      /// Also appends to the serialized list, so XML serialization includes the new entry.
      /// </summary>
      public void AddProperty(string propertyName)
      {
        AddItem(propertyName, AllProperties, Properties, WildcardProperties);
      }

      public void AddMethod(string methodName)
      {
        AddItem(methodName, AllMethods, Methods, WildcardMethods);
      }

      public void AddQuery(string queryName)
      {
        AddItem(queryName, AllQueries, Queries, WildcardQueries);
      }

      public string Name;

      [XmlArray("Methods")]
      [XmlArrayItem("Method")]
      public List<string> AllMethods = new List<string>();

      [XmlArray("Properties"), XmlArrayItem("Property")]
      public List<string> AllProperties = new List<string>();

      [XmlArray("Queries"), XmlArrayItem("Query")]
      public List<string> AllQueries = new List<string>();

      [XmlIgnore]
      private List<string> Methods;

      [XmlIgnore]
      private List<string> WildcardMethods;

      [XmlIgnore]
      private List<string> Properties;

      [XmlIgnore]
      private List<string> WildcardProperties;

      [XmlIgnore]
      private List<string> Queries;

      [XmlIgnore]
      private List<string> WildcardQueries;
    }

    [XmlArrayItem("ProxyClass")]
    public List<ProxyClassInfo> Classes;

    /// <summary>
    /// Name of the class entry whose rules apply to every class.
    /// </summary>
    private const string AnyClassName = "*";

    [XmlIgnore]
    private ProxyClassInfo AnyClass;

    /// <summary>
    /// Linear search by exact name that returns null when no entry matches. Classes must be
    /// non-null, which Init ensures.
    /// </summary>
    public ProxyClassInfo GetProxyInfo(string className)
    {
      foreach (ProxyClassInfo pci in Classes)
      {
        if (pci.Name == className) return pci;
      }
      return null;
    }

    /// <summary>
    /// A new entry is initialised at once so its lookups work. Creating the "*" class also sets
    /// AnyClass.
    /// </summary>
    public ProxyClassInfo GetOrAddProxyInfo(string className)
    {
      ProxyClassInfo pci = GetProxyInfo(className);
      if (pci == null)
      {
        pci = new ProxyClassInfo();
        pci.Name = className;
        pci.Init();
        Classes.Add(pci);
        if (className == AnyClassName)
        {
          AnyClass = pci;
        }
      }
      return pci;
    }

    /// <summary>
    /// Adds the name only when it does not already match in this class, including through one of
    /// the class's own wildcards. AnyClass rules are not consulted here.
    /// </summary>
    public void IgnoreProperty(string className, string propertyName)
    {
      ProxyClassInfo pci = GetOrAddProxyInfo(className);
      if (!pci.FindProperty(propertyName))
      {
        pci.AddProperty(propertyName);
      }
    }

    public void IgnoreMethod(string className, string methodName)
    {
      ProxyClassInfo pci = GetOrAddProxyInfo(className);
      if (!pci.FindMethod(methodName))
      {
        pci.AddMethod(methodName);
      }
    }

    public void IgnoreQuery(string className, string queryName)
    {
      ProxyClassInfo pci = GetOrAddProxyInfo(className);
      if (!pci.FindQuery(queryName))
      {
        pci.AddQuery(queryName);
      }
    }

    /// <summary>
    /// proxyInfo may be null, for example from GetProxyInfo on an unknown class. In that case only
    /// the AnyClass rules decide.
    /// </summary>
    public bool FindProperty(ProxyClassInfo proxyInfo, string name)
    {
      return AnyClass != null && AnyClass.FindProperty(name) || (proxyInfo != null && proxyInfo.FindProperty(name));
    }

    public bool FindMethod(ProxyClassInfo proxyInfo, string name)
    {
      return AnyClass != null && AnyClass.FindMethod(name) || (proxyInfo != null && proxyInfo.FindMethod(name));
    }

    public bool FindQuery(ProxyClassInfo proxyInfo, string name)
    {
      return AnyClass != null && AnyClass.FindQuery(name) || (proxyInfo != null && proxyInfo.FindQuery(name));
    }

    /// <summary>
    /// With no Classes, it only creates an empty list. Otherwise it rebuilds each class's lookup
    /// lists and then locates the "*" entry.
    /// </summary>
    public void Init()
    {
      if (Classes == null)
      {
        Classes = new List<ProxyClassInfo>();
        return;
      }
      foreach (ProxyClassInfo pci in Classes) pci.Init();
      AnyClass = GetProxyInfo(AnyClassName);
    }
  }
}
