/*
 * Record schema for stored objects. It adds a global name, an index count, an id key, a shard key
 * and a map from subscript to serial map. Reading sets the id fields from the given id first, then
 * fills the object either from a single serial map directly or by reading subscript and inner-list
 * pairs, each dispatched through subscriptIndex. Writing emits either the single map's list, or
 * the id key when it is not generated followed by a subscript and list per serial map. Read and
 * Write rely on SetSerialMaps having filled serialMaps, nodeCount and subscriptIndex.
 */
using System;
using System.Collections.Generic;
using InterSystems.Data.IRISClient.List;

namespace InterSystems.XEP.Metadata
{
    internal class PersistentSchema : RecordSchema
    {
        internal string globalName;
        internal int indexCount;
        internal int keyDegree;
        internal PersistentSchema localSchema;
        internal string serverLocalClass;
        internal string serverMasterClass;
        internal int sharded;
        internal string sqlTableName;
        internal Dictionary<string, int> subscriptIndex;
        private KeySerialSchema idKey;
        private KeySerialSchema shardKey;


        internal PersistentSchema(SchemaName name, bool isFinal, string importTimestamp, string serverClassname, string signature, string superClasses, string globalName, int indexCount, ContainerFactory containerFactory,  string containerType, AbstractSchema superSchema, string sqlTableName) 
            : base(name, isFinal, importTimestamp, serverClassname, signature, superClasses, containerFactory, containerType, superSchema)
        {
            this.globalName = globalName;
            this.indexCount = indexCount;
            // keyDegree starts at 1 and nodeCount at 0 until SetSerialMaps sets it; the local and
            // master class both default to the server class until SetShardInfo replaces them.
            this.keyDegree = 1;
            this.nodeCount = 0;
            this.sqlTableName = sqlTableName;
            this.serverMasterClass = serverClassname;
            this.serverLocalClass = serverClassname;
            this.localSchema = null;
            this.shardKey = null;
            this.sharded = 0;
        }
        
        internal char[] getPersisterFunction(bool returnId, int indexMode)
        {
            // Default letters are S S N D; e.g. a non-generated id, three serial maps, returnId
            // true and immediate indexing with indexCount 2 give U M R I.
            char[] funcExt = {'S', 'S', 'N', 'D'};
            if (!idKey.isGenerated) funcExt[0] = 'U';
            if (nodeCount > 1) funcExt[1] = 'M';
            if (returnId) funcExt[2] = 'R';
            if (indexCount > 0 && indexMode == Event.INDEX_MODE_IMMEDIATE) funcExt[3] = 'I';
            return funcExt;
        }

        internal override int GetIndexCount()
        {
            return indexCount;
        }

        internal override string GetGlobalName()
        {
            return globalName;
        }
        
        internal KeySerialSchema GetShardKey()
        {
            return shardKey;
        }
        
        internal override KeySerialSchema GetIdKey()
        {
            return idKey;
        }

        internal override void SetIdKey(KeySerialSchema idKey)
        {
            this.idKey = idKey;
        }

        internal void SetShardInfo(int sharded, KeySerialSchema shardKey, string localClass, string masterClass,
            PersistentSchema localSchema)
        {
            this.sharded = sharded;
            this.shardKey = shardKey;
            this.serverLocalClass = localClass;
            this.serverMasterClass = masterClass;
            this.localSchema = localSchema;
        }

        internal override void SetSerialMaps(SerialSchema[] serialMaps)
        {
            this.serialMaps = serialMaps;
            nodeCount = serialMaps.Length;
            this.serialNameIndex = new Dictionary<string, int>();
            this.subscriptIndex = new Dictionary<string, int>();
            for (int i = 0; i < serialMaps.Length; i++)
            {
                // serialNameIndex.Add throws on a duplicate map name, while subscriptIndex keeps
                // the last map for a repeated subscript.
                serialNameIndex.Add(serialMaps[i].name, i);
                // Maps with no subscript are keyed "null", matching the key Read uses when the
                // stored subscript is null.
                if (serialMaps[i].subscript == null || serialMaps[i].subscript.Length == 0)
                {
                    subscriptIndex["null"] = i;
                }
                else
                {
                    subscriptIndex[serialMaps[i].subscript] = i;
                }
            }
            hasClassname = IsClassNameStored(serialMaps);
        }

