namespace InterSystems.Data.IRISTypes
{
using System.Collections;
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
using ConnectionState = System.Data.ConnectionState;
using INotifyCollectionChanged = System.Collections.Specialized.INotifyCollectionChanged;
using NotifyCollectionChangedAction = System.Collections.Specialized.NotifyCollectionChangedAction;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using NotifyCollectionChangedEventHandler = System.Collections.Specialized.NotifyCollectionChangedEventHandler;

/// <summary>Bind proxy for IRISArrayOfObjects collection objects.</summary>
public class IRISArrayOfObjects: IRISArrayImpl, IIRISCollection, ICollection, IDictionary, System.ComponentModel.INotifyPropertyChanged, INotifyCollectionChanged
{
  #region Constructors/Destructors
  // constructors
  public IRISArrayOfObjects(): base()
    {}

  internal IRISArrayOfObjects(InterSystems.Data.IRISClient.BindingsConnection conn, string srvClassName)
    : base(conn, srvClassName)
  {
    allOpen = true;
  }

  internal class ValueHolder
  {
    public IIRISObject Value;
    public ValueHolder(IIRISObject val)
      { Value = val; }
    public ValueHolder()
      : this((IIRISObject)null)
    {}
  }

  private bool allOpen;
   
  #if !NETSTANDARD2_1
  internal System.Collections.Generic.Dictionary<string, ValueHolder> coln = new System.Collections.Generic.Dictionary<string,ValueHolder>();
  internal override void SyncData() { 
    this.AssertIsConnected();
    CloseAllObjects();
    coln.Clear();
  }
  
  internal override void NotifyCollectionReset() {
    OnCollectionReset();
  }
  #else
  internal System.Collections.Generic.Dictionary<string, ValueHolder?> coln = new System.Collections.Generic.Dictionary<string, ValueHolder?>();
  internal override void SyncData() { 
    this.AssertIsConnected();
    CloseAllObjects();
    coln.Clear();
  }
  
  internal override void NotifyCollectionReset() {
    OnCollectionReset();
  }
  #endif

  #endregion

  #region Proxy Methods

  internal IIRISObject GetAt(string key)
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

  internal void InitColnElem(string key, IIRISObject elem)
  {
    if(elem != null)
      elem.AddPropertyOwner(this, key);
    coln[key] = new ValueHolder(elem);
  }

  private void ResetColnElem(string key, IIRISObject elem)
  {
    Sync();
    var oldElem = coln[key].Value;
    if(oldElem == elem)
    {
      if(elem != null)
        elem.AddRef();
      return;
    }
    if(oldElem != null)
    {
      oldElem.RemovePropertyOwner(this, key);
      oldElem.Close();
    }
    coln[key].Value = elem;
    if(elem != null)
    {
      elem.AddRef();
      elem.AddPropertyOwner(this, key);
    }
  }

  internal bool ShouldInitColnElem(string key)
  {
    Sync();
    return (key != null && (!coln.ContainsKey(key) || coln[key].Value == null));
  }

  /// <summary>Ask class server to export the whole object, and initialise proxies recursively.</summary>
  public void OpenAllObjects()
  {
     if(Count == 0)
      allOpen = true;
    if(allOpen) return;

    #if !NETSTANDARD2_1
      if(conn.BindSrvVersion < InterSystems.Data.IRISClient.BindingsConnection.colnMsgBranch)
      {
        conn.MsgGetArrayOfObjectsElements(this);
        string nextKey = null;
        do
        {
          var elem = (IIRISObject)GetNext(ref nextKey, ClientTypeId.tObject);
          if(ShouldInitColnElem(nextKey))
            InitColnElem(nextKey, elem);
        }
        while(nextKey != null);
      }
      else
        conn.MsgGetArrayOfObjectsElements(this);
    #else
      conn.MsgGetArrayOfObjectsElements(this);
    #endif
   conn.PostProcessing();
    allOpen = true;
  }

  /// <summary>Ask class server to export a partial of the object, and initialise proxies recursively.</summary>
  public void OpenAllObjects(System.Collections.Generic.Dictionary<string,IEnumerable> propertyPaths)
  {
    if(conn.BindSrvVersion < InterSystems.Data.IRISClient.BindingsConnection.propertyPathsColnBranch)
      throw new System.NotSupportedException();
    
    #if !NETSTANDARD2_1
      System.Collections.Generic.Dictionary<string, IIRISObject> partialColn;
    #else
      System.Collections.Generic.Dictionary<string, IIRISObject>? partialColn;
    #endif
        
    conn.MsgOpenAllObjects(this, propertyPaths, out partialColn);
    foreach(string key in partialColn.Keys)
    {
      var elem = partialColn[key];
      ResetColnElem(key, elem);
      elem.Close();
    }
    conn.PostProcessing();
    allOpen = true;
  }

