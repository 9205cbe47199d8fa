using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind.MetaInfo;

namespace InterSystems.Data.CacheTypes
{
  /// <summary>
  /// This class inherits from CacheObject instead of CachePersistent.
  /// </summary>
  public class CacheSerialObject : CacheObject
  {
    /// <summary>
    /// Class-method calls by OID run against this server class.
    /// </summary>
    internal const string ServerClassName = "%Library.SerialObject";

    #region Constructors

    public CacheSerialObject()
    {
    }

    #endregion Constructors

    #region Static methods

    #region DeleteInternal

    /// <summary>
    /// Same call as the persistent version, made on the named class and returning the server
    /// status.
    /// </summary>
    public static CacheStatus DeleteIdInternal(CacheConnection conn, string clsName, string id)
    {
      lock (conn)
      {
        CacheMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          mtdSign.Add(id, false);
          conn.RunClassMethod(clsName, "%DeleteId", mtdSign);
          return ((CacheStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }
    #endregion DeleteInternal

    #region DeleteOid

    /// <summary>
    /// Deletes by OID through the generic serial base class; the outcome is the returned status.
    /// </summary>
    public static CacheStatus DeleteOid(CacheConnection conn, byte[] oid)
    {
      lock (conn)
      {
        CacheMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          mtdSign.Add(oid, false);
          conn.RunClassMethod(ServerClassName, "%Delete", mtdSign);
          return ((CacheStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }
    #endregion DeleteOid

    #endregion Static methods

  }
}