        internal override object Read(IRISListReader vList, EventPersister persister, object obj)
        {
            try
            {
                if (serialMaps == null || serialMaps.Length == 0)
                {
                    return obj;
                }

                // A final class with one map is read without subscripts, so the list holds the
                // map's contents directly.
                if (serialMaps.Length == 1 && isFinal)
                {
                    serialMaps[0].Read(vList, persister, obj);
                } else {
                    for (int i = 0; i < serialMaps.Length; i++)
                    {
                        // The loop reads exactly serialMaps.Length nodes, each a subscript string
                        // followed by an inner list; a null subscript maps to the "null" key.
                        string key = vList.GetString();
                        if (key == null)
                        {
                            key = "null";
                        }
                        // An unknown subscript makes the dictionary lookup throw, which surfaces
                        // as an XEPException.
                        serialMaps[subscriptIndex[key]].Read(vList.getInnerList(), persister, obj);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
            return obj;
        }

        internal object Read(IRISListReader vList, EventPersister persister, object obj, string[] id)
        {
            try
            {
                // An empty id array skips setting the id fields.
                if (id.Length != 0)
                {
                    idKey.ReadAndSetId(id, persister, obj);
                }
                return Read(vList, persister, obj); 
            }
            catch (Exception ex)
            {
                throw new XEPException(ex.Message);
            }
        }

        internal object readObject(IRISListReader vList, EventPersister persister, string[] id)
        {
            // The inherited two-argument Read may hand off to another schema by stored class name
            // or create a new instance; the id fields are set on the result afterwards.
            object obj = this.Read(vList, persister);
            return obj == null ? null : idKey.ReadAndSetId(id, persister, obj);
        }

        internal object readObject(IRISListReader vList, EventPersister persister, long id)
        {
            object obj = Read(vList, persister);
            return obj == null ? null : idKey.ReadAndSetId(id, persister, obj);
        }

        internal override void Write(object obj, IRISListBuilder vList, EventPersister persister)
        {
            // The plain override always passes isArray true, so in the single-map case the fields
            // are wrapped in their own nested list.
            Write(obj, vList, persister, true);
        }


        internal void Write(object obj, IRISListBuilder vList, EventPersister persister, bool isArray)
        {
            if (serialMaps == null || serialMaps.Length == 0)
            {
                throw new XEPException(XEPMessage.XEP_OBJECT_WRITER_EMPTY_SERIAL_MAPS);
            }
            // With one map and a generated id, only the map's fields are written, nested when
            // isArray is true and inline otherwise.
            if (serialMaps.Length == 1 && idKey.isGenerated)
            {
                if ( isArray ) {
                    IRISListBuilder outerList = persister.getList();
                    serialMaps[0].Write(obj, outerList, persister);
                    vList.Set(outerList);
                    persister.recycleList(outerList);
                } else {
                    serialMaps[0].Write(obj, vList, persister);
                }
            }
            else
            {
                IRISListBuilder iList = persister.getList();
                // The multi-node layout needs id key fields; an id key that is missing or has no
                // fields is an error.
                if ( idKey == null || idKey.fields.Count == 0 ) {
                    throw new XEPException(XEPMessage.XEP_SCHEMA_PERSISTENT_NO_ID);
                }
                // A non-generated id is written first and its key values must not be null; a
                // generated id is not written here.
                if ( !idKey.isGenerated ) {
                    if ( idKey.getKeyValues(obj) == null ) {
                        throw new XEPException(XEPMessage.XEP_STORE_NULL_ID);
                    }
                    idKey.Write(obj, vList, persister);
                }
                // Each node is its subscript, or null for the "null" key, then the map's list;
                // e.g. subscripts "null" and "a" give null, [fields], "a", [fields], in
                // subscriptIndex's key order.
                foreach ( string subscript in subscriptIndex.Keys ) {
                    iList.clearList();
                    try {
                        if (subscript == null || subscript.Equals("null")) {
                            vList.SetNull();
                        } else {
                            vList.Set(subscript);
                        }
                    } catch (Exception) {
                        // If writing the subscript fails, a null subscript is written instead so
                        // the node still has a key slot before its list.
                        vList.SetNull();
                    }
                    serialMaps[subscriptIndex[subscript]].Write(obj, iList, persister);
                    vList.Set(iList);
                }
                
                persister.recycleList(iList);
            }
        }
    }
}
