/*
 * Caches class-definition tables per server endpoint and namespace, so every connection to the
 * same endpoint and namespace shares one table of generated runtime class definitions and one
 * Hashtable of dynamic ones. Each getter locks its static dictionary, builds a Key from the
 * connection, and returns the stored table, or creates, stores and returns an empty one. Callers
 * then use that shared table outside the lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InterSystems.Data.IRISClient.ObjBind.MetaInfo;


namespace InterSystems.Data.IRISClient
{
    internal class MetaInfoContainer
    {
        static Dictionary<Key, Dictionary<String, GenRuntimeClassDef>> genRuntimeClassDefsDict = new Dictionary<Key, Dictionary<string, GenRuntimeClassDef>>();
        static Dictionary<Key, Hashtable> dynClassDefsDict = new Dictionary<Key, Hashtable>();

        /// <summary>
        /// Two keys are equal when their endpoints are equal and their namespaces match exactly,
        /// case included. Both fields must be non-null before a key is hashed or compared.
        /// </summary>
        internal class Key
        {
            public System.Net.IPEndPoint endPoint;
            public string nsp;

            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                if (!(obj is Key))
                {
                    return false;
                }
                Key b = (obj as Key);
                return (endPoint.Equals(b.endPoint) && nsp == b.nsp);
            }
            
            public override int GetHashCode()
            {
                return endPoint.GetHashCode() + nsp.GetHashCode();
            }
        }


        static Key makeKey(BindingsConnection conn)
        {
            Key key = new Key();
            key.endPoint = conn.ConnectionInfo.ipEndPoint;
            key.nsp = conn.ConnectionParams.Namespace;
            return key;
        }

        public static System.Collections.Generic.Dictionary<String, GenRuntimeClassDef> GetGenRuntimeClassDefsDict(BindingsConnection conn)
        {
            // Each getter locks only its own dictionary, so the two getters don't block each
            // other.
            lock (genRuntimeClassDefsDict)
            {
                Key key = makeKey(conn);
                Dictionary<String, GenRuntimeClassDef> value;
                if (genRuntimeClassDefsDict.TryGetValue(key,out value))
                {
                    return value;
                }
                // On the first call for a key, the new empty table is stored before it is
                // returned, so later callers get this same instance.
                value = new Dictionary<string, GenRuntimeClassDef>();
                genRuntimeClassDefsDict[key] = value;
                return value;
            }
        }

        public static System.Collections.Hashtable GetDynClassDefsDict(BindingsConnection conn)
        {
            lock (dynClassDefsDict)
            {
                Key key = makeKey(conn);
                Hashtable value;
                if (dynClassDefsDict.TryGetValue(key,out value))
                {
                    return value;
                }
                value = new Hashtable();
                dynClassDefsDict[key] = value;
                return value;
            }
        }
    }
}
