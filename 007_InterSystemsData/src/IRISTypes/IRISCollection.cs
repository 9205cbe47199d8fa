/*
 * Base type for collections held on the server, with a client-side copy kept behind an inSync
 * flag. Sync reloads that copy through the subclass's SyncData only while the flag is clear, then
 * sets the flag and notifies listeners; InvalidateCache clears the flag again. GetNextDTColnElem
 * decodes one element from a message stream by its type id. Count and Clear call the server method
 * of the same name, holding the connection lock for the whole call.
 */
using System;
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.IO;

namespace InterSystems.Data.IRISTypes
{
  public abstract class IRISCollection : IRISObject
  {
    /// <summary>
    /// True once the client copy is treated as current; cleared by InvalidateCache so the next Sync
    /// reloads.
    /// </summary>
    bool inSync;
    /// <summary>
    /// Set on the first successful Sync and never reset here.
    /// </summary>
    bool initializedCache;

    #region Properties

    internal virtual byte[] InitMessage { get { return null; } }

    #endregion Properties

    #region Internal methods

    internal abstract void SyncData();

    /// <summary>
    /// Tells listeners the client copy was reloaded.
    /// </summary>
    internal virtual void NotifyCollectionReset()
    {
    }

    #region Constructors

    internal IRISCollection(InterSystems.Data.IRISClient.BindingsConnection conn, string srvClassName)
      : base(conn, srvClassName)
    {
    }

    #endregion Constructors

    /// <summary>
    /// Each known type id maps to one typed read; nullable targets let a server null come back as
    /// null. Any other id throws InvalidOperationException.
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
          IRISStatus stsVal;
          reader.GetNext(out stsVal, conn);
          return stsVal;
        case ClientTypeId.tTime:
          IRISTime timeVal;
          reader.GetNext(out timeVal);
          return timeVal;
        case ClientTypeId.tDate:
          IRISDate dateVal;
          // Dates and MV dates share IRISDate, so the type id tells the reader which form to
          // decode.
          reader.GetNext(out dateVal, ClientTypeId.tDate);
          return dateVal;
        case ClientTypeId.tMVDate:
          IRISDate mvdateVal;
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
          IRISSysList sysListVal;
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
    /// SyncData runs before the flags are set, so if it throws, inSync stays false and the next
    /// Sync retries. Listeners are notified only after both flags are set.
    /// </summary>
    public void Sync()
    {
      if (!inSync)
      {
        SyncData();
        inSync = true;
        initializedCache = true;
        NotifyCollectionReset();
      }
    }

    #endregion Sync

    #region Constructors

    public IRISCollection()
    {
      inSync = false;
    }

    #endregion Constructors

    #region Cache sync methods

    /// <summary>
    /// Sets the flag without calling SyncData or notifying listeners.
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
      // The lock keeps other callers on this connection from using the method signature while this
      // call is in progress.
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.internalCall = true;
          mtdSign.SetReturnType(conn, ClientTypeId.tInt);
          conn.RunMethod(this, "Count", mtdSign);
          return ((IRISIntReturnValue)mtdSign.ReturnValue).Value.Value;
        }
        finally
        {
          // Runs even when RunMethod throws, so the next call on this connection starts with a
          // cleared signature.
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    internal int CountAsInt()
    {
      // In an unchecked context, a count of 2147483648 wraps to -2147483648.
      return (int)Count();
    }

    #endregion Count

    #region Clear

    /// <summary>
    /// Only the server collection is emptied; inSync is left as it was, so the client copy is not
    /// marked stale.
    /// </summary>
    internal void Clear()
    {
      AssertIsConnected();
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.internalCall = true;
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
