using InterSystems.Data.CacheClient;

namespace InterSystems.Data.CacheTypes
{
  public abstract class CacheListImpl : CacheCollection
  {
    #region Constructors

    internal CacheListImpl()
      : base()
    {
    }

    internal CacheListImpl(InterSystems.Data.CacheClient.CacheConnection conn, string srvClassName)
      : base(conn, srvClassName)
    {
    }

    #endregion Constructors

    #region Protected methods

    #region SetOrInsertAt

    internal void SetOrInsertAt(long? key, object val, ClientTypeId typeId, bool set)
    {
      AssertIsConnected();

      // Add 1 since Cache arrays start at 1
      key = (key == null) ? null : (key.Value + 1);
#if !NO_LOCK
      lock (conn)
      {
#endif
      CacheMethodSignature mtdSign = conn.GetMtdSignature();
      string mtd = (set) ? "SetAt" : "InsertAt";
      try
      {
        mtdSign.internalCall = true;
        mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
        mtdSign.Add(val, conn, null, typeId, false);
        mtdSign.Add(key, false);
        conn.RunMethod(this, mtd, mtdSign);
        CacheStatus sts = ((CacheStatusReturnValue)mtdSign.ReturnValue).Value;
        if (! sts.IsOK)
          throw new CacheObjException(sts.Message);
      }
      finally
      {
        mtdSign.Clear();
        conn.PostProcessing();
      }
#if !NO_LOCK
      }
#endif
    }
    #endregion SetOrInsertAt

    #region RemoveAt

    internal void RemoveAt(long? key)
    {
      AssertIsConnected();
      // Add 1 since Cache arrays start at 1
      key = (key == null) ? null : (key.Value + 1);
#if !NO_LOCK
      lock (conn)
      {
#endif
      CacheMethodSignature mtdSign = conn.GetMtdSignature();
      try
      {
        mtdSign.internalCall = true;
        mtdSign.SetReturnType(conn, ClientTypeId.tVoid);
        mtdSign.Add(key, false);
        conn.RunMethod(this, "RemoveAt", mtdSign);
      }
      finally
      {
        mtdSign.Clear();
        conn.PostProcessing();
      }
#if !NO_LOCK
      }
#endif
    }
    #endregion RemoveAt
    #endregion Protected methods
  }
}