  internal void GetAllObjects()
  {
    Sync();
    if(coln.Count != 0)
      throw new IRISUserErrorException("Recursive OpenAllObjects() expected the proxy object to be empty");
    string nextKey = null;
    do
    {
      var elem = (IIRISObject)GetNext(ref nextKey, ClientTypeId.tObject);
      if(elem != null)
      {
        conn.MsgOpenAllObjectsElem(elem);
        elem.AddPropertyOwner(this, nextKey);
        coln[nextKey] = new ValueHolder( elem );
      }
    }
    while(nextKey != null);
    allOpen = true;
    MarkInSync();
  }

  /// <summary>Close all objects in this collection.</summary>
  public void CloseAllObjects()
  {
    while(coln.Count > 0)
    {
      var enumerator = coln.GetEnumerator();
      enumerator.MoveNext();
      var kvPair = enumerator.Current;
      coln.Remove(kvPair.Key);

      if(kvPair.Value.Value != null)
      {
        var elem = kvPair.Value.Value;
        elem.RemovePropertyOwner(this, kvPair.Key);
        elem.Close();
      }
    }
    allOpen = false;
  }
   
  /// <summary>Returns an enumerator that iterates through the collection.</summary>
  public IEnumerator GetEnumerator()
  {
    Sync();
    return new Enumerator(this);
  }

  #endregion

  #region ICollection

  /// <summary>Gets the number of elements contained in this collection.</summary>
  public int Count {
    get { return CountAsInt(); }
  }
   
  /// <summary>Checks if the concrete object is synchronised or not</summary>
  public bool IsSynchronized {
    get { return false; }
  }
   
  /// <summary>Gets an object that can be used to synchronize access.</summary>
  public object SyncRoot {
    get { return this; }
  }

  /// <summary>Copies the elements of the collection to an array.</summary>
  public void CopyTo(System.Array array, int index)
  {
    Sync();
    OpenAllObjects();
    int targetIndex = index;
    foreach(var entry in coln)
    {
      array.SetValue(entry.Value.Value, targetIndex);
      targetIndex ++;
    }
  }
   
  System.Collections.IDictionaryEnumerator IDictionary.GetEnumerator()
  {
    return new Enumerator(this);
  }

  #endregion

  #region IDictionary

  /// <summary>Determines whether the collection contains an object for the specified key.</summary>
   public bool Contains(object key)
  { return Contains((string)key); }

  /// <summary>Determines whether the collection contains an object for the specified key.</summary>
  public bool Contains(string key)
  { return this[key]!=null; }

  /// <summary>Adds an object to the collection using the specified key.</summary>
  public void Add(object key, object value)
  { Add( (string)key, value ); }

  /// <summary>Adds an object to the collection using the specified key.</summary>
  public void Add(string key, object value)
  {
    if(Connection.State == ConnectionState.Open)
    {
      Sync();
      SetAt(key, value, typeof(IIRISObject), ClientTypeId.tObject);
    }
    else if(!Connection.LocalAccessAtDisconnect)
      Connection.ExceptionIfNotOpen();
    if(value != null)
    {
      IIRISObject proxy = (IIRISObject)value;
      proxy.AddPropertyOwner(this, key);
      proxy.AddRef();
    }
    coln.Add(key, new ValueHolder(value as IIRISObject));
    OnCollectionReset();
    IsModified = true;
  }

  /// <summary>Removes all elements from the concrete object.</summary>
  public new void Clear()
  {
    if(Connection.State != ConnectionState.Open)
    {
      if(!Connection.LocalAccessAtDisconnect)
        Connection.ExceptionIfNotOpen();
    }else
      base.Clear();
    CloseAllObjects();
    coln.Clear();
    allOpen = true;
    OnCollectionReset();
    IsModified = true;
  }
   
  /// <summary>
  /// Removes the element with the specified key from the database collection if found and also updated the local copy of the collection.
  /// </summary>
  public void Remove(object key)
  {
    Remove( (string)key);
  }

  /// <summary>
  /// Removes the element with the specified key from the database collection if found and also updated the local copy of the collection.
  /// </summary>
   public void Remove(string key)
   {
    IIRISObject proxy = null;

    if(Connection.State == ConnectionState.Open)
    {
      Sync();
      proxy = (IIRISObject)this[key];
      if(proxy == null)
        return;
      RemoveAt(key);
    }
    else if(!Connection.LocalAccessAtDisconnect)
      Connection.ExceptionIfNotOpen();
    if(proxy != null)
    {
      proxy.RemovePropertyOwner(this, key);
      proxy.Close();
    }
    coln.Remove(key);
    OnCollectionReset();
    IsModified = true;
  }

  /// <summary>Gets the keys of the collection as a list.</summary>
  public ICollection Keys {
    get {
      Sync();
      OpenAllObjects();
      // IDictionary keys are non-null
      return coln.Keys;
    }
  }
   
