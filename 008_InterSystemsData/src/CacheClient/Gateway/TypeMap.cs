/*
 * Translates between .NET type names, Cache class names and Java-style array descriptors, using
 * tables built once by the static constructor. getDependencies walks a class's public method
 * signatures through getMethodDependentTypes and getElementClass. It then drops simple data types,
 * generic types and excluded names, leaving the classes that also need a Cache counterpart. The
 * name helpers rewrite characters Cache reserves, and the last two methods convert array names
 * between the descriptor form and the "[]" form.
 */
using System;
using System.Collections;
using System.Reflection;

namespace InterSystems.Data.CacheClient.Gateway {
    internal class TypeMap {

        /// <summary>
        /// Keyed by both the C# keyword and the System name of each simple type. Signed and
        /// unsigned widths share a Cache type, so "ulong" and "System.Int64" both give "%Integer".
        /// </summary>
        private static Hashtable types;

        /// <summary>
        /// Not the inverse of types: %Date, %Time and %TimeStamp all give System.DateTime, and
        /// %Boolean and %Numeric have no entry.
        /// </summary>
        private static Hashtable dotNetTypes;

        /// <summary>
        /// Copied out through InitialExclusions. getDependencies compares its entries with whole
        /// type full names.
        /// </summary>
        private static ArrayList exclusions;

        static TypeMap() {
            exclusions = new ArrayList();
            exclusions.Add("System.Drawing");
            exclusions.Add("System.Web");
            initTypes();
            dotNetTypes = new Hashtable();
            dotNetTypes["%String"] = "System.String";
            dotNetTypes["%Integer"] = "System.Int32";
            dotNetTypes["%Float"] = "System.Single";
            dotNetTypes["%SmallInt"] = "System.Int16";
            dotNetTypes["%Date"] = "System.DateTime";
            dotNetTypes["%Time"] = "System.DateTime";
            dotNetTypes["%TimeStamp"] = "System.DateTime";
            dotNetTypes["%GlobalBinaryStream"] = "System.Byte[]";
            dotNetTypes["%GlobalCharacterStream"] = "System.Char[]";
        }

        /// <summary>
        /// Fills a local table and assigns the field only at the end, so no reader sees a
        /// half-built table.
        /// </summary>
        private static void initTypes() {
            Hashtable types = new Hashtable();
            types["void"] = "\"\"";
            types["bool"] = "%Boolean";
            types["int"] = "%Integer";
            types["uint"] = "%Integer";
            types["short"] = "%SmallInt";
            types["ushort"] = "%SmallInt";
            types["long"] = "%Integer";
            types["ulong"] = "%Integer";
            types["float"] = "%Float";
            types["double"] = "%Numeric";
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
            types["System.Char"] = "%String";
            types["System.Byte"] = "%Integer";
            types["System.SByte"] = "%Integer";
            types["System.Single"] = "%Float";
            types["System.Double"] = "%Numeric";
            types["System.String"] = "%String";
            types["System.DateTime"] = "%TimeStamp";
            TypeMap.types = types;
        }

        /// <summary>
        /// Every read rebuilds the table, so edits made to a returned table are not seen by later
        /// reads.
        /// </summary>
        internal static Hashtable CacheTypes {
            get {
                initTypes();
                return types;
            }
        }

        /// <summary>
        /// Returns a shallow copy, so callers can extend their list without changing the static
        /// one.
        /// </summary>
        internal static ArrayList InitialExclusions {
            get {
                return (ArrayList)exclusions.Clone();
            }
        }

        /// <summary>
        /// The Hashtable indexer returns null for an unknown key, so "%Integer" gives
        /// "System.Int32" while "%Numeric" comes back unchanged.
        /// </summary>
        internal static string getDotNetType(string cosType) {
            string dotNetType = (string)dotNetTypes[cosType];
            if (dotNetType == null) {
                return cosType;
            } else {
                return dotNetType;
            }
        }

        /// <summary>
        /// Makes exact, case-sensitive matches on both spellings of each simple type.
        /// System.Decimal and System.DateTime are accepted only as full names, and type must be
        /// non-null.
        /// </summary>
        internal static bool isDotNetDataType(string type) {
            return type.Equals("string") ||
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
                   type.Equals("double")|| 
                   type.Equals("System.Double") ||
                   type.Equals("char") || 
                   type.Equals("System.Char") ||
                   type.Equals("byte") || 
                   type.Equals("System.Byte")||
                   type.Equals("sbyte") || 
                   type.Equals("System.SByte") ||
                   type.Equals("bool") || 
                   type.Equals("System.Boolean") ||  
                   type.Equals("System.Decimal") ||  
                   type.Equals("System.DateTime")
            ;
        }

