using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Security.Permissions;

namespace InterSystems.Data.CacheTypes
{
	/// <summary>
	/// A collection of strings.                                        
	///
	/// This class provides a mechanism for handling Cach&eacute; collections so that they
	/// can be bound to .NET Windows Forms data binding components.        
	///
	/// The contents of the collection is materialized to the client when needed.
	/// It is stored in the local cache and can be accessed directly by index, giving
	/// the appearance of a .NET collection. Any changes made to the local collection 
	/// will only be saved to the server when the proxy object is closed, either 
	/// explicitly or when it is flushed from the local cache.                                   
	/// </summary>
	public class CacheArrayOfStrings : CacheArrayOfDT<string>
	{
		internal CacheArrayOfStrings() : base(ClientTypeId.tString) {}

		internal CacheArrayOfStrings(CacheClient.CacheConnection conn) : 
			base(conn, ClientTypeId.tString, "%Library.ArrayOfDataTypes") {}
	}

	/// <summary>
	/// A collection of strings.                                        
	///
	/// This class provides a mechanism for handling Cach&eacute; collections so that they
	/// can be bound to .NET Windows Forms data binding components.        
	///
	/// The contents of the collection is materialized to the client when needed.
	/// It is stored in the local cache and can be accessed directly by index, giving
	/// the appearance of a .NET collection. Any changes made to the local collection 
	/// will only be saved to the server when the proxy object is closed, either 
	/// explicitly or when it is flushed from the local cache.                                   
	/// </summary>
	public class CacheArrayOfDataTypes : CacheArrayOfStrings
	{
		public CacheArrayOfDataTypes(CacheClient.CacheConnection conn) : base(conn) {}

		public CacheArrayOfDataTypes() {}

	}

	/// <summary>
	/// A collection of <see cref="CacheStatus"/> objects. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfStatuses : CacheArrayOfDT<CacheStatus>
	{
		internal CacheArrayOfStatuses() : base(ClientTypeId.tStatus) {}
	}

	/// <summary>
	/// A collection of <see cref="CacheTime"/> objects. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfTimes : CacheArrayOfDT<CacheTime>
	{
		internal CacheArrayOfTimes() : base(ClientTypeId.tTime) {}
	}

	/// <summary>
	/// A collection of <see cref="CacheDate"/> objects. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfDates : CacheArrayOfDT<CacheDate>
	{
		internal CacheArrayOfDates() : base(ClientTypeId.tDate) {}
	}

	/// <summary>
	/// A collection of <see cref="CacheDate"/> objects. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfMVDates : CacheArrayOfDT<CacheDate>
	{
		internal CacheArrayOfMVDates() : base(ClientTypeId.tMVDate) {}
	}

	/// <summary>
	/// A collection of <see cref="DateTime"/> objects.
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfDateTimes : CacheArrayOfDT<DateTime?>
	{
		internal CacheArrayOfDateTimes() : base(ClientTypeId.tTimeStamp) {}
	}

	/// <summary>
	/// A collection of <see cref="bool"/> items.
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfBooleans : CacheArrayOfDT<bool?>
	{
		internal CacheArrayOfBooleans() : base(ClientTypeId.tBool) {}
	}

	/// <summary>
	/// A collection of currency objects. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfCurrency : CacheArrayOfDT<decimal?>
	{
		internal CacheArrayOfCurrency() : base(ClientTypeId.tCurrency) {}
	}

	/// <summary>
	/// A collection of decimal of up to 28 digits in length, with up to 4 decimal places. This is typically used
	/// for financial calculations. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfDecimals : CacheArrayOfDT<decimal?>
	{
		internal CacheArrayOfDecimals() : base(ClientTypeId.tDecimal) {}
	}

	/// <summary>
	/// A collection of lists. 
	/// The items in this collection are sorted in key order.
	/// </summary>
	public class CacheArrayOfSysLists : CacheArrayOfDT<CacheSysList>
	{
		internal CacheArrayOfSysLists() : base(ClientTypeId.tList) {}
	}

