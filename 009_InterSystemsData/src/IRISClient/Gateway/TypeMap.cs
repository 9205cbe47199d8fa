/*
 * Translates type names between .NET, IRIS class types (the % names) and JVM-style array
 * descriptors, and finds the types a .NET class exposes through its public surface. The static
 * constructor fills a .NET-to-IRIS table (types), an IRIS-to-.NET table (dotNetTypes) and a
 * default exclusion list. getDependencies walks public methods, fields and properties, unwraps
 * array, pointer and by-ref types to their element type, and keeps only non-generic types that are
 * not .NET data types and whose full names are not excluded. GetDotNetType and
 * GetDotNetArrayRepresentation convert in opposite directions between descriptors such as
 * "[Ljava.lang.String;" and names such as "System.String[]".
 */
using System;
using System.Collections;
using System.Reflection;

namespace InterSystems.Data.IRISClient.Gateway
{
	internal class TypeMap
    {

        /// <summary>
        /// Keys are C# aliases and System type names; values are IRIS class names, e.g.
        /// "System.Int64" maps to "%Integer".
        /// </summary>
        private static Hashtable types;
        private static Hashtable dotNetTypes;
        private static ArrayList exclusions;

        internal static Hashtable IRISTypes
        {
            get
            {
                // initTypes runs on every read, so each access installs and returns a newly built
                // table; changes a caller makes to a returned table do not reach later reads.
                initTypes();
                return TypeMap.types;
            }
        }

        internal static ArrayList InitialExclusions
        {
            get
            {
                // Returns a shallow copy, so a caller can add exclusions for one getDependencies
                // call without altering the shared default list.
                return (ArrayList)exclusions.Clone();
            }
        }

        internal static string getDotNetType(string cosType)
        {
            // Falls back to the input when no mapping exists, e.g. "%Integer" gives "System.Int32"
            // but "%Numeric" comes back as "%Numeric".
            string result = (string)dotNetTypes[cosType];
            return result == null ? cosType : result;
        }

        internal static bool isDotNetDataType(string type)
        {
            // Exact, case-sensitive match against C# aliases and System names; System.DateTime is
            // included even though it has no alias, so getDependencies drops it along with the
            // primitives and string.
            return (type.Equals("string") ||
                   type.Equals("System.String") ||
                   type.Equals("int") ||
                   type.Equals("System.Int32") ||
                   type.Equals("uint") ||
                   type.Equals("System.UInt32") ||
                   type.Equals("short") ||
                   type.Equals("System.Int16") ||
                   type.Equals("ushort") ||
                   type.Equals("System.UInt16") ||
                   type.Equals("long") ||
                   type.Equals("System.Int64") ||
                   type.Equals("ulong") ||
                   type.Equals("System.UInt64") ||
                   type.Equals("float") ||
                   type.Equals("System.Single") ||
                   type.Equals("double") ||
                   type.Equals("System.Double") ||
                   type.Equals("char") ||
                   type.Equals("System.Char") ||
                   type.Equals("byte") ||
                   type.Equals("System.Byte") ||
                   type.Equals("sbyte") ||
                   type.Equals("System.SByte") ||
                   type.Equals("bool") ||
                   type.Equals("System.Boolean") ||
                   type.Equals("System.Decimal") ||
                   type.Equals("System.DateTime")
                   );
        }

        internal static string getIRISPropertyName(string dotNetPropertyName)
        {
            // Each underscore becomes 'u' and each '$' becomes 'd', e.g. "my_prop$1" becomes
            // "myupropd1".
            return dotNetPropertyName.Replace("_", "u").Replace("$", "d");
        }

        internal static string getIRISClassName(string dotNetName)
        {
            // Also turns '+', the nested-type separator in .NET full names, into '.', e.g.
            // "Outer+In_ner" becomes "Outer.Inuner".
            return dotNetName.Replace("_", "u").Replace("$", "d").Replace("+", ".");
        }

        private static void initTypes()
        {
            Hashtable types = new Hashtable();
            // void maps to a string of two double-quote characters, an empty string literal,
            // rather than to a class name.
            types["void"] = "\"\"";
            types["bool"] = "%Boolean";
            types["int"] = "%Integer";
            types["uint"] = "%Integer";
            types["short"] = "%SmallInt";
            types["ushort"] = "%SmallInt";
            types["long"] = "%Integer";
            types["ulong"] = "%Integer";
            types["float"] = "%Double";
            types["double"] = "%Double";
            types["decimal"] = "%Numeric";
            types["byte"] = "%Integer";
            types["sbyte"] = "%Integer";
            types["char"] = "%String";
            types["string"] = "%String";
            types["System.Boolean"] = "%Boolean";
            types["System.Int16"] = "%SmallInt";
            types["System.Int32"] = "%Integer";
            types["System.Int64"] = "%Integer";
            types["System.UInt16"] = "%SmallInt";
            types["System.UInt32"] = "%Integer";
            types["System.UInt64"] = "%Integer";
            types["System.Single"] = "%Double";
            types["System.Double"] = "%Double";
            types["System.Decimal"] = "%Numeric";
            types["System.Byte"] = "%Integer";
            types["System.SByte"] = "%Integer";
            types["System.Char"] = "%String";
            types["System.String"] = "%String";
            types["System.DateTime"] = "%TimeStamp";
            // The static field is set only after the local table is fully filled.
            TypeMap.types = types;
        }