  /// <summary>Gets the values of this collection as an ICollection</summary>
  public ICollection Values {
    get {
      Sync();
      OpenAllObjects();
      System.Collections.Generic.List<IIRISObject> valColn = new System.Collections.Generic.List<IIRISObject>(coln.Count);
      foreach(var entry in coln)
        valColn.Add(entry.Value.Value);
      return valColn;
    }
  }

  /// <summary>Specifies whether the dictionary is in read only mode..</summary>
  public bool IsReadOnly {
    get {
      return false;
    }
  }
   
  /// <summary>Specifies whether the dictionary is of fixed size.</summary>
  public bool IsFixedSize {
    get {
      return false;
    }
  }
   
  /// <summary>Gets/sets an object from the collection based on key.</summary>
  public object this[object key]
  {
    get {
      return this[(string)key];
    }
    set {
      this[(string)key] = value;
    }
  }

  /// <summary>Gets/sets an obj from the collection based on key.</summary>
  public object this[string key]
  {
    get {
      Sync();
      IIRISObject result = null;
      // if coln has the element value and it is not null, return it
      if(coln.ContainsKey(key))
        result = coln[key].Value;
      if(result == null)
      {
        result = GetAt(key);
        if(result != null)
        {
          coln[key] = new ValueHolder(result);
          result.AddPropertyOwner(this, key);
        }
      }
      return result;
    }
    set {
      Sync();
      ValueHolder curValHolder;
      if(!coln.TryGetValue(key, out curValHolder))
      {
        curValHolder = new ValueHolder();
        coln[key] = curValHolder;
      }
      var curValue = curValHolder.Value;
      if(curValue == value)
        return;
      if(curValue != null)
      {
        curValue.RemovePropertyOwner(this, key);
        curValue.Close();
      }
      if(Connection.State == ConnectionState.Open)
        SetAt(key, value, typeof(IIRISObject), ClientTypeId.tObject);
      else if(!Connection.LocalAccessAtDisconnect)
        Connection.ExceptionIfNotOpen();
      curValHolder.Value = value as IIRISObject;
      if(value != null)
      {
        curValue = (IIRISObject)value;
        curValue.AddPropertyOwner(this, key);
        curValue.AddRef();
      }
      OnCollectionReset();
      IsModified = true;
    }
  }
  #endregion

  /// <summary>Event raised when the collection is changed.</summary>
  public virtual event NotifyCollectionChangedEventHandler CollectionChanged;

  private void OnCollectionReset()
  {
    NotifyPropertyChanged(CountString);
    if(this.CollectionChanged != null)
      this.CollectionChanged(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
  }
  private const string CountString = "Count";

  /// <summary>Close a Proxy object and the underlying Server object reference.</summary>
  public override void Close(bool useCache)
  {
    if(RefCount == 1) // no previous addrefs or cached addrefs!
    {
      CloseAllObjects();
    }
    base.Close(useCache);
  }

  internal class Enumerator: IDictionaryEnumerator
  {
    private IRISArrayOfObjects colnOwner;

    /// <summary>
    /// constructor that should be called by a natural collection object
    /// </summary>
    public Enumerator(IRISArrayOfObjects colnOwner)
    {
      this.colnOwner = colnOwner;
      Reset();
    }

    /// <summary>Gets the current element in the collecion</summary>
    /// <returns>Returns a <see cref="DictionaryEntry" /> element from the collection.</returns>
    public object Current { get { return this.currentEntry; } }

    /// <summary>Advances the enumerator to the next element of the collection.</summary>
    /// <returns>true if the enumerator was successfully advanced to the next element; 
    /// false if the enumerator has passed the end of the collection.</returns>
    public bool MoveNext()
    {
      ColnGetNext();
      return (currentKey != null);
    }

    /// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
    public void Reset()
    {
      currentKey = null;
      currentEntry = new DictionaryEntry();
    }

    private void ColnGetNext()
    {
      #if !NETSTANDARD2_1
        IIRISObject nextVal = (IIRISObject)colnOwner.GetNext(ref currentKey, ClientTypeId.tObject);
      #else
        IIRISObject? nextVal = (IIRISObject?)colnOwner.GetNext(ref currentKey, ClientTypeId.tObject);
      #endif
      currentEntry = new DictionaryEntry(currentKey, nextVal);
    }

    // IDictionaryEnumerator methods

    /// <summary>Gets the key of the current dictionary element.</summary>
    public object Key
    {
      get { return ((DictionaryEntry)this.Current).Key; }
    }

    /// <summary>Gets the value of the current dictionary element.</summary>
    public object Value
    {
      get { return ((DictionaryEntry)this.Current).Value; }
    }

    /// <summary>Gets both the key and the value of the current dictionary element.</summary>
    #if !NETSTANDARD2_1
      public DictionaryEntry Entry {
        get { return (DictionaryEntry)this.Current; }
      }
    #else
      public DictionaryEntry Entry {
        get { return (DictionaryEntry)this.Current; }
      }
    #endif

    private string currentKey;
    private DictionaryEntry currentEntry;
  }
}
}