	/// <summary>                                                              
	/// A collection of persistent objects of the same class.                 
	///                                                                       
	/// This class provides a mechanism for handling Cach&eacute; collections so that they can be bound to .NET	
	/// Windows Forms collections or controls and to make it easy to manipulate Cach&eacute; collections.		
	///                                                                       
	/// The contents of the collection is materialized at the client when needed.		
	/// It is stored in the local cache and can be accessed directly by index,		
	/// giving the appearance of a .NET Collection. Any changes made to the local		
	/// collection will only be saved to the server when the Cach&eacute; proxy object		
	/// is closed, either explicitly or when it is flushed from the local cache.		
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
	public class CacheArrayOfObjects : CacheArrayImpl, ICacheCollection, IDictionary, System.Collections.Specialized.INotifyCollectionChanged
	{
		private const string CountString = "Count";

		private bool allOpen;

		private static readonly byte[] initMsg = { 66, 70 };

		internal override byte[] InitMessage { get { return initMsg; } }

		internal override void SyncData() 
		{
			AssertIsConnected();
			// Elements from the earlier state are released before the key list is rebuilt. Their
			// owner links and references would otherwise outlive the entries that held them.
			CloseAllObjects();
			CacheClient.CacheConnection lconn = conn;
			CacheClient.ObjBind.IO.MsgReader reader;
			// The connection is the lock, so this request and the reading of its reply cannot
			// interleave with other messages on the same connection.
			lock (lconn)
			{
				reader = conn.MsgInitCollection(this);
				int count;
				reader.GetNextNotNull(out count);
				for (int i = 0; i < count; i++)
				{
					string key;
					reader.GetNext(out key);
 					// Each key gets an empty holder. The object itself is fetched later by the
 					// indexer, OpenAllObjects or the enumerator, so a null Value means "not loaded
 					// yet", not "no element".
 					coln[key] = new ValueHolder();
				}
			}
		}

		internal override void NotifyCollectionReset() 
		{
			OnCollectionReset();
		}

		internal Dictionary<string, ValueHolder> coln = new Dictionary<string, ValueHolder>();

		public CacheArrayOfObjects() {}

		internal CacheArrayOfObjects(CacheClient.CacheConnection conn, string srvClassName) : base(conn, srvClassName) {
			this.allOpen = true;
		}

		internal ICacheObject GetAt(string key)
		{
			CacheClient.CacheConnection lconn;
			this.AssertIsConnected();
			lock (lconn = conn)
			{
				CacheMethodSignature mtd = conn.GetMtdSignature();
				try
				{
					// The signature comes from the connection and is cleared in the finally block,
					// so the next call starts from an empty argument list even when RunMethod
					// throws.
					mtd.internalCall = true;
					mtd.SetReturnType(conn, ClientTypeId.tObject);
					mtd.Add(key, false);

					conn.RunMethod(this, "GetAt", mtd);

					return ((CacheObjReturnValue)mtd.ReturnValue).Value;
				}
				finally
				{
					mtd.Clear();
					// PostProcessing runs on failure as well as on success.
					conn.PostProcessing();
				}
			}
		}

		internal void InitColnElem(string key, long? oref, string className)
		{
			// A null oref leaves the holder empty, so the element stays unloaded.
			if (oref != null)
			{
				// The proxy is recorded with this collection and key as owner. RemovePropertyOwner
				// undoes this when the element is replaced, removed or closed.
				ICacheObject val = conn.AddProxyObj(oref.Value, className, ClientObjTypeId.tUnknown, ClientTypeId.tVoid);
				if (val != null) { val.AddPropertyOwner(this, key); }
				coln[key].Value = val;
			}
		}

		private void ResetColnElem(string key, ICacheObject elem)
		{
			ICacheObject val = coln[key].Value;
			// When the server returns the object already stored, a reference is still taken. The
			// caller closes the returned object afterwards, and the extra reference keeps the
			// count balanced.
			if (val == elem)
			{
				if (elem != null) { elem.AddRef(); }
				return; // maps to same already, nothing to do
			}
			if (val != null)
			{
				val.RemovePropertyOwner(this, key);
				val.Close();
			}
			coln[key].Value = elem;
			if (elem != null)
			{
				elem.AddRef();
				elem.AddPropertyOwner(this, key);
			}
		}

		internal bool ShouldInitColnElem(string key) 
		{ 
			return coln[key].Value == null;
		}

