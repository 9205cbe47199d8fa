/*
 * Dictionary proxies for server arrays of data-type values keyed by strings. IRISArrayOfDT<T>
 * holds a client Dictionary and an IRISArrayOfDTImpl<T> for the server side; the Impl points back
 * to the wrapper, and its SyncData hook reloads the whole dictionary through GetData. Identity,
 * connection, close, owner and dirty-flag members are forwarded to that server-side object, while
 * reference counts are kept in IRISObject. Each concrete subclass fixes T and the ClientTypeId
 * used to convert values.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.IO;


namespace InterSystems.Data.IRISTypes
{
	/// <summary>
	/// Server-side half of IRISArrayOfDT&lt;T&gt;; Impl must be set before SyncData runs, which the
	/// wrapper's constructor does.
	/// </summary>
	class IRISArrayOfDTImpl<T> : IRISArrayImpl
	{
		public IRISArrayOfDT<T> Impl;
		static readonly byte[] initMsg = {(byte)'B', (byte)'D'};

		internal override byte[] InitMessage
		{
			get { return initMsg; }
		}


		/// <summary>
		/// Requires a live connection, then replaces the client dictionary with the server's
		/// contents.
		/// </summary>
		internal override void SyncData()
		{
			AssertIsConnected();
			Impl.GetData();
		}
	}


	/// <summary>
	/// Reads such as indexing, ContainsKey and enumeration first sync the client dictionary, which
	/// loads every pair from the server when it is out of sync, and then use only the dictionary.
	/// Writes go to the server first, then the dictionary, and set IsModified.
	/// </summary>
	public abstract class IRISArrayOfDT<T> : IIRISCollection, IDictionary<string, T>, IIRISObject, IDisposable, INotifyPropertyChanged
	{
		private const string CountString = "Count";
		internal IRISArrayOfDTImpl<T> srvColn;
		internal Dictionary<string, T> clientColn;
		internal ClientTypeId typeId;

		internal IRISArrayOfDT(ClientTypeId elemTypeId)
		{
			srvColn = new IRISArrayOfDTImpl<T>();
			clientColn = new Dictionary<string, T>();
			srvColn.Impl = this;
			typeId = elemTypeId;
		}


		/// <summary>
		/// Creates a server object of srvClassName on conn. The collection is marked in sync before
		/// Init, so the empty dictionary stands as its contents, and Init runs under a lock on
		/// conn.
		/// </summary>
		internal IRISArrayOfDT(BindingsConnection conn, ClientTypeId elemTypeId, string srvClassName) :
				this(elemTypeId)
		{
			srvColn.MarkInSync();
			lock(conn)
				srvColn.Init(conn, srvClassName);
		}


		public void Sync()
		{
			srvColn.Sync();
		}


		public bool InitializedCache
		{
			get
			{
				return srvColn.InitializedCache;
			}
		}


		public void InvalidateCache()
		{
			srvColn.InvalidateCache();
		}


		/// <summary>
		/// Replaces the contents with the server's key and value pairs, read one GetNext at a time
		/// until the key comes back null.
		/// </summary>
		internal void GetData()
		{
			clientColn.Clear();
			string key = null;
			do
			{
				// GetNext takes the previous key by ref and replaces it with the next one,
				// starting from null; a null key ends the loop, so an empty server array leaves
				// the dictionary empty. Values are cast to T, so typeId must produce values of T.
				object val = srvColn.GetNext(ref key, typeId);
				if (key != null)
					clientColn.Add(key, (T) val);
			} while (key != null);
		}


		public long Oref
		{
			get
			{
				return srvColn.Oref;
			}
		}


		public string ClassName
		{
			get
			{
				return srvColn.ClassName;
			}
		}


        /// <summary>
        /// Base defaults of no server class name and no runtime metadata; subclasses may override
        /// both.
        /// </summary>
        public virtual string ClassServerName()
        {
            return "";
        }


        public virtual InterSystems.Data.IRISClient.ObjBind.MetaInfo.GenRuntimeClassDef GetRuntimeMetaInfoWrapper()
        {
            return null;
        }


		public BindingsConnection Connection
		{
			get
			{
				return srvColn.Connection;
			}
		}


		public void Init(BindingsConnection conn, long oref, string clsName)
		{
			srvColn.Init(conn, oref, clsName);
		}


		public void Init(BindingsConnection conn, long oref, string clsName, InterSystems.Data.IRISClient.ADO.IRISObject nativeObject)
		{
			srvColn.Init(conn, oref, clsName, nativeObject);
		}


		public InterSystems.Data.IRISClient.ADO.IRISObject NativeObject
		{
			get { return srvColn.NativeObject; }
			set { srvColn.NativeObject = value; }
		}


		public void Dispose()
		{
			srvColn.Dispose();
		}


		public void Close(bool useCache)
		{
			srvColn.Close(useCache);
		}


		public void Close()
		{
			Close(true);
		}


		public void DropConnection()
		{
			srvColn.DropConnection();
		}


		public void AddRef()
		{
			// Reference counts for this wrapper are kept by IRISObject, not by srvColn.
			IRISObject.AddRef(this);
		}


		public bool IsConnected
		{
			get
			{
				return srvColn.IsConnected;
			}
		}


		/// <summary>
		/// Read from IRISObject, matching AddRef, not from srvColn.
		/// </summary>
		public int RefCount
		{
			get
			{
				return IRISObject.GetRefCount(this);
			}
		}


		public void AddPropertyOwner(IIRISObject owner, string propName)
		{
			srvColn.AddPropertyOwner(owner, propName);
		}


		public void RemovePropertyOwner(IIRISObject owner, string propName)
		{
			srvColn.RemovePropertyOwner(owner, propName);
		}


		public void RemovePropertyOwner(IIRISObject owner)
		{
			srvColn.RemovePropertyOwner(owner);
		}


		public List<IIRISObject> GetPropertyOwners()
		{
			return srvColn.GetPropertyOwners();
		}


		public bool IsModified
		{
			get
			{
				return srvColn.IsModified;
			}
			set
			{
				srvColn.IsModified = value;
			}
		}


		public bool IsDescendantModified
		{
			get
			{
				return srvColn.IsDescendantModified;
			}
			set
			{
				srvColn.IsDescendantModified = value;
			}
		}


		public void MarkPropertyOwnersDescendantModified()
		{
			srvColn.MarkPropertyOwnersDescendantModified();
		}


	    public bool IsClassGenerated {
	        get {
	            return IsClassGeneratedImpl();
	        }
	    }


	    /// <summary>
	    /// Returns false here; overriding it is the only way IsClassGenerated changes.
	    /// </summary>
	    public virtual bool IsClassGeneratedImpl()
	    {
	        return false;
	    }


		#region IDictionary<string,T> Members

		public void Add(string key, T value)
		{
			// Server first: an open connection gets the SetAt; a closed one with
			// LocalAccessAtDisconnect changes only the dictionary; otherwise ExceptionIfNotOpen is
			// called. Add does not Sync first. Remove, Clear and the indexer setter follow the
			// same pattern.
			if (Connection.State == ConnectionState.Open)
				srvColn.SetAt(key, value, typeof(T), typeId);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			clientColn.Add(key, value);
			IsModified = true;
		}


		public virtual bool ContainsKey(string key)
		{
			Sync();
			return clientColn.ContainsKey(key);
		}


		public ICollection<string> Keys
		{
			get
			{
				Sync();
				return clientColn.Keys;
			}
		}


		public virtual bool Remove(string key)
		{
			if (Connection.State == ConnectionState.Open)
				srvColn.RemoveAt(key);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			// The result only tells whether the client dictionary held the key; IsModified is set
			// even when nothing was removed.
			bool res = clientColn.Remove(key);
			IsModified = true;
			return res;
		}


		public virtual bool TryGetValue(string key, out T value)
		{
			Sync();
			return clientColn.TryGetValue(key, out value);
		}


		public ICollection<T> Values
		{
			get
			{
				Sync();
				return clientColn.Values;
			}
		}


		public T this[string key]
		{
			get
			{
				Sync();
				return clientColn[key];
			}

			set
			{
				if (Connection.State == ConnectionState.Open)
					srvColn.SetAt(key, value, typeof(T), typeId);
				else if (!Connection.LocalAccessAtDisconnect)
					Connection.ExceptionIfNotOpen();
				// Assignment rather than Add, so setting an existing key replaces its value
				// instead of throwing.
				clientColn[key] = value;
				IsModified = true;
			}
		}

		#endregion


		#region ICollection<KeyValuePair<string,T>> Members

		public void Add(KeyValuePair<string, T> item)
		{
			Add(item.Key, item.Value);
		}


		public void Clear()
		{
			if (Connection.State == ConnectionState.Open)
				srvColn.Clear();
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			clientColn.Clear();
			IsModified = true;
		}


		public void CopyTo(KeyValuePair<string, T>[] array, int arrayIndex)
		{
			IEnumerator<KeyValuePair<string, T>> enumerator = GetEnumerator();
			// Copies until the pairs or the array run out, so a short array gets as many pairs as
			// fit; GetEnumerator syncs first.
			while (enumerator.MoveNext() && arrayIndex < array.Length)
				array[arrayIndex++] = enumerator.Current;
		}


		public int Count
		{
			get
			{
				Sync();
				return clientColn.Count;
			}
		}


		public bool IsReadOnly
		{
			get { return false; }
		}


		public bool Remove(KeyValuePair<string, T> item)
		{
			return Remove(item.Key);
		}


		public bool Contains(KeyValuePair<string, T> item)
		{
			Sync();
			// Cast to the collection interface so a pair matches only when both key and value are
			// equal.
			return ((ICollection<KeyValuePair<string, T>>)clientColn).Contains(item);
		}

		#endregion


		#region IEnumerable<KeyValuePair<string,T>> Members

		public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
		{
			Sync();
			return clientColn.GetEnumerator();
		}

		#endregion


		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			Sync();
			return clientColn.GetEnumerator();
		}

		#endregion


		#region INotifyPropertyChanged Members

		PropertyChangedEventHandler propertyChanged;

		public event PropertyChangedEventHandler PropertyChanged
		{
			// Synchronized accessors lock on the instance while the handler list changes.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add
			{
				propertyChanged += value;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove
			{
				propertyChanged -= value;
			}
		}


		void OnPropertyChanged(string propName)
		{
			if (propertyChanged != null)
				propertyChanged(this, new PropertyChangedEventArgs(propName));
		}


		public event System.Collections.Specialized.NotifyCollectionChangedEventHandler CollectionChanged;

		/// <summary>
		/// Reports a whole-collection change: Count first, then a Reset on CollectionChanged if any
		/// handler is attached.
		/// </summary>
		internal void OnCollectionReset()
		{
			OnPropertyChanged(CountString);
			if (CollectionChanged != null)
				CollectionChanged(this, new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
		}
		#endregion
		public override string ToString()
		{
			return srvColn.ToString();
		}
	}


	public class IRISArrayOfIntegers : IRISArrayOfDT<long?>
	{
		/// <summary>
		/// Each subclass constructor passes the ClientTypeId that converts server values to its T;
		/// these instances have no server object until Init.
		/// </summary>
		internal IRISArrayOfIntegers() : base(ClientTypeId.tInt)
		{
		}
	}


	public class IRISArrayOfDoubles : IRISArrayOfDT<double?>
	{
		internal IRISArrayOfDoubles() : base(ClientTypeId.tDouble)
		{
		}
	}


	public class IRISArrayOfBinaries : IRISArrayOfDT<byte[]>
	{
		internal IRISArrayOfBinaries() : base(ClientTypeId.tBinary)
		{
		}
	}


	public class IRISArrayOfStrings : IRISArrayOfDT<string>
	{
		internal IRISArrayOfStrings() : base(ClientTypeId.tString)
		{
		}
		
		/// <summary>
		/// Bound to %Library.ArrayOfDataTypes. The public IRISArrayOfDataTypes is built on this
		/// constructor.
		/// </summary>
		internal IRISArrayOfStrings(BindingsConnection conn) 
			: base(conn, ClientTypeId.tString, "%Library.ArrayOfDataTypes")
		{}
	}


	public class IRISArrayOfDataTypes : IRISArrayOfStrings
	{
		public IRISArrayOfDataTypes(BindingsConnection conn)
			: base(conn)
		{
		}


		/// <summary>
		/// Uses the connectionless IRISArrayOfStrings constructor, so element values are strings
		/// and no server object exists until Init.
		/// </summary>
		public IRISArrayOfDataTypes()
		{
		}
	}


	public class IRISArrayOfStatuses : IRISArrayOfDT<IRISStatus>
	{
		internal IRISArrayOfStatuses() : base(ClientTypeId.tStatus)
		{
		}
	}


	public class IRISArrayOfTimes : IRISArrayOfDT<IRISTime>
	{
		internal IRISArrayOfTimes() : base(ClientTypeId.tTime)
		{
		}
	}
}
