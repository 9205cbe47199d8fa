using System;
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes
{
  /// <summary>
  /// Base for server-backed collections; inSync tells whether the local copy matches the server,
  /// initializedCache whether it was ever loaded.
  /// </summary>
  public abstract class CacheCollection : CacheObject
  {
    bool inSync;
    bool initializedCache;

    #region Properties

    internal abstract byte[] InitMessage { get; }

    #endregion Properties

    #region Internal methods

    internal abstract void SyncData();

    #region Constructors

    internal CacheCollection(InterSystems.Data.CacheClient.CacheConnection conn, string srvClassName)
      : base(conn, srvClassName)
    {
    }

    #endregion Constructors

    /// <summary>
    /// Reads one element of the given type from the reader; any type not listed throws
    /// InvalidOperationException, so a new element type needs a case here.
    /// </summary>
    internal object GetNextDTColnElem(MsgReader reader, ClientTypeId val)
    {
      switch (val)
      {
        case ClientTypeId.tInt:
          long? longVal;
          reader.GetNext(out longVal);
          return longVal;
        case ClientTypeId.tDouble:
          double? dblVal;
          reader.GetNext(out dblVal);
          return dblVal;
        case ClientTypeId.tBinary:
          byte[] binVal;
          reader.GetNext(out binVal);
          return binVal;
        case ClientTypeId.tString:
          string strVal;
          reader.GetNext(out strVal);
          return strVal;
        case ClientTypeId.tStatus:
          CacheStatus stsVal;
          // Statuses and lists need the connection to decode.
          reader.GetNext(out stsVal, conn);
          return stsVal;
        case ClientTypeId.tTime:
          CacheTime timeVal;
          reader.GetNext(out timeVal);
          return timeVal;
        case ClientTypeId.tDate:
          CacheDate dateVal;
          // Dates and MV dates share CacheDate, so the type id tells the reader which form to
          // decode.
          reader.GetNext(out dateVal, ClientTypeId.tDate);
          return dateVal;
        case ClientTypeId.tMVDate:
          CacheDate mvdateVal;
          reader.GetNext(out mvdateVal, ClientTypeId.tMVDate);
          return mvdateVal;
        case ClientTypeId.tTimeStamp:
          DateTime? tsVal;
          reader.GetNext(out tsVal);
          return tsVal;
        case ClientTypeId.tBool:
          bool? boolVal;
          reader.GetNext(out boolVal);
          return boolVal;
        case ClientTypeId.tCurrency:
          decimal? curVal;
          reader.GetNext(out curVal);
          return curVal;
        case ClientTypeId.tDecimal:
          decimal? decVal;
          reader.GetNext(out decVal);
          return decVal;
        case ClientTypeId.tList:
          CacheSysList sysListVal;
          reader.GetNext(out sysListVal, conn);
          return sysListVal;
        default:
          throw new InvalidOperationException();
      }
    }

    #endregion Internal methods

    #region Public methods

    #region Properties

    public bool InitializedCache
    {
      get { return initializedCache; }
    }

    #endregion Properties

    #region Sync

    /// <summary>
    /// Loads data only when out of sync; a later call does nothing until InvalidateCache is called.
    /// </summary>
    public void Sync()
    {
      if (!inSync)
      {
        SyncData();
        inSync = true;
        initializedCache = true;
      }
    }

    #endregion Sync

    #region Constructors

    public CacheCollection()
    {
      inSync = false;
    }

    #endregion Constructors

    #region Cache sync methods

    /// <summary>
    /// Marks the copy current without loading, so the next Sync skips the server round trip.
    /// </summary>
    internal void MarkInSync()
    {
      inSync = true;
    }

    public void InvalidateCache()
    {
      inSync = false;
    }

    #endregion Cache sync methods
  
    #region Count

    internal long Count()
    {
      AssertIsConnected();
      lock (conn)
      {
        CacheMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          // Marked as an internal call before the server method runs.
          mtdSign.internalCall = true;
          mtdSign.SetReturnType(conn, ClientTypeId.tInt);
          conn.RunMethod(this, "Count", mtdSign);
          // Value.Value throws if the server returns a null count.
          return ((CacheIntReturnValue)mtdSign.ReturnValue).Value.Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    #endregion Count

    #region Clear

    internal void Clear()
    {
      AssertIsConnected();
      lock (conn)
      {
        CacheMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.internalCall = true;
          // Void return: a server-side failure is not reported through a status here.
          mtdSign.SetReturnType(conn, ClientTypeId.tVoid);
          conn.RunMethod(this, "Clear", mtdSign);
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }
    #endregion Clear
  
    #endregion Public methods

  }
}
