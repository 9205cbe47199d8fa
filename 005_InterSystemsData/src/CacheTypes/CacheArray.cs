using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;


namespace InterSystems.Data.CacheTypes
{
	public abstract class CacheArrayImpl : CacheCollection
	{
		internal CacheArrayImpl()
		{
		}


		internal CacheArrayImpl(CacheConnection conn, string srvClassName) : base(conn, srvClassName)
		{
		}


		internal void SetAt(string key, object val, System.Type typeArg, ClientTypeId typeId)
		{
			AssertIsConnected();
			lock(conn)
			{
				CacheMethodSignature sig = conn.GetMtdSignature();
				string methodName = "SetAt";

				try
				{
					sig.internalCall = true;
					sig.SetReturnType(conn, ClientTypeId.tStatus);
					// The value is added before the key, which is the argument order of the
					// server's SetAt.
					sig.Add(val, conn, typeArg, typeId, false);
					sig.Add(key, false);
					conn.RunMethod(this, methodName, sig);
					CacheStatus status = ((CacheStatusReturnValue) sig.ReturnValue).Value;
					// A failed status becomes an exception. Callers update their dictionary only
					// after this returns, so the client copy is left unchanged.
					if (!status.IsOK)
						throw new CacheObjException(status.Message);
				}
				finally
				{
					sig.Clear();
					conn.PostProcessing();
				}
			}
		}


		internal void RemoveAt(string key)
		{
			AssertIsConnected();
			lock(conn)
			{
				CacheMethodSignature sig = conn.GetMtdSignature();

				try
				{
					sig.internalCall = true;
					sig.SetReturnType(conn, ClientTypeId.tVoid);
					sig.Add(key, false);
					conn.RunMethod(this, "RemoveAt", sig);
				}
				finally
				{
					sig.Clear();
					conn.PostProcessing();
				}
			}
		}
	}


	/// <summary>
	/// Server side of a keyed array. It sends the messages, while Impl holds the client dictionary
	/// that SyncData fills.
	/// </summary>
	class CacheArrayOfDTImpl<T> : CacheArrayImpl
	{
		public CacheArrayOfDT<T> Impl;
		static readonly byte[] initMsg = {(byte)'B', (byte)'D'};

		internal override byte[] InitMessage
		{
			get { return initMsg; }
		}


		internal override void SyncData()
		{
			AssertIsConnected();
			MsgReader reader;
			lock(conn)
			{
				reader = conn.MsgInitCollection(this);
				// The reply is read inside the lock, so no other call can use the connection
				// before it is consumed.
				Impl.GetData(reader);
			}
		}
	}


	/// <summary>
	/// Reads such as indexing, ContainsKey and enumeration use only the client dictionary and never
	/// contact the server. Writes go to the server first, then the dictionary, and set IsModified.
	/// </summary>
	public abstract class CacheArrayOfDT<T> : ICacheCollection, IDictionary<string, T>, ICacheObject, IDisposable, INotifyPropertyChanged
	{
		private const string CountString = "Count";
		CacheArrayOfDTImpl<T> srvColn;
		Dictionary<string, T> clientColn;
		internal ClientTypeId typeId;

		internal CacheArrayOfDT(ClientTypeId elemTypeId)
		{
			srvColn = new CacheArrayOfDTImpl<T>();
			clientColn = new Dictionary<string, T>();
			srvColn.Impl = this;
			typeId = elemTypeId;
		}