        /// <summary>
        /// Runs once before first use of the class, so exclusions, types and dotNetTypes are all
        /// set before any static member reads them.
        /// </summary>
        static TypeMap()
        {
            exclusions = new ArrayList();
            exclusions.Add("System.Drawing");
            exclusions.Add("System.Web");
            initTypes();

            dotNetTypes = new Hashtable();
            dotNetTypes["%String"] = "System.String";
            dotNetTypes["%Integer"] = "System.Int32";
            dotNetTypes["%Double"] = "System.Double";
            dotNetTypes["%SmallInt"] = "System.Int16";
            dotNetTypes["%Date"] = "System.DateTime";
            dotNetTypes["%Time"] = "System.DateTime";
            dotNetTypes["%TimeStamp"] = "System.DateTime";
            dotNetTypes["%GlobalBinaryStream"] = "System.Byte[]";
            dotNetTypes["%GlobalCharacterStream"] = "System.Char[]";
            // These keys join a collection class and an element type with ':', and the values are
            // JVM array descriptors rather than .NET names.
            dotNetTypes["%Collection.AbstractList:%String"] = "[Ljava.lang.String;";
            dotNetTypes["%Collection.AbstractList:%Integer"] = "[Ljava.lang.Integer;";
            dotNetTypes["%Collection.AbstractList:%Float"] = "[Ljava.lang.Float;";
        }

        /// <summary>
        /// Collects the distinct element types used by public method returns and parameters, public
        /// fields and public properties. No DeclaredOnly flag is given, so inherited public
        /// instance members count too. Property accessors also show up as methods, and the Contains
        /// checks keep each type once.
        /// </summary>
        private static ArrayList getMethodFieldPropertyDependentTypes(Type cls)
        {
            ArrayList deps = new ArrayList();
            MethodInfo[] methods = cls.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            foreach (MethodInfo method in methods)
            {
                if (method.IsPublic)
                {
                    Type methodDepType = method.ReturnType;
                    methodDepType = getElementClass(methodDepType);
                    // void returns are skipped; parameter types are never void, so they need no
                    // such check.
                    if ((methodDepType != Type.GetType("System.Void")) && !deps.Contains(methodDepType))
                    {
                        deps.Add(methodDepType);
                    }
                    ParameterInfo[] pars = method.GetParameters();
                    foreach (ParameterInfo par in pars)
                    {
                        // getElementClass also unwraps ref and out parameters, e.g. a "ref int[]"
                        // parameter contributes System.Int32.
                        Type parDep = getElementClass(par.ParameterType);
                        if (!deps.Contains(parDep))
                        {
                            deps.Add(parDep);
                        }
                    }
                }
            }
            FieldInfo[] fields = cls.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            foreach (FieldInfo field in fields)
            {
                if (field.IsPublic)
                {
                    Type typeField = getElementClass(field.FieldType);
                    if (!deps.Contains(typeField))
                    {
                        deps.Add(typeField);
                    }
                }
            }
            PropertyInfo[] props = cls.GetProperties(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public);
            foreach (PropertyInfo prop in props)
            {
                Type typeProperty = getElementClass(prop.PropertyType);
                if (!deps.Contains(typeProperty))
                {
                    deps.Add(typeProperty);
                }
            }
            return deps;
        }

        /// <summary>
        /// Returns a table keyed by Type with each type's full name as the value; a null clazz
        /// yields an empty table, and exclusions must be non-null.
        /// </summary>
        internal static Hashtable getDependencies(Type clazz, ArrayList exclusions)
        {
            Hashtable out2 = new Hashtable();
            if (clazz == null)
            {
                return out2;
            }
            // look through fields, methods and properties for objects that will indicate dependencies
            ArrayList deps = getMethodFieldPropertyDependentTypes(clazz);
            // for those dependencies, shallow copy, but exclude primitive types and strings
            for (int i = 0; i < deps.Count; i++)
            {
                Type type = (Type)deps[i];
                // FullName is null for generic parameters such as T, so these are dropped along
                // with generic types, .NET data types and names listed exactly in exclusions.
                if (type.FullName != null && !type.IsGenericType
                     && !isDotNetDataType(type.FullName)
                      && !exclusions.Contains(type.FullName))
                {
                    if (type.HasElementType && type.GetElementType().IsGenericType)
                    {
                        continue;
                    }

                    // deps already holds distinct types, so Add's duplicate-key exception does not
                    // arise here.
                    out2.Add(type, type.FullName);
                }
            }
            return out2;
        }

