namespace InterSystems.Data.IRISTypes
{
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

/// <summary>Bind proxy for IRISArrayOfDates collection objects.</summary>
public class IRISArrayOfDates: IRISArrayOfDT<IRISDate>
{
  #region Constructors/Destructors
  // constructors
  internal IRISArrayOfDates(): base(ClientTypeId.tDate)
    {}
  #endregion

  #region Public Methods

  /// <summary>
  /// Determines whether the <see cref="IDictionary{IRISDate}"/> contains an element with the specified key.</summary>
  /// <returns>
  /// true if the <see cref="IDictionary{IRISDate}"/> contains an element with the key; otherwise, false.</returns>
  /// <param name="key">The key to locate in the <see cref="IDictionary{IRISDate}"/>. </param>
  /// <exception cref="System.ArgumentNullException">key is null.</exception>
  public override bool ContainsKey(string key)
  {
    // Sync runs before the local lookup so a stale client copy is refreshed first and a cached hit
    // reflects the server.
    Sync();
    if(clientColn.ContainsKey(key))
      return true;
    // Keys missing from the local copy are fetched from the server; a null result means the key is
    // absent there too.
    var val = (IRISDate)srvColn.GetAt(key, typeId);
    // Only non-null values are cached, so an absent key is asked of the server again on the next
    // call.
    if(!val.IsNull)
      clientColn.Add(key, val);
    return !val.IsNull;
  }

  /// <summary>
  /// Removes the element with the specified key from the <see cref="IDictionary{IRISDate}"/>
  /// </summary>
  /// <returns>
  /// true if the element is successfully removed; otherwise, false.  This method also returns 
  /// false if key was not found in the original <see cref="IDictionary{IRISDate}"/>.</returns>
  /// <param name="key">The key of the element to remove. </param>
  /// <exception cref="System.ArgumentNullException">key is null.</exception>
  public override bool Remove(string key)
  {
    IRISDate result = IRISDate.Null;
    // With the connection open the server entry is removed first; when closed and local access at
    // disconnect is allowed, only the local copy changes.
    if(Connection.State == ConnectionState.Open)
    {
      Sync();
      result = (IRISDate)srvColn.RemoveAt(key, typeId);
    }
    else if(!Connection.LocalAccessAtDisconnect)
      Connection.ExceptionIfNotOpen();
    // The local entry is dropped in every path that does not throw, even when the server had no
    // such key.
    clientColn.Remove(key);
    // A Reset notification is raised even when nothing was removed, so bound views always refresh.
    OnCollectionReset();
    IsModified = true;
    // A closed connection leaves result as Null, so a disconnected removal returns false even when
    // a local entry was dropped.
    return !result.IsNull;
  }

  /// <summary>
  /// Gets the value associated with the specified key.
  /// </summary>
  /// <returns>
  /// true if the <see cref="IDictionary{IRISDate}"/> contains an element with the specified key; otherwise, false.
  /// </returns>
  /// <param name="key">The key whose value to get. </param>
  /// <param name="value">When this method returns, the value associated with the specified key, if the key is found; 
  /// otherwise, the default value for the type of the value parameter. This parameter is passed uninitialized. </param>
  /// <exception cref="System.ArgumentNullException">key is null.</exception>
  public override bool TryGetValue(string key, out IRISDate value)
  {
    Sync();
    // A cached value answers without a server call; otherwise the server is asked and a non-null
    // value is cached.
    if(clientColn.TryGetValue(key, out value))
      return true;

    var result = (IRISDate)srvColn.GetAt(key, typeId);
    if(!result.IsNull)
    {
      value = result;
      clientColn.Add(key, value);
      return true;
    }

    // Misses yield IRISDate.Null rather than default, so callers can test IsNull.
    value = IRISDate.Null;

    return false;
  }
  #endregion
}
}
