/*
 * Proxy for server serial objects that adds no instance behaviour to IRISObject. It offers two
 * static delete calls, each following the lock, signature, call, clear and PostProcessing
 * sequence.
 */
using InterSystems.Data.IRISClient;
using InterSystems.Data.IRISClient.ObjBind.MetaInfo;

namespace InterSystems.Data.IRISTypes
{
  /// <summary>
  /// This class inherits from IRISObject instead of IRISPersistent.
  /// </summary>
  public class IRISSerialObject : IRISObject
  {
    /// <summary>
    /// DeleteOid runs %Delete on this class, while DeleteIdInternal uses the class the caller
    /// gives.
    /// </summary>
    internal const string ServerClassName = "%Library.SerialObject";

    #region Constructors

    public IRISSerialObject()
    {
    }

    #endregion Constructors

    #region Static methods

    #region DeleteInternal

    public static IRISStatus DeleteIdInternal(BindingsConnection conn, string clsName, string id)
    {
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          mtdSign.Add(id, false);
          conn.RunClassMethod(clsName, "%DeleteId", mtdSign);
          // The status is returned unchecked; callers test it.
          return ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          // Runs in finally, so the signature is cleared and PostProcessing runs even when the
          // call or the status cast throws.
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }
    #endregion DeleteInternal

    #region DeleteOid

    public static IRISStatus DeleteOid(BindingsConnection conn, byte[] oid)
    {
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          mtdSign.Add(oid, false);
          conn.RunClassMethod(ServerClassName, "%Delete", mtdSign);
          return ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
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
