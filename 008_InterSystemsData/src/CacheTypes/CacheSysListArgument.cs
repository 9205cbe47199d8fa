/*
 * Wraps a CacheSysList as a tList call argument, optionally by reference. It writes the list into
 * outgoing messages and replaces it with the list read back from the reply, decoded with the
 * connection's server encoding.
 */
using InterSystems.Data.CacheClient;
using InterSystems.Data.CacheClient.ObjBind;
using InterSystems.Data.CacheClient.ObjBind.IO;

namespace InterSystems.Data.CacheTypes {
  public class CacheSysListArgument : CacheArgument {
    private CacheConnection myConn;
    private CacheSysList myVal;

    public CacheSysListArgument(CacheConnection conn, CacheSysList val, bool byRef)
      : base(ClientTypeId.tList, byRef) {
      myConn = conn;
      myVal = val;
    }
    public CacheSysListArgument(CacheConnection conn, CacheSysList val)
      : this(conn, val, false) { }
    /// <summary>
    /// Starts with no list, so Value stays null until GetNext reads one.
    /// </summary>
    public CacheSysListArgument(CacheConnection conn, bool byRef)
      : base(ClientTypeId.tList, byRef) {
      myConn = conn;
      myVal = null;
    }
    public CacheSysListArgument(CacheConnection conn)
      : this(conn, false) { }

    public CacheSysList Value {
      get { return myVal; }
    }

    public override object _Value {
      get { return Value; }
    }

    override internal void PutNext(MsgWriter writer) {
      CacheSysList.PutNext(writer, myVal);
    }

    override internal void GetNext(MsgReader reader) {
      // Replaces the held list and needs a non-null connection.
      myVal = CacheSysList.GetNext(myConn.ServerEncoding, myConn.ServerUnicode, reader);
    }

    override internal int LikelySerialSize {
      get {
        // For example, a list of 10 bytes gives 14; with no list the estimate is 2.
        if (myVal != null) return myVal.ByteSize+4;
        return 2;
      }
    }
  }

}
