namespace InterSystems.Data.IRISTypes
{
using System.Collections;
using System.Collections.Generic;
using IStub = InterSystems.Data.IRISClient.IIRISProxy;
using StandardClassMapEntry = InterSystems.Data.IRISClient.StandardClassMapEntry;
using StateClassMapEntry = InterSystems.Data.IRISClient.StateClassMapEntry;
using ConnectionClassMapEntry = InterSystems.Data.IRISClient.ConnectionClassMapEntry;
using IClassMapEntry = InterSystems.Data.IRISClient.IClassMapEntry;
using ClassMapType = InterSystems.Data.IRISClient.ClassMapType;
using IExtraJournal = System.Collections.Generic.IList<string>;
using ICollectionOfListOfLong = System.Collections.Generic.ICollection<System.Collections.Generic.List<long>>;
using ICollectionOfListOfBool = System.Collections.Generic.ICollection<System.Collections.Generic.List<bool>>;
using ICollectionOfListOfDecimal = System.Collections.Generic.ICollection<System.Collections.Generic.List<System.Decimal>>;
using ICollectionOfListOfDateTime = System.Collections.Generic.ICollection<System.Collections.Generic.List<System.DateTime>>;
using ICollectionOfListOfString = System.Collections.Generic.ICollection<System.Collections.Generic.List<string>>;
using ILogger = InterSystems.Extensions.Logging.ILogger;
using InterSystems.Data.IRISClient;
using System;
using INotifyCollectionChanged = System.Collections.Specialized.INotifyCollectionChanged;
using NotifyCollectionChangedAction = System.Collections.Specialized.NotifyCollectionChangedAction;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using NotifyCollectionChangedEventHandler = System.Collections.Specialized.NotifyCollectionChangedEventHandler;

/// <summary>Bind proxy base class for all relationship collection proxy objects.</summary>
public class IRISRelationshipObject: IRISObject, ICollection, INotifyCollectionChanged {
  /// <summary>Indicates whether this collection keeps the child object proxies it has opened.</summary>
  public bool OwnsChildObjects { get { return clientColn != null; } }

  private Dictionary<string, IIRISObject> clientColn;
  private bool cachedMode = false;

  /// <summary>A flag to indicate whether IRISRelationshipObject instances have clientColn collection set.</summary>
  public static bool OpenAllChildObjects = false;

  /// <summary>Creates a IRISRelationshipObject </summary>
  public IRISRelationshipObject(): base()
  {
    if(OpenAllChildObjects)
      clientColn = new Dictionary<string, IIRISObject>();
  }

  internal void GetAllObjects()
  {
    cachedMode = true;
    if(clientColn == null)
      throw new IRISUserErrorException("Recursive OpenAllObjects() expected the relationship object proxy to have the flag OpenAllChildObjects set to true");
    if(clientColn.Count != 0)
      throw new IRISUserErrorException("Recursive OpenAllObjects() expected the proxy object to be empty");
    string nextKey = null;
    do
    {
      var elem = GetNextImpl(ref nextKey);
      if(elem != null)
      {
        conn.MsgOpenAllObjectsElem(elem);
        clientColn.Add(nextKey, elem);
        string clientKey = GetClientKey(elem);
        elem.AddPropertyOwner(this, clientKey);
      }
    }
    while(nextKey != null);
  }

  internal string GetClientKey(object obj)
  {
    return ((IIRISObject)obj).Oref.ToString();
  }
  
  /// <summary>Close a Proxy object and the underlying Server object reference.
  /// This also closes all objects contained in the collection if it was earlier opened
  /// using OpenAllObjects</summary>
  public override void Close(bool useCache)
  {
    if(clientColn != null && RefCount == 1) // no previous addrefs or cached addrefs!
      ClearClientColn();
    base.Close(useCache);
  }
  
