// Stand-in for the database server, not the project's code.
// The persistent classes it serves to object bindings, read from BindingsClasses.json beside the
// program, and their class definitions written in the two forms the client's metadata readers
// take (ObjBind/MetaInfo): "genwd" (GenClassDef, GenPropDef, GenMethodDef, GenArgDef), which the
// proxy generator reads, and "gru" (GenRuntimeClassDef), with which a generated proxy checks
// itself against the server. Both forms are keyword lists: a list item holding 1 marks the list of
// classes; an empty item (bytes 2,1) opens a nested collection and a lone byte 1 ends one.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace StandInServer
{
    internal sealed class BindArg
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool ByRef { get; set; }
        public bool HasDefault { get; set; }
    }

    internal sealed class BindBody
    {
        public string Template { get; set; }
        public List<string> Sum { get; set; }
        public bool ExtentCount { get; set; }
    }

    internal sealed class BindMethod
    {
        public string Name { get; set; }
        public string Returns { get; set; }
        public bool ClassMethod { get; set; }
        public bool System { get; set; }
        public List<BindArg> Args { get; set; } = new List<BindArg>();
        public BindBody Body { get; set; }
        public string Description { get; set; }
    }

    internal sealed class BindProperty
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Collection { get; set; }        // null, "list" or "array"
        public string Description { get; set; }

        internal int Slot;                            // the slot the client's cache info names

        internal bool IsStream { get { return Collection == null && BindingsClasses.IsStreamClass(Type); } }
        internal bool IsLiteral { get { return Collection == null && BindingsClasses.SrvType(Type) != SrvTypes.Handle && !IsStream; } }
    }

    internal sealed class BindClass
    {
        public string Name { get; set; }
        public string Super { get; set; }
        public string Description { get; set; }
        public List<BindProperty> Properties { get; set; } = new List<BindProperty>();
        public List<BindMethod> Methods { get; set; } = new List<BindMethod>();

        internal BindProperty Property(string name)
        {
            foreach (BindProperty p in Properties) if (p.Name == name) return p;
            return null;
        }

        internal BindMethod Method(string name)
        {
            foreach (BindMethod m in Methods) if (m.Name == name) return m;
            return null;
        }
    }

    internal sealed class BindClassFile
    {
        public List<BindClass> Classes { get; set; } = new List<BindClass>();
    }

    /// <summary>Server type codes of the keyword metadata (the client's SrvTypeId).</summary>
    internal static class SrvTypes
    {
        internal const int Void = 0, Binary = 2, Boolean = 3, Date = 4, Handle = 6, BinaryStream = 7,
            CharacterStream = 8, Integer = 9, Varchar = 11, Time = 13, TimeStamp = 14, Numeric = 15,
            Double = 16, Status = 17, List = 18, Currency = 19, Decimal = 20;
    }

    internal static class BindingsClasses
    {
        private static readonly Dictionary<string, BindClass> classes = new Dictionary<string, BindClass>(StringComparer.Ordinal);

        internal static void Load()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "BindingsClasses.json");
            BindClassFile file = JsonSerializer.Deserialize<BindClassFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            foreach (BindClass c in file.Classes)
            {
                if (c.Super == null) c.Super = "%Library.Persistent";
                int slot = 1;
                foreach (BindProperty p in c.Properties)
                {
                    p.Type = FullName(p.Type);
                    // an object-valued property takes two slots, as the server keeps its id and
                    // its oref; the client's cache info names the second
                    p.Slot = p.IsLiteral ? slot : slot + 1;
                    slot += p.IsLiteral ? 1 : 2;
                }
                foreach (BindMethod m in c.Methods)
                {
                    if (m.Returns != null) m.Returns = FullName(m.Returns);
                    foreach (BindArg a in m.Args) a.Type = FullName(a.Type);
                }
                AddSystemMethods(c);
                classes[c.Name] = c;
            }
        }

        /// <summary>The persistence methods every persistent class has from %Library.Persistent.</summary>
        private static void AddSystemMethods(BindClass c)
        {
            // %New is listed with no argument here, while %Library.Persistent's %New takes an
            // optional initial value that it hands to %OnNew.
            c.Methods.Add(new BindMethod { Name = "%New", Returns = c.Name, ClassMethod = true, System = true });
            c.Methods.Add(new BindMethod
            {
                Name = "%OpenId", Returns = c.Name, ClassMethod = true, System = true,
                Args = new List<BindArg>
                {
                    new BindArg { Name = "id", Type = "%Library.String" },
                    new BindArg { Name = "concurrency", Type = "%Library.Integer", HasDefault = true },
                    new BindArg { Name = "sc", Type = "%Library.Status", ByRef = true, HasDefault = true }
                }
            });
            c.Methods.Add(new BindMethod
            {
                Name = "%Open", Returns = c.Name, ClassMethod = true, System = true,
                Args = new List<BindArg>
                {
                    new BindArg { Name = "oid", Type = "%Library.Binary" },
                    new BindArg { Name = "concurrency", Type = "%Library.Integer", HasDefault = true },
                    new BindArg { Name = "sc", Type = "%Library.Status", ByRef = true, HasDefault = true }
                }
            });
            c.Methods.Add(new BindMethod
            {
                Name = "%ExistsId", Returns = "%Library.Boolean", ClassMethod = true, System = true,
                Args = new List<BindArg> { new BindArg { Name = "id", Type = "%Library.String" } }
            });
            // Only the id is declared here, while the %DeleteId of %Library.Persistent also takes
            // an optional concurrency argument.
            c.Methods.Add(new BindMethod
            {
                Name = "%DeleteId", Returns = "%Library.Status", ClassMethod = true, System = true,
                Args = new List<BindArg> { new BindArg { Name = "id", Type = "%Library.String" } }
            });
        }

        internal static BindClass Get(string name)
        {
            BindClass c;
            return name != null && classes.TryGetValue(name, out c) ? c : null;
        }

        internal static string FullName(string type)
        {
            if (type != null && type.StartsWith("%", StringComparison.Ordinal) && type.IndexOf('.') < 0)
                return "%Library." + type.Substring(1);
            return type;
        }

        internal static bool IsStreamClass(string type)
        {
            // Only the four global stream classes count as streams here. The server also has file
            // streams, such as %Stream.FileCharacter and %Stream.FileBinary, which this stub
            // treats as object classes: SrvType gives them Handle.
            return type == "%Stream.GlobalCharacter" || type == "%Library.GlobalCharacterStream"
                || type == "%Stream.GlobalBinary" || type == "%Library.GlobalBinaryStream";
        }

        internal static bool IsBinaryStreamClass(string type)
        {
            return type == "%Stream.GlobalBinary" || type == "%Library.GlobalBinaryStream";
        }

        internal static int SrvType(string type)
        {
            switch (type)
            {
                case null: return SrvTypes.Void;
                case "%Library.String": case "%Library.Name": case "%Library.CacheString": return SrvTypes.Varchar;
                case "%Library.Integer": return SrvTypes.Integer;
                case "%Library.Double": case "%Library.Float": return SrvTypes.Double;
                case "%Library.Numeric": return SrvTypes.Numeric;
                case "%Library.Decimal": return SrvTypes.Decimal;
                case "%Library.Currency": return SrvTypes.Currency;
                case "%Library.Boolean": return SrvTypes.Boolean;
                case "%Library.Date": return SrvTypes.Date;
                case "%Library.Time": return SrvTypes.Time;
                case "%Library.TimeStamp": return SrvTypes.TimeStamp;
                case "%Library.Binary": return SrvTypes.Binary;
                case "%Library.Status": return SrvTypes.Status;
                case "%Library.List": return SrvTypes.List;
                case "%Stream.GlobalCharacter": case "%Library.GlobalCharacterStream": return SrvTypes.CharacterStream;
                case "%Stream.GlobalBinary": case "%Library.GlobalBinaryStream": return SrvTypes.BinaryStream;
                // Every type not named above is reported as an object handle. So server datatypes
                // such as %Library.BigInt, %Library.SmallInt and %Library.TinyInt come out as
                // Handle here, where the server treats them as literal datatypes.
                default: return SrvTypes.Handle;
            }
        }

        // ------------------------------------------------------------ checksums

        /// <summary>A checksum of a definition's text: the same definition gives the same number in
        /// both forms, a changed one another. Kept below 2^31, as the generated proxies hold
        /// method checksums as int.</summary>
        private static long CheckSum(string text)
        {
            uint h = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                h ^= b;
                h *= 16777619;
            }
            return h & 0x7FFFFFFF;
        }

        private static long CheckSum(BindClass c) { return CheckSum("class|" + c.Name + "|" + c.Super); }

        private static long CheckSum(BindProperty p) { return CheckSum("property|" + p.Name + "|" + p.Type + "|" + p.Collection + "|" + p.Slot); }

        private static long CheckSum(BindMethod m)
        {
            StringBuilder sb = new StringBuilder("method|" + m.Name + "|" + m.Returns + "|" + m.ClassMethod);
            foreach (BindArg a in m.Args) sb.Append("|" + a.Name + ":" + a.Type + ":" + a.ByRef + ":" + a.HasDefault);
            return CheckSum(sb.ToString());
        }

        // ------------------------------------------------------------ the keyword form

        private static ListWriter Key(ListWriter w, int keyword) { return w.Set(keyword); }
        private static ListWriter OpenColn(ListWriter w, int keyword) { return w.Null().Set(keyword); }
        private static ListWriter EndColn(ListWriter w) { return w.Undefined(); }

        /// <summary>The definitions of the named classes, in the form asked for ("genwd" or "gru"),
        /// as the reply of BuildMetaInfo. A class the server lacks is null and sets missing.</summary>
        internal static ListWriter BuildMetaInfo(List<string> names, string format, out string missing)
        {
            missing = null;
            ListWriter w = new ListWriter();
            Key(w, 1);                               // the list of classes
            HashSet<string> done = new HashSet<string>();
            foreach (string name in names)
            {
                if (!done.Add(name)) continue;       // a class named twice is described once
                BindClass c = Get(name);
                if (c == null)
                {
                    missing = name;
                    return null;
                }
                if (format == "gru")
                    WriteRuntimeClass(w, c);
                else
                    WriteClass(w, c);
            }
            EndColn(w);
            return w;
        }

        private static void WriteClass(ListWriter w, BindClass c)
        {
            w.Set("class").Set(c.Name);
            Key(w, 12).Set(1);                       // persistent
            Key(w, 13).Set(c.Super);
            if (c.Description != null) Key(w, 122).Set(c.Description);
            Key(w, 126).Set(false);
            Key(w, 99).Set(CheckSum(c));
            OpenColn(w, 2);
            foreach (BindProperty p in c.Properties) WriteProperty(w, p);
            EndColn(w);
            OpenColn(w, 3);
            foreach (BindMethod m in c.Methods) WriteMethod(w, m);
            EndColn(w);
            EndColn(w);
        }

        private static void WriteProperty(ListWriter w, BindProperty p)
        {
            w.Set("property").Set(p.Name);
            if (p.Collection != null)
            {
                Key(w, 21).Set(p.Collection == "list" ? "%Collection.ListOfDT" : "%Collection.ArrayOfDT");
                Key(w, 22).Set(SrvTypes.Handle);
                Key(w, 23).Set(p.Collection == "list" ? 2 : 1);
                Key(w, 24).Set(p.Type);
                Key(w, 25).Set(SrvType(p.Type));
            }
            else
            {
                Key(w, 21).Set(p.Type);
                Key(w, 22).Set(SrvType(p.Type));
            }
            Key(w, 26).Set(p.Slot);
            Key(w, 27).Set(true);                    // getter
            Key(w, 28).Set(true);                    // its value may be cached
            Key(w, 29).Set(true);                    // setter
            Key(w, 30).Set(true);
            Key(w, 99).Set(CheckSum(p));
            if (p.Description != null) Key(w, 123).Set(p.Description);
            Key(w, 127).Set(false);
            EndColn(w);
        }

        private static void WriteMethod(ListWriter w, BindMethod m)
        {
            w.Set("method").Set(m.Name);
            if (m.Returns != null)
            {
                Key(w, 41).Set(m.Returns);
                Key(w, 42).Set(SrvType(m.Returns));
            }
            Key(w, 46).Set(m.ClassMethod);
            int firstDefault = 0;                    // 1-based; 0: no argument has a default
            for (int i = 0; i < m.Args.Count; i++)
                if (m.Args[i].HasDefault) { firstDefault = i + 1; break; }
            Key(w, 47).Set(firstDefault);
            Key(w, 99).Set(CheckSum(m));
            Key(w, 118).Set(false);
            if (m.Description != null) Key(w, 124).Set(m.Description);
            Key(w, 128).Set(m.System);
            if (m.Args.Count > 0)
            {
                OpenColn(w, 4);
                for (int i = 0; i < m.Args.Count; i++)
                {
                    BindArg a = m.Args[i];
                    w.Set("argument").Set(a.Name);
                    Key(w, 51).Set(a.Type);
                    Key(w, 52).Set(SrvType(a.Type));
                    Key(w, 56).Set(i);
                    Key(w, 57).Set(a.ByRef);
                    Key(w, 58).Set(a.HasDefault);
                    EndColn(w);
                }
                EndColn(w);
            }
            EndColn(w);
        }

        private static void WriteRuntimeClass(ListWriter w, BindClass c)
        {
            w.Set("class").Set(c.Name);
            Key(w, 99).Set(CheckSum(c));
            OpenColn(w, 2);
            foreach (BindProperty p in c.Properties)
            {
                w.Set("property").Set(p.Name);
                Key(w, 26).Set(p.Slot);
                Key(w, 28).Set(true);
                Key(w, 30).Set(true);
                Key(w, 99).Set(CheckSum(p));
                EndColn(w);
            }
            EndColn(w);
            OpenColn(w, 3);
            foreach (BindMethod m in c.Methods)
            {
                w.Set("method").Set(m.Name);
                Key(w, 99).Set(CheckSum(m));
                EndColn(w);
            }
            EndColn(w);
            EndColn(w);
        }
    }
}