		internal CacheArrayOfDT(CacheConnection conn, ClientTypeId elemTypeId, string srvClassName) :
				this(elemTypeId)
		{
			// Marked in sync before Init, as a newly created array starts empty on both sides.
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
		/// Replaces the contents with a count followed by key and value pairs. A repeated key makes
		/// Dictionary.Add throw.
		/// </summary>
		internal void GetData(MsgReader reader)
		{
			clientColn.Clear();
			int cnt;
			reader.GetNextNotNull(out cnt);
			for (int i = 0; i < cnt; i++)
			{
				string key;
				reader.GetNext(out key);
				clientColn.Add(key, (T) srvColn.GetNextDTColnElem(reader, typeId));
			}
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


        public virtual string ClassServerName()
        {
            return "";
        }


        public virtual InterSystems.Data.CacheClient.ObjBind.MetaInfo.GenRuntimeClassDef GetRuntimeMetaInfoWrapper()
        {
            return null;
        }


		public CacheConnection Connection
		{
			get
			{
				return srvColn.Connection;
			}
		}


		public void Init(CacheConnection conn, long oref, string clsName)
		{
			srvColn.Init(conn, oref, clsName);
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
			// Reference counts for this wrapper are kept by CacheObject, not by srvColn.
			CacheObject.AddRef(this);
		}


		public bool IsConnected
		{
			get
			{
				return srvColn.IsConnected;
			}
		}


		public int RefCount
		{
			get
			{
				return CacheObject.GetRefCount(this);
			}
		}


		public void AddPropertyOwner(ICacheObject owner, string propName)
		{
			srvColn.AddPropertyOwner(owner, propName);
		}


		public void RemovePropertyOwner(ICacheObject owner, string propName)
		{
			srvColn.RemovePropertyOwner(owner, propName);
		}


		public void RemovePropertyOwner(ICacheObject owner)
		{
			srvColn.RemovePropertyOwner(owner);
		}


		public List<ICacheObject> GetPropertyOwners()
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


	    public virtual bool IsClassGeneratedImpl()
	    {
	        return false;
	    }


		#region IDictionary<string,T> Members

		public void Add(string key, T value)
		{
			if (Connection.State == ConnectionState.Open)
				srvColn.SetAt(key, value, typeof(T), typeId);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			clientColn.Add(key, value);
			IsModified = true;
		}


		public bool ContainsKey(string key)
		{
			return clientColn.ContainsKey(key);
		}


		public ICollection<string> Keys
		{
			get
			{
				return clientColn.Keys;
			}
		}


		public bool Remove(string key)
		{
			if (Connection.State == ConnectionState.Open)
				srvColn.RemoveAt(key);
			else if (!Connection.LocalAccessAtDisconnect)
				Connection.ExceptionIfNotOpen();
			bool res = clientColn.Remove(key);
			IsModified = true;
			return res;
		}


		public bool TryGetValue(string key, out T value)
		{
			return clientColn.TryGetValue(key, out value);
		}


		public ICollection<T> Values
		{
			get
			{
				return clientColn.Values;
			}
		}


		public T this[string key]
		{
			get
			{
				// A missing key throws KeyNotFoundException. TryGetValue avoids that.
				return clientColn[key];
			}

			set
			{
				if (Connection.State == ConnectionState.Open)
					srvColn.SetAt(key, value, typeof(T), typeId);
				else if (!Connection.LocalAccessAtDisconnect)
					Connection.ExceptionIfNotOpen();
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
			// Copies only as many pairs as fit after arrayIndex, and drops the rest without an
			// error.
			while (enumerator.MoveNext() && arrayIndex < array.Length)
				array[arrayIndex++] = enumerator.Current;
		}


		public int Count
		{
			get { return clientColn.Count; }
		}


		public bool IsReadOnly
		{
			get { return false; }
		}


		public bool Remove(KeyValuePair<string, T> item)
		{
			return Remove(item.Key);
		}

		#endregion


		#region IEnumerable<KeyValuePair<string,T>> Members

		public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
		{
			return clientColn.GetEnumerator();
		}

		#endregion


		#region IEnumerable Members

		IEnumerator IEnumerable.GetEnumerator()
		{
			return clientColn.GetEnumerator();
		}

		#endregion


		#region INotifyPropertyChanged Members

		PropertyChangedEventHandler propertyChanged;

		public event PropertyChangedEventHandler PropertyChanged
		{
			// Synchronized locks on this instance while a handler is added or removed.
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
		#endregion
		public override string ToString()
		{
			return srvColn.ToString();
		}
	}


	/// <summary>
	/// Each subclass pairs a value type with the ClientTypeId used to encode and decode its
	/// elements. For example, Currency and Decimals share decimal? but differ in that id.
	/// </summary>
	public class CacheArrayOfIntegers : CacheArrayOfDT<long?>
	{
		internal CacheArrayOfIntegers() : base(ClientTypeId.tInt)
		{
		}
	}


	public class CacheArrayOfDoubles : CacheArrayOfDT<double?>
	{
		internal CacheArrayOfDoubles() : base(ClientTypeId.tDouble)
		{
		}
	}


	public class CacheArrayOfBinaries : CacheArrayOfDT<byte[]>
	{
		internal CacheArrayOfBinaries() : base(ClientTypeId.tBinary)
		{
		}
	}


	public class CacheArrayOfStrings : CacheArrayOfDT<string>
	{
		internal CacheArrayOfStrings() : base(ClientTypeId.tString)
		{
		}
		
		/// <summary>
		/// Bound to %Library.ArrayOfDataTypes. The public CacheArrayOfDataTypes is built on this
		/// constructor.
		/// </summary>
		internal CacheArrayOfStrings(CacheConnection conn) 
			: base(conn, ClientTypeId.tString, "%Library.ArrayOfDataTypes")
		{}
	}


	public class CacheArrayOfDataTypes : CacheArrayOfStrings
	{
		public CacheArrayOfDataTypes(CacheConnection conn)
			: base(conn)
		{
		}


		public CacheArrayOfDataTypes()
		{
		}
	}


	public class CacheArrayOfStatuses : CacheArrayOfDT<CacheStatus>
	{
		internal CacheArrayOfStatuses() : base(ClientTypeId.tStatus)
		{
		}
	}


	public class CacheArrayOfTimes : CacheArrayOfDT<CacheTime>
	{
		internal CacheArrayOfTimes() : base(ClientTypeId.tTime)
		{
		}
	}


	public class CacheArrayOfDates : CacheArrayOfDT<CacheDate>
	{
		internal CacheArrayOfDates() : base(ClientTypeId.tDate)
		{
		}
	}


	public class CacheArrayOfMVDates : CacheArrayOfDT<CacheDate>
	{
		/// <summary>
		/// Same value type as CacheArrayOfDates, but values travel as tMVDate.
		/// </summary>
		internal CacheArrayOfMVDates() : base(ClientTypeId.tMVDate)
		{
		}
	}


	public class CacheArrayOfDateTimes : CacheArrayOfDT<DateTime?>
	{
		internal CacheArrayOfDateTimes() : base(ClientTypeId.tTimeStamp)
		{
		}
	}


	public class CacheArrayOfBooleans : CacheArrayOfDT<bool?>
	{
		internal CacheArrayOfBooleans() : base(ClientTypeId.tBool)
		{
		}
	}


	public class CacheArrayOfCurrency : CacheArrayOfDT<decimal?>
	{
		internal CacheArrayOfCurrency() : base(ClientTypeId.tCurrency)
		{
		}
	}


	public class CacheArrayOfDecimals : CacheArrayOfDT<decimal?>
	{
		internal CacheArrayOfDecimals() : base(ClientTypeId.tDecimal)
		{
		}
	}


	public class CacheArrayOfSysLists : CacheArrayOfDT<CacheSysList>
	{
		internal CacheArrayOfSysLists() : base(ClientTypeId.tList)
		{
		}
	}
}