        /// <summary>
        /// Recurses until no element type remains, e.g. int[][] becomes int[] and then int.
        /// </summary>
        private static Type getElementClass(Type cls)
        {
            if (!cls.HasElementType)
            {
                return cls;
            }
            cls = cls.GetElementType();
            return getElementClass(cls);
        }

        protected internal static string GetDotNetType(string javaType)
        {
            // Counts the leading '[' characters, then maps the remaining name and appends one "[]"
            // per bracket, e.g. "[[Ljava.lang.Integer;" has two brackets, is stripped to
            // "java.lang.Integer" and comes back as "System.Int32[][]". Names without brackets are
            // mapped the same way, and unknown names pass through unchanged.
            int numBrackets = 0;
            while (javaType.StartsWith("["))
            {
                numBrackets++;
                javaType = javaType.Substring(1, javaType.Length - 1);
            }
            if (numBrackets > 0)
            {
                // Byte and char arrays come as the primitive codes "[B" and "[C", which
                // unmarshalArray reads as "byte" and "char".
                if (javaType.Equals("B"))
                {
                    // These early returns drop the array depth, so "[B" gives "byte", not
                    // "byte[]".
                    return "byte";
                }
                if (javaType.Equals("C"))
                {
                    return "char";
                }
                // Removes the leading "L" and trailing ";" of an object descriptor.
                javaType = javaType.Substring(1, javaType.Length - 2);
            }
            string returnVal;
            if (javaType.Equals("java.lang.String"))
            {
                returnVal = "System.String";
            }
            else if (javaType.Equals("java.lang.Integer"))
            {
                returnVal = "System.Int32";
            }
            else if (javaType.Equals("java.lang.Short"))
            {
                returnVal = "System.Int16";
            }
            else if (javaType.Equals("java.lang.Long"))
            {
                returnVal = "System.Int64";
            }
            else if (javaType.Equals("java.lang.Float"))
            {
                returnVal = "System.Single";
            }
            else if (javaType.Equals("java.lang.Double"))
            {
                returnVal = "System.Double";
            }
            else if (javaType.Equals("java.lang.Boolean"))
            {
                returnVal = "System.Boolean";
            }
            else
            {
                returnVal = javaType;
            }

            for (int i = 0; i < numBrackets; i++)
            {
                returnVal += "[]";
            }
            return returnVal;
        }

        /// <summary>
        /// The reverse of GetDotNetType. It counts the trailing "[]" pairs, maps the element, then
        /// prefixes one '[' per pair, e.g. "System.Int32[][]" becomes "[[Ljava.lang.Integer;" and
        /// "MyNs.Foo[]" becomes "[LMyNs.Foo;". Names with no "[]" are returned unchanged, not
        /// converted to Java names.
        /// </summary>
        internal static string GetDotNetArrayRepresentation(string dotNetType)
        {
            int numBrackets = 0;
            while (dotNetType.EndsWith("[]"))
            {
                numBrackets++;
                dotNetType = dotNetType.Substring(0, dotNetType.Length - 2);
            }
            if (numBrackets == 0)
            {
                return dotNetType;
            }
            string returnVal;
            if (dotNetType.Equals("System.String"))
            {
                returnVal = "Ljava.lang.String;";
            }
            else if (dotNetType.Equals("System.Int32"))
            {
                returnVal = "Ljava.lang.Integer;";
            }
            else if (dotNetType.Equals("System.Int16"))
            {
                returnVal = "Ljava.lang.Short;";
            }
            else if (dotNetType.Equals("System.Int64"))
            {
                returnVal = "Ljava.lang.Long;";
            }
            else if (dotNetType.Equals("System.Single"))
            {
                returnVal = "Ljava.lang.Float;";
            }
            else if (dotNetType.Equals("System.Double"))
            {
                returnVal = "Ljava.lang.Double;";
            }
            else if (dotNetType.Equals("System.Boolean"))
            {
                returnVal = "Ljava.lang.Boolean;";
            }
            else if (dotNetType.Equals("System.Byte") || dotNetType.Equals("System.SByte"))
            {
                // Byte and sbyte arrays share the primitive code, so both "System.Byte[]" and
                // "System.SByte[]" give "[B".
                returnVal = "B";
            }
            else if (dotNetType.Equals("System.Char"))
            {
                returnVal = "C";
            }
            else
            {
                returnVal = "L" + dotNetType + ";";
            }

            for (int i = 0; i < numBrackets; i++)
            {
                returnVal = "[" + returnVal;
            }
            return returnVal;
        }
    }
}
