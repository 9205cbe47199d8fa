namespace InterSystems.Data.IRISTypes
{
using System.Collections;
using System.Linq;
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
using ConnectionState = System.Data.ConnectionState;
using NotifyCollectionChangedAction = System.Collections.Specialized.NotifyCollectionChangedAction;
using NotifyCollectionChangedEventArgs = System.Collections.Specialized.NotifyCollectionChangedEventArgs;
using NotifyCollectionChangedEventHandler = System.Collections.Specialized.NotifyCollectionChangedEventHandler;

/// <summary>Generic Bind proxy for IRISArrayOfObjectsT.</summary>
public class IRISArrayOfObjects<T>: IRISArrayOfObjects, IDictionary<string,T>, ICollection<KeyValuePair<string,T>> where T:class, IIRISObject {
  /// <summary>Gets/sets an obj from the collection</summary>
  /// <returns>Returns an object from the database collection.</returns>
  #if !NETSTANDARD2_1
    public new T this[string key] {
      get { return base[key] as T; }
      set { base[key] = value; }
    }
  #else
    public new T? this[string key] {
      get { return base[key] as T; }
      set { base[key] = value; }
    }
  #endif

  /// <summary>Determines whether the System.Collections.Generic.IDictionary`2 contains an element with the specified key.</summary>
  /// <returns>
  /// true if the System.Collections.Generic.IDictionary`2 contains an element with the key; otherwise, false.</returns>
  /// <param name="key">The key to locate in the System.Collections.Generic.IDictionary`2.</param>
  /// <exception cref="System.ArgumentNullException">key is null.</exception>
  public bool ContainsKey(string key)
  {
    return Contains(key);
  }

  /// <summary>Determines whether the collection contains a specific key/value pair.</summary>
  #if !NETSTANDARD2_1
    public bool Contains(KeyValuePair<string,T> pair)
  #else
    public bool Contains(KeyValuePair<string,T> pair)
  #endif
  {
    T outVal;
    return TryGetValue(pair.Key, out outVal) && outVal == pair.Value;
  }

  /// <summary>Adds an element to a collection object.</summary>
  /// <param name="key">The key to add in the System.Collections.Generic.IDictionary`2.</param>
  /// <param name="value">The value of the element to add. It can be a string, byte array, List of StorageElements or an IOref value, which will also include StorageCollections etc.</param>
  public void Add(string key, T value)
  {
    Add(key, (object) value);
  }

  /// <summary>Adds a key/value pair to a collection object.</summary>
  /// <param name="pair">The KeyValuePair object to add to the collection.</param>
  public void Add(KeyValuePair<string,T> pair)
  {
    Add(pair.Key, pair.Value);
  }

  /// <summary>
  /// Removes the element with the specified key from the database collection if found and also updated the local copy of the collection.
  /// </summary>
  /// <returns>true if the element is successfully removed; otherwise, false. This method also returns false if key was not found in the original System.Collections.Generic.IDictionary`2.</returns>
  /// <param name="key">The key of the element to remove.</param>
  /// <exception cref="System.ArgumentNullException">key is null.</exception>
  public bool Remove(string key)
  {
    bool ret = ContainsKey(key);
    base.Remove(key);
    return ret;
  }

  /// <summary>Removes the collection element based on a KeyValuePair passed to it.</summary>
  /// <param name="pair">The KeyValuePair object that is used to match and remove an element from the collection. Only the key is used to match and remove a value.</param>
  #if !NETSTANDARD2_1
    public bool Remove(KeyValuePair<string,T> pair)
  #else
    public bool Remove(KeyValuePair<string,T> pair)
  #endif
  { return Remove(pair.Key); }

  /// <summary>Gets the value associated with the specified key.</summary>
  /// <returns>true if the object that implements System.Collections.Generic.IDictionary`2 contains an element with the specified key; otherwise, false.</returns>
  /// <param name="key">The key whose value to get.</param>
  /// <param name="value">
  /// When this method returns, the value associated with the specified key, if the
  /// key is found; otherwise, the default value for the type of the value parameter.
  /// This parameter is passed uninitialized.</param>
  /// <exception cref="System.ArgumentNullException">key is null.</exception>
  #if !NETSTANDARD2_1
    public bool TryGetValue(string key, out T value)
  #else
    public bool TryGetValue(string key, out T? value)
  #endif
  {
    if(Contains(key))
    {
      value = base[key] as T;
      return true;
    }
    value = null;
    return false;
  }
  
  /// <summary>Gets the keys of the collection as a list.</summary>
  #if !NETSTANDARD2_1
  public ICollection<string> Keys {
    get {
      var v = base.Keys;
	    List<string> kColn = new List<string>(v.Count);
      foreach(string key in v)
        kColn.Add(key);
	   	return kColn;
    }
  }
  #else
  public ICollection<string> Keys {
    get {
      var v = base.Keys;
	    List<string> kColn = new List<string>(v.Count);
      foreach(string key in v)
        kColn.Add(key);
	   	return kColn;
    }
  }
  #endif
  /// <summary>Returns a collection of objects as a natural collection.</summary>
  #if !NETSTANDARD2_1
  public new ICollection<T> Values {
	  get {
      var v = base.Values;
      List<T> valColn = new List<T>(v.Count);
      foreach(var val in v)
        valColn.Add(val as T);
	   	return valColn;
    }
  }
  #else
  public new ICollection<T> Values {
	  get {
      var v = base.Values;
      List<T> valColn = new List<T>(v.Count);
      foreach(var val in v)
        valColn.Add(val as T);
	   	return valColn;
    }
  }
  #endif

  /// <summary>Copies the elements of the collection to an array.</summary>
  #if !NETSTANDARD2_1
    public void CopyTo(KeyValuePair<string,T>[] array, int arrayIndex)
  #else
    public void CopyTo(KeyValuePair<string,T>[] array, int arrayIndex)
  #endif
  {
    Sync();
    OpenAllObjects();
    int targetIndex = arrayIndex;
    foreach(var entry in coln)
    {
      array[targetIndex] = new KeyValuePair<string,T>(entry.Key, entry.Value.Value as T);
      targetIndex ++;
    }
  }

  /// <summary>Returns an enumerator that iterates through the collection.</summary>
  #if !NETSTANDARD2_1
    public new IEnumerator<KeyValuePair<string,T>> GetEnumerator()
  #else
    public new IEnumerator<KeyValuePair<string,T>> GetEnumerator()
  #endif
  {
    return new Enumerator(base.GetEnumerator() as IRISArrayOfObjects.Enumerator);
  }

  /// <summary>
  /// Wrapper class to return list of Generic typed objects instead of just List of Objects. This is a
  /// wrapper over the IRISArrayOfObjects.Enumerator class
  /// </summary>
  internal class Enumerator: IEnumerator<KeyValuePair<string,T>>, IDictionaryEnumerator
  {
    private IRISArrayOfObjects.Enumerator enumerator;

    /// <summary>Constructor to create an Enumerator object, that is basically a wrapper over the Enumerator object</summary>
    /// <param name="val">The non-generic enumerator of the underlying collection.</param>
    public Enumerator(IRISArrayOfObjects.Enumerator val)
    {
      enumerator = val;
    }

    /// <summary>Gets the element in the collection at the current position of this enumerator.</summary>
    #if !NETSTANDARD2_1
      public KeyValuePair<string,T> Current
      {
        get {
          DictionaryEntry curEntry = (DictionaryEntry)enumerator.Current;
          return new KeyValuePair<string,T>(curEntry.Key as string, curEntry.Value as T);
        }
      }
    #else
      public KeyValuePair<string,T> Current
      {
        get {
          var curEntry = (DictionaryEntry)enumerator.Current;
          return new KeyValuePair<string,T>(curEntry.Key as string, curEntry.Value as T);
        }
      }
    #endif

    object System.Collections.IEnumerator.Current
    {
      get { return Current; }
    }

    /// <summary>Advances the enumerator to the next element of the collection.</summary>
    public bool MoveNext()
    {
      return enumerator.MoveNext();
    }

    /// <summary>Sets the enumerator to its initial position, which is before the first element in the collection.</summary>
    public void Reset()
    {
      enumerator.Reset();
    }

    // IDictionaryEnumerator methods
    /// <summary>Gets the key of the current dictionary element.</summary>
    public object Key
    {
      get { return this.Current.Key; }
    }

    /// <summary>Gets the value of the current dictionary element.</summary>
    public object Value
    {
      get { return this.Current.Value; }
    }

    /// <summary>Gets both the key and the value of the current dictionary element.</summary>
    #if !NETSTANDARD2_1
      public DictionaryEntry Entry {
        get { return enumerator.Entry; }
      }
    #else
      public DictionaryEntry Entry {
        get { return enumerator.Entry; }
      }
    #endif

    /// <summary>Disposes of the current enumerator object.</summary>
    public void Dispose()
    {
    }

  }
}
}
