/*
 * Keeps a client-side list of object proxies that mirrors a server list, sending each change to
 * the server before updating the local ArrayList. After SyncData the local list holds one null
 * slot per server element, and the indexer, InitColnElem and the OpenAllObjects overloads fill
 * those slots from the server on demand. allOpen records that the slots have been loaded. Each
 * loaded or added element registers this list as a property owner under its Oref text, and
 * elements the caller adds or sets also get an AddRef; removing an element through the list drops
 * that owner entry and closes it. Writes reach the server only while the connection is open, and
 * otherwise fail unless LocalAccessAtDisconnect allows local-only changes.
 */
using System;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.IO;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace InterSystems.Data.IRISTypes
{
	public class IRISListOfObjects : IRISListImpl, IIRISCollection, IList, INotifyPropertyChanged
	{
		/// <summary>
		/// Loads the slots either through the connection's recursive open message or by filling the
		/// list's own elements. It then marks collection elements synchronized and sets allOpen, so
		/// later calls return at once.
		/// </summary>
		public void OpenAllObjects(bool recursive)
		{
			// An empty list has nothing to load, so it counts as fully open.
			if (Count == 0)
				allOpen = true;
			if (allOpen)
				return;
			if (recursive)
				conn.MsgOpenAllObjects(this);
			else
			{
				// Older servers leave the slots to the client, which reads each empty one. Newer
				// servers fill the slots during the connection's call.
				if (conn.BindSrvVersion < BindingsConnection.colnMsgBranch)
				{
					conn.MsgGetListOfObjectsElements(this);
					// Only empty slots are filled, so elements already loaded keep their proxy and
					// reference.
					for (int colnIdx = 0; colnIdx < coln.Count; colnIdx++)
					{
						// Each slot that is still null costs one GetAt round trip to the server.
						if (ShouldInitColnElem(colnIdx))
							InitColnElem(colnIdx);
					}
				}
				else
				{
					//Better switch to direct data extraction from response bytes
					conn.MsgGetListOfObjectsElements(this);
				}
			}
			foreach (object elem in coln)
			{
				if (elem is IIRISCollection) //do not use GetElemMarkInSyncIfNecessSet!
				{
					IIRISCollection colnElem = (IIRISCollection) elem;
					colnElem.Sync(); //Mark it synchronized because it's a just-created object
				}
			}
			//Don't do server/client sync here! Sync was done. We opened all of client object,
			//but didn't ask the server to open server objects or expose their data!
			conn.PostProcessing();
			// allOpen is set last, so if any earlier step throws it stays false and the next call
			// loads again.
			allOpen = true;
		}

		/// <summary>
		/// Opens elements along the given property paths in one connection call. Each returned
		/// object replaces the slot at the same index through ResetColnElem, which takes its own
		/// reference, and the returned object is then closed once, leaving the list's reference in
		/// place.
		/// </summary>
		public void OpenAllObjects(Dictionary<string,IEnumerable> propertyPaths)
		{
			if (conn.BindSrvVersion < BindingsConnection.propertyPathsColnBranch)
				throw new NotSupportedException();
			List<IIRISObject> objs;
			conn.MsgOpenAllObjects(this, propertyPaths, out objs);
			for (int idx = 0; idx < objs.Count; idx++)
			{
				IIRISObject newElem = objs[idx];
				ResetColnElem(idx, newElem);
				newElem.Close();
			}
			conn.PostProcessing();
			allOpen = true;
		}


		public void OpenAllObjects()
		{
			OpenAllObjects(false);
		}


		/// <summary>
		/// Rebuilds the list by reading each element with GetAt and sending an open message for it,
		/// so slot i holds the server element at position i+1. Null elements keep a null slot, and
		/// the list ends marked open and in sync.
		/// </summary>
		internal void GetAllObjects()
		{
			coln.Clear();
			int cnt = CountAsInt();
			coln.Capacity = cnt;
			for (int i=0; i<cnt; i++)
			{
				IIRISObject elem = GetAt(i);
				if (elem != null)
					conn.MsgOpenAllObjectsElem(elem);
				coln.Add(elem);
				if (elem != null)
					elem.AddPropertyOwner(this, GetElemPropertyName(elem));
			}
			allOpen = true;
			MarkInSync();
		}


		/// <summary>
		/// Empties the list from the end, dropping this list as owner of each proxy and closing it.
		/// It clears allOpen, so the next OpenAllObjects loads again.
		/// </summary>
		public void CloseAllObjects()
		{
			while (coln.Count > 0)
			{
				IIRISObject elem = (IIRISObject) coln[coln.Count-1];
				coln.RemoveAt(coln.Count-1);
				// we don't close values like Oref==null, these are empty item slots
				if (elem != null)
				{
					elem.RemovePropertyOwner(this, GetElemPropertyName(elem));
					elem.Close();
				}
			}
			allOpen = false;
		}


		public override void Close(bool useCache)
		{
			// Only the last holder's Close releases the elements; while other references remain,
			// the elements stay open.
			if (RefCount == 1)
				CloseAllObjects();
			base.Close(useCache);
		}


		internal IRISListOfObjects(BindingsConnection conn, string srvClassName) : base(conn, srvClassName)
		{
			// Marks the new list as fully open, so the first OpenAllObjects does no loading.
			allOpen = true;
		}


		public IRISListOfObjects()
		{
		}


		#region IIRISCollection Members

		public string ElementType
		{
			get
			{
				return elemType;
			}
		}

		/// <summary>
		/// Runs Sync before reading coln. The enumerator checks its bounds against this value on
		/// every step.
		/// </summary>
		public int Count
		{
			get
			{
				Sync();
				return coln.Count;
			}
		}

		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}

		public object SyncRoot
		{
			get
			{
				return this;
			}
		}

		#endregion


		#region ICollection Members

		public void CopyTo(Array array, int index)
		{
			OpenAllObjects();
			coln.CopyTo(array, index);
		}

		#endregion


		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			
			// The enumerator reads through the indexer, so elements are fetched one at a time as
			// they are reached rather than all at once.
			return new IRISListOfObjects.Enumerator(this);
		}

		#endregion


		#region IList Members

		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}

		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}

		public object this[int idx]
		{
			get
			{
				Sync();
				IIRISObject elem = (IIRISObject) coln[idx];
				// A non-null result is stored and owned, so later reads reuse the same proxy. A
				// slot whose server element is null stays null and is read again on every access.
				if (elem == null)
				{
					// Preconnected collection: server list item slot not yet realized
					elem = GetAt(idx);
					if (elem != null)
					{
						coln[idx] = elem;
						elem.AddPropertyOwner(this, GetElemPropertyName(elem));
					}
				}
				return elem;
			}

			set
			{
				Sync();
				IIRISObject oldElem = (IIRISObject) coln[idx];
				// Setting the same proxy again returns early, so it is not closed and added back.
				if (oldElem == value)
					return;
				if (Connection.State == System.Data.ConnectionState.Open)
					SetOrInsertAt(idx, value, ClientTypeId.tObject, true); //server
				else if (!Connection.LocalAccessAtDisconnect)
					Connection.ExceptionIfNotOpen(); //throw correct ADO.NET-style exception for disconnected
				// The old element is released only after the server write, so if SetOrInsertAt
				// throws, the slot and its ownership are unchanged.
				if (oldElem != null)
				{
					oldElem.RemovePropertyOwner(this, GetElemPropertyName(oldElem));
					oldElem.Close();
				}
				coln[idx] = value;
				if (value != null)
				{
					IIRISObject newElem = (IIRISObject) value;
					newElem.AddPropertyOwner(this, GetElemPropertyName(value));
					// The list takes its own reference on a caller-supplied element, which a later
					// RemoveAt, setter or CloseAllObjects balances with Close.
					newElem.AddRef();
				}
				NotifyPropertyChanged(IndexerName);
				IsModified = true;
			}
		}


		public int Add(object value)
		{
			Sync();
			if (Connection.State == System.Data.ConnectionState.Open)
				SetOrInsertAt(coln.Count, value, ClientTypeId.tObject, false);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			// Appends at client index coln.Count, which is server position coln.Count + 1. It
			// returns the index of the new slot.
			int res = coln.Add(value);
			//don't ask server directly, it causes premature server opening of collection
			if (value != null)
			{
				IIRISObject newElem = (IIRISObject) value;
				newElem.AddPropertyOwner(this, GetElemPropertyName(value));
				newElem.AddRef();
			}
			NotifyPropertyChanged(CountString);
			NotifyPropertyChanged(IndexerName);
			IsModified = true;
			return res;
		}


		public void Clear()
		{
			if (Connection.State == System.Data.ConnectionState.Open)
				base.Clear();
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			// Every element is closed, and the empty list is then counted as fully open.
			CloseAllObjects();
			coln.Clear();
			allOpen = true;
			IsModified = true;
		}


		public bool Contains(object value)
		{
			return IndexOf(value) != -1;
		}


		public int IndexOf(object value)
		{
			// A search needs every slot filled, so IndexOf loads all elements first. Contains and
			// Remove pay the same cost.
			OpenAllObjects();
			return coln.IndexOf(value);
		}


		public void Insert(int index, object value)
		{
			Sync();
			if (Connection.State == System.Data.ConnectionState.Open)
				SetOrInsertAt(index, value, ClientTypeId.tObject, false);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			coln.Insert(index, value);
			if (value != null)
			{
				IIRISObject newElem = (IIRISObject) value;
				newElem.AddPropertyOwner(this, GetElemPropertyName(value));
				newElem.AddRef();
			}
			NotifyPropertyChanged(CountString);
			NotifyPropertyChanged(IndexerName);
			IsModified = true;
		}


		public void Remove(object value)
		{
			int idx = IndexOf(value);
			if (idx != -1)
				RemoveAt(idx);
		}


		public void RemoveAt(int index)
		{
			Sync();
			if (Connection.State == System.Data.ConnectionState.Open)
				RemoveAt((long?) index);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			// A slot that was never loaded is null here, so nothing is closed for it.
			IIRISObject elem = (IIRISObject) coln[index];
			if (elem != null)
			{
				elem.RemovePropertyOwner(this, GetElemPropertyName(elem));
				elem.Close();
			}
			coln.RemoveAt(index);
			NotifyPropertyChanged(CountString);
			NotifyPropertyChanged(IndexerName);
			IsModified = true;
		}

		#endregion


		/// <summary>
		/// Fetches one element with the server's GetAt while holding the connection lock. The
		/// 0-based key becomes the 1-based server position, so client index 0 asks for position 1.
		/// The signature is cleared and the connection post-processed even when the call throws.
		/// </summary>
		internal IIRISObject GetAt(long? key)
		{
			AssertIsConnected();
			key++;
			lock (conn)
			{
				IRISMethodSignature sig = conn.GetMtdSignature();
				try
				{
					sig.internalCall = true;
					sig.SetReturnType(conn, ClientTypeId.tObject);
					sig.Add(key, false);
					conn.RunMethod(this, "GetAt", sig);
					return ((IRISObjReturnValue) sig.ReturnValue).Value;
				}
				finally
				{
					sig.Clear();
					conn.PostProcessing();
				}
			}
		}


		internal string GetElemPropertyName(Object obj)
		{
			// Uses the element's Oref as decimal text as the property name under which this list
			// is its owner; for example, Oref 42 gives "42".
			return ((IIRISObject) obj).Oref.ToString();
		}


		/// <summary>
		/// Fills slot idx with a proxy the connection builds for the given oref and class. A null
		/// oref leaves the slot untouched, and no AddRef is taken here.
		/// </summary>
		internal void InitColnElem(int idx, long? oref, string className)
		{
			if (oref.HasValue)
			{
				IIRISObject elem = conn.AddProxyObj(oref.Value, className, ClientObjTypeId.tUnknown, ClientTypeId.tVoid, null);
                coln[idx] = elem;
				if (elem != null)
					elem.AddPropertyOwner(this, GetElemPropertyName(elem));
			}
		}


		/// <summary>
		/// Places elem at idx while keeping reference counts balanced. The same proxy only gains a
		/// reference; a different one closes the old element and then takes ownership and a
		/// reference.
		/// </summary>
		private void ResetColnElem(int idx, IIRISObject elem)
		{
			if (coln[idx] == elem)
			{
				if (elem != null)
					elem.AddRef();
				return;
			}
			IIRISObject oldElem = coln[idx] as IIRISObject;
			if (oldElem != null)
			{
				oldElem.RemovePropertyOwner(this, GetElemPropertyName(oldElem));
				oldElem.Close();
			}
			coln[idx] = elem;
			if (elem != null)
			{
				elem.AddPropertyOwner(this, GetElemPropertyName(elem));
				elem.AddRef();
			}
		}


		/// <summary>
		/// Reads the element of an empty slot from the server.
		/// </summary>
		internal void InitColnElem(int idx)
		{
			IIRISObject elem = GetAt(idx);
			coln[idx] = elem;
			if (elem != null)
				elem.AddPropertyOwner(this, GetElemPropertyName(elem));
		}


		internal bool ShouldInitColnElem(int idx)
		{
			// Syncing first ensures coln is sized before it is indexed. A true result means the
			// slot has not been loaded yet.
			Sync();
			return coln[idx] == null;
		}


		private const string CountString = "Count";
		private const string IndexerName = "Item[]";
		private static readonly byte[] initMsg = {(byte)'B', (byte)'E'};

		/// <summary>
		/// True once the slots are loaded. OpenAllObjects skips loading while it is set, and
		/// CloseAllObjects clears it.
		/// </summary>
		private bool allOpen;
		private string elemType;
		/// <summary>
		/// Local slots in client index order; null marks a slot not yet read from the server.
		/// </summary>
		private ArrayList coln = new ArrayList();

		internal override byte[] InitMessage
		{
			get { return initMsg; }
		}


		/// <summary>
		/// Resizes the list to the server count with every slot null and allOpen cleared. Existing
		/// elements are released first, so a server count of 3 leaves three empty slots to fill on
		/// demand.
		/// </summary>
		internal override void SyncData()
		{
			AssertIsConnected();
			int cnt = CountAsInt();
			CloseAllObjects();
			coln.Capacity = cnt;
			for (int i = 0; i < cnt; i++)
			    coln.Add(null);
		}


		/// <summary>
		/// Walks the owner by index through its indexer, loading each element when it is reached.
		/// Count is read on every MoveNext, so changes made during enumeration move where it stops.
		/// </summary>
		internal class Enumerator : IEnumerator
		{
			IRISListOfObjects colnOwner;
			int idx;
			
			public Enumerator(IRISListOfObjects colnOwner)
			{
				this.colnOwner = colnOwner;
				Reset();
			}

			#region IEnumerator Members

			public object Current
			{
				get
				{
					// Before the first MoveNext, idx is -1, so Current throws.
					if (idx < 0 || idx >= colnOwner.Count)
						throw new InvalidOperationException(idx.ToString() + " is out of collection bounds");
					return colnOwner[idx];
				}
			}


			public bool MoveNext()
			{
				idx++;
				return idx < colnOwner.Count;
			}


			public void Reset()
			{
				idx = -1;
			}

			#endregion
		}
	}
}
