using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using InterSystems.Data.IRISClient.ObjBind.IO;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.MetaInfo;

namespace InterSystems.Data.IRISTypes
{
  #region IRISListOfDTImpl

  internal class IRISListOfDTImpl<T> : IRISListImpl
  {
    public IRISListOfDT<T> Impl;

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
      Impl.GetData();
    }
    #endregion SyncData

    #region Constructors

    public IRISListOfDTImpl()
      : base()
    {
    }
    #endregion Constructors

    #endregion Protected methods

    private static readonly byte[] initMsg = { (byte)'\x42', (byte)'\x43' };
  }
  #endregion IRISListOfDTImpl

  #region IRISListOfDT

  /// <summary>
  /// Cache Data Type Lists. In principle, every data type should have this class since
  /// it could be a type in a property.
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class IRISListOfDT<T> : IIRISCollection, IList<T>, System.ComponentModel.INotifyPropertyChanged
  {
    #region Constructors

    internal IRISListOfDT(ClientTypeId elemTypeId)
    {
      srvColn = new IRISListOfDTImpl<T>();
      clientColn = new System.Collections.Generic.List<T>();
      srvColn.Impl = this;
      typeId = elemTypeId;
    }

    #region IRISListOfDT (internal)

    internal IRISListOfDT(BindingsConnection conn, ClientTypeId elemTypeId, string srvClassName)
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
    #endregion IRISListOfDT (internal)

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

    /// <summary>
    /// Sizes the client copy to the server count with every entry empty. Entries are read from
    /// the server when first reached, through the indexer or GetMissingData.
    /// </summary>
    internal void GetData()
    {
      int count = srvColn.CountAsInt();
      clientColn = new System.Collections.Generic.List<T>(new T[count]);
    }

    /// <summary>
    /// Reads every empty entry from the server. A local copy whose length differs from the
    /// server's is dropped and refilled.
    /// </summary>
    internal virtual void GetMissingData()
    {
      this.Sync();
      int actualCount = this.srvColn.CountAsInt();
      if (this.clientColn.Count != actualCount)
        this.clientColn = new System.Collections.Generic.List<T>(new T[actualCount]);
      for (int i = 0; i < actualCount; ++i)
      {
        if (this.clientColn[i] == null)
          this.clientColn[i] = (T)this.srvColn.GetAt(i, typeId);
      }
    }
    #endregion GetData
    #endregion Internal methods

    #region IIRISObject Members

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

    public BindingsConnection Connection
    {
      get { return srvColn.Connection; }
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

    #region Reference counting

    public void AddRef()
    {
      IRISObject.AddRef(this);
    }

    public bool IsConnected
    {
      get { return srvColn.IsConnected; }
    }

    public int RefCount
    {
      get
      {
        return IRISObject.GetRefCount(this);
      }
    }
    #endregion Reference counting

    #region Embedded objects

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

    #endregion IIRISObject Members

    #region IList<T> Members

    public int IndexOf(T item)
    {
      GetMissingData();
      return clientColn.IndexOf(item);
    }

    public void Insert(int index, T item)
    {
      if (Connection.State == ConnectionState.Open)
      {
        Sync();
        srvColn.SetOrInsertAt(index, item, typeId, false);
      }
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
      {
        Sync();
        srvColn.RemoveAt(index);
      }
      else if (!Connection.LocalAccessAtDisconnect)
        Connection.ExceptionIfNotOpen();

      clientColn.RemoveAt(index);
      OnPropertyChanged(CountString);
      OnPropertyChanged(IndexerName);
      IsModified = true;
    }

    public virtual T this[int index]
    {
      get
      {
        // An empty entry is read from the server while the connection is open.
        Sync();
        if (clientColn[index] == null && Connection.State == ConnectionState.Open)
          clientColn[index] = (T)srvColn.GetAt(index, typeId);
        return clientColn[index];
      }
      set
      {
        if (Connection.State == ConnectionState.Open)
        {
          Sync();
          srvColn.SetOrInsertAt(index, value, typeId, true);
        }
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
      {
        Sync();
        srvColn.SetOrInsertAt(clientColn.Count, item, typeId, false);
      }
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
      GetMissingData();
      return clientColn.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      GetMissingData();
      clientColn.CopyTo(array, arrayIndex);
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
      GetMissingData();
      return clientColn.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      GetMissingData();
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

    internal IRISListOfDTImpl<T> srvColn;
    internal System.Collections.Generic.List<T> clientColn;
    internal ClientTypeId typeId;
    const string CountString = "Count";
    const string IndexerName = "Item[]";

    #endregion Private members
  }
  #endregion IRISListOfDT

  #region IRISListOfIntegers

  public class IRISListOfIntegers : IRISListOfDT<long?>
  {
    internal IRISListOfIntegers()
      : base(ClientTypeId.tInt)
    {
    }
  }
  #endregion IRISListOfIntegers

  #region IRISListOfDoubles

  public class IRISListOfDoubles : IRISListOfDT<double?>
  {
    internal IRISListOfDoubles()
      : base(ClientTypeId.tDouble)
    {
    }
  }
  #endregion IRISListOfDoubles

  #region IRISListOfBinaries

  public class IRISListOfBinaries : IRISListOfDT<byte[]>
  {
    internal IRISListOfBinaries()
      : base(ClientTypeId.tBinary)
    {
    }
  }
  #endregion IRISListOfBinaries

  #region IRISListOfStrings

  public class IRISListOfStrings : IRISListOfDT<string>
  {
    internal IRISListOfStrings()
      : base(ClientTypeId.tString)
    {
    }

    #region IRISListOfStrings (internal)

    internal IRISListOfStrings(BindingsConnection conn, string srvClassName)
      : base(conn, ClientTypeId.tString, srvClassName)
    { }
    #endregion IRISListOfStrings (internal)
  }
  #endregion IRISListOfStrings

  #region IRISListOfDataTypes

  public class IRISListOfDataTypes : IRISListOfStrings
  {
    #region IRISListOfDataTypes (connection)

    public IRISListOfDataTypes(BindingsConnection conn)
      : base(conn, "%Library.ListOfDataTypes")
    { }
    #endregion IRISListOfDataTypes (connection)

    #region IRISListOfDataTypes (public)
    public IRISListOfDataTypes()
      : base()
    { }
    #endregion IRISListOfDataTypes (public)
  }
  #endregion IRISListOfDataTypes

  #region IRISListOfStatuses

  public class IRISListOfStatuses : IRISListOfDT<IRISStatus>
  {
    internal IRISListOfStatuses()
      : base(ClientTypeId.tStatus)
    {
    }
  }
  #endregion IRISListOfStatuses
}