		public void OpenAllObjects()
		{
			// An empty collection has nothing to load lazily, so it counts as fully open and no
			// message is sent.
			if (this.Count == 0)
			{
				this.allOpen = true;
			}
			if (this.allOpen) { return; }
			// Servers below binding version 4.05 return two lists. The key list holds a key
			// followed by its oref for each element, and the value list holds one class name per
			// element.
			if (conn.BindSrvVersion < 4.05m)
			{
				CacheClient.ObjBind.IO.MsgReader r = conn.MsgGetArrayOfObjectsElements(this);
				byte[] bKeys;
				r.GetNext(out bKeys);
				CacheSysListReader keys = new CacheSysListReader(bKeys, conn.ServerEncoding, conn.ServerUnicode);
				// The first element of the key list is passed over before pairing starts.
				keys.MoveNext();

				byte[] bVals;
				r.GetNext(out bVals);
				CacheSysListReader vals = new CacheSysListReader(bVals, conn.ServerEncoding, conn.ServerUnicode);
				CacheSysList val = new CacheSysList(conn.ServerEncoding, conn.ServerUnicode);
				while (keys.MoveNext() && vals.MoveNext())
				{
					string key;
					keys.GetCurrent(out key);
					// The key list advances twice per element (key, then oref) while the value
					// list advances once. Only holders still empty are filled, so objects already
					// loaded keep their proxies.
					keys.MoveNext();
					if (this.ShouldInitColnElem(key))
					{
						long? oref; string className;
						keys.GetCurrent(out oref);
						vals.GetCurrent(out className);
						InitColnElem(key, oref, className);
					}
				}
			}
			else
			{
				// On newer servers the reply is handled inside this call, and nothing is read
				// here.
				conn.MsgGetArrayOfObjectsElements(this);
			}
			conn.PostProcessing();
			this.allOpen = true;
		}

		public void OpenAllObjects(Dictionary<string, System.Collections.IEnumerable> propertyPaths)
		{
			if (conn.BindSrvVersion < 4.07m)
			{
				// Opening with property paths needs binding version 4.07 or later.
				throw new NotSupportedException();
			}
			Dictionary<string, ICacheObject> resp;
			conn.MsgOpenAllObjects(this, propertyPaths, out resp);
			foreach (string key in resp.Keys)
			{
				ICacheObject obj = resp[key];
				ResetColnElem(key, obj);
				// ResetColnElem has taken its own reference, so the one handed back in the
				// response is released here.
				obj.Close();
			}
			conn.PostProcessing();
			this.allOpen = true;
		}

		internal void GetAllObjects(CacheClient.ObjBind.IO.MsgReader reader)
		{
			// Filling from a reader assumes no entries exist yet. A non-empty collection is
			// rejected rather than merged.
			if (this.coln.Count != 0)
			{
				throw new CacheUserErrorException("Recursive OpenAllObjects() expected the proxy object to be empty");
			}
			int n;
			reader.GetNextNotNull(out n);
			for (int i = 0; i < n; i++)
			{
				string key;
				reader.GetNextNotNull(out key);
				ICacheObject val = conn.MsgOpenAllObjectsElem();
				if (val != null) { val.AddPropertyOwner(this, key); }
				coln[key] = new ValueHolder(val);
			}
			// Every element was read with its object, so the collection is fully open and matches
			// the server.
			this.allOpen = true;
			this.MarkInSync();
		}

		public void CloseAllObjects()
		{
			while (coln.Count > 0)
			{
				// A fresh enumerator is taken on each pass because removing an entry invalidates
				// any running one. Each entry is removed before its object is closed, so the
				// collection no longer lists it.
				Dictionary<string, ValueHolder>.Enumerator itor = coln.GetEnumerator();
				itor.MoveNext();
				KeyValuePair<string, ValueHolder> pair = itor.Current;
				coln.Remove(pair.Key);
				if (pair.Value.Value != null)
				{
					ICacheObject val = pair.Value.Value;
					val.RemovePropertyOwner(this, pair.Key);
					val.Close();
				}
			}
			// After this the holders are gone, and any later access has to reload from the server.
			this.allOpen = false;
		}

		public IEnumerator GetEnumerator() 
		{
			return new Enumerator(this);
		}

		#region ICollection Members

		public int Count { get { return coln.Count; } }

		public bool IsSynchronized { get { return false; } }

		public object SyncRoot { get { return this; } }

		//Copies the elements of the Collection to an Array, starting at a particular Array index.
		public void CopyTo(Array array, int index)
		{
			// All objects are loaded first so the array receives objects, not empty placeholders.
			// The array needs room for Count items starting at index.
			OpenAllObjects();
			int i = index;
			foreach (KeyValuePair<string, ValueHolder> pair in coln)
			{
				array.SetValue(pair.Value.Value, i);
				++i;
			}
		}

