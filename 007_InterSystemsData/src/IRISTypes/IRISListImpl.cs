using InterSystems.Data.IRISClient;

namespace InterSystems.Data.IRISTypes
{
  public abstract class IRISListImpl : IRISCollection
  {
    #region Constructors

    internal IRISListImpl()
      : base()
    {
    }

    internal IRISListImpl(InterSystems.Data.IRISClient.BindingsConnection conn, string srvClassName)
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
      IRISMethodSignature mtdSign = conn.GetMtdSignature();
      string mtd = (set) ? "SetAt" : "InsertAt";
      try
      {
        mtdSign.internalCall = true;
        mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
        mtdSign.Add(val, conn, null, typeId, false);
        mtdSign.Add(key, false);
        conn.RunMethod(this, mtd, mtdSign);
        IRISStatus sts = ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
        if (! sts.IsOK)
          throw new IRISObjException(sts.Message);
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
      IRISMethodSignature mtdSign = conn.GetMtdSignature();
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

    #region GetAt

    /// <summary>
    /// Reads the element at the 0-based key, returned as the given type.
    /// </summary>
    internal object GetAt(long? key, ClientTypeId typeId)
    {
      AssertIsConnected();
      // The server position is one more than the client index.
      key = (key == null) ? null : (key.Value + 1);
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.internalCall = true;
          mtdSign.SetReturnType(conn, typeId);
          mtdSign.Add(key, false);
          conn.RunMethod(this, "GetAt", mtdSign);
          return mtdSign.ReturnValue._Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }
    #endregion GetAt
    #endregion Protected methods
  }
}