  internal IIRISObject GetNext(ref string key)
  {
    IIRISObject elem = GetNextImpl(ref key);
    if(clientColn != null && elem != null)
    {
      string clientKey = GetClientKey(elem);
      if(!clientColn.ContainsKey(clientKey))
      {
        clientColn.Add(clientKey, elem);
        elem.AddPropertyOwner(this, clientKey);
      }
      else
        elem.Close();
    }
    return elem;
  }

  internal IIRISObject GetNextImpl(ref string key)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.SetReturnType(conn, ClientTypeId.tObject);
        signature.Add(key, true);
        conn.RunMethod(this, "GetNext", signature);
        signature.Get(0, out key);
        return ((IRISObjReturnValue)signature.ReturnValue).Value;
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  internal IIRISObject GetAtImpl(string key)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.internalCall = true;
        signature.SetReturnType(conn, ClientTypeId.tObject);
        signature.Add(key, false);
        conn.RunMethod(this, "GetAt", signature);
        return ((IRISObjReturnValue)signature.ReturnValue).Value;
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  #if !NETSTANDARD2_1
    internal long? GetCount()
  #else
    internal long? GetCount()
  #endif
  {
    return GetCountImpl();
  }

  #if !NETSTANDARD2_1
    internal long? GetCountImpl()
  #else
    internal long? GetCountImpl()
  #endif
  {
    this.AssertIsConnected();
    lock(conn)
    {
      return NativeObject.InvokeLong(CountString);
    }
  }

  /// <summary>Un-swizzle the object at the specified key.
  /// This saves any changes and then frees the object memory.
  /// If this collection items were opened using GetNext, the
  /// opened object cache will be cleared as well.</summary>
  public IRISStatus UnSwizzleAt(string key)
  {
    if(this.cachedMode)
      throw new NotSupportedException();
    if(clientColn != null)
    {
      IIRISObject elem = GetAtImpl(key);
      if(elem == null)
        return new IRISStatus(conn);
      string localKey = GetClientKey(elem);
      elem.Close();
      clientColn.TryGetValue(localKey, out elem);
      if(elem != null) // don't do anything for items that are not accessed on client
      {
        elem.RemovePropertyOwner(this, localKey);
        elem.Close();
        clientColn.Remove(localKey);
      }
    }
    return UnSwizzleAtImpl(key);
  }