		#endregion

		#region IDictionary Members

		IDictionaryEnumerator IDictionary.GetEnumerator()
		{
			return new Enumerator(this);
		}

		public bool Contains(object key)
		{
			return this.Contains((string)key);
		}

		public bool Contains(string key)
		{
			return coln.ContainsKey(key);
		}

		public void Add(object key, object value)
		{
			this.Add((string)key, value);
		}

		/// <summary>
		/// Duplicate keys are refused before anything is sent to the server.
		/// </summary>
		public void Add(string key, object value)
		{
			if (coln.ContainsKey(key))
			{
				throw new CacheUserErrorException("An element with the key is already in the collection.");
			}

			// With an open connection the server copy changes first. When disconnected,
			// LocalAccessAtDisconnect allows a local-only edit. Otherwise ExceptionIfNotOpen is
			// expected to throw before local state changes.
			if (this.Connection.State == ConnectionState.Open)
			{
				this.SetAt(key, value, typeof(ICacheObject), ClientTypeId.tObject);
			}
			else if (!Connection.LocalAccessAtDisconnect)
			{
				this.Connection.ExceptionIfNotOpen();
			}
			if (value != null)
			{
				ICacheObject val = (ICacheObject)value;
				val.AddPropertyOwner(this, key);
				// The collection holds its own reference to each stored object. Remove, the
				// indexer setter and CloseAllObjects release it.
				val.AddRef();
			}
			coln.Add(key, new ValueHolder(value as ICacheObject));

			OnCollectionReset();

			IsModified = true;
		}

		public void Clear()
		{
			if (this.Connection.State == ConnectionState.Open)
			{
				base.Clear();
			}
			else if (!Connection.LocalAccessAtDisconnect)
			{
				this.Connection.ExceptionIfNotOpen();
			}
			// The objects are closed before the key map is emptied, so every held reference is
			// released.
			CloseAllObjects();
			coln.Clear();
			// Nothing is left to load lazily, so an empty collection counts as fully open.
			this.allOpen = true;

			OnCollectionReset();

			IsModified = true;
		}

		public void Remove(object key)
		{
			this.Remove((string)key);
		}

		public void Remove(string key)
		{
			if (this.Connection.State == ConnectionState.Open)
			{
				this.RemoveAt(key);
			}
			else if (!Connection.LocalAccessAtDisconnect)
			{
				this.Connection.ExceptionIfNotOpen();
			}
			// The dictionary indexer throws KeyNotFoundException for a key that is not present.
			ICacheObject val = coln[key].Value;
			if (val != null)
			{
				val.RemovePropertyOwner(this, key);
				val.Close();
			}
			coln.Remove(key);

			OnCollectionReset();

			IsModified = true;
		}

		public System.Collections.ICollection Keys
		{
			get
			{
				return coln.Keys;
			}
		}

		public System.Collections.ICollection Values
		{
			get
			{
				// All objects are loaded first so the list contains no empty placeholders.
				OpenAllObjects();
				List<ICacheObject> result = new List<ICacheObject>(coln.Count);
				foreach (KeyValuePair<string, ValueHolder> pair in coln)
				{
					result.Add(pair.Value.Value);
				}
				return result;
			}
		}

		public bool IsReadOnly { get { return false; } }

		public bool IsFixedSize { get { return false; } }

		public object this[object key]
		{
			get
			{
				return this[(string)key];
			}
			set
			{
				this[(string)key] = value;
			}
		}

		public object this[string key]
		{
			get
			{
				// A missing key yields null instead of an exception. A present key whose holder is
				// empty is loaded through GetAt and cached in the holder.
				if (!coln.ContainsKey(key)) { return null; }
				ICacheObject val = coln[key].Value;
				if (val == null)
				{
					val = GetAt(key);
					if (val != null)
					{
						coln[key].Value = val;
						val.AddPropertyOwner(this, key);
					}
				}
				return val;
			}
			set
			{
				ValueHolder h;
				if (!coln.TryGetValue(key, out h))
				{
					h = new ValueHolder();
					coln[key] = h;
				}
				ICacheObject val = h.Value;
				// Assigning the object already stored changes nothing and raises no notification.
				if (val == (object)value) { return; }

				if (val != null)
				{
					val.RemovePropertyOwner(this, key);
					val.Close();
				}

				// Only the old object is released before the server call, so a failed call leaves
				// the holder still pointing at it.
				if (this.Connection.State == ConnectionState.Open)
				{
					this.SetAt(key, value, typeof(ICacheObject), ClientTypeId.tObject);
				}
				else if (!Connection.LocalAccessAtDisconnect)
				{
					this.Connection.ExceptionIfNotOpen();
				}
				h.Value = value as ICacheObject;
				if (value != null)
				{
					val = (ICacheObject)value;
					val.AddPropertyOwner(this, key);
					val.AddRef();
				}

				OnCollectionReset();

				IsModified = true;
			}
		}

