/*
 * Keeps a per-connection, client-side copy of server object state. It holds three things for each
 * object: the raw property nodes received from the server, the properties set locally but not yet
 * sent, and the object references queued for closing. Cache.GetNext reads a server reply listing
 * objects with their ids and nodes. For an oref it has not seen, it builds a ZObjVal; for a known
 * one, ZObjVal.Update merges the new nodes and reports changed properties and collection objects
 * to the connection. Reads try the server node first and then the locally set value; SetProperty
 * invalidates the node so the local value is read until the next reply. Cache.PutNext writes the
 * pending sets and then the close list, and afterwards drops every queued oref from the cache.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheTypes;

namespace InterSystems.Data.CacheClient
{
    /// <summary>
    /// NodeInfo
    /// </summary>
    internal class NodeInfo
    {
        /// <summary>
        /// False after Invalidate, meaning a local set has replaced this node and readers must use
        /// the locally stored value instead.
        /// </summary>
        private bool isValid;
        /// <summary>
        /// Set when the node index arrived negative on the wire; see ZObjVal.GetNextNodeIdx.
        /// </summary>
        private bool isMD;
        /// <summary>
        /// Raw bytes of the node exactly as taken from the reader; null once the node is
        /// invalidated.
        /// </summary>
        private byte[] data;

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get { return isValid; } }

        /// <summary>
        /// Gets a value indicating whether this instance is an MD.
        /// </summary>
        /// <value><c>true</c> if this instance is MD; otherwise, <c>false</c>.</value>
        public bool IsMD { get { return isMD; } }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>The data.</value>
        public byte[] BinaryData { get { return data; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="NodeInfo"/> class.
        /// </summary>
        /// <param name="isMD">if set to <c>true</c> [is MD].</param>
        /// <param name="reader">The reader.</param>
        public NodeInfo(bool isMD, MsgReader reader)
        {
            Update(isMD, reader);
        }

        /// <summary>
        /// Updates the specified is MD.
        /// </summary>
        /// <param name="isMD">if set to <c>true</c> [is MD].</param>
        /// <param name="reader">The reader.</param>
        public void Update(bool isMD, MsgReader reader)
        {
            // New data from the server makes a node valid again even if Invalidate had cleared it.
            this.isValid = true;
            this.isMD = isMD;
            // Consumes the next raw element, so the reader must be positioned at this node's data,
            // right after its index.
            reader.GetNextRawData(out data);
        }

        /// <summary>
        /// Invalidates this instance.
        /// </summary>
        public void Invalidate()
        {
            this.isValid = false;
            data = null;
        }
    }

    /// <summary>
    /// NodeUpdateInfo
    /// </summary>
    internal class NodeUpdateInfo
    {
        /// <summary>
        /// The disk node updated
        /// </summary>
        public bool diskNodeUpdated;
        /// <summary>
        /// The disk node old value
        /// </summary>
        public byte[] diskNodeOldValue;
        /// <summary>
        /// The disk node new value
        /// </summary>
        public byte[] diskNodeNewValue;

        /// <summary>
        /// The oref node updated
        /// </summary>
        public bool orefNodeUpdated;
        /// <summary>
        /// The oref node old value
        /// </summary>
        public string orefNodeOldValue;
        /// <summary>
        /// The oref node new value
        /// </summary>
        public string orefNodeNewValue;
    }

    /// <summary>
    /// ZObjVal
    /// </summary>
    internal class ZObjVal
    {
        /// <summary>
        /// Maps a positive node index to its NodeInfo for one server object.
        /// </summary>
        private Hashtable nodes;
        /// <summary>
        /// Used in Update to find the proxy object and the locally cached property values for this
        /// object.
        /// </summary>
        private long oref;

        /// <summary>
        /// Initializes a new instance of the <see cref="ZObjVal"/> class.
        /// </summary>
        /// <param name="reader">The reader.</param>
        /// <param name="_oref">The _oref.</param>
        public ZObjVal(MsgReader reader, long _oref)
        {
            nodes = new Hashtable();
            this.oref = _oref;
            int len;

            // Node list layout: a count, then for each node a signed index followed by its raw
            // data.
            reader.GetNextNotNull(out len);

            for (int i = 0; i < len; i++)
            {
                int idx;
                bool isMD;
                GetNextNodeIdx(reader, out idx, out isMD);

                // Hashtable.Add throws if the same index appears twice in one node list.
                nodes.Add(idx, new NodeInfo(isMD, reader));
            }
        }

        /// <summary>
        /// Decodes a signed index: a negative value flags an MD node and its absolute value is the
        /// index, so -5 gives idx 5 with isMD true and 5 gives idx 5 with isMD false.
        /// </summary>
        private void GetNextNodeIdx(MsgReader reader, out int idx, out bool isMD)
        {
            reader.GetNextNotNull(out idx);

            if (idx < 0)
            {
                idx = -idx;
                isMD = true;
            }
            else
                isMD = false;
        }

        /// <summary>
        /// Reads the first list element of a node's bytes as an object descriptor and splits it
        /// with CacheObject.ParseObjDescr; a null descriptor yields null for both outputs.
        /// </summary>
        private void GetObjDescr(CacheConnection conn, byte[] data, out long? oref, out string srvClassName)
        {
            MsgStreamElem stream = new MsgStreamElem(data);
            MsgReader reader = conn.GetCmnSysListReader(stream);
            string objId;
            reader.GetNext(out objId);
            if (objId == null)
            {
                oref = null;
                srvClassName = null;
                return;
            }
            long ref1;
            CacheObject.ParseObjDescr(objId, out ref1, out srvClassName);
            oref = ref1;
        }

        /// <summary>
        /// Updates the specified conn.
        /// </summary>
        /// <param name="conn">The conn.</param>
        /// <param name="reader">The reader.</param>
        public void Update(CacheConnection conn, MsgReader reader)
        {
            int len;
            // Same node layout as the constructor, but merged into the existing nodes.
            reader.GetNextNotNull(out len);
            // Change tracking needs both the proxy object and its runtime class definition;
            // without either, updateInfo stays null and existing nodes are simply overwritten.
            ICacheObject objc = conn.GetProxyObj(oref);
            CacheObject obj = objc as CacheObject;
            List<int> changedObjs = new List<int>();
            Dictionary<string, NodeUpdateInfo> updateInfo;
            GenRuntimeClassDef clsDef;
            if (obj != null)
            {
                clsDef = conn.GetGenRuntimeClassDef(obj.ClassName);
                if (clsDef != null)
                    updateInfo = new Dictionary<string, NodeUpdateInfo>();
                else
                    updateInfo = null;
            }
            else
            {
                updateInfo = null;
                clsDef = null;
            }

            for (int i = 0; i < len; i++)
            {
                int idx;
                bool isMD;
                GetNextNodeIdx(reader, out idx, out isMD);
                // The Hashtable indexer returns null for an unknown index, so new nodes are added
                // without any change report.
                NodeInfo n = (NodeInfo)nodes[idx];
                if (n == null)
                {
                    nodes[idx] = new NodeInfo(isMD, reader);
                }
                else if (obj == null || (!obj.PropertyChangedActive || clsDef == null))
                {
                    // Tracking is off, either because there is no proxy, its PropertyChangedActive
                    // is false, or there is no class definition.
                    n.Update(isMD, reader);
                }
                else
                {
                    string propertyName = null;
                    bool isObjPropertyNode = false;
                    bool isDiskNode = false;
                    NodeUpdateInfo info = null;
                    GenRuntimePropDef prop;
                    // A node index matches either a property directly or a disk slot that belongs
                    // to a property; a node matching neither is overwritten untracked.
                    prop = clsDef.GetPropertyDef(idx);
                    if (prop != null)
                    {
                        propertyName = prop.Name;
                        // Object-typed properties hold a descriptor string in their node and are
                        // compared by that string.
                        isObjPropertyNode = prop.TypeId == ClientTypeId.tObject;
                    }
                    else
                    {
                        GenRuntimePropDef diskProp = clsDef.GetDiskSlotPropertyDef(idx);
                        if (diskProp != null)
                        {
                            propertyName = diskProp.Name;
                            isDiskNode = true;
                        }
                        else
                        {
                            propertyName = null;
                            isDiskNode = false;
                        }
                    }

                    if (propertyName == null)
                        n.Update(isMD, reader);
                    else
                    {
                        // One NodeUpdateInfo per property name gathers its disk-node and oref-node
                        // changes across the whole list, since both nodes of a property can arrive
                        // in one reply.
                        if (!updateInfo.TryGetValue(propertyName, out info))
                        {
                            info = new NodeUpdateInfo();
                            updateInfo.Add(propertyName, info);
                        }

                        // A valid node still holds the previous server value, so the old value is
                        // read from its bytes before n.Update overwrites them.
                        if (n.IsValid)
                        {
                            if (isDiskNode)
                            {
                                info.diskNodeUpdated = true;
                                info.diskNodeOldValue = MsgStreamElem.GetBinaryValue(conn, n.BinaryData);
                                n.Update(isMD, reader);
                                info.diskNodeNewValue = MsgStreamElem.GetBinaryValue(conn, n.BinaryData);
                            }
                            else
                            {
                                if (isObjPropertyNode)
                                {
                                    info.orefNodeUpdated = true;
                                    info.orefNodeOldValue = MsgStreamElem.GetStringValue(conn, n.BinaryData);
                                    n.Update(isMD, reader);
                                    info.orefNodeNewValue = MsgStreamElem.GetStringValue(conn, n.BinaryData);
                                }
                                else
                                {
                                    // A literal property with a valid prior node is reported
                                    // changed without comparing old and new values.
                                    conn.AddChangedProperty(obj, propertyName);
                                    n.Update(isMD, reader);
                                }
                            }
                        }
                        else
                        {
                            // An invalid node means a local set replaced it, so the old value is
                            // taken from the locally cached PropertyData for this oref.
                            if (!isObjPropertyNode)
                            {
                                CacheReturnValue oldVal = null;
                                PropertyData pd1 = conn.GetCachedPropertyData(oref, prop.Name);
                                if (pd1 != null)
                                {
                                    oldVal = CacheMethodSignature.CreateReturnValue(conn, pd1.TypeId);
                                    pd1.Get(oldVal);
                                }
                                n.Update(isMD, reader);
                                CacheReturnValue newVal = CacheMethodSignature.CreateReturnValue(conn, prop.TypeId);
                                // The new value is decoded from the freshly updated node (jj 0
                                // reads the whole node) and reported only if it differs from the
                                // local value; with no cached data, oldVal stays null for the
                                // comparison.
                                if (GetProperty(conn, idx, 0, newVal))
                                    if (!newVal.EqualsToReturnValue(oldVal))
                                        conn.AddChangedProperty(obj, prop.Name);
                            }
                            else
                            {
                                // For an object property the old descriptor comes from the local
                                // set, and orefNodeUpdated stays false, which the final pass
                                // treats as a change source.
                                PropertyData pd = conn.GetCachedPropertyData(oref, prop.Name);
                                if (pd != null)
                                    info.orefNodeOldValue = pd.GetObjDescr();
                                n.Update(isMD, reader);
                                info.orefNodeNewValue = MsgStreamElem.GetStringValue(conn, n.BinaryData);
                            }
                        }
                    }
                }

                // Disk slots of list type holding arrays or lists of data types or objects are
                // collected, so the collection object they reference can be reported after all
                // nodes are read.
                if (clsDef != null)
                {
                    GenRuntimePropDef diskProp = clsDef.GetDiskSlotPropertyDef(idx);
                    if (diskProp != null && diskProp.TypeId == ClientTypeId.tvCacheList)
                    {
                        if (diskProp.ObjTypeId == ClientObjTypeId.tArrayOfDT ||
                            diskProp.ObjTypeId == ClientObjTypeId.tArrayOfObj ||
                            diskProp.ObjTypeId == ClientObjTypeId.tListOfDT ||
                            diskProp.ObjTypeId == ClientObjTypeId.tListOfObj)
                            changedObjs.Add(diskProp.Slot);
                    }
                }
            }

            // Runs after the loop so each slot's node already holds its new data; a non-null
            // descriptor oref is passed to AddChangedObj.
            foreach (int objIdx in changedObjs)
            {
                if (nodes[objIdx] != null)
                {
                    NodeInfo n = (nodes[objIdx]) as NodeInfo;
                    long? idx;
                    string srvClassName;
                    this.GetObjDescr(conn, n.BinaryData, out idx, out srvClassName);
                    if (idx != null)
                        conn.AddChangedObj((long)idx);
                }
            }

            // Without a class definition updateInfo is null, so the reconciliation pass is
            // skipped.
            if (clsDef == null)
                return;

            // Both branches require the oref strings to differ, so an entry with only a disk-node
            // change (both oref values null) is never reported here.
            foreach (KeyValuePair<string, NodeUpdateInfo> kvp in updateInfo)
            {
                // Server major version at most 2009: report only if the disk node was updated and
                // the oref changed; an old oref counts at once, otherwise the disk bytes must
                // differ or both be null.
                if (conn.CacheMajorVersion <= 2009)
                {
                    if (kvp.Value.diskNodeUpdated && kvp.Value.orefNodeNewValue != kvp.Value.orefNodeOldValue)
                    {
                        if (kvp.Value.orefNodeOldValue != null)
                            conn.AddChangedProperty(obj, kvp.Key);
                        else
                            if (!MsgIOCmn.Equal(kvp.Value.diskNodeNewValue, kvp.Value.diskNodeOldValue) ||
                                (kvp.Value.diskNodeOldValue == null && kvp.Value.diskNodeNewValue == null)
                                )
                                conn.AddChangedProperty(obj, kvp.Key);
                    }
                }
                else
                {
                    // Later servers: a changed oref string is reported when the disk node changed,
                    // when it came from the invalid-node path, or when an old oref existed. A
                    // first oref seen only on a valid oref node with no disk update is therefore
                    // not reported.
                    if (kvp.Value.orefNodeNewValue != kvp.Value.orefNodeOldValue)
                        if (kvp.Value.diskNodeUpdated || !kvp.Value.orefNodeUpdated || kvp.Value.orefNodeOldValue != null)
                            conn.AddChangedProperty(obj, kvp.Key); 
                }
            }
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <param name="conn">The conn.</param>
        /// <param name="ii">The ii.</param>
        /// <param name="jj">The jj.</param>
        /// <param name="res">The res.</param>
        /// <returns></returns>
        public bool GetProperty(CacheConnection conn, int ii, int jj, CacheReturnValue res)
        {
            // False for a missing or invalidated node, so Cache.GetProperty falls back to the
            // locally set value.
            NodeInfo n = (NodeInfo)nodes[ii];
            if (n == null || (!n.IsValid))
                return false;

            MsgReader reader;

            // jj 0 reads the node's data as a list directly. For jj above 0, the first element is
            // opened as a nested list and jj-1 elements are skipped; jj 3 skips two and reads the
            // third.
            if (jj == 0)
            {
                MsgStreamElem newRes = new MsgStreamElem(n.BinaryData);
                reader = conn.GetCmnSysListReader(newRes);
            }
            else
            {
                MsgStreamElem newRes = new MsgStreamElem(n.BinaryData);
                reader = conn.GetCmnSysListReader(newRes);

                byte[] nodeData;
                reader.GetNext(out nodeData);
                MsgStreamElem nextElem = new MsgStreamElem(nodeData);
                reader = conn.GetCmnSysListReader(nextElem);
                for (int i = 0; i < jj - 1; i++)
                    reader.SkipNext();
            }

            // Non-object results decode themselves from the reader and always report success.
            if (!(res is CacheObjReturnValue))
            {
                res.GetNext(reader);
                return true;
            }
            else
            {
                string srvClassName;
                string organizedStr;
                // Object results read a descriptor string; null means no object and returns false,
                // otherwise the parsed oref and class name go to GetSwizzled, whose result is
                // returned.
                reader.GetNext(out organizedStr);
                if (organizedStr == null)
                    return false;
                long oref1;
                CacheObject.ParseObjDescr(organizedStr, out oref1, out srvClassName);
                CacheObjReturnValue cv = (CacheObjReturnValue)res;
                return cv.GetSwizzled(oref1, srvClassName);
            }
        }

        /// <summary>
        /// Invalidates the node.
        /// </summary>
        /// <param name="ii">The ii.</param>
        public void InvalidateNode(int ii)
        {
            // Unknown indexes are ignored.
            NodeInfo n = (NodeInfo)nodes[ii];
            if (n != null)
                n.Invalidate();
        }
    }

    /// <summary>
    /// UnsetProperties
    /// </summary>
    internal class UnsetProperties
    {
        private CacheConnection conn;
        /// <summary>
        /// Maps oref to a Hashtable of property name to PropertyData for values set locally and not
        /// yet sent.
        /// </summary>
        private Hashtable propSets;

        /// <summary>
        /// Scratch lists that PutNext only appends to; they are emptied by Clear, which
        /// Cache.GetNext calls after each applied reply.
        /// </summary>
        private ArrayList litProps;
        private ArrayList objProps;

        /// <summary>
        /// Initializes a new instance of the <see cref="UnsetProperties"/> class.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public UnsetProperties(CacheConnection conn)
        {
            this.conn = conn;
            propSets = new Hashtable();
            this.litProps = new ArrayList();
            this.objProps = new ArrayList();
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            propSets.Clear();
            this.litProps.Clear();
            this.objProps.Clear();
        }

        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="arg">The arg.</param>
        /// <param name="ii">The ii.</param>
        /// <param name="jj">The jj.</param>
        /// <param name="modFlag">The mod flag.</param>
        public void SetProperty(long oref, string propName, CacheArgument arg, int ii, int jj, int modFlag)
        {
            bool newProp = false;

            Hashtable props = (Hashtable)propSets[oref];

            if (props == null)
            {
                newProp = true;
                props = new Hashtable();
                propSets.Add(oref, props);
            }

            // The first set of a property stores ii, jj and modFlag with the value; later sets for
            // the same oref and name only replace the argument and keep the first ii, jj and
            // modFlag.
            if (newProp)
            {
                props.Add(propName, new PropertyData(conn, oref, propName, arg, ii, jj, modFlag));
            }
            else
            {
                PropertyData pdata = (PropertyData)props[propName];
                if (pdata == null)
                {
                    props.Add(propName, new PropertyData(conn, oref, propName, arg, ii, jj, modFlag));
                }
                else
                {
                    pdata.Update(arg);
                }
            }
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="val">The val.</param>
        /// <returns></returns>
        public bool GetProperty(long oref, string propName, CacheReturnValue val)
        {
            // A missing oref or property name returns false and leaves val untouched.
            Hashtable props = (Hashtable)propSets[oref];
            if (props == null)
                return false;
            PropertyData pdata = (PropertyData)props[propName];
            if (pdata == null)
                return false;
            pdata.Get(val);
            return true;
        }

        /// <summary>
        /// Gets the property data.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <returns></returns>
        public PropertyData GetPropertyData(long oref, string propName)
        {
            Hashtable props = propSets[oref] as Hashtable;
            if (props == null)
                return null;
            return props[propName] as PropertyData;
        }

        /// <summary>
        /// Removes the specified oref.
        /// </summary>
        /// <param name="oref">The oref.</param>
        public void Remove(long oref)
        {
            // Drops every pending set for the object.
            propSets.Remove(oref);
        }

        /// <summary>
        /// Puts the next.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void PutNext(MsgWriter writer)
        {
            // Wire layout: the literal property count followed by each literal, then the object
            // property count followed by each object; Hashtable enumeration order is unspecified,
            // so entry order is too.
            IEnumerator e = propSets.Values.GetEnumerator();

            while (e.MoveNext())
            {
                Hashtable props = (Hashtable)e.Current;

                IEnumerator e2 = props.Values.GetEnumerator();

                while (e2.MoveNext())
                {
                    PropertyData pdata = (PropertyData)e2.Current;

                    if (pdata.IsObject)
                        this.objProps.Add(pdata);
                    else
                        this.litProps.Add(pdata);
                }
            }

            writer.PutNext(this.litProps.Count);

            foreach (PropertyData pdata in this.litProps)
                pdata.PutNextLit(writer);

            writer.PutNext(this.objProps.Count);
            foreach (PropertyData pdata in this.objProps)
                pdata.PutNextObj(writer);
        }
    }

    /// <summary>
    /// CloseQueue
    /// </summary>
    internal class CloseQueue
    {
        /// <summary>
        /// Number of orefs written into queue; the buffer carries no count of its own, so reading
        /// and sending rely on this value.
        /// </summary>
        private int count;
        private MsgStreamElem queue;
        private CacheConnection conn;

        /// <summary>
        /// Initializes a new instance of the <see cref="CloseQueue"/> class.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public CloseQueue(CacheConnection conn)
        {
            count = 0;
            queue = new MsgStreamElem(100);
            this.conn = conn;
        }

        /// <summary>
        /// Removes the orefs.
        /// </summary>
        /// <param name="cache">The cache.</param>
        public void RemoveOrefs(Cache cache)
        {
            // Rewinds and reads the orefs back in enqueue order, removing each from the cache,
            // then empties the queue.
            queue.Rewind();
            long oref;
            MsgReader reader = conn.GetCmnSysListReader(queue);
            for (int i = 0; i < count; i++)
            {
                reader.GetNextNotNull(out oref);
                cache.Remove(oref);
            }

            Clear();
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            count = 0;
            queue.Reset();
        }

        /// <summary>
        /// Enqueues the specified oref.
        /// </summary>
        /// <param name="oref">The oref.</param>
        public void Enqueue(long oref)
        {
            // Each call appends one encoded oref to the shared buffer.
            MsgWriter writer = conn.GetCmnSysListWriter(queue);
            count += 1;
            writer.PutNext(oref);
        }

        /// <summary>
        /// Puts the next.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void PutNext(MsgWriter writer)
        {
            // Writes the count, then copies the already encoded buffer bytes unchanged; with count
            // 0 only the count is written.
            writer.PutNext(count);
            if (count > 0)
                writer.Output.Write(queue.GetBuffer(), 0, (int)queue.Length);
        }
    }

    /// <summary>
    /// Cache
    /// </summary>
    internal class Cache
    {
        private CacheConnection conn;
        /// <summary>
        /// Maps oref to the object id bytes from the most recent server reply.
        /// </summary>
        private Hashtable oids;
        /// <summary>
        /// Maps oref to the ZObjVal holding that object's server nodes.
        /// </summary>
        private Hashtable zobjvals;
        private UnsetProperties unsetProps;
        private CloseQueue closeQueue;

        /// <summary>
        /// Initializes a new instance of the <see cref="Cache"/> class.
        /// </summary>
        /// <param name="conn">The conn.</param>
        public Cache(CacheConnection conn)
        {
            this.conn = conn;
            oids = new Hashtable();
            zobjvals = new Hashtable();
            unsetProps = new UnsetProperties(conn);
            closeQueue = new CloseQueue(conn);
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            oids.Clear();
            zobjvals.Clear();
            unsetProps.Clear();
            closeQueue.Clear();
        }

        /// <summary>
        /// Gets the next.
        /// </summary>
        /// <param name="reader">The reader.</param>
        public void GetNext(MsgReader reader)
        {
            int len;

            // Reply layout: object count, then for each object its oref, its id and its node list,
            // which ZObjVal consumes.
            reader.GetNextNotNull(out len);

            for (int i = 0; i < len; i++)
            {
                long oref;

                reader.GetNextNotNull(out  oref);
                byte[] oid;
                reader.GetNext(out  oid);

                oids[oref] = oid;
                // Every object in the reply is reported changed, in addition to the property-level
                // reports from ZObjVal.Update.
                conn.AddChangedObj(oref);

                ZObjVal zobjval = (ZObjVal)zobjvals[oref];

                if (zobjval == null)
                {
                    // An object seen for the first time gets its nodes without any change
                    // tracking.
                    zobjvals[oref] = new ZObjVal(reader, oref);
                }
                else
                {
                    zobjval.Update(conn, reader);
                }
            }

            // Pending local sets are discarded once the reply is applied, so later reads come from
            // the new nodes.
            unsetProps.Clear();
        }

        /// <summary>
        /// Puts the next.
        /// </summary>
        /// <param name="writer">The writer.</param>
        public void PutNext(MsgWriter writer)
        {
            // Wire order is pending sets, then the close list; the closed orefs are then removed
            // from all maps and the queue is emptied, so a second call sends no closes.
            unsetProps.PutNext(writer);
            closeQueue.PutNext(writer);
            closeQueue.RemoveOrefs(this);
        }

        /// <summary>
        /// Gets the property.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="ii">The ii.</param>
        /// <param name="jj">The jj.</param>
        /// <param name="res">The res.</param>
        /// <returns></returns>
        public bool GetProperty(long oref, string propName, int ii, int jj, CacheReturnValue res)
        {
            // The server node is tried first; the locally set value is used only when the node is
            // missing, invalid or yields no object.
            ZObjVal zobjval = (ZObjVal)this.zobjvals[oref];
            if (zobjval != null)
                if (zobjval.GetProperty(conn, ii, jj, res))
                    return true;
            return unsetProps.GetProperty(oref, propName, res);
        }

        /// <summary>
        /// Gets the property data.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <returns></returns>
        public PropertyData GetPropertyData(long oref, string propName)
        {
            // Looks only at locally set values, never at server nodes.
            return unsetProps.GetPropertyData(oref, propName);
        }

        /// <summary>
        /// Gets the oid.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <returns></returns>
        public byte[] GetOid(long oref)
        {
            // Null for an oref with no recorded id.
            byte[] oid = oids[oref] as byte[];
            return oid;
        }

        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <param name="oref">The oref.</param>
        /// <param name="propName">Name of the prop.</param>
        /// <param name="ii">The ii.</param>
        /// <param name="jj">The jj.</param>
        /// <param name="modFlag">The mod flag.</param>
        /// <param name="s">The s.</param>
        public bool SetProperty(long oref, string propName, int ii, int jj, int modFlag, CacheMethodSignature s)
        {
            // The first argument of s carries the new value; the return slot is retyped to match
            // so the current value can be read for comparison.
            CacheArgument arg = (CacheArgument)s.Arguments[0];

            s.SetReturnType(conn, arg.TypeId);

            if (GetProperty(oref, propName, ii, jj, s.ReturnValue))
            {
                // Reading an object property produces a proxy, which is closed before the
                // comparison.
                if (s.ReturnValue is CacheObjReturnValue)
                {
                    ICacheObject obj = ((CacheObjReturnValue)s.ReturnValue).Value;
                    if (obj != null)
                    {
                        obj.Close();
                    }
                }
                // Setting a value equal to the current one returns false and records nothing.
                if (s.ReturnValue.EqualsToArgument(arg))
                    return false;
            }

            ZObjVal zobjval = (ZObjVal)zobjvals[oref];

            // Invalidating the node makes later reads fall through to the locally stored value.
            if (zobjval != null)
                zobjval.InvalidateNode(ii);

            unsetProps.SetProperty(oref, propName, arg, ii, jj, modFlag);

            // True means the value was recorded and will be sent by the next PutNext.
            return true;
        }

        /// <summary>
        /// Removes the specified oref.
        /// </summary>
        /// <param name="oref">The oref.</param>
        public void Remove(long oref)
        {
            // The close queue is not touched here; an oref already enqueued is still sent.
            oids.Remove(oref);
            zobjvals.Remove(oref);
            unsetProps.Remove(oref);
        }

        /// <summary>
        /// Enqueues the close.
        /// </summary>
        /// <param name="oref">The oref.</param>
        public void EnqueueClose(long oref)
        {
            // Actual removal from the cache happens in PutNext, after the close list has been
            // written.
            closeQueue.Enqueue(oref);
        }
    }
}
