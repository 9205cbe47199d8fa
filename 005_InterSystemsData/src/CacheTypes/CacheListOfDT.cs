using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using InterSystems.Data.CacheClient.ObjBind.IO;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

namespace InterSystems.Data.CacheTypes
{
  #region CacheListOfDTImpl

  internal class CacheListOfDTImpl<T> : CacheListImpl
  {
    public CacheListOfDT<T> Impl;

    #region Protected methods

    internal override byte[] InitMessage
    {
      get
      {
        return initMsg;
      }
    }

    #region SyncData

    internal override void SyncData()
    {
      AssertIsConnected();
#if !NO_LOCK
      lock (conn)
      {
#endif
      MsgReader reader = conn.MsgInitCollection(this);
      Impl.GetData(reader);
#if !NO_LOCK
      }
#endif
    }
    #endregion SyncData

    #region Constructors

    public CacheListOfDTImpl()
      : base()
    {
    }
    #endregion Constructors

    #endregion Protected methods

    private static readonly byte[] initMsg = { (byte)'\x42', (byte)'\x43' };
  }
  #endregion CacheListOfDTImpl

  #region CacheListOfDT

  /// <summary>
  /// Cache Data Type Lists. In principle, every data type should have this class since
  /// it could be a type in a property.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class CacheListOfDT<T> : ICacheCollection, IList<T>, System.ComponentModel.INotifyPropertyChanged
  {
    #region Constructors

    internal CacheListOfDT(ClientTypeId elemTypeId)
    {
      srvColn = new CacheListOfDTImpl<T>();
      clientColn = new System.Collections.Generic.List<T>();
      srvColn.Impl = this;
      typeId = elemTypeId;
    }

    #region CacheListOfDT (internal)

    internal CacheListOfDT(CacheConnection conn, ClientTypeId elemTypeId, string srvClassName)
      : this(elemTypeId)
    {
      srvColn.MarkInSync();
#if !NO_LOCK
      lock (conn)
      {
#endif
        srvColn.Init(conn, srvClassName);
#if !NO_LOCK
      }
#endif
    }
    #endregion CacheListOfDT (internal)

    #endregion Constructors

    #region Public methods

    #region Sync

    public void Sync()
    {
      srvColn.Sync();
    }
    #endregion Sync

    #region InitializedCache

    public bool InitializedCache
    {
      get
      {
        return srvColn.InitializedCache;
      }
    }
    #endregion InitializedCache

    #region InvalidateCache

    public void InvalidateCache()
    {
      srvColn.InvalidateCache();
    }
    #endregion InvalidateCache


    #endregion Public methods

    #region Internal methods

    #region GetData

    internal void GetData(MsgReader reader)
    {
      int count;
      reader.GetNextNotNull(out count);
      clientColn.Clear();
      clientColn.Capacity = count;
      for (int i = 0; i < count; i++)
      {
        clientColn.Add((T)srvColn.GetNextDTColnElem(reader, typeId));
      }
    }
    #endregion GetData
    #endregion Internal methods

    #region ICacheObject Members

    public long Oref
    {
      get { return srvColn.Oref; }
    }
                 
    public string ClassName
    {
      get { return srvColn.ClassName; }
    }

    public virtual string ClassServerName()
    {
      return "";
    }

    public virtual GenRuntimeClassDef GetRuntimeMetaInfoWrapper()
    {
      return null;
    }

    public CacheConnection Connection
    {
      get { return srvColn.Connection; }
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

    #region Reference counting

    public void AddRef()
    {
      CacheObject.AddRef(this);
    }

    public bool IsConnected
    {
      get { return srvColn.IsConnected; }
    }

    public int RefCount
    {
      get
      {
        return CacheObject.GetRefCount(this);
      }
    }
    #endregion Reference counting

    #region Embedded objects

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

    #region Dirty bits
    public bool IsModified
    {
      get { return srvColn.IsModified; }
      set { srvColn.IsModified = value; }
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

    #endregion Dirty bits

    public bool IsClassGenerated
    {
      get { return IsClassGeneratedImpl(); }
    }

    #region Legacy methods
    public virtual bool IsClassGeneratedImpl()
    {
      return false;
    }
    #endregion Legacy methods
    #endregion Embedded objects

    #endregion ICacheObject Members

    #region IList<T> Members

    public int IndexOf(T item)
    {
      return clientColn.IndexOf(item);
    }

    public void Insert(int index, T item)
    {
      if (Connection.State == ConnectionState.Open)
        srvColn.SetOrInsertAt(index, item, typeId, false);
      else if (!Connection.LocalAccessAtDisconnect)
        Connection.ExceptionIfNotOpen();

      clientColn.Insert(index, item);
      OnPropertyChanged(CountString);
      OnPropertyChanged(IndexerName);
      IsModified = true;
    }

    public void RemoveAt(int index)
    {
      if (Connection.State == ConnectionState.Open)
        srvColn.RemoveAt(index);
      else if (!Connection.LocalAccessAtDisconnect)
        Connection.ExceptionIfNotOpen();

      clientColn.RemoveAt(index);
      OnPropertyChanged(CountString);
      OnPropertyChanged(IndexerName);
      IsModified = true;
    }

    public T this[int index]
    {
      get
      {
        return clientColn[index];
      }
      set
      {
        if (Connection.State == ConnectionState.Open)
          srvColn.SetOrInsertAt(index, value, typeId, true);
        else if (!Connection.LocalAccessAtDisconnect)
          Connection.ExceptionIfNotOpen();

        clientColn[index] = value;
        OnPropertyChanged(IndexerName);
        IsModified = true;
      }
    }

    #endregion

    #region ICollection<T> Members

    public void Add(T item)
    {
      if (Connection.State == ConnectionState.Open)
        srvColn.SetOrInsertAt(clientColn.Count, item, typeId, false);
      else if (!Connection.LocalAccessAtDisconnect)
        Connection.ExceptionIfNotOpen();

      clientColn.Add(item);
      OnPropertyChanged(CountString);
      OnPropertyChanged(IndexerName);
      IsModified = true;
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

    public bool Contains(T item)
    {
      return clientColn.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      clientColn.CopyTo(array, arrayIndex);
    }

    public int Count
    {
      get { return clientColn.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    public bool Remove(T item)
    {
      int i = IndexOf(item);
      if (i >= 0)
      {
        RemoveAt(i);
        return true;
      }
      return false;
    }

    #endregion

    #region IEnumerable<T> Members

    public System.Collections.Generic.IEnumerator<T> GetEnumerator()
    {
      return clientColn.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return clientColn.GetEnumerator();
    }

    #endregion

    #region INotifyPropertyChanged Members
    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged(string propName)
    {
      if (PropertyChanged != null)
        PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propName));
    }
    #endregion INotifyPropertyChanged Members

    #region Object overrides methods

    public override string ToString()
    {
      return srvColn.ToString();
    }
    #endregion Object overrides methods

    #region Private members

    private CacheListOfDTImpl<T> srvColn;
    private System.Collections.Generic.List<T> clientColn;
    internal ClientTypeId typeId;
    const string CountString = "Count";
    const string IndexerName = "Item[]";

    #endregion Private members
  }
  #endregion CacheListOfDT

  #region Different lists

  #region CacheListOfIntegers

  public class CacheListOfIntegers : CacheListOfDT<long?>
  {
    internal CacheListOfIntegers()
      : base(ClientTypeId.tInt)
    {
    }
  }
  #endregion CacheListOfIntegers

  #region CacheListOfDoubles

  public class CacheListOfDoubles : CacheListOfDT<double?>
  {
    internal CacheListOfDoubles()
      : base(ClientTypeId.tDouble)
    {
    }
  }
  #endregion CacheListOfDoubles

  #region CacheListOfBinaries

  public class CacheListOfBinaries : CacheListOfDT<byte[]>
  {
    internal CacheListOfBinaries()
      : base(ClientTypeId.tBinary)
    {
    }
  }
  #endregion CacheListOfBinaries

  #region CacheListOfStrings

  public class CacheListOfStrings : CacheListOfDT<string>
  {
    internal CacheListOfStrings()
      : base(ClientTypeId.tString)
    {
    }

    #region CacheListOfStrings (internal)

    internal CacheListOfStrings(CacheConnection conn, string srvClassName)
      : base(conn, ClientTypeId.tString, srvClassName)
    { }
    #endregion CacheListOfStrings (internal)
  }
  #endregion CacheListOfStrings

  #region CacheListOfDataTypes

  public class CacheListOfDataTypes : CacheListOfStrings
  {
    #region CacheListOfDataTypes (connection)

    public CacheListOfDataTypes(CacheConnection conn)
      : base(conn, "%Library.ListOfDataTypes")
    { }
    #endregion CacheListOfDataTypes (connection)

    #region CacheListOfDataTypes (public)
    public CacheListOfDataTypes()
      : base()
    { }
    #endregion CacheListOfDataTypes (public)
  }
  #endregion CacheListOfDataTypes

  #region CacheListOfStatuses

  public class CacheListOfStatuses : CacheListOfDT<CacheStatus>
  {
    internal CacheListOfStatuses()
      : base(ClientTypeId.tStatus)
    {
    }
  }
  #endregion CacheListOfStatuses

  #region CacheListOfTimes

  public class CacheListOfTimes : CacheListOfDT<CacheTime>
  {
    internal CacheListOfTimes()
      : base(ClientTypeId.tTime)
    {
    }
  }
  #endregion CacheListOfTimes

  #region CacheListOfDates

  public class CacheListOfDates : CacheListOfDT<CacheDate>
  {
    internal CacheListOfDates()
      : base(ClientTypeId.tDate)
    {
    }
  }
  #endregion CacheListOfDates

  #region CacheListOfMVDates

  public class CacheListOfMVDates : CacheListOfDT<CacheDate>
  {
    internal CacheListOfMVDates()
      : base(ClientTypeId.tMVDate)
    {
    }
  }
  #endregion CacheListOfMVDates

  #region CacheListOfDateTimes

  public class CacheListOfDateTimes : CacheListOfDT<DateTime?>
  {
    internal CacheListOfDateTimes()
      : base(ClientTypeId.tTimeStamp)
    {
    }
  }
  #endregion CacheListOfDateTimes

  #region CacheListOfBooleans

  public class CacheListOfBooleans : CacheListOfDT<bool?>
  {
    internal CacheListOfBooleans()
      : base(ClientTypeId.tBool)
    {
    }
  }
  #endregion CacheListOfBooleans

  #region CacheListOfCurrency

  public class CacheListOfCurrency : CacheListOfDT<decimal?>
  {
    internal CacheListOfCurrency()
      : base(ClientTypeId.tCurrency)
    {
    }
  }
  #endregion CacheListOfCurrency

  #region CacheListOfDecimals

  public class CacheListOfDecimals : CacheListOfDT<decimal?>
  {
    internal CacheListOfDecimals()
      : base(ClientTypeId.tDecimal)
    {
    }
  }
  #endregion CacheListOfDecimals

  #region CacheListOfSysLists

  public class CacheListOfSysLists : CacheListOfDT<CacheSysList>
  {
    internal CacheListOfSysLists()
      : base(ClientTypeId.tList)
    {
    }
  }
  #endregion CacheListOfSysLists

  #endregion Different lists
}