		#endregion

		#region INotifyCollectionChanged Members

		public virtual event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

		private void OnCollectionReset()
		{
			// Binding controls are told that Count may have changed and that the whole list must
			// be re-read. Every change raises Reset rather than an item-level action.
			NotifyPropertyChanged(CountString);
			if (CollectionChanged != null)
			{
				CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
			}
		}

		#endregion

		public override void Close(bool useCache)
		{
			// close all the elements first
			if (this.RefCount == 1) { this.CloseAllObjects(); }

			base.Close(useCache);
		}
		#region IEnumerator helper nested classes

		internal class ValueHolder
		{
			public ICacheObject Value;

			public ValueHolder(ICacheObject val) { this.Value = val; }

			public ValueHolder() : this(null) { }
		}

		internal class Enumerator : IDictionaryEnumerator
		{
			CacheArrayOfObjects colnOwner;
			Dictionary<string, ValueHolder>.Enumerator itor;

			public Enumerator(CacheArrayOfObjects colnOwner)
			{
				this.colnOwner = colnOwner;
				this.itor = colnOwner.coln.GetEnumerator();
			}

			public object Current
			{
				get
				{
					KeyValuePair<string, ValueHolder> pair = itor.Current;
					// Reading through the owner's indexer fills the same holder instance that pair
					// refers to, so the following line sees the loaded object.
					if (pair.Value.Value == null) { object obj = colnOwner[pair.Key]; }
					return new System.Collections.DictionaryEntry(pair.Key, pair.Value.Value);
				}
			}

			public bool MoveNext()
			{
				return itor.MoveNext();
			}


			public void Reset()
			{
				itor = colnOwner.coln.GetEnumerator();
			}

			public object Key { get { return ((System.Collections.DictionaryEntry)Current).Key; } }

			public object Value { get { return ((System.Collections.DictionaryEntry)Current).Value; } }

			public System.Collections.DictionaryEntry Entry { get { return (System.Collections.DictionaryEntry)Current; } }

		}
		#endregion
	}

	#region Generic version

	/// <summary>                                                              
	/// A collection of persistent objects of the same class.                 
	/// This class provides a mechanism for handling Cach&eacute; collections so that they can be bound to .NET	
	/// Windows Forms collections or controls and to make it easy to manipulate Cach&eacute; collections.		
	///                                                                       
	/// The contents of the collection is materialized at the client when needed.		
	/// It is stored in the local cache and can be accessed directly by index,		
	/// giving the appearance of a .NET Collection. Any changes made to the local		
	/// collection will only be saved to the server when the Cach&eacute; proxy object		
	/// is closed, either explicitly or when it is flushed from the local cache.		
	/// </summary>				

	public class CacheArrayOfObjects<T> : CacheArrayOfObjects, IDictionary<string, T> where T : class, ICacheObject
	{
		#region IDictionary<K,V> Members

		public new T this[string key]
		{
			get { return base[key] as T; }
			set { base[key] = value; }
		}

		public bool ContainsKey(string key)
		{
			return this.Contains(key);
		}

		public bool Contains(KeyValuePair<string, T> pair)
		{
			T item;
			// Values are compared by reference, not by content.
			return TryGetValue(pair.Key, out item) && item == pair.Value;
		}


		public void Add(string key, T value)
		{
			base.Add(key, value);
		}

		public void Add(KeyValuePair<string, T> pair)
		{
			Add(pair.Key, pair.Value);
		}


		public new bool Remove(string key)
		{
			// The result reports whether the key existed before removal.
			bool contained = ContainsKey(key);
			if (contained) { base.Remove(key); }
			return contained;
		}

		public bool Remove(KeyValuePair<string, T> pair)
		{
			return Remove(pair.Key);
		}