        /// <summary>
        /// For example, "max_val$" becomes "maxuvald". Distinct names such as "a_b" and "aub"
        /// therefore map to the same result.
        /// </summary>
        internal static string getCachePropertyName(string dotNetPropertyName) {
            return dotNetPropertyName.Replace("_", "u").Replace("$", "d");
        }

        // Returns the name of the Cache class that will represent a .NET clas with the
        // given name.  Necessary because Cache reserves underscore as an split character
        // for type parameters as well as a character used in generated class names
        internal static string getCacheClassName(string dotNetName) {
            // The name must be loadable through Gateway.loadClass. A nested type's reflection name
            // joins outer and inner with '+', which becomes '.', so "Outer+In_ner" gives
            // "Outer.Inuner".
            if (Gateway.loadClass(dotNetName).IsNested)
                return dotNetName.Replace("_", "u").Replace("$", "d").Replace("+", ".");

            return dotNetName.Replace("_", "u").Replace("$", "d");
        }



        /// <summary>
        /// These flags also return inherited public methods. Each type is collected once, in order
        /// of first appearance, with arrays reduced to their innermost element and void returns
        /// skipped. By-ref parameter types such as Int32&amp; stay as they are, since only arrays
        /// are unwrapped.
        /// </summary>
        private static ArrayList getMethodDependentTypes(Type cls) {
            ArrayList dependencies = new ArrayList();
            
            MethodInfo[] methods = cls.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++) {
                if (methods[i].IsPublic) {
                    Type returnType = methods[i].ReturnType;
                    returnType = getElementClass(returnType);
                    if (returnType != System.Type.GetType("System.Void")) {
                        if (!dependencies.Contains(returnType)) {
                            dependencies.Add(returnType);
                        }
                    }
                    ParameterInfo[] pars = methods[i].GetParameters();
                    for (int j = 0; j < pars.Length; j++) {
                        Type t = getElementClass(pars[j].ParameterType);
                        if (!dependencies.Contains(t)) {
                            dependencies.Add(t);
                        }
                    }
                }

            }
            return dependencies;
        }
        
        /// <summary>
        /// A null class gives an empty table. Otherwise a type is kept only if it has a full name
        /// (generic type parameters have none), is not generic, is not an isDotNetDataType name and
        /// is not listed in exclusions, which must then be non-null. Keys are the Types and values
        /// are their full names.
        /// </summary>
        internal static Hashtable getDependencies(Type clazz, ArrayList exclusions) {
            Hashtable dep = new Hashtable();
            if (clazz == null) {
                return new Hashtable();
            }

            ArrayList methDependents = getMethodDependentTypes(clazz);

            for (int i = 0; i < methDependents.Count; i++) {
                Type t = (Type) methDependents[i];
                if (t.FullName != null
                    && !t.IsGenericType
                    && !TypeMap.isDotNetDataType(t.FullName)
                    && !exclusions.Contains(t.FullName)) {                    
                    // Drops by-ref or pointer types whose element type is generic. Add meets no
                    // duplicate key because the list is already distinct.
                    if (!t.HasElementType||!t.GetElementType().IsGenericType)
                        dep.Add(t,t.FullName);
                }
            }
        
            return dep;
        
        }
        
        /// <summary>
        /// Recurses once per array level, so int[][] becomes int[] and then int.
        /// </summary>
        private static Type getElementClass(Type cls) {
            if (!cls.IsArray) {
                return cls;
            } else {
                cls = cls.GetElementType();
                return getElementClass(cls);
            }
        }