  internal IRISStatus UnSwizzleAtImpl(string key)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      var result = NativeObject.InvokeBytes("%UnSwizzleAt", key);
      return new IRISStatus(conn, result);
    }
  }

  /// <summary>
  /// Remove the element at the specified location.
  /// If this collection items were opened using GetNext, the opened object cache will be cleared as well.
  /// </summary>
  public byte[] RemoveAt(string key)
  {
    if(this.cachedMode)
      throw new NotSupportedException();
    IIRISObject elem = GetAtImpl(key);
    if(elem == null)
      return null;
    return Remove(elem);
  }

  /// <summary>Add a collection element based on an Object ID</summary>
  public IRISStatus AddObjectId(string objId)
  {
    if(this.cachedMode)
      throw new NotSupportedException();
    IRISStatus ret = AddObjectIdImpl(objId);
    OnCollectionReset();
    IsModified = true;
    return ret;
  }

  internal IRISStatus AddObjectIdImpl(string objId)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      var result = NativeObject.InvokeBytes("InsertObjectId", objId);
      return new IRISStatus(conn, result);
    }
  }

  /// <summary>Add an object to this collection.</summary>
  /// <param name="obj">The object to add</param>
  /// <returns>IRISStatus - success or failure</returns>
  public IRISStatus Add(IIRISObject obj)
  {
    if(this.cachedMode)
      throw new NotSupportedException();
    if(obj == null)
       throw new IRISUserErrorException("Unexpected null argument.");
    string key = GetClientKey(obj);
    if(clientColn != null && clientColn.ContainsKey(key))
      return new IRISStatus(conn);
    IRISStatus ret = AddImpl(obj);
    if(clientColn != null)
    {
      clientColn.Add(key, obj);
      obj.AddPropertyOwner(this, key);
      obj.AddRef();
    }
    OnCollectionReset();
    IsModified = true;
    return ret;
  }

  internal IRISStatus AddImpl(IIRISObject obj)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.SetReturnType(conn, ClientTypeId.tStatus);
        signature.Add(obj, conn, false);
        conn.RunMethod(this, "Insert", signature);
        return ((IRISStatusReturnValue)signature.ReturnValue).Value;
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  /// <summary>Remove an element from this collection.</summary>
  /// <param name="obj">The object to remove</param>
  /// <returns>byte[] the native object of the new IRISStatus of the object removed</returns>
  public byte[] Remove(IIRISObject obj)
  {
    if(this.cachedMode)
      throw new NotSupportedException();
    if(obj == null)
      throw new IRISUserErrorException("Unexpected null argument.");
    byte[] res = RemoveImpl(obj);
    if(clientColn != null)
    {
      string key = GetClientKey(obj);
      obj.RemovePropertyOwner(this, key);
      if(clientColn.Remove(key))
        obj.Close();
    }
    OnCollectionReset();
    IsModified = true;
    return res;
  }

  internal byte[] RemoveImpl(IIRISObject obj)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      return NativeObject.InvokeBytes("Remove", new object[]{ obj.NativeObject });
    }
  }

  internal void ClearClientColn()
  {
    while(clientColn.Count > 0)
    {
      var enumerator = clientColn.GetEnumerator();
      enumerator.MoveNext();
      var kvPair = enumerator.Current;
      clientColn.Remove(kvPair.Key);
      string key = cachedMode ? GetClientKey(kvPair.Value) : kvPair.Key;
      kvPair.Value.RemovePropertyOwner(this, key);
      kvPair.Value.Close();
    }
  }

  /// <summary>Empty this collection</summary>
  public void Clear()
  {
    if(this.cachedMode)
      throw new NotSupportedException();
    if(clientColn != null)
      ClearClientColn();
    ClearImpl();
    OnCollectionReset();
    IsModified = true;
  }

  internal void ClearImpl()
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.SetReturnType(conn, ClientTypeId.tVoid);
        conn.RunMethod(this, "Clear", signature);
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  /// <summary>Find the IID value of the object passed, in this collection</summary>
  /// <param name="obj">The obj (proxy) of the object to find</param>
  /// <returns>string the IID of this object. Returns null is object is not present</returns>
  public string Find(IIRISObject obj)
  {
    if(cachedMode)
    {
      foreach(string key in clientColn.Keys)
      {
        if(clientColn[key] == obj)
          return key;
      }
      return null;
    }
    return FindImpl(obj);
  }

  internal string FindImpl(IIRISObject obj)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.SetReturnType(conn, ClientTypeId.tString);
        signature.Add(obj, conn, false);
        conn.RunMethod(this, "FindOref", signature);
        return ((IRISStringReturnValue)signature.ReturnValue).Value;
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  /// <summary>Find the IID value of the object with the specifed Object ID, in this collection</summary>
  /// <param name="id">The object id of the object to find</param>
  /// <returns>string the IID of this object. Returns null is object is not present</returns>
  public string Find(string id)
  {
    return FindImpl(id);
  }

  internal string FindImpl(string id)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.SetReturnType(conn, ClientTypeId.tString);
        signature.Add(id, false);
        conn.RunMethod(this, "FindObjectId", signature);
        return ((IRISStringReturnValue)signature.ReturnValue).Value;
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  /// <summary>Find the IID value of the object with the given Object Reference, in this collection</summary>
  /// <param name="oid">The Object Reference value of the object to find</param>
  /// <returns>string the IID of this object. Returns null is object is not present</returns>
  public string Find(byte[] oid)
  {
    return FindImpl(oid);
  }

  internal string FindImpl(byte[] oid)
  {
    this.AssertIsConnected();
    lock(conn)
    {
      IRISMethodSignature signature = conn.GetMtdSignature();
      try
      {
        signature.SetReturnType(conn, ClientTypeId.tString);
        signature.Add(oid, false);
        conn.RunMethod(this, "FindObject", signature);
        return ((IRISStringReturnValue)signature.ReturnValue).Value;
      }
      finally
      {
        signature.Clear();
        conn.PostProcessing();
      }
    }
  }

  /// <summary>Copy this collection to an array.</summary>
  public void CopyTo(System.Array array, int index)
  {
    throw new NotSupportedException();
  }

  /// <summary>Get a count of the number of elements in this collection</summary>
  public int Count {
    get {
      if(cachedMode)
        return clientColn.Count;
      return (int)GetCount().Value;
    }
  }

  /// <summary>Gets an object that can be used to synchronize access.</summary>
  public object SyncRoot { get { return this; } }

  /// <summary>Is this collection object synchronized</summary>
  public bool IsSynchronized { get { return false; } }
  
  /// <summary>Get an enumerator for the collection</summary>
  IEnumerator IEnumerable.GetEnumerator()
  {
    if(cachedMode)
      return clientColn.Values.GetEnumerator();
    return new Enumerator(this);
  }

  /// <summary>Get an enumerator for the collection</summary>
  public IEnumerator GetEnumerator()
  {
    if(cachedMode)
      return clientColn.Values.GetEnumerator();
    return new Enumerator(this);
  }

  /// <summary>Event raised when the collection is changed.</summary>
  public virtual event NotifyCollectionChangedEventHandler CollectionChanged;

  private void OnCollectionReset()
  {
    NotifyPropertyChanged(CountString);
    if(this.CollectionChanged != null)
      this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
  }
  private const string CountString = "Count";

  /// <summary>Cursor Class over this collection, for convienience. </summary>
  public class Enumerator: IEnumerator, IDisposable
  {
    private IRISRelationshipObject coln;
    private string key;
    private bool atEnd;
    /// <summary>Set if the underlying object should be un-swizzled as the enumerator moves along</summary>
    public bool UnSwizzle;
    private IIRISObject val;

    internal void CloseCurrent()
    {
      if(val == null)
        return;
      if(val.IsConnected && coln.IsConnected)
      {
        if(UnSwizzle)
          coln.UnSwizzleAt(key);
        
        if(!coln.OwnsChildObjects)
          val.Close();
        val = null;
      }
    }
    /// <summary>
    /// constructor that should be called by a natural collection object
    /// </summary>
    /// <param name="coln">The collection this Enumerator is created for</param>
    public Enumerator(IRISRelationshipObject coln)
    {
      this.coln = coln;
      if(coln.OwnsChildObjects)
        UnSwizzle = false;
      else
        UnSwizzle = true;
      Reset();
    }
    
    /// <summary>Advances the enumerator to the next element of the collection.</summary>
    /// <returns>true if the enumerator was successfully advanced to the next element; 
    /// false if the enumerator has passed the end of the collection.</returns>
    public bool MoveNext()
    {
      CloseCurrent();
      val = coln.GetNext(ref key);
      if(!IRISADOConnection.IgnoreNull)
        return key != null;
      return key != "";
    }

    /// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
    public void Reset()
    {
      CloseCurrent();
      key = null;
      atEnd = false;
    }

    /// <summary>Gets the current element in the collecion</summary>
    /// <returns>Returns a <see cref="IIRISObject" /> element from the collection.</returns>
    /// <exception cref="System.InvalidOperationException">The enumerator is positioned after the last element.</exception>
    public object Current
    {
      get { if(!atEnd) return val; else throw new InvalidOperationException("iterator is at the end of the collection");}
    }

    /// <summary>Gets the current element key in the collecion</summary>
    /// <returns>Returns a <see cref="String" /> key from the collection.</returns>
    #if !NETSTANDARD2_1
      public string Key
      {
        get { return key; }
      }
    #else
      public string Key
      {
        get { return key; }
      }
    #endif

    // IDisposable
    /// <summary>Resets the enumerator and releases the current element.</summary>
    public void Dispose()
    {
      Reset();
    }
  }
}
}