		public bool TryGetValue(string key, out T value)
		{
			if (this.Contains(key))
			{
				// This goes through the base indexer, so an unloaded element is fetched from the
				// server here.
				value = base[key] as T;
				return true;
			}
			value = null;
			return false;
		}


		public new ICollection<string> Keys
		{
			get 
			{
				System.Collections.ICollection baseKeys = base.Keys;
				List<string> keys = new List<string>(baseKeys.Count);
				foreach (string key in baseKeys) { keys.Add(key); }
				return keys;
			}
		}

		public new ICollection<T> Values
		{
			get 
			{
				System.Collections.ICollection baseValues = base.Values;
				List<T> values = new List<T>(baseValues.Count);
				foreach (object value in baseValues) { values.Add(value as T); }
				return values;
			}
		}

		#endregion

		#region ICollection<KeyValuePair<string,T>> Members


		public void CopyTo(KeyValuePair<string, T>[] array, int arrayIndex)
		{
			OpenAllObjects();
			int i = arrayIndex;
			foreach (KeyValuePair<string, ValueHolder> pair in coln)
			{
				// Elements are loaded first so no pair carries a null value for an object that
				// exists. The array needs room for Count pairs starting at arrayIndex.
				array[i] = new KeyValuePair<string, T>(pair.Key, pair.Value.Value as T);
				++i;
			}
		}

		#endregion

		#region IEnumerable<KeyValuePair<K,V>> Members

		public new IEnumerator<KeyValuePair<string, T>> GetEnumerator()
		{
			// This wraps the non-generic enumerator so typed enumeration shares the same lazy
			// loading of each element.
			return new Enumerator(base.GetEnumerator() as CacheArrayOfObjects.Enumerator);
		}

		#endregion

		#region IEnumerator helper nested classes

		internal new class Enumerator : IEnumerator<KeyValuePair<string, T>>, IDictionaryEnumerator
		{
			CacheArrayOfObjects.Enumerator enumerator;

			public Enumerator(CacheArrayOfObjects.Enumerator val)
			{
				this.enumerator = val;
			}

			#region IEnumerator<KeyValuePair<string,T>> Members

			public KeyValuePair<string, T> Current
			{
				get 
				{
					System.Collections.DictionaryEntry entry = (System.Collections.DictionaryEntry)enumerator.Current;
					// An object that is not a T comes out as null.
					return new KeyValuePair<string, T>(entry.Key as string, entry.Value as T);
				}
			}

			#endregion

			#region IEnumerator Members

			object System.Collections.IEnumerator.Current
			{
				get { return ((IEnumerator<KeyValuePair<string, T>>)this).Current; }
			}

			public bool MoveNext()
			{
				return enumerator.MoveNext();
			}

			public void Reset()
			{
				enumerator.Reset();
			}

			#endregion

			#region IDictionaryEnumerator Members

			public object Key { get { return ((IEnumerator<KeyValuePair<string, T>>)this).Current.Key; } }

			public object Value { get { return ((IEnumerator<KeyValuePair<string, T>>)this).Current.Value; } }

			/// <summary>
			/// Entry comes from the inner enumerator and keeps the untyped key and value.
			/// </summary>
			public System.Collections.DictionaryEntry Entry { get { return enumerator.Entry; } }

			#endregion

			public void Dispose()
			{
            }
		}
		#endregion
	}

	#endregion

	/// <summary>                                                              
	/// A collection of persistent objects of the same class.                 
	///                                                                       
	/// This class provides a mechanism for handling Cach&eacute; collections so that they 
	/// can be bound to .NET Windows Forms collections or controls and to make it 
	/// easy to manipulate Cach&eacute; collections.	
	///                                                                       
	/// The contents of the collection is materialized at the client when needed.	
	/// It is stored in the local cache and can be accessed directly by index, 	
	/// giving the appearance of a .NET Collection. Any changes made to the local 
	/// collection will only be saved to the server when the Cach&eacute; proxy object 
	/// is closed, either explicitly or when it is flushed from the local cache.	
	/// </summary>
	[System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix")]
	public class CacheLibArrayOfObjects : CacheArrayOfObjects
	{
		public CacheLibArrayOfObjects(CacheClient.CacheConnection conn)
			: base(conn, "%Library.ArrayOfObjects")
		{
		}

		public CacheLibArrayOfObjects()
		{
		}
	}
}
