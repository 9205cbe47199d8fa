/*
 * Keeps a client-side copy of server object state, keyed by object reference (oref). Cache.GetNext
 * reads a reply that lists orefs, each with an oid and a set of numbered raw nodes, which are held
 * in ZObjVal/NodeInfo, and marks each object changed on the connection. Property reads use the
 * stored node first and then values set on the client but not yet sent (UnsetProperties).
 * Cache.PutNext writes the pending property sets and the queued orefs to close into an outgoing
 * message, then drops the closed orefs from every table. When an object already held is refreshed,
 * ZObjVal.Update compares old and new node data to report which properties changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;
using InterSystems.Data.CacheTypes;
using InterSystems.Data.CacheClient.List;

namespace InterSystems.Data.CacheClient
{
	/// <summary>
	/// Raw list bytes of one node plus a validity flag. Invalidate drops the bytes, so
	/// ZObjVal.GetProperty reports a miss and Cache.GetProperty falls back to the pending
	/// client-side value.
	/// </summary>
	internal class NodeInfo {
		private bool isValid;
		private bool isMD;
		private byte[] data;

		public bool IsValid {
			get { return isValid; }
		}

		public bool IsMD {
			get { return isMD; }
		}

		public byte[] BinaryData {
			get { return data; }
		}

		public NodeInfo(bool isMD, MsgReader reader) {
			Update(isMD, reader);
		}

		/// <summary>
		/// Reads exactly one raw element, which advances the shared reader past this node, so it
		/// must be called once per node in stream order.
		/// </summary>
		public void Update(bool isMD, MsgReader reader) {
			isValid = true;
			this.isMD = isMD;
			reader.GetNextRawData(out data);
		}

		public void Invalidate()
		{
			isValid = false;
			data = null;
		}
	}

	/// <summary>
	/// Per-property accumulator that lives for one ZObjVal.Update call. The disk fields track a
	/// property's disk-slot node as bytes, and the oref fields track its object descriptor string.
	/// The final pass of Update compares the two pairs to decide whether to report the property.
	/// </summary>
	internal class NodeUpdateInfo {
		public bool diskNodeUpdated;
		public byte[] diskNodeOldValue;
		public byte[] diskNodeNewValue;

		public bool orefNodeUpdated;
		public string orefNodeOldValue;
		public string orefNodeNewValue;

		public NodeUpdateInfo() { }
	}

	/// <summary>
	/// Node table of one oref, keyed by the positive node index.
	/// </summary>
	internal class ZObjVal {
		private Hashtable nodes;
		private long oref;

		/// <summary>
		/// The stream layout is a count, then that many pairs of a signed index and raw data.
		/// Hashtable.Add throws if the same index appears twice in one reply.
		/// </summary>
		public ZObjVal(MsgReader reader, long _oref) {
			nodes = new Hashtable();
			oref = _oref;
			int cnt;
			reader.GetNextNotNull(out cnt);
			for (int i = 0; i < cnt; i++) {
				int idx;
				bool isMD;
				GetNextNodeIdx(reader, out idx, out isMD);
				nodes.Add(idx, new NodeInfo(isMD, reader));
			}
		}

		/// <summary>
		/// A negative index marks an MD node: -7 yields idx 7 with isMD true, while 7 or 0 gives
		/// isMD false.
		/// </summary>
		private void GetNextNodeIdx(MsgReader reader, out int idx, out bool isMD) {
			reader.GetNextNotNull(out idx);
			if (idx < 0) {
				idx = -idx;
				isMD = true;
			} else {
				isMD = false;
			}
		}
		
		/// <summary>
		/// Treats the node bytes as a list whose first element is an object descriptor string. A
		/// null descriptor yields a null oref and a null class name.
		/// </summary>
		private void GetObjDescr(CacheConnection conn, byte[] data, out Nullable<long> oref, out string srvClassName) {
			MsgStreamElem mse = new MsgStreamElem(data);
			MsgReader reader = conn.GetCmnSysListReader(mse);
			string objDescr;
			reader.GetNext(out objDescr);
			if (objDescr == null) {
				oref = null;
				srvClassName = null;
			} else {
				long _oref;
				CacheObject.ParseObjDescr(objDescr, out _oref, out srvClassName);
				oref = _oref;
			}
		}
		
		/// <summary>
		/// Uses the same layout as the constructor. Change tracking runs only when the proxy is a
		/// CacheObject whose class has a runtime definition and when PropertyChangedActive is set.
		/// Otherwise existing nodes are simply overwritten.
		/// </summary>
		public void Update(CacheConnection conn, MsgReader reader) {
			int cnt;
			reader.GetNextNotNull(out cnt);
			ICacheObject o = conn.GetProxyObj(oref);
			CacheObject obj = o as CacheObject;
			GenRuntimeClassDef genRuntimeClassDef;
			Dictionary<string, NodeUpdateInfo> changedProps;
			if (obj != null && ((genRuntimeClassDef = conn.GetGenRuntimeClassDef(obj.ClassName)) != null)) {
				changedProps = new Dictionary<string, NodeUpdateInfo>();
			} else {
				changedProps = null;
				genRuntimeClassDef = null;
			}
			// Slots of collection-typed disk-slot properties touched by this reply. After the
			// loop, the descriptors stored in those slots are marked as changed objects.
			List<int> collectionDiskSlots = new List<int>();
			for (int i = 0; i < cnt; i++) {
				int idx;
				bool isMD;
				GetNextNodeIdx(reader, out idx, out isMD);
				// The Hashtable indexer returns null for a missing key, so an index not seen
				// before becomes a new node without any change reporting.
				NodeInfo nodeInfo = (NodeInfo)nodes[idx];
				if (nodeInfo == null)
					nodes[idx] = new NodeInfo(isMD, reader);
				else if (obj == null || !obj.PropertyChangedActive || genRuntimeClassDef == null) {
					nodeInfo.Update(isMD, reader);
				} else {
					string propName = null;
					bool isObject = false;
					bool isDiskByref = false;
					
					//collect changed properties
					NodeUpdateInfo diffInfo = null;
					// The index is looked up first as a property node and then as a property's
					// disk slot. An index that matches neither is updated without tracking.
					GenRuntimePropDef runtimePropDef = genRuntimeClassDef.GetPropertyDef(idx);
					if (runtimePropDef != null) {
						propName = runtimePropDef.Name;
						isObject = (runtimePropDef.TypeId == ClientTypeId.tObject);
					} else {
						GenRuntimePropDef z = genRuntimeClassDef.GetDiskSlotPropertyDef(idx);
						if(z != null) {
							propName = z.Name;
							isDiskByref = true;
						} else {
							propName = null;
							isDiskByref = false;
						}
					}
					if (propName == null) {
						nodeInfo.Update(isMD, reader);
					} else {
						changedProps.TryGetValue(propName, out diffInfo);
						if (diffInfo == null) {
							diffInfo = new NodeUpdateInfo();
							changedProps.Add(propName, diffInfo);
						}
					
						// The old data is still valid here. Disk-slot and object nodes record
						// their old and new values for the final pass, while a literal node is
						// reported changed at once without comparing.
						if(nodeInfo.IsValid) {
							if(isDiskByref) {
								diffInfo.diskNodeUpdated = true;
								diffInfo.diskNodeOldValue = MsgStreamElem.GetBinaryValue(conn, nodeInfo.BinaryData);
								nodeInfo.Update(isMD, reader);
								diffInfo.diskNodeNewValue = MsgStreamElem.GetBinaryValue(conn, nodeInfo.BinaryData);
							} else if (isObject) {
								diffInfo.orefNodeUpdated = true;
								diffInfo.orefNodeOldValue = MsgStreamElem.GetStringValue(conn, nodeInfo.BinaryData);
								nodeInfo.Update(isMD, reader);
								diffInfo.orefNodeNewValue = MsgStreamElem.GetStringValue(conn, nodeInfo.BinaryData);
							} else {
								conn.AddChangedProperty(obj, propName);
								nodeInfo.Update(isMD, reader);
							}
						} else if (isDiskByref) {
							diffInfo.diskNodeUpdated = true;
							nodeInfo.Update(isMD, reader);
							diffInfo.diskNodeNewValue = MsgStreamElem.GetBinaryValue(conn, nodeInfo.BinaryData);
						} else if (!isObject) {
							// The pending value is decoded into oldPropVal and compared with the
							// value just read. If nothing is pending, oldPropVal stays null. The
							// property is reported only when the new value decodes and differs.
							CacheReturnValue oldPropVal = null;
							PropertyData propData = conn.GetCachedPropertyData(oref, runtimePropDef.Name);
							if (propData != null) {
								oldPropVal = CacheMethodSignature.CreateReturnValue(conn, propData.TypeId);
								propData.Get(oldPropVal);
							}
							nodeInfo.Update(isMD, reader);
							CacheReturnValue newPropVal = CacheMethodSignature.CreateReturnValue(conn, runtimePropDef.TypeId);
							if (GetProperty(conn, idx, 0, newPropVal) && !newPropVal.EqualsToReturnValue(oldPropVal)) {
								conn.AddChangedProperty(obj, runtimePropDef.Name);
							}
						} else {
							// The pending descriptor string serves as the old value.
							// orefNodeUpdated stays false here, which the final pass uses.
							PropertyData propData = conn.GetCachedPropertyData(oref, runtimePropDef.Name);
							if(propData != null) {
								diffInfo.orefNodeOldValue = propData.GetObjDescr();
							}
							nodeInfo.Update(isMD, reader);
							diffInfo.orefNodeNewValue = MsgStreamElem.GetStringValue(conn, nodeInfo.BinaryData);
						}
					}
				}

				
				// Runs for every index in the reply, including nodes that were just created.
				if (genRuntimeClassDef != null) {
					GenRuntimePropDef z = genRuntimeClassDef.GetDiskSlotPropertyDef(idx);
					if (z != null && (int)z.TypeId == 0 && ((z.ObjTypeId == ClientObjTypeId.tArrayOfDT)||
						(z.ObjTypeId == ClientObjTypeId.tArrayOfObj) ||
						(z.ObjTypeId == ClientObjTypeId.tListOfDT)||
						(z.ObjTypeId == ClientObjTypeId.tListOfObj))) {
						collectionDiskSlots.Add(z.Slot);
					}
				}
			}
			// The descriptors are read from node data after all of this reply's updates are
			// applied.
			foreach (int i in collectionDiskSlots) {
				if (nodes[i] != null) {
					long? _oref;
					string srvClassName;
					GetObjDescr(conn, ((NodeInfo)nodes[i]).BinaryData, out _oref, out srvClassName);
					if (_oref != null)
						conn.AddChangedObj((long)_oref);
				}
			}
			// The final pass compares strings by value. In the branch where CacheMajorVersion is
			// at most 2009, only properties with an updated disk slot whose descriptors differ are
			// reported. Such a property is reported when its old descriptor is non-null, or its
			// disk bytes differ, or both disk values are null. In the other branch, take old
			// descriptor null and new "X" from the invalidated path: they differ and
			// orefNodeUpdated is false, so the property is reported.
			if (genRuntimeClassDef != null) {
				foreach (KeyValuePair<string, NodeUpdateInfo> updateInfo in changedProps) {
					if (conn.CacheMajorVersion <= 2009) {
						if (updateInfo.Value.diskNodeUpdated && updateInfo.Value.orefNodeNewValue != updateInfo.Value.orefNodeOldValue) {
							if (updateInfo.Value.orefNodeOldValue != null) {
								conn.AddChangedProperty(obj, updateInfo.Key);
							} else if ((MsgIOCmn.Equal(updateInfo.Value.diskNodeNewValue, updateInfo.Value.diskNodeOldValue) == false) ||
							           (updateInfo.Value.diskNodeOldValue == null && updateInfo.Value.diskNodeNewValue == null)) {
								conn.AddChangedProperty(obj, updateInfo.Key);
							}
						}
					} else {
						if (updateInfo.Value.orefNodeNewValue != updateInfo.Value.orefNodeOldValue) {
							if (updateInfo.Value.diskNodeUpdated || !updateInfo.Value.orefNodeUpdated || updateInfo.Value.orefNodeOldValue != null)
								conn.AddChangedProperty(obj, updateInfo.Key);
						}
					}
				}
			}
		}

		/// <summary>
		/// With jj 0 it reads the node's first element. With jj above 0 it opens the first element
		/// as a sublist and skips jj-1 items, so jj 3 reads the sublist's third item. It returns
		/// false for a missing or invalid node or a null descriptor, and for objects it returns the
		/// result of GetSwizzled.
		/// </summary>
		public bool GetProperty(CacheConnection conn, int ii, int jj, CacheReturnValue res) {
			NodeInfo node = (NodeInfo)nodes[ii];
			if (node != null && node.IsValid) {
				MsgReader reader;
				if (jj == 0) {
					MsgStreamElem replyReader = new MsgStreamElem(node.BinaryData);
					reader = conn.GetCmnSysListReader(replyReader);
				} else {
					MsgStreamElem mse = new MsgStreamElem(node.BinaryData);
					reader = conn.GetCmnSysListReader(mse);
					byte[] buffer;
					reader.GetNext(out buffer);
					MsgStreamElem sublist = new MsgStreamElem(buffer);
					reader = conn.GetCmnSysListReader(sublist);
					for (int i = 0; i < jj - 1; i++) {
						reader.SkipNext();
					}
				}
				if (res is CacheObjReturnValue) {
					CacheObjReturnValue v = (CacheObjReturnValue)res;
					string objDescr;
					reader.GetNext(out objDescr);
					if (objDescr == null) {
						return false;
					} else {
						long oref;
						string srvClassName;
						CacheObject.ParseObjDescr(objDescr, out oref, out srvClassName);
						return v.GetSwizzled(oref, srvClassName);
					}
				} else {
					res.GetNext(reader);
					return true;
				}
			} else {
				return false;
			}
		}

		/// <summary>
		/// Marks the node stale so that later reads fall back to the pending value. An unknown
		/// index is ignored.
		/// </summary>
		public void InvalidateNode(int ii) {
			NodeInfo node = (NodeInfo)nodes[ii];
			if(node != null)
				node.Invalidate();
		}
	}

	/// <summary>
	/// A property value set on the client and not yet sent. The argument is serialized into its own
	/// buffer, and Get and GetObjDescr rewind first, so repeated reads return the same value.
	/// </summary>
	internal class PropertyData {
		private long oref;
		private string name;
		private int ii;
		private int jj;
		private int modFlag;
		private MsgStreamElem data;
		private ClientTypeId typeId;
		private CacheConnection conn;

		public bool IsObject { 
			get { 
				return typeId == ClientTypeId.tObject; 
			} 
		}

		public ClientTypeId TypeId {
			get { 
				return typeId; 
			} 
		}
		
		public PropertyData(CacheConnection conn, long oref, string name, CacheArgument arg, int ii, int jj, int modFlag)
		{
			this.conn = conn;
			this.oref = oref;
			this.name = name;
			this.typeId = arg.TypeId;
			this.data = new MsgStreamElem(arg.LikelySerialSize);
			SysListMsgWriter kw = conn.GetCmnSysListWriter(data);
			arg.PutNext(kw);
			this.ii = ii;
			this.jj = jj;
			this.modFlag = modFlag;
		}

		public void Update(CacheArgument arg) {
			// Reset discards the previous bytes so only the latest value is kept. ii, jj and
			// modFlag keep their values from the first set.
			data.Reset();
			this.typeId = arg.TypeId;
			SysListMsgWriter kw = conn.GetCmnSysListWriter(data);
			arg.PutNext(kw);
		}

		public void Get(CacheReturnValue val) {
			data.Rewind();
			SysListMsgReader kr = conn.GetCmnSysListReader(data);
			val.GetNext(kr);
		}

		public string GetObjDescr() {
			data.Rewind();
			SysListMsgReader kr = conn.GetCmnSysListReader(data);
			string s;
			kr.GetNext(out s);
			return s;
		}
		
		/// <summary>
		/// Literal record layout: oref, ii, jj, modFlag, then the raw value bytes.
		/// </summary>
		public void PutNextLit(MsgWriter writer) {
			writer.PutNext(oref);
			writer.PutNext(ii);
			writer.PutNext(jj);
			writer.PutNext(modFlag);
			writer.Output.Write(data.GetBuffer(), 0, (int)data.Length);
		}
		
		/// <summary>
		/// Object record layout: oref, property name, then the raw value bytes.
		/// </summary>
		public void PutNextObj(MsgWriter writer) {
			writer.PutNext(oref);
			writer.PutNext(name);
			writer.Output.Write(data.GetBuffer(), 0, (int)data.Length);
		}
	}

	/// <summary>
	/// A two-level table from oref to property name to PropertyData. Setting the same property
	/// again overwrites its value in place, so only the latest value per property is written.
	/// </summary>
	internal class UnsetProperties {
		private CacheConnection conn;
		private Hashtable propSets;
		private ArrayList litProps;
		private ArrayList objProps;

		public UnsetProperties(CacheConnection conn) {
			this.conn = conn;
			propSets = new Hashtable();
			litProps = new ArrayList();
			objProps = new ArrayList();
		}

		public void Clear() {
			propSets.Clear();
			litProps.Clear();
			objProps.Clear();
		}

		public void SetProperty(long oref, string propName, CacheArgument arg, int ii, int jj, int modFlag) {
			bool create = false;
			Hashtable h = (Hashtable)propSets[oref];
			if (h == null) {
				create = true;
				h = new Hashtable();
				propSets.Add(oref, h);
			}
			// A table that was just created cannot contain the name yet, so the entry is added
			// directly.
			if (create) {
				h.Add(propName, new PropertyData(conn, oref, propName, arg, ii, jj, modFlag));
			} else {
				PropertyData p = (PropertyData)h[propName];
				if (p == null)
					h.Add(propName, new PropertyData(conn, oref, propName, arg, ii, jj, modFlag));
				else
					p.Update(arg);
			}
		}

		public bool GetProperty(long oref, string propName, CacheReturnValue val) {
			Hashtable h = (Hashtable)propSets[oref];
			if (h == null)
				return false;
			PropertyData p = (PropertyData)h[propName];
			if (p == null)
				return false;
			p.Get(val);
			return true;
		}
		
		public PropertyData GetPropertyData(long oref, string propName) {
			Hashtable h = (Hashtable)propSets[oref];
			if (h == null)
				return null;
			return (PropertyData)h[propName];
		}

		public void Remove(long oref) {
			propSets.Remove(oref);
		}
		
		/// <summary>
		/// Writes the literal count, the literal records, the object count and the object records,
		/// with records in Hashtable enumeration order. litProps and objProps are emptied only by
		/// Clear, which Cache.GetNext calls.
		/// </summary>
		public void PutNext(MsgWriter writer) {
			foreach (Hashtable h in propSets.Values) {
				foreach (PropertyData p in h.Values) {
					if (p.IsObject)
						objProps.Add(p);
					else
						litProps.Add(p);
				}
			}
			writer.PutNext(litProps.Count);
			foreach (PropertyData p in litProps) {
				p.PutNextLit(writer);
			}
			writer.PutNext(objProps.Count);
			foreach (PropertyData p in objProps) {
				p.PutNextObj(writer);
			}
		}
	}

	/// <summary>
	/// Orefs are serialized into a buffer as they are enqueued, with a separate count. PutNext
	/// copies the bytes directly, and RemoveOrefs reads them back to purge the cache.
	/// </summary>
	internal class CloseQueue {
		private int count;
		private MsgStreamElem queue;
		private CacheConnection conn;

		public CloseQueue(CacheConnection conn) {
			count = 0;
			queue = new MsgStreamElem(100);
			this.conn = conn;
		}
		
		public void RemoveOrefs(Cache cache) {
			queue.Rewind();
			MsgReader r = conn.GetCmnSysListReader(queue);
			// Reads exactly count orefs, then Clear resets the buffer and the count for the next
			// batch.
			for (int i = 0; i < count; i++) {
				long oref;
				r.GetNextNotNull(out oref);
				cache.Remove(oref);
			}
			Clear();
		}

		public void Clear() {
			count = 0;
			queue.Reset();
		}

		public void Enqueue(long oref) {
			MsgWriter w = conn.GetCmnSysListWriter(queue);
			count++;
			w.PutNext(oref);
		}

		public void PutNext(MsgWriter writer) {
			writer.PutNext(count);
			// When the queue is empty, only the zero count is written.
			if (count > 0)
				writer.Output.Write(queue.GetBuffer(), 0, (int)queue.Length);
		}
	}

	/// <summary>
	/// Four per-oref stores: oids, node tables, pending sets and the close queue, all reset
	/// together by Clear.
	/// </summary>
	internal class Cache {
		private CacheConnection conn;
		private Hashtable oids;
		private Hashtable zobjvals;
		private UnsetProperties unsetProps;
		private CloseQueue closeQueue;

		public Cache(CacheConnection conn) {
			this.conn = conn;
			oids = new Hashtable();
			zobjvals = new Hashtable();
			unsetProps = new UnsetProperties(conn);
			closeQueue = new CloseQueue(conn);
		}

		public void Clear() {
			oids.Clear();
			zobjvals.Clear();
			unsetProps.Clear();
			closeQueue.Clear();
		}

		/// <summary>
		/// The reply layout is a count, then for each object an oref, an oid and node data in
		/// ZObjVal format. The pending sets are cleared only after the loop, because ZObjVal.Update
		/// reads them to detect changes.
		/// </summary>
		public void GetNext(MsgReader reader) {
			long oref;
			int cnt;
			reader.GetNextNotNull(out cnt);
			for (int i = 0; i < cnt; i++) {
				reader.GetNextNotNull(out oref);
				byte[] oid;
				reader.GetNext(out oid);
				oids[oref] = oid;
				conn.AddChangedObj(oref);
				ZObjVal zobjval = (ZObjVal)zobjvals[oref];
				if(zobjval == null)
					zobjvals[oref] = new ZObjVal(reader, oref);
				else
					zobjval.Update(conn, reader);
			}
			unsetProps.Clear();
		}

		/// <summary>
		/// Order matters here: the pending sets are written, then the close queue. The queued orefs
		/// are purged from all tables only after they have been written.
		/// </summary>
		public void PutNext(MsgWriter writer) {
			unsetProps.PutNext(writer);
			closeQueue.PutNext(writer);
			closeQueue.RemoveOrefs(this);
		}
		
		/// <summary>
		/// The stored node wins. The pending value is used when the node is missing or invalid, or
		/// its descriptor is null.
		/// </summary>
		public bool GetProperty(long oref, string propName, int ii, int jj, CacheReturnValue res) {
			ZObjVal zobjval = (ZObjVal)zobjvals[oref];
			if (zobjval != null)
				if(zobjval.GetProperty(conn, ii, jj, res))
					return true;
			return unsetProps.GetProperty(oref, propName, res);
		}
		
		public PropertyData GetPropertyData(long oref, string propName) {
			return unsetProps.GetPropertyData(oref, propName);
		}
		
		public byte[] GetOid(long oref) {
			return (byte[])oids[oref];
		}

		/// <summary>
		/// The return type is set to the argument's type so the current value decodes comparably.
		/// Any object proxy fetched for the comparison is closed. If the current value equals the
		/// argument, nothing is stored and the method returns false.
		/// </summary>
		public bool SetProperty(long oref, string propName, int ii, int jj, int modFlag, CacheMethodSignature s) {
			CacheArgument arg = (CacheArgument)s.Arguments[0];
			s.SetReturnType(conn, arg.TypeId);
			if (GetProperty(oref, propName, ii, jj, s.ReturnValue)) {
				if(s.ReturnValue is CacheObjReturnValue) {
					ICacheObject oo = ((CacheObjReturnValue)s.ReturnValue).Value;
					if(oo != null)
						oo.Close();
				}
				if (s.ReturnValue.EqualsToArgument(arg)) {
					return false;
				}
			}
			// The node is invalidated so that later reads return the new pending value instead of
			// the stale node.
			ZObjVal zobjval = (ZObjVal)zobjvals[oref];
			if (zobjval != null)
				zobjval.InvalidateNode(ii);
			unsetProps.SetProperty(oref, propName, arg, ii, jj, modFlag);
			return true;
		}

		public void Remove(long oref) {
			oids.Remove(oref);
			zobjvals.Remove(oref);
			unsetProps.Remove(oref);
		}
		
		/// <summary>
		/// The oref leaves the tables only when Cache.PutNext runs.
		/// </summary>
		public void EnqueueClose(long oref) {
			closeQueue.Enqueue(oref);
		}
	}
}