        /// <summary>
        ///  Returns the .NET type name for a Java type name, which may be an
        ///  array descriptor such as "[Ljava.lang.String;".
        /// </summary>
        /// 
        /// <param name="javaType">
        /// Java type name to convert.
        /// </param>
        /// 
        /// <returns>The .NET type name, with "[]" appended for each array dimension.
        /// </returns>
        protected static internal string GetDotNetType(string javaType) {
            int dims = 0;
            // it's an array
            while (javaType.StartsWith("[")) {
                // For example, "[[Ljava.lang.Integer;" leaves dims at 2 and javaType as
                // "Ljava.lang.Integer;".
                dims++;
                javaType = javaType.Substring(1, javaType.Length - 1);
            }

            // Handles the primitive codes "B" and "C" for byte and char arrays; anything else is
            // taken to be an object descriptor "L...;".
            if (dims > 0) {
                if (javaType.Equals("B")) {
                    javaType = "System.Byte";
                } else if (javaType.Equals("C")) {
                    javaType = "System.Char";
                } else {
                    // remove the L and ; at beginning and end
                    javaType = javaType.Substring(1, javaType.Length - 2);
                }
            }

            string dotNetType;
             // Applies to plain names too, so "java.lang.Long" gives "System.Int64". Unlisted
             // names, including the byte and char results above, pass through unchanged.
             if (javaType.Equals("java.lang.String")) {
                 dotNetType = "System.String";
             }else if (javaType.Equals("java.lang.Integer")) {
                 dotNetType = "System.Int32";
             }else if (javaType.Equals("java.lang.Short")) {
                 dotNetType = "System.Int16";
             }else if (javaType.Equals("java.lang.Long")) {
                 dotNetType = "System.Int64";
             }else if (javaType.Equals("java.lang.Float")) {
                 dotNetType = "System.Single";
             }else if (javaType.Equals("java.lang.Double")) {
                 dotNetType = "System.Double";
             }else if (javaType.Equals("java.lang.Boolean")) {
                 dotNetType = "System.Boolean";
             } else {
                 dotNetType = javaType;
             }

            // For example, "[[Ljava.lang.Integer;" ends as "System.Int32[][]" and "[B" ends as
            // "System.Byte[]".
            for (int i = 0; i < dims; i++) {
                dotNetType = dotNetType + "[]";
            }
            return dotNetType;
        }

        /// <summary>
        ///  Returns the Java-style array representation of a .NET array type name,
        ///  e.g. "System.Int32[]" -> "[Ljava.lang.Integer;"
        /// </summary>
        /// 
        /// <param name="dotNetType">
        /// .NET type name to convert.
        /// </param>
        /// 
        /// <returns>The array representation, or <code>dotNetType</code> unchanged if
        /// it is not an array type
        /// </returns>
        internal static string GetDotNetArrayRepresentation(string dotNetType) {
            int dims = 0;
            // it's an array
            while (dotNetType.EndsWith("[]")) {
                // Only trailing "[]" pairs count. "System.Byte[][]" gives dims 2 and becomes
                // "[[B", while "System.Int32[,]" is returned unchanged.
                dims++;
                dotNetType = dotNetType.Substring(0, dotNetType.Length - 2);
            }

            if (dims == 0) {
                return dotNetType;
            }

            string arrayRepresentation;
            if (dotNetType.Equals("System.String")) {
                arrayRepresentation = "Ljava.lang.String;";
            } else if (dotNetType.Equals("System.Int32")) {
                arrayRepresentation = "Ljava.lang.Integer;";
            } else if (dotNetType.Equals("System.Int16")) {
                arrayRepresentation = "Ljava.lang.Short;";
            } else if (dotNetType.Equals("System.Int64")) {
                arrayRepresentation = "Ljava.lang.Long;";
            } else if (dotNetType.Equals("System.Single")) {
                arrayRepresentation = "Ljava.lang.Float;";
            } else if (dotNetType.Equals("System.Double")) {
                arrayRepresentation = "Ljava.lang.Double;";
            } else if (dotNetType.Equals("System.Boolean")) {
                arrayRepresentation = "Ljava.lang.Boolean;";
            } else if (dotNetType.Equals("System.Byte") || dotNetType.Equals("System.SByte")) {
                arrayRepresentation = "B";
            } else if (dotNetType.Equals("System.Char")) {
                arrayRepresentation = "C";
            } else {
                // For example, "MyNs.Point[]" becomes "[LMyNs.Point;".
                arrayRepresentation = "L" + dotNetType + ";";
            }

            
            for (int i = 0; i < dims; i++) {
                arrayRepresentation = "[" + arrayRepresentation;
            }
            
            return arrayRepresentation;
        
        }
   

    }
}
