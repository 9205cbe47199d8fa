/*
 * Client proxy for server persistent objects. Each operation locks the connection and takes a
 * method signature from it. It sets the expected return type and arguments, runs the server method
 * or class method, and reads the typed return value from the signature. A finally block clears the
 * signature and calls PostProcessing, whether the call succeeds or throws. Instance methods act on
 * this proxy's server object, while the static ones need only a connection and a class name. Save
 * flushes stream properties first, and Reload drops kept object-valued properties before
 * reloading.
 */
using InterSystems.Data.IRISClient;


namespace InterSystems.Data.IRISTypes
{
  public class IRISPersistent : IRISObject
  {
    /// <summary>
    /// Class name used by ExistsOid and DeleteOid, in place of a caller-given class.
    /// </summary>
    internal const string ServerClassName = "%Library.Persistent";

    public IRISPersistent()
    {
    }

    /// <summary>
    /// Save calls this before %Save runs. Each kept property proxy that is an IRISStream is
    /// flushed, and the other proxies are skipped.
    /// </summary>
    internal void FlushStreamProperies()
    {
      if (properties == null)
        {
            return;
        }

      foreach (IIRISObject val in properties.Values)
      {
        if (val is IRISStream)
        {
          ((IRISStream)val).Flush();
        }
      }
    }

    public byte[] Oid()
    {
      BindingsConnection conn = Connection;
      lock (conn)
      {
        // With caching on, the oid comes from the connection by oref, with no server call,
        // signature or PostProcessing.
        if (conn.UseCache)
          return conn.GetOid(Oref);
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tBinary);
          conn.RunMethod(this, "%Oid", mtdSign);
          // The cast relies on the binary return type set just above.
          return ((IRISBinaryReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          // Runs in finally, so the signature is reset and PostProcessing runs even when the
          // server call or the cast throws.
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    public string Id()
    {
      BindingsConnection conn = Connection;
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tString);
          conn.RunMethod(this, "%Id", mtdSign);
          return ((IRISStringReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    public static bool? ExistsIdInternal(BindingsConnection conn, string clsName, string id)
    {
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tBool);
          // The id is the only argument. The nullable result is passed on as the return value
          // gives it.
          mtdSign.Add(id, false);
          conn.RunClassMethod(clsName, "%ExistsId", mtdSign);
          return ((IRISBooleanReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    public static bool? ExistsOid(BindingsConnection conn, byte[] oid)
    {
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tBool);
          mtdSign.Add(oid, false);
          conn.RunClassMethod(ServerClassName, "%Exists", mtdSign);
          return ((IRISBooleanReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    public IRISStatus Save(int related)
    {
      // Throws IRISDisconnectedObjectException before any flush or server call once the proxy was
      // closed or dropped.
      AssertIsConnected();
      FlushStreamProperies();
      BindingsConnection conn = Connection;
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          // related is widened to a nullable long for the signature; Save() passes 1.
          mtdSign.Add((long?)related, false);
          conn.RunMethod(this, "%Save", mtdSign);
          // The server status is returned unchecked, so callers test IsOK on it.
          return ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    public IRISStatus Save()
    {
      return Save(1);
    }

    internal IRISStatus ReloadInternal()
    {
      AssertIsConnected();
      BindingsConnection conn = Connection;
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          conn.RunMethod(this, "%Reload", mtdSign);
          return ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    public IRISStatus Reload()
    {
      // Releases each kept object-valued property proxy, with its owner entry and reference, so
      // none from before the reload stays in properties. This runs before ReloadInternal checks
      // the connection.
      CloseObjProperties();
      return ReloadInternal();
    }

    public static IRISStatus KillExtentInternal(BindingsConnection conn, string clsName)
    {
      lock (conn)
      {
        IRISMethodSignature mtdSign = conn.GetMtdSignature();
        try
        {
          mtdSign.SetReturnType(conn, ClientTypeId.tStatus);
          conn.RunClassMethod(clsName, "%KillExtent", mtdSign);
          return ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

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
          return ((IRISStatusReturnValue)mtdSign.ReturnValue).Value;
        }
        finally
        {
          mtdSign.Clear();
          conn.PostProcessing();
        }
      }
    }

    /// <summary>
    /// Same sequence as DeleteIdInternal, but it takes an oid and runs %Delete on ServerClassName.
    /// </summary>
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

  }
}
